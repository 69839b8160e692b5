namespace EvvoRio.Tryghed;

/// <summary>A shortcut on the personal start page; Slot is its place in the 50-field grid.</summary>
internal sealed record HomeLink(Guid Id, string Name, string Url, int? Slot);
