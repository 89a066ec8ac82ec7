/*
 * Video output format as a value type: frame rate, frame size in pixels, background colour and
 * bitrate, which defaults to 8,000,000 when not given.
 */
using SkiaSharp;

namespace ValtaTo.Core.Configuration
{
    public struct VideoSettings
    {
        public int Fps;
        public int Width;
        public int Height;
        public SKColor Background;
        public int Bitrate;

        public VideoSettings(int fps, int width, int height, SKColor background, int bitrate = 8000000)
        {
            Fps = fps;
            Width = width;
            Height = height;
            Background = background;
            Bitrate = bitrate;
        }
    }
}
