using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna {

// E 0.40.549: dwie rzeczy.

// 1. Formy Ansuz zapalaja tylko gdy wolny przeplyw Y wystarcza na start;
//    inaczej bez startu, z komunikatem.

// 2. Wpuszczona bindruna obciaza przeplyw o 2 Y/s przez 5 minut.

// Wszystko domyslnie wlaczone; admin wylacza scope<5 albo klucz serwerowy.
internal static class MagiaFlow549 {
    internal static bool FormsOn => AnsuzFlowFormRules.Rules549 && MagiaEnergyLabels.FormTimeOnly;
    internal static bool BindsOn => AnsuzFlowFormRules.Rules549 && MagiaBindFlow.On;

    // Zapalenie z wybranej figury – przy braku wolnego przeplywu na start
    // nie startuje.
    internal static string FormRefusal(int form) {
        // Null means the form may start, including whenever the flow rules are off.
        if (!FormsOn) return null;
        float free = MagiaEnergy.FlowFree;
        return Flow549Rules.CanStart(free) ? null : Flow549Rules.RefusalText(form, free);
    }

    private static string s_note;
    private static float s_noteUntil = -1f;

    internal static void Note(string text, float seconds = 5f) {
        if (string.IsNullOrEmpty(text)) return;
        s_note = text;
        // Uses unscaled time so the note still expires while game time is paused or slowed.
        s_noteUntil = Time.unscaledTime + seconds;
    }

    static readonly BindLoadBook s_book = new BindLoadBook();
    static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

    internal static void OnBindFired(int id, string name) {
        if (!BindsOn) return;
        // Rdzeń 0.40.732: manifesty rdzenia (id 30) nie tworzą obciążenia.
        if (id == 30) return;
        // When the book refuses the id, nothing below runs: no name, no hold, no warning.
        if (!s_book.Use(id, 29, Time.time)) return;
        s_names[id] = name;
        // 0.40.904: obciążenie bindrun i jego czas według mnożników drzewek.
        float mul = MagiaDrzewka.BindLoadDurMul;
        // Only a multiplier below 1 shortens the 300 s load. For example, 0.5 leaves 150 s. At 1
        // or above the book's own duration stands.
        if (mul < 1f) s_book.SetRemaining(id, 300f * mul, Time.time);
        // The rate is 2 Y/s scaled by the tree multiplier. GraceMode.None gives the hold no grace
        // handling.
        MagiaEnergy.Hold(Flow549Rules.Id(id), 2f * MagiaDrzewka.BindLoadMul, GraceMode.None);
        MagiaSideStatus.Pulse("bind549:" + id);
        try { MagiaRuniczna.MagiaRunicznaPlugin.Log?.LogInfo("0.40.549: " + name + " – obciążenie przepływu 2 Y/s przez 5 min (razem " + MagiaEnergy.Burden.ToString("0.##")
            + " Y/s, przepływ " + MagiaEnergy.FlowYMine.ToString("0.##") + " Y/s)"); }
        catch (Exception ex) { MagiaLog.Site("MagiaFlow549.OnBindFired#1", ex); }
        // Graniczne ostrzeżenie, gdy przeplyw juz nie wystarcza na pokrycie
        // sumy obciazenia.
        float free = MagiaEnergy.FlowYMine;
        float burden = MagiaEnergy.Burden;
        if (Flow549Rules.Overloaded(free, burden)) Note(Flow549Rules.WarnText(free, burden), 6f);
    }

    // Pozycje do zapisu w odpoczynku (kind 2, wartosc klucza = id, czas
    // obciazenia to pozostala porcja w sekundach).
    internal static void SleepEntries(List<MagiaRules930.LoadEntry> outList) {
        // Nothing is written when the flow rules are off, even if the book still has entries.
        if (outList == null || !BindsOn || s_book.Count == 0) return;
        float now = Time.time;
        foreach (int id in s_book.Ids()) {
            float rem = s_book.Remaining(id, now);
            if (rem <= 0f) continue;
            // Entries are stored at 2 Y/s, regardless of the tree multiplier used in OnBindFired.
            outList.Add(new MagiaRules930.LoadEntry { Kind = 2, Key = id, Yps = 2f, Remaining = rem });
        }
    }

    internal static bool SleepRemove(int id) {
        // An id unknown to the book returns false and releases nothing.
        if (!s_book.Remove(id)) return false;
        MagiaEnergy.BurdenRelease(Flow549Rules.Id(id));
        MagiaSideStatus.Clear("bind549:" + id);
        try {
            Player lp = Player.m_localPlayer;
            if (lp != null && lp.m_customData != null) {
                // The save is rewritten right away, so the removed bind does not come back on the
                // next load. An empty book deletes the key instead of leaving an empty string.
                string save = s_book.Save(Time.time);
                if (save.Length > 0) lp.m_customData[SaveKey] = save; else lp.m_customData.Remove(SaveKey);
            }
        } catch (Exception ex) { MagiaLog.Site("MagiaFlow549.SleepRemove", ex); }
        return true;
    }

    internal static void Tick() {
        // 0.40.551: obciazenia trwaja u postaci (customData). Pauza (brak
        // gracza) zamraza liczniki – przesuwamy zegar o czas pauzy; zmiana
        // postaci wczytuje po jej id. Zapis co sekunde.
        if (Keep551) {
            // The per-character step runs first, so a character switch or the end of a pause is
            // applied before expiry is checked this frame.
            TickPlayer551();
        }
        // 0.40.553: kara za obciazenie Ansuz.
        MagiaAnsuzPenalty553.Tick();
        if (s_book.Count > 0) {
            // Wylaczone w trakcie wpuszczania (admin/zakres) – nie trzymamy
            // obciazenia.
            if (!BindsOn) {
                foreach (int id in s_book.Ids()) { MagiaEnergy.BurdenRelease(Flow549Rules.Id(id)); MagiaSideStatus.Clear("bind549:" + id); }
                // With the save kept on the character, entries stay in the book, so their loads
                // come back once the rules are on again.
                if (!Keep551) s_book.Clear();
            }
            else if (!Keep551 || !s_paused) {
                var expired = s_book.Expire(Time.time);
                foreach (int id in expired) { MagiaEnergy.BurdenRelease(Flow549Rules.Id(id)); MagiaSideStatus.Clear("bind549:" + id); }
                foreach (int id in s_book.Ids()) {
                    // A hold dropped elsewhere is restored here for as long as the book still has
                    // time for the id.
                    if (!MagiaEnergy.HasBurden(Flow549Rules.Id(id))) MagiaEnergy.Hold(Flow549Rules.Id(id), 2f * MagiaDrzewka.BindLoadMul, GraceMode.None);
                    string name = s_names.TryGetValue(id, out string n) ? n : "Bindruna";
                    MagiaSideStatus.Set("bind549:" + id, "<color=#B8A8E8>" + Flow549Rules.Label(name, s_book.Remaining(id, Time.time)) + "</color>", name);
                }
            }
        }
        // Graniczne ostrzeżenie gaśnie po swoim czasie.
        if (s_note != null) {
            // After expiry the note and its HUD line are cleared. Until then the HUD line is set
            // again every frame.
            if (Time.unscaledTime > s_noteUntil) {
                s_note = null;
                MagiaHintHud.Clear("flow549:note");
            }
            else MagiaHintHud.Set("flow549:note", "<color=#FFB070>" + s_note + "</color>", 120f);
        }
        // 0.40.550: obciążenie kręgów na odpoczynku.
        TickKeep550();
        if (s_note != null) MagiaHintHud.Tick();
        MagiaSideStatus.Tick();
    }

    // 0.40.550: ostrzeżenie o obciążeniach kręgów na odpoczynku.
    private static float s_keepAt;
    private static bool s_keepShown;
    private static bool TickKeep550() {
        // Runs at most once per second. The second check resets the timer when the clock is more
        // than 2 s behind the next due time, for example after a time reset.
        if (Time.time >= s_keepAt || Time.time < s_keepAt - 2f) {
            s_keepAt = Time.time + 1f;
            // E 0.40.554: ostrzeżenie graniczne (Przesyt przeplywu) w menu
            // Oprawa zamiast tutaj.
            bool warn = false;
            float free = 0f, burden = 0f;
            if (MagiaEnergy.BurdenOn) {
                free = MagiaEnergy.FlowYMine;
                burden = MagiaEnergy.Burden;
                warn = Keep550Rules.WarnOnly(MagiaEnergy.HasBurden("utrzymanie:raidho-pertho"), free, burden,
                    MagiaEnergy.BurdenAnyDecay || MagiaCircleUpkeep.Circles > 0);
            }
            // The status line is cleared on each pass and is not set again here, so s_keepShown
            // only carries the warning state to the caller.
            if (s_keepShown) MagiaSideStatus.Clear("flow550:keep");
            s_keepShown = warn;
        }
        return s_keepShown;
    }

    // ---- 0.40.551: obciążenia u postaci ------------------------------------

    // Slot customData postaci.
    internal const string SaveKey = "magia_bind549";
    static long s_pid;
    static bool s_paused;
    static float s_pauseAt;
    static float s_saveAt;

    internal static bool Keep551 = true;

    static void TickPlayer551() {
        Player p = Player.m_localPlayer;
        // Having no local player counts as a pause. Only the first frame of it records the start
        // time.
        if (p == null) { if (!s_paused) { s_paused = true; s_pauseAt = Time.time; } return; }
        if (s_paused) {
            s_paused = false;
            // Moves all deadlines forward by the pause length. For example, with 100 s left and a
            // 30 s pause, 100 s are still left on return.
            s_book.Shift(Time.time - s_pauseAt);
        }
        long pid = 0;
        try { pid = p.GetPlayerID(); } catch (Exception ex) {
            MagiaLog.Site("MagiaFlow549.TickPlayer551", ex);
            // If the player id cannot be read, the frame is skipped without loading or saving, so
            // another character's data is never touched.
            return;
        }
        if (pid != s_pid) {
            // Zamiana postaci: zdejmij wpisy starej, wczytaj nowa z customData.
            if (s_pid != 0) {
                // Loads from the previous character are released before the new one's save is
                // read. A first load (s_pid 0) keeps entries fired before it.
                foreach (int id in s_book.Ids()) { MagiaEnergy.BurdenRelease(Flow549Rules.Id(id)); MagiaSideStatus.Clear("bind549:" + id); }
                s_book.Clear();
            }
            s_pid = pid;
            string save = null;
            try { if (p.m_customData != null) p.m_customData.TryGetValue(SaveKey, out save); }
            catch (Exception ex) { MagiaLog.Site("MagiaFlow549.Load551", ex); }
            var neu = new BindLoadBook();
            if (neu.Load(save, Time.time) > 0) {
                foreach (int id in neu.Ids()) {
                    float rem = neu.Remaining(id, Time.time);
                    // An entry from the save is taken only when it is longer than the one already
                    // in the book, so a bind fired in this session is not cut short.
                    if (Flow549Rules.Carries(id, 29)
                        && s_book.Remaining(id, Time.time) < rem) // nie przycinaj swiezej wpuszczonej starszym zapisem
                    {
                        s_book.SetRemaining(id, rem, Time.time);
                        // 0.40.710: nazwa do etykiety – wpisy ze starego
                        // sejwu nie mialy s_names, etykieta padala na „Bindruna”.
                        s_names[id] = MagiaBindrune.Name(id);
                    }
                }
            }
            if (s_book.Count > 0)
                try { MagiaRuniczna.MagiaRunicznaPlugin.Log?.LogInfo("0.40.551: obciążenia bindrun wczytane z postaci: " + s_book.Save(Time.time)); }
                catch (Exception ex) { MagiaLog.Site("MagiaFlow549.Load551#2", ex); }
        }
        // Saves at most once per second, using the same clock-jump reset as TickKeep550.
        if (Time.time >= s_saveAt || Time.time < s_saveAt - 2f) {
            s_saveAt = Time.time + 1f;
            try {
                // Returning here skips only the save. The load above has already run.
                if (p.m_customData == null) return;
                string save = s_book.Save(Time.time);
                if (save.Length > 0) p.m_customData[SaveKey] = save; else p.m_customData.Remove(SaveKey);
            } catch (Exception ex) { MagiaLog.Site("MagiaFlow549.Save551", ex); }
        }
    }
}
}
