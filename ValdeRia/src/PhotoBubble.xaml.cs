using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace ValdeRia;

/// <summary>
/// A chat bubble that holds only a message id and pulls its bytes on demand from
/// the server whenever the id or the photo flag changes.
/// </summary>
public sealed partial class PhotoBubble : UserControl
{
    public static readonly DependencyProperty MessageIdProperty =
        DependencyProperty.Register(nameof(MessageId), typeof(long), typeof(PhotoBubble),
            new PropertyMetadata(0L, OnPropChanged));

    /// <summary>Whether the sender attached a photo.</summary>
    public static readonly DependencyProperty HasPhotoProperty =
        DependencyProperty.Register(nameof(HasPhoto), typeof(bool), typeof(PhotoBubble),
            new PropertyMetadata(false, OnPropChanged));

    public PhotoBubble() => InitializeComponent();

    public long MessageId
    {
        get => (long)GetValue(MessageIdProperty);
        set => SetValue(MessageIdProperty, value);
    }

    public bool HasPhoto
    {
        get => (bool)GetValue(HasPhotoProperty);
        set => SetValue(HasPhotoProperty, value);
    }

    /// <summary>
    /// A change to either property starts a fresh load.
    /// </summary>
    private static void OnPropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PhotoBubble b) _ = b.LoadAsync();
    }

    // Bumped by each load, so a load that a newer one overtook leaves the bubble alone.
    private int _load;

    private async Task LoadAsync()
    {
        var load = ++_load;
        try
        {
            // With no photo, a non-positive id or no API, the bubble collapses. The image is also
            // cleared so an earlier photo does not stay visible.
            if (!HasPhoto || MessageId <= 0 || AppState.Api is null)
            {
                Visibility = Visibility.Collapsed;
                Img.Source = null;
                return;
            }
            var bytes = await AppState.Api.GetMessagePhotoBytesAsync(MessageId);
            if (load != _load) return;
            // A null result collapses the bubble without touching the current Source.
            if (bytes is null) { Visibility = Visibility.Collapsed; return; }
            Visibility = Visibility.Visible;

            using var ms = await Ui.ToStreamAsync(bytes);
            var bmp = new BitmapImage();
            await bmp.SetSourceAsync(ms);
            if (load == _load) Img.Source = bmp;
        }
        catch
        {
            // Photo unavailable: the bubble collapses, leaving the message as plain text.
            if (load == _load) Visibility = Visibility.Collapsed;
        }
    }
}
