/*
 * Lets hungry tamed animals eat from chest pieces whose object name starts with FeedingTrough. A
 * Container Awake postfix records each trough and registers its ownership RPC. When MonsterAI's
 * FindClosestConsumableItem finds no loose food, a postfix stores the closest reachable trough
 * with suitable food in Targets. An UpdateConsumeItem prefix then walks the animal there, gets ZDO
 * ownership of the trough from its current owner if needed, and removes one item. Troughs,
 * NextRequest and Targets are static state shared by all animals, and destroyed entries are pruned
 * when a search runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimUtilsByAi.Features
{
    /// <summary>
    /// Hungry tamed animals walk to a nearby FeedingTrough chest and eat food they like from it.
    /// </summary>
    internal static class FeedingTrough
    {
        internal const string TroughPrefab = "FeedingTrough";
        private const string TroughToken = "$piece_feedingtrough";
        private const string RequestOwnRpc = "mh_FeedingTrough_RequestOwn";
        /// <summary>
        /// Counted from the moment the trough is picked, not from arrival; after 30 seconds the
        /// walk is dropped and vanilla consume logic takes over.
        /// </summary>
        private const float GiveUpSeconds = 30f;
        /// <summary>
        /// Limits ownership requests to one per trough every 5 seconds, so an animal waiting at a
        /// trough does not send an RPC on every update.
        /// </summary>
        private const float RequestCooldown = 5f;

        private static ConfigEntry<bool> _enabled = null!;
        private static ConfigEntry<float> _range = null!;

        /// <summary>Remembers each trough and registers its ownership request RPC.</summary>
        [HarmonyPatch(typeof(Container), "Awake")]
        private static class RegisterTrough
        {
            private static void Postfix(Container __instance)
            {
                // Instantiated pieces carry a suffix after the prefab name, so a prefix match is
                // used; a container with no inventory is skipped because FindFood reads it.
                if (!__instance.name.StartsWith(TroughPrefab, StringComparison.Ordinal) ||
                    __instance.GetInventory() == null)
                {
                    return;
                }

                var trough = __instance;
                // The lambda captures this container, so the shared RPC name still resolves to the
                // right trough on each ZNetView.
                ContainerView(trough).Register(RequestOwnRpc, (long sender) => RPC_RequestOwn(trough, sender));
                // Entries are never removed here; destroyed troughs are pruned lazily by the
                // search loop in FindTrough.
                Troughs.Add(trough);
            }
        }

        /// <summary>When no loose food was found, picks the closest usable trough holding food the animal eats.</summary>
        [HarmonyPatch(typeof(MonsterAI), "FindClosestConsumableItem")]
        private static class FindTrough
        {
            private static void Postfix(MonsterAI __instance, ItemDrop __result)
            {
                // Each search clears the animal's previous trough, so a walk only exists while the
                // latest search chose one.
                Targets.Remove(__instance);
                // Only steps in when vanilla found no loose item (__result null), so food on the
                // ground always wins over a trough.
                if (!_enabled.Value || __result != null || Troughs.Count == 0 || !WantsFood(__instance))
                {
                    return;
                }

                var position = __instance.transform.position;
                // Squared distances avoid square roots: a range of 15 m compares against 225.
                var rangeSquared = _range.Value * _range.Value;
                Container? closest = null;
                var closestDistance = float.MaxValue;
                // Iterates backwards so RemoveAt does not shift entries that are still to be
                // visited.
                for (var i = Troughs.Count - 1; i >= 0; i--)
                {
                    var trough = Troughs[i];
                    // Destroyed Unity objects compare equal to null, which is how removed troughs
                    // are detected.
                    if (trough == null)
                    {
                        Troughs.RemoveAt(i);
                        NextRequest.Remove(trough);
                        continue;
                    }

                    float distance = (trough.transform.position - position).sqrMagnitude;
                    if (distance <= rangeSquared && distance < closestDistance && Usable(trough) &&
                        FindFood(trough, __instance.m_consumeItems, out _) != null)
                    {
                        closest = trough;
                        closestDistance = distance;
                    }
                }

                // Pathfinding runs only for the single closest candidate; if it cannot be reached,
                // no trough is used on this search.
                if (closest == null || !Reachable(__instance, closest.transform.position))
                {
                    return;
                }

                // Animals that were destroyed are dropped before adding, so Targets does not keep
                // dead keys.
                foreach (var dead in Targets.Keys.Where(ai => ai == null).ToList())
                {
                    Targets.Remove(dead);
                }

                Targets[__instance] = new TroughWalk { Trough = closest, GiveUpAt = Time.time + GiveUpSeconds };
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
        private static class EatFromTrough
        {
            /// <summary>
            /// Returning true lets vanilla UpdateConsumeItem run; returning false with __result set
            /// to true replaces it for this update.
            /// </summary>
            private static bool Prefix(MonsterAI __instance, Humanoid humanoid, float dt, ref bool __result)
            {
                if (Targets.Count == 0 || !Targets.TryGetValue(__instance, out var walk))
                {
                    return true;
                }

                var trough = walk.Trough;
                // Any broken condition ends the walk and hands control back to vanilla in the same
                // update.
                if (!_enabled.Value || trough == null || !Usable(trough) || !WantsFood(__instance) ||
                    Time.time > walk.GiveUpAt)
                {
                    Targets.Remove(__instance);
                    return true;
                }

                __result = true;
                var target = trough.transform.position;
                var reach = EatRange(__instance);
                // MoveTo returns false while the animal is still under way; the walk is kept and
                // retried on the next update.
                if (!AiMoveTo(__instance, dt, target, reach, false))
                {
                    return false;
                }

                // Movement finished but the animal is still outside reach, for example because it
                // got stuck, so the walk is abandoned.
                if (Utils.DistanceXZ(target, __instance.transform.position) >= reach)
                {
                    Targets.Remove(__instance);
                    return false;
                }

                AiLookAt(__instance, target);
                // Eating waits until the animal faces the trough within 20 degrees.
                if (!__instance.IsLookingAt(target, 20f))
                {
                    return false;
                }

                var view = ContainerView(trough);
                // Only the owner of the container's ZDO changes its inventory; the walk is kept so
                // the next update retries once ownership arrives.
                if (!view.IsOwner())
                {
                    RequestOwnership(trough, view);
                    return false;
                }

                // The walk ends before eating, so each walk eats at most one item, whether or not
                // the removal below succeeds.
                Targets.Remove(__instance);
                // Calls the container's private Load before the inventory is searched; its return
                // value is not used.
                ContainerLoad(trough);
                var item = FindFood(trough, __instance.m_consumeItems, out var consumed);
                if (item == null || !trough.GetInventory().RemoveOneItem(item))
                {
                    return false;
                }

                // The event receives the diet prefab matched by FindFood, not the inventory item
                // that was removed.
                __instance.m_onConsumedItem?.Invoke(consumed);
                humanoid.m_consumeItemEffects.Create(__instance.transform.position, Quaternion.identity);
                AiAnimator(__instance).SetTrigger("consume");
                return false;
            }
        }

        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("World", TroughPrefab, true,
                Plugin.Synced("Adds the Feeding Trough chest. Hungry tamed animals walk to a nearby trough and eat food they like from it. The trough stays craftable when this is off; animals just stop using it."));
            _range = config.Bind("World", "FeedingTroughRange", 15f,
                Plugin.Synced("How far in meters a hungry tamed animal looks for a Feeding Trough.",
                    new AcceptableValueRange<float>(1f, 50f)));
            // The piece is added from RegisterPrefabs once vanilla prefabs exist, because it
            // clones the vanilla wood chest.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefabs;
        }

        private static void RegisterPrefabs()
        {
            // Unsubscribing first means the piece and its translations are added only once, even
            // if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;

            var config = new PieceConfig
            {
                Name = TroughToken,
                Description = "$piece_feedingtrough_description",
                PieceTable = PieceTables.Hammer,
                CraftingStation = CraftingStations.Workbench
            };
            config.AddRequirement("Wood", 10);
            config.AddRequirement("Resin", 2);
            var trough = new CustomPiece(TroughPrefab, "piece_chest_wood", config);
            // Sets the container's display token; RegisterTrough matches the GameObject name, not
            // this m_name.
            trough.PiecePrefab.GetComponent<Container>().m_name = TroughToken;
            PieceManager.Instance.AddPiece(trough);

            var localization = LocalizationManager.Instance.GetLocalization();
            // Translation keys are stored without the leading $ that appears in the token.
            localization.AddTranslation(TroughToken.TrimStart('$'), "Feeding Trough");
            localization.AddTranslation("piece_feedingtrough_description",
                "Hungry tamed animals nearby eat food they like from this chest.");
        }


        private static readonly List<Container> Troughs = new();
        private static readonly AccessTools.FieldRef<Container, ZNetView?> ContainerView =
            AccessTools.FieldRefAccess<Container, ZNetView?>("m_nview");
        private static readonly Func<Container, bool> ContainerLoad = AccessTools.MethodDelegate<Func<Container, bool>>(
            AccessTools.Method(typeof(Container), "Load"));

        /// <summary>
        /// Runs on the current owner: it pushes the ZDO to the requester, then hands ownership
        /// over, unless someone has the chest open.
        /// </summary>
        private static void RPC_RequestOwn(Container trough, long sender)
        {
            var view = ContainerView(trough);
            if (!view.IsValid() || !view.IsOwner() || trough.IsInUse())
            {
                return;
            }

            // Sending the ZDO before changing the owner gives the requester the current inventory
            // data before it starts writing.
            ZDOMan.instance.ForceSendZDO(sender, view.GetZDO().m_uid);
            view.GetZDO().SetOwner(sender);
        }

        private static readonly Dictionary<Container, float> NextRequest = new();
        private static void RequestOwnership(Container trough, ZNetView view)
        {
            long owner = view.GetZDO().GetOwner();
            // An owner of 0 means nobody holds the ZDO, so there is no peer to ask.
            if (owner != 0 && (!NextRequest.TryGetValue(trough, out float next) || Time.time >= next))
            {
                NextRequest[trough] = Time.time + RequestCooldown;
                view.InvokeRPC(owner, RequestOwnRpc);
            }
        }

        private static bool Usable(Container trough)
        {
            var view = ContainerView(trough);
            return view != null && view.IsValid() && !trough.IsInUse();
        }

        /// <summary>
        /// Returns the first inventory item whose shared name matches any diet entry, so inventory
        /// order decides which food is eaten; the matching diet prefab comes back through prefab.
        /// </summary>
        private static ItemDrop.ItemData? FindFood(Container trough, List<ItemDrop> diet, out ItemDrop? prefab)
        {
            foreach (var item in trough.GetInventory().GetAllItems())
            {
                foreach (var food in diet)
                {
                    if (food.m_itemData.m_shared.m_name == item.m_shared.m_name)
                    {
                        prefab = food;
                        return item;
                    }
                }
            }

            prefab = null;
            return null;
        }

        private static readonly AccessTools.FieldRef<BaseAI, Tameable?> AiTameable =
            AccessTools.FieldRefAccess<BaseAI, Tameable?>("m_tamable");
        private static readonly AccessTools.FieldRef<BaseAI, Character?> AiCharacter =
            AccessTools.FieldRefAccess<BaseAI, Character?>("m_character");
        private static readonly AccessTools.FieldRef<BaseAI, ZSyncAnimation> AiAnimator =
            AccessTools.FieldRefAccess<BaseAI, ZSyncAnimation>("m_animator");
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> AiMoveTo =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo"));
        private static readonly Action<BaseAI, Vector3> AiLookAt = AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(
            AccessTools.Method(typeof(BaseAI), "LookAt"));
        private static readonly Dictionary<MonsterAI, TroughWalk> Targets = new();
        private static readonly List<Vector3> PathCorners = new();

        private static bool WantsFood(MonsterAI ai)
        {
            // True only for a tamed, hungry animal with a Tameable whose m_unsummonDistance is not
            // positive.
            return AiTameable(ai) is { } tameable && AiCharacter(ai) is { } character &&
                character.IsTamed() && tameable.m_unsummonDistance <= 0f && tameable.IsHungry();
        }

        private static float EatRange(MonsterAI ai)
        {
            // Adds one meter of slack to the consume range: a range of 2 lets the animal eat from
            // 3 m away.
            return ai.m_consumeRange + 1f;
        }

        /// <summary>Refuse troughs behind cliffs or water: the final path corner is where the path ends.</summary>
        private static bool Reachable(MonsterAI ai, Vector3 troughPosition)
        {
            // Requires a full path, then checks that its last corner lies within eat range of the
            // trough; with range 3, a path ending 4 m short is refused. PathCorners is a reused
            // buffer.
            return Pathfinding.instance.GetPath(ai.transform.position, troughPosition, PathCorners, ai.m_pathAgentType,
                requireFullPath: true, false) && PathCorners.Count > 0 &&
                Utils.DistanceXZ(PathCorners[PathCorners.Count - 1], troughPosition) < EatRange(ai);
        }

        /// <summary>
        /// Stored by value in Targets, so updating a walk means writing a new entry.
        /// </summary>
        private struct TroughWalk
        {
            public Container? Trough;
            public float GiveUpAt;
        }
    }
}
