/*
 * Setup waits until the engine is ready. Load only turns off per-set config saving and subscribes
 * a one-shot handler, which binds settings, writes a config file when none exists, sends
 * processing errors to the log and applies the Harmony patches, removing them again if any step
 * throws.
 */
using BepInEx;
using BepInExResoniteShim;
using BepInEx.Logging;
using BepInEx.NET.Common;
using HarmonyLib;
using BepisResoniteWrapper;
using System.IO;

namespace SmoothContacts;

[ResonitePlugin("quanerex.SmoothContacts", "SmoothContacts", "0.3.11", "quanerex", "https://repository.example/quanerex/SmoothContacts")]
[BepInDependency("ResoniteModding.BepInExResoniteShim")]
[BepInDependency("ResoniteModding.BepisResoniteWrapper")]
public sealed class Plugin : BasePlugin
{
    public override void Load()
    {
        // With this off, setting values through Config does not write the file each time.
        Config.SaveOnConfigSet = false;
        ResoniteHooks.OnEngineReady += OnEngineReady;
    }

    private void OnEngineReady()
    {
        // Unsubscribing first means setup runs at most once, even if the event is raised again.
        ResoniteHooks.OnEngineReady -= OnEngineReady;

        try
        {
            ContactsPatches.BindSettings(Config);

            // This is the only time SmoothContacts writes the config file.
            if (!File.Exists(Config.ConfigFilePath))
            {
                Config.Save();
            }

            ContactsPatches.ReportError = error =>
            {
                Log.LogError($"Error while processing Contacts: {error}");
            };
            ContactsPatches.Apply(HarmonyInstance);
            Log.LogInfo("SmoothContacts: Contact loading and search restoration are batched while Contacts is active.");
        }
        catch (System.Exception e)
        {
            // Removes any patches Apply installed before the failure, so no partial set stays
            // active.
            HarmonyInstance.UnpatchSelf();
            Log.LogError(
                $"Failed to apply SmoothContacts. Its patches have been removed: {e}"
            );
        }
    }

    public override bool Unload()
    {
        return false;
    }
}
