namespace ElreTix.Services;

/// <summary>
/// A rendered frame: Width×Height pixels in the given layout, rows in the image's own order (row0 = top).
/// </summary>
public sealed record RasterBuffer(int Width, int Height, RasterLayout Layout, byte[] Pixels)
{
    public int BytesPerPixel => Layout switch
    {
        RasterLayout.Gray8 => 1,
        RasterLayout.Gray16 => 2,
        _ => 4,
    };

    /// <summary>
    /// Rows are packed with no padding; for example, Width 512 in Gray16 gives 1024 bytes per row.
    /// </summary>
    public int Stride => Width * BytesPerPixel;
}
