namespace ElreTix.Configuration;

/// <summary>
/// The Romexis imaging database: read-only queries that list patients and their images for the
/// Images tab and the license server. The SQL is the site's own (see the README's Romexis section).
/// </summary>
public sealed class RomexisSettings
{
    /// <summary>Show the Images tab and, on the license server, serve the database to workstations.</summary>
    public bool Enabled { get; set; }

    /// <summary>Local = read the database on this machine; Remote = ask the license server (needs License:Mode "Server").</summary>
    [Choices("Local", "Remote")] public string Mode { get; set; } = "Local";

    /// <summary>Database provider: "MySql", anything else means SQL Server.</summary>
    [Choices("SqlServer", "MySql")] public string Provider { get; set; } = "SqlServer";
    public string Host { get; set; } = "localhost";
    /// <summary>SQL Server instance name (Romexis usually installs "ROMEXIS"); ignored for MySql.</summary>
    public string Instance { get; set; } = "ROMEXIS";
    /// <summary>TCP port; 0 = the provider's default.</summary>
    public int Port { get; set; }
    public string Database { get; set; } = "";
    public string User { get; set; } = "";
    [Secret] public string Password { get; set; } = "";
    /// <summary>Windows authentication for SQL Server; User and Password are then ignored.</summary>
    public bool IntegratedSecurity { get; set; }
    /// <summary>Encrypt the SQL Server connection.</summary>
    public bool Encrypt { get; set; }
    public int QueryTimeoutSeconds { get; set; } = 15;
    /// <summary>The most patients one search returns.</summary>
    public int MaxPatients { get; set; } = 200;

    /// <summary>Patient search: parameters @search and @limit; columns PatientId, FirstName, LastName, BirthDate, Sex, LastImageDate, ImageCount.</summary>
    [Multiline] public string PatientQuery { get; set; } = "";

    /// <summary>A patient's images: parameter @patientId; columns ImageId, CaptureDate, ImageType, FilePath and optionally CaptureTime.</summary>
    [Multiline] public string ImageQuery { get; set; } = "";

    /// <summary>Path prefixes rewritten before a stored image path is opened (From → To).</summary>
    public List<RomexisPathMapping> PathMappings { get; set; } = new();
}

/// <summary>One stored-path prefix (From) and the path it is read from on this machine (To).</summary>
public sealed class RomexisPathMapping
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
}

/// <summary>How this installation is licensed.</summary>
public sealed class LicenseSettings
{
    /// <summary>Local = license.dat on this machine (or the trial); Server = a floating seat from the license server.</summary>
    [Choices("Local", "Server")] public string Mode { get; set; } = "Local";
    /// <summary>The license server, e.g. http://romexis-server:5480.</summary>
    public string ServerUrl { get; set; } = "";
    /// <summary>The license server's API key (its Server:ApiKey).</summary>
    [Secret] public string ServerApiKey { get; set; } = "";
}

/// <summary>This installation as the license and imaging server of the practice.</summary>
public sealed class ServerSettings
{
    /// <summary>Serve license seats, the shared settings and (with Romexis enabled) the imaging database.</summary>
    public bool Enabled { get; set; }
    public string ListenUrl { get; set; } = "http://0.0.0.0:5480";
    /// <summary>The key every workstation sends; generated on the first start when empty.</summary>
    [Secret] public string ApiKey { get; set; } = "";
    /// <summary>The settings sections workstations take over from the server.</summary>
    [MultiChoice("Drarotec", "Report")] public string[] SharedSections { get; set; } = ["Drarotec", "Report"];
    /// <summary>How often a workstation confirms its seat.</summary>
    public int SeatHeartbeatSeconds { get; set; } = 30;
    /// <summary>A seat not confirmed for this long is freed.</summary>
    public int SeatTimeoutSeconds { get; set; } = 90;
    /// <summary>Days the access log of the server is kept.</summary>
    public int AccessLogRetentionDays { get; set; } = 90;
}
