/*
 * Keeps store-bought drinks from being lost or recounted at the end of a round. A transpiler swaps
 * the isScrap checks in DespawnPropsAtEndOfRound for calls to LostWithShip, and does the same in
 * AdvancedCompany's ProtectLoot when present. LostWithShip returns false for bought drinks and
 * otherwise defers to another mod's LostWithShip found in that code. Two further patches skip
 * bought drinks when new scrap is collected and refresh a drink's scan data after its scrap value
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace DrinkableSoda;

[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.DespawnPropsAtEndOfRound))]
static class ToolPatches
{
    // Vanilla destroys scrap when the whole crew dies; bought drinks are kept. Every
    // itemProperties.isScrap check becomes a call to LostWithShip, and another mod's LostWithShip
    // already patched in there is chained behind ours.
    static Func<GrabbableObject, bool> chained;
    static readonly FieldInfo itemProperties = AccessTools.Field(typeof(GrabbableObject), nameof(GrabbableObject.itemProperties));
    static readonly FieldInfo isScrap = AccessTools.Field(typeof(Item), nameof(Item.isScrap));
    static readonly MethodInfo ours = AccessTools.Method(typeof(ToolPatches), nameof(LostWithShip));

    internal static void PatchAdvancedCompany(Harmony harmony)
    {
        try
        {
            if (!Chainloader.PluginInfos.TryGetValue("com.potatoepet.AdvancedCompany", out var info) ||
                info.Instance == null) return;
            var rm = info.Instance.GetType().Assembly.GetType("AdvancedCompany.Patches.RoundManager");
            // ProtectLoot gets the same transpiler, so its isScrap checks also go through
            // LostWithShip.
            var original = rm != null ? AccessTools.Method(rm, "ProtectLoot") : null;
            if (original == null) return;
            harmony.Patch(original, transpiler: new HarmonyMethod(typeof(ToolPatches), nameof(Transpiler)));
            Plugin.Log.LogInfo("AdvancedCompany found: bought drinks are kept when everyone dies (with its Save Loot perk too).");
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"AdvancedCompany loot check: {e.Message}"); }
    }

    // Bought drinks are not collected as new scrap for the round
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.CollectNewScrapForThisRound))]
    [HarmonyPrefix]
    static bool Collect(GrabbableObject scrapObject)
    {
        var d = scrapObject != null ? scrapObject.GetComponent<Drinkable>() : null;
        // Returning false skips the vanilla method for bought drinks; a null object or a non-drink
        // lets it run.
        return d == null || !d.FromStore;
    }

    // A drink refreshes its scan data when its scrap value changes
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.SetScrapValue))]
    [HarmonyPostfix]
    static void ValueSet(GrabbableObject __instance)
    {
        var d = __instance.GetComponent<Drinkable>();
        if (d != null) d.RefreshScan();
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.DespawnPropsAtEndOfRound))]
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        int swapped = 0;
        for (int i = 0; i < code.Count; i++)
        {
            // Loading itemProperties and then isScrap takes a GrabbableObject off the stack and
            // leaves a bool; a static call to LostWithShip has the same stack effect, so the pair
            // becomes one call.
            if (i < code.Count - 1 && code[i].LoadsField(itemProperties) && code[i + 1].LoadsField(isScrap))
            {
                code[i].opcode = OpCodes.Call;
                code[i].operand = ours;
                code.RemoveAt(i + 1);
                swapped++;
                continue;
            }
            if (code[i].opcode == OpCodes.Call || code[i].opcode == OpCodes.Callvirt)
            {
                var m = code[i].operand as MethodInfo;
                // A call like this is another mod's replacement from an earlier transpiler: it
                // becomes chained and is redirected to ours, so ours runs first; if the delegate
                // can't be made, the call is left as it was.
                if (m != null && m != ours && m.Name == nameof(LostWithShip) && m.IsStatic &&
                    m.ReturnType == typeof(bool) && m.GetParameters().Length == 1 &&
                    m.GetParameters()[0].ParameterType == typeof(GrabbableObject))
                {
                    try { chained = (Func<GrabbableObject, bool>)System.Delegate.CreateDelegate(
                        typeof(Func<GrabbableObject, bool>), m); }
                    catch { continue; }
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = ours;
                    swapped++;
                }
            }
        }
        if (swapped == 0) Plugin.Log.LogWarning("Could not find the scrap check in DespawnPropsAtEndOfRound: bought drinks will be lost if everyone dies.");
        return code;
    }

    // public: other mods can chain their own loot check onto it
    public static bool LostWithShip(GrabbableObject g)
    {
        // true means the object is lost with the ship; null objects and non-scrap are kept, as
        // under the vanilla isScrap check.
        if (g == null || g.itemProperties == null) return false;
        if (!g.itemProperties.isScrap) return false;
        var d = g.GetComponent<Drinkable>();
        if (d != null && d.FromStore) return false;
        // A chained check that throws is ignored, and the object falls back to being lost, as
        // vanilla scrap would be.
        if (chained != null) try { return chained(g); } catch { }
        return true;
    }
}
