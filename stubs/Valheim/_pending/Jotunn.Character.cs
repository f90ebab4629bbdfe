// The game's stand-in: Character, CharacterDrop and Heightmap placeholders for the Jotunn replacement (other parts own them).
using System.Collections.Generic;
using UnityEngine;
public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }
    public string m_name = "";
    public Faction m_faction;
}
public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer, m_levelMultiplier = true;
    }
    public List<Drop> m_drops = new List<Drop>();
}
public class Heightmap : MonoBehaviour
{
    [System.Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    [System.Flags] public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
}
