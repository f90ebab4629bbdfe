/*
 * Builds and animates a circular on-screen charge indicator made of a radially filled arc over a
 * faint track, four diamond ticks that light at each quarter, a main label and a hint line
 * beneath. Begin builds the objects lazily through Ensure, and only once the TMP font is ready.
 * The caller then feeds progress with one of the Set methods and calls Tick every frame. Tick
 * reads the shared state fields, eases the ring in, and plays the Cast or Cancel fade-out until it
 * calls HideImmediate. A RadialWatch869 component on the root hides the ring if Tick stops
 * arriving or an ending animation stalls.
 */
using BepInEx;
using HarmonyLib;
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfUruz
{
    /// <summary>
    /// Kolisty wskaźnik ładowania runy Uruz: pierścień postępu, kreski co 25 %
    /// i etykieta „promień / Eitra” pod pierścieniem.
    /// </summary>
    internal class RadialChargeUI
    {
        // Geometria.
        private const float RingSize = 56f;
        /// <summary>
        /// The glow is larger than the ring so its soft halo spills past the arc, and TickRadius
        /// puts the tick centres outside the ring band.
        /// </summary>
        private const float GlowSize = 72f;
        private const float TickRadius = 32f;
        private const float TickSize = 4.5f;

        // Kolory lokalne.
        private static readonly Color Gold = new Color(1f, 0.80f, 0.42f, 1f);
        private static readonly Color GoldBright = new Color(1f, 0.93f, 0.72f, 1f);
        private static readonly Color FlashColor = new Color(1f, 0.96f, 0.86f, 1f);
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f, 1f);

        /// <summary>
        /// Begin moves the state to Charging, which then moves to Cast or Cancel; both end in
        /// Hidden through HideImmediate once their animation completes.
        /// </summary>
        private enum State { Hidden, Charging, Cast, Cancel }

        private GameObject _root;
        private RectTransform _group;           // wspólna skala/pozycja (pierścień, kreski i etykiety zmieniają się razem)
        private CanvasGroup _cg;
        private Image _track;
        private Image _glow;
        private Image _ring;
        private readonly Image[] _ticks = new Image[4];
        private readonly float[] _tickPop = new float[4];   // efekt „wskoku” kreski (0..1)
        private TextMeshProUGUI _radiusText;
        private TextMeshProUGUI _hintText;
        private bool _fontSet;

        private State _state = State.Hidden;
        private float _stateTime;
        /// <summary>
        /// Starting at -99 means "long ago", so the staleness checks fire at once if nothing
        /// refreshes these values.
        /// </summary>
        private float _lastSet = -99f;
        internal float LastTick = -99f;

        private float _charge;         // wypełnienie łuku (0..1)
        private float _startFillOnEnd; // wypełnienie w chwili Cast/Cancel
        private bool _capped;          // koszt na limicie puli → łuk miga na czerwono
        private bool _pourMode;        // tryb wlewania: etykieta = wlana Eitra
        private string _customHint;    // jawna wskazówka pod etykietą

        /// <summary>Liczba wygaszeń przez strażnika 0.40.869.</summary>
        internal static int Watchdog869;

        /// <summary>
        /// This is true only while charging, not during the end animations; Shown covers those.
        /// </summary>
        public bool IsVisible => _state == State.Charging;

        /// <summary>0.40.869 — overlay w ogóle na ekranie (Charging lub animacja końca).</summary>
        internal bool Shown => _state != State.Hidden;

        /// <summary>0.40.869 — trwa animacja rzucenia/anulowania.</summary>
        internal bool Ending => _state == State.Cast || _state == State.Cancel;

        /// <summary>
        /// Exposed so RadialWatch869 can detect an ending animation that has run for over a second.
        /// </summary>
        internal float StateTime => _stateTime;

        /// <summary>
        /// Rozpoczyna ładowanie: zeruje stan i pokazuje pierścień.
        /// </summary>
        public void Begin()
        {
            // When the font is not ready, Ensure leaves _root null, so Begin keeps the Hidden
            // state and later Set calls return early.
            Ensure();
            if (_root == null) return;
            _state = State.Charging;
            // Refreshing _lastSet here stops Tick's 0.6 s staleness check from cancelling on the
            // first frame.
            _lastSet = Time.unscaledTime;
            _stateTime = 0f;
            _charge = 0f;
            _pourMode = false;
            _customHint = null;
            for (int i = 0; i < 4; i++) _tickPop[i] = 0f;
            ApplyFont();
            _root.SetActive(true);
            // ApplyFont runs again after activation because it returns early only once _radiusText
            // actually holds a font; otherwise the second call retries the assignment.
            ApplyFont();
        }

        /// <summary>
        /// Refreshes _lastSet and reports to MagiaChargeFx even outside Charging, then updates fill
        /// and label only while charging; for example, radius 7.26 and cost 30.4 print as "7.3 m  •
        /// 30" followed by the pool unit, wrapped in a red colour tag when capped.
        /// </summary>
        public void SetCharge(float charge, float radius, float eitrCost, bool capped)
        {
            _lastSet = Time.unscaledTime;
            MagiaRuniczna.MagiaChargeFx.Report(MagiaRuniczna.MagiaRuneId.Uruz, charge);
            if (_state != State.Charging) return;
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            _pourMode = false;
            string eitraPart = capped
                ? $"<color=#FF6E5C>{eitrCost:0} {RuneCircleCore.PoolUnit}</color>"
                : $"{eitrCost:0} {RuneCircleCore.PoolUnit}";
            _radiusText.text = $"{radius:0.#} m  •  {eitraPart}";
        }

        /// <summary>
        /// Wariant czasowy: ta sama mechanika wypełnienia co SetCharge, ale zamiast
        /// promienia etykieta pokazuje czas trwania w sekundach.
        /// </summary>
        public void SetChargeTimed(float charge, float durationSec, float eitrCost, bool capped)
        {
            _lastSet = Time.unscaledTime;
            MagiaRuniczna.MagiaChargeFx.Report(MagiaRuniczna.MagiaRuneId.Uruz, charge);
            if (_state != State.Charging) return;
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            _pourMode = false;
            string eitraPart = capped
                ? $"<color=#FF6E5C>{eitrCost:0} {RuneCircleCore.PoolUnit}</color>"
                : $"{eitrCost:0} {RuneCircleCore.PoolUnit}";
            // Same flow as SetCharge, with the duration in the label; for example, 12.04 s prints
            // as "12 s".
            if (_radiusText != null) _radiusText.text = $"{durationSec:0.#} s  •  {eitraPart}";
        }

        /// <summary>
        /// Runtime UI — hak runy: dowolny napis z jawnym wypełnieniem łuku, używany gdy runa
        /// nie korzysta z mechanizmu promienia.
        /// </summary>
        public void SetLabel(float fill, string main, string hint, bool capped = false)
        {
            _lastSet = Time.unscaledTime;
            if (_state != State.Charging) return;
            _charge = Mathf.Clamp01(fill);
            _capped = capped;
            _pourMode = false;
            // A null hint becomes an empty string, which shows no hint line at all; only a null
            // _customHint, as reset by Begin, brings back the default cancel text in Tick.
            _customHint = hint ?? "";
            if (_radiusText != null) _radiusText.text = main ?? "";
        }

        /// <summary>
        /// Wariant wlewania: etykieta pokazuje ilość wlanej Eitry i mnożnik zamiast promienia,
        /// łuk pierścienia pozostaje zgaszony.
        /// </summary>
        public void SetPour(float softFill, float pouredEitr, float mul, float radius, float ratePerSec)
        {
            _lastSet = Time.unscaledTime;
            if (_state != State.Charging) return;
            // With the charge at zero, a Cast that follows pour mode sweeps the arc from empty,
            // because _startFillOnEnd copies this value.
            _charge = 0f;                 // pierścień zgaszony
            _capped = false;
            _pourMode = true;
            // The label uses only pouredEitr and mul; for example, 45.6 and 1.27 give "46", the
            // pool unit, then "•  ×1.3".
            _radiusText.text = $"{pouredEitr:0} {RuneCircleCore.PoolUnit}  •  ×{mul:0.0}";
            _hintText.text = "";
        }

        public void Cast()
        {
            // The effect report happens before the guard, so it runs even when the UI was never
            // built or is already hidden.
            MagiaRuniczna.MagiaChargeFx.Cast();
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cast;
            _stateTime = 0f;
            // The Cast animation sweeps the arc from this stored fill to full.
            _startFillOnEnd = _charge;
            _hintText.text = "";
        }

        /// <summary>
        /// Tick also calls this itself when no Set call has arrived for 0.6 s.
        /// </summary>
        public void Cancel()
        {
            MagiaRuniczna.MagiaChargeFx.Cancel();
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cancel;
            _stateTime = 0f;
            _startFillOnEnd = _charge;   // czerwień od razu, łuk stoi w miejscu
        }

        public void HideImmediate()
        {
            // Sets Hidden even when the root was never built, and deactivates the root only if it
            // is active.
            _state = State.Hidden;
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        // ── Animacja ────────────────────────────────────────────────────

        public void Tick()
        {
            LastTick = Time.unscaledTime;   // watchdog 0.40.869 (działa mimo zamrożenia czasu gry)
            // LastTick is recorded before this guard, so the watchdog sees Tick alive even while
            // hidden.
            if (_root == null || _state == State.Hidden) return;

            // Capping dt at 0.1 s keeps a long hitch from skipping an animation; a 0.5 s frame
            // advances it by only 0.1 s.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dt;
            float now = Time.unscaledTime;

            switch (_state)
            {
                case State.Charging:
                {
                    // Brak odświeżenia postępu przez 0,6 s → anuluj.
                    if (now - _lastSet > 0.6f) { Cancel(); break; }

                    // This is a quadratic ease-out over 0.18 s: at stateTime 0.09, sIn is 0.5 and
                    // sEase is 0.75, giving alpha 0.75 and scale 0.97.
                    float sIn = Mathf.Clamp01(_stateTime / 0.18f);
                    float sEase = 1f - (1f - sIn) * (1f - sIn);
                    bool full = _charge >= 0.999f;
                    // The pulse runs only at full charge and adds ±2.5 % to the scale.
                    float pulse = full ? Mathf.Sin(now * 4.2f) : 0f;

                    _cg.alpha = sEase;
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f, sEase) * (1f + pulse * 0.025f));

                    if (_pourMode)
                    {
                        // Tryb wlewania: łuk i kreski zgaszone, widoczna tylko etykieta.
                        _ring.fillAmount = 0f;
                        _glow.fillAmount = 0f;
                        _ring.color = WithA(Gold, 0f);
                        _glow.color = WithA(Gold, 0f);
                        _track.color = WithA(Gold, 0f);
                        for (int i = 0; i < 4; i++) _ticks[i].color = WithA(Gold, 0f);
                        _radiusText.color = WithA(GoldBright, 0.95f); // etykieta = wlana Eitra
                        _hintText.text = "";
                        _hintText.color = WithA(GoldBright, 0f);
                        break;
                    }

                    // From 0.97 upward the arc is drawn closed, but the pulse and the fourth tick
                    // need 0.999 and 0.9995. Between those values the ring looks full without
                    // pulsing.
                    float shown = _charge >= 0.97f ? 1f : _charge;
                    _ring.fillAmount = shown;
                    _glow.fillAmount = shown;

                    // Below full, the gold-to-bright blend grows with the charge up to 0.35; at
                    // full it oscillates between 0.6 and 1.0 with the pulse.
                    Color ringCol = Color.Lerp(Gold, GoldBright, full ? 0.6f + 0.4f * (0.5f + 0.5f * pulse) : _charge * 0.35f);
                    // The capped blink is suppressed at full charge and mixes in 35–70 % red.
                    if (_capped && !full)
                    {
                        // Koszt na limicie puli: łuk miga w czerwień.
                        float u = 0.5f + 0.5f * Mathf.Sin(now * 6f);
                        ringCol = Color.Lerp(ringCol, CancelColor, 0.35f + 0.35f * u);
                    }
                    _ring.color = ringCol;
                    _glow.color = WithA(Gold, full ? 0.22f + 0.10f * (0.5f + 0.5f * pulse) : 0.12f + 0.08f * _charge);

                    _track.color = WithA(Gold, 0.10f);
                    _radiusText.color = WithA(GoldBright, 0.95f);
                    _hintText.text = _customHint ?? "prawy przycisk myszy – anuluj";
                    _hintText.color = WithA(GoldBright, 0.38f);

                    // alphaMul 1 keeps the ticks at full strength while charging; Cast passes its
                    // fade instead.
                    UpdateTicks(dt, 1f);
                    break;
                }

                case State.Cast:
                {
                    // Cast lasts 0.42 s, and the arc closes within the first quarter of it; from a
                    // fill of 0.5, t = 0.125 gives 0.75. Meanwhile the scale eases from 1 to 1.55.
                    float t = Mathf.Clamp01(_stateTime / 0.42f);
                    float fade = 1f - t;

                    // Łuk domyka się do pełna, grupa rośnie i gaśnie.
                    _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f, Mathf.Clamp01(t * 4f));
                    _glow.fillAmount = _ring.fillAmount;
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 1.55f, 1f - (1f - t) * (1f - t));

                    _ring.color = Color.Lerp(GoldBright, FlashColor, fade);
                    _glow.color = WithA(FlashColor, 0.70f * fade);

                    _track.color = WithA(Gold, 0.13f * fade);
                    // The factor 1.15 holds alpha at 1 until fade drops below about 0.87, which is
                    // t ≈ 0.13.
                    _cg.alpha = Mathf.Clamp01(fade * 1.15f);

                    UpdateTicks(dt, fade);
                    if (t >= 1f) HideImmediate();
                    break;
                }

                case State.Cancel:
                {
                    // Cancel lasts 0.32 s and the red flash saturates at a third of it. The fill
                    // and ticks are not updated here, so they hold their last look under the
                    // fading group alpha.
                    float t = Mathf.Clamp01(_stateTime / 0.32f);
                    float flash = Mathf.Clamp01(t * 3f);

                    _ring.color = Color.Lerp(Gold, CancelColor, flash);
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

        private static Color WithA(Color c, float a) { c.a = a; return c; }

        /// <summary>
        /// Kreski zapalają się kolejno przy 25/50/75/100 % z krótkim „wskokiem”.
        /// </summary>
        private void UpdateTicks(float dt, float alphaMul)
        {
            for (int i = 0; i < 4; i++)
            {
                // The thresholds are 0.25, 0.5, 0.75 and 1.0 with a 0.0005 tolerance, so a charge
                // of 0.2496 already lights the first tick. With fill starting at the top and
                // running clockwise, these ticks sit right, bottom, left and top.
                float thr = (i + 1) * 0.25f;
                bool reached = _charge >= thr - 0.0005f;
                // The pop timer ramps over 0.18 s and resets to 0 whenever the charge falls below
                // the threshold, so crossing it again replays the pop.
                _tickPop[i] = reached ? Mathf.Min(1f, _tickPop[i] + dt / 0.18f) : 0f;
                // sin(π·p) peaks at p = 0.5, so a tick grows to 1.35× and settles back to 1.
                float pop = reached ? 1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI) : 1f;
                _ticks[i].rectTransform.localScale = Vector3.one * pop;
                _ticks[i].color = reached ? WithA(GoldBright, 0.95f * alphaMul) : WithA(Gold, 0.32f * alphaMul);
            }
        }

        private void ApplyFont()
        {
            // Once the label holds a font, this returns at once; until then every call retries the
            // assignment.
            if (_fontSet && _radiusText != null && _radiusText.font != null) return;
            MagiaTmpFont.Apply(_radiusText, _hintText);
            if (_radiusText != null && _radiusText.font != null) _fontSet = true;
        }

        // ── Budowanie strukturalne ──────────────────────────────────────

        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            // With centred anchors and pivot, anchoredPosition is an offset from the parent's
            // centre.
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

        private static Image NewImage(string name, Transform parent, Sprite sprite, float size, bool radial)
        {
            // Disabling raycastTarget keeps the overlay from catching clicks. Radial images fill
            // clockwise from the top and start empty.
            Image img = NewRect(name, parent, new Vector2(size, size), Vector2.zero).gameObject.AddComponent<Image>();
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
            // When MagiaTmpFont.Add returns null, the caller receives null and the text field
            // stays unset.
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
            if (!MagiaTmpFont.Ready) return;   // bez czcionki nie stawiamy martwych napisów

            _root = new GameObject("RuneOfUruz_RadialCanvas");
            // The root persists across scene loads, so Ensure rebuilds it only if it has been
            // destroyed.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            // The watchdog sits on the root, so its LateUpdate runs only while the root is active.
            _root.AddComponent<RadialWatch869>().Ui = this;   // watchdog 0.40.869
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            MagiaHudGate.RegisterOverlay(canvas);

            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Matching height fully means the UI scales with screen height relative to 1080.
            scaler.matchWidthOrHeight = 1f;

            // Ring, ticks and labels all sit under this group, so one scale and one CanvasGroup
            // alpha move them together.
            _group = NewRect("Group", _root.transform, new Vector2(160f, 160f), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false;
            _cg.blocksRaycasts = false;
            _cg.alpha = 0f;

            // Both sprites are generated at 256 px. The ring is a thin band of radius 118, and the
            // glow is a Gaussian of radius 112.
            Sprite ringSprite = MakeRingSprite("RoM_ring", 256, 118f, 2f, false, 0f);
            Sprite glowSprite = MakeRingSprite("RoM_glow", 256, 112f, 0f, true, 8.5f);
            Sprite tickSprite = MakeDiamondSprite("RoM_tick", 48);

            // Sibling order sets the drawing order: glow at the back, then track, ring, ticks and
            // labels.
            _glow = NewImage("Glow", _group, glowSprite, GlowSize, true);
            // The track reuses the ring sprite without fill, as a faint full circle behind the
            // arc.
            _track = NewImage("Track", _group, ringSprite, RingSize, false);
            _ring = NewImage("Ring", _group, ringSprite, RingSize, true);

            // Kreski na obwodzie (prawo, dół, lewo, góra), każda co 1/4 meteru.
            Vector2[] tickDir = { Vector2.right, Vector2.down, Vector2.left, Vector2.up };
            for (int i = 0; i < 4; i++)
            {
                Image tk = NewImage("Tick" + ((i + 1) * 25), _group, tickSprite, TickSize, false);
                tk.rectTransform.anchoredPosition = tickDir[i] * TickRadius;
                _ticks[i] = tk;
            }

            // Etykiety pod pierścieniem (pod wspólną skalą group).
            _radiusText = NewText("Radius", _group, new Vector2(0f, -46f), 18f, 22f);
            _hintText = NewText("Hint", _group, new Vector2(0f, -62f), 11f, 16f);

            // The root stays inactive until Begin switches it on.
            _root.SetActive(false);
        }

        /// <summary>
        /// Pierścień (soft = false): pasmo kołowe z miękkimi krawędziami (1,1 px feathera),
        /// białe — pod tintem koloru.
        /// Glow (soft = true): gaussowska dzwonka wokół promienia, przycięta do 0 u krawędzi
        /// sprajtu.
        /// </summary>
        private static Sprite MakeRingSprite(string name, int size, float radius, float halfThickness, bool soft, float sigma)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            Color32[] px = new Color32[size * size];
            // c is the centre of the pixel grid, 127.5 for 256 px, and scale converts the
            // 256-based parameters to other sizes.
            float c = (size - 1) * 0.5f;
            float scale = size / 256f;
            float r = radius * scale;
            float ht = halfThickness * scale;
            float sg = Mathf.Max(0.001f, sigma * scale);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    float a;
                    if (soft)
                    {
                        // This Gaussian around r is multiplied by a ramp that reaches 0 at
                        // distance c, so the corners and edges stay fully transparent.
                        a = Mathf.Exp(-((d - r) * (d - r)) / (2f * sg * sg));
                        a *= Mathf.Clamp01((c - d) / (6f * scale)); // Czyste obcięcie ~6px od wewnątrz krawędzi
                    }
                    else
                    {
                        // This is a hard band with a 1.1 px fringe: with ht = 2, alpha is 1 where
                        // |d − r| ≤ 1.1 and 0 beyond 3.1.
                        a = Mathf.Clamp01(ht + 1.1f - Mathf.Abs(d - r));
                    }
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(px);
            // Apply(true, false) rebuilds the mipmaps needed by trilinear filtering and keeps the
            // texture readable.
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
        }

        /// <summary>
        /// Romb (norma diamentowa) z antyaliasem 1,5 px.
        /// </summary>
        private static Sprite MakeDiamondSprite(string name, int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            Color32[] px = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            // This is an L1 "diamond" distance: at size 48, r is 20.16, and alpha is 0.5 exactly
            // where m equals r, ramping over ±0.75 px.
            float r = size * 0.42f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float m = Mathf.Abs(x - c) + Mathf.Abs(y - c);
                    float a = Mathf.Clamp01((r - m) / 1.5f + 0.5f);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
        }
    }

    /// <summary>
    /// 0.40.869 — Strażnik pierścienia Uruz. Co klatkę gasi pierścień, gdy Tick nie był
    /// wołany od 0,4 s albo animacja rzucenia/anulowania trwa ponad 1 s.
    /// </summary>
    internal sealed class RadialWatch869 : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Ensure sets this reference when it adds the component.
        /// </summary>
        internal RadialChargeUI Ui;

        private void LateUpdate()
        {
            try
            {
                if (Ui == null || !Ui.Shown) return;
                // Tick's absence is judged after 0.4 s, shorter than Tick's own 0.6 s limit for
                // missing Set calls.
                bool stale = Time.unscaledTime - Ui.LastTick > 0.4f;
                // The end animations take 0.42 s and 0.32 s, so an Ending state older than 1 s is
                // no longer progressing.
                bool stuck = Ui.Ending && Ui.StateTime > 1f;
                if (!stale && !stuck) return;
                Ui.HideImmediate();
                RadialChargeUI.Watchdog869++;
                MagiaLog.Throttled("uruz.watch869",
                    "Uruz (0.40.869): pierścień zgaszony przez strażnika (" + (stale ? "brak odświeżania" : "zastygłe gaśnięcie") + ")", 20f, BepInEx.Logging.LogLevel.Info);
            }
            catch (System.Exception e) { MagiaLog.Site("RadialWatch869", e); }
        }
    }
}
