// The settings file: a player's file from an earlier build (a value under an old name, sections of
// no setting) is read at the start and written back in the listed order.
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using Xunit;

namespace Drinkable.Tests
{
    /// <summary>
    /// Writes a player's settings file into the config folder through the Game.BeforeStart hook, so
    /// the mod reads it at start-up. The tests then check that a value stored under an old key is
    /// moved to its current key, that unknown sections are kept after the listed ones, and that
    /// another plugin's file keeps the loader's own ordering.
    /// </summary>
    public class SettingsFileTests
    {
        /// <summary>
        /// The module initializer runs once when the test assembly loads, before any test, so the
        /// hook is already in place for the first NewLobby.
        /// </summary>
        [ModuleInitializer]
        internal static void PlayersFile() => Game.BeforeStart += config => File.WriteAllText(
            Path.Combine(config, "Fizzwright.Drinkable.cfg"),
            "[Soda Machine]\nHunch Soda machine base price = 75\n\n[Zed]\nKept = 2\n\n[Old stuff]\nKept = 1\n");

        /// <summary>
        /// Returns only the section header lines, in the order they appear in the file.
        /// </summary>
        private static string[] Sections(string file) =>
            File.ReadAllLines(file).Where(l => l.StartsWith("[")).ToArray();

        [Fact]
        public void OrphanUnderAnOldNameMovesAndOthersAreKeptAfterTheListedSections()
        {
            Game.NewLobby();
            string file = Path.Combine(BepInEx.Paths.ConfigPath, "Fizzwright.Drinkable.cfg");
            string text = File.ReadAllText(file);

            Assert.Equal(75, SodaConfig.Instance.MachineBaseHunch.Value);
            Assert.Contains("\nHunch Soda machine price = 75", text);
            Assert.DoesNotContain("base price", text);
            // Unknown sections come after the listed ones in sorted order, so [Old stuff] precedes
            // [Zed] even though the player's file had [Zed] first.
            Assert.Equal(ConfigOrder.Order.Select(s => "[" + s + "]").Concat(new[] { "[Old stuff]", "[Zed]" }), Sections(file));
            Assert.Contains("[Old stuff]\n\nKept = 1\n", text.Replace("\r", ""));
            Assert.Contains("## Store price.\n# Setting type: Int32\n# Default value: 70\n# Acceptable value range: From 1 to 9999\nPeach Soda = 70", text.Replace("\r", ""));
        }

        [Fact]
        public void AnotherPluginsFileIsSavedTheLoadersWay()
        {
            Game.NewLobby();
            string file = Path.Combine(BepInEx.Paths.ConfigPath, "other.cfg");
            var other = new ConfigFile(file, false, null);
            other.Bind("General", "A", 1, "a");
            other.Bind("Display", "B", 2, "b");
            // A file that the mod does not own is written with sorted sections: Display before
            // General, although General was bound first.
            Assert.Equal(new[] { "[Display]", "[General]" }, Sections(file));
        }
    }
}
