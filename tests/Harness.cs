/*
 * Test helpers: the relay stand-in from stubs/ hosted on a free 127.0.0.1 port, and the desktop
 * app's parts joined as App.xaml.cs joins them (CredentialStore, RelayClient, DraftStore,
 * MainViewModel over one data folder), with the view model run on one thread like a dispatcher.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Bradezo.Core;
using Bradezo.Windows;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Bradezo.Tests;

/// <summary>Runs posted callbacks one at a time on its own thread.</summary>
sealed class UiThread : SynchronizationContext
{
    /// <summary>
    /// Callbacks and their state wait here in post order until the worker thread takes them.
    /// </summary>
    readonly BlockingCollection<(SendOrPostCallback, object?)> queue = new();

    public UiThread()
    {
        // The thread installs this context as its own, so awaits inside a callback post their
        // continuations back into the same queue. The consuming loop is never completed, so the
        // thread runs for the process's life; being a background thread, it doesn't keep the
        // process alive.
        new Thread(() => { SetSynchronizationContext(this); foreach (var (callback, state) in queue.GetConsumingEnumerable()) callback(state); }) { IsBackground = true }.Start();
    }

    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

    public Task<T> Run<T>(Func<Task<T>> work)
    {
        // Continuations run asynchronously so a test awaiting the task does not resume inline on
        // the UI thread.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // An exception from work is stored in the task rather than thrown on the worker thread, so
        // it reaches the awaiting test.
        Post(async _ => { try { done.SetResult(await work()); } catch (Exception ex) { done.SetException(ex); } }, null);
        return done.Task;
    }
}

sealed class RelayHost : IAsyncDisposable
{
    readonly WebApplication app;
    public Uri Address { get; }
    public RelayStub.Relay Stub => app.Services.GetRequiredService<RelayStub.Relay>();

    /// <summary>
    /// After start, app.Urls holds the address actually bound. The trailing slash keeps relative
    /// request paths under it.
    /// </summary>
    RelayHost(WebApplication app) { this.app = app; Address = new Uri(app.Urls.First() + "/"); }

    public static async Task<RelayHost> StartAsync(params string[] settings)
    {
        // Port 0 lets the system choose a free port. Caller settings are appended after the
        // defaults.
        var app = RelayStub.Relay.Build(["--urls", "http://127.0.0.1:0", "--ReplyDelayMs", "50", .. settings]);
        await app.StartAsync();
        return new RelayHost(app);
    }

    public async Task<App> OpenAsync(string? dataDir = null, TimeProvider? clock = null)
    {
        var ui = new UiThread();
        // Each call gets a fresh temp folder unless one is passed; reusing a folder reopens the
        // state saved there.
        dataDir ??= Directory.CreateTempSubdirectory("bradezo-test-").FullName;
        var app = await ui.Run(async () =>
        {
            // Built inside Run, so SynchronizationContext.Current below is this UiThread, and the
            // view model captures it.
            var relay = new RelayClient(Address, new CredentialStore(dataDir), true);
            var model = new MainViewModel(relay, new DraftStore(dataDir), dataDir, SynchronizationContext.Current, clock);
            await model.InitializeAsync();
            return new App(ui, relay, model, dataDir);
        });
        return app;
    }

    public async ValueTask DisposeAsync() => await app.DisposeAsync();
}

sealed record App(UiThread Ui, RelayClient Relay, MainViewModel Vm, string DataDir)
{
    public readonly ConcurrentQueue<JsonObject> Packets = new();

    /// <summary>
    /// Every view model read and write goes through the UI thread, as in the desktop app.
    /// </summary>
    public Task Do(Func<MainViewModel, Task> action) => Ui.Run(async () => { await action(Vm); return true; });
    public Task Do(Action<MainViewModel> action) => Ui.Run(() => { action(Vm); return Task.FromResult(true); });
    public Task<T> Get<T>(Func<MainViewModel, T> read) => Ui.Run(() => Task.FromResult(read(Vm)));

    public async Task Until(Func<MainViewModel, bool> condition, int seconds = 10)
    {
        // Polls the condition on the UI thread every 20 ms. Past the deadline it fails and
        // includes the current notice text.
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !await Get(condition); await Task.Delay(20))
            if (DateTime.UtcNow > deadline) throw new TimeoutException("still waiting; notice: " + await Get(vm => vm.Notice));
    }

    public async Task SignInAsync(string password = "alice-password")
    {
        await Do(vm => { vm.LoginName = "alice"; vm.LoginPassword = password; });
        await Do(vm => vm.LoginAsync());
        await Until(vm => vm.Connected && vm.SelectedDevice?.Id == "pc-work");
    }

    public async Task UnlockAsync()
    {
        await Do(vm => vm.UnlockAsync("2468"));
        await Until(vm => vm.Ready && vm.Conversations.Count > 0);
    }

    /// <summary>Signs in, unlocks the online device and opens one conversation live.</summary>
    public async Task OpenConversationAsync(string id = "c-login")
    {
        await SignInAsync();
        await UnlockAsync();
        await Do(vm => vm.SelectConversationAsync(vm.Conversations.First(x => x.Id == id)));
        // Waits until the chosen conversation is selected, has a non-empty sync revision and is
        // not showing a cached snapshot.
        await Until(vm => vm.SelectedConversation?.Id == id && vm.SyncRevision != "" && !vm.CachedSnapshot);
    }

    public async Task SendAsync(string text)
    {
        await Do(vm => vm.Draft = text);
        await Do(vm => vm.SendAsync());
    }

    public App WithPackets()
    {
        // Each call adds another handler, so calling it twice enqueues every packet twice.
        Relay.Received += Packets.Enqueue;
        return this;
    }

    public Task CloseAsync() => Do(vm => vm.CloseAsync());
}
