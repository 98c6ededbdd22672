// Starts the game through the player, as a user does, with its own data folder, and collects what it prints.
using System;
using System.Diagnostics;
using System.IO;

namespace Torrinex.Tests
{
    sealed class Run
    {
        public int ExitCode;
        public string Screen = "", Log = "";
        public bool TimedOut;
    }

    static class Player
    {
        public static string Executable => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "torrinex.exe" : "torrinex");

        public static string NewDataFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "torrinex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Runs the player with the arguments, typing the input lines, until it exits or the time runs out.</summary>
        public static Run Start(string arguments, string input = "", string data = null, int seconds = 120)
        {
            var info = new ProcessStartInfo(Executable, arguments)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            data ??= NewDataFolder();
            info.Environment["TORRINEX_DATA"] = data;
            // The stand-ins' shared folders stay inside this run's data folder.
            info.Environment["TORRINEX_BACKEND_DIR"] = Path.Combine(data, "backend");
            info.Environment["TORRINEX_SERVICES_DIR"] = Path.Combine(data, "services");
            info.Environment["TORRINEX_POSTHOG_DIR"] = Path.Combine(data, "posthog");
            // The game's own backend stand-in listens in the game's process: each run gets its own port unless a test set one.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORRINEX_BACKEND_URL"))) info.Environment["TORRINEX_BACKEND_URL"] = "http://127.0.0.1:" + FreePort();
            using var process = Process.Start(info);
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            var run = new Run();
            if (!process.WaitForExit(seconds * 1000)) { run.TimedOut = true; process.Kill(true); process.WaitForExit(); }
            run.ExitCode = process.ExitCode;
            run.Screen = stdout.Result;
            run.Log = stderr.Result;
            return run;
        }
    }
}
