// The start: `dotnet run --project stubs/Host -- [--frames N] [--game-dir DIR]`. Loads every plug-in,
// starts the game's stand-in world, runs N frames, then reads the player's input from standard input,
// a line at a time (see Loader.Input), until the input ends or says "quit".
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
                else { System.Console.Error.WriteLine("usage: Host [--frames N] [--game-dir DIR] < input"); return 2; }
            }
            Loader.Start(dir);
            Loader.RunFrames(frames);
            string line;
            while ((line = System.Console.In.ReadLine()) != null)
                if (!Loader.Input(line)) break;
            return 0;
        }
    }
}
