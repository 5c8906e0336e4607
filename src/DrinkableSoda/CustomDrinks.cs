/*
 * Clones the game's Red soda prefab and its Item once for each drink in DrinkDefs that has a key.
 * Each clone gets its own network hash, name, icon, scan header and texture, and is registered
 * with the network manager. Make fills the items dictionary once at game start. AddToItemList then
 * appends those Items to the ship's item list on each StartOfRound Awake. AddToScrap adds them to
 * the current level's scrap table, with a weight and sell range derived from each drink's price.
 * ItemFor and All read the same dictionary, so they return nothing until Make has stored
 * something.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace DrinkableSoda
{
    // Makes our soda bottles into proper items: added to the game's item list and to the
    // scrap that can be found on a moon.
    [HarmonyPatch]
    internal static class CustomDrinks
    {
        /// <summary>
        /// Filled only by Make, one entry per custom drink, keyed by id. AddToScrap also uses its
        /// values to recognise its own entries in a level's scrap list.
        /// </summary>
        private static readonly Dictionary<DrinkId, Item> items = new Dictionary<DrinkId, Item>();
        /// <summary>
        /// Looked up by reflection over public and non-public instance fields. It is null if no
        /// such field exists, and Make then skips setting the hash.
        /// </summary>
        private static readonly FieldInfo hashField = typeof(NetworkObject).GetField(
            "GlobalObjectIdHash",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public
        );

        /// <summary>
        /// The Red soda's own value range, read in Make. Both stay -1 until then, and AddToScrap
        /// rescales sell values only once both are above zero.
        /// </summary>
        private static int baseMin = -1;
        private static int baseMax = -1;

        private static GameObject holder;
        private static bool made;

        // The soda bottle's own material, kept from the Red soda bottle.
        internal static Material BaseMaterial;

        internal static Item ItemFor(DrinkDef def)
        {
            Item item;
            // Null for a null def, for the game's own drinks, and for any drink Make did not
            // store.
            return def == null || !items.TryGetValue(def.id, out item) ? null : item;
        }

        internal static IEnumerable<Item> All
        {
            get { return items.Values; }
        }

        // Made once, when the game starts — not per save.
        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        [HarmonyPostfix]
        private static void Make()
        {
            if (made)
            {
                return;
            }
            // Set before any work, so later calls return at once even if this one stopped early at
            // a check or an exception.
            made = true;

            try
            {
                var manager = NetworkManager.Singleton;
                if (manager == null || manager.NetworkConfig == null || manager.NetworkConfig.Prefabs == null)
                {
                    Plugin.Log.LogError("Our drinks: no network manager yet.");
                    return;
                }

                GameObject original = null;
                foreach (var prefab in manager.NetworkConfig.Prefabs.Prefabs)
                {
                    var grab = prefab != null && prefab.Prefab != null ? prefab.Prefab.GetComponent<GrabbableObject>() : null;
                    // The first registered prefab whose item is named exactly "Red soda" is the
                    // template. Null prefab entries are skipped.
                    if (grab != null && grab.itemProperties != null && grab.itemProperties.itemName == "Red soda")
                    {
                        original = prefab.Prefab;
                        break;
                    }
                }
                if (original == null)
                {
                    Plugin.Log.LogError("Our drinks: the Red soda wasn't found, so Bolt Cola and the others can't be made.");
                    return;
                }

                // These values are read before any copy is made and are never rescaled, because
                // AddToScrap changes only the copies.
                var originalProps = original.GetComponent<GrabbableObject>().itemProperties;
                baseMin = originalProps.minValue;
                baseMax = originalProps.maxValue;

                // The Red soda gets its own icon too; our bottles are copies of it.
                var iconSprite = Assets.CanIcon("RedSoda");
                if (iconSprite != null)
                {
                    // This is set on the Red soda's Item before it is copied, so a drink with no
                    // icon of its own keeps this one.
                    originalProps.itemIcon = iconSprite;
                }

                // The bottle's own material, kept from here.
                var originalRenderer = original.GetComponentInChildren<Renderer>(true);
                if (originalRenderer != null && originalRenderer.sharedMaterial != null)
                {
                    BaseMaterial = originalRenderer.sharedMaterial;
                }

                // Clones are parented under an inactive, hidden object that is kept across scene
                // loads. They are therefore inactive in the hierarchy and serve as templates
                // rather than live scene objects.
                holder = new GameObject("DrinkableSodaPrefabs") { hideFlags = HideFlags.HideAndDontSave };
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);

                foreach (var def in DrinkDefs.All.Where(d => d.Custom))
                {
                    var prefab = UnityEngine.Object.Instantiate(original, holder.transform);
                    prefab.name = "DrinkableSoda_" + def.key;
                    prefab.hideFlags = HideFlags.HideAndDontSave;

                    var net = prefab.GetComponent<NetworkObject>();
                    if (hashField != null)
                    {
                        // The hash comes only from the drink's key, so the same clone gets the
                        // same id on every machine running this code.
                        hashField.SetValue(net, Hash("DrinkableSoda." + def.key));
                    }

                    // A separate copy of the Item, so renaming it and later rescaling its values
                    // leaves the Red soda untouched. The copy points to the clone through
                    // spawnPrefab, and the clone points back through itemProperties.
                    var props = UnityEngine.Object.Instantiate(originalProps);
                    props.name = "DrinkableSoda_" + def.key;
                    props.itemName = def.itemName;
                    props.spawnPrefab = prefab;
                    props.isScrap = true;
                    var icon = Assets.CanIcon(def.key);
                    if (icon != null)
                    {
                        props.itemIcon = icon;
                    }
                    prefab.GetComponent<GrabbableObject>().itemProperties = props;

                    // The scan readout for it.
                    foreach (var scan in prefab.GetComponentsInChildren<ScanNodeProperties>(true))
                    {
                        scan.headerText = def.itemName;
                    }

                    // Its own look. sharedMaterials, not sharedMaterial: the bottle may use several
                    // materials, and only one would be changed.
                    var tex = Assets.CanTexture(def.key);
                    if (tex != null)
                    {
                        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                        {
                            var mats = renderer.sharedMaterials;
                            bool changed = false;
                            for (int i = 0; i < mats.Length; i++)
                            {
                                if (mats[i] == null)
                                {
                                    continue;
                                }
                                // Each non-null slot gets a new material copied from the shared
                                // one, so the texture change reaches neither the Red soda nor the
                                // other drinks. The array is assigned back only if at least one
                                // slot was replaced.
                                var m = new Material(mats[i]) { name = "DrinkableSoda_" + def.key };
                                // Whichever of the two texture slots the shader has.
                                if (m.HasProperty("_BaseColorMap"))
                                {
                                    m.SetTexture("_BaseColorMap", tex);
                                }
                                if (m.HasProperty("_MainTex"))
                                {
                                    m.SetTexture("_MainTex", tex);
                                }
                                mats[i] = m;
                                changed = true;
                            }
                            if (changed)
                            {
                                renderer.sharedMaterials = mats;
                            }
                        }
                    }

                    // Registered after the hash is set, so the network manager sees the final id.
                    manager.AddNetworkPrefab(prefab);

                    // Stored last, so a drink whose setup threw is never in the dictionary. The
                    // exception ends the whole loop, while drinks already made stay registered and
                    // stored.
                    items[def.id] = props;
                }

                Plugin.Log.LogInfo($"Made {items.Count} drinks: {string.Join(", ", items.Values.Select(i => i.itemName))}.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Our drinks: " + e);
            }
        }

        /// <summary>
        /// Takes the first four bytes of the MD5 of the UTF-8 string, in the platform's byte order.
        /// </summary>
        private static uint Hash(string s)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToUInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(s)), 0);
            }
        }

        // The list the ship uses to look items up by number.
        // Runs before the game reads it.
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static void AddToItemList(StartOfRound __instance)
        {
            try
            {
                // This runs before StartOfRound.Awake reads the list. Items already present are
                // skipped, so another Awake adds no duplicates, and drinks Make did not store are
                // left out.
                var list = __instance.allItemsList?.itemsList;
                if (list == null)
                {
                    return;
                }
                foreach (var def in DrinkDefs.All.Where(d => d.Custom))
                {
                    var item = ItemFor(def);
                    if (item != null && !list.Contains(item))
                    {
                        list.Add(item);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Our drinks (item list): " + e);
            }
        }

        // How often a bottle turns up next to the others: the square root of 30 over its price.
        internal static float ScrapWeight(DrinkDef def)
        {
            // The price is floored at 10. A price of 30 gives 1, a price of 120 gives 0.5, and a
            // price of 5 counts as 10 and gives about 1.73.
            return Mathf.Sqrt(30f / Mathf.Max(10, def.price()));
        }

        // Our bottles join a moon's scrap.
        [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
        [HarmonyPrefix]
        private static void AddToScrap(RoundManager __instance)
        {
            try
            {
                var level = __instance.currentLevel;
                if (level == null || level.spawnableScrap == null)
                {
                    return;
                }

                var config = SodaConfig.Instance;

                // Our bottles from an earlier round come off first, or they would be added again.
                level.spawnableScrap.RemoveAll(
                    s => s != null && s.spawnableItem != null && items.ContainsValue(s.spawnableItem)
                );

                // The removal above always runs first, so with scrap spawning off, or on the level
                // with ID 3, none of these bottles stay in the table.
                if (!config.ScrapSpawn.Value || level.levelID == 3)
                {
                    return;
                }

                foreach (var def in DrinkDefs.All.Where(d => d.Custom && d.enabled()))
                {
                    var item = ItemFor(def);
                    if (item == null)
                    {
                        continue;
                    }

                    // The config rarity is scaled by ScrapWeight and rounded, so a rarity of 20
                    // with a price of 120 gives 10. A result of 0 adds no entry, but the sell
                    // range below is still set.
                    int weight = Mathf.Max(0, Mathf.RoundToInt(config.ScrapRarity.Value * ScrapWeight(def)));

                    // A cheaper drink sells for less.
                    float sellFactor = Mathf.Sqrt(Mathf.Max(10, def.price()) / 30f);
                    // sellFactor is the inverse of ScrapWeight, so rarer bottles sell for more. A
                    // price of 120 gives a factor of 2, turning base values of 40 and 60 into 80
                    // and 120. The minimum is at least 1 and the maximum at least min + 1. These
                    // are set on the shared Item, so they apply to every later spawn of it.
                    if (baseMin > 0 && baseMax > 0)
                    {
                        item.minValue = Mathf.Max(1, Mathf.RoundToInt(baseMin * sellFactor));
                        item.maxValue = Mathf.Max(item.minValue + 1, Mathf.RoundToInt(baseMax * sellFactor));
                    }

                    if (weight > 0)
                    {
                        level.spawnableScrap.Add(new SpawnableItemWithRarity(item, weight));
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is logged, as a warning, and the scrap table keeps whatever was
                // changed before the error.
                Plugin.Log.LogWarning("Our drinks (scrap): " + e.Message);
            }
        }
    }
}
