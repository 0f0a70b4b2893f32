/*
 * Makes a local directory match a bundle: it indexes the local files, deletes files the bundle
 * lacks, collects new or changed files, creates the bundle's directories, then downloads what was
 * collected. The bundle's filters exempt paths from deletion, update or download. Progress flows
 * from FileBatchDownloader through an adapter to the caller's IBundleSynchronizerCallback, which
 * receives OnDownloadStart with the total byte count only when at least one file must be
 * downloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LauncherLoaderWinForms.Network.API;
using LauncherLoaderWinForms.Network.File;

namespace LauncherLoaderWinForms.Network.Bundle
{
	public static class BundleSynchronizer
	{
		/// <summary>
		/// Forwards added and rolled-back byte counts unchanged to the synchronizer callback.
		/// </summary>
		private class FileBatchDownloaderCallback : IFileBatchDownloaderCallback
		{
			private readonly IBundleSynchronizerCallback _callback;

			public FileBatchDownloaderCallback(IBundleSynchronizerCallback callback)
			{
				_callback = callback;
			}

			public void AddProgress(long bytes)
			{
				_callback.AddProgress(bytes);
			}

			public void RollbackProgress(long bytes)
			{
				_callback.RollbackProgress(bytes);
			}
		}

		/// <summary>
		/// Both paths are made absolute first, so ".." segments are resolved, and the root gets
		/// exactly one trailing separator so a sibling such as C:\game2 does not count as inside
		/// C:\game; the comparison ignores case.
		/// </summary>
		private static bool IsInsideDir(string baseDir, string path)
		{
			string root = Path.GetFullPath(baseDir)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		public static void SynchronizeBundle(Bundle bundle, string baseDir, IBundleSynchronizerCallback callback)
		{
			Logger.Info("Updating bundle " + bundle.Id + " at " + baseDir);

			if (!Directory.Exists(baseDir))
				Directory.CreateDirectory(baseDir);

			var localIndex = BundleIndexer.GetIndex(baseDir);

			// Step 1: Delete extra files
			foreach (string file in localIndex.Files.Keys.ToArray())
			{
				if (!bundle.Index.Files.ContainsKey(file) && !bundle.DoNotDelete.Matches(file))
				{
					string localFile = baseDir + Path.DirectorySeparatorChar + file;
					Logger.Info("Deleting extra file " + localFile);
					System.IO.File.Delete(localFile);
					localIndex.Files.Remove(file);
				}
			}

			// Step 2: Create or update files
			var downloadList = new List<BundleFile>();
			long totalDownloadSize = 0;

			foreach (string file in bundle.Index.Files.Keys)
			{
				BundleFile remote = bundle.Index.Files[file];
				// A file absent locally yields null here and takes the download branch.
				BundleFile local = localIndex.Files.GetOrDefault(file);
				if (local != null)
				{
					// File present, check if modification is needed
					if (!local.Equals(remote) && !bundle.DoNotUpdate.Matches(file))
					{
						Logger.Info(file + " will be overwritten");
						downloadList.Add(remote);
						totalDownloadSize += remote.Size;
					}
				}
				else
				{
					// DoNotDownload only applies to files missing locally; a listed file that
					// already exists can still be updated.
					if (!bundle.DoNotDownload.Matches(file))
					{
						Logger.Info(file + " will be downloaded");
						downloadList.Add(remote);
						totalDownloadSize += remote.Size;
					}
				}
			}

			// Step 3: Create missing dirs
			foreach (string dir in bundle.Index.Dirs)
			{
				string fullDir = baseDir + Path.DirectorySeparatorChar + dir;
				// A server directory that resolves outside baseDir, for example "../x", aborts
				// with IOException before any download; deletions from step 1 have already
				// happened.
				if (!IsInsideDir(baseDir, fullDir))
					throw new IOException("Directory " + dir + " is outside of " + baseDir);
				if (!Directory.Exists(fullDir))
					Directory.CreateDirectory(fullDir);
			}

			// With nothing to fetch, the callback receives no calls at all.
			if (downloadList.Count == 0)
				return;

			// Step 4: Download all required files
			callback.OnDownloadStart(totalDownloadSize);

			// Files are downloaded from the same bundle folder that serves the filter lists.
			string baseUrl = LauncherAPI.GetBaseUrl() + "launcher/bundle-" + bundle.Id + "/";
			new FileBatchDownloader(baseDir, baseUrl, downloadList, new FileBatchDownloaderCallback(callback))
				.DownloadFiles();
		}
	}
}
