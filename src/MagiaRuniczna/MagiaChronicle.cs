/*
 * Keeps a per-world activity chronicle for the local player. Harmony patches on damage, building,
 * crafting, skill level-ups, item discovery, death and saving feed string-keyed counters into an
 * in-memory tally. Tick, polled from outside, adds active-rune time, resolves kills, and on slower
 * timers checks biomes, travel, rune unlock levels, enchantments and boss global keys. The tally
 * belongs to one game day and one bind key (player name plus world). A day change packs it onto
 * the day list, and a key change saves it or stashes it in memory for that key. One-off events
 * pass through First and then Milestone into player customData.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Kronika: dziennik świata – dzienne liczniki, kamienie milowe i lista dni w customData gracza.
    // Zabici liczeni są przy ostatnim trafieniu GRACZA (Character.Damage), a śmierć wykrywana w Tick.
    internal static class MagiaChronicle
    {
        internal const string KBossKeys = "mr_kronika_k";   // wykryte pokonania bossów (klucze GLOBALNE)
        internal const string KTally  = "mr_kronika_t";
        internal const string KDays   = "mr_kronika";       // lista wpisów DNI
        /// <summary>
        /// KFirst holds comma-separated first-time markers (HasFirst splits on ','). KBiomes holds
        /// the biome ids already seen, and KLevels the last recorded unlock level per rune.
        /// </summary>
        internal const string KMiles = "mr_kronika_m", KBiomes = "mr_kronika_b", KLevels = "mr_kronika_l", KFirst = "mr_kronika_f";
        /// <summary>
        /// s_nextSec, s_nextBiome and s_nextLvl are Time.time deadlines for Tick's 1, 2 and 5
        /// second groups. The eitr fields are reset by Tick whenever there is no local player.
        /// </summary>
        private static float s_nextSec, s_nextBiome, s_nextLvl, s_lastEitr = -1f, s_eitrAcc;
        /// <summary>
        /// Null means no tally is loaded for the current bind key; Add silently ignores counts
        /// until Load creates it.
        /// </summary>
        private static Dictionary<string, int> s_tally;
        /// <summary>
        /// The game day the current tally belongs to; -1 until Load runs or after a bind-key
        /// change.
        /// </summary>
        private static int s_tallyDay = -1;
        /// <summary>
        /// s_saveAt is the Time.time at which Tick writes a dirty tally into customData.
        /// </summary>
        private static bool s_dirty; private static float s_saveAt;
        /// <summary>
        /// Incremented by Kill once for every kill Tick resolves.
        /// </summary>
        internal static int Kills873;
        /// <summary>
        /// The bind key and player seen by the last Tick; FlushPending uses them to decide between
        /// saving and stashing.
        /// </summary>
        private static string s_bindKey;
        private static Player s_boundPlayer;
        /// <summary>
        /// Inputs of the last BindKey computation, compared by reference to decide whether s_bkVal
        /// can be reused.
        /// </summary>
        private static Player s_bkPlayer;
        private static ZNet s_bkNet;
        private static object s_bkWorld;
        private static object s_bkPeer;
        private static string s_bkVal;
        /// <summary>
        /// Unsaved tallies per bind key, formatted as "day|counts"; Load consumes an entry when
        /// that key becomes active again.
        /// </summary>
        private static readonly Dictionary<string, string> s_pendingByKey = new Dictionary<string, string>();
        /// <summary>
        /// Falls back to false (Polish texts) if the language lookup throws.
        /// </summary>
        private static bool En { get { try { return MagiaLang.En; } catch (Exception e) { MagiaLog.Site("MagiaChronicle.En", e); return false; } } }
        /// <summary>
        /// Returns -1 when there is no environment manager; Tick and Milestone treat a negative day
        /// as not ready.
        /// </summary>
        private static int Day() { try { return EnvMan.instance != null ? EnvMan.instance.GetDay() : -1; } catch (Exception e) { MagiaLog.Site("MagiaChronicle.Day", e); return -1; } }
        /// <summary>
        /// Only enum values below 24 count as a rune, the same range TickLevels walks; otherwise
        /// null, which callers turn into "-" or skip.
        /// </summary>
        internal static string ActiveRune() { try { MagiaRuneId a = MagiaBookState.Active; return (byte)a < 24 ? a.ToString() : null; } catch (Exception e) { MagiaLog.Site("MagiaChronicle.Active", e); return null; } }

        // --- Patche ---
        internal static void Apply(Harmony h)
        {
            // Postfix on Character.Damage(HitData) records who the local player hit; without it no
            // kills are counted.
            var dmg = AccessTools.Method(typeof(Character), "Damage", new Type[] { typeof(HitData) });
            if (dmg != null) h.Patch(dmg, null, new HarmonyMethod(typeof(MagiaChronicle), "DamagePost"));
            else MagiaRunicznaPlugin.Log?.LogWarning("Kronika (0.40.873): brak Character.Damage – zabici nie będą liczeni.");
            // Każdy patch świata w jednym try'u: błąd nie zabiera patchy śmierci i zapisu.
            try
            {
                var setc = AccessTools.Method(typeof(Piece), "SetCreator");
                if (setc != null) h.Patch(setc, null, new HarmonyMethod(typeof(MagiaChronicle), "CreatorPost"));
                // DoCrafting gets both a prefix and a postfix so the item count before crafting
                // can be compared with the count after.
                var dc = AccessTools.Method(typeof(InventoryGui), "DoCrafting", new Type[] { typeof(Player) });
                if (dc != null) h.Patch(dc, new HarmonyMethod(typeof(MagiaChronicle), "CraftPre"), new HarmonyMethod(typeof(MagiaChronicle), "CraftPost"));
                var lvl = AccessTools.Method(typeof(Player), "OnSkillLevelup");
                if (lvl != null) h.Patch(lvl, null, new HarmonyMethod(typeof(MagiaChronicle), "SkillPost"));
                var knw = AccessTools.Method(typeof(Player), "AddKnownItem");
                if (knw != null) h.Patch(knw, new HarmonyMethod(typeof(MagiaChronicle), "KnownPre"));
                MagiaRunicznaPlugin.Log?.LogInfo("Kronika (0.40.874): świat – budowa " + (setc != null) + ", rzemiosło " + (dc != null) + ", umiejętności " + (lvl != null) + ", znaleziska " + (knw != null));
            }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.ApplyWorld", e); }
            var dead = AccessTools.Method(typeof(Player), "OnDeath");
            if (dead != null) h.Patch(dead, null, new HarmonyMethod(typeof(MagiaChronicle), "PlayerDeathPost"));
            try  // Flush przy każdym zapisie gracza i profilu.
            {
                // Both save paths run FlushPending as a prefix, so the tally is in customData
                // before the game serializes the player.
                var afterSave = AccessTools.Method(typeof(Player), "Save");
                if (afterSave != null) h.Patch(afterSave, new HarmonyMethod(typeof(MagiaChronicle), "SavePrefix"));
                var afterProfile = AccessTools.Method(typeof(Game), "SavePlayerProfile");
                if (afterProfile != null) h.Patch(afterProfile, new HarmonyMethod(typeof(MagiaChronicle), "SavePrefix"));
            }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.ApplySave", e); }
        }
        /// <summary>
        /// Characters last hit by the local player, mapped to the hit time and the active rune
        /// name; Tick decides later whether each one died.
        /// </summary>
        private static readonly Dictionary<Character, KeyValuePair<float, string>> s_hit = new Dictionary<Character, KeyValuePair<float, string>>();
        /// <summary>
        /// Scratch list for removals, since s_hit cannot be changed while Tick enumerates it.
        /// </summary>
        private static readonly List<Character> s_tmp = new List<Character>();
        private static void DamagePost(Character __instance, HitData hit)
        {
            try
            {
                Player me = Player.m_localPlayer;
                // Only non-player targets hit by the local player are tracked.
                if (me == null || hit == null || __instance == null || __instance == me || __instance.IsPlayer()) return;
                if (hit.GetAttacker() != me) return;
                // Once the map exceeds 64 entries it is emptied completely, which bounds its size
                // but drops every pending attribution.
                if (s_hit.Count > 64) s_hit.Clear();
                // A repeated hit overwrites the entry, so the kill goes to the rune active at the
                // last hit, or "-" with none.
                s_hit[__instance] = new KeyValuePair<float, string>(Time.time, ActiveRune() ?? "-");
            }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.DamagePost", e); }
        }
        // --- Pod-kroniki: działalność ---
        private static float s_lastPlace;
        // SetCreator liczony tylko w promieniu 40 m od lokalnego gracza.
        private static void CreatorPost(Piece __instance)
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null || __instance == null || s_tally == null) return;
                // Pieces placed farther than 40 m from the local player are ignored.
                if (Vector3.Distance(me.transform.position, __instance.transform.position) > 40f) return;
                Add("bud", 1);
                string pf = Utils.GetPrefabName(__instance.gameObject);
                string[] nt;
                // Notable maps a prefab name to a pair of display names: index 0 is used for
                // Polish and index 1 for English.
                if (pf != null && MagiaChronicleRules.Notable.TryGetValue(pf, out nt))
                {
                    string nn = En ? nt[1] : nt[0];
                    Add("budn:" + nn, 1);
                    // The marker is keyed by prefab, so each notable piece yields one milestone
                    // per player, whatever the language.
                    if (First("bud:" + pf)) Milestone(PackEvent("build:" + nn, null));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.Creator", e); }
        }
        private static AccessTools.FieldRef<InventoryGui, Recipe> s_recipe;
        private static Recipe s_craftR; private static int s_craftBefore;
        private static void CraftPre(InventoryGui __instance, Player player)
        {
            // Cleared first, so a recipe from an earlier call that returned early can never be
            // credited by CraftPost.
            s_craftR = null;
            try
            {
                if (player == null || player != Player.m_localPlayer) return;
                // The private field accessor is created lazily on the first craft and reused
                // afterwards.
                if (s_recipe == null) s_recipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
                Recipe r = s_recipe(__instance);
                if (r == null || r.m_item == null) return;
                s_craftR = r;
                // Item count before crafting; CraftPost compares against it to see whether
                // anything was actually made.
                s_craftBefore = player.GetInventory().CountItems(r.m_item.m_itemData.m_shared.m_name, -1, true);
            }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.CraftPre", e); }
        }
        private static void CraftPost(Player player)
        {
            try
            {
                // The recipe is taken and cleared together, so one prefix is credited at most
                // once.
                Recipe r = s_craftR; s_craftR = null;
                if (r == null || player == null || player != Player.m_localPlayer) return;
                string nm = r.m_item.m_itemData.m_shared.m_name;
                // If the count did not rise (for example 3 before and 3 after), nothing was
                // crafted and nothing is counted.
                if (player.GetInventory().CountItems(nm, -1, true) <= s_craftBefore) return;   // zablokowane
                string loc = Localization.instance != null ? Localization.instance.Localize(nm) : nm;
                // Cauldron recipes are counted per localized item name, and the first one ever
                // gives a milestone; every other craft adds to "rzem".
                if (r.m_craftingStation != null && r.m_craftingStation.m_name == "$piece_cauldron")
                {
                    Add("kociol:" + loc, 1);
                    if (First("kociol")) Milestone(PackEvent("cook:" + loc, null));
                }
                else Add("rzem", 1);
            }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.CraftPost", e); }
        }
        private static void SkillPost(Player __instance, object[] __args)
        {
            try
            {
                // The first argument is the skill type and the second is the new level as a
                // number.
                if (__instance != Player.m_localPlayer || __args == null || __args.Length < 2) return;
                var st = (Skills.SkillType)__args[0];
                // The level is truncated, so 24.9 becomes 24.
                int lv = (int)Convert.ToSingle(__args[1]);
                string nm = Localization.instance != null ? Localization.instance.Localize("$skill_" + st.ToString().ToLowerInvariant()) : st.ToString();
                // Nieprzełożony klucz – nazwa typu umiejętności.
                if (nm.StartsWith("[", StringComparison.Ordinal) || nm.StartsWith("$", StringComparison.Ordinal)) nm = st.ToString();
                // Same substitution Add applies to its keys, so the name matches the other
                // counters.
                nm = nm.Replace(';', ',').Replace('=', '-');
                if (s_tally != null)   // najwyższy osiągnięty, nie liczba wystąpień
                {
                    // Skill entries keep the highest level reached: 20 followed by 21 stores 21,
                    // while a lower value changes nothing.
                    int curL; s_tally.TryGetValue("umiej:" + nm, out curL);
                    // Unlike Add, this pushes the save deadline 5 s forward on every increase.
                    if (lv > curL) { s_tally["umiej:" + nm] = lv; s_dirty = true; s_saveAt = Time.time + 5f; }
                }
                // Only exact values give a milestone, so a level that jumps past 25 without
                // landing on it records none.
                if (lv == 10 || lv == 25 || lv == 50 || lv == 75 || lv == 100)
                    Milestone(PackEvent("skill:" + nm, lv.ToString()));
            }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.Skill", e); }
        }
        // Znaleziska z AddKnownItem: tylko przedmioty z listy, pierwszy raz.
        private static void KnownPre(Player __instance, object[] __args)
        {
            try
            {
                if (__instance != Player.m_localPlayer || __args == null || __args.Length < 1) return;
                ItemDrop.ItemData it = __args[0] as ItemDrop.ItemData;
                if (it == null || it.m_dropPrefab == null) return;
                string pf = it.m_dropPrefab.name;
                // Only prefabs listed in Finds count, and the marker is keyed by prefab, so each
                // find is recorded once.
                if (!MagiaChronicleRules.Finds.Contains(pf)) return;
                if (!First("odkr:" + pf)) return;
                // The localized item name is used for display; the prefab name is the fallback
                // when there is no localization.
                string loc = Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : pf;
                Add("odkr:" + loc.Replace(';', ',').Replace('=', '-'), 1);
                Milestone(PackEvent("find:" + loc, null));
            }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.Known", e); }
        }
        // Pierwsze założenie zaklętego przedmiotu (pancerz/broń/klejnot).
        private static void TickEnchants(Player p)
        {
            // Each equipped enchanted item is checked every 5 s; the First key of rune and scope
            // makes each rune/scope pair a milestone only once.
            foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
            {
                if (it == null || !MagiaEnchant.Has(it)) continue;
                int rn = MagiaEnchant.RuneOf(it), sc = MagiaEnchant.Scope(it);
                if (!First("ench:" + rn + ":" + sc)) continue;
                string rnn = ((MagiaRuneId)(byte)rn).ToString();
                MagiaEnchantTexts.Entry en = MagiaEnchantTexts.Get(rn, sc);
                // Scope 3 is a jewel, 1 a weapon, and any other value armour.
                string scn = sc == 3 ? MagiaLang.L("klejnot", "jewel") : sc == 1 ? MagiaLang.L("broń", "weapon") : MagiaLang.L("pancerz", "armour");
                Milestone(PackEvent("wear:" + scn, rnn));
                // The word order of the counter key follows the language: scope then rune in
                // Polish, rune then scope in English.
                Add("odkr:" + MagiaLang.L(scn + " " + rnn, rnn + " " + scn), 1);
            }
        }
        // Pieszo i łodzią: teleport lub skok ≥ 60 m zeruje pomiar, lot i jazda go pomijają.
        private static void TickTravel(Player p)
        {
            Vector3 now = p.transform.position;
            if (s_havePos)
            {
                // Only horizontal distance counts, so climbing or falling in place adds nothing.
                float d = Vector3.Distance(new Vector3(now.x, 0f, now.z), new Vector3(s_lastPos.x, 0f, s_lastPos.z));
                bool busy = false, flying = false, rider = false, onship = false;
                try { busy = p.IsTeleporting(); } catch (Exception e) { MagiaLog.Site("MagiaChronicle.Tp", e); }
                try { flying = RuneOfRaidho.RaidhoCloudFlight.Busy || RuneOfRaidho.RaidhoFlight.Local != null; } catch (Exception e) { MagiaLog.Site("MagiaChronicle.Fly", e); }
                try { onship = p.GetStandingOnShip() != null || p.IsAttachedToShip(); } catch (Exception e) { MagiaLog.Site("MagiaChronicle.Ship", e); }
                try { rider = !onship && p.IsAttached(); } catch (Exception e) { MagiaLog.Site("MagiaChronicle.Passenger", e); }
                // A teleport or a jump of 60 m or more between two-second samples drops the
                // reference point. Measuring resumes from the next sample, and this sample skips
                // the cave check.
                if (busy || d >= 60f) { s_havePos = false; s_lastPos = now; return; }
                // Distance covered while flying or riding is discarded. Accumulators are paid out
                // in 50 m steps truncated to integers, so 57.8 m adds 57 and the remaining 0.8 is
                // lost.
                if (!flying && !rider)
                {
                    if (onship) s_sailAcc += d;
                    else        s_walkAcc += d;
                    if (s_walkAcc >= 50f) { Add("pieszo", (int)s_walkAcc); s_walkAcc = 0f; }
                    if (s_sailAcc >= 50f) { Add("lodz", (int)s_sailAcc); s_sailAcc = 0f; }
                }
            }
            s_lastPos = now;
            s_havePos = true;
            // Only the transition from outside to inside counts, so staying inside a dungeon adds
            // one visit.
            bool c = p.InInterior();
            if (c && !s_inCave) { Add("loch", 1); if (First("loch")) Milestone(PackEvent("cave", null)); }
            s_inCave = c;
        }
        private static float s_sailAcc;
        private static bool s_inCave;
        private static float s_walkAcc;

        private static bool s_havePos;
        private static Vector3 s_lastPos;
        // Pokonani bossowie wykrywani po kluczach GLOBALNYCH.
        private static void TickBosses()
        {
            ZoneSystem zs = ZoneSystem.instance;
            Player p = Player.m_localPlayer;
            if (zs == null || p == null) return;
            string seen;
            p.m_customData.TryGetValue(KBossKeys, out seen);
            // With no stored key list yet, every boss key already set is recorded as seen without
            // counting, so defeats from before the first run are not credited.
            bool first = seen == null; if (first) seen = "";
            bool en = En;
            foreach (KeyValuePair<string, string[]> bk in MagiaChronicleRules.Bosses)
            {
                // AddSeen is called before the !first check, so keys are recorded even on that
                // first run.
                if (zs.GetGlobalKey(bk.Key) && MagiaJournalRules.AddSeen(ref seen, bk.Key) && !first)
                {
                    string nm = en ? bk.Value[1] : bk.Value[0];
                    Add("pokonany:" + nm, 1);
                    Milestone(PackEvent("defeat:" + nm, null));
                }
            }
            // TickProbe runs before IsDefeatedWorld is asked.
            MagiaKall4166.TickProbe();
            if (MagiaKall4166.IsDefeatedWorld(zs) && MagiaJournalRules.AddSeen(ref seen, "kall_frozenking") && !first)
            {
                string nm = MagiaKall4166Rules.DisplayName(en);
                Add("pokonany:" + nm, 1);
                Milestone(PackEvent("defeat:" + nm, null));
            }
            // customData is written only when the list differs from the last one written; Tick
            // clears s_keysSeen when the player is gone, so the list is written again after a
            // reload.
            if (seen != s_keysSeen) { p.m_customData[KBossKeys] = seen; s_keysSeen = seen; }
        }
        private static void PlayerDeathPost(Player __instance)
        {
            try { if (__instance == Player.m_localPlayer) Add("smierc", 1); }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.Death", e); }
        }
        internal static void Drawn(MagiaRuneId id)
        {
            // Every draw is counted per rune, and the first draw of each rune also gives a
            // milestone.
            try { string n = id.ToString(); Add("d:" + n, 1); if (First("d:" + n)) Milestone(PackEvent("draw:" + n, null)); }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.Drawn", e); }
        }

        internal static void FromJournal(string key)
        {
            if (key == null) return;
            // Any journal key with this prefix is counted under one "znak" counter, without a
            // milestone.
            if (key.StartsWith("znak.rozbrojony.", StringComparison.Ordinal)) { Add("znak", 1); return; }
            if (key == "gwiazda") { Add("gwiazda", 1); if (First("gwiazda")) Milestone(PackEvent("star", null)); }
        }
        // Pierwsze zdanie lore'u – z MagiaRuneLore.
        private static string Lore(string r)
        {
            try  
            {
                string l = MagiaRuneLore.For(r, true);
                if (string.IsNullOrEmpty(l)) return "";
                // Only a first sentence whose period lies within the first 160 characters is
                // returned: a period at index 40 gives the first 41 characters, and otherwise the
                // result is "".
                int k = l.IndexOf('.');
                return k > 0 && k < 160 ? l.Substring(0, k + 1) : "";
            }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.Lore", e); return ""; }
        }
        // Klucz powiązania: imię gracza + świat (uid|nazwa) albo host serwera; buforowany.
        private static string BindKey(Player p)
        {
            object world = null, peer = null;
            ZNet net = ZNet.instance;
            try
            {
                if (net != null)
                {
                    world = net.GetWorld();
                    if (world == null) peer = net.GetServerPeer();
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.BindCache", e); }
            // The cached key is reused only while the player, network object, world and server
            // peer are the same objects as at the last build.
            if (s_bkVal != null && ReferenceEquals(p, s_bkPlayer) && ReferenceEquals(net, s_bkNet) && world == s_bkWorld && peer == s_bkPeer) return s_bkVal;
            s_bkVal = BindKeyBuild(p);
            s_bkPlayer = p; s_bkNet = net; s_bkWorld = world; s_bkPeer = peer;
            return s_bkVal;
        }
        private static string BindKeyBuild(Player p)
        {
            string name = "?";
            try { if (p != null) name = p.GetPlayerName() ?? "?"; }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.BindName", e); }
            string world = "";
            try
            {
                if (ZNet.instance != null)
                {
                    World w = ZNet.instance.GetWorld();
                    // The result looks like "name@uid|worldname" for a local world, or
                    // "name@gosc|host" when only a server peer exists.
                    if (w != null) world = w.m_uid + "|" + w.m_name;
                    else
                    {
                        ZNetPeer peer = ZNet.instance.GetServerPeer();
                        world = "gosc|" + (peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() : "");
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.BindWorld", e); }
            return name + "@" + world;
        }
        internal static void FlushPending()
        {
            try
            {
                Player p = s_boundPlayer;
                // Without a bound player or a loaded tally, the dirty tally is kept in memory
                // under its bind key instead of being written.
                if (p == null || s_tally == null) { StashPending(); return; }
                Save(p);
            }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.FlushPending", e); }
        }
        private static void StashPending()
        {
            // Nothing is stashed unless there are unsaved changes and a bind key to file them
            // under.
            if (!s_dirty || s_tally == null || string.IsNullOrEmpty(s_bindKey)) return;
            try { s_pendingByKey[s_bindKey] = s_tallyDay + "|" + MagiaJournalRules.FormatCounts(s_tally); }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.Stash", e); }
        }
        private static void SavePrefix() { FlushPending(); }
        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            // With no local player, pending counts are flushed and per-session state is reset. The
            // boss-key cache is cleared too, so the list is rewritten for the next player.
            if (p == null) { FlushPending(); s_lastEitr = -1f; s_havePos = false; s_keysSeen = null; s_eitrAcc = 0f; return; }
            string bk = BindKey(p);
            // When the player or world changes, the old tally is flushed while s_boundPlayer still
            // points at its owner, then dropped so Load reads the new key's data.
            if (s_bindKey != null && s_bindKey != bk) { FlushPending(); s_tally = null; s_tallyDay = -1; }
            s_bindKey = bk; s_boundPlayer = p;
            int day = Day();
            // Until the environment reports a day, nothing is loaded or counted.
            if (day < 0) return;
            Load(p, day);
            // A stored tally from an earlier day is closed on the first tick, for example a tally
            // loaded as day 12 while the game is on day 14.
            if (day != s_tallyDay) CloseDay(p, day);
            float now = Time.time;
            if (now >= s_nextSec) {
                s_nextSec = now + 1f;
                string a = ActiveRune();
                // One second is added to the active rune's "t:" counter for each second the player
                // is alive with a rune active.
                if (a != null && !p.IsDead()) Add("t:" + a, 1);
                s_tmp.Clear();
                foreach (KeyValuePair<Character, KeyValuePair<float, string>> h in s_hit) {
                    Character c = h.Key;
                    // A target destroyed after the hit compares equal to null under Unity's
                    // equality and is credited as a kill.
                    if (c == null) { Kill(c, h.Value.Value); s_tmp.Add(c); continue; }
                    bool dd = false;
                    try { dd = c.IsDead() || c.GetHealth() <= 0f; } catch (Exception e) { MagiaLog.Site("MagiaChronicle.Dead", e); dd = false; }
                    if (dd) { Kill(c, h.Value.Value); s_tmp.Add(c); }
                    else if (now - h.Value.Key > 12f) s_tmp.Add(c);
                }
                foreach (Character c in s_tmp) s_hit.Remove(c);
            }
            if (now >= s_nextBiome) {
                s_nextBiome = now + 2f;
                TickBiome(p);
                try { TickTravel(p); } catch (Exception e) { MagiaLog.Site("MagiaChronicle.Travel", e); }
            }
            // Every 5 s: rune levels, enchantments and quests, then bosses, each group in its own
            // try so one failure does not stop the others.
            if (now >= s_nextLvl) { s_nextLvl = now + 5f; TickLevels(p); try { TickEnchants(p); MagiaQuests.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaChronicle.Quests", e); } try { TickBosses(); } catch (Exception e) { MagiaLog.Site("MagiaChronicle.Bosses", e); } }
            // Batched save, at most about 5 s after the first unsaved change.
            if (s_dirty && now >= s_saveAt) Save(p);
        }



        // Jednostka kosztu ostatniego rzutu: "eitr" albo "flow".
        private static string s_costUnit = "eitr";
        internal static void RememberCostUnit(string unit)
        {
            // Only "flow" and "eitr" are accepted; other values leave the remembered unit
            // unchanged.
            if (unit == "flow" || unit == "eitr") s_costUnit = unit;
        }
        internal static void NoteCast(MagiaRuneId id)
        {
            NoteCast(id, s_costUnit);
        }
        internal static void NoteCast(MagiaRuneId id, string unit)
        {
            try
            {
                // An unknown unit falls back to the last one remembered by RememberCostUnit.
                if (unit != "flow" && unit != "eitr") unit = s_costUnit;
                string rn = id.ToString();
                bool flow = unit == "flow";
                Add(flow ? "f:" + rn : "e:" + rn, 1);
                // The milestone marker is keyed by rune alone, so the first cast of a rune is
                // recorded once, with whichever unit it used.
                if (First("u:" + rn)) Milestone(PackEvent("cast:" + rn, flow ? "flow" : "eitr"));
            }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.NoteCast", e); }
        }

        private static void Kill(Character ch, string rune)
        {
            Kills873++;
            Add("k:" + rune, 1);
            // For bosses the localized name and the rune are joined with '|', so any '|' in the
            // name becomes '/' to keep that separator unique.
            try { if (ch != null && ch.IsBoss()) { string nm = Localization.instance != null ? Localization.instance.Localize(ch.m_name) : ch.m_name; Add("boss:" + nm.Replace('|', '/').Replace(';', ',').Replace('=', '-') + "|" + rune, 1); } }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.Kill", e); }
        }
        private static void TickBiome(Player p)
        {
            try
            {
                int b = (int)p.GetCurrentBiome();
                // Non-positive biome values and biomes without a journal name are skipped.
                if (b <= 0 || MagiaJournalRules.BiomeName(b) == null) return;
                string seen;
                p.m_customData.TryGetValue(KBiomes, out seen);
                // Only the first visit to each biome continues; later visits return here.
                if (!MagiaJournalRules.AddSeen(ref seen, b.ToString())) return;
                p.m_customData[KBiomes] = seen;
                string a = ActiveRune() ?? "-";
                // The counter key combines the biome number and the rune active on arrival, for
                // example "kraina:8|-" with no rune active.
                Add("kraina:" + b + "|" + a, 1);
                Milestone(PackEvent("biome:" + b, a));
            }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.Biome", e); }
        }
        private static void TickLevels(Player p)
        {
            try
            {
                string raw; p.m_customData.TryGetValue(KLevels, out raw);
                Dictionary<string, int> seen = MagiaJournalRules.ParseCounts(raw);
                // If nothing was recorded yet, the current levels are stored as a baseline without
                // milestones, so existing unlocks are not reported as new.
                bool changed = false; bool baseline = seen.Count == 0;
                for (int i = 0; i < 24; i++)
                {
                    MagiaRuneId rn = (MagiaRuneId)i;
                    int now = MagiaBookState.GetUnlock(rn);
                    string key = rn.ToString(); int prev; seen.TryGetValue(key, out prev);
                    if (now > prev)
                    {
                        seen[key] = now; changed = true;
                        // Growing from 0 is reported as "new", and any other increase reports the
                        // new level.
                        if (!baseline) Milestone(PackEvent("rune:" + key, prev == 0 ? "new" : now.ToString()));
                    }
                }
                // customData is rewritten only when some rune's level rose.
                if (!changed) return;
                p.m_customData[KLevels] = MagiaJournalRules.FormatCounts(seen);
            }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.Levels", e); }
        }
        // Znaczniki „pierwszy raz” w customData gracza.
        internal static bool MarkFirst(string key) { return First(key); }

        internal static bool HasFirst(string key) {
            Player p = Player.m_localPlayer;
            string s; if (p == null || !p.m_customData.TryGetValue(KFirst, out s) || s == null) return false;
            foreach (string x in s.Split(',')) if (x == key) return true; return false; }
        internal static bool HasFirstPrefix(string prefix) {
            Player p = Player.m_localPlayer;
            string s; if (p == null || !p.m_customData.TryGetValue(KFirst, out s) || s == null) return false;
            foreach (string x in s.Split(',')) if (x.StartsWith(prefix, StringComparison.Ordinal)) return true; return false; }
        /// <summary>
        /// Returns true only the first time a key is seen for the local player, and records it in
        /// customData. Without a player it returns false, so no milestone is written.
        /// </summary>
        private static bool First(string key)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            string s; p.m_customData.TryGetValue(KFirst, out s);
            if (!MagiaJournalRules.AddSeen(ref s, key)) return false;
            p.m_customData[KFirst] = s;
            return true;
        }
        internal static void Milestone(string text)
        {
            try
            {
                Player p = Player.m_localPlayer; int day = Day();
                // Milestones need both a local player and a known day; otherwise the event is
                // dropped.
                if (p == null || day < 0) return;
                string m; p.m_customData.TryGetValue(KMiles, out m);
                // The record is filed under the current game day in the KMiles list; the day list
                // in CloseDay uses the same helper with 200.
                p.m_customData[KMiles] = MagiaChronicleJournalRules.AddDayRecord(m, day, text, 120);
                MagiaRunicznaPlugin.Log?.LogInfo("Kronika (0.40.873): kamień milowy – " + text);
            }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.Milestone", e); }
        }

        // --- Licznik + cichy zapis ---
        internal static void Add(string key, int v)
        {
            // Nothing is counted before Load has created the tally, and zero or negative amounts
            // are ignored.
            if (s_tally == null || v <= 0) return;
            key = key.Replace(';', ',').Replace('=', '-');
            int c; s_tally.TryGetValue(key, out c);
            s_tally[key] = c + v;
            // The deadline is set only on the first unsaved change, so a stream of later changes
            // does not postpone the save.
            if (!s_dirty) { s_dirty = true; s_saveAt = Time.time + 5f; }
        }
        // Wczytanie licznika: najpierw zaległy zapis dla tego klucza, potem customData gracza.
        private static void Load(Player p, int day)
        {
            // Runs once per bind key; Tick calls it every frame but it returns at once while a
            // tally exists.
            if (s_tally != null) return;
            s_tally = new Dictionary<string, int>();
            s_tallyDay = day;
            string s = null;
            string key = BindKey(p);
            // A stashed tally takes precedence over customData; it is removed from the stash and
            // scheduled for an immediate save.
            if (key != null && s_pendingByKey.TryGetValue(key, out string pend) && !string.IsNullOrEmpty(pend)) { s = pend; s_pendingByKey.Remove(key); s_dirty = true; s_saveAt = Time.time; }
            if (s == null) p.m_customData.TryGetValue(KTally, out s);
            if (string.IsNullOrEmpty(s)) return;
            int bar = s.IndexOf('|');
            // Stored form is "day|counts". Without a '|' after a non-empty prefix, or with an
            // unparseable day, the tally stays empty and belongs to the current day.
            if (bar > 0 && int.TryParse(s.Substring(0, bar), out int d)) { s_tallyDay = d; s_tally = MagiaJournalRules.ParseCounts(s.Substring(bar + 1)); }
        }
        private static void Save(Player p)
        {
            // The flag is cleared before writing, so a failure here is only logged and is not
            // retried until something changes again.
            s_dirty = false;
            // Zapis bieżącego licznika zastępuje zaległy wpis tego klucza.
            if (s_bindKey != null) s_pendingByKey.Remove(s_bindKey);
            try { p.m_customData[KTally] = s_tallyDay + "|" + MagiaJournalRules.FormatCounts(s_tally); }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.Save", e); }
        }
        private static void CloseDay(Player p, int day)
        {
            // Dzień zamknięty licznikiem – wpis na listę DNI (pusty licznik nie daje wpisu).
            try
            {
                // An empty tally is not packed, and a day is listed only when Compose also
                // produces text for it.
                string packed = s_tally != null && s_tally.Count > 0 ? MagiaChronicleJournalRules.PackTally(s_tally) : null;
                if (packed != null && MagiaChronicleRules.Compose(s_tallyDay, s_tally, En) != null)
                {
                    string days; p.m_customData.TryGetValue(KDays, out days);
                    p.m_customData[KDays] = MagiaChronicleJournalRules.AddDayRecord(days, s_tallyDay, packed, 200);
                    MagiaRunicznaPlugin.Log?.LogInfo("Kronika (0.40.923): dzień " + s_tallyDay + " zapisany – " + packed);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaChronicle.CloseDay", e); }
            // The new day starts empty and is saved at once, so customData no longer holds the
            // closed day's counts.
            s_tally = new Dictionary<string, int>(); s_tallyDay = day; Save(p);
        }

        // --- dla panelu ---
        internal static string Today(out int day)
        {
            // The day is reported even when no tally is loaded; the text is then null.
            day = s_tallyDay;
            if (s_tally != null) return MagiaChronicleRules.Compose(s_tallyDay, s_tally, En);
            return null;
        }
        internal static List<string> Days() { return Read(KDays); }
        internal static List<string> Milestones() { return Read(KMiles); }
        private static List<string> Read(string key)
        {
            Player p = Player.m_localPlayer; string v;
            if (p == null || !p.m_customData.TryGetValue(key, out v)) return new List<string>();
            List<string> l = MagiaJournalRules.ParseEntries(v);
            // Each stored entry is turned into display text before it is returned to the panel.
            for (int i = 0; i < l.Count; i++) l[i] = RenderStored(l[i]);
            return l;
        }
        private static string s_keysSeen;
        internal static string PackEvent(string id, string args = null)
        {
            return MagiaChronicleJournalRules.PackEvent(id, args);
        }
        internal static string PackEvent(string id, string pl, string en)
        {
            return MagiaChronicleJournalRules.PackEvent(id, null);
        }

        internal static string RenderStored(string raw)
        {
            // The title and lore lookups are installed on the shared rules type on the first
            // render and kept afterwards.
            if (MagiaChronicleJournalRules.QuestTitle == null) MagiaChronicleJournalRules.QuestTitle = (id, en) => MagiaQuests.TitleOf(id, en);
            if (MagiaChronicleJournalRules.RuneLore == null) MagiaChronicleJournalRules.RuneLore = (id, en) => MagiaRuneLore.For(id, en);
            // Rendering uses the current language, so entries stored in one language display in
            // whichever one is active.
            return MagiaChronicleJournalRules.RenderDayEntry(raw, En, (x, c, en) => MagiaChronicleRules.Compose(x, c, en));
        }
    }
}
