using ElreTix.Server;

namespace ElreTix.Services;

/// <summary>
/// Keeps the seat RemoteStartup took on the license server: a heartbeat every
/// <see cref="HelloResponse.HeartbeatSeconds"/>, a new acquire (with the previous lease id) when the
/// server no longer knows the lease, and a release on stop. Each answer goes to
/// <see cref="RemoteStartup.State.Apply"/> and to the <see cref="SeatGate"/>, so a lost seat refuses
/// new analyses until it is taken again.
/// </summary>
public sealed class SeatLeaseService(ImagingServerClient client, RemoteStartup.State state, SeatGate gate, ILogger<SeatLeaseService> log)
    : BackgroundService
{
    private DateTime _lastAnswerUtc = DateTime.UtcNow;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var interval = TimeSpan.FromSeconds(Math.Max(1, state.Hello?.HeartbeatSeconds ?? 30));
        while (true)
        {
            try { await Task.Delay(interval, stoppingToken); }
            catch (OperationCanceledException) { return; }
            await BeatAsync(stoppingToken);
        }
    }

    private async Task BeatAsync(CancellationToken ct)
    {
        try
        {
            var res = state.LeaseId is { } id ? await client.HeartbeatAsync(id, ct) : null;
            if (res is null)
            {
                // The lease expired or the server lost it: take the seat again under the old id.
                res = await client.AcquireSeatAsync(state.LeaseId, ct);
                if (res.Granted)
                {
                    state.LeaseId = res.LeaseId;
                    log.LogInformation("Seat re-acquired on the license server ({Used}/{Total} in use).", res.SeatsUsed, res.SeatsTotal);
                }
                else if (gate.Licensed)
                    log.LogWarning("Seat lost on the license server: {Reason}", res.Reason);
            }
            _lastAnswerUtc = DateTime.UtcNow;
            state.Apply(res);
            gate.Set(res.Granted, res.Granted ? "" : res.Reason ?? "No free seat on the license server.");
        }
        catch (ImagingServerException ex)
        {
            // The server frees an unconfirmed seat after SeatTimeoutSeconds; past that this
            // workstation holds none either.
            log.LogWarning("Seat heartbeat failed: {Message}", ex.Message);
            if (DateTime.UtcNow - _lastAnswerUtc > TimeSpan.FromSeconds(state.Hello?.SeatTimeoutSeconds ?? 90))
                gate.Set(false, "The license server has not answered for too long: " + ex.Message);
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        if (state.LeaseId is not { } id) return;
        try
        {
            await client.ReleaseSeatAsync(id, cancellationToken);
            log.LogInformation("Seat released on the license server.");
        }
        catch (Exception ex) when (ex is ImagingServerException or OperationCanceledException)
        {
            // The server frees it after its timeout anyway.
            log.LogWarning("Could not release the seat: {Message}", ex.Message);
        }
    }
}
