/*
 * Wraps one SignalR hub connection for the relay's messaging hub. Incoming hub messages are turned
 * into .NET events, and outgoing calls are sent as hub method invocations. The constructor builds
 * the connection and registers every handler. StartAsync must finish before any of the
 * Invoke-based methods are used. State shows the connection's progress, including automatic
 * reconnects. Disposing the client disposes the connection.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace CyriLix.Client;

/// <summary>SignalR client wrapping the relay's messages hub.</summary>
public sealed class RelayChatClient : IAsyncDisposable
{
    /// <summary>
    /// Built once in the constructor and never replaced, so every event and call in this class goes
    /// through the same connection.
    /// </summary>
    private readonly HubConnection _conn;

    public event Action<IncomingChatMessage>? Message;
    public event Action<IncomingEncryptedChatMessage>? EncryptedMessage;
    public event Action<DeviceAdded>? DeviceAdded;
    public event Action<SendRefused>? SendRefused;
    public event Action<RekeyRequested>? RekeyRequested;
    public event Action<IncomingCall>? IncomingCall;
    public event Action<CallDeclined>? CallDeclined;
    public event Action<CallCancelled>? CallCancelled;
    public event Action<MessageEdited>? MessageEdited;
    public event Action<MessageDeleted>? MessageDeleted;
    public event Action<PresenceInfo>? Presence;
    public event Action<object>? Read;
    public event Action<object>? RecordingStarted;
    public event Action<object>? RecordingStopped;

    public RelayChatClient(RelayClientOptions options, string token)
    {
        // The token is captured when the client is constructed. The provider returns that same
        // string on the first connect and on every automatic reconnect. To use a refreshed token,
        // build a new RelayChatClient.
        _conn = new HubConnectionBuilder()
            .WithUrl(options.HubUrl, o => { o.AccessTokenProvider = () => Task.FromResult<string?>(token); })
            .WithAutomaticReconnect()
            .Build();

        // Each handler forwards its payload to the matching event. If nothing is subscribed, the
        // `?.` drops the message silently. The string names must match the server's hub method
        // names exactly, or the payloads are never delivered.
        _conn.On<IncomingChatMessage>("message", m => Message?.Invoke(m));
        _conn.On<IncomingEncryptedChatMessage>("encryptedMessage", m => EncryptedMessage?.Invoke(m));
        _conn.On<DeviceAdded>("deviceAdded", d => DeviceAdded?.Invoke(d));
        _conn.On<SendRefused>("sendRefused", r => SendRefused?.Invoke(r));
        _conn.On<RekeyRequested>("rekeyRequested", c => RekeyRequested?.Invoke(c));
        _conn.On<IncomingCall>("incomingCall", c => IncomingCall?.Invoke(c));
        _conn.On<CallDeclined>("callDeclined", c => CallDeclined?.Invoke(c));
        _conn.On<CallCancelled>("callCancelled", c => CallCancelled?.Invoke(c));
        _conn.On<MessageEdited>("messageEdited", e => MessageEdited?.Invoke(e));
        _conn.On<MessageDeleted>("messageDeleted", d => MessageDeleted?.Invoke(d));
        _conn.On<PresenceInfo>("presence", p => Presence?.Invoke(p));
        // These three are received as plain object, so subscribers get the raw deserialized
        // payload rather than a typed record.
        _conn.On<object>("read", r => Read?.Invoke(r));
        _conn.On<object>("recordingStarted", r => RecordingStarted?.Invoke(r));
        _conn.On<object>("recordingStopped", r => RecordingStopped?.Invoke(r));
    }

    public HubConnectionState State => _conn.State;
    public Task StartAsync(CancellationToken ct = default) => _conn.StartAsync(ct);
    /// <summary>
    /// InvokeAsync waits for the server's hub method to complete. It faults if that method throws
    /// or if the connection is not currently connected.
    /// </summary>
    public Task SendMessageAsync(long conversationId, string body)
        => _conn.InvokeAsync("SendMessage", conversationId, body);
    public Task JoinConversationAsync(long conversationId)
        => _conn.InvokeAsync("JoinConversation", conversationId);
    public Task MarkReadAsync(long conversationId)
        => _conn.InvokeAsync("MarkRead", conversationId);
    public Task RingConversationAsync(long conversationId, bool video = false)
        => _conn.InvokeAsync("RingConversation", conversationId, video);
    public Task DeclineCallAsync(long conversationId)
        => _conn.InvokeAsync("DeclineCall", conversationId);
    public Task CancelCallAsync(long conversationId)
        => _conn.InvokeAsync("CancelCall", conversationId);
    public Task EditMessageAsync(long messageId, string body)
        => _conn.InvokeAsync("EditMessage", messageId, body);
    public Task RequestRekeyAsync(long conversationId, string fromDeviceId)
        => _conn.InvokeAsync("RequestRekey", conversationId, fromDeviceId);
    public Task DeleteMessageAsync(long messageId)
        => _conn.InvokeAsync("DeleteMessage", messageId);

    /// <summary>
    /// Stops the connection and releases it. Events from the hub are no longer raised after this.
    /// </summary>
    public ValueTask DisposeAsync() => _conn.DisposeAsync();
}
