using System.IO;
using System.Text.Json;

namespace EvvoRio.Tryghed;

internal sealed record Preferences(
    bool Light = false,
    bool LargeText = false,
    bool DisableMotion = false,
    bool WeeklyCheck = false,
    bool BackupReminder = false,
    bool ScanReminder = false,
    bool RestartReminder = false,
    DateTimeOffset? LastBackupAcknowledged = null,
    DateTimeOffset? LastScan = null,
    bool HideTips = false,
    bool OsNotifications = true,
    bool ScanNotifications = true,
    bool HealthNotifications = true)
{
    /// <summary>
    /// The file name carries a version suffix, so a changed layout can be given a new name rather
    /// than read into the old shape.
    /// </summary>
    private static string FilePath(string root) => Path.Combine(root, "visning-v1.json");

    /// <summary>
    /// A missing, unreadable or malformed file, or a literal JSON null, gives the defaults, so the
    /// window always opens; fields absent from the file take their default values.
    /// </summary>
    internal static Preferences Load(string root)
    {
        try { return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath(root))) ?? new Preferences(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return new Preferences(); }
    }

    internal void Save(string root)
    {
        Directory.CreateDirectory(root);
        // Writing to a uniquely named temporary file and then moving it over the target means
        // readers only ever see a complete file; the finally deletes the leftover if the move
        // never ran.
        string temporary = Path.Combine(root, $"visning-{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(this));
            File.Move(temporary, FilePath(root), overwrite: true);
        }
        finally { File.Delete(temporary); }
    }
}
