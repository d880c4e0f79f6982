/*
 * Extension helpers that walk and inspect the Unity transform hierarchy, find objects by name,
 * list scene roots and destroy objects without throwing. Children is the base enumerator used by
 * Travel, FindChildRecursive, Descendants and WriteHierarchy. Every helper accepts a null source
 * and returns empty, null or a placeholder instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Il2CppInterop.Runtime;

using UnityEngine;
using UnityEngine.SceneManagement;

namespace SwarmKit.Services;

public static class UnityExtensions
{
    // ══════ Hiérarchie ══════

    /// <summary>
    /// Énumère les enfants directs. Fournisseur des chaînes par nom (cf. <see cref="Travel(Transform, string[])"/>).
    /// </summary>
    public static IEnumerable<Transform> Children(this Transform? source)
    {
        if (source is null)
        {
            yield break;
        }

        // Enumeration is lazy: each child is read by index only when the caller asks for the next
        // one.
        for (int i = 0; i < source.childCount; i++)
        {
            yield return source.GetChild(i);
        }
    }

    /// <summary>
    /// Suit un chemin de noms à partir de l'enfant. Renvoie <c>null</c> au premier
    /// maillon manquant. Le lien s'exprime ainsi :
    /// <code><![CDATA[
    /// Transform? tete = player.transform.Travel("CollisionAnchor", "HeadAnchor_03");
    /// ]]></code>
    /// </summary>
    public static Transform? Travel(this Transform? source, params string[] path)
    {
        // Each step looks only at direct children, matches the name exactly and takes the first
        // match. With path A, B, the source's child A is found, then A's child B. If A is missing,
        // the next step sees null and returns null. An empty path returns the source itself.
        Transform? current = source;
        foreach (string step in path)
        {
            if (current is null)
            {
                return null;
            }

            current = current.Children().FirstOrDefault(c => c.name == step);
        }

        return current;
    }

    /// <summary>
    /// Variante pour un <see cref="GameObject"/> : équivalent de
    /// <c>gameObject.transform.Travel(path)</c>.
    /// </summary>
    public static Transform? Travel(this GameObject? source, params string[] path) =>
        source?.transform.Travel(path);

    /// <summary>
    /// Recherche descendante naïve (en profondeur d'abord). O(n).
    /// </summary>
    public static Transform? FindChildRecursive(this Transform? source, string name)
    {
        if (source is null)
        {
            return null;
        }

        // Depth-first: a child's whole subtree is searched before its next sibling, so a deep
        // match under an earlier child wins over a shallow match under a later one.
        foreach (var child in source.Children())
        {
            if (child.name == name)
            {
                return child;
            }

            var found = child.FindChildRecursive(name);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Énumère tous les descendants, récursivement, y compris l'enfant direct.
    /// </summary>
    public static IEnumerable<Transform> Descendants(this Transform? source)
    {
        if (source is null)
        {
            yield break;
        }

        foreach (var child in source.Children())
        {
            yield return child;
            // Pre-order: each child is yielded before its own descendants, and the source itself
            // is never yielded.
            foreach (var grandchild in child.Descendants())
            {
                yield return grandchild;
            }
        }
    }

    // ══════ GameObject ══════

    /// <summary>
    /// Recherche un <see cref="GameObject"/> par nom dans les scènes chargées.
    /// Retourne le composant demandé s'il est attaché, sinon <c>null</c>.
    /// </summary>
    public static T? FindComponentByName<T>(string gameObjectName) where T : Component
    {
        // GameObject.Find matches only active objects, by name or by slash-separated path.
        var go = GameObject.Find(gameObjectName);
        return go?.GetComponent<T>();
    }

    /// <summary>Chemin complet du GameObject dans la hiérarchie, racine → cible.</summary>
    public static string HierarchyPath(this Transform? source)
    {
        if (source is null)
        {
            return "(null)";
        }

        var stack = new List<string>();
        var current = source;
        // The counter stops the climb after 64 levels, so a deeper object's path shows only its 64
        // nearest names.
        int safety = 0;
        while (current is not null && safety++ < 64)
        {
            // Inserting at the front puts the root first; Hand under Arm under Player gives
            // Player/Arm/Hand.
            stack.Insert(0, current.name);
            current = current.parent;
        }

        return string.Join("/", stack);
    }

    /// <summary>
    /// Dump texte de la hiérarchie jusqu'à <paramref name="maxDepth"/> niveaux.
    /// Format : <c>nom [Component1, Component2]</c>.
    /// </summary>
    public static string DumpHierarchy(this Transform? source, int maxDepth = 4, bool includeComponents = true)
    {
        var sb = new StringBuilder();
        // Depth starts at 0 and nodes are written up to maxDepth inclusive, so the default of 4
        // prints five levels.
        WriteHierarchy(source, 0, maxDepth, sb, includeComponents);
        return sb.ToString();
    }

    /// <summary>
    /// GameObjects racine de la scène active ; vide si elle n'est pas chargée.
    /// </summary>
    public static IEnumerable<GameObject> SceneRoots()
    {
        var active = SceneManager.GetActiveScene();
        // An active scene that is not loaded gets an empty array, and it is not asked for its
        // roots.
        if (!active.isLoaded)
        {
            return Array.Empty<GameObject>();
        }

        return active.GetRootGameObjects().ToManaged();
    }

    private static void WriteHierarchy(Transform? node, int depth, int maxDepth, StringBuilder sb, bool includeComponents)
    {
        if (node is null || depth > maxDepth)
        {
            return;
        }

        // Each level adds two spaces of indent, so a node at depth 2 starts with four spaces.
        sb.Append(' ', depth * 2).Append(node.name);
        if (includeComponents)
        {
            // Transform is left out because every node has one. The names come from the Il2Cpp
            // type, so they show the game's class names.
            var comps = node.GetComponents<Component>()
                .Where(c => c is not null && c is not Transform)
                .Select(c => c.GetIl2CppType().Name);
            string compStr = string.Join(", ", comps);
            if (compStr.Length > 0)
            {
                sb.Append("  [").Append(compStr).Append(']');
            }
        }

        sb.AppendLine();

        foreach (var child in node.Children())
        {
            WriteHierarchy(child, depth + 1, maxDepth, sb, includeComponents);
        }
    }

    // ══════ Destroy sain ══════

    /// <summary>
    /// Détruit un objet Unity natif en interceptant les exceptions, qui ne sont
    /// journalisées qu'en mode verbeux.
    /// </summary>
    public static void SafeDestroy(this UnityEngine.Object? target)
    {
        if (target is null)
        {
            return;
        }

        try
        {
            // Unity delays Destroy until the end of the frame, so the object still exists right
            // after this call.
            UnityEngine.Object.Destroy(target);
        }
        catch (Exception ex)
        {
            // Un objet dont la destruction échoue n'a de toute façon rien
            // d'utilisable. Évite le bruit dans les logs.
            SwarmKitLog.Debug($"Cannot destroy: {ex.Message}");
        }
    }
}
