/*
 * Turns individual Check results into severities, a headline, a score and Danish summary text.
 * Overview and Score both remove Unknown checks before calling Rollup, so missing data is counted
 * separately rather than moving the result. Storage and Uptime rate raw readings.
 */
namespace EvvoRio.Tryghed;

public static class HealthRules
{
    /// <summary>
    /// Takes the highest Severity value and returns Unknown for an empty sequence, which lets
    /// Overview reach its no-checks headline.
    /// </summary>
    public static Severity Rollup(IEnumerable<Check> checks) => checks.Select(check => check.Level).DefaultIfEmpty(Severity.Unknown).Max();

    public static (string Title, string Detail, Severity Level, int UnknownCount) Overview(IReadOnlyList<Check> checks)
    {
        // Five checks with one Unknown and four Good give measured 4, the ℹ headline and status
        // Unknown.
        var unread = checks.Count(check => check.Level == Severity.Unknown);
        var measured = checks.Count - unread;
        var overall = Rollup(checks.Where(check => check.Level != Severity.Unknown));
        var headline = overall == Severity.Critical ? "◆  Noget kræver opmærksomhed"
            : overall == Severity.Warning ? "▲  Noget bør gennemgås"
            : overall == Severity.Good && unread > 0 ? "ℹ  Det, vi kunne tjekke, ser fint ud"
            : overall == Severity.Good ? "●  Alt det tjekkede ser fint ud"
            : "○  Ingen kontroller kunne gennemføres";
        // Never report a green overall state while part of the check could not be read.
        var status = overall == Severity.Good && unread > 0 ? Severity.Unknown : overall;
        return (headline, $"{measured} af {checks.Count} kontroller gav svar.", status, unread);
    }

    /// <summary>Only complete, readable checks affect the score; Windows severity remains separate from missing data.</summary>
    public static int? Score(IReadOnlyList<Check> checks)
    {
        var known = checks.Where(check => check.Level != Severity.Unknown).ToArray();
        // Fewer than three readable checks give no score at all rather than a figure built on too
        // little data.
        if (known.Length < 3) return null;
        // Good counts 100, Warning 50 and anything else 0. Math.Round rounds halves to even, so
        // 87.5 becomes 88, and a Warning rollup then caps 88 at 74.
        var score = (int)Math.Round(known.Average(check => check.Level switch { Severity.Good => 100, Severity.Warning => 50, _ => 0 }));
        // Windows reports critical states that the healthy-majority average would otherwise hide.
        var cap = Rollup(known) switch { Severity.Critical => 49, Severity.Warning => 74, _ => 100 };
        return Math.Min(score, cap);
    }

    public static Severity Storage(long free, long total)
    {
        // A zero or negative total, a negative free value or more free than total is treated as
        // unreadable.
        if (total <= 0 || free < 0 || free > total) return Severity.Unknown;
        if (free < 2L * 1024 * 1024 * 1024) return Severity.Critical;
        // Thresholds are in GiB: under 2 is Critical, and under 10 or below half free is Warning,
        // so 120 GiB free of 500 GiB (24 %) warns.
        if (free < 10L * 1024 * 1024 * 1024 || (double)free / total < 0.50) return Severity.Warning;
        return Severity.Good;
    }

    /// <summary>
    /// Exactly three days of uptime already warns and adds the restart advice.
    /// </summary>
    public static Check Uptime(TimeSpan uptime) => new(
        "Oppetid siden genstart",
        uptime >= TimeSpan.FromDays(3) ? Severity.Warning : Severity.Good,
        $"{uptime.Days} dage, {uptime.Hours} timer og {uptime.Minutes} minutter siden systemstart." +
        (uptime >= TimeSpan.FromDays(3) ? " Gem dit arbejde, og vælg Genstart i Windows." : ""));

    public static string Summary(Severity value) => value switch
    {
        Severity.Critical => "Din computer har et problem, der kræver opmærksomhed.",
        Severity.Warning => "Vi har fundet noget, du bør kigge på.",
        Severity.Good => "Din computer ser ud til at have det godt.",
        _ => "Vi har endnu ikke nok oplysninger til at vurdere computeren.",
    };
}
