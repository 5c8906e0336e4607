/*
 * Finds the add-on's own art and sounds. On first use it loads the asset bundle that ships beside
 * the plugin's DLL, then looks assets up by name, caching what it found and what it didn't, since
 * some callers ask every frame. Without the bundle every lookup returns null, which callers treat
 * as no art: a blank icon, the game's own sound, an untextured part.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Drinkable;

internal static class Assets
{
    private const string BundleName = "drinkable";
    private static AssetBundle bundle;
    private static bool loaded;
    private static readonly Dictionary<string, Object> cache = new();

    internal static Sprite Icon(string name) => Get<Sprite>(name);
    internal static AudioClip Sound(string name) => Get<AudioClip>(name);
    internal static Sprite CanIcon(string key) => Get<Sprite>(key + "Icon");
    internal static Texture CanTexture(string key) => Get<Texture>(key);
    internal static Texture MachineTexture(string name) => Get<Texture>(name);

    private static T Get<T>(string name) where T : Object
    {
        if (string.IsNullOrEmpty(name)) return null;
        Load();
        string id = typeof(T).Name + "/" + name;
        // A miss is cached as null too, so it is looked up once.
        if (!cache.TryGetValue(id, out Object found))
        {
            found = bundle != null ? bundle.LoadAsset<T>(name) : null;
            cache[id] = found;
        }
        return found as T;
    }

    private static void Load()
    {
        if (loaded) return;
        loaded = true;
        string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";
        string path = Path.Combine(dir, BundleName);
        try { bundle = File.Exists(path) ? AssetBundle.LoadFromFile(path) : null; }
        catch (System.Exception e) { Plugin.Log.LogWarning("Asset bundle: " + e.Message); }
        if (bundle == null)
            Plugin.Log.LogInfo("The asset bundle \"" + BundleName + "\" isn't beside the plugin: icons are blank and the game's own sounds play.");
    }
}
