/*
 * STAND-IN, not the real relay: a small in-memory replacement for the relay server and for the
 * user's computers ("devices") that run the chat agents behind it, written from what RelayClient
 * and MainViewModel send and read. Accounts, devices (PIN, online flag, projects, first
 * conversations) and models come from relay.json beside it; any key can be overridden on the
 * command line (e.g. --ReplyDelayMs 100). It listens where --urls says, e.g. http://127.0.0.1:5080.
 *
 * HTTP /api/{login,me,logout,security,request-result} with a "session" cookie, and the websocket
 * /browser answering {id, action, ...} with {type:"result", id, result} or {type:"result", id,
 * error, errorCode}. Device actions need the device online, and all but the PIN actions need its
 * unlock; writes need a role other than "view". The stand-in agent answers each message with a
 * reply turn built from it after ReplyDelayMs, during which the turn runs and can be interrupted.
 * In a message, a line "ask: title | option | option" makes the reply ask that question, and a
 * line "spawn: name" starts a subagent named so. Drop() cuts every socket, as a relay restart does.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RelayStub;

public sealed class StubSettings
{
    public int SyncVersion { get; set; } = 2;
    public int RequestReceipts { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public int ReplyDelayMs { get; set; } = 1500;
    public int UnlockMinutes { get; set; } = 30;
    public int SessionMinutes { get; set; } = 720;
    public List<StubModel> Models { get; set; } = [];
    public List<StubAccount> Accounts { get; set; } = [];
}
public sealed class StubModel { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public List<string> Efforts { get; set; } = []; public string DefaultEffort { get; set; } = ""; }
public sealed class StubAccount { public string Name { get; set; } = ""; public string Password { get; set; } = ""; public List<StubDevice> Devices { get; set; } = []; }
public sealed class StubDevice
{
    public string Id { get; set; } = ""; public string Name { get; set; } = ""; public string Role { get; set; } = "owner";
    public bool Online { get; set; } public string Pin { get; set; } = "";
    public List<string> Projects { get; set; } = [];
    public List<StubConversation> Conversations { get; set; } = [];
}
public sealed class StubConversation { public string Id { get; set; } = ""; public string Title { get; set; } = ""; public string Project { get; set; } = ""; }

sealed class StubError(string message, string code) : Exception(message) { public string Code { get; } = code; }

sealed class Turn { public string Id = ""; public int Revision; public JsonArray Items = []; }

sealed class Chat
{
    public string Id = "", Title = "", Project = "", Model = "", Effort = "", Parent = "", SubagentStatus = "";
    /// <summary>Seeded codex threads are not loaded on the device until "open".</summary>
    public bool Loaded, Controllable = true, CanTransfer;
    public int Revision, Counter;
    public readonly List<Turn> Turns = [];
    public readonly List<string> Running = [];
    public readonly List<Chat> Subagents = [];
    public DateTimeOffset Updated = DateTimeOffset.UtcNow;
    public bool Claude => Id.StartsWith("claude:", StringComparison.Ordinal);
    public void Touch(Turn? turn = null) { Revision++; if (turn is not null) turn.Revision = Revision; Updated = DateTimeOffset.UtcNow; }
}

/// <summary>What one socket follows of one conversation: the revision it holds and its window start.</summary>
sealed class Subscription { public string Device = "", Thread = ""; public bool Delta; public int Revision = -1, Start; }

sealed class Client(HttpContext context, WebSocket socket, string account)
{
    public readonly HttpContext Context = context;
    public readonly WebSocket Socket = socket;
    public readonly string Account = account;
    public readonly List<Subscription> Subscriptions = [];
}

sealed record Challenge(string Account, string Device, ECDiffieHellman Key, byte[] Nonce);

public sealed class Relay(StubSettings settings)
{
    readonly SemaphoreSlim gate = new(1, 1);
    readonly Dictionary<string, (string Account, DateTimeOffset Expires)> sessions = new();
    readonly Dictionary<(string, string), DateTimeOffset> unlocks = new();
    readonly Dictionary<string, Challenge> challenges = new();
    readonly Dictionary<(string, string), JsonObject> requests = new();
    readonly Dictionary<(string, string), List<Chat>> chats = new();
    readonly List<Client> clients = [];

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "relay.json"), optional: false);
        builder.Configuration.AddCommandLine(args);
        var relay = new Relay(builder.Configuration.Get<StubSettings>() ?? new());
        builder.Services.AddSingleton(relay);
        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/api/{path}", relay.ApiAsync);
        app.Map("/browser", relay.BrowserAsync);
        return app;
    }

    /// <summary>Cuts every socket without a close handshake, as a relay restart does.</summary>
    public void Drop()
    {
        lock (clients) foreach (var client in clients) client.Context.Abort();
    }

    static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    StubAccount? Account(string name) => settings.Accounts.FirstOrDefault(x => x.Name == name);

    string? SessionAccount(HttpContext context)
    {
        if (context.Request.Cookies["session"] is not { } token || !sessions.TryGetValue(token, out var entry)) return null;
        if (entry.Expires > DateTimeOffset.UtcNow) return entry.Account;
        sessions.Remove(token);
        return null;
    }

    static bool TrustedOrigin(HttpContext context) => context.Request.Headers.Origin == $"{context.Request.Scheme}://{context.Request.Host}";

    async Task ApiAsync(HttpContext context, string path)
    {
        JsonObject body = [];
        if (HttpMethods.IsPost(context.Request.Method))
            try { body = JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()) as JsonObject ?? []; }
            catch (System.Text.Json.JsonException) { }
        var (status, reply) = await Locked(() => Api(context, path, body));
        context.Response.StatusCode = status;
        await context.Response.WriteAsync(reply.ToJsonString());
    }

    (int, JsonObject) Api(HttpContext context, string path, JsonObject body)
    {
        if (!TrustedOrigin(context)) return (403, new() { ["error"] = "来源不受信任" });
        if (path == "login")
        {
            if (Account(Str(body, "name")) is not { } login || login.Password != Str(body, "password"))
                return (401, new() { ["error"] = "账号或密码错误", ["errorCode"] = "bad-credentials" });
            var token = Token();
            sessions[token] = (login.Name, DateTimeOffset.UtcNow.AddMinutes(settings.SessionMinutes));
            context.Response.Headers.SetCookie = $"session={token}; Path=/; HttpOnly; SameSite=Strict";
            return (200, new() { ["name"] = login.Name });
        }
        if (SessionAccount(context) is not { } account) return (401, new() { ["error"] = "登录已过期，请重新登录", ["errorCode"] = "unauthorized" });
        switch (path)
        {
            case "me": return (200, new() { ["name"] = account });
            case "logout":
                sessions.Remove(context.Request.Cookies["session"]!);
                return (200, []);
            case "security": return (200, new() { ["devices"] = DeviceRows(account) });
            case "request-result":
                return (200, requests.TryGetValue((account, Str(body, "requestId")), out var record) ? (JsonObject)record.DeepClone() : new() { ["state"] = "unknown" });
            default: return (404, new() { ["error"] = "接口不存在" });
        }
    }

    async Task BrowserAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest || !TrustedOrigin(context)) { context.Response.StatusCode = 400; return; }
        var account = await Locked(() => SessionAccount(context));
        if (account is null) { context.Response.StatusCode = 401; return; }
        var client = new Client(context, await context.WebSockets.AcceptWebSocketAsync(), account);
        lock (clients) clients.Add(client);
        try
        {
            await Locked(() => SendAsync(client, DevicesPacket(account)));
            var buffer = new byte[64 * 1024];
            while (client.Socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult received;
                do
                {
                    received = await client.Socket.ReceiveAsync(buffer, context.RequestAborted);
                    if (received.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, received.Count);
                } while (!received.EndOfMessage);
                if (JsonNode.Parse(message.ToArray()) is JsonObject command) await Locked(() => CommandAsync(client, command));
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        finally { lock (clients) clients.Remove(client); }
    }

    async Task<T> Locked<T>(Func<T> work)
    {
        await gate.WaitAsync();
        try { return work(); }
        finally { gate.Release(); }
    }

    async Task Locked(Func<Task> work)
    {
        await gate.WaitAsync();
        try { await work(); }
        finally { gate.Release(); }
    }

    static async Task SendAsync(Client client, JsonObject packet)
    {
        try { await client.Socket.SendAsync(Encoding.UTF8.GetBytes(packet.ToJsonString()), WebSocketMessageType.Text, true, default); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
    }

    Client[] ClientsOf(string account) { lock (clients) return [.. clients.Where(x => x.Account == account)]; }

    static string Str(JsonNode? node, string key) => node?[key] is JsonValue value && value.TryGetValue(out string? text) ? text : "";

    bool Unlocked(string account, string device) => unlocks.TryGetValue((account, device), out var until) && until > DateTimeOffset.UtcNow;

    JsonArray DeviceRows(string account) => [.. Account(account)!.Devices.Select(device =>
    {
        var unlocked = Unlocked(account, device.Id);
        var row = new JsonObject
        {
            ["id"] = device.Id, ["name"] = device.Name, ["role"] = device.Role, ["online"] = device.Online,
            ["pinConfigured"] = device.Pin != "", ["pinUnlocked"] = unlocked, ["pinResumeAvailable"] = unlocked, ["authorizationScope"] = ""
        };
        if (unlocked) row["pinRemainingMs"] = Math.Floor((unlocks[(account, device.Id)] - DateTimeOffset.UtcNow).TotalMilliseconds);
        return (JsonNode)row;
    })];

    JsonObject DevicesPacket(string account) => new() { ["type"] = "devices", ["syncVersion"] = settings.SyncVersion, ["requestReceipts"] = settings.RequestReceipts, ["devices"] = DeviceRows(account) };

    async Task PushDevicesAsync(string account)
    {
        foreach (var client in ClientsOf(account)) await SendAsync(client, DevicesPacket(account));
    }

    /// <summary>The device's conversations for this account, first seeded from the settings.</summary>
    List<Chat> ChatsOf(string account, StubDevice device)
    {
        if (!chats.TryGetValue((account, device.Id), out var list))
            chats[(account, device.Id)] = list = [.. device.Conversations.Select(x => new Chat
            {
                Id = x.Id, Title = x.Title, Project = x.Project, CanTransfer = x.Id.StartsWith("claude:", StringComparison.Ordinal),
                Model = settings.Models.FirstOrDefault()?.Id ?? "", Effort = settings.Models.FirstOrDefault()?.DefaultEffort ?? ""
            })];
        return list;
    }

    Chat ChatOf(string account, StubDevice device, JsonObject command, string key = "threadId")
    {
        var id = Str(command, key);
        return ChatsOf(account, device).SelectMany(x => x.Subagents.Prepend(x)).FirstOrDefault(x => x.Id == id) ?? throw new StubError("会话不存在", "thread-not-found");
    }

    /// <summary>The cache key stays the same for a device, so drafts sealed under it open again.</summary>
    static string CacheKey(string account, StubDevice device) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("cache-key\n" + account + "\n" + device.Id + "\n" + device.Pin)));

    /// <summary>Hands out the unlock that ends at `until`, with the time it has left.</summary>
    JsonObject Grant(string account, StubDevice device, DateTimeOffset until)
    {
        unlocks[(account, device.Id)] = until;
        return new() { ["unlocked"] = true, ["cacheKey"] = CacheKey(account, device), ["remainingMs"] = Math.Floor((until - DateTimeOffset.UtcNow).TotalMilliseconds) };
    }

    async Task CommandAsync(Client client, JsonObject command)
    {
        var id = Str(command, "id");
        var requestId = Str(command, "requestId");
        if (requestId != "") requests[(client.Account, requestId)] = new() { ["state"] = "processing" };
        try
        {
            var result = await RunAsync(client, command);
            if (requestId != "") requests[(client.Account, requestId)] = new() { ["state"] = "succeeded", ["result"] = result.DeepClone() };
            await SendAsync(client, new() { ["type"] = "result", ["id"] = id, ["result"] = result });
        }
        catch (StubError error)
        {
            if (requestId != "") requests[(client.Account, requestId)] = new() { ["state"] = "failed", ["error"] = error.Message };
            await SendAsync(client, new() { ["type"] = "result", ["id"] = id, ["error"] = error.Message, ["errorCode"] = error.Code });
        }
    }

    async Task<JsonObject> RunAsync(Client client, JsonObject command)
    {
        var account = client.Account;
        var action = Str(command, "action");
        var device = Account(account)!.Devices.FirstOrDefault(x => x.Id == Str(command, "deviceId")) ?? throw new StubError("电脑不存在或授权已撤销", "device-not-found");
        if (!device.Online) throw new StubError("电脑离线", "device-offline");
        if (action is not ("pinChallenge" or "pinUnlock" or "pinResume" or "pinLock") && !Unlocked(account, device.Id))
            throw new StubError("电脑已锁定，请输入 PIN", "locked");
        if (action is "settings" or "create" or "send" or "interrupt" or "answerQuestion" or "transferToDesktop" && device.Role == "view")
            throw new StubError("仅查看权限，不能操作", "read-only");
        switch (action)
        {
            case "pinChallenge":
            {
                var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
                var challenge = new Challenge(account, device.Id, key, RandomNumberGenerator.GetBytes(16));
                var challengeId = Token();
                challenges[challengeId] = challenge;
                return new() { ["challengeId"] = challengeId, ["publicKey"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), ["nonce"] = Convert.ToBase64String(challenge.Nonce) };
            }
            case "pinUnlock":
            {
                if (!challenges.Remove(Str(command, "challengeId"), out var challenge) || challenge.Account != account || challenge.Device != device.Id)
                    throw new StubError("PIN 验证已过期，请重试", "challenge-expired");
                using var key = challenge.Key;
                if (OpenPin(challenge, command) != device.Pin) throw new StubError("PIN 不正确", "pin-invalid");
                var grant = Grant(account, device, DateTimeOffset.UtcNow.AddMinutes(settings.UnlockMinutes));
                await PushDevicesAsync(account);
                return grant;
            }
            case "pinResume":
                if (!Unlocked(account, device.Id)) throw new StubError("电脑授权已过期，请输入 PIN", "resume-unavailable");
                // A resume hands back the unlock that the PIN started; only pinUnlock starts a new one.
                return Grant(account, device, unlocks[(account, device.Id)]);
            case "pinLock":
                unlocks.Remove((account, device.Id));
                await PushDevicesAsync(account);
                return new() { ["locked"] = true };
            case "list":
                var limit = command["limit"]?.GetValue<int>() ?? 30;
                return new() { ["threads"] = new JsonArray([.. ChatsOf(account, device).OrderByDescending(x => x.Updated).Take(limit).Select(x => (JsonNode)new JsonObject
                {
                    ["id"] = x.Id, ["title"] = x.Title, ["projectName"] = x.Project, ["status"] = x.Running.Count > 0 ? "active" : "idle", ["canTransferToDesktop"] = x.CanTransfer
                })]) };
            case "projects":
                return new() { ["projects"] = new JsonArray([.. device.Projects.Select(x => (JsonNode)new JsonObject { ["id"] = x, ["name"] = x })]) };
            case "models":
                return new() { ["models"] = new JsonArray([.. settings.Models.Select(x => (JsonNode)new JsonObject
                {
                    ["id"] = x.Id, ["name"] = x.Name, ["efforts"] = new JsonArray([.. x.Efforts.Select(e => (JsonNode)e)]), ["defaultEffort"] = x.DefaultEffort
                })]) };
            case "settings":
            {
                var chat = ChatOf(account, device, command);
                chat.Model = Str(command, "model"); chat.Effort = Str(command, "effort"); chat.Touch();
                await PushAsync(account, device, chat);
                return [];
            }
            case "open":
                ChatOf(account, device, command).Loaded = true;
                return [];
            case "subscribe":
            {
                var chat = ChatOf(account, device, command);
                if (!chat.Claude && !chat.Loaded) throw new StubError("no-client-found: 会话未在电脑上打开", "no-client-found");
                client.Subscriptions.RemoveAll(x => x.Device == device.Id && x.Thread == chat.Id);
                var known = int.TryParse(Str(command, "revision"), out var revision) && revision <= chat.Revision;
                var start = int.TryParse(Str(command, "cursor"), out var cursor) && known ? Math.Clamp(cursor, 0, chat.Turns.Count) : Math.Max(0, chat.Turns.Count - settings.PageSize);
                var subscription = new Subscription { Device = device.Id, Thread = chat.Id, Start = start, Delta = settings.SyncVersion >= 2 && command["syncVersion"]?.GetValue<int>() >= 2, Revision = known ? revision : -1 };
                client.Subscriptions.Add(subscription);
                await SendAsync(client, Packet(device, chat, subscription));
                return [];
            }
            case "create":
            {
                var provider = Str(command, "provider");
                var chat = new Chat
                {
                    Id = (provider == "claude" ? "claude:" : "") + "c-" + Token()[..8], Loaded = true, CanTransfer = provider == "claude",
                    Title = Str(command, "text") is { Length: > 0 } text ? text[..Math.Min(40, text.Length)] : "新聊天",
                    Project = Str(command, "projectId"), Model = Str(command, "model"), Effort = Str(command, "effort")
                };
                ChatsOf(account, device).Add(chat);
                await SendAsync(client, Progress(command));
                Say(account, device, chat, command);
                return new() { ["threadId"] = chat.Id };
            }
            case "send":
            {
                var chat = ChatOf(account, device, command);
                if (chat.Claude && !chat.Controllable) throw new StubError("会话已转到桌面端，不能在这里继续", "not-controllable");
                await SendAsync(client, Progress(command));
                var turn = Say(account, device, chat, command);
                await PushAsync(account, device, chat);
                return new() { ["threadId"] = chat.Id, ["turnId"] = turn };
            }
            case "interrupt":
            {
                var chat = ChatOf(account, device, command);
                var turnId = Str(command, "expectedTurnId");
                if (!chat.Running.Remove(turnId)) throw new StubError("当前轮次已结束", "turn-not-running");
                var turn = chat.Turns.First(x => x.Id == turnId);
                turn.Items[0]!["text"] = "（已停止）";
                chat.Touch(turn);
                await PushAsync(account, device, chat);
                return [];
            }
            case "answerQuestion":
            {
                var chat = ChatOf(account, device, command);
                var asked = chat.Turns.Select(turn => (turn, question: turn.Items.SelectMany(x => x!["questions"] as JsonArray ?? []).FirstOrDefault(x => Str(x, "id") == Str(command, "questionId"))))
                    .FirstOrDefault(x => x.question is not null);
                if (asked.question is null || asked.question["answered"]!.GetValue<bool>()) throw new StubError("问题不存在或已回答", "question-closed");
                asked.question["answered"] = true;
                chat.Touch(asked.turn);
                var answer = new Turn { Id = "t" + ++chat.Counter, Items = [new JsonObject { ["id"] = "u", ["type"] = "userMessage", ["text"] = Str(command, "answer") }] };
                chat.Turns.Add(answer);
                answer.Revision = chat.Revision;
                await PushAsync(account, device, chat);
                return [];
            }
            case "conversationPage":
            {
                var chat = ChatOf(account, device, command);
                var start = int.TryParse(Str(command, "cursor"), out var cursor) ? Math.Clamp(cursor - settings.PageSize, 0, chat.Turns.Count) : 0;
                foreach (var subscription in client.Subscriptions.Where(x => x.Device == device.Id && x.Thread == chat.Id)) { subscription.Start = start; subscription.Revision = chat.Revision; }
                return new() { ["state"] = State(chat, start), ["sync"] = Sync(chat, start) };
            }
            case "subagentRead":
            {
                var child = ChatOf(account, device, command);
                if (child.Parent != Str(command, "parentThreadId")) throw new StubError("子智能体不存在", "thread-not-found");
                return new() { ["threadId"] = child.Id, ["state"] = State(child, 0) };
            }
            case "transferToDesktop":
            {
                var chat = ChatOf(account, device, command);
                if (!chat.Claude || !chat.CanTransfer) throw new StubError("此会话不能转到桌面端", "transfer-unavailable");
                chat.CanTransfer = false; chat.Controllable = false; chat.Touch();
                await PushAsync(account, device, chat);
                return [];
            }
            default: throw new StubError("不支持的操作", "unknown-action");
        }
    }

    /// <summary>Opens the PIN envelope made by PinCrypto: ECDH P-256, HKDF-SHA256 salted with the nonce, AES-GCM.</summary>
    static string OpenPin(Challenge challenge, JsonObject envelope)
    {
        try
        {
            using var client = ECDiffieHellman.Create();
            client.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Str(envelope, "clientPublicKey")), out _);
            var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, challenge.Key.DeriveRawSecretAgreement(client.PublicKey), 32, challenge.Nonce, Encoding.UTF8.GetBytes("pin-unlock"));
            var sealedPin = Convert.FromBase64String(Str(envelope, "ciphertext"));
            var pin = new byte[sealedPin.Length];
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(Convert.FromBase64String(Str(envelope, "iv")), sealedPin, Convert.FromBase64String(Str(envelope, "tag")), pin, Encoding.UTF8.GetBytes(Str(envelope, "challengeId")));
            return Encoding.UTF8.GetString(pin);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException) { throw new StubError("PIN 不正确", "pin-invalid"); }
    }

    static JsonObject Progress(JsonObject command) => new() { ["type"] = "progress", ["id"] = Str(command, "id"), ["message"] = "电脑正在处理…" };

    /// <summary>
    /// Adds the user's turn and a running reply turn, and finishes the reply after ReplyDelayMs.
    /// Returns the reply turn's id.
    /// </summary>
    string Say(string account, StubDevice device, Chat chat, JsonObject command)
    {
        var text = Str(command, "text");
        var images = command["images"] is JsonArray rows ? rows.Select(x => Str(x, "url")).ToArray() : [];
        var user = new Turn { Id = "t" + ++chat.Counter, Items = [new JsonObject { ["id"] = "u", ["type"] = "userMessage", ["text"] = text, ["images"] = new JsonArray([.. images.Select(x => (JsonNode)x)]) }] };
        var reply = new Turn { Id = "t" + ++chat.Counter, Items = [new JsonObject { ["id"] = "a", ["type"] = "agentMessage", ["text"] = "" }] };
        chat.Turns.Add(user); chat.Turns.Add(reply); chat.Running.Add(reply.Id);
        chat.Touch(user); reply.Revision = chat.Revision;
        foreach (var name in Directives(text, "spawn:"))
        {
            var child = new Chat { Id = chat.Id + "/sub-" + (chat.Subagents.Count + 1), Title = name, Parent = chat.Id, Model = chat.Model, SubagentStatus = "running", Controllable = false };
            child.Turns.Add(new Turn { Id = "t1", Items = [new JsonObject { ["id"] = "u", ["type"] = "userMessage", ["text"] = name }] });
            chat.Subagents.Add(child);
        }
        _ = FinishLaterAsync(account, device, chat, reply, text, images.Length);
        return reply.Id;
    }

    static IEnumerable<string> Directives(string text, string prefix) =>
        text.Split('\n').Select(x => x.Trim()).Where(x => x.StartsWith(prefix, StringComparison.Ordinal)).Select(x => x[prefix.Length..].Trim());

    async Task FinishLaterAsync(string account, StubDevice device, Chat chat, Turn reply, string text, int images)
    {
        await Task.Delay(settings.ReplyDelayMs);
        await Locked(async () =>
        {
            if (!chat.Running.Remove(reply.Id)) return;
            var item = reply.Items[0]!;
            item["text"] = "已收到：" + text + (images > 0 ? $"（附 {images} 张图片）" : "");
            var questions = Directives(text, "ask:").Select(x => x.Split('|', StringSplitOptions.TrimEntries)).Select((parts, index) => (JsonNode)new JsonObject
            {
                ["id"] = reply.Id + "-q" + (index + 1), ["title"] = parts[0], ["options"] = new JsonArray([.. parts.Skip(1).Select(x => (JsonNode)x)]), ["answered"] = false
            }).ToArray();
            if (questions.Length > 0) item["questions"] = new JsonArray(questions);
            foreach (var child in chat.Subagents.Where(x => x.SubagentStatus == "running"))
            {
                child.SubagentStatus = "completed";
                child.Turns.Add(new Turn { Id = "t2", Items = [new JsonObject { ["id"] = "a", ["type"] = "agentMessage", ["text"] = "子任务完成：" + child.Title }] });
                child.Touch();
            }
            chat.Touch(reply);
            await PushAsync(account, device, chat);
        });
    }

    static JsonObject State(Chat chat, int start) => new()
    {
        ["title"] = chat.Title, ["status"] = chat.Running.Count > 0 ? "active" : "idle", ["model"] = chat.Model, ["effort"] = chat.Effort,
        ["activeTurnId"] = chat.Running.LastOrDefault() ?? "", ["controllable"] = chat.Controllable, ["canInterrupt"] = chat.Running.Count > 0,
        ["firstTurn"] = chat.Turns.Count <= 2,
        ["subagents"] = new JsonArray([.. chat.Subagents.Select(x => (JsonNode)new JsonObject { ["id"] = x.Id, ["name"] = x.Title, ["status"] = x.SubagentStatus, ["model"] = x.Model })]),
        ["turns"] = new JsonArray([.. chat.Turns.Skip(start).Select(TurnNode)])
    };

    static JsonNode TurnNode(Turn turn) => new JsonObject { ["id"] = turn.Id, ["items"] = turn.Items.DeepClone() };

    static JsonObject Sync(Chat chat, int start) => new() { ["revision"] = chat.Revision.ToString(), ["cursor"] = start.ToString(), ["hasMore"] = start > 0 };

    /// <summary>
    /// A full state, or with sync version 2 and a known revision, a delta holding the turns changed
    /// since that revision. The subscription then holds the current revision.
    /// </summary>
    static JsonObject Packet(StubDevice device, Chat chat, Subscription subscription)
    {
        var packet = new JsonObject { ["deviceId"] = device.Id, ["threadId"] = chat.Id, ["state"] = State(chat, subscription.Start), ["sync"] = Sync(chat, subscription.Start) };
        if (subscription.Delta && subscription.Revision >= 0)
        {
            var window = chat.Turns.Skip(subscription.Start).ToArray();
            packet["type"] = "stateDelta";
            packet["state"]!.AsObject().Remove("turns");
            packet["baseRevision"] = subscription.Revision.ToString();
            packet["upsertTurns"] = new JsonArray([.. window.Where(x => x.Revision > subscription.Revision).Select(TurnNode)]);
            packet["removedTurnIds"] = new JsonArray();
            packet["turnOrder"] = new JsonArray([.. window.Select(x => (JsonNode)x.Id)]);
        }
        else packet["type"] = "state";
        subscription.Revision = chat.Revision;
        return packet;
    }

    async Task PushAsync(string account, StubDevice device, Chat chat)
    {
        foreach (var client in ClientsOf(account))
            foreach (var subscription in client.Subscriptions.Where(x => x.Device == device.Id && x.Thread == chat.Id))
                await SendAsync(client, Packet(device, chat, subscription));
    }
}
