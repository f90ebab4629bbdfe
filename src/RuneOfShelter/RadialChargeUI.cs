/*
 * Draws a screen-centred charging ring for the shelter rune: a radial fill over a faint full
 * track, a blurred glow behind it, four diamond ticks at quarter steps, and two text lines
 * underneath. Begin builds the canvas lazily through Ensure and enters Charging, SetCharge feeds
 * the fill and the label, and Cast or Cancel start a short exit animation. Tick must run every
 * frame to animate, and it ends each exit animation with HideImmediate. Timing uses unscaled time,
 * so the ring animates at the same speed whatever the game's time scale is. All sprites are
 * generated in code.
 */
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfShelter
{
    /// <summary>Wielowarstwowy pierścień ładowania.</summary>
    internal class RadialChargeUI
    {
        /// <summary>
        /// Hidden draws nothing; Charging follows SetCharge; Cast and Cancel are timed exit
        /// animations that return to Hidden.
        /// </summary>
        private enum State { Hidden, Charging, Cast, Cancel }

        private static readonly Color Gold = new Color(1.00f, 0.80f, 0.42f, 1f);
        private static readonly Color GoldBright = new Color(1.00f, 0.93f, 0.72f, 1f);
        private static readonly Color FlashColor = new Color(1.00f, 0.96f, 0.86f, 1f);
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f, 1f);

        /// <summary>
        /// Canvas units at the 1920x1080 reference. The ring sprite's circle sits at 118 of its
        /// 128-pixel half-width, so on a 56-unit image it has a radius of about 26 units, and ticks
        /// at 32 sit just outside it.
        /// </summary>
        private const float RingSize = 56f, GlowSize = 72f, TickRadius = 32f, TickSize = 4.5f;

        private GameObject _root;
        private RectTransform _group;
        private CanvasGroup _cg;
        private Image _track, _glow, _ring;
        private readonly Image[] _ticks = new Image[4];
        /// <summary>
        /// Progress of each tick's pop animation, from 0 to 1, reset to 0 while its threshold is
        /// not reached.
        /// </summary>
        private readonly float[] _tickPop = new float[4];
        private TextMeshProUGUI _radiusText, _hintText;
        /// <summary>
        /// Set only once a font is actually present, so ApplyFont keeps retrying on later Begin
        /// calls until it succeeds.
        /// </summary>
        private bool _fontSet;

        private State _state = State.Hidden;
        private float _stateTime;
        private float _charge;
        /// <summary>
        /// Charge captured when Cast or Cancel starts; the Cast branch sweeps the fill from here up
        /// to full.
        /// </summary>
        private float _startFillOnEnd;

        /// <summary>
        /// When not null, this replaces the cost part of the label. Begin clears it, so it must be
        /// set after Begin.
        /// </summary>
        internal string PoolText;
        private bool _capped;

        /// <summary>
        /// False during the Cast and Cancel animations even though the ring is still drawn.
        /// </summary>
        public bool IsVisible { get { return _state == State.Charging; } }

        public void Begin()
        {
            Ensure();
            // Ensure leaves _root null until the font is ready, so Begin does nothing and the
            // state stays Hidden.
            if (_root == null) return;
            _state = State.Charging;
            PoolText = null; _stateTime = 0f; _charge = 0f;
            // Every charge makes the ticks pop again.
            for (int i = 0; i < 4; i++) _tickPop[i] = 0f;
            _root.SetActive(true);
            ApplyFont();
        }

        public void SetCharge(float charge, float radius, float eitrCost, bool capped)
        {
            // Reported before the state check, so the effect receives the charge even when the
            // ring is not charging.
            MagiaChargeFx.Report(MagiaRuneId.Shelter, charge);
            if (_state != State.Charging) return;
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            string unit = MagiaYLabelRules.Short(MagiaCastFlow.ShelterOn);
            // A capped cost is tinted red-orange. Zero decimals, so a cost of 12.6 shows as "13".
            string cost = capped
                ? string.Format("<color=#FF6E5C>{0:0} {1}</color>", eitrCost, unit)
                : string.Format("{0:0} {1}", eitrCost, unit);
            // For example, radius 4 gives "4 m  •  13 unit", and 5.5 gives "5.5 m  •  13 unit".
            _radiusText.text = string.Format("{0:0.#} m  •  {1}", radius, cost);
            // Overrides the whole cost text, so the capped colouring does not appear while
            // PoolText is set.
            if (PoolText != null)
                _radiusText.text = string.Format("{0:0.#} m  •  {1}", radius, PoolText);
        }

        public void Cast()
        {
            MagiaChargeFx.Cast();
            // Ignored when Hidden. Called during Cancel, it restarts the exit as a Cast.
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cast;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
            // Cleared because only the Charging branch rewrites the hint.
            _hintText.text = "";
        }

        public void Cancel()
        {
            MagiaChargeFx.Cancel();
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cancel;
            _stateTime = 0f;
            // The hint is kept and only fades to red.
            _startFillOnEnd = _charge;
        }

        public void HideImmediate()
        {
            _state = State.Hidden;
            // Works even if the canvas was never built.
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        public void Tick()
        {
            if (_root == null || _state == State.Hidden) return;
            // Frame time is capped at 0.1 s so a hitch does not skip most of an animation.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dt;
            float now = Time.unscaledTime;

            switch (_state)
            {
                case State.Charging:
                {
                    // 0.18 s ease-out entry: halfway through, enter is 0.5 and ease is 0.75.
                    float enter = Mathf.Clamp01(_stateTime / 0.18f);
                    float ease = 1f - (1f - enter) * (1f - enter);
                    bool full = _charge >= 0.999f;

                    float pulse = full ? Mathf.Sin(now * 4.2f) : 0f;
                    _cg.alpha = ease;
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f, ease) * (1f + pulse * 0.025f));

                    // Fill snaps to a closed ring from 0.97, but the full-state pulse starts only
                    // at 0.999.
                    float fill = _charge >= 0.97f ? 1f : _charge;
                    _ring.fillAmount = fill;
                    _glow.fillAmount = fill;
                    // Below full, a charge of 0.5 blends 0.175 toward GoldBright. At full, the
                    // pulse swings the blend between 0.6 and 1.0.
                    _ring.color = Color.Lerp(Gold, GoldBright, full ? 0.6f + 0.4f * (0.5f + 0.5f * pulse) : _charge * 0.35f);
                    // Capped and not full: a red blink at 6 rad/s, blending between 0.35 and 0.7
                    // toward CancelColor.
                    if (_capped && !full)
                    {
                        float cp = 0.5f + 0.5f * Mathf.Sin(now * 6f);
                        _ring.color = Color.Lerp(_ring.color, CancelColor, 0.35f + 0.35f * cp);
                    }
                    _glow.color = WithA(Gold, full ? (0.22f + 0.10f * (0.5f + 0.5f * pulse)) : (0.12f + 0.08f * _charge));

                    _track.color = WithA(Gold, 0.10f);
                    _radiusText.color = WithA(GoldBright, 0.95f);
                    // Rewritten every frame while charging ("right mouse button – cancel").
                    _hintText.text = "prawy przycisk myszy – anuluj";
                    _hintText.color = WithA(GoldBright, 0.38f);

                    UpdateTicks(dt, 1f);
                    break;
                }
                case State.Cast:
                {
                    // Cast lasts 0.42 s, and the fill completes in its first quarter: from 0.6 at
                    // u = 0.125, fill is 0.8. Scale eases out to 1.55. Colour moves from
                    // FlashColor to GoldBright as k falls. Alpha stays 1 until u is about 0.13.
                    float u = Mathf.Clamp01(_stateTime / 0.42f);
                    float k = 1f - u;
                    _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f, Mathf.Clamp01(u * 4f));
                    _glow.fillAmount = _ring.fillAmount;
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 1.55f, 1f - (1f - u) * (1f - u));
                    _ring.color = Color.Lerp(GoldBright, FlashColor, k);
                    _glow.color = WithA(FlashColor, 0.7f * k);
                    _track.color = WithA(Gold, 0.13f * k);
                    _cg.alpha = Mathf.Clamp01(k * 1.15f);
                    UpdateTicks(dt, k);
                    if (u >= 1f) HideImmediate();
                    break;
                }
                case State.Cancel:
                {
                    // Cancel lasts 0.32 s. It turns fully red in the first third, then shrinks to
                    // 0.72 and fades linearly. Ticks are not updated, so they only fade with the
                    // group alpha.
                    float u = Mathf.Clamp01(_stateTime / 0.32f);
                    float r = Mathf.Clamp01(u * 3f);
                    _ring.color = Color.Lerp(Gold, CancelColor, r);
                    _glow.color = WithA(CancelColor, 0.3f * (1f - u));
                    _radiusText.color = WithA(CancelColor, 0.9f * (1f - u));
                    _hintText.color = WithA(CancelColor, 0.3f * (1f - u));
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, u);
                    _cg.alpha = 1f - u;
                    if (u >= 1f) HideImmediate();
                    break;
                }
            }
        }

        /// <summary>
        /// Color is a struct, so the argument is a copy and the constant stays unchanged.
        /// </summary>
        private static Color WithA(Color c, float a) { c.a = a; return c; }

        private void UpdateTicks(float dt, float alphaMul)
        {
            for (int i = 0; i < 4; i++)
            {
                // Thresholds are 0.25, 0.5, 0.75 and 1.0. The 0.0005 tolerance lets a float charge
                // such as 0.2499999 count.
                float threshold = (i + 1) * 0.25f;
                bool reached = _charge >= threshold - 0.0005f;
                // Each pop takes 0.18 s, and its scale of 1 + 0.35·sin(πp) peaks at 1.35 halfway
                // through before returning to 1.
                _tickPop[i] = reached ? Mathf.Min(1f, _tickPop[i] + dt / 0.18f) : 0f;
                float pop = reached ? (1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI)) : 1f;
                _ticks[i].rectTransform.localScale = Vector3.one * pop;
                _ticks[i].color = reached
                    ? WithA(GoldBright, 0.95f * alphaMul)
                    : WithA(Gold, 0.32f * alphaMul);
            }
        }

        private void ApplyFont()
        {
            // Skips the call only when the font was applied and is still present.
            if (_fontSet && _radiusText != null && _radiusText.font != null) return;
            MagiaTmpFont.Apply(_radiusText, _hintText);
            if (_radiusText != null && _radiusText.font != null) _fontSet = true;
        }

        /// <summary>
        /// Centre anchors and pivot make pos an offset from the parent's centre.
        /// </summary>
        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            Vector2 c = new Vector2(0.5f, 0.5f);
            r.anchorMin = c; r.anchorMax = c; r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = size; r.anchoredPosition = pos;
            return r;
        }

        private static Image NewImage(string name, Transform parent, Sprite sprite, float size, bool radial)
        {
            Image img = NewRect(name, parent, new Vector2(size, size), Vector2.zero).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            // Prevents the overlay from catching mouse clicks.
            img.raycastTarget = false;
            img.preserveAspect = true;
            if (radial)
            {
                // A radial fill from the top, clockwise, so a fillAmount of 0.25 spans top to
                // right, where the first tick sits.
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
            // Returns null when MagiaTmpFont.Add yields no component.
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
            // Runs at most once after succeeding; before the font is ready, it returns without
            // building anything.
            if (_root != null) return;
            if (!MagiaTmpFont.Ready) return;

            _root = new GameObject("RuneOfShelter_RadialCanvas");
            // Keeps the canvas alive across scene loads.
            Object.DontDestroyOnLoad(_root);
            Canvas c = _root.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 60;
            MagiaHudGate.RegisterOverlay(c);
            CanvasScaler s = _root.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920f, 1080f);
            s.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Matches height only, so a 1440-pixel-tall screen scales the UI by 1.333.
            s.matchWidthOrHeight = 1f;

            _group = NewRect("Group", _root.transform, new Vector2(160f, 160f), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false; _cg.blocksRaycasts = false; _cg.alpha = 0f;

            // Ring: a sharp band of half-thickness 2 at radius 118. Glow: a Gaussian with sigma
            // 8.5 around radius 112. Both use 256-pixel textures.
            Sprite ringTexture = MakeRingSprite("RoS_ring", 256, 118f, 2.0f, false, 0f);
            Sprite glowTexture = MakeRingSprite("RoS_glow", 256, 112f, 0f, true, 8.5f);
            Sprite tickText = MakeDiamondSprite("RoS_tick", 48);

            // Creation order is draw order: glow at the back, then track, then ring, with ticks
            // and text on top.
            _glow = NewImage("Glow", _group, glowTexture, GlowSize, true);
            _track = NewImage("Track", _group, ringTexture, RingSize, false);
            _ring = NewImage("Ring", _group, ringTexture, RingSize, true);

            // Matches the clockwise fill from the top: 25% is right, 50% down, 75% left and 100%
            // up.
            Vector2[] dirs = { Vector2.right, Vector2.down, Vector2.left, Vector2.up };
            for (int i = 0; i < 4; i++)
            {
                Image tick = NewImage("Tick" + ((i + 1) * 25), _group, tickText, TickSize, false);
                tick.rectTransform.anchoredPosition = dirs[i] * TickRadius;
                _ticks[i] = tick;
            }

            _radiusText = NewText("Radius", _group, new Vector2(0f, -48f), 18f, 24f);
            _hintText = NewText("Hint", _group, new Vector2(0f, -66f), 11f, 18f);

            // Stays inactive until Begin.
            _root.SetActive(false);
        }

        private static Sprite MakeRingSprite(string name, int size, float radius, float halfThickness, bool soft, float sigma)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Trilinear;
            Color32[] pixels = new Color32[size * size];
            // Lengths are given for a 256-pixel texture and scaled to size. The centre is a
            // pixel-centre coordinate.
            float centre = (size - 1) * 0.5f, scale = size / 256f;
            float r = radius * scale, half = halfThickness * scale;
            float sig = Mathf.Max(0.001f, sigma * scale);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dist = Mathf.Sqrt((x - centre) * (x - centre) + (y - centre) * (y - centre));
                    float a;
                    if (soft)
                    {
                        a = Mathf.Exp(-((dist - r) * (dist - r)) / (2f * sig * sig));
                        // Fades the glow to zero over the last 6 scaled pixels before the texture
                        // edge. For 256 pixels, the Gaussian is still about 0.19 there.
                        a *= Mathf.Clamp01((centre - dist) / (6f * scale));
                    }
                    else
                    {
                        // Alpha is 1 within half+0.1 of the radius and falls to 0 at half+1.1,
                        // giving roughly a one-pixel antialiased edge.
                        a = Mathf.Clamp01(half + 1.1f - Mathf.Abs(dist - r));
                    }
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            // Regenerates mipmaps and keeps the texture readable. The sprite is 100 pixels per
            // unit with a full-rect mesh.
            tex.SetPixels32(pixels); tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }

        private static Sprite MakeDiamondSprite(string name, int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Trilinear;
            Color32[] pixels = new Color32[size * size];
            // A diamond from Manhattan distance, reaching 0.42 of the size (20.16 pixels at 48).
            float c = (size - 1) * 0.5f, reach = size * 0.42f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Abs(x - c) + Mathf.Abs(y - c);
                    // Alpha is 0.5 exactly at the diamond's edge and fades to 0 about 0.75 pixels
                    // beyond it.
                    float a = Mathf.Clamp01((reach - d) / 1.5f + 0.5f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            tex.SetPixels32(pixels); tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }
    }
}
