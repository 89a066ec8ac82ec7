/*
 * Shared timer for subtitle animations. Trigger restarts it from zero, each Update adds the frame
 * delta and stops it once DurationMs is reached, and Reset stops it early. Progress is elapsed
 * over duration clamped to 0..1, and reads 1 whenever the timer is stopped, so untriggered and
 * finished animations look complete.
 */
using System;

namespace ValtaTo.Core.Elements.Image.SubtitleAnimations;

public abstract class SubtitleAnimationBase
{
    private TimeSpan _elapsed;
    private bool _isAnimating;

    public int DurationMs { get; }

    protected SubtitleAnimationBase(int durationMs)
    {
        DurationMs = durationMs;
    }

    protected float Progress
    {
        get
        {
            if (!_isAnimating) return 1f;
            return Math.Clamp((float)_elapsed.TotalMilliseconds / DurationMs, 0f, 1f);
        }
    }

    public bool IsAnimating => _isAnimating;

    public void Trigger()
    {
        _elapsed = TimeSpan.Zero;
        _isAnimating = true;
    }

    public void Reset()
    {
        _isAnimating = false;
    }

    public void Update(TimeSpan deltaTime)
    {
        if (!_isAnimating) return;
        _elapsed += deltaTime;
        if (_elapsed.TotalMilliseconds >= DurationMs) _isAnimating = false;
    }

    public abstract float Value { get; }
}
