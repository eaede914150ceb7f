/*
 * Keeps one map shared by every player: clients upload their compressed map data over a custom
 * RPC, and the server merges it. The merge ORs explored pixels and lets each uploader's own pins
 * replace that owner's earlier ones. When a merge changes the map, the result goes to the other
 * peers; a sender missing part of it gets the whole map back. Received maps wait in
 * _pendingSharedMap and are applied in a Minimap.Update postfix, but only once this client has
 * uploaded at least once. Uploads are spaced 300 s apart and skipped when nothing was explored and
 * the own pins are unchanged; ZNet.Awake resets both server and client state for each world.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimUtilsByAi.Features
{
    // Every player's explored map and own pins are uploaded to the server, merged into one shared map
    // there and handed back to all players through Minimap.AddSharedMapData, the same call the
    // cartography table uses.
    internal static class AutoMapSync
    {
        /// <summary>
        /// In seconds, so one check every 5 minutes.
        /// </summary>
        private const float UploadInterval = 300f;

        private static ConfigEntry<bool> _enabled = null!;
        private static CustomRPC _rpc = null!;
        /// <summary>
        /// A Time.time threshold; 0 lets the next Minimap.Update upload straight away.
        /// </summary>
        private static float _nextUpload;
        private static bool _exploredSinceUpload;
        /// <summary>
        /// Null until the first upload. It doubles as the gate that holds back applying a received
        /// map until this client has sent its own.
        /// </summary>
        private static List<SharedPin>? _ownPinsAtLastUpload;
        private static SharedMap _sharedMap = new();
        /// <summary>
        /// Compressed payload waiting to be applied; written by the client RPC handler, and on a
        /// listening host by the server side directly.
        /// </summary>
        private static byte[]? _pendingSharedMap;
        /// <summary>
        /// True only while AddSharedMapData runs, so the ToggleIconFilter prefix can suppress the
        /// filter toggles that call makes.
        /// </summary>
        private static bool _applyingSharedMap;

        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("World", "AutoMapSync", true, Plugin.Synced(
                "All players share one map: explored areas and pins are merged on the server and passed on to "
                + "everyone, no cartography table needed. Your map is sent when you join and then at most every "
                + "5 minutes, only after you explored something or changed your own pins."));
            // Turning the setting off or on clears client state, so the next update uploads again.
            _enabled.SettingChanged += (_, _) => ResetClient();
            // One RPC name serves both directions: uploads land in OnServerReceive, merged maps in
            // OnClientReceive.
            _rpc = NetworkManager.Instance.AddRPC("ValheimUtilsByAi.AutoMapSync", OnServerReceive, OnClientReceive);
        }

        private static void ResetClient()
        {
            _nextUpload = 0f;
            _exploredSinceUpload = false;
            _ownPinsAtLastUpload = null;
            _pendingSharedMap = null;
        }

        // --- server: merge what everyone shares, send the merged map back to everyone ---

        private static IEnumerator OnServerReceive(long sender, ZPackage package)
        {
            byte[] compressed = package.ReadByteArray();
            if (!_enabled.Value)
            {
                yield break;
            }
            // An empty byte array is answered with the current shared map; anything else is taken
            // as an upload to merge.
            if (compressed.Length == 0)
            {
                SendSharedMap(sender);
            }
            else
            {
                MergeUpload(sender, compressed);
            }
        }

        private static void MergeUpload(long sender, byte[] upload)
        {
            if (!SharedMap.TryReadUpload(upload, out byte[] explored, out List<SharedPin> pins))
            {
                return;
            }
            bool added = _sharedMap.Merge(PlayerIdOf(sender), explored, pins, out bool senderIsBehind);
            if (added)
            {
                // Only the other peers get the change here; the sender gets the map back only when
                // the merge found it behind.
                List<ZNetPeer> others = ZNet.instance.GetPeers().Where(peer => peer.m_uid != sender).ToList();
                if (others.Count > 0)
                {
                    _rpc.SendPackage(others, Pack(_sharedMap.Payload()));
                }
                // A listening host shows other players' changes to itself through the pending map
                // instead of an RPC; its own uploads reach it through SendSharedMap when it is
                // behind.
                if (!ZNet.instance.IsDedicated() && sender != ZNet.GetUID())
                {
                    _pendingSharedMap = _sharedMap.Payload();
                }
            }
            if (senderIsBehind) // the sender lacks part of the shared map
            {
                SendSharedMap(sender);
            }
        }

        private static void SendSharedMap(long target)
        {
            // Null until some upload has fixed the map's size, and then there is nothing to send.
            byte[]? payload = _sharedMap.Payload();
            if (payload == null)
            {
                return;
            }
            // The host can't RPC itself, so its copy goes straight into the pending slot.
            if (target == ZNet.GetUID())
            {
                _pendingSharedMap = payload;
                return;
            }
            _rpc.SendPackage(target, Pack(payload));
        }

        /// <summary>
        /// Resolves the uploader's player ID: the local player for the host's own uploads,
        /// otherwise the ID stored on the peer's character ZDO, and 0 when either is missing, which
        /// makes Merge skip pin ownership for that upload.
        /// </summary>
        private static long PlayerIdOf(long sender)
        {
            if (sender == ZNet.GetUID())
            {
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            }
            ZNetPeer? peer = ZNet.instance.GetPeer(sender);
            ZDO? zdo = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            return zdo == null ? 0L : zdo.GetLong(ZDOVars.s_playerID, 0L);
        }

        // --- client: send our map on the interval, merge in whatever the server shares ---

        private static IEnumerator OnClientReceive(long sender, ZPackage package)
        {
            if (_enabled.Value)
            {
                _pendingSharedMap = package.ReadByteArray(); // applied on the next Minimap.Update
            }
            yield break;
        }

        private static ZPackage Pack(byte[] data)
        {
            var package = new ZPackage();
            package.Write(data);
            return package;
        }

        // A host uploads to itself once at least one peer is connected; a client only when the server has this mod.
        private static bool TryGetServer(out long server)
        {
            server = 0L;
            if (ZNet.instance.IsServer())
            {
                // A host alone in its world has nobody to share with, so it doesn't upload.
                if (ZNet.instance.GetPeers().Count == 0)
                {
                    return false;
                }
                server = ZNet.GetUID();
                return true;
            }
            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            // Clients upload only when the server peer exists and reports this mod's GUID.
            if (serverPeer == null || !ModCompatibility.IsModuleOnServer("mh.ValheimUtilsByAi"))
            {
                return false;
            }
            server = serverPeer.m_uid;
            return true;
        }

        // --- hooks ---

        private static void ApplySharedMap(Minimap minimap)
        {
            // Callers only get here with a non-null pending map; it is cleared before applying, so
            // a payload that throws is dropped and not retried.
            byte[] compressed = _pendingSharedMap!;
            _pendingSharedMap = null;
            _applyingSharedMap = true;
            try
            {
                // The payload travels compressed; AddSharedMapData is given the decompressed
                // bytes.
                minimap.AddSharedMapData(Utils.Decompress(compressed));
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("AutoMapSync: could not apply the shared map: " + ex.Message);
            }
            finally
            {
                // Runs even after an exception, so icon filter toggling is never left blocked.
                _applyingSharedMap = false;
            }
        }

        /// <summary>
        /// Own pins are saved pins with owner ID 0, death pins excluded; their order follows
        /// m_pins, which matters because SamePins compares by index.
        /// </summary>
        private static List<SharedPin> OwnPins(List<Minimap.PinData> pins)
        {
            return pins
                .Where(pin => pin.m_save && pin.m_ownerID == 0 && pin.m_type != Minimap.PinType.Death)
                .Select(pin => new SharedPin { Name = pin.m_name, Pos = pin.m_pos, Type = (int)pin.m_type, Checked = pin.m_checked })
                .ToList();
        }

        private static bool SamePins(List<SharedPin> a, List<SharedPin> b)
        {
            // Pins are compared pairwise by position, so the same pins in a different order count
            // as a change.
            return a.Count == b.Count && a.Zip(b, (x, y) => x.SameAs(y)).All(same => same);
        }

        // --- merge, serialize ---

        private sealed class SharedMap
        {
            private const int VanillaVersion = 3;
            private readonly List<SharedPin> _pins = new();
            /// <summary>
            /// Once an owner has uploaded, only their own uploads add or remove their pins; copies
            /// relayed through others are ignored.
            /// </summary>
            private readonly HashSet<long> _ownersWhoUploaded = new();
            private byte[]? _explored; // null until the first upload fixes the map's size
            /// <summary>
            /// Cached compressed form of the current map; set back to null whenever a merge changes
            /// something.
            /// </summary>
            private byte[]? _payload;

            public static bool TryReadUpload(byte[] compressed, out byte[] explored, out List<SharedPin> pins)
            {
                explored = System.Array.Empty<byte>();
                pins = new List<SharedPin>();
                try
                {
                    byte[] data = Utils.Decompress(compressed);
                    var package = new ZPackage(data);
                    int version = package.ReadInt();
                    // Versions 2 and 3 are accepted; only version 3 carries an author string per
                    // pin.
                    if (version < 2 || version > VanillaVersion)
                    {
                        throw new System.InvalidOperationException($"unknown version {version}");
                    }
                    int pixels = package.ReadInt();
                    // A pixel count can't exceed the decompressed size, so a few bytes claiming a
                    // million pixels are rejected before any array is read.
                    if (pixels <= 0 || pixels > data.Length)
                    {
                        throw new System.InvalidOperationException($"bad pixel count {pixels}");
                    }
                    explored = package.ReadByteArray(pixels);
                    if (explored.Length != pixels)
                    {
                        throw new System.InvalidOperationException("explored area is cut off");
                    }
                    int count = package.ReadInt();
                    for (int i = 0; i < count; i++)
                    {
                        pins.Add(new SharedPin
                        {
                            Owner = package.ReadLong(),
                            Name = package.ReadString(),
                            Pos = package.ReadVector3(),
                            Type = package.ReadInt(),
                            Checked = package.ReadBool(),
                            Author = version >= 3 ? package.ReadString() : ""
                        });
                    }
                    return true;
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning("AutoMapSync: dropped an unreadable map upload: " + ex.Message);
                    return false;
                }
            }

            // Ors one upload into the shared map and returns whether anything changed; uploaderIsBehind
            // tells whether the shared map holds something the upload lacks.
            public bool Merge(long uploader, byte[] explored, List<SharedPin> uploadedPins, out bool uploaderIsBehind)
            {
                uploaderIsBehind = false;
                if (_explored == null)
                {
                    // The first upload fixes the pixel count that every later upload must match.
                    _explored = new byte[explored.Length];
                }
                if (_explored.Length != explored.Length)
                {
                    Plugin.Log.LogWarning($"AutoMapSync: dropped a map upload of {explored.Length} pixels, the shared map has {_explored.Length}");
                    return false;
                }
                bool changed = false;
                // For example, shared [1,0] and upload [0,1] give shared [1,1]: changed, because
                // index 1 was new, and uploader behind, because it lacks index 0.
                for (int i = 0; i < explored.Length; i++)
                {
                    if (explored[i] != 0)
                    {
                        if (_explored[i] == 0)
                        {
                            // Any nonzero uploaded pixel is stored as 1.
                            _explored[i] = 1;
                            changed = true;
                        }
                    }
                    else if (_explored[i] != 0)
                    {
                        uploaderIsBehind = true;
                    }
                }
                if (uploader != 0)
                {
                    // The uploader's own pins replace their earlier set whole, so a pin they
                    // deleted disappears from the shared map too.
                    List<SharedPin> ownPins = uploadedPins.Where(pin => pin.Owner == uploader).ToList();
                    bool pinsChanged = !SamePins(ownPins, _pins.Where(pin => pin.Owner == uploader).ToList());
                    if (pinsChanged)
                    {
                        _pins.RemoveAll(pin => pin.Owner == uploader);
                        _pins.AddRange(ownPins);
                        changed = true;
                    }
                    _ownersWhoUploaded.Add(uploader);
                }
                foreach (SharedPin pin in uploadedPins)
                {
                    // Another owner's pin carried in this upload is kept only while that owner
                    // hasn't uploaded and no pin of theirs lies within 1 m on the XZ plane, which
                    // stops repeated uploads from duplicating it.
                    if (pin.Owner != 0 && pin.Owner != uploader && !_ownersWhoUploaded.Contains(pin.Owner)
                        && !_pins.Any(known => known.Owner == pin.Owner && Utils.DistanceXZ(known.Pos, pin.Pos) < 1f))
                    {
                        _pins.Add(pin); // a pin whose owner has not uploaded yet
                        changed = true;
                    }
                }
                // The uploader is also behind when any shared pin, whatever its owner, has no
                // uploaded pin within 1 m.
                uploaderIsBehind |= _pins.Any(known => !uploadedPins.Any(pin => Utils.DistanceXZ(pin.Pos, known.Pos) < 1f));
                if (changed)
                {
                    _payload = null;
                }
                return changed;
            }

            // Compressed once, until a merge changes what it describes.
            public byte[]? Payload()
            {
                // Null before the first merge; otherwise compressed at most once per change.
                return _explored == null ? null : _payload ??= Utils.Compress(Serialize(_explored));
            }

            // The version, the explored area as one byte a pixel, then the pins.
            private byte[] Serialize(byte[] explored)
            {
                // Written in the same layout that TryReadUpload reads: version, explored pixels,
                // pin count, then the pin fields in the same order.
                var package = new ZPackage();
                package.Write(VanillaVersion);
                package.Write(explored);
                package.Write(_pins.Count);
                foreach (SharedPin pin in _pins)
                {
                    package.Write(pin.Owner);
                    package.Write(pin.Name);
                    package.Write(pin.Pos);
                    package.Write(pin.Type);
                    package.Write(pin.Checked);
                    package.Write(pin.Author);
                }
                return package.GetArray();
            }
        }

        private sealed class SharedPin
        {
            public long Owner;
            public string Name = "";
            public string Author = "";
            public Vector3 Pos;
            public int Type;
            public bool Checked;

            public bool SameAs(SharedPin other)
            {
                // Author is left out, so a pin differing only in author counts as the same.
                return Owner == other.Owner && Name == other.Name && Pos == other.Pos && Type == other.Type && Checked == other.Checked;
            }
        }

        // --- patches ---

        [HarmonyPatch(typeof(Minimap), "Update")]
        private static class SyncWithServer
        {
            /// <summary>
            /// The triple-underscore parameters are Harmony's injection of Minimap's private fields
            /// of those names.
            /// </summary>
            private static void Postfix(Minimap __instance, bool ___m_hasGenerated, List<Minimap.PinData> ___m_pins, Minimap.PinData? ___m_namePin)
            {
                // Nothing is synced in no-map games, without a local player, or before the minimap
                // has been generated.
                if (!_enabled.Value || Game.m_noMap || Player.m_localPlayer == null || !___m_hasGenerated)
                {
                    return;
                }
                if (_pendingSharedMap != null && _ownPinsAtLastUpload != null)
                {
                    ApplySharedMap(__instance);
                }
                if (Time.time < _nextUpload || ___m_namePin != null || !TryGetServer(out long server))
                {
                    return; // ___m_namePin is a pin being typed, no point sharing one half finished
                }
                List<SharedPin> ownPins = OwnPins(___m_pins);
                // The next check is scheduled even when this one sends nothing, so checks happen
                // at most once per interval.
                _nextUpload = Time.time + UploadInterval;
                if (_ownPinsAtLastUpload != null && !_exploredSinceUpload && SamePins(ownPins, _ownPinsAtLastUpload))
                {
                    return; // nothing new, nothing to cost the server
                }
                _exploredSinceUpload = false;
                _ownPinsAtLastUpload = ownPins;
                // The upload is vanilla's shared map data, compressed, in the format TryReadUpload
                // parses.
                _rpc.SendPackage(server, Pack(Utils.Compress(__instance.GetSharedMapData())));
            }
        }

        [HarmonyPatch(typeof(Minimap), "Explore", typeof(int), typeof(int))]
        private static class NoteLocalExploration
        {
            private static void Postfix(bool __result)
            {
                // Only explorations for which Explore returns true mark the map as changed.
                if (__result)
                {
                    _exploredSinceUpload = true;
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), "ToggleIconFilter")]
        private static class KeepIconFiltersDuringSync
        {
            /// <summary>
            /// Returning false skips vanilla's ToggleIconFilter while a shared map is being
            /// applied, so the player's icon filters stay as they were.
            /// </summary>
            private static bool Prefix() => !_applyingSharedMap;
        }

        [HarmonyPatch(typeof(ZNet), "Awake")] // a new world starts from its own empty map
        private static class ResetOnWorldStart
        {
            private static void Postfix()
            {
                // Drops the previous world's server-side map as well as the client state.
                _sharedMap = new SharedMap();
                ResetClient();
            }
        }
    }
}
