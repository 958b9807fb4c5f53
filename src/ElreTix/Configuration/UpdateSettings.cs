namespace ElreTix.Configuration;

/// <summary>Self-update: where new versions are looked for.</summary>
public sealed class UpdateSettings
{
}
