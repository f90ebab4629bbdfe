/*
 * Bitmask helpers pick which summon kinds an Algiz pillar, or any other rune's pillar via the
 * dance-macabre rune, may call. Bit k stands for kind k, up to KindCount=5. UnlockedMask builds
 * the mask available at a level, and Effective intersects a stored mask with it. Toggle flips one
 * kind without letting the mask go empty. Pick maps a random number to one set bit. Creator and
 * CanEdit decide who may change a pillar.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    // Maski typów przywołań słupów Algiz i Chocholików oraz prawo edycji słupa.
    internal static class MagiaPillarGuards
    {
        internal const string ZKinds = "mr_slup_typy";
        internal const int KindCount = 5;
        // Najsilniejszy bit odblokowany; gdy nic nie jest odblokowane, 0.
        internal static int StrongestBit(int unlocked)
        {
            // Scans from the top bit down. For example, 0b00101 returns 0b00100.
            for (int k = KindCount - 1; k >= 0; k--)
            {
                if ((unlocked & (1 << k)) != 0)
                {
                    return 1 << k;
                }
            }
            return 0;
        }
        // 0.24.30: skuteczna maska (zapas ∩ aktualne odblokowanie)
        internal static int Effective(int stored, int unlocked)
        {
            // Stored 0b01000 with unlocked 0b00011 gives an empty intersection, so the result
            // falls back to 0b00010.
            int ok = stored & unlocked;
            return ok != 0 ? ok : StrongestBit(unlocked);
        }
        // 0.24.31: wyłączenie jedynego włączonego typu = no-op
        internal static int Toggle(int stored, int kind, int unlocked)
        {
            int eff = Effective(stored, unlocked);
            int bit = 1 << kind;
            // Toggling a locked kind changes nothing.
            if ((unlocked & bit) == 0)
            {
                return eff;
            }
            // With eff 0b00010, toggling kind 0 gives 0b00011. Toggling kind 1 would give 0, so
            // eff is kept and the last enabled kind cannot be switched off.
            int next = (eff ^ bit) & unlocked;
            return next != 0 ? next : eff;
        }
        // r∈[0,1) → indeks wybranego włączonego typu
        internal static int Pick(int mask, float r)
        {
            int on = 0;
            for (int k = 0; k < KindCount; k++)
            {
                if ((mask & (1 << k)) != 0)
                {
                    on++;
                }
            }
            if (on == 0)
            {
                return -1;
            }
            // Clamping keeps r=1 in range. With mask 0b10101 (three set) and r=0.5, target is 1,
            // which selects the second set bit, kind 2.
            int target = Mathf.Clamp(Mathf.FloorToInt(r * on), 0, on - 1);
            for (int k = 0; k < KindCount; k++)
            {
                // The post-decrement compares before subtracting, so target counts down across the
                // set bits only.
                if ((mask & (1 << k)) != 0 && target-- == 0)
                {
                    return k;
                }
            }
            return -1;
        }
        internal static int UnlockedMask(MagiaRuneId id, int level)
        {
            int mask = 0;
            if (id == MagiaRuneId.Algiz)
            {
                foreach (RuneOfAlgiz.SummonKind k in RuneOfAlgiz.SummonTypes.Available(level))
                {
                    mask |= 1 << (int)k;
                }
            }
            else
            {
                foreach (RuneOfDanceMacabre.SummonKind k in RuneOfDanceMacabre.SummonTypes.Available(level))
                {
                    mask |= 1 << (int)k;
                }
            }
            // Drops any kind index at or above KindCount.
            return mask & ((1 << KindCount) - 1);
        }
        internal static string Name(MagiaRuneId id, int kind)
        {
            return id == MagiaRuneId.Algiz ? RuneOfAlgiz.SummonTypes.DisplayName((RuneOfAlgiz.SummonKind)kind) : RuneOfDanceMacabre.SummonTypes.DisplayName((RuneOfDanceMacabre.SummonKind)kind);
        }
        // 0.24.22: słup może zmienić tylko gracz, który go postawił (0 = nieznany twórca, każdy)
        internal static long Creator(MagiaPillarPiece pc)
        {
            Piece p = pc != null ? pc.GetComponent<Piece>() : null;
            // Without a Piece the result is 0, which CanEdit treats as an unknown creator that
            // anyone may edit.
            return p != null ? p.GetCreator() : 0L;
        }
        internal static bool CanEdit(long creator, long pid)
        {
            return creator == 0L || creator == pid;
        }
    }
}
