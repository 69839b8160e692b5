/*
 * Runs FileTools.LargeFiles on throwaway folder trees and checks the report text: it starts with
 * the searched folder, lists the twenty largest files largest first, searches subfolders, does not
 * follow symbolic links to folders, and ends with a message when nothing readable is found. Each
 * test deletes its temporary root in finally, even when an assertion fails.
 */
namespace EvvoRio.Tryghed.Tests;

public class FileToolsTests
{
    [Fact]
    public void LargeFilesListsTheTwentyLargestFirstWithoutFollowingLinks()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var folder = Directory.CreateDirectory(Path.Combine(root, "undersøg")).FullName;
            Directory.CreateDirectory(Path.Combine(folder, "under"));
            // 21 files of 1 to 21 MiB (sparse, so they take no disk space); the largest sits in a subfolder.
            for (var size = 1; size <= 21; size++)
            {
                // Only size 21 goes into "under", so the largest file is found only if subfolders
                // are searched.
                var path = Path.Combine(folder, size == 21 ? "under" : "", $"fil{size:00}.bin");
                using var file = File.Create(path);
                // Each file is size MiB long, for example 21 × 1,048,576 = 22,020,096 bytes.
                file.SetLength(size * 1_048_576L);
            }
            // A link to a folder outside, holding the largest file of all, must not be followed.
            var outside = Directory.CreateDirectory(Path.Combine(root, "udenfor")).FullName;
            using (var file = File.Create(Path.Combine(outside, "kæmpe.bin"))) file.SetLength(100 * 1_048_576L);
            Directory.CreateSymbolicLink(Path.Combine(folder, "genvej"), outside);

            var text = FileTools.LargeFiles(folder, CancellationToken.None);

            Assert.StartsWith($"Mappe: {folder}", text);
            // Each listed file is one line containing " MB   "; 21 files against a limit of twenty
            // leaves exactly 20.
            Assert.Equal(20, text.Split('\n').Count(line => line.Contains(" MB   ")));
            Assert.Contains(Path.Combine("under", "fil21.bin"), text);
            // Comparing positions in the text proves the descending order from largest to smaller.
            Assert.True(text.IndexOf("fil21.bin") < text.IndexOf("fil20.bin") && text.IndexOf("fil20.bin") < text.IndexOf("fil02.bin"));
            // fil01, at 1 MiB the smallest, is the one the limit drops.
            Assert.DoesNotContain("fil01.bin", text);
            // At 100 MiB, kæmpe.bin would head the list if the link were followed.
            Assert.DoesNotContain("kæmpe.bin", text);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void LargeFilesSaysSoWhenThereAreNone()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // An empty folder still yields the report, ending in the "no files" message.
        try { Assert.EndsWith("Der blev ikke fundet nogen filer, der kunne læses.", FileTools.LargeFiles(folder, CancellationToken.None)); }
        finally { Directory.Delete(folder, true); }
    }
}
