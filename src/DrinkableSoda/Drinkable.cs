using System.Collections;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace DrinkableSoda
{
    /// <summary>
    /// A drink's state on the item it belongs to: which drink it is and how much has been drunk.
    /// </summary>
    public class Drinkable : MonoBehaviour
    {
        public DrinkDef def;

        public GrabbableObject item;

        /// <summary>How many times this one has been drunk from.</summary>
        public int used;
        private ScanNodeProperties scan;
        private string scanHeader;
        private string scanSub;

        public bool Empty
        {
            get { return used >= def.MaxUses; }
        }
        public int UsesLeft
        {
            get { return Mathf.Max(0, def.MaxUses - used); }
        }

        /// <summary>
        /// Bought, not found: it has no scrap value.
        /// </summary>
        public bool FromStore
        {
            get { return item != null && item.scrapValue <= 0; }
        }

        internal static Drinkable For(GrabbableObject g)
        {
            if (g == null)
            {
                return null;
            }
            var existing = g.GetComponent<Drinkable>();
            if (existing != null)
            {
                return existing;
            }

            var def = DrinkDefs.Find(g.itemProperties);
            if (def == null)
            {
                return null;
            }

            var d = g.gameObject.AddComponent<Drinkable>();
            d.def = def;
            d.item = g;

            d.scan = g.GetComponentInChildren<ScanNodeProperties>(true);
            if (d.scan != null)
            {
                if (d.scan.headerText != null && d.scan.headerText.Contains("???"))
                {
                    d.scan.headerText = "Cheese soda";
                }
                d.scanHeader = d.scan.headerText;
            }

            // Any state already sent for it over the network.
            Net.ApplyPending(d);
            d.RefreshScan();
            return d;
        }

        /// <summary>Whoever drinks it, everyone shows the same number of uses left.</summary>
        internal void SetUsed(int value)
        {
            used = Mathf.Max(0, value);
            RefreshScan();

            var held = item;
            if (held != null && held.playerHeldBy != null)
            {
                var local = GameNetworkManager.Instance?.localPlayerController;
                if (held.playerHeldBy == local && held.playerHeldBy.currentlyHeldObjectServer == held)
                {
                    Drinking.SetTips(this);
                }
            }
        }

        /// <summary>The node type it came with, put back once it is no longer a store bottle.</summary>
        private int scanNodeType = -1;

        /// <summary>Keeps the scan node in step with the bottle: a store bottle scans as node type 0
        /// with no value shown, and the header shows how much is left.</summary>
        internal void RefreshScan()
        {
            if (scan == null)
            {
                return;
            }

            if (scanNodeType < 0)
            {
                scanNodeType = scan.nodeType;
            }

            if (FromStore)
            {
                if (scan.nodeType != 0)
                {
                    scan.nodeType = 0;
                    scanSub = scan.subText;
                }
                scan.subText = "";
            }
            else if (scan.nodeType != scanNodeType)
            {
                scan.nodeType = scanNodeType;
                // Only what this mod cleared is put back.
                if (scanSub != null && string.IsNullOrEmpty(scan.subText))
                {
                    scan.subText = scanSub;
                }
            }

            // Its name plus the state it is in ("Empty Red soda", "Pill bottle
            // (1 use left)").
            var header = scanHeader ?? def.itemName;
            if (Empty)
            {
                scan.headerText = "Empty " + header;
            }
            else if (def.pill)
            {
                scan.headerText = header + " (" + UsesLeft + (UsesLeft == 1 ? " use left)" : " uses left)");
            }
            else
            {
                scan.headerText = header;
            }
        }
    }

    /// <summary>
    /// Drinking a held drink: hold it and [LMB].
    /// </summary>
    internal static class Drinking
    {
        internal static bool Busy;
        private static SodaConfig C => SodaConfig.Instance;

        /// <summary>Pills go down in half the time of a drink.</summary>
        internal static float DrinkTime(DrinkDef d)
        {
            return d.pill ? 1.6f : 3.2f;
        }

        internal static void SetTips(Drinkable d)
        {
            try
            {
                var tips = d.def.enabled() && !d.Empty ? new[] { d.def.Tip(d.UsesLeft) } : new string[0];
                HUDManager.Instance.ChangeControlTipMultiple(tips, true, d.item.itemProperties);
            }
            catch
            {
            }
        }

        internal static bool TryUse(GrabbableObject item)
        {
            var d = Drinkable.For(item);
            if (d == null || !d.def.enabled())
            {
                return false;
            }
            if (Busy || d.Empty)
            {
                return true;
            }

            var player = item.playerHeldBy;
            if (player == null || player != GameNetworkManager.Instance.localPlayerController || player.isPlayerDead)
            {
                return true;
            }

            Plugin.Instance.StartCoroutine(Drink(player, d));
            return true;
        }

        private static IEnumerator Drink(PlayerControllerB player, Drinkable d)
        {
            Busy = true;

            var item = d.item;
            float time = DrinkTime(d.def);

            player.activatingItem = true;
            player.playerBodyAnimator.SetBool("useTZPItem", true);

            // The gulps for a drink, the shake for the pills.
            Sfx.Play(player, d.def.pill);
            Net.SendDrink(item, d.def.pill);

            // Noise that enemies can hear.
            if (C.NoiseRange.Value > 0f)
            {
                RoundManager.Instance.PlayAudibleNoise(item.transform.position, C.NoiseRange.Value, 0.5f, 0, item.isInElevator && StartOfRound.Instance.hangarDoorsClosed, 0);
            }

            // While drinking, a buff of its own; the pills have none.
            BuffKind? during = null;
            if (!d.def.pill)
            {
                during = d.def.id == DrinkId.Harvest ? BuffKind.Savouring : BuffKind.Sipping;
            }
            if (during != null)
            {
                Buffs.Add(during.Value, time);
            }

            // The bottle can be dropped, pocketed or switched away from mid-drink: that cancels
            // it, with no effect and no use.
            bool cancelled = false;
            float t = 0f;

            while (t < time)
            {
                yield return null;
                t += Time.deltaTime;

                if (player == null || player.isPlayerDead || item == null
                    || item.playerHeldBy != player || item.isPocketed
                    || player.currentlyHeldObjectServer != item)
                {
                    cancelled = true;
                    break;
                }

            }

            if (player != null)
            {
                player.playerBodyAnimator.SetBool("useTZPItem", false);
                player.activatingItem = false;
            }
            if (during != null)
            {
                Buffs.Remove(during.Value);
            }

            Busy = false;

            if (cancelled || player == null || player.isPlayerDead)
            {
                Sfx.Stop(player);
                yield break;
            }

            // What it does to you.
            try
            {
                Effects.Apply(player, d.def);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Drink effects: " + e);
            }

            Consume(player, d);
        }

        /// <summary>One use has been taken: the new count and what the bottle is now worth go
        /// out to everyone.</summary>
        private static void Consume(PlayerControllerB player, Drinkable d)
        {
            int used = d.used + 1;

            // A store bottle, once empty, is gone.
            if (used >= d.def.MaxUses && d.FromStore)
            {
                player.DespawnHeldObject();
                return;
            }

            // An empty found bottle still sells, for part of what it was worth.
            int worth = d.item.scrapValue;
            if (used >= d.def.MaxUses && !d.FromStore)
            {
                worth = Mathf.Max(1, Mathf.RoundToInt(d.item.scrapValue * Mathf.Clamp01(C.EmptyValuePercent.Value / 100f)));
            }
            Net.SendState(d.item, used, worth);
        }
    }

    /// <summary>
    /// The sounds of drinking, played on the player and over their walkie.
    /// </summary>
    internal static class Sfx
    {
        internal static void Play(PlayerControllerB player, bool pill)
        {
            if (player == null || player.itemAudio == null)
            {
                return;
            }

            var clip = Assets.Sound(pill ? "Pill_Shake" : "Soda_Drink_tight");
            if (clip == null)
            {
                return;
            }

            // From the player, so it follows them; over the walkie too.
            player.itemAudio.PlayOneShot(clip, 1f);
            WalkieTalkie.TransmitOneShotAudio(player.itemAudio, clip, 1f);
        }

        internal static void Stop(PlayerControllerB player)
        {
        }
    }

    /// <summary>Each drink's effect.</summary>
    internal static class Effects
    {
        private static SodaConfig C => SodaConfig.Instance;

        internal static void Apply(PlayerControllerB player, DrinkDef d)
        {
            switch (d.id)
            {
                case DrinkId.RedSoda:
                {
                    var rush = Buffs.Add(BuffKind.SugarRush, C.RushTime.Value);
                    rush.crashAfter = C.CrashTime.Value;
                    Buffs.Remove(BuffKind.SugarCrash);
                    break;
                }
                case DrinkId.Web:
                {
                    var rush = Buffs.Add(BuffKind.WebRush, C.WebTime.Value);
                    rush.crashAfter = C.WebCrashTime.Value;
                    Buffs.Remove(BuffKind.SugarCrash);
                    break;
                }
                case DrinkId.Pills:
                {
                    // Frailty's injuries are cured if it is installed, and the game's own TZP
                    // effect too.
                    if (FrailtyBridge.Installed)
                    {
                        FrailtyBridge.CurePillInjuries();
                    }
                    Effects.CureVanillaTzp(player);

                    Buffs.Add(BuffKind.Numb, C.NumbTime.Value);
                    if (C.PillHeal.Value > 0f)
                    {
                        Heal(BuffKind.Regeneration, C.PillHeal.Value, C.PillHealTime.Value);
                    }
                    break;
                }
                case DrinkId.Alt:
                {
                    Heal(BuffKind.SugarMend, C.MendHeal.Value, C.MendTime.Value);
                    break;
                }
                case DrinkId.Generic:
                {
                    if (Buffs.Has(BuffKind.Swift) || Buffs.Has(BuffKind.Spring) || Buffs.Has(BuffKind.SecondWind) || Buffs.Has(BuffKind.Endurance))
                    {
                        Buffs.Add(BuffKind.Hyponatremia, C.HypoTime.Value);
                    }
                    float roll = UnityEngine.Random.value;
                    float clean = Mathf.Clamp01(C.GenericCureChance.Value);
                    if (roll < clean)
                    {
                        CureAll(player);
                    }
                    else
                    {
                        var dirty = new[] { BuffKind.Tipsy, BuffKind.Stumble, BuffKind.Fizzy, BuffKind.Searing };
                        Buffs.Add(dirty[Mathf.Clamp((int)((roll - clean) / Mathf.Max(0.0001f, 1f - clean) * dirty.Length), 0, dirty.Length - 1)], C.GenericTime.Value);
                    }
                    break;
                }
                case DrinkId.Jim:
                {
                    Buffs.Add(BuffKind.Brawn, C.BrawnTime.Value);
                    break;
                }
                case DrinkId.Sakura:
                {
                    Buffs.Add(BuffKind.SharpSight, C.SharpTime.Value);
                    break;
                }
                case DrinkId.Vanilla:
                {
                    Buffs.Add(BuffKind.Exquisite, C.ExqTime.Value);
                    break;
                }
                case DrinkId.Cheese:
                {
                    Buffs.Add(BuffKind.CheeseSense, C.CheeseTime.Value);
                    break;
                }
                case DrinkId.Morv:
                {
                    Buffs.Add(BuffKind.Grounded, C.GroundedTime.Value);
                    break;
                }
                case DrinkId.Harvest:
                {
                    Buffs.Add(BuffKind.Equilibrium, C.EquiTime.Value);
                    break;
                }
            }
        }

        /// <summary>Adds to what is left of the heal, and restarts its time.</summary>
        private static void Heal(BuffKind kind, float hp, float seconds)
        {
            var b = Buffs.Get(kind);
            float left = b != null ? b.healLeft : 0f;
            var now = Buffs.Add(kind, seconds);
            if (now != null)
            {
                now.healLeft = left + hp;
            }
        }

        /// <summary>
        /// Everything wrong with you: Frailty's ailments if it is installed, the debuffs, and the
        /// game's own TZP effect. Used by the Mystery Soda's cure.
        /// </summary>
        internal static void CureAll(PlayerControllerB player)
        {
            if (FrailtyBridge.Installed)
            {
                FrailtyBridge.CureAll();
            }
            Buffs.ClearDebuffs();
            CureVanillaTzp(player);
        }

        /// <summary>
        /// The game's own TZP effect: its drunkness cleared.
        /// </summary>
        internal static void CureVanillaTzp(PlayerControllerB player)
        {
            player.drunkness = 0f;
            player.drunknessInertia = 0f;
        }
    }
}
