/*
 * Draws a screen-space radial charge indicator driven by a small state machine. Begin enters
 * Charging, SetCharge or SetPour feed it values while charging, and Cast or Cancel start an exit
 * animation. Tick, called every frame, reads the shared _charge, _capped, _pourMode and _stateTime
 * to set fill, colour and scale, and hides the circle once an exit animation ends. Ensure builds
 * the canvas, images and text the first time Begin is called after the TMP font is ready; until
 * then every call does nothing except the MagiaChargeFx reports. The ring, glow and tick sprites
 * are drawn into textures in code.
 */
using System;
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfHealing
{
    // Radial charge circle shown while the cast button is held.
    //
    // The ring fills with the charge, four ticks mark 25/50/75/100%, and a counter below the
    // ring shows the circle's radius and Eitr cost (red when the cost is capped). At full
    // charge the ring pulses and grows slightly. In pour mode the ring stays empty and the
    // counter shows the poured Eitr and the radius. Releasing expands and dissolves the
    // circle; cancelling flashes it red, shrinks and fades it.
    //
    // Built in code (canvas + images); the ring, glow and tick sprites are generated
    // procedurally and the text uses the mod's TMP font.
    internal class RadialChargeUI
    {
        /// <summary>
        /// Sizes are in canvas units at the 1920x1080 reference. The ring sprite's band sits at
        /// 118/128 of its half-size, about 25.8 units on a 56-unit image, so ticks at radius 32 sit
        /// just outside the ring.
        /// </summary>
        private const float RingSize = 56f;
        private const float GlowSize = 72f;
        private const float TickRadius = 32f;
        private const float TickSize = 4.5f;

        private static readonly Color Gold = new Color(0.28f, 0.7f, 1f, 1f);
        private static readonly Color GoldBright = new Color(0.75f, 0.98f, 0.7f, 1f);
        private static readonly Color FlashColor = new Color(0.9f, 1f, 0.85f, 1f);
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f, 1f);

        private GameObject _root;
        private RectTransform _group;
        private CanvasGroup _cg;
        private Image _track;
        private Image _glow;
        private Image _ring;
        /// <summary>
        /// Index 0..3 maps to the 25/50/75/100% marks; _tickPop holds each tick's pop-animation
        /// progress from 0 to 1.
        /// </summary>
        private readonly Image[] _ticks = new Image[4];
        private readonly float[] _tickPop = new float[4];
        private TextMeshProUGUI _radiusText;
        private TextMeshProUGUI _hintText;
        // Set once the text has received its font.
        private bool _fontSet;

        /// <summary>
        /// Begin moves Hidden to Charging, Cast and Cancel move a visible circle into their exit
        /// animations, and each animation returns to Hidden when it finishes.
        /// </summary>
        private enum State { Hidden, Charging, Cast, Cancel }
        private State _state;
        private float _stateTime;
        // Shown glyph charge; Cast/Cancel animations start from it.
        private float _charge;
        /// <summary>
        /// Fill captured when Cast or Cancel starts; Cast animates from it up to a full ring.
        /// </summary>
        private float _startFillOnEnd;
        private bool _capped;
        // Pour mode: the ring stays empty and the counter shows the poured Eitr (set by SetPour).
        private bool _pourMode;
        // When set, replaces the cost in the counter. Cleared on Begin.
        internal string PoolText;
        /// <summary>
        /// False during the Cast and Cancel animations, even though the circle is still drawn.
        /// </summary>
        public bool IsVisible { get { return _state == State.Charging; } }

        public void Begin()
        {
            Ensure();
            // While the font is not ready the state stays Hidden, so the later calls return early.
            if (_root == null) return;
            _state = State.Charging;
            PoolText = null;
            _stateTime = 0f; _charge = 0f; _pourMode = false;
            // Clearing the pop progress lets each tick pop again as the new charge passes it.
            for (int i = 0; i < 4; i++) _tickPop[i] = 0f;
            ApplyFont();
            _root.SetActive(true);
            // ApplyFont returns at once when the font is already set, so this second call only
            // does work if the first left the radius text without a font.
            ApplyFont();
        }

        public void SetCharge(float charge, float radius, float eitrCost, bool capped)
        {
            // The report happens before the state check, so the effect receives the charge even
            // when the circle is hidden or not built.
            MagiaChargeFx.Report(MagiaRuneId.Berkano, charge);

            if (_state != State.Charging) return;
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            _pourMode = false;
            string berkanoRune = MagiaYLabelRules.Short(MagiaCastFlow.BerkanoOn);
            // Example: eitrCost 12.6 with radius 3.24 gives "3.2 m  •  13 <rune>", wrapped in red
            // when capped.
            string cost = capped
                ? $"<color=#FF6E5C>{eitrCost:0} {berkanoRune}</color>"
                : $"{eitrCost:0} {berkanoRune}";
            _radiusText.text = $"{radius:0.#} m  •  {cost}";
            // PoolText replaces the whole cost part, including its red capped colouring.
            if (PoolText != null)
                _radiusText.text = $"{radius:0.#} m  •  {PoolText}";
        }

        public void SetPour(float softFill, float pouredEitr, float mul, float radius,
            float ratePerSec)
        {
            if (_state != State.Charging) return;
            // Zeroing _charge means a Cast from pour mode starts its fill animation from an empty
            // ring.
            _charge = 0f; _capped = false; _pourMode = true;
            _radiusText.text =
                $"{pouredEitr:0} {RuneCircleCore.PoolUnit}  •  {radius:0.#} m";
            _hintText.text = "";
        }

        public void Cast()
        {
            MagiaChargeFx.Cast();
            if (_root == null || _state == State.Hidden) return;
            // Cast is accepted in any visible state, so it can interrupt a running Cancel
            // animation and restart from the captured fill.
            _state = State.Cast; _stateTime = 0f; _startFillOnEnd = _charge;
            _hintText.text = "";
        }

        public void Cancel()
        {
            MagiaChargeFx.Cancel();
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cancel; _stateTime = 0f; _startFillOnEnd = _charge;
        }

        public void HideImmediate()
        {
            _state = State.Hidden;
            // Works before the canvas exists; it skips any remaining animation.
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        public void Tick()
        {
            if (_root == null || _state == State.Hidden) return;

            // Unscaled time keeps the animations running when Time.timeScale changes, and the 0.1
            // s cap stops a long frame from jumping an animation to its end.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dt;
            float now = Time.unscaledTime;

            switch (_state)
            {
                case State.Charging:
                {
                    // Fade-in with a small grow so the circle doesn't pop; at full charge
                    // the ring pulses softly and slightly increases its size.
                    float enter = Mathf.Clamp01(_stateTime / 0.18f);
                    // Quadratic ease-out over 0.18 s. At 0.09 s enter is 0.5, u is 0.75, and the
                    // scale factor is 0.97.
                    float u = 1f - (1f - enter) * (1f - enter);
                    bool maxed = _charge >= 1f - 0.001f;
                    // cap swings between -1 and 1, so at full charge the scale pulses by ±2.5%.
                    float cap = maxed ? Mathf.Sin(now * 4.2f) : 0f;
                    _cg.alpha = u;
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f, u) * (1f + cap * 0.025f));

                    // Pour mode: an empty ring, only the counter is shown.
                    if (_pourMode)
                    {
                        _ring.fillAmount = 0f; _glow.fillAmount = 0f;
                        _ring.color = WithA(Gold, 0f); _glow.color = WithA(Gold, 0f);
                        _track.color = WithA(Gold, 0f);
                        for (int i = 0; i < 4; i++) _ticks[i].color = WithA(Gold, 0f);
                        _radiusText.color = WithA(GoldBright, 0.95f);
                        _hintText.text = "";
                        _hintText.color = WithA(GoldBright, 0f);
                        break;
                    }
                    // Near-full charge closes the ring completely.
                    float fill = _charge >= 0.97f ? 1f : _charge;
                    _ring.fillAmount = fill;
                    _glow.fillAmount = fill;
                    // At maximum the ring lifts toward the bright colour in time with the pulse.
                    _ring.color = Color.Lerp(Gold, GoldBright, maxed ? 0.6f + 0.4f * (0.5f + 0.5f * cap) : _charge * 0.35f);
                    // At maximum the pulse takes precedence, so a capped cost only shimmers while
                    // the charge is below full.
                    if (_capped && !maxed)
                    {
                        // Capped cost below maximum: the ring shimmers toward the cancel colour.
                        float shimmer = 0.5f + 0.5f * Mathf.Sin(now * 6f);
                        _ring.color = Color.Lerp(_ring.color, CancelColor, 0.35f + 0.35f * shimmer);
                    }
                    _glow.color = WithA(Gold, maxed ? 0.22f + 0.10f * (0.5f + 0.5f * cap) : 0.12f + 0.08f * _charge);
                    _track.color = WithA(Gold, 0.10f);

                    _radiusText.color = WithA(GoldBright, 0.95f);
                    // Rewritten every frame because pour mode, Cast and SetPour clear it.
                    _hintText.text = "prawy przycisk myszy – anuluj";
                    _hintText.color = WithA(GoldBright, 0.38f);
                    UpdateTicks(dt, 1f);
                    break;
                }

                case State.Cast:
                {
                    // Release: the ring snaps to full, the circle expands and dissolves outward.
                    float t = Mathf.Clamp01(_stateTime / 0.42f);
                    float u = 1f - t;
                    _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f, Mathf.Clamp01(t * 4f));
                    _glow.fillAmount = _ring.fillAmount;
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 1.55f, 1f - (1f - t) * (1f - t));
                    _ring.color = Color.Lerp(GoldBright, FlashColor, u);
                    _glow.color = WithA(FlashColor, 0.70f * u);
                    _track.color = WithA(Gold, 0.13f * u);
                    _cg.alpha = Mathf.Clamp01(u * 1.15f);
                    UpdateTicks(dt, u);
                    if (t >= 1f) HideImmediate();
                    break;
                }

                case State.Cancel:
                {
                    // Cancel flashes red for a moment, then the ring shrinks and fades.
                    float t = Mathf.Clamp01(_stateTime / 0.32f);
                    float u = Mathf.Clamp01(t * 3f);
                    _ring.color = Color.Lerp(Gold, CancelColor, u);
                    _glow.color = WithA(CancelColor, 0.30f * (1f - t));
                    _radiusText.color = WithA(CancelColor, 0.90f * (1f - t));
                    _hintText.color = WithA(CancelColor, 0.30f * (1f - t));
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, t);
                    _cg.alpha = 1f - t;
                    if (t >= 1f) HideImmediate();
                    break;
                }
            }
        }

        /// <summary>
        /// Color is a struct, so the argument is a copy and the caller's colour is untouched.
        /// </summary>
        private static Color WithA(Color c, float a) { c.a = a; return c; }

        // ----------------------------------------------------------------- ticks
        private void UpdateTicks(float dt, float alphaMul)
        {
            for (int i = 0; i < 4; i++)
            {
                // The thresholds are 0.25, 0.5, 0.75 and 1.0, with a small tolerance so float
                // charge values that land just below a mark still light it.
                float v = (i + 1) * 0.25f;
                bool lit = _charge >= v - 0.0005f;
                // The pop lasts 0.18 s. The scale follows sin over 0..π, peaking at 1.35 halfway
                // and settling back to 1, and an unlit tick resets to 0.
                _tickPop[i] = lit ? Mathf.Min(1f, _tickPop[i] + dt / 0.18f) : 0f;
                float s = lit ? 1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI) : 1f;
                _ticks[i].rectTransform.localScale = Vector3.one * s;
                _ticks[i].color = lit ? WithA(GoldBright, 0.95f * alphaMul)
                                       : WithA(Gold, 0.32f * alphaMul);
            }
        }

        // ----------------------------------------------------------------- canvas
        // Applies the mod's TMP font until the text has one.
        private void ApplyFont()
        {
            // The radius text's font is the only one checked; once it is set, later calls skip
            // MagiaTmpFont.Apply.
            if (_fontSet && _radiusText != null && _radiusText.font != null) return;
            MagiaTmpFont.Apply(new TMP_Text[] { _radiusText, _hintText });
            if (_radiusText != null && _radiusText.font != null) _fontSet = true;
        }

        /// <summary>
        /// Centre anchors and pivot make pos an offset from the parent's centre.
        /// </summary>
        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        private static Image NewImage(string name, Transform parent, Sprite sprite,
            float size, bool radial)
        {
            // raycastTarget is off so the images never catch clicks, and preserveAspect keeps the
            // square sprites circular.
            Image img = NewRect(name, parent, new Vector2(size, size), Vector2.zero).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            img.preserveAspect = true;
            if (radial)
            {
                // A radial fill from the top, clockwise, starting empty; SetCharge and Tick drive
                // fillAmount.
                img.type = Image.Type.Filled;
                img.fillMethod = Image.FillMethod.Radial360;
                img.fillOrigin = (int)Image.Origin360.Top;
                img.fillClockwise = true;
                img.fillAmount = 0f;
            }
            return img;
        }

        private TextMeshProUGUI NewText(string name, Transform parent, Vector2 pos, float size, float height)
        {
            // Returns null when MagiaTmpFont.Add gives nothing. The 240-unit, no-wrap box lets
            // longer counter text overflow sideways.
            TextMeshProUGUI t = MagiaTmpFont.Add(NewRect(name, parent, new Vector2(240f, height), pos).gameObject);
            if (t == null) return null;
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.Center;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            t.richText = true;
            return t;
        }

        private void Ensure()
        {
            if (_root != null) return;

            // The panel is only built once the mod's TMP font is ready.
            if (!MagiaTmpFont.Ready) return;

            _root = new GameObject("RuneOfKenaz_RadialCanvas");
            // The root survives scene loads, so once built it is reused and Ensure returns early
            // from then on.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            MagiaHudGate.RegisterOverlay(canvas);
            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A match value of 1 scales by screen height, so at 2560x1440 everything is 1.333
            // times its reference size.
            scaler.matchWidthOrHeight = 1f;

            _group = NewRect("Group", _root.transform, new Vector2(160f, 160f), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false; _cg.blocksRaycasts = false; _cg.alpha = 0f;

            // Procedural images: the ring (a thin circular band), a soft glow ring,
            // and a diamond-shaped tick.
            Sprite ringSprite = MakeRingSprite("RoK_ring", 256, 118f, 2.0f, false, 0f);
            Sprite glowSprite = MakeRingSprite("RoK_glow", 256, 112f, 0f, true, 8.5f);
            Sprite tickSprite = MakeDiamondSprite("RoK_tick", 48);

            // Sibling order sets draw order: glow behind track behind ring, with ticks and text on
            // top.
            _glow = NewImage("Glow", _group, glowSprite, GlowSize, true);
            _track = NewImage("Track", _group, ringSprite, RingSize, false);
            _ring = NewImage("Ring", _group, ringSprite, RingSize, true);

            // Four small ticks every 25%.
            Vector2[] dirs = { Vector2.right, Vector2.down, Vector2.left, Vector2.up };
            for (int i = 0; i < 4; i++)
            {
                Image tick = NewImage("Tick" + ((i + 1) * 25), _group, tickSprite, TickSize, false);
                tick.rectTransform.anchoredPosition = dirs[i] * TickRadius;
                _ticks[i] = tick;
            }

            _radiusText = NewText("Radius", _group, new Vector2(0f, -46f), 18f, 22f);
            _hintText = NewText("Hint", _group, new Vector2(0f, -62f), 11f, 16f);

            // Kept inactive until Begin shows it.
            _root.SetActive(false);
        }

        // ----------------------------------------------------------------- sprites
        // Ring: an antialiased circular band, or a soft gaussian halo.
        private static Sprite MakeRingSprite(string name, int size, float radius,
            float halfThickness, bool soft, float sigma)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear
            };
            Color32[] px = new Color32[size * size];
            // The parameters are given for a 256-pixel sprite, and s rescales them for other
            // sizes. center lands between pixels for even sizes, so the shape stays symmetric.
            float center = (size - 1) * 0.5f;
            float s = size / 256f;
            float r = radius * s;
            float thick = halfThickness * s;
            float sg = Mathf.Max(0.001f, sigma * s);
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float d = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                float a;
                if (soft)
                {
                    // A Gaussian halo of sigma 8.5 around radius 112. The edge factor fades it to
                    // zero over the last 6 pixels before the sprite's inscribed circle.
                    float z = (d - r) / sg;
                    a = Mathf.Exp(-(z * z) / 2f);
                    // fade out near the very edge of the sprite, so there are no hard corners
                    a *= Mathf.Clamp01((center - d) / (6f * s));
                }
                else
                {
                    // With halfThickness 2, alpha is full within 2.1 pixels of radius 118 and
                    // falls linearly to zero at 3.1 pixels.
                    a = Mathf.Clamp01(thick + 1.1f - Mathf.Abs(d - r));
                }
                px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
            }
            tex.SetPixels32(px);
            // Generates mipmaps for the trilinear filter and keeps the texture readable.
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        // Tick: a small diamond with soft antialiased edges.
        private static Sprite MakeDiamondSprite(string name, int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear
            };
            Color32[] px = new Color32[size * size];
            float center = (size - 1) * 0.5f;
            float r = size * 0.42f;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // The sum of absolute offsets is the L1 distance, whose contours are diamonds.
                float d = Mathf.Abs(x - center) + Mathf.Abs(y - center);
                // With size 48, r is 20.16. Alpha is 1 up to d = r - 0.75, about 19.4, and 0
                // beyond r + 0.75, about 20.9, giving a 1.5-pixel soft edge.
                float a = Mathf.Clamp01((r - d) / 1.5f + 0.5f);
                px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
            }
            tex.SetPixels32(px);
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
