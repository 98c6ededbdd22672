// The player: does the Unity player's part for the game. It runs the [RuntimeInitializeOnLoadMethod] hooks in
// Unity's order, runs frames until the game quits, reads typed commands from standard input (see README.md,
// "The input language") and prints what the screen shows. Its command line reaches the game unchanged.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace TorrinexPlayer
{
    static class Program
    {
        static int Main(string[] args)
        {
            Engine.Boot(Environment.GetCommandLineArgs());
            Application.version = typeof(Program).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.0.0";
            var game = Assembly.Load("Assembly-CSharp");
            var input = new Commands();
            input.Start();

            Engine.RunInitializers(game, RuntimeInitializeLoadType.SubsystemRegistration);
            Engine.RunInitializers(game, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            Engine.RunInitializers(game, RuntimeInitializeLoadType.BeforeSplashScreen);
            Engine.RunInitializers(game, RuntimeInitializeLoadType.BeforeSceneLoad);
            // The scene is empty: the game's own start-up code creates the world (see README.md).
            Engine.RunInitializers(game, RuntimeInitializeLoadType.AfterSceneLoad);

            var pace = Stopwatch.StartNew();
            double next = 0;
            while (!Engine.Exited)
            {
                input.BeforeFrame();
                Engine.Frame();
                input.AfterFrame();
                if (Engine.Exited) break;
                // Unthrottled in batch mode and while capturing; otherwise paced like a 60 Hz display or the target frame rate.
                if (Application.isBatchMode && Application.targetFrameRate <= 0 || Time.captureDeltaTime > 0) continue;
                double step = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
                next = Math.Max(next + step, pace.Elapsed.TotalSeconds - step);
                var wait = next - pace.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            Console.Out.Flush();
            Console.Error.Flush();
            Environment.Exit(Engine.ExitCode);
            return Engine.ExitCode;
        }
    }

    /// <summary>Reads one command a line from standard input and plays it into the running game.</summary>
    sealed class Commands
    {
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        int waitFrames;
        double waitUntil;
        string findText; int findTries; // "find": the row being looked for, and how many rows were passed
        readonly VirtualDevices devices = new VirtualDevices();

        public void Start()
        {
            devices.Add();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true, Name = "stdin" };
            reader.Start();
        }

        public void BeforeFrame()
        {
            devices.BeforeFrame();
            if (waitFrames > 0) { waitFrames--; return; }
            if (waitUntil > Time.realtimeSinceStartupAsDouble) return;
            if (findText != null && !devices.Busy && Find()) return;
            while (!devices.Busy && lines.TryTake(out var line))
                if (Run(line.Trim())) break;
        }

        public void AfterFrame() => devices.AfterFrame();

        /// <summary>One step of "find": true while it still moves the selection (the next commands wait).</summary>
        bool Find()
        {
            var screen = ScreenPrint.Capture().Split('\n');
            if (screen.Any(l => l.StartsWith("> " + findText, StringComparison.Ordinal) || l.Contains("   > " + findText, StringComparison.Ordinal))) { findText = null; return false; }
            if (++findTries > 80) { Console.Error.WriteLine("[player] find: no row '" + findText + "'"); findText = null; return false; }
            devices.Key("down", 1);
            waitFrames = 2;
            return true;
        }

        /// <summary>Runs one command; true when the command takes frames (the rest waits for them).</summary>
        bool Run(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return false;
            var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string verb = parts[0].ToLowerInvariant(), rest = parts.Length > 1 ? parts[1].Trim() : "";
            var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int Frames(int index, int fallback) => words.Length > index && int.TryParse(words[index], out var n) ? Math.Max(1, n) : fallback;
            try
            {
                switch (verb)
                {
                    case "wait": waitFrames = Frames(0, 1); return true;
                    case "sleep": waitUntil = Time.realtimeSinceStartupAsDouble + double.Parse(words[0], System.Globalization.CultureInfo.InvariantCulture); return true;
                    case "screen": Console.Out.Write(ScreenPrint.Capture()); Console.Out.Flush(); return false;
                    case "focus": Engine.FocusChanged(words.Length == 0 || words[0] != "off"); return true;
                    case "quit": Application.Quit(words.Length > 0 && int.TryParse(words[0], out var code) ? code : 0); return true;
                    case "key": devices.Key(words[0], Frames(1, 1)); return true;
                    case "hold": devices.Key(words[0], Frames(1, 10)); return true;
                    case "pad": devices.Pad(words[0], Frames(1, 1), words.Length > 2 && int.TryParse(words[2], out var pi) ? pi : 0); return true;
                    case "stick": devices.Stick(words[0], Parse(words[1]), Parse(words[2]), Frames(3, 10), words.Length > 4 && int.TryParse(words[4], out var si) ? si : 0); return true;
                    case "type": devices.Type(rest); return true;
                    case "find": findTries = 0; findText = rest; return true;
                    default: Console.Error.WriteLine("[player] unknown command: " + line); return false;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException)
            {
                Console.Error.WriteLine("[player] bad command '" + line + "': " + e.Message);
                return false;
            }
        }

        static float Parse(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
    }
}
