using System;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfShelter
{
    /// Żółte kółko na ziemi na granicy czaru. Nie jest szczepem terenu, nie ma hitboksu – to zwykła geometria.
    /// Punkty rzutowane są na podłogę tylko przy realnej zmianie pozycji/promienia (z ograniczeniem częstotliwości),
    /// a nie co klatkę. Przy wygładzanym promieniu punkty są jedynie przeskalowywane wzdłuż zapamiętanych kierunków.
    internal class SurfaceRing
    {
        /// <summary>
        /// Fixed point count shared by _pts and _baseDirs; the line renderer always receives
        /// exactly this many positions.
        /// </summary>
        private const int Points = 56;
        private static readonly Color Gold = new Color(1f, 0.82f, 0.48f, 1f);
        private const float FadeSeconds = 0.28f;
        /// Lekko nad podłogą, żeby Z-fight nie mrugał.
        private const float Lift = 0.06f;

        private readonly string _name;
        private GameObject _go;
        private LineRenderer _lr;
        private Material _mat;
        private bool _failed;
        private bool _wanted;
        private float _alpha;
        /// <summary>
        /// Final alpha is _targetAlpha times the fade factor _alpha, so 0.42 at full fade-in gives
        /// 42% opacity.
        /// </summary>
        private float _targetAlpha = 0.42f;
        private float _width = 0.05f;
        private Color _color = Gold;
        private bool _smoothRadiusEnabled;

        private static int s_mask;
        private readonly Vector3[] _pts = new Vector3[Points];
        private readonly Vector3[] _baseDirs = new Vector3[Points];   // unit XZ, do skalowania punktów przez _smoothRadius
        /// <summary>
        /// NaN in x marks "never placed"; every freshness check tests float.IsNaN on x alone.
        /// </summary>
        private Vector3 _lastCenter = new Vector3(float.NaN, 0, 0);
        /// <summary>
        /// Negative means no projection has happened yet, which forces the first smoothed Show to
        /// project.
        /// </summary>
        private float _lastRadius = -1f;
        /// <summary>
        /// Far in the past so the first rate-limited check passes immediately.
        /// </summary>
        private float _lastProjectTime = -999f;
        /// Co Show poleciło (cel wygładzania).
        private float _desiredRadius = -1f;
        /// Aktualny promień używany do punktów (krok per-klatka, bez skoków).
        private float _smoothRadius = -1f;
        /// Pierścień leży na płaszczyźnie zwróconej przez SurfaceFor? Wtedy punkty liczone są na tej płaszczyźnie.
        private bool _planar;
        private Vector3 _planarCenter;
        private Vector3 _planarNormal;
        /// Środek ostatniego rzutowania – punkt odniesienia dla Changed.
        private Vector3 _projCenter = new Vector3(float.NaN, 0, 0);

        public SurfaceRing(string name) { _name = name; }

        public void Show(Vector3 center, float radius, float alpha, float width, Color? tint = null)
        {
            Show(center, radius, alpha, width, tint, smoothRadius: false);
        }

        public void Show(Vector3 center, float radius, float alpha, float width, Color? tint, bool smoothRadius)
        {
            // A radius of 0.05 or less, or a missing shader, turns the call into a fade-out
            // instead of drawing a degenerate ring.
            if (!Ensure() || radius <= 0.05f) { Hide(); return; }
            _wanted = true;
            _smoothRadiusEnabled = smoothRadius;
            _targetAlpha = Mathf.Clamp01(alpha);
            _color  = tint ?? Gold;

            // Z dystansu cienka obwódka znika – szerokość rośnie z odległością kamery (do 2,2×).
            GameCamera cam = GameCamera.instance;
            float camDist  = cam ? Vector3.Distance(cam.transform.position, center) : 10f;
            // Example: camera 24 m away gives 24/12 = 2, so a 0.05 width becomes 0.1; beyond 26.4
            // m the factor stays at 2.2.
            _width = Mathf.Max(0.005f, width) * Mathf.Clamp(camDist / 12f, 1f, 2.2f);

            // Promień celu; przy wygładzaniu Tick dochodzi do niego płynnie zamiast skoku.
            _desiredRadius = radius;
            // First Show after a reset starts the smoothed radius at the target, so the ring does
            // not grow from zero.
            if (_smoothRadius < 0f) _smoothRadius = radius;

            if (smoothRadius)
            {
                _lastCenter = center;
                // && binds tighter than ||: the first projection always runs; later ones need both
                // 0.55 s elapsed and a real change or an unsettled previous result.
                if (_lastRadius < 0f || Time.time - _lastProjectTime > 0.55f && NeedReproject(center, radius))
                {
                    // Computed before _projCenter is overwritten, so it compares against the
                    // previous projection.
                    _settled = !Changed(center, radius);
                    _projCenter = center;
                    Project(center, radius);
                    _lastRadius = radius;
                    _smoothRadius = radius;
                    _lastProjectTime = Time.time;
                }
            }
            else
            {
                // 0.0025 is 0.05 squared: a 5 cm move or a 4 cm radius change counts as a change.
                bool changed = float.IsNaN(_projCenter.x)
                    || (center - _projCenter).sqrMagnitude > 0.0025f
                    || Mathf.Abs(radius - _lastRadius) > 0.04f;
                // Changes reproject at most every 0.12 s; an unsettled result is redone after 0.6
                // s even when still, so a ring cast mid-motion gets one clean pass.
                if (changed && Time.time - _lastProjectTime > 0.12f || !_settled && Time.time - _lastProjectTime > 0.6f)
                {
                    _settled = !changed;
                    _projCenter = center;
                    Project(center, radius);
                    _lastCenter = center;
                    _lastRadius = radius;
                    _lastProjectTime = Time.time;
                    _smoothRadius = radius;
                }
                else
                {
                    // Tracking the centre without projecting keeps the latest position; change
                    // checks stay relative to the last projection.
                    _lastCenter = center;
                }
            }

            if (!_go.activeSelf) _go.SetActive(true);
        }

        private bool Changed(Vector3 center, float radius)
        {
            if (!float.IsNaN(_projCenter.x)
                && (center - _projCenter).sqrMagnitude <= 0.0025f
                && Mathf.Abs(radius - _lastRadius) <= 0.04f)
                return false;
            return true;
        }

        private bool NeedReproject(Vector3 center, float radius)
        {
            // Reproject gdy pozycja/promień się zmieniły realnie LUB poprzednie rzutowanie nie było ustabilizowane.
            return Changed(center, radius) || !_settled;
        }

        public void Hide() { _wanted = false; }

        /// Zwalnia LineRenderer, obiekt i materiał. `Hide()` tylko zleca wygaszenie, które dokończy Tick.
        public void Dispose()
        {
            // Zeroing _alpha makes the next Show fade in from nothing.
            _wanted = false; _alpha = 0f;
            if (_go  != null) { UnityEngine.Object.Destroy(_go); _go = null; _lr = null; }
            if (_mat != null) { UnityEngine.Object.Destroy(_mat); _mat = null; }
        }

        /// Natychmiast chowa bez fade'u.
        public void HideImmediate()
        {
            _wanted = false; _alpha = 0f;
            if (_go != null && _go.activeSelf) _go.SetActive(false);
        }

        /// True gdy kółko jest aktywne (po `Show` i przed `HideImmediate`/dogaszeniem z `Tick`).
        public bool Visible => _go != null && _go.activeSelf;

        public void Tick()
        {
            if (_go == null || !_go.activeSelf) return;
            // Capping at 0.1 s stops a frame hitch from jumping the fade or radius smoothing.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);

            // Full fade in or out takes FadeSeconds, because alpha moves by dt/0.28 per frame.
            _alpha = Mathf.MoveTowards(_alpha, _wanted ? 1f : 0f, dt / FadeSeconds);
            if (_alpha <= 0f && !_wanted)
            {
                _go.SetActive(false);
                // Reset stanu, żeby następne Show rzutowało od nowa.
                _lastCenter.x = float.NaN;
                _projCenter.x = float.NaN;
                _smoothRadius = -1f;
                _desiredRadius = -1f;
                return;
            }

            // Gdy promień jest śledzony wygładzaniem (smoothRadius): Lerp do _desiredRadius, punkty
            // przeskalowane wzdłuż _baseDirs – bez raycastów podłogi w każdej klatce.
            if (_smoothRadiusEnabled && _desiredRadius > 0f && !float.IsNaN(_lastCenter.x))
            {
                if (_smoothRadius < 0f) _smoothRadius = _desiredRadius;
                float prevSmooth = _smoothRadius;

                // Frame-rate independent easing: at 60 fps t ≈ 0.18, covering about 63% of the gap
                // in 1/12 s.
                float t = 1f - Mathf.Exp(-dt * 12f);
                _smoothRadius = Mathf.Lerp(_smoothRadius, _desiredRadius, t);
                // Skips SetPositions when the change is below half a millimetre.
                if (Mathf.Abs(_smoothRadius - prevSmooth) > 0.0005f) ApplyScaledRadius(_lastCenter, _smoothRadius);

                // Even with per-frame scaling, the floor is re-sampled at most every 0.55 s so the
                // ring follows terrain under the new radius.
                if (Time.time - _lastProjectTime > 0.55f && NeedReproject(_lastCenter, _smoothRadius))
                {
                    _settled = !Changed(_lastCenter, _smoothRadius);
                    _projCenter = _lastCenter;
                    Project(_lastCenter, _smoothRadius);
                    _lastRadius = _smoothRadius;
                    _lastProjectTime = Time.time;
                }
            }

            Color c = _color; c.a = _targetAlpha * _alpha;
            FxUtil.SetMatColor(_mat, c);
            _lr.startWidth = _lr.endWidth = _width;
        }

        /// Przelicza punkty dla nowego promienia bez raycastów podłogi: kierunki z _baseDirs,
        /// wysokość z poprzedniego rzutowania.
        private void ApplyScaledRadius(Vector3 center, float radius)
        {
            // On a plane the points are recomputed exactly, so scaling needs no stored heights.
            if (_planar)
            {
                for (int i = 0; i < Points; i++)
                    _pts[i] = MagiaSurfaceRules.RingPoint(_planarCenter, _planarNormal, radius, i, Points);
                _lr.SetPositions(_pts);
                _lastRadius = radius;
                return;
            }
            for (int i = 0; i < Points; i++)
            {
                Vector3 dir = _baseDirs[i];
                // Heights come from the last projection; they drift from the real floor until the
                // next Project.
                float baseH = _pts[i].y;   // zachowana wysokość, bez ponownego raycastu
                _pts[i] = new Vector3(center.x + dir.x * radius, baseH, center.z + dir.z * radius);
            }
            _lr.SetPositions(_pts);
            _lastRadius = radius;
        }

        /// Czy ostatnie rzutowanie było wykonane bez realnej zmiany pozycji/promienia; jeżeli nie,
        /// rzutowanie zostanie powtórzone po chwili.
        private bool _settled;

        private void Project(Vector3 center, float radius)
        {
            // When a surface plane is reported, the ring lies on it and no floor raycasts run.
            _planar = MagiaSurfaceRing.SurfaceFor(center, out _planarCenter, out _planarNormal);
            if (_planar)
            {
                for (int i = 0; i < Points; i++)
                {
                    float a = i * (2f * Mathf.PI / Points);
                    // Directions are filled here too, so ApplyScaledRadius works after a planar
                    // projection.
                    _baseDirs[i] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    _pts[i]      = MagiaSurfaceRules.RingPoint(_planarCenter, _planarNormal, radius, i, Points);
                }
                _lr.positionCount = Points;
                _lr.SetPositions(_pts);
                return;
            }

            // Cached once; 0 means not yet resolved.
            if (s_mask == 0)
                s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

            // Start promieni pod sufitem, jeżeli jest nisko nad środkiem.
            float top = center.y + 1.5f;
            // Casting down from above a low ceiling would hit the ceiling first, so rays start
            // just under it.
            if (Physics.Raycast(center + Vector3.up * 0.02f, Vector3.up, out RaycastHit ceiling, 1.5f, s_mask, QueryTriggerInteraction.Ignore))
                top = Mathf.Max(center.y + 0.02f, ceiling.point.y - 0.05f);

            // Example: radius 10 gives 1.5 + max(25, 20) = 26.5 m of reach below the start height.
            float rayLength = 1.5f + Mathf.Max(25f, radius * 2f);
            float fallbackY = center.y - 1.5f;
            float lastHitY = float.NaN;
            for (int i = 0; i < Points; i++)
            {
                float a = i * (2f * Mathf.PI / Points);
                float cos = Mathf.Cos(a);
                float sin = Mathf.Sin(a);
                _baseDirs[i] = new Vector3(cos, 0f, sin);
                float x = center.x + cos * radius;
                float z = center.z + sin * radius;
                Vector3 p;
                if (Physics.Raycast(new Vector3(x, top, z), Vector3.down, out RaycastHit floor, rayLength, s_mask, QueryTriggerInteraction.Ignore))
                {
                    p = floor.point + floor.normal * Lift;
                    lastHitY = p.y;
                }
                else
                {
                    // A point with no floor copies the previous hit's height, or 1.5 m below
                    // centre if none hit yet, so the loop has no gaps.
                    p = new Vector3(x, float.IsNaN(lastHitY) ? fallbackY : lastHitY, z);
                }
                _pts[i] = p;
            }
            _lr.positionCount = Points;
            _lr.SetPositions(_pts);
        }

        private bool Ensure()
        {
            if (_go != null) return true;
            // A missing shader is logged once; later calls return false without searching again.
            if (_failed) return false;
            Shader sh = FxUtil.FindTransparentShader(out _);
            if (sh == null)
            {
                _failed = true;
                RuneOfShelterPlugin.Log.LogWarning("Granica schronienia wyłączona – brak shadera.");
                return false;
            }
            _go = new GameObject("RuneOfShelter_" + _name);
            // The ring object survives scene loads and is removed only by Dispose.
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _lr = _go.AddComponent<LineRenderer>();
            _mat = new Material(sh) { name = "RuneOfShelter_" + _name };
            // Drawn just after the standard transparent queue, so the ring renders over other
            // transparent geometry.
            _mat.renderQueue = 3005;
            if (_mat.HasProperty("_MainTex")) _mat.mainTexture = Texture2D.whiteTexture;
            _lr.sharedMaterial = _mat;
            _lr.useWorldSpace = true;
            // Looping closes the circle between the last and first point.
            _lr.loop = true;
            _lr.positionCount = Points;
            _lr.startColor = _lr.endColor = Color.white;
            _lr.startWidth = _lr.endWidth = _width;
            _lr.numCapVertices = 2;
            _lr.numCornerVertices = 3;
            _lr.alignment = LineAlignment.View;
            _lr.textureMode = LineTextureMode.Stretch;
            _lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _lr.receiveShadows = false;
            _lr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            _lr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            _lr.allowOcclusionWhenDynamic = false;
            // Starts hidden; Show activates it after the points are set.
            _go.SetActive(false);
            return true;
        }
    }
}
