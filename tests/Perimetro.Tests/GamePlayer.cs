using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Perimetro.Core;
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

        /// <summary>Nine presses of = give 10x.</summary>
        internal static readonly string[] Speed10 = Enumerable.Repeat("press Equals", 9).ToArray();

        /// <summary>One command list from parts, each a command or a list of commands.</summary>
        internal static string[] Commands(params object[] parts)
            => parts.SelectMany(p => p as IEnumerable<string> ?? new[] { (string)p }).ToArray();

        /// <summary>Runs `write` with the game's SaveStore pointed at data/saves, so it writes saves as the game does.</summary>
        /// <summary>The player in this process on that data, so a test can read and set live objects between commands.</summary>
        internal static void InProcess(string data, Action<Player.ConsolePlayer> body)
        {
            var player = new Player.ConsolePlayer();
            SaveStore.RootOverride = Path.Combine(data, "saves");
            try { player.Start(new StringWriter(), new[] { "--data", data }); body(player); }
            finally { player.Stop(); SaveStore.RootOverride = null; }
        }

        internal static void WithSaves(string data, Action write)
        {
            SaveStore.RootOverride = Path.Combine(data, "saves");
            try { write(); }
            finally { SaveStore.RootOverride = null; }
        }

        /// <summary>Settings as the player keeps them (kind, key, value a line), in data/PlayerPrefs.txt.</summary>
        internal static void WritePrefs(string data, params string[] lines)
            => File.WriteAllText(Path.Combine(data, "PlayerPrefs.txt"), string.Join("\n", lines) + "\n");
    }
}
