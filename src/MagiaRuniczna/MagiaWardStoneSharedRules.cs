/*
 * Captures an item type and a build table as a snapshot and can write them back. The values are
 * plain int and object, so the logic can be tested without real item data. Capture marks the
 * snapshot as taken. Restore_NEW applies it only when it is marked, and Restore_OLD leaves the
 * values as they are. SelfTest changes both values after capturing and checks that Restore_OLD
 * keeps the change while Restore_NEW returns them to 1 and null.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    // Wspólne dane kamienia jako narzędzia: zawsze pełny Capture/Restore,
    // nie trwała podmiana typu i tabli budowy. SelfTest FAIL-old/PASS-new.
    internal static class MagiaWardStoneSharedRules
    {
        internal struct SharedSnap
        {
            public int ItemType;
            public object BuildPieces;
            /// <summary>
            /// False in a default struct, so a snapshot that was never taken is never applied.
            /// </summary>
            public bool Captured;
        }

        internal static SharedSnap Capture(int itemType, object buildPieces)
        {
            return new SharedSnap
            {
                ItemType = itemType,
                BuildPieces = buildPieces,
                Captured = true
            };
        }

        internal static void Restore_OLD(ref int itemType, ref object buildPieces, SharedSnap snap)
        {
            // stare zachowanie: itemType/buildPieces zostają podmienione,
            // bez przywracania
        }

        internal static void Restore_NEW(ref int itemType, ref object buildPieces, SharedSnap snap)
        {
            // Without this check, a default snapshot would overwrite the values with 0 and null.
            if (!snap.Captured)
                return;
            itemType = snap.ItemType;
            buildPieces = snap.BuildPieces;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            int t = 1;
            object bp = null;
            var snap = Capture(t, bp);
            // nie używamy prawdziwego ItemData — rdzeń logiczny snapshot
            t = 99;
            bp = new object();
            Restore_OLD(ref t, ref bp, snap);
            if (t != 99)
            {
                detail = "OLD should keep mutate";
                return false;
            }
            t = 99;
            bp = new object();
            Restore_NEW(ref t, ref bp, snap);
            if (t != 1 || bp != null)
            {
                detail = "NEW restore";
                return false;
            }
            detail = "ok772 ward shared Capture/Restore FAIL-old keepTool PASS-new restore";
            return true;
        }
    }
}
