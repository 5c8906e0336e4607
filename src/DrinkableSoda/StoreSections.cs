/*
 * Sorts item names into two lists, consumables and hidden, and applies them in three places. The
 * lists are rebuilt at most every two seconds from the shop's entries and the terminal's buyable
 * items. The vanilla store page is rewritten as text, AdvancedCompany gets a section callback, and
 * Harmony patches reorder TerminalFormatter's table rows before they render. Hidden names are
 * removed everywhere, while consumables move only when Separate is true. Displayed cells are
 * matched to names by Matches and Find, which tolerate colour tags, a leading "* " and names cut
 * short with "...".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace DrinkableSoda;

// Put drinks in their own CONSUMABLES section of the terminal store page: on the vanilla page, and
// in AdvancedCompany's or TerminalFormatter's store when they are installed. Shop entries that are
// not sold are hidden from the store.
internal static class StoreSections
{
    /// <summary>
    /// Starts ten seconds in the past so the first RefreshNames call always rebuilds the lists.
    /// </summary>
    static float namesTime = -10f;
    static List<string> consumables = new(), hidden = new();

    static SodaConfig C => SodaConfig.Instance;

    // consumables: the shop's sold entries, plus store items whose prefab is a TZP chemical, a vanilla
    // medical item (by config) or a Frailty medical item; hidden: the shop's entries that aren't sold
    static void RefreshNames()
    {
        // Calls within two seconds of the last rebuild reuse the lists, since this runs per item
        // and per render.
        if (Time.realtimeSinceStartup - namesTime < 2f) return;
        namesTime = Time.realtimeSinceStartup;
        consumables = new(); hidden = new();
        // Shop entries are classified first, and the buyable-item loop below skips names already
        // in either list, so a shop entry's sold state wins over its prefab type.
        foreach (var e in Shop.Entries)
            if (Shop.IsSold(e)) consumables.Add(e.item.itemName);
            else hidden.Add(e.item.itemName);
        var t = Shop.Current;
        // storeNames is reset before the null check, so with no current terminal it stays empty
        // and IsStoreItem matches nothing.
        storeNames = new();
        if (t == null) return;
        foreach (var it in t.buyableItemsList)
            if (it != null) storeNames.Add(it.itemName);
        foreach (var it in t.buyableItemsList)
        {
            if (it == null || it.spawnPrefab == null) continue;
            if (consumables.Contains(it.itemName) || hidden.Contains(it.itemName)) continue;
            // Only prefabs with at least one GrabbableObject component can be added; the first
            // qualifying component adds the name once and stops the scan.
            foreach (var g in it.spawnPrefab.GetComponents<GrabbableObject>())
            {
                var typeName = g.GetType().Name;
                if (typeName == "TetraChemicalItem" || (C.MedicalInConsumables.Value &&
                        (typeName == "BandagesScript" || typeName == "MedicalKitScript")) || IsMedical(it))
                {
                    consumables.Add(it.itemName);
                    break;
                }
            }
        }
    }

    // FrailtyMedical's own check when it offers one, otherwise its prefab name prefix
    static bool medicalChecked;
    static Func<Item, bool> isMedical;

    static bool IsMedical(Item it)
    {
        // The lookup runs once; if the plugin, its type or its method is missing, or delegate
        // creation throws, the prefab name prefix is used from then on.
        if (!medicalChecked)
        {
            medicalChecked = true;
            try
            {
                if (Chainloader.PluginInfos.TryGetValue("Miles.FrailtyMedical", out var info) && info.Instance != null)
                {
                    var m = info.Instance.GetType().Assembly.GetType("FrailtyMedical.Api")?.GetMethod("IsMedical");
                    if (m != null) isMedical = (Func<Item, bool>)Delegate.CreateDelegate(typeof(Func<Item, bool>), m);
                }
            }
            catch { isMedical = null; }
        }
        if (isMedical == null) return it.spawnPrefab != null && it.spawnPrefab.name.StartsWith("FrailtyMedical_");
        // An exception from the plugin's own check counts as not medical.
        try { return isMedical(it); }
        catch { return false; }
    }

    // a cell matches the name followed by a space or the cell's end; a name cut short with "..."
    // matches by the part before the dots
    static bool Matches(string cell, string name)
    {
        if (string.IsNullOrEmpty(cell) || string.IsNullOrEmpty(name)) return false;
        cell = Regex.Replace(cell, "<[^>]+>", "").Trim();        // terminal colour tags
        if (cell.StartsWith("* ")) cell = cell.Substring(2);
        var dots = cell.IndexOf("...", StringComparison.Ordinal);
        // Example: the cell "Super Fizz..." has its dots at index 10, so any name starting with
        // "Super Fizz" matches, ignoring case; dots at index 0 fall through to the normal match.
        if (dots > 0) return name.StartsWith(cell.Substring(0, dots), StringComparison.OrdinalIgnoreCase);
        if (!cell.StartsWith(name, StringComparison.OrdinalIgnoreCase)) return false;
        // The space rule keeps "Cola" from matching the cell "Colander", while "Cola" still
        // matches "Cola Zero", which is why Find tries longer names first.
        return cell.Length == name.Length || cell[name.Length] == ' ';
    }

    static string Find(List<string> names, string cell)
        => names.OrderByDescending(n => n.Length).FirstOrDefault(n => Matches(cell, n));

    /// <summary>
    /// Drinks get their own section only when the store is enabled and the config doesn't keep
    /// consumables in the item list; hiding applies regardless of this.
    /// </summary>
    static bool Separate => C != null && C.StoreEnabled.Value && !C.ConsumablesInItemList.Value;

    // AdvancedCompany's store section for an item: "" for hidden ones, CONSUMABLES for drinks,
    // null for its default section
    internal static string SectionFor(Item item)
    {
        if (item == null || C == null) return null;
        RefreshNames();
        // Hidden is checked first, so a name found in both lists is hidden.
        if (hidden.Contains(item.itemName)) return "";
        if (Separate && consumables.Contains(item.itemName)) return "CONSUMABLES";
        return null;
    }

    internal static void TryHookAdvancedCompany()
    {
        try
        {
            if (!Chainloader.PluginInfos.TryGetValue("com.potatoepet.AdvancedCompany", out var info) ||
                info.Instance == null) return;
            var field = info.Instance.GetType().Assembly
                .GetType("AdvancedCompany.Terminal.StoreSections")?
                .GetField("ItemSection", BindingFlags.Public | BindingFlags.Static);
            if (field == null)
            {
                Plugin.Log.LogInfo("This AdvancedCompany version has no store sections: drinks stay in ITEMS on the mobile terminal.");
                return;
            }
            // From here on AdvancedCompany reaches SectionFor through this static delegate field.
            field.SetValue(null, (Func<Item, string>)SectionFor);
            Plugin.Log.LogInfo("AdvancedCompany found: CONSUMABLES section added to the mobile terminal store.");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"AdvancedCompany store sections: {e.Message}"); }
    }

    // Vanilla terminal store: regroup the item lines per section, pure text (no prices produced).
    // Each item line moves whole to its section.
    static readonly Regex VanillaLine = new(@"\n\* (?<name>[^\n]*?)  //  Price: \$[^\n]*");
    static List<string> storeNames = new();

    internal static string Vanilla(string text)
    {
        // Only text containing the vanilla price separator is treated as a store page; any other
        // text is returned unchanged.
        if (string.IsNullOrEmpty(text) || !text.Contains("  //  Price: $")) return text;
        RefreshNames();
        var matches = VanillaLine.Matches(text).Cast<Match>().ToList();
        if (matches.Count == 0) return text;

        var moved = new List<string>();
        int insertAt = -1;
        var sb = new StringBuilder();
        int pos = 0;
        foreach (var m in matches)
        {
            var name = m.Groups["name"].Value;
            // The best match is searched across both lists together, so a line is hidden only when
            // no longer consumable name fits it; hidden.Contains(null) is false for lines that
            // match neither list.
            var hide = hidden.Contains(Find(hidden.Concat(consumables).ToList(), name));
            var consum = !hide && Separate && Find(consumables, name) != null;
            // Text between matched lines, such as headers and blank lines, is copied through; each
            // matched line is then dropped, moved or kept.
            sb.Append(text, pos, m.Index - pos);
            pos = m.Index + m.Length;
            if (hide) continue;                // items the shop doesn't sell stay out of the terminal
            if (consum) { moved.Add(m.Value); continue; }
            sb.Append(m.Value);
            // insertAt ends just after the last kept line that names a buyable item, so the
            // CONSUMABLES block follows the item lines instead of the page's end.
            if (IsStoreItem(name)) insertAt = sb.Length;
        }
        sb.Append(text, pos, text.Length - pos);
        if (moved.Count > 0)
        {
            // Each moved match starts with its own newline, so the block is a header followed by
            // the original lines in their original order.
            var add = "\n\nCONSUMABLES:" + string.Concat(moved);
            // With no kept item line, the block goes at the very end of the page.
            if (insertAt < 0) insertAt = sb.Length;
            sb.Insert(insertAt, add);
        }
        return sb.ToString();
    }

    static bool IsStoreItem(string name)
        => storeNames.Any(n => name.StartsWith(n, StringComparison.OrdinalIgnoreCase));

    // TerminalFormatter: give the drinks their own CONSUMABLES section inside its store nodes,
    // after the ITEMS rows
    internal static void TryPatchTerminalFormatter(Harmony harmony)
    {
        try
        {
            if (!Chainloader.PluginInfos.TryGetValue("TerminalFormatter", out var info) ||
                info.Instance == null) return;
            var nodeType = info.Instance.GetType().Assembly.GetType("TerminalFormatter.Nodes.Store");
            var getText = nodeType != null ? AccessTools.Method(nodeType, "GetNodeText") : null;
            Type tableType = null;
            // The table type is taken from MrovLib, so both plugins must be loaded; if any of the
            // three members is missing, nothing is patched.
            if (Chainloader.PluginInfos.TryGetValue("MrovLib", out var lib) && lib.Instance != null)
                tableType = lib.Instance.GetType().Assembly.GetType("ConsoleTables.ConsoleTable");
            var render = tableType != null ? AccessTools.Method(tableType, "ToStringCustomDecoration") : null;
            rowsProp = tableType != null ? AccessTools.Property(tableType, "Rows") : null;
            if (getText == null || render == null || rowsProp == null)
            {
                Plugin.Log.LogWarning("TerminalFormatter changed: the CONSUMABLES store section is only on the vanilla store page.");
                return;
            }
            // The prefix and finalizer bracket the store node's text building, so inStore is true
            // only while it runs.
            harmony.Patch(getText,
                prefix: new HarmonyMethod(typeof(StoreSections), nameof(StorePrefix)),
                finalizer: new HarmonyMethod(typeof(StoreSections), nameof(StoreFinalizer)));
            harmony.Patch(render, prefix: new HarmonyMethod(typeof(StoreSections), nameof(RenderPrefix)));
            Plugin.Log.LogInfo("TerminalFormatter found: drinks get their own CONSUMABLES section in its store.");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"TerminalFormatter store section: {e.Message}"); }
    }

    static PropertyInfo rowsProp;
    static bool inStore;
    static void StorePrefix() => inStore = true;

    // tables are only regrouped while a store node is being drawn
    static Exception StoreFinalizer(Exception __exception)
    {
        inStore = false;
        // Returning the exception unchanged lets it propagate, and a finalizer also runs on a
        // throw, so inStore can't stay set.
        return __exception;
    }

    /// <summary>
    /// A header row's first cell is bracketed text such as "[ITEMS]".
    /// </summary>
    static bool IsHeader(object[] row) => row != null && row.Length > 0 && row[0] is string s && s.StartsWith("[") && s.EndsWith("]");
    static bool IsBlankOrLine(object[] row)
    {
        if (row == null || row.Length == 0) return true;
        // A row counts as blank when every cell, trimmed of spaces and dashes, is empty, so rows
        // of dashes count too.
        foreach (var c in row) if ((c?.ToString() ?? "").Trim().Trim('-').Length > 0) return false;
        return true;
    }

    /// <summary>
    /// Runs before ConsoleTable renders and rewrites the list behind Rows in place; rows keep their
    /// order within each group.
    /// </summary>
    static void RenderPrefix(object __instance)
    {
        if (!inStore) return;
        try
        {
            var list = rowsProp.GetValue(__instance) as IList<object[]>;
            if (list == null || list.Count == 0) return;
            RefreshNames();
            var rows = list.ToList();
            var itemsIdx = rows.FindIndex(r => IsHeader(r) && (string)r[0] == "[ITEMS]");
            if (itemsIdx < 0) return;                 // no ITEMS section in this table
            // The ITEMS section runs until the next header row or, without one, to the end of the
            // table.
            var sectionEnd = rows.FindIndex(itemsIdx + 1, IsHeader);
            if (sectionEnd < 0) sectionEnd = rows.Count;
            // The divider is a dash row right after [ITEMS], if there is one; it stays in place
            // and is reused under the new [CONSUMABLES] header.
            var divider = itemsIdx + 1 < rows.Count && IsBlankOrLine(rows[itemsIdx + 1]) &&
                          (rows[itemsIdx + 1][0]?.ToString() ?? "").StartsWith("-") ? rows[itemsIdx + 1] : null;
            var moved = new List<object[]>();
            var keep = new List<object[]>();
            for (int i = itemsIdx + 1; i < sectionEnd; i++)
            {
                var row = rows[i];
                var cell = row[0]?.ToString() ?? "";
                if (hidden.Contains(Find(hidden.Concat(consumables).ToList(), cell))) continue; // items the shop doesn't sell
                if (Separate && Find(consumables, cell) != null) moved.Add(row);
                else keep.Add(row);
            }
            var kept = new List<object[]>();
            foreach (var row in keep)                 // collapse blank padding
            {
                // A blank row is kept only after a non-blank one, so runs of blanks collapse to
                // one and a leading blank is dropped, while the divider is always kept.
                if (!(IsBlankOrLine(row) && row != divider) || (kept.Count > 0 && !IsBlankOrLine(kept[kept.Count - 1])))
                    kept.Add(row);
            }
            // Trailing blanks are trimmed as well, but never the divider.
            while (kept.Count > 0 && IsBlankOrLine(kept[kept.Count - 1]) && kept[kept.Count - 1] != divider)
                kept.RemoveAt(kept.Count - 1);

            var newRows = new List<object[]>();
            newRows.AddRange(rows.Take(itemsIdx + 1));
            newRows.AddRange(kept);
            if (moved.Count > 0)
            {
                // New rows are built with three cells, and a blank row separates each section from
                // the one before it.
                newRows.Add(new object[] { "", "", "" });
                newRows.Add(new object[] { "[CONSUMABLES]", "", "" });
                if (divider != null) newRows.Add(divider);
                newRows.AddRange(moved);
            }
            if (sectionEnd < rows.Count)
            {
                newRows.Add(new object[] { "", "", "" });
                newRows.AddRange(rows.Skip(sectionEnd));
            }
            // The existing list object is cleared and refilled instead of being replaced through
            // the property.
            list.Clear();
            foreach (var row in newRows) list.Add(row);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"TerminalFormatter store section: {e.Message}"); }
    }
}
