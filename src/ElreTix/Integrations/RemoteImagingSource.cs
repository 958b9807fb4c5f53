using System.IO;
using ElreTix.Services;
using ElreTix.Server;
using Microsoft.Extensions.Logging;

namespace ElreTix.Integrations;

/// <summary>
/// Searches the license server's archive: patients and their images come from the
/// server, and images are downloaded into a session folder under <see cref="TempRoot"/>
/// (<see cref="IImagingSource.DeletesFetchedFiles"/>).
/// </summary>
public sealed class RemoteImagingSource : IImagingSource
{
    private readonly ImagingServerClient _client;
    private readonly ILogger<RemoteImagingSource> _log;

    public RemoteImagingSource(ImagingServerClient client, ILogger<RemoteImagingSource> log)
    {
        _client = client;
        _log    = log;
    }

    public string Description => $"ElreTix server {new Uri(_client.ServerUrl).Host}";
    public bool DeletesFetchedFiles => true;

    /// <summary>Parent of every per-fetch session folder.</summary>
    public static string TempRoot =>
        Path.Combine(Path.GetTempPath(), "ElreTix-for-Drarotec", "remote");

    /// <inheritdoc/>
    public async Task<List<ImagingPatientRow>> SearchPatientsAsync(string? search, CancellationToken ct)
        => (await _client.SearchPatientsAsync(search, ct))
           .Select(p => new ImagingPatientRow(p.PatientId, p.FirstName, p.LastName,
                                              p.BirthDate, p.Sex, p.LastImageDate, p.ImageCount))
           .ToList();

    /// <inheritdoc/>
    public async Task<List<ImagingImageRow>> GetImagesAsync(string patientId, CancellationToken ct)
        => (await _client.GetImagesAsync(patientId, ct))
           .Select(i => new ImagingImageRow(i.ImageId, i.CaptureDate, i.ImageType,
                                            i.FileName, "", i.FileExists, i.Supported,
                                            i.IsDicom, i.Size))
           .ToList();

    /// <summary>Downloads the images into a fresh folder under <see cref="TempRoot"/> and
    /// returns their local paths. The folder name carries a timestamp and part of a GUID,
    /// so two fetches in the same second do not share a folder. If a download fails,
    /// the folder is removed and the error is rethrown.</summary>
    public async Task<List<string>> FetchToLocalAsync(
        string                     patientId,
        IReadOnlyList<ImagingImageRow> images,
        IProgress<int>?            progress,
        CancellationToken          ct)
    {
        // Each fetch gets its own folder, named from the sanitized patient id, the local time to
        // the second and the first 8 hex digits of a new GUID. For example, patient id "A/1"
        // becomes a folder starting with "A_1-".
        var folder = Path.Combine(TempRoot,
            $"{Sanitize(patientId)}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}");
        var paths  = new List<string>(images.Count);
        var done   = 0;
        try
        {
            foreach (var img in images)
            {
                // A missing or empty source path falls back to the image id with a ".bin" extension.
                var name   = !string.IsNullOrEmpty(img.SourcePath) ? Sanitize(img.SourcePath)
                                                                   : Sanitize(img.ImageId) + ".bin";
                // The image id prefix keeps two images that report the same file name from
                // overwriting each other in one folder.
                var target = Path.Combine(folder, Sanitize(img.ImageId) + "_" + name);
                await _client.DownloadImageAsync(patientId, img.ImageId, target, ct);
                paths.Add(target);
                // Progress reports the count of finished images, not a percentage. It runs only
                // after the file is downloaded.
                progress?.Report(++done);
            }
        }
        catch
        {
            // Cleanup errors are swallowed so that the download's own exception is the one
            // rethrown.
            try
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
            catch { }
            // Rethrowing keeps the original exception and stack trace, including cancellation.
            throw;
        }

        _log.LogInformation(
            "Fetched {Count} image(s) of patient id '{Patient}' from the license server into {Folder}.",
            paths.Count, patientId, folder);
        return paths;
    }

    /// <summary>Replaces characters not allowed in file names, trims, and caps the length
    /// at 80; an empty result becomes "_".</summary>
    private static string Sanitize(string s)
    {
        var bad   = Path.GetInvalidFileNameChars();
        // Each invalid character becomes '_' one for one, so the length stays the same before the
        // cap.
        var clean = new string(s.Trim().Select(c => bad.Contains(c) ? '_' : c).ToArray());
        if (clean.Length == 0)
            return "_";
        // Capping at 80 keeps the combined folder and file path shorter.
        return clean.Length <= 80 ? clean : clean[..80];
    }
}
