/*
 * Downloads a set of bundle files into a base directory with up to twelve worker threads that all
 * drain one shared, locked copy of the file list. Each file is tried against the base URL and then
 * each alternate host, over up to 60 rounds with growing pauses. A file is kept only when its size
 * and SHA-1 match the expected values. Bytes are reported to the callback as they arrive and
 * withdrawn when a try fails. A worker stops at its first failed file and records the error, which
 * DownloadFiles rethrows once every thread has joined.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using LauncherLoaderWinForms.Network.Bundle;
using LauncherLoaderWinForms.Util;

namespace LauncherLoaderWinForms.Network.File
{
	public class FileBatchDownloader
	{
		private const int MaxThreadCount = 12;

		/// <summary>
		/// A null entry keeps the base URL unchanged; every other entry replaces the host inside
		/// it.
		/// </summary>
		private static readonly string[] Mirrors =
		{
			null,
			"mirror1.example",
			"mirror2.example"
		};

		private readonly string _baseDir, _baseUrl;
		private readonly IList<BundleFile> _files;
		private readonly IFileBatchDownloaderCallback _callback;
		private Exception _lastError;

		/// <summary>
		/// Each loader thread creates and disposes its own client here, and the URI-based
		/// DownloadFile reads it, so that method only works on a thread running LoaderLoop.
		/// </summary>
		[ThreadStatic]
		private static WebClientWithTimeout _client;

		public FileBatchDownloader(string baseDir, string baseUrl, IList<BundleFile> files,
			IFileBatchDownloaderCallback callback)
		{
			if (!Directory.Exists(baseDir))
				throw new ArgumentException("Invalid base dir " + baseDir);

			if (!baseUrl.EndsWith("/"))
				throw new ArgumentException("Base URL must end with /");

			if (files.Count == 0)
				throw new ArgumentException("No files present");

			_baseDir = baseDir;
			_baseUrl = baseUrl;
			_files = files;
			_callback = callback;
		}

		public void DownloadFiles()
		{
			var files = new List<BundleFile>(_files);
			var threads = new List<Thread>();
			// The constructor guarantees at least one file, so at least one thread always starts.
			for (int i = 0; i < Math.Min(files.Count, MaxThreadCount); i++)
			{
				var thread = new Thread(delegate() { LoaderLoop(files); })
				{
					Name = "Loader Thread #" + i
				};
				thread.Start();
				threads.Add(thread);
			}

			foreach (var thread in threads)
				thread.Join();

			// If several threads failed, the error written last is the one thrown.
			if (_lastError != null)
				throw _lastError;
		}

		private void LoaderLoop(IList<BundleFile> files)
		{
			using (_client = new WebClientWithTimeout
			{
				Timeout = 30000
			})
			{
				while (files.Count > 0)
				{
					BundleFile remote;
					lock (files)
					{
						// Checked again under the lock because another thread may have taken the
						// last file after the loop test.
						if (files.Count == 0)
							break;

						int index = files.Count - 1;
						remote = files[index];
						files.RemoveAt(index);
					}

					try
					{
						DownloadFile(remote);
					}
					catch (Exception e)
					{
						// Only this thread stops; the other threads keep draining the list.
						_lastError = e;
						break;
					}
				}
			}
		}

		private void DownloadFile(BundleFile remote)
		{
			string path = remote.Path;
			Logger.Info("Downloading file " + path);

			string file = _baseDir + Path.DirectorySeparatorChar + path;
			if (!IsInsideDir(_baseDir, file))
				throw new IOException("File " + path + " is outside of " + _baseDir);

			Exception last = null;

			int delay = 500;

			var sw = new Stopwatch();
			sw.Start();
			// Attempt 0 tries all three hosts without pausing. Later attempts pause before each
			// host, and the pause grows by 100 ms after the pause before the last host, up to 5000
			// ms. Attempt 1 waits 500, 500 and 500 ms, then attempt 2 waits 600 ms each time.
			for (int attempt = 0; attempt < 60; attempt++)
			{
				foreach (string mirrorHost in Mirrors)
				{
					if (attempt > 0)
					{
						Logger.Info("Sleeping " + delay + " ms");
						Thread.Sleep(delay);

						if (mirrorHost == Mirrors[Mirrors.Length - 1])
							delay = Math.Min(delay + 100, 5000);
					}

					Logger.Info("Attempt " + attempt + ", mirror " + (mirrorHost ?? "null"));
					var uri = new Uri((mirrorHost == null
						? _baseUrl
						: _baseUrl.Replace("//updates.example", "//" + mirrorHost)) + Uri.EscapeUriString(path));

					try
					{
						DownloadFile(uri, file, remote);
						Logger.Info("Downloaded");
						return;
					}
					catch (FileNotFoundException e)
					{
						last = new IOException("Failed to create or overwrite file " + file, e);
					}
					catch (TimeoutException e)
					{
						last = new IOException("Socket timeout while downloading " + uri + " after " + (int) sw.Elapsed.TotalSeconds +
						                       " s", e);
					}
					catch (Exception e)
					{
						last = new IOException("Exception while downloading " + uri + " after " + (int) sw.Elapsed.TotalSeconds +
						                       " s", e);
					}
				}
			}

			Logger.Info("Throwing last exception " + last);
			throw last;
		}

		private static bool IsInsideDir(string baseDir, string file)
		{
			string root = Path.GetFullPath(baseDir)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		private void DownloadFile(Uri uri, string file, BundleFile remote)
		{
			long bytesTransferred = 0;

			try
			{
				using (Stream stream = _client.OpenRead(uri))
				using (var fileStream = new FileStream(file, FileMode.Create))
				{
					var buffer = new byte[8192];
					int bytesRead;
					while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
					{
						fileStream.Write(buffer, 0, bytesRead);
						_callback.AddProgress(bytesRead);
						bytesTransferred += bytesRead;
					}
				}

				// Checked after both streams are closed, so the hash reads the finished file.
				if (new FileInfo(file).Length != remote.Size || HashUtil.Sha1(file) != remote.Hash)
					throw new IOException("File " + file + " from " + uri + " does not match its size or hash");
			}
			catch (Exception)
			{
				// Withdraws only this try's bytes, so failed tries and mismatched files leave no
				// progress counted.
				_callback.RollbackProgress(bytesTransferred);
				throw;
			}
		}
	}
}
