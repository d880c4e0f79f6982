/*
 * Turns MelonLoader's mod callbacks into SwarmKit's lifecycle. On initialization the mod registers
 * with SwarmKitRuntime, hooks its virtual handlers onto the static SwarmEvents and then runs its
 * own setup. Teardown goes the other way: the mod shuts down first, then its handlers are
 * detached, its subscriptions are disposed and it unregisters. Each frame the runtime's shared
 * tick runs before the mod's update, and scene callbacks are passed to the runtime, which ignores
 * repeats from other mods. Exceptions from the mod's overrides are caught and logged, so one
 * failing hook does not stop the rest of the sequence.
 */
using MelonLoader;
using UnityEngine.SceneManagement;

using SwarmKit.Models;
using SwarmKit.Services;

using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Data_Management.Stages;

namespace SwarmKit;

/// <summary>
/// Base class for Swarm Wars mods, in place of
/// <c>MelonMod</c>. Handles initialization and teardown in the correct
/// order, and over-rideable events mirror those published by
/// <see cref="SwarmEvents"/> so the mod only reacts when the game is ready:
/// <code>
/// public sealed class MyMod : SwarmKitMod
/// {
///     protected override void OnRunStarted(StageSo stage)
///         => Say($"Run started on {stage?.StageId}!");
/// }
/// </code>
/// </summary>
public abstract class SwarmKitMod : MelonMod
{
	/// <summary>
	/// Subscriptions registered via <see cref="Subscribe"/>. Disposed upon
	/// mod's teardown.
	/// </summary>
	private readonly List<IDisposable> _subscriptions = [];

	/// <summary>
	/// Change this to true in your mod if you want to dump all useful debug info to MelonLoader logs.
	/// </summary>
	protected virtual bool VerboseLogging => false;

	public sealed override void OnInitializeMelon()
	{
		// The |= means that once any mod switches the shared verbose flag on, it stays on; a later
		// mod returning false cannot turn it off.
		SwarmKitLog.Verbose |= VerboseLogging;
		// Registration comes before the mod's own setup, so the first mod to register starts the
		// runtime and the patches are applied before any OnModInitialize runs.
		SwarmKitRuntime.Register(this);

		// Handlers are attached before OnModInitialize, so events raised during it already reach
		// the overrides.
		SubscribeEvents();

		try { OnModInitialize(); }
		catch (Exception ex) { SwarmKitLog.Error($"{GetType().Name}.{nameof(OnModInitialize)}", ex); }
	}

	public sealed override void OnDeinitializeMelon()
	{
		// The mod's shutdown runs first, while its event handlers and subscriptions are still in
		// place, so it can still use them.
		try { OnModShutdown(); }
		catch (Exception ex) { SwarmKitLog.Error($"{GetType().Name}.{nameof(OnModShutdown)}", ex); }

		UnsubscribeEvents();

		// Each disposal is wrapped on its own, so one throwing subscription does not stop the
		// others from being released.
		foreach (var subscription in _subscriptions)
		{
			try { subscription.Dispose(); }
			catch (Exception ex) { SwarmKitLog.Error("Unsubscribing", ex); }
		}

		_subscriptions.Clear();
		// Unregistering comes last because, if this was the final mod, the runtime shuts down,
		// clearing the events and removing the patches after this mod has finished its own
		// cleanup.
		SwarmKitRuntime.Unregister(this);
	}

	public override void OnUpdate()
	{
		// Every mod calls Tick, but the runtime does its work only once per frame, so the order in
		// which mods update does not matter.
		SwarmKitRuntime.Tick();

		try { OnModUpdate(); }
		catch (Exception ex) { SwarmKitLog.Error($"{GetType().Name}.{nameof(OnModUpdate)}", ex); }
	}

	/// <summary>
	/// buildIndex is dropped because the runtime needs only the scene name, and it ignores the same
	/// load forwarded again by other mods in that frame.
	/// </summary>
	public sealed override void OnSceneWasLoaded(int buildIndex, string sceneName) => SwarmKitRuntime.SceneWasLoaded(sceneName);
	public sealed override void OnSceneWasUnloaded(int buildIndex, string sceneName) => SwarmKitRuntime.SceneWasUnloaded();

	/// <summary>Called once, before any game object is necessarily available.</summary>
	protected virtual void OnModInitialize() { }
	/// <summary>Called before the teardown of SwarmKit and subscriptions.</summary>
	protected virtual void OnModShutdown() { }
	/// <summary>Per-frame logic, called after SwarmKit's own frame work.</summary>
	protected virtual void OnModUpdate() { }

	/// <summary>
	/// These overrides receive the matching SwarmEvents from the time SubscribeEvents attaches them
	/// until UnsubscribeEvents detaches them on teardown.
	/// </summary>
	protected virtual void OnGameReady() { }
	protected virtual void OnSceneLoaded(Scene scene) { }
	protected virtual void OnSceneUnloaded(Scene scene) { }
	protected virtual void OnPlayerSpawned(Player player) { }
	protected virtual void OnPlayerDespawned(Player player) { }
	protected virtual void OnPlayerDied(Player player) { }
	protected virtual void OnRunStarted(StageSo stage) { }
	protected virtual void OnRunEnded() { }
	protected virtual void OnWaveStarted(WaveContext wave) { }
	protected virtual void OnWaveEnded(WaveContext wave) { }
	protected virtual void OnGamePaused() { }
	protected virtual void OnGameResumed() { }

	/// <summary>Writes a line to the mod's own MelonLoader log.</summary>
	protected void Say(string message) => LoggerInstance.Msg(message);

	/// <summary>
	/// Registers an <see cref="IDisposable"/> subscription and
	/// ties its lifetime to the mod so it is released upon shutdown.
	/// </summary>
	protected T Subscribe<T>(T subscription) where T : class, IDisposable
	{
		// A null argument is not stored and is returned as is, so the nullable result of an
		// Il2CppEvent call can be wrapped directly.
		if (subscription is not null)
		{
			_subscriptions.Add(subscription);
		}

		return subscription;
	}

	private void SubscribeEvents()
	{
		// The static events keep a strong reference to every handler, so each one added here
		// is removed again on teardown; otherwise a torn-down mod would keep receiving events.
		SwarmEvents.GameReady += OnGameReady;
		SwarmEvents.RunStarted += HandleRunStarted;
		SwarmEvents.RunEnded += OnRunEnded;
		SwarmEvents.GamePaused += OnGamePaused;
		SwarmEvents.GameResumed += OnGameResumed;
		SwarmEvents.SceneLoaded += OnSceneLoaded;
		SwarmEvents.SceneUnloaded += OnSceneUnloaded;
		SwarmEvents.PlayerSpawned += OnPlayerSpawned;
		SwarmEvents.PlayerDespawned += OnPlayerDespawned;
		SwarmEvents.WaveStarted += OnWaveStarted;
		SwarmEvents.WaveEnded += OnWaveEnded;
		SwarmEvents.PlayerDied += OnPlayerDied;
	}

	private void UnsubscribeEvents()
	{
		SwarmEvents.GameReady -= OnGameReady;
		// Each -= uses the same method group as its +=, and delegates with the same target and
		// method compare equal, so every removal finds the handler added for this instance.
		SwarmEvents.RunStarted -= HandleRunStarted;
		SwarmEvents.RunEnded -= OnRunEnded;
		SwarmEvents.GamePaused -= OnGamePaused;
		SwarmEvents.GameResumed -= OnGameResumed;
		SwarmEvents.SceneLoaded -= OnSceneLoaded;
		SwarmEvents.SceneUnloaded -= OnSceneUnloaded;
		SwarmEvents.PlayerSpawned -= OnPlayerSpawned;
		SwarmEvents.PlayerDespawned -= OnPlayerDespawned;
		SwarmEvents.WaveStarted -= OnWaveStarted;
		SwarmEvents.WaveEnded -= OnWaveEnded;
		SwarmEvents.PlayerDied -= OnPlayerDied;
	}

	// RunStarted has a no-arg signature (Action), while the overridable
	// OnRunStarted(StageSo) receives the stage as a payload,
	// hence this adapter for the subscription.
	private void HandleRunStarted() => OnRunStarted(Game.CurrentStage);

	protected SwarmKitMod() { }
}
