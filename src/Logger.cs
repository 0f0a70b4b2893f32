/*
 * Logger writes timestamped, level-tagged lines to the console, sending ERROR to standard error
 * and everything else to standard output. After CreateLogFile opens a file in a directory, the
 * same lines also go to that file through a synchronized writer kept in a static field.
 * CloseLogFile clears that field, so later calls log to the console only.
 */
using System;
using System.IO;
using System.Threading;

namespace LauncherLoaderWinForms
{
    /**
     * A logger with timestamps. Can mirror everything into a log file.
     */
    public static class Logger
    {
        /// <summary>
        /// Null until CreateLogFile runs and again after CloseLogFile, and Log checks for null
        /// before writing to the file.
        /// </summary>
        private static TextWriter _writer;

        /**
         * Logs an info message.
         */
        public static void Info(string message)
        {
            Log("INFO", message);
        }

        /**
         * Logs an error message.
         */
        public static void Error(string message, Exception e)
        {
            Log("ERROR", message + Environment.NewLine + e + Environment.NewLine + e.StackTrace);
        }

        private static void Log(string level, string message)
        {
            // Unnamed threads add nothing, so the line goes straight from timestamp to level.
            string threadPart = Thread.CurrentThread.Name == null ? "" : " [" + Thread.CurrentThread.Name + "]";
            string formatted = "[" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffK") + "]" + threadPart + " [" + level + "] " + message; // ISO 8601
            TextWriter stream = level.Equals("ERROR") ? Console.Error : Console.Out;
            stream.WriteLine(formatted);
            stream.Flush();

            // Reading the field once into a local means a CloseLogFile on another thread cannot
            // null it between the check and the writes.
            TextWriter writer = _writer;
            if (writer != null)
            {
                try
                {
                    writer.WriteLine(formatted);
                    writer.Flush();
                }
                catch (Exception e)
                {
                    // A failed file write goes to standard error and is not rethrown, so logging
                    // never throws from here.
                    Console.Error.WriteLine("Failed to print log line into the log file\n" + e);
                }
            }
        }

        /**
         * Creates the log file.
         */
        public static void CreateLogFile(string dir)
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            string path = dir + Path.DirectorySeparatorChar + today + ".log";
            int fileIndex = 1;
            // If "D.log" and "D-1.log" both exist, the loop tries "D-1" and then "D-2", and uses
            // "D-2.log".
            while (File.Exists(path))
            {
                path = dir + Path.DirectorySeparatorChar + today + "-" + (fileIndex++) + ".log";
            }
            _writer = TextWriter.Synchronized(new StreamWriter(new FileStream(path, FileMode.Create)));
        }

        /**
         * Closes the log file for good.
         */
        public static void CloseLogFile()
        {
            TextWriter writer = _writer;
            // The field is cleared before closing so new Log calls stop using this writer.
            _writer = null;
            if (writer != null)
            {
                writer.Close();
            }
        }
    }
}
