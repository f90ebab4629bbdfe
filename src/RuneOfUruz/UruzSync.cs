/*
 * Synchronises the shared-mana link between a mage and their allies through RPCs on each Player's
 * ZNetView. Every Player gets this component, either from the Player.Awake postfix or from Ensure.
 * Senders target the owner of the recipient player's ZDO. Each handler acts only when its
 * component sits on the local player and MagiaPeerIdentity.ControlsCharacter accepts the sender
 * for the claimed player id. The flow runs from ProposeLink → RPC_Offer, through a 0.55 s hold in
 * TickOfferAccept → RPC_Link, to sponsor pulses via BroadcastSponsorState → RPC_Sponsor and
 * removal via SendUnlink → RPC_Unlink. Sponsor, offer and excess fields are static, so they hold
 * state for the local player of this process only.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfUruz
{
    /// <summary>Synchronizacja współdzielonej many:
    ///  - puls sponsora (SponsorPid/Support/Coverage) → SE klienta,
    ///  - link/unlink, propozycja z czasem ważności + potwierdzenie,
    ///  - nadmiar energii (L3) co 15 klatek po stronie właściciela
    ///    do sponsora (RPC, client→client).
    /// Komponent na Player z ZNetView (dodawany w Ensure / Player.Awake).</summary>
    internal class UruzSync : MonoBehaviour
    {
        /// <summary>
        /// Each constant is used both by TryRegister and by the sender, so both ends must use the
        /// same string; renaming one silently drops that message between clients.
        /// </summary>
        private const string RpcLink = "RPC_UruzLink";
        private const string RpcUnlink = "RPC_UruzUnlink";
        private const string RpcSponsor = "RPC_UruzSponsor";
        private const string RpcExcess = "RPC_UruzExcess";
        private const string RpcOffer = "RPC_UruzOffer";
        private const string RpcLinked = "RPC_UruzLinked";

        private ZNetView _nview;
        /// <summary>
        /// Becomes true only after all six handlers register without throwing; until then Update
        /// keeps calling TryRegister.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Set only by the component on the local player, and cleared in OnDestroy only if it still
        /// points to this instance.
        /// </summary>
        private static UruzSync s_local;

        /// <summary>
        /// Holds the last sponsor pulse. It is written by RPC_Sponsor, or directly by
        /// BroadcastSponsorState when the ally is local. s_sponsorUntil is the pulse time plus a
        /// 1.5 s TTL.
        /// </summary>
        private static long s_mySponsor;
        private static bool s_sponsorSupport;
        private static float s_sponsorUntil;
        /// <summary>
        /// Mage side: pulses are sent at most once per 0.75 s unless the support flag changes.
        /// </summary>
        private const float SponsorPulseSeconds = 0.75f;
        private static float s_nextSponsorSend;
        private static bool s_lastSentSupport;

        // Pending "Wspólny ciężar" offer (target side).
        private static long s_offerFromPid;
        /// <summary>
        /// Set to arrival time plus 8 s; TickOfferAccept drops the offer once Time.time passes it.
        /// </summary>
        private static float s_offerUntil;

        /// <summary>
        /// Excess send bookkeeping: the last sponsor sent to, the last value sent, the earliest
        /// next send (+0.25 s) and the keepalive deadline (+5 s).
        /// </summary>
        private static long s_excessSentTo;
        /// <summary>
        /// -1 marks that no value has been sent yet.
        /// </summary>
        private static float s_excessSentValue = -1f;
        private static float s_excessNextAllowed;
        private static float s_excessKeepAliveAt;

        public static UruzSync Local => s_local;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // Only the local player's instance becomes Local; remote players' instances are
            // reached through Ensure.
            if (Player.m_localPlayer != null && GetComponent<Player>() == Player.m_localPlayer)
            {
                s_local = this;
            }
            // If the ZNetView is not there yet, registration is retried from Update.
            TryRegister();
        }

        private void OnDestroy()
        {
            if (s_local == this) s_local = null;
        }

        private void Update()
        {
            // Runs for every player's component, before the local-only return, so remote players'
            // handlers also get registered.
            if (!_ready) TryRegister();
            var p = GetComponent<Player>();
            if (p == null || p != Player.m_localPlayer) return;

            // Nadmiar (L3) do sponsora — co 15 klatek.
            try
            {
                // At 60 fps, 60 / 15 = 4 publish calls per second; PublishExcess applies its own
                // limit on top.
                if (Time.frameCount % 15 == 0) UruzEffects.PublishLocalExcessForPeers(p);
                // Called every frame so the E-hold time can build up from Time.deltaTime.
                TickOfferAccept(p);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("RuneOfUruz/UruzSync.Update#1", ex);
            }
        }

        private void TryRegister()
        {
            if (_ready) return;
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_nview == null) return;
            try
            {
                _nview.Register<ZPackage>(RpcLink, RPC_Link);
                _nview.Register<ZPackage>(RpcUnlink, RPC_Unlink);
                _nview.Register<ZPackage>(RpcSponsor, RPC_Sponsor);
                _nview.Register<ZPackage>(RpcExcess, RPC_Excess);
                _nview.Register<ZPackage>(RpcOffer, RPC_Offer);
                _nview.Register<ZPackage>(RpcLinked, RPC_Linked);
                _ready = true;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("UruzSync.TryRegister#1", ex);
            }
        }

        /// <summary>
        /// Returns the player's existing component or adds one, then tries registration. Every
        /// sender uses it to get the target's ZNetView, whether or not Awake already added the
        /// component.
        /// </summary>
        public static UruzSync Ensure(Player p)
        {
            if (p == null) return null;
            var inst = p.GetComponent<UruzSync>();
            if (inst == null) inst = p.gameObject.AddComponent<UruzSync>();
            inst.TryRegister();
            return inst;
        }

        public static void TryApply(HarmonyLib.Harmony harmony)
        {
            try
            {
                var m = AccessTools.Method(typeof(Player), "Awake");
                if (m != null)
                {
                    harmony.Patch(m, postfix: new HarmonyMethod(typeof(UruzSync),
                        nameof(PlayerAwake)));
                }
                MagiaLog.Once(RuneOfUruzPlugin.Log, "uruz.sync.patch",
                    "UruzSync Player.Awake OK", LogLevel.Info);
            }
            catch (Exception ex)
            {
                RuneOfUruzPlugin.Log?.LogWarning("UruzSync patch: " + ex.Message);
            }
        }

        /// <summary>
        /// Postfix on Player.Awake, so each spawned player, local or remote, gets the component.
        /// </summary>
        private static void PlayerAwake(Player __instance)
        {
            try
            {
                if (__instance != null) Ensure(__instance);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("UruzSync.PlayerAwake#1", ex);
            }
        }

        /// <summary>Nadmiar do sponsora: zapis lokalny i wysyłka RPC do sponsora,
        /// z ograniczeniem częstotliwości i okresowym keepalive.</summary>
        /// <param name="p">Mage player whose excess mana is distributed to its sponsor.</param>
        /// <param name="excess">Excess mana; positive = surplus to be transferred to sponsor.</param>
        public static void PublishExcess(Player p, float excess)
        {
            if (p == null) return;
            long mid = p.GetPlayerID();
            // The unclamped value is stored before any send check, so ReadPublishedExcess on this
            // machine sees the local value even when no RPC goes out.
            s_excessByPid[mid] = excess;
            long sponsorPid = 0L;
            try
            {
                var se = UruzEffects.Get(p);
                if (se != null) sponsorPid = se.m_sponsorPid;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("UruzSync.PublishExcess#1", ex);
            }

            // Keepalive: unchanged value is re-sent periodically.
            float now = Time.time;
            // Suppose sponsor 7 was last sent 2.0 and 2.1 is now being published at now = 3.0,
            // with nextAllowed 2.5 and keepAlive 6.0. The difference is 0.1, which is below 0.25,
            // so nothing is sent until now ≥ 6.0.
            if (!ShouldSendExcess(sponsorPid, s_excessSentTo, excess, s_excessSentValue,
                    now, s_excessNextAllowed, s_excessKeepAliveAt))
            {
                // With no sponsor, the sent state is reset, so whichever sponsor is next gets a
                // fresh send.
                if (sponsorPid == 0L) { s_excessSentTo = 0L; s_excessSentValue = -1f; }
                return;
            }

            var sponsor = UruzEffects.FindPlayerByPid(sponsorPid);
            // An unloaded sponsor or a self-sponsor sends nothing and leaves the sent state
            // untouched, so the next call tries again.
            if (sponsor == null || sponsor == p) return;

            var rpcSync = Ensure(sponsor);
            if (rpcSync == null || rpcSync._nview == null || !rpcSync._nview.IsValid()) return;
            try
            {
                var pkg = new ZPackage();
                pkg.Write(mid);
                pkg.Write(excess);
                // The payload is (mid, excess), in the order RPC_Excess reads it, and it goes to
                // the client that owns the sponsor's ZDO.
                rpcSync._nview.InvokeRPC(rpcSync._nview.GetZDO().GetOwner(), RpcExcess, pkg);
                // Bookkeeping is updated only after InvokeRPC returns without throwing.
                s_excessSentTo = sponsorPid;
                s_excessSentValue = excess;
                s_excessNextAllowed = now + 0.25f;
                s_excessKeepAliveAt = now + 5f;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("UruzSync.PublishExcess#2", ex);
            }
        }

        /// <summary>
        /// A change of sponsor sends at once, even inside the 0.25 s window. Otherwise a send is
        /// due only after nextAllowed, and then only if the value moved by at least 0.25 or the
        /// keepalive is due. Example: 1.0 → 1.3 sends; 1.0 → 1.2 waits for keepalive.
        /// </summary>
        internal static bool ShouldSendExcess(long sponsorPid, long lastSentTo, float excess,
            float lastSent, float now, float nextAllowed, float keepAliveAt)
        {
            if (sponsorPid == 0L) return false;
            // Always emit on sponsor target change.
            if (sponsorPid != lastSentTo) return true;
            // Same sponsor: rate-limit to ≤4 Hz unless value changed enough to matter.
            if (now < nextAllowed) return false;
            if (Mathf.Abs(excess - lastSent) >= 0.25f) return true;
            // No change: emit periodic keepalive.
            return now >= keepAliveAt;
        }

        // Excess per player: local writes and values received over RPC.
        private static readonly Dictionary<long, float> s_excessByPid = new Dictionary<long, float>();

        private void RPC_Excess(long sender, ZPackage pkg)
        {
            try
            {
                long src = pkg.ReadLong();
                float ex = pkg.ReadSingle();
                if (!MagiaPeerIdentity.ControlsCharacter(sender, src)) return;
                // NaN and infinite values are dropped; negative values are stored as 0, unlike
                // local writes in PublishExcess.
                if (float.IsNaN(ex) || float.IsInfinity(ex)) return;
                s_excessByPid[src] = Mathf.Max(0f, ex);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("UruzSync.RPC_Excess#1", ex);
            }
        }

        /// <summary>
        /// -1 means no value has been recorded for that player, which is different from a published
        /// 0.
        /// </summary>
        public static float ReadPublishedExcess(Player p)
        {
            if (p == null) return -1f;
            long mid = p.GetPlayerID();
            return s_excessByPid.TryGetValue(mid, out float v) ? v : -1f;
        }

        /// <summary>
        /// Links locally, with no RPC, when there is no ZNet, no peers, one or fewer players, or a
        /// local ally. An exception during the check also falls back to a local link. Otherwise an
        /// offer goes to the ally's owner.
        /// </summary>
        public static void ProposeLink(Player mage, Player ally)
        {
            if (mage == null || ally == null) return;

            // Pojedynczy gracz (solo/offline) lub lokalny sojusznik → link natychmiast.
            bool singlePlayer = false;
            try
            {
                int peers = 0;
                try { if (ZNet.instance != null) peers = ZNet.instance.GetPeers().Count; }
                catch (Exception ex)
                {
                    MagiaLog.Site("UruzSync.ProposeLink#1", ex);
                }

                int nPlayers = 0;
                try { nPlayers = Player.GetAllPlayers() != null ? Player.GetAllPlayers().Count : 0; }
                catch (Exception ex)
                {
                    MagiaLog.Site("UruzSync.ProposeLink#2", ex);
                }

                if (ZNet.instance == null || peers <= 0 || nPlayers <= 1)
                    singlePlayer = true;
                else if (ally == Player.m_localPlayer) singlePlayer = true;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("UruzSync.L179", ex);
                singlePlayer = true;
            }

            if (singlePlayer || ally == Player.m_localPlayer)
            {
                if (UruzEffects.TryAddLink(mage, ally))
                {
                    Msg(mage, "Wspólny ciężar: połączono z " + ally.GetPlayerName());
                    // A local ally gets no RPC, so its sponsor is set here directly; a mage
                    // linking to themself is skipped.
                    if (ally == Player.m_localPlayer && ally != mage)
                        UruzEffects.SetSponsored(ally, mage.GetPlayerID(), true);
                }
                return;
            }

            var sync = Ensure(ally);
            if (sync?._nview == null || !sync._nview.IsValid()) return;
            try
            {
                var pkg = new ZPackage();
                pkg.Write(mage.GetPlayerID());
                pkg.Write(mage.GetPlayerName() ?? "?");
                // The payload is (mage pid, name), read in this order by RPC_Offer on the ally's
                // client.
                sync._nview.InvokeRPC(sync._nview.GetZDO().GetOwner(), RpcOffer, pkg);
                Msg(mage, "Wspólny ciężar: propozycja do " + ally.GetPlayerName());
            }
            catch (Exception ex)
            {
                RuneOfUruzPlugin.Log?.LogWarning("Uruz offer: " + ex.Message);
            }
        }

        /// <summary>
        /// A new offer replaces any pending one and restarts the hold timer, giving an 8 s window
        /// from arrival.
        /// </summary>
        private void RPC_Offer(long sender, ZPackage pkg)
        {
            try
            {
                long mid = pkg.ReadLong();
                string name = pkg.ReadString();
                var p = GetComponent<Player>();
                if (p == null || p != Player.m_localPlayer) return;
                if (!MagiaPeerIdentity.ControlsCharacter(sender, mid)) return;
                s_offerFromPid = mid;
                s_offerUntil = Time.time + 8f;
                s_acceptHold = 0f;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    "Uruz: " + name + " oferuje Wspólny ciężar — przytrzymaj E",
                    0, null, false);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("UruzSync.RPC_Offer#1", ex);
            }
        }

        // ------------------------------------------------------------
        // "Wspólny ciężar" — propozycja od maga. Sojusznik widzi komunikat i
        // podpowiedź „przytrzymaj E, by przyjąć" — przytrzymanie E przyjmuje.
        // ------------------------------------------------------------
        private static float s_acceptHold;
        private static void TickOfferAccept(Player p)
        {
            // An expired or absent offer clears the hold and the "Uruz.offer" hint every frame.
            if (s_offerFromPid == 0L || Time.time > s_offerUntil)
            {
                s_offerFromPid = 0L;
                s_acceptHold = 0f;
                try { MagiaHintHud.Clear("Uruz.offer"); }
                catch (Exception ex)
                {
                    MagiaLog.Site("RuneOfUruz/UruzSync.TickOfferAccept#1", ex);
                }
                return;
            }

            try { MagiaHintHud.Set("Uruz.offer", "<color=#E8C86A>Uruz: przytrzymaj E — przyjmij Wspólny ciężar</color>", 20f); MagiaHintHud.Tick(); }
            catch (Exception ex)
            {
                MagiaLog.Site("RuneOfUruz/UruzSync.TickOfferAccept#2", ex);
            }

            bool held = false;
            // If ZInput throws, the raw E key is read instead.
            try { held = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse") || Input.GetKey(KeyCode.E); }
            catch (Exception ex)
            {
                MagiaLog.Site("UruzSync.L244", ex);
                held = Input.GetKey(KeyCode.E);
            }
            // Hold time resets whenever the key is released. At 60 fps (≈0.0167 s per frame),
            // about 33 held frames reach 0.55 s.
            if (held) s_acceptHold += Time.deltaTime; else s_acceptHold = 0f;
            if (s_acceptHold < 0.55f) return;

            // The offer is cleared before the mage lookup, so a single hold accepts at most once,
            // even when the mage is out of range.
            long mageSlot = s_offerFromPid;
            s_offerFromPid = 0L;
            s_acceptHold = 0f;
            var mage = UruzEffects.FindPlayerByPid(mageSlot);
            if (mage == null) { Msg(p, "Uruz: mag poza zasięgiem"); return; }

            // Przyjmij lokalnie natychmiast.
            UruzEffects.SetSponsored(p, mageSlot, true);
            var magSync = Ensure(mage);
            try
            {
                var pkg = new ZPackage();
                // The payload is (ally pid, true), read in this order by RPC_Link on the mage's
                // client.
                pkg.Write(p.GetPlayerID());  // ally
                pkg.Write(true);
                if (magSync?._nview != null && magSync._nview.IsValid())
                    magSync._nview.InvokeRPC(magSync._nview.GetZDO().GetOwner(), RpcLink, pkg);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("RuneOfUruz/UruzSync.TickOfferAccept#3", ex);
            }
            // When the mage is this same local player, no RPC reaches them, so the link is added
            // here.
            if (mage == Player.m_localPlayer) UruzEffects.TryAddLink(mage, p); // mag self-acknowledge
            Msg(p, "Uruz: przyjęto Wspólny ciężar");
        }

        /// <summary>
        /// Runs on the mage's client and adds the link only if the accepting ally is currently
        /// found by pid.
        /// </summary>
        private void RPC_Link(long sender, ZPackage pkg)
        {
            try
            {
                long allyPid = pkg.ReadLong();
                bool accept = pkg.ReadBool();
                if (!accept) return;
                var sink = GetComponent<Player>(); // target = mag
                if (sink == null || sink != Player.m_localPlayer) return;
                if (!MagiaPeerIdentity.ControlsCharacter(sender, allyPid)) return;
                var ally = UruzEffects.FindPlayerByPid(allyPid);
                if (ally != null) UruzEffects.TryAddLink(sink, ally);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("UruzSync.RPC_Link#1", ex);
            }
        }

        /// <summary>Potwierdzenie linku do sojusznika: (magePid, accept) → sojusznik ustawia sponsora.</summary>
        public static void SendLinkOfferAccept(Player mage, Player ally, bool linked)
        {
            // Only a true linked flag sends anything; a local ally is updated directly instead of
            // through RPC.
            if (!linked || ally == null) return;
            if (ally == Player.m_localPlayer)
            {
                UruzEffects.SetSponsored(ally, mage.GetPlayerID(), true);
                return;
            }
            var allySync = Ensure(ally);
            try
            {
                var pkg = new ZPackage();
                pkg.Write(mage.GetPlayerID());
                pkg.Write(true);
                if (allySync?._nview != null && allySync._nview.IsValid())
                    allySync._nview.InvokeRPC(allySync._nview.GetZDO().GetOwner(), RpcLinked, pkg);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("UruzSync.SendLinkOfferAccept#1", ex);
            }
        }

        /// <summary>
        /// Runs on the ally's client and sets the claimed mage as sponsor after the sender check.
        /// </summary>
        private void RPC_Linked(long sender, ZPackage pkg)
        {
            try
            {
                long magePid = pkg.ReadLong();
                bool accept = pkg.ReadBool();
                if (!accept) return;
                var ally = GetComponent<Player>(); // target = sojusznik
                if (ally == null || ally != Player.m_localPlayer) return;
                if (!MagiaPeerIdentity.ControlsCharacter(sender, magePid)) return;
                UruzEffects.SetSponsored(ally, magePid, true);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("UruzSync.RPC_Linked#1", ex);
            }
        }

        /// <summary>
        /// If the ally cannot be found, nothing is sent. A null mage sends pid 0, which
        /// UnlinkAllowed always rejects.
        /// </summary>
        public static void SendUnlink(Player mage, long allyPid)
        {
            var ally = UruzEffects.FindPlayerByPid(allyPid);
            if (ally == null) { return; }
            if (ally == Player.m_localPlayer)
            {
                UruzEffects.SetSponsored(ally, 0L, false);
                return;
            }
            var sync = Ensure(ally);
            try
            {
                var pkg = new ZPackage();
                pkg.Write(mage != null ? mage.GetPlayerID() : 0L);
                if (sync?._nview != null && sync._nview.IsValid())
                    sync._nview.InvokeRPC(sync._nview.GetZDO().GetOwner(), RpcUnlink, pkg);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("UruzSync.SendUnlink#1", ex);
            }
        }

        private void RPC_Unlink(long sender, ZPackage pkg)
        {
            try
            {
                long magePid = pkg.ReadLong();
                var p = GetComponent<Player>();
                if (p == null || p != Player.m_localPlayer) return;
                if (!MagiaPeerIdentity.ControlsCharacter(sender, magePid)) return;
                // Nie deaktywuj cudzego sponsora: unlink tylko od SPONSORA
                // (SE.m_sponsorPid); legacy 0 → sponsor z pulsu maga.
                var se = UruzEffects.Get(p);
                var allowed = UnlinkAllowed(magePid,
                    se != null ? se.m_sponsorPid : 0L, s_mySponsor);
                if (!allowed) return;
                // Clears the sponsor only after UnlinkAllowed confirms that the sender is the
                // current sponsor.
                UruzEffects.SetSponsored(p, 0L, false);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("UruzSync.RPC_Unlink#1", ex);
            }
        }

        /// <summary>Kto może zdjąć link. SE.SponsorPid niezerowy = źródło prawdy.
        /// Legacy SE=0 → sponsor z pulsu maga (s_mySponsor).</summary>
        internal static bool UnlinkAllowed(long magePid, long seSponsorPid, long pulseSponsorPid)
        {
            // Examples: magePid 5 with SE sponsor 7 → false; SE sponsor 0 and pulse sponsor 5 →
            // true; magePid 0 → always false.
            if (magePid == 0L) return false;
            if (seSponsorPid != 0L) return magePid == seSponsorPid;
            return magePid == pulseSponsorPid;
        }

        public static void BroadcastSponsorState(Player mage, IReadOnlyList<long> linked, bool support, float coverage)
        {
            if (mage == null || linked == null || linked.Count == 0) return;
            // The throttle state is shared by all allies. Within 0.75 s of the last pulse, nothing
            // goes out unless support flips, and a flip sends at once.
            if (Time.time < s_nextSponsorSend && support == s_lastSentSupport) return;
            s_nextSponsorSend = Time.time + SponsorPulseSeconds;
            s_lastSentSupport = support;

            for (int i = 0; i < linked.Count; i++)
            {
                var ally = UruzEffects.FindPlayerByPid(linked[i]);
                if (ally == null) continue;
                // A local ally gets the pulse fields written directly; coverage is not stored on
                // this path.
                if (ally == Player.m_localPlayer)
                {
                    s_mySponsor = mage.GetPlayerID();
                    s_sponsorSupport = support;
                    s_sponsorUntil = Time.time + 1.5f;
                    continue;
                }
                var sync = Ensure(ally);
                try
                {
                    var pkg = new ZPackage();
                    pkg.Write(mage.GetPlayerID());
                    pkg.Write(support);
                    // The payload is (mage pid, support, coverage), in the order RPC_Sponsor reads
                    // it.
                    pkg.Write(coverage);
                    if (sync?._nview != null && sync._nview.IsValid())
                        sync._nview.InvokeRPC(sync._nview.GetZDO().GetOwner(), RpcSponsor, pkg);
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("UruzSync.BroadcastSponsorState#1", ex);
                }
            }
        }

        private void RPC_Sponsor(long sender, ZPackage pkg)
        {
            try
            {
                long magePid = pkg.ReadLong();
                bool support = pkg.ReadBool();
                float cov = pkg.ReadSingle();
                var p = GetComponent<Player>();
                if (p == null || p != Player.m_localPlayer) return;
                if (!MagiaPeerIdentity.ControlsCharacter(sender, magePid)) return;
                // The most recent accepted pulse wins, so pulses from two mages overwrite each
                // other.
                s_mySponsor = magePid;
                s_sponsorSupport = support;
                s_sponsorUntil = Time.time + 1.5f; // TTL
                // Podczas pulsu odśwież SE sponsorowanego.
                UruzEffects.RefreshSponsored(p, magePid);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("UruzSync.RPC_Sponsor#1", ex);
            }
        }

        /// <summary>True, gdy brak świeżego pulsu od sponsora przez daną liczbę sekund.</summary>
        public static bool SponsorSignalLostFor(float seconds)
        {
            // Example: a pulse at t = 10 sets until = 11.5, so SponsorSignalLostFor(2) turns true
            // once Time.time exceeds 13.5.
            return Time.time > s_sponsorUntil + seconds;
        }

        public static bool IsSponsoredSupportActive(Player p, long sponsorPid)
        {
            if (p == null) return false;
            if (Time.time > s_sponsorUntil) return false;
            // A sponsorPid of 0 matches whichever sponsor last pulsed; any other value must equal
            // s_mySponsor.
            if (s_mySponsor != sponsorPid && sponsorPid != 0L) return false;
            return s_sponsorSupport;
        }

        private static void Msg(Player p, string t)
        {
            try { p?.Message(MessageHud.MessageType.TopLeft, t, 0, null, false); }
            catch (Exception ex)
            {
                MagiaLog.Site("UruzSync.Msg#1", ex);
            }
        }
    }
}
