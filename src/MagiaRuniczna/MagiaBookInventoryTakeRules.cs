using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.806: zabieranie materiałów przy craftcie Księgi — reguły + test.
    ///
    /// Naprawa logiczna: dla każdej pozycji — najpierw "czy cała łączna dostępna
    /// pula wystarcza", DOPIERO jak tak, zabierz tyle ile jest w plecaku i
    /// skrzyniach, resztę z własnej szafki. Jak nie wystarcza — wyjście od razu
    /// BEZ ruszania niczego. Cudza szafka jest ignorowana; HaveForeignSzafa
    /// zostaje w strukturze Line dla SelfTest (stara logika).
    /// </summary>
    internal static class MagiaBookInventoryTakeRules
    {
        /// <summary>
        /// One material line with the counts available from each source, used by the pure take
        /// rules and their self-test.
        /// </summary>
        internal struct Line
        {
            public string Prefab;
            public int Need;
            /// <summary>Z plecaka (inventory).</summary>
            public int HaveInv;
            /// <summary>Ze skrzyń.</summary>
            public int HaveChest;
            /// <summary>Z własnej szafki.</summary>
            public int HaveOwnedSzafa;
            /// <summary>Cudza szafka — ignorowana w nowej logice.</summary>
            public int HaveForeignSzafa;
        }

        /// <summary>OLD (przed 0.40.806): check liczy też cudzą szafkę, take tylko plecak/skrzynie/własną szafkę.</summary>
        internal static bool WouldSucceed_OLD(Line[] lines)
        {
            // A null list counts as failure; an empty list succeeds because no line can fall
            // short.
            if (lines == null) return false;
            foreach (Line ln in lines)
            {
                // The check phase counts the foreign locker, but the take phase below cannot draw
                // from it, so check and take disagree.
                int avail = ln.HaveInv + ln.HaveChest + ln.HaveOwnedSzafa + ln.HaveForeignSzafa;
                if (avail < ln.Need) return false;
            }
            foreach (Line ln in lines)
            {
                int need = ln.Need;
                // Backpack and chests are drained first, then the owned locker covers the rest.
                int fromInv = Math.Min(ln.HaveInv + ln.HaveChest, need);
                need -= fromInv;
                int takeSzaf = Math.Min(ln.HaveOwnedSzafa, need);
                need -= takeSzaf;
                if (need > 0) return false;
            }
            return true;
        }

        /// <summary>NEW (0.40.806+): check bez cudzej szafki; take plecak, potem TYLKO własna szafka.</summary>
        internal static bool WouldSucceed_NEW(Line[] lines)
        {
            if (lines == null) return false;
            foreach (Line ln in lines)
            {
                // The check counts only the sources the take phase can draw from, so a passing
                // check is never followed by a failing take.
                int parz = ln.HaveInv + ln.HaveChest + ln.HaveOwnedSzafa;
                if (parz < ln.Need) return false;
            }
            foreach (Line ln in lines)
            {
                int need = ln.Need;
                // Example: Need 5, backpack 2, chest 1, owned locker 4 gives 3 from backpack and
                // chests, then 2 from the locker.
                int fromInv = Math.Min(ln.HaveInv + ln.HaveChest, need);
                need -= fromInv;
                int takeOwn = Math.Min(ln.HaveOwnedSzafa, need);
                need -= takeOwn;
                if (need > 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Ile sztuk tego Prefabu zostaje w inventory po spróbowaniu zabrania
        /// (dla porównania testu starego vs nowego, nie tylko boolean).
        /// </summary>
        internal static int InvLeftAfterAttempt(bool useNew, int invA, int needA,
            int ownedB, int foreignB, int needB)
        {
            // Dwa przedmioty: A tylko plecak, B tylko szafki
            Line[] lines = new Line[]
            {
                new Line { Prefab = "A", Need = needA, HaveInv = invA, HaveChest = 0, HaveOwnedSzafa = 0, HaveForeignSzafa = 0 },
                new Line { Prefab = "B", Need = needB, HaveInv = 0, HaveChest = 0, HaveOwnedSzafa = ownedB, HaveForeignSzafa = foreignB },
            };
            // The new path touches nothing unless every line passes, so A stays whole when B is
            // short.
            if (useNew)
            {
                if (!WouldSucceed_NEW(lines)) return invA;
                return invA - needA;
            }
            // The old path counted the foreign locker for B and still took A, which is how A could
            // be lost.
            int takenOld = ownedB + foreignB;
            if (invA < needA || takenOld < needB) return invA; // OLD weryfikacja
            return invA - needA;
        }

        internal static bool SelfTest(out string detail)
        {
            // scenariusz v806: A 1 (plecak); B need 2 tylko cudza szafka
            detail = "";
            // Scenario: A needs 1 with 1 in the backpack; B needs 2 with only 2 in a foreign
            // locker.
            int oldLeft = InvLeftAfterAttempt(false, 1, 1, 0, 2, 2);
            int newLeft = InvLeftAfterAttempt(true, 1, 1, 0, 2, 2);
            if (oldLeft != 0)
            {
                detail = "FAIL-old expect A lost (0 left) got " + oldLeft;
                return false;
            }
            if (newLeft != 1)
            {
                detail = "PASS-new expect A stays (1) got " + newLeft;
                return false;
            }
            // With 2 foreign B the old check passes, but the take phase finds only 0 owned, so it
            // must fail.
            if (WouldSucceed_OLD(new Line[] {
                    new Line { Prefab = "A", Need = 1, HaveInv = 1, HaveOwnedSzafa = 0, HaveForeignSzafa = 0 },
                    new Line { Prefab = "B", Need = 2, HaveInv = 0, HaveOwnedSzafa = 0, HaveForeignSzafa = 2 },
                }))
            {
                detail = "OLD should fail take phase";
                return false;
            }
            if (WouldSucceed_NEW(new Line[] {
                    new Line { Prefab = "A", Need = 1, HaveInv = 1, HaveOwnedSzafa = 0, HaveForeignSzafa = 0 },
                    new Line { Prefab = "B", Need = 2, HaveInv = 0, HaveOwnedSzafa = 0, HaveForeignSzafa = 2 },
                }))
            {
                detail = "NEW must fail check (brak B)";
                return false;
            }
            // własna szafka wystarcza — sukces
            if (!WouldSucceed_NEW(new Line[] {
                    new Line { Prefab = "A", Need = 1, HaveInv = 1 },
                    new Line { Prefab = "B", Need = 2, HaveOwnedSzafa = 2 },
                }))
            {
                detail = "owner must succeed";
                return false;
            }
            detail = "ok806 book-take FAIL-old A-lost PASS-new A-stays+brak-foreign";
            return true;
        }
    }
}
