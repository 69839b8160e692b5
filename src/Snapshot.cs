/*
 * Captures a machine's state at one moment; Status recomputes the overall severity from Checks
 * every time it is read.
 */
namespace EvvoRio.Tryghed;

using System;
using System.Collections.Generic;

public sealed record Snapshot(
    DateTimeOffset Captured,
    string Windows,
    string Hardware,
    string Uptime,
    IReadOnlyList<DriveStatus> Drives,
    IReadOnlyList<Check> Checks,
    string Battery)
{
    public Severity Status => HealthRules.Rollup(Checks);
}
