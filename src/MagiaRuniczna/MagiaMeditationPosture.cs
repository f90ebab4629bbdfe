/*
 * Decides whether the player's current posture counts for meditation. It reads sitting,
 * attachment, riding, ship control and doodad control from Player and leaves the verdict to
 * MeditationPostureRules. Counts logs the reason only when it changes. ReadyToSit applies the same
 * rules with sitting assumed.
 */
using UnityEngine;
namespace MagiaRuniczna
{
    internal static class MagiaMeditationPosture
    {
        private static string s_lastWhy;
        // Siedzi w praktyce = siedzi, ale nie jest przyczepiony ani do konkretnego
        // steru, ani do krzesła/łóżka, ani do statku. IsSitting samo nie wystarcza:
        // gracz przyczepiony też siedzi – to nie jest praktyka medytacyjna.
        internal static bool Counts(Player p)
        {
            // Every flag starts false. If a Player call throws, the flags read before it keep
            // their values, the rest stay false, and the verdict is still computed.
            bool sit = false, attached = false, ship = false, boat = false, doodad = false, riding = false;
            try
            {
                sit = p.IsSitting();
                attached = p.IsAttached();
                ship = p.IsAttachedToShip();
                riding = p.IsRiding();
                // Steering a ship counts separately from being attached to one.
                boat = p.GetControlledShip() != null;
                IDoodadController dc = p.GetDoodadController();
                // A doodad controller counts only if one exists and reports itself as valid.
                doodad = dc != null && dc.IsValid();
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaMeditationPosture.Counts", e); }
            bool ok = MeditationPostureRules.Counts(sit, attached, ship, boat, doodad, riding);
            // The reason is empty when the posture counts.
            string why = ok ? "" : MeditationPostureRules.Why(sit, attached, ship, boat, doodad, riding);
            // Przyczyna logowana tylko przy zmianie, nie co klatkę.
            if (why != s_lastWhy)
            {
                s_lastWhy = why;
                try
                {
                    if (why == "") MagiaRunicznaPlugin.Log.LogInfo("Medytacja: siedzenie liczone (siedzi bez przyczepienia do steru, krzesła, łóżka ani statku)");
                    else if (why != "nie siedzi") MagiaRunicznaPlugin.Log.LogInfo("Medytacja: siedzenie NIE liczy się: " + why);
                }
                catch (System.Exception e) { MagiaLog.Site("MagiaMeditationPosture.Log", e); }
            }
            return ok;
        }
        // To samo co Counts, ale bez wymogu siedzenia.
        internal static bool ReadyToSit(Player p)
        {
            bool attached = false, ship = false, boat = false, doodad = false, riding = false;
            try
            {
                attached = p.IsAttached();
                ship = p.IsAttachedToShip();
                riding = p.IsRiding();
                boat = p.GetControlledShip() != null;
                IDoodadController dc = p.GetDoodadController();
                doodad = dc != null && dc.IsValid();
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaMeditationPosture.ReadyToSit", e); }
            // Sitting is forced to true, so only the attachment, riding and control flags decide
            // the result.
            return MeditationPostureRules.Counts(true, attached, ship, boat, doodad, riding);
        }
    }
}
