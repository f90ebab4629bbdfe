/*
 * Runs a networked alchemy cauldron whose shared state lives in the network view's ZDO. Only the
 * ZDO owner changes it, moving through the states 0 empty, 1 brewing, 2 ready, 3 reserved and 4
 * dispensing. A player who starts a brew first asks for a reservation, keyed by a nonce. Once
 * reserved, the player takes ingredients plus either Essence or charged flow and sends a payment
 * manifest, which the owner checks before brewing starts. Collecting the result uses a pickup id,
 * a delivery, and a confirmation that the client resends. The client tracks its own phase in
 * `_faza` and retries every 1.5 s. It writes a refund record into player custom data before
 * paying, so that status queries to the owner can later return or discard that payment. `Update`
 * runs the owner tick, then the client tick, and refreshes visuals only when the local player is
 * near.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    // Kociołek alchemiczny jako własny element budowli.
    //
    // Wymaga ognia pod spodem; kręgi Kenaz/Fehu przyspieszają warzenie.
    // Stan liczy właściciel ZDO.
    //
    // STAN (m_nview.GetZDO(), int "mr_kot943_stan"):
    //   0 pusty  1 warzy  2 gotowy do odbioru  3 rezerwacja  4 wydawanie
    public sealed class MagiaKociolek944 : MonoBehaviour, Interactable, Hoverable
    {
        // Przepływ zamiast 1 Esencji przy warzeniu bez Esencji (V1). Domyślnie 200 Y.
        static ConfigEntry<float> s_flow;

        /// <summary>
        /// Binds the admin-only setting for how much flow replaces one Essence, then lets the two
        /// companion classes bind their own settings from the same file. Any exception is logged
        /// and swallowed. With a null config nothing is bound and `s_flow` stays null, so
        /// `FlowRate` falls back to 200.
        /// </summary>
        internal static void BindFlow(BepInEx.Configuration.ConfigFile cfg)
        {
            if (cfg == null) return;
            try
            {
                // The default of 200 matches the fallback in `FlowRate`, which also replaces a
                // zero or negative configured value with 200.
                s_flow = cfg.Bind("15 - Dekoracje runiczne", "KociolekPrzeplywZaEsencjeV1", 200f,
                    new BepInEx.Configuration.ConfigDescription("Przepływ (Y) zamiast 1 Esencji przy warzeniu, gdy brak Esencji. Synchronizowane z serwera (admin). V1.", null,
                        new ConfigurationManagerAttributes { IsAdminOnly = true }));
                MagiaEnergyKociolek953.Bind(cfg);
                MagiaKociolek955.Bind(cfg);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek944.BindFlow", e); }
        }
        /// <summary>
        /// Network view of this piece. Its ZDO holds every shared value of the cauldron, and each
        /// handler that writes that ZDO first checks `IsOwner`, so peers that do not own it only
        /// read.
        /// </summary>
        ZNetView _nv;
        Transform _haveFire;
        Transform _water;
        Transform _bubbles;
        Transform _steam;
        Transform _iconBill;     // dziecko nad kociołkiem z ikoną przepisu
        Renderer _waterRend;     // oryginalny plane „Waterplane"
        ParticleSystem _psBubbles, _psSteam;
        Light _light;            // „Point light" kociołka
        SpriteRenderer _iconRend;
        /// <summary>
        /// Set back onto the renderer in `BindParts` so this cauldron tints its own copy.
        /// `OnDestroy` destroys it together with the component.
        /// </summary>
        Material _waterMat;      // kopia materiału wody
        /// <summary>
        /// Earliest `Time.time` of the next visual refresh; `Update` spaces refreshes 0.25 s apart.
        /// </summary>
        float _nextVis;
        int _lastStan = -1, _lastId = -1;

        /// <summary>
        /// Client-side phase of the local player's own brew at this cauldron. It is separate from
        /// the ZDO state, which only the owner writes, and is checked against every reply so stale
        /// answers are dropped.
        /// </summary>
        Faza _faza;
        /// <summary>
        /// Batch number handed out by the owner in the reservation answer. It stays 0 while the
        /// request is pending and is reset to 0 when the brew ends or is cancelled.
        /// </summary>
        long _myBatch;
        /// <summary>
        /// Pickup id in flight for this player, 0 when none. `Interact` allows only one at a time,
        /// and `TickClient` resends the request until an answer clears it.
        /// </summary>
        long _myTake;
        /// <summary>
        /// Pickup whose bottles are already in the inventory but whose confirmation the owner has
        /// not yet applied. It is resent until the ZDO no longer shows that pickup pending.
        /// </summary>
        long _givenTake;
        int _myPick;
        int _myNeed;
        /// <summary>
        /// Flow in Y that must be charged when paying with flow; 0 for Essence payment.
        /// </summary>
        float _myCost;
        MagiaKociolek953Rules.Pay _myPay;
        /// <summary>
        /// Reservation deadline in world seconds, as given by the owner. Flow charging is abandoned
        /// one second before it.
        /// </summary>
        double _myUntil;
        /// <summary>
        /// Retry timer and counter shared by the reservation-wait and payment-confirmation phases;
        /// each phase resets them on entry.
        /// </summary>
        float _retryAt;
        int _retries;
        float _takeRetryAt;
        int _takeRetries;
        int _givenId;
        float _givenRetryAt;
        int _givenRetries;
        /// <summary>
        /// Id of the reservation request. The owner echoes it back because no batch number exists
        /// until the owner accepts.
        /// </summary>
        long _myNonce;
        /// <summary>
        /// Cauldron UID reported by the owner. Together with the batch it keys the refund records
        /// and the status queries for this payment.
        /// </summary>
        long _myUid;
        int _myEss;
        /// <summary>
        /// Next time `TickRefunds` may run; it runs every 2 s, and setting it to 0 forces an
        /// immediate pass.
        /// </summary>
        float _statusAt;
        /// <summary>
        /// Essence actually removed for the current payment, kept apart from ingredients so
        /// `RefundPlan` can return both.
        /// </summary>
        int _paidEss;
        bool _boost;
        /// <summary>
        /// Moment the client first saw its reservation missing from the ZDO while charging flow, or
        /// -1. It gives a 3 s grace before the brew is cancelled.
        /// </summary>
        float _lostAt = -1f;
        /// <summary>
        /// Ingredient stacks actually removed in the current payment attempt. They go into the
        /// manifest, the refund record and `RefundItems`, and are cleared after each settled or
        /// refunded attempt.
        /// </summary>
        readonly List<KeyValuePair<string, int>> _paidItems = new List<KeyValuePair<string, int>>();
        float _extAt = -1f;
        float _boostAt = -1f;

        /// <summary>
        /// Seeded from the clock and incremented atomically in `NextId`, so each id made in this
        /// process gets a different counter value.
        /// </summary>
        static long s_nonce = DateTime.UtcNow.Ticks;
        /// <summary>
        /// Random source used for new cauldron UIDs and the mortar bonus roll, seeded from a fresh
        /// GUID hash.
        /// </summary>
        static readonly System.Random s_rng = new System.Random(Guid.NewGuid().GetHashCode());
        /// <summary>
        /// While true, the legacy reservation and payment handlers reply with a refusal at once;
        /// clients reserve and pay through the 955 handlers.
        /// </summary>
        static readonly bool K5Only = true;

        /// <summary>
        /// Client phases: idle, waiting for the reservation answer, paying (charging flow or taking
        /// items), and waiting for the owner to confirm payment.
        /// </summary>
        enum Faza { Nic = 0, CzekamNaRezerwacje = 1, Place = 2, CzekamNaPotwierdzenie = 3 }

        /// <summary>
        /// Registers every handler on each instance, because any peer may own the ZDO. Owner
        /// handlers return early on non-owners, and client handlers filter by their own ids.
        /// Nothing is registered when the view is missing or invalid.
        /// </summary>
        void Awake()
        {
            _nv = GetComponent<ZNetView>();
            BindParts();
            try
            {
                if (_nv != null && _nv.IsValid())
                {
                    _nv.Register<ZPackage>("MR_Koc953Rez", RPC_ReserveOwner);
                    _nv.Register<ZPackage>("MR_Koc953Zaplacone", RPC_PaidOwner);
                    _nv.Register<ZPackage>("MR_Koc953Anuluj", RPC_CancelOwner);
                    _nv.Register<ZPackage>("MR_Koc953Odbior", RPC_TakeOwner);
                    _nv.Register<ZPackage>("MR_Koc953Wydane", RPC_GivenOwner);
                    _nv.Register<ZPackage>("MR_Koc953WydanieNie", RPC_GiveFailOwner);
                    _nv.Register<ZPackage>("MR_Koc953RezOk", RPC_ReservedClient);
                    _nv.Register<ZPackage>("MR_Koc953ZaplaconeOk", RPC_PaidAckClient);
                    _nv.Register<ZPackage>("MR_Koc953Wydaj", RPC_GiveClient);
                    _nv.Register<ZPackage>("MR_Koc953Stan", RPC_StatusOwner);
                    _nv.Register<ZPackage>("MR_Koc953StanOdp", RPC_StatusClient);

                    // === V955 numeracja + moździerz + regał alchemika ===
                    _nv.Register<ZPackage>("MR_Koc955Rez", RPC_Reserve955);
                    _nv.Register<ZPackage>("MR_Koc955RezOk", RPC_Reserved955);
                    _nv.Register<ZPackage>("MR_Koc955Zaplacone", RPC_Paid955);
                    _nv.Register<ZPackage>("MR_Koc955ZaplaconeOk", RPC_PaidAck955);
                    _nv.Register<ZPackage>("MR_Koc955Stan", RPC_Status955);
                    _nv.Register<ZPackage>("MR_Koc955StanOdp", RPC_StatusAns955);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek951.Register", e); }
        }

        // Numer lokalnego gracza (0, gdy go nie ma).
        static long MyPid()
        {
            try
            {
                Player p = Player.m_localPlayer;
                // Returns 0 when there is no local player, as on a dedicated server, so ids built
                // from it are still made.
                return p != null ? p.GetPlayerID() : 0L;
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.Pid", e); return 0L; }
        }

        /// <summary>
        /// Builds a fresh id from the local player id and the next process-wide counter value. It
        /// is used both for reservation nonces and for pickup ids.
        /// </summary>
        static long NextId() { return MagiaKociolek953Rules.NewId(MyPid(), System.Threading.Interlocked.Increment(ref s_nonce)); }

        /// <summary>
        /// Reads a long from the ZDO. It returns 0 when the view is invalid, which the rules treat
        /// the same as an unset key.
        /// </summary>
        long ZL(string k)
        {
            ZDO z = Z();
            return z != null ? z.GetLong(k, 0L) : 0L;
        }

        // Pakiet z wartości (long, int, bool, float) w kolejności podania.
        static ZPackage Pk(params object[] a)
        {
            ZPackage p = new ZPackage();
            // Only long, int, bool and float are written; any other argument is silently skipped.
            // The receiver's Read calls must therefore match argument types exactly: `Pk(batch,
            // false, 0L)` writes long, bool, long, while a bare `0` would write an int.
            foreach (object o in a)
            {
                if (o is long) p.Write((long)o);
                else if (o is int) p.Write((int)o);
                else if (o is bool) p.Write((bool)o);
                else if (o is float) p.Write((float)o);
            }
            return p;
        }

        // Wiadomość kociołka bez nazwisk graczy.
        static void Log953(string m)
        {
            // Messages carry batch, pickup and recipe numbers only, no player names.
            if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogInfo("Kociołek 953: " + m);
        }

        /// <summary>
        /// Sets the state and, when returning to empty, wipes the batch data, payer, paid flag,
        /// nonce, sender, progress, tick, bonus and payment type. The pickup keys are cleared for
        /// any state, so `ClearBatch(z, 2)` keeps recipe and progress and the brew stays
        /// collectable. The sequence counter, UID, deadlines and ledgers are left alone.
        /// </summary>
        void ClearBatch(ZDO z, int stan)
        {
            z.Set("mr_kot943_stan", stan);
            if (stan == 0)
            {
                z.Set("mr_kot943_id", 0);
                z.Set("mr_koc953_partia", 0L);
                z.Set("mr_koc953_gracz", 0L);
                z.Set("mr_koc953_zaplacona", 0);
                z.Set("mr_koc953_odbior_ostatni", 0L);
                z.Set("mr_koc955_nonce", 0L);
                z.Set("mr_koc955_nadawca", 0L);
                z.Set("mr_koc955_postep", 0f);
                z.Set("mr_koc955_takt", 0L);
                z.Set("mr_koc955_premia", 0);
                z.Set("mr_koc955_zaplata", 0);
            }
            z.Set("mr_koc953_odbior", 0L);
            z.Set("mr_koc953_odbior_gracz", 0L);
        }

        /// <summary>
        /// Legacy reservation entry point, answered only by the owner.
        /// </summary>
        void RPC_ReserveOwner(long sender, ZPackage p)
        {
            try
            {
                if (_nv == null || !_nv.IsOwner()) return;
                ZDO z = Z();
                if (z == null) return;
                long batch = p.ReadLong();
                int recipe = p.ReadInt();
                long player = p.ReadLong();
                float eta = p.ReadSingle();
                double now = WorldNow();
                // While `K5Only` is set the requester gets a refusal with a zero deadline and the
                // ZDO is not touched.
                if (K5Only)
                {
                    _nv.InvokeRPC(sender, "MR_Koc953RezOk", Pk(batch, false, 0L));
                    return;
                }
                var d = MagiaKociolek953Rules.OwnerReserve(Stan, ZL("mr_koc953_partia"), ZL("mr_koc953_rez_do"), now, HasFire(), recipe, batch);
                long until = ZL("mr_koc953_rez_do");
                if (d == MagiaKociolek953Rules.Answer.Przyjeta)
                {
                    until = (long)Math.Ceiling(now + MagiaKociolek953Rules.ReserveTtl(eta));
                    z.Set("mr_kot943_stan", 3);
                    z.Set("mr_kot943_id", recipe);
                    z.Set("mr_koc953_partia", batch);
                    z.Set("mr_koc953_gracz", player);
                    z.Set("mr_koc953_rez_do", until);
                    z.Set("mr_koc953_zaplacona", 0);
                    Log953("rezerwacja partii " + batch + " (przepis " + recipe + ") do " + until);
                }
                _nv.InvokeRPC(sender, "MR_Koc953RezOk", Pk(batch, d != MagiaKociolek953Rules.Answer.Odmowa, until));
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.Reserve", e); }
        }

        /// <summary>
        /// Legacy payment entry point; with `K5Only` set it answers refusal before reading any
        /// ledger.
        /// </summary>
        void RPC_PaidOwner(long sender, ZPackage p)
        {
            try
            {
                if (_nv == null || !_nv.IsOwner()) return;
                ZDO z = Z();
                if (z == null) return;
                long batch = p.ReadLong();
                long partia = p.ReadLong();
                if (K5Only)
                {
                    _nv.InvokeRPC(sender, "MR_Koc953ZaplaconeOk", Pk(batch, false));
                    return;
                }
                string ok = z.GetString("mr_koc953_oplacone", "");
                string iluz = z.GetString("mr_koc953_uniewaznione", "");
                var d = MagiaKociolek953Rules.OwnerPaid(Stan, ZL("mr_koc953_partia"), ZL("mr_koc953_gracz"), ZL("mr_koc953_rez_do"), WorldNow(), batch, partia, MagiaKociolek953Rules.LedgerHas(ok, batch), MagiaKociolek953Rules.LedgerHas(iluz, batch));
                if (d == MagiaKociolek953Rules.Answer.Odmowa && batch != 0L) z.Set("mr_koc953_uniewaznione", MagiaKociolek953Rules.LedgerAdd(iluz, batch));
                if (d == MagiaKociolek953Rules.Answer.Przyjeta)
                {
                    z.Set("mr_koc953_oplacone", MagiaKociolek953Rules.LedgerAdd(ok, batch));
                    z.Set("mr_kot943_stan", 1);
                    z.Set("mr_kot943_start", (long)WorldNow());
                    z.Set("mr_koc953_zaplacona", 1);
                    Log953("zapłata potwierdzona, partia " + batch + " warzy");
                }
                _nv.InvokeRPC(sender, "MR_Koc953ZaplaconeOk", Pk(batch, d != MagiaKociolek953Rules.Answer.Odmowa));
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.Paid", e); }
        }

        /// <summary>
        /// Sent by `CancelMine`. The rules accept only when the cancel matches the batch and state
        /// currently stored; then the cauldron is emptied. No reply is sent either way.
        /// </summary>
        void RPC_CancelOwner(long sender, ZPackage p)
        {
            try
            {
                if (_nv == null || !_nv.IsOwner()) return;
                ZDO z = Z();
                if (z == null) return;
                long batch = p.ReadLong();
                if (MagiaKociolek953Rules.OwnerCancel(Stan, ZL("mr_koc953_partia"), batch))
                {
                    ClearBatch(z, 0);
                    Log953("rezerwacja partii " + batch + " anulowana");
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.Cancel", e); }
        }

        /// <summary>
        /// Owner side of a pickup request. The rules weigh the current state, the pickup already in
        /// progress, its deadline, the request id, and whether that id is in the invalidated
        /// ledger. A reply is sent for every request, carrying the recipe id or 0 on refusal, plus
        /// the stored pickup deadline.
        /// </summary>
        void RPC_TakeOwner(long sender, ZPackage p)
        {
            try
            {
                if (_nv == null || !_nv.IsOwner()) return;
                ZDO z = Z();
                if (z == null) return;
                long take = p.ReadLong();
                long player = p.ReadLong();
                double now = WorldNow();
                var d = MagiaKociolek953Rules.OwnerTake(Stan, ZL("mr_koc953_odbior"), ZL("mr_koc953_odbior_do"), now, take, MagiaKociolek953Rules.LedgerHas(z.GetString("mr_koc953_odbior_niewazne", ""), take));
                int recipeId = Id;
                if (d == MagiaKociolek953Rules.Answer.Przyjeta)
                {
                    // Accepted: the cauldron moves to dispensing and remembers the pickup id and
                    // the player, so only that pickup's confirmation can empty it.
                    z.Set("mr_kot943_stan", 4);
                    z.Set("mr_koc953_odbior", take);
                    z.Set("mr_koc953_odbior_gracz", player);
                    // The pickup is open for 20 s, rounded up to a whole second: at now = 1000.3
                    // the deadline is `Ceiling(1020.3)` = 1021.
                    z.Set("mr_koc953_odbior_do", (long)Math.Ceiling(now + 20d));
                    // A newly accepted pickup drops any earlier expired one, so late confirmations
                    // can only match the latest.
                    z.Set("mr_koc953_odbior_ostatni", 0L);
                    Log953("odbiór " + take + " oczekuje (przepis " + recipeId + ")");
                }
                // The deadline is read after the writes above, so an accepted answer carries the
                // new deadline and a refusal carries whatever is already stored.
                _nv.InvokeRPC(sender, "MR_Koc953Wydaj", Pk(take, d == MagiaKociolek953Rules.Answer.Odmowa ? 0 : recipeId, ZL("mr_koc953_odbior_do")));
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.Take", e); }
        }

        /// <summary>
        /// Confirmation that the requester's inventory got the bottles. It empties the cauldron
        /// either for the current pickup in state 4, or for a pickup that already expired back to
        /// ready and was remembered in `mr_koc953_odbior_ostatni` by `TickState`. Anything else is
        /// ignored.
        /// </summary>
        void RPC_GivenOwner(long sender, ZPackage p)
        {
            try
            {
                if (_nv == null || !_nv.IsOwner()) return;
                ZDO z = Z();
                if (z == null) return;
                long take = p.ReadLong();
                if (MagiaKociolek953Rules.OwnerGiven(Stan, ZL("mr_koc953_odbior"), take))
                {
                    ClearBatch(z, 0);
                    Log953("odbiór " + take + " potwierdzony");
                }
                else if (MagiaKociolek953Rules.OwnerGivenLate(Stan, ZL("mr_koc953_odbior_ostatni"), take))
                {
                    ClearBatch(z, 0);
                    // Written after `ClearBatch(z, 0)`, which already zeroes this key; the
                    // late-pickup marker is thus cleared on this path too.
                    z.Set("mr_koc953_odbior_ostatni", 0L);
                    Log953("odbiór " + take + " potwierdzony po terminie – wywar był wydany");
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.Given", e); }
        }

        /// <summary>
        /// The requester could not take the delivery. The pickup id goes into the invalidated
        /// ledger so a resend of the same id is refused, and the cauldron returns to ready with its
        /// brew kept.
        /// </summary>
        void RPC_GiveFailOwner(long sender, ZPackage p)
        {
            try
            {
                if (_nv == null || !_nv.IsOwner()) return;
                ZDO z = Z();
                if (z == null) return;
                long take = p.ReadLong();
                if (MagiaKociolek953Rules.OwnerGiveFail(Stan, ZL("mr_koc953_odbior"), take))
                {
                    z.Set("mr_koc953_odbior_niewazne", MagiaKociolek953Rules.LedgerAdd(z.GetString("mr_koc953_odbior_niewazne", ""), take));
                    ClearBatch(z, 2);
                    Log953("odbiór " + take + " nieudany – wywar zostaje");
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.GiveFail", e); }
        }

        /// <summary>
        /// Legacy status query for a refund record. If the answer is a refund and the batch is not
        /// yet invalidated, it is invalidated so a payment arriving afterwards is refused. A
        /// cauldron still reserved for that batch is emptied.
        /// </summary>
        void RPC_StatusOwner(long sender, ZPackage p)
        {
            try
            {
                if (_nv == null || !_nv.IsOwner()) return;
                ZDO z = Z();
                if (z == null) return;
                long batch = p.ReadLong();
                string iluz = z.GetString("mr_koc953_uniewaznione", "");
                MagiaKociolek953Rules.Status d = MagiaKociolek953Rules.OwnerStatus(Stan, ZL("mr_koc953_partia"), ZL("mr_koc953_rez_do"), WorldNow(),
                    MagiaKociolek953Rules.LedgerHas(z.GetString("mr_koc953_oplacone", ""), batch),
                    MagiaKociolek953Rules.LedgerHas(iluz, batch), batch);
                if (d == MagiaKociolek953Rules.Status.Zwrot && batch != 0L && !MagiaKociolek953Rules.LedgerHas(iluz, batch))
                {
                    z.Set("mr_koc953_uniewaznione", MagiaKociolek953Rules.LedgerAdd(iluz, batch));
                    if (ZL("mr_koc953_partia") == batch && Stan == 3) ClearBatch(z, 0);
                    Log953("partia " + batch + " bez zapłaty u właściciela – unieważniona, gracz dostaje zwrot");
                }
                _nv.InvokeRPC(sender, "MR_Koc953StanOdp", Pk(batch, (int)d));
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.Status", e); }
        }

        /// <summary>
        /// Brewing seconds accumulated so far, kept in the ZDO as a float and advanced by the owner
        /// in `TickState`.
        /// </summary>
        float Progress()
        {
            ZDO z = Z();
            return z != null ? z.GetFloat("mr_koc955_postep", 0f) : 0f;
        }

        /// <summary>
        /// Owner side of a reservation. The UID is created first so even a refusal carries it. The
        /// rules check state, the stored nonce, the deadline, fire, whether the recipe exists, its
        /// minimum level against the current level, and the incoming nonce.
        /// </summary>
        void RPC_Reserve955(long sender, ZPackage p)
        {
            try
            {
                if (_nv == null || !_nv.IsOwner()) return;
                ZDO z = Z();
                if (z == null) return;
                long nonce = p.ReadLong();
                int recipe = p.ReadInt();
                long player = p.ReadLong();
                float eta = p.ReadSingle();
                double now = WorldNow();
                if (z.GetLong("mr_koc955_uid", 0L) == 0L) z.Set("mr_koc955_uid", MagiaKociolek955Rules.NewUid(s_rng));
                MagiaKociolek944Recipe rec;
                bool known = MagiaKociolek944Catalog.TryGet(recipe, out rec);
                // An unknown recipe is given level 99, which the level check cannot meet.
                var d = MagiaKociolek955Rules.OwnerReserve(Stan, ZL("mr_koc955_nonce"), ZL("mr_koc953_rez_do"), now, HasFire(), known, known ? rec.MinLevel : 99, Level(), nonce);
                long until = ZL("mr_koc953_rez_do");
                // Starts as the stored batch, so an answer that is neither accepted nor refused,
                // such as a repeated nonce, returns the batch already reserved.
                long batch = ZL("mr_koc953_partia");
                if (d == MagiaKociolek955Rules.Answer.Przyjeta)
                {
                    // Accepted: the next sequence number becomes the batch number and is stored
                    // back as the new sequence value.
                    batch = MagiaKociolek955Rules.NextSeq(ZL("mr_koc955_seq"));
                    // The reservation lifetime comes from the requester's flow-charging estimate,
                    // which is 0 for Essence payment.
                    until = (long)Math.Ceiling(now + MagiaKociolek953Rules.ReserveTtl(eta));
                    z.Set("mr_koc955_seq", batch);
                    z.Set("mr_kot943_stan", 3);
                    z.Set("mr_kot943_id", recipe);
                    z.Set("mr_koc953_partia", batch);
                    z.Set("mr_koc953_gracz", player);
                    z.Set("mr_koc955_nonce", nonce);
                    // The sender's peer id is stored so `OwnerVerify` can compare it with whoever
                    // sends the payment.
                    z.Set("mr_koc955_nadawca", sender);
                    z.Set("mr_koc953_rez_do", until);
                    z.Set("mr_koc953_zaplacona", 0);
                    z.Set("mr_koc955_postep", 0f);
                    z.Set("mr_koc955_takt", 0L);
                    z.Set("mr_koc955_premia", 0);
                    Log953("rezerwacja: partia nr " + batch + " (przepis " + recipe + ", poziom " + Level() + ") do " + until);
                }
                // Only an explicit refusal counts as failure; the batch field is then sent as 0.
                bool ok = d != MagiaKociolek955Rules.Answer.Odmowa;
                _nv.InvokeRPC(sender, "MR_Koc955RezOk", Pk(nonce, ok, ok ? batch : 0L, until, z.GetLong("mr_koc955_uid", 0L)));
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek955.Reserve", e); }
        }

        /// <summary>
        /// Client side of the reservation answer. Answers for another nonce, or arriving outside
        /// the waiting phase, are dropped. A refusal, a non-positive batch or a zero UID ends the
        /// attempt with a message.
        /// </summary>
        void RPC_Reserved955(long sender, ZPackage p)
        {
            try
            {
                long nonce = p.ReadLong();
                bool ok = p.ReadBool();
                long batch = p.ReadLong();
                long until = p.ReadLong();
                long uid = p.ReadLong();
                if (nonce != _myNonce || _faza != Faza.CzekamNaRezerwacje) return;
                if (!ok || batch <= 0L || uid == 0L)
                {
                    Msg(MagiaLang.Tr("Kociołek jest zajęty, nie ma ognia albo przepis wymaga regału alchemika."));
                    ResetClient();
                    return;
                }
                _myBatch = batch;
                _myUid = uid;
                OnReserved(until);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek955.Reserved", e); }
        }

        /// <summary>
        /// Payment manifest. The write order must stay exactly as `RPC_Paid955` reads it: uid,
        /// batch, player, recipe, pay kind, Essence, flow cost, item count, then name/count pairs.
        /// A null prefab name is sent as empty text.
        /// </summary>
        ZPackage PaidPk()
        {
            ZPackage p = new ZPackage();
            p.Write(_myUid);
            p.Write(_myBatch);
            p.Write(MyPid());
            p.Write(_myPick);
            p.Write((int)_myPay);
            p.Write(_myEss);
            p.Write(_myCost);
            p.Write(_paidItems.Count);
            foreach (KeyValuePair<string, int> kv in _paidItems)
            {
                p.Write(kv.Key ?? "");
                p.Write(kv.Value);
            }
            return p;
        }

        /// <summary>
        /// Distance from this cauldron to the sending peer's reference position. When the sender is
        /// this session, the local player's position is used. It returns -1 when neither is known.
        /// </summary>
        float SenderDist(long sender)
        {
            try
            {
                if (ZNet.instance == null) return -1f;
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer != null) return Vector3.Distance(peer.m_refPos, transform.position);
                if (sender == ZDOMan.GetSessionID() && Player.m_localPlayer != null)
                    return Vector3.Distance(Player.m_localPlayer.transform.position, transform.position);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek955.Dist", e); }
            return -1f;
        }

        /// <summary>
        /// Owner check of a payment manifest. Only a manifest passing `OwnerVerify` starts brewing.
        /// A repeat of an already paid batch is confirmed again without brewing twice. Any other
        /// result frees the reservation if it still belongs to the manifest's batch.
        /// </summary>
        void RPC_Paid955(long sender, ZPackage p)
        {
            try
            {
                if (_nv == null || !_nv.IsOwner()) return;
                ZDO z = Z();
                if (z == null) return;
                var m = new MagiaKociolek955Rules.Manifest
                {
                    Uid = p.ReadLong(),
                    Batch = p.ReadLong(),
                    Pid = p.ReadLong(),
                    Pick = p.ReadInt(),
                    Pay = p.ReadInt(),
                    Essence = p.ReadInt(),
                    Flow = p.ReadSingle()
                };
                int count = p.ReadInt();
                // A count below 0 or above 32 reads no pairs, so the check sees an empty item list
                // instead of reading past the package.
                if (count < 0 || count > 32) count = 0;
                for (int i = 0; i < count; i++)
                {
                    string prefab = p.ReadString();
                    int n = p.ReadInt();
                    m.Items.Add(new KeyValuePair<string, int>(prefab, n));
                }
                long uid = z.GetLong("mr_koc955_uid", 0L);
                MagiaKociolek944Recipe rec;
                bool known = MagiaKociolek944Catalog.TryGet(m.Pick, out rec);
                string paid = z.GetString("mr_koc955_oplacone", "");
                // A batch found in the paid ranges makes this a repeat of an earlier accepted
                // payment.
                bool already = MagiaKociolek955Rules.InRanges(paid, m.Batch);
                // Flow the owner expects for this recipe at its own configured rate, compared with
                // the flow the manifest claims.
                float flow = MagiaKociolek953Rules.FlowCost(MagiaKociolek944Rules.EssenceOf(m.Pick), FlowRate());
                var check = MagiaKociolek955Rules.OwnerVerify(m, uid, Stan, ZL("mr_koc953_partia"), ZL("mr_koc953_gracz"), ZL("mr_koc955_nadawca"), ZL("mr_koc953_rez_do"), WorldNow(), Id, already, sender, rec, known, flow, SenderDist(sender));
                if (check == MagiaKociolek955Rules.Check.Ok)
                {
                    // The batch joins the paid ranges before brewing starts, so a resent manifest
                    // is recognised as a repeat.
                    z.Set("mr_koc955_oplacone", MagiaKociolek955Rules.AddRange(paid, m.Batch));
                    z.Set("mr_kot943_stan", 1);
                    z.Set("mr_kot943_start", (long)WorldNow());
                    // Progress restarts from 0, with the tick at the start time that `TickState`
                    // measures elapsed time from.
                    z.Set("mr_koc955_takt", (long)WorldNow());
                    z.Set("mr_koc955_postep", 0f);
                    z.Set("mr_koc953_zaplacona", 1);
                    z.Set("mr_koc955_zaplata", m.Pay);
                    // The mortar bonus is rolled once per accepted payment, using the mortar
                    // extension bit, whether the recipe yields Essence, the configured chance and
                    // one random draw. `GiveBottles` adds it to the output.
                    int bonus = MagiaKociolek955Rules.MortarBonus(Ext(4), MagiaKociolek944Rules.IsEssenceRecipe(m.Pick), MagiaKociolek955.MortarChance, s_rng.NextDouble());
                    z.Set("mr_koc955_premia", bonus);
                    Log953("zapłata partii nr " + m.Batch + " sprawdzona (manifest, gracz, nadawca, przepis, składniki, " + (m.Pay == 2 ? "przepływ" : "Esencja") + ") – warzy" + (bonus > 0 ? ", moździerz +1" : ""));
                }
                else if (check != MagiaKociolek955Rules.Check.Powtorka)
                {
                    // The reservation is cleared only when the manifest names this cauldron's UID
                    // and the currently reserved batch, so a stray manifest cannot free another
                    // player's reservation.
                    if (m.Uid == uid && m.Batch != 0L && m.Batch == ZL("mr_koc953_partia") && Stan == 3) ClearBatch(z, 0);
                    if (MagiaRunicznaPlugin.Log != null)
                        MagiaRunicznaPlugin.Log.LogWarning("Kociołek 955: zapłata partii nr " + m.Batch + " odrzucona – " + check + " (nadawca " + sender + ")");
                }
                // A repeat counts as success, so a client whose earlier confirmation was lost can
                // still finish.
                bool ok = check == MagiaKociolek955Rules.Check.Ok || check == MagiaKociolek955Rules.Check.Powtorka;
                _nv.InvokeRPC(sender, "MR_Koc955ZaplaconeOk", Pk(m.Uid, m.Batch, ok));
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek955.Paid", e); }
        }

        /// <summary>
        /// Client side of the payment answer. It is accepted only for this player's UID and batch
        /// while waiting for confirmation.
        /// </summary>
        void RPC_PaidAck955(long sender, ZPackage p)
        {
            try
            {
                long uid = p.ReadLong();
                long batch = p.ReadLong();
                bool ok = p.ReadBool();
                if (uid != _myUid || batch != _myBatch || _faza != Faza.CzekamNaPotwierdzenie) return;
                OnPaidAnswer(ok);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek955.PaidAck", e); }
        }

        /// <summary>
        /// Owner answer to a refund-record query. A query naming another cauldron UID gets no reply
        /// at all. An unpaid batch still reserved here is closed, so the player's refund cannot
        /// coexist with a later brew.
        /// </summary>
        void RPC_Status955(long sender, ZPackage p)
        {
            try
            {
                if (_nv == null || !_nv.IsOwner()) return;
                ZDO z = Z();
                if (z == null) return;
                long uid = p.ReadLong();
                long batch = p.ReadLong();
                long myUid = z.GetLong("mr_koc955_uid", 0L);
                bool paid = MagiaKociolek955Rules.InRanges(z.GetString("mr_koc955_oplacone", ""), batch);
                MagiaKociolek953Rules.Status st = MagiaKociolek955Rules.OwnerStatus(myUid, uid, Stan, ZL("mr_koc953_partia"), ZL("mr_koc953_rez_do"), WorldNow(), paid, batch);
                if (uid != myUid) return;
                if (st == MagiaKociolek953Rules.Status.Zwrot && ZL("mr_koc953_partia") == batch && Stan == 3)
                {
                    ClearBatch(z, 0);
                    Log953("partia nr " + batch + " bez zapłaty – rezerwacja zamknięta, gracz dostaje zwrot");
                }
                _nv.InvokeRPC(sender, "MR_Koc955StanOdp", Pk(uid, batch, (int)st));
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek955.Status", e); }
        }

        /// <summary>
        /// Client side of the status answer. The batch currently being paid is skipped, since its
        /// own phase handles it. Paid means the refund record is dropped; refund means the recorded
        /// items and Essence are handed back.
        /// </summary>
        void RPC_StatusAns955(long sender, ZPackage p)
        {
            try
            {
                long uid = p.ReadLong();
                long batch = p.ReadLong();
                MagiaKociolek953Rules.Status st = (MagiaKociolek953Rules.Status)p.ReadInt();
                if (uid == _myUid && batch == _myBatch && _faza != Faza.Nic) return;
                if (st == MagiaKociolek953Rules.Status.Oplacona)
                {
                    DropRefund955(uid, batch);
                    Log953("partia nr " + batch + " była opłacona – zapis zwrotu usunięty");
                }
                else if (st == MagiaKociolek953Rules.Status.Zwrot && PayRefund955(uid, batch, "właściciel nie dostał zapłaty"))
                {
                    Msg(MagiaLang.Tr("Kociołek: zapłata nie dotarła – składniki i Esencja wróciły."));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek955.StatusAns", e); }
        }

        /// <summary>
        /// Refund records are kept in the player's custom data. Unreadable or missing data gives an
        /// empty list.
        /// </summary>
        static List<MagiaKociolek955Rules.Zwrot> LoadRefunds955(Player pl)
        {
            try
            {
                string s;
                if (pl != null && pl.m_customData != null && pl.m_customData.TryGetValue("mr_koc955_zwrot", out s))
                    return MagiaKociolek955Rules.Decode(s);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek955.Load", e); }
            return new List<MagiaKociolek955Rules.Zwrot>();
        }

        /// <summary>
        /// An empty encoding removes the key rather than storing empty text.
        /// </summary>
        static void SaveRefunds955(Player pl, List<MagiaKociolek955Rules.Zwrot> list)
        {
            try
            {
                if (pl == null || pl.m_customData == null) return;
                string s = MagiaKociolek955Rules.Encode(list);
                if (s.Length == 0) pl.m_customData.Remove("mr_koc955_zwrot");
                else pl.m_customData["mr_koc955_zwrot"] = s;
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek955.Save", e); }
        }

        /// <summary>
        /// Written before the payment manifest is sent, so a payment the owner never confirms can
        /// still be returned later. It holds the removed ingredients and the Essence from
        /// `RefundEssence`. Nothing is recorded without a player, a UID or a positive batch.
        /// </summary>
        void RecordRefund955(long uid, long batch, int ess)
        {
            Player pl = Player.m_localPlayer;
            if (pl == null || uid == 0L || batch <= 0L) return;
            List<MagiaKociolek955Rules.Zwrot> list = LoadRefunds955(pl);
            var r = new MagiaKociolek955Rules.Zwrot { Uid = uid, Batch = batch, Ess = ess };
            r.Items.AddRange(_paidItems);
            MagiaKociolek955Rules.Add(list, r);
            SaveRefunds955(pl, list);
        }

        /// <summary>
        /// Saves only when at least one record was removed.
        /// </summary>
        static void DropRefund955(long uid, long batch)
        {
            Player pl = Player.m_localPlayer;
            if (pl == null) return;
            List<MagiaKociolek955Rules.Zwrot> list = LoadRefunds955(pl);
            if (list.RemoveAll(r => r.Uid == uid && r.Batch == batch) > 0) SaveRefunds955(pl, list);
        }

        /// <summary>
        /// Removes and saves the record before handing anything out, so a second answer for the
        /// same batch finds nothing and refunds nothing. It returns false when no record exists.
        /// </summary>
        bool PayRefund955(long uid, long batch, string why)
        {
            Player pl = Player.m_localPlayer;
            if (pl == null) return false;
            List<MagiaKociolek955Rules.Zwrot> list = LoadRefunds955(pl);
            MagiaKociolek955Rules.Zwrot r = list.Find(x => x.Uid == uid && x.Batch == batch);
            if (r == null) return false;
            list.Remove(r);
            SaveRefunds955(pl, list);
            // `RefundPlan` turns the stored stacks and Essence into stacks to hand out; items that
            // do not fit are dropped at the player's feet by `GiveItem`.
            foreach (KeyValuePair<string, int> kv in MagiaKociolek955Rules.RefundPlan(r.Items, r.Ess))
                GiveItem(pl, kv.Key, kv.Value);
            ClearPaid();
            Log953("zwrot partii nr " + batch + " (" + why + "): " + r.Items.Count + " rodzajów składników, Esencja " + r.Ess);
            return true;
        }

        /// <summary>
        /// Next time the owner may advance brewing progress, at most once per second.
        /// </summary>
        float _progAt;
        CraftingStation _cs;
        /// <summary>
        /// Bit mask of attached extensions as labelled in `ExtLine`: 1 rack, 2 shelf, 4 mortar.
        /// </summary>
        int _extMask;

        // Lista rozszerzeń dołączonych do stacji (prywatne pole vanilli).
        static readonly HarmonyLib.AccessTools.FieldRef<CraftingStation, List<StationExtension>> s_ext =
            HarmonyLib.AccessTools.FieldRefAccess<CraftingStation, List<StationExtension>>("m_attachedExtensions");

        /// <summary>
        /// Returns the extension mask, recomputed at most once per second. Each attached extension
        /// contributes its kind bits through `KindOf`. A missing station or an exception yields 0
        /// until the next recomputation.
        /// </summary>
        int ExtMask()
        {
            if (_extAt >= 0f && Time.time < _extAt) return _extMask;
            _extAt = Time.time + 1f;
            _extMask = 0;
            try
            {
                if (_cs == null) _cs = GetComponent<CraftingStation>();
                if (_cs == null) return 0;
                _cs.GetExtentionCount(true);
                List<StationExtension> list = s_ext(_cs);
                if (list != null)
                {
                    foreach (StationExtension ext in list)
                    {
                        if (ext != null) _extMask |= MagiaKociolek955.KindOf(ext.gameObject);
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek955.Ext", e); }
            return _extMask;
        }

        bool Ext(int kind) { return (ExtMask() & kind) != 0; }

        /// <summary>
        /// Brewing level depends on the shelf bit and on whether the shelf feature is enabled.
        /// </summary>
        int Level() { return MagiaKociolek955Rules.Level(Ext(2), MagiaKociolek955.ShelfOn); }

        /// <summary>
        /// Hover line listing active extension effects with their configured percentages; for
        /// example, a rack cut of 0.25 shows as 25%. It is empty when no extension is attached.
        /// </summary>
        string ExtLine()
        {
            int mask = ExtMask();
            if (mask == 0) return "";
            List<string> parts = new List<string>();
            if ((mask & 1) != 0)
                parts.Add(MagiaLang.L("stojak: krócej o ", "rack: shorter by ") + Mathf.RoundToInt(MagiaKociolek955.RackCut * 100f) + "%");
            if ((mask & 2) != 0 && MagiaKociolek955.ShelfOn)
                parts.Add(MagiaLang.L("regał: poziom 2", "shelf: level 2"));
            if ((mask & 4) != 0)
                parts.Add(MagiaLang.L("moździerz: szansa +1 Esencji ", "mortar: chance of +1 Essence ") + Mathf.RoundToInt(MagiaKociolek955.MortarChance * 100f) + "%");
            return "\n<color=#c8a860>" + string.Join(" · ", parts.ToArray()) + "</color>";
        }

        /// <summary>
        /// Explains a missing-ingredient failure when some recipe above the current level has all
        /// its ingredients available, telling the player the shelf is required.
        /// </summary>
        string LevelHint(Inventory inv)
        {
            try
            {
                foreach (MagiaKociolek944Recipe r in MagiaKociolek944Catalog.All())
                {
                    if (r.MinLevel > Level() && HasIngredients(inv, r))
                        return "\n" + MagiaLang.Tr("Ten przepis wymaga regału alchemika obok kociołka (poziom 2).");
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek955.LevelHint", e); }
            return "";
        }

        /// <summary>
        /// Reads the legacy refund records, keyed by batch and tied to a ZDO id. `TickRefunds` and
        /// `RPC_StatusClient` use them.
        /// </summary>
        static List<MagiaKociolek953Rules.Zwrot> LoadRefunds(Player pl)
        {
            try
            {
                string s;
                if (pl != null && pl.m_customData != null && pl.m_customData.TryGetValue("mr_koc953_zwrot", out s))
                    return MagiaKociolek953Rules.Decode(s);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.LoadRefunds", e); }
            return new List<MagiaKociolek953Rules.Zwrot>();
        }

        static void SaveRefunds(Player pl, List<MagiaKociolek953Rules.Zwrot> list)
        {
            try
            {
                if (pl == null || pl.m_customData == null) return;
                string s = MagiaKociolek953Rules.Encode(list);
                if (s.Length == 0) pl.m_customData.Remove("mr_koc953_zwrot");
                else pl.m_customData["mr_koc953_zwrot"] = s;
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.SaveRefunds", e); }
        }

        void RecordRefund(long batch, int ess)
        {
            Player pl = Player.m_localPlayer;
            ZDO z = Z();
            if (pl == null || z == null) return;
            List<MagiaKociolek953Rules.Zwrot> list = LoadRefunds(pl);
            list.RemoveAll(r => r.Batch == batch);
            Vector3 pos = transform.position;
            var entry = new MagiaKociolek953Rules.Zwrot
            {
                Batch = batch,
                ZdoUser = z.m_uid.UserID,
                ZdoId = z.m_uid.ID,
                Ess = ess,
                HasPos = true,
                Px = pos.x,
                Py = pos.y,
                Pz = pos.z
            };
            entry.Items.AddRange(_paidItems);
            list.Add(entry);
            MagiaKociolek953Rules.Cap(list);
            SaveRefunds(pl, list);
        }

        static void DropRefund(long batch)
        {
            Player pl = Player.m_localPlayer;
            if (pl == null) return;
            List<MagiaKociolek953Rules.Zwrot> list = LoadRefunds(pl);
            if (list.RemoveAll(r => r.Batch == batch) > 0) SaveRefunds(pl, list);
        }

        /// <summary>
        /// Legacy counterpart of `PayRefund955`. The record is removed and saved before items are
        /// returned.
        /// </summary>
        bool PayRefund(long batch, string why)
        {
            Player pl = Player.m_localPlayer;
            if (pl == null) return false;
            List<MagiaKociolek953Rules.Zwrot> list = LoadRefunds(pl);
            MagiaKociolek953Rules.Zwrot r = list.Find(x => x.Batch == batch);
            if (r == null) return false;
            list.Remove(r);
            SaveRefunds(pl, list);
            foreach (KeyValuePair<string, int> kv in MagiaKociolek955Rules.RefundPlan(r.Items, r.Ess))
                GiveItem(pl, kv.Key, kv.Value);
            ClearPaid();
            Log953("zwrot partii " + batch + " (" + why + "): " + r.Items.Count + " rodzajów składników, Esencja " + r.Ess);
            return true;
        }

        /// <summary>
        /// Every 2 s, asks the owner about each refund record belonging to this cauldron, skipping
        /// the batch this client is still paying. It then resends a pickup confirmation if the
        /// player's delivered ledger already holds the pending or last pickup. A delivery stored in
        /// player data therefore still reaches the owner after the in-memory retries have stopped.
        /// </summary>
        void TickRefunds()
        {
            if (Time.time < _statusAt) return;
            _statusAt = Time.time + 2f;
            Player pl = Player.m_localPlayer;
            ZDO z = Z();
            if (pl == null || z == null || _nv == null || !_nv.IsValid()) return;
            foreach (MagiaKociolek953Rules.Zwrot r in LoadRefunds(pl))
            {
                if (r.ZdoUser == z.m_uid.UserID && r.ZdoId == z.m_uid.ID && (r.Batch != _myBatch || _faza == Faza.Nic))
                    _nv.InvokeRPC("MR_Koc953Stan", Pk(r.Batch));
            }
            long uid = ZL("mr_koc955_uid");
            if (uid != 0L)
            {
                foreach (MagiaKociolek955Rules.Zwrot r in LoadRefunds955(pl))
                {
                    if (r.Uid == uid && (r.Batch != _myBatch || _faza == Faza.Nic))
                        _nv.InvokeRPC("MR_Koc955Stan", Pk(r.Uid, r.Batch));
                }
            }
            long last = ZL("mr_koc953_odbior_ostatni");
            long take = ZL("mr_koc953_odbior");
            // With state 4 and pickup T delivered, T is confirmed; with state 2 and last expired
            // pickup L delivered, L is confirmed.
            if ((take != 0L && Stan == 4 && IsGiven(pl, take)) || (last != 0L && Stan == 2 && IsGiven(pl, last)))
                _nv.InvokeRPC("MR_Koc953Wydane", Pk(take != 0L && Stan == 4 ? take : last));
        }

        /// <summary>
        /// Legacy status answer for batch-keyed refund records; it works like `RPC_StatusAns955`,
        /// without the UID.
        /// </summary>
        void RPC_StatusClient(long sender, ZPackage p)
        {
            try
            {
                long batch = p.ReadLong();
                MagiaKociolek953Rules.Status st = (MagiaKociolek953Rules.Status)p.ReadInt();
                if (batch == _myBatch && _faza != Faza.Nic) return;
                if (st == MagiaKociolek953Rules.Status.Oplacona)
                {
                    DropRefund(batch);
                    Log953("partia " + batch + " była opłacona – zapis zwrotu usunięty");
                }
                else if (st == MagiaKociolek953Rules.Status.Zwrot && PayRefund(batch, "właściciel nie dostał zapłaty"))
                {
                    Msg(MagiaLang.Tr("Kociołek: zapłata nie dotarła – składniki i Esencja wróciły."));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.StatusAns", e); }
        }

        /// <summary>
        /// Checks the player's ledger of pickup ids whose bottles were already given, so a repeated
        /// delivery order is only confirmed.
        /// </summary>
        static bool IsGiven(Player pl, long take)
        {
            try
            {
                string s;
                return pl != null && pl.m_customData != null && pl.m_customData.TryGetValue("mr_koc953_wydane", out s) && MagiaKociolek953Rules.LedgerHas(s, take);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.IsGiven", e); return false; }
        }

        /// <summary>
        /// The ledger starts from whatever is stored, possibly nothing, and the pickup id is added
        /// to it.
        /// </summary>
        static void MarkGiven(Player pl, long take)
        {
            try
            {
                if (pl == null || pl.m_customData == null) return;
                string s;
                pl.m_customData.TryGetValue("mr_koc953_wydane", out s);
                pl.m_customData["mr_koc953_wydane"] = MagiaKociolek953Rules.LedgerAdd(s, take);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.MarkGiven", e); }
        }

        /// <summary>
        /// Legacy reservation answer, matched by batch and phase.
        /// </summary>
        void RPC_ReservedClient(long sender, ZPackage p)
        {
            try
            {
                long batch = p.ReadLong();
                bool ok = p.ReadBool();
                long until = p.ReadLong();
                if (batch != _myBatch || _faza != Faza.CzekamNaRezerwacje) return;
                if (!ok)
                {
                    Msg(MagiaLang.Tr("Kociołek jest zajęty albo nie ma ognia."));
                    ResetClient();
                    return;
                }
                OnReserved(until);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.Reserved", e); }
        }

        /// <summary>
        /// Enters the paying phase. Flow payment starts charging, and `TickClient` calls
        /// `TrySettle` once the charge is full. Essence payment settles at once.
        /// </summary>
        void OnReserved(double until)
        {
            _lostAt = -1f;
            _myUntil = until;
            _faza = Faza.Place;
            _retries = 0;
            if (_myPay == MagiaKociolek953Rules.Pay.Przeplyw)
            {
                MagiaEnergyKociolek953.Begin(_myBatch, _myCost);
                Msg(MagiaLang.L("Kociołek: ładuję przepływ (", "Cauldron: charging flow (") + _myCost.ToString("0") + " Y)…");
                return;
            }
            TrySettle();
        }

        /// <summary>
        /// Legacy payment answer, matched by batch and phase.
        /// </summary>
        void RPC_PaidAckClient(long sender, ZPackage p)
        {
            try
            {
                long batch = p.ReadLong();
                bool ok = p.ReadBool();
                if (batch != _myBatch || _faza != Faza.CzekamNaPotwierdzenie) return;
                OnPaidAnswer(ok);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.PaidAck", e); }
        }

        /// <summary>
        /// Ends the payment phase. On success the refund record is dropped. On refusal the recorded
        /// refund is paid; if there is none, the in-memory stacks are returned. Charged flow is not
        /// returned. The client is reset in both cases.
        /// </summary>
        void OnPaidAnswer(bool ok)
        {
            if (ok)
            {
                Msg(NameOf(_myPick) + MagiaLang.L(": warzenie ruszyło.", ": brewing started."));
                Log953("partia " + _myBatch + " przyjęta");
                ClearPaid();
                DropRefund955(_myUid, _myBatch);
            }
            else
            {
                if (!PayRefund955(_myUid, _myBatch, "odmowa właściciela")) RefundItems();
                Msg(MagiaLang.Tr("Kociołek nie przyjął zapłaty – składniki wróciły."));
                Log953("partia " + _myBatch + " odrzucona po zapłacie – zwrot składników" + (_myPay == MagiaKociolek953Rules.Pay.Przeplyw ? " (przepływ nie wraca)" : ""));
            }
            ResetClient();
        }

        /// <summary>
        /// Client side of a pickup answer. `ClientGive` weighs the pending request, the pickup
        /// already delivered (from the ledger or memory), the incoming id, the time, and the
        /// deadline; there is no deadline when the recipe id is 0. The result is to ignore, to
        /// confirm an earlier delivery only, or to deliver now.
        /// </summary>
        void RPC_GiveClient(long sender, ZPackage p)
        {
            try
            {
                long take = p.ReadLong();
                int id = p.ReadInt();
                long until = p.ReadLong();
                Player pl = Player.m_localPlayer;
                var give = MagiaKociolek953Rules.ClientGive(_myTake, IsGiven(pl, take) ? take : _givenTake, take, WorldNow(), id > 0 ? until : double.MaxValue);
                // An answer for this client's own request that arrives too late is reported as
                // failed, so the owner can return the brew to ready.
                if (give == MagiaKociolek953Rules.Give.Ignoruj && take == _myTake && id > 0)
                {
                    _myTake = 0L;
                    _nv.InvokeRPC("MR_Koc953WydanieNie", Pk(take));
                    Log953("spóźnione polecenie wydania " + take + " – zignorowane");
                    Msg(MagiaLang.Tr("Odbiór wygasł – spróbuj jeszcze raz."));
                    return;
                }
                if (give == MagiaKociolek953Rules.Give.Ignoruj) return;
                // Bottles for this pickup were already given, so only the confirmation is sent
                // again and nothing is handed out twice.
                if (give == MagiaKociolek953Rules.Give.TylkoPotwierdz)
                {
                    _nv.InvokeRPC("MR_Koc953Wydane", Pk(take));
                    return;
                }
                _myTake = 0L;
                // Recipe 0 means the owner refused because another pickup is in progress.
                if (id <= 0)
                {
                    Msg(MagiaLang.Tr("Ktoś inny odbiera ten wywar."));
                    return;
                }
                if (pl != null && GiveBottles(pl, id))
                {
                    // The pickup is marked delivered in player data before confirming, so
                    // `TickRefunds` can still confirm it if this confirmation and its retries are
                    // lost.
                    MarkGiven(pl, take);
                    _givenTake = take;
                    _givenId = id;
                    _givenRetries = 0;
                    _givenRetryAt = Time.time + 1.5f;
                    _nv.InvokeRPC("MR_Koc953Wydane", Pk(take));
                }
                else
                {
                    // Delivery failed, so the owner keeps the brew and invalidates this pickup id.
                    _nv.InvokeRPC("MR_Koc953WydanieNie", Pk(take));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.Give", e); }
        }

        void Msg(string m)
        {
            try
            {
                Player pl = Player.m_localPlayer;
                if (pl != null) pl.Message(MessageHud.MessageType.Center, m);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.Msg", e); }
        }

        /// <summary>
        /// Returns the client to idle. A flow charge still running is aborted. The UID and paid
        /// stacks are left for callers that still need them.
        /// </summary>
        void ResetClient()
        {
            if (_faza == Faza.Place && _myPay == MagiaKociolek953Rules.Pay.Przeplyw)
                MagiaEnergyKociolek953.Abort(_myBatch, "koniec partii");
            _faza = Faza.Nic;
            _myBatch = 0L;
            _myNonce = 0L;
            _myPick = 0;
            _myCost = 0f;
            _retries = 0;
        }

        /// <summary>
        /// Aborts any flow charge, asks the owner to cancel the batch, and returns to idle. Removed
        /// items are not returned here; callers that took items call `RefundItems` first.
        /// </summary>
        void CancelMine(string why)
        {
            long batch = _myBatch;
            if (_myPay == MagiaKociolek953Rules.Pay.Przeplyw) MagiaEnergyKociolek953.Abort(batch, why);
            if (batch != 0L && _nv != null && _nv.IsValid()) _nv.InvokeRPC("MR_Koc953Anuluj", Pk(batch));
            Log953("partia " + batch + " przerwana: " + why);
            _faza = Faza.Nic;
            _myBatch = 0L;
            _myNonce = 0L;
        }

        /// <summary>
        /// Client per-frame step, starting with the refund pass. The rest is skipped when there is
        /// no brew, pickup or pending confirmation. Each phase checks the ZDO as well as replies,
        /// so a lost reply does not stall the player.
        /// </summary>
        void TickClient()
        {
            if (_nv == null || !_nv.IsValid()) return;
            TickRefunds();
            if (_faza == Faza.Nic && _myTake == 0L && _givenTake == 0L) return;
            int stan = Stan;
            long batch = ZL("mr_koc953_partia");
            if (_faza == Faza.CzekamNaRezerwacje)
            {
                // A reservation visible in the ZDO with this nonce counts as accepted even if the
                // reply never arrived.
                if (stan == 3 && _myNonce != 0L && ZL("mr_koc955_nonce") == _myNonce && batch > 0L)
                {
                    _myBatch = batch;
                    _myUid = ZL("mr_koc955_uid");
                    OnReserved(ZL("mr_koc953_rez_do"));
                }
                else if (Time.time >= _retryAt)
                {
                    // Six resends 1.5 s apart, about 9 s, before giving up.
                    if (++_retries > 6)
                    {
                        Msg(MagiaLang.Tr("Kociołek nie odpowiada."));
                        ResetClient();
                    }
                    else
                    {
                        _retryAt = Time.time + 1.5f;
                        SendReserve();
                    }
                }
            }
            else if (_faza == Faza.Place)
            {
                if (_myPay == MagiaKociolek953Rules.Pay.Przeplyw)
                {
                    // Moving more than 12 m from the cauldron while charging flow cancels the
                    // brew.
                    if (NearDist() > 12f)
                    {
                        CancelMine("za daleko");
                        Msg(MagiaLang.Tr("Odszedłeś od kociołka – warzenie przerwane."));
                        return;
                    }
                    // The reservation counts as lost when the state is no longer reserved or the
                    // stored batch changed.
                    bool lost = stan != 3 || batch != _myBatch;
                    if (!lost) _lostAt = -1f;
                    else if (_lostAt < 0f) _lostAt = Time.time;
                    // The attempt is cancelled one second before the reservation ends, or after
                    // the reservation has been lost for more than 3 s.
                    if (WorldNow() > _myUntil - 1d || (lost && Time.time - _lostAt > 3f))
                    {
                        CancelMine("koniec rezerwacji");
                        Msg(MagiaLang.Tr("Za mało wolnego przepływu – warzenie przerwane."));
                        return;
                    }
                    MagiaEnergyKociolek953.Tick(_myBatch);
                    if (MagiaEnergyKociolek953.Full(_myBatch)) TrySettle();
                }
            }
            else if (_faza == Faza.CzekamNaPotwierdzenie)
            {
                // States 1, 2 or 4 with this batch mean the owner accepted the payment even if the
                // confirmation was lost.
                if ((stan == 1 || stan == 2 || stan == 4) && batch == _myBatch)
                {
                    OnPaidAnswer(true);
                }
                else if (Time.time >= _retryAt)
                {
                    bool lost = stan != 3 || batch != _myBatch;
                    // Stops after six resends, or after two once the reservation is gone. The
                    // phase is dropped and `_statusAt` is zeroed so the next refund pass asks the
                    // owner; the refund record decides whether items come back.
                    if (++_retries > 6 || (lost && _retries > 2))
                    {
                        Log953("partia " + _myBatch + " bez potwierdzenia – pytam właściciela o stan");
                        Msg(MagiaLang.Tr("Kociołek nie potwierdził zapłaty – sprawdzam…"));
                        ClearPaid();
                        _faza = Faza.Nic;
                        _myBatch = 0L;
                        _statusAt = 0f;
                    }
                    else
                    {
                        _retryAt = Time.time + 1.5f;
                        _nv.InvokeRPC("MR_Koc955Zaplacone", PaidPk());
                    }
                }
            }
            // Resends the pickup request every 1.5 s; after six tries the request is forgotten.
            if (_myTake != 0L && Time.time >= _takeRetryAt)
            {
                if (++_takeRetries > 6)
                {
                    _myTake = 0L;
                    Msg(MagiaLang.Tr("Kociołek nie odpowiada."));
                }
                else
                {
                    _takeRetryAt = Time.time + 1.5f;
                    _nv.InvokeRPC("MR_Koc953Odbior", Pk(_myTake, MyPid()));
                }
            }
            // Resends the delivery confirmation while the ZDO still shows this pickup in progress
            // or as the last expired one, up to six times.
            if (_givenTake != 0L && Time.time >= _givenRetryAt)
            {
                bool pending = (stan == 4 && ZL("mr_koc953_odbior") == _givenTake) || (stan == 2 && ZL("mr_koc953_odbior_ostatni") == _givenTake);
                if (!pending || ++_givenRetries > 6)
                {
                    _givenTake = 0L;
                    return;
                }
                _givenRetryAt = Time.time + 1.5f;
                _nv.InvokeRPC("MR_Koc953Wydane", Pk(_givenTake));
            }
        }

        /// <summary>
        /// The flow-charging estimate is sent so the owner sizes the reservation; Essence payment
        /// sends 0.
        /// </summary>
        void SendReserve()
        {
            float eta = _myPay == MagiaKociolek953Rules.Pay.Przeplyw ? MagiaEnergyKociolek953.EtaSeconds(_myCost) : 0f;
            _nv.InvokeRPC("MR_Koc955Rez", Pk(_myNonce, _myPick, MyPid(), eta));
        }

        /// <summary>
        /// Settles payment in a fixed order: ingredients and Essence are checked first, then flow
        /// is withdrawn, then items are removed. On success the refund record is written and the
        /// manifest sent. A failure in removal returns whatever was taken and cancels the batch.
        /// </summary>
        void TrySettle()
        {
            Player pl = Player.m_localPlayer;
            Inventory inv = pl != null ? pl.GetInventory() : null;
            MagiaKociolek944Recipe rec;
            if (inv == null || !MagiaKociolek944Catalog.TryGet(_myPick, out rec) || !HasIngredients(inv, rec))
            {
                CancelMine("brak składników");
                Msg(MagiaLang.Tr("Brak składników."));
                return;
            }
            // Only Essence payment consumes Essence; flow payment consumes none.
            int ess = _myPay == MagiaKociolek953Rules.Pay.Esencja ? _myNeed : 0;
            if (ess > 0 && CountAvail(inv, "MagiaRuniczna_Esencja") < ess)
            {
                CancelMine("brak Esencji");
                Msg(MagiaLang.Tr("Brak Esencji."));
                return;
            }
            // The settle step reports the flow actually withdrawn, and the brew continues only if
            // that covers the full cost.
            if (_myPay == MagiaKociolek953Rules.Pay.Przeplyw && !MagiaKociolek953Rules.FlowSettled(MagiaEnergyKociolek953.Settle(_myBatch, _myCost), _myCost))
            {
                CancelMine("przepływ nierozliczony");
                Msg(MagiaLang.Tr("Przepływ nie został pobrany – warzenie przerwane."));
                return;
            }
            // Starts the list empty so it holds only this attempt's removals.
            ClearPaid();
            bool ok = true;
            // Removal stops at the first ingredient that cannot be taken fully; both arrays are
            // walked only up to the shorter length.
            for (int i = 0; ok && i < rec.IngPrefabs.Length && i < rec.IngCounts.Length; i++)
                ok = RemoveExact(inv, rec.IngPrefabs[i], rec.IngCounts[i], true);
            if (ok && ess > 0) ok = RemoveExact(inv, "MagiaRuniczna_Esencja", ess, false);
            if (!ok)
            {
                RefundItems();
                CancelMine("nie udało się zabrać składników");
                Msg(MagiaLang.L("Nie udało się zabrać składników – nic nie zostało pobrane", "Could not take the ingredients – nothing was taken") + (_myPay == MagiaKociolek953Rules.Pay.Przeplyw ? MagiaLang.L(" poza przepływem.", " except the flow.") : "."));
                return;
            }
            _myEss = ess;
            // The refund record is written before the manifest is sent, so a lost payment can be
            // refunded by later status answers.
            RecordRefund955(_myUid, _myBatch, MagiaKociolek955Rules.RefundEssence(_myPay, ess));
            _faza = Faza.CzekamNaPotwierdzenie;
            _retries = 0;
            _retryAt = Time.time + 1.5f;
            _nv.InvokeRPC("MR_Koc955Zaplacone", PaidPk());
            Log953("partia " + _myBatch + " opłacona (" + (_myPay == MagiaKociolek953Rules.Pay.Przeplyw ? _myCost.ToString("0") + " Y przepływu" : ess + " Esencji") + "), czekam na potwierdzenie");
        }

        /// <summary>
        /// Removes exactly `n` of an item from the bag and, when enabled, nearby chests. The bag
        /// removal is measured from the count difference. Whatever was taken is recorded as
        /// ingredient or Essence even on partial failure, so a refund can return it. For example,
        /// with 3 in the bag and a split taking 3 from the bag, a bag count of 0 afterwards means
        /// `takenBag` is 3 and the remaining 2 come from chests.
        /// </summary>
        bool RemoveExact(Inventory inv, string prefab, int n, bool ingredient = true)
        {
            // Zero or negative amounts need nothing and succeed.
            if (n <= 0) return true;
            Player pl;
            bool chests = ChestsFor(inv, out pl);
            string shared = SharedName(prefab);
            int inBag = CountItem(inv, prefab);
            int inChests = chests ? MagiaKociolek967Chests.Count(pl, shared, prefab) : 0;
            if (!MagiaKociolek967Rules.Enough(inBag, inChests, chests, n)) return false;
            int fromBag, fromChests;
            MagiaKociolek967Rules.Split(n, inBag, inChests, chests, out fromBag, out fromChests);
            if (fromBag > 0) RemoveNamed(inv, prefab, fromBag);
            int takenBag = Math.Max(0, inBag - CountItem(inv, prefab));
            int rest = n - takenBag;
            int takenChests = rest > 0 && chests ? MagiaKociolek967Chests.Take(pl, shared, prefab, rest, null) : 0;
            int taken = takenBag + takenChests;
            if (taken > 0)
            {
                if (ingredient) _paidItems.Add(new KeyValuePair<string, int>(prefab, taken));
                else _paidEss += taken;
            }
            if (takenChests > 0) Log953("ze skrzyń (Craft From Containers): " + prefab + " ×" + takenChests);
            // Succeeds only if the total matches `n` and the split rule accepts how it was
            // divided.
            return taken == n && MagiaKociolek967Rules.Settled(n, takenBag, takenChests);
        }

        void ClearPaid()
        {
            _paidItems.Clear();
            _paidEss = 0;
        }

        /// <summary>
        /// Returns every stack and Essence taken in the current attempt, then empties the record of
        /// it.
        /// </summary>
        void RefundItems()
        {
            Player pl = Player.m_localPlayer;
            if (pl != null)
            {
                foreach (KeyValuePair<string, int> kv in MagiaKociolek955Rules.RefundPlan(_paidItems, _paidEss))
                    GiveItem(pl, kv.Key, kv.Value);
            }
            ClearPaid();
        }

        /// <summary>
        /// Looks up the model's child parts by name anywhere in the hierarchy; the light is tried
        /// under two capitalisations. It also creates the recipe icon and lets the look helper
        /// prepare the cauldron.
        /// </summary>
        void BindParts()
        {
            _haveFire = FindDeep(transform, "HaveFire");
            _water = FindDeep(transform, "Waterplane");
            _bubbles = FindDeep(transform, "bubbles");
            _steam = FindDeep(transform, "steam");
            if (_bubbles != null) _psBubbles = _bubbles.GetComponent<ParticleSystem>();
            if (_steam != null) _psSteam = _steam.GetComponent<ParticleSystem>();
            Transform light = FindDeep(transform, "Point light");
            if (light == null) light = FindDeep(transform, "Point Light");
            if (light != null) _light = light.GetComponent<Light>();
            if (_water != null) _waterRend = _water.GetComponent<Renderer>();
            if (_waterRend != null)
            {
                // Reading `material` gives the renderer its own material instance, so tinting does
                // not affect other objects that share the original.
                _waterMat = _waterRend.material;
                _waterRend.material = _waterMat;
            }
            EnsureIcon();
            try
            {
                MagiaDekorLook944.PrepareCauldron(gameObject);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek944.PrepareCauldron", e); }
        }

        /// <summary>
        /// Depth-first search that returns the first transform with exactly this name, including
        /// the start itself.
        /// </summary>
        static Transform FindDeep(Transform t, string name)
        {
            if (t == null) return null;
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform found = FindDeep(t.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Creates a sprite child 1.05 units above the cauldron. Its sprite is filled in later by
        /// `ApplyVisual`.
        /// </summary>
        void EnsureIcon()
        {
            if (_iconBill != null) return;
            GameObject go = new GameObject("RecipeIcon");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 1.05f, 0f);
            _iconRend = go.AddComponent<SpriteRenderer>();
            _iconRend.sprite = null;
            _iconBill = go.transform;
        }

        ZDO Z()
        {
            if (_nv == null || !_nv.IsValid()) return null;
            return _nv.GetZDO();
        }

        /// <summary>
        /// Current cauldron state from the ZDO; 0 when the view is invalid.
        /// </summary>
        int Stan
        {
            get
            {
                ZDO z = Z();
                return z != null ? z.GetInt("mr_kot943_stan", 0) : 0;
            }
        }

        /// <summary>
        /// Recipe id stored with the current batch; 0 when none.
        /// </summary>
        int Id
        {
            get
            {
                ZDO z = Z();
                return z != null ? z.GetInt("mr_kot943_id", 0) : 0;
            }
        }

        /// <summary>
        /// World second when brewing started, used for visuals and as a fallback progress tick.
        /// </summary>
        long StartT
        {
            get
            {
                ZDO z = Z();
                return z != null ? z.GetLong("mr_kot943_start", 0L) : 0L;
            }
        }

        /// <summary>
        /// Fire counts when the cauldron's own fire component burns; otherwise the game's
        /// burning-area check at this position decides.
        /// </summary>
        bool HasFire()
        {
            try
            {
                MagiaKociolekOgien954 fire = GetComponent<MagiaKociolekOgien954>();
                if (fire != null && fire.Burning) return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek944.OgienWlasny", e); }
            try
            {
                return EffectArea.IsPointPlus025InsideBurningArea(transform.position);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek944.catch", e); return false; }
        }

        /// <summary>
        /// Circle boost, recomputed at most once per second.
        /// </summary>
        bool CircleBoost()
        {
            if (_boostAt >= 0f && Time.time < _boostAt) return _boost;
            _boostAt = Time.time + 1f;
            _boost = CircleBoostNow();
            return _boost;
        }

        bool CircleBoostNow()
        {
            try
            {
                Vector3 pos = transform.position;
                return NearZone("RuneOfKenaz.FireZone") || NearZone("RuneOfFehu.WorkZone") || NearZone("RuneOfHealing.HealZone") || NearZone("RuneOfShelter.ShelterZone") || NearAnyCircle(pos);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek944.catch", e); return false; }
        }

        /// <summary>
        /// Reads each zone type's static instance collection by reflection. It returns true for any
        /// instance within 8 m, since 64 is 8 squared. A type without that field is skipped.
        /// </summary>
        bool NearAnyCircle(Vector3 pos)
        {
            foreach (Type type in new Type[] { typeof(RuneOfKenaz.FireZone), typeof(RuneOfFehu.WorkZone) })
            {
                try
                {
                    FieldInfo field = type.GetField("s_all", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    IEnumerable all = field != null ? field.GetValue(null) as IEnumerable : null;
                    if (all == null) continue;
                    foreach (object o in all)
                    {
                        MonoBehaviour mb = o as MonoBehaviour;
                        if (mb == null) continue;
                        if ((mb.transform.position - pos).sqrMagnitude <= 64f) return true;
                    }
                }
                catch (Exception e) { MagiaLog.Site("MagiaKociolek944.catch", e); }
            }
            return false;
        }

        bool NearZone(string typeName)
        {
            return false;
        }

        /// <summary>
        /// The configured flow per Essence, with 200 used when unbound or not positive.
        /// </summary>
        static float FlowRate()
        {
            if (s_flow == null || !(s_flow.Value > 0f)) return 200f;
            return s_flow.Value;
        }

        /// <summary>
        /// Shared network time when available, otherwise local `Time.time`.
        /// </summary>
        static double WorldNow()
        {
            try
            {
                if (ZNet.instance != null) return ZNet.instance.GetTimeSeconds();
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek944.catch", e); }
            return Time.time;
        }

        /// <summary>
        /// The owner tick and client tick run every frame. Visuals and icon facing are updated only
        /// when the local player is near.
        /// </summary>
        void Update()
        {
            try
            {
                TickState();
                TickClient();
                if (!MagiaKociolek951Rules.Near(NearDist())) return;
                if (Time.time >= _nextVis)
                {
                    _nextVis = Time.time + 0.25f;
                    ApplyVisual();
                }
                if (_iconBill != null)
                {
                    Camera cam = Utils.GetMainCamera();
                    // Points the icon's forward axis along the camera-to-icon direction so it
                    // turns with the view.
                    if (cam != null) _iconBill.rotation = Quaternion.LookRotation(_iconBill.position - cam.transform.position);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek944.Update", e); }
        }

        /// <summary>
        /// 9999 when there is no local player, which keeps the nearness check false.
        /// </summary>
        float NearDist()
        {
            Player pl = Player.m_localPlayer;
            if (pl == null) return 9999f;
            return Vector3.Distance(pl.transform.position, transform.position);
        }

        /// <summary>
        /// Owner-only state step. It ensures a UID, advances brewing progress once per second while
        /// paid and brewing, then asks the rules for the next state. A change out of reserved or
        /// dispensing is handled as an expiry here rather than stored directly.
        /// </summary>
        void TickState()
        {
            ZDO z = Z();
            if (z == null || _nv == null || !_nv.IsOwner()) return;
            if (z.GetLong("mr_koc955_uid", 0L) == 0L)
            {
                z.Set("mr_koc955_uid", MagiaKociolek955Rules.NewUid(s_rng));
                Log953("nowy UID kociołka " + z.GetLong("mr_koc955_uid", 0L));
            }
            int stan = Stan;
            int id = Id;
            long batch = ZL("mr_koc953_partia");
            bool counts = MagiaKociolek953Rules.Counts(stan, batch, z.GetInt("mr_koc953_zaplacona", 0) == 1);
            if (counts && stan == 1 && Time.time >= _progAt)
            {
                _progAt = Time.time + 1f;
                double now = WorldNow();
                long tick = z.GetLong("mr_koc955_takt", 0L);
                // Without a stored tick, progress is measured from the brew start, or from now.
                if (tick <= 0L) tick = StartT > 0L ? StartT : (long)now;
                double elapsed = now - tick;
                if (elapsed >= 1d)
                {
                    // Progress grows by elapsed seconds scaled by the boost and rack speed, with
                    // fire passed to the rules. From tick 100 at now 103.5, elapsed is 3.5 and the
                    // stored tick becomes 103, since the cast truncates, so the extra 0.5 carries
                    // into the next step.
                    double progress = MagiaKociolek955Rules.Advance(z.GetFloat("mr_koc955_postep", 0f), elapsed, HasFire(), MagiaKociolek955Rules.Speed(CircleBoost(), Ext(1), MagiaKociolek955.RackCut));
                    z.Set("mr_koc955_postep", (float)progress);
                    z.Set("mr_koc955_takt", (long)now);
                }
            }
            // Brewing is done when progress reaches the recipe's brew time, and only for a batch
            // that counts as paid.
            bool done = counts && MagiaKociolek955Rules.Done(z.GetFloat("mr_koc955_postep", 0f), MagiaKociolek944Rules.BrewSeconds(id, false));
            int next = MagiaKociolek953Rules.OwnerTick(stan, WorldNow(), ZL("mr_koc953_rez_do"), ZL("mr_koc953_odbior_do"), counts, done);
            if (next == stan) return;
            if (stan == 3)
            {
                // Reservation expired without payment: the cauldron is emptied.
                ClearBatch(z, 0);
                Log953("rezerwacja partii " + batch + " wygasła bez zapłaty");
                return;
            }
            if (stan == 4)
            {
                long take = ZL("mr_koc953_odbior");
                // The expired pickup is invalidated and remembered as the last pickup, so a
                // confirmation that arrives late can still empty the cauldron through
                // `RPC_GivenOwner`.
                z.Set("mr_koc953_odbior_niewazne", MagiaKociolek953Rules.LedgerAdd(z.GetString("mr_koc953_odbior_niewazne", ""), take));
                ClearBatch(z, 2);
                z.Set("mr_koc953_odbior_ostatni", take);
                Log953("odbiór " + take + " bez potwierdzenia – unieważniony, wywar wraca do gotowych (nowy odbiór = nowe ID)");
                return;
            }
            z.Set("mr_kot943_stan", next);
        }

        /// <summary>
        /// Aborts a running flow charge and frees the material copy.
        /// </summary>
        void OnDestroy()
        {
            try
            {
                if (_faza == Faza.Place && _myPay == MagiaKociolek953Rules.Pay.Przeplyw)
                    MagiaEnergyKociolek953.Abort(_myBatch, "kociołek zniknął");
                if (_waterMat != null)
                {
                    Destroy(_waterMat);
                    _waterMat = null;
                }
                if (_nv == null || !_nv.IsOwner()) return;
                bool changed;
                MagiaKociolek944Rules.NextStan(Stan, HasFire(), false, false, false, true, out changed);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek944.catch", e); }
        }

        /// <summary>
        /// Drives liquid colour, particles, light and icon from state and recipe.
        /// </summary>
        void ApplyVisual()
        {
            int stan = MagiaKociolek953Rules.VisualStan(Stan);
            int id = Id;
            double now = WorldNow();
            float length = MagiaKociolek944Rules.BrewSeconds(id, false);
            int r, g, b;
            bool liquid;
            // While brewing, the start time passed to the colour rule is now minus progress, so
            // time paused without fire is left out: with progress 30 at now 1000, start is 970.
            long start = stan == 1 ? (long)(now - Progress()) : StartT;
            MagiaKociolek944Rules.LiquidRgb(stan, id, now, start, length, out r, out g, out b, out liquid);
            Color col = new Color(r / 255f, g / 255f, b / 255f, 0.85f);
            // The fire object stays visible for any non-empty state even without a fire.
            if (_haveFire != null) _haveFire.gameObject.SetActive(HasFire() || stan != 0);
            if (_water != null) _water.gameObject.SetActive(liquid);
            if (_waterMat != null && liquid)
            {
                if (_waterMat.HasProperty("_Color")) _waterMat.SetColor("_Color", col);
                if (_waterMat.HasProperty("_ColorTop")) _waterMat.SetColor("_ColorTop", col * 1.15f);
                if (_waterMat.HasProperty("_ColorBottom")) _waterMat.SetColor("_ColorBottom", col * 0.7f);
                if (_waterMat.HasProperty("_EmissionColor"))
                {
                    _waterMat.EnableKeyword("_EMISSION");
                    float glow = MagiaKociolek944Rules.HasCenterLight(stan, id) ? 1.1f : 0.25f;
                    _waterMat.SetColor("_EmissionColor", col * glow);
                }
            }
            SetPs(_psBubbles, liquid && stan == 1, col);
            SetPs(_psSteam, liquid && (stan == 1 || stan == 2), Color.white);
            if (_light != null)
            {
                bool on = liquid || HasFire();
                _light.enabled = on;
                if (on)
                {
                    _light.color = liquid ? Color.Lerp(col, new Color(1f, 0.7f, 0.3f), 0.25f) : new Color(1f, 0.55f, 0.2f);
                    _light.intensity = liquid ? MagiaKociolek944Rules.ReadyLight(id) : 0.6f;
                    // The light is placed just above the liquid surface.
                    if (_water != null) _light.transform.position = _water.position + Vector3.up * 0.08f;
                }
            }
            if (_iconRend != null)
            {
                bool show = MagiaKociolek944Rules.HasIcon(stan, id);
                _iconRend.enabled = show;
                // The icon sprite is reloaded only when the recipe changes or the sprite is
                // missing.
                if (show && (_lastId != id || _iconRend.sprite == null)) _iconRend.sprite = IconOf(id);
            }
            _lastStan = stan;
            _lastId = id;
        }

        /// <summary>
        /// Toggles emission only, so particles already alive fade out; colour is set only while on.
        /// </summary>
        static void SetPs(ParticleSystem ps, bool on, Color col)
        {
            if (ps == null) return;
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = on;
            if (on)
            {
                ParticleSystem.MainModule main = ps.main;
                main.startColor = col;
            }
        }

        /// <summary>
        /// Uses the recipe's output item icon, or null when the recipe, prefab or item is missing.
        /// </summary>
        static Sprite IconOf(int id)
        {
            try
            {
                MagiaKociolek944Recipe rec;
                if (!MagiaKociolek944Catalog.TryGet(id, out rec) || string.IsNullOrEmpty(rec.Prefab)) return null;
                GameObject prefab = PrefabManager.Instance.GetPrefab(rec.Prefab);
                if (prefab == null) return null;
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null) return drop.m_itemData.GetIcon();
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek944.catch", e); }
            return null;
        }

        public float GetHoverOffset() { return 0f; }

        public string GetHoverName()
        {
            if (Localization.instance == null) return "Kociołek runiczny";
            return Localization.instance.Localize("$piece_mr_kociolek944");
        }

        /// <summary>
        /// Adds the fire component's own line under the cauldron text.
        /// </summary>
        public string GetHoverText()
        {
            string text = HoverCore();
            try
            {
                MagiaKociolekOgien954 fire = GetComponent<MagiaKociolekOgien954>();
                if (fire != null) text += fire.HoverLine();
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek944.HoverOgien", e); }
            return text;
        }

        /// <summary>
        /// Builds the hover text for each state: reservation progress or busy, dispensing, idle
        /// prompt with extensions, remaining brew time with bar, or ready prompt.
        /// </summary>
        string HoverCore()
        {
            try
            {
                int stan = Stan;
                int id = Id;
                string fire = HasFire() ? "" : "\n<color=#ff8080>" + MagiaLang.Tr("Potrzeba ognia pod spodem.") + "</color>";
                if (stan == 3)
                {
                    if (_myBatch != 0L && ZL("mr_koc953_partia") == _myBatch)
                    {
                        string what = _myPay != MagiaKociolek953Rules.Pay.Przeplyw
                            ? MagiaLang.L(" — płacę…", " — paying…")
                            : MagiaLang.L(" — ładuję przepływ ", " — charging flow ") + MagiaEnergyKociolek953.Percent(_myBatch) + "%";
                        return GetHoverName() + "\n" + NameOf(id) + what;
                    }
                    return GetHoverName() + "\n" + MagiaLang.Tr("Zajęty – ktoś zaczyna warzenie.");
                }
                if (stan == 4) return GetHoverName() + "\n" + MagiaLang.Tr("Wydawanie butelki…");
                if (stan == 0)
                    return GetHoverName() + fire + "\n[<color=yellow><b>E</b></color>] " + MagiaLang.Tr("Warz miksturę, miód lub Esencję") + ExtLine();
                string name = NameOf(id);
                if (stan == 1)
                {
                    double speed = MagiaKociolek955Rules.Speed(CircleBoost(), Ext(1), MagiaKociolek955.RackCut);
                    // Remaining time is the brew time left divided by speed, with zero or less
                    // treated as 1. With 120 s total, 60 done and speed 2, this gives 30 s, shown
                    // as 0:30.
                    float left = (float)((MagiaKociolek944Rules.BrewSeconds(id, false) - Progress()) / (speed > 0d ? speed : 1d));
                    if (left < 0f) left = 0f;
                    int min = (int)(left / 60f);
                    int sec = (int)(left % 60f);
                    string pause = HasFire() ? "" : "\n<color=#ffb060>" + MagiaLang.Tr("Pauza – palenisko zgasło, dołóż drewna.") + "</color>";
                    return GetHoverName() + "\n" + name + MagiaLang.L(" — jeszcze ", " — remaining ") + min + ":" + sec.ToString("00") + "\n"
                        + MagiaKociolekPasekRules.Pasek(Progress(), MagiaKociolek944Rules.BrewSeconds(id, false)) + pause + ExtLine();
                }
                return GetHoverName() + "\n" + name + MagiaLang.L(" gotowy", " ready") + "\n[<color=yellow><b>E</b></color>] "
                    + MagiaLang.Tr(id == 200 ? "Weź sadzonkę" : MagiaKociolek944Rules.IsEssenceRecipe(id) ? "Weź Esencję" : "Weź butelkę");
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek944.catch", e); return GetHoverName(); }
        }

        static string NameOf(int id)
        {
            MagiaKociolek944Recipe rec;
            if (MagiaKociolek944Catalog.TryGet(id, out rec)) return MagiaLang.En ? rec.NameEn : rec.NamePl;
            return MagiaLang.Tr("Wywar");
        }

        /// <summary>
        /// Only the local player may interact. Alt adds fuel. A ready cauldron starts one pickup
        /// request at a time. An empty one opens the craft window only when idle. The player's own
        /// reservation can be cancelled while paying.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user == null) return false;
            try
            {
                if (_nv == null || !_nv.IsValid()) return false;
                if (user != Player.m_localPlayer) return false;
                if (alt)
                {
                    MagiaKociolekOgien954 fire = GetComponent<MagiaKociolekOgien954>();
                    return fire != null && fire.AddFuel(user);
                }
                int stan = Stan;
                if (stan == 2)
                {
                    if (_myTake != 0L) return true;
                    _myTake = NextId();
                    _takeRetries = 0;
                    _takeRetryAt = Time.time + 1.5f;
                    _nv.InvokeRPC("MR_Koc953Odbior", Pk(_myTake, MyPid()));
                    return true;
                }
                if (stan == 0) return _faza == Faza.Nic && OpenCraftGui(user);
                if (stan == 3 && _myBatch != 0L && ZL("mr_koc953_partia") == _myBatch && _faza == Faza.Place)
                {
                    CancelMine("gracz przerwał");
                    Msg(MagiaLang.Tr("Warzenie przerwane."));
                    return true;
                }
                return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek944.Interact", e); return false; }
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            try
            {
                MagiaKociolekOgien954 fire = GetComponent<MagiaKociolekOgien954>();
                return fire != null && fire.UseItem(user, item);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek944.UseItem", e); return false; }
        }

        /// <summary>
        /// Opens the crafting window at the cauldron's station. A use distance below 0.5 is raised
        /// to 2, and basic recipes and the craft tab are forced on first.
        /// </summary>
        bool OpenCraftGui(Humanoid user)
        {
            try
            {
                CraftingStation cs = GetComponent<CraftingStation>() ?? GetComponentInChildren<CraftingStation>();
                if (cs == null)
                {
                    if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogWarning("Kociołek 964: brak CraftingStation");
                    return false;
                }
                if (cs.m_useDistance < 0.5f) cs.m_useDistance = 2f;
                cs.m_showBasicRecipies = true;
                cs.m_hasCraftTab = true;
                Player pl = user as Player;
                if (pl == null) return false;
                if (!cs.InUseDistance(pl)) return false;
                pl.SetCraftingStation(cs);
                if (InventoryGui.instance != null) InventoryGui.instance.Show(null, 3);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek944.OpenCraftGui", e); return false; }
        }

        /// <summary>
        /// Entry used from outside this class; a pick of 0 or less lets the cauldron choose a
        /// recipe.
        /// </summary>
        internal bool TryStartBrew(Humanoid user, int pick) { return StartBrew(user, pick); }

        bool StartBrew(Humanoid user) { return StartBrew(user, 0); }

        /// <summary>
        /// Checks fire, recipe and ingredients, then plans payment with Essence or flow. It sets up
        /// the client state and sends the reservation. Nothing leaves the inventory here; items are
        /// taken only in `TrySettle` after the owner reserves.
        /// </summary>
        bool StartBrew(Humanoid user, int pick)
        {
            if (!HasFire())
            {
                user.Message(MessageHud.MessageType.Center, MagiaLang.Tr("Potrzeba ognia pod spodem."));
                return false;
            }
            Inventory inv = user.GetInventory();
            if (inv == null) return false;
            if (pick <= 0) pick = PickRecipe(inv);
            if (pick <= 0)
            {
                user.Message(MessageHud.MessageType.Center, MagiaLang.Tr("Brak składników.") + LevelHint(inv));
                return false;
            }
            MagiaKociolek944Recipe rec;
            if (!MagiaKociolek944Catalog.TryGet(pick, out rec) || !HasIngredients(inv, rec))
            {
                user.Message(MessageHud.MessageType.Center, MagiaLang.Tr("Brak składników."));
                return false;
            }
            int need = MagiaKociolek944Rules.EssenceOf(pick);
            // The payment plan depends on Essence needed, Essence available and whether flow
            // payment is enabled; `Brak` means neither is possible.
            MagiaKociolek953Rules.Pay pay = MagiaKociolek953Rules.PlanPay(need, CountAvail(inv, "MagiaRuniczna_Esencja"), MagiaEnergyKociolek953.On);
            if (pay == MagiaKociolek953Rules.Pay.Brak)
            {
                user.Message(MessageHud.MessageType.Center, MagiaLang.Tr("Brak Esencji (przepływ zamiast Esencji jest wyłączony)."));
                return false;
            }
            _myPick = pick;
            _myNeed = need;
            _myPay = pay;
            _myCost = pay == MagiaKociolek953Rules.Pay.Przeplyw ? MagiaKociolek953Rules.FlowCost(need, FlowRate()) : 0f;
            _myNonce = NextId();
            _myBatch = 0L;
            _myUid = 0L;
            _faza = Faza.CzekamNaRezerwacje;
            _retries = 0;
            _retryAt = Time.time + 1.5f;
            ClearPaid();
            SendReserve();
            Log953("prośba o rezerwację (nonce " + _myNonce + ", " + NameOf(pick) + ", " + pay + ")");
            return true;
        }

        int PickRecipe(Inventory inv)
        {
            // The rules choose among recipes whose ingredients are available at the current level.
            return MagiaKociolek955Rules.Pick(MagiaKociolek944Catalog.All(), r => HasIngredients(inv, r), Level());
        }

        /// <summary>
        /// Counts bag plus chests for each ingredient. A recipe without an ingredient list never
        /// qualifies; entries beyond the shorter array are ignored.
        /// </summary>
        static bool HasIngredients(Inventory inv, MagiaKociolek944Recipe rec)
        {
            if (rec.IngPrefabs == null) return false;
            for (int i = 0; i < rec.IngPrefabs.Length && i < rec.IngCounts.Length; i++)
            {
                if (CountAvail(inv, rec.IngPrefabs[i]) < rec.IngCounts[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Chests count only for the local player's own inventory and only while the chest feature
        /// is on.
        /// </summary>
        static bool ChestsFor(Inventory inv, out Player pl)
        {
            pl = Player.m_localPlayer;
            try
            {
                return pl != null && inv != null && pl.GetInventory() == inv && MagiaKociolek967Chests.On;
            }
            catch (Exception e) { MagiaLog.Site("Kociolek967.ChestsFor", e); return false; }
        }

        static int CountAvail(Inventory inv, string prefab)
        {
            int inBag = CountItem(inv, prefab);
            Player pl;
            bool chests = ChestsFor(inv, out pl);
            int inChests = chests ? MagiaKociolek967Chests.Count(pl, SharedName(prefab), prefab) : 0;
            return MagiaKociolek967Rules.Available(inBag, inChests, chests);
        }

        /// <summary>
        /// Item name shared by stacks of the prefab. Without the prefab it falls back to `"$item_"`
        /// plus the lowercased prefab name.
        /// </summary>
        static string SharedName(string prefab)
        {
            try
            {
                GameObject go = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab(prefab) : null;
                if (go != null)
                {
                    ItemDrop drop = go.GetComponent<ItemDrop>();
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                        return drop.m_itemData.m_shared.m_name;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek944.catch", e); }
            return "$item_" + (prefab ?? "").ToLowerInvariant();
        }

        /// <summary>
        /// Counts by shared item name first. A zero count or an exception falls back to scanning
        /// drop prefab names with the `(Clone)` suffix removed.
        /// </summary>
        static int CountItem(Inventory inv, string prefab)
        {
            if (inv == null || string.IsNullOrEmpty(prefab)) return 0;
            try
            {
                int n = inv.CountItems(SharedName(prefab), -1, true);
                if (n > 0) return n;
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek944.catch", e); }
            int count = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null) continue;
                GameObject drop = item.m_dropPrefab;
                if (drop == null) continue;
                if (drop.name == prefab || drop.name.Replace("(Clone)", "").Trim() == prefab) count += item.m_stack;
            }
            return count;
        }

        /// <summary>
        /// If removal by shared name throws, stacks with this exact drop prefab are reduced from
        /// the end of the item list.
        /// </summary>
        static void RemoveNamed(Inventory inv, string prefab, int n)
        {
            if (inv == null || n <= 0) return;
            try
            {
                inv.RemoveItem(SharedName(prefab), n, -1, true);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaKociolek944.RemoveNamed", e);
                int left = n;
                List<ItemDrop.ItemData> items = inv.GetAllItems();
                for (int i = items.Count - 1; i >= 0 && left > 0; i--)
                {
                    ItemDrop.ItemData item = items[i];
                    if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != prefab) continue;
                    int take = Mathf.Min(left, item.m_stack);
                    item.m_stack -= take;
                    left -= take;
                    if (item.m_stack <= 0) inv.RemoveItem(item);
                }
            }
        }

        /// <summary>
        /// Output count is the recipe's count plus any non-negative mortar bonus. A recipe count of
        /// 0 or less gives 1 and ignores the bonus: count 3 with bonus 1 gives 4.
        /// </summary>
        bool GiveBottles(Humanoid user, int id)
        {
            MagiaKociolek944Recipe rec;
            if (!MagiaKociolek944Catalog.TryGet(id, out rec)) return false;
            if (PrefabManager.Instance.GetPrefab(rec.Prefab) == null)
            {
                user.Message(MessageHud.MessageType.Center, "Brak przedmiotu " + rec.Prefab);
                return false;
            }
            int count = rec.OutCount > 0 ? rec.OutCount + Math.Max(0, Z() != null ? Z().GetInt("mr_koc955_premia", 0) : 0) : 1;
            return GiveItem(user, rec.Prefab, count);
        }

        /// <summary>
        /// Adds a cloned stack to the inventory. Whatever the rules say remains is dropped 0.6 m in
        /// front of the user and 1 m up. It returns true when everything fit or the drop was
        /// created.
        /// </summary>
        static bool GiveItem(Humanoid user, string prefabName, int n)
        {
            try
            {
                if (user == null || n <= 0) return false;
                GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) return false;
                Inventory inv = user.GetInventory();
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_stack = n;
                item.m_dropPrefab = prefab;
                int rest = MagiaKociolek967Rules.DropAfterAdd(inv != null && inv.AddItem(item), n, inv != null ? item.m_stack : n);
                if (rest <= 0) return true;
                return ItemDrop.DropItem(item, rest, user.transform.position + user.transform.forward * 0.6f + Vector3.up, Quaternion.identity) != null;
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolek953.GiveItem " + prefabName, e); return false; }
        }
    }
}
