using CyriLix.Client;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using System;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.UI;

namespace ValdeRia;

/// <summary>Small view-formatting helpers used by the XAML views and their x:Bind function bindings,
/// and the stream that their downloaded images and sounds are read from.</summary>
public static class Ui
{
    // Solid fills: resolved once, then reused.
    private static readonly SolidColorBrush MineBubble = new(Color.FromArgb(255, 0xDD, 0x79, 0x04));
    /// <summary>
    /// Alpha 0x40 makes the other side's bubble translucent so it tints whatever theme background
    /// is behind it.
    /// </summary>
    private static readonly SolidColorBrush OthersBubble = new(Color.FromArgb(0x40, 0x80, 0x80, 0x80));
    private static readonly SolidColorBrush WhiteText = new(Colors.White);

    public static Brush Bubble(bool mine) => mine ? MineBubble : OthersBubble;

    public static Brush Foreground(bool mine)
    {
        // Others' bubbles are translucent, so their text follows the theme; own bubbles are a
        // solid fill and always get white text.
        if (!mine && Application.Current.Resources["TextFillColorPrimaryBrush"] is Brush theme) return theme;
        return WhiteText;
    }

    /// <summary>Deleted messages show a tombstone; an encrypted message with no readable body shows
    /// a lock placeholder; anything else shows its body.</summary>
    public static string? BodyOrPlaceholder(string? body, bool isDeleted, bool isEncrypted) =>
        isDeleted
            ? "This message was deleted"
            : isEncrypted && string.IsNullOrEmpty(body)
                ? "🔒 Couldn't decrypt this message yet"
                : body;

    /// <summary>Visible for your own messages that haven't been deleted.</summary>
    public static Visibility WhenMineNotDeleted(bool mine, bool isDeleted) => mine && !isDeleted ? Visibility.Visible : Visibility.Collapsed;
    public static HorizontalAlignment Align(bool mine) => mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    public static Visibility OthersOnly(bool mine) => mine ? Visibility.Collapsed : Visibility.Visible;
    public static Visibility WhenPhoto(bool hasPhoto) => hasPhoto ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Local time only for today, day and month for this year, the full date otherwise.</summary>
    public static string MessageTimestamp(DateTime sentAt)
    {
        // Assumes sentAt is UTC or unspecified; a value already marked Local passes through
        // ToLocalTime unchanged.
        var d = sentAt.ToLocalTime();
        var now = DateTime.Now;
        // Compared in local time, so a message sent at 23:30 UTC can fall on a different local
        // day.
        if (d.Date == now.Date) return d.ToString("HH:mm");
        if (d.Year == now.Year) return d.ToString("d MMM, HH:mm");
        return d.ToString("d MMM yyyy, HH:mm");
    }

    /// <summary>Italic for a deleted or un-decryptable message; normal otherwise.</summary>
    public static Windows.UI.Text.FontStyle TombstoneFontStyle(bool isDeleted, bool isEncrypted, string? body) =>
        isDeleted || (isEncrypted && string.IsNullOrEmpty(body))
            ? Windows.UI.Text.FontStyle.Italic
            : Windows.UI.Text.FontStyle.Normal;

    /// <summary>Visible when the message has been edited.</summary>
    public static Visibility WhenEdited(DateTime? editedAtUtc) => editedAtUtc.HasValue ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The bytes in an in-memory random-access stream, the WinRT stream that
    /// BitmapImage.SetSourceAsync and MediaSource.CreateFromStream read. The caller disposes it.</summary>
    public static async Task<InMemoryRandomAccessStream> ToStreamAsync(byte[] bytes)
    {
        var ms = new InMemoryRandomAccessStream();
        // The writer is disposed before seeking back to 0, so reading starts at the first byte.
        using (var writer = new DataWriter(ms.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(bytes);
            await writer.StoreAsync();
        }
        ms.Seek(0);
        return ms;
    }
}
