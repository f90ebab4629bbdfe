/*
 * Game-independent bridge rules: Price turns an open duration into an essence cost, TryOpen checks
 * the request and returns an unarmed Bridge holding that cost in Escrow, and the Bridge then
 * tracks essence and each player's entry state. Escrow moves to Charged when Arm succeeds, or to
 * Released if FailBeforeReady runs first. Players are added on first mention, take tickets through
 * Enter and give them up through Leave.
 */
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // Reguły mostu bez zależności od gry: cena otwarcia, impuls, rezerwacja
    // esencji oraz bilety wejścia przez oba końce mostu.
    internal static class MagiaBifrostRules
    {
        internal struct Settings
        {
            internal int DefaultSeconds;
            internal int MaxSeconds;
            internal int EssencePerMinute;
           
            /// <summary>
            /// Negative means the default duration has no price yet, zero makes it explicitly free,
            /// and a positive value falls through to the per-minute rate; TryOpen and TryPulse
            /// likewise treat a negative range or pulse cost as unset.
            /// </summary>
            internal int DefaultMinuteMode;
            internal int RangeMeters, PulseSeconds, PulseCost, PointCost;

            internal static Settings Provisional()
            {
                // Tymczasowo: 30 esencji za minutę; koszt zwykłej minuty, zasięg i koszty impulsu/punktu nieustalone (-1).
                return new Settings { DefaultSeconds = 60, MaxSeconds = 300,
                    EssencePerMinute = 30, DefaultMinuteMode = -1,
                    RangeMeters = -1, PulseSeconds = 30, PulseCost = -1, PointCost = -1 };
            }
        }

        internal enum Aim { Point = 1, Device = 2 }
        internal enum End { None = 0, A = 1, B = 2 }
        internal struct OpenRequest { internal bool HasHeart; internal Aim Aim; internal int DistanceMeters; internal int Seconds; }
        internal struct PriceResult { internal bool Known; internal int Essence; internal bool ExplicitFree; internal string Reason; }

        internal static PriceResult Price(int seconds, Settings s)
        {
            var r = new PriceResult();
            // Only whole minutes from 60 up to MaxSeconds are priced; with the provisional
            // settings 90 or 360 give Known false and this reason.
            if (seconds <= 0 || seconds > s.MaxSeconds || seconds % 60 != 0) { r.Reason = "czas poza zakresem"; return r; }
            
            if (seconds == s.DefaultSeconds)
            {
                if (s.DefaultMinuteMode < 0) { r.Reason = "koszt zwykłej minuty nieustalony"; return r; }
                if (s.DefaultMinuteMode == 0) { r.Known = true; r.ExplicitFree = true; r.Essence = 0; return r; }
            }
            // Per-minute price: 300 s at the provisional 30 per minute gives 300 / 60 * 30 = 150.
            r.Known = true; r.Essence = seconds / 60 * s.EssencePerMinute;
            return r;
        }

        internal static bool PulseExplicitlyFree(Settings s) { return s.PulseCost == 0; }
        // Impuls wymaga ustalonego zasięgu, ustalonego kosztu i serca.
        internal static string TryPulse(Settings s, bool hasHeart)
        { return s.RangeMeters < 0 ? "zasięg nieustalony" : s.PulseCost < 0 ? "koszt impulsu nieustalony" : hasHeart ? "ok" : "brak serca"; }

        // Rezerwuje esencję, ale jeszcze jej nie zabiera.
        internal static Bridge TryOpen(Settings s, OpenRequest req, out string why)
        {
            why = null;
            if (!req.HasHeart) { why = "brak serca"; return null; }
            // Both range checks apply only to Point aims; a Device aim passes at any distance, as
            // SelfTest shows with 999999 m.
            if (req.Aim == Aim.Point && s.RangeMeters < 0) { why = "zasięg nieustalony"; return null; }
            if (req.Aim == Aim.Point && req.DistanceMeters > s.RangeMeters) { why = "poza zasięgiem"; return null; }
            var p = Price(req.Seconds, s);
            if (!p.Known) { why = p.Reason; return null; }
            // The bridge starts not Ready, with the price held in Escrow until Arm or
            // FailBeforeReady settles it.
            return new Bridge { Escrow = p.Essence  };
        }

        internal static bool SelfTest(out string detail)
        {
            Settings s = Settings.Provisional();
            var p60 = Price(60, s); var p300 = Price(300, s);
            string why; var b = TryOpen(s, new OpenRequest { HasHeart = true, Aim = Aim.Device, DistanceMeters = 999999, Seconds = 300 }, out why);
            // Provisional settings: the default minute is unpriced, five minutes cost 150, and the
            // pulse is refused on range before cost or heart are checked.
            bool ok = !p60.Known && p300.Known && p300.Essence == 150
                && b != null && b.Escrow == 150 && TryPulse(s, true) == "zasięg nieustalony";
            detail = ok ? "ok: 5 min = 150, zwykła minuta nieustalona, impuls nie jest darmowy" : "reguły Bifrostu nie zgadzają się";
            return ok;
        }

        internal sealed class EnterResult
        {
            internal bool Ok, Replay; internal string Reason;
            internal int From, To;
        }

        internal sealed class Person
        {
            internal long Id;
            /// <summary>
            /// MustLeave blocks new entry until Leave; HasTicket together with TryId identifies the
            /// current trip; Accepted stays set after the first ticket.
            /// </summary>
            internal bool Queued, MustLeave, HasTicket, Accepted;
            internal long TryId;
            internal int From, To;
        }

        internal sealed class Bridge
        {
            internal bool Ready;
            internal long Deadline;
            internal int Escrow, Charged, Released, Tickets;

            private readonly List<Person> _people = new List<Person>();

            // Nieudane otwarcie zwraca zarezerwowaną esencję.
            internal void FailBeforeReady()
            {
                // Once armed the escrow has already moved to Charged, so nothing is returned.
                if (Ready) return;
                Released += Escrow;
                Escrow = 0;
            }

            // Gracz stoi w kręgu: przed gotowością czeka w kolejce, po niej musi najpierw wyjść.
            internal void NoteOccupied(long player, End end)
            {
                var p = Find(player);
                // The end argument is not used here.
                if (Ready) { p.MustLeave = true; return; }
                p.Queued = true;
            }

            // Uzbrojenie: pobiera rezerwację, ustawia termin zamknięcia; czekający muszą wyjść i wejść ponownie.
            internal bool Arm(long now, int seconds)
            {
                if (Ready) return false;
                Ready = true;
                // Deadline uses the same units as now; Enter refuses once now >= Deadline.
                Deadline = now + seconds;
                Charged += Escrow;
                Escrow = 0;
                for (int i = 0; i < _people.Count; i++)
                {
                    if (_people[i].Queued)
                    {
                        _people[i].MustLeave = true;
                        _people[i].Queued = false;
                    }
                }
                return true;
            }

            // Wejście przez koniec mostu wydaje bilet na drugi koniec; powtórzenie tej samej próby zwraca ten sam bilet.
            internal EnterResult Enter(long player, End end, long tryId, long now)
            {
                var r = new EnterResult();
                if (end == End.None) { r.Reason = "to nie jest wejście"; return r; }
                var p = Find(player);
                // The replay check comes before MustLeave because a successful Enter sets
                // MustLeave itself; in the other order a retry with the same tryId would be
                // refused instead of getting its ticket back. Replays also skip the readiness and
                // deadline checks and do not count in Tickets.
                if (p.HasTicket && p.TryId == tryId)
                { r.Ok = true; r.Replay = true; r.From = p.From; r.To = p.To; return r; }
                if (p.MustLeave) { r.Reason = "najpierw wyjdź z kręgu"; return r; }
                if (!Ready) { r.Reason = "most nie jest gotowy"; return r; }
                if (now >= Deadline) { r.Reason = "most się zamknął"; return r; }
                if (p.HasTicket) { r.Reason = "podróż już trwa"; return r; }
                p.HasTicket = true;
                p.Accepted = true;
                p.TryId = tryId;
                p.From = (int)end;
                // The ticket always leads to the opposite end: entering at A gives From 1, To 2,
                // and B the reverse.
                p.To = end == End.A ? (int)End.B : (int)End.A;
                p.MustLeave = true;
                Tickets++;
                r.Ok = true; r.From = p.From; r.To = p.To;
                return r;
            }

            internal void Leave(long player, End end)
            {
                if (end == End.None) return;
                var p = Find(player);
                // Clearing both flags lets a later Enter with a new tryId issue a fresh ticket.
                p.MustLeave = false;
                p.HasTicket = false;
            }

            internal bool Arrive(long player)
            {
                // Accepted is never cleared, so this stays true after Leave; an unknown id is
                // added and returns false.
                return Find(player).Accepted;
            }

            private Person Find(long id)
            {
                for (int i = 0; i < _people.Count; i++)
                    if (_people[i].Id == id) return _people[i];
                // Unknown ids get a new Person with every flag false, so each lookup also
                // registers the player.
                var p = new Person { Id = id };
                _people.Add(p);
                return p;
            }
        }

    }
}
