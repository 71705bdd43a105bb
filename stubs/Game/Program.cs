/*
 * Stand-in for the game's host program: loads both add-ons into the stand-in world and runs the
 * commands from the file named on the command line, or else from standard input, one a line.
 */
using System;
using System.IO;

namespace Game
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host host = new Host(Console.WriteLine);
            if (args.Length > 0)
            {
                using (StreamReader r = new StreamReader(args[0])) host.RunAll(r, true);
            }
            else host.RunAll(Console.In, Console.IsInputRedirected);
            return 0;
        }
    }
}
