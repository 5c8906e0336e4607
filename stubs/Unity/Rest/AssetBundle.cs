// Stand-in for the Unity engine's asset bundles, kept plain: the engine's bundle format can't be
// read here, so a file opens as an empty bundle that holds no assets.
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        // Null when there is no such file, as in the engine.
        public static AssetBundle LoadFromFile(string path) =>
            File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;

        public T LoadAsset<T>(string name) where T : Object => null;
    }
}
