// Stand-in for BepInEx configuration: a plugin's .cfg file of sections, described entries and values.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public record ConfigDefinition(string Section, string Key);

public abstract class ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, string description)
{
    public ConfigFile ConfigFile { get; } = file;
    public ConfigDefinition Definition { get; } = definition;
    public Type SettingType { get; } = settingType;
    public object DefaultValue { get; } = defaultValue;
    public string Description { get; } = description;
    public abstract object BoxedValue { get; set; }

    /// <summary>
    /// Converts through TypeDescriptor. BepInEx itself uses its own TomlTypeConverter, so a value's
    /// text can differ from what BepInEx would write.
    /// </summary>
    public string GetSerializedValue() => TypeDescriptor.GetConverter(SettingType).ConvertToInvariantString(BoxedValue);
    public void SetSerializedValue(string value) => BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(value);
}

public sealed class ConfigEntry<T>(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
    : ConfigEntryBase(file, definition, typeof(T), defaultValue, description)
{
    private T value = defaultValue;

    public T Value
    {
        get => value;
        set
        {
            this.value = value;
            // Saves on every set. BepInEx also raises SettingChanged and saves only while the
            // file's SaveOnConfigSet is true.
            ConfigFile.Save();
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

public class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    // Values read from the file whose entries are not bound yet.
    private readonly Dictionary<ConfigDefinition, string> saved = new();

    public string ConfigFilePath { get; }

    public ConfigFile(string configPath)
    {
        ConfigFilePath = configPath;
        if (!File.Exists(configPath))
            return;
        string section = "";
        foreach (var raw in File.ReadAllLines(configPath))
        {
            var line = raw.Trim();
            int equals = line.IndexOf('=');
            if (line.StartsWith('[') && line.EndsWith(']'))
                section = line[1..^1].Trim();
            else if (!line.StartsWith('#') && equals > 0)
                saved[new ConfigDefinition(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
        }
    }

    public ConfigEntryBase this[ConfigDefinition key] => entries[key];

    public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        var definition = new ConfigDefinition(section, key);
        if (entries.TryGetValue(definition, out var bound))
            return (ConfigEntry<T>)bound;
        var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
        entries[definition] = entry;
        if (saved.Remove(definition, out var value))
            entry.SetSerializedValue(value);
        Save();
        return entry;
    }

    /// <summary>
    /// Writes only "##" description lines above each "key = value". BepInEx's file also has a
    /// header and "# Setting type" and "# Default value" lines for each entry.
    /// </summary>
    public void Save()
    {
        var text = new StringBuilder();
        var all = entries.Values.Select(e => (e.Definition, e.Description, Value: e.GetSerializedValue()))
            .Concat(saved.Select(s => (Definition: s.Key, Description: (string)null, s.Value)));
        foreach (var section in all.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            text.Append($"[{section.Key}]\n\n");
            foreach (var entry in section.OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
            {
                foreach (var line in entry.Description?.Split('\n') ?? [])
                    text.Append($"## {line}\n");
                text.Append($"{entry.Definition.Key} = {entry.Value}\n\n");
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }
}
