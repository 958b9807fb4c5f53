/*
 * Enumerates three study kinds and three raster pixel layouts.
 */
namespace ElreTix.Services;

public enum StudyKind { PX, IO, CT }

public enum RasterLayout
{
    Gray8,
    Gray16,
    Bgra32,
}
