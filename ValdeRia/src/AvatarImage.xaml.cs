using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;

namespace ValdeRia;

/// <summary>
/// A round avatar: the user's photo when the server has one, otherwise the first letter of
/// DisplayName on a fill whose colour follows the user id. Any change of either property reloads.
/// </summary>
public sealed partial class AvatarImage : UserControl
{
    public static readonly DependencyProperty UserIdProperty =
        DependencyProperty.Register(nameof(UserId), typeof(string), typeof(AvatarImage),
            new PropertyMetadata(null, OnPropChanged));

    public static readonly DependencyProperty DisplayNameProperty =
        DependencyProperty.Register(nameof(DisplayName), typeof(string), typeof(AvatarImage),
            new PropertyMetadata(null, OnPropChanged));

    private static readonly Color[] Palette =
    {
        Color.FromArgb(255, 0xDD, 0x79, 0x04), Color.FromArgb(255, 0x1E, 0x88, 0xE5),
        Color.FromArgb(255, 0x43, 0xA0, 0x47), Color.FromArgb(255, 0x8E, 0x24, 0xAA),
        Color.FromArgb(255, 0xE5, 0x39, 0x35), Color.FromArgb(255, 0x00, 0x89, 0x7B),
    };

    /// <summary>Counts loads, so a slow earlier load can't replace a newer one's photo.</summary>
    private int _load;

    public AvatarImage() => InitializeComponent();

    public string? UserId
    {
        get => (string?)GetValue(UserIdProperty);
        set => SetValue(UserIdProperty, value);
    }

    public string? DisplayName
    {
        get => (string?)GetValue(DisplayNameProperty);
        set => SetValue(DisplayNameProperty, value);
    }

    private static void OnPropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AvatarImage a) _ = a.LoadAsync();
    }

    private async Task LoadAsync()
    {
        var load = ++_load;
        var name = (DisplayName ?? "").Trim();
        Initial.Text = name.Length > 0 ? name[..1].ToUpperInvariant() : "?";
        Circle.Fill = new SolidColorBrush(ColorFor(UserId ?? name));
        Photo.Visibility = Visibility.Collapsed;
        PhotoBrush.ImageSource = null;

        var userId = UserId;
        if (string.IsNullOrEmpty(userId)) return;
        try
        {
            var bytes = await AppState.Api.GetAvatarBytesAsync(userId);
            if (bytes is null || load != _load) return;

            using var ms = await Ui.ToStreamAsync(bytes);
            var bmp = new BitmapImage();
            await bmp.SetSourceAsync(ms);
            if (load != _load) return;
            PhotoBrush.ImageSource = bmp;
            Photo.Visibility = Visibility.Visible;
        }
        catch { /* no photo — the letter stays */ }
    }

    // A fixed hash rather than string.GetHashCode, so a user keeps one colour across runs.
    private static Color ColorFor(string key)
    {
        uint h = 17;
        foreach (var c in key) h = h * 31 + c;
        return Palette[h % Palette.Length];
    }
}
