/*
 * Static decision rules for a paid portal and bridge. They cover reserving and charging essence,
 * opening, refunding and sealing a reservation, mounting and spending a rune heart, picking a map
 * target, placing the exit and gating returns. Self-tests exercise these rules. A reservation's
 * state is a single status char. The ledger is a comma-joined string of
 * nonce:status:user:id:amount entries that PutFull rewrites, Each parses and Latest queries. The
 * On* methods map a status and flags to an Act, and Play/Apply push message sequences through them
 * on a Box to model loss, replay, reordering, timeout, reconnect and device loss. FlowSelfTest,
 * FlowModel and PickSelfTest stop at the first failed check and return false with the reason in
 * why.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MagiaRuniczna
{
    // Reguły portalu i mostu w jednym miejscu: rezerwacja, opłata, zwrot,
    // serce, wybór celu i samotesty. Plik bez zależności od Unity.
    internal static class MagiaBifrostAuthRules
    {
        // 3,5 m dystansu interakcji plus 1,5 m zapasu sieciowego.
        internal const float UseDistance = 3.5f;
        /// <summary>
        /// UseDistance plus NetSlack gives the 5 m ceiling in NearEnough. PickSelfTest also uses
        /// this 1.5 as a charge time, so its 50% and ready checks depend on this value.
        /// </summary>
        internal const float NetSlack = 1.5f;
        internal const string NeedHeartChargeMsg = "Serce wyczerpane – włóż nowe Serce Runiczne w krąg";
        /// <summary>
        /// Shared refusal text returned by Open, PointJumpProblem, TargetProblem and
        /// JumpWithoutChargeMessage. The self-tests compare against it with string equality, so
        /// every caller matching the text stays in step only through this constant.
        /// </summary>
        internal const string HeartExhaustedMessage = "Serce wyczerpane – włóż nowe Serce Runiczne w krąg";
        internal const float ScoutSlackMeters = 8f;
        /// <summary>
        /// The self-tests pass this 12 into BlocksReturn, HoldIsLive and ChargeStillOnTarget, so
        /// their expected outcomes depend on it. For example, a HoldIsLive age of 12 against
        /// staleAfter 8 is not live.
        /// </summary>
        internal const float ChargeCursorSlackMeters = 12f;

        /// <summary>
        /// Outcome of the On* rules. None leaves the entry as it is, Take charges, Open opens once,
        /// Refund pays back, and Seal marks an opened payment as settled, which Apply records as
        /// 'o'.
        /// </summary>
        internal enum Act
        {
            None,
            Take,
            Open,
            Refund,
            Seal
        }

        /// <summary>
        /// Model of one reservation as Apply sees it. Book is the status char: '\0' before any
        /// charge, 'p' after Take, 'o' after Seal, 'r' after Refund. Taken, Refunded and Opens
        /// accumulate so the self-tests can assert that nothing is charged, refunded or opened
        /// twice.
        /// </summary>
        internal struct Box
        {
            internal char Book;
            /// <summary>
            /// Set by a successful ReserveReply and cleared by Timeout.
            /// </summary>
            internal bool Live;
            internal bool Opened;
            /// <summary>
            /// Cleared by DeviceGone. While false, OnTick only refunds an unopened 'p'.
            /// </summary>
            internal bool Known;
            internal int Taken;
            internal int Refunded;
            internal int Opens;
            /// <summary>
            /// A charge needs Price above zero and Have at least Price.
            /// </summary>
            internal int Price;
            internal int Have;
        }

        /// <summary>
        /// Messages Play can deliver. Timeout and DeviceGone only clear a flag; the other three run
        /// the matching On* rule.
        /// </summary>
        internal enum Msg
        {
            ReserveReply,
            PayNotice,
            Timeout,
            Reconnect,
            DeviceGone
        }

        // Gracz stoi w zasięgu użycia, z zapasem sieciowym.
        internal static bool NearEnough(float dist)
        {
            // The accepted range is [0, 5] m inclusive. Negative distances fail, and so does NaN,
            // because every comparison with NaN is false.
            return dist >= 0f && dist <= UseDistance + NetSlack;
        }

        // Wpis bez gracza, urządzenia i kwoty.
        internal static string Put(string ledger, long nonce, char status)
        {
            // Writes user, id and amount as zero, so the entry still has five fields and Each
            // reads them back as 0.
            return PutFull(ledger, nonce, status, 0L, 0L, 0);
        }

        // Pobranie — tylko gdy rezerwacja wiąże i esencji starcza.
        internal static Act OnReserveReply(char book, bool live, int have, int price)
        {
            // Passes true for bothHeld, so only the status, the hold's liveness and the essence
            // decide. A second reply after status 'p' finds a status other than '\0' and returns
            // None, which stops a double charge.
            if (!MayTake(book, true, live, have, price)) return Act.None;
            return Act.Take;
        }

        // Pobranie serca, gdy urządzenie jeszcze go nie ma.
        internal static Act OnHeartReply(char book, bool live, bool mounted, bool hasHeart)
        {
            // Same one-shot guard as the reserve path. Take needs status '\0', a live hold, an
            // empty mount and a heart to take.
            if (!MayTakeHeart(book, live, mounted, hasHeart)) return Act.None;
            return Act.Take;
        }

        // Potwierdzenie opłaty otwiera tylko zapłaconą, żywą rezerwację.
        internal static Act OnPayNotice(char book, bool bothHeld, bool live, bool already)
        {
            // already is the opened flag, so a replayed notice after the first Open returns None.
            // A notice that arrives before the reserve reply sees status '\0' and is dropped, not
            // queued.
            if (!MayOpen(book, bothHeld, live, already)) return Act.None;
            return Act.Open;
        }

        internal static Act OnHeartNotice(char book, bool live, bool mounted)
        {
            // Heart counterpart of OnPayNotice. Only an offered 'h' with a live hold and nothing
            // mounted opens; a mounted 'H' returns None.
            if (book != 'h' || !live || mounted) return Act.None;
            return Act.Open;
        }

        // Serce wraca, gdy urządzenia już nie ma albo rezerwacja wygasła bez montażu.
        internal static Act OnHeartTick(char book, bool mounted, bool live, bool deviceAlive)
        {
            // Handles only heart entries: 'h' offered, or 'H' mounted as SealHeart produces. Any
            // other status, including the 'q' written after a refund, returns None, so a refunded
            // heart is not paid twice.
            if (book != 'h' && book != 'H') return Act.None;
            // A dead device refunds even a mounted 'H', because HeartDeviceAlive is false when the
            // object, prefab or heart is missing. For example, OnHeartTick('H', true, false,
            // false) gives Refund.
            if (!deviceAlive) return Act.Refund;

            // With the device alive, only an offered, unmounted 'h' whose hold has lapsed is
            // refunded. An 'H' on a live device stays.
            if (MayRefundHeart(book, mounted, live)) return Act.Refund;
            return Act.None;
        }

        // Urządzenie żyje tylko gdy istnieje, ma właściwy prefab i serce.
        internal static bool HeartDeviceAlive(bool zdoExists, bool rightPrefab, bool hasHeartOnDevice)
        {
            // All three must hold. A device with the right prefab but no heart counts as gone,
            // which triggers the refund in OnHeartTick.
            return zdoExists && rightPrefab && hasHeartOnDevice;
        }

        // Co zrobić z wpisem po ponownym połączeniu. Nieznane urządzenie
        // oddaje tylko nieotwartą opłatę.
        internal static Act OnTick(char book, bool opened, bool live, bool deviceKnown)
        {
            // With the device unknown, only the opened flag is left to decide on. An opened 'p'
            // returns None and stays 'p', neither refunded nor sealed.
            if (!deviceKnown)
            {
                if (book == 'p' && !opened) return Act.Refund;
                return Act.None;
            }
            // With the device known, a refund needs 'p', no opening and a dead hold. An opened 'p'
            // is sealed whether or not the hold is still live. Any other status, such as 'o' or
            // 'r', is left alone, so a repeated Reconnect does nothing.
            if (MayRefund(book, opened, live)) return Act.Refund;
            if (book == 'p' && opened) return Act.Seal;
            return Act.None;
        }

        // Sekwencja ze stratą, powtórką, złą kolejnością, czasem, ponownym
        // połączeniem i zniknięciem:

        internal static void Play(ref Box box, Msg[] sent, bool[] drop, bool[] replay)
        {
            // Builds the delivered stream first. A true drop[i] removes sent[i], and a true
            // replay[i] inserts a copy right after it. A null or shorter array means no drop or
            // replay for the remaining indices.
            List<Msg> wire = new List<Msg>();
            for (int i = 0; i < sent.Length; i++)
            {
                bool lost = drop != null && i < drop.Length && drop[i];
                if (lost) continue;
                wire.Add(sent[i]);
                if (replay != null && i < replay.Length && replay[i])
                    wire.Add(sent[i]);
            }
            // Messages are applied strictly in wire order. For example, sent {Reserve, Pay,
            // Timeout, Reconnect} with drop {f,t,f,f} and replay {f,f,f,t} yields the wire
            // {Reserve, Timeout, Reconnect, Reconnect}.
            for (int j = 0; j < wire.Count; j++) Apply(ref box, wire[j]);
        }

        internal static void Apply(ref Box box, Msg msg)
        {
            // Timeout only kills the hold. Any refund waits for a later Reconnect.
            if (msg == Msg.Timeout)
            {
                box.Live = false;
                return;
            }
            // DeviceGone only forgets the device; the next Reconnect decides through OnTick.
            if (msg == Msg.DeviceGone)
            {
                box.Known = false;
                return;
            }
            if (msg == Msg.ReserveReply)
            {
                // The reply itself stands for a live hold, so true is passed here; Live is ignored
                // at this point and set afterwards.
                if (OnReserveReply(box.Book, true, box.Have, box.Price) == Act.Take)
                {
                    // Taken grows by Price only on Take. Because the status becomes 'p', any
                    // replayed reply falls through MayTake.
                    box.Book = 'p';
                    box.Taken += box.Price;
                    box.Live = true;
                    box.Known = true;
                }
                return;
            }
            if (msg == Msg.PayNotice)
            {
                // Passes the live flag, so a notice that arrives after Timeout does not open.
                if (OnPayNotice(box.Book, true, box.Live, box.Opened) == Act.Open)
                {
                    box.Opened = true;
                    box.Opens++;
                }
                return;
            }
            if (msg == Msg.Reconnect)
            {
                // Reconnect settles the entry. Refund adds Price to Refunded and sets 'r', Seal
                // sets 'o', and None changes nothing.
                Act act = OnTick(box.Book, box.Opened, box.Live, box.Known);
                if (act == Act.Refund)
                {
                    box.Refunded += box.Price;
                    box.Book = 'r';
                }
                else if (act == Act.Seal) box.Book = 'o';
            }
        }

        // Samotest kolejki wiadomości.
        internal static bool FlowSelfTest(out string why)
        {
            // zwykła kolejność, księga zostaje otwarta
            why = "";
            // Each case starts from NewBox: 150 essence, price 150, device known, status '\0',
            // hold not live. Case a runs Reserve to 'p' with Taken 150, then Pay to Opens 1, then
            // Reconnect on an opened 'p', which seals to 'o'.
            Box a = NewBox();
            Play(ref a,
                new[] { Msg.ReserveReply, Msg.PayNotice, Msg.Reconnect },
                null, null);
            if (!(a.Taken == 150 && a.Opens == 1 && a.Refunded == 0 && a.Book == 'o'))
            {
                why = "zwykła kolejność";
                return false;
            }

            // zgubione potwierdzenie: zwrot nie większy niż pobranie,
            // i dokładnie raz — powtórzony odczyt nic nie zmienia.
            Box b = NewBox();
            // Pay is dropped and Reconnect replayed. After Timeout the first Reconnect refunds 150
            // and sets 'r'. The copy sees 'r' and gets None, so Refunded stays 150.
            Play(ref b,
                new[] { Msg.ReserveReply, Msg.PayNotice, Msg.Timeout, Msg.Reconnect },
                new[] { false, true, false, false },
                new[] { false, false, false, true });
            if (!(b.Taken == 150 && b.Opens == 0 && b.Refunded == 150 && b.Book == 'r'))
            {
                why = "zgubione potwierdzenie i powtórzony zwrot";
                return false;
            }

            // zgubiona rezerwacja: nic nie pobrano, urządzenie się nie otwiera.
            Box c = NewBox();
            // Reserve is dropped, so PayNotice sees status '\0', MayOpen fails, and nothing is
            // taken or opened.
            Play(ref c, new[] { Msg.ReserveReply, Msg.PayNotice },
                new[] { true, false }, null);
            if (!(c.Taken == 0 && c.Opens == 0))
            {
                why = "zgubiona rezerwacja";
                return false;
            }

            // zła kolejność: potwierdzenie przed odpowiedzią nie otwiera
            Box d = NewBox();
            // Applied directly rather than through Play, to force the notice ahead of the reply.
            // Only the second notice opens.
            Apply(ref d, Msg.PayNotice);
            Apply(ref d, Msg.ReserveReply);
            Apply(ref d, Msg.PayNotice);
            if (!(d.Taken == 150 && d.Opens == 1))
            {
                why = "zła kolejność";
                return false;
            }

            // powtórzona odpowiedź rezerwacji nie pobiera drugi raz
            Box e = NewBox();
            // The replayed reply sees status 'p', so Taken stays 150.
            Play(ref e, new[] { Msg.ReserveReply },
                null, new[] { true });
            if (!(e.Taken == 150))
            {
                why = "powtórzona rezerwacja";
                return false;
            }

            // czas minął po otwarciu: bez zwrotu
            Box f = NewBox();
            // Opened before Timeout, so OnTick seals instead of refunding, leaving 'o' and
            // Refunded 0.
            Play(ref f,
                new[] { Msg.ReserveReply, Msg.PayNotice, Msg.Timeout, Msg.Reconnect },
                null, null);
            if (!(f.Refunded == 0 && f.Book == 'o' && f.Opens == 1))
            {
                why = "czas po otwarciu";
                return false;
            }

            // Po potwierdzonym otwarciu zniknięcie urządzenia nie daje zwrotu.
            Box g = NewBox();
            // The device is lost after opening. The unknown-device branch returns None for an
            // opened 'p', so the status stays 'p', which the check accepts because it is not 'r'.
            Play(ref g,
                new[] { Msg.ReserveReply, Msg.PayNotice, Msg.DeviceGone, Msg.Reconnect },
                null, null);
            if (!(g.Opens == 1 && g.Refunded == 0 && g.Book != 'r'))
            {
                why = "zniknięte urządzenie po otwarciu";
                return false;
            }

            // a przed potwierdzeniem zniknięcie to jeszcze zwrot
            Box h = NewBox();
            // Never opened and the device is lost, so the unknown-device branch refunds 150 and
            // sets 'r'.
            Play(ref h,
                new[] { Msg.ReserveReply, Msg.Timeout, Msg.DeviceGone, Msg.Reconnect },
                null, null);
            if (!(h.Refunded == 150 && h.Book == 'r'))
            {
                why = "zniknięte urządzenie przed potwierdzeniem otwarcia";
                return false;
            }

            // dwa urządzenia jednego gracza: każdy wpis ma własny numer urządzenia.
            string l = PutFull("", 11L, 'p', 4L, 8L, 150);
            l = PutFull(l, 12L, 'p', 4L, 9L, 150);
            List<Debt> settled = new List<Debt>();
            Each(l, settled);
            if (!(settled.Count == 2 && settled[0].Id != settled[1].Id
                  && Latest(l, 11L) == 'p' && Latest(l, 12L) == 'p'))
            {
                why = "dwa urządzenia w księdze";
                return false;
            }
            // nierozliczone wpisy nigdy nie wypadają z księgi
            string m = "";
            // Twenty open 'p' entries. PutFull trims only settled statuses to twelve, so all
            // twenty survive and Each returns 20.
            for (int i = 1; i <= 20; i++) m = PutFull(m, i, 'p', 1L, i, 150);
            Each(m, settled);
            if (settled.Count != 20)
            {
                why = "nierozliczone wpisy nie wypadają";
                return false;
            }
            why = "model kolejki: utrata, powtórka, zła kolejność, czas, ponowne połączenie, zniknięcie";
            return true;
        }

        private static Box NewBox()
        {
            // Status '\0' and Live false by default, so the first ReserveReply has to create the
            // charge.
            return new Box { Have = 150, Price = 150, Known = true };
        }

        // Zapis wpisu z numerem. Otwarte wpisy ('p','h','H','k') zostają zawsze,
        // rozliczonych zostaje najwyżej dwanaście najnowszych.
        internal static string PutFull(string ledger, long nonce, char status, long user, long id, int amount)
        {
            // Nonce 0 and status '\0' are refused and the ledger is returned unchanged, with null
            // turned into an empty string. Each and Latest also treat nonce 0 as absent.
            if (nonce == 0 || status == '\0') return ledger ?? "";
            List<string> keep = new List<string>();
            List<string> settled = new List<string>();
            // The trailing colon keeps nonce 1 from matching an entry for nonce 11. Any entry with
            // this exact nonce is dropped, so the new one replaces it.
            string prefix = nonce.ToString(CultureInfo.InvariantCulture) + ":";
            if (!string.IsNullOrEmpty(ledger))
                foreach (string part in ledger.Split(','))
                    if (part.Length > 0 && !part.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        // An entry with no status character gets '\0' from StatusOf and lands in
                        // the settled bucket.
                        char old = StatusOf(part);
                        if (old == 'p' || old == 'h'
                            || old == 'H' || old == 'k') keep.Add(part);
                        else settled.Add(part);
                    }
            // Format is nonce:status:user:id:amount with invariant-culture digits, for example
            // 11:p:4:8:150.
            string fresh = prefix + status + ":" + user.ToString(CultureInfo.InvariantCulture)
                + ":" + id.ToString(CultureInfo.InvariantCulture)
                + ":" + amount.ToString(CultureInfo.InvariantCulture);
            // The open statuses are 'p', 'h', 'H' and 'k'. Anything else, such as 'r', 'o' or 'q',
            // counts as settled.
            if (status == 'p' || status == 'h'
                || status == 'H' || status == 'k') keep.Add(fresh);
            else settled.Add(fresh);
            // rozliczone wypadają od najstarszych
            while (settled.Count > 12) settled.RemoveAt(0);
            // The output lists every open entry before the settled ones, so one write can reorder
            // others. Latest is unaffected because each nonce appears only once.
            keep.AddRange(settled);
            return string.Join(",", keep.ToArray());
        }

        private static char StatusOf(string part)
        {
            // The status is the single character after the first colon, or '\0' when nothing
            // follows it.
            int cut = part.IndexOf(':');
            if (cut < 0 || cut + 1 >= part.Length) return '\0';
            return part[cut + 1];
        }

        /// <summary>
        /// One parsed ledger entry. User, Id and Amount stay 0 when the entry has fewer than five
        /// fields or those fields fail to parse.
        /// </summary>
        internal struct Debt
        {
            internal long Nonce;
            internal char Status;
            internal long User;
            internal long Id;
            internal int Amount;
        }

        // Lista wszystkich wpisów księgi.
        internal static void Each(string ledger, List<Debt> into)
        {
            // The target list is cleared first so the caller can reuse it, as FlowSelfTest does
            // with settled.
            into.Clear();
            if (string.IsNullOrEmpty(ledger)) return;
            foreach (string raw in ledger.Split(','))
            {
                string[] bits = raw.Split(':');
                long n;
                // Skips entries whose status is not exactly one character, or whose nonce is
                // missing, unparsable or zero. Such entries are dropped one by one; the rest of
                // the parse continues.
                if (bits.Length < 2 || bits[1].Length != 1
                    || !long.TryParse(bits[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out n)
                    || n == 0) continue;
                Debt d = new Debt();
                d.Nonce = n;
                d.Status = bits[1][0];
                // The TryParse results are not checked. A field that fails to parse stays 0,
                // because TryParse writes 0 on failure.
                if (bits.Length >= 5)
                {
                    long.TryParse(bits[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out d.User);
                    long.TryParse(bits[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out d.Id);
                    int.TryParse(bits[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out d.Amount);
                }
                into.Add(d);
            }
        }

        // Ostatni zapamiętany status tej rezerwacji albo '\0'.
        internal static char Latest(string ledger, long nonce)
        {
            // An empty ledger or nonce 0 gives '\0', the same value as not found.
            if (string.IsNullOrEmpty(ledger) || nonce == 0) return '\0';
            string prefix = nonce.ToString(CultureInfo.InvariantCulture) + ":";
            char found = '\0';
            // Scans every entry, so if a nonce appeared twice the later one would win. PutFull
            // itself keeps one entry per nonce.
            foreach (string part in ledger.Split(','))
                if (part.StartsWith(prefix, StringComparison.Ordinal) && part.Length > prefix.Length)
                    found = part[prefix.Length];   // ostatni wpis wygrywa
            return found;
        }

        // Pobranie tylko gdy nic jeszcze nie zapisano, rezerwacja wiąże i esencji starcza.
        internal static bool MayTake(char status, bool bothHeld, bool heldLive, int have, int price)
        {
            // status '\0' means no ledger entry yet for this nonce. The price must be positive, so
            // a zero price never charges. For example, have 150 with price 150 passes, and have
            // 149 does not.
            return status == '\0' && bothHeld && heldLive && price > 0 && have >= price;
        }

        // Otwarcie tylko z zapłaconą, żywą rezerwacją obu końców, raz.
        internal static bool MayOpen(char status, bool bothHeld, bool heldLive, bool already)
        {
            return status == 'p' && bothHeld && heldLive && !already;
        }

        // Zwrot tylko gdy otwarcia nigdy nie było, a rezerwacja wygasła.
        internal static bool MayRefund(char status, bool everOpened, bool heldLive)
        {
            return status == 'p' && !everOpened && !heldLive;
        }

        internal static bool MayRefundClosed(char status, int amount)
        {
            // Accepts both paid 'p' and sealed 'o' with a positive amount; 'r', 'q' and every
            // other status are refused.
            return amount > 0 && (status == 'p' || status == 'o');
        }

        internal static bool MayTakeHeart(char status, bool heldLive, bool mounted, bool hasHeart)
        {
            // Same first-write guard as MayTake, plus an empty mount and a heart available.
            return status == '\0' && heldLive && !mounted && hasHeart;
        }

        internal static bool MayRefundHeart(char status, bool mounted, bool heldLive)
        {
            // Only an offered heart that was never mounted and whose hold is dead goes back. A
            // mounted 'H' is excluded here.
            return status == 'h' && !mounted && !heldLive;
        }

        // Łączenie tworzy parę. Obie strony pamiętają numer drugiej.
        internal static void FreezePair(ref Gate a, ref Gate b)
        {
            // Each side stores the other's Id in Frozen, and both open. Way then reads Frozen, so
            // a later Pick change does not move an open bridge.
            a.Frozen = b.Id;
            b.Frozen = a.Id;
            a.Open = true;
            b.Open = true;
        }

        // Dokąd prowadzi otwarty most; zamknięty nie prowadzi nigdzie.
        internal static long Way(Gate here)
        {
            // A closed gate yields 0, which FlowModel treats as no destination.
            if (!here.Open) return 0;
            return here.Frozen;
        }

        // Zmiana celu tylko przy zamkniętym moście.
        internal static bool MayRetarget(bool open)
        {
            // Retargeting is allowed exactly when the bridge is closed.
            return !open;
        }

        // Znak przybycia blokuje powrót tego gracza do czasu WaitUntil albo wyjścia.
        internal static bool BlocksReturn(long waitPid, long pid, float waitUntil, float now, bool left)
        {
            // The block applies only to the marked player (waitPid nonzero and equal to pid) and
            // ends when they leave. A waitUntil of 0 or less means no time limit. For example,
            // waitUntil 10 blocks at now 8 but not at now 12.
            if (left || waitPid == 0L || waitPid != pid) return false;
            if (waitUntil > 0f && now >= waitUntil) return false;
            return true;
        }

        // Oferowane serce staje się zamontowanym dopiero po włożeniu.
        internal static char SealHeart(char status, bool fitted)
        {
            // Only 'h' with fitted true becomes 'H'; any other status passes through unchanged.
            if (status != 'h' || !fitted) return status;
            return 'H';
        }

        // Wraca tylko serce oferowane, nie zamontowane.
        internal static bool HeartBack(char status)
        {
            return status == 'h';
        }

        internal static bool HoldStale(float until, float now, float margin)
        {
            // Stale only once the margin has passed. With until 20 and margin 4, the hold is stale
            // at 25 but not at 22. An until of 0 or less never goes stale.
            return until > 0 && now > until + margin;
        }

        // Jedna rezerwacja, jeden skok.
        internal static bool OneJump(long seen, long nonce, bool jumping)
        {
            // True when a nonce is set, no jump is running and the nonce differs from the last one
            // seen. The caller has to store nonce into seen to block a repeat.
            return nonce != 0L && !jumping && seen != nonce;
        }

        // Model mostu bez Unity i bez gry.
        internal static bool FlowModel(out string why)
        {
            why = "";
            // w1 has a mounted heart, a hold until 20, an arrival mark for player 7 until 10 and
            // pending jump nonce 5. w2 has an offered heart. small is closed and mid-jump.
            Gate w1 = new Gate { Id = 1, Pick = 2, Heart = 'H', Hold = 1, HoldUntil = 20f, WaitPid = 7, WaitUntil = 10f, JumpNonce = 5, Jumping = false };
            Gate w2 = new Gate { Id = 2, Pick = 0, Heart = 'h' };
            Gate small = new Gate { Id = 3, Heart = '\0', Jumping = true };

            // After FreezePair each Way points at the other end. Setting w2.Pick to 3 leaves
            // Way(w2) at 1.
            FreezePair(ref w1, ref w2);
            if (!(Way(w2) == 1 && Way(w1) == 2)) { why = "powrót nie idzie do zamrożonego celu"; return false; }
            if (MayRetarget(true)) { why = "otwarty most pozwala zmienić cel"; return false; }
            w2.Pick = 3;
            if (Way(w2) != 1) { why = "wybór na mapie przekierował most"; return false; }
            // 12 passed as now is past waitUntil 10, so there is no block. Leaving also releases
            // the mark, while at 8 without leaving it still holds.
            if (BlocksReturn(7, 7, 10f, ChargeCursorSlackMeters, false)) { why = "znak przybycia trwa po czasie"; return false; }
            if (BlocksReturn(7, 7, 10f, 8f, true)) { why = "wyjście ze środka nie puszcza"; return false; }
            if (!BlocksReturn(7, 7, 10f, 8f, false)) { why = "świeży znak przybycia nie trzyma"; return false; }

            // 'h' fitted becomes 'H', which HeartBack refuses, while a plain 'h' still goes back.
            char healthy = SealHeart('h', true);
            if (!(healthy == 'H' && !HeartBack(healthy) && HeartBack('h'))) { why = "serce nie ma trwałego stanu"; return false; }

            // With until 20 and margin 4, the hold is stale at 25 and still fresh at 22.
            if (!(HoldStale(20f, 25f, 4f) && !HoldStale(20f, 22f, 4f))) { why = "stara rezerwacja"; return false; }
            // Ten sam numer nie rusza drugi raz, a trwający skok nie zaczyna nowego.
            if (!(OneJump(0, w1.JumpNonce, w1.Jumping) && !OneJump(w1.JumpNonce, w1.JumpNonce, false) && !OneJump(0, 6, small.Jumping))) { why = "skok się dubluje"; return false; }

            // Zamontowane serce jest trwałe, oferowane wraca.
            if (!(!HeartBack(w1.Heart) && HeartBack(w2.Heart) && HoldStale(w1.HoldUntil, 25f, 4f)))
            { why = "stan serca albo rezerwacji"; return false; }
            if (Way(small) != 0) { why = "zamknięte urządzenie ma cel mostu"; return false; }

            // Wyjście obok celu, nie w jego środku.
            float ex, ez;
            // From (0,0) to (10,0), facing +X with reach 3, the incoming direction is (-1,0). The
            // back direction scores dot 1 and ranks first, so the exit lands at (7,0), exactly 3 m
            // from the centre. The check fails if the exit is closer than 3 m or at the centre.
            ExitPoint(0f, 0f, 10f, 0f, 1f, 0f, 3f, out ex, out ez);
            float ddx = ex - 10f, ddz = ez - 0f;
            if (ddx * ddx + ddz * ddz < 3f * 3f || (ex == 10f && ez == 0f)) { why = "wyjście wpada w środek"; return false; }

            // Długa droga: w trakcie skoku, w czasie łaski i w środku bez wyjścia nie ma powrotu.
            Trip t = default(Trip);
            // Mid-teleport, time 3 is refused. After EndTeleport at 8 with grace 2, time 9 is
            // still in grace. At 11 a return passes once the player is out of the centre, or while
            // in the centre if MarkPid is 0.
            BeginLongTrip(ref t, 7, 100f);
            if (MayReturnTrip(t, 3f, 7)) { why = "długa droga wraca w trakcie skoku"; return false; }
            EndTeleport(ref t, 8f, 2f);
            t.InCentre = true;
            if (MayReturnTrip(t, 9f, 7)) { why = "długa droga wraca bez wyjścia ze środka"; return false; }
            t.InCentre = false;
            if (MayReturnTrip(t, 9f, 7)) { why = "łaska po skoku już puszcza"; return false; }
            if (!MayReturnTrip(t, 11f, 7)) { why = "po wyjściu ze środka nie wolno wrócić"; return false; }
            t.InCentre = true;
            t.MarkPid = 0;
            if (!MayReturnTrip(t, 11f, 7)) { why = "po łasce pierwszy powrót jest odmówiony"; return false; }

            // The other end opens only when the source is open, the bridge matches and it points
            // here. A false on any one refuses.
            if (MayOpenOtherEnd(false, true, true)) { why = "zamknięte źródło otwiera drugi koniec"; return false; }
            if (!MayOpenOtherEnd(true, true, true)) { why = "otwarte źródło nie otwiera drugiego końca"; return false; }
            if (MayOpenOtherEnd(true, false, true) || MayOpenOtherEnd(true, true, false)) { why = "drugi koniec bez numeru mostu"; return false; }
            why = "most w obie strony, serce, czas, jeden skok, długa droga";
            return true;
        }

        // Początek długiej drogi: skok trwa, gracz w środku, znak przybycia ustawiony.
        internal static void BeginLongTrip(ref Trip trip, long pid, float markUntil)
        {
            // Clears any grace and puts the player in the centre with LandedOutside true.
            // MayReturnTrip's first check therefore passes, and the teleport flag does the
            // blocking.
            trip.Teleporting = true; trip.GraceOn = false; trip.GraceUntil = 0;
            trip.InCentre = true;
            trip.MarkPid = pid; trip.MarkUntil = markUntil;
            trip.LandedOutside = true;
        }

        // Koniec skoku włącza łaskę na `grace` sekund.
        internal static void EndTeleport(ref Trip trip, float now, float grace)
        {
            // GraceUntil is now plus grace, for example 8 + 2 = 10. Returns are refused while now
            // is below 10.
            trip.Teleporting = false; trip.GraceOn = true; trip.GraceUntil = now + grace;
        }

        internal static bool MayReturnTrip(Trip trip, float now, long pid)
        {
            // Checks run in order: landed outside, not teleporting, grace over, then the arrival
            // mark. Being out of the centre is passed to BlocksReturn as "left", so walking out
            // releases the mark.
            if (!trip.LandedOutside) return false;
            if (trip.Teleporting) return false;
            if (trip.GraceOn && now < trip.GraceUntil) return false;   // przybył przed chwilą
            if (BlocksReturn(trip.MarkPid, pid, trip.MarkUntil, now, !trip.InCentre)) return false;
            return true;
        }

        // Drugi koniec otwiera się tylko z otwartego źródła tego samego mostu.
        internal static bool MayOpenOtherEnd(bool sourceOpen, bool sameBridge, bool pointsHere)
        {
            return sourceOpen && sameBridge && pointsHere;
        }

        internal static void ExitPoint(float fromX, float fromZ, float toX, float toZ,
            float faceX, float faceZ, float reach, out float x, out float z)
        {
            // Index 0 takes the best-ranked of ExitChoice's four directions, the one pointing back
            // toward the side the player came from.
            ExitChoice(0, fromX, fromZ, toX, toZ, faceX, faceZ, reach, out x, out z);
        }

        // Cztery kierunki (przód, tył i dwa boki) sortowane po zgodności ze stroną,
        // z której gracz nadchodzi; index wybiera jeden z nich.
        internal static void ExitChoice(int index, float fromX, float fromZ, float toX, float toZ,
            float faceX, float faceZ, float reach, out float x, out float z)
        {
            // Direction from the target back to the source. If source and target coincide, it
            // falls back to the facing, then to +X, so normalising never divides by a near-zero
            // length.
            float ix = fromX - toX, iz = fromZ - toZ;       // strona, z której nadchodzi
            float il = (float)Math.Sqrt(ix * ix + iz * iz);
            if (il < 0.01f) { ix = faceX; iz = faceZ; il = (float)Math.Sqrt(ix * ix + iz * iz); }
            if (il < 0.01f) { ix = 1f; iz = 0f; il = 1f; }
            ix /= il; iz /= il;
            float fl = (float)Math.Sqrt(faceX * faceX + faceZ * faceZ);
            // A near-zero facing is replaced by the incoming direction, which makes candidate 0
            // the approach side.
            if (fl < 0.01f) { faceX = ix; faceZ = iz; }
            else { faceX /= fl; faceZ /= fl; }
            // (faceZ, -faceX) is the facing turned a quarter turn. The dot values come in opposite
            // pairs, so forward/back and the two sides each sum to zero.
            float rx = faceZ, rz = -faceX;     // prostopadła do osi wejścia
            float[] dx = new float[4], dz = new float[4], dot = new float[4];
            dx[0] = faceX; dz[0] = faceZ; dot[0] = faceX * ix + faceZ * iz;
            dx[1] = -faceX; dz[1] = -faceZ; dot[1] = -dot[0];
            dx[2] = rx; dz[2] = rz; dot[2] = rx * ix + rz * iz;
            dx[3] = -rx; dz[3] = -rz; dot[3] = -dot[2];
            // Selection sort by descending dot. The strict > keeps the earlier candidate on ties,
            // so with equal side scores the perpendicular at index 2 precedes its opposite.
            for (int i = 0; i < 4; i++)
            {
                int best = i;
                for (int j = i + 1; j < 4; j++) if (dot[j] > dot[best]) best = j;
                float sx = dx[i], sz = dz[i], sd = dot[i];
                dx[i] = dx[best]; dz[i] = dz[best]; dot[i] = dot[best];
                dx[best] = sx; dz[best] = sz; dot[best] = sd;
            }
            // The index is clamped to 0..3. Index 3 is the direction pointing most away from the
            // approach.
            int pick = index < 0 ? 0 : (index > 3 ? 3 : index);
            // The exit is the target plus reach along a unit direction, so it lies reach metres
            // from the target centre.
            x = toX + dx[pick] * reach;
            z = toZ + dz[pick] * reach;
        }

        // Montaż serca.
        internal static Verdict Mount(bool known, bool near, bool access, bool already,
            bool nonceFresh, bool hasHeart)
        {
            // Checks run in a fixed order, and the first failure sets Reason with Ok still false.
            // Only full success sets TakeHeart, telling the caller to consume a heart.
            Verdict v = new Verdict();
            if (!known) { v.Reason = "nieznany gracz"; return v; }
            if (!near) { v.Reason = "za daleko"; return v; }
            if (!access) { v.Reason = "cudzy teren"; return v; }
            if (already) { v.Reason = "serce już założone"; return v; }
            if (!nonceFresh) { v.Reason = "powtórzona prośba"; return v; }
            if (!hasHeart) { v.Reason = "brak runicznego serca"; return v; }
            v.Ok = true;
            v.TakeHeart = true;
            return v;
        }

        // Otwarcie mostu: serce włożone, cena znana, esencji starcza, drugi koniec przyjął.
        internal static Verdict Open(bool known, bool near, bool access, bool alreadyOpen,
            bool nonceFresh, bool heartMounted, bool hasHeart, bool priceKnown, int price, int essence, bool otherAccepted)
        {
            // Refusals keep Ok false. The other end's acceptance is checked before the heart, so a
            // refused partner is reported even when no heart is mounted.
            Verdict v = new Verdict();
            if (!known) { v.Reason = "nieznany gracz"; return v; }
            if (!near) { v.Reason = "za daleko"; return v; }
            if (!access) { v.Reason = "cudzy teren"; return v; }
            if (alreadyOpen) { v.Reason = "most już otwarty"; return v; }
            if (!nonceFresh) { v.Reason = "powtórzona prośba"; return v; }
            if (!otherAccepted) { v.Reason = "drugi koniec nie przyjął"; return v; }
            if (!heartMounted)
            {
                // A new Verdict already has TakeHeart false; setting it here keeps that guarantee
                // explicit on this path.
                v.Reason = HeartExhaustedMessage;
                v.TakeHeart = false;
                return v;
            }
            // A price below 0 marks an unknown cost. A price of 0 passes, and the later essence
            // check then always succeeds for non-negative essence.
            if (!priceKnown || price < 0) { v.Reason = "koszt nieustalony"; return v; }
            if (essence < price) { v.Reason = "za mało esencji"; return v; }
            v.Ok = true;
            // On success the heart flag comes from MagiaBifrostAudit903Rules, and Essence carries
            // the price to charge.
            v.TakeHeart = MagiaBifrostAudit903Rules.JumpMayAutoTakeHeartFromInventory();
            v.Essence = price;
            return v;
        }

        // Czy punkt leży w środku urządzenia.
        internal static bool InCenter(float dx, float dz, float hole)
        {
            // Strict variant with zero slack.
            return InCenterLoose(dx, dz, hole, 0f);
        }

        // Zapas poszerza promień środka.
        internal static bool InCenterLoose(float dx, float dz, float hole, float slack)
        {
            // A hole of 0, a negative hole or NaN is never a centre.
            if (!(hole > 0f)) return false;
            // The radius is 45% of hole plus any positive slack. A hole of 4 gives 1.8 m, so an
            // offset of (1,1), squared distance 2, is inside.
            float r = hole * 0.45f + (slack > 0f ? slack : 0f);
            return dx * dx + dz * dz <= r * r;
        }

        // Prefaby, które wracają do właściciela.
        internal static bool RefundPrefab(string name)
        {
            // Exact, case-sensitive comparison against two prefab names.
            return name == "MagiaRuniczna_Esencja" || name == "MagiaRuniczna_RuniczneSerce";
        }

        internal static bool MayTakeover(bool ownerStillConnected, bool alreadyWritten, bool timedOut)
        {
            // Decision delegated to MagiaBifrostAudit901Rules.
            return MagiaBifrostAudit901Rules.MaySoftTakeover(ownerStillConnected, alreadyWritten, timedOut);
        }

        // Serwer pisze obiekt, gdy jest jego, niczyj albo właściciel jest offline.
        // Żywy zdalny właściciel nie jest przejmowany od razu.
        internal static bool MayServerWrite(bool isServer, long owner, long me, bool ownerPeerOnline)
        {
            // Owner 0 or the caller itself may always be written. A remote owner may be written
            // only while offline; for example, owner 7 online versus me 9 refuses.
            if (!isServer) return false;
            if (owner == me || owner == 0) return true;
            if (!ownerPeerOnline) return true;
            return false;
        }

        // Czy rezerwację liczyć jako zajętą — jedna formuła dla wszystkich miejsc.
        internal static bool HoldIsLive(long holdNonce, float holdUntil, float now,
            long exceptNonce, bool payerPeerOnline, bool payerIsSelf, float holdAgeSec, float staleAfterSec)
        {
            // Checks run in order: no nonce or the caller's own exceptNonce, then past holdUntil
            // (equal is still live), age at or over staleAfterSec, and payer offline. A hold the
            // caller paid for goes stale at half the age: with staleAfter 8, an own hold at 5 s is
            // not live and one at 1 s is.
            if (holdNonce == 0L || holdNonce == exceptNonce) return false;
            if (now > holdUntil) return false;
            if (holdAgeSec >= staleAfterSec) return false;
            if (!payerPeerOnline) return false;
            if (payerIsSelf && holdAgeSec >= staleAfterSec * 0.5f) return false;
            return true;
        }

        // E otwiera most tylko z sercem i istniejącym, wybranym partnerem.
        internal static bool MayOpenBridgeOnE(bool hasHeart, bool hasSelectedPartner, bool partnerExists)
        {
            // All three flags must be true; a vanished partner blocks the bridge even with a
            // heart.
            return hasSelectedPartner && partnerExists && hasHeart;
        }

        // Wybór czyszczony, gdy partner zniknął.
        internal static bool ShouldClearSelection(bool hasSelectedPartner, bool partnerExists)
        {
            // True only when a selection exists but its partner is gone.
            return hasSelectedPartner && !partnerExists;
        }

        // Montaż serca tylko bez ładunku i z sercem w ekwipunku.
        internal static bool MayAskMountHeart(bool hasJumpCharge, int heartsInInventory)
        {
            // Mounting is offered only while no charge remains and at least one heart is in the
            // inventory.
            return !hasJumpCharge && heartsInInventory >= 1;
        }

        internal static bool ShouldReleaseHoldAfterFailedMount(bool mounting, bool tookHeart)
        {
            // The hold is released when a mount attempt did not take a heart.
            return mounting && !tookHeart;
        }

        // Ładunek jest tylko przy włożonym sercu.
        internal static bool HasJumpCharge(bool heartMounted, int chargesLeft)
        {
            // A charge needs a mounted heart and a positive count, so HasJumpCharge(true, 0) is
            // false.
            return heartMounted && chargesLeft > 0;
        }

        // Bez zapisanej pojemności serce dostaje 100 ładunków.
        internal static int MountCharges(int maxCharges)
        {
            // A stored capacity of 0 or less maps to 100, while MountCharges(30) stays 30.
            return maxCharges >= 1 ? maxCharges : 100;
        }

        // Skok zużywa ładunek, licznik nie spada poniżej zera.
        internal static int AfterJumpCharges(int chargesLeft)
        {
            // Clamped at 0: 1 gives 0, 0 stays 0, and HeartExhausted(0) is then true.
            return chargesLeft > 0 ? chargesLeft - 1 : 0;
        }

        internal static bool HeartExhausted(int chargesAfterJump)
        {
            return chargesAfterJump <= 0;
        }

        // Przy rozbiórce wraca tylko pełne serce.
        internal static bool DemolishReturnsHeart(bool heartMounted, int chargesLeft, int maxCharges)
        {
            // Only an untouched heart comes back: 30 of 30 does, 29 of 30 does not, and maxCharges
            // 0 never does.
            return heartMounted && maxCharges > 0 && chargesLeft >= maxCharges;
        }

        internal static string JumpWithoutChargeMessage(int maxCharges)
        {
            // maxCharges does not affect the text; the shared constant is returned.
            return HeartExhaustedMessage;
        }

        // Potwierdzenie opłaty raz na rezerwację i tylko gdy obie strony trzymają rezerwację.
        internal static bool MaySendPay(bool alreadySent, bool bothHeld)
        {
            // One send per reservation, and only while both ends hold it.
            return !alreadySent && bothHeld;
        }

        // Wejście do środka: otwarty, nieprzeterminowany most, świeży numer,
        // gracz w środku i nie czeka na wyjście.
        internal static bool Enter(bool open, bool expired, bool inCenter, bool waitingToLeave, bool nonceFresh)
        {
            // All five conditions must hold. The nonce is checked first, so a replay is refused
            // whatever the other flags say.
            if (!nonceFresh || !open || expired || !inCenter || waitingToLeave) return false;
            return true;
        }

        // Mapa odróżnia urządzenie, punkt i niejednoznaczny klik.
        internal static Choice Choose(float x, float z, Spot[] spots, int count, float tolerance, int rangeMeters)
        {
            // Text starts empty, so a unique device pick carries no message.
            Choice c = new Choice();
            c.Text = "";
            // tolerance is a radius compared against squared distance. A tolerance of 0 or less
            // makes the limit 0, so only an exact hit matches.
            float limit = tolerance > 0f ? tolerance * tolerance : 0f;
            float best = limit;
            int pick = -1;
            bool tie = false;
            for (int i = 0; i < count; i++)
            {
                // Spots without a heart are never candidates.
                if (!spots[i].Heart) continue;
                float ddx = spots[i].X - x, ddz = spots[i].Z - z;
                float d = ddx * ddx + ddz * ddz;
                if (d > limit) continue;
                // A spot closer by more than 0.0001 in squared distance wins and clears any tie,
                // and a spot within 0.0001 of the best marks a tie. For example, a click at
                // (1002,1) with tolerance 8 (limit 64) reaches only the spot at (1000,0), squared
                // distance 5.
                if (pick < 0 || d < best - 0.0001f) { best = d; pick = i; tie = false; }
                else if (d <= best + 0.0001f) tie = true;
            }
            // No device within tolerance. A negative range blocks point travel; otherwise the
            // click becomes a point jump that both teleports and charges.
            if (pick < 0)
            {
                if (rangeMeters < 0)
                {
                    c.PointBlocked = true;
                    c.Text = "Cel punktowy jest zablokowany, dopóki zasięg nie jest ustawiony.";
                    return c;
                }
                c.Point = true; c.PointX = x; c.PointZ = z;
                c.Teleport = true; c.Charge = true;
                c.Text = "Wyprawa do punktu.";
                return c;
            }
            // A tie selects nothing and only sets Text, so Device stays false.
            if (tie) { c.Text = "Pod kliknięciem są dwa urządzenia."; return c; }
            c.Device = true;
            c.User = spots[pick].User; c.Id = spots[pick].Id;
            return c;
        }

        internal static Choice Choose(float x, float z, Spot[] spots, int count, float tolerance)
        {
            // A range of -1 keeps point targets blocked.
            return Choose(x, z, spots, count, tolerance, -1);
        }

        // Sprawdzenie skoku na punkt przed wykonaniem.
        internal static string PointJumpProblem(bool hasJumpCharge, int rangeMeters, float distance,
            int pointCost, int essence, bool explored, bool inWater, bool wardBlocked)
        {
            // Returns the first problem text in order, or an empty string when the jump may go.
            // The order is: charge, range set, within range, cost known, enough essence, explored,
            // not in water, not warded. For example, distance 5000 with range 4000 reports out of
            // range, and essence 4 with cost 5 reports too little essence.
            if (!hasJumpCharge) return HeartExhaustedMessage;
            if (rangeMeters < 0) return "Cel punktowy jest zablokowany, dopóki zasięg nie jest ustawiony.";
            if (distance > rangeMeters) return "Poza zasięgiem wyprawy (" + rangeMeters + " m).";
            if (pointCost < 0) return "Koszt wyprawy nieustalony.";
            if (essence < pointCost) return "Za mało esencji (trzeba " + pointCost + ").";
            if (!explored) return "Cel w niewidocznej mgle — najpierw odkryj mapę.";
            if (inWater) return "Cel w wodzie — wybierz ląd.";
            if (wardBlocked) return "Cudzy teren.";
            return "";
        }

        // To samo co PointJumpProblem, tylko celem jest urządzenie.
        internal static string TargetProblem(bool exists, bool rightPrefab, bool heart, bool same, bool allowed)
        {
            // An empty string means the target is acceptable. Same-device is checked before the
            // heart, so picking itself reports that even with no heart.
            if (!exists) return "Nie ma takiego urządzenia.";
            if (!rightPrefab) return "Cel się zmienił.";
            if (same) return "To jest to samo urządzenie.";
            if (!heart) return HeartExhaustedMessage;
            if (!allowed) return "Cudzy teren.";
            return "";
        }

        internal static bool MayBeginChooseOnE(bool enabled)
        {
            // Returns the enabled flag unchanged.
            return enabled;
        }

        internal static bool MayPayBridgeHeart(bool hasJumpCharge, int heartsInInventory)
        {
            // Either an existing charge or at least one heart in the inventory is enough.
            return hasJumpCharge || heartsInInventory >= 1;
        }

        // Kliknięty punkt mapy na współrzędne świata.
        internal static void LocalToWorld(float lpX, float lpY, float rectX0, float rectY0,
            float rectW, float rectH, float uvX, float uvY, float uvW, float uvH,
            float tex, float pixel, out float x, out float z)
        {
            // The click becomes a 0..1 fraction of the map rectangle (0 if it has no size). That
            // fraction is mapped into the visible uv window, scaled by texture size and shifted so
            // the texture centre is world 0, then scaled by pixel size. For example, (50,25) in a
            // 100×100 rect with uv (0.25,0.25,0.5,0.5), tex 2048 and pixel 1 gives x 0, z -256.
            float fx = rectW > 0f ? (lpX - rectX0) / rectW : 0f;
            float fy = rectH > 0f ? (lpY - rectY0) / rectH : 0f;
            x = ((uvX + fx * uvW) * tex - tex / 2f) * pixel;
            z = ((uvY + fy * uvH) * tex - tex / 2f) * pixel;
        }

        // Nieodkryty cel przy pierwszym kliknięciu to najpierw zwiad.
        internal static bool ShouldScoutFirst(bool explored, bool secondClickNearLastScout)
        {
            // Scout first only when the target is unexplored and the click is not a repeat near
            // the last scout spot.
            return !explored && !secondClickNearLastScout;
        }

        internal static bool NearLastScout(float x, float z, float lastX, float lastZ, float slackMeters)
        {
            // Inclusive circle test on squared distance; (100,200) against (102,201) gives 5,
            // which is within 64 for slack 8.
            float dx = x - lastX, dz = z - lastZ;
            return dx * dx + dz * dz <= slackMeters * slackMeters;
        }

        internal static string ScoutRevealMessage(int pointCost)
        {
            // Text comes from MagiaBifrostAudit905Rules with 15 passed alongside the cost. The
            // self-test expects it to contain the cost and 15.
            return MagiaBifrostAudit905Rules.ScoutRevealMessage(pointCost, 15f);
        }

        // Most na 5 minut; -1 gdy koszt na minutę nieustalony.
        internal static int BridgeFiveMinEssence(int essencePerMinute)
        {
            // Five times the per-minute cost, with negative input meaning unknown and giving -1.
            // For example, 2 gives 10 and 30 gives 150.
            return essencePerMinute >= 0
                ? 5 * essencePerMinute
                : -1;
        }

        internal static string BridgeHoverCostText(int essencePerMinute)
        {
            int fiveMin = BridgeFiveMinEssence(essencePerMinute);
            // An unknown cost shows a word instead of -1.
            return fiveMin < 0 ? "nieustalony" : fiveMin.ToString();
        }

        internal static bool MayForcePointJumpWrite(bool isServer)
        {
            return isServer;
        }

        // Anulowanie wyboru tylko przez ESC albo zamknięcie mapy.
        internal static bool AnnounceChooseCancel(bool choosingWasActive, bool userClosedMapOrEsc)
        {
            // Cancel is announced only when choosing was active and the user closed the map or
            // pressed ESC.
            return choosingWasActive && userClosedMapOrEsc;
        }

        // Postęp przytrzymania 0..1; bardzo krótki czas ładowania to od razu 1.
        internal static float ChargeProgress(float heldSec, float chargeSec)
        {
            // A chargeSec of 0.05 or less completes at once. Otherwise held over charge is clamped
            // to [0,1]; for example, 0.75 of 1.5 s gives 0.5.
            if (chargeSec <= 0.05f) return 1f;
            if (heldSec <= 0f) return 0f;
            float p = heldSec / chargeSec;
            if (p < 0f) return 0f;
            if (p > 1f) return 1f;
            return p;
        }

        internal static bool ChargeReady(float heldSec, float chargeSec)
        {
            // Ready only at a full 1, so 1.49 of 1.5 s is not ready.
            return ChargeProgress(heldSec, chargeSec) >= 1f;
        }

        internal static bool ChargeStillOnTarget(float cursorX, float cursorZ, float targetX, float targetZ, float slackMeters)
        {
            // Inclusive radius check on squared distance.
            float dx = cursorX - targetX, dz = cursorZ - targetZ;
            return dx * dx + dz * dz <= slackMeters * slackMeters;
        }

        internal static bool MayActivatePassage(bool chargeComplete)
        {
            return chargeComplete;
        }

        internal static bool PassageActivateOnce(bool chargeComplete, bool alreadyFired)
        {
            // Fires once per completed charge; the caller must set alreadyFired.
            return chargeComplete && !alreadyFired;
        }

        internal static bool ShortOrAbortedIsScoutOnly(bool chargeComplete)
        {
            // An incomplete or aborted charge counts as scouting only.
            return !chargeComplete;
        }

        internal static int ChargePercent(float heldSec, float chargeSec)
        {
            // The added 0.001 lifts a product lying within 0.001 below an integer before the int
            // cast truncates.
            return (int)(ChargeProgress(heldSec, chargeSec) * 100f + 0.001f);
        }

        internal static string ChargeHoldMessage(int percent)
        {
            return "Przytrzymaj… " + percent + "%";
        }

        internal static string MapModeHint(int pointCost)
        {
            // Three hint texts: cost above 0, cost exactly 0, and unknown (negative) cost.
            if (pointCost >= 0)
                return pointCost != 0
                    ? "Klik: zwiad. Przytrzymaj: skok (1–5 esencji wg odległości) / most. ESC – wyjdź."
                    : "Klik: zwiad. Przytrzymaj: skok (bez esencji) / most. ESC – wyjdź.";
            return "Klik: zwiad. Przytrzymaj: skok / most. ESC – wyjdź.";
        }

        // Zwykła mapa działa bez zmian, dopóki nie trwa wybór celu.
        internal static bool MapClickVanillaPassthrough(bool bifrostChoosing)
        {
            // The exact complement of MapClickBifrostConsumes, so for any flag exactly one of the
            // two is true.
            return !bifrostChoosing;
        }

        internal static bool MapClickBifrostConsumes(bool bifrostChoosing)
        {
            return bifrostChoosing;
        }

        internal static bool PickSelfTest(out string why)
        {
            why = "";
            // Three heart spots at (0,0), (1000,0) and (1000,40), all for user 1 with ids 10, 20
            // and 30.
            Spot[] s = new Spot[3];
            s[0] = new Spot { User = 1, Id = 10, X = 0f, Z = 0f, Heart = true };
            s[1] = new Spot { User = 1, Id = 20, X = 1000f, Z = 0f, Heart = true };
            s[2] = new Spot { User = 1, Id = 30, X = 1000f, Z = 40f, Heart = true };
            // Klik wskazuje urządzenie pod kursorem.
            Choice pick = Choose(1002f, 1f, s, 3, 8f);
            if (!pick.Device || pick.Id != 20 || pick.Charge || pick.Teleport) { why = "klik wskazuje urządzenie pod kursorem, nie najbliższe źródłu"; return false; }
            // Pusty kafel bez zasięgu jest zablokowany.
            Choice empty = Choose(500f, 500f, s, 3, 8f);
            if (empty.Device || empty.Charge || empty.Teleport || !empty.PointBlocked)
            { why = "pusty klik nie przenosi i nie pobiera"; return false; }
            // The same empty click with range 4000 becomes a point jump instead.
            Choice withRange = Choose(500f, 500f, s, 3, 8f, 4000);
            if (withRange.Device || !withRange.Point || withRange.PointBlocked)
            { why = "z zasięgiem pusty klik to wyprawa"; return false; }

            if (PointJumpProblem(false, 4000, 100f, 5, 99, true, false, false)
                != HeartExhaustedMessage) { why = "punkt bez ładunku — komunikat"; return false; }
            if (PointJumpProblem(true, 4000, 5000f, 5, 99, true, false, false).IndexOf("zasięgiem") < 0)
            { why = "punkt poza zasięgiem"; return false; }
            if (PointJumpProblem(true, 4000, 100f, 5, 99, true, false, false) != "")
            { why = "punkt z ładunkiem powinien przejść"; return false; }
            if (PointJumpProblem(true, 4000, 100f, 5, 4, true, false, false).IndexOf("esencji") < 0)
            { why = "za mało esencji"; return false; }

            // A dead device refunds both 'h' and 'H', and a live device with a mounted 'H' does
            // nothing.
            if (OnHeartTick('H', true, false, false) != Act.Refund)
            { why = "serce H bez urządzenia nie wraca"; return false; }
            if (OnHeartTick('h', false, false, false) != Act.Refund)
            { why = "serce h bez urządzenia nie wraca"; return false; }
            if (OnHeartTick('H', true, true, true) != Act.None)
            { why = "serce H na żywym urządzeniu nie powinno wracać"; return false; }
            if (OnHeartTick('H', false, false, false) != Act.Refund)
            { why = "H + deviceAlive=false → refund"; return false; }

            if (HeartDeviceAlive(true, true, false)) { why = "bez KHeart — nie żywe"; return false; }
            if (!HeartDeviceAlive(true, true, true)) { why = "Bifrost z sercem — żywe"; return false; }
            if (HeartDeviceAlive(true, false, true)) { why = "zły prefab — nie żywe"; return false; }

            // Server-write cases: owner 0, owner self, and an offline owner all write; a live
            // remote owner does not, and a client never does.
            if (!MayServerWrite(true, 0, 9, false)) { why = "solo owner=0"; return false; }
            if (!MayServerWrite(true, 9, 9, true)) { why = "solo owner=me"; return false; }
            if (!MayServerWrite(true, 7, 9, false)) { why = "solo/host peer offline — przejąć"; return false; }
            if (MayServerWrite(true, 7, 9, true)) { why = "żywy remote owner — nie pisać od razu"; return false; }
            if (MayServerWrite(false, 0, 9, false)) { why = "klient nie jest serwerem"; return false; }

            // HoldIsLive cases against staleAfter 8. A live peer at age 1 is live. Past until, an
            // offline payer, age 9, and an own hold at 5 s (at or over half) are not. An own hold
            // at 1 s is live.
            if (!HoldIsLive(42, 100f, 50f, 0, true, false, 1f, 8f)) { why = "świeża rezerwa żywego peera"; return false; }
            if (HoldIsLive(42, 100f, 101f, 0, true, false, 20f, 8f)) { why = "rezerwa po until"; return false; }
            if (HoldIsLive(42, 100f, 50f, 0, false, false, 1f, 8f)) { why = "offline peer — czyść od razu"; return false; }
            if (HoldIsLive(42, 100f, 50f, 0, true, false, 9f, 8f)) { why = "wiek ≥ staleAfter — porzucona"; return false; }
            if (HoldIsLive(42, 100f, 50f, 0, true, true, 5f, 8f)) { why = "własna sesja + wiek≥4s — solo leftover"; return false; }
            if (!HoldIsLive(42, 100f, 50f, 0, true, true, 1f, 8f)) { why = "własna świeża podczas otwarcia"; return false; }

            if (MayOpenBridgeOnE(true, true, false)) { why = "partner zniknął — nie most na E"; return false; }
            if (!MayOpenBridgeOnE(true, true, true)) { why = "serce+partner — most na E"; return false; }
            if (MayOpenBridgeOnE(true, false, false)) { why = "bez wyboru — mapa nie most"; return false; }

            if (!ShouldClearSelection(true, false)) { why = "czyść zniknięty wybór"; return false; }

            if (HoldIsLive(99, 9999f, 100f, 0, true, true, ChargeCursorSlackMeters, 8f))
            { why = "stary lock własny → nie busy"; return false; }

            if (MayOpenBridgeOnE(true, false, false) || !MayOpenBridgeOnE(true, true, true))
            { why = "E bez targetu = mapa"; return false; }

            // Charge cases: 30 mounted has a charge, 0 or unmounted does not. Capacity 0 mounts as
            // 100, and one jump from 1 exhausts the heart.
            if (!HasJumpCharge(true, 30) || HasJumpCharge(true, 0) || HasJumpCharge(false, 5))
            { why = "HasJumpCharge"; return false; }
            if (MountCharges(30) != 30 || MountCharges(0) != 100)
            { why = "MountCharges"; return false; }
            if (AfterJumpCharges(30) != 29 || AfterJumpCharges(1) != 0 || !HeartExhausted(0))
            { why = "zużycie ładunku"; return false; }
            if (!DemolishReturnsHeart(true, 30, 30)) { why = "pełne serce wraca przy rozbiórce"; return false; }
            if (DemolishReturnsHeart(true, 29, 30)) { why = "użyte serce NIE wraca"; return false; }
            if (DemolishReturnsHeart(false, 30, 30)) { why = "bez serca — nic nie wraca"; return false; }

            if (!MayAskMountHeart(false, 1) || MayAskMountHeart(true, 1) || MayAskMountHeart(false, 0))
            { why = "E montuje tylko bez ładunku + serce w eq"; return false; }

            if (!MayBeginChooseOnE(true)) { why = "E → mapa"; return false; }

            // Wpis H zostaje w księdze mimo wielu rozliczonych.
            string led = "";
            // Fifteen settled 'r' entries plus one open 'H'. Trimming keeps only twelve settled,
            // but 'H' survives. Rewriting nonce 99 as 'q' replaces it, and OnHeartTick ignores
            // 'q'.
            for (int i = 1; i <= 15; i++) led = PutFull(led, i, 'r', 1, i, 1);
            led = PutFull(led, 99, 'H', 7, 8, 1);
            List<Debt> dl = new List<Debt>();
            Each(led, dl);
            bool hStays = false;
            for (int i = 0; i < dl.Count; i++) if (dl[i].Nonce == 99 && dl[i].Status == 'H') hStays = true;
            if (!hStays) { why = "wpis H nie może wypaść z księgi przy wielu settled"; return false; }
            if (OnHeartTick('H', true, false, false) != Act.Refund)
            { why = "zgubione H → refund"; return false; }
            led = PutFull(led, 99, 'q', 7, 8, 1);
            if (Latest(led, 99) != 'q') { why = "po refundzie status q"; return false; }
            if (OnHeartTick('q', false, false, false) != Act.None) { why = "q nie refunduje drugi raz"; return false; }

            // Each TargetProblem case flips one flag to reach its message; all flags good gives
            // the empty string.
            if (TargetProblem(false, true, true, false, true) != "Nie ma takiego urządzenia.")
            { why = "fałszywy albo usunięty"; return false; }
            if (TargetProblem(true, false, true, false, true) != "Cel się zmienił.")
            { why = "zmieniony"; return false; }
            if (TargetProblem(true, true, true, true, true) != "To jest to samo urządzenie.")
            { why = "to samo"; return false; }
            if (TargetProblem(true, true, false, false, true) != HeartExhaustedMessage)
            { why = "most bez ładunku — komunikat"; return false; }
            if (TargetProblem(true, true, true, false, false) != "Cudzy teren.")
            { why = "cudzy"; return false; }
            if (TargetProblem(true, true, true, false, true) != "")
            { why = "wiele urządzeń ma przejść pojedynczy dobry cel"; return false; }

            float x, z;
            // This gives (0, -256), which passes the not-both-zero check.
            LocalToWorld(50f, 25f, 0f, 0f, 100f, 100f, 0.25f, 0.25f, 0.5f, 0.5f, 2048f, 1f, out x, out z);
            if (x == 0f && z == 0f) { why = "przeliczenie mapy"; return false; }

            // Skok dopiero przy pełnym ładowaniu; krótkie dotknięcie i anulowanie to tylko zwiad.
            if (MayActivatePassage(false) || !MayActivatePassage(true)) { why = "aktywacja tylko po pełnym ładowaniu"; return false; }
            if (!ShortOrAbortedIsScoutOnly(false) || ShortOrAbortedIsScoutOnly(true)) { why = "krótki/abort = tylko zwiad"; return false; }
            // NetSlack (1.5) serves as the charge time here: 0 held is 0%, 0.75 is 50%, 1.5 is
            // ready, 1.49 is not.
            if (ChargeProgress(0f, NetSlack) != 0f) { why = "start 0%"; return false; }
            if (ChargeProgress(0.75f, NetSlack) < 0.49f || ChargeProgress(0.75f, NetSlack) > 0.51f)
            { why = "0.75/1.5 = 50%"; return false; }
            if (!ChargeReady(NetSlack, NetSlack) || ChargeReady(1.49f, NetSlack))
            { why = "ready dopiero przy 100%"; return false; }
            // Cursor (10,10) against target (12,11) is squared distance 5, within 12 m. Against
            // target (40,10) it is 900, outside 144.
            if (!ChargeStillOnTarget(10f, 10f, ChargeCursorSlackMeters, 11f, ChargeCursorSlackMeters))
            { why = "kursor na celu"; return false; }
            if (ChargeStillOnTarget(10f, 10f, 40f, 10f, ChargeCursorSlackMeters)) { why = "kursor zszedł z celu"; return false; }
            if (ChargeHoldMessage(40).IndexOf("40") < 0 || ChargeHoldMessage(40).IndexOf("Przytrzymaj") < 0)
            { why = "tekst ładowania"; return false; }
            if (MapModeHint(5).IndexOf("zwiad") < 0 || MapModeHint(5).IndexOf("Przytrzymaj") < 0) { why = "hint mapy"; return false; }
            if (!PassageActivateOnce(true, false)) { why = "pierwsza aktywacja"; return false; }
            if (PassageActivateOnce(true, true)) { why = "druga aktywacja zablokowana"; return false; }
            // Scout-first cases: unexplored on a first click scouts; explored, or a second click
            // near the last scout, jumps.
            if (!ShouldScoutFirst(false, false))
            { why = "nieodkryte + 1. klik = zwiad"; return false; }
            if (ShouldScoutFirst(true, false)) { why = "odkryte = od razu skok"; return false; }
            if (ShouldScoutFirst(false, true)) { why = "2. klik po zwiadzie = skok"; return false; }
            if (!NearLastScout(100f, 200f, 102f, 201f, 8f)) { why = "blisko ostatniego zwiadu"; return false; }
            if (NearLastScout(100f, 200f, 200f, 200f, 8f)) { why = "daleko od zwiadu"; return false; }
            if (ScoutRevealMessage(5).IndexOf("Zwiad") < 0 || ScoutRevealMessage(5).IndexOf("5") < 0 || ScoutRevealMessage(5).IndexOf("15", StringComparison.Ordinal) < 0 || ScoutRevealMessage(5).IndexOf("Przytrzymaj", StringComparison.Ordinal) < 0 || ScoutRevealMessage(5).IndexOf("Kliknij", StringComparison.Ordinal) >= 0 || ScoutRevealMessage(5).IndexOf("nie zapisuje", StringComparison.Ordinal) < 0)
            { why = "komunikat zwiadu 15 s bez trwałego odkrycia"; return false; }

            // 2 per minute gives 10 for five minutes, 30 gives 150, and the hover text shows "10".
            if (BridgeFiveMinEssence(2) != 10) { why = "most 5 min przy 2/min = 10"; return false; }
            if (BridgeFiveMinEssence(30) != 150) { why = "most 5 min przy 30/min = 150"; return false; }
            if (BridgeHoverCostText(2) != "10") { why = "hover most z cfg"; return false; }

            if (!MayForcePointJumpWrite(true) || MayForcePointJumpWrite(false)) { why = "force point write tylko serwer"; return false; }
            if (!AnnounceChooseCancel(true, true) || AnnounceChooseCancel(true, false) || AnnounceChooseCancel(false, true))
            { why = "anuluj tylko ESC/zamknięcie"; return false; }
            if (!MapClickVanillaPassthrough(false) || MapClickBifrostConsumes(false)) { why = "normalna mapa musi być passthrough (nie Choosing)"; return false; }
            if (MapClickVanillaPassthrough(true) || !MapClickBifrostConsumes(true)) { why = "tryb Bifrost musi konsumować LMB"; return false; }

            string t896;
            // The travel self-test's reason is folded into why with a prefix, and its failure
            // fails this test.
            if (!MagiaBifrostTravelRules.SelfTest(out t896)) { why = "podróż 896: " + t896; return false; }

            why = "wybór kliknięciem, bez opłaty i bez skoku; podróż 896 OK";
            return true;
        }

        /// <summary>
        /// Result of Choose. At most one of Device, Point and PointBlocked is set; a tie sets none
        /// of them and leaves only Text.
        /// </summary>
        internal struct Choice
        {
            internal bool Device;
            internal bool Point;
            internal bool PointBlocked;
            internal long User;
            internal long Id;
            internal float PointX;
            internal float PointZ;
            internal string Text;
            internal bool Charge;
            internal bool Teleport;
        }

        /// <summary>
        /// Bridge end used by FlowModel. Frozen, set by FreezePair, is what Way follows; Way does
        /// not read Pick.
        /// </summary>
        internal struct Gate
        {
            internal long Id;
            internal long Pick;
            internal long Frozen;
            internal bool Open;
            internal char Heart;
            internal long Hold;
            internal float HoldUntil;
            internal long WaitPid;
            internal float WaitUntil;
            internal long JumpNonce;
            internal bool Jumping;
        }

        /// <summary>
        /// Map candidate for Choose. On a unique hit its User and Id are copied into the Choice.
        /// </summary>
        internal struct Spot
        {
            internal long User;
            internal long Id;
            internal float X;
            internal float Z;
            internal bool Heart;
        }

        /// <summary>
        /// State read by MayReturnTrip and written by BeginLongTrip and EndTeleport; InCentre and
        /// MarkPid are set directly by the caller in between.
        /// </summary>
        internal struct Trip
        {
            internal bool Teleporting;
            internal bool GraceOn;
            internal float GraceUntil;
            internal bool InCentre;
            internal long MarkPid;
            internal float MarkUntil;
            internal bool LandedOutside;
        }

        /// <summary>
        /// Ok stays false and Reason is set on refusal. Essence is set only by a successful Open.
        /// </summary>
        internal struct Verdict
        {
            internal bool Ok;
            internal bool TakeHeart;
            internal int Essence;
            internal string Reason;
        }
    }
}
