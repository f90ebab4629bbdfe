/*
 * Keeps a thin, invisible box collider on the terrain layer that can be placed at a point, hidden
 * or made to ignore another object's colliders, and WaterAt and GroundAt give heights for choosing
 * that point. The GameObject is created on the first Place and kept until Destroy clears every
 * reference, after which the next Place builds a new one.
 */
namespace MagiaRuniczna;

using System;
using UnityEngine;

internal sealed class MagiaWaterPlate
{
    private readonly string _name;
    private GameObject _go;
    private Rigidbody _body;
    private BoxCollider _col;

    internal MagiaWaterPlate(string name) { _name = name; }

    internal BoxCollider Collider { get { return _col; } }

    internal bool Active
    {
        get { return _go != null && _go.activeSelf; }
    }

    internal static float WaterAt(Vector3 p)
    {
        // Samples liquid from one metre below the point. If the call throws or reports below
        // -1000, the global water level is used, and -10000 is returned when no ZoneSystem exists.
        float w = -10000f;
        try { w = Floating.GetLiquidLevel(new Vector3(p.x, p.y - 1f, p.z), 1f, LiquidType.All); }
        catch (Exception e) { MagiaLog.Site("MagiaWaterPlate.WaterAt", e); }
        if (w < -1000f && ZoneSystem.instance != null) w = ZoneSystem.instance.m_waterLevel;
        return w;
    }

    internal static float GroundAt(Vector3 p)
    {
        // -10000 is returned when there is no ZoneSystem.
        return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : -10000f;
    }

    internal void Place(Vector3 target, float size)
    {
        // size only takes effect when the object is created; later calls never resize it.
        if (_go == null) Make(target, size);
        if (!_go.activeSelf) _go.SetActive(true);
        // The kinematic body is moved with MovePosition so physics sees the motion; the transform
        // is set directly only when there is no body.
        if (_body != null) { _body.MovePosition(target); return; }
        _go.transform.position = target;
    }

    internal void Hide()
    {
        if (_go != null && _go.activeSelf) _go.SetActive(false);
    }

    internal void Ignore(Component who)
    {
        // Before the first Place there is no collider, so nothing is ignored; inactive children
        // are included.
        if (who == null || _col == null) return;
        foreach (Collider c in who.GetComponentsInChildren<Collider>(true))
            if (c != null) Physics.IgnoreCollision(_col, c, true);
    }

    internal void Destroy()
    {
        if (_go != null) UnityEngine.Object.Destroy(_go);
        _go = null;
        _body = null;
        _col = null;
    }

    private void Make(Vector3 at, float size)
    {
        _go = new GameObject(_name);
        int ly = LayerMask.NameToLayer("terrain");
        if (ly >= 0) _go.layer = ly;
        _col = _go.AddComponent<BoxCollider>();
        // Square plate of side size and 0.2 m thick.
        _col.size = new Vector3(size, 0.2f, size);
        _body = _go.AddComponent<Rigidbody>();
        _body.isKinematic = true;
        _body.useGravity = false;
        _go.transform.position = at;
    }
}
