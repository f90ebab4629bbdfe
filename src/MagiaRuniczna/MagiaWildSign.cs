/*
 * Runs one networked area sign that shows a ground ring, floating rune glyphs and a pulsing sphere
 * near the camera, detects the local player standing inside it, and asks the sign's owner over RPC
 * to fire an effect and start a cooldown. Update drives each frame: it hides the sign when far
 * away, builds the visuals on first approach, checks Live, then calls Paint, Bubble, Ambient and
 * Trigger in that order. State shared between peers lives in ZDO keys (kind, radius, big flag,
 * rune mask, cooldown, dead flag, reward count), and the RPC handlers change them only on the
 * owner. Holding the reduction spell calls ReduceTick. After enough hold time, and with the
 * matching rune active in the book, it sends Dispel for the whole sign or Break for one rune of a
 * big sign. The owner then drops an essence item and sends Granted back to that one sender.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Znak dziki: okrąg na ziemi, unoszący się glif runy (MagiaRuneGlyphTable)
    /// i bąbel energii. Wykrywa gracza wchodzącego w obszar, uruchamia efekt
    /// (MagiaWildEffects) i przygasa. Rozbrojenie: RPC dispel Redukcją.
    /// ZDO: mr_ws_kind/r/cd/dead.
    /// </summary>
    public sealed class MagiaWildSign : MonoBehaviour
    {
        /// <summary>
        /// Awake disables the component when this view or its ZDO is missing, so an enabled sign
        /// always started with a ZDO.
        /// </summary>
        private ZNetView _nv;
        /// <summary>
        /// Holds 4 until BuildVisual reads the ZDO radius. On a big sign, Update then shrinks it
        /// each frame from _baseR according to the number of live runes.
        /// </summary>
        private float _radius = 4f;
        /// <summary>
        /// Filled only by BuildVisual; before that, the Kind property reads the ZDO directly.
        /// </summary>
        private int _kind;
        private LineRenderer _ring;
        /// <summary>
        /// Flat array laid out as copy × stroke count + stroke, so Paint recovers the copy as k /
        /// _strokes and the stroke as k % _strokes.
        /// </summary>
        private LineRenderer[] _glyph;   // kreski glifu (×kopie)
        /// <summary>
        /// One point array per stroke, shared by every copy; the points are normalized to about 0.9
        /// units and scaled per copy in Paint.
        /// </summary>
        private Vector3[][] _glyphBase;  // wierzchołki glifu w płaszczyźnie (x,y)
        /// <summary>
        /// Divisor Paint uses to split a flat glyph index into copy and stroke.
        /// </summary>
        private int _strokes = 1;        // kresek w glifie
        private bool _built;
        /// <summary>
        /// Mirrors the enabled state of the ring and glyph lines, so Show can skip calls that
        /// change nothing.
        /// </summary>
        private bool _shown;
        /// <summary>
        /// Set the first time the jitter deadline passes and never cleared, so from then on the
        /// Perlin jitter applies in every normal-vision frame.
        /// </summary>
        private bool _glitched;
        /// <summary>
        /// Makes the dispel or break RPC fire once per continuous hold; ReduceTick clears it on
        /// restart or on a rune mismatch.
        /// </summary>
        private bool _dispelSent;
        /// <summary>
        /// The astral sighting is noted in the journal at most once per component lifetime.
        /// </summary>
        private bool _journaled;
        /// <summary>
        /// -1 means the local player is not inside; otherwise it is the Time.time when they
        /// entered, which Trigger uses for the 1 s delay and Update uses as the warning state.
        /// </summary>
        private float _insideSince = -1f;
        private float _nextFar;
        private float _jitterAt;
        /// <summary>
        /// Static, so the pressure message appears at most once per 90 s across all signs, not per
        /// sign.
        /// </summary>
        private static float s_pressureUntil;
        /// <summary>
        /// Local block after this client sends Fire, so the client doesn't resend while the owner's
        /// cooldown has not yet reached the ZDO.
        /// </summary>
        private float _localCdUntil;
        /// <summary>
        /// Created on the first Line call and shared by every line renderer of every sign.
        /// </summary>
        private static UnityEngine.Material s_mat;   // wspólny materiał linii

        private bool _big;                   // duży znak dziki
        private float _baseR;                // promień nominalny
        /// <summary>
        /// Bit k set means the rune on the arm at k·90° is still alive; 15 means all four runes.
        /// </summary>
        private int _mask = 15;              // żywe runy (bit k = 90°·k)
        /// <summary>
        /// Starts at -2, which matches neither -1 (whole sign) nor 0..3, so the first ReduceTick
        /// always restarts the timing.
        /// </summary>
        private int _reduceK = -2;           // runa celowana przy Redukcji

        // Bąbel energii – prosta siatka sfera + pulsowanie + migotanie.
        private GameObject _bubble;
        /// <summary>
        /// Material owned by this sign; Bubble sets its color every frame.
        /// </summary>
        private Material _bubMat;
        private Light _light;
        /// <summary>
        /// ZDO key holding the essence count already dropped; a value above zero means no second
        /// reward is dropped.
        /// </summary>
        private const string ZRewardN = "mr_ws_nagro"; // przyznana nagroda esencji

        internal Vector3 Center
        {
            // The reward drop spawns 0.5 above this point.
            get { return transform.position + Vector3.up * 0.3f; }
        }

        internal float Radius
        {
            get { return _radius; }
        }

        /// <summary>
        /// Falls back to the ZDO flag, so it is correct before BuildVisual has set _big.
        /// </summary>
        internal bool Big => _big
            || (_nv != null && _nv.IsValid() && _nv.GetZDO().GetBool("mr_ws_big", false));

        // Punkt środka ramienia k (co 90° wokół znaku).
        internal Vector3 GlyphCenter(int k)
        {
            // Arm k=0 points along world forward at 0.97 of the radius and 1.6 up, and each
            // further k rotates by 90° about Y. For example, radius 10 puts the glyph 9.7 m out.
            return transform.position
                + Quaternion.Euler(0f, k * 90f, 0f) * Vector3.forward * (_radius * 0.97f)
                + Vector3.up * 1.6f;
        }

        // Żywa runa trafiona przez linię celowania (-1 = żadna).
        internal int AimedGlyph(Vector3 point, Vector3 dir, float range)
        {
            // Skips broken runes and tests each remaining arm center against the aim ray with
            // range + 2. Among the hits it keeps the closest by squared distance, with ties going
            // to the lower k, and returns -1 if no arm is hit.
            int best = -1;
            float bestD = float.MaxValue;
            for (int k = 0; k < 4; k++)
            {
                if (((_mask >> k) & 1) == 0) continue;
                Vector3 c = GlyphCenter(k) - point;
                if (!RuneOfLight.Sowilo628Rules.Targeted(c.x, c.y, c.z, dir.x, dir.y, dir.z, range + 2f)) continue;
                if (c.sqrMagnitude >= bestD) continue;
                bestD = c.sqrMagnitude;
                best = k;
            }
            return best;
        }

        internal int Kind
        {
            get
            {
                // After the build, returns the cached normalized kind.
                if (_built) return _kind;
                // przed zbudowaniem widoku rodzaj czytany prosto z ZDO
                return _nv != null && _nv.IsValid()
                    ? MagiaWildSignRules.Norm(_nv.GetZDO().GetInt("mr_ws_kind", 1))
                    : 2;
            }
        }

        /// <summary>
        /// A missing or invalid view counts as dead.
        /// </summary>
        internal bool Dead => _nv == null || !_nv.IsValid()
            || _nv.GetZDO().GetBool("mr_ws_dead", false);

        // Autorytatywne oznaczenie znaku jako martwego w ZDO.
        internal void ForceDead()
        {
            // Returns silently on an invalid view; otherwise it takes ownership first, so the dead
            // flag is written by the owner.
            if (_nv == null || !_nv.IsValid()) return;
            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            _nv.GetZDO().Set("mr_ws_dead", true);
        }

        /// <summary>
        /// Also requires the global Enabled switch, so turning that off hides every sign without
        /// touching its ZDO.
        /// </summary>
        internal bool Live => _nv != null && _nv.IsValid()
            && MagiaWildSigns.Enabled
            && !_nv.GetZDO().GetBool("mr_ws_dead", false);

        private float _gestAt = -9f;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            if (_nv == null || _nv.GetZDO() == null)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("[dzikie-diag] znak bez ZDO w Awake – wyłączony");
                enabled = false;
                return;
            }
            // Only components that passed the ZDO check join the static registry; OnDestroy
            // removes them.
            All.Add(this);
            // Every peer registers the handlers, but Fire, Dispel and Break act only on the
            // current owner.
            _nv.Register("MR_WS_Fire", (long s) => RPC_Fire(s));
            _nv.Register("MR_WS_Dispel", (long s) => RPC_Dispel(s));
            _nv.Register("MR_WS_Granted", (long s) => RPC_Granted(s));
            _nv.Register("MR_WS_Play", (long s) => RPC_Play(s));
            // Break carries the index of the rune to remove, checked as 0..3 in the handler.
            _nv.Register<int>("MR_WS_Break", (long s, int k) => RPC_Break(s, k));
            // Dispel idzie do właściciela, ten zmienia ZDO, a potwierdzenie
            // rozbrojenia dostaje jeden gracz-sprawca.
        }

        private void OnDestroy() { All.Remove(this); }

        /// <summary>
        /// World time in seconds from ZNet, or Time.time when ZNet is absent.
        /// </summary>
        private static double Now => ZNet.instance != null
            ? ZNet.instance.GetTimeSeconds() : Time.time;

        // Przygaszenie: koniec w ZDO w ms (mr_ws_cd934), z zapasowym floatem mr_ws_cd.
        internal static double CooldownUntil(ZDO z) =>
            MagiaWildSign934Rules.CooldownUntil(z.GetLong("mr_ws_cd934", 0L),
                z.GetFloat("mr_ws_cd", 0f));

        // promień nominalny prosto z ZDO (jak w BuildVisual)
        private float NominalRadius(ZDO z) =>
            Mathf.Clamp(z.GetFloat("mr_ws_r", 4f), 3f, Big ? 20f : 7f);

        // bieżący promień: z widoku, a bez zbudowanego widoku (np. serwer dedykowany) z ZDO,
        // dla dużego znaku zmniejszony wg żywych run
        private float LiveRadius(ZDO z)
        {
            // With the visual built, this is the value Update already shrank for a big sign.
            if (_built) return _radius;
            float r = NominalRadius(z);
            // Without a built visual, a big sign's radius is recomputed here from the ZDO mask, so
            // the owner's checks match what clients see.
            return Big ? MagiaWildSignRules.BigRadius(r, MagiaWildSignRules.Alive(z.GetInt("mr_ws_maska", 15))) : r;
        }

        /// <summary>
        /// First searches the loaded Player objects for the sender, then falls back to the position
        /// of the sender peer's character ZDO. Returns false when neither is within range.
        /// </summary>
        private bool SenderNear(long sender, float range)
        {
            // znajdź gracza o tym ownerze i sprawdź dystans
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                var pv = p.GetComponent<ZNetView>();
                long owner = pv != null && pv.IsValid() && pv.GetZDO() != null ? pv.GetZDO().GetOwner() : 0L;
                // && binds tighter than ||, so this matches either the local player when the
                // sender is this peer, or any player whose view is owned by the sender.
                if (p == Player.m_localPlayer && sender == ZNet.GetUID() || owner == sender)
                {
                    if (Vector3.Distance(p.transform.position, transform.position) <= range)
                        return true;
                }
            }
            // i postać peera z ZDO
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            if (peer != null)
            {
                ZDO chz = ZDOMan.instance?.GetZDO(peer.m_characterID);
                if (chz != null && Vector3.Distance(chz.GetPosition(), transform.position) <= range) return true;
            }
            return false;
        }

        // właściciel znaku potwierdza zapłon i zmienia ZDO
        private void RPC_Fire(long sender)
        {
            try
            {
                // Non-owners that receive the RPC do nothing.
                if (!_nv.IsValid() || !_nv.IsOwner()) return;
                ZDO z = _nv.GetZDO();
                // Armed rejects a dead or still-cooling sign, so when two players trigger at
                // nearly the same time, only the first Fire to arrive is applied.
                if (!MagiaWildSignRules.Armed(z.GetBool("mr_ws_dead", false), Now,
                        CooldownUntil(z))) return; // już zapłonął (ktoś inny był bliżej)
                float r = LiveRadius(z);
                // Accepts a sender up to 6 m outside the live radius.
                if (!SenderNear(sender, r + 6f)) return;
                // The 600 s cooldown is stored in both forms that CooldownUntil reads.
                z.Set("mr_ws_cd934", MagiaWildSign934Rules.ToMs(Now + 600d));
                z.Set("mr_ws_cd", (float)(Now + 600d)); // 600 s czasu świata
                z.Set("mr_ws_last934", MagiaWildSign934Rules.ToMs(Now)); // czas ostatniego zapłonu (ms)
                MagiaRunicznaPlugin.Log?.LogInfo("Dzikie znaki 934: znak „" + MagiaWildSignRules.KindName(Kind) + "” uruchomiony (właściciel ZDO), przygaszony do " + (Now + 600d).ToString("0") + " s czasu świata");
                // When no loaded player matches the sender, the local player is used.
                Player from = PlayerBySender(sender);
                // The owner fires with the last argument true and then broadcasts Play, which
                // makes every other peer fire its local version.
                MagiaWildEffects.Fire(Kind, from, transform.position, r, true);
                _nv.InvokeRPC(ZNetView.Everybody, "MR_WS_Play");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWildSign.RPC_Fire", ex); }
        }

        private void RPC_Play(long sender)
        {
            try
            {
                // The owner already ran the effect in RPC_Fire.
                if (_nv != null && _nv.IsOwner()) return;
                Player p = Player.m_localPlayer;
                // Runs on each non-owner for its own local player, using this component's cached
                // kind and radius.
                MagiaWildEffects.Fire(_kind, p, transform.position, _radius, false);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWildSign.RPC_Play", ex); }
        }

        private Player PlayerBySender(long sender)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                var pv = p.GetComponent<ZNetView>();
                long owner = pv != null && pv.IsValid() && pv.GetZDO() != null
                    ? pv.GetZDO().GetOwner() : 0L;
                // Checked per player inside the loop, so the local player wins as soon as it is
                // reached and the sender is this peer.
                if (p == Player.m_localPlayer && sender == ZNet.GetUID()) return p;
                if (owner == sender) return p;
            }
            return Player.m_localPlayer;
        }

        // na dedyku właściciel to nie sprawca, więc Dispel rozstrzyga właściciel,
        // z jawnym Granted do bliskiego sprawcy.
        private void RPC_Dispel(long sender)
        {
            try
            {
                // Only the owner settles a dispel; other receivers ignore it.
                if (!_nv.IsValid() || !_nv.IsOwner()) return;
                ZDO z = _nv.GetZDO();
                // A dispel on a sign that is already dead is ignored, so duplicates do nothing.
                if (z.GetBool("mr_ws_dead", false)) return;
                // Allows the sender up to 16 m beyond the live radius, which is wider than the
                // Fire check.
                if (!SenderNear(sender, 16f + LiveRadius(z))) return;
                // A reward already recorded stops a second drop and skips Granted.
                if (z.GetInt(ZRewardN, 0) > 0)
                {
                    // nagroda już przyznana: tylko oznacz rozbrojony
                    z.Set("mr_ws_dead", true);
                    return;
                }
                int n;
                // On failure nothing in the ZDO changes and the sign stays alive, so a later
                // dispel can try again.
                if (!TryCommitReward(out n))
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("Dzikie znaki: nagroda jeszcze nie dostarczona – znak nieoznaczony jako rozbrojony");
                    return;
                }
                // The count is stored before the dead flag and Granted go out, so the sender's
                // RPC_Granted can read it from the ZDO.
                z.Set(ZRewardN, n);
                z.Set("mr_ws_dead", true);
                _nv.InvokeRPC(sender, "MR_WS_Granted");
                MagiaRunicznaPlugin.Log?.LogInfo("Dzikie znaki (0.40.856): znak „" + MagiaWildSignRules.KindName(Kind) + "” rozbrojony Redukcją, esencja " + n);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWildSign.RPC_Dispel", ex); }
        }

        // właściciel rozstrzyga zdjęcie runy. Po zdjęciu ostatniej runy
        // znak jest rozbrajany.
        private void RPC_Break(long sender, int k)
        {
            try
            {
                // Only the owner removes runes.
                if (!_nv.IsValid() || !_nv.IsOwner()) return;
                // Any index outside 0..3 is dropped.
                if (k < 0 || k > 3) return;
                ZDO z = _nv.GetZDO();
                if (z.GetBool("mr_ws_dead", false)) return;
                // The range check uses the nominal radius, not the shrunk one, so it doesn't
                // tighten as runes are broken.
                if (!SenderNear(sender, 16f + (_built ? _baseR : NominalRadius(z)))) return;
                // Clears bit k. For example, mask 15 with k=2 gives 15 & ~4 = 11, leaving three
                // runes.
                int m = z.GetInt("mr_ws_maska", 15) & ~(1 << k);
                z.Set("mr_ws_maska", m);
                MagiaRunicznaPlugin.Log?.LogInfo("Dzikie runy 0.42.139: duża kopuła – zdjęta runa " + k + ", zostało " + MagiaWildSignRules.Alive(m));
                // When the last rune is removed, the sign goes through the normal dispel path,
                // which drops the reward and sets the dead flag.
                if (m == 0) RPC_Dispel(sender);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWildSign.RPC_Break", ex); }
        }

        // nagroda: przedmiot Esencja nad środkiem znaku; 1-3 (×4 z dużego)
        private bool TryCommitReward(out int n)
        {
            // For example, a random value of 0.5 gives 1 + floor(1.5) = 2, which becomes 8 on a
            // big sign.
            n = 1 + Mathf.FloorToInt(UnityEngine.Random.value * 3f);
            if (Big) n *= 4;
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("MagiaRuniczna_Esencja") : null;
            // A missing prefab or failed spawn returns false, and the caller then leaves the sign
            // alive.
            if (prefab == null) return false;
            GameObject drop = UnityEngine.Object.Instantiate(prefab,
                Center + Vector3.up * 0.5f, Quaternion.identity);
            if (drop == null) return false;
            var item = drop.GetComponent<ItemDrop>();
            // A drop without ItemDrop still counts as delivered, but its stack size is not set.
            if (item != null) item.SetStack(n);
            return true;
        }

        private void RPC_Granted(long sender)
        {
            try
            {
                // Shows only on a client with a local player; a dedicated server skips it.
                if (ZNet.instance == null || ZNet.instance.IsDedicated()
                    || Player.m_localPlayer == null) return;
                int n = 0;
                try { n = _nv.GetZDO().GetInt(ZRewardN, 0); } catch (Exception e) { MagiaLog.Site("MagiaWildSign.GrantedN", e); }
                // A read failure or a zero count is shown as 1.
                if (n <= 0) n = 1;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    "Dziki znak rozbrojony – Esencja: " + n, 0, null);
                // The journal key includes the kind, so each kind gets its own entry.
                MagiaJournal.Note("znak.rozbrojony." + _kind,
                    "Rozbroiłeś dziki znak „" + MagiaWildSignRules.KindName(_kind)
                    + "” – zostało " + n + " Esencji.");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWildSign.RPC_Granted", ex); }
        }

        // --- geometria i widok ---

        // kreski glifu runy w znormalizowanych współrzędnych,
        // skalowane tak, by runa mieściła się w ~0.9 jednostki
        private static float[][] GlyphSet(int kind)
        {
            // Takes the rune's strokes as flat x,y pairs and finds their joint bounding box. It
            // then centers that box on the origin and scales its larger side to 0.9. For example,
            // a box 2 wide and 1 high gets scale 0.45 and becomes 0.9 × 0.45.
            int rune = MagiaWildSignRules.GlyphRune(kind);
            float[][] src = MagiaRuneGlyphTable.Strokes[rune];
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue,
                maxY = float.MinValue;
            foreach (float[] s in src)
                for (int i = 0; i + 1 < s.Length; i += 2)
                {
                    minX = Mathf.Min(minX, s[i]); maxX = Mathf.Max(maxX, s[i]);
                    minY = Mathf.Min(minY, s[i + 1]); maxY = Mathf.Max(maxY, s[i + 1]);
                }
            // The 0.01 floor prevents division by zero when all points share an x or y value.
            float w = Mathf.Max(0.01f, maxX - minX), h = Mathf.Max(0.01f, maxY - minY);
            float scale = 0.9f / Mathf.Max(w, h);
            float cx = (minX + maxX) * 0.5f, cy = (minY + maxY) * 0.5f;
            var outS = new float[src.Length][];
            for (int k = 0; k < src.Length; k++)
            {
                var o = new float[src[k].Length];
                for (int i = 0; i + 1 < src[k].Length; i += 2)
                {
                    o[i] = (src[k][i] - cx) * scale;
                    o[i + 1] = (src[k][i + 1] - cy) * scale;
                }
                outS[k] = o;
            }
            return outS;
        }

        internal static Color KindColor(int k)
        {
            // Any kind that isn't 3..7 after normalizing, including kinds 1 and 2, uses the
            // default violet.
            switch (MagiaWildSignRules.Norm(k))
            {
                case 3: return new Color(1.0f, 0.88f, 0.4f);    // piorun
                case 4: return new Color(1.0f, 0.5f, 0.15f);    // ogień
                case 5: return new Color(0.45f, 0.85f, 1.0f);   // lód
                case 6: return new Color(1.0f, 0.25f, 0.2f);    // rage
                case 7: return new Color(0.5f, 1.0f, 0.45f);    // gonty
                default: return new Color(0.75f, 0.35f, 1.0f);  // impulse
            }
        }

        private static float Ground(Vector3 p)
        {
            // Uses the zone system's terrain height. If that is unavailable or throws, it falls
            // back to the point's own y.
            try
            {
                float h;
                if (ZoneSystem.instance != null
                    && ZoneSystem.instance.GetGroundHeight(p, out h)) return h;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWildSign.Ground", ex); }
            return p.y;
        }

        private LineRenderer Line(string n, float w)
        {
            // The shared material is created on first use.
            if (s_mat == null)
                s_mat = new Material(Shader.Find("Sprites/Default"));
            var go = new GameObject(n);
            // Parented to the sign so the lines are destroyed with it. The positions are in world
            // space, so moving the sign doesn't move points that were already set.
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = s_mat;
            lr.useWorldSpace = true;
            lr.widthMultiplier = w;
            lr.numCapVertices = 2;
            lr.numCornerVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // Starts hidden; Show enables it.
            lr.enabled = false;
            return lr;
        }

        private void BuildVisual()
        {
            // Runs once, from Update, on the first frame the camera is within 70 m.
            _built = true;
            MagiaLog.Throttled("dzikie.diag.build",
                "[dzikie-diag] rysuję znak w " + transform.position.ToString("F1"), 5f, BepInEx.Logging.LogLevel.Info);
            ZDO z = _nv.GetZDO();
            _kind = MagiaWildSignRules.Norm(z.GetInt("mr_ws_kind", 1));
            _big = z.GetBool("mr_ws_big", false);
            _radius = Mathf.Clamp(z.GetFloat("mr_ws_r", 4f), 3f, _big ? 20f : 7f);
            // Keeps the nominal radius so the big-sign shrink is always computed from the original
            // value.
            _baseR = _radius;

            // granica: okrąg na ziemi
            _ring = Line("Granica", 0.12f);
            _ring.loop = true;
            _ring.positionCount = 48;
            // 48 points, one every 7.5°, each snapped 0.12 above the terrain so the ring follows
            // the ground.
            for (int k = 0; k < 48; k++)
            {
                Vector3 p = transform.position + Quaternion.Euler(0f, k * 7.5f, 0f)
                    * Vector3.forward * _radius;
                p.y = Ground(p) + 0.12f;
                _ring.SetPosition(k, p);
            }
            // glif: jedna kopia, przy dużym znaku cztery
            var strokes = GlyphSet(_kind);
            // A big sign gets one glyph copy per arm (four in all), each with its own renderer per
            // stroke. Paint fills their positions every frame.
            int turns = _big ? 4 : 1;
            _strokes = strokes.Length;
            _glyph = new LineRenderer[strokes.Length * turns];
            _glyphBase = new Vector3[strokes.Length][];
            for (int s = 0; s < strokes.Length; s++)
            {
                // Each stroke has half as many points as it has stored floats.
                int n = strokes[s].Length / 2;
                _glyphBase[s] = new Vector3[n];
                for (int k = 0; k < n; k++)
                    _glyphBase[s][k] = new Vector3(strokes[s][k * 2], strokes[s][k * 2 + 1], 0f);
                for (int t = 0; t < turns; t++)
                {
                    var lr = Line("Glif" + t + "_" + s, 0.1f);
                    lr.positionCount = n;
                    _glyph[t * strokes.Length + s] = lr;
                }
            }
        }

        private void Show(bool on)
        {
            // Does nothing when the state is unchanged or before the build, when the line arrays
            // don't exist yet.
            if (_shown == on || !_built) return;
            _shown = on;
            _ring.enabled = on;
            foreach (var p in _glyph) p.enabled = on;
        }

        private void Update()
        {
            try
            {
            // Exceptions anywhere below disable the component for good.
            if (_nv == null || !_nv.IsValid()) return;
            float t = Time.time;
            var cam0 = Utils.GetMainCamera();
            if (cam0 == null) return;
            float camDist = Vector3.Distance(cam0.transform.position, transform.position);

            // Daleka pętla: powyżej 70 m raz na sekundę tylko chowa widok.
            if (camDist > 70f)
            {
                // Beyond 70 m, work drops to one hide pass per second and the visuals are never
                // built.
                if (t >= _nextFar)
                {
                    _nextFar = t + 1f;
                    Show(false);
                    if (_bubble != null)
                    {
                        _bubble.SetActive(false);
                        _light.enabled = false;
                        // BuildBubble creates _lat together with _bubble, so the array exists
                        // whenever the bubble does.
                        foreach (var lr in _lat) lr.enabled = false;
                    }
                }
                return;
            }

            if (!_built) BuildVisual();
            // An expired, dispelled or globally disabled sign is hidden, and none of the effects
            // or triggers below run.
            if (!Live)
            {
                // wygasły lub rozbrojony: schowaj
                Show(false);
                if (_bubble != null) Bubble(false, false, false, t, 1e6f);
                return;
            }
            var z = _nv.GetZDO();
            if (_big)
            {
                // Re-read every frame so runes broken by other players shrink this client's
                // radius.
                _mask = z.GetInt("mr_ws_maska", 15);
                _radius = MagiaWildSignRules.BigRadius(_baseR, MagiaWildSignRules.Alive(_mask));
            }
            // Armed needs both the shared cooldown to be over and this client's own 5 s block
            // after sending Fire.
            bool armed = MagiaWildSignRules.Armed(false, Now, CooldownUntil(z))
                && t >= _localCdUntil;
            float dist = camDist;
            bool astral = MagiaAstralSight.On;
            bool warn = _insideSince >= 0f;
            float near = astral ? 60f : 25f;
            // Shown within 60 m with astral sight or within 25 m without it, and always while the
            // player stands inside.
            Show(dist <= near || warn); // widoczny blisko lub gdy znak się budzi

            if (_shown) Paint(astral, armed, warn, t);
            Bubble(astral, armed, warn, t, dist);
            Ambient(astral, armed, t);

            // dziennik notuje znak dostrzeżony wzrokiem astralnym z bliska
            if (astral && !_journaled && dist <= 60f)
            {
                _journaled = true;
                MagiaJournal.Seen(_nv.GetZDO().m_uid.ToString(), MagiaWildSignRules.KindName(_kind));
            }
            // Runs last, so the warning state already drawn this frame is what Trigger updates.
            Trigger(armed, t);
            }
            catch (Exception ex)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("[dzikie-diag] błąd znaku: " + ex.Message);
                MagiaLog.Site("MagiaWildSign.Update", ex);
                // After any exception the component stays disabled for the rest of its life.
                enabled = false; // znak przestaje aktualizować – jego efektów po prostu nie ma
            }
        }

        private void Paint(bool astral, bool armed, bool warn, float t)
        {
            var c = KindColor(_kind);
            // During the warning the color is 70% red and its alpha pulses between 0.6 and 1.0 at
            // 18 rad/s.
            if (warn)
            {
                float p = 0.5f + 0.5f * Mathf.Sin(t * 18f);
                c = Color.Lerp(c, new Color(1f, 0.15f, 0.1f), 0.7f);
                c.a = 0.6f + 0.4f * p;
            }
            else if (astral)
            {
                float k = MagiaAstralSight.SignClarity;
                // Astral alpha grows with sign clarity and is lower while the sign is cooling.
                c.a = armed ? Mathf.Lerp(0.5f, 0.9f, k) : Mathf.Lerp(0.22f, 0.4f, k);
            }
            else
            {
                c.a = armed ? 0.12f + 0.3f * Mathf.PerlinNoise(t * 3f, transform.position.x) : 0.06f;
            }
            // The ring appears only in astral or warning mode and never on a big sign.
            _ring.enabled = (astral || warn) && !_big;
            _ring.startColor = _ring.endColor = new Color(c.r, c.g, c.b, (astral || warn) ? c.a : 0f);

            var cam = Utils.GetMainCamera();
            Vector3 center = transform.position + Vector3.up
                * (1.6f + 0.15f * Mathf.Sin(t * 1.3f));
            // Glyphs face the camera horizontally. Forward is the fallback when there is no camera
            // or the camera is almost directly above the center.
            Vector3 toCam = cam != null ? cam.transform.position - center : Vector3.forward;
            toCam.y = 0f;
            if (toCam.sqrMagnitude < 0.01f) toCam = Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, toCam.normalized);
            // For example, radius 4 gives 1.8 and radius 7 gives 3.15, which is clamped to 2.4.
            float half = Mathf.Clamp(_radius * 0.45f, 1.2f, 2.4f);

            // drżenie glifu w zwykłym widzeniu, kolejny termin co 0,1–0,3 s
            Vector3 jit = Vector3.zero;
            // The next jitter time is 0.1 to 0.3 s later.
            if (!astral && !warn && t >= _jitterAt)
            {
                _jitterAt = t + 0.1f + UnityEngine.Random.value * 0.2f;
                _glitched = true;
            }
            if (_glitched && !astral && !warn)
                jit = new Vector3(Mathf.PerlinNoise(t * 9f, 0f) - 0.5f,
                    Mathf.PerlinNoise(0f, t * 9f) - 0.5f, 0f) * 0.08f;

            // glif widoczny tylko astralnie lub przy ostrzeżeniu
            if (!astral && !warn) c.a = 0f;
            for (int k = 0; k < _glyph.Length; k++)
            {
                // t0 is the copy and s is the stroke; a small sign has only copy 0.
                int t0 = k / _strokes, s = k % _strokes;
                Vector3 cen = center, rgt = right;
                float hf = half;
                // Big-sign copies aren't billboarded. Each stays on its arm, faces outward, bobs
                // with a phase offset by t0, and uses a fixed half-size of 2.2.
                if (_big)
                {
                    // duży znak: 4 kopie glifu wokół osi Y
                    Vector3 outw = Quaternion.Euler(0f, t0 * 90f, 0f) * Vector3.forward;
                    cen = GlyphCenter(t0) + Vector3.up * (0.15f * Mathf.Sin(t * 1.3f + t0));
                    rgt = Vector3.Cross(outw, Vector3.up);
                    hf = 2.2f;
                }
                for (int i = 0; i < _glyphBase[s].Length; i++)
                {
                    Vector3 b = _glyphBase[s][i] + jit;
                    _glyph[k].SetPosition(i, cen + rgt * (b.x * hf) + Vector3.up * (b.y * hf));
                }
                // The copy for a broken rune gets zero alpha.
                bool dispel = _big && ((_mask >> t0) & 1) == 0;
                _glyph[k].startColor = _glyph[k].endColor =
                    dispel ? new Color(c.r, c.g, c.b, 0f) : c; // zdjęta runa gaśnie
            }
        }

        // --- bąbel: sfera z pulsowaniem, równoleżniki i światło ---
        private void BuildBubble()
        {
            // The collider is removed so the sphere has no physics effect. The diameter is set to
            // twice the radius, and Bubble resets the scale every frame.
            _bubble = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var col = _bubble.GetComponent<Collider>();
            if (col) Destroy(col);
            _bubble.name = "Banka";
            _bubble.transform.SetParent(transform, false);
            _bubble.transform.localScale = Vector3.one * _radius * 2f;
            var mr = _bubble.GetComponent<MeshRenderer>();
            _bubMat = new Material(Shader.Find("Sprites/Default"));
            mr.sharedMaterial = _bubMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            _lat = new LineRenderer[3];
            for (int k = 0; k < 3; k++)
            {
                _lat[k] = Line("Rownoleznik" + k, 0.05f);
                _lat[k].loop = true;
                _lat[k].positionCount = 48;
                // Latitude rings at heights of 0.25, 0.5 and 0.75 of the radius, each with radius
                // sqrt(R² − y²). For example, R=4 and y=1 give about 3.87.
                float y = _radius * (0.25f + 0.25f * k);
                float rr = Mathf.Sqrt(Mathf.Max(0f, _radius * _radius - y * y));
                for (int i = 0; i < 48; i++)
                {
                    Vector3 p = transform.position + new Vector3(0f, y, 0f)
                        + Quaternion.Euler(0f, i * 7.5f, 0f) * Vector3.forward * rr;
                    _lat[k].SetPosition(i, p);
                }
            }

            var go = new GameObject("Blask");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * 1.2f;
            _light = go.AddComponent<Light>();
            _light.type = LightType.Point;
            // The light reach scales with the sign; it starts at zero intensity and Bubble sets
            // the real value.
            _light.range = _radius * 2.2f;
            _light.color = KindColor(_kind);
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;
        }

        private void Bubble(bool astral, bool armed, bool warn, float t, float dist)
        {
            if (_bubble == null) BuildBubble();
            // Same distance rule as the glyph, plus Live; the light turns on only in astral or
            // warning mode.
            bool on = Live && (dist <= (astral ? 60f : 25f) || warn);
            _bubble.SetActive(on);
            _light.enabled = on && (astral || warn);
            // Latitude rings are turned off here every frame, but their colors below are still
            // updated.
            foreach (var lr in _lat) lr.enabled = false; // równoleżniki wyłączone
            if (!on) return;

            var c = KindColor(_kind);
            // The phase depends on the sign's x position, so signs at different positions pulse
            // out of step.
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * 2.3f + transform.position.x);
            float alpha;
            if (warn)
                alpha = 0.28f;
            else if (astral)
                alpha = Mathf.Lerp(0.06f, 0.13f, MagiaAstralSight.SignClarity) * (armed ? 1f : 0.5f);
            else
                alpha = 0.006f + 0.006f * Mathf.PerlinNoise(t * 4f, transform.position.z);
            _bubMat.color = new Color(c.r, c.g, c.b, alpha);
            // drżenie skali; przy wysysaniu mocniejsze, a bąbel się kurczy
            float ea = astral ? 0.01f : 0.025f;
            // For 0.9 s after the last ReduceTick, the sphere shrinks by up to 65% and shakes
            // harder. For example, progress 0.5 gives scale factor 0.675.
            float drain = Time.time - _drainAt < 0.9f ? 1f - 0.65f * _drainProg : 1f;
            if (drain < 1f) ea = 0.05f;
            _bubble.transform.localScale = new Vector3(
                1f + ea * Mathf.Sin(t * 17f),
                1f + ea * Mathf.Sin(t * 13.3f + 1f),
                1f + ea * Mathf.Sin(t * 15.1f + 2f)) * _radius * 2f * drain;
            foreach (var lr in _lat)
            {
                Color lc = new Color(c.r, c.g, c.b, alpha * 2.5f);
                lr.startColor = lr.endColor = lc;
            }
            _light.intensity = warn ? 2.5f : 0.6f + 0.6f * pulse;
            // In normal vision the light is turned off again even though the pulse set its
            // intensity.
            if (!astral && !warn) _light.enabled = false;
        }

        // ambient: presja run (komunikat co 90 s), wabik stworów (co 150–240 s,
        // gdy w 25 m są mniej niż 2 stwory, 300 s życia) i efekty wg rodzaju.
        private float _nextAmb = -1f;
        private float _nextLure = -1f;

        private void Lure(float t, float playerDist)
        {
            try
            {
                // Runs only on the owner, with the setting on and the local player within 70 m.
                if (MagiaCreatureAI.LureOn == null || !MagiaCreatureAI.LureOn.Value
                    || !_nv.IsOwner() || playerDist > 70f) return;
                // The first call only schedules the first lure 60 to 150 s ahead.
                if (_nextLure < 0f) { _nextLure = t + UnityEngine.Random.Range(60f, 150f); return; }
                if (t < _nextLure) return;
                _nextLure = t + UnityEngine.Random.Range(150f, 240f);
                int w = 0;
                foreach (Character ch in Character.GetAllCharacters())
                    if (ch != null && !ch.IsPlayer() && !ch.IsDead()
                        && Vector3.Distance(ch.transform.position, transform.position) < 25f) w++;
                // Two or more living non-player characters within 25 m already count as occupied.
                if (w >= 2) return; // obsadzone, nie pchamy
                // One creature chosen from the biome is spawned 15 to 20 m away in a random
                // direction, on the ground.
                Vector3 p = transform.position + Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f)
                    * Vector3.forward * UnityEngine.Random.Range(15f, 20f);
                p.y = Ground(p);
                string pref = MagiaWildSignRules.BiomeCreature(WorldGenerator.instance != null ? (int)WorldGenerator.instance.GetBiome(p) : 0);
                MagiaWildEffects.Spawn(pref, p, 1, 0f, 0f, 300f, true);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWildSign.Lure", e); }
        }

        private void Ambient(bool astral, bool armed, float t)
        {
            Player p = Player.m_localPlayer;
            // Needs a living local player and a live, armed sign; a cooling sign produces no
            // pressure, lure or effects.
            if (p == null || p.IsDead() || !armed || !Live) return;
            float d = Vector3.Distance(p.transform.position, transform.position);
            // presja
            if (!astral && d <= _radius + 12f && Time.time >= s_pressureUntil)
            {
                s_pressureUntil = Time.time + 90f;
                p.Message(MessageHud.MessageType.TopLeft,
                    MagiaLang.L("Czujesz presję run…", "You feel the pressure of runes…"), 0, null);
            }
            // Called before the distance cut-off below, since Lure applies its own 70 m limit.
            Lure(t, d);
            // Leaving the effect range resets the timer, so the next approach waits a fresh 6 to
            // 14 s.
            if (d > _radius + 30f) { _nextAmb = -1f; return; } // tylko przy obecności gracza
            if (_nextAmb < 0f) { _nextAmb = t + UnityEngine.Random.Range(6f, 14f); return; }
            if (t < _nextAmb) return;
            _nextAmb = t + UnityEngine.Random.Range(18f, 35f);
            Vector3 at = transform.position + Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f)
                * Vector3.forward * (_radius * UnityEngine.Random.Range(0.1f, 0.8f));
            at.y = Ground(at);
            Color c = KindColor(_kind);
            int biome = WorldGenerator.instance != null ? (int)WorldGenerator.instance.GetBiome(at) : 0;
            switch (_kind)
            {
                case 3:
                    MagiaWildBolt.Strike(at, Color.Lerp(c, Color.white, 0.6f), 6f);
                    break;
                case 4:
                    // The fire kind overrides the usual 18 to 35 s gap with a shorter one and
                    // places two bursts at their own random points.
                    _nextAmb = t + UnityEngine.Random.Range(6f, 12f);
                    for (int k = 0; k < 2; k++)
                        MagiaWildFlame.Burst(transform.position
                            + Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f)
                            * Vector3.forward * (_radius * UnityEngine.Random.Range(0f, 0.8f)));
                    break;
                case 5:
                    for (int k = 0; k < 3; k++)
                        MagiaWildBolt.Strike(at + UnityEngine.Random.insideUnitSphere * 1.5f, c, 1.8f);
                    break;
                case 6:
                    MagiaWildBolt.Strike(at, c, 3f);
                    MagiaWildEffects.Enrage(transform.position, _radius + 20f, 6f, null);
                    break;
                case 7:
                    MagiaWildBolt.Strike(at, c, 4f);
                    if (UnityEngine.Random.value < 0.5f)
                        MagiaWildEffects.Spawn(MagiaWildSignRules.BiomeCreature(biome), at,
                            1, 0f, 0f, 20f, false);
                    break;
                default:
                    // Half the time there is one large strike; otherwise a small strike with an
                    // even chance of spawning one of two creatures.
                    if (UnityEngine.Random.value < 0.5f) // rzadki: wybuch Impulsu
                        MagiaWildBolt.Strike(at, Color.Lerp(c, Color.white, 0.5f), 26f);
                    else
                    {
                        MagiaWildBolt.Strike(at, c, 4f);
                        if (UnityEngine.Random.value < 0.5f)
                            MagiaWildEffects.Spawn(UnityEngine.Random.value < 0.5f
                                    ? "Bat" : "TentaRoot",
                                at, 1, 0f, 1f, 30f, false);
                    }
                    break;
            }
        }

        private void Trigger(bool armed, float t)
        {
            Player p = Player.m_localPlayer;
            // Detection runs only on this client for its own player, and any blocking state resets
            // the entry timer.
            if (p == null || p.IsDead() || !armed || p.InGhostMode() || p.IsTeleporting())
            {
                _insideSince = -1f;
                return;
            }
            Vector3 rel = p.transform.position - transform.position;
            if (!MagiaWildSignRules.Inside(rel.x, rel.y, rel.z, _radius))
            {
                _insideSince = -1f;
                return;
            }
            // The first frame inside only starts the timer and shows the warning.
            if (_insideSince < 0f)
            {
                _insideSince = t;
                p.Message(MessageHud.MessageType.Center, "Dziki znak budzi się!", 0, null);
                return;
            }
            // The player must stay inside for a full second; stepping out resets the timer to -1.
            if (t - _insideSince < 1f) return;
            _insideSince = -1f;
            _localCdUntil = t + 5f; // nie ponawiać dopóki host nie przygasi znaku
            // Sent without a target, so the owner decides in RPC_Fire whether the sign really
            // fires.
            _nv.InvokeRPC("MR_WS_Fire");
            MagiaJournal.Note("znak.uruchomiony." + _kind,
                "Dziki znak „" + MagiaWildSignRules.KindName(_kind)
                + "” obudził się pod twoimi stopami.");
        }

        // --- trzymanie Redukcji: przyciąganie energii znaku ---
        private float _reduceStart = -1f;
        private float _reduceAt = -1f;
        private float _drainAt = -9f;
        private float _drainProg;

        private void DrainFx()
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                // Draws three beams from random points on the upper half of the sphere toward a
                // point in front of the player. The sphere's radius shrinks with drain progress,
                // as it does in Bubble.
                MagiaHoldPose.Touch(p);
                Vector3 mouth = p.GetCenterPoint() + p.transform.forward * 0.6f
                    + Vector3.up * 0.2f;
                Color c = KindColor(_kind);
                float r = _radius * (1f - 0.65f * _drainProg);
                for (int k = 0; k < 3; k++)
                {
                    Vector3 on = UnityEngine.Random.onUnitSphere;
                    // The point is mirrored to the upper hemisphere so beams don't start below
                    // ground.
                    if (on.y < 0f) on.y = -on.y;
                    MagiaWildBolt.Beam(transform.position + on * r, mouth, c);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaWildSign.DrainFx", e); }
        }

        // Redukcja całego znaku (bez celowanej runy).
        internal void ReduceTick(float held) { ReduceTick(held, -1); }

        internal void ReduceTick(float held, int k)
        {
            float t = Time.time;
            // Timing restarts on the first call, after a gap of more than 0.8 s, or when the
            // target changes. held is zeroed on a restart, so the caller's time counts only during
            // an unbroken hold.
            if (_reduceAt < 0f || t - _reduceAt > 0.8f || k != _reduceK)
            {
                _reduceStart = t; _dispelSent = false; _reduceK = k; held = 0f;
            }
            _reduceAt = t;
            // Needs 5.4 s of holding.
            float need = 1.8f * 3f; // s trzymania
            // celowana runa: tylko czas lokalny; cały znak: także czas podany przez wołającego
            float measured = k >= 0 ? t - _reduceStart : Mathf.Max(t - _reduceStart, held);
            _drainProg = Mathf.Clamp01(measured / need);
            _drainAt = t;
            DrainFx();
            MagiaHintHud.Set("dzikiznak.red", "Rozbrajanie znaku: "
                + Mathf.RoundToInt(Mathf.Min(1f, measured / need) * 100f) + "%",
                1f);
            // Until the required time is reached, or once the RPC for this hold has been sent,
            // only progress and visuals update.
            if (measured < need || _dispelSent) return;
            _dispelSent = true;
            int need2 = MagiaWildSignRules.GlyphRune(Kind);
            MagiaRunicznaPlugin.Log?.LogInfo("Dzikie runy: rozbrajanie – w Księdze "
                + MagiaBookState.Active + " (" + (byte)MagiaBookState.Active
                + "), potrzebna " + need2);
            // The book's active rune, as a byte, must equal the sign's glyph rune. On a mismatch
            // the flag is cleared, so every later tick repeats the check while the hold continues.
            if ((byte)MagiaBookState.Active != need2)
            {
                _dispelSent = false; // inna runa w Księdze – nic się nie dzieje
                return;
            }
            // A targeted rune sends Break with its index, and the whole sign sends Dispel; the
            // owner applies its own range and state checks.
            if (k >= 0) _nv.InvokeRPC("MR_WS_Break", k);
            else _nv.InvokeRPC("MR_WS_Dispel");
        }
        /// <summary>
        /// Holds every enabled sign that passed Awake; entries are removed in OnDestroy.
        /// </summary>
        internal static readonly List<MagiaWildSign> All = new List<MagiaWildSign>();
        /// <summary>
        /// Created in BuildBubble; Update's far branch depends on it existing whenever _bubble
        /// does.
        /// </summary>
        private LineRenderer[] _lat; // równoleżniki bąbla

        private static MethodInfo s_emote;
    }
}
