namespace MagiaRuniczna
{
    /// <summary>
    /// v0.3.117: logika wyboru siadania bez UnityEngine — sprawdzana przez Self-test.
    /// </summary>
    internal static class MeditationPostureRules
    {
        /// <summary>
        /// Jedyny stan siadania, w którym medytacja się liczy: gracz siedzi sam, bez krzesła,
        /// statku, stanowiska i siodła.
        /// </summary>
        internal static bool Counts(bool sitting, bool attached, bool attachedToShip, bool controlsShip,
            bool hasDoodad, bool riding)
        {
            // Chairs, benches, beds, ships, helm, stations and saddles all disqualify; only bare
            // sitting counts.
            return sitting && !attached && !attachedToShip && !controlsShip && !hasDoodad &&
                   !riding;
        }

        /// <summary>
        /// Powód, dla którego postawa się nie liczy; pusty, gdy się liczy.
        /// </summary>
        internal static string Why(bool sitting, bool attached, bool attachedToShip, bool controlsShip,
            bool hasDoodad, bool riding)
        {
            // Check order sets which reason is shown when several apply; ship wins over a generic
            // attachment.
            if (!sitting) return "nie siedzi";
            if (controlsShip || attachedToShip) return "ster lub statek";
            if (attached) return "przyczepiony (krzesło, ława, łóżko)";
            if (hasDoodad) return "stanowisko";
            if (riding) return "siodło";
            // Empty exactly when Counts returns true for the same arguments.
            return "";
        }
    }
}
