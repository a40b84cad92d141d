// Stand-in for the loader's engine hooks: the host (example/, tests) raises OnEngineReady once the engine is ready.
using System;

namespace BepisResoniteWrapper;

public static class ResoniteHooks
{
	public static event Action? OnEngineReady;

	public static void RaiseEngineReady() => OnEngineReady?.Invoke();
}
