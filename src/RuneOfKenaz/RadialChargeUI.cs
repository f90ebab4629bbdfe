/*
 * Draws a radial charge indicator on its own screen-overlay Canvas and animates it through a small
 * state machine. Begin builds the UI on first use, but only once the TMP font is ready, and then
 * enters Charging. SetCharge or SetPour update the charge and the label while charging, and Cast
 * or Cancel start a timed fade. Tick must run every frame: it reads the shared fields (_state,
 * _stateTime, _charge, _capped, _pourMode, _startFillOnEnd) to set fill, color, scale and alpha,
 * and it calls HideImmediate when a fade ends. The ring, glow and tick sprites are generated white
 * alpha masks that are tinted at runtime.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfKenaz
{
    /// <summary>Radialny wskaźnik ładowania runy: 56-pikselowy pierścień Canvasa z tickami 25/50/75/100%, easing na unscaled-dt i czerwony puls przy limicie Eitru.</summary>
    internal class RadialChargeUI
    {
        /// <summary>
        /// Sizes are in canvas units. The ring sprite's circle sits at about 25.8 units from the
        /// centre at size 56 (118/256 of the width), so ticks at radius 32 lie just outside it.
        /// </summary>
        private const float RingSize = 56f, GlowSize = 72f, TickRadius = 32f, TickSize = 4.5f;
        private static readonly Color Gold = new Color(1.0f, 0.80f, 0.42f, 1.0f);
        private static readonly Color GoldBright = new Color(1.0f, 0.93f, 0.72f, 1.0f);
        private static readonly Color FlashColor = new Color(1.0f, 0.96f, 0.86f, 1.0f);
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f, 1.0f);

        private enum State { Hidden, Charging, Cast, Cancel }

        private GameObject _root;
        private RectTransform _group;
        private CanvasGroup _cg;
        private Image _track, _glow, _ring;
        private readonly Image[] _ticks = new Image[4];
        /// <summary>
        /// Per-tick pop progress from 0 to 1. It resets to 0 whenever its tick is unlit, so the
        /// tick pops again when it relights.
        /// </summary>
        private readonly float[] _tickPop = new float[4];
        private TextMeshProUGUI _radiusText, _hintText;
        private bool _fontSet;

        private State _state = State.Hidden;
        private float _stateTime;
        private float _charge;        // 0..1 bieżące naładowanie
        /// <summary>
        /// The fill captured when Cast or Cancel starts, so the Cast animation can lerp from it up
        /// to 100%.
        /// </summary>
        private float _startFillOnEnd; // fill przy cast/cancel startu do fade
        private bool _capped;
        private bool _pourMode;       // true = tryb wlewania; ring zostaje pusty, zmienia się tylko tekst

        /// <summary>Widoczne tylko podczas ładowania.</summary>
        public bool IsVisible { get { return _state == State.Charging; } }

        /// <summary>Gotowy opis płatności strzału; <c>null</c> = koszt Eitru liczony w <see cref="SetCharge"/>.</summary>
        internal string ShotPayment;

        /// <summary>Czy strzał opłacono Y — przekazywane do oznaczenia kosztu.</summary>
        internal bool PayY;

        /// <summary>Tekst puli; gdy ustawiony, zastępuje koszt w linii promienia.</summary>
        internal string PoolText;

        public void Begin()
        {
            // Ensure leaves _root null while the font is not ready, so Begin does nothing and the
            // state stays Hidden; a later Begin retries the build.
            Ensure();
            if (_root == null) return;
            _state = State.Charging;
            PoolText = null;
            _stateTime = 0f;
            _charge = 0f;
            _pourMode = false;
            ShotPayment = null;
            // Resets the tick pops so each tick pops again during this charge.
            for (int i = 0; i < 4; i++) _tickPop[i] = 0f;
            ApplyFont();
            _root.SetActive(true);
            // Runs a second time after activation; it returns at once if the first call already
            // left _radiusText with a font.
            ApplyFont();
        }

        public void SetCharge(float charge, float radius, float eitrCost, bool capped)
        {
            // Reported before the state check, so the effect receives charge values even when this
            // indicator is hidden.
            MagiaRuniczna.MagiaChargeFx.Report(MagiaRuniczna.MagiaRuneId.Kenaz, charge);
            if (_state != State.Charging) return;
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            _pourMode = false;
            string payMark = MagiaRuniczna.MagiaYLabelRules.Short(PayY);
            // ShotPayment replaces the computed cost. When capped, the cost is wrapped in a
            // rich-text color tag; this relies on richText being set in NewText.
            string costLine = ShotPayment ?? (capped
                ? string.Format("<color=#FF6E5C>{0:0} {1}</color>", eitrCost, payMark)
                : string.Format("{0:0} {1}", eitrCost, payMark));
            // Example: radius 7.24 and cost 12.6 give "7.2 m  •  13 " followed by the pay mark.
            _radiusText.text = string.Format("{0:0.#} m  •  {1}", radius, costLine);
            // PoolText overwrites the line just written and takes priority over both the cost and
            // ShotPayment.
            if (PoolText != null)
                _radiusText.text = string.Format("{0:0.#} m  •  {1}", radius, PoolText);
        }

        /// <summary>Tryb wlewania: ring pusty, tekst pokazuje wlaną ilość Eitru i promień.</summary>
        public void SetPour(float softFill, float pouredEitr, float mul, float radius, float ratePerSec)
        {
            // In pour mode only the text changes. The charge is zeroed, and Tick hides the ring,
            // glow, track and ticks while _pourMode is set.
            if (_state != State.Charging) return;
            _charge = 0f;
            _capped = false;
            _pourMode = true;
            _radiusText.text = string.Format("{0:0} {1}  •  {2:0.#} m", pouredEitr, MagiaRuniczna.RuneCircleCore.PoolUnit, radius);
            _hintText.text = "";
        }

        /// <summary>Animacja rzutu: ring dopełnia się do 100% i gaśnie.</summary>
        public void Cast()
        {
            // The effect's Cast is called before the guard, so it runs even when nothing is shown.
            MagiaRuniczna.MagiaChargeFx.Cast();
            // Only Hidden is excluded, so a Cast during Cancel restarts the timer and switches to
            // the cast animation.
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cast;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
            _hintText.text = "";
        }

        public void Cancel()
        {
            // Like Cast, the effect call precedes the guard. The hint text is kept here and is
            // tinted red by Tick instead.
            MagiaRuniczna.MagiaChargeFx.Cancel();
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cancel;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
        }

        /// <summary>Natychmiastowe ukrycie bez animacji.</summary>
        public void HideImmediate()
        {
            // Leaves _charge and the tick pops as they are; Begin resets them.
            _state = State.Hidden;
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        public void Tick()
        {
            if (_root == null || _state == State.Hidden) return;
            // Unscaled time keeps the animation running when the time scale is zero. The 0.1 s cap
            // stops a frame hitch from skipping most of a 0.32–0.42 s fade.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dt;
            float now = Time.unscaledTime;

            switch (_state)
            {
                case State.Charging:
                {
                    // Wejście 0.18 s ease-out-quad; maks oddycha lokalną skalą ±2,5% nad pełnym kolorem filla.
                    float wIn = Mathf.Clamp01(_stateTime / 0.18f);
                    // Ease-out quad: at wIn 0.5 the ease is 0.75.
                    float ease = 1f - (1f - wIn) * (1f - wIn);
                    bool full = _charge >= 0.999f;
                    // Breathing only happens at full charge; otherwise breath is 0 and the scale
                    // factor stays at 1.
                    float breath = full ? Mathf.Sin(now * 4.2f) : 0f;
                    _cg.alpha = ease;
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f, ease) * (1f + breath * 0.025f));
                    // Everything except the radius text goes transparent. The break skips
                    // UpdateTicks, so tick pops do not advance in this mode.
                    if (_pourMode)
                    {
                        _ring.fillAmount = 0f; _glow.fillAmount = 0f;
                        _ring.color = WithA(Gold, 0f); _glow.color = WithA(Gold, 0f); _track.color = WithA(Gold, 0f);
                        for (int i = 0; i < 4; i++) _ticks[i].color = WithA(Gold, 0f);
                        _radiusText.color = WithA(GoldBright, 0.95f);
                        _hintText.text = ""; _hintText.color = WithA(GoldBright, 0f);
                        break;
                    }
                    // Charge at or above 0.97 snaps to a full ring. Between 0.97 and 0.999 the
                    // ring looks full while full is still false, so there is no breathing and the
                    // capped pulse can still show.
                    float targetFill = _charge >= 0.97f ? 1f : _charge;
                    _ring.fillAmount = targetFill;
                    _glow.fillAmount = targetFill;
                    // Not full: a charge of 0.5 mixes 17.5% toward GoldBright. Full: the mix
                    // breathes between 60% and 100%.
                    _ring.color = Color.Lerp(Gold, GoldBright, full ? (0.60f + 0.40f * (0.5f + 0.5f * breath)) : _charge * 0.35f);
                    if (_capped && !full)
                    {
                        // Limit Eitru: czerwony rim pulsuje.
                        float pulse = 0.5f + 0.5f * Mathf.Sin(now * 6f);
                        // Blends 35–70% toward CancelColor at a pulse of about 1 Hz (6 rad/s).
                        _ring.color = Color.Lerp(_ring.color, CancelColor, 0.35f + 0.35f * pulse);
                    }
                    _glow.color = WithA(Gold, full ? (0.22f + 0.10f * (0.5f + 0.5f * breath)) : (0.12f + 0.08f * _charge));
                    _track.color = WithA(Gold, 0.10f);
                    _radiusText.color = WithA(GoldBright, 0.95f);
                    // The hint text is rewritten every frame, so it comes back after SetPour or
                    // Cast clear it.
                    _hintText.text = "prawy przycisk myszy – anuluj"; _hintText.color = WithA(GoldBright, 0.38f);
                    UpdateTicks(dt, 1f);
                    break;
                }
                case State.Cast:
                {
                    // 420 ms: fill dobiega do 100%, ring rośnie i gaśnie.
                    float t = Mathf.Clamp01(_stateTime / 0.42f);
                    float fade = 1f - t;
                    // The fill reaches 100% at a quarter of the animation (about 105 ms). For
                    // example, starting from 0.4 the fill is 0.7 at t = 0.125.
                    _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f, Mathf.Clamp01(t * 4f));
                    _glow.fillAmount = _ring.fillAmount;
                    // Ease-out growth to 1.55× scale. The labels keep their colors and fade only
                    // through the CanvasGroup.
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 1.55f, 1f - (1f - t) * (1f - t));
                    _ring.color = Color.Lerp(GoldBright, FlashColor, fade);
                    _glow.color = WithA(FlashColor, 0.7f * fade);
                    _track.color = WithA(Gold, 0.13f * fade);
                    // The 1.15 factor holds alpha at 1 until fade drops below about 0.87, roughly
                    // the first 55 ms.
                    _cg.alpha = Mathf.Clamp01(fade * 1.15f);
                    UpdateTicks(dt, fade);
                    if (t >= 1f) HideImmediate();
                    break;
                }
                case State.Cancel:
                {
                    // 320 ms: czerwony błysk, skurcz i zanik.
                    float t = Mathf.Clamp01(_stateTime / 0.32f);
                    // The ring turns fully red at a third of the animation (about 107 ms). The
                    // fill is left at its last value.
                    float tint = Mathf.Clamp01(t * 3f);
                    _ring.color = Color.Lerp(Gold, CancelColor, tint);
                    _glow.color = WithA(CancelColor, 0.30f * (1f - t));
                    _radiusText.color = WithA(CancelColor, 0.9f * (1f - t));
                    _hintText.color = WithA(CancelColor, 0.30f * (1f - t));
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, t);
                    _cg.alpha = 1f - t;
                    if (t >= 1f) HideImmediate();
                    break;
                }
            }
        }

        /// <summary>
        /// Color is a struct, so the parameter is a copy and the static color constants are never
        /// changed.
        /// </summary>
        private static Color WithA(Color c, float a) { c.a = a; return c; }

        /// <summary>Ticki zapalają się wraz z fillem, z krótkim (180 ms) podbiciem skali o 35%.</summary>
        private void UpdateTicks(float dt, float alphaMul)
        {
            // Thresholds are 0.25, 0.5, 0.75 and 1.0. The 0.0005 tolerance lets a charge of 0.9996
            // light the 100% tick.
            for (int i = 0; i < 4; i++)
            {
                float threshold = (i + 1) * 0.25f;
                bool lit = _charge >= threshold - 0.0005f;
                _tickPop[i] = lit ? Mathf.Min(1f, _tickPop[i] + dt / 0.18f) : 0f;
                // _tickPop rises over 0.18 s, and sin(π·p) goes 0→1→0. The scale therefore peaks
                // at 1.35 around 90 ms and settles back to 1.
                float pop = lit ? 1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI) : 1f;
                _ticks[i].rectTransform.localScale = Vector3.one * pop;
                _ticks[i].color = lit ? WithA(GoldBright, 0.95f * alphaMul) : WithA(Gold, 0.32f * alphaMul);
            }
        }

        private void ApplyFont()
        {
            // The _fontSet latch is set only once a font is present. Until then every call retries
            // Apply.
            if (_fontSet && _radiusText != null && _radiusText.font != null) return;
            MagiaRuniczna.MagiaTmpFont.Apply(_radiusText, _hintText);
            if (_radiusText != null && _radiusText.font != null) _fontSet = true;
        }

        /// <summary>Wspólny konstruktor RectTransforma zakotwiczonego w środku.</summary>
        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            // Centre anchors and pivot make pos an offset from the parent's centre.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        private static Image NewImage(string name, Transform parent, Sprite sprite, float size, bool radial)
        {
            Image img = NewRect(name, parent, new Vector2(size, size), Vector2.zero).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            // Images never take raycasts, so the indicator does not block mouse clicks.
            img.raycastTarget = false;
            img.preserveAspect = true;
            if (radial)
            {
                img.type = Image.Type.Filled;
                img.fillMethod = Image.FillMethod.Radial360;
                // The fill starts at the top and runs clockwise, empty at first. Non-radial images
                // (the track and the ticks) show the whole sprite.
                img.fillOrigin = (int)Image.Origin360.Top;
                img.fillClockwise = true;
                img.fillAmount = 0f;
            }
            return img;
        }

        private TextMeshProUGUI NewText(string name, Transform parent, Vector2 pos, float size, float height)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // A fixed 240-unit box with NoWrap and Overflow keeps labels on one line; long text
            // spills past the box instead of wrapping.
            rt.sizeDelta = new Vector2(240f, height);
            rt.anchoredPosition = pos;
            TextMeshProUGUI t = MagiaRuniczna.MagiaTmpFont.Add(go);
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
            // Builds once per instance. If the font is not ready, _root stays null, and every call
            // that depends on it returns early.
            if (_root != null) return;
            // Bez gotowej czcionki TMP nie budujemy UI.
            if (!MagiaRuniczna.MagiaTmpFont.Ready) return;

            _root = new GameObject("RuneOfKenaz_RadialCanvas");
            // The canvas survives scene loads, so one build serves the whole session.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            MagiaRuniczna.MagiaHudGate.RegisterOverlay(canvas);
            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Matching on height scales by screen height / 1080. For example, a 1440-pixel-tall
            // screen gives 1.333, drawing the ring at about 75 pixels.
            scaler.matchWidthOrHeight = 1f;

            _group = NewRect("Group", _root.transform, new Vector2(160f, 160f), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false;
            _cg.blocksRaycasts = false;
            // Alpha starts at 0; Tick's ease-in raises it.
            _cg.alpha = 0f;

            Sprite ringSprite = MakeRingSprite("RoK_ring", 256, 118f, halfThickness: 2f, soft: false, sigma: 0f);
            // The glow is a Gaussian band slightly inside the ring's radius (112 vs 118) and drawn
            // larger (72 vs 56), so it spreads around the sharp ring.
            Sprite glowSprite = MakeRingSprite("RoK_glow", 256, 112f, halfThickness: 0f, soft: true, sigma: 8.5f);
            Sprite tickSprite = MakeDiamondSprite("RoK_tick", 48);

            // Creation order is sibling order and therefore draw order: glow at the back, then the
            // full track, then the filled ring, then the ticks and text.
            _glow = NewImage("Glow", _group, glowSprite, GlowSize, true);
            _track = NewImage("Track", _group, ringSprite, RingSize, false);
            _ring = NewImage("Ring", _group, ringSprite, RingSize, true);
            // UI y points up. With the fill starting at the top and running clockwise, 25% reaches
            // the right, 50% the bottom, 75% the left and 100% the top, matching tick indices 0–3.
            Vector2[] tickDirs = { Vector2.right, Vector2.down, Vector2.left, Vector2.up };
            for (int i = 0; i < 4; i++)
            {
                Image dot = NewImage("Tick" + ((i + 1) * 25), _group, tickSprite, TickSize, false);
                dot.rectTransform.anchoredPosition = tickDirs[i] * TickRadius;
                _ticks[i] = dot;
            }
            _radiusText = NewText("Radius", _group, new Vector2(0f, -46f), 18f, 22f);
            _hintText = NewText("Hint", _group, new Vector2(0f, -62f), 11f, 16f);

            // The root stays inactive until Begin activates it.
            _root.SetActive(false);
        }

        /// <summary>Proceduralny sprite pierścienia: ostry (ring) lub gaussowsko rozmyty (glow).</summary>
        private static Sprite MakeRingSprite(string name, int size, float radius, float halfThickness, bool soft, float sigma)
        {
            // Mipmaps and trilinear filtering smooth the 256-pixel texture when it is drawn at
            // 56–72 units.
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            Color32[] px = new Color32[size * size];
            float half = (size - 1) * 0.5f;
            // Radius, thickness and sigma are given in units of a 256-pixel texture and scaled to
            // the actual size.
            float scale = size / 256f;
            float r = radius * scale;
            float thick = halfThickness * scale;
            float s = Mathf.Max(0.001f, sigma * scale);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Mathf.Sqrt((x - half) * (x - half) + (y - half) * (y - half));
                    float a;
                    if (soft)
                    {
                        // Gaussian falloff around radius r. At one sigma (8.5 pixels) off the
                        // radius, alpha is exp(-0.5) ≈ 0.61.
                        a = Mathf.Exp(-((dist - r) * (dist - r)) / (2f * s * s));
                        // Fades to zero over the last 6 pixels before the inscribed circle (half =
                        // 127.5); corners beyond it clamp to 0.
                        a *= Mathf.Clamp01((half - dist) / (6.0f * scale)); // wygaś przy krawędzi tekstury.
                    }
                    else
                    {
                        // With a half-thickness of 2, alpha is 1 within 2.1 pixels of r and falls
                        // to 0 at 3.1 pixels, giving a one-pixel antialiased edge.
                        a = Mathf.Clamp01(thick + 1.1f - Mathf.Abs(dist - r)); // antyaliasing krawędzi.
                    }
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(px);
            // Rebuilds the mipmaps and keeps the texture readable.
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }

        private static Sprite MakeDiamondSprite(string name, int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            Color32[] px = new Color32[size * size];
            float half = (size - 1) * 0.5f;
            float reach = size * 0.42f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // The L1 distance from the centre gives a diamond; reach is 0.42 × 48 ≈ 20.2
                    // pixels.
                    float d = Mathf.Abs(x - half) + Mathf.Abs(y - half);
                    // Alpha is 1 up to reach − 0.75 and 0 beyond reach + 0.75, a 1.5-pixel soft
                    // edge.
                    float a = Mathf.Clamp01((reach - d) / 1.5f + 0.5f);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            tex.SetPixels32(px);
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }
    }
}
