/*
 * Builds a screen-space overlay ring that shows spell charge progress and animates it through a
 * small state machine. Begin creates the canvas lazily through Ensure and enters Charging.
 * SetCharge feeds the fill value and caption, while Tick, called each frame, animates whatever
 * state is current. Cast and Cancel freeze the fill and start a timed fade that ends in
 * HideImmediate. Destroy frees the textures and sprites generated at runtime, then the canvas.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MagiaRuniczna;

namespace RuneOfAlgiz
{
    // Radial charge ring: fills while charging, flashes on cast, fades red on cancel.
    internal class RadialChargeUI
    {
        /// <summary>
        /// Sizes are canvas units under the 1920x1080 reference. TickRadius also sets the caption
        /// and hint offsets in FlowTextLayout.
        /// </summary>
        private const float RingSize = 56f;
        private const float GlowSize = 72f;
        private const float TickRadius = 32f;
        private const float TickSize = 4.5f;

        private static readonly Color Gold = new Color(1.0f, 0.80f, 0.42f, 1f);
        private static readonly Color GoldBright = new Color(1.0f, 0.93f, 0.72f, 1f);
        private static readonly Color FlashColor = new Color(1.0f, 0.96f, 0.86f, 1f);
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f, 1f);

        /// <summary>
        /// Stays null until Ensure succeeds. Begin leaves the state Hidden while this is null, so
        /// the other entry points return early.
        /// </summary>
        private GameObject _root;
        private RectTransform _group;
        private CanvasGroup _cg;
        private Image _track, _glow, _ring;
        private readonly Image[] _ticks = new Image[4];
        /// <summary>
        /// Per-tick pop progress from 0 to 1. It drops back to 0 while the tick is unlit, so
        /// relighting pops again.
        /// </summary>
        private readonly float[] _tickPop = new float[4];

        // Big layout under the ring: energy label + hint.
        private TextMeshProUGUI _radiusText, _hintText;
        /// <summary>
        /// Set only once a font has actually been applied to the caption.
        /// </summary>
        private bool _fontSet;

        private enum State { Hidden, Charging, Cast, Cancel }
        private State _state = State.Hidden;
        /// <summary>
        /// Seconds since the last state change, in unscaled time.
        /// </summary>
        private float _stateTime;

        private float _charge;
        /// <summary>
        /// Fill at the moment of Cast or Cancel; Cast animates from this value up to a full ring.
        /// </summary>
        private float _startFillOnEnd;
        /// <summary>
        /// Reported by SetCharge; while it is set and the ring is not full, Tick blinks the ring
        /// toward red.
        /// </summary>
        private bool _capped;
        // Flow-charge mode: PayProgress drives the ring and PayText replaces the caption.
        internal bool StrictFlow;
        internal string PayText;
        internal bool PayY;
        /// <summary>
        /// -1 means SetCharge uses its own charge argument; any value of 0 or more overrides it.
        /// Begin does not reset this field or PayY.
        /// </summary>
        internal float PayProgress = -1f;

        /// <summary>
        /// If the font is not ready, Ensure builds nothing and Begin returns, leaving the ring
        /// hidden until a later Begin succeeds.
        /// </summary>
        public void Begin()
        {
            Ensure();
            if (_root == null) return;
            StrictFlow = false;
            PayText = null;
            _state = State.Charging;
            _stateTime = 0f;
            _charge = 0f;
            for (int i = 0; i < 4; i++) _tickPop[i] = 0f;
            _root.SetActive(true);
            // Runs on every Begin so a font that failed to apply earlier is retried.
            ApplyFont();
        }

        public void SetCharge(float charge, string info, float eitrCost, bool capped)
        {
            // Reported before the state check, so the effect still hears charge values while the
            // ring is hidden.
            MagiaChargeFx.Report(MagiaRuniczna.MagiaRuneId.Algiz, charge);
            if (_state != State.Charging) return;

            // For example, PayProgress 1.3 gives 1; PayProgress -1 with charge 0.5 gives 0.5.
            _charge = Mathf.Clamp01(PayProgress >= 0f ? PayProgress : charge);
            _capped = capped;

            string unit = PayY || MagiaRuniczna.MagiaEnergyLabels.PourY ? "Y" : "eitr";
            // The format {0:0} rounds the cost to a whole number, so 12.6 shows as "13 eitr". Red
            // rich text needs richText, which NewText enables.
            string tail = capped
                ? string.Format("<color=#FF6E5C>{0:0} {1}</color>", eitrCost, unit)
                : string.Format("{0:0} {1}", eitrCost, unit);
            // Strict flow gives the caption a taller, lower box for its extra line.
            FlowTextLayout(StrictFlow && PayText != null);
            // PayText replaces the whole caption, including the cost.
            string caption = PayText != null ? PayText : info + "  •  " + tail;
            if (_radiusText != null && _radiusText.text != caption) _radiusText.text = caption;

            // Cheap and per-frame, but the caption rarely changes -
            // skip the TMP layout rebuild when the string is identical.
        }

        /// <summary>
        /// With TickRadius 32, the caption centre sits at -54 normally and -64 in flow mode, and
        /// the hint at -84 or -110. The normal values match the positions Ensure gives the texts.
        /// </summary>
        private void FlowTextLayout(bool flow)
        {
            if (_radiusText != null)
            {
                _radiusText.rectTransform.sizeDelta = new Vector2(720f, flow ? 52f : 28f);
                _radiusText.rectTransform.anchoredPosition = new Vector2(0f, -(TickRadius + (flow ? 32f : 22f)));
            }
            if (_hintText != null)
                _hintText.rectTransform.anchoredPosition = new Vector2(0f, -(TickRadius + (flow ? 78f : 52f)));
        }

        /// <summary>
        /// Calls the effect's Cast even when hidden. Clearing the hint leaves only the caption,
        /// which fades with the group alpha.
        /// </summary>
        public void Cast()
        {
            MagiaChargeFx.Cast();
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cast;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
            _hintText.text = "";
        }

        /// <summary>
        /// From here Tick turns the ring red, shrinks it and fades it out.
        /// </summary>
        public void Cancel()
        {
            MagiaChargeFx.Cancel();
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cancel;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
        }

        /// <summary>
        /// Track and ring share one ring sprite, and all ticks share one diamond sprite, so each
        /// shared sprite is freed exactly once. Clearing _root lets a later Begin rebuild
        /// everything.
        /// </summary>
        internal void Destroy()
        {
            HideImmediate();
            DestroySprite(_track);
            DestroySprite(_glow);
            DestroySprite(_ticks[0]);
            if (_root != null) Object.Destroy(_root);
            _root = null;
        }

        /// <summary>
        /// The textures were created at runtime by MakeRingSprite and MakeDiamondSprite, so each is
        /// destroyed alongside its sprite.
        /// </summary>
        private static void DestroySprite(Image image)
        {
            if (image == null || image.sprite == null) return;
            Sprite sprite = image.sprite;
            if (sprite.texture != null) Object.Destroy(sprite.texture);
            Object.Destroy(sprite);
        }

        /// <summary>
        /// Also ends the Cast and Cancel animations; once the state is Hidden, Tick stops.
        /// </summary>
        public void HideImmediate()
        {
            _state = State.Hidden;
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        public void Tick()
        {
            if (_root == null || _state == State.Hidden) return;

            // Unscaled time keeps the animation running when time scale changes. The 0.1 s cap
            // stops one long frame from skipping most of a fade.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dt;
            float t = Time.unscaledTime;

            switch (_state)
            {
                case State.Charging:
                {
                    // The group eases in over 0.18 s; at 0.09 s, enter is 0.5 and enterE is 0.75.
                    float enter = Mathf.Clamp01(_stateTime / 0.18f);
                    float enterE = 1f - (1f - enter) * (1f - enter);

                    // Strict flow counts as full only at exactly 1; otherwise 0.999 is enough.
                    bool cap = StrictFlow ? _charge >= 1f : _charge >= 0.999f;
                    // At full charge the scale breathes by ±2.5% at 4.2 rad/s.
                    float pulse = cap ? Mathf.Sin(t * 4.2f) : 0f;

                    _cg.alpha = enterE;
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f,
                        enterE) * (1f + pulse * 0.025f));

                    // Outside strict flow, any charge of 0.97 or more draws a closed ring; for
                    // example, 0.975 shows as 1. Strict flow shows the exact value.
                    float display = StrictFlow ? _charge : (_charge >= 0.97f ? 1f : _charge);
                    _ring.fillAmount = display;
                    _glow.fillAmount = display;
                    // When full, the pulse maps the blend into 0.6 to 1 toward GoldBright.
                    // Otherwise the blend grows to 0.35 at full charge.
                    _ring.color = Color.Lerp(Gold, GoldBright,
                        cap ? (0.6f + 0.4f * (0.5f + 0.5f * pulse)) : _charge * 0.35f);
                    // Blinks at 6 rad/s with a 0.35 to 0.7 blend toward red while the cost is
                    // capped short of full.
                    if (_capped && !cap)
                    {
                        float f = 0.5f + 0.5f * Mathf.Sin(t * 6f);
                        _ring.color = Color.Lerp(_ring.color, CancelColor, 0.35f + 0.35f * f);
                    }
                    _glow.color = WithA(Gold, cap
                        ? 0.22f + 0.10f * (0.5f + 0.5f * pulse)
                        : 0.12f + 0.08f * _charge);

                    // These colors are reset every frame because Cancel tints the same objects
                    // red, and they are reused after the next Begin.
                    _track.color = WithA(Gold, 0.10f);
                    _radiusText.color = WithA(GoldBright, 0.95f);
                    // Compared before assigning so TMP does not rebuild its layout every frame.
                    string hint = "Prawy przycisk – anuluj";
                    if (_hintText.text != hint) _hintText.text = hint;
                    _hintText.color = WithA(GoldBright, 0.38f);

                    UpdateTicks(dt, 1f);
                    break;
                }

                case State.Cast:
                {
                    // The flash lasts 0.42 s. Fill reaches full in the first quarter: starting at
                    // 0.6, u = 0.125 gives 0.8. Alpha stays at 1 until e falls below about 0.87.
                    float u = Mathf.Clamp01(_stateTime / 0.42f);
                    float e = 1f - u;
                    _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f,
                        Mathf.Clamp01(u * 4f));
                    _glow.fillAmount = _ring.fillAmount;
                    // Ease-out growth to 1.55 times the normal size.
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 1.55f, 1f - (1f - u) * (1f - u));
                    _ring.color = Color.Lerp(GoldBright, FlashColor, e);
                    _glow.color = WithA(FlashColor, 0.7f * e);
                    _track.color = WithA(Gold, 0.13f * e);
                    _cg.alpha = Mathf.Clamp01(e * 1.15f);
                    UpdateTicks(dt, e);
                    // After 0.42 s the ring hides and the state returns to Hidden.
                    if (u >= 1f) HideImmediate();
                    break;
                }

                case State.Cancel:
                {
                    // Lasts 0.32 s, and the ring is fully red after the first third. The ticks are
                    // not updated here, so they keep their last look while the group fades.
                    float u = Mathf.Clamp01(_stateTime / 0.32f);
                    float tr = Mathf.Clamp01(u * 3f);
                    _ring.color = Color.Lerp(Gold, CancelColor, tr);
                    _glow.color = WithA(CancelColor, 0.30f * (1f - u));
                    _radiusText.color = WithA(CancelColor, 0.9f * (1f - u));
                    _hintText.color = WithA(CancelColor, 0.30f * (1f - u));
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, u);
                    _cg.alpha = 1f - u;
                    if (u >= 1f) HideImmediate();
                    break;
                }
            }
        }

        /// <summary>
        /// Color is a struct, so the shared constants are not modified.
        /// </summary>
        private static Color WithA(Color c, float a) { c.a = a; return c; }

        /// <summary>
        /// Tick i lights at 25, 50, 75 and 100% of the charge. Starting at 0.9995, the last tick
        /// counts as reached.
        /// </summary>
        private void UpdateTicks(float dt, float alphaMul)
        {
            for (int i = 0; i < 4; i++)
            {
                float tickT = (i + 1) * 0.25f;
                bool on = _charge >= tickT - 0.0005f;
                _tickPop[i] = on
                    ? Mathf.Min(1f, _tickPop[i] + dt / 0.18f)
                    : 0f;
                // The pop grows over 0.18 s; the sine peaks at scale 1.35 halfway through and
                // settles back to 1.
                float s = on ? (1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI)) : 1f;
                _ticks[i].rectTransform.localScale = Vector3.one * s;
                _ticks[i].color = on
                    ? WithA(GoldBright, 0.95f * alphaMul)
                    : WithA(Gold, 0.32f * alphaMul);
            }
        }

        /// <summary>
        /// Skips the work only when an earlier call applied a font that is still present.
        /// </summary>
        private void ApplyFont()
        {
            if (_fontSet && _radiusText != null && _radiusText.font != null) return;
            MagiaTmpFont.Apply(_radiusText, _hintText);
            if (_radiusText != null && _radiusText.font != null) _fontSet = true;
        }

        /// <summary>
        /// Centred anchors and pivot make pos an offset from the parent's centre.
        /// </summary>
        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            Vector2 c = new Vector2(0.5f, 0.5f);
            r.anchorMin = c; r.anchorMax = c; r.pivot = c;
            r.sizeDelta = size; r.anchoredPosition = pos;
            return r;
        }

        /// <summary>
        /// Radial images fill clockwise from the top and start empty; Tick drives fillAmount.
        /// Non-radial images such as the track show the whole sprite.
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
        /// Returns null if MagiaTmpFont.Add gives no component; the callers null-check _radiusText
        /// in several places. The 720-unit width with no wrapping and overflow keeps long captions
        /// on one line.
        /// </summary>
        private TextMeshProUGUI NewText(string name, Transform parent, Vector2 pos, float size, float height)
        {
            TextMeshProUGUI t = MagiaTmpFont.Add(NewRect(name, parent,
                new Vector2(720f, height), pos).gameObject);
            if (t == null) return null;
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.Center;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            t.richText = true;
            return t;
        }

        /// <summary>
        /// Can be called repeatedly: it builds nothing if already built, and nothing until the font
        /// is ready. DontDestroyOnLoad keeps the canvas across scene loads.
        /// </summary>
        private void Ensure()
        {
            if (_root != null) return;
            if (!MagiaTmpFont.Ready) return;

            _root = new GameObject("RuneOfAlgiz_RadialCanvas");
            Object.DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            MagiaHudGate.RegisterOverlay(canvas);
            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A match value of 1 scales the UI by screen height against 1080.
            scaler.matchWidthOrHeight = 1f;

            _group = NewRect("Group", _root.transform, new Vector2(160f, 160f), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false; _cg.blocksRaycasts = false; _cg.alpha = 0f;

            // Radii are in 256-pixel texture units: a sharp ring of half-thickness 2 at radius
            // 118, and a soft glow with sigma 8.5 at radius 112.
            Sprite ringSprite = MakeRingSprite("RoAlgiz_ring", 256, 118f, 2.0f, false, 0f);
            Sprite glowSprite = MakeRingSprite("RoAlgiz_glow", 256, 112f, 0f, true, 8.5f);
            Sprite tickSprite = MakeDiamondSprite("RoAlgiz_tick", 48);

            // Creation order sets draw order: the glow sits behind the track, the track behind the
            // fill ring, and the ticks and texts go on top.
            _glow = NewImage("Glow", _group, glowSprite, GlowSize, true);
            _track = NewImage("Track", _group, ringSprite, RingSize, false);
            _ring = NewImage("Ring", _group, ringSprite, RingSize, true);

            // Tick25 sits right, Tick50 bottom, Tick75 left and Tick100 top, matching where the
            // clockwise fill from the top arrives at each quarter.
            Vector2[] dirs = { Vector2.right, Vector2.down, Vector2.left, Vector2.up };
            for (int i = 0; i < 4; i++)
            {
                Image tick = NewImage("Tick" + ((i + 1) * 25), _group, tickSprite, TickSize, false);
                tick.rectTransform.anchoredPosition = dirs[i] * TickRadius;
                _ticks[i] = tick;
            }

            // Centered under the ring center: energy label and key hint.
            _radiusText = NewText("Radius", _group, new Vector2(0f, -54f), 18f, 28f);
            _hintText = NewText("Hint", _group, new Vector2(0f, -84f), 11f, 22f);

            // Kept inactive until Begin shows it.
            _root.SetActive(false);
        }

        /// <summary>
        /// Lengths are given for a 256-pixel texture and scaled by ppr. The centre c lies between
        /// pixels, for example 127.5 at size 256.
        /// </summary>
        private static Sprite MakeRingSprite(string name, int size, float radius, float halfThickness, bool soft, float sigma)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            Color32[] pixels = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            float ppr = size / 256f;
            float radPx = radius * ppr;
            float halfPx = halfThickness * ppr;
            // The floor on sigma keeps the Gaussian from dividing by zero when sigma is 0.
            float sigPx = Mathf.Max(0.001f, sigma * ppr);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    float alpha;
                    if (soft)
                    {
                        // The soft glow is a Gaussian around the radius. It then fades to zero
                        // over the last 6 pixels before the texture edge, and the corners beyond
                        // it clamp to 0.
                        alpha = Mathf.Exp(-((r - radPx) * (r - radPx)) / (2f * sigPx * sigPx));
                        alpha *= Mathf.Clamp01((c - r) / (6f * ppr));
                    }
                    else
                    {
                        // The hard ring is fully opaque within half-thickness plus 1.1 of the
                        // radius and fades over one more pixel for an anti-aliased edge. With a
                        // half-thickness of 2, alpha is 1 up to 3.1 pixels from the radius.
                        alpha = Mathf.Clamp01(halfPx + 1.1f - Mathf.Abs(r - radPx));
                    }
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }
            tex.SetPixels32(pixels);
            // Mipmaps are rebuilt for the trilinear filtering, and the texture stays readable.
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// The L1 distance from the centre gives a diamond shape; at size 48 the edge sits about
        /// 20.2 pixels out.
        /// </summary>
        private static Sprite MakeDiamondSprite(string name, int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            Color32[] pixels = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            float half = size * 0.42f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Mathf.Abs(x - c) + Mathf.Abs(y - c);
                    // Alpha is 0.5 exactly on the edge and ramps across 1.5 pixels, giving soft
                    // edges.
                    float alpha = Mathf.Clamp01((half - dist) / 1.5f + 0.5f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
