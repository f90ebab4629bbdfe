/*
 * Builds and animates a screen-space charge ring for the Ansuz spell: a glow, a track, a fill
 * ring, four tick marks and two text labels, drawn with sprites generated in code. Callers run
 * Begin, then any of SetCharge, SetChargeTimed, SetPour or SetChargeFlow as often as needed, then
 * Cast or Cancel. Tick must be called every frame, because the setters only store values and label
 * text while Tick turns them into visuals. A small state machine (Hidden, Charging, Cast, Cancel)
 * with a per-state timer picks what Tick draws. The Cast and Cancel states play short timed fades
 * that end in HideImmediate.
 */
using System;
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RuneOfAnsuz
{
    /// <summary>
    /// Screen overlay that shows a ring filling up while the Ansuz spell is
    /// charged, with a flash on cast and a red fade on cancel. Presentation
    /// only, so drawing it changes nothing about what the spell costs or does.
    /// </summary>
    internal class RadialChargeUI
    {
        private const float RingSize = 56f;
        private const float GlowSize = 72f;
        /// <summary>
        /// 56 * 0.5 + 4 = 32 units from the centre, so the tick diamonds sit just outside the
        /// ring's rim.
        /// </summary>
        private const float TickRadius = RingSize * 0.5f + 4f;
        private const float TickSize = 4.5f;

        private GameObject _root;
        private RectTransform _group;
        private CanvasGroup _cg;
        private Image _track, _glow, _ring;
        private readonly Image[] _ticks = new Image[4];
        /// <summary>
        /// Per-tick pop progress from 0 to 1, used for the bounce in UpdateTicks and reset to 0
        /// whenever that tick is unlit.
        /// </summary>
        private readonly float[] _tickPop = new float[4];
        private TextMeshProUGUI _radiusText, _hintText;
        private static readonly Color Gold = new Color(1f, 0.80f, 0.42f);
        private static readonly Color GoldBright = new Color(1f, 0.93f, 0.72f);
        private static readonly Color FlashColor = new Color(1f, 0.96f, 0.86f);
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f);
        /// <summary>
        /// Set once ApplyFont has seen a font on the radius label, so later calls return without
        /// retrying.
        /// </summary>
        private bool _fontSet;
        private enum State { Hidden, Charging, Cast, Cancel }
        private State _state = State.Hidden;
        /// <summary>
        /// Seconds spent in the current state, in unscaled time, reset on every state change.
        /// </summary>
        private float _stateTime;
        private float _charge;
        /// <summary>
        /// Charge captured by Cast and Cancel, so the Cast animation can sweep the fill from where
        /// it stopped to full.
        /// </summary>
        private float _startFillOnEnd;
        private bool _capped;
        // The scroll-pour burst has no fixed target, so it shows a swelling
        // figure instead of a fill.
        private bool _pourMode;

        /// <summary>
        /// False during the Cast and Cancel fades even though the HUD is still drawn.
        /// </summary>
        public bool IsVisible => _state == State.Charging;

        public void Begin()
        {
            // Created on first use and never destroyed, so the HUD recycles.
            Ensure();
            // Ensure leaves _root null until the shared font is ready. In that case the state
            // stays Hidden, so setters and Tick do nothing until a later Begin succeeds.
            if (_root == null)
            {
                return;
            }
            _state = State.Charging;
            _stateTime = 0f;
            _charge = 0f;
            _pourMode = false;
            for (int i = 0; i < 4; i++)
            {
                _tickPop[i] = 0f;
            }
            // The font can only take once it has actually loaded. Without this
            // the HUD waits for the next SetCharge.
            ApplyFont();
            _root.SetActive(true);
            // Returns at once if the first call already found a font.
            ApplyFont();
        }

        public void SetCharge(float charge, float radius, float eitrCost, bool capped)
        {
            // Reported before the state check, so the effect sees the charge even when the HUD is
            // hidden or not yet built.
            MagiaChargeFx.Report(MagiaRuniczna.MagiaRuneId.Ansuz, charge);
            if (_state != State.Charging)
            {
                return;
            }
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            _pourMode = false;
            string cost = capped
                ? $"<color=#FF6E5C>{eitrCost:0} {RuneCircleCore.PoolUnit}</color>"
                : $"{eitrCost:0} {RuneCircleCore.PoolUnit}";
            // For example, radius 12 and cost 30.4 give "12 m  •  30 " followed by the pool unit.
            // When capped, the cost is wrapped in a colour tag, which renders because NewText
            // enables rich text.
            _radiusText.text = $"{radius:0.#} m  •  {cost}";
        }

        /// <summary>
        /// Pour burst: no 100 percent bar, just a swelling number, since
        /// there is no fixed target to fill toward.
        /// </summary>
        public void SetPour(float softFill, float pouredEitr, float mul, float radius, float ratePerSec)
        {
            if (_state != State.Charging)
            {
                return;
            }
            // Zeroing charge and cap keeps the ticks unlit and stops the capped blink while Tick
            // hides the ring parts.
            _charge = 0f;
            _capped = false;
            _pourMode = true;
            // For example, 120.6 poured at a multiplier of 2.46 shows "121 " plus the unit, then
            // "×2.5".
            _radiusText.text = $"{pouredEitr:0} {RuneCircleCore.PoolUnit}  •  ×{mul:0.0}";
            _hintText.text = "";
        }

        public void SetChargeFlow(float costY)
        {
            if (_state != State.Charging)
            {
                return;
            }
            if (_radiusText != null)
            {
                // Only the label changes; charge, cap and pour mode keep their last values.
                _radiusText.text = $"{costY:0} Y";
            }
        }

        public void SetChargeTimed(float charge, float durationSec, float eitrCost, bool capped)
        {
            MagiaChargeFx.Report(MagiaRuniczna.MagiaRuneId.Ansuz, charge);
            if (_state != State.Charging)
            {
                return;
            }
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            _pourMode = false;
            string cost = capped
                ? $"<color=#FF6E5C>{eitrCost:0} {RuneCircleCore.PoolUnit}</color>"
                : $"{eitrCost:0} {RuneCircleCore.PoolUnit}";
            if (_radiusText != null)
            {
                // The same as SetCharge, but the label shows a duration, for example 2.0 becomes
                // "2 s".
                _radiusText.text = $"{durationSec:0.#} s  •  {cost}";
            }
        }

        /// <summary>The release flash, then the HUD fades away. Called
        /// instead of Cancel when the burst actually fires.</summary>
        public void Cast()
        {
            MagiaChargeFx.Cast();
            // Any visible state switches to Cast and restarts the timer, including a Cancel fade
            // that is still running.
            if (_root == null || _state == State.Hidden)
            {
                return;
            }
            _state = State.Cast;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
            // The hint is cleared at once here, while Cancel keeps it so it can fade out in red.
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
            // Works before the HUD exists, because then only the state is set.
            _state = State.Hidden;
            if (_root != null && _root.activeSelf)
            {
                _root.SetActive(false);
            }
        }

        public void Tick()
        {
            if (_root == null || _state == State.Hidden)
            {
                return;
            }
            // Unscaled time keeps the animation running while the game's time scale is paused.
            // Capping dt at 0.1 s stops a long frame hitch from jumping the tick pops forward.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dt;
            float time = Time.unscaledTime;

            switch (_state)
            {
                case State.Charging:
                {
                    float appear = Mathf.Clamp01(_stateTime / 0.18f);
                    // Quadratic ease-out over 0.18 s: at 0.09 s appear is 0.5 and ease is 0.75, so
                    // alpha is 0.75 and scale is 0.97.
                    float ease = 1f - (1f - appear) * (1f - appear);
                    // A threshold just under 1 lets a charge like 0.9995 count as full.
                    bool atMax = _charge >= 0.999f;
                    // At 100 percent the ring holds and just breathes, so it
                    // reads as fully loaded at a glance.
                    float pulse = atMax ? Mathf.Sin(time * 4.2f) : 0f;
                    _cg.alpha = ease;
                    // The pulse varies the scale by ±2.5 percent, only at max.
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f, ease)
                        * (1f + pulse * 0.025f));
                    // Setting the alpha to zero, rather than deactivating objects, lets the next
                    // normal Tick bring everything back.
                    if (_pourMode)
                    {
                        // Scroll-pour burst: the big number is the whole
                        // show. No ring to fill, no hint.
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
                    // From 97 percent on the ring is drawn full.
                    float fill = _charge >= 0.97f ? 1f : _charge;
                    _ring.fillAmount = fill;
                    _glow.fillAmount = fill;
                    // Below max, the ring shifts toward the bright gold by charge * 0.35, for
                    // example 0.175 at half charge. At max it oscillates between 0.6 and 1.
                    _ring.color = Color.Lerp(Gold, GoldBright,
                        atMax ? 0.6f + 0.4f * (0.5f + 0.5f * pulse) : _charge * 0.35f);
                    // A capped charge blinks toward red at 6 rad/s, mixing between 0.35 and 0.7 of
                    // CancelColor. At max the blink is skipped.
                    if (_capped && !atMax)
                    {
                        float blink = 0.5f + 0.5f * Mathf.Sin(time * 6f);
                        _ring.color = Color.Lerp(_ring.color, CancelColor, 0.35f + 0.35f * blink);
                    }
                    // The glow alpha is 0.12 to 0.20 while filling, then pulses between 0.22 and
                    // 0.32 at max.
                    _glow.color = WithA(Gold, atMax
                        ? 0.22f + 0.10f * (0.5f + 0.5f * pulse)
                        : 0.12f + 0.08f * _charge);
                    _track.color = WithA(Gold, 0.10f);
                    _radiusText.color = WithA(GoldBright, 0.95f);
                    _hintText.text = "prawy przycisk myszy – anuluj";
                    _hintText.color = WithA(GoldBright, 0.38f);
                    UpdateTicks(dt, 1f);
                    break;
                }
                case State.Cast:
                {
                    // The flash lasts 0.42 s. The fill reaches full in the first quarter, about
                    // 0.1 s.
                    float t = Mathf.Clamp01(_stateTime / 0.42f);
                    float fade = 1f - t;
                    // The ring snaps already-full then swells outward and thins.
                    _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f, Mathf.Clamp01(t * 4f));
                    _glow.fillAmount = _ring.fillAmount;
                    // Ease-out growth from 1 to 1.55 times the size over the whole flash.
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 1.55f,
                        1f - (1f - t) * (1f - t));
                    // The ring starts at FlashColor (fade = 1) and ends at GoldBright.
                    _ring.color = Color.Lerp(GoldBright, FlashColor, fade);
                    _glow.color = WithA(FlashColor, 0.7f * fade);
                    _track.color = WithA(Gold, 0.13f * fade);
                    // The 1.15 factor keeps the HUD fully opaque until fade drops below about
                    // 0.87, that is for the first 13 percent of the flash.
                    _cg.alpha = Mathf.Clamp01(fade * 1.15f);
                    UpdateTicks(dt, fade);
                    if (t >= 1f)
                    {
                        HideImmediate();
                    }
                    break;
                }
                case State.Cancel:
                {
                    // The cancel lasts 0.32 s. The ring turns fully red in the first third, while
                    // the HUD shrinks to 0.72 and fades out linearly. Fill and ticks are left as
                    // they were.
                    float t = Mathf.Clamp01(_stateTime / 0.32f);
                    float shake = Mathf.Clamp01(t * 3f);
                    _ring.color = Color.Lerp(Gold, CancelColor, shake);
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

        /// <summary>
        /// Color is a struct, so changing the parameter's alpha leaves the caller's colour
        /// untouched.
        /// </summary>
        private static Color WithA(Color c, float a)
        {
            c.a = a;
            return c;
        }

        // The 25 per cent marks along the rim come alive in turn as each step
        // is reached, popping bright and riding a soft bounce so the progress
        // reads as four distinct waypoints rather than one number.
        private void UpdateTicks(float dt, float alphaMul)
        {
            for (int i = 0; i < 4; i++)
            {
                // The thresholds are 0.25, 0.5, 0.75 and 1.0, which match the tick order right,
                // down, left, up for a clockwise fill from the top.
                float at = (i + 1) * 0.25f;
                // The small tolerance lights a tick when the charge is a hair under its mark, for
                // example 0.2496 lights the first one.
                bool lit = _charge >= at - 0.0005f;
                // The pop reaches 1 in 0.18 s. It drops straight to 0 if the charge falls back
                // below the mark, so the pop replays when the mark is reached again.
                _tickPop[i] = lit ? Mathf.Min(1f, _tickPop[i] + dt / 0.18f) : 0f;
                // The sine peaks at 1.35 times the size halfway through the pop, then settles back
                // to 1.
                float popBounce = lit ? 1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI) : 1f;
                _ticks[i].rectTransform.localScale = Vector3.one * popBounce;
                _ticks[i].color = lit
                    ? WithA(GoldBright, 0.95f * alphaMul)
                    : WithA(Gold, 0.32f * alphaMul);
            }
        }

        private void ApplyFont()
        {
            // Retries MagiaTmpFont.Apply on each call until the radius label actually has a font.
            if (_fontSet && _radiusText != null && _radiusText.font != null)
            {
                return;
            }
            MagiaTmpFont.Apply(_radiusText, _hintText);
            if (_radiusText != null && _radiusText.font != null)
            {
                _fontSet = true;
            }
        }

        /// <summary>
        /// Centre anchors and pivot make pos an offset from the parent's centre.
        /// </summary>
        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.transform as RectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        /// <summary>
        /// raycastTarget is off so the HUD never takes clicks. Radial images start empty and fill
        /// clockwise from the top.
        /// </summary>
        private static Image NewImage(string name, Transform parent, Sprite sprite,
            float size, bool radial)
        {
            RectTransform rt = NewRect(name, parent, new Vector2(size, size), Vector2.zero);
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

        /// <summary>
        /// Returns null if MagiaTmpFont.Add gives no component. The labels are 240 wide with no
        /// wrapping, so longer text overflows sideways.
        /// </summary>
        private TextMeshProUGUI NewText(string name, Transform parent, Vector2 pos,
            float size, float height)
        {
            RectTransform rt = NewRect(name, parent, new Vector2(240f, height), pos);
            var text = MagiaTmpFont.Add(rt.gameObject);
            if (text == null)
            {
                return null;
            }
            text.fontSize = size;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            text.richText = true;
            return text;
        }

        /// <summary>
        /// Returns early when the HUD is already built or the font is not ready, so each Begin
        /// retries the build.
        /// </summary>
        private void Ensure()
        {
            if (_root != null)
            {
                return;
            }
            // Wait until the shared font is ready before building the HUD.
            if (!MagiaTmpFont.Ready)
            {
                return;
            }

            _root = new GameObject("RuneOfRaidho_RadialCanvas");
            // The canvas survives scene loads, which is how one HUD is reused across scenes.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            MagiaHudGate.RegisterOverlay(canvas);
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Matching fully on height against a 1080 reference makes every size here scale with
            // screen height.
            scaler.matchWidthOrHeight = 1f;

            _group = NewRect("Group", _root.transform, new Vector2(160f, 160f), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false;
            _cg.blocksRaycasts = false;
            _cg.alpha = 0f;

            // The crisp ring sits at radius 118 on a 256 texture with a half-thickness of 2. The
            // glow is a Gaussian band around radius 112 with a sigma of 8.5.
            Sprite ringSprite = MakeRingSprite("RoR_ring", 256, 118f, 2f, false, 0f);
            Sprite glowSprite = MakeRingSprite("RoR_glow", 256, 112f, 0f, true, 8.5f);
            Sprite tickSprite = MakeDiamondSprite("RoR_tick", 48);

            // Sibling order sets draw order: glow first, then track, ring, ticks and the labels on
            // top.
            _glow = NewImage("Glow", _group, glowSprite, GlowSize, true);
            _track = NewImage("Track", _group, ringSprite, RingSize, false);
            _ring = NewImage("Ring", _group, ringSprite, RingSize, true);
            Vector2[] tickDir =
            {
                Vector2.right,
                Vector2.down,
                Vector2.left,
                Vector2.up,
            };
            for (int i = 0; i < 4; i++)
            {
                Image tick = NewImage("Tick" + ((i + 1) * 25), _group, tickSprite,
                    TickSize, false);
                tick.rectTransform.anchoredPosition = tickDir[i] * TickRadius;
                _ticks[i] = tick;
            }

            _radiusText = NewText("Radius", _group, new Vector2(0f, -46f), 18f, 22f);
            _hintText = NewText("Hint", _group, new Vector2(0f, -62f), 11f, 16f);

            // The root stays inactive until Begin shows it.
            _root.SetActive(false);
        }

        /// <summary>
        /// Generates a white texture whose alpha holds the shape, so each Image's colour fully sets
        /// its tint.
        /// </summary>
        private static Sprite MakeRingSprite(string name, int size, float radius,
            float halfThickness, bool soft, float sigma)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            Texture2D t = tex;
            var pix = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            // Parameters are authored at 256, scaled so the glyph stays put on
            // a larger atlas.
            float scale = size / 256f;
            float r = radius * scale;
            float half = halfThickness * scale;
            // The minimum avoids dividing by zero when sigma is 0.
            float sig = Mathf.Max(0.001f, sigma * scale);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    float a;
                    if (soft)
                    {
                        float diff = d - r;
                        a = Mathf.Exp(-(diff * diff) / (2f * sig * sig));
                        // Fades the glow to zero across the last 6 scaled pixels before the
                        // texture's inscribed edge at radius c, so it never clips at the border.
                        a *= Mathf.Clamp01((c - d) / (6f * scale));
                    }
                    else
                    {
                        // One pixel of anti-aliased edge on each side.
                        a = Mathf.Clamp01(half + 1.1f - Mathf.Abs(d - r));
                    }
                    pix[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            t.SetPixels32(pix);
            // Regenerates the mipmaps, which trilinear filtering needs when 256-pixel sprites are
            // drawn at 56 or 72 units.
            t.Apply(true, false);
            return Sprite.Create(t, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        private static Sprite MakeDiamondSprite(string name, int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            Texture2D t = tex;
            var pix = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            // For 48 pixels, half is 20.16. The L1 distance below makes the shape a diamond.
            float half = size * 0.42f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Abs(x - c) + Mathf.Abs(y - c);
                    // Alpha is 0.5 at the diamond's edge and ramps over 1.5 pixels: full at d ≤
                    // half - 0.75, zero at d ≥ half + 0.75.
                    float a = Mathf.Clamp01((half - d) / 1.5f + 0.5f);
                    pix[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            t.SetPixels32(pix);
            t.Apply(true, false);
            return Sprite.Create(t, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

    }
}
