namespace ValtaTo.Core.Animations
{
    /// <summary>
    /// Value of an animated property at a point of the animation's progress (0 to 1).
    /// </summary>
    public class Keyframe
    {
        public Keyframe(float time, float value)
        {
            Time = time;
            Value = value;
        }

        public float Time { get; }

        public float Value { get; }
    }
}
