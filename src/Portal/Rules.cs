/*
 * Portal travel rules and map-related patches. CanTeleport applies the world keys that block
 * portals, the boss restriction and the player's own teleport check, and shows the matching
 * message. LinkedTeleport moves the player to the exit of the paired portal. Other patches treat
 * portals as connected once the map option is on and at least two portals are known, fix minimap
 * sizes, and route map clicks to WarpMap.
 */
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Portal
{
    public static class Rules
    {
        public static bool CanTeleport(Player p, bool portalAllowsAll)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs != null && zs.GetGlobalKey(GlobalKeys.NoPortals)) { p.Message(MessageHud.MessageType.Center, "$msg_blocked"); return false; }
            // Blocks travel while a boss event is running or while the activeBosses key holds a
            // value above zero.
            if (zs != null && zs.GetGlobalKey(GlobalKeys.NoBossPortals) && ((RandEventSystem.instance != null && !string.IsNullOrEmpty(RandEventSystem.instance.GetBossEvent())) || (zs.GetGlobalKey(GlobalKeys.activeBosses, out float activeBosses) && activeBosses > 0f))) { p.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss"); return false; }
            if (!p.IsTeleportable(portalAllowsAll)) { p.Message(MessageHud.MessageType.Center, "$msg_noteleport"); return false; }
            return true;
        }

        private static readonly FieldInfo F_nview = AccessTools.Field(typeof(TeleportWorld), "m_nview");

        /// <summary>
        /// Returns without a message when the portal has no connected ZDO, and shows a message only
        /// when CanTeleport refuses.
        /// </summary>
        public static void LinkedTeleport(TeleportWorld src, Player p)
        {
            ZNetView nv = (ZNetView)F_nview.GetValue(src);
            if (nv == null || !nv.IsValid()) return;
            ZDO z = nv.GetZDO();
            if (z == null) return;
            ZDOID remote = z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (remote == ZDOID.None) return;
            ZDO r = ZDOMan.instance.GetZDO(remote);
            if (r == null) return;
            if (!CanTeleport(p, src.m_allowAllItems)) return;
            Vector3 pos = r.GetPosition();
            Quaternion rot = r.GetRotation();
            // For example, with identity rotation and an exit distance of 1, the target is pos
            // plus (0,1,1): one unit ahead of the exit and one unit up.
            Vector3 target = pos + rot * Vector3.forward * src.m_exitDistance + Vector3.up;
            WarpMap.CooldownUntil = Time.time + 2f;
            p.TeleportTo(target, rot, true);
            if (Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed, 1f);
        }
    }

    internal static class PortalLit
    {
        /// <summary>
        /// Needs the map option and at least two known portals.
        /// </summary>
        public static bool On { get { return Plugin.On(Plugin.MapOnPortal) && PortalDirectory.KnownCount >= 2; } }
    }

    [HarmonyPatch(typeof(TeleportWorld), "TargetFound")]
    internal static class Patch_TeleportWorld_TargetFound
    {
        /// <summary>
        /// Makes a portal with no target report one found while PortalLit.On holds.
        /// </summary>
        static void Postfix(ref bool __result) { if (!__result && PortalLit.On) __result = true; }
    }

    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class Patch_Minimap_Update_Size { [HarmonyPriority(Priority.Last)] static void Postfix(Minimap __instance) { try { WarpMap.FixSizes(__instance); } catch { } } }

    [HarmonyPatch(typeof(Minimap), "RemovePinUnderPointer")]
    internal static class Patch_Minimap_RemovePinUnderPointer
    {
        // 여행지를 고르는 중이거나 보기 전용 핀 위에서는 핀을 지우지 않는다.
        static bool Prefix() { return !WarpMap.Selecting && !WarpMap.ViewOnlyPinUnderCursor(); }
    }

    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    internal static class Patch_Minimap_LeftClick
    {
        /// <summary>
        /// Without WarpMap active, the game's handler runs. A click consumed by HandleClick skips
        /// it, and otherwise it is skipped only while a destination is being chosen.
        /// </summary>
        static bool Prefix() { if (!WarpMap.Active) return true; if (WarpMap.HandleClick()) return false; return !WarpMap.Selecting; }
    }
}
