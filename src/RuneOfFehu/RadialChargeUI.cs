using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfFehu
{
    /// <summary>
    /// Screen-center radial ring that visualizes Felda hold-charge.
    ///
    /// A thin gold ring fills clockwise from 12 o'clock as the player holds, brightens
    /// and pulses at full charge, is tinted red while the Eitr cost is capped, and on
    /// release the ring completes and the cluster grows and fades out. Built via UGUI + TMP
    /// at runtime.
    ///
    /// Visual style:
    ///  - Ring + glow are hand-rasterised ANTI-ALIASED sprites generated once at init:
    ///    a 256px sprite shown at ~56/72px on screen, so edges stay smooth with no Unity
    ///    UI outline needed. A Gaussian falloff around the ring radius gives a faint light
    ///    halo around the ring - an effect, not a stroke.
    ///  - Track is drawn at a lower alpha under the filling ring so the build-up moves
    ///    over a ghost circle.
    ///  - Radius + Eitr cost is a single gold line (the cost turns red while capped); a
    ///    dim hint sits below it.
    ///  - Four small 45-degree diamond ticks at 25/50/75/100% fill that light up as the
    ///    charge passes them.
    ///  - Stages: GROW while charging, cast SWEEP + fade, cancel SHRINK + fade.
    /// </summary>
    internal class RadialChargeUI
    {
        // ---------- Visual constants (centered on screen) ----------
        private const float RingSize = 56f;
        private const float GlowSize = 72f;
        /// <summary>
        /// The ring line sits at 118 of 256 px, so at 56 px on screen its radius is about 25.8 px;
        /// the glow peaks at 112/256 * 72 ≈ 31.5 px. Ticks at 32 px therefore sit just outside the
        /// ring, on the glow band.
        /// </summary>
        private const float TickRadius = 32f;
        private const float TickSize = 4.5f;

        // Single gold palette for the whole effect (no blue/cyan right).
        private static readonly Color Gold = new Color(1.0f, 0.80f, 0.42f, 1f);       // #FFCC6B primary
        private static readonly Color GoldBright = new Color(1.0f, 0.93f, 0.72f, 1f);        // full-charge glow / ticks
        private static readonly Color FlashColor = new Color(1.0f, 0.96f, 0.86f, 1f);        // cast wash-out
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f, 1f);      // capped / cancel accent

        private GameObject _root;              // screen-space canvas
        private RectTransform _group;          // radial cluster center (animated scale)
        private CanvasGroup _cg;               // visibility (fade)
        private Image _track;                  // faint ghost ring (under the fill)
        private Image _glow;                   // soft halo (full ring)
        private Image _ring;                   // charge ring (gold fill overlay)
        private readonly Image[] _ticks = new Image[4];               // charge-tick diamonds (25/50/75/100)
        private readonly float[] _tickPop = new float[4];             // per-tick reveal pop envelope
        private TextMeshProUGUI _radiusText;   // radius + cost line
        private TextMeshProUGUI _hintText;     // soft hint below (right mouse -> cancel)
        private bool _fontSet;

        private enum State { Hidden, Charging, Cast, Cancel }
        private State _state = State.Hidden;
        private float _stateTime;
        private float _charge;                 // current fill 0..1
        private float _startFillOnEnd;         // fill at the moment of cast/cancel (transition origin)
        private bool _capped;                  // Eitr cost capped (red accent)
        private bool _pourMode;                // hold-fill-release pouch pour (ring hidden, text only)

        /// <summary>Optional flow-state text shown instead of the Eitr cost; reset on
        /// each Begin.</summary>
        internal string PoolText;

        /// <summary>True while the Felda charging indicator should be drawn.</summary>
        public bool IsVisible => _state == State.Charging;

        // ---------- Public API ----------

        public void Begin()
        {
            Ensure();
            // Ensure builds nothing until MagiaTmpFont is ready; Begin then does nothing and a
            // later Begin tries again.
            if (_root == null)
            {
                return;
            }

            _state = State.Charging;
            PoolText = null;
            _stateTime = 0f;
            _charge = 0f;
            _pourMode = false;
            // Clearing the envelopes makes each tick pop again on this charge.
            for (int i = 0; i < _ticks.Length; i++)
            {
                _tickPop[i] = 0f;
            }

            // The font is only re-applied when it has not been set yet or got destroyed.
            ApplyFont();
            _root.SetActive(true);
            // A no-op when the first call assigned a font; otherwise it retries with the canvas
            // active.
            ApplyFont();
        }

        /// <param name="charge">Raw charge; it is reported as is and clamped to 0..1 for
        /// the ring fill.</param>
        public void SetCharge(float charge, float radius, float eitrCost, bool capped)
        {
            // Reported before the state check, so the raw value reaches MagiaChargeFx even when
            // the ring is not charging.
            MagiaChargeFx.Report(MagiaRuniczna.MagiaRuneId.Fehu, charge);
            if (_state != State.Charging)
            {
                return;
            }

            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            // A plain charge update leaves pour mode, so ring and ticks show again on the next
            // Tick.
            _pourMode = false;

            // The cost is shown in red while it is capped.
            string eitrPart = capped
                ? string.Format("<color=#FF6E5C>{0:0} {1}</color>", eitrCost, RuneCircleCore.PoolUnit)
                : string.Format("{0:0} {1}", eitrCost, RuneCircleCore.PoolUnit);
            // Radius gets at most one decimal and the cost none: radius 4.56 with cost 12.6 reads
            // "4.6 m  •  13 ...".
            _radiusText.text = string.Format("{0:0.#} m  •  {1}", radius, eitrPart);
            // When set, PoolText replaces the cost, including its red capped colouring.
            if (PoolText != null)
            {
                _radiusText.text = string.Format("{0:0.#} m  •  {1}", radius, PoolText);
            }
        }

        /// <summary>Pouch pour-fill: the ring stays empty and the center text shows the
        /// Eitr poured in so far together with the radius.</summary>
        public void SetPour(float softFill, float pouredEitr, float mul, float radius, float ratePerSec)
        {
            if (_state != State.Charging)
            {
                return;
            }
            _charge = 0f;
            _capped = false;
            _pourMode = true;

            // Poured Eitr without decimals, then the radius: 35.4 poured at 6.21 m reads "35 ...
            // •  6.2 m".
            _radiusText.text = string.Format("{0:0} {1}  •  {2:0.#} m", pouredEitr, RuneCircleCore.PoolUnit, radius);
            _hintText.text = "";
        }

        public void Cast()
        {
            // Fired before the state check, so the effect hook runs even when the ring is hidden
            // or was never built.
            MagiaChargeFx.Cast();
            // Any non-Hidden state is accepted, so a Cast also cuts into a running Cancel and
            // restarts the timer.
            if (_root == null || _state == State.Hidden)
            {
                return;
            }
            _state = State.Cast;
            _stateTime = 0f;
            // Kept so the cast sweep starts from the fill at release rather than from zero.
            _startFillOnEnd = _charge;
            _hintText.text = "";
        }

        public void Cancel()
        {
            // Fired before the state check, like Cast.
            MagiaChargeFx.Cancel();
            if (_root == null || _state == State.Hidden)
            {
                return;
            }
            _state = State.Cancel;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
        }

        public void HideImmediate()
        {
            _state = State.Hidden;
            if (_root != null && _root.activeSelf)
            {
                _root.SetActive(false);
            }
        }

        // Per-frame animation. Reads Time.unscaledDeltaTime so it stays smooth
        // regardless of time scale.
        public void Tick()
        {
            if (_root == null || _state == State.Hidden)
            {
                return;
            }
            // Capped at 0.1 s so a hitch or a resumed pause moves the fades and tick pops forward
            // by at most a tenth of a second instead of jumping to their end.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dt;
            // Unscaled time keeps the tremor and cap pulse moving while the game is paused or
            // slowed.
            float now = Time.unscaledTime;

            switch (_state)
            {
                case State.Charging:
                    // Quick fade-in on the first ~0.18 s (from invisible to visible) so
                    // the ring doesn't pop abruptly.
                    float fadeIn = Mathf.Clamp01(_stateTime / 0.18f);
                    float eased = 1f - (1f - fadeIn) * (1f - fadeIn);
                    // Full uses a tighter threshold than the 0.97 closed-ring snap below, so from
                    // 0.97 to 0.999 the ring is drawn closed but does not pulse yet and can still
                    // show the capped red.
                    bool full = _charge >= 0.999f;
                    // Gentle tremor of the cluster once the ring is full (ready to
                    // release), with a glow that swells and falls with the same beat.
                    float loadTremor = full ? Mathf.Sin(now * 4.2f) : 0f;
                    _cg.alpha = eased;
                    // Eased 0.88 to 1 growth times a ±2.5% tremor; sin(now * 4.2) beats about 0.67
                    // times per second.
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f, eased) * (1f + loadTremor * 0.025f));
                    if (_pourMode)
                    {
                        // Pour mode: ring, glow, track, ticks and hint are hidden; only
                        // the center text stays visible.
                        _ring.fillAmount = 0f;
                        _glow.fillAmount = 0f;
                        _ring.color = WithA(Gold, 0f);
                        _glow.color = WithA(Gold, 0f);
                        _track.color = WithA(Gold, 0f);
                        for (int i = 0; i < _ticks.Length; i++)
                        {
                            _ticks[i].color = WithA(Gold, 0f);
                        }
                        _radiusText.color = WithA(GoldBright, 0.95f);
                        _hintText.text = "";
                        _hintText.color = WithA(GoldBright, 0f);
                        break;
                    }
                    // Near-full charge (97% and up) is drawn as a closed ring.
                    float targetFill = _charge >= 0.97f ? 1f : _charge;
                    _ring.fillAmount = targetFill;
                    _glow.fillAmount = targetFill;
                    // Gold brightens with charge; at full charge it pulses with the
                    // cluster tremor. While capped the ring is pulled towards red.
                    _ring.color = Color.Lerp(Gold, GoldBright, full ? 0.6f + 0.4f * (0.5f + 0.5f * loadTremor) : _charge * 0.35f);
                    // The red blend swings between 0.35 and 0.70 about 0.95 times per second; it
                    // is skipped at full charge so the ready pulse stays gold.
                    if (_capped && !full)
                    {
                        float capPulse = 0.5f + 0.5f * Mathf.Sin(now * 6f);
                        _ring.color = Color.Lerp(_ring.color, CancelColor, 0.35f + 0.35f * capPulse);
                    }
                    // Glow alpha runs 0.12 to 0.20 over the charge, and 0.22 to 0.32 with the
                    // pulse at full.
                    _glow.color = WithA(Gold, full ? 0.22f + 0.10f * (0.5f + 0.5f * loadTremor) : 0.12f + 0.08f * _charge);
                    _track.color = WithA(Gold, 0.10f);
                    _radiusText.color = WithA(GoldBright, 0.95f);
                    _hintText.text = "prawy przycisk myszy – anuluj";
                    _hintText.color = WithA(GoldBright, 0.38f);

                    // Full tick alpha while charging; Cast passes its fade factor instead.
                    UpdateTicks(dt, 1f);
                    break;

                case State.Cast:
                    {
                        // Ring completes a full circle, the cluster grows out + fades.
                        float t = Mathf.Clamp01(_stateTime / 0.42f);
                        // Cast lasts 0.42 s: the ring closes in the first quarter (t * 4 reaches 1
                        // at about 0.105 s), the scale eases out to 1.55x, and the colour moves
                        // from the flash white at t = 0 to bright gold.
                        float inv = 1f - t;
                        _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f, Mathf.Clamp01(t * 4f));
                        _glow.fillAmount = _ring.fillAmount;
                        _group.localScale = Vector3.one * Mathf.Lerp(1f, 1.55f, 1f - (1f - t) * (1f - t));
                        _ring.color = Color.Lerp(GoldBright, FlashColor, inv);
                        _glow.color = WithA(FlashColor, 0.7f * inv);
                        _track.color = WithA(Gold, 0.13f * inv);
                        // The 1.15 gain holds alpha at 1 until inv falls below about 0.87, i.e.
                        // for roughly the first 0.055 s.
                        _cg.alpha = Mathf.Clamp01(inv * 1.15f);
                        // _charge no longer changes after release, so each tick keeps its lit
                        // state and only fades.
                        UpdateTicks(dt, inv);

                        // Back to Hidden, Tick stops doing work; only a new Begin shows the ring
                        // again.
                        if (t >= 1f)
                        {
                            HideImmediate();
                        }
                        break;
                    }

                case State.Cancel:
                    {
                        // Gold releases back: it turns red and the whole cluster
                        // shrinks, then fades.
                        float t = Mathf.Clamp01(_stateTime / 0.32f);
                        // Cancel lasts 0.32 s; the red accent is complete after a third of it
                        // (about 0.107 s) while scale and alpha use the whole span. The fill stays
                        // where it was and the ticks are not updated, so they fade with the canvas
                        // group.
                        float accent = Mathf.Clamp01(t * 3f);

                        _ring.color = Color.Lerp(Gold, CancelColor, accent);
                        _glow.color = WithA(CancelColor, 0.30f * (1f - t));
                        _radiusText.color = WithA(CancelColor, 0.9f * (1f - t));
                        _hintText.color = WithA(CancelColor, 0.30f * (1f - t));
                        _group.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, t);
                        _cg.alpha = 1f - t;

                        if (t >= 1f)
                        {
                            HideImmediate();
                        }
                        break;
                    }
            }
        }

        private static Color WithA(Color c, float a)
        {
            // Color is a struct, so the static palette colours are left unchanged.
            c.a = a;
            return c;
        }

        // 25/50/75/100% charge ticks: each lights at its own threshold, with a pop
        // (scale) the moment it's reached; unlit ticks stay dim.
        private void UpdateTicks(float dt, float alphaMul)
        {
            for (int i = 0; i < 4; i++)
            {
                float threshold = (i + 1) * 0.25f;
                // The 0.0005 slack lets a charge landing just under a quarter step through float
                // error, e.g. 0.24999, still light its tick.
                bool lit = _charge >= threshold - 0.0005f;
                // Pop envelope: 0..1 over ~0.18s the moment the tick is reached
                _tickPop[i] = lit ? Mathf.Min(1f, _tickPop[i] + dt / 0.18f) : 0f;
                // sin(pop * π) gives a 1 to 1.35 to 1 swell peaking at about 0.09 s; dropping
                // below the threshold resets the envelope, so the tick pops again when reached
                // again.
                float pop = lit ? 1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI) : 1f;

                RectTransform tickRt = _ticks[i].rectTransform;
                tickRt.localScale = Vector3.one * pop;
                _ticks[i].color = lit
                    ? WithA(GoldBright, 0.95f * alphaMul)
                    : WithA(Gold, 0.32f * alphaMul);
            }
        }

        // ---------- UGUI construction ----------

        private void ApplyFont()
        {
            // Applied once; re-applied only when the font asset has gone missing.
            if (_fontSet && _radiusText != null && _radiusText.font != null)
            {
                return;
            }
            MagiaTmpFont.Apply(_radiusText, _hintText);
            // _fontSet turns true only once a font is actually assigned, so a failed Apply is
            // retried on the next Begin.
            if (_radiusText != null && _radiusText.font != null)
            {
                _fontSet = true;
            }
        }

        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            Vector2 mid = new Vector2(0.5f, 0.5f);
            rt.anchorMin = mid;
            rt.anchorMax = mid;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        private static Image NewImage(string name, Transform parent, Sprite sprite, float size, bool radial)
        {
            GameObject go = NewRect(name, parent, new Vector2(size, size), Vector2.zero).gameObject;
            Image img = go.AddComponent<Image>();
            img.sprite = sprite;
            // Raycasts off so the overlay never takes clicks.
            img.raycastTarget = false;
            img.preserveAspect = true;
            if (radial)
            {
                // Only Glow and Ring are filled; Track stays a full circle.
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
            GameObject go = NewRect(name, parent, new Vector2(240f, height), pos).gameObject;
            TextMeshProUGUI tmp = MagiaTmpFont.Add(go);
            if (tmp == null)
            {
                return null;
            }
            tmp.fontSize = size;
            tmp.alignment = TextAlignmentOptions.Center;
            // Fixed 240 px box: long lines spill past it instead of wrapping.
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.raycastTarget = false;
            tmp.richText = true;
            return tmp;
        }

        private void Ensure()
        {
            if (_root != null)
            {
                return;
            }
            if (!MagiaTmpFont.Ready)
            {
                return;
            }

            _root = new GameObject("RuneOfFehu_RadialCanvas");
            // Kept across scene loads; Ensure skips building while _root is still set.
            Object.DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            MagiaHudGate.RegisterOverlay(canvas);

            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Matching height only: on a 2560x1440 screen every size here grows by 1440/1080 ≈
            // 1.33, so the 56 px ring is drawn at about 75 px.
            scaler.matchWidthOrHeight = 1f;

            // Radial cluster anchored at the crosshair (screen center).
            _group = NewRect("Group", _root.transform, new Vector2(160f, 160f), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false;
            _cg.blocksRaycasts = false;
            _cg.alpha = 0f;

            // Hand-rasterised anti-aliased sprites (see MakeRingSprite notes): 256px source
            // against ~56-72px on-screen rings, plus a soft glow halo.
            Sprite ringSprite = MakeRingSprite("RoF_ring", 256, 118f, 2f, false, 0f);
            // Radii are in 256 px sprite units: ring band at 118 with half-thickness 2, glow
            // centred at 112 with sigma 8.5.
            Sprite glowSprite = MakeRingSprite("RoF_glow", 256, 112f, 0f, soft: true, sigma: 8.5f);
            Sprite tickSprite = MakeDiamondSprite("RoF_tick", 48);

            // Glow first (widest), then the faint ghost ring, then the gold fill on top.
            _glow = NewImage("Glow", _group, glowSprite, GlowSize, true);
            // Ghost ring: full circle at low alpha so the building ring reads as light
            // moving over a faint track.
            _track = NewImage("Track", _group, ringSprite, RingSize, false);
            // Charge ring: starts empty; Radial360 + clockwise + Top origin fills it from
            // 12 o'clock going right.
            _ring = NewImage("Ring", _group, ringSprite, RingSize, true);

            // Charge ticks at 25/50/75/100%: 45-degree diamonds around the ring.
            Vector2[] tickDir = {
                Vector2.right, Vector2.down, Vector2.left, Vector2.up
            };
            // Ticks are created after the ring, so as later siblings they draw on top of it.
            for (int i = 0; i < 4; i++)
            {
                Image tick = NewImage("Tick" + ((i + 1) * 25).ToString(), _group, tickSprite, TickSize, false);
                // Right, down, left, up match 25/50/75/100% of a clockwise fill from 12 o'clock.
                tick.rectTransform.anchoredPosition = tickDir[i] * TickRadius;
                _ticks[i] = tick;
            }

            // Text sits 46 and 62 px below centre, under the ring and glow radii.
            _radiusText = NewText("Radius", _group, new Vector2(0f, -46f), 18f, 22f);
            _hintText = NewText("Hint", _group, new Vector2(0f, -62f), 11f, 16f);

            // Off by default; only armed while charging.
            _root.SetActive(false);
        }

        /// <summary>
        /// Ring sprite (for Radial360) and glow sprite rasterized from analytic distance
        /// math: the ring coverage is a smooth ~1-px falloff around the ring band.
        /// The glow falls off as a Gaussian in radial distance from the ring line, so it is
        /// brightest along the ring and thins with distance (reads as light, not a stroke).
        /// </summary>
        private static Sprite MakeRingSprite(string name, int size, float radius, float halfThickness,
                                             bool soft, float sigma)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear
            };

            Color32[] px = new Color32[size * size];
            // Centre lies between pixel centres: 127.5 for size 256.
            float center = (size - 1) * 0.5f;
            // k rescales the 256-unit radii, e.g. a 128 px sprite halves 118 to 59.
            float k = size / 256f;                 // scale analytic radii for non-256 sizes
            float radiusPx = radius * k;
            float halfPx = halfThickness * k;
            float sigmaPx = Mathf.Max(0.001f, sigma * k);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float r = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                    // Ring band: full alpha for |r - 118| ≤ 2.1, none past 3.1 px. Glow edge fade:
                    // full up to r = 121.5 at size 256, zero at 127.5 and beyond, so the corners
                    // stay empty; at r = 121.5 the Gaussian is already about 0.54.
                    float coverage = 0f;
                    if (soft)
                    {
                        // Gaussian halo around the ring line (brightest on the line,
                        // thins with distance -> light effect, not a stroke).
                        coverage = Mathf.Exp(-((r - radiusPx) * (r - radiusPx)) / (2f * sigmaPx * sigmaPx));
                        // also fade out near texture edges so the halo has no hard cut
                        coverage *= Mathf.Clamp01((center - r) / (6f * k));
                    }
                    else
                    {
                        // 1px-falloff ring band (edges at r = radius ± halfThickness)
                        coverage = Mathf.Clamp01(halfPx + 1.1f - Mathf.Abs(r - radiusPx));
                    }
                    byte a = (byte)Mathf.RoundToInt(coverage * 255f);
                    // White texels carry only alpha, so the Image colour gives the hue.
                    px[y * size + x] = new Color32(255, 255, 255, a);
                }
            }

            tex.SetPixels32(px);
            // Rebuilds mipmaps from the new pixels and keeps the texture readable; with trilinear
            // filtering the mips keep the 256 px source smooth at 56-72 px on screen.
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>45-degree diamond tick rasterized anti-aliased (distance |dx|+|dy|),
        /// shared by the 25/50/75/100% markers.</summary>
        private static Sprite MakeDiamondSprite(string name, int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear
            };

            Color32[] px = new Color32[size * size];
            float center = (size - 1) * 0.5f;
            // For 48 px: half-diagonal 20.16 px around centre 23.5.
            float half = size * 0.42f;             // diamond half-diagonal
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Mathf.Abs(x - center) + Mathf.Abs(y - center);
                    // Alpha is 0.5 exactly on the edge and reaches 0 or 1 within 0.75 px either
                    // side.
                    float coverage = Mathf.Clamp01((half - dist) / 1.5f + 0.5f);   // soft AA at the edge
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(coverage * 255f));
                }
            }

            tex.SetPixels32(px);
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
