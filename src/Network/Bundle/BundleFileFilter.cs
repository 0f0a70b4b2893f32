/*
 * Splits a newline-separated text into exact paths and wildcard patterns, then answers whether a
 * relative path is listed by either.
 */
using System.Collections.Generic;
using System.Linq;
using LauncherLoaderWinForms.Util;

namespace LauncherLoaderWinForms.Network.Bundle
{
	public class BundleFileFilter
	{
		private readonly ICollection<string> _entries = new HashSet<string>();
		private readonly IList<string> _wildcards = new List<string>();

		public BundleFileFilter(string data)
		{
			foreach (string line in data.Split('\n'))
			{
				// Trimming also removes the trailing '\r' of CRLF text, and blank lines are
				// skipped.
				string l = line.Trim();
				if (l.Length == 0)
					continue;

				// Lines containing * or ? are tested through Wildcards; all others need an exact,
				// case-sensitive match.
				if (l.Contains('*') || l.Contains('?'))
					_wildcards.Add(l);
				else
					_entries.Add(l);
			}
		}

		public bool Matches(string file)
		{
			return _entries.Contains(file) || _wildcards.Any(w => Wildcards.IsMatch(file, w));
		}
	}
}
