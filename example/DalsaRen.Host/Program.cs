using System;
using UnityEngine;

namespace DalsaRen.Host
{
    /// <summary>
    /// Console host: builds the scene named by the first argument, then runs one command a line from
    /// standard input, with a frame after each.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var root = SceneBuilder.Build(args.Length > 0 ? args[0] : null);
            if (root == null) { Console.Error.WriteLine("Usage: dotnet run --project example/DalsaRen.Host -- tabletop|editor|characters"); return 1; }
            var console = new HostConsole(root);
            console.Run("frame 1"); Console.Write(console.Run("show")); Console.WriteLine(HostConsole.Help);
            string line;
            while (!console.Quit && (line = Console.ReadLine()) != null)
            {
                // Piped input is echoed so the output reads as a transcript.
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                Console.Write(console.Run(line));
            }
            return 0;
        }
    }
}
