/*
 * Validates the sign-up form, registers through AppState.Api and, on success, passes the result
 * and email to LoginPage.OpenSessionAsync. SetBusy brackets the request, and failures are shown in
 * ErrorText.
 */
using System;
using CyriLix.Client;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ValdeRia;

public sealed partial class SignUpPage : Page
{
    public SignUpPage()
    {
        this.InitializeComponent();
    }

    private async void OnCreate(object sender, RoutedEventArgs e)
    {
        var displayName = (DisplayNameBox.Text ?? "").Trim();
        var email = (EmailBox.Text ?? "").Trim();
        var password = PasswordBox.Password ?? "";

        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            ErrorText.Text = "Enter your email and password.";
            return;
        }
        // The password is not trimmed, so spaces count: "  abc def" is 9 characters and passes.
        if (password.Length < 8)
        {
            ErrorText.Text = "Password needs at least 8 characters.";
            return;
        }

        SetBusy(true);
        try
        {
            // An empty display name is sent as null; a null result means registration failed.
            var (result, error) = await AppState.Api.RegisterAsync(
                email, password, string.IsNullOrEmpty(displayName) ? null : displayName);
            if (result is null)
            {
                ErrorText.Text = error ?? "Couldn't create the account.";
                return;
            }

            await LoginPage.OpenSessionAsync(Frame, result, email);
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

    private void OnBackToLogin(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(LoginPage));

    private void SetBusy(bool busy)
    {
        Busy.IsActive = busy;
        CreateButton.IsEnabled = !busy;
        BackToLoginButton.IsEnabled = !busy;
        // Errors clear only when going busy, so a message set during the request stays visible
        // after finally.
        if (busy) ErrorText.Text = "";
    }
}
