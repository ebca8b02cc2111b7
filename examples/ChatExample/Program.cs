// The chat app's part, done with the library: sign in (creating the account when the sign-in is
// refused), start the hub client and print each message event, list the conversations into the
// local cache, and, given TEXT, send it to the newest conversation.
// Run: dotnet run --project examples/ChatExample -- URL EMAIL PASSWORD [TEXT]
using CyriLix.Client;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: ChatExample URL EMAIL PASSWORD [TEXT]");
    return 2;
}
var options = new RelayClientOptions { ServerUrl = args[0] };
var api = new RelayApiClient(options);

var (login, error) = await api.LoginAsync(args[1], args[2]);
if (login is null)
{
    Console.WriteLine($"Sign-in refused ({error}); creating the account.");
    (login, error) = await api.RegisterAsync(args[1], args[2], args[1].Split('@')[0]);
    if (login is null)
    {
        Console.Error.WriteLine(error);
        return 1;
    }
}
Console.WriteLine($"Signed in as {login.DisplayName} ({login.UserId})");

await using var chat = new RelayChatClient(options, login.Token);
var echo = new TaskCompletionSource<IncomingChatMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
chat.Message += m =>
{
    Console.WriteLine($"[message {m.Id}] {m.SenderDisplayName} in {m.ConversationId} at {m.SentAt:u}: {m.Body}");
    if (m.FromUserId == api.UserId) echo.TrySetResult(m);
};
chat.SendRefused += r =>
{
    Console.Error.WriteLine($"[refused] {r.Error}");
    echo.TrySetCanceled();
};
await chat.StartAsync();

// The same per-user cache file as the app's AppState.OpenCacheFor.
var cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyriLix", $"{login.UserId}.db");
using var cache = new RelayLocalCache(cachePath);
var conversations = await api.GetConversationsAsync() ?? [];
cache.SaveConversations(conversations);
Console.WriteLine($"{conversations.Count} conversation(s), cached in {cachePath}");
foreach (var c in conversations)
    Console.WriteLine($"  {c.ConversationId}  {c.Kind,-12} {c.Title}  ({c.UnreadCount} unread)  {c.LastMessagePreview}");

if (args.Length > 3)
{
    var conversationId = conversations.FirstOrDefault()?.ConversationId
                         ?? await api.CreateGroupAsync("Example group", []);
    if (conversationId is not long id)
    {
        Console.Error.WriteLine("Couldn't create a group.");
        return 1;
    }
    await chat.SendMessageAsync(id, args[3]);
    var sent = await echo.Task.WaitAsync(TimeSpan.FromSeconds(10));
    Console.WriteLine($"Sent message {sent.Id} to conversation {id}.");
}
return 0;
