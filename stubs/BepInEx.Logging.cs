// Stand-in for the mod loader's log source: one console line a message, with its level and source. Not the real loader.
using System;

namespace BepInEx.Logging;

public sealed class ManualLogSource(string sourceName)
{
	public string SourceName { get; } = sourceName;

	public void LogInfo(object data) => this.Log("Info", data);

	public void LogError(object data) => this.Log("Error", data);

	private void Log(string level, object data) => Console.WriteLine($"[{level}: {this.SourceName}] {data}");
}
