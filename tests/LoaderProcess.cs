/*
 * Runs the built loader in a child process with its own temporary home folder. The child's stdout
 * and stderr lines go into one buffer, which tests read while it runs or after it exits. Root is
 * found by walking up from the test output folder to the one holding start.sh, and the exe and
 * served files are located under it. Each start clears the buffer, so Output holds only the latest
 * run. Offline runs put the script in a new network namespace with just loopback and a local HTTP
 * server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace LauncherLoaderWinForms.Tests
{
    /**
     * Starts the built loader as a user would, through stubs/run-loader.sh, with a fresh home folder.
     */
    internal sealed class LoaderProcess
    {
        internal static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// The Debug build for .NET Framework 4.8 under the root's src folder.
        /// </summary>
        internal static readonly string Exe = Path.Combine(Root, "src", "bin", "Debug", "net48", "LauncherLoaderWinForms.exe");

        /// <summary>
        /// Unique per instance, so every test starts from an empty home; the loader's app folder
        /// lies under it.
        /// </summary>
        internal readonly string Home = Path.Combine(Path.GetTempPath(), "loader-test-" + Guid.NewGuid());
        internal string AppDir => Path.Combine(Home, ".prostocraft");
        internal string Output
        {
            get
            {
                // Output handlers append from other threads, so reads take the same lock as
                // Append.
                lock (_output)
                    return _output.ToString();
            }
        }

        private readonly StringBuilder _output = new StringBuilder();

        internal LoaderProcess()
        {
            // Creates the desktop folder under the fresh home, where tests look for the loader's
            // shortcut.
            Directory.CreateDirectory(Path.Combine(Home, "Desktop"));
        }

        internal static string Served(string path)
        {
            return Path.Combine(Root, "stubs", "out", "www", "launcher", path);
        }

        /**
         * Runs the loader until it exits and returns its exit code.
         */
        internal int Run(params string[] args)
        {
            Process process = Start(false, args);
            // After 60 seconds the process is killed and the test fails with everything the loader
            // printed.
            if (!process.WaitForExit(60000))
            {
                process.Kill();
                Assert.Fail("the loader did not exit:\n" + Output);
            }
            // The parameterless wait also waits for redirected output to drain, so Output is
            // complete before the exit code is read.
            process.WaitForExit();
            return process.ExitCode;
        }

        /**
         * Runs the loader, with no network but a plain http port (logging to http.log in its home) when offline, until
         * its output and the windows on the display hold text, then ends it; returns the windows' names.
         */
        internal string RunUntilShown(bool offline, string output, string window, params string[] args)
        {
            Process process = Start(offline, args);
            try
            {
                // Polls every 200 ms up to 300 times, about 60 seconds. It needs the output text
                // and the window name present in the same round.
                for (int i = 0; i < 300; i++)
                {
                    Thread.Sleep(200);
                    string windows = Windows();
                    if (Output.Contains(output) && windows.Contains(window))
                        return windows;
                }
                throw new Exception("not shown: " + window + "\n" + Output);
            }
            finally
            {
                // Runs whether or not the window appeared; the wait lets the process end before
                // the next start.
                process.Kill();
                process.WaitForExit();
            }
        }

        internal string Log(string suffix = "")
        {
            // The log is named by today's date plus the suffix; for example "-1" reads the second
            // log of the same day.
            return File.ReadAllText(Path.Combine(AppDir, "loader", "logs", DateTime.Now.ToString("yyyy-MM-dd") + suffix + ".log"));
        }

        private Process Start(bool offline, string[] args)
        {
            _output.Clear();
            string script = Path.Combine(Root, "stubs", "run-loader.sh");
            var info = new ProcessStartInfo(offline ? "unshare" : script)
            {
                Arguments = (offline ? "-n sh -c 'ip link set lo up && (timeout 60 python3 -m http.server 80 --bind 127.0.0.1 > \"$HOME/http.log\" 2>&1 &) && sleep 1 && exec \"$0\" \"$@\"' " + script + " " : "") + string.Join(" ", args),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // HOME and HOMEPATH both name the fresh home. XDG_DESKTOP_DIR is removed so the
            // desktop is not taken from the test runner's environment.
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["HOMEPATH"] = Home;
            info.EnvironmentVariables.Remove("XDG_DESKTOP_DIR");
            var process = new Process { StartInfo = info };
            // Both streams feed one buffer in arrival order; at stream end Data is null and
            // AppendLine adds an empty line.
            process.OutputDataReceived += (sender, e) => Append(e.Data);
            process.ErrorDataReceived += (sender, e) => Append(e.Data);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private void Append(string line)
        {
            lock (_output)
                _output.AppendLine(line);
        }

        private static string Windows()
        {
            // Dumps the X display's window tree as text, in which window names appear in quotes.
            var info = new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
                return process.StandardOutput.ReadToEnd();
        }

        private static string FindRoot(string dir)
        {
            // TrimEnd drops a trailing separator so GetDirectoryName yields the parent rather than
            // the same folder.
            while (!File.Exists(Path.Combine(dir, "start.sh")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }
    }
}
