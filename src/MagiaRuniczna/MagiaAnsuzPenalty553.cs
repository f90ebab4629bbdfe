using System;
using BepInEx.Configuration;
using RuneOfAnsuz;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.553: kara za przeciążenie formy Ansuza w trybie przepływu. Gdy forma kończy się, bo obciążenie przekroczyło
    /// przepływ, na gracza zostają założone DWIE niezależne rzeczy:
    /// 1) blokada przepływu – płatności z przepływu odmawiają (poza wyjątkami AnsuzPenalty553Rules.Exempt); śmierć ją zdejmuje;
    /// 2) cooldown przemiany Ansuz – zapisany w customData pod „magia_kara553", przetrwa relog i śmierć.
    /// Czas liczy się z Time.deltaTime (clamp 0,25 s) i tylko, gdy jest gracz lokalny.
    /// Dobrowolne wyjście z formy nie daje kary.
    /// Wartości: KaraAnsuzBlokadaPrzeplywuS i KaraAnsuzCooldownPrzemianyS (admin-only).
    /// </summary>
    internal static class MagiaAnsuzPenalty553
    {
        internal static ConfigEntry<bool> OnCfg;
        internal static ConfigEntry<float> BlockCfg;
        internal static ConfigEntry<float> CooldownCfg;
        static float s_block, s_cd, s_saveAt, s_noteAt;
        static long s_pid;
        static bool s_dead;
        internal static int Triggers;

        internal static void Bind(ConfigFile cfg, string sec)
        {
            OnCfg = cfg.Bind(sec, "KaraPrzeciazeniaAnsuz553V1", true, new ConfigDescription("0.40.553 (Telnoza 21:46): kara za " +
                "przeciążenie formy Ansuz w trybie przepływu. Gdy forma kończy się, bo obciążenie przekroczyło przepływ (po łasce), " +
                "przepływ gracza jest zablokowany (KaraAnsuzBlokadaPrzeplywuS) – nowe rzuty i wlewy płacące z przepływu odmawiają – " +
                "a przemiana Ansuz ma cooldown (KaraAnsuzCooldownPrzemianyS). Dobrowolne wyjście z formy nie daje kary. Kotwice Raidho, " +
                "znaki Pertho, udźwig Eihwaz i bindruny nie gasną. Fałsz = bez kary (0.40.552).",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            BlockCfg = cfg.Bind(sec, "KaraAnsuzBlokadaPrzeplywuS", 30f, new ConfigDescription("0.40.553: ile sekund przepływ gracza " +
                "jest zablokowany po przeciążeniu formy Ansuz (domyślnie 30; 0 = bez blokady). Czas płynie tylko, gdy postać jest w grze.",
                new AcceptableValueRange<float>(0f, 600f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            CooldownCfg = cfg.Bind(sec, "KaraAnsuzCooldownPrzemianyS", 60f, new ConfigDescription("0.40.553: ile sekund po przeciążeniu " +
                "formy Ansuz przemiana jest niedostępna (domyślnie 60; 0 = bez cooldownu). Zapisane w danych postaci, przetrwa relog i " +
                "śmierć; czas płynie tylko, gdy postać jest w grze.", new AcceptableValueRange<float>(0f, 600f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Needs both its own key and MagiaEnergy.BurdenOn. Turning either off hides the remaining
        /// block and cooldown without clearing them, so they come back if the penalty is switched
        /// on again.
        /// </summary>
        internal static bool On { get { return OnCfg != null && OnCfg.Value && MagiaEnergy.BurdenOn; } }
        internal static float BlockLeft { get { return On ? s_block : 0f; } }
        internal static float CooldownLeft { get { return On ? s_cd : 0f; } }
        internal static bool FlowBlocked { get { return BlockLeft > 0f; } }

        /// <summary>Forma skończyła się przez przeciążenie: zakłada blokadę przepływu i cooldown przemiany.</summary>
        internal static void OnFormOverload(string burdenId)
        {
            if (!On || !AnsuzPenalty553Rules.IsForm(burdenId)) return;
            float block = BlockCfg != null ? BlockCfg.Value : 30f;
            float cd = CooldownCfg != null ? CooldownCfg.Value : 60f;
            // Only an overload with no penalty running counts as a trigger and shows the notice.
            bool first = s_block <= 0f && s_cd <= 0f;
            // Rules.Start gets the current remaining time along with the configured length. How
            // the two combine is decided there.
            s_block = AnsuzPenalty553Rules.Start(s_block, block);
            s_cd = AnsuzPenalty553Rules.Start(s_cd, cd);
            if (!first) return; // kara już trwała: bez ponownego komunikatu
            Triggers++;
            // Zero is earlier than any Time.time, so the next Tick saves at once instead of
            // waiting up to a second.
            s_saveAt = 0f; // zapis do customData przy najbliższym Tick
            MagiaFlow549.Note(AnsuzPenalty553Rules.StartText(s_block, s_cd), 6f);
            try { MagiaRunicznaPlugin.Log?.LogInfo("0.40.553: przeciążenie formy Ansuz (" + burdenId + ") – blokada przepływu "
                + s_block.ToString("0") + " s, cooldown przemiany " + s_cd.ToString("0") + " s"); }
            catch (Exception ex) { MagiaLog.Site("MagiaAnsuzPenalty553.OnFormOverload", ex); }
        }

        /// <summary>Strona płatnika: true = płatność z przepływu odmówiona przez blokadę.
        /// Komunikat najwyżej co 0,5 s.</summary>
        internal static bool Refuse(string grantId)
        {
            if (!FlowBlocked || AnsuzPenalty553Rules.Exempt(grantId)) return false;
            var now = Time.unscaledTime;
            // The second condition catches a clock that has moved more than 2 s back, for example
            // after a reload. Without it, the notice could stay silent for a long time.
            if (now >= s_noteAt || now < s_noteAt - 2f) // reset znacznika, gdy czas cofnie się
            {
                s_noteAt = now + 0.5f;
                MagiaFlow549.Note(AnsuzPenalty553Rules.BlockText(s_block), 1.5f);
            }
            return true;
        }

        /// <summary>Cooldown przemiany: tekst odmowy albo null, gdy wolno.</summary>
        internal static string FormRefusal()
        {
            return CooldownLeft > 0f ? AnsuzPenalty553Rules.CooldownText(s_cd) : null;
        }

        /// <summary>Odliczanie blokady/cooldownu, zapis do customData, stan postaci.</summary>
        internal static void Tick()
        {
            var pl = Player.m_localPlayer;
            if (pl == null) return;
            long pid = 0;
            try { pid = pl.GetPlayerID(); } catch (Exception ex) { MagiaLog.Site("MagiaAnsuzPenalty553.Tick", ex); return; }
            // The player id changes on relog or character switch. Cooldown, and block if it was
            // saved, come only from customData and never carry over in memory from the previous
            // character.
            if (pid != s_pid) // zmiana postaci: stan kary wczytany z customData
            {
                s_pid = pid;
                s_block = 0f;
                s_cd = 0f;
                string raw = null;
                try { if (pl.m_customData != null) pl.m_customData.TryGetValue("magia_kara553", out raw); }
                catch (Exception ex) { MagiaLog.Site("MagiaAnsuzPenalty553.Load", ex); }
                if (AnsuzPenalty553Rules.Load(raw, out var lb, out var lc))
                {
                    s_block = lb; s_cd = lc;
                    try { MagiaRunicznaPlugin.Log?.LogInfo("0.40.553: kara Ansuz wczytana z postaci – blokada " + lb.ToString("0") + " s, cooldown " + lc.ToString("0") + " s"); }
                    catch (Exception ex) { MagiaLog.Site("MagiaAnsuzPenalty553.Load#2", ex); }
                }
            }
            bool dead = false;
            try { dead = pl.IsDead(); } catch (Exception ex) { MagiaLog.Site("MagiaAnsuzPenalty553.Dead", ex); }
            // Death clears only the block, on the frame the player dies. The cooldown keeps
            // running.
            if (dead && !s_dead && s_block > 0f) { s_block = 0f; s_saveAt = 0f; }
            s_dead = dead;
            // A positive s_saveAt with nothing running means the final empty state has already
            // been written, so the idle Tick skips the work.
            if (s_block <= 0f && s_cd <= 0f && s_saveAt > 0f) return; // nic nie trwa i zapis już zrobiony
            // Capping dt at 0.25 s keeps a long hitch or load stall from eating the penalty in one
            // frame.
            var dt = Mathf.Clamp(Time.deltaTime, 0f, 0.25f);
            bool was = s_block > 0f || s_cd > 0f;
            s_block = AnsuzPenalty553Rules.Step(s_block, dt);
            s_cd = AnsuzPenalty553Rules.Step(s_cd, dt);
            // When both timers run out, the save happens on this same frame, so the key is removed
            // at once.
            if (was && s_block <= 0f && s_cd <= 0f) s_saveAt = 0f;
            var now = Time.time;
            if (now >= s_saveAt || now < s_saveAt - 2f) // zapis co sekundę (i od razu po wyczerpaniu kary)
            {
                s_saveAt = now + 1f;
                try
                {
                    if (pl.m_customData == null) return;
                    var val = AnsuzPenalty553Rules.Save(s_block, s_cd);
                    // An empty Save result removes the key, so a character with no penalty keeps
                    // no leftover entry.
                    if (val.Length > 0) pl.m_customData["magia_kara553"] = val; else pl.m_customData.Remove("magia_kara553");
                }
                catch (Exception ex) { MagiaLog.Site("MagiaAnsuzPenalty553.Save", ex); }
            }
        }

    }
}
