/*
 * Exercises the toolkit's helper extensions, one area per test: copying between IL2CPP and managed
 * collections, walking and dumping transform hierarchies, loading and caching textures, and
 * routing log lines. HostTest gives each test a fresh scene, and Output captures console text so
 * that log lines can be asserted.
 */
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SwarmKit.Services;
using UnityEngine;
using Xunit;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace SwarmKit.Core.Tests;

public class HelperTests : HostTest
{
	[Fact]
	public void CollectionsCopyBetweenIl2CppAndManaged()
	{
		var list = new[] { 1, 2 }.ToIl2Cpp();
		list.AddRange([3]);
		var set = new Il2Cpp.HashSet<string>();
		set.Add("a");
		var dictionary = new Il2Cpp.Dictionary<string, int>();
		dictionary.Add("a", 1);
		Il2CppStructArray<int> array = new[] { 4, 5 };

		Assert.Equal([1, 2, 3], list.ToManaged());
		Assert.Equal(["a"], set.ToManaged());
		Assert.Equal(new Dictionary<string, int> { ["a"] = 1 }, dictionary.ToManaged());
		Assert.Equal([4, 5], array.ToManaged());
		Assert.Equal([2, 4, 6], list.Map(i => i * 2));
		Assert.Equal([8, 10], array.Map(i => i * 2));
		Assert.Equal([4, 5], array.Enumerate());
		// A null collection of any of the four kinds converts to an empty managed one instead of
		// throwing.
		Assert.Empty(((Il2Cpp.List<int>)null!).ToManaged());
		Assert.Empty(((Il2Cpp.HashSet<int>)null!).ToManaged());
		Assert.Empty(((Il2Cpp.Dictionary<int, int>)null!).ToManaged());
		Assert.Empty(((Il2CppArrayBase<int>)null!).ToManaged());

		var seen = new List<int>();
		// Adding 4 while at item 3 does not break the loop, and the new item is still visited, so
		// Enumerate follows a list that grows during iteration.
		foreach (int item in list.Enumerate())
		{
			seen.Add(item);
			if (item == 3)
			{
				list.Add(4);
			}
		}

		Assert.Equal([1, 2, 3, 4], seen);
	}

	[Fact]
	public void HierarchyHelpersWalkTheTransforms()
	{
		var root = new GameObject("Root");
		var arm = Child(root, "Arm");
		var hand = Child(arm, "Hand");
		var x = Child(hand, "X");
		Child(root, "X");
		arm.AddComponent<Player>();

		Assert.Same(hand.transform, root.Travel("Arm", "Hand"));
		Assert.Null(root.Travel("Leg", "Hand"));
		// Two objects are named X, and the search returns the one under Hand. It goes depth first
		// through Arm before reaching Root's own X, the same pre-order that Descendants lists
		// below.
		Assert.Same(x.transform, root.transform.FindChildRecursive("X"));
		Assert.Equal(["Arm", "Hand", "X", "X"], root.transform.Descendants().Select(t => t.name));
		Assert.Equal("Root/Arm/Hand/X", x.transform.HierarchyPath());
		// With maxDepth 2, Root is depth 0, Arm 1 and Hand 2, so the X under Hand is left out.
		// Each level indents two spaces, and component types follow in brackets.
		Assert.Equal("Root\n  Arm  [Player]\n    Hand\n  X\n", root.transform.DumpHierarchy(maxDepth: 2).ReplaceLineEndings("\n"));
		Assert.Equal([root], UnityExtensions.SceneRoots());
		Assert.Same(arm.GetComponent<Player>(), UnityExtensions.FindComponentByName<Player>("Arm"));

		// Destroying Root takes its children with it, so x turns false and no scene roots remain.
		// SafeDestroy on null must simply return.
		root.SafeDestroy();
		((UnityEngine.Object?)null).SafeDestroy();
		Assert.False(x);
		Assert.Empty(UnityExtensions.SceneRoots());
	}

	[Fact]
	public void TexturesLoadEmbeddedPngsAndCacheSolidColours()
	{
		var assembly = typeof(HelperTests).Assembly;
		Texture2D? icon = null, again = null, missing = null, notImage = null;
		string log = Output(() =>
		{
			icon = assembly.LoadPng("SwarmKit.Core.Tests", "Icon.png");
			again = assembly.LoadPng("SwarmKit.Core.Tests", "Icon.png");
			missing = assembly.LoadPng("SwarmKit.Core.Tests", "Missing.png");
			notImage = assembly.LoadPng("SwarmKit.Core.Tests", "NotAnImage.png");
		});
		var red = TextureHelper.Solid(new Color(0.5f, 0f, 0f));

		Assert.Equal((3, 2), (icon!.width, icon.height));
		Assert.Same(icon, again);
		Assert.Null(missing);
		Assert.Null(notImage);
		Assert.Contains("Resource 'SwarmKit.Core.Tests.Missing.png' not found in SwarmKit.Core.Tests. Ressources disponibles : SwarmKit.Core.Tests.Icon.png, SwarmKit.Core.Tests.NotAnImage.png", log);
		Assert.Contains("[Warning] Cannot decode PNG 'SwarmKit.Core.Tests.NotAnImage.png'.", log);
		// Colours whose red differs by 0.0004 share one cached texture, while a difference of
		// 0.002 yields a new one.
		Assert.Same(red, TextureHelper.Solid(new Color(0.5004f, 0f, 0f)));
		Assert.NotSame(red, TextureHelper.Solid(new Color(0.502f, 0f, 0f)));

		// Clear destroys cached PNGs and solid colours alike, so old references turn false and the
		// next Solid call builds a fresh texture.
		TextureHelper.Clear();
		Assert.False(icon);
		Assert.False(red);
		Assert.NotSame(red, TextureHelper.Solid(new Color(0.5f, 0f, 0f)));
	}

	[Fact]
	public void LogLinesGoToTheCallingModsLoggerAndDebugOnlyWhenVerbose()
	{
		// Before any mod has started, lines carry the toolkit's own tag. Once a mod runs, they
		// carry that mod's tag, and Debug prints only while Verbose is true.
		string before = Output(() => SwarmKitLog.Info("no mod yet"));
		string log = Output(() =>
		{
			StartMod();
			SwarmKitLog.Info("from the mod");
			SwarmKitLog.Debug("quiet");
			SwarmKitLog.Verbose = true;
			SwarmKitLog.Debug("loud");
			SwarmKitLog.Verbose = false;
		});

		Assert.Equal("[SwarmKit] no mod yet", before.Trim());
		Assert.Contains("[SwarmKit] SwarmKit.Core 1.0.0 — starting.", log);
		Assert.Contains("[TestMod] from the mod", log);
		Assert.Contains("[TestMod] loud", log);
		Assert.DoesNotContain("quiet", log);
	}

	private static GameObject Child(GameObject parent, string name)
	{
		var child = new GameObject(name);
		child.transform.parent = parent.transform;
		return child;
	}
}
