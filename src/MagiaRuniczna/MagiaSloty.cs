/*
 * Adds hidden slot rows to the local player's inventory and switches them on or off. Apply binds
 * two config entries, patches Player's Awake, SetInventorySize and OnSpawned, installs the
 * inventory hooks in MagiaSlotyInv and sets up the panel. Active needs the Enabled entry to be on
 * and the shudnal.ExtraSlots plugin to be absent, and every hook checks it when it runs. Awake
 * raises the inventory height to 7, and SetInventorySize keeps it at 7 while showing at most 4
 * rows. OnSpawned marks the character with MR_SlotyUzywaneV1, runs the optional one-time
 * ExtraSlots migration and moves stray items out of the hidden rows; if slots are turned off
 * later, that mark makes the hidden rows empty back into the backpack.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

// Własne sloty Rune World: plecak gracza dostaje ukryte rzędy 4–6 na zbroję i dodatki.
// Domyślnie wyłączone; przy załadowanym shudnal.ExtraSlots sloty są zawsze nieaktywne.
namespace MagiaRuniczna
{
    internal static class MagiaSloty
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> MigrateCfg;

        /// <summary>
        /// Cache of the plugin lookup: -1 means not checked yet, 1 means ExtraSlots is loaded, 0
        /// means it is not.
        /// </summary>
        private static int s_es = -1;

        internal static bool ExtraSlotsPresent()
        {
            if (s_es >= 0) return s_es == 1;
            // An exception counts as ExtraSlots absent and is not cached, so the next call checks
            // again.
            try
            {
                bool r = BepInEx.Bootstrap.Chainloader.PluginInfos != null
                      && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("shudnal.ExtraSlots");
                // cache dopiero, gdy lista wtyczek jest już wypełniona
                if (BepInEx.Bootstrap.Chainloader.PluginInfos != null
                    && BepInEx.Bootstrap.Chainloader.PluginInfos.Count > 0)
                    s_es = r ? 1 : 0;
                return r;
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSloty.ES", ex); return false; }
        }

        /// <summary>
        /// Evaluated on every read, so a config change applies at the next check, and a loaded
        /// ExtraSlots turns the feature off whatever the config says.
        /// </summary>
        internal static bool Active => Enabled != null && Enabled.Value && !ExtraSlotsPresent();

        internal static void Apply(Harmony h, ConfigFile cfg)
        {
            try
            {
                Enabled = cfg.Bind("Sloty", "SlotyRuneWorldV1", false,
                    "0.42.84: własne sloty Rune World (zbroja, Pas, Błyskotka, jedzenie, amunicja, klucze) zamiast "
                    + "ExtraSlots. Etap 3: panel pod plecakiem z podglądem postaci. Testować na osobnej postaci w "
                    + "świecie lokalnym z wyłączonym ExtraSlots. Przy załadowanym ExtraSlots zawsze wyłączone.");
                MigrateCfg = cfg.Bind("Sloty", "SlotyMigracjaZExtraSlotsV1", false,
                    "0.42.89: przy pierwszym wejściu bez ExtraSlots przedmioty z dawnych slotów ExtraSlots wypadają "
                    + "przed postać (raz). Domyślnie wyłączone – włączyć dopiero przy przejściu na sloty Rune World (test: nowa postać).");
                // The patches are installed even when the feature is off, because each hook checks
                // Active itself.
                h.Patch(AccessTools.Method(typeof(Player), "Awake"), postfix: new HarmonyMethod(typeof(MagiaSloty), nameof(AwakePost)));
                // gra nie może powiększyć widocznego plecaka ponad 4 rzędy, gdy sloty są aktywne
                h.Patch(AccessTools.Method(typeof(Player), "SetInventorySize"),
                    prefix: new HarmonyMethod(typeof(MagiaSloty), nameof(SizePre)));
                h.Patch(AccessTools.Method(typeof(Player), "OnSpawned"),
                    postfix: new HarmonyMethod(typeof(MagiaSloty), nameof(SpawnedPost)));
                MagiaSlotyInv.Apply(h);
                MagiaSlotyPanel.Ensure();
                MagiaRunicznaPlugin.Log?.LogInfo("[sloty] " + (ExtraSlotsPresent()
                    ? "ExtraSlots obecny – sloty Rune World nieaktywne"
                    : (Active ? "sloty Rune World WŁĄCZONE" : "sloty Rune World wyłączone (config)")));
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSloty.Apply", ex); }
        }

        // Rzędy slotów muszą istnieć w plecaku już od Awake.
        private static void AwakePost(Player __instance)
        {
            try
            {
                if (!Active || __instance == null) return;
                Inventory inv = __instance.GetInventory(); if (inv == null) return;
                // Height 7 gives rows 0–6: rows 0–3 are the visible backpack and rows 4–6 hold the
                // slots. A larger existing height is left as it is.
                const int H = 7;
                var fH = Traverse.Create(inv).Field<int>("m_height");
                if (fH.Value < H) fH.Value = H;
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSloty.Awake", ex); }
        }

        // Widoczny plecak ma najwyżej 4 rzędy; pozostałe zajmują sloty Rune World.
        private static bool SizePre(Player __instance, int rows)
        {
            try
            {
                // Other players, and any call while slots are inactive, fall through to the game's
                // method (return true).
                if (!Active || __instance == null || __instance != Player.m_localPlayer)
                    return true;
                // Example: rows 6 stays 6 after the clamp, is above 4, and becomes 4. Rows -1
                // becomes 0.
                int vis = Mathf.Clamp(rows, 0, 9);
                if (vis > 4)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("[sloty] gra chce " + vis
                        + " rzędów plecaka – sloty Rune World zajmują rzędy 5–7; zostawiam 4 widoczne rzędy");
                    vis = 4;
                }
                // Height stays 7 however many rows are visible, so the slot rows always exist.
                // Only the invrows key and the GUI get the visible count.
                __instance.GetInventory().SetHeight(7);
                __instance.AddUniqueKeyValue("invrows", vis.ToString());
                if (InventoryGui.instance != null)
                    InventoryGui.instance.SetInventorySize(vis);
                // Returning false skips the game's own SetInventorySize. An exception returns true
                // and lets the original run.
                return false;
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSloty.Size", ex); return true; }
        }

        // m_customData jest dostępne dopiero po wczytaniu postaci, stąd OnSpawned.
        private static void SpawnedPost(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                if (!Active)
                {
                    // Sloty wyłączone po wcześniejszym użyciu: przedmioty z ukrytych rzędów
                    // wracają do plecaka.
                    if (!ExtraSlotsPresent() && __instance.m_customData.ContainsKey("MR_SlotyUzywaneV1"))
                    {
                        // Without onlyOutside, Rescue moves every item at row 4 or above. The mark
                        // is then removed, so this runs only once.
                        MagiaSlotyExtra.Rescue(__instance);
                        __instance.m_customData.Remove("MR_SlotyUzywaneV1");
                    }
                    return;
                }
                // Read before the mark is written, so legacy is true only for a character that
                // already had the mark from an earlier session.
                bool legacy = __instance.m_customData.ContainsKey("MR_SlotyUzywaneV1");
                __instance.m_customData["MR_SlotyUzywaneV1"] = "1";
                // Postać z flagą sprzed migracji dostaje raz wpis "już zrobiono",
                // żeby migracja nie uruchomiła się ponownie.
                if (legacy && !__instance.m_customData.ContainsKey("MR_SlotyMigracjaV1"))
                    __instance.m_customData["MR_SlotyMigracjaV1"] = "1";
                // Migrate runs on every spawn while the option is on. It passes the
                // MR_SlotyMigracjaV1 mark to MagiaSlotyRules.Decide.
                if (MigrateCfg != null && MigrateCfg.Value)
                    Migrate(__instance);
                // Etap 4: to, co nie jest slotem a zalega w rzędach slotów, wraca do plecaka.
                MagiaSlotyExtra.Rescue(__instance, true);
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSloty.Spawned", ex); }
        }

        // Jednorazowa migracja z ExtraSlots: decyzja w MagiaSlotyRules; przedmioty z rzędów
        // slotów albo z kopii ExtraSlots lądują przed postacią.
        internal static void Migrate(Player p)
        {
            var cd = p.m_customData;
            var inv = p.GetInventory();

            // Any item at row 4 or above counts as slot content, whatever its column.
            var inSlots = new System.Collections.Generic.List<ItemDrop.ItemData>();
            foreach (var it in inv.GetAllItems())
                if (it != null && it.m_gridPos.y >= 4) inSlots.Add(it);

            bool done = cd.ContainsKey("MR_SlotyMigracjaV1");
            // An empty backup string counts as no backup.
            bool hasBackup = cd.TryGetValue("ExtraSlotsInventoryBackup", out string iceJson)
                             && !string.IsNullOrEmpty(iceJson);
            var act = MagiaSlotyRules.Decide(ExtraSlotsPresent(), done, inSlots.Count, hasBackup);
            if (act == MagiaSlotyRules.Migrate.Nic)
            {
                // Even when nothing is done, the done mark is written, so later spawns see the
                // migration as finished.
                if (!done) cd["MR_SlotyMigracjaV1"] = "1";
                return;
            }

            var loose = new System.Collections.Generic.List<ItemDrop.ItemData>();
            if (act == MagiaSlotyRules.Migrate.ZRzedow)
            {
                foreach (var it in inSlots)
                {
                    // Equipped items are unequipped before removal. The item object stays in loose
                    // and is dropped below.
                    if (p.IsItemEquiped(it)) p.UnequipItem(it, false);
                    inv.RemoveItem(it);
                    loose.Add(it);
                }
            }
            else
            {
                // Kopia ExtraSlots: inventoryBase64 w customData postaci
                try
                {
                    // A failure while decoding the backup is only logged, and the code below still
                    // deletes the backup key and sets the done mark.
                    string b64 = JsonStr(iceJson, "inventoryBase64");
                    if (!string.IsNullOrEmpty(b64))
                    {
                        // A missing width or height makes JsonInt return 0, which Mathf.Max raises
                        // to 1. The temporary inventory only serves to decode the package into
                        // items.
                        var tmp = new Inventory("MR_ES",
                            null, Mathf.Max(1, JsonInt(iceJson, "width")), Mathf.Max(1, JsonInt(iceJson, "height")));
                        var pkg = new ZPackage(b64);
                        tmp.Load(pkg.ReadCompressedPackage());
                        loose.AddRange(tmp.GetAllItems());
                    }
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSloty.Backup", ex); }
            }

            // The drop point is 1.5 units ahead of the player and 1 unit up. Each item gets up to
            // 0.4 units of random offset so the drops do not pile on one spot.
            Vector3 pos = p.transform.position + p.transform.forward * 1.5f + Vector3.up;
            int drop = 0;
            foreach (var it in loose)
            {
                // Each drop has its own try, so one failing item does not stop the rest, and drop
                // counts only the successful ones.
                try { ItemDrop.DropItem(it, it.m_stack, pos + Random.insideUnitSphere * 0.4f, Quaternion.identity); drop++; }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSloty.Drop", ex); }
            }
            cd.Remove("ExtraSlotsInventoryBackup");
            cd["MR_SlotyMigracjaV1"] = "1";
            MagiaRunicznaPlugin.Log?.LogInfo("[sloty] migracja z ExtraSlots (" + act + "): przedmiotów przed postacią " + drop);
            if (drop > 0)
                p.Message(MessageHud.MessageType.Center,
                    "Przedmioty z dawnych slotów (" + drop + ") leżą przed tobą");
        }

        private static string JsonStr(string j, string k)
        {
            // Regex lookup of a quoted string value for key k. For example, "inventoryBase64":
            // "abc" yields abc. Returns null when the key is not found.
            var m = System.Text.RegularExpressions.Regex.Match(j, "\"" + k + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        private static int JsonInt(string j, string k)
        {
            // Finds an integer after key k. For example, "width": 5 gives 5, and a missing key
            // gives 0. A number too large for int makes int.Parse throw, which the caller's try
            // catches.
            var m = System.Text.RegularExpressions.Regex.Match(j, "\"" + k + "\"\\s*:\\s*(-?\\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }
    }
}
