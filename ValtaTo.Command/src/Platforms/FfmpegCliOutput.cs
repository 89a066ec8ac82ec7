/*
 * Encodes the rendered frames to a video file by running two ffmpeg command-line processes one
 * after the other and writing raw data into their standard input. Audio frames arrive first and
 * are written as interleaved 32-bit floats to a process that encodes them into a temporary AAC
 * file. The first video frame stops that process, so the AAC file is finished, and then starts a
 * second process. That process reads raw BGR32 frames from stdin, takes the AAC file as its second
 * input and muxes both into the output path. The running flags and the process and stream fields
 * carry this state between the frame callbacks and the stop methods.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using ValtaTo.Command.Loaders;
using ValtaTo.Core.Configuration;
using ValtaTo.Core.Logger;
using ValtaTo.Core.Output;
using ValtaTo.Core.Resources;
using SkiaSharp;

namespace ValtaTo.Command.Platforms
{
    public class FfmpegCliOutput : ProcessingOutput
    {
        private readonly string _ffmpegPath;
        private readonly string _codec;
        private readonly string _path;
        private readonly string _audioPath;
        private readonly AudioSettings _audioSettings;
        private readonly VideoSettings _videoSettings;

        /// <summary>
        /// Each flag is set by its Start method and cleared by its Stop method, so Start throws if
        /// called twice and a repeated Stop does nothing.
        /// </summary>
        private bool _videoRunning;
        private bool _audioRunning;
        private Process _ffmpegVideoProcess;
        private Process _ffmpegAudioProcess;
        private Stream _ffmpegVideoStdin;
        private Stream _ffmpegAudioStdin;
        /// <summary>
        /// One frame of zero samples per channel, written in place of any audio frame that is not
        /// initialized.
        /// </summary>
        private float[][] _silence;
        /// <summary>
        /// Reused by InterleaveToBytes across calls and reallocated only when the needed byte count
        /// changes.
        /// </summary>
        private byte[] _audioBuffer;

        public FfmpegCliOutput(string path, string ffmpegPath, VideoSettings videoSettings, AudioSettings audioSettings, string codec = "libx264")
        {
            var tempFolder = TemporaryFolder.GetTemporaryFolder();
            
            _audioPath = Path.Combine(tempFolder, "output.aac");
            _audioSettings = audioSettings;
            _videoSettings = videoSettings;
            _path = path;
            _codec = codec;

            // The executable is looked up inside the given directory, with an .exe suffix only on
            // Windows NT platforms.
            var executableName = "ffmpeg.exe";
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                executableName = "ffmpeg";
            
            _ffmpegPath = Path.Combine(ffmpegPath, executableName);
            
            _silence = GenerateSilence(audioSettings);
        }

        public void StartAudio()
        {
            if (_audioRunning)
                throw new InvalidOperationException("FFmpeg audio output already started.");
            
            // Tells ffmpeg the stdin data is headerless little-endian 32-bit float with the
            // configured rate and channel count; -y lets the temporary AAC file be overwritten.
            var ffmpegCommand = $"-f f32le -ar {_audioSettings.SampleRate} -ac {_audioSettings.Channels} " +
                        $"-y -loglevel error " +
                        $"-i - " +
                        QuoteArgument(_audioPath);
            
            _ffmpegAudioProcess = StartFfmpegProcess(ffmpegCommand);
            // BaseStream is used so the sample bytes are written as they are, without any text
            // encoding.
            _ffmpegAudioStdin = _ffmpegAudioProcess.StandardInput.BaseStream;
            _audioRunning = true;
        }
        
        public void StartVideo()
        {
            if (_videoRunning)
                throw new InvalidOperationException("FFmpeg file output already started.");

            // The setting is divided by 1000 to give ffmpeg kilobits, so a Bitrate of 5000000
            // becomes "5000k"; zero or less falls back to 8000k.
            var bitrateStr = _videoSettings.Bitrate > 0 ? $"{_videoSettings.Bitrate / 1000}k" : "8000k";

            var commandParts = new[]
            {
                $"-f rawvideo",
                "-pix_fmt bgr32",
                $"-s {_videoSettings.Width}x{_videoSettings.Height}",
                $"-r {_videoSettings.Fps}",
                "-i -",
                $"-i {QuoteArgument(_audioPath)}",
                $"-c:v {_codec}",
                "-pix_fmt yuv420p",
                "-b:v " + bitrateStr,
                "-c:a copy",
                "-movflags faststart",
                "-loglevel error",
                "-y",
                QuoteArgument(_path)
            };
            
            var ffmpegCommand = string.Join(" ", commandParts);
            
            _ffmpegVideoProcess = StartFfmpegProcess(ffmpegCommand);
            _ffmpegVideoStdin = _ffmpegVideoProcess.StandardInput.BaseStream;
            _videoRunning = true;
        }

        /// <summary>
        /// Wraps a value in double quotes so it reaches ffmpeg as one argument, even with spaces.
        /// Backslashes are doubled only when they come before a quote or the closing quote.
        /// Examples: a"b becomes "a\"b"; C:\a b\ becomes "C:\a b\\"; null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    // Backslashes are only counted here, because how many to emit depends on the
                    // character that follows them.
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    // A run of n backslashes before a quote becomes 2n+1 backslashes: 2n for the
                    // backslashes themselves and one to escape the quote.
                    builder.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    builder.Append('\\', backslashes);
                }

                builder.Append(c);
                backslashes = 0;
            }

            // Trailing backslashes are doubled so they do not escape the closing quote added next.
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        private Process StartFfmpegProcess(string command)
        {
            var processInfo = new ProcessStartInfo
            {
                FileName = _ffmpegPath,
                Arguments = command,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            
            var proc = new Process { StartInfo = processInfo };
            proc.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                    Log.Debug(e.Data);
            };
            proc.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                    Log.Error(e.Data);
            };
            
            proc.Start();
            // Both output streams are read asynchronously so ffmpeg never blocks on a full pipe
            // while this class is writing to its stdin. Each line goes to the log, and stderr
            // lines are logged as errors.
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            
            return proc;
        }

        /// <summary>
        /// Audio is stopped before video. Both steps wait for the processes to exit, so the output
        /// file is complete when this returns.
        /// </summary>
        public void WaitForFinish()
        {
            if (_audioRunning)
            {
                StopAudio();
            }

            if (_videoRunning)
            {
                StopVideo();
            }
        }

        public override void Dispose()
        {
            WaitForFinish();
        }

        public void StopAudio()
        {
            if (!_audioRunning)
                return;
            
            // Closing stdin gives ffmpeg end of input, so it finishes the file and exits; only
            // then can WaitForExit return.
            _ffmpegAudioStdin.Close();
            _ffmpegAudioProcess.WaitForExit();
            _ffmpegAudioProcess.Dispose();
            _audioRunning = false;
        }

        public void StopVideo()
        {
            if (!_videoRunning)
                return;
            
            _ffmpegVideoStdin.Close();
            _ffmpegVideoProcess.WaitForExit();
            _ffmpegVideoProcess.Dispose();
            _videoRunning = false;
        }

        public override void OnVideoFrame(SKImage image, TimeSpan timestamp)
        {
            if (!_videoRunning)
            {
                // The first video frame ends the audio stage, so the AAC file is complete before
                // the video process opens it.
                if (_audioRunning)
                    StopAudio();
                StartVideo();
            }

            // The pixel bytes are written directly. They must match the -s size at 4 bytes per
            // pixel, which is 8294400 bytes for 1920x1080.
            using var pixmap = image.PeekPixels();
            var bytes = pixmap.GetPixelSpan<byte>();
            _ffmpegVideoStdin.Write(bytes);
            _ffmpegVideoStdin.Flush();
        }

        public override void OnAudioFrame(AudioFrame frame, TimeSpan timestamp)
        {
            if (!_audioRunning)
            {
                StartAudio();
            }
            
            // A frame without data is replaced by one frame of silence, which keeps the audio
            // timeline the same length.
            if (!frame.Initialized)
            {
                _ffmpegAudioStdin.Write(InterleaveToBytes(_silence));
                _ffmpegAudioStdin.Flush();
                return;
            }

            var samples = frame.GetSamples();
            
            // The channel count is forced to the configured one because ffmpeg was told that count
            // in StartAudio.
            if (samples.Length > _audioSettings.Channels)
            {
                samples = RemoveUnusedAudioChannels(samples);
            }
            else if (samples.Length < _audioSettings.Channels)
            {
                samples = AddMissingAudioChannels(samples);
            }

            _ffmpegAudioStdin.Write(InterleaveToBytes(samples));
            _ffmpegAudioStdin.Flush();
        }
        
        private static float[][] GenerateSilence(AudioSettings audioSettings)
        {
            var silence = new float[audioSettings.Channels][];
            for (var i = 0; i < audioSettings.Channels; i++)
            {
                silence[i] = new float[audioSettings.SamplesPerFrame];
            }

            return silence;
        }
        
        /// <summary>
        /// Produces the f32le layout StartAudio declares, with channels interleaved per sample: L0
        /// R0 L1 R1. The sample count is taken from channel 0. The returned array is the shared
        /// buffer, so it must be written out before the next call.
        /// </summary>
        public byte[] InterleaveToBytes(float[][] audioSamples)
        {
            var channels = audioSamples.Length;
            var samples = audioSamples[0].Length;
            // Four bytes per float: 2 channels of 1024 samples need 8192 bytes.
            var requiredSize = samples * channels * 4;
            if (_audioBuffer == null || _audioBuffer.Length != requiredSize)
            {
                _audioBuffer = new byte[requiredSize];
            }
            
            var outIndex = 0;
            for (var i = 0; i < samples; i++)
            {
                for (var ch = 0; ch < channels; ch++)
                {
                    // BitConverter gives bytes in machine order, which matches f32le on
                    // little-endian hosts.
                    var floatBytes = BitConverter.GetBytes(audioSamples[ch][i]);
                    // copying float bytes value into our byte array then moving to next index in output array
                    _audioBuffer[outIndex++] = floatBytes[0];
                    _audioBuffer[outIndex++] = floatBytes[1];
                    _audioBuffer[outIndex++] = floatBytes[2];
                    _audioBuffer[outIndex++] = floatBytes[3];
                }
            }
            return _audioBuffer;
        }
        
        /// <summary>
        /// Keeps the first configured channels and drops the rest, so 6 channels cut to 2 keep
        /// channels 0 and 1.
        /// </summary>
        private float[][] RemoveUnusedAudioChannels(float[][] samples)
        {
            var result = new float[_audioSettings.Channels][];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = samples[i];
            }

            return result;
        }
        
        /// <summary>
        /// Fills the extra channels with the last input channel, so mono into stereo puts channel 0
        /// in both.
        /// </summary>
        private float[][] AddMissingAudioChannels(float[][] samples)
        {
            var result = new float[_audioSettings.Channels][];
            var lastIndex = 0;
            for (var i = 0; i < result.Length; i++)
            {
                if (i < samples.Length)
                {
                    result[i] = samples[i];
                    lastIndex = i;   
                }
                else
                {
                    result[i] = samples[lastIndex];
                }
            }

            return result;
        }
    }
}
