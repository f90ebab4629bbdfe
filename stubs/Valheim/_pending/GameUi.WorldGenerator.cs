// The game's stand-in: placeholder WorldGenerator for the UI part until the world part's lands.
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => Heightmap.Biome.Meadows;
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask) { mask = Color.black; return 0f; }
}
