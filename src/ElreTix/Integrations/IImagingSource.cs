namespace ElreTix.Integrations;

/// <summary>
/// Where a case's DICOM images come from when they are not in a local directory —
/// a folder on an image server, or PACS queried over the network.
/// This type only supplies rows and their files.
/// </summary>
public interface IImagingSource
{
    /// <summary>
    /// Description is the text shown to the operator for this source.
    /// </summary>
    string Description { get; }
    Task<List<ImagingPatientRow>> SearchPatientsAsync(string search, CancellationToken ct);
    Task<List<ImagingImageRow>> GetImagesAsync(string patientId, CancellationToken ct);

    /// <summary>Copies the chosen images onto local storage and returns the local paths.</summary>
    Task<List<string>> FetchToLocalAsync(string patientId, IReadOnlyList<ImagingImageRow> images, IProgress<int> progress, CancellationToken ct);

    /// <summary>
    /// True when the fetched files are copies the program owns and deletes itself.
    /// </summary>
    bool DeletesFetchedFiles { get; }
}
