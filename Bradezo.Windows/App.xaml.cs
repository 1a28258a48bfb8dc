/*
 * Runs one instance per Windows user and starts the chat window. A named mutex keyed on the user's
 * identity detects an earlier instance. A second launch brings that instance's window to the front
 * and shuts down. Otherwise it builds the stores, relay client and view model over one data
 * folder, shows the window and initializes the model. OnExit releases the mutex.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using Bradezo.Core;

namespace Bradezo.Windows;

public partial class App : Application
{
    /// <summary>
    /// Set only in the instance that created the mutex, so OnExit releases a mutex this process
    /// owns.
    /// </summary>
    private Mutex? instance;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(nint window, int command);

    protected override async void OnStartup(StartupEventArgs e)
    {
        System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        base.OnStartup(e);
        // Hashing gives a fixed 64-character hex suffix whatever text the domain and user names
        // contain.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserDomainName + "|" + Environment.UserName)));
        // The Local\ prefix limits the name to the current session, and createdNew is false if
        // another process already holds it.
        instance = new Mutex(true, @"Local\BradezoAI.NativeChat." + hash, out var createdNew);
        if (!createdNew)
        {
            instance.Dispose();
            instance = null;
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName))
            {
                try
                {
                    // The catch covers processes that exit while being checked.
                    if (process.Id != Environment.ProcessId && process.SessionId == System.Diagnostics.Process.GetCurrentProcess().SessionId && process.MainWindowHandle != nint.Zero)
                    {
                        // Command 9 restores a minimized window before it is focused.
                        ShowWindowAsync(process.MainWindowHandle, 9);
                        SetForegroundWindow(process.MainWindowHandle);
                        break;
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }

            Shutdown();
            return;
        }

        try
        {
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BradezoAIChatData");
            var credentials = new CredentialStore(dataDir);
            // BRADEZO_RELAY_URL points the app at another relay, such as a stand-in on this machine.
            var relayAddress = new Uri(Environment.GetEnvironmentVariable("BRADEZO_RELAY_URL") is { Length: > 0 } configured ? configured : "https://chat-relay.example");
            var relay = new RelayClient(relayAddress, credentials, relayAddress.IsLoopback);
            var model = new MainViewModel(relay, new DraftStore(dataDir), dataDir, new System.Windows.Threading.DispatcherSynchronizationContext(Dispatcher), null);
            var window = new MainWindow(model);
            MainWindow = window;
            window.Show();
            // Awaited inside the try, so a failed initialization also shows the error and exits
            // with code 1.
            await model.InitializeAsync();
        }
        catch
        {
            System.Windows.MessageBox.Show("客户端未能启动，现有账号和草稿文件已保留。请重新安装完整客户端。", "随行 AI", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (instance is not null)
        {
            instance.ReleaseMutex();
            instance.Dispose();
            instance = null;
        }

        base.OnExit(e);
    }
}
