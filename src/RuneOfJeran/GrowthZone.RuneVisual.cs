/*
 * Draws three tilted rings of light that repeatedly expand and fade around a given point. Each
 * Tick call either hides the rings or lazily builds their renderers and materials through Ensure,
 * then recomputes every ring's points, width and colour for the current time. The rings are
 * phase-shifted so one is always mid-pulse. The materials belong to this component and are
 * destroyed with it. A failed shader lookup is remembered, so creation is not retried.
 */
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfJeran
{
    /// <summary>
    /// Pulsujące pierścienie świetlne wokół runy Jera.
    /// </summary>
    internal sealed class JeranMotes : MonoBehaviour
    {
        /// <summary>
        /// Number of rings; each gets its own LineRenderer, child object and material.
        /// </summary>
        private const int Shells = 3;
        /// <summary>
        /// Points per ring; with loop enabled the last point joins the first, giving an 18-sided
        /// circle.
        /// </summary>
        private const int Pts = 18;
        /// <summary>
        /// How far a ring grows over one cycle, added to its starting radius of 0.05.
        /// </summary>
        private const float Reach = 0.5f;
        /// <summary>
        /// Seconds for one full expand-and-fade cycle of a ring.
        /// </summary>
        private const float Period = 0.62f;

        /// <summary>
        /// Filled together by Ensure, so a non-null first entry means every ring exists.
        /// </summary>
        private readonly LineRenderer[] _lr = new LineRenderer[Shells];
        private readonly Material[] _mat = new Material[Shells];
        /// <summary>
        /// Reused buffer for one ring's points, refilled for each ring every frame to avoid
        /// allocations.
        /// </summary>
        private readonly Vector3[] _pts = new Vector3[Pts];
        /// <summary>
        /// Set when no transparent shader was found, so Ensure stops retrying every frame.
        /// </summary>
        private bool _failed;

        /// <summary>
        /// <paramref name="presence"/>: obecność kręgu, skaluje przezroczystość pierścieni.
        /// </summary>
        internal void Tick(Vector3 origin, bool on, float presence = 1f)
        {
            // Turning off only deactivates rings that already exist; it never builds them.
            if (!on)
            {
                for (int s = 0; s < Shells; s++)
                    if (_lr[s] != null && _lr[s].gameObject.activeSelf)
                        _lr[s].gameObject.SetActive(false);
                return;
            }
            // Returns without drawing while the shader is unavailable.
            if (!Ensure()) return;
            for (int s = 0; s < Shells; s++)
            {
                LineRenderer lrick = _lr[s];
                if (!lrick.gameObject.activeSelf) lrick.gameObject.SetActive(true);
                // Each ring's phase is offset by a third of a cycle; at time 0 ring 1 starts at st
                // = 1/3 and ring 2 at st = 2/3.
                float st = Mathf.Repeat(Time.time / Period + s / (float)Shells, 1f);
                // The radius grows from 0.05 at st = 0 to 0.55 at st = 1.
                float rot = 0.05f + Reach * st;
                // Alpha follows a sine arch, zero at both ends of the cycle and highest at st =
                // 0.5, where it is 0.16 scaled by the circle's presence.
                float a = Mathf.Sin(st * Mathf.PI) * 0.16f * CirclePresence.Mul(0.5f, presence);
                // Each ring gets a fixed tilt: ring 0 lies flat and the other two are turned on
                // different axes, so the rings cross.
                Quaternion tilt = s == 1 ? Quaternion.Euler(74f, 18f, 0f)
                                : s == 0 ? Quaternion.identity
                                :          Quaternion.Euler(66f, 112f, 16f);
                for (int i = 0; i < Pts; i++)
                {
                    // Angles are 20 degrees apart; the circle is built in the XZ plane, then
                    // tilted and moved to the origin.
                    float ph = i * Mathf.PI * 2f / Pts;
                    _pts[i] = origin + tilt * new Vector3(Mathf.Cos(ph) * rot, 0f, Mathf.Sin(ph) * rot);
                }
                lrick.SetPositions(_pts);
                // The line thins as the ring grows, from 0.0121 at st = 0 to about 0.0083 at st =
                // 1.
                lrick.startWidth = lrick.endWidth = 0.011f * (1.1f - 0.35f * st);
                FxUtil.SetMatColor(_mat[s], new Color(0.52f, 0.86f, 0.36f, a));
            }
        }

        private void OnDestroy()
        {
            for (int s = 0; s < Shells; s++)
                if (_mat[s] != null) Destroy(_mat[s]);
        }

        private bool Ensure()
        {
            // A built first renderer means setup is finished.
            if (_lr[0] != null) return true;
            if (_failed) return false;
            string which;
            Shader sh = FxUtil.FindTransparentShader(out which);
            if (sh == null)
            {
                _failed = true;
                return false;
            }
            for (int i = 0; i < Shells; i++)
            {
                GameObject o = new GameObject("JeranMote" + i);
                o.transform.SetParent(transform, false);
                LineRenderer lr = o.AddComponent<LineRenderer>();
                // One material per ring, so each ring's alpha can be set on its own.
                _mat[i] = new Material(sh)
                {
                    name = "JeranMote",
                    renderQueue = 3006,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                // Shaders that sample a main texture get plain white, so the colour comes from the
                // material colour alone.
                if (_mat[i].HasProperty("_MainTex")) _mat[i].mainTexture = Texture2D.whiteTexture;
                lr.sharedMaterial = _mat[i];
                // World space is used because Tick computes positions in world coordinates from
                // the origin it is given.
                lr.useWorldSpace = true;
                lr.loop = true;
                lr.positionCount = Pts;
                lr.numCornerVertices = 2;
                lr.alignment = LineAlignment.View;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                _lr[i] = lr;
            }
            return true;
        }
    }
}
