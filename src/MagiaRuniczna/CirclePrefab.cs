using UnityEngine;

namespace MagiaRuniczna
{
    // 0.40.125+: the circles are EMPTY parents - no Valheim mesh, no collider,
    // no shader. Every circle draws itself at runtime through its own effects.
    internal static class CirclePrefab
    {
        // 0.40.179: every circle parent is ours to cull - see MagiaShipPin.
        // 0.40.183: those parents also rise while one is near - see MagiaSurfaceCircle.
        internal static GameObject Empty(string name, bool persistent = true,
                                         bool shipPin = true, bool surface = true)
        {
            // The null check turns a failed creation into an exception carrying the prefab name
            // rather than a later null reference.
            GameObject go = Jotunn.Managers.PrefabManager.Instance.CreateEmptyPrefab(name, true);
            if (go == null)
                throw new System.Exception("CreateEmptyPrefab zwrócił null: " + name);

            // 0.40.219+: an older scaffold may still carry a collider or a mesh.
            // Remove every non-ZNet component explicitly, so "empty at birth"
            // does not depend on how the prefab was cloned.
            foreach (Collider c in go.GetComponents<Collider>())
                Object.DestroyImmediate(c);
            MeshRenderer otherRenderer = go.GetComponent<MeshRenderer>();
            if (otherRenderer)
                Object.DestroyImmediate(otherRenderer);
            MeshFilter otherMesh = go.GetComponent<MeshFilter>();
            if (otherMesh)
                Object.DestroyImmediate(otherMesh);
            // Assumes CreateEmptyPrefab gave the object a ZNetView; the setup below would throw
            // otherwise.
            ZNetView nv = go.GetComponent<ZNetView>();
            nv.m_persistent = persistent;
            // Not distant: the circle syncs only within normal range.
            nv.m_distant = false;
            nv.m_type = ZDO.ObjectType.Default;
            // Scale is not synced.
            nv.m_syncInitialScale = false;
            if (shipPin)
                MagiaShipPin.Attach(go);
            if (surface)
                go.AddComponent<MagiaSurfaceCircle>();
            return go;
        }

        // Every light is tracked for the graphics toggle (MagiaGraphics.Track).

        // Soft echo for circles: reads as a lit rune, not a floating lantern.
        // Cheap shadowless point light.
        internal static Light Glow(GameObject go, Color color, float intensity,
                                   float range, float? bounce = 0f)
        {
            GameObject g = new GameObject("SoftGlow");
            g.transform.SetParent(go.transform, false);
            g.transform.localPosition = Vector3.zero;
            Light l = g.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.intensity = intensity;
            l.range = range;
            l.shadows = LightShadows.None;
            // A null bounce leaves Unity's default bounce; the default of 0 switches indirect
            // light off.
            if (bounce.HasValue)
                l.bounceIntensity = bounce.Value;
            // Returned through Track so the graphics toggle controls every circle light.
            return MagiaGraphics.Track(l);
        }
    }
}
