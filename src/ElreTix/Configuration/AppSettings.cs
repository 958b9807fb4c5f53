namespace ElreTix.Configuration;

public sealed class AppSettings
{
    /// <summary>Older tray-first setting; <see cref="StartHidden"/> falls back to it while <see cref="StartInTray"/> is not set.</summary>
    public bool MinimizeToTray { get; set; }

    /// <summary>
    /// Whether startup opens tray-first (hidden in the notification area). Null means "not set in
    /// this appsettings.json file" — then <see cref="MinimizeToTray"/> decides (see <see cref="StartHidden"/>).
    /// </summary>
    public bool? StartInTray { get; set; }

    /// <summary>
    /// An explicit StartInTray, true or false, always overrides the older MinimizeToTray setting.
    /// </summary>
    public bool StartHidden => StartInTray ?? MinimizeToTray;

    /// <summary>
    /// Shows the in-app Debug console (Logs tab). Default false — for normal operation we use
    /// the tray, notifications and the file log instead of an in-window console.
    /// </summary>
    public bool ShowConsoleTab { get; set; } = false;

    public WatcherSettings Watcher { get; set; } = new();
    public DrarotecSettings Drarotec { get; set; } = new();
    public ReportSettings Report { get; set; } = new();
    public RomexisSettings Romexis { get; set; } = new();
    public LicenseSettings License { get; set; } = new();
    public ServerSettings Server { get; set; } = new();
    public UpdateSettings Update { get; set; } = new();
    public string LogFolder { get; set; } = "Logs";
    public int LogRetentionDays { get; set; } = 30;

    /// <summary>
    /// Show the "Analyses" tab (only studies that actually went up to Drarotec). On by default;
    /// flip off if you only care about the Patients tab.
    /// </summary>
    public bool ShowAnalysesTab { get; set; } = true;

    /// <summary>
    /// Show the "Patients" tab (patients/studies picked up locally, before any upload). On by
    /// default; turn off if you don't need it.
    /// </summary>
    public bool ShowPatientsTab { get; set; } = true;

    /// <summary>
    /// Binds the App section to the options. A list the section names is the list in force: the
    /// binder alone adds the file's items to a class's default list, so such a list is emptied first.
    /// </summary>
    public static void Bind(IServiceCollection services, IConfigurationSection section)
    {
        services.Configure<AppSettings>(a => EmptyListsNamedIn(a, section));
        services.Configure<AppSettings>(section);
    }

    private static void EmptyListsNamedIn(object settings, IConfiguration section)
    {
        foreach (var p in settings.GetType().GetProperties().Where(p => p.CanWrite && section.GetSection(p.Name).Exists()))
        {
            if (p.PropertyType.IsArray)
                p.SetValue(settings, Array.CreateInstance(p.PropertyType.GetElementType()!, 0));
            else if (p.PropertyType.Namespace == typeof(AppSettings).Namespace && p.GetValue(settings) is { } child)
                EmptyListsNamedIn(child, section.GetSection(p.Name));
        }
    }
}

public sealed class WatcherSettings
{
    public string InboxFolder { get; set; } = "";
    public string OutputFolder { get; set; } = "";
    public string ArchiveFolder { get; set; } = "";   // empty = processed/ next to Inbox
    /// <summary>
    /// A value of 0 turns the cleanup off. Ages are counted in whole days.
    /// </summary>
    public int ArchiveRetentionDays { get; set; } = 30;  // delete processed studies older than this (0 = keep)
    public int ReportRetentionDays { get; set; } = 30;   // delete generated reports older than this (0 = keep)
    public string ErrorFolder { get; set; } = "";      // empty = folder "error" next to Inbox
    public int StableSeconds { get; set; } = 5;
    public bool IncludeSubdirectories { get; set; } = true;
    public bool ArchiveAfterProcessing { get; set; } = true;
    public int RescanMinutes { get; set; } = 5;
    /// <summary>How many studies may be sent to Drarotec at the same time (1 = one at a time; 2-3 = faster for many patients; higher may hit the API's rate limits).</summary>
    public int MaxParallelStudies { get; set; } = 1;
}

public sealed class DrarotecSettings
{
    public string BaseUrl { get; set; } = "https://app.drarotec.eu/partner-api";

    /// <summary>EmailPassword = the partner's web login (the same email/password as app.drarotec.eu); exchanged for a time-limited token. ApiKey = send a static partner API key (x-api-key header) instead.</summary>
    [Choices("EmailPassword", "ApiKey")] public string AuthMode { get; set; } = "EmailPassword";

    /// <summary>Anonymous device identifier sent as x-client-host-id, so a partner with several hosts can tell them apart. Any opaque string; the same value is reused on every request from this machine.</summary>
    public string ClientHostId { get; set; } = "ElreTix-for-Drarotec";

    [Choices("AUTO", "CBCT", "PANORAMA", "FMX", "STL")] public string StudyType { get; set; } = "AUTO";
    public bool MergeIntraoralByDate { get; set; } = true;

    /// <summary>
    /// Encoding to assume for a patient-info <c>.txt</c> that is NOT valid UTF-8 (e.g. a legacy
    /// Windows code page). Leave empty to auto-detect from the actual bytes.
    /// </summary>
    public string FallbackTextEncoding { get; set; } = "";

    [Choices("GP_2D", "GP", "STL", "CBCT_ORTHO")] public string AnalysisType2D { get; set; } = "GP_2D";
    [Choices("GP", "STL", "CBCT_ORTHO", "Ask")] public string AnalysisTypeCbct { get; set; } = "GP";

    /// <summary>"Ask" = show a dialog each time (UploadAndAnalyze vs UploadOnly).</summary>
    [Choices("UploadAndAnalyze", "UploadOnly", "Ask")] public string CbctMode { get; set; } = "UploadAndAnalyze";
    public int PollIntervalSeconds { get; set; } = 15;
    public int PollTimeoutMinutes { get; set; } = 60;
    /// <summary>Log a status line every N uploaded files (real progress, not just files/sec).</summary>
    public int ProgressNotifyEveryFiles { get; set; } = 20;
    /// <summary>A per-patient identifier is generated for the API.</summary>
    public bool AutoGeneratePatientId { get; set; } = true;
    public bool RequireBirthDate { get; set; } = true;
    public bool CacheTokenToDisk { get; set; } = true;

    /// <summary>
    /// Rewrite the keys of .dcm files that strict validators reject before upload. Leaves all
    /// clinical data as-is (no pixel/key trimming).
    /// </summary>
    public bool RepairMalformedDicom { get; set; } = true;

    /// <summary>Safety cap on image size: bigger images are scaled down before upload — the upload service rejects very large ones.</summary>
    public int MaxUploadPixels2D { get; set; } = 3000;

    /// <summary>Re-encode compressed DICOM transfer syntaxes to explicit uncompressed before upload. A no-op for plain uncompressed DICOM. Needs the fo-dicom.Codecs package; if it's not installed, the upload falls back to the original files.</summary>
    public bool DecompressDicom { get; set; } = true;

    /// <summary>String (not bool!) because there are three states — an old-style bool true here reads as "Anonymize" (== old behavior). Use <see cref="AnonymizeUploads"/> when all you need is on/off.</summary>
    [Choices(nameof(AnonymizeModes.No), nameof(AnonymizeModes.Encrypt), nameof(AnonymizeModes.Anonymize), Strict = true)]
    public string AnonymizeMode { get; set; } = AnonymizeModes.No;

    /// <summary>
    /// These two flags are mutually exclusive, since Parse returns exactly one mode.
    /// </summary>
    public bool AnonymizeUploads => AnonymizeModes.Parse(AnonymizeMode) == AnonymizeModes.Anonymize;
    public bool EncryptNames => AnonymizeModes.Parse(AnonymizeMode) == AnonymizeModes.Encrypt;

    /// <summary>
    /// True (default): upload names keep their year of birth and a single-letter gender — unless
    /// birth/gender data is missing, then the whole name is hashed. False: plain hash letters, no
    /// age/gender part.
    /// </summary>
    public bool AnonymizeKeepBirthYearAndGender { get; set; } = true;

    /// <summary>
    /// Pepper mixed into the salted pseudonym. Without it anyone who knows the surname and date
    /// can compute the same value. Empty = reduced-protection anonymization and a one-time
    /// warning at startup.
    /// </summary>
    [Secret] public string AnonymizeSalt { get; set; } = "";
}

/// <summary>
/// String constants are used instead of an enum, so that settings holding old bool values still
/// bind.
/// </summary>
public static class AnonymizeModes
{
    public const string No = "No";
    public const string Encrypt = "Encrypt";
    public const string Anonymize = "Anonymize";

    /// <summary>Case-insensitive; an old-style <c>"true"</c> maps to Anonymize, anything unknown to No.</summary>
    public static string Parse(string value) =>
        string.Equals(value, Encrypt, StringComparison.OrdinalIgnoreCase) ? Encrypt
        : string.Equals(value, Anonymize, StringComparison.OrdinalIgnoreCase) ? Anonymize
        : string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ? Anonymize
        : No;
}
