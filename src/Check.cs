namespace EvvoRio.Tryghed;

/// <summary>Et enkelt område der er blevet vurderet, og hvor sikkert det ser ud.</summary>
public sealed record Check(string Name, Severity Level, string Detail)
{
    /// <summary>
    /// The discard arm catches Severity values outside the three named members, such as an integer
    /// cast, so Label never throws.
    /// </summary>
    public string Label => Level switch
    {
        Severity.Good     => "✓  Kontrolleret",
        Severity.Warning  => "⚠  Se nærmere",
        Severity.Critical => "!  Kræver opmærksomhed",
        _                 => "?  Ukendt",
    };
}
