// The start: loads the plugin the way the game's mod loader does, opens a lobby as host in the
// game stand-in and runs a few seconds of frames, printing the log.
// Usage: dotnet run --project examples/Host [-- [--run DIR] [--seconds N] [OptionalMod ...]]
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string run = Path.Combine(Directory.GetCurrentDirectory(), "run");
            float seconds = 3f;
            var optional = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--run" && i + 1 < args.Length) run = Path.GetFullPath(args[++i]);
                else if (args[i] == "--seconds" && i + 1 < args.Length) seconds = float.Parse(args[++i], CultureInfo.InvariantCulture);
                else optional.Add(args[i]);
            }
            BepInEx.Logging.Logger.ToConsole = true;
            Loader.Start(run, optional);
            Lobby.Open();
            Engine.Run(seconds);
            string settings = Path.Combine(BepInEx.Paths.ConfigPath, "Fizzwright.Drinkable.cfg");
            if (File.Exists(settings)) Console.WriteLine("Settings: " + settings);
            return 0;
        }
    }
}
