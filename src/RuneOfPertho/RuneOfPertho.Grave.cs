/*
 * Lets the player jump to one of their own death pins on the minimap instead of using the respawn
 * row. Refresh reads the minimap's private pin list and keeps Death pins not yet recorded as used
 * in the player's per-world custom data. It sorts them and renders the Head and Rows text for the
 * HUD, while Scroll moves the selection between these pins and a trailing respawn row kept in
 * PerthoState.Mode. Refusal collects blocking conditions, and Go teleports, records the pin as
 * used, starts the cooldown and removes matching pins. Tick then follows the jump until arrival
 * and reports whether the player's tombstone is nearby.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfPertho
{
    /// <summary>
    /// v0.42.202 — POWRÓT DO GROBU zamiast Odrodzenia (Pertho).
    /// Znaki śmierci są na mapie (imiona „Dzień N”). Kółko wybiera znak, LPM przenosi na ten punkt.
    /// Po skoku znak znika i tam nie wracasz drugi raz.
    /// </summary>
    internal static class PerthoGrave
    {
        // ---- konfiguracja ---------------------------------------------------
        internal static ConfigEntry<bool> OnCfg;
        /// <summary>
        /// Both stay null until Bind runs, so the getters below fall back to built-in defaults.
        /// </summary>
        internal static ConfigEntry<float> CostCfg, CooldownCfg;

        /// <summary>
        /// An unbound config counts as enabled, so the mode is on even before Bind.
        /// </summary>
        internal static bool On { get { return OnCfg == null || OnCfg.Value; } }
        /// <summary>
        /// Negative values clamp to zero, and without a bound entry the cost is 120.
        /// </summary>
        internal static float Cost { get { return CostCfg != null ? Mathf.Max(0f, CostCfg.Value) : 120f; } }
        internal static float CooldownSec
        {
            // Clamped at zero like Cost, with 480 seconds as the default.
            get { return CooldownCfg != null ? Mathf.Max(0f, CooldownCfg.Value) : 480f; }
        }

        internal static void Bind(ConfigFile cfg)
        {
            var adminAttr = new ConfigurationManagerAttributes { IsAdminOnly = true };
            OnCfg = cfg.Bind("0 - Ksiega Run", "PerthoPowrotDoGrobuV1", true,
                new ConfigDescription("0.42.202: Pertho – Powrót do grobu zamiast Reanimacji: kółko wybiera znacznik śmierci z mapy („Dzień N”), lewy przycisk przenosi cię na to miejsce. Po skoku znacznik znika i tam nie wrócisz drugi raz. Nie przy rudzie, w locie, na statku, przy zablokowanych portalach i w próbie Odyna „odzyskaj nagrobek”. false = tryb wyłączony (Odrodzenie bez zmian).", null, adminAttr));
            CostCfg = cfg.Bind("0 - Ksiega Run", "PerthoPowrotDoGrobuKosztV1", 120f,
                new ConfigDescription("0.42.202: Pertho – koszt Powrotu do grobu: tyle Y z przepływu (bez przepływu tyle eitru).", new AcceptableValueRange<float>(0f, 2000f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            CooldownCfg = cfg.Bind("0 - Ksiega Run", "PerthoPowrotDoGrobuOdnowienieV1", 480f,
                new ConfigDescription("0.42.202: Pertho – odnowienie Powrotu do grobu w sekundach (480 = 8 minut).", new AcceptableValueRange<float>(0f, 7200f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        // ---- stan per-świat (customData gracza; odporne na zdjęcie runy) ----
        private static long WorldUid()
        {
            // Returns 0 when there is no network instance or world, and Data and Go treat 0 as "no
            // world", so they neither read nor write.
            try { World w = ZNet.instance != null ? ZNet.instance.GetWorld() : null; return w != null ? w.m_uid : 0L; }
            catch (Exception ex) { MagiaLog.Site("PerthoGrave.WorldUid", ex); return 0L; }
        }

        private static long NowUtc()
        {
            // Stored cooldown ends are compared against this, so they use wall-clock Unix seconds
            // rather than session time.
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private static string Data(Player p, string prefix)
        {
            // The key is the prefix followed by the world uid, so each world keeps its own used
            // list and cooldown.
            long w = WorldUid();
            if (p == null || p.m_customData == null || w == 0L) return null;
            string v;
            return p.m_customData.TryGetValue(prefix + w.ToString(), out v) ? v : null;
        }

        internal static float CooldownLeft(Player p)
        {
            // The stored value is the Unix second at which the cooldown ends, as Go writes it; a
            // missing or unparsable value means zero seconds left.
            string raw = Data(p, "PerthoGrobOdnowienieV1.");
            long u;
            if (raw == null || !long.TryParse(raw, out u)) return 0f;
            return MagiaPerthoGraveRules.CooldownLeft(u, NowUtc());
        }

        // ---- lista znaków (z mapy; czyszczone, gdy zniknie pin / zmieni się świat)
        internal static readonly List<Entry> Graves = new List<Entry>();
        /// <summary>
        /// Rebuilt by Build on every Refresh or Scroll and passed to the list HUD as the header and
        /// grave rows.
        /// </summary>
        internal static string Head = "";
        internal static string Rows = "";

        internal sealed class Entry
        {
            internal Vector3 Pos;
            internal int Day;        // dzień odczytany z imienia pina
            internal string Label;   // etykieta „Dzień N”
            /// <summary>
            /// Horizontal (XZ) distance from the player at the time of the last Refresh.
            /// </summary>
            internal float Dist;
            internal Minimap.PinData Pin;
        }

        /// <summary>
        /// Filled lazily by Refresh; Go reads it without resolving it again.
        /// </summary>
        private static FieldInfo s_pins;

        internal static void Refresh(Player p, bool force)
        {
            if (p == null) return;
            // Unforced calls rebuild at most every 0.5 s, measured in unscaled time so the
            // throttle still advances when the game's time scale is zero.
            if (!force && Time.unscaledTime < s_nextRefresh) return;
            s_nextRefresh = Time.unscaledTime + 0.5f;
            // Cleared before the try block, so an exception leaves an empty list rather than stale
            // entries.
            Graves.Clear();
            try
            {
                Minimap mm = Minimap.instance;
                if (mm != null)
                {
                    if (s_pins == null) s_pins = AccessTools.Field(typeof(Minimap), "m_pins");
                    var pins = s_pins != null ? s_pins.GetValue(mm) as List<Minimap.PinData> : null;
                    // The used records are parsed once per refresh from the current world's data.
                    List<float[]> used = MagiaPerthoGraveRules.ParseUsed(Data(p, "PerthoGrobUzytyV1."));
                    Vector3 from = p.transform.position;
                    if (pins != null)
                        for (int i = 0; i < pins.Count; i++)
                        {
                            Minimap.PinData pd = pins[i];
                            if (pd == null || pd.m_type != Minimap.PinType.Death) continue;
                            int day = MagiaPerthoGraveRules.Day(pd.m_name);
                            // Skips pins whose position and day match a used record, so a visited
                            // grave stays hidden even if its pin is still on the map.
                            if (MagiaPerthoGraveRules.IsUsed(used, pd.m_pos.x, pd.m_pos.z, day)) continue;
                            Graves.Add(new Entry { Pos = pd.m_pos, Day = day, Label = MagiaPerthoGraveRules.Label(day), Dist = Utils.DistanceXZ(from, pd.m_pos), Pin = pd });
                        }
                    Graves.Sort(delegate(Entry a, Entry b)
                    {
                        // Newest day first, then nearest first; for example day 5 at 40 m, day 7
                        // at 300 m and day 5 at 10 m sort as 7, 5 at 10 m, 5 at 40 m.
                        return a.Day != b.Day ? b.Day.CompareTo(a.Day) : a.Dist.CompareTo(b.Dist);
                    });
                }
            }
            catch (Exception ex) { MagiaLog.Site("PerthoGrave.Refresh", ex); }
            // zachowaj wybrany znak między odświeżeniami, jeśli wciąż jest
            if (s_haveSel)
            {
                // Sort order shifts as the player moves, so the previous choice is found again by
                // position rather than by index.
                int keep = -1;
                float best = float.MaxValue;
                for (int i = 0; i < Graves.Count; i++)
                {
                    float d = Utils.DistanceXZ(Graves[i].Pos, s_selPos);
                    if (d < best) { best = d; keep = i; }
                }
                // A pin counts as the same only within 0.15 m; otherwise Sel keeps its old index.
                if (keep >= 0 && best <= 0.15f) Sel = keep;
            }
            // With an empty list Sel becomes 0 and Selected returns null.
            if (Sel > Graves.Count - 1) Sel = Mathf.Max(0, Graves.Count - 1);
            if (Sel < 0) Sel = 0;
            if (Graves.Count > 0) { s_selPos = Graves[Sel].Pos; s_haveSel = true; }
            Build(p);
        }

        private static Vector3 s_selPos;
        private static bool s_haveSel;
        internal static int Sel;
        private static float s_nextRefresh;

        /// <summary>
        /// Null whenever the list is empty or Sel is out of range.
        /// </summary>
        internal static Entry Selected { get { return Graves.Count > 0 && Sel >= 0 && Sel < Graves.Count ? Graves[Sel] : null; } }

        /// <summary>Przesuwa wybór o notch kroków między znakami a wierszem Odrodzenia.</summary>
        internal static void Scroll(Player p, int notch)
        {
            Refresh(p, true);
            // Index n stands for the respawn row after the graves, and with no graves it is still
            // 1.
            int n = Math.Max(1, Graves.Count);   // sztuczny „wiersz” Odrodzenia na końcu
            // While the respawn row is active, movement starts from n instead of the remembered
            // grave index.
            int act = PerthoState.Mode == 1 ? n : Sel;
            int next = MagiaPerthoGraveRules.Move(act, Graves.Count, notch);
            // Any result at or past n selects respawn and leaves Sel untouched, so stepping back
            // returns to the same grave.
            if (next >= n)
            {
                PerthoState.Mode = 1;
            }
            else
            {
                PerthoState.Mode = 0;
                Sel = next;
                if (Graves.Count > 0) { s_selPos = Graves[Sel].Pos; s_haveSel = true; }
            }
            Build(p);
        }

        private static void Build(Player p)
        {
            // When the respawn row is active, the grave rows are drawn without the marker.
            bool weSel = PerthoState.Mode != 1;
            float cd = CooldownLeft(p);
            Entry sel = Selected;
            string head;
            // Precedence: disabled, then no pins, then a cooldown over half a second, then the
            // selected pin's label and distance.
            if (!On)
                head = "  <color=#FF9A7A>wyłączony</color>";
            else if (Graves.Count == 0)
                head = "  <color=#D8CCB4>brak znaków śmierci</color>";
            else if (cd > 0.5f)
                head = "  <color=#FF9A7A>odnowi się za " + MagiaPerthoGraveRules.Time(cd) + "</color>";
            else
                head = sel != null ? "  <color=#B8FF7A>" + sel.Label + " · " + MagiaPerthoGraveRules.Dist(sel.Dist) + "</color>" : "";
            Head = "<color=#C9A227>◆</color>  <b>Powrót do grobu</b>" + head;

            // The cost unit follows PerthoState.FlowMode.
            string unit = PerthoState.FlowMode ? " Y" : " eitru";
            var sb = new System.Text.StringBuilder();
            sb.Append(weSel ? "<color=#FFE08A><b>" : "<color=#D8CCB4>").Append("Powrót do grobu").Append(weSel ? "</b>" : "")
              .Append("  ").Append(Mathf.RoundToInt(Cost)).Append(unit).Append("</color>");
            // At most four grave rows are shown, and WindowStart picks the first one so the
            // selection stays visible.
            int vis = 4;
            int start = MagiaPerthoGraveRules.WindowStart(Sel, Graves.Count, vis);
            int end = Math.Min(Graves.Count, start + vis);
            // An ellipsis row above or below signals that graves are hidden outside the window.
            if (start > 0) sb.Append("\n<color=#777777>   …</color>");
            for (int i = start; i < end; i++)
            {
                bool marked = weSel && i == Sel;
                sb.Append('\n').Append(marked ? "<color=#FFE08A><b>   ▶ " : "<color=#D8CCB4>      ")
                  .Append(Graves[i].Label).Append(" · ").Append(MagiaPerthoGraveRules.Dist(Graves[i].Dist))
                  .Append(marked ? "</b>" : "").Append("</color>");
            }
            if (end < Graves.Count) sb.Append("\n<color=#777777>   …</color>");
            Rows = sb.ToString();
        }
        /// <summary>Dlaczego Powrót do grobu do znaku nie zadziała (warunek składany z MagiaPerthoGraveRules.Check).</summary>
        internal static string Refusal(Player p, Entry e)
        {
            if (p == null) return "Przejście się nie udało.";
            // The defaults let a failing probe block nothing, and each probe has its own try, so
            // one failure only logs and keeps its default.
            bool noPortal = false, teleportable = true, flying = false, shipBusy = false, odin = false, busy = false;
            try { noPortal = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals); }
            catch (Exception ex) { MagiaLog.Site("PerthoGrave.NoPortals", ex); }
            try { teleportable = p.IsTeleportable(); }
            catch (Exception ex) { MagiaLog.Site("PerthoGrave.Teleportable", ex); }
            // Any state off the ground that is neither swimming nor in water counts as flying, a
            // mid-air jump included.
            try { flying = RuneOfRaidho.RaidhoCloudFlight.Busy || p.IsDebugFlying() || (!p.IsOnGround() && !p.IsSwimming() && !p.InWater()); }
            catch (Exception ex) { MagiaLog.Site("PerthoGrave.Flying", ex); }
            try { shipBusy = p.GetStandingOnShip() != null || p.IsAttachedToShip() || p.GetControlledShip() != null; }
            catch (Exception ex) { MagiaLog.Site("PerthoGrave.Ship", ex); }
            try { odin = MagiaRuniczna.MagiaOdyn.TombRecoverActive(); }
            catch (Exception ex) { MagiaLog.Site("PerthoGrave.Odin", ex); }
            // s_going blocks a second jump until Tick finishes the current one.
            try { busy = s_going || p.IsTeleporting() || p.IsDead(); }
            catch (Exception ex) { MagiaLog.Site("PerthoGrave.Busy", ex); }
            // Re-checks the used records directly instead of trusting the list filter; a null
            // entry gives false here, and the null is passed to Check separately.
            bool used = e != null && MagiaPerthoGraveRules.IsUsed(MagiaPerthoGraveRules.ParseUsed(Data(p, "PerthoGrobUzytyV1.")), e.Pos.x, e.Pos.z, e.Day);
            float cd = CooldownLeft(p);
            // Check combines all the flags, and Why turns its result into the message, receiving
            // the remaining cooldown as well.
            return MagiaPerthoGraveRules.Why(MagiaPerthoGraveRules.Check(On, e != null, used, cd, noPortal, teleportable, flying, shipBusy, odin, busy), cd);
        }

        /// <summary>Znak śmierci z listy w tym samym miejscu co punkt (po XZ).</summary>
        internal static Entry Find(Player p, Vector3 pos)
        {
            // A forced refresh makes the lookup use the current pins and used records.
            Refresh(p, true);
            for (int i = 0; i < Graves.Count; i++)
                if (MagiaPerthoGraveRules.SamePin(Graves[i].Pos.x, Graves[i].Pos.z, pos.x, pos.z))
                    return Graves[i];
            return null;
        }

        internal static bool Go(Player p, Entry e)
        {
            if (p == null || e == null) return false;
            bool ok = false;
            // Targets 0.3 units above the pin; nothing else changes unless TeleportTo reports
            // success.
            try { ok = p.TeleportTo(e.Pos + Vector3.up * 0.3f, p.transform.rotation, true); }
            catch (Exception ex) { MagiaLog.Site("PerthoGrave.Go#tp", ex); }
            if (!ok) return false;

            long w = WorldUid();
            try
            {
                if (p.m_customData != null && w != 0L)
                {
                    // Appends this pin's position and day to the world's used list, so Refresh and
                    // Refusal skip it from now on.
                    p.m_customData["PerthoGrobUzytyV1." + w.ToString()] = MagiaPerthoGraveRules.AddUsed(Data(p, "PerthoGrobUzytyV1."), e.Pos.x, e.Pos.z, e.Day);
                    // Stores the cooldown end, e.g. now 1000 plus 480 gives "1480"; nothing is
                    // written when the world uid is 0.
                    p.m_customData["PerthoGrobOdnowienieV1." + w.ToString()] = (NowUtc() + (long)Math.Round((double)CooldownSec)).ToString();
                }
            }
            catch (Exception ex) { MagiaLog.Site("PerthoGrave.Go#data", ex); }

            // pin znika z mapy od razu (skok obsłużony)
            int removed = 0;
            try
            {
                Minimap mm = Minimap.instance;
                // Iterates backwards so removing a pin does not shift entries not yet visited;
                // every Death pin with the same day and position is removed and counted.
                var pins = mm != null && s_pins != null ? s_pins.GetValue(mm) as List<Minimap.PinData> : null;
                if (pins != null)
                    for (int i = pins.Count - 1; i >= 0; i--)
                    {
                        Minimap.PinData pd = pins[i];
                        if (pd == null || pd.m_type != Minimap.PinType.Death) continue;
                        if (MagiaPerthoGraveRules.Day(pd.m_name) != e.Day) continue;
                        if (!MagiaPerthoGraveRules.SamePin(pd.m_pos.x, pd.m_pos.z, e.Pos.x, e.Pos.z)) continue;
                        mm.RemovePin(pd);
                        removed++;
                    }
            }
            catch (Exception ex) { MagiaLog.Site("PerthoGrave.Go#pin", ex); }

            // Travel state for Tick, with a 30 s damage guard covering the teleport itself.
            s_going = true;
            s_goStart = Time.time;
            s_goPos = e.Pos;
            s_arrived = -1f;
            s_guardUntil = Time.time + 30f;   // ochrona przed obrażeniami na czas podróży
            // Stops the next Refresh from trying to reselect the pin that was just removed.
            s_haveSel = false;
            // The key uses the rounded position, so each spot is logged once.
            MagiaLog.Once("pertho.grave.go." + Mathf.RoundToInt(e.Pos.x) + "." + Mathf.RoundToInt(e.Pos.z),
                "[Pertho] Powrót do grobu: " + e.Label + " " + e.Pos.ToString("0.0") + ", " + Mathf.RoundToInt(e.Dist) + " m, zdjęte znaczniki " + removed + ", odnowienie " + Mathf.RoundToInt(CooldownSec) + " s",
                BepInEx.Logging.LogLevel.Info);
            Refresh(p, true);
            return true;
        }

        private static float s_arrived = -1f;
        private static float s_guardUntil;

        /// <summary>
        /// The damage prefix in PerthoGuard zeroes incoming damage to the local player while this
        /// is true.
        /// </summary>
        internal static bool Guarded { get { return Time.time < s_guardUntil; } }

        internal static void Tick(Player p)
        {
            // Does nothing unless Go started a jump.
            if (!s_going || p == null) return;
            bool tp = false;
            try { tp = p.IsTeleporting(); }
            catch (Exception ex) { MagiaLog.Site("PerthoGrave.Tick#tp", ex); }
            if (s_arrived < 0f)
            {
                // Waits while the teleport is in progress, but after 60 s since Go treats the
                // player as arrived anyway.
                if (tp && Time.time - s_goStart < 60f) return;   // skok w drodze (limit 1 min)
                s_arrived = Time.time;
                // On arrival the guard is cut to 3 s from now and the arrival effect plays.
                s_guardUntil = Time.time + 3f;
                try { MagiaRuneFx.PerthoArrive(p); }
                catch (Exception ex) { MagiaLog.Site("PerthoGrave.Tick#fx", ex); }
                return;
            }
            // After 1.5 s the travel ends, which clears s_going so Refusal no longer reports busy.
            if (Time.time - s_arrived < 1.5f) return;   // krótki odbiór
            s_going = false;
            bool tomb = false;
            try
            {
                long me = p.GetPlayerID();
                // Searches 8 m around the target on all layers, including triggers, for a
                // tombstone whose owner is this player's ID.
                Collider[] hits = Physics.OverlapSphere(s_goPos, 8f, ~0, QueryTriggerInteraction.Collide);
                for (int h = 0; h < hits.Length && !tomb; h++)
                {
                    TombStone t = hits[h] != null ? hits[h].GetComponentInParent<TombStone>() : null;
                    if (t == null) continue;
                    ZNetView zn = t.GetComponent<ZNetView>();
                    if (zn != null && zn.IsValid() && zn.GetZDO().GetLong(ZDOVars.s_owner, 0L) == me) tomb = true;
                }
            }
            catch (Exception ex) { MagiaLog.Site("PerthoGrave.Tick#tomb", ex); }
            // The center message reports whether the player's own tombstone was found.
            p.Message(MessageHud.MessageType.Center, tomb ? "Jesteś przy swoim grobie." : "Grobu już nie ma.", 0, null);
            MagiaRunicznaPlugin.Log?.LogInfo("[Pertho] Powrót do grobu – przybycie " + s_goPos.ToString("0.0") + ": " + (tomb ? "nagrobek jest (Jesteś przy swoim grobie.)" : "nagrobka nie ma (Grobu już nie ma.)"));
        }

        private static bool s_going;
        private static float s_goStart;
        private static Vector3 s_goPos;
    }
}
