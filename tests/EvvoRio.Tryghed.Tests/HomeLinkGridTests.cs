/*
 * Tests for how HomeLinkGrid.Ordered places home links in a grid of 50 slots, numbered 0 to 49.
 * Each test builds links, orders them and compares each link's name and slot, or the list of
 * slots, with the expected layout.
 */
namespace EvvoRio.Tryghed.Tests;

public sealed class HomeLinkGridTests
{
    /// <summary>
    /// Each link gets a new Guid and the same address, so only the name and the stored slot differ
    /// between links.
    /// </summary>
    private static HomeLink Link(string name, int? slot) => new(Guid.NewGuid(), name, "https://example.com/", slot);

    [Fact]
    public void MisplacedLinksMoveToTheLowestFreeSlots()
    {
        var ordered = HomeLinkGrid.Ordered([
            Link("uden felt", null),
            Link("fem", 5),
            Link("nul", 0),
            Link("dublet", 5),
            Link("udenfor", 50),
            Link("negativ", -1),
        ]);

        // A stored valid slot wins over a link without one that comes earlier; the rest fill 1, 2, 3, 4.
        Assert.Equal(
            [("nul", 0), ("uden felt", 1), ("dublet", 2), ("udenfor", 3), ("negativ", 4), ("fem", 5)],
            ordered.Select(link => (link.Name, link.Slot!.Value)));
    }

    [Fact]
    public void LinksPastTheFiftiethAreDropped()
    {
        // Link "0" asks for slot 50 and link "50" asks for slot 0. Link "50" is the 51st, so it is
        // dropped even though its slot is valid. Its slot 0 is then free, and link "0" is moved
        // into it, which leaves slots 0 to 49 all filled.
        var ordered = HomeLinkGrid.Ordered(Enumerable.Range(0, 51).Select(index => Link(index.ToString(), 50 - index)));
        Assert.Equal(50, ordered.Length);
        Assert.Equal(Enumerable.Range(0, 50), ordered.Select(link => link.Slot!.Value));
        Assert.DoesNotContain(ordered, link => link.Name == "50");
    }
}
