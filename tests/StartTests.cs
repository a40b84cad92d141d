/*
 * Checks the plugin's start-up in two passes, each with its own temporary game folder. On an empty
 * folder, start writes a config file with defaults 5 and 1, and after engine ready is raised, the
 * dialog methods patched under the plugin's id must match the expected set. On a folder with a
 * hand-written config, the valid value is read, the unparsable one reads as 1, and the file is
 * left unchanged.
 */
using System.IO;
using System.Linq;
using BepisResoniteWrapper;
using FrooxEngine;
using HarmonyLib;
using Xunit;

namespace SmoothContacts.Tests;

public class StartTests
{
	[Fact]
	public void StartBindsSettingsWritesMissingConfigAndPatchesTheDialog()
	{
		// Removes patches from earlier runs under this id, so the set compared below comes only
		// from this start.
		new Harmony(Host.Guid).UnpatchSelf();
		string folder = Directory.CreateTempSubdirectory().FullName;
		Plugin plugin = Host.Start(folder);
		string written = File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "quanerex.SmoothContacts.cfg"));
		Assert.Contains("# Maximum contacts to create or restore per batch.", written);
		Assert.Contains("Batch size = 5", written);
		Assert.Contains("Updates to skip = 1", written);
		Assert.Equal((5, 1), (ContactsPatches.BatchSize.Value, ContactsPatches.PauseUpdates.Value));
		// The names are sorted on both sides, so order does not matter, but a missing or extra
		// patch fails.
		string[] patched = ["OnAttach", "OnCommonUpdate", "OnActivated", "UpdateContactItem", "OpenContactPage", "set_SelectedContactId", "SearchTextChanged", "OnDispose"];
		ResoniteHooks.RaiseEngineReady();
		var methods = Harmony.GetAllPatchedMethods().Where(method => method.DeclaringType == typeof(ContactsDialog)).ToList();
		Assert.Equal(patched.Order(), methods.Select(method => method.Name).Order());
		// Each patched method must list this id as its only owner.
		Assert.All(methods, method => Assert.Equal([Host.Guid], Harmony.GetPatchInfo(method)!.Owners));

		plugin.HarmonyInstance.UnpatchSelf();
		string other = Directory.CreateTempSubdirectory().FullName;
		string path = Path.Combine(other, "BepInEx", "config", "quanerex.SmoothContacts.cfg");
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// "soon" is not a number, so the skip setting should read as 1 while the batch size reads
		// as 3.
		File.WriteAllText(path, "[Loading]\nBatch size = 3\nUpdates to skip = soon\n");
		Host.Start(other);
		Assert.Equal((3, 1), (ContactsPatches.BatchSize.Value, ContactsPatches.PauseUpdates.Value));
		Assert.Equal("[Loading]\nBatch size = 3\nUpdates to skip = soon\n", File.ReadAllText(path));
		Assert.True(Harmony.HasAnyPatches(Host.Guid));
	}
}
