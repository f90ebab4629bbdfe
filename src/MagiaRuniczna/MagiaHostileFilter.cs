/*
 * Decides which characters offensive spells may target and why Tiwaz sealing is refused.
 * IsValidEnemy first rejects dead, player, tamed and summoned characters. It accepts name
 * fragments from a fixed list, and bosses. For the AnimalsVeg faction it applies the MagiaSynergy
 * rules and then the aggressor registry. Any other faction counts as an enemy. Summons are
 * recognized by component type name or by two ZDO flags.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    public static class MagiaHostileFilter
    {
        // Czy postać jest ważnym wrogim celem dla uroków.
        public static bool IsValidEnemy(Character c, long ownerPid = 0)
        {
            // ownerPid is only used by the animal registry check.
            if (c == null || c.IsDead()) return false;
            if (c.IsPlayer()) return false;
            if (c.IsTamed()) return false;
            if (IsDanceMinion(c)) return false;
            // Boss/Shaman/Greydwarf/StoneGolem — nawet przy frakcji zwierzęcej (AnimalsVeg).
            if (IsAlwaysHostilePrefab(c)) return true;
            try
            {
                if (c.GetFaction() == Character.Faction.AnimalsVeg)
                {
                    // Kenaz może chronić zwierzę; Kenaz + Wunjo w dziczy czyni je wrogim.
                    if (MagiaSynergy.ProtectAnimalFromKenaz(c)) return false;
                    if (MagiaSynergy.KenazWunjoWildsBurn(c.transform.position)) return true;
                    return IsAnimalHostile(c, ownerPid);
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaHostileFilter.IsValidEnemy#1", ex); }
            // Reached for every faction other than AnimalsVeg, and also when the animal checks
            // throw.
            return true;
        }

        /// <summary>
        /// Returns true with a Polish reason when sealing must be refused; false with a null reason
        /// means the target is allowed. Each check is guarded on its own, so an exception is logged
        /// and the next check still runs.
        /// </summary>
        public static bool TryGetTiwazDenyReason(Character c, out string reasonPl)
        {
            reasonPl = null;
            if (c == null || c.IsDead())
            {
                reasonPl = "Brak celu";
                return true;
            }

            try
            {
                if (c.IsPlayer())
                {
                    reasonPl = "Nie można pieczętować graczy / sojuszników";
                    return true;
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaHostileFilter.TryGetTiwazDenyReason#1", ex); }

            try
            {
                if (c.IsTamed())
                {
                    reasonPl = "Nie można pieczętować oswojonych zwierząt";
                    return true;
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaHostileFilter.TryGetTiwazDenyReason#2", ex); }

            if (IsDanceMinion(c))
            {
                reasonPl = "Nie można pieczętować przywołanego sojusznika";
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null character counts as heavy. A mass of 50 or more also qualifies. Exceptions fall
        /// through to false.
        /// </summary>
        public static bool IsHeavyOrBoss(Character c)
        {
            if (c == null) return true;
            try
            {
                if (c.IsBoss()) return true;
                if (c.GetMass() >= 50f) return true;
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaHostileFilter.IsHeavyOrBoss#1", ex); }
            return false;
        }

        // Oswojone zwierzę albo przywołany sojusznik.
        internal static bool IsPetOrSummon(Character c)
        {
            if (c == null) return false;
            try { if (c.IsTamed()) return true; } catch (System.Exception ex) { MagiaLog.Site("MagiaHostileFilter.IsPetOrSummon#1", ex); }
            return IsDanceMinion(c);
        }

        /// <summary>
        /// Three independently guarded checks: component lookup by type name, a scan of all
        /// MonoBehaviours by simple type name, and the ZDO bools rdm_minion and ra_minion. Any
        /// single hit is enough.
        /// </summary>
        private static bool IsDanceMinion(Character c)
        {
            try
            {
                if (c.GetComponent("DanceMinion") != null) return true;
                if (c.GetComponent("AlgizFamiliar") != null) return true;
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaHostileFilter.IsDanceMinion#1", ex); }

            try
            {
                MonoBehaviour[] comps = c.GetComponents<MonoBehaviour>();
                if (comps != null)
                {
                    for (int i = 0; i < comps.Length; i++)
                    {
                        if (comps[i] == null) continue;
                        string typeName = comps[i].GetType().Name;
                        if (typeName == "DanceMinion" || typeName == "AlgizFamiliar") return true;
                    }
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaHostileFilter.IsDanceMinion#2", ex); }
            try
            {
                ZNetView view = c.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    ZDO zdo = view.GetZDO();
                    if (zdo != null)
                    {
                        if (zdo.GetBool("rdm_minion", false)) return true;
                        if (zdo.GetBool("ra_minion", false)) return true;
                    }
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaHostileFilter.IsDanceMinion#3", ex); }
            return false;
        }

        // Nazwy prefabów, które chcemy traktować jako wrogie nawet przy Faction.AnimalsVeg.
        public static bool IsAlwaysHostilePrefab(Character c)
        {
            if (c == null) return false;
            string raw = null;
            try { raw = c.name; } catch (System.Exception ex) { MagiaLog.Site("MagiaHostileFilter.IsAlwaysHostilePrefab#1", ex); }
            if (string.IsNullOrEmpty(raw))
            {
                try { raw = c.m_name; } catch (System.Exception ex) { MagiaLog.Site("MagiaHostileFilter.IsAlwaysHostilePrefab#2", ex); }
            }
            if (string.IsNullOrEmpty(raw)) return false;

            string name = raw;
            if (name.EndsWith("(Clone)", System.StringComparison.Ordinal)) name = name.Substring(0, name.Length - 7);
            name = name.Trim();

            // Zawsze wrogie, nawet z Faction.AnimalsVeg.
            if (ContainsIgnore(name, "StoneGolem")) return true;
            if (ContainsIgnore(name, "Golem")) return true;
            if (ContainsIgnore(name, "Leech")) return true;
            if (ContainsIgnore(name, "Pijawka")) return true;
            if (ContainsIgnore(name, "Shaman")) return true;
            if (ContainsIgnore(name, "Greydwarf")) return true;
            if (ContainsIgnore(name, "Szaman")) return true;
            if (ContainsIgnore(name, "Blob")) return true;
            if (ContainsIgnore(name, "Wraith")) return true;
            if (ContainsIgnore(name, "Ghost")) return true;
            if (ContainsIgnore(name, "Draugr")) return true;

            try { if (c.IsBoss()) return true; } catch (System.Exception ex) { MagiaLog.Site("MagiaHostileFilter.IsAlwaysHostilePrefab#3", ex); }
            return false;
        }

        private static bool ContainsIgnore(string hay, string needle)
        {
            return hay.IndexOf(needle, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Passes the caster's id through, so the same animal can be a fair target for one player
        /// and not for another.
        /// </summary>
        private static bool IsAnimalHostile(Character animal, long ownerPid)
        {
            // Zwierzę jest celem tylko według rejestru agresorów.
            return MagiaAggressorTracker.IsAnimalFairGame(animal, ownerPid);
        }
    }
}
