/*
 * Reports whether the operating system, not merely the running process, is 64-bit.
 */
using System;

namespace LauncherLoaderWinForms.Util
{
	public static class ArchitectureDetector
	{
		public static bool IsOs64Bit()
		{
			return Environment.Is64BitOperatingSystem;
		}
	}
}
