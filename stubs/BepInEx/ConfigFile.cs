// Stand-in for BepInEx.Configuration.ConfigFile: a plugin's settings file (read, bind, save).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // Reached by name from the plugin (Traverse): keep these names and types.
        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no entry is bound to yet.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_ioLock) return Entries[key]; }
        }

        public ICollection<ConfigDefinition> Keys
        {
            get { lock (_ioLock) return Entries.Keys.ToArray(); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // BepInEx's Bind first rejects a type its converter cannot handle with an
            // ArgumentException. This stub creates the entry anyway, so the failure shows only
            // when the entry is serialized, as in the Save below while SaveOnConfigSet is on.
            var definition = new ConfigDefinition(section, key);
            lock (_ioLock)
            {
                if (Entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;

                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                Entries[definition] = entry;
                // A value stored in the file wins over the default.
                if (OrphanedEntries.TryGetValue(definition, out var stored))
                {
                    entry.SetSerializedValue(stored);
                    OrphanedEntries.Remove(definition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        // Reads the file: values of bound entries are set, the others are kept as orphans.
        private void Read()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath, Utility.UTF8NoBom))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    var parts = line.Split(new[] { '=' }, 2);
                    if (parts.Length != 2) continue;
                    ConfigDefinition definition;
                    try { definition = new ConfigDefinition(section, parts[0].Trim()); }
                    catch (ArgumentException) { continue; }
                    var value = parts[1].Trim();
                    if (Entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            }
        }

        // Writes every entry and orphan, sections in alphabetical order.
        public void Save()
        {
            lock (_ioLock)
            {
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (dir != null) Directory.CreateDirectory(dir);
                using (var w = new StreamWriter(ConfigFilePath, false, Utility.UTF8NoBom))
                {
                    if (_ownerMetadata != null)
                    {
                        w.WriteLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                        w.WriteLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                        w.WriteLine();
                    }
                    var all = Entries.Select(x => (def: x.Key, entry: x.Value, value: x.Value.GetSerializedValue()))
                        .Concat(OrphanedEntries.Select(x => (def: x.Key, entry: (ConfigEntryBase)null, value: x.Value)));
                    foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        w.WriteLine($"[{section.Key}]");
                        foreach (var (def, entry, value) in section)
                        {
                            w.WriteLine();
                            entry?.WriteDescription(w);
                            w.WriteLine($"{def.Key} = {value}");
                        }
                        w.WriteLine();
                    }
                }
            }
        }

        // Called by an entry whose value changed.
        internal void OnSettingChanged(ConfigEntryBase changed)
        {
            // This only saves. BepInEx's ConfigFile also raises its own SettingChanged event
            // carrying the changed entry, which this stub does not have.
            if (SaveOnConfigSet) Save();
        }
    }
}
