/*
 * Draws a ring-shaped charge indicator for the dance rune on its own screen-space overlay canvas,
 * which is built lazily and only once the shared TMP font is ready. Callers drive it with Begin,
 * then SetCharge or SetFlowCharge while charging, then Cast or Cancel to end it. Tick, called
 * every frame, animates whichever state is current until the closing animation calls
 * HideImmediate. The charge stored by the setters is read by Tick and UpdateTicks to set ring
 * fill, colours, pulse and the four quarter ticks. Ring, glow and tick sprites are generated pixel
 * by pixel in code.
 */
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfDanceMacabre
{
    /// <summary>Pierścieniowy indykator ładowania tańca: sekwencja WIDOCZNYCH progów (co 25%), glow, płynne domykanie.
    ///     Trzy fazy — ładowanie, cast, anulowanie.
    ///     Bez twardego fontu TMP indykator nie powstaje.</summary>
    internal class RadialChargeUI
    {
        /// <summary>
        /// Sizes are canvas units at the 1920x1080 reference; TickRadius also places the ticks and
        /// sets how far both text lines sit below the centre.
        /// </summary>
        private const float RingSize = 56f;
        private const float GlowSize = 72f;
        private const float TickRadius = 32f;
        private const float TickSize = 4.5f;

        /// <summary>
        /// Stays null until Ensure can build the canvas; until then Begin, Cast, Cancel and Tick
        /// return early and the state never leaves Hidden, so both setters return too.
        /// </summary>
        private UnityEngine.GameObject _root;
        private RectTransform _group;
        private CanvasGroup _cg;
        private Image _track;
        private Image _glow;
        private Image _ring;
        /// <summary>
        /// Index 0..3 maps to the 25, 50, 75 and 100% thresholds; _tickPop holds each tick's pop
        /// progress from 0 to 1.
        /// </summary>
        private readonly Image[] _ticks = new Image[4];
        private TextMeshProUGUI _radiusText;
        private TextMeshProUGUI _hintText;
        private readonly float[] _tickPop = new float[4];
        private bool _fontSet;

        private static readonly Color Gold = new Color(1f, 0.80f, 0.42f, 1f);
        private static readonly Color GoldBright = new Color(1f, 0.93f, 0.72f, 1f);
        private static readonly Color FlashColor = new Color(1f, 0.96f, 0.86f, 1f);
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f, 1f);

        /// <summary>
        /// Hidden goes to Charging on Begin, then to Cast or Cancel, and back to Hidden when Tick
        /// finishes the closing animation; HideImmediate jumps to Hidden from any state.
        /// </summary>
        private enum State { Hidden, Charging, Cast, Cancel }
        private State _state = State.Hidden;
        /// <summary>
        /// Seconds spent in the current state, reset on every transition and advanced only by Tick.
        /// </summary>
        private float _stateTime;
        private float _charge;
        /// <summary>
        /// Charge captured at Cast or Cancel, so the Cast flash can close the ring from where it
        /// stopped.
        /// </summary>
        private float _startFillOnEnd;
        private bool _capped;
        private bool _flowMode;

        /// <summary>
        /// Resets charge and tick pops so a reused indicator starts empty; calling it during Cast
        /// or Cancel restarts the fade-in.
        /// </summary>
        public void Begin()
        {
            Ensure();
            if (_root == null)
            {
                return;
            }
            _flowMode = false;
            _state = State.Charging;
            _stateTime = 0f;
            _charge = 0f;
            for (int i = 0; i < 4; i++)
            {
                _tickPop[i] = 0f;
            }
            _root.SetActive(true);
            // Runs after SetActive so the text objects are active when the font is assigned.
            ApplyFont();
        }

        /// <summary>
        /// The charge is reported to MagiaChargeFx before the state check, so it is reported even
        /// when the indicator is hidden. The "0" format rounds the cost: info "5 m", cost 12.4
        /// gives "5 m  •  12 " plus the pool unit, wrapped in a colour tag when capped.
        /// </summary>
        public void SetCharge(float charge, string info, float eitrCost, bool capped)
        {
            MagiaChargeFx.Report(MagiaRuneId.Dance, charge);
            if (_state != State.Charging)
            {
                return;
            }
            _flowMode = false;
            // Called on every update so a switch from a flow channel back to a cost charge
            // restores the one-line layout.
            FlowTextLayout(false);
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            string costLine = capped ? $"<color=#FF6E5C>{eitrCost:0} {RuneCircleCore.PoolUnit}</color>" : $"{eitrCost:0} {RuneCircleCore.PoolUnit}";
            string label = info + "  •  " + costLine;
            // The text is assigned only when the label changes, so an unchanged label is not
            // reassigned every frame.
            if (_radiusText != null && _radiusText.text != label)
            {
                _radiusText.text = label;
            }
        }

        /// <summary>Kanał z czasem trwania: inna oś i tekst — pełny pierścień = limit, nie 100% ceny.</summary>
        public void SetFlowCharge(float progress, string info)
        {
            if (_state != State.Charging)
            {
                return;
            }
            _flowMode = true;
            FlowTextLayout(true);
            _charge = Mathf.Clamp01(progress);
            // Flow mode never shows the capped red pulse.
            _capped = false;
            if (_radiusText != null && _radiusText.text != info)
            {
                _radiusText.text = info;
            }
        }

        // Kanałowy napis ma dwie linie (zasięg; czas limit) — wyższe pole tekstu i podpowiedź zsunięta niżej.
        private void FlowTextLayout(bool flow)
        {
            if (_radiusText != null)
            {
                _radiusText.rectTransform.sizeDelta = new Vector2(720f, flow ? 52f : 28f);
                _radiusText.rectTransform.anchoredPosition = new Vector2(0f, -(TickRadius + (flow ? TickRadius : 22f)));
            }
            if (_hintText != null)
            {
                _hintText.rectTransform.anchoredPosition = new Vector2(0f, -(TickRadius + (flow ? 78f : 52f)));
            }
        }

        public void Cast()
        {
            // The effect hook runs even when the indicator is hidden or was never built.
            MagiaChargeFx.Cast();
            if (_root == null || _state == State.Hidden)
            {
                return;
            }
            _state = State.Cast;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
            // Clearing the hint removes the cancel prompt during the success flash; Cancel keeps
            // it and only fades it.
            _hintText.text = "";
        }

        /// <summary>Anulowanie tańca: nie rozbłysk sukcesu — przygaszenie + czerwone domknięcie 0,32s.</summary>
        public void Cancel()
        {
            MagiaChargeFx.Cancel();
            if (_root == null || _state == State.Hidden)
            {
                return;
            }
            _state = State.Cancel;
            _stateTime = 0f;
            // Fill is not touched in the Cancel case, so the ring stays at the captured charge
            // while it turns red.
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

        /// <summary>
        /// Must run every frame while visible; it uses unscaled time, so the animation continues
        /// while time scale is zero.
        /// </summary>
        public void Tick()
        {
            if (_root == null || _state == State.Hidden)
            {
                return;
            }
            // Cap dt po freezie (hitstop, klatka-do-klatki, pauza).
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dt;
            float t = Time.unscaledTime;

            switch (_state)
            {
                case State.Charging:
                {
                    // Fade-in (easeOutQuad). Pulsowanie/pop dopiero przy pełnym limicie — w trakcie ładowania spokój.
                    float inT = Mathf.Clamp01(_stateTime / 0.18f);
                    float easeIn = 1f - (1f - inT) * (1f - inT);
                    // isFull = licznik limitu chwycony — nie "visual >= 0.97", to świeciłoby wcześniej niż faktyczny cap.
                    bool isFull = _flowMode ? _charge >= 1f : _charge >= 0.999f;
                    float pulse = isFull ? Mathf.Sin(t * 4.2f) : 0f;
                    _cg.alpha = easeIn;
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f, easeIn) * (1f + pulse * 0.025f));
                    // Pełny pierścień = pełna skala (Eitr) albo limit zasięgu/czasu (tryby kanałowe — 100% ceny ≠ 100% zasięgu).
                    float fill = _flowMode ? _charge : (_charge >= 0.97f ? 1f : _charge);
                    _ring.fillAmount = fill;
                    _glow.fillAmount = fill;
                    // Not full: tint grows with charge, up to 0.35 toward GoldBright. Full: the
                    // tint swings between 0.6 and 1.0 with the pulse.
                    _ring.color = Color.Lerp(Gold, GoldBright, isFull ? (0.6f + 0.4f * (0.5f + 0.5f * pulse)) : (_charge * 0.35f));
                    // The red cap pulse is skipped once full, so the full-charge pulse is never
                    // tinted red.
                    if (_capped && !isFull)
                    {
                        // Brak zasobu — pierścień pulsuje w stronę czerwieni, liczba kosztu też
                        float capPulse = 0.5f + 0.5f * Mathf.Sin(t * 6f);
                        _ring.color = Color.Lerp(_ring.color, CancelColor, 0.35f + 0.35f * capPulse);
                    }
                    _glow.color = WithA(Gold, isFull ? (0.22f + 0.10f * (0.5f + 0.5f * pulse)) : (0.12f + 0.08f * _charge));
                    _track.color = WithA(Gold, 0.10f);
                    _radiusText.color = WithA(GoldBright, 0.95f);
                    // Set only when different, so Cast's cleared hint is restored after a later
                    // Begin.
                    if (_hintText.text != "Prawy przycisk – anuluj")
                    {
                        _hintText.text = "Prawy przycisk – anuluj";
                    }
                    _hintText.color = WithA(GoldBright, 0.38f);
                    UpdateTicks(dt, 1f);
                    break;
                }
                case State.Cast:
                {
                    // Rozbłysk: dociągnięcie do pełna, jasne pchnięcie na zewnątrz, zgaszenie
                    float u = Mathf.Clamp01(_stateTime / 0.42f);
                    float fade = 1f - u;
                    _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f, Mathf.Clamp01(u * 4f));
                    _glow.fillAmount = _ring.fillAmount;
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 1.55f, 1f - (1f - u) * (1f - u));
                    // Starts at FlashColor and settles to GoldBright as the fade reaches zero.
                    _ring.color = Color.Lerp(GoldBright, FlashColor, fade);
                    _glow.color = WithA(FlashColor, 0.70f * fade);
                    _track.color = WithA(Gold, 0.13f * fade);
                    // The 1.15 factor keeps alpha at 1 until u is about 0.13, then it fades to
                    // zero.
                    _cg.alpha = Mathf.Clamp01(fade * 1.15f);
                    UpdateTicks(dt, fade);
                    if (u >= 1f)
                    {
                        HideImmediate();
                    }
                    break;
                }
                case State.Cancel:
                {
                    // Anulowanie: przygasnięcie + krótkie czerwone domknięcie
                    float u = Mathf.Clamp01(_stateTime / 0.32f);
                    float redIn = Mathf.Clamp01(u * 3f);
                    _ring.color = Color.Lerp(Gold, CancelColor, redIn);
                    _glow.color = WithA(CancelColor, 0.30f * (1f - u));
                    _radiusText.color = WithA(CancelColor, 0.90f * (1f - u));
                    _hintText.color = WithA(CancelColor, 0.30f * (1f - u));
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, u);
                    _cg.alpha = 1f - u;
                    if (u >= 1f)
                    {
                        HideImmediate();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Color is a struct, so the parameter is a copy and the caller's colour is unchanged.
        /// </summary>
        private static Color WithA(Color c, float a)
        {
            c.a = a;
            return c;
        }

        /// <summary>
        /// A tick counts as reached 0.0005 below its threshold, so 0.2496 lights the first one. Its
        /// pop runs over 0.18 s with scale 1 + 0.35·sin(π·p), peaking at 1.35 halfway. Dropping
        /// below resets the pop, so re-reaching pops again.
        /// </summary>
        private void UpdateTicks(float dt, float alphaMul)
        {
            for (int i = 0; i < 4; i++)
            {
                float threshold = (i + 1) * 0.25f;
                bool reached = _charge >= threshold - 0.0005f;
                _tickPop[i] = reached ? Mathf.Min(1f, _tickPop[i] + dt / 0.18f) : 0f;
                float scale = reached ? (1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI)) : 1f;
                _ticks[i].rectTransform.localScale = Vector3.one * scale;
                _ticks[i].color = reached ? WithA(GoldBright, 0.95f * alphaMul) : WithA(Gold, 0.32f * alphaMul);
            }
        }

        /// <summary>
        /// _fontSet is set only once the radius text really has a font, so a failed Apply is
        /// retried on the next Begin.
        /// </summary>
        private void ApplyFont()
        {
            // ApplyFont tylko gdy font jeszcze nie siedzi, nie co-klatkowo — zwykle po aktywacji no-op.
            if (_fontSet && _radiusText != null && _radiusText.font != null) { return; }
            MagiaRuniczna.MagiaTmpFont.Apply(new TMP_Text[] { _radiusText, _hintText });
            if (_radiusText != null && _radiusText.font != null) { _fontSet = true; }
        }

        /// <summary>
        /// Centre anchors and pivot make pos an offset from the parent's centre.
        /// </summary>
        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            var go = new UnityEngine.GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        /// <summary>
        /// Radial images fill clockwise from the top starting at zero; raycastTarget is off so the
        /// overlay never catches clicks.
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
        /// Returns null when MagiaTmpFont.Add gives nothing back. No wrapping with overflow lets
        /// long labels run past the 720 width; rich text is needed for the cost colour tag.
        /// </summary>
        private TextMeshProUGUI NewText(string name, Transform parent, Vector2 pos, float size, float height)
        {
            var go = MagiaRuniczna.MagiaTmpFont.Add(NewRect(name, parent, new Vector2(720f, height), pos).gameObject);
            if (go == null) { return null; }
            go.fontSize = size;
            go.alignment = TextAlignmentOptions.Center;
            go.textWrappingMode = TextWrappingModes.NoWrap;
            go.overflowMode = TextOverflowModes.Overflow;
            go.raycastTarget = false;
            go.richText = true;
            return go;
        }

        /// <summary>
        /// Builds the canvas once; while the font is not ready it returns without building, so each
        /// Begin tries again.
        /// </summary>
        private void Ensure()
        {
            if (_root != null)
            {
                return;
            }
            if (!MagiaRuniczna.MagiaTmpFont.Ready)
            {
                return; // H11: bez twardego fontu nie stawiamy TMP (placeholder blok)
            }
            _root = new UnityEngine.GameObject("RuneOfDanceMacabre_RadialCanvas");
            // The canvas survives scene loads, so one instance serves the whole session.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            MagiaRuniczna.MagiaHudGate.RegisterOverlay(canvas);
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A match value of 1 scales by screen height only.
            scaler.matchWidthOrHeight = 1f;

            _group = NewRect("Group", _root.transform, new Vector2(160f, 160f), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false;
            _cg.blocksRaycasts = false;
            // Starts transparent so nothing shows before Tick's fade-in.
            _cg.alpha = 0f;

            // Sprite'y sproceduralne: pierścień, cienki glow, romb-symbol
            var ringSprite = MakeRingSprite("RoDM_ring", 256, 118f, 2.0f, false, 0f);
            var glowSprite = MakeRingSprite("RoDM_glow", 256, 112f, 0f, true, 8.5f);
            var tickSprite = MakeDiamondSprite("RoDM_tick", 48);

            // Siblings draw in creation order: glow under the full track, filled ring on top;
            // track and ring share one sprite.
            _glow = NewImage("Glow", _group, glowSprite, GlowSize, true);
            _track = NewImage("Track", _group, ringSprite, RingSize, false);
            _ring = NewImage("Ring", _group, ringSprite, RingSize, true);

            // Right, down, left, up are the points a clockwise fill from the top reaches at 25,
            // 50, 75 and 100%.
            var dirs = new[] { Vector2.right, Vector2.down, Vector2.left, Vector2.up };
            for (int i = 0; i < 4; i++)
            {
                var tick = NewImage("Tick" + (((i + 1) * 25) + ""), _group, tickSprite, TickSize, false);
                tick.rectTransform.anchoredPosition = dirs[i] * TickRadius;
                _ticks[i] = tick;
            }
            _radiusText = NewText("Radius", _group, new Vector2(0f, -(TickRadius + 22f)), 18f, 28f);
            _hintText = NewText("Hint", _group, new Vector2(0f, -(TickRadius + 52f)), 11f, 22f);
            // Left inactive until Begin activates it.
            _root.SetActive(false);
        }

        // ---------- sproceduralne spritey ----------

        private static Sprite MakeRingSprite(string name, int size, float radius, float halfThickness, bool soft, float sigma)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            var px = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            float scale = size / 256f;
            float r = radius * scale;
            float ht = halfThickness * scale;
            float sg = Mathf.Max(0.001f, sigma * scale);
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)), a;
                if (soft)
                {
                    a = Mathf.Exp(-((d - r) * (d - r)) / (2f * sg * sg));
                    a *= Mathf.Clamp01((c - d) / (6f * scale));
                }
                else
                {
                    a = Mathf.Clamp01(ht + 1.1f - Mathf.Abs(d - r));
                }
                px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
            }
            tex.SetPixels32(px);
            // Rebuilds mipmaps for the trilinear filter and keeps the texture readable.
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
        }

        /// <summary>
        /// Manhattan distance gives a diamond of radius 0.42·size (20.16 px for 48); alpha is 1 at
        /// 0.75 px inside that radius and 0 at 0.75 px outside, a 1.5 px soft edge.
        /// </summary>
        private static Sprite MakeDiamondSprite(string name, int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            var px = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            float radius = size * 0.42f;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dist = Mathf.Abs(x - c) + Mathf.Abs(y - c);
                float a = Mathf.Clamp01((radius - dist) / 1.5f + 0.5f);
                px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
            }
            tex.SetPixels32(px);
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
        }
    }
}
