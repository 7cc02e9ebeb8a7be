using UnityEngine;
using Object = UnityEngine.Object;

namespace MelsaNex.ModCore.Tools;

/// <summary>
/// Copies of prefabs the game or a mod ships, made under one persistent,
/// inactive parent and renamed on the way.
/// </summary>
public static class Prefabs
{
    /// <summary>A copy of the component's prefab, named after it unless a name is given.</summary>
    public static T Copy<T>(T prefab, string name = null) where T : Component
    {
        if (prefab == null) return null;
        // Under the inactive parent the copy is inactive in the hierarchy, so its components don't
        // Awake until it is moved out.
        var copy = Object.Instantiate(prefab, Staging());
        copy.gameObject.name = name ?? prefab.gameObject.name;
        return copy;
    }

    public static GameObject Copy(GameObject prefab, string name = null)
    {
        if (prefab == null) return null;
        var copy = Object.Instantiate(prefab, Staging());
        copy.name = name ?? prefab.name;
        return copy;
    }

    /// <summary>
    /// The parent for prefab copies: hidden, inactive so copies stay inert
    /// until moved out, and kept across scene loads.
    /// </summary>
    internal static Transform Staging()
    {
        // Unity's null check also catches a destroyed holder, which is then made again.
        if (_staging != null) return _staging;
        var go = new GameObject("MelsaNex ModCore Prefabs");
        go.SetActive(false);
        // Hidden from the hierarchy, left out of scene saves, and spared by unused-asset unloads.
        go.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
        Object.DontDestroyOnLoad(go);
        _staging = go.transform;
        return _staging;
    }
    private static Transform _staging;
}
