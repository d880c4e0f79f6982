/*
 * Counts the mods that depend on SwarmKit and drives the shared machinery from that count. The
 * first registration applies the Harmony patches. The per-frame tick then probes until a scene or
 * project container exists, binds the native events and announces readiness. Scene loads and
 * unloads reset readiness, so binding is redone for each scene. When the last mod unregisters,
 * native bindings, Il2Cpp subscriptions, patches, event handlers and caches are all torn down.
 * Checks on the frame number mean the tick and the scene callbacks do their work only once per
 * frame, since every registered mod forwards the same MelonLoader callbacks.
 */
using HarmonyLib;
using MelonLoader;
using UnityEngine.SceneManagement;

using SwarmKit.Patches.Gameplay;
using SwarmKit.Services;

namespace SwarmKit;

/// <summary>
/// Internal orchestration of SwarmKit's lifecycle — the only place that decides when to start the
/// patching/binding process and when to tear it all down again. Individual
/// subsystems (SwarmEvents, NativeEventBridge, SwarmKitPatches) stay
/// dumb and only expose an Apply/Bind and a Remove/Unbind; this class is the only
/// layer that knows about all of them and the correct order to call them in.
/// <para><b>When it starts</b> — when the first mod registers (MelonLoader finished
/// loading and instantiating it). Starting is idempotent.</para>
/// <para><b>When it shuts down</b> — only when every registered mod has been
/// unregistered again, i.e. MelonLoader is fully unloading everything. Scene
/// loads and unloads only reset readiness and clear <see cref="Game"/>'s resolution cache,
/// so stale references don't outlive the scene they belonged to.</para>
/// </summary>
public static class SwarmKitRuntime
{
	/// <summary>
	/// Set of every active mod instance depending on us. Every access
	/// is done under a lock on this set.
	/// </summary>
	private static readonly HashSet<object> Users = [];

	/// <summary>
	/// Indicates whether the patches have been applied and not yet removed.
	/// </summary>
	private static bool _started;
	/// <summary>
	/// Frame of the last Tick() execution, so the work runs only once per frame
	/// when more than one mod calls it.
	/// </summary>
	private static int _lastTickFrame = -1;
	/// <summary>
	/// Frame of the last readiness probe; -1 means none yet, so the next tick probes at once.
	/// </summary>
	private static int _readyProbeFrame = -1;
	/// <summary>
	/// Holds the scene name as well as the frame, so the load of a different scene in the same
	/// frame is still handled.
	/// </summary>
	private static (string Scene, int Frame) _lastSceneEvent = ("", -1);
	private static int _lastUnloadFrame = -1;
	public static int UserCount { get { lock (Users) { return Users.Count; } } }

	/// <summary>
	/// Every native bind point and Harmony patch and whether it bound and executed
	/// successfully. Diagnostic and failure mode UI of any mod can react to.
	/// </summary>
	public static IReadOnlyDictionary<string, bool> HookStatus
	{
		get
		{
			// The native bridge entries are copied first and Harmony entries are added under a
			// "Harmony:" prefix, so a name found in both sources cannot overwrite the other. Each
			// read builds a new dictionary, giving callers a snapshot.
			var merged = new Dictionary<string, bool>(NativeEventBridge.Status, StringComparer.Ordinal);

			foreach ((string name, bool applied) in SwarmKitPatches.Status)
			{
				merged[$"Harmony:{name}"] = applied;
			}

			return merged;
		}
	}

	/// <summary>
	/// Called by <see cref="SwarmKitMod.OnInitializeMelon"/>. Starts the patching/binding process if
	/// it hasn't started yet.
	/// </summary>
	internal static void Register(object user)
	{
		lock (Users)
		{
			// A HashSet ignores a second registration of the same instance, so the count reflects
			// distinct mods.
			Users.Add(user);
		}

		EnsureStarted();
	}

	/// <summary>
	/// Called by <see cref="SwarmKitMod.OnDeinitializeMelon"/>. Triggers full shutdown
	/// once the last mod unregisters.
	/// </summary>
	internal static void Unregister(object user)
	{
		bool lastUserOut;

		lock (Users)
		{
			Users.Remove(user);
			// The count is read under the same lock as the removal, so the decision matches the
			// state just left.
			lastUserOut = Users.Count == 0;
		}

		if (lastUserOut)
		{
			Shutdown();
		}
	}

	private static void EnsureStarted()
	{
		if (_started)
		{
			return;
		}

		// The flag is set before the patches are applied, so a later registration never applies
		// them a second time, even if ApplyAll throws.
		_started = true;

		// ToString(3) gives major.minor.build, for example 1.2.0; with no version, an empty string
		// is logged.
		string version = typeof(SwarmKitRuntime).Assembly.GetName().Version?.ToString(3) ?? "";
		SwarmKitLog.Info($"SwarmKit.Core {version} — starting.");

		SwarmKitPatches.ApplyAll();
	}

	private static void Shutdown()
	{
		if (!_started)
		{
			return;
		}

		_started = false;
		SwarmKitLog.Info("SwarmKit — shutting down.");

		// Teardown mirrors setup: native bindings and Il2Cpp subscriptions go first, then the
		// patches that feed the event bus, then the bus's handlers, then cached references and
		// readiness.
		NativeEventBridge.UnbindSystems();
		Il2CppEvent.DisposeAll();

		SwarmKitPatches.RemoveAll();
		SwarmEvents.ClearAll();

		TextureHelper.Clear();
		Game.InvalidateCache();
		Game.SetReady(false);
	}

	/// <summary>
	/// Per-frame work, run at most once per frame however many mods call it.
	/// While the game is not ready it probes for readiness every 60 frames, binds the
	/// native events and, once anything is bound, raises <see cref="SwarmEvents.RaiseGameReady"/>.
	/// </summary>
	internal static void Tick()
	{
		// Only the first call in a frame gets past this point.
		if (_lastTickFrame == UnityEngine.Time.frameCount)
		{
			return;
		}

		_lastTickFrame = UnityEngine.Time.frameCount;

		if (Game.IsReady)
		{
			return;
		}

		// Throttles probing. With _readyProbeFrame at 100, frames 101 to 159 return here and frame
		// 160 probes again. The > 0 test lets the first probe, and the first one after a scene
		// load resets the value to -1, run at once.
		if (_readyProbeFrame > 0 && UnityEngine.Time.frameCount - _readyProbeFrame < 60)
		{
			return;
		}

		_readyProbeFrame = UnityEngine.Time.frameCount;

		if (!Game.ProbeReady())
		{
			return;
		}

		// Clearing the cache before binding stops results from before the containers existed,
		// including remembered misses, from being reused.
		Game.InvalidateCache();
		NativeEventBridge.BindSystems();

		// If nothing from the binding process is bound, don't signal readiness —
		// wait for the next probe instead.
		if (!NativeEventBridge.Status.ContainsValue(true))
		{
			return;
		}

		// Readiness is set before the event is raised, so GameReady handlers already see
		// Game.IsReady as true.
		Game.SetReady(true);
		SwarmEvents.RaiseGameReady();
	}

	/// <summary>
	/// Called by <see cref="SwarmKitMod.OnSceneWasLoaded"/>, once per scene and frame. Records the active
	/// scene and whether it is a co-op one, clears the resolution cache and resets readiness so that
	/// <see cref="Tick"/> probes again on its next run.
	/// </summary>
	internal static void SceneWasLoaded(string sceneName)
	{
		// Every mod forwards the same load, and comparing scene and frame keeps only the first
		// one.
		if (_lastSceneEvent == (sceneName, UnityEngine.Time.frameCount))
		{
			return;
		}

		_lastSceneEvent = (sceneName, UnityEngine.Time.frameCount);
		Game.ActiveScene = SceneManager.GetActiveScene();
		// Co-op is detected by a case-insensitive substring match on the scene name, so a name
		// such as "Stage1_COOP" counts.
		Game.IsCoop = sceneName.Contains("Coop", StringComparison.OrdinalIgnoreCase);
		Game.InvalidateCache();
		Game.SetReady(false);
		// Resetting to -1 makes the next Tick probe at once instead of waiting out the 60-frame
		// interval.
		_readyProbeFrame = -1;

		SwarmKitLog.Debug($"scene loaded: {sceneName} (coop = {Game.IsCoop})");
	}

	/// <summary>
	/// Called by <see cref="SwarmKitMod.OnSceneWasUnloaded"/>. Drops
	/// every reference the previous scene held onto and forces readiness to be re-probed from scratch.
	/// </summary>
	internal static void SceneWasUnloaded()
	{
		if (_lastUnloadFrame == UnityEngine.Time.frameCount)
		{
			return;
		}

		_lastUnloadFrame = UnityEngine.Time.frameCount;

		// Ref needed for PlayerDespawned event
		var leavingPlayer = Game.LocalPlayer;

		// The fields are cleared before the event is raised, so despawn handlers see
		// Game.LocalPlayer already null and get the player only as the argument.
		Game.LocalPlayer = null;
		Game.ActiveScene = null;

		// The player object belongs to the scene being torn
		// down, so the bus is told it has despawned.
		if (leavingPlayer is not null)
		{
			SwarmEvents.RaisePlayerDespawned(leavingPlayer);
		}

		// The native bindings belong to the departing scene; Tick binds them again once readiness
		// has been probed anew.
		NativeEventBridge.UnbindSystems();

		Game.InvalidateCache();
		Game.SetReady(false);
	}
}
