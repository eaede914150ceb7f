// Stand-in for Steamworks.NET's networking utils (client and game server): SetConfigValue reads the value
// through its pointer and keeps it per scope and key, so the rate that the game would use can be read back.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Steamworks
{
    public enum ESteamNetworkingConfigValue { k_ESteamNetworkingConfig_SendRateMin = 10, k_ESteamNetworkingConfig_SendRateMax = 11 }

    public enum ESteamNetworkingConfigScope { k_ESteamNetworkingConfig_Global = 1 }

    public enum ESteamNetworkingConfigDataType { k_ESteamNetworkingConfig_Int32 = 1 }

    public static class SteamNetworkingUtils
    {
        public static readonly Dictionary<(ESteamNetworkingConfigScope, ESteamNetworkingConfigValue), int> Values = new();

        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType,
            IntPtr scopeObj, ESteamNetworkingConfigDataType eDataType, IntPtr pArg)
        {
            Values[(eScopeType, eValue)] = Marshal.ReadInt32(pArg);
            return true;
        }
    }

    public static class SteamGameServerNetworkingUtils
    {
        public static readonly Dictionary<(ESteamNetworkingConfigScope, ESteamNetworkingConfigValue), int> Values = new();

        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType,
            IntPtr scopeObj, ESteamNetworkingConfigDataType eDataType, IntPtr pArg)
        {
            Values[(eScopeType, eValue)] = Marshal.ReadInt32(pArg);
            return true;
        }
    }
}
