/*
 * Draws a screen-space radial charge meter: Begin builds the overlay lazily through Ensure and
 * enters the charging state, SetCharge or SetPour update the stored charge and text, and Tick,
 * called once per frame, animates whichever state is current. Cast and Cancel freeze the current
 * fill and start a short exit animation that ends in HideImmediate, which returns the meter to
 * Hidden. All sprites are generated in code once and the canvas survives scene loads, so one
 * instance serves every charge. If the TMP font is not ready when Begin runs, nothing is built and
 * the meter stays hidden until a later Begin succeeds.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MagiaRuniczna;

namespace RuneOfJeran
{
    // Okrągły wskaźnik ładowania runy Jeran: wypełnienie, ticki co 25%, koszt i promień pod łukiem.
    internal class RadialChargeUI
    {
        /// <summary>
        /// Sizes are canvas units at the 1080-pixel reference height; the ring's drawn radius is 56
        /// × 118/256 ≈ 25.8 units, so ticks at 32 units sit just outside it, near the glow band at
        /// 72 × 112/256 ≈ 31.5.
        /// </summary>
        private const float RingSize = 56f;
        private const float GlowSize = 72f;
        private const float TickRadius = 32f;
        private const float TickSize = 4.5f;

        /// <summary>
        /// Tick does nothing only in Hidden; Cast and Cancel are timed exit animations that return
        /// to Hidden on their own.
        /// </summary>
        private enum State { Hidden, Charging, Cast, Cancel }

        /// <summary>
        /// One tick per quarter of charge in order 25%, 50%, 75%, 100%; _tickPop holds each tick's
        /// 0..1 pop progress and drops to 0 whenever that tick goes unlit.
        /// </summary>
        private readonly Image[] _ticks = new Image[4];
        private readonly float[] _tickPop = new float[4];

        private static readonly Color Gold = new Color(1f, 0.80f, 0.42f, 1f);
        private static readonly Color GoldBright = new Color(1f, 0.93f, 0.72f, 1f);
        private static readonly Color FlashColor = new Color(1f, 0.96f, 0.86f, 1f);
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f, 1f);

        private GameObject _root;
        private RectTransform _group;
        private CanvasGroup _cg;
        private Image _track, _glow, _ring;
        private TextMeshProUGUI _radiusText;
        private TextMeshProUGUI _hintText;
        private bool _fontSet;

        private State _state = State.Hidden;
        private float _stateTime;
        private float _charge;          // 0..1
        private float _startFillOnEnd;  // zamrożone wypełnienie w chwili cast/cancel
        private bool _capped;
        private bool _pourMode;         // tryb wzrostu Jerana zamiast ładowania

        /// <summary>
        /// When set, replaces the cost part of the radius line in SetCharge; Begin clears it, so it
        /// lasts one charge.
        /// </summary>
        internal string PoolText;

        /// <summary>
        /// True only while charging, so the meter already counts as not visible during the cast and
        /// cancel fade-outs.
        /// </summary>
        public bool IsVisible { get { return _state == State.Charging; } }

        public void Begin()
        {
            // Ensure leaves _root null while the font is not ready, and Begin then returns with
            // the state still Hidden.
            Ensure();
            if (_root == null) return;
            _state = State.Charging;
            PoolText = null;
            _stateTime = 0f;
            _charge = 0f;
            _pourMode = false;
            for (int i = 0; i < 4; i++) _tickPop[i] = 0f;
            // ApplyFont returns early once the radius text holds a font, so calling it both before
            // and after activation costs little.
            ApplyFont();
            _root.SetActive(true);
            ApplyFont(); // odporność na reanimację przy spawnie TMP
        }

        public void SetCharge(float charge, float radius, float eitrCost, bool capped)
        {
            // The effect report comes before the state check, so it runs even while the meter is
            // hidden or fading out.
            MagiaChargeFx.Report(MagiaRuneId.Jeran, charge);
            if (_state != State.Charging) return;
            // Clearing _pourMode here means any charge update switches the display back from
            // growth mode.
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            _pourMode = false;
            var J = MagiaYLabelRules.Short(MagiaCastFlow.JeranOn);
            var costStr = capped
                ? string.Format("<color=#FF6E5C>{0:0} {1}</color>", eitrCost, J) // kolor ostrzegawczy bez zmiany jednostki
                : string.Format("{0:0} {1}", eitrCost, J);
            _radiusText.text = string.Format("{0:0.#} m  •  {1}", radius, costStr);
            // A non-null PoolText overrides the computed cost, including the capped warning
            // colour; the radius uses "0.#", so 12.0 shows as "12 m" and 7.46 as "7.5 m".
            if (PoolText != null) _radiusText.text = string.Format("{0:0.#} m  •  {1}", radius, PoolText);
        }

        // Tryb wzrostu Jerana: pierścień ukryty, widoczna tylko wlana pojemność
        public void SetPour(float softFill, float pouredEitr, float mul, float radius, float ratePerSec)
        {
            if (_state != State.Charging) return;
            // The stored charge is zeroed, so a Cast from this mode starts its fill animation from
            // empty.
            _charge = 0f; _capped = false;
            _pourMode = true;
            _radiusText.text = string.Format("<color=#A8E86A>Jeran</color> — wzrost · {0:0} {1}", pouredEitr, RuneCircleCore.PoolUnit);
            _hintText.text = "";
        }

        public void Cast()
        {
            MagiaChargeFx.Cast();
            // The effect call runs in any state; the UI part is rejected only in Hidden, so a Cast
            // during a running exit animation restarts it.
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cast;
            _stateTime = 0f;
            // Frozen because the Cast branch of Tick animates the fill from this value up to full.
            _startFillOnEnd = _charge;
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

        public void HideImmediate()
        {
            _state = State.Hidden;
            // Only deactivates; the built objects are kept for the next Begin.
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        public void Tick()
        {
            if (_root == null || _state == State.Hidden) return;
            // Unscaled time keeps the animation running while the game is paused or slowed; the
            // 0.1 s cap stops one long frame from skipping the fade-in or a tick pop in a single
            // jump.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dt;

            switch (_state)
            {
                case State.Charging:
                    float fadeIn = Mathf.Clamp01(_stateTime / 0.18f);
                    // Ease-out over 0.18 s: at 0.09 s the raw 0.5 becomes 1 − 0.25 = 0.75.
                    fadeIn = 1f - (1f - fadeIn) * (1f - fadeIn); // ease-out
                    bool full = _charge >= 0.999f;
                    // The pulse runs only at full charge, at 4.2 rad/s (about 0.67 Hz), and scales
                    // the group by up to ±2.5%.
                    float pulse = full ? Mathf.Sin(Time.unscaledTime * 4.2f) : 0f;

                    _cg.alpha = fadeIn;
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f, fadeIn) * (1f + pulse * 0.025f));

                    if (_pourMode)
                    {
                        // w trybie wzrostu pierścień i ticki są niewidoczne, zostaje tylko tekst
                        _ring.fillAmount = 0f;
                        _glow.fillAmount = 0f;
                        _ring.color = WithA(Gold, 0f);
                        _glow.color = WithA(Gold, 0f);
                        _track.color = WithA(Gold, 0f);
                        for (int i = 0; i < 4; i++) _ticks[i].color = WithA(Gold, 0f);
                        _radiusText.color = WithA(GoldBright, 0.95f);
                        _hintText.text = "";
                        _hintText.color = WithA(GoldBright, 0f);
                        break;
                    }

                    // From 0.97 the ring is drawn closed so no thin gap remains, while the colour
                    // and pulse still wait for 0.999.
                    float ratio = _charge >= 0.97f ? 1f : _charge;
                    _ring.fillAmount = ratio;
                    _glow.fillAmount = ratio;
                    _ring.color = Color.Lerp(Gold, GoldBright, full ? 0.6f + 0.4f * (0.5f + 0.5f * pulse) : _charge * 0.35f);
                    // Capped but not full: the ring is pulled 35% to 70% toward red at 6 rad/s,
                    // about 0.95 Hz.
                    if (_capped && !full)
                    {
                        float pulseRed = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f);
                        _ring.color = Color.Lerp(_ring.color, CancelColor, 0.35f + 0.35f * pulseRed);
                    }
                    // Glow alpha rises from 0.12 at empty to 0.20 near full, then pulses between
                    // 0.22 and 0.32 once full.
                    _glow.color = WithA(Gold, full ? 0.22f + 0.10f * (0.5f + 0.5f * pulse) : 0.12f + 0.08f * _charge);
                    _track.color = WithA(Gold, 0.10f);
                    _radiusText.color = WithA(GoldBright, 0.95f);
                    _hintText.text = "prawy przycisk myszy – anuluj";
                    _hintText.color = WithA(GoldBright, 0.38f);
                    // Charging passes 1; the Cast branch passes its fade factor so the ticks fade
                    // together with the ring.
                    UpdateTicks(dt, 1f);
                    break;

                case State.Cast:
                    // Cast lasts 0.42 s; the fill reaches full in the first quarter via t·4, e.g.
                    // starting from 0.6 it is 0.8 at t = 0.125, while the group eases out to 1.55×
                    // and the colours fade.
                    float t = Mathf.Clamp01(_stateTime / 0.42f);
                    float k = 1f - t;
                    _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f, Mathf.Clamp01(t * 4f));
                    _glow.fillAmount = _ring.fillAmount;
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 1.55f, 1f - (1f - t) * (1f - t));
                    _ring.color = Color.Lerp(GoldBright, FlashColor, k);
                    _glow.color = WithA(FlashColor, 0.7f * k);
                    _track.color = WithA(Gold, 0.13f * k);
                    // Alpha is k·1.15 clamped, so the meter stays fully opaque until t ≈ 0.13 and
                    // reaches zero exactly at the end.
                    _cg.alpha = Mathf.Clamp01(k * 1.15f);
                    UpdateTicks(dt, k);
                    // Returning to Hidden here is what stops further Tick work.
                    if (t >= 1f) HideImmediate();
                    break;

                case State.Cancel:
                    // Cancel lasts 0.32 s; the ring turns fully red in the first third while the
                    // group shrinks to 0.72× and alpha falls linearly.
                    float tc = Mathf.Clamp01(_stateTime / 0.32f);
                    float toRed = Mathf.Clamp01(tc * 3f);
                    _ring.color = Color.Lerp(Gold, CancelColor, toRed);
                    _glow.color = WithA(CancelColor, 0.3f * (1f - tc));
                    _radiusText.color = WithA(CancelColor, 0.9f * (1f - tc));
                    _hintText.color = WithA(CancelColor, 0.3f * (1f - tc));
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, tc);
                    // bez czerwonego rozbłysku – ostry zanik
                    _cg.alpha = 1f - tc;
                    if (tc >= 1f) HideImmediate();
                    break;
            }
        }

        /// <summary>
        /// Color is a struct, so only the local copy is changed and the caller's colour stays as it
        /// was.
        /// </summary>
        private static Color WithA(Color c, float a) { c.a = a; return c; }

        // próg ticka z luźnym epsilonem 0.0005
        private void UpdateTicks(float dt, float alphaMul)
        {
            for (int i = 0; i < 4; i++)
            {
                // Thresholds are 0.25, 0.50, 0.75 and 1.0; the margin means a charge of 0.9996
                // still lights the last tick.
                float th = (i + 1) * 0.25f;
                bool lit = _charge >= th - 0.0005f;
                // Pop progress reaches 1 in 0.18 s, and sin(π·p) grows the tick to 1.35× halfway
                // before settling back to 1×.
                _tickPop[i] = lit ? Mathf.Min(1f, _tickPop[i] + dt / 0.18f) : 0f;
                float scale = lit ? 1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI) : 1f;
                _ticks[i].rectTransform.localScale = Vector3.one * scale;
                _ticks[i].color = lit ? WithA(GoldBright, 0.95f * alphaMul) : WithA(Gold, 0.32f * alphaMul);
            }
        }

        // Czcionka nakładana ponownie, dopóki tekst nie ma jej przypisanej.
        private void ApplyFont()
        {
            // The check requires the font to still be assigned, not just _fontSet, so a font that
            // was lost is applied again.
            if (_fontSet && _radiusText != null && _radiusText.font != null) return;
            MagiaTmpFont.Apply(new[] { _radiusText, _hintText });
            if (_radiusText != null && _radiusText.font != null) _fontSet = true;
        }

        // ── budowa overlaya ──────────────────────────────────────────────────
        private void Ensure()
        {
            // Returns both when already built and when the font is not ready, so callers must
            // check _root afterwards.
            if (_root != null) return;
            if (!MagiaTmpFont.Ready) return;
            _root = new GameObject("RuneOfJeran_RadialCanvas");
            // Kept across scene loads, so one build serves all later charges.
            Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            MagiaHudGate.RegisterOverlay(canvas); // bramka HUD
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Matching fully on height: at 1440 pixels tall every size is 1440/1080 ≈ 1.33× its
            // listed value.
            scaler.matchWidthOrHeight = 1f;

            _group = NewRect("Group", _root.transform, new Vector2(160, 160), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false;
            _cg.blocksRaycasts = false;
            // The group starts transparent and never takes input, so the fade-in starts from
            // nothing and the meter never blocks clicks.
            _cg.alpha = 0f;

            var ringSprite = MakeRingSprite("RoJ_ring", 256, 118f, 2f, false, 0f);
            var glowSprite = MakeRingSprite("RoJ_glow", 256, 112f, 0f, true, 8.5f);
            var tickSprite = MakeDiamondSprite("RoJ_tick", 48);

            // Creation order is draw order: glow behind, then the static track, then the filling
            // ring, then ticks and text on top.
            _glow = NewImage("Glow", _group, glowSprite, GlowSize, true);
            // Track and ring share one sprite; only the ring is radial-filled, so the faint full
            // track shows behind it.
            _track = NewImage("Track", _group, ringSprite, RingSize, false);
            _ring = NewImage("Ring", _group, ringSprite, RingSize, true);

            // Ticks go right, bottom, left, top; with the fill running clockwise from the top, 25%
            // ends at the right tick, 50% at the bottom, and so on.
            Vector2[] dirs = { Vector2.right, Vector2.down, Vector2.left, Vector2.up };
            for (int i = 0; i < 4; i++)
            {
                var tick = NewImage("Tick" + ((i + 1) * 25).ToString(), _group, tickSprite, TickSize, false);
                tick.rectTransform.anchoredPosition = dirs[i] * TickRadius;
                _ticks[i] = tick;
            }

            _radiusText = NewText("Radius", _group, new Vector2(0, -46), 14f, 14f);
            _hintText = NewText("Hint", _group, new Vector2(0, -62), 14f, 14f);

            // Built inactive; Begin activates it.
            _root.SetActive(false);
        }

        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Centre anchors and pivot make anchoredPosition an offset from the parent's centre.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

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
                // Fill starts at the top and runs clockwise, matching the tick layout.
                img.fillOrigin = (int)Image.Origin360.Top;
                img.fillClockwise = true;
                img.fillAmount = 0f;
            }
            return img;
        }

        // Tekst z czcionką dostarczoną przez MagiaTmpFont.
        private TextMeshProUGUI NewText(string name, Transform parent, Vector2 pos, float size, float height)
        {
            var go = NewRect(name, parent, new Vector2(240, height), pos).gameObject;
            var tmp = MagiaTmpFont.Add(go);
            // Leaves that text field null when MagiaTmpFont.Add returns none.
            if (tmp == null) return null;
            tmp.fontSize = size;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.raycastTarget = false;
            tmp.richText = true;
            return tmp;
        }

        // ── sprity proceduralne ──────────────────────────────────────────────
        private static Sprite MakeRingSprite(string name, int size, float radius, float halfThickness, bool soft, float sigma)
        {
            // Mipmaps with trilinear filtering keep the 256-pixel sprite smooth when drawn at only
            // 56 to 72 units.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            var px = new Color32[size * size];
            // c is the pixel-centre midpoint, 127.5 for 256; scale keeps radius, thickness and
            // blur proportional for other sizes.
            float c = (size - 1) * 0.5f;
            float scale = size / 256f;
            float r = radius * scale;
            float ht = halfThickness * scale;
            float sg = Mathf.Max(0.001f, sigma * scale);
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                float a;
                if (soft)
                {
                    // Soft mode: a Gaussian band around r, multiplied by a ramp that reaches zero
                    // at the texture edge so the halo is not cut off square.
                    a = Mathf.Exp(-((d - r) * (d - r)) / (2f * sg * sg));
                    a *= Mathf.Clamp01((c - d) / (6f * scale));
                }
                else
                {
                    // Hard mode: alpha 1 within ht + 0.1 px of the radius, then falling to 0 over
                    // one pixel; for ht = 2 a pixel 2.6 px off the circle gets 0.5.
                    a = Mathf.Clamp01(ht + 1.1f - Mathf.Abs(d - r));
                }
                px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255));
            }
            tex.SetPixels32(px);
            // Rebuilds mipmaps and keeps the texture readable.
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        private static Sprite MakeDiamondSprite(string name, int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            var px = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            float r = size * 0.42f;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Manhattan distance gives a diamond; alpha is 0.5 exactly on the edge r =
                // 0.42·size (20.16 px for 48) and ramps over 1.5 px for anti-aliasing.
                float d = Mathf.Abs(x - c) + Mathf.Abs(y - c);
                float a = Mathf.Clamp01((r - d) / 1.5f + 0.5f);
                px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255));
            }
            tex.SetPixels32(px);
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
