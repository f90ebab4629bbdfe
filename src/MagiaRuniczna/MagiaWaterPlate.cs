/*
 * Manages one invisible, kinematic box collider that can be moved, hidden, set to ignore another
 * object's colliders, or destroyed. It is put on the terrain layer when that layer exists. The
 * static helpers read the liquid level or ground height at a point, falling back to the zone water
 * level or -10000 when no reading is available. Place creates the object lazily, so Collider stays
 * null until the first Place.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    internal sealed class MagiaWaterPlate
    {
        private readonly string _name;
        private GameObject _go;
        private Rigidbody _body;
        private BoxCollider _col;

        internal MagiaWaterPlate(string name) { _name = name; }

        internal BoxCollider Collider { get { return _col; } }
        internal bool Active { get { return _go != null && _go.activeSelf; } }

        internal static float WaterAt(Vector3 p)
        {
            // -10000 means no reading. Any level below -1000 falls back to the zone's water level.
            float water = -10000f;
            try { water = Floating.GetLiquidLevel(new Vector3(p.x, p.y - 1f, p.z), 1f, LiquidType.All); }
            catch (Exception e) { MagiaLog.Site("MagiaWaterPlate.WaterAt", e); }
            if (water < -1000f && ZoneSystem.instance != null) water = ZoneSystem.instance.m_waterLevel;
            return water;
        }

        internal static float StillWaterAt(Vector3 p)
        {
            float water = -10000f;
            // Same as WaterAt except the second argument to GetLiquidLevel is 0 instead of 1.
            try { water = Floating.GetLiquidLevel(new Vector3(p.x, p.y - 1f, p.z), 0f, LiquidType.All); }
            catch (Exception e) { MagiaLog.Site("MagiaWaterPlate.StillWaterAt", e); }
            if (water < -1000f && ZoneSystem.instance != null) water = ZoneSystem.instance.m_waterLevel;
            return water;
        }

        internal static float GroundAt(Vector3 p)
        {
            // Returns -10000 when there is no zone system.
            return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : -10000f;
        }

        internal void Place(Vector3 target, float size)
        {
            if (_go == null) Make(target, size);
            if (!_go.activeSelf) _go.SetActive(true);
            // A kinematic body is moved with MovePosition; without a body, the transform is set
            // directly.
            if (_body != null) _body.MovePosition(target);
            else _go.transform.position = target;
        }

        internal void Hide()
        {
            if (_go != null && _go.activeSelf) _go.SetActive(false);
        }

        internal void Ignore(Component who)
        {
            if (who == null || _col == null) return;
            // Includes inactive children, and each collider pair ignores the plate until changed
            // elsewhere.
            foreach (var col in who.GetComponentsInChildren<Collider>(true))
                if (col != null) Physics.IgnoreCollision(_col, col, true);
        }

        internal void Destroy()
        {
            if (_go != null) UnityEngine.Object.Destroy(_go);
            // The fields are cleared so a later Place builds a new object.
            _go = null;
            _body = null;
            _col = null;
        }

        private void Make(Vector3 at, float size)
        {
            _go = new GameObject(_name);
            // warstwa terrain, jeśli istnieje
            int terrainLayer = LayerMask.NameToLayer("terrain");
            if (terrainLayer >= 0) _go.layer = terrainLayer;
            _col = _go.AddComponent<BoxCollider>();
            // A square of the given size, 0.2 units thick.
            _col.size = new Vector3(size, 0.2f, size);
            _body = _go.AddComponent<Rigidbody>();
            // Kinematic and without gravity, so the plate stays wherever Place puts it.
            _body.isKinematic = true;
            _body.useGravity = false;
            _go.transform.position = at;
        }
    }
}
