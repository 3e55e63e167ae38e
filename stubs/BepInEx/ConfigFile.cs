// Stand-in for BepInEx's ConfigFile: settings bound by section and key, kept in a plain text file
// ("[Section]", "## description", "Key = value"). Values already in the file are read on Bind, and
// the file is written on every Bind and every changed value, so a setting survives a restart.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public partial class ConfigFile
{
    private readonly List<ConfigEntryBase> entries = new();
    private readonly Dictionary<(string, string), string> fileValues = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath;
        if (File.Exists(configPath))
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is var eq and > 0)
                    fileValues[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }
        if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        // A key bound before under another type gets a second entry here, while BepInEx fails
        // casting the first one.
        if (entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key) is ConfigEntry<T> existing)
            return existing;
        var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
        entries.Add(entry);
        if (fileValues.TryGetValue((section, key), out string text))
        {
            try { entry.BoxedValue = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception) { }
        }
        Save();
        return entry;
    }

    public void Save()
    {
        var text = new StringBuilder();
        // Only bound entries are written, so values read from the file for keys not yet bound drop
        // out of it, while BepInEx writes those orphaned values back.
        foreach (var group in entries.GroupBy(e => e.Definition.Section))
        {
            text.AppendLine($"[{group.Key}]").AppendLine();
            foreach (ConfigEntryBase entry in group)
            {
                if (!string.IsNullOrEmpty(entry.Description?.Description))
                    foreach (string line in entry.Description.Description.Split('\n')) text.AppendLine("## " + line);
                string value = entry.BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
                text.AppendLine($"{entry.Definition.Key} = {value}").AppendLine();
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }
}
