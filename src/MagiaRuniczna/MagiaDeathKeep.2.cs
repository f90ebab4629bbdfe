using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Co zostaje przy graczu po śmierci:
    /// - pierwszy rząd ekwipunku (1–8),
    /// - dodatkowe sloty moda Extra Slots (szybkie, amunicja, jedzenie, różne).
    /// Reszta idzie do nagrobka jak zwykle.
    /// Pasek: prefiks Player.CreateTombStone odbiera przedmioty z ekwipunku, postfiks
    /// (a przy wyjątku finalizer) oddaje je po utworzeniu nagrobka.
    /// Extra Slots zatrzymuje przedmioty przez swoją metodę TombStoneInteraction.IsSlotToKeep;
    /// łatamy ją po typie wykrytym refleksją (także po Player.Awake, gdy mod ładuje się później),
    /// co nie rusza obcej konfiguracji.
    /// </summary>
    internal static class MagiaDeathKeep
    {
        internal static ConfigEntry<bool> HotbarCfg, ExtraCfg, ExtraEquipCfg;
        internal static bool EsPatched;

        /// <summary>
        /// A null entry means Bind has not run yet, so every switch then counts as on.
        /// </summary>
        internal static bool HotbarOn { get { return HotbarCfg == null || HotbarCfg.Value; } }
        internal static bool ExtraOn { get { return ExtraCfg == null || ExtraCfg.Value; } }
        internal static bool ExtraEquipOn { get { return ExtraEquipCfg == null || ExtraEquipCfg.Value; } }

        internal static void Bind(ConfigFile cfg)
        {
            HotbarCfg = cfg.Bind(MagiaDeathKeepRules.Section, MagiaDeathKeepRules.HotbarKey, true,
                new ConfigDescription("0.40.528: po śmierci przedmioty z paska 1–8 (pierwszy rząd ekwipunku) zostają przy graczu, na tych samych polach. " +
                    "Reszta idzie do nagrobka jak w grze. Wyłączone = jak w grze.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ExtraCfg = cfg.Bind(MagiaDeathKeepRules.Section, MagiaDeathKeepRules.ExtraKey, true,
                new ConfigDescription("0.40.528: po śmierci zostają wszystkie przedmioty z dodatkowych slotów moda Extra Slots " +
                    "(szybkie, amunicja, jedzenie, różne). Działa przez mechanizm zatrzymywania z Extra Slots (nie zmienia jego pliku konfiguracji). " +
                    "Bez Extra Slots nic nie robi.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ExtraEquipCfg = cfg.Bind(MagiaDeathKeepRules.Section, MagiaDeathKeepRules.ExtraEquipKey, true,
                new ConfigDescription("0.40.528: także sloty wyposażenia w panelu Extra Slots (zbroja, płaszcz, pas, plecak itp.). " +
                    "Wyłączone = zbroja do nagrobka, reszta Extra Slots zostaje.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private static Harmony s_h;

        internal static void Apply(Harmony h)
        {
            // Kept so that PatchExtraSlots can patch later from Player.Awake, when Apply has
            // already returned.
            s_h = h;
            try
            {
                // Both lookups are cached once here. TombPrefix returns early when s_list is null,
                // so the hotbar keep turns off quietly if the field is missing.
                s_list = AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");
                s_changed = AccessTools.Method(typeof(Inventory), "Changed");

                MethodInfo tomb = AccessTools.Method(typeof(Player), "CreateTombStone");
                if (tomb != null)
                {
                    // Prefix runs first so the hotbar items are out of the list before any other
                    // prefix or the original builds the grave. Postfix runs last so they return
                    // after every other postfix.
                    h.Patch(tomb,
                        prefix: new HarmonyMethod(typeof(MagiaDeathKeep), "TombPrefix") { priority = Priority.First },
                        postfix: new HarmonyMethod(typeof(MagiaDeathKeep), "TombPostfix") { priority = Priority.Last },
                        finalizer: new HarmonyMethod(typeof(MagiaDeathKeep), "TombFinalizer"));
                }
                MethodInfo awake = AccessTools.Method(typeof(Player), "Awake");
                if (awake != null)
                {
                    h.Patch(awake, postfix: new HarmonyMethod(typeof(MagiaDeathKeep), "PlayerAwakePostfix"));
                }

                PatchExtraSlots();
                MagiaRunicznaPlugin.Log?.LogInfo("Śmierć: pasek 1–8 " + (HotbarOn ? "zostaje" : "jak w grze")
                    + ", Extra Slots " + (EsPatched ? (ExtraOn ? "zostają" : "jak w Extra Slots") : "jeszcze nie znalezione")
                    + " (łatka nagrobka " + (tomb != null) + ")");
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Śmierć: łatki " + e.Message); }
        }

        // łapiemy moment, gdy Extra Slots już załadowany
        private static void PlayerAwakePostfix()
        {
            // Checked on every Awake until the patch succeeds or fails with an exception. After
            // that, each later Awake does nothing.
            if (!EsPatched) PatchExtraSlots();
        }

        /// <summary>Łata TombStoneInteraction.IsSlotToKeep z Extra Slots, gdy typ jest już dostępny.
        /// Wołane z Apply i po każdym Player.Awake, dopóki łatka się nie uda.</summary>
        private static void PatchExtraSlots()
        {
            // s_h is null until Apply has run, so an Awake before Apply does nothing.
            if (EsPatched || s_h == null) return;
            try
            {
                Type t = AccessTools.TypeByName("ExtraSlots.TombStoneInteraction");
                MethodInfo m = t != null ? AccessTools.Method(t, "IsSlotToKeep") : null;
                // A missing type or method does not set EsPatched, so the next Player.Awake tries
                // again.
                if (m == null) return;   // Extra Slots jeszcze niezaładowany → przy następnym Awake
                s_h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaDeathKeep), "EsKeepPostfix"));
                EsPatched = true;
                MagiaRunicznaPlugin.Log?.LogInfo("Śmierć: Extra Slots znalezione – sloty Extra Slots "
                    + (ExtraOn ? ("zostają po śmierci" + (ExtraEquipOn ? " (z wyposażeniem)" : " (bez wyposażenia)")) : "jak w Extra Slots"));
            }
            catch (Exception e) { EsPatched = true; MagiaRunicznaPlugin.Log?.LogWarning("Śmierć: łatka Extra Slots " + e.Message); }
        }

        // pole Item / IsEquipmentSlot na slocie Extra Slots – refleksją raz na typ
        private static PropertyInfo s_pItem, s_pEquip;

        // TombStoneInteraction.IsSlotToKeep(slot) – slot to obcy typ z Extra Slots.
        // Nie rzutujemy go; właściwości Item i IsEquipmentSlot czytamy refleksją.
        private static void EsKeepPostfix(object slot, ref bool __result)
        {
            try
            {
                // Only widens Extra Slots' own decision. A slot it already keeps stays kept, and
                // turning ExtraOn off leaves its result as is.
                if (__result || slot == null || !ExtraOn) return;
                Type t = slot.GetType();
                // The cache is rebuilt when the slot type changes. If Item is missing, the next
                // call looks the properties up again.
                if (s_pItem == null || s_pItem.DeclaringType != t)
                {
                    s_pItem = AccessTools.Property(t, "Item");
                    s_pEquip = AccessTools.Property(t, "IsEquipmentSlot");
                }
                bool item = s_pItem != null && s_pItem.GetValue(slot, null) != null;
                // A missing IsEquipmentSlot property counts as a non-equipment slot, so the
                // equipment switch does not apply to it.
                bool equip = s_pEquip != null && (bool)s_pEquip.GetValue(slot, null);
                if (MagiaDeathKeepRules.KeepExtraSlot(true, ExtraEquipOn, item, equip)) __result = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaDeathKeep.EsKeepPostfix", e); }
        }

        // ekwipunek gracza (m_inventory – prywatne pole klasy Inventory)
        private static AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> s_list;
        // przedmioty paska odebrane w prefiksie, oddawane po utworzeniu nagrobka
        private static List<Held> s_held;
        // Inventory.Changed(bool fromEquipWindow = false) – lista argumentów oparta na sygnaturze,
        // nie na stałej liczbie parametrów (inaczej na innej wersji wołalibyśmy złą sygnaturę)
        private static MethodInfo s_changed;

        private sealed class Held { internal ItemDrop.ItemData Item; internal int X, Y; }

        private static void TombPrefix(Player __instance)
        {
            try
            {
                // A non-null s_held means a capture is already pending, so a nested or repeated
                // call does not overwrite it. Only the local player's inventory is touched.
                if (s_held != null || __instance == null || __instance != Player.m_localPlayer || !HotbarOn || s_list == null) return;
                Inventory inv = __instance.GetInventory();
                List<ItemDrop.ItemData> list = inv != null ? s_list(inv) : null;
                if (list == null) return;
                var kept = new List<Held>();
                foreach (ItemDrop.ItemData it in list)
                {
                    if (it == null) continue;
                    if (MagiaDeathKeepRules.KeepHotbar(true, it.m_gridPos.x, it.m_gridPos.y, it.m_shared != null && it.m_shared.m_questItem))
                        kept.Add(new Held { Item = it, X = it.m_gridPos.x, Y = it.m_gridPos.y });
                }
                // With nothing kept, s_held stays null, so Restore later does nothing and the
                // inventory is not refreshed.
                if (kept.Count == 0) return;
                // Removal happens after the scan because removing inside the foreach would
                // invalidate the enumerator.
                foreach (Held h in kept) list.Remove(h.Item);
                s_held = kept;
                LastKept = kept.Count;
                Changed(inv);   // ekwipunek odlicza ciężar / odświeża UI
            }
            catch (Exception e) { MagiaLog.Site("MagiaDeathKeep.TombPrefix", e); }
        }

        internal static int LastKept, LastRestored;

        // postfiks z najniższym priorytetem oddaje przedmioty po nagrobku;
        // finalizer robi to samo, gdy oryginał rzuci wyjątek
        private static void TombPostfix(Player __instance) { Restore(__instance); }

        /// <summary>
        /// Runs whether or not the original threw. Restore is a no-op the second time because it
        /// clears s_held first.
        /// </summary>
        private static Exception TombFinalizer(Player __instance, Exception __exception)
        {
            Restore(__instance);
            return __exception;   // nigdy nie połykamy oryginalnego wyjątku
        }

        private static void Restore(Player p)
        {
            List<Held> held = s_held;
            if (held == null) return;
            // Cleared before any work, so the postfix and the finalizer can never both add the
            // same items back.
            s_held = null;
            try
            {
                Inventory inv = p != null ? p.GetInventory() : null;
                List<ItemDrop.ItemData> list = inv != null ? s_list(inv) : null;
                // With no inventory the held items are dropped from s_held and cannot be given
                // back later.
                if (list == null) { MagiaRunicznaPlugin.Log?.LogWarning("Śmierć: brak ekwipunku do oddania paska (" + held.Count + " przedm.)"); return; }
                int res = 0;
                foreach (Held h in held)
                {
                    ItemDrop.ItemData it = h.Item;
                    // ochrona przed podwojeniem: przedmiot już jest w ekwipunku –
                    // nie dodajemy go drugi raz do listy
                    if (!MagiaDeathKeepRules.ShouldRestore(list.Contains(it), false, false)) continue;
                    MagiaDeathKeepRules.Cell want = MagiaDeathKeepRules.RestoreCell(
                        new MagiaDeathKeepRules.Cell(h.X, h.Y), inv.GetWidth(), inv.GetHeight(),
                        (x, y) => inv.GetItemAt(x, y) != null);
                    // The item is put back at its old cell, or at the first free cell in row-major
                    // order. AddItem is used only when the grid has no free cell.
                    if (want.X >= 0)
                    {
                        it.m_gridPos = new Vector2i(want.X, want.Y);
                        list.Add(it);
                        res++;
                    }
                    else if (inv.AddItem(it)) { res++; }
                    else { MagiaRunicznaPlugin.Log?.LogWarning("Śmierć: brak miejsca na " + it.m_shared.m_name); }
                }
                LastRestored = res;
                // odświeżenie ekwipunku (ciężar, UI)
                Changed(inv);
                MagiaRunicznaPlugin.Log?.LogInfo("Śmierć: pasek 1–8 – zostało " + res + "/" + held.Count + " przedmiotów");
            }
            catch (Exception e) { MagiaLog.Site("MagiaDeathKeep.Restore", e); }
        }

        // Inventory.Changed(bool fromEquipWindow = false) – argument z sygnatury, nie z liczby parametrów
        private static void Changed(Inventory inv)
        {
            try
            {
                if (s_changed == null || inv == null) return;
                ParameterInfo[] ps = s_changed.GetParameters();
                object[] args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                    args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : (ps[i].ParameterType == typeof(bool) ? (object)false : null);
                s_changed.Invoke(inv, args);
            }
            catch (Exception e) { MagiaLog.Site("MagiaDeathKeep.Changed", e); }
        }
    }

    /// <summary>Reguły śmierci (pasek 1–8 + sloty Extra Slots) – bez gry, testowalne off-Unity.</summary>
    public static class MagiaDeathKeepRules
    {
        public const string Section = "Smierc - zachowanie przedmiotow (synchronizowane z serwera)";
        public const string HotbarKey = "SmiercZachowajPasek18V1";
        public const string ExtraKey = "SmiercZachowajExtraSlotsV1";
        public const string ExtraEquipKey = "SmiercZachowajExtraSlotsEkwipunekV1";
        public const int HotbarRow = 0;
        public const int HotbarSlots = 8;

        /// <summary>Pierwszy rząd (y=0), pola 0–7 = pasek 1–8 w grze. Przedmioty zadań nie są zatrzymywane.</summary>
        public static bool KeepHotbar(bool on, int x, int y, bool questItem)
        { return on && !questItem && y == HotbarRow && x >= 0 && x < HotbarSlots; }

        /// <summary>Slot Extra Slots: tylko z przedmiotem, nigdy pusty;
        /// slot wyposażenia wymaga osobnego przełącznika.</summary>
        public static bool KeepExtraSlot(bool on, bool equipOn, bool hasItem, bool isEquipmentSlot)
        { return on && hasItem && (!isEquipmentSlot || equipOn); }

        /// <summary>Gdzie przedmiot wraca: ten sam x,y, gdy wolne; w przeciwnym razie pierwsze wolne w granicach.</summary>
        public struct Cell { public int X, Y; public Cell(int x, int y) { X = x; Y = y; } public override string ToString() { return X + "," + Y; } }
        public static Cell RestoreCell(Cell want, int width, int height, System.Func<int, int, bool> occupied)
        {
            // Out-of-range coordinates skip the first check and fall straight to the scan. For
            // example, (9,0) on an 8-wide grid goes to the first free cell.
            if (want.X >= 0 && want.Y >= 0 && want.X < width && want.Y < height && !occupied(want.X, want.Y)) return want;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    if (!occupied(x, y)) return new Cell(x, y);
            // -1,-1 means the grid is full. Callers test X >= 0.
            return new Cell(-1, -1);
        }

        /// <summary>Ochrona przed podwojeniem: przedmiot oddajemy tylko raz – nie, gdy już jest
        /// w ekwipunku gracza, gdy trafił do nagrobka albo gdy był już odzyskany.</summary>
        public static bool ShouldRestore(bool alreadyInPlayer, bool inGrave, bool restoredBefore)
        { return !alreadyInPlayer && !inGrave && !restoredBefore; }

        public sealed class It
        {
            public int Id; public int X, Y; public bool Quest;
            public It(int id, int x, int y, bool quest = false) { Id = id; X = x; Y = y; Quest = quest; }
        }
        /// <summary>Symulacja śmierci: pasek wraca na te same współrzędne (albo pierwsze wolne pole),
        /// przedmioty zadań zostają, reszta trafia do nagrobka.
        /// <paramref name="kept"/> = ekwipunek gracza po śmierci, <paramref name="grave"/> = id w nagrobku.</summary>
        public static void Simulate(List<It> inv, bool on, int width, int height, out List<It> kept, out List<int> grave)
        {
            var held = new List<It>();
            var graveIds = new List<int>();
            var left = new List<It>();
            foreach (It it in inv)
            {
                // Quest items on the hotbar fail KeepHotbar and stay in the inventory at their own
                // cell. Every other non-kept item goes to the grave.
                if (KeepHotbar(on, it.X, it.Y, it.Quest)) held.Add(it);
                else if (it.Quest) left.Add(it);
                else graveIds.Add(it.Id);
            }
            var restoredIds = new HashSet<int>();
            foreach (It h in held)
            {
                if (!ShouldRestore(left.Exists(l => l.Id == h.Id), graveIds.Contains(h.Id), restoredIds.Contains(h.Id)))
                    continue;
                Cell c = RestoreCell(new Cell(h.X, h.Y), width, height,
                    (x, y) => left.Exists(l => l.X == x && l.Y == y));
                // The restored copy is built without the Quest flag, because KeepHotbar never
                // keeps quest items anyway.
                left.Add(new It(h.Id, c.X, c.Y));
                restoredIds.Add(h.Id);
            }
            kept = left;
            grave = graveIds;
        }

        /// <summary>Twarde kontrakty; false + powody przy złamaniu.</summary>
        public static bool SelfTest(out string detail)
        {
            bool ok = true;
            var why = new List<string>();
            System.Action<bool, string> C = (i, s) => { if (!i) { ok = false; why.Add(s); } };

            // co zostaje: pasek 1–8
            C(KeepHotbar(true, 0, 0, false) && KeepHotbar(true, 7, 0, false), "1 i 8 zostają");
            C(!KeepHotbar(true, 0, 1, false) && !KeepHotbar(true, 8, 0, false), "rząd 2 i pole 9 nie");
            C(!KeepHotbar(false, 3, 0, false), "klucz wyłączony = jak w grze");
            // sloty Extra Slots: tylko z przedmiotem, wyposażenie tylko gdy jego przełącznik włączony
            C(KeepExtraSlot(true, true, true, true) && KeepExtraSlot(true, false, true, false)
                && !KeepExtraSlot(true, false, true, true) && !KeepExtraSlot(false, true, true, false)
                && !KeepExtraSlot(true, true, false, false), "Extra Slots");

            // symulacja śmierci: pasek (x=0 y=0 i x=7 y=0) zostaje, y=1 x=0 i x=5 y=3
            // idą do nagrobka, przedmiot zadania zostaje w ekwipunku
            List<It> kept; List<int> graveIds;
            // Expected result: ids 1 and 2 kept at (0,0) and (7,0), quest id 5 stays at (1,0), and
            // ids 3 and 4 go to the grave. That gives 3 kept and 2 in the grave.
            Simulate(new List<It>
            {
                new It(1, 0, 0), new It(2, 7, 0), new It(3, 0, 1), new It(4, 5, 3), new It(5, 1, 0, quest: true)
            }, true, 8, 4, out kept, out graveIds);
            C(kept.Count == 3 && graveIds.Count == 2 && graveIds.Contains(3) && graveIds.Contains(4), "podział pasek / nagrobek");
            C(kept.Exists(k => k.Id == 1 && k.X == 0 && k.Y == 0) && kept.Exists(k => k.Id == 2 && k.X == 7 && k.Y == 0), "te same pola");
            // żaden przedmiot nie występuje dwa razy ani jednocześnie w ekwipunku i w nagrobku
            var held = new HashSet<int>();
            bool fresh = false;
            // "fresh" is set when an id repeats in the inventory or also shows up in the grave.
            foreach (It h in kept) { if (held.Contains(h.Id) || graveIds.Contains(h.Id)) fresh = true; held.Add(h.Id); }
            C(!fresh, "bez podwojenia");
            // zajęte pole → pierwsze wolne w granicach; brak miejsca → -1
            Cell c = RestoreCell(new Cell(0, 0), 8, 4, (x, y) => y == 0 && x < 2);
            C(c.X == 2 && c.Y == 0, "zajęte pole → pierwsze wolne");
            C(RestoreCell(new Cell(0, 0), 1, 1, (x, y) => true).X == -1, "brak miejsca");
            // ochrona podwojenia: nie oddajemy, gdy już w ekwipunku, w nagrobku albo odzyskany
            C(!ShouldRestore(true, false, false) && !ShouldRestore(false, true, false) && !ShouldRestore(false, false, true)
                && ShouldRestore(false, false, false), "ochrona przed podwojeniem");

            detail = ok ? "ok" : string.Join("; ", why.ToArray());
            return ok;
        }
    }
}
