// Stand-in for the OBS engine obs64.exe (the obs-studio-node server) that FenriNix's ObsClient starts as
// `obs64.exe <pipeName> <version>`. It serves the same IPC protocol on the named pipe (the wire encoding
// is FenriNix's own IpcValue.cs, linked in), keeps the objects the client creates under uids, writes a
// log line per call under <appData>/node-obs/logs/ (a new file per run), and records for real with
// Debian's ffmpeg (/usr/bin/ffmpeg): x11grab of $DISPLAY (the whole screen for display capture, the
// matching X window for window capture, black for game capture, which has no hook here), scaled into
// the video context's output size at its frame rate, encoded with libx264 at the encoder's bitrate,
// muxed with the recording's muxer settings.
// No audio device exists here, so the audio track is recorded from a silent lavfi anullsrc source at
// the audio context's rate and channels and the track's bitrate; audio and webcam inputs and displays
// are kept as objects only.
// Exit codes: 252 version mismatch, 253 bad arguments, 254 ffmpeg missing.
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using FenriNix.ObsIpc;

namespace ObsStub;

internal static class Program
{
    /// <summary>The version this engine answers to, besides DEVMODE_VERSION.</summary>
    private const string OwnVersion = "0.1.0-standin";
    internal const string FfmpegPath = "/usr/bin/ffmpeg";

    private static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        if (args.Length < 2) return 253;
        if (args[1] != OwnVersion && args[1] != "DEVMODE_VERSION") return 252;
        if (!File.Exists(FfmpegPath)) return 254;
        new Engine().Serve(args[0]);
        return 0;
    }
}

/// <summary>
/// Answers the calls of one client connection and keeps the objects they create.
/// </summary>
internal sealed class Engine
{
    private const ulong Ok = 0, Error = 1, CriticalError = 2, InvalidReference = 3;
    /// <summary>
    /// Only x264 is offered, whatever the machine; OBS also lists hardware encoders where the GPU
    /// supports them.
    /// </summary>
    private static readonly string[] EncoderTypes = ["obs_x264"];
    private static readonly string[] SourceTypes = ["monitor_capture", "window_capture", "game_capture", "wasapi_output_capture",
        "wasapi_input_capture", "wasapi_process_output_capture", "dshow_input"];

    private readonly Dictionary<ulong, object> _objects = new();
    private readonly Dictionary<string, Display> _displays = new();
    private readonly Dictionary<uint, ulong> _outputSources = new();
    private readonly List<string> _pendingLog = new();
    private readonly object _lock = new();
    private ulong _nextUid = 1;
    private (uint SampleRate, uint Channels)? _audio;
    private StreamWriter? _log;
    private bool _shutdown;

    public void Serve(string pipeName)
    {
        using NamedPipeServerStream pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1);
        pipe.WaitForConnection();
        while (!_shutdown)
        {
            byte[]? header = ReadExact(pipe, 8);
            if (header == null) break;
            byte[]? body = ReadExact(pipe, (int)BitConverter.ToUInt32(header, 4));
            if (body == null) break;

            using BinaryReader reader = new BinaryReader(new MemoryStream(body));
            _ = reader.ReadInt64();
            ulong uid = IpcValue.ReadFrom(reader).UInt64Val;
            string service = IpcValue.ReadFrom(reader).StringVal ?? "";
            string method = IpcValue.ReadFrom(reader).StringVal ?? "";
            IpcValue[] args = new IpcValue[reader.ReadUInt32()];
            for (int i = 0; i < args.Length; i++) args[i] = IpcValue.ReadFrom(reader);

            string error = "";
            List<IpcValue> values;
            try { values = Call(service, method, args); }
            catch (MissingMethodException ex) { error = ex.Message; values = new List<IpcValue>(); }
            catch (KeyNotFoundException ex) { values = Reply(InvalidReference, ex.Message); }
            catch (Exception ex) when (ex is IndexOutOfRangeException or InvalidOperationException or ArgumentException)
            {
                values = Reply(Error, ex.Message);
            }
            Log($"{service}::{method}({string.Join(", ", args)}) -> {(error.Length > 0 ? error : string.Join(", ", values))}");
            WriteReply(pipe, uid, error, values);
        }
        foreach (Recording rec in _objects.Values.OfType<Recording>()) rec.Stop(force: false, waitMs: 5000);
        lock (_lock) _log?.Dispose();
    }

    private List<IpcValue> Call(string service, string method, IpcValue[] args)
    {
        switch ($"{service}.{method}")
        {
            case "API.SetWorkingDirectory":
                Directory.SetCurrentDirectory(args[0].StringVal!);
                return Reply(Ok);
            case "API.OBS_API_initAPI":
                OpenLog(args[0].StringVal!);
                // Unlike OBS's own init, this one also fails with a critical error when the X
                // display can't be reached, since every recording here grabs from it.
                string? displayError = CheckXDisplay();
                return displayError == null ? Reply(Ok) : Reply(CriticalError, displayError);
            case "System.Shutdown":
                _shutdown = true;
                return Reply(Ok);

            case "Video.AddVideoContext":
                return Reply(Ok, IpcValue.FromUInt64(Add(new VideoContext())));
            case "Video.SetVideoContext":
            {
                VideoContext ctx = Get<VideoContext>(args[11].UInt64Val);
                (ctx.FpsNum, ctx.FpsDen) = (args[0].UInt32Val, Math.Max(1, args[1].UInt32Val));
                (ctx.BaseWidth, ctx.BaseHeight, ctx.OutputWidth, ctx.OutputHeight) = (args[2].UInt32Val, args[3].UInt32Val, args[4].UInt32Val, args[5].UInt32Val);
                return Reply(Ok);
            }
            case "Video.RemoveVideoContext":
                Remove<VideoContext>(args[0].UInt64Val);
                return Reply(Ok);
            case "Audio.SetAudioContext":
                _audio = (args[0].UInt32Val, args[1].UInt32Val);
                return Reply(Ok);

            case "Display.OBS_content_createDisplay":
                // Window handle, name, mode, render-at-bottom, video context.
                Get<VideoContext>(args[4].UInt64Val);
                if (!_displays.TryAdd(args[1].StringVal!, new Display(args[4].UInt64Val, args[0].UInt64Val)))
                    return Reply(Error, $"display '{args[1].StringVal}' already exists");
                return Reply(Ok);
            case "Display.OBS_content_resizeDisplay":
                GetDisplay(args[0]).Size = (args[1].UInt32Val, args[2].UInt32Val);
                return Reply(Ok);
            case "Display.OBS_content_moveDisplay":
                GetDisplay(args[0]).Position = (args[1].UInt32Val, args[2].UInt32Val);
                return Reply(Ok);
            case "Display.OBS_content_setPaddingSize":
                GetDisplay(args[0]).Padding = args[1].UInt32Val;
                return Reply(Ok);
            case "Display.OBS_content_setShouldDrawUI":
                GetDisplay(args[0]).DrawUI = args[1].Int32Val != 0;
                return Reply(Ok);
            case "Display.OBS_content_destroyDisplay":
                GetDisplay(args[0]);
                _displays.Remove(args[0].StringVal!);
                return Reply(Ok);

            case "Scene.Create":
                return Reply(Ok, IpcValue.FromUInt64(Add(new Scene(args[0].StringVal!))));
            case "Scene.AddSource":
            {
                Scene scene = Get<Scene>(args[0].UInt64Val);
                Get<Input>(args[1].UInt64Val);
                ulong item = Add(new SceneItem(args[1].UInt64Val));
                scene.Items.Add(item);
                return Reply(Ok, IpcValue.FromUInt64(item));
            }
            case "Scene.Release":
                Remove<Scene>(args[0].UInt64Val);
                return Reply(Ok);
            case "Input.Create":
                // Source type id, name, settings JSON.
                if (!SourceTypes.Contains(args[0].StringVal))
                    return Reply(Error, $"unknown source type '{args[0].StringVal}'");
                return Reply(Ok, IpcValue.FromUInt64(Add(new Input(args[0].StringVal!, args[1].StringVal!,
                    JsonNode.Parse(args[2].StringVal!)!.AsObject()))));
            case "Input.GetWidth":
                return Reply(Ok, IpcValue.FromUInt32(InputSize(Get<Input>(args[0].UInt64Val)).Width));
            case "Input.GetHeight":
                return Reply(Ok, IpcValue.FromUInt32(InputSize(Get<Input>(args[0].UInt64Val)).Height));
            case "Input.SetVolume":
                // Volume and flags are only stored; no audio is captured here, so neither reaches
                // the recording as it would in OBS.
                Get<Input>(args[0].UInt64Val).Volume = args[1].DoubleVal;
                return Reply(Ok);
            case "Source.SetFlags":
                Get<Input>(args[0].UInt64Val).Flags = args[1].UInt32Val;
                return Reply(Ok);
            case "Source.Release":
                Remove<Input>(args[0].UInt64Val);
                return Reply(Ok);
            case "Global.SetOutputSource":
                if (!_objects.TryGetValue(args[1].UInt64Val, out object? output) || output is not (Scene or Input))
                    throw new KeyNotFoundException($"invalid reference: no scene or source {args[1].UInt64Val}");
                _outputSources[args[0].UInt32Val] = args[1].UInt64Val;
                return Reply(Ok);

            // Transforms are only stored; the recording ignores them and just fits the capture
            // into the output size, where OBS places each item by its transform.
            case "SceneItem.SetTransformInfo":
            {
                SceneItem item = Get<SceneItem>(args[0].UInt64Val);
                (item.Position, item.Rotation, item.Scale) = ((args[1].FloatVal, args[2].FloatVal), args[3].FloatVal, (args[4].FloatVal, args[5].FloatVal));
                (item.Alignment, item.BoundsType, item.Crop) = (args[6].UInt32Val, args[7].UInt32Val, args[8].UInt32Val);
                item.Bounds = (args[9].FloatVal, args[10].FloatVal);
                return Reply(Ok);
            }
            case "SceneItem.SetBoundsType":
                Get<SceneItem>(args[0].UInt64Val).BoundsType = (uint)args[1].Int32Val;
                return Reply(Ok);
            case "SceneItem.SetAlignment":
                Get<SceneItem>(args[0].UInt64Val).Alignment = args[1].UInt32Val;
                return Reply(Ok);
            case "SceneItem.SetScale":
                Get<SceneItem>(args[0].UInt64Val).Scale = (args[1].FloatVal, args[2].FloatVal);
                return Reply(Ok);
            case "SceneItem.SetPosition":
                Get<SceneItem>(args[0].UInt64Val).Position = (args[1].FloatVal, args[2].FloatVal);
                return Reply(Ok);

            case "VideoEncoder.GetTypes":
                return Reply(Ok, EncoderTypes.Select(IpcValue.FromString).ToArray());
            case "VideoEncoder.Create":
                if (!EncoderTypes.Contains(args[0].StringVal))
                    return Reply(Error, $"encoder type '{args[0].StringVal}' is not available");
                return Reply(Ok, IpcValue.FromUInt64(Add(new VideoEncoder(args[0].StringVal!,
                    JsonNode.Parse(args[2].StringVal!)!.AsObject()))));
            case "AudioTrack.Create":
                return Reply(Ok, IpcValue.FromUInt64(Add(new AudioTrack(args[0].UInt32Val, args[1].StringVal!))));
            case "AudioTrack.SetAtIndex":
                Get<AudioTrack>(args[0].UInt64Val).Index = args[1].UInt32Val;
                return Reply(Ok);

            case "AdvancedRecording.Create":
                return Reply(Ok, IpcValue.FromUInt64(Add(new Recording(Log))));
            case "AdvancedRecording.SetUseStreamEncoders":
                // The flag is only stored; the recording always uses its own encoder, where OBS
                // would take the streaming encoders.
                Get<Recording>(args[0].UInt64Val).UseStreamEncoders = args[1].UInt32Val != 0;
                return Reply(Ok);
            case "FileOutput.SetVideoCanvas":
                Get<VideoContext>(args[1].UInt64Val);
                Get<Recording>(args[0].UInt64Val).Canvas = args[1].UInt64Val;
                return Reply(Ok);
            case "AdvancedRecording.SetVideoEncoder":
                Get<VideoEncoder>(args[1].UInt64Val);
                Get<Recording>(args[0].UInt64Val).Encoder = args[1].UInt64Val;
                return Reply(Ok);
            case "AdvancedRecording.SetMixer":
                Get<Recording>(args[0].UInt64Val).Mixer = args[1].UInt32Val;
                return Reply(Ok);
            case "FileOutput.SetPath":
                Get<Recording>(args[0].UInt64Val).Path = args[1].StringVal!;
                return Reply(Ok);
            case "FileOutput.SetFileFormat":
                Get<Recording>(args[0].UInt64Val).FileFormat = args[1].StringVal!;
                return Reply(Ok);
            case "FileOutput.SetFormat":
                Get<Recording>(args[0].UInt64Val).Format = args[1].StringVal!;
                return Reply(Ok);
            case "FileOutput.SetMuxerSettings":
                Get<Recording>(args[0].UInt64Val).MuxerSettings = args[1].StringVal!;
                return Reply(Ok);
            case "AdvancedRecording.Start":
            {
                Recording rec = Get<Recording>(args[0].UInt64Val);
                if (rec.IsActive) return Reply(Error, "recording is already active");
                rec.Start(FfmpegArguments(rec));
                return Reply(Ok);
            }
            case "AdvancedRecording.Stop":
                Get<Recording>(args[0].UInt64Val).Stop(force: args[1].UInt32Val != 0, waitMs: 0);
                return Reply(Ok);
            case "AdvancedRecording.Query":
            {
                return Get<Recording>(args[0].UInt64Val).NextSignal() is { } s
                    ? Reply(Ok, IpcValue.FromString(s.Type), IpcValue.FromString(s.Signal), IpcValue.FromInt32(s.Code), IpcValue.FromString(s.Error))
                    : Reply(Ok);
            }
            case "AdvancedRecording.Destroy":
                Get<Recording>(args[0].UInt64Val).Stop(force: true, waitMs: 5000);
                Remove<Recording>(args[0].UInt64Val);
                return Reply(Ok);
        }
        throw new MissingMethodException($"Method {service}::{method} not found");
    }

    /// <summary>
    /// Builds the ffmpeg command line of a recording from its canvas, encoder, scene and audio track.
    /// </summary>
    private List<string> FfmpegArguments(Recording rec)
    {
        VideoContext ctx = Get<VideoContext>(rec.Canvas);
        VideoEncoder encoder = Get<VideoEncoder>(rec.Encoder);
        string rate = $"{ctx.FpsNum}/{ctx.FpsDen}";
        string display = Environment.GetEnvironmentVariable("DISPLAY") ?? "";
        List<string> args = ["-hide_banner", "-nostats", "-loglevel", "error", "-progress", "pipe:1"];

        // The top-most video capture of the scene on output channel 0 is what the canvas shows.
        Input? capture = null;
        // Other scene items are not composited, unlike OBS, which draws every visible item of the
        // scene.
        if (_outputSources.TryGetValue(0, out ulong sceneUid) && _objects.GetValueOrDefault(sceneUid) is Scene scene)
            capture = scene.Items.Select(uid => _objects.GetValueOrDefault(uid) as SceneItem)
                .Select(item => item == null ? null : _objects.GetValueOrDefault(item.Source) as Input)
                .LastOrDefault(input => input?.Id is "monitor_capture" or "window_capture" or "game_capture");
        string? windowId = capture?.Id == "window_capture" ? FindXWindow(capture.Settings["window"]?.GetValue<string>() ?? "") : null;
        if (capture?.Id == "monitor_capture")
            args.AddRange(["-f", "x11grab", "-framerate", rate, "-i", display]);
        else if (windowId != null)
            args.AddRange(["-f", "x11grab", "-framerate", rate, "-window_id", windowId, "-i", display]);
        else
            args.AddRange(["-re", "-f", "lavfi", "-i", $"color=black:s={ctx.BaseWidth}x{ctx.BaseHeight}:r={rate}"]);

        // Bit i of the mixer mask selects the audio track at index i + 1.
        AudioTrack? track = _objects.Values.OfType<AudioTrack>().FirstOrDefault(t => t.Index > 0 && (rec.Mixer & (1u << (int)(t.Index - 1))) != 0);
        // Only the first track the mixer mask selects is recorded; OBS writes one audio stream per
        // selected track.
        bool withAudio = _audio != null && track != null;
        if (withAudio)
            args.AddRange(["-re", "-f", "lavfi", "-i", $"anullsrc=r={_audio!.Value.SampleRate}:cl={(_audio.Value.Channels == 1 ? "mono" : "stereo")}"]);

        // Of the encoder settings only bitrate and preset are read; OBS's x264 also honours others
        // such as rate_control and keyint_sec.
        int bitrate = encoder.Settings["bitrate"]?.GetValue<int>() ?? 2500;
        string w = ctx.OutputWidth.ToString(), h = ctx.OutputHeight.ToString();
        args.AddRange(["-map", "0:v", "-vf", $"scale={w}:{h}:force_original_aspect_ratio=decrease,pad={w}:{h}:-1:-1,format=yuv420p",
            "-r", rate, "-c:v", "libx264", "-preset", encoder.Settings["preset"]?.GetValue<string>() ?? "veryfast",
            "-b:v", $"{bitrate}k", "-maxrate", $"{bitrate}k", "-bufsize", $"{bitrate * 2}k"]);
        if (withAudio)
            args.AddRange(["-map", "1:a", "-c:a", "aac", "-b:a", $"{track!.Bitrate}k"]);
        // Muxer settings are space-separated key=value options of the muxer, e.g. movflags=frag_keyframe+empty_moov.
        foreach (string pair in rec.MuxerSettings.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            if (eq > 0) args.AddRange(["-" + pair[..eq], pair[(eq + 1)..]]);
        }
        args.AddRange(["-y", System.IO.Path.Combine(rec.Path, $"{rec.FileFormat}.{rec.Format}")]);
        return args;
    }

    /// <summary>
    /// Finds the X window named by the title field of an OBS window token (title:class:exe), as a decimal id.
    /// </summary>
    private static string? FindXWindow(string token)
    {
        // The class and executable fields of the token are ignored and the title must match
        // exactly; OBS also weighs class and executable by the source's priority setting.
        string title = token.Split(':')[0].Replace("#3A", ":").Replace("#22", "#");
        try
        {
            using Process xwininfo = Process.Start(new ProcessStartInfo("xwininfo", ["-name", title])
                { RedirectStandardOutput = true, RedirectStandardError = true })!;
            string output = xwininfo.StandardOutput.ReadToEnd();
            xwininfo.WaitForExit();
            int at = output.IndexOf("Window id: 0x", StringComparison.Ordinal);
            if (xwininfo.ExitCode != 0 || at < 0) return null;
            string hex = new string(output[(at + 13)..].TakeWhile(Uri.IsHexDigit).ToArray());
            return Convert.ToUInt32(hex, 16).ToString();
        }
        catch (System.ComponentModel.Win32Exception) { return null; }
    }

    /// <summary>
    /// Display and window captures show at canvas size; game capture has no hook here and stays 0x0.
    /// </summary>
    private (uint Width, uint Height) InputSize(Input input)
    {
        // Sizes come from the first video context's base size, not from the captured monitor or
        // window as OBS reports them.
        VideoContext? ctx = _objects.Values.OfType<VideoContext>().FirstOrDefault();
        return input.Id is "monitor_capture" or "window_capture" && ctx != null ? (ctx.BaseWidth, ctx.BaseHeight) : (0, 0);
    }

    /// <summary>
    /// Returns null when the X display of $DISPLAY accepts a connection, else why not.
    /// </summary>
    private static string? CheckXDisplay()
    {
        string display = Environment.GetEnvironmentVariable("DISPLAY") ?? "";
        int colon = display.LastIndexOf(':');
        if (colon < 0 || !int.TryParse(display[(colon + 1)..].Split('.')[0], out int number))
            return $"no X display (DISPLAY='{display}')";
        string host = display[..colon];
        try
        {
            using Socket socket = host is "" or "unix"
                ? new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified)
                : new Socket(SocketType.Stream, ProtocolType.Tcp);
            if (host is "" or "unix") socket.Connect(new UnixDomainSocketEndPoint($"/tmp/.X11-unix/X{number}"));
            else socket.Connect(host, 6000 + number);
            return null;
        }
        catch (SocketException ex) { return $"cannot open X display '{display}': {ex.Message}"; }
    }

    private void OpenLog(string appData)
    {
        string dir = System.IO.Path.Combine(appData, "node-obs", "logs");
        Directory.CreateDirectory(dir);
        string name = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
        string path = System.IO.Path.Combine(dir, name + ".txt");
        for (int i = 1; File.Exists(path); i++) path = System.IO.Path.Combine(dir, $"{name} ({i}).txt");
        lock (_lock)
        {
            _log?.Dispose();
            _log = new StreamWriter(path) { AutoFlush = true };
            foreach (string line in _pendingLog) _log.WriteLine(line);
            _pendingLog.Clear();
        }
    }

    private void Log(string message)
    {
        string line = $"{DateTime.Now:HH:mm:ss.fff}: {message}";
        lock (_lock)
        {
            if (_log != null) _log.WriteLine(line);
            else _pendingLog.Add(line);
        }
    }

    private ulong Add(object obj)
    {
        ulong uid = _nextUid++;
        _objects[uid] = obj;
        return uid;
    }

    private T Get<T>(ulong uid) where T : class =>
        _objects.GetValueOrDefault(uid) as T ?? throw new KeyNotFoundException($"invalid reference: no {typeof(T).Name} {uid}");

    private void Remove<T>(ulong uid) where T : class
    {
        Get<T>(uid);
        _objects.Remove(uid);
    }

    private Display GetDisplay(IpcValue name) =>
        _displays.GetValueOrDefault(name.StringVal ?? "") ?? throw new KeyNotFoundException($"invalid reference: no display '{name.StringVal}'");

    private static List<IpcValue> Reply(ulong code, params IpcValue[] values) => [IpcValue.FromUInt64(code), .. values];

    private static List<IpcValue> Reply(ulong code, string message) => [IpcValue.FromUInt64(code), IpcValue.FromString(message)];

    private static void WriteReply(Stream pipe, ulong uid, string error, List<IpcValue> values)
    {
        using MemoryStream stream = new MemoryStream();
        using BinaryWriter writer = new BinaryWriter(stream);
        writer.Write(0L);
        IpcValue.FromUInt64(uid).WriteTo(writer);
        IpcValue.Null().WriteTo(writer);
        IpcValue.FromString(error).WriteTo(writer);
        writer.Write((uint)values.Count);
        foreach (IpcValue value in values) value.WriteTo(writer);
        writer.Flush();

        byte[] body = stream.ToArray();
        BitConverter.TryWriteBytes(body.AsSpan(0, 8), (long)body.Length);
        byte[] frame = new byte[8 + body.Length];
        BitConverter.TryWriteBytes(frame.AsSpan(4, 4), (uint)body.Length);
        body.CopyTo(frame, 8);
        pipe.Write(frame, 0, frame.Length);
        pipe.Flush();
    }

    /// <summary>Reads count bytes, or returns null when the client closed the pipe.</summary>
    private static byte[]? ReadExact(Stream pipe, int count)
    {
        byte[] buffer = new byte[count];
        int offset = 0;
        while (offset < count)
        {
            int read = pipe.Read(buffer, offset, count - offset);
            if (read == 0) return null;
            offset += read;
        }
        return buffer;
    }
}

internal sealed class VideoContext
{
    public uint FpsNum = 30, FpsDen = 1, BaseWidth, BaseHeight, OutputWidth, OutputHeight;
}

internal sealed record Scene(string Name)
{
    public List<ulong> Items { get; } = new();
}

internal sealed record Input(string Id, string Name, JsonObject Settings)
{
    public double Volume { get; set; } = 1;
    public uint Flags { get; set; }
}

internal sealed class SceneItem(ulong source)
{
    public ulong Source = source;
    public (float X, float Y) Position, Scale = (1, 1), Bounds;
    public float Rotation;
    public uint Alignment, BoundsType, Crop;
}

internal sealed record VideoEncoder(string Type, JsonObject Settings);

internal sealed record AudioTrack(uint Bitrate, string Name)
{
    public uint Index { get; set; }
}

internal sealed class Display(ulong context, ulong window)
{
    public ulong Context = context, Window = window;
    public (uint Width, uint Height) Size;
    public (uint X, uint Y) Position;
    public uint Padding;
    public bool DrawUI;
}

/// <summary>
/// A file output recorded by an ffmpeg process; its signals are queued for Query.
/// </summary>
internal sealed class Recording(Action<string> log)
{
    public bool UseStreamEncoders;
    public ulong Canvas, Encoder;
    public uint Mixer;
    public string Path = "", FileFormat = "", Format = "mp4", MuxerSettings = "";
    private readonly Queue<(string, string, int, string)> _signals = new();
    private readonly List<string> _errors = new();
    private Process? _ffmpeg;
    private bool _started, _stopping;

    public bool IsActive => _ffmpeg is { HasExited: false };

    public void Start(List<string> args)
    {
        (_started, _stopping) = (false, false);
        lock (_errors) _errors.Clear();
        log("ffmpeg " + string.Join(" ", args));
        // The shell starts a watchdog and then becomes ffmpeg ($$), so ffmpeg keeps stdin for 'q'; the
        // watchdog ends ffmpeg (SIGTERM) when this engine dies without stopping it.
        string script = $"(while kill -0 {Environment.ProcessId}; do kill -0 $$ || exit; sleep 1; done; kill $$) " +
            $">/dev/null 2>&1 </dev/null & exec {Program.FfmpegPath} \"$@\"";
        ProcessStartInfo info = new ProcessStartInfo("/bin/sh", ["-c", script, "ffmpeg", .. args])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        Process ffmpeg = new Process { StartInfo = info };
        // -progress writes "progress=..." once frames are being written: the output has started.
        ffmpeg.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.StartsWith("progress=") == true && !_started)
            {
                _started = true;
                Push("start", 0, "");
            }
        };
        ffmpeg.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            lock (_errors) _errors.Add(e.Data);
            log("ffmpeg: " + e.Data);
        };
        try { ffmpeg.Start(); }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Push("stop", -4, ex.Message);
            return;
        }
        ffmpeg.BeginOutputReadLine();
        ffmpeg.BeginErrorReadLine();
        _ffmpeg = ffmpeg;
        Task.Run(() => Finish(ffmpeg));
    }

    /// <summary>Ends ffmpeg cleanly with 'q' (or kills it when forced) and optionally waits for it.</summary>
    public void Stop(bool force, int waitMs)
    {
        Process? ffmpeg = _ffmpeg;
        if (ffmpeg == null || ffmpeg.HasExited) return;
        _stopping = true;
        try
        {
            if (force) ffmpeg.Kill(entireProcessTree: true);
            else { ffmpeg.StandardInput.Write('q'); ffmpeg.StandardInput.Flush(); }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
        if (waitMs > 0 && !ffmpeg.WaitForExit(waitMs)) ffmpeg.Kill(entireProcessTree: true);
    }

    public (string Type, string Signal, int Code, string Error)? NextSignal()
    {
        lock (_signals) return _signals.Count > 0 ? _signals.Dequeue() : null;
    }

    private void Finish(Process ffmpeg)
    {
        ffmpeg.WaitForExit();
        string error;
        lock (_errors) error = _errors.Count > 0 ? _errors[^1] : $"ffmpeg exited with code {ffmpeg.ExitCode}";
        log($"ffmpeg exited with code {ffmpeg.ExitCode}");
        // A stop asked for after output began always reports code 0; any other failing exit is
        // sorted by the text of ffmpeg's last error line into three OBS codes only, so others such
        // as OBS's encode error never appear.
        if (ffmpeg.ExitCode == 0 || (_stopping && _started)) Push("stop", 0, "");
        else Push("stop", OutputCode(error), error);
    }

    /// <summary>OBS output codes: -1 bad path, -7 no space, -4 other error.</summary>
    private static int OutputCode(string error) =>
        error.Contains("No space left", StringComparison.OrdinalIgnoreCase) ? -7
        : error.Contains("No such file or directory") || error.Contains("Permission denied") || error.Contains("Read-only file system") ? -1
        : -4;

    private void Push(string signal, int code, string error)
    {
        lock (_signals) _signals.Enqueue(("recording", signal, code, error));
    }
}
