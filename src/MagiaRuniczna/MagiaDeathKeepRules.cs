/*
 * Decides, as pure logic, which items a dying player keeps and where they go back. KeepHotbar and
 * KeepExtraSlot choose what stays. Simulate splits an item list into kept items and grave ids,
 * then places each kept hotbar item with RestoreCell once ShouldRestore rules out repeats.
 * DecideRestore and ClearHeldAfter classify a restore attempt and tell when nothing is left
 * pending. SelfTest runs fixed cases through these rules and reports each failed check by its
 * message.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// Zachowanie przedmiotów ze śmierci, czysta logika bez gry. Pasek (0,0)–(7,0),
    /// Extra Slots z oddzielnym kluczem ekwipunku.
    /// </summary>
    public static class MagiaDeathKeepRules
    {
        public const string Section = "Smierc - zachowanie przedmiotow (synchronizowane z serwera)";
        public const string HotbarKey = "SmiercZachowajPasek18V1";
        public const string ExtraKey = "SmiercZachowajExtraSlotsV1";
        public const string ExtraEquipKey = "SmiercZachowajExtraSlotsEkwipunekV1";
        public const int HotbarRow = 0;          // y (wiersz paska)
        /// <summary>
        /// Together with HotbarRow this marks the kept area: x 0–7 in row y 0, eight cells in all.
        /// </summary>
        public const int HotbarSlots = 8;        // od x 0 do 7

        /// <summary>
        /// Quest items are refused here even on the hotbar, and Simulate routes them separately.
        /// Example: (7,0) is kept, while (8,0) and (0,1) are not, and with on false nothing is.
        /// </summary>
        public static bool KeepHotbar(bool on, int x, int y, bool questItem)
        {
            return on && !questItem && y == HotbarRow && x >= 0 && x < HotbarSlots;
        }

        /// <summary>
        /// An item in an ordinary extra slot needs only on and hasItem, while one in an equipment
        /// slot also needs equipOn. Empty slots are never kept.
        /// </summary>
        public static bool KeepExtraSlot(bool on, bool equipOn, bool hasItem, bool isEquipmentSlot)
        {
            return on && hasItem && (!isEquipmentSlot || equipOn);
        }

        /// <summary>
        /// Pole wolno brać, tylko gdy nie jest zajęte.
        /// </summary>
        public static Cell RestoreCell(Cell want, int width, int height,
            Func<int, int, bool> occupied)
        {
            // The wanted cell is returned only when it lies inside the width×height grid and is
            // free.
            if (want.X >= 0 && want.Y >= 0 && want.X < width && want.Y < height
                && !occupied(want.X, want.Y))
            {
                return want;
            }
            // Otherwise the grid is scanned row by row, left to right, and the first free cell is
            // taken; with (0,0) and (1,0) occupied the result is (2,0).
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (!occupied(x, y)) return new Cell(x, y);
                }
            }
            // (-1,-1) means no free cell, and it is also the result when width or height is zero
            // or negative, so callers must check for it.
            return new Cell(-1, -1);
        }

        public struct Cell
        {
            public int X, Y;
            public Cell(int x, int y) { X = x; Y = y; }
            public override string ToString() { return X + "," + Y; }
        }

        /// <summary> Jeden przedmiot zachowany nie może wrócić drugi raz. </summary>
        public static bool ShouldRestore(bool alreadyInPlayer, bool inGrave,
            bool restoredBefore)
        {
            // All three must be false: an item already on the player, lying in the grave or
            // restored once is not brought back.
            return !alreadyInPlayer && !inGrave && !restoredBefore;
        }

        public enum RestoreFate { Restored, Dropped, KeepPending, Skip }

        public static RestoreFate DecideRestore(bool alreadyInPlayer, bool addedToInv,
            bool droppedNear)
        {
            // alreadyInPlayer is tested first, so it wins even when addedToInv or droppedNear is
            // also true.
            if (alreadyInPlayer) return RestoreFate.Skip;       // w ekwipunku = sukces
            if (addedToInv)      return RestoreFate.Restored;
            if (droppedNear)     return RestoreFate.Dropped;
            // Neither added nor dropped, so the item stays pending for a later attempt.
            return RestoreFate.KeepPending;                     // w 'held': składaj dalej
        }

        /// <summary>Odległość dwóch punktów świata (m).</summary>
        public static float Dist(UnityEngine.Vector3 a, UnityEngine.Vector3 b)
        {
            // Straight-line distance over three axes; (0,0,0) and (3,4,0) give 5.
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// 0.42.151: drapieżnik rusza na zabójcę, gdy ten jest najwyżej chase metrów od niego
        /// i w jego własnym zasięgu wzroku; ofiara leży już w promieniu, w którym słychać śmierć.
        /// </summary>
        public static bool WithinSenses(float killerDist, float victimDist, float chase, float viewRange)
        {
            // True when killerDist is within both limits, so the smaller one decides: chase 20
            // with viewRange 15 accepts 15 and rejects 16.
            return killerDist <= chase && killerDist <= viewRange;
        }

        public static bool ClearHeldAfter(int pendingLeft)
        {
            // Zero or a negative count both mean nothing is left pending.
            return pendingLeft <= 0;
        }

        /// <summary>
        /// Minimal item record for Simulate: an id, a grid cell and a quest flag.
        /// </summary>
        public sealed class It
        {
            public int Id;
            public int X, Y;
            public bool Quest;
            public It(int id, int x, int y, bool quest = false)
            { Id = id; X = x; Y = y; Quest = quest; }
        }

        /// <summary>
        /// kept starts from the quest items, which stay where they are, and then gets each hotbar
        /// item at the cell RestoreCell picks; every other item's id goes to grave. With SelfTest's
        /// list, quest 5 stays at (1,0), items 1 and 2 return to (0,0) and (7,0), and 3 and 4 go to
        /// grave.
        /// </summary>
        public static void Simulate(List<It> inv, bool on, int width, int height,
            out List<It> kept, out List<int> grave)
        {
            var pasek = new List<It>();
            grave = new List<int>();
            var left = new List<It>();
            foreach (var it in inv)
            {
                if (KeepHotbar(on, it.X, it.Y, it.Quest)) pasek.Add(it);
                else if (it.Quest) left.Add(it);     // w ekwipunku gracza, jak naprawdę
                else grave.Add(it.Id);
            }

            var restored = new HashSet<int>();      // przedmiot wraca tylko raz
            // The loop runs over a copy of pasek, a snapshot of the hotbar items.
            foreach (var it in new List<It>(pasek))
            {
                bool already = left.Exists(k => k.Id == it.Id);
                bool inGrave = grave.Contains(it.Id);
                // A duplicate id on the hotbar is skipped the second time because restored already
                // holds it.
                if (!ShouldRestore(already, inGrave, restored.Contains(it.Id))) continue;

                // Occupancy comes from the items placed in left so far, so a quest item or an
                // earlier restored item can push a hotbar item to another cell.
                Cell c = RestoreCell(new Cell(it.X, it.Y), width, height,
                    (x, y) => left.Exists(k => k.X == x && k.Y == y));
                left.Add(new It(it.Id, c.X, c.Y));
                restored.Add(it.Id);
            }
            kept = left;
        }

        /// <summary> Samosprawdzenie logiki bez gry. </summary>
        public static bool SelfTest(out string detail)
        {
            bool ok = true;
            var why = new List<string>();
            // Each failed condition clears ok and records its message, and every check still runs,
            // so detail lists all failures.
            Action<bool, string> c = (cond, msg) => { if (!cond) { ok = false; why.Add(msg); } };

            c(KeepHotbar(true, 0, 0, false) && KeepHotbar(true, 7, 0, false), "1 i 8 zostają");
            c(!KeepHotbar(true, 0, 1, false) && !KeepHotbar(true, 8, 0, false), "rząd 2 i pole 9 nie");
            c(!KeepHotbar(false, 3, 0, false), "klucz wyłączony = jak w grze");

            c(KeepExtraSlot(true, true, true, true) && KeepExtraSlot(true, false, true, false)
              && !KeepExtraSlot(true, false, true, true) && !KeepExtraSlot(false, true, true, false)
              && !KeepExtraSlot(true, true, false, false), "Extra Slots");

            // (0,0) założony, (7,0) ustalony, (0,1) cudzy wiersz,
            // (5,3) nagrobek, quest na (1,0).
            Simulate(new List<It> {
                new It(1, 0, 0),
                new It(2, 7, 0),
                new It(3, 0, 1),
                new It(4, 5, 3),
                new It(5, 1, 0, quest: true),
            }, on: true, width: 8, height: 4, out var kept, out var grave);
            c(kept.Count == 3 && grave.Count == 2 && grave.Contains(3) && grave.Contains(4),
              "podział pasek / nagrobek");
            c(kept.Exists(k => k.Id == 1 && k.X == 0 && k.Y == 0)
              && kept.Exists(k => k.Id == 2 && k.X == 7 && k.Y == 0), "te same pola");

            var seen = new HashSet<int>();
            bool dup = false;
            // Flags an id seen twice in kept, or present in both kept and grave.
            foreach (var k in kept) { if (!seen.Add(k.Id) || grave.Contains(k.Id)) dup = true; }
            c(!dup, "bez podwojenia");

            // zajęte pole → pierwsze wolne
            Cell zajete = RestoreCell(new Cell(0, 0), 8, 4,
                (x, y) => y == 0 && x < 2);
            c(zajete.X == 2 && zajete.Y == 0, "zajęte pole → pierwsze wolne");
            // A 1×1 grid with its only cell occupied has no free cell, so X is -1.
            c(RestoreCell(new Cell(0, 0), 1, 1, (x, y) => true).X == -1, "brak miejsca");

            // ochrona przed podwojeniem
            c(!ShouldRestore(true, false, false) && !ShouldRestore(false, true, false)
              && !ShouldRestore(false, false, true) && ShouldRestore(false, false, false),
              "ochrona przed podwojeniem");

            c(DecideRestore(false, true, false) == RestoreFate.Restored, "restore ok");
            c(DecideRestore(false, false, true) == RestoreFate.Dropped, "restore drop");
            c(DecideRestore(false, false, false) == RestoreFate.KeepPending, "restore pending");
            c(ClearHeldAfter(0) && !ClearHeldAfter(1), "clear held");

            // detail is "ok" on success, otherwise the failure messages joined with "; ".
            detail = ok ? "ok" : string.Join("; ", why);
            return ok;
        }
    }
}
