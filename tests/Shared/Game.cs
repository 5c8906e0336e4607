// Test helper: starts the plugin once per test process through the host's loader, opens lobbies
// and acts as the game would. Tests in a process share the plugin's static state, so they run
// one at a time.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Drinkable.Tests
{
    public static class Game
    {
        private static readonly object gate = new object();
        public static string Run { get; private set; }

        // Loads the plugin (and the named optional mods) once for this process.
        public static void Start(params string[] mods)
        {
            lock (gate)
            {
                if (Run != null) return;
                Run = Path.Combine(Path.GetTempPath(), "drinkable-tests-" + System.Guid.NewGuid().ToString("N"));
                BepInEx.Paths.SetRoot(Run);
                BeforeStart?.Invoke(BepInEx.Paths.ConfigPath);
                Host.Loader.Start(Run, mods);
            }
        }

        // A fresh lobby as host with the plugin loaded; a frame passes so Starts run. The engine's
        // random numbers start from the same seed each time, so a run doesn't depend on the clock.
        public static void NewLobby(int players = 2)
        {
            Start(Mods);
            Random.InitState(1);
            Lobby.Open(players);
            Engine.Frame();
        }

        // Runs before the loader with the settings folder, to leave files there as a player's game would have.
        public static System.Action<string> BeforeStart;

        // The local player drinks a bought bottle of it to the end, as the game drives it.
        public static void Drink(string name)
        {
            Lobby.Give(Lobby.Local, name, 0);
            UnityEngine.InputSystem.InputSystem.Press("<Mouse>/leftButton");
            Engine.Run(3.4f);
        }

        // The optional mods this test project loads (set by the project's own helper).
        public static string[] Mods = new string[0];

        public static IEnumerable<LogLine> Errors =>
            BepInEx.Logging.Logger.Messages.Where(l => l.Level == LogLevel.Error || l.Level == LogLevel.Fatal);
    }
}
