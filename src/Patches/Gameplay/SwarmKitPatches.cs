/*
 * Harmony patches that feed the event bus with what no native binding gives: the game's spawn of
 * a player and its end of a run. ApplyAll patches each target on its own, so one that fails is
 * recorded as false and logged while the others still apply. RemoveAll unpatches only this
 * toolkit's Harmony id and empties Status.
 */
using System.Reflection;

using HarmonyLib;

using SwarmKit.Services;

using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Manager;

namespace SwarmKit.Patches.Gameplay;

/// <summary>
/// The toolkit's own Harmony patches, applied and removed by <see cref="SwarmKitRuntime"/>.
/// </summary>
internal static class SwarmKitPatches
{
	private const string HarmonyId = "SwarmKit.Core";

	private static readonly Harmony Harmony = new(HarmonyId);

	/// <summary>
	/// Each patch by name, and whether it applied.
	/// </summary>
	internal static readonly Dictionary<string, bool> Status = new(StringComparer.Ordinal);

	internal static void ApplyAll()
	{
		// The spawn patch runs before the game's method, so the player is announced and bound
		// before Player.OnSpawn fires; the pointer guard then drops that second signal.
		Apply("Player.Spawn", AccessTools.Method(typeof(Player), nameof(Player.Spawn)), prefix: nameof(PlayerSpawned));
		Apply("RunManager.EndRun", AccessTools.Method(typeof(RunManager), nameof(RunManager.EndRun)), postfix: nameof(RunEnded));
	}

	internal static void RemoveAll()
	{
		Harmony.UnpatchAll(HarmonyId);
		Status.Clear();
	}

	private static void Apply(string name, MethodInfo? original, string? prefix = null, string? postfix = null)
	{
		try
		{
			Harmony.Patch(original ?? throw new MissingMethodException(name),
				prefix is null ? null : new HarmonyMethod(typeof(SwarmKitPatches), prefix),
				postfix is null ? null : new HarmonyMethod(typeof(SwarmKitPatches), postfix));
			Status[name] = true;
		}
		catch (Exception ex)
		{
			Status[name] = false;
			SwarmKitLog.Error($"Cannot patch '{name}'", ex);
		}
	}

	private static void PlayerSpawned(Player __instance)
	{
		Game.LocalPlayer = __instance;
		NativeEventBridge.BindPlayer(__instance);
		SwarmEvents.RaisePlayerSpawned(__instance);
	}

	private static void RunEnded() => SwarmEvents.RaiseRunEnded();
}
