/*
 * Drives a TestMod through registration, frames, scene changes and unregistration, checking the
 * order of its callbacks and the shared state in SwarmKitRuntime and Game. Some tests keep a
 * second mod registered, because the toolkit's patches stay installed while any mod remains.
 */
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using SwarmKit.Services;
using UnityEngine.SceneManagement;
using Xunit;

namespace SwarmKit.Core.Tests;

public class LifecycleTests : HostTest
{
	[Fact]
	public void RegisteringStartsTheToolkitBeforeTheModAndUnregisteringStopsIt()
	{
		var mod = new TestMod();
		int users = -1;
		IReadOnlyDictionary<string, bool>? hooks = null;
		// This is captured inside OnModInitialize: a count of 1 and active Harmony hooks show that
		// the toolkit starts before the mod's own initialization.
		mod.Initializing = () => (users, hooks) = (SwarmKitRuntime.UserCount, SwarmKitRuntime.HookStatus);

		mod.Register();
		mod.Unregister();

		Assert.Equal(1, users);
		Assert.True(hooks!["Harmony:Player.Spawn"]);
		Assert.True(hooks["Harmony:RunManager.EndRun"]);
		Assert.Equal(0, SwarmKitRuntime.UserCount);
		Assert.Empty(SwarmKitRuntime.HookStatus);
	}

	[Fact]
	public void ModRunsInOrderAndThrowingOverridesDoNotStopTheSequence()
	{
		var stage = LoadStage();
		var keeper = StartMod();
		var mod = new TestMod { Initializing = () => throw new InvalidOperationException("init failed") };
		mod.Updating = () => mod.Calls.Add($"update ready={Game.IsReady}");
		string log = Output(() => mod.Register());
		var subscription = mod.Hold(Il2CppEvent.Unity(stage.Timer.OnGameResumed, () => mod.Calls.Add("held"))!);

		// keeper stays registered, which is why one user remains after mod unregisters.
		Frame(mod, keeper);
		mod.Updating = () => throw new InvalidOperationException("update failed");
		log += Output(() => Frame(mod));
		mod.ShuttingDown = () =>
		{
			stage.Timer.Pause();
			throw new InvalidOperationException("shutdown failed");
		};
		log += Output(mod.Unregister);
		stage.Timer.Resume();

		// ready precedes the update in the same frame. paused comes after shutdown because the
		// handler pauses the timer while game events are still bound. held never appears, since
		// resuming happens after unregistering has disposed that subscription.
		Assert.Equal(["init", "ready", "update ready=True", "shutdown", "paused"], mod.Calls);
		Assert.False(subscription.IsActive);
		Assert.Equal(1, SwarmKitRuntime.UserCount);
		Assert.Contains("[SwarmKit] [Error] TestMod.OnModInitialize — InvalidOperationException: init failed", log);
		Assert.Contains("TestMod.OnModUpdate — InvalidOperationException: update failed", log);
		Assert.Contains("TestMod.OnModShutdown — InvalidOperationException: shutdown failed", log);
	}

	[Fact]
	public void PatchesComeOffOnlyWithTheLastMod()
	{
		var first = StartMod();
		var second = StartMod();
		Assert.Equal(2, SwarmKitRuntime.UserCount);

		first.Unregister();
		var player = NewPlayer();
		player.Spawn();
		Assert.Equal(1, SwarmKitRuntime.UserCount);
		Assert.Same(player, Game.LocalPlayer);
		Assert.Equal(["init", "spawned Player"], second.Calls);

		second.Unregister();
		var later = NewPlayer("Later");
		later.Spawn();
		// After the last mod leaves, spawning Later no longer replaces the local player, so the
		// spawn patch is gone.
		Assert.Same(player, Game.LocalPlayer);
		Assert.Empty(SwarmKitRuntime.HookStatus);
	}

	[Fact]
	public void NativeEventsBindOnceAContainerExistsAndAMissedProbeWaitsSixtyFrames()
	{
		var mod = StartMod();
		Frame(mod);
		Assert.False(Game.IsReady);
		Assert.DoesNotContain(SwarmKitRuntime.HookStatus.Keys, key => !key.StartsWith("Harmony:"));

		LoadStage();
		// The first frame missed its probe, so the next probe comes 60 frames later: these 59
		// frames leave the game not ready, and the 60th binds it.
		for (int i = 1; i < 60; i++)
		{
			Frame(mod);
		}

		Assert.False(Game.IsReady);
		Frame(mod);
		Assert.True(Game.IsReady);
		Frame(mod);
		Assert.Equal(["init", "ready"], mod.Calls);

		// A new scene clears readiness, and the very next frame readies the game again without
		// another 60-frame wait.
		mod.OnSceneWasLoaded(2, "Stage2");
		Assert.False(Game.IsReady);
		Frame(mod);
		Assert.Equal(["init", "ready", "ready"], mod.Calls);
	}

	[Fact]
	public void SceneCallbacksTrackTheSceneCoopAndThePlayer()
	{
		var mod = StartMod();
		var stage = ReadyStage(mod, "Stage1_COOP");
		Assert.True(Game.IsCoop);
		Assert.Equal("Stage1_COOP", Game.ActiveScene?.name);
		var player = NewPlayer();
		player.Spawn();

		stage.Scenes.LoadScene("Menu");
		// Leaving the COOP scene for Menu resets IsCoop and LocalPlayer, and the despawn is
		// reported after the Menu load.
		mod.OnSceneWasUnloaded(1, "Stage1_COOP");
		mod.OnSceneWasLoaded(0, "Menu");

		Assert.Null(Game.LocalPlayer);
		Assert.False(Game.IsCoop);
		Assert.False(Game.IsReady);
		Assert.Equal(SceneManager.GetActiveScene(), Game.ActiveScene);
		Assert.Equal(["init", "ready", "spawned Player", "scene unloaded Stage1_COOP", "scene loaded Menu", "despawned Player"], mod.Calls);
	}
}
