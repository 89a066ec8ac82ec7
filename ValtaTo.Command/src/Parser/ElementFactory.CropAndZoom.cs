/*
 * Builds optional crop and zoom tools from a dynamic JSON element: crop from its "crop" object,
 * zoom from the first "zoom" entry in its "filters" list, with any missing coordinate read as
 * zero.
 */
using ValtaTo.Core;
using ValtaTo.Core.Tools;
using ValtaTo.Core.Tools.Image;

namespace ValtaTo.Command.Parser
{
    public partial class ElementFactory
    {
        private static CropTool? ParseCrop(dynamic jsonElement)
        {
            // An absent "crop" key and a null crop value both give null, so no CropTool is made.
            if (!jsonElement.ContainsKey("crop")) return null;

            dynamic? crop = jsonElement.crop;
            if (crop == null) return null;

            return new CropTool((float)(crop.x ?? 0), (float)(crop.y ?? 0), (float)(crop.width ?? 0), (float)(crop.height ?? 0));
        }

        private static ZoomTool? ParseZoom(dynamic jsonElement)
        {
            if (!jsonElement.ContainsKey("filters")) return null;

            // Only the first filter typed "zoom" is used; later ones are skipped.
            foreach (dynamic filter in jsonElement.filters)
            {
                string type = filter.type;
                if (type == "zoom")
                {
                    var x = (float)(filter.x ?? 0);
                    var y = (float)(filter.y ?? 0);
                    var width = (float)(filter.width ?? 0);
                    var height = (float)(filter.height ?? 0);
                    return new ZoomTool(x, y, width, height);
                }
            }

            return null;
        }
    }
}
