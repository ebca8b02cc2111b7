using System;
using System.IO;
using CyriLix.Client;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ValdeRia;

/// <summary>
/// Owns the single real app window. All navigation goes through the Frame
/// so child pages (Login, Shell, …) can be swapped without creating
/// additional top-level windows.
/// </summary>
public sealed partial class MainWindow : Window
{
    private bool _exiting;

    public MainWindow()
    {
        // The commands are assigned before InitializeComponent so the tray icon's x:Bind finds them
        // already set.
        ShowWindowCommand = new RelayCommand(ShowFromTray);
        QuitCommand = new RelayCommand(Quit);
        InitializeComponent();

        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        // Runtime taskbar/titlebar icon from the shared asset (WinExe has no icon resource of its own).
        var ico = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
        AppWindow.SetIcon(ico);

        // Global so server-triggered call signals can wake the app from anywhere.
        AppState.MainWindow = this;

        AppWindow.Closing += OnClosing;

        // Register auto-start on first-ever run, then mark it as seen.
        if (!AutoStartManager.IsEnabled && !TokenStore.HasSeenFirstRun)
            AutoStartManager.Enable();
        TokenStore.MarkFirstRunSeen();

        // Refresh tokens persist to disk so a restart doesn't log the user out.
        AppState.Api.TokensRefreshed += OnTokensRefreshed;
        AppState.Api.SessionExpired += OnSessionExpired;

        // The API token is set before the chat client and the per-user cache are created, and
        // before the shell is shown. The shell then starts already signed in.
        if (TokenStore.Load() is { } saved)
        {
            AppState.Api.SetToken(saved.Token, saved.UserId, saved.RefreshToken);
            // These are kept so each token refresh rewrites the saved record with the same profile
            // fields.
            _savedDisplayName = saved.DisplayName;
            _savedEmail = saved.Email;
            _ = ResumeSessionAsync(saved.UserId);
        }
        else
        {
            RootFrame.Navigate(typeof(LoginPage));
        }
    }

    private string? _savedDisplayName;
    private string? _savedEmail;

    /// <summary>The hub client keeps its token for life, so one REST call first renews a saved
    /// token that has run out. A refused renewal raises SessionExpired, which shows LoginPage.</summary>
    private async Task ResumeSessionAsync(string userId)
    {
        try { await AppState.Api.GetMeAsync(); } catch { /* offline: the shell still opens */ }
        if (!AppState.Api.IsAuthenticated) return;
        AppState.Chat = new RelayChatClient(AppState.Options, AppState.Api.Token!);
        _ = AppState.Chat.StartAsync();
        AppState.OpenCacheFor(userId);
        RootFrame.Navigate(typeof(ShellPage));
    }

    private void OnTokensRefreshed(string token, string refreshToken)
    {
        var uid = AppState.Api.UserId;
        // If there is no user id, nothing is saved, so no token is ever stored without its owner.
        if (string.IsNullOrEmpty(uid)) return;
        TokenStore.Save(token, uid, _savedDisplayName, _savedEmail, refreshToken);
    }

    private void OnSessionExpired()
    {
        // SessionExpired may be raised off the UI thread. Clearing state and navigating are
        // marshalled to the window's dispatcher.
        DispatcherQueue.TryEnqueue(async () =>
        {
            TokenStore.Clear();
            if (AppState.Chat is { } chat) await chat.DisposeAsync();
            AppState.Chat = null;
            RootFrame.Navigate(typeof(LoginPage));
        });
    }

    /// <summary>User-initiated sign-out. Best-effort server revoke, then drop
    /// local state and bounce back to the login page.</summary>
    public async void SignOut()
    {
        // Any server failure is ignored. Local tokens and chat are always dropped afterwards.
        try { await AppState.Api.SignOutAsync(); } catch { /* offline / already revoked */ }
        TokenStore.Clear();
        if (AppState.Chat is { } chat) await chat.DisposeAsync();
        AppState.Chat = null;
        RootFrame.Navigate(typeof(LoginPage));
    }

    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // Only the Quit path sets this flag, and only then is the close allowed through.
        if (_exiting) return;
        // X button → hide to tray instead of quitting.
        args.Cancel = true;
        // The close is cancelled and the window is hidden, so the process and its chat connection
        // keep running.
        H.NotifyIcon.WindowExtensions.Hide(this);
    }

    /// <summary>Bound from XAML (<c>LeftClickCommand="{x:Bind ShowWindowCommand}"</c>)
    /// so a single left-click on the tray icon re-shows the window.</summary>
    public System.Windows.Input.ICommand ShowWindowCommand { get; }

    /// <summary>Bound from the tray menu's Quit item. The menu runs an item's Command, not its Click.</summary>
    public System.Windows.Input.ICommand QuitCommand { get; }

    public void ShowFromTray()
    {
        H.NotifyIcon.WindowExtensions.Show(this);
        Activate();
    }

    /// <summary>Called from App.OnLaunched when the process was started by the
    /// Run key — keeps the login screen out of the user's face on logon.</summary>
    public void HideToTrayOnStartup() =>
        H.NotifyIcon.WindowExtensions.Hide(this);

    private void Quit()
    {
        // The flag must be set before Close. Otherwise OnClosing would cancel the close and hide
        // the window again.
        _exiting = true;
        TrayIcon.Dispose();
        Close();
    }

    private sealed class RelayCommand : System.Windows.Input.ICommand
    {
        private readonly Action _run;
        public RelayCommand(Action run) { _run = run; }
        /// <summary>
        /// CanExecute is always true, so the event never needs to be raised.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => _run();
    }
}
