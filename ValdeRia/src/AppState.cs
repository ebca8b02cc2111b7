/*
 * Holds process-wide services and session state as static properties. Static initializers run in
 * the order written, so Options exists before Api is built from it, and Api before Signal.
 * OpenCacheFor opens a per-user cache and gives the same instance to Signal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CyriLix.Client;
using CyriLix.Client.Signal;

namespace ValdeRia;

public static class AppState
{
    public static RelayClientOptions Options { get; } = new()
    {
        ServerUrl = "https://relay.example"
    };

    public static RelayApiClient Api { get; } = new(Options);

    public static SignalManager Signal { get; } = new(Api, new SignalStore());

    public static RelayChatClient? Chat { get; set; }

    public static Branding? Branding { get; set; }
    /// <summary>
    /// Alias lookups ignore the case of the key.
    /// </summary>
    public static Dictionary<string, AliasView> Aliases { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static MainWindow? MainWindow { get; set; }

    public static RelayLocalCache? Cache { get; private set; }

    public static string DefaultRingtoneKey { get; set; } = "builtin:classic";

    public static void OpenCacheFor(string userId)
    {
        // For user id "abc" the path ends in CyriLix\abc.db under the local application data
        // folder.
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyriLix",
            $"{userId}.db");
        Cache = new RelayLocalCache(path);
        Signal.Cache = Cache;
    }
    public static string AppName => Branding?.AppName ?? "CyriLix";
}
