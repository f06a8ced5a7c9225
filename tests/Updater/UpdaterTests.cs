/*
 * Sets up one run of the built updater and checks what it leaves behind. UpdateRun builds
 * products/ with a copy of the updater and a product demo/ whose program is a shell script. It
 * packs newer releases into releases/<id>/<version>/ for an UpdateServer process and starts the
 * old demo. It then starts the updater and waits up to 90 s for it to exit. UpdaterTests shares
 * this single run through IClassFixture and only reads the resulting files, log and processes.
 * Dispose kills what is left running. The last test sets up its own updater with an unknown
 * product id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Updater
{
    /// <summary>
    /// Runs the built updater as a child process in a temporary layout: a parent folder with the
    /// updater's folder and a product folder demo/, against the update-server stand-in.
    /// </summary>
    public sealed class UpdateRun : IDisposable
    {
        /// <summary>
        /// Log is a snapshot of the updater's log files, taken once the updater has exited.
        /// </summary>
        public readonly string Root, UpdaterDir, DemoDir, Log;
        public readonly Process OldDemo;
        readonly Process server;

        public UpdateRun()
        {
            var temp = TestPaths.NewTempDir();
            Root = Path.Combine(temp, "products");
            UpdaterDir = Path.Combine(Root, "updater");
            DemoDir = Path.Combine(Root, "demo");
            var releases = Path.Combine(temp, "releases");
            // CopyDir copies only the top-level files of the build output.
            CopyDir(TestPaths.BuildOf("002_UpdaterBRARITIA"), UpdaterDir);

            Directory.CreateDirectory(DemoDir);
            WriteScript(Path.Combine(DemoDir, "demo"), "old");
            File.WriteAllText(Path.Combine(DemoDir, "settings.ini"), "local");
            // The manifest for product 2 names the program to start, and lists settings.ini as
            // ignored, so the install must keep "local" rather than take the shipped copy.
            File.WriteAllText(Path.Combine(DemoDir, "app-manifest.json"),
                "{\"id\": 2, \"name\": \"demo\", \"bin\": \"demo\", \"ignore\": [\"/settings.ini\"]}");

            // Product 3 is already at the server's version; product 1 is the updater itself.
            var config = new JObject
            {
                ["update_time"] = DateTime.Now.AddSeconds(8).ToString("s"),
                ["apps"] = JArray.FromObject(new[] { new { id = 2, version = "1.0" }, new { id = 3, version = "3.0" }, new { id = 1, version = "1.0" } })
            };
            // update_time is eight seconds ahead, so the updater waits until then before it checks
            // for updates.
            File.WriteAllText(Path.Combine(UpdaterDir, "Config.json"), config.ToString());

            // The new updater release is the same build without a Config.json, plus a
            // release-notes.txt reading 1.1 that shows which copy ended up installed.
            var newUpdater = Path.Combine(temp, "new-updater");
            CopyDir(UpdaterDir, newUpdater);
            File.Delete(Path.Combine(newUpdater, "Config.json"));
            File.WriteAllText(Path.Combine(newUpdater, "release-notes.txt"), "1.1");
            Pack(newUpdater, Path.Combine(releases, "1", "1.1"), "updater.zip");
            // A _UpdaterBRARITIA file is placed beforehand, so the self-update must cope with that
            // name already existing.
            File.WriteAllText(Path.Combine(UpdaterDir, "_UpdaterBRARITIA"), "left by an earlier self-update");

            var newDemo = Path.Combine(temp, "new-demo");
            Directory.CreateDirectory(newDemo);
            WriteScript(Path.Combine(newDemo, "demo"), "new");
            File.WriteAllText(Path.Combine(newDemo, "settings.ini"), "shipped");
            Directory.CreateDirectory(Path.Combine(newDemo, "lib"));
            File.WriteAllText(Path.Combine(newDemo, "lib", "helper.txt"), "2.0");
            Pack(newDemo, Path.Combine(releases, "2", "2.0"), "demo.zip");
            // Product 3's release is at 3.0, the version Config.json already lists, so it must not
            // be downloaded.
            Pack(newDemo, Path.Combine(releases, "3", "3.0"), "same.zip");

            server = TestPaths.StartDotnet(Path.Combine(TestPaths.BuildOf("stubs/UpdateServer"), "UpdateServer.dll"), temp, releases);
            // The old demo is running during the update; the install has to stop it, which a test
            // checks through HasExited.
            OldDemo = Process.Start(new ProcessStartInfo(Path.Combine(DemoDir, "demo")) { WorkingDirectory = DemoDir });
            // Gives the update server and the old demo 1.5 s to start before the updater runs.
            Thread.Sleep(1500);
            using var updater = Process.Start(new ProcessStartInfo(Path.Combine(UpdaterDir, "UpdaterBRARITIA")) { WorkingDirectory = UpdaterDir });
            // The updater ends its own process once it has started its new copy.
            if (!updater.WaitForExit(90000))
                updater.Kill();
            // Every test checks this one reading of the log.
            Log = ReadLog(UpdaterDir);
        }

        public static string ReadLog(string updaterDir)
        {
            var dir = Path.Combine(updaterDir, "log");
            return Directory.Exists(dir) ? string.Join("\n", Directory.GetFiles(dir).Select(File.ReadAllText)) : "";
        }

        /// <summary>
        /// Matches by process name and by a command line containing the folder, so processes from
        /// other runs in other temp folders are not counted.
        /// </summary>
        public static Process[] RunningUnder(string name, string dir) =>
            Process.GetProcessesByName(name).Where(p => ProcessPath(p).Contains(dir)).ToArray();

        static string ProcessPath(Process p)
        {
            // /proc/<pid>/cmdline separates arguments with NUL bytes; they are joined with spaces,
            // and a process that is already gone gives an empty string.
            try { return string.Join(" ", File.ReadAllText($"/proc/{p.Id}/cmdline").Split('\0')); }
            catch (IOException) { return ""; }
        }

        static void WriteScript(string path, string version)
        {
            File.WriteAllText(path, $"#!/bin/sh\necho {version} > started.txt\nwhile true; do sleep 1; done\n");
            // 0b111_101_101 is mode 755: read, write and execute for the owner, and read and
            // execute for group and others.
            File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        }

        static void Pack(string from, string releaseDir, string name)
        {
            Directory.CreateDirectory(releaseDir);
            ZipFile.CreateFromDirectory(from, Path.Combine(releaseDir, name));
        }

        public static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }

        public void Dispose()
        {
            // Kills any updater or demo still running under this run's Root, including copies the
            // updater started, and also the original demo.
            foreach (var p in RunningUnder("UpdaterBRARITIA", Root).Concat(RunningUnder("demo", Root)).Append(OldDemo))
                if (!p.HasExited)
                    p.Kill();
            server.Kill();
        }
    }

    public class UpdaterTests : IClassFixture<UpdateRun>
    {
        readonly UpdateRun run;
        public UpdaterTests(UpdateRun run) => this.run = run;

        /// <summary>
        /// Read anew on each call, because the updater rewrites Config.json.
        /// </summary>
        JObject Config() => JObject.Parse(File.ReadAllText(Path.Combine(run.UpdaterDir, "Config.json")));

        [Fact]
        public void StartsLogsAndRunsAtUpdateTime()
        {
            Assert.Contains("Update service started.", run.Log);
            Assert.Contains("Start programme.", run.Log);
        }

        [Fact]
        public void DownloadsOnlyNewerVersions()
        {
            Assert.True(File.Exists(Path.Combine(run.UpdaterDir, "updates/2/2.0/demo.zip")));
            Assert.True(File.Exists(Path.Combine(run.UpdaterDir, "updates/1/1.1/updater.zip")));
            // There is no folder for product 3, whose server version equals the installed one.
            Assert.False(Directory.Exists(Path.Combine(run.UpdaterDir, "updates/3")));
        }

        [Fact]
        public void InstallsIntoProductFolderKeepingIgnoredFiles()
        {
            Assert.True(run.OldDemo.HasExited);
            Assert.Equal("new", File.ReadAllText(Path.Combine(run.DemoDir, "started.txt")).Trim());
            Assert.Contains("echo new", File.ReadAllText(Path.Combine(run.DemoDir, "demo")));
            // settings.ini keeps its local content because the manifest ignores it.
            Assert.Equal("local", File.ReadAllText(Path.Combine(run.DemoDir, "settings.ini")));
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(run.DemoDir, "lib", "helper.txt")));
            // Only an installed product has its version raised in Config.json; product 3 stays at
            // 3.0.
            Assert.Equal("2.0", Config()["apps"].First(a => (int)a["id"] == 2)["version"]);
            Assert.Equal("3.0", Config()["apps"].First(a => (int)a["id"] == 3)["version"]);
        }

        [Fact]
        public void UpdatesItselfStartsNewCopyAndExits()
        {
            Assert.Equal("1.1", File.ReadAllText(Path.Combine(run.UpdaterDir, "release-notes.txt")));
            Assert.Equal("1.1", Config()["apps"].First(a => (int)a["id"] == 1)["version"]);
            // Exactly one updater runs from this folder: the new copy, after the old one exited.
            Assert.Single(UpdateRun.RunningUnder("UpdaterBRARITIA", run.UpdaterDir));
            // The installed binary must still be executable after being unpacked from the zip.
            Assert.True(File.GetUnixFileMode(Path.Combine(run.UpdaterDir, "UpdaterBRARITIA")).HasFlag(UnixFileMode.UserExecute));
        }

        [Fact]
        public void NegativeAnswerIsLoggedAndEndsTheRun()
        {
            var dir = Path.Combine(TestPaths.NewTempDir(), "updater");
            UpdateRun.CopyDir(TestPaths.BuildOf("002_UpdaterBRARITIA"), dir);
            // The update server does not know product 99 and answers negatively; update_time is
            // five seconds ahead.
            File.WriteAllText(Path.Combine(dir, "Config.json"), new JObject
            {
                ["update_time"] = DateTime.Now.AddSeconds(5).ToString("s"),
                ["apps"] = JArray.FromObject(new[] { new { id = 99, version = "1.0" }, new { id = 2, version = "1.0" } })
            }.ToString());
            // Started through dotnet with the dll, so the process can be inspected and killed
            // through this handle.
            using var updater = TestPaths.StartDotnet("UpdaterBRARITIA.dll", dir);
            var deadline = DateTime.Now.AddSeconds(30);
            while (!UpdateRun.ReadLog(dir).Contains("Start programme.") && DateTime.Now < deadline)
                Thread.Sleep(500);
            // Waits three more seconds after the start message, so the negative answer has been
            // logged.
            Thread.Sleep(3000);
            // Each message closes its log file again.
            var open = Directory.GetFiles($"/proc/{updater.Id}/fd").Select(fd => new FileInfo(fd).LinkTarget)
                .Where(t => t?.StartsWith(Path.Combine(dir, "log")) == true).ToArray();
            // The open descriptors are listed before the kill, while the process still has them.
            updater.Kill();
            Assert.Empty(open);
            // The log holds the updater's message that no answer came from the server.
            Assert.Contains("Не получен ответ с сервера", UpdateRun.ReadLog(dir));
            // No updates folder exists: after the negative answer nothing was downloaded, not even
            // for product 2.
            Assert.False(Directory.Exists(Path.Combine(dir, "updates")));
        }
    }
}
