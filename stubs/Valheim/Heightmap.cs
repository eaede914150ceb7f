// Stand-in for the game's Heightmap: the world's biomes. The stand-in world has one biome everywhere
// (s_worldBiome), which a caller may change.
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    public static Biome s_worldBiome = Biome.Meadows;

    public static Biome FindBiome(Vector3 point) => s_worldBiome;
}
