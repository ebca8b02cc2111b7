using System;
using CyriLix.Client;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ValdeRia;

/// <summary>
/// Shown when no session is saved, after sign-out and when the session expires.
/// </summary>
public sealed partial class LoginPage : Page
{
    public LoginPage()
    {
        this.InitializeComponent();
    }

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        var email = (EmailBox.Text ?? "").Trim();
        var password = PasswordBox.Password ?? "";

        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            ErrorText.Text = "Enter your email and password.";
            return;
        }

        SetBusy(true);
        try
        {
            var (result, error) = await AppState.Api.LoginAsync(email, password);
            if (result is null)
            {
                ErrorText.Text = error ?? "Wrong email or password.";
                return;
            }

            await OpenSessionAsync(Frame, result, email);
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

    /// <summary>The way into the app after a sign-in or a sign-up (SignUpPage calls it too).</summary>
    internal static async Task OpenSessionAsync(Frame frame, LoginResult result, string email)
    {
        // Saved before the confirmation check so an unconfirmed user still has a session on
        // the verify screen.
        TokenStore.Save(result.Token, result.UserId, result.DisplayName, result.Email, result.RefreshToken);
        if (!result.AddressConfirmed)
        {
            // the session is saved; park them on the verify screen until they enter the code
            frame.Navigate(typeof(VerifyEmailPage), result.Email ?? email);
            return;
        }

        // The chat client and cache are set up only for confirmed addresses; the verify path
        // skips them.
        AppState.Chat = new RelayChatClient(AppState.Options, result.Token);
        await AppState.Chat.StartAsync();
        AppState.OpenCacheFor(result.UserId);
        frame.Navigate(typeof(ShellPage));
    }

    private void OnSignUp(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(SignUpPage));

    private void SetBusy(bool busy)
    {
        Busy.IsActive = busy;
        SignInButton.IsEnabled = !busy;
        SignUpButton.IsEnabled = !busy;
        if (busy) ErrorText.Text = "";
    }
}
