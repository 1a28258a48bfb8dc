/*
 * Drives a desktop client that signs in through a RelayClient, follows the relay's device list,
 * and lets the user work with conversations on a computer only while a PIN-based access grant for
 * it is held. Relay events are posted to the captured SynchronizationContext. Most async methods
 * capture accountEpoch, selection and transportEpoch first and drop their result if any of these
 * has changed by the time the await returns. Drafts and conversation snapshots are kept in
 * DraftStore and ProtocolStore, which are unlocked per device with the key from each grant and
 * locked again on lock, lease expiry, disconnect, logout and close. When the relay supports
 * receipts, each send is recorded as pending before it goes out and is later resolved through
 * "request-result", so an unresolved send is never run twice.
 */
using Bradezo.Core;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Bradezo.Windows;

/// <summary>
/// Bindable state for the main window. Computed properties have no setters, so Changed re-raises
/// them whenever any setter runs.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly RelayClient relay;
    private readonly DraftStore drafts;
    private readonly ProtocolStore protocol;
    /// <summary>
    /// Set to 1 or 2 from each "devices" packet and back to 1 when a reconnect starts. Passed to
    /// ProtocolStore.Subscription when subscribing.
    /// </summary>
    private int syncVersion = 1;
    /// <summary>
    /// True only after a "devices" packet reports requestReceipts of at least 1. Without it,
    /// SubmitAsync sends plainly and recovery does nothing.
    /// </summary>
    private bool supportsReceipts;
    /// <summary>
    /// Device ids that have a RecoverSubmissionsAsync loop running. A failed Add keeps a second
    /// loop from starting for the same device.
    /// </summary>
    private readonly HashSet<string> receiptRecovery = [];
    /// <summary>
    /// A pending submission whose server state could not be classified. While it belongs to the
    /// selected device, CanSend stays false until the user reviews it.
    /// </summary>
    private PendingSubmission? uncertain;
    private string uncertainDevice = "";
    private readonly SynchronizationContext context;
    /// <summary>
    /// Cancelled only by CloseAsync. It ends the expiry loop, reconnect delays, receipt polling and
    /// subagent reads.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    private readonly string dataRoot;
    private readonly TimeProvider clock;
    /// <summary>
    /// DraftIdentity keys whose stored draft failed to load. SaveDraft skips these so the
    /// unreadable file is never overwritten, and editing and sending stay off for them.
    /// </summary>
    private readonly HashSet<string> unreadableDrafts = [];
    /// <summary>
    /// Lease per unlocked device. HasAccess requires a valid lease, and ExpiryLoopAsync drops
    /// expired ones.
    /// </summary>
    private readonly Dictionary<string, AccessLease> grants = new();
    /// <summary>
    /// Devices the user asked to lock whose pinLock is not yet confirmed. The set is persisted in
    /// the preferences file, blocks HasAccess, and ApplyDevicesAsync retries the lock once the
    /// device is online.
    /// </summary>
    private readonly HashSet<string> pendingLocks = [];
    /// <summary>
    /// Device ids with a pinLock request in flight, used to keep lock requests from being
    /// duplicated.
    /// </summary>
    private readonly HashSet<string> lockRequests = [];
    /// <summary>
    /// Device ids inside UnlockAsync. ApplyDevicesAsync will not start an automatic pinResume for
    /// these.
    /// </summary>
    private readonly HashSet<string> unlocking = [];
    /// <summary>
    /// Devices whose DraftStore and ProtocolStore were unlocked by InstallAccessAsync.
    /// </summary>
    private readonly HashSet<string> accessKeys = [];
    /// <summary>
    /// Devices whose automatic pinResume failed. They are not retried on each device update until
    /// RetryAccessAsync, a successful unlock or ResetAccessRecovery clears them.
    /// </summary>
    private readonly HashSet<string> failedAccessRestores = [];
    /// <summary>
    /// Maps a device to the request number of its running pinResume, so an older attempt's finally
    /// block cannot remove a newer entry.
    /// </summary>
    private readonly Dictionary<string, long> accessRestores = new();
    private readonly Dictionary<string, string> accessErrors = new();
    private readonly HashSet<string> transfers = [];
    /// <summary>
    /// Incremented by ResetAccessRecovery on sign-in, disconnect, sign-out and close. Unlock and
    /// resume results that started under an earlier value are discarded.
    /// </summary>
    private long transportEpoch;
    private long accessRequestEpoch;
    /// <summary>
    /// Incremented by CloseSubagent, so a subagent read that finishes after the drawer changed is
    /// ignored.
    /// </summary>
    private long subagentEpoch;
    private CancellationTokenSource? subagentRead;
    private SubagentSummary? activeSubagent;
    private JsonObject? subagentSnapshot;
    private bool subagentLoading;
    private string subagentNotice = "";
    private CancellationTokenSource? draftSave;
    private Task? reconnect;
    /// <summary>
    /// State of the open conversation, including its "_sync" section with revision, cursor and
    /// hasMore.
    /// </summary>
    private JsonObject? snapshot;
    /// <summary>
    /// Set while fields are filled by code. It suppresses ScheduleDraft, SaveDraft and the effort
    /// push to the relay.
    /// </summary>
    private bool restoring;
    private bool disposed;
    private bool metadataReady;
    private bool sending;
    /// <summary>
    /// Incremented on every change of device, provider or conversation, on new chat, and on
    /// invalidation or disconnect. Async work compares its captured copy against this before
    /// applying results.
    /// </summary>
    private long selection;
    /// <summary>
    /// Incremented on every sign-in and sign-out. Work started for an earlier account checks this
    /// and stops.
    /// </summary>
    private long accountEpoch;
    private bool resyncing;
    private bool authenticated;
    private bool busy;
    private bool connected;
    private bool creating;
    private Device? device;
    private Conversation? conversation;
    private ModelChoice? model;
    private ProjectChoice? project;
    public ObservableCollection<SubagentSummary> Subagents { get; } = [];
    public ObservableCollection<ChatMessage> SubagentMessages { get; } = [];

    /// <summary>
    /// True only while the selected device is the one the uncertain submission was made on, and
    /// that device is not locked.
    /// </summary>
    public bool HasUncertainSubmission => uncertain is not null && device?.Id == uncertainDevice && !Locked;
    public ObservableCollection<Device> Devices { get; } = [];
    public ObservableCollection<Conversation> Conversations { get; } = [];
    public ObservableCollection<ModelChoice> Models { get; } = [];
    public ObservableCollection<ProjectChoice> Projects { get; } = [];
    public ObservableCollection<string> Efforts { get; } = [];
    public ObservableCollection<ChatMessage> Messages { get; } = [];
    public ObservableCollection<Attachment> Attachments { get; } = [];
    public event PropertyChangedEventHandler? PropertyChanged;

    private string account = "";
    /// <summary>
    /// savedDraftScope, savedDraftDevice and savedDraftProvider name where the editor contents
    /// belong. SaveDraft writes there rather than to the current selection, and an empty scope
    /// means there is nothing to save.
    /// </summary>
    private string savedDraftScope = "";
    private string savedDraftDevice = "";
    private string savedDraftProvider = "codex";
    private string preferredDevice = "";
    /// <summary>
    /// wantedThread is the thread read from preferences, and resumeThread is the conversation that
    /// was open when access was lost. InstallAccessAsync reopens one of them after unlocking.
    /// </summary>
    private string? wantedThread;
    private string? resumeThread;
    private string loginName = "";
    private string loginPassword = "";
    private string notice = "";
    private string draft = "";
    private string provider = "codex";
    private string effort = "";
    private string pin = "";

    public string SyncRevision => snapshot?["_sync"].Str("revision") ?? "";
    public int SyncVersion => syncVersion;
    /// <summary>
    /// True when the snapshot came from the local cache. CanSend stays false until a live state
    /// replaces it, and ApplyState does not write it back to the cache.
    /// </summary>
    public bool CachedSnapshot => snapshot.Flag("cached");
    public SubagentSummary? ActiveSubagent => activeSubagent;
    public bool SubagentDrawerOpen => activeSubagent is not null && Ready;
    public bool SubagentLoading => subagentLoading;
    public string SubagentNotice => subagentNotice;

    public bool Authenticated { get => authenticated; private set { authenticated = value; Changed(); } }
    public bool Busy { get => busy; private set { busy = value; Changed(); } }
    public bool Connected { get => connected; private set { connected = value; Changed(); } }
    public bool Creating { get => creating; private set { creating = value; Changed(); } }
    public string Account { get => account; private set { account = value; Changed(); } }
    public string LoginName { get => loginName; set { loginName = value; Changed(); } }
    public string LoginPassword { get => loginPassword; set { loginPassword = value; Changed(); } }
    public string Pin { get => pin; set { pin = value; Changed(); } }
    /// <summary>
    /// While signed in but not Ready, the getter returns Status instead of the stored notice, so
    /// access state takes priority. The setter still stores the notice for later.
    /// </summary>
    public string Notice { get => Authenticated && !Ready ? Status : notice; set { notice = value; Changed(); } }

    public string Draft
    {
        get => draft;
        // Each real change schedules a debounced draft save.
        set { if (draft == value) return; draft = value; Changed(); ScheduleDraft(); }
    }

    public string SelectedProvider
    {
        get => provider;
        // These setters do not assign the field themselves. The async Select method assigns it
        // after saving the current draft, so if that save fails the selection stays as it was.
        set { if (provider == value) return; _ = SelectProviderAsync(value); }
    }

    public Device? SelectedDevice
    {
        get => device;
        set { if (device?.Id == value?.Id) return; _ = SelectDeviceAsync(value); }
    }

    public Conversation? SelectedConversation
    {
        get => conversation;
        set { if (conversation?.Id == value?.Id) return; _ = SelectConversationAsync(value); }
    }

    public ModelChoice? SelectedModel
    {
        get => model;
        set { if (model?.Id == value?.Id) return; _ = SelectModelAsync(value); }
    }

    public ProjectChoice? SelectedProject
    {
        get => project;
        // Changing the project only affects the draft. Nothing is sent to the relay.
        set { project = value; Changed(); ScheduleDraft(); }
    }

    public string SelectedEffort
    {
        get => effort;
        set
        {
            if (effort == value) return;
            effort = value;
            Changed();
            ScheduleDraft();
            // The new effort is pushed to the open conversation unless RestoreDraft or another
            // code path is filling fields.
            if (!restoring) _ = UpdateEffortAsync();
        }
    }

    /// <summary>
    /// False when no device is selected. True for a selected device without full access.
    /// </summary>
    public bool Locked => device is not null && !HasAccess(device.Id);
    public bool Ready => Authenticated && device?.Online == true && HasAccess(device.Id);
    public bool RestoringAccess => device is not null && accessRestores.ContainsKey(device.Id);
    /// <summary>
    /// A viewer whose authorization is scoped to the whole device cannot unlock with a PIN.
    /// Unlocking is also off while an automatic restore runs or the view model is busy.
    /// </summary>
    public bool CanUnlock => Authenticated && Connected && device?.Online == true && device.PinConfigured &&
        !(device.Role == "view" && device.AuthorizationScope == "device") && !RestoringAccess && !Busy;
    /// <summary>
    /// Offered only when the device reports an unlocked PIN or an available resume, meaning a
    /// pinResume could succeed without entering the PIN.
    /// </summary>
    public bool CanRetryAccess => Authenticated && Connected && device?.Online == true && !Ready &&
        !RestoringAccess && (device.PinUnlocked || device.PinResumeAvailable);
    public bool Writable => Ready && device?.Role != "view";
    public bool CanEdit => Writable && !unreadableDrafts.Contains(DraftIdentity);
    /// <summary>
    /// A new chat needs metadata loaded and a model, except for the other provider, which needs no
    /// model. An existing conversation needs a live (non-cached) snapshot, and ids with the
    /// "claude:" prefix also need the "controllable" flag. Sending is also blocked while stopping,
    /// while another send runs, while an uncertain submission is pending, and when there is neither
    /// text nor an attachment.
    /// </summary>
    public bool CanSend => Writable && !unreadableDrafts.Contains(DraftIdentity) && !sending && !HasUncertainSubmission &&
        (Creating ? metadataReady && (provider == "claude" || model is not null) :
            conversation is not null && snapshot is not null && !CachedSnapshot &&
            (!conversation.Id.StartsWith("claude:") || snapshot.Flag("controllable"))) &&
        !snapshot.Flag("stopping") &&
        (!string.IsNullOrWhiteSpace(Draft) || Attachments.Count > 0);
    /// <summary>
    /// Needs an active turn id. For "claude:" ids it also needs "controllable", and canInterrupt
    /// must not be false; a missing canInterrupt counts as allowed.
    /// </summary>
    public bool CanStop => conversation is not null && Writable && !string.IsNullOrEmpty(snapshot.Str("activeTurnId")) &&
        !snapshot.Flag("stopping") &&
        (!conversation.Id.StartsWith("claude:") || (snapshot.Flag("controllable") && snapshot?["canInterrupt"]?.GetValue<bool>() != false));
    public bool HasMoreMessages => snapshot?["_sync"].Flag("hasMore") == true;

    /// <summary>
    /// A running turn on a writable device gets its own message. Every other case goes to
    /// WorkspaceStatus.Describe together with the selected device's last access error.
    /// </summary>
    public string Status => Ready && device?.Role != "view" && snapshot.Str("status") == "active"
        ? "正在执行 · 可以追加指令"
        : WorkspaceStatus.Describe(Authenticated, Connected, device,
            Ready, RestoringAccess, device == null ? "" : accessErrors.GetValueOrDefault(device.Id, ""));
    public string Title => Creating ? "新建聊天" : conversation?.Title ?? "选择一个会话";

    /// <summary>
    /// Relay events are posted to the UI context through Dispatch. Unauthorized disconnects and
    /// signs out. Attachment changes refresh CanSend and schedule a draft save. The expiry loop
    /// runs until CloseAsync.
    /// </summary>
    public MainViewModel(RelayClient relay, DraftStore drafts, string dataRoot, SynchronizationContext? context = null, TimeProvider? clock = null)
    {
        protocol = new ProtocolStore(dataRoot);
        this.clock = clock ?? TimeProvider.System;
        this.relay = relay; this.drafts = drafts; this.dataRoot = dataRoot;
        this.context = context ?? SynchronizationContext.Current ?? new SynchronizationContext();
        relay.Received += packet => Dispatch(() => ReceiveAsync(packet));
        relay.Disconnected += () => Dispatch(OnDisconnectedAsync);
        relay.Unauthorized += () => Dispatch(async () => { await relay.DisconnectAsync(); ClearAccount("登录已过期，请重新登录"); });
        Attachments.CollectionChanged += (_, _) => { Changed(nameof(CanSend)); ScheduleDraft(); };
        _ = ExpiryLoopAsync();
    }

    /// <summary>
    /// Raises the named property and then each derived property in the list, skipping the name
    /// itself. For example, Changed("Draft") also raises CanSend, Status and the rest.
    /// </summary>
    private void Changed([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new(name));
        foreach (var dependent in new[] { nameof(CanSend), nameof(CanStop), nameof(Writable), nameof(CanEdit), nameof(Locked),
            nameof(Status), nameof(HasMoreMessages), nameof(Title), nameof(Ready), nameof(Notice),
            nameof(RestoringAccess), nameof(CanUnlock), nameof(CanRetryAccess), nameof(SubagentDrawerOpen) })
            if (dependent != name) PropertyChanged?.Invoke(this, new(dependent));
    }

    /// <summary>
    /// Posts the callback to the captured context so it runs on the UI thread. It is skipped once
    /// disposed, cancellations are swallowed, and any other error becomes the Notice.
    /// </summary>
    private void Dispatch(Func<Task> callback)
    {
        context.Post(async _ =>
        {
            if (disposed) return;
            try { await callback(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Notice = SafeError(ex); }
        }, null);
    }

    /// <summary>
    /// Only RelayException and InvalidOperationException messages are shown as they are. Network
    /// and WebSocket failures get a fixed connection message, and everything else gets a generic
    /// message.
    /// </summary>
    private static string SafeError(Exception ex) => ex is RelayException or InvalidOperationException ? ex.Message :
        ex is HttpRequestException or System.Net.WebSockets.WebSocketException ? "网络连接失败，请检查连接后重试。" :
        "操作失败，原有数据已保留，请重试。";

    /// <summary>
    /// Access needs all of these: a connection, unlocked stores, the device listed as online and
    /// PIN-unlocked, a valid lease, and no pending lock.
    /// </summary>
    private bool HasAccess(string id) => Connected && accessKeys.Contains(id) && Devices.Any(d => d.Id == id && d.Online && d.PinUnlocked) &&
        grants.TryGetValue(id, out var lease) && lease.IsValid && !pendingLocks.Contains(id);

    /// <summary>
    /// Restores any saved session and, if one exists, enters the account with the "me" result. Busy
    /// stops re-entry.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (Busy) return;
        Busy = true;
        try
        {
            relay.RestoreSession();
            if (relay.HasSession) await EnterAsync(await relay.ApiAsync("me"));
        }
        catch (Exception ex) { Notice = SafeError(ex); }
        finally { Busy = false; }
    }

    /// <summary>
    /// The password is copied and cleared from the bound property before the request, so it does
    /// not stay in the field even when sign-in fails.
    /// </summary>
    public async Task LoginAsync()
    {
        if (Busy) return;
        Busy = true;
        var password = LoginPassword;
        LoginPassword = "";
        try { await EnterAsync(await relay.ApiAsync("login", new JsonObject { ["name"] = LoginName.Trim(), ["password"] = password })); }
        catch (Exception ex) { Notice = SafeError(ex); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Switching from a previous account clears all of its state first. The epoch captured after
    /// the increment lets the post-connect check detect a sign-out that happened during
    /// ConnectAsync.
    /// </summary>
    private async Task EnterAsync(JsonObject me)
    {
        if (Authenticated || Account != "") ClearAccount("");
        else ClearSubagents();
        accountEpoch++;
        ResetAccessRecovery();
        var owner = accountEpoch;
        Account = me.Str("name");
        Authenticated = true;
        LoadPreferences();
        Notice = "";
        try
        {
            await relay.ConnectAsync(closing.Token);
            if (owner != accountEpoch || !Authenticated) return;
            Connected = true;
            // Device handling is dispatched with whatever rows are already known. A "devices"
            // packet may have filled them while connecting.
            Dispatch(() => ApplyDevicesAsync(Devices.ToArray()));
        }
        catch { if (owner == accountEpoch && Authenticated) await OnDisconnectedAsync(); }
    }

    /// <summary>
    /// Nothing happens if the draft cannot be saved. A failed server logout is tolerated, and the
    /// local session is always forgotten and disconnected.
    /// </summary>
    public async Task LogoutAsync()
    {
        if (!SaveDraft()) return;
        try
        {
            try { await relay.ApiAsync("logout", new JsonObject()); }
            catch { Notice = "已退出本机登录；服务器暂时无法连接。"; }
        }
        finally
        {
            relay.ForgetSession();
            await relay.DisconnectAsync();
            ClearAccount("已退出登录，草稿保留");
        }
    }

    /// <summary>
    /// The draft is saved before the flags are cleared, because SaveDraft requires Authenticated
    /// and a grant. Both stores are then locked, and the restoring flag around Draft = "" keeps the
    /// empty editor from being saved over the draft.
    /// </summary>
    private void ClearAccount(string message)
    {
        SaveDraft();
        accountEpoch++; selection++;
        ClearSubagents();
        ResetAccessRecovery();
        accessKeys.Clear();
        grants.Clear();
        drafts.LockAll();
        protocol.LockAll();
        uncertain = null; Changed(nameof(HasUncertainSubmission));
        Connected = false;
        Authenticated = false;
        restoring = true; Draft = ""; Attachments.Clear(); restoring = false;
        Devices.Clear(); Conversations.Clear(); Messages.Clear(); Models.Clear(); Projects.Clear();
        snapshot = null;
        device = null; conversation = null; creating = false; pendingLocks.Clear(); savedDraftScope = ""; Account = ""; Notice = message;
        Changed(nameof(SelectedDevice)); Changed(nameof(SelectedConversation));
    }

    /// <summary>
    /// "devices" and "accessLocked" packets apply to any device. All other packets are ignored
    /// unless they are for the selected, unlocked device.
    /// </summary>
    private async Task ReceiveAsync(JsonObject packet)
    {
        if (!Authenticated) return;
        if (packet.Str("type") == "devices")
        {
            // Any syncVersion of 2 or more becomes 2. Anything else, including a missing value,
            // becomes 1.
            syncVersion = packet.Number("syncVersion") >= 2 ? 2 : 1; supportsReceipts = packet.Number("requestReceipts") >= 1;
            await ApplyDevicesAsync(packet.Rows("devices").Select(Device.Parse).ToArray());
            return;
        }
        if (packet.Str("type") == "accessLocked")
        {
            InvalidateAccess(packet.Str("deviceId"));
            return;
        }
        if (device is null || Locked || packet.Str("deviceId") != device.Id) return;
        if (packet.Str("type") == "threads") ApplyCatalog(packet);
        if (packet.Str("type") is "state" or "stateDelta")
        {
            // State and delta packets merge only into the open conversation. If the merge throws
            // RelayException, the view subscribes again with fresh = true, and resyncing stops
            // overlapping resubscribes.
            if (conversation?.Id == packet.Str("threadId"))
                try { ApplyState(ConversationMerge.Apply(packet, snapshot)); }
                catch (RelayException)
                {
                    if (!resyncing)
                    {
                        resyncing = true;
                        try { await SubscribeAsync(true); }
                        finally { resyncing = false; }
                    }
                }
        }
    }

    /// <summary>
    /// Replaces the device list and keeps the selection. It then drops access that the new rows no
    /// longer support, retries pending locks, and may start an automatic pinResume for the selected
    /// device.
    /// </summary>
    private async Task ApplyDevicesAsync(Device[] rows)
    {
        var previous = device?.Id;
        var oldRows = Devices.ToDictionary(x => x.Id);
        Replace(Devices, rows);
        // The selected device has disappeared. Its access is dropped and the method returns early,
        // skipping lock retries and restore.
        if (previous is not null && !rows.Any(x => x.Id == previous))
        {
            InvalidateAccess(previous);
            device = null;
            conversation = null;
            Conversations.Clear();
            Notice = "电脑不存在或授权已撤销";
            Changed(nameof(SelectedDevice));
            return;
        }
        else if (previous is null)
        {
            // With nothing selected, the device from preferences is chosen if it is listed,
            // otherwise the first row.
            device = rows.FirstOrDefault(d => d.Id == preferredDevice) ?? rows.FirstOrDefault();
            Changed(nameof(SelectedDevice));
        }
        else
        {
            device = rows.First(d => d.Id == previous);
            Changed(nameof(SelectedDevice));
        }
        // Access is invalidated for a row that is offline, no longer PIN-unlocked, or whose role
        // changed, but only when a grant was held or the previous row was unlocked.
        foreach (var row in rows.Where(d => (!d.Online || !d.PinUnlocked || (oldRows.TryGetValue(d.Id, out var old) && old.Role != d.Role)) &&
            (grants.ContainsKey(d.Id) || oldRows.GetValueOrDefault(d.Id)?.PinUnlocked == true)))
            InvalidateAccess(row.Id);
        // Each pending lock is sent again once its device is online. A failure leaves it pending
        // for the next device update, and only a success under the same account clears it and
        // saves preferences.
        foreach (var id in pendingLocks.ToArray())
            if (rows.Any(d => d.Id == id && d.Online) && lockRequests.Add(id))
            {
                var owner = accountEpoch;
                try
                {
                    await relay.CommandAsync("pinLock", new JsonObject { ["deviceId"] = id });
                    if (owner == accountEpoch) { pendingLocks.Remove(id); SavePreferences(); }
                }
                catch { }
                finally { lockRequests.Remove(id); }
            }
        // Automatic restore runs only for the connected, online, selected device that is not being
        // unlocked, lacks access, has no pending lock, has not already failed, has no restore
        // running, and reports an unlocked PIN or an available resume.
        if (Connected && device is not null && device.Online && !unlocking.Contains(device.Id) && !HasAccess(device.Id) &&
            !pendingLocks.Contains(device.Id) && !failedAccessRestores.Contains(device.Id) && (device.PinUnlocked || device.PinResumeAvailable) && !accessRestores.ContainsKey(device.Id))
        {
            var owner = accountEpoch; var selected = selection; var transport = transportEpoch; var id = device.Id;
            // Each restore gets a new request number. For example, if restore 3 is still finishing
            // when restore 4 starts for the same device, the finally of 3 sees 4 in the map and
            // leaves it.
            var request = ++accessRequestEpoch;
            accessRestores[id] = request; Changed(nameof(Status));
            try
            {
                var grantStarted = clock.GetTimestamp();
                var result = await relay.CommandAsync("pinResume", new() { ["deviceId"] = id });
                if (owner == accountEpoch && selected == selection && transport == transportEpoch)
                    await InstallAccessAsync(id, result, owner, selected, grantStarted, transport);
            }
            catch (Exception ex)
            {
                if (owner == accountEpoch && selected == selection && transport == transportEpoch)
                {
                    // Recording the failure stops the next "devices" packet from retrying at once.
                    // Status shows the stored error.
                    failedAccessRestores.Add(id);
                    accessErrors[id] = SafeError(ex);
                    notice = "";
                }
            }
            finally
            {
                if (accessRestores.GetValueOrDefault(id) == request) accessRestores.Remove(id);
                Changed(nameof(Status));
            }
        }
        Changed(nameof(Locked));
    }

    /// <summary>
    /// The current draft is saved before anything changes. With access, the draft, catalog and
    /// metadata load and pending receipts are checked; without it, the device list is applied
    /// again, which can start a pinResume.
    /// </summary>
    public async Task SelectDeviceAsync(Device? value)
    {
        if (device?.Id == value?.Id) return;
        if (!SaveDraft()) return;
        ClearSubagents();
        selection++; notice = "";
        device = value; resumeThread = null; wantedThread = null; conversation = null; snapshot = null;
        Conversations.Clear(); Messages.Clear(); Models.Clear(); Projects.Clear(); Creating = false; metadataReady = false; ClearEditor();
        Changed(nameof(SelectedDevice)); Changed(nameof(SelectedConversation)); SavePreferences();
        if (value is not null && HasAccess(value.Id))
        {
            RestoreDraft();
            await RefreshAsync();
            await LoadMetadataAsync();
            _ = RecoverSubmissionsAsync(value.Id);
        }
        else if (value is not null) await ApplyDevicesAsync(Devices.ToArray());
    }

    /// <summary>
    /// Only the two known provider values are accepted. The flow matches device selection, and
    /// content reloads only when the device is unlocked and connected.
    /// </summary>
    public async Task SelectProviderAsync(string value)
    {
        if (value is not "codex" and not "claude" || provider == value) return;
        if (!SaveDraft()) return;
        ClearSubagents();
        selection++;
        provider = value; resumeThread = null; wantedThread = null; conversation = null;
        Creating = false; snapshot = null; Messages.Clear(); Models.Clear(); Projects.Clear(); Conversations.Clear(); metadataReady = false; ClearEditor();
        Changed(nameof(SelectedProvider)); Changed(nameof(SelectedConversation)); SavePreferences();
        if (!Locked && Connected)
        {
            RestoreDraft();
            await RefreshAsync(); await LoadMetadataAsync();
        }
    }

    /// <summary>
    /// The PIN is cleared from the bound field before any check. Only exactly four ASCII digits
    /// pass; for example, "12a4" and "12345" both set a device error without contacting the relay.
    /// </summary>
    public async Task UnlockAsync(string value)
    {
        Pin = "";
        if (device is null || !Connected || Busy) return;
        if (lockRequests.Contains(device.Id)) { Notice = "正在锁定电脑授权，请稍候。"; return; }
        if ((device.Role == "view" && device.AuthorizationScope == "device") || !device.Online) return;
        if (value.Length != 4 || value.Any(c => c is < '0' or > '9'))
        {
            accessErrors[device.Id] = "请输入恰好 4 位数字 PIN";
            Changed(nameof(Status));
            return;
        }
        var id = device.Id;
        var epoch = accountEpoch;
        var selected = selection;
        var transport = transportEpoch;
        unlocking.Add(id); Busy = true;
        try
        {
            // The PIN is never sent as plain text. It is combined with the device's challenge by
            // PinCrypto.Encrypt, and the resulting envelope is sent with pinUnlock.
            var challenge = await relay.CommandAsync("pinChallenge", new() { ["deviceId"] = id });
            var envelope = PinCrypto.Encrypt(challenge, value);
            envelope["deviceId"] = id;
            var grantStarted = clock.GetTimestamp();
            var result = await relay.CommandAsync("pinUnlock", envelope);
            // If the account, selection or transport changed during the exchange, the grant is
            // rejected. The catch then stores no error, because the same epochs no longer match.
            if (epoch != accountEpoch || selected != selection || transport != transportEpoch) throw new RelayException("登录或设备已变更，请重新解锁");
            pendingLocks.Remove(id); failedAccessRestores.Remove(id); accessErrors.Remove(id); SavePreferences();
            await InstallAccessAsync(id, result, epoch, selected, grantStarted, transport);
        }
        catch (Exception ex)
        {
            if (epoch == accountEpoch && selected == selection && transport == transportEpoch)
            {
                accessErrors[id] = SafeError(ex);
                Changed(nameof(Status));
            }
        }
        finally { unlocking.Remove(id); Busy = false; }
    }

    /// <summary>
    /// Accepts a grant only if it reports unlocked and carries a base64 cacheKey of exactly 32
    /// bytes. Fresh security rows are then fetched, and every epoch, the connection, the pending
    /// lock and the device state are checked again before anything is installed.
    /// </summary>
    private async Task InstallAccessAsync(string id, JsonObject result, long epoch, long selected, long grantStarted, long transport)
    {
        if (!result.Flag("unlocked")) throw new RelayException("电脑未返回有效授权");
        var key = Convert.FromBase64String(result.Str("cacheKey"));
        if (key.Length != 32) throw new RelayException("电脑未返回有效授权");
        var securityStarted = clock.GetTimestamp();
        var security = await relay.ApiAsync("security");
        var rows = security.Rows("devices").Select(Device.Parse).ToArray();
        if (epoch != accountEpoch || selected != selection || transport != transportEpoch || !Connected ||
            pendingLocks.Contains(id) || !rows.Any(d => d.Id == id && d.Online && d.PinUnlocked))
            throw new RelayException("连接或授权已变更，请重新验证 PIN");
        // The lease is built from the grant and this device's security row, along with the elapsed
        // times since the security request and since the grant request began.
        var lease = AccessLease.FromGrant(result, security.Rows("devices")
            .First(d => d.Str("id") == id), clock, clock.GetElapsedTime(securityStarted), clock.GetElapsedTime(grantStarted));
        // Both stores are unlocked and the grant is recorded together. If any step throws, all of
        // them are undone, and the key bytes are zeroed in every case.
        try { drafts.Unlock(id, key); protocol.Unlock(id, key); accessKeys.Add(id); grants[id] = lease; }
        catch { drafts.Lock(id); protocol.Lock(id); accessKeys.Remove(id); grants.Remove(id); throw; }
        finally { CryptographicOperations.ZeroMemory(key); }
        // The fetched rows replace the device list, and the selection points to the fresh row for
        // this device.
        failedAccessRestores.Remove(id); accessErrors.Remove(id); notice = ""; Replace(Devices, rows); device = rows.FirstOrDefault(d => d.Id == id); Changed(nameof(SelectedDevice));
        RestoreDraft();
        await RefreshAsync(); await LoadMetadataAsync();
        if (epoch != accountEpoch || selected != selection || !HasAccess(id) || device?.Id != id) return;
        // The thread open when access was lost, or else the one from preferences, is reopened. A
        // placeholder conversation stands in if it is not in the first 30 listed.
        var target = resumeThread ?? wantedThread;
        if (!string.IsNullOrEmpty(target) && device?.Id == id)
        {
            var match = Conversations.FirstOrDefault(c => c.Id == target) ?? new(target, "上次会话", "", "");
            resumeThread = null; wantedThread = null;
            await SelectConversationAsync(match);
        }
        Changed(nameof(Locked)); _ = RecoverSubmissionsAsync(id);
    }

    /// <summary>
    /// The lock is recorded and saved, and local access is dropped before any request. The device
    /// is therefore locked here even if the relay call fails, and the lock is retried later.
    /// </summary>
    public async Task LockAsync()
    {
        if (device is null || (device.Role == "view" && device.AuthorizationScope == "device")) return;
        var id = device.Id; var owner = accountEpoch;
        pendingLocks.Add(id);
        SavePreferences();
        InvalidateAccess(id);
        // Offline, or with a lock request already running, only the local lock happens here.
        if (!Connected || !lockRequests.Add(id)) return;
        try
        {
            await relay.CommandAsync("pinLock", new() { ["deviceId"] = id });
            if (owner == accountEpoch) { pendingLocks.Remove(id); SavePreferences(); Notice = "电脑已锁定"; }
        }
        catch (Exception ex) { if (owner == accountEpoch) Notice = SafeError(ex); }
        finally { lockRequests.Remove(id); }
    }

    /// <summary>
    /// For the selected device, the draft is saved while the stores are still unlocked, and the
    /// open conversation is remembered in resumeThread. For any device, the grant and keys are
    /// dropped, the stores locked and the uncertain submission cleared.
    /// </summary>
    private void InvalidateAccess(string id)
    {
        if (id == device?.Id)
        {
            SaveDraft();
            ClearSubagents();
            selection++; notice = ""; resumeThread = conversation?.Id ?? resumeThread;
            conversation = null; Changed(nameof(SelectedConversation)); snapshot = null; Messages.Clear(); ClearEditor(); metadataReady = false;
            Models.Clear(); Projects.Clear(); Conversations.Clear();
        }
        grants.Remove(id); accessKeys.Remove(id); drafts.Lock(id); protocol.Lock(id); uncertain = null; Changed(nameof(HasUncertainSubmission)); Changed(nameof(Locked));
    }

    public async Task RefreshAsync()
    {
        if (device is null || !HasAccess(device.Id) || !device.Online) return;
        var id = device.Id; var selected = selection;
        try
        {
            // Asks for at most 30 conversations. A result arriving after the selection changed or
            // the device locked is dropped.
            var result = await relay.CommandAsync("list", new() { ["deviceId"] = id, ["limit"] = 30 });
            if (selected == selection && device?.Id == id && !Locked) ApplyCatalog(result);
        }
        catch (Exception ex) { if (selected == selection) Notice = SafeError(ex); }
    }

    /// <summary>
    /// Keeps only conversations of the current provider. If the open conversation is in the new
    /// list, it is re-pointed to the new instance so the list selection still matches.
    /// </summary>
    private void ApplyCatalog(JsonObject result)
    {
        Replace(Conversations, result.Rows("threads").Select(Conversation.Parse).Where(c => c.Provider == provider));
        var refreshed = Conversations.FirstOrDefault(c => c.Id == conversation?.Id);
        if (refreshed is not null && !ReferenceEquals(refreshed, conversation))
        {
            conversation = refreshed;
            Changed(nameof(SelectedConversation));
        }
    }

    /// <summary>
    /// Projects are fetched for every provider, models only for the default provider. For the other
    /// provider the model list ends up empty.
    /// </summary>
    private async Task LoadMetadataAsync()
    {
        if (device is null || Locked || !device.Online) return;
        var id = device.Id; var selected = selection; var source = provider;
        try
        {
            var projectsResult = await relay.CommandAsync("projects", new() { ["deviceId"] = id, ["provider"] = source });
            var modelsResult = source == "codex" ? await relay.CommandAsync("models", new() { ["deviceId"] = id }) : new JsonObject();
            if (selected != selection || device?.Id != id || provider != source || Locked) return;
            var projectId = project?.Id;
            // A blank entry is always first, so "no project" stays selectable. The previously
            // chosen project id is kept if it is still listed.
            Replace(Projects, new ProjectChoice[] { new("", "不选择项目") }.Concat(projectsResult.Rows("projects")
                .Select(x => new ProjectChoice(x.Str("id"), x.Str("name")))));
            project = Projects.FirstOrDefault(x => x.Id == projectId) ?? Projects.FirstOrDefault();
            Replace(Models, modelsResult.Rows("models").Select(ModelChoice.Parse));
            // The model from the live snapshot wins, then the current model id, then the first
            // listed model. The effort is kept if the chosen model offers it, otherwise the
            // model's default is used.
            var actualModel = snapshot.Str("model", model?.Id ?? "");
            model = Models.FirstOrDefault(x => x.Id == actualModel) ?? Models.FirstOrDefault();
            Replace(Efforts, model?.Efforts ?? []);
            if (!Efforts.Contains(effort)) effort = model?.DefaultEffort ?? "";
            metadataReady = true;
            Changed(nameof(SelectedProject)); Changed(nameof(SelectedModel)); Changed(nameof(SelectedEffort));
        }
        catch (Exception ex) { if (selected == selection) Notice = SafeError(ex); }
    }

    /// <summary>
    /// Picking a model resets the effort to that model's default. For an existing writable
    /// conversation, both are sent with "settings".
    /// </summary>
    public async Task SelectModelAsync(ModelChoice? value)
    {
        model = value;
        Replace(Efforts, value?.Efforts ?? []);
        effort = value?.DefaultEffort ?? "";
        Changed(nameof(SelectedEffort)); Changed(nameof(SelectedModel)); ScheduleDraft();
        if (!Creating && Writable && conversation is not null && value is not null)
            try { await relay.CommandAsync("settings", new() { ["deviceId"] = device!.Id, ["threadId"] = conversation.Id, ["model"] = value.Id, ["effort"] = SelectedEffort }); }
            catch (Exception ex) { Notice = SafeError(ex); }
    }

    /// <summary>
    /// Effort changes are pushed only for an existing writable conversation of the default provider
    /// that has a model.
    /// </summary>
    private async Task UpdateEffortAsync()
    {
        if (Creating || !Writable || conversation is null || model is null || provider != "codex") return;
        try { await relay.CommandAsync("settings", new() { ["deviceId"] = device!.Id, ["threadId"] = conversation.Id, ["model"] = model.Id, ["effort"] = effort }); }
        catch (Exception ex) { Notice = SafeError(ex); }
    }

    /// <summary>
    /// Picking the already open conversation does nothing unless a new chat is being composed. A
    /// cached snapshot is shown first, then a subscription brings live state.
    /// </summary>
    public async Task SelectConversationAsync(Conversation? value)
    {
        if (device is null || Locked || (value?.Id == conversation?.Id && !Creating)) return;
        if (!SaveDraft()) return;
        ClearSubagents();
        selection++; conversation = value; Creating = false; snapshot = null; Messages.Clear(); ClearEditor();
        Changed(nameof(SelectedConversation)); SavePreferences(); RestoreDraft();
        if (value is not null)
        {
            try
            {
                var cached = protocol.Snapshot(Account, device.Id, provider, value.Id);
                if (cached is not null) ApplyState(cached);
            }
            catch { Notice = "缓存暂时不可用，正在完整同步"; }
            await SubscribeAsync();
        }
        _ = RecoverSubmissionsAsync(device.Id);
        if (!metadataReady) await LoadMetadataAsync();
    }

    /// <summary>
    /// The subscription carries the current snapshot for sync, or requests a full state when fresh
    /// is true.
    /// </summary>
    private async Task SubscribeAsync(bool fresh = false)
    {
        if (device is null || conversation is null || Locked || !Connected) return;
        var id = device.Id; var thread = conversation.Id; var selected = selection;
        try { await relay.CommandAsync("subscribe", ProtocolStore.Subscription(id, thread, syncVersion, snapshot, fresh)); }
        catch (RelayException ex) when (ex.Message.Contains("no-client-found") && Writable && !thread.StartsWith("claude:"))
        {
            try { await relay.CommandAsync("open", new() { ["deviceId"] = id, ["threadId"] = thread }); }
            catch (Exception openError) { if (selected == selection) Notice = SafeError(openError); return; }
            if (selected == selection) await SubscribeAsync();
        }
        catch (Exception ex) { if (selected == selection) Notice = SafeError(ex); }
    }

    /// <summary>
    /// Creating makes Scope "__new__", so the draft for a new chat is stored apart from any
    /// conversation's draft.
    /// </summary>
    public async Task NewChatAsync()
    {
        if (!Writable) return;
        if (!SaveDraft()) return;
        ClearSubagents();
        selection++; Creating = true; conversation = null; snapshot = null;
        Messages.Clear(); ClearEditor(); Changed(nameof(SelectedConversation)); SavePreferences(); RestoreDraft();
        await LoadMetadataAsync();
    }

    /// <summary>
    /// Text, image data URLs and draft scope are captured first, so later edits cannot change what
    /// is sent. The saved draft is removed only if it still matches the sent content, and the
    /// editor is cleared only if the user has not typed since.
    /// </summary>
    public async Task SendAsync()
    {
        if (!CanSend || device is null) return;
        if (!SaveDraft()) return;
        var id = device.Id; var selected = selection; var owner = accountEpoch; var wasNew = Creating;
        var text = Draft; var images = Attachments.Select(x => x.DataUrl).ToArray();
        var draftThread = Scope;
        var source = provider;
        var fields = new JsonObject { ["deviceId"] = id, ["text"] = text, ["images"] = new JsonArray(images.Select(x => new JsonObject { ["url"] = x }).ToArray()) };
        if (wasNew)
        {
            fields["provider"] = source;
            fields["projectId"] = project?.Id ?? "";
            // A new chat on the default provider carries model and effort. The other provider gets
            // a fresh createRequestId instead.
            if (source == "codex") { fields["model"] = model?.Id; fields["effort"] = effort; }
            else fields["createRequestId"] = Guid.NewGuid().ToString();
        }
        else
        {
            fields["threadId"] = conversation!.Id;
            // Replies carry the phase and, during a running turn, that turn's id as
            // expectedTurnId.
            fields["controlPhase"] = snapshot.Flag("firstTurn") ? "firstTurn" : "desktop";
            if (snapshot.Str("activeTurnId") != "") fields["expectedTurnId"] = snapshot.Str("activeTurnId");
        }
        sending = true; Changed(nameof(CanSend)); Notice = wasNew ? "正在新建聊天…" : "正在发送…";
        try
        {
            // Progress packets are posted to the UI. Their state and message apply only if the
            // account and selection are unchanged.
            var result = await SubmitAsync(wasNew ? "create" : "send", fields, draftThread, source, packet =>
                Dispatch(() => { if (owner == accountEpoch && selected == selection && !Locked && packet["state"] is JsonObject s) ApplyState(s);
                    if (owner == accountEpoch && selected == selection) Notice = packet.Str("message", Notice); return Task.CompletedTask; }));
            if (owner != accountEpoch) return;
            try
            {
                var persisted = drafts.Load(Account, id, source, draftThread);
                // The stored draft is compared using data URLs rebuilt from mime and base64 data,
                // the same form the images were sent in.
                if (persisted is not null && persisted.Text == text &&
                    persisted.Attachments.Select(x => "data:" + x.Mime + ";base64," + Convert.ToBase64String(x.Data)).SequenceEqual(images))
                    drafts.Remove(Account, id, source, draftThread);
            }
            catch { Notice = "指令已接收，草稿清理未完成，原文件保留。"; }
            if (selected == selection && !Locked)
            {
                var unchanged = Draft == text && Attachments.Select(x => x.DataUrl).SequenceEqual(images);
                // ClearEditor empties savedDraftScope, so the save target is set again right
                // after. It points at the scope the send came from.
                if (unchanged) { ClearEditor(); savedDraftScope = Scope; savedDraftDevice = id; savedDraftProvider = source; }
                if (wasNew)
                {
                    var created = result.Str("threadId");
                    if (created == "") throw new RelayException("新建结果缺少会话标识，请核对原会话");
                    // The new conversation is titled with the first 80 characters of the text; a
                    // 100-character message keeps characters 0 to 79. The draft target is then
                    // reset, because Scope has changed from "__new__" to the new thread id.
                    conversation = new(created, text.Length > 80 ? text[..80] : text, "", ""); Creating = false; Changed(nameof(SelectedConversation));
                    savedDraftScope = Scope; savedDraftDevice = id; savedDraftProvider = source; SavePreferences(); await SubscribeAsync();
                    await RefreshAsync();
                }
                // When the user edited during the send, the newer editor contents are saved
                // instead of cleared.
                if (!unchanged) SaveDraft();
                Notice = "指令已接收";
            }
        }
        catch (Exception ex) { if (owner == accountEpoch) Notice = SafeError(ex); }
        finally { sending = false; Changed(nameof(CanSend)); }
    }
    /// <summary>
    /// A row can be transferred only if it reports that ability, the device is writable and online,
    /// and no transfer for that row is running.
    /// </summary>
    public bool CanTransferToDesktop(Conversation? row) => row?.CanTransferToDesktop == true && Writable && device is not null &&
        device.Online && !transfers.Contains(row.Id);
    public async Task TransferToDesktopAsync(Conversation row)
    {
        if (!CanTransferToDesktop(row)) return;
        var id = device!.Id; var owner = accountEpoch; transfers.Add(row.Id); Notice = "正在转移到 Claude Desktop…";
        try
        {
            await relay.CommandAsync("transferToDesktop", new() { ["deviceId"] = id, ["threadId"] = row.Id });
            if (owner == accountEpoch && device?.Id == id) { Notice = "已转移到 Claude Desktop"; await RefreshAsync(); }
        }
        catch (Exception ex) { if (owner == accountEpoch) Notice = SafeError(ex); }
        finally { transfers.Remove(row.Id); }
    }

    /// <summary>
    /// The stop request carries the active turn id as expectedTurnId and the same control phase
    /// used for sends.
    /// </summary>
    public async Task StopAsync()
    {
        if (!CanStop || device is null || conversation is null) return;
        try { await relay.CommandAsync("interrupt", new() { ["deviceId"] = device.Id, ["threadId"] = conversation.Id, ["expectedTurnId"] = snapshot.Str("activeTurnId"), ["controlPhase"] = snapshot.Flag("firstTurn") ? "firstTurn" : "desktop" }); Notice = "已请求停止当前轮次"; }
        catch (Exception ex) { Notice = SafeError(ex); }
    }

    public async Task AnswerQuestionAsync(ChatQuestion question, string answer)
    {
        // The answer is sent only if the question is still listed as unanswered in the current
        // messages.
        if (!Writable || conversation is null || device is null || question.Answered ||
            !Messages.SelectMany(m => m.Questions).Any(q => q.Id == question.Id && !q.Answered)) return;
        var owner = accountEpoch;
        var selected = selection;
        try
        {
            await relay.CommandAsync("answerQuestion", new() { ["deviceId"] = device.Id, ["threadId"] = conversation.Id, ["questionId"] = question.Id, ["answer"] = answer });
            if (owner == accountEpoch && selected == selection && Ready) Notice = "回复已提交，等待确认";
        }
        catch (Exception ex) { if (owner == accountEpoch && selected == selection && Ready) Notice = SafeError(ex); }
    }

    /// <summary>
    /// Earlier messages are fetched from the snapshot's cursor. If the revision changed meanwhile,
    /// the page is not merged and the view subscribes again.
    /// </summary>
    public async Task LoadEarlierAsync()
    {
        if (!HasMoreMessages || device is null || conversation is null || Locked) return;
        var selected = selection; var previous = snapshot?["_sync"].Str("revision");
        try
        {
            var result = await relay.CommandAsync("conversationPage", new() { ["deviceId"] = device.Id, ["threadId"] = conversation.Id, ["cursor"] = snapshot?["_sync"].Str("cursor") });
            if (selected != selection || Locked) return;
            if (snapshot?["_sync"].Str("revision") != previous) { await SubscribeAsync(); return; }
            // The page's state and sync are merged with no prior snapshot as the base, and the
            // result becomes the new state.
            ApplyState(ConversationMerge.Apply(new() { ["state"] = result["state"]?.DeepClone(), ["sync"] = result["sync"]?.DeepClone() }, null));
        }
        catch (Exception ex) { if (selected == selection) Notice = SafeError(ex); }
    }

    /// <summary>
    /// Stores a copy of the state, refreshes the subagent list, writes live snapshots to the cache,
    /// adopts the state's model and effort when known, and updates Messages in place.
    /// </summary>
    private void ApplyState(JsonObject state)
    {
        snapshot = (JsonObject)state.DeepClone(); ApplySubagents(state);
        if (device is not null && conversation is not null && !Locked && !snapshot.Flag("cached"))
            try { protocol.SaveSnapshot(Account, device.Id, provider, conversation.Id, snapshot); }
            catch { Notice = "本地缓存保存失败，在线会话仍可继续"; }
        // A model missing from Models leaves the selection as it is. The effort is taken only if
        // that model offers it.
        var actual = Models.FirstOrDefault(x => x.Id == state.Str("model"));
        if (actual is not null)
        {
            model = actual;
            Replace(Efforts, actual.Efforts);
            if (Efforts.Contains(state.Str("effort"))) effort = state.Str("effort");
            Changed(nameof(SelectedModel)); Changed(nameof(SelectedEffort));
        }
        var rows = ChatMessage.FromState(state);
        var incomingIds = rows.Select(x => x.Id).ToHashSet();
        // Messages whose ids are gone are removed first. Then each incoming row is matched by
        // position, replaced if changed, moved if found elsewhere (and then compared again at its
        // new position), or inserted. For example, [a,b,c] with rows [a,c,d] becomes [a,c] and
        // then [a,c,d].
        for (var index = Messages.Count - 1; index >= 0; index--)
            if (!incomingIds.Contains(Messages[index].Id)) Messages.RemoveAt(index);
        for (var index = 0; index < rows.Count; index++)
        {
            if (index < Messages.Count && Messages[index].Id == rows[index].Id)
            {
                if (Messages[index].Role != rows[index].Role || Messages[index].Title != rows[index].Title ||
                    Messages[index].Text != rows[index].Text || !Messages[index].ImageSources.SequenceEqual(rows[index].ImageSources) ||
                    !Messages[index].Questions.SequenceEqual(rows[index].Questions))
                    Messages[index] = rows[index];
                continue;
            }
            var existing = Messages.Select((m, i) => (message: m, index: i)).FirstOrDefault(x => x.message.Id == rows[index].Id);
            if (existing.message is not null) { Messages.Move(existing.index, index); index--; }
            else Messages.Insert(index, rows[index]);
        }
        Changed(nameof(Status)); Changed(nameof(CanStop)); Changed(nameof(CanSend)); Changed(nameof(HasMoreMessages));
    }

    /// <summary>
    /// Loads every file before checking limits, so a batch is added whole or not at all. The limits
    /// are 4 images and 8 MiB (8,388,608 bytes) in total, counting attachments already added.
    /// </summary>
    public Task AddAttachmentsAsync(string[] paths)
    {
        if (Locked) return Task.CompletedTask;
        try
        {
            var loaded = paths.Select(Attachment.Load).ToArray();
            if (Attachments.Count + loaded.Length > 4 || Attachments.Sum(x => (long)x.Data.Length) + loaded.Sum(x => (long)x.Data.Length) > 8 * 1024 * 1024)
                throw new InvalidOperationException("最多 4 张图片，总大小不超过 8 MB");
            foreach (var attachment in loaded) Attachments.Add(attachment);
        }
        catch (Exception ex) { Notice = SafeError(ex); }
        return Task.CompletedTask;
    }

    public void RemoveAttachment(Attachment attachment) => Attachments.Remove(attachment);

    /// <summary>
    /// Draft key for the current view. Existing conversations use their id, and new chats use
    /// "__new__".
    /// </summary>
    private string Scope => !Creating && conversation is not null ? conversation.Id : "__new__";
    /// <summary>
    /// For example, "acct|pc1|codex|__new__". This key marks drafts that could not be read.
    /// </summary>
    private string DraftIdentity => Account + "|" + device?.Id + "|" + provider + "|" + Scope;
    /// <summary>
    /// Debounces saves. Each call cancels the previous timer, so only the last change within 400 ms
    /// is written.
    /// </summary>
    private void ScheduleDraft()
    {
        if (restoring || disposed) return;
        draftSave?.Cancel(); draftSave?.Dispose(); draftSave = new();
        _ = SaveLaterAsync(draftSave.Token);
    }
    private async Task SaveLaterAsync(CancellationToken cancellation)
    {
        try { await Task.Delay(400, cancellation); if (!cancellation.IsCancellationRequested) SaveDraft(); }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Returns true when there is nothing to save or the save succeeded, and false only when the
    /// store throws. Callers that switch views stop on false so unsaved input stays.
    /// </summary>
    public bool SaveDraft()
    {
        if (restoring || unreadableDrafts.Contains(DraftIdentity) || device is null || !Authenticated || savedDraftScope == "" || savedDraftDevice != device.Id || !grants.ContainsKey(device.Id)) return true;
        try
        {
            drafts.Save(new()
            {
                Account = Account, DeviceId = savedDraftDevice, Provider = savedDraftProvider, ThreadKey = savedDraftScope,
                Text = Draft, ProjectId = project?.Id ?? "", ModelId = model?.Id ?? "", Effort = effort,
                Attachments = Attachments.Select(x => new DraftAttachment { Id = x.Id, Name = x.Name, Mime = x.Mime, Data = x.Data }).ToList()
            });
            return true;
        }
        catch (Exception)
        {
            Notice = "草稿保存失败，当前输入仍保留，请勿关闭窗口。";
            return false;
        }
    }

    /// <summary>
    /// Sets the save target to the current selection before loading, so later saves go to this
    /// scope. A failed load clears the target and marks the identity unreadable, which keeps the
    /// stored file untouched.
    /// </summary>
    private void RestoreDraft()
    {
        if (device is null || Locked) return;
        savedDraftScope = Scope; savedDraftDevice = device.Id; savedDraftProvider = provider;
        try
        {
            var read = drafts.Load(Account, device.Id, provider, Scope);
            restoring = true;
            Draft = read?.Text ?? "";
            Attachments.Clear();
            if (read is not null)
            {
                foreach (var attachment in read.Attachments) Attachments.Add(new(attachment.Id, attachment.Name, attachment.Mime, attachment.Data));
                // Project and model become placeholders built from the stored ids.
                // LoadMetadataAsync later matches them by Id against the real lists.
                project = new(read.ProjectId ?? "", read.ProjectId ?? "");
                model = new(read.ModelId ?? "", read.ModelId ?? "", [], read.Effort ?? "");
                effort = read.Effort ?? "";
            }
            restoring = false;
            Changed(nameof(SelectedProject)); Changed(nameof(SelectedModel)); Changed(nameof(SelectedEffort));
        }
        catch (Exception)
        {
            restoring = false;
            savedDraftScope = "";
            unreadableDrafts.Add(DraftIdentity);
            Notice = "原有草稿无法读取，已保留原文件且暂停覆盖。请选择其他会话继续。";
        }
    }

    /// <summary>
    /// With an empty target, nothing is saved until RestoreDraft or a send sets one again.
    /// </summary>
    private void ClearEditor()
    {
        restoring = true; Draft = ""; Attachments.Clear(); restoring = false;
        savedDraftScope = "";
    }

    /// <summary>
    /// Cancels any running read and resets the drawer. Incrementing subagentEpoch makes a read that
    /// already finished ignore its result.
    /// </summary>
    public void CloseSubagent()
    {
        subagentEpoch++;
        subagentRead?.Cancel(); subagentRead?.Dispose(); subagentRead = null;
        activeSubagent = null; subagentSnapshot = null; SubagentMessages.Clear(); subagentLoading = false; subagentNotice = "";
        NotifySubagent();
    }

    private void NotifySubagent()
    {
        foreach (var name in new[] { nameof(ActiveSubagent), nameof(SubagentDrawerOpen), nameof(SubagentLoading), nameof(SubagentNotice) }) Changed(name);
    }

    /// <summary>
    /// Reading the open subagent again reuses the open path with the same child.
    /// </summary>
    public Task RefreshSubagentAsync() => activeSubagent is null ? Task.CompletedTask : OpenSubagentAsync(activeSubagent);

    /// <summary>
    /// Current() checks that nothing has changed since the read began: account, selection,
    /// transport, device, parent conversation, the child still listed, and no newer open or close.
    /// Results, errors and the loading flag are applied only while it holds.
    /// </summary>
    public async Task OpenSubagentAsync(SubagentSummary child)
    {
        if (!Ready || device is null || conversation is null || Subagents.All(x => x.Id != child.Id)) return;
        var id = device.Id; var parent = conversation.Id; var owner = accountEpoch; var selected = selection;
        var transport = transportEpoch;
        CloseSubagent();
        var epoch = subagentEpoch;
        bool Current() => !disposed && epoch == subagentEpoch && owner == accountEpoch && selected == selection && transport == transportEpoch &&
            Ready && device?.Id == id && conversation?.Id == parent && activeSubagent?.Id == child.Id &&
            Subagents.Any(x => x.Id == child.Id);
        activeSubagent = Subagents.First(x => x.Id == child.Id); subagentLoading = true; subagentRead = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
        var cancellation = subagentRead.Token; NotifySubagent();
        try
        {
            var envelope = await relay.CommandAsync("subagentRead", new()
            {
                ["deviceId"] = id,
                ["threadId"] = child.Id,
                ["parentThreadId"] = parent
            }, null, cancellation);
            if (!Current()) return;
            // The reply must name the requested child and carry a state object. Anything else is
            // reported in the drawer notice.
            if (envelope.Str("threadId") != child.Id || envelope["state"] is not JsonObject state)
                throw new RelayException("子智能体状态未返回，请重试");
            subagentSnapshot = (JsonObject)state.DeepClone();
            Replace(SubagentMessages, ChatMessage.FromState(subagentSnapshot, false));
        }
        catch (Exception ex) { if (Current()) { subagentSnapshot = null; SubagentMessages.Clear(); subagentNotice = SafeError(ex); } }
        finally { if (Current()) { subagentLoading = false; NotifySubagent(); } }
    }

    /// <summary>
    /// The open conversation is left out of its own subagent list. The drawer closes when its child
    /// disappears, and it switches to the new instance when the child's data changed.
    /// </summary>
    private void ApplySubagents(JsonObject state)
    {
        Replace(Subagents, SubagentSummary.FromState(state).Where(x => x.Id != conversation?.Id));
        if (activeSubagent is not null)
        {
            var active = Subagents.FirstOrDefault(x => x.Id == activeSubagent.Id);
            if (active is null) CloseSubagent();
            else if (active != activeSubagent) { activeSubagent = active; Changed(nameof(ActiveSubagent)); }
        }
    }

    private void ClearSubagents() { CloseSubagent(); Subagents.Clear(); }

    /// <summary>
    /// The file name holds the lowercase hex SHA-256 of the account name, 64 characters, so the
    /// name itself never appears in the path.
    /// </summary>
    private string PreferencesPath => Path.Combine(dataRoot, "selection-" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Account))).ToLowerInvariant() + ".json");
    /// <summary>
    /// Pending locks are read with the device, thread and provider. If the file is missing or
    /// invalid, device and thread are reset while the provider keeps its current value.
    /// </summary>
    private void LoadPreferences()
    {
        pendingLocks.Clear();
        try
        {
            var value = JsonNode.Parse(File.ReadAllText(PreferencesPath));
            preferredDevice = value.Str("device"); wantedThread = value.Str("thread");
            provider = value.Str("provider", "codex");
            foreach (var id in value.Strings("pendingLocks")) pendingLocks.Add(id);
        }
        catch { preferredDevice = ""; wantedThread = null; }
        Changed(nameof(SelectedProvider));
    }
    /// <summary>
    /// Writes a temporary file and moves it over the old one, so a failed write leaves the earlier
    /// preferences in place. The thread saved is the open conversation, else resumeThread, else
    /// wantedThread.
    /// </summary>
    private void SavePreferences()
    {
        if (Account == "") return;
        try
        {
            Directory.CreateDirectory(dataRoot);
            var value = new JsonObject
            {
                ["device"] = device?.Id ?? "",
                ["thread"] = conversation?.Id ?? resumeThread ?? wantedThread ?? "",
                ["provider"] = provider,
                ["pendingLocks"] = new JsonArray(pendingLocks.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray())
            };
            var path = PreferencesPath;
            File.WriteAllText(path + ".tmp", value.ToJsonString()); File.Move(path + ".tmp", path, true);
        }
        catch { Notice = "设备选择保存失败，原配置保留。"; }
    }

    /// <summary>
    /// Throws if the draft cannot be saved, so the caller can keep the window open. Only after that
    /// are the stores locked, the token cancelled and the relay disposed.
    /// </summary>
    public async Task CloseAsync()
    {
        if (disposed) return;
        if (!SaveDraft()) throw new RelayException("草稿无法保存，窗口保持打开，请重试。");
        SavePreferences();
        ClearSubagents();
        ResetAccessRecovery();
        accessKeys.Clear();
        disposed = true; closing.Cancel(); draftSave?.Cancel();
        grants.Clear(); drafts.LockAll(); protocol.LockAll(); uncertain = null; Changed(nameof(HasUncertainSubmission));
        await relay.DisposeAsync();
        protocol.Dispose();
    }

    /// <summary>
    /// Skips the update when the contents are already equal, so bound lists do not reset
    /// needlessly. Otherwise it clears and re-adds all rows.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> collection, IEnumerable<T> rows)
    {
        var values = rows.ToArray();
        if (collection.SequenceEqual(values)) return;
        collection.Clear();
        foreach (var value in values) collection.Add(value);
    }

    /// <summary>
    /// With receipts, a pending record matching the action, provider, thread and content digest
    /// means an identical earlier send is unresolved. Its state is queried instead of sending
    /// again.
    /// </summary>
    private async Task<JsonObject> SubmitAsync(string action, JsonObject fields, string threadKey, string source, Action<JsonObject>? onProgress = null)
    {
        if (!supportsReceipts) return await relay.CommandAsync(action, fields, onProgress);
        var owner = accountEpoch; var account = Account; var id = fields.Str("deviceId");
        var digest = ProtocolStore.Digest(fields.Str("text"), fields.Rows("images").Select(x => x.Str("url")));
        var pending = protocol.Pending(account, id);
        if (pending.FirstOrDefault(x => x.Action == action && x.Provider == source && x.ThreadKey == threadKey && x.Digest == digest) is { } prior)
        {
            var state = await relay.ApiAsync("request-result", new() { ["deviceId"] = id, ["requestId"] = prior.RequestId });
            if (owner != accountEpoch || !HasAccess(id)) throw new RelayException("授权已变化，请重新解锁");
            // A success returns the stored result and a failure drops the record. A send still
            // processing blocks this one, and any other state marks the submission uncertain until
            // reviewed.
            switch (state.Str("state"))
            {
                case "succeeded":
                    protocol.Remove(account, id, prior.RequestId);
                    return state["result"]?.DeepClone() as JsonObject ?? new();
                case "failed":
                    protocol.Remove(account, id, prior.RequestId);
                    throw new RelayException("上次发送未成功，草稿已保留，请核对后重试");
                case "processing":
                    throw new RelayException("上次发送结果尚未确认，请先核对原会话，不会重复执行");
                default:
                    uncertain = prior; uncertainDevice = id; Changed(nameof(HasUncertainSubmission));
                    throw new RelayException("上次发送结果尚未确认，请先核对原会话，不会重复执行");
            }
        }
        // The record is saved before sending and its id goes with the request, so a crash or drop
        // mid-send leaves something to check later. After success, it is removed only if the
        // account and access still hold; otherwise recovery resolves it.
        var record = new PendingSubmission(Guid.NewGuid().ToString(), action, source, threadKey, digest);
        protocol.SavePending(account, id, pending.Append(record));
        fields["requestId"] = record.RequestId;
        try
        {
            var result = await relay.CommandAsync(action, fields, onProgress);
            if (owner == accountEpoch && HasAccess(id)) protocol.Remove(account, id, record.RequestId);
            return result;
        }
        catch
        {
            if (owner == accountEpoch) _ = RecoverSubmissionsAsync(id);
            throw;
        }
    }

    /// <summary>
    /// Runs once per device at a time. It checks every pending record and repeats every 500 ms
    /// while any is processing, stopping after 15 seconds, on access loss or on close.
    /// </summary>
    public async Task RecoverSubmissionsAsync(string id)
    {
        if (!supportsReceipts || !HasAccess(id) || !receiptRecovery.Add(id)) return;
        var owner = accountEpoch; var account = Account;
        var started = clock.GetTimestamp();
        try
        {
            while (!closing.IsCancellationRequested && owner == accountEpoch && HasAccess(id) && clock.GetElapsedTime(started) < TimeSpan.FromSeconds(15))
            {
                var pending = protocol.Pending(account, id);
                var processing = false;
                foreach (var item in pending.ToArray())
                {
                    var state = await relay.ApiAsync("request-result", new() { ["deviceId"] = id, ["requestId"] = item.RequestId }, closing.Token);
                    if (owner != accountEpoch || !HasAccess(id)) return;
                    switch (state.Str("state"))
                    {
                        case "succeeded":
                            var persisted = drafts.Load(account, id, item.Provider, item.ThreadKey);
                            // A confirmed send removes the stored draft only if its digest still
                            // matches. The editor is cleared only if it shows the same device,
                            // provider, scope and content.
                            if (persisted is not null && ProtocolStore.Digest(persisted) == item.Digest) drafts.Remove(account, id, item.Provider, item.ThreadKey);
                            if (device?.Id == id && provider == item.Provider && Scope == item.ThreadKey &&
                                ProtocolStore.Digest(Draft, Attachments.Select(x => x.DataUrl)) == item.Digest)
                            {
                                ClearEditor(); savedDraftScope = Scope; savedDraftDevice = id; savedDraftProvider = provider;
                                // A confirmed create adopts the returned thread id as the open
                                // conversation and subscribes to it.
                                if (item.Action == "create" && state["result"].Str("threadId") is { Length: > 0 } createdThread)
                                {
                                    conversation = new(createdThread, "已恢复的新会话", "", ""); Creating = false; Changed(nameof(SelectedConversation));
                                    SavePreferences(); savedDraftScope = Scope; await SubscribeAsync();
                                }
                            }
                            if (owner != accountEpoch || !HasAccess(id)) return;
                            protocol.Remove(account, id, item.RequestId);
                            if (uncertain?.RequestId == item.RequestId) uncertain = null;
                            Notice = "已确认上次发送已被电脑接收，没有重复发送";
                            break;
                        case "failed":
                            protocol.Remove(account, id, item.RequestId);
                            if (uncertain?.RequestId == item.RequestId) uncertain = null;
                            Notice = "上次发送未成功，草稿已保留";
                            break;
                        case "processing":
                            processing = true;
                            break;
                        default:
                            // An unknown state becomes the uncertain submission only when its
                            // device is selected.
                            if (device?.Id == id) { uncertain = item; uncertainDevice = id; Notice = "上次发送结果未知，请先核对原会话，不会自动重发"; }
                            break;
                    }
                }
                Changed(nameof(HasUncertainSubmission));
                if (!processing) return;
                await Task.Delay(500, closing.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch { if (owner == accountEpoch && HasAccess(id)) Notice = "上次发送结果暂时无法查询，草稿已保留，不会自动重发"; }
        finally { receiptRecovery.Remove(id); }
    }

    /// <summary>
    /// Called after the user has checked the conversation. It removes the pending record so an
    /// identical new send is no longer matched to it.
    /// </summary>
    public void AllowNewSubmissionAfterReview()
    {
        if (!HasUncertainSubmission || uncertain is null || device is null || !HasAccess(device.Id)) return;
        try
        {
            protocol.Remove(Account, device.Id, uncertain.RequestId);
            uncertain = null;
            Notice = "草稿已保留，请再次点击发送";
            Changed(nameof(HasUncertainSubmission));
        }
        catch { Notice = "确认记录暂时无法更新，请重试"; }
    }

    /// <summary>
    /// Handles every device the way InvalidateAccess handles one. Everything is locked and cleared,
    /// the open conversation is kept in resumeThread, and one reconnect loop is started if none is
    /// running.
    /// </summary>
    private async Task OnDisconnectedAsync()
    {
        if (!Authenticated) return;
        SaveDraft(); ClearSubagents(); ResetAccessRecovery(); accessKeys.Clear();
        resumeThread = conversation?.Id ?? resumeThread; conversation = null; Changed(nameof(SelectedConversation)); selection++;
        grants.Clear(); drafts.LockAll(); protocol.LockAll(); uncertain = null; Changed(nameof(HasUncertainSubmission));
        Connected = false; snapshot = null; Messages.Clear(); ClearEditor();
        metadataReady = false; Notice = "连接断开，正在重连；未确认的指令不会自动重发";
        if (reconnect is null || reconnect.IsCompleted) reconnect = ReconnectAsync();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Receipt support and sync version fall back to their defaults until the next "devices"
    /// packet. The first attempt connects at once.
    /// </summary>
    private async Task ReconnectAsync()
    {
        var owner = accountEpoch; syncVersion = 1; supportsReceipts = false;
        for (var attempt = 0; !closing.IsCancellationRequested && Authenticated && owner == accountEpoch; attempt++)
        {
            try
            {
                // The delay before attempt n is 2^(n-1) seconds, capped at 30: 1, 2, 4, 8, 16,
                // then 30 from the sixth retry on.
                if (attempt > 0) await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Min(attempt - 1, 5))), closing.Token);
                await relay.ConnectAsync(closing.Token);
                if (owner != accountEpoch) { await relay.DisconnectAsync(); break; }
                Connected = true; notice = ""; Changed(nameof(Notice));
                Dispatch(() => ApplyDevicesAsync(Devices.ToArray()));
                break;
            }
            catch (OperationCanceledException) { break; }
            catch
            {
                if (owner != accountEpoch || !Authenticated) return;
                // After a failure, a "me" probe is made. If HasSession is false afterwards, the
                // account is signed out instead of retrying.
                try { await relay.ApiAsync("me", null, closing.Token); }
                catch { }
                if (owner != accountEpoch || !Authenticated) return;
                if (!relay.HasSession) { ClearAccount("登录已过期，请重新登录"); return; }
                Notice = "暂时无法连接，正在重试…";
            }
        }
    }

    /// <summary>
    /// Every second, each device with an expired lease loses access. The keys are copied first
    /// because InvalidateAccess removes them from grants.
    /// </summary>
    private async Task ExpiryLoopAsync()
    {
        while (!closing.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1), closing.Token);
                foreach (var id in grants.Where(x => !x.Value.IsValid).Select(x => x.Key).ToArray()) InvalidateAccess(id);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Incrementing transportEpoch discards any unlock or resume still running. Restore markers and
    /// errors are cleared so a restore can start again.
    /// </summary>
    private void ResetAccessRecovery()
    {
        transportEpoch++;
        accessRestores.Clear(); failedAccessRestores.Clear(); accessErrors.Clear();
    }

    /// <summary>
    /// Clears the failure marker and error, then applies the device list again so ApplyDevicesAsync
    /// can start a new pinResume.
    /// </summary>
    public async Task RetryAccessAsync()
    {
        if (!CanRetryAccess || device is null) return;
        failedAccessRestores.Remove(device.Id);
        accessErrors.Remove(device.Id);
        await ApplyDevicesAsync(Devices.ToArray());
    }
}
