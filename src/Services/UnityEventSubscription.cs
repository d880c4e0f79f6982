/*
 * Represents one native event subscription: its name, the callback that detaches it, and the
 * managed delegate that must stay alive while it is attached. Dispose detaches it once and
 * untracks it from Il2CppEvent.
 */
using System;

namespace SwarmKit.Services;

/// <summary>
/// Abonnement à un événement natif, retiré à la libération.
/// </summary>
internal sealed class UnityEventSubscription : IEventSubscription
{
    private readonly Action _remove;
    private readonly Delegate _managed;

    public UnityEventSubscription(string name, Action remove, Delegate managed)
    {
        Name = name;
        _remove = remove;
        _managed = managed;
    }

    public string Name { get; }

    public bool IsActive { get; private set; } = true;

    public void Dispose()
    {
        // The IsActive flag makes Dispose run only once; any later call returns here.
        if (!IsActive)
        {
            return;
        }

        IsActive = false;
        // Untracking happens before the removal callback, so the subscription is untracked even if
        // the removal throws.
        Il2CppEvent.Untrack(this);

        try
        {
            _remove();
        }
        catch (Exception ex)
        {
            SwarmKitLog.Error($"Unsubscribing from '{Name}'", ex);
        }

        // Le délégué managé adapté doit rester vivant tant qu'il peut être appelé
        // en interne ; il devient collectable à la libération, pas avant.
        GC.KeepAlive(_managed);
    }
}
