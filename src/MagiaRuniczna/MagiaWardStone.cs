/*
 * Adds a one-per-slot ward stone item, copied from the Crystal prefab, and tracks which instances
 * carry a rune in per-instance custom data. Register adds Polish and English strings and
 * subscribes OnVanilla. OnVanilla unsubscribes itself and runs Build, which sets up the shared
 * item data, borrows the guard_stone icon and sets Registered. The other helpers all rely on
 * IsOurs and RuneOf. SetRune writes the rune key. Give and GivePlain clone the prefab data and
 * hand it over through GiveOrDrop. The Find and Count methods scan an inventory for plain,
 * engraved or unequipped stones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    // Przedmiot: Runiczny kamień strażniczy. Wytwarzany, z wyrytą runą
    // Mocy Strażnika, stawiany młotkiem.
    internal static class MagiaWardStone
    {
        /// <summary>
        /// True only once Build has added the item; it stays false if registration fails or the
        /// Crystal base is missing.
        /// </summary>
        internal static bool Registered;
        /// <summary>
        /// The drop component of the custom item, whose shared data Build edits.
        /// </summary>
        private static ItemDrop s_drop;

        public static void Register()
        {
            try
            {
                var loc = LocalizationManager.Instance.GetLocalization();
                var pl = new Dictionary<string, string>
                {
                    { "item_magiaruniczna_wardstone", "Runiczny kamień strażniczy" },
                    { "item_magiaruniczna_wardstone_desc",
                        "Kamień strażniczy do Mocy Strażnika. Wytwórz w Kręgu (Tworzenie), wyryj runę w Zaklinaniu, postaw młotkiem – rozbiórka oddaje ten przedmiot." },
                    { "piece_magiaruniczna_wardgun", "Runiczny kamień strażniczy" },
                    { "piece_magiaruniczna_wardgun_desc",
                        "Kamień strażniczy z Mocą Strażnika. [E] bańka, przytrzymaj E – ładuj Zapas." }
                };
                // AddTranslation takes the language name by ref, so it is held in a local that is
                // reassigned for English below. The keys are the ones Build and the piece use with
                // a leading $.
                string cp1250 = "Polish";
                loc.AddTranslation(ref cp1250, pl);
                var en = new Dictionary<string, string>
                {
                    { "item_magiaruniczna_wardstone", "Runic ward stone" },
                    { "item_magiaruniczna_wardstone_desc",
                        "Ward stone for Guardian's Power. Craft in the Circle (Create), engrave a rune in Enchant, place with the hammer – deconstructing returns this item." },
                    { "piece_magiaruniczna_wardgun", "Enchanted ward stone" },
                    { "piece_magiaruniczna_wardgun_desc",
                        "Ward with Guardian's Power. [E] toggle, hold E to charge Stock." }
                };
                cp1250 = "English";
                loc.AddTranslation(ref cp1250, en);
                // Build waits for this event because the Crystal and guard_stone prefabs are only
                // available after it fires.
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("WardStone: rejestracja " + e.Message); }
        }

        private static void OnVanilla()
        {
            // Unsubscribing first means Build runs once, even if the event is raised again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try { Build(); }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("WardStone: " + e); }
        }

        // Przedmiot na bazie Crystal; ikonka z wanilijnego guard_stone.
        private static void Build()
        {
            var cfg = new ItemConfig
            {
                Name = "$item_magiaruniczna_wardstone",
                Description = "$item_magiaruniczna_wardstone_desc",
                Weight = 2f,
                StackSize = 1
            };
            // CustomItem clones the Crystal prefab under the new name. A null prefab or drop means
            // the base was not found, and nothing is added.
            var ci = new CustomItem("MagiaRuniczna_WardStone", "Crystal", cfg);
            if (ci.ItemPrefab == null || ci.ItemDrop == null)
            {
                MagiaRunicznaPlugin.Log?.LogError("WardStone: brak bazy Crystal");
                return;
            }
            s_drop = ci.ItemDrop;
            // m_shared is shared by every instance of this item, so these values apply to all
            // stones, plain or engraved. Stack size and quality are forced to 1.
            var sh = s_drop.m_itemData.m_shared;
            sh.m_name = "$item_magiaruniczna_wardstone";
            sh.m_description = "$item_magiaruniczna_wardstone_desc";
            sh.m_maxStackSize = 1;
            sh.m_maxQuality = 1;
            sh.m_useDurability = false;
            sh.m_teleportable = true;
            sh.m_itemType = ItemDrop.ItemData.ItemType.Material;
            // The icon copy is optional. Any failure is only logged, and the item keeps the icon
            // it was cloned with.
            try
            {
                var pm = PrefabManager.Instance;
                if (pm != null)
                {
                    GameObject gsp = pm.GetPrefab("guard_stone");
                    Piece gs = gsp != null ? gsp.GetComponent<Piece>() : null;
                    if (gs != null && gs.m_icon != null)
                        sh.m_icons = new[] { gs.m_icon };
                }
            }
            catch (Exception ie) { MagiaLog.Site("MagiaWardStone.Icon", ie); }
            ItemManager.Instance.AddItem(ci);
            Registered = true;
            MagiaRunicznaPlugin.Log?.LogInfo("WardStone: przedmiot MagiaRuniczna_WardStone dodany.");
        }

        // Czy to nasz przedmiot (po nazwie lub prefabie).
        internal static bool IsOurs(ItemDrop.ItemData it)
        {
            // Matches on the name token or on the drop prefab name, so data with no drop prefab
            // set is still recognized by its name.
            return it != null && it.m_shared != null &&
                (it.m_shared.m_name == "$item_magiaruniczna_wardstone" ||
                 (it.m_dropPrefab != null && it.m_dropPrefab.name == "MagiaRuniczna_WardStone"));
        }

        // Runa podłączona do tego kamienia (indeks 0..23 lub -1).
        internal static int RuneOf(ItemDrop.ItemData it)
        {
            // Returns -1 for a foreign item, missing custom data, a missing key, unparsable text,
            // or an index that MagiaWardGunRules.Valid rejects. For example, a stored "7" gives 7
            // if it is valid, and "x" gives -1.
            if (!IsOurs(it) || it.m_customData == null) return -1;
            string s;
            if (!it.m_customData.TryGetValue(MagiaWardStoneRules.KeyRune, out s)) return -1;
            int rune;
            if (!int.TryParse(s, out rune) || !MagiaWardGunRules.Valid(rune)) return -1;
            return rune;
        }

        // Zapisuje runę na instancji przedmiotu; dla stosu (stack>1) najpierw
        // wykrawa resztę do nowego przedmiotu przez Clone — runa trafia na
        // tę jedną instancję, nie na cały stos naraz.
        internal static bool SetRune(ItemDrop.ItemData it, int rune, Inventory inv = null)
        {
            if (it == null || !MagiaWardGunRules.Valid(rune) || !IsOurs(it)) return false;
            try
            {
                // Without an inventory there is no split, and the whole stack gets the rune.
                if (it.m_stack > 1 && inv != null)
                {
                    // Example: a stack of 3 keeps 1, and the clone takes the other 2 with its rune
                    // key removed, so only one stone is engraved.
                    int rest = it.m_stack - 1;
                    it.m_stack = 1;
                    var split = it.Clone();
                    split.m_stack = rest;
                    if (split.m_customData != null) split.m_customData.Remove(MagiaWardStoneRules.KeyRune);
                    else split.m_customData = new Dictionary<string, string>();
                    // If the inventory cannot take the rest, the stack goes back to its full count
                    // and nothing is engraved.
                    if (!inv.AddItem(split))
                    {
                        it.m_stack = rest + 1; // brak miejsca na resztę → nie rób bałaganu
                        MagiaLog.Once("ward.setrune.split", "WardStone: brak miejsca na resztę stosu – wyrycie anulowane", LogLevel.Warning);
                        return false;
                    }
                }
                if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
                // Written with the invariant culture so that RuneOf's int.TryParse reads it back
                // in any locale.
                it.m_customData[MagiaWardStoneRules.KeyRune] = rune.ToString(CultureInfo.InvariantCulture);
                // Reads the value back through RuneOf to confirm the write.
                return RuneOf(it) == rune;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardStone.SetRune", e); return false; }
        }

        // Czysty kamień (bez runy) bezpośrednio do ekwipunku gracza.
        internal static bool GivePlain(Player p)
        {
            if (p == null || ObjectDB.instance == null) return false;
            GameObject prefab = ObjectDB.instance.GetItemPrefab("MagiaRuniczna_WardStone");
            if (prefab == null) return false;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) return false;
            // The prefab's item data is cloned so the prefab itself stays unchanged. The rune key
            // is removed in case the prefab data carries one.
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = 1;
            if (data.m_customData != null) data.m_customData.Remove(MagiaWardStoneRules.KeyRune);
            return GiveOrDrop(p, prefab, data);
        }

        internal static bool Give(Player p, int rune)
        {
            if (p == null || !MagiaWardGunRules.Valid(rune) || ObjectDB.instance == null) return false;
            GameObject prefab = ObjectDB.instance.GetItemPrefab("MagiaRuniczna_WardStone");
            if (prefab == null) return false;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) return false;
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = 1;
            // Stack is 1 and no inventory is passed, so SetRune never splits here. Its return
            // value is not checked.
            SetRune(data, rune);
            // kamień ma jedną nazwę, z runą i bez
            if (MagiaWardGunRules.Find(rune) != null && data.m_shared != null)
                data.m_shared.m_name = "$item_magiaruniczna_wardstone";
            return GiveOrDrop(p, prefab, data);
        }

        // Dodaje do ekwipunku gracza; gdy nie ma miejsca (lub ekwipunek
        // niedostępny), upuszcza przedmiot na ziemię obok gracza z pełnymi
        // danymi (runa nie ginie — to nowa instancja, nie klon slota).
        internal static bool GiveOrDrop(Player p, GameObject prefab, ItemDrop.ItemData data)
        {
            if (p == null || data == null) return false;
            var inv = p.GetInventory();
            if (inv != null && inv.AddItem(data)) return true;
            try
            {
                // The stone is dropped half a unit up and 0.4 units in front of the player.
                Vector3 pos = p.transform.position + Vector3.up * 0.5f + p.transform.forward * 0.4f;
                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                var drop = go.GetComponent<ItemDrop>();
                // An instance without an ItemDrop is destroyed, so no empty object is left behind.
                if (drop == null) { UnityEngine.Object.Destroy(go); return false; }
                // Assigning the data object itself keeps its custom data, including the rune, on
                // the dropped stone.
                drop.m_itemData = data;
                drop.m_itemData.m_dropPrefab = prefab;
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardStone.GiveOrDrop", e); return false; }
        }

        // Czysty kamień (bez runy) z ekwipunku. Null gdy gracz nie ma
        // czystego kamienia.
        internal static ItemDrop.ItemData FindPlainIn(Inventory inv)
        {
            if (inv == null) return null;
            // Returns the first match in GetAllItems order.
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (IsOurs(it) && RuneOf(it) < 0) return it;
            return null;
        }

        // Pierwszy kamień z runą z ekwipunku (bez sprawdzania czy jest
        // założony).
        internal static ItemDrop.ItemData FindIn(Inventory inv)
        {
            if (inv == null) return null;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (IsOurs(it) && RuneOf(it) >= 0) return it;
            return null;
        }

        // Fragment tooltipa dla naszego przedmiotu: nazwa runy i krótki
        // opis jej mocy.
        internal static string TooltipExtra(ItemDrop.ItemData it)
        {
            int r = RuneOf(it);
            // A stone without a rune gets a fixed prompt line. TooltipOnceSelfTest counts this
            // same fragment.
            if (r < 0) return "\n<color=#ffe08a>Moc:</color> brak – wyryj runę w Kręgu (Zaklinanie)";
            var gun = MagiaWardGunRules.Find(r);
            string gunDesc = gun != null ? MagiaWardGunRules.DescOf(r) : "";
            if (!string.IsNullOrEmpty(gunDesc))
            {
                // If the first period falls at index 9 to 99, the text is cut just after it.
                // Otherwise, text longer than 100 characters is cut to 97 characters plus an
                // ellipsis. Example: a period at 40 gives 41 characters; a period at 5 in a
                // 150-character text gives 97 characters plus "…".
                int dot = gunDesc.IndexOf('.');
                if (dot > 8 && dot < 100) gunDesc = gunDesc.Substring(0, dot + 1);
                else if (gunDesc.Length > 100) gunDesc = gunDesc.Substring(0, 97) + "…";
            }
            // Joins the rune name and the gun name with a dot. If no gun is found, the rune name
            // appears twice.
            return "\n<color=#ffe08a>Moc:</color> " + MagiaAmulet.RuneName(r) + " · " + (gun != null ? gun.Name : MagiaAmulet.RuneName(r))
                + (string.IsNullOrEmpty(gunDesc) ? "" : "\n" + gunDesc);
        }

        // Sprawdza, że fragment tooltipa liczy się raz po jednym dopisaniu
        // i dwa razy po podwójnym.
        internal static bool TooltipOnceSelfTest(out string detail)
        {
            detail = "";
            string frag = "<color=#ffe08a>Moc:</color> brak – wyryj runę w Kręgu (Zaklinanie)";
            string once = "BASE\n" + frag;
            string twice = once + "\n" + frag;
            int ca = 0, cb = 0, i = 0;
            // Counts non-overlapping ordinal matches by skipping past each one. The expected
            // results are 1 for once and 2 for twice.
            while ((i = once.IndexOf(frag, i, StringComparison.Ordinal)) >= 0) { ca++; i += frag.Length; }
            i = 0;
            while ((i = twice.IndexOf(frag, i, StringComparison.Ordinal)) >= 0) { cb++; i += frag.Length; }
            if (ca != 1) { detail = "once count"; return false; }
            if (cb != 2) { detail = "twice count"; return false; }
            return true;
        }

        // Całkowita liczba kamieni (czystych i z runą) w ekwipunku;
        // pomija założone instancje.
        internal static int CountIn(Inventory inv)
        {
            if (inv == null) return 0;
            int n = 0;
            try
            {
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                    if (IsOurs(it) && !it.m_equipped) n += Math.Max(1, it.m_stack);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardStone.CountIn", e); }
            return n;
        }

        // Pierwszy niezałożony kamień z ekwipunku (z runą preferowany).
        internal static ItemDrop.ItemData FindAnyIn(Inventory inv)
        {
            if (inv == null) return null;
            ItemDrop.ItemData firstPlain = null;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (!IsOurs(it) || it.m_equipped) continue;
                // An engraved stone is returned at once. A plain stone is kept as the fallback
                // only if it is the first one seen.
                if (RuneOf(it) >= 0) return it;
                if (firstPlain == null) firstPlain = it;
            }
            return firstPlain;
        }
    }
}
