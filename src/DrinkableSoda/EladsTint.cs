/*
 * Adds color tints for drink buffs to the EladsHUD+ stamina and health bars. TryPatch finds the
 * plugin's CustomHUD_Mono type by reflection, keeps handles to its bar fields and attaches Postfix
 * to UpdateFromPlayer. Postfix reads those handles each frame and moves two blend weights between
 * 0 and 1, so the tints fade in and out instead of switching at once. Errors are logged during
 * setup and ignored per frame, so the HUD keeps drawing.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace DrinkableSoda
{
    // EladsHUD+ sets its health and stamina colors on every update. This patch runs after it,
    // so the buff colors are laid on top of them.
    // Only used when EladsHUD+ is installed; otherwise nothing happens.
    internal static class EladsTint
    {
        private const string EladsGuid = "me.eladnlg.customhud";
        /// <summary>
        /// Only healthBar and staminaBar are required; when the other three are null, Postfix falls
        /// back to red, a lerp of 0, or skips the alpha change.
        /// </summary>
        private static FieldInfo healthBar, healthGroup, staminaBar, warnColor, colorLerp;
        private static bool tzpPlus;

        private static Color staminaColor = BuffInfo.Gold;
        /// <summary>
        /// lastHud and originalHealth keep the health color first seen on a HUD instance, so the
        /// green is always blended from that base and does not build on itself frame after frame.
        /// </summary>
        private static object lastHud;
        private static Color originalHealth;
        /// <summary>
        /// Blend weights in the range 0 to 1, moved at 2 per second, so a full fade in or out takes
        /// half a second.
        /// </summary>
        private static float staminaAmount, healthAmount;

        /// <summary>
        /// Order matters: the first active buff in this list sets the stamina color.
        /// </summary>
        private static readonly BuffKind[] staminaBuffs =
        {
            BuffKind.Exquisite, BuffKind.BorrowedTime, BuffKind.Hydration, BuffKind.SecondWind,
            BuffKind.Endurance, BuffKind.Swift, BuffKind.WebRush, BuffKind.SugarRush,
            BuffKind.SugarMend, BuffKind.Brawn
        };

        internal static void TryPatch(Harmony harmony)
        {
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(EladsGuid, out var info) || info.Instance == null)
                    return;

                var type = info.Instance.GetType().Assembly.GetType("CustomHUD_Mono");
                if (type == null) return;

                healthBar = AccessTools.Field(type, "healthBar");
                healthGroup = AccessTools.Field(type, "healthGroup");
                staminaBar = AccessTools.Field(type, "staminaBar");
                warnColor = AccessTools.Field(type, "staminaWarnColor");
                colorLerp = AccessTools.Field(type, "colorLerp");
                var update = AccessTools.Method(type, "UpdateFromPlayer");
                // Missing optional fields do not stop the patch; without the method or either bar
                // it does nothing.
                if (update == null || healthBar == null || staminaBar == null) return;

                tzpPlus = Chainloader.PluginInfos.ContainsKey("Miles.TZPPlus");
                harmony.Patch(update, postfix: new HarmonyMethod(typeof(EladsTint), nameof(Postfix))
                    { priority = Priority.Normal, after = new[] { "Miles.TZPPlus" } });
                Plugin.Log.LogInfo("EladsHUD+ found: its bars change color with drink buffs.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("EladsHUD+ bar colors: " + e.Message); }
        }

        private static void Postfix(object __instance)
        {
            try
            {
                var cfg = SodaConfig.Instance;
                if (cfg == null) return;
                float step = Time.deltaTime;

                BuffKind? wanted = null;
                if (cfg.TintStamina.Value)
                    foreach (var k in staminaBuffs)
                        if (Buffs.Has(k)) { wanted = k; break; }
                if (wanted.HasValue)
                    staminaColor = Color.Lerp(staminaColor, BuffInfo.Color(wanted.Value), 4f * step);
                staminaAmount = Mathf.MoveTowards(staminaAmount, wanted.HasValue ? 1f : 0f, 2f * step);

                if (staminaAmount > 0f && staminaBar.GetValue(__instance) is Image stamina && stamina != null)
                {
                    Color warn = warnColor != null ? (Color)warnColor.GetValue(__instance) : Color.red;
                    float lerp = colorLerp != null ? Convert.ToSingle(colorLerp.GetValue(__instance)) : 0f;
                    // The target is the buff color pulled toward the warning color by colorLerp,
                    // then mixed into the bar's own color by staminaAmount; at 1 the target fully
                    // replaces it.
                    stamina.color = Color.Lerp(stamina.color, Color.Lerp(staminaColor, warn, lerp), staminaAmount);
                }

                // Health colors belong to EladsHUD+, except when Regen or Mending is active.
                if (!(healthBar.GetValue(__instance) is Image health) || health == null) return;
                // A different HUD instance takes a fresh base color.
                if (!ReferenceEquals(__instance, lastHud))
                {
                    lastHud = __instance;
                    originalHealth = health.color;
                }
                bool green = cfg.TintHealth.Value && (Buffs.Has(BuffKind.Regeneration) || Buffs.Has(BuffKind.SugarMend));
                healthAmount = Mathf.MoveTowards(healthAmount, green ? 1f : 0f, 2f * step);
                // With TZPPlus installed, tint from the bar's current color instead of the remembered one.
                Color lastColor = tzpPlus ? health.color : originalHealth;
                // At healthAmount 0 this writes the base color back to the bar.
                health.color = Color.Lerp(lastColor, BuffInfo.Green, healthAmount);
                // The group's alpha is raised to at least the tint weight, so a tinted bar is
                // never dimmer than the tint.
                if (healthAmount > 0f && healthGroup != null && healthGroup.GetValue(__instance) is CanvasGroup group && group != null)
                    group.alpha = Mathf.Max(group.alpha, healthAmount);
            }
            catch { }
        }
    }
}
