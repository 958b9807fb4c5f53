using static ElreTix.Models.DrarotecUser;

namespace ElreTix.Models
{
    /// <summary>What the service reports about the calling key’s owner.</summary>
    public sealed record DrarotecUser(
        string Id,
        string Name,
        string? FirstName,
        string? LastName,
        string? Email,
        string? Phone,
        string? OrganizationId,
        string? Organization)
    {
    }

}
