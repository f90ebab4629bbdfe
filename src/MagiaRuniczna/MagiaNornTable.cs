/*
 * Runs a networked placeable table whose lasting state lives in key-value fields of the object's
 * ZDO: preparation, heat, ready and overheated flags, the essence pool, the preparation threshold,
 * the pylon count, per-effect cooldowns and the last executed request id. Local clients act
 * through the use key and a panel. A short tap opens the panel, a hold pours flow in small
 * batches, and essence comes from the inventory or from drops lying near the table; each of these
 * reaches the ZDO owner as an RPC. The owner changes the stored state: it applies pours, accepts
 * essence, prices and runs effect requests with rollback on failure, recounts pylons every 2 s and
 * settles a floating table onto the ground. Update handles input, pour flushing, owner tasks and
 * status-change messages first, then visuals, which are skipped on headless hosts and when the
 * local player is not near.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Stół Norn. Stan trzymany w ZDO. Lokalny gracz wlewa przepływ (przygotowanie lub wyciszanie żaru),
    /// a prośby o efekty sprawdza właściciel stołu.
    /// </summary>
    public class MagiaNornTable : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Each request that expects an answer has a matching reply RPC, which the owner sends back
        /// only to the peer that asked.
        /// </summary>
        private const string RpcPour = "MR_Norn937Wlej";
        private const string RpcEss  = "MR_Norn937Esencja";
        private const string RpcEssReply = "MR_Norn937EsencjaOdp";
        private const string RpcCast = "MR_Norn937Efekt";
        private const string RpcCastReply = "MR_Norn937EfektOdp";

        /// <summary>
        /// Every table adds itself in Awake and removes itself in OnDestroy; the static TickDrops
        /// walks this list to find tables near the local player.
        /// </summary>
        internal static readonly List<MagiaNornTable> All = new List<MagiaNornTable>();

        private ZNetView _nv;
        /// <summary>
        /// True on a Null graphics device or a dedicated server; then BuildFx and all visual
        /// updates are skipped, while the network and owner logic still run.
        /// </summary>
        private bool _noGfx;
        /// <summary>
        /// Time of the last Interact call; Looking treats the player as still aiming at the table
        /// for 0.5 s after it, since Interact only fires while hovering.
        /// </summary>
        private float _lastSeen = -1f;

        /// <summary>
        /// Set by a fresh press and cleared once UpdateUse decides between tap and hold, or drops
        /// the press after _tapTimeout (5 s).
        /// </summary>
        private bool _tapPending;
        /// <summary>
        /// True while a hold pour is running; OnDestroy uses it to release the flow reservation if
        /// the table vanishes mid-pour.
        /// </summary>
        private bool _longStarted;
        private float _pressAt;
        private float _tapTimeout;

        private float _lastPour;
        /// <summary>
        /// Flow already granted by the energy module but not yet sent to the owner; it is added to
        /// the shown preparation and subtracted from free room so the local player cannot overfill.
        /// </summary>
        private float _pending;
        /// <summary>
        /// Earliest time of the next pour RPC; Flush pushes it 0.25 s ahead, so a steady pour sends
        /// about four messages per second.
        /// </summary>
        private float _sendAt;
        private float _fxAcc;
        /// <summary>
        /// _fxAcc gathers granted flow between particle bursts, which are spaced 0.2 s apart by
        /// _fxAt.
        /// </summary>
        private float _fxAt;
        /// <summary>
        /// Time of the last "cannot pour" message; warnings repeat at most once per 3 s.
        /// </summary>
        private float _noFlowMsg;
        private float _ownerAt;

        // effects
        private Transform _model;
        /// <summary>
        /// The three ring arrays are indexed in parallel: ring transform, its runtime glow material
        /// and a random start angle.
        /// </summary>
        private readonly Transform[] _rings = new Transform[3];
        private readonly Material[] _glow = new Material[3];
        private readonly float[] _ang = new float[3];
        private Transform _map;
        private Transform _mark;
        private Material _mapMat;
        private float _mapAt;

        /// <summary>
        /// Counter shared by all tables on this client; it fills the low 32 bits of every request
        /// id from NextReq.
        /// </summary>
        private static long s_req = 1L;
        /// <summary>
        /// Request id to the number of essence items already taken from this client's inventory and
        /// waiting for the owner's reply; TickDrops subtracts these counts from the free room.
        /// </summary>
        private static readonly Dictionary<long, int> s_essPending = new Dictionary<long, int>();
        // rzeźba mapy na blacie
        private Mesh _relief;
        private float _reliefAt;
        /// <summary>
        /// Range the current relief mesh was built for; -1 makes the first Relief942 call build
        /// one.
        /// </summary>
        private float _reliefRange = -1f;
        /// <summary>
        /// A panel pour stays active until this time; each PanelHold942 call extends it by 0.15 s.
        /// </summary>
        private float _panelHoldUntil = -1f;
        /// <summary>
        /// Whether a panel pour was running on the previous frame, so its end can be noticed once
        /// to release and flush.
        /// </summary>
        private bool _panelWas;
        // lokalne światło stołu
        private Light _light;
        // puls nici
        private int _lastStatus = -1;
        /// <summary>
        /// Brightness kick for the energy threads, decayed in UpdateFx; set by a cast, by becoming
        /// ready and while overheated.
        /// </summary>
        private float _threadPulse;
        // 940: osiadanie stołu na gruncie lub budowli
        private float _settleAt = -1f;
        private int _settleTries;
        // 949: czy gracz jest dość blisko na efekty (liczone w FxNear949)
        private float _nearAt949 = -1f;
        /// <summary>
        /// Cached result of FxNear949; it starts true, so a new table renders effects until the
        /// first distance check.
        /// </summary>
        private bool _near949 = true;
        // 949: wersja mapy i własna kopia jej tekstury
        private int _mapVer949 = -1;
        private Texture2D _ownTex949;
        /// <summary>
        /// These three fields let PouringNear notice pouring by any player from changes in the
        /// shared state, not only local input.
        /// </summary>
        private float _seenPourAt = -10f;
        private float _lastPrep = -1f;
        private float _lastHeatV = -1f;
        /// <summary>
        /// Static throttle so TickDrops scans at most every 0.3 s for all tables together.
        /// </summary>
        private static float s_scanAt;
        /// <summary>
        /// Resolved to the "item" layer mask on first use; -1 marks it as not yet resolved.
        /// </summary>
        private static int s_itemMask = -1;
        /// <summary>
        /// Shared non-allocating buffer for the drop scan; a scan sees at most 48 colliders per
        /// table.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[48];

        internal bool Valid { get { return _nv != null && _nv.IsValid(); } }
        /// <summary>
        /// Null when the network view is missing or invalid; every ZDO access goes through this
        /// guard.
        /// </summary>
        internal ZDO Zdo { get { return Valid ? _nv.GetZDO() : null; } }
        internal Vector3 Pos { get { return transform.position; } }

        internal MagiaNornRules.State State
        {
            get
            {
                // Rebuilds the state struct from the ZDO on each read, so callers get a snapshot
                // and must pass changes back through WriteState.
                var z = Zdo;
                // Without a ZDO every field is zero or false, so a table that is not networked
                // reads as empty.
                if (z == null) return default(MagiaNornRules.State);
                var st = new MagiaNornRules.State
                {
                    Prep = MagiaNornRules.Clean(z.GetFloat("mr_norn937_przyg")),
                    Heat = MagiaNornRules.Clean(z.GetFloat("mr_norn937_zar")),
                    Ready = z.GetInt("mr_norn937_gotowy") != 0,
                    Hot = z.GetInt("mr_norn937_przegrz") != 0,
                    Ess = z.GetInt("mr_norn937_esencja"),
                    Cap = z.GetFloat("mr_norn937_prog")
                };
                // The negated comparison also catches NaN; a missing or unset threshold falls back
                // to the value for the current pylon count, so a new table has a threshold before
                // the owner stores one.
                if (!(st.Cap > 0f)) st.Cap = MagiaNornRules.PrepCap(Pylons, MagiaNornBoot.S);
                return st;
            }
        }
        /// <summary>
        /// Pylon count as stored by the owner in OwnerRecount; clients read it rather than
        /// counting, and Range is derived from it.
        /// </summary>
        internal int Pylons { get { return Zdo == null ? 0 : Zdo.GetInt("mr_norn937_pylony"); } }
        internal float Range { get { return MagiaNornRules.Range(Pylons, MagiaNornBoot.S); } }
        /// <summary>
        /// Each effect has its own key, suffixed with its number, holding the end time in the
        /// seconds of MagiaNornWorld.NowSec; 0 when unset.
        /// </summary>
        internal long CooldownEnd(int eff) { return Zdo == null ? 0L : Zdo.GetLong("mr_norn937_odn" + eff); }

        /// <summary>
        /// Counterpart of State: writes all six fields back, including the threshold, so a recapped
        /// value persists; only owner paths call it.
        /// </summary>
        private void WriteState(MagiaNornRules.State st)
        {
            var z = Zdo;
            if (z == null) return;
            z.Set("mr_norn937_przyg", st.Prep);
            z.Set("mr_norn937_zar", st.Heat);
            z.Set("mr_norn937_gotowy", st.Ready ? 1 : 0);
            z.Set("mr_norn937_przegrz", st.Hot ? 1 : 0);
            z.Set("mr_norn937_esencja", st.Ess);
            z.Set("mr_norn937_prog", st.Cap);
        }

        private void Awake()
        {
            // RPCs are registered only when a ZDO exists; a table without one still joins All but
            // cannot receive messages.
            _nv = GetComponent<ZNetView>();
            if (_nv != null && _nv.GetZDO() != null)
            {
                _nv.Register<float, string>(RpcPour, RPC_Pour);
                _nv.Register<int, long, string>(RpcEss, RPC_Ess);
                _nv.Register<long, int>(RpcEssReply, RPC_EssReply);
                _nv.Register<ZPackage>(RpcCast, RPC_Cast);
                _nv.Register<long, int, string>(RpcCastReply, RPC_CastReply);
            }
            All.Add(this);
            var wnt = GetComponent<WearNTear>();
            // Hooks destruction of the building piece so the essence pool can be dropped as items.
            if (wnt != null) wnt.m_onDestroyed += OnBroken;

            // If detection throws, _noGfx stays false and the visuals are built anyway.
            try
            {
                _noGfx = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                         || (ZNet.instance != null && ZNet.instance.IsDedicated());
            }
            catch (System.Exception e) { MagiaLog.Site("Norn.Gfx", e); }
            if (_noGfx) return;
            try { BuildFx(); } catch (System.Exception e) { MagiaLog.Site("Norn.Fx", e); }
        }

        private void OnDestroy()
        {
            All.Remove(this);
            // Releases the flow reservation held by an interrupted hold pour so the energy module
            // is not left granting to a destroyed table.
            if (_longStarted)
            {
                _longStarted = false;
                try { MagiaEnergyNorn937.Release(); }
                catch (System.Exception e) { MagiaLog.Site("Norn.Release", e); }
            }
            // Frees the materials, textures and meshes this instance created at runtime; the
            // shared prefab assets are not touched.
            for (int i = 0; i < 3; i++)
                if (_glow[i] != null) Destroy(_glow[i]);
            if (_mapMat != null) Destroy(_mapMat);
            if (_ownTex949 != null) Destroy(_ownTex949);
            if (_relief != null) Destroy(_relief);
            MagiaNornSound.StopLoop(this);
        }

        // ------------------------------------------------------------------
        // Rozbiórka
        // ------------------------------------------------------------------
        private void OnBroken()
        {
            // Only the owner drops the pool, so each peer's destroy callback does not duplicate
            // the items.
            try
            {
                if (!Valid || !_nv.IsOwner()) return;
                int n = Zdo.GetInt("mr_norn937_esencja");
                if (n <= 0) return;
                // The field is zeroed before spawning, so a second call finds an empty pool and
                // returns early.
                Zdo.Set("mr_norn937_esencja", 0);
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_Esencja") : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) return;
                // Splits the pool into stacks no larger than the maximum stack size; for example
                // 25 essence with a maximum of 10 drops 10, 10 and 5. The Max(1, …) keeps the loop
                // finite if the maximum is 0.
                for (int left = n; left > 0;)
                {
                    var item = drop.m_itemData.Clone();
                    item.m_dropPrefab = prefab;
                    int c = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
                    left -= c;
                    ItemDrop.DropItem(item, c, transform.position + Vector3.up * 1.3f, Quaternion.identity);
                }
                MagiaRunicznaPlugin.Log?.LogInfo("Stół Norn: rozebrany – esencja z puli na ziemi: " + n);
            }
            catch (System.Exception e) { MagiaLog.Site("Norn.Rozbiorka", e); }
        }

        // ==================================================================
        // Sieć – autorytet
        // ==================================================================
        private void RPC_Pour(long sender, float y, string who)
        {
            // Owner-only; non-finite, zero or negative amounts are dropped, and one message adds
            // at most 60 flow.
            if (!MagiaTx.Finite(y) || y <= 0f || !Valid || !_nv.IsOwner()) return;
            var s = MagiaNornBoot.S;
            var st = State;
            float gotY, overY;
            bool becameReady, clearedTeam;
            // ApplyPour splits the pour into two reported parts: overY, credited to the list that
            // is logged when the table becomes ready, and gotY, credited to the list that is
            // logged after quieting an overheat.
            var after = MagiaNornRules.ApplyPour(st, Mathf.Min(y, 60f), s, out gotY, out overY, out becameReady, out clearedTeam);
            WriteState(after);
            var zd = Zdo;
            if (overY > 0f)
            {
                // When preparation is empty (at most 0.01) the contributor list starts anew, so a
                // fresh round does not inherit earlier names.
                string kto = st.Prep <= 0.01f ? "" : zd.GetString("mr_norn937_kto", "");
                zd.Set("mr_norn937_kto", MagiaNornRules.AddWho(kto, who, overY));
            }
            if (gotY > 0f) zd.Set("mr_norn937_ktocisza", MagiaNornRules.AddWho(zd.GetString("mr_norn937_ktocisza", ""), who, gotY));
            if (becameReady) MagiaRunicznaPlugin.Log?.LogInfo("Stół Norn: PRZYGOTOWANY (" + MagiaNornRules.Num(after.Cap) + " Y) – wlali: " + MagiaNornRules.WhoLine(zd.GetString("mr_norn937_kto", "")));
            if (clearedTeam) MagiaRunicznaPlugin.Log?.LogInfo("Stół Norn: wyciszony po przegrzaniu – wyciszali: " + MagiaNornRules.WhoLine(zd.GetString("mr_norn937_ktocisza", "")));
        }

        /// <summary>
        /// Owner side of handing in essence; the sender has already removed the items and is
        /// waiting for this reply.
        /// </summary>
        private void RPC_Ess(long sender, int n, long req, string who)
        {
            if (!Valid) return;
            // A peer that is no longer owner replies 0, so the sender's reply handler gives every
            // item back.
            if (!_nv.IsOwner()) { _nv.InvokeRPC(sender, RpcEssReply, req, 0); return; }
            var zd = Zdo;
            int have = zd.GetInt("mr_norn937_esencja");
            // AcceptEssence decides how many of the n offered items fit; only that many are added
            // to the pool.
            int acc = MagiaNornRules.AcceptEssence(have, n, MagiaNornBoot.S);
            if (acc > 0) zd.Set("mr_norn937_esencja", have + acc);
            MagiaRunicznaPlugin.Log?.LogInfo("Stół Norn: " + MagiaNornRules.CleanName(who) + " wkłada esencję " + acc + "/" + n + " → pula " + (have + acc));
            _nv.InvokeRPC(sender, RpcEssReply, req, acc);
        }

        /// <summary>
        /// Runs on the client that sent the essence and settles the items it already took from its
        /// inventory.
        /// </summary>
        private void RPC_EssReply(long sender, long req, int accepted)
        {
            int n;
            // Unknown ids are ignored, and the id is removed before anything else, so a repeated
            // reply cannot refund twice.
            if (!s_essPending.TryGetValue(req, out n)) return;
            s_essPending.Remove(req);
            // Clamping keeps a bad reply from refunding more than was sent or less than zero; for
            // example n = 5 and accepted = 3 returns 2 items.
            accepted = Mathf.Clamp(accepted, 0, n);
            var player = Player.m_localPlayer;
            if (accepted < n && player != null) MagiaBifrostPiece.GiveBack(player.GetInventory(), "MagiaRuniczna_Esencja", n - accepted);
            if (player != null) player.Message(MessageHud.MessageType.TopLeft, accepted > 0 ? "Stół Norn: +" + accepted + " esencji w puli" + (accepted < n ? " (pełna – " + (n - accepted) + " wraca)" : "") : "Stół Norn: pula esencji pełna – esencja wraca");
            if (accepted > 0) MagiaNornSound.Play(MagiaNornSound.EssenceIn, transform.position + Vector3.up * 1.2f);
        }

        internal void SendEssence(int n)
        {
            var player = Player.m_localPlayer;
            if (player == null || !Valid || n <= 0) return;
            // Items leave the inventory before the request is sent; the reply either keeps them in
            // the pool or gives the rest back.
            if (!MagiaBifrostPedestalPiece.TakeEssenceFrom(player.GetInventory(), n))
            {
                player.Message(MessageHud.MessageType.Center, "Brak tyle esencji w ekwipunku.");
                return;
            }
            SendEssenceTaken(n);
        }

        /// <summary>
        /// The caller must already have removed the n items, from the inventory or a ground drop;
        /// the pending entry lets the reply refund what the owner refuses.
        /// </summary>
        internal void SendEssenceTaken(int n)
        {
            long req = NextReq();
            s_essPending[req] = n;
            _nv.InvokeRPC(RpcEss, n, req, Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "?");
        }

        /// <summary>
        /// Builds an id with the low 24 bits of the session id in bits 32 to 55 and the counter in
        /// the low 32 bits; for example session 0x1234 and counter 7 give 0x0000123400000007. The
        /// uint cast makes the counter part wrap after 2^32.
        /// </summary>
        private static long NextReq()
        {
            long session = (ZDOMan.GetSessionID() & 0x00FFFFFF) << 32;
            return session | (uint)(s_req++);
        }

        /// <summary>
        /// Writes the request for RPC_Cast, which reads the fields in the same order: id, five
        /// ints, target x and z, then the player name; the target's height is not sent.
        /// </summary>
        internal void SendCast(MagiaNornRules.Request r, Vector3 target)
        {
            if (!Valid) return;
            var pkg = new ZPackage();
            pkg.Write(NextReq());
            pkg.Write(r.Effect); pkg.Write(r.Option); pkg.Write(r.Group); pkg.Write(r.Radius); pkg.Write(r.Minutes);
            pkg.Write(target.x); pkg.Write(target.z);
            pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "?");
            _nv.InvokeRPC(RpcCast, pkg);
        }

        /// <summary>
        /// Owner side of an effect request: it checks the request, pays up front, runs the effect,
        /// and refunds in full or in part from the outcome.
        /// </summary>
        private void RPC_Cast(long sender, ZPackage pkg)
        {
            if (!Valid) return;
            long req = 0L;
            string who = "?";
            // A peer that lost ownership reads only the id so it can refuse with a message asking
            // to try again.
            if (!_nv.IsOwner())
            {
                try { req = pkg.ReadLong(); }
                catch (System.Exception e) { MagiaLog.Site("Norn.CastNotOwner", e); }
                Reply(sender, req, 0, "stół właśnie zmienił gospodarza – spróbuj jeszcze raz");
                return;
            }
            try
            {
                req = pkg.ReadLong();
                var r = new MagiaNornRules.Request { Effect = pkg.ReadInt(), Option = pkg.ReadInt(), Group = pkg.ReadInt(), Radius = pkg.ReadInt(), Minutes = pkg.ReadInt() };
                float tx = pkg.ReadSingle(), tz = pkg.ReadSingle();
                who = MagiaNornRules.CleanName(pkg.ReadString());
                if (!MagiaTx.Finite(tx) || !MagiaTx.Finite(tz)) { Reply(sender, req, 0, "zły cel"); return; }
                var zd = Zdo;
                // Only the last executed id is stored, so a repeat of that request is refused but
                // an older id is not detected.
                if (zd.GetLong("mr_norn937_prosba", 0L) == req)
                {
                    Reply(sender, req, 0, "ta prośba już została wykonana");
                    return;
                }
                // Recounts pylons first so the price, range and threshold come from the current
                // surroundings.
                OwnerRecount();
                var s = MagiaNornBoot.S;
                var target = new Vector3(tx, 0f, tz);
                // Biome and offset from the table are filled in by the owner rather than trusted
                // from the sender.
                r.Biome = MagiaNornWorld.BiomeAt(new Vector3(tx, 0f, tz));
                r.Dx = tx - transform.position.x;
                r.Dz = tz - transform.position.z;
                var st = State;
                int eff = r.Effect;
                // Quote checks affordability and cooldown and returns the essence cost, the
                // cooldown length and whether the cast overheats.
                var price = MagiaNornRules.Quote(st, r, Pylons, MagiaNornWorld.NowSec(), CooldownEnd(eff), s);
                if (!price.Ok) { Reply(sender, req, 0, price.Why); return; }
                var gateError = MagiaNornWorld.Precheck(r, target);
                if (gateError != null) { Reply(sender, req, 0, gateError); return; }
                // The old state and cooldown are kept so the exception and Failed paths can
                // restore them exactly.
                var oldSt = st;
                long oldCd = zd.GetLong("mr_norn937_odn" + eff);
                // Payment and the new cooldown are written before Execute runs, so the state
                // already reflects the cast while the world changes.
                st = MagiaNornRules.Pay(st, price);
                WriteState(st);
                long cd = MagiaNornWorld.NowSec() + price.CooldownSec;
                zd.Set("mr_norn937_odn" + eff, cd);
                // The request id is stored here and not restored by either rollback path, so the
                // same id stays refused afterwards.
                zd.Set("mr_norn937_prosba", req);
                // If the table was cool before this cast, the list of players who quieted it is
                // cleared for the next round.
                if (oldSt.Heat <= 0.01f) zd.Set("mr_norn937_ktocisza", "");
                string line;
                int made, wanted;
                bool blatFailed;
                try { line = MagiaNornWorld.Execute(r, target, who, out made, out wanted, out blatFailed); }
                catch (System.Exception ex)
                {
                    // wyjątek w wykonaniu: pełna restauracja stanu
                    WriteState(oldSt);
                    zd.Set("mr_norn937_odn" + eff, oldCd);
                    MagiaLog.Site("Norn.Wykonanie", ex);
                    Reply(sender, req, 0, "efekt się nie udał – esencja wróciła do stołu");
                    return;
                }
                string nm = MagiaNornRules.Get(eff).Name;
                // Judge rates the result from the amounts made and wanted and from whether the
                // table surface part failed.
                var outcome = MagiaNorn939Rules.Judge(made, wanted, blatFailed);
                if (outcome == MagiaNorn939Rules.Outcome.Failed)
                {
                    // nic nie powstało — pełny zwrot (jak przed prośbą)
                    WriteState(oldSt);
                    zd.Set("mr_norn937_odn" + eff, oldCd);
                    MagiaRunicznaPlugin.Log?.LogWarning("Stół Norn: " + who + " → " + nm + ": efekt nie powstał (" + line + ") – esencja " + price.Essence + " wraca do puli, żar i odnowienie jak przed prośbą");
                    Reply(sender, req, 0, nm + ": efekt nie powstał (" + line + ") – esencja wróciła do stołu");
                    return;
                }
                // Partial: częściowy zwrot esencji
                if (outcome == MagiaNorn939Rules.Outcome.Partial)
                {
                    // Partial outcomes return some essence, as computed by PartialRefund from the
                    // price and the two amounts, to the pool in the state just paid.
                    int giveBack = MagiaNorn939Rules.PartialRefund(price.Essence, made, wanted);
                    if (giveBack > 0)
                    {
                        st.Ess += giveBack;
                        WriteState(st);
                    }
                    line += " – zwrot " + giveBack + " esencji za " + (made - wanted) + " brakujące";
                }
                zd.Set("mr_norn937_ostatni", who + ": " + nm + " – " + line);
                MagiaRunicznaPlugin.Log?.LogInfo("Stół Norn: " + who + " → " + nm + " w " + MagiaNornZone.Fmt(target) + " (" + MagiaNornRules.BiomeName(r.Biome) + "): " + line + "; esencja −" + price.Essence + (price.EssenceExtra > 0 ? " (w tym +" + price.EssenceExtra + " za przegrzanie)" : "") + " (zostało " + st.Ess + "), żar " + MagiaNornRules.Num(oldSt.Heat) + "→" + MagiaNornRules.Num(st.Heat) + (price.Overheat ? " PRZEGRZANIE" : "") + ", odnowienie " + price.CooldownSec + " s");
                // The effect sound is broadcast at ground height at the target, and the thread
                // pulse is kicked to full brightness.
                MagiaNornSound.Broadcast(MagiaNornSound.CastFor(eff), new Vector3(tx, MagiaNornWorld.Ground(target), tz));
                _threadPulse = 1f;
                if (price.Overheat) MagiaNornSound.Broadcast(MagiaNornSound.Overheat, transform.position + Vector3.up * 1.5f);
                // Reply code 2 marks a cast that overheated the table, 1 plain success and 0 a
                // refusal.
                Reply(sender, req, price.Overheat ? 2 : 1, nm + ": " + line + (price.Overheat ? "\nSTÓŁ PRZEGRZANY – przygotowanie przepadło. Wyciszcie go (przytrzymaj E)." : ""));
            }
            catch (System.Exception e) { MagiaLog.Site("Norn.Cast", e); Reply(sender, req, 0, "błąd prośby"); }
        }

        private void Reply(long to, long req, int ok, string msg)
        {
            // Sent only to the requesting peer; a null message becomes empty text.
            if (Valid) _nv.InvokeRPC(to, RpcCastReply, req, ok, msg ?? "");
        }

        private void RPC_CastReply(long sender, long req, int ok, string msg)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // Any positive code counts as success for the message and the panel.
            player.Message(MessageHud.MessageType.Center, (ok > 0 ? "Stół Norn: " : "Stół Norn odmawia: ") + msg);
            MagiaNornPanel.OnReply(ok > 0, msg);
        }

        // ------------------------------------------------------------------
        // Autorytet: liczba pylonów wokół (raz na 2 s)
        // ------------------------------------------------------------------
        internal void OwnerRecount()
        {
            // Owner-only; Update calls it every 2 s and RPC_Cast before pricing.
            if (!Valid || !_nv.IsOwner()) return;
            var s = MagiaNornBoot.S;
            int raw = 0;
            foreach (var p in MagiaNornPylon.All)
            {
                if (p == null || !p.Valid) continue;
                float dx = p.transform.position.x - transform.position.x, dz = p.transform.position.z - transform.position.z;
                // Distances are horizontal only and compared squared, so pylons at any height
                // within PylonDist count.
                if (dx * dx + dz * dz <= s.PylonDist * s.PylonDist) raw++;
            }
            int usefulPylons = MagiaNornRules.UsefulPylons(raw, s);
            var zd = Zdo;
            // The -1 default makes the first count write even when it is 0; otherwise the field
            // and the log change only on a real change.
            if (zd.GetInt("mr_norn937_pylony", -1) != usefulPylons)
            {
                zd.Set("mr_norn937_pylony", usefulPylons);
                MagiaRunicznaPlugin.Log?.LogInfo("Stół Norn: pylony: " + usefulPylons + " → zasięg " + MagiaNornRules.Num(MagiaNornRules.Range(usefulPylons, s)) + " m");
            }
            // Próg przygotowania zależy od liczby pylonów
            var st = State;
            float cap = MagiaNornRules.PrepCap(usefulPylons, s);
            // The threshold is recapped when it differs by more than 0.01 from the pylon-based
            // value, or when no positive value is stored yet.
            if (Mathf.Abs(st.Cap - cap) > 0.01f || zd.GetFloat("mr_norn937_prog") <= 0f)
            {
                st = MagiaNornRules.Recap(st, cap);
                WriteState(st);
            }
        }

        // ------------------------------------------------------------------
        // Hoverable/Interactable
        // ------------------------------------------------------------------
        public string GetHoverName() { return Localization.instance == null ? "Stół Norn" : Localization.instance.Localize("$piece_magiaruniczna_stolnorn"); }

        public string GetHoverText()
        {
            var st = State;
            int status = MagiaNornRules.Status(st);
            string use = Localization.instance != null ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") : "[E] ";
            string t = GetHoverName() + " — " + MagiaNornRules.StatusName(status);
            // The local unsent _pending is added to preparation while the table is not ready, so
            // the number moves before the owner confirms.
            t += "\nPrzygotowanie: " + MagiaNornRules.Num(st.Prep + (st.Ready ? 0f : _pending)) + "/" + MagiaNornRules.Num(st.Cap) + " Y · żar: " + HeatBar(st.Heat) + " " + MagiaNornRules.Num(st.Heat) + "/100";
            t += "\nEsencja w puli: " + st.Ess + "/" + MagiaNornBoot.S.EssCap + " · zasięg " + MagiaNornRules.Num(Range) + " m (pylony: " + Pylons + ")";
            t += "\n" + use + "krótko: stół z mapą";
            t += "\n" + use + "przytrzymaj: wlej przepływ (" + (st.Heat > 0f ? "wyciszanie" : st.Ready ? "stół gotowy" : "przygotowanie") + ")";
            t += "\nUpuść esencję przy stole – trafi do puli";
            if (!MagiaEnergyNorn937.FlowOn) t += "\n<color=#FFB070>Wlewanie tylko w zakresie przepływu</color>";
            return t;
        }

        internal static string HeatBar(float heat)
        {
            // Draws 20 bars, two per step of 10 heat; heat 47 rounds to 5 steps, giving 10
            // coloured and 10 grey bars. Values below 0 or above 100 are clamped.
            int n = Mathf.Clamp(Mathf.RoundToInt(heat / 10f), 0, 10);
            MagiaNornRules.HeatColor(heat, out var r, out var g, out var b);
            string hex = ColorUtility.ToHtmlStringRGB(new Color(r, g, b));
            return "<color=#" + hex + ">" + new string('|', n * 2) + "</color><color=#555555>" + new string('|', (10 - n) * 2) + "</color>";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's own interaction is handled; calls with hold set only refresh
            // _lastSeen, since the hold itself is tracked by polling in UpdateUse.
            if (user == null || user != Player.m_localPlayer || !Valid) return false;
            _lastSeen = Time.time;
            if (!hold)
            {
                _pressAt = Time.time;
                _tapPending = true;
                _longStarted = false;
                _tapTimeout = Time.time + 5f;
            }
            // Returns false in every case; all further handling happens in Update.
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            try
            {
                if (user != Player.m_localPlayer || item == null || item.m_dropPrefab == null) return false;
                if (Utils.GetPrefabName(item.m_dropPrefab) != "MagiaRuniczna_Esencja")
                    return false;
                // Offers no more than the pool's free room and the stack size; for example room 4
                // and a stack of 10 sends 4.
                int room = Mathf.Min(MagiaNornRules.EssRoom(State.Ess, MagiaNornBoot.S), item.m_stack);
                // Returns true even when the pool is full, so the use is handled here and only the
                // message is shown.
                if (room <= 0) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Pula esencji stołu jest pełna."); return true; }
                SendEssence(room);
                return true;
            }
            catch (System.Exception e) { MagiaLog.Site("Norn.UseItem", e); return false; }
        }

        public float GetHoverOffset() { return 0f; }

        // ------------------------------------------------------------------
        // E: krótko = panel, przytrzymanie = wlewanie przepływu
        // ------------------------------------------------------------------
        private bool Looking { get { return _lastSeen >= 0f && Time.time - _lastSeen < 0.5f; } }

        /// <summary>
        /// Raw button polling, keyboard or gamepad, because Interact reports the press but not the
        /// release.
        /// </summary>
        private static bool UseHeld()
        {
            return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
        }

        /// <summary>
        /// State machine for the use key. A press at t = 10 released at 10.3 counts as a tap and
        /// opens the panel; still held at 10.6 it becomes a pour. Looking away or 5 s without a
        /// decision drops the press.
        /// </summary>
        private void UpdateUse()
        {
            if (!_tapPending && !_longStarted) return;
            var player = Player.m_localPlayer;
            bool held = UseHeld();

            if (_tapPending)
            {
                if (player == null || Time.time > _tapTimeout) { _tapPending = false; }
                else if (!held)
                {
                    _tapPending = false;
                    if (MagiaRules930.IsShortTap(_pressAt, Time.time, _longStarted, 0.6f))
                    {
                        MagiaNornPanel.Open(this, player);
                    }
                }
                else if (!Looking) { _tapPending = false; }
                else if (Time.time - _pressAt >= 0.6f)
                {
                    _tapPending = false;
                    _longStarted = true;
                    _lastPour = Time.time;
                }
                else MagiaEHold.Show(Time.time - _pressAt, State.Heat > 0f ? "wyciszanie stołu" : "przygotowanie stołu", 0.6f);
            }

            if (!_longStarted) return;
            // Release, death, looking away or an invalid table ends the pour: the flow reservation
            // is released and whatever is pending is sent.
            if (player == null || player.IsDead() || !held || !Looking || !Valid)
            {
                _longStarted = false;
                MagiaEnergyNorn937.Release();
                Flush();
                return;
            }
            PourFrame(player);
        }

        /// <summary>Jedna klatka wlewania.</summary>
        private void PourFrame(Player pl)
        {
            // Marks this frame as pouring so Update's idle flush (0.4 s) does not fire while a
            // pour continues.
            _lastPour = Time.time;
            if (!MagiaEnergyNorn937.FlowOn)
            {
                if (Time.time - _noFlowMsg > 3f)
                {
                    _noFlowMsg = Time.time;
                    pl.Message(MessageHud.MessageType.Center, "Stół Norn przyjmuje tylko przepływ (zakres przepływu).");
                }
                return;
            }
            var st = State;
            // Free room minus the unsent amount, so local batching cannot pour past what the owner
            // will take.
            float room = MagiaNornRules.PourRoom(st, MagiaNornBoot.S) - _pending;
            if (room <= 0.01f)
            {
                if (Time.time - _noFlowMsg > 3f)
                {
                    _noFlowMsg = Time.time;
                    pl.Message(MessageHud.MessageType.Center, st.Ready ? "Stół jest przygotowany i chłodny – nie trzeba wlewać." : "Stół pełny.");
                }
                return;
            }
            // Pours 30 flow per second with the frame time capped at 0.1 s, so at most 3 per
            // frame; a 0.02 s frame asks for 0.6, limited to the free room.
            float put = Mathf.Min(30f * Mathf.Clamp(Time.deltaTime, 0f, 0.1f), room);
            // Grant may hand out less than asked; only what it returns is counted and later sent.
            float taken = put > 0f ? MagiaEnergyNorn937.Grant(put) : 0f;
            if (taken > 0f) { _pending += taken; _fxAcc += taken; }
            // Particles come at most every 0.2 s, sized by the flow gathered since the last burst.
            if (_fxAcc > 0f && Time.time >= _fxAt)
            {
                _fxAt = Time.time + 0.2f;
                if (!_noGfx)
                {
                    try { MagiaPourFx.Local(transform, new Vector3(0f, MagiaNorn943Rules.ThreadHeartY, 0f), _fxAcc, 7); }
                    catch (System.Exception e) { MagiaLog.Site("Norn.PourFx", e); }
                }
                _fxAcc = 0f;
            }
            if (Time.time >= _sendAt) Flush();
        }

        private void Flush()
        {
            // Nothing is sent when nothing is pending; on an invalid table the amount stays
            // pending.
            if (_pending <= 0f || !Valid) return;
            // Sent without a target peer, so the message goes to the object's owner, where
            // RPC_Pour applies it.
            _nv.InvokeRPC(RpcPour, _pending, Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "?");
            _pending = 0f;
            _sendAt = Time.time + 0.25f;
        }

        // ==================================================================
        // Wlewanie z panelu
        // ==================================================================

        /// <summary>Czy lokalny gracz wlewa (przytrzymaniem E albo z panelu).</summary>
        internal bool Pouring { get { return _longStarted || _panelWas; } }

        /// <summary>Panel: przycisk wlewania → krótkie podtrzymanie (150 ms).</summary>
        internal void PanelHold942(int kind)
        {
            if (kind == 0 || !Valid) return;
            _panelHoldUntil = Time.time + 0.15f;
            _lastSeen = Time.time;
        }

        private bool PanelHolding { get { return Time.time < _panelHoldUntil; } }

        private void UpdatePanelPour942()
        {
            var player = Player.m_localPlayer;
            // A panel pour runs only while the hold is fresh, no key hold is running, the player
            // is alive and the panel is open.
            bool hold = PanelHolding && !_longStarted && player != null && !player.IsDead() && Valid && MagiaNornPanel.IsOpen;
            if (hold)
            {
                // Stamps the pour time on the first panel frame so the idle flush does not fire at
                // once.
                if (!_panelWas) _lastPour = Time.time;
                _panelWas = true;
                PourFrame(player);
            }
            else if (_panelWas)
            {
                // On the first frame after the panel pour ends, the flow is released unless a key
                // hold took over, and the remainder is sent.
                _panelWas = false;
                _panelHoldUntil = -1f;
                if (!_longStarted) MagiaEnergyNorn937.Release();
                Flush();
            }
        }

        // ------------------------------------------------------------------
        // Rzeźba terenu na mapie blatu
        // ------------------------------------------------------------------
        private void Relief942()
        {
            // Skipped when there is no map surface or the next check is not due.
            if (_map == null || Time.time < _reliefAt) return;
            float range = Range;
            // zasięg zmienia się rzadko; przeliczanie co 30 s wystarcza
            if (_relief != null && Mathf.Abs(range - _reliefRange) < 1f)
            {
                _reliefAt = Time.time + 30f;
                return;
            }
            // A failed build (null mesh) is retried after 2 s.
            _reliefAt = Time.time + 2f;
            var mesh = MagiaNornModel.ReliefMesh942(transform.position, range, out var why);
            if (mesh == null) return;
            var mf = _map.GetComponent<MeshFilter>();
            // A new mesh is destroyed at once when there is no filter to hold it.
            if (mf == null) { Destroy(mesh); return; }
            // The old relief is destroyed only after a new mesh has been built, so the map never
            // shows an empty mesh.
            if (_relief != null) Destroy(_relief);
            _relief = mesh;
            mf.sharedMesh = mesh;
            _reliefRange = range;
            _reliefAt = Time.time + 30f;
            MagiaRunicznaPlugin.Log?.LogInfo("Stół Norn: mapa z rzeźbą (" + why + ", zasięg " + MagiaNornRules.Num(range) + " m)");
        }

        // ------------------------------------------------------------------
        // 940: osiadanie wiszącego stołu na gruncie lub budowli
        // ------------------------------------------------------------------
        private void Settle940()
        {
            // pierwszy przebieg później – pozycja mogła właśnie przyjść z ZDO
            if (_settleAt < 0f) { _settleAt = Time.time + 4f; return; }
            _settleAt = Time.time + 3f;                 // co 3 s, do 5 prób (15 s)
            // osiadanie wyłączone flagą
            if (!MagiaNornBoot.Settle940) { _settleTries = 5; return; }
            var zm = ZoneSystem.instance;
            var p = transform.position;
            // Returns before counting a try, so unloaded zones do not use up attempts.
            if (zm == null || !zm.IsZoneLoaded(p)) return;  // strefa niezaładowana → później

            // Samples the centre and eight points 1.6 m out, 45 degrees apart and turned with the
            // table, and keeps the highest ground found.
            _settleTries++;
            // grunt: najwyższy punkt z 9 (środek + 8 po kółku)
            float ground = float.MinValue;
            int n = 0;
            for (int i = -1; i < 8; i++)
            {
                var q = p;
                if (i >= 0)
                {
                    float a = i * (Mathf.PI / 4f);
                    q += transform.rotation * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.6f;
                }
                float h;
                if (zm.GetGroundHeight(q, out h))
                {
                    n++;
                    if (h > ground) ground = h;
                }
            }
            // Without any ground sample the table stays where it is; this attempt still counts.
            if (n == 0) return;     // brak gruntu → zostaje

            // budowla pod stołem
            float beam = SupportBelow(p, (p.y - ground) + 0.5f);

            float target, gap;
            // ShouldSettle gets the table height, the ground and the structure distance, and
            // returns the target height and the gap; a refusal logs gaps over 0.25 m and ends
            // settling.
            if (!MagiaNorn940Rules.ShouldSettle(p.y, ground, beam, out target, out gap))
            {
                if (gap > 0.25f) MagiaRunicznaPlugin.Log?.LogInfo("Norn940: stół " + Fmt(p) + " nad terenem " + gap.ToString("0.00") + " m – zostaje (" + (gap > 20f ? "poza zakresem" : "stoi na budowli") + ")");
                _settleTries = 5;                        // jedna szansa wystarczy
                return;
            }

            // Both the transform and the ZDO position are moved, so other peers and later loads
            // see the settled table.
            var np = new Vector3(p.x, target, p.z);
            transform.position = np;
            var zd = _nv.GetZDO();
            if (zd != null) zd.SetPosition(np);
            MagiaRunicznaPlugin.Log?.LogInfo("Norn940: stół " + Fmt(p) + " wisiał " + (p.y - target).ToString("0.00") + " m (" + (beam >= 0f && beam < gap ? "nad budowlą" : "nad terenem") + ") – osiadł na y=" + target.ToString("0.00") + " (klucz StolNornOsiadaV1)");
            _settleTries = 5;
        }

        private static string Fmt(Vector3 v) { return "(" + v.x.ToString("0.0") + "; " + v.y.ToString("0.00") + "; " + v.z.ToString("0.0") + ")"; }

        // Najbliższa solidna powierzchnia POD stołem w [0; maxDist] w dół;
        // zwraca dystans od pozycji p, a nie od sondy.
        private float SupportBelow(Vector3 p, float maxDist)
        {
            if (maxDist <= 0f) return -1f;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
            float best = -1f;
            // pięć sond: środek + 4 po 1,2 m w bok
            for (int i = -1; i < 4; i++)
            {
                var from = p + Vector3.up * 0.05f;
                if (i >= 0) { float a = i * (Mathf.PI / 2f) + Mathf.PI / 4f; from = from + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.2f; }
                var hits = Physics.RaycastAll(from, Vector3.down, maxDist + 0.05f, mask, QueryTriggerInteraction.Ignore);
                for (int h = 0; h < hits.Length; h++)
                {
                    var c = hits[h].collider; if (c == null) continue;
                    // Skips the table's own colliders and terrain, since ground height is handled
                    // by the samples in Settle940.
                    if (c.transform.IsChildOf(transform)) continue;          // swoje kolidery stołu
                    if (c.GetComponentInParent<Heightmap>() != null) continue; // teren obsługuje grunt
                    float d = hits[h].distance - 0.05f;  // od p, nie od sondy
                    if (best < 0f || d < best) best = d;
                }
            }
            // -1 when no ray hits anything in range.
            return best;
        }

        // ------------------------------------------------------------------
        // Co klatkę: wlewanie, autorytet, osiadanie, efekty
        // ------------------------------------------------------------------
        private void Update()
        {
            // Each subsystem runs in its own try, and a failure clears that subsystem's flags so
            // it cannot stay stuck in a pour.
            try { UpdateUse(); } catch (System.Exception e) { _tapPending = false; _longStarted = false; MagiaLog.Site("Norn.Use", e); }
            try { UpdatePanelPour942(); } catch (System.Exception e) { _panelHoldUntil = -1f; _panelWas = false; MagiaLog.Site("Norn942.Panel", e); }
            // Reports each frame whether the local player is pouring, by key or by panel.
            MagiaNornPose942.Report(_longStarted || _panelWas);
            MagiaNornPose942.Tick();
            if (!_noGfx)
                // 943: efekt ładowania przy wlewającym
                try { MagiaNornChargeFx943.Tick(Player.m_localPlayer, transform, MagiaNorn943Rules.ThreadHeartY, _longStarted || _panelWas); }
                catch (System.Exception e) { MagiaLog.Site("Norn943.Fx", e); }
            // Sends pending flow when the next send is due or when pouring has been idle for 0.4
            // s, so the last batch is not held back.
            if (_pending > 0f && (Time.time >= _sendAt || Time.time - _lastPour > 0.4f)) Flush();

            // Owner tasks: a pylon recount every 2 s, and settle attempts until the counter
            // reaches 5; an exception also ends settling.
            if (Valid && _nv.IsOwner() && Time.time >= _ownerAt)
            {
                _ownerAt = Time.time + 2f;
                try { OwnerRecount(); } catch (System.Exception e) { MagiaLog.Site("Norn.Owner", e); }
            }
            if (_settleTries < 5 && Valid && _nv.IsOwner() && Time.time >= _settleAt)
            {
                try { Settle940(); } catch (System.Exception e) { _settleTries = 5; MagiaLog.Site("Norn940.Settle", e); }
            }

            // Status is compared with the last frame on every peer, so each client shows its own
            // ready and overheat messages.
            var st = State;
            int status = MagiaNornRules.Status(st);
            if (_lastStatus >= 0 && status != _lastStatus) OnStatusChanged(_lastStatus, status);
            _lastStatus = status;

            // grafika PO logice – zdarzenia statusu dochodzą zawsze
            if (_noGfx) return;
            if (!FxNear949()) return;
            try { UpdateFx(st, status); }
            catch (System.Exception e) { MagiaLog.Site("Norn.FxTick", e); }
        }

        /// <summary>
        /// Reacts to status changes: reaching 2 from 0 or 1 gives the ready message, entering 4
        /// gives the overheat message, and leaving 4 gives the quieted message.
        /// </summary>
        private void OnStatusChanged(int from, int to)
        {
            var pl = Player.m_localPlayer;
            // Messages appear only within 25 m; the ready sound plays whatever the distance.
            bool near = pl != null && Vector3.Distance(pl.transform.position, transform.position) < 25f;
            if (to == 2 && (from == 1 || from == 0))
            {
                _threadPulse = 0.7f;
                if (near) pl.Message(MessageHud.MessageType.Center, "Stół Norn jest PRZYGOTOWANY.");
                MagiaNornSound.Play(MagiaNornSound.Ready, transform.position + Vector3.up * 2f);
            }
            else if (to == 4 && near) pl.Message(MessageHud.MessageType.Center, "Stół Norn PRZEGRZANY – przygotowanie przepadło. Przytrzymajcie E, by go wyciszyć.");
            else if (from == 4 && near)
            {
                pl.Message(MessageHud.MessageType.Center, "Stół Norn wyciszony – można go znowu przygotować.");
                MagiaNornSound.Play(MagiaNornSound.Quiet, transform.position + Vector3.up * 1.5f);
            }
        }

        private void BuildFx()
        {
            // Without a child named Model no effects are set up, and UpdateFx returns at once.
            _model = transform.Find("Model");
            if (_model == null) return;
            MagiaNornModel.RefreshMats(_model, false);
            for (int i = 0; i < 3; i++)
            {
                _rings[i] = _model.Find(MagiaNornModel.RingNames[i]);
                _glow[i] = MagiaNornModel.EnergyMat942(i);
                var rend = _rings[i] != null ? _rings[i].GetComponent<MeshRenderer>() : null;
                if (rend != null)
                {
                    // The rings get the runtime glow materials but stay hidden and cast no
                    // shadows.
                    if (_glow[i] != null) rend.sharedMaterials = new[] { _glow[i] };
                    rend.enabled = false; // pierścienie ukryte
                    rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                _ang[i] = UnityEngine.Random.Range(0f, 360f);
            }
            try { MagiaNornThreads943.Ensure(_model, false); }
            catch (System.Exception e) { MagiaLog.Site("Norn943.NiciFx", e); }
            _map = _model.Find("MR_StolNornMapa");
            _mark = _model.Find("MR_StolNornZnacznik");
            // serce 943: punkt ładunku w centrum
            var heart = _model.Find("MR_StolNornSerce");
            if (heart != null)
            {
                heart.localPosition = new Vector3(0f, MagiaNorn943Rules.ThreadHeartY, 0f);
                // The shared heart is attached only once, when the heart has no children, and all
                // its renderers start hidden.
                if (heart.childCount == 0) MagiaAltar.AttachConverterHeartTo(heart, 0.55f); // wspólne serce przekaźnika
                foreach (var r in heart.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            }
            // lokalne światło – pracujący stół oświetla czarodzieja
            var lg = new GameObject("MR_StolNornSwiatlo");
            // The point light is a child of the model, placed 0.15 m above the thread heart;
            // UpdateFx sets its colour and brightness.
            lg.transform.SetParent(_model, false);
            lg.transform.localPosition = new Vector3(0f, MagiaNorn943Rules.ThreadHeartY + 0.15f, 0f);
            _light = lg.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = 5f;
            _light.intensity = 0.18f;
            _light.shadows = LightShadows.None;
        }

        // 949: efekty tylko w pobliżu gracza
        // (przeliczenie co 0.5 s, nie co klatkę)
        private bool FxNear949()
        {
            // Always true while the local player pours, so the charging effects never drop out
            // mid-pour.
            if (_longStarted || _panelWas) return true;
            // The cached answer is reused for 0.5 s between distance checks.
            if (Time.time < _nearAt949) return _near949;
            _nearAt949 = Time.time + 0.5f;
            var player = Player.m_localPlayer;
            // With no local player, effects are off.
            if (player == null) { _near949 = false; return false; }
            var d = player.transform.position - transform.position;
            _near949 = MagiaRules949.NornFxNear(d.x, d.y, d.z, false);
            return _near949;
        }

        private void UpdateFx(MagiaNornRules.State st, int status)
        {
            if (_model == null) return;
            // Fill is preparation over threshold; a zero threshold gives 0 rather than a division
            // by zero.
            float fill = st.Cap > 0f ? st.Prep / st.Cap : 0f;
            float glow = MagiaNornRules.RingGlow(status, fill);
            MagiaNornRules.HeatColor(st.Heat, out float hr, out float hg, out float hb);
            var hot = new Color(hr, hg, hb);
            float k = Mathf.Clamp01(st.Heat / 100f);
            // When overheated (status 4) the light pulses between 0.2 and 1.0 at 9 radians per
            // second; otherwise it is steady at 1.
            float pulse = status == 4 ? 0.6f + 0.4f * Mathf.Sin(Time.time * 9f) : 1f;

            // pierścienie pozostają wygaszone
            for (int i = 0; i < 3; i++)
            {
                if (_rings[i] == null) continue;
                var rend = _rings[i].GetComponent<MeshRenderer>();
                // Keeps the rings hidden even if something else turned them on.
                if (rend != null && rend.enabled) rend.enabled = false;
            }
            // The thread pulse decays by 1.6 per second, so a full kick of 1 fades in about 0.63
            // s; while overheated it is re-kicked to 0.55 whenever it falls below 0.2.
            if (_threadPulse > 0f) _threadPulse = Mathf.Max(0f, _threadPulse - Time.deltaTime * 1.6f);
            if (status == 4 && _threadPulse < 0.2f) _threadPulse = 0.55f;
            // 943: nici energii
            try { MagiaNornThreads943.Tick(_model, glow, _longStarted || _panelWas, _threadPulse); }
            catch (System.Exception e) { MagiaLog.Site("Norn943.NiciTickT", e); }
            // obręcz blatu
            try { MagiaNornLook943.TickRim(_model, glow, _threadPulse); }
            catch (System.Exception e) { MagiaLog.Site("Norn943.RunyTickT", e); }
            if (_light != null)
            {
                // The light blends from a base tint toward the heat colour, up to 60% at heat 100;
                // brightness is 0.12 plus half the ring glow, times the pulse.
                _light.color = Color.Lerp(new Color(0.55f, 0.5f, 0.7f), hot, k * 0.6f);
                _light.intensity = (0.12f + 0.5f * glow) * pulse;
            }

            // mapa na blacie: zawsze wyrównana do świata
            if (_map != null)
            {
                // The rotation is reset each frame so the map stays world-aligned while the table
                // is turned.
                _map.rotation = Quaternion.identity;
                // The map material is built once, for this table's position and range, and kept
                // until OnDestroy.
                if (_mapMat == null)
                {
                    _mapMat = MagiaNornModel.NewMapMat(transform.position, Range);
                    if (_mapMat != null) MagiaNornLook943.ApplyMap(_mapMat);
                    var mr = _map.GetComponent<MeshRenderer>();
                    if (mr != null && _mapMat != null) mr.sharedMaterials = new[] { _mapMat };
                }
                // 949: nowa wersja tekstury mapy;
                // aplikacja tylko gdy mapa pasuje do tego stołu
                if (_mapMat != null && _mapVer949 != MagiaNorn943Map.Version
                    && MagiaNorn943Map.Tex != null && MagiaNorn943Map.BuiltFor(transform.position))
                {
                    // The version is stored before copying, so a failed copy is not retried until
                    // the version changes.
                    _mapVer949 = MagiaNorn943Map.Version;
                    try
                    {
                        var src = MagiaNorn943Map.Tex;
                        Texture tex = src;
                        // When copying is supported, the shared texture is copied into this
                        // table's own texture, so later writes to the shared one do not change
                        // this table's image; otherwise the shared texture is used directly.
                        if (SystemInfo.copyTextureSupport != UnityEngine.Rendering.CopyTextureSupport.None)
                        {
                            if (_ownTex949 == null || _ownTex949.width != src.width)
                            {
                                if (_ownTex949 != null) Destroy(_ownTex949);
                                _ownTex949 = new Texture2D(src.width, src.height, src.format, false);
                                _ownTex949.filterMode = FilterMode.Bilinear;
                                _ownTex949.wrapMode = TextureWrapMode.Clamp;
                                _ownTex949.name = "MR_StolNornBlat949";
                            }
                            Graphics.CopyTexture(src, _ownTex949);
                            tex = _ownTex949;
                        }
                        MagiaNorn943Map.ApplyTo(_mapMat, tex);
                        MagiaNornLook943.ApplyMap(_mapMat);
                    }
                    catch (System.Exception e) { MagiaLog.Site("Norn949.Blat", e); }
                }
                // A relief failure delays the next attempt by 30 s.
                try { Relief942(); } catch (System.Exception e) { _reliefAt = Time.time + 30f; MagiaLog.Site("Norn942.Rzezba", e); }
            }
            if (_mark != null)
            {
                // The marker shows the panel's chosen target and radius for this table only.
                bool show = MagiaNornPanel.TargetFor(this, out var t, out float r);
                if (show)
                {
                    // Scales world offsets onto the tabletop, so the range maps to 1.8 m; with
                    // range 60, a target 30 m east sits 0.9 m east of the centre.
                    float s = 1.8f / Mathf.Max(1f, Range);
                    _mark.rotation = Quaternion.identity;
                    // The marker sits 1.17 m above the table's pivot; its scale is the target
                    // radius in tabletop units, at least 0.05.
                    _mark.position = new Vector3(transform.position.x + (t.x - transform.position.x) * s, transform.position.y + 1.1f + 0.02f + 0.05f, transform.position.z + (t.z - transform.position.z) * s);
                    _mark.localScale = Vector3.one * Mathf.Max(0.05f, r * s);
                }
                if (_mark.gameObject.activeSelf != show) _mark.gameObject.SetActive(show);
            }
            // The sound loop counts as pouring for local pours and for state changes seen on the
            // shared state.
            MagiaNornSound.TableLoop(this, status, fill, _longStarted || _panelWas || PouringNear());
        }

        private bool PouringNear()
        {
            var st = State;
            // Rising preparation or falling heat since the last call means someone is pouring; the
            // flag holds for 0.8 s. It is only updated while UpdateFx runs.
            if (_lastPrep >= 0f && (st.Prep > _lastPrep + 0.01f || st.Heat < _lastHeatV - 0.01f))
                _seenPourAt = Time.time;
            _lastPrep = st.Prep;
            _lastHeatV = st.Heat;
            return Time.time - _seenPourAt < 0.8f;
        }

        // ==================================================================
        // Esencja „upuszczona obok stołu" – skan (promień 3 m)
        // ==================================================================
        internal static void TickDrops()
        {
            if (Time.time < s_scanAt || All.Count == 0) return;
            s_scanAt = Time.time + 0.3f;
            var player = Player.m_localPlayer;
            if (player == null) return;
            if (s_itemMask == -1) s_itemMask = LayerMask.GetMask("item");
            foreach (var tab in All)
            {
                if (tab == null || !tab.Valid) continue;
                // Only tables within 40 m of the local player are scanned.
                if (Vector3.Distance(player.transform.position, tab.transform.position) > 40f) continue;
                int room = MagiaNornRules.EssRoom(tab.State.Ess, MagiaNornBoot.S);
                // Essence still waiting for a reply is subtracted from the room, so drops cannot
                // overfill the pool.
                foreach (var p in s_essPending) room -= p.Value;
                if (room <= 0) continue;
                // Looks in a 3 m sphere centred 1 m above the table, trigger colliders included,
                // since item pickups may be triggers.
                int n = Physics.OverlapSphereNonAlloc(tab.transform.position + Vector3.up * 1f, 3f, s_hits, s_itemMask, QueryTriggerInteraction.Collide);
                for (int i = 0; i < n && room > 0; i++)
                {
                    var item = s_hits[i] != null ? s_hits[i].GetComponentInParent<ItemDrop>() : null;
                    if (item == null || item.m_itemData == null) continue;
                    if (Utils.GetPrefabName(item.gameObject) != "MagiaRuniczna_Esencja") continue;
                    var znv = item.GetComponent<ZNetView>();
                    // Only drops whose network object this client owns are taken, so two clients
                    // cannot both collect the same stack.
                    if (znv == null || !znv.IsValid() || !znv.IsOwner()) continue;
                    int stack = Mathf.Max(1, item.m_itemData.m_stack);
                    int take = Mathf.Min(stack, room);
                    // A stack that fits entirely is destroyed; otherwise it is reduced by the
                    // amount taken. For example, room 4 and a stack of 10 leave 6 on the ground.
                    if (take >= stack)
                    {
                        znv.ClaimOwnership();
                        ZNetScene.instance.Destroy(item.gameObject);
                    }
                    else item.SetStack(stack - take);
                    room -= take;
                    // Sent exactly as if taken from the inventory; a refusal by the owner gives
                    // the items to the local player's inventory, not back to the ground.
                    tab.SendEssenceTaken(take);
                    MagiaRunicznaPlugin.Log?.LogInfo("Stół Norn: esencja upuszczona przy stole ×" + take);
                }
            }
        }
    }
}
