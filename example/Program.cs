// The start: runs the game's host around the plug-in; standard input gives the menu and console commands.
using System;
using System.IO;

namespace BangBangExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string language = "English";
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--language") language = args[i + 1];

            var host = new Host(Directory.GetCurrentDirectory(), language);
            host.Start();
            string line;
            while (!host.Ended && (line = Console.ReadLine()) != null) host.Line(line);
            host.Quit();
            return 0;
        }
    }
}
