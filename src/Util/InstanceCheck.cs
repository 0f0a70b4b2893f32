/*
 * Detects another running instance by trying to own a machine-wide named mutex without waiting.
 */
using System;
using System.Threading;

namespace LauncherLoaderWinForms.Util
{
	public static class InstanceCheck
	{
		private static readonly Mutex Mutex = new Mutex(true, "{30117EC8-64BF-4D3F-8DBE-5AA90D7C0BA3}");

		public static bool IsAnotherInstanceRunning()
		{
			// A zero timeout makes WaitOne return false at once when another process owns the
			// mutex.
			return !Mutex.WaitOne(TimeSpan.Zero, true);
		}
	}
}
