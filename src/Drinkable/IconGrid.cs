/*
 * Draws the active buffs as a row of icons on the HUD, built the first time there is something to
 * show and refreshed every frame by Update. Update puts the boosts before the debuffs and shifts
 * the row past icons already visible from FrailtyBridge and from a sibling TZPPlus_StatusRow. It
 * then fills a pool of slots that only grows, deactivating the unused ones instead of destroying
 * them. Create must run before MakeSlot, because slots are parented to row and take the font
 * Create captured. Hide only deactivates the row, so the slots and the font survive until the row
 * is next shown.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drinkable;

/// <summary>
/// Buff icons laid out in a row to the right of Frailty's condition icons.
/// </summary>
internal static class IconGrid
{
    /// <summary>
    /// Icon width plus Spacing gives the 38.38 pitch used for every slot and for clearing icons
    /// already on the HUD.
    /// </summary>
    const float IconSize = 35.00f;
    const float Spacing = 3.38f;
    const float ValueHeight = 14.00f;

    // Position of the row in HUDContainer's local space.
    static readonly Vector3 FrailtyRow = new Vector3(15.85f, 23.4f, -5.55f);

    /// <summary>
    /// The frame fills its slot and is scaled by FrameScale. The icon is a child of the frame, so
    /// PictureScale multiplies on top: 35 × 0.75 × 0.75 ≈ 19.7 units.
    /// </summary>
    const float FrameScale = 0.75f;
    const float PictureScale = 0.75f;
    /// <summary>
    /// Also caps the first line, which holds PerLine minus the icons already beside it, but never
    /// fewer than one.
    /// </summary>
    const int PerLine = 10; // icons per wrapped line
    const float LineStep = 44.25f; // distance between wrapped lines

    /// <summary>
    /// Stays null until Create runs, and Update only calls Create once there is a buff to show.
    /// </summary>
    static RectTransform row;
    static TMP_FontAsset font;
    static Material fontMaterial;
    /// <summary>
    /// Reused by index across frames, so slots[i] always displays shown[i].
    /// </summary>
    static readonly List<Slot> slots = new List<Slot>();
    static readonly List<Buff> shown = new List<Buff>(); // positive first, then negative

    /// <summary>Show nothing.</summary>
    internal static void Hide()
    {
        // Hide can be called before any row exists, when the option is off or there are no buffs
        // from the start.
        if (row != null)
            row.gameObject.SetActive(false);
    }

    internal static void Update()
    {
        var config = SodaConfig.Instance;
        var hud = HUDManager.Instance;
        // Update stops here while the option is off or while the HUD and its container are not
        // available.
        if (!config.ShowIconsWithoutEladsHud.Value || hud == null || hud.HUDContainer == null)
        {
            Hide();
            return;
        }

        // Positives first, then negatives, so debuffs sit after the boosts.
        shown.Clear();
        foreach (Buff buff in Buffs.All)
            if (!Buffs.IsDebuff(buff.kind)) shown.Add(buff);
        foreach (Buff buff in Buffs.All)
            if (Buffs.IsDebuff(buff.kind)) shown.Add(buff);
        // With no buffs the row is hidden but kept, along with its slots.
        if (shown.Count == 0)
        {
            Hide();
            return;
        }

        if (row == null && !Create(hud)) return;
        row.gameObject.SetActive(true);

        // Scale of the whole row. Slot positions below are in the row's own unscaled units, and
        // this scale multiplies them.
        float size = config.IconsSize.Value;
        // How many of Frailty's condition icons are currently visible.
        int conditions = FrailtyBridge.Installed ? FrailtyBridge.VisibleConditionIcons() : 0;
        float offset = conditions * (IconSize + Spacing); // clear Frailty's visible conditions (38.38 each)

        // Another status row on the HUD: count its active icons and move
        // past them too.
        int neighbours = 0;
        var other = hud.HUDContainer.transform.Find("TZPPlus_StatusRow") as RectTransform;
        if (other != null && other.gameObject.activeSelf)
        {
            for (int child = 0; child < other.childCount; child++)
                if (other.GetChild(child).gameObject.activeSelf) neighbours++;

            // The other row's icons are measured in its own units, so its x scale converts them
            // into this row's parent space.
            offset += neighbours * (IconSize + Spacing) * other.localScale.x;
        }

        // The row is rotated, so the offset is applied along its own x axis.
        row.anchoredPosition3D = new Vector3(
            FrailtyRow.x + config.IconsOffsetX.Value,
            FrailtyRow.y + config.IconsOffsetY.Value,
            FrailtyRow.z);
        // Adding row.localRotation × (offset, 0, 0) moves the row along its own tilted x axis, so
        // it stays in line with the icons it clears. The offset is in parent units and is not
        // multiplied by size.
        row.localPosition += row.localRotation * new Vector3(offset, 0, 0);
        row.localScale = Vector3.one * size;

        // The first line holds what fits beside the icons already there; the
        // rest wrap into further lines, starting back under the first icon.
        int firstLine = Mathf.Max(1, PerLine - conditions - neighbours);

        while (slots.Count < shown.Count) slots.Add(MakeSlot(slots.Count));
        // MakeSlot first adds one slot for each missing index. Slots past shown.Count are
        // deactivated, and a later frame with more buffs turns them back on.
        for (int i = 0; i < slots.Count; i++)
        {
            Slot slot = slots[i];
            if (i >= shown.Count)
            {
                slot.rect.gameObject.SetActive(false);
                continue;
            }
            Buff buff = shown[i];
            slot.rect.gameObject.SetActive(true);

            // Wrapped lines go back to the left edge; the offset is divided by
            // the row's scale so they line up at any size.
            int rank = i < firstLine ? 0 : 1 + (i - firstLine) / PerLine;
            float x = i < firstLine ? i * (IconSize + Spacing)
                : (i - firstLine) % PerLine * (IconSize + Spacing) - offset / size;
            // y is rank × 44.25 and grows upward in the row's space, so each wrapped line sits
            // above the previous one.
            slot.rect.anchoredPosition = new Vector2(x, rank * LineStep);

            bool good = !Buffs.IsDebuff(buff.kind);
            Color tint = good ? BuffInfo.Color(buff.kind) : BuffInfo.Red;
            // A boost's frame uses its own colour at alpha 0.5. A debuff's frame uses BuffInfo.Red
            // at alpha 0.22.
            slot.frame.color = good
                ? new Color(tint.r, tint.g, tint.b, 0.5f)
                : new Color(tint.r, tint.g, tint.b, 0.22f);
            // The frame's current sprite is passed to FrameAnim.Current every frame, and its
            // result becomes the new sprite.
            slot.frame.sprite = FrameAnim.Current(slot.frame.sprite);
            // The icon stays white for a boost; a negative blinks.
            slot.icon.color = good
                ? Color.white
                : FrameAnim.Blink(1f);
            slot.icon.sprite = BuffInfo.Icon(buff);
            // An Image with no sprite draws as a plain rectangle, so the icon is switched off
            // whenever BuffInfo.Icon gives null.
            slot.icon.enabled = slot.icon.sprite != null;
            slot.value.text = BuffInfo.Value(buff);
            // The value number: the buff's colour for a boost, white for a
            // negative, dimmed while ending.
            float alpha = BuffInfo.Ending(buff) ? 0.55f : 1f;
            slot.value.color = good
                ? new Color(tint.r, tint.g, tint.b, alpha)
                : new Color(1f, 1f, 1f, alpha);
        }
    }

    /// <summary>
    /// Builds the row under HUDContainer with zero anchors and a zero size, tilted −14.141° about
    /// y. It also captures the HUD font and material for MakeSlot to use.
    /// </summary>
    static bool Create(HUDManager hud)
    {
        var container = new GameObject("Drinkable_StatusRow", typeof(RectTransform));
        container.transform.SetParent(hud.HUDContainer.transform, false);
        row = (RectTransform)container.transform;
        row.anchorMin = row.anchorMax = Vector2.zero;
        row.pivot = new Vector2(0f, 0.5f); // scale around its left edge
        row.sizeDelta = Vector2.zero;
        row.anchoredPosition3D = FrailtyRow;
        row.rotation = Quaternion.Euler(0, -14.141f, 0);

        // Use the HUD's own font for the value numbers.
        if (hud.controlTipLines != null && hud.controlTipLines.Length > 0 && hud.controlTipLines[0] != null)
        {
            font = hud.controlTipLines[0].font;
            fontMaterial = hud.controlTipLines[0].fontSharedMaterial;
        }
        else if (hud.weightCounter != null)
            font = hud.weightCounter.font;

        // Any older slots were children of a previous row, so the pool starts empty for this one.
        slots.Clear();
        return true;
    }

    /// <summary>
    /// Builds one slot under row: a frame image stretched over the slot, the icon nested inside the
    /// frame, and a value label above both.
    /// </summary>
    static Slot MakeSlot(int index)
    {
        var slot = new Slot();

        var go = new GameObject("Buff" + index, typeof(RectTransform));
        go.transform.SetParent(row, false);
        slot.rect = (RectTransform)go.transform;
        slot.rect.anchorMin = slot.rect.anchorMax = new Vector2(0f, 0.5f); // matches the row's own pivot
        slot.rect.pivot = new Vector2(0f, 0.5f);
        slot.rect.sizeDelta = new Vector2(IconSize, IconSize);

        slot.frame = NewImage("Frame", slot.rect, Assets.Icon("BuffFrame"));
        slot.frame.rectTransform.localScale = Vector3.one * FrameScale;
        slot.icon = NewImage("Icon", slot.frame.rectTransform, null);
        slot.icon.rectTransform.localScale = Vector3.one * PictureScale;
        slot.icon.preserveAspect = true;

        var valueGo = new GameObject("Value", typeof(RectTransform));
        valueGo.transform.SetParent(slot.rect, false);
        var valueRect = (RectTransform)valueGo.transform;
        valueRect.anchorMin = valueRect.anchorMax = new Vector2(0.5f, 0.5f);
        valueRect.pivot = new Vector2(0.5f, 0f);
        valueRect.sizeDelta = new Vector2(55f, ValueHeight);
        // The label's bottom edge sits 14.125 above the slot centre. That is one unit over the
        // scaled frame's top edge at 35 × 0.75 / 2 = 13.125.
        valueRect.anchoredPosition = new Vector2(0f, 14.125f); // just above the icon

        slot.value = valueGo.AddComponent<TextMeshProUGUI>();
        // TMP's defaults are overridden only when Create found a font or material.
        if (font != null) slot.value.font = font;
        if (fontMaterial != null) slot.value.fontSharedMaterial = fontMaterial;
        slot.value.fontSize = 11;
        slot.value.alignment = TextAlignmentOptions.Bottom;
        slot.value.enableWordWrapping = false;
        // With wrapping off and overflow allowed, a value wider than the 55-unit box still draws
        // on a single line.
        slot.value.overflowMode = TextOverflowModes.Overflow;
        slot.value.raycastTarget = false;
        return slot;
    }

    /// <summary>
    /// Stretches a new Image over its parent with zero offsets, so it always takes the parent's
    /// size. Its raycasts are off.
    /// </summary>
    static Image NewImage(string name, RectTransform parent, Sprite sprite)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;

        var image = go.AddComponent<Image>();
        image.sprite = sprite;
        image.raycastTarget = false;
        return image;
    }

    class Slot
    {
        public RectTransform rect;
        public Image frame;
        public Image icon;
        public TextMeshProUGUI value;
    }
}
