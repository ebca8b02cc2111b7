namespace CyriLix.Client;

/// <summary>Available ringtones plus which one the user has set as default.</summary>
public sealed record RingtoneList(
    IReadOnlyList<RingtoneInfo> Ringtones,
    string DefaultKey);
