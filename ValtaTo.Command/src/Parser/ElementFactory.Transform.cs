/*
 * Builds a Transform from a dynamic JSON element. Horizontal values go to PercentageConverter.From
 * with the video width and vertical values with the video height. Missing fields default to 0 for
 * position and rotation and 100 for size.
 */
using ValtaTo.Command.Parser.Util;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Elements;

namespace ValtaTo.Command.Parser;

public partial class ElementFactory
{
    private ValtaTo.Core.Elements.Transform ParseTransform(dynamic jsonElement)
    {
        // x and y are kept in locals so that, when rotationPivotX or rotationPivotY is absent, the
        // pivot falls back to these already converted values.
        var x = PercentageConverter.From(_videoSettings.Width, (float) (jsonElement.x ?? 0));
        var y = PercentageConverter.From(_videoSettings.Height, (float) (jsonElement.y ?? 0));

        Core.Elements.Transform transform = new()
        {
            X = x,
            Y = y,
            Width = PercentageConverter.From(_videoSettings.Width, (float) (jsonElement.width ?? 100)),
            Height = PercentageConverter.From(_videoSettings.Height, (float) (jsonElement.height ?? 100)),
            Rotation = (float) (jsonElement.rotation ?? 0f),
            RotationPivotX = jsonElement.ContainsKey("rotationPivotX")
                ? PercentageConverter.From(_videoSettings.Width, (float) jsonElement.rotationPivotX)
                : x,
            RotationPivotY = jsonElement.ContainsKey("rotationPivotY")
                ? PercentageConverter.From(_videoSettings.Height, (float) jsonElement.rotationPivotY)
                : y
        };

        return transform;
    }
}
