/*
 * Entry point of the BepInEx plugin. Awake stores the logger, binds each feature's config entries
 * and then applies every Harmony patch in the assembly. Binding comes first because the patches
 * read the config fields that Bind assigns.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Utils;
using Jotunn.Extensions;
using Jotunn.Managers;
using System.Reflection;
using Splatform;
using Steamworks;
using UnityEngine;

namespace ValheimUtilsByAi
{
    /// <summary>
    /// This GUID is also the Harmony ID below and the module name AutoMapSync looks for on the
    /// server; Jotunn requires the server to run this mod with versions matching at patch level,
    /// and syncs admin-only settings from it.
    /// </summary>
    [BepInPlugin("mh.ValheimUtilsByAi", MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("advize.PlantEasily", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.ServerMustHaveMod, VersionStrictness.Patch)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned at the start of Awake, before any feature can log.
        /// </summary>
        internal static ManualLogSource Log { get; private set; } = null!;

        internal static ConfigDescription Synced(string description, AcceptableValueBase? acceptableValues = null)
        {
            // Marks the entry admin-only, so under the plugin's synchronization mode its value is
            // controlled by the server and only admins can change it.
            return new ConfigDescription(description, acceptableValues, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        private void Awake()
        {
            // Set first, since feature Bind methods and patches log through it.
            Log = Logger;
            Features.CraftWithoutRoof.Bind(Config);
            Features.KilnWoodFilter.Bind(Config);
            Features.AutoStorage.Bind(Config);
            Features.AutoMapSync.Bind(Config);
            Features.FeedingTrough.Bind(Config);
            Features.ForsakenPowerAnywhere.Bind(Config);
            Features.AutoRepair.Bind(Config);
            Features.StationBuildRange.Bind(Config);
            Features.FastCorpseDrop.Bind(Config);
            Features.CraftFromContainers.Bind(Config);
            Features.ComfortRange.Bind(Config);
            Features.ExtensionRange.Bind(Config);
            Features.PortalMapTravel.Bind(Config);
            Features.FarmEverything.Bind(Config);
            Features.PlantGrowthTimer.Bind(Config);
            Features.VehiclesOnMap.Bind(Config);
            Features.BreedingLimit.Bind(Config);
            Features.AutoDoors.Bind(Config);
            Features.ModVersions.Bind(Config);
            Features.LikedItems.Bind(Config);
            Features.QuickStack.Bind(Config);
            Features.StoreAll.Bind(Config);
            Features.Restock.Bind(Config);
            Features.SortItems.Bind(Config);
            Features.TrashItems.Bind(Config);
            Features.BiggerChests.Bind(Config);
            Features.PlantSpacing.Bind(Config);
            Features.NetworkBandwidth.Bind(Config);
            Features.QuickStackRepair.Bind(Config);
            Features.BuildInNoBuildZones.Bind(Config);
            Features.AutoShield.Bind(Config);
            Features.PlantAnyBiome.Bind(Config);
            Features.WindmillFullSpeed.Bind(Config);
            Features.QuietTamedAnimals.Bind(Config);
            Features.QuietWindmills.Bind(Config);
            Features.SapCapacity.Bind(Config);
            Features.StackableCrystalWalls.Bind(Config);
            Features.ProtectCrops.Bind(Config);
            Features.NoLavaRocks.Bind(Config);
            // PatchAll picks up every [HarmonyPatch] class in this assembly, nested ones such as
            // AutoDoors.CloseOnShutdown included, and only after every Bind above has run.
            new Harmony("mh.ValheimUtilsByAi").PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo($"{MyPluginInfo.PLUGIN_NAME} {MyPluginInfo.PLUGIN_VERSION} loaded");
        }
    }
}
