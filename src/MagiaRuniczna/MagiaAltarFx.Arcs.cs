/*
 * Draws short, flickering energy arcs between neighbouring posts of the altar, each arc running
 * from post i to post (i+1) mod n. BuildArcs creates one hidden LineRenderer slot per post.
 * HeavyArcs then expires old arcs, spawns new ones into free slots at a rate taken from
 * MagiaAltarRules, and rebuilds the geometry and colour of every lit arc. SilenceArcs and
 * ActiveArcs hide all slots. The parallel arrays share one index per slot and are allocated
 * together, so a null _arcL means the arcs were never built and every method returns early.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    // Łuki energii (LineRenderer) biegnące między słupami ołtarza.
    internal sealed partial class MagiaAltarFx
    {
        /// <summary>
        /// Points along one arc; _arcBuf is sized from it and refilled for each arc.
        /// </summary>
        private const int ArcPoints = 8;

        /// <summary>
        /// One entry per slot. _arcUntil and _arcStart hold the arc's end and start time in Tick's
        /// time units.
        /// </summary>
        private LineRenderer[] _arcL;
        private float[]        _arcUntil;
        private float[]        _arcStart;
        /// <summary>
        /// Visible fraction of the arc: 1 draws all the way to the next post, and a value below 1
        /// cuts the line short and fades its end.
        /// </summary>
        private float[]        _arcFrac;
        /// <summary>
        /// Phase seed for FlickerMul. BuildArcs starts it at i*7+3, and each new arc gets a random
        /// 0–999.
        /// </summary>
        private int[]          _arcSeed;
        private Color[]        _arcCol;
        private bool[]         _arcOn;
        private Material       _arcMat;
        private readonly Vector3[] _arcBuf = new Vector3[ArcPoints];

        /// <summary>
        /// Builds nothing when no additive shader is found or there are fewer than two posts, so an
        /// arc always joins two different posts.
        /// </summary>
        private void BuildArcs()
        {
            Shader sh = AdditiveShader();
            if (sh == null) return;
            int n = _posts != null ? _posts.Length : 0;
            if (n < 2) return;
            _arcMat = NewMaterial(sh, "OltarzLuk", GlowTexture(), 3050);
            NeutralTint(_arcMat);
            _arcL = new LineRenderer[n];
            _arcUntil = new float[n];
            _arcStart = new float[n];
            _arcFrac = new float[n];
            _arcSeed = new int[n];
            _arcCol = new Color[n];
            _arcOn = new bool[n];
            for (int i = 0; i < n; i++)
            {
                // Every slot's object sits at the root origin, and arc points are written in its
                // local space because useWorldSpace is off.
                var t = Child("Luk" + i, _root.transform, Vector3.zero);
                LineRenderer l = t.gameObject.AddComponent<LineRenderer>();
                l.useWorldSpace = false;
                l.positionCount = ArcPoints;
                l.numCapVertices = 0;
                l.textureMode = LineTextureMode.Stretch;
                l.alignment = LineAlignment.View;
                l.widthMultiplier = 0.02f;
                l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                l.receiveShadows = false;
                l.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                l.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                l.sharedMaterial = _arcMat;
                l.enabled = false;
                _arcL[i] = l;
                // Slots start disabled. HeavyArcs sets _arcOn and enables them.
                _arcSeed[i] = i * 7 + 3;
            }
        }

        /// <summary>
        /// Arc anchor: the post's localPosition raised 0.11 on Y. A null post yields the local
        /// origin.
        /// </summary>
        private Vector3 GlowPoint(int k)
        {
            Transform post = _posts[k];
            if (post == null) return Vector3.zero;
            return post.localPosition + new Vector3(0f, 0.11f, 0f);
        }

        /// <summary>
        /// Hides every lit arc without touching its timing data. In lite mode HeavyTick calls this
        /// instead of HeavyArcs, so no new arcs are spawned.
        /// </summary>
        private void SilenceArcs()
        {
            if (_arcL == null || _arcOn == null) return;
            for (int i = 0; i < _arcL.Length; i++)
                if (_arcOn[i])
                {
                    _arcOn[i] = false;
                    if (_arcL[i] != null) _arcL[i].enabled = false;
                }
        }

        /// <summary>
        /// dt here is the time since the previous heavy tick, capped at 0.25, so spawn counts
        /// follow elapsed time and not frame count.
        /// </summary>
        private void HeavyArcs(float time, float dt, MagiaAltarRules.Visual v, float flightT)
        {
            if (_arcL == null) return;
            int n = _arcL.Length;
            for (int i = 0; i < n; i++)
                if (_arcOn[i] && time >= _arcUntil[i])
                {
                    _arcOn[i] = false;
                    if (_arcL[i] != null) _arcL[i].enabled = false;
                }
            // Expected spawns this step. For example, a rate of 15 per second over dt 0.1 gives
            // 1.5: one arc, plus a second with 50% probability from the fractional part.
            float expect = MagiaAltarRules.ArcRate(v) * dt;
            int spawn = (int)expect;
            if (UnityEngine.Random.value < expect - spawn) spawn++;
            // While flying at low danger, a step that already spawns gets one extra arc with 22%
            // probability.
            if (v.Flying && spawn > 0 && v.Danger < 0.3f && UnityEngine.Random.value < 0.22f)
                spawn++;
            for (int s = 0; s < spawn; s++)
            {
                // The search for a free slot starts at a random index and wraps, so arcs do not
                // always fill the lowest slots first. When every slot is lit, the remaining spawns
                // are dropped.
                int start = UnityEngine.Random.Range(0, n);
                int free = -1;
                for (int k = 0; k < n; k++)
                {
                    int idx = (start + k) % n;
                    if (!_arcOn[idx]) { free = idx; break; }
                }
                if (free < 0) break;
                _arcOn[free] = true;
                _arcStart[free] = time;
                // Lifetime is 0.08–0.20, stretched 1.25x while flying.
                _arcUntil[free] = time + UnityEngine.Random.Range(0.08f, 0.20f) * (v.Flying ? 1.25f : 1f);
                float cold = UnityEngine.Random.value;
                Color vio = Color.Lerp(new Color(1f, 0.32f, 0.95f), new Color(0.30f, 0.92f, 1f), cold);
                // The random magenta-to-cyan hue is pulled toward red by up to 80% at danger 1.
                vio = Color.Lerp(vio, new Color(0.85f, 0.10f, 0.20f), 0.8f * v.Danger);
                _arcCol[free] = vio;
                // A broken arc is chosen with probability Danger*0.75 and then covers 30–70% of
                // the span.
                _arcFrac[free] = UnityEngine.Random.value
                               < v.Danger * 0.75f ? UnityEngine.Random.Range(0.3f, 0.7f) : 1f;
                _arcSeed[free] = UnityEngine.Random.Range(0, 1000);
                if (_arcL[free] != null) _arcL[free].enabled = true;
            }
            // Jitter amplitude for the inner points; it is larger while flying.
            float amp = v.Flying ? 0.045f : 0.03f;
            for (int i = 0; i < n; i++)
            {
                if (!_arcOn[i]) continue;
                LineRenderer l = _arcL[i];
                if (l == null) continue;
                // The whole bowed path is always computed for all points, and a partial arc simply
                // shows its first pts of them.
                Vector3 a = GlowPoint(i);
                Vector3 b = GlowPoint((i + 1) % n);
                // Point count for a partial arc, at least 2. For example, frac 0.5 gives
                // round(8*0.5) = 4 points, so the line stops about halfway.
                int pts = _arcFrac[i] >= 1f ? ArcPoints
                        : UnityEngine.Mathf.Max(2, UnityEngine.Mathf.RoundToInt(ArcPoints * _arcFrac[i]));
                for (int k = 0; k < ArcPoints; k++)
                {
                    // u runs 0..1 along the arc. sin(u·π) is 0 at both ends and 1 in the middle,
                    // which lifts the middle by 0.035 and scales the jitter.
                    float u = k / (float)(ArcPoints - 1);
                    float bow = UnityEngine.Mathf.Sin(u * Mathf.PI);
                    Vector3 p = Vector3.Lerp(a, b, u) + new Vector3(0f, 0.035f * bow, 0f);
                    // Endpoints stay unjittered so the arc stays pinned to the posts.
                    if (k > 0 && k < ArcPoints - 1)
                        p += UnityEngine.Random.insideUnitSphere * (amp * bow);
                    _arcBuf[k] = p;
                }
                // positionCount is written only when it changes, before the points are set, so
                // SetPosition never targets an index beyond the count.
                if (l.positionCount != pts) l.positionCount = pts;
                for (int k = 0; k < pts; k++) l.SetPosition(k, _arcBuf[k]);
                // Life fraction 0..1. The denominator is floored at 0.01 to avoid dividing by
                // zero.
                float life = UnityEngine.Mathf.Clamp01((time - _arcStart[i])
                               / UnityEngine.Mathf.Max(0.01f, _arcUntil[i] - _arcStart[i]));
                // Quadratic fade-out: at half life the fade is 1-0.25 = 0.75, and at the end it is
                // 0.
                float fade = 1f - life * life;
                float flick = MagiaAltarRules.FlickerMul(time, v.Danger, _arcSeed[i]);
                float a2 = (v.Flying ? 1f : 0.6f) * fade * flick
                         * UnityEngine.Mathf.Lerp(0.35f, 1f, UnityEngine.Mathf.Clamp01(v.Level));
                Color c = _arcCol[i];
                c.a = UnityEngine.Mathf.Clamp01(a2);
                l.startColor = c;
                // A partial arc fades to zero alpha at its free end; a full arc keeps one colour.
                l.endColor = _arcFrac[i] >= 1f ? c : new Color(c.r, c.g, c.b, 0f);
                // Width shrinks from 1.3x to 0.7x of the base as the arc fades.
                l.widthMultiplier = (v.Flying ? 0.024f : 0.016f) * (0.7f + 0.6f * fade);
            }
        }

        /// <summary>
        /// Acts only when switching off, clearing every slot. Switching on spawns nothing here; the
        /// next HeavyArcs does that.
        /// </summary>
        private void ActiveArcs(bool on)
        {
            if (on || _arcL == null) return;
            for (int i = 0; i < _arcL.Length; i++)
            {
                _arcOn[i] = false;
                if (_arcL[i] != null) _arcL[i].enabled = false;
            }
        }
    }
}
