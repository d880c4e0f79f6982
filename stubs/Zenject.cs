/*
 * Stand-in for the game's dependency injection containers (Il2CppZenject): a container maps a bound
 * type to its instance; the project context outlives scene loads, a scene context lives in its scene.
 */
using UnityEngine;

namespace Il2CppZenject;

public sealed class DiContainer : Il2CppSystem.Object
{
    private readonly Dictionary<Type, Il2CppSystem.Object> _bindings = new();

    public void BindInstance<T>(T instance) where T : Il2CppSystem.Object => _bindings[typeof(T)] = instance;

    public Il2CppSystem.Object? TryResolve(Il2CppSystem.Type contractType) => _bindings.GetValueOrDefault(contractType.Managed);
}

public sealed class ProjectContext : MonoBehaviour
{
    private static ProjectContext? _instance;

    public static bool HasInstance => _instance;

    /// <summary>Creates the project context, outside every scene, when none exists.</summary>
    public static ProjectContext Instance
    {
        get
        {
            if (!HasInstance)
            {
                _instance = new GameObject(nameof(ProjectContext)) { scene = default }.AddComponent<ProjectContext>();
            }

            return _instance!;
        }
    }

    public DiContainer Container { get; } = new();
}

public sealed class SceneContext : MonoBehaviour
{
    public DiContainer Container { get; } = new();
}
