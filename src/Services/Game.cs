/*
 * Gives mods access to the game's services through Resolve, which searches the scene's Zenject
 * container, then the project container, then (for Unity objects) FindObjectOfType, and caches
 * each result by type. Hits stay cached until the object is destroyed, and misses are remembered
 * for two seconds. SwarmKitRuntime clears the cache on scene changes and on readiness, so objects
 * from an old scene are not handed out. The class also holds run state that the runtime sets
 * (readiness, local player, active scene, co-op flag), plus properties built on Resolve such as
 * the current stage, elapsed time and whether a run is active.
 */
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Zenject.Services.RunStats;
using Il2CppContent.Scripts.Zenject.Services.Spawner.Scripts;
using Il2CppContent.Scripts.Zenject.Services.Timer.Scripts;
using Il2CppContent.Scripts.Zenject.Systems.Perks.Systems;
using Il2CppContent.Scripts.Zenject.Systems.Scenes.System;
using Il2CppContent.Scripts.Zenject.Systems.Stages.Systems;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppZenject;
using UnityEngine.SceneManagement;

namespace SwarmKit.Services;

/// <summary>
/// Entry point for everything a mod needs outside of events: services
/// (<see cref="Resolve{T}"/>), run state properties and gameplay facades.
/// </summary>
public static class Game
{
	/// <summary>
	/// How long a failed resolution is remembered before allowing search again.
	/// </summary>
	private const long MissRetryMs = 2000;

	/// <summary>Cache accesses take no locks because they happen on the main thread.</summary>
	private static readonly Dictionary<Type, Il2CppObjectBase?> Resolved = [];
	/// <summary>
	/// Time of the last failed lookup for each type, in Environment.TickCount64 milliseconds; an
	/// entry exists only while the latest attempt for that type has failed.
	/// </summary>
	private static readonly Dictionary<Type, long> MissedAt = [];

	/// <summary>
	/// <see langword="true"/> only once the game's own objects have been located
	/// at least once. 
	/// It is reset to <see langword="false"/> on loading and unloading Unity scenes.
	/// </summary>
	public static bool IsReady { get; private set; }

	/// <summary>
	/// The local player as it stands right now, or <see langword="null"/> when there isn't one (main menu, loading, or run over).
	/// </summary>
	public static Player? LocalPlayer { get; internal set; }
	public static Scene? ActiveScene { get; internal set; }

	/// <summary>
	/// <see langword="true"/> while the loaded scene is a co-op one.
	/// </summary>
	public static bool IsCoop { get; internal set; }

	/// <summary>
	/// The project container — it holds the globals (RunStatsService, SceneSystem, ...) that outlive any single run. <see langword="null"/> until the game creates it.
	/// </summary>
	public static DiContainer? ProjectContainer
	{
		get
		{
			try
			{
				// HasInstance is checked first because, in Zenject, reading Instance creates a
				// project context when none exists.
				return ProjectContext.HasInstance ? ProjectContext.Instance?.Container : null;
			}
			catch (Exception ex)
			{
				SwarmKitLog.Debug($"ProjectContainer unavailable: {ex.Message}");
				return null;
			}
		}
	}

	/// <summary>
	/// The container of the scene being played. Its graph (SpawnerService, WaveVisualsManager, StageBossController, ...) lives only as long as the scene,
	/// see <see cref="SwarmKitRuntime.SceneWasLoaded"/>.
	/// </summary>
	public static DiContainer? SceneContainer
	{
		get
		{
			try
			{
				// The search runs on every read and nothing is cached here, so the result always
				// follows the scene that is loaded now.
				var context = UnityEngine.Object.FindObjectOfType<SceneContext>();
				return context is null ? null : context.Container;
			}
			catch (Exception ex)
			{
				SwarmKitLog.Debug($"SceneContainer unavailable: {ex.Message}");
				return null;
			}
		}
	}

	/// <summary>
	/// Resolves a game service by type.<br/>
	/// - the scene container is tried first (e.g. <c>SpawnerService</c>);<br/>
	/// - then the project container (for global services like <c>RunStatsService</c>);<br/>
	/// - and as a last resort, for Unity objects only, <c>FindObjectOfType</c>.
	/// <br/>
	/// The outcome is cached by type; a failed search is not repeated for <see cref="MissRetryMs"/> milliseconds.
	/// </summary>
	/// <typeparam name="T">
	/// <c>Il2Cpp</c> interop type of the service.
	/// </typeparam>
	/// <returns>
	/// The service, or <see langword="null"/> if nothing of the requested type was found,
	/// e.g. because no game is running.
	/// </returns>
	public static T? Resolve<T>() where T : Il2CppObjectBase
	{
		// A cached entry is reused only if it is still of type T and, for Unity objects, not
		// destroyed. A cached null fails the type test, so a type that missed before goes on to
		// the retry window below.
		if (Resolved.TryGetValue(typeof(T), out var cached) && cached is T cachedAlive && IsAlive(cachedAlive))
		{
			return cachedAlive;
		}

		long now = Environment.TickCount64;

		// Example: a miss recorded at 10000 ms blocks lookups until 12000 ms; at 11999 this
		// returns null without searching, and at 12000 it searches again.
		if (MissedAt.TryGetValue(typeof(T), out long missedAt) && now - missedAt < MissRetryMs)
		{
			return default;
		}

		var found = ResolveUncached<T>();
		// A failed lookup is stored too, as null, next to its timestamp in MissedAt.
		Resolved[typeof(T)] = found;

		if (found is null)
		{
			MissedAt[typeof(T)] = now;
		}
		else
		{
			// A success removes any old miss time, so a later destruction of the object leads to a
			// fresh search rather than a wait.
			MissedAt.Remove(typeof(T));
		}

		return found;
	}

	/// <inheritdoc cref="Resolve{T}"/>
	/// <exception cref="InvalidOperationException">
	/// <typeparamref name="T"/> couldn't be resolved
	/// </exception>
	public static T Require<T>() where T : Il2CppObjectBase
	{
		var service = Resolve<T>();

		if (service is null)
		{
			throw new InvalidOperationException($"{typeof(T).Name} not found. Is a game actually in progress? (Game.IsReady = {IsReady})");
		}

		return service;
	}

	private static T? ResolveUncached<T>() where T : Il2CppObjectBase
	{
		var type = Il2CppType.Of<T>();

		// The scene container comes first, so a service bound in the scene is used ahead of a
		// project binding of the same type.
		foreach (var container in new[] { SceneContainer, ProjectContainer })
		{
			if (container is null)
			{
				continue;
			}

			try
			{
				// TryResolve returns null when the type has no binding, so a miss moves on to the
				// next container.
				var instance = container.TryResolve(type);

				if (instance != null)
				{
					SwarmKitLog.Debug($"{typeof(T).Name} resolved by Zenject");
					return instance.TryCast<T>();
				}
			}
			catch (Exception ex)
			{
				SwarmKitLog.Debug($"TryResolve({typeof(T).Name}) failed: {ex.Message}");
			}
		}

		// FindObjectOfType can only find Unity objects, so the fallback
		// is skipped for any other type.
		if (!typeof(UnityEngine.Object).IsAssignableFrom(typeof(T)))
		{
			SwarmKitLog.Debug($"{typeof(T).Name} not resolved (not a UnityEngine.Object, so no FindObjectOfType fallback)");
			return default;
		}

		try
		{
			var found = UnityEngine.Object.FindObjectOfType(type);

			if (found is not null)
			{
				SwarmKitLog.Debug($"{typeof(T).Name} found by FindObjectOfType (outside any container)");
				return found.TryCast<T>();
			}
		}
		catch (Exception ex)
		{
			SwarmKitLog.Debug($"FindObjectOfType({typeof(T).Name}) failed: {ex.Message}");
		}

		return default;
	}

	/// <summary>
	/// A cached Unity Object can be destroyed while the C# wrapper survives — which would hide a dangling return value.
	/// Unity's fake-null comparison catches that, the caller's generic null check can't.
	/// </summary>
	private static bool IsAlive(Il2CppObjectBase instance)
	{
		try
		{
			// Interop objects that are not Unity objects always count as alive. Unity objects use
			// Unity's bool conversion, which is false once the object is destroyed. An exception
			// during the check counts as dead.
			return instance is not UnityEngine.Object unityObject || (bool)unityObject;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Each of these calls Resolve on every read, so it uses the cache and can become null after a
	/// scene change.
	/// </summary>
	public static StageSystem? Stages => Resolve<StageSystem>();
	public static TimerService? Timer => Resolve<TimerService>();
	public static SceneSystem? Scenes => Resolve<SceneSystem>();
	public static SpawnerService? Spawner => Resolve<SpawnerService>();
	public static PerkSystem? Perks => Resolve<PerkSystem>();
	public static RunStatsService? RunStats => Resolve<RunStatsService>();

	/// <summary>
	/// The stage being played right now, or null for between runs.
	/// </summary>
	public static StageSo? CurrentStage => Stages?.CurrentStage;

	/// <summary>Seconds elapsed in the run.</summary>
	public static float ElapsedTime => Timer?.ElapsedTime ?? 0f;

	/// <summary>
	/// <see langword="true"/> while a run is in progress and not paused.
	/// </summary>
	public static bool IsRunning => Timer is { IsGameRunning: true, IsPaused: false };

	/// <summary>
	/// Every player presently in the scene, copied into a managed array.
	/// </summary>
	public static IReadOnlyList<Player> Players
	{
		get
		{
			try
			{
				// FindObjectsOfType returns an Il2Cpp array, which ToManaged copies into a managed
				// one; any failure gives an empty list.
				return UnityEngine.Object.FindObjectsOfType<Player>().ToManaged();
			}
			catch
			{
				return [];
			}
		}
	}

	// ── Lifecycle (called by SwarmKitRuntime) ──────────────────────────────

	internal static void InvalidateCache()
	{
		// Both dictionaries are cleared together, so no stale miss time is left to block a fresh
		// lookup.
		Resolved.Clear();
		MissedAt.Clear();
		SwarmKitLog.Debug("resolution cache cleared");
	}

	internal static void SetReady(bool ready)
	{
		// Only real changes are applied and logged; calling again with the same value does
		// nothing.
		if (IsReady == ready)
		{
			return;
		}

		IsReady = ready;
		SwarmKitLog.Debug($"Game.IsReady = {ready}");
	}

	/// <summary>
	/// <see langword="true"/> once a scene or project container exists.
	/// </summary>
	internal static bool ProbeReady() => SceneContainer is not null || ProjectContainer is not null;
}
