/*
 * Drives a ring-shaped charge indicator for a ritual, drawn on a screen-space overlay canvas that
 * is built lazily the first time Begin succeeds. The caller runs Begin, then feeds progress each
 * frame through one of SetCharge, SetLabel, SetChargeTimed or SetPour, and ends with Cast or
 * Cancel. Tick must be called every frame to animate whichever state is current. Cast and Cancel
 * play short closing animations and then hide the canvas through HideImmediate, returning to
 * Hidden. Every Set method is ignored outside the Charging state.
 */
using System;
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfMannaz
{
    /// <summary>
    /// Radialny wskaznik ladowania rytualu (wzorzec RuneCharge/RadialAimUI).
    /// Zloty pierscien rosnie z ladowaniem, na 25/50/75/100% zamykaja sie male diamenty,
    /// przy 100% pierscien rozjasnia sie pulsem.
    /// Na cast: krotki flash + rozszerzenie. Na anulowanie: opad, czerwien.
    /// </summary>
    internal class RadialChargeUI
    {
        /// <summary>
        /// Hidden means nothing draws. Charging follows live input. Cast and Cancel are timed exit
        /// animations that end back in Hidden.
        /// </summary>
        private enum State { Hidden, Charging, Cast, Cancel }

        private static readonly Color Gold = new Color(1f, 0.80f, 0.42f, 1f);
        private static readonly Color GoldBright = new Color(1f, 0.93f, 0.72f, 1f);
        private static readonly Color FlashColor = new Color(1f, 0.96f, 0.86f, 1f);
        private static readonly Color CancelColor = new Color(0.95f, 0.36f, 0.28f, 1f);

        /// <summary>
        /// Sizes are in canvas units at the 1920x1080 reference resolution.
        /// </summary>
        private const float RingSize = 56f;
        private const float GlowSize = 72f;
        /// <summary>
        /// The ring sprite's radius is 118 of 256 pixels, so at size 56 the ring sits about 26
        /// units from the centre. That places the ticks at 32 just outside it.
        /// </summary>
        private const float TickRadius = 32f;
        private const float TickSize = 4.5f;

        private GameObject _root;
        private RectTransform _group;
        private CanvasGroup _cg;
        private Image _track, _glow, _ring;
        private readonly Image[] _ticks = new Image[4];
        /// <summary>
        /// Each entry runs from 0 to 1 over 0.18 s after its threshold is reached. It drives the
        /// pop scale and resets to 0 when the charge falls back below the threshold.
        /// </summary>
        private readonly float[] _tickPop = new float[4];   // 0..1: jak dlugo tik po domknieciu
        private TextMeshProUGUI _radiusText;   // duzy tekst pod polem
        private TextMeshProUGUI _hintText;     // mala podpowiedz pod polem
        private bool _fontSet;

        private State _state = State.Hidden;
        private float _stateTime;
        private float _charge;
        /// <summary>
        /// This is the fill at the moment Cast or Cancel was called, so the exit animation
        /// continues from where the ring stood.
        /// </summary>
        private float _startFillOnEnd;
        private bool _capped;
        private bool _pourMode;
        /// <summary>
        /// When null, Tick shows the default cancel hint. An empty string from SetLabel hides the
        /// hint instead.
        /// </summary>
        private string _customHint;

        /// <summary>
        /// This is false during the Cast and Cancel animations even though the ring is still on
        /// screen.
        /// </summary>
        public bool IsVisible => _state == State.Charging;

        public void Begin()
        {
            // Ensure leaves _root null while the font is not ready, so Begin quietly does nothing
            // and the state stays Hidden. Later Set calls are then ignored too.
            Ensure();
            if (_root == null) return;
            _state = State.Charging;
            _stateTime = 0f;
            _charge = 0f;
            _pourMode = false;
            _customHint = null;
            // Clearing the pop timers makes ticks pop again on the next charge, not stay frozen at
            // their last state.
            for (int i = 0; i < _tickPop.Length; i++) _tickPop[i] = 0f;
            ApplyFont();
            _root.SetActive(true);
            ApplyFont(); // silnik czasem re-materializuje materialy TMP przy setActive
        }

        public void SetCharge(float charge, float radius, float eitrCost, bool capped)
        {
            if (_state != State.Charging) return;
            // Clamping keeps ring fill and tick thresholds within 0..1 even when the caller
            // overshoots.
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            _pourMode = false;

            // When capped, the cost is wrapped in a TMP rich-text colour tag, which works because
            // NewText enables richText.
            string eitr = capped
                ? $"<color=#FF6E5C>{eitrCost:0} {RuneCircleCore.PoolUnit}</color>"
                : $"{eitrCost:0} {RuneCircleCore.PoolUnit}";
            int step = MannazPlaceRules.Step(_charge);
            float fuzz = MannazPlaceRules.StepFuzz(step);
            string stepText = MagiaLang.Tr(MannazPlaceRules.StepName(step))
                              + (fuzz > 0f ? $" ±{fuzz:0} m" : "");
            // "0.#" keeps at most one decimal, so a radius of 4.56 shows as "4.6 m" and 4.0 as "4
            // m".
            _radiusText.text = $"{radius:0.#} m  •  {stepText}  •  {eitr}";
        }

        /// <summary>Jak SetCharge, ale z wlasnymi napisami (inne czary korzystaja z tego samego pierscienia).</summary>
        public void SetLabel(float fill, string main, string hint, bool capped = false)
        {
            if (_state != State.Charging) return;
            _charge = Mathf.Clamp01(fill);
            _capped = capped;
            _pourMode = false;
            // Null is turned into an empty string, so a call with no hint hides the hint line
            // rather than bringing back the default.
            _customHint = hint ?? "";
            if (_radiusText != null) _radiusText.text = main ?? "";
        }

        /// <summary>
        /// Tryb "czasowy": w srodku napis z sekundami i kosztem.
        /// charge 0..1 wypelnia pierscien i znaczniki; durationSec to czas w napisie.
        /// </summary>
        public void SetChargeTimed(float charge, float durationSec, float eitrCost, bool capped)
        {
            if (_state != State.Charging) return;
            _charge = Mathf.Clamp01(charge);
            _capped = capped;
            _pourMode = false;
            string eitr = capped
                ? $"<color=#FF6E5C>{eitrCost:0} {RuneCircleCore.PoolUnit}</color>"
                : $"{eitrCost:0} {RuneCircleCore.PoolUnit}";
            if (_radiusText != null) _radiusText.text = $"{durationSec:0.#} s  •  {eitr}";
        }

        /// <summary>Tryb "nalewka": pierscien ukryty, w napisie wylana ilosc i mnoznik.</summary>
        public void SetPour(float softFill, float pouredEitr, float mul, float radius, float ratePerSec)
        {
            if (_state != State.Charging) return;
            // A zero charge keeps every tick unlit and disables the cap pulse if the state later
            // switches back to ring display.
            _charge = 0f;        // bez tikow/capu/pulsu - to nie jest miara czasu
            _capped = false;
            _pourMode = true;
            _radiusText.text = $"{pouredEitr:0} {RuneCircleCore.PoolUnit}  •  ×{mul:0.0}";
            _hintText.text = "";
        }

        public void Cast()
        {
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cast;
            _stateTime = 0f;
            // Cast can be called from Charging or while another exit animation runs; either way
            // the animation timer restarts.
            _startFillOnEnd = _charge; // plynne zamkniecie z miejsca, gdzie puscilismy
            _hintText.text = "";
        }

        public void Cancel()
        {
            if (_root == null || _state == State.Hidden) return;
            _state = State.Cancel;
            _stateTime = 0f;
            _startFillOnEnd = _charge;
        }

        public void HideImmediate()
        {
            _state = State.Hidden;
            // This is safe to call before Ensure has built anything; only the state changes then.
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        public void Tick()
        {
            if (_root == null || _state == State.Hidden) return;

            // Unscaled time keeps the animation running when the game's time scale is zero. The
            // 0.1 s cap stops a single stalled frame from skipping a whole animation.
            float dtRaw = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _stateTime += dtRaw;
            float t = Time.unscaledTime;

            switch (_state)
            {
                case State.Charging:
                {
                    // wejscie: skala ease-out + fade
                    float enter = Mathf.Clamp01(_stateTime / 0.18f);
                    // This is a quadratic ease-out over 0.18 s. At 0.09 s, enter is 0.5 and ease
                    // is 0.75, giving alpha 0.75 and scale about 0.97.
                    float ease = 1f - (1f - enter) * (1f - enter);
                    bool capDone = _charge >= 0.999f;
                    float pulse = capDone ? Mathf.Sin(t * 4.2f) : 0f; // oddech po domknieciu
                    _cg.alpha = ease;
                    // After full charge the sine pulse adds a breathing scale of plus or minus 2.5
                    // percent on top of the entry scale.
                    _group.localScale = Vector3.one * (Mathf.Lerp(0.88f, 1f, ease) * (1f + pulse * 0.025f));

                    // Pour mode hides every ring element by zero alpha rather than deactivating
                    // it, so switching back needs no rebuild.
                    if (_pourMode)
                    {
                        _ring.fillAmount = 0f;
                        _glow.fillAmount = 0f;
                        _ring.color = WithA(Gold, 0f);
                        _glow.color = WithA(Gold, 0f);
                        _track.color = WithA(Gold, 0f);
                        for (int i = 0; i < _ticks.Length; i++) _ticks[i].color = WithA(Gold, 0f);
                        _radiusText.color = WithA(GoldBright, 0.95f);
                        _hintText.text = "";
                        _hintText.color = WithA(GoldBright, 0f);
                        break;
                    }

                    // For example, a charge of 0.975 already draws a closed ring, while capDone
                    // and the pulse wait for 0.999.
                    float fill = _charge >= 0.97f ? 1f : _charge; // kontur domyka sie wczesniej niz twardy cap
                    _ring.fillAmount = fill;
                    _glow.fillAmount = fill;
                    // Before full charge the ring only tints toward bright gold, at most 35
                    // percent at the end. After it, the tint swings between 60 and 100 percent
                    // with the pulse.
                    _ring.color = Color.Lerp(Gold, GoldBright, capDone ? (0.6f + 0.4f * (0.5f + 0.5f * pulse)) : _charge * 0.35f);
                    // The red pulse is skipped once the charge is full, so a capped but complete
                    // charge shows the normal golden breathing.
                    if (_capped && !capDone)
                    {
                        // ograniczony zasobem: pierscien pulsuje na czerwono
                        float capPulse = 0.5f + 0.5f * Mathf.Sin(t * 6f);
                        _ring.color = Color.Lerp(_ring.color, CancelColor, 0.35f + 0.35f * capPulse);
                    }
                    _glow.color = WithA(Gold, capDone ? (0.22f + 0.1f * (0.5f + 0.5f * pulse)) : (0.12f + 0.08f * _charge));
                    _track.color = WithA(Gold, 0.10f);
                    _radiusText.color = WithA(GoldBright, 0.95f);

                    // znaczniki na 25/50/75/100: zamykajacy sie tik (skok + zlocieje)
                    UpdateTicks(dtRaw, 1f);
                    // This is reassigned every frame, so SetLabel's hint takes effect on the next
                    // Tick.
                    _hintText.text = _customHint ?? "prawy przycisk myszy – anuluj";
                    _hintText.color = WithA(GoldBright, 0.38f);
                    break;
                }

                case State.Cast:
                {
                    // krotki flash + rozszerzenie, pierscien domyka sie od miejsca puszczenia
                    const float Dur = 0.42f;
                    float u = Mathf.Clamp01(_stateTime / Dur);
                    float inv = 1f - u;
                    // The fill closes in the first quarter of the animation, about 0.1 s. For
                    // example, from 0.4 at u = 0.125 it is Lerp(0.4, 1, 0.5) = 0.7.
                    _ring.fillAmount = Mathf.Lerp(_startFillOnEnd, 1f, Mathf.Clamp01(u * 4f));
                    _glow.fillAmount = _ring.fillAmount;
                    // 1 - inv² is an ease-out, so the ring expands quickly to 1.55 times its size
                    // and slows toward the end.
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 1.55f, 1f - inv * inv);
                    _ring.color = Color.Lerp(GoldBright, FlashColor, inv);
                    _glow.color = WithA(FlashColor, 0.7f * inv);
                    _track.color = WithA(Gold, 0.13f * inv);
                    // The 1.15 factor keeps full opacity until u is about 0.13, so the flash is
                    // visible before the fade starts.
                    _cg.alpha = Mathf.Clamp01(inv * 1.15f);
                    // Passing inv fades the lit and unlit ticks together with the rest of the
                    // ring.
                    UpdateTicks(dtRaw, inv);
                    // Hiding happens in the same frame that reaches the end, so no extra frame
                    // draws at zero alpha.
                    if (u >= 1f) HideImmediate();
                    break;
                }

                case State.Cancel:
                {
                    // opad: czerwien, kurczenie i wygaszenie
                    const float Dur = 0.32f;
                    float u = Mathf.Clamp01(_stateTime / Dur);
                    // The ring turns fully red after one third of the 0.32 s, about 0.11 s, then
                    // only shrinks and fades.
                    float red = Mathf.Clamp01(u * 3f);
                    _ring.color = Color.Lerp(Gold, CancelColor, red);
                    _glow.color = WithA(CancelColor, 0.3f * (1f - u));
                    _radiusText.color = WithA(CancelColor, 0.9f * (1f - u));
                    _hintText.color = WithA(CancelColor, 0.3f * (1f - u));
                    // Fill and ticks are not touched here, so they keep their last charging look
                    // while the whole group shrinks to 0.72 and fades out.
                    _group.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, u);
                    _cg.alpha = 1f - u;
                    if (u >= 1f) HideImmediate();
                    break;
                }
            }
        }

        private static Color WithA(Color c, float a) { c.a = a; return c; }

        private void UpdateTicks(float dt, float alphaMul)
        {
            for (int i = 0; i < 4; i++)
            {
                float threshold = (i + 1) * 0.25f;
                // The small tolerance lets a value such as 0.2499 from float arithmetic still
                // light the 25 percent tick.
                bool done = _charge >= threshold - 0.0005f;
                _tickPop[i] = done ? Mathf.Min(1f, _tickPop[i] + dt / 0.18f) : 0f;
                // sin(pop·π) rises from 0 to 1 and back, so the tick swells to 1.35 times its size
                // halfway through the 0.18 s and settles at 1.
                float pop = done ? 1f + 0.35f * Mathf.Sin(_tickPop[i] * Mathf.PI) : 1f;
                _ticks[i].rectTransform.localScale = Vector3.one * pop;
                _ticks[i].color = done ? WithA(GoldBright, 0.95f * alphaMul) : WithA(Gold, 0.32f * alphaMul);
            }
        }

        private void ApplyFont()
        {
            // Once a non-null font has been seen, later calls return early. Until then every call
            // retries MagiaTmpFont.Apply.
            if (_fontSet && _radiusText != null && _radiusText.font != null) return;
            MagiaTmpFont.Apply(_radiusText, _hintText);
            if (_radiusText != null && _radiusText.font != null) _fontSet = true;
        }

        // ---------------- budowa UI (wzorzec RuneCharge.Ensure) ----------------

        private static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            // Centre anchors and pivot make anchoredPosition an offset from the parent's centre,
            // which the tick and text placements rely on.
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = size;
            r.anchoredPosition = pos;
            return r;
        }

        private static Image NewImage(string name, Transform parent, Sprite sprite, float size, bool radial)
        {
            var img = NewRect(name, parent, new Vector2(size, size), Vector2.zero).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            // With raycasting off the indicator never catches mouse clicks meant for the game.
            img.raycastTarget = false;
            img.preserveAspect = true;
            if (radial)
            {
                img.type = Image.Type.Filled;
                img.fillMethod = Image.FillMethod.Radial360;
                // Filling from the top clockwise makes 25 percent end at the right-hand side,
                // matching the first tick direction in Ensure.
                img.fillOrigin = (int)Image.Origin360.Top;    // zeruje sie na gorze, biegnie zgodnie z ruchem wskaz.
                img.fillClockwise = true;
                img.fillAmount = 0f;
            }
            return img;
        }

        private TextMeshProUGUI NewText(string name, Transform parent, Vector2 pos, float size, float height)
        {
            // Every label is 240 units wide and centred. With no wrapping and overflow allowed,
            // longer text spills past the box instead of breaking.
            var tmp = MagiaTmpFont.Add(NewRect(name, parent, new Vector2(240f, height), pos).gameObject);
            // A null result is passed on, and callers such as SetLabel and SetChargeTimed check
            // the text fields for null.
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
            if (_root != null) return;
            // Returning without setting any flag means the next Begin tries again once the font
            // becomes ready.
            if (!MagiaTmpFont.Ready) return; // nie cache'uj braku na trwale - probuj za kazdym razem

            _root = new GameObject("RuneOfMannaz_RadialCanvas");
            // The canvas survives scene loads, so the built UI is reused rather than rebuilt per
            // scene.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            MagiaHudGate.RegisterOverlay(canvas);
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A match value of 1 scales the UI by screen height alone against 1080.
            scaler.matchWidthOrHeight = 1f;

            _group = NewRect("Group", _root.transform, new Vector2(160f, 160f), Vector2.zero);
            _cg = _group.gameObject.AddComponent<CanvasGroup>();
            _cg.interactable = false;
            _cg.blocksRaycasts = false;
            // Starting at zero alpha lets the Charging entry ease fade the group in from
            // invisible.
            _cg.alpha = 0f;

            var ringSprite = MakeRingSprite("RoM_ring", 256, 118f, 2f, false, 0f);
            var glowSprite = MakeRingSprite("RoM_glow", 256, 112f, 0f, true, 8.5f);
            var diamondSprite = MakeDiamondSprite("RoM_tick", 48);

            // Creation order is drawing order: the glow lies under the static track, the filled
            // ring draws over the track, and the ticks draw on top.
            _glow = NewImage("Glow", _group, glowSprite, GlowSize, true);
            _track = NewImage("Track", _group, ringSprite, RingSize, false);
            _ring = NewImage("Ring", _group, ringSprite, RingSize, true);
            // The directions follow the clockwise fill from the top: index 0 (25 percent) sits
            // right, then bottom, left and top for 100 percent.
            Vector2[] dirs = { Vector2.right, Vector2.down, Vector2.left, Vector2.up };
            for (int i = 0; i < 4; i++)
            {
                var tick = NewImage("Tick" + ((i + 1) * 25), _group, diamondSprite, TickSize, false);
                tick.rectTransform.anchoredPosition = dirs[i] * TickRadius;
                _ticks[i] = tick;
            }

            _radiusText = NewText("Radius", _group, new Vector2(0f, -46f), 18f, 22f);
            _hintText = NewText("Hint", _group, new Vector2(0f, -62f), 11f, 16f);

            // The hierarchy is built inactive, and Begin activates it.
            _root.SetActive(false);
        }

        private static Sprite MakeRingSprite(string name, int size, float radius, float halfThickness, bool soft, float sigma)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            var pixels = new Color32[size * size];
            float center = (size - 1) * 0.5f;
            // Radius, thickness and sigma are given in units of a 256-pixel texture and are scaled
            // here, so other sizes keep the same proportions.
            float scale = size / 256f;
            float r = radius * scale;
            float thick = halfThickness * scale;
            // The floor stops division by zero when the hard ring is built with sigma 0.
            float s = Mathf.Max(0.001f, sigma * scale);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                    float a;
                    if (soft)
                    {
                        // This is a Gaussian band around the radius. With sigma 8.5, a pixel 8.5
                        // px from the radius gets about 0.61 alpha.
                        a = Mathf.Exp(-((d - r) * (d - r)) / (2f * s * s));
                        // The factor drops linearly to 0 over the last 6 px before the texture's
                        // inscribed circle. For example, at d = 124.5 with centre 127.5 it is 0.5.
                        a *= Mathf.Clamp01((center - d) / (6f * scale)); // nie dotykaj krawedzi tekstury -> brak kwadratu widocznego u jej brzegow
                    }
                    else
                    {
                        // Alpha stays full within halfThickness of the radius and falls to zero
                        // over the next 1.1 px, which gives antialiasing. For example, a distance
                        // of 2.6 with thickness 2 gives 0.5.
                        a = Mathf.Clamp01(thick + 1.1f - Mathf.Abs(d - r));
                    }
                    byte alphaByte = (byte)Mathf.RoundToInt(a * 255f);
                    // RGB is pure white, so the Image colour alone decides the tint while alpha
                    // carries the shape.
                    pixels[y * size + x] = new Color32(255, 255, 255, alphaByte);
                }
            }
            tex.SetPixels32(pixels);
            // This rebuilds the mipmaps for trilinear filtering and keeps the texture readable.
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        private static Sprite MakeDiamondSprite(string name, int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            var pixels = new Color32[size * size];
            float center = (size - 1) * 0.5f;
            float half = size * 0.42f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Manhattan distance from the centre makes lines of equal alpha into diamonds.
                    float d = Mathf.Abs(x - center) + Mathf.Abs(y - center);
                    // Alpha is 0.5 exactly on the edge (half = 20.16 for 48 px). It ramps from
                    // full at 0.75 px inside to zero at 0.75 px outside.
                    float a = Mathf.Clamp01((half - d) / 1.5f + 0.5f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(true, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
