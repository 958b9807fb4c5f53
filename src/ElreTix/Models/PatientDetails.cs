using License.Core;
using System;
using System.Linq;
using static ElreTix.Models.PatientDetails;

namespace ElreTix.Models
{
    /// <summary>One row of the patient-management table.</summary>
    public sealed record PatientDetails(
        string Uid,
        string PatientId,
        string LastName,
        string FirstName,
        string DateOfBirth,
        string Gender,
        string? CreatedAt = null,
        string? UpdatedAt = null)
    {
        /// <summary>Sex label for display ("Male"/"Female"/"").</summary>
        public string SexLabel => Gender?.ToLowerInvariant() switch
        {
            "male" => "Male",
            "female" => "Female",
            _ => ""
        };

        /// <summary>Most recent change timestamp (defaults to MinValue for unknown).</summary>
        public DateTimeOffset LastChange =>
            DateTimeOffset.TryParse(UpdatedAt, out var u) ? u :
            DateTimeOffset.TryParse(CreatedAt, out var c) ? c : DateTimeOffset.MinValue;

        /// <summary>"FirstName LastName" for list/banner display.</summary>
        public string DisplayName => string.Join(" ",
            new[] { FirstName, LastName }.Where(s => !string.IsNullOrWhiteSpace(s)));

        /// <summary>Map to the encoder’s existing record.</summary>
        public PatientInfo ToPatientInfo() => new()
        {
            ExternalId = PatientId,
            FirstName = FirstName,
            LastName = LastName,
            BirthDate = DateOnly.TryParse(DateOfBirth, out var d) && d.Year > 1900 ? d : null,
            Sex = Gender?.ToLowerInvariant() switch
            {
                "male" => "M",
                "female" => "F",
                _ => ""
            }
        };
    }
}
