/*
 * Drives an on-screen radial charge meter made of a gold ring that fills with charge, a soft glow
 * behind it, four diamond ticks at the quarter marks, and two text lines. Begin builds the overlay
 * once through Ensure, which waits until the TMP font is ready, and enters Charging. SetCharge
 * feeds the fill and the label, and Cast or Cancel switch to a closing animation. Tick animates
 * whichever state is current and finishes by calling HideImmediate, so nothing fades or hides
 * unless Tick keeps being called. Each state change resets _stateTime to zero so the timings in
 * Tick restart.
 */
using System;
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfCalming
{
    internal class RadialChargeUI
    {
        private static readonly Color Gold        = new Color(1.00f, 0.80f, 0.42f, 1.00f);
        private static readonly Color GoldBright  = new Color(1.00f, 0.93f, 0.72f, 1.00f);
        private static readonly Color FlashColor  = new Color(1.00f, 0.96f, 0.86f, 1f);
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f, 1f);

        /// <summary>
        /// Tick does nothing while Hidden; Cast and Cancel are one-shot closing states that return
        /// to Hidden when their timer ends.
        /// </summary>
        private enum State { Hidden, Charging, Cast, Cancel }

        private GameObject _root;
        private RectTransform _group;
        private CanvasGroup _cg;
        private Image _track, _glow, _ring;
        /// <summary>
        /// Ticks are indexed by quarter, so index 0 is 25% charge and index 3 is 100%.
        /// </summary>
        private readonly Image[] _ticks = new Image[4];
        /// <summary>
        /// Pop progress for each tick runs from 0 to 1 while it is lit and drops back to 0 as soon
        /// as it is unlit.
        /// </summary>
        private readonly float[] _tickPop = new float[4];
        private TextMeshProUGUI _radiusText;
        private TextMeshProUGUI _hintText;
        /// <summary>
        /// Set only once the radius text really has a font, so ApplyFont keeps retrying until then.
        /// </summary>
        private bool _fontSet;

        private State _state = State.Hidden;
        private float _stateTime;
        private float _charge;
        /// <summary>
        /// Charge captured when Cast or Cancel starts, so the cast sweep can run from the reached
        /// fill up to full.
        /// </summary>
        private float _startFillOnEnd;
        private bool _capped;

        /// <summary>
        /// When not null, this replaces the cost part of the radius label; Begin clears it for each
        /// new charge.
        /// </summary>
        internal string PoolText;

        /// <summary>
        /// Sizes are canvas units against the 1080-pixel reference height set in Ensure.
        /// </summary>
        private const float RingSize   = 56f;
        private const float GlowSize   = 72f;
        private const float TickRadius = 32f;
        private const float TickSize   = 4.5f;

        public void Begin()
        {
            Ensure();
            // If the font was not ready, Ensure leaves _root null and the state stays Hidden, so
            // later SetCharge, Cast and Cancel calls skip their UI work.
            if (_root == null) return;
            _state = State.Charging;
            PoolText = null;
            _stateTime = 0f;
            _charge = 0f;
            for (int i = 0; i < 4; i++) _tickPop[i] = 0f;
            _root.SetActive(true);
            ApplyFont();
        }

        public void SetCharge(float charge, float radius, float eitrCost, bool capped)
        {
            // Reported before the state check, so the effect receives charge even when the meter
            // is hidden.
            MagiaChargeFx.Report(MagiaRuniczna.MagiaRuneId.Wunjo, charge);
            if (_state != State.Charging) return;
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            string yLabel = MagiaYLabelRules.Short(MagiaCastFlow.CalmingOn);
            // The capped cost is wrapped in a rich-text colour tag, which works because NewText
            // enables richText.
            string costLine = capped
                ? $"<color=#FF6E5C>{eitrCost:0} {yLabel}</color>"
                : $"{eitrCost:0} {yLabel}";
            // Radius uses "0.#", so 7.0 shows as "7 m" and 7.46 as "7.5 m".
            _radiusText.text = $"{radius:0.#} m  •  {costLine}";
            if (PoolText != null)
                _radiusText.text = $"{radius:0.#} m  •  {PoolText}";
        }

        public void Cast()
        {
            MagiaChargeFx.Cast();
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cast;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
            // The hint is cleared only on cast; on cancel it stays and fades out in red.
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

        public void HideImmediate()
        {
            _state = State.Hidden;
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        public void Tick()
        {
            if (_root == null || _state == State.Hidden) return;

            // Unscaled time keeps the meter animating while the game's time scale is paused, and
            // the 0.1 s cap stops a frame hitch from skipping most of a short animation.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dt;
            float t = Time.unscaledTime;

            switch (_state)
            {
                case State.Charging:
                {
                    float p = Mathf.Clamp01(_stateTime / 0.18f);
                    // Ease-out over 0.18 s: at 0.09 s p is 0.5 and e is 1 - 0.25 = 0.75.
                    float e = 1f - (1f - p) * (1f - p);
                    bool full = _charge >= 0.999f;
                    float pulse = full ? Mathf.Sin(t * 4.2f) : 0f;
                    _cg.alpha = e;
                    // Scale grows from 0.88 to 1 with the fade-in, and at full charge the pulse
                    // adds a ±2.5% throb.
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f, e) * (1f + pulse * 0.025f));
                    // Charge at or above 0.97 shows a closed ring, so the last small gap never
                    // lingers.
                    float fill = _charge >= 0.97f ? 1f : _charge;
                    _ring.fillAmount = fill;
                    _glow.fillAmount = fill;
                    // Below full, brightness follows charge, e.g. 0.5 charge gives a lerp factor
                    // of 0.175; at full it swings between 0.6 and 1.0 with the pulse.
                    _ring.color = Color.Lerp(Gold, GoldBright, full ? 0.6f + 0.4f * (0.5f + 0.5f * pulse) : _charge * 0.35f);
                    // When capped but not full, the ring blinks toward red, blending 35% to 70% of
                    // CancelColor.
                    if (_capped && !full)
                    {
                        float blink = 0.5f + 0.5f * Mathf.Sin(t * 6f);
                        _ring.color = Color.Lerp(_ring.color, CancelColor, 0.35f + 0.35f * blink);
                    }
                    _glow.color = WithA(Gold, full ? 0.22f + 0.10f * (0.5f + 0.5f * pulse)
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
                    // The cast lasts 0.42 s; the fill reaches full in its first quarter, about
                    // 0.105 s, from whatever charge was captured.
                    float p = Mathf.Clamp01(_stateTime / 0.42f);
                    float flash = 1f - p;
                    _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f, Mathf.Clamp01(p * 4f));
                    _glow.fillAmount = _ring.fillAmount;
                    float outE = 1f - (1f - p) * (1f - p);
                    // Ease-out expansion to 1.55 times size while the flash fades.
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 1.55f, outE);
                    _ring.color = Color.Lerp(GoldBright, FlashColor, flash);
                    _glow.color = WithA(FlashColor, 0.7f * flash);
                    _track.color = WithA(Gold, 0.13f * flash);
                    // Multiplying by 1.15 keeps full opacity until flash drops below about 0.87,
                    // roughly the first 13% of the cast.
                    _cg.alpha = Mathf.Clamp01(flash * 1.15f);
                    UpdateTicks(dt, flash);
                    // Returns right away so nothing else runs after the meter has been hidden.
                    if (p >= 1f) { HideImmediate(); return; }
                    break;
                }
                case State.Cancel:
                {
                    float p = Mathf.Clamp01(_stateTime / 0.32f);
                    // The cancel lasts 0.32 s; the ring turns fully red after the first third,
                    // while scale and alpha run over the whole time.
                    float k = Mathf.Clamp01(p * 3f);
                    _ring.color = Color.Lerp(Gold, CancelColor, k);
                    _glow.color = WithA(CancelColor, 0.30f * (1f - p));
                    _radiusText.color = WithA(CancelColor, 0.9f * (1f - p));
                    _hintText.color = WithA(CancelColor, 0.30f * (1f - p));
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, p);
                    _cg.alpha = 1f - p;
                    if (p >= 1f) HideImmediate();
                    break;
                }
            }
        }

        private static Color WithA(Color c, float a) { c.a = a; return c; }

        private void UpdateTicks(float dt, float alphaMul)
        {
            for (int i = 0; i < 4; i++)
            {
                float t = (i + 1) * 0.25f;
                // Thresholds are 0.25, 0.5, 0.75 and 1.0; the 0.0005 margin lets a charge of
                // 0.9996 still light the last tick.
                bool lit = _charge >= t - 0.0005f;
                _tickPop[i] = lit ? Mathf.Min(1f, _tickPop[i] + dt / 0.18f) : 0f;
                // Sin(pop·π) goes 0 → 1 → 0, so a newly lit tick swells to 1.35× at 0.09 s and
                // settles back to 1× at 0.18 s.
                float s = lit ? 1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI) : 1f;
                _ticks[i].rectTransform.localScale = Vector3.one * s;
                _ticks[i].color = lit ? WithA(GoldBright, 0.95f * alphaMul)
                                      : WithA(Gold, 0.32f * alphaMul);
            }
        }

        private void ApplyFont()
        {
            if (_fontSet && _radiusText != null && _radiusText.font != null) return;
            MagiaTmpFont.Apply(_radiusText, _hintText);
            // MagiaTmpFont.Apply may leave the font unset, so the flag is set only after checking.
            if (_radiusText != null && _radiusText.font != null) _fontSet = true;
        }

        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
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
            var img = NewRect(name, parent, new Vector2(size, size), Vector2.zero).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            // All images are square, so preserveAspect keeps the sprites undistorted.
            img.preserveAspect = true;
            if (radial)
            {
                img.type = Image.Type.Filled;
                img.fillMethod = Image.FillMethod.Radial360;
                // The fill starts at the top and runs clockwise, which matches the tick placement
                // built in Ensure.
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
            // With no font ready, nothing is built and _root stays null, so a later Begin tries
            // again.
            if (!MagiaTmpFont.Ready) return;

            _root = new GameObject("RuneOfCalming_RadialCanvas");
            // The canvas survives scene loads, so it is built once for the life of the game.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            MagiaHudGate.RegisterOverlay(canvas);
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A value of 1 scales by screen height alone against 1080.
            scaler.matchWidthOrHeight = 1f;

            _group = NewRect("Group", _root.transform, new Vector2(160f, 160f), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false;
            _cg.blocksRaycasts = false;
            _cg.alpha = 0f;

            // The ring is a hard 2-unit half-width band at radius 118 of a 256 texture; the glow
            // is a Gaussian band with sigma 8.5 at radius 112.
            var ringSprite = MakeRingSprite("RoC_ring", 256, 118f, 2f, false, 0f);
            var glowSprite = MakeRingSprite("RoC_glow", 256, 112f, 0f, true, 8.5f);
            var tickSprite = MakeDiamondSprite("RoC_tick", 48);

            // Creation order sets sibling order, so glow draws under the track, and the track
            // under the filling ring.
            _glow = NewImage("Glow", _group, glowSprite, GlowSize, true);
            _track = NewImage("Track", _group, ringSprite, RingSize, false);
            _ring = NewImage("Ring", _group, ringSprite, RingSize, true);

            // Right, down, left, up places 25%, 50%, 75% and 100% where a clockwise fill from the
            // top reaches those fractions.
            var dirs = new[] { Vector2.right, Vector2.down, Vector2.left, Vector2.up };
            for (int i = 0; i < 4; i++)
            {
                var tick = NewImage("Tick" + ((i + 1) * 25), _group, tickSprite, TickSize, false);
                tick.rectTransform.anchoredPosition = dirs[i] * TickRadius;
                _ticks[i] = tick;
            }

            _radiusText = NewText("Radius", _group, new Vector2(0f, -48f), 18f, 24f);
            _hintText = NewText("Hint", _group, new Vector2(0f, -66f), 11f, 18f);

            // Kept inactive until Begin shows it.
            _root.SetActive(false);
        }

        private static Sprite MakeRingSprite(string name, int size, float radius, float halfThickness, bool soft, float sigma)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            Texture2D t = tex;
            var px = new Color32[size * size];
            // (size - 1) / 2 puts the centre between the middle pixels, 127.5 for 256, so the ring
            // is symmetric.
            float c = (size - 1) * 0.5f;
            float scale = size / 256f;
            float r = radius * scale, hw = halfThickness * scale;
            float s = Mathf.Max(0.001f, sigma * scale);
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                float a;
                if (soft)
                {
                    a = Mathf.Exp(-((d - r) * (d - r)) / (2f * s * s));
                    // Fades the glow out linearly toward the texture edge so the Gaussian tail
                    // reaches zero at the border.
                    a *= Mathf.Clamp01((c - d) / (6f * scale));
                }
                else
                {
                    // Solid out to hw + 0.1 from the radius, then a one-unit ramp; with hw 2, a
                    // pixel 2.6 away from the radius gets alpha 0.5.
                    a = Mathf.Clamp01(hw + 1.1f - Mathf.Abs(d - r));
                }
                byte v = (byte)Mathf.RoundToInt(a * 255f);
                px[y * size + x] = new Color32(255, 255, 255, v);
            }
            t.SetPixels32(px);
            // Recalculates mipmaps for the trilinear filter and keeps the texture readable.
            t.Apply(true, false);
            return Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }

        private static Sprite MakeDiamondSprite(string name, int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            Texture2D t = tex;
            var px = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            float r = size * 0.42f;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Manhattan distance gives a diamond; for 48 px, r is 20.16 and alpha is 0.5
                // exactly on the edge, ramping over 1.5 px.
                float d = Mathf.Abs(x - c) + Mathf.Abs(y - c);
                float a = Mathf.Clamp01((r - d) / 1.5f + 0.5f);
                byte v = (byte)Mathf.RoundToInt(a * 255f);
                px[y * size + x] = new Color32(255, 255, 255, v);
            }
            t.SetPixels32(px);
            t.Apply(true, false);
            return Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }
    }
}
