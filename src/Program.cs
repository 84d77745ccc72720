/*
 * Runs one of four command-line modes for an installer upgrade. The graceful, force and status
 * modes decide whether the target executable can be replaced: graceful asks running copies to
 * close, force kills them, status only checks, and success always comes from an exclusive-open
 * probe of the file. The launch-after-parent mode waits for a given process to exit, waits until
 * the installed file can be read, and starts it unless a copy is already running, appending one
 * log line per step. Main turns each outcome into one of the exit-code constants.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;

namespace Rentanix.CalvoRio.Installer
{
    internal static class Program
    {
        /// <summary>
        /// Only opened here, never created, so graceful mode can signal it only when some other
        /// process has already created it in this session's Local namespace.
        /// </summary>
        private const string ShutdownEventName = @"Local\RENTANIXCalvoRio.Magnets.UpgradeShutdown.1";

        /// <summary>
        /// Exit codes returned from Main; launch-after-parent also returns Success when it skips
        /// the launch because a copy is already running.
        /// </summary>
        private const int Success = 0;
        private const int StillRunningOrLocked = 20;
        private const int InvalidArguments = 30;
        private const int LaunchFailed = 40;
        private const int ParentWaitTimedOut = 41;

        private static int Main(string[] args)
        {
            // Checked before the three-argument modes, since they reject any other count, e.g.
            // "launch-after-parent C:\App\app.exe 1234 30000".
            if (args.Length == 4 &&
                string.Equals(args[0], "launch-after-parent", StringComparison.OrdinalIgnoreCase))
            {
                return LaunchAfterParent(args);
            }

            if (args.Length != 3)
            {
                return InvalidArguments;
            }

            var mode = args[0];
            string expectedExecutable;
            int timeoutMilliseconds;
            try
            {
                // The full path lets MatchingProcesses compare it case-insensitively with each
                // process's module path; a negative timeout becomes 0.
                expectedExecutable = Path.GetFullPath(args[1]);
                timeoutMilliseconds = Math.Max(0, int.Parse(args[2]));
            }
            catch
            {
                // Bad path characters or a non-numeric timeout both end here with 30.
                return InvalidArguments;
            }

            if (string.Equals(mode, "graceful", StringComparison.OrdinalIgnoreCase))
            {
                // Windows are closed only when the event could not be opened or set; when the
                // signal succeeds, the wait alone decides the result.
                if (!SignalApplicationShutdown())
                {
                    foreach (var process in MatchingProcesses(expectedExecutable))
                    {
                        TryCloseMainWindow(process);
                    }
                }

                // The result depends only on the file probe, so a copy that ignored the close
                // request but holds no lock on the file still gives Success.
                return WaitUntilReplaceable(expectedExecutable, timeoutMilliseconds)
                    ? Success
                    : StillRunningOrLocked;
            }

            if (string.Equals(mode, "force", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var process in MatchingProcesses(expectedExecutable))
                {
                    TryTerminate(process);
                }

                return WaitUntilReplaceable(expectedExecutable, timeoutMilliseconds)
                    ? Success
                    : StillRunningOrLocked;
            }

            if (string.Equals(mode, "status", StringComparison.OrdinalIgnoreCase))
            {
                // A single probe with no waiting; the timeout is parsed but unused here.
                return IsReplaceable(expectedExecutable)
                    ? Success
                    : StillRunningOrLocked;
            }

            return InvalidArguments;
        }

        private static int LaunchAfterParent(string[] args)
        {
            string expectedExecutable;
            int parentProcessId;
            int timeoutMilliseconds;
            try
            {
                expectedExecutable = Path.GetFullPath(args[1]);
                // Unlike the timeout, the process id is not clamped; a bad id only makes
                // GetProcessById throw later, which counts as already exited.
                parentProcessId = int.Parse(args[2]);
                timeoutMilliseconds = Math.Max(0, int.Parse(args[3]));
            }
            catch
            {
                return InvalidArguments;
            }

            WriteLaunchLog("helper_started", expectedExecutable, parentProcessId);

            // The same timeout covers this wait and the readability wait, so the whole step can
            // take about twice the timeout.
            if (!WaitForParentExit(parentProcessId, timeoutMilliseconds))
            {
                WriteLaunchLog("setup_exit_timeout", expectedExecutable, parentProcessId);
                return ParentWaitTimedOut;
            }

            WriteLaunchLog("setup_exited", expectedExecutable, parentProcessId);

            if (!WaitUntilReadable(expectedExecutable, timeoutMilliseconds))
            {
                WriteLaunchLog("installed_executable_not_ready", expectedExecutable, parentProcessId);
                return LaunchFailed;
            }

            // Prevents a second instance when the new version is already running, e.g. started by
            // the user; this still counts as Success.
            if (HasMatchingProcess(expectedExecutable))
            {
                WriteLaunchLog("launch_skipped_existing_instance", expectedExecutable, parentProcessId);
                return Success;
            }

            try
            {
                // Shell execution with the executable's own folder as working directory, so
                // relative paths inside the app do not resolve against this helper's directory.
                var startInfo = new ProcessStartInfo(expectedExecutable)
                {
                    WorkingDirectory = Path.GetDirectoryName(expectedExecutable),
                    UseShellExecute = true
                };

                using (var process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        // Thrown so the catch below logs it uniformly, as
                        // "application_start_failed_InvalidOperationException".
                        throw new InvalidOperationException("Process.Start returned null.");
                    }

                    WriteLaunchLog("application_started", expectedExecutable, parentProcessId, process.Id);
                }

                return Success;
            }
            catch (Exception exception)
            {
                WriteLaunchLog("application_start_failed_" + exception.GetType().Name, expectedExecutable, parentProcessId);
                return LaunchFailed;
            }
        }

        /// <summary>
        /// A timeout of 0 makes WaitForExit return at once, so only a process that has already
        /// exited counts as done.
        /// </summary>
        private static bool WaitForParentExit(int parentProcessId, int timeoutMilliseconds)
        {
            try
            {
                using (var parent = Process.GetProcessById(parentProcessId))
                {
                    return parent.WaitForExit(timeoutMilliseconds);
                }
            }
            catch (ArgumentException)
            {
                // The installer has already exited.
                return true;
            }
            catch (InvalidOperationException)
            {
                // Treated the same as a missing process: there is nothing left to wait for.
                return true;
            }
        }

        /// <summary>
        /// Polls every 100 ms; the final probe after the loop gives the file one last chance at the
        /// deadline, so timeout 0 still gets two probes.
        /// </summary>
        private static bool WaitUntilReadable(string path, int timeoutMilliseconds)
        {
            var stopwatch = Stopwatch.StartNew();
            do
            {
                if (IsReadable(path))
                {
                    return true;
                }

                Thread.Sleep(100);
            }
            while (stopwatch.ElapsedMilliseconds < timeoutMilliseconds);

            return IsReadable(path);
        }

        /// <summary>
        /// Sharing only Read and Delete makes the open fail while another handle has write access;
        /// a zero-length file also counts as not ready.
        /// </summary>
        private static bool IsReadable(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                using (var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Delete))
                {
                    return stream.CanRead && stream.Length > 0;
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Each found process is disposed at once, since only presence matters here.
        /// </summary>
        private static bool HasMatchingProcess(string expectedExecutable)
        {
            var found = false;
            foreach (var process in MatchingProcesses(expectedExecutable))
            {
                found = true;
                process.Dispose();
            }

            return found;
        }

        /// <summary>
        /// Appends one line per call and swallows every failure, so a missing folder or denied
        /// write never changes the exit code.
        /// </summary>
        private static void WriteLaunchLog(
            string eventName,
            string expectedExecutable,
            int parentProcessId,
            int? launchedProcessId = null)
        {
            try
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var logDirectory = Path.Combine(
                    local,
                    "RENTANIXCalvoRio",
                    "products",
                    "magnets",
                    "logs");
                Directory.CreateDirectory(logDirectory);

                // Stays "unknown" if the temp path or LocalApplicationData cannot be resolved;
                // otherwise True when the temp folder lies under LocalApplicationData.
                var tempIsUserLocal = "unknown";
                try
                {
                    var temp = Path.GetFullPath(Path.GetTempPath());
                    tempIsUserLocal = temp.StartsWith(
                        Path.GetFullPath(local),
                        StringComparison.OrdinalIgnoreCase).ToString();
                }
                catch
                {
                }

                // Stays "unknown" if the identity cannot be read; True means the token is in the
                // built-in Administrators role.
                var elevated = "unknown";
                try
                {
                    var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                    elevated = principal.IsInRole(
                        WindowsBuiltInRole.Administrator).ToString();
                }
                catch
                {
                }

                // "o" gives a round-trip UTC timestamp; app_pid is "-" unless a launched process
                // id was passed.
                var line = string.Format(
                    "{0:o} event={1} target=\"{2}\" setup_pid={3} app_pid={4} cwd=\"{5}\" temp_is_user_local={6} elevated={7}{8}",
                    DateTimeOffset.UtcNow,
                    eventName,
                    expectedExecutable,
                    parentProcessId,
                    launchedProcessId.HasValue ? launchedProcessId.Value.ToString() : "-",
                    Environment.CurrentDirectory,
                    tempIsUserLocal,
                    elevated,
                    Environment.NewLine);

                File.AppendAllText(
                    Path.Combine(logDirectory, "post-install-launch.log"),
                    line);
            }
            catch
            {
                // Logging must never change the installer outcome.
            }
        }

        /// <summary>
        /// True only when the event existed and Set ran; a missing event, denied access or a
        /// platform without named events returns false, and any other exception leaves this method.
        /// </summary>
        private static bool SignalApplicationShutdown()
        {
            try
            {
                using (var shutdownEvent = EventWaitHandle.OpenExisting(ShutdownEventName))
                {
                    shutdownEvent.Set();
                }

                return true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (PlatformNotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Filters by process name first, then by exact full module path, so same-named programs in
        /// other folders are left alone. The list is filled eagerly, and the caller owns and must
        /// dispose every returned Process.
        /// </summary>
        private static IEnumerable<Process> MatchingProcesses(string expectedExecutable)
        {
            var matches = new List<Process>();
            var processName = Path.GetFileNameWithoutExtension(expectedExecutable);

            foreach (var process in Process.GetProcessesByName(processName))
            {
                try
                {
                    var actual = Path.GetFullPath(process.MainModule.FileName);
                    if (string.Equals(
                        actual,
                        expectedExecutable,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        matches.Add(process);
                    }
                    else
                    {
                        // Non-matching processes are disposed here because they never reach the
                        // caller.
                        process.Dispose();
                    }
                }
                catch
                {
                    // Access denied or exited: fall through to the replaceability probe.
                    process.Dispose();
                }
            }

            return matches;
        }

        /// <summary>
        /// Takes ownership: the Process is disposed here whether or not the close request succeeds.
        /// </summary>
        private static void TryCloseMainWindow(Process process)
        {
            using (process)
            {
                try
                {
                    // Only asks the main window to close; it does not wait, and a process without
                    // a window is unaffected.
                    process.CloseMainWindow();
                }
                catch
                {
                    // The replaceability check reports the real outcome.
                }
            }
        }

        /// <summary>
        /// Takes ownership and disposes the Process; Kill does not wait for exit, so the wait that
        /// follows decides the outcome.
        /// </summary>
        private static void TryTerminate(Process process)
        {
            using (process)
            {
                try
                {
                    process.Kill();
                }
                catch
                {
                    // The replaceability check reports the real outcome.
                }
            }
        }

        /// <summary>
        /// Same deadline pattern as WaitUntilReadable but polling every 200 ms, e.g. timeout 1000
        /// gives about six probes.
        /// </summary>
        private static bool WaitUntilReplaceable(string path, int timeoutMilliseconds)
        {
            var stopwatch = Stopwatch.StartNew();

            do
            {
                if (IsReplaceable(path))
                {
                    return true;
                }

                Thread.Sleep(200);
            }
            while (stopwatch.ElapsedMilliseconds < timeoutMilliseconds);

            return IsReplaceable(path);
        }

        private static bool IsReplaceable(string path)
        {
            // A missing file counts as replaceable, since setup can write it fresh.
            if (!File.Exists(path))
            {
                return true;
            }

            try
            {
                // ReadWrite with FileShare.None fails while any other handle is open, including a
                // running copy's image mapping, so success means nothing currently holds the file.
                using (var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None))
                {
                    return stream.CanRead && stream.CanWrite;
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
