/*
 * Walks a directory tree and builds a BundleIndex of every subdirectory and every file, each file
 * keyed by its root-relative forward-slash path and stored with its SHA-1 hash and length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LauncherLoaderWinForms.Util;

namespace LauncherLoaderWinForms.Network.Bundle
{
	public static class BundleIndexer
	{
		public static BundleIndex GetIndex(string rootDir)
		{
			if (!Directory.Exists(rootDir))
				throw new ArgumentException("Invalid directory " + rootDir);

			var index = new BundleIndex();

			// An explicit stack replaces recursion; the root itself is popped first and is never
			// added to Dirs.
			var pendingDirs = new Stack<string>();
			pendingDirs.Push(rootDir);
			while (pendingDirs.Count > 0)
			{
				string dir = pendingDirs.Pop();
				if (dir != rootDir)
					index.Dirs.Add(Relativize(rootDir, dir));

				foreach (string entry in Directory.GetFileSystemEntries(dir))
				{
					if (Directory.Exists(entry))
						pendingDirs.Push(entry);
					else
					{
						string relativePath = Relativize(rootDir, entry);
						index.Files[relativePath] = new BundleFile(relativePath, HashUtil.Sha1(entry), new FileInfo(entry).Length);
					}
				}
			}

			return index;
		}

		private static string Relativize(string rootDir, string file)
		{
			// Drops the root plus one separator character, so root C:\b and entry C:\b\x\y.dat
			// give x/y.dat.
			return file.Substring(rootDir.Length + 1).Replace('\\', '/');
		}
	}
}
