// Stand-in for CSync (com.sigurd.csync 5.0.0), the config syncing mod: synced configs and entries.
// The host sends a registered config's synced entries to each client that joins, and again when
// one of them changes; while a client is in that session, its synced values are the host's.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Unity.Collections;
using Unity.Netcode;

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

    // What every synced entry has, whatever its type.
    public abstract class SyncedEntryBase
    {
        public abstract ConfigEntryBase BoxedEntry { get; }

        // The session whose host sent this entry's value; the value counts while that session lasts.
        internal CustomMessagingManager session;
        internal Action Changed;

        internal abstract void TakeHostValue(string text, CustomMessagingManager from);

        internal bool Synced
        {
            get
            {
                var nm = NetworkManager.Singleton;
                return session != null && nm != null && !nm.IsServer && nm.CustomMessagingManager == session;
            }
        }
    }

    // A setting bound in a ConfigFile whose value the host shares with everyone.
    public class SyncedEntry<T> : SyncedEntryBase
    {
        public ConfigEntry<T> Entry { get; }
        public override ConfigEntryBase BoxedEntry => Entry;
        T hostValue;

        public SyncedEntry(ConfigEntry<T> entry)
        {
            Entry = entry ?? throw new ArgumentNullException(nameof(entry));
            Entry.SettingChanged += (sender, e) => Changed?.Invoke();
        }

        // The host's value on a client in the session it came in, else the local one; the local file is untouched.
        public T Value => Synced ? hostValue : Entry.Value;

        internal override void TakeHostValue(string text, CustomMessagingManager from)
        {
            hostValue = (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
            session = from;
        }

        public override string ToString() => $"{Entry.Definition} = {Value}";
    }

    // Base of a mod's synced config, named by the mod's GUID.
    public class SyncedConfig2<T> where T : SyncedConfig2<T>
    {
        public string GUID { get; }

        // The entries Register found on the tagged fields, by their definition.
        internal readonly Dictionary<ConfigDefinition, SyncedEntryBase> SyncedEntries = new Dictionary<ConfigDefinition, SyncedEntryBase>();

        public SyncedConfig2(string guid) { GUID = guid; }
    }

    public static class ConfigManager
    {
        // Every registered config's message name and synced entries.
        static readonly Dictionary<string, Dictionary<ConfigDefinition, SyncedEntryBase>> configs = new Dictionary<string, Dictionary<ConfigDefinition, SyncedEntryBase>>();

        // Collects the SyncedEntry of every [SyncedEntryField] field into the config's synced set (all must be bound).
        public static void Register<T>(T config) where T : SyncedConfig2<T>
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (configs.Count == 0)
            {
                NetworkManager.OnInstantiated += Hook;
                if (NetworkManager.Singleton != null) Hook(NetworkManager.Singleton);
            }
            string name = "CSync." + config.GUID;
            configs[name] = config.SyncedEntries;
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
                    var synced = (SyncedEntryBase)value;
                    config.SyncedEntries[synced.BoxedEntry.Definition] = synced;
                    synced.Changed = () => SendToOthers(name);
                }
            }
        }

        // The host sends to a client that joins; a machine that starts as a client takes what its host sends.
        static void Hook(NetworkManager nm)
        {
            nm.OnClientConnectedCallback += id =>
            {
                if (!nm.IsServer) return;
                foreach (string name in configs.Keys) Send(nm, name, new[] { id });
            };
            nm.OnClientStarted += () =>
            {
                foreach (var config in configs)
                    nm.CustomMessagingManager.RegisterNamedMessageHandler(config.Key, (sender, reader) => Take(nm, config.Value, sender, reader));
            };
        }

        // A synced value changed on the host: the connected clients get the config again.
        static void SendToOthers(string name)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || !nm.IsListening) return;
            var others = new List<ulong>(nm.ConnectedClientsIds);
            others.Remove(nm.LocalClientId);
            Send(nm, name, others);
        }

        // The message: the entry count, then each entry's section, key and value as the file writes it.
        static void Send(NetworkManager nm, string name, IReadOnlyList<ulong> clients)
        {
            if (clients.Count == 0) return;
            var entries = configs[name];
            using var w = new FastBufferWriter(1024, Allocator.Temp, 1 << 20);
            w.WriteValueSafe(entries.Count);
            foreach (var synced in entries.Values)
            {
                w.WriteValueSafe(synced.BoxedEntry.Definition.Section);
                w.WriteValueSafe(synced.BoxedEntry.Definition.Key);
                w.WriteValueSafe(synced.BoxedEntry.GetSerializedValue());
            }
            nm.CustomMessagingManager.SendNamedMessage(name, clients, w);
        }

        static void Take(NetworkManager nm, Dictionary<ConfigDefinition, SyncedEntryBase> entries, ulong sender, FastBufferReader r)
        {
            if (sender != NetworkManager.ServerClientId) return;
            r.ReadValueSafe(out int count);
            for (int i = 0; i < count; i++)
            {
                r.ReadValueSafe(out string section);
                r.ReadValueSafe(out string key);
                r.ReadValueSafe(out string value);
                if (entries.TryGetValue(new ConfigDefinition(section, key), out var synced))
                    synced.TakeHostValue(value, nm.CustomMessagingManager);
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
