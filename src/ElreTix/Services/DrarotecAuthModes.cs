namespace ElreTix.Services;

/// <summary>
/// Maps the AuthMode setting text to a DrarotecAuthMode.
/// </summary>
public static class DrarotecAuthModes
{
    /// <summary>
    /// Lenient by design — an unrecognized value is the default,
    /// so a typo can't brick a live deployment.
    /// </summary>
    public static DrarotecAuthMode Parse(string value)
    {
        // Hyphens, underscores and spaces are removed first, so "api-key", "API_KEY" and "api key"
        // all match "ApiKey". Null counts as blank and gives EmailPassword.
        string normalized = (value ?? "").Trim().Replace("-", "").Replace("_", "").Replace(" ", "");
        return normalized.Equals("ApiKey", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Token", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("OrganizationApiKey", StringComparison.OrdinalIgnoreCase)
            ? DrarotecAuthMode.ApiKey
            : DrarotecAuthMode.EmailPassword;
    }
}
