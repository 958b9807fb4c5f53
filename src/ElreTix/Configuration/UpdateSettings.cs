namespace ElreTix.Configuration;

/// <summary>Self-update: where new versions are looked for.</summary>
public sealed class UpdateSettings
{
    /// <summary>Address of the signed update manifest (update.json) on the website; empty = no updates from the website. Workstations with License Mode "Server" get their updates from the license server instead.</summary>
    public string ManifestUrl { get; set; } = "";
}
