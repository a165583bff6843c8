using System.Text;
using ZenDesktop.Core.Authentication;
using ZenDesktop.Core.Networking;

namespace ZenDesktop.Core.Tests;

public class SessionStoreTests
{
    private static PersistedAuthenticationSession Session(DateTimeOffset loginDate) => new(
        "token-123",
        "reader@example.com",
        loginDate,
        [new VirtualCharacterInfoSnapshot("1", "D1", "Sage", "860001", "ZQZAI108")]);

    private static AuthenticationManager Start(string folder) =>
        new(new EncryptedSessionStore(folder), new AppApiClient(() => null, "http://127.0.0.1:9"));

    [Fact]
    public void TheSessionIsEncryptedRestoredAndDroppedOnceThirtyDaysOld()
    {
        using var folder = new TempFolder();
        var store = new EncryptedSessionStore(folder.Path);
        var session = Session(DateTimeOffset.UtcNow.AddDays(-29));
        store.Save(session);

        var saved = File.ReadAllBytes(folder.File("session.bin"));
        // The email must not appear as plain UTF-8 in the saved bytes.
        Assert.DoesNotContain("reader@example.com", Encoding.UTF8.GetString(saved));
        var loaded = store.Load();
        Assert.Equal((session.Token, session.Email, session.LoginDate), (loaded?.Token, loaded?.Email, loaded?.LoginDate));

        var restored = Start(folder.Path);
        Assert.True(restored.IsAuthenticated);
        // The IMEI comes from the character snapshot saved with the session.
        Assert.Equal("860001", restored.CurrentCharacterInfo?.Imei);

        // Thirty days is past the limit, while 29 was kept. The restore signs out and deletes the
        // file.
        store.Save(Session(DateTimeOffset.UtcNow.AddDays(-30)));
        Assert.False(Start(folder.Path).IsAuthenticated);
        Assert.False(File.Exists(folder.File("session.bin")));

        // A damaged file reads as signed out rather than failing the start.
        store.Save(session);
        saved = File.ReadAllBytes(folder.File("session.bin"));
        // Flipping the last byte's bits damages the file.
        saved[^1] ^= 0xFF;
        File.WriteAllBytes(folder.File("session.bin"), saved);
        Assert.Null(store.Load());
        Assert.False(Start(folder.Path).IsAuthenticated);
    }
}
