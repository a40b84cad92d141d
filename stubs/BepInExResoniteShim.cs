// Stand-in for the mod loader's plugin attribute for this engine. Not the real loader.
using System;

namespace BepInExResoniteShim;

[AttributeUsage(AttributeTargets.Class)]
public sealed class ResonitePluginAttribute(string guid, string name, string version, string author, string link) : Attribute
{
	public string GUID { get; } = guid;
	public string Name { get; } = name;
	public string Version { get; } = version;
	public string Author { get; } = author;
	public string Link { get; } = link;
}
