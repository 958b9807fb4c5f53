using License.Core;

namespace LicenseCheckerLib;

/// <summary>
/// Where a product looks for its license file.
/// </summary>
/// <remarks>
/// The file lives in a vendor-named folder under <c>%ProgramData%</c>, for example
/// <c>%ProgramData%\Braintec\Drarotec\license.dat</c>; the application folder is searched after it.
/// </remarks>
public sealed class LicenseLocations
{
    /// <summary>Default vendor grouping folder; overridable per vendor.</summary>
    public const string DefaultVendorFolder = "Branovex";

    /// <summary>Default license file name; overridable per product.</summary>
    public const string DefaultFileName = "license.dat";

    /// <summary>
    /// The shared default behaviour: <c>%ProgramData%\Braintec\&lt;productFolder&gt;\license.dat</c>, then the
    /// application folder.
    /// </summary>
    /// <param name="productFolder">Product folder name — required.</param>
    /// <param name="vendorFolder">Vendor grouping folder; defaults to <see cref="DefaultVendorFolder"/>.</param>
    /// <param name="fileName">License file name; defaults to <see cref="DefaultFileName"/>.</param>
    /// <param name="applicationDirectory">Folder the host program runs from; defaults to the application base directory.</param>
    public LicenseLocations(string productFolder, string vendorFolder = DefaultVendorFolder,
        string fileName = DefaultFileName, string? applicationDirectory = null)
    {
        // Blank or whitespace-only input is refused here, because a blank product folder would put
        // the license straight into the vendor folder.
        if (string.IsNullOrWhiteSpace(productFolder))
            throw new ArgumentException("A product folder name is required.", nameof(productFolder));

        // Trimmed so stray spaces from configuration do not make a second, different folder name.
        ProductFolder = productFolder.Trim();
        // A blank vendor or file name falls back to the default instead of failing, unlike the
        // product folder.
        VendorFolder = string.IsNullOrWhiteSpace(vendorFolder) ? DefaultVendorFolder : vendorFolder.Trim();
        FileName = string.IsNullOrWhiteSpace(fileName) ? DefaultFileName : fileName.Trim();
        // Only null selects the base directory; an empty string is kept as given and is combined
        // as it is.
        ApplicationDirectory = applicationDirectory ?? System.AppContext.BaseDirectory;
    }

    /// <summary>The vendor grouping folder, e.g. <c>Branovex</c>.</summary>
    public string VendorFolder { get; }

    /// <summary>The product folder, e.g. <c>Drarotec</c> — this product's own.</summary>
    public string ProductFolder { get; }

    /// <summary>The license file name, e.g. <c>license.dat</c>.</summary>
    public string FileName { get; }

    /// <summary>The folder the host program runs from.</summary>
    public string ApplicationDirectory { get; }

    /// <summary>
    /// Shared per-machine location, outside the per-user folder, so the license does not depend on who happens
    /// to be logged in.
    /// </summary>
    public string ProgramDataDirectory => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
        VendorFolder, ProductFolder);

    /// <summary><see cref="ProgramDataDirectory"/> joined with <see cref="FileName"/>.</summary>
    public string ProgramDataLicensePath => System.IO.Path.Combine(ProgramDataDirectory, FileName);

    /// <summary><see cref="ApplicationDirectory"/> joined with <see cref="FileName"/>.</summary>
    public string ApplicationFolderLicensePath => System.IO.Path.Combine(ApplicationDirectory, FileName);

    /// <summary>
    /// Every path, in preference order.
    /// </summary>
    public IReadOnlyList<string> SearchPaths => new[] { ProgramDataLicensePath, ApplicationFolderLicensePath };

    /// <summary>
    /// Checks every search path and reports a <i>valid</i> licence found at a later location even when an
    /// earlier one is invalid, and says which file that was. A location without a file is passed over.
    /// </summary>
    public LicenseLookup Resolve(string appId) => Resolve(new[] { appId });

    /// <summary>
    /// Order decides: the first valid file wins, and a later valid file beats an earlier invalid
    /// one.
    /// </summary>
    public LicenseLookup Resolve(IReadOnlyCollection<string> acceptedAppIds)
    {
        // Remembers the first file that exists but failed, so its reason, not "missing", reaches
        // the user when nothing is valid.
        LicenseLookup? firstNonMissing = null;
        foreach (var path in SearchPaths)
        {
            // Each path is validated against the whole set of accepted ids, so one call can accept
            // a current and a previous id.
            var result = LicenseChecker.Validate(acceptedAppIds, path);
            if (result.Status == LicenseStatus.Valid)
                return new LicenseLookup(result, path);
            // A missing file is passed over; only the earliest failure with a file present is
            // kept, later ones are dropped.
            if (result.Status != LicenseStatus.FileNotFound && firstNonMissing == null)
                firstNonMissing = new LicenseLookup(result, path);
        }
        // When no location has a file at all, the result is FileNotFound with a null path, since
        // no single file produced it.
        return firstNonMissing ?? new LicenseLookup(
            new LicenseResult(LicenseStatus.FileNotFound, null), null);
    }
}

/// <summary>The result of checking a license file, together with the file that produced it.</summary>
public sealed record LicenseLookup(LicenseResult Result, string? Path)
{
    /// <summary>
    /// Shortcuts so callers can read the status and payload without reaching through Result.
    /// </summary>
    public bool IsValid => Result.Status == LicenseStatus.Valid;
    public LicensePayload? Payload => Result.Payload;
    public LicenseStatus Status => Result.Status;
}
