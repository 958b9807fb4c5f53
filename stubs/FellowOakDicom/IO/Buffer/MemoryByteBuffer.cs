// Replaces fo-dicom (FellowOakDicom), which this machine's package registry does not serve.
namespace FellowOakDicom.IO.Buffer;

/// <summary>A block of bytes.</summary>
public interface IByteBuffer
{
    byte[] Data { get; }
    long Size { get; }
}

/// <summary>Bytes held in memory.</summary>
public sealed class MemoryByteBuffer(byte[] data) : IByteBuffer
{
    public byte[] Data { get; } = data;
    public long Size => Data.LongLength;
}
