using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// Kociołek – sama arytmetyka zapłaty, bez Unity. Dzięki temu da się ją sprawdzić samą
    /// w sobie, bez otwierania gry.
    internal static class MagiaKociolek967Rules
    {
        /// <summary>Ile można wziąć z jednej magicznej skrzyni (przy <paramref name="leaveOne"/> ostatnia sztuka zostaje).</summary>
        internal static int Usable(int inChest, bool leaveOne)
            => Math.Max(0, inChest - (leaveOne && inChest > 0 ? 1 : 0));

        /// <summary>Ile drewna gracz naprawdę ma do zapłaty.</summary>
        internal static int Available(int inInv, int inChests, bool cfc)
            => Math.Max(0, inInv) + (cfc ? Math.Max(0, inChests) : 0);

        /// <summary>Czy starczy na to, co palenisko zażądało.</summary>
        internal static bool Enough(int inInv, int inChests, bool cfc, int need)
            => need <= 0 || Available(inInv, inChests, cfc) >= need;

        /// <summary>Rozkłada zapłatę na liczniki. Najpierw to, co w plecaku; reszta z magicznych skrzyń.</summary>
        internal static void Split(int need, int inInv, int inChests, bool cfc, out int fromInv, out int fromChests)
        {
            // Both outputs start at zero, so a refused or uncoverable payment reports nothing
            // taken from either source.
            fromInv = 0; fromChests = 0;
            if (need <= 0 || !Enough(inInv, inChests, cfc, need)) return;
            // The pack pays first and the chests pay the rest. With need 5, pack 3 and chests 10,
            // this gives 3 from the pack and 2 from the chests. A negative pack count is treated
            // as 0.
            fromInv = Math.Min(Math.Max(0, inInv), need);
            fromChests = need - fromInv;
        }

        // ==================== Zapłata sztuka po sztuce ====================
        // Sercem jest krok: nigdy więcej niż to, co faktycznie leży w skrzyni.

        /// <summary>Krok zapłaty: ile w ogóle można wziąć, gdy brakuje <paramref name="left"/>
        /// a dostępne jest <paramref name="have"/>.</summary>
        internal static int TakeStep(int left, int have) => Math.Max(0, Math.Min(left, have));

        /// <summary>Plan z magicznych skrzyń, skrzynka po skrzynce. <paramref name="need"/> ile brakuje,
        /// <paramref name="usablePerChest"/> ile z każdej da się wziąć. Zwraca, co z której,
        /// sumując najwyżej tyle, ile trzeba i nigdy nie więcej, niż skrzynka daje.</summary>
        internal static int[] PlanChests(int need, IList<int> usablePerChest)
        {
            // A null list counts as zero chests and gives an empty plan.
            int n = usablePerChest != null ? usablePerChest.Count : 0;
            var took = new int[n];
            int left = Math.Max(0, need);
            // The loop stops once the need is covered, so later chests stay at 0. Need 5 with
            // usable {2,0,4} gives {2,0,3}.
            for (int i = 0; i < n && left > 0; i++)
            {
                took[i] = TakeStep(left, usablePerChest[i]);
                left -= took[i];
            }
            return took;
        }

        /// <summary>Czy zapłata dosięgła celu. Jeżeli nie – wyciągnięte trzeba oddać.</summary>
        internal static bool Settled(int need, int tookInv, int tookChests) => tookInv >= 0 && tookChests >= 0 && tookInv + tookChests == need;

        /// <summary>Ile trafia na ziemię po próbie dodania do plecaka: nic, gdy się udało,
        /// inaczej to, co zostało w stosie, najwyżej tyle, ile żądano.</summary>
        internal static int DropAfterAdd(bool added, int requested, int leftInStack)
        { if (!added) { var k = Math.Max(0, Math.Min(Math.Max(0, requested), leftInStack)); return k; } return 0; }

        /// <summary>Stary wariant: przy niepowodzeniu na ziemię leci całe żądanie.</summary>
        internal static int DropAfterAdd_OLD(bool added, int requested, int leftInStack) => added ? 0 : requested;

        /// <returns>czy zapłacono wszystko naraz (inaczej cofnięto do stanu wyjściowego)</returns>
        internal static bool PayAll(Sim[] items, int[] need)
        {
            // Null or mismatched arrays pay nothing and change no state.
            if (items == null || need == null || items.Length != need.Length) return false;
            var took = new int[items.Length];
            for (int i = 0; i < items.Length; i++)
                if (!items[i].Pay(need[i], out took[i]))
                {
                    for (int j = 0; j < i; j++) items[j].Refund(took[j]);
                    return false;
                }
            return true;
        }

        // ==================== symulowany stan (do testu) ====================

        /// <summary>Stan plecaka + skrzynek do symulacji zapłaty.</summary>
        internal sealed class Sim
        {
            public int Inv, InvRoom;
            public int[] Chests;
            public bool Cfc, LeaveOne;
            public int Ground;
            // Ile skrzynie faktycznie wydadzą łącznie; -1 = bez ograniczenia.
            public int ChestYield = -1;
            /// <summary>
            /// Pack, chests and ground are summed so a test can check that a refund loses no wood.
            /// </summary>
            public int Total { get { int t = Inv + Ground; if (Chests != null) foreach (var c in Chests) t += c; return t; } }
            public int ChestUsable { get { int t = 0; if (Chests != null) foreach (var c in Chests) t += Usable(c, LeaveOne); return t; } }
            public bool Pay(int need, out int paid)
            {
                paid = 0;
                // With Cfc off, the chests count as nothing.
                int ch = Cfc ? ChestUsable : 0;
                if (!Enough(Inv, ch, Cfc, need)) return false;
                // The chest share from Split is discarded because the loop below recomputes it
                // chest by chest.
                Split(need, Inv, ch, Cfc, out var fi, out _);
                Inv -= fi;
                paid += fi;
                int left = need - fi;
                int yield = ChestYield;
                if (Cfc && Chests != null)
                    for (int i = 0; i < Chests.Length && left > 0; i++)
                    {
                        int take = TakeStep(left, Usable(Chests[i], LeaveOne));
                        // ChestYield caps the total across all chests, not each chest, because the
                        // counter is shared and decremented.
                        if (yield >= 0) { take = Math.Min(take, yield); yield -= take; }
                        Chests[i] -= take;
                        left -= take;
                        paid += take;
                    }
                // On a shortfall everything taken goes back through Refund, into the pack or onto
                // the ground, not into the chests.
                if (Settled(need, fi, paid - fi)) return true;
                Refund(paid);
                paid = 0;
                return false;
            }
            public void Refund(int n, bool oldWay = false)
            {
                // The pack takes up to InvRoom and the rest goes to the ground. With n 4 and room
                // 1, one goes to the pack and DropAfterAdd puts 3 on the ground.
                int ri = Math.Min(n, Math.Max(0, InvRoom));
                Inv += ri; InvRoom -= ri;
                Ground += oldWay ? DropAfterAdd_OLD(ri == n, n, n - ri) : DropAfterAdd(ri == n, n, n - ri);
            }
        }
    }
}
