/*
 * Drives the stubbed game's own methods and checks which mod handlers they reach, in what order,
 * and what the runtime reports about its hooks. Each test starts a mod and readies a stage through
 * the shared base class. It then fires native signals directly on the stage system, timer, players
 * or run manager. Results are compared with exact expected lists, so an extra, missing or
 * reordered signal fails the test.
 */
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Manager;
using SwarmKit.Services;
using Xunit;

namespace SwarmKit.Core.Tests;

public class GameEventTests : HostTest
{
	[Fact]
	public void RunWavesPauseAndEndReachTheMod()
	{
		var mod = StartMod();
		var stage = ReadyStage(mod);
		var cycles = new List<int>();
		SwarmEvents.EndlessCycleStarted += cycles.Add;

		stage.Stages.StartGame(new StageSo { StageId = 3 });
		stage.Stages.StartWave(isBoss: false);
		// The start and end boss flags differ on purpose: the expected list shows each event keeps
		// its own flag (False, then True), with stage 3 taken from the game started above.
		stage.Stages.EndWave(isBoss: true);
		stage.Stages.StartEndlessCycle(2);
		stage.Timer.Pause();
		stage.Timer.Resume();
		new RunManager(stage.Stages, stage.Timer).EndRun();

		// The endless cycle does not appear in mod.Calls. It is seen only through the SwarmEvents
		// subscription checked on the next line.
		Assert.Equal(["init", "ready", "run started 3", "wave started False 3", "wave ended True 3", "paused", "resumed", "run ended"], mod.Calls);
		Assert.Equal([2], cycles);
	}

	[Fact]
	public void SpawnAndDeathReachTheModOnceEachForTwoRoutes()
	{
		var mod = StartMod();
		ReadyStage(mod);
		var first = NewPlayer("First");
		var second = NewPlayer("Second");

		first.Spawn();
		Assert.Same(first, Game.LocalPlayer);
		Assert.True(SwarmKitRuntime.HookStatus["Player.OnKilledByEnemy"]);
		first.Kill(enemyId: 1);
		second.Spawn();
		first.Spawn();
		// First spawns again after Second, so the expected list shows it announced again. Each
		// Kill raises two death signals, but the list shows one death per Kill.
		first.Kill(enemyId: 1);

		Assert.Equal(["init", "ready", "spawned First", "died First", "spawned Second", "spawned First", "died First"], mod.Calls);
	}

	[Fact]
	public void HealthChangesGoToTheSenderOrElseTheLocalPlayer()
	{
		var mod = StartMod();
		var stage = ReadyStage(mod);
		var changes = new List<(Player, float)>();
		SwarmEvents.PlayerHealthChanged += (player, health) => changes.Add((player, health));
		var local = NewPlayer("Local");
		var other = NewPlayer("Other");

		// The sender is not a player and no one has spawned yet, so the expected list has no entry
		// for 10.
		Player.UpdateHealth(stage.Timer, 10f);
		local.Spawn();
		Player.UpdateHealth(other, 20f);
		// This sender is not a player either, so the change of 30 is credited to the local player
		// spawned above.
		Player.UpdateHealth(stage.Timer, 30f);

		Assert.Equal([(other, 20f), (local, 30f)], changes);
	}

	[Fact]
	public void HookStatusListsEachBindingAndAFailedOneAsFalse()
	{
		var onSpawn = Player.OnSpawn;
		// Nulling the static OnSpawn makes only that binding fail. The finally block puts it back
		// so tests that run later get a working event.
		Player.OnSpawn = null!;
		try
		{
			var mod = StartMod();
			string log = Output(() => ReadyStage(mod));

			Assert.Equal(new Dictionary<string, bool>
			{
				["SceneSystem.OnSceneLoaded"] = true,
				["SceneSystem.OnSceneUnloaded"] = true,
				["StageSystem.OnGameStarted"] = true,
				["StageSystem.OnWaveStarted"] = true,
				["StageSystem.OnWaveEnded"] = true,
				["StageSystem.OnEndlessCycleStarted"] = true,
				["Player.OnHealthUpdated"] = true,
				["Player.OnSpawn"] = false,
				["Player.OnDeadStarted"] = true,
				["TimerService.OnGamePaused"] = true,
				["TimerService.OnGameResumed"] = true,
				["Harmony:Player.Spawn"] = true,
				["Harmony:RunManager.EndRun"] = true,
			}, SwarmKitRuntime.HookStatus);
			// The 10/11 count covers only the native bindings. The two Harmony entries are outside
			// that tally.
			Assert.Contains("[SwarmKit] Native events wired: 10/11.", log);
			Assert.Contains("[SwarmKit] [Warning]   failed: Player.OnSpawn", log);
		}
		finally
		{
			Player.OnSpawn = onSpawn;
		}
	}
}
