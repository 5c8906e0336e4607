// Stand-in for the Unity engine's asset bundles. A stand-in bundle is a zip archive: each entry is
// one asset named by its file name without the extension. A .png entry loads as a Texture2D (its
// size read from the PNG header) or, when a Sprite is asked for, as a Sprite over the whole
// texture; a .wav entry loads as an AudioClip (its length read from the WAV header).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        // Null (and an error in the log) when the file isn't a bundle.
        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                var bundle = new AssetBundle { name = Path.GetFileName(path) };
                using (ZipArchive zip = ZipFile.OpenRead(path))
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        if (e.FullName.EndsWith("/")) continue;
                        using var s = e.Open();
                        using var ms = new MemoryStream();
                        s.CopyTo(ms);
                        bundle.entries[e.Name] = ms.ToArray();
                    }
                return bundle;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
            {
                Debug.LogError("Unable to read header from archive file: " + path);
                return null;
            }
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            bool sprite = typeof(T) == typeof(Sprite);
            string key = (sprite ? "Sprite/" : "") + name;
            if (!loaded.TryGetValue(key, out Object asset))
            {
                asset = Make(name, sprite);
                loaded[key] = asset;
            }
            return asset as T;
        }

        Object Make(string name, bool sprite)
        {
            foreach (var kv in entries)
            {
                if (!string.Equals(Path.GetFileNameWithoutExtension(kv.Key), name, StringComparison.OrdinalIgnoreCase)) continue;
                string ext = Path.GetExtension(kv.Key).ToLowerInvariant();
                byte[] data = kv.Value;
                if (ext == ".png" && data.Length >= 24)
                {
                    // The IHDR chunk follows the 8-byte signature: width and height, big-endian.
                    int w = BigEndian(data, 16), h = BigEndian(data, 20);
                    Texture2D tex = sprite && loaded.TryGetValue(name, out Object t) && t is Texture2D done
                        ? done : new Texture2D(w, h) { name = name };
                    if (!sprite) return tex;
                    loaded[name] = tex;
                    var s = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f);
                    s.name = name;
                    return s;
                }
                if (ext == ".wav" && !sprite)
                    return Wav(name, data);
            }
            return null;
        }

        static int BigEndian(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];

        // Channels and rate from the "fmt " chunk, the sample count from the "data" chunk's size.
        static AudioClip Wav(string name, byte[] d)
        {
            int channels = 1, rate = 44100, bits = 16, samples = 0;
            for (int at = 12; at + 8 <= d.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(d, at, 4);
                int size = BitConverter.ToInt32(d, at + 4);
                if (id == "fmt " && at + 24 <= d.Length)
                {
                    channels = BitConverter.ToInt16(d, at + 10);
                    rate = BitConverter.ToInt32(d, at + 12);
                    bits = BitConverter.ToInt16(d, at + 22);
                }
                else if (id == "data")
                    samples = size / Math.Max(1, channels * bits / 8);
                at += 8 + size + (size & 1);
            }
            return AudioClip.Create(name, samples, channels, rate, false);
        }
    }
}
