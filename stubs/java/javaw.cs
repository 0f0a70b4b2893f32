// Stand-in for the JRE's bin/javaw.exe, served in the update server stand-in's JRE bundles. It runs no Java:
// the launcher jar that it is given after -jar is a text file, whose lines it prints before it exits with 0.
using System;
using System.IO;
using System.Threading;

internal static class Javaw
{
    internal static int Main(string[] args)
    {
        foreach (string line in File.ReadAllLines(args[Array.IndexOf(args, "-jar") + 1]))
        {
            Console.WriteLine(line);
        }
        Thread.Sleep(1000); // the launcher's window stays a moment before the user closes it
        return 0;
    }
}
