/*
 * Draws the Tiwaz charge indicator as a screen-space overlay. It has a soft glow, a faint track, a
 * ring that fills clockwise, four diamond ticks and two text labels, all built in code on the
 * first Begin after MagiaTmpFont reports ready. Callers run it as a small state machine. Begin
 * enters Charging, then SetCharge, SetChargeTimed(Slow) or SetPour feed it charge and label text,
 * and Cast or Cancel start an exit animation. Tick must run every frame: it animates the current
 * state on unscaled time and deactivates the canvas when an exit animation ends.
 */
using System;
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RuneOfTiwaz
{
    /// <summary>
    /// Pierścień ładowania: sprite 256 px (ring + miękkie halo Gaussa),
    /// progi 25/50/75/100% oznaczone czterema znacznikami, które podskakują po przekroczeniu.
    /// </summary>
    internal class RadialChargeUI
    {
        /// <summary>
        /// Only Charging counts as visible, so IsVisible turns false as soon as Cast or Cancel
        /// starts, even while the exit animation is still on screen. In Hidden the canvas is
        /// inactive and Tick does nothing.
        /// </summary>
        private enum State { Hidden, Charging, Cast, Cancel }

        private static readonly Color Gold = new Color(1f, 0.80f, 0.42f, 1f);
        private static readonly Color GoldBright = new Color(1f, 0.93f, 0.72f, 1f);
        private static readonly Color FlashColor = new Color(1f, 0.96f, 0.86f, 1f);
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f, 1f);

        /// <summary>
        /// Sizes are canvas units under the 1080-high reference scaler. The ring is 56 wide (radius
        /// 28), so ticks at radius 32 sit just outside it.
        /// </summary>
        private const float RingSize = 56f;
        private const float GlowSize = 72f;
        private const float TickRadius = 32f;
        private const float TickSize = 4.5f;

        private GameObject _root;
        private RectTransform _group;
        private CanvasGroup _cg;
        private Image _track, _glow, _ring;
        private readonly Image[] _ticks = new Image[4];
        /// <summary>
        /// Bounce progress of each tick, from 0 to 1. It drops back to 0 whenever the charge falls
        /// below that tick's threshold.
        /// </summary>
        private readonly float[] _tickPop = new float[4];
        private TextMeshProUGUI _radiusText, _hintText;
        private bool _fontSet;

        private State _state = State.Hidden;
        /// <summary>
        /// Seconds since the current state began, counted in unscaled time; each state's animation
        /// reads it as its clock.
        /// </summary>
        private float _stateTime;
        private float _charge;
        /// <summary>
        /// Charge captured when Cast or Cancel starts, so the Cast animation can sweep the ring
        /// from there to full.
        /// </summary>
        private float _startFillOnEnd;
        private bool _capped;
        /// <summary>
        /// Set by SetPour and cleared by the other setters. While set, Tick hides the ring, glow,
        /// track and ticks and shows only the label.
        /// </summary>
        private bool _pourMode;

        /// <summary>Opcjonalny opis opłaty wystrzału — gdy ustawiony, zastępuje koszt eitr w etykiecie
        /// (SetCharge / SetChargeTimedSlow). Reset w `Begin()`.</summary>
        internal string ShotPayment;

        /// <summary>Override tekstu w fazie Charging. Gdy ustawione — zastępuje koszt w etykiecie
        /// promienia w SetCharge. Reset w `Begin()`.</summary>
        internal string PoolText;

        public bool IsVisible => _state == State.Charging;

        public void Begin()
        {
            // Ensure builds nothing until the font is ready. When it leaves _root null, Begin
            // stays Hidden, later setters return early and Tick does nothing, so the next Begin
            // simply retries.
            Ensure();
            if (_root == null) return;
            _state = State.Charging; PoolText = null;
            _stateTime = 0f; _charge = 0f; _pourMode = false; ShotPayment = null;
            // Clearing the pops lets ticks crossed during the previous charge bounce again.
            for (int i = 0; i < 4; i++) _tickPop[i] = 0f;
            ApplyFont();
            _root.SetActive(true);
            ApplyFont();
        }

        /// <summary>
        /// Label priority is PoolText, then ShotPayment, then the rounded cost. For example radius
        /// 7.46 and cost 30.4 give "7.5 m  •  30 " followed by the pool unit. The charge is
        /// reported to MagiaChargeFx before the state check, so it is reported even while hidden.
        /// </summary>
        public void SetCharge(float charge, float radius, float eitrCost, bool capped)
        {
            MagiaChargeFx.Report(MagiaRuneId.Tiwaz, charge);
            if (_state != State.Charging) return;
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            _pourMode = false;
            // When capped, the cost is wrapped in a rich-text colour tag; ShotPayment replaces the
            // whole cost text, tag included.
            string cur = ShotPayment ?? (capped ? $"<color=#FF6E5C>{eitrCost:0} {RuneCircleCore.PoolUnit}</color>" : $"{eitrCost:0} {RuneCircleCore.PoolUnit}");
            _radiusText.text = $"{radius:0.#} m  •  {cur}";
            if (PoolText != null) _radiusText.text = $"{radius:0.#} m  •  {PoolText}";
        }

        public void SetChargeTimed(float charge, float durationSec, float eitrCost, bool capped)
        {
            MagiaChargeFx.Report(MagiaRuneId.Tiwaz, charge);
            // Passing slowPct 0 and bleedReady false makes the label show only the duration.
            SetChargeTimedSlow(charge, durationSec, 0f, eitrCost, capped, false);
        }

        /// <summary>Wariant czasowy: górna etykieta pokazuje czas trwania (i spowolnienie, gdy
        /// większe niż 0.5%) oraz znacznik krwawienia; koszt trafia do podpowiedzi.</summary>
        public void SetChargeTimedSlow(float charge, float durationSec, float slowPct, float eitrCost, bool capped, bool bleedReady)
        {
            MagiaChargeFx.Report(MagiaRuneId.Tiwaz, charge);
            if (_state != State.Charging) return;
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            _pourMode = false;
            string br = bleedReady ? " · <color=#FF6666>+krw.</color>" : "";
            // Example: duration 6.4 with slow 12.6 gives "6 s · −13%", while slow 0.3 is below the
            // 0.5 cutoff and gives "6.4 s".
            string main = slowPct > 0.5f ? $"{durationSec:0} s · −{slowPct:0}%{br}" : $"{durationSec:0.#} s{br}";
            // These null checks matter because NewText returns null when MagiaTmpFont.Add does.
            if (_radiusText != null) _radiusText.text = main;
            if (_hintText != null)
            {
                string cost = ShotPayment ?? (capped ? $"<color=#FF6E5C>{eitrCost:0} {RuneCircleCore.PoolUnit}</color>" : $"{eitrCost:0} {RuneCircleCore.PoolUnit}");
                _hintText.text = cost;
            }
        }

        /// <summary>
        /// The label shows only the poured amount and multiplier. For example 45.6 and 1.27 give
        /// "46" plus the pool unit, then "  •  ×1.3". Zeroing the charge keeps every tick off.
        /// </summary>
        public void SetPour(float softFill, float pouredEitr, float mul, float radius, float ratePerSec)
        {
            if (_state != State.Charging) return;
            _charge = 0f;
            _capped = false;
            _pourMode = true;
            _radiusText.text = $"{pouredEitr:0} {RuneCircleCore.PoolUnit}  •  ×{mul:0.0}";
            _hintText.text = "";
        }

        public void Cast()
        {
            // MagiaChargeFx is told about the cast even when the indicator is hidden. A Cast from
            // the Cast or Cancel state restarts the clock.
            MagiaChargeFx.Cast();
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cast;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
            _hintText.text = "";
        }

        public void Cancel()
        {
            // As with Cast, the fx call comes first. A Cancel during a Cast animation switches to
            // the cancel animation from the captured fill.
            MagiaChargeFx.Cancel();
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cancel;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
        }

        public void HideImmediate()
        {
            // The state is set to Hidden even when the canvas was never built.
            _state = State.Hidden;
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        public void Tick()
        {
            if (_root == null || _state == State.Hidden) return;
            // The step is capped at 0.1 s, so a frame hitch cannot skip most of a 0.18–0.42 s
            // animation. Unscaled time keeps the animations running when time scale changes.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dt;
            float now = Time.unscaledTime;

            switch (_state)
            {
                case State.Charging:
                {
                    // Fade-in over 0.18 s with a quadratic ease-out. At 0.09 s, intro 0.5 gives
                    // ease 0.75, alpha 0.75 and scale 0.97.
                    float intro = Mathf.Clamp01(_stateTime / 0.18f);
                    float easeOut = 1f - (1f - intro) * (1f - intro);
                    bool full = _charge >= 0.999f;
                    // At full charge the sine swings the scale by ±2.5% at 4.2 rad/s.
                    float pulse = full ? Mathf.Sin(now * 4.2f) : 0f;

                    _cg.alpha = easeOut;
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f, easeOut) * (1f + pulse * 0.025f));

                    // Pour mode makes the ring parts transparent and breaks before UpdateTicks, so
                    // tick scales keep their last values.
                    if (_pourMode)
                    {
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

                    // Fill snaps to a closed ring from 0.97, but the full-charge pulse and
                    // brighter colour wait until 0.999.
                    float fill = _charge >= 0.97f ? 1f : _charge;
                    _ring.fillAmount = fill;
                    _glow.fillAmount = fill;
                    // Below full the blend toward GoldBright is charge × 0.35, so charge 0.5 gives
                    // 0.175; at full it oscillates between 0.6 and 1.0.
                    _ring.color = Color.Lerp(Gold, GoldBright, full ? 0.6f + 0.4f * (0.5f + 0.5f * pulse) : _charge * 0.35f);
                    // The capped warning pulls the ring 35–70% toward CancelColor at 6 rad/s and
                    // stops once the charge is full.
                    if (_capped && !full)
                    {
                        float warn = 0.5f + 0.5f * Mathf.Sin(now * 6f);
                        _ring.color = Color.Lerp(_ring.color, CancelColor, 0.35f + 0.35f * warn);
                    }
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
                    // Cast lasts 0.42 s. The fill reaches full in the first quarter: from 0.4, p
                    // 0.125 gives 0.7. Scale eases out to 1.55, and alpha, multiplied by 1.15,
                    // stays at 1 until p is about 0.13.
                    float p = Mathf.Clamp01(_stateTime / 0.42f);
                    float fade = 1f - p;
                    _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f, Mathf.Clamp01(p * 4f));
                    _glow.fillAmount = _ring.fillAmount;
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 1.55f, 1f - (1f - p) * (1f - p));
                    _ring.color = Color.Lerp(GoldBright, FlashColor, fade);
                    _glow.color = WithA(FlashColor, 0.70f * fade);
                    _track.color = WithA(Gold, 0.13f * fade);
                    _cg.alpha = Mathf.Clamp01(fade * 1.15f);
                    UpdateTicks(dt, fade);
                    // The return skips the break once HideImmediate has deactivated the canvas.
                    if (p >= 1f) { HideImmediate(); return; }
                    break;
                }
                case State.Cancel:
                {
                    // Cancel lasts 0.32 s. The ring turns red within the first third while
                    // everything shrinks to 0.72 and fades. Fill and ticks are left as they were.
                    float p = Mathf.Clamp01(_stateTime / 0.32f);
                    float toRed = Mathf.Clamp01(p * 3f);
                    _ring.color = Color.Lerp(Gold, CancelColor, toRed);
                    _glow.color = WithA(CancelColor, 0.30f * (1f - p));
                    _radiusText.color = WithA(CancelColor, 0.90f * (1f - p));
                    _hintText.color = WithA(CancelColor, 0.30f * (1f - p));
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, p);
                    _cg.alpha = 1f - p;
                    if (p >= 1f) HideImmediate();
                    break;
                }
            }
        }

        private static Color WithA(Color c, float a) { c.a = a; return c; }

        /// <summary>
        /// Thresholds are 0.25, 0.5, 0.75 and 1.0, less 0.0005, so a charge of 0.9996 still lights
        /// the last tick.
        /// </summary>
        private void UpdateTicks(float dt, float alphaMul)
        {
            for (int i = 0; i < 4; i++)
            {
                float threshold = (i + 1) * 0.25f;
                bool on = _charge >= threshold - 0.0005f;
                // podskok znacznika po przekroczeniu progu
                _tickPop[i] = on ? Mathf.Min(1f, _tickPop[i] + dt / 0.18f) : 0f;
                // The pop runs 0→1 over 0.18 s, and sin(π·pop) scales the tick up to 1.35 at the
                // midpoint and back to 1.
                float pop = on ? 1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI) : 1f;
                _ticks[i].rectTransform.localScale = Vector3.one * pop;
                _ticks[i].color = on ? WithA(GoldBright, 0.95f * alphaMul) : WithA(Gold, 0.32f * alphaMul);
            }
        }

        private void ApplyFont()
        {
            // The font is applied until the radius label actually has one; _fontSet is only raised
            // once it does.
            if (_fontSet && _radiusText != null && _radiusText.font != null) return;
            MagiaTmpFont.Apply(new TMP_Text[] { _radiusText, _hintText });
            if (_radiusText != null && _radiusText.font != null) _fontSet = true;
        }

        /// <summary>
        /// Centred anchors and pivot make pos an offset from the parent's centre.
        /// </summary>
        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        /// <summary>
        /// Radial images start empty, filling clockwise from the top. Raycasts are off, so nothing
        /// in the ring ever takes clicks.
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

        private TextMeshProUGUI NewText(string name, Transform parent, Vector2 pos, float size, float height)
        {
            // Labels are 240 wide with no wrapping; longer text overflows sideways.
            var tmp = MagiaTmpFont.Add(NewRect(name, parent, new Vector2(240f, height), pos).gameObject);
            if (tmp == null) return null;
            tmp.fontSize = size;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.raycastTarget = false;
            tmp.richText = true;
            return tmp;
        }

        private void Ensure()
        {
            // The canvas is built at most once per instance. Before the font is ready this returns
            // without building, and the next Begin retries.
            if (_root != null) return;
            if (!MagiaTmpFont.Ready) return;

            _root = new GameObject("RuneOfTiwaz_RadialCanvas");
            UnityEngine.Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            MagiaHudGate.RegisterOverlay(canvas);
            var scaler = _root.AddComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = UnityEngine.UI.CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A match value of 1 scales only by screen height.
            scaler.matchWidthOrHeight = 1f;

            _group = NewRect("Group", _root.transform, new Vector2(160f, 160f), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false; _cg.blocksRaycasts = false; _cg.alpha = 0f;

            // Radii are in 256-px sprite space, where the half size is 128. The hard ring sits at
            // 118; the glow is a Gaussian band at 112 with sigma 8.5.
            var ringSprite = MakeRingSprite("RoT_ring", 256, radius: 118f, halfThickness: 2.0f, soft: false, sigma: 0f);
            var glowSprite = MakeRingSprite("RoT_glow", 256, radius: 112f, halfThickness: 0f, soft: true, sigma: 8.5f);
            var tickSprite = MakeDiamondSprite("RoT_tick", 48);

            // Creation order sets draw order: glow, then track, then the filled ring, with the
            // ticks on top.
            _glow = NewImage("Glow", _group, glowSprite, GlowSize, true);
            _track = NewImage("Track", _group, ringSprite, RingSize, false);
            _ring = NewImage("Ring", _group, ringSprite, RingSize, true);
            // Right, down, left, up are a quarter, half, three quarters and a full turn clockwise
            // from the top fill origin, matching Tick25 to Tick100.
            Vector2[] tickDir = { Vector2.right, Vector2.down, Vector2.left, Vector2.up };
            for (int i = 0; i < 4; i++)
            {
                var tk = NewImage($"Tick{(i + 1) * 25}", _group, tickSprite, TickSize, false);
                tk.rectTransform.anchoredPosition = tickDir[i] * TickRadius;
                _ticks[i] = tk;
            }

            _radiusText = NewText("Radius", _group, new Vector2(0f, -46f), 18f, 22f);
            _hintText = NewText("Hint", _group, new Vector2(0f, -62f), 11f, 16f);
            _root.SetActive(false);
        }

        /// <summary>
        /// Builds a white texture whose alpha depends on each pixel's distance from the centre, so
        /// Image.color supplies the tint.
        /// </summary>
        private static Sprite MakeRingSprite(string name, int size, float radius, float halfThickness, bool soft, float sigma)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            var px = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            float scale = size / 256f;
            float r = radius * scale, ht = halfThickness * scale;
            // The floor keeps the Gaussian division away from zero when sigma is 0.
            float sig = Mathf.Max(0.001f, sigma * scale);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dist = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    float alpha;
                    if (soft)
                    {
                        alpha = Mathf.Exp(-((dist - r) * (dist - r)) / (2f * sig * sig));
                        // This multiplier fades the glow to zero within 6 scaled px of the texture
                        // edge.
                        alpha *= Mathf.Clamp01((c - dist) / (6f * scale));
                    }
                    else
                    {
                        // With half thickness 2, alpha is 1 where |dist − r| ≤ 2.1 and falls to 0
                        // by 3.1, giving a one-pixel anti-aliased edge.
                        alpha = Mathf.Clamp01(ht + 1.1f - Mathf.Abs(dist - r));
                    }
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            tex.SetPixels32(px);
            // Mipmaps are regenerated for trilinear filtering, and the texture stays readable.
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }

        /// <summary>
        /// Builds a white diamond texture whose alpha comes from each pixel's Manhattan distance to
        /// the centre.
        /// </summary>
        private static Sprite MakeDiamondSprite(string name, int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            var px = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            float rad = size * 0.42f, soft = 1.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Abs(x - c) + Mathf.Abs(y - c);
                    // The +0.5 centres the 1.5-px ramp on the diamond edge; for size 48 that edge
                    // is at L1 distance 20.16.
                    float a = Mathf.Clamp01((rad - d) / soft + 0.5f);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            tex.SetPixels32(px);
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }
    }
}
