// Stand-in for BepInEx.Configuration: settings bound to keys of a plain .cfg file that a person can
// edit, read when bound and written back on each change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

/// <summary>Where a setting lives in the .cfg; equal when section and key are.</summary>
public sealed record ConfigDefinition(string Section, string Key);

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    private readonly T min, max;

    public AcceptableValueRange(T minValue, T maxValue)
    {
        min = minValue;
        max = maxValue;
    }

    public override object Clamp(object value)
    {
        var v = (T)value;
        return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
    }
}

public class SettingChangedEventArgs : EventArgs
{
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

    public ConfigEntryBase ChangedSetting { get; }
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, ConfigDescription description)
    {
        ConfigFile = file;
        Definition = definition;
        SettingType = settingType;
        Description = description;
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public Type SettingType { get; }
    public ConfigDescription Description { get; }
    public abstract object BoxedValue { get; set; }

    /// <summary>The value as the .cfg holds it: true/false, floats in the invariant culture.</summary>
    public string GetSerializedValue()
        => BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

    public void SetSerializedValue(string value)
    {
        // A value that doesn't parse leaves the setting as it was, as BepInEx does.
        try { BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture); }
        catch (FormatException) { Console.WriteLine($"[Warning:BepInEx] {Definition.Key}: \"{value}\" is not a {SettingType.Name}."); }
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(file, definition, typeof(T), description) => value = defaultValue;

    /// <summary>Kept within the description's acceptable values; a change reaches the file.</summary>
    public T Value
    {
        get => value;
        set
        {
            if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
            if (Equals(this.value, value)) return;
            this.value = value;
            ConfigFile.OnSettingChanged(this);
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    private readonly Dictionary<ConfigDefinition, string> inFile = new();

    public ConfigFile(string configPath)
    {
        ConfigFilePath = configPath;
        if (!File.Exists(configPath)) return;
        var section = "";
        foreach (var raw in File.ReadAllLines(configPath))
        {
            var line = raw.Trim();
            var i = line.IndexOf('=');
            if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
            else if (i > 0 && !line.StartsWith("#")) inFile[new(section, line[..i].Trim())] = line[(i + 1)..].Trim();
        }
    }

    public string ConfigFilePath { get; }

    /// <summary>True: each change writes the file.</summary>
    public bool SaveOnConfigSet { get; set; } = true;

    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>The entry for section and key, with the value the file holds for it, if any.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        var definition = new ConfigDefinition(section, key);
        if (entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;
        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
        entries[definition] = entry;
        if (inFile.TryGetValue(definition, out var text)) entry.SetSerializedValue(text);
        if (SaveOnConfigSet) Save();
        return entry;
    }

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        if (SaveOnConfigSet) Save();
    }

    /// <summary>Writes each section, and in it each setting's description as a ## comment above
    /// its "Key = value" line.</summary>
    public void Save()
    {
        var text = new StringBuilder();
        foreach (var section in entries.Values.GroupBy(e => e.Definition.Section))
        {
            text.Append($"[{section.Key}]\n");
            foreach (var entry in section)
                text.Append($"\n## {entry.Description.Description}\n{entry.Definition.Key} = {entry.GetSerializedValue()}\n");
            text.Append('\n');
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
