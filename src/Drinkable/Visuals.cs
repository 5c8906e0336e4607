/*
 * Drives the per-frame screen effects of active drinks and formats their remaining time.
 * Visuals.Update calls each effect's update in turn. StatusRow sends every buff to EladsHUD+'s
 * status row when that mod's API can be bound and reports itself available; otherwise it shows the
 * add-on's own icon grid.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace Drinkable;

// Per-frame updates of what the drink effects show on the screen.
internal static class Visuals
{
    internal static void Update(PlayerControllerB player)
    {
        StatusRow.Update();
        Compass.Update(player);
        SharpLight.Update(player);
        EladsTint.UpdateVanilla(player);
    }

    internal static string FormatTime(float s)
    {
        // Rounds up and clamps at zero: 45.1 gives "46s", 125 gives "2:05", 59.2 gives "1:00", and
        // a negative time gives "0s".
        int total = Mathf.CeilToInt(Mathf.Max(0f, s));
        if (total < 60) return total + "s";
        return $"{total / 60}:{total % 60:00}";
    }
}

// How the drink effects reach the screen: EladsHUD+'s own status row when it is
// there, our own icon grid otherwise.
internal static class StatusRow
{
    private const string EladsGuid = "me.eladnlg.customhud";
    private static bool checkedApi;
    /// <summary>
    /// Bound once to StatusApi.Show. It stays null when the mod, the method or the Available
    /// property is missing.
    /// </summary>
    private static Action<string, Sprite, bool, Color, string, Color, string, string> show;
    private static System.Reflection.PropertyInfo available;

    // CustomHUD.StatusApi, by reflection so EladsHUD+ is a soft dependency
    private static bool EladsAvailable()
    {
        if (!checkedApi)
        {
            // Set before the lookup, so a failed lookup is not retried every frame.
            checkedApi = true;
            try
            {
                if (Chainloader.PluginInfos.TryGetValue(EladsGuid, out PluginInfo info) && info.Instance != null)
                {
                    Type api = info.Instance.GetType().Assembly.GetType("CustomHUD.StatusApi");
                    System.Reflection.MethodInfo m = api?.GetMethod("Show",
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
                Plugin.Log.LogWarning("EladsHUD+ status row: " + e.Message);
                show = null;
            }
        }
        // Available is read on every call, so the display can switch between EladsHUD+ and the own
        // grid at run time; any error counts as not available.
        try { return show != null && (bool)available.GetValue(null); }
        catch { return false; }
    }

    internal static void Update()
    {
        if (EladsAvailable())
        {
            foreach (Buff b in Buffs.All)
            {
                bool isBuff = !Buffs.IsDebuff(b.kind);
                Color tint = BuffInfo.Color(b.kind);
                // Buffs get a stronger background than debuffs, 0.5 against 0.22 alpha. An ending
                // effect dims its icon to 0.55 alpha, and debuff icons are white.
                Color bg = new Color(tint.r, tint.g, tint.b, isBuff ? 0.5f : 0.22f);
                float iconAlpha = BuffInfo.Ending(b) ? 0.55f : 1f;
                Color icon = isBuff ? new Color(tint.r, tint.g, tint.b, iconAlpha) : new Color(1f, 1f, 1f, iconAlpha);
                show($"Drinkable.{b.kind}", BuffInfo.Icon(b), isBuff, bg, BuffInfo.Value(b), icon,
                    BuffInfo.Title(b), BuffInfo.Description(b.kind));
            }
            // Hides the own grid so the icons are not shown twice.
            IconGrid.Hide();
        }
        else IconGrid.Update();
    }

    internal static void HideOwn() => IconGrid.Hide();
}
