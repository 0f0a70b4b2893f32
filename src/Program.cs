/*
 * Bootstraps a Java launcher. It prepares the app directory and log file, refuses to run a second
 * instance and shows a splash screen on its own message-pump thread. It then compares its own SHA1
 * with the remote loader hash, synchronizes the launcher jar, JREs and client in parallel threads,
 * and starts the jar with the bundled javaw. All UI work is marshalled to the pump thread through
 * _splashScreenWindow.Invoke, so the splash window must have a handle before any download callback
 * runs. Any failure reaches Main, which shows _messageForUser with the exception text and always
 * exits with code 0.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LauncherLoaderWinForms.Network.API;
using LauncherLoaderWinForms.Network.Bundle;
using LauncherLoaderWinForms.Network.File;
using LauncherLoaderWinForms.Util;
using LauncherLoaderWinForms.Window;

namespace LauncherLoaderWinForms
{
    /**
     * The main class of the application.
     */
    internal static class Program
    {
        /// <summary>
        /// Marker file in the app directory. When it exists together with the launcher JRE
        /// directory, the launcher JRE sync is skipped. It is created after a successful sync and
        /// deleted when the launcher window does not appear in time.
        /// </summary>
        private const string JRECheckSkipIndicatorName = ".loader_should_skip_jre_check";
        private const string JREDirectoryName = "jre_launcher";
        /// <summary>
        /// Replaces the generic user message when API access or an update step fails with a network
        /// or IO error.
        /// </summary>
        private const string NetworkExceptionMessageForUser = "Не удалось подключиться к серверам MelroliaLauncher\n\nПроверь подключение к Интернету, настройки брандмауэра и антивируса";
        /// <summary>
        /// Root of all loader data, assigned at the start of Main0 before any other method reads
        /// it.
        /// </summary>
        private static string _appDir;
        /// <summary>
        /// Short explanation placed into the error dialog; steps overwrite it just before
        /// rethrowing so the dialog names the likely cause.
        /// </summary>
        private static string _messageForUser = "Непредвиденная ошибка";
        private static SplashScreenWindow _splashScreenWindow;
        /// <summary>
        /// Created lazily on the pump thread by AddTotal and stays null until the first download
        /// needs it, so it is still null when nothing has to be downloaded.
        /// </summary>
        private static ProgressBarWindow _progressBarWindow;
        /// <summary>
        /// Tells DisplayMessageAndWait whether an owner window on the pump thread exists; until
        /// then a plain MessageBox is used.
        /// </summary>
        private static volatile bool _messagePumpStarted = false;

        /// <summary>
        /// Called with -1 to attach to the parent process's console when there is one; the result
        /// is ignored.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        [STAThread]
        internal static void Main(string[] args)
        {
            try
            {
                Main0(args);
            }
            catch (Exception e)
            {
                // Every failure from Main0, including user-facing ones that set _messageForUser,
                // ends here and is shown in one dialog.
                Logger.Error("Launch failed", e);
                DisplayErrorMessageAndWait(e);
            }
            finally
            {
                Logger.Info("Shutting down");
                try
                {
                    Logger.CloseLogFile();
                }
                finally
                {
                    // Runs even if closing the log throws, and ends the process with exit code 0
                    // on success and failure alike.
                    Environment.Exit(0);
                }
            }
        }

        private static void Main0(IEnumerable<string> args)
        {
            AttachConsole(-1);
            Logger.Info("Loader started");
            // Home folder from two environment variables, e.g. "C:" + "\Users\name" gives
            // "C:\Users\name".
            string userFolder = Environment.GetEnvironmentVariable("HOMEDRIVE") + Environment.GetEnvironmentVariable("HOMEPATH");
            _appDir = userFolder + Path.DirectorySeparatorChar + ".prostocraft";
            string logsDir = _appDir + Path.DirectorySeparatorChar + "loader" + Path.DirectorySeparatorChar + "logs";
            // CreateDirectory also creates the missing app and loader parent folders, and it must
            // run before CreateLogFile.
            if (!Directory.Exists(logsDir))
            {
                Directory.CreateDirectory(logsDir);
            }
            Logger.CreateLogFile(logsDir);
            Logger.Info("OS: " + Environment.OSVersion);
            Logger.Info("x64: " + ArchitectureDetector.IsOs64Bit());
            // Runs before SaveLoaderPath or any download, so a second copy exits without touching
            // the shared files.
            if (InstanceCheck.IsAnotherInstanceRunning())
            {
                Logger.Info("Another instance of loader is already running");
                DisplayMessageAndWait("Лаунчер уже запущен", "Лаунчер уже запущен!\n\nЕсли ты не видишь окно лаунчера, перезапусти компьютер.");
                return;
            }
            SaveLoaderPath();

            // Splash screen
            _splashScreenWindow = new SplashScreenWindow();
            // The main thread waits here until the splash window has a handle, because Invoke on a
            // control without one throws InvalidOperationException.
            ManualResetEvent started = new ManualResetEvent(false);
            new Thread(() =>
            {
                // Subscribed before Application.Run so the event cannot fire before the handler
                // exists.
                _splashScreenWindow.HandleCreated += delegate { started.Set(); };
                Application.Run(_splashScreenWindow);
            })
            {
                // A background thread, so it never keeps the process alive by itself.
                Name = "Message Pump Thread",
                IsBackground = true
            }.Start();
            started.WaitOne();
            _messagePumpStarted = true;

            // Check for loader updates
            if (!args.Contains("-skipLoaderUpdateCheck"))
            {
                RemoteFile version;
                try
                {
                    // A WebException with an inner Win32Exception, such as a failed certificate
                    // revocation check, gets exactly one retry; any other error or a second
                    // failure sets the network message and rethrows.
                    version = LauncherAPI.GetLoaderVersion();
                }
                catch (Exception e)
                {
                    if (e is WebException && e.InnerException is Win32Exception)
                    {
                        /*
                         * System.Net.WebException: The request was aborted: Could not create SSL/TLS secure channel.
                         * System.ComponentModel.Win32Exception: The following error occurred while verifying the certificate's chain: A revocation function was unable to check revocation for the certificate.
                         */
                        Logger.Error("Win32Exception when accessing API, retrying", e);
                        try
                        {
                            version = LauncherAPI.GetLoaderVersion();
                        }
                        catch (Exception)
                        {
                            _messageForUser = NetworkExceptionMessageForUser;
                            throw;
                        }
                    }
                    else
                    {
                        _messageForUser = NetworkExceptionMessageForUser;
                        throw;
                    }
                }
                Logger.Info("Remote loader SHA1 is " + version.Hash);
                // Any difference from the remote hash, older or newer, counts as an update, and
                // the comparison is case-sensitive.
                string currentLoaderSha1 = HashUtil.Sha1(GetSelfFile());
                Logger.Info("Self SHA1 is " + currentLoaderSha1);
                if (!currentLoaderSha1.Equals(version.Hash))
                {
                    // Hide goes through Invoke because the splash window belongs to the pump
                    // thread.
                    _splashScreenWindow.Invoke(new MethodInvoker(HideSplashScreenIfVisible));
                    DisplayMessageAndWait("Вышла новая версия лаунчера", "Вышла новая версия лаунчера!\n\nСкачать лаунчер можно на сайте https://launcher.example\n\nПосле закрытия этого окна откроется сайт для загрузки");
                    // Opens the download site through the shell and returns, so neither files nor
                    // the launcher are touched.
                    Process.Start(new ProcessStartInfo("cmd", "/c start https://launcher.example"));
                    return;
                }
            }

            try
            {
                // A shortcut failure is only logged and never stops the launch.
                CreateLinkOnDesktop();
            }
            catch (Exception e)
            {
                Logger.Error("Failed to create link on desktop", e);
            }

            UpdateFiles();
            StartLauncher();
        }

        /// <summary>
        /// Copies the running exe to loader.exe in the app directory on every run not already
        /// started from that copy. The desktop shortcut is made only when that copy did not exist
        /// before and the exe is not on the desktop. First run from Downloads: copy plus shortcut;
        /// later runs from Downloads: copy overwritten, no shortcut.
        /// </summary>
        private static void CreateLinkOnDesktop()
        {
            string selfFile = GetSelfFile();
            if (!selfFile.ToLower().EndsWith(".exe"))
            {
                Logger.Info("Self path is not an exe file");
                return;
            }
            /*
             * The loader will always be copied to ~/.prostocraft/loader.exe first,
             * and then the shortcut on Desktop is pointed to that file instead.
             */
            string persistedFile = _appDir + Path.DirectorySeparatorChar + "loader.exe";
            if (selfFile.Equals(persistedFile))
            {
                return;
            }
            // Read before Copy, because the copy always makes the file exist.
            bool skipShortcut = System.IO.File.Exists(persistedFile);
            System.IO.File.Copy(selfFile, persistedFile, true);
            string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            Logger.Info("Desktop directory is " + desktopDir);
            if (skipShortcut || desktopDir.Equals(Directory.GetParent(selfFile)?.ToString()))
            {
                return;
            }
            ShortcutCreator.Create(desktopDir + Path.DirectorySeparatorChar + "MelroliaLauncher.lnk", persistedFile);
            Logger.Info("Shortcut created on desktop");
        }

        private static void HideSplashScreenIfVisible()
        {
            _splashScreenWindow?.Hide();
        }

        private static string GetSelfFile()
        {
            return Application.ExecutablePath;
        }

        /// <summary>
        /// FileMode.Create truncates, so the file always holds just the current executable path.
        /// </summary>
        private static void SaveLoaderPath()
        {
            string selfFile = GetSelfFile();
            Logger.Info("Self path is " + selfFile);
            using (FileStream fileStream = new FileStream(_appDir + Path.DirectorySeparatorChar + "loader_path.txt", FileMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(fileStream))
                {
                    writer.WriteLine(selfFile);
                }
            }
        }

        /// <summary>
        /// Builds up to four threads. The launcher jar is always checked; the launcher JRE is
        /// checked unless its marker and directory both exist; the client JRE and client are
        /// fetched only when their directory is missing, and existing ones are never re-checked.
        /// After every thread is joined, all errors are logged and one exception wrapping the first
        /// is thrown; with three failures the message reads "Update exception (2 suppressed)".
        /// </summary>
        private static void UpdateFiles()
        {
            Logger.Info("Updating files");
            List<Thread> tasks = new List<Thread>();
            // Shared by all worker threads, so every Add is done under its lock.
            List<Exception> taskExceptions = new List<Exception>();
            tasks.Add(new Thread(() =>
            {
                try
                {
                    SynchronizeLauncher();
                }
                catch (Exception e)
                {
                    lock (taskExceptions)
                    {
                        taskExceptions.Add(e);
                    }
                }
            })
            {
                Name = "Launcher Sync Thread"
            });
            if (System.IO.File.Exists(_appDir + Path.DirectorySeparatorChar + JRECheckSkipIndicatorName) // if exists file telling us not to check and download again ...
                && Directory.Exists(_appDir + Path.DirectorySeparatorChar + JREDirectoryName)) // and if launcher JRE exists
            {
                Logger.Info("Skipping check of launcher JRE");
            }
            else
            {
                tasks.Add(new Thread(() =>
                {
                    try
                    {
                        SynchronizeJRE(JREDirectoryName);
                        // Created only after a successful sync, so a failed sync is retried on the
                        // next run.
                        string path = _appDir + Path.DirectorySeparatorChar + JRECheckSkipIndicatorName;
                        if (!System.IO.File.Exists(path))
                        {
                            System.IO.File.Create(path).Close();
                        }
                    }
                    catch (Exception e)
                    {
                        lock (taskExceptions)
                        {
                            taskExceptions.Add(e);
                        }
                    }
                })
                {
                    Name = "Launcher JRE Sync Thread"
                });
            }
            if (Directory.Exists(_appDir + Path.DirectorySeparatorChar + "jre"))
            {
                Logger.Info("Skipping check of client JRE, directory already exists");
            }
            else
            {
                tasks.Add(new Thread(() =>
                {
                    try
                    {
                        SynchronizeJRE("jre");
                    }
                    catch (Exception e)
                    {
                        lock (taskExceptions)
                        {
                            taskExceptions.Add(e);
                        }
                    }
                })
                {
                    Name = "Client JRE Sync Thread"
                });
            }
            if (Directory.Exists(_appDir + Path.DirectorySeparatorChar + "client"))
            {
                Logger.Info("Skipping client download, directory already exists");
            }
            else
            {
                tasks.Add(new Thread(() =>
                {
                    try
                    {
                        DownloadClient();
                    }
                    catch (Exception e)
                    {
                        lock (taskExceptions)
                        {
                            taskExceptions.Add(e);
                        }
                    }
                })
                {
                    Name = "Client Download Thread"
                });
            }
            // All threads start before any is joined, so the downloads overlap.
            foreach (Thread task in tasks)
            {
                task.Start();
            }
            Logger.Info("Waiting for download tasks");
            foreach (Thread task in tasks)
            {
                task.Join();
            }
            if (taskExceptions.Count > 0)
            {
                foreach (Exception e in taskExceptions)
                {
                    Logger.Error("Task exception", e);
                }
                Exception first = taskExceptions[0];
                // Only the first recorded exception decides the user message, and which one comes
                // first depends on which thread failed first.
                if (first is IOException)
                {
                    _messageForUser = NetworkExceptionMessageForUser;
                }
                throw new Exception("Update exception" + (taskExceptions.Count > 1 ? " (" + (taskExceptions.Count - 1) + " suppressed)" : ""), first);
            }
        }

        /// <summary>
        /// Downloads launcher.jar when it is missing or its hash differs. The URL is split at the
        /// last slash, e.g. "a/b/launcher-2.jar" gives root "a/b/" and file "launcher-2.jar"; with
        /// no slash the root is empty. The file is downloaded under its remote name into the app
        /// directory, then replaces launcher.jar.
        /// </summary>
        private static void SynchronizeLauncher()
        {
            RemoteFile remoteFile = LauncherAPI.GetLauncherVersion();
            Logger.Info("Remote launcher SHA1 is " + remoteFile.Hash);
            string launcherFile = _appDir + Path.DirectorySeparatorChar + "launcher.jar";
            bool needUpdate;
            if (System.IO.File.Exists(launcherFile))
            {
                string sha1 = HashUtil.Sha1(launcherFile);
                Logger.Info("Local launcher SHA1 is " + sha1);
                needUpdate = !sha1.Equals(remoteFile.Hash);
            }
            else
            {
                Logger.Info("Local launcher does not exist");
                needUpdate = true;
            }
            if (!needUpdate)
            {
                Logger.Info("Launcher is up to date");
                return;
            }
            // Must run before the download, because it creates the progress window that
            // DownloaderCallback uses without a null check.
            AddTotal(remoteFile.Size);
            string url = remoteFile.Url;
            int lastSlash = url.LastIndexOf('/');
            string urlRoot = url.Substring(0, lastSlash + 1);
            string urlFile = url.Substring(lastSlash + 1);
            new FileBatchDownloader(Path.GetDirectoryName(launcherFile), urlRoot, new[] { new BundleFile(urlFile, remoteFile.Hash, remoteFile.Size) }, new DownloaderCallback()).DownloadFiles();
            // The old jar is deleted first because File.Move throws when the destination exists.
            if (System.IO.File.Exists(launcherFile))
            {
                System.IO.File.Delete(launcherFile);
            }
            System.IO.File.Move(Path.GetDirectoryName(launcherFile) + Path.DirectorySeparatorChar + urlFile, launcherFile);
        }

        /// <summary>
        /// The bundle depends only on OS bitness, so the launcher JRE and client JRE directories
        /// receive the same bundle.
        /// </summary>
        private static void SynchronizeJRE(string directoryName)
        {
            string bundleName = GetJREBundleName();
            Logger.Info("JRE bundle name is " + bundleName);
            Bundle bundle = LauncherAPI.GetBundle(bundleName);
            BundleSynchronizer.SynchronizeBundle(bundle, _appDir + Path.DirectorySeparatorChar + directoryName, new BundleSynchronizerCallback());
        }

        private static void DownloadClient()
        {
            Logger.Info("Downloading client");
            Bundle bundle = LauncherAPI.GetBundle("prostocraft");
            BundleSynchronizer.SynchronizeBundle(bundle, _appDir + Path.DirectorySeparatorChar + "client", new BundleSynchronizerCallback());
        }

        /// <summary>
        /// Runs on the pump thread and is called by several download threads; Invoke serializes
        /// them, so the window is created once and totals do not race. Each call adds to the total
        /// and hides the splash screen.
        /// </summary>
        private static void AddTotal(long size)
        {
            _splashScreenWindow.Invoke(new MethodInvoker(() =>
            {
                if (_progressBarWindow == null)
                {
                    // Closing the progress window ends the whole process at once, including
                    // running downloads.
                    _progressBarWindow = new ProgressBarWindow(() =>
                    {
                        Logger.Info("Shutting down because of user request");
                        try
                        {
                            Logger.CloseLogFile();
                        }
                        finally
                        {
                            Environment.Exit(0);
                        }
                    });
                    _progressBarWindow.Show();
                }
                _progressBarWindow.AddTotal(size);
                HideSplashScreenIfVisible();
            }));
        }

        private static string GetJREBundleName()
        {
            if (ArchitectureDetector.IsOs64Bit())
            {
                return "jre-win64";
            }
            return "jre-win32";
        }

        /// <summary>
        /// Runs launcher.jar with the launcher JRE's javaw and a 256 MB heap limit, then watches
        /// stdout for the marker line, polling every 10 ms. It fails if the process exits first or
        /// 45 s pass. On success it hides the loader windows and blocks until Java exits.
        /// </summary>
        private static void StartLauncher()
        {
            string launcherBinary = _appDir + Path.DirectorySeparatorChar + "launcher.jar";
            Logger.Info("Starting launcher from " + launcherBinary);
            ManualResetEvent windowDisplayed = new ManualResetEvent(false);
            string javaBinary = _appDir + Path.DirectorySeparatorChar + JREDirectoryName + Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar + "javaw.exe";
            Logger.Info("Java binary path is " + javaBinary);
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = javaBinary,
                    Arguments = "-Xmx256M -XX:+DisableAttachMechanism -DdisableOldUpdateSystem=true -jar \"" + launcherBinary + "\"",
                    WorkingDirectory = _appDir,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                }
            };
            process.Start();
            IOUtil.ReadProcessStream(process.StandardOutput, "out", line =>
            {
                if (line.Contains("Launcher window displayed"))
                {
                    windowDisplayed.Set();
                }
            });
            // Stderr gets a handler that does nothing; only stdout lines are inspected.
            IOUtil.ReadProcessStream(process.StandardError, "err", line =>
            {
            });
            Stopwatch waitTimer = new Stopwatch();
            waitTimer.Start();
            while (!windowDisplayed.WaitOne(10))
            {
                if (waitTimer.ElapsedMilliseconds > 45000)
                {
                    // Removing the marker makes the next run re-synchronize the launcher JRE
                    // instead of skipping it.
                    DeleteJreCheckSkipIndicator();
                    throw new Exception("Launcher window not shown in 45 seconds");
                }
                if (process.HasExited)
                {
                    throw new Exception("Launcher failed to start, exit code is " + process.ExitCode);
                }
            }
            Logger.Info("Launcher was started");
            _splashScreenWindow.Invoke(new MethodInvoker(() =>
            {
                Logger.Info("Hiding loader windows");
                _splashScreenWindow.Hide();
                _progressBarWindow?.Hide();
            }));
            Logger.Info("Waiting until launcher exits");
            // Keeps the loader process alive for as long as the launcher runs.
            process.WaitForExit();
        }

        private static void DeleteJreCheckSkipIndicator()
        {
            string path = _appDir + Path.DirectorySeparatorChar + JRECheckSkipIndicatorName;
            if (!System.IO.File.Exists(path))
            {
                return;
            }
            try
            {
                System.IO.File.Delete(path);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to delete " + path, e);
            }
        }

        /// <summary>
        /// Builds the dialog text: a fixed heading, _messageForUser, a help line, then the full
        /// exception text, which includes inner exceptions and stack traces.
        /// </summary>
        private static void DisplayErrorMessageAndWait(Exception e)
        {
            StringBuilder message = new StringBuilder();
            message.Append("Произошла ошибка при запуске лаунчера:\n");
            message.Append(_messageForUser).Append("\n");
            message.Append("\n");
            message.Append("Для получения помощи напиши админам: https://help.example\n");
            message.Append("\n");
            message.Append("Подробная информация:\n");
            message.Append(e);
            DisplayMessageAndWait("Произошла ошибка", message.ToString());
        }

        /// <summary>
        /// ShowDialog and MessageBox.Show both block until the user closes the window, so callers
        /// continue only after the message is dismissed.
        /// </summary>
        private static void DisplayMessageAndWait(string title, string message)
        {
            if (_messagePumpStarted)
            {
                new MessageWindow(title, message).ShowDialog(_splashScreenWindow);
            }
            else
            {
                MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Forwards progress of the single-file jar download to the progress bar on the pump
        /// thread; RollbackProgress takes back bytes that were counted earlier.
        /// </summary>
        private class DownloaderCallback : IFileBatchDownloaderCallback
        {
            public void AddProgress(long bytes)
            {
                _splashScreenWindow.Invoke(new MethodInvoker(() =>
                {
                    _progressBarWindow.AddDownloaded(bytes);
                }));
            }

            public void RollbackProgress(long bytes)
            {
                _splashScreenWindow.Invoke(new MethodInvoker(() =>
                {
                    _progressBarWindow.SubtractDownloaded(bytes);
                }));
            }
        }

        /// <summary>
        /// Same forwarding for bundle syncs, except OnDownloadStart adds the bundle's size through
        /// AddTotal, creating the progress window on first use.
        /// </summary>
        private sealed class BundleSynchronizerCallback : IBundleSynchronizerCallback
        {
            
            public void OnDownloadStart(long totalSize)
            {
                AddTotal(totalSize);
            }

            public void AddProgress(long bytes)
            {
                _splashScreenWindow.Invoke(new MethodInvoker(() =>
                {
                    _progressBarWindow.AddDownloaded(bytes);
                }));
            }

            public void RollbackProgress(long bytes)
            {
                _splashScreenWindow.Invoke(new MethodInvoker(() =>
                {
                    _progressBarWindow.SubtractDownloaded(bytes);
                }));
            }
        }
    }
}
