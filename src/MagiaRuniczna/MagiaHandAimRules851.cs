namespace MagiaRuniczna
{
    // Wydzielona reguła (0.40.851): czy linia strzału trafia w przeszkodę
    // wyraźnie (ponad 0,6 m) przed swoim końcem.
    internal static class MagiaHandAimRules851
    {
        internal static bool BlockedEarly(float hitDist, float total)
        {
            // Example: total 5 m, a hit at 4.3 m is early, a hit at 4.5 m is not.
            return hitDist < total - 0.6f;
        }
    }
}
