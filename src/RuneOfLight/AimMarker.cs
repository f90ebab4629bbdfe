/*
 * Draws an aim marker on the aimed surface, made of three stacked textured quads, plus a height
 * preview (a line beam and a small sphere) showing where a light would sit above that surface.
 * Show is called while aiming: it lazily builds everything through Ensure, orients the root along
 * the surface normal, sizes it from the camera distance and pulses the dot, beam and sphere once
 * per second, gold when in range and red otherwise. Flash starts a 0.45 s expand-and-fade that
 * Tick plays out before calling Hide, and Tick also advances the separate radius ring on every
 * call. If no transparent shader is found on the first attempt, every later Show returns without
 * drawing.
 */
using System;
using MagiaRuniczna;
using UnityEngine;
using UnityEngine.Rendering;

namespace RuneOfLight
{
    // Znacznik celu: trzy quady z własnym przezroczystym materiałem i teksturami
    // proceduralnymi. Tworzony leniwie przy pierwszym użyciu; bez shadera pozostaje wyłączony.
    internal class AimMarker
    {
        private GameObject _root;
        private Transform _ring;
        private Transform _dot;
        private Transform _circle;
        private Material _ringMat;
        private Material _dotMat;
        private Material _circleMat;
        /// <summary>
        /// Set once when no transparent shader was found, so Ensure stops searching and keeps
        /// returning false.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// Seconds elapsed in the confirm flash; any negative value means no flash is running, and
        /// Tick checks that before animating.
        /// </summary>
        private float _flashT = -1f;
        /// <summary>
        /// World size computed in Show and reused by Tick, so the flash grows from the size last
        /// shown.
        /// </summary>
        private float _baseSize = 1f;
        private float _radius = 5f;
        private readonly SurfaceRing _radiusRing = new SurfaceRing("AimRadius");
        /// <summary>
        /// Distance of the previewed light above the surface, kept within 0.05 to 4 by Show.
        /// </summary>
        private float _previewHeight = 0.6f;

        // Podgląd przyszłej pozycji światła na zadanej wysokości nad powierzchnią:
        // promień od markera i mała kula.
        private GameObject _previewRoot;
        private LineRenderer _beam;
        private Transform _previewOrb;
        private Material _beamMat;
        private Material _orbMat;

        private static readonly Color Gold = new Color(1f, 0.82f, 0.45f, 1f);
        private static readonly Color GoldBright = new Color(1f, 0.94f, 0.75f, 1f);
        private static readonly Color Red = new Color(0.95f, 0.35f, 0.3f, 1f);

        public void Show(Vector3 point, Vector3 normal, float radius, bool inRange, float cameraDistance, float height)
        {
            if (!Ensure()) return;
            // Showing cancels a running flash so Tick stops overriding the scale and colors set
            // below.
            _flashT = -1f;
            _root.SetActive(true);
            Place(point, normal);
            MagiaRuniczna.MagiaSurfaceCircle.NoteAim(point, normal);

            _previewHeight = Mathf.Clamp(height, 0.05f, 4f);

            // The marker grows by 0.018 per unit of camera distance: at 100 units it is 1.8. Below
            // about 44.4 units it stays at 0.8, and beyond about 166.7 units it stays at 3.
            _baseSize = Mathf.Clamp(cameraDistance * 0.018f, 0.8f, 3f);
            _radius = radius;
            float t = Time.time;
            // Puls raz na sekundę.
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 2f);
            Color ringColor = inRange ? Gold : Red;

            _ring.localScale = Vector3.one * _baseSize;
            RuneLight.SetMatColor(_ringMat, WithA(ringColor, 0.85f));

            // The dot is 0.22 of the ring size and breathes between 0.85 and 1.15 of that; with
            // base 1.8 and pulse 0.5 it is 0.396.
            _dot.localScale = Vector3.one * (_baseSize * 0.22f * Mathf.Lerp(0.85f, 1.15f, pulse));
            RuneLight.SetMatColor(_dotMat, WithA(inRange ? GoldBright : Red, Mathf.Lerp(0.55f, 1f, pulse)));

            // A near-zero normal falls back to world up, as in Place, so the preview light then
            // sits straight above the point.
            Vector3 useNormal = normal.sqrMagnitude < 0.001f ? Vector3.up : normal.normalized;
            Vector3 lightPos = point + useNormal * _previewHeight;
            UpdateHeightPreview(point, lightPos, inRange, pulse);

            bool showCircle = inRange && RuneOfLightPlugin.ShowRadiusCircle.Value;
            // The circle quad is always switched off here; the radius is drawn by _radiusRing
            // around the preview light position instead, and only when in range and enabled in
            // config.
            _circle.gameObject.SetActive(false);
            if (showCircle)
            {
                _radiusRing.Show(lightPos, radius, RuneOfLightPlugin.BoundaryAlpha.Value,
                    RuneOfLightPlugin.BoundaryWidth.Value);
            }
            else
            {
                _radiusRing.Hide();
            }
        }

        /// <summary>
        /// Works even before Ensure has built anything: the ring and preview are hidden regardless,
        /// and a null root is skipped.
        /// </summary>
        public void Hide()
        {
            _flashT = -1f;
            _radiusRing.Hide();
            HideHeightPreview();
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        /// <summary>
        /// Only starts when the marker is visible. The radius ring and height preview vanish at
        /// once, so only the ring and dot animate.
        /// </summary>
        public void Flash()
        {
            if (_root == null || !_root.activeSelf) return;
            _flashT = 0f;
            _radiusRing.Hide();
            HideHeightPreview();
        }

        public void Tick()
        {
            // The radius ring advances on every call, even when the marker is hidden or no flash
            // runs.
            _radiusRing.Tick();
            if (_root == null || !_root.activeSelf || _flashT < 0f) return;
            _flashT += Time.deltaTime;
            // k runs from 0 to 1 over 0.45 s. After 0.225 s, k is 0.5: the ring is at 1.3 times
            // its base size with alpha 0.475, and the dot is 1.7 times its usual 0.22 share.
            float k = Mathf.Clamp01(_flashT / 0.45f);
            float fade = 1f - k;
            _ring.localScale = Vector3.one * (_baseSize * Mathf.Lerp(1f, 1.6f, k));
            RuneLight.SetMatColor(_ringMat, WithA(GoldBright, 0.95f * fade));
            _dot.localScale = Vector3.one * (_baseSize * 0.22f * Mathf.Lerp(1.2f, 2.2f, k));
            RuneLight.SetMatColor(_dotMat, WithA(GoldBright, fade));
            if (_circle.gameObject.activeSelf)
            {
                _circle.localScale = Vector3.one * (_radius * 2f * Mathf.Lerp(1f, 1.05f, k));
                RuneLight.SetMatColor(_circleMat, WithA(GoldBright, 0.35f * fade));
            }
            // Hide sets _flashT back to -1 and deactivates the root, ending the flash.
            if (k >= 1f) Hide();
        }

        private void UpdateHeightPreview(Vector3 surface, Vector3 lightPos, bool inRange, float pulse)
        {
            // Null only when Ensure never finished, so there is nothing to update.
            if (_previewRoot == null) return;
            _previewRoot.SetActive(true);

            Color col = inRange ? GoldBright : Red;

            if (_beam != null)
            {
                _beam.enabled = true;
                // The beam starts 0.02 units from the surface point toward the light. The height
                // clamp of at least 0.05 keeps that direction from being zero.
                _beam.SetPosition(0, surface + (lightPos - surface).normalized * 0.02f);
                _beam.SetPosition(1, lightPos);
                float width = Mathf.Lerp(0.035f, 0.055f, pulse);
                _beam.startWidth = width;
                // The beam tapers to 55% of its width at the light end, where its color is also
                // more opaque (0.95).
                _beam.endWidth = width * 0.55f;
                Color c = WithA(col, Mathf.Lerp(0.55f, 0.85f, pulse));
                _beam.startColor = c;
                _beam.endColor = WithA(col, 0.95f);
                if (_beamMat != null) RuneLight.SetMatColor(_beamMat, c);
            }

            if (_previewOrb != null)
            {
                _previewOrb.position = lightPos;
                float scale = Mathf.Lerp(0.22f, 0.30f, pulse);
                _previewOrb.localScale = Vector3.one * scale;
                if (_orbMat != null) RuneLight.SetMatColor(_orbMat, WithA(col, Mathf.Lerp(0.65f, 0.95f, pulse)));
            }
        }

        private void HideHeightPreview()
        {
            if (_previewRoot != null && _previewRoot.activeSelf) _previewRoot.SetActive(false);
            // The beam renderer is disabled separately, matching the disabled state it was created
            // with.
            if (_beam != null) _beam.enabled = false;
        }

        /// <summary>
        /// Built once, with the shader Ensure found, and kept across scene loads. Render queues
        /// 3020 and 3021 are higher than the quads' 3010 to 3012, so the beam and sphere draw after
        /// them.
        /// </summary>
        private void EnsureHeightPreview(Shader sh)
        {
            if (_previewRoot != null) return;

            _previewRoot = new GameObject("RuneOfLight_AimHeightPreview");
            UnityEngine.Object.DontDestroyOnLoad(_previewRoot);

            GameObject beamObj = new GameObject("Beam");
            beamObj.transform.SetParent(_previewRoot.transform, false);
            _beam = beamObj.AddComponent<LineRenderer>();
            _beam.positionCount = 2;
            _beam.useWorldSpace = true;
            _beam.shadowCastingMode = ShadowCastingMode.Off;
            _beam.receiveShadows = false;
            _beam.lightProbeUsage = LightProbeUsage.Off;
            _beam.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _beam.numCapVertices = 4;
            _beam.numCornerVertices = 2;
            _beamMat = new Material(sh) { name = "RoL_AimBeam", renderQueue = 3020 };
            _beam.sharedMaterial = _beamMat;
            _beam.enabled = false;

            GameObject orb = new GameObject("PreviewOrb");
            orb.transform.SetParent(_previewRoot.transform, false);
            orb.AddComponent<MeshFilter>().sharedMesh = RuneLight.GetSphereMesh();
            MeshRenderer orbMr = orb.AddComponent<MeshRenderer>();
            _orbMat = new Material(sh) { name = "RoL_AimOrb", renderQueue = 3021 };
            orbMr.sharedMaterial = _orbMat;
            orbMr.shadowCastingMode = ShadowCastingMode.Off;
            orbMr.receiveShadows = false;
            orbMr.lightProbeUsage = LightProbeUsage.Off;
            orbMr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _previewOrb = orb.transform;

            _previewRoot.SetActive(false);
        }

        private static Color WithA(Color c, float a)
        {
            c.a = a;
            return c;
        }

        private void Place(Vector3 point, Vector3 normal)
        {
            // LookRotation turns the root's +Z, the quads' facing, along the normal. The 0.04
            // offset lifts the marker off the surface. When the normal is within about 11° of
            // vertical (|dot| > 0.98), the up hint switches to forward, because an up parallel to
            // the look direction gives no defined rotation.
            if (normal.sqrMagnitude < 0.001f) normal = Vector3.up;
            normal = normal.normalized;
            Vector3 up = Mathf.Abs(Vector3.Dot(normal, Vector3.up)) > 0.98f ? Vector3.forward : Vector3.up;
            _root.transform.SetPositionAndRotation(point + normal * 0.04f, Quaternion.LookRotation(normal, up));
        }

        /// <summary>
        /// Builds the marker once. The root is kept across scenes, and the circle, ring and dot get
        /// rising render queues and local Z lifts of 0, 0.01 and 0.02, so they stack in that order.
        /// The height preview is built last, and everything starts inactive.
        /// </summary>
        private bool Ensure()
        {
            if (_root != null) return true;
            if (_failed) return false;

            Shader sh = RuneLight.FindTransparentShader(out var name);
            if (sh == null)
            {
                _failed = true;
                RuneOfLightPlugin.Log.LogWarning(
                    "Znacznik celu wyłączony – brak przezroczystego shadera.");
                return false;
            }

            _root = new GameObject("RuneOfLight_AimMarker");
            UnityEngine.Object.DontDestroyOnLoad(_root);

            _circle = MakeQuad("Circle", MakeCircleTexture(256), sh, 3010, 0f, out _circleMat);
            _ring = MakeQuad("Ring", MakeRingTexture(128), sh, 3011, 0.010f, out _ringMat);
            _dot = MakeQuad("Dot", MakeDotTexture(64), sh, 3012, 0.020f, out _dotMat);
            EnsureHeightPreview(sh);
            _root.SetActive(false);

            RuneOfLightPlugin.Log.LogInfo("Znacznik celu utworzony, shader: " + name);
            return true;
        }

        private Transform MakeQuad(string name, Texture2D tex, Shader sh, int queue, float lift, out Material mat)
        {
            GameObject go = new GameObject(name);
            // The quad is parented to _root, so _root must exist before this runs.
            go.transform.SetParent(_root.transform, false);
            go.transform.localPosition = new Vector3(0f, 0f, lift);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = GetQuad();
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mat = new Material(sh) { name = "RuneOfLight_Aim" + name, renderQueue = queue };
            // The texture is set only if the shader has _MainTex; otherwise the quad shows just
            // its material color. Each quad has its own material, so its color can change
            // independently.
            if (mat.HasProperty("_MainTex")) mat.mainTexture = tex;
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return go.transform;
        }

        private static Mesh s_quad;

        /// <summary>
        /// A unit quad in the XY plane, centered on the origin and facing +Z. It is created on
        /// first use and then shared by every quad.
        /// </summary>
        private static Mesh GetQuad()
        {
            if (s_quad != null) return s_quad;
            Mesh m = new Mesh { name = "RuneOfLight_Quad" };
            m.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            };
            m.uv = new[]
            {
                new Vector2(0, 0), new Vector2(1, 0),
                new Vector2(1, 1), new Vector2(0, 1)
            };
            m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            m.normals = new[] { Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
            m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            m.RecalculateBounds();
            s_quad = m;
            return m;
        }

        private static Texture2D NewTex(string name, int size)
        {
            // Mipmapped ARGB32 with clamped wrapping, so pixels at one edge are not sampled from
            // the opposite edge.
            Texture2D t = new Texture2D(size, size, TextureFormat.ARGB32, true) { name = name };
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.anisoLevel = 4;
            return t;
        }

        /// <summary>
        /// Writes white pixels whose alpha depends on the distance from the texture center. That
        /// distance is normalized so that 1 is half the width; corners reach about 1.41.
        /// </summary>
        private static void Fill(Texture2D tex, Func<float, float> alphaOfNormalizedRadius)
        {
            int size = tex.width;
            Color32[] pixels = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - c, dy = y - c;
                    // With size 128, the center c is 63.5, so pixel (127, 63) has r ≈ 1.0 and
                    // pixel (63, 63) has r ≈ 0.01.
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / c;
                    float a = Mathf.Clamp01(alphaOfNormalizedRadius(r));
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            // Rebuilds the mipmaps and keeps the texture readable.
            tex.Apply(true, false);
        }

        private static Texture2D MakeRingTexture(int size)
        {
            Texture2D tex = NewTex("RoL_aim_ring", size);
            // The band has full alpha within 0.045 of r = 0.8 and fades to zero over one pixel.
            // With size 128, px ≈ 0.0156, so alpha is 1 at r = 0.8 and 0.5 at r = 0.845. Inside r
            // < 0.78 there is a faint 0.08 fill.
            float px = 1f / (size * 0.5f); // jeden piksel w jednostkach znormalizowanego promienia
            // Pierścień z delikatnym wypełnieniem wnętrza.
            Fill(tex, r => Mathf.Max(
                Mathf.Clamp01((0.045f - Mathf.Abs(r - 0.8f)) / px + 0.5f),
                r < 0.78f ? 0.08f : 0f));
            return tex;
        }

        private static Texture2D MakeDotTexture(int size)
        {
            Texture2D tex = NewTex("RoL_aim_dot", size);
            // The dot is solid out to r = 0.45, then falls off quadratically to zero at r = 0.95;
            // at r = 0.7 the alpha is (1 − 0.5)² = 0.25.
            Fill(tex, r => r < 0.45f ? 1f : Mathf.Clamp01(1f - (r - 0.45f) / 0.50f) * Mathf.Clamp01(1f - (r - 0.45f) / 0.50f));
            return tex;
        }

        // Okrąg promienia: cienka krawędź z antyaliasingiem i delikatne wypełnienie wnętrza.
        private static Texture2D MakeCircleTexture(int size)
        {
            Texture2D tex = NewTex("RoL_aim_circle", size);
            float px = 1f / (size * 0.5f);
            Fill(tex, r =>
            {
                // The edge band has a half-width of 0.008 around r = 0.985. With size 256, px ≈
                // 0.0078, so the band is about two pixels wide plus a one-pixel fade. The fill
                // grows as 0.12·r², giving 0.03 at r = 0.5.
                float ring = Mathf.Clamp01((0.008f - Mathf.Abs(r - 0.985f)) / px + 0.5f);
                float inner = r < 0.985f ? 0.12f * r * r : 0f;
                return Mathf.Max(ring, inner);
            });
            return tex;
        }
    }
}
