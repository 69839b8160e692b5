/*
 * Tests for ServiceJournal and ServicePdf. A journal in a temporary folder keeps visits in the
 * order they were appended. One visit is saved as a PDF, and the test checks its page count, its
 * footer and that every offset in its cross-reference table is right. Resolved and Preview are
 * tested on snapshots that differ only in their checks.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace EvvoRio.Tryghed.Tests;

public class ServiceHistoryTests
{
    /// <summary>
    /// The snapshot fields are fixed, so only the checks passed in affect Resolved and Preview.
    /// </summary>
    private static Snapshot Measured(params Check[] checks) => new(DateTimeOffset.Now, "Windows 11", "Pc", "1 dag", [], checks, "Ingen batteri");

    [Fact]
    public void VisitsAreKeptInOrderAndSavedAsAPagedPdf()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var journal = new ServiceJournal(root);
            // The 40 lines of work are enough to spill onto a second page, which the "/Count 2"
            // and "Side 2 af 2" asserts need.
            var longWork = string.Join("\n", Enumerable.Range(1, 40).Select(line => $"Trin {line}"));
            // The first visit has null snapshots and a technician name, and it must still be saved
            // and loaded back.
            journal.Append(new ServiceVisit(DateTimeOffset.Now.AddDays(-1), "Første besøg", "", null!, null!, "Anders"));
            journal.Append(new ServiceVisit(DateTimeOffset.Now, longWork, "Ring om en uge", Measured(), Measured()));

            var visits = journal.Load();
            Assert.Equal(["Første besøg", longWork], visits.Select(visit => visit.Work));

            var file = Path.Combine(root, "rapport.pdf");
            ServicePdf.Save(file, visits[1]);
            // Latin1 maps each byte to one character, so an index into this string equals a byte
            // offset in the file, which the xref checks below rely on.
            var pdf = Encoding.Latin1.GetString(File.ReadAllBytes(file));

            Assert.StartsWith("%PDF-1.4", pdf);
            Assert.Contains("/Count 2", pdf);
            // The footer text is looked for hex-encoded, as it is written in the page content.
            Assert.Contains(Convert.ToHexString(Encoding.Latin1.GetBytes("Side 2 af 2")), pdf);
            var xref = Regex.Match(pdf, @"xref\n0 (\d+)\n0000000000 65535 f \n((?:\d{10} 00000 n \n)+)");
            Assert.True(xref.Success);
            var offsets = xref.Groups[2].Value.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(row => int.Parse(row[..10])).ToArray();
            // The count in the xref header includes free entry 0, so there is one fewer in-use row
            // than that count.
            Assert.Equal(int.Parse(xref.Groups[1].Value) - 1, offsets.Length);
            for (var index = 0; index < offsets.Length; index++)
                Assert.StartsWith($"{index + 1} 0 obj\n", pdf[offsets[index]..]);
            // startxref must give the byte offset where the xref table begins, which is the index
            // of the regex match.
            Assert.EndsWith($"startxref\n{xref.Index}\n%%EOF\n", pdf);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void ResolvedNeedsAFindingBeforeAndAGoodCheckAfter()
    {
        var before = Measured(new Check("Antivirus", Severity.Critical, ""), new Check("Genstart", Severity.Warning, ""), new Check("Windows Firewall", Severity.Good, ""));
        var after = Measured(new Check("Antivirus", Severity.Good, ""), new Check("Genstart", Severity.Warning, ""), new Check("Windows Firewall", Severity.Good, ""));

        // Genstart stays at Warning and the firewall was already Good before, so only Antivirus,
        // Critical before and Good after, counts as resolved.
        Assert.Equal(["Antivirus"], ServiceJournal.Resolved(new ServiceVisit(DateTimeOffset.Now, "Arbejde", "", before, after)));
        // With no after snapshot, nothing can count as resolved.
        Assert.Empty(ServiceJournal.Resolved(new ServiceVisit(DateTimeOffset.Now, "Arbejde", "", before, null!)));
    }

    [Fact]
    public void PreviewListsTheSectionsInOrder()
    {
        var before = Measured(new Check("Antivirus", Severity.Critical, ""));
        var after = Measured(new Check("Antivirus", Severity.Good, ""), new Check("Genstart", Severity.Warning, ""));
        var preview = ServicePdf.Preview(new ServiceVisit(new DateTimeOffset(2026, 3, 4, 10, 0, 0, TimeSpan.Zero), "Opdaterede Windows", "Ny backup", before, after, Issue: "Langsom pc"));

        var headings = new[] { "Besøgsdato", "Tekniker", "Kundens opgave", "Udført arbejde", "Sundhedstjek", "Løste fund", "Åbne fund", "Aftalte næste skridt" };
        var positions = headings.Select(heading => preview.IndexOf(heading + "\n", StringComparison.Ordinal)).ToArray();
        Assert.DoesNotContain(-1, positions);
        // The headings must appear in this order. A visit with no technician shows "Ikke
        // registreret".
        Assert.Equal(positions.Order(), positions);
        Assert.Contains("Tekniker\nIkke registreret\n", preview);
        Assert.Contains("Løste fund\nAntivirus\n", preview);
        Assert.Contains("Åbne fund\nGenstart\n", preview);
    }
}
