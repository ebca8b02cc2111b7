namespace CyriLix.Client;

/// <summary>Another device of this account registered its keys.</summary>
public sealed record DeviceAdded(string DeviceId, string DescribedDevice);

/// <summary>The hub would not store a message; Error says why.</summary>
public sealed record SendRefused(string Error);

/// <summary>A device that could not decrypt a conversation asks the other members to re-key it.</summary>
public sealed record RekeyRequested(long ConversationId, string FromUserId, string FromDeviceId);

/// <summary>A member is ringing a conversation.</summary>
public sealed record IncomingCall(
    long ConversationId,
    string FromUserId,
    string FromName,
    bool Video,
    string Kind,
    string Title);

/// <summary>A callee declined the ring.</summary>
public sealed record CallDeclined(string? ByName);

/// <summary>The caller stopped ringing a conversation.</summary>
public sealed record CallCancelled(long ConversationId);
