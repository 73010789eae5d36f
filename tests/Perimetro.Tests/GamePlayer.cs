using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Some tests point the game's static save folder (SaveStore.RootOverride) and settings at their own data;
// run the classes one at a time so they never share it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Perimetro.Tests
{
    /// <summary>
    /// Runs the console player (stubs/Player) in its own process on typed commands, as a person would,
    /// and returns everything it printed. Each run keeps its settings and saves in the given data folder.
    /// </summary>
    internal static class GamePlayer
    {
        /// <summary>A new empty folder for --data.</summary>
        public static string NewData()
        {
            string dir = Path.Combine(Path.GetTempPath(), "perimetro-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Run(string data, params string[] commands) => Run(data, false, commands);

        public static string Run(string data, bool development, params string[] commands)
        {
            string player = Path.Combine(AppContext.BaseDirectory, "Player.dll");
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(player);
            info.ArgumentList.Add("--data");
            info.ArgumentList.Add(data);
            if (development) info.ArgumentList.Add("--development");
            using var process = Process.Start(info);
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            foreach (string command in commands) process.StandardInput.WriteLine(command);
            process.StandardInput.Close();
            if (!process.WaitForExit(240_000)) { process.Kill(true); throw new TimeoutException("the player did not end"); }
            return stdout.Result + stderr.Result;
        }

        /// <summary>The last `screen` printed in the output.</summary>
        public static string LastScreen(string output)
        {
            int at = output.LastIndexOf("--- screen:", StringComparison.Ordinal);
            return at < 0 ? "" : output.Substring(at);
        }

        /// <summary>The output's screens, in order.</summary>
        public static string[] Screens(string output)
            => output.Split("--- screen:").Skip(1).ToArray();
    }
}
