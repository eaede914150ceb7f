using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using System;
using System.Runtime.InteropServices;

namespace ValheimUtilsByAi.Features
{
    /// <summary>
    /// Vanilla sends ZDOs at up to 150 KB/s per player (153600 in ZSteamSocket).
    /// Busy bases with many animals replicate many ZDOs, so the world visibly
    /// jumps. This raises Steam's send rate to the configured cap. The setting
    /// is synced from the server, so both ends send at the same rate.
    /// </summary>
    internal static class NetworkBandwidth
    {
        /// <summary>
        /// Bytes per second; used when the feature is off so turning it off restores the vanilla
        /// rate rather than leaving the last raised one.
        /// </summary>
        private const int VanillaRate = 153600; // ZSteamSocket.m_sendRate
        /// <summary>
        /// 153600 / 15 = 10240, the window vanilla already allows; the patch only adds what lies
        /// above it.
        /// </summary>
        private const int VanillaWindow = 10240; // ZSteamSocket.GetSendQueueSize: rate / 15

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _rate;

        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("Network", "NetworkBandwidth", true,
                Plugin.Synced("Lets the server and players send world updates (moving animals, doors, " +
                              "chest contents) at up to NetworkSendRate instead of vanilla's 150 KB/s, " +
                              "so busy bases with many animals don't lag or jump."));
            _rate = config.Bind("Network", "NetworkSendRate", 400,
                Plugin.Synced("Most KB per second the server sends to each player, and each player to the " +
                              "server. Vanilla is 150. The server's upload must cope with this times the " +
                              "number of players online.", new AcceptableValueRange<int>(150, 1024)));
            _enabled.SettingChanged += (_, _) => ApplySendRate();
            _rate.SettingChanged += (_, _) => ApplySendRate();
        }

        /// <summary>
        /// Config is in KB, Steam wants bytes: the default 400 gives 409600.
        /// </summary>
        private static int SendRate() => _enabled.Value ? _rate.Value * 1024 : VanillaRate;

        // GetSendQueueSize is rate / 15. A larger window lets more data be handed
        // over at once.
        private static int ExtraWindow() =>
            _enabled.Value ? Math.Max(0, _rate.Value * 1024 / 15 - VanillaWindow) : 0;

        // Applied when ZSteamSocket registers its callbacks and whenever the
        // setting changes. Sets Steam's global minimum and maximum send rate,
        // through the game server interface on a dedicated server.
        private static void ApplySendRate()
        {
            // Steam reads the value through a pointer, so the boxed int is pinned until both calls
            // return and freed in every case.
            GCHandle pin = GCHandle.Alloc(SendRate(), GCHandleType.Pinned);
            try
            {
                // A dedicated server runs Steam's game server API, where the client utils are not
                // usable; before ZNet exists the client path is taken.
                bool dedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
                // Min and max are set to the same value so Steam neither throttles below nor
                // bursts above the chosen rate.
                foreach (ESteamNetworkingConfigValue key in new[]
                         {
                             ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin,
                             ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax
                         })
                {
                    if (dedicated)
                        SteamGameServerNetworkingUtils.SetConfigValue(key,
                            ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero,
                            ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, pin.AddrOfPinnedObject());
                    else
                        SteamNetworkingUtils.SetConfigValue(key,
                            ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero,
                            ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, pin.AddrOfPinnedObject());
                }
            }
            catch (InvalidOperationException)
            {
                // Steam not initialized yet; applied again when the socket
                // registers its callbacks.
            }
            finally
            {
                pin.Free();
            }
        }

        /// <summary>
        /// Runs once the socket's Steam callbacks exist, which is the first point Steam is sure to
        /// accept the config.
        /// </summary>
        [HarmonyPatch(typeof(ZSteamSocket), "RegisterGlobalCallbacks")]
        private static class RatePatch
        {
            private static void Postfix() => ApplySendRate();
        }

        // Reporting the queue as emptier lets vanilla send more before it waits.
        [HarmonyPatch(typeof(ZSteamSocket), "GetSendQueueSize")]
        private static class WindowPatch
        {
            /// <summary>
            /// Vanilla holds back sends while the queue exceeds its window, so shrinking the
            /// reported size lets more through per update.
            /// </summary>
            private static void Postfix(ref int __result) => __result -= ExtraWindow();
        }
    }
}
