using System;
using System.Text;
using UnityEngine;
using ZNetView = global::ZNetView;

namespace MagiaRuniczna
{
    /// <summary>
    /// Reguły stacji: kiedy potwierdzać odbiór i zwrot oraz czy zwrot ma najpierw sprawdzić wynik dostawy.
    /// </summary>
    internal static class MagiaStationRules
    {
        internal const string AckAfterDeliveryKey = "StacjaOdbiorPoDostawieV1";
        internal const string FallbackChecksKey = "StacjaZwrotSprawdzaWynikV1";

        /// <summary>
        /// With delivery-first mode on, take and return are not acknowledged at the owner.
        /// </summary>
        internal static bool TakeAckAtOwner(bool afterDelivery) => !afterDelivery;
        internal static bool ReturnAckAtOwner(bool afterDelivery) => !afterDelivery;
        internal static bool ReturnRepeatAck(bool afterDelivery) => !afterDelivery;
        /// <summary>
        /// A repeated take ack is skipped only when delivery-first mode is on and the give was
        /// resent.
        /// </summary>
        internal static bool TakeRepeatAck(bool afterDelivery, bool resentGive) => !(afterDelivery && resentGive);
        internal enum FallbackAct { Return, Skip, Wait }

        /// <summary>
        /// Whether a fallback return should go ahead. With checks off or no execution mark, it
        /// always returns. A readable result equal to the mark means it is done, so skip. Otherwise
        /// wait: twice retryMax tries when the result is unreadable, retryMax+1 when it is
        /// readable.
        /// </summary>
        internal static FallbackAct FallbackDecision(bool checks, char executedMark, char done, bool readable, int tries, int retryMax)
        {
            if (!checks || executedMark == '\0') return FallbackAct.Return;
            if (readable && done == executedMark) return FallbackAct.Skip;
            if (!readable) return tries >= retryMax * 2 ? FallbackAct.Return : FallbackAct.Wait;
            return tries >= retryMax + 1 ? FallbackAct.Return : FallbackAct.Wait;
        }
    }

    /// <summary>
    /// Wkład gniazda stacji: zapis, odczyt, opróżnianie i dolewanie ładunku.
    /// </summary>
    internal static class StationSocket

    {
        /// <summary>
        /// Snapshot of one socket; Rune below 0 means the socket is empty.
        /// </summary>
        internal struct Pending
        {
            public int Rune;        // -1 = gniazdo puste
            public int Id;          // nadawany przy każdym zapisie — odróżnia kolejne włożenia.
            public string Name;
            public float Charge;
            public int Kind;        // 2 = rytuał
            public string Item;     // w rytuale przedmiot; poza nim tylko znacznik MRFX:
            public string Prefab;   // tylko rytuał
            public bool Empty => Rune < 0;
            public float Cap => MagiaAmulet.CapacityFor(Kind);   // JEDNA pojemność: MagiaAmulet, nie lokalna.
        }

        internal const string ZRune = "mr_krag_p_runa";
        internal const string ZName = "mr_krag_p_nazwa";
        internal const string ZCharge = "mr_krag_p_eitr";
        internal const string ZKind = "mr_krag_p_rodzaj";
        internal const string ZItem = "mr_krag_p_przedmiot";
        internal const string ZPrefab = "mr_krag_p_prefab";
        internal const string ZId = "mr_krag_p_id";

        /// <summary>Rodzaj wkładu, przycięty do 0–5.</summary>
        internal static int Kind(PillarSockets.IStore s) => Mathf.Clamp(s.GetInt(ZKind, 0), 0, 5);

        /// <summary>Zajęcie gniazda — JEDYNE kryterium, identyczne do odczytu i do wkładania.</summary>
        internal static bool Occupied(PillarSockets.IStore s) => s.GetInt(ZRune, -1) >= 0;

        /// <summary>Pojemność bieżącego wkładu, BEZ wyjątku na brak wkładu lub wadliwy rodzaj.</summary>
        internal static float Cap(PillarSockets.IStore s) => MagiaAmulet.CapacityFor(Kind(s));

        /// <summary>Pobranie wkładu. Stan pusty zwraca Rune == -1 — nie wyrzuca wyjątku.</summary>
        internal static Pending Read(PillarSockets.IStore s) => new Pending
        {
            Rune = s.GetInt(ZRune, -1),
            Name = s.GetString(ZName, ""),
            Charge = s.GetFloat(ZCharge, 0f),
            Kind = Kind(s),
            Item = s.GetString(ZItem, ""),
            Prefab = s.GetString(ZPrefab, ""),
            Id = s.GetInt(ZId, 0),
        };

        /// <summary>Zapis wkładu z nowym numerem. Prefab tylko dla rytuału.</summary>
        internal static void Write(PillarSockets.IStore s, Pending p)
        {
            // The kind is clamped before use, so the ritual flag and the capacity use the same 0–5
            // value.
            var kind = Mathf.Clamp(p.Kind, 0, 5);
            var ritual = kind == 2;
            // A new id is stamped on every write, including Clear, so a stale request for an
            // earlier item stops matching.
            s.SetInt(ZId, NextId(s.GetInt(ZId, 0)));
            s.SetInt(ZKind, kind);
            s.SetInt(ZRune, p.Rune);
            // The name limit reads the unclamped p.Kind, while the other fields use the clamped
            // kind.
            s.SetString(ZName, MagiaAmulet.CleanName(p.Name ?? "", p.Kind == 2 ? 60 : 40));
            // Charge is clamped to the capacity of the clamped kind, so a stored value never
            // exceeds Cap.
            s.SetFloat(ZCharge, Mathf.Clamp(p.Charge, 0f, MagiaAmulet.CapacityFor(kind)));
            // Outside a ritual, only an item string that starts with the MRFX: marker is kept;
            // anything else is stored empty.
            s.SetString(ZItem, ritual ? (p.Item ?? "") : ((p.Item != null && p.Item.StartsWith("MRFX:", StringComparison.Ordinal)) ? p.Item : ""));
            s.SetString(ZPrefab, ritual ? (p.Prefab ?? "") : "");
        }

        /// <summary>Następny numer. Przy 2147483646 wraca do 1 — wynik nigdy nie jest ujemny.</summary>
        internal static int NextId(int cur) => cur < int.MaxValue - 1 && cur >= 0 ? cur + 1 : 1;
        /// <summary>Starszy kod nie ma numeru: numer 0 pasuje zawsze.</summary>
        internal static bool IdMatches(int sent, int now) => sent == 0 || sent == now;

        /// <summary>Opróżnia gniazdo (Rune = -1).</summary>
        internal static void Clear(PillarSockets.IStore s) => Write(s, new Pending { Rune = -1, Kind = 0 });

        /// <summary>
        /// Read comes before Clear; the other order would return an empty socket.
        /// </summary>
        internal static Pending Take(PillarSockets.IStore s)
        {
            var p = Read(s);
            Clear(s);
            return p;
        }

        /// <summary>Dolewa ładunek najwyżej do pojemności. Zwraca faktycznie dodane.</summary>
        internal static float AddCharge(PillarSockets.IStore s, float amount)
        {
            // Non-positive amounts and empty sockets add nothing, so the caller is not charged.
            if (amount <= 0f || !Occupied(s)) return 0f;
            var cur = s.GetFloat(ZCharge, 0f);
            var next = Mathf.Min(Cap(s), cur + amount);
            s.SetFloat(ZCharge, next);
            // Returns only what was actually added, e.g. cap 100, current 95, add 10 gives 5.
            return next - cur;
        }
    }
}
