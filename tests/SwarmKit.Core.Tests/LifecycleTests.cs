using Xunit;

namespace SwarmKit.Core.Tests;

public class LifecycleTests
{
	[Fact]
	public void RegisteringStartsTheToolkitBeforeTheModAndUnregisteringStopsIt()
	{
		var mod = new TestMod();
		int users = -1;
		IReadOnlyDictionary<string, bool>? hooks = null;
		mod.Initializing = () => (users, hooks) = (SwarmKitRuntime.UserCount, SwarmKitRuntime.HookStatus);

		mod.Register();
		mod.Unregister();

		Assert.Equal(1, users);
		Assert.True(hooks!["Harmony:Player.Spawn"]);
		Assert.True(hooks["Harmony:RunManager.EndRun"]);
		Assert.Equal(0, SwarmKitRuntime.UserCount);
		Assert.Empty(SwarmKitRuntime.HookStatus);
	}
}
