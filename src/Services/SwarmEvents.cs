/*
 * Provides the toolkit's public C# events and the internal raise methods that the native bridge
 * calls. Every subscriber is invoked on its own, so a handler that throws is logged and does not
 * stop the others. Player spawn and death are guarded by native pointer: a spawn for the pointer
 * already spawned is dropped, a death for the pointer that already died is dropped, and a new
 * spawn re-arms the death guard. ClearAll removes every subscriber and resets both guards.
 */
using System;

using SwarmKit.Models;

using Il2CppContent.Scripts.Instances.Entities.Allies.Players;

using UnityEngine.SceneManagement;

namespace SwarmKit.Services;

/// <summary>
/// Point d'entrée public du SDK : des évènements C# ordinaires.
///
/// Chaque abonné est appelé isolément : une exception est journalisée et
/// n'empêche pas les suivants d'être notifiés.
/// </summary>
public static class SwarmEvents
{
    /// <summary>
    /// Le jeu est entièrement initialisé et la partie peut démarrer.
    /// </summary>
    public static event Action? GameReady;

    /// <summary>
    /// Une scène vient d'être chargée.
    /// </summary>
    public static event Action<Scene>? SceneLoaded;

    /// <summary>
    /// Une scène vient d'être déchargée.
    /// </summary>
    public static event Action<Scene>? SceneUnloaded;

    /// <summary>Le joueur local vient d'apparaître en scène (le monde est interactif).</summary>
    public static event Action<Player>? PlayerSpawned;

    /// <summary>Le joueur local va disparaître de la scène même.</summary>
    public static event Action<Player>? PlayerDespawned;

    /// <summary>Une partie vient de démarrer.</summary>
    public static event Action? RunStarted;

    /// <summary>La partie est définitivement terminée.</summary>
    public static event Action? RunEnded;

    /// <summary>Un wave vient de démarrer.</summary>
    public static event Action<WaveContext>? WaveStarted;

    /// <summary>Un wave vient de se terminer.</summary>
    public static event Action<WaveContext>? WaveEnded;

    /// <summary>Un cycle Endless vient de démarrer. <c>cycle</c> numérote la répétition.</summary>
    public static event Action<int>? EndlessCycleStarted;

    /// <summary>Une pause de la partie vient de s'engager.</summary>
    public static event Action? GamePaused;

    /// <summary>Fin de la pause.</summary>
    public static event Action? GameResumed;

    /// <summary>Les points de vie du joueur local viennent de changer.</summary>
    public static event Action<Player, float>? PlayerHealthChanged;

    /// <summary>Le joueur local vient de mourir.</summary>
    public static event Action<Player>? PlayerDied;

    // ══════ Gardes de recyclage des sources d'instance ══════

    // La valeur d'un pointeur natif n'est jamais réutilisée tant que l'objet est
    // vivant : c'est le garde-fou structurel. Ici il rend inoffensives les liaisons
    // redondantes : la mort du joueur peut arriver par plusieurs voies selon la
    // circonstance, sans que la seconde ne soit notifiée une nouvelle fois.
    private static IntPtr _lastSpawned;
    /// <summary>
    /// Zero means no guard is set, so the first spawn or death after a reset always passes.
    /// </summary>
    private static IntPtr _lastDied;

    /// <summary>Retire tous les abonnés et remet les gardes à zéro.</summary>
    internal static void ClearAll()
    {
        // Assigning null is allowed here because a field-like event can be assigned inside its own
        // class; code outside the class can only remove its own handlers.
        GameReady = null;
        SceneLoaded = null;
        SceneUnloaded = null;
        PlayerSpawned = null;
        PlayerDespawned = null;
        RunStarted = null;
        RunEnded = null;
        WaveStarted = null;
        WaveEnded = null;
        EndlessCycleStarted = null;
        GamePaused = null;
        GameResumed = null;
        PlayerHealthChanged = null;
        PlayerDied = null;
        _lastSpawned = IntPtr.Zero;
        _lastDied = IntPtr.Zero;
    }

    // ══════ Déclenchement interne ══════

    internal static void RaiseGameReady() => Raise(GameReady, nameof(GameReady));
    internal static void RaiseSceneLoaded(Scene s) => Raise(SceneLoaded, s, nameof(SceneLoaded));
    internal static void RaiseSceneUnloaded(Scene s) => Raise(SceneUnloaded, s, nameof(SceneUnloaded));

    internal static void RaisePlayerSpawned(Player p)
    {
        // Worked case: spawn A sets this guard to A and clears the death guard. A second spawn
        // signal for A returns here. A then dies and the death is raised once. A later spawn of B
        // passes and re-arms the death guard.
        if (p.Pointer == _lastSpawned)
        {
            return;
        }

        _lastSpawned = p.Pointer;
        _lastDied = IntPtr.Zero; // nouvelle vie : la prochaine mort sera reçue

        Raise(PlayerSpawned, p, nameof(PlayerSpawned));
    }

    internal static void RaisePlayerDespawned(Player p)
    {
        // Clearing the spawn guard means the same player object is announced again if it spawns
        // after a despawn. The death guard is left unchanged.
        _lastSpawned = IntPtr.Zero;
        Raise(PlayerDespawned, p, nameof(PlayerDespawned));
    }

    internal static void RaiseRunStarted() => Raise(RunStarted, nameof(RunStarted));
    internal static void RaiseRunEnded() => Raise(RunEnded, nameof(RunEnded));

    internal static void RaiseWaveStarted(WaveContext wave) => Raise(WaveStarted, wave, nameof(WaveStarted));
    internal static void RaiseWaveEnded(WaveContext wave) => Raise(WaveEnded, wave, nameof(WaveEnded));
    internal static void RaiseEndlessCycle(int cycle) => Raise(EndlessCycleStarted, cycle, nameof(EndlessCycleStarted));

    internal static void RaiseGamePaused() => Raise(GamePaused, nameof(GamePaused));
    internal static void RaiseGameResumed() => Raise(GameResumed, nameof(GameResumed));

    internal static void RaisePlayerDied(Player p)
    {
        // Both death routes for the same player, the class-level death start and the instance kill
        // event, arrive here. Only the first is passed on, until a new spawn clears the guard.
        if (p.Pointer == _lastDied)
        {
            return;
        }

        _lastDied = p.Pointer;
        Raise(PlayerDied, p, nameof(PlayerDied));
    }

    internal static void RaisePlayerHealthChanged(Player p, float health)
    {
        // Copying to a local makes the null check and the loop work on the same delegate, even if
        // subscribers change in the meantime. Unlike Raise, this path writes no verbose trace.
        var handlers = PlayerHealthChanged;
        if (handlers is null)
        {
            return;
        }

        // GetInvocationList splits the multicast delegate so that each subscriber runs inside its
        // own try block.
        foreach (Delegate d in handlers.GetInvocationList())
        {
            try
            {
                ((Action<Player, float>)d)(p, health);
            }
            catch (Exception ex)
            {
                LogThrow(nameof(PlayerHealthChanged), ex);
            }
        }
    }

    // ══════ Garde-fous ══════

    // Le cœur ne sait rien des abonnés : l'isolation est son propre travail.

    private static void Raise(Action? handlers, string name)
    {
        if (handlers is null)
        {
            return;
        }

        // Verbose is checked here as well as inside Debug, so the message string is not built when
        // verbose logging is off.
        if (SwarmKitLog.Verbose)
        {
            SwarmKitLog.Debug($"→ {name}");
        }

        foreach (Delegate d in handlers.GetInvocationList())
        {
            try
            {
                ((Action)d)();
            }
            catch (Exception ex)
            {
                LogThrow(name, ex);
            }
        }
    }

    private static void Raise<T>(Action<T>? handlers, T argument, string name)
    {
        if (handlers is null)
        {
            return;
        }

        if (SwarmKitLog.Verbose)
        {
            // The argument is written through its ToString, for example the cycle number or the
            // wave context.
            SwarmKitLog.Debug($"→ {name}({argument})");
        }

        foreach (Delegate d in handlers.GetInvocationList())
        {
            try
            {
                ((Action<T>)d)(argument);
            }
            catch (Exception ex)
            {
                LogThrow(name, ex);
            }
        }
    }

    /// <summary>
    /// SwarmKitLog.Error appends only the exception's type name and message.
    /// </summary>
    private static void LogThrow(string name, Exception ex) =>
        SwarmKitLog.Error($"A subscriber to '{name}' threw an exception", ex);
}
