// Stand-in for the mod loader's (BepInEx) dependency attribute. Not the real loader.
using System;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependencyAttribute(string guid) : Attribute
{
	public string DependencyGUID { get; } = guid;
}
