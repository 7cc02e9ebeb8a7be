// Stand-in for the game's own helper library (namespaces Utility.Steamworks and Utility.Pooling):
// the game's Steam start-up helper, which knows whether this is the Steam demo, and its object
// pool, which hands out copies of a prefab and takes them back for reuse.
using Steamworks;
using UnityEngine;

namespace Utility.Steamworks
{
    /// <summary>The game's Steam start-up helper.</summary>
    public static class SteamworksInit
    {
        /// <summary>Whether this build of the game is the demo; the host sets it.</summary>
        public static bool IsDemo { get; set; }

        /// <summary>True when the game runs on Steam (the client is up) as the demo.</summary>
        public static bool IsSteamAndDemo => SteamClient.IsValid && IsDemo;
    }
}

namespace Utility.Pooling
{
    /// <summary>
    /// Copies of prefabs, reused: Allocate hands out a freed copy of the same prefab when there is
    /// one, else a new copy; Free switches a copy off and keeps it for the next Allocate. An object
    /// the pool did not hand out is destroyed when freed.
    /// </summary>
    public static class Pooling
    {
        // The prefab each handed-out copy was made from, and the freed copies of each prefab.
        private static readonly Dictionary<GameObject, GameObject> MadeFrom = new();
        private static readonly Dictionary<GameObject, Stack<GameObject>> Freed = new();

        /// <summary>A copy of the prefab under the parent, switched on.</summary>
        public static T Allocate<T>(T prefab, Transform parent) where T : Component
        {
            var source = prefab.gameObject;
            if (Freed.TryGetValue(source, out var free) && free.Count > 0)
            {
                var reused = free.Pop();
                reused.transform.SetParent(parent, false);
                reused.SetActive(true);
                return reused.GetComponent<T>();
            }
            var copy = UnityEngine.Object.Instantiate(prefab, parent);
            MadeFrom[copy.gameObject] = source;
            return copy;
        }

        /// <summary>Takes an object back: switched off and kept for reuse, or destroyed if not the pool's.</summary>
        public static void Free(GameObject obj)
        {
            if (!MadeFrom.TryGetValue(obj, out var source))
            {
                UnityEngine.Object.Destroy(obj);
                return;
            }
            obj.SetActive(false);
            obj.transform.SetParent(null, false);
            if (!Freed.TryGetValue(source, out var free))
                Freed[source] = free = new Stack<GameObject>();
            free.Push(obj);
        }
    }
}
