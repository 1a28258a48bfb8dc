/*
 * The core's rules that the jobs rest on: lease time, conversation deltas, attachments, the relay
 * client's address, session and command rules, record parsing and the workspace status line.
 */
using System.Text.Json.Nodes;
using Bradezo.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace Bradezo.Tests;

/// <summary>
/// AccessLease.FromGrant reads a grant, a device record, a clock and two optional elapsed times. It
/// returns a lease that counts down on that clock.
/// </summary>
public class AccessLeaseRules
{
    static JsonObject Obj(string json) => JsonNode.Parse(json)!.AsObject();

    [Fact]
    public void SourcesAreTakenInOrderWithElapsedTimeSubtracted()
    {
        var clock = new FakeTimeProvider(DateTimeOffset.FromUnixTimeMilliseconds(1_000_000));
        var grant = Obj("""{"remainingMs": 5000, "expiresAt": 1090000}""");
        // With the clock at 1,000,000 ms, the device's pinRemainingMs wins: 60000 minus the first
        // elapsed time of 10 s gives 50000. A null pinRemainingMs falls back to the grant's
        // remainingMs minus the second elapsed time: 5000 − 1000 = 4000. A negative elapsed time
        // subtracts nothing, which leaves 5000.
        Assert.Equal(50000, AccessLease.FromGrant(grant, Obj("""{"pinRemainingMs": 60000, "pinExpiresAt": 1002000}"""), clock, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(1)).RemainingMilliseconds);
        Assert.Equal(4000, AccessLease.FromGrant(grant, Obj("""{"pinRemainingMs": null}"""), clock, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(1)).RemainingMilliseconds);
        Assert.Equal(5000, AccessLease.FromGrant(grant, [], clock, default, TimeSpan.FromSeconds(-3)).RemainingMilliseconds);
        // Without remaining times, the absolute expiries are used with the grant first: 1,090,000
        // − 1,000,000 = 90000, even though the device's expiry is nearer. Only when the grant has
        // no expiry does the device's 1,002,000 give 2000.
        Assert.Equal(90000, AccessLease.FromGrant(Obj("""{"expiresAt": 1090000}"""), Obj("""{"pinExpiresAt": 1002000}"""), clock).RemainingMilliseconds);
        Assert.Equal(2000, AccessLease.FromGrant([], Obj("""{"pinExpiresAt": 1002000}"""), clock).RemainingMilliseconds);
    }

    [Fact]
    public void LeaseIsCappedAtSevenDaysAndRunsOutOnItsClock()
    {
        var clock = new FakeTimeProvider();
        // 1e12 ms is cut down to seven days. The lease is still valid one second before the seven
        // days end, and one second after they end it reads 0 and is invalid, so its time comes
        // from the clock passed in.
        var lease = AccessLease.FromGrant(Obj("""{"remainingMs": 1e12}"""), [], clock);
        Assert.Equal(TimeSpan.FromDays(7).TotalMilliseconds, lease.RemainingMilliseconds);
        clock.Advance(TimeSpan.FromDays(7) - TimeSpan.FromSeconds(1));
        Assert.True(lease.IsValid);
        clock.Advance(TimeSpan.FromSeconds(2));
        Assert.Equal(0, lease.RemainingMilliseconds);
        Assert.False(lease.IsValid);
    }

    /// <summary>
    /// Three cases count as expired: no time fields at all, an expiry already past (1000 against
    /// the clock's 1,000,000), and a pin time of 0 that outranks the grant's 5000. A negative
    /// number, or a number sent as a string, is an invalid time rather than a zero.
    /// </summary>
    [Theory]
    [InlineData("{}", "{}", "电脑授权已失效，请重新验证 PIN")]
    [InlineData("""{"expiresAt": 1000}""", "{}", "电脑授权已失效，请重新验证 PIN")]
    [InlineData("""{"remainingMs": 5000}""", """{"pinRemainingMs": 0}""", "电脑授权已失效，请重新验证 PIN")]
    [InlineData("""{"remainingMs": -5}""", "{}", "电脑授权时间无效，请重新验证 PIN")]
    [InlineData("""{"remainingMs": "5000"}""", "{}", "电脑授权时间无效，请重新验证 PIN")]
    public void GrantWithoutUsableTimeIsRefused(string grant, string device, string error)
    {
        var clock = new FakeTimeProvider(DateTimeOffset.FromUnixTimeMilliseconds(1_000_000));
        Assert.Equal(error, Assert.Throws<RelayException>(() => AccessLease.FromGrant(Obj(grant), Obj(device), clock)).Message);
    }
}

public class ConversationMergeRules
{
    static JsonObject Obj(string json) => JsonNode.Parse(json)!.AsObject();
    /// <summary>
    /// Previous is a merged full state with turns t1 and t2 at revision r1, and the delta cases
    /// below are applied to it.
    /// </summary>
    static readonly JsonObject Previous = ConversationMerge.Apply(Obj("""
        {"type": "state", "state": {"title": "t", "turns": [{"id": "t1", "n": 1}, {"id": "t2", "n": 2}]}, "sync": {"revision": "r1"}}
        """), null);

    [Fact]
    public void FullStateKeepsItsSyncAndSharesNoNodesWithThePacket()
    {
        // Clearing the packet's turns after the merge leaves the merged copy's single turn, so
        // Apply copies nodes. The sync block is kept under _sync, and a packet without one gives
        // no _sync.
        var packet = Obj("""{"type": "state", "state": {"turns": [{"id": "t1"}]}, "sync": {"revision": "r1", "cursor": "c"}}""");
        var merged = ConversationMerge.Apply(packet, null);
        packet["state"]!["turns"]!.AsArray().Clear();
        Assert.Single(merged.Rows("turns"));
        Assert.Equal("r1", merged["_sync"].Str("revision"));
        Assert.Null(ConversationMerge.Apply(Obj("""{"state": {}}"""), null)["_sync"]);
    }

    [Fact]
    public void DeltaRemovesThenUpsertsInTheGivenOrder()
    {
        // The delta replaces the title, removes t1 and t2, and upserts t2 with new data plus t3.
        // Turns are then ordered by turnOrder, so t3 (n 3) comes before t2 (n 20). Previous still
        // holds t2 with n 2, so the delta builds a new object.
        var merged = ConversationMerge.Apply(Obj("""
            {"type": "stateDelta", "baseRevision": "r1", "state": {"title": "u"}, "removedTurnIds": ["t1", "t2"],
             "upsertTurns": [{"id": "t2", "n": 20}, {"id": "t3", "n": 3}], "turnOrder": ["t3", "t2"], "sync": {"revision": "r2"}}
            """), Previous);
        Assert.Equal("u", merged.Str("title"));
        Assert.Equal(new[] { ("t3", 3.0), ("t2", 20.0) }, merged.Rows("turns").Select(x => (x.Str("id"), x.Number("n"))));
        Assert.Equal("r2", merged["_sync"].Str("revision"));
        Assert.Equal(2, Previous.Rows("turns").First(x => x.Str("id") == "t2").Number("n"));
    }

    /// <summary>
    /// A base revision that is missing or different asks for a resync. A repeated or missing turn
    /// id is an invalid id. A turnOrder that is missing, names a removed turn or repeats an id is
    /// incomplete. A delta without state is invalid data.
    /// </summary>
    [Theory]
    [InlineData("""{"type": "stateDelta", "baseRevision": "r0", "state": {}, "turnOrder": []}""", "会话版本已变化，正在重新同步")]
    [InlineData("""{"type": "stateDelta", "state": {}, "turnOrder": []}""", "会话版本已变化，正在重新同步")]
    [InlineData("""{"type": "stateDelta", "baseRevision": "r1", "state": {}, "upsertTurns": [{"id": "t3"}, {"id": "t3"}], "turnOrder": ["t3"]}""", "会话增量标识无效")]
    [InlineData("""{"type": "stateDelta", "baseRevision": "r1", "state": {}, "upsertTurns": [{"n": 1}], "turnOrder": []}""", "会话增量标识无效")]
    [InlineData("""{"type": "stateDelta", "baseRevision": "r1", "state": {}}""", "会话增量不完整")]
    [InlineData("""{"type": "stateDelta", "baseRevision": "r1", "state": {}, "removedTurnIds": ["t1"], "turnOrder": ["t1", "t2"]}""", "会话增量不完整")]
    [InlineData("""{"type": "stateDelta", "baseRevision": "r1", "state": {}, "turnOrder": ["t2", "t2"]}""", "会话增量不完整")]
    [InlineData("""{"type": "stateDelta", "baseRevision": "r1", "turnOrder": []}""", "会话数据无效")]
    public void BadDeltaIsRefused(string packet, string error) =>
        Assert.Equal(error, Assert.Throws<RelayException>(() => ConversationMerge.Apply(Obj(packet), Previous)).Message);

    [Fact]
    public void DeltaNeedsAPreviousStateWithDistinctTurnIds()
    {
        // A delta with no previous state is refused. So is one whose previous state repeats a turn
        // id, even though the revisions match.
        var delta = Obj("""{"type": "stateDelta", "baseRevision": "r1", "state": {}, "turnOrder": []}""");
        Assert.Throws<RelayException>(() => ConversationMerge.Apply(delta, null));
        var duplicated = Obj("""{"turns": [{"id": "t1"}, {"id": "t1"}], "_sync": {"revision": "r1"}}""");
        Assert.Equal("会话增量标识无效", Assert.Throws<RelayException>(() => ConversationMerge.Apply(delta, duplicated)).Message);
    }
}

public class AttachmentRules
{
    /// <summary>
    /// The type is read from the leading bytes only. Each case gives just a header, with one extra
    /// byte after the PNG one, and the WebP case needs the tag after the four filler bytes.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1 }, "image/png")]
    [InlineData(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }, "image/jpeg")]
    [InlineData(new byte[] { (byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'9', (byte)'a' }, "image/gif")]
    [InlineData(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 0, 0, 0, 0, (byte)'W', (byte)'E', (byte)'B', (byte)'P' }, "image/webp")]
    public void TypeComesFromTheContent(byte[] data, string mime) => Assert.Equal(mime, Attachment.MimeType(data));

    /// <summary>
    /// A GIF header cut to three bytes, a WebP header cut before its tag, and a header of none of
    /// the four types are all refused with the same message.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { (byte)'G', (byte)'I', (byte)'F' })]
    [InlineData(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 0, 0, 0, 0, (byte)'W', (byte)'E' })]
    [InlineData(new byte[] { (byte)'B', (byte)'M', 0, 0 })]
    public void ShortOrUnknownContentIsRefused(byte[] data) =>
        Assert.Equal("仅支持 PNG、JPEG、GIF、WebP 图片", Assert.Throws<InvalidOperationException>(() => Attachment.MimeType(data)).Message);

    [Fact]
    public void EmptyAndOversizedFilesAreRefusedAndAFileNamedLikeAPngIsReadByContent()
    {
        // The large file is 3 + 3 MiB − 2 bytes, one byte over 3 MiB, so it is refused; the empty
        // file is refused too. photo.png is 3 + 3 MiB − 3 bytes, exactly 3 MiB, and loads. Its
        // name ends in .png, but its bytes give image/jpeg, which Load reports while keeping the
        // file name.
        var dir = Directory.CreateTempSubdirectory("bradezo-attach-").FullName;
        var empty = Path.Combine(dir, "empty.png");
        File.WriteAllBytes(empty, []);
        var large = Path.Combine(dir, "large.jpg");
        File.WriteAllBytes(large, [0xFF, 0xD8, 0xFF, .. new byte[3 * 1024 * 1024 - 2]]);
        Assert.Equal("单张图片不能超过 3 MB", Assert.Throws<InvalidOperationException>(() => Attachment.Load(empty)).Message);
        Assert.Throws<InvalidOperationException>(() => Attachment.Load(large));
        var jpeg = Path.Combine(dir, "photo.png");
        File.WriteAllBytes(jpeg, [0xFF, 0xD8, 0xFF, .. new byte[3 * 1024 * 1024 - 3]]);
        var loaded = Attachment.Load(jpeg);
        Assert.Equal(("photo.png", "image/jpeg"), (loaded.Name, loaded.Mime));
    }
}

public class RelayClientRules
{
    /// <summary>
    /// Only an https site root is accepted, or an http loopback IP address when allowLoopback is
    /// set. A loopback host name, a private address, a path, a query or user info is each refused
    /// with ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("https://relay.example/", false, true)]
    [InlineData("http://127.0.0.1:5080/", true, true)]
    [InlineData("http://127.0.0.1:5080/", false, false)]
    [InlineData("http://localhost:5080/", true, false)]
    [InlineData("http://192.168.1.2/", true, false)]
    [InlineData("https://relay.example/app/", false, false)]
    [InlineData("https://relay.example/?a=1", false, false)]
    [InlineData("https://user@relay.example/", false, false)]
    public void OnlyHttpsOrLoopbackSiteRootsAreAccepted(string origin, bool allowLoopback, bool accepted)
    {
        var create = () => new RelayClient(new Uri(origin), null, allowLoopback);
        if (accepted) Assert.Equal(new Uri(origin), create().Origin);
        else Assert.Throws<ArgumentException>(create);
    }

    [Fact]
    public async Task UnknownApiPathsAndCommandsWithoutAConnectionAreRefusedLocally()
    {
        // This client has no store and no connection. An API path outside the known set is refused
        // before any request is made. ConnectAsync without a session fails with the login message,
        // and a command without a connection fails with the not-connected message.
        await using var client = new RelayClient(new Uri("https://relay.example/"));
        await Assert.ThrowsAsync<ArgumentException>(() => client.ApiAsync("admin"));
        Assert.Equal("请先登录", (await Assert.ThrowsAsync<RelayException>(() => client.ConnectAsync())).Message);
        Assert.Equal("尚未连接服务器", (await Assert.ThrowsAsync<RelayException>(() => client.CommandAsync("list", []))).Message);
    }

    [Fact]
    public async Task RefusedSessionIsClearedAndReported()
    {
        await using var relay = await RelayHost.StartAsync();
        // A stale token saved in a temp store is restored into the client, and the relay host
        // rejects it on the first call. The client must raise Unauthorized once, report the
        // unauthorized code, and clear the session from memory and from the store.
        var dir = Directory.CreateTempSubdirectory("bradezo-session-").FullName;
        var store = new CredentialStore(dir);
        store.SaveSession("stale-session-token-0001");
        await using var client = new RelayClient(relay.Address, store, true);
        client.RestoreSession();
        var unauthorized = 0;
        client.Unauthorized += () => unauthorized++;
        var error = await Assert.ThrowsAsync<RelayException>(() => client.ApiAsync("me"));
        Assert.Equal(("登录已过期，请重新登录", "unauthorized"), (error.Message, error.Code));
        Assert.Equal(1, unauthorized);
        Assert.False(client.HasSession);
        Assert.Null(store.LoadSession());
    }

    [Fact]
    public async Task CommandErrorCarriesTheRelaysCode()
    {
        await using var relay = await RelayHost.StartAsync();
        await using var client = new RelayClient(relay.Address, null, true);
        // Login and connect use the account the relay host accepts. Listing on the locked computer
        // then fails, and the exception carries the relay's locked code.
        await client.ApiAsync("login", new() { ["name"] = "alice", ["password"] = "alice-password" });
        await client.ConnectAsync();
        var error = await Assert.ThrowsAsync<RelayException>(() => client.CommandAsync("list", new() { ["deviceId"] = "pc-work", ["provider"] = "codex" }));
        Assert.Equal(("电脑已锁定，请输入 PIN", "locked"), (error.Message, error.Code));
    }

    /// <summary>
    /// A cookie that is too short, or holds a character outside the token's set, gives the login
    /// error. A body that is not JSON gives the server error. In every case no session is kept.
    /// </summary>
    [Theory]
    [InlineData("session=short; Path=/", "登录响应无效")]
    [InlineData("session=token-with-bad-char!; Path=/", "登录响应无效")]
    [InlineData(null, "服务器响应无效")]
    public async Task MalformedLoginReplyIsRefusedAndNothingIsStored(string? cookie, string message)
    {
        var server = WebApplication.CreateSlimBuilder().Build();
        // Port 0 lets the system pick a free port, and after StartAsync Urls holds the bound
        // address. The client origin is built from that address with a trailing slash, as a site
        // root needs.
        server.Urls.Add("http://127.0.0.1:0");
        server.MapPost("/api/login", (HttpContext context) =>
        {
            if (cookie is null) return Results.Text("not json");
            context.Response.Headers.SetCookie = cookie;
            return Results.Json(new { name = "alice" });
        });
        await server.StartAsync();
        await using var _ = server;
        var store = new CredentialStore(Directory.CreateTempSubdirectory("bradezo-cookie-").FullName);
        await using var client = new RelayClient(new Uri(server.Urls.First() + "/"), store, true);
        var error = await Assert.ThrowsAsync<RelayException>(() => client.ApiAsync("login", new() { ["name"] = "alice" }));
        Assert.Equal(message, error.Message);
        Assert.False(client.HasSession);
        Assert.Null(store.LoadSession());
    }

    [Fact]
    public async Task LogoutReplyThatClearsTheCookieForgetsTheSession()
    {
        var server = WebApplication.CreateSlimBuilder().Build();
        server.Urls.Add("http://127.0.0.1:0");
        server.MapPost("/api/logout", (HttpContext context) =>
        {
            // A Set-Cookie with an empty session and Max-Age=0 clears the cookie. The client must
            // then drop its session and delete it from the store.
            context.Response.Headers.SetCookie = "session=; Path=/; Max-Age=0";
            return Results.Json(new { });
        });
        await server.StartAsync();
        await using var _ = server;
        var store = new CredentialStore(Directory.CreateTempSubdirectory("bradezo-logout-").FullName);
        store.SaveSession("signed-in-session-token-0001");
        await using var client = new RelayClient(new Uri(server.Urls.First() + "/"), store, true);
        client.RestoreSession();
        await client.ApiAsync("logout", []);
        Assert.False(client.HasSession);
        Assert.Null(store.LoadSession());
    }
}

public class RecordParsingRules
{
    [Fact]
    public void TransferFlagCountsOnlyForClaudeConversations()
    {
        // The flag counts only for an id with the prefix used in the first case. The same flag on
        // any other id parses as false.
        Assert.True(Conversation.Parse(JsonNode.Parse("""{"id": "claude:7", "canTransferToDesktop": true}""")!.AsObject()).CanTransferToDesktop);
        Assert.False(Conversation.Parse(JsonNode.Parse("""{"id": "c-7", "canTransferToDesktop": true}""")!.AsObject()).CanTransferToDesktop);
    }

    [Fact]
    public void DeviceReadsMistypedFlagsAsFalse()
    {
        // Flags are read only from JSON booleans, so the string "true" gives false rather than
        // being converted.
        var device = Device.Parse(JsonNode.Parse("""{"id": "pc", "online": "true", "pinConfigured": true}""")!.AsObject());
        Assert.Equal((false, true), (device.Online, device.PinConfigured));
    }
}

public class WorkspaceStatusRules
{
    /// <summary>
    /// Control is a computer with the control role whose Online and PinConfigured are true. The
    /// cases set them false one at a time with a with-expression.
    /// </summary>
    static readonly Device Control = new("pc", "pc", "control", true, true, false, false);

    [Fact]
    public void FirstFailingCheckWins()
    {
        // Describe checks sign-in, then the connection, then device selection, then whether the
        // device is online. The first check that fails decides the text, so an offline device is
        // not mentioned before sign-in. With the fifth flag set, a device without a PIN still
        // shows restoring rather than the setup hint.
        Assert.Equal("请先登录", WorkspaceStatus.Describe(false, false, Control with { Online = false }, false, false));
        Assert.Equal("服务器连接已断开，正在重连…", WorkspaceStatus.Describe(true, false, null, false, false));
        Assert.Equal("请选择电脑", WorkspaceStatus.Describe(true, true, null, false, true));
        Assert.Equal("电脑离线，等待重新上线", WorkspaceStatus.Describe(true, true, Control with { Online = false }, true, false));
        Assert.Equal("正在恢复电脑授权…", WorkspaceStatus.Describe(true, true, Control with { PinConfigured = false }, false, true, "x"));
        Assert.Equal("已连接", WorkspaceStatus.Describe(true, true, Control, true, true));
    }

    [Fact]
    public void LockedDeviceExplainsWhatItNeeds()
    {
        // With both flags false, a missing PIN gives the setup hint and ignores the error text. A
        // view-role device shows the error after the not-restored prefix, or asks for a control
        // account when there is no error. A control device asks for the PIN, and an unlocked
        // view-role device shows view-only connected.
        Assert.Equal("请在这台电脑的本地连接器设置 PIN，已有绑定无需重绑", WorkspaceStatus.Describe(true, true, Control with { PinConfigured = false }, false, false, "x"));
        Assert.Equal("电脑授权未恢复：超时", WorkspaceStatus.Describe(true, true, Control with { Role = "view" }, false, false, "超时"));
        Assert.Equal("电脑待授权，请由有控制权限的账号解锁", WorkspaceStatus.Describe(true, true, Control with { Role = "view" }, false, false));
        Assert.Equal("电脑已锁定，请输入 PIN", WorkspaceStatus.Describe(true, true, Control, false, false));
        Assert.Equal("仅查看 · 已连接", WorkspaceStatus.Describe(true, true, Control with { Role = "view" }, true, false));
    }
}
