/*
 * Draws a screen-centred radial charge meter on an overlay canvas that it builds itself, and
 * animates it through a small state machine: hidden, charging, a cast burst and a cancel fade.
 * Begin builds the canvas lazily, only once the TMP font helper reports ready, and then enters
 * charging. While charging, one of the Set* methods supplies the fill and the label text. Cast or
 * Cancel starts a timed exit animation. Tick must run every frame: it reads the shared state, fill
 * and cap flag to drive colour, scale and alpha, and it hides the root when an exit animation
 * ends.
 */
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfNaudiz
{
    // HUD Runy Naudiz – okrągły pierścień ładowania na środku ekranu, ze znacznikami ćwierci ładowania
    // i etykietami (promień/czas + koszt, podpowiedź).
    internal class RadialChargeUI
    {
        /// <summary>
        /// Sizes are in canvas units at the 1920x1080 reference resolution; TickRadius 32 exceeds
        /// half of RingSize (28), so the ticks sit just outside the ring.
        /// </summary>
        private const float RingSize = 56f;       // kontur (track + ring)
        private const float GlowSize = 72f;       // poświata
        private const float TickRadius = 32f;     // promień znaczników ¼ ładowania
        private const float TickSize = 4.5f;

        /// <summary>
        /// Cast and Cancel are timed exit animations that both end in HideImmediate.
        /// </summary>
        private enum State { Hidden, Charging, Cast, Cancel }

        // paleta zgodna z fragmentem runicznym
        private static readonly Color Gold = new Color(1f, 0.80f, 0.42f, 1f);
        private static readonly Color GoldBright = new Color(1f, 0.93f, 0.72f, 1f);
        private static readonly Color FlashColor = new Color(1f, 0.96f, 0.86f, 1f);
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f, 1f);

        /// <summary>
        /// Stays null until Ensure succeeds; every other UI reference below is valid only after
        /// that.
        /// </summary>
        private GameObject _root;
        private RectTransform _group;
        private CanvasGroup _cg;
        private Image _track, _glow, _ring;
        private readonly Image[] _ticks = new Image[4];
        /// <summary>
        /// Per-tick pop progress from 0 to 1, reset to 0 whenever that tick's charge threshold is
        /// not reached.
        /// </summary>
        private readonly float[] _tickPop = new float[4];
        private TextMeshProUGUI _radiusText, _hintText;
        private bool _fontSet;

        private State _state = State.Hidden;
        private float _stateTime;
        private float _charge;
        /// <summary>
        /// Fill captured when Cast or Cancel is called, so the cast animation can grow the ring
        /// from where charging stopped.
        /// </summary>
        private float _startFillOnEnd;
        private bool _capped;
        /// <summary>
        /// Set only by SetPour; every other setter clears it.
        /// </summary>
        private bool _pourMode;
        /// <summary>
        /// Null makes Tick show the default hint; SetLabel stores "" instead of null, which
        /// suppresses the default text.
        /// </summary>
        private string _customHint;

        /// <summary>
        /// False during the cast and cancel animations even though the meter is still on screen.
        /// </summary>
        public bool IsVisible => _state == State.Charging;

        public void Begin()
        {
            // If the font isn't ready, Ensure leaves _root null, the state stays Hidden, and later
            // setters and Tick do nothing until a later Begin succeeds.
            Ensure();
            if (_root == null) return;

            _state = State.Charging;
            _stateTime = 0f;
            _charge = 0f;
            _pourMode = false;
            _customHint = null;
            for (var i = 0; i < 4; i++) _tickPop[i] = 0f;
            // Called both before and after activation; once the radius label has a font, the
            // second call returns immediately.
            ApplyFont();
            _root.SetActive(true);
            // ustaw czcionkę ponownie po aktywacji
            ApplyFont();
        }

        public void SetCharge(float charge, float radius, float eitrCost, bool capped)
        {
            // The report runs before the state check, so it fires even when the meter is not
            // charging.
            MagiaChargeFx.Report(MagiaRuneId.Naudiz, charge);
            if (_state != State.Charging) return;
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            _pourMode = false;
            // A capped cost is wrapped in a rich-text colour tag, which works because NewText
            // enables richText. For example, radius 6.5 and cost 30.4 uncapped give "6.5 m  •  30
            // " followed by the pool unit.
            var costKind = capped
                ? $"<color=#FF6E5C>{eitrCost:0} {RuneCircleCore.PoolUnit}</color>"
                : $"{eitrCost:0} {RuneCircleCore.PoolUnit}";
            _radiusText.text = $"{radius:0.#} m  •  {costKind}";
        }

        // Wariant czasowy: etykieta pokazuje liczbę sekund zamiast promienia.
        public void SetChargeTimed(float charge, float durationSec, float eitrCost, bool capped)
        {
            MagiaChargeFx.Report(MagiaRuniczna.MagiaRuneId.Naudiz, charge);
            if (_state != State.Charging) return;
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            _pourMode = false;
            var costKind = capped
                ? $"<color=#FF6E5C>{eitrCost:0} {RuneCircleCore.PoolUnit}</color>"
                : $"{eitrCost:0} {RuneCircleCore.PoolUnit}";
            // Same as SetCharge, except that the duration is shown in seconds, so 12 gives "12 s".
            if (_radiusText) _radiusText.text = $"{durationSec:0.#} s  •  {costKind}";
        }

        // Wariant dowolny: main = linia główna, hint = podpowiedź pod spodem.
        public void SetLabel(float fill, string main, string hint, bool capped = false)
        {
            if (_state != State.Charging) return;
            _charge = Mathf.Clamp01(fill);
            _capped = capped;
            _pourMode = false;
            // Only Begin resets the hint back to null.
            _customHint = hint ?? "";
            if (_radiusText) _radiusText.text = main ?? "";
        }

        // Wariant przelewania eitru: etykieta pokazuje przelany eitr i mnożnik.
        // Bez ticków ani pulsu – przelewanie jest ciągłe.
        public void SetPour(float softFill, float pouredEitr, float mul, float radius, float ratePerSec)
        {
            if (_state != State.Charging) return;
            // With fill at zero and pour mode on, Tick hides the ring, glow, track and ticks and
            // returns before UpdateTicks.
            _charge = 0f; // pierścień zgaszony
            _capped = false;
            _pourMode = true;
            // For example, 42.6 poured at multiplier 1.5 reads "43 … ×1.5".
            _radiusText.text = $"{pouredEitr:0} {RuneCircleCore.PoolUnit}  •  ×{mul:0.0}";
            _hintText.text = "";
        }

        public void Cast()
        {
            // The effect call runs even when the meter is hidden.
            MagiaChargeFx.Cast();
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cast;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
            // Cast clears the hint, while Cancel keeps the hint text and fades it out in red.
            _hintText.text = "";
        }

        public void Cancel()
        {
            MagiaChargeFx.Cancel();
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cancel;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
        }

        /// <summary>
        /// Also works before Ensure has built anything; setting Hidden makes Tick stop.
        /// </summary>
        public void HideImmediate()
        {
            _state = State.Hidden;
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        public void Tick()
        {
            if (_root == null || _state == State.Hidden) return;

            // Unscaled time keeps the animation running regardless of Time.timeScale, and the 0.1
            // s cap stops a frame hitch from skipping most of an animation.
            var dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dt;
            var t = Time.unscaledTime;

            switch (_state)
            {
                case State.Charging:
                {
                    // Fades in over 0.18 s with an ease-out quad. At 0.09 s the raw value 0.5
                    // eases to 0.75, giving a scale of 0.97 between 0.88 and 1.
                    var fadeIn = Mathf.Clamp01(_stateTime / 0.18f);
                    var eased = 1f - (1f - fadeIn) * (1f - fadeIn); // ease-out quad
                    // At full charge, breath oscillates at 4.2 rad/s and pulses the scale by
                    // ±2.5%.
                    var full = _charge >= 0.999f;
                    var breath = full ? Mathf.Sin(t * 4.2f) : 0f;

                    _cg.alpha = eased;
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f, eased) * (1f + breath * 0.025f));

                    if (_pourMode)
                    {
                        // w trybie przelewania pierścień i znaczniki są ukryte, widać tylko etykietę
                    _ring.fillAmount = 0f;
                    _glow.fillAmount = 0f;
                    _ring.color = WithA(Gold, 0f);
                    _glow.color = WithA(Gold, 0f);
                    _track.color = WithA(Gold, 0f);
                    for (var i = 0; i < 4; i++) _ticks[i].color = WithA(Gold, 0f);
                    _radiusText.color = WithA(GoldBright, 0.95f);
                    _hintText.text = "";
                    _hintText.color = WithA(GoldBright, 0f);
                    return;
                    }

                    // The ring closes visually from 0.97, but colour and breathing wait for the
                    // 0.999 "full" threshold. At 0.98 the ring is closed but not yet breathing.
                    var fill = _charge >= 0.97f ? 1f : _charge;
                    _ring.fillAmount = fill;
                    _glow.fillAmount = fill;

                    // Below full, the blend factor is charge × 0.35 (0.175 at half charge); at
                    // full it oscillates between 0.6 and 1.
                    _ring.color = Color.Lerp(Gold, GoldBright,
                        full ? 0.6f + 0.4f * (0.5f + 0.5f * breath) : _charge * 0.35f);
                    // When capped and not full, the ring pulses toward the cancel red, between 35%
                    // and 70% at 6 rad/s.
                    if (_capped && !full)
                    {
                        var pulse = 0.5f + 0.5f * Mathf.Sin(t * 6f);
                        _ring.color = Color.Lerp(_ring.color, CancelColor, 0.35f + 0.35f * pulse);
                    }

                    _glow.color = WithA(Gold, full ? 0.22f + 0.10f * (0.5f + 0.5f * breath) : 0.12f + 0.08f * _charge);
                    _track.color = WithA(Gold, 0.10f);

                    _radiusText.color = WithA(GoldBright, 0.95f);
                    _hintText.text = _customHint ?? "prawy przycisk myszy – anuluj";
                    _hintText.color = WithA(GoldBright, 0.38f);
                    UpdateTicks(dt, 1f);
                    break;
                }

                case State.Cast:
                {
                    // The cast lasts 0.42 s. The fill reaches 1 in its first quarter (about 0.105
                    // s) while the group grows, with ease-out, to 1.55×.
                    var u = Mathf.Clamp01(_stateTime / 0.42f);
                    var a = 1f - u;

                    // ring jumps to full fast, then expands and dissolves
                    _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f, Mathf.Clamp01(u * 4f));
                    _glow.fillAmount = _ring.fillAmount;
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 1.55f, 1f - (1f - u) * (1f - u));

                    _ring.color = Color.Lerp(GoldBright, FlashColor, a);
                    _glow.color = WithA(FlashColor, 0.7f * a);
                    _track.color = WithA(Gold, 0.13f * a);
                    // The 1.15 factor keeps the group fully opaque while a ≥ 0.87, which covers
                    // roughly the first 13% of the animation.
                    _cg.alpha = Mathf.Clamp01(a * 1.15f);
                    UpdateTicks(dt, a);

                    if (u >= 1f) { HideImmediate(); return; }
                    break;
                }

                case State.Cancel:
                {
                    // The cancel lasts 0.32 s and reaches full red after a third of that. Fill and
                    // ticks stay frozen while the group shrinks to 0.72× and fades out.
                    var u = Mathf.Clamp01(_stateTime / 0.32f);
                    var toRed = Mathf.Clamp01(u * 3f);

                    _ring.color = Color.Lerp(Gold, CancelColor, toRed);
                    _glow.color = WithA(CancelColor, 0.30f * (1f - u));
                    _radiusText.color = WithA(CancelColor, 0.90f * (1f - u));
                    _hintText.color = WithA(CancelColor, 0.30f * (1f - u));
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, u);
                    _cg.alpha = 1f - u;

                    if (u >= 1f) HideImmediate();
                    break;
                }
            }
        }

        /// <summary>
        /// Color is a struct, so changing the parameter leaves the caller's static palette colour
        /// untouched.
        /// </summary>
        private static Color WithA(Color c, float a)
        {
            c.a = a;
            return c;
        }

        // znaczniki ćwierci ładowania: zapalają się z krótkim "pyknięciem"
        private void UpdateTicks(float dt, float alphaMul)
        {
            // Thresholds are 0.25, 0.5, 0.75 and 1.0, less a 0.0005 tolerance, so a charge of
            // 0.9996 still lights the last tick.
            for (var i = 0; i < 4; i++)
            {
                var threshold = (i + 1) * 0.25f;
                var triggered = _charge >= threshold - 0.0005f;
                // Pop progress runs from 0 to 1 over 0.18 s, and the scale 1 + 0.35·sin(πp) peaks
                // at 1.35 halfway. Falling below the threshold resets it, so crossing again pops
                // again.
                _tickPop[i] = triggered ? Mathf.Min(1f, _tickPop[i] + dt / 0.18f) : 0f;

                var popScale = triggered ? 1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI) : 1f;
                _ticks[i].rectTransform.localScale = Vector3.one * popScale;
                _ticks[i].color = triggered
                    ? WithA(GoldBright, 0.95f * alphaMul)
                    : WithA(Gold, 0.32f * alphaMul);
            }
        }

        /// <summary>
        /// Retries on each call until the radius label actually has a font assigned.
        /// </summary>
        private void ApplyFont()
        {
            if (_fontSet && _radiusText != null && _radiusText.font != null) return;
            MagiaTmpFont.Apply(_radiusText, _hintText);
            if (_radiusText != null && _radiusText.font != null) _fontSet = true;
        }

        // --- construction ---

        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            // Passing false to SetParent keeps local values; with centre anchors and pivot, pos is
            // an offset from the parent's centre.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        /// <summary>
        /// Radial images fill clockwise from the top and start empty; raycastTarget is off so the
        /// HUD never intercepts clicks.
        /// </summary>
        private static Image NewImage(string name, Transform parent, Sprite sprite, float size, bool radial)
        {
            var img = NewRect(name, parent, new Vector2(size, size), Vector2.zero).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            img.preserveAspect = true;
            if (radial)
            {
                img.type = Image.Type.Filled;
                img.fillMethod = Image.FillMethod.Radial360;
                img.fillOrigin = (int)Image.Origin360.Top;
                img.fillClockwise = true;
                img.fillAmount = 0f;
            }

            return img;
        }

        /// <summary>
        /// Returns null if the font helper adds no text component. The fixed 240-unit width uses no
        /// wrapping and overflow mode, so long labels spill past the box rather than wrap.
        /// </summary>
        private TextMeshProUGUI NewText(string name, Transform parent, Vector2 pos, float size, float height)
        {
            var go = NewRect(name, parent, new Vector2(240f, height), pos).gameObject;
            var t = MagiaTmpFont.Add(go);
            if (t == null) return null;
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.Center;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            t.richText = true;
            return t;
        }

        /// <summary>
        /// Builds everything at most once; without a ready TMP font it returns and leaves _root
        /// null, so a later Begin tries again.
        /// </summary>
        private void Ensure()
        {
            if (_root != null) return;
            if (!MagiaTmpFont.Ready) return; // bez gotowej czcionki TMP nie budujemy UI

            _root = new GameObject("RuneOfNaudiz_RadialCanvas");
            UnityEngine.Object.DontDestroyOnLoad(_root);

            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            MagiaHudGate.RegisterOverlay(canvas);
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // With a match value of 1, the UI scales with screen height only.
            scaler.matchWidthOrHeight = 1f;

            // pierścień + etykiety w jednej grupie skalowanej razem (puls, wybuch)
            _group = NewRect("Group", _root.transform, new Vector2(160f, 160f), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false;
            _cg.blocksRaycasts = false;
            _cg.alpha = 0f;

            // Textures are drawn at 256 px. The hard track has radius 118 of the 128 px half-size;
            // the glow is a soft band at radius 112 with sigma 8.5.
            var trackSprite = MakeRingSprite("RoM_ring", 256, 118f, 2f, false, 0f);
            var glowSprite = MakeRingSprite("RoM_glow", 256, 112f, 0f, true, 8.5f);
            var tickSprite = MakeDiamondSprite("RoM_tick", 48);

            _glow = NewImage("Glow", _group, glowSprite, GlowSize, true);
            _track = NewImage("Track", _group, trackSprite, RingSize, false);
            // The ring reuses the track sprite and is created after it, so it draws on top; the
            // glow is created first and sits behind both.
            _ring = NewImage("Ring", _group, trackSprite, RingSize, true);

            // Fill starts at the top and runs clockwise, so it passes right at 25%, bottom at 50%,
            // left at 75% and top at 100%. That matches the order of these directions and the tick
            // names.
            var tickDirs = new[] { Vector2.right, Vector2.down, Vector2.left, Vector2.up };
            for (var i = 0; i < 4; i++)
            {
                var tick = NewImage("Tick" + ((i + 1) * 25), _group, tickSprite, TickSize, false);
                tick.rectTransform.anchoredPosition = tickDirs[i] * TickRadius;
                _ticks[i] = tick;
            }

            // Both labels sit below the ring, at 46 and 62 units under the centre.
            _radiusText = NewText("Radius", _group, new Vector2(0f, -46f), 18f, 22f);
            _hintText = NewText("Hint", _group, new Vector2(0f, -62f), 11f, 16f);

            // The canvas starts inactive; Begin activates it.
            _root.SetActive(false);
        }

        // --- sprite drawing ---

        private static Sprite MakeRingSprite(string name, int size, float radius, float halfThickness, bool soft,
            float sigma)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;

            var px = new Color32[size * size];
            var c = (size - 1) * 0.5f;
            // s rescales radius, thickness and sigma, which are given for a 256 px texture, to the
            // actual size.
            var s = size / 256f;
            var r = radius * s;
            var ht = halfThickness * s;
            // Keeps sigma above zero so the soft branch never divides by zero.
            var sig = Mathf.Max(0.001f, sigma * s);

            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                float alpha;
                if (soft)
                {
                    // A Gaussian band around radius r, multiplied by a fade over the last 6 px
                    // before the texture edge so the glow is not cut off at the border.
                    alpha = Mathf.Exp(-((d - r) * (d - r)) / (2f * sig * sig));
                    alpha *= Mathf.Clamp01((c - d) / (6f * s));
                }
                else
                {
                    // A hard band: with a half-thickness of 2, alpha is full within 2.1 px of r
                    // and falls to 0 at 3.1 px, giving about a 1 px anti-aliased edge.
                    alpha = Mathf.Clamp01(ht + 1.1f - Mathf.Abs(d - r));
                }

                px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }

            tex.SetPixels32(px);
            // Regenerates mipmaps to match the trilinear filtering and keeps the texture readable.
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u,
                SpriteMeshType.FullRect);
        }

        private static Sprite MakeDiamondSprite(string name, int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;

            var px = new Color32[size * size];
            var c = (size - 1) * 0.5f;
            var r = size * 0.42f;
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                // Manhattan distance from the centre gives a diamond shape; for 48 px, r is 20.16.
                var dist = Mathf.Abs(x - c) + Mathf.Abs(y - c);
                // Alpha ramps across 1.5 px and is 0.5 exactly at the diamond's edge.
                var alpha = Mathf.Clamp01((r - dist) / 1.5f + 0.5f);
                px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }

            tex.SetPixels32(px);
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u,
                SpriteMeshType.FullRect);
        }
    }
}
