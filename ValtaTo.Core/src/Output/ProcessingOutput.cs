/*
 * Abstract sink that takes rendered video images and audio frames with their timestamps, and is
 * disposable.
 */
using SkiaSharp;
using ValtaTo.Core.Resources;

namespace ValtaTo.Core.Output;

public abstract class ProcessingOutput : IDisposable
{
    public abstract void OnVideoFrame(SKImage image, TimeSpan timestamp);
    public abstract void OnAudioFrame(AudioFrame frame, TimeSpan timestamp);
    public abstract void Dispose();
}
