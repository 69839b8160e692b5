namespace EvvoRio.Tryghed;

internal static class FileTools
{
    /// <summary>
    /// Walks the folder and its subfolders for the 20 largest files. Links are skipped, so a link to
    /// another folder or drive is never followed, and folders that deny access are passed over.
    /// </summary>
    internal static string LargeFiles(string folder, CancellationToken token)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        // A min-heap of at most 20 keeps memory flat however many files the folder holds.
        var largest = new PriorityQueue<string, long>();
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", options))
        {
            token.ThrowIfCancellationRequested();
            long length;
            // A file removed or locked after it was listed is skipped.
            try { length = file.Length; }
            catch (IOException) { continue; }
            if (largest.Count < 20) largest.Enqueue(file.FullName, length);
            else largest.EnqueueDequeue(file.FullName, length);
        }
        if (largest.Count == 0) return $"Mappe: {folder}\n\nDer blev ikke fundet nogen filer, der kunne læses.";
        var lines = largest.UnorderedItems.OrderByDescending(item => item.Priority)
            .Select(item => $"{item.Priority / 1_048_576.0:N1} MB   {Path.GetRelativePath(folder, item.Element)}");
        return $"Mappe: {folder}\n\nDe største filer, størst først\n{string.Join("\n", lines)}";
    }
}
