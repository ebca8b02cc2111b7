/*
 * Backs a settings page that fills its profile boxes and ringtone list from the server when shown,
 * and lets the user edit profile fields, stage a photo, preview and choose a default ringtone,
 * toggle launch at start-up and delete the account. Profile, photo and ringtone edits stay on the
 * page until Save, which sends the profile, then any staged photo, then a changed ringtone, and
 * reports one combined result. The handlers share the staged photo stream, the ringtone key read
 * at load, and the preview player with its run counter. StopPreview runs before each new preview
 * and when leaving the page, so at most one preview player is kept.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using CyriLix.Client;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace ValdeRia;

public sealed partial class SettingsPage : Page
{
    private RingtoneList? _list;
    /// <summary>
    /// The ringtone key the server is taken to hold as default; Save sends the selection only when
    /// it differs from this, and updates it after a successful send.
    /// </summary>
    private string? _initialKey;
    private MediaPlayer? _preview;
    // Bumped by each StopPreview, so a Play still fetching when it is stopped or clicked again
    // plays nothing.
    private int _previewRun;
    /// <summary>
    /// Staged photo bytes owned by the page: a new pick disposes and replaces them, and a
    /// successful upload disposes and clears them.
    /// </summary>
    private Stream? _pendingPhoto;
    private string? _pendingPhotoContentType;

    public SettingsPage()
    {
        InitializeComponent();
        ProfileAvatar.UserId = AppState.Api.UserId;
        // Loading runs on each Loaded event, so the boxes refill from the server every time the
        // page enters the tree.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        AutoStartToggle.IsOn = AutoStartManager.IsEnabled;
        StatusText.Text = "Loading…";

        // Profile fields load only when a user id is present, and a null profile leaves the boxes
        // as they are.
        var uid = AppState.Api.UserId;
        if (uid != null)
        {
            var profile = await AppState.Api.GetProfileAsync(uid);
            if (profile != null)
            {
                DisplayNameBox.Text = profile.DisplayName ?? "";
                HeadlineBox.Text = profile.Headline ?? "";
                BioBox.Text = profile.Bio ?? "";
                CompanyBox.Text = profile.Company ?? "";
                LocationBox.Text = profile.Location ?? "";
                WebsiteBox.Text = profile.Website ?? "";
                ProfileAvatar.DisplayName = profile.DisplayName;
            }
        }

        // The ringtone list loads whatever the profile outcome was; a null list leaves the combo
        // empty and _initialKey null.
        var list = await AppState.Api.GetRingtonesAsync();
        _list = list;
        if (list != null)
        {
            RingtoneCombo.ItemsSource = list.Ringtones;
            // A missing server default is treated as the built-in classic key, so leaving that
            // item selected does not trigger a save.
            _initialKey = list.DefaultKey ?? "builtin:classic";
            // Pre-select
            for (var i = 0; i < list.Ringtones.Count; i++)
            {
                if (list.Ringtones[i].Key == _initialKey)
                {
                    RingtoneCombo.SelectedIndex = i;
                    break;
                }
            }
            // If the default key is not in the list, the first ringtone is selected so the combo
            // is never left empty while items exist; it then counts as unchanged, so Save leaves
            // the server's default alone until the user picks another.
            if (RingtoneCombo.SelectedIndex < 0 && list.Ringtones.Count > 0)
            {
                RingtoneCombo.SelectedIndex = 0;
                _initialKey = list.Ringtones[0].Key;
            }
        }

        StatusText.Text = "";
    }

    private async void PickPhoto_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        picker.FileTypeFilter.Add(".jpg");
        picker.FileTypeFilter.Add(".jpeg");
        picker.FileTypeFilter.Add(".png");
        picker.FileTypeFilter.Add(".gif");
        picker.FileTypeFilter.Add(".webp");

        var hwnd = WindowNative.GetWindowHandle(AppState.MainWindow!);
        InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSingleFileAsync();
        if (file == null) return;

        // The content type comes from the lowercased extension, e.g. ".JPEG" becomes ".jpeg" and
        // maps to image/jpeg.
        var ext = file.FileType.ToLowerInvariant();
        var contentType = ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => "application/octet-stream"
        };

        using var stream = await file.OpenReadAsync();
        using var input = stream.AsStreamForRead();
        // The bytes are copied into memory so the file streams can be disposed when this method
        // ends while the photo waits for Save.
        var ms = new MemoryStream();
        await input.CopyToAsync(ms);
        ms.Position = 0;

        // Picking again discards the previously staged photo.
        _pendingPhoto?.Dispose();
        _pendingPhoto = ms;
        _pendingPhotoContentType = contentType;

        StatusText.Text = "Photo staged — click Save to upload.";
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        StopPreview();
        // The counter value just after StopPreview marks this run; any later StopPreview during
        // the awaits below changes it.
        var run = _previewRun;
        var item = RingtoneCombo.SelectedItem as RingtoneInfo;
        if (item == null) return;
        if (item.IsSilent || string.IsNullOrEmpty(item.Key))
        {
            StatusText.Text = "(silent)";
            return;
        }
        StatusText.Text = "Playing preview…";
        var bytes = await AppState.Api.GetRingtoneBytesAsync(item.Key);
        if (bytes == null || bytes.Length == 0)
        {
            StatusText.Text = "Couldn't fetch ringtone.";
            return;
        }
        // The audio is copied into an in-memory random-access stream because
        // MediaSource.CreateFromStream takes a WinRT stream.
        var ms = await Ui.ToStreamAsync(bytes);
        // A Back or second Play during the fetch bumped the counter, e.g. run 3 against current 4,
        // so this stream is disposed and nothing plays.
        if (run != _previewRun) { ms.Dispose(); return; }
        _preview = new MediaPlayer
        {
            Source = MediaSource.CreateFromStream(ms, "audio/wav"),
            IsLoopingEnabled = false,
            Volume = 1.0
        };
        _preview.MediaEnded += MediaEndedHandler;
        _preview.Play();
    }

    private void MediaEndedHandler(MediaPlayer sender, object args)
    {
        // MediaPlayer raises MediaEnded off the UI thread, so the status reset is queued on the
        // page's dispatcher.
        DispatcherQueue.TryEnqueue(() => StatusText.Text = "");
    }

    private void StopPreview()
    {
        // Incrementing before the null check cancels a Play that is still fetching even when no
        // player exists yet.
        _previewRun++;
        if (_preview == null) return;
        // Teardown errors are swallowed so the field is cleared in every case.
        try { _preview.Pause(); _preview.Source = null; _preview.Dispose(); }
        catch { }
        _preview = null;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        SaveButton.IsEnabled = false;
        StatusText.Text = "Saving…";

        // The display name is sent trimmed even when empty, while blank or whitespace-only
        // optional fields are sent as null.
        var profileOk = await AppState.Api.UpdateProfileAsync(
            displayName: DisplayNameBox.Text.Trim(),
            headline: string.IsNullOrWhiteSpace(HeadlineBox.Text) ? null : HeadlineBox.Text.Trim(),
            bio: string.IsNullOrWhiteSpace(BioBox.Text) ? null : BioBox.Text.Trim(),
            company: string.IsNullOrWhiteSpace(CompanyBox.Text) ? null : CompanyBox.Text.Trim(),
            location: string.IsNullOrWhiteSpace(LocationBox.Text) ? null : LocationBox.Text.Trim(),
            website: string.IsNullOrWhiteSpace(WebsiteBox.Text) ? null : WebsiteBox.Text.Trim());

        var photoOk = true;
        if (_pendingPhoto != null && _pendingPhotoContentType != null)
        {
            // Rewound because an earlier failed upload may have read the stream to its end.
            _pendingPhoto.Position = 0;
            photoOk = await AppState.Api.UpdateProfilePhotoAsync(_pendingPhoto, _pendingPhotoContentType);
            // A failed upload keeps the photo staged, so the next Save tries it again.
            if (photoOk)
            {
                _pendingPhoto.Dispose();
                _pendingPhoto = null;
                _pendingPhotoContentType = null;
            }

            // Refresh the avatar to bust the cache.
            var uid = ProfileAvatar.UserId;
            // This runs after every upload attempt, whether it succeeded or not.
            ProfileAvatar.UserId = null;
            ProfileAvatar.UserId = uid;
        }

        var ringOk = true;
        var selected = RingtoneCombo.SelectedItem as RingtoneInfo;
        // A null or unchanged selection sends nothing and leaves ringOk true.
        if (selected != null && selected.Key != _initialKey)
        {
            ringOk = await AppState.Api.SetDefaultRingtoneAsync(selected.Key);
            if (ringOk) _initialKey = selected.Key;
        }

        // Any single failure gives the generic failure message without naming the part; the
        // profile is resent on every Save.
        StatusText.Text = (profileOk && photoOk && ringOk)
            ? "Saved."
            : "Some changes failed.";
        SaveButton.IsEnabled = true;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        StopPreview();
        // With no back history the page navigates to the shell instead.
        if (Frame.CanGoBack) Frame.GoBack();
        else Frame.Navigate(typeof(ShellPage));
    }

    private void AutoStartToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // The choice is applied at once on each toggle, not at Save.
        AutoStartManager.SetEnabled(AutoStartToggle.IsOn);
        StatusText.Text = AutoStartToggle.IsOn
            ? "CyriLix will start with Windows."
            : "CyriLix will no longer start with Windows.";
    }

    private async void DeleteAccount_Click(object sender, RoutedEventArgs e)
    {
        var confirm = new ContentDialog
        {
            Title = "Delete your CyriLix account?",
            Content = "This can't be undone. Your profile, messages, contacts and ringtones will be removed permanently.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot
        };
        var result = await confirm.ShowAsync();
        // Only the primary button continues; the close button is the default, so Enter cancels.
        if (result != ContentDialogResult.Primary) return;

        DeleteAccountButton.IsEnabled = false;
        StatusText.Text = "Deleting account…";
        var ok = await AppState.Api.DeleteAccountAsync();
        if (ok)
        {
            // On success the window signs out and the button stays disabled.
            AppState.MainWindow?.SignOut();
        }
        else
        {
            StatusText.Text = "Couldn't delete your account. Please try again or email info@support.example.";
            // On failure the button is re-enabled so the user can try again.
            DeleteAccountButton.IsEnabled = true;
        }
    }
}
