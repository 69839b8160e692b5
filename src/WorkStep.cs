namespace EvvoRio.Tryghed;

/// <summary>Progress of a long task: how far it has come, in percent, and what it does now.</summary>
internal sealed record WorkStep(double Percent, string Label);
