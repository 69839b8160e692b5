using System.Text.Json;

namespace EvvoRio.Tryghed.Tests;

/// <summary>
/// Tests that point the data folder elsewhere through XDG_DATA_HOME share one collection, so they
/// never run at the same time as each other.
/// </summary>
[CollectionDefinition("DataFolder")]
public sealed class DataFolderCollection { }

[Collection("DataFolder")]
public sealed class LocalDataTests : IDisposable
{
    private readonly string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string folder = Directory.CreateTempSubdirectory("tryghed-data-").FullName;

    // GetFolderPath returns "" for a folder that does not exist, so the temporary one is made first.
    public LocalDataTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        Directory.Delete(folder, recursive: true);
    }

    private static Snapshot Taken(DateTimeOffset time, Severity level) =>
        new(time, "Windows", "", "", [], [new Check("Test", level, "")], "");

    [Fact]
    public void SavedChecksLoadOldestFirst()
    {
        var data = new LocalData();
        Assert.StartsWith(folder, data.Root);
        Assert.Empty(data.Load());
        var first = new DateTimeOffset(2025, 1, 2, 10, 0, 0, TimeSpan.Zero);
        data.Save(Taken(first, Severity.Warning));
        data.Save(Taken(first.AddDays(1), Severity.Good));

        var history = new LocalData().Load();
        Assert.Equal([first, first.AddDays(1)], history.Select(item => item.Time));
        Assert.Equal([Severity.Warning, Severity.Good], history.Select(item => item.Status));
        // No drive matched the Windows drive, so its free space stays unknown.
        Assert.All(history, item => Assert.Null(item.SystemFree));
    }

    [Fact]
    public void MalformedHistoryIsEmpty()
    {
        var data = new LocalData();
        Directory.CreateDirectory(data.Root);
        File.WriteAllText(Path.Combine(data.Root, "sundhedstjek-v1.json"), "{ ikke json");
        Assert.Empty(data.Load());
    }

    [Fact]
    public void ContactIsReadAndMissingFieldsAreBlank()
    {
        var data = new LocalData();
        Assert.Equal(new ContactDetails(), data.Contact);
        Directory.CreateDirectory(data.Root);
        File.WriteAllText(Path.Combine(data.Root, "kontakt-v1.json"),
            JsonSerializer.Serialize(new { Email = "hjaelp@example.com", Phone = "12 34 56 78", Website = (string?)null }));

        var contact = data.Contact;
        Assert.Equal("hjaelp@example.com", contact.Email);
        Assert.Equal("12 34 56 78", contact.Phone);
        Assert.Equal("", contact.OpeningHours);
        Assert.Equal("", contact.Website);
    }
}
