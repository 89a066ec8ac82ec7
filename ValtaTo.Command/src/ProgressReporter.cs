/*
 * Reports render progress as JSON-RPC 2.0 notifications, one JSON object per stdout line, in the
 * form {"method":"progress","params":{"progress":N},"jsonrpc":"2.0"} with no id. Each audio or
 * video frame updates the same weighted percentage.
 */
using System;
using Newtonsoft.Json;
using SkiaSharp;
using ValtaTo.Core.Resources;

namespace ValtaTo.Command
{
    public class JsonRpcNotification<TParams>
    {
        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("params")]
        public TParams Params { get; set; }

        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; set; } = "2.0"; 
    }

    public class ProgressParams
    {
        [JsonProperty("progress")]
        public int Progress { get; set; }
    }
    
    public class ProgressReporter : IDisposable
    {
        /// <summary>
        /// Audio is weighted 10 points and video 90 points of the 100 percent total.
        /// </summary>
        private const float AudioWeight = 0.1f;
        private const float VideoWeight = 0.9f;
        
        private long _currentVideoFrame;
        private long _currentAudioFrame;
        private int _totalVideoTicks;
        private int _totalAudioTicks;
        /// <summary>
        /// The last reported value, so a notification is sent only when the whole-number percentage
        /// rises.
        /// </summary>
        private int _currentProgress;

        public ProgressReporter(int videoTicks, int audioTicks)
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

            // Example: all 100 of 100 audio frames and 125 of 250 video frames give 10 + 45 = 55.
            var progress = (int)Math.Floor(_currentAudioFrame * AudioWeight * 100f / _totalAudioTicks + _currentVideoFrame * VideoWeight * 100f / _totalVideoTicks);
            if (progress <= _currentProgress) return;
            
            _currentProgress = progress;
            SendProgressReport(_currentProgress);
        }

        public void OnAudioFrame(AudioFrame frame, TimeSpan timestamp)
        {
            _currentAudioFrame++;

            // Same formula as OnVideoFrame, so both callbacks agree on the value and it never goes
            // down between them.
            var progress = (int)Math.Floor(_currentAudioFrame * AudioWeight * 100f / _totalAudioTicks + _currentVideoFrame * VideoWeight * 100f / _totalVideoTicks);
            if (progress <= _currentProgress) return;
            
            _currentProgress = progress;
            
            SendProgressReport(_currentProgress);
        }

        private void SendProgressReport(int progress)
        {
            Console.WriteLine(JsonConvert.SerializeObject(new JsonRpcNotification<ProgressParams>()
            {
                Method = "progress",
                Params = new ProgressParams()
                {
                    Progress = progress
                }
            }));
            // Flushing makes each notification line available right away to a process reading this
            // output.
            Console.Out.Flush();
        }
    }
}
