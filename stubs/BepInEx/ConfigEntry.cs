// Stand-in for BepInEx's ConfigEntry and its description types: a setting's value, kept within its
// acceptable values; a change raises SettingChanged and saves the file.
using System;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition
{
    public ConfigDefinition(string section, string key)
    {
        Section = section;
        Key = key;
    }

    public string Section { get; }
    public string Key { get; }
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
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
    /// <summary>
    /// Any order of bounds is accepted here, while BepInEx throws an ArgumentException when
    /// minValue is not lower than maxValue.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue)
    {
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value)
        => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        Description = description;
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public abstract object BoxedValue { get; set; }
    public event EventHandler SettingChanged;

    /// <summary>
    /// Always saves the file here, while BepInEx saves only while the file's SaveOnConfigSet is
    /// true, which is its default.
    /// </summary>
    protected void OnSettingChanged()
    {
        SettingChanged?.Invoke(this, EventArgs.Empty);
        ConfigFile.Save();
    }
}

public partial class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    public ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, description)
    {
        value = defaultValue;
    }

    public T Value
    {
        get => value;
        set
        {
            if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
            if (Equals(this.value, value)) return;
            this.value = value;
            OnSettingChanged();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}
