// A mod as a mod author writes it, recording each handler the toolkit calls, and the host's part
// that the tests play: the mod loader's registration and frames, and the game's scenes and player.
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Zenject.Services.Timer.Scripts;
using Il2CppContent.Scripts.Zenject.Systems.Scenes.System;
using Il2CppContent.Scripts.Zenject.Systems.Stages.Systems;
using Il2CppZenject;
using MelonLoader;
using SwarmKit.Models;
using UnityEngine;
using UnityEngine.SceneManagement;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SwarmKit.Core.Tests;

public sealed class TestMod : SwarmKitMod
{
	public List<string> Calls { get; } = [];
	public Action? Initializing, Updating, ShuttingDown;

	public T Hold<T>(T subscription) where T : class, IDisposable => Subscribe(subscription);

	protected override void OnModInitialize() { Calls.Add("init"); Initializing?.Invoke(); }
	protected override void OnModUpdate() => Updating?.Invoke();
	protected override void OnModShutdown() { Calls.Add("shutdown"); ShuttingDown?.Invoke(); }
	protected override void OnGameReady() => Calls.Add("ready");
	protected override void OnSceneLoaded(Scene scene) => Calls.Add($"scene loaded {scene.name}");
	protected override void OnSceneUnloaded(Scene scene) => Calls.Add($"scene unloaded {scene.name}");
	protected override void OnPlayerSpawned(Player player) => Calls.Add($"spawned {player.name}");
	protected override void OnPlayerDespawned(Player player) => Calls.Add($"despawned {player.name}");
	protected override void OnPlayerDied(Player player) => Calls.Add($"died {player.name}");
	protected override void OnRunStarted(StageSo stage) => Calls.Add($"run started {stage?.StageId}");
	protected override void OnRunEnded() => Calls.Add("run ended");
	protected override void OnWaveStarted(WaveContext wave) => Calls.Add($"wave started {wave.IsBoss} {wave.Stage?.StageId}");
	protected override void OnWaveEnded(WaveContext wave) => Calls.Add($"wave ended {wave.IsBoss} {wave.Stage?.StageId}");
	protected override void OnGamePaused() => Calls.Add("paused");
	protected override void OnGameResumed() => Calls.Add("resumed");
}

/// <summary>
/// Each test starts in an empty scene, frames ahead of the last test, and ends with every mod
/// unregistered and the project context gone.
/// </summary>
public abstract class HostTest : IDisposable
{
	protected HostTest()
	{
		UnityEngine.Time.frameCount += 1000;
		SceneManager.LoadScene("Empty");
	}

	public void Dispose()
	{
		foreach (var melon in MelonBase.RegisteredMelons.ToArray())
		{
			melon.Unregister();
		}

		if (ProjectContext.HasInstance)
		{
			UnityEngine.Object.Destroy(ProjectContext.Instance.gameObject);
		}
	}

	protected static TestMod StartMod()
	{
		var mod = new TestMod();
		mod.Register();
		return mod;
	}

	protected static void Frame(params TestMod[] mods)
	{
		UnityEngine.Time.frameCount++;
		foreach (var mod in mods)
		{
			mod.OnUpdate();
		}
	}

	/// <summary>Loads a scene whose scene container binds the game's systems, without telling any mod.</summary>
	protected static (StageSystem Stages, TimerService Timer, SceneSystem Scenes, DiContainer Container) LoadStage(string name = "Stage1")
	{
		SceneManager.LoadScene(name);
		var container = new GameObject("SceneContext").AddComponent<SceneContext>().Container;
		var systems = (new StageSystem(), new TimerService(), new SceneSystem(), container);
		container.BindInstance(systems.Item1);
		container.BindInstance(systems.Item2);
		container.BindInstance(systems.Item3);
		return systems;
	}

	/// <summary>Loads a stage scene as the mod loader reports it, then runs the frame that binds it.</summary>
	protected static (StageSystem Stages, TimerService Timer, SceneSystem Scenes, DiContainer Container) ReadyStage(TestMod mod, string name = "Stage1")
	{
		var stage = LoadStage(name);
		mod.OnSceneWasLoaded(1, name);
		Frame(mod);
		return stage;
	}

	protected static Player NewPlayer(string name = "Player") => new GameObject(name).AddComponent<Player>();

	protected static string Output(Action action)
	{
		var original = System.Console.Out;
		var output = new StringWriter();
		System.Console.SetOut(output);
		try
		{
			action();
		}
		finally
		{
			System.Console.SetOut(original);
		}

		return output.ToString();
	}
}
