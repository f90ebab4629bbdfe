/*
 * Builds and animates a lazily created screen-space overlay that shows spell charge as a radial
 * gold ring, with four quarter ticks, a glow, a readout line and a hint line. Callers run Begin,
 * then SetCharge on each poll and Tick every frame, and end with Cast or Cancel. Cast and Cancel
 * start a short exit animation, and Tick hides the root when it finishes; HideImmediate skips it.
 * The public calls and Tick share _state, _stateTime, _charge and _startFillOnEnd, while the
 * context fields set by the caller pick the cost wording, the readout format and the hint. Sprites
 * are generated in code as white textures, so the Image colours supply all tinting.
 */
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfLight
{
    // Rune-charge display for the light spell: gold ring fill, quarter ticks that pop
    // when reached, soft glow that breathes at full, radius + cost readout, contextual
    // keybind hint. Cast = bright ring sweep + flash; cancel = brief red diminish.
    internal class RadialChargeUI
    {
        /// <summary>
        /// Hidden makes Tick do nothing; SetCharge updates only in Charging; Cast and Cancel are
        /// timed exits that end back in Hidden.
        /// </summary>
        private enum State { Hidden, Charging, Cast, Cancel }

        /// <summary>
        /// Sizes are canvas units under the 1920x1080 reference; with a 56-unit ring (radius 28), a
        /// TickRadius of 32 sits the ticks just outside the ring.
        /// </summary>
        private const float RingSize = 56f;
        private const float GlowSize = 72f;
        private const float TickRadius = 32f;
        private const float TickSize = 4.5f;

        private static readonly Color Gold = new Color(1f, 0.80f, 0.42f, 1f);
        private static readonly Color GoldBright = new Color(1f, 0.93f, 0.72f, 1f);
        private static readonly Color FlashColor = new Color(1f, 0.96f, 0.86f, 1f);
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f, 1f);

        /// <summary>
        /// Stays null until Ensure succeeds, and Begin, Cast, Cancel, HideImmediate and Tick all
        /// guard on it.
        /// </summary>
        private GameObject _root;
        private RectTransform _group;
        private CanvasGroup _cg;
        private Image _track, _glow, _ring;
        private readonly Image[] _ticks = new Image[4];
        /// <summary>
        /// Per-tick pop progress from 0 to 1; it returns to 0 whenever the charge drops below that
        /// tick's threshold and on Begin.
        /// </summary>
        private readonly float[] _tickPop = new float[4];
        private TextMeshProUGUI _radiusText, _hintText;
        private bool _fontSet;

        private State _state = State.Hidden;
        private float _stateTime;
        private float _charge;
        /// <summary>
        /// Fill captured when Cast or Cancel begins, so the cast sweep starts from the ring's
        /// current fill instead of jumping.
        /// </summary>
        private float _startFillOnEnd;
        private bool _capped;

        // Latest-call context, set by the orchestrator each poll.
        internal bool PlaceCircle;       // circle cast: hold = size, wheel = height
        internal bool Keep627;            // cast keeps the light by the player
        internal bool Extended627;        // the light also repels
        internal string PayCostText;     // overrides the cost readout when set
        internal bool PayY;              // charge cost is paid in Y
        // 0..1: overrides the displayed fill when set; -1 uses the charge.
        internal float PayProgress = -1f;

        /// <summary>
        /// If Ensure cannot build yet because the font is not ready, Begin returns with the state
        /// still Hidden, so SetCharge and Tick stay inert; a later Begin retries.
        /// </summary>
        public void Begin()
        {
            Ensure();
            if (_root == null) return;
            _state = State.Charging;
            _stateTime = 0f;
            _charge = 0f;
            for (int i = 0; i < 4; i++) _tickPop[i] = 0f;
            _root.SetActive(true);
            ApplyFont();
        }

        public void SetCharge(float charge, float radius, float eitrCost, bool capped,
                              float placeHeight = -1f, float shineSeconds = -1f)
        {
            // Reported before the state check, so the effect hook sees every charge value even
            // while this display is hidden.
            MagiaChargeFx.Report(MagiaRuniczna.MagiaRuneId.Light, charge);
            if (_state != State.Charging) return;
            // A PayProgress of zero or more replaces the real charge; the clamp keeps any value in
            // 0..1.
            _charge = Mathf.Clamp01(PayProgress >= 0f ? PayProgress : charge);
            _capped = capped;
            string word = (PayY || MagiaEnergyLabels.PourY) ? "Y" : "eitr";
            string cost;
            // A capped cost is wrapped in a colour tag, which renders only because NewText enables
            // rich text.
            if (capped)
                cost = $"<color=#FF6E5C>{eitrCost:0} {word}</color>";
            else
                cost = $"{eitrCost:0} {word}";
            // PayCostText replaces the whole cost string, including any capped colouring.
            if (PayCostText != null)
                cost = PayCostText;

            // Negative defaults mean the value was not supplied; shineSeconds wins over
            // placeHeight, which wins over the plain radius. Example: radius 2.46, cost 12.6 gives
            // "2.5 m  •  13 eitr".
            if (shineSeconds >= 0f)
            {
                string action = Keep627 ? "światło " : "pocisk ";
                _radiusText.text = action + $"{shineSeconds:0.0} s  •  {cost}" + (Extended627 ? " • odstraszanie" : "");
            }
            else if (placeHeight >= 0f)
                _radiusText.text = $"{radius:0.#} m  •  {cost}  •  wys. {placeHeight:0.#} m";
            else
                _radiusText.text = $"{radius:0.#} m  •  {cost}";
        }

        /// <summary>
        /// The effect hook is told even when nothing is shown; clearing the hint lets the ring
        /// sweep stand alone, whereas Cancel keeps the hint so it can fade red.
        /// </summary>
        public void Cast()
        {
            MagiaChargeFx.Cast();
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cast;
            _stateTime = 0f;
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

        /// <summary>
        /// Sets Hidden even when the root was never built; the activeSelf check avoids a redundant
        /// SetActive.
        /// </summary>
        public void HideImmediate()
        {
            _state = State.Hidden;
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        public void Tick()
        {
            if (_root == null || _state == State.Hidden) return;
            // Unscaled time keeps the animation running while the game time scale is zero; the 0.1
            // s cap stops a frame hitch from skipping the 0.18 s pop or finishing an exit in one
            // frame.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dt;
            // Absolute time drives the breathing and pulse, so their phase does not restart with
            // each state.
            float gt = Time.unscaledTime;

            switch (_state)
            {
                default:
                    return;
                case State.Charging:
                {
                    // Ease-out scale-in.
                    float t = Mathf.Clamp01(_stateTime / 0.18f);
                    // Quadratic ease-out: at t = 0.5 the ease is 0.75, reached 0.09 s into the
                    // 0.18 s scale-in.
                    float ease = 1f - (1f - t) * (1f - t);
                    // Full uses a stricter threshold than the fill snap below: at charge 0.98 the
                    // ring looks closed but does not breathe, and the last tick stays unlit.
                    bool full = _charge >= 0.999f;
                    float breathe = full ? Mathf.Sin(gt * 4.2f) : 0f;

                    _cg.alpha = ease;
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f, ease) * (1f + breathe * 0.025f));

                    // Fill snaps to 1 from 0.97 so the ring closes visually before the charge is
                    // exactly 1.
                    float fill = _charge >= 0.97f ? 1f : _charge;
                    _ring.fillAmount = fill;
                    _glow.fillAmount = fill;
                    // Passed arcs brighten with the fill; at full the arc breathes between
                    // gold and the bright tip.
                    _ring.color = Color.Lerp(Gold, GoldBright, full ? 0.6f + 0.4f * (0.5f + 0.5f * breathe) : _charge * 0.35f);
                    // The capped warning pulses only before full, blending 35 to 70 percent toward
                    // CancelColor with a period of about 1.05 s (2π/6).
                    if (_capped && !full)
                    {
                        float pulse = 0.5f + 0.5f * Mathf.Sin(gt * 6f);
                        _ring.color = Color.Lerp(_ring.color, CancelColor, 0.35f + 0.35f * pulse);
                    }
                    // Glow alpha runs 0.12 to 0.20 while filling and breathes between 0.22 and
                    // 0.32 at full.
                    _glow.color = WithA(Gold, full ? 0.22f + 0.10f * (0.5f + 0.5f * breathe) : 0.12f + 0.08f * _charge);
                    _track.color = WithA(Gold, 0.10f);
                    _radiusText.color = WithA(GoldBright, 0.95f);

                    // PlaceCircle takes precedence over Keep627; the chosen hint passes through
                    // MagiaHintDedup.Strip every frame.
                    _hintText.text = MagiaHintDedup.Strip(PlaceCircle
                        ? "Trzymaj, żeby powiększyć. Kółko ustawia wysokość. Prawy przycisk anuluje."
                        : Keep627
                            ? "Światło zostanie przy Tobie. Q + PPM rozprasza."
                            : "Puść: wyślij światło. PPM: zatrzymaj przy sobie. Q: odstraszanie.");
                    _hintText.color = WithA(GoldBright, 0.38f);

                    UpdateTicks(dt, 1f);
                    break;
                }
                case State.Cast:
                {
                    // The cast exit lasts 0.42 s, and the t * 4 below completes the sweep to full
                    // in the first quarter, about 0.105 s.
                    float t = Mathf.Clamp01(_stateTime / 0.42f);
                    float fade = 1f - t;

                    // Quick bright sweep to full, then fade out with a slight bloom.
                    _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f, Mathf.Clamp01(t * 4f));
                    _glow.fillAmount = _ring.fillAmount;
                    // Scale eases out from 1 to 1.55 over the same 0.42 s, giving the bloom.
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 1.55f, 1f - (1f - t) * (1f - t));
                    _ring.color = Color.Lerp(GoldBright, FlashColor, fade);
                    _glow.color = WithA(FlashColor, 0.7f * fade);
                    _track.color = WithA(Gold, 0.13f * fade);
                    // The 1.15 factor holds full opacity until fade drops below about 0.87 (t of
                    // 0.13) before fading.
                    _cg.alpha = Mathf.Clamp01(fade * 1.15f);
                    UpdateTicks(dt, fade);

                    // Hiding at the end returns the display to Hidden, so a later Begin is needed
                    // to show it again.
                    if (t >= 1f) HideImmediate();
                    break;
                }
                case State.Cancel:
                {
                    // The cancel exit lasts 0.32 s; the colour reaches full red at t = 1/3, about
                    // 0.107 s. Ticks are not updated here and keep their last look.
                    float t = Mathf.Clamp01(_stateTime / 0.32f);
                    float m = Mathf.Clamp01(t * 3f);
                    _ring.color = Color.Lerp(Gold, CancelColor, m);
                    _glow.color = WithA(CancelColor, 0.3f * (1f - t));
                    _radiusText.color = WithA(CancelColor, 0.9f * (1f - t));
                    _hintText.color = WithA(CancelColor, 0.3f * (1f - t));
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, t);
                    _cg.alpha = 1f - t;
                    if (t >= 1f) HideImmediate();
                    break;
                }
            }
        }

        /// <summary>
        /// Color is a struct, so only the local copy's alpha changes.
        /// </summary>
        private static Color WithA(Color c, float a) { c.a = a; return c; }

        /// <summary>
        /// Tick thresholds are 0.25, 0.5, 0.75 and 1.0 with a 0.0005 tolerance, so a charge of
        /// 0.9996 still lights the last tick.
        /// </summary>
        private void UpdateTicks(float dt, float alphaMul)
        {
            for (int i = 0; i < 4; i++)
            {
                float threshold = (i + 1) * 0.25f;
                bool passed = _charge >= threshold - 0.0005f;
                // Pop advances over 0.18 s once passed, and sin(pop·π) peaks at scale 1.35 at pop
                // 0.5 then settles back to 1.
                _tickPop[i] = passed ? Mathf.Min(1f, _tickPop[i] + dt / 0.18f) : 0f;
                float scale = passed ? 1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI) : 1f;
                _ticks[i].rectTransform.localScale = Vector3.one * scale;
                _ticks[i].color = passed ? WithA(GoldBright, 0.95f * alphaMul) : WithA(Gold, 0.32f * alphaMul);
            }
        }

        /// <summary>
        /// Retries on each Begin until the readout actually has a font, then stops calling
        /// MagiaTmpFont.Apply.
        /// </summary>
        private void ApplyFont()
        {
            if (_fontSet && _radiusText != null && _radiusText.font != null) return;
            MagiaTmpFont.Apply(_radiusText, _hintText);
            if (_radiusText != null && _radiusText.font != null) _fontSet = true;
        }

        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Centre anchors and pivot make each anchoredPosition an offset from the group centre.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        private static Image NewImage(string name, Transform parent, Sprite sprite, float size, bool radial)
        {
            var rt = NewRect(name, parent, new Vector2(size, size), Vector2.zero);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            img.preserveAspect = true;
            // Radial images fill clockwise from the top and start empty; the track is non-radial,
            // so it always shows the full ring behind.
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
            var rt = NewRect(name, parent, new Vector2(240f, height), pos);
            var t = MagiaTmpFont.Add(rt.gameObject);
            // Returns null when MagiaTmpFont.Add yields no text component.
            if (t == null) return null;
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.Center;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            // Rich text is required for the colour tag on capped costs.
            t.richText = true;
            return t;
        }

        private void Ensure()
        {
            // Builds the hierarchy once; it waits for MagiaTmpFont.Ready so the text elements can
            // be created.
            if (_root != null) return;
            if (!MagiaTmpFont.Ready) return;

            _root = new GameObject("RuneOfLight_RadialCanvas");
            // The canvas survives scene loads, so it is built only once per session.
            Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            MagiaHudGate.RegisterOverlay(canvas);
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A match of 1 scales by screen height alone.
            scaler.matchWidthOrHeight = 1f;

            _group = NewRect("Group", _root.transform, new Vector2(160f, 160f), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false;
            _cg.blocksRaycasts = false;
            _cg.alpha = 0f;

            // At size 256 the ring sits at radius 118 with half thickness 2; the glow is a soft
            // Gaussian band at 112 with sigma 8.5.
            var ringSprite = MakeRingSprite("RoL_ring", 256, 118f, 2f, false, 0f);
            var glowSprite = MakeRingSprite("RoL_glow", 256, 112f, 0f, true, 8.5f);
            var tickSprite = MakeDiamondSprite("RoL_tick", 48);

            // Creation order is draw order: the glow is behind, the dim track next, and the
            // filling ring on top.
            _glow = NewImage("Glow", _group, glowSprite, GlowSize, true);
            _track = NewImage("Track", _group, ringSprite, RingSize, false);
            _ring = NewImage("Ring", _group, ringSprite, RingSize, true);

            // Quarter ticks: right, bottom, left, top.
            var dirs = new Vector2[] { Vector2.right, Vector2.down, Vector2.left, Vector2.up };
            for (int i = 0; i < 4; i++)
            {
                // Names run Tick25 to Tick100, matching the thresholds in UpdateTicks.
                var t = NewImage("Tick" + ((i + 1) * 25), _group, tickSprite, TickSize, false);
                t.rectTransform.anchoredPosition = dirs[i] * TickRadius;
                _ticks[i] = t;
            }

            _radiusText = NewText("Radius", _group, new Vector2(0f, -48f), 18f, 24f);
            _hintText = NewText("Hint", _group, new Vector2(0f, -66f), 11f, 18f);

            // Kept inactive until Begin shows it.
            _root.SetActive(false);
        }

        // ---------- procedurally generated sprites ----------

        // Ring/glow sprite: white pixels with radial alpha; the Image colour supplies
        // the actual gold tint (keeps Radial360 fill working).
        private static Sprite MakeRingSprite(string name, int size, float radius, float halfThickness, bool soft, float sigma)
        {
            // Mipmaps with trilinear filtering keep the thin ring smooth when the 256 texture is
            // drawn at 56 units.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            var pixels = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            // Parameters are given for a 256 texture, and s rescales them for other sizes.
            float s = size / 256f;
            float r = radius * s;
            float ht = halfThickness * s;
            float sig = Mathf.Max(0.001f, sigma * s);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    float a;
                    if (soft)
                    {
                        float dd = d - r;
                        // Gaussian falloff around radius r.
                        a = Mathf.Exp(-(dd * dd) / (2f * sig * sig));
                        a *= Mathf.Clamp01((c - d) / (6f * s)); // fade before the corners
                    }
                    else
                    {
                        // Alpha is 1 within ht + 0.1 of the radius and falls linearly to 0 at ht +
                        // 1.1; with ht = 2 the ring is solid within 2.1 px and gone past 3.1 px.
                        float dist = Mathf.Abs(d - r);
                        a = Mathf.Clamp01(ht + 1.1f - dist); // ~2 px AA
                    }
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            // Rebuilds the mipmaps from the new pixels and keeps the texture readable.
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        private static Sprite MakeDiamondSprite(string name, int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            var pixels = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            float half = size * 0.42f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Manhattan distance from the centre makes the diamond shape.
                    float m = Mathf.Abs(x - c) + Mathf.Abs(y - c);
                    // For size 48, half = 20.16; alpha is 1 when m ≤ 19.41 and 0 when m ≥ 20.91,
                    // giving an edge about 1.5 px wide.
                    float a = Mathf.Clamp01((half - m) / 1.5f + 0.5f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
