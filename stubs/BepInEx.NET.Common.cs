// Stand-in for the mod loader's plugin base: gives a plugin its log, its config file under
// BepInEx/config/<GUID>.cfg in the current (game) folder, and its Harmony instance. Not the real loader.
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInExResoniteShim;
using HarmonyLib;

namespace BepInEx.NET.Common;

public abstract class BasePlugin
{
	protected BasePlugin()
	{
		ResonitePluginAttribute plugin = this.GetType().GetCustomAttribute<ResonitePluginAttribute>()!;
		this.Log = new ManualLogSource(plugin.Name);
		this.Config = new ConfigFile(Path.Combine("BepInEx", "config", plugin.GUID + ".cfg"));
		this.HarmonyInstance = new Harmony(plugin.GUID);
	}

	public ManualLogSource Log { get; }

	public ConfigFile Config { get; }

	public Harmony HarmonyInstance { get; }

	public abstract void Load();

	public virtual bool Unload() => false;
}
