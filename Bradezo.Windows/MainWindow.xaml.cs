/*
 * Connects the XAML controls to MainViewModel. Control events (selection, clicks, keys, paste and
 * drop) call the view model's async methods. The view model's PropertyChanged events and changes
 * to its Messages collection switch between the login, PIN and chat panes, refresh the heading and
 * drive the transcript's auto-scroll. Several fields are shared across handlers: `ready` holds
 * handlers back until Loaded, `composing` tracks IME input, `following` keeps the transcript
 * pinned to the bottom, `loadingEarlier` pauses that pinning, and `questionStates` caches
 * per-question answer state. Closing is two-phase: the first close is cancelled until `CloseAsync`
 * finishes, then the window closes again.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Bradezo.Core;
using System.Windows.Data;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows.Media;

namespace Bradezo.Windows;

public partial class MainWindow : Window
{
    readonly MainViewModel vm;
    /// <summary>
    /// Answer UI state keyed by (message id, question id). It is cleared whenever
    /// SelectedConversation is raised or the chat stops being unlocked, so a state from an earlier
    /// conversation is no longer the cached instance and SubmitQuestionAsync rejects it.
    /// </summary>
    readonly Dictionary<(string, string), QuestionAnswerState> questionStates = [];
    /// <summary>
    /// `ready` blocks selection handlers until Loaded. `composing` is true during IME composition.
    /// `closing` and `closed` drive the two-phase close. `following` keeps the transcript at the
    /// bottom. `loadingEarlier` pauses auto-scroll. `wasAuthenticated` detects sign-in and sign-out
    /// transitions.
    /// </summary>
    bool ready, composing, closing, closed, following = true, loadingEarlier, wasAuthenticated;
    /// <summary>
    /// Filtered and grouped view over vm.Conversations. It is built on the first unlocked
    /// UpdateSecurity and dropped whenever the chat is hidden.
    /// </summary>
    ICollectionView? conversations;
    string? lastConversationId;
    /// <summary>
    /// Set when the context menu opens and consumed by TransferToDesktop_Click.
    /// </summary>
    Conversation? menuConversation;

    public MainWindow(MainViewModel vm)
    {
        this.vm = vm;
        InitializeComponent();
        DataContext = vm;
        // Lets pasted files and bitmaps become attachments instead of text.
        DataObject.AddPastingHandler(DraftEditor, Draft_Pasting);
        DraftEditor.LostKeyboardFocus += (_, _) => composing = false;
        // Start and update events both set `composing`; only the completed-text handler clears it.
        TextCompositionManager.AddPreviewTextInputStartHandler(DraftEditor, CompositionStarted);
        TextCompositionManager.AddPreviewTextInputUpdateHandler(DraftEditor, CompositionStarted);
        TextCompositionManager.AddPreviewTextInputHandler(DraftEditor, CompositionCompleted);
        vm.PropertyChanged += Vm_Changed;
        vm.Messages.CollectionChanged += Messages_Changed;
        Loaded += (_, _) => { ready = true; UpdateSecurity(); };
        // Detaches both handlers so the view model no longer references this window after it
        // closes.
        Closed += (_, _) =>
        {
            vm.PropertyChanged -= Vm_Changed;
            vm.Messages.CollectionChanged -= Messages_Changed;
        };
    }
    /// <summary>
    /// Maps each changed property to the part of the window it affects.
    /// </summary>
    void Vm_Changed(object? sender, PropertyChangedEventArgs e)
    {
        // PropertyChanged may arrive off the UI thread, so the same call is re-posted onto the
        // dispatcher before any control is touched.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => Vm_Changed(sender, e)); return; }
        if (!ready) return;
        if (e.PropertyName is nameof(vm.Authenticated) or nameof(vm.Locked) or nameof(vm.SelectedDevice)) UpdateSecurity();
        if (e.PropertyName == nameof(vm.SelectedConversation))
        {
            questionStates.Clear();
            // The cache is cleared on every notification. `following` and `composing` reset only
            // on a real switch, so a re-raise for the same conversation keeps the user's scroll
            // position.
            if (lastConversationId != vm.SelectedConversation?.Id) { following = true; composing = false; lastConversationId = vm.SelectedConversation?.Id; }
            UpdateHeading(); ScheduleLatest();
        }
        if (e.PropertyName == nameof(vm.SelectedProvider)) conversations?.Refresh();
        if (e.PropertyName is nameof(vm.Connected) or nameof(vm.Status) or nameof(vm.Title) or nameof(vm.Ready)) UpdateHeading();
        if (e.PropertyName == nameof(vm.Notice)) UiNotice.Text = vm.Notice;
        if (e.PropertyName == nameof(vm.Writable))
            foreach (QuestionAnswerState state in questionStates.Values)
            {
                state.CanWrite = vm.Writable;
                state.Changed();
            }

        // PasswordBox.Password cannot be bound, so when the view model empties the value the box
        // is cleared here by hand.
        if (e.PropertyName == nameof(vm.LoginPassword) && string.IsNullOrEmpty(vm.LoginPassword)) LoginPasswordBox.Clear();
        if (e.PropertyName == nameof(vm.Pin) && string.IsNullOrEmpty(vm.Pin)) PinBox.Clear();
    }
    /// <summary>
    /// Shows one of three states. Unauthenticated shows the login pane; authenticated and locked
    /// shows the PIN pane; authenticated and unlocked shows the chat surface and composer.
    /// </summary>
    void UpdateSecurity()
    {
        bool unlocked = vm.Authenticated && !vm.Locked;
        LoginPane.Visibility = vm.Authenticated ? Visibility.Collapsed : Visibility.Visible;
        PinPane.Visibility = vm.Authenticated && vm.Locked ? Visibility.Visible : Visibility.Collapsed;
        ChatSurface.Visibility = ComposerArea.Visibility = unlocked ? Visibility.Visible : Visibility.Collapsed;
        if (!unlocked) questionStates.Clear();
        // Messages is bound only while unlocked, so no transcript items stay in the list behind
        // the PIN or login pane. The reference check skips redundant assignments.
        if (!ReferenceEquals(MessageList.ItemsSource, unlocked ? vm.Messages : null)) MessageList.ItemsSource = unlocked ? vm.Messages : null;
        if (unlocked)
        {
            if (conversations == null)
            {
                // Built once per unlock: grouped by Project through ProjectGroupConverter and
                // filtered by ConversationMatches. Refresh re-runs the filter when the search or
                // provider changes.
                conversations = new ListCollectionView(vm.Conversations);
                conversations.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Conversation.Project), new ProjectGroupConverter()));
                conversations.Filter = ConversationMatches;
                ConversationList.ItemsSource = conversations;
            }
        }
        else
        {
            ConversationList.ItemsSource = null; conversations = null;
            UiNotice.Text = ""; composing = false;
        }
        // Clears both password boxes on every sign-in or sign-out transition, so typed secrets
        // never carry over.
        if (wasAuthenticated != vm.Authenticated) { wasAuthenticated = vm.Authenticated; LoginPasswordBox.Clear(); PinBox.Clear(); }
        UpdateHeading(); UpdateEmpty();
    }
    /// <summary>
    /// A conversation with an empty Provider passes for any selected provider. A blank or
    /// whitespace-only search shows everything; otherwise a case-insensitive substring match on
    /// Title or Project is enough, so "api" matches the title "API client".
    /// </summary>
    bool ConversationMatches(object item) =>
        item is Conversation c && (string.IsNullOrEmpty(c.Provider) || c.Provider == vm.SelectedProvider) &&
        (string.IsNullOrWhiteSpace(Search.Text) || (c.Title ?? "").Contains(Search.Text, StringComparison.CurrentCultureIgnoreCase) ||
        (c.Project ?? "").Contains(Search.Text, StringComparison.CurrentCultureIgnoreCase));
    void UpdateHeading()
    {
        // Precedence is locked text, then the new-chat text, then the selected conversation's
        // title, then the app name.
        ConversationTitle.Text = vm.Locked ? "受保护的会话空间" : vm.Creating ? "新建聊天" : vm.SelectedConversation?.Title ?? "随行 AI";
        ConnectionLabel.Text = vm.Status;
        ConnectionLabel.Foreground = vm.Ready ? Brushes.SeaGreen : Brushes.Gray;
        ConnectionLabel.ToolTip = vm.Status;
    }
    void UpdateEmpty() => EmptyHint.Visibility = vm.Messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    void Search_Changed(object sender, TextChangedEventArgs e) => conversations?.Refresh();
    /// <summary>
    /// SelectedItem is bound OneWay, so the combo box never writes back. The `d !=
    /// vm.SelectedDevice` test ignores selection changes caused by the binding itself pushing the
    /// view model's value.
    /// </summary>
    async void Device_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ready && e.AddedItems.Count > 0 && e.AddedItems[0] is Device d && d != vm.SelectedDevice) { PinBox.Clear(); await vm.SelectDeviceAsync(d); }
    }
    async void Conversation_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Uses the same guard pattern as Device_Changed, and does nothing while locked.
        if (ready && !vm.Locked && e.AddedItems.Count > 0 && e.AddedItems[0] is Conversation c && c != vm.SelectedConversation) await vm.SelectConversationAsync(c);
    }
    /// <summary>
    /// Walks up from the clicked element to its ListBoxItem. Visual parents are used for visuals;
    /// non-visual content such as a text Run has only a logical parent. The menu opens only when
    /// CanTransferToDesktop accepts the conversation (including none, for empty space); otherwise
    /// Handled suppresses the menu.
    /// </summary>
    void ConversationList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null and not ListBoxItem) source = source is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        ListBoxItem? item = source as ListBoxItem;
        menuConversation = item?.DataContext as Conversation;
        if (vm.CanTransferToDesktop(menuConversation)) return;
        menuConversation = null;
        e.Handled = true;
    }
    async void TransferToDesktop_Click(object sender, RoutedEventArgs e)
    {
        if (menuConversation is not { } c) return;
        // Cleared before the await, so a repeated click cannot transfer the same conversation
        // twice.
        menuConversation = null;
        await vm.TransferToDesktopAsync(c);
    }
    async void Provider_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The provider key comes from the item's Tag, not its displayed text.
        if (ready && e.AddedItems.Count > 0 && e.AddedItems[0] is ComboBoxItem { Tag: string provider } && provider != vm.SelectedProvider) await vm.SelectProviderAsync(provider);
    }
    async void Model_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ready && e.AddedItems.Count > 0 && e.AddedItems[0] is ModelChoice m && m != vm.SelectedModel) await vm.SelectModelAsync(m);
    }
    // Like the pickers above, these write back only a real pick, never the cleared selection of a
    // list being replaced.
    void Effort_Changed(object sender, SelectionChangedEventArgs e) { if (ready && e.AddedItems.Count > 0 && e.AddedItems[0] is string value) vm.SelectedEffort = value; }
    void Project_Changed(object sender, SelectionChangedEventArgs e) { if (ready && e.AddedItems.Count > 0 && e.AddedItems[0] is ProjectChoice p && p != vm.SelectedProject) vm.SelectedProject = p; }
    /// <summary>
    /// PasswordChanged can fire during InitializeComponent, before DataContext is assigned in the
    /// constructor; the null check skips that call.
    /// </summary>
    void Password_Changed(object sender, RoutedEventArgs e) { if (DataContext is not null) vm.LoginPassword = LoginPasswordBox.Password; }
    void Pin_Changed(object sender, RoutedEventArgs e) { if (DataContext is not null) vm.Pin = PinBox.Password; }
    async void Login_Click(object sender, RoutedEventArgs e) { if (!vm.Busy) await vm.LoginAsync(); }
    async void Login_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter && !vm.Busy) { e.Handled = true; await vm.LoginAsync(); } }
    async void Unlock_Click(object sender, RoutedEventArgs e) => await Unlock();
    async void RetryAccess_Click(object sender, RoutedEventArgs e) => await vm.RetryAccessAsync();
    async void Subagent_Click(object sender, RoutedEventArgs e) { if (sender is FrameworkElement { DataContext: SubagentSummary item }) await vm.OpenSubagentAsync(item); }
    void CloseSubagent_Click(object sender, RoutedEventArgs e) => vm.CloseSubagent();
    async void RefreshSubagent_Click(object sender, RoutedEventArgs e) => await vm.RefreshSubagentAsync();
    /// <summary>
    /// When Busy, nothing happens and the PIN stays in the box. Otherwise the box is cleared in
    /// finally, whether the unlock succeeds or throws.
    /// </summary>
    async Task Unlock() { if (!vm.Busy) try { await vm.UnlockAsync(PinBox.Password); } finally { PinBox.Clear(); } }
    async void Pin_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { e.Handled = true; await Unlock(); } }
    async void Logout_Click(object sender, RoutedEventArgs e) => await vm.LogoutAsync();
    async void Lock_Click(object sender, RoutedEventArgs e) { if (vm.Authenticated && !vm.Locked) await vm.LockAsync(); }
    void Chat_Click(object sender, RoutedEventArgs e) => DraftEditor.Focus();
    async void New_Click(object sender, RoutedEventArgs e) { if (vm.Writable && !vm.Busy) { await vm.NewChatAsync(); DraftEditor.Focus(); } }
    async void Refresh_Click(object sender, RoutedEventArgs e) { if (vm.Authenticated && !vm.Busy) await vm.RefreshAsync(); }
    void ReviewSubmission_Click(object sender, RoutedEventArgs e)
    {
        // Only re-enables sending after the user confirms with OK; it never sends anything itself.
        if (MessageBox.Show(this, "请先在原会话确认上次消息没有执行。允许重发后仍需再次点击发送。", "核对上次发送", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            vm.AllowNewSubmissionAfterReview();
    }
    async void Send_Click(object sender, RoutedEventArgs e) => await Send();
    /// <summary>
    /// Returns early while composing, locked, or when the view model disallows sending. `following`
    /// is set first so the sent message and any reply scroll into view.
    /// </summary>
    async Task Send()
    {
        if (composing || vm.Locked || !vm.CanSend) return;
        following = true;
        await vm.SendAsync();
        DraftEditor.Focus();
        ScheduleLatest();
    }
    async void Stop_Click(object sender, RoutedEventArgs e) { if (!vm.Locked && vm.CanStop) await vm.StopAsync(); }
    void RemoveAttachment_Click(object sender, RoutedEventArgs e) { if (vm.Writable && sender is FrameworkElement { DataContext: Attachment a }) vm.RemoveAttachment(a); }
    void CompositionStarted(object? sender, TextCompositionEventArgs e) => composing = true;
    /// <summary>
    /// Cleared at Background priority, which runs after pending input. A key that commits an IME
    /// candidate therefore still sees `composing` as true and cannot trigger a send.
    /// </summary>
    void CompositionCompleted(object? sender, TextCompositionEventArgs e)
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => composing = false);
    }
    async void Draft_KeyDown(object sender, KeyEventArgs e)
    {
        // Only exact Ctrl+Enter is handled. Plain Enter falls through to the TextBox, which
        // accepts returns and inserts a newline.
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.Control) return;
        // Handled even while composing, so Ctrl+Enter never inserts a newline.
        e.Handled = true;
        if (!composing && e.ImeProcessedKey != Key.Enter) await Send();
    }
    async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shortcuts require exactly Ctrl (Ctrl+Shift does not match). They are ignored while
        // signed out, locked or composing: Ctrl+N starts a chat, Ctrl+R refreshes, Ctrl+F focuses
        // the search box.
        if (!vm.Authenticated || vm.Locked || composing || Keyboard.Modifiers != ModifierKeys.Control) return;
        if (e.Key == Key.N && vm.Writable && !vm.Busy) { e.Handled = true; await vm.NewChatAsync(); DraftEditor.Focus(); }
        else if (e.Key == Key.R && !vm.Busy) { e.Handled = true; await vm.RefreshAsync(); }
        else if (e.Key == Key.F) { e.Handled = true; Search.Focus(); Search.SelectAll(); }
    }
    async void Attach_Click(object sender, RoutedEventArgs e)
    {
        if (!vm.Writable) return;
        OpenFileDialog dialog = new() { Multiselect = true, Title = "添加附件", Filter = "所有文件|*.*|图片|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp" };
        if (dialog.ShowDialog(this) == true) await vm.AddAttachmentsAsync(dialog.FileNames);
    }
    void Composer_DragOver(object sender, DragEventArgs e)
    {
        // The drag shows as a copy only for file drops while the composer is writable; anything
        // else is refused.
        e.Effects = vm.Writable && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }
    async void Composer_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (!vm.Writable || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        await vm.AddAttachmentsAsync(paths);
    }
    /// <summary>
    /// The order matters. When not writable, every paste is cancelled. A file list becomes
    /// attachments. A bitmap is written to a temporary PNG and attached. Plain text falls through
    /// to the normal paste. CancelCommand is called before the first await because the paste
    /// command continues once this async handler yields.
    /// </summary>
    async void Draft_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!vm.Writable) { e.CancelCommand(); return; }
        if (e.DataObject.GetDataPresent(DataFormats.FileDrop) &&
            e.DataObject.GetData(DataFormats.FileDrop) is string[] paths)
        {
            e.CancelCommand();
            await vm.AddAttachmentsAsync(paths);
            return;
        }
        if (!e.DataObject.GetDataPresent(DataFormats.Bitmap)) return;
        e.CancelCommand();
        string? temporary = null;
        try
        {
            if (e.DataObject.GetData(DataFormats.Bitmap) is not System.Windows.Media.Imaging.BitmapSource image) return;
            // The GUID keeps the name unique, and CreateNew throws rather than overwrite an
            // existing file.
            temporary = Path.Combine(Path.GetTempPath(), $"bradezo-paste-{Guid.NewGuid():N}.png");
            System.Windows.Media.Imaging.PngBitmapEncoder encoder = new();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                encoder.Save(stream);
            await vm.AddAttachmentsAsync([temporary]);
        }
        catch (Exception ex) when (ex is IOException or System.Runtime.InteropServices.ExternalException or NotSupportedException)
        {
            UiNotice.Text = "无法读取剪贴板图片，请重试或选择文件。";
        }
        finally
        {
            // The temporary file is deleted as soon as AddAttachmentsAsync completes, so the
            // attachment must not rely on it afterward. Delete failures are ignored.
            if (temporary != null) try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Searched again on each access, because the ScrollViewer lives inside MessageList's template.
    /// </summary>
    ScrollViewer? Transcript => FindVisual<ScrollViewer>(MessageList);
    /// <summary>
    /// Depth-first search that returns the first descendant of type T. It returns null when none
    /// exists, for example before the template is applied.
    /// </summary>
    static T? FindVisual<T>(DependencyObject root) where T : DependencyObject
    {
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, index);
            if (child is T typed) return typed;
            if (FindVisual<T>(child) is { } found) return found;
        }
        return null;
    }
    void Transcript_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // ScrollChanged bubbles up from nested scroll viewers, so only the transcript's own viewer
        // is handled.
        if (e.OriginalSource is not ScrollViewer viewer || viewer != Transcript) return;
        // A user scroll moves the offset without growing the extent, and it recomputes
        // `following`. With ScrollableHeight 1000 and offset 970, the gap is 30 px, which is under
        // 40, so the transcript stays pinned.
        if (!loadingEarlier && Math.Abs(e.VerticalChange) > 0 && e.ExtentHeightChange == 0)
            following = viewer.ScrollableHeight - viewer.VerticalOffset < 40;
        // When content grows while pinned, it scrolls back to the bottom.
        if (following && e.ExtentHeightChange != 0) ScheduleLatest();
    }
    void Messages_Changed(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Posted to the dispatcher so it runs on the UI thread after the change. Auto-scroll is
        // skipped while earlier messages are being inserted.
        Dispatcher.BeginInvoke(new Action(() => { UpdateEmpty(); if (!loadingEarlier) ScheduleLatest(); }));
    }
    /// <summary>
    /// Posts at Loaded priority, so ScrollToEnd runs after layout includes the new items.
    /// `following` and `loadingEarlier` are checked again when it runs, because either can change
    /// in between.
    /// </summary>
    void ScheduleLatest()
    {
        if (!following || vm.Locked || !vm.Authenticated) return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (following && !loadingEarlier) Transcript?.ScrollToEnd();
        });
    }
    void Latest_Click(object sender, RoutedEventArgs e) { following = true; ScheduleLatest(); }
    /// <summary>
    /// Keeps the first visible message in place while older ones load above it. It records that
    /// message's id and its y position, loads, finds the message again and scrolls by the
    /// difference. If it was at y=-20 and lands at y=300, the viewer moves down 320 px; the list
    /// uses pixel scrolling, so offsets are pixels.
    /// </summary>
    async void Earlier_Click(object sender, RoutedEventArgs e)
    {
        if (loadingEarlier || vm.Locked || !vm.HasMoreMessages) return;
        ScrollViewer? viewer = Transcript;
        string? deviceId = vm.SelectedDevice?.Id;
        string? conversationId = vm.SelectedConversation?.Id;
        string? anchor = null;
        double anchorOffset = 0;
        for (int index = 0; index < MessageList.Items.Count; index++)
        {
            // Items without a generated container are skipped.
            if (MessageList.ItemContainerGenerator.ContainerFromIndex(index) is not FrameworkElement container) continue;
            GeneralTransform transform = container.TransformToAncestor(MessageList);
            double y = transform.Transform(new Point()).Y;
            // A container whose bottom is at or above the list's top edge is scrolled out of view.
            if (y + container.ActualHeight <= 0) continue;
            if (MessageList.Items[index] is not ChatMessage item) continue;
            anchor = item.Id;
            anchorOffset = y;
            break;
        }
        // `following` is cleared so the incoming messages do not yank the view to the bottom.
        loadingEarlier = true; following = false;
        try
        {
            await vm.LoadEarlierAsync();
            // Gives up if a lock, sign-out, or device or conversation switch happened during the
            // load.
            if (vm.Locked || !vm.Authenticated || anchor == null || deviceId != vm.SelectedDevice?.Id || conversationId != vm.SelectedConversation?.Id) return;
            ChatMessage? moved = vm.Messages.FirstOrDefault(m => m.Id == anchor);
            if (moved == null) return;
            MessageList.ScrollIntoView(moved);
            // Waits for a Loaded-priority pass so the container exists and has its new position
            // before it is measured.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            MessageList.UpdateLayout();
            if (MessageList.ItemContainerGenerator.ContainerFromItem(moved) is FrameworkElement container)
            {
                GeneralTransform transform = container.TransformToAncestor(MessageList);
                double currentOffset = transform.Transform(new Point()).Y;
                viewer?.ScrollToVerticalOffset(viewer.VerticalOffset + currentOffset - anchorOffset);
            }
        }
        finally { loadingEarlier = false; }
    }
    /// <summary>
    /// Returns the same instance for each (message, question) pair, so typed state survives
    /// re-rendering. Answered and CanWrite are refreshed from current data on every call.
    /// </summary>
    internal QuestionAnswerState GetQuestionState(string messageId, ChatQuestion question)
    {
        var key = (messageId, question.Id);
        if (!questionStates.TryGetValue(key, out QuestionAnswerState? state))
            questionStates[key] = state = new QuestionAnswerState();
        state.Answered = question.Answered; state.CanWrite = vm.Writable; state.Changed();
        return state;
    }
    /// <summary>
    /// Requires a non-blank trimmed answer, a writable, unlocked, idle view model, and a state that
    /// is still the cached instance for this pair. The question is then looked up again in
    /// vm.Messages, because the passed object may be stale; if it is gone or already answered, the
    /// state is synced and nothing is sent.
    /// </summary>
    internal async Task SubmitQuestionAsync(ChatMessage message, ChatQuestion question, QuestionAnswerState state, string answer)
    {
        answer = answer.Trim();
        if (!state.CanAnswer || string.IsNullOrEmpty(answer) || !vm.Writable || vm.Locked || vm.Busy ||
            !questionStates.TryGetValue((message.Id, question.Id), out QuestionAnswerState? current) || !ReferenceEquals(state, current))
            return;
        ChatMessage? currentMessage = vm.Messages.FirstOrDefault(m => m.Id == message.Id);
        ChatQuestion? currentQuestion = currentMessage?.Questions.FirstOrDefault(q => q.Id == question.Id);
        if (currentQuestion == null || currentQuestion.Answered) { state.Answered = currentQuestion?.Answered == true; state.Changed(); return; }
        state.InFlight = true; state.Changed();
        try
        {
            await vm.AnswerQuestionAsync(currentQuestion, answer);
            // Submitted is true only when vm.Notice equals this exact text after the call.
            state.Submitted = vm.Notice == "回复已提交，等待确认";
        }
        finally { state.InFlight = false; state.Changed(); }
    }
    /// <summary>
    /// Runs the connector script from the per-user application data folder. If the script is
    /// missing, or its text does not mention windows-client.ps1, the user is told and nothing
    /// starts.
    /// </summary>
    void Connector_Click(object sender, RoutedEventArgs e)
    {
        string path = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "BradezoAI", "Open-Client.ps1");
        if (!File.Exists(path))
        {
            MessageBox.Show(this, "此电脑尚未安装随行 AI 本机连接器。\n\n聊天客户端可直接连接已绑定的远程电脑，无需在本机安装 Codex。若要把本机作为被控电脑，请先安装本机连接器。",
                "本机连接器未安装", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            string text = File.ReadAllText(path);
            if (!text.Contains("windows-client.ps1", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "本机连接器仍是旧版，请先升级到原生窗口版本（2.0.1 或更新）。已有绑定、PIN 和草稿无需重设。",
                    "请升级本机连接器", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Starts Windows PowerShell from the system folder, with the script's folder as the
            // working directory.
            ProcessStartInfo info = new()
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(path)!
            };
            // ArgumentList quotes each entry separately, so a script path containing spaces stays
            // one argument. The process handle is disposed at once and never awaited.
            info.ArgumentList.Add("-NoProfile");
            info.ArgumentList.Add("-STA");
            info.ArgumentList.Add("-ExecutionPolicy"); info.ArgumentList.Add("Bypass");
            info.ArgumentList.Add("-WindowStyle"); info.ArgumentList.Add("Hidden");
            info.ArgumentList.Add("-File"); info.ArgumentList.Add(path);
            Process.Start(info)?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "无法启动本机连接器。请确认已安装 Windows PowerShell，且当前用户可以运行本机连接器脚本。远程聊天仍可继续使用。",
                "本机连接器启动失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    void Help_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this, "选择已绑定的电脑，解锁后打开会话或新建聊天。Enter 换行，Ctrl+Enter 发送；图片可粘贴、拖入并点击预览。\n\n齿轮按钮打开已安装的本机连接器。控制远程电脑无需在本机安装 Codex。\n\n此版本提供原生聊天。主题管理、跨会话历史检索和知识库界面将在后续版本提供。",
            "随行 AI · 使用帮助", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    /// <summary>
    /// On the first close request the close is cancelled and the window disabled while CloseAsync
    /// runs. On success `closed` is set and Close is posted again, and the early return lets that
    /// second close proceed. Close requests during the wait are cancelled without starting another
    /// CloseAsync.
    /// </summary>
    async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (closed) return;
        e.Cancel = true; if (closing) return; closing = true; IsEnabled = false;
        try
        {
            await vm.CloseAsync(); closed = true;
            // Close cannot be called from inside a Closing handler in WPF; posting it runs the
            // call after this handler returns.
            Dispatcher.BeginInvoke((Action)Close);
        }
        catch (Exception)
        {
            // On failure, all flags are reset and the window re-enabled, so the user can try
            // closing again.
            closed = false; closing = false; IsEnabled = true;
            UiNotice.Text = string.IsNullOrWhiteSpace(vm.Notice) ? "草稿保存失败，窗口已保持打开，请重试。" : vm.Notice;
        }
    }
}
