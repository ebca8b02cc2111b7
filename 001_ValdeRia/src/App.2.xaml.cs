using CyriLix.Client;
using Microsoft.UI.Xaml;

namespace ValdeRia;

/// <summary>Application entry point — powered by Windows App SDK / WinUI 3.</summary>
public partial class App : Microsoft.UI.Xaml.Application
{
    private Window? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        // Avoid spawning a second window when the user-triggered relaunch path
        // (Environment.Exit + Process.Start) overlaps with the previous process
        // still tearing down — otherwise both windows briefly appear.
        using var probe = new Mutex(true, @"Local\CyriLix.Singleton." + Environment.UserName, out var owner);
        // Only the process that creates the per-user mutex continues. A second launch returns
        // without creating any window.
        if (!owner) return;

        _window = new MainWindow();
        // A logon launch still activates the window first, so it and the tray icon exist before it
        // is hidden to the tray.
        if (AutoStartManager.IsStartupLaunch())
        {
            _window.Activate();
            ((MainWindow)_window).HideToTrayOnStartup();
        }
        else
        {
            _window.Activate();
        }
    }
}
