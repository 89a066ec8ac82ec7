/*
 * Decodes frames of one video file on demand through FFMediaToolkit into a single pinned, pooled
 * RGBA buffer and wraps that buffer as an SKImage. When the stream carries a 90, 180 or 270 degree
 * rotation, it redraws the image through an offscreen canvas. GetFrame opens the file on its first
 * call and sets up the buffer before the first decode. It reuses the buffered frame when a request
 * falls close to the cached timestamp, and otherwise seeks and reads forward.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using FFMediaToolkit;
using FFMediaToolkit.Decoding;
using FFMediaToolkit.Graphics;
using ValtaTo.Core.Resources;
using SkiaSharp;

namespace ValtaTo.Core.Platforms.Ffmpeg;

/// <summary>
/// Reads video frames from FFmpeg and renders those videos.
/// </summary>
public class FfmpegVideoResource : VideoResource, IDisposable
{
	/// <summary>
	/// Milliseconds by which a frame may miss the requested time and still count as a match, both
	/// for reusing the cache and for ending the forward read.
	/// </summary>
	private const double FrameDistanceThreshold = 5.0;

	private readonly string _filePath;

	private MediaFile? _file;

	private VideoStream? _videoStream;

	private TimeSpan _cachedTimestamp = TimeSpan.FromMilliseconds(-1.0);

	private VideoMetadata _metadata;

	private SKBitmap? _rotatedBitmap;

	private SKCanvas? _rotationCanvas;

	/// <summary>
	/// Rented for at least width*height*4 bytes, so 1920x1080 asks for 8,294,400; the pool may hand
	/// back a longer array.
	/// </summary>
	private byte[]? _pixelBuffer;

	/// <summary>
	/// Keeps the buffer at a fixed address so CreateImage can pass it to SkiaSharp as a pointer.
	/// </summary>
	private GCHandle _pixelBufferHandle;

	private bool _hasCachedFrame;

	private bool ShouldRotate => _rotatedBitmap != null;

	private TimeSpan Duration => _videoStream!.Info.Duration;

	private bool Initialized => _pixelBuffer != null;

	public FfmpegVideoResource(string id, string filePath, VideoMetadata metadata)
		: base(id)
    {
		_metadata = metadata;
        _filePath = filePath;
    }

	public override VideoResource Clone(string newId)
    {
		return new FfmpegVideoResource(newId, _filePath, _metadata);
    }

    public override SKImage? GetFrame(TimeSpan timestamp)
    {
        if (_file == null)
		{
			LoadFile();
		}

		if (timestamp > Duration) return null;

		// With the last frame cached at 1000 ms, a request for 1004 ms returns it again, while a
		// request for 1006 ms decodes.
		if (_hasCachedFrame && Math.Abs(timestamp.TotalMilliseconds - _cachedTimestamp.TotalMilliseconds) <= FrameDistanceThreshold)
		{
			return CreateImage();
		}

		if (!Initialized)
		{
			InitializeBuffersAndSurfaces();
		}

		try
		{
			if (!_videoStream!.TryGetFrame(timestamp, _pixelBuffer!)) return null;

			if (IsAcceptableDistanceBetweenFrames(_videoStream.Position, timestamp))
			{
				return CacheAndReturn(timestamp);
			}

			// A seek can land before the request, so frames are read forward until one is close
			// enough; for 1000 ms in 33 ms steps, 960 and 993 are skipped and 1026 is accepted.
			do
			{
				if (!_videoStream.TryGetNextFrame(_pixelBuffer!)) return null;
			}
			while (!IsAcceptableDistanceBetweenFrames(_videoStream.Position, timestamp));

			return CacheAndReturn(timestamp);
		}
		catch (FFmpegException)
		{
			// A decode error still yields the buffer's current contents, cached under the
			// requested time.
			if (_pixelBuffer != null)
			{
				return CacheAndReturn(timestamp);
			}

			return null;
		}
	}

	private SKImage? CacheAndReturn(TimeSpan timestamp)
	{
		_hasCachedFrame = true;
		_cachedTimestamp = timestamp;
		return CreateImage();
	}

    public override void Dispose()
    {
		_hasCachedFrame = false;
        if (_pixelBuffer != null)
		{
            ArrayPool<byte>.Shared.Return(_pixelBuffer);
			_pixelBufferHandle.Free();
		}

		_rotatedBitmap?.Dispose();
		_rotationCanvas?.Dispose();
		_file?.Dispose();
		_videoStream?.Dispose();
    }

	private bool IsAcceptableDistanceBetweenFrames(TimeSpan streamPosition, TimeSpan requestedTimestamp)
	{
		var diff = streamPosition.TotalMilliseconds - requestedTimestamp.TotalMilliseconds;

		// A positive diff means the stream is at or past the request, which is always accepted; a
		// frame before the request passes only within the threshold.
		return Math.Abs(diff) <= FrameDistanceThreshold || diff >= 0;
	}

	private SKImage CreateImage()
    {
        var skData = SKData.Create(_pixelBufferHandle.AddrOfPinnedObject(), _pixelBuffer!.Length);
        var result = SKImage.FromPixels(new SKImageInfo(_metadata.Width, _metadata.Height, SKColorType.Rgba8888), skData);
		return ShouldRotate ? OrientImage(result) : result;
    }

	private SKImage OrientImage(SKImage source)
	{
		// Draws the decoded frame through the rotation transform into the rotated bitmap, then
		// wraps that bitmap's pixels.
		_rotationCanvas!.DrawImage(source, 0, 0);
		source.Dispose();
		var skData = SKData.Create(_rotatedBitmap!.GetPixels(), _rotatedBitmap.ByteCount);
		return SKImage.FromPixels(new SKImageInfo(_rotatedBitmap.Width, _rotatedBitmap.Height, SKColorType.Rgba8888), skData);
	}

	private void InitializeBuffersAndSurfaces()
    {
        _pixelBuffer = ArrayPool<byte>.Shared.Rent(_metadata.Height * _metadata.Width * 4);
        _pixelBufferHandle = GCHandle.Alloc(_pixelBuffer, GCHandleType.Pinned);

		if (_videoStream!.Info.Rotation != 0)
		{
			PrepareRotationSurfaces();
		}
    }

	private void PrepareRotationSurfaces()
	{
		// Brought into [0, 360), so a negative angle keeps its direction, e.g. -90 becomes 270.
		var rotation = (float)((_videoStream!.Info.Rotation % 360 + 360) % 360);
		// Quarter turns swap the dimensions, so 1920x1080 gets a 1080x1920 bitmap; any other angle
		// leaves _rotatedBitmap null, and frames are then returned unrotated.
		if (rotation == 90f || rotation == 270f) {
            _rotatedBitmap = new SKBitmap(_metadata.Height, _metadata.Width, SKColorType.Rgba8888, SKAlphaType.Opaque);
        } else if (rotation == 180f) {
            _rotatedBitmap = new SKBitmap(_metadata.Width, _metadata.Height, SKColorType.Rgba8888, SKAlphaType.Opaque);
        }

		if (_rotatedBitmap is null) return;

        _rotationCanvas = new SKCanvas(_rotatedBitmap);
		if (rotation == 90f)
		{
			// Rotating 90 degrees sends (x, y) to (-y, x); shifting by the new width, which equals
			// the source height H, gives (H - y, x) inside the bitmap.
			_rotationCanvas!.Translate(_rotatedBitmap.Width, 0);
			_rotationCanvas.RotateDegrees(rotation);
		}
		else if (rotation == 180f)
		{
			_rotationCanvas!.RotateDegrees(rotation, _rotatedBitmap.Width / 2, _rotatedBitmap.Height / 2);
		}
		else if (rotation == 270f)
		{
			// At 270 degrees (x, y) becomes (y, -x), and shifting down by the new height gives (y,
			// height - x).
			_rotationCanvas!.Translate(0, _rotatedBitmap.Height);
			_rotationCanvas.RotateDegrees(rotation);
		}
	}

    private void LoadFile()
    {
        var opts = new MediaOptions 
		{ 
			StreamsToLoad = MediaMode.Video,
			VideoPixelFormat = ImagePixelFormat.Rgba32
		};

        _file = MediaFile.Open(_filePath, opts);
        if (!_file.HasVideo)
        {
            // Cleared, so the next request opens the file again and throws the same error.
            _file.Dispose();
            _file = null;
            throw new Exception("Can't create video resource. Source file of resource " + Id + " doesn't have video stream.");
        }

        _videoStream = _file.Video;
    }
}
