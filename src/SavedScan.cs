/*
 * Pairs one Check result with its recording time and a Full flag.
 */
namespace EvvoRio.Tryghed;

internal sealed record SavedScan(DateTimeOffset Recorded, bool Full, Check Result);
