/*
 * Draws a centred screen-space ring that shows how far a rune charge or a held channel has
 * progressed. The canvas, images and procedurally drawn sprites are built lazily on the first
 * Begin or BeginChannel after MagiaTmpFont reports Ready. Callers start a phase with Begin or
 * BeginChannel, feed values through SetCharge or SetChannel, and end it with Cast, Cancel or
 * HideImmediate; each setter is ignored unless its matching phase is active. Tick must run every
 * frame, since every colour, scale, fill and fade change happens there, driven by the private
 * state and the time spent in it. Cast and Cancel play fixed-length exit animations and then hide
 * the root themselves.
 */
using System;
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfIsaz
{
    // Radialny wskaznik ladowania runy Isaz. Czasy:
    //   Charging 0.18 s (wejscie)  -> calosc sie pojawia.
    //   Cast     0.42 s            -> krag dopelnia sie, rozszerza i rozplywa we flash.
    //   Cancel   0.32 s            -> krag & tekst czerwienieja, calosc sie zapada.
    internal class RadialChargeUI
    {
        // --- kolory: cieple zloto + zielen kanalu ---
        private static readonly Color Gold = new Color(1f, 0.80f, 0.42f, 1f);
        private static readonly Color GoldBright = new Color(1f, 0.93f, 0.72f, 1f);
        private static readonly Color FlashColor = new Color(1f, 0.96f, 0.86f, 1f);
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f, 1f);
        private static readonly Color Green = new Color(0.6f, 0.92f, 0.42f, 1f);
        private static readonly Color GreenBright = new Color(0.82f, 1f, 0.66f, 1f);

        // --- rozmiary ---
        private const float RingSize = 56f;
        private const float GlowSize = 72f;
        private const float TickRadius = 32f;
        private const float TickSize = 4.5f;

        /// <summary>
        /// Hidden makes Tick return at once; Cast and Cancel are timed exits that switch back to
        /// Hidden when their progress reaches 1.
        /// </summary>
        private enum State { Hidden, Charging, Channel, Cast, Cancel }

        // Tryb kanalu utrzymania runy.
        public enum ChannelMode { Searching, Flowing, Full, Paused, NoEitr }

        private GameObject _root;
        /// <summary>
        /// All fading and scaling of the whole indicator goes through this group and its
        /// CanvasGroup, so the individual images only change colour and fill.
        /// </summary>
        private RectTransform _group;
        private CanvasGroup _cg;
        private Image _track;
        private Image _glow;
        private Image _ring;
        private TextMeshProUGUI _radiusText;
        private TextMeshProUGUI _hintText;
        /// <summary>
        /// Set only after a font is seen on the radius text, so ApplyFont keeps retrying on each
        /// Begin until the font is actually assigned.
        /// </summary>
        private bool _fontSet;

        private State _state = State.Hidden;
        /// <summary>
        /// Seconds spent in the current state, added up in Tick from the capped unscaled delta and
        /// reset on every state change; it drives the fade-in and both exit animations.
        /// </summary>
        private float _stateTime;
        private float _charge;              // 0..1
        private float _startFillOnEnd;      // fill w momencie rzutu/anulowania
        /// <summary>
        /// True while the requested distance is held at its limit; Charging then blinks the ring
        /// red and SetCharge paints the cost red.
        /// </summary>
        private bool _capped;
        private ChannelMode _mode;

        /// <summary>
        /// Restarts the charge display from zero even in the middle of an exit animation; if Ensure
        /// could not build the UI yet, nothing is shown and a later Begin retries.
        /// </summary>
        public void Begin()
        {
            Ensure();
            if (_root == null)
                return;
            _state = State.Charging;
            _stateTime = 0f;
            _charge = 0f;
            // Clearing the pop timers lets every threshold tick flash again as the new charge
            // passes it.
            for (int i = 0; i < 4; i++)
                _tickPop[i] = 0f;
            _root.SetActive(true);
            ApplyFont();
        }

        public void SetCharge(float charge, float radius, float eitrCost, bool capped)
        {
            // The charge goes to MagiaChargeFx before the state check, so it is forwarded even
            // while the ring is hidden or ending.
            MagiaChargeFx.Report(MagiaRuneId.Isaz, charge);
            if (_state != State.Charging)
                return;
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            // The cost is rounded to whole units and the radius to one decimal, so radius 7.24 and
            // cost 12.6 read "7.2 m  •  13" plus the pool unit; the colour tag for a capped cost
            // renders because NewText turns rich text on.
            string cost = capped
                ? string.Format("<color=#FF6E5C>{0:0} {1}</color>", eitrCost, RuneCircleCore.PoolUnit)
                : string.Format("{0:0} {1}", eitrCost, RuneCircleCore.PoolUnit);
            _radiusText.text = string.Format("{0:0.#} m  •  {1}", radius, cost);
        }

        // Runa trzymana: pierscien wypelnia sie wedlug wartosci kanalu (allyHpFrac).
        public void BeginChannel()
        {
            Ensure();
            if (_root == null)
                return;
            // Calling BeginChannel again while already channelling keeps the state time, so the
            // 0.18 s fade-in is not replayed; only the fill and the tick pops are reset.
            if (_state != State.Channel)
            {
                _state = State.Channel;
                _stateTime = 0f;
            }
            _charge = 0f;
            for (int i = 0; i < 4; i++)
                _tickPop[i] = 0f;
            _root.SetActive(true);
            ApplyFont();
        }

        public void SetChannel(float allyHpFrac, ChannelMode mode, string main, string hint)
        {
            if (_state != State.Channel)
                return;
            _charge = Mathf.Clamp01(allyHpFrac);
            _mode = mode;
            // Null main or hint text shows as an empty line; the ring colour and pulse come from
            // the mode, applied in Tick.
            _radiusText.text = main ?? "";
            _hintText.text = hint ?? "";
        }

        public void Cast()
        {
            // The effect is notified before the checks, so it fires even when the ring was never
            // shown.
            MagiaChargeFx.Cast();
            if (_root == null || _state == State.Hidden)
                return;
            _state = State.Cast;
            _stateTime = 0f;
            // Capturing the current fill lets the Cast animation complete the ring from where it
            // stood rather than from zero.
            _startFillOnEnd = _charge;
            // The hint is cleared so the cancel prompt or channel hint does not linger during the
            // flash.
            _hintText.text = "";
        }

        public void Cancel()
        {
            MagiaChargeFx.Cancel();
            // In Tick, Cancel animates only colours, scale and alpha, so the ring collapses at its
            // last fill level with the ticks left as they were.
            if (_root == null || _state == State.Hidden)
                return;
            _state = State.Cancel;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
        }

        public void HideImmediate()
        {
            // Setting Hidden is enough to stop Tick; the activeSelf check avoids redundant
            // SetActive calls.
            _state = State.Hidden;
            if (_root != null && _root.activeSelf)
                _root.SetActive(false);
        }

        public void Tick()
        {
            if (_root == null || _state == State.Hidden)
                return;

            // Unscaled time keeps the animation running while Time.timeScale is zero, and the 0.1
            // s cap stops one long frame from skipping most of the 0.18 s fade or an exit.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dt;
            float t = Time.unscaledTime;

            switch (_state)
            {
                case State.Charging:
                {
                    // Fade-in example: at 0.09 s appear is 0.5 and k = 1 - 0.5² = 0.75, so alpha
                    // is 0.75 and the scale lerps from 0.88 to 0.97.
                    float appear = Mathf.Clamp01(_stateTime / 0.18f);
                    float k = 1f - (1f - appear) * (1f - appear);               // EaseOutQuad
                    bool at100 = _charge >= 0.999f;
                    float breathe = at100 ? Mathf.Sin(t * 4.2f) : 0f;
                    // A charge of 0.97 or more already draws as a full ring, while the breathing
                    // and bright colour wait for 0.999, so a nearly full charge looks complete
                    // without pulsing.
                    float drawCharge = _charge >= 0.97f ? 1f : _charge;

                    _cg.alpha = k;
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f, k) * (1f + breathe * 0.025f));

                    _ring.fillAmount = drawCharge;
                    _glow.fillAmount = drawCharge;
                    // ring: zlota w stronę 100%, przy max - bright + oddychanie
                    _ring.color = Color.Lerp(Gold, GoldBright,
                        at100 ? 0.6f + 0.4f * (0.5f + 0.5f * breathe) : _charge * 0.35f);
                    // Below full, the ring moves toward bright gold by charge times 0.35, e.g.
                    // 0.175 at half charge; once full, that weight swings between 0.6 and 1. The
                    // capped blink then pulls the result 35 to 70 percent of the way to red at 6
                    // rad/s.
                    if (_capped && !at100)
                    {
                        // capped: czerwone mruganie (brzeg dozwolonego dystansu)
                        float blink = 0.5f + 0.5f * Mathf.Sin(t * 6f);
                        _ring.color = Color.Lerp(_ring.color, CancelColor, 0.35f + 0.35f * blink);
                    }
                    // Glow alpha rises from 0.12 to 0.20 with the charge and pulses between 0.22
                    // and 0.32 once full.
                    _glow.color = WithA(Gold, at100 ? 0.22f + 0.10f * (0.5f + 0.5f * breathe) : 0.12f + 0.08f * _charge);
                    _track.color = WithA(Gold, 0.10f);
                    _radiusText.color = WithA(GoldBright, 0.95f);
                    // The Charging hint is written every frame, so text left over from a channel
                    // is replaced.
                    _hintText.text = "prawy przycisk myszy – anuluj";
                    _hintText.color = WithA(GoldBright, 0.38f);

                    UpdateTicks(dt, 1f);
                    break;
                }

                case State.Channel:
                {
                    float appear = Mathf.Clamp01(_stateTime / 0.18f);
                    float k = 1f - (1f - appear) * (1f - appear);
                    // oddech - przy Flowing szybszy i mocniejszy
                    float breathe = Mathf.Sin(t * (_mode == ChannelMode.Flowing ? 5.5f : 2.2f));
                    _cg.alpha = k;
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f, k) * (1f + breathe * (_mode == ChannelMode.Flowing ? 0.03f : 0.012f)));

                    bool searching = _mode == ChannelMode.Searching;
                    // Searching draws no fill and instead pulses the faint gold track; the other
                    // modes fill from the charge with the same 0.97 snap as Charging.
                    float fill = searching ? 0f : (_charge >= 0.97f ? 1f : _charge);
                    _ring.fillAmount = fill;
                    _glow.fillAmount = fill;

                    Color ringC;
                    switch (_mode)
                    {
                        case ChannelMode.Flowing:
                            ringC = Color.Lerp(Green, GreenBright, 0.5f + 0.5f * breathe); break;
                        case ChannelMode.Full:
                            ringC = Color.Lerp(Green, GoldBright, 0.35f); break;
                        case ChannelMode.Paused:
                            // Paused leans 25 to 45 percent toward red with the slow breath, while
                            // NoEitr leans 45 to 80 percent with a fast 6 rad/s blink independent
                            // of the breath.
                            ringC = Color.Lerp(Gold, CancelColor, 0.25f + 0.2f * (0.5f + 0.5f * breathe)); break;
                        case ChannelMode.NoEitr:
                            ringC = Color.Lerp(Gold, CancelColor, 0.45f + 0.35f * (0.5f + 0.5f * Mathf.Sin(t * 6f))); break;
                        default: ringC = Gold; break;
                    }
                    _ring.color = ringC;
                    Color glowC = _mode == ChannelMode.Flowing ? Green : Gold;
                    float glowA = _mode == ChannelMode.Flowing ? 0.18f + 0.08f * (0.5f + 0.5f * breathe)
                        : 0.10f;
                    _glow.color = WithA(glowC, glowA);
                    _track.color = WithA(searching ? Gold : Green, searching ? 0.08f + 0.05f * (0.5f + 0.5f * breathe) : 0.10f);

                    _radiusText.color = WithA(
                        _mode == ChannelMode.Flowing ? GreenBright : GoldBright, 0.95f);
                    _hintText.color = WithA(GoldBright, 0.42f);
                    // Ticks still follow the charge while Searching, only dimmed to 40 percent
                    // alpha.
                    UpdateTicks(dt, searching ? 0.4f : 1f);
                    break;
                }

                case State.Cast:
                {
                    // Cast example: the fill completes after a quarter of the 0.42 s, about 0.105
                    // s, and the scale eases out, reaching 1 + 0.55 × 0.75 ≈ 1.41 at p = 0.5.
                    float p = Mathf.Clamp01(_stateTime / 0.42f);
                    float fade = 1f - p;

                    // pierscien dopelnia sie i rozszerza
                    _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f, Mathf.Clamp01(p * 4f));
                    _glow.fillAmount = _ring.fillAmount;
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 1.55f, 1f - (1f - p) * (1f - p));
                    _ring.color = Color.Lerp(GoldBright, FlashColor, fade);
                    _glow.color = WithA(FlashColor, 0.70f * fade);
                    _track.color = WithA(Gold, 0.13f * fade);
                    // The 1.15 factor holds alpha at 1 until fade drops below about 0.87, which is
                    // roughly the first 13 percent of the animation.
                    _cg.alpha = Mathf.Clamp01(fade * 1.15f);

                    UpdateTicks(dt, fade);

                    // Hiding inside Tick and returning skips the rest of the frame; the root stays
                    // inactive and the state Hidden until the next Begin.
                    if (p >= 1f)
                    {
                        HideImmediate();
                        return;
                    }
                    break;
                }

                case State.Cancel:
                {
                    float p = Mathf.Clamp01(_stateTime / 0.32f);
                    // The colour reaches full red after a third of the 0.32 s, about 0.107 s,
                    // while the scale shrinks to 0.72 and alpha falls linearly over the whole
                    // time.
                    float red = Mathf.Clamp01(p * 3f);

                    _ring.color = Color.Lerp(Gold, CancelColor, red);
                    _glow.color = WithA(CancelColor, 0.30f * (1f - p));
                    _radiusText.color = WithA(CancelColor, 0.9f * (1f - p));
                    _hintText.color = WithA(CancelColor, 0.30f * (1f - p));
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, p);
                    _cg.alpha = 1f - p;

                    if (p >= 1f)
                    {
                        HideImmediate();
                        return;
                    }
                    break;
                }
            }
        }

        // ---------------------------------------------------------------- helpers

        private static Color WithA(Color c, float a)
        {
            c.a = a;
            return c;
        }

        // Ticki 25/50/75/100% - rozblyskuja po osiagnieciu progu.
        private readonly Image[] _ticks = new Image[4];
        /// <summary>
        /// Pop progress from 0 to 1 per tick, advanced in UpdateTicks and cleared by Begin and
        /// BeginChannel.
        /// </summary>
        private readonly float[] _tickPop = new float[4];

        /// <summary>
        /// Tick i has threshold (i+1)/4 with a 0.0005 tolerance, so 0.2496 counts as 25 percent but
        /// full needs 0.9995. Once reached, its pop climbs to 1 over 0.18 s and the scale follows 1
        /// + 0.35·sin(pop·π), peaking at 1.35 halfway and settling back to 1. Falling below the
        /// threshold resets the pop so it can play again, and alphaMul scales both the lit and
        /// unlit alpha.
        /// </summary>
        private void UpdateTicks(float dt, float alphaMul)
        {
            for (int i = 0; i < 4; i++)
            {
                float threshold = (i + 1) * 0.25f;
                bool reached = _charge >= threshold - 0.0005f;
                _tickPop[i] = reached ? Mathf.Min(1f, _tickPop[i] + dt / 0.18f) : 0f;

                float scale = 1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI);
                _ticks[i].rectTransform.localScale = Vector3.one * scale;
                _ticks[i].color = reached
                    ? WithA(GoldBright, 0.95f * alphaMul)
                    : WithA(Gold, 0.32f * alphaMul);
            }
        }

        private void ApplyFont()
        {
            // Returns early only when the font is known to be applied; otherwise
            // MagiaTmpFont.Apply runs again.
            if (_fontSet && _radiusText != null && _radiusText.font != null)
                return;
            MagiaTmpFont.Apply(_radiusText, _hintText);
            if (_radiusText != null && _radiusText.font != null)
                _fontSet = true;
        }

        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Each element is anchored and pivoted at the centre, so pos is an offset from the
            // parent's centre.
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
            // Raycasts are off so the overlay never takes pointer input.
            img.raycastTarget = false;
            img.preserveAspect = true;
            // Radial images fill clockwise from the top and start empty, matching the tick order
            // right, down, left, up for 25, 50, 75 and 100 percent.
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
            var t = MagiaTmpFont.Add(NewRect(name, parent, new Vector2(240f, height), pos).gameObject);
            // Returns null when MagiaTmpFont.Add gives no text component.
            if (t == null)
                return null;
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.Center;
            // Without wrapping and with overflow allowed, long status text spreads beyond the
            // 240-unit box instead of breaking onto new lines.
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            t.richText = true;
            return t;
        }

        private void Ensure()
        {
            if (_root != null)
                return;
            // Nothing is built until the font is ready, so the root stays null and the public
            // calls do nothing until then.
            if (!MagiaTmpFont.Ready)
                return;

            _root = new GameObject("RuneOfIsaz_RadialCanvas");
            // The canvas survives scene loads, so each instance builds it only once.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            MagiaHudGate.RegisterOverlay(canvas);
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Matching fully on height scales the UI with screen height against the 1080-pixel
            // reference.
            scaler.matchWidthOrHeight = 1f;

            _group = NewRect("Group", _root.transform, new Vector2(160f, 160f), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false;
            _cg.blocksRaycasts = false;
            _cg.alpha = 0f;

            // Track and Ring share one hard ring sprite, with the unfilled track showing behind
            // the radial ring; the larger soft glow is added first, so it draws behind both.
            var ringSprite = MakeRingSprite("RoI_ring", 256, 118f, 2f, false, 0f);
            var glowSprite = MakeRingSprite("RoI_glow", 256, 112f, 0f, true, 8.5f);
            var tickSprite = MakeDiamondSprite("RoI_tick", 48);

            _glow = NewImage("Glow", _group, glowSprite, GlowSize, true);
            _track = NewImage("Track", _group, ringSprite, RingSize, false);
            _ring = NewImage("Ring", _group, ringSprite, RingSize, true);
            // Ticks 25/50/75/100 - pozycje po cwiartach (R/D/L/U).
            Vector2[] tickPos = { Vector2.right, Vector2.down, Vector2.left, Vector2.up };
            for (int i = 0; i < 4; i++)
            {
                var tick = NewImage("Tick" + ((i + 1) * 25).ToString(), _group, tickSprite, TickSize, false);
                tick.rectTransform.anchoredPosition = tickPos[i] * TickRadius;
                _ticks[i] = tick;
            }

            _radiusText = NewText("Radius", _group, new Vector2(0f, -48f), 18f, 24f);
            _hintText = NewText("Hint", _group, new Vector2(0f, -66f), 11f, 18f);

            // Built inactive; Begin or BeginChannel activates it.
            _root.SetActive(false);
        }

        private static Sprite MakeRingSprite(string name, int size, float radius, float halfThickness, bool soft, float sigma)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            var pixels = new Color32[size * size];
            // half is the pixel centre, 127.5 for 256, and scale lets the radius, thickness and
            // sigma be given in 256-pixel units.
            float half = (size - 1) * 0.5f;
            float scale = size / 256f;
            float r = radius * scale;
            float ht = halfThickness * scale;
            float sg = Mathf.Max(0.001f, sigma * scale);

            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dist = Mathf.Sqrt((x - half) * (x - half) + (y - half) * (y - half));
                    float a;
                    if (soft)
                    {
                        float d = dist - r;
                        // Soft mode is a Gaussian band around the radius, times a fade that
                        // reaches zero within 6 pixels of the border so the glow is not cut by the
                        // square edge. For example, it is zero at distance 127.5 and full at
                        // 121.5.
                        a = Mathf.Exp(-(d * d) / (2f * sg * sg));
                        a *= Mathf.Clamp01((half - dist) / (6f * scale));
                    }
                    else
                    {
                        // Hard mode is opaque within ht + 0.1 of the radius and drops to zero one
                        // pixel further; for radius 118 and half-thickness 2 it is opaque from
                        // 115.9 to 120.1.
                        a = Mathf.Clamp01(ht + 1.1f - Mathf.Abs(dist - r));
                    }
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }

            tex.SetPixels32(pixels);
            // Mipmaps are recalculated for the trilinear filtering, and the texture stays
            // readable.
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }

        private static Sprite MakeDiamondSprite(string name, int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            var pixels = new Color32[size * size];
            float half = (size - 1) * 0.5f;
            float rSize = size * 0.42f;

            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Manhattan distance gives a diamond whose edge lies at 0.42 of the size,
                    // 20.16 pixels for 48, where alpha is 0.5, blending over about 1.5 pixels.
                    float d = Mathf.Abs(x - half) + Mathf.Abs(y - half);
                    float a = Mathf.Clamp01((rSize - d) / 1.5f + 0.5f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }

            tex.SetPixels32(pixels);
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }
    }
}
