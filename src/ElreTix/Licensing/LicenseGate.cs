using System.Globalization;
using System.Runtime.Versioning;
using License.Core;
using LicenseCheckerLib;
using Microsoft.Win32;

namespace ElreTix.Licensing;

/// <summary>
/// The local licence gate: a valid <c>license.dat</c> licenses the installation; without any
/// licence file a trial runs for <see cref="TrialDays"/> days from the first run; anything else
/// blocks. The outcome is kept in <see cref="Current"/>, which the status texts, the seat server
/// and the recheck read.
/// </summary>
public static class LicenseGate
{
    /// <summary>Length of the trial, counted from the first run on this computer.</summary>
    public const int TrialDays = 30;

    /// <summary>Where the first run is recorded (HKLM, or HKCU when HKLM cannot be written); the successor of the pre-1.7.0 trial key.</summary>
    private const string TrialRegSubKey = @"SOFTWARE\" + AppIdentity.VendorFolder + @"\" + AppIdentity.StorageId;
    private const string TrialValueName = "FirstRun";

    /// <summary>The app ids a licence file may carry: this product's and the pre-1.7.0 one.</summary>
    internal static readonly string[] AcceptedAppIds = { AppIdentity.LicenseAppId, AppIdentity.LegacyLicenseAppId };

    /// <summary>Where this product's licence files are looked for, and installed.</summary>
    internal static LicenseLocations Locations => new(AppIdentity.StorageId, AppIdentity.VendorFolder);

    private static volatile GateResult _current =
        new(LicenseMode.Blocked, BlockReason: "The license has not been checked yet.");

    /// <summary>The last outcome: of <see cref="Check"/>, <see cref="TryLocalLicense"/> or <see cref="SetServerSeat"/>.</summary>
    public static GateResult Current => _current;

    /// <summary>Runs the local gate and stores the result in <see cref="Current"/>. Never throws.</summary>
    public static GateResult Check()
    {
        GateResult result;
        try
        {
            var (file, path) = Resolve();
            result = file.Status switch
            {
                LicenseStatus.Valid => new GateResult(LicenseMode.Licensed, file.Payload),
                LicenseStatus.FileNotFound => Trial(),
                _ => new GateResult(LicenseMode.Blocked, file.Payload, BlockReason: LicenseText.Describe(file, path)),
            };
        }
        catch (Exception ex)
        {
            result = new GateResult(LicenseMode.Blocked, BlockReason: "The license could not be checked: " + ex.Message);
        }
        return _current = result;
    }

    /// <summary>
    /// Remote mode: a valid local licence gives Licensed (and becomes <see cref="Current"/>), so
    /// no server seat is needed; anything else gives null, never a trial. <paramref name="line"/>
    /// says which it was.
    /// </summary>
    public static GateResult? TryLocalLicense(out string line)
    {
        try
        {
            var (file, path) = Resolve();
            if (file.IsValid)
            {
                line = "Local license: " + LicenseText.Describe(file, path) + " No server seat is needed.";
                return _current = new GateResult(LicenseMode.Licensed, file.Payload);
            }
            line = "No valid local license (" + LicenseText.Describe(file, path) + ") — licensed through the license server.";
        }
        catch (Exception ex)
        {
            line = "The local license could not be checked (" + ex.Message + ") — licensed through the license server.";
        }
        return null;
    }

    /// <summary>A seat held on the license server; the status texts then show the server's counts.</summary>
    public static void SetServerSeat(ServerSeatInfo info) => _current = new GateResult(LicenseMode.Server, Server: info);

    /// <summary>This computer's machine code, or a note why there is none. Never throws.</summary>
    public static string SafeMachineId()
    {
        try
        {
            return LicenseChecker.GetMachineId();
        }
        catch (Exception ex)
        {
            return "(unavailable: " + ex.Message + ")";
        }
    }

    /// <summary>
    /// The licence files in order: this product's locations, then the pre-1.7.0 licence folder. A
    /// valid file wins wherever it is; otherwise the first file that exists but failed, else
    /// FileNotFound. Path names the file for the message.
    /// </summary>
    private static (LicenseResult File, string Path) Resolve()
    {
        var locations = Locations;
        var found = locations.Resolve(AcceptedAppIds);
        if (found.IsValid)
            return (found.Result, found.Path!);

        var legacyPath = Path.Combine(AppIdentity.LegacyLicenseFolder, locations.FileName);
        var legacy = LicenseChecker.Validate(AcceptedAppIds, legacyPath);
        if (legacy.IsValid || (found.Path is null && legacy.Status != LicenseStatus.FileNotFound))
            return (legacy, legacyPath);
        return (found.Result, found.Path ?? locations.FileName);
    }

    /// <summary>Trial while the first run recorded is less than <see cref="TrialDays"/> days ago; blocked once it ends or when no record can be kept.</summary>
    private static GateResult Trial()
    {
        var noFile = $"No license file ({LicenseLocations.DefaultFileName}) was found";
        var firstRun = OperatingSystem.IsWindows() ? TrialStart() : null;
        if (firstRun is null)
            return new GateResult(LicenseMode.Blocked,
                BlockReason: noFile + ", and no trial can run because its start cannot be recorded on this computer.");

        var left = Math.Clamp(TrialDays - (DateTime.Today - firstRun.Value).Days, 0, TrialDays);
        return left > 0
            ? new GateResult(LicenseMode.Trial, TrialDaysRemaining: left)
            : new GateResult(LicenseMode.Blocked,
                BlockReason: $"{noFile}, and the {TrialDays}-day trial ended on {firstRun.Value.AddDays(TrialDays):yyyy-MM-dd}.");
    }

    /// <summary>
    /// The first-run date: the earliest one recorded in either hive (so removing one record does
    /// not restart the trial), else today, recorded now. Null when it cannot be recorded; an
    /// unreadable record counts as a trial long over.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static DateTime? TrialStart()
    {
        DateTime? earliest = null;
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            try
            {
                using var key = hive.OpenSubKey(TrialRegSubKey);
                if (key?.GetValue(TrialValueName) is not { } value) continue;
                var date = DateTime.TryParseExact(value.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var d) ? d : DateTime.MinValue;
                if (earliest is null || date < earliest) earliest = date;
            }
            catch { /* no right to read this hive: the other one decides */ }
        }
        if (earliest is not null) return earliest;

        var today = DateTime.Today;
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            try
            {
                using var key = hive.CreateSubKey(TrialRegSubKey, writable: true);
                key.SetValue(TrialValueName, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                return today;
            }
            catch { /* HKLM needs administrator rights: HKCU next */ }
        }
        return null;
    }
}
