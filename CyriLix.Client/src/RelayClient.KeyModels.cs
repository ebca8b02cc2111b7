namespace CyriLix.Client;

/// <summary>
/// Response shape for the key-count endpoint.
/// </summary>
public sealed record KeyCountResponse(int Count);
