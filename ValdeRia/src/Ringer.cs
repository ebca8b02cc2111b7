using System;
using System.Threading.Tasks;
using CyriLix.Client;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace ValdeRia;

/// <summary>Ringtone playback for Windows. Looks the caller up in AppState.Aliases,
/// fetches the ringtone bytes for the resolved key and plays them through MediaPlayer with
/// looping enabled until Stop() is called.</summary>
public static class Ringer
{
    private static MediaPlayer? _player;
    // Bumped by each Stop, so a start still fetching when it is stopped plays nothing.
    private static int _ring;
    private static IDisposable? _stream;

    public static async Task StartAsync(string? callerUserId)
    {
        // Any current ring is stopped first, so at most one looping player exists.
        Stop();
        var ring = _ring;
        if (AppState.Api is null) return;
        // The default key is used when the caller id is null, has no alias, or the alias has an
        // empty ringtone key.
        var key = (callerUserId is not null && AppState.Aliases.TryGetValue(callerUserId, out var alias)
                   && !string.IsNullOrEmpty(alias.RingtoneKey))
                  ? alias.RingtoneKey
                  : AppState.DefaultRingtoneKey;
        // An empty key or "builtin:silent" means no sound at all.
        if (string.IsNullOrEmpty(key) || key == "builtin:silent") return;

        var bytes = await AppState.Api.GetRingtoneBytesAsync(key);
        if (bytes is null || bytes.Length == 0) return;

        var stream = await Ui.ToStreamAsync(bytes);
        if (ring != _ring) { stream.Dispose(); return; }
        _player = new MediaPlayer
        {
            Source = MediaSource.CreateFromStream(stream, "audio/wav"),
            IsLoopingEnabled = true,
            Volume = 1.0,
        };
        _stream = stream;
        _player.Play();
    }

    public static void Stop()
    {
        _ring++;
        if (_player is null) return;
        try
        {
            var source = _player.Source as IDisposable;
            _player.Pause();
            _player.Source = null;
            _player.Dispose();
            source?.Dispose();
            _stream?.Dispose();
        }
        catch { }
        // The player is cleared even if teardown throws, so the next StartAsync begins clean.
        _stream = null;
        _player = null;
    }
}
