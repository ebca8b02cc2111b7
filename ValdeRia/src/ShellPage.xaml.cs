/*
 * Runs the main chat screen: a conversation list, the open thread, and the dialogs for groups,
 * invitations, photos, message edits and calls. Conversations and messages are shown from the
 * local cache first and then replaced by the server's answer. Encrypted messages are filled from
 * cached plaintext or decrypted per device, and a rekey is requested when that fails. Live
 * chat-client events are hooked in OnLoaded and unhooked in OnUnloaded, and each handler is queued
 * onto the UI thread before it touches the bound collections. `_activeConv` is compared again
 * after each await, so a late result for a conversation the user has left is dropped.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CyriLix.Client;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ValdeRia;

public sealed partial class ShellPage : Page
{
    /// <summary>
    /// Bound to ConvList; ApplyFilter clears and rebuilds it from _allConvs, so nothing else should
    /// add to it directly.
    /// </summary>
    private readonly ObservableCollection<ConversationSummary> _convs = new();
    /// <summary>
    /// Holds summaries after alias and preview resolution; it is filled from the local cache only
    /// while empty, then replaced whole by each successful server refresh.
    /// </summary>
    private readonly List<ConversationSummary> _allConvs = new(); // unfiltered cache
    /// <summary>
    /// Set when a call window opens, and cleared by that window's Closed event or when opening it
    /// throws.
    /// </summary>
    private CallWindow? _callWindow;
    /// <summary>
    /// Bound to MsgList and holds only the open conversation's messages; OpenConversationAsync
    /// clears it, and live events append to it or replace items in place.
    /// </summary>
    private readonly ObservableCollection<ChatMessage> _messages = new();
    /// <summary>
    /// Null until a conversation is opened; async paths compare it with the id they started for and
    /// stop if it changed.
    /// </summary>
    private long? _activeConv;
    /// <summary>
    /// Used as the call window title when the call token carries none.
    /// </summary>
    private string? _activeTitle;
    /// <summary>
    /// Other members' user ids, deduplicated and without the signed-in user; SendAsync encrypts for
    /// these ids.
    /// </summary>
    private IReadOnlyList<string>? _activeMemberUserIds;
    /// <summary>
    /// True for rooms the server can read; SendAsync then sends plain text instead of envelopes.
    /// </summary>
    private bool _activeServerReadable;
    /// <summary>
    /// The incoming-call dialog being shown, kept so OnCallCancelled can hide it; null when none is
    /// showing.
    /// </summary>
    private ContentDialog? _pendingIncomingDialog;
    /// <summary>
    /// Zero when no incoming call is pending; OnCallCancelled matches against it.
    /// </summary>
    private long _pendingIncomingConversationId;
    /// <summary>
    /// Compared by exact string equality with server previews to spot the generic encrypted
    /// placeholder.
    /// </summary>
    private const string ServerEncryptedPreview = "🔒 Encrypted message";
    /// <summary>
    /// Null for group conversations, so OnPresence then ignores every presence update.
    /// </summary>
    private string? _activeOtherUserId;
    /// <summary>
    /// Conversation ids already sent a rekey request; it lives as long as this page instance, so a
    /// new page can ask again.
    /// </summary>
    private readonly HashSet<long> _rekeyRequested = new();

    public ShellPage()
    {
        // Collections are bound right after the controls exist, before Loaded fires and fills
        // them.
        InitializeComponent();
        ConvList.ItemsSource = _convs;
        MsgList.ItemsSource = _messages;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    // The client the handlers were added to; sign-out may already have dropped it from AppState.
    private RelayChatClient? _wiredChat;

    /// <summary>
    /// Hooks events first, then loads aliases before the conversation list because ApplyAlias reads
    /// AppState.Aliases while building the summaries.
    /// </summary>
    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Wire live events.
        if (AppState.Chat is { } chat)
        {
            // Remembered so OnUnloaded removes the handlers from this same client even if
            // AppState.Chat has changed since.
            _wiredChat = chat;
            chat.Message += OnMessage;
            chat.EncryptedMessage += OnEncryptedMessage;
            chat.IncomingCall += OnIncomingCall;
            chat.CallCancelled += OnCallCancelled;
            chat.MessageEdited += OnMessageEdited;
            chat.MessageDeleted += OnMessageDeleted;
            chat.Presence += OnPresence;
            chat.DeviceAdded += OnDeviceAdded;
            chat.SendRefused += OnSendRefused;
            chat.RekeyRequested += OnRekeyRequested;
            chat.CallDeclined += OnCallDeclinedNotice;
        }
        // Load aliases so conversation list shows them.
        var aliases = await AppState.Api.GetAliasesAsync();
        // Cleared before refilling so removed aliases don't linger; a null server answer leaves
        // the map empty.
        AppState.Aliases.Clear();
        if (aliases is not null)
            foreach (var a in aliases)
                AppState.Aliases[a.ContactUserId] = a;

        var rt = await AppState.Api.GetRingtonesAsync();
        // Only a non-empty key replaces the stored default ringtone; otherwise the previous value
        // stays.
        if (rt?.DefaultKey is { Length: > 0 } key)
            AppState.DefaultRingtoneKey = key;

        // Its task isn't awaited, so the conversation refresh goes ahead without waiting for
        // registration.
        AppState.Signal.EnsureRegisteredAsync();
        await RefreshConversationsAsync();
    }

    // A new ShellPage is built on each return from Settings, so this page's handlers come off here.
    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        // Clearing the field first makes a second Unloaded call, or one on a page never wired, do
        // nothing.
        if (_wiredChat is not { } chat) return;
        _wiredChat = null;
        chat.Message -= OnMessage;
        chat.EncryptedMessage -= OnEncryptedMessage;
        chat.IncomingCall -= OnIncomingCall;
        chat.CallCancelled -= OnCallCancelled;
        chat.MessageEdited -= OnMessageEdited;
        chat.MessageDeleted -= OnMessageDeleted;
        chat.Presence -= OnPresence;
        chat.DeviceAdded -= OnDeviceAdded;
        chat.SendRefused -= OnSendRefused;
        chat.RekeyRequested -= OnRekeyRequested;
        chat.CallDeclined -= OnCallDeclinedNotice;
    }

    // Apply local alias to conversation display.
    private static ConversationSummary ApplyAlias(ConversationSummary c)
    {
        // Only direct conversations with a known other user take an alias; groups keep their
        // server title.
        if (c.Kind != "Direct" || string.IsNullOrEmpty(c.OtherUserId)) return c;
        if (!AppState.Aliases.TryGetValue(c.OtherUserId, out var alias)) return c;
        // The avatar letter becomes the alias's first character in upper case, so alias "mum"
        // gives letter "M"; a whitespace-only alias keeps the old letter but still replaces the
        // title.
        var letter = string.IsNullOrWhiteSpace(alias.AliasName) ? c.AvatarLetter : alias.AliasName[0].ToString().ToUpperInvariant();
        return c with { Title = alias.AliasName, AvatarLetter = letter };
    }

    // If the server returned the generic encrypted placeholder, look up the last
    // locally cached message (which we could actually decrypt) and show that instead.
    private static ConversationSummary ResolveEncryptedPreview(ConversationSummary c)
    {
        // Any preview other than the exact placeholder is already readable and passes through
        // unchanged.
        if (c.LastMessagePreview != ServerEncryptedPreview) return c;
        var cache = AppState.Cache;
        if (cache is null) return c;
        // Asks the cache for at most one message of this conversation and takes it if present.
        var last = cache.LoadMessages(c.ConversationId, 1).LastOrDefault();
        // A cached body that is blank or itself starts with the lock symbol is no better than the
        // placeholder, so the server preview is kept.
        if (last is null || string.IsNullOrWhiteSpace(last.Body) || last.Body.StartsWith("🔒", StringComparison.Ordinal)) return c;
        return c with { LastMessagePreview = last.Body };
    }

    /// <summary>
    /// Works in two phases: an immediate fill from the local cache when the list is empty, then the
    /// server list, which replaces it.
    /// </summary>
    private async Task RefreshConversationsAsync()
    {
        // The cache is read only on the first fill; later refreshes keep showing the previous list
        // until the server answers.
        if (_allConvs.Count == 0 && AppState.Cache is { } cache)
        {
            var cached = cache.LoadConversations();
            if (cached.Count > 0) { _allConvs.AddRange(cached); ApplyFilter(); }
        }
        var list = await AppState.Api.GetConversationsAsync();
        // A failed server call leaves whatever is already shown, cached or previous.
        if (list == null) return;
        var summaries = list.Select(ApplyAlias).Select(ResolveEncryptedPreview).ToList();
        _allConvs.Clear();
        _allConvs.AddRange(summaries);
        ApplyFilter();
        // The resolved summaries are saved, so cached titles and previews already carry aliases
        // and decrypted text.
        AppState.Cache?.SaveConversations(summaries);
    }

    private void ApplyFilter()
    {
        // Null checks cover the handlers firing before both controls exist; a missing combo counts
        // as filter 0.
        var q = (SearchBox?.Text ?? "").Trim();
        int filter = FilterCombo?.SelectedIndex ?? 0; // 0=All, 1=Unread, 2=Groups

        _convs.Clear();
        foreach (var c in _allConvs)
        {
            // For example, with filter 1 a conversation with UnreadCount 0 is left out, and with
            // filter 2 a Direct one is.
            bool matchesFilter = filter switch
            {
                1 => c.UnreadCount > 0,
                2 => c.Kind is "PrivateGroup" or "OpenGroup",
                _ => true,
            };
            // Case-insensitive substring match on the shown title, which may be an alias; an empty
            // query matches everything.
            bool matchesSearch = string.IsNullOrEmpty(q) || c.Title.Contains(q, StringComparison.OrdinalIgnoreCase);
            if (matchesFilter && matchesSearch) _convs.Add(c);
        }
    }

    private void SearchBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e) => ApplyFilter();
    private void FilterCombo_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e) => ApplyFilter();

    private async void NewGroup_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var nameBox = new Microsoft.UI.Xaml.Controls.TextBox { Header = "Group name", PlaceholderText = "Family, Project X…" };
        var contactList = new Microsoft.UI.Xaml.Controls.ListView
        {
            SelectionMode = Microsoft.UI.Xaml.Controls.ListViewSelectionMode.Multiple,
            Height = 240, Margin = new Thickness(0, 8, 0, 0),
        };
        // A failed contacts call still shows the dialog, just with no contacts to pick.
        var contacts = await AppState.Api.GetContactsAsync() ?? new List<CyriLix.Client.ContactOption>();
        foreach (var c in contacts)
        {
            contactList.Items.Add(new Microsoft.UI.Xaml.Controls.ListViewItem { Content = c.DisplayName, Tag = c.UserId });
        }
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 6 };
        panel.Children.Add(nameBox);
        panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Add contacts (optional)", Opacity = 0.7 });
        panel.Children.Add(contactList);

        var dlg = new ContentDialog
        {
            Title = "New group", Content = panel,
            PrimaryButtonText = "Create", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot,
        };
        var result = await dlg.ShowAsync();
        if (result != ContentDialogResult.Primary) return;
        var nm = (nameBox.Text ?? "").Trim();
        // A blank name quietly abandons creation even after Create was pressed.
        if (nm.Length == 0) return;
        // Each item's Tag holds the contact's user id set when the list was built.
        var selected = contactList.SelectedItems.OfType<Microsoft.UI.Xaml.Controls.ListViewItem>()
            .Select(x => (string)x.Tag!).ToArray();
        // A null id means creation failed and nothing else happens; on success the list is
        // refreshed before opening so the new group is there to select.
        long? id = await AppState.Api.CreateGroupAsync(nm, selected, kind: "PrivateGroup", joinPolicy: "InviteOnly");
        if (id is long cid)
        {
            await RefreshConversationsAsync();
            await OpenConversationAsync(cid);
        }
    }

    private async void InviteSomeone_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var emailBox = new Microsoft.UI.Xaml.Controls.TextBox { Header = "Their email address (optional)", PlaceholderText = "them@example.com" };
        var noteBox = new Microsoft.UI.Xaml.Controls.TextBox { Header = "A note (optional)", PlaceholderText = "Hi — it's John, let's talk on here.", TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, Height = 72 };
        var hint = new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Leave the address blank to get a link you can send yourself. Fill it in and we'll email the invitation for you.", TextWrapping = TextWrapping.Wrap, Opacity = 0.7, FontSize = 12 };
        var status = new Microsoft.UI.Xaml.Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var linkBox = new Microsoft.UI.Xaml.Controls.TextBox { IsReadOnly = true, Visibility = Visibility.Collapsed, Header = "Invitation link" };
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10, Width = 380 };
        panel.Children.Add(hint); panel.Children.Add(emailBox); panel.Children.Add(noteBox);
        panel.Children.Add(status); panel.Children.Add(linkBox);

        var dlg = new ContentDialog
        {
            Title = "Invite someone", Content = panel,
            PrimaryButtonText = "Create link", SecondaryButtonText = "Send email", CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot,
        };
        // Keep the dialog open while we work — the result buttons act without closing it.
        dlg.PrimaryButtonClick += async (s, a) =>
        {
            // Taking a deferral and setting Cancel keeps the dialog open while the request runs;
            // the deferral is completed on every path.
            var deferral = a.GetDeferral();
            a.Cancel = true;
            var (inv, err) = await AppState.Api.CreateInviteLinkAsync(NoteOrNull(noteBox.Text));
            if (inv is null) { status.Text = err ?? "Couldn't create an invitation link."; status.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.IndianRed); status.Visibility = Visibility.Visible; }
            else
            {
                linkBox.Text = inv.Url; linkBox.Visibility = Visibility.Visible; linkBox.SelectAll();
                var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
                dp.SetText(inv.Url);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
                status.Text = $"Link copied to your clipboard. Send it however you normally reach them — it expires {inv.ExpiresAt.ToLocalTime():d MMM yyyy}.";
                status.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.SeaGreen); status.Visibility = Visibility.Visible;
            }
            deferral.Complete();
        };
        dlg.SecondaryButtonClick += async (s, a) =>
        {
            var deferral = a.GetDeferral();
            a.Cancel = true;
            var to = (emailBox.Text ?? "").Trim();
            // Only checks for a non-empty address containing '@'; this early return completes the
            // deferral itself.
            if (to.Length == 0 || !to.Contains('@')) { status.Text = "Enter their email address, or use \"Create link\" instead."; status.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.IndianRed); status.Visibility = Visibility.Visible; deferral.Complete(); return; }
            var (inv, err) = await AppState.Api.SendInviteEmailAsync(to, NoteOrNull(noteBox.Text));
            if (inv is null) { status.Text = err ?? "Couldn't send that invitation."; status.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.IndianRed); status.Visibility = Visibility.Visible; }
            else { status.Text = $"Invitation sent to {to}."; status.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.SeaGreen); status.Visibility = Visibility.Visible; linkBox.Visibility = Visibility.Collapsed; }
            deferral.Complete();
        };
        // ShowAsync throws when another ContentDialog is already open on the window; that case is
        // ignored.
        try { await dlg.ShowAsync(); } catch { }
    }

    private async void Invitations_Click(object sender, RoutedEventArgs e)
    {
        var pending = await AppState.Api.GetPendingAsync();
        // A failed request is treated the same as having no invitations.
        var invites = pending?.Invites ?? Array.Empty<PendingInvite>();
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10, Width = 380 };
        if (invites.Count == 0)
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Nothing waiting. Invitations someone emails you show up here; a share link opens straight in your browser instead.", TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });
        var status = new Microsoft.UI.Xaml.Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        foreach (var inv in invites)
        {
            var row = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 4 };
            row.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = inv.FromDisplayName, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            if (!string.IsNullOrWhiteSpace(inv.Note)) row.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = inv.Note!, TextWrapping = TextWrapping.Wrap, Opacity = 0.8 });
            row.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = $"Expires {inv.ExpiresAt.ToLocalTime():d MMM yyyy}", FontSize = 11, Opacity = 0.6 });
            var accept = new Microsoft.UI.Xaml.Controls.Button { Content = "Accept", Margin = new Thickness(0, 4, 0, 0) };
            // Copied into a local so each Accept handler uses its own invitation's id.
            var id = inv.InviteId;
            accept.Click += async (_, _) =>
            {
                // Disabled while the request runs and re-enabled only on failure, so an accepted
                // invitation can't be accepted twice.
                accept.IsEnabled = false;
                var (res, err) = await AppState.Api.AcceptInviteAsync(id);
                if (res is null) { status.Text = err ?? "Couldn't accept that invitation."; status.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.IndianRed); status.Visibility = Visibility.Visible; accept.IsEnabled = true; return; }
                accept.Content = "Accepted";
                status.Text = res.AlreadyConnected ? "You were already connected." : $"Connected to {res.OtherDisplayName ?? "them"}.";
                status.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.SeaGreen); status.Visibility = Visibility.Visible;
                // Refreshed so a conversation created by accepting shows up in the list.
                await RefreshConversationsAsync();
            };
            row.Children.Add(accept);
            panel.Children.Add(row);
        }
        panel.Children.Add(status);
        var dlg = new ContentDialog
        {
            Title = "Invitations for me", Content = new Microsoft.UI.Xaml.Controls.ScrollViewer { Content = panel, MaxHeight = 420 },
            CloseButtonText = "Close", XamlRoot = XamlRoot,
        };
        try { await dlg.ShowAsync(); } catch { }
    }

    /// <summary>
    /// Blank notes become null; other notes are trimmed.
    /// </summary>
    private static string? NoteOrNull(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private async void PhotoButton_Click(object sender, RoutedEventArgs e)
    {
        // Without an open conversation the picker isn't shown.
        if (_activeConv is not { } convId) return;

        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        picker.FileTypeFilter.Add(".jpg"); picker.FileTypeFilter.Add(".jpeg");
        picker.FileTypeFilter.Add(".png"); picker.FileTypeFilter.Add(".gif");
        picker.FileTypeFilter.Add(".webp");

        // A desktop WinUI picker needs the owning window handle before it can be shown.
        var hwnd = WindowNative.GetWindowHandle(AppState.MainWindow);
        InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSingleFileAsync();
        if (file is null) return;

        // Maps by the lower-cased extension, so "photo.JPG" becomes "image/jpeg"; any other
        // extension becomes application/octet-stream.
        string mimeType = file.FileType.ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => "application/octet-stream",
        };

        // Both streams stay open until the upload call completes and are disposed when the method
        // ends.
        using var stream = await file.OpenReadAsync();
        using var dotNetStream = stream.AsStreamForRead();
        var ok = await AppState.Api.SendPhotoMessageAsync(convId, dotNetStream, mimeType);
        if (!ok)
        {
            var dlg = new ContentDialog
            {
                Title = "Photo upload failed",
                Content = "The server didn't accept the photo (storage may not be configured).",
                CloseButtonText = "OK", XamlRoot = XamlRoot,
            };
            await dlg.ShowAsync();
        }
    }

    private async void ConvList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any selection, including clearing it, runs through here; only a real summary opens a
        // thread.
        if (ConvList.SelectedItem is ConversationSummary c)
            await OpenConversationAsync(c.ConversationId);
    }

    /// <summary>
    /// Sets the active id at once, shows up to 500 cached messages, then replaces them with the
    /// server thread, rechecking the active id after each await before touching the page.
    /// </summary>
    private async Task OpenConversationAsync(long id)
    {
        _activeConv = id;

        // Show cached messages immediately so the window isn't blank while fetching.
        if (AppState.Cache is { } cache)
        {
            var cached = cache.LoadMessages(id, 500);
            if (cached.Count > 0)
            {
                _messages.Clear();
                foreach (var m in cached) _messages.Add(WithMine(m));
                // Call buttons appear as soon as cached messages are shown, before the server
                // answers.
                CallButton.Visibility = Visibility.Visible;
                VideoCallButton.Visibility = Visibility.Visible;
                ScrollToBottom();
            }
        }

        var detail = await AppState.Api.GetThreadAsync(id, AppState.Signal.DeviceId());
        // Another conversation opened meanwhile owns the page; this late answer is dropped.
        if (detail is null || _activeConv != id) return;
        _activeServerReadable = detail.ServerReadable;
        // Deduplicated because a user may appear more than once in the member list, for example
        // once per device.
        _activeMemberUserIds = detail.Members
            .Where(m => m.UserId != AppState.Api.UserId).Select(m => m.UserId).Distinct().ToList();

        _activeTitle = detail.Title;
        TitleText.Text = detail.Title;
        EncryptionText.Text = detail.ServerReadable
            ? "🌐 Open room — visible to the server and its moderators. Not end-to-end encrypted."
            : "🔒 End-to-end encrypted. Only the people here can read these messages.";
        EncryptionText.Visibility = Visibility.Visible;

        // Avatar: use first other member's user ID for colour/initial.
        var firstOther = detail.Kind == "Direct"
            ? detail.Members.FirstOrDefault(m => m.UserId != AppState.Api.UserId)?.UserId
            : null;
        HeaderAvatar.DisplayName = detail.Title;
        HeaderAvatar.UserId = firstOther;
        _activeOtherUserId = firstOther;

        PresenceText.Text = "";
        PresenceText.Visibility = Visibility.Collapsed;
        if (firstOther is not null)
        {
            // Presence failures are ignored; the label just stays hidden.
            try
            {
                var p = await AppState.Api.GetPresenceAsync(firstOther);
                if (p is not null && _activeConv == id)
                {
                    var label = FormatPresence(p);
                    PresenceText.Text = label;
                    PresenceText.Visibility = string.IsNullOrEmpty(label) ? Visibility.Collapsed : Visibility.Visible;
                }
            }
            catch { }
            // Checked again because the presence await gave another conversation the chance to
            // become active.
            if (_activeConv != id) return;
        }

        // Build cache map from the local cache — keyed by server message ID.
        var cachedBodies = (AppState.Cache?.LoadMessages(id, 500) ?? new List<ChatMessage>())
            .Where(x => !string.IsNullOrEmpty(x.Body))
            .GroupBy(x => x.Id)
            .ToDictionary(g => g.Key, g => g.First().Body!);

        _messages.Clear();
        bool anyUndecryptable = false;
        // For encrypted messages, cached plaintext is preferred, then decryption of the server
        // ciphertext; a missing ciphertext or device id, or a null decrypt result, marks the
        // thread as having unreadable messages.
        foreach (var m0 in detail.Messages)
        {
            var m = WithMine(m0);
            if (m.IsEncrypted)
            {
                if (cachedBodies.TryGetValue(m.Id, out var cachedBody))
                    m = m with { Body = cachedBody };
                else if (m.Ciphertext != null && m.SenderDeviceId != null)
                {
                    // A missing ciphertext type is passed as 2.
                    var plain = await AppState.Signal.DecryptAsync(
                        m.FromUserId, m.SenderDeviceId,
                        m.CiphertextType ?? 2, m.Ciphertext);
                    // Each decryption is awaited in turn, so the active id is checked after every
                    // one.
                    if (_activeConv != id) return;
                    if (plain != null) m = m with { Body = plain };
                    else anyUndecryptable = true;
                }
                else anyUndecryptable = true;
            }
            _messages.Add(m);
        }

        CallButton.Visibility = Visibility.Visible;
        VideoCallButton.Visibility = Visibility.Visible;
        ScrollToBottom();
        // Saves the shown list, with its decrypted bodies, so the next open can reuse them.
        AppState.Cache?.SaveMessages(id, _messages);
        // At most one rekey request per conversation per page, whatever the number of unreadable
        // messages.
        if (anyUndecryptable) MaybeRequestRekey(id);

        if (AppState.Chat is not null)
        {
            // Joins the live channel first, then marks the thread read.
            await AppState.Chat.JoinConversationAsync(id);
            await AppState.Chat.MarkReadAsync(id);
        }
    }

    private void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        AppState.MainWindow?.SignOut();
    }

    private async void EditMessage_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag carries the message id as a long; anything else is ignored.
        if (sender is not MenuFlyoutItem { Tag: long msgId } || AppState.Chat is null) return;
        var m = _messages.FirstOrDefault(x => x.Id == msgId);
        // Deleted messages and ids no longer in the list can't be edited.
        if (m is null || m.IsDeleted) return;

        var box = new TextBox { Text = m.Body, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80 };
        var dlg = new ContentDialog
        {
            Title = "Edit message",
            Content = box,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        var result = await dlg.ShowAsync();
        if (result != ContentDialogResult.Primary) return;
        var newBody = (box.Text ?? "").Trim();
        if (newBody.Length == 0) return;
        // The list isn't changed here; only OnMessageEdited updates the shown body.
        try { await AppState.Chat.EditMessageAsync(msgId, newBody); }
        catch { await ShowFailureAsync("Edit not saved", "The message couldn't be changed. Try again."); }
    }

    private async void DeleteMessage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem { Tag: long msgId } || AppState.Chat is null) return;
        var dlg = new ContentDialog
        {
            Title = "Delete message?",
            Content = "This will be removed for everyone in the conversation.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        var result = await dlg.ShowAsync();
        if (result != ContentDialogResult.Primary) return;
        try { await AppState.Chat.DeleteMessageAsync(msgId); }
        catch { await ShowFailureAsync("Message not deleted", "The message couldn't be deleted. Try again."); }
    }

    private async Task ShowFailureAsync(string title, string text)
    {
        var dlg = new ContentDialog { Title = title, Content = text, CloseButtonText = "OK", XamlRoot = XamlRoot };
        // A second open ContentDialog makes ShowAsync throw; that is ignored and the notice is
        // lost.
        try { await dlg.ShowAsync(); } catch { }
    }

    private void OnMessageEdited(MessageEdited e) => DispatcherQueue.TryEnqueue(() =>
    {
        // Edits for conversations that aren't open are dropped, and so are ids not in the list.
        if (e.ConversationId != _activeConv) return;
        var idx = -1;
        for (int i = 0; i < _messages.Count; i++) if (_messages[i].Id == e.Id) { idx = i; break; }
        if (idx < 0) return;
        // Assigning through the indexer replaces the item, so the bound list redraws that row with
        // the new record.
        _messages[idx] = _messages[idx] with { Body = e.Body, EditedAtUtc = e.EditedAtUtc };
    });

    private void OnMessageDeleted(MessageDeleted d) => DispatcherQueue.TryEnqueue(() =>
    {
        if (d.ConversationId != _activeConv) return;
        var idx = -1;
        for (int i = 0; i < _messages.Count; i++) if (_messages[i].Id == d.Id) { idx = i; break; }
        if (idx < 0) return;
        // A deleted message keeps its place in the list with its body blanked.
        _messages[idx] = _messages[idx] with { IsDeleted = true, Body = "" };
    });

    private void OnPresence(PresenceInfo p) => DispatcherQueue.TryEnqueue(() =>
    {
        // Only the direct partner's presence is shown; group threads have no partner id.
        if (_activeOtherUserId is null || p.UserId != _activeOtherUserId) return;
        PresenceText.Text = FormatPresence(p);
        PresenceText.Visibility = string.IsNullOrEmpty(PresenceText.Text) ? Visibility.Collapsed : Visibility.Visible;
    });

    // Show "Online" or "Last seen …" under the chat title; blank when unknown.
    private static string FormatPresence(PresenceInfo p)
    {
        if (p.IsOnline) return "Online";
        if (p.LastSeenAtUtc is not { } t) return "";
        var ago = DateTime.UtcNow - t;
        int s = (int)ago.TotalSeconds;
        if (s < 60) return "Last seen just now";
        if (s < 3600) return $"Last seen {s / 60}m ago";
        int h = s / 3600;
        if (h < 24) return $"Last seen {h}h ago";
        int d = h / 24;
        if (d < 7) return $"Last seen {d}d ago";
        return $"Last seen {t.ToLocalTime():d MMM}";
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        Frame.Navigate(typeof(SettingsPage));
    }

    private void OnMessage(IncomingChatMessage m) => DispatcherQueue.TryEnqueue(async () =>
    {
        // Mine is set by comparing the sender with the signed-in user id.
        var msg = new ChatMessage(m.Id, m.FromUserId, m.SenderDisplayName, m.Body, m.SentAt, m.FromUserId == AppState.Api.UserId, m.HasPhoto);
        // Every incoming message is cached, even for conversations that aren't open.
        AppState.Cache?.AppendMessage(m.ConversationId, msg);
        if (m.ConversationId == _activeConv)
        {
            _messages.Add(msg);
            ScrollToBottom();
            if (AppState.Chat is { } c) await c.MarkReadAsync(m.ConversationId);
        }
        // Refreshed after every message so previews and unread counts stay current.
        await RefreshConversationsAsync();
    });

    private void OnEncryptedMessage(IncomingEncryptedChatMessage m) => DispatcherQueue.TryEnqueue(async () =>
    {
        // Skip messages this device sent itself; pick the envelope addressed to this device.
        var myDeviceId = AppState.Signal.DeviceId();
        // Skips messages sent from this device, which were already added locally by SendAsync.
        if (m.FromUserId == AppState.Api.UserId && m.SenderDeviceId == myDeviceId) return;

        // Each message carries one envelope per recipient device; only the one for this user and
        // device can be decrypted here.
        var env = m.Envelopes?.FirstOrDefault(e =>
            e.RecipientUserId == AppState.Api.UserId && e.RecipientDeviceId == myDeviceId);
        // If no envelope matches or decryption fails, the message is stored and shown with an
        // empty body, and no ciphertext is kept in it.
        var body = "";
        bool decrypted = false;
        if (env is not null)
        {
            var plain = await AppState.Signal.DecryptAsync(m.FromUserId, m.SenderDeviceId, env.CiphertextType, env.Ciphertext);
            if (plain is not null) { body = plain; decrypted = true; }
        }

        var msg = new ChatMessage(
            m.Id, m.FromUserId, m.SenderDisplayName, body,
            m.SentAt, m.FromUserId == AppState.Api.UserId,
            HasPhoto: false,
            EditedAtUtc: default, IsDeleted: false, IsEncrypted: true,
            CiphertextType: default, Ciphertext: null, SenderDeviceId: m.SenderDeviceId);
        AppState.Cache?.AppendMessage(m.ConversationId, msg);
        if (m.ConversationId == _activeConv)
        {
            _messages.Add(msg);
            ScrollToBottom();
            if (AppState.Chat is { } c) await c.MarkReadAsync(m.ConversationId);
        }
        // An unreadable message asks other devices to re-key this conversation, once per page.
        if (!decrypted) MaybeRequestRekey(m.ConversationId);
        await RefreshConversationsAsync();
    });

    private void MaybeRequestRekey(long conversationId)
    {
        // Asked once per conversation; another member's device answers with a re-keyed history.
        if (AppState.Chat is not { } chat || !_rekeyRequested.Add(conversationId)) return;
        // The request's task isn't awaited; any result arrives through other events.
        _ = chat.RequestRekeyAsync(conversationId, AppState.Signal.DeviceId());
    }

    private void OnCallDeclinedNotice(CallDeclined c) => DispatcherQueue.TryEnqueue(async () =>
    {
        // The same InfoBar also shows call-window errors from StartCallAsync.
        CallNotice.Title = "Call declined";
        CallNotice.Message = (c.ByName ?? "They") + " declined the call.";
        CallNotice.Severity = InfoBarSeverity.Informational;
        CallNotice.IsOpen = true;
        var shown = CallNotice.Message;
        // After six seconds the notice closes only if its text is unchanged.
        await Task.Delay(6000);
        // Only dismiss our own notice, not a message that arrived meanwhile.
        if (CallNotice.Message == shown) CallNotice.IsOpen = false;
    });

    /// <summary>
    /// Also raised directly by SendAsync when encryption or the encrypted send fails.
    /// </summary>
    private void OnSendRefused(SendRefused r) => DispatcherQueue.TryEnqueue(async () =>
    {
        var dlg = new ContentDialog
        {
            Title = "Message not sent",
            Content = new TextBlock { Text = r.Error, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "OK", XamlRoot = this.XamlRoot,
        };
        try { await dlg.ShowAsync(); } catch { }
    });

    private void OnDeviceAdded(DeviceAdded d) => DispatcherQueue.TryEnqueue(async () =>
    {
        var dlg = new ContentDialog
        {
            Title = "New device on your account",
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = $"{d.DescribedDevice} just signed in to your account.\n\n" +
                       "If that was you, you can send it your recent message history. If it wasn't, " +
                       "choose Don't send and change your password — nothing is shared unless you agree here."
            },
            PrimaryButtonText = "Send history",
            CloseButtonText = "Don't send",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot,
        };
        try
        {
            var result = await dlg.ShowAsync();
            // History is sent only on an explicit Send history; closing the dialog or an exception
            // sends nothing.
            if (result == ContentDialogResult.Primary)
                await AppState.Signal.BackfillToDeviceAsync(d.DeviceId);
        }
        catch { }
    });

    private void OnRekeyRequested(RekeyRequested r)
    {
        // Any other device gets this conversation's history; RekeyToDeviceAsync ignores a request from this one.
        _ = AppState.Signal.RekeyToDeviceAsync(r.ConversationId, r.FromUserId, r.FromDeviceId);
    }

    private void OnCallCancelled(CallCancelled c)
    {
        // Compared on the event's thread before queuing; with no call pending the id is zero.
        if (c.ConversationId != _pendingIncomingConversationId) return;
        DispatcherQueue.TryEnqueue(() =>
        {
            try { _pendingIncomingDialog?.Hide(); } catch { }
        });
    }

    private void OnIncomingCall(IncomingCall c)
    {
        // Calls started by this same user, for example from another of their devices, don't ring
        // here.
        if (c.FromUserId == AppState.Api.UserId) return;

        // Set before queuing so a quick cancellation still matches; hiding has an effect only once
        // the dialog is assigned.
        _pendingIncomingConversationId = c.ConversationId;
        DispatcherQueue.TryEnqueue(async () =>
        {
            AppState.MainWindow?.ShowFromTray();
            // A non-empty local alias replaces the caller's server name.
            var callerName = AppState.Aliases.TryGetValue(c.FromUserId, out var alias)
                             && !string.IsNullOrEmpty(alias.AliasName) ? alias.AliasName : c.FromName;
            // Its task isn't awaited; ringing goes on until Stop runs in the finally block.
            Ringer.StartAsync(c.FromUserId);

            try
            {
                var dlg = new ContentDialog
                {
                    Title = c.Video ? "Incoming video call" : "Incoming call",
                    Content = c.Kind == "Direct" ? $"From {callerName}" : $"{callerName} · {c.Title}",
                    PrimaryButtonText = "Accept",
                    SecondaryButtonText = "Decline",
                    XamlRoot = this.XamlRoot,
                };
                _pendingIncomingDialog = dlg;
                var result = await dlg.ShowAsync();
                // A dialog hidden by cancellation returns neither Primary nor Secondary, so
                // nothing more happens.
                if (result == ContentDialogResult.Primary)
                {
                    await StartCallAsync(c.ConversationId, c.Video, answering: true);
                }
                else if (result == ContentDialogResult.Secondary
                         && AppState.Chat is { } chat)
                {
                    await chat.DeclineCallAsync(c.ConversationId);
                }
            }
            finally
            {
                // Resets on every outcome, including exceptions, so a later cancellation can't
                // match a finished call.
                _pendingIncomingDialog = null;
                _pendingIncomingConversationId = 0;
                Ringer.Stop();
            }
        });
    }

    // Enter sends the message.
    private void InputBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            // Marking the key handled keeps Enter from adding a new line; the send task isn't
            // awaited.
            e.Handled = true;
            _ = SendAsync();
        }
    }

    private void SendButton_Click(object sender, RoutedEventArgs e)
    {
        _ = SendAsync();
    }

    private async Task SendAsync()
    {
        // Trimmed text is sent; whitespace-only input does nothing.
        var text = InputBox.Text.Trim();
        if (string.IsNullOrEmpty(text) || _activeConv is null || AppState.Chat is null) return;
        // The box is cleared and the id captured before any await, so switching conversations
        // mid-send still targets the original one.
        InputBox.Text = "";
        var convId = _activeConv.Value;

        // End-to-end encryption is used for rooms the server can't read that have other members;
        // if it yields no envelopes or the server rejects them, nothing is sent and the text goes
        // back into the box, unless another conversation has been opened meanwhile.
        if (!_activeServerReadable && _activeMemberUserIds is { Count: > 0 })
        {
            // A room with no other members skips this branch and is sent as plain text.
            var envelopes = await AppState.Signal.EncryptForThreadAsync(_activeMemberUserIds, text);
            if (envelopes is { Count: > 0 })
            {
                var result = await AppState.Api.SendEncryptedAsync(convId,
                    new SendEncryptedRequest(AppState.Signal.DeviceId(), envelopes));
                if (result is not null)
                {
                    // Shown with the plaintext and the name "You", since this device can't decrypt
                    // its own envelopes.
                    var enc = new ChatMessage(result.Id, AppState.Api.UserId ?? "", "You", text,
                        result.SentAt, true, false, IsEncrypted: true);
                    AppState.Cache?.AppendMessage(convId, enc);
                    // Shown only if the user hasn't moved to another conversation meanwhile.
                    if (_activeConv == convId) { _messages.Add(enc); ScrollToBottom(); }
                    await RefreshConversationsAsync();
                    return;
                }
            }
            // Restored only while still on the same conversation, so text isn't dropped into
            // another thread's box.
            if (_activeConv == convId) InputBox.Text = text;
            OnSendRefused(new SendRefused("It couldn't be encrypted for everyone here, so it wasn't sent."));
            return;
        }
        // Plain sends add nothing locally; the list grows only when OnMessage receives the
        // message.
        await AppState.Chat.SendMessageAsync(convId, text);
    }

    private void CallButton_Click(object sender, RoutedEventArgs e)
        => _ = _activeConv is long c ? StartCallAsync(c, video: false) : Task.CompletedTask;
    private void VideoCallButton_Click(object sender, RoutedEventArgs e)
        => _ = _activeConv is long c ? StartCallAsync(c, video: true) : Task.CompletedTask;

    /// <summary>
    /// Checks for a usable call token, rings others unless answering, then opens the call window;
    /// if opening fails, it shows the error and cancels the call.
    /// </summary>
    private async Task StartCallAsync(long conversationId, bool video = false, bool answering = false)
    {
        var token = await AppState.Api.GetCallTokenAsync(conversationId);
        // Any missing part of the token, or an unconfigured server, stops the call before anything
        // rings.
        if (token is null || !token.Configured || token.Token is null || token.ServerUrl is null)
        {
            var dlg = new ContentDialog
            {
                Title = "Calls unavailable",
                Content = "Calling isn't configured on the server yet.",
                CloseButtonText = "OK",
                XamlRoot = this.XamlRoot,
            };
            await dlg.ShowAsync();
            return;
        }

        // Ring the other participants' devices, unless this device is answering an incoming call.
        if (!answering && AppState.Chat is { } chat)
        {
            // A failure to ring is ignored and the call window still opens.
            try { await chat.RingConversationAsync(conversationId, video); } catch { }
        }

        try
        {
            // Title fallback order: the token's title, then the open conversation's title, then
            // "Call".
            _callWindow = new CallWindow(token.ServerUrl, token.Token, token.Title ?? _activeTitle ?? "Call", conversationId, video);
            _callWindow.Closed += (_, _) => { _callWindow = null; };
            _callWindow.Activate();
        }
        catch (Exception ex)
        {
            _callWindow = null;
            CallNotice.Title = "Couldn't open the call window";
            CallNotice.Message = ex.Message;
            CallNotice.Severity = InfoBarSeverity.Error;
            CallNotice.IsOpen = true;
            // Cancelling tells the others the call won't go ahead after they were rung.
            if (AppState.Chat is { } c) await c.CancelCallAsync(conversationId);
        }
    }

    private void ScrollToBottom()
    {
        // Scrolls to the last item; an empty list is skipped because it has no item to show.
        if (_messages.Count > 0)
            MsgList.ScrollIntoView(_messages[^1]);
    }

    /// <summary>
    /// Mine is true only when the signed-in user id is non-empty and equals the sender, so every
    /// message counts as not mine while no user id is known.
    /// </summary>
    internal static ChatMessage WithMine(ChatMessage m) =>
        m with { Mine = !string.IsNullOrEmpty(AppState.Api.UserId) && m.FromUserId == AppState.Api.UserId };
}
