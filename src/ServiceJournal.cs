/*
 * Stores service visits as one JSON array under the given root folder. Append rereads the whole
 * array, adds one visit and rewrites the file. Resolved compares a visit's before and after
 * snapshots.
 */
using System.IO;
using System.Text.Json;

namespace EvvoRio.Tryghed;

internal sealed class ServiceJournal(string root)
{
    private string FilePath => Path.Combine(root, "evvorio-service-v1.json");

    /// <summary>
    /// A missing file or folder, or a literal JSON null, gives an empty list; any other read or
    /// parse error reaches the caller.
    /// </summary>
    internal IReadOnlyList<ServiceVisit> Load()
    {
        try
        {
            return JsonSerializer.Deserialize<ServiceVisit[]>(File.ReadAllText(FilePath)) ?? Array.Empty<ServiceVisit>();
        }
        catch (FileNotFoundException) { return Array.Empty<ServiceVisit>(); }
        catch (DirectoryNotFoundException) { return Array.Empty<ServiceVisit>(); }
    }

    internal void Append(ServiceVisit visit)
    {
        var visits = Load().Append(visit).ToArray();
        Directory.CreateDirectory(root);
        string temporary = Path.Combine(root, $"service-{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(visits));
            File.Move(temporary, FilePath, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>
    /// Yields the names of checks that were Warning or Critical before the visit and have a Good
    /// check of the same name after it. A visit missing either snapshot yields none.
    /// </summary>
    internal static IEnumerable<string> Resolved(ServiceVisit visit)
        => visit.Before is null || visit.After is null
            ? Array.Empty<string>()
            : visit.Before.Checks
                .Where(check => check.Level is Severity.Warning or Severity.Critical)
                .Where(check => visit.After.Checks.Any(after => after.Name == check.Name && after.Level == Severity.Good))
                .Select(check => check.Name);
}
