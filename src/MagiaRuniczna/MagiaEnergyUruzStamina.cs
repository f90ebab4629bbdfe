namespace MagiaRuniczna
{
    // Uruz szybszego tempa jako obciążenie przepływu (klucz "uruz:szal"), gdy tryb obciążeń jest włączony.
    internal static class MagiaEnergyUruzStamina
    {
        internal static bool Loaded { get { return MagiaEnergy.BurdenOn; } }

        // True = obciążenie przekracza przepływ, łaska minęła.
        internal static bool Hold(float yPerSec)
        {
            // A fixed key, so the latest rate replaces the previous one.
            return MagiaEnergy.BurdenHold("uruz:szal", yPerSec);
        }

        internal static void Release()
        {
            MagiaEnergy.BurdenRelease("uruz:szal");
        }
    }
}
