/*
 * Matches a whole string against a glob in which * stands for any run of characters and ? for
 * exactly one.
 */
using System;
using System.Text.RegularExpressions;

namespace LauncherLoaderWinForms.Util
{
	public static class Wildcards
	{
		public static bool IsMatch(string value, string pattern)
		{
			return Regex.IsMatch(value, ToRegex(pattern));
		}

		private static string ToRegex(string value)
		{
			// Escaping first keeps other characters literal: "*.log" becomes ^.*\.log$, so "a.log"
			// matches and "a.log.old" does not.
			return "^" + Regex.Escape(value).Replace("\\?", ".").Replace("\\*", ".*") + "$";
		}
	}
}
