/*
 * Parses command-line options into a RecordingSettings record, prints a settings summary, then
 * drives an OBS runtime through ObsClient to record one MP4 file. StartRecording connects and
 * initializes the runtime, builds a video context and a scene holding a display, window or game
 * capture source, and adds an optional webcam overlay and off-screen preview. System or per-app
 * audio goes to output channel 1 and the microphone to channel 2; an encoder and a recording are
 * then created. It polls recording signals until Enter, Ctrl+C or the engine itself stops.
 * Failures are carried as RecorderException codes, printed by Fail and returned as the process
 * exit code, while teardown after a finished file stays best-effort.
 */
using System.CommandLine;
using System.Linq;
using System.Text.Json.Nodes;
using FenriNix;
using FenriNix.ObsIpc;

// The default culture applies to threads that have not set their own, including the stdin reader
// thread started later, so numbers such as gains print as 0.5 rather than 0,5 whatever the user's
// locale is.
System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
// The main thread's culture is set explicitly as well, because it is already running when the
// default is changed.
System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

// Declare process DPI awareness before any window / monitor queries so window
// rects and the primary-monitor resolution agree at 125% / 150% scaling (otherwise the
// default width/height would query the scaled resolution and stop matching the screen-capture source).
WindowFinder.EnsureDpiAwareness();

var root = new RootCommand("Welmera Screen Recorder\n" + " Copyright (C) 2025 Welmera\n\n");
// Option names keep their single leading dash and are read back by that exact string in the action
// below, so renaming an option here means renaming its GetValue call too.
root.Options.Add(new Option<string>("-output") { Description = "Output file path for the recording" });
// The action recomputes this same default path if GetValue returns null, so both places must stay
// in sync.
root.Options.Add(new Option<string>("-home")
{
    Description = "Home directory containing the 'obs-studio-node' runtime and an 'obs-data' folder for logs/config. Default: %APPDATA%\\fenrinix",
    DefaultValueFactory = _ => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "fenrinix")
});
// There is no default value, so when the option is omitted null is passed through to
// ObsClient.Connect.
root.Options.Add(new Option<string>("-obsversion") { Description = "obs-studio-node handshake version to send (must match the runtime's compiled OSN_VERSION). Default: the version this build was tested against." });
root.Options.Add(new Option<bool>("-noaudio") { Description = "Disable system audio capture" });
root.Options.Add(new Option<bool>("-nosystemaudio") { Description = "Disable system audio output capture" });
// This flag only takes effect when a window target exists; StartRecording checks
// capture.WindowToken and warns before using whole-system audio instead.
root.Options.Add(new Option<bool>("-appaudio") { Description = "Capture ONLY the target application's audio (via per-process loopback) instead of the whole system mix. Excludes Discord and every other app. Needs -window or -executable; falls back to full system audio if neither is set. Mic is unaffected." });
root.Options.Add(new Option<bool>("-nomic") { Description = "Disable microphone capture" });
root.Options.Add(new Option<string>("-mic") { Description = "Microphone device name (default: default system microphone)" });
// Not validated; the value is handed to the encoder as its CBR bitrate.
root.Options.Add(new Option<int>("-bitrate") { Description = "Set video bitrate in Kbps", DefaultValueFactory = _ => 8000 });
root.Options.Add(new Option<int>("-framerate")
{
    Description = "Set max video framerate. Maximum: 60",
    DefaultValueFactory = _ => 30,
    Validators =
    {
        result =>
        {
            // When the option is omitted this yields the default of 30, so the check passes; the
            // range is inclusive, so 24 is rejected and 60 is accepted.
            var value = result.GetValueOrDefault<int>();
            if (value is < 25 or > 60)
                result.AddError("Framerate must be between 25 and 60.");
        }
    }
});
// Width and height set both the base and the output size of the video context, and they are also
// the target the capture source is stretched to.
root.Options.Add(new Option<int>("-width") { Description = "Set video width in pixels", DefaultValueFactory = _ => 1920 });
root.Options.Add(new Option<int>("-height") { Description = "Set video height in pixels", DefaultValueFactory = _ => 1080 });
root.Options.Add(new Option<int>("-abitrate") { Description = "Set audio bitrate in Kbps", DefaultValueFactory = _ => 160 });
// Kept as a string so CreateCaptureSource can accept either an index ("1") or a device name,
// telling them apart with int.TryParse.
root.Options.Add(new Option<string>("-display") { Description = "Display name (e.g. DISPLAY1) or index to capture (0 = primary)", DefaultValueFactory = _ => "0" });
root.Options.Add(new Option<string>("-window") { Description = "Window title to capture" });
root.Options.Add(new Option<string>("-executable") { Description = "Executable name to find and capture window for (e.g. RocketLeague.exe)" });
root.Options.Add(new Option<bool>("-gamecapture")
{
    Description = "Try game capture (GPU hook) for -window/-executable; falls back to window capture if the hook is not ready after 10 seconds",
    DefaultValueFactory = _ => false
});
root.Options.Add(new Option<bool>("-preview")
{
    Description = "Create a compositor-visible off-screen window containing the final OBS canvas for the parent application to capture",
    DefaultValueFactory = _ => false
});
root.Options.Add(new Option<int>("-previewwidth")
{
    Description = "Off-screen preview width in pixels (maximum 1280)",
    DefaultValueFactory = _ => 480,
    Validators =
    {
        result =>
        {
            // The bounds are inclusive, so 64 and 1280 are both accepted; the value sizes both the
            // preview window and its canvas display.
            var value = result.GetValueOrDefault<int>();
            if (value is < 64 or > 1280)
                result.AddError("Preview width must be between 64 and 1280 pixels.");
        }
    }
});
root.Options.Add(new Option<int>("-previewheight")
{
    Description = "Off-screen preview height in pixels (maximum 720)",
    DefaultValueFactory = _ => 270,
    Validators =
    {
        result =>
        {
            // Same inclusive check for height: 64 through 720 pass, and 721 is rejected.
            var value = result.GetValueOrDefault<int>();
            if (value is < 64 or > 720)
                result.AddError("Preview height must be between 64 and 720 pixels.");
        }
    }
});
root.Options.Add(new Option<bool>("-debug") { Description = "Enable debug output", DefaultValueFactory = _ => false });
root.Options.Add(new Option<bool>("-downmix") { Description = "Downmix microphone audio to stereo (for XLR microphones)", DefaultValueFactory = _ => false });
// Only printed and used to trigger a stderr note when -downmix is set; it does not change any OBS
// setting.
root.Options.Add(new Option<int>("-micchannel") { Description = "(Deprecated / no-op) OBS capture can't select a single input channel; -downmix sums all channels to mono", DefaultValueFactory = _ => 0 });
root.Options.Add(new Option<bool>("-fragmented") { Description = "Enabled fragmented mp4 output that can survive the application crashing", DefaultValueFactory = _ => false });
root.Options.Add(new Option<float>("-micgain")
{
    Description = "Microphone gain (default: 1.0)",
    DefaultValueFactory = _ => 1.0f,
    Validators =
    {
        result =>
        {
            // Inclusive 0.0 to 1.0 range; the value goes straight to SetInputVolume for the
            // microphone source.
            var value = result.GetValueOrDefault<float>();
            if (value is < 0f or > 1f)
                result.AddError("Microphone gain must be between 0.0 and 1.0.");
        }
    }
});
root.Options.Add(new Option<string>("-webcam") { Description = "Webcam device name to capture" });
// These names must match the cases in WebcamPosition, because any value outside that switch is
// drawn at bottom_left.
string[] allowedWebcamLocations = ["bottom_left", "center_left", "top_left", "center_top", "center_bottom", "top_right", "center_right", "bottom_right"];
root.Options.Add(new Option<string>("-webcamlocation")
{
    Description = "Webcam overlay position (bottom_left, center_left, top_left, center_top, center_bottom, top_right, center_right, bottom_right)",
    Validators =
    {
        result =>
        {
            var value = result.GetValueOrDefault<string>();
            // An omitted option gives null and skips the check. The match ignores case, and
            // WebcamPosition lowercases the value, so "Top_Left" passes here and lands at
            // top_left.
            if (value is not null && !allowedWebcamLocations.Contains(value, StringComparer.OrdinalIgnoreCase))
                result.AddError($"Invalid webcam location '{value}'. Allowed values: {string.Join(", ", allowedWebcamLocations)}");
        }
    }
});
root.Options.Add(new Option<float>("-systemaudiogain")
{
    Description = "System audio gain (default: 1.0)",
    DefaultValueFactory = _ => 1.0f,
    Validators =
    {
        result =>
        {
            // Same inclusive 0.0 to 1.0 range as the mic gain; it is applied to whichever channel
            // 1 source gets created.
            var value = result.GetValueOrDefault<float>();
            if (value is < 0f or > 1f)
                result.AddError("System audio gain must be between 0.0 and 1.0.");
        }
    }
});

// The int returned by this action becomes the process exit code through Invoke below.
root.SetAction(parseResult =>
{
    var settings = new RecordingSettings(
        Output: parseResult.GetValue<string>("-output"),
        NoAudio: parseResult.GetValue<bool>("-noaudio"),
        NoSystemAudio: parseResult.GetValue<bool>("-nosystemaudio"),
        NoMic: parseResult.GetValue<bool>("-nomic"),
        Mic: parseResult.GetValue<string>("-mic"),
        Bitrate: parseResult.GetValue<int>("-bitrate"),
        Framerate: parseResult.GetValue<int>("-framerate"),
        Width: parseResult.GetValue<int>("-width"),
        Height: parseResult.GetValue<int>("-height"),
        ABitrate: parseResult.GetValue<int>("-abitrate"),
        Display: parseResult.GetValue<string>("-display") ?? "0",
        Debug: parseResult.GetValue<bool>("-debug"),
        Downmix: parseResult.GetValue<bool>("-downmix"),
        MicChannel: parseResult.GetValue<int>("-micchannel"),
        Fragmented: parseResult.GetValue<bool>("-fragmented"),
        MicGain: parseResult.GetValue<float>("-micgain"),
        SystemAudioGain: parseResult.GetValue<float>("-systemaudiogain"),
        AppAudio: parseResult.GetValue<bool>("-appaudio"),
        WindowTitle: parseResult.GetValue<string>("-window"),
        Executable: parseResult.GetValue<string>("-executable"),
        WebcamLocation: parseResult.GetValue<string>("-webcamlocation"),
        Webcam: parseResult.GetValue<string>("-webcam"),
        GameCapture: parseResult.GetValue<bool>("-gamecapture"),
        Preview: parseResult.GetValue<bool>("-preview"),
        PreviewWidth: parseResult.GetValue<int>("-previewwidth"),
        PreviewHeight: parseResult.GetValue<int>("-previewheight"),
        Home: parseResult.GetValue<string>("-home") ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "fenrinix"),
        ObsVersion: parseResult.GetValue<string>("-obsversion"));

    // The summary goes to stdout before any OBS work starts, so it appears even when connecting
    // fails.
    Console.WriteLine("Welmera Screen Recorder");
    Console.WriteLine("Copyright (C) 2025 Welmera\n");
    Console.WriteLine("Video capture settings:");
    Console.WriteLine($" Output: {settings.Output ?? "My Videos folder"}");
    Console.WriteLine($" Resolution: {settings.Width}x{settings.Height}");
    Console.WriteLine($" Framerate: {settings.Framerate} fps");
    Console.WriteLine($" Bitrate: {settings.Bitrate} Kbps");
    Console.WriteLine($" Display: {settings.Display}");
    Console.WriteLine($" Fragmented MP4: {(settings.Fragmented ? "enabled" : "disabled")}");
    if (settings.Preview)
        Console.WriteLine($" Off-screen preview: {settings.PreviewWidth}x{settings.PreviewHeight}");
    if (!string.IsNullOrEmpty(settings.ObsVersion))
        Console.WriteLine($" OBS version override: {settings.ObsVersion}");
    if (!string.IsNullOrEmpty(settings.WindowTitle))
        Console.WriteLine($" Window Title: {settings.WindowTitle}");
    if (!string.IsNullOrEmpty(settings.Executable))
        Console.WriteLine($" Executable: {settings.Executable}");
    if (!string.IsNullOrEmpty(settings.Webcam))
    {
        Console.WriteLine($" Webcam: {settings.Webcam}");
        // This printed default matches the bottom_left fallback in AddWebcamOverlay and
        // WebcamPosition.
        Console.WriteLine($" Webcam Location: {settings.WebcamLocation ?? "bottom_left"}");
    }
    Console.WriteLine("Audio capture settings:");
    Console.WriteLine($" Audio: {(settings.NoAudio ? "disabled" : "enabled")}");
    Console.WriteLine($" System Audio: {(settings.NoSystemAudio ? "disabled" : "enabled")}");
    if (settings.AppAudio)
        Console.WriteLine(" App audio only: enabled (channel 1 captures only the target app's audio)");
    Console.WriteLine($" Microphone: {(settings.NoMic ? "disabled" : "enabled")}");
    Console.WriteLine($" Audio Bitrate: {settings.ABitrate} Kbps");
    Console.WriteLine($" Downmix Microphone: {(settings.Downmix ? "enabled" : "disabled")}");
    if (settings.Downmix)
    {
        // Printed only for information; StartRecording emits a separate note when this value is
        // nonzero.
        Console.WriteLine($" Microphone Channel: {settings.MicChannel}");
    }
    Console.WriteLine($" Microphone Gain: {settings.MicGain}");
    Console.WriteLine($" System Audio Gain: {settings.SystemAudioGain}");
    if (!string.IsNullOrEmpty(settings.Mic))
        Console.WriteLine($" Microphone device: {settings.Mic}");

    // The result of StartRecording is 0 on success or an ExitCode value passed back through Fail.
    return StartRecording(settings);
});

// When parsing or a validator fails, System.CommandLine reports the errors and returns a nonzero
// code without running the action.
return root.Parse(args).Invoke();

// ---------------------------------------------------------------- recording

static int StartRecording(RecordingSettings s)
{
    // The home folder holds the runtime in obs-studio-node and the logs and config in obs-data.
    string home = s.Home;
    string obsRuntime = Path.Combine(home, "obs-studio-node");
    string obsData = Path.Combine(home, "obs-data");
    // The client is disposed when the method returns, which happens after the finally block has
    // already used it to destroy the preview display.
    using var obs = new ObsClient();
    // Declared outside the try block so the finally block can tear down a preview left behind by a
    // path that failed partway.
    OffscreenPreviewWindow? previewWindow = null;
    string? previewDisplayKey = null;

    try
    {
        // Run before connecting, so a wrong extension fails with InvalidArguments without ever
        // starting the runtime.
        string outputPath = PrepareRecordingPath(s);
        // The folder and the base name are passed separately to ConfigureRecording with the "mp4"
        // format; for example, C:\clips\a.mp4 becomes folder C:\clips and name a.
        string outputFolder = Path.GetDirectoryName(outputPath)!;
        string outputFilename = Path.GetFileNameWithoutExtension(outputPath);

        Console.WriteLine("\nConnecting to OBS runtime at " + obsRuntime + "...");
        obs.Connect(obsRuntime, obsData, s.ObsVersion);

        Console.WriteLine("Initializing OBS...");
        // Only ObsIpcException is mapped to ObsInitFailed here; any other exception falls through
        // to the generic Error exit code.
        try { obs.InitializeObs("en-US"); }
        catch (ObsIpcException ex) { throw new RecorderException(ExitCode.ObsInitFailed, "OBS failed to initialize (graphics/video). " + ex.Message, ex); }

        // Runs after initialization and keeps the 10 newest text logs; this call never throws.
        RotateLogs(obsData, keep: 10, debug: s.Debug);

        // Create video context and audio
        ulong canvasUid = obs.CreateVideoContext(s.Width, s.Height, s.Width, s.Height, s.Framerate, 1);

        // Audio is configured at 48000 Hz with 2 channels, and only when audio is enabled; with
        // -noaudio no audio sources are created either.
        if (!s.NoAudio)
        {
            obs.ConfigureAudio(48000, 2);
        }

        // Create scene and capture source (video)
        ulong sceneUid = obs.CreateScene("main-scene");
        CaptureResult capture;
        // The caller maps ArgumentException from building the capture source (for example, a
        // target window that was not found) to CaptureTargetNotFound.
        try { capture = CreateCaptureSource(obs, s); }
        catch (ArgumentException ex) { throw new RecorderException(ExitCode.CaptureTargetNotFound, ex.Message, ex); }
        ulong sourceUid = capture.Uid;
        ulong sceneItemUid = obs.AddSourceToScene(sceneUid, sourceUid);
        // Output channel 0 carries the scene, so everything added to the scene, including the
        // webcam, is part of the video.
        obs.SetOutputSource(0, sceneUid);
        // Window/display captures report native pixel dimensions. Stretch to the chosen
        // output (default 1920×1080) so the encoder encodes at that resolution.
        if (capture.Width.HasValue)
            obs.FitSceneItemToCanvas(sceneItemUid, s.Width, s.Height, 2);

        // Game capture can take several seconds to hook; wait up to 10 s, then fall back
        // to plain window capture so recording still works.
        if (s.GameCapture && capture.WindowToken is not null &&
            !WaitForGameCapture(obs, sourceUid, s.Debug))
        {
            // Reached only with -gamecapture on a window target when the game source still reports
            // a 0x0 size after the wait.
            Console.Error.WriteLine("Warning: Game Capture did not acquire the target within 10 seconds; falling back to Window Capture.");
            // The fallback reuses the same window token and priority. It is added and fitted
            // before the game source is released, so the scene already holds a replacement when
            // the hook source goes away.
            ulong winUid = CreateWindowCaptureSource(obs, capture.WindowToken, capture.WindowPriority, "capture-source-window-fallback");
            ulong winItem = obs.AddSourceToScene(sceneUid, winUid);
            obs.FitSceneItemToCanvas(winItem, s.Width, s.Height, 2);
            obs.ReleaseSource(sourceUid);
            sourceUid = winUid;
            sceneItemUid = winItem;
            // Only the Uid changes; WindowToken and WindowPriority stay, so app audio below still
            // targets the same window.
            capture = capture with { Uid = winUid };
        }

        // Webcam overlay (optional): add it after the capture source so it is drawn
        // on top, and size/position it by its native 1280x720.
        ulong? webcamUid = AddWebcamOverlay(obs, sceneUid, s);

        // Optional compositor-visible off-screen preview of the OBS canvas.
        if (s.Preview)
            TryCreatePreview(obs, obsRuntime, canvasUid, s, out previewWindow, out previewDisplayKey);
        // Create audio sources
        ulong? systemAudioUid = null;
        // Both audio IDs stay null when their capture is disabled, and cleanup uses HasValue to
        // skip them.
        ulong? micUid = null;

        if (!s.NoAudio)
        {
            // ---- Channel 1: system audio OR per-process application audio ----
            if (!s.NoSystemAudio)
            {
                // App audio needs the token of a captured window, so a display capture with
                // -appaudio drops back to the whole-system mix after the warning below.
                bool useAppAudio = s.AppAudio && capture.WindowToken is not null;
                if (s.AppAudio && capture.WindowToken is null)
                    Console.Error.WriteLine("Warning: -appaudio requires -window or -executable; falling back to full system audio capture.");

                if (useAppAudio)
                {
                    // Per-process loopback (WASAPI process output capture): only the target
                    // app's mixed output, not Discord or anything else on the PC.
                    var appAudioSettings = new JsonObject
                    {
                        ["window"] = capture.WindowToken,
                        ["priority"] = capture.WindowPriority
                    };
                    // The per-process source is pointed at the same window token and priority as
                    // the video capture, so it follows the same process.
                    systemAudioUid = obs.CreateSource("wasapi_process_output_capture", "app-audio", appAudioSettings);
                    if (s.Debug)
                        Console.WriteLine($" App audio target: {capture.WindowToken} (priority {capture.WindowPriority})");
                }
                else
                {
                    // Whole system audio mix.
                    var systemAudioSettings = new JsonObject { ["device_id"] = "default" };
                    // The literal "default" device ID asks for the default output device.
                    systemAudioUid = obs.CreateSource("wasapi_output_capture", "system-audio", systemAudioSettings);
                }
                // Gain has already been validated to the 0.0 to 1.0 range by the option.
                obs.SetInputVolume(systemAudioUid.Value, s.SystemAudioGain);
                // Channel 1 carries either app audio or system audio, never both, because only one
                // source is created.
                obs.SetOutputSource(1, systemAudioUid.Value);
            }

            // ---- Channel 2: microphone ----
            if (!s.NoMic)
            {
                // A null result from the resolver falls back to the "default" capture device, so
                // an unknown -mic name does not stop the recording.
                string micDeviceId = AudioDevices.ResolveCaptureDeviceId(s.Mic, s.Debug) ?? "default";
                var micSettings = new JsonObject { ["device_id"] = micDeviceId };

                micUid = obs.CreateSource("wasapi_input_capture", "microphone", micSettings);
                obs.SetInputVolume(micUid.Value, s.MicGain);
                
                // Apply downmix flag if enabled
                if (s.Downmix)
                {
                    obs.SetSourceFlags(micUid.Value, 2); // FORCE_MONO
                    // FORCE_MONO sums all of the device's channels into one; a single
                    // input channel cannot be selected, so -micchannel has no effect.
                    if (s.MicChannel != 0)
                    {
                        Console.Error.WriteLine("Note: -micchannel is not supported with OBS capture; -downmix sums all channels to mono.");
                    }
                }

                // The microphone takes channel 2, separate from the channel 1 system or app audio.
                obs.SetOutputSource(2, micUid.Value);
            }
        }

        // Create and configure the video encoder
        ulong encoderUid = CreateVideoEncoder(obs, s);

        // Configure the audio encoder on track1 for channel 1
        obs.ConfigureAudioTrack(s.ABitrate, "track1", mixerIndex: 1);
        // Bit 0 set means the recording writes one audio stream, the track1 encoder configured
        // just above.
        uint recordingTracks = 0x1; // mix=0 → track1 encoder stream

        // Create recording
        ulong recordingUid = obs.CreateRecording();
        // The recording ties together the output folder, the base name, the mp4 format, the video
        // encoder, the canvas from CreateVideoContext and the audio track mask.
        obs.ConfigureRecording(recordingUid, outputFolder, outputFilename,
            "mp4", encoderUid, canvasUid, recordingTracks);
        if (s.Fragmented)
            obs.SetMuxerSettings(recordingUid, "movflags=frag_keyframe+empty_moov+delay_moov");
        obs.StartRecording(recordingUid);

        // Wait until OBS reports that the recording has started.
        WaitForRecordingSignal(obs, recordingUid, "start", s.Debug);

        Console.WriteLine("Recording started... Press Enter or Ctrl+C to stop.");

        // A false result means OBS reported stop or deactivate by itself, so StopRecording is
        // skipped and only teardown remains.
        bool signaledStop = WaitForStopRequest(obs, recordingUid, s.Debug);

        Console.WriteLine("Stopping...");

        if (signaledStop)
        {
            try
            {
                obs.StopRecording(recordingUid);
                // Stopping gets 60 seconds because the encoder and muxer must flush before the
                // stop signal arrives; running out of time gives StopTimeout.
                WaitForRecordingSignal(obs, recordingUid, "stop", s.Debug, timeoutMs: 60000);
            }
            catch (RecorderException) { throw; }
            catch (Exception e)
            {
                throw new RecorderException(ExitCode.EngineCrashed,
                    "Lost connection to the recording engine while stopping. " + e.Message, e);
            }
        }

        Console.WriteLine("Recording complete: " + outputPath);

        // Cleanup — wrapped per step because the recorded file is already finalized on
        // disk by now, and a failing teardown must not be reported as a failed recording.
        // Preview is torn down before destroying the video context.
        if (previewDisplayKey != null)
        {
            // The key is cleared so the finally block does not try to destroy the same display a
            // second time.
            TryCleanup("DestroyDisplay(preview)", () => obs.DestroyDisplay(previewDisplayKey), s.Debug);
            previewDisplayKey = null;
        }
        previewWindow?.Dispose();
        previewWindow = null;
        // Teardown runs in reverse order of construction: preview display and window first, then
        // the recording, then the audio, webcam and capture sources, the scene, and finally the
        // video context.
        TryCleanup("DestroyRecording", () => obs.DestroyRecording(recordingUid), s.Debug);
        if (systemAudioUid.HasValue)
            TryCleanup("ReleaseSource(system-audio)", () => obs.ReleaseSource(systemAudioUid.Value), s.Debug);
        if (micUid.HasValue)
            TryCleanup("ReleaseSource(mic)", () => obs.ReleaseSource(micUid.Value), s.Debug);
        if (webcamUid.HasValue)
            TryCleanup("ReleaseSource(webcam)", () => obs.ReleaseSource(webcamUid.Value), s.Debug);
        TryCleanup("ReleaseSource(capture)", () => obs.ReleaseSource(sourceUid), s.Debug);
        TryCleanup("ReleaseScene", () => obs.ReleaseScene(sceneUid), s.Debug);
        // The video context goes last because the recording and the preview display were both
        // bound to its canvas.
        TryCleanup("RemoveVideoContext", () => obs.RemoveVideoContext(canvasUid), s.Debug);

        return 0;
    }
    catch (RecorderException re)
    {
        // RecorderException brings its own exit code; Fail prints it and returns it as the process
        // exit code.
        return Fail(re.Code, re.Message, re.InnerException, s.Debug);
    }
    catch (Exception e)
    {
        // Any exception that no step mapped to a code ends as ExitCode.Error, with the stack trace
        // printed only in debug mode.
        return Fail(ExitCode.Error, e.Message, e, s.Debug);
    }
    finally
    {
        // Covers the paths that bailed out mid-way (init/capture errors), so the preview
        // host and its display don't hang around. On the success path
        // these are already null and this is a no-op.
        if (previewDisplayKey != null && obs.IsServerAlive)
            TryCleanup("DestroyDisplay(preview)", () => obs.DestroyDisplay(previewDisplayKey), s.Debug);
        previewWindow?.Dispose();
    }
}

// The preview is optional, so every failure is caught here: it is reported as one
// RECORDER_PREVIEW_ERROR line on stderr, both out values stay null, and recording carries on
// without a preview.
static void TryCreatePreview(
    ObsClient obs,
    string obsRuntime,
    ulong canvasUid,
    RecordingSettings settings,
    out OffscreenPreviewWindow? previewWindow,
    out string? displayKey)
{
    previewWindow = null;
    displayKey = null;
    OffscreenPreviewWindow? createdWindow = null;
    // The process ID keeps the display key unique when more than one recorder talks to the runtime
    // at the same time.
    string candidateDisplayKey = $"recorder-preview-{Environment.ProcessId}";
    bool displayCreated = false;

    try
    {
        // Missing resource files make this throw a RecorderException, which the catch below turns
        // into a preview error instead of a failed recording.
        EnsurePreviewResources(obsRuntime);
        createdWindow = new OffscreenPreviewWindow(settings.PreviewWidth,
            settings.PreviewHeight);
        // The native window handle travels over IPC as an unsigned 64-bit number.
        ulong hwnd = (ulong)createdWindow.Handle.ToInt64();
        // The flag is set before the create call, so a throw from inside CreateCanvasDisplay still
        // leads to a DestroyDisplay attempt in the catch.
        displayCreated = true;
        obs.CreateCanvasDisplay(hwnd, candidateDisplayKey, canvasUid,
            settings.PreviewWidth, settings.PreviewHeight);
        // A single machine-readable line lets the parent application find the preview window; the
        // flush makes it visible at once even when stdout is redirected and buffered.
        Console.WriteLine(
            $"RECORDER_PREVIEW hwnd={hwnd} pid={Environment.ProcessId} " +
            $"title={createdWindow.Title} width={createdWindow.Width} " +
            $"height={createdWindow.Height}");
        Console.Out.Flush();
        // The out values are assigned only after every step has succeeded, so the caller never
        // sees a half-built preview.
        previewWindow = createdWindow;
        displayKey = candidateDisplayKey;
    }
    catch (Exception ex)
    {
        if (displayCreated && obs.IsServerAlive)
            TryCleanup("DestroyDisplay(failed preview)",
                () => obs.DestroyDisplay(candidateDisplayKey), settings.Debug);
        createdWindow?.Dispose();
        // Line breaks are replaced with spaces so the error stays on one line for parsers that
        // read stderr line by line.
        string message = ex.Message.Replace('\r', ' ').Replace('\n', ' ');
        Console.Error.WriteLine("RECORDER_PREVIEW_ERROR: " + message);
        if (settings.Debug)
            Console.Error.WriteLine(ex);
    }
}

static void EnsurePreviewResources(string obsRuntime)
{
    string resources = Path.Combine(obsRuntime, "resources");
    string[] requiredResources =
    [
        "roboto.png",
        "overflow-day-mode.png",
        "overflow-night-mode.png"
    ];
    // When all three files already exist, nothing is written.
    if (requiredResources.All(name =>
        File.Exists(Path.Combine(resources, name))))
        return;

    // Small placeholder image written for each missing resource.
    const string onePixelPng =
        "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAYAAABytg0kAAAAAXNSR0IArs4c6QAA" +
        "AARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAAQSURBVBhXY2Bg" +
        "YPgPxRAGAB30A/2rKFYXAAAAAElFTkSuQmCC";

    try
    {
        Directory.CreateDirectory(resources);
        foreach (string name in requiredResources)
        {
            string target = Path.Combine(resources, name);
            if (File.Exists(target))
                continue;

            // Each write goes to a temporary name made unique by process ID and GUID, then is
            // moved into place, so concurrent recorders never see a half-written file.
            string temp = target + $".tmp-{Environment.ProcessId}-{Guid.NewGuid():N}";
            try
            {
                File.WriteAllBytes(temp, Convert.FromBase64String(onePixelPng));
                // When the move fails because another process created the target first, that file
                // is kept and the error is ignored.
                try { File.Move(temp, target); }
                catch (IOException) when (File.Exists(target)) { }
            }
            finally
            {
                // After a successful move the temporary file no longer exists, and File.Delete on
                // a missing path does not throw; this cleanup only matters when the move failed.
                try { File.Delete(temp); } catch { }
            }
        }
    }
    catch (Exception ex)
    {
        // Any failure to create the folder or write a file is reported as RuntimeNotFound, naming
        // the resources folder.
        throw new RecorderException(ExitCode.RuntimeNotFound,
            $"OBS preview resources are missing and could not be created under {resources}.", ex);
    }
}

/// <summary>Print an error to stderr and return its exit code.</summary>
static int Fail(ExitCode code, string message, Exception? ex, bool debug)
{
    // Printed as one line, for example "RECORDER_ERROR code=N category=Name: message", so a parent
    // process can read both the number and the enum name.
    Console.Error.WriteLine($"RECORDER_ERROR code={(int)code} category={code}: {message}");
    if (debug && ex is not null)
        Console.Error.WriteLine(ex);
    return (int)code;
}

/// <summary>
/// Keep only the newest <paramref name="keep"/> txt logs in node-obs/logs and delete the rest.
/// </summary>
static void RotateLogs(string obsData, int keep, bool debug)
{
    try
    {
        string logsDir = Path.Combine(obsData, "node-obs", "logs");
        if (!Directory.Exists(logsDir))
            return;

        // Files are sorted newest first and the first keep entries are skipped; with 13 logs and
        // keep 10, the 3 oldest are selected for deletion.
        var logs = new DirectoryInfo(logsDir)
            .GetFiles("*.txt")
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Skip(keep)
            .ToList();

        foreach (var stale in logs)
        {
            try { stale.Delete(); } catch { /* best-effort: file may be locked by the running OBS */ }
        }

        // The count includes files whose deletion failed, because logs lists every selected file
        // and not only the ones removed.
        if (debug && logs.Count > 0)
            Console.WriteLine($" Rotated {logs.Count} old log file(s)");
    }
    catch
    {
        // best-effort: never fail recording because log housekeeping hit a permissions/IO snag
    }
}

/// <summary>Run a post-recording cleanup step, swallowing any error so a finished
/// recording is never reported as failed because teardown hit a snag.</summary>
static void TryCleanup(string step, Action action, bool debug)
{
    try
    {
        // Errors are silent unless debug is on, so the cleanup steps in StartRecording can run one
        // after another even when an earlier one fails.
        action();
    }
    catch (Exception ex)
    {
        if (debug)
            Console.Error.WriteLine($" [cleanup] {step} skipped: {ex.Message}");
    }
}

// Returns null without touching the scene when no -webcam was given or the name did not resolve to
// a device. Because the webcam is added after the capture source, it is drawn on top; it is scaled
// to a quarter of the output width.
static ulong? AddWebcamOverlay(ObsClient obs, ulong sceneUid, RecordingSettings s)
{
    if (string.IsNullOrEmpty(s.Webcam))
        return null;

    string? webcamDeviceId = WebcamDevices.ResolveWebcamId(s.Webcam, s.Debug);
    if (webcamDeviceId is null)
        return null;

    const int webcamWidth = 1280;
    const int webcamHeight = 720;
    var webcamSettings = new JsonObject
    {
        ["video_device_id"] = webcamDeviceId,
        ["res_type"] = 1, // ResCustom — force the requested 1280x720 instead of the driver default
        ["resolution"] = $"{webcamWidth}x{webcamHeight}"
    };

    // The device is asked for 1280x720, and the scaling math below assumes that native size.
    ulong uid = obs.CreateSource("dshow_input", "webcam", webcamSettings);
    ulong sceneItemUid = obs.AddSourceToScene(sceneUid, uid);

    // At 1920x1080 output: targetWidth is 480, scale is 0.375 and scaledHeight is 270, so
    // bottom_left places the overlay at (0, 810).
    float targetWidth = s.Width / 4f;
    float scale = targetWidth / webcamWidth;
    float scaledHeight = webcamHeight * scale;
    var (posX, posY) = WebcamPosition(s.WebcamLocation ?? "bottom_left", s.Width, s.Height, targetWidth, scaledHeight);
    obs.PlaceSceneItem(sceneItemUid, scale, posX, posY);

    return uid;
}

// Returns the top-left corner of the overlay. At 1920x1080 with a 480x270 overlay: rightX is 1440,
// bottomY is 810, centerX is 720 and centerY is 405. Any unknown name falls to bottom_left.
static (float X, float Y) WebcamPosition(string location, int width, int height, float targetWidth, float scaledHeight)
{
    float rightX = width - targetWidth;
    float bottomY = height - scaledHeight;
    float centerX = (width - targetWidth) / 2f;
    float centerY = (height - scaledHeight) / 2f;
    return location.ToLowerInvariant() switch
    {
        "top_left" => (0.0f, 0.0f),
        "top_right" => (rightX, 0.0f),
        "bottom_right" => (rightX, bottomY),
        "center_top" => (centerX, 0.0f),
        "center_bottom" => (centerX, bottomY),
        "center_left" => (0.0f, centerY),
        "center_right" => (rightX, centerY),
        _ => (0.0f, bottomY), // bottom_left
    };
}

/// <summary>
/// Game Capture hooks the target's graphics layer; until that succeeds the source
/// reports 0x0. Returns true once the hook is up, false on timeout (caller falls back).
/// </summary>
static bool WaitForGameCapture(ObsClient obs, ulong sourceUid, bool debug)
{
    // The input size is polled about once a second; the last check happens at or just after the
    // 10-second deadline, so the wait is roughly 11 polls at most.
    var deadline = DateTime.UtcNow.AddMilliseconds(10000);
    while (true)
    {
        uint w = obs.GetInputWidth(sourceUid);
        uint h = obs.GetInputHeight(sourceUid);
        if (w > 0 && h > 0)
        {
            if (debug)
                Console.WriteLine($" Game Capture ready: {w}x{h}");
            return true;
        }

        if (DateTime.UtcNow >= deadline)
            return false;

        System.Threading.Thread.Sleep(1000);
    }
}

// Shared by the normal window path and the game-capture fallback, so both capture the same way
// apart from the source name.
static ulong CreateWindowCaptureSource(ObsClient obs, string window, int priority, string sourceName)
{
    var settings = new JsonObject
    {
        ["window"] = window,
        ["method"] = 2, // Windows 10 (WGC)
        ["priority"] = priority,
        ["cursor"] = true,
        ["client_area"] = false // full window, title bar and borders included
    };
    return obs.CreateSource("window_capture", sourceName, settings);
}

static CaptureResult CreateCaptureSource(ObsClient obs, RecordingSettings s)
{
    // Executable takes precedence: when both -executable and -window are given, the title is
    // ignored.
    if (!string.IsNullOrEmpty(s.Executable) || !string.IsNullOrEmpty(s.WindowTitle))
    {
        bool byExe = !string.IsNullOrEmpty(s.Executable);
        // An executable lookup retries up to 15 times, 2 seconds apart, so a target that is still
        // launching has about 30 seconds to appear; a title lookup uses WindowFinder's own
        // defaults.
        WindowFinder.CapturedWindow win = byExe
            ? WindowFinder.FindByExecutable(s.Executable!, s.Debug, attempts: 15, retryDelayMs: 2000)
            : WindowFinder.FindByTitle(s.WindowTitle!, s.Debug);
        string token = win.ToObsToken();
        // Executable lookups pass priority 2 and title lookups pass 1; the same value is reused by
        // app audio and by the window-capture fallback.
        int priority = byExe ? 2 : 1;

        ulong uid;
        if (s.GameCapture)
        {
            var winSettings = new JsonObject
            {
                ["capture_mode"] = "window",
                ["window"] = token,
                ["priority"] = priority,
                ["capture_cursor"] = true,
                ["anti_cheat_hook"] = true
            };
            uid = obs.CreateSource("game_capture", "capture-source", winSettings);
        }
        else
        {
            uid = CreateWindowCaptureSource(obs, token, priority, "capture-source");
        }

        // Window dimensions are always returned here, so StartRecording always stretches a window
        // or game capture to the output size.
        return new CaptureResult(uid, win.Width, win.Height, token, priority);
    }

    // Display capture (default): list displays, resolve -display to index + monitor id.
    var displays = WindowFinder.EnumerateDisplays();

    WindowFinder.DisplayInfo? target;
    // A numeric value such as "1" is matched against the enumerated indexes, and any other text
    // such as "DISPLAY2" goes to ResolveDisplay.
    if (int.TryParse(s.Display, out int idx))
    {
        target = displays.FirstOrDefault(d => d.Index == idx);
        if (target is null)
            Console.Error.WriteLine($"Warning: display index {idx} not found; using primary.");
    }
    else
    {
        target = WindowFinder.ResolveDisplay(s.Display);
        if (target is null)
            Console.Error.WriteLine($"Warning: display '{s.Display}' not found; using primary.");
    }

    // An unmatched display falls back to the first enumerated entry, and to monitor index 0 if
    // enumeration returned nothing.
    target ??= displays.FirstOrDefault();
    int monitorIndex = target?.Index ?? 0;

    var displaySettings = new JsonObject
    {
        ["monitor"] = monitorIndex,
        ["method"] = 2 // Windows 10 WGC
    };
    // The monitor ID is added only when the display reported one; otherwise the capture relies on
    // the index alone.
    if (!string.IsNullOrEmpty(target?.MonitorId))
        displaySettings["monitor_id"] = target!.MonitorId;

    if (s.Debug)
    {
        Console.WriteLine(
            $" Display: {target?.DeviceName ?? s.Display} index={monitorIndex} " +
            $"id={target?.MonitorId} {target?.Width}x{target?.Height}");
    }

    ulong uidDisplay = obs.CreateSource("monitor_capture", "capture-source", displaySettings);
    // A missing target or a zero size gives null dimensions, which makes StartRecording skip
    // FitSceneItemToCanvas.
    return new CaptureResult(uidDisplay, target?.Width > 0 ? target.Width : null,
        target?.Height > 0 ? target.Height : null);
}

/// <summary>Waits for user input or Ctrl+C. Returns true if stop was requested.</summary>
static bool WaitForStopRequest(ObsClient obs, ulong recordingUid, bool debug)
{
    using var stop = new ManualResetEventSlim(false);

    // Released before the event, so Ctrl+C after the wait (during the stop wait) is no longer
    // cancelled and ends the program.
    using var cancelKey = System.Runtime.InteropServices.PosixSignalRegistration.Create(
        System.Runtime.InteropServices.PosixSignal.SIGINT, e =>
    {
        // Cancelling stops SIGINT from ending the process, so Ctrl+C only ends the wait and the
        // file is still finalized.
        e.Cancel = true;
        stop.Set();
    });

    // Being a background thread, it does not keep the process alive after return. If stdin is
    // redirected and already at its end, ReadLine returns at once and the recording stops right
    // after it starts.
    var inputThread = new System.Threading.Thread(() =>
    {
        Console.ReadLine();
        stop.Set();
    })
    { IsBackground = true };
    inputThread.Start();

    // Every 250 ms the loop checks that the engine process is alive and that no signal has
    // arrived, until Enter or Ctrl+C sets the event.
    while (!stop.Wait(250))
    {
        // Detect a dead engine (killed process, broken pipe) instead of looking like a hang.
        if (!obs.IsServerAlive)
            throw new RecorderException(
                ExitCode.EngineCrashed,
                "The recording engine (obs64) exited unexpectedly during recording.");

        RecordingSignal? sig;
        try { sig = obs.QueryRecording(recordingUid); }
        catch (Exception ex)
        {
            throw new RecorderException(ExitCode.EngineCrashed,
                "Lost connection to the recording engine during recording. " + ex.Message, ex);
        }
        if (sig is not null)
        {
            if (debug)
                Console.WriteLine($" [signal] {sig.Type} {sig.Signal} code={sig.Code} {sig.Error}");

            // A failed output must not be reported as a successful recording.
            if (sig.Code != 0)
                throw new RecorderException(
                    RecorderException.FromOutputSignal(sig.Code, sig.Error, isStart: false),
                    $"Recording {sig.Signal} failed (OBS code {sig.Code}): {sig.Error}");

            string signalName = sig.Signal ?? "";
            // OBS stopping by itself with code 0 counts as a normal end, so returning false tells
            // the caller not to send StopRecording.
            bool isStop = signalName is "stop" or "deactivate";
            if (isStop)
                return false; // already stopped
        }
    }

    return true;
}

/// <summary>Polls for a recording signal until reaching the expected signal or timeout.</summary>
static void WaitForRecordingSignal(ObsClient obs, ulong recordingUid, string expectedSignal,
    bool debug, int timeoutMs = 10000)
{
    var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
    while (DateTime.UtcNow < deadline)
    {
        // A null signal means nothing is pending, so the loop sleeps 100 ms; any other signal is
        // handled at once with no sleep.
        var sig = obs.QueryRecording(recordingUid);
        if (sig == null)
        {
            System.Threading.Thread.Sleep(100);
            continue;
        }

        if (debug)
            Console.WriteLine($" [signal] {sig.Type} {sig.Signal} code={sig.Code} {sig.Error}");

        bool isStart = expectedSignal == "start";

        // A nonzero code throws before the signal name is compared, so even a matching signal with
        // an error is treated as a failure.
        if (sig.Code != 0)
            throw new RecorderException(
                RecorderException.FromOutputSignal(sig.Code, sig.Error, isStart),
                $"Recording {sig.Signal} failed (OBS code {sig.Code}): {sig.Error}");

        if (sig.Signal == expectedSignal) return;

        // Fail fast if recording ended before expected signal (e.g. start → deactivate)
        string signalName = sig.Signal ?? "";
        // Other signals are skipped while waiting, except that stop or deactivate during a start
        // wait ends it at once as RecordingStartFailed.
        if (isStart && (signalName == "stop" || signalName == "deactivate"))
        {
            throw new RecorderException(ExitCode.RecordingStartFailed,
                $"Recording aborted before starting: {signalName}");
        }
    }

    // Running out of time gives SignalTimeout for the start wait and StopTimeout for any other
    // expected signal.
    throw new RecorderException(
        expectedSignal == "start" ? ExitCode.SignalTimeout : ExitCode.StopTimeout,
        $"Timed out waiting for recording '{expectedSignal}' signal after {timeoutMs}ms.");
}

/// <summary>Creates a video encoder, preferring GPU encoders when available.</summary>
static ulong CreateVideoEncoder(ObsClient obs, RecordingSettings s)
{
    var availableEncoders = obs.GetVideoEncoderTypes();
    string[] encoderPriority =
    [
        "obs_nvenc_h264_tex",    // NVIDIA NVENC (texture)
        "obs_nvenc_h264_cuda",   // NVIDIA NVENC (CUDA)
        "h264_texture_amf",      // AMD AMF
        "obs_qsv11_v2",          // Intel QSV v2
        "obs_qsv11",             // Intel QSV
        "obs_x264"               // CPU fallback
    ];

    // The first name in priority order that the runtime reports is chosen; x264 is used as a last
    // resort even when it is not listed, and a failure then surfaces as NoEncoder.
    string encoderType = encoderPriority.FirstOrDefault(availableEncoders.Contains) ?? "obs_x264";

    if (s.Debug)
        Console.WriteLine($" Video encoder: {encoderType} (available: {string.Join(", ", availableEncoders)})");
    else
        Console.WriteLine($" Video encoder: {encoderType}");

    // Every encoder gets constant bitrate at the -bitrate value in Kbps, for example 8000 by
    // default.
    var encoderSettings = new JsonObject
    {
        ["rate_control"] = "CBR",
        ["bitrate"] = s.Bitrate
    };

    // x264 accepts a speed preset
    if (encoderType == "obs_x264")
        encoderSettings["preset"] = "veryfast";

    try
    {
        return obs.CreateVideoEncoder(encoderType, "video-encoder", encoderSettings);
    }
    catch (ObsIpcException ex)
    {
        throw new RecorderException(ExitCode.NoEncoder,
            $"Failed to create video encoder '{encoderType}'. {ex.Message}", ex);
    }
}

/// <summary>Prepares the output path, ensures directory exists, and deletes existing file if any.</summary>
static string PrepareRecordingPath(RecordingSettings s)
{
    // Without -output the file goes to the user's Videos folder under a name stamped with the
    // local date and time.
    string outputPath = !string.IsNullOrEmpty(s.Output) ? s.Output : Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        $"fenrinix_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");

    // The comparison is case-sensitive, so "clip.MP4" is rejected with InvalidArguments.
    if (Path.GetExtension(outputPath) != ".mp4")
        throw new RecorderException(ExitCode.InvalidArguments, "Output file must have a .mp4 extension");

    string? folder = Path.GetDirectoryName(outputPath);
    // A bare file name has an empty folder, so no directory is created for it.
    if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
        Directory.CreateDirectory(folder);

    // An existing file at the path is deleted first, so each run overwrites its target instead of
    // failing.
    if (File.Exists(outputPath))
        File.Delete(outputPath);

    return outputPath;
}

/// <summary>Result of creating the main capture source (monitor / game / window capture).</summary>
record CaptureResult(
    ulong Uid,
    int? Width,
    int? Height,
    string? WindowToken = null,
    int WindowPriority = 0);
