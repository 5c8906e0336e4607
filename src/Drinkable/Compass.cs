/*
 * Adds beacons to the game's existing HUD compass while the CheeseSense or CrewSense buff is
 * active. Update is the per-frame entry: it builds a marker layer beside the compass mask and
 * moves the mask with Place. Mirror then lays the layer over the mask, and Put positions each
 * beacon by its bearing. The mask's own position and rotation are saved on first use and restored
 * by Off, which also returns the compass to its resting alpha once the buffs end. Scrap and exit
 * are looked up at most every half second, and crew markers are pooled and reused by index.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drinkable;

/// <summary>
/// Compass tweaks, reading the compass the game already built.
///
/// CheeseSense - while inside, marks the nearest indoor scrap and the
/// nearest exit. CrewSense - marks every other player, alive or dead.
///
/// The beacons go on a layer that mirrors the compass mask each frame, and
/// are placed by their bearing along the compass strip.
/// </summary>
internal static class Compass
{
    /// <summary>The strip's north offset in 0..1 UV.</summary>
    const float NorthU = 0.2245f;
    /// <summary>The resting alpha the compass is put back to.</summary>
    const float RestingAlpha = 0.12f;
    /// <summary>
    /// Marker box size, label font size and arrow side, all in the layer's units.
    /// </summary>
    const float IconSize = 17f;
    const float TextSize = 7f;
    const float ArrowSize = 5f;

    /// <summary>The beacons' alpha across the mask's width, in 21 stops, so
    /// they fade toward the ends instead of being cut off at the rim.</summary>
    static readonly float[] MaskFade =
    {
        0.08f,
        0.16f,
        0.31f,
        0.46f,
        0.63f,
        0.75f,
        0.84f,
        0.91f,
        0.95f,
        0.97f,
        0.96f,
        0.95f,
        0.90f,
        0.82f,
        0.72f,
        0.58f,
        0.37f,
        0.17f,
        0.04f,
        0.02f,
        0f,
    };

    /// <summary>One beacon: an icon, its distance and an arrow, under one
    /// CanvasGroup so they fade together.</summary>
    class Marker
    {
        /// <summary>
        /// Carries the CanvasGroup and is the object Put moves and switches on or off. The icon,
        /// label and arrow are all its children.
        /// </summary>
        public RectTransform root;
        public Image icon;
        public Image arrow;
        public TextMeshProUGUI dist;
        public CanvasGroup group;
    }

    /// <summary>
    /// Created as a sibling of mask by Build, and every marker is its child.
    /// </summary>
    static RectTransform layer;
    /// <summary>
    /// The compass CanvasGroup's transform. When HUDManager holds a different one, Update calls
    /// Build again.
    /// </summary>
    static RectTransform mask;
    static RawImage strip;
    static Marker scrap;
    static Marker exit;
    /// <summary>
    /// The Time.time of the next allowed scan. The cached nearest objects are reused until then.
    /// </summary>
    static float nextScan;
    static GrabbableObject nearestScrap;
    static EntranceTeleport nearestExit;
    /// <summary>
    /// True after Update forced the compass to full alpha. Off resets targetAlpha only when this is
    /// set, so it leaves the game's own fading alone on frames where the buffs were never active.
    /// </summary>
    static bool lit;
    /// <summary>
    /// True once savedPos and savedRot hold the mask's own layout. Off and Build reset it, so the
    /// next Place saves the layout again.
    /// </summary>
    static bool moved;
    /// <summary>
    /// Set by Place and read by Put to move the label above the icon.
    /// </summary>
    static bool atTop;
    static Vector2 savedPos;
    static Quaternion savedRot;

    internal static void Update(PlayerControllerB player)
    {
        var hud = HUDManager.Instance;
        // The scrap and exit beacons only apply inside the factory. CrewSense works anywhere.
        bool scrapOn = Buffs.Has(BuffKind.CheeseSense) && player.isInsideFactory;
        bool crewOn = Buffs.Has(BuffKind.CrewSense);
        if ((!scrapOn && !crewOn) || player.isPlayerDead || hud == null
            || hud.Compass == null || hud.Compass.canvasGroup == null || hud.compassImage == null)
        {
            Off(hud);
            return;
        }
        // Runs on first use, and again when the HUD hands out a new compass object.
        if (layer == null || mask != hud.Compass.canvasGroup.transform) Build(hud);

        hud.Compass.targetAlpha = 1f; // keep the compass fully shown
        hud.Compass.canvasGroup.alpha = 1f; // and this frame already
        lit = true;

        // Place must run before Mirror, since Mirror copies the position and rotation Place has
        // just set.
        Place();
        Mirror();

        // Bearings are measured from the camera, with the player's transform as a fallback when
        // there is no camera.
        var camera = player.gameplayCamera != null ? player.gameplayCamera.transform : player.transform;
        var eye = camera.position;

        // Crew runs even when crewOn is false, so its markers are hidden while only CheeseSense is
        // active.
        Crew(player, eye, crewOn);
        if (!scrapOn)
        {
            Put(scrap, eye, null);
            Put(exit, eye, null);
            return;
        }

        // FindObjectsOfType walks the whole scene, so at most one scan runs every 0.5 s.
        if (Time.time >= nextScan)
        {
            nextScan = Time.time + 0.5f;
            var self = player.transform.position;
            // Candidates are sorted by squared distance from the player's position, which gives
            // the same order as true distance. FirstOrDefault gives null when nothing qualifies,
            // and Put then hides the marker.
            nearestScrap = Object.FindObjectsOfType<GrabbableObject>()
                .Where(g =>
                    g != null
                    && g.itemProperties != null
                    && g.itemProperties.isScrap
                    && g.scrapValue > 0
                    && !g.isHeld
                    && !g.isHeldByEnemy
                    && !g.isInShipRoom
                    && !g.isInElevator
                    && g.isInFactory
                    && !g.deactivated
                    && g.gameObject.activeInHierarchy)
                .OrderBy(g => (g.transform.position - self).sqrMagnitude)
                .FirstOrDefault();
            // Keeps only teleports whose isEntranceToBuilding is false, and picks the closest by
            // the same squared-distance order.
            nearestExit = Object.FindObjectsOfType<EntranceTeleport>()
                .Where(e => e != null && !e.isEntranceToBuilding)
                .OrderBy(e => (e.transform.position - self).sqrMagnitude)
                .FirstOrDefault();
        }

        // An exit with a non-zero entranceId gets the CompassFireExit sprite. Id 0, or no exit at
        // all, gets CompassExit.
        exit.icon.sprite = Assets.Icon(nearestExit != null && nearestExit.entranceId != 0
            ? "CompassFireExit" : "CompassExit");
        // Unity's overloaded null check also treats a cached object destroyed since the last scan
        // as null, so its marker is hidden.
        Put(scrap, eye, nearestScrap != null ? nearestScrap.transform.position : (Vector3?)null);
        Put(exit, eye, nearestExit != null ? nearestExit.transform.position : (Vector3?)null);
    }

    /// <summary>
    /// The other players, alive or dead: a living one at their position, a
    /// dead one at their body.
    /// </summary>
    static void Crew(PlayerControllerB me, Vector3 eye, bool on)
    {
        // Markers are handed out in player order. used counts how many of them are in use this
        // frame.
        var round = StartOfRound.Instance;
        int used = 0;
        if (on && round != null)
        {
            foreach (var p in round.allPlayerScripts)
            {
                if (p == null || p == me) continue;
                bool dead = p.isPlayerDead;
                Vector3 target;
                // Adding Vector3.up raises the target one unit. Bearing uses only x and z, so this
                // changes only the distance and the above/below arrow.
                if (!dead && p.isPlayerControlled) target = p.transform.position + Vector3.up;
                else if (dead && p.deadBody != null && !p.deadBody.deactivated) target = Buddies.BodyPosition(p.deadBody);
                else continue; // not controlled and no body: no beacon

                // The pool grows only when more players qualify than ever before. Each new marker
                // takes the font stored by Build.
                if (used >= crewMarks.Count)
                    crewMarks.Add(MakeMarker("Crew" + used, Assets.Icon("CompassTeammate"), crewFont));
                var marker = crewMarks[used++];
                marker.icon.sprite = Assets.Icon(dead ? "CompassTeammateDead" : "CompassTeammate");
                Put(marker, eye, target, p.playerUsername); // the name rides their beacon
            }
        }
        for (int i = used; i < crewMarks.Count; i++) Put(crewMarks[i], eye, null); // hide the unused ones
    }

    /// <summary>
    /// Called every frame while the beacons are off. The moved and lit flags keep the restore and
    /// the alpha reset to one run.
    /// </summary>
    static void Off(HUDManager hud)
    {
        if (layer != null) layer.gameObject.SetActive(false);
        if (moved && mask != null)
        {
            mask.anchoredPosition = savedPos;
            mask.localRotation = savedRot;
        }
        moved = false;
        if (lit && hud != null && hud.Compass != null) hud.Compass.targetAlpha = RestingAlpha; // let it settle back
        lit = false;
    }

    /// <summary>
    /// Where to put the strip this frame: the game's own spot, or - with
    /// "At the top of the screen" on - just under the top edge, plus the
    /// configured offset.
    /// </summary>
    static void Place()
    {
        // Places the mask from its saved layout plus the configured offsets.
        var config = SodaConfig.Instance;
        // Saves the game's layout once, before the first change, so that Off can put it back.
        if (!moved)
        {
            savedPos = mask.anchoredPosition;
            savedRot = mask.localRotation;
            moved = true;
        }

        // Starting from savedPos each frame keeps the configured offsets from adding up frame
        // after frame.
        var pos = savedPos;
        float top = 0f;
        // atTop is false when the option is off or when TopOfScreen cannot map the point. The
        // strip then stays at the game's spot with its saved tilt.
        atTop = config.CompassAtTop.Value && TopOfScreen(out top);
        if (atTop)
        {
            pos.y = top;
            // Flip the strip's tilt around its x axis so it leans the other
            // way at the top of the screen.
            var euler = savedRot.eulerAngles;
            mask.localRotation = Quaternion.Euler(-euler.x, euler.y, euler.z);
        }
        else
        {
            mask.localRotation = savedRot;
        }
        mask.anchoredPosition = pos + new Vector2(config.CompassOffsetX.Value, config.CompassOffsetY.Value);
    }

    /// <summary>The anchored y that puts the mask just under the screen's top
    /// edge (97.5% of its height), measured from the mask's anchors and
    /// allowing for its scaled height above the pivot.</summary>
    static bool TopOfScreen(out float y)
    {
        // Example: a frame 600 high with yMin −300 and anchors at 0.5 puts anchored at 0. A mask
        // 40 high at scale 1 with pivot 0.5 gives half = 20. A top point mapped to local y 285
        // then gives y = 265.
        y = 0f;
        var frame = mask.parent as RectTransform;
        var hudCanvas = mask.GetComponentInParent<Canvas>();
        if (frame == null || hudCanvas == null) return false;
        hudCanvas = hudCanvas.rootCanvas;

        // An overlay canvas maps screen points with a null camera. Other render modes use the
        // canvas's own camera and its pixel rect.
        var camera = hudCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : hudCanvas.worldCamera;
        var bounds = camera != null ? camera.pixelRect : new Rect(0, 0, Screen.width, Screen.height);
        var top = new Vector2(bounds.center.x, bounds.yMin + bounds.height * 0.975f);
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(frame, top, camera, out var local)) return false;

        var frameRect = frame.rect;
        float anchored = frameRect.yMin + frameRect.height * mask.anchorMin.y; // where the anchors start
        // The part of the mask above its pivot, at its scale.
        float half = mask.rect.height * mask.localScale.y * (1 - mask.pivot.y);
        y = local.y - anchored - half;
        return true;
    }

    /// <summary>Lays the marker layer exactly over the mask.</summary>
    static void Mirror()
    {
        // Place moves the mask every frame, so its layout is copied over again each frame to keep
        // the markers in step.
        layer.gameObject.SetActive(true);
        layer.anchorMin = mask.anchorMin;
        layer.anchorMax = mask.anchorMax;
        layer.pivot = mask.pivot;
        layer.sizeDelta = mask.sizeDelta;
        layer.anchoredPosition3D = mask.anchoredPosition3D;
        layer.localRotation = mask.localRotation;
        layer.localScale = mask.localScale;
    }

    /// <summary>Places one beacon's icon, fade and label on the strip.</summary>
    static void Put(Marker m, Vector3 eye, Vector3? target, string label = null)
    {
        // A null target hides the marker and skips all layout work.
        if (target == null)
        {
            m.root.gameObject.SetActive(false);
            return;
        }

        var to = target.Value - eye;
        // Atan2(x, z) in degrees, then into the strip's own 0..1.
        float bearing = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
        float bearingU = Mathf.Repeat(NorthU + bearing / 360f - strip.uvRect.x, 1f);

        // Laid along the strip's rect, its centre at 0.5.
        var stripRect = ((RectTransform)strip.transform);
        // The strip's centre is mapped into the layer's space and taken relative to the layer's
        // centre. This matches the markers' centred anchors.
        var center = (Vector2)layer.InverseTransformPoint(stripRect.TransformPoint(stripRect.rect.center)) - layer.rect.center;
        float stripWidth = stripRect.rect.width;
        // bearingU 0.5 lands at the strip's centre, and 0 or 1 land at its two ends.
        m.root.anchoredPosition = new Vector2(center.x + (bearingU - 0.5f) * stripWidth, center.y);

        // Fade by where along the mask this landed; nothing outside it.
        float maskWidth = Mathf.Max(1f, mask.rect.width);
        // u is measured against the mask's width, not the strip's. With a strip 400 wide and a
        // mask 200 wide, bearingU 0.75 lands 100 right of centre and gives u = 1.0, where Fade
        // reaches 0.
        float u = (m.root.anchoredPosition.x - center.x) / maskWidth + 0.5f;
        float alpha = u < 0f || u > 1f ? 0f : Fade(u);
        m.group.alpha = alpha;

        // Hidden below a small threshold rather than only at zero.
        bool visible = alpha > 0.01f;
        m.root.gameObject.SetActive(visible);

        // "name 123m" for a teammate; other markers show only the distance.
        m.dist.text = (label != null ? label + " " : "") + Mathf.RoundToInt(to.magnitude) + "m";

        // Under the icon, or above it when the compass is at the top.
        float drop = 13f * (atTop ? 1f : -1f);
        m.dist.rectTransform.anchoredPosition = new Vector2(0f, drop);

        // An arrow beside the distance when the target is clearly above or
        // below, pointing down for below and up for above.
        float vertical = to.y;
        // The arrow shows only when the target is more than 2.5 units above or below the eye.
        m.arrow.enabled = Mathf.Abs(vertical) > 2.5f;
        if (m.arrow.enabled)
        {
            // Left unrotated the sprite points down. It is turned 180° only when the target is
            // above.
            m.arrow.transform.localEulerAngles = new Vector3(0f, 0f, vertical > 0f ? 180f : 0f);
            float textWidth = m.dist.preferredWidth;
            // The arrow sits 3.5 units past the right end of the label text, at the label's
            // height.
            m.arrow.rectTransform.anchoredPosition = new Vector2(textWidth / 2f + 3.5f, m.dist.rectTransform.anchoredPosition.y);
        }
    }

    /// <summary>The fade at u, interpolated between its 21 stops.</summary>
    static float Fade(float u)
    {
        // Example: u = 0.525 gives at = 10.5, which lerps stops 10 and 11 for 0.955. At u = 1, i
        // is capped at 19, so i + 1 stays in range and the result is the last stop, 0.
        float at = Mathf.Clamp01(u) * (MaskFade.Length - 1);
        int i = Mathf.Min(MaskFade.Length - 2, (int)at);
        return Mathf.Lerp(MaskFade[i], MaskFade[i + 1], at - i);
    }

    /// <summary>Builds the marker layer beside the compass mask, with the
    /// scrap and exit markers.</summary>
    static void Build(HUDManager hud)
    {
        // Destroying the old layer also removes its scrap, exit and crew markers.
        if (layer != null) Object.Destroy(layer.gameObject);
        mask = (RectTransform)hud.Compass.canvasGroup.transform;
        strip = hud.compassImage;
        moved = false;

        layer = NewRect("Drinkable Compass Markers", mask.parent);
        layer.SetSiblingIndex(mask.GetSiblingIndex() + 1); // on top of the strip
        var fontSource = hud.controlTipLines != null ? hud.controlTipLines.FirstOrDefault(t => t != null) : null;
        crewFont = fontSource; // the crew markers, made on demand in Crew
        // The old crew markers went with the destroyed layer, so the pool restarts empty.
        crewMarks.Clear();
        scrap = MakeMarker("Scrap", Assets.Icon("CompassScrap"), fontSource);
        exit = MakeMarker("Exit", Assets.Icon("CompassExit"), fontSource);
    }

    static RectTransform NewRect(string name, Transform parent)
    {
        // The new object takes its parent's layer.
        var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    static TextMeshProUGUI crewFont; // the HUD text whose font the crew markers use
    static readonly List<Marker> crewMarks = new List<Marker>();

    /// <summary>
    /// Builds a centred marker with a CanvasGroup that takes no raycasts. Its icon, distance label
    /// and hidden arrow share the root's centre.
    /// </summary>
    static Marker MakeMarker(string name, Sprite sprite, TMPro.TextMeshProUGUI font)
    {
        var m = new Marker();
        m.root = NewRect(name, layer);
        // Anchors at the centre make the anchoredPosition from Put an offset from the layer's
        // centre.
        m.root.anchorMin = m.root.anchorMax = m.root.pivot = new Vector2(0.5f, 0.5f);
        m.root.sizeDelta = new Vector2(IconSize, IconSize);
        m.group = m.root.gameObject.AddComponent<CanvasGroup>();
        m.group.blocksRaycasts = false;
        m.group.interactable = false;

        var iconRect = NewRect("Icon", m.root);
        m.icon = iconRect.gameObject.AddComponent<Image>();
        m.icon.sprite = sprite;
        m.icon.preserveAspect = true;
        m.icon.raycastTarget = false;
        iconRect.sizeDelta = new Vector2(IconSize, IconSize);

        var distRect = NewRect("Distance", m.root);
        m.dist = distRect.gameObject.AddComponent<TextMeshProUGUI>();
        if (font != null)
        {
            m.dist.font = font.font; // the HUD text's own font
            m.dist.fontSharedMaterial = font.fontSharedMaterial;
        }
        m.dist.fontSize = TextSize;
        m.dist.alignment = TextAlignmentOptions.Center;
        m.dist.color = new Color(1f, 0.85f, 0.5f);
        m.dist.raycastTarget = false;
        m.dist.enableWordWrapping = false;
        m.dist.overflowMode = TextOverflowModes.Overflow;
        distRect.sizeDelta = new Vector2(40f, 9f);
        // The label starts below the icon. Put sets its height again every frame, according to
        // atTop.
        distRect.anchoredPosition = new Vector2(0f, -13f);

        // Shows whether the target is above or below, in the text's colour.
        var arrowRect = NewRect("Arrow", m.root);
        m.arrow = arrowRect.gameObject.AddComponent<Image>();
        m.arrow.sprite = Assets.Icon("CompassArrow");
        m.arrow.preserveAspect = true;
        m.arrow.raycastTarget = false;
        m.arrow.color = new Color(1f, 0.85f, 0.5f);
        // The arrow stays off until Put sees a large enough height difference.
        m.arrow.enabled = false;
        arrowRect.sizeDelta = new Vector2(ArrowSize, ArrowSize);
        return m;
    }
}
