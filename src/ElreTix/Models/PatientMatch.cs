namespace ElreTix.Models;

/// <summary>A patient record returned by a patient search.</summary>
public sealed record PatientMatch(
    string Uid,
    string PatientId,
    string LastName,
    string FirstName,
    string DateOfBirth,
    string Gender)
{
    /// <summary>Display name combining first and last name.</summary>
    public string DisplayName => string.Join(" ",
    new[] { FirstName, LastName }.Where(s => !string.IsNullOrWhiteSpace(s)));
}
