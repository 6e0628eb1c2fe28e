// Stand-in for the Steam library's networking utilities: session-wide config values, set as the game's Steam transport sets them.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Steamworks
{
    public enum EGameNetworkingConfigurationValue_t { k_EConfigValue_SendRateMax = 11 }
    public enum EGameNetworkingConfigurationScope_t { Global = 1 }
    public enum ESteamNetworkingConfigurationDataType_t { Int32 = 1 }

    public static class SteamNetworkingUtils
    {
        /// <summary>The global int values set so far.</summary>
        public static readonly Dictionary<EGameNetworkingConfigurationValue_t, int> m_global = new Dictionary<EGameNetworkingConfigurationValue_t, int>();

        /// <summary>Reads the value at <paramref name="pArg"/> as its data type says; only global int values are kept.</summary>
        public static bool SetConfigValue(EGameNetworkingConfigurationValue_t eValue, EGameNetworkingConfigurationScope_t eScopeType, IntPtr scopeObj, ESteamNetworkingConfigurationDataType_t eDataType, IntPtr pArg)
        {
            if (eScopeType != EGameNetworkingConfigurationScope_t.Global || eDataType != ESteamNetworkingConfigurationDataType_t.Int32 || pArg == IntPtr.Zero) return false;
            m_global[eValue] = Marshal.ReadInt32(pArg);
            return true;
        }
    }
}
