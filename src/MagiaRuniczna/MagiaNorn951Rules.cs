namespace MagiaRuniczna
{
    internal static class MagiaNorn951Rules
    {
        /// <summary>Wzmocnienie świetlika przy działającym filarze.</summary>
        internal static float PylonGlow(bool linked) { return linked ? 0.35f : 0.12f; }

        /// <summary>Odległość od pnia, z której pień uznaje się za „domowy”.</summary>
        internal const float NearM = 40f;

        internal static float HeartGrowth { get { return 2.7380953f; } }
    }
}
