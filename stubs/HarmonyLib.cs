// Stand-in for the loader's own Harmony fork, which NuGet does not serve: its UnpatchSelf, handed on to Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyExtensions
{
	public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
