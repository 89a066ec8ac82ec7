using System;

namespace ValtaTo.Core.Platforms.Sonic
{
    /// <summary>
    /// Changes the tempo of a stream of interleaved float samples while keeping its pitch: it finds
    /// the pitch period at the read position (average magnitude difference) and drops or repeats
    /// whole periods, cross-fading (overlap-add) each splice.
    /// </summary>
    public class Sonic
    {
        private const int MinPitch = 65;
        private const int MaxPitch = 400;

        private readonly int _sampleRate;
        private readonly int _channels;
        private readonly int _minPeriod;
        private readonly int _maxPeriod;
        private readonly int _maxRequired;

        private float _speed = 1f;

        /// <summary>
        /// Input frames not yet processed, interleaved; _inputCount frames are live.
        /// </summary>
        private float[] _input;
        private int _inputCount;

        private float[] _output;
        private int _outputCount;

        /// <summary>
        /// Frames still to be copied unchanged after the last splice, so that on average speed
        /// input frames give one output frame.
        /// </summary>
        private int _remainingInputToCopy;

        public Sonic(int sampleRate, int channels)
        {
            _sampleRate = sampleRate;
            _channels = channels;
            _minPeriod = sampleRate / MaxPitch;
            _maxPeriod = sampleRate / MinPitch;
            _maxRequired = 2 * _maxPeriod;
            _input = new float[_maxRequired * channels];
            _output = new float[_maxRequired * channels];
        }

        public void setSpeed(float speed)
        {
            _speed = speed;
        }

        /// <summary>
        /// Frames ready to be read.
        /// </summary>
        public int samplesAvailable() => _outputCount;

        /// <summary>
        /// Queues numSamples frames (numSamples * channels interleaved floats) and processes what it can.
        /// </summary>
        public void writeFloatSpanToStream(Span<float> samples, int numSamples)
        {
            EnsureCapacity(ref _input, _inputCount + numSamples);
            samples.Slice(0, numSamples * _channels).CopyTo(_input.AsSpan(_inputCount * _channels));
            _inputCount += numSamples;
            ProcessInput();
        }

        /// <summary>
        /// Moves up to maxSamples ready frames into samples; returns how many were moved.
        /// </summary>
        public int readFloatFromStream(float[] samples, int maxSamples)
        {
            int count = Math.Min(maxSamples, _outputCount);
            Array.Copy(_output, samples, count * _channels);
            Array.Copy(_output, count * _channels, _output, 0, (_outputCount - count) * _channels);
            _outputCount -= count;
            return count;
        }

        private void ProcessInput()
        {
            if (Math.Abs(_speed - 1f) < 0.00001f)
            {
                CopyToOutput(0, _inputCount);
                _inputCount = 0;
                return;
            }

            int position = 0;

            // Every step needs up to two of the longest periods ahead of the position.
            while (position + _maxRequired <= _inputCount)
            {
                if (_remainingInputToCopy > 0)
                {
                    int count = Math.Min(_maxRequired, _remainingInputToCopy);
                    CopyToOutput(position, count);
                    position += count;
                    _remainingInputToCopy -= count;
                }
                else
                {
                    int period = FindPitchPeriod(position);
                    position += _speed > 1f ? SkipPitchPeriod(position, period) : InsertPitchPeriod(position, period);
                }
            }

            Array.Copy(_input, position * _channels, _input, 0, (_inputCount - position) * _channels);
            _inputCount -= position;
        }

        /// <summary>
        /// Speeding up: two periods become one cross-faded period (newSamples long), then frames are
        /// copied unchanged until the output has shrunk by the speed. Returns the input used.
        /// </summary>
        private int SkipPitchPeriod(int position, int period)
        {
            int newSamples;
            if (_speed >= 2f)
            {
                newSamples = Math.Max(1, (int)(period / (_speed - 1f)));
            }
            else
            {
                newSamples = period;
                _remainingInputToCopy = (int)(period * (2f - _speed) / (_speed - 1f));
            }

            OverlapAdd(newSamples, position, position + period);
            return period + newSamples;
        }

        /// <summary>
        /// Slowing down: a period is copied and then repeated, cross-fading from the following
        /// period back into it, then frames are copied unchanged. Returns the input used.
        /// </summary>
        private int InsertPitchPeriod(int position, int period)
        {
            int newSamples;
            if (_speed < 0.5f)
            {
                newSamples = Math.Max(1, (int)(period * _speed / (1f - _speed)));
            }
            else
            {
                newSamples = period;
                _remainingInputToCopy = (int)(period * (2f * _speed - 1f) / (1f - _speed));
            }

            CopyToOutput(position, period);
            OverlapAdd(newSamples, position + period, position);
            return newSamples;
        }

        /// <summary>
        /// Appends count frames that fade from the frames at fadeOut to those at fadeIn.
        /// </summary>
        private void OverlapAdd(int count, int fadeOut, int fadeIn)
        {
            EnsureCapacity(ref _output, _outputCount + count);
            for (int i = 0; i < count; i++)
            {
                float weight = (float)i / count;
                for (int c = 0; c < _channels; c++)
                {
                    _output[(_outputCount + i) * _channels + c] =
                        _input[(fadeOut + i) * _channels + c] * (1f - weight) + _input[(fadeIn + i) * _channels + c] * weight;
                }
            }

            _outputCount += count;
        }

        private void CopyToOutput(int position, int count)
        {
            EnsureCapacity(ref _output, _outputCount + count);
            Array.Copy(_input, position * _channels, _output, _outputCount * _channels, count * _channels);
            _outputCount += count;
        }

        /// <summary>
        /// The period between the shortest and longest pitch period whose lag differs least from
        /// the signal (channels averaged). A coarse search at about 4 kHz is refined at full rate.
        /// </summary>
        private int FindPitchPeriod(int position)
        {
            int skip = Math.Max(1, _sampleRate / 4000);
            int best = FindBestPeriod(position, _minPeriod, _maxPeriod, skip);
            return skip == 1 ? best : FindBestPeriod(position, Math.Max(_minPeriod, best - skip), Math.Min(_maxPeriod, best + skip), 1);
        }

        private int FindBestPeriod(int position, int minPeriod, int maxPeriod, int step)
        {
            int best = minPeriod;
            float bestDifference = float.MaxValue;

            for (int period = minPeriod; period <= maxPeriod; period += step)
            {
                float difference = 0;
                int count = 0;
                for (int i = 0; i < period; i += step)
                {
                    difference += MathF.Abs(Mono(position + i) - Mono(position + i + period));
                    count++;
                }

                difference /= count;
                if (difference < bestDifference)
                {
                    bestDifference = difference;
                    best = period;
                }
            }

            return best;
        }

        private float Mono(int frame)
        {
            float sum = 0;
            for (int c = 0; c < _channels; c++)
                sum += _input[frame * _channels + c];
            return sum / _channels;
        }

        private void EnsureCapacity(ref float[] buffer, int frames)
        {
            if (buffer.Length < frames * _channels)
                Array.Resize(ref buffer, Math.Max(frames * _channels, buffer.Length * 2));
        }
    }
}
