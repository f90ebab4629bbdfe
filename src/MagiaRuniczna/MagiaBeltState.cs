/*
 * Holds the local player's seven-slot rune belt and its essence pool in static state, stored in
 * the player's customData under MR_Pas629 as a versioned text blob. Most public methods call
 * EnsureLoaded first. It loads on first use, waits while neither a blob nor a player ID exists,
 * and reloads when the player ID or the stored blob changes while no local edits are pending.
 * Edits mark the state dirty and bump a revision counter, and Flush writes the blob back.
 * Aggregate methods walk the enabled slots to sum stat hooks, filtered modifiers and essence
 * costs, and TickDrain and TrySpendProc spend essence, switching every effect off when it runs
 * out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

/* Pas runiczny: stan runtime per lokalny gracz + serializer customData. */
namespace MagiaRuniczna
{
    // =============================================================
    // Stan pasa — przełącznik PER EFEKT.
    // Każdy z 7 slotów: { runa 0..23 (lub -1 = pusty), effectId (lub "" gdy pusty), on }.
    // Esencja + cap = zasób dla kosztów per minutę i per proc.
    // =============================================================
    internal static class MagiaBeltState
    {
        /// <summary>
        /// True from the first EnsureLoaded that sees neither a blob nor a player ID until a load
        /// happens. While it is set, Flush, AddEssence, TickDrain, ClearSlot and pouring all refuse
        /// to act, so default values are never saved over a real save.
        /// </summary>
        internal static bool AwaitingBlob
        {
            get { return s_awaitingBlob; }
        }

        /// <summary>
        /// Written as the "v2;" prefix by Serialize. Parse accepts versions 1 through this value
        /// and marks older blobs dirty so they are rewritten in this format.
        /// </summary>
        internal const int SchemaVersion = 2;
        /// <summary>
        /// The setter ignores any index that MagiaBeltRules.ValidSlot rejects, so Selected always
        /// keeps its last valid value.
        /// </summary>
        internal static int Selected { get { return s_selected; } set { if (MagiaBeltRules.ValidSlot(value)) s_selected = value; } }
        internal static float Essence { get { return s_essence; } }
        internal static float Cap { get { return s_cap; } }
        /// <summary>
        /// Read from the MR_PasEssAuthV1 customData key on each load, and set by
        /// MarkEssenceAuthMigrated.
        /// </summary>
        internal static bool EssenceAuthMigrated { get { return s_essAuthMigrated; } }
        // W budżecie: tylko WŁĄCZONE efekty płacą.
        internal static float BudgetPerMin { get { return DrainPerMin(true); } }
        internal static bool Loaded { get { return s_loaded; } }
        /// <summary>
        /// Incremented on every load and on every slot, rune or toggle change. Essence-only changes
        /// do not increment it.
        /// </summary>
        internal static int StatsRevision { get { return s_statsRev; } }

        /// <summary>
        /// Fixed at seven entries. An empty slot is Rune -1, EffectId "" and On false, and the
        /// serializers, parsers and loops all assume this count.
        /// </summary>
        private static readonly Slot[] s_slots = new Slot[7];
        private static float s_essence = 20f;
        private static float s_cap = 20f;
        private static bool s_loaded;
        private static long s_pid = -1;
        private static bool s_dirty;
        private static int s_statsRev;
        private static int s_selected;
        /// <summary>
        /// Backs LastScript. Nothing in this class parses it.
        /// </summary>
        private static string s_scriptBlob = "";
        // Ostatni znany string customData blob z loadu/flush.
        private static string s_rawSeen;
        /// <summary>
        /// Keeps WarnCorrupt to one warning per load. ApplyDefaultsVisual clears it.
        /// </summary>
        private static bool s_corruptWarned;
        internal struct Slot { public int Rune; public string EffectId; public bool On; }

        // Czeka na pierwszy non-empty blob po EnsureLoaded lub mid-session pull.
        private static bool s_awaitingBlob;
        // Flaga migracji autorytetu esencji.
        private static bool s_essAuthMigrated;
        // Czy wczytany save miał klucz MR_Pas927 (tj. save już pisany schematem v2).
        // Używane przez MagiaBeltSowilo927Rules.DropOnLoad w Parse.
        private static bool s_parseSaved927;

        /// <summary>
        /// An invalid index returns default(Slot), whose Rune is 0 and EffectId null. That is not
        /// the -1/"" form used for an empty slot.
        /// </summary>
        internal static MagiaBeltState.Slot Get(int i)
        {
            if (!MagiaBeltRules.ValidSlot(i)) return default(MagiaBeltState.Slot);
            return s_slots[i];
        }

        private static void BumpStats() { s_statsRev++; }

        /// <summary>
        /// Returns "" both when the key is missing or empty and when reading it throws, so callers
        /// cannot tell these cases apart.
        /// </summary>
        private static string ReadRaw(Player p)
        {
            try
            {
                Dictionary<string, string> cd = p != null ? p.m_customData : null;
                string v;
                if (cd != null && cd.TryGetValue("MR_Pas629", out v) && !string.IsNullOrEmpty(v)) return v;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltState.ReadRaw", e); }
            return "";
        }

        /// <summary>
        /// Decides between first load, waiting, a switch to another character and an outside
        /// refresh. Whenever LoadFrom runs, the slots are reset to defaults before the blob is
        /// parsed, so any local change not yet flushed is dropped.
        /// </summary>
        internal static void EnsureLoaded()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // If GetPlayerID throws, pid stays 0, which the branches below treat as an unknown ID.
            long pid = 0; try { pid = p.GetPlayerID(); } catch (Exception e) { MagiaLog.Site("MagiaBeltState.EnsureLoaded#pid", e); }
            string raw = ReadRaw(p);

            // First load OR mid-session continuation.
            if (!s_loaded)
            {
                // Brak bloba i brak ID gracza: pokaż domyślne i czekaj na prawdziwy blob.
                bool fresh = string.IsNullOrEmpty(raw) && pid == 0;
                // s_loaded stays false in this branch, so the next call takes the first-load path
                // again. It keeps showing defaults until either a blob or a nonzero ID appears.
                if (fresh)
                {
                    ApplyDefaultsVisual();
                    s_pid = pid;
                    s_awaitingBlob = true;
                    s_rawSeen = "";
                    s_loaded = false; // pozwala pozniejszemu real blob inicjalizowac normalnie.
                    return;
                }
                LoadFrom(p, pid, raw);
                s_awaitingBlob = false;
                return;
            }

            // Already loaded — but if we were awaiting a populated blob and one is
            // present now, re-load from it.
            if (s_awaitingBlob)
            {
                // A non-empty blob is parsed. With no blob but a known ID, the empty belt is
                // accepted as the real state. Otherwise the method keeps waiting.
                if (!string.IsNullOrEmpty(raw)) { LoadFrom(p, pid, raw); s_awaitingBlob = false; return; }
                // Znane ID gracza bez bloba - dopuść pusty stan.
                if (pid != 0) { LoadFrom(p, pid, raw); s_awaitingBlob = false; return; }
                return; // jeszcze oczekujemy.
            }

            // A different player ID means a different character, so the state is reloaded from
            // that character's data whatever the dirty flag says.
            if (s_pid != pid) { LoadFrom(p, pid, raw); return; }

            // Mid-session blob refresh — wykrywa gdy blob w customData zmienił się
            // po wczytaniu, a lokalnie nie ma niezapisanych zmian.
            string cur = s_rawSeen ?? "";
            // Local edits win while s_dirty is set, because reloading would drop them. Only a
            // clean state follows an outside change to the blob.
            if (raw != cur && !s_dirty) { LoadFrom(p, pid, raw); }
        }

        private static void ApplyDefaultsVisual()
        {
            // Gives seven empty slots and a full 20/20 essence pool. LoadFrom starts from this, so
            // a blob that fails to parse leaves an empty belt.
            for (int i = 0; i < 7; i++) s_slots[i] = new Slot { Rune = -1, EffectId = "", On = false };
            s_essence = 20f; s_cap = 20f;
            s_dirty = false; s_corruptWarned = false;
        }

        /// <summary>
        /// The order matters here. Defaults are applied first, then the MR_Pas927 marker is read,
        /// because Parse passes it to MagiaBeltSowilo927Rules.DropOnLoad. The loaded flags are set
        /// only after parsing.
        /// </summary>
        private static void LoadFrom(Player p, long pid, string raw)
        {
            ApplyDefaultsVisual();
            try
            {
                Dictionary<string, string> cd = p != null ? p.m_customData : null;
                s_parseSaved927 = cd != null && cd.ContainsKey("MR_Pas927");
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltState.LoadFrom927", e); s_parseSaved927 = false; }
            try
            {
                // Parse can set s_dirty (for an old schema, dropped effects or switched-off
                // duplicates). That is kept, so the next Flush rewrites the cleaned blob.
                if (!string.IsNullOrEmpty(raw)) Parse(raw);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltState.LoadFrom", e); }
            // s_rawSeen records the raw string that was read, not a re-serialized one. Later
            // refresh checks therefore compare like with like.
            s_loaded = true; s_pid = pid; s_rawSeen = raw ?? ""; BumpStats();
            // Wczytaj flagę migracji autorytetu esencji; żadnych trwałych zapisów przy odczycie.
            try
            {
                // Only reads the migration flag from customData. Loading never writes it.
                s_essAuthMigrated = false;
                Dictionary<string, string> cd2 = p != null ? p.m_customData : null;
                string vm;
                if (cd2 != null && cd2.TryGetValue("MR_PasEssAuthV1", out vm) && vm == "1")
                    s_essAuthMigrated = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltState.LoadAuthFlag", e); }
        }

        internal static void Flush()
        {
            // Does nothing when there are no pending changes, which keeps saving cheap when called
            // often.
            Player p = Player.m_localPlayer; if (p == null || !s_dirty) return;
            // Unikaj nadpisywania zachowanego blobu wartościami domyślnymi, zanim przyjdzie prawdziwy stan.
            if (s_awaitingBlob) return;
            try
            {
                Dictionary<string, string> cd = p.m_customData; if (cd == null) return;
                // Zawsze zapisuj MR_Pas629 + MR_Pas927 (znacznik schematu v2).
                string blob = Serialize(true);
                cd["MR_Pas629"] = blob;
                cd["MR_Pas927"] = "1";
                s_rawSeen = blob;
                s_dirty = false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltState.Flush", e); }
        }
        // Przy wylogowaniu zapisuje oczekujące zmiany (chyba że czeka na blob) i resetuje stan.
        internal static void ResetForLogout()
        {
            // Flushing while awaiting a blob is skipped, as in Flush itself, so logging out before
            // the save arrived cannot overwrite it with defaults.
            if (s_dirty && !s_awaitingBlob) { try { Flush(); } catch (Exception e) { MagiaLog.Site("MagiaBeltState.ResetForLogout", e); } }
            // s_rawSeen becomes null, which EnsureLoaded treats as "". The next EnsureLoaded
            // starts over from the first-load path.
            s_loaded = false; s_pid = -1L; s_awaitingBlob = false; s_rawSeen = null; s_dirty = false;
        }

        /// <summary>
        /// Numbers use the invariant culture and at most three decimals. For example, cap 20,
        /// essence 12.5, slot 0 holding rune 3 with effect A switched on, and six empty slots gives
        /// "v2;20;12.5;3,A,1|-1,,0|-1,,0|…". If withToggle is false, the ",1"/",0" parts are left
        /// out.
        /// </summary>
        internal static string Serialize(bool withToggle)
        {
            StringBuilder sb = new StringBuilder(256);
            // Schema v2: prefiks wersji, cap, esencja, potem 7 slotów.
            sb.Append('v').Append(SchemaVersion).Append(';');
            sb.Append(s_cap.ToString("0.###", CultureInfo.InvariantCulture)).Append(';');
            sb.Append(s_essence.ToString("0.###", CultureInfo.InvariantCulture)).Append(';');
            for (int i = 0; i < 7; i++)
            {
                if (i > 0) sb.Append('|');
                Slot s = s_slots[i];
                sb.Append(s.Rune).Append(',').Append(s.EffectId ?? "");
                if (withToggle) sb.Append(',').Append(s.On ? '1' : '0');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Produces only the seven "rune,effectId" pairs, with no version, cap, essence or toggles.
        /// This is the format TryLoadScript reads back.
        /// </summary>
        internal static string SerializeScript()
        {
            StringBuilder sb = new StringBuilder(128);
            for (int i = 0; i < 7; i++)
            {
                if (i > 0) sb.Append('|');
                Slot s = s_slots[i];
                sb.Append(s.Rune).Append(',').Append(s.EffectId ?? "");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Checks the whole script before changing anything: exactly seven parts, each with at
        /// least two fields, runes from -1 to 23, an effect that belongs to its rune, and then the
        /// pool rules. Slots are replaced only if every check passes.
        /// </summary>
        internal static bool TryLoadScript(string script, out string err)
        {
            err = null;
            if (string.IsNullOrEmpty(script)) { err = "Pusty zwój."; return false; }
            string[] parts = script.Split('|');
            if (parts.Length != 7) { err = "Zwój musi mieć 7 slotów."; return false; }
            Slot[] tmp = new Slot[7];
            for (int i = 0; i < 7; i++)
            {
                string[] f = parts[i].Split(',');
                // Fields after the second one are ignored, so a script that includes toggles still
                // loads.
                if (f.Length < 2) { err = "Uszkodzony slot " + (i + 1); return false; }
                int r; if (!int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out r)) { err = "Zła runa w slocie " + (i + 1); return false; }
                string id = f[1] ?? "";
                if (r < -1 || r >= 24) { err = "Runa poza zakresem."; return false; }
                if (r >= 0 && !string.IsNullOrEmpty(id))
                {
                    MagiaBeltEffectDef d = MagiaBeltCatalog.Get(id);
                    if (d == null || (int)d.Rune != r) { err = "Efekt nie pasuje do runy w slocie " + (i + 1); return false; }
                }
                // The current On flag of the same slot index is kept, because the script carries
                // no toggle state.
                tmp[i] = new Slot { Rune = r, EffectId = id, On = s_slots[i].On };
            }
            string why; if (!ValidatePool(tmp, out why)) { err = why; return false; }
            for (int i = 0; i < 7; i++) s_slots[i] = tmp[i];
            s_dirty = true; BumpStats(); return true;
        }

        /// <summary>
        /// Accepts blobs with or without a version prefix. Without one the version is taken as 1.
        /// Cap, essence and slots follow, separated by ';' and then '|'.
        /// </summary>
        private static void Parse(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return;
            try
            {
                int ver = 1;
                string body = raw;
                // For example, "v2;20;12.5;…" gives ver 2 and body "20;12.5;…". A blob beginning
                // with a digit skips this block and is treated as version 1.
                if (raw.Length >= 2 && (raw[0] == 'v' || raw[0] == 'V') && char.IsDigit(raw[1]))
                {
                    int semi = raw.IndexOf(';');
                    // These early returns leave the defaults that LoadFrom applied before calling.
                    if (semi < 0) { WarnCorrupt("brak ';' po wersji"); return; }
                    if (!int.TryParse(raw.Substring(1, semi - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out ver) || ver < 1 || ver > SchemaVersion)
                        { WarnCorrupt("nieznana wersja schematu"); return; }
                    body = raw.Substring(semi + 1);
                }
                // Continuing the example, p1 is 2 and p2 is 7, so cap is read from "20" and
                // essence from "12.5".
                int p1 = body.IndexOf(';');
                if (p1 < 0) { WarnCorrupt("brak cap"); return; }
                int p2 = body.IndexOf(';', p1 + 1);
                if (p2 < 0) { WarnCorrupt("brak essence"); return; }
                float cap, essence;
                if (!float.TryParse(body.Substring(0, p1), NumberStyles.Float, CultureInfo.InvariantCulture, out cap)
                    || float.IsNaN(cap) || float.IsInfinity(cap) || cap <= 0f) cap = 20f;
                if (!float.TryParse(body.Substring(p1 + 1, p2 - p1 - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out essence)
                    || float.IsNaN(essence) || float.IsInfinity(essence)) essence = 20f;
                s_cap = Mathf.Max(1f, cap);
                s_essence = MagiaBeltRules.ClampEssence(essence, s_cap);
                string[] slotsRaw = body.Substring(p2 + 1).Split('|');
                MagiaBeltCatalog.Ensure();
                for (int i = 0; i < 7; i++)
                {
                    // A blob with fewer than seven slot entries leaves the missing slots empty
                    // instead of failing. Entries after the seventh are ignored.
                    if (i >= slotsRaw.Length) { s_slots[i] = new Slot { Rune = -1, EffectId = "", On = false }; continue; }
                    string[] f = slotsRaw[i].Split(',');
                    int r = -1; string id = ""; bool on = false;
                    // If the rune field does not parse, TryParse leaves r at 0. Such a slot is
                    // then read as rune 0, not as empty.
                    if (f.Length >= 1) int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out r);
                    if (f.Length >= 2) id = f[1] ?? "";
                    if (f.Length >= 3) on = (f[2] == "1");
                    if (r < -1 || r >= 24) r = -1;
                    // A slot with no rune can hold neither an effect nor an on state, and a rune
                    // with no effect is always off.
                    if (r < 0) { id = ""; on = false; }
                    else if (!string.IsNullOrEmpty(id))
                    {
                        MagiaBeltEffectDef d = MagiaBeltCatalog.Get(id);
                        // Sowilo może odrzucić efekt przy wczytaniu; wtedy save trzeba przepisać.
                        bool drop927 = MagiaBeltSowilo927Rules.DropOnLoad(id, s_parseSaved927);
                        // A Sowilo drop makes the state dirty so the next Flush saves the blob
                        // without the dropped effect.
                        if (drop927) s_dirty = true;
                        // An effect that is unknown, belongs to another rune, has no hook or is
                        // dropped by Sowilo is cleared. The rune stays, so the slot keeps its rune
                        // but becomes empty and off.
                        if (d == null || (int)d.Rune != r || (int)d.Hook == (int)MagiaBeltHook.None || drop927)
                        {
                            // Nieznany/usunięty efekt, niezgodna runa, Hook=None lub odrzucony przez Sowilo:
                            // czyść slot, ostrzeż raz.
                            try
                            {
                                // The log key includes the effect id, so each dropped id is
                                // reported once and not on every load.
                                MagiaLog.Once(
                                    "pas.drop." + id,
                                    "0.40.688: Pas slot – odrzucono nieznany/usunięty efekt Id=" + id,
                                    LogLevel.Warning);
                            }
                            catch (Exception e) { MagiaLog.Site("MagiaBeltState.ParseDrop", e); }
                            id = ""; on = false;
                        }
                    }
                    else on = false;
                    s_slots[i] = new Slot { Rune = r, EffectId = id, On = on };
                }
                // Jeśli blob ma duplikaty efektów unikalnych, wyłącz nadmiarowe.
                SanitizeUniqueDuplicates();
                // Older than v2 blob → mark dirty so next Flush writes v2 forward.
                if (ver < SchemaVersion) s_dirty = true;
            }
            catch (Exception e)
            {
                // Any exception during parsing, including one from the catalog, resets to an empty
                // belt at 20/20. A partially parsed blob is never kept.
                WarnCorrupt(e.Message);
                for (int i = 0; i < 7; i++) s_slots[i] = new Slot { Rune = -1, EffectId = "", On = false };
                s_essence = 20f; s_cap = 20f;
            }
        }

        /// <summary>
        /// Only the first corruption reason in a load is logged. MagiaLog.Once also dedupes by its
        /// fixed key.
        /// </summary>
        private static void WarnCorrupt(string why)
        {
            if (s_corruptWarned) return;
            s_corruptWarned = true;
            try { MagiaLog.Once("pas.state.corrupt", "Pas MR_Pas629: uszkodzone dane (" + why + ") — reset do pustego pasa.", LogLevel.Warning); }
            catch (Exception e) { MagiaLog.Site("MagiaBeltState.WarnCorrupt", e); }
        }

        /// <summary>
        /// The first slot holding a unique effect keeps its state. Every later copy is switched off
        /// if it is on but stays in place. The first copy counts as seen even when it is off, so an
        /// off first copy and an on second copy end with both off.
        /// </summary>
        private static void SanitizeUniqueDuplicates()
        {
            HashSet<string> seen = new HashSet<string>();
            for (int i = 0; i < 7; i++)
            {
                Slot s = s_slots[i];
                if (string.IsNullOrEmpty(s.EffectId)) continue;
                MagiaBeltEffectDef d = MagiaBeltCatalog.Get(s.EffectId); if (d == null || !d.Unique) continue;
                if (!seen.Add(s.EffectId) && s.On) { s.On = false; s_slots[i] = s; s_dirty = true; }
            }
        }

        // Niezmienniki puli: każdy efekt należy do runy slotu, nie przekracza limitu
        // (4 dla zwykłych, 1 dla unikalnych), nie wskazuje Hook.None ani nieznanego id.
        internal static bool ValidatePool(Slot[] slots, out string err)
        {
            // Fails on the first slot that breaks a rule. Slots without a rune or without an
            // effect are skipped.
            err = null;
            Dictionary<string, int> counts = new Dictionary<string, int>(8);
            for (int i = 0; i < slots.Length; i++)
            {
                Slot s = slots[i];
                if (s.Rune < 0) continue;
                if (string.IsNullOrEmpty(s.EffectId)) continue;
                MagiaBeltEffectDef d = MagiaBeltCatalog.Get(s.EffectId);
                if (d == null) { err = "Nieznany efekt."; return false; }
                if ((int)d.Rune != s.Rune) { err = "Efekt spoza puli runy."; return false; }
                if ((int)d.Hook == (int)MagiaBeltHook.None) { err = "Efekt niedostępny."; return false; }
                int n; counts.TryGetValue(s.EffectId, out n);
                int cap = d.Unique ? 1 : 4;
                // Counts are per effect id across the whole array. For example, a fifth copy of a
                // normal effect has n = 4 and fails because 4 + 1 > 4, and a second copy of a
                // unique effect fails because 1 + 1 > 1.
                if (n + 1 > cap) { err = d.Unique ? "Wyjątkowy efekt tylko 1× na Pasie." : "Ten sam efekt max 4×."; return false; }
                counts[s.EffectId] = n + 1;
            }
            return true;
        }

        /// <summary>
        /// Changing a slot's rune always clears its effect and switches it off, because the old
        /// effect belongs to the old rune's pool. Setting the same rune again does nothing.
        /// </summary>
        internal static void SetRune(int slot, int rune)
        {
            if (!MagiaBeltRules.ValidSlot(slot)) return;
            EnsureLoaded();
            Slot cur = s_slots[slot]; if (cur.Rune == rune) return;
            cur.Rune = rune; cur.EffectId = ""; cur.On = false; s_slots[slot] = cur;
            s_dirty = true; BumpStats();
        }

        /// <summary>
        /// Passing null or "" clears the effect but keeps the rune and the current On flag. A
        /// non-empty id has to belong to the slot's rune and have a hook.
        /// </summary>
        internal static bool SetEffect(int slot, string effectId, out string err)
        {
            err = null;
            if (!MagiaBeltRules.ValidSlot(slot)) { err = "Zły slot."; return false; }
            EnsureLoaded();
            Slot cur = s_slots[slot];
            if (cur.Rune < 0) { err = "Najpierw wybierz runę."; return false; }
            if (!string.IsNullOrEmpty(effectId))
            {
                MagiaBeltEffectDef d = MagiaBeltCatalog.Get(effectId);
                if (d == null || (int)d.Rune != cur.Rune) { err = "Efekt nie z puli tej runy."; return false; }
                if ((int)d.Hook == (int)MagiaBeltHook.None) { err = "Efekt niedostępny."; return false; }
            }
            // The pool is checked on a copy that includes the other six slots, so limits on
            // duplicates and unique effects count the whole belt before anything is changed.
            Slot[] tmp = (Slot[])s_slots.Clone();
            tmp[slot] = new Slot { Rune = cur.Rune, EffectId = effectId ?? "", On = cur.On };
            string why; if (!ValidatePool(tmp, out why)) { err = why; return false; }
            s_slots[slot] = tmp[slot];
            s_dirty = true; BumpStats(); return true;
        }

        internal static void Toggle(int slot)
        {
            if (!MagiaBeltRules.ValidSlot(slot)) return;
            EnsureLoaded();
            // Slots with no rune or no effect cannot be toggled.
            Slot s = s_slots[slot]; if (s.Rune < 0 || string.IsNullOrEmpty(s.EffectId)) return;
            s.On = !s.On; s_slots[slot] = s; s_dirty = true; BumpStats();
            // The log key includes the slot index, so the first toggle of each slot is logged
            // once.
            try { MagiaLog.Once("692-rune.toggle." + slot, "[692-rune] toggle slot=" + slot + " id=" + s.EffectId + " on=" + s.On + " selected=" + s_selected, LogLevel.Warning); }
            catch (Exception e) { MagiaLog.Site("692-rune.toggle", e); }
        }

        internal static void Swap(int a, int b)
        {
            if (!MagiaBeltRules.ValidSlot(a) || !MagiaBeltRules.ValidSlot(b) || a == b) return;
            // Moves the whole slot, including its On state. The pool does not need checking,
            // because a swap changes neither the counts nor the rune of any effect.
            EnsureLoaded(); Slot t = s_slots[a]; s_slots[a] = s_slots[b]; s_slots[b] = t; s_dirty = true; BumpStats();
        }

        // Czyści slot i od razu zapisuje customData.
        internal static void ClearSlot(int slot)
        {
            if (!MagiaBeltRules.ValidSlot(slot)) return;
            EnsureLoaded();
            // Refused while awaiting a blob, because the immediate Flush that follows would be
            // skipped and the cleared slot would be replaced when the real blob loads.
            if (s_awaitingBlob) return;
            s_slots[slot] = new Slot { Rune = -1, EffectId = "", On = false };
            s_dirty = true; BumpStats(); Flush();
        }

        // ===================== HOOK AGGREGATES =====================

        // Suma efektów danego hooka (czysto stat); domyślnie tylko on=true.
        internal static float SumHook(MagiaBeltHook hook, bool onlyOn = true)
        {
            // With onlyOn false, switched-off effects are counted too. This gives the value the
            // belt would have if everything were on.
            EnsureLoaded(); MagiaBeltHookRegistry.Ensure();
            float sum = 0f;
            for (int i = 0; i < 7; i++)
            {
                Slot s = s_slots[i];
                if (onlyOn && !s.On) continue;
                if (string.IsNullOrEmpty(s.EffectId)) continue;
                MagiaBeltHook h; float v;
                if (!MagiaBeltHookRegistry.TryGetStat(s.EffectId, out h, out v)) continue;
                if (h != hook) continue;
                MagiaBeltEffectDef d = MagiaBeltCatalog.Get(s.EffectId);
                // Resist and DamagePct values are added only when MagiaBeltFilters.FlatSumHook
                // accepts the definition. Effects with a Filter are summed per context by
                // FilteredResistMul and FilteredDamageBonus.
                if ((hook == MagiaBeltHook.Resist || hook == MagiaBeltHook.DamagePct) && !MagiaBeltFilters.FlatSumHook(d)) continue; // filtered hooks helper only
                sum += v;
                MagiaPasProbe.Asked(s.EffectId);
            }
            return sum;
        }

        // ============================================================
        // Jedna pętla po slotach zbiera wszystkie sumy hooków.
        // ============================================================
        internal static void SumAllHooks(out float hp, out float stam, out float carry, out float speed,
            out float regen, out float resist, out float dmg)
        {
            float unusedFall;
            // The fall-damage total is worked out but thrown away, for callers that do not use it.
            SumAllHooks(out hp, out stam, out carry, out speed, out regen, out resist, out dmg, out unusedFall);
        }

        // Wariant z FallDamage; pozostałe hooki są pomijane.
        internal static void SumAllHooks(out float hp, out float stam, out float carry, out float speed,
            out float regen, out float resist, out float dmg, out float fall)
        {
            // A single pass fills all eight totals. Unlike SumHook, only switched-on slots are
            // counted.
            EnsureLoaded(); MagiaBeltHookRegistry.Ensure();
            hp = stam = carry = speed = regen = resist = dmg = fall = 0f;
            for (int i = 0; i < 7; i++)
            {
                Slot s = s_slots[i];
                if (!s.On) continue;
                if (string.IsNullOrEmpty(s.EffectId)) continue;
                MagiaBeltHook h; float v;
                if (!MagiaBeltHookRegistry.TryGetStat(s.EffectId, out h, out v)) continue;
                // This is worked out before the switch so that Resist and DamagePct follow the
                // same flat-sum rule as in SumHook.
                bool flat = MagiaBeltFilters.FlatSumHook(MagiaBeltCatalog.Get(s.EffectId));
                MagiaPasProbe.Asked(s.EffectId);
                switch (h)
                {
                    case MagiaBeltHook.MaxHp: hp += v; break;
                    case MagiaBeltHook.MaxStamina: stam += v; break;
                    case MagiaBeltHook.Carry: carry += v; break;
                    case MagiaBeltHook.Speed: speed += v; break;
                    case MagiaBeltHook.HpRegen: regen += v; break;
                    case MagiaBeltHook.Resist: if (flat) resist += v; break;
                    case MagiaBeltHook.DamagePct: if (flat) dmg += v; break;
                    case MagiaBeltHook.FallDamage: fall += v; break;
                }
            }
        }

        /// <summary>
        /// Runs the full aggregate loop and keeps only the fall total, so it also calls
        /// MagiaPasProbe.Asked for each counted effect.
        /// </summary>
        internal static float SumFallDamage()
        {
            float fall; float a, b, c, d, e, f, g;
            SumAllHooks(out a, out b, out c, out d, out e, out f, out g, out fall);
            return fall;
        }

        // Mnożnik obrażeń przychodzących z hooków Resist (min 0.05). Liczą się tylko efekty
        // z filtrem, który pasuje do kontekstu (MagiaBeltFilters.ResistFilterOk).
        internal static float FilteredResistMul(bool hasFire, bool hasFrost, bool hasPoison,
            bool hasPhysical, bool undeadNear, bool lowHp)
        {
            // Reductions from matching filtered Resist effects add up, are capped at 0.95, and are
            // returned as a multiplier. For example, 0.6 + 0.5 = 1.1 is capped to 0.95 and gives
            // 0.05. No match gives 1.
            EnsureLoaded();
            float reduction = 0f;
            for (int i = 0; i < 7; i++)
            {
                Slot s = s_slots[i];
                if (!s.On) continue;
                if (string.IsNullOrEmpty(s.EffectId)) continue;
                MagiaBeltEffectDef d = MagiaBeltCatalog.Get(s.EffectId);
                if (d == null || d.Hook != MagiaBeltHook.Resist) continue;
                // Effects without a filter are left out here, so their value is not counted twice
                // on top of the flat sums.
                if (d.Filter == MagiaBeltFilter.None) continue;
                if (!MagiaBeltFilters.ResistFilterOk(d.Filter, hasFire, hasFrost, hasPoison,
                    hasPhysical, undeadNear, lowHp)) continue;
                reduction += d.HookValue;
                MagiaPasProbe.Fired(s.EffectId);
            }
            if (reduction <= 0f) return 1f;
            if (reduction > 0.95f) reduction = 0.95f;
            return 1f - reduction;
        }

        // DamagePct bonus for outgoing damage. Filter-aware.
        internal static float FilteredDamageBonus(bool undead, bool shadowFoe, bool wet,
            bool hitHasFire, out float procCost)
        {
            // Adds the HookValue of every switched-on DamagePct effect whose filter fits the
            // target and the hit, without a cap. procCost returns the summed per-proc cost of
            // those effects. This method spends nothing.
            EnsureLoaded();
            procCost = 0f; float bonus = 0f;
            for (int i = 0; i < 7; i++)
            {
                Slot s = s_slots[i];
                if (!s.On) continue;
                if (string.IsNullOrEmpty(s.EffectId)) continue;
                MagiaBeltEffectDef d = MagiaBeltCatalog.Get(s.EffectId);
                if (d == null || d.Hook != MagiaBeltHook.DamagePct) continue;
                if (d.Filter == MagiaBeltFilter.None) continue;
                if (!MagiaBeltFilters.AttackFilterOk(d.Filter, undead, shadowFoe, wet)) continue;
                if (!MagiaBeltFilters.AttackFireOk(d.Filter, hitHasFire)) continue;
                bonus += d.HookValue;
                MagiaPasProbe.Fired(s.EffectId);
                if (d.CostKind == MagiaBeltCostKind.PerProc) procCost += d.Cost;
            }
            return bonus;
        }

        // Per-proc koszt włączonych efektów FallDamage.
        internal static float FallProcCostActive()
        {
            // Adds the per-proc costs of switched-on FallDamage effects without checking any
            // filter.
            EnsureLoaded();
            float c = 0f;
            for (int i = 0; i < 7; i++)
            {
                Slot s = s_slots[i];
                if (!s.On) continue;
                if (string.IsNullOrEmpty(s.EffectId)) continue;
                MagiaBeltEffectDef d = MagiaBeltCatalog.Get(s.EffectId);
                if (d == null || d.Hook != MagiaBeltHook.FallDamage) continue;
                if (d.CostKind != MagiaBeltCostKind.PerProc) continue;
                c += d.Cost;
            }
            return c;
        }

        internal static float DrainPerMin(bool onlyOn)
        {
            // Only effects whose cost is charged per minute and that have a hook are counted, and
            // each cost is scaled by MagiaBeltRules.ScalePerMin. With onlyOn false, the result is
            // what the whole belt would cost.
            EnsureLoaded();
            float total = 0f;
            for (int i = 0; i < 7; i++)
            {
                Slot s = s_slots[i];
                if (onlyOn && !s.On) continue;
                MagiaBeltEffectDef d = MagiaBeltCatalog.Get(s.EffectId);
                if (d == null || d.CostKind != MagiaBeltCostKind.PerMin) continue;
                if (d.Hook == MagiaBeltHook.None) continue; // scripts no longer drain
                if (d.Id == "Light_1")
                {
                    // The cost of Light_1 is also multiplied by the Sowilo night multiplier. A
                    // multiplier of zero or less means it costs nothing for now.
                    float lightMul = MagiaBeltSowiloRules.NightBillMul(MagiaBeltSowiloRules.NightBillFactor);
                    if (lightMul <= 0f) continue; // Sowilo day satisfied
                    total += MagiaBeltRules.ScalePerMin(d.Cost) * lightMul;
                    continue;
                }
                total += MagiaBeltRules.ScalePerMin(d.Cost);
            }
            return total;
        }

        /// <summary>
        /// Turns the per-minute drain into a per-frame amount. For example, 6 per minute with dt
        /// 0.5 gives 6 × 0.5 / 60 = 0.05 essence. The order matters: the method first checks
        /// whether draining is allowed and returns early if not.
        /// </summary>
        internal static void TickDrain(float dt)
        {
            EnsureLoaded();
            if (s_awaitingBlob) return; // nie pobieraj przed pierwszą synchronizacją
            if (MagiaPasProbe.Active) return; // info-only — nie drain esencji
            // Nie pobieraj esencji podczas medytacji, ochrony ładowania kamienia ani przy otwartym panelu.
            if (MagiaEnergyMeditation.WantSit || MagiaPasStoneCharge.MedProtectActive
                || MagiaEnchantPanel.IsOpen || MagiaEnchantPanel.BlocksMenu) return;
            float perMin = DrainPerMin(true);
            if (perMin <= 0f || dt <= 0f) return;
            float amount = perMin * (dt / 60f);
            if (amount <= 0f) return;
            if (s_essence <= 0f) { ShutOffAll(); return; }
            s_essence = MagiaBeltRules.ClampEssence(s_essence - amount, s_cap);
            s_dirty = true;
            // Powiadom autorytet esencji o zużyciu.
            try { MagiaPasEssenceAuth.NotifyDrain(s_essence); }
            catch (Exception e) { MagiaLog.Site("MagiaBeltState.TickDrainAuth", e); }
            if (s_essence <= 0.0001f) ShutOffAll();
        }

        // Wariant dla kosztów proc; fallback gdy brak definicji efektu.
        internal static bool TrySpendProcFor(MagiaBeltEffectDef d, float fallback = 0f)
        {
            // When there is no definition, the fallback cost is charged and nothing is reported to
            // the probe.
            bool paid = TrySpendProc(d != null ? d.Cost : fallback);
            if (paid && d != null) MagiaPasProbe.Fired(d.Id);
            return paid;
        }

        // Koszt proc płacony przez autorytet esencji; przy braku esencji wyłącza wszystkie efekty.
        internal static bool TrySpendProc(float cost)
        {
            // Zero or negative costs, and probe mode, always succeed without spending anything.
            EnsureLoaded();
            if (cost <= 0f) return true;
            if (MagiaPasProbe.Active) return true; // info-only
            // The 0.0001 tolerance lets a cost equal to the remaining essence pass despite float
            // rounding. For example, essence 3 covers a cost of 3.00005.
            if (s_essence + 0.0001f < cost)
            {
                if (s_essence <= 0.0001f) ShutOffAll();
                return false;
            }
            // This method does not reduce s_essence itself. The spend goes through
            // MagiaPasEssenceAuth.RequestSpend, and on every path the belt is switched off if the
            // local essence is at or near zero.
            if (!MagiaPasEssenceAuth.RequestSpend(cost)) { if (s_essence <= 0.0001f) ShutOffAll(); return false; }
            if (s_essence <= 0.0001f) ShutOffAll();
            return true;
        }

        internal static void ShutOffAll()
        {
            bool changed = false;
            // Only the On flags change. Runes and effects stay, so the player can switch effects
            // back on after refilling.
            for (int i = 0; i < 7; i++) if (s_slots[i].On) { Slot s = s_slots[i]; s.On = false; s_slots[i] = s; changed = true; }
            if (changed) { s_dirty = true; BumpStats(); }
        }

        internal static float ProcCostActive()
        {
            // Counts switched-on per-proc effects that MagiaBeltHookRegistry.AttackProcApplies
            // accepts. These are the ones charged for attacks, unlike FilteredDamageBonus, which
            // checks the target context.
            EnsureLoaded(); MagiaBeltHookRegistry.Ensure();
            float c = 0f;
            for (int i = 0; i < 7; i++)
            {
                Slot s = s_slots[i];
                if (!s.On) continue;
                if (string.IsNullOrEmpty(s.EffectId)) continue;
                MagiaBeltEffectDef d = MagiaBeltCatalog.Get(s.EffectId);
                if (d == null || d.CostKind != MagiaBeltCostKind.PerProc) continue;
                if (!MagiaBeltHookRegistry.AttackProcApplies(d)) continue;
                c += d.Cost;
            }
            return c;
        }

        // ===================== ESENCJA =====================

        internal static void AddEssence(float amount)
        {
            EnsureLoaded();
            // Ignored while awaiting a blob, because a later load would overwrite the added amount
            // anyway.
            if (s_awaitingBlob) return; // czekaj na wczytanie zapisu
            s_essence = MagiaBeltRules.ClampEssence(s_essence + amount, s_cap);
            s_dirty = true;
        }

        /// <summary>
        /// Counts whole crystals that fit, each worth 1 essence, with a 0.0001 tolerance. For
        /// example, cap 20 and essence 17.4 give a room of 2.6, floored to 2. A room of 0.99995
        /// still counts as 1.
        /// </summary>
        internal static int RoomForCrystals()
        {
            EnsureLoaded();
            float unit = 1f;
            if (unit <= 0f) return 0;
            float room = s_cap - s_essence;
            if (room < unit - 0.0001f) return 0;
            return (int)Math.Floor(room / unit + 0.0001f);
        }

        /// <summary>
        /// Returns null when pouring is possible. Otherwise it returns the first reason that blocks
        /// it, checked in the same order as TryPourFromInventory.
        /// </summary>
        internal static string PourBlockReason(Player p)
        {
            EnsureLoaded();
            if (p == null) return "brak gracza";
            if (s_awaitingBlob) return "ładuję pas…";
            if (MagiaEnchantLevels.EssenceCount(p) <= 0) return "brak Esencji";
            if (RoomForCrystals() <= 0) return "pas pełny";
            return null;
        }

        // Przelanie Esencji z ekwipunku do pasa. Esencję dopisuje autorytet (RequestPour);
        // gdy to się nie uda, dopisujemy ją lokalnie.
        internal static bool TryPourFromInventory(Player p, bool fillToCap, out string err)
        {
            err = null;
            EnsureLoaded();
            // Only the local player's inventory may be used, because the belt state belongs to the
            // local player.
            if (p == null || Player.m_localPlayer == null || p != Player.m_localPlayer) { err = "tylko lokalny gracz"; return false; }
            if (s_awaitingBlob) { err = "ładuję pas…"; return false; }
            int have = MagiaEnchantLevels.EssenceCount(p);
            int room = RoomForCrystals();
            if (have <= 0) { err = "brak Esencji w ekwipunku"; return false; }
            if (room <= 0) { err = "pas pełny"; return false; }
            // Filling to the cap takes as many crystals as both the inventory and the belt allow.
            // For example, holding 5 with room for 2 takes 2. Otherwise exactly one crystal is
            // taken.
            int n = fillToCap ? Math.Min(have, room) : 1;
            if (n < 1) { err = "pas pełny"; return false; }
            // The items are removed before essence is credited.
            if (!MagiaEnchantLevels.TakeEssence(p, n)) { err = "nie udało się zabrać Esencji"; return false; }
            try { MagiaPasEssenceAuth.RequestPour(n); }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBeltState.TryPourAuth", e);
                // If the authority request throws, the crystals already taken are credited locally
                // and saved right away, so they are not lost.
                AddEssence(n * 1f);
                Flush();
            }
            err = null; return true;
        }

        // ===== test helpers =====
        internal static void SetEssenceForTest(float v, float cap)
        {
            // Marks the state loaded and dirty without reading customData, and goes through the
            // same cap and clamp rules as Parse.
            s_cap = Mathf.Max(1f, cap);
            s_essence = MagiaBeltRules.ClampEssence(v, s_cap);
            s_dirty = true; s_loaded = true;
        }

        internal static Slot[] SnapshotSlots()
        {
            EnsureLoaded();
            // Returns a copy, so a caller that changes it leaves the live belt untouched.
            // RestoreSlots takes this back.
            return (Slot[])s_slots.Clone();
        }

        // Przywraca sloty (runy/efekty/przełączniki) bez esencji i capu.
        internal static void RestoreSlots(Slot[] k)
        {
            // Ignored unless exactly seven slots are given. Slots are copied without the pool
            // being checked, then saved right away. The Flush is skipped while awaiting a blob.
            if (k == null || k.Length != s_slots.Length) return;
            for (int i = 0; i < k.Length; i++) s_slots[i] = k[i];
            s_dirty = true; BumpStats(); Flush();
        }

        // Test: ustaw runę + efekt tylko w slocie 0, reszta pusta; efekt włączony.
        internal static bool PutOnlyForTest(int rune, string effectId, out string err)
        {
            EnsureLoaded();
            // Clears all slots without setting the dirty flag. Only a successful SetEffect marks
            // the state dirty.
            for (int i = 0; i < s_slots.Length; i++) s_slots[i] = new Slot { Rune = -1, EffectId = "", On = false };
            s_slots[0] = new Slot { Rune = rune, EffectId = "", On = false };
            BumpStats();
            if (string.IsNullOrEmpty(effectId)) { err = null; return true; }
            // Goes through the normal SetEffect checks, so an effect that does not belong to the
            // given rune fails and leaves slot 0 with the rune but no effect.
            bool ok = SetEffect(0, effectId, out err);
            if (!ok) return false;
            Slot cur = s_slots[0]; cur.On = true; s_slots[0] = cur;
            BumpStats(); return true;
        }

        /// <summary>
        /// Storing null saves "".
        /// </summary>
        internal static string LastScript { get { return s_scriptBlob; } set { s_scriptBlob = value ?? ""; } }

        // Autorytatywna wartość esencji od hosta/właściciela.
        internal static void ApplyAuthoritativeEssence(float v)
        {
            EnsureLoaded();
            // The incoming value is clamped to the current cap. If the cap changes too, call
            // SetCapAuthoritative first so the essence is not clamped against the old cap.
            s_essence = MagiaBeltRules.ClampEssence(v, s_cap);
            s_dirty = true;
        }

        // Autorytatywny cap; bieżąca esencja przycięta do nowego capu.
        internal static void SetCapAuthoritative(float cap)
        {
            // Caps that are zero, negative, NaN or infinite are ignored. Unlike Parse, values
            // between 0 and 1 are accepted as they are.
            if (cap <= 0f || float.IsNaN(cap) || float.IsInfinity(cap)) return;
            s_cap = cap;
            s_essence = MagiaBeltRules.ClampEssence(s_essence, s_cap);
            s_dirty = true;
        }

        internal static void MarkEssenceAuthMigrated()
        {
            // Runs only once. It writes MR_PasEssAuthV1 = "1" straight into customData without
            // waiting for Flush, and LoadFrom reads it back on the next load.
            if (s_essAuthMigrated) return;
            s_essAuthMigrated = true;
            try
            {
                Player p = Player.m_localPlayer;
                if (p != null && p.m_customData != null)
                    p.m_customData["MR_PasEssAuthV1"] = "1";
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltState.MarkEssenceAuthMigrated", e); }
        }

        internal static void ResetForTests()
        {
            for (int i = 0; i < 7; i++) s_slots[i] = new Slot { Rune = -1, EffectId = "", On = false };
            s_essence = 20f; s_cap = 20f;
            // Leaves the state loaded with player ID 0. Any later EnsureLoaded for a player with a
            // different ID will therefore reload from that player's customData.
            s_loaded = true; s_pid = 0; s_dirty = false; s_statsRev = 0; s_selected = 0;
            s_scriptBlob = ""; s_corruptWarned = false; s_awaitingBlob = false; s_rawSeen = "";
            s_essAuthMigrated = false;
            MagiaBeltHookRegistry.ResetForTests();
        }
    }
}
