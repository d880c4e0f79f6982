// A mod as a mod author writes it, recording each handler the toolkit calls, with its payload.
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using SwarmKit.Models;
using SwarmKit.Services;
using UnityEngine.SceneManagement;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SwarmKit.Core.Tests;

public sealed class TestMod : SwarmKitMod
{
	public List<string> Calls { get; } = [];
	public Action? Initializing, ShuttingDown;

	protected override void OnModInitialize() { Calls.Add("init"); Initializing?.Invoke(); }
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
