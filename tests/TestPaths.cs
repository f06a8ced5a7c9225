/*
 * Locates the repository and other projects' build folders from this test build's output folder,
 * and starts helper programs. Repo is four levels up, as in
 * <repo>/tests/bin/<configuration>/<framework>. BuildOf reuses the last two folder names, so it
 * finds a helper built with the same configuration and framework.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>Where the built programs lie, beside this test build (same configuration).</summary>
    static class TestPaths
    {
        static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory);
        public static readonly string Repo = Output.Parent.Parent.Parent.Parent.FullName;

        public static string BuildOf(string project) =>
            Path.Combine(Repo, project, "bin", Output.Parent.Name, Output.Name);

        public static Process StartDotnet(string dll, string workingDirectory, params string[] args)
        {
            // Standard output is redirected and drained by BeginOutputReadLine, so a talkative
            // helper does not stall on a full pipe.
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true };
            info.ArgumentList.Add(dll);
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            var process = Process.Start(info);
            process.BeginOutputReadLine();
            return process;
        }

        public static string NewTempDir()
        {
            // A GUID in the name gives each call a new folder, so runs do not share files.
            var dir = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
