// Stand-in for CSync (com.sigurd.csync 5.0.0), the config syncing mod: synced configs and entries, as seen by the host.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;

namespace CSync
{
    // The mod itself, so the loader lists it under its GUID.
    [BepInPlugin("com.sigurd.csync", "CSync", "5.0.0")]
    public class CSyncPlugin : BaseUnityPlugin
    {
    }
}

namespace CSync.Lib
{
    // Marks a field (or a property's backing field) whose SyncedEntry is sent to the other players.
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SyncedEntryFieldAttribute : Attribute
    {
    }

    // A setting bound in a ConfigFile whose value the host shares with everyone.
    public class SyncedEntry<T>
    {
        public ConfigEntry<T> Entry { get; }

        public SyncedEntry(ConfigEntry<T> entry) { Entry = entry ?? throw new ArgumentNullException(nameof(entry)); }

        // On the host the synced value is the local one, read from the config entry.
        public T Value => Entry.Value;

        public override string ToString() => $"{Entry.Definition} = {Value}";
    }

    // Base of a mod's synced config, named by the mod's GUID.
    public class SyncedConfig2<T> where T : SyncedConfig2<T>
    {
        public string GUID { get; }

        // The entries Register found on the tagged fields, by their definition.
        internal readonly Dictionary<ConfigDefinition, object> SyncedEntries = new Dictionary<ConfigDefinition, object>();

        public SyncedConfig2(string guid) { GUID = guid; }
    }

    public static class ConfigManager
    {
        // Collects the SyncedEntry of every [SyncedEntryField] field into the config's synced set (all must be bound).
        public static void Register<T>(T config) where T : SyncedConfig2<T>
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            config.SyncedEntries.Clear();
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (var type = config.GetType(); type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(all | BindingFlags.DeclaredOnly))
                {
                    if (field.GetCustomAttribute<SyncedEntryFieldAttribute>() == null) continue;
                    var value = field.GetValue(config);
                    if (value == null)
                        throw new InvalidOperationException($"Synced entry field {type.Name}.{field.Name} is not bound.");
                    var entry = (ConfigEntryBase)value.GetType().GetProperty("Entry").GetValue(value);
                    config.SyncedEntries[entry.Definition] = value;
                }
            }
        }
    }
}

namespace CSync.Extensions
{
    using CSync.Lib;

    public static class SyncedBindingExtensions
    {
        public static SyncedEntry<V> BindSyncedEntry<V>(this ConfigFile configFile, string section, string key, V defaultValue, string description)
            => new SyncedEntry<V>(configFile.Bind(section, key, defaultValue, description));

        public static SyncedEntry<V> BindSyncedEntry<V>(this ConfigFile configFile, string section, string key, V defaultValue, ConfigDescription description)
            => new SyncedEntry<V>(configFile.Bind(section, key, defaultValue, description));
    }
}
