// The game's stand-in: Heightmap placeholder (another part owns it) with only what the characters part uses.
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [System.Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
    public static Biome FindBiome(Vector3 point) => Biome.Meadows;
}
