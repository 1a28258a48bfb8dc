/*
 * Keeps per-device protocol state beside the drafts, sealed the same way with the device key: the
 * last live state of each conversation, read back marked "cached", and the sends that went out with
 * a requestId and are not yet confirmed. Digest fingerprints a send's text and images, and
 * Subscription builds the fields of a "subscribe" command from the state already held.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Bradezo.Core;

namespace Bradezo.Windows;

public sealed record PendingSubmission(string RequestId, string Action, string Provider, string ThreadKey, string Digest);

public sealed class ProtocolStore(string dataRoot) : DeviceFileStore(Path.Combine(dataRoot, "protocol")), IDisposable
{
    public JsonObject? Snapshot(string account, string deviceId, string provider, string threadId)
    {
        var text = Read<string>(deviceId, string.Join("\n", "snapshot", account, deviceId, provider, threadId));
        if (text is null || JsonNode.Parse(text) is not JsonObject state) return null;
        state["cached"] = true;
        return state;
    }

    public void SaveSnapshot(string account, string deviceId, string provider, string threadId, JsonObject snapshot) =>
        Write(deviceId, string.Join("\n", "snapshot", account, deviceId, provider, threadId), snapshot.ToJsonString());

    public IReadOnlyList<PendingSubmission> Pending(string account, string deviceId) =>
        Read<PendingSubmission[]>(deviceId, string.Join("\n", "pending", account, deviceId)) ?? [];

    public void SavePending(string account, string deviceId, IEnumerable<PendingSubmission> records) =>
        Write(deviceId, string.Join("\n", "pending", account, deviceId), records.ToArray());

    public void Remove(string account, string deviceId, string requestId) =>
        SavePending(account, deviceId, Pending(account, deviceId).Where(x => x.RequestId != requestId));

    /// <summary>
    /// Each part is length-prefixed, so moving text between the message and an image cannot give
    /// the same digest.
    /// </summary>
    public static string Digest(string text, IEnumerable<string> imageUrls) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(new[] { text }.Concat(imageUrls).Select(x => x.Length + ":" + x + "\n"))))).ToLowerInvariant();

    public static string Digest(DraftRecord record) =>
        Digest(record.Text, record.Attachments.Select(x => "data:" + x.Mime + ";base64," + Convert.ToBase64String(x.Data)));

    /// <summary>
    /// Unless fresh, the revision and cursor of the held state go along so the relay can answer
    /// with a delta from there.
    /// </summary>
    public static JsonObject Subscription(string deviceId, string threadId, int syncVersion, JsonObject? snapshot, bool fresh)
    {
        var fields = new JsonObject { ["deviceId"] = deviceId, ["threadId"] = threadId, ["syncVersion"] = syncVersion };
        if (!fresh && snapshot?["_sync"] is JsonObject sync)
        {
            fields["revision"] = sync.Str("revision");
            fields["cursor"] = sync.Str("cursor");
        }
        return fields;
    }

    public void Dispose() => LockAll();
}
