/*
 * Attaches a DrinkItem component to a drink bottle the first time one is asked for, and keeps its
 * drunk count and scan-node text in step. For looks up the definition from the item, caches the
 * scan node and its original header, and then builds the scan text. SetUsed changes the count,
 * refreshes the scan text and, when the local player holds the bottle, redraws the control tips.
 */
using System;
using UnityEngine;

namespace Drinkable;

/// <summary>
/// Runtime state for one bottle in the world: what it holds, and whether it has been drunk.
/// Created the first time it is needed and lives on the bottle, so that every code path
/// sees the same instance.
/// </summary>
public class DrinkItem : MonoBehaviour
{
    public DrinkDef def;
    public GrabbableObject item;

    /// <summary>How often it has been drunk from; any at all leaves it empty.</summary>
    public int used;

    private ScanNodeProperties scan;

    /// <summary>The bottle's state, added on first use; null for anything that is not a drink.</summary>
    internal static DrinkItem For(GrabbableObject g)
    {
        if (g == null)
        {
            return null;
        }

        // An existing component is returned as it is, so the definition lookup runs once per
        // bottle.
        DrinkItem d = g.GetComponent<DrinkItem>();
        if (d != null)
        {
            return d;
        }

        DrinkDef def = DrinkDefs.Find(g.itemProperties);
        if (def == null)
        {
            return null;
        }

        d = g.gameObject.AddComponent<DrinkItem>();
        d.def = def;
        d.item = g;

        d.scan = g.GetComponentInChildren<ScanNodeProperties>(true);
        if (d.scan != null)
        {
            if (d.scan.headerText != null && d.scan.headerText.Contains("???"))
            {
                d.scan.headerText = "Cheese soda";
            }

            // The header is saved before any "Empty " prefix is added, so repeated refreshes never
            // stack prefixes.
            d.scanHeader = d.scan.headerText;
        }

        // This call runs before RefreshScan, so the first scan text is built after it.
        Net.ApplyPending(d);
        d.RefreshScan();
        return d;
    }

    internal void SetUsed(int value)
    {
        // Negative counts are clamped to zero.
        used = Mathf.Max(0, value);
        RefreshScan();

        if (item != null && item.playerHeldBy != null)
        {
            var me = GameNetworkManager.Instance?.localPlayerController;
            // Tips are redrawn only when the local player is holding this bottle as the current
            // item.
            if (item.playerHeldBy == me && item.playerHeldBy.currentlyHeldObjectServer == item)
            {
                Drinking.SetTips(this);
            }
        }
    }

    private string scanHeader;
    private string scanSub;
    private int scanNodeType = -1;

    internal void RefreshScan()
    {
        if (scan == null)
        {
            return;
        }

        // The node's type is captured on the first refresh and restored later for bottles that are
        // not from the store.
        if (scanNodeType < 0)
        {
            scanNodeType = scan.nodeType;
        }

        // Store bottles scan as a plain node without sub text; other bottles get their
        // own node type back, and their sub text if it was taken.
        if (FromStore)
        {
            if (scan.nodeType != 0)
            {
                scan.nodeType = 0;
                // The sub text is saved at the moment the node switches to type 0, before it is
                // blanked.
                scanSub = scan.subText;
            }

            scan.subText = "";
        }
        else if (scan.nodeType != scanNodeType)
        {
            scan.nodeType = scanNodeType;
            if (scanSub != null && string.IsNullOrEmpty(scan.subText))
            {
                scan.subText = scanSub;
            }
        }

        string header = scanHeader ?? def.itemName;
        scan.headerText = Empty ? "Empty " + header : header;
    }

    /// <summary>
    /// A single use is enough to make a bottle empty.
    /// </summary>
    public bool Empty => used >= 1;

    /// <summary>From the storefront: the bottle has no scrap value.</summary>
    public bool FromStore => item != null && item.scrapValue <= 0;
}
