/*
 * Tests the installer's command modes by running the built Installer.dll through dotnet for each
 * call, then checking its exit code and its post-install log. Each test works in its own temp
 * folder. Copies of /bin/sleep, each named magnet in a separate subfolder, give running processes
 * that differ only by path. Every process a test starts goes through Start, so Dispose can kill it
 * before deleting the folder. Run points XDG_DATA_HOME into that folder, which is where LogPath
 * looks for the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Rentanix.CalvoRio.Installer.Tests
{
    /// <summary>
    /// Runs the built program as a child process, as the installer does, against copies of the
    /// system's sleep and small scripts in a temp folder.
    /// </summary>
    public sealed class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder and an
        /// empty log.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("installer-tests-").FullName;
        /// <summary>
        /// Holds every process returned by Start, so Dispose can kill it even if an assertion fails
        /// first.
        /// </summary>
        private readonly List<Process> started = new List<Process>();

        public void Dispose()
        {
            foreach (var process in started)
            {
                using (process)
                {
                    try
                    {
                        process.Kill();
                        // Waiting here makes sure the process has ended before its executable's
                        // folder is deleted below.
                        process.WaitForExit();
                    }
                    catch (InvalidOperationException)
                    {
                        // Already gone.
                    }
                }
            }

            // The recursive delete also removes the sleep copies, the scripts and the log under
            // data.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StatusGivesSuccessForMissingFileAndStillRunningWhileCopyRuns()
        {
            // The path is never created, so status returns 0 at once rather than waiting out the
            // 1000 ms.
            Assert.Equal(0, Run("status", Path.Combine(folder, "a", "magnet"), "1000"));

            var target = CopyOfSleep("a");
            Start(target, "30");
            // The copy runs for 30 s, longer than the 1000 ms limit, so status returns 20.
            Assert.Equal(20, Run("status", target, "1000"));
        }

        [Fact]
        public void ForceKillsOnlyTheCopyRunningFromTheTargetPath()
        {
            var target = CopyOfSleep("a");
            var other = CopyOfSleep("b");
            var targetCopy = Start(target, "30");
            var otherCopy = Start(other, "30");

            // Both copies share the short name magnet, so force has to tell them apart by full
            // path; the copy under b must survive.
            Assert.Equal(0, Run("force", target, "5000"));
            Assert.True(targetCopy.WaitForExit(5000));
            Assert.False(otherCopy.HasExited);
        }

        [Fact]
        public void GracefulWaitsForTheFileAndNeverKills()
        {
            var target = CopyOfSleep("a");
            Assert.Equal(0, Run("graceful", target, "1000"));

            var copy = Start(target, "30");
            // With a copy running, graceful gives up after 500 ms with 20 and leaves the copy
            // alive.
            Assert.Equal(20, Run("graceful", target, "500"));
            Assert.False(copy.HasExited);
        }

        [Fact]
        public void LaunchAfterParentStartsTargetInItsOwnFolderOnceParentExits()
        {
            var appFolder = Directory.CreateDirectory(Path.Combine(folder, "app")).FullName;
            var target = Path.Combine(appFolder, "app");
            // The script writes its working directory into a cwd file beside itself, which shows
            // the folder it was started in.
            File.WriteAllText(target, "#!/bin/sh\npwd > \"$(dirname \"$0\")/cwd\"\n");
            File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // This parent exits after 1 s, well inside the installer's 10000 ms wait.
            var parent = Start("/bin/sleep", "1");

            Assert.Equal(0, Run("launch-after-parent", target, parent.Id.ToString(), "10000"));

            var cwdFile = Path.Combine(appFolder, "cwd");
            // Polls for up to 50 × 100 ms = 5 s, since the installer can return before the script
            // has written the file.
            for (var attempt = 0; attempt < 50 && !File.Exists(cwdFile); attempt++)
            {
                Thread.Sleep(100);
            }

            Assert.Equal(appFolder, File.ReadAllText(cwdFile).Trim());
            var log = File.ReadAllText(LogPath());
            Assert.Contains("event=helper_started", log);
            Assert.Contains("event=setup_exited", log);
            // Requires a numeric app_pid followed by a space in the started event.
            Assert.Matches("event=application_started .* app_pid=[0-9]+ ", log);
        }

        [Fact]
        public void LaunchAfterParentReportsTimeoutMissingTargetAndSkipsRunningCopy()
        {
            var target = Path.Combine(folder, "a", "magnet");
            var parent = Start("/bin/sleep", "30");

            // The parent sleeps for 30 s, so the 300 ms wait runs out and the installer returns
            // 41.
            Assert.Equal(41, Run("launch-after-parent", target, parent.Id.ToString(), "300"));
            Assert.Contains("event=setup_exit_timeout", LastLogLine());

            parent.Kill();
            parent.WaitForExit();
            // The parent has now exited but target was never created, so the installer returns 40.
            Assert.Equal(40, Run("launch-after-parent", target, parent.Id.ToString(), "300"));
            Assert.Contains("event=installed_executable_not_ready", LastLogLine());

            // This copy lands at a/magnet, the same path as target, so launching is skipped with 0
            // and the whole log never records a start.
            Start(CopyOfSleep("a"), "30");
            Assert.Equal(0, Run("launch-after-parent", target, parent.Id.ToString(), "300"));
            Assert.Contains("event=launch_skipped_existing_instance", LastLogLine());
            Assert.DoesNotContain("event=application_started", File.ReadAllText(LogPath()));
        }

        [Fact]
        public void InvalidArgumentsGiveInvalidArguments()
        {
            var target = Path.Combine(folder, "magnet");
            // No arguments, a non-numeric timeout, an unknown mode and a non-numeric parent id
            // each give 30.
            Assert.Equal(30, Run());
            Assert.Equal(30, Run("status", target, "soon"));
            Assert.Equal(30, Run("restart", target, "1000"));
            Assert.Equal(30, Run("launch-after-parent", target, "parent", "1000"));
        }

        /// <summary>
        /// Runs Installer.dll from this test's output folder with the log under the temp folder
        /// and returns its exit code.
        /// </summary>
        private int Run(params string[] args)
        {
            // Creating the folder again on later calls is harmless; it makes sure the data root
            // exists before the installer runs.
            var data = Directory.CreateDirectory(Path.Combine(folder, "data")).FullName;
            var startInfo = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Installer.dll"));
            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            startInfo.Environment["XDG_DATA_HOME"] = data;
            using (var process = Process.Start(startInfo))
            {
                // A 60 s cap makes a hung installer fail the test instead of blocking the run.
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new TimeoutException("Installer did not exit.");
                }

                return process.ExitCode;
            }
        }

        /// <summary>
        /// Copies sleep into its own subfolder under the same short name, so copies differ only
        /// by path.
        /// </summary>
        private string CopyOfSleep(string subfolder)
        {
            var target = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, subfolder)).FullName, "magnet");
            File.Copy("/bin/sleep", target);
            return target;
        }

        /// <summary>
        /// Starts a process that Dispose kills, however the test ends.
        /// </summary>
        private Process Start(string path, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false });
            started.Add(process);
            return process;
        }

        private string LogPath()
        {
            // This path sits under the XDG_DATA_HOME that Run sets, so it only holds if the
            // installer logs there.
            return Path.Combine(folder, "data", "RENTANIXCalvoRio", "products", "magnets", "logs", "post-install-launch.log");
        }

        private string LastLogLine()
        {
            var lines = File.ReadAllLines(LogPath());
            // If the log file is empty, this index throws.
            return lines[lines.Length - 1];
        }
    }
}
