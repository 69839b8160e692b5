/*
 * Tests the pure rules in HealthRules: how Overview rolls up several checks, when Score gives a
 * number, the storage levels for free and total bytes, and the uptime limit. The Checks helper
 * builds one Check per given level, named "Tjek 0", "Tjek 1" and so on, with empty details.
 */
namespace EvvoRio.Tryghed.Tests;

public class HealthRulesTests
{
    private static Check[] Checks(params Severity[] levels) => levels.Select((level, index) => new Check($"Tjek {index}", level, "")).ToArray();

    [Fact]
    public void OverviewNeverReportsGoodWhileACheckIsUnanswered()
    {
        var overview = HealthRules.Overview(Checks(Severity.Good, Severity.Good, Severity.Unknown));

        // An unanswered check keeps the overview from showing Good.
        Assert.Equal(Severity.Unknown, overview.Level);
        Assert.Equal(1, overview.UnknownCount);
        // The detail counts answered checks: two Good out of three.
        Assert.Equal("2 af 3 kontroller gav svar.", overview.Detail);
        // A Warning still outranks Unknown, as Severity orders it above.
        Assert.Equal(Severity.Warning, HealthRules.Overview(Checks(Severity.Warning, Severity.Unknown)).Level);
    }

    [Fact]
    public void ScoreNeedsThreeAnswersAndIsCappedByTheWorstLevel()
    {
        // Two answers are too few for a score, so it is null.
        Assert.Null(HealthRules.Score(Checks(Severity.Good, Severity.Good, Severity.Unknown)));
        Assert.Equal(100, HealthRules.Score(Checks(Severity.Good, Severity.Good, Severity.Good)));
        // With three of four checks Good, a Warning still caps the score at 74 and a Critical at
        // 49.
        Assert.Equal(74, HealthRules.Score(Checks(Severity.Good, Severity.Good, Severity.Good, Severity.Warning)));
        Assert.Equal(49, HealthRules.Score(Checks(Severity.Good, Severity.Good, Severity.Good, Severity.Critical)));
    }

    [Theory]
    [InlineData(1L << 30, 100L << 30, Severity.Critical)]
    [InlineData(9L << 30, 10L << 30, Severity.Warning)]
    [InlineData(400L << 30, 1000L << 30, Severity.Warning)]
    [InlineData(60L << 30, 100L << 30, Severity.Good)]
    [InlineData(1L, 0L, Severity.Unknown)]
    public void StorageThresholds(long free, long total, Severity expected) => Assert.Equal(expected, HealthRules.Storage(free, total));

    [Fact]
    public void UptimeOfThreeDaysAsksForARestart()
    {
        // One minute under three days is Good; exactly three days warns, and its detail mentions
        // Genstart.
        var justUnder = HealthRules.Uptime(TimeSpan.FromDays(3) - TimeSpan.FromMinutes(1));
        var three = HealthRules.Uptime(TimeSpan.FromDays(3));

        Assert.Equal(Severity.Good, justUnder.Level);
        Assert.Equal(Severity.Warning, three.Level);
        Assert.Contains("Genstart", three.Detail);
    }
}
