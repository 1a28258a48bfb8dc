/*
 * Wraps a relay service in two channels: JSON HTTP calls under api/ that also manage a session
 * cookie, and a WebSocket whose commands are matched to replies by a generated id. A lock-guarded
 * session string plus an authentication epoch let an HTTP reply clear or replace the session only
 * if no other sign-in change happened while it was in flight. A generation counter, bumped by
 * every connect and disconnect, ties each read loop and each send to one socket, so stale loops
 * stop and commands never go out on a replacement connection. ConnectAsync needs a session first,
 * and pending commands fail rather than resend when the connection drops.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bradezo.Core;

public sealed class RelayClient : IAsyncDisposable
{
	private readonly HttpClient http;
	private readonly CredentialStore? credentials;
	private readonly object authGate = new();
	private readonly SemaphoreSlim sendLock = new(1, 1);
	/// <summary>
	/// Command id to the completion awaiting its "result" message; entries leave through the read
	/// loop, CommandAsync's finally, or FailPending.
	/// </summary>
	private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> pending = new();
	/// <summary>
	/// Progress callbacks under the same id, present only when the caller passed onProgress.
	/// </summary>
	private readonly ConcurrentDictionary<string, Action<JsonObject>> progress = new();
	private string? session;
	/// <summary>
	/// Bumped on every session change (restore, forget, new cookie, clear on 401 or logout);
	/// ApiAsync snapshots it to detect a change made while its request was in flight.
	/// </summary>
	private long authenticationEpoch;
	private ClientWebSocket? socket;
	private CancellationTokenSource? lifetime;
	/// <summary>
	/// Bumped by each ConnectAsync and DisconnectAsync; read loops and sends compare their captured
	/// value to know whether their socket is still current.
	/// </summary>
	private long generation;

	public Uri Origin { get; }
	public event Action<JsonObject>? Received;
	public event Action? Disconnected;
	public event Action? Unauthorized;
	public bool Connected => socket?.State == WebSocketState.Open;
	public bool HasSession => !string.IsNullOrEmpty(session);

	public RelayClient(Uri origin, CredentialStore? credentialStore = null, bool allowLoopback = false)
	{
		// Plain http passes only with allowLoopback and a literal loopback IP host; a name such as
		// localhost fails TryParse and is rejected.
		if (origin.Scheme != "https" && (!allowLoopback || origin.Scheme != "http" || !System.Net.IPAddress.TryParse(origin.Host, out var address) || !System.Net.IPAddress.IsLoopback(address)))
			throw new ArgumentException("只允许 HTTPS 服务或隔离本机测试服务");
		// The origin must be a bare site root because the api/ and browser paths are resolved
		// relative to it.
		if (origin.AbsolutePath != "/" || origin.Query != "" || origin.Fragment != "" || origin.UserInfo != "")
			throw new ArgumentException("服务地址必须为站点根地址");
		Origin = origin;
		credentials = credentialStore;
		// With redirects and the handler's cookie container off, the session travels only in the
		// hand-set Cookie header and Set-Cookie is read straight from the response.
		http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
		{
			Timeout = TimeSpan.FromSeconds(30)
		};
	}

	public void RestoreSession()
	{
		lock (authGate)
		{
			session = credentials?.LoadSession();
			// The epoch moves even when the loaded value is unchanged, so replies to requests
			// started earlier cannot overwrite it.
			authenticationEpoch++;
		}
	}

	public void ForgetSession()
	{
		lock (authGate)
		{
			session = null;
			authenticationEpoch++;
			credentials?.ClearSession();
		}
	}

	public async Task<JsonObject> ApiAsync(string path, JsonObject? body = null, CancellationToken cancellation = default)
	{
		// Body null sends a GET, otherwise a POST.
		if (path is not ("login" or "register" or "security" or "logout" or "me" or "pair" or "request-result"))
			throw new ArgumentException("接口不支持");
		string? requestSession;
		long requestEpoch;
		// Snapshot taken once; the 401, Set-Cookie and logout steps below compare against it.
		lock (authGate)
		{
			requestSession = session;
			requestEpoch = authenticationEpoch;
		}
		using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, new Uri(Origin, "api/" + path));
		request.Headers.Add("Origin", Origin.GetLeftPart(UriPartial.Authority));
		if (!string.IsNullOrEmpty(requestSession)) request.Headers.Add("Cookie", "session=" + requestSession);
		if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
		using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
		await using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
		using var buffered = new MemoryStream();
		var chunk = new byte[16 * 1024];
		int count;
		// A read that would push the buffer past 16,777,216 bytes throws before it is written.
		while ((count = await stream.ReadAsync(chunk, cancellation).ConfigureAwait(false)) > 0)
		{
			if (buffered.Length + count > 16 * 1024 * 1024) throw new RelayException("服务器响应过大");
			await buffered.WriteAsync(chunk.AsMemory(0, count), cancellation).ConfigureAwait(false);
		}
		JsonObject reply;
		// Valid JSON that is not an object becomes an empty object; unparsable or empty bodies
		// become a RelayException.
		try { reply = JsonNode.Parse(buffered.ToArray()) as JsonObject ?? []; }
		catch { throw new RelayException("服务器响应无效"); }
		// Clears only if epoch and session still match the snapshot, so a login completed
		// meanwhile is not wiped; Unauthorized is raised outside the lock.
		if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && path is not ("login" or "register"))
		{
			var cleared = false;
			lock (authGate)
			{
				if (authenticationEpoch == requestEpoch && session == requestSession)
				{
					session = null;
					authenticationEpoch++;
					credentials?.ClearSession();
					cleared = true;
				}
			}
			if (cleared) Unauthorized?.Invoke();
		}
		// Any non-200 status throws with the server's error text or a status fallback, so
		// Set-Cookie and logout handling below run only on 200. A logout reply's Set-Cookie, which
		// clears the cookie, is not read as a new session; the logout step clears it instead.
		if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new RelayException(JsonEx.Str(reply, "error", $"请求失败（{(int)response.StatusCode}）"), JsonEx.Str(reply, "errorCode"));
		if (path != "logout" && response.Headers.TryGetValues("Set-Cookie", out var cookies))
		{
			foreach (var cookie in cookies)
			{
				// Keeps the name=value part before the first ';'; the [8..] slice drops the eight
				// characters of "session=".
				var value = cookie.Split(';')[0];
				if (value.StartsWith("session=", StringComparison.Ordinal))
				{
					var newSession = value[8..];
					// Accepts 16 to 256 ASCII letters, digits, '-' or '_'; a 10-character token
					// throws.
					if (newSession.Length is < 16 or > 256 || newSession.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) throw new RelayException("登录响应无效");
					lock (authGate)
					{
						// A cookie from a request that started before another sign-in change is
						// refused rather than stored over the newer state.
						if (authenticationEpoch != requestEpoch) throw new RelayException("登录状态已变更，请核对当前账号");
						credentials?.SaveSession(newSession);
						session = newSession;
						authenticationEpoch++;
					}
				}
			}
		}
		if (path == "logout")
		{
			lock (authGate)
			{
				if (authenticationEpoch == requestEpoch && session == requestSession)
				{
					session = null;
					authenticationEpoch++;
					credentials?.ClearSession();
				}
			}
		}
		return reply;
	}

	public async Task ConnectAsync(CancellationToken cancellation = default)
	{
		// Any previous connection is torn down first, failing its pending commands.
		await DisconnectAsync().ConfigureAwait(false);
		if (!HasSession) throw new RelayException("请先登录");
		var currentSocket = new ClientWebSocket();
		var currentLifetime = new CancellationTokenSource();
		var currentGeneration = Interlocked.Increment(ref generation);
		currentSocket.Options.SetRequestHeader("Origin", Origin.GetLeftPart(UriPartial.Authority));
		currentSocket.Options.SetRequestHeader("Cookie", "session=" + session);
		currentSocket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
		currentSocket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(10);
		// Published before the handshake so a concurrent DisconnectAsync can abort this attempt.
		socket = currentSocket;
		lifetime = currentLifetime;
		var builder = new UriBuilder(new Uri(Origin, "browser")) { Scheme = Origin.Scheme == "https" ? "wss" : "ws" };
		try { await currentSocket.ConnectAsync(builder.Uri, cancellation).ConfigureAwait(false); }
		catch
		{
			// Fields are cleared only if they still point at this attempt.
			if (ReferenceEquals(socket, currentSocket)) { socket = null; lifetime = null; }
			currentSocket.Dispose();
			currentLifetime.Dispose();
			throw;
		}
		// Another connect or disconnect ran during the handshake, so this socket is discarded.
		if (currentGeneration != Interlocked.Read(ref generation) || !ReferenceEquals(socket, currentSocket))
		{
			currentSocket.Abort();
			currentSocket.Dispose(); currentLifetime.Dispose(); throw new RelayException("连接已变更");
		}
		// The read loop runs unawaited and handles its own failures.
		_ = ReadAsync(currentSocket, currentGeneration, currentLifetime.Token);
	}

	private async Task ReadAsync(ClientWebSocket currentSocket, long currentGeneration, CancellationToken cancellation)
	{
		try
		{
			var buffer = new byte[32 * 1024];
			while (currentSocket.State == WebSocketState.Open && !cancellation.IsCancellationRequested)
			{
				using var bytes = new MemoryStream();
				WebSocketReceiveResult result;
				// Reassembles fragmented frames up to 16 MiB; a close frame is thrown so the
				// disconnect path below runs.
				do
				{
					result = await currentSocket.ReceiveAsync(buffer, cancellation).ConfigureAwait(false);
					if (result.MessageType == WebSocketMessageType.Close) throw new RelayException("连接已断开");
					if (bytes.Length + result.Count > 16 * 1024 * 1024) throw new RelayException("会话数据过大");
					bytes.Write(buffer, 0, result.Count);
				} while (!result.EndOfMessage);
				// A superseded loop stops without dispatching what it read.
				if (currentGeneration != Interlocked.Read(ref generation)) break;
				if (JsonNode.Parse(bytes.ToArray()) is not JsonObject message) continue;
				var id = JsonEx.Str(message, "id");
				// A JSON value in "error" fails the command; otherwise "result" is cloned out of
				// the message, or an empty object if absent.
				if (JsonEx.Str(message, "type") == "result" && pending.TryRemove(id, out var completion))
				{
					progress.TryRemove(id, out _);
					if (message["error"] is JsonValue)
						completion.TrySetException(new RelayException(JsonEx.Str(message, "error"), JsonEx.Str(message, "errorCode")));
					else
						completion.TrySetResult(message["result"]?.DeepClone() as JsonObject ?? []);
					continue;
				}
				// The callback runs on the read loop, so a slow one delays every later message.
				if (JsonEx.Str(message, "type") == "progress" && progress.TryGetValue(id, out var reportProgress))
				{
					reportProgress(message);
					continue;
				}
				// Everything else, including results for ids already timed out or removed, goes to
				// Received.
				Received?.Invoke(message);
			}
		}
		catch (Exception) when (!cancellation.IsCancellationRequested)
		{
			if (currentGeneration != Interlocked.Read(ref generation)) return;
			FailPending();
			socket = null;
			currentSocket.Dispose();
			Disconnected?.Invoke();
		}
	}

	public async Task<JsonObject> CommandAsync(string action, JsonObject fields, Action<JsonObject>? onProgress = null, CancellationToken cancellation = default)
	{
		var currentSocket = socket;
		var currentGeneration = Interlocked.Read(ref generation);
		if (currentSocket?.State != WebSocketState.Open) throw new RelayException("尚未连接服务器");
		var id = Guid.NewGuid().ToString();
		// The clone leaves the caller's object untouched; id and action overwrite any same-named
		// fields.
		var request = (JsonObject)fields.DeepClone();
		request["id"] = id;
		request["action"] = action;
		var completion = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
		// Registered before sending so a reply arriving right after the send is not missed.
		pending[id] = completion;
		if (onProgress is not null) progress[id] = onProgress;
		// The deadline covers waiting for the lock, sending and the reply: 11 minutes for create,
		// 130 seconds for transferToDesktop, 35 seconds otherwise.
		var timeout = action == "create" ? TimeSpan.FromMinutes(11)
			: action == "transferToDesktop" ? TimeSpan.FromSeconds(130)
			: TimeSpan.FromSeconds(35);
		using var pendingLifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
		pendingLifetime.CancelAfter(timeout);
		using var deadline = pendingLifetime.Token.Register(() => completion.TrySetException(new RelayException("响应超时或已取消；请核对原会话，操作不会自动重发")));
		try
		{
			var data = Encoding.UTF8.GetBytes(request.ToJsonString());
			// Sends go one at a time through this lock; a cancel while waiting surfaces as the
			// wait's own cancellation.
			await sendLock.WaitAsync(pendingLifetime.Token).ConfigureAwait(false);
			try
			{
				// The generation may advance while this function waits for the send lock. Recheck that exact socket before
				// transmission so a proof or destructive command cannot inherit the reconnect's session by ordinary send order.
				if (currentGeneration != Interlocked.Read(ref generation) || !ReferenceEquals(currentSocket, socket))
					throw new RelayException("连接已变更，操作未发送");
				await currentSocket.SendAsync(data, WebSocketMessageType.Text, true, pendingLifetime.Token).ConfigureAwait(false);
			}
			finally
			{
				sendLock.Release();
			}
			return await completion.Task.ConfigureAwait(false);
		}
		finally
		{
			// Always unregisters, so a late reply falls through to Received.
			pending.TryRemove(id, out _);
			progress.TryRemove(id, out _);
		}
	}

	private void FailPending()
	{
		// Only entries this call manages to remove are failed, avoiding a double finish with the
		// read loop or CommandAsync.
		foreach (var (id, completion) in pending)
			if (pending.TryRemove(id, out _)) completion.TrySetException(new RelayException("连接断开，操作结果请核对原会话；不会自动重发"));
		progress.Clear();
	}

	public Task DisconnectAsync()
	{
		// Bumped first so the running read loop and any send waiting on the lock see their
		// generation as stale.
		Interlocked.Increment(ref generation);
		var closing = socket;
		socket = null;
		var cancellation = lifetime;
		lifetime = null;
		cancellation?.Cancel();
		cancellation?.Dispose();
		// Abort drops the socket without a close handshake; the cancelled token has already ended
		// the read loop.
		closing?.Abort();
		closing?.Dispose();
		FailPending();
		return Task.CompletedTask;
	}

	public async ValueTask DisposeAsync()
	{
		// Disconnecting first fails pending commands before the HTTP client and send lock are
		// disposed.
		await DisconnectAsync().ConfigureAwait(false);
		http.Dispose();
		sendLock.Dispose();
	}
}
