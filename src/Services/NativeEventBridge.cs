/*
 * Connects the game's native scene, stage, timer and player events to the raise methods of
 * SwarmEvents, and keeps every subscription in a list so it can be released later. BindSystems
 * first releases everything through UnbindSystems. It then binds scenes, stages, static player
 * events and the timer in that order, and each binding records its success or failure in Status
 * through Add. BindPlayer is called separately for each player instance to attach the per-instance
 * kill event, and _boundPlayer stops it from attaching twice. UnbindSystems disposes every
 * subscription, clears Status and forgets the bound player, so the next BindSystems or BindPlayer
 * starts from nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SwarmKit.Models;

using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Manager;
using Il2CppContent.Scripts.Zenject.Systems.Scenes.System;
using Il2CppContent.Scripts.Zenject.Systems.Stages.Systems;
using Il2CppContent.Scripts.Zenject.Services.Timer.Scripts;

using UnityEngine.SceneManagement;

namespace SwarmKit.Services;

/// <summary>
/// Rattache les évènements natifs du jeu aux événements C# de SwarmKit.
///
/// Chaque liaison est résolue par une parenté directe : la référence statique
/// `Game.*` la désigne sans ambiguïté, et le délégué managé se branche sur son
/// `add_*` / `remove_*` via `Il2CppEvent.Handler(add, remove, handler)`.
///
/// Résultat de chaque liaison exposé dans `Status` (infra-diagnostic).
/// </summary>
internal static class NativeEventBridge
{
    /// <summary>
    /// Abonnements actifs, pour pouvoir les libérer.
    /// </summary>
    private static readonly List<IEventSubscription> Subscriptions = new();

    /// <summary>
    /// Résultat de chaque liaison : <c>true</c> pour les liaisons effectives,
    /// <c>false</c> pour celles qui ont échoué.
    /// </summary>
    internal static readonly Dictionary<string, bool> Status = new(StringComparer.Ordinal);

    /// <summary>
    /// Player whose instance event is currently attached. BindPlayer compares it by reference, and
    /// UnbindSystems resets it to null.
    /// </summary>
    private static Player? _boundPlayer;

    // ══════ Liaison centralisée ══════

    /// <summary>
    /// Branche la scène, les étapes, le timer et le joueur alloué statiquement.
    /// Chaque liaison aboutit ou signale son échec dans le diagnostic.
    /// </summary>
    internal static void BindSystems()
    {
        // Releasing first stops repeated calls from stacking duplicate native subscriptions, and
        // it empties Status so the counts logged below cover only this pass.
        UnbindSystems();

        BindScenes();
        BindStages();
        BindPlayerStatics();
        BindTimer();

        // Résultat exposé au diagnostic : une liaison échouée ne coupe pas le mod.
        int liees = Status.Count(s => s.Value);
        // For example, if eight bindings were attempted and seven returned a subscription, this
        // logs 7/8 and the loop below warns for the one false entry. A system whose Game reference
        // is null adds no entry at all, so it lowers neither number.
        SwarmKitLog.Info($"Native events wired: {liees}/{Status.Count}.");
        foreach (var (nom, _) in Status.Where(s => !s.Value))
        {
            SwarmKitLog.Warn("  failed: " + nom);
        }
    }

    // ══════ Scènes ══════

    private static void BindScenes()
    {
        // Référence résolue statiquement (Game.*) : aucune instanciation ni
        // chargement d'instance, on s'abonne directement à la classe.
        var scenes = Game.Scenes;
        // A missing scene system returns before any Add, so its events are absent from Status
        // instead of being marked false.
        if (scenes is null)
        {
            return;
        }

        // Les scènes sont rattachées aux événements du jeu eux-mêmes (pas de timer) :
        // `SceneLoaded` (OnSceneLoaded) et `SceneUnloaded` (OnSceneUnloaded) ci-dessous.
        Add("SceneSystem.OnSceneLoaded",
            Il2CppEvent.Handler<Scene>(scenes.add_OnSceneLoaded,
                scenes.remove_OnSceneLoaded, (_, s) => SwarmEvents.RaiseSceneLoaded(s),
                "SceneSystem.OnSceneLoaded"));
        Add("SceneSystem.OnSceneUnloaded",
            Il2CppEvent.Handler<Scene>(scenes.add_OnSceneUnloaded,
                scenes.remove_OnSceneUnloaded, (_, s) => SwarmEvents.RaiseSceneUnloaded(s),
                "SceneSystem.OnSceneUnloaded"));
    }

    // ══════ Cycle de partie ══════

    private static void BindStages()
    {
        // Référence résolue statiquement (Game.*) : aucune instanciation ni
        // chargement d'instance, on s'abonne directement à la classe.
        var stages = Game.Stages;
        if (stages is null)
        {
            return;
        }

        Add("StageSystem.OnGameStarted",
            Il2CppEvent.Handler(stages.add_OnGameStarted, stages.remove_OnGameStarted,
                (_, _) => SwarmEvents.RaiseRunStarted(), "StageSystem.OnGameStarted"));

        // The boss flag comes from the native event, but the stage number is read from
        // Game.CurrentStage each time a wave fires, not when the binding is made.
        Add("StageSystem.OnWaveStarted",
            Il2CppEvent.Handler<bool>(stages.add_OnWaveStarted,
                stages.remove_OnWaveStarted,
                (_, isBoss) => SwarmEvents.RaiseWaveStarted(new WaveContext(isBoss, Game.CurrentStage)),
                "StageSystem.OnWaveStarted"));

        Add("StageSystem.OnWaveEnded",
            Il2CppEvent.Handler<bool>(stages.add_OnWaveEnded,
                stages.remove_OnWaveEnded,
                (_, isBoss) => SwarmEvents.RaiseWaveEnded(new WaveContext(isBoss, Game.CurrentStage)),
                "StageSystem.OnWaveEnded"));

        Add("StageSystem.OnEndlessCycleStarted",
            Il2CppEvent.Handler<int>(stages.add_OnEndlessCycleStarted,
                stages.remove_OnEndlessCycleStarted,
                (_, cycle) => SwarmEvents.RaiseEndlessCycle(cycle),
                "StageSystem.OnEndlessCycleStarted"));
    }

    // ══════ Joueur ══════

    private static void BindPlayerStatics()
    {
        // Événements statiques : aucune instanciation ni chargement d'instance,
        // on s'abonne directement à la classe.
        //
        // `OnHealthUpdated(sender, health)` : l'expéditeur est le joueur concerné,
        // à défaut on retient le joueur local.
        Add("Player.OnHealthUpdated",
            Il2CppEvent.Handler<float>(Player.add_OnHealthUpdated,
                Player.remove_OnHealthUpdated, (sender, health) =>
                {
                    // TryCast gives null when the sender is missing or is not a Player, and then
                    // the local player stands in. If that is also null, the update is dropped.
                    var p = sender?.TryCast<Player>() ?? Game.LocalPlayer;
                    if (p is not null)
                    {
                        SwarmEvents.RaisePlayerHealthChanged(p, health);
                    }
                }, "Player.OnHealthUpdated"));

        // Spawns go through RaisePlayerSpawned, which ignores a repeated signal for the same
        // native pointer.
        Add("Player.OnSpawn",
            Il2CppEvent.Unity<Player>(Player.OnSpawn,
                p => SwarmEvents.RaisePlayerSpawned(p), "Player.OnSpawn"));

        // `OnDeadStarted` est l'événement de la classe : il se déclenche à la mort
        // du joueur, on couvre ainsi la mort sans attendre un despawn. Le garde-fou
        // (pointeur) dédoublonne avec `OnKilledByEnemy` écouté sur l'instance.
        Add("Player.OnDeadStarted",
            Il2CppEvent.Unity<Player>(Player.OnDeadStarted,
                p => SwarmEvents.RaisePlayerDied(p), "Player.OnDeadStarted"));
    }

    // ══════ Timer ══════

    private static void BindTimer()
    {
        // Référence résolue statiquement (Game.*) : aucune instanciation ni
        // chargement d'instance, on s'abonne directement à la classe.
        var timer = Game.Timer;
        if (timer is null)
        {
            return;
        }

        // Pause and resume carry no argument, so the raise methods are passed directly as
        // callbacks.
        Add("TimerService.OnGamePaused", Il2CppEvent.Unity(timer.OnGamePaused, SwarmEvents.RaiseGamePaused, "TimerService.OnGamePaused"));
        Add("TimerService.OnGameResumed", Il2CppEvent.Unity(timer.OnGameResumed, SwarmEvents.RaiseGameResumed, "TimerService.OnGameResumed"));
    }

    /// <summary>
    /// Attache `Player.OnKilledByEnemy` à l'instance du joueur, en complément
    /// de `OnDeadStarted` ; les doublons sont filtrés par <see cref="SwarmEvents"/>.
    ///
    /// Idempotent : un second appel pour le même joueur ne ré-attache pas.
    /// </summary>
    internal static void BindPlayer(Player player)
    {
        // Only the same managed wrapper counts as already bound. Any other Player object, and any
        // player at all after UnbindSystems has reset the field, goes on to attach.
        if (ReferenceEquals(_boundPlayer, player))
        {
            return;
        }

        _boundPlayer = player;

        // The Status key is the same on every call, so Status keeps a single entry while
        // Subscriptions grows by one for each newly bound player until UnbindSystems runs.
        Add("Player.OnKilledByEnemy",
            Il2CppEvent.Handler<uint>(player.add_OnKilledByEnemy, player.remove_OnKilledByEnemy,
                (_, _) => SwarmEvents.RaisePlayerDied(player), "Player.OnKilledByEnemy"));
    }

    /// <summary>
    /// Libère tous les abonnements : nécessaire pour pouvoir les refaire sur une
    /// nouvelle partie. Sans ce nettoyage, le rattachement idempotent serait
    /// court-circuité et le mod resterait aveugle sur les événements du joueur
    /// de la partie suivante.
    /// </summary>
    internal static void UnbindSystems()
    {
        // Each Dispose runs in its own try block, so one failing removal is logged and the
        // remaining subscriptions are still released.
        foreach (var subscription in Subscriptions)
        {
            try
            {
                subscription.Dispose();
            }
            catch (Exception ex)
            {
                SwarmKitLog.Error($"Unsubscribing from '{subscription.Name}'", ex);
            }
        }

        // The list is cleared after the loop rather than inside it, so it is never changed while
        // it is being enumerated.
        Subscriptions.Clear();
        Status.Clear();
        // Forgetting the bound player lets the next BindPlayer attach again, even for the same
        // object.
        _boundPlayer = null;
    }

    private static void Add(string name, IEventSubscription? subscription)
    {
        // A null subscription is recorded as a failure under its name and is not kept. A repeated
        // name overwrites the earlier result.
        Status[name] = subscription is not null;
        if (subscription is not null)
        {
            Subscriptions.Add(subscription);
        }
    }

}
