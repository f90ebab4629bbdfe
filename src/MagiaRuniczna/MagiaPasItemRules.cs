/*
 * Holds the constants and pure helpers for a belt item worn in the utility slot: display texts,
 * clamped recipe costs, prefab-name matching, and reconciling stored equipped flags with the real
 * slot. ApplyEquipReconcile works over parallel bool arrays. It uses ShouldClearFakeEquipped to
 * count flags dropped during a one-time migration and WantEquipped to set each final flag. An out
 * value tells the caller when to write the migration marker. SelfTest checks these helpers and the
 * text constants against fixed cases without touching the game.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna;

/// <summary>
/// Pas runiczny — realny przedmiot w slocie pasa (Utility, jak BeltStrength).
/// Bez Eitr.
/// </summary>
internal static class MagiaPasItemRules
{
    internal const string PrefabName = "MagiaPas";
    internal const string TokenName = "$item_magia_pas";
    internal const string TokenDesc = "$item_magia_pas_desc";
    internal const string DisplayPl = "Pas runiczny";
    internal const string DisplayEn = "Runic Belt";
    /// <summary>
    /// SelfTest requires both descriptions to contain "Utility", and the Polish one must not
    /// contain the word eitr in any letter case, so edits to these texts must keep that.
    /// </summary>
    internal const string DescPl = "Załóż w slocie pasa (Utility), aby korzystać z Pasa runicznego (panel U i efekty). Bez bonusów Megingjorda.";
    internal const string DescEn = "Equip in the belt (Utility) slot to use the Runic Belt (U panel and effects). No Megingjord carry bonus.";
    internal const string NeedMsgPl = "Załóż Pas runiczny (slot pasa)";
    internal const string NeedMsgEn = "Equip the Runic Belt (belt slot)";
    /// <summary>
    /// SelfTest also checks these hints. Each must contain "Utility" plus its panel phrase ("panel
    /// Pasa (U)" or "Belt panel (U)"), and neither may contain eitr or the → character.
    /// </summary>
    internal const string SideHintPl = "Zakładany przedmiot: slot pasa (Utility), jak Megingjord. Otwiera panel Pasa (U) i efekty po założeniu.";
    internal const string SideHintEn = "Equippable item: belt (Utility) slot, like Megingjord. Opens the Belt panel (U) and effects when worn.";

    /// <summary>Bazą jest BeltStrength, bo ona siada w slocie pasa (Utility).</summary>
    internal const string BasePrefab = "BeltStrength";

    internal const bool IsUtilityItem = true;
    internal const bool NeutralStats = true;

    // --- koszt ---
    internal const string LeatherKey = "PasKosztSkoraV1";    // Skóra (LeatherScraps)
    internal const string IronKey = "PasKosztZelazoV1";      // Żelazo (Iron)
    internal const string EssenceKey = "PasKosztEsencjiV1";  // Esencja Magii (MagiaRuniczna_Esencja)
    internal const int LeatherDefault = 10;
    internal const int IronDefault = 2;
    internal const int EssenceDefault = 10;

    /// <summary>
    /// These are the item names for the three recipe rows. RecipeOk checks them by position, so the
    /// order leather, iron, essence must be kept.
    /// </summary>
    internal const string RecipeLeather = "LeatherScraps";
    internal const string RecipeIron = "Iron";
    internal const string RecipeEssence = "MagiaRuniczna_Esencja";

    /// <summary>Klucz migracji fake-EQ → prawdziwy pas.</summary>
    internal const string FakeEqMigrateKey = "MR_PasFakeEq697";

    /// <summary>
    /// Negative input falls back to the default, anything above 999 is capped, and zero passes
    /// through. ClampCost(-1, 10) gives 10, ClampCost(1500, 10) gives 999 and ClampCost(0, 10)
    /// gives 0.
    /// </summary>
    internal static int ClampCost(int v, int def)
    {
        if (v < 0) return def;
        return v > 999 ? 999 : v;
    }

    internal static List<KeyValuePair<string, int>> Recipe(int leather, int iron, int essence) =>
        new List<KeyValuePair<string, int>>(3)
        {
            new KeyValuePair<string, int>(RecipeLeather, ClampCost(leather, LeatherDefault)),
            new KeyValuePair<string, int>(RecipeIron, ClampCost(iron, IronDefault)),
            new KeyValuePair<string, int>(RecipeEssence, ClampCost(essence, EssenceDefault)),
        };

    internal static List<KeyValuePair<string, int>> RecipeDefault() =>
        Recipe(LeatherDefault, IronDefault, EssenceDefault);

    /// <summary>
    /// This accepts only the default recipe. A null list, a list with another count or order, or
    /// one built from non-default costs all return false.
    /// </summary>
    internal static bool RecipeOk(List<KeyValuePair<string, int>> r) =>
        r != null && r.Count == 3
        && r[0].Key == RecipeLeather && r[0].Value == LeatherDefault
        && r[1].Key == RecipeIron && r[1].Value == IronDefault
        && r[2].Key == RecipeEssence && r[2].Value == EssenceDefault
        && r[2].Key != "Eitr";

    /// <summary>Czy prefab to nasz Pas (także prefiksy), a nie baza BeltStrength.</summary>
    internal static bool IsPasPrefab(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName)) return false;
        // The suffix test also accepts any name that merely ends with the prefab name, such as
        // "XMagiaPas". "BeltStrength" fails both tests.
        return prefabName == PrefabName
            || prefabName.EndsWith(PrefabName, StringComparison.Ordinal);
    }

    internal static bool IsEquippedFlag(bool isPas, bool equipped) => isPas && equipped;

    /// <summary>
    /// Pas w slocie pasa: Pas i jedna z dwóch gałęzi za OR — primary
    /// (<c>ItemData.IsPrimaryUtility()</c>) albo <c>Humanoid.IsEquiped()</c>.
    /// </summary>
    internal static bool IsInUtilitySlot(bool isPas, bool isPrimaryUtilityItem,
        bool isEquipedByHumanoid)
        => isPas && (isPrimaryUtilityItem || isEquipedByHumanoid);

    /// <summary>Gdzie pasie jest miejsce: tylko slot pasa — nigdzie indziej.</summary>
    internal static bool WantEquipped(bool isPas, bool inUtilitySlot) => isPas && inUtilitySlot;

    /// <summary>Odfałszowuje wyłącznie falsyfikat, gdy migracja jeszcze czeka.</summary>
    internal static bool ShouldClearFakeEquipped(bool migrationPending, bool currentlyEquipped,
        bool inUtilitySlot)
        => migrationPending && currentlyEquipped && !inUtilitySlot;

    /// <summary>
    /// Czysta procedura niszczenia falsyfikatu i uzgadniania <c>IsEquiped</c> na listach
    /// (parallel): czy przedmiot to Pas, jego flaga oraz czy siedzi w slocie pasa.
    /// Zwraca, ile flag wyzerowano; <paramref name="writeMigrateMarker"/> = migracja wykonana teraz.
    /// </summary>
    internal static int ApplyEquipReconcile(bool[] isPas, bool[] equipped, bool[] inUtilitySlot,
        bool migrationAlreadyDone, out bool writeMigrateMarker)
    {
        writeMigrateMarker = false;
        if (isPas == null || equipped == null || inUtilitySlot == null) return 0;
        int n = isPas.Length;
        // n ends up as the shortest of the three lengths, so mismatched arrays are read only where
        // all three have an entry. Null arrays return 0 without setting the marker.
        if (equipped.Length < n || inUtilitySlot.Length < n)
            n = Math.Min(equipped.Length, inUtilitySlot.Length);
        int cleared = 0;
        bool migrate = !migrationAlreadyDone;
        for (int i = 0; i < n; i++)
        {
            if (!isPas[i]) continue;
            // While migrating, a Pas flagged equipped but not in the belt slot is counted as a
            // cleared fake. Non-Pas entries are skipped and left unchanged.
            if (ShouldClearFakeEquipped(migrate, equipped[i], inUtilitySlot[i]))
            {
                equipped[i] = false;
                cleared++;
            }
            // Whatever the migration did, the final flag follows the slot: it is true exactly when
            // the item sits in the belt slot. Later calls therefore resync flags without counting
            // them.
            equipped[i] = WantEquipped(true, inUtilitySlot[i]);
        }
        // The marker is requested whenever this call ran the migration, even if nothing was
        // cleared. The caller should store it and pass migrationAlreadyDone on later calls.
        if (migrate) writeMigrateMarker = true;
        return cleared;
    }

    /// <summary>Stałe + pomocnicze (BEZ dotykania Valheim).</summary>
    public static bool SelfTest(out string detail)
    {
        // Checks run in a fixed order, and the first failure returns its label in detail. detail
        // is null only on success.
        if (!RecipeOk(RecipeDefault()))
        {
            detail = "przepis";
            return false;
        }

        if (!IsPasPrefab(PrefabName) || IsPasPrefab(BasePrefab))
        {
            detail = "IsPasPrefab";
            return false;
        }

        if (!IsEquippedFlag(true, true) || IsEquippedFlag(true, false) || IsEquippedFlag(false, true))
        {
            detail = "IsEquippedFlag";
            return false;
        }

        var pasN = new[] { true, true };
        var stan = new[] { true, true };
        var gdzie = new[] { true, false }; // pierwszy w slocie pasa, drugi nie

        // Trace: both entries are Pas and flagged equipped, and only the first is in the slot.
        // With migration pending, the second is cleared, giving cleared 1, flags [true, false] and
        // the marker set.
        int cleared = ApplyEquipReconcile(pasN, stan, gdzie, false, out bool zapis);
        if (!zapis || cleared != 1 || !stan[0] || stan[1]) { detail = "697 migrate+reconcile first"; return false; }

        stan[0] = true;
        stan[1] = false;
        cleared = ApplyEquipReconcile(pasN, stan, gdzie, true, out zapis);
        if (zapis || cleared != 0 || !stan[0] || stan[1]) { detail = "697 second load"; return false; }

        stan[0] = false;
        stan[1] = false;
        // Both flags are false but the first item is in the slot. Reconciliation alone sets it
        // back to true, and cleared stays 0.
        cleared = ApplyEquipReconcile(pasN, stan, gdzie, true, out zapis);
        if (!stan[0] || stan[1] || cleared != 0) { detail = "697 reconcile desync"; return false; }

        gdzie[0] = false;
        ApplyEquipReconcile(pasN, stan, gdzie, true, out _);
        if (stan[0]) { detail = "697 unequip"; return false; }

        gdzie[0] = true;
        ApplyEquipReconcile(pasN, stan, gdzie, true, out _);
        if (!stan[0]) { detail = "697 equip"; return false; }

        if (SideHintPl.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) >= 0
            || SideHintEn.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            detail = "SideHint eitr";
            return false;
        }

        if (SideHintPl.IndexOf('→') >= 0 || SideHintEn.IndexOf('→') >= 0)
        {
            detail = "SideHint arrow";
            return false;
        }

        if (!SideHintPl.Contains("Utility") || !SideHintPl.Contains("panel Pasa (U)"))
        {
            detail = "SideHintPl";
            return false;
        }

        if (!SideHintEn.Contains("Utility") || !SideHintEn.Contains("Belt panel (U)"))
        {
            detail = "SideHintEn";
            return false;
        }

        if (DescPl.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            detail = "Desc eitr";
            return false;
        }

        if (!DescPl.Contains("Utility") || !DescEn.Contains("Utility"))
        {
            detail = "Desc utility";
            return false;
        }

        detail = null;
        return true;
    }
}
