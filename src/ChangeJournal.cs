/*
 * Records describing a captured PC snapshot: installed programs, timestamped changes grouped by
 * category, and whether the update log was read.
 */
using System.Xml.Serialization;
using Linq = System.Linq.Enumerable;

namespace EvvoRio.Tryghed;

internal sealed record InstalledProgram(string Key, string Name, string Version);

internal sealed record PcChange(DateTimeOffset At, string Category, string Detail);

internal sealed record ChangeJournal(DateTimeOffset Captured, InstalledProgram[] Programs, PcChange[] Changes,
	bool UpdateLogRead);
