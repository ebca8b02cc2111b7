using System;
using Microsoft.UI.Xaml;

namespace ValdeRia;

/// <summary>
/// One call. The call service behind serverUrl is a host outside this repository: the window joins
/// it by opening serverUrl with the call token and the video flag as query values.
/// </summary>
public sealed partial class CallWindow : Window
{
    public CallWindow(string serverUrl, string token, string title, long conversationId, bool video)
    {
        InitializeComponent();
        Title = title;
        ConversationId = conversationId;
        var separator = serverUrl.Contains('?') ? "&" : "?";
        CallView.Source = new Uri($"{serverUrl}{separator}token={Uri.EscapeDataString(token)}&video={(video ? "true" : "false")}");
    }

    public long ConversationId { get; }

    private void HangUp_Click(object sender, RoutedEventArgs e) => Close();
}
