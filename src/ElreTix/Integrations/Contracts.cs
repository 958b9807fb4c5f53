namespace ElreTix.Integrations;

/// <summary>One patient row as seen by the integration grid — the same shape whether the
/// source is a local database or a remote server, so the grid never cares which.</summary>
/// <param name="PatientId">The patient's identifier in the source.</param>
public sealed record ImagingPatientRow(
    string    PatientId,
    string?   FirstName,
    string?   LastName,
    DateOnly? BirthDate,
    string?   Sex,
    DateTime? LastImageDate,
    int       ImageCount)
{
    /// <summary>"FirstName LastName" convenience for the grid column.</summary>
    public string DisplayName => string.Join(" ",
        new[] { FirstName, LastName }.Where(s => !string.IsNullOrWhiteSpace(s)));
}

/// <summary>One image row of a patient — the same shape whether the image lives in a local
/// archive or on a remote machine. <see cref="IImagingSource.FetchToLocalAsync"/> turns
/// the rows into paths this machine can read.</summary>
/// <param name="ImageId">The image's identifier in the source.</param>
/// <param name="SourcePath">What the source reports as the image's path or file name,
/// without resolution.</param>
/// <param name="IsDicom">Whether the file is a DICOM dataset.</param>
/// <param name="Size">File size in bytes.</param>
public sealed record ImagingImageRow(
    string    ImageId,
    DateTime? CaptureDate,
    string?   ImageType,
    string?   SourcePath,
    string?   LocalPath,
    bool      FileExists,
    bool      Supported,
    bool      IsDicom = false,
    long      Size    = 0)
{
    /// <summary>Worth uploading: on disk and of a supported format.</summary>
    public bool Uploadable => FileExists && Supported;
}
