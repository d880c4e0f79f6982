/*
 * Sends log messages to the MelonLoader logger of the mod whose assembly made the call, and falls
 * back to the toolkit's own logger. Each public method captures the calling assembly. For then
 * finds the registered melon loaded from that assembly and caches the logger when one is found.
 * Verbose controls whether Debug writes anything.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

using MelonLoader;

namespace SwarmKit.Services;

public static class SwarmKitLog
{
    private static readonly MelonLogger.Instance Own = new("SwarmKit");

    /// <summary>
    /// Logger par mod, résolu d'après l'assembly appelante et mémorisé. Seuls les
    /// loggers trouvés sont gardés : un appelant sans logger retombe sur celui de
    /// SwarmKit.
    /// </summary>
    private static readonly ConcurrentDictionary<Assembly, MelonLogger.Instance?> Loggers = new();

    /// <summary>
    /// Journalise aussi les détails par événement (un message par appel). Le désactiver
    /// garde les états et les erreurs, mais réduit le bruit.
    /// </summary>
    public static bool Verbose { get; set; } = false;

    /// <summary>
    /// NoInlining keeps this method as a real stack frame, so GetCallingAssembly reports the mod
    /// that called Info and not a method this one was inlined into.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Info(string message) => For(Assembly.GetCallingAssembly()).Msg(message);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Warn(string message) => For(Assembly.GetCallingAssembly()).Warning(message);

    /// <summary>
    /// An exception adds only its type name and message after a dash. The stack trace is not
    /// written.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Error(string message, Exception? ex = null) =>
        For(Assembly.GetCallingAssembly()).Error(ex is null ? message : $"{message} — {ex.GetType().Name}: {ex.Message}");

    /// <summary>N'est écrit que si <c>SwarmKitLog.Verbose</c>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Debug(string message)
    {
        if (Verbose)
        {
            For(Assembly.GetCallingAssembly()).Msg(message);
        }
    }

    /// <summary>
    /// Résout le logger de l'assembly appelante ; à défaut, celui de SwarmKit.
    ///
    /// AUCUN mod n'est traité d'une façon particulière : la résolution passe par
    /// <c>MelonBase.RegisteredMelons</c>, c'est-à-dire par les mods eux-mêmes, que
    /// l'on croise avec l'assembly de leur DLL. Ne pas le faire revenait à inscrire
    /// un jeu en dur dans le SDK.
    /// </summary>
    private static MelonLogger.Instance For(Assembly assembly)
    {
        if (Loggers.TryGetValue(assembly, out var cached))
        {
            // Only loggers that were found are ever stored; Own covers a null value if one is
            // present.
            return cached ?? Own;
        }

        // Acquisition en premier, mise en cache en second : cumuler les deux tests en
        // une seule expression masque à la fois la correction et l'intention.
        MelonLogger.Instance? found;
        try
        {
            // Finds the melon whose loaded assembly is the caller, compared by reference. The
            // first match supplies its logger.
            found = MelonBase.RegisteredMelons.FirstOrDefault(m =>
                ReferenceEquals(m?.MelonAssembly?.Assembly, assembly))?.LoggerInstance;
        }
        catch
        {
            found = null; // pendant le démarrage de l'enregistrement
        }

        // A miss is not cached, so a mod that registers later is looked up again on its next call
        // and cached at that point.
        return found is not null ? Loggers[assembly] = found : Own;
    }
}
