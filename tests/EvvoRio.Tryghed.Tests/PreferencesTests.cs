/*
 * Round-trip tests for Preferences in a temporary folder. A saved value must load back equal, and
 * a missing, malformed or null file must load as the default Preferences.
 */
namespace EvvoRio.Tryghed.Tests;

public sealed class PreferencesTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("tryghed-prefs-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void SavedPreferencesLoadBack()
    {
        var saved = new Preferences(Light: true, LastScan: new DateTimeOffset(2025, 3, 4, 5, 6, 7, TimeSpan.Zero), OsNotifications: false);
        saved.Save(root);
        Assert.Equal(saved, Preferences.Load(root));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ ødelagt")]
    [InlineData("null")]
    public void MissingOrBrokenFileGivesDefaults(string? content)
    {
        // With null no file is written, which covers the missing case. The JSON literal "null"
        // must also give the defaults.
        if (content is not null) File.WriteAllText(Path.Combine(root, "visning-v1.json"), content);
        Assert.Equal(new Preferences(), Preferences.Load(root));
    }
}
