/*
 * Checks how Game finds services, the run state it reads from the timer, and how Il2CppEvent
 * subscriptions are created, tracked and disposed. The project context and the stage's scene
 * container are filled by hand, so each test controls which bindings exist.
 */
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Zenject.Services.RunStats;
using Il2CppContent.Scripts.Zenject.Services.Spawner.Scripts;
using Il2CppContent.Scripts.Zenject.Systems.Perks.Systems;
using Il2CppContent.Scripts.Zenject.Systems.Stages.Systems;
using Il2CppZenject;
using SwarmKit.Services;
using UnityEngine.Events;
using Xunit;

namespace SwarmKit.Core.Tests;

public class ServiceTests : HostTest
{
	[Fact]
	public void ResolveTriesTheSceneThenTheProjectThenUnityObjectsAndCaches()
	{
		var project = ProjectContext.Instance.Container;
		project.BindInstance(new StageSystem());
		var runStats = new RunStatsService();
		project.BindInstance(runStats);
		var mod = StartMod();
		var stage = ReadyStage(mod);
		var player = NewPlayer();

		// The scene container's StageSystem wins over the project's, RunStats falls back to the
		// project, and Player, bound nowhere, is found among Unity objects.
		Assert.Same(stage.Stages, Game.Stages);
		Assert.Same(runStats, Game.RunStats);
		Assert.Same(player, Game.Resolve<Player>());
		Assert.Null(Game.Spawner);
		Assert.Throws<InvalidOperationException>(() => Game.Require<PerkSystem>());

		// Bindings added now do not change results already looked up: Stages stays the first
		// instance, and Spawner stays null until the two-second wait lets the lookup run again.
		stage.Container.BindInstance(new StageSystem());
		stage.Container.BindInstance(new SpawnerService());
		Assert.Same(stage.Stages, Game.Stages);
		Assert.Null(Game.Spawner);
		Thread.Sleep(2000);
		Assert.NotNull(Game.Spawner);

		// A destroyed cached object is looked up afresh, so Next is returned.
		UnityEngine.Object.Destroy(player.gameObject);
		var next = NewPlayer("Next");
		Assert.Same(next, Game.Resolve<Player>());
	}

	[Fact]
	public void RunStateFollowsTheGame()
	{
		var mod = StartMod();
		var timer = ReadyStage(mod).Timer;
		var player = NewPlayer();

		timer.StartTimer();
		timer.Tick(1.5f);
		Assert.True(Game.IsRunning);
		timer.Pause();
		// The second tick falls while paused, so elapsed time stays at 1.5.
		timer.Tick(1f);

		Assert.False(Game.IsRunning);
		Assert.Equal(1.5f, Game.ElapsedTime);
		Assert.Equal([player], Game.Players);
	}

	[Fact]
	public void Il2CppEventsDeliverUntilDisposed()
	{
		var stage = LoadStage();
		var player = NewPlayer();
		var seen = new List<string>();
		var onSpawn = new UnityEvent<Player>();

		var subscriptions = new IEventSubscription?[]
		{
			Il2CppEvent.Handler(stage.Stages.add_OnGameStarted, stage.Stages.remove_OnGameStarted, (_, _) => seen.Add("started")),
			Il2CppEvent.Handler<bool>(stage.Stages.add_OnWaveStarted, stage.Stages.remove_OnWaveStarted, (_, boss) => seen.Add($"wave {boss}")),
			Il2CppEvent.Unity(stage.Timer.OnGamePaused, () => seen.Add("paused")),
			Il2CppEvent.Unity(onSpawn, p => seen.Add($"spawn {p.name}")),
		};
		// ActiveSubscriptions lists the live subscriptions in the order they were made.
		Assert.Equal<IEventSubscription?>(subscriptions, Il2CppEvent.ActiveSubscriptions);
		Fire();
		subscriptions[0]!.Dispose();
		// Disposing one subscription and then all of them leaves none live, so the second Fire
		// records nothing.
		Il2CppEvent.DisposeAll();
		Fire();

		Assert.Equal(["started", "wave True", "paused", "spawn Player"], seen);
		Assert.Empty(Il2CppEvent.ActiveSubscriptions);
		Assert.All(subscriptions, s => Assert.False(s!.IsActive));

		void Fire()
		{
			stage.Stages.StartGame(new());
			stage.Stages.StartWave(isBoss: true);
			stage.Timer.Pause();
			onSpawn.Invoke(player);
		}
	}

	[Fact]
	public void Il2CppEventsGiveNullWhenTheyCannotSubscribe()
	{
		IEventSubscription? missing = null, failing = null;
		string log = Output(() =>
		{
			// A null event, or an add callback that throws, gives null plus a log line, and no
			// subscription is tracked.
			missing = Il2CppEvent.Unity(null, () => { }, "Missing");
			failing = Il2CppEvent.Handler<int>(_ => throw new InvalidOperationException("no event"), _ => { }, (_, _) => { }, "Failing");
		});

		Assert.Null(missing);
		Assert.Null(failing);
		Assert.Empty(Il2CppEvent.ActiveSubscriptions);
		Assert.Contains("[SwarmKit] [Warning] Null UnityEvent for 'Missing': subscription skipped.", log);
		Assert.Contains("[SwarmKit] [Error] Cannot subscribe to 'Failing' (EventHandler<Int32>) — InvalidOperationException: no event", log);
	}
}
