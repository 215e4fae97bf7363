// Stand-in for the mod loader's BepInEx.Configuration: a real INI-shaped .cfg file of bound entries (not the real BepInEx).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public partial class ConfigFile
{
    readonly Dictionary<(string Section, string Key), string> stored = new();
    readonly List<ConfigEntryBase> entries = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath)) Read();
        if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    // When true, binding a new entry or setting a Value writes the file.
    public bool SaveOnConfigSet { get; set; } = true;

    void Read()
    {
        string section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] == '[' && line[^1] == ']') { section = line[1..^1].Trim(); continue; }
            int eq = line.IndexOf('=');
            if (eq > 0) stored[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(section, key, defaultValue, new ConfigDescription(description));

    // Returns the stored value if the file has one that parses, else the default; clamped by the description's range.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        ConfigEntry<T> entry;
        lock (entries)
        {
            var found = entries.Find(e => e.Section == section && e.Key == key);
            if (found != null)
                return found as ConfigEntry<T> ?? throw new InvalidOperationException(
                    $"[{section}] {key} is already bound as {found.SettingType.Name}");
            entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (stored.TryGetValue((section, key), out var text) && TryParse(text, typeof(T), out var value))
                entry.Set((T)value, false);
            entries.Add(entry);
        }
        if (SaveOnConfigSet) Save();
        return entry;
    }

    // Writes every bound entry (description, type, default, range, value) and keeps unbound stored keys.
    public void Save()
    {
        lock (entries)
        {
            var text = new StringBuilder();
            var bound = entries.Select(e => (e.Section, e.Key)).ToHashSet();
            foreach (var section in entries.Select(e => e.Section).Concat(stored.Keys.Select(k => k.Section)).Distinct())
            {
                text.Append('[').Append(section).AppendLine("]");
                foreach (var e in entries.Where(e => e.Section == section))
                {
                    text.AppendLine();
                    foreach (var line in e.Description.Description.Split('\n'))
                        text.Append("## ").AppendLine(line.TrimEnd('\r'));
                    text.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(ToText(e.DefaultBoxed));
                    if (e.Description.AcceptableValues != null) text.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    text.Append(e.Key).Append(" = ").AppendLine(ToText(e.BoxedValue));
                }
                foreach (var (key, value) in stored.Where(s => s.Key.Section == section && !bound.Contains(s.Key)))
                    text.AppendLine().Append(key.Key).Append(" = ").AppendLine(value);
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    internal static string ToText(object value) => value switch
    {
        null => "",
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    static bool TryParse(string text, Type type, out object value)
    {
        // Convert.ChangeType cannot turn text into an enum, so a stored enum value is dropped here
        // and the default kept, unlike BepInEx, whose type converters parse enums.
        try { value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture); return true; }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException) { value = null; return false; }
    }
}

public abstract partial class ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
{
    public ConfigFile ConfigFile { get; } = configFile;
    public string Section { get; } = section;
    public string Key { get; } = key;
    public ConfigDescription Description { get; } = description;
    public abstract Type SettingType { get; }
    public abstract object BoxedValue { get; }
    internal abstract object DefaultBoxed { get; }
}

public sealed partial class ConfigEntry<T> : ConfigEntryBase
{
    T value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        : base(file, section, key, description)
    {
        DefaultValue = defaultValue;
        Set(defaultValue, false);
    }

    public T DefaultValue { get; }
    public override Type SettingType => typeof(T);
    public override object BoxedValue => value;
    internal override object DefaultBoxed => DefaultValue;

    public T Value
    {
        get => value;
        set => Set(value, true);
    }

    internal void Set(T newValue, bool save)
    {
        if (Description.AcceptableValues != null) newValue = (T)Description.AcceptableValues.Clamp(newValue);
        if (EqualityComparer<T>.Default.Equals(newValue, value) && save) return;
        value = newValue;
        if (save && ConfigFile.SaveOnConfigSet) ConfigFile.Save();
    }
}

public partial class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
{
    public string Description { get; } = description ?? "";
    public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
}

public abstract partial class AcceptableValueBase
{
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue)
    {
        // Equal bounds are accepted here, while BepInEx rejects a range whose minimum is not below
        // its maximum.
        if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        var v = (T)value;
        return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
    }

    public override string ToDescriptionString()
        => $"# Acceptable value range: From {ConfigFile.ToText(MinValue)} to {ConfigFile.ToText(MaxValue)}";
}
