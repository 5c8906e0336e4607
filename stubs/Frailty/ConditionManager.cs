// Stand-in for FrailtyPlus (injury mod): the local player's timed conditions, ticked every frame.
using System;
using System.Collections.Generic;
using Frailty.Patches;
using GameNetcodeStuff;
using UnityEngine;

namespace Frailty.Manager {
    public class Condition {
        public ConditionType type;
        /// <summary>Strength: below 0 hinders (an injury), above 0 helps.</summary>
        public float percent;
        /// <summary>Seconds it lasts in all, counted from when it was gained.</summary>
        public float duration;
        public float elapsed;
        /// <summary>Bleeding: health still to lose over the time left.</summary>
        public float damageLeft;
        /// <summary>Slipping: seconds of bleeding left.</summary>
        public float bleedTime;
        internal float pending;

        public float TimeLeft => Mathf.Max(0f, duration - elapsed);
    }

    public class ConditionManager : MonoBehaviour {
        /// <summary>Health per second a Slipping wound loses while it bleeds.</summary>
        const float SlipRate = 0.5f;

        public static ConditionManager Instance { get; private set; }

        public readonly List<Condition> conditions = new List<Condition>();
        private PlayerControllerB player;
        /// <summary>Health the player may have; a heal above it while bleeding is undone.</summary>
        private int acceptedHealth;

        private void Awake() { Instance = this; }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        public bool Has(ConditionType type) => conditions.Exists(c => c.type == type && c.TimeLeft > 0f);

        private bool Bleeding => Has(ConditionType.Bleeding) || Has(ConditionType.Slipping);

        /// <summary>Adds a condition; a debuff's time (and its bleeding) is scaled by FrailtyApi.NewDebuffTimeScale.</summary>
        public Condition Gain(ConditionType type, float seconds, float percent, float damage = 0f, float bleed = 0f) {
            bool debuff = percent < 0f;
            if (debuff) {
                float scale = FrailtyApi.DebuffScale();
                seconds *= scale;
                damage *= scale;
                bleed *= scale;
            }
            if (seconds <= 0f) return null;
            var c = new Condition { type = type, percent = percent, duration = seconds, damageLeft = damage, bleedTime = bleed };
            conditions.Add(c);
            if (debuff) FrailtyApi.RaiseDebuffGained(type, seconds);
            return c;
        }

        /// <summary>What a hit leaves behind: a broken leg from a hard fall, bleeding from a heavy hit.</summary>
        internal void Hurt(int taken, bool fall) {
            if (fall) {
                if (taken >= 15) Gain(ConditionType.BrokenLeg, 60f, -0.3f);
            } else if (taken >= 20) {
                Gain(ConditionType.Bleeding, 30f, -0.1f, damage: taken * 0.5f);
            } else if (taken >= 10) {
                Gain(ConditionType.Slipping, 20f, -0.05f, bleed: 8f);
            }
        }

        public void AcceptHealth() {
            if (player != null) acceptedHealth = player.health;
        }

        public void CureAll() {
            conditions.RemoveAll(c => c.percent < 0f);
        }

        private void Update() {
            HealthSync.Register();
            var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (me != player) {
                player = me;
                conditions.Clear();
                if (me != null) acceptedHealth = me.health;
            }
            if (player == null) return;
            if (player.isPlayerDead) {
                conditions.Clear();
                acceptedHealth = player.health;
                HUDPatch.Refresh(conditions);
                return;
            }

            // Healing doesn't hold while a wound bleeds, unless it was accepted.
            if (player.health > acceptedHealth && Bleeding) {
                player.health = acceptedHealth;
                HUDManager.Instance?.UpdateHealthUI(player.health, false);
            }

            float dt = Time.deltaTime;
            int lose = 0;
            foreach (var c in conditions) {
                float before = c.TimeLeft;
                c.elapsed += dt;
                if (c.type == ConditionType.Bleeding && c.damageLeft > 0f) {
                    float take = before <= dt ? c.damageLeft : Mathf.Min(c.damageLeft, c.damageLeft * dt / before);
                    c.damageLeft -= take;
                    c.pending += take;
                } else if (c.type == ConditionType.Slipping && c.bleedTime > 0f) {
                    float t = Mathf.Min(c.bleedTime, dt);
                    c.bleedTime -= t;
                    c.pending += t * SlipRate;
                }
                int whole = Mathf.FloorToInt(c.pending + 0.001f);
                if (whole > 0) { c.pending = Mathf.Max(0f, c.pending - whole); lose += whole; }
            }
            conditions.RemoveAll(c => c.TimeLeft <= 0f);

            if (lose > 0) {
                // Bleeding wears health down but leaves the last point.
                player.health = Mathf.Max(1, player.health - lose);
                HUDManager.Instance?.UpdateHealthUI(player.health, false);
            }
            acceptedHealth = player.health;
            HUDPatch.Refresh(conditions);
        }
    }
}
