using System;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfLaguz
{
    // Aiming, coverage, ship-follow and rendering.
    public partial class LaguzZone
    {
        internal static bool AimingAtOwnSign() { return AimedOwn() != null; }

        /// Nearest of the caster's own laguz glyphs under the crosshair.
        internal static LaguzZone AimedOwn()
        {
            // 9999 only seeds the search. The best == null check is what lets the first hit win.
            LaguzZone best = null; float bestDist = 9999f;
            for (int i = 0; i < All.Count; i++) {
                LaguzZone z = All[i];
                if (z == null || !z.IsMine()) continue;
                if (CircleAimHover.TryGlyphScreenScore(z.transform.position + Vector3.up * GlyphLiftY,
                        0.18f, HighlightMaxDist, out float d, out _))
                { if (best == null || d < bestDist) { bestDist = d; best = z; } }
            }
            return best;
        }

        /// Nearest laguz glyph under the crosshair — ANY owner's, not just the caster's.
        internal static LaguzZone AimedAny()
        {
            LaguzZone best = null; float bestDist = 9999f;
            for (int i = 0; i < All.Count; i++) {
                LaguzZone z = All[i];
                if (z == null) continue;
                if (CircleAimHover.TryGlyphScreenScore(z.transform.position + Vector3.up * GlyphLiftY,
                        0.18f, HighlightMaxDist, out float d, out _))
                { if (best == null || d < bestDist) { bestDist = d; best = z; } }
            }
            return best;
        }

        /// True if this circle's glyph is under the crosshair.
        private bool LookedAt()
        {
            return CircleAimHover.TryGlyphScreenScore(transform.position + Vector3.up * GlyphLiftY,
                0.18f, HighlightMaxDist, out _, out _);
        }

        /// True if any ACTIVE laguz circle covers a world point.
        internal static bool Covers(Vector3 pos)
        {
            for (int i = 0; i < All.Count; i++) {
                LaguzZone z = All[i];
                // Unpowered circles don't count, even when the point lies inside their shape.
                if (z != null && z.Powered && z.Contains(pos)) return true;
            }
            return false;
        }

        /// True if this circle's range covers a world point.
        internal bool Contains(Vector3 pos)
        {
            // Ellipsoid: radius wide, height tall above the centre, 3 m deep below it.
            Vector3 dd = pos - transform.position;
            float height = RuneOfLaguzPlugin.HeightFor(_radius);
            // The shape is lopsided: it reaches up by the height for this radius, but always only
            // 3 m down, whatever the radius.
            float halfY = dd.y >= 0f ? height : 3f;
            // The 0.5 floor on each divisor prevents a division by zero for a collapsed radius or
            // height.
            float ex = dd.x / Mathf.Max(0.5f, _radius);
            float ez = dd.z / Mathf.Max(0.5f, _radius);
            float ey = dd.y / Mathf.Max(0.5f, halfY);
            // Normalised ellipsoid test. With radius 10 and a height of 4, a point 6 m out and 3 m
            // up gives 0.36 + 0.5625 = 0.92, which is inside.
            return ex * ex + ey * ey + ez * ez <= 1f;
        }

        /// Transform a boat-local anchor back to world coordinates.
        internal static Vector3 ShipPoint(Transform ship, Vector3 off) { return ship.TransformPoint(off); }

        private void FollowShip(ZDO zdo)
        {
            long su = zdo.GetLong(ZUser, 0L), sd = zdo.GetLong(ZId, 0L);
            // Both parts zero means the circle is not on a ship.
            if (su == 0 && sd == 0) return;
            if (ZNetScene.instance == null) return;
            Transform ship = null;
            Vector3 off;
            try {
                var pin = GetComponent<MagiaShipPin>();
                if (pin != null) ship = pin.ResolvedShip;
                else { var so = ZNetScene.instance.FindInstance(new ZDOID(su, (uint)sd)); ship = so != null ? so.transform : null; }
            } catch (Exception e) { MagiaLog.Site("LaguzZone.FollowShip#find", e); return; }
            if (ship == null) return; // vessel not loaded — hold position until it returns
            // Defaults to one metre above the ship origin when no offset was stored.
            off = zdo.GetVec3(ZOff, Vector3.up);
            transform.position = ShipPoint(ship, off);
            // The owner keeps the ZDO position in step with the deck.
            if (_nv.IsOwner() && (zdo.GetPosition() - transform.position).sqrMagnitude > 1f) zdo.SetPosition(transform.position);
        }

        // ---------------- Wet-clear (calm circles dry you out) ----------------
        /// Drop any "Wet" status off the local player while they stand inside the circle — the
        /// local client acts on its own player.
        private void DryLocalPlayer()
        {
            var p = Player.m_localPlayer;
            if (p == null || !Contains(p.transform.position)) return;
            try
            {
                var se = p.GetSEMan();
                if (se == null) return;
                // The status effect is found by the stable hash of its name, the same on every
                // machine.
                int h = "Wet".GetStableHashCode();
                if (se.GetStatusEffect(h) != null) se.RemoveStatusEffect(h, true);
            }
            catch (Exception e) { MagiaLog.Site("LaguzZone.DryLocalPlayer#1", e); }
        }

        // ---------------- Drawing ----------------
        private void Draw()
        {
            if (_spiral == null) BuildVisual();
            if (_spiral == null) return;
            bool on = Powered;
            _spiral.enabled = on;
            if (_dome != null) _dome.SetActive(on);
            if (_glyph != null) _glyph.gameObject.SetActive(on);   // hidden until the circle carries Eitr
            ShowEitr();
            // An alpha of 0 hides the ring, since DrawRangeRing disables it below 0.02.
            if (!on) { DrawRangeRing(0f); return; }

            float t = Time.time * 3.4f;
            const int S = 28;
            _spiral.positionCount = S;
            for (int i = 0; i < S; i++)
            {
                // 28 points over 4π radians make two full turns from bottom to top. The spiral
                // rotates at 3.4 rad/s over time.
                float f = i / (float)(S - 1);                        // 0 (low heel) → 1 (top)
                float a = t + f * Mathf.PI * 4f;
                // Widen with height, so the helix cuts the silhouette rather than hugging the bands.
                float wob = Mathf.Lerp(0.16f, 0.42f, f);
                _spiral.SetPosition(i, new Vector3(Mathf.Cos(a) * wob, 0.2f + f * 0.95f,
                    Mathf.Sin(a) * wob));
            }
            // A dark deep tone into white at the top.
            Color c0 = new Color(0.05f, 0.22f, 0.38f, 0.15f);
            Color c1 = new Color(0.75f, 0.95f, 1f, 0.9f);
            float ringMul = CirclePresence.Mul(0.5f, _presence);
            c0.a *= ringMul;
            c1.a *= ringMul;
            _spiral.startColor = c0;
            _spiral.endColor = c1;
            FaceGlyph();
            // Fade the mark in step with the field presence.
            if (_glyphMat == null && _glyph != null)
            {
                var gr = _glyph.GetComponent<MeshRenderer>();
                if (gr != null) _glyphMat = gr.sharedMaterial;
            }
            if (_glyphMat != null) FxUtil.SetMatColor(_glyphMat,
                new Color(0.7f, 0.95f, 1f, CirclePresence.Glyph(1f, _presence)));
            // ShowEitr already ran above. It keeps the caption hidden both times.
            ShowEitr();
            // Range boundary + haze.
            DrawRangeRing(on ? (_highlighted ? 0.1f : 0.035f) : 0f);
            if (_dome != null)
            {
                float height = RuneOfLaguzPlugin.HeightFor(_radius);
                _dome.transform.localScale = new Vector3(_radius * 2f, height * 2f, _radius * 2f);
                float domeA = _highlighted ? 0.012f : 0.003f;
                if (_domeMat != null) FxUtil.SetMatColor(_domeMat, new Color(0.65f, 0.85f, 0.95f, domeA));
            }
        }

        private void BuildVisual()
        {
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
            var so = new GameObject("Spiral");
            so.transform.SetParent(transform, false);
            _spiral = so.AddComponent<LineRenderer>();
            // Local space, so the spiral moves with the circle. The ring below is in world space
            // and is rebuilt from the position every frame.
            _spiral.useWorldSpace = false;
            _spiral.widthMultiplier = 0.035f;
            _spiral.numCapVertices = 3;
            _spiral.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (shader != null) _spiral.material = new Material(shader) { name = "LaguzSpiral" };

            // Range boundary — a quiet ring at the edge of reach.
            var ro = new GameObject("Range");
            ro.transform.SetParent(transform, false);
            _ring = ro.AddComponent<LineRenderer>();
            _ring.useWorldSpace = true;
            _ring.loop = true;
            _ring.positionCount = 72;
            _ring.widthMultiplier = 0.03f;
            _ring.numCapVertices = 2;
            _ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (shader != null) _ring.material = new Material(shader) { name = "LaguzRange" };

            _glyph = MakeGlyph(transform, 0.85f);

            // Caption over the mark, face-turned per frame so it reads square-on.
            var lo = new GameObject("EitrLabel");
            lo.transform.SetParent(transform, false);
            lo.transform.localPosition = new Vector3(0f, GlyphLiftY + 0.9f, 0f);
            _eitrLabel = lo.AddComponent<TextMesh>();
            _eitrLabel.fontSize = 64;
            _eitrLabel.characterSize = 0.04f;
            _eitrLabel.anchor = TextAnchor.MiddleCenter;
            _eitrLabel.alignment = TextAlignment.Center;
            _eitrLabel.color = new Color(0.75f, 0.96f, 1f);   // Laguz's palest tone
            // The built-in Arial is tried first, then the OS font. If both fail, the TextMesh
            // keeps its default font.
            try { var font = Resources.GetBuiltinResource<Font>("Arial.ttf"); if (font == null) font = Font.CreateDynamicFontFromOSFont("Arial", 64); if (font != null) _eitrLabel.font = font; }
            catch (Exception e) { MagiaLog.Site("LaguzZone.BuildVisual#1", e); }
            _eitrLabel.text = "";

            // Haze — a faint low dome over the circle, so the extent is legible. One shared mesh.
            _dome = new GameObject("Haze");
            _dome.transform.SetParent(transform, false);
            var mf = _dome.AddComponent<MeshFilter>();
            mf.sharedMesh = DomeMesh();
            _dome.AddComponent<MeshRenderer>();
            if (shader != null)
            {
                _domeMat = new Material(shader) { name = "LaguzHaze" };
                var mr = _dome.GetComponent<MeshRenderer>();
                mr.sharedMaterial = _domeMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
        }

        private void FaceGlyph()
        {
            if (_glyph == null) return;
            var cam = Camera.main;
            if (cam == null) return;
            Vector3 to = cam.transform.position - _glyph.position;
            to.y = 0f;
            // With the camera almost straight above the glyph, the flattened direction vanishes
            // and LookRotation would be undefined. The last rotation is kept instead.
            if (to.sqrMagnitude < 0.01f) return;
            _glyph.rotation = Quaternion.LookRotation(-to.normalized, Vector3.up);
            // The caption uses TextMesh's back-facing orientation, so it reads square-on without mirroring.
            if (_eitrLabel != null) _eitrLabel.transform.rotation =
                _glyph.rotation * Quaternion.Euler(0f, 180f, 0f);
        }

        /// The caption stays empty and hidden — circles show no readable number.
        private void ShowEitr()
        {
            if (_eitrLabel == null) return;
            _eitrLabel.text = "";
            _eitrLabel.gameObject.SetActive(false);
        }

        /// The circle's range boundary — a softer ring at the edge of reach.
        private void DrawRangeRing(float alpha)
        {
            if (_ring == null) return;
            _ring.enabled = alpha > 0.02f;
            if (!_ring.enabled) return;
            // The highlight forces full presence. When presence is turned off in the config, the
            // ring always draws at full strength.
            float pres = Mathf.Max(_highlighted ? 1f : 0f, CirclePresenceCfg.On ? _presence : 1f);
            alpha = Mathf.Lerp(0.035f, 0.1f, pres);
            _ring.widthMultiplier = Mathf.Lerp(0.018f, 0.03f, pres);
            int n = _ring.positionCount;
            float y = transform.position.y + 0.28f;
            for (int i = 0; i < n; i++)
            {
                // Divided by n, not n-1, because loop=true closes the ring. Otherwise the first
                // and last points would overlap.
                float a = i / (float)n * Mathf.PI * 2f;
                _ring.SetPosition(i, new Vector3(
                    transform.position.x + Mathf.Cos(a) * _radius, y,
                    transform.position.z + Mathf.Sin(a) * _radius));
            }
            Color c = new Color(0.3f, 0.6f, 0.7f, alpha);
            _ring.startColor = _ring.endColor = c;
        }

        // ---------------- The held Laguz glyph ----------------
        /// A single quad carrying the rune mark, hanging over the circle's centre. Each circle
        /// builds its own little material from the shared mark texture.
        internal static Transform MakeGlyph(Transform parent, float size)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "LaguzGlyph";
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, GlyphLiftY, 0f);
            // Quads face +Z by default, so this scale keeps the mark standing upright and
            // unflipped.
            go.transform.localScale = Vector3.one * size;   // quads face +Z by default, so the mark stands upright, unflipped
            // The collider is removed so the mark can't block raycasts or physics.
            var col = go.GetComponent<Collider>(); if (col != null) Destroy(col);   // purely decorative
            var mr = go.GetComponent<MeshRenderer>();
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
            if (shader != null && mr != null)
            {
                var m = new Material(shader) { name = "LaguzGlyphMat" };
                m.mainTexture = GlyphTexture();
                mr.sharedMaterial = m;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                FxUtil.SetMatColor(m, new Color(0.7f, 0.95f, 1f, 1f));
            }
            return go.transform;
        }

        private static Texture2D GlyphTexture()
        {
            // Built once and shared by all circles. A bundled texture wins over the drawn
            // fallback.
            if (s_glyphTex != null) return s_glyphTex;
            // A bundled rune texture wins when present.
            var sprite = MagiaRuneGlyphs.Texture(MagiaRuneId.Laguz);
            if (sprite != null) { s_glyphTex = sprite; return s_glyphTex; }
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "LaguzGlyph", filterMode = FilterMode.Bilinear };
            var px = new Color32[64 * 64];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, 0);
            // Fallback: a stave with one branch — drawn in strokes so it reads at this size.
            Stroke(px, 64, 0.38f, 0.12f, 0.38f, 0.88f, 0.07f);   // the upright stave
            Stroke(px, 64, 0.38f, 0.55f, 0.78f, 0.88f, 0.06f);   // the branch
            t.SetPixels32(px);
            // makeNoLongerReadable=true frees the CPU copy. The pixels can't be read back or
            // edited afterwards.
            t.Apply(false, true);
            s_glyphTex = t;
            return t;
        }

        private static void Stroke(Color32[] px, int n, float x0, float y0, float x1, float y1, float half)
        {
            const int steps = 48;
            for (int s = 0; s <= steps; s++)
            {
                float f = s / (float)steps;
                // The coordinates are 0..1 from the bottom-left, matching SetPixels32's row order
                // where row 0 is the bottom.
                float cx = Mathf.Lerp(x0, x1, f), cy = Mathf.Lerp(y0, y1, f);   // 0..1, bottom-left
                int px0 = Mathf.RoundToInt(cx * (n - 1)), py0 = Mathf.RoundToInt(cy * (n - 1));
                // The pen radius in pixels, e.g. 0.07 × 64 = 4.48, which rounds up to 5.
                int r = Mathf.CeilToInt(half * n);
                for (int dy = -r; dy <= r; dy++)
                    for (int dx = -r; dx <= r; dx++)
                    {
                        if (dx * dx + dy * dy > r * r) continue;
                        int x = px0 + dx, y = py0 + dy;
                        // Pixels outside the texture are clipped, so strokes near the edge can't
                        // index past the array.
                        if (x < 0 || y < 0 || x >= n || y >= n) continue;
                        px[y * n + x] = new Color32(190, 240, 255, 255);
                    }
            }
        }

        // ---------------- The shared dome mesh ----------------
        // A unit-diameter hemisphere, scaled per circle to its range and height.
        private static Mesh DomeMesh()
        {
            if (s_dome != null) return s_dome;
            const int LON = 28, LAT = 8;
            // Each ring gets one extra vertex (LON+1), duplicating the seam, so every quad indexes
            // a+1 without wrapping: 9 × 29 = 261 vertices.
            int vcount = (LAT + 1) * (LON + 1);
            var verts = new Vector3[vcount];
            var cols = new Color[vcount];
            var tris = new int[LON * LAT * 6];
            int vi = 0;
            for (int j = 0; j <= LAT; j++)
            {
                float f = j / (float)LAT;           // 0 at base (y=0) → 1 at cap
                float lat = f * Mathf.PI * 0.5f;
                // The mesh spans a unit diameter from y=0 to y=0.5, which is why Draw scales it by
                // 2 × radius and 2 × height.
                float by = Mathf.Sin(lat) * 0.5f;
                float rr = Mathf.Cos(lat) * 0.5f;
                for (int i = 0; i <= LON; i++)
                {
                    float lon = i / (float)LON * Mathf.PI * 2f;
                    verts[vi] = new Vector3(Mathf.Cos(lon) * rr, by, Mathf.Sin(lon) * rr);
                    // Vertex colours fade from blue at the base to white at the cap. The
                    // material's alpha sets the overall faintness.
                    cols[vi] = Color.Lerp(new Color(0.45f, 0.7f, 0.85f, 1f), Color.white, f);
                    vi++;
                }
            }
            int ti = 0;
            int stride = LON + 1;
            for (int j = 0; j < LAT; j++)
                for (int i = 0; i < LON; i++)
                {
                    int a = j * stride + i;
                    tris[ti++] = a;
                    tris[ti++] = a + stride;
                    tris[ti++] = a + 1;
                    tris[ti++] = a + 1;
                    tris[ti++] = a + stride;
                    tris[ti++] = a + stride + 1;
                }

            var m = new Mesh { name = "LaguzDome", vertices = verts, colors = cols, triangles = tris };
            m.RecalculateNormals();
            m.RecalculateBounds();
            s_dome = m;
            return m;
        }
    }
}
