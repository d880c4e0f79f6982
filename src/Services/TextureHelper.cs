/*
 * Keeps one Unity texture for each embedded PNG resource and for each solid colour, all in a
 * single string-keyed dictionary. A texture is created on the first request, and the same object
 * is returned afterwards. Textures are flagged HideAndDontSave so they stay hidden and are kept
 * out of saving and unused-asset unloading. They live until Clear destroys them all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using Il2CppInterop.Runtime;

using UnityEngine;

namespace SwarmKit.Services;

/// <summary>
/// Cache des textures chargées depuis les ressources embarquées ou créées en
/// couleur unie.
/// </summary>
public static class TextureHelper
{
    private static readonly Dictionary<string, Texture2D> Cache = new(StringComparer.Ordinal);

    // ══════ Ressources embarquées ══════

    /// <summary>
    /// Charge un PNG embarqué en ressource. Une seule copie en mémoire est gardée
    /// pour chaque couple (assembly, chemin). Renvoie <c>null</c> si la ressource
    /// est absente ou illisible.
    /// </summary>
    /// <param name="assembly">Assembly portant la ressource.</param>
    /// <param name="path">Segments de chemin avec un segment par paramètre.</param>
    public static Texture2D? LoadPng(this Assembly assembly, params string[] path)
    {
        // The segments are joined with dots to form the manifest name. For example, LoadPng(asm,
        // "MyMod", "Icons", "gear.png") looks up MyMod.Icons.gear.png and caches it under the
        // assembly's simple name, then '|', then that name.
        string resource = string.Join(".", path);
        string cacheKey = assembly.GetName().Name + "|" + resource;

        if (Cache.TryGetValue(cacheKey, out var cached) && cached is not null)
        {
            return cached;
        }

        // Failures are never cached, so a missing or undecodable resource is looked up again, with
        // a new warning, on every call.
        using var stream = assembly.GetManifestResourceStream(resource);
        if (stream is null)
        {
            SwarmKitLog.Warn($"Resource '{resource}' not found in {assembly.GetName().Name}. " +
                             $"Ressources disponibles : {string.Join(", ", assembly.GetManifestResourceNames())}");
            return null;
        }

        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);

        // byte[] se convertit implicitement en Il2CppStructArray<byte>.
        var bytes = buffer.ToArray();
        // The 2×2 size is only a placeholder; LoadImage resizes the texture to the PNG's real
        // dimensions.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
        if (!ImageConversion.LoadImage(texture, bytes))
        {
            SwarmKitLog.Warn("Cannot decode PNG '" + resource + "'.");
            texture.SafeDestroy();
            return null;
        }

        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.name = resource;

        Cache[cacheKey] = texture;
        return texture;
    }

    // ══════ Couleur unie ══════

    /// <summary>
    /// Renvoie une texture de 1×1 pixel de couleur unie — utile comme surface de
    /// fond pour les GUI.Box.
    /// </summary>
    public static Texture2D Solid(Color color)
    {
        // Each component is rounded to three decimals, so colours that differ by less than that
        // share one texture; a red of 0.5 and one of 0.5004 both format as 0.500.
        string key = $"solid|{color.r:F3},{color.g:F3},{color.b:F3},{color.a:F3}";
        if (Cache.TryGetValue(key, out var cached) && cached is not null)
        {
            return cached;
        }

        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, mipChain: false) { hideFlags = HideFlags.HideAndDontSave, name = key };
        texture.SetPixel(0, 0, color);
        // Apply uploads the pixel set above to the GPU. Without it, the texture would not show the
        // colour when drawn.
        texture.Apply();
        Cache[key] = texture;
        return texture;
    }

    /// <summary>
    /// Detruit toutes les textures du cache et le vide. À appeler au <c>OnDestroy</c>
    /// des composants qui les utilisent.
    /// </summary>
    public static void Clear()
    {
        // Every cached texture, PNG or solid, is destroyed, including any that other callers still
        // hold. Later requests create new textures.
        foreach (var tex in Cache.Values)
        {
            // SafeDestroy catches exceptions and reports them only in verbose mode.
            tex.SafeDestroy();
        }

        Cache.Clear();
    }
}
