/*
 * Draws a screen-space ring showing spell charge, driven by a small state machine. Begin lazily
 * builds the canvas and enters Charging. SetCharge, SetChargeTimed and SetPour then update the
 * fill value and the caption text while charging. Tick, called every frame, animates according to
 * the state. Cast closes the ring and flares it, Cancel fades it out in red, and both end in
 * HideImmediate. The internal Pay*, ShotPayment and WallText fields let a caller override the
 * values passed to the setters. The ring, glow and marker sprites are generated procedurally into
 * textures.
 */
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfThurisaz
{
    // Pierścień ładowania Thurisaz – informacja, nie dekoracja. Stan jest
    // komunikatem: ring = wypełnienie (marker co 25%, z mikro-pop przy progu);
    // pełne naładowanie = pulsowanie; limit Eitr → ring trzepocze na czerwono;
    // Cast domyka ring i rozbłyska; Cancel gaśnie na czerwono.
    //
    // Fonty: lokalny TMP przez MagiaTmpFont, canvas rejestrowany w MagiaHudGate.
    internal class RadialChargeUI
    {
        private static readonly Color Gold = new Color(1.0f, 0.80f, 0.42f, 1.0f);
        private static readonly Color GoldBright = new Color(1.0f, 0.93f, 0.72f, 1.0f);
        private static readonly Color FlashColor = new Color(1.0f, 0.96f, 0.86f, 1.0f);
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f, 1.0f);

        /// <summary>
        /// Sizes are canvas units against the 1920×1080 scaler. The ring line sits about 118/128 ×
        /// 28 ≈ 25.8 units from the centre, so markers at TickRadius 32 lie just outside it.
        /// </summary>
        private const float RingSize = 56f;
        private const float GlowSize = 72f;
        private const float TickRadius = 32f;
        private const float TickSize = 4.5f;

        /// <summary>
        /// Only Charging counts as visible; Cast and Cancel are still drawn while they fade out.
        /// </summary>
        private enum State
        {
            Hidden,
            Charging,
            Cast,
            Cancel,
        }

        private GameObject _root;
        private RectTransform _group;
        private CanvasGroup _cg;
        private Image _track;
        private Image _glow;
        private Image _ring;
        /// <summary>
        /// Index i stands for the (i + 1) × 25 % threshold. _tickPop holds that marker's pop
        /// progress from 0 to 1.
        /// </summary>
        private readonly Image[] _ticks = new Image[4];
        private readonly float[] _tickPop = new float[4];
        private TextMeshProUGUI _radiusText;
        private TextMeshProUGUI _hintText;
        private bool _fontSet;

        private State _state;
        private float _stateTime;
        private float _charge;
        /// <summary>
        /// Snapshot of _charge taken at Cast or Cancel; the Cast animation fills from here to a
        /// full ring.
        /// </summary>
        private float _startFillOnEnd;
        /// <summary>
        /// When set and the charge is not full, Tick flickers the ring toward red.
        /// </summary>
        private bool _capped;
        /// <summary>
        /// Set by SetPour and cleared by the other setters; while set, Tick makes the ring, glow,
        /// track and markers transparent and leaves only the caption.
        /// </summary>
        private bool _pourMode;
        /// <summary>
        /// Begin resets ShotPayment only. PayProgress, PayY, PayCost and WallText keep their values
        /// until the caller changes them. A non-negative PayProgress replaces the charge used for
        /// the fill, a non-negative PayCost replaces the passed cost, PayY switches the unit label
        /// to "Y", and WallText replaces the whole caption in SetCharge only.
        /// </summary>
        internal string ShotPayment;
        internal float PayProgress = -1f; // -1 = użyj naładowania
        internal bool PayY;
        internal float PayCost = -1f;
        internal string WallText; // null = domyślny format

        public bool IsVisible => _state == State.Charging;

        // ---- publiczne API ----

        public void Begin()
        {
            // Ensure builds nothing until the TMP font is ready. Begin then does nothing, the ring
            // stays hidden, and the next Begin retries the build.
            Ensure();
            if (_root == null)
            {
                return;
            }

            _state = State.Charging;
            _stateTime = 0f;
            _charge = 0f;
            _pourMode = false;
            ShotPayment = null;
            // Clearing the pops lets every marker pop again as the new charge crosses its
            // threshold.
            for (int i = 0; i < 4; i++)
            {
                _tickPop[i] = 0f;
            }

            ApplyFont();
            _root.SetActive(true);
            ApplyFont(); // SetActive może zdążyć po pierwszym przypięciu
        }

        public void SetCharge(float charge, float radius, float eitrCost, bool capped)
        {
            // Reported before the state check, so the shared charge effect follows the charge even
            // when the ring is not charging.
            MagiaRuniczna.MagiaChargeFx.Report(MagiaRuniczna.MagiaRuneId.Thurisaz, charge);
            if (_state != State.Charging)
            {
                return;
            }

            // The override wins when it is non-negative: PayProgress 0.4 with charge 0.9 fills the
            // ring to 0.4.
            _charge = Mathf.Clamp01(PayProgress >= 0f ? PayProgress : charge);
            _capped = capped;
            _pourMode = false;
            if (PayCost >= 0f)
            {
                eitrCost = PayCost;
            }

            string u = PayY || MagiaEnergyLabels.PourY ? "Y" : "eitr";
            // The "0" format rounds the cost to a whole number, so 12.6 is shown as "13 eitr".
            // When capped, the text is wrapped in red rich-text colour.
            string pay = ShotPayment ?? (capped
                ? $"<color=#FF6E5C>{eitrCost:0} {u}</color>"
                : $"{eitrCost:0} {u}");
            // With radius 6.375 this gives "6.4 m  •  13 eitr".
            _radiusText.text = !string.IsNullOrEmpty(WallText)
                ? WallText
                : $"{radius:0.#} m  •  {pay}";
        }

        /// <summary>
        /// Same flow as SetCharge, but the caption shows a duration in seconds instead of a radius,
        /// and WallText is not consulted.
        /// </summary>
        public void SetChargeTimed(float charge, float durationSec, float eitrCost, bool capped)
        {
            MagiaRuniczna.MagiaChargeFx.Report(MagiaRuniczna.MagiaRuneId.Thurisaz, charge);
            if (_state != State.Charging)
            {
                return;
            }

            _charge = Mathf.Clamp01(PayProgress >= 0f ? PayProgress : charge);
            _capped = capped;
            _pourMode = false;
            if (PayCost >= 0f)
            {
                eitrCost = PayCost;
            }

            string u = PayY || MagiaEnergyLabels.PourY ? "Y" : "eitr";
            string pay = ShotPayment ?? (capped
                ? $"<color=#FF6E5C>{eitrCost:0} {u}</color>"
                : $"{eitrCost:0} {u}");
            if (_radiusText != null)
            {
                _radiusText.text = $"{durationSec:0.#} s  •  {pay}";
            }
        }

        /// <summary>
        /// Zeroes the charge and switches to pour mode. The caption shows the poured amount and the
        /// multiplier: mul 1.5 gives "×1.5".
        /// </summary>
        public void SetPour(float softFill, float pouredEitr, float mul, float radius,
            float ratePerSec)
        {
            if (_state != State.Charging)
            {
                return;
            }

            _charge = 0f;
            _capped = false;
            _pourMode = true;
            _radiusText.text = $"{pouredEitr:0} {RuneCircleCore.PoolUnit}  •  ×{mul:0.0}";
            _hintText.text = "";
        }

        public void Cast()
        {
            // The shared cast effect fires before the guard, so it runs even when the ring was
            // never shown.
            MagiaChargeFx.Cast();
            if (_root == null || _state == State.Hidden)
            {
                return;
            }

            _state = State.Cast;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
            // Cast clears the hint, while Cancel keeps it so it can fade out in red.
            _hintText.text = "";
        }

        public void Cancel()
        {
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
            // The state becomes Hidden even when the canvas was never built, so Tick and Cast do
            // nothing afterwards.
            _state = State.Hidden;
            if (_root != null && _root.activeSelf)
            {
                _root.SetActive(false);
            }
        }

        // Wołane co klatkę; animacja liczona w czasie niezależnym od skali czasu gry.
        public void Tick()
        {
            if (_root == null || _state == State.Hidden)
            {
                return;
            }

            // Unscaled time keeps the ring animating when the game's time scale is slowed or
            // paused. The 0.1 s cap stops one long frame from jumping an animation forward.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dt;
            float t = Time.unscaledTime;

            switch (_state)
            {
                case State.Charging:
                {
                    // A quadratic ease-out over 0.18 s: at 0.09 s, k = 0.5 and easeOut = 0.75, so
                    // alpha is 0.75 and scale is lerp(0.88, 1, 0.75) = 0.97.
                    float spawnK = Mathf.Clamp01(_stateTime / 0.18f);
                    float easeOut = 1f - (1f - spawnK) * (1f - spawnK);
                    // Only a full charge pulses; the sine at 4.2 rad/s varies the scale by ±2.5 %.
                    bool full = _charge >= 0.999f;
                    float pulse = full ? Mathf.Sin(t * 4.2f) : 0f;
                    _cg.alpha = easeOut;
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f, easeOut) * (1f + pulse * 0.025f));

                    if (_pourMode)
                    {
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
                        break;
                    }

                    // The ring closes at 97 %, but the pulse and the last marker wait for 99.9 %
                    // and 99.95 %, so a charge of 0.98 shows a closed ring that is not yet
                    // pulsing.
                    float fill = _charge >= 0.97f ? 1f : _charge; // domknij ring tuż przed końcem
                    _ring.fillAmount = fill;
                    _glow.fillAmount = fill;
                    // Before a full charge, the blend toward bright gold grows to 0.35: charge 0.5
                    // gives 0.175. At a full charge, the blend swings between 0.6 and 1.0 with the
                    // pulse.
                    _ring.color = Color.Lerp(Gold, GoldBright, full ? 0.6f + 0.4f * (0.5f + 0.5f * pulse) : _charge * 0.35f);
                    // The red flicker at 6 rad/s blends 35–70 % toward red, and stops once the
                    // charge is full.
                    if (_capped && !full)
                    {
                        float fl = 0.5f + 0.5f * Mathf.Sin(t * 6f);
                        _ring.color = Color.Lerp(_ring.color, CancelColor, 0.35f + 0.35f * fl);
                    }

                    // Glow alpha goes from 0.12 to 0.20 with charge, and to 0.22–0.32 with the
                    // pulse once full.
                    _glow.color = WithA(Gold, full ? 0.22f + 0.10f * (0.5f + 0.5f * pulse) : 0.12f + 0.08f * _charge);
                    _track.color = WithA(Gold, 0.10f);
                    _radiusText.color = WithA(GoldBright, 0.95f);
                    _hintText.text = "prawy przycisk myszy – anuluj";
                    _hintText.color = WithA(GoldBright, 0.38f);
                    UpdateTicks(dt, 1f);
                    break;
                }

                case State.Cast:
                {
                    // Ostatni okrąg: domyka ring, rośnie i wygasa.
                    float k = Mathf.Clamp01(_stateTime / 0.42f);
                    // The closing flare lasts 0.42 s, and the fill reaches full in the first
                    // quarter of it: from a fill of 0.6 at k = 0.125, the fill is lerp(0.6, 1,
                    // 0.5) = 0.8. The scale eases out to 1.55.
                    float ease = 1f - k; // 1 → 0
                    _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f, Mathf.Clamp01(k * 4f));
                    _glow.fillAmount = _ring.fillAmount;
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 1.55f, 1f - (1f - k) * (1f - k));
                    _ring.color = Color.Lerp(GoldBright, FlashColor, ease);
                    _glow.color = WithA(FlashColor, 0.7f * ease);
                    _track.color = WithA(Gold, 0.13f * ease);
                    // The factor of 1.15 holds alpha at 1 briefly: at k = 0.1, ease is 0.9 and 0.9
                    // × 1.15 = 1.035 is clamped to 1.
                    _cg.alpha = Mathf.Clamp01(ease * 1.15f);
                    UpdateTicks(dt, ease);
                    if (k >= 1f)
                    {
                        HideImmediate();
                    }

                    break;
                }

                case State.Cancel:
                {
                    // Zgaśnięcie CZERWONE: "anulowanie" ma być widocznie złe, nie smutną
                    // żółcią – i musi czytać się z daleka, bo znikający ring to jedyna
                    // informacja o odmowie.
                    float k = Mathf.Clamp01(_stateTime / 0.32f);
                    // The cancel fade lasts 0.32 s. The ring turns fully red by k = 1/3 (about
                    // 0.11 s) while it shrinks to 0.72 and fades; the fill amount is left as it
                    // was.
                    float tint = Mathf.Clamp01(k * 3f);
                    _ring.color = Color.Lerp(Gold, CancelColor, tint);
                    _glow.color = WithA(CancelColor, 0.30f * (1f - k));
                    _radiusText.color = WithA(CancelColor, 0.9f * (1f - k));
                    _hintText.color = WithA(CancelColor, 0.30f * (1f - k));
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, k);
                    _cg.alpha = 1f - k;
                    if (k >= 1f)
                    {
                        HideImmediate();
                    }

                    break;
                }
            }
        }

        private static Color WithA(Color c, float a)
        {
            c.a = a;
            return c;
        }

        // Markery rosną za postępem i mrugają przy przejściu progu (mikro-pop).
        private void UpdateTicks(float dt, float alphaMul)
        {
            for (int i = 0; i < 4; i++)
            {
                // Thresholds are 0.25, 0.5, 0.75 and 1.0, each lowered by 0.0005, so a charge of
                // 0.9995 already lights the last marker.
                float at = (i + 1) * 0.25f;
                bool lit = _charge >= at - 0.0005f;
                // The pop ramps from 0 to 1 over 0.18 s. The sine peaks halfway, at 1.35 × scale,
                // and returns to 1. Dropping below the threshold resets the pop, so crossing it
                // again pops again.
                _tickPop[i] = lit ? Mathf.Min(1f, _tickPop[i] + dt / 0.18f) : 0f;
                float pop = lit ? 1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI) : 1f;
                _ticks[i].rectTransform.localScale = Vector3.one * pop;
                _ticks[i].color = lit
                    ? WithA(GoldBright, 0.95f * alphaMul)
                    : WithA(Gold, 0.32f * alphaMul);
            }
        }

        private void ApplyFont()
        {
            // Skips the work only once a font is actually attached; if the first application left
            // no font, the next call tries again.
            if (_fontSet && _radiusText != null && _radiusText.font != null)
            {
                return;
            }

            MagiaTmpFont.Apply(new TMP_Text[] { _radiusText, _hintText });
            if (_radiusText != null && _radiusText.font != null)
            {
                _fontSet = true;
            }
        }

        // ---- budowanie UI ----

        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            // Centre anchors and a centre pivot make anchoredPosition an offset from the parent's
            // middle.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            var c = new Vector2(0.5f, 0.5f);
            rt.anchorMin = c;
            rt.anchorMax = c;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        private static Image NewImage(string name, Transform parent, Sprite sprite, float size, bool radial)
        {
            // Radial images fill clockwise from the top and start empty, so fillAmount 0.25 ends
            // at the right-hand side.
            var rt = NewRect(name, parent, new Vector2(size, size), Vector2.zero);
            var img = rt.gameObject.AddComponent<Image>();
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

        private TextMeshProUGUI NewText(string name, Transform parent, Vector2 pos, float size, float height)
        {
            // Captions are 240 units wide, do not wrap, and may overflow.
            var rt = NewRect(name, parent, new Vector2(240f, height), pos);
            var t = MagiaTmpFont.Add(rt.gameObject);
            if (t == null)
            {
                return null;
            }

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
            if (_root != null)
            {
                return;
            }

            if (!MagiaTmpFont.Ready)
            {
                return;
            }

            _root = new GameObject("RuneOfThurisaz_RadialCanvas");
            // The canvas survives scene loads, so one ring instance serves the whole session.
            Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            MagiaHudGate.RegisterOverlay(canvas);
            var scaler = _root.AddComponent<CanvasScaler>();
            // With the match set to 1 the scale follows screen height only, so the ring keeps its
            // size relative to a 1080-pixel-high screen.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 1f;

            _group = NewRect("Group", _root.transform, new Vector2(160f, 160f), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false;
            _cg.blocksRaycasts = false;
            _cg.alpha = 0f;

            // Ring: wąski i półprzezroczysty. Blask jest osobnym miękkim pierścieniem
            // ZA ringiem, nie grubszym ringiem. Wszystko kotwiczone w środku grupy.
            var ringSprite = MakeRingSprite("RoM_ring", 256, 118f, 2.0f, false, 0f);
            // The ring texture is shared by the static track and the filled ring. The glow is a
            // Gaussian band drawn in a larger image behind them.
            var glowSprite = MakeRingSprite("RoM_glow", 256, 112f, 0f, true, 8.5f);
            var tickSprite = MakeDiamondSprite("RoM_tick", 48);

            // Creation order is drawing order: glow at the back, then track, ring and markers on
            // top.
            _glow = NewImage("Glow", _group, glowSprite, GlowSize, true);
            _track = NewImage("Track", _group, ringSprite, RingSize, false);
            _ring = NewImage("Ring", _group, ringSprite, RingSize, true);
            // The order right, down, left, up follows the clockwise fill from the top, so the 25 %
            // marker sits at the right, where a quarter fill ends.
            var tickDirs = new[] { Vector2.right, Vector2.down, Vector2.left, Vector2.up };
            for (int i = 0; i < 4; i++)
            {
                var tk = NewImage("Tick" + ((i + 1) * 25), _group, tickSprite, TickSize, false);
                tk.rectTransform.anchoredPosition = tickDirs[i] * TickRadius;
                _ticks[i] = tk;
            }

            _radiusText = NewText("Radius", _group, new Vector2(0f, -46f), 18f, 22f);
            _hintText = NewText("Hint", _group, new Vector2(0f, -62f), 11f, 16f);
            // The ring stays inactive until Begin switches it on.
            _root.SetActive(false);
        }

        private static Sprite MakeRingSprite(string name, int size, float radius,
            float halfThickness, bool soft, float sigma)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            var px = new Color32[size * size];
            // Radius, thickness and sigma are given for a 256-pixel texture and multiplied by
            // size/256, so other sizes keep the same proportions.
            float c = (size - 1) * 0.5f;
            float scale = size / 256f;
            float r = radius * scale;
            float th = halfThickness * scale;
            float sg = Mathf.Max(0.001f, sigma * scale);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    float a;
                    if (soft)
                    {
                        // gauss wokół promienia r + stłumienie wewnątrz (nie "świeci" w środku)
                        a = Mathf.Exp(-((d - r) * (d - r)) / (2f * sg * sg));
                        // Gaussian falloff around radius r. The second factor fades alpha to zero
                        // over the last 6 scaled pixels before the texture's edge: with size 256
                        // the centre c is 127.5, so the factor is 1 up to d = 121.5 and 0 at d =
                        // 127.5, which keeps the blur from being clipped at the square border.
                        a *= Mathf.Clamp01((c - d) / (6f * scale));
                    }
                    else
                    {
                        float e = Mathf.Abs(d - r);
                        // Alpha is 1 within halfThickness + 0.1 of the radius and falls linearly
                        // over one more pixel: with halfThickness 2, alpha is 1 up to 2.1 pixels
                        // and 0 from 3.1 pixels.
                        a = Mathf.Clamp01(th + 1.1f - e);
                    }

                    // Pixels are white with shape-only alpha, so Image.color sets the final tint.
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }

            tex.SetPixels32(px);
            // The texture is rebuilt with mipmaps and left readable.
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
        }

        // Romb markera progu.
        private static Sprite MakeDiamondSprite(string name, int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            var px = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            float r = size * 0.42f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Manhattan distance from the centre gives a diamond. With size 48 the
                    // half-diagonal is 20.16 pixels, and alpha crosses 0.5 exactly on the edge,
                    // with a 1.5-pixel ramp.
                    float d = Mathf.Abs(x - c) + Mathf.Abs(y - c);
                    float a = Mathf.Clamp01((r - d) / 1.5f + 0.5f);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }

            tex.SetPixels32(px);
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
        }
    }
}
