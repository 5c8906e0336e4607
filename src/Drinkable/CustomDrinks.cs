/*
 * Makes a networked scrap item for every custom drink by cloning the game's Red soda prefab and
 * its Item once the network manager starts. Each clone gets its own network hash, name, icon, scan
 * text and can texture. The items are then added to the round's item list and, on each scrap
 * spawn, to the level's spawnable scrap, with weight and value scaled from the drink's price. Make
 * fills the shared items dictionary and the base values; until it has run, ItemFor returns null
 * and the later patches add nothing.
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

namespace Drinkable
{
    [HarmonyPatch]
    internal static class CustomDrinks
    {
        private static readonly Dictionary<DrinkId, Item> items = new Dictionary<DrinkId, Item>();
        /// <summary>
        /// The non-public GlobalObjectIdHash field; when it isn't found, the ?. call below skips
        /// setting the hash.
        /// </summary>
        private static readonly FieldInfo hashField = typeof(NetworkObject).GetField("GlobalObjectIdHash",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// An inactive parent, so the cloned prefabs never wake up or show in a scene.
        /// </summary>
        private static GameObject holder;
        /// <summary>
        /// Set before the work starts, so a later Start never runs this again, even if the first
        /// attempt failed.
        /// </summary>
        private static bool made;

        /// <summary>
        /// Taken from the soda's first renderer and kept for other code to reuse.
        /// </summary>
        internal static Material BaseMaterial;

        internal static Item ItemFor(DrinkDef def) => def != null && items.TryGetValue(def.id, out var i) ? i : null;
        internal static IEnumerable<Item> All => items.Values;

        // Once, when the game starts its network manager.
        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        [HarmonyPostfix]
        static void Make()
        {
            if (made) return;
            made = true;
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || nm.NetworkConfig == null || nm.NetworkConfig.Prefabs == null)
                {
                    Plugin.Log.LogError("Our drinks: no network manager yet."); return;
                }

                // The soda's own thing to copy (it's in the game's files).
                GameObject red = null;
                foreach (var np in nm.NetworkConfig.Prefabs.Prefabs)
                {
                    var grabbable = np?.Prefab?.GetComponent<GrabbableObject>();
                    // The source prefab is found by its item name.
                    if (grabbable != null && grabbable.itemProperties != null && grabbable.itemProperties.itemName == "Red soda")
                    { red = np.Prefab; break; }
                }
                if (red == null)
                {
                    Plugin.Log.LogError("Our drinks: the Red soda wasn't found, so Bolt Cola and the others can't be made.");
                    return;
                }
                var baseItem = red.GetComponent<GrabbableObject>().itemProperties;

                // The soda's own scrap value; ours are scaled from it when scrap spawns.
                baseMin = baseItem.minValue;
                baseMax = baseItem.maxValue;
                var redIcon = Assets.CanIcon("RedSoda");
                // This changes the icon on the game's own soda item as well.
                if (redIcon != null) baseItem.itemIcon = redIcon;

                var sodaRenderer = red.GetComponentInChildren<Renderer>(true);
                if (sodaRenderer != null && sodaRenderer.sharedMaterial != null) BaseMaterial = sodaRenderer.sharedMaterial;

                holder = new GameObject("DrinkablePrefabs");
                holder.SetActive(false);
                holder.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(holder);

                foreach (var def in DrinkDefs.All.Where(d => d.Custom))
                {
                    var clone = UnityEngine.Object.Instantiate(red, holder.transform);
                    clone.name = "Drinkable_" + def.key;
                    clone.hideFlags = HideFlags.HideAndDontSave;
                    // The hash comes from the drink's key, so every client computes the same
                    // GlobalObjectIdHash and the network can match the prefab. It uses the first
                    // four bytes of the MD5 digest.
                    hashField?.SetValue(clone.GetComponent<NetworkObject>(), Hash("Drinkable." + def.key));

                    // Copying the ScriptableObject leaves the soda's own Item untouched when it is
                    // renamed and repriced.
                    var item = UnityEngine.Object.Instantiate(baseItem);
                    item.name = "Drinkable_" + def.key;
                    item.itemName = def.itemName;
                    item.spawnPrefab = clone;
                    item.isScrap = true;
                    // minValue/maxValue are set when scrap spawns (below), where the price config's in.
                    var icon = Assets.CanIcon(def.key);
                    if (icon != null) item.itemIcon = icon;
                    clone.GetComponent<GrabbableObject>().itemProperties = item;

                    // What the scanner reads off, on every node the soda has.
                    foreach (var node in clone.GetComponentsInChildren<ScanNodeProperties>(true))
                        node.headerText = def.itemName;

                    // The can. Every renderer the soda has gets its own copy of the material, with the can on it.
                    var tex = Assets.CanTexture(def.key);
                    // Without a texture the clone keeps the soda's original materials.
                    if (tex != null)
                    {
                        foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
                        {
                            var mats = r.sharedMaterials;
                            bool any = false;
                            for (int i = 0; i < mats.Length; i++)
                            {
                                if (mats[i] == null) continue;
                                // Each slot gets a new material, so the shared soda material is
                                // never changed. Both texture property names are set, so it works
                                // with either shader layout.
                                var m = new Material(mats[i]);
                                m.name = "Drinkable_" + def.key;
                                if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", tex);
                                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
                                mats[i] = m; any = true;
                            }
                            // sharedMaterials returns a copy of the array, so the edited array has
                            // to be assigned back.
                            if (any) r.sharedMaterials = mats;
                        }
                    }

                    // The prefab is registered with the network manager so it can be spawned over
                    // the network.
                    nm.AddNetworkPrefab(clone);
                    items[def.id] = item;
                }
                Plugin.Log.LogInfo($"Made {items.Count} drinks: {string.Join(", ", items.Values.Select(i => i.itemName))}.");
            }
            catch (Exception e) { Plugin.Log.LogError($"Our drinks: {e}"); }
        }

        private static uint Hash(string s)
        {
            using (MD5 md5 = MD5.Create()) return BitConverter.ToUInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(s)), 0);
        }

        // Our drinks go into the game's item list when the round starts up.
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        static void AddToItemList(StartOfRound __instance)
        {
            // Runs at high priority so the items are in the list before later prefixes read it.
            // The Contains check stops a second Awake from adding duplicates.
            try
            {
                var list = __instance.allItemsList?.itemsList;
                if (list == null) return;
                foreach (var def in DrinkDefs.All.Where(d => d.Custom))
                {
                    var item = ItemFor(def);
                    if (item != null && !list.Contains(item)) list.Add(item);                    
                }
            }
            catch (Exception e) { Plugin.Log.LogError($"Our drinks (item list): {e}"); }
        }

        // Dearer drinks spawn less often; 30 is the anchor price.
        internal static float ScrapWeight(DrinkDef def)
            => Mathf.Sqrt(30f / Mathf.Max(10, def.price.Invoke()));

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        [HarmonyPrefix]
        static void AddToScrap(RoundManager __instance)
        {
            try
            {
                var level = __instance.currentLevel;
                if (level == null || level.spawnableScrap == null) return;

                // Take ours out first, so they aren't added a second time on a later load.
                level.spawnableScrap.RemoveAll(s =>
                    s != null && s.spawnableItem != null && items.ContainsValue(s.spawnableItem));

                var cfg = SodaConfig.Instance;
                // None at the Company building.
                if (!cfg.ScrapSpawn.Value || level.levelID == 3) return;
                foreach (var def in DrinkDefs.All.Where(d => d.Custom && d.enabled()))
                {
                    var item = ItemFor(def);
                    if (item == null) continue;
                    // For example, rarity 20 at price 120 gives sqrt(30/120) = 0.5, so a weight of
                    // 10. A price of 5 is floored to 10, giving sqrt(3) ≈ 1.73 and a weight of 35.
                    // A weight of 0 adds nothing.
                    int w = Mathf.Max(0, Mathf.RoundToInt(cfg.ScrapRarity.Value * ScrapWeight(def)));
                    // The inverse of the weight: price 120 gives f = 2, doubling the soda's value
                    // range, so drinks that spawn less often are worth more.
                    float f = Mathf.Sqrt(Mathf.Max(10, def.price.Invoke()) / 30f);
                    // Values are only set once Make has found the soda. The maximum is kept at
                    // least one above the minimum.
                    if (baseMin > 0 && baseMax > 0) { item.minValue = Mathf.Max(1, Mathf.RoundToInt(baseMin*f)); item.maxValue = Mathf.Max(item.minValue+1, Mathf.RoundToInt(baseMax*f)); }
                    if (w > 0) level.spawnableScrap.Add(new SpawnableItemWithRarity(item, w));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Our drinks (scrap): {e.Message}"); }
        }

        /// <summary>
        /// -1 means Make has not read the soda's values yet.
        /// </summary>
        private static int baseMin = -1, baseMax = -1;
    }
}
