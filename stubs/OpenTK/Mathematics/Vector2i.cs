// Stand-in for OpenTK 4's Vector2i.
namespace OpenTK.Mathematics
{
    public struct Vector2i
    {
        public int X;

        public int Y;

        public Vector2i(int x, int y)
        {
            X = x;
            Y = y;
        }
    }
}
