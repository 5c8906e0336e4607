/*
 * Tints health and stamina bars to match active drink buffs. When the custom HUD plugin is loaded,
 * TryPatch finds its bar fields by reflection and adds a postfix to its per-player update. The
 * postfix fades the stamina bar toward the colour of the highest-priority stamina buff and the
 * health bar toward the healing buff's colour. UpdateVanilla does the same for the game's own
 * stamina meter. Colours and fade levels are kept in static fields, and the fade rates assume a
 * call every frame, so the tint eases in and out instead of switching at once.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Drinkable;

/// <summary>
/// EladsHUD+ draws its own health and stamina bars. When it is installed, those bars take
/// the colour of the active drink buffs, as the vanilla stamina meter does.
/// </summary>
internal static class EladsTint
{
    /// <summary>Stamina buffs; the first one active gives the bar its colour.</summary>
    private static readonly BuffKind[] staminaBuffs =
    {
        BuffKind.Exquisite, BuffKind.Adrenaline, BuffKind.Hydration, BuffKind.SecondWind,
        BuffKind.Endurance, BuffKind.Swift, BuffKind.WebRush, BuffKind.SugarRush, BuffKind.SugarMend,
        BuffKind.Brawn
    };

    private const string EladsGuid = "me.eladnlg.customhud";

    private static Color staminaColor = BuffInfo.Gold;
    private static Color healthColor = BuffInfo.Pink;

    private static FieldInfo healthBar, healthGroup, staminaBar, warnColor, colorLerp;
    /// <summary>
    /// Set when the second plugin whose GUID is listed in TryPatch is loaded; the postfix then
    /// blends from the health bar's current colour instead of the saved one.
    /// </summary>
    private static bool tzpPlus;
    private static Color originalHealth;
    /// <summary>
    /// Fade levels run from 0 to 1 at 2 per second, so a full fade in or out takes half a second.
    /// </summary>
    private static float staminaAmount, healthAmount;

    /// <summary>
    /// Lets the postfix notice a new HUD instance and sample its health colour again.
    /// </summary>
    private static object lastHud;

    internal static void TryPatch(Harmony harmony)
    {
        try
        {
            // If the plugin or its instance is missing, nothing is patched and the postfix never
            // runs.
            if (!Chainloader.PluginInfos.TryGetValue(EladsGuid, out BepInEx.PluginInfo info) || info.Instance == null)
            {
                return;
            }

            Type hud = info.Instance.GetType().Assembly.GetType("CustomHUD_Mono");
            if (hud == null)
            {
                return;
            }

            healthBar = AccessTools.Field(hud, "healthBar");
            healthGroup = AccessTools.Field(hud, "healthGroup");
            staminaBar = AccessTools.Field(hud, "staminaBar");
            warnColor = AccessTools.Field(hud, "staminaWarnColor");
            colorLerp = AccessTools.Field(hud, "colorLerp");
            MethodInfo update = AccessTools.Method(hud, "UpdateFromPlayer");
            // The update method and both bars are required; the health group, warning colour and
            // blend fields are optional and are checked for null in the postfix.
            if (update == null || healthBar == null || staminaBar == null)
            {
                return;
            }

            tzpPlus = Chainloader.PluginInfos.ContainsKey("Miles.TZPPlus");
            // Ordered after the second plugin's patch, so this tint is applied on top of the
            // colours it sets.
            harmony.Patch(update, postfix: new HarmonyMethod(typeof(EladsTint), nameof(Postfix)) { priority = Priority.Normal, after = new[] { "Miles.TZPPlus" } });
            Plugin.Log.LogInfo("EladsHUD+ found: its bars change color with drink buffs.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("EladsHUD+ bar colors: " + e.Message);
        }
    }

    /// <summary>The first active stamina buff, or null when none is active or tinting is off.</summary>
    private static BuffKind? TopStamina()
    {
        SodaConfig c = SodaConfig.Instance;
        if (c == null || !c.TintStamina.Value)
        {
            return null;
        }

        // Array order sets priority: with both Swift and Brawn active, the bar takes Swift's
        // colour.
        foreach (BuffKind k in staminaBuffs)
        {
            if (Buffs.Has(k))
            {
                return k;
            }
        }

        return null;
    }

    // Vanilla's own stamina meter and its original colour.
    private static Image vanillaMeter;
    private static Color vanillaColor, vanillaTint = BuffInfo.Gold;
    private static float vanillaAmount;

    internal static void UpdateVanilla(PlayerControllerB me)
    {
        try
        {
            Image meter = me.sprintMeterUI;
            if (meter == null)
            {
                return;
            }

            // A new meter instance has its own colour sampled as the base, and its fade restarts
            // from zero.
            if (meter != vanillaMeter)
            {
                vanillaMeter = meter;
                vanillaColor = meter.color;
                vanillaAmount = 0f;
            }

            BuffKind? top = TopStamina();
            if (top.HasValue)
            {
                // Each frame moves 4 × deltaTime of the way toward the buff colour, about 7
                // percent at 60 frames a second. With no buff, the last colour is kept while the
                // tint fades out.
                vanillaTint = Color.Lerp(vanillaTint, BuffInfo.Color(top.Value), 4f * Time.deltaTime);
            }

            float before = vanillaAmount;
            vanillaAmount = Mathf.MoveTowards(vanillaAmount, top.HasValue ? 1f : 0f, 2f * Time.deltaTime);
            // The colour is still written on the frame the fade reaches zero, which restores the
            // original colour exactly; after that the meter is left alone.
            if (vanillaAmount > 0f || before > 0f)
            {
                // The base alpha is kept, so only the hue changes.
                meter.color = Color.Lerp(vanillaColor, new Color(vanillaTint.r, vanillaTint.g, vanillaTint.b, vanillaColor.a), vanillaAmount);
            }
        }
        catch
        {
        }
    }

    private static void Postfix(object __instance)
    {
        try
        {
            SodaConfig c = SodaConfig.Instance;
            if (c == null)
            {
                return;
            }

            float dt = Time.deltaTime;
            BuffKind? top = TopStamina();
            if (top.HasValue)
            {
                staminaColor = Color.Lerp(staminaColor, BuffInfo.Color(top.Value), 4f * dt);
            }

            staminaAmount = Mathf.MoveTowards(staminaAmount, top.HasValue ? 1f : 0f, 2f * dt);

            // Once the fade reaches zero the stamina bar is no longer written, and it keeps
            // whatever colour the HUD gives it.
            if (staminaAmount > 0f)
            {
                Image stamina = staminaBar.GetValue(__instance) as Image;
                if (stamina != null)
                {
                    Color warn = warnColor != null ? (Color)warnColor.GetValue(__instance) : Color.red;
                    float lerp = colorLerp != null ? Convert.ToSingle(colorLerp.GetValue(__instance)) : 0f;
                    // The buff colour is first mixed with the HUD's warning colour by the HUD's
                    // own blend value, then laid over the bar's current colour by the fade level.
                    stamina.color = Color.Lerp(stamina.color, Color.Lerp(staminaColor, warn, lerp), staminaAmount);
                }
            }

            Image health = healthBar.GetValue(__instance) as Image;
            if (health == null)
            {
                return;
            }

            if (__instance != lastHud)
            {
                lastHud = __instance;
                originalHealth = health.color;
            }

            bool mend = Buffs.Has(BuffKind.SugarMend);
            // Health is tinted only when the health-tint setting is on and SugarMend or
            // Equivalence is active; SugarMend's colour wins when both are.
            bool tintHealth = c.TintHealth.Value && (mend || Buffs.Has(BuffKind.Equivalence));
            if (tintHealth)
            {
                healthColor = Color.Lerp(healthColor, BuffInfo.Color(mend ? BuffKind.SugarMend : BuffKind.Equivalence), 4f * dt);
            }

            healthAmount = Mathf.MoveTowards(healthAmount, tintHealth ? 1f : 0f, 2f * dt);
            // With the second plugin loaded, the base is whatever colour it set this frame;
            // otherwise it is the colour saved on the first frame of this HUD instance.
            Color baseColor = tzpPlus ? health.color : originalHealth;
            // This is written on every call, so at a fade of zero the bar returns exactly to its
            // base colour.
            health.color = Color.Lerp(baseColor, healthColor, healthAmount);
            if (healthAmount > 0f && healthGroup != null)
            {
                CanvasGroup group = healthGroup.GetValue(__instance) as CanvasGroup;
                if (group != null)
                {
                    // The group's alpha is raised to at least the fade level, so a hidden health
                    // bar shows while it is tinted.
                    group.alpha = Mathf.Max(group.alpha, healthAmount);
                }
            }
        }
        catch
        {
        }
    }
}
