using System.Data.Common;
using ElreTix.Configuration;
using ElreTix.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MySqlConnector;

namespace ElreTix.Integrations;

/// <summary>
/// Reads the patients and their X-ray images straight out of the local Romexis database
/// (Microsoft SQL Server by default, a MySQL database if configured) with read-only queries,
/// then hands the image files' own paths to the app's normal upload pipeline (no copy).
///
/// See <see cref="RomexisSettings"/> for the configurable SQL statements this needs.
/// </summary>
public sealed class RomexisSource(IOptions<AppSettings> opt, DicomService dicom, ILogger<RomexisSource> log) : IImagingSource
{
    private readonly RomexisSettings _cfg = opt.Value.Romexis;

    /// <summary>
    /// Provider comparison ignores case; any value other than "MySql", including an empty string,
    /// selects SQL Server.
    /// </summary>
    private bool IsMySql => _cfg.Provider.Equals("MySql", StringComparison.OrdinalIgnoreCase);

    public string Description => "Romexis database";
    /// <summary>
    /// The files are read in place from the imaging folders, so the pipeline must never delete them
    /// after upload.
    /// </summary>
    public bool DeletesFetchedFiles => false;

    /// <summary>No copy needed — the paths from <see cref="GetImagesAsync"/> point right at the shared folders.</summary>
    public Task<List<string>> FetchToLocalAsync(string patientId, IReadOnlyList<ImagingImageRow> images, IProgress<int> progress, CancellationToken ct)
        => Task.FromResult(images.Select(i => i.LocalPath).ToList());

    /// <summary>
    /// Builds the SQL Server data source as host, optional \instance, optional ,port. For example,
    /// host "PC", instance "ROMEXIS" and port 1433 give "PC\ROMEXIS,1433". The instance is skipped
    /// when the host already contains a backslash, so a host given as "PC\ROMEXIS" is not doubled.
    /// </summary>
    private string ConfiguredDataSource()
    {
        string dataSource = _cfg.Host;
        if (!string.IsNullOrWhiteSpace(_cfg.Instance) && !dataSource.Contains('\\'))
            dataSource += "\\" + _cfg.Instance.Trim();
        if (_cfg.Port > 0) dataSource += "," + _cfg.Port;
        return dataSource;
    }

    /// <summary>
    /// Returns an open connection owned by the caller, who must dispose it. On failure the
    /// half-built connection is disposed here before the exception propagates.
    /// </summary>
    private async Task<DbConnection> OpenConnectionAsync(CancellationToken ct)
    {
        if (IsMySql)
        {
            var mb = new MySqlConnectionStringBuilder
            {
                Server = _cfg.Host,
                Port = (uint)(_cfg.Port > 0 ? _cfg.Port : 3306),
                Database = _cfg.Database,
                UserID = _cfg.User,
                Password = _cfg.Password,
                ConnectionTimeout = (uint)Math.Max(3, _cfg.QueryTimeoutSeconds),
                DefaultCommandTimeout = (uint)Math.Max(3, _cfg.QueryTimeoutSeconds),
            };
            var conn = new MySqlConnection(mb.ConnectionString);
            try { await conn.OpenAsync(ct); return conn; }
            catch { await conn.DisposeAsync(); throw; }
        }
        else
        {
            var sb = new SqlConnectionStringBuilder
            {
                DataSource = ConfiguredDataSource(),
                InitialCatalog = _cfg.Database,
                ConnectTimeout = Math.Max(3, _cfg.QueryTimeoutSeconds),
                Encrypt = _cfg.Encrypt,
                TrustServerCertificate = true, // Romexis-bundled SQL Express uses a self-signed certificate by default
                ApplicationName = "ElreTix for Drarotec",
            };
            // With integrated security the configured user and password are ignored entirely.
            if (_cfg.IntegratedSecurity) sb.IntegratedSecurity = true;
            else { sb.UserID = _cfg.User; sb.Password = _cfg.Password; }
            var conn = new SqlConnection(sb.ConnectionString);
            try { await conn.OpenAsync(ct); return conn; }
            catch (SqlException ex) when (ex.Number is not (18456 or 4060))
            {
                // 18456 = login failed, 4060 = database doesn't exist — those already say what's wrong;
                // anything else here is usually the host/instance not being reachable.
                await conn.DisposeAsync();
                // Only connection failures other than a login error or a missing database are
                // wrapped with this host/instance hint. Those two are rethrown unchanged by the
                // bare catch below.
                throw new InvalidOperationException(
                    $"Could not connect to SQL Server '{ConfiguredDataSource()}'. Check App:Romexis:Host/Instance (Romexis usually runs as instance \"ROMEXIS\" — the \"SQL Server Browser\" service must be running to resolve it, or set Port to the instance's fixed TCP port), and that TCP/IP is enabled for the instance in SQL Server Configuration Manager.", ex);
            }
            catch { await conn.DisposeAsync(); throw; }
        }
    }

    private DbCommand CreateCommand(DbConnection conn, string sql, params (string Name, object? Value)[] parameters)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = Math.Max(3, _cfg.QueryTimeoutSeconds);
        foreach (var (name, value) in parameters)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            p.Value = value;
            cmd.Parameters.Add(p);
        }
        return cmd;
    }

    // ---- patient search ---------------------------------------------------

    public async Task<List<ImagingPatientRow>> SearchPatientsAsync(string search, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_cfg.PatientQuery))
            throw new InvalidOperationException("App:Romexis:PatientQuery is not configured in appsettings.json.");

        var result = new List<ImagingPatientRow>();
        await using var conn = await OpenConnectionAsync(ct);
        // The limit is at least 1, so a MaxPatients of 0 or less still returns results. The search
        // text is trimmed, while an empty search is passed through to the configured SQL as-is.
        await using var cmd = CreateCommand(conn, _cfg.PatientQuery,
            ("@search", search.Trim()), ("@limit", Math.Max(1, _cfg.MaxPatients)));
        await using var r = await cmd.ExecuteReaderAsync(ct);

        // Column aliases are matched ignoring case. A missing required alias fails before any row
        // is read, and the message lists the columns that actually came back.
        var cols = ColumnMap(r, nameof(_cfg.PatientQuery),
            "PatientId", "FirstName", "LastName", "BirthDate", "Sex", "LastImageDate", "ImageCount");
        while (await r.ReadAsync(ct))
        {
            result.Add(new ImagingPatientRow(
                PatientId: GetString(r, cols["PatientId"]),
                FirstName: GetString(r, cols["FirstName"]),
                LastName: GetString(r, cols["LastName"]),
                BirthDate: GetDateOnly(r, cols["BirthDate"]),
                Sex: NormalizeSex(GetString(r, cols["Sex"])),
                LastImageDate: GetDateTime(r, cols["LastImageDate"]),
                ImageCount: GetInt(r, cols["ImageCount"])));
        }
        log.LogInformation("Romexis: patient search returned {Count} patient(s).", result.Count);
        return result;
    }

    // ---- images for a patient ---------------------------------------------

    public async Task<List<ImagingImageRow>> GetImagesAsync(string patientId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_cfg.ImageQuery))
            throw new InvalidOperationException("App:Romexis:ImageQuery is not configured in appsettings.json.");

        var result = new List<ImagingImageRow>();
        await using var conn = await OpenConnectionAsync(ct);
        await using var cmd = CreateCommand(conn, _cfg.ImageQuery, ("@patientId", patientId));
        await using var r = await cmd.ExecuteReaderAsync(ct);

        // FilePath holds the path as Romexis stored it. MapPath turns it into a path this machine
        // can open.
        var cols = ColumnMap(r, nameof(_cfg.ImageQuery), "ImageId", "CaptureDate", "ImageType", "FilePath");
        // Optional extra column (the packed CaptureTime — see AddRomexisTime). Never required, so
        // an older appsettings.json without a CaptureTime column keeps working unchanged (just
        // without a real capture time).
        int? timeCol = TryGetColumn(r, "CaptureTime");
        while (await r.ReadAsync(ct))
        {
            var path = GetString(r, cols["FilePath"]);
            var localPath = MapPath(path);
            bool exists = false, isRaster = false, isDicom = false;
            long size = 0;
            // An empty mapped path skips probing, so the row keeps FileExists=false and size 0
            // rather than failing.
            if (localPath.Length > 0)
            {
                try
                {
                    exists = File.Exists(localPath);
                    if (exists)
                    {
                        isDicom = dicom.IsDicomFile(localPath);
                        // A DICOM file counts as raster too. Other files are judged by their
                        // leading bytes, not by their extension.
                        isRaster = isDicom || ImageNormalizerService.IsRasterByMagic(localPath);
                        size = new FileInfo(localPath).Length;
                    }
                }
                catch (Exception ex) { log.LogDebug(ex, "Could not probe image file {Path}.", localPath); }
            }
            result.Add(new ImagingImageRow(
                ImageId: GetString(r, cols["ImageId"]),
                CaptureDate: AddRomexisTime(GetDateTime(r, cols["CaptureDate"]), r, timeCol),
                ImageType: GetString(r, cols["ImageType"]),
                SourcePath: path,
                LocalPath: localPath,
                FileExists: exists,
                Supported: isRaster,
                IsDicom: isDicom,
                Size: size));
        }
        // This check runs only when there is no CaptureTime column and more than 3 images, so a
        // few genuinely date-only rows do not trigger the warning. Rows with a null date count as
        // midnight here.
        if (timeCol is null && result.Count > 3)
        {
            bool allMidnight = result.All(i => !i.CaptureDate.HasValue || i.CaptureDate.Value.TimeOfDay == TimeSpan.Zero);
            if (allMidnight)
                log.LogWarning("All image timestamps are 00:00 — the ImageQuery in the settings file is probably outdated (it should compute the time via DATEADD and/or return a CaptureTime column). The settings file is {Path}.", SettingsLocation.ActivePath);
        }
        return result;
    }

    // ---- helpers -----------------------------------------------------------

    /// <summary>
    /// Adds the time of day from the optional CaptureTime column — a packed HHMMSSfff number
    /// (e.g. 122017450 -> 12:20:17) — to a capture date that only carries midnight. A cheap
    /// sanity check (hour&lt;24, minute/second&lt;60) keeps the plain date instead of storing
    /// garbage.
    /// </summary>
    private static DateTime? AddRomexisTime(DateTime? date, DbDataReader r, int? timeCol)
    {
        // A date that is null or already carries a time is returned untouched. Any read or convert
        // error also keeps the plain date.
        if (date is null || timeCol is null) return date;
        var d = date.Value;
        if (d.TimeOfDay != TimeSpan.Zero) return date; // ImageQuery already returned a real time of its own
        try
        {
            if (r.IsDBNull(timeCol.Value)) return date;
            long v = Convert.ToInt64(r.GetValue(timeCol.Value));
            if (v <= 0) return date;
            // Example: 122017450 gives hh = 12, mi = 20, ss = 17. The trailing milliseconds are
            // dropped.
            int hh = (int)(v / 10_000_000), mi = (int)((v / 100_000) % 100), ss = (int)((v / 1000) % 100);
            if (hh > 23 || mi > 59 || ss > 59) return date;
            d = d.AddHours(hh);
            d = d.AddMinutes(mi);
            d = d.AddSeconds(ss);
            return d;
        }
        catch { return date; }
    }

    /// <summary>
    /// Returns the first column whose name matches, ignoring case, or null when there is none.
    /// </summary>
    private static int? TryGetColumn(DbDataReader r, string name)
    {
        for (int i = 0; i < r.FieldCount; i++)
            if (string.Equals(r.GetName(i), name, StringComparison.OrdinalIgnoreCase)) return i;
        return null;
    }

    /// <summary>
    /// Translates a DB-shared path (e.g. "C:/Images/2024/a.dcm" as Romexis records it on its own
    /// host) into a path this machine can actually open (e.g. "\\ROMEXIS-PC\Images\2024\a.dcm") —
    /// see <see cref="RomexisSettings.PathMappings"/>; the most specific matching rule always wins.
    /// </summary>
    public string MapPath(string dbPath)
    {
        // Null or blank input maps to "". Forward slashes are normalized to backslashes before
        // matching.
        if (string.IsNullOrWhiteSpace(dbPath)) return "";
        var p = dbPath.Replace('/', '\\').Trim();
        RomexisPathMapping? best = null;
        foreach (var m in _cfg.PathMappings)
        {
            if (string.IsNullOrWhiteSpace(m.From)) continue;
            var prefix = m.From.Replace('/', '\\').TrimEnd('\\');
            if (!p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            // Requiring a folder boundary stops a rule for "C:\Images" from matching
            // "C:\Images2\a.dcm".
            if (p.Length != prefix.Length && p[prefix.Length] != '\\') continue; // need a folder boundary
            // The longest matching From wins. Ties keep the earlier rule, since only a strictly
            // longer prefix replaces it.
            if (best is null || prefix.Length > best.From.TrimEnd('\\').Length) best = m;
        }
        if (best is null) return p;
        var from = best.From.Replace('/', '\\').TrimEnd('\\');
        var to = best.To.Replace('/', '\\').TrimEnd('\\');
        // The remainder keeps its leading backslash. For example, From "C:/Images/" and To
        // "\\PC\Img" turn "C:\Images\2024\a.dcm" into "\\PC\Img\2024\a.dcm". Off Windows the
        // mapped path takes this machine's separator.
        return (to + p[from.Length..]).Replace('\\', Path.DirectorySeparatorChar);
    }

    private static Dictionary<string, int> ColumnMap(DbDataReader r, string queryName, params string[] required)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // When names are duplicated, the last column with a given name wins.
        for (int i = 0; i < r.FieldCount; i++) map[r.GetName(i)] = i;
        var missing = required.Where(c => !map.ContainsKey(c)).ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException(
                $"App:Romexis:{queryName} must return the column alias(es): {string.Join(", ", missing)} " +
                $"(got: {string.Join(", ", Enumerable.Range(0, r.FieldCount).Select(r.GetName))}). " +
                "Adjust the SQL in appsettings.json — see the README's Romexis section.");
        return map;
    }

    /// <summary>
    /// NULL becomes "", and values are trimmed, so callers never see null.
    /// </summary>
    private static string GetString(DbDataReader r, int i) => r.IsDBNull(i) ? "" : (Convert.ToString(r.GetValue(i))?.Trim() ?? "");
    /// <summary>
    /// NULL becomes 0. A value that does not fit in an int throws.
    /// </summary>
    private static int GetInt(DbDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));

    private static DateTime? GetDateTime(DbDataReader r, int i)
    {
        if (r.IsDBNull(i)) return null;
        var v = r.GetValue(i);
        switch (v)
        {
            case DateTime dt: return dt;
            case DateOnly d: return d.ToDateTime(TimeOnly.MinValue);
            case string s:
                // String dates are parsed with the current culture first. Only strings that fail
                // that parse are tried as a packed YYYYMMDD number, and anything else yields null.
                if (DateTime.TryParse(s, out var parsed)) return parsed;
                return FromRomexisInt(long.TryParse(s, out var num) ? num : 0);
            // Numeric dates are read as packed integers. The decimal and double values are rounded
            // by Convert.ToInt64 before the shape check.
            case int or long or decimal or double: return FromRomexisInt(Convert.ToInt64(v));
            default: return null;
        }
    }

    /// <summary>
    /// Romexis has been observed storing some dates as plain integer YYYYMMDD or
    /// YYYYMMDDHHMMSS — detected by shape, not separately configured, since it's self-evident.
    /// </summary>
    private static DateTime? FromRomexisInt(long v)
    {
        try
        {
            // The two ranges do not overlap: 8-digit values are dates and 14-digit values are
            // date-times. A value in range but invalid, such as 20241345, throws inside the
            // DateTime constructor and yields null.
            if (v is >= 19000101 and <= 21001231)
                return new DateTime((int)(v / 10000), (int)((v / 100) % 100), (int)(v % 100));
            if (v is >= 19000101000000 and <= 21001231235959)
            {
                long datePart = v / 1_000_000, timePart = v % 1_000_000;
                return new DateTime((int)(datePart / 10000), (int)((datePart / 100) % 100), (int)(datePart % 100),
                                    (int)(timePart / 10000), (int)((timePart / 100) % 100), (int)(timePart % 100));
            }
        }
        catch (ArgumentOutOfRangeException) { }
        return null;
    }

    private static DateOnly? GetDateOnly(DbDataReader r, int i)
    {
        var dt = GetDateTime(r, i);
        return dt is null ? null : DateOnly.FromDateTime(dt.Value);
    }

    /// <summary>
    /// Unrecognized values, including an empty string, become "", not "O".
    /// </summary>
    private static string NormalizeSex(string s) => s.Trim().ToUpperInvariant() switch
    {
        "M" or "MALE" or "1" => "M",
        "F" or "FEMALE" or "2" => "F",
        "O" or "OTHER" => "O",
        _ => "",
    };
}
