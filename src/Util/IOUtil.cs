/*
 * Starts a background thread that reads a process output stream line by line, logging each line
 * and passing it to a callback until end of stream.
 */
using System;
using System.IO;
using System.Threading;

namespace LauncherLoaderWinForms.Util
{
	public static class IOUtil
	{
		public delegate void LineCallback(string line);

		public static void ReadProcessStream(StreamReader reader, string streamName, LineCallback callback)
		{
			new Thread(delegate()
			{
				while (true)
				{
					try
					{
						string line = reader.ReadLine();
						if (line == null)
							break;

						Logger.Info(line);

						callback(line);
					}
					catch (Exception e)
					{
						Logger.Error("Failed to read line from std" + streamName, e);
					}
				}
			})
			{
				// Being a background thread, it does not keep the process alive on exit.
				Name = "std" + streamName + " reader",
				IsBackground = true
			}.Start();
		}
	}
}
