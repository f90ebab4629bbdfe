using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // =========================================================================
    // Lista 20 slotów Magii na 3 dodatkowych, ukrytych rzędach. Trzymana tu,
    // w statycznej, żeby dało się bez uruchamiania gry sprawdzić jej spójność
    // i zasady (SelfTest).
    //
    // Zasada „dozwolone” zostaje wg kategorii (pas, płaszcz, strzała…).
    // =========================================================================
    internal static class MagiaSlotyRules
    {
        internal enum Slot
        {
            Glowa, Klatka, Nogi, Peleryna, Pas, Blyskotka,
            Dodatek, Dodatek2, Dodatek3,
            Szybki1, Szybki2, Szybki3,
            Jedzenie1, Jedzenie2, Jedzenie3,
            Rozne1, Amunicja1, Amunicja2, Amunicja3, Rozne2
        }

        // Szerokość rzędu, liczba widocznych rzędów gracza i dodatkowych rzędów.
        // Trzeci dodatkowy rząd ma tylko cztery sloty.
        internal const int Width = 8;
        internal const int PlayerRows = 4;                        // widoczny ekwipunek gracza
        internal const int ExtraRows = 3;

        // Klucze zapisanego stanu.
        internal const string KeyMigrated = "MR_SlotyMigracjaV1";
        internal const string KeyUsed = "MR_SlotyUzywaneV1";
        internal const string ExtraSlotsBackupKey = "ExtraSlotsInventoryBackup";
        internal const string ExtraSlotsGuid = "shudnal.ExtraSlots";
        /// <summary>
        /// Must equal the number of Slot members and the length of Names; Pos and FromPos both use
        /// the enum value as the flat index, so the three must change together.
        /// </summary>
        internal const int Count = 20;

        internal static readonly string[] Names = new string[Count]
        {
            "Głowa", "Klatka", "Nogi", "Peleryna", "Pas", "Błyskotka", "Dodatek",
            "Dodatek", "Dodatek", "Szybki", "Szybki", "Szybki", "Jedzenie", "Jedzenie", "Jedzenie",
            "Różne", "Amunicja", "Amunicja", "Amunicja", "Różne"
        };

        // Wiersz/kolumna slotu i odwrotnie.
        internal static void Pos(Slot s, out int x, out int y)
        {
            int i = (int)s;
            x = i % Width;
            // Row-major index into the extra rows: Rozne2 is index 19, so x = 19 % 8 = 3 and y = 4
            // + 19 / 8 = 6, the fourth cell of the third extra row.
            y = PlayerRows + i / Width;
        }

        internal static bool FromPos(int x, int y, out Slot s)
        {
            // Callers get a defined value on failure, but it is only meaningful when the method
            // returns true.
            s = Slot.Glowa;
            if (x < 0 || x >= Width || y < PlayerRows) return false;
            int i = (y - PlayerRows) * Width + x;
            // The third extra row holds only indexes 16 to 19, so columns 4 to 7 there, and every
            // row below it, map to no slot.
            if (i >= Count) return false;
            s = (Slot)i;
            return true;
        }

        // Zasada dla jednego slotu. `itemType` to nazwa typu przedmiotu.
        internal static bool Allowed(Slot s, string itemType, bool isFood, bool isKey, bool isPas, bool isTrinket)
        {
            switch (s)
            {
                case Slot.Glowa:    return itemType == "Helmet";
                case Slot.Klatka:   return itemType == "Chest";
                case Slot.Nogi:     return itemType == "Legs";
                case Slot.Peleryna: return itemType == "Shoulder";
                case Slot.Pas:      return isPas;
                case Slot.Blyskotka:
                    // Accepts either the caller's trinket flag or the Trinket type name, so a
                    // trinket passes even when only one of them is set.
                    return isTrinket || itemType == "Trinket";
                case Slot.Dodatek:
                case Slot.Dodatek2:
                case Slot.Dodatek3:
                    // Belt items count as Utility too; excluding isPas keeps them in the Pas slot
                    // and out of the three Dodatek slots.
                    return !isPas && (itemType == "Utility" || itemType == "Trinket");
                case Slot.Szybki1:
                case Slot.Szybki2:
                // Quick slots take any item, ammo included, which SelfTest checks.
                case Slot.Szybki3:  return true;
                case Slot.Rozne1:
                case Slot.Rozne2:
                    return isKey || itemType == "Misc" || itemType == "Material" || itemType == "Trophy";
                case Slot.Jedzenie1:
                case Slot.Jedzenie2:
                case Slot.Jedzenie3: return isFood;
                case Slot.Amunicja1:
                case Slot.Amunicja2:
                case Slot.Amunicja3: return itemType == "Ammo" || itemType == "AmmoNonEquipable";
                default:            return false;
            }
        }

        /// <summary>
        /// Relies on declaration order: only the first four members, Glowa to Peleryna, are armor,
        /// so reordering the enum changes this result.
        /// </summary>
        internal static bool IsArmor(Slot s) { return (int)s <= (int)Slot.Peleryna; }

        // Co zrobić z zapasem pozostawionym przez ExtraSlots: nic, gdy ten mod jest
        // załadowany albo migracja już była; inaczej przenieść przedmioty z rzędów.
        internal enum Migrate { Nic, ZRzedow, ZKopii }
        internal static Migrate Decide(bool extraSlotsLoaded, bool alreadyMigrated, int itemsInExtraRows, bool hasBackup)
        {
            // Returns Nic when ExtraSlots is loaded or migration already ran, before the item
            // count is read.
            if (extraSlotsLoaded || alreadyMigrated) return Migrate.Nic;
            // Puste rzędy nie wymagają przenoszenia.
            return itemsInExtraRows > 0 ? Migrate.ZRzedow : Migrate.Nic;
        }

        // Samosprawdzenie przy starcie, bez uruchamiania gry.
        internal static bool SelfTest(out string why)
        {
            // why names the group of checks that failed; it is reassigned before each group and
            // holds a description only on success.
            why = "układ";
            // Ten sam slot wraca z pozycji, a pozycja leży w dodatkowych rzędach.
            for (int i = 0; i < Count; i++)
            {
                Slot s = (Slot)i;
                int x, y;
                Pos(s, out x, out y);
                Slot back;
                if (!FromPos(x, y, out back) || back != s) return false;
                if (y < PlayerRows || y >= PlayerRows + ExtraRows || x < 0 || x >= Width) return false;
            }
            // Column 4 of the third extra row lies past the twentieth slot and must not map to
            // one.
            Slot poza; if (FromPos(4, PlayerRows + 2, out poza)) return false;
            // Rzędy gracza nie są slotami Magii, a ostatni slot to Rozne2.
            if (FromPos(0, PlayerRows - 1, out poza)) return false;
            Slot ostatni;
            // Column 3 of the third extra row must be the last slot, Rozne2, pinning Count and the
            // enum order together.
            if (!FromPos(3, PlayerRows + 2, out ostatni) || ostatni != Slot.Rozne2) return false;

            why = "dozwolone";
            // Kategorie slotów.
            if (!Allowed(Slot.Glowa, "Helmet", false, false, false, false) || Allowed(Slot.Glowa, "Chest", false, false, false, false)) return false;
            if (!Allowed(Slot.Pas, "Utility", false, false, true, false) || Allowed(Slot.Dodatek, "Utility", false, false, true, false)) return false;
            if (!Allowed(Slot.Jedzenie2, "Consumable", true, false, false, false) || Allowed(Slot.Jedzenie1, "Consumable", false, false, false, false)) return false;
            if (!Allowed(Slot.Amunicja2, "Ammo", false, false, false, false) || Allowed(Slot.Rozne1, "Ammo", false, false, false, false) || !Allowed(Slot.Szybki1, "Ammo", false, false, false, false)) return false;
            // Pancerz to pierwsze cztery sloty.
            if (!IsArmor(Slot.Peleryna) || IsArmor(Slot.Pas)) return false;

            why = "migracja";
            // Załadowany ExtraSlots albo zakończona migracja: nic do przenoszenia.
            if (Decide(true, false, 5, true) != Migrate.Nic || Decide(false, true, 5, true) != Migrate.Nic) return false;
            // The backup flag does not affect the result; with no items the answer is Nic whether
            // or not a backup exists.
            if (Decide(false, false, 3, true) != Migrate.ZRzedow || Decide(false, false, 0, true) != Migrate.Nic || Decide(false, false, 0, false) != Migrate.Nic) return false;

            why = "20 slotów w 3 ukrytych rzędach, zasady i migracja z ExtraSlots";
            return true;
        }
    }
}
