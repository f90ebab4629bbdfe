/*
 * Installs shared Harmony hooks for every registered kind of summon. Each kind supplies callbacks,
 * and the hooks consult them in registration order. The first Register call installs four hooks: a
 * postfix that lowers the local player's maximum Eitr by each kind's reservation, a postfix that
 * clears hostility between owners and their summons and among summons of one kind, and prefixes
 * that stop summons from being healed or raising skills. Later calls only append to the list that
 * the hooks already read. ClampEitr brings current Eitr down to the lowered maximum when called.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Wspólne łatki przywołań: rezerwa Eitru, odpowiedź AI na przywołańca, blokada leczenia i podnoszenia umiejętności.
    internal static class MagiaSummonPatches
    {
        /// <summary>
        /// Callbacks for one kind of summon. The hooks call them on every invocation without null
        /// checks, so each delegate must be set.
        /// </summary>
        internal sealed class Kind
        {
            internal readonly string Name;
            internal readonly ManualLogSource Log;
            /// <summary>
            /// Returns the owning player's ID for a character that is a summon of this kind, or
            /// null otherwise. The heal and skill prefixes treat HasValue alone as membership.
            /// </summary>
            internal readonly Func<Character, long?> OwnerOf;
            /// <summary>
            /// Eitr held back from the given player's maximum. Values of zero or less leave the
            /// maximum untouched.
            /// </summary>
            internal readonly Func<long, float> ReservedFor;
            /// <summary>
            /// Evaluated on every heal attempt rather than once, so its answer can change between
            /// calls.
            /// </summary>
            internal readonly Func<bool> BlockHealing;

            internal Kind(string name, ManualLogSource log, Func<Character, long?> ownerOf, Func<long, float> reservedFor, Func<bool> blockHealing)
            {
                Name = name;
                Log = log;
                OwnerOf = ownerOf;
                ReservedFor = reservedFor;
                BlockHealing = blockHealing;
            }
        }

        /// <summary>
        /// Registered kinds in registration order. Every hook loops over all of them.
        /// </summary>
        private static readonly List<Kind> s_kinds = new List<Kind>(2);
        /// <summary>
        /// Set before any patch attempt, so a later registration never patches again, even if the
        /// first attempt failed.
        /// </summary>
        private static bool s_applied;
        /// <summary>
        /// This flag and the next are set only once the matching prefix is installed. Until then
        /// the prefix lets the original method run.
        /// </summary>
        private static bool s_healReady;
        private static bool s_raiseReady;

        internal static int KindCount { get { return s_kinds.Count; } }

        // Rejestracja rodzaju przywołań; łatki zakładane są tylko przy pierwszej rejestracji.
        internal static void Register(Harmony harmony, Kind kind)
        {
            // A null kind is ignored and does not trigger patching.
            if (kind == null) return;
            s_kinds.Add(kind);
            // The hooks read s_kinds on each call, so a kind added after patching is covered
            // without patching again.
            if (s_applied)
            {
                if (kind.Log != null) kind.Log.LogInfo("Łatki przywołań (wspólne) obejmują teraz też " + kind.Name + ".");
                return;
            }
            s_applied = true;
            // Only the first registered kind's log reports patch results.
            ManualLogSource log = kind.Log;
            try
            {
                // Accessor for the current-Eitr field, used by ClampEitr to write it directly. It
                // shares a try block with the GetMaxEitr hook, so if this throws, that hook is
                // skipped as well.
                s_eitr = AccessTools.FieldRefAccess<Player, float>("m_eitr");
                MethodInfo getMax = AccessTools.Method(typeof(Player), "GetMaxEitr");
                if (getMax == null)
                {
                    if (log != null) log.LogWarning("GetMaxEitr nie znaleziony – rezerwa Eitru wyłączona.");
                }
                else
                {
                    harmony.Patch(getMax, postfix: new HarmonyMethod(typeof(MagiaSummonPatches), "PostfixMaxEitr"));
                    if (log != null) log.LogInfo("Rezerwa Eitru (GetMaxEitr) aktywna.");
                }
            }
            catch (Exception ex)
            {
                if (log != null) log.LogWarning("Patch rezerwy Eitru pominięty: " + ex.Message);
            }
            // Each hook has its own try block, so one failure does not stop the others.
            try
            {
                // The two-Character overload is looked up explicitly. If it is not found, no
                // postfix is installed.
                MethodInfo isEnemy = AccessTools.Method(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) });
                if (isEnemy != null) harmony.Patch(isEnemy, postfix: new HarmonyMethod(typeof(MagiaSummonPatches), "PostfixIsEnemy"));
                if (log != null) log.LogInfo("Patch AI przywołań aktywny.");
            }
            catch (Exception ex)
            {
                if (log != null) log.LogWarning("Patch AI przywołań pominięty: " + ex.Message);
            }

            // Blokada leczenia przywołańców (prefiks Character.Heal).
            try
            {
                MethodInfo heal = AccessTools.Method(typeof(Character), "Heal", new Type[] { typeof(float), typeof(bool) });
                if (heal == null)
                {
                    if (log != null) log.LogWarning("Character.Heal nie znaleziony – blokada leczenia minionów niedostępna.");
                }
                else
                {
                    harmony.Patch(heal, prefix: new HarmonyMethod(typeof(MagiaSummonPatches), "HealPrefix"));
                    // Set only after Patch returns, so a throwing Patch leaves the prefix
                    // disabled.
                    s_healReady = true;
                    if (log != null) log.LogInfo("Blokada leczenia przywołań: aktywna.");
                }
            }
            catch (Exception ex)
            {
                s_healReady = false;
                if (log != null) log.LogWarning("Patch leczenia minionów pominięty: " + ex.Message);
            }

            // Przywołańcy nie podnoszą umiejętności (prefiks Character.RaiseSkill).
            try
            {
                // Looked up by name alone, without parameter types.
                MethodInfo raiseSkill = AccessTools.Method(typeof(Character), "RaiseSkill");
                if (raiseSkill == null)
                {
                    if (log != null) log.LogWarning("Character.RaiseSkill nie znaleziony – cisza minionów niedostępna.");
                }
                else
                {
                    harmony.Patch(raiseSkill, prefix: new HarmonyMethod(typeof(MagiaSummonPatches), "RaisePrefix"));
                    s_raiseReady = true;
                    if (log != null) log.LogInfo("Cisza RaiseSkill przywołań: aktywna.");
                }
            }
            catch (Exception ex)
            {
                s_raiseReady = false;
                if (log != null) log.LogWarning("Patch RaiseSkill minionów pominięty: " + ex.Message);
            }
        }

        // Każdy rodzaj przywołań rezerwuje część maksymalnego Eitru lokalnego gracza.
        private static void PostfixMaxEitr(Player __instance, ref float __result)
        {
            // Only the local player's maximum is reduced. Other Player objects keep the unmodified
            // value.
            if (__instance == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
            long pid = __instance.GetPlayerID();
            for (int i = 0; i < s_kinds.Count; i++)
            {
                float reserved = s_kinds[i].ReservedFor(pid);
                // Subtracted per kind and floored at zero after each step. For example, a maximum
                // of 100 with reservations of 30 and 80 becomes 70 and then 0, rather than -10.
                if (reserved > 0f) __result = Mathf.Max(0f, __result - reserved);
            }
        }

        // Przycina bieżący Eitr lokalnego gracza do pomniejszonego maksimum.
        internal static void ClampEitr(Player p)
        {
            // GetMaxEitr passes through PostfixMaxEitr, so the clamp target already includes every
            // reservation.
            if (p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            try
            {
                float max = p.GetMaxEitr();
                // The 0.01 margin ignores tiny float differences. With a maximum of 70, Eitr of
                // 70.005 stays, while 75 is set to 70. Nothing happens if the field accessor was
                // not obtained.
                if (p.GetEitr() > max + 0.01f && s_eitr != null) s_eitr.Invoke(p) = max;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSummonPatches.ClampEitr", ex); }
        }
        /// <summary>
        /// Stays null until the first Register, and ClampEitr writes nothing until then.
        /// </summary>
        private static AccessTools.FieldRef<Player, float> s_eitr;

        // Właściciel i jego przywołańcy, a także przywołańcy między sobą, nie są wrogami.
        private static void PostfixIsEnemy(Character a, Character b, ref bool __result)
        {
            // Only turns hostile pairs friendly, never the reverse.
            if (!__result) return;
            if (a == null || b == null) return;
            for (int i = 0; i < s_kinds.Count; i++)
            {
                // Both owners come from the same kind in each iteration. The check at the end of
                // the loop therefore matches only two summons of one kind; summons of different
                // kinds stay hostile through this check.
                long? oa = s_kinds[i].OwnerOf(a);
                long? ob = s_kinds[i].OwnerOf(b);
                // Here a is a summon and b is its own owner.
                if (oa != null && b.IsPlayer())
                {
                    Player pb = b as Player;
                    if (pb != null && pb.GetPlayerID() == oa.Value) { __result = false; return; }
                }
                // The mirrored case: b is a summon and a is its owner.
                if (ob != null && a.IsPlayer())
                {
                    Player pa = a as Player;
                    if (pa != null && pa.GetPlayerID() == ob.Value) { __result = false; return; }
                }
                // Any two summons of the same kind are friendly, even with different owners,
                // because only the presence of an owner is compared.
                if (oa != null && ob != null) { __result = false; return; }
            }
        }

        // Minion nie przyjmuje leczenia, gdy jego rodzaj blokuje leczenie.
        static bool HealPrefix(Character __instance, float hp)
        {
            try
            {
                // Zero or negative heals and players pass through. Returning true lets the
                // original Heal run.
                if (!s_healReady || hp <= 0f || __instance == null || __instance is Player) return true;
                for (int i = 0; i < s_kinds.Count; i++)
                {
                    Kind kind = s_kinds[i];
                    // Heal is skipped for a summon of any kind whose BlockHealing is true at that
                    // moment.
                    if (kind.BlockHealing() && kind.OwnerOf(__instance).HasValue) return false;
                }
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSummonPatches#L119", ex); return true; }
        }

        // Minion nie podnosi umiejętności.
        static bool RaisePrefix(Character __instance)
        {
            try
            {
                // Any character owned under any kind is blocked, with no per-kind switch.
                if (!s_raiseReady || __instance == null) return true;
                for (int i = 0; i < s_kinds.Count; i++)
                    if (s_kinds[i].OwnerOf(__instance).HasValue) return false;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSummonPatches.RaisePrefix", ex); }
            // Reached both when no kind claims the character and after a caught exception.
            return true;
        }
    }
}
