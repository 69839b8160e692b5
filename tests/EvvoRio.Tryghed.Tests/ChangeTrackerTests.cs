
/*
 * Tests ChangeTracker.Compare, which turns the previous journal (or null), the current program
 * list, the installed updates and the capture time into a new ChangeJournal. The tests fix three
 * rules: a first capture is only a baseline, program changes are appended after the earlier ones,
 * and only updates installed after the previous capture are listed.
 */
namespace EvvoRio.Tryghed.Tests;

public class ChangeTrackerTests
{
    /// <summary>
    /// Fixed UTC instants one week apart, so Before plays the previous capture and Now the current
    /// one.
    /// </summary>
    private static readonly DateTimeOffset Before = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset Now = new(2025, 3, 8, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void FirstCaptureIsABaselineWithoutChanges()
    {
        var journal = ChangeTracker.Compare(null, [new("HKCU\\a", "Avis", "1.0")],
            [new("KB1", "Update", Now.AddDays(-1))], true, Now);

        Assert.Empty(journal.Changes);
        Assert.Equal(Now, journal.Captured);
        Assert.Single(journal.Programs);
    }

    [Fact]
    public void CompareAddsProgramChangesToTheEarlierOnes()
    {
        var earlier = new PcChange(Before, "Installeret", "Gammel 1");
        var previous = new ChangeJournal(Before,
            [new("HKLM64\\a", "Avis", "1.0"), new("HKLM64\\b", "Bank", "2.0"), new("HKLM32\\c", "Cykel", "3.0")], [earlier], true);

        // Avis goes from 1.0 to 1.1, Bank disappears, Cykel is unchanged and Dans is new with an
        // empty version.
        var journal = ChangeTracker.Compare(previous,
            [new("HKLM64\\a", "Avis", "1.1"), new("HKLM32\\c", "Cykel", "3.0"), new("HKCU\\d", "Dans", "")], [], true, Now);

        // Earlier entries come first, then updated, installed and removed; unchanged Cykel adds
        // nothing, and Dans is shown without a version.
        Assert.Equal(
            [earlier, new(Now, "Opdateret", "Avis 1.0 → 1.1"), new(Now, "Installeret", "Dans"), new(Now, "Fjernet", "Bank 2.0")],
            journal.Changes);
        // Programs holds the current list only, without the removed Bank.
        Assert.Equal(3, journal.Programs.Length);
    }

    [Fact]
    public void CompareListsOnlyUpdatesInstalledAfterThePreviousCapture()
    {
        var previous = new ChangeJournal(Before, [], [], true);
        var later = new InstalledUpdate("KB2", "Security Update", Before.AddDays(2));

        // KB1, two days before the previous capture, is left out; KB2 is dated at its install
        // time, not at Now.
        var journal = ChangeTracker.Compare(previous, [], [new("KB1", "Update", Before.AddDays(-2)), later], true, Now);

        Assert.Equal([new PcChange(later.InstalledOn, "Windows-opdatering", "KB2 Security Update")], journal.Changes);
    }
}
