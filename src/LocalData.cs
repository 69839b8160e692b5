using System.Text.Json;

namespace EvvoRio.Tryghed;

/// <summary>
/// One saved health check in the history; SystemFree is null when the Windows drive was not
/// measured.
/// </summary>
internal sealed record HealthRecord(DateTimeOffset Time, Severity Status, long? SystemFree);

/// <summary>
/// The helpdesk's details as the technician placed them in the contact file; a missing field
/// stays "", so the pages fall back to their own defaults.
/// </summary>
internal sealed record ContactDetails(
    string Email = "",
    string Phone = "",
    string OpeningHours = "",
    string RemoteSupport = "",
    string Website = "");

/// <summary>
/// The app's data folder, with the health history and the helpdesk contact kept in it.
/// </summary>
internal sealed class LocalData
{
    /// <summary>Every page keeps its files here.</summary>
    internal string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvvoRio", "Tryghed");

    private string HistoryFile => Path.Combine(Root, "sundhedstjek-v1.json");
    private string ContactFile => Path.Combine(Root, "kontakt-v1.json");

    /// <summary>
    /// Read on every use, so a contact file placed while the app runs is picked up. Nothing in the
    /// app writes it; a missing or unreadable file, or a field that is null, reads as "".
    /// </summary>
    internal ContactDetails Contact
    {
        get
        {
            ContactDetails? read;
            try { read = JsonSerializer.Deserialize<ContactDetails>(File.ReadAllText(ContactFile)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { read = null; }
            if (read is null) return new ContactDetails();
            // A field written as JSON null arrives as null despite the default, so it is blanked here.
            return new ContactDetails(read.Email ?? "", read.Phone ?? "", read.OpeningHours ?? "",
                read.RemoteSupport ?? "", read.Website ?? "");
        }
    }

    /// <summary>
    /// Oldest first, as the file is appended to; a missing or malformed history is an empty list.
    /// </summary>
    internal IReadOnlyList<HealthRecord> Load()
    {
        try { return JsonSerializer.Deserialize<HealthRecord[]>(File.ReadAllText(HistoryFile)) ?? Array.Empty<HealthRecord>(); }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException or JsonException)
        { return Array.Empty<HealthRecord>(); }
    }

    /// <summary>
    /// Appends one record for a finished check. The Windows drive is found as the storage page
    /// finds it; without it the free space is stored as unknown.
    /// </summary>
    internal void Save(Snapshot snapshot)
    {
        var system = snapshot.Drives.FirstOrDefault(drive =>
            string.Equals(drive.Name, Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase));
        var records = Load().Append(new HealthRecord(snapshot.Captured, snapshot.Status, system?.Free)).ToArray();
        Directory.CreateDirectory(Root);
        // Written to a uniquely named file and moved over the history, so readers only ever see a
        // complete file; the finally removes the leftover if the move never ran.
        string temporary = Path.Combine(Root, $"sundhedstjek-{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(records));
            File.Move(temporary, HistoryFile, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }
}
