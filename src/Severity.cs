namespace EvvoRio.Tryghed;

/// <summary>
/// Ordered from least to most serious, so HealthRules.Rollup can take Max() as the worst level;
/// Unknown, the rollup of no checks, sits below Good.
/// </summary>
public enum Severity { Unknown, Good, Warning, Critical }
