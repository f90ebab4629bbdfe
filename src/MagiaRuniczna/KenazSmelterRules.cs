namespace MagiaRuniczna
{
    // Czysta logika wyjątku od bloku (Dym Fali OBJ-02, ADR-044).
    //
    // Fakty (ug_smelter): "Smelter can operate only indoors within roofed area."
    // i blok dymu. W strefie Kenaz blokada dymu i wymóg dachu są pomijane;
    // poza strefą ognisko pracuje normalnie.
    internal static class KenazSmelterRules
    {
        internal static bool ZoneLive(bool active, bool dispelling)
        {
            return active && !dispelling;
        }

        /// <summary>
        /// Inside the zone a smoke block never stops the smelter; outside, the native result
        /// stands.
        /// </summary>
        internal static bool Blocked(bool inKenaz, bool rawBlocked)
        {
            return !inKenaz && rawBlocked;
        }

        internal static bool HaveRoof(bool inKenaz, bool requiresRoof, bool rawRoof)
        {
            // Inside the zone a roof requirement counts as met; a real roof counts everywhere.
            // Without a requirement the zone adds nothing.
            return (inKenaz && requiresRoof) || rawRoof;
        }

        // Czy natywna blokada została pominięta przez strefę.
        internal static bool Skipped(bool inKenaz, bool rawBlocked, bool requiresRoof, bool rawRoof)
        {
            // True only when the zone overrode something; inside the zone with no block and a roof
            // present, nothing was skipped.
            return inKenaz && (rawBlocked || (requiresRoof && !rawRoof));
        }

        // Notatka dla operatora: którą natywną blokadę pominięto.
        internal static string Note(bool inKenaz, bool rawBlocked, bool requiresRoof, bool rawRoof)
        {
            // Nothing was skipped, so there is no note.
            if (!Skipped(inKenaz, rawBlocked, requiresRoof, rawRoof))
                return "";
            bool roofMissing = requiresRoof && !rawRoof;
            string why = rawBlocked && roofMissing ? "dym zablokowany/dach"
                : rawBlocked ? "dym zablokowany" : "dach";
            return why + " – pominięte przez Kenaz";
        }

        internal static int Code(bool inKenaz, bool rawBlocked, bool requiresRoof, bool rawRoof)
        {
            // Bit 1 for a skipped smoke block, bit 2 for a skipped roof, bit 4 for inside the
            // zone; outside the zone always 0, and both skipped gives 7.
            return !inKenaz ? 0 : (rawBlocked ? 1 : 0) | (requiresRoof && !rawRoof ? 2 : 0) | 4;
        }

        // Pierwsza odmowa jest notowana od razu, kolejne dopiero po odstępie.
        internal static bool MayLog(float now, float lastAt, float gap)
        {
            // A negative lastAt means nothing has been logged yet; otherwise a log is allowed once
            // at least gap seconds have passed, so 10 after 7 with gap 5 is refused and 12 is
            // allowed.
            return lastAt < 0f || now - lastAt >= gap;
        }

        internal static bool SelfTest()
        {
            // v0.42.120: każda nazwana formuła zapory krania dostaje własną asercję.
            return !Blocked(true, true) && Blocked(false, true) && !Blocked(false, false) &&
                HaveRoof(true, true, false) && !HaveRoof(false, true, false) && HaveRoof(false, true, true) &&
                !HaveRoof(true, false, false) &&
                Skipped(true, true, false, false) && Skipped(true, false, true, false) &&
                !Skipped(true, false, true, true) && !Skipped(false, true, true, false) &&
                Note(true, true, true, false) == "dym zablokowany/dach – pominięte przez Kenaz" &&
                Note(true, true, false, false) == "dym zablokowany – pominięte przez Kenaz" &&
                Note(true, false, true, false) == "dach – pominięte przez Kenaz" &&
                Note(false, true, true, false) == "" && Note(true, false, false, false) == "" &&
                Code(false, true, true, false) == 0 && Code(true, false, false, false) == 4 &&
                Code(true, true, true, false) == 7 && ZoneLive(true, false) && !ZoneLive(true, true) &&
                !ZoneLive(false, false) &&
                MayLog(10f, -1f, 5f) && !MayLog(10f, 7f, 5f) && MayLog(12f, 7f, 5f);
        }
    }
}
