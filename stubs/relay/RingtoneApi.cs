// Part of the relay stand-in (see Program.cs): ringtones. The built-in sounds are generated tones,
// placeholders for the real ones.
using CyriLix.Client;

namespace RelayStub;

public static class RingtoneApi
{
    private sealed record DefaultBody(string? Key);

    private static readonly RingtoneInfo[] BuiltIns =
    [
        new("builtin:classic", "Classic", "/sounds/classic.wav", true, false),
        new("builtin:chime", "Chime", "/sounds/chime.wav", true, false),
        new("builtin:silent", "Silent", "/sounds/silent.wav", true, true),
    ];

    private static readonly Dictionary<string, byte[]> Sounds = new()
    {
        ["classic.wav"] = Tone(440), ["chime.wav"] = Tone(880),
    };

    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<RelayState>();

        app.MapGet("/api/ringtones", (HttpContext ctx) =>
        {
            lock (state.Sync) return Results.Json(new RingtoneList(BuiltIns, state.Accounts[ctx.Me()].DefaultRingtone));
        });

        app.MapPut("/api/ringtones/default", (HttpContext ctx, DefaultBody b) =>
        {
            if (!BuiltIns.Any(r => r.Key == b.Key)) return RelayServer.Error(400, "That ringtone isn't in your list.");
            lock (state.Sync) state.Accounts[ctx.Me()].DefaultRingtone = b.Key!;
            return Results.NoContent();
        });

        app.MapGet("/sounds/{file}", (string file) =>
            Sounds.TryGetValue(file, out var wav) ? Results.Bytes(wav, "audio/wav") : Results.NotFound());

        // No client call uploads a ringtone, so there is never one to serve.
        app.MapGet("/media/ringtone/{id}", () => Results.NotFound());
    }

    /// <summary>Half a second of a sine tone: 8 kHz, 16-bit mono PCM in a RIFF/WAVE file.</summary>
    private static byte[] Tone(double hertz)
    {
        const int rate = 8000, samples = rate / 2;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2);
        w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples * 2);
        for (var i = 0; i < samples; i++) w.Write((short)(Math.Sin(2 * Math.PI * hertz * i / rate) * 8000));
        w.Flush();
        return ms.ToArray();
    }
}
