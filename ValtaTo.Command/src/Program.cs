/*
 * Command-line entry point that parses options and loads the edit configuration from a file or
 * inline JSON. It wires the video editor's frame events to the ffmpeg output and to a JSON
 * progress reporter, then runs the render. After the render it waits for ffmpeg to finish and
 * always clears the temporary folder. It returns 0 on success and 1 when both configuration
 * sources are given.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using ValtaTo.Command.Loaders;
using ValtaTo.Command.Parser;
using ValtaTo.Command.Platforms;
using ValtaTo.Core;
using ValtaTo.Core.Logger;

namespace ValtaTo.Command
{
    class Program
    {
        static int Main(string[] args)
        {
            var rootCommand = new RootCommand
            {
                new Option<string>("--config-path", description: "Path to video edit configuration file"),
                new Option<string>("--config-json", description: "Inline json with video edit configuration"),
                new Option<string>("--output-path", description: "Path to rendered video file") { IsRequired = true },
                new Option<string>("--ffmpeg-path", description: "Path to ffmpeg binaries and libraries"),
                new Option<string>(
                    "--log-level",
                    getDefaultValue: () => "error",
                    description: "Log level for logging subsystem")
            };
            rootCommand.Description = "Welmera Renderer CLI video editor";

            // CommandHandler binds the lambda parameters to the options by name (configJson to
            // --config-json), not by position.
            rootCommand.Handler = CommandHandler.Create<string, string, string, string, string>(
                    (configJson, configPath, outputPath, ffmpegPath, logLevel) =>
                    {
                        // This check runs before logging is set up, so the message goes straight
                        // to stderr.
                        if (!string.IsNullOrEmpty(configJson) && !string.IsNullOrEmpty(configPath))
                        {
                            Console.Error.WriteLine("Both --config-json and --config-path flags were provided. Please, use one of them at the same time");
                            return 1;
                        }
                        
                        if (!string.IsNullOrEmpty(configPath))
                        {
                            // A config path is turned into JSON text here, so everything below
                            // handles a single JSON source.
                            configJson = File.ReadAllText(configPath);
                        }
                        
                        InitializeLogging(ParseLogLevel(logLevel));
                        Log.Info("Welmera Renderer CLI video editor started");
                        
                        // Init is called before the editor and parser are created.
                        VideoEditor.Init(ffmpegPath);

                        try
                        {
                            var systemLoader = new SystemResourcesLoader();
                            
                            using var context = new ConfigurationParser(ffmpegPath, systemLoader).Parse(configJson);
                            
                            // The codec named here replaces the default libx264 and is passed to
                            // ffmpeg as -c:v.
                            using var output = new FfmpegCliOutput(outputPath, ffmpegPath, context.Configuration.Video, context.Configuration.Audio, "h264_mf");
                            
                            using var videoEditor = new VideoEditor(context);
                            
                            // Total ticks are the duration divided by each frame interval in
                            // milliseconds; a Duration of 10000 with a 40 ms video interval gives
                            // 250 video ticks.
                            using var progressReporter = new ProgressReporter((int) (context.Configuration.Duration / videoEditor.VideoDeltaTime.TotalMilliseconds), (int) (context.Configuration.Duration / videoEditor.AudioDeltaTime.TotalMilliseconds));
                            
                            // The output is subscribed before the reporter, so each frame reaches
                            // ffmpeg before progress is counted.
                            videoEditor.OnVideoFrame += output.OnVideoFrame;
                            videoEditor.OnAudioFrame += output.OnAudioFrame;

                            videoEditor.OnVideoFrame += progressReporter.OnVideoFrame;
                            videoEditor.OnAudioFrame += progressReporter.OnAudioFrame;
                            
                            videoEditor.Start();
                            
                            // Will wait until ffmpeg finished rendering
                            context.Dispose();
                            // Disposing here blocks until both ffmpeg processes exit. The later
                            // disposal by the using declaration does nothing, because the running
                            // flags are already cleared.
                            output.Dispose();
                            
                            Log.Info("Video edit finished successfully");
                            return 0;
                        }
                        finally
                        {
                            // The using declarations are disposed when the try block ends, before
                            // this runs, so the temporary AAC file is deleted only after ffmpeg
                            // has released it.
                            TemporaryFolder.ClearTemporaryFiles();
                        }
                    }
                );

            // Blocks on the async invocation and returns the handler's code as the exit code.
            return rootCommand.InvokeAsync(args).Result;
        }
        
        private static Log.LogLevel ParseLogLevel(string level)
        {
            // Any unrecognized level, including null, falls back to Error.
            return level switch
            {
                "error" => Log.LogLevel.Error,
                "info" => Log.LogLevel.Info,
                "warning" => Log.LogLevel.Warn,
                "debug" => Log.LogLevel.Debug,
                _ => Log.LogLevel.Error
            };
        }
        
        private static void InitializeLogging(Log.LogLevel level)
        {
            Log.MinimumLevel = level;
        }
    }
}
