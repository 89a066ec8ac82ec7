/*
 * Counts video and audio frames and writes a plain console progress line on the first frame, on
 * every 100th frame and on the frame equal to the expected total for each stream. With 250 video
 * ticks, lines appear at frames 1, 100, 200 and 250.
 */
using System;
using ShellProgressBar;
using ValtaTo.Core.Resources;
using SkiaSharp;

namespace ValtaTo.Command
{
    public class ProgressBarWrapper : IDisposable
    {
        private ProgressBar _main;
        private ChildProgressBar _audioChild;
        private ChildProgressBar _videoChild;
        private long _currentVideoFrame;
        private long _currentAudioFrame;
        private int _totalVideoTicks;
        private int _totalAudioTicks;

        public ProgressBarWrapper(int videoTicks, int audioTicks)
        {
            _totalVideoTicks = videoTicks;
            _totalAudioTicks = audioTicks;
        }

        public void Dispose()
        {
        }
        
        public void OnVideoFrame(SKImage image, TimeSpan timestamp)
        {
            _currentVideoFrame++;
            if (_currentVideoFrame == 1 || _currentVideoFrame % 100 == 0 || _currentVideoFrame == _totalVideoTicks)
            {
                Console.WriteLine($"Video subsystem progress: frame {_currentVideoFrame} / {_totalVideoTicks}");
            }
        }

        public void OnAudioFrame(AudioFrame frame, TimeSpan timestamp)
        {
            _currentAudioFrame++;
            
            if (_currentAudioFrame == 1 || _currentAudioFrame % 100 == 0 || _currentAudioFrame == _totalAudioTicks)
            {
                Console.WriteLine($"Audio subsystem progress: frame {_currentAudioFrame} / {_totalAudioTicks}");
            }
        }
    }
}
