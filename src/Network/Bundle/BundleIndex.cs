/*
 * Lists a bundle's directories and its files keyed by relative path, either empty or built from a
 * JSON object whose "dirs" array holds strings and whose "files" object maps each path to a hash
 * and a size.
 */
using System.Collections.Generic;
using LauncherLoaderWinForms.Util;

namespace LauncherLoaderWinForms.Network.Bundle
{
	public class BundleIndex
	{
		public IList<string> Dirs { get; }
		public LinkedDictionary<string, BundleFile> Files { get; }

		public BundleIndex()
		{
			Dirs = new List<string>();
			Files = new LinkedDictionary<string, BundleFile>();
		}

		public BundleIndex(LinkedDictionary<string, object> json) : this()
		{
			foreach (object el in (IList<object>) json["dirs"])
				Dirs.Add((string) el);

			var files = (LinkedDictionary<string, object>) json["files"];
			foreach (string file in files.Keys)
			{
				var o = (LinkedDictionary<string, object>) files[file];
				// The size must be an integer in the JSON, because the parser returns long only
				// for integer literals and the cast fails on a double.
				Files[file] = new BundleFile(file, (string) o["hash"], (long) o["size"]);
			}
		}
	}
}
