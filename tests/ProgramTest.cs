/*
 * End-to-end tests that each start the built loader with a fresh home. They check its exit code,
 * output, day logs, the files it leaves in its app folder and the windows it shows. Several tests
 * change a served file to force a path, such as a newer loader or a jar that prints no window
 * message. Each restores that file in a finally block so later tests see the usual files. Most
 * runs pass -skipLoaderUpdateCheck, which the second test shows stops the remote loader hash
 * lookup.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LauncherLoaderWinForms.Util;
using Xunit;

namespace LauncherLoaderWinForms.Tests
{
    /**
     * The loader's jobs, each through a start of the built exe against the update server stand-in.
     */
    public class ProgramTest
    {
        /// <summary>
        /// A new instance per test, and so a new home folder per test.
        /// </summary>
        private readonly LoaderProcess _loader = new LoaderProcess();

        [Fact]
        public void WritesTheDayLogAndLoaderPathAndASecondLogOnTheSameDay()
        {
            // Two runs on one day: the first writes the plain day log, the second the same name
            // with -1.
            Assert.Equal(0, _loader.Run("-skipLoaderUpdateCheck"));
            Assert.Equal(0, _loader.Run("-skipLoaderUpdateCheck"));

            Assert.Contains("[INFO] OS: ", _loader.Log());
            Assert.Contains("[INFO] Shutting down", _loader.Log("-1"));
            // The file holds the running exe's full path followed by a newline.
            Assert.Equal(LoaderProcess.Exe + Environment.NewLine, File.ReadAllText(Path.Combine(_loader.AppDir, "loader_path.txt")));
        }

        [Fact]
        public void GoesOnWhenTheLoaderIsCurrentShowsTheNewVersionOtherwiseAndChecksNothingWhenSkipped()
        {
            Assert.Equal(0, _loader.Run());
            // The served loader.exe starts out identical to the built exe, so the hashes match and
            // the launcher starts.
            Assert.Contains("Remote loader SHA1 is " + HashUtil.Sha1(LoaderProcess.Exe), _loader.Output);
            Assert.Contains("Launcher was started", _loader.Output);

            string served = LoaderProcess.Served("loader.exe");
            // Any differing content makes the hashes differ. The loader then shows the new-version
            // window and, per the next assertion, updates no files.
            File.WriteAllText(served, "a newer loader");
            try
            {
                _loader.RunUntilShown(false, "Self SHA1", "\"Вышла новая версия лаунчера\"");
                Assert.DoesNotContain("Updating files", _loader.Output);
            }
            finally
            {
                // Puts the built exe back as the served loader whatever happened, so later tests
                // see matching hashes.
                File.Copy(LoaderProcess.Exe, served, true);
            }

            Assert.Equal(0, _loader.Run("-skipLoaderUpdateCheck"));
            Assert.DoesNotContain("Remote loader SHA1", _loader.Output);
        }

        [Fact]
        public void CopiesItselfAndCreatesTheDesktopShortcutOnce()
        {
            // Shortcut path under the fresh home's desktop, and the copy of the loader in the app
            // folder.
            string shortcut = Path.Combine(_loader.Home, "Desktop", "MelroliaLauncher.lnk");
            string copy = Path.Combine(_loader.AppDir, "loader.exe");

            Assert.Equal(0, _loader.Run("-skipLoaderUpdateCheck"));
            Assert.Equal(File.ReadAllBytes(LoaderProcess.Exe), File.ReadAllBytes(copy));
            // The shortcut points at the copy in the app folder, not at the built exe.
            Assert.Equal("Target: " + copy + "\nDescription: MelroliaLauncher\n", File.ReadAllText(shortcut));

            File.Delete(shortcut);
            // A second run leaves the deleted shortcut deleted: it is made once, not on every
            // start.
            Assert.Equal(0, _loader.Run("-skipLoaderUpdateCheck"));
            Assert.False(File.Exists(shortcut));
        }

        [Fact]
        public void DownloadsLauncherJarWhenMissingOrDifferentOnly()
        {
            string jar = Path.Combine(_loader.AppDir, "launcher.jar");
            // Exactly one jar is served; Single fails the test otherwise.
            string served = Directory.GetFiles(LoaderProcess.Served(""), "*.jar").Single();

            Assert.Equal(0, _loader.Run("-skipLoaderUpdateCheck"));
            Assert.Equal(File.ReadAllText(served), File.ReadAllText(jar));

            // Different content forces a new download. Its first line is still the window message,
            // so that run's launcher also reports its window.
            File.WriteAllText(jar, "Launcher window displayed\nan older launcher\n");
            Assert.Equal(0, _loader.Run("-skipLoaderUpdateCheck"));
            Assert.Equal(File.ReadAllText(served), File.ReadAllText(jar));

            // Now the local jar matches the served one, so nothing is downloaded.
            Assert.Equal(0, _loader.Run("-skipLoaderUpdateCheck"));
            Assert.Contains("Launcher is up to date", _loader.Output);
            Assert.DoesNotContain("Downloading file", _loader.Output);
        }

        [Fact]
        public void BringsInTheJresAndTheClientAndSkipsWhatIsThere()
        {
            string javaw = Path.Combine("bin", "javaw.exe");
            Assert.Equal(0, _loader.Run("-skipLoaderUpdateCheck"));
            Assert.True(File.Exists(Path.Combine(_loader.AppDir, "jre_launcher", javaw)));
            Assert.True(File.Exists(Path.Combine(_loader.AppDir, "jre", javaw)));
            Assert.True(File.Exists(Path.Combine(_loader.AppDir, "client", "mods", "example-mod.jar")));
            // Marker left after a complete setup; the next run skips both JRE checks and the
            // client download.
            Assert.True(File.Exists(Path.Combine(_loader.AppDir, ".loader_should_skip_jre_check")));

            Assert.Equal(0, _loader.Run("-skipLoaderUpdateCheck"));
            Assert.Contains("Skipping check of launcher JRE", _loader.Output);
            Assert.Contains("Skipping check of client JRE", _loader.Output);
            Assert.Contains("Skipping client download", _loader.Output);

            // With the launcher JRE gone, the next run fetches it again although the marker is
            // still present.
            Directory.Delete(Path.Combine(_loader.AppDir, "jre_launcher"), true);
            Assert.Equal(0, _loader.Run("-skipLoaderUpdateCheck"));
            Assert.True(File.Exists(Path.Combine(_loader.AppDir, "jre_launcher", javaw)));
        }

        [Fact]
        public void StartsTheLauncherWithTheDownloadedJavaAndWaitsForIt()
        {
            Assert.Equal(0, _loader.Run("-skipLoaderUpdateCheck"));
            string log = _loader.Log();

            Assert.Contains("Java binary path is " + Path.Combine(_loader.AppDir, "jre_launcher", "bin", "javaw.exe"), log);
            // The launcher's stdout reaches the log line by line, prefixed with the reader's name.
            Assert.Contains("[stdout reader] [INFO] Launcher window displayed", log);
            // The javaw prints its lines and then sleeps a second before exiting. A gap of at
            // least 0.9 s, leaving 0.1 s of slack, shows the loader waited for it.
            Assert.True(Time(log, "Shutting down") - Time(log, "Waiting until launcher exits") >= TimeSpan.FromSeconds(0.9));
        }

        [Fact]
        public void FailsWhenTheLauncherDoesNotShowItsWindow()
        {
            string served = Directory.GetFiles(LoaderProcess.Served(""), "*.jar").Single();
            string jar = File.ReadAllText(served);
            // A jar without the window line: the launcher exits with 0 without reporting its
            // window, which the loader treats as a failure and answers with the error window.
            File.WriteAllText(served, "a launcher that stops at once\n");
            try
            {
                _loader.RunUntilShown(false, "Launcher failed to start, exit code is 0", "\"Произошла ошибка\"", "-skipLoaderUpdateCheck");
            }
            finally
            {
                File.WriteAllText(served, jar);
            }
        }

        [Fact]
        public void ShowsTheConnectionMessageWithNoServer()
        {
            // Offline, only loopback and the local HTTP server are reachable, so every connection
            // to the real servers fails.
            string windows = _loader.RunUntilShown(true, "[ERROR] Launch failed", "Не удалось подключиться к серверам");

            Assert.Contains("\"Произошла ошибка\"", windows);
            Assert.Contains("Win32Exception when accessing API, retrying", _loader.Output);
            // The local server received no API request, so the failure comes from the connection
            // attempts, not from a bad reply.
            Assert.DoesNotContain("GET /api", File.ReadAllText(Path.Combine(_loader.Home, "http.log")));
        }

        private static DateTime Time(string log, string message)
        {
            // Takes the first line holding the message and parses the bracketed timestamp at its
            // start with the invariant culture.
            string line = log.Split('\n').First(l => l.Contains("[INFO] " + message));
            return DateTime.Parse(Regex.Match(line, @"^\[([^\]]+)\]").Groups[1].Value, CultureInfo.InvariantCulture);
        }
    }
}
