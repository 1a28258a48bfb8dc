/*
 * One test a job of the desktop app, run through the real view model, relay client and stores
 * against the relay stand-in.
 */
using System.Security.Cryptography;
using Bradezo.Core;
using Bradezo.Windows;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace Bradezo.Tests;

/// <summary>
/// Each test starts its own relay host with await using, so the host is disposed when the test
/// ends. The app is driven only through Do, Get and Until, which act on the view model. Tests that
/// restart the app pass the earlier app's DataDir, so the saved session, drafts and pending sends
/// carry over to the new instance.
/// </summary>
public sealed class AppJobTests
{
    [Fact]
    public async Task SignInRefusesWrongPasswordAndRestoresSavedSession()
    {
        await using var relay = await RelayHost.StartAsync();
        var app = await relay.OpenAsync();
        // The name and password are set in one Do so the login below sees both. A wrong password
        // must leave the app signed out and clear the password field, as the next three asserts
        // check.
        await app.Do(vm => { vm.LoginName = "alice"; vm.LoginPassword = "wrong"; });
        await app.Do(vm => vm.LoginAsync());
        Assert.Equal("账号或密码错误", await app.Get(vm => vm.Notice));
        Assert.False(await app.Get(vm => vm.Authenticated));
        Assert.Equal("", await app.Get(vm => vm.LoginPassword));
        // SignInAsync signs in with the account the relay host accepts. The restart then reuses
        // DataDir, so the session saved by this sign-in must be read back and lead to an
        // authenticated, connected state for the same account without a password being typed.
        await app.SignInAsync();
        Assert.Equal("alice", await app.Get(vm => vm.Account));
        await app.CloseAsync();
        var restarted = await relay.OpenAsync(app.DataDir);
        Assert.True(restarted.Relay.HasSession);
        // The restored state is awaited until authentication, connection and the account name all
        // hold, rather than read once.
        await restarted.Until(vm => vm.Authenticated && vm.Connected && vm.Account == "alice");
    }

    [Fact]
    public async Task SignOutForgetsTheSession()
    {
        await using var relay = await RelayHost.StartAsync();
        var app = await relay.OpenAsync();
        await app.SignInAsync();
        // Logout must clear authentication and the device list while keeping drafts, as its notice
        // says. After a restart no session is restored, and the status asks for a login.
        await app.Do(vm => vm.LogoutAsync());
        Assert.False(await app.Get(vm => vm.Authenticated));
        Assert.Equal("已退出登录，草稿保留", await app.Get(vm => vm.Notice));
        Assert.Empty(await app.Get(vm => vm.Devices.ToArray()));
        await app.CloseAsync();
        var restarted = await relay.OpenAsync(app.DataDir);
        Assert.False(restarted.Relay.HasSession);
        Assert.Equal("请先登录", await restarted.Get(vm => vm.Status));
    }

    [Fact]
    public async Task DeviceListOffersTheAccountsComputers()
    {
        await using var relay = await RelayHost.StartAsync();
        var app = await relay.OpenAsync();
        await app.SignInAsync();
        // The relay host lists the two computers in this order, and the status after sign-in is
        // the locked one. The second computer is offline, so selecting it shows the offline status
        // and disables unlocking.
        Assert.Equal(["pc-work", "pc-home"], await app.Get(vm => vm.Devices.Select(x => x.Id).ToArray()));
        Assert.Equal("电脑已锁定，请输入 PIN", await app.Get(vm => vm.Status));
        await app.Do(vm => vm.SelectDeviceAsync(vm.Devices[1]));
        Assert.Equal("电脑离线，等待重新上线", await app.Get(vm => vm.Status));
        Assert.False(await app.Get(vm => vm.CanUnlock));
    }

    [Fact]
    public async Task UnlockNeedsTheRightFourDigitPin()
    {
        await using var relay = await RelayHost.StartAsync();
        var app = await relay.OpenAsync();
        await app.SignInAsync();
        // "12a4" is refused for its letter before any PIN check, while "1111" is well formed but
        // wrong. Both leave a status that starts with the not-restored prefix, and the wrong PIN
        // also clears the PIN field.
        await app.Do(vm => vm.UnlockAsync("12a4"));
        Assert.Equal("电脑授权未恢复：请输入恰好 4 位数字 PIN", await app.Get(vm => vm.Status));
        await app.Do(vm => vm.UnlockAsync("1111"));
        Assert.Equal("电脑授权未恢复：PIN 不正确", await app.Get(vm => vm.Status));
        Assert.Equal("", await app.Get(vm => vm.Pin));
        // UnlockAsync without an argument unlocks with the PIN the relay host accepts. Once
        // unlocked, the default provider's conversations and models load.
        await app.UnlockAsync();
        Assert.Equal("已连接", await app.Get(vm => vm.Status));
        Assert.Equal(["c-login"], await app.Get(vm => vm.Conversations.Select(x => x.Id).ToArray()));
        Assert.Equal(["model-fast", "model-deep"], await app.Get(vm => vm.Models.Select(x => x.Id).ToArray()));
    }

    [Fact]
    public async Task AccessRunsOutWithTheLeaseAndResumesOnRetry()
    {
        await using var relay = await RelayHost.StartAsync();
        // The fake clock lets the test move time forward without waiting. Advancing 31 minutes
        // runs out the access lease, and the Until below expects the app to lock itself.
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var app = await relay.OpenAsync(clock: clock);
        await app.OpenConversationAsync();
        await app.SendAsync("hello");
        await app.Until(vm => vm.Messages.Count > 0);
        // A draft typed after the reply must read empty while the app is locked. It must come back
        // unchanged once RetryAccessAsync reopens the same conversation.
        await app.Do(vm => vm.Draft = "kept");
        clock.Advance(TimeSpan.FromMinutes(31));
        // CanRetryAccess is true after the lease runs out. An explicit lock, as in the next test,
        // leaves it false.
        await app.Until(vm => vm.Locked && vm.CanRetryAccess && vm.SelectedConversation is null && vm.Messages.Count == 0 && vm.Draft == "", 5);
        await app.Do(vm => vm.RetryAccessAsync());
        await app.Until(vm => vm.Ready && vm.SelectedConversation?.Id == "c-login" && vm.Messages.Count > 0 && vm.Draft == "kept");
    }

    [Fact]
    public async Task LockEndsAccessOnTheRelayToo()
    {
        await using var relay = await RelayHost.StartAsync();
        var app = await relay.OpenAsync();
        await app.OpenConversationAsync();
        // An explicit lock clears the open conversation at once. The relay's PIN unlock is only
        // seen cleared later, so the PinUnlocked flag and the locked status are waited for with
        // Until.
        await app.Do(vm => vm.LockAsync());
        Assert.True(await app.Get(vm => vm.Locked));
        Assert.Null(await app.Get(vm => vm.SelectedConversation));
        await app.Until(vm => !vm.Devices[0].PinUnlocked && vm.Status == "电脑已锁定，请输入 PIN");
        Assert.False(await app.Get(vm => vm.CanRetryAccess));
    }

    [Fact]
    public async Task ConversationListFollowsTheProvider()
    {
        await using var relay = await RelayHost.StartAsync();
        var app = await relay.OpenAsync();
        await app.SignInAsync();
        await app.UnlockAsync();
        // Switching provider reloads the conversations, models and projects for that provider.
        // This provider has no models, and its first project id is empty. Switching back restores
        // the first provider's list.
        await app.Do(vm => vm.SelectProviderAsync("claude"));
        Assert.Equal(["claude:c-docs"], await app.Get(vm => vm.Conversations.Select(x => x.Id).ToArray()));
        Assert.Empty(await app.Get(vm => vm.Models.ToArray()));
        Assert.Equal(["", "web", "api"], await app.Get(vm => vm.Projects.Select(x => x.Id).ToArray()));
        await app.Do(vm => vm.SelectProviderAsync("codex"));
        Assert.Equal(["c-login"], await app.Get(vm => vm.Conversations.Select(x => x.Id).ToArray()));
    }

    [Fact]
    public async Task ReopenedConversationShowsCachedStateThenLiveDeltas()
    {
        await using var relay = await RelayHost.StartAsync();
        // WithPackets records the packets on the relay connection, so the test can tell which form
        // of conversation state was sent.
        var app = (await relay.OpenAsync()).WithPackets();
        await app.OpenConversationAsync();
        await app.SendAsync("hello");
        await app.Until(vm => vm.Messages.Any(x => x.Text == "已收到：hello"));
        // Moving to the other provider and back closes and reopens the conversation, so the reopen
        // has a cached copy to show.
        await app.Do(vm => vm.SelectProviderAsync("claude"));
        var cached = new List<bool>();
        // On each property change the handler notes whether the cached snapshot with both messages
        // is on screen. A single true entry proves the cache was shown before live data arrived.
        await app.Do(vm => vm.PropertyChanged += (_, _) => cached.Add(vm.CachedSnapshot && vm.Messages.Count == 2));
        // Clearing here drops the packets from the first open. The checks below then see only the
        // reopen, which must come as a stateDelta and never as a full state.
        app.Packets.Clear();
        await app.Do(vm => vm.SelectProviderAsync("codex"));
        await app.Do(vm => vm.SelectConversationAsync(vm.Conversations[0]));
        await app.Until(vm => !vm.CachedSnapshot && vm.Messages.Count == 2);
        Assert.Contains(true, cached);
        Assert.Contains(app.Packets, x => x.Str("type") == "stateDelta");
        Assert.DoesNotContain(app.Packets, x => x.Str("type") == "state");
        // A later send must extend the merged state in order, with no turn repeated or lost.
        await app.SendAsync("again");
        await app.Until(vm => vm.Messages.Select(x => x.Text).SequenceEqual(["hello", "已收到：hello", "again", "已收到：again"]));
    }

    [Fact]
    public async Task EarlierMessagesLoadFromTheCursor()
    {
        // With a page size of 2, a second app that opens the conversation sees only the latest
        // message and its reply. The second app has its own data directory and so no cache. One
        // LoadEarlierAsync puts the earlier pair in front and uses up the cursor.
        await using var relay = await RelayHost.StartAsync("--PageSize", "2");
        var writer = await relay.OpenAsync();
        await writer.OpenConversationAsync();
        await writer.SendAsync("one");
        await writer.Until(vm => vm.Messages.Any(x => x.Text == "已收到：one"));
        await writer.SendAsync("two");
        await writer.Until(vm => vm.Messages.Any(x => x.Text == "已收到：two"));
        var reader = await relay.OpenAsync();
        await reader.OpenConversationAsync();
        Assert.Equal(["two", "已收到：two"], await reader.Get(vm => vm.Messages.Select(x => x.Text).ToArray()));
        Assert.True(await reader.Get(vm => vm.HasMoreMessages));
        await reader.Do(vm => vm.LoadEarlierAsync());
        Assert.Equal(["one", "已收到：one", "two", "已收到：two"], await reader.Get(vm => vm.Messages.Select(x => x.Text).ToArray()));
        Assert.False(await reader.Get(vm => vm.HasMoreMessages));
    }

    [Fact]
    public async Task NewChatCarriesModelEffortAndProject()
    {
        await using var relay = await RelayHost.StartAsync();
        var app = (await relay.OpenAsync()).WithPackets();
        await app.SignInAsync();
        await app.UnlockAsync();
        await app.Do(vm => vm.NewChatAsync());
        // Choosing the deep model replaces the effort list with its two levels and preselects
        // high. Effort and project are then both overridden before the first send.
        await app.Do(vm => vm.SelectModelAsync(vm.Models.First(x => x.Id == "model-deep")));
        Assert.Equal(["medium", "high"], await app.Get(vm => vm.Efforts.ToArray()));
        Assert.Equal("high", await app.Get(vm => vm.SelectedEffort));
        await app.Do(vm => { vm.SelectedEffort = "medium"; vm.SelectedProject = vm.Projects.First(x => x.Id == "api"); });
        await app.SendAsync("build the api");
        // The send creates the conversation. The test waits until creation ends and the new
        // conversation is listed with the chosen project. It then checks that a packet for that
        // thread carries the chosen model and effort, and that the first message became the title.
        await app.Until(vm => !vm.Creating && vm.SelectedConversation is { } c && vm.Conversations.Any(x => x.Id == c.Id && x.Project == "api"));
        await app.Until(vm => vm.Messages.Any(x => x.Text == "已收到：build the api"));
        var created = await app.Get(vm => vm.SelectedConversation!.Id);
        Assert.Contains(app.Packets, x => x.Str("threadId") == created && x["state"].Str("model") == "model-deep" && x["state"].Str("effort") == "medium");
        Assert.Equal("build the api", await app.Get(vm => vm.SelectedConversation?.Title));
    }

    [Fact]
    public async Task SendCarriesAnImageAndRefusesTooManyAttachments()
    {
        await using var relay = await RelayHost.StartAsync();
        var app = await relay.OpenAsync();
        await app.OpenConversationAsync();
        var image = Path.Combine(app.DataDir, "shot.png");
        // The file starts with bytes the content check accepts as PNG, followed by three more
        // bytes. Five copies exceed the four-image limit, so the whole batch is refused and
        // nothing is attached.
        File.WriteAllBytes(image, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3]);
        await app.Do(vm => vm.AddAttachmentsAsync([image, image, image, image, image]));
        Assert.Equal("最多 4 张图片，总大小不超过 8 MB", await app.Get(vm => vm.Notice));
        Assert.Empty(await app.Get(vm => vm.Attachments.ToArray()));
        await app.Do(vm => vm.AddAttachmentsAsync([image]));
        await app.SendAsync("look");
        await app.Until(vm => vm.Messages.Any(x => x.Text == "已收到：look（附 1 张图片）"));
        var sent = await app.Get(vm => vm.Messages.First(x => x.IsUser));
        // The sent message shows the image as a data URI built from the file's bytes. A successful
        // send empties both the attachments and the draft.
        Assert.Equal(["data:image/png;base64,iVBORw0KGgoBAgM="], sent.ImageSources);
        Assert.Empty(await app.Get(vm => vm.Attachments.ToArray()));
        Assert.Equal("", await app.Get(vm => vm.Draft));
    }

    [Fact]
    public async Task SendCutOffMidwayIsResolvedThroughRequestResultAfterRestart()
    {
        await using var relay = await RelayHost.StartAsync();
        var app = await relay.OpenAsync();
        await app.OpenConversationAsync();
        // The app goes down once the relay has the message and before its answer arrives.
        app.Relay.Received += packet =>
        {
            // Forgetting the session before dropping the connection makes the app fall back to
            // signed out instead of reconnecting, which the Until below waits for.
            if (packet.ToJsonString().Contains("only once")) { app.Relay.ForgetSession(); _ = app.Relay.DisconnectAsync(); }
        };
        await app.SendAsync("only once");
        await app.Until(vm => !vm.Authenticated);
        await app.CloseAsync();
        // After the restart, the app signs in and unlocks, then asks the relay about the earlier
        // request. It reports that the computer received it without resending, and the
        // conversation ends up holding the message exactly once.
        var restarted = await relay.OpenAsync(app.DataDir);
        var notices = new List<string>();
        // Notices are collected as they change, because the confirmation notice may be replaced
        // before Until gets to check it.
        await restarted.Do(vm => vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.Notice)) notices.Add(vm.Notice); });
        await restarted.SignInAsync();
        await restarted.UnlockAsync();
        await restarted.Until(_ => notices.Contains("已确认上次发送已被电脑接收，没有重复发送"));
        Assert.Equal("c-login", await restarted.Get(vm => vm.SelectedConversation?.Id));
        Assert.Equal("", await restarted.Get(vm => vm.Draft));
        await restarted.Until(vm => vm.Messages.Count(x => x.Text == "only once") == 1 && vm.Messages.Any(x => x.Text == "已收到：only once"));
    }

    [Fact]
    public async Task UnconfirmedSendWaitsForReview()
    {
        await using var relay = await RelayHost.StartAsync();
        var app = await relay.OpenAsync();
        await app.OpenConversationAsync();
        // Disconnecting first leaves the send with no answer. The app must mark it uncertain and
        // block further sends while keeping the draft. AllowNewSubmissionAfterReview clears the
        // mark and leaves the draft for a manual send.
        await app.Relay.DisconnectAsync();
        await app.SendAsync("maybe");
        await app.Until(vm => vm.HasUncertainSubmission);
        Assert.Equal("上次发送结果未知，请先核对原会话，不会自动重发", await app.Get(vm => vm.Notice));
        Assert.False(await app.Get(vm => vm.CanSend));
        await app.Do(vm => vm.AllowNewSubmissionAfterReview());
        Assert.False(await app.Get(vm => vm.HasUncertainSubmission));
        Assert.Equal("草稿已保留，请再次点击发送", await app.Get(vm => vm.Notice));
        Assert.Equal("maybe", await app.Get(vm => vm.Draft));
    }

    [Fact]
    public async Task ModelAndEffortChangesReachTheConversation()
    {
        await using var relay = await RelayHost.StartAsync();
        var app = (await relay.OpenAsync()).WithPackets();
        await app.OpenConversationAsync();
        // Selecting the model alone must push the new model with its default effort. Changing the
        // effort then pushes again with the same model.
        await app.Do(vm => vm.SelectModelAsync(vm.Models.First(x => x.Id == "model-deep")));
        await app.Until(vm => app.Packets.Any(x => x["state"].Str("model") == "model-deep" && x["state"].Str("effort") == "high"), 5);
        await app.Do(vm => vm.SelectedEffort = "medium");
        await app.Until(vm => app.Packets.Any(x => x["state"].Str("model") == "model-deep" && x["state"].Str("effort") == "medium"));
    }

    [Fact]
    public async Task StopEndsTheRunningTurn()
    {
        // The 30000 ms reply delay keeps the turn running long enough to stop it. The stopped turn
        // ends with a stopped marker message, and CanStop turns false.
        await using var relay = await RelayHost.StartAsync("--ReplyDelayMs", "30000");
        var app = await relay.OpenAsync();
        await app.OpenConversationAsync();
        await app.SendAsync("long job");
        await app.Until(vm => vm.CanStop && vm.Status == "正在执行 · 可以追加指令");
        await app.Do(vm => vm.StopAsync());
        Assert.Equal("已请求停止当前轮次", await app.Get(vm => vm.Notice));
        await app.Until(vm => !vm.CanStop && vm.Messages.Any(x => x.Text == "（已停止）"));
    }

    [Fact]
    public async Task QuestionIsAnsweredOnce()
    {
        await using var relay = await RelayHost.StartAsync();
        var app = await relay.OpenAsync();
        await app.OpenConversationAsync();
        // The "ask:" text makes the relay host reply with one question whose options follow the
        // bars. After the first answer is confirmed, a second answer to the same question sets no
        // notice.
        await app.SendAsync("ask: 继续吗 | 是 | 否");
        await app.Until(vm => vm.Messages.Any(x => x.Questions.Count == 1));
        var question = await app.Get(vm => vm.Messages.SelectMany(x => x.Questions).Single());
        Assert.Equal(["是", "否"], question.Options);
        await app.Do(vm => vm.AnswerQuestionAsync(question, "是"));
        Assert.Equal("回复已提交，等待确认", await app.Get(vm => vm.Notice));
        await app.Until(vm => vm.Messages.SelectMany(x => x.Questions).Single().Answered && vm.Messages.Last().Text == "是");
        await app.Do(vm => { vm.Notice = ""; return vm.AnswerQuestionAsync(question, "否"); });
        Assert.Equal("", await app.Get(vm => vm.Notice));
    }

    [Fact]
    public async Task SubagentOpensRefreshesAndCloses()
    {
        // The 1500 ms reply delay keeps the subagent running when the drawer opens.
        // RefreshSubagentAsync after completion must add the result message, and closing the
        // drawer empties its messages.
        await using var relay = await RelayHost.StartAsync("--ReplyDelayMs", "1500");
        var app = await relay.OpenAsync();
        await app.OpenConversationAsync();
        await app.SendAsync("spawn: 检查日志");
        await app.Until(vm => vm.Subagents.Count == 1);
        await app.Do(vm => vm.OpenSubagentAsync(vm.Subagents[0]));
        Assert.True(await app.Get(vm => vm.SubagentDrawerOpen));
        // The first read may come before or after the subagent finishes; either way it opens on its task.
        Assert.Equal("检查日志", await app.Get(vm => vm.SubagentMessages.First().Text));
        await app.Until(vm => vm.ActiveSubagent?.Status == "completed");
        await app.Do(vm => vm.RefreshSubagentAsync());
        Assert.Equal(["检查日志", "子任务完成：检查日志"], await app.Get(vm => vm.SubagentMessages.Select(x => x.Text).ToArray()));
        await app.Do(vm => vm.CloseSubagent());
        Assert.False(await app.Get(vm => vm.SubagentDrawerOpen));
        Assert.Empty(await app.Get(vm => vm.SubagentMessages.ToArray()));
    }

    [Fact]
    public async Task ClaudeConversationTransfersToTheDesktopOnce()
    {
        await using var relay = await RelayHost.StartAsync();
        var app = await relay.OpenAsync();
        await app.SignInAsync();
        await app.UnlockAsync();
        await app.Do(vm => vm.SelectProviderAsync("claude"));
        // Transfer is offered for this provider's conversation only until it has been done once.
        Assert.True(await app.Get(vm => vm.CanTransferToDesktop(vm.Conversations[0])));
        await app.Do(vm => vm.TransferToDesktopAsync(vm.Conversations[0]));
        Assert.Equal("已转移到 Claude Desktop", await app.Get(vm => vm.Notice));
        Assert.False(await app.Get(vm => vm.CanTransferToDesktop(vm.Conversations[0])));
    }

    [Fact]
    public async Task DraftIsKeptPerConversationAndReadableOnlyWithTheDeviceKey()
    {
        await using var relay = await RelayHost.StartAsync();
        var app = await relay.OpenAsync();
        await app.OpenConversationAsync();
        // Drafts are kept per conversation: a new chat starts empty, and going back restores the
        // text. Locking hides the draft, and unlocking brings it back.
        await app.Do(vm => vm.Draft = "half typed");
        await app.Do(vm => vm.NewChatAsync());
        Assert.Equal("", await app.Get(vm => vm.Draft));
        await app.Do(vm => vm.SelectConversationAsync(vm.Conversations[0]));
        Assert.Equal("half typed", await app.Get(vm => vm.Draft));
        await app.Do(vm => vm.LockAsync());
        Assert.Equal("", await app.Get(vm => vm.Draft));
        await app.UnlockAsync();
        await app.Until(vm => vm.SelectedConversation?.Id == "c-login");
        Assert.Equal("half typed", await app.Get(vm => vm.Draft));
        // A store unlocked with a random 32-byte key cannot decrypt the saved draft, and a store
        // never unlocked refuses to load at all. Reading a draft from disk therefore needs that
        // computer's key.
        var stranger = new DraftStore(app.DataDir);
        stranger.Unlock("pc-work", RandomNumberGenerator.GetBytes(32));
        Assert.ThrowsAny<CryptographicException>(() => stranger.Load("alice", "pc-work", "codex", "c-login"));
        Assert.Throws<InvalidOperationException>(() => new DraftStore(app.DataDir).Load("alice", "pc-work", "codex", "c-login"));
    }

    [Fact]
    public async Task ReconnectsAndReopensAfterTheRelayDropsTheSocket()
    {
        await using var relay = await RelayHost.StartAsync();
        var app = await relay.OpenAsync();
        await app.OpenConversationAsync();
        var dropped = false;
        app.Relay.Disconnected += () => dropped = true;
        // Drop makes the relay host close the socket. The app must reconnect by itself and reopen
        // the conversation with live rather than cached state.
        relay.Stub.Drop();
        await app.Until(vm => dropped);
        await app.Until(vm => vm.Connected && vm.Ready && vm.SelectedConversation?.Id == "c-login" && !vm.CachedSnapshot);
    }

    [Fact]
    public async Task CloseSavesTheDraftAndLeavesTheAppShut()
    {
        await using var relay = await RelayHost.StartAsync();
        var app = await relay.OpenAsync();
        await app.OpenConversationAsync();
        await app.Do(vm => vm.Draft = "bye");
        // Closing disconnects and saves the draft, so a restart with the same DataDir reopens the
        // conversation with that draft.
        await app.CloseAsync();
        Assert.False(app.Relay.Connected);
        var restarted = await relay.OpenAsync(app.DataDir);
        await restarted.Until(vm => vm.Ready && vm.SelectedConversation?.Id == "c-login");
        Assert.Equal("bye", await restarted.Get(vm => vm.Draft));
    }
}
