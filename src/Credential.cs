namespace EvvoRio.Tryghed;

/// <summary>One saved login; the Id keeps an entry apart when it is edited or restored.</summary>
internal sealed record Credential(Guid Id, string Site, string User, string Password);
