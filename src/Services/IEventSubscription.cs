/*
 * The handle that every Il2CppEvent call returns: disposing it detaches the handler from the
 * game's event.
 */
namespace SwarmKit.Services;

/// <summary>
/// One subscription to a native event, released by <see cref="IDisposable.Dispose"/>.
/// </summary>
public interface IEventSubscription : IDisposable
{
	/// <summary>The label used in log messages.</summary>
	string Name { get; }

	/// <summary><see langword="true"/> until the subscription is disposed.</summary>
	bool IsActive { get; }
}
