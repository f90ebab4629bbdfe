using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.42.150: gdy ginie stwór (nie gracz), zwierzęta w promieniu 25 m natychmiast
    /// stają się czujne, a drapieżniki rzucają się na zabójcę. Forma odpowiednia do
    /// klasy istoty: <see cref="MonsterAI.SetTarget"/> to mechanizm, na którym gra sama
    /// opiera pamięć o celu, <see cref="BaseAI.Alert"/> bezpieczniejsza dla zwierzęcia,
    /// które zaczęło uciekać. Postfiks na Character.OnDeath jest tu bezpieczny: obserwuje,
    /// niczego nie zmienia, pomyłka to dodatkowa czujność.
    /// </summary>
    internal static class MagiaDeathAlert
    {
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<float> Radius;

        /// <summary>0.42.151: drapieżnik reaguje na śmierć innego (nie gracza) tylko w tak
        /// małym dystansie od zabójcy — bez tego stado zaczynało gonić przez pół lasu za
        /// byle zwierzęciem ginącym w spięciu między sobą. Dodatkowo reakcja zawsze jest
        /// ograniczona jego własnym zasięgiem wzroku z gry. 0 wyłącza reakcję bojową.
        /// (30 → 40 m: 30 w praktyce nie łapało scen obok grupy albo tuż przy ziemi, a 40 m
        /// to nadal mniej niż wzrok zwykłego drapieżnika z gry.)</summary>
        internal static ConfigEntry<float> Chase;

        private static MethodInfo s_setTarget;
        private static MethodInfo s_wakeup;
        private static AccessTools.FieldRef<Character, HitData> s_lastHit;
        internal static int Alerted, Hunted;

        internal static void Apply(Harmony h, ConfigFile cfg)
        {
            try
            {
                On = cfg.Bind("Swiat", "ReakcjaStworowNaSmiercV1", true,
                    "0.42.150: stwory w pobliżu reagują, gdy obok ginie inny stwór (czujność, ucieczka zwierząt, pościg drapieżników).");
                Radius = cfg.Bind("Swiat", "ReakcjaStworowPromienV1", 25f,
                    new ConfigDescription("0.42.150: promień (m), w którym stwory słyszą śmierć innego.",
                        new AcceptableValueRange<float>(5f, 60f)));
                Chase = cfg.Bind("Swiat", "ReakcjaStworowPosciegV2", 40f,
                    new ConfigDescription("0.42.151: drapieżnik rusza na zabójcę, jeśli ten jest najwyżej tyle metrów od niego " +
                        "I w zasięgu wzroku samego stwora (jego własny zasięg z gry).",
                        new AcceptableValueRange<float>(0f, 150f)));
                // The lookups are separate so that a missing SetTarget, Wakeup or m_lastHit only
                // removes the chase part. The log line below reports which ones were found.
                s_setTarget = AccessTools.Method(typeof(MonsterAI), "SetTarget", new[] { typeof(Character) });
                s_wakeup = AccessTools.Method(typeof(MonsterAI), "Wakeup");
                try { s_lastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit"); }
                catch (Exception ex) { MagiaLog.Site("MagiaDeathAlert.LastHit", ex); }

                var od = AccessTools.Method(typeof(Character), "OnDeath");
                if (od != null)
                    h.Patch(od, postfix: new HarmonyMethod(typeof(MagiaDeathAlert), "DeathPost"));
                MagiaRunicznaPlugin.Log?.LogInfo("[0.42.150] reakcja stworów na śmierć: " + (od != null ? "podpięta" : "BRAK OnDeath") +
                    ", cel " + (s_setTarget != null) + ", ostatni cios " + (s_lastHit != null));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaDeathAlert.Apply", ex); }
        }

        private static void DeathPost(Character __instance)
        {
            try
            {
                // Players dying never trigger this; only non-player deaths alert the area. A null
                // On (Apply failed before binding) also disables it.
                if (On == null || !On.Value || __instance == null || __instance.IsPlayer()) return;
                Character killer = null;
                // The killer comes from the victim's last recorded hit. If the field ref is
                // missing or the attacker is gone, killer stays null and creatures are only
                // alerted, never sent to chase.
                try { var lh = s_lastHit != null ? s_lastHit.Invoke(__instance) : null; killer = lh?.GetAttacker(); }
                catch (Exception ex) { MagiaLog.Site("MagiaDeathAlert.Killer", ex); }
                var pos = __instance.transform.position;
                var r = Radius.Value;
                foreach (var c in Character.GetAllCharacters())
                {
                    if (c == null || c == __instance || c.IsPlayer() || c.IsDead()) continue;
                    // Tamed creatures are skipped before the distance check, so they never get
                    // Alert or a chase target from another creature's death.
                    if (c.IsTamed()) continue; // oswojone nie biegną do cudzej krwi
                    // Radius is between 5 and 60 m from the victim's position. For example, a wolf
                    // 30 m away with Radius 25 is skipped entirely.
                    if (Vector3.Distance(c.transform.position, pos) > r) continue;
                    var ai = c.GetComponent<BaseAI>();
                    if (ai == null) continue;
                    ai.Alert();
                    Alerted++;
                    // 0.42.151: pościg tylko, gdy zabójca jest blisko ofiary i blisko drapieżnika.
                    if (ai is MonsterAI m && killer != null && killer != c &&
                        MagiaDeathKeepRules.WithinSenses(
                            MagiaDeathKeepRules.Dist(c.transform.position, killer.transform.position),
                            MagiaDeathKeepRules.Dist(c.transform.position, pos),
                            Chase.Value, m.m_viewRange))
                    {
                        var zn = c.GetComponent<ZNetView>();
                        // Only the owner of the network view changes the target, so a creature is
                        // not retargeted by a peer that does not own it. The enemy check stops a
                        // predator from chasing something of its own faction.
                        if (zn != null && zn.IsValid() && zn.IsOwner() && BaseAI.IsEnemy(c, killer))
                        {
                            // The call is skipped when reflection did not find the method. The
                            // wake-up comes before the target so the creature acts on the new
                            // target.
                            s_wakeup?.Invoke(m, null);
                            s_setTarget?.Invoke(m, new object[] { killer });
                            Hunted++;
                        }
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaDeathAlert.DeathPost", ex); }
        }
    }
}
