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

            TokenStore.Save(result.Token, result.UserId, result.DisplayName, result.Email, result.RefreshToken);
            if (!result.AddressConfirmed)
            {
                // The session is saved; the verify screen finishes the confirmation.
                Frame.Navigate(typeof(VerifyEmailPage), result.Email ?? email);
                return;
            }

            AppState.Chat = new RelayChatClient(AppState.Options, result.Token);
            await AppState.Chat.StartAsync();
            AppState.OpenCacheFor(result.UserId);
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

    private void OnSignUp(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(SignUpPage));

    private void SetBusy(bool busy)
    {
        Busy.IsActive = busy;
        SignInButton.IsEnabled = !busy;
        SignUpButton.IsEnabled = !busy;
        if (busy) ErrorText.Text = "";
    }
}
