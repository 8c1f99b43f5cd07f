/*
 * Stand-in for BepInEx's config classes, as a small working replacement. The file holds
 * "[Section]" blocks of "# description" and "Key = Value" lines. Keys read from the file that are
 * not bound are kept and written back until they are bound. Values convert with the invariant
 * culture: enums by name, float, bool.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed record ConfigDefinition(string Section, string Key);

public abstract class ConfigEntryBase
{
    internal string Description;

    internal abstract string Serialized { get; set; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private static readonly TypeConverter Converter = TypeDescriptor.GetConverter(typeof(T));

    public T Value { get; set; }

    internal override string Serialized
    {
        get => Converter.ConvertToInvariantString(Value);
        set
        {
            try
            {
                Value = (T)Converter.ConvertFromInvariantString(value);
            }
            catch (System.Exception)
            {
                // A value that does not convert leaves the entry as it was.
            }
        }
    }
}

public class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    private readonly Dictionary<ConfigDefinition, string> _unbound = new Dictionary<ConfigDefinition, string>();

    public ConfigFile(string configPath)
    {
        ConfigFilePath = configPath;
        Reload();
    }

    public string ConfigFilePath { get; }

    /// <summary>Returns an entry holding the value read from the file, else the default.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        ConfigDefinition definition = new ConfigDefinition(section, key);
        ConfigEntry<T> entry = new ConfigEntry<T> { Description = description, Value = defaultValue };
        if (_unbound.Remove(definition, out string text))
        {
            entry.Serialized = text;
        }
        _entries[definition] = entry;
        return entry;
    }

    /// <summary>Reads the file again; bound entries take its values, other keys are kept as read.</summary>
    public void Reload()
    {
        if (!File.Exists(ConfigFilePath))
        {
            return;
        }

        string section = string.Empty;
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                continue;
            }

            int eq = line.IndexOf('=');
            if (line.StartsWith('#') || eq < 0)
            {
                continue;
            }

            ConfigDefinition definition = new ConfigDefinition(section, line[..eq].Trim());
            string value = line[(eq + 1)..].Trim();
            if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
            {
                entry.Serialized = value;
            }
            else
            {
                _unbound[definition] = value;
            }
        }
    }

    public void Save()
    {
        StringBuilder text = new StringBuilder();
        var all = _entries.Select(e => (e.Key, e.Value.Description, Value: e.Value.Serialized))
            .Concat(_unbound.Select(u => (u.Key, Description: (string)null, u.Value)));
        foreach (var group in all.GroupBy(e => e.Key.Section))
        {
            text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
            foreach (var e in group)
            {
                if (e.Description != null)
                {
                    text.Append("# ").AppendLine(e.Description);
                }
                text.Append(e.Key.Key).Append(" = ").AppendLine(e.Value).AppendLine();
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    /// <summary>Drops a bound entry; keys only read from the file stay, and nothing is written.</summary>
    public bool Remove(ConfigDefinition key)
    {
        return _entries.Remove(key);
    }
}
