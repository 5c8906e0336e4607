/*
 * Keeps store-bought drinks from being despawned when the ship is lost and stops them counting as
 * new scrap. The transpiler replaces the isScrap read in DespawnPropsAtEndOfRound, and in
 * AdvancedCompany's ProtectLoot when that is present, with a call to LostWithShip. A call to
 * another mod's LostWithShip found there is replaced too and stored in chained, so LostWithShip
 * can still ask it. Two small patches skip round scrap collection for store drinks and refresh a
 * drink's scan data when its scrap value changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using static HarmonyLib.AccessTools;

namespace Drinkable;

// When everyone dies the ship's scrap is lost. Drinks bought in the store are
// kept: the isScrap check in DespawnPropsAtEndOfRound is replaced by
// LostWithShip, and another mod's LostWithShip found there is chained.
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.DespawnPropsAtEndOfRound))]
internal static class ToolPatches
{
    private static readonly FieldInfo itemProperties = Field(typeof(GrabbableObject), nameof(GrabbableObject.itemProperties));
    private static readonly FieldInfo isScrap = Field(typeof(Item), nameof(Item.isScrap));
    // Takes the place of the isScrap load or of another mod's LostWithShip call
    private static readonly MethodInfo ours = Method(typeof(ToolPatches), nameof(LostWithShip));
    /// <summary>
    /// Another mod's LostWithShip found by the transpiler. The last one found wins, and every
    /// method the transpiler rewrote shares it.
    /// </summary>
    private static System.Func<GrabbableObject, bool> chained;

    // AdvancedCompany's ProtectLoot gets the same scrap check.
    internal static void PatchAdvancedCompany(Harmony harmony)
    {
        try
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.potatoepet.AdvancedCompany", out BepInEx.PluginInfo info) || info.Instance == null)
                return;
            Type rm = info.Instance.GetType().Assembly.GetType("AdvancedCompany.Patches.RoundManager");
            MethodInfo method = rm != null ? Method(rm, "ProtectLoot") : null;
            if (method == null) return;
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ToolPatches), nameof(Transpiler)));
            Plugin.Log.LogInfo("AdvancedCompany found: bought drinks are kept when everyone dies (with its Save Loot perk too).");
        }
        catch (Exception e) { Plugin.Log.LogWarning("AdvancedCompany loot check: " + e.Message); }
    }

    // Bought drinks are not collected as new scrap for the round.
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.CollectNewScrapForThisRound))]
    [HarmonyPrefix]
    private static bool Collect(GrabbableObject scrapObject)
    {
        DrinkItem di = scrapObject != null ? scrapObject.GetComponent<DrinkItem>() : null;
        // Returning false skips the original method, so store drinks never enter the round's new
        // scrap.
        return di == null || !di.FromStore;
    }

    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.SetScrapValue))]
    [HarmonyPostfix]
    private static void ValueSet(GrabbableObject __instance)
    {
        DrinkItem di = __instance.GetComponent<DrinkItem>();
        if (di != null) di.RefreshScan();
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.DespawnPropsAtEndOfRound))]
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        int done = 0;
        for (int i = 0; i < list.Count; i++)
        {
            // The call consumes the GrabbableObject that the first ldfld would have used and
            // leaves a bool where isScrap was, so the following branch is unchanged.
            if (i < list.Count - 1 && list[i].LoadsField(itemProperties) && list[i + 1].LoadsField(isScrap))
            {
                list[i].opcode = System.Reflection.Emit.OpCodes.Call;
                list[i].operand = ours;
                list.RemoveAt(i + 1);
                done++;
            }
            else if ((list[i].opcode == System.Reflection.Emit.OpCodes.Call || list[i].opcode == System.Reflection.Emit.OpCodes.Callvirt)
                     && list[i].operand is MethodInfo m && m != ours
                     && m.Name == "LostWithShip" && m.IsStatic && m.ReturnType == typeof(bool)
                     && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(GrabbableObject))
            {
                // If the method cannot be bound as Func<GrabbableObject, bool>, that call is left
                // as it is.
                try { chained = (System.Func<GrabbableObject, bool>)System.Delegate.CreateDelegate(typeof(System.Func<GrabbableObject, bool>), m); }
                catch { continue; }
                list[i].opcode = System.Reflection.Emit.OpCodes.Call;
                list[i].operand = ours;
                done++;
            }
        }
        // Zero means neither pattern was found, and the method is returned unchanged.
        if (done == 0) Plugin.Log.LogWarning("Could not find the scrap check in DespawnPropsAtEndOfRound: bought drinks will be lost if everyone dies.");
        return list;
    }

    public static bool LostWithShip(GrabbableObject g)
    {
        // False means the object is kept, so null objects, items without properties and non-scrap
        // are never despawned here.
        if (g == null || g.itemProperties == null) return false;
        if (!g.itemProperties.isScrap) return false;
        // A drink from the store is kept; chain only for a mod's mark on other scrap
        DrinkItem di = g.GetComponent<DrinkItem>();
        if (di != null && di.FromStore) return false;
        // An exception in the chained check falls through to true, the plain scrap result.
        if (chained != null) try { return chained(g); } catch { }
        return true;
    }
}
