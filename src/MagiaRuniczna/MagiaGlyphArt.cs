/*
 * Draws a glyph as LineRenderer strokes under one root GameObject, which starts inactive and
 * becomes visible only through SetVisible. Build turns flat x,y arrays into rotated, scaled and
 * optionally mirrored local positions. It reuses a growing pool of child lines and hides the
 * surplus. SetColor and SetEmphasis then restyle just the lines in use, while all instances share
 * one lazily created material.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    // Rysunek znaku z kresek LineRenderer pod wspólnym korzeniem Root.
    internal sealed class MagiaGlyphArt
    {
        /// <summary>
        /// The root owns every stroke as a child, so Destroy removes the whole drawing with it.
        /// </summary>
        private readonly GameObject _go;

        public Transform Root
        {
            get { return _go.transform; }
        }

        public bool Visible
        {
            get
            {
                return _go != null && _go.activeSelf;
            }
        }

        public bool Alive
        {
            get
            {
                // Unity's overloaded null comparison makes this false once the root has actually
                // been destroyed.
                return _go != null;
            }
        }

        private static Material s_mat;

        // Złoty kolor pentagramu.
        internal static readonly Color PentagramGold = new Color(1.0f, 0.84f, 0.42f, 1.0f);

        /// <summary>
        /// Pool of child lines; only the first _used make up the current glyph, and the rest stay
        /// inactive for reuse.
        /// </summary>
        private readonly System.Collections.Generic.List<LineRenderer> _lines =
            new System.Collections.Generic.List<LineRenderer>(16);

        private int _used;
        private Color _color = Color.white;
        /// <summary>
        /// Base width from the last Build; the width actually shown is _w × _emph.
        /// </summary>
        private float _w = 0.02f;
        private float _emph = 1.0f;

        public MagiaGlyphArt(string name, Transform parent)
        {
            _go = new GameObject(name);
            if (parent != null) _go.transform.SetParent(parent, false);
            _go.SetActive(false);
        }

        internal static Color ColorOf(GlyphKind kind)
        {
            // 0.40.622: indywidualny kolor znaku. Trójkąt ma ciepły żółty kolor,
            // koło, kwadrat i pentagram — złoto.
            switch (kind)
            {
                case GlyphKind.Triangle: return new Color(1.0f, 0.86f, 0.45f, 1.0f);
                case GlyphKind.Circle:   return PentagramGold;
                case GlyphKind.Square:   return PentagramGold;
                case GlyphKind.Pentagram:return PentagramGold;
                default:                 return Color.white;
            }
        }

        // Szerokość rośnie ze skalą, ograniczona do 0.014–0.06.
        internal static float WidthFor(float size)
        {
            // Size 1 gives 0.024; size 0 gives 0.012, raised to 0.014; size 5 gives 0.072, cut to
            // 0.06.
            return Mathf.Clamp(0.012f + 0.012f * size, 0.014f, 0.060f);
        }

        // inner zastępuje zarys kształtu, gdy nie jest pusty; punkty są obracane
        // o rollDeg, skalowane i opcjonalnie odbijane w osi X.
        public void Build(GlyphKind kind, System.Collections.Generic.List<float[]> inner,
            float size, float rollDeg, bool mirror, float aspect = 1.0f)
        {
            var segs = (inner != null && inner.Count > 0)
                ? inner : MagiaGlyphShape.Outline(kind, aspect);
            // This must run before Line creates renderers, because each new renderer takes s_mat
            // at creation.
            EnsureMat();

            float r = rollDeg * Mathf.Deg2Rad;
            float cr = Mathf.Cos(r), sr = Mathf.Sin(r);
            float w = WidthFor(size);
            _w = w;
            _used = 0;

            for (int i = 0; i < segs.Count; i++)
            {
                float[] px = segs[i];
                int n = px.Length / 2;
                // Strokes with fewer than two points are skipped without taking a pool slot.
                if (n < 2) continue;
                var lr = Line(_used++);
                lr.positionCount = n;
                // Multiplying by _emph keeps an earlier emphasis through a rebuild.
                lr.widthMultiplier = w * _emph;
                for (int j = 0; j < n; j++)
                {
                    // Each point is rotated and then scaled, so (1, 0) with roll 90° and size 2
                    // becomes (0, 2). Mirroring negates x after the rotation.
                    float lx = (px[2 * j] * cr - px[2 * j + 1] * sr) * size;
                    float ly = (px[2 * j] * sr + px[2 * j + 1] * cr) * size;
                    lr.SetPosition(j, new Vector3(mirror ? -lx : lx, ly, 0f));
                }
                lr.gameObject.SetActive(true);
                // 0.40.718: nowe kreski dostają bieżący kolor od razu.
                lr.startColor = lr.endColor = _color;
            }
            // Lines left over from a longer previous glyph are hidden, not destroyed.
            for (int k = _used; k < _lines.Count; k++) _lines[k].gameObject.SetActive(false);
        }

        private LineRenderer Line(int idx)
        {
            // Lines are created in local space under the root, so moving Root moves the whole
            // glyph.
            while (_lines.Count <= idx)
            {
                var go = new GameObject("Kreska");
                go.transform.SetParent(_go.transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = false;
                lr.material = s_mat;
                lr.numCapVertices = 2;
                lr.numCornerVertices = 2;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                _lines.Add(lr);
            }
            return _lines[idx];
        }

        private static void EnsureMat()
        {
            if (s_mat != null) return;
            var sh = Shader.Find("Sprites/Default");
            // If the shader is missing, s_mat stays null and the new lines get no material; the
            // next Build tries again.
            if (sh != null) s_mat = new Material(sh);
        }

        public void SetColor(Color c, float alpha)
        {
            c.a = Mathf.Clamp01(alpha);
            // Kreski są aktualizowane tylko przy zmianie koloru lub alpha.
            if (c == _color) return;
            // SetColor skips unchanged colours, so lines created by a later Build would never get
            // this value; Build copies _color itself for that reason.
            _color = c;
            for (int i = 0; i < _used; i++)
            {
                _lines[i].startColor = _lines[i].endColor = c;
            }
        }

        // Wybrana gwiazda jest grubsza na kanonie i każdej replice. Zmienia się
        // tylko szerokość wszystkich używanych kresek, nie geometria ani współrzędne.
        public void SetEmphasis(float k)
        {
            // Changes smaller than 0.001 are ignored to avoid touching every line.
            if (Mathf.Abs(k - _emph) < 0.001f) return;
            _emph = k;
            for (int i = 0; i < _used; i++) _lines[i].widthMultiplier = _w * k;
        }

        public void SetVisible(bool v)
        {
            if (_go != null && _go.activeSelf != v) _go.SetActive(v);
        }

        public void Destroy()
        {
            // Destroying the root also destroys its child lines; the pooled references in _lines
            // are not cleared.
            if (_go != null) UnityEngine.Object.Destroy(_go);
        }
    }
}
