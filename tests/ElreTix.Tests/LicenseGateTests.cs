/*
 * Checks how the license gate decides the workstation's mode, with the license file in the test
 * output folder as the only input. Each test starts and ends with that file deleted. A test writes
 * the case it needs: no file, a corrupt or wrongly signed file, or a server seat set directly. It
 * then checks the mode, the block reason and what SeatGate and the recheck service report.
 * LicenseGate.Check and SetServerSeat replace LicenseGate.Current, so every later SeatGate sees
 * whatever the last test left there.
 */
using System.Security.Cryptography;
using ElreTix.Licensing;
using ElreTix.Services;
using License.Core;
using LicenseCheckerLib;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace ElreTix.Tests;

/// <summary>
/// The gate reads license.dat from the program folder (LicenseLocations' second location), which
/// for the tests is their own output folder. Tests that touch the gate's state share this collection.
/// </summary>
[Collection("LicenseGate")]
public sealed class LicenseGateTests : IDisposable
{
    /// <summary>
    /// Resolved once per test class. The constructor and Dispose both delete this path, so no test
    /// sees a file left behind by another.
    /// </summary>
    private static readonly string AppFolderLicense = new LicenseLocations(AppIdentity.StorageId).ApplicationFolderLicensePath;

    /// <summary>
    /// File.Delete does nothing when the file is absent, so the first test in a run needs no setup.
    /// </summary>
    public LicenseGateTests() => File.Delete(AppFolderLicense);

    public void Dispose() => File.Delete(AppFolderLicense);

    [Fact]
    public void NoLicenseFileAndNoTrialRecordBlocks()
    {
        // On Windows this branch would write the trial record into the registry.
        if (OperatingSystem.IsWindows()) return;

        // Check both returns the new gate and publishes it as LicenseGate.Current, which the next
        // assertion relies on.
        var gate = LicenseGate.Check();

        Assert.Equal(LicenseMode.Blocked, gate.Mode);
        Assert.Same(gate, LicenseGate.Current);
        Assert.Equal(0, gate.SeatsTotal);
        Assert.StartsWith("No license file (license.dat) was found, and no trial can run", gate.BlockReason);
        // With no file there is no local license; the out text then points the user to the license
        // server instead.
        Assert.Null(LicenseGate.TryLocalLicense(out var line));
        Assert.Contains("license server", line);
    }

    [Theory]
    [InlineData(LicenseStatus.Corrupt)]
    [InlineData(LicenseStatus.InvalidSignature)]
    public void BadLicenseFileBlocksWithItsReason(LicenseStatus status)
    {
        var payload = new LicensePayload { AppId = AppIdentity.LicenseAppId, MachineCode = "machine", ClientName = "Practice" };
        // Corrupt has the right markers around a body that is not base64. InvalidSignature is a
        // properly encoded payload signed with 64 random bytes.
        File.WriteAllText(AppFolderLicense, status == LicenseStatus.Corrupt
            ? "Client name: Practice\n" + LicenseCodec.BeginMarker + "\nnot base64\n" + LicenseCodec.EndMarker
            // Well-formed, but the signature is not the vendor's.
            : LicenseCodec.EncodeFile(payload, LicenseCodec.SerializePayload(payload), RandomNumberGenerator.GetBytes(64)));

        var gate = LicenseGate.Check();

        Assert.Equal(LicenseMode.Blocked, gate.Mode);
        // The block reason is exactly the shared description of that status for this path, so the
        // gate adds nothing of its own.
        Assert.Equal(LicenseText.Describe(new LicenseResult(status), AppFolderLicense), gate.BlockReason);
        Assert.Null(LicenseGate.TryLocalLicense(out _));
    }

    [Fact]
    public void ServerSeatLicensesTheWorkstation()
    {
        // The last two numbers are seats total and this seat; 5 and 2 give "Seat 2 of 5" in the
        // status line below.
        LicenseGate.SetServerSeat(new ServerSeatInfo("http://127.0.0.1:5480", "SRV", "Licensed to Practice", 5, 2));

        Assert.Equal(LicenseMode.Server, LicenseGate.Current.Mode);
        Assert.Equal("Seat 2 of 5 on server SRV (Licensed to Practice)", LicenseGate.Current.ShortStatus);
        // A SeatGate created after SetServerSeat reads the server gate and counts as licensed.
        Assert.True(new SeatGate().Licensed);
    }

    [Fact]
    public async Task RecheckRefusesNewAnalysesOnceTheLicenseFails()
    {
        // The seat starts licensed while the file on disk is damaged, so only the recheck can turn
        // the gate off.
        LicenseGate.SetServerSeat(new ServerSeatInfo("http://127.0.0.1:5480", "SRV", "ok", 1, 1));
        var seatGate = new SeatGate();
        File.WriteAllText(AppFolderLicense, "damaged");
        var recheck = new LicenseRecheckService(seatGate, NullLogger<LicenseRecheckService>.Instance);

        await recheck.StartAsync(CancellationToken.None);
        // ExecuteAsync runs on its own task: wait for its first check.
        for (var i = 0; i < 200 && seatGate.Licensed; i++) await Task.Delay(10);
        await recheck.StopAsync(CancellationToken.None);

        Assert.False(seatGate.Licensed);
        // The seat gate takes its reason from the freshly checked LicenseGate.Current rather than
        // writing its own.
        Assert.Equal(LicenseGate.Current.BlockReason, seatGate.BlockReason);
        Assert.Contains("damaged", seatGate.BlockReason);
    }
}
