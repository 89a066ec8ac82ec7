/*
 * Mirrors the canvas around the centre of an element's transform box so the element flips in
 * place; only the matrix changes, so it must run before drawing.
 */
using ValtaTo.Core.Elements;
using SkiaSharp;

namespace ValtaTo.Core.Tools.Image;

public class FlipTool : ITool
{
    private readonly FlipDirection _direction;

    public FlipTool(FlipDirection direction)
    {
        _direction = direction;
    }

    public void ApplyFlipMatrices(SKCanvas canvas, Transform transform)
    {
        switch (_direction)
        {
            case FlipDirection.Vertical:
                canvas.Scale(1, -1, 0, transform.Y + transform.Height / 2);
                break;
            case FlipDirection.Horizontal:
                // E.g. X 100, Width 200: pivot 200, so x 100 maps to 300.
                canvas.Scale(-1, 1, transform.X + transform.Width / 2, 0);
                break;
            case FlipDirection.HorizontalVertical:
                canvas.Scale(-1, -1, transform.X + transform.Width / 2, transform.Y + transform.Height / 2);
                break;
        }
    }
}
