/*
 * Gives every test run its own data folder through XDG_DATA_HOME, set once in the static
 * constructor, then launches ARES.exe under bash via the stubs/ares script. Start builds the
 * command line and returns the running process with both output streams redirected, and Run reads
 * all standard output and then waits for exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ARES.Tests
{
    /// <summary>
    /// Points LocalApplicationData at a fresh folder for the whole run, and starts ARES.exe the
    /// way a user does, through stubs/ares.
    /// </summary>
    internal static class Support
    {
        public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "ares-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string ExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ARES.exe");

        /// <summary>
        /// Child processes started later inherit the variable set here.
        /// </summary>
        static Support()
        {
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }

        /// <summary>
        /// Calling this empty method still forces the static constructor to run first.
        /// </summary>
        public static void Init() { }

        private static string FindRepoRoot()
        {
            // Climbs from the build output folder until it finds one holding ARES.sln.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "ARES.sln"))) dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("ARES.sln not found");
        }

        public static Process Start(params string[] args)
        {
            Init();
            var psi = new ProcessStartInfo("bash")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.Arguments = "\"" + Path.Combine(RepoRoot, "stubs", "ares") + "\" \"" + ExePath + "\"";
            foreach (var a in args) psi.Arguments += " \"" + a + "\"";
            return Process.Start(psi)!;
        }

        public static string Run(params string[] args)
        {
            using var p = Start(args);
            // This reads until the stream closes, so the 60-second wait below starts only
            // afterwards.
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000), "ARES did not exit");
            return output;
        }
    }
}
