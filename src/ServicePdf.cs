/*
 * Turns a service visit into titled sections and renders them either as plain preview text or as a
 * hand-built multi-page PDF. Save wraps section values into short lines and packs them onto pages.
 * WritePdf then emits the catalog, page tree, two Helvetica fonts, one page and content stream per
 * page, and the cross-reference table.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace EvvoRio.Tryghed;

internal static class ServicePdf
{
    private static readonly CultureInfo Danish = CultureInfo.GetCultureInfo("da-DK");

    internal static string Preview(ServiceVisit visit)
        => string.Join("\n", Sections(visit).SelectMany(section => new[] { section.Title, section.Value, "" }));

    internal static string Score(Snapshot? snapshot)
        => snapshot is not null && HealthRules.Score(snapshot.Checks) is int score ? $"{score} %" : "Ingen score";

    private static IEnumerable<(string Title, string Value)> Sections(ServiceVisit visit)
    {
        yield return ("Besøgsdato", visit.Finished.ToString("d", Danish));
        yield return ("Tekniker", string.IsNullOrWhiteSpace(visit.Technician) ? "Ikke registreret" : visit.Technician);
        if (!string.IsNullOrWhiteSpace(visit.Issue)) yield return ("Kundens opgave", visit.Issue);
        yield return ("Udført arbejde", visit.Work);
        if (visit.Before is not null || visit.After is not null)
            yield return ("Sundhedstjek", $"Før besøget: {Score(visit.Before)}. Efter besøget: {Score(visit.After)}.");
        var resolved = ServiceJournal.Resolved(visit).ToArray();
        if (resolved.Length > 0) yield return ("Løste fund", string.Join(", ", resolved));
        // Open findings are the after-visit checks still at Warning or Critical; open stays null
        // when there is no after snapshot, so the section is skipped.
        var open = visit.After?.Checks
            .Where(check => check.Level is Severity.Warning or Severity.Critical)
            .Select(check => check.Name)
            .ToArray();
        if (open is { Length: > 0 }) yield return ("Åbne fund", string.Join(", ", open));
        if (!string.IsNullOrWhiteSpace(visit.Next)) yield return ("Aftalte næste skridt", visit.Next);
    }

    private sealed record Line(string Text, bool Heading = false);

    private record struct Output(Stream File);

    internal static void Save(string destination, ServiceVisit visit)
    {
        var lines = new List<Line>();
        foreach (var section in Sections(visit))
        {
            lines.Add(new(section.Title, true));
            // Carriage returns are dropped so CRLF text splits on line feeds alone, and every
            // resulting line is wrapped to at most 55 characters.
            foreach (var original in section.Value.Replace("\r", "").Split('\n').SelectMany(Wrap))
                lines.Add(new(original));
            lines.Add(new(""));
        }

        var pages = new List<List<Line>> { new() };
        foreach (var line in lines)
        {
            var page = pages[^1];
            // A page holds 38 lines, drawn from y = 700 down to 700 − 37 × 16 = 108. A heading
            // that would take the last slot starts a new page instead, so it stays with its text.
            if (page.Count >= 38 || line.Heading && page.Count >= 37)
                pages.Add(page = new());
            page.Add(line);
        }

        // The PDF is written to a uniquely named temporary file beside the destination and then
        // moved over it, so a failed write leaves any existing file unchanged. After a successful
        // move the delete in finally has nothing left to remove.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = File.Create(temporary))
                WritePdf(file, pages);
            File.Move(temporary, destination, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>
    /// Breaks at the last space at or before index 55. For example, a 70-character line with a
    /// space at index 50 yields 50 characters, then the trimmed rest. With no usable space it cuts
    /// hard at 55.
    /// </summary>
    private static IEnumerable<string> Wrap(string input)
    {
        string remaining = input.Replace('\t', ' ').Trim();
        while (remaining.Length > 55)
        {
            int split = remaining.LastIndexOf(' ', 55);
            if (split < 1) split = 55;
            yield return remaining[..split];
            remaining = remaining[split..].TrimStart();
        }
        yield return remaining;
    }

    private static void WritePdf(Stream file, List<List<Line>> pages)
    {
        // Object numbers are fixed: 1 is the catalog, 2 the page tree, and 3 and 4 the regular and
        // bold fonts. Page i (from 0) is object 5 + 2i and its content stream is 6 + 2i, matching
        // the Kids and Contents references.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Count {pages.Count} /Kids [{string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => $"{5 + i * 2} 0 R"))}] >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"
        };
        for (int pageNumber = 0; pageNumber < pages.Count; pageNumber++)
        {
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {6 + pageNumber * 2} 0 R >>");
            var content = new StringBuilder("0.07 0.16 0.27 rg 0 730 595 112 re f\n0.25 0.69 0.88 rg 44 753 45 3 re f\n");
            Text(content, "EVVORIO BY FENNOTRA", 44, 805, 11, true, "0.68 0.87 0.97");
            Text(content, "Servicerapport", 44, 771, 27, true, "1 1 1");
            int y = 700;
            foreach (var line in pages[pageNumber])
            {
                Text(content, line.Text, 44, y, line.Heading ? 11 : 10, line.Heading, line.Heading ? "0.10 0.32 0.52" : "0.12 0.17 0.24");
                y -= 16;
            }
            content.Append("0.78 0.82 0.87 RG 44 65 m 551 65 l S\n");
            Text(content, "EvvoRio by Fennotra  |  evvorio.example", 44, 45, 9, false, "0.27 0.36 0.46");
            Text(content, $"Side {pageNumber + 1} af {pages.Count}", 492, 45, 9, false, "0.27 0.36 0.46");
            string stream = content.ToString();
            // The ASCII byte count equals the stream's real size because Text emits only hex
            // digits and ASCII operators.
            objects.Add($"<< /Length {Encoding.ASCII.GetByteCount(stream)} >>\nstream\n{stream}endstream");
        }

        static void Append(string value, ref Output output) => output.File.Write(Encoding.ASCII.GetBytes(value));
        Output output = new(file);
        Append("%PDF-1.4\n", ref output);
        // Each offset is the byte position where an object starts. The xref table lists them in
        // object order after the required free entry 0, each padded to ten digits.
        var offsets = new List<long>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(output.File.Position);
            Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n", ref output);
        }
        long xref = output.File.Position;
        Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n", ref output);
        foreach (long offset in offsets) Append(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n", ref output);
        Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n", ref output);
    }

    private static void Text(StringBuilder content, string value, int x, int y, int font, bool bold, string rgb)
    {
        // Typographic dashes, apostrophes and quotes are mapped to ASCII before Latin-1 encoding,
        // and the hex string form needs no escaping of parentheses or backslashes.
        value = value.Replace('–', '-').Replace('—', '-').Replace('’', '\'').Replace('“', '"').Replace('”', '"');
        byte[] bytes = Encoding.Latin1.GetBytes(value);
        content.Append($"{rgb} rg BT /{(bold ? "F2" : "F1")} {font} Tf {x} {y} Td <{Convert.ToHexString(bytes)}> Tj ET\n");
    }
}
