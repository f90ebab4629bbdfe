/*
 * Builds a screen-overlay charge wheel on demand and animates it through a small state machine:
 * Begin enters Charging, SetCharge, SetChargeTimed or SetPour update the shared charge, cap and
 * pour fields, and Cast or Cancel start an exit animation. Tick must be called every frame; it
 * reads those fields, drives fills, colors and scale from unscaled time, and hides the wheel when
 * an exit animation ends. The canvas, sprites and texts are created lazily by Ensure, only once
 * the font helper reports ready. Charge, cast and cancel events are also forwarded to
 * MagiaChargeFx whether or not the wheel is showing.
 */
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfRaidho
{
    /// <summary>
    /// Radial charge wheel for Raidho: a thin gold track + clockwise fill
    /// ring with a soft halo behind it, a radius readout, quarter ticks at
    /// 25/50/75/100% popping when charge crosses them, and one animation
    /// per phase: charging (Begin), Cast and Cancel.
    /// </summary>
    internal class RadialChargeUI
    {
        /// <summary>
        /// Sizes are in canvas units at the 1080p reference; a 56-unit ring has its edge 28 units
        /// from center, so ticks at 32 sit just outside it.
        /// </summary>
        private const float RingSize = 56f;
        private const float GlowSize = 72f;
        private const float TickRadius = 32f;
        private const float TickSize = 4.5f;

        private static readonly Color Gold = new Color(1.00f, 0.80f, 0.42f, 1f);
        private static readonly Color GoldBright = new Color(1.00f, 0.93f, 0.72f, 1f);
        private static readonly Color FlashColor = new Color(1.00f, 0.96f, 0.86f, 1f);
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f, 1f);

        private enum State { Hidden, Charging, Cast, Cancel }

        private GameObject _root;
        private RectTransform _group;
        private CanvasGroup _cg;
        private Image _track;
        private Image _glow;
        private Image _ring;
        /// <summary>
        /// Index i holds the tick for the (i+1)*25% threshold, and _tickPop[i] is that tick's pop
        /// progress from 0 to 1.
        /// </summary>
        private readonly Image[] _ticks = new Image[4];
        private readonly float[] _tickPop = new float[4];
        private TextMeshProUGUI _radiusText;
        private TextMeshProUGUI _hintText;
        /// <summary>
        /// Set once a font is confirmed on the radius text, letting ApplyFont skip later work.
        /// </summary>
        private bool _fontSet;

        private State _state = State.Hidden;
        private float _stateTime;
        private float _charge;
        /// <summary>
        /// Fill captured when Cast or Cancel starts, so the exit animation continues from where
        /// charging stopped.
        /// </summary>
        private float _startFillOnEnd;
        private bool _capped;
        // True when the held charge IS the buff's current strength — the
        // wheel stops filling and instead reads out the accumulated Eitr
        // and the multiplier.
        private bool _pourMode;

        /// <summary>
        /// False during the Cast and Cancel fade-outs even though the wheel is still drawn then.
        /// </summary>
        public bool IsVisible { get { return _state == State.Charging; } }

        public void Begin()
        {
            Ensure();
            // Ensure leaves _root null until the font is ready; state then stays Hidden, so every
            // other call does nothing.
            if (_root == null) { return; }
            _state = State.Charging;
            _stateTime = 0f;
            _charge = 0f;
            _pourMode = false;
            // Clearing the pops lets every tick pop again on the new charge.
            for (int i = 0; i < 4; i++) { _tickPop[i] = 0f; }
            ApplyFont();
            _root.SetActive(true);
            // The second call retries after activation; it costs little because ApplyFont returns
            // early once a font is set.
            ApplyFont();
        }

        public void SetCharge(float charge, float radius, float eitrCost, bool capped)
        {
            // Reported before the state check, so the shared effect sees the charge even when the
            // wheel is hidden.
            MagiaRuniczna.MagiaChargeFx.Report(
                MagiaRuniczna.MagiaRuneId.Raidho, charge);
            if (_state != State.Charging) { return; }
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            // Clearing pour mode here brings the ring back if a pour readout preceded this update.
            _pourMode = false;
            // Rich text is enabled in NewText, so the color tag renders; eitrCost 12.6 prints as
            // "13".
            string cost = capped
                ? $"<color=#FF6E5C>{eitrCost:0} {RuneCircleCore.PoolUnit}</color>"
                : $"{eitrCost:0} {RuneCircleCore.PoolUnit}";
            // The "0.#" format keeps at most one decimal: radius 4 shows "4 m", radius 3.46 shows
            // "3.5 m".
            _radiusText.text = $"{radius:0.#} m  •  {cost}";
        }

        /// <summary>
        /// Timed-mode charge readout — the wheel reports the held duration
        /// instead of the radius.
        /// </summary>
        public void SetChargeTimed(float charge, float durationSec, float eitrCost, bool capped)
        {
            MagiaRuniczna.MagiaChargeFx.Report(
                MagiaRuniczna.MagiaRuneId.Raidho, charge);
            if (_state != State.Charging) { return; }
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            _pourMode = false;
            string cost = capped
                ? $"<color=#FF6E5C>{eitrCost:0} {RuneCircleCore.PoolUnit}</color>"
                : $"{eitrCost:0} {RuneCircleCore.PoolUnit}";
            // Same readout as SetCharge, but with seconds: 2.0 shows "2 s".
            if (_radiusText != null) { _radiusText.text = $"{durationSec:0.#} s  •  {cost}"; }
        }

        /// <summary>
        /// Pour readout — the buff is live; the wheel shows the accumulated
        /// Eitr and the caster multiplier, and the hint is cleared.
        /// </summary>
        public void SetPour(float softFill, float pouredEitr, float mul,
            float radius, float ratePerSec)
        {
            if (_state != State.Charging) { return; }
            // Charge is no longer in play during a pour.
            _charge = 0f;
            _capped = false;
            _pourMode = true;
            // For example pouredEitr 37.4 and mul 1.5 print "37 … • ×1.5".
            _radiusText.text =
                $"{pouredEitr:0} {RuneCircleCore.PoolUnit}  •  ×{mul:0.0}";
            _hintText.text = "";
        }

        public void Cast()
        {
            // Forwarded even when the wheel is hidden, matching the charge reports.
            MagiaRuniczna.MagiaChargeFx.Cast();
            if (_root == null || _state == State.Hidden) { return; }
            _state = State.Cast;
            _stateTime = 0f;
            // Cast animates from this fill up to full.
            _startFillOnEnd = _charge;
            // Cast clears the hint at once; Cancel keeps it and fades it in the cancel color
            // instead.
            _hintText.text = "";
        }

        public void Cancel()
        {
            MagiaRuniczna.MagiaChargeFx.Cancel();
            if (_root == null || _state == State.Hidden) { return; }
            _state = State.Cancel;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
        }

        public void HideImmediate()
        {
            _state = State.Hidden;
            // Only deactivates the root; all objects stay built for the next Begin.
            if (_root != null && _root.activeSelf) { _root.SetActive(false); }
        }

        public void Tick()
        {
            if (_root == null || _state == State.Hidden) { return; }
            // Unscaled time keeps the wheel animating while game time is slowed or paused; the 0.1
            // s cap stops a long frame from skipping an animation in one step.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dt;
            float now = Time.unscaledTime;

            switch (_state)
            {
                case State.Charging:
                {
                    // The wheel draws itself in with one 180 ms ease-out pass.
                    float reveal = Mathf.Clamp01(_stateTime / 0.18f);
                    // Quadratic ease-out: at 90 ms reveal is 0.5, so alpha is 0.75 and scale is
                    // lerped 75% of the way from 0.88 to 1.
                    float a = 1f - (1f - reveal) * (1f - reveal);
                    bool capFlash = _charge >= 0.999f;
                    // A sine of -1..1 with a period of about 3.9 s, used to pulse scale, color and
                    // halo only at full charge.
                    float flash = capFlash ? Mathf.Sin(now * 1.6f) : 0f;
                    _cg.alpha = a;
                    // The ±2.5% pulse multiplies the reveal scale, so a capped wheel breathes
                    // between 0.975 and 1.025.
                    _group.localScale =
                        Vector3.one * (Mathf.Lerp(0.88f, 1f, a) * (1f + flash * 0.025f));

                    if (_pourMode)
                    {
                        // Charge is irrelevant now — the buff is live, so the
                        // ring, halo, track and ticks are hidden.
                        _ring.fillAmount = 0f;
                        _glow.fillAmount = 0f;
                        _ring.color = WithA(Gold, 0f);
                        _glow.color = WithA(Gold, 0f);
                        _track.color = WithA(Gold, 0f);
                        for (int i = 0; i < 4; i++)
                        {
                            _ticks[i].color = WithA(Gold, 0f);
                        }
                        _radiusText.color = WithA(GoldBright, 0.95f);
                        _hintText.text = "";
                        _hintText.color = WithA(GoldBright, 0f);
                        // Leaving here skips UpdateTicks, so tick scales keep their last values
                        // while hidden.
                        break;
                    }

                    // The ring follows the charge; near the cap it pins full
                    // and the gold pulses.
                    float f = _charge >= 0.97f ? 1f : _charge;
                    _ring.fillAmount = f;
                    _glow.fillAmount = f;

                    // Off the cap the blend grows with charge, e.g. 0.5 gives 0.175 toward bright
                    // gold; at the cap it swings between 0.6 and 1.0.
                    _ring.color = Color.Lerp(Gold, GoldBright,
                        capFlash ? (0.6f + 0.4f * (0.5f + 0.5f * flash)) : _charge * 0.35f);
                    // The cap flash takes precedence, so the red pulse only shows when capped
                    // below full charge.
                    if (_capped && !capFlash)
                    {
                        // Charge-capped: the ring pulses toward the cancel color.
                        float p = 0.5f + 0.5f * Mathf.Sin(now * 2.2f);
                        _ring.color = Color.Lerp(_ring.color,
                            CancelColor, 0.35f + 0.35f * p);
                    }
                    // Halo alpha rises from 0.12 at no charge to 0.20 near full, then pulses
                    // between 0.22 and 0.32 once capped.
                    _glow.color = WithA(Gold,
                        capFlash ? (0.22f + 0.10f * (0.5f + 0.5f * flash))
                                 : 0.12f + 0.08f * _charge);
                    _track.color = WithA(Gold, 0.10f);

                    _radiusText.color = WithA(GoldBright, 0.95f);
                    _hintText.text = "puść E / prawy przycisk myszy – anuluj";
                    _hintText.color = WithA(GoldBright, 0.38f);
                    UpdateTicks(dt, 1f);
                    break;
                }

                case State.Cast:
                {
                    // Cast: final fill to 100%, a near-white flash settling
                    // back to gold while the wheel grows and fades out.
                    float p = Mathf.Clamp01(_stateTime / 0.42f);
                    float fade = 1f - p;
                    // The fill finishes in the first quarter, about 105 ms: starting at 0.6, p =
                    // 0.125 gives 0.8.
                    _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f, Mathf.Clamp01(p * 4f));
                    _glow.fillAmount = _ring.fillAmount;

                    _group.localScale =
                        Vector3.one * Mathf.Lerp(1f, 1.55f, 1f - (1f - p) * (1f - p));

                    // At p = 0 fade is 1, so the ring starts at FlashColor and settles to
                    // GoldBright as fade reaches 0.
                    _ring.color = Color.Lerp(GoldBright, FlashColor, fade);
                    _glow.color = WithA(FlashColor, 0.70f * fade);
                    _track.color = WithA(Gold, 0.13f * fade);
                    // The 1.15 factor holds full opacity while fade is above about 0.87, roughly
                    // the first 55 ms.
                    _cg.alpha = Mathf.Clamp01(fade * 1.15f);
                    UpdateTicks(dt, fade);

                    // Hiding at the end returns the state to Hidden, so later Ticks return early.
                    if (p >= 1f) { HideImmediate(); }
                    break;
                }

                case State.Cancel:
                {
                    // Cancel: the ring turns to the cancel color, shrinks
                    // and fades out.
                    float p = Mathf.Clamp01(_stateTime / 0.32f);
                    // The ring reaches CancelColor by p = 1/3, about 107 ms into the 320 ms fade.
                    float col = Mathf.Clamp01(p * 3f);

                    // Fill and ticks are not updated here; they keep their charging values and
                    // fade with the canvas group.
                    _ring.color = Color.Lerp(Gold, CancelColor, col);
                    _glow.color = WithA(CancelColor, 0.30f * (1f - p));
                    _radiusText.color = WithA(CancelColor, 0.90f * (1f - p));
                    _hintText.color = WithA(CancelColor, 0.30f * (1f - p));
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, p);
                    _cg.alpha = 1f - p;

                    if (p >= 1f) { HideImmediate(); }
                    break;
                }
            }
        }

        /// <summary>
        /// Color is a struct, so only the local copy changes alpha.
        /// </summary>
        private static Color WithA(Color c, float a) { c.a = a; return c; }

        private void UpdateTicks(float dt, float alphaMul)
        {
            for (int i = 0; i < 4; i++)
            {
                float threshold = (i + 1) * 0.25f;
                // A tick is "on" the moment the charge reaches its quarter.
                bool lit = _charge >= threshold - 0.0005f;
                // Pop progress fills over 180 ms; dropping below the threshold resets it so the
                // tick pops again when re-crossed.
                if (lit) { _tickPop[i] = Mathf.Min(1f, _tickPop[i] + dt / 0.18f); }
                else { _tickPop[i] = 0f; }

                // A lit tick pops up to 1.35x and settles back to 1.0 over 180 ms.
                float s = lit ? 1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI) : 1f;
                _ticks[i].rectTransform.localScale = Vector3.one * s;

                // alphaMul lets Cast fade the ticks with the rest of the wheel.
                _ticks[i].color = lit
                    ? WithA(GoldBright, 0.95f * alphaMul)
                    : WithA(Gold, 0.32f * alphaMul);
            }
        }

        private void ApplyFont()
        {
            // Keeps retrying until the radius text actually holds a font.
            if (_fontSet && _radiusText != null && _radiusText.font != null) { return; }
            MagiaTmpFont.Apply(_radiusText, _hintText);
            if (_radiusText != null && _radiusText.font != null) { _fontSet = true; }
        }

        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            // Centered anchors and pivot make anchoredPosition an offset from the parent's center.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        private static Image NewImage(string name, Transform parent, Sprite sprite, float size, bool radial)
        {
            Image img = NewRect(name, parent, new Vector2(size, size), Vector2.zero)
                .gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            img.preserveAspect = true;
            // Radial images start empty and fill clockwise from the top, so 25% fill ends at the
            // right, where the first tick sits.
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

        private TextMeshProUGUI NewText(string name, Transform parent, Vector2 pos, float size, float height)
        {
            // Returns null when MagiaTmpFont.Add gives no component, leaving that text unset.
            TextMeshProUGUI t = MagiaTmpFont.Add(
                NewRect(name, parent, new Vector2(240f, height), pos).gameObject);
            if (t == null) { return null; }
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.Center;
            // The box is 240 units wide with no wrapping, so longer readouts overflow its sides.
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            t.richText = true;
            return t;
        }

        private void Ensure()
        {
            if (_root != null) { return; }
            // Without the font nothing is built, so each Begin retries until the font is ready.
            if (!MagiaTmpFont.Ready) { return; }

            _root = new GameObject("RuneOfRaidho_RadialCanvas");
            // Keeps the overlay alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            MagiaHudGate.RegisterOverlay(canvas);

            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Matching fully on height scales by screen height alone: a 720-pixel-high screen
            // gives a factor of 720/1080 ≈ 0.67.
            scaler.matchWidthOrHeight = 1f;

            _group = NewRect("Group", _root.transform, new Vector2(160f, 160f), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false;
            _cg.blocksRaycasts = false;
            // Starts transparent so nothing flashes before the first Tick sets the reveal alpha.
            _cg.alpha = 0f;

            // Radii and widths are given for a 256-pixel texture; the hairline is shared by track
            // and ring, the soft ring is the halo.
            Sprite hairline = MakeRingSprite("RoR_ring", 256, 118f, 2f, false, 0f);
            Sprite softRing = MakeRingSprite("RoR_glow", 256, 112f, 0f, true, 8.5f);
            Sprite diamond = MakeDiamondSprite("RoR_tick", 48);

            // Creation order is draw order, so the halo sits behind the track and the fill ring
            // draws on top.
            _glow = NewImage("Glow", _group, softRing, GlowSize, true);
            _track = NewImage("Track", _group, hairline, RingSize, false);
            _ring = NewImage("Ring", _group, hairline, RingSize, true);

            // Ticks run clockwise from the right: 25% right, 50% bottom, 75% left, 100% top,
            // matching the fill from the top.
            Vector2[] dirs = { Vector2.right, Vector2.down, Vector2.left, Vector2.up };
            for (int i = 0; i < 4; i++)
            {
                Image tick = NewImage("Tick" + ((i + 1) * 25), _group, diamond, TickSize, false);
                tick.rectTransform.anchoredPosition = dirs[i] * TickRadius;
                _ticks[i] = tick;
            }

            _radiusText = NewText("Radius", _group, new Vector2(0f, -46f), 18f, 22f);
            _hintText = NewText("Hint", _group, new Vector2(0f, -62f), 11f, 16f);

            // The root stays inactive until Begin shows it.
            _root.SetActive(false);
        }

        private static Sprite MakeRingSprite(string name, int size,
            float radius, float halfThickness, bool soft, float sigma)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear
            };
            Color32[] pixels = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            // Scale factor for parameters written for 256 pixels; at size 128 a radius of 118
            // becomes 59.
            float s = size / 256f;
            float r = radius * s;
            float th = halfThickness * s;
            // The floor avoids dividing by zero when sigma is 0, as for the hairline.
            float sig = Mathf.Max(0.001f, sigma * s);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    float a;
                    if (soft)
                    {
                        // Gaussian glow around the radius, fading to zero
                        // at the texture's edge.
                        a = Mathf.Exp(-((d - r) * (d - r)) / (2f * sig * sig));
                        // This factor reaches zero where d equals c, over a band of 6 scaled
                        // pixels inside the edge.
                        a *= Mathf.Clamp01((c - d) / (6f * s));
                    }
                    else
                    {
                        // Anti-aliased hairline with a calm ~2 px edge.
                        a = Mathf.Clamp01(th + 1.1f - Mathf.Abs(d - r));
                    }
                    // Pixels are white with shaped alpha, so each Image's color supplies the tint.
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }

            tex.SetPixels32(pixels);
            // Builds mipmaps for the trilinear filter and keeps the texture readable.
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }

        private static Sprite MakeDiamondSprite(string name, int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear
            };
            Color32[] pixels = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            // For a 48-pixel texture the diamond's half-diagonal is about 20.2 pixels.
            float half = size * 0.42f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Manhattan distance from the center gives diamond-shaped contours.
                    float m = Mathf.Abs(x - c) + Mathf.Abs(y - c);
                    // ~1.5 px anti-aliased diamond edge.
                    float a = Mathf.Clamp01((half - m) / 1.5f + 0.5f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }
    }
}
