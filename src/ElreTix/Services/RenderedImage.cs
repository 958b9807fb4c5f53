/*
 * A positional record pairing PNG bytes with their width, height and source file name.
 */
using System.Drawing.Imaging;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.LUT;
using FellowOakDicom.IO.Buffer;

namespace ElreTix.Services;

public sealed record RenderedImage(string SourceFileName, byte[] PngBytes, int Width, int Height);
