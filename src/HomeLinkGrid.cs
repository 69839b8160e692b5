namespace EvvoRio.Tryghed;

/// <summary>
/// Places stored shortcuts on the 50-field start page, so every link has its own slot.
/// </summary>
internal static class HomeLinkGrid
{
    private const int Slots = 50;

    /// <summary>
    /// PersonalHome keys a dictionary by slot, so every link returned has a slot in 0–49 and no
    /// slot is held twice. Links with a valid slot are placed first, so a link without one never
    /// pushes a stored position aside; the rest take the lowest free slots in file order.
    /// </summary>
    internal static HomeLink[] Ordered(IEnumerable<HomeLink> links)
    {
        // Only the first 50 links fit the grid; later ones are dropped before any slot is given.
        var kept = links.Take(Slots).ToArray();
        var taken = new HomeLink?[Slots];
        var moving = new List<HomeLink>();
        foreach (var link in kept)
        {
            if (link.Slot is int slot && slot >= 0 && slot < Slots && taken[slot] is null) taken[slot] = link;
            else moving.Add(link);
        }
        // At most 50 links were kept, so each moving link finds a free slot.
        var free = 0;
        foreach (var link in moving)
        {
            while (taken[free] is not null) free++;
            taken[free] = link with { Slot = free };
        }
        return taken.OfType<HomeLink>().ToArray();
    }
}
