using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // E = Use: jeden Prefix na Player.Interact. Gdy ktorakolwiek runa zarzadza E, vanilla nie dostaje E;
    // nic nie zarzadza -> zwykly E.
    public static class MagiaUseArbiter
    {
        internal static int Count => s_rules.Count;

        private static bool s_patched;

        // Licznik przypadkow, w ktorych E oddano vanilla przed regulami run.
        internal static int VanillaPassed;

        /// <summary>
        /// Linear search by key; the rule list stays small because Register refuses duplicate
        /// names.
        /// </summary>
        internal static bool Has(string name)
        {
            for (int i = 0; i < s_rules.Count; i++)
                if (s_rules[i].Key == name) return true;
            return false;
        }

        internal static void Unregister(string name) => s_rules.RemoveAll(r => r.Key == name);

        /// <summary>
        /// A null rule is ignored. A repeated name keeps the first rule and skips the patch attempt
        /// for that call.
        /// </summary>
        public static void Register(Harmony harmony, string name, Func<Player, bool> consumes)
        {
            if (consumes == null) return;
            for (int i = 0; i < s_rules.Count; i++)
                if (s_rules[i].Key == name) return;
            s_rules.Add(new KeyValuePair<string, Func<Player, bool>>(name, consumes));
            // Interact is patched at most once however many runes register; a null harmony still
            // stores the rule for a later call to patch with.
            if (s_patched || harmony == null) return;
            // Tries the three-argument overload first, then any overload of that name.
            var m = AccessTools.Method(typeof(Player), "Interact", new[] { typeof(GameObject), typeof(bool), typeof(bool) })
                 ?? AccessTools.Method(typeof(Player), "Interact");
            if (m == null) { if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogError("Brak Player.Interact – arbiter E nie działa"); return; }
            harmony.Patch(m, prefix: new HarmonyMethod(typeof(MagiaUseArbiter), nameof(Prefix)));
            s_patched = true;
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips the original Interact, so E goes either to
        /// the runes or to the game, never to both.
        /// </summary>
        private static bool Prefix(Player __instance)
        {
            // true = przepusc do vanilla.
            return !Decide(__instance);
        }

        internal static bool Decide(Player p)
        {
            // The vanilla-first check runs before any rule, so a door or chest under the cursor
            // keeps E even when a rune rule would claim it.
            if (VanillaFirst(p)) { VanillaPassed++; return false; }
            return DecideRules(s_rules, true, p);
        }

        // E zostaje przy vanilla, gdy cel jest vanillowym Interactable, nie jest celem moda,
        // nie trwa atak i zadna runa nie trzyma E.
        public static bool VanillaFirstRule(bool vanillaInteractable, bool modTarget, bool lmbCasting, bool runeHoldsE)
            => vanillaInteractable && !modTarget && !lmbCasting && !runeHoldsE;

        // Vanillowy Interactable: typ implementujacy Interactable spoza asembly arbitera.
        public static bool VanillaInteractableType(Type t)
            => t != null && typeof(Interactable).IsAssignableFrom(t) && t.Assembly != typeof(MagiaUseArbiter).Assembly;

        // Tylko dla lokalnego gracza: sprawdza Interactable pod kursorem i czy cokolwiek z moda chce E.
        internal static bool VanillaFirst(Player p)
        {
            // Only the local player is checked; for any other player the runes' rules decide.
            if (p == null || p != Player.m_localPlayer) return false;
            try
            {
                var hover = p.GetHoverObject();
                if (hover == null) return false;
                var interactable = hover.GetComponentInParent<Interactable>() as Component;
                bool vanillaInteractable = interactable != null && VanillaInteractableType(interactable.GetType());
                // With no Interactable under the cursor, or one defined in this add-on's assembly,
                // the rules decide.
                if (!vanillaInteractable) return false;
                bool modTarget = MagiaObjSpell.IsModTarget(hover);
                // Holding attack hands E to the runes even over a vanilla object.
                bool lmbCasting = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack");
                bool runeHoldsE = MagiaGlyphPlace.Pending || MagiaUseTarget.SelfHolding(p);
                return VanillaFirstRule(vanillaInteractable, modTarget, lmbCasting, runeHoldsE);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaUseArbiter.VanillaFirst", ex); return false; }
        }

        private static readonly List<KeyValuePair<string, Func<Player, bool>>> s_rules = new List<KeyValuePair<string, Func<Player, bool>>>();

        // Pyta kazda regule; wystarczy jedna, by E zostalo przy runach. log = zapis bledow regul.
        internal static bool DecideRules(List<KeyValuePair<string, Func<Player, bool>>> rules, bool log, Player p)
        {
            // Every rule is called even after one returns true, so each rule's side effects still
            // run on each press.
            bool stay = false;
            for (int i = 0; i < rules.Count; i++)
            {
                // A throwing rule counts as not claiming E and does not stop the rules after it.
                try { if (rules[i].Value(p)) stay = true; }
                catch (Exception ex) { if (log) MagiaLog.Site("MagiaUseArbiter." + rules[i].Key, ex); }
            }
            return stay;
        }
    }
}
