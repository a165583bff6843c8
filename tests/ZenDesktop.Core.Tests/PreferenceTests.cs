/*
 * Checks pet position storage for each device, the JSON preference file behind it, and how
 * IMEI-scoped keys are formed.
 */
using ZenDesktop.Core.Persistence;
using ZenDesktop.Core.Pet;

namespace ZenDesktop.Core.Tests;

public class PreferenceTests
{
    [Fact]
    public void PetPositionIsClampedAndKeptPerDevice()
    {
        using var folder = new TempFolder();
        var store = new PetPositionStore(new PreferenceStore(folder.File("preferences.json")));
        store.Save(new StoredPetPosition(0.5, 0.5));
        // Without a selected device, saving keeps nothing.
        Assert.Null(store.Load());

        store.SelectDeviceImei("860001");
        store.Save(new StoredPetPosition(1.2, -0.3, PetScreenEdge.Right));

        var restarted = new PetPositionStore(new PreferenceStore(folder.File("preferences.json")));
        restarted.SelectDeviceImei(" 860001 ");
        // 1.2 is clamped to 1 and -0.3 to 0, the edge is kept, and the spaces around the IMEI are
        // trimmed.
        Assert.Equal(new StoredPetPosition(1, 0, PetScreenEdge.Right), restarted.Load());
        restarted.SelectDeviceImei("860002");
        Assert.Null(restarted.Load());
    }

    [Fact]
    public void ValuesSurviveARestartAndRemovalsAndBadDataReadAsEmpty()
    {
        using var folder = new TempFolder();
        var path = folder.File("nested/preferences.json");
        var first = new PreferenceStore(path);
        // Two stores over one path see each other's writes.
        var second = new PreferenceStore(path);
        first.SetInt("count", 3);
        first.SetString("name", "sage");
        second.SetStringArray("topics", ["a", "b"]);

        Assert.Equal(3, second.GetInt("count"));
        Assert.Equal(7, second.GetInt("missing", 7));
        Assert.Equal(["a", "b"], first.GetStringArray("topics"));
        // A value of another shape reads as missing rather than throwing.
        Assert.Equal(0, first.GetInt("name"));
        Assert.Null(first.GetJson<StoredPetPosition>("topics"));

        first.SetString("name", null);
        // Setting null removes the value, so it then reads as null or empty.
        first.SetJson<int[]>("topics", null);
        Assert.Null(second.GetString("name"));
        Assert.Empty(second.GetStringArray("topics"));

        File.WriteAllText(path, "{ not json");
        // A file that is not valid JSON reads as empty.
        Assert.Equal(0, new PreferenceStore(path).GetInt("count"));
    }

    /// <summary>
    /// The prefix and the trimmed IMEI are joined with a dot, and a blank or null IMEI gives no
    /// key.
    /// </summary>
    [Theory]
    [InlineData(" 860 ", "p.860")]
    [InlineData("  ", null)]
    [InlineData(null, null)]
    public void KeysAreScopedToANormalizedImei(string? imei, string? key) =>
        Assert.Equal(key, ImeiScopedStorage.PreferenceKey("p", imei));
}
