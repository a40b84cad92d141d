// Stand-in for the mod loader's config file: [Section] and Key = Value lines with # comments, read when the
// file exists and written only by Save. Not the real loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
	private readonly Dictionary<(string, string), string> read = [];
	private readonly List<ConfigEntryBase> entries = [];

	public ConfigFile(string path)
	{
		this.ConfigFilePath = Path.GetFullPath(path);
		if (!File.Exists(this.ConfigFilePath))
			return;
		string section = "";
		foreach (string line in File.ReadLines(this.ConfigFilePath).Select(line => line.Trim()))
		{
			int equals = line.IndexOf('=');
			if (line.StartsWith('[') && line.EndsWith(']'))
				section = line[1..^1].Trim();
			else if (equals > 0 && !line.StartsWith('#'))
				this.read[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
		}
	}

	public string ConfigFilePath { get; }

	public bool SaveOnConfigSet { get; set; } = true;

	public IEnumerable<ConfigEntryBase> Entries => this.entries;

	public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
	{
		if (this.entries.OfType<ConfigEntry<T>>().FirstOrDefault(entry => entry.Section == section && entry.Key == key) is { } bound)
			return bound;
		var created = new ConfigEntry<T>(this, section, key, defaultValue, description);
		if (this.read.TryGetValue((section, key), out string? text))
		{
			try
			{
				created.Load(text);
			}
			catch (SystemException)
			{
				// A value that does not parse leaves the default.
			}
		}
		this.entries.Add(created);
		return created;
	}

	public void Save()
	{
		var text = new StringBuilder();
		foreach (IGrouping<string, ConfigEntryBase> section in this.entries.GroupBy(entry => entry.Section))
		{
			text.AppendLine($"[{section.Key}]").AppendLine();
			foreach (ConfigEntryBase entry in section)
				text.AppendLine($"# {entry.Description}").AppendLine($"{entry.Key} = {entry.SerializedValue}").AppendLine();
		}
		Directory.CreateDirectory(Path.GetDirectoryName(this.ConfigFilePath)!);
		File.WriteAllText(this.ConfigFilePath, text.ToString());
	}
}

public abstract class ConfigEntryBase(string section, string key, string description)
{
	public string Section { get; } = section;

	public string Key { get; } = key;

	public string Description { get; } = description;

	/// <summary>The value as the file writes it; setting it parses the text, as a settings screen would.</summary>
	public abstract string SerializedValue { get; set; }
}

public sealed class ConfigEntry<T>(ConfigFile file, string section, string key, T defaultValue, string description)
	: ConfigEntryBase(section, key, description)
{
	private T value = defaultValue;

	public T Value
	{
		get => this.value;
		set
		{
			this.value = value;
			if (file.SaveOnConfigSet)
				file.Save();
		}
	}

	public override string SerializedValue
	{
		get => Convert.ToString(this.value, CultureInfo.InvariantCulture) ?? "";
		// Text that does not parse throws from here, whereas BepInEx's own SetSerializedValue logs
		// a warning and keeps the old value.
		set => this.Value = Parse(value);
	}

	internal void Load(string text) => this.value = Parse(text);

	/// <summary>
	/// This uses Convert.ChangeType in the invariant culture rather than BepInEx's TOML type
	/// converters, so fewer types parse here.
	/// </summary>
	private static T Parse(string text) => (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
}
