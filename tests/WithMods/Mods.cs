// This test process loads the plugin with every optional mod installed.
using System.Runtime.CompilerServices;

namespace Drinkable.Tests
{
    internal static class Mods
    {
        [ModuleInitializer]
        internal static void Install() =>
            Game.Mods = new[] { "Frailty", "CustomHUD", "TerminalFormatter", "MrovLib", "AdvancedCompany", "SnatchinBracken" };
    }
}
