// Stand-in for MrovLib: the library plugin, listed by the loader under "MrovLib".
using BepInEx;

namespace MrovLib {
    [BepInPlugin("MrovLib", "MrovLib", "0.2.0")]
    public class Plugin : BaseUnityPlugin {
    }
}
