// The engine's stand-in: Random placeholder (the engine part owns it) with only what the characters part uses.
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random s_rng = new System.Random(1);
        public static float value => (float)s_rng.NextDouble();
        public static float Range(float min, float max) => min + (float)s_rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : s_rng.Next(min, max);
    }
}
