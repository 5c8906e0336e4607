// Stand-in for FrailtyPlus (injury mod): its public API and the condition types.
using System;
using System.Collections.Generic;
using Frailty.Manager;
using GameNetcodeStuff;

namespace Frailty {
    /// <summary>Condition kinds. Painkillers, Adrenaline and Splinted (11-13) help; the rest are injuries.</summary>
    public enum ConditionType {
        Bleeding = 0,
        Slipping = 1,      // a wound that keeps bleeding for bleedTime seconds
        Numb = 2,
        BrokenLeg = 3,
        Painkillers = 11,
        Adrenaline = 12,
        Splinted = 13
    }

    public static class FrailtyApi {
        /// <summary>Every new debuff's time is multiplied by what each of these returns.</summary>
        public static readonly List<Func<float>> NewDebuffTimeScale = new List<Func<float>>();

        /// <summary>The local player got hurt: player, damage taken, cause, fall damage.</summary>
        public static event Action<PlayerControllerB, int, CauseOfDeath, bool> LocalPlayerHurt;

        /// <summary>The local player gained a debuff lasting this many (scaled) seconds.</summary>
        public static event Action<ConditionType, float> LocalDebuffGained;

        /// <summary>The local player's conditions; null before the mod has started.</summary>
        public static ConditionManager Local => ConditionManager.Instance;

        public static bool Has(ConditionType type) => Local != null && Local.Has(type);

        /// <summary>Takes the local player's current health as legitimate, even while bleeding.</summary>
        public static void AcceptHealth() => Local?.AcceptHealth();

        /// <summary>Removes every injury of the local player.</summary>
        public static void CureAll() => Local?.CureAll();

        internal static float DebuffScale() {
            float scale = 1f;
            foreach (var f in NewDebuffTimeScale.ToArray()) {
                try { scale *= f(); } catch { }
            }
            return Math.Max(0f, scale);
        }

        internal static void RaiseHurt(PlayerControllerB player, int taken, CauseOfDeath cause, bool fall) =>
            LocalPlayerHurt?.Invoke(player, taken, cause, fall);

        internal static void RaiseDebuffGained(ConditionType type, float seconds) =>
            LocalDebuffGained?.Invoke(type, seconds);
    }
}
