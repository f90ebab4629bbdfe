/*
 * Attaches a site behaviour to pentagram glyphs standing on lore rune stones and drives the Odin
 * network from the client side: linking, Hugin, the vortex, the map pin and item offerings.
 * OnPlaced checks the network gate and either pays 150 at once or starts a flow link that
 * TickFlowLink fills frame by frame; Link then writes state 2 and a 20-minute expiry into the
 * pentagram's ZDO. TickAll, throttled to once a second, adds this component to every pentagram
 * whose ZDO carries mr_od_l and refreshes the single quest pin. Each site's Update reads its ZDO,
 * builds Hugin once and, on the owning client, scans the vortex for quest items. Those items are
 * reserved in a ledger, sent to the server, and consumed in OfferBack when the reply arrives.
 */
using HarmonyLib;
using BepInEx.Configuration;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace MagiaRuniczna
{
    // Sieć Odyna przy kamieniu (TZ 5.44). Na opisany kamień – nie na Vegvisir –
    // trafia pentagram; połączony z siecią (150 Y) stawia Hugina na szczycie
    // kamienia, a przed pentagramem fioletowy wir. Hugin powierza zadanie, mapa
    // dostaje pin. Zadania (dotyk punktu w biomie i dostawa przedmiotów) zalicza
    // serwer; wir przyjmuje podrzucone przedmioty.

    internal sealed class MagiaOdynSite : MonoBehaviour
    {
        /// <summary>
        /// Registry of live sites. Awake adds to it and OnDestroy removes from it, and Find,
        /// CoversStone and NearLine search it linearly.
        /// </summary>
        static readonly List<MagiaOdynSite> s_all = new List<MagiaOdynSite>();
        /// <summary>
        /// LookRaven replaces this with the game raven model's rotation relative to its root.
        /// FaceActivator reapplies it to the model every frame.
        /// </summary>
        static Quaternion s_visualRot = Quaternion.Euler(0f, 180f, 0f);
        /// <summary>
        /// Quest sequence the current pin was made for; -1 together with a null s_pin means no pin.
        /// UpdatePin compares it with the kind and the X/Z position to decide whether the pin must
        /// be rebuilt.
        /// </summary>
        static int s_pinSeq = -1;
        /// <summary>
        /// Time.time before which TickAll returns at once, so its scan, ledger expiry and pin
        /// update run at most once per second.
        /// </summary>
        static float s_findAt;
        static Minimap.PinData s_pin;
        /// <summary>
        /// Kind of the shown pin as returned by PinKind. 0 means none, 1 means the quest's own
        /// point (Px, Pz), and other values place the pin at the quest stone.
        /// </summary>
        static int s_pinKind;
        static float s_pinX;
        static float s_pinZ;
        /// <summary>
        /// Last resolved quest-stone position and, in s_stoneSeq, the sequence it belongs to.
        /// StonePos reuses this pair while the stone's site is not loaded.
        /// </summary>
        static Vector3 s_stonePos;

        internal static readonly Color VortexColor = new Color(0.62f, 0.42f, 1f, 1f);
        /// <summary>
        /// int.MinValue makes the first Offers call recompute. Choose resets it back to
        /// int.MinValue after a quest is started.
        /// </summary>
        int _offerSeed = int.MinValue;
        /// <summary>
        /// Two-slot buffer filled by MagiaOdynRules.Offers. _offerCount tells how many slots are
        /// valid.
        /// </summary>
        readonly OdynOffer[] _offers = new OdynOffer[2];
        // Ostatnie znane id.
        ZDOID _lastId = ZDOID.None;
        /// <summary>
        /// Have count seen at the previous scan. When the server reports a different Have, the
        /// local _pending count is discarded.
        /// </summary>
        int _lastHave = -1;

        ZNetView _nv;
        GameObject _hugin;
        GameObject _vortex;
        Animator _anim;
        bool _built;
        /// <summary>
        /// mr_od_l copied from the ZDO each Update. OnPlaced writes 1 and Link writes 2, and only 2
        /// counts as Linked.
        /// </summary>
        int _site;
        /// <summary>
        /// Next Time.time at which ScanOfferings may run, which gives a 0.5-second period.
        /// </summary>
        float _scanAt;
        RuneStone _stone;
        GameObject _beam;
        LineRenderer _chargeRing;

        /// <summary>
        /// Ground point 0.6 m above a downward raycast in front of the pentagram, set in Build. It
        /// is the pin position, the offering-scan centre, the member-distance origin and the
        /// PickTouch origin, and it differs from where MakeVortex places the visual.
        /// </summary>
        internal Vector3 Vortex;
        /// <summary>
        /// Stone top computed by StoneTop. TickBeam uses it as the beam origin, falling back to the
        /// pentagram when it is still zero.
        /// </summary>
        internal Vector3 HuginPos;
        /// <summary>
        /// The single site this client is charging through flow. ZDOID.None means no flow link is
        /// running, and BeginFlowLink ends any previous link before taking a new id.
        /// </summary>
        static ZDOID s_linkId = ZDOID.None;
        static int s_stoneSeq = -1;
        // Zapis pinu w Player.m_customData[PinSaveKey] = "seq;x;z": po restarcie
        // StonePos odtwarza pin, gdy ZDO kamienia nie jest wczytane.
        internal const string PinSaveKey = "magia_odyn_pin554";
        /// <summary>
        /// Shared non-allocating overlap buffer. Its 64 slots cap how many item colliders one scan
        /// can see.
        /// </summary>
        static readonly Collider[] s_hits = new Collider[64];
        /// <summary>
        /// One ItemDrop can own several colliders, so this set stops the same drop from being
        /// counted twice within one scan.
        /// </summary>
        static readonly HashSet<ItemDrop> s_seen = new HashSet<ItemDrop>();
        /// <summary>
        /// Negative means the "item" layer mask has not been looked up yet; ScanOfferings resolves
        /// it lazily once.
        /// </summary>
        static int s_itemMask = -1;
        // Rezerwacje ofiar trzyma ten, kto je wysłał; bez odpowiedzi serwera
        // wygasają po RefundAfter.
        static readonly OdynOfferLedger s_ledger = new OdynOfferLedger();
        /// <summary>
        /// Seconds after which RefundStale lets unanswered ledger reservations expire, leaving the
        /// items in the vortex.
        /// </summary>
        internal const float RefundAfter = 60f;
        internal const float RefundOut = 2.2f;
        /// <summary>
        /// Radius in metres from Vortex within which a living quest member must stand for offerings
        /// to be scanned. It is compared squared (36).
        /// </summary>
        internal const float MemberNear = 6f;
        /// <summary>
        /// ZDO keys written on offered item drops: the quest sequence, the cumulative reserved
        /// count and the reservation time in MagiaOdyn.Now units. MarkedOn reads these three keys
        /// back.
        /// </summary>
        internal const string ZRes = "MR_odynRes";
        internal const string ZResN = "MR_odynResN";
        internal const string ZResAt = "MR_odynResAt";
        internal static BepInEx.Configuration.ConfigEntry<float> HuginFixCfg;
        internal static float HuginFix
        {
            // Extra yaw in degrees added to Hugin's facing. It is 0 while the config entry is not
            // bound.
            get { return HuginFixCfg != null ? HuginFixCfg.Value : 0f; }
        }
        /// <summary>
        /// Items sent to the server and not yet reflected in s.Have. It is subtracted from the
        /// wanted count so the next scan, 0.5 s later, does not offer them again; it is cleared 3 s
        /// after sending or when Have changes.
        /// </summary>
        int _pending;
        float _pendingUntil;

        internal ZDOID Id
        {
            // The pentagram's ZDO id, or None while the view is invalid. It is matched against the
            // quest's ZUser/ZId to find the active site.
            get { return _nv != null && _nv.IsValid() ? _nv.GetZDO().m_uid : ZDOID.None; }
        }

        internal bool Linked { get { return _site == 2; } }
        internal long UntilMs
        {
            // The later of the link expiry and the claim hold, in ms; 0 when there is no view. For
            // example mr_gl_u = 1,000,000 and ClaimHold = 1,500,000 give 1,500,000.
            get
            {
                if (_nv == null || !_nv.IsValid()) return 0;
                ZDO z = _nv.GetZDO();
                return System.Math.Max(z.GetLong("mr_gl_u", 0L), MagiaOdyn.ClaimHold(z));
            }
        }

        // Najbliższy kamień z tekstem w promieniu 2,5 m od punktu.
        internal static RuneStone FindStone(Vector3 at)
        {
            // Queries all layers and includes triggers, then ranks the lore stones found by their
            // squared distance to the closest collider point. Collider.ClosestPoint does not
            // support non-convex mesh colliders, so their bounding box is used instead.
            Collider[] hits = Physics.OverlapSphere(at, 2.5f, ~0, QueryTriggerInteraction.Collide);
            RuneStone best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < hits.Length; i++)
            {
                RuneStone rs = hits[i] != null ? hits[i].GetComponentInParent<RuneStone>() : null;
                if (rs == null || !IsLore(rs)) continue;
                MeshCollider mc = hits[i] as MeshCollider;
                Vector3 cp = mc != null && !mc.convex
                    ? hits[i].bounds.ClosestPoint(at) : hits[i].ClosestPoint(at);
                float d = (cp - at).sqrMagnitude;
                // Because the comparison is strict, the first of two equally close colliders wins.
                if (d < bestD) { bestD = d; best = rs; }
            }
            return best;
        }

        // Kamień nadaje się na wir, gdy nie jest Vegvisirem, nie jest lokacją
        // na mapie i ma tekst.
        internal static bool IsLore(RuneStone rs)
        {
            // Checks run cheapest-first. Any Vegvisir above or below the stone rejects it, then
            // the piece rule, then any stone with a location name or a map marker; only then is
            // text required.
            if (rs == null) return false;
            if (rs.GetComponentInParent<Vegvisir>() != null
                || rs.GetComponentInChildren<Vegvisir>() != null)
                return false;
            bool piece = rs.GetComponentInParent<Piece>() != null;
            bool built = rs.GetComponentInParent<MagiaBuiltRuneStone>() != null;
            if (!MagiaRules930.LoreAllowsPiece(piece, built))
                return false;
            if (!string.IsNullOrEmpty(rs.m_locationName) || rs.m_showMap) return false;
            // Either fixed text or at least one random text qualifies the stone.
            return !string.IsNullOrEmpty(rs.m_text)
                || (rs.m_randomTexts != null && rs.m_randomTexts.Count > 0);
        }

        internal static void OnPlaced(Player p, ZDO z, Vector3 pos)
        {
            try
            {
                // z is the placed pentagram's ZDO. Every client that runs this returns early
                // without a player or ZDO, or when no lore stone lies within 2.5 m.
                if (p == null || z == null) return;
                RuneStone stone = FindStone(pos);
                if (stone == null) return;
                // State 1 is written before the gate checks. A refused placement still gets a site
                // (and a Hugin) from TickAll, it just is not linked.
                z.Set("mr_od_l", 1);
                // Only the placing client records its own position. FaceActivator turns Hugin
                // toward it, and a zero vector means the activator is unknown.
                if (p == Player.m_localPlayer)
                    z.Set("mr_odyn_kto", ((Component)p).transform.position);
                OdynState s = MagiaOdyn.State;
                long now = MagiaOdyn.Now;
                // LinkState returns 0 when linking may go ahead; codes 1–3 are the refusals
                // reported below with their notices. Refusals 2 and 3 charge nothing.
                int refusal = MagiaOdynRules.LinkState(MagiaOdyn.Eikthyr, s, now);
                if (refusal == 1)
                {
                    LogPlaced("bez Eikthyra");
                    MagiaOdyn.Notice("Sieć Odyna milczy. Hugin tylko kracze – najpierw Eikthyr.", 6f);
                    Croak(pos);
                    return;
                }
                if (refusal == 2)
                {
                    LogPlaced("sieć zajęta (faza " + s.Phase + ")");
                    MagiaOdyn.Notice("Sieć Odyna zajęta: zadanie trwa przy innym pentagramie. Bez opłaty.", 6f);
                    return;
                }
                if (refusal == 3)
                {
                    LogPlaced("przerwa " + MagiaOdynRules.Clock(s.Cooldown - now));
                    MagiaOdyn.Notice("Sieć Odyna odpoczywa jeszcze "
                        + MagiaOdynRules.Clock(s.Cooldown - now) + ". Bez opłaty.", 6f);
                    return;
                }
                // Players other than the local one stop here. Only the placer's own client pays or
                // starts collecting.
                if (p != Player.m_localPlayer)
                {
                    return;
                }
                // In flow mode nothing is paid now. TickFlowLink gathers the 150 over time and
                // calls Link when the total is reached.
                if (MagiaCastFlow.OdynLinkOn)
                {
                    BeginFlowLink(z.m_uid);
                    LogPlaced("łączenie z przepływu (150 Y)");
                    return;
                }
                // Opłata (TZ 5.49): 150 Y – jeden koszt połączenia.
                float joules = 150f;
                // SuppressMagic is set only around the check and the payment. The finally block
                // resets it even if Pay throws.
                MagiaOdyn.SuppressMagic = true;
                bool paid;
                try
                {
                    // Pay runs only after HaveRaw confirms the full amount, so a short balance
                    // costs nothing.
                    paid = MagiaEnergy.HaveRaw(p, joules);
                    if (paid) MagiaEnergy.Pay(p, joules, EnergyUse.Cast);
                }
                finally { MagiaOdyn.SuppressMagic = false; }
                if (!paid)
                {
                    LogPlaced("za mało eitru gry (" + Mathf.FloorToInt(MagiaEnergy.Peek(p)).ToString() + " / 150)");
                    MagiaOdyn.Notice("Za mało Y: połączenie z siecią kosztuje 150 Y.", 6f);
                    return;
                }
                Link(z, "−150 Y");
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaOdynSite.OnPlaced", e); }
        }

        static void LogPlaced(string why)
        {
            MagiaLog.Throttled("odyn.placed",
                "[Sieć Odyna] pentagram na kamieniu: " + why, 2f, BepInEx.Logging.LogLevel.Info);
        }

        static void Link(ZDO z, string paid)
        {
            // Ownership is taken first so the state and expiry writes below are made as the ZDO
            // owner.
            if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
            z.Set("mr_od_l", 2);
            long n = (long)CircleLifetime.NowMs();
            // The expiry is now plus 1,200,000 ms. Update hides Hugin and the vortex after it, and
            // UntilMs, Held and CoversStone read it.
            z.Set("mr_gl_u", n + 1200000L); // 20 min

            LogPlaced("połączony (" + paid + ")");
            MagiaOdyn.Notice("Sieć Odyna: pentagram połączony (" + paid + ", 20 min na zadanie). Hugin czeka.", 6f);
        }

        // Łączenie przez przepływ (TZ §5.49): 150 Y zbierane w czasie przy pentagramie.
        internal const string LinkFlowRune = "OdynLink";
        static float s_linkE;
        static bool s_linkPaused;

        static void BeginFlowLink(ZDOID id)
        {
            // Only one flow link exists per client. Starting a new one ends the old one with
            // scattering, which returns whatever it had gathered through Cancel.
            if (s_linkId != ZDOID.None) EndFlowLink(true);
            s_linkId = id;
            s_linkE = 0f;
            s_linkPaused = false;
        }

        /// <summary>
        /// Resets every flow-link static, including the pause reason, whether the link finished or
        /// was aborted.
        /// </summary>
        static void EndFlowLink(bool scatter)
        {
            // Rozproszenie tylko, gdy coś już zebrano; ukończone połączenie
            // kończy się bez rozproszenia.
            if (scatter && s_linkE > 0f) MagiaCastFlow.Cancel(s_linkE);
            // The flow rune and any load hold are released before the fields are cleared, so
            // nothing stays reserved under the old id.
            MagiaCastFlow.Release(LinkFlowRune);
            StopLoad();
            MagiaOdynLinkFx.Stop();
            s_linkId = ZDOID.None;
            s_linkE = 0f;
            s_linkPaused = false;
            s_linkPause = 0;
        }

        static float s_linkRate;
        static bool s_linkLoaded;
        internal const string LinkLoadId = "obciazenie:odyn-polaczenie";

        internal static float LinkRateNow { get { return s_linkRate; } }

        /// <summary>
        /// The load hold is released only when one was taken. The displayed rate drops to 0 either
        /// way.
        /// </summary>
        static void StopLoad()
        {
            if (s_linkLoaded) MagiaCastFlow.LoadRelease(LinkLoadId);
            s_linkLoaded = false;
            s_linkRate = 0f;
        }

        // Powód pauzy: 0 brak, 1 za daleko, 2 brak miejsca w obciążeniu.
        static int s_linkPause;
        internal static int LinkPauseNow { get { return s_linkPause; } }
        internal static float LinkCollected { get { return s_linkE; } }

        /// <summary>
        /// Stops drawing and load but keeps s_linkE, so charging resumes from the amount already
        /// collected. The s_linkPaused guard releases the flow rune once per pause rather than
        /// every frame.
        /// </summary>
        void PauseLink(int why)
        {
            s_linkPause = why;
            StopLoad();
            // Na pauzie wiązka i pierścień znikają.
            MagiaOdynLinkFx.Hide();
            TickChargeRing(false, 0f, Color.white);
            if (!s_linkPaused) { s_linkPaused = true; MagiaCastFlow.Release(LinkFlowRune); }
        }

        /// <summary>
        /// True only for the site whose id equals s_linkId. _lastId is set in Update, so before its
        /// first Update a site is never collecting.
        /// </summary>
        internal bool Collecting { get { return s_linkId != ZDOID.None && s_linkId == _lastId; } }

        /// <summary>
        /// Runs every frame from Update. It aborts, pauses or advances the local flow link and
        /// finishes it at 150.
        /// </summary>
        void TickFlowLink(ZDO z, bool alive)
        {
            if (!Collecting) { TickChargeRing(false, 0f, Color.white); return; }
            Player p = Player.m_localPlayer;
            // The link ends when the pentagram expired, got linked by other means, or the player
            // is gone or dead. Scattering happens only when it did not end linked.
            if (!alive || Linked || p == null || p.IsDead())
            {
                EndFlowLink(!Linked);
                return;
            }
            OdynState s = MagiaOdyn.State;
            long now = MagiaOdyn.Now;
            int gate = MagiaOdynRules.LinkState(MagiaOdyn.Eikthyr, s, now);
            // The network gate is re-checked every frame. If it becomes busy or cooling down, the
            // charge is aborted and scattered.
            if (gate != 0) { LogPlaced("łączenie przerwane (powód " + gate + ")"); EndFlowLink(true); return; }
            Vector3 stone = _stone != null ? _stone.transform.position : transform.position;
            Vector3 act = p.transform.position;
            Vector3 odyn = transform.position;
            // Reach is judged on the X/Z offsets of the player from the stone and from the
            // pentagram; height is ignored.
            if (!MagiaOdynRules.InLinkReach(act.x - stone.x, act.z - stone.z,
                act.x - odyn.x, act.z - odyn.z))
            {
                PauseLink(1);
                return;
            }
            float rate;
            float add;
            // In load mode a rate is held from the available load room and the total advances by
            // LinkStep. Otherwise Grant hands out energy per frame, bounded by the collected
            // amount and the 150 target.
            if (MagiaCastFlow.LoadOn)
            {
                // The rate this link already holds is passed in (0 before the first hold). A room
                // of zero or less pauses the link with reason 2.
                rate = MagiaOdynRules.LinkRate(MagiaCastFlow.LoadRoom(
                    s_linkLoaded ? s_linkRate : 0f));
                if (rate <= 0f) { PauseLink(2); return; }
                MagiaCastFlow.LoadHold(LinkLoadId, rate);
                s_linkLoaded = true;
                s_linkRate = rate;
                s_linkE = MagiaOdynRules.LinkStep(s_linkE, rate, Time.deltaTime);
            }
            else
            {
                MagiaOdyn.SuppressMagic = true;
                try { add = MagiaCastFlow.Grant(LinkFlowRune, s_linkE, 150f); }
                finally { MagiaOdyn.SuppressMagic = false; }
                s_linkE += add;
                // The rate is only for display. For example add = 0.5 over deltaTime = 0.02 s
                // shows 25 per second, and a zero deltaTime shows 0.
                rate = Time.deltaTime > 0f ? add / Time.deltaTime : 0f;
                s_linkRate = rate;
            }
            s_linkPaused = false;
            s_linkPause = 0;
            MagiaOdynLinkFx.Draw(p, transform.position, GlyphColor(), rate);
            // The fraction is clamped for the ring. 75 collected gives 0.5, a half ring.
            float frac = Mathf.Clamp01(s_linkE / 150f);
            TickChargeRing(true, frac, GlyphColor());
            // Ends without scattering before linking, because the gathered energy was spent on the
            // link. On the next frame Collecting is false and Linked becomes true.
            if (CastFlowRules.Complete(s_linkE, 150f))
            {
                EndFlowLink(false);
                Link(z, "150 Y z przepływu");
            }
        }

        Color GlyphColor()
        {
            MagiaGlyphWorld gw = GetComponent<MagiaGlyphWorld>();
            return gw != null ? gw.BaseColor : MagiaGlyphArt.PentagramGold;
        }

        /// <summary>
        /// A stone counts as covered while any valid site on it has no expiry recorded (0 or less)
        /// or StoneReadBlocked reports it blocked at this moment.
        /// </summary>
        internal static bool CoversStone(RuneStone rs)
        {
            if (rs == null) return false;
            long now = (long)CircleLifetime.NowMs();
            for (int i = 0; i < s_all.Count; i++)
            {
                MagiaOdynSite site = s_all[i];
                if (site == null || site._stone != rs || site._nv == null || !site._nv.IsValid()) continue;
                long until = site.UntilMs;
                if (until <= 0L || MagiaOdynRules.StoneReadBlocked(true, until, now)) return true;
            }
            return false;
        }

        internal static void TickAll(Player p)
        {
            // Throttled to one pass per second; stale ledger entries are expired on every pass.
            if (Time.time < s_findAt) return;
            s_findAt = Time.time + 1f;
            RefundStale();
            List<MagiaGlyphWorld> l = MagiaGlyphWorld.All;
            for (int i = 0; i < l.Count; i++)
            {
                MagiaGlyphWorld gw = l[i];
                // Pentagrams that already carry a site are skipped, so AddComponent runs once per
                // glyph.
                if (gw == null || gw.Kind != GlyphKind.Pentagram || gw.GetComponent<MagiaOdynSite>() != null) continue;
                ZNetView nv = gw.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || nv.GetZDO().GetInt("mr_od_l", 0) == 0) continue;
                gw.gameObject.AddComponent<MagiaOdynSite>();
            }
            OdynState s = MagiaOdyn.State;
            OdynQuest q = MagiaOdynRules.Quest(s.Quest);
            UpdatePin(p, s, q);
        }

        /// <summary>
        /// Linked state 2 plus HeldLink over the later of the link expiry and the claim hold.
        /// </summary>
        internal static bool Held(ZDO z, long nowMs)
        {
            return z != null && z.GetInt("mr_od_l", 0) == 2
                && MagiaOdynRules.HeldLink(System.Math.Max(z.GetLong("mr_gl_u", 0L), MagiaOdyn.ClaimHold(z)), nowMs);
        }

        /// <summary>
        /// Matches both halves of the id; the quest stores the object id as a long, so it is
        /// compared as uint. The first match is returned.
        /// </summary>
        internal static MagiaOdynSite Find(long user, long id)
        {
            for (int i = 0; i < s_all.Count; i++)
            {
                ZDOID zid = s_all[i].Id;
                if (zid.UserID == user && zid.ID == (uint)id) return s_all[i];
            }
            return null;
        }

        internal static void PinTouch(OdynState s)
        {
            UpdatePin(Player.m_localPlayer, s, MagiaOdynRules.Quest(s.Quest));
        }

        internal static int PinShown { get { return s_pin != null ? s_pinKind : 0; } }

        /// <summary>
        /// Returns the last pin coordinates even when there is no pin. The result is true only for
        /// a shown pin that is not kind 1.
        /// </summary>
        internal static bool QuestPinAt(out float x, out float z)
        {
            x = s_pinX;
            z = s_pinZ;
            return s_pin != null && s_pinKind != 1;
        }

        internal static void UpdatePin(Player p, OdynState s, OdynQuest q)
        {
            try
            {
                if (Minimap.instance == null) return;
                // Membership is checked against the current quest sequence, so a player from an
                // earlier quest is not treated as a member.
                bool member = p != null && MagiaOdyn.IsParticipant(p, s.Seq);
                int kind = MagiaOdynRules.PinKind(s.Phase, member, q != null && q.Kind == OdynKind.Touch);
                Vector3 at = Vector3.zero;
                bool have = false;
                // Kind 1 takes the quest point from the state. Any other non-zero kind asks
                // StonePos, and an unresolved position downgrades the kind to 0, which removes the
                // pin.
                if (kind == 1)
                {
                    at = new Vector3((float)s.Px, 0f, (float)s.Pz);
                    have = true;
                }
                else if (kind != 0)
                {
                    have = StonePos(p, s, out at);
                }
                if (!have) kind = 0;
                // A pin is kept when kind and sequence match and it moved less than 0.5 m on both
                // X and Z. This avoids re-adding it every second over small drift.
                if (s_pin != null && kind == s_pinKind && s.Seq == s_pinSeq
                    && Mathf.Abs(at.x - s_pinX) < 0.5f && Mathf.Abs(at.z - s_pinZ) < 0.5f)
                    return;
                if (s_pin != null)
                {
                    // A failed RemovePin is only logged; local pin state is cleared regardless.
                    try { Minimap.instance.RemovePin(s_pin); }
                    catch (System.Exception e) { MagiaLog.Site("MagiaOdynSite.Unpin", e); }
                    s_pin = null;
                    s_pinSeq = -1;
                    s_pinKind = 0;
                }
                // With no pin to show, the pentagram pins are still re-applied after the removal
                // above.
                if (kind == 0)
                {
                    MagiaPentagramPins.Apply();
                    return;
                }
                s_pin = AddPin(at, MagiaOdynRules.PinLabel(kind, q != null ? q.Title : null), Minimap.PinType.Icon3);
                s_pinSeq = s.Seq;
                s_pinKind = kind;
                s_pinX = at.x;
                s_pinZ = at.z;
                MagiaPentagramPins.Apply();
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaOdynSite.UpdatePin", e); }
        }

        /// <summary>
        /// Resolves the quest stone's position in order: the loaded site's Vortex, the cached
        /// position for this sequence, the stone ZDO's position, then the string saved on the
        /// player. Each success refreshes the cache.
        /// </summary>
        static bool StonePos(Player p, OdynState s, out Vector3 at)
        {
            at = Vector3.zero;
            MagiaOdynSite site = Find(s.ZUser, s.ZId);
            if (site != null)
            {
                at = site.Vortex;
                // The save is rewritten when the sequence changes or the vortex moved more than 1
                // m (squared distance above 1).
                if (s_stoneSeq != s.Seq || (s_stonePos - at).sqrMagnitude > 1f)
                {
                    s_stoneSeq = s.Seq;
                    s_stonePos = at;
                    try
                    {
                        // Stored as "seq;x;z" with invariant culture and one decimal. Sequence 7
                        // at x = 12.34, z = -5.0 is saved as "7;12.3;-5".
                        if (p != null && p.m_customData != null)
                            p.m_customData[PinSaveKey] = s.Seq.ToString() + ";"
                                + at.x.ToString("0.#", CultureInfo.InvariantCulture) + ";"
                                + at.z.ToString("0.#", CultureInfo.InvariantCulture);
                    }
                    catch (System.Exception e) { MagiaLog.Site("MagiaOdynSite.PinSave", e); }
                }
                return true;
            }
            // A cache hit for the same sequence is trusted without touching the ZDO.
            if (s_stoneSeq == s.Seq)
            {
                at = s_stonePos;
                return true;
            }
            try
            {
                // The ZDO's own position is used, not a vortex offset. Only X and Z matter to the
                // pin.
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(new ZDOID(s.ZUser, (uint)s.ZId)) : null;
                if (z != null)
                {
                    at = z.GetPosition();
                    s_stoneSeq = s.Seq;
                    s_stonePos = at;
                    return true;
                }
                string saved = null;
                if (p != null && p.m_customData != null
                    && p.m_customData.TryGetValue(PinSaveKey, out saved) && !string.IsNullOrEmpty(saved))
                {
                    string[] parts = saved.Split(';');
                    int seq;
                    float x, zz;
                    // All three parts must parse and the sequence must match. A save left from an
                    // earlier quest is ignored, which hides the pin.
                    if (parts.Length == 3 && int.TryParse(parts[0], out seq) && seq == s.Seq
                        && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out zz))
                    {
                        at = new Vector3(x, 0f, zz);
                        s_stoneSeq = s.Seq;
                        s_stonePos = at;
                        return true;
                    }
                }
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaOdynSite.StonePos", e); }
            // False makes UpdatePin drop to kind 0.
            return false;
        }

        // Minimap.AddPin przez refleksję – liczba parametrów różni się między wersjami gry.
        internal static Minimap.PinData AddPin(Vector3 at, string label, Minimap.PinType type = Minimap.PinType.Icon3)
        {
            // Takes the first public instance AddPin with at least five parameters whose first one
            // is a Vector3. It returns null when none is found or the result is not PinData.
            foreach (MethodInfo m in typeof(Minimap).GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (m.Name != "AddPin") continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length < 5 || ps[0].ParameterType != typeof(Vector3)) continue;
                object[] args = new object[ps.Length];
                args[0] = at;
                args[1] = type;
                args[2] = label;
                // The fourth and fifth arguments are passed as false. Later parameters get their
                // declared default, or default(T) for value types and null otherwise.
                args[3] = false;
                args[4] = false;
                for (int i = 5; i < ps.Length; i++)
                    args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                        : ps[i].ParameterType.IsValueType ? System.Activator.CreateInstance(ps[i].ParameterType) : null;
                return m.Invoke(Minimap.instance, args) as Minimap.PinData;
            }
            return null;
        }

        /// <summary>
        /// Registration happens in Awake, so a site is findable before its first Update. _nv may
        /// still be invalid at this point.
        /// </summary>
        void Awake()
        {
            _nv = GetComponent<ZNetView>();
            s_all.Add(this);
        }

        /// <summary>
        /// Hugin and the vortex are created without a parent, so they must be destroyed explicitly.
        /// A collecting site scatters its charge first.
        /// </summary>
        void OnDestroy()
        {
            s_all.Remove(this);
            if (Collecting) EndFlowLink(true);
            if (_hugin != null) Destroy(_hugin);
            if (_vortex != null) Destroy(_vortex);
            if (_beam != null) Destroy(_beam);
        }

        void Update()
        {
            try
            {
                if (_nv == null || !_nv.IsValid()) return;
                ZDO z = _nv.GetZDO();
                _lastId = z.m_uid;
                _site = z.GetInt("mr_od_l", 0);
                // An expiry of 0 or less counts as alive. For example until = now + 5,000 keeps
                // Hugin and the vortex for five more seconds.
                long until = System.Math.Max(z.GetLong("mr_gl_u", 0L), MagiaOdyn.ClaimHold(z));
                bool alive = until <= 0L || CircleLifetime.NowMs() < until;
                // Built lazily on the first Update with a valid view, then never rebuilt.
                if (!_built) Build();
                if (_hugin != null)
                {
                    _hugin.SetActive(alive);
                    FaceActivator(z);
                    HuginAppear();
                }
                // The vortex object is made only once linked and alive. After expiry it is
                // deactivated, not destroyed.
                if (Linked && _vortex == null && alive) _vortex = MakeVortex();
                if (_vortex != null && _vortex.activeSelf != alive) _vortex.SetActive(alive);
                TickBeam(Linked && alive);
                TickFlowLink(z, alive);
                MagiaOdynLinkFx.Watch();
                // Only the ZDO owner scans, every 0.5 s. One client therefore reserves and reports
                // the items.
                if (alive && Linked && _nv.IsOwner() && Time.time >= _scanAt)
                {
                    _scanAt = Time.time + 0.5f;
                    ScanOfferings();
                }
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaOdynSite.Update", e); }
        }

        void TickChargeRing(bool show, float frac, Color c)
        {
            try
            {
                // Near-zero progress (at most 0.001) only disables the existing ring and reports
                // nothing.
                if (!show || frac <= 0.001f)
                {
                    if (_chargeRing != null) _chargeRing.enabled = false;
                    return;
                }
                // Progress is reported to the hold ring each tick before the local line points are
                // set.
                MagiaHoldRing.Report("", Mathf.Clamp01(frac), true, 1);
                if (_chargeRing == null)
                {
                    _chargeRing = MagiaBeam.Ring(transform, c);
                    _chargeRing.loop = false;
                    _chargeRing.positionCount = 64;
                    _chargeRing.widthMultiplier = 0.028f;
                }
                _chargeRing.enabled = false;
                c.a = Mathf.Min(c.a, 0.75f);
                _chargeRing.startColor = _chargeRing.endColor = c;
                float radius = 1.2f;
                try
                {
                    MagiaGlyphWorld gw = GetComponent<MagiaGlyphWorld>();
                    if (gw != null && gw.Size > 0.1f) radius = gw.Size * 0.55f;
                }
                catch (System.Exception e) { MagiaLog.Site("MagiaOdynSite.ChargeRing#size", e); }
                Vector3 center = transform.position + transform.up * 0.04f;
                int count = _chargeRing.positionCount;
                // Points trace the filled arc and the rest collapse onto the centre. With frac =
                // 0.5 and 64 points, ceil(0.5·63) + 1 = 33 points cover half the circle, and at
                // least 2 are used.
                int used = Mathf.Max(2, Mathf.CeilToInt(frac * (count - 1)) + 1);
                for (int i = 0; i < count; i++)
                {
                    if (i >= used)
                    {
                        _chargeRing.SetPosition(i, center);
                        continue;
                    }
                    // Angles start at −90° in the pentagram's local XY plane and sweep frac·360°
                    // across the used points.
                    float ang = (float)i / (float)(count - 1) * frac * Mathf.PI * 2f - Mathf.PI / 2f;
                    Vector3 local = new Vector3(Mathf.Cos(ang) * radius, Mathf.Sin(ang) * radius, 0f);
                    _chargeRing.SetPosition(i, transform.TransformPoint(local) + transform.up * 0.02f);
                }
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaOdynSite.TickChargeRing", e); }
        }

        /// <summary>
        /// The beam is gated by MagiaOdynBeam.On, created once with the glyph colour, and then only
        /// toggled.
        /// </summary>
        void TickBeam(bool show)
        {
            show &= MagiaOdynBeam.On;
            if (show && _beam == null)
            {
                MagiaGlyphWorld gw = GetComponent<MagiaGlyphWorld>();
                Color c = gw != null ? gw.BaseColor : MagiaGlyphArt.PentagramGold;
                _beam = MagiaOdynBeam.Make(transform, HuginPos != Vector3.zero ? HuginPos : transform.position,
                    transform.right, c);
            }
            if (_beam != null && _beam.activeSelf != show) _beam.SetActive(show);
        }

        void Build()
        {
            _built = true;
            Vector3 pos = transform.position;
            // -forward is the pentagram's face direction, the same one MakeVortex uses.
            Vector3 outward = -transform.forward;
            // A face pointing mostly up or down (|y| > 0.7, such as a flat pentagram) keeps the
            // start at the pentagram. Otherwise the start moves 1.3 m out horizontally.
            Vector3 start = Mathf.Abs(outward.y) > 0.7f
                ? pos : pos + new Vector3(outward.x, 0f, outward.z).normalized * 1.3f;
            RaycastHit hit;
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            // The ray starts 2 m above that start and reaches 8 m down on solid layers, ignoring
            // triggers. A miss places Vortex 0.6 m above the start itself.
            Vortex = Physics.Raycast(start + Vector3.up * 2f, Vector3.down, out hit, 8f, mask, QueryTriggerInteraction.Ignore)
                ? hit.point + Vector3.up * 0.6f : start + Vector3.up * 0.6f;
            RuneStone stone = FindStone(pos);
            _stone = stone;
            Vector3 top = StoneTop(stone, pos, outward);
            HuginPos = top;
            _hugin = MakeHugin(top, this);
            _anim = _hugin != null ? _hugin.GetComponentInChildren<Animator>() : null;
            // The model transform is taken only when the game raven model was used, since the
            // fallback capsule has no matching orientation.
            _huginVis = _hugin != null && s_ravenVisual != null && _hugin.transform.childCount > 0
                ? _hugin.transform.GetChild(0) : null;
            // AlwaysAnimate lets the appear and talk triggers play even when Hugin is off-screen.
            if (_anim != null) _anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _animIn = false;
            int renderers = 0;
            if (_hugin != null)
                foreach (Renderer r in _hugin.GetComponentsInChildren<Renderer>(true))
                    if (r.enabled) renderers++;
            MagiaLog.Throttled("odyn.hugin", "[Sieć Odyna] Hugin: "
                + (s_ravenVisual != null ? "model kruka gry" : "kształt zastępczy")
                + ", rendery " + renderers + ", animator " + (_anim != null ? "tak" : "nie")
                + ", szczyt kamienia " + top.ToString("F1") + " (pentagram " + pos.ToString("F1") + ")",
                5f, BepInEx.Logging.LogLevel.Info);
        }

        void HuginAppear()
        {
            // Hiding Hugin re-arms the appear trigger, so it plays again each time Hugin becomes
            // active.
            if (_hugin != null && !_hugin.activeInHierarchy) { _animIn = false; return; }
            if (_animIn || _anim == null || _hugin == null) return;
            try
            {
                // Waits until the animator is initialized. A failure marks the trigger as played
                // so it is not retried every frame.
                if (!_anim.isInitialized) return;
                _anim.SetTrigger("teleportin");
                _animIn = true;
            }
            catch (System.Exception e)
            {
                _animIn = true;
                MagiaLog.Site("MagiaOdynSite.HuginAppear", e);
            }
        }

        // Szczyt kamienia: promień z góry tuż za pentagramem, inaczej granice renderów/koliderów.
        static Vector3 StoneTop(RuneStone stone, Vector3 pos, Vector3 n)
        {
            // The fallback is 1.5 m above the pentagram, used without a stone or when both methods
            // below fail.
            Vector3 fallback = pos + Vector3.up * 1.5f;
            if (stone == null) return fallback;
            try
            {
                Vector3 flat = new Vector3(n.x, 0f, n.z);
                // The ray starts 0.35 m behind the pentagram (against its face, into the stone)
                // and 8 m up, and is cast 12 m down.
                Vector3 from = (flat.sqrMagnitude > 0.01f ? pos - flat.normalized * 0.35f : pos) + Vector3.up * 8f;
                RaycastHit[] hits = Physics.RaycastAll(from, Vector3.down, 12f, ~0, QueryTriggerInteraction.Ignore);
                bool found = false;
                Vector3 top = fallback;
                for (int i = 0; i < hits.Length; i++)
                {
                    Collider c = hits[i].collider;
                    if (c == null || c.GetComponentInParent<RuneStone>() != stone) continue;
                    // Keeps the highest hit belonging to this exact stone. It is accepted only if
                    // it is not more than 0.5 m below the pentagram.
                    if (!found || hits[i].point.y > top.y)
                    {
                        top = hits[i].point;
                        found = true;
                    }
                }
                if (found && top.y > pos.y - 0.5f) return top;
                Bounds b = default(Bounds);
                bool any = false;
                foreach (Renderer r in stone.GetComponentsInChildren<Renderer>())
                {
                    // Particle renderers are skipped so effects do not inflate the bounds.
                    // Non-trigger colliders are used only when no renderer exists.
                    if (r is ParticleSystemRenderer) continue;
                    if (!any) { b = r.bounds; any = true; }
                    else b.Encapsulate(r.bounds);
                }
                if (!any)
                {
                    foreach (Collider c in stone.GetComponentsInChildren<Collider>())
                    {
                        if (c.isTrigger) continue;
                        if (!any) { b = c.bounds; any = true; }
                        else b.Encapsulate(c.bounds);
                    }
                }
                // Bounds 15 m tall or more are rejected and fall back. Otherwise the top centre of
                // the bounds is used.
                if (any && b.size.y < 15f) return new Vector3(b.center.x, b.max.y, b.center.z);
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaOdynSite.StoneTop", e); }
            return fallback;
        }

        void FaceActivator(ZDO z)
        {
            if (_hugin == null) return;
            Vector3 who = z.GetVec3("mr_odyn_kto", Vector3.zero);
            Vector3 outward = -transform.forward;
            Vector3 at = _hugin.transform.position;
            // Faces the recorded activator when known, otherwise the stone's face direction, then
            // adds the configured correction in degrees.
            float yaw = MagiaOdynRules.HuginYaw(who != Vector3.zero, who.x, who.z, at.x, at.z,
                outward.x, outward.z) + HuginFix;
            _hugin.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // The model's local pose is re-applied every frame, so the raven's offset from its
            // root cannot drift.
            if (_huginVis != null)
            {
                _huginVis.localRotation = s_visualRot;
                _huginVis.localPosition = s_visualPos;
            }
            // Logged once per site, on the first facing.
            if (!_faceLogged)
            {
                _faceLogged = true;
                MagiaLog.Throttled("odyn.hugin.face", "[Sieć Odyna] Hugin przodem do "
                    + (who != Vector3.zero ? "aktywującego" : "przodu kamienia (aktywujący nieznany)")
                    + ": yaw " + yaw.ToString("0") + "°, obrót modelu " + s_visualRot.eulerAngles.ToString("F0")
                    + " (dołożone " + s_flipped.ToString("0") + "°)"
                    + (HuginFix != 0f ? ", korekta " + HuginFix.ToString("0") + "°" : ""),
                    5f, BepInEx.Logging.LogLevel.Info);
            }
        }

        // Właściciel wiru zbiera podrzucone przedmioty z listy zadania i zgłasza je serwerowi.
        void ScanOfferings()
        {
            OdynState s = MagiaOdyn.State;
            // Offerings count only while the quest is in phase 1, this pentagram is the quest's
            // site, and the quest is a delivery (Offer).
            if (s.Phase != 1) return;
            ZDOID id = Id;
            if (id.UserID != s.ZUser || id.ID != (uint)s.ZId) return;
            OdynQuest q = MagiaOdynRules.Quest(s.Quest);
            if (q == null || q.Kind != OdynKind.Offer) return;
            // Pending items are forgotten 3 s after sending or when the server's Have changes.
            if (Time.time > _pendingUntil || s.Have != _lastHave)
            {
                _pending = 0;
                _lastHave = s.Have;
            }
            // For example Need 10, Have 4 and 3 pending leave want = 3.
            int want = s.Need - s.Have - _pending;
            if (want <= 0) return;
            // A quest member standing near the vortex is required; that member's id goes with the
            // offer.
            long member = NearMember(s);
            if (member == 0L) return;
            if (s_itemMask < 0) s_itemMask = LayerMask.GetMask("item");
            // Item colliders within 1.5 m of Vortex, triggers included, are collected into the
            // shared buffer.
            int n = Physics.OverlapSphereNonAlloc(Vortex, 1.5f, s_hits, s_itemMask, QueryTriggerInteraction.Collide);
            s_seen.Clear();
            List<OdynOfferPart> parts = null;
            int total = 0;
            for (int i = 0; i < n && want > 0; i++)
            {
                ItemDrop drop = s_hits[i] != null ? s_hits[i].GetComponentInParent<ItemDrop>() : null;
                // Each slot is cleared once read, so the static buffer holds no drop references
                // after the scan.
                s_hits[i] = null;
                if (drop == null || !s_seen.Add(drop) || drop.m_itemData == null
                    || drop.m_itemData.m_dropPrefab == null
                    || !MagiaOdynRules.MatchItem(q, drop.m_itemData.m_dropPrefab.name)) continue;
                ZNetView nv = drop.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                ZDOID iid = nv.GetZDO().m_uid;
                // The usable count is the stack minus the larger of this client's ledger
                // reservation and the mark on the item. Stack 5, ledger 2, mark 3 and want 1 give
                // take = 1.
                int marked = MarkedOn(nv.GetZDO(), s.Seq);
                int take = System.Math.Min(drop.m_itemData.m_stack
                    - System.Math.Max(s_ledger.Reserved(iid.UserID, iid.ID), marked), want);
                if (take <= 0) continue;
                if (parts == null) parts = new List<OdynOfferPart>(4);
                parts.Add(new OdynOfferPart { User = iid.UserID, Id = iid.ID, Take = take });
                // The cumulative mark goes onto the item's ZDO with ownership claimed. Other
                // clients then see it as reserved through MarkedOn and ReservedNow.
                Mark(nv, s.Seq, marked + take);
                total += take;
                want -= take;
            }
            // Clears any slots past n still holding references from an earlier, larger scan,
            // stopping at the first empty slot.
            for (int i = n; i < s_hits.Length && s_hits[i] != null; i++) s_hits[i] = null;
            s_seen.Clear();
            if (parts != null)
            {
                // The ledger returns the message id that the server echoes back to OfferBack.
                int msg = s_ledger.Reserve(parts, Time.time);
                _pending += total;
                _pendingUntil = Time.time + 3f;
                MagiaOdyn.SendOffer(s.Seq, total, msg, member, parts);
            }
        }

        long NearMember(OdynState s)
        {
            long who = 0L;
            float best = MemberNear * MemberNear;
            List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
            {
                Player pl = all[i];
                if (pl == null || pl.IsDead()) continue;
                float d = (pl.transform.position - Vortex).sqrMagnitude;
                // Squared distance is compared with the current best. Each member passing the
                // check narrows the radius, so the nearest member within 6 m wins; none gives 0.
                if (d > best) continue;
                long pid = pl.GetPlayerID();
                if (MagiaOdynRules.IsMember(s, pid))
                {
                    who = pid;
                    best = d;
                }
            }
            return who;
        }

        internal static void OfferBack(int msg, int took, long from, List<OdynOfferPart> echoed)
        {
            // The reply belongs to this client when the sender equals its session id. Only then is
            // the ledger entry confirmed.
            bool mine = ZNet.instance != null && from == ZDOMan.GetSessionID();
            if (mine) s_ledger.Confirm(msg, took);
            // The echoed parts are split down to the accepted count, and each part is consumed
            // only by the client owning that item.
            List<OdynOfferPart> parts = OdynOfferLedger.Split(echoed, took);
            int gone = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                int missing = ConsumeIfOwner(parts[i], mine);
                // -1 means the part was not handled here. Other values are pieces that were no
                // longer in the vortex.
                if (missing >= 0) gone += missing;
            }
            if (parts.Count > 0) PulseAll();
            if (gone > 0)
                MagiaLog.Once("odyn.offer.gone", "[Sieć Odyna] " + gone
                    + " szt. przyjętej ofiary zniknęło z wiru przed potwierdzeniem (ktoś podniósł)",
                    BepInEx.Logging.LogLevel.Warning);
        }

        static int ConsumeIfOwner(OdynOfferPart part, bool mine)
        {
            try
            {
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(new ZDOID(part.User, part.Id)) : null;
                // An unknown item ZDO counts as fully missing for the sender and is ignored
                // elsewhere. Non-owners leave consumption to the owner.
                if (z == null) return mine ? part.Take : -1;
                if (!z.IsOwner()) return -1;
                return Consume(part);
            }
            catch (System.Exception e)
            {
                MagiaLog.Site("MagiaOdynSite.ConsumeIfOwner", e);
                return -1;
            }
        }

        /// <summary>
        /// The stored sequence, count and time are handed to MarkReserved with the current sequence
        /// and time. A missing ZDO counts as 0.
        /// </summary>
        static int MarkedOn(ZDO z, int seq)
        {
            if (z == null) return 0;
            return OdynOfferLedger.MarkReserved(z.GetInt(ZRes, 0), z.GetLong(ZResAt, 0L),
                z.GetInt(ZResN, 0), seq, MagiaOdyn.Now);
        }

        static void Mark(ZNetView nv, int seq, int n)
        {
            try
            {
                if (nv == null || !nv.IsValid()) return;
                // Ownership is claimed before writing, so the mark persists for everyone.
                if (!nv.IsOwner()) nv.ClaimOwnership();
                ZDO z = nv.GetZDO();
                z.Set(ZRes, seq);
                z.Set(ZResN, n);
                z.Set(ZResAt, MagiaOdyn.Now);
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaOdynSite.Mark", e); }
        }

        internal static bool ReservedNow(ItemDrop drop)
        {
            try
            {
                ZNetView nv = drop != null ? drop.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) return false;
                OdynState s = MagiaOdyn.State;
                // An item counts as reserved only during phase 1 with a mark for the current
                // sequence. Exceptions count as not reserved.
                return s.Phase == 1 && MarkedOn(nv.GetZDO(), s.Seq) > 0;
            }
            catch (System.Exception e)
            {
                MagiaLog.Site("MagiaOdynSite#L633", e);
                return false;
            }
        }

        // Zwraca liczbę sztuk, których zabrakło w wirze.
        static int Consume(OdynOfferPart part)
        {
            // Returns how many pieces were missing. A drop that cannot be found counts its whole
            // Take as missing, and an exception counts as 0.
            try
            {
                GameObject go = ZNetScene.instance != null
                    ? ZNetScene.instance.FindInstance(new ZDOID(part.User, part.Id)) : null;
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                ZNetView nv = drop != null ? drop.GetComponent<ZNetView>() : null;
                if (drop == null || drop.m_itemData == null || nv == null || !nv.IsValid())
                    return part.Take;
                ZDO z = nv.GetZDO();
                // The reserved count is lowered first and floored at 0.
                int left = z.GetInt(ZResN, 0) - part.Take;
                z.Set(ZResN, left > 0 ? left : 0);
                int stack = drop.m_itemData.m_stack;
                // Takes that cover the stack destroy the drop and report the shortfall; smaller
                // takes shrink the stack. Stack 2 with take 3 destroys it and returns 1; stack 5
                // with take 3 leaves 2 and returns 0.
                if (part.Take >= stack)
                {
                    MagiaOwn.Destroy(drop.gameObject);
                    return part.Take - stack;
                }
                nv.ClaimOwnership();
                drop.SetStack(stack - part.Take);
                return 0;
            }
            catch (System.Exception e)
            {
                MagiaLog.Site("MagiaOdynSite.Consume", e);
                return 0;
            }
        }

        static void RefundStale()
        {
            if (s_ledger.Count == 0) return;
            // Expired reservations are dropped after RefundAfter seconds; the warning is logged
            // once.
            if (s_ledger.Expire(Time.time, RefundAfter) > 0)
                MagiaLog.Once("odyn.offer.stale",
                    "[Sieć Odyna] serwer nie odpowiedział na ofiarę – przedmioty zostają w wirze",
                    BepInEx.Logging.LogLevel.Warning);
        }

        /// <summary>
        /// Every site's vortex pulses, not only the quest site's.
        /// </summary>
        static void PulseAll()
        {
            List<MagiaGlyphWorld> l = MagiaGlyphWorld.All;
            for (int i = 0; i < l.Count; i++)
            {
                MagiaOdynSite site = l[i] != null
                    ? l[i].GetComponent<MagiaOdynSite>() : null;
                if (site != null) site.PlayVortexPulse();
            }
        }

        void PlayVortexPulse()
        {
            if (_vortex == null) return;
            foreach (ParticleSystem ps in _vortex.GetComponentsInChildren<ParticleSystem>())
                ps.Emit(12);
        }

        bool _animIn;
        Transform _huginVis;
        bool _faceLogged;

        internal string Hover()
        {
            return Localization.instance != null
                ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] Hugin") : "[E] Hugin";
        }
        /// <summary>
        /// Only the local player can talk to Hugin; the alt flag is ignored.
        /// </summary>
        internal bool Interact(Player p, bool alt)
        {
            if (p == null || p != Player.m_localPlayer) return false;
            Talk();
            MagiaOdynPanel.Open(this);
            return true;
        }

        internal bool Mine(OdynState s)
        {
            if (s == null || s.Phase == 0) return false;
            ZDOID id = Id;
            // A site belongs to the active quest by id, or by an mr_od_seq value that SeqMatches
            // accepts. Phase 0 matches nothing.
            if (id.UserID == s.ZUser && id.ID == (uint)s.ZId) return true;
            try
            {
                ZNetView nv = GetComponent<ZNetView>();
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (z != null && MagiaOdynGrantRules.SeqMatches(
                        z.GetInt("mr_od_seq", 0), s.Seq)) return true;
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaOdynSite.Mine.seq", e); }
            return false;
        }

        // Sekundy do zniknięcia.
        internal long LifeLeft { get { return (UntilMs - (long)CircleLifetime.NowMs()) / 1000L; } }

        // Dwie oferty, deterministyczne wg ziarna (id, seq, przerwa, kontekst)
        // i maski dozwolonych.
        internal int Offers(Player p, out OdynOffer a, out OdynOffer b)
        {
            a = b = null;
            OdynState s = MagiaOdyn.State;
            ZDOID id = Id;
            int biome = MagiaOdyn.Tier;
            int allowed = p != null ? MagiaOdyn.AllowedMask(p) : 0;
            int ctx = MagiaOdyn.OfferCtx();
            // Mixes the site id, quest sequence, cooldown and context. Products wrap on overflow
            // in the default unchecked context, which keeps the seed deterministic.
            int seed = (int)id.ID * 486187739 + (int)id.UserID + s.Seq * 7919
                + (int)s.Cooldown * 31 + ctx * 104729;
            // Offers are recomputed only when the seed or the allowed mask changes; otherwise the
            // buffered pair is returned.
            if (seed != _offerSeed || allowed != _offerMask)
            {
                _offerSeed = seed;
                _offerMask = allowed;
                _offerCount = MagiaOdynRules.Offers(seed, biome, allowed, ctx, _offers);
            }
            if (_offerCount > 0) a = _offers[0];
            if (_offerCount > 1) b = _offers[1];
            return _offerCount;
        }

        public MagiaOdynSite() { }
        int _offerCount;
        int _offerMask = -1;

        internal void Choose(int idx)
        {
            // A quest can start only with no quest running, on a linked site, with an index among
            // the current offers.
            if (MagiaOdyn.State.Phase != 0
                || !Linked || idx < 0 || idx >= _offerCount) return;
            OdynOffer o = _offers[idx];
            // Dotyk: punkt w biomie losuje gracz wokół wiru.
            long px = 0, pz = 0;
            OdynQuest q = MagiaOdynRules.Quest(o.Quest);
            if (q != null && q.Kind == OdynKind.Touch)
            {
                // PickTouch runs before the reset below because its random stream is seeded from
                // _offerSeed.
                PickTouch(o.Biome, MagiaOdyn.Tier, out px, out pz);
            }
            MagiaOdyn.SendStart(o, Id, px, pz);
            // Clearing the count and seed forces Offers to recompute next time.
            _offerCount = 0;
            _offerSeed = int.MinValue;
            Talk();
        }

        // Cel „dotknij ziemi w biomie”: losowe punkty wokół wiru wg ziarna;
        // gdy żaden nie trafi w biom, zostaje pierwszy.
        void PickTouch(int biome, int tier, out long px, out long pz)
        {
            float dist = MagiaOdynRules.TouchDistance(tier);
            // The same offer seed gives the same candidate points on every client.
            var rng = new MagiaOdynRules.Rng(_offerSeed ^ 0x5BD1E995);
            Vector3 o = Vortex;
            Vector3 first = o + Vector3.forward * dist;
            for (int i = 0; i < 80; i++)
            {
                float ang = rng.Value() * Mathf.PI * 2f;
                // Candidates lie at 0.7 to 1.3 times the tier distance, in any direction. For dist
                // = 100 that is 70–130 m.
                float d = dist * (0.7f + 0.6f * rng.Value());
                Vector3 c = o + new Vector3(Mathf.Cos(ang) * d, 0f, Mathf.Sin(ang) * d);
                // The first random candidate replaces the forward default, so it is the fallback
                // when no candidate lands in the biome.
                if (i == 0) first = c;
                if (WorldGenerator.instance != null
                    && (int)WorldGenerator.instance.GetBiome(c) == biome)
                {
                    // Coordinates are truncated toward zero to whole metres.
                    px = (long)c.x; pz = (long)c.z;
                    return;
                }
            }
            // Without a world generator no candidate matches, so the first candidate is used.
            px = (long)first.x; pz = (long)first.z;
        }

        void Talk()
        {
            try
            {
                if (_anim != null) _anim.SetTrigger("talk");
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaOdynSite.Talk", e); }
            Croak(_hugin != null ? _hugin.transform.position : transform.position);
        }

        internal static void Croak(Vector3 at)
        {
            try
            {
                LookRaven();
                // The sound is the raven's idle effect, found lazily. Nothing plays when no raven
                // was found.
                if (s_croak != null) s_croak.Create(at, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaOdynSite.Croak", e); }
        }

        internal static string NearLine(Player p, OdynState s, long now)
        {
            MagiaOdynSite site = null;
            // Only sites whose Vortex is within 12 m (144 squared) of the player are considered;
            // the nearest one is used.
            float best = 12f * 12f;
            for (int i = 0; i < s_all.Count; i++)
            {
                float d = (s_all[i].Vortex - p.transform.position).sqrMagnitude;
                if (d < best) { best = d; site = s_all[i]; }
            }
            // No site nearby, or an inactive Hugin, gives an empty line.
            if (site == null || site._hugin == null || !site._hugin.activeSelf) return "";
            // Unlinked sites show the link status, including flow progress, rate and pause reason.
            if (!site.Linked)
                return MagiaOdynRules.LinkLine(MagiaOdynRules.LinkState(
                    MagiaOdyn.Eikthyr, s, now), s, now, site.Collecting,
                    LinkCollected, MagiaCastFlow.OdynLinkOn, LinkRateNow, LinkPauseNow);
            // Linked sites show the pentagram's remaining lifetime, plus the network cooldown
            // while it lasts.
            string clock = MagiaOdynRules.Clock((site.UntilMs - (long)CircleLifetime.NowMs()) / 1000L);
            if (now < s.Cooldown)
                return "Sieć Odyna odpoczywa " + MagiaOdynRules.Clock(s.Cooldown - now) + "  •  pentagram " + clock;
            return "Sieć Odyna: Hugin czeka  •  pentagram " + clock;
        }

        // Model kruka gry jako Hugin; krakanie z jego efektu idle.
        static Vector3 s_visualPos;
        static GameObject s_ravenVisual;
        static EffectList s_croak;
        static bool s_ravenLooked;
        static float s_flipped;
        static void LookRaven()
        {
            // The flag is set before the lookup, so a failed lookup is not retried.
            if (s_ravenLooked) return;
            s_ravenLooked = true;
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and loaded prefabs, so a
                // raven is found even when none is in the scene.
                Raven[] all = Resources.FindObjectsOfTypeAll<Raven>();
                // Wybór: pierwszy kruk nie-Munin, inaczej jakikolwiek.
                Raven r = null;
                // The first non-null raven is taken, and a later one replaces it only when the
                // held one is Munin and the new one is not.
                foreach (Raven c in all)
                    if (c != null && (r == null || (!c.m_isMunin && r.m_isMunin))) r = c;
                if (r == null)
                {
                    MagiaLog.Once("odyn.raven",
                        "[Sieć Odyna] nie znaleziono kruka gry – Hugin jako zastępczy kształt",
                        BepInEx.Logging.LogLevel.Warning);
                    return;
                }
                // The private m_visual field is read through reflection; a missing field leaves
                // the placeholder shape.
                s_ravenVisual = AccessTools.Field(typeof(Raven), "m_visual")
                    ?.GetValue(r) as GameObject;
                if (s_ravenVisual != null)
                {
                    Transform rr = r.transform, t = s_ravenVisual.transform;
                    // The model's rotation and offset are expressed relative to the raven root. A
                    // direct child uses its local values instead.
                    s_visualRot = Quaternion.Inverse(rr.rotation) * t.rotation;
                    s_visualPos = Quaternion.Inverse(rr.rotation)
                        * (t.position - rr.position);
                    if (t.parent == rr) { s_visualRot = t.localRotation; s_visualPos = t.localPosition; }
                    // ModelFlip may add a yaw correction. Its size is kept in s_flipped for the
                    // log.
                    float f = MagiaOdynRules.ModelFlip(s_visualRot.eulerAngles.y);
                    if (f != 0f) s_visualRot = Quaternion.Euler(0f, f, 0f) * s_visualRot;
                    s_flipped = f;
                    MagiaLog.Once("odyn.raven.rot",
                        "[Sieć Odyna] model kruka względem korzenia Raven (po korekcie osi +"
                        + s_flipped.ToString("0") + "°): obrót " + s_visualRot.eulerAngles.ToString("F0")
                        + ", przesunięcie " + s_visualPos.ToString("F2"), BepInEx.Logging.LogLevel.Info);
                }
                s_croak = r.m_idleEffect;
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaOdynSite.LookRaven", e); }
        }

        static GameObject MakeHugin(Vector3 at, MagiaOdynSite site)
        {
            LookRaven();
            GameObject h = new GameObject("MR_Hugin");
            h.transform.position = at;
            // Hugin is scaled to 0.45 of the raven model.
            h.transform.localScale = Vector3.one * 0.45f;
            // Wyłączony uchwyt: kopia modelu nie budzi się, zanim zdejmiemy z niej
            // skrypty, kolidery i ciała fizyczne.
            GameObject holder = new GameObject("MR_HuginHolder");
            holder.SetActive(false);
            try
            {
                if (s_ravenVisual != null)
                {
                    // The scripts, colliders and rigidbodies are removed while still under the
                    // inactive holder. The copy is a static visual that cannot collide.
                    GameObject v = UnityEngine.Object.Instantiate(s_ravenVisual, holder.transform);
                    foreach (MonoBehaviour mb in v.GetComponentsInChildren<MonoBehaviour>(true))
                        UnityEngine.Object.DestroyImmediate(mb);
                    foreach (Collider c in v.GetComponentsInChildren<Collider>(true))
                        UnityEngine.Object.DestroyImmediate(c);
                    foreach (Rigidbody rb in v.GetComponentsInChildren<Rigidbody>(true))
                        UnityEngine.Object.DestroyImmediate(rb);
                    // The copy is moved onto the Hugin root keeping local values, then given the
                    // recorded pose. The holder is destroyed in finally.
                    v.transform.SetParent(h.transform, false);
                    // Obrót modelu względem korzenia Raven.
                    v.transform.localPosition = s_visualPos;
                    v.transform.localRotation = s_visualRot;
                    // Root motion is turned off so animations cannot move the model away from the
                    // stone top.
                    foreach (Animator a in v.GetComponentsInChildren<Animator>(true))
                        a.applyRootMotion = false;
                    v.SetActive(true);
                }
                else
                {
                    // Without a raven model, a small black capsule without a collider stands in.
                    GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                    UnityEngine.Object.DestroyImmediate(body.GetComponent<Collider>());
                    body.transform.SetParent(h.transform, false);
                    body.transform.localScale = new Vector3(0.25f, 0.2f, 0.25f);
                    body.transform.localPosition = Vector3.up * 0.2f;
                    Renderer br = body.GetComponent<Renderer>();
                    if (br != null) br.material.color = Color.black;
                }
            }
            finally { UnityEngine.Object.Destroy(holder); }
            // Dotyk: trigger na warstwie piece_nonsolid dla Hover/Interact.
            GameObject touch = new GameObject("Dotyk");
            touch.transform.SetParent(h.transform, false);
            touch.transform.localPosition = Vector3.up * 0.35f;
            // The layer is set only if piece_nonsolid exists. The trigger box carries
            // MagiaOdynHugin pointing back at this site.
            int pnsLayer = LayerMask.NameToLayer("piece_nonsolid");
            if (pnsLayer >= 0) touch.layer = pnsLayer;
            BoxCollider col = touch.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = new Vector3(0.7f, 0.8f, 0.7f);
            touch.AddComponent<MagiaOdynHugin>().Site = site;
            return h;
        }

        GameObject MakeVortex()
        {
            MagiaGlyphWorld gw = GetComponent<MagiaGlyphWorld>();
            // Diameter follows the glyph size, assuming 1.5 without a glyph.
            float diameter = MagiaOdynRules.VortexDiameter(gw != null ? gw.Size : 1.5f);
            GameObject wir = new GameObject("MR_WirOdyna");
            Vector3 outward = -transform.forward; // twarz pentagramu
            // The vortex sits 0.06 m in front of the pentagram's face with the pentagram's
            // rotation.
            wir.transform.SetPositionAndRotation(transform.position + outward * 0.06f, transform.rotation);
            try
            {
                GameObject a = MagiaOdynPortalFx.Make(wir.transform, diameter, VortexColor, false);
                GameObject glowObj = new GameObject("Blask");
                glowObj.transform.SetParent(wir.transform, false);
                glowObj.transform.localPosition = new Vector3(0f, 0f, -0.3f);
                Light g = MagiaGraphics.Track(glowObj.AddComponent<Light>());
                g.type = LightType.Point;
                g.shadows = LightShadows.None;
                // Light range is 1.6 times the diameter clamped to 1.5–5 m; a 2 m vortex gives 3.2
                // m.
                g.range = Mathf.Clamp(diameter * 1.6f, 1.5f, 5f);
                g.intensity = 1.2f;
                g.color = VortexColor;
                MagiaLog.Once("odyn.vortex.place", "[Sieć Odyna] wir na pentagramie: średnica "
                    + diameter.ToString("0.00") + " m, cząstki portalu " + (a != null ? "tak" : "nie")
                    + ", rozpiętość portalu " + MagiaOdynPortalFx.Extent.ToString("0.00") + " m",
                    BepInEx.Logging.LogLevel.Info);
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaOdynSite.MakeVortex", e); }
            return wir;
        }
    }
}
