using FellowOakDicom;
using FellowOakDicom.Imaging.Codec;

namespace ElreTix.Services;

/// <summary>
/// The transcoder manager the app registers with fo-dicom. No native codec ships with this
/// build, so only the uncompressed syntaxes convert; a compressed file is uploaded as it is.
/// </summary>
public sealed class ResilientTranscoderManager : ITranscoderManager
{
    private static readonly DicomTransferSyntax[] Decodable =
        [DicomTransferSyntax.ImplicitVRLittleEndian, DicomTransferSyntax.ExplicitVRLittleEndian];

    /// <summary>Whether native codecs (JPEG, JPEG 2000, …) are loaded; never in this build.</summary>
    public static bool NativeCodecsAvailable => false;

    /// <summary>One line on the codec state, for the start-up log.</summary>
    public static string Status => "no native codecs in this build — uncompressed syntaxes only";

    /// <summary>The names of the syntaxes that can be decoded, for logs.</summary>
    public static string RegisteredSyntaxes => string.Join(", ", Decodable.Select(t => t.UID.Name));

    public bool CanTranscode(DicomTransferSyntax inSyntax, DicomTransferSyntax outSyntax) =>
        Decodable.Contains(inSyntax) && Decodable.Contains(outSyntax);
}
