namespace ElreTix.Services.Updates;

/// <summary>What an update check found: the available offer, if any, plus a status message.</summary>
public sealed record UpdateCheckResult(UpdateOffer? Offer, string Message);
