/*
 * Mutable position, size and rotation of an element, which animations update in place.
 */
namespace ValtaTo.Core.Elements;

public record Transform
{
   public int X { get; set; }

   public int Y { get; set; }

   public int Width { get; set; }

   public int Height { get; set; }

   public int RotationPivotX { get; set; }

   public int RotationPivotY { get; set; }

   public float Rotation { get; set; }
}
