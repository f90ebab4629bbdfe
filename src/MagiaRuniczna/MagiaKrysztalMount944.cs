/*
 * Tilts a crystal's visual child so it stands along the surface it was placed on, and keeps that
 * choice in the object's network data. While the player moves the placement ghost, a Harmony
 * postfix on Player.UpdatePlacementGhost casts a camera ray, tilts the ghost and caches the hit
 * normal, position and time in static fields shared by all instances. When the real piece starts,
 * it first reads a stored mount from its ZDO; failing that it reuses the cached ghost normal if it
 * is recent and close, or falls back to its own up axis, then stores the result if it owns the
 * ZDO.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    public sealed class MagiaKrysztalMount944 : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys for the mount value and the three components of the normal; changing them loses
        /// what older placed pieces stored.
        /// </summary>
        private const string ZMount = "mr_krys944_mnt";
        private const string ZNx = "mr_krys944_nx";
        private const string ZNy = "mr_krys944_ny";
        private const string ZNz = "mr_krys944_nz";

        private ZNetView _nv;
        private Transform _vis;
        /// <summary>
        /// -1 means no mount decided yet; the normal starts pointing straight up.
        /// </summary>
        private int _mount = -1;
        private Vector3 _normal = Vector3.up;

        internal const string BodyName = "MR955_Bryla";

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            Transform v = transform.Find("KrysztalVis");
            // Without a KrysztalVis child the whole object is rotated instead.
            _vis = v != null ? v : transform;
            // Na placement ghoście wyłącz kolizję bryły, żeby promień nie trafiał w nią samą.
            if (_nv == null || _nv.GetZDO() == null)
            {
                // A ghost has no ZDO, so this branch runs only for the preview; placed pieces keep
                // their collider.
                Transform body0 = MagiaWyglad954.FindDeep(_vis, BodyName);
                Collider c0 = body0 != null ? body0.GetComponent<Collider>() : null;
                if (c0 != null) c0.enabled = false;
            }
        }

        private void Start()
        {
            ApplyStoredOrDetect();
        }

        private void ApplyStoredOrDetect()
        {
            try
            {
                Vector3 n;
                if (_nv != null && _nv.IsValid())
                {
                    ZDO z = _nv.GetZDO();
                    // -1 is the "never stored" marker; any stored value of 0 or more is trusted
                    // and the normal is read back.
                    if (z != null && z.GetInt(ZMount, -1) >= 0)
                    {
                        _mount = z.GetInt(ZMount, 0);
                        // The y default of 1 makes a missing component set fall back toward up.
                        _normal = new Vector3(z.GetFloat(ZNx, 0f), z.GetFloat(ZNy, 1f), z.GetFloat(ZNz, 0f));
                        // A normal shorter than 0.01 cannot be normalized reliably, so up is used
                        // instead.
                        if (_normal.sqrMagnitude < 0.0001f)
                            _normal = Vector3.up;
                        else
                            _normal.Normalize();
                        ApplyRot();
                        return;
                    }
                }

                if (GhostNormal(out n))
                {
                    _normal = n;
                    _mount = MagiaKrysztaly944Rules.FromNormal(n.y);
                    // Store writes only for the ZDO owner, but ApplyRot runs on every client so
                    // each one shows the tilt.
                    Store();
                    ApplyRot();
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaKrysztalMount944.Apply", e);
            }
        }

        private void ApplyRot()
        {
            if (_vis == null) return;
            // The piece's own yaw is passed along so the tilt follows the rotation the player
            // chose.
            _vis.rotation = MagiaWyglad955.CrystalRot(_normal, transform.eulerAngles.y);
        }

        private void Store()
        {
            // Only the owner writes, so clients do not race each other on the same keys.
            if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;
            ZDO z = _nv.GetZDO();
            if (z == null) return;
            z.Set(ZMount, _mount);
            z.Set(ZNx, _normal.x);
            z.Set(ZNy, _normal.y);
            z.Set(ZNz, _normal.z);
        }

        private bool GhostNormal(out Vector3 n)
        {
            n = Vector3.up;
            try
            {
                // Pomiar z placement ghosta jest zapamiętany: bierzemy go, dopóki jest świeży
                // i dotyczy tego samego miejsca.
                if (Player.m_localPlayer == null) return false;
                // Reuse needs a measurement under 3 seconds old, taken within 0.5 m (0.25 squared)
                // and with a normal longer than about 0.71.
                if (s_ghostAt > 0f && Time.time - s_ghostAt < 3f
                    && (s_ghostPos - transform.position).sqrMagnitude < 0.25f
                    && s_ghostN.sqrMagnitude > 0.5f)
                {
                    n = s_ghostN.normalized;
                    return true;
                }
                // Otherwise the piece's up axis is used, so this returns false only with no local
                // player or on an exception.
                n = transform.up;
                if (n.sqrMagnitude < 0.0001f) n = Vector3.up; else n.Normalize();
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaDekoracje944.catch", e); return false; }
        }

        internal void GhostApply()
        {
            try
            {
                Vector3 n;
                if (TryRayNormal(out n))
                {
                    _normal = n;
                    _mount = MagiaKrysztaly944Rules.FromNormal(n.y);
                    ApplyRot();
                    // These static writes feed GhostNormal in whichever piece starts next at this
                    // spot.
                    s_ghostN = n;
                    s_ghostPos = transform.position;
                    s_ghostAt = Time.time;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaKrysztalMount944.GhostApply", e); }
        }

        private static bool TryRayNormal(out Vector3 n)
        {
            n = Vector3.up;
            if (Player.m_localPlayer == null) return false;
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return false;
            // If nothing on these layers is hit within 12 m, the second cast retries on Unity's
            // default raycast layers.
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "piece_nonsolid", "vehicle");
            RaycastHit hit;
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out hit, 12f, mask)
                && !Physics.Raycast(cam.transform.position, cam.transform.forward, out hit, 12f))
                return false;
            n = hit.normal;
            if (n.sqrMagnitude < 0.0001f) return false;
            n.Normalize();
            return true;
        }

        internal static void ApplyGhostPatch(Harmony h)
        {
            // If the method cannot be found the patch is skipped silently and ghosts stay
            // untilted.
            MethodInfo m = AccessTools.Method(typeof(Player), "UpdatePlacementGhost");
            if (m == null) return;
            h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaKrysztalMount944), nameof(GhostPostfix)));
        }

        /// <summary>
        /// Reads the player's private placement ghost object without reflection on every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> s_ghost
            = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        private static Vector3 s_ghostPos;
        private static Vector3 s_ghostN = Vector3.up;
        private static float s_ghostAt = -1f;

        /// <summary>
        /// Runs after each ghost update and acts only when the ghost carries this component.
        /// </summary>
        private static void GhostPostfix(Player __instance)
        {
            try
            {
                GameObject go = s_ghost(__instance);
                if (go == null) return;
                MagiaKrysztalMount944 c = go.GetComponent<MagiaKrysztalMount944>();
                if (c != null) c.GhostApply();
            }
            catch (Exception e) { MagiaLog.Site("MagiaKrysztalMount944.GhostPostfix", e); }
        }
    }
}
