/*
 * Adds rune enchantment effects: weapon procs that set enemies on their own kin (Zamęt), send
 * nearby wild animals at a struck enemy (Zew dziczy) or slow an enemy's attacks (Ostrożność), plus
 * armour and amulet effects that trigger when the local player is hit or a summon is made. Bind
 * must run first; until then every getter returns its built-in default. Register then adds the
 * status effect and the weapon callbacks, and Apply installs Harmony patches on BaseAI.IsEnemy,
 * Humanoid.GetTimeSinceLastAttack and Character.Damage. Forced targets are kept in each creature's
 * ZDO so every client sees them. Frame then rebuilds the shared s_prov and s_petBonus tables from
 * the ZDOs on a timer, and the patches read those tables.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using BepInEx.Configuration;

namespace MagiaRuniczna
{
    /// 0.40.596 (arsenał).
    ///
    /// Bronie (zastępują stare efekty, żeby nie kumulowały się na jednym
    /// celu):
    ///  • Ehwaz – Zamęt      : uderzony wróg atakuje najbliższego swojego.
    ///  • Wunjo – Zew dziczy : najbliższe dzikie zwierzę atakuje wroga.
    ///  • Algiz – Ostrożność : wróg czeka dłużej między atakami.
    ///
    /// Zbroje i amulety:
    ///  • Zbroja Ehwaz (Dominacja) : ucieczka przy otrzymaniu ciosu.
    ///  • Amulet Algiz, miejsce 1   : nietoperze przy otrzymaniu ciosu.
    ///  • Amulet Algiz, miejsce 2   : +% obrażeń chowańców Algiz.
    ///  • Amulet Hagalaz, miejsce 4 : dłuższe wezwanie.
    internal static class MagiaEnchant596
    {
        // ---- Parametry --------------------------------------------------
        internal static BepInEx.Configuration.ConfigEntry<float> ConfuseChanceCfg, ConfuseSecCfg, ConfuseCdCfg;
        /// <summary>
        /// Each entry stays null until Bind runs, so the getters below fall back to their
        /// hard-coded defaults rather than throwing.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> DomChanceCfg, DomSecCfg, DomRadiusCfg, DomCdCfg;
        internal static BepInEx.Configuration.ConfigEntry<float> WildChanceCfg, WildSecCfg, WildRadiusCfg, WildCdCfg;
        internal static BepInEx.Configuration.ConfigEntry<float> BatChanceCfg, BatSecCfg, BatCdCfg;
        internal static BepInEx.Configuration.ConfigEntry<int> BatCountCfg;
        internal static BepInEx.Configuration.ConfigEntry<float> WarySecCfg, WaryPauseCfg, PetCfg, SummonCfg;

        // ---- Liczniki ---------------------------------------------------
        internal static int Confused, Wilded, Dominated, Feared, BatCalls, BatsMade;
        /// <summary>
        /// These counters are only ever incremented in this class; nothing here resets them.
        /// </summary>
        internal static int WaryMarks, WaryWaits, PetHits, Provokes, ProvokeRpc, PairEnemy, SummonsLonger;

        /// <summary>
        /// Each holds the Time.time value set after the matching effect last fired, one value per
        /// client rather than per target.
        /// </summary>
        private static float s_confuseReady, s_wildReady, s_domReady, s_batReady;

        /// <summary>
        /// Turns a percent setting into a fraction clamped to 0..1; for example 20 gives 0.2 and
        /// 150 gives 1.0.
        /// </summary>
        private static float Pct(BepInEx.Configuration.ConfigEntry<float> c, float def) { return c == null ? def : Mathf.Clamp(c.Value, 0f, 100f) / 100f; }
        /// <summary>
        /// Clamps a setting into [min, max], so a ConfuseSec value of 45 reads as 30.
        /// </summary>
        private static float Val(BepInEx.Configuration.ConfigEntry<float> c, float def, float min, float max) { return c == null ? def : Mathf.Clamp(c.Value, min, max); }

        internal static float ConfuseChance { get { return Pct(ConfuseChanceCfg, 0.20f); } }
        internal static float ConfuseSec { get { return Val(ConfuseSecCfg, 5f, 1f, 30f); } }
        internal static float ConfuseCd { get { return Val(ConfuseCdCfg, 20f, 0f, 300f); } }

        internal static float DomChance { get { return Pct(DomChanceCfg, 0.15f); } }
        internal static float DomSec { get { return Val(DomSecCfg, 4f, 0.5f, 15f); } }
        internal static float DomRadius { get { return Val(DomRadiusCfg, 8f, 2f, 30f); } }
        internal static float DomCd { get { return Val(DomCdCfg, 30f, 0f, 300f); } }

        internal static float WildChance { get { return Pct(WildChanceCfg, 0.20f); } }
        internal static float WildSec { get { return Val(WildSecCfg, 15f, 1f, 60f); } }
        internal static float WildRadius { get { return Val(WildRadiusCfg, 25f, 5f, 60f); } }
        internal static float WildCd { get { return Val(WildCdCfg, 15f, 0f, 300f); } }

        internal static float BatChance { get { return Pct(BatChanceCfg, 0.20f); } }
        /// <summary>
        /// The integer count is clamped separately, so a configured 0 still yields 1 bat and 9
        /// yields 6.
        /// </summary>
        internal static int BatCount { get { return BatCountCfg == null ? 3 : Mathf.Clamp(BatCountCfg.Value, 1, 6); } }
        internal static float BatSec { get { return Val(BatSecCfg, 20f, 5f, 120f); } }
        internal static float BatCd { get { return Val(BatCdCfg, 60f, 0f, 600f); } }

        internal static float WarySec { get { return Val(WarySecCfg, 8f, 1f, 60f); } }
        internal static float WaryPause { get { return Val(WaryPauseCfg, 2f, 0f, 10f); } }
        internal static float PetBonus { get { return Pct(PetCfg, 0.25f); } }
        /// <summary>
        /// Read by SummonLife as the extra share of a summon's duration.
        /// </summary>
        internal static float SummonShare { get { return Pct(SummonCfg, 0.20f); } }

        /// <summary>
        /// Binds every setting into one admin-only section, with ranges that match the clamps in
        /// the getters, so a value edited by hand is clamped again when it is read.
        /// </summary>
        internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
            // Helper for float settings: wraps the description text with an acceptable range and
            // the admin-only attribute.
            Func<string, float, float, BepInEx.Configuration.ConfigDescription> r =
                (t, lo, hi) => new BepInEx.Configuration.ConfigDescription(t,
                    new BepInEx.Configuration.AcceptableValueRange<float>(lo, hi),
                    new ConfigurationManagerAttributes { IsAdminOnly = true });
            const string s = "12 - Zaklinanie (synchronizowane z serwera)";

            ConfuseChanceCfg = cfg.Bind(s, "EhwazBronZametSzansaProcentV1", 20f, r("0.40.596 (arkusz): broń Ehwaz – Zamęt. Szansa (procent), że trafiony wróg zaatakuje najbliższego sojusznika (ta sama frakcja, 12 m). Bez bossów, graczy, oswojonych, przywołańców i Dvergrów. Domyślnie 20. Zastępuje Szarżę.", 0f, 100f));
            ConfuseSecCfg = cfg.Bind(s, "EhwazBronZametSekundyV1", 5f, r("0.40.596: broń Ehwaz – Zamęt: ile sekund zamącony wróg atakuje sojusznika. Domyślnie 5.", 1f, 30f));
            ConfuseCdCfg = cfg.Bind(s, "EhwazBronZametOdnowienieSekundyV1", 20f, r("0.40.596 (Tester 17:01): broń Ehwaz – Zamęt najwyżej raz na tyle sekund na noszącego. Domyślnie 20.", 0f, 300f));

            DomChanceCfg = cfg.Bind(s, "EhwazZbrojaDominacjaSzansaProcentV1", 15.000001f, r("0.40.596 (arkusz): zbroja Ehwaz – Dominacja. Szansa (procent) przy otrzymaniu ciosu od stwora, że wrogowie wokół uciekną. Domyślnie 15. Zastępuje Lekką zbroję.", 0f, 100f));
            DomSecCfg = cfg.Bind(s, "EhwazZbrojaDominacjaUcieczkaSekundyV1", 4f, r("0.40.596: zbroja Ehwaz – Dominacja: ile sekund wrogowie uciekają (4 s = ok. 12–20 m). Domyślnie 4.", 0.5f, 15f));
            DomRadiusCfg = cfg.Bind(s, "EhwazZbrojaDominacjaPromienV1", 8f, r("0.40.596: zbroja Ehwaz – Dominacja: promień (m) wokół Ciebie. Domyślnie 8. Bossy nie uciekają.", 2f, 30f));
            DomCdCfg = cfg.Bind(s, "EhwazZbrojaDominacjaOdnowienieSekundyV1", 30f, r("0.40.596: zbroja Ehwaz – Dominacja najwyżej raz na tyle sekund. Domyślnie 30.", 0f, 300f));

            WildChanceCfg = cfg.Bind(s, "WunjoBronZewSzansaProcentV1", 20f, r("0.40.596 (arkusz): broń Wunjo – Zew dziczy. Szansa (procent), że najbliższe dzikie zwierzę (dzik, lox, niedźwiedź, askvin) zaatakuje trafionego wroga. Domyślnie 20. Zastępuje Radość walki.", 0f, 100f));
            WildSecCfg = cfg.Bind(s, "WunjoBronZewSekundyV1", 15f, r("0.40.596: broń Wunjo – Zew dziczy: ile sekund zwierzę atakuje wroga. Domyślnie 15.", 1f, 60f));
            WildRadiusCfg = cfg.Bind(s, "WunjoBronZewPromienV1", 25f, r("0.40.596: broń Wunjo – Zew dziczy: jak daleko od wroga (m) szukane jest zwierzę. Domyślnie 25.", 5f, 60f));
            WildCdCfg = cfg.Bind(s, "WunjoBronZewOdnowienieSekundyV1", 15f, r("0.40.596: broń Wunjo – Zew dziczy najwyżej raz na tyle sekund. Domyślnie 15.", 0f, 300f));

            BatChanceCfg = cfg.Bind(s, "AlgizAmuletNietoperzeSzansaProcentV1", 20f, r("0.40.596 (arkusz): amulet Algiz – Nietoperze. Szansa (procent) przy otrzymaniu ciosu od stwora na nietoperze wokół Ciebie. Domyślnie 20. Zastępuje Tarczę Algiz.", 0f, 100f));
            // The bat count is an int, so it builds its description directly instead of using the
            // float-only helper r.
            BatCountCfg = cfg.Bind(s, "AlgizAmuletNietoperzeLiczbaV1", 3, new BepInEx.Configuration.ConfigDescription("0.40.596: amulet Algiz – ile nietoperzy (w limicie przywołań Algiz – liczą się wszystkie Twoje chowańce). Domyślnie 3.", new BepInEx.Configuration.AcceptableValueRange<int>(1, 6), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            BatSecCfg = cfg.Bind(s, "AlgizAmuletNietoperzeSekundyV1", 20f, r("0.40.596: amulet Algiz – ile sekund żyją nietoperze z amuletu. Domyślnie 20.", 5f, 120f));
            BatCdCfg = cfg.Bind(s, "AlgizAmuletNietoperzeOdnowienieSekundyV1", 60f, r("0.40.596: amulet Algiz – nietoperze najwyżej raz na tyle sekund. Domyślnie 60.", 0f, 600f));

            WarySecCfg = cfg.Bind(s, "AlgizBronOstroznoscSekundyV1", 8f, r("0.40.596 (arkusz): broń Algiz – Ostrożność. Ile sekund trafiony wróg (nie boss) atakuje rzadziej. Domyślnie 8. Zastępuje Straż.", 1f, 60f));
            WaryPauseCfg = cfg.Bind(s, "AlgizBronOstroznoscPrzerwaSekundyV1", 2f, r("0.40.596: broń Algiz – Ostrożność: o ile sekund dłużej wróg czeka po każdym swoim ataku. Domyślnie 2.", 0f, 10f));
            PetCfg = cfg.Bind(s, "AlgizZbrojaChowanceProcentV1", 25f, r("0.40.596 (arkusz): zbroja Algiz – Siła chowańców. O ile procent więcej zadają Twoje chowańce Algiz (także nietoperze), po limicie obrażeń przywołań. Domyślnie 25. Zastępuje osłonę przed pociskami (ta jest na amulecie Othala).", 0f, 100f));
            SummonCfg = cfg.Bind(s, "HagalazAmuletPrzywolanieProcentV1", 20f, r("0.40.596 (arkusz): amulet Hagalaz – Długie wezwanie. O ile procent dłużej trwają przywołańce Hagalaz przywołane z tym amuletem. Domyślnie 20. Zastępuje Bez pogody (nigdy Mokry ma zbroja Laguz).", 0f, 100f));
        }

        // ---- Rejestracja ------------------------------------------------
        internal static void Register()
        {
            // Kept in its own try so that a failure to build the status effect does not stop the
            // three weapon callbacks below from registering.
            try
            {
                SE_Wary se = ScriptableObject.CreateInstance<SE_Wary>();
                se.name = "MR_OstroznoscAlgiz";
                se.m_name = "Ostrożność";
                se.m_tooltip = "Atakuje rzadziej.";
                // The duration is copied once here, so a later change to WarySecCfg does not alter
                // this registered effect.
                se.m_ttl = WarySec;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant596.Register", e); }

            // Each callback receives the attacking player, the struck character and the hit, and
            // returns whether the effect fired.
            MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Ehwaz, Confuse);
            MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Wunjo, Wild);
            MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Algiz, Wary);
        }

        internal static void Apply(Harmony h)
        {
            // All three patches share one try, so an exception while patching IsEnemy also skips
            // the two patches after it.
            try
            {
                // Sojusznik dla wroga z Zamętem.
                System.Reflection.MethodInfo m = AccessTools.Method(typeof(BaseAI), "IsEnemy",
                    new Type[] { typeof(Character), typeof(Character) });
                // Runs last among postfixes so it sees the final verdict of any other patches;
                // IsEnemyPost only ever turns false into true.
                if (m != null) h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaEnchant596), "IsEnemyPost") { priority = Priority.Last });

                // Ostrożność: bezpośrednio przed odliczaniem SWOJEGO ataku.
                System.Reflection.MethodInfo g = AccessTools.DeclaredMethod(typeof(Humanoid), "GetTimeSinceLastAttack");
                // Of the three lookups, only this one logs a warning when the method is missing.
                if (g != null) h.Patch(g, postfix: new HarmonyMethod(typeof(MagiaEnchant596), "SincePost"));
                else MagiaRunicznaPlugin.Log?.LogWarning("[0.40.596] brak Humanoid.GetTimeSinceLastAttack – Ostrożność Algiz nie działa");

                // % dla chowańców.
                System.Reflection.MethodInfo d = AccessTools.Method(typeof(Character), "Damage", new Type[] { typeof(HitData) });
                // A prefix, so the damage multiplier is applied before Character.Damage processes
                // the hit.
                if (d != null) h.Patch(d, prefix: new HarmonyMethod(typeof(MagiaEnchant596), "PetPrefix") { priority = Priority.Last });
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant596.Apply", e); }
        }

        /// <summary>
        /// Swallows and logs any exception, so a failed HUD message never aborts the effect that
        /// called it.
        /// </summary>
        private static void Msg(Player p, string t) { try { if (p != null) p.Message(MessageHud.MessageType.TopLeft, t); } catch (Exception e) { MagiaLog.Site("MagiaEnchant596.Msg", e); } }
        /// <summary>
        /// Localizes the creature's name when localization is available; any exception yields the
        /// fallback "wróg".
        /// </summary>
        private static string NameOf(Character c) { try { return Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name; } catch (Exception e) { MagiaLog.Site("MagiaEnchant596.NameOf", e); return "wróg"; } }

        internal static bool Summon(Character c)
        {
            // Matches the components by their type-name strings, so both AlgizFamiliar and
            // DanceMinion creatures count as summons here.
            return c != null && ((c.GetComponent("AlgizFamiliar") != null) || (c.GetComponent("DanceMinion") != null));
        }

        internal static bool CanConfuse(Character c)
        {
            // MonsterAI is also required because Force writes the target into MonsterAI's field; a
            // creature without it could never be redirected.
            return c != null && MagiaRules596.ConfuseOk(c.IsDead(), c.IsPlayer(), c.IsTamed(), c.IsBoss(), Summon(c),
                                                       c.GetFaction() == Character.Faction.Dverger)
                && c.GetComponent<MonsterAI>() != null;
        }

        /// Najbliższy inny stwór tej samej frakcji, bez nadawania zwierzętom
        /// stadowości/frakcji (które zmieniłyby zachowanie świata).
        internal static Character NearestAlly(Character t, float range)
        {
            // Searches with squared distances to avoid square roots; br starts at range² and
            // shrinks to each closer hit.
            Character best = null;
            // Example: with range 12, br starts at 144; a candidate at 5 m (25) becomes best,
            // after which one at 7 m (49) is rejected.
            float br = range * range;
            // An empty group never matches, so two creatures with no group are not treated as
            // packmates because of that alone.
            string grp = t.GetGroup();
            foreach (Character x in Character.GetAllCharacters())
            {
                if (x == null || x == t || !CanConfuse(x)) continue;
                float d = (x.transform.position - t.transform.position).sqrMagnitude;
                if (d > br) continue;
                // Ally decides from same faction, same non-empty group, and whether the game
                // already treats the pair as enemies.
                if (!MagiaRules596.Ally(x.GetFaction() == t.GetFaction(),
                                        grp.Length > 0 && grp == x.GetGroup(),
                                        BaseAI.IsEnemy(t, x)))
                    continue;
                // Shrinking br means the loop ends holding the closest qualifying creature, or
                // null if none lies within range.
                br = d; best = x;
            }
            return best;
        }

        // ---------------- broń ------------------------------------------

        private static bool Confuse(Player a, Character t, HitData h)
        {
            // Cheap checks run first: the shared cooldown, then eligibility, then the random roll,
            // which is spent even if no ally is found.
            float now = Time.time;
            if (!MagiaRules596.Ready(s_confuseReady, now) || !CanConfuse(t) || !MagiaEnchantEffects.Roll(ConfuseChance)) return false;
            Character ally = NearestAlly(t, 12f);
            // The cooldown is only consumed once an ally exists, so a miss leaves the effect ready
            // for the next hit.
            if (ally == null) return false;
            s_confuseReady = now + ConfuseCd;
            // The struck enemy is forced onto its own ally for ConfuseSec seconds.
            Provoke(t, ally, ConfuseSec);
            Confused++;
            // The "0" format rounds the duration to whole seconds for display.
            Msg(a, "Zamęt: " + NameOf(t) + " atakuje swoich (" + ConfuseSec.ToString("0") + " s)");
            return true;
        }

        // ---------------- dzikie zwierzęta ------------------------------

        /// Dzikie zwierzę: ma MonsterAI, frakcja zwierząt, nieoswojone,
        /// nie boss, nie przywołaniec, żywe.
        internal static bool IsWild(Character c)
        {
            // Every flag is evaluated before MagiaRules596.WildAnimal decides, so all of them are
            // read for each character.
            return c != null && MagiaRules596.WildAnimal(c.GetComponent<MonsterAI>() != null,
                                                         c.GetFaction() == Character.Faction.AnimalsVeg,
                                                         c.IsTamed(), c.IsBoss(), Summon(c), c.IsDead());
        }

        private static bool Wild(Player a, Character t, HitData h)
        {
            float now = Time.time;
            // Only bosses are excluded as targets here; unlike Confuse, the target is not checked
            // with CanConfuse.
            if (t == null || t.IsBoss() || !MagiaRules596.Ready(s_wildReady, now) || !MagiaEnchantEffects.Roll(WildChance)) return false;
            // Same nearest-search pattern as NearestAlly, measured from the struck enemy rather
            // than from the player.
            Character best = null; float br = WildRadius * WildRadius;
            foreach (Character x in Character.GetAllCharacters())
            {
                // Animals that are already provoked are skipped, so one animal is not pulled off a
                // target it is still forced onto.
                if (x == null || x == t || !IsWild(x) || s_prov.ContainsKey(x)) continue;
                float d = (x.transform.position - t.transform.position).sqrMagnitude;
                if (d > br) continue;
                br = d; best = x;
            }
            if (best == null) return false;
            s_wildReady = now + WildCd;
            // The animal, not the enemy, is provoked, with the enemy as its forced target.
            Provoke(best, t, WildSec);
            Wilded++;
            Msg(a, "Zew dziczy: " + NameOf(best) + " rusza na " + NameOf(t));
            return true;
        }

        // ---------------- Ostrożność ------------------------------------

        internal sealed class SE_Wary : StatusEffect { }
        /// <summary>
        /// Must hash the same string used for se.name in Register, or SincePost never finds the
        /// status on creatures.
        /// </summary>
        internal static readonly int WaryHash = "MR_OstroznoscAlgiz".GetStableHashCode();
        /// <summary>
        /// Per-target gate keyed by Unity instance ID, unlike the single shared ready time used by
        /// the other procs.
        /// </summary>
        private static readonly MagiaEnchantEffects.PerTarget s_waryCd = new MagiaEnchantEffects.PerTarget(4f);

        private static bool Wary(Player a, Character t, HitData h)
        {
            if (t == null || t.IsBoss()) return false;
            float now = Time.time;
            // Checks the gate and takes it only after MarkStatus succeeds, so a refused mark costs
            // no cooldown.
            if (!s_waryCd.Ready(t.GetInstanceID(), now)) return false;
            if (!MagiaEnchantEffects.MarkStatus(h, WaryHash, true)) return false;
            s_waryCd.Take(t.GetInstanceID(), now);
            WaryMarks++;
            return true;
        }

        /// Wydłuża odczyt Humanoid.GetTimeSinceLastAttack() stworom z Ostrożnością,
        /// więc dłużej czekają na kolejny atak. Nie wpływa na graczy.
        private static void SincePost(Humanoid __instance, ref float __result)
        {
            // Called for every Humanoid; players and creatures without the Wary status get the
            // unmodified reading.
            try
            {
                if (__instance == null || __instance is Player) return;
                SEMan m = __instance.GetSEMan();
                if (m == null || !m.HaveStatusEffect(WaryHash)) return;
                float before = __result;
                // The reading is passed through MagiaRules596.WaryTime with the configured pause.
                __result = MagiaRules596.WaryTime(__result, true, WaryPause);
                // WaryWaits counts only readings that were non-negative before the adjustment and
                // negative after it.
                if (before >= 0f && __result < 0f) WaryWaits++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant596.SincePost", e); }
        }

        // ---------------- Dominacja (zbroja) ----------------------------

        /// Lokalny gracz otrzymał cios.
        internal static void Hurt(Player p, HitData hit)
        {
            // Requires real damage from an attacker that is neither a player nor tamed; both
            // armour and amulet effects may fire on the same hit.
            try
            {
                if (p == null || hit == null || hit.GetTotalDamage() <= 0f) return;
                Character a = hit.GetAttacker();
                if (a == null || a is Player || a.IsTamed()) return;
                float now = Time.time;

                // Gated by the Dominate passive, its own cooldown and a roll; the cooldown is set
                // only if at least one creature was made to flee.
                if (MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.Dominate)
                    && MagiaRules596.Ready(s_domReady, now) && MagiaEnchantEffects.Roll(DomChance))
                {
                    int n = MagiaLmbExtras.FearAround(p, DomRadius, DomSec);
                    if (n > 0)
                    {
                        s_domReady = now + DomCd;
                        Dominated++; Feared += n;
                        // Picks the singular or plural phrase from the count.
                        Msg(p, "Dominacja: " + n + " " + (n == 1 ? "wróg ucieka" : "wrogów ucieka"));
                    }
                }
                if (MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.BatCall)
                    && MagiaRules596.Ready(s_batReady, now) && MagiaEnchantEffects.Roll(BatChance))
                {
                    // Summon returns how many bats were actually made, which may be fewer than
                    // BatCount; zero leaves the cooldown untouched.
                    int n = RuneOfAlgiz.AlgizAmuletBats.Summon(p, BatCount, BatSec);
                    if (n > 0)
                    {
                        s_batReady = now + BatCd;
                        BatCalls++; BatsMade += n;
                        Msg(p, "Nietoperze Algiz ×" + n + " (" + BatSec.ToString("0") + " s)");
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant596.Hurt", e); }
        }

        // ---------------- zbroja Algiz: siła chowańców ------------------

        private static float s_petPub = -1f;
        /// <summary>
        /// Player ID mapped to the published pet bonus fraction, rebuilt by Scan every half second
        /// and read by PetPrefix on every hit.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, float> s_petBonus =
            new System.Collections.Generic.Dictionary<long, float>();
        private static Player s_petFor;

        /// Procent, który gracz przekazuje innym przez ZDO.
        private static void PetPublish(Player lp)
        {
            if (lp == null) return;
            float v = MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.PetsPower) ? PetBonus : 0f;
            // s_petPub starts at -1, which no published value equals, so the first call always
            // writes; afterwards it writes only when the value or the local player object changes.
            if (Mathf.Approximately(v, s_petPub) && lp == s_petFor) return;
            ZNetView nv = lp.GetComponent<ZNetView>();
            // Only the owner of the player's ZDO may write it; if not the owner, the cache stays
            // unchanged so the next frame tries again.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            nv.GetZDO().Set("mr_algiz_chowance_premia", v);
            s_petPub = v; s_petFor = lp;
        }

        internal static bool PetNeed(Player p)
        {
            // True when the player's ID has at least one Algiz familiar counted.
            return p != null && RuneOfAlgiz.AlgizFamiliar.CountFor(p.GetPlayerID(), false) > 0;
        }

        /// Prefiks Character.Damage: zwiększa obrażenia chowańca Algiz
        /// o procent opublikowany przez jego właściciela.
        private static void PetPrefix(HitData hit)
        {
            // Exits early when no player has published a bonus, which keeps this prefix cheap on
            // every hit.
            if (hit == null || s_petBonus.Count == 0) return;
            try
            {
                Character a = hit.GetAttacker();
                if (a == null || a is Player) return;
                RuneOfAlgiz.AlgizFamiliar f = a.GetComponent<RuneOfAlgiz.AlgizFamiliar>();
                float bonus;
                // The bonus is looked up by the familiar's owner ID, so it follows the value that
                // owner published through the ZDO.
                if (f == null || !f.IsAlive || !s_petBonus.TryGetValue(f.OwnerPid, out bonus)) return;
                float m = MagiaRules596.PetMul(true, bonus);
                // Multipliers at or below 1.0001 are treated as no bonus, so the damage is left
                // untouched.
                if (m <= 1.0001f) return;
                hit.m_damage.Modify(m);
                PetHits++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant596.PetPrefix", e); }
        }

        /// <summary>
        /// If reading the passive throws, with stays false and the duration is computed without the
        /// bonus.
        /// </summary>
        internal static float SummonLife(float seconds)
        {
            bool with = false;
            try { with = MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.SummonLong); }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant596.SummonLife", e); }
            float r = MagiaRules596.SummonLife(seconds, with, SummonShare);
            // SummonsLonger counts only calls where the returned duration actually exceeds the
            // input.
            if (r > seconds) SummonsLonger++;
            return r;
        }

        // ---------------- Zamęt: wymuszenie celu ------------------------

        private static ZRoutedRpc s_reg;
        /// <summary>
        /// Shared by registration and invocation; both sides must use the same name.
        /// </summary>
        private const string RpcProv = "MR_Prowokacja";
        /// <summary>
        /// Provoked creature mapped to its forced target, cleared and rebuilt by Scan from ZDO data
        /// and filled immediately by Set on the owner.
        /// </summary>
        private static readonly Dictionary<Character, Character> s_prov = new Dictionary<Character, Character>();
        private static readonly List<Character> s_drop = new List<Character>();
        /// <summary>
        /// Cached accessor for MonsterAI.m_targetCreature, created lazily by Force or End.
        /// </summary>
        private static AccessTools.FieldRef<MonsterAI, Character> s_target;
        private static System.Reflection.MethodInfo s_alert;
        /// <summary>
        /// Next Time.time at which Scan runs and at which forced targets are reapplied.
        /// </summary>
        private static float s_scanAt, s_forceAt;

        private static void EnsureRpc()
        {
            // Registers again whenever ZRoutedRpc.instance is a different object, because the
            // handler belongs to that instance.
            if (ZRoutedRpc.instance == null || s_reg == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZDOID, ZDOID, float>(RpcProv, OnProv);
            s_reg = ZRoutedRpc.instance;
        }

        /// Wymusza cel stwora a: lokalnie u właściciela, inaczej przez RPC.
        internal static void Provoke(Character a, Character b, float secs)
        {
            // Players are never provoked and never used as forced targets.
            if (a == null || b == null || a.IsPlayer() || b.IsPlayer()) return;
            ZNetView nv = a.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            // The owner writes directly; any other client routes the request to the peer that owns
            // the creature's ZDO.
            if (nv.IsOwner()) { Set(a, nv, b.GetZDOID(), secs); return; }
            EnsureRpc();
            if (ZRoutedRpc.instance == null) return;
            // Sends the creature's ZDO id, the target's id and the duration; only the receiver
            // acting as owner applies it.
            ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), RpcProv, nv.GetZDO().m_uid, b.GetZDOID(), secs);
            ProvokeRpc++;
        }

        private static void OnProv(long sender, ZDOID a, ZDOID b, float secs)
        {
            try
            {
                // Rejects non-finite durations from the network and later clamps to 0.5–60 s
                // before applying.
                if (ZNetScene.instance == null || !MagiaTx.Finite(secs)) return;
                GameObject go = ZNetScene.instance.FindInstance(a);
                Character c = go != null ? go.GetComponent<Character>() : null;
                ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
                // If ownership moved while the RPC was in flight, this client is no longer owner
                // and the request is dropped.
                if (c != null && nv != null && nv.IsValid() && nv.IsOwner())
                    Set(c, nv, b, Mathf.Clamp(secs, 0.5f, 60f));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant596.OnProv", e); }
        }

        private static void Set(Character a, ZNetView nv, ZDOID b, float secs)
        {
            if (ZNet.instance == null) return;
            ZDO z = nv.GetZDO();
            // Target and expiry live in the ZDO so that Scan on every client can rebuild s_prov
            // for the IsEnemy patch.
            z.Set("mr_prowokacja_cel", b);
            // The expiry is stored in network time, narrowed from double to float.
            z.Set("mr_prowokacja_do", (float)(ZNet.instance.GetTimeSeconds() + secs));
            Character t = Resolve(b);
            // If the target is not loaded here, only the ZDO is written; a later Scan picks it up
            // once the target resolves.
            if (t != null) { s_prov[a] = t; Force(a, t); }
            Provokes++;
        }

        private static Character Resolve(ZDOID id)
        {
            // Returns null for ZDOID.None, when there is no scene, or when the object is not
            // instantiated locally.
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            GameObject go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Character>() : null;
        }

        /// Wpisuje cel do pola MonsterAI i alarmuje stwora.
        private static void Force(Character a, Character b)
        {
            // Writes MonsterAI's m_targetCreature through a reflected field reference, then alerts
            // the creature.
            MonsterAI m = a.GetComponent<MonsterAI>();
            if (m == null) return;
            if (s_target == null) s_target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
            // Returns early when the target is already set, so repeated calls from Frame do not
            // re-alert the creature every time.
            if (s_target(m) == b) return;
            s_target(m) = b;
            try
            {
                if (s_alert == null) s_alert = AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) });
                // SetAlerted(true) is called through reflection; a missing method leaves s_alert
                // null and the call is skipped.
                s_alert?.Invoke(m, new object[] { true });
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant596.Force", e); }
        }

        /// <summary>
        /// Number of creatures known to be provoked as of the last Scan or Set.
        /// </summary>
        internal static int ProvokedNow { get { return s_prov.Count; } }

        // ---------------- para wrogów ------------------------------------

        private static void IsEnemyPost(Character a, Character b, ref bool __result)
        {
            // Only upgrades a false verdict, and returns at once when nothing is provoked, since
            // IsEnemy is called often.
            if (__result || s_prov.Count == 0 || a == null || b == null) return;
            try
            {
                // ab is true when a is forced onto b; ba is the reverse direction.
                Character fa; bool ab = s_prov.TryGetValue(a, out fa) && fa == b;
                Character fb; bool ba = s_prov.TryGetValue(b, out fb) && fb == a;
                if (!ab && !ba) return;
                // MagiaRules596.ProvokedEnemy still decides, so a provoked pair can remain
                // non-enemies, for example depending on the player flags.
                __result = MagiaRules596.ProvokedEnemy(false, a.IsPlayer(), b.IsPlayer(), ab, ba);
                if (__result) PairEnemy++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant596.IsEnemy", e); }
        }

        // ---------------- co klatkę --------------------------------------

        internal static void Frame(float now)
        {
            try
            {
                // Runs every frame so the RPC handler exists before any other client sends a
                // provocation request.
                EnsureRpc();
                PetPublish(Player.m_localPlayer);
                // Scan runs twice a second; forced targets are reapplied four times a second, and
                // only on the owner, where the creature's AI acts.
                if (now >= s_scanAt) { s_scanAt = now + 0.5f; Scan(); }
                if (now >= s_forceAt && s_prov.Count > 0)
                {
                    s_forceAt = now + 0.25f;
                    foreach (KeyValuePair<Character, Character> kv in s_prov)
                    {
                        // Entries with a dead target are skipped here; the next Scan ends them on
                        // the owner.
                        if (kv.Key == null || kv.Value == null || kv.Value.IsDead()) continue;
                        ZNetView nv = kv.Key.GetComponent<ZNetView>();
                        if (nv != null && nv.IsValid() && nv.IsOwner()) Force(kv.Key, kv.Value);
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant596.Frame", e); }
        }

        /// <summary>
        /// Both tables are fully rebuilt, so entries vanish as soon as their ZDO data is gone or
        /// the object is unloaded.
        /// </summary>
        private static void Scan()
        {
            // Procenty chowańców graczy (czyta je PetPrefix).
            s_petBonus.Clear();
            foreach (Player p in Player.GetAllPlayers())
            {
                ZNetView nv = p != null ? p.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) continue;
                float b = nv.GetZDO().GetFloat("mr_algiz_chowance_premia", 0f);
                // Only positive bonuses are stored, which lets PetPrefix exit on Count == 0 when
                // nobody has the effect.
                if (b > 0f) s_petBonus[p.GetPlayerID()] = b;
            }
            s_prov.Clear();
            if (ZNet.instance == null) return;
            double now = ZNet.instance.GetTimeSeconds();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer()) continue;
                ZNetView nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                ZDO z = nv.GetZDO();
                float until = z.GetFloat("mr_prowokacja_do", 0f);
                // An expiry of 0 or below marks a creature with no provocation.
                if (until <= 0f) continue;
                Character target = Resolve(z.GetZDOID("mr_prowokacja_cel"));
                // Expired or dead pairs are cleared only by the owner; other clients just leave
                // them out of s_prov.
                if (!MagiaRules596.Active(until, now) || target == null || target.IsDead() || c.IsDead())
                {
                    if (nv.IsOwner()) End(c, z, target);
                    continue;
                }
                s_prov[c] = target;
            }
        }

        /// <summary>
        /// Zeroes the ZDO fields so later scans skip this creature, and clears the AI target only
        /// if it still points at the provocation target, keeping any target the AI picked on its
        /// own.
        /// </summary>
        private static void End(Character a, ZDO z, Character b)
        {
            z.Set("mr_prowokacja_do", 0f);
            z.Set("mr_prowokacja_cel", ZDOID.None);
            MonsterAI m = a.GetComponent<MonsterAI>();
            if (m == null) return;
            if (s_target == null) s_target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
            if (b != null && s_target(m) == b) s_target(m) = null;
        }
    }
}
