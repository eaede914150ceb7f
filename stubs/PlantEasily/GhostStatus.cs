// Stand-in for the optional PlantEasily plug-in: a plug-in with its GUID whose GhostStatus rates a placement
// ghost the way its grid colours it (wrong biome for the ghost's plant, lacking resources, else healthy).
using BepInEx;
using UnityEngine;

namespace Advize_PlantEasily
{
    public enum Status { Healthy, LackResources, NoSpace, WrongBiome }

    [BepInPlugin("advize.PlantEasily", "PlantEasily", "2.0.0")]
    public class PlantEasily : BaseUnityPlugin
    {
    }

    public static class GhostStatus
    {
        public static Status EvaluateStatus(GameObject ghost, bool hasResources)
        {
            var plant = ghost.GetComponent<Plant>();
            if (plant != null && (plant.m_biome & Heightmap.FindBiome(ghost.transform.position)) == 0)
                return Status.WrongBiome;
            return hasResources ? Status.Healthy : Status.LackResources;
        }
    }
}
