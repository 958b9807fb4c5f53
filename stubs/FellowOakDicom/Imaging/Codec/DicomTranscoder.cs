// Replaces fo-dicom (FellowOakDicom), which this machine's package registry does not serve.
using Microsoft.Extensions.DependencyInjection;

namespace FellowOakDicom.Imaging.Codec;

/// <summary>Knows which transfer-syntax conversions can be done.</summary>
public interface ITranscoderManager
{
    bool CanTranscode(DicomTransferSyntax inSyntax, DicomTransferSyntax outSyntax);
}

/// <summary>The manager used before setup registers another: no codecs, so only native syntaxes.</summary>
internal sealed class NativeTranscoderManager : ITranscoderManager
{
    public bool CanTranscode(DicomTransferSyntax inSyntax, DicomTransferSyntax outSyntax) =>
        !inSyntax.IsEncapsulated && !outSyntax.IsEncapsulated;
}

/// <summary>
/// Converts a file between transfer syntaxes. Native little-endian pixel data is the same in
/// either VR encoding, so converting is re-labelling a copy; encapsulated syntaxes need a codec
/// and are refused.
/// </summary>
public sealed class DicomTranscoder(DicomTransferSyntax inputSyntax, DicomTransferSyntax outputSyntax)
{
    public DicomFile Transcode(DicomFile file)
    {
        var manager = DicomSetupBuilder.Services?.GetService<ITranscoderManager>() ?? new NativeTranscoderManager();
        if (inputSyntax.IsEncapsulated || outputSyntax.IsEncapsulated || !manager.CanTranscode(inputSyntax, outputSyntax))
            throw new DicomDataException($"No codec to transcode {inputSyntax.UID.Name} to {outputSyntax.UID.Name}.");
        var ds = file.Dataset.Clone();
        ds.InternalTransferSyntax = outputSyntax;
        var meta = new DicomFileMetaInformation();
        foreach (var item in file.FileMetaInfo) meta.Add(item);
        meta.AddOrUpdate(DicomTag.TransferSyntaxUID, outputSyntax.UID.UID);
        return new DicomFile(ds) { FileMetaInfo = meta };
    }
}
