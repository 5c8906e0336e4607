/*
 * Moves sold drinks into a DRINKS section of the terminal store listing and drops unsold ones, in
 * three ways that share one name table. Vanilla rewrites the store page text, RenderPrefix
 * reorders TerminalFormatter's table rows just before they are rendered, and the AdvancedCompany
 * hook answers per item. Each first calls RefreshNames, which rebuilds the sold and hidden name
 * lists at most every two seconds, then matches displayed cells against those names with Matches
 * and Find. The row rewrite only runs while TerminalFormatter builds its store node text, which
 * StorePrefix and StoreFinalizer mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace Drinkable;

// Store sections: the drinks get their own DRINKS section in the vanilla store
// text, after the store's own items. SectionsInItemList leaves them in the item
// list instead. With TerminalFormatter the section is added to its store table,
// and AdvancedCompany's mobile terminal store is asked for the section by item.
internal static class StoreSections
{
    internal const string Drinks = "DRINKS";
    /// <summary>
    /// Starts far in the past, so the first RefreshNames call always rebuilds.
    /// </summary>
    private static float namesTime = -10f;
    private static readonly string[] Order = { Drinks };
    /// <summary>
    /// Item name to section for drinks that Shop.IsSold accepts; a new dictionary is built on each
    /// refresh.
    /// </summary>
    private static Dictionary<string, string> sectionOf = new();
    /// <summary>
    /// Names of drinks that are not sold, whose lines are removed from every store listing.
    /// </summary>
    private static List<string> hidden = new();
    /// <summary>
    /// Names in the terminal's buyableItemsList, which Vanilla uses to find where the store's own
    /// items end.
    /// </summary>
    private static List<string> storeNames = new();
    /// <summary>
    /// Matches one vanilla store line with its leading newline and captures the name before the
    /// two-space price separator, so "* Cola  //  Price: $20" captures "Cola".
    /// </summary>
    private static readonly Regex VanillaLine = new(@"\n\* (?<name>[^\n]*?)  //  Price: \$[^\n]*");
    /// <summary>
    /// True only between StorePrefix and StoreFinalizer, so RenderPrefix leaves tables from other
    /// pages alone.
    /// </summary>
    private static bool inStore;
    private static System.Reflection.PropertyInfo rowsProp;

    private static SodaConfig C => SodaConfig.Instance;

    private static void RefreshNames()
    {
        // Within two seconds of the last rebuild the cached lists are reused, so a change in what
        // is sold can show up to two seconds late.
        if (Time.realtimeSinceStartup - namesTime < 2f) return;
        namesTime = Time.realtimeSinceStartup;
        sectionOf = new Dictionary<string, string>();
        hidden = new List<string>();
        foreach (Shop.Entry entry in Shop.Entries)
            if (Shop.IsSold(entry)) sectionOf[entry.item.itemName] = Drinks;
            else hidden.Add(entry.item.itemName);
        Terminal terminal = Shop.Current;
        storeNames = new List<string>();
        // Without a terminal, storeNames stays empty and Vanilla puts the DRINKS section at the
        // end of the text.
        if (terminal == null) return;
        foreach (Item item in terminal.buyableItemsList)
            if (item != null) storeNames.Add(item.itemName);
    }

    private static bool Matches(string cell, string name)
    {
        if (string.IsNullOrEmpty(cell) || string.IsNullOrEmpty(name)) return false;
        // Strips rich text tags and the bullet, so "<color=x>* Cola</color>" compares as "Cola".
        cell = Regex.Replace(cell, @"<[^>]+>", "").Trim();
        if (cell.StartsWith("* ")) cell = cell[2..];
        int ellipsis = cell.IndexOf("...", StringComparison.Ordinal);
        // A cut name such as "Orange So..." matches any name that starts with "Orange So".
        if (ellipsis > 0) return name.StartsWith(cell[..ellipsis], StringComparison.OrdinalIgnoreCase);
        // The name must end at the end of the cell or at a space, so padding and later columns are
        // allowed, but "Colas" does not match "Cola".
        return cell.StartsWith(name, StringComparison.OrdinalIgnoreCase)
               && (cell.Length == name.Length || cell[name.Length] == ' ');
    }

    private static string SectionOfCell(string cell)
    {
        if (!Separate) return null;
        string best = Find(sectionOf.Keys.ToList(), cell);
        return best == null ? null : sectionOf[best];
    }

    // Longest name the cell belongs to (vanilla may cut a name and pad it)
    private static string Find(List<string> names, string cell)
    {
        // Longest first, because "Cola Zero" also matches the shorter name "Cola" followed by a
        // space.
        foreach (string n in names.OrderByDescending(n => n.Length))
            if (Matches(cell, n)) return n;
        return null;
    }

    private static bool Separate => C != null && C.StoreEnabled.Value && !C.SectionsInItemList.Value;

    // For decorators (AdvancedCompany): drinks get their section here
    internal static string SectionFor(Item item)
    {
        if (item == null || C == null) return null;
        RefreshNames();
        // Returns empty rather than null, so the previous decorator chained in
        // TryHookAdvancedCompany is not asked about hidden drinks.
        if (hidden.Contains(item.itemName)) return "";
        return Separate && sectionOf.TryGetValue(item.itemName, out string s) ? s : null;
    }

    internal static void TryHookAdvancedCompany()
    {
        // Its mobile terminal store: put the drinks under their own DRINKS header
        try
        {
            if (!Chainloader.PluginInfos.TryGetValue("com.potatoepet.AdvancedCompany", out PluginInfo info) || info.Instance == null)
                return;
            System.Reflection.FieldInfo field = info.Instance.GetType().Assembly
                .GetType("AdvancedCompany.Terminal.StoreSections")
                ?.GetField("ItemSection", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (field == null)
                { Plugin.Log.LogInfo("This AdvancedCompany version has no store sections: drinks stay in ITEMS on the mobile terminal."); return; }
            Func<Item, string> prev = field.GetValue(null) as Func<Item, string>;
            // Our answer comes first. Only a null falls through to the delegate that was there
            // before, so that decorator keeps working for other items.
            field.SetValue(null, new Func<Item, string>(item => SectionFor(item) ?? prev?.Invoke(item)));
            Plugin.Log.LogInfo("AdvancedCompany found: DRINKS section added to the mobile terminal store.");
        }
        catch (Exception e) { Plugin.Log.LogWarning("AdvancedCompany store sections: " + e.Message); }
    }

    internal static string Vanilla(string text)
    {
        // Only text that holds vanilla price lines is rewritten; anything else is returned
        // unchanged.
        if (string.IsNullOrEmpty(text) || !text.Contains("  //  Price: $")) return text;
        RefreshNames();
        List<Match> matches = VanillaLine.Matches(text).Cast<Match>().ToList();
        if (matches.Count == 0) return text;

        var moved = Order.ToDictionary(o => o, _ => new List<string>());
        int storeItemsEnd = -1;
        var sb = new System.Text.StringBuilder();
        int last = 0;
        foreach (Match m in matches)
        {
            string name = m.Groups["name"].Value;
            bool isHidden = hidden.Contains(Find(hidden.Concat(sectionOf.Keys).ToList(), name));
            string section = isHidden ? null : SectionOfCell(name);
            // Copies the text between the previous match and this one, so only the matched lines
            // are moved or dropped.
            sb.Append(text, last, m.Index - last);
            last = m.Index + m.Length;
            if (isHidden) continue;
            if (section != null) moved[section].Add(m.Value);
            else
            {
                sb.Append(m.Value);
                // Records where the last store item line ends in the new text. The position stays
                // valid because nothing is inserted before the loop finishes.
                if (IsStoreItem(name)) storeItemsEnd = sb.Length;
            }
        }
        sb.Append(text, last, text.Length - last);

        string extra = string.Concat(Order.Where(o => moved[o].Count > 0)
            .Select(o => "\n\n" + o + ":" + string.Concat(moved[o])));
        if (extra.Length > 0)
        {
            // With a Flashlight line, then a Cola line, then a SHIP UPGRADES block, Cola is
            // removed and "DRINKS:" plus its line is inserted right after Flashlight, before the
            // upgrades. If no store item line exists, the section goes after all the text.
            if (storeItemsEnd < 0) storeItemsEnd = sb.Length;
            sb.Insert(storeItemsEnd, extra);
        }
        return sb.ToString();
    }

    private static bool IsStoreItem(string name) => storeNames.Any(n => name.StartsWith(n, StringComparison.OrdinalIgnoreCase));

    // TerminalFormatter: its mobile store is a ConsoleTable with sections; add our section.
    internal static void TryPatchTerminalFormatter(Harmony harmony)
    {
        try
        {
            if (!Chainloader.PluginInfos.TryGetValue("TerminalFormatter", out PluginInfo tf) || tf.Instance == null) return;
            Type storeType = tf.Instance.GetType().Assembly.GetType("TerminalFormatter.Nodes.Store");
            var getNodeText = storeType != null ? AccessTools.Method(storeType, "GetNodeText") : null;
            Type tableType = null;
            if (Chainloader.PluginInfos.TryGetValue("MrovLib", out PluginInfo ml) && ml.Instance != null)
                tableType = ml.Instance.GetType().Assembly.GetType("ConsoleTables.ConsoleTable");
            var toStringCustom = tableType != null ? AccessTools.Method(tableType, "ToStringCustomDecoration") : null;
            // Kept for RenderPrefix, which reads and rewrites the table rows through it.
            rowsProp = tableType != null ? AccessTools.Property(tableType, "Rows") : null;
            // All three members are needed; if one is missing nothing is patched and only the
            // vanilla text gets the section.
            if (getNodeText == null || toStringCustom == null || rowsProp == null)
                { Plugin.Log.LogWarning("TerminalFormatter changed: the DRINKS store section is only on the vanilla store page."); return; }
            harmony.Patch(getNodeText, prefix: new HarmonyMethod(typeof(StoreSections), nameof(StorePrefix)),
                finalizer: new HarmonyMethod(typeof(StoreSections), nameof(StoreFinalizer)));
            harmony.Patch(toStringCustom,
                prefix: new HarmonyMethod(typeof(StoreSections), nameof(RenderPrefix)));
            Plugin.Log.LogInfo("TerminalFormatter found: DRINKS section in its store.");
        }
        catch (Exception e) { Plugin.Log.LogWarning("TerminalFormatter store section: " + e.Message); }
    }

    private static void StorePrefix() => inStore = true;
    /// <summary>
    /// Runs even when GetNodeText throws, so inStore is never left set; the exception is passed on
    /// unchanged.
    /// </summary>
    private static Exception StoreFinalizer(Exception __exception) { inStore = false; return __exception; }

    private static bool IsHeader(object[] row)
        => row is { Length: > 0 } && row[0] is string s && s.StartsWith("[") && s.EndsWith("]");

    private static bool IsBlankOrLine(object[] row)
    {
        if (row == null || row.Length == 0) return true;
        foreach (object c in row)
            if ((c?.ToString() ?? "").Trim().Trim('-').Length > 0) return false;
        return true;
    }

    private static void RenderPrefix(object __instance)
    {
        if (!inStore) return;
        try
        {
            // Works on the table's live row list just before it is turned into text.
            if (rowsProp.GetValue(__instance) is not IList<object[]> live || live.Count == 0) return;
            RefreshNames();
            var rows = live.ToList();
            int itemsHeader = rows.FindIndex(r => IsHeader(r) && (string)r[0] == "[ITEMS]");
            if (itemsHeader < 0) return;
            int itemsEnd = rows.FindIndex(itemsHeader + 1, r => IsHeader(r));
            if (itemsEnd < 0) itemsEnd = rows.Count;
            // A dash row right under the ITEMS header is reused under the DRINKS header and is
            // never dropped as a blank.
            object[] divider = itemsHeader + 1 < rows.Count && IsBlankOrLine(rows[itemsHeader + 1])
                               && (rows[itemsHeader + 1][0]?.ToString() ?? "").StartsWith("-")
                ? rows[itemsHeader + 1] : null;

            var moved = Order.ToDictionary(o => o, _ => new List<object[]>());
            var after = new List<object[]>();
            for (int i = itemsHeader + 1; i < itemsEnd; i++)
            {
                string name = rows[i][0]?.ToString() ?? "";
                if (hidden.Contains(Find(hidden.Concat(sectionOf.Keys).ToList(), name))) continue;
                string section = SectionOfCell(name);
                if (section != null) moved[section].Add(rows[i]);
                else after.Add(rows[i]);
            }
            var kept = new List<object[]>();
            foreach (object[] r in after)
                if (!(IsBlankOrLine(r) && r != divider) || (kept.Count > 0 && !IsBlankOrLine(kept[^1]))) kept.Add(r);
            while (kept.Count > 0 && IsBlankOrLine(kept[^1]) && kept[^1] != divider) kept.RemoveAt(kept.Count - 1);

            var left = new List<object[]>();
            left.AddRange(rows.Take(itemsHeader + 1));
            left.AddRange(kept);
            // A MEDICAL section right after ITEMS stays with it, so DRINKS comes after both.
            if (itemsEnd < rows.Count && (string)rows[itemsEnd][0] == "[MEDICAL]")
            {
                int end = rows.FindIndex(itemsEnd + 1, r => IsHeader(r));
                if (end < 0) end = rows.Count;
                var medical = rows.Skip(itemsEnd).Take(end - itemsEnd).ToList();
                while (medical.Count > 0 && IsBlankOrLine(medical[^1]) && medical[^1] != divider) medical.RemoveAt(medical.Count - 1);
                left.Add(new object[] { "", "", "" });
                left.AddRange(medical);
                itemsEnd = end;
            }
            foreach (string o in Order)
            {
                if (moved[o].Count == 0) continue;
                left.Add(new object[] { "", "", "" });
                left.Add(new object[] { "[" + o + "]", "", "" });
                if (divider != null) left.Add(divider);
                left.AddRange(moved[o]);
            }
            // The remaining sections follow after one blank row; rows added here have three cells.
            if (itemsEnd < rows.Count)
            {
                left.Add(new object[] { "", "", "" });
                left.AddRange(rows.Skip(itemsEnd));
            }
            // Refills the same list object instead of setting a new one, so the table renders the
            // new order.
            live.Clear();
            foreach (object[] r in left) live.Add(r);
        }
        catch (Exception e) { Plugin.Log.LogWarning("TerminalFormatter store section: " + e.Message); }
    }
}
