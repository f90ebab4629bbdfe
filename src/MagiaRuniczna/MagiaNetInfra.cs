using System;
using UnityEngine;

namespace MagiaRuniczna
{
    // ——— DŁUGI WLEW ———
    internal static class MagiaPourLoadRules
    {
        internal const float StepSec = 10f;
        internal const float StepRate = 0.1f;
        internal const string Id = "wlew:dlugi";
        internal const float GapSec = 0.35f;

        internal static bool IsPourStream(string id)
        {
            // The long-pour id shares the "wlew:" prefix but is excluded. Null and empty ids are
            // never pour streams.
            if (string.IsNullOrEmpty(id) || string.Equals(id, Id, StringComparison.Ordinal)) return false;
            return id.StartsWith("wlew:", StringComparison.Ordinal);
        }

        internal static float Rate(float heldSec)
        {
            // A NaN, infinite or negative hold time yields 0 instead of a garbage or negative step
            // count.
            if (float.IsNaN(heldSec) || float.IsInfinity(heldSec) || heldSec < 0f) return 0f;
            // The cast truncates toward zero. For example, 25 s gives 2 steps and a rate of 0.2,
            // and 9.99 s gives 0.
            int steps = (int)(heldSec / StepSec);
            if (steps <= 0) return 0f;
            return steps * StepRate;
        }

        internal static bool Restart(bool known, float lastSeen, float now, float gap)
        {
            if (!known) return true;
            // Any NaN input counts as a restart, because every comparison with NaN would be false
            // and the stream would silently continue.
            if (float.IsNaN(lastSeen) || float.IsNaN(now) || float.IsNaN(gap)) return true;
            // A clock that went backwards also forces a restart. Example: last seen at 1.0 and now
            // 1.175 with a 0.35 gap is a continuation, while a jump to 1.36 restarts.
            return now - lastSeen > gap || now < lastSeen;
        }

        internal static bool SelfTest(out string detail)
        {
            string why = null;
            // Rate steps down to whole 10 s blocks, so 19.9 s still gives 0.1 and only 20 s gives
            // 0.2. Exact float equality holds here because each result is one whole step count
            // times 0.1f.
            if (Rate(0f) != 0f || Rate(9.99f) != 0f || Rate(StepSec) != StepRate || Rate(19.9f) != StepRate || Rate(20f) != 0.2f || Rate(100f) != 1f) why = "Rate";
            else if (Rate(-1f) != 0f || Rate(float.NaN) != 0f) why = "Rate NaN";
            else if (!IsPourStream("wlew:Oltarz") || !IsPourStream("wlew:Kenaz") || IsPourStream(Id) || IsPourStream("strumien:Othala") || IsPourStream(null)) why = "IsPourStream";
            else if (!Restart(false, 0f, 1f, GapSec) || !Restart(true, 0f, 0.35999998f, GapSec) || Restart(true, 1f, 1.175f, GapSec)) why = "Restart";
            // The detail string is only for reporting; a failing check returns just the name of
            // the first group that broke.
            detail = why ?? "długi wlew: 0,1 Y/s / 10 s, id wlew:dlugi, gap " + GapSec.ToString("0.##") + " s";
            return why == null;
        }
    }


    // ——— K1: KOALESCENCJA WYSYŁEK STRUMIENIA WLEWU ———
    // Offer() zwraca true tylko gdy wartosc moze leciec TERAZ (interwal Interval
    // od ostatniej wysylki); w przeciwnym razie (pending) ostatnia wartosc czeka
    // i wyjdzie przez Due(), ale w ciagu jednego okna leci co najwyzej JEDNA
    // wiadomosc z najnowsza wartoscia. Slot per instancja (per strumien).
    // _at = -1 : PIERWSZE Offer() ma przejsc natychmiast.
    public sealed class MagiaPourNet
    {
        public const float Interval = 0.2f;

        /// <summary>
        /// -1 lies below any non-negative time, so the first Offer always passes.
        /// </summary>
        float _at = -1f;
        float _val;
        bool _pending;

        /// <summary>Offer a send at time <paramref name="now"/>. Returns true iff the value can fly NOW.</summary>
        public bool Offer(float value, float now)
        {
            // The value is stored even when the send is refused, so a later Due hands out the
            // newest value and not the first one held back.
            _val = value;
            if (now >= _at)
            {
                _at = now + Interval;
                _pending = false;
                return true;
            }
            _pending = true; // caller polls Due() and drains the newest value later
            return false;
        }

        /// <summary>Clear a suppressed pending value, so it cannot leak past the gate.</summary>
        public void Clear() { _pending = false; }

        /// <summary>True when a coalesced value is pending (drain is due).</summary>
        public bool HasPending { get { return _pending; } }

        /// <summary>If a pending value is due now, hands it out and clears the slot.</summary>
        public bool Due(float now, out float value)
        {
            value = _val;
            // Nothing is handed out while the interval from the last send is still running, even
            // if a value is pending.
            if (!_pending || now < _at) return false;
            _pending = false;
            // A drained value restarts the interval just like a direct send, so at most one
            // message goes out per window.
            _at = now + Interval;
            return true;
        }

        // Zapis drenu jest należny, gdy: wartosc przekroczyla zapisana, zrodlo stanelo (now <= 0),
        // wartosc spadla o co najmniej 1 albo od ostatniego zapisu minely co najmniej 4 s.
        public static bool DrainWriteDue(float written, float now, float writtenAt, float time)
            => (now > written + 0.001f) || (now <= 0f) || (written - now >= 1f) || (time - writtenAt >= 4f);

        internal static bool Smoke()
        {
            var n = new MagiaPourNet();
            int sent = 0;
            for (int i = 0; i < 60; i++) // 60 offers = one second of stream
                if (n.Offer(i, i / 60f)) sent++;
            // 60 offers spaced 1/60 s apart pass at about every 0.2 s. Float rounding of the
            // boundaries allows 4 to 6 passes.
            bool cap = sent <= 6 && sent >= 4;          // ~1 sent per 0.2 s, no burst
            float due;
            bool emptyNotDue = !n.Due(0.99333334f, out due);
            // The pending value is the last offered index, 59. A second Due finds the slot empty.
            bool pendingDue = n.Due(1.3f, out due) && due == 59 && !n.Due(2f, out due);

            var c = new MagiaPourNet();
            c.Offer(98f, 0f);
            c.Offer(99f, 0.05f);
            bool hadPending = c.HasPending;
            c.Clear();
            bool cleared = hadPending && !c.HasPending && !c.Due(0.5f, out due); // after Clear no value

            bool normal = !DrainWriteDue(100f, 99.5f, 0f, 1f);
            bool cadence = DrainWriteDue(100f, 99f, 0f, 1f);
            bool stale = DrainWriteDue(100f, 99.8f, 0f, 4.1f);
            bool floodPass = DrainWriteDue(100f, 100.5f, 0f, 0.1f) && DrainWriteDue(0.4f, 0f, 0f, 0.1f);
            bool fix = normal && cadence && stale && floodPass;
            return cap & emptyNotDue & pendingDue & fix & cleared;
        }
    }

}
