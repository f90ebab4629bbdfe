// The start: `dotnet run --project stubs/Host -- [--frames N] [--game-dir DIR] [game arguments]`. Loads
// every plug-in, starts the game's stand-in world, runs N frames, then reads the player's input from
// standard input, a line at a time (see Loader.Input), until the input ends, says "quit" or the game
// quits. The game's own arguments (-savedir DIR, ...) stay on the command line, where the game reads them.
using System;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int frames = 60;
            string dir = "game";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--frames" && i + 1 < args.Length) frames = int.Parse(args[++i]);
                else if (args[i] == "--game-dir" && i + 1 < args.Length) dir = args[++i];
                else if (args[i].StartsWith("-") && !args[i].StartsWith("--")) { if (i + 1 < args.Length && !args[i + 1].StartsWith("-")) i++; }
                else { System.Console.Error.WriteLine("usage: Host [--frames N] [--game-dir DIR] [-savedir DIR ...] < input"); return 2; }
            }
            Loader.Start(dir);
            if (!UnityEngine.Application.isQuitting) Loader.RunFrames(frames);
            string line;
            while (!UnityEngine.Application.isQuitting && (line = System.Console.In.ReadLine()) != null)
                if (!Loader.Input(line)) break;
            return 0;
        }
    }
}
