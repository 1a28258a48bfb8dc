/*
 * Builds a time-limited access lease from a grant and device record, parses device, conversation,
 * model and project records out of JSON, and loads image attachments. AccessLease counts down on a
 * monotonic timestamp from its TimeProvider, so once built it ignores wall-clock changes. The Str,
 * Flag, Number and Rows helpers return fallbacks for missing or mistyped fields, and the Parse
 * methods rely on that. Attachment.Load checks the file size before reading, then takes the MIME
 * type from the content, not the file extension.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bradezo.Core;

public sealed class AccessLease
{
    readonly TimeProvider clock;
    readonly long started;
    readonly double duration;
    AccessLease(TimeProvider clock, double duration) { this.clock = clock; this.duration = duration; started = clock.GetTimestamp(); }
    /// <summary>
    /// Clamped at zero, so once elapsed time passes the duration the lease reads 0 and IsValid
    /// turns false.
    /// </summary>
    public double RemainingMilliseconds => Math.Max(0, duration - clock.GetElapsedTime(started).TotalMilliseconds);
    public bool IsValid => RemainingMilliseconds > 0;
    public static AccessLease FromGrant(JsonObject grant, JsonObject device, TimeProvider? clock = null, TimeSpan securityElapsed = default, TimeSpan grantElapsed = default)
    {
        clock ??= TimeProvider.System;
        // Source precedence is device pinRemainingMs, then grant remainingMs, each reduced by its
        // elapsed time (negative elapsed counts as zero), then an absolute expiry (grant
        // expiresAt, else device pinExpiresAt, else 0) minus now in Unix milliseconds. For
        // example, expiresAt at now plus 60000 gives 60000 ms.
        var remaining = Number(device, "pinRemainingMs") is { } trusted ? trusted - Math.Max(0, securityElapsed.TotalMilliseconds)
            : Number(grant, "remainingMs") is { } explicitRemaining ? explicitRemaining - Math.Max(0, grantElapsed.TotalMilliseconds) : (Number(grant, "expiresAt") ?? Number(device, "pinExpiresAt") ?? 0) - clock.GetUtcNow().ToUnixTimeMilliseconds();
        // Also catches the fallback of 0, which yields a negative remaining time.
        if (!double.IsFinite(remaining) || remaining <= 0) throw new RelayException("电脑授权已失效，请重新验证 PIN", "");
        // Caps the lease at seven days (604,800,000 ms) whatever the server reports.
        return new(clock, Math.Min(remaining, TimeSpan.FromDays(7).TotalMilliseconds));
    }
    /// <summary>
    /// Returns null when the key is absent or JSON null, so the caller falls through to the next
    /// source; numbers that are non-finite or negative, and any non-number, throw instead.
    /// </summary>
    static double? Number(JsonObject value, string key)
    {
        if (value[key] == null) return null;
        if (value[key] is not JsonValue json || json.GetValueKind() != JsonValueKind.Number ||
            !double.TryParse(json.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ||
            !double.IsFinite(parsed) || parsed < 0) throw new RelayException("电脑授权时间无效，请重新验证 PIN", "");
        return parsed;
    }
}

public static class JsonEx
{
    public static string Str(this JsonNode? node, string key, string fallback = "") => node?[key] is JsonValue value && value.TryGetValue(out string? result) ? result : fallback;
    public static bool Flag(this JsonNode? node, string key) => node?[key] is JsonValue value && value.TryGetValue(out bool result) && result;
    public static double Number(this JsonNode? node, string key) => node?[key] is JsonValue value && value.TryGetValue(out double result) ? result : 0;
    public static IEnumerable<JsonObject> Rows(this JsonNode? node, string key) => node?[key] is JsonArray rows ? rows.OfType<JsonObject>() : [];
    /// <summary>
    /// Null array elements become empty strings.
    /// </summary>
    public static string[] Strings(this JsonNode? node, string key) => node?[key] is JsonArray rows ? [.. rows.Select(x => x?.GetValue<string>() ?? "")] : [];
}

// ---- Domain models ----
public sealed record Device(string Id, string Name, string Role, bool Online, bool PinConfigured, bool PinUnlocked, bool PinResumeAvailable) { public string AuthorizationScope { get; init; } = "";
    public static Device Parse(JsonObject node) => new(node.Str("id"), node.Str("name"), node.Str("role"), node.Flag("online"), node.Flag("pinConfigured"), node.Flag("pinUnlocked"), node.Flag("pinResumeAvailable")) { AuthorizationScope = node.Str("authorizationScope") };
    public override string ToString() => Name + (Online ? "" : " · 离线");
}
/// <summary>
/// Any id without the "claude:" prefix counts as codex.
/// </summary>
public sealed record Conversation(string Id, string Title, string Project, string Status) { public string Provider => Id.StartsWith("claude:", StringComparison.Ordinal) ? "claude" : "codex"; public string DisplayName => Title; public bool CanTransferToDesktop { get; init; } = false;
    /// <summary>
    /// The flag is honoured only for claude ids, so a codex conversation never reports it as true.
    /// </summary>
    public static Conversation Parse(JsonObject node) => new(node.Str("id"), node.Str("title", "未命名会话"), node.Str("projectName"), node.Str("status")) { CanTransferToDesktop = node.Str("id").StartsWith("claude:", StringComparison.Ordinal) && node.Flag("canTransferToDesktop") };
    public override string ToString() => Title;
}
public sealed record ModelChoice(string Id, string Name, string[] Efforts, string DefaultEffort)
{
    public static ModelChoice Parse(JsonObject node) => new(node.Str("id"), node.Str("name"), node.Strings("efforts"), node.Str("defaultEffort"));
    public override string ToString() => Name;
}
public sealed record ProjectChoice(string Id, string Name) { public override string ToString() => Name; }

public sealed record Attachment(string Id, string Name, string Mime, byte[] Data)
{
    public string DataUrl => $"data:{Mime};base64,{Convert.ToBase64String(Data)}";
    public static Attachment Load(string file)
    {
        var info = new FileInfo(file);
        // Rejects empty files and anything over 3,145,728 bytes before the whole file is read into
        // memory.
        if (info.Length <= 0 || info.Length > 3 * 1024 * 1024) throw new InvalidOperationException("单张图片不能超过 3 MB");
        var data = File.ReadAllBytes(file);
        var mime = MimeType(data);
        return new Attachment(Guid.NewGuid().ToString(), Path.GetFileName(file), mime, data);
    }
    /// <summary>
    /// Signatures are tried in order and unknown content throws. The GIF and WebP checks need
    /// explicit length guards because GetString throws on short arrays, while span StartsWith
    /// simply returns false.
    /// </summary>
    public static string MimeType(byte[] data)
    {
        if (data.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return "image/png";
        if (data.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })) return "image/jpeg";
        if (data.Length >= 6 && Encoding.ASCII.GetString(data, 0, 6) is "GIF87a" or "GIF89a") return "image/gif";
        if (data.Length >= 12 && Encoding.ASCII.GetString(data, 0, 4) == "RIFF" && Encoding.ASCII.GetString(data, 8, 4) == "WEBP") return "image/webp";
        throw new InvalidOperationException("仅支持 PNG、JPEG、GIF、WebP 图片");
    }
}
