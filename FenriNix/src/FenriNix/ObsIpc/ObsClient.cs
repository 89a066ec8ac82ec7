using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;

namespace FenriNix.ObsIpc;

/// <summary>
/// High-level helper around the OBS IPC protocol. Each method maps to
/// one OBS API call.
/// </summary>
internal class ObsClient : IDisposable
{
    private IpcProtocol? _ipc;
    private Process? _serverProcess;
    private bool _disposed;
    private string _version = "DEVMODE_VERSION";

    // Defaults used when the caller supplies no explicit paths.
    private static readonly string DefaultHome = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "fenrinix");
    private static readonly string DefaultObsRuntimePath = Path.Combine(DefaultHome, "obs-studio-node");
    private static readonly string DefaultAppDataPath = Path.Combine(DefaultHome, "obs-data");

    private string _obsRuntimePath = "";
    private string _appDataPath = "";

    /// <summary>
    /// Starts obs64.exe and waits for the IPC server to come up.
    /// Throws RecorderException on failure.
    /// </summary>
    /// <param name="obsRuntimePath">
    /// Directory containing the OBS runtime; obs64.exe is started from here.
    /// </param>
    /// <param name="appDataPath">
    /// Directory where obs64.exe reads/writes its settings.
    /// </param>
    /// <param name="version">
    /// Expected version string, passed as a command-line arg to obs64.exe.
    /// If the supplied string mismatches what the server binary was built
    /// with, obs64.exe exits with VERSION_MISMATCH (252). Pass null or empty for the debug
    /// build.
    /// </param>
    public void Connect(string? obsRuntimePath = null, string? appDataPath = null, string? version = null)
    {
        // Null selects the defaults under the roaming app-data folder. An empty string is not null
        // and is used as given.
        _obsRuntimePath = obsRuntimePath ?? DefaultObsRuntimePath;
        _appDataPath    = appDataPath    ?? DefaultAppDataPath;
        // Blank or whitespace falls back to the same value the field starts with, so the argument
        // passed to obs64.exe is never empty.
        _version        = string.IsNullOrWhiteSpace(version) ? "DEVMODE_VERSION" : version;
        // Created before launch because obs64.exe reads and writes its settings here.
        Directory.CreateDirectory(_appDataPath);

        // The runtime path is checked before launch so a missing install gives RuntimeNotFound
        // rather than a generic Process.Start failure.
        var serverExe = Path.Combine(_obsRuntimePath, "obs64.exe");
        if (!File.Exists(serverExe))
            throw new RecorderException(
                ExitCode.RuntimeNotFound,
                $"OBS runtime not found: obs64.exe missing at {_obsRuntimePath}. The parent app must install the obs-studio-node runtime under <home>/obs-studio-node.");

        // A fresh GUID per launch gives each engine its own pipe name, so two recorders started at
        // once never connect to each other's server. The "N" format keeps the name free of hyphens
        // and braces.
        var socketName = $"slobs-recorder-{Guid.NewGuid():N}";

        _serverProcess = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName               = serverExe,
                Arguments              = $"{socketName} {_version}",
                WorkingDirectory       = _obsRuntimePath,
                UseShellExecute        = false,
                CreateNoWindow         = true,
            }
        };
        _serverProcess.Start();

        // Keeps the most recent connect timeout so the final exception can carry it as the inner
        // error.
        Exception? lastError = null;
        // Polls up to 50 times. Each try can wait 1000 ms inside IpcProtocol plus a 100 ms sleep,
        // so the real wait can be longer than the figure in the message below.
        for (int i = 0; i < 50; i++)
        {
            // If the engine already quit, its exit code says why, so it is turned into a specific
            // ExitCode. Retrying the pipe would only hide the cause.
            if (_serverProcess.HasExited)
                throw new RecorderException(ServerExitToCode(_serverProcess.ExitCode), DescribeServerExit(_serverProcess.ExitCode));

            try
            {
                // Only a TimeoutException means the server is not listening yet. Any other
                // exception leaves Connect at once, and the started process is not killed.
                _ipc = new IpcProtocol(socketName, 1000);
                return;
            }
            catch (TimeoutException ex) { lastError = ex; }

            Thread.Sleep(100);
        }

        // The engine is still running but never answered, so it is stopped so it does not linger.
        // A failure to kill, for example because it exited just now, is ignored so the
        // RecorderException below is still thrown.
        try
        {
            _serverProcess.Kill();
        }
        catch
        {
        }
        throw new RecorderException(
            ExitCode.RuntimeStartFailed,
            $"Failed to connect to obs64.exe after {5_000}ms.", lastError);
    }

    /// <summary>
    /// Maps a non-zero obs64.exe exit code onto RecorderException codes.
    /// </summary>
    private static ExitCode ServerExitToCode(int code) => code switch
    {
        252            => ExitCode.VersionMismatch,
        254            => ExitCode.MissingDependency,
        _              => ExitCode.RuntimeStartFailed,
    };

    /// <summary>
    /// Instance method rather than static because the 252 message quotes the version that was sent.
    /// </summary>
    private string DescribeServerExit(int code) => code switch
    {
        252 => $"obs64.exe exited with VERSION_MISMATCH (252): the version string does not match the server binary. Sent version '{this._version}' — pass the runtime's actual version via -obsversion.",
        253 => "obs64.exe exited with OTHER_ERROR (253): generic initialization failure. Check the OBS logs.",
        254 => "obs64.exe exited with MISSING_DEPENDENCY (254): a required DLL failed to load. Verify the runtime contains all needed DLLs (see OBS_TRIMMING.md).",
        _   => $"obs64.exe exited unexpectedly during startup with code {code}.",
    };

    /// <summary>
    /// Sets the working directory and initializes the OBS API with the
    /// app-data path, locale and version.
    /// </summary>
    public void InitializeObs(string apiLocale = "en-US")
    {
        // Runs before OBS_API_initAPI, so the engine resolves its runtime files from the runtime
        // folder.
        CallOsn("API", "SetWorkingDirectory",
            IpcValue.FromString(_obsRuntimePath));

        // Must run after Connect, since _appDataPath and _version are set only there.
        CallOsn("API", "OBS_API_initAPI",
            IpcValue.FromString(_appDataPath),
            IpcValue.FromString(apiLocale),
            IpcValue.FromString(_version),
            IpcValue.FromString(""));
    }

    // ---- Video ------------------------------------------------------------

    /// <summary>
    /// Creates a video context (the composited canvas) and configures it.
    /// The uid returned is passed as the last argument to SetVideoContext.
    /// </summary>
    public ulong CreateVideoContext(
        int baseWidth, int baseHeight,
        int outputWidth, int outputHeight,
        int fpsNum,
        int fpsDen = 1)
    {
        // The uid comes from AddVideoContext and must be sent again as the last SetVideoContext
        // argument, so the settings go to this context.
        ulong uid = Uid(CallOsn("Video", "AddVideoContext"));

        // Argument order is positional on the wire: fpsNum, fpsDen, base size, output size, five zero
        // fields, then the context id. Reordering sends values to the wrong fields.
        CallOsn("Video", "SetVideoContext",
            IpcValue.FromUInt32((uint)fpsNum),       // fpsNum
            IpcValue.FromUInt32((uint)fpsDen),       // fpsDen
            IpcValue.FromUInt32((uint)baseWidth),    // baseWidth
            IpcValue.FromUInt32((uint)baseHeight),   // baseHeight
            IpcValue.FromUInt32((uint)outputWidth),  // outputWidth
            IpcValue.FromUInt32((uint)outputHeight), // outputHeight
            IpcValue.FromUInt32(0),
            IpcValue.FromUInt32(0),
            IpcValue.FromUInt32(0),
            IpcValue.FromUInt32(0),
            IpcValue.FromUInt32(0),
            IpcValue.FromUInt64(uid));               // contextId

        return uid;
    }

    public void RemoveVideoContext(ulong uid)
    {
        CallOsn("Video", "RemoveVideoContext", IpcValue.FromUInt64(uid));
    }

    // ---- Display ----------------------------------------------------------

    /// <summary>
    /// Creates a "canvas" display attached to a video context, then sizes,
    /// positions and configures it.
    /// </summary>
    public void CreateCanvasDisplay(ulong windowHandle, string name, ulong videoContext, int width, int height)
    {
        // The window handle is passed as a 64-bit value so a native HWND fits on either pointer
        // size.
        CallOsn("Display", "OBS_content_createDisplay",
            IpcValue.FromUInt64(windowHandle),
            IpcValue.FromString(name),
            IpcValue.FromInt32(0),
            IpcValue.FromInt32(0),
            IpcValue.FromUInt64(videoContext));

        CallOsn("Display", "OBS_content_resizeDisplay",
            IpcValue.FromString(name),
            IpcValue.FromUInt32((uint)width),
            IpcValue.FromUInt32((uint)height));

        CallOsn("Display", "OBS_content_moveDisplay",
            IpcValue.FromString(name),
            IpcValue.FromUInt32(0),  // x
            IpcValue.FromUInt32(0)); // y

        // A padding of 0 lets the canvas fill the window.
        CallOsn("Display", "OBS_content_setPaddingSize",
            IpcValue.FromString(name),  // display name (string)
            IpcValue.FromUInt32(0));   // size (UInt32)

        // With drawUI at 0, the display shows only the composited image without editing overlays.
        CallOsn("Display", "OBS_content_setShouldDrawUI",
            IpcValue.FromString(name),  // display name (string)
            IpcValue.FromInt32(0));   // drawUI (bool, encoded as Int32)
    }

    public void DestroyDisplay(string name)
    {
        CallOsn("Display", "OBS_content_destroyDisplay", IpcValue.FromString(name));
    }

    // ---- Audio ------------------------------------------------------------

    public void ConfigureAudio(int sampleRate = 48000, int inputChannels = 2)
    {
        CallOsn("Audio", "SetAudioContext",
            IpcValue.FromUInt32((uint)sampleRate),
            IpcValue.FromUInt32((uint)inputChannels));
    }

    // ---- Scenes & inputs --------------------------------------------------

    public ulong CreateScene(string name)
    {
        return Uid(CallOsn("Scene", "Create", IpcValue.FromString(name)));
    }

    public ulong CreateSource(string name, string id, JsonObject? settings = null)
    {
        // A null settings object is sent as an empty JSON object, never as an empty string.
        string settingsJson = settings?.ToJsonString() ?? "{}";
        return Uid(CallOsn("Input", "Create",
            IpcValue.FromString(name),
            IpcValue.FromString(id),
            IpcValue.FromString(settingsJson)));
    }

    /// <summary>
    /// Width in pixels of an OBS source (per-instance).
    /// </summary>
    public uint GetInputWidth(ulong inputUid)
    {
        return UInt32(CallOsn("Input", "GetWidth", IpcValue.FromUInt64(inputUid)));
    }

    /// <summary>
    /// Height in pixels of an OBS source (per-instance).
    /// </summary>
    public uint GetInputHeight(ulong inputUid)
    {
        return UInt32(CallOsn("Input", "GetHeight", IpcValue.FromUInt64(inputUid)));
    }

    /// <summary>Adds a source to a scene. Returns the scene-item uid.</summary>
    public ulong AddSourceToScene(ulong sceneUid, ulong sourceUid)
    {
        return Uid(CallOsn("Scene", "AddSource",
            IpcValue.FromUInt64(sceneUid),
            IpcValue.FromUInt64(sourceUid)));
    }

    public void FitSceneItemToCanvas(ulong sceneItemUid, int canvasWidth, int canvasHeight,
                                     uint fitMode = 2)
    {
        // The fields are positional: position, rotation, scale, alignment, fit mode, crop, then
        // the bounds, which are set to the canvas size so the fit mode scales the item into the
        // full canvas.
        CallOsn("SceneItem", "SetTransformInfo",
            IpcValue.FromUInt64(sceneItemUid),
            IpcValue.FromFloat(0f),  // x
            IpcValue.FromFloat(0f),  // y
            IpcValue.FromFloat(0f),  // rotation
            IpcValue.FromFloat(1f),  // scaleX
            IpcValue.FromFloat(1f),  // scaleY
            IpcValue.FromUInt32(5),  // alignment
            IpcValue.FromUInt32(fitMode),
            IpcValue.FromUInt32(0),  // crop
            IpcValue.FromFloat(canvasWidth),
            IpcValue.FromFloat(canvasHeight));
    }

    /// <summary>
    /// Sets a scene item's bounds type, alignment, uniform scale and
    /// position (x, y).
    /// </summary>
    public void PlaceSceneItem(ulong sceneItemUid, float scale, float x, float y)
    {
        // A bounds type of 0 makes SetScale below take effect directly, instead of a bounds box
        // controlling the size.
        CallOsn("SceneItem", "SetBoundsType",
            IpcValue.FromUInt64(sceneItemUid),
            IpcValue.FromInt32(0));
        CallOsn("SceneItem", "SetAlignment",
            IpcValue.FromUInt64(sceneItemUid),
            IpcValue.FromUInt32(5));
        // The same factor is used for both axes, which keeps the aspect ratio.
        CallOsn("SceneItem", "SetScale",
            IpcValue.FromUInt64(sceneItemUid),
            IpcValue.FromFloat(scale),
            IpcValue.FromFloat(scale));
        CallOsn("SceneItem", "SetPosition",
            IpcValue.FromUInt64(sceneItemUid),
            IpcValue.FromFloat(x),
            IpcValue.FromFloat(y));
    }

    /// <summary>
    /// Routes an OBS source into the output for a given channel.
    /// </summary>
    public void SetOutputSource(int channel, ulong sourceUid)
    {
        CallOsn("Global", "SetOutputSource",
            IpcValue.FromUInt32((uint)channel),
            IpcValue.FromUInt64(sourceUid));
    }

    public void SetInputVolume(ulong inputUid, float volume)
    {
        CallOsn("Input", "SetVolume",
            IpcValue.FromUInt64(inputUid),
            IpcValue.FromDouble(volume));
    }

    /// <summary>
    /// Sets the per-source bitflags OBS uses to tag the source.
    /// </summary>
    public void SetSourceFlags(ulong inputUid, uint flags)
    {
        CallOsn("Source", "SetFlags",
            IpcValue.FromUInt64(inputUid),
            IpcValue.FromUInt32(flags));
    }

    // ---- Encoder ----------------------------------------------------------

    public ulong CreateVideoEncoder(string encoderType, string name, JsonObject? settings = null)
    {
        // A null settings object is sent as an empty JSON object, as in CreateSource.
        string settingsJson = settings?.ToJsonString() ?? "{}";
        return Uid(CallOsn("VideoEncoder", "Create",
            IpcValue.FromString(encoderType),
            IpcValue.FromString(name),
            IpcValue.FromString(settingsJson)));
    }

    /// <summary>
    /// Returns the encoder-type IDs the runtime reports via the
    /// VideoEncoder.GetTypes IPC method.
    /// </summary>
    public List<string> GetVideoEncoderTypes()
    {
        var values = CallOsn("VideoEncoder", "GetTypes");
        var types = new List<string>();
        // Empty or null entries are skipped, so the list holds only usable type IDs and may be
        // empty.
        foreach (var v in values)
            if (!string.IsNullOrEmpty(v.StringVal)) types.Add(v.StringVal!);
        return types;
    }

    public void ConfigureAudioTrack(int bitrate, string name, int mixerIndex = 1)
    {
        // The track uid returned by Create is what SetAtIndex binds to the mixer index.
        ulong trackUid = Uid(CallOsn("AudioTrack", "Create",
            IpcValue.FromUInt32((uint)bitrate),
            IpcValue.FromString(name)));
        CallOsn("AudioTrack", "SetAtIndex",
            IpcValue.FromUInt64(trackUid),
            IpcValue.FromUInt32((uint)mixerIndex));
    }

    // ---- Recording --------------------------------------------------------

    public ulong CreateRecording()
    {
        return Uid(CallOsn("AdvancedRecording", "Create"));
    }

    public void ConfigureRecording(ulong recUid, string folderPath, string fileFormat,
                                   string format, ulong videoEncUid,
                                   ulong videoCanvasUid, uint mixerIdx)
    {
        // Runs first so the encoder set below is the one the recording uses.
        CallOsn("AdvancedRecording", "SetUseStreamEncoders",
            IpcValue.FromUInt64(recUid),
            IpcValue.FromUInt32(0));  // false → use our custom encoders

        // Bind the recording to its video context.
        CallOsn("FileOutput", "SetVideoCanvas",
            IpcValue.FromUInt64(recUid),
            IpcValue.FromUInt64(videoCanvasUid));

        CallOsn("AdvancedRecording", "SetVideoEncoder",
            IpcValue.FromUInt64(recUid),
            IpcValue.FromUInt64(videoEncUid));

        CallOsn("AdvancedRecording", "SetMixer",
            IpcValue.FromUInt64(recUid),
            IpcValue.FromUInt32(mixerIdx));

        CallOsn("FileOutput", "SetPath",
            IpcValue.FromUInt64(recUid),
            IpcValue.FromString(folderPath));

        CallOsn("FileOutput", "SetFileFormat",
            IpcValue.FromUInt64(recUid),
            IpcValue.FromString(fileFormat));

        CallOsn("FileOutput", "SetFormat",
            IpcValue.FromUInt64(recUid),
            IpcValue.FromString(format));
    }

    /// <summary>
    /// Sets the muxer settings string of the recording's file output.
    /// </summary>
    public void SetMuxerSettings(ulong recUid, string muxerSettings)
    {
        CallOsn("FileOutput", "SetMuxerSettings",
            IpcValue.FromUInt64(recUid),
            IpcValue.FromString(muxerSettings));
    }

    public void StartRecording(ulong recUid)
    {
        CallOsn("AdvancedRecording", "Start", IpcValue.FromUInt64(recUid));
    }

    public void StopRecording(ulong recUid)
    {
        CallOsn("AdvancedRecording", "Stop",
            IpcValue.FromUInt64(recUid),
            IpcValue.FromUInt32(0));
    }

    public RecordingSignal? QueryRecording(ulong recUid)
    {
        var result = CallOsn("AdvancedRecording", "Query", IpcValue.FromUInt64(recUid));
        // A reply with fewer than four values means there is no signal to report. Null lets
        // callers poll without catching an exception.
        if (result.Count < 4) return null;
        return new RecordingSignal(
            result[0].StringVal ?? "",
            result[1].StringVal ?? "",
            result[2].Int32Val,
            result[3].StringVal ?? "");
    }

    public void DestroyRecording(ulong recUid)
    {
        CallOsn("AdvancedRecording", "Destroy", IpcValue.FromUInt64(recUid));
    }

    public void ReleaseSource(ulong sourceUid)
    {
        CallOsn("Source", "Release", IpcValue.FromUInt64(sourceUid));
    }

    // ---- Scene -----------------------------------------------------------

    /// <summary>
    /// Releases the scene with the given uid.
    /// </summary>
    public void ReleaseScene(ulong sceneUid)
    {
        CallOsn("Scene", "Release", IpcValue.FromUInt64(sceneUid));
    }

    // ---- Lifecycle --------------------------------------------------------

    public bool IsServerAlive => _serverProcess is { HasExited: false };

    public void Shutdown()
    {
        // Shutdown is best effort. The engine may already be gone or the pipe may be closed.
        try
        {
            CallOsn("System", "Shutdown");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Invokes a routine and checks the ErrorCode that every call returns
    /// at position 0 of its result array. Throws ObsIpcException when the code is non-zero, so
    /// individual methods don't have to pattern-match on a success tuple themselves.
    /// </summary>
    private List<IpcValue> CallOsn(string modelName, string funcName, params IpcValue[] args)
    {
        // Every call needs Connect to have succeeded first.
        var ipc = _ipc ?? throw new InvalidOperationException("Not connected to obs64.exe");
        var values = ipc.Call(modelName, funcName, args);
        if (values.Count == 0)
            throw new ObsIpcException($"{modelName}::{funcName} returned no values (expected an ErrorCode)");

        // Position 0 is the status. Zero means success, and the payload starts at position 1.
        ulong errorCode = values[0].UInt64Val;
        if (errorCode != 0)
        {
            // Code 2 gets a name. Other codes are shown as numbers.
            string codeName = errorCode == 2 ? "CriticalError" : $"code {errorCode}";
            string detail = values.Count > 1 ? $": {values[1]}" : "";
            throw new ObsIpcException($"{modelName}::{funcName} failed with {codeName}{detail}");
        }
        // Strips the ErrorCode, so helpers like Uid read the first real result at index 0.
        return values.GetRange(1, values.Count - 1);
    }

    private static ulong Uid(List<IpcValue> values)
    {
        // An empty payload after a success code is treated as a protocol error, never as uid 0.
        if (values.Count == 0) throw new ObsIpcException("Expected a uid in the reply but none was returned");
        return values[0].UInt64Val;
    }

    private static uint UInt32(List<IpcValue> values)
    {
        if (values.Count == 0) throw new ObsIpcException("Expected a UInt32 in the reply but none was returned");
        return values[0].UInt32Val;
    }

    public void Dispose()
    {
        // Guards against running twice, so the shutdown call and the kill happen only once.
        if (_disposed) return;
        _disposed = true;

        // The polite shutdown is tried first, then the pipe is closed. Only if the process is
        // still alive is it killed, with up to 5 seconds allowed for it to exit.
        try { Shutdown(); } catch { }
        _ipc?.Dispose();

        if (_serverProcess is { HasExited: false })
        {
            try { _serverProcess.Kill(); _serverProcess.WaitForExit(5_000); }
            catch { }
        }

        // Runs even when the process already exited, to release the handle.
        _serverProcess?.Dispose();
    }
}
