using System;
using CyriLix.Client;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System.Linq;

namespace ValdeRia;

/// <summary>
/// Shown after sign-up when the email address still needs confirming. Entering the code from the
/// confirmation email finishes the confirmation from the app.
/// </summary>
public sealed partial class VerifyEmailPage : Page
{
    private string? _email;

    public VerifyEmailPage()
    {
        this.InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The parameter may be missing or not a string; the text below then omits the address.
        _email = e.Parameter as string;
        SentToText.Text = string.IsNullOrWhiteSpace(_email)
            ? "We've sent you a 6-digit code. Enter it below to finish setting up your account."
            : $"We've sent a 6-digit code to {_email}. Enter it below to finish setting up your account.";
    }

    private async void OnConfirm(object sender, RoutedEventArgs e)
    {
        // Accept paste with spaces or dashes; only the digits are kept.
        var code = new string((CodeBox.Text ?? "").Where(char.IsDigit).ToArray());
        // Checked after stripping non-digits, so "123-456" passes and "12345a" fails.
        if (code.Length != 6)
        {
            ErrorText.Text = "Enter the 6-digit code from your email.";
            return;
        }

        SetBusy(true);
        try
        {
            // Confirms against the session saved at sign-up; no email or token is passed here.
            var error = await AppState.Api.ConfirmEmailAsync(code);
            if (error is not null)
            {
                ErrorText.Text = error;
                // A rejected code is cleared so the next attempt starts empty.
                CodeBox.Text = "";
                return;
            }

            // Confirmed; carry on into the app with the existing session, with the chat client
            // started and the cache opened as SignUpPage does.
            AppState.Chat = new RelayChatClient(AppState.Options, AppState.Api.Token!);
            await AppState.Chat.StartAsync();
            AppState.OpenCacheFor(AppState.Api.UserId!);
            Frame.Navigate(typeof(ShellPage));
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Couldn't reach server: " + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnResend(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            var error = await AppState.Api.ResendEmailCodeAsync();
            if (error is not null) { ErrorText.Text = error; return; }
            NoticeText.Text = "A new code is on its way.";
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Couldn't reach server: " + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Null-conditional: if no main window is registered, the click does nothing.
    /// </summary>
    private void OnSignOut(object sender, RoutedEventArgs e) => AppState.MainWindow?.SignOut();

    private void SetBusy(bool busy)
    {
        Busy.IsActive = busy;
        ConfirmButton.IsEnabled = !busy;
        ResendButton.IsEnabled = !busy;
        SignOutButton.IsEnabled = !busy;
        // Both messages are cleared when work starts so a stale notice never sits beside a new
        // error.
        if (busy) { ErrorText.Text = ""; NoticeText.Text = ""; }
    }
}
