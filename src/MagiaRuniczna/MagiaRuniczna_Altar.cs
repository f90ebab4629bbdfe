/*
 * Rules, limits and text formatting for a flight altar on a ship: it holds a pool of Eitr, burns
 * hearts while flying, and takes Eitr poured in by players. MagiaAltarRules holds the tunable
 * ranges, data keys and RPC names. Its FlightTick spends from a Store and reports through a
 * reusable Pay. It also covers pour, receipt and refund arithmetic, ship ownership claims, and a
 * Visual snapshot that the animation-rate helpers read. MagiaAltarRules818 checks refunds on the
 * receiving side, AltarPourReadout smooths the pour rate shown while pouring, and AltarHudRules
 * lays out the HUD lines, with SelfTest561 pinning their exact text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace MagiaRuniczna
{
    internal static class MagiaAltarRules818
    {
        // Zespół 818 dowód: rozliczony pour nie czeka na zegar, jest terminalnym zakończeniem.
        internal static bool TimeoutClosesLocally(MagiaAltarTransferRules.Verdict v) => false;

        // Zespół 818 dowód: zwrot Eitr wskazuje ostatniego rozliczonego właściciela,
        // nie samozwańca i nie sam instant powrotu peera.
        internal static float RefundAccepted(bool known, long owner, long prevOwner, float seenPool,
            bool alreadyRefunded, long sender, float give, float cap)
        {
            // Returns the amount of a refund to accept, 0 meaning reject: unknown state, a refund
            // already paid, sender 0 and any NaN, infinite or non-positive amount are all refused
            // before the sender is checked.
            if (!known || alreadyRefunded || sender == 0 || float.IsNaN(give) || float.IsInfinity(give) || give <= 0f)
                return 0f;
            // Only the current or the previous owner may send a refund; any other peer gets 0.
            if (sender != owner && sender != prevOwner)
                return 0f;
            // The accepted amount is capped by the non-negative cap and by the last seen pool plus
            // 1; e.g. cap 1200, seenPool 300, give 500 gives 301.
            float limit = Mathf.Min(cap > 0f ? cap : 0f, seenPool + 1f);
            return Mathf.Max(0f, Mathf.Min(give, limit));
        }
    }
    /// <summary>Wygładzony odczyt tempa i sumy dolewania.</summary>
    internal sealed class AltarPourReadout
    {
        internal float Rate, Total;
        bool _running;
        /// <summary>
        /// Adds one frame of pouring; amount is what moved this frame and dt its duration.
        /// </summary>
        internal void Step(float amount, float dt)
        {
            // The first Step after construction or after Stop clears Rate and Total, so each hold
            // starts from zero.
            if (!_running)
            {
                Rate = Total = 0f;
                _running = true;
            }
            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount < 0f) amount = 0f;
            // An unusable dt skips the frame entirely, though a reset above has already happened.
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f) return;
            Total += amount;
            // Exponential smoothing with a 0.2 s time constant and dt capped at 0.25 s; dt 0.02
            // gives w ≈ 0.095, so Rate moves about 9.5% toward amount/dt (0.6 per 0.02 s is 30/s).
            float w = 1f - (float)Math.Exp(-Math.Min(dt, 0.25f) * 5f);
            Rate += (amount / dt - Rate) * w;
        }
        internal void Stop() => _running = false;
    }

    internal static class MagiaAltarRules
    {
        /// <summary>
        /// Data keys for pool, heart count, seconds left on the burning heart and the flying flag;
        /// every reader and writer must use the same strings.
        /// </summary>
        internal const string ZPool = "mr_olt_pool", ZHearts = "mr_olt_serc",
            ZHeartSec = "mr_olt_serc_s", ZFly = "mr_olt_fly";

        /// <summary>
        /// RPC names; sender and receiver must register identical strings, or calls go unanswered.
        /// </summary>
        internal const string RpcPour = "MR_OltarzDolej", RpcPourAck = "MR_OltarzDolejOk",
            RpcHeart = "MR_OltarzSerce", RpcRefund = "MR_OltarzZwrot",
            RpcHeartAck = "MR_OltarzSerceOk";
        // Rodzaj prośby do ołtarza (int w pakiecie): 0 = dolewanie Eitru, 1 = Serce.
        internal enum TransferKind { Pour, Heart }

        /// <summary>
        /// Pool capacity default and the range it is clamped to.
        /// </summary>
        internal const float PoolCapDefault = 1200f;
        internal const float PoolCapMin = 100f, PoolCapMax = 5000f;

        /// <summary>
        /// Upkeep in Eitr per second while flying; UpkeepRate clamps configured values into 0.5–20.
        /// </summary>
        internal const float UpkeepDefault = 3f;
        internal const float UpkeepMin = 0.5f, UpkeepMax = 20f;

        /// <summary>
        /// Minutes one heart lasts in flight; HeartSeconds clamps into 0.5–120 and converts, so 12
        /// becomes 720 s.
        /// </summary>
        internal const float HeartMinutesDefault = 12f;
        internal const float HeartMinutesMin = 0.5f, HeartMinutesMax = 120f;

        internal const int HeartsMaxDefault = 2;            // maks. niespalonych serc w ołtarzu
        internal const int HeartsMaxMin = 1, HeartsMaxMax = 10;

        internal const bool HeartFreeDefault = false;       // serce wymagane (domyślnie)
        internal const bool HeartFreeDefaultOld = true;
        internal const string HeartWhere = "Runiczne Serce: wytwórz w Kręgu run (zakładka Tworzenie) i włóż przyciskiem + w panelu ołtarza.";

        // Koszt wytworzenia ołtarza (Jotunn-owy format komponentu).
        internal const string BuildRecipeDefault = "Stone:20,FineWood:10,MagiaRuniczna_GwiezdnaStal:4,Silver:6";
        internal const string HeartRecipeDefault = "SurtlingCore:1,BlackMetal:2,Crystal:2,Tar:6";

        internal const string HeartStationDefault = "piece_artisanstation";
        internal const string BuildStation = "piece_workbench";
        // Opcja: bez Srebra w koszcie i bez wymaganej stacji.
        internal const bool BuildNoSilverDefault = false;
        internal const string BuildSkippedItem = "Silver";
        internal const string PrefabName = "MagiaRuniczna_OltarzLotu";
        /// <summary>
        /// At most one altar per ship.
        /// </summary>
        internal const int ShipLimit = 1;
        internal const int FlightLevel = 3;
        internal const float RefundRadius = 12f;        // zwrot Eitru gdy ołtarz znika nagle
        internal const float PourPerSec = 30f;          // dolewanie: Eitr gracza → pula

        // wymiary modelu
        internal const float BaseW = 0.9f, BaseH = 0.1f;
        internal const float BodyBottomW = 0.7f, BodyTopW = 0.62f, BodyTop = 0.55f;
        internal const float PlateD = 0.76f, PlateT = 0.04f, PlateTop = 0.59f;
        internal const float BallD = 0.28f, BallCenterY = 0.86f;
        internal const float RingD = 0.38f;
        internal const float StemW = 0.2f, StemH = 0.08f;
        /// <summary>
        /// Five posts, matching the 72° steps in RestAngleDeg and OrbitAdvance.
        /// </summary>
        internal const int PostCount = 5;
        internal const float PostScale = 0.5f, PostH = 0.22f;
        internal const float PostGlowY = 0.11f, PostGlowR = 0.022f;
        internal const float PostRestRadius = 0.32f;
        /// <summary>
        /// FlyLift is the full rise at t = 1; FlyRadius equals PostRestRadius plus the 0.06 spread
        /// that PostRadius adds.
        /// </summary>
        internal const float FlyLift = 0.3f, FlyRadius = 0.38f;
        internal const float OrbitSeconds = 10f;
        internal const float BobAmp = 0.01f;
        internal const float TotalH = 1.05f, TotalFlyH = 1.11f;
        internal const float OrbMin = 0.4f;

        internal const float PourAimGraceSec = 0.4f;
        internal const float PoolReadoutEvery = 0.5f;
        internal const float FxFarDist = 40f, FxNearDist = 25f;
        internal const float LiteSwirlMul = 0.25f;
        internal const string VisualKey = "OltarzWyglad2V1";
        internal const bool VisualDefault = true;

        // progi ostrzeżeń
        internal const float LowPoolFrac = 0.15f, EmptyPoolFrac = 0.03f;
        internal const float LowFlightSec = 120f, EmptyFlightSec = 15f;

        // teksty
        internal const string PieceName = "Ołtarz lotu";
        internal const string PanelTitle = "Ołtarz lotu";
        internal const string AddHeartLabel = "Dodaj Runiczne Serce";
        internal const string HeartName = "Runiczne Serce";
        internal const string PourHint = "Dolewanie eitru do ołtarza";
        internal const string PourHoldLabel = "dolewanie do ołtarza (puść wcześniej = panel)";
        internal const string MsgNoHeart = "Brak Runicznego Serca";
        internal const string MsgLowEitr = "Za mało eitru w ołtarzu";
        internal const string CounterTitle = "Ołtarz lotu";
        internal const string MsgNoFreeFlow = "Brak wolnego przepływu";
        internal const float StartMsgEvery = 2f;
        internal const string MsgOnlyOnShip = "Ołtarz można postawić tylko na statku";
        internal const string MsgOneOnShip = "Na tym statku może stać tylko jeden ołtarz";

        /// <summary>
        /// Post k rests at 36°, 108°, 180°, 252°, 324°.
        /// </summary>
        internal static float RestAngleDeg(int k) => 36f + 72f * k; // 5 kątów odpoczynku

        internal static float Lift(float t) => FlyLift * Clamp01(t);
        internal static float PostRadius(float t) => PostRestRadius + 0.06f * Clamp01(t);

        /// <summary>
        /// Advances the post orbit angle in degrees; t is how far the altar is raised, read through
        /// Clamp01.
        /// </summary>
        internal static float OrbitAdvance(float acc, float dt, float t, bool flying)
        {
            float aloft = Clamp01(t);
            if (flying)
            {
                const float speed = 36f;
                // Flying: 36°/s scaled by the raised fraction, so a fully lowered altar does not
                // orbit.
                acc += speed * dt * aloft;
            }
            else
            {
                // Landed: finds the next multiple of 72° at or above acc, with the 1e-3 keeping an
                // angle already on a multiple from jumping to the following one; e.g. acc 100
                // targets 144.
                float completed = (float)Math.Ceiling(acc / 72f - 1e-3f) * 72f;
                // Eases toward that slot at no less than 12°/s and never overshoots, so posts
                // settle on rest angles; acc 100, aloft 0, dt 0.1 reaches 101.2.
                float still = Math.Max(36f * aloft, 12f) * dt;
                acc += Math.Min(still, Math.Max(0f, completed - acc));
            }
            // Wraps the angle back into 0–360.
            while (acc >= 360f)
                acc -= 360f;
            return acc;
        }

        // rozmiar orbity proporcjonalny do bieżącej energii (brak energii = minimum)
        internal static float OrbScale(float pool, float cap) =>
            cap <= 0f ? OrbMin : OrbMin + (1f - OrbMin) * Clamp01(pool / cap);

        internal static float Clamp01(float v) => Math.Max(0f, Math.Min(1f, v));

        // czytelne granice z konfiguracji: dolna >0, górna nie więcej niż 20 (0,5–20 eitru/s)
        internal static float UpkeepRate(float configured) => Clamp(configured, UpkeepMin, UpkeepMax);
        internal static float HeartSeconds(float minutes) => Clamp(minutes, HeartMinutesMin, HeartMinutesMax) * 60f;
        internal static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);
        internal static int ClampHearts(int v) => v < HeartsMaxMin ? HeartsMaxMin : (v > HeartsMaxMax ? HeartsMaxMax : v);
        /// <summary>
        /// Pool needed to start: the flat 50 start cost plus two seconds of upkeep; upkeep 3 needs
        /// 56.
        /// </summary>
        internal static float ReadyPool(float upkeepPerSec) => 50f + upkeepPerSec * 2f;
        internal static bool ReadyToStart(Store s, float upkeepPerSec) =>
            s.Hearts >= 1 && s.Pool >= ReadyPool(upkeepPerSec);

        /// <summary>
        /// Charges one tick against the Store and fills into (or a new Pay); every flag is reset
        /// first so a reused Pay carries nothing from the previous tick.
        /// </summary>
        internal static Pay FlightTick(Store s, float dt, bool startNow, bool boost,
            float upkeepPerSec, float shiftMult, float heartSeconds, Pay into, bool air = true)
        {
            var p = into ?? new Pay();
            p.Ok = false; p.NoHeart = false; p.NoEitr = false; p.HeartGone = false;
            p.Started = false; p.What = "utrzymanie";
            // No heart fails before any cost is taken, whether starting or keeping up.
            if (s.Hearts <= 0) { p.NoHeart = true; p.What = startNow ? "start" : "utrzymanie"; return p; }
            // Upkeep on water or ground costs nothing and does not burn the heart.
            if (!startNow && !air) { p.Ok = true; p.What = "na wodzie lub gruncie, bez kosztu"; return p; }
            float cost;
            if (startNow) { cost = 50f; p.What = "start"; }
            else
            {
                // Boost multiplies upkeep by shiftMult clamped to 1–5; upkeep 3, dt 0.5,
                // multiplier 2 costs 3.
                float mult = boost ? Clamp(shiftMult, 1f, 5f) : 1f;
                cost = upkeepPerSec * dt * mult;
                if (boost)
                    p.What = "utrzymanie ×" + shiftMult.ToString("0.0",
                        System.Globalization.CultureInfo.InvariantCulture) + " (Shift)";
            }
            // Too little in the pool fails with NoEitr and leaves the pool and the heart
            // untouched.
            if (s.Pool < cost) { p.NoEitr = true; return p; }
            s.Pool -= cost;
            p.Ok = true; p.Started = startNow;
            // Only upkeep ticks burn the heart; the start tick pays 50 and nothing more.
            if (!startNow)
            {
                // HeartSec 0 means no heart is burning yet, so a fresh one begins with the full
                // duration.
                if (s.HeartSec <= 0f) s.HeartSec = heartSeconds;
                s.HeartSec -= dt;
                // When the burning heart runs out, one heart is removed and HeartSec returns to 0,
                // so the next tick starts the next heart.
                if (s.HeartSec <= 0f) { s.Hearts--; s.HeartSec = 0f; p.HeartGone = true; }
            }
            return p;
        }

        internal static bool CanAddHeart(int hearts, int max) => hearts < max;

        /// <summary>
        /// Fraction of the current heart still left; 1 when none is burning.
        /// </summary>
        internal static float BurnFraction(float heartSec, float heartSeconds) =>
            heartSec <= 0f || heartSeconds <= 0f ? 1f : Clamp01(heartSec / heartSeconds);

        // Jeden punkt prawdy dla klawisza i guzika.
        internal static bool CanPressAdd(int hearts, int max, bool free, int itemsInInventory) =>
            CanAddHeart(hearts, max) && (free || itemsInInventory >= 1);

        // claimsItem: czy lokalny item by zniknął.
        internal static void HeartRequest(int hearts, int max, bool freeCfg, bool claimsItem, out bool ok, out bool freeUsed)
        {
            // freeUsed just mirrors the free setting; ok needs room for a heart and either free
            // mode or an item the caller can take.
            freeUsed = freeCfg;
            ok = CanAddHeart(hearts, max) && (freeCfg || claimsItem);
        }

        // Nigdy nie przekraczamy pojemności, ale też nie odejmujemy już pełnego zbiornika.
        internal static float AddPool(float pool, float amount, float cap)
        {
            // Zero or negative amounts leave the pool unchanged.
            if (amount <= 0f) return pool;
            float after = pool + amount;
            if (!(after > cap)) return after;
            // pool 1190 + 30 with cap 1200 gives 1200; a pool already above cap stays where it is
            // instead of being cut down.
            return pool > cap ? pool : cap;
        }

        // Właścicielem statku ma być gracz na pokładzie z najniższym peer ID.
        internal static bool ShouldClaimOwnership(bool iAmOwner, bool shipVerified, bool ownerAboard,
            long myPeer, IList<long> aboardPeers)
        {
            // Never claims while already owner, before the ship is verified, while the owner is
            // aboard, with peer 0, or with no list.
            if ((iAmOwner || !shipVerified) || ownerAboard || myPeer == 0 || aboardPeers == null) return false;
            bool iAboard = false; long low = long.MaxValue;
            // Finds the lowest non-zero peer aboard; with [0, 7, 3] and myPeer 3 the result is
            // true.
            for (int i = 0; i < aboardPeers.Count; i++)
            {
                long p = aboardPeers[i];
                if (p == 0) continue;
                if (p == myPeer) iAboard = true;
                if (p < low) low = p;
            }
            return iAboard && low == myPeer;
        }

        /// <summary>
        /// When the ship's recorded owner is aboard, only that owner may claim; when there is no
        /// owner or the owner is absent, the lowest-peer rule decides.
        /// </summary>
        internal static bool ShouldClaimOwnership603(bool iAmOwner, bool shipVerified,
            bool ownerAboard, long myPeer, IList<long> aboardPeers, long shipOwner) =>
            !iAmOwner && shipVerified && myPeer != 0 && aboardPeers != null &&
            (shipOwner == 0 || !aboardPeers.Contains(shipOwner)
                ? ShouldClaimOwnership(false, true, ownerAboard, myPeer, aboardPeers)
                : myPeer == shipOwner);

        /// <summary>
        /// Eitr a player can take back from a refund: limited by free room below max, with gains of
        /// 0.01 or less dropped; give 40, max 100, current 80 gives 20.
        /// </summary>
        internal static float RefundGain(float give, float maxEitr, float curEitr)
        {
            float room = Math.Max(0f, maxEitr - curEitr);
            float transfer = Math.Min(Math.Max(0f, give), room);
            if (!(transfer > 0.01f)) return 0f;
            return transfer;
        }

        /// <summary>
        /// Hearts returned as items when the altar goes; none in free-heart mode, and negative
        /// counts give 0.
        /// </summary>
        internal static int HeartDropCount(int hearts, bool heartFreeCfg) =>
            heartFreeCfg ? 0 : Math.Max(0, hearts);

        internal static bool MayPour(bool aimedAtAltar, bool alive, bool uiFree,
            bool iAmZdoOwner, bool iAmBuilder, bool bookInHand) =>
            aimedAtAltar && alive && uiFree;

        /// <summary>
        /// Part of a pour the pool actually takes: pool 1190, amount 30, cap 1200 accepts 10; a
        /// full or over-full pool accepts 0.
        /// </summary>
        internal static float PourAccepted(float pool, float amount, float cap)
        {
            float d = AddPool(pool, amount, cap) - pool;
            return !(d > 0f) ? 0f : (d >= amount ? amount : d);
        }
        /// <summary>
        /// Tolerance for a pour receipt: 0.01 plus 0.01% of the request; asking 30 lets a receipt
        /// up to 30.013 through.
        /// </summary>
        internal static float ReceiptSlack(float asked) =>
            0.01f + (asked > 0f ? asked : 0f) * 1e-4f;
        internal static bool ReceiptFits(float accepted, float asked) =>
            !float.IsNaN(accepted) && !float.IsInfinity(accepted) &&
            accepted >= 0f && accepted <= asked + ReceiptSlack(asked);

        /// <summary>
        /// Keeps pouring while use is held and either aim is on the altar or it was lost no longer
        /// than grace seconds ago; with grace 0.4, losing aim at 10.0 still pours at 10.3.
        /// </summary>
        internal static bool PourAimKeeps(bool rawAimed, bool useDown, float sinceAimOk,
            float now, float grace)
        {
            if (!useDown) return false;
            if (rawAimed) return true;
            if (float.IsNaN(sinceAimOk) || float.IsNaN(now) || float.IsNaN(grace) || grace < 0f)
                return false;
            return now - sinceAimOk <= grace;
        }

        /// <summary>
        /// Amount to send this frame: capped by the per-frame rate and by what is left of both
        /// player Eitr and pool room after the amounts already gathered (acc) and in flight; e.g.
        /// rate 0.6, Eitr 10, acc 9.7 sends 0.3.
        /// </summary>
        internal static float PourWant(float rateDt, float eitr, float room, float acc, float inFlight)
        {
            float w = Math.Min(rateDt, Math.Min(eitr - acc - inFlight, room - acc - inFlight));
            return !(w > 0f) ? 0f : w;
        }

        /// <summary>
        /// Charges the player the accepted amount, but never more than they hold now, and never
        /// below 0.
        /// </summary>
        internal static float PourCharge(float accepted, float eitrNow) =>
            Math.Max(0f, Math.Min(accepted, eitrNow));

        /// <summary>
        /// Boost never applies on a start tick; otherwise it counts if held at the tick or seen
        /// during it.
        /// </summary>
        internal static bool BoostForTick(bool startNow, bool atTick, bool seenInTick) =>
            !startNow && (atTick || seenInTick);

        /// <summary>
        /// Flight seconds left in hearts: all but the burning one count in full, plus what remains
        /// on it; 3 hearts, 200 s left, 720 s each gives 1640.
        /// </summary>
        internal static float HeartFlightSeconds(int hearts, float heartSec, float heartSeconds)
        {
            if (hearts <= 0 || heartSeconds <= 0f) return 0f;
            float firstBurn = heartSec > 0f ? Math.Min(heartSec, heartSeconds) : heartSeconds;
            return (hearts - 1) * heartSeconds + firstBurn;
        }

        internal static string HeartsHover(int hearts, int max, float heartSec, float heartSeconds)
        {
            string left = "Serca " + Math.Max(0, hearts) + "/" + max;
            if (hearts <= 0) return left;
            // Rounds up to whole minutes, with the 0.001 keeping exact minutes from rounding up;
            // 1640 s shows 28, and at least 1 is shown.
            int minutes = (int)Math.Ceiling(HeartFlightSeconds(hearts, heartSec, heartSeconds) / 60f - 0.001f);
            return left + ", ok. " + Math.Max(1, minutes) + " min lotu";
        }

        /// <summary>
        /// Hearts are checked before the pool, so a missing heart is reported even when the pool is
        /// low too; null means start is allowed.
        /// </summary>
        internal static string StartRefusal(int hearts, float pool, float needed)
        {
            if (hearts < 1) return MsgNoHeart;
            if (pool < needed) return MsgLowEitr;
            return null;
        }

        /// <summary>
        /// The ship's own data decides when known; otherwise the altar's flying flag does.
        /// </summary>
        internal static bool RemovalLocked(bool shipZdoKnown, bool shipFlying, bool altarFlyFlag) =>
            shipZdoKnown ? shipFlying : altarFlyFlag;

        /// <summary>
        /// Shows pool clamped to 0–cap and floored, with 0.0001 guarding values just under a whole
        /// number; 726.4 of 1200 is "726 / 1200".
        /// </summary>
        internal static string PoolText(float pool, float cap) =>
            (int)Math.Floor(Math.Max(0f, Math.Min(pool, cap)) + 0.0001f) + " / " + (int)Math.Floor(cap + 0.0001f);

        internal static string PoolReadout(float pool, float cap)
        {
            // Same as PoolText without spaces, after turning NaN or infinite input into 0.
            if (float.IsNaN(pool) || float.IsInfinity(pool)) pool = 0f;
            if (float.IsNaN(cap) || float.IsInfinity(cap) || cap < 0f) cap = 0f;
            return (int)Math.Floor(Math.Max(0f, Math.Min(pool, cap)) + 0.0001f) + "/" + (int)Math.Floor(cap + 0.0001f);
        }

        /// <summary>
        /// Lighter effects only for a flying altar this client does not own.
        /// </summary>
        internal static bool FxLite(bool flying, bool isZdoOwner) =>
            flying && !isZdoOwner;

        internal static bool MayClaimNow(bool pouringHeld, bool flying) => !pouringHeld && !flying;

        /// <summary>
        /// Builds the visual snapshot; danger is 1 minus the safer of the energy and heart ramps,
        /// so either running low raises it.
        /// </summary>
        internal static Visual VisualState(float pool, float cap, int hearts,
            float heartSec, float heartSeconds, bool flying, Visual into = null)
        {
            var v = into ?? new Visual();
            float frac = cap > 0f ? Clamp01(pool / cap) : 0f;
            float fs = HeartFlightSeconds(hearts, heartSec, heartSeconds);
            float energyDanger = Clamp01((frac - EmptyPoolFrac) / (LowPoolFrac - EmptyPoolFrac));
            float heartDanger = Clamp01((fs - EmptyFlightSec) / (LowFlightSec - EmptyFlightSec));
            float danger = 1f - Math.Min(energyDanger, heartDanger);
            // With no hearts danger is always full.
            if (hearts <= 0) danger = 1f;
            v.PoolFrac = frac; v.FlightSec = fs; v.Flying = flying; v.Danger = danger;
            // Base level; resting at 9% pool is 0.3635, and danger 0.5 lowers it by 46% to about
            // 0.196.
            float f = flying ? 0.8f + 0.20f * frac : 0.35f + 0.15f * frac;
            v.Level = f * (1f - 0.92f * danger);
            // Mode order: full danger is Empty, any danger is Low, otherwise Flight or Rest.
            v.Mode = danger >= 0.999f ? VisualMode.Empty
                : (danger > 0f ? VisualMode.Low : (flying ? VisualMode.Flight : VisualMode.Rest));
            return v;
        }
        /// <summary>
        /// Shorthand using no burning heart and 720 s per heart.
        /// </summary>
        internal static Visual VisualState(float pool, float cap, int hearts, bool flying)
            => VisualState(pool, cap, hearts, 0f, 720f, flying, null);

        /// <summary>
        /// Brightness multiplier for warning flicker: 1 with no danger, otherwise three mixed sines
        /// per seed give dips.
        /// </summary>
        internal static float FlickerMul(float t, float danger, int seed)
        {
            danger = Clamp01(danger);
            if (danger <= 0f) return 1f;
            float x = (Mathf.Sin(t * 7.3f + seed * 1.7f) + Mathf.Sin(t * 11.7f + seed * 2.9f + 1.3f) + Mathf.Sin(t * 19.1f + seed * 0.7f + 4.1f)) / 3f;
            // blink is 0 while the sine mix stays above 0.25 and reaches 1 at −0.5 or below.
            float blink = Clamp01((LiteSwirlMul - x) / 0.75f);
            // From danger about 0.87 on, the dip goes all the way down to 0.05.
            return 1f - 0.95f * Clamp01(danger * 1.15f) * blink;
        }
        internal static float ArcRate(Visual v)
        {
            if (v == null) return 0f;
            // Empty mode keeps a faint arc rate, 0.05 to 0.12, instead of stopping.
            if (v.Mode == VisualMode.Empty) return 0.05f + 0.07f * Clamp01(v.Level / StemH);
            return (v.Flying ? 2.5f + 3.5f * v.Level : LiteSwirlMul + 0.5f * v.Level)
                * (1f - 0.6f * v.Danger);
        }
        internal static float RingSpeed(Visual v, int ring)
        {
            // Per-ring base speeds; out-of-range ring indices are clamped to 0–2.
            float[] speed = { 14f, -23f, 35f };
            float baseSpeed = speed[ring < 0 ? 0 : (ring > 2 ? 2 : ring)];
            if (v == null) return baseSpeed;
            return baseSpeed * (v.Flying ? 3.2f : 1f)
                * (1f - 0.55f * v.Danger);
        }
        internal static float SwirlRate(Visual v)
        {
            if (v == null) return 0f;
            // Empty mode cuts the swirl to a quarter.
            return (v.Flying ? 14f + 12f * v.Level : 3f + 6f * v.Level)
                * (v.Mode == VisualMode.Empty ? LiteSwirlMul : 1f);
        }

        internal static float OrbSpin(Visual v, int layer)
        {
            // Layer 0 spins one way, every other layer the other, faster way.
            float baseSpin = layer == 0 ? 22f : -36f;
            if (v == null) return baseSpin;
            return baseSpin * (v.Flying ? 3f : 1f) * (1f - 0.55f * v.Danger);
        }

        internal static float PulseAmp(Visual v)
            => v != null ? (v.Flying ? 0.07f : 0.025f + 0.02f * v.Level) * (1f - 0.5f * v.Danger) : 0.03f;

        internal static float PulseHz(Visual v) => v != null ? (v.Flying ? 0.85f : 0.33f) : 0.33f;

        /// <summary>
        /// Shows flight time as the lesser of heart time and energy time; not flying, the 50 start
        /// cost is taken from the pool first.
        /// </summary>
        internal static string FlightRemainLabel(int hearts, float heartSec, float heartSeconds,
            float pool, float upkeepPerSec, bool flying)
        {
            if (hearts <= 0) return "Brak Serca – brak lotu";
            float total = HeartFlightSeconds(hearts, heartSec, heartSeconds);
            // Upkeep at or below 0.01 falls back to the default 3, which avoids dividing by zero.
            float upkeepReadout = upkeepPerSec > 0.01f ? upkeepPerSec : UpkeepDefault;
            // pool 356, upkeep 3, not flying: (356−50)/3 = 102 s, shown as 1:42.
            float cost = (flying ? Math.Max(0f, pool) : Math.Max(0f, pool - 50f)) / upkeepReadout;
            float remain = Math.Min(total, cost);
            return "Lot ~" + FmtMinSec(remain)
                + "  ·  Serca " + FmtMinSec(total)
                + "  ·  energia " + FmtMinSec(cost);
        }

        internal static string FmtMinSec(float sec)
        {
            if (sec < 0f || float.IsNaN(sec) || float.IsInfinity(sec)) sec = 0f;
            // The 0.001 keeps 59.9995 from showing 0:59; it becomes 1:00.
            int total = (int)Math.Floor(sec + 0.001f);
            int minutes = total / 60;
            return minutes + ":" + (total % 60).ToString("00");
        }

        // --- etykiety jednostki -------------------------------------------------

        internal static string Unit(bool flow) => flow ? "Y" : "eitr";

        internal static string PourHintFor(bool flow)
            => flow ? "Dolewanie Y do ołtarza" : "Dolewanie eitru do ołtarza";

        internal static string MsgLowFor(bool flow)
            => flow ? "Za mało Y w ołtarzu" : MsgLowEitr;

        internal static string HoverPour(bool flow) => " przytrzymaj: dolej " + Unit(flow);

        // wiersz licznika (gracz stoi na statku, nie na ołtarzu)
        internal static string CounterValue(bool flow, string readout)
            => (flow ? "energia " : "eitr ") + readout + (flow ? " Y" : "");

        // nagłówek obwieszczenia ołtarza
        internal static string HoverHead(bool flow, string readout)
            => "Ołtarz lotu – " + CounterValue(flow, readout);

        internal static string StartRefusal(int hearts, float pool, float needed, bool flow)
        {
            string reason = StartRefusal(hearts, pool, needed);
            // Swaps only the low-pool message for the unit-specific one; a missing heart keeps its
            // text.
            return reason == MsgLowEitr ? MsgLowFor(flow) : reason;
        }

        // --- wytwarzanie (Jötunn) ----------------------------------------------
        internal static string BuildRecipeEffective(string recipeText, bool noSilver)
        {
            // With noSilver off the text is returned as written and unparsed.
            if (!noSilver) return recipeText;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Rebuilding through ParseRecipe also drops invalid entries and turns ';' into ',';
            // the default becomes "Stone:20,FineWood:10,MagiaRuniczna_GwiezdnaStal:4".
            foreach (KeyValuePair<string, int> pair in ParseRecipe(recipeText))
            {
                if (string.Equals(pair.Key, BuildSkippedItem, StringComparison.OrdinalIgnoreCase)) continue;
                if (sb.Length > 0) sb.Append(',');
                sb.Append(pair.Key).Append(':').Append(pair.Value);
            }
            return sb.ToString();
        }
        /// <summary>
        /// With noSilver on, the empty string means no station is required.
        /// </summary>
        internal static string BuildStationEffective(bool noSilver) => noSilver ? "" : BuildStation;

        // czytelny zapis kosztorysu: Stone:20,FineWood:10
        internal static List<KeyValuePair<string, int>> ParseRecipe(string text)
        {
            var list = new List<KeyValuePair<string, int>>();
            if (string.IsNullOrEmpty(text)) return list;
            // Entries split on ',' or ';'; each must be name:count with a positive integer count,
            // or it is skipped. Parts after the second ':' are ignored and duplicate names are
            // kept.
            foreach (string entry in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Trim().Split(':');
                int count;
                if (parts.Length >= 2 && parts[0].Trim().Length != 0 && int.TryParse(parts[1].Trim(), out count) && count > 0)
                    list.Add(new KeyValuePair<string, int>(parts[0].Trim(), count));
            }
            return list;
        }

        /// <summary>
        /// Altar state that FlightTick changes in place.
        /// </summary>
        internal sealed class Store
        {
            internal float Pool;
            internal int Hearts;
            internal float HeartSec;
        }

        /// <summary>
        /// Result of one FlightTick; What holds the displayed reason for the charge.
        /// </summary>
        internal sealed class Pay
        {
            internal bool Ok;
            internal bool NoHeart;
            internal bool NoEitr;
            internal bool HeartGone;
            internal bool Started;
            internal string What;
        }

        /// <summary>
        /// Snapshot from VisualState; Level and Danger drive the rate helpers below.
        /// </summary>
        internal sealed class Visual
        {
            internal VisualMode Mode;
            internal float Level;
            internal float Danger;
            internal float PoolFrac;
            internal float FlightSec;
            internal bool Flying;
        }

        internal enum VisualMode
        {
            Rest,
            Flight,
            Low,
            Empty
        }
    }

    internal static class AltarHudRules
    {
        internal const int StatusLines = 2;
        internal const float RuneLineY = 118f, RuneLineH = 36f;
        internal const float LineH = 26f, LineW = 980f;
        internal const float Gap = 2f;
        internal const float StaleSeconds = 0.3f;
        internal const string KeyCounter = "oltarz.licznik";
        internal const string KeyAltarPour = "oltarz.dolej";
        internal const string KeyPillarPour = "slup.osadz";
        internal const string Sep = "  ·  ";

        /// <summary>
        /// Status lines start below the rune line: 118 + 36 + 2 = 156, then every 26 px (182, …).
        /// </summary>
        internal static float LineY(int i) => RuneLineY + RuneLineH + Gap + i * LineH;

        /// <summary>
        /// The counter shows only on a ship with an altar, and not while aiming at the altar
        /// itself.
        /// </summary>
        internal static bool CounterWanted(bool onShipWithAltar, bool aimingAtAltar) =>
            onShipWithAltar && !aimingAtAltar;

        internal static string CounterLine(string title, string value) => title + Sep + value;

        internal static string AltarPourLine(string head, float rate, float total, string unit) =>
            head + Sep + Num(rate) + " " + unit + "/s" + Sep + Num(total) + " " + unit;

        /// <summary>
        /// Total is floored, so 12.7 shows 12.
        /// </summary>
        internal static string PillarPourLine(string head, float total, bool y) =>
            head + Sep + (int)Math.Floor(total) + (y ? " Y" : "");

        /// <summary>
        /// Pour line with total, rate and stock; negative inputs show as 0.
        /// </summary>
        internal static string PillarPourLine602(string head, float total, float rate, float have, float cap, bool y)
        {
            string unit = y ? " Y" : " eitru";
            return head + Sep + "+" + (int)Math.Floor(Math.Max(0f, total)) + unit
                + Sep + Num(Math.Max(0f, rate)) + unit + "/s"
                + Sep + "zapas " + (int)Math.Floor(Math.Max(0f, have)) + "/" + (int)Math.Floor(Math.Max(0f, cap)) + unit;
        }

        /// <summary>
        /// Rate over at least 0.25 s, so very short holds don't spike; 5 in 0.1 s reads 20/s.
        /// </summary>
        internal static float PourRate602(float total, float seconds) =>
            total <= 0f ? 0f : total / Math.Max(0.25f, seconds);

        /// <summary>
        /// One decimal with a comma separator whatever the culture; 289.94 becomes "289,9".
        /// </summary>
        private static string Num(float v) =>
            v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');

        /// <summary>
        /// Checks layout and exact line text against fixed expectations; changing Sep, Num or any
        /// format above makes it return false.
        /// </summary>
        internal static bool SelfTest561()
        {
            bool lines = LineY(0) == 156f && LineY(1) == 182f && LineY(0) > 154f;
            bool counter = CounterWanted(true, false) && !CounterWanted(true, true) && !CounterWanted(false, false);
            bool altarPour = AltarPourLine("Dolewanie Y do ołtarza", 7f, 289.94f, "Y")
                == "Dolewanie Y do ołtarza  ·  7,0 Y/s  ·  289,9 Y";
            bool pillarPour = PillarPourLine("Dolewanie Y do słupa", 12.7f, true)
                == "Dolewanie Y do słupa  ·  12 Y";
            bool counterLine = CounterLine("Ołtarz lotu", MagiaAltarRules.CounterValue(true, "726/1200"))
                == "Ołtarz lotu  ·  energia 726/1200 Y";
            return lines && counter && altarPour && pillarPour && counterLine;
        }
    }
}
