// Stand-in for EladsHUD+ (CustomHUD): its plugin, which puts its own HUD under the game's once the HUD exists.
using BepInEx;
using UnityEngine;

namespace CustomHUD {
    [BepInPlugin("me.eladnlg.customhud", "EladsHUD", "1.4.0")]
    public class Plugin : BaseUnityPlugin {
        private void Update() {
            if (CustomHUD_Mono.Instance != null) return;
            var hud = HUDManager.Instance;
            if (hud == null || hud.HUDContainer == null) return;
            var go = new GameObject("CustomHUD");
            go.transform.SetParent(hud.HUDContainer.transform, false);
            go.AddComponent<CustomHUD_Mono>();
        }
    }
}
