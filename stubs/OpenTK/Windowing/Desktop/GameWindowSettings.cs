// Stand-in for OpenTK 4's GameWindowSettings: the frequencies of GameWindow's frame loop.
namespace OpenTK.Windowing.Desktop
{
    public class GameWindowSettings
    {
        /// <summary>
        /// Frames per second of the render loop; 0 renders as fast as possible.
        /// </summary>
        public double RenderFrequency { get; set; }

        /// <summary>
        /// Updates per second of the update loop; 0 updates as fast as possible.
        /// </summary>
        public double UpdateFrequency { get; set; }
    }
}
