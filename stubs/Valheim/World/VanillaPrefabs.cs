// The game's stand-in: the vanilla prefabs the mod clones or looks up by name, as plain objects with
// the components their callers expect.
using System.Collections.Generic;
using UnityEngine;

internal static class VanillaPrefabs
{
    internal static void Build(Transform holder, out List<GameObject> netPrefabs, out List<GameObject> otherPrefabs, out List<GameObject> items)
    {
        netPrefabs = new List<GameObject>(); otherPrefabs = new List<GameObject>(); items = new List<GameObject>();
    }
}
