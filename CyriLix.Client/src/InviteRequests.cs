namespace CyriLix.Client;

/// <summary>Body of POST invites/link.</summary>
public sealed record CreateInviteLinkRequest(string? Note);

/// <summary>Body of POST invites/email.</summary>
public sealed record SendInviteEmailRequest(string ToEmail, string? Note);
