using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MagiaRuniczna
{
    // ---- Dodatkowa diagnostyka (0.37.27) ----------------------------------
    // Do LogOutput.log dochodzą rzadkie wpisy diagnostyczne (ładowanie run,
    // śnieg/mgła w kręgach, rozbicie eitru, suma obrażeń Kenaz), każdy rodzaj
    // najwyżej raz na minutę. Nic nie jest wysyłane.
    // Domyślnie wyłączone. Włączenie: DiagnostykaWDzienniku = true.
    public static class MagiaDiag
    {
        internal static int Count;
        internal static ConfigEntry<bool> Enabled;
        internal const float PerKindSec = 60f; // 0.37.50: co najwyżej jeden wpis każdego rodzaju na minutę.

        public static bool On { get { return Enabled != null && Enabled.Value; } }

        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Diagnostyka", "DiagnostykaWDzienniku", false,
                "0.37.27: dodatkowe wpisy diagnostyczne w LogOutput.log (ładowanie run, śnieg/mgła w kręgach, rozbicie eitru, suma obrażeń Kenaz). Każdy rodzaj najwyżej raz na minutę. Domyślnie wyłączone.");
        }

        // Wspólna, tania przepustnica dla diagnostyki: przepuszcza co najwyżej jeden wpis
        // każdego rodzaju na minutę. Pozostałe wpisy tego rodzaju są pomijane, inne rodzaje
        // dalej trafiają do dziennika, a liczbę zapisanych wpisów trzyma Count.
        public static bool Allow(string kind)
        {
            // With diagnostics off nothing is stored, so the first entry after turning them on
            // passes at once.
            if (!On) return false;
            return AllowAt(kind, Time.unscaledTime);
        }

        internal static bool AllowAt(string kind, float now)
        {
            float ok;
            // A kind seen for the first time always passes; afterwards it passes only once now
            // reaches the stored time. Example: passing at 100 stores 160, so 130 is refused and
            // 160.5 passes, which is what Smoke checks.
            if (s_next.TryGetValue(kind, out ok) && now < ok) return false;
            // The next allowed time is set only when an entry passes, so refused calls never push
            // the window forward.
            s_next[kind] = now + PerKindSec;
            return true;
        }

        public static void Info(string key, string msg)
        {
            try
            {
                // Count grows only for entries that actually pass the per-kind throttle.
                if (!Allow(key)) return;
                Count++;
                MagiaRunicznaPlugin.Log?.LogInfo("Diagnostyka: " + msg);
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaCastBusy.Info#1", e); }
        }

        // Samotest przepustnicy: wpis wraca dopiero minutę później.
        internal static bool Smoke()
        {
            // Clearing the key first keeps an earlier run from leaving a pending time that would
            // fail the first check.
            s_next.Remove("smoke.a");
            bool ja = AllowAt("smoke.a", 100f);
            bool jeszczeNie = AllowAt("smoke.a", 130f);
            bool po = AllowAt("smoke.a", 160.5f);
            // Removing the key afterwards leaves the shared throttle as it was for real kinds.
            s_next.Remove("smoke.a");
            return ja && !jeszczeNie && po;
        }

        private static readonly Dictionary<string, float> s_next = new Dictionary<string, float>();
    }

    // ---- 0.40.41: wspólny licznik (jeden cast naraz dla lokalnego gracza) ------
    // Busy, dopóki głębokość ładowania jest większa od zera. Stan po stronie
    // klienta, nie ZDO. Reset() nie wyrzuca ani nie niszczy postaci, tylko
    // zwalnia licznik. Po SafetySeconds zablokowany stan jest zerowany.
    public static class MagiaCastBusy
    {
        private static int s_depth;
        private const float SafetySeconds = 45f; // 0.40.41: drugi busy guard poza lokalnym loop.

        /// <summary>
        /// Reading IsBusy can itself clear a state stuck for more than SafetySeconds, so the getter
        /// has a side effect.
        /// </summary>
        public static bool IsBusy { get { EnsureNotStuck(); return s_depth > 0; } }

        public static void Begin()
        {
            // The safety clock starts only at the outermost Begin, so nested casts do not extend
            // the 45 second limit.
            if (s_depth == 0) s_busySince = Time.unscaledTime;
            s_depth++;
            MagiaDiag.Info("cast.begin", "Ładowanie runy: start (głębokość "
                + s_depth + ")");
        }

        public static void End()
        {
            // Extra End calls never drive the depth below zero, so an unmatched End cannot make a
            // later Begin look already finished.
            if (s_depth > 0) s_depth--;
            if (s_depth <= 0)
            {
                s_depth = 0;
                // A start time far in the past keeps EnsureNotStuck from mattering while depth is
                // zero.
                s_busySince = -999f;
            }
        }

        // T6.11: twardy reset PO WYJŚCIU z busy — zgon/teleport/mapa/cutscena.
        // Nie dekrementujemy licznika po kolei (kilka gałęzi wołania może
        // zginąć bez wywołania End), bierzemy wprost 0.
        public static void Reset()
        {
            s_depth = 0;
            s_busySince = -999f;
        }

        // Zeruje stan ładowania, gdy gracza brak, nie żyje, teleportuje się,
        // jest w cutscence, w łóżku, śpi albo jest przyczepiony; w innym razie
        // działa zegar bezpieczeństwa.
        public static void TickPlayerLocks(Player p)
        {
            // With no cast in progress there is nothing to release, so the player checks are
            // skipped.
            if (s_depth <= 0) return;
            if (p == null) { Reset(); return; }
            try
            {
                if (p.IsDead() || p.IsTeleporting() || p.InCutscene()
                    || p.InBed() || p.IsSleeping() || p.IsAttached())
                {
                    Reset(); return;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaCastBusy#L108", e); Reset(); return; }
            EnsureNotStuck();
        }

        private static float s_busySince = -999f;
        private static void EnsureNotStuck()
        {
            if (s_depth <= 0) return;
            // Example: Begin at 10 s leaves the player busy until just past 55 s, after which any
            // check resets depth to 0.
            if (Time.unscaledTime - s_busySince > SafetySeconds) Reset();
        }
    }

    // Wspólne pomocniki dla run rzucania.
    internal static class MagiaCasterKit
    {
        private static Func<Player, bool> s_takeInput;
        private static bool s_resolved;
        private static FieldInfo s_targetCreature;

        internal static bool TakesInput(Player p)
        {
            if (p == null) return false;
            if (MagiaHotkeyGate.Typing) return false;

            // Resolution is attempted only once; if the method is not found, every later call uses
            // the fallback.
            if (!s_resolved)
            {
                s_resolved = true;
                try
                {
                    MethodInfo m = AccessTools.Method(typeof(Player), "TakeInput");
                    if (m != null) s_takeInput = AccessTools.MethodDelegate<Func<Player, bool>>(m);
                }
                catch (Exception e) { MagiaLog.Site("MagiaCasterKit.TakesInput#resolve", e); }
            }
            if (s_takeInput != null)
            {
                try { return s_takeInput(p); }
                catch (Exception e) { MagiaLog.Site("MagiaCasterKit.TakesInput#call", e); s_takeInput = null; }
            }
            return FallbackTakesInput(p);
        }

        internal static bool FallbackTakesInput(Player p)
        {
            if (p == null) return false;
            if (MagiaHotkeyGate.Typing) return false;
            if (Chat.instance && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible()
                || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return false;
            if (p.IsDead() || p.InCutscene() || p.IsTeleporting()) return false;
            return true;
        }

        internal static ItemDrop.ItemData Equipped(Player p, Func<ItemDrop.ItemData, bool> isRune)
        {
            if (p == null || isRune == null) return null;
            // The right hand is checked first, so when both hands hold a rune the right one wins.
            if (isRune(p.RightItem)) return p.RightItem;
            if (isRune(p.LeftItem)) return p.LeftItem;
            return null;
        }

        // Reliable runic item even if the cast activation temporarily flips a hand.
        internal static ItemDrop.ItemData BookItem(Player p)
        {
            if (p == null) return null;
            ItemDrop.ItemData it = null;
            try { it = p.RightItem; } catch (Exception e) { MagiaLog.Site("MagiaCasterKit.BookItem#right", e); }
            // The current weapon is used only when the right hand reads as empty.
            if (it == null) { try { it = p.GetCurrentWeapon(); } catch (Exception e) { MagiaLog.Site("MagiaCasterKit.BookItem#weapon", e); } }
            return it;
        }

        internal static string Duration(float seconds)
        {
            // Whole minutes print as "N min"; the 0.5 s tolerance keeps 119.7 s from printing "1
            // min 60 s", and it prints "2 min" instead.
            if (seconds >= 60f && Mathf.Abs(seconds % 60f) < 0.5f)
                return string.Format("{0:0} min", seconds / 60f);
            if (seconds >= 60f)
                return string.Format("{0} min {1:0} s", (int)(seconds / 60f), seconds % 60f);
            return string.Format("{0:0} s", seconds);
        }

        internal static int AimCharacterMask
        {
            get
            {
                // -1 marks "not yet computed"; the mask is looked up once and cached.
                if (s_aimChars < 0)
                {
                    s_aimChars = LayerMask.GetMask("character", "character_net",
                        "character_ghost", "Default");
                }
                return s_aimChars;
            }
        }
        internal static int GroundMask
        {
            get
            {
                if (s_ground < 0)
                    s_ground = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
                return s_ground;
            }
        }
        internal static int OrderCharacterMask
        {
            get
            {
                if (s_orderChars < 0)
                {
                    s_orderChars = LayerMask.GetMask("character", "character_net",
                        "character_ghost", "character_noenv");
                }
                return s_orderChars;
            }
        }

        internal static bool InCombat(Player p, float range)
        {
            if (p == null) return false;
            float r2 = range * range;
            Vector3 o = p.transform.position;
            long owner = p.GetPlayerID();
            if (s_targetCreature == null)
                s_targetCreature = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
            if (s_targetCreature == null) return false;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer()) continue;
                // Squared distances avoid a square root; r2 is range squared.
                if ((c.transform.position - o).sqrMagnitude > r2) continue;
                try
                {
                    if (!MagiaHostileFilter.IsValidEnemy(c, owner)) continue;
                    MonsterAI ai = c.GetComponent<MonsterAI>();
                    // Only monsters whose current target is this player count, not every hostile
                    // within range.
                    if (ai != null && s_targetCreature.GetValue(ai) as Character == p) return true;
                }
                catch (Exception e) { MagiaLog.Site("MagiaCasterKit.InCombat", e); }
            }
            return false;
        }

        // Shared ZDOID matcher for guarded markers, speaker-locked lifecycle and
        // centralized order-effect filtering.
        internal static Character CharacterBy(ZDOID id)
        {
            // An empty id or a missing scene yields null without a lookup.
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            try
            {
                var go = ZNetScene.instance.FindInstance(id);
                return go != null ? go.GetComponent<Character>() : null;
            }
            catch (Exception e) { MagiaLog.Site("MagiaCasterKit.CharacterBy", e); return null; }
        }

        private static int s_aimChars = -1;
        private static int s_ground = -1;
        private static int s_orderChars = -1;
    }
}
