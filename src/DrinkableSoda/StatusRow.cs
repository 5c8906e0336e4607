/*
 * Shows each active buff as an icon with its remaining time. It hands the drawing to EladsHUD+'s
 * status API when that plugin is loaded and reports itself available, and to IconGrid otherwise.
 * The API's Show method and Available property are found by reflection on the first call only and
 * then cached. Update asks Available again on each call, so the display can switch between the two
 * without a restart.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;

namespace DrinkableSoda;

// The buff icons with their remaining time: through EladsHUD+'s status API when it is installed,
// otherwise in our own icon grid.
static class StatusRow
{
    const string EladsGuid = "me.eladnlg.customhud";
    /// <summary>
    /// Set on the first lookup, even a failed one, so reflection runs once; a missing plugin, type
    /// or member leaves show null for the rest of the session.
    /// </summary>
    static bool checkedApi;
    static Action<string, Sprite, bool, Color, string, Color, string, string> show;
    static PropertyInfo available;

    static bool EladsAvailable()
    {
        if (!checkedApi)
        {
            checkedApi = true;
            try
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(EladsGuid, out var info) && info.Instance != null)
                {
                    var api = info.Instance.GetType().Assembly.GetType("CustomHUD.StatusApi");
                    var m = api?.GetMethod("Show",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    available = api?.GetProperty("Available",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (m != null && available != null)
                        show = (Action<string, Sprite, bool, Color, string, Color, string, string>)
                            Delegate.CreateDelegate(typeof(Action<string, Sprite, bool, Color, string, Color, string, string>), m);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"EladsHUD+ status row: {e.Message}");
                show = null;
            }
        }
        // Available is read on every call rather than cached, and any exception while reading it
        // counts as not available.
        try { return show != null && (bool)available.GetValue(null); } catch { return false; }
    }

    internal static void Update()
    {
        // EladsHUD+ draws buffs and debuffs in its own status row
        if (EladsAvailable())
        {
            foreach (var buff in Buffs.All)
            {
                // Each buff is shown under the stable key "DrinkableSoda." plus its kind, with the
                // buff's title and description passed along.
                var good = !Buffs.IsDebuff(buff.kind);
                var c = BuffInfo.Color(buff.kind);
                // Panel in the buff's colour, fainter for debuffs
                var bg = new Color(c.r, c.g, c.b, good ? 0.5f : 0.22f);
                // The icon fades in the last five seconds; debuff icons stay white
                var iconAlpha = buff.Left <= 5f ? 0.55f : 1f;
                var tint = good ? new Color(c.r, c.g, c.b, iconAlpha) : new Color(1f, 1f, 1f, iconAlpha);
                show($"DrinkableSoda.{buff.kind}", Assets.Icon(buff.kind.ToString()), good, bg,
                    Visuals.FormatTime(buff.Left), tint, BuffInfo.Title(buff.kind), BuffInfo.Description(buff.kind));
            }
            // The own grid is hidden so the buffs are not drawn twice.
            IconGrid.Hide();
            return;
        }
        IconGrid.Update();
    }

    internal static void HideOwn() => IconGrid.Hide();
}
