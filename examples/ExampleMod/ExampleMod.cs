// The mod of SwarmKitMod's doc comment, saying a line in each handler that a run goes through.
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using SwarmKit;
using SwarmKit.Models;
using UnityEngine.SceneManagement;

/// <summary>
/// Every override does the same thing: it formats one line from its argument and passes it to Say.
/// The handlers run in whatever order the host raises their events.
/// </summary>
public sealed class ExampleMod : SwarmKitMod
{
	protected override void OnModInitialize() => Say("Initialized.");
	protected override void OnGameReady() => Say("Game ready.");
	protected override void OnSceneLoaded(Scene scene) => Say($"Scene loaded: {scene.name}");
	protected override void OnSceneUnloaded(Scene scene) => Say($"Scene unloaded: {scene.name}");
	protected override void OnPlayerSpawned(Player player) => Say($"Player spawned: {player.name}");
	/// <summary>
	/// The ?. means a null stage prints an empty id instead of throwing.
	/// </summary>
	protected override void OnRunStarted(StageSo stage) => Say($"Run started on {stage?.StageId}!");
	/// <summary>
	/// WaveContext declares Stage as nullable, so a wave fired with no current stage prints an
	/// empty stage id. OnWaveEnded on the next line guards it the same way.
	/// </summary>
	protected override void OnWaveStarted(WaveContext wave) => Say($"Wave started (boss: {wave.IsBoss}) on stage {wave.Stage?.StageId}");
	protected override void OnWaveEnded(WaveContext wave) => Say($"Wave ended (boss: {wave.IsBoss}) on stage {wave.Stage?.StageId}");
	protected override void OnGamePaused() => Say("Game paused.");
	protected override void OnGameResumed() => Say("Game resumed.");
	protected override void OnPlayerDied(Player player) => Say($"Player died: {player.name}");
	protected override void OnRunEnded() => Say("Run ended.");
	protected override void OnPlayerDespawned(Player player) => Say($"Player despawned: {player.name}");
	protected override void OnModShutdown() => Say("Shutting down.");
}
