/*
 * Stand-in for the mod loader (MelonLoader): the melon base classes with the callbacks the loader
 * forwards, the registry of loaded melons and a named console logger. Register and Unregister play
 * the loader's part of loading and unloading a melon.
 */
using System.Reflection;

namespace MelonLoader;

public abstract class MelonBase
{
    private static readonly List<MelonBase> Registered = new();

    protected MelonBase()
    {
        MelonAssembly = new MelonAssembly(GetType().Assembly);
        LoggerInstance = new MelonLogger.Instance(GetType().Name);
    }

    public static IReadOnlyList<MelonBase> RegisteredMelons => Registered;

    public MelonAssembly MelonAssembly { get; }

    public MelonLogger.Instance LoggerInstance { get; }

    public virtual void OnInitializeMelon() { }

    public virtual void OnDeinitializeMelon() { }

    /// <summary>Lists the melon as loaded, then initializes it, as the loader does.</summary>
    public void Register()
    {
        Registered.Add(this);
        OnInitializeMelon();
    }

    public void Unregister()
    {
        OnDeinitializeMelon();
        Registered.Remove(this);
    }
}

public abstract class MelonMod : MelonBase
{
    public virtual void OnUpdate() { }

    public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }

    public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
}

public sealed class MelonAssembly
{
    internal MelonAssembly(Assembly assembly) => Assembly = assembly;

    public Assembly Assembly { get; }
}

public static class MelonLogger
{
    public sealed class Instance
    {
        private readonly string _name;

        public Instance(string name) => _name = name;

        public void Msg(string message) => Console.WriteLine($"[{_name}] {message}");

        public void Warning(string message) => Console.WriteLine($"[{_name}] [Warning] {message}");

        public void Error(string message) => Console.WriteLine($"[{_name}] [Error] {message}");
    }
}
