/*
 * Runs the Ansuz mark ability for the local player. While flying, TickWhileFlying turns the attack
 * button into a press edge and asks AnsuzFlowPay whether to cast. TryActivate then checks level
 * and cooldown, charges Eitr, empties the shared mark set, marks every qualifying character within
 * the radius and broadcasts the package. PulseNear and PulseWater refill the same set with no cost
 * or cooldown, each with its own target filter. AnsuzNotice keeps one timed status line, and
 * AnsuzOutText forwards form and load queries to MagiaRuniczna helpers.
 */
using System;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAnsuz
{
    /// <summary>
    /// Ansuz — Znak. LPM: oznacza wrogów w zasięgu na 40 s i rozsyła oznaczenia innym graczom.
    /// </summary>
    internal static class AnsuzMark
    {
        /// <summary>
        /// Single mark set used by the cast and both pulses. Each of them calls ClearAll before
        /// adding, so a new cast or pulse replaces the earlier marks instead of adding to them.
        /// </summary>
        private static readonly MagiaMarkSet s_set = new MagiaMarkSet();
        /// <summary>
        /// Time.time before which a cast is refused. TryActivate sets it to now plus the cooldown,
        /// floored at 0.5 s.
        /// </summary>
        private static float s_cdUntil;
        /// <summary>
        /// Attack state from the previous call, used to detect the first frame of a press.
        /// </summary>
        private static bool s_prevLmb;
        /// <summary>
        /// Lowest clamped level that may cast. Both the availability flag sent to AnsuzFlowPay and
        /// TryActivate compare against it.
        /// </summary>
        private const int KindLevel = 3;

        public static bool IsActive => s_set.IsActive;
        public static float Remaining => s_set.Remaining;

        public static void TickWhileFlying(Player p, int level)
        {
            // Only the local player drives input. For anyone else the method returns before
            // TickVisuals as well.
            if (p == null || p != Player.m_localPlayer) return;
            bool lmbHeld = false;
            // If reading input throws, lmbHeld stays false. That also resets s_prevLmb, so the
            // next successful held read counts as a fresh press.
            try { lmbHeld = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack"); }
            catch (Exception fx) { MagiaLog.Site("RuneOfAnsuz/AnsuzMark.TickWhileFlying#1",fx); }
            // Holding the button over three calls gives true, false, false.
            bool lmbDown = lmbHeld && !s_prevLmb;
            s_prevLmb = lmbHeld;

            // The availability flag joins the level and cooldown checks. TryActivate repeats both
            // checks and shows their messages. The cost falls back to 10 when the config entry is
            // null.
            bool go = MagiaRuniczna.AnsuzFlowPay.Action("znak", lmbHeld, lmbDown,
                RuneOfAnsuzPlugin.ClampLevel(level) >= KindLevel && Time.time >= s_cdUntil,
                RuneOfAnsuzPlugin.MarkEitrCost != null ? RuneOfAnsuzPlugin.MarkEitrCost.Value : 10f);
            if (go) TryActivate(p, level);
            // Visuals are refreshed on every call, whether or not a cast happened.
            TickVisuals();
        }

        /// <summary>Bez kosztu. Odświeża oznaczenia — zob. MagiaMarkSet.</summary>
        public static void TickVisuals() => s_set.Tick();

        public static void ClearAll() => s_set.ClearAll();

        private static void TryActivate(Player p, int level)
        {
            level = RuneOfAnsuzPlugin.ClampLevel(level);
            if (level < KindLevel) { Msg("Znak Ansuz: niedostępny"); return; }
            if (Time.time < s_cdUntil) { Msg($"Znak Ansuz: odnowienie {(s_cdUntil - Time.time):0.0} s"); return; }

            float cost = RuneOfAnsuzPlugin.MarkEitrCost != null ? RuneOfAnsuzPlugin.MarkEitrCost.Value : 10f;
            // When a prepaid charge is consumed, the cost becomes 0 and the Eitr check and payment
            // below are skipped.
            if (MagiaRuniczna.AnsuzFlowPay.TakePrepaid()) cost = 0f;
            float rate = 1f;
            try { rate = Mathf.Max(0.01f, MagiaEnergy.Rate()); } catch (Exception fx) { MagiaLog.Site("AnsuzMark.TryActivate#1",fx); }
            // The rate is floored at 0.01. Have is checked against the scaled amount, but Pay and
            // AddEitr receive the unscaled cost. With cost 10 and rate 1.5, Have checks 15 and Pay
            // gets 10.
            float eitrCost = cost * rate;
            // The 0.01 threshold means a zero or near-zero cost skips both the check and the
            // payment.
            if (eitrCost > 0.01f && !MagiaEnergy.Have(p, eitrCost)) { Msg("Znak Ansuz: za mało Eitru"); return; }
            if (eitrCost > 0.01f)
            {
                MagiaEnergy.Pay(p, cost, MagiaRuniczna.EnergyUse.Cast);
                try { MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Ansuz, cost); } catch (Exception fx) { MagiaLog.Site("AnsuzMark.TryActivate#2",fx); }
            }

            // Mark duration is fixed at 40 s. The cooldown falls back to 8 s when the config entry
            // is null.
            float dur = 40f;
            float radius = RuneOfAnsuzPlugin.MarkRadiusFor();
            float cd = RuneOfAnsuzPlugin.MarkCooldown != null ? RuneOfAnsuzPlugin.MarkCooldown.Value : 8f;

            // Eitr is already paid at this point, so a cast with no targets still costs Eitr and
            // starts the cooldown.
            ClearAll();
            int hit = 0;
            Vector3 pos = p.transform.position;
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (!IsMarkable(ch)) continue;
                if (Vector3.Distance(pos, ch.transform.position) > radius) continue;
                s_set.Add(ch, dur, MagiaMarkSet.KindFor(ch, level));
                hit++;
            }
            // The set is marked active for the full duration even when hit is 0.
            s_set.SetActive(dur);
            // A configured cooldown of 0.2 s becomes 0.5 s.
            s_cdUntil = Time.time + Mathf.Max(0.5f, cd);
            try { MagiaRuniczna.MagiaRuneStats.AddSpec(MagiaRuniczna.MagiaRuneId.Ansuz, 1f); } catch (Exception fx) { MagiaLog.Site("AnsuzMark.TryActivate#3",fx); }
            // A failed broadcast is only logged. The local marks, stats and messages still go
            // through.
            try { BroadcastActiveMarks(dur); } catch (Exception bx) { MagiaLog.Site("AnsuzMark.TryActivate#4",bx); }
            if (hit <= 0) Msg($"Znak Ansuz: brak celów w {radius:0} m");
            else Msg($"Znak Ansuz: oznaczono {hit}  ({dur:0} s)");
            try { MagiaRuniczna.MagiaHintHud.Set("Ansuz.mark", $"<color=#C8B8FF>Znak</color> {hit} celów · {dur:0}s · mapa", 3f); } catch (Exception fx) { MagiaLog.Site("AnsuzMark.TryActivate#5",fx); }
        }

        /// <summary>Oznacza cele w zasięgu bez kosztu i bez odnowienia.</summary>
        internal static int PulseNear(Player p, float radius, float dur, bool wolfNose = false)
        {
            // Unlike TryActivate, this skips level, cooldown and cost, and uses level 3 for
            // KindFor. wolfNose swaps in IsWolfNose, which accepts everything IsMarkable does and
            // more.
            if (p == null) return 0;
            ClearAll();
            int hit = 0;
            Vector3 pos = p.transform.position;
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (wolfNose ? !IsWolfNose(ch) : !IsMarkable(ch)) continue;
                if (Vector3.Distance(pos, ch.transform.position) > radius) continue;
                s_set.Add(ch, dur, MagiaMarkSet.KindFor(ch, 3));
                hit++;
            }
            s_set.SetActive(dur);
            try { BroadcastActiveMarks(dur); } catch (Exception fx) { MagiaLog.Site("AnsuzMark.PulseNear#1",fx); }
            return hit;
        }

        /// <summary>Fauna wodna (serpent/leviathan/ryby) w zasięgu.</summary>
        internal static int PulseWater(Player p, float radius, float dur)
        {
            if (p == null) return 0;
            ClearAll();
            int hit = 0;
            Vector3 pos = p.transform.position;
            foreach (Character ch in Character.GetAllCharacters())
            {
                // This filter does not use IsMarkable, so tamed or AnimalsVeg water creatures are
                // not excluded here.
                if (ch == null || ch.IsDead() || ch.IsPlayer()) continue;
                string prefab = "";
                // If the prefab lookup fails, the name stays empty, nothing matches, and the
                // character is skipped.
                try { prefab = Utils.GetPrefabName(ch.gameObject) ?? ""; } catch (Exception fx) { MagiaLog.Site("AnsuzMark.PulseWater#1",fx); }
                bool fish = prefab.IndexOf("Fish", StringComparison.OrdinalIgnoreCase) >= 0;
                bool leviathan = prefab.IndexOf("Leviathan", StringComparison.OrdinalIgnoreCase) >= 0;
                // Serpent must match exactly, while Fish, Leviathan and Bonemaw only need to
                // appear in the name.
                bool serpent = prefab.Equals("Serpent", StringComparison.OrdinalIgnoreCase)
                    || prefab.IndexOf("Bonemaw", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!fish && !leviathan && !serpent) continue;
                if (Vector3.Distance(pos, ch.transform.position) > radius) continue;
                s_set.Add(ch, dur, MagiaMarkSet.KindFor(ch, 3));
                hit++;
            }
            s_set.SetActive(dur);
            try { BroadcastActiveMarks(dur); } catch (Exception fx) { MagiaLog.Site("AnsuzMark.PulseWater#2",fx); }
            return hit;
        }

        /// <summary>Węch wilka: cele Znaku oraz zwierzęta (bez ptaków), zające, neck, lox.</summary>
        private static bool IsWolfNose(Character ch)
        {
            // Every markable character is accepted first. The checks below only add further
            // creatures, such as AnimalsVeg, which IsMarkable rejects.
            if (IsMarkable(ch)) return true;
            if (ch == null || ch.IsDead()) return false;
            try { if (ch.IsPlayer() || ch.IsTamed()) return false; } catch (Exception fx) { MagiaLog.Site("AnsuzMark.IsWolfNose#1",fx); }
            // A character parented anywhere under a Player object is rejected.
            for (var t = ch.transform.parent; t != null; t = t.parent)
                if (t.GetComponent<Player>() != null) return false;
            string prefab = "";
            try { prefab = Utils.GetPrefabName(ch.gameObject) ?? ""; } catch (Exception fx) { MagiaLog.Site("AnsuzMark.IsWolfNose#2",fx); }
            if (IsBirdPrefab(prefab)) return false;
            // Hare, Neck and Lox are caught by name even when the faction check fails or returns a
            // different faction.
            try { if (ch.GetFaction() == Character.Faction.AnimalsVeg) return true; } catch (Exception fx) { MagiaLog.Site("AnsuzMark.IsWolfNose#3",fx); }
            if (prefab.IndexOf("Hare", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (prefab.IndexOf("Neck", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (prefab.IndexOf("Lox", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        internal static bool IsMarkable(Character ch)
        {
            // Order matters. Exclusions come first, then birds, then Deer, Boar and Greyling by
            // name. These three are accepted before the faction check, so they are marked even if
            // their faction is AnimalsVeg.
            if (ch == null || ch.IsDead()) return false;
            try { if (ch.IsPlayer()) return false; } catch (Exception fx) { MagiaLog.Site("AnsuzMark.IsMarkable#1",fx); }
            for (var t = ch.transform.parent; t != null; t = t.parent)
                if (t.GetComponent<Player>() != null) return false;
            try { if (ch.IsTamed()) return false; } catch (Exception fx) { MagiaLog.Site("AnsuzMark.IsMarkable#2",fx); }
            try { if (ch.GetComponent<RuneOfDanceMacabre.DanceMinion>() != null) return false; } catch (Exception fx) { MagiaLog.Site("AnsuzMark.IsMarkable#3",fx); }

            string prefab = "";
            try { prefab = Utils.GetPrefabName(ch.gameObject) ?? ""; } catch (Exception fx) { MagiaLog.Site("AnsuzMark.IsMarkable#4",fx); }
            if (IsBirdPrefab(prefab)) return false;
            if (prefab.IndexOf("Deer", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (prefab.IndexOf("Boar", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (prefab.IndexOf("Greyling", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            // Accepts valid enemies, then any faction except Players and AnimalsVeg. If anything
            // in this block throws, the character counts as markable.
            try
            {
                if (MagiaHostileFilter.IsValidEnemy(ch, 0L)) return true;
                var f = ch.GetFaction();
                if (f == Character.Faction.Players) return false;
                if (f == Character.Faction.AnimalsVeg) return false;
                return true;
            }
            catch (Exception fx) { MagiaLog.Site("AnsuzMark.L214",fx); return true; }
        }

        /// <summary>Ptaki — nie są oznaczane.</summary>
        internal static bool IsBirdPrefab(string prefab)
        {
            // An empty name, including one from a failed lookup, is never treated as a bird.
            if (string.IsNullOrEmpty(prefab)) return false;
            if (prefab.IndexOf("Crow", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (prefab.IndexOf("Seagull", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Bird1 and Bird2 must match exactly. The other bird names match as substrings.
            if (prefab.Equals("Bird1", StringComparison.OrdinalIgnoreCase)) return true;
            if (prefab.Equals("Bird2", StringComparison.OrdinalIgnoreCase)) return true;
            if (prefab.IndexOf("Chicken", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static void BroadcastActiveMarks(float dur)
        {
            // Falls back to AnsuzFlight.Ensure when no local flight exists. If that also yields
            // null, nothing is sent and the marks stay local only.
            var f = AnsuzFlight.Local ?? AnsuzFlight.Ensure(Player.m_localPlayer);
            if (f == null) return;
            f.SendMarksEverybody(s_set.Package(dur));
        }

        internal static void ApplyRemotePackage(ZPackage pkg) => s_set.ApplyRemote(pkg);

        private static void Msg(string t)
        {
            // With no local player the null-conditional skips the message.
            try { ((Character)Player.m_localPlayer)?.Message(MessageHud.MessageType.Center, t, 0, null); } catch (Exception fx) { MagiaLog.Site("AnsuzMark.Msg#1",fx); }
        }
    }

    /// <summary>
    /// Holds one text and its expiry time. Show replaces any earlier text, and Tick must be called
    /// repeatedly to keep the HUD entry up and to remove it on time.
    /// </summary>
    internal static class AnsuzNotice
    {
        private const string Id = "Ansuz.komunikat";
        private static string s_text;
        private static float s_until;

        internal static void Show(string text, float seconds = 5f)
        {
            // Null or empty text is ignored, and the current notice stays in place.
            if (string.IsNullOrEmpty(text)) return;
            s_text = text;
            s_until = Time.time + seconds;
        }

        internal static void Tick()
        {
            if (s_text == null) return;
            // Once expired, both the stored text and the HUD entry under Id are cleared.
            if (Time.time >= s_until) { s_text = null; MagiaLowStatusHud.Clear(Id); return; }
            MagiaLowStatusHud.Set(Id, s_text, 30f, true);
            MagiaLowStatusHud.Tick();
        }
    }

    /// <summary>Dopisek w komunikatach o formie — reguła w <see cref="MagiaRuniczna.AnsuzFlowFormRules.Form"/>.</summary>
    internal static class AnsuzOutText
    {
        /// <summary>
        /// Every member passes its arguments unchanged to MagiaEnergyLabels or AnsuzFlowFormRules
        /// and returns the result as is.
        /// </summary>
        internal static bool Y
        {
            get { return MagiaRuniczna.MagiaEnergyLabels.BurdenY; }
        }
        internal static string Form(bool y)
        {
            return MagiaRuniczna.AnsuzFlowFormRules.Form(y);
        }
        internal static string Short(bool y)
        {
            return MagiaRuniczna.AnsuzFlowFormRules.Short(y);
        }
        internal static string Descent(bool y)
        {
            return MagiaRuniczna.AnsuzFlowFormRules.Descent(y);
        }

        internal static string LoadTag(string form)
        {
            return MagiaRuniczna.MagiaEnergyLabels.FormLoadTag(form);
        }

        internal static bool LoadOn
        {
            get { return MagiaRuniczna.MagiaEnergyLabels.FormLoadOn; }
        }

        internal static bool Hold(string id, float legacy, float baseLoad)
        {
            return MagiaRuniczna.MagiaEnergyLabels.FormHold(id, legacy, baseLoad);
        }
    }
}
