/*
 * Draws a charge ring, built from textures generated in code, on a screen-space overlay canvas and
 * animates it with a small state machine. A caller starts a charge with Begin, then feeds progress
 * each frame through one of the setters and ends it with Cast, Cancel or HideImmediate. The
 * setters only store fill, cap flag, pour flag and label text. Tick, which must run every frame,
 * turns that stored state into fill, colour, scale and alpha, and after Cast or Cancel it plays a
 * timed exit and hides the canvas. Ensure builds the canvas lazily and waits until MagiaTmpFont
 * reports ready, so Begin can be a no-op until the font exists.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using MagiaRuniczna;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static MagiaRuniczna.RuneCircleCore;

namespace RuneOfEihwaz
{
    // ════════════════════════════════════════════════════════════════════════════════════
    //  RADIAL CHARGE UI — the on-screen ring shown while a rune charges.
    // ════════════════════════════════════════════════════════════════════════════════════
    //
    //  Procedural circular sprites (gradient ring for the glow, hard ring for the track
    //  and the radial-filled rim) on an overlay canvas — no art assets required. A faint
    //  gold track sits at full radius; a gold ring fills clockwise from the top as the
    //  incantation charges. At 25/50/75/100% small gold diamonds pop in around the ring;
    //  a full charge breathes with a gentle pulse, a capped charge pulses toward red.
    //  On cast the ring sweeps the remainder, grows and fades; on cancel it flashes red,
    //  shrinks and fades.
    internal class RadialChargeUI
    {
        /// <summary>
        /// When set, or when MagiaEnergyLabels.PourY is set, SetChargeTimed labels the cost with
        /// "Y" instead of "eitr".
        /// </summary>
        internal bool PayY;
        // 0..1 progress that overrides the timed fill when set (negative = use the charge).
        internal float PayProgress = -1f;

        /// <summary>
        /// Root of the whole canvas. It stays null until Ensure succeeds, so every public entry
        /// point checks it or checks _state first.
        /// </summary>
        private GameObject _root;
        private RectTransform _group;
        private CanvasGroup _cg;
        /// <summary>
        /// _track is a plain full ring. _ring and _glow are radial-filled images that Tick always
        /// gives the same fill amount.
        /// </summary>
        private Image _track, _glow, _ring;
        /// <summary>
        /// Index i marks (i+1)×25% of charge. Ensure places them right, down, left and up, matching
        /// the clockwise fill that starts at the top.
        /// </summary>
        private readonly Image[] _ticks = new Image[4];
        /// <summary>
        /// Per tick, the 0..1 progress of its pop animation. It is reset to 0 whenever the tick is
        /// unlit, so it pops again when lit later.
        /// </summary>
        private readonly float[] _tickPop = new float[4];
        private TMPro.TextMeshProUGUI _radiusText, _hintText;
        /// <summary>
        /// Latches once the radius label has a font, so ApplyFont stops retrying.
        /// </summary>
        private bool _fontSet;

        private enum State { Hidden, Charging, Cast, Cancel }
        /// <summary>
        /// Hidden is the only state in which Tick does nothing. Cast and Cancel return to Hidden on
        /// their own when their animation ends.
        /// </summary>
        private State _state = State.Hidden;
        /// <summary>
        /// Unscaled seconds since the current state began. It drives the fade-in and both exit
        /// animations.
        /// </summary>
        private float _stateTime;

        // Charge state.
        private float _charge;          // ring fill — becomes the cast sweep's start fill
        /// <summary>
        /// Snapshot of _charge taken by Cast and Cancel, so the cast sweep starts where the ring
        /// already was.
        /// </summary>
        private float _startFillOnEnd;   // ring fill when Cast/Cancel began
        /// <summary>
        /// While the ring is not yet full, a capped charge blends the ring toward CancelColor with
        /// a pulse.
        /// </summary>
        private bool _capped;

        // Pour mode: the ring stays hidden and only the text line shows the poured amount
        // and multiplier.
        private bool _pourMode;

        // Hint override (e.g. a caller's live label); null = default cancel hint.
        private string _customHint;

        /// <summary>
        /// False during the Cast and Cancel animations, even though the ring is still on screen
        /// then.
        /// </summary>
        public bool IsVisible { get { return _state == State.Charging; } }

        // ── Per-frame driver ─────────────────────────────────────────────────────────
        public void Begin()
        {
            // If the font is not ready, _root stays null and Begin returns without entering
            // Charging. Later setters then ignore their input and Tick draws nothing.
            Ensure();
            if (_root == null) return;
            _state = State.Charging;
            _stateTime = 0f;
            _charge = 0f;
            _pourMode = false;
            _customHint = null;
            // Resets the pops so every tick animates again on a new charge.
            for (int i = 0; i < 4; i++) _tickPop[i] = 0f;
            // Called before and after activation so the font gets a second attempt once the labels
            // are active. After the latch, the second call returns at once.
            ApplyFont();
            _root.SetActive(true);
            ApplyFont();
        }

        public void SetCharge(float charge, float radius, float eitrCost, bool capped)
        {
            // The charge is reported to MagiaChargeFx before the state check, so it is reported
            // even when the ring is not charging.
            MagiaChargeFx.Report(MagiaRuneId.Eihwaz, charge);
            if (_state != State.Charging) return;
            // Values above 1 clamp to 1 (1.3 → 1). Ticks and the cap pulse read this value.
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            _pourMode = false;
            // The red tag works because NewText turns rich text on.
            string eitr = capped
                ? string.Format("<color=#FF6E5C>{0:0} {1}</color>", eitrCost, PoolUnit)
                : string.Format("{0:0} {1}", eitrCost, PoolUnit);
            // Example: radius 6.5 and cost 39.6 give "6.5 m  •  40 " followed by PoolUnit.
            _radiusText.text = string.Format("{0:0.#} m  •  {1}", radius, eitr);
        }

        // Label mode: the ring shows the given fill, the big line shows the caller's main text
        // and the hint line holds the caller's live label.
        public void SetLabel(float fill, string main, string hint, bool capped = false)
        {
            if (_state != State.Charging) return;
            _charge = Mathf.Clamp01(fill);
            _capped = capped;
            _pourMode = false;
            // Null becomes "", and Tick only falls back to the default hint on null. So a null
            // hint here shows an empty hint line, not the default.
            _customHint = hint ?? "";
            if (_radiusText != null) _radiusText.text = main ?? "";
        }

        // Time-based fill: the bar shows elapsed/duration (or PayProgress when set), while
        // the number line keeps the live cost beside the seconds.
        public void SetChargeTimed(float charge, float durationSec, float eitrCost, bool capped)
        {
            MagiaChargeFx.Report(MagiaRuneId.Eihwaz, charge);
            if (_state != State.Charging) return;
            // A non-negative PayProgress overrides charge. For PayProgress 0.4 and charge 0.9 the
            // fill is 0.4, and the ticks also follow 0.4.
            _charge = Mathf.Clamp01(PayProgress >= 0f ? PayProgress : charge);
            _capped = capped;
            _pourMode = false;
            string paye = PayY || MagiaEnergyLabels.PourY ? "Y" : "eitr";
            string eitr = capped ? string.Format("<color=#FF6E5C>{0:0} {1}</color>", eitrCost, paye)
                                 : string.Format("{0:0} {1}", eitrCost, paye);
            // Example: durationSec 2.5, cost 30, uncapped gives "2.5 s  •  30 eitr".
            if (_radiusText != null) _radiusText.text = string.Format("{0:0.#} s  •  {1}", durationSec, eitr);
        }

        // Pour display: ring empty, centre line = live poured amount + multiplier.
        public void SetPour(float softFill, float pouredEitr, float mul, float radius, float ratePerSec)
        {
            if (_state != State.Charging) return;
            // A zero charge leaves every tick unlit. Tick's pour branch then hides the ring, glow,
            // track and ticks.
            _charge = 0f;
            _capped = false;
            _pourMode = true;
            // Example: poured 120.4 and mul 1.64 give "120 " + PoolUnit + "  •  ×1.6".
            _radiusText.text = string.Format("{0:0} {1}  •  ×{2:0.0}",
                pouredEitr, PoolUnit, mul);
            _hintText.text = "";
        }

        // ── State transitions ────────────────────────────────────────────────────────
        public void Cast()
        {
            // The effect is notified first, even when the ring is hidden or was never built.
            MagiaChargeFx.Cast();
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cast;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
            // Cast clears the hint at once. Cancel keeps it and fades it in red.
            _hintText.text = "";
        }

        public void Cancel()
        {
            MagiaChargeFx.Cancel();
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cancel;
            _stateTime = 0f;
            // The fill is not changed on cancel. Only colour, scale and alpha animate.
            _startFillOnEnd = _charge;
        }

        /// <summary>
        /// Works before construction too. It leaves _charge alone, because Begin resets it.
        /// </summary>
        public void HideImmediate()
        {
            _state = State.Hidden;
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        public void Tick()
        {
            if (_root == null || _state == State.Hidden) return;
            // Unscaled time keeps the animation running when game time is slowed or paused. The
            // 0.1 s cap stops a long frame from skipping a whole pop or exit.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dt;
            // Absolute time for the sine pulses, so their phase does not restart with each state.
            float t = Time.unscaledTime;

            switch (_state)
            {
                case State.Charging:
                {
                    // Fade-in ease.
                    float fade = Mathf.Clamp01(_stateTime / 0.18f);
                    // Quadratic ease-out over 0.18 s. At 0.09 s fade is 0.5, ease is 0.75, and the
                    // scale is lerp(0.88, 1, 0.75) = 0.97.
                    float ease = 1f - (1f - fade) * (1f - fade);
                    // The 0.999 threshold absorbs float error from callers that compute a full
                    // charge.
                    bool atCap = _charge >= 0.999f;
                    // At 4.2 rad/s the full-charge breath lasts about 1.5 s and scales the group
                    // by ±2.5%.
                    float pulse = atCap ? Mathf.Sin(t * 4.2f) : 0f;

                    _cg.alpha = ease;
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f, ease) * (1f + pulse * 0.025f));

                    // The break skips the fill, the hint fallback and UpdateTicks, so the ticks
                    // are made transparent directly here.
                    if (_pourMode)
                    {
                        // Pour mode: ring, glow, track and ticks are hidden; only the
                        // number line stays visible.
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

                    // Fills from 0.97 up snap to 1, so a charge of 0.98 draws a closed ring. Ticks
                    // still read the raw _charge, so the 100% tick needs 0.9995.
                    float fill = _charge >= 0.97f ? 1f : _charge; // let the line seal itself
                    _ring.fillAmount = fill;
                    _glow.fillAmount = fill;
                    // While filling, the ring moves up to 35% toward GoldBright in step with the
                    // charge. At cap the blend factor swings between 0.6 and 1.0 with the pulse.
                    _ring.color = Color.Lerp(Gold, GoldBright, atCap ? (0.6f + 0.4f * (0.5f + 0.5f * pulse)) : (_charge * 0.35f));
                    // The red warning only runs below full. At cap the gold pulse takes over.
                    if (_capped && !atCap)
                    {
                        // danger swings 0..1 at about 1 Hz, so the red blend moves between 35% and
                        // 70%.
                        float danger = 0.5f + 0.5f * Mathf.Sin(t * 6f);
                        _ring.color = Color.Lerp(_ring.color, CancelColor, 0.35f + 0.35f * danger);
                    }
                    // Glow alpha runs from 0.12 to 0.20 while filling and from 0.22 to 0.32 at
                    // cap.
                    _glow.color = WithA(Gold, atCap ? (0.22f + 0.1f * (0.5f + 0.5f * pulse)) : (0.12f + 0.08f * _charge));
                    _track.color = WithA(Gold, 0.10f);
                    _radiusText.color = WithA(GoldBright, 0.95f);
                    // Only a null _customHint falls back to the default text. The empty string
                    // from SetLabel shows nothing.
                    _hintText.text = _customHint ?? "prawy przycisk myszy – anuluj";
                    _hintText.color = WithA(GoldBright, 0.38f);
                    UpdateTicks(dt, 1f);
                    break;
                }

                case State.Cast:
                {
                    // The cast animation lasts 0.42 s.
                    float p = Mathf.Clamp01(_stateTime / 0.42f);
                    float inv = 1f - p;
                    float ease = 1f - inv * inv;
                    // The sweep to full ends in the first quarter (p = 0.25). Example: start 0.6
                    // at p = 0.125 gives factor 0.5 and fill 0.8.
                    _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f, Mathf.Clamp01(p * 4f));
                    _glow.fillAmount = _ring.fillAmount;
                    // The group grows to 1.55× with the same ease-out shape as the fade-in.
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 1.55f, ease);
                    _ring.color = Color.Lerp(GoldBright, FlashColor, inv);
                    _glow.color = WithA(FlashColor, 0.7f * inv);
                    _track.color = WithA(Gold, 0.13f * inv);
                    // The 1.15 factor holds alpha at 1 until inv drops below about 0.87, which is
                    // p ≈ 0.13. After that it fades linearly.
                    _cg.alpha = Mathf.Clamp01(inv * 1.15f);
                    UpdateTicks(dt, inv);
                    // Going to Hidden makes the next Tick return early, so the finished frame is
                    // not redrawn.
                    if (p >= 1f) { HideImmediate(); break; }
                    break;
                }

                case State.Cancel:
                {
                    // The cancel animation lasts 0.32 s, and the red flash is complete by p = 1/3.
                    // Ticks are not updated here and fade only through _cg.alpha.
                    float p = Mathf.Clamp01(_stateTime / 0.32f);
                    float flash = Mathf.Clamp01(p * 3f);
                    _ring.color = Color.Lerp(Gold, CancelColor, flash);
                    _glow.color = WithA(CancelColor, 0.3f * (1f - p));
                    _radiusText.color = WithA(CancelColor, 0.9f * (1f - p));
                    _hintText.color = WithA(CancelColor, 0.3f * (1f - p));
                    // The group shrinks to 0.72× while the canvas group fades to 0.
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, p);
                    _cg.alpha = 1f - p;
                    if (p >= 1f) HideImmediate();
                    break;
                }
            }
        }

        /// <summary>
        /// Color is a struct, so this changes a copy and leaves the palette field untouched.
        /// </summary>
        private static Color WithA(Color c, float a) { c.a = a; return c; }

        private void UpdateTicks(float dt, float alphaMul)
        {
            for (int i = 0; i < 4; i++)
            {
                // Thresholds are 0.25, 0.5, 0.75 and 1.0. The 0.0005 margin lets 0.9996 light the
                // last tick.
                float threshold = (i + 1) * 0.25f;
                bool lit = _charge >= threshold - 0.0005f;
                // Pop: brief scale+punch when first lit.
                if (lit) _tickPop[i] = Mathf.Min(1f, _tickPop[i] + dt / 0.18f);
                else _tickPop[i] = 0f;
                // The pop runs from 0 to 1 in 0.18 s. sin(π·pop) peaks halfway at scale 1.35 and
                // comes back to 1, which it keeps while lit.
                float pop = lit ? (1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI)) : 1f;
                _ticks[i].rectTransform.localScale = Vector3.one * pop;
                // alphaMul lets the Cast animation fade the ticks along with the ring.
                _ticks[i].color = lit
                    ? WithA(GoldBright, 0.95f * alphaMul)
                    : WithA(Gold, 0.32f * alphaMul);
            }
        }

        // Labels may be built before the shared font is available; re-apply it until the
        // radius label actually has a font.
        private void ApplyFont()
        {
            // Once latched, it skips only while the font is still present, so a lost font is
            // applied again.
            if (_fontSet && _radiusText != null && _radiusText.font != null) return;
            MagiaTmpFont.Apply(_radiusText, _hintText);
            // The latch is set only when a font actually landed on the label.
            if (_radiusText != null && _radiusText.font != null) _fontSet = true;
        }

        // ── Scene-building helpers ───────────────────────────────────────────────────
        private const float RingSize = 56f;
        /// <summary>
        /// The glow image is larger than the ring so its falloff can spread past the line. Sizes
        /// are canvas units at the 1080-high reference.
        /// </summary>
        private const float GlowSize = 72f;
        /// <summary>
        /// The ring line sits at 56 × 118/256 ≈ 25.8 units, so ticks at 32 sit just outside it.
        /// </summary>
        private const float TickRadius = 32f;
        private const float TickSize = 4.5f;

        /// <summary>
        /// Centred anchors and pivot make pos an offset from the parent's centre. SetParent(…,
        /// false) keeps these local values.
        /// </summary>
        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        /// <summary>
        /// Raycasts are off so the overlay never catches clicks. Radial images start empty and fill
        /// clockwise from 12 o'clock.
        /// </summary>
        private static Image NewImage(string name, Transform parent, Sprite sprite, float size, bool radial)
        {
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

        /// <summary>
        /// Returns null when MagiaTmpFont.Add gives no component. NoWrap with Overflow lets a long
        /// label run past the 240-unit box instead of wrapping.
        /// </summary>
        private TMPro.TextMeshProUGUI NewText(string name, Transform parent, Vector2 pos, float size, float height)
        {
            RectTransform rt = NewRect(name, parent, new Vector2(240f, height), pos);
            TMPro.TextMeshProUGUI t = MagiaTmpFont.Add(rt.gameObject);
            if (t == null) return null;
            t.fontSize = size;
            t.alignment = TMPro.TextAlignmentOptions.Center;
            t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            t.overflowMode = TMPro.TextOverflowModes.Overflow;
            t.raycastTarget = false;
            t.richText = true;
            return t;
        }

        private void Ensure()
        {
            if (_root != null) return;
            // Hold construction until the shared TMP font is ready; Begin calls this again.
            if (!MagiaTmpFont.Ready) return;
            _root = new GameObject("RuneOfEihwaz_RadialCanvas");
            // Kept across scene loads, so the canvas is built once per instance.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            Canvas c = _root.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above overlay canvases with a lower sorting order.
            c.sortingOrder = 60;
            MagiaHudGate.RegisterOverlay(c);
            CanvasScaler sc = _root.AddComponent<CanvasScaler>();
            sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new Vector2(1920f, 1080f);
            sc.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Matching height only means the UI scales with screen height. At 1440 pixels high the
            // scale is 1440/1080 ≈ 1.33.
            sc.matchWidthOrHeight = 1f;

            // Everything hangs off this group at screen centre, so Tick scales and fades it all at
            // once.
            _group = NewRect("Group", _root.transform, new Vector2(160f, 160f), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false;
            _cg.blocksRaycasts = false;
            // Starts invisible so the Charging fade-in begins from nothing.
            _cg.alpha = 0f;

            // At the 256 reference, the glow peaks at radius 112, a little inside the ring line at
            // 118.
            Sprite ringSprite = MakeRingSprite("RoE_ring", 256, 118f, 2.0f, false, 0f);
            Sprite glowSprite = MakeRingSprite("RoE_glow", 256, 112f, 0f, true, 8.5f);
            Sprite diamondSprite = MakeDiamondSprite("RoE_tick", 48);

            // Creation order sets draw order: glow at the back, then the track, with the filled
            // ring on top.
            _glow = NewImage("Glow", _group, glowSprite, GlowSize, true);
            _track = NewImage("Track", _group, ringSprite, RingSize, false);
            _ring = NewImage("Ring", _group, ringSprite, RingSize, true);

            Vector2[] tickDir = { Vector2.right, Vector2.down, Vector2.left, Vector2.up };
            for (int i = 0; i < 4; i++)
            {
                Image tk = NewImage("Tick" + ((i + 1) * 25), _group, diamondSprite, TickSize, false);
                tk.rectTransform.anchoredPosition = tickDir[i] * TickRadius;
                _ticks[i] = tk;
            }

            _radiusText = NewText("Radius", _group, new Vector2(0f, -46f), 18f, 22f);
            _hintText = NewText("Hint", _group, new Vector2(0f, -62f), 11f, 16f);
            // Stays inactive until Begin activates it.
            _root.SetActive(false);
        }

        // Radius/thickness are 256-px-canvas reference values; scaled by size/256 so the
        // same numbers read correctly on other sprite sizes too.
        // soft=true  → gradient falloff ring (glow); sigma = falloff width in px
        // soft=false → hard anti-aliased ring (track and filled line)
        private static Sprite MakeRingSprite(string name, int size, float radius, float halfThickness,
            bool soft, float sigma)
        {
            // Mipmaps with trilinear filtering keep the 256-px sprite smooth when drawn at 56–72
            // units.
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            Color32[] px = new Color32[size * size];
            // For size 256 the centre is 127.5, which keeps the ring symmetric between pixel
            // centres.
            float center = (size - 1) * 0.5f;
            float k = size / 256f;
            float rPx = radius * k;
            float halfPx = halfThickness * k;
            // The floor prevents division by zero when sigma is 0.
            float sigPx = Mathf.Max(0.001f, sigma * k);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                    float a;
                    if (soft)
                    {
                        // Symmetric glow falloff around the ring radius, fading toward the
                        // sprite edge so no hard circle clips the glow off.
                        a = Mathf.Exp(-((d - rPx) * (d - rPx)) / (2f * sigPx * sigPx));
                        // Alpha drops linearly to 0 over the last 6k pixels before the sprite
                        // edge. For size 256 that runs from d = 121.5 to 127.5.
                        a *= Mathf.Clamp01((center - d) / (6f * k));
                    }
                    else
                    {
                        // Alpha is 1 within halfPx + 0.1 of the radius and falls to 0 at halfPx +
                        // 1.1. With halfPx 2 and an offset of 2.6, alpha is 0.5.
                        a = Mathf.Clamp01(halfPx + 1.1f - Mathf.Abs(d - rPx));
                    }
                    // Pixels are white with only alpha varying, so Image.color alone sets the hue.
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(px);
            // Rebuilds the mipmaps from the new pixels and keeps the texture readable.
            tex.Apply(true, false);
            // The full-rect mesh covers the whole square the radial fill sweeps.
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }

        private static Sprite MakeDiamondSprite(string name, int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            Color32[] px = new Color32[size * size];
            float center = (size - 1) * 0.5f;
            // For size 48 the diamond's Manhattan radius is 20.16 px.
            float radius = size * 0.42f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Manhattan-distance diamond, softened via clamp.
                    float man = Mathf.Abs(x - center) + Mathf.Abs(y - center);
                    // Alpha is 0.5 exactly on the edge and ramps over 1.5 px. A pixel 0.75 px
                    // inside is fully opaque, and one 0.75 px outside is fully clear.
                    float a = Mathf.Clamp01((radius - man) / 1.5f + 0.5f);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }

        // Palette.
        private static readonly Color Gold = new Color(1f, 0.8f, 0.42f, 1f);          // solid core
        private static readonly Color GoldBright = new Color(1f, 0.93f, 0.72f, 1f);   // warm action tint
        private static readonly Color FlashColor = new Color(1f, 0.96f, 0.86f, 1f);   // cast flare
        /// <summary>
        /// Used by the Cancel animation and by the pulsing warning on a capped charge.
        /// </summary>
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f, 1f); // interrupt
    }
}
