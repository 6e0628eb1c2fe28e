using System;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;

namespace Meldador.Convenience
{
// Steam transport cap: the maximum send rate is raised once for the whole session.
// The Steamworks types are looked up by name and the enum arguments are built from the
// method's parameter types. Any failure leaves the vanilla value in place.
[HarmonyPatch(typeof(ZSteamSocket), "RegisterGlobalCallbacks")]
internal static class Patch_ZSteamSocket_SendRate
{
    private const int SendRateMax = 11;  // k_EConfigValue_SendRateMax
    private const int ScopeGlobal = 1;   // EGameNetworkingConfigurationScope_Global
    private const int TypeInt32 = 1;     // ESteamNetworkingConfigurationDataType_Int32

    private static bool _logged;

    private static void Postfix()
    {
        try {
            var kb = PlayerModule.SteamMaxRateKB;
            // kb is fixed at 1024, so only PerfSec gates this. That gives 1024 * 1024 = 1048576
            // bytes per second.
            if (!PlayerModule.PerfSec || kb <= 150) return;
            var bps = kb * 1024;
            var okUtils = Set("Steamworks.SteamNetworkingUtils", bps);
            // Both the client and game server utilities are tried, and success on either one
            // counts.
            var okServer = Set("Steamworks.SteamGameServerNetworkingUtils", bps);
            // The Set calls run on every postfix call, but the result is logged only on the first.
            if (_logged) return;
            _logged = true;
            Plugin.Log.LogInfo(okUtils || okServer
                ? "Steam 최대 전송 속도: " + kb + " KB/s"
                : "Steam 최대 전송 속도를 바꾸지 못했습니다 (바닐라 그대로).");
        } catch (Exception e) {
            Plugin.Log.LogWarning("Steam 최대 전송 속도 설정 실패 (바닐라 그대로): " + e.Message);
        }
    }

    // SetConfigValue(EGameNetworkingConfigurationValue_t, EGameNetworkingConfigurationScope_t,
    //                IntPtr scopeObj, ESteamNetworkingConfigurationDataType_t, IntPtr value)
    // Returns true only when Steam accepted the value; failures keep Steam at vanilla.
    private static bool Set(string typeName, int value)
    {
        var t = AccessTools.TypeByName(typeName);
        if (t == null) return false;
        MethodInfo mi = null;
        // The first public static SetConfigValue with five parameters is used.
        foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
            if (m.Name == "SetConfigValue" && m.GetParameters().Length == 5) { mi = m; break; }
        if (mi == null) return false;
        var p = mi.GetParameters();
        // Pins a boxed copy of the value for the call and frees it right after.
        var h = GCHandle.Alloc(value, GCHandleType.Pinned);
        try {
            // Each enum argument is built from the parameter's own type, so reflection accepts it
            // without a compile-time Steamworks reference.
            var r = mi.Invoke(null, new object[] {
                Enum.ToObject(p[0].ParameterType, SendRateMax),
                Enum.ToObject(p[1].ParameterType, ScopeGlobal),
                IntPtr.Zero,
                Enum.ToObject(p[3].ParameterType, TypeInt32),
                h.AddrOfPinnedObject()
            });
            // A result that is not a bool counts as failure.
            return r is bool ok && ok;
        } catch { return false; }
        finally { h.Free(); }
    }
}
}
