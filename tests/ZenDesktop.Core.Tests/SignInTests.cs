using ZenDesktop.Core.Authentication;
using ZenDesktop.Core.Characters;
using ZenDesktop.Core.Localization;
using ZenDesktop.Core.Networking;

namespace ZenDesktop.Core.Tests;

[Collection("stand-in")]
public sealed class SignInTests(StandIn standIn)
{
    private (AuthenticationManager Manager, string Folder) NewManager(string? folder = null)
    {
        folder ??= standIn.NewFolder();
        AuthenticationManager? manager = null;
        // The manager is declared first so the client's token callback can read it; the callback
        // reads it on each request.
        manager = new AuthenticationManager(
            new EncryptedSessionStore(folder),
            new AppApiClient(() => manager?.CurrentToken, standIn.ApiBaseUrl));
        return (manager, folder);
    }

    [Fact]
    public async Task SignsInWithThePrintedCodeKeepsTheSessionAndSignsOut()
    {
        // Padding and mixed case pass the check; the address is normalized before it is sent and
        // looked up.
        const string email = " Sage.Reader@Example.com ";
        Assert.True(EmailAddress.IsValid(email));
        Assert.False(EmailAddress.IsValid("sage.reader@example"));
        var (manager, folder) = NewManager();
        var pendingRuns = 0;
        var asked = 0;
        manager.AuthenticationRequired += (_, _) => asked++;
        // While signed out, RequireAuthentication raises AuthenticationRequired once and holds the
        // action instead of running it.
        manager.RequireAuthentication(() => pendingRuns++);
        Assert.Equal((1, 0), (asked, pendingRuns));

        var normalized = EmailAddress.Normalize(email);
        var challenge = await manager.SendOtpAsync(normalized);
        // The retry wait must be shorter than the code's lifetime.
        Assert.True(challenge.RetrySeconds > 0 && challenge.AliveSeconds > challenge.RetrySeconds);
        var result = await manager.LoginAsync(normalized, await standIn.CodeForAsync(normalized));
        Assert.Null(result.CharacterSyncWarningKey);
        Assert.True(manager.IsAuthenticated);
        Assert.Equal(2, manager.VirtualCharacterInfos.Count);
        var sage = manager.CharacterInfo(PetCharacter.EasternSage)!;
        Assert.Equal(PetCharacterPluginRegistry.Get(PetCharacter.EasternSage).ConversationSerialNumber, sage.SerialNumber);
        Assert.Equal(sage.Imei, await manager.CurrentTextChatDeviceImeiAsync());
        manager.ResumePendingAction();
        // The held action runs once; the second resume finds nothing left to run.
        manager.ResumePendingAction();
        Assert.Equal(1, pendingRuns);

        // A second manager over the same folder restores the session without signing in again.
        var restored = NewManager(folder).Manager;
        Assert.True(restored.IsAuthenticated);
        Assert.Equal(normalized, restored.Email);
        Assert.Equal(sage.Imei, restored.CurrentCharacterInfo?.Imei);
        await restored.RefreshCharacterInfosAsync();
        Assert.True(restored.IsAuthenticated);

        restored.SignOut();
        Assert.False(restored.IsAuthenticated);
        Assert.Null(restored.CurrentToken);
        // Signing out also removes the saved session, so a new manager starts signed out.
        Assert.False(NewManager(folder).Manager.IsAuthenticated);
    }

    [Fact]
    public async Task WrongAndUsedCodesAreRefusedWithTheirMessages()
    {
        var email = $"w{Guid.NewGuid():N}@example.com";
        var (manager, _) = NewManager();
        await manager.SendOtpAsync(email);
        var code = await standIn.CodeForAsync(email);
        // Any six-digit value other than the real code.
        var wrong = code == "000000" ? "000001" : "000000";

        var refused = await Assert.ThrowsAsync<AppApiException>(() => manager.LoginAsync(email, wrong));
        Assert.Equal((AppApiErrorKind.ServerCode, 2212, L10nKey.AuthOtpIncorrect), (refused.Kind, refused.ServerCode, refused.MessageKey));
        Assert.False(manager.IsAuthenticated);

        // A wrong try leaves the code alive; once used, it is stale.
        await manager.LoginAsync(email, code);
        manager.SignOut();
        var stale = await Assert.ThrowsAsync<AppApiException>(() => manager.LoginAsync(email, code));
        Assert.Equal(L10nKey.AuthOtpExpired, stale.MessageKey);
    }

    [Fact]
    public async Task AskingForASecondCodeWithinTheRetryWaitIsRefused()
    {
        var email = $"r{Guid.NewGuid():N}@example.com";
        var (manager, _) = NewManager();
        await manager.SendOtpAsync(email);
        // The second request comes straight after the first, inside its retry wait.
        var refused = await Assert.ThrowsAsync<AppApiException>(() => manager.SendOtpAsync(email));
        Assert.Equal(L10nKey.AuthOtpTooFrequent, refused.MessageKey);
    }
}
