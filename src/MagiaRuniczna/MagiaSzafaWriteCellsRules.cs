/*
 * Rule checks for rewriting szafa cells. A cell is dirty when name, asg, tc or typesSig differs
 * between two snapshots, and ShouldBumpSeq_NEW bumps the sequence only when some cell is dirty.
 * The _OLD members return true whatever they are given, and SelfTest checks both sets against
 * fixed inputs.
 */
namespace MagiaRuniczna
{
    /// <summary>
    /// v785 — WriteSzafaYaml strategy. OLD: always rebuild all cells → BumpSeq every call.
    /// NEW: dirty-only rewrite + BumpSeq when ≥1 cell changed (OnInventoryChanged idle).
    /// </summary>
    internal static class MagiaSzafaWriteCellsRules
    {
        internal static bool AlwaysRewriteAll_OLD => true;
        internal static bool WriteDirtyOnly_NEW => true;

        internal static bool CellDirty(string nameA, string nameB, string asgA, string asgB, int tcA, int tcB, string typesSigA, string typesSigB)
        {
            // Strings are compared by value, so null and empty count as different and make the
            // cell dirty.
            return nameA != nameB || asgA != asgB || tcA != tcB || typesSigA != typesSigB;
        }

        internal static bool ShouldBumpSeq_OLD(bool anyChange) { return true; }
        internal static bool ShouldBumpSeq_NEW(bool anyDirty) { return anyDirty; }

        internal static bool SelfTest(out string detail)
        {
            // Fails on the first broken expectation: names a and b must be dirty, matching fields
            // must be clean, and the sequence bump must follow anyDirty.
            detail = "";
            if (!AlwaysRewriteAll_OLD || !WriteDirtyOnly_NEW) { detail = "flags"; return false; }
            if (!CellDirty("a", "b", "", "", 0, 0, "", "")) { detail = "dirty name"; return false; }
            if (CellDirty("a", "a", "x", "x", 1, 1, "t", "t")) { detail = "clean"; return false; }
            if (!ShouldBumpSeq_OLD(false) || ShouldBumpSeq_NEW(false) || !ShouldBumpSeq_NEW(true)) { detail = "seq"; return false; }
            detail = "ok785 FAIL-old alwaysRewrite PASS-new dirtyOnly";
            return true;
        }
    }
}
