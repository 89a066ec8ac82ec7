/*
 * Drives a render: builds a video and an audio processor on one shared context, then steps the
 * whole audio track and afterwards the whole video track from zero up to the configured duration,
 * handing each frame to the subscribed events. Each track's step comes from its frame rate, and
 * the running timestamps are fields that are never reset, so a second Start on the same instance
 * finds both past the duration and produces no frames.
 */
using FFMediaToolkit;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Logger;
using ValtaTo.Core.Processors;
using ValtaTo.Core.Resources;
using SkiaSharp;

namespace ValtaTo.Core;

public class VideoEditor: IDisposable
{
    public delegate void VideoFrameProcessor(SKImage image, TimeSpan timestamp);

    /// <summary>
    /// Called when a video frame is processed
    /// </summary>
    public event VideoFrameProcessor? OnVideoFrame;
    
    public delegate void AudioFrameProcessor(AudioFrame frame, TimeSpan timestamp);

    /// <summary>
    /// Called when an audio frame is processed
    /// </summary>
    public event AudioFrameProcessor? OnAudioFrame;

    private readonly Context _context;

    private readonly VideoProcessor _videoProcessor;
    private readonly TimeSpan _videoDeltaTime;
    private double _currentVideoTimestamp;
    private long _currentVideoFrame;

    private readonly AudioProcessor _audioProcessor;
    private readonly TimeSpan _audioDeltaTime;
    private double _currentAudioTimestamp;
    private long _currentAudioFrame;

    public TimeSpan VideoDeltaTime => _videoDeltaTime;
    public TimeSpan AudioDeltaTime => _audioDeltaTime;


    public static void Init(string ffmpegPath)
    {
        // Empty or null keeps FFMediaToolkit's existing FFmpeg path.
        if (!string.IsNullOrEmpty(ffmpegPath))
        {
            FFmpegLoader.FFmpegPath = ffmpegPath;
        }
    }


    public VideoEditor(Context context)
    {
        _context = context;
        
        _videoProcessor = new VideoProcessor(_context);
        _audioProcessor = new AudioProcessor(_context);

        // E.g. 25 fps gives 40 ms per frame.
        _videoDeltaTime = TimeSpan.FromMilliseconds(1000d / _context.Configuration.Video.Fps);
        // One audio frame spans SamplesPerFrame samples: 48000 Hz with 1024 samples gives 46.875
        // frames per second, about 21.33 ms each.
        _audioDeltaTime = TimeSpan.FromMilliseconds(1000d / ((double)_context.Configuration.Audio.SampleRate / (double)_context.Configuration.Audio.SamplesPerFrame));
    }


    public void Start()
    {
        Log.Debug($"Starting Video Edit with configuration {_context.Configuration}");
        
        // Audio completes before any video frame is produced.
        ProcessAudioStream();
        ProcessVideoStream();
        
        Log.Debug("Video Edit completed");
    }

    public void Stop()
    {
        
    }

    public void Dispose()
    {
    }


    private void ProcessVideoStream()
    {
        // Inclusive, so a frame is also produced at exactly the duration.
        while (_currentVideoTimestamp <= _context.Configuration.Duration)
        {
            var timestamp = TimeSpan.FromMilliseconds(_currentVideoTimestamp);
            
            Log.Debug($"Processing video frame on timestamp: {timestamp}");
            
            var image = _videoProcessor.ProcessFrame(timestamp, _videoDeltaTime);
            OnVideoFrame?.Invoke(image, timestamp);

            _currentVideoTimestamp += _videoDeltaTime.TotalMilliseconds;
            _currentVideoFrame += 1;

            // Handlers must not keep the image, since it is disposed right after they return.
            image.Dispose();
        }
    }

    private void ProcessAudioStream()
    {
        while (_currentAudioTimestamp <= _context.Configuration.Duration)
        {
            var timestamp = TimeSpan.FromMilliseconds(_currentAudioTimestamp);
            
            Log.Debug($"Processing audio frame on timestamp: {timestamp}");
            
            var frame = _audioProcessor.ProcessFrame(timestamp, _audioDeltaTime);
            // The frame may be uninitialized when no audio element produced samples at this
            // timestamp.
            OnAudioFrame?.Invoke(frame, timestamp);
            
            _currentAudioTimestamp += _audioDeltaTime.TotalMilliseconds;
            _currentAudioFrame += 1;
        }
    }
}
