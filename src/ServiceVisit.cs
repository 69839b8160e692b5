/*
 * Records one finished service visit, with system snapshots taken before and after it.
 */
namespace EvvoRio.Tryghed;

using System;

internal sealed record ServiceVisit(
    DateTimeOffset Finished,
    string Work,
    string Next,
    Snapshot Before,
    Snapshot After,
    string? Technician = null,
    string? Issue = null);
