using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Wspólne zwolnienia E dla składni run i jawna własność E. Gdy celownik wskazuje obiekt, który sam
    // obsługuje E (przedmiot vanilla, cel moda, znak, glif, kula Sowilo), runa na sobie nie bierze E.
    // Przy naciśnięciu pierwsza runa, która zgłosi Claim, staje się właścicielem aż do puszczenia E.
    public static class MagiaUseTarget
    {
        private static bool s_prevHeld;
        private static bool s_pressOnObject;
        private static string s_owner;

        /// <summary>
        /// Starting 10 frames back makes the first Sync see a gap of more than 2 frames and
        /// recompute the target.
        /// </summary>
        private static int s_frame = -10;

        // E należy do obiektu, gdy którykolwiek z warunków jest spełniony.
        public static bool Rule(bool vanillaExempt, bool pickup, bool modObject, bool sign, bool pillarOrGlyph, bool light)
            => vanillaExempt || pickup || modObject || sign || pillarOrGlyph || light;

        // E na sobie: naciśnięcie nie padło na obiekt, a właściciela brak albo to ta sama runa.
        public static bool SelfRule(bool pressOnObject, string owner, string who)
            => !pressOnObject && (string.IsNullOrEmpty(owner) || owner == who);

        /// <summary>
        /// Pouring is allowed only when E is not exempt for vanilla and no rune holds it.
        /// </summary>
        public static bool PourRule(bool vanillaExempt, bool selfHolding)
            => !vanillaExempt && !selfHolding;

        /// <summary>
        /// Checks each term of Rule alone, every SelfRule branch and every PourRule branch on fixed
        /// inputs.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            bool ok =
                 Rule(true, false, false, false, false, false) && Rule(false, true, false, false, false, false)
                 && Rule(false, false, true, false, false, false) && Rule(false, false, false, true, false, false) && Rule(false, false, false, false, true, false) && Rule(false, false, false, false, false, true)
                 && !Rule(false, false, false, false, false, false)
                 && !SelfRule(true, null, "Raidho") && SelfRule(false, null, "Raidho") && SelfRule(false, "Raidho", "Raidho") && !SelfRule(false, "Uruz", "Raidho")
                 && !PourRule(true, false) && !PourRule(false, true) && PourRule(false, false);
            detail = ok ? "drzwi/skrzynia/podnoszenie > znak, słup, glif, kula Sowilo > E na sobie; jedno naciśnięcie = jedna akcja" : "kolejność E";
            return ok;
        }

        private static bool EHeldRaw()
        {
            // The raw E key is read as well as the mapped buttons, so E counts as held even if it
            // is rebound.
            try { return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse") || Input.GetKey(KeyCode.E); }
            catch (Exception ex) { MagiaLog.Site("MagiaUseTarget.EHeldRaw", ex); return false; }
        }

        // Raz na klatkę odczyt fizyczny: świeże naciśnięcie albo przerwa > 2 klatek przelicza cel
        // i zeruje właściciela; puszczenie E czyści stan.
        private static void Sync(Player p)
        {
            int fc = Time.frameCount;
            // Several runes call Sync in one frame; only the first call reads input, so all of
            // them see the same state.
            if (fc == s_frame) return;
            // A gap of more than 2 frames means nothing called Sync meanwhile, so a held E is
            // treated as a new press.
            bool resync = fc - s_frame > 2;
            s_frame = fc;
            // Releasing E clears the owner, which ends a rune's claim.
            if (!EHeldRaw()) { s_prevHeld = false; s_pressOnObject = false; s_owner = null; return; }
            // The target is fixed at the moment of the press; moving the aim while E is held does
            // not change who gets E.
            if (!s_prevHeld || resync) { s_pressOnObject = ObjectOwnsE(p); s_owner = null; }
            s_prevHeld = true;
        }

        // Celownik na przedmiocie do podniesienia albo na zwolnionym obiekcie vanilla – E należy do vanilla.
        public static bool VanillaExempt(Player p)
        {
            if (p == null) return false;
            try
            {
                if (CircleAimHover.HoverIsPickup(p)) return true;
                var hov = p.GetHoverObject();
                return MagiaObjSpell.IsExemptTarget(hov);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaUseTarget.VanillaExempt", ex); return false; }
        }

        // Czy celownik wskazuje któryś ze znaków run (Ingwaz, Dagaz, Gebo, Laguz, Pertho).
        public static bool SignAimed()
        {
            try
            {
                return RuneOfIngwaz.IngwazZone.AimedAny() != null || RuneOfDagaz.DagazZone.AimedAny() != null
                    || RuneOfGebo.GeboZone.AimedAny() != null || RuneOfLaguz.LaguzZone.AimedAny() != null
                    || RuneOfPertho.PerthoSign.AimedAny() != null;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaUseTarget.SignAimed", ex); return false; }
        }

        // Czy obiekt pod celownikiem zarządza E.
        public static bool ObjectOwnsE(Player p)
        {
            if (p == null) return false;
            bool exempt = false, pickup = false, modObj = false, sign = false, glyphBalon = false, sowilo = false;
            try
            {
                var hover = p.GetHoverObject();
                exempt = MagiaObjSpell.IsExemptTarget(hover);
                modObj = MagiaObjSpell.IsModTarget(hover);
                // Dowolny Interactable, który nie jest postacią, też trzyma E, chyba że księga zarządza E.
                if (!modObj && !exempt && hover != null && !MagiaObjSpell.BookOwnsE(p))
                    exempt = hover.GetComponentInParent<Character>() == null
                        && hover.GetComponentInParent<Interactable>() != null;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaUseTarget.ObjectOwnsE#hover", ex); }
            try { pickup = CircleAimHover.HoverIsPickup(p); }
            catch (Exception ex) { MagiaLog.Site("MagiaUseTarget.ObjectOwnsE#pick", ex); }
            // Each check has its own try block, so one failing source counts as false and the
            // others still count.
            sign = SignAimed();
            try
            {
                glyphBalon = MagiaCirclePour.IsAimingPourTarget(p) || CircleAimHover.TryGetAimedCircle(out _, out _, out _);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaUseTarget.ObjectOwnsE#glif", ex); }
            try { sowilo = RuneOfLight.RuneCaster.WouldConsumeUse(p); }
            catch (Exception ex) { MagiaLog.Site("MagiaUseTarget.ObjectOwnsE#sowilo", ex); }
            return Rule(exempt, pickup, modObj, sign, glyphBalon, sowilo);
        }

        public static bool PressOnObject(Player p) { Sync(p); return s_pressOnObject; }

        // E składni na sobie: wolno, gdy naciśnięcie nie padło na obiekt i E nie należy do innej runy.
        public static bool SelfMayUseE(Player p, string who)
        { Sync(p); return SelfRule(s_pressOnObject, s_owner, who); }

        // Przejęcie E przez runę: tylko przy trzymanym E, bez obiektu pod celownikiem i bez właściciela.
        public static void Claim(Player p, string who)
        {
            Sync(p);
            // The first Claim of a press wins; later runes cannot take E until it is released.
            if (s_prevHeld && !s_pressOnObject && s_owner == null) s_owner = who;
        }

        public static bool SelfHolding(Player p)
        { Sync(p); return s_owner != null; }
    }
}
