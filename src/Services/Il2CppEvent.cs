/*
 * Subscribes managed handlers to the game's native events and keeps every resulting subscription
 * in one locked list. The Handler overloads cast the managed delegate to Il2Cpp EventHandler types
 * and call the add action supplied; the Unity overloads convert it with DelegateSupport and call
 * AddListener. In both cases the subscription stores how to remove the listener and keeps the
 * managed handler, and it is tracked here only after adding succeeds. DelegateSubscription
 * untracks itself when disposed, and DisposeAll releases whatever is still listed at shutdown.
 * Failures are logged and reported as null instead of thrown.
 */
using MelonLoader;

using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace SwarmKit.Services;

/// <summary>
/// Wrappers around the Il2Cpp event families SwarmKit depends upon.
/// </summary>
/// <remarks>
/// Il2Cpp events aren't the friendly C# events SwarmKit mod authors
/// might expect, since the game's event handlers are
/// <c>Il2CppSystem.EventHandler</c> delegates and those don't convert to
/// arbitrary delegate types.
/// <br/>
/// SwarmKit makes it explicit using these
/// wrappers, each returning an <see cref="IEventSubscription"/>
/// that keeps the original handler strongly referenced for as long
/// as it lives.
/// <br/>
/// Two Disposal paths exist: explicit, like calling
/// <see cref="IDisposable.Dispose"/>, and <see cref="DisposeAll"/>,
/// which <see cref="SwarmKitRuntime"/> calls on shutdown once the last mod has unregistered.
/// </remarks>
public static class Il2CppEvent
{
	/// <summary>
	/// Every live subscription, held so no Il2Cpp delegate dies early
	/// and none of the entries outlive SwarmKit's own shutdown.
	/// </summary>
	private static readonly List<IEventSubscription> Active = [];
	
	/// <summary>
	/// Snapshot of the current live subscriptions right then.
	/// </summary>
	public static IReadOnlyList<IEventSubscription> ActiveSubscriptions
	{
		get
		{
			lock (Active)
			{
				// The copy is taken under the lock, so callers, DisposeAll included, can iterate
				// it while subscriptions are added or removed.
				return [.. Active];
			}
		}
	}

	internal static void Track(IEventSubscription subscription)
	{
		lock (Active)
		{
			Active.Add(subscription);
		}
	}

	internal static void Untrack(IEventSubscription subscription)
	{
		lock (Active)
		{
			Active.Remove(subscription);
		}
	}

	/// <summary>
	/// Disposes every live subscription.
	///
	/// An error from one <see cref="IEventSubscription.Dispose"/> call
	/// is caught and logged so the loop can reach
	/// the remaining ones.
	/// </summary>
	public static void DisposeAll()
	{
		// The loop runs over the snapshot rather than Active, because disposing a
		// DelegateSubscription calls Untrack and changes the live list mid-loop.
		foreach (var subscription in ActiveSubscriptions)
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
	}

	/// <summary>
	/// Subscribes to a non-generic <see cref="Il2CppSystem.EventHandler"/>,
	/// which is the base type behind Il2Cpp's parameterless events such as
	/// <c>TimerService.OnStartStageTimeChange</c> and <c>SceneSystem.BeforeScene</c>.
	/// </summary>
	/// <param name="name">
	/// When omitted, <paramref name="handler"/>'s own method name is used.
	/// </param>
	/// <returns>
	/// The subscription backing this attempt, or <see langword="null"/>
	/// when subscribing fails; the error is logged through
	/// <see cref="SwarmKitLog"/>.
	/// </returns>
	public static IEventSubscription? Handler(Action<Il2CppSystem.EventHandler> add, Action<Il2CppSystem.EventHandler> remove, Action<Il2CppSystem.Object, Il2CppSystem.EventArgs> handler, string? name = null)
	{
		// The name only labels the subscription in log messages and in its Name property.
		name ??= handler.Method.Name;

		try
		{
			// The cast relies on the interop delegate type's conversion from a managed delegate;
			// if it or add throws, nothing is tracked and null is returned.
			var il2Cpp = (Il2CppSystem.EventHandler)handler;
			add(il2Cpp);

			// Passing the handler as the managed delegate keeps it referenced for as long as the
			// subscription lives.
			return Register(new DelegateSubscription<Il2CppSystem.EventHandler>(name, il2Cpp, remove, handler));
		}
		catch (Exception ex)
		{
			SwarmKitLog.Error($"Cannot subscribe to '{name}'", ex);
			return null;
		}
	}

	/// <summary>
	/// The generic counterpart of the non-generic <c>Handler</c>, covering the
	/// payload carrying <see cref="Il2CppSystem.EventHandler{TEventArgs}"/>
	/// family, which backs most of the game's events.
	/// </summary>
	/// <inheritdoc cref="Handler"/>
	public static IEventSubscription? Handler<T>(Action<Il2CppSystem.EventHandler<T>> add, Action<Il2CppSystem.EventHandler<T>> remove, Action<Il2CppSystem.Object, T> handler, string? name = null)
	{
		name ??= handler.Method.Name;

		try
		{
			var il2Cpp = (Il2CppSystem.EventHandler<T>)handler;

			add(il2Cpp);

			return Register(new DelegateSubscription<Il2CppSystem.EventHandler<T>>(name, il2Cpp, remove, handler));
		}
		catch (Exception ex)
		{
			SwarmKitLog.Error($"Cannot subscribe to '{name}' (EventHandler<{typeof(T).Name}>)", ex);
			return null;
		}
	}

	/// <summary>
	/// Subscribes to one of Unity's non-generic <see cref="UnityEngine.Events.UnityEvent"/>s, such
	/// as <c>WaveVisualsManager.IntermissionStarted</c> and
	/// <c>Health.OnDeath</c>.
	/// </summary>
	/// <param name="unityEvent">If <see langword="null"/>, the subscription is skipped with a warning and <see langword="null"/> is returned.</param>
	/// <inheritdoc cref="Handler"/>
	public static IEventSubscription? Unity(UnityEngine.Events.UnityEvent? unityEvent, Action handler, string? name = null)
	{
		name ??= handler.Method.Name;

		if (unityEvent is null)
		{
			SwarmKitLog.Warn($"Null UnityEvent for '{name}': subscription skipped.");
			return null;
		}
		
		UnityEngine.Events.UnityAction? native;

		try
		{
			// Unlike the Handler overloads, the native UnityAction is produced with
			// DelegateSupport.ConvertDelegate rather than a cast.
			native = DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(handler);
			unityEvent.AddListener(native);

			return Register(new UnityEventSubscription(
				name,
				remove: () =>
				{
					// The lambda captures unityEvent and native, so a later removal targets the
					// same event and the same converted listener that was added.
					unityEvent.RemoveListener(native);
				},
				managed: handler
			));
		}
		catch (Exception ex)
		{
			SwarmKitLog.Error($"Cannot subscribe to '{name}' (UnityEvent)", ex);
			return null;
		}
	}

	/// <summary>
	/// The generic counterpart of <see cref="Unity(UnityEngine.Events.UnityEvent?, Action, string?)"/>, covering the payload carrying
	/// <c>UnityEvent&lt;T&gt;</c> family (such as <c>Health.onHealthTakenChanged</c> and <c>Health.onHealthChanged</c>).
	/// </summary>
	/// <returns>
	/// The subscription backing this attempt, or <see langword="null"/> when
	/// <paramref name="unityEvent"/> is <see langword="null"/> or subscribing fails;
	/// either case is logged through <see cref="SwarmKitLog"/>.
	/// </returns>
	/// <inheritdoc cref="Unity(UnityEngine.Events.UnityEvent?, Action, string?)"/>
	/// <inheritdoc cref="Handler"/>
	public static IEventSubscription? Unity<T>(UnityEngine.Events.UnityEvent<T>? unityEvent, Action<T> handler, string? name = null)
	{
		name ??= handler.Method.Name;

		if (unityEvent is null)
		{
			SwarmKitLog.Warn($"Null UnityEvent<{typeof(T).Name}> for '{name}': subscription skipped.");
			return null;
		}

		UnityEngine.Events.UnityAction<T>? native;

		try
		{
			native = DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<T>>(handler);
			unityEvent.AddListener(native);

			return Register(new UnityEventSubscription(
				name,
				remove: () =>
				{
					unityEvent.RemoveListener(native);
				},
				managed: handler
			));
		}
		catch (Exception ex)
		{
			SwarmKitLog.Error($"Cannot subscribe to '{name}' (UnityEvent<{typeof(T).Name}>)", ex);
			return null;
		}
	}

	private static IEventSubscription Register(IEventSubscription subscription)
	{
		// Tracking is the step that makes a subscription visible to ActiveSubscriptions and
		// DisposeAll.
		Track(subscription);
		SwarmKitLog.Debug($"subscribed to '{subscription.Name}'");

		return subscription;
	}
}
