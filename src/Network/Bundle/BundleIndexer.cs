using System;
using System.Collections.Generic;
using System.IO;
using LauncherLoaderWinForms.Util;

namespace LauncherLoaderWinForms.Network.Bundle
{
	public static class BundleIndexer
	{
		/// <summary>
		/// Depth-first walk that records every subdirectory and hashes every file, so its cost
		/// grows with the total bytes under rootDir.
		/// </summary>
		public static BundleIndex GetIndex(string rootDir)
		{
			if (!Directory.Exists(rootDir))
				throw new ArgumentException("Invalid directory " + rootDir);

			var index = new BundleIndex();

			var deque = new Stack<string>();
			deque.Push(rootDir);
			while (deque.Count > 0)
			{
				string dir = deque.Pop();
				// The root itself is not listed. A directory is added before its children are
				// pushed, so parents come before their own subdirectories.
				if (dir != rootDir)
					index.Dirs.Add(Relativize(rootDir, dir));

				foreach (string file in Directory.GetFileSystemEntries(dir))
				{
					if (Directory.Exists(file))
						deque.Push(file);
					else
					{
						string relativePath = Relativize(rootDir, file);
						index.Files[relativePath] = new BundleFile(relativePath, HashUtil.Sha1(file), new FileInfo(file).Length);
					}
				}
			}

			return index;
		}

		/// <summary>
		/// Expects file to start with rootDir plus one separator. For example, "C:\game" and
		/// "C:\game\data\a.pak" give "data/a.pak".
		/// </summary>
		private static string Relativize(string rootDir, string file)
		{
			return file.Substring(rootDir.Length + 1).Replace('\\', '/');
		}
	}
}
