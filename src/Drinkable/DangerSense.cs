/*
 * Marks nearby monsters and active traps on the HUD while the Danger Sense effect is active. Tick
 * runs every frame for the local player. It hides the overlay when the effect is off. On first use
 * it builds a fixed pool of marks, and it keeps retrying until the HUD can hold them. Every few
 * seconds Ping gathers targets within range, keeps the nearest ones and assigns them to the pool.
 * Ping also resets the shared shownAt clock. Between pings, Tick projects each assigned target
 * onto the player's screen rectangle and fades the whole set in and then out again.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drinkable
{
    internal static class DangerSense
    {
        /// <summary>
        /// Sets both the number of pooled marks Build creates and how many targets Ping keeps, so a
        /// ping can never hand out more targets than there are marks.
        /// </summary>
        private const int MaxMarks = 16;
        /// <summary>
        /// Stays null until Build succeeds, then is reused for the rest of the session; hiding and
        /// showing only toggle its GameObject.
        /// </summary>
        private static RectTransform layer;
        /// <summary>
        /// Starts at 0, so the first Tick after Build pings straight away.
        /// </summary>
        private static float nextPing;
        private static SodaConfig C { get { return SodaConfig.Instance; } }

        /// <summary>
        /// Overwrites the schedule, so a ping that was due sooner is also moved to 0.6 s from now.
        /// </summary>
        internal static void PingSoon()
        {
            nextPing = Time.time + 0.6f;
        }

        internal static void Tick(PlayerControllerB me)
        {
            HUDManager hud = HUDManager.Instance;
            // Any missing piece hides the overlay without clearing the marks, so they come back
            // unchanged when the effect returns.
            if (!Buffs.Has(BuffKind.DangerSense) || me.isPlayerDead || hud == null || hud.playerScreenRectTransform == null)
            {
                if (layer != null)
                {
                    layer.gameObject.SetActive(false);
                }
                return;
            }

            // Build fails while the HUD has no scan element to borrow a parent from; the next
            // frame tries again.
            if (layer == null && !Build(hud))
            {
                return;
            }

            layer.gameObject.SetActive(true);
            if (Time.time >= nextPing)
            {
                // The interval never drops below one second, so a DangerEvery of 0.3 still gives
                // one ping per second.
                nextPing = Time.time + Mathf.Max(1f, C.DangerEvery.Value);
                Ping(me, hud);
            }

            // Alpha rises over the first 0.15 s after a ping and falls over the last 0.6 s of
            // life; with life 3, age 0.075 gives 0.5, age 2.7 gives (3 - 2.7) / 0.6 = 0.5, and age
            // 3.1 gives 0.
            float life = Mathf.Max(0.5f, C.DangerShow.Value);
            float age = Time.time - shownAt;
            float alpha = age < 0.15f
                ? age / 0.15f
                : age > life
                    ? 0f
                    : age > life - 0.6f
                        ? (life - age) / 0.6f
                        : 1f;

            Camera cam = me.gameplayCamera;
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
            // order, so the lerps below map viewport x and y bilinearly onto the player's screen
            // rectangle; a flipped camera swaps the left and right edges.
            hud.playerScreenRectTransform.GetWorldCorners(hud.playerScreenCorners);
            Vector3[] corner = hud.playerScreenCorners;
            bool flipped = IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.flipCamera;
            foreach (Mark mark in marks)
            {
                if (mark.target == null || alpha <= 0.01f)
                {
                    mark.root.gameObject.SetActive(false);
                    continue;
                }

                // Aims one unit above the target's origin rather than at its feet.
                Vector3 point = mark.target.position + Vector3.up;
                Vector3 view = cam.WorldToViewportPoint(point);
                // A z at or below zero means the point is behind the camera, where the x and y
                // values are not meaningful.
                if (view.z <= 0f || view.x < 0f || view.x > 1f || view.y < 0f || view.y > 1f)
                {
                    mark.root.gameObject.SetActive(false);
                    continue;
                }

                mark.root.gameObject.SetActive(true);
                mark.root.position = flipped
                    ? Vector3.Lerp(Vector3.Lerp(corner[3], corner[0], view.x), Vector3.Lerp(corner[2], corner[1], view.x), view.y)
                    : Vector3.Lerp(Vector3.Lerp(corner[0], corner[3], view.x), Vector3.Lerp(corner[1], corner[2], view.x), view.y);
                // The distance is measured from the player's position to the target's origin, not
                // to the raised point, and is rounded to whole metres.
                mark.text.text = mark.name + "\n" + Mathf.RoundToInt(Vector3.Distance(me.transform.position, mark.target.position)) + "m";
                mark.group.alpha = alpha;
            }
        }

        /// <summary>
        /// Rescans the scene on every ping, so targets that appear or die are picked up at the next
        /// ping and not before.
        /// </summary>
        private static void Ping(PlayerControllerB me, HUDManager hud)
        {
            Vector3 at = me.transform.position;
            float range = C.DangerRange.Value;
            List<KeyValuePair<Transform,string>> found = new List<KeyValuePair<Transform,string>>();
            foreach (EnemyAI ai in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
            {
                if (ai != null && !ai.isEnemyDead && ai.enemyType != null && ai.gameObject.activeInHierarchy)
                {
                    found.Add(new KeyValuePair<Transform, string>(ai.transform, ai.enemyType.enemyName));
                }
            }
            foreach (Turret turret in UnityEngine.Object.FindObjectsOfType<Turret>())
            {
                if (turret != null && turret.turretActive)
                {
                    found.Add(new KeyValuePair<Transform, string>(turret.transform, "Turret"));
                }
            }
            foreach (Landmine mine in UnityEngine.Object.FindObjectsOfType<Landmine>())
            {
                if (mine != null && !mine.hasExploded)
                {
                    found.Add(new KeyValuePair<Transform, string>(mine.transform, "Landmine"));
                }
            }
            foreach (SpikeRoofTrap spike in UnityEngine.Object.FindObjectsOfType<SpikeRoofTrap>())
            {
                if (spike != null && spike.trapActive)
                {
                    found.Add(new KeyValuePair<Transform, string>(spike.transform, "Spike trap"));
                }
            }
            foreach (SteamValveHazard valve in UnityEngine.Object.FindObjectsOfType<SteamValveHazard>())
            {
                // The burst and repaired flags are private fields read through the field
                // references below; only a burst, unrepaired valve counts.
                if (valve != null && burst(valve) && !repaired(valve))
                {
                    found.Add(new KeyValuePair<Transform, string>(valve.transform, "Steam leak"));
                }
            }

            // Compares squared distances against the squared range, so a range of 30 keeps targets
            // with sqrMagnitude up to 900, nearest first, with at most MaxMarks of them.
            List<KeyValuePair<Transform,string>> nearest = found
                .Where(f => (f.Key.position - at).sqrMagnitude <= range * range)
                .OrderBy(f => (f.Key.position - at).sqrMagnitude)
                .Take(MaxMarks)
                .ToList();

            // Slots past the number found get a null target, which makes Tick hide them.
            for (int i = 0; i < marks.Count; i++)
            {
                marks[i].target = i < nearest.Count ? nearest[i].Key : null;
                marks[i].name = i < nearest.Count ? nearest[i].Value : "";
            }

            // The fade clock restarts even when nothing was found, so every ping fades its whole
            // set in anew.
            shownAt = Time.time;
            // The scan sound plays at a quarter volume, and only when at least one target was
            // found.
            if (nearest.Count > 0 && hud.UIAudio != null && hud.scanSFX != null)
            {
                hud.UIAudio.PlayOneShot(hud.scanSFX, 0.25f);
            }
        }

        /// <summary>
        /// Parents the overlay beside the game's own scan markers and sizes everything from the
        /// first scan element's width, which is taken as at least 20. A width of 100 gives 32×32
        /// marks, 11-point text, and a 200×30 label placed 32 units below each mark's centre.
        /// </summary>
        private static bool Build(HUDManager hud)
        {
            Transform parent = hud.scanElements != null && hud.scanElements.Length > 0 && hud.scanElements[0] != null
                ? hud.scanElements[0].parent
                : null;
            if (parent == null)
            {
                return false;
            }

            float scan = Mathf.Max(20f, hud.scanElements[0].rect.width);
            GameObject root = new GameObject("Drinkable Danger Sense", typeof(RectTransform));
            root.layer = parent.gameObject.layer;
            root.transform.SetParent(parent, false);
            layer = (RectTransform)root.transform;

            // Copies the font from the first non-null control tip line if there is one; otherwise
            // the TextMeshPro default stays.
            TextMeshProUGUI style = hud.controlTipLines != null ? hud.controlTipLines.FirstOrDefault(t => t != null) : null;
            // Clearing first keeps the pool at exactly MaxMarks entries.
            marks.Clear();
            for (int i = 0; i < MaxMarks; i++)
            {
                Mark mark = new Mark();
                GameObject markObject = new GameObject("Mark" + i, typeof(RectTransform));
                markObject.layer = root.layer;
                markObject.transform.SetParent(layer, false);
                mark.root = (RectTransform)markObject.transform;
                mark.root.sizeDelta = new Vector2(scan * 0.32f, scan * 0.32f);
                mark.group = markObject.AddComponent<CanvasGroup>();
                mark.group.blocksRaycasts = false;

                GameObject icon = new GameObject("Icon", typeof(RectTransform));
                icon.layer = root.layer;
                icon.transform.SetParent(mark.root, false);
                mark.icon = icon.AddComponent<Image>();
                mark.icon.sprite = Assets.Icon("DangerSense");
                mark.icon.preserveAspect = true;
                mark.icon.raycastTarget = false;
                ((RectTransform)icon.transform).sizeDelta = mark.root.sizeDelta;

                GameObject text = new GameObject("Text", typeof(RectTransform));
                text.layer = root.layer;
                text.transform.SetParent(mark.root, false);
                mark.text = text.AddComponent<TextMeshProUGUI>();
                if (style != null)
                {
                    mark.text.font = style.font;
                    mark.text.fontSharedMaterial = style.fontSharedMaterial;
                }
                mark.text.fontSize = scan * 0.11f;
                mark.text.alignment = TextAlignmentOptions.Top;
                mark.text.color = new Color(1f, 0.35f, 0.25f);
                mark.text.raycastTarget = false;
                mark.text.enableWordWrapping = false;
                RectTransform label = (RectTransform)text.transform;
                label.sizeDelta = new Vector2(scan * 2f, scan * 0.3f);
                label.anchoredPosition = new Vector2(0f, -scan * 0.32f);

                // Every mark starts hidden until Tick has a visible target for it.
                markObject.SetActive(false);
                marks.Add(mark);
            }
            return true;
        }

        /// <summary>
        /// Harmony field references that read the valve's private fields by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<SteamValveHazard, bool> burst =
            AccessTools.FieldRefAccess<SteamValveHazard, bool>("valveHasBurst");
        private static readonly AccessTools.FieldRef<SteamValveHazard, bool> repaired =
            AccessTools.FieldRefAccess<SteamValveHazard, bool>("valveHasBeenRepaired");
        private static readonly List<Mark> marks = new List<Mark>();
        /// <summary>
        /// Starts far in the past, so alpha is 0 until the first ping sets it.
        /// </summary>
        private static float shownAt = -100f;

        /// <summary>
        /// One pooled marker. Its UI objects are made once in Build, while its target and name are
        /// reassigned on every ping.
        /// </summary>
        private class Mark
        {
            public RectTransform root;
            public Image icon;
            public TextMeshProUGUI text;
            public CanvasGroup group;
            public Transform target;
            public string name;
        }
    }
}
