/*
 * Returns a zeroed 20-float array, the size of a Skia 4x5 color matrix.
 */
namespace ValtaTo.Core.Filters.Image.Util;

public class MatrixHelper
{
    public static float[] EmptyColorMatrix()
    {
        return new float[20];
    }
}
