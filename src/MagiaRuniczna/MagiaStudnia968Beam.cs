/*
 * Draws a light column over the well with two view-aligned line renderers: a thin core and a
 * wider, fainter glow that share the same endpoints. Ensure creates the component or refreshes an
 * existing one. Update then runs Tick every frame, which turns world time into an age and asks
 * MagiaStudnia968Rules for the alpha and top height. The object destroys itself once the fade
 * reaches zero or after a 10 s frame-time limit, and every beam shares the cached additive
 * material and soft texture.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    // 0.40.968: słup światła nad Studnią Odyna po zgodzie – osobny obiekt (poza LOD studni),
    // cienki rdzeń i poświata z szybu spod ziemi, rośnie do 60 m, pełny 8,5 s, gaśnie 1,5 s.
    public class MagiaStudnia968Beam : MonoBehaviour
    {
        private LineRenderer _core, _glow;
        private Vector3 _well;
        /// <summary>
        /// _until is the world-time end of the brightening and _flareSec its length; with the
        /// current world time they give the age through BeamAge.
        /// </summary>
        private long _until;
        private double _flareSec;
        /// <summary>
        /// _born is Time.time when the beam was built or a new flare arrived; it drives the hard
        /// limit and the fallback age.
        /// </summary>
        private float _born;
        private static Texture2D s_soft;
        private static Material s_mat;

        /// <summary>
        /// The existing beam is reused while it lives; a new flare (another until) starts its
        /// own clock. Returns the live component.
        /// </summary>
        internal static MagiaStudnia968Beam Ensure(MagiaStudnia968Beam cur, Vector3 wellPos, long until, double flareSec)
        {
            // A beam whose GameObject was destroyed compares equal to null in Unity, so a fresh
            // one is built. An existing beam keeps its clock for the same until, and a different
            // until restarts it.
            if (cur == null)
            {
                var go = new GameObject("MR968_SlupStudni");
                go.transform.position = wellPos;
                cur = go.AddComponent<MagiaStudnia968Beam>();
                cur._born = Time.time;
                cur.Build();
            }
            else if (cur._until != until) cur._born = Time.time;
            cur._well = wellPos;
            cur._until = until;
            cur._flareSec = flareSec;
            // Ticking at once places the lines before the first rendered frame.
            cur.Tick();
            return cur;
        }

        private void Build()
        {
            _core = Line("Rdzen", 0.4f);
            _glow = Line("Poswiata", 1.3f);
        }

        private LineRenderer Line(string name, float width)
        {
            var t = new GameObject(name).transform;
            t.SetParent(transform, false);
            var lr = t.gameObject.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.alignment = LineAlignment.View;
            lr.textureMode = LineTextureMode.Stretch;
            var curve = new AnimationCurve();
            // Zwęża się ku górze.
            curve.AddKey(new Keyframe(0f, 1f));
            // The core goes from 0.4 at the bottom to 0.14 at the top, and the glow from 1.3 to
            // 0.455.
            curve.AddKey(new Keyframe(1f, 0.35f));
            lr.widthCurve = curve;
            lr.widthMultiplier = width;
            Material m = Mat();
            // Without the shader the lines keep the renderer's default material.
            if (m != null) lr.sharedMaterial = m;
            return lr;
        }

        private static Material Mat()
        {
            if (s_mat != null) return s_mat;
            try
            {
                var sh = Shader.Find("Legacy Shaders/Particles/Additive");
                // Returning before s_mat is assigned means the next call looks the shader up
                // again.
                if (sh == null) return null;
                s_mat = new Material(sh) { name = "MR968_SlupStudniMat" };
                s_mat.mainTexture = Soft();
            }
            catch (Exception e) { MagiaLog.Site("Studnia968.BeamMat", e); }
            return s_mat;
        }

        private static Texture2D Soft()
        {
            if (s_soft != null) return s_soft;
            var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "MR968_SlupMiekki" };
            tex.wrapMode = TextureWrapMode.Clamp;
            s_soft = tex;
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    // Miękkie brzegi w poprzek słupa.
                    float d = ((x + 0.5f) / 16f - 0.5f) * 4.5f;
                    // d runs about ±2.1 across the 16 columns, so alpha is about 0.98 in the
                    // middle and about 0.012 at the edges; all rows are equal, so the softness is
                    // only across the beam.
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Exp(-d * d)));
                }
            tex.Apply(false, false);
            return tex;
        }

        private void Update() { Tick(); }

        /// <summary>
        /// Each call first checks the hard cap of 8.5 + 1.5 = 10 s since _born in Time.time, which
        /// keeps counting while world time stands still.
        /// </summary>
        private void Tick()
        {
            // Twardy limit z zegara klatki, nawet gdy czas świata stoi.
            if (Time.time - _born > MagiaStudnia968Rules.BeamBright + MagiaStudnia968Rules.BeamFade) { Destroy(gameObject); return; }
            // Without a network instance now stays 0 and age falls back to the local clock.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
            // flareSec 10, until 1000 and now 995 give age 10 − 5 = 5 s, which means full alpha
            // and the full 60 m height.
            float age = ZNet.instance != null ? MagiaStudnia968Rules.BeamAge(now, _until, _flareSec) : Time.time - _born;
            float alpha = MagiaStudnia968Rules.BeamAlpha(age);
            float top = MagiaStudnia968Rules.BeamTop(age);
            Vector3 wellPos = _well;
            // The bottom point sits 3 m under the well, so the column seems to rise out of a
            // shaft.
            Vector3 a = wellPos - Vector3.up * MagiaStudnia968Rules.BeamSink, b = wellPos + Vector3.up * top;
            Set(_core, a, b, new Color(0.85f, 0.92f, 1f, alpha));
            Set(_glow, a, b, new Color(0.55f, 0.7f, 1f, alpha * 0.35f));
            // The age > 0 test keeps alive a beam whose age is still negative, where BeamAlpha
            // also returns 0.
            if (alpha <= 0f && age > 0f) Destroy(gameObject);
        }

        private static void Set(LineRenderer lr, Vector3 a, Vector3 b, Color c)
        {
            if (lr == null) return;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            lr.startColor = c;
            // The top end gets 40% of the bottom alpha, so the column thins out upward.
            lr.endColor = new Color(c.r, c.g, c.b, c.a * 0.4f);
        }
    }
}
