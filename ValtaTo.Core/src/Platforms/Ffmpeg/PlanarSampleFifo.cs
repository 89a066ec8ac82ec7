namespace ValtaTo.Core.Platforms.Ffmpeg;

// A per-channel FIFO of float samples. Samples are queued at the write head, and the
// consumer pulls exactly the number of samples it requires.
internal sealed class PlanarSampleFifo
{
	private readonly float[][] _channels;

	/// <summary>
	/// Index of the oldest queued sample; the live samples are [_start, _start + Count).
	/// </summary>
	private int _start;

	public int Count { get; private set; }

	public int NumChannels => _channels.Length;

	public PlanarSampleFifo(int numChannels, int initialCapacity)
	{
		_channels = new float[numChannels][];
		for (int i = 0; i < numChannels; i++)
		{
			_channels[i] = new float[initialCapacity];
		}
	}

	// Ensures there is room to write `count` more samples per channel at the write head.
	public void Reserve(int count)
	{
		var capacity = _channels[0].Length;
		// Fits without moving data when the tail past the write head has room.
		if (_start + Count + count <= capacity)
		{
			return;
		}

		// Grows to twice the needed size, or keeps the capacity and just compacts to the front;
		// e.g. Count 100, request 50, capacity 120 gives 300.
		var newCapacity = Math.Max(capacity, (Count + count) * 2);
		for (int i = 0; i < _channels.Length; i++)
		{
			var next = newCapacity == capacity ? _channels[i] : new float[newCapacity];
			// Copying within the same array is valid because Array.Copy handles overlapping
			// ranges.
			Array.Copy(_channels[i], _start, next, 0, Count);
			_channels[i] = next;
		}

		_start = 0;
	}

	/// <summary>
	/// Call Reserve first; the span is only valid until the next Reserve, which may swap the
	/// arrays.
	/// </summary>
	public Span<float> GetWriteSpan(int channel, int count) => _channels[channel].AsSpan(_start + Count, count);

	public void CommitWrite(int count) => Count += count;

	// Returns one planar array per channel with exactly `count` samples. `leadingSilence` zeroes
	// that many samples at the front; the remainder is drawn from the head of the FIFO and the
	// rest is zero-filled (only when the FIFO runs dry).
	public float[][] Read(int count, int leadingSilence = 0)
	{
		leadingSilence = Math.Clamp(leadingSilence, 0, count);
		// Samples beyond what is queued stay zero because new arrays start zeroed; e.g. count 10,
		// silence 3, Count 4 copies 4 and leaves 3 zeros at the end.
		var copied = Math.Min(count - leadingSilence, Count);

		var output = new float[_channels.Length][];
		for (int i = 0; i < _channels.Length; i++)
		{
			output[i] = new float[count];
			Array.Copy(_channels[i], _start, output[i], leadingSilence, copied);
		}

		Discard(copied);
		return output;
	}

	public void Discard(int count)
	{
		count = Math.Min(count, Count);
		_start += count;
		Count -= count;

		// Rewinding an empty FIFO lets later writes reuse the whole array without a copy.
		if (Count == 0)
		{
			_start = 0;
		}
	}

	public void Clear()
	{
		_start = 0;
		Count = 0;
	}
}
