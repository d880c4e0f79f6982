/*
 * Stand-in for the game's own Il2Cpp classes: the player, the stage asset, and the services and
 * systems that the game binds in its containers. Their plain methods play the game's part (spawn
 * and kill a player, start a run and its waves, pause, end a run, load a scene) and fire the
 * game's events as the game would.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Zenject.Services.Timer.Scripts;
using Il2CppContent.Scripts.Zenject.Systems.Stages.Systems;

namespace Il2CppContent.Scripts.Data_Management.Stages
{
    public sealed class StageSo : ScriptableObject
    {
        public int StageId { get; set; }
    }
}

namespace Il2CppContent.Scripts.Instances.Entities.Allies.Players
{
    public sealed class Player : MonoBehaviour
    {
        private static readonly List<Il2CppSystem.EventHandler<float>> HealthUpdated = new();
        private readonly List<Il2CppSystem.EventHandler<uint>> _killedByEnemy = new();

        public static UnityEvent<Player> OnSpawn { get; set; } = new();

        public static UnityEvent<Player> OnDeadStarted { get; set; } = new();

        public static void add_OnHealthUpdated(Il2CppSystem.EventHandler<float> handler) => HealthUpdated.Add(handler);

        public static void remove_OnHealthUpdated(Il2CppSystem.EventHandler<float> handler) => HealthUpdated.Remove(handler);

        public void add_OnKilledByEnemy(Il2CppSystem.EventHandler<uint> handler) => _killedByEnemy.Add(handler);

        public void remove_OnKilledByEnemy(Il2CppSystem.EventHandler<uint> handler) => _killedByEnemy.Remove(handler);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn() => OnSpawn.Invoke(this);

        /// <summary>The game reports a death twice: the class's death start, then the instance's kill.</summary>
        public void Kill(uint enemyId)
        {
            OnDeadStarted.Invoke(this);
            _killedByEnemy.Raise(this, enemyId);
        }

        public static void UpdateHealth(Il2CppSystem.Object sender, float health) => HealthUpdated.Raise(sender, health);
    }
}

namespace Il2CppContent.Scripts.Zenject.Systems.Stages.Systems
{
    public sealed class StageSystem : Il2CppSystem.Object
    {
        private readonly List<Il2CppSystem.EventHandler> _gameStarted = new();
        private readonly List<Il2CppSystem.EventHandler<bool>> _waveStarted = new();
        private readonly List<Il2CppSystem.EventHandler<bool>> _waveEnded = new();
        private readonly List<Il2CppSystem.EventHandler<int>> _endlessCycleStarted = new();

        public StageSo? CurrentStage { get; internal set; }

        public void add_OnGameStarted(Il2CppSystem.EventHandler handler) => _gameStarted.Add(handler);
        public void remove_OnGameStarted(Il2CppSystem.EventHandler handler) => _gameStarted.Remove(handler);
        public void add_OnWaveStarted(Il2CppSystem.EventHandler<bool> handler) => _waveStarted.Add(handler);
        public void remove_OnWaveStarted(Il2CppSystem.EventHandler<bool> handler) => _waveStarted.Remove(handler);
        public void add_OnWaveEnded(Il2CppSystem.EventHandler<bool> handler) => _waveEnded.Add(handler);
        public void remove_OnWaveEnded(Il2CppSystem.EventHandler<bool> handler) => _waveEnded.Remove(handler);
        public void add_OnEndlessCycleStarted(Il2CppSystem.EventHandler<int> handler) => _endlessCycleStarted.Add(handler);
        public void remove_OnEndlessCycleStarted(Il2CppSystem.EventHandler<int> handler) => _endlessCycleStarted.Remove(handler);

        public void StartGame(StageSo stage)
        {
            CurrentStage = stage;
            foreach (var handler in _gameStarted.ToArray())
            {
                handler.Invoke(this, new Il2CppSystem.EventArgs());
            }
        }

        public void StartWave(bool isBoss) => _waveStarted.Raise(this, isBoss);

        public void EndWave(bool isBoss) => _waveEnded.Raise(this, isBoss);

        public void StartEndlessCycle(int cycle) => _endlessCycleStarted.Raise(this, cycle);
    }
}

namespace Il2CppContent.Scripts.Zenject.Services.Timer.Scripts
{
    public sealed class TimerService : Il2CppSystem.Object
    {
        public float ElapsedTime { get; private set; }

        public bool IsGameRunning { get; internal set; }

        public bool IsPaused { get; private set; }

        public UnityEvent OnGamePaused { get; set; } = new();

        public UnityEvent OnGameResumed { get; set; } = new();

        public void StartTimer()
        {
            ElapsedTime = 0f;
            IsGameRunning = true;
        }

        public void Tick(float deltaTime)
        {
            if (IsGameRunning && !IsPaused)
            {
                ElapsedTime += deltaTime;
            }
        }

        public void Pause()
        {
            IsPaused = true;
            OnGamePaused.Invoke();
        }

        public void Resume()
        {
            IsPaused = false;
            OnGameResumed.Invoke();
        }
    }
}

namespace Il2CppContent.Scripts.Zenject.Systems.Scenes.System
{
    public sealed class SceneSystem : Il2CppSystem.Object
    {
        private readonly List<Il2CppSystem.EventHandler<Scene>> _sceneLoaded = new();
        private readonly List<Il2CppSystem.EventHandler<Scene>> _sceneUnloaded = new();

        public void add_OnSceneLoaded(Il2CppSystem.EventHandler<Scene> handler) => _sceneLoaded.Add(handler);
        public void remove_OnSceneLoaded(Il2CppSystem.EventHandler<Scene> handler) => _sceneLoaded.Remove(handler);
        public void add_OnSceneUnloaded(Il2CppSystem.EventHandler<Scene> handler) => _sceneUnloaded.Add(handler);
        public void remove_OnSceneUnloaded(Il2CppSystem.EventHandler<Scene> handler) => _sceneUnloaded.Remove(handler);

        public void LoadScene(string sceneName)
        {
            var leaving = SceneManager.GetActiveScene();
            SceneManager.LoadScene(sceneName);
            _sceneUnloaded.Raise(this, leaving);
            _sceneLoaded.Raise(this, SceneManager.GetActiveScene());
        }
    }
}

namespace Il2CppContent.Scripts.Zenject.Services.Spawner.Scripts
{
    public sealed class SpawnerService : Il2CppSystem.Object { }
}

namespace Il2CppContent.Scripts.Zenject.Systems.Perks.Systems
{
    public sealed class PerkSystem : Il2CppSystem.Object { }
}

namespace Il2CppContent.Scripts.Zenject.Services.RunStats
{
    public sealed class RunStatsService : Il2CppSystem.Object { }
}

namespace Il2CppContent.Scripts.Manager
{
    /// <summary>Ends a run: the timer stops and no stage is current any more.</summary>
    public sealed class RunManager : Il2CppSystem.Object
    {
        private readonly StageSystem _stages;
        private readonly TimerService _timer;

        public RunManager(StageSystem stages, TimerService timer)
        {
            _stages = stages;
            _timer = timer;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndRun()
        {
            _timer.IsGameRunning = false;
            _stages.CurrentStage = null;
        }
    }
}

internal static class EventHandlerLists
{
    internal static void Raise<T>(this List<Il2CppSystem.EventHandler<T>> handlers, Il2CppSystem.Object sender, T e)
    {
        foreach (var handler in handlers.ToArray())
        {
            handler.Invoke(sender, e);
        }
    }
}
