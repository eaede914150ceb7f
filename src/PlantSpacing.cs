using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimUtilsByAi.Features
{
    /// <summary>
    /// Rejects a sapling's placement while an already planted thing stands
    /// inside its grow radius, so a new seed doesn't land on top of an existing
    /// tree, crop or mushroom; PlantEasily's ghost grid gets the same answer
    /// through a postfix on its own status call.
    /// </summary>
    internal static class PlantSpacing
    {
        private static ConfigEntry<bool> _enabled = null;

        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("World", "PlantSpacing", true,
                Plugin.Synced("A sapling or seed can't be planted too close to another planted thing: " +
                              "saplings, grown crops and planted mushrooms or bushes. Off: vanilla, " +
                              "which lets you plant on top of them."));
        }

        // Default and Default_small too, so colliders outside the piece layers are found.
        private static readonly int Mask =
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item");
        /// <summary>
        /// Shared and non-allocating; the check only runs on the main thread. More than 256 hits
        /// are silently cut off.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[256];

        // Check radius for a planted bush or mushroom ghost, which has no Plant.
        private const float PickableRadius = 0.5f;

        /// <summary>
        /// Built on first use, once ZNetScene has its prefabs; it stays as built for the rest of
        /// the session.
        /// </summary>
        private static HashSet<string> _grownPrefabs;
        private static float _largestGrowRadius;

        /// <summary>Whether a sapling, or a pickable that needs cultivated
        /// ground, has another planted thing within its radius.</summary>
        private static bool Crowded(GameObject ghost)
        {
            Plant plant = ghost.GetComponent<Plant>();
            float radius;
            // Ghosts that are neither a sapling nor a cultivated-ground pickable are never
            // blocked.
            if (plant != null)
                radius = plant.m_growRadius;
            else if (ghost.GetComponent<Pickable>() != null && ghost.GetComponent<Piece>().m_cultivatedGroundOnly)
                radius = PickableRadius;
            else
                return false;

            if (_grownPrefabs == null)
            {
                List<Plant> saplings = ZNetScene.instance.m_prefabs
                    .Where(prefab => prefab != null).Select(prefab => prefab.GetComponent<Plant>())
                    .Where(sapling => sapling != null).ToList();
                _grownPrefabs = new HashSet<string>(saplings.SelectMany(sapling => sapling.m_grownPrefabs)
                    .Where(grown => grown != null).Select(grown => grown.name));
                // DefaultIfEmpty keeps Max from throwing when no prefab has a Plant.
                _largestGrowRadius = saplings.Select(sapling => sapling.m_growRadius).DefaultIfEmpty(0).Max();
            }

            Vector3 position = ghost.transform.position;
            int count = Physics.OverlapSphereNonAlloc(position, radius, Hits, Mask);
            for (int i = 0; i < count; i++)
            {
                // The ghost itself has a Plant; it is not found here only as long as its colliders
                // are outside these layers or disabled.
                if (Hits[i].GetComponentInParent<Plant>() != null)
                    return true; // another sapling
                Pickable pickable = Hits[i].GetComponentInParent<Pickable>();
                // Compared without the clone suffix so an instance matches its
                // prefab's name in m_grownPrefabs.
                if (pickable != null && (pickable.GetComponent<Piece>() != null ||
                    _grownPrefabs.Contains(Utils.GetPrefabName(pickable.gameObject.name))))
                    return true;
            }

            // A neighbouring sapling with a larger grow radius may reach the
            // ghost from outside the ghost's own sphere.
            if (_largestGrowRadius <= radius)
                return false;
            // Example: a ghost with radius 0.5 and a tree sapling of radius 2 standing 1.5 away is
            // outside the first sphere but inside the tree's.
            count = Physics.OverlapSphereNonAlloc(position, _largestGrowRadius, Hits, Mask);
            for (int i = 0; i < count; i++)
            {
                Plant neighbour = Hits[i].GetComponentInParent<Plant>();
                // Radii no larger than the ghost's were already covered by the first pass.
                if (neighbour != null && neighbour.m_growRadius > radius &&
                    (neighbour.transform.position - position).sqrMagnitude < neighbour.m_growRadius * neighbour.m_growRadius)
                    return true;
            }

            return false;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        private static class CursorGhost
        {
            private static void Postfix(GameObject ___m_placementGhost, ref Player.PlacementStatus ___m_placementStatus)
            {
                if (!_enabled.Value || ___m_placementGhost == null) return;
                // Only a placement vanilla already accepts is downgraded, so its own reasons keep
                // priority.
                if (___m_placementStatus != Player.PlacementStatus.Valid || !Crowded(___m_placementGhost)) return;
                ___m_placementStatus = Player.PlacementStatus.MoreSpace;
                // Turns the ghost red like any other invalid placement.
                ___m_placementGhost.GetComponent<Piece>().SetInvalidPlacementHeightlight(true);
            }
        }

        /// <summary>
        /// PlantEasily colours its ghost grid from the status its EvaluateStatus
        /// returns; a healthy or resource-lacking ghost that is crowded is turned
        /// into NoSpace. Patched by name because the mod is optional and its
        /// types are its own.
        /// </summary>
        [HarmonyPatch]
        private static class PlantEasilyGhost
        {
            private const string Guid = "advize.PlantEasily";

            private static object _healthy;
            private static object _lackResources;
            private static object _noSpace;
            private static MethodBase _target;
            private static bool _searched;

            private static bool Prepare()
            {
                if (_searched) return _target != null;
                _searched = true;
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null)
                    return false;

                MethodInfo target = AccessTools.Method(info.Instance.GetType().Assembly.GetType("Advize_PlantEasily.GhostStatus"), "EvaluateStatus");
                System.Type status = target?.ReturnType;
                // The three states are looked up by name, so all must exist before the postfix
                // compares against them.
                if (status == null || !status.IsEnum || new[] { "Healthy", "LackResources", "NoSpace" }.Any(name => !System.Enum.IsDefined(status, name)))
                {
                    Plugin.Log.LogWarning("PlantSpacing: unknown PlantEasily " + info.Metadata.Version + ", its grid is not checked");
                    return false;
                }
                _healthy = System.Enum.Parse(status, "Healthy");
                _lackResources = System.Enum.Parse(status, "LackResources");
                _noSpace = System.Enum.Parse(status, "NoSpace");
                _target = target;
                return true;
            }

            private static MethodBase TargetMethod() => _target;

            private static void Postfix(GameObject ghost, ref object __result)
            {
                // Other statuses already mark the ghost invalid and are kept, so only a would-be
                // placeable ghost is overridden.
                if (!_enabled.Value || (!__result.Equals(_healthy) && !__result.Equals(_lackResources))) return;
                if (Crowded(ghost)) __result = _noSpace;
            }
        }
    }
}
