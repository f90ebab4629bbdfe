/*
 * Runs the belt effect test and the combat listen mode, both advanced by Tick and started by the
 * mr_testpas command or a trigger file. A test run snapshots the belt slots and then, every
 * SekundNaEfekt seconds, puts the next catalogue effect alone on its rune slot, reading the
 * character's max stats just before. On the following step it grades that effect from the
 * MagiaPasProbe flags and the stat change into a MagiaTestPasRules.Wynik. After the last effect
 * the report goes to MagiaTestPas.txt and the log, its summary goes to the console, and the saved
 * slots are restored. Combat mode only switches the probe on and later reports each slot without
 * changing the belt. State lives in static fields between ticks, and a second start is refused
 * while a run is on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using Jotunn.Entities;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Test Pasa: kolejno wklada po 1 kazdy efekt i w spokoju sprawdza, czy
    /// zadzialal sam, czy pilnuje okazji, czy statystyka postaci sie zmienila,
    /// albo czy w ogole nie wlozyl sie na Pas. Wynik w MagiaTestPas.txt i w
    /// logu gry. mr_testpas stop przerywa test i przywraca zapisany Pas.
    /// </summary>
    internal static class MagiaTestPas
    {
        internal sealed class Cmd : ConsoleCommand
        {
            public override string Name { get { return MagiaTestPasRules.CmdName; } }
            public override string Help
            {
                get
                {
                    return "Rune World: mr_testpas – sprawdza po kolei wszystkie efekty Pasa (ok. 5 min, stój w spokojnym miejscu). mr_testpas walka / mr_testpas raport – sprawdzenie Twojego Pasa w walce.";
                }
            }
            public override void Run(string[] args)
            {
                try
                {
                    // Only the first argument counts, lowercased; anything other than walka,
                    // raport or stop, including no argument, starts the full test.
                    string a = (args != null && args.Length > 0) ? args[0].ToLowerInvariant() : "";
                    if (a == "walka") { StartWalka(); return; }
                    if (a == "raport") { RaportWalki(); return; }
                    if (a == "stop") { Stop("przerwany"); return; }
                    Start();
                }
                catch (Exception e) { MagiaLog.Site("TestPas.Run", e); Print("Test Pasa przerwany: " + e.Message); }
            }
        }

        private static void Print(string msg)
        {
            try { MagiaRunicznaPlugin.Log?.LogInfo("[" + MagiaTestPasRules.CmdName + "] " + msg); }
            catch (Exception e) { MagiaLog.Site("TestPas.Log", e); }
            try { if (Console.instance != null) Console.instance.Print(msg); }
            catch (Exception e) { MagiaLog.Site("TestPas.Print", e); }
        }

        // ---------------------------------------------------------------- stan

        private static bool s_run;
        /// <summary>
        /// Catalogue index of the effect now on test; -1 before the first one.
        /// </summary>
        private static int s_i;
        /// <summary>
        /// Time.time at which the current effect gets graded.
        /// </summary>
        private static float s_next;
        /// <summary>
        /// Whether putting the current effect on the belt succeeded; s_err holds the reason when it
        /// did not.
        /// </summary>
        private static bool s_setOk;
        /// <summary>
        /// Whether the current effect is graded by a stat change.
        /// </summary>
        private static bool s_statHook;
        private static string s_err;
        /// <summary>
        /// Max health, stamina and carry weight read with the rune slot emptied, before the effect
        /// goes on.
        /// </summary>
        private static float s_hp0, s_st0, s_ca0;
        /// <summary>
        /// Belt slots as they were before the run, put back by Stop.
        /// </summary>
        private static MagiaBeltState.Slot[] s_kopia;
        private static readonly List<MagiaTestPasRules.Wynik> s_wyniki = new List<MagiaTestPasRules.Wynik>();
        /// <summary>
        /// Combat listen mode is on.
        /// </summary>
        private static bool s_walka;
        /// <summary>
        /// Next game time at which the trigger file is checked.
        /// </summary>
        private static float s_plikNext;

        // ------------------------------------------------ start / stop / plik

        private static void Start()
        {
            if (s_run)
            {
                Print("Test Pasa już trwa (" + s_i + "/" + MagiaBeltCatalog.All.Length
                      + "). mr_testpas stop przerywa.");
                return;
            }
            if (Player.m_localPlayer == null) { Print("Najpierw wejdź do świata."); return; }
            MagiaBeltCatalog.Ensure();
            // The snapshot is taken before anything changes, so Stop can put the belt back.
            s_kopia = MagiaBeltState.SnapshotSlots();
            s_wyniki.Clear();
            s_walka = false;
            MagiaPasProbe.Clear();
            MagiaPasProbe.Active = true;
            // With -1 and 0, the first Tick passes the time check at once and moves to index 0
            // without grading anything.
            s_i = -1;
            s_next = 0f;
            s_run = true;
            // Time estimate: for example, 240 effects times 1.2 s is 288 s, which rounds up to 5
            // min.
            Print("Test Pasa: " + MagiaBeltCatalog.All.Length + " efektów, ok. "
                  + Mathf.CeilToInt(MagiaBeltCatalog.All.Length * MagiaTestPasRules.SekundNaEfekt / 60f)
                  + " min. Stój spokojnie, nie walcz. Esencja nie schodzi. Pas wróci do obecnego ustawienia.");
        }

        private static void Stop(string why)
        {
            // Listen mode stops here without restoring slots, because it never changed them; the
            // why text is not printed in this case.
            if (s_walka) { s_walka = false; MagiaPasProbe.Active = false; Print("Nasłuch walki zatrzymany."); return; }
            if (!s_run) return;
            s_run = false;
            MagiaPasProbe.Active = false;
            // The restore has its own try, so the closing message still prints.
            try { MagiaBeltState.RestoreSlots(s_kopia); }
            catch (Exception e) { MagiaLog.Site("TestPas.Restore", e); }
            Print("Test Pasa " + why + ". Pas przywrócony.");
        }

        private static void Stats(Player p, out float hp, out float st, out float ca)
        {
            hp = p.GetMaxHealth();
            st = p.GetMaxStamina();
            ca = p.GetMaxCarryWeight();
        }

        /// <summary>
        /// Co 2 s sprawdza plik BepInEx/mr_testpas.start: jego tresc (walka /
        /// raport / stop, inaczej start) dziala jak komenda, a plik jest usuwany.
        /// </summary>
        private static void SprawdzPlik()
        {
            // Throttled to one look every 2 seconds of game time.
            if (Time.time < s_plikNext) return;
            s_plikNext = Time.time + 2f;
            try
            {
                string plik = Path.Combine(Paths.BepInExRootPath, "mr_testpas.start");
                if (!File.Exists(plik)) return;
                string kom = File.ReadAllText(plik).Trim().ToLowerInvariant();
                // Deleted before acting, so each file triggers a single command; any other
                // content, empty included, starts the test.
                File.Delete(plik);
                if (kom == "walka") StartWalka();
                else if (kom == "raport") RaportWalki();
                else if (kom == "stop") Stop("przerwany");
                else Start();
            }
            catch (Exception e) { MagiaLog.Site("TestPas.Plik", e); }
        }

        internal static void Tick()
        {
            // Checked on every tick, even without a run, so the file can start one.
            SprawdzPlik();
            if (!s_run) return;
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null) { Stop("przerwany (brak postaci)"); return; }
                if (Time.time < s_next) return;
                MagiaBeltEffectDef[] all = MagiaBeltCatalog.All;
                // Grades the previous effect only after its full wait; nothing is graded while s_i
                // is still -1.
                if (s_i >= 0 && s_i < all.Length) Zapisz(p, all[s_i]);
                s_i++;
                if (s_i >= all.Length) { Koniec(); return; }
                MagiaBeltEffectDef d = all[s_i];
                MagiaPasProbe.Clear();
                string poPoprzednim;
                // The rune slot is cleared first (empty id), so the baseline stats are read
                // without the previous effect; then the new effect goes on.
                MagiaBeltState.PutOnlyForTest((byte)d.Rune, "", out poPoprzednim);
                Stats(p, out s_hp0, out s_st0, out s_ca0);
                s_setOk = MagiaBeltState.PutOnlyForTest((byte)d.Rune, d.Id, out s_err);
                // Only unfiltered effects hooked to max health, max stamina or carry weight are
                // graded on stats.
                s_statHook = d.Filter == MagiaBeltFilter.None && (d.Hook == MagiaBeltHook.MaxHp
                    || d.Hook == MagiaBeltHook.MaxStamina || d.Hook == MagiaBeltHook.Carry);
                s_next = Time.time + MagiaTestPasRules.SekundNaEfekt;
                // Progress line every 24 effects.
                if (s_i % 24 == 0) Print("Test Pasa: " + s_i + "/" + all.Length);
            }
            catch (Exception e) { MagiaLog.Site("TestPas.Tick", e); Stop("przerwany błędem: " + e.Message); }
        }

        private static void Zapisz(Player p, MagiaBeltEffectDef d)
        {
            float hp, st, ca;
            Stats(p, out hp, out st, out ca);
            // A change above 0.01 in any of the three values counts, so float noise is ignored.
            bool zmiana = Mathf.Abs(hp - s_hp0) > 0.01f || Mathf.Abs(st - s_st0) > 0.01f
                          || Mathf.Abs(ca - s_ca0) > 0.01f;
            MagiaTestPasRules.Wynik w = new MagiaTestPasRules.Wynik
            { Id = d.Id, Nazwa = d.Name, Runa = d.Rune.ToString() };
            // Ocen checks in this order: failed put, then stat hook, then fired, then asked.
            w.O = MagiaTestPasRules.Ocen(s_setOk, MagiaPasProbe.WasFired(d.Id),
                MagiaPasProbe.WasAsked(d.Id), s_statHook, zmiana);
            // The note holds the put error, or for stat effects the three deltas next to the
            // catalogue hook value.
            if (!s_setOk) w.Uwaga = s_err;
            else if (s_statHook) w.Uwaga = "zdrowie " + F(hp - s_hp0) + ", kondycja "
                + F(st - s_st0) + ", udźwig " + F(ca - s_ca0) + ", katalog " + F(d.HookValue);
            s_wyniki.Add(w);
        }

        private static string F(float v)
        { return v.ToString("+0.#;-0.#;0", CultureInfo.InvariantCulture); }

        private static void Koniec()
        {
            // The report is built from s_wyniki before Stop restores the belt.
            string txt = MagiaTestPasRules.Raport(s_wyniki);
            Stop("zakończony");
            string plik = Path.Combine(Paths.BepInExRootPath, "MagiaTestPas.txt");
            try { File.WriteAllText(plik, txt); }
            catch (Exception e) { MagiaLog.Site("TestPas.Plik", e); plik = "(nie zapisano pliku)"; }
            string[] linie = txt.Split('\n');
            for (int k = 0; k < linie.Length; k++)
                if (linie[k].Length > 0) MagiaRunicznaPlugin.Log?.LogInfo("[" + MagiaTestPasRules.CmdName + "] " + linie[k]);
            // The console gets only the count summary, which MagiaTestPasRules.Raport ends with a
            // blank line before the per-grade sections.
            int cut = txt.IndexOf("\n\n", StringComparison.Ordinal);
            Print(cut > 0 ? txt.Substring(0, cut) : txt);
            Print("Pełna lista: " + plik);
        }

        // ---------------------------------------------------------- walka/raport

        /// <summary>
        /// mr_testpas walka: włącza nasłuch Pasa bez zmiany jego ustawienia. Walcz, blokuj, skacz, rzucaj runy, potem mr_testpas raport.
        /// </summary>
        private static void StartWalka()
        {
            // Listening is refused during a test run, since that run is changing the belt.
            if (s_run) { Print("Najpierw zakończ test (mr_testpas stop)."); return; }
            MagiaPasProbe.Clear();
            MagiaPasProbe.Active = true;
            s_walka = true;
            Print("Nasłuch Pasa włączony – Esencja NIE schodzi. Walcz, blokuj, skacz, rzucaj runy. Potem: mr_testpas raport.");
        }

        /// <summary>
        /// mr_testpas raport: dla każdego efektu na Pasie mówi, czy zadziałał, był pilnowany, czy ani razu nie użyty, i kończy nasłuch.
        /// </summary>
        private static void RaportWalki()
        {
            if (!s_walka) { Print("Najpierw mr_testpas walka."); return; }
            List<string> slots = new List<string>();
            // Reads belt slots 0 to 6 and skips empty ones.
            for (int i = 0; i < 7; i++)
            {
                MagiaBeltState.Slot sl = MagiaBeltState.Get(i);
                if (string.IsNullOrEmpty(sl.EffectId)) continue;
                MagiaBeltEffectDef d = MagiaBeltCatalog.Get(sl.EffectId);
                string ocena;
                // Checks go in order: off, fired, asked per-minute effects, asked, unused. A fired
                // effect is reported as working even if it was also asked.
                if (!sl.On) ocena = "wyłączony";
                else if (MagiaPasProbe.WasFired(sl.EffectId)) ocena = "ZADZIAŁAŁ";
                else if (d != null && d.CostKind == MagiaBeltCostKind.PerMin && MagiaPasProbe.WasAsked(sl.EffectId))
                    ocena = "działa w tle (płatny na minutę) – test nie widzi chwili działania, sprawdź na oko";
                else if (MagiaPasProbe.WasAsked(sl.EffectId)) ocena = "pilnowany, ale ani razu nie zadziałał";
                else ocena = "ani razu nie użyty";
                slots.Add(sl.EffectId + " – " + (d != null ? d.Name : "?") + ": " + ocena);
            }
            // With s_walka set, Stop only turns the probe off and leaves the belt alone; the
            // collected lines print afterwards.
            Stop("");
            for (int i = 0; i < slots.Count; i++) Print(slots[i]);
            if (slots.Count == 0) Print("Pas jest pusty.");
        }
    }
}
