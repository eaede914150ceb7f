using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimUtilsByAi.Features;

// The map shows every cart and ship in the world with a small icon.
// A sweep over the sector lists (400 sectors per frame) finds the vehicles; the pins follow them when the map updates its dynamic pins.
internal static class VehiclesOnMap
{
    /// <summary>
    /// The cap counts only non-null sectors, which spreads a full sweep over several frames.
    /// </summary>
    private const int SectorsPerFrame = 400;

    // The pin lists and the ZDO sectors are vanilla's private fields, plus one private flag to mark a changed pin.
    private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> ObjectsBySector = AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");
    private static readonly AccessTools.FieldRef<Minimap, bool> PinUpdateRequired = AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");

    // Icons are kept per prefab hash, the same hash a ZDO carries as its prefab.
    private static readonly Dictionary<int, Sprite> VehicleIcons = new();

    private static readonly Dictionary<ZDOID, Minimap.PinData> Pins = new();
    private static HashSet<ZDOID> _found = new();
    private static HashSet<ZDOID> _sweeping = new();
    private static int _sector;
    private static ConfigEntry<bool> _enabled;

    public static void Bind(ConfigFile config)
    {
        _enabled = config.Bind("World", "VehiclesOnMap", true,
            Plugin.Synced("Every cart and ship in the world is shown on the map and minimap with a small icon, wherever it is."));
        // Turning the feature off removes existing pins at once; turning it on lets the next sweep
        // and pin update rebuild them.
        _enabled.SettingChanged += (_, _) =>
        {
            if (!_enabled.Value)
            {
                ClearPins();
            }
        };
    }

    // Takes our pins off the map; the dictionary goes empty too.
    private static void ClearPins()
    {
        if (Minimap.instance != null)
        {
            foreach (var pin in Pins.Values)
            {
                Minimap.instance.RemovePin(pin);
            }
        }

        Pins.Clear();
    }

    // Collects the vehicle prefabs (icon from their Piece when they have one) when the prefab list is filled, and resets the sweep.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class FindVehiclePrefabs
    {
        private static void Postfix(ZNetScene __instance)
        {
            // A new scene means new prefabs and ZDOs, so every cache and the sweep position start
            // over.
            VehicleIcons.Clear();
            _found.Clear();
            _sweeping.Clear();
            _sector = 0;
            Pins.Clear();
            foreach (var prefab in __instance.m_prefabs)
            {
                if (prefab == null || (prefab.GetComponent<Vagon>() == null && prefab.GetComponent<Ship>() == null))
                {
                    continue;
                }

                // A prefab without a Piece stores a null icon; the pin then falls back to a
                // vanilla pin type.
                VehicleIcons[prefab.name.GetStableHashCode()] = prefab.GetComponent<Piece>()?.m_icon;
            }
        }
    }

    // One frame's slice of the sector list counts as seen. A full pass over all sectors swaps the two found sets, so the pins follow the latest
    // complete pass while the other is rebuilt, and whatever vehicle disappeared drops out of the lists on its own.
    [HarmonyPatch(typeof(ZDOMan), "Update")]
    private static class SweepForVehicles
    {
        // On the server each vehicle found is force-sent, so the clients get it too.
        private static void Postfix(ZDOMan __instance)
        {
            if (!_enabled.Value || VehicleIcons.Count == 0 || ZNet.instance == null)
            {
                return; // nothing to search for yet (scene not filled, or no network)
            }

            var sectors = ObjectsBySector(__instance);
            if (sectors == null)
            {
                return;
            }

            var server = ZNet.instance.IsServer();
            var checkedSectors = 0;
            while (checkedSectors < SectorsPerFrame)
            {
                // On reaching the end, the fully rebuilt set becomes _found and the old one is
                // cleared to become the next working set.
                if (_sector >= sectors.Length)
                {
                    (_sweeping, _found) = (_found, _sweeping); // swap the rebuilt set live
                    _sweeping.Clear();
                    _sector = 0;
                    return;
                }

                var sector = sectors[_sector++];
                if (sector == null)
                {
                    continue; // empty sectors don't count against the quota
                }
                checkedSectors++;
                foreach (var zdo in sector)
                {
                    if (!VehicleIcons.ContainsKey(zdo.GetPrefab()))
                    {
                        continue;
                    }
                    _sweeping.Add(zdo.m_uid);
                    // Also added to the live set so a newly found vehicle gets a pin before the
                    // pass finishes.
                    _found.Add(zdo.m_uid);

                    if (server)
                    {
                        __instance.ForceSendZDO(zdo.m_uid);
                    }
                }
            }
        }
    }

    // After the map updated its dynamic pins: settle our own.
    // Known pins that moved follow their vehicle; vanished ones go, new ones are added.
    [HarmonyPatch(typeof(Minimap), "UpdateDynamicPins")]
    private static class UpdateVehiclePins
    {
        private static void Postfix(Minimap __instance)
        {
            if (!_enabled.Value || ZDOMan.instance == null)
            {
                return;
            }

            var changed = false;
            Gone.Clear();
            foreach (var entry in Pins)
            {
                var id = entry.Key;
                var pin = entry.Value;
                // An id missing from the latest sweep, or whose ZDO is gone, counts as vanished.
                var zdo = _found.Contains(id) ? ZDOMan.instance.GetZDO(id) : null;
                if (zdo == null)
                {
                    Gone.Add(id);
                    continue;
                }

                var pos = zdo.GetPosition();
                if (pos != pin.m_pos)
                {
                    pin.m_pos = pos;
                    changed = true;
                }
            }

            // Removal happens after the loop because Pins can't change while it is being
            // enumerated.
            foreach (var id in Gone)
            {
                __instance.RemovePin(Pins[id]);
                Pins.Remove(id);
            }

            foreach (var id in _found)
            {
                if (Pins.ContainsKey(id))
                {
                    continue;
                }

                var zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || !VehicleIcons.TryGetValue(zdo.GetPrefab(), out var icon))
                {
                    continue;
                }

                // With a custom icon, PinType.None is used and the sprite is set on the pin
                // itself.
                var pin = __instance.AddPin(zdo.GetPosition(), icon != null ? Minimap.PinType.None : Minimap.PinType.Icon3, "", false, false);
                if (icon != null)
                {
                    pin.m_icon = icon;
                }
                Pins[id] = pin;
            }

            if (changed)
            {
                // A moved pin has to be redrawn.
                PinUpdateRequired(__instance) = true;
            }
        }

        private static readonly List<ZDOID> Gone = new();
    }
}
