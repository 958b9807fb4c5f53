/*
 * Turns the outcome of a license check (mode, optional license payload, trial days, block reason,
 * server seat data) into values for the app: whether it may run, its seat allowance, days left
 * before expiry, and status text. Each derived property switches on Mode, so a field matters only
 * in the mode that reads it.
 */
using System;
using System.Globalization;
using License.Core;
using static ElreTix.Licensing.GateResult;

namespace ElreTix.Licensing;

public sealed record GateResult(
    LicenseMode Mode,
    LicensePayload? Payload = null,
    int TrialDaysRemaining = 0,
    string BlockReason = "",
    ServerSeatInfo? Server = null
)
{
    /// <summary>
    /// Any mode other than Blocked counts as allowed.
    /// </summary>
    public bool Allowed => Mode != LicenseMode.Blocked;

    /// <summary>Concurrent-seat allowance for the mode: Licensed → the payload’s
    /// `seats` (missing → 1); Trial → 1; else 0.</summary>
    public int SeatsTotal => Mode switch
    {
        LicenseMode.Licensed => Math.Max(1, Payload?.Seats ?? 1),
        LicenseMode.Trial => 1,
        _ => 0,
    };

    public int? LicenseDaysRemaining
    {
        get
        {
            // Gives a value only in Licensed mode with an Expires string in exact yyyy-MM-dd form;
            // otherwise null.
            if (Mode == LicenseMode.Licensed
                && Payload?.Expires is { } e
                && DateTime.TryParseExact(e, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var d))
            {
                // Counts calendar days from today's local date, clamped at 0: an expiry two days
                // ahead gives 2, and a past expiry gives 0.
                return Math.Max(0, (int)(d.Date - DateTime.Now.Date).TotalDays);
            }
            return null;
        }
    }

    /// <summary>
    /// Licensed text shows the expiry when it parses, otherwise the seat count if one is set.
    /// </summary>
    public string ShortStatus => Mode switch
    {
        LicenseMode.Trial =>
            $"TRIAL — {TrialDaysRemaining} day{(TrialDaysRemaining == 1 ? "" : "s")} left",
        LicenseMode.Licensed => LicenseDaysRemaining is int d
            ? $"Licensed to {Payload?.ClientName} — expires {Payload?.Expires} ({d} day{(d == 1 ? "" : "s")})"
            : $"Licensed to {Payload?.ClientName}"
              + (Payload?.Seats is int s ? $" — {s} concurrent seat{(s == 1 ? "" : "s")}" : ""),
        LicenseMode.Server when Server is { } srv =>
            $"Seat {srv.SeatsUsed} of {srv.SeatsTotal} on server {srv.ServerName} ({srv.ServerStatus})",
        LicenseMode.Server => "Licensed via the license server",
        _ => "Not licensed",
    };

    /// <summary>String suffix appended to the main form’s title.</summary>
    public string TitleSuffix => Mode switch
    {
        LicenseMode.Licensed => LicenseDaysRemaining is int d && d <= 30
            ? $" — licensed to {Payload!.ClientName} (expires in {d} day{(d == 1 ? "" : "s")})"
            : $" — licensed to {Payload!.ClientName}",
        LicenseMode.Trial => $" — TRIAL: {TrialDaysRemaining} day{(TrialDaysRemaining == 1 ? "" : "s")} remaining",
        LicenseMode.Server => this.Server is { } srv
            ? $" — server {srv.ServerName}, seat {srv.SeatsUsed}/{srv.SeatsTotal}"
            : " — via license server",
        _ => "",
    };
}
