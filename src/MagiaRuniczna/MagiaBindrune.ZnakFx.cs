/*
 * Handles the Glowing Emblem bind-rune and several related visual effects. Each call to
 * ZnakPreview aims a ray from the camera at surfaces within range and shows a glowing ghost at the
 * hit, where Ctrl or Shift with the mouse wheel changes the scale or the roll. CastZnak then
 * instantiates the networked prefab at that same pose and credits eitr to both runes, so it
 * depends on the hit flag, position and rotation that the last preview left behind. The nested
 * MonoBehaviours draw a cage of line bars around a caught character, a sun pillar that follows a
 * player, and a growing root strand. Host is a persistent object that runs the per-frame ticks and
 * any coroutines started from static code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    public static partial class MagiaBindrune
    {
        /// <summary>
        /// The wheel is read only when `can` is true, and Ctrl is checked before Shift, so holding
        /// both keys changes the scale only. The preview pose below is recomputed on every call,
        /// whatever the value of `can`.
        /// </summary>
        private static void ZnakPreview(Player p, bool can)
        {
            if (can)
            {
                int notch = ZnakWheelNotch();
                if (notch != 0)
                {
                    if (ZnakCtrl()) ZnakScale = MagiaEmblemRules.Step(ZnakScale, notch);
                    else if (ZnakShift()) ZnakRoll = ZnakRules.Roll(ZnakRoll, notch);
                }
            }
            // Clearing the flag first means a hit from an earlier frame cannot be cast once the
            // aim misses, because CastZnak refuses to place anything while it is false.
            s_znakHit = false;
            GameCamera cam = GameCamera.instance;
            if (cam == null || p == null) { ZnakHide(); return; }
            // Falls back to a point 1.6 m above the player's position when there is no eye
            // transform.
            Vector3 from = p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f;
            Vector3 dir = cam.transform.forward;
            // The ray starts at the camera, which can sit behind the player, so its length is the
            // range plus the camera-to-eye distance, and the distance is checked again from the
            // eye. For example, with a range of 20 and the camera 4 m back, the ray is 24 m long,
            // and a hit 22 m from the camera but 18 m from the eye is accepted.
            float maxD = ZnakRangeNow + Vector3.Distance(cam.transform.position, from);
            RaycastHit hit;
            // Trigger colliders are ignored, and any collider with a Character among its parents
            // is rejected, so the emblem never lands on a creature or a player.
            if (Physics.Raycast(cam.transform.position, dir, out hit, maxD, s_znakMask,
                QueryTriggerInteraction.Ignore)
                && Vector3.Distance(hit.point, from) <= ZnakRangeNow
                && hit.collider != null
                && hit.collider.GetComponentInParent<Character>() == null)
            {
                // Uses world up when a zero normal would make normalizing meaningless.
                Vector3 n = hit.normal.sqrMagnitude > 1e-6f ? hit.normal.normalized : Vector3.up;
                // On walls (|n.y| < 0.9) world up keeps the emblem upright. On floors and ceilings
                // world up nearly matches the normal, so the player's facing projected onto the
                // surface is used instead, with world forward when that projection vanishes.
                Vector3 up = Mathf.Abs(n.y) < 0.9f ? Vector3.up
                    : Vector3.ProjectOnPlane(p.transform.forward, n);
                if (up.sqrMagnitude < 1e-6f) up = Vector3.forward;
                // LookRotation(-n, up) points the object's forward axis into the surface, and the
                // roll then spins it about that axis by ZnakRoll degrees.
                s_znakRot = Quaternion.LookRotation(-n, up) * Quaternion.Euler(0f, 0f, ZnakRoll);
                // Lifts the emblem 2 cm off the surface along the normal so that it does not sit
                // inside the geometry.
                s_znakPos = hit.point + n * 0.02f;
                s_znakHit = true;
            }
            if (!s_znakHit) { ZnakHide(); return; }
            // The ghost is created lazily. If creation returns null the method stops without
            // showing anything and tries again on the next call.
            if (s_znakGhost == null) s_znakGhost = MagiaEmblem.MakeGlowGhost();
            if (s_znakGhost == null) return;
            if (!s_znakGhost.activeSelf) s_znakGhost.SetActive(true);
            s_znakGhost.transform.SetPositionAndRotation(s_znakPos, s_znakRot);
            // Uses the same clamp as CastZnak, so the ghost shows the size that will actually be
            // placed.
            s_znakGhost.transform.localScale = Vector3.one * MagiaEmblemRules.Clamp(ZnakScale);
        }


        /// <summary>
        /// Only deactivates the ghost; the object is kept and reused by the next preview.
        /// </summary>
        internal static void ZnakHide()
        {
            if (s_znakGhost != null && s_znakGhost.activeSelf) s_znakGhost.SetActive(false);
        }


        private static bool ZnakCtrl()
        {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }


        private static bool ZnakShift()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }


        /// <summary>
        /// True only when the emblem is the active bind, Ctrl or Shift is held, and the local
        /// player has the book equipped and is not in build mode, which is exactly when the preview
        /// uses the wheel. Any exception is logged and reported as false, which leaves the wheel to
        /// the game.
        /// </summary>
        internal static bool ZnakStealsWheel()
        {
            try
            {
                if (Active != ZnakId || (!ZnakCtrl() && !ZnakShift())) return false;
                Player p = Player.m_localPlayer;
                return p != null && MagiaBookAccess.IsBookEquipped(p) && !p.InPlaceMode();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBindrune.ZnakStealsWheel", ex); return false; }
        }


        /// <summary>
        /// Returns only -1, 0 or +1, so a fast scroll still moves one step per call. The scroll
        /// delta is tried first and the input axis is the fallback when it throws or is near zero;
        /// values under 0.01 count as no scroll.
        /// </summary>
        private static int ZnakWheelNotch()
        {
            float v = 0f;
            try { v = Input.mouseScrollDelta.y; }
            catch (Exception ex) { MagiaLog.Site("MagiaBindrune.ZnakWheel#1", ex); }
            if (Mathf.Abs(v) < 0.01f)
            {
                try { v = Input.GetAxis("Mouse ScrollWheel"); }
                catch (Exception ex) { MagiaLog.Site("MagiaBindrune.ZnakWheel#2", ex); }
            }
            if (Mathf.Abs(v) < 0.01f) return 0;
            return v > 0f ? 1 : -1;
        }


        /// <summary>
        /// NoteActiveMagic runs before the try block, so it is recorded even when placement fails.
        /// </summary>
        private static void CastZnak(Player p, float paid)
        {
            MagiaOdyn.NoteActiveMagic();
            try
            {
                GameObject prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab("MagiaRuniczna_SwietlistyEmblematUruzTiwaz") : null;
                // With no current hit or no registered prefab, nothing is placed and the player
                // gets a message instead.
                if (prefab == null || !s_znakHit)
                {
                    Msg(Name(ZnakId) + ": nie udało się wypalić znaku"); return;
                }
                float scale = MagiaEmblemRules.Clamp(ZnakScale);
                // Placing and PendingScale are set around Instantiate so that code reacting to the
                // new emblem during instantiation can read them. The finally block clears Placing
                // even if Instantiate throws, while PendingScale keeps its value.
                MagiaEmblem.Placing = true;
                MagiaEmblem.PendingScale = scale;
                GameObject obj;
                try { obj = UnityEngine.Object.Instantiate(prefab, s_znakPos, s_znakRot); }
                finally { MagiaEmblem.Placing = false; }
                Piece piece = obj != null ? obj.GetComponent<Piece>() : null;
                ZNetView nv = obj != null ? obj.GetComponent<ZNetView>() : null;
                // The placing player's id is written to the networked object only when this client
                // owns a valid ZDO.
                if (piece != null && p != null && nv != null && nv.IsValid() && nv.IsOwner())
                {
                    nv.GetZDO().Set(ZDOVars.s_creator, p.GetPlayerID());
                }
                // Invariant culture keeps a dot as the decimal separator whatever the locale, so a
                // scale of 1.5 is logged as "1.50".
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Świetlisty Emblemat: wypalony, "
                    + scale.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m, obrót "
                    + Mathf.RoundToInt(ZnakRoll) + "°");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBindrune.CastZnak", ex); }
            // Kept in its own try block so that the eitr credit still happens when placement
            // throws. The paid amount is split evenly, so paying 15 gives 7.5 each to Uruz and
            // Tiwaz.
            try
            {
                MagiaRuneStats.AddEitr(MagiaRuneId.Uruz, paid * 0.5f);
                MagiaRuneStats.AddEitr(MagiaRuneId.Tiwaz, paid * 0.5f);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBindrune.CastZnak#stats", ex); }
        }


        /// <summary>
        /// Builds the player-facing description using the current range, cost and cooldown. The
        /// cooldown is shown in seconds below 60 and as rounded minutes otherwise, so 2 becomes "2
        /// s" and 120 becomes "2 minut".
        /// </summary>
        internal static string ZnakText()
        {
            float cd = ZnakCooldownNow;
            return "Świetlisty Emblemat (Uruz i Tiwaz na wspólnym pniu). Przytrzymaj lewy Alt i narysuj znak: "
                + "najpierw Uruz – lewa noga od dołu w górę, skośna górna kreska lekko w dół w prawo i prawa noga "
                + "w dół; potem pośrodku między nogami pionowy pień Tiwaz od dołu wyżej niż górna kreska Uruz, "
                + "a na jego szczycie grot (dwie krótkie kreski w dół na boki). Wymaga założonej Księgi Run oraz "
                + "odblokowanych run Uruz i Tiwaz. W dłoni: na powierzchni, na którą patrzysz (ściana, podłoga, "
                + "sufit, skała, ziemia, do " + Mathf.RoundToInt(ZnakRangeNow) + " m), widzisz podgląd byka z wężem. "
                + "Ctrl + kółko myszy zmienia wielkość (0,25–4 m), Shift + kółko obraca znak co "
                + Mathf.RoundToInt(15f) + "°. Lewy przycisk myszy (nie w trybie "
                + "budowania) wypala tam świecący znak – jak wypalony w kamieniu rysunek ze światła. "
                + "Zostaje na stałe, widzą go wszyscy gracze, a zdejmuje się go młotkiem (środkowy przycisk "
                + "myszy), bez zwrotu materiałów. Ozdoba, bez działania w grze. "
                + MagiaBookFlowRules.BindCost(BookFlow, ZnakCostNow,
                    cd < 60f ? Mathf.RoundToInt(cd) + " s" : Mathf.RoundToInt(cd / 60f) + " minut", BookFree)
                + " Stałego obciążenia brak.";
        }


        /// <summary>
        /// Checks that the emblem's registration, rune cards, grimoire pair, recognizer shape,
        /// colour and config defaults all agree. The three groups are computed separately, so
        /// detail names every failing group rather than only the first one.
        /// </summary>
        internal static bool ZnakSmoke(out string detail)
        {
            detail = "";
            bool okId = IsBind(ZnakId) && Name(ZnakId) == "Świetlisty Emblemat"
                && Pair(ZnakId) == "Uruz + Tiwaz" && Strokes(ZnakId) != null
                && Strokes(ZnakId).Length == 3
                && MagiaGlyphRecognizer.AllShapes().Exists(s => s.Id == ZnakId)
                && BindForCard(MagiaRuneId.Uruz) == ZnakId && BindForCard(MagiaRuneId.Tiwaz) == ZnakId
                && BindsForCard(MagiaRuneId.Uruz).Length == 1 && BindsForCard(MagiaRuneId.Tiwaz).Length == 1
                && GrimuarUI.BindPair(ZnakId).Length == 2
                && GrimuarUI.BindPair(ZnakId)[0] == MagiaRuneId.Uruz
                && GrimuarUI.BindPair(ZnakId)[1] == MagiaRuneId.Tiwaz
                && GrimuarText(MagiaRuneId.Uruz) != null
                && GrimuarText(MagiaRuneId.Uruz).Contains("Świetlisty Emblemat")
                && ColorOf(ZnakId) == ZnakColor;
            if (!okId) detail += "id/nazwa/karty ";
            // Compares default values and not current values, so a user's own config changes do
            // not make the check fail.
            bool okCfg = ZnakCost != null && (float)ZnakCost.DefaultValue == 15f
                && ZnakCost.Definition.Key == "SwietlistyEmblematKosztV1"
                && (float)ZnakCooldown.DefaultValue == 2f && (float)ZnakRange.DefaultValue == 20f
                && (float)ZnakGlow.DefaultValue == 0.5f
                && (bool)ZnakAllowed.DefaultValue;
            if (!okCfg) detail += "konfiguracja ";
            string rendetail;
            bool okRen = ZnakRules.SelfTest(out rendetail);
            if (!okRen) detail += "reguły: " + rendetail;
            return okId && okCfg && okRen;
        }
        public static readonly Color RootsColor = new Color(0.55f, 0.85f, 0.35f, 1f);
        private static readonly Dictionary<int, float> s_caged = new Dictionary<int, float>();
        private static readonly Dictionary<int, Texture2D> s_glyphTex = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Can be set only inside this class; ZnakStealsWheel compares it with ZnakId.
        /// </summary>
        public static int Active { get; private set; } = -1;


        public static readonly Color FogColor = new Color(0.86f, 0.88f, 0.92f, 1f);

        private static int s_flowId = -1;
        private static float s_flowLogAt = -999f;
        private static float s_flowNoticeAt = -999f;
        private static float s_armNoticeAt = -999f;

        private static int s_hintId = -1;
        private static int s_hintY = -1;
        private static int s_hintC = -1;

        public static readonly Color NieboColor = new Color(0.62f, 0.82f, 1f, 1f);
        public static readonly Color PalisadaColor = new Color(0.72f, 0.52f, 0.28f, 1f);
        public static readonly Color PozogaColor = new Color(1f, 0.5f, 0.15f, 1f);
        public static readonly Color SunColor = new Color(1f, 0.86f, 0.45f, 1f);

        /// <summary>
        /// A stable hash gives the same number for this name on every machine and every run, unlike
        /// string.GetHashCode.
        /// </summary>
        internal static readonly int PozogaHash = StringExtensionMethods.GetStableHashCode("MR_PozogaOgien");
        public static readonly Color WodaColor = new Color(0.36f, 0.72f, 0.95f, 1f);
        private static float s_wodaR = -1f;
        private static int s_wodaWheelFrame = -10;
        private static int s_wodaMarkFrame = -10;
        private static float s_wodaLmbDownAt = -1f;
        private static int s_wodaAimMask = -1;
        private static readonly float[] s_wodaSamples = new float[18];

        public static readonly Color ZnakColor = new Color(1f, 0.82f, 0.45f, 1f);
        // Rozmiar rysunku na ścianie, mnożnik kształtu prefabu (Ctrl+kółko).
        internal static float ZnakScale = 1f;
        /// <summary>
        /// Together with s_znakPos and s_znakHit, this holds the last preview pose, which CastZnak
        /// reuses.
        /// </summary>
        private static Quaternion s_znakRot = Quaternion.identity;

        /// <summary>
        /// Terrain, static, piece and vehicle layers can take the emblem; characters are filtered
        /// out separately in ZnakPreview.
        /// </summary>
        private static readonly int s_znakMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");


        /// <summary>
        /// Calling Attach on a character that already has a cage only pushes back its end time, so
        /// repeated catches never stack cages. The cage object is parented to the character, but
        /// the bar positions are set in world space on every frame.
        /// </summary>
        private class CageFx : MonoBehaviour            // klatka z odziomków wokół chwytanego
        {
            private Character _c;
            private float _until;
            private readonly List<LineRenderer> _l = new List<LineRenderer>();
            private float[] _ang;

            public static void Attach(Character c, float secs)
            {
                CageFx old = c.GetComponentInChildren<CageFx>();
                if (old != null) { old._until = Time.time + secs; return; }
                GameObject g = new GameObject("MR_KlatkaKorzeni");
                g.transform.SetParent(c.transform, false);
                CageFx f = g.AddComponent<CageFx>();
                f._c = c;
                f._until = Time.time + secs;
                f.Build();
            }

            private void Build()
            {
                // One material is shared by all six bars and registered with MagiaOwnedMaterial on
                // the cage object.
                Material mat = new Material(Shader.Find("Sprites/Default"));
                gameObject.AddComponent<MagiaOwnedMaterial>().Mat = mat;
                _ang = new float[6];
                // Six bars are spaced about 60° apart around the target, each with a random
                // angular offset.
                for (int i = 0; i < 6; i++)
                {
                    GameObject ln = new GameObject("k");
                    ln.transform.SetParent(transform, false);
                    LineRenderer l = ln.AddComponent<LineRenderer>();
                    l.sharedMaterial = mat;
                    l.useWorldSpace = true;
                    l.positionCount = 3;
                    l.startWidth = 0.14f;
                    l.endWidth = 0.03f;
                    l.startColor = new Color(0.32f, 0.22f, 0.12f, 1f);
                    l.endColor = new Color(0.45f, 0.7f, 0.3f, 1f);
                    l.shadowCastingMode = ShadowCastingMode.Off;
                    _l.Add(l);
                    _ang[i] = i * 60f + UnityEngine.Random.Range(-12f, SunHours);
                }
            }

            /// <summary>
            /// Removes the cage once the target is gone, dead or past its end time. Each bar runs
            /// from 0.3 m below the feet up to an inward-leaning top, so the bars close over the
            /// target. A radius of 0.5 gives r = 0.85, a height of 1.8 gives h = 1.44, and alpha
            /// falls to 0 over the last 0.6 s, so 0.3 s left gives 0.5.
            /// </summary>
            private void LateUpdate()
            {
                if (_c == null || _c.IsDead() || Time.time > _until)
                {
                    Destroy(gameObject);
                    return;
                }
                Vector3 c = _c.transform.position;
                float r = Mathf.Clamp(_c.GetRadius() + 0.35f, 0.6f, 2.5f);
                float h = Mathf.Clamp(_c.GetHeight() * 0.8f, 1f, 4f);
                float fade = Mathf.Clamp01((_until - Time.time) / 0.6f);
                for (int i = 0; i < _l.Count; i++)
                {
                    Vector3 d = Quaternion.Euler(0f, _ang[i], 0f) * Vector3.forward;
                    _l[i].SetPosition(0, c + d * r - Vector3.up * 0.3f);
                    _l[i].SetPosition(1, c + d * r * 0.85f + Vector3.up * (h * 0.5f));
                    _l[i].SetPosition(2, c + d * r * 0.3f + Vector3.up * h);
                    Color a = _l[i].startColor;
                    Color b = _l[i].endColor;
                    a.a = fade;
                    b.a = fade;
                    _l[i].startColor = a;
                    _l[i].endColor = b;
                }
            }
        }


        /// <summary>
        /// A single host object is created once and survives scene loads, and Ensure returns early
        /// when it already exists. In Update, Tick, MagiaRuneFx.Tick and MagiaChargeFx.Tick are not
        /// wrapped in try blocks, so an exception in one of them skips the calls after it for that
        /// frame, while the wrapped ticks are isolated from each other.
        /// </summary>
        public class Host : MonoBehaviour
        {
            private static Host s_i;

            public static void Ensure()
            {
                if (s_i != null) return;
                GameObject g = new GameObject("MR_WiazaneRuny");
                DontDestroyOnLoad(g);
                s_i = g.AddComponent<Host>();
            }

            /// <summary>
            /// Lets static code start coroutines, creating the host first if needed.
            /// </summary>
            public static void Run(IEnumerator e)
            {
                Ensure();
                s_i.StartCoroutine(e);
            }

            private void Update()
            {
                MagiaBindrune.Tick();
                try { MagiaCalmSkyFx.Tick(); }
                catch (Exception ex) { MagiaLog.Site("MagiaBindrune.TickNiebo", ex); }
                try { MagiaBindrune.TickSun(); }
                catch (Exception ex) { MagiaLog.Site("MagiaBindrune.TickSun", ex); }
                try { MagiaWodaSciezkaFx.Tick(); }
                catch (Exception ex) { MagiaLog.Site("MagiaBindrune.TickWoda", ex); }
                MagiaRuneFx.Tick();
                MagiaChargeFx.Tick();
            }
        }


        private sealed class PalSpot
        {
            public Vector3 Pos;
            public Quaternion Rot;
        }


        /// <summary>
        /// The pillar is not parented to anything. It follows the player's position while the
        /// player exists and otherwise stays at the last position. It lives for SunHours seconds,
        /// rises to 220 m over 1.2 s and pulses by ±8%.
        /// </summary>
        private class SunPillarFx : MonoBehaviour
        {
            private Player _p;
            private Vector3 _at;
            private float _t0;
            private LineRenderer _core;
            private LineRenderer _halo;
            private Light _light;

            public static void Spawn(Player p, Vector3 at)
            {
                GameObject g = new GameObject("MR_SlupSlonca");
                SunPillarFx f = g.AddComponent<SunPillarFx>();
                f._p = p;
                f._at = at;
                f._t0 = Time.time;
                f.Build();
            }

            private LineRenderer Line(string n, float w, Color c)
            {
                GameObject g = new GameObject(n);
                g.transform.SetParent(transform, false);
                LineRenderer l = g.AddComponent<LineRenderer>();
                // Prefers an additive particle shader and falls back to Sprites/Default; each line
                // gets its own material, registered with MagiaOwnedMaterial.
                Shader sh = Shader.Find("Legacy Shaders/Particles/Additive")
                    ?? Shader.Find("Sprites/Default");
                l.sharedMaterial = new Material(sh);
                g.AddComponent<MagiaOwnedMaterial>().Mat = l.sharedMaterial;
                l.useWorldSpace = true;
                l.positionCount = 2;
                l.startWidth = w;
                l.endWidth = w * 0.6f;
                l.startColor = c;
                // End alpha is 0, so each line fades out toward its top.
                l.endColor = new Color(c.r, c.g, c.b, 0f);
                l.shadowCastingMode = ShadowCastingMode.Off;
                l.receiveShadows = false;
                return l;
            }

            private void Build()
            {
                _core = Line("rdzen", 1.1f, new Color(1f, 0.97f, 0.85f, 1f));
                _halo = Line("poswiata", 2.6f, new Color(1f, 0.8f, 0.4f, 0.45f));

                GameObject lg = new GameObject("swiatlo");
                lg.transform.SetParent(transform, false);
                _light = lg.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.color = SunColor;
                _light.range = 18f;
                _light.intensity = 3f;
            }

            private void LateUpdate()
            {
                float age = Time.time - _t0;
                if (age > SunHours)
                {
                    Destroy(gameObject);
                    return;
                }
                if (_p != null) _at = _p.transform.position;     // słup idzie za właścicielem
                float grow = Mathf.Clamp01(age / 1.2f);
                // Fully bright until SunSeconds, then fades linearly over 2 s; for example, with
                // SunSeconds at 10, an age of 11 gives 0.5.
                float fade = age <= SunSeconds ? 1f : 1f - (age - SunSeconds) / 2f;
                float pulse = 1f + 0.08f * Mathf.Sin(age * 6f);
                Vector3 top = _at + Vector3.up * (220f * grow);
                foreach (LineRenderer l in new[] { _core, _halo })
                {
                    l.SetPosition(0, _at - Vector3.up * 0.2f);
                    l.SetPosition(1, top);
                    Color c = l.startColor;
                    // Alpha is rebuilt from the fixed base (1 for the core, 0.45 for the halo) on
                    // every frame, so the fade does not compound from one frame to the next.
                    c.a = (l == _core ? 1f : 0.45f) * fade;
                    l.startColor = c;
                    l.widthMultiplier = pulse;
                }
                _light.transform.position = _at + Vector3.up * 1.2f;
                _light.intensity = 3f * fade * pulse;
            }
        }


        // Korzeń Starca: rosnąca od celu wiązka korzeni + klatka z odziomków wokół celu.
        private class RootFx : MonoBehaviour
        {
            private static Material s_mat;
            private LineRenderer _main;
            private readonly List<LineRenderer> _cage = new List<LineRenderer>();
            private Vector3[] _path;
            private float _t0;
            private float _hold;

            /// <summary>
            /// A seeded System.Random makes the same seed give the same wiggle and the same cage
            /// layout.
            /// </summary>
            public static void Spawn(Vector3 a, Vector3 b, int seed)
            {
                GameObject g = new GameObject("MR_KorzenStarca");
                RootFx f = g.AddComponent<RootFx>();
                f.Build(a, b, seed);
            }

            /// <summary>
            /// One material is shared by all root effects and created on the first use.
            /// </summary>
            private static Material Mat()
            {
                if (s_mat == null)
                    s_mat = new Material(Shader.Find("Sprites/Default")
                        ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended"));
                return s_mat;
            }

            private LineRenderer Line(int n, float w0, float w1)
            {
                GameObject g = new GameObject("k");
                g.transform.SetParent(transform, false);
                LineRenderer l = g.AddComponent<LineRenderer>();
                l.sharedMaterial = Mat();
                l.useWorldSpace = true;
                l.positionCount = n;
                l.startWidth = w0;
                l.endWidth = w1;
                l.numCapVertices = 3;
                l.numCornerVertices = 2;
                l.shadowCastingMode = ShadowCastingMode.Off;
                return l;
            }

            /// <summary>
            /// Builds 24 path points from a to b, pushed sideways by sines in the plane across the
            /// axis. The sin(πt) envelope is 0 at both ends, so the path starts exactly at a and
            /// ends exactly at b, and the amplitude falls between 0.12 and 0.30.
            /// </summary>
            private void Build(Vector3 a, Vector3 b, int seed)
            {
                System.Random rnd = new System.Random(seed);
                _path = new Vector3[24];
                Vector3 axis = b - a;
                Vector3 side = Vector3.Cross(axis.normalized, Vector3.up);
                // When the axis is nearly vertical its cross product with world up vanishes, so
                // world right is used instead.
                if (side.sqrMagnitude < 0.01f) side = Vector3.right;
                side.Normalize();
                // Perpendicular to both the side vector and the axis, which gives the second
                // wiggle direction.
                Vector3 up = Vector3.Cross(side, axis.normalized);
                float ph = (float)rnd.NextDouble() * 6.28f;
                float amp = 0.12f + (float)rnd.NextDouble() * 0.18f;
                for (int i = 0; i < _path.Length; i++)
                {
                    float t = i / 23f;
                    float env = Mathf.Sin(t * Mathf.PI);
                    _path[i] = a + axis * t
                        + (side * Mathf.Sin(ph + t * 9f) + up * Mathf.Cos(ph * 0.7f + t * 7f)) * amp * env;
                }
                _main = Line(_path.Length, 0.05f, 0.22f);
                Color wood = new Color(0.32f, 0.22f, 0.12f, 1f);
                _main.startColor = new Color(0.55f, 0.85f, 0.35f, 1f);
                _main.endColor = wood;
                // klatka: 5 kolców wbitych w cel z boków
                for (int i = 0; i < 5; i++)
                {
                    // Five spikes are planted around b roughly 72° apart; they stay hidden until
                    // the root has finished growing.
                    LineRenderer l = Line(2, 0.12f, 0.02f);
                    float ang = i * 72f + (float)rnd.NextDouble() * 30f;
                    Vector3 d = Quaternion.Euler(0f, ang, 0f) * Vector3.forward * 0.6f;
                    l.SetPosition(0, b + d - Vector3.up * 0.6f);
                    l.SetPosition(1, b + d * 0.3f + Vector3.up * (0.9f + (float)rnd.NextDouble() * 0.6f));
                    l.startColor = wood;
                    l.endColor = new Color(0.45f, 0.7f, 0.3f, 1f);
                    l.enabled = false;
                    _cage.Add(l);
                }
                _t0 = Time.time;
                // The hold time comes from the RootSeconds config entry, with 4 s when that entry
                // is missing.
                _hold = RootSeconds != null ? RootSeconds.Value : 4f;
                Grow(0f);
            }

            /// <summary>
            /// Shows the first ceil(24·k) path points, with a minimum of 2; for example, k = 0.5
            /// shows 12 points.
            /// </summary>
            private void Grow(float k)
            {
                int n = Mathf.Max(2, Mathf.CeilToInt(_path.Length * k));
                _main.positionCount = n;
                for (int i = 0; i < n; i++)
                    _main.SetPosition(i, _path[Mathf.Min(i, _path.Length - 1)]);
            }

            /// <summary>
            /// Timeline: the root grows over the first 0.2 s, then the cage appears, the root fades
            /// between 1.2 and 1.7 s, and the cage fades over 0.6 s after the hold time. With a 4 s
            /// hold, the object is destroyed at about 4.6 s, once both alphas reach 0.
            /// </summary>
            private void Update()
            {
                float age = Time.time - _t0;
                if (age < 0.2f)                               // szybki wyrost korzenia
                {
                    Grow(age / 0.2f);
                    return;
                }
                // Runs only once: afterwards the point count equals the path length and the cage is shown.
                if (_main.positionCount != _path.Length || !_cage[0].enabled)       // raz: pokaż klatkę
                {
                    Grow(1f);
                    foreach (LineRenderer l in _cage) l.enabled = true;
                }
                float fade = Mathf.Clamp01(1f - (age - 1.2f) / 0.5f);     // korzeń gaśnie
                Color a = _main.startColor, b = _main.endColor;
                a.a = fade;
                b.a = fade;
                _main.startColor = a;
                _main.endColor = b;
                float f2 = Mathf.Clamp01(1f - (age - _hold) / 0.6f);      // koniec trzymania: opad klatki
                foreach (LineRenderer l in _cage)
                {
                    Color c = l.startColor, d = l.endColor;
                    c.a = f2;
                    d.a = f2;
                    l.startColor = c;
                    l.endColor = d;
                }
                if (fade <= 0f && f2 <= 0f) Destroy(gameObject);
            }
        }
    }
}
