// Stand-in for the game's save library (Easy Save 3): keys and values persisted to a real file per
// save name, as JSON, under ES3.Folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using UnityEngine;

public static class ES3
{
    // Stand-in: where the save files go (default: a folder of this process under the temp folder).
    public static string Folder = Path.Combine(Path.GetTempPath(), "ES3-standin-" + Environment.ProcessId);

    static readonly JsonSerializerOptions options = new JsonSerializerOptions
    {
        IncludeFields = true,
        Converters = { new Vector3Converter() },
    };

    public static void Save<T>(string key, T value, string filePath)
    {
        JsonObject file = Read(filePath);
        file[key] = JsonSerializer.SerializeToNode(value, options);
        Write(filePath, file);
    }

    public static T Load<T>(string key, string filePath)
    {
        JsonObject file = Read(filePath);
        if (!file.TryGetPropertyValue(key, out JsonNode node))
            throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + filePath + "\".");
        return node == null ? default : node.Deserialize<T>(options);
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        JsonObject file = Read(filePath);
        if (!file.TryGetPropertyValue(key, out JsonNode node)) return defaultValue;
        return node == null ? default : node.Deserialize<T>(options);
    }

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static void DeleteKey(string key, string filePath)
    {
        JsonObject file = Read(filePath);
        if (file.Remove(key)) Write(filePath, file);
    }

    /// <summary>
    /// Relative save names resolve under Folder here, whereas Easy Save 3 resolves them under
    /// Application.persistentDataPath by default.
    /// </summary>
    static string PathOf(string filePath) => Path.Combine(Folder, filePath);

    static JsonObject Read(string filePath)
    {
        if (string.IsNullOrEmpty(filePath)) throw new ArgumentException("No save file named");
        string path = PathOf(filePath);
        // A missing file reads as an empty object here, so the two-argument Load throws
        // KeyNotFoundException for it. Easy Save 3 throws FileNotFoundException when the file does
        // not exist.
        if (!File.Exists(path)) return new JsonObject();
        return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
    }

    static void Write(string filePath, JsonObject file)
    {
        string path = PathOf(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, file.ToJsonString());
    }

    // A Vector3 is stored as [x, y, z].
    sealed class Vector3Converter : JsonConverter<Vector3>
    {
        public override Vector3 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions o)
        {
            float[] v = JsonSerializer.Deserialize<float[]>(ref reader, o);
            return new Vector3(v[0], v[1], v[2]);
        }

        public override void Write(Utf8JsonWriter writer, Vector3 value, JsonSerializerOptions o)
        {
            writer.WriteStartArray();
            writer.WriteNumberValue(value.x);
            writer.WriteNumberValue(value.y);
            writer.WriteNumberValue(value.z);
            writer.WriteEndArray();
        }
    }
}
