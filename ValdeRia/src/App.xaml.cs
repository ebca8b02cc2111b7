/*
 * Manages per-user autostart through the Windows Run registry key and keeps only one instance
 * running. A second launch finds the named mutex already owned, signals a named auto-reset event
 * and exits. The first instance keeps a background thread waiting on that event and passes each
 * signal to the UI dispatcher to restore the main window from the tray. A launch carrying the
 * minimized flag, which Enable writes into the Run entry, hides the window to the tray right after
 * it is activated.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System;
using System.Linq;
using System.Threading;
using CyriLix.Client;
using CyriLix.Client.Signal;
using System.Diagnostics;
using System.Net.Http;
using Microsoft.Win32;
namespace ValdeRia;

public static class AutoStartManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "CyriLix";
    public const string MinimizedArg = "--minimized";

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            // A missing key, a missing value or a value of any non-string type all count as
            // disabled.
            return key?.GetValue(ValueName) is string;
        }
    }

    public static void Enable()
    {
        // Creates the Run key when it can't be opened for writing; if both calls yield null, the
        // method does nothing.
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (key is null)
            return;

        var exePath = Environment.ProcessPath ?? GetExePathFallback();
        if (string.IsNullOrEmpty(exePath))
            return;

        // The path is quoted so spaces survive, giving e.g. "C:\Program Files\App\app.exe"
        // --minimized.
        key.SetValue(ValueName, $"\"{exePath}\" {MinimizedArg}");
    }

    public static void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        try
        {
            // A missing key or value is tolerated, and any exception from the delete is swallowed.
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// True when the process was started with <see cref="MinimizedArg"/>, the flag that Enable writes
    /// into the Run key. The match ignores case and checks every argument, including the executable
    /// path.
    /// </summary>
    public static bool IsStartupLaunch() =>
        Environment.GetCommandLineArgs().Any(a => string.Equals(a, MinimizedArg, StringComparison.OrdinalIgnoreCase));

    public static void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            Enable();
            return;
        }
        Disable();
    }

    private static string? GetExePathFallback()
    {
        try
        {
            // Used only when Environment.ProcessPath is null; any failure reading the main module
            // returns null, which makes Enable skip writing.
            return System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        }
        catch
        {
            return null;
        }
    }
}

public partial class App : Application
{
    private Window? _window;

    private static Mutex? _singleInstanceMutex;

    private const string ShowWindowEventName = "CyriLix.Windows.ShowWindow";

    private static EventWaitHandle? _showWindowEvent;

    public static bool StartMinimized { get; private set; }

    public App()
    {
        this.InitializeComponent();

        // Asks for initial ownership of the named mutex; isOwned is false when another process
        // already holds it. The static field keeps the mutex referenced for the life of the
        // process.
        _singleInstanceMutex = new Mutex(true, "CyriLix.Windows.SingleInstance", out bool isOwned);

        if (!isOwned)
        {
            // Wakes the running instance's listener; if the event doesn't exist yet, no signal is
            // sent and this process exits anyway.
            if (EventWaitHandle.TryOpenExisting(ShowWindowEventName, out var existing))
            {
                existing.Set();
                existing.Dispose();
            }
            Environment.Exit(0);
            return;
        }

        // With AutoReset, each Set releases one WaitOne, so every extra launch produces one show
        // request.
        _showWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowWindowEventName);

        StartMinimized = AutoStartManager.IsStartupLaunch();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var main = new MainWindow();
        _window = main;

        var dispatcher = main.DispatcherQueue;
        if (_showWindowEvent is not null && dispatcher is not null)
        {
            // A background thread, so the endless wait never keeps the process alive at exit;
            // ShowFromTray runs on the UI thread through the dispatcher.
            var listener = new Thread(() =>
            {
                while (_showWindowEvent.WaitOne())
                {
                    dispatcher.TryEnqueue(() => main.ShowFromTray());
                }
            })
            { IsBackground = true, Name = "CyriLix.ShowWindowListener" };
            listener.Start();
        }

        // The window is activated first, then sent to the tray when the launch was a startup
        // launch.
        _window.Activate();
        if (StartMinimized)
            main.HideToTrayOnStartup();
    }
}
