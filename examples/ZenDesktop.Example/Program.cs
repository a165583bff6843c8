// A short example of a shell joining ZenDesktop.Core against the backend stand-in: sign in with an
// email and the one-time code the stand-in printed, then send one message and print the reply as
// it streams.
//
//     dotnet run --project examples/ZenDesktop.Example -- http://127.0.0.1:5080
using ZenDesktop.Core.Authentication;
using ZenDesktop.Core.Characters;
using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Localization;
using ZenDesktop.Core.Networking;
using ZenDesktop.Core.Persistence;

var address = args.FirstOrDefault() ?? Ask("Stand-in address (such as http://127.0.0.1:5080): ");
// The example keeps its session and preferences in a fresh temp folder, away from the app's own.
var folder = Directory.CreateTempSubdirectory("zendesktop-example-").FullName;
var localization = new LocalizationService(LocalizationService.DetectSystemLanguage());
AuthenticationManager? authentication = null;
authentication = new AuthenticationManager(
    new EncryptedSessionStore(folder),
    new AppApiClient(() => authentication?.CurrentToken, address));

var email = Ask("Email: ");
while (!EmailAddress.IsValid(email))
    email = Ask(localization[L10nKey.AuthInvalidEmail] + " ");
email = EmailAddress.Normalize(email);
await authentication.SendOtpAsync(email);
Console.WriteLine(localization.Format(L10nKey.AuthOtpSentTo, email));
while (!authentication.IsAuthenticated)
{
    try
    {
        var login = await authentication.LoginAsync(email, Ask(localization[L10nKey.AuthOtpTitle] + ": "));
        Console.WriteLine(localization[login.CharacterSyncWarningKey ?? L10nKey.AuthLoginSuccess]);
    }
    catch (AppApiException error)
    {
        Console.WriteLine(localization[error.MessageKey]);
    }
}

// The chat socket listens on the stand-in's port, at the production endpoint's path.
var chatEndpoint = new UriBuilder(address)
{
    Scheme = "ws",
    Path = new Uri(TextChatProtocol.ProductionEndpoint).AbsolutePath,
}.Uri.ToString();
var conversation = new ConversationStore(
    new TextChatWebSocketClient(new TextChatWebSocketConfiguration(
        chatEndpoint,
        TextChatProtocol.ConnectionTimeout,
        TextChatProtocol.ResponseTimeout)),
    authentication,
    authentication,
    authentication,
    localization,
    PetCharacterPluginRegistry.Get(PetCharacter.EasternSage),
    voiceStore: new ConversationVoiceStore(Path.Combine(folder, "voices")),
    imageStore: new ConversationImageStore(Path.Combine(folder, "images")),
    preferences: new PreferenceStore(Path.Combine(folder, "preferences.json")));
conversation.BeginConversation();
Console.WriteLine(conversation.Messages[^1].Text);

var before = conversation.Messages.Count;
var sending = conversation.SendAsync(Ask("> "));
var replyId = conversation.Messages[^1].Id;
var printed = 0;
// Fragments land on the reply message as they arrive; print what is new until the send ends.
while (true)
{
    var isDone = sending.IsCompleted;
    var text = conversation.Messages.FirstOrDefault(message => message.Id == replyId)?.Text ?? "";
    Console.Write(text[printed..]);
    printed = text.Length;
    if (isDone)
        break;
    await Task.Delay(50);
}
await sending;
Console.WriteLine();
// A failed send ends with a service message instead.
foreach (var message in conversation.Messages.Skip(before).Where(message => message.Id != replyId && message.Role == ConversationRole.ZenMaster))
    Console.WriteLine(message.Text);

static string Ask(string prompt)
{
    Console.Write(prompt);
    return Console.ReadLine()?.Trim() ?? throw new EndOfStreamException("The console input ended.");
}
