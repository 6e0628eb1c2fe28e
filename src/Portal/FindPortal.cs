/*
 * Keeps a world-wide portal list and routes the local player's portal use through the warp map.
 * The Teleport prefix blocks vanilla teleport for the local player and either opens WarpMap or
 * calls Rules.LinkedTeleport. The double-click prefix suppresses the minimap's own handler during
 * selection. On a server, PortalDirectory answers from the local ZDO portal list. A client asks
 * the server over a routed RPC, keeps the reply and merges it with its local portals by position.
 * RegisterRpcs runs on each connection before any request, and Tick drives the periodic count and
 * re-request.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Portal;

[HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
internal static class Patch_Minimap_DblClick
{
    /// <summary>
    /// Returning false skips vanilla double-click handling while WarpMap.Selecting is true.
    /// </summary>
    private static bool Prefix() => !WarpMap.Selecting;
}

[HarmonyPatch(typeof(TeleportWorld), "Teleport")]
internal static class Patch_TeleportWorld_Teleport
{
    // instance: 이 포탈(연결 설정·도착 좌표 보유). player: 텔레포트할 플레이어
    private static bool Prefix(TeleportWorld __instance, Player player)
    {
        if (player == null || player != Player.m_localPlayer) { return true; }  // NPC·다른 플레이어는 바닐라대로
        if (WarpMap.Active || Time.time < WarpMap.CooldownUntil) { return false; }  // 목록 떠 있거나 쿨 중
        // When the map option is on and WarpMap.Enter accepts this portal, the map takes over;
        // otherwise the linked teleport runs. Either way, vanilla Teleport is skipped for the
        // local player.
        if (Plugin.On(Plugin.MapOnPortal) && WarpMap.Enter(__instance, false)) { return false; }
        Rules.LinkedTeleport(__instance, player);
        return false;
    }
}

/// <summary>
/// 월드의 TeleportWorld(포탈) 목록. 서버는 ZDOMan.GetPortalList()로 바로 만들고,
/// 일반 클라이언트는 서버가 보낸 목록(_fromServer)과 로컬에 있는 포탈을 합쳐 사용합니다.
/// </summary>
public static class PortalDirectory
{
    private const string RpcRequest = "Meldador_RequestPortals";  // C→S: 목록 요청
    private const string RpcList = "Meldador_PortalList";         // S→C: 포탈 목록

    /// <summary>서버가 보낸 목록. null이면 아직 못 받은 것.</summary>
    private static List<PortalInfo> _fromServer;
    /// <summary>
    /// Starts far in the past, so the first request isn't throttled.
    /// </summary>
    private static float _lastRequest = -999f;

    public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

    /// <summary>접속할 때마다 초기화(이전 서버 목록 잔존 방지).</summary>
    public static void RegisterRpcs()
    {
        // Clearing these stops a previous server's list and rate-limit times from carrying into
        // the new session.
        _fromServer = null;
        _lastAnswer.Clear();
        _lastRequest = -999f;
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcRequest, OnRequest);
            ZRoutedRpc.instance.Register<ZPackage>(RpcList, OnList);
        }
    }

    private static string TagOf(ZDO zdo)
    {
        // Any failure reading the tag yields an empty name.
        try { return zdo.GetString(ZDOVars.s_tag, string.Empty) ?? string.Empty; }
        catch { return string.Empty; }
    }

    public static List<PortalInfo> Local()
    {
        List<PortalInfo> list = new List<PortalInfo>();
        if (ZDOMan.instance == null) { return list; }
        foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
        {
            if (zdo != null && zdo.IsValid())
            {
                list.Add(new PortalInfo { Pos = zdo.GetPosition(), Rot = zdo.GetRotation(), Name = TagOf(zdo), Prefab = zdo.GetPrefab() });
            }
        }
        return list;
    }

    public static List<PortalInfo> Current()
    {
        // The server holds every portal ZDO, so its local list is already complete.
        if (IsServer) { return Local(); }

        if (_fromServer != null)
        {
            // 서버 목록 + 로컬: 플레이어 100m 안의 서버 포탈은 로컬에도 있을 때만 남김
            List<PortalInfo> local = Local();
            List<PortalInfo> result = new List<PortalInfo>(_fromServer.Count + local.Count);

            Player me = Player.m_localPlayer;
            Vector3 myPos = me != null ? me.transform.position : Vector3.zero;
            foreach (PortalInfo s in _fromServer)
            {
                // A server entry within 100 m of the player is kept only if a local portal lies
                // within 1 m of it (squared distance under 1). Entries farther away are kept as
                // sent.
                if (me != null && (s.Pos - myPos).sqrMagnitude < 100f * 100f)
                {
                    bool isLocal = false;
                    foreach (PortalInfo l in local)
                    {
                        if ((l.Pos - s.Pos).sqrMagnitude < 1f) { isLocal = true; break; }
                    }
                    if (!isLocal) { continue; }  // 근처인데 로컬에 없는 것 → 숨김
                }
                result.Add(s);
            }

            // 로컬 우선 이름: 같은 위치에 서버 이름이 있어도 내 이름을 덮어씀
            foreach (PortalInfo l in local)
            {
                bool found = false;
                foreach (PortalInfo r in result)
                {
                    if ((r.Pos - l.Pos).sqrMagnitude < 1f)
                    {
                        // PortalInfo is a class, so this also rewrites the matching entry held in
                        // _fromServer.
                        r.Name = l.Name;
                        r.Rot = l.Rot;
                        found = true;
                        break;
                    }
                }
                // Local portals missing from the server list are appended, so they appear before
                // the next reply.
                if (!found) { result.Add(l); }
            }
            return result;
        }
        return Local();  // 아직 모르면 로컬 전용
    }

    // ── 포탈 수를 셀 때 쓰는 임시 버퍼 ──
    private static readonly List<Vector3> _countBuf = new List<Vector3>();

    private static int CountKnown()
    {
        // With no server list, the count is just the number of valid local portals.
        if (IsServer || _fromServer == null)
        {
            int count = 0;
            if (ZDOMan.instance == null) { return 0; }
            foreach (ZDO z in ZDOMan.instance.GetPortalList()) { if (z != null && z.IsValid()) { count++; } }
            return count;
        }

        List<Vector3> pos = _countBuf;
        pos.Clear();
        for (int i = 0; i < _fromServer.Count; i++) { pos.Add(_fromServer[i].Pos); }
        if (ZDOMan.instance == null) { return pos.Count; }
        // A local portal within 1 m of an already counted position is treated as the same portal,
        // so the result is the size of the merged set.
        foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
        {
            if (zdo == null || !zdo.IsValid()) { continue; }
            Vector3 p = zdo.GetPosition();
            bool found = false;
            for (int i = 0; i < pos.Count; i++)
            {
                if ((pos[i] - p).sqrMagnitude < 1f) { found = true; break; }
            }
            if (!found) { pos.Add(p); }
        }
        return pos.Count;
    }

    /// <summary>서버에 목록을 요청(3초에 한 번).</summary>
    public static void RequestFromServer(bool force = false)
    {
        if (IsServer || ZRoutedRpc.instance == null) { return; }
        // Unforced calls are throttled to one every 3 seconds.
        if (!force && (Time.time - _lastRequest) < 3f) { return; }
        _lastRequest = Time.time;
        // The server's peer ID comes from the private GetServerPeerID method via reflection.
        try { long srv = (long)M_serverPeer.Invoke(ZRoutedRpc.instance, null); ZRoutedRpc.instance.InvokeRoutedRPC(srv, RpcRequest, new ZPackage()); }
        catch (Exception e) { UnityEngine.Debug.LogWarning($"[Meldador 포탈] 포탈 목록 요청 실패: {e.Message}"); }
    }

    private static readonly MethodInfo M_serverPeer = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");

    public static int KnownCount { get; private set; }

    public static event Action Updated;

    private static float _nextCount;
    public static void Tick()
    {
        if (Time.time >= _nextCount)
        {
            // Recounting once a second keeps KnownCount cheap to read.
            _nextCount = Time.time + 1f;
            try { KnownCount = CountKnown(); } catch { KnownCount = 0; }
        }
        // 일반 클라이언트가 시작할 때 서버가 준비되지 않았을 수 있으므로 이후 주기적으로 재시도
        if (!IsServer && ZRoutedRpc.instance != null && Player.m_localPlayer != null && (Time.time - _lastRequest) >= 30f)
        {
            RequestFromServer(force: true);
        }
    }

    /// <summary>클라이언트별 마지막 응답 시각.</summary>
    private static readonly Dictionary<long, float> _lastAnswer = new Dictionary<long, float>();

    private static void OnRequest(long sender, ZPackage request)
    {
        if (!IsServer) { return; }
        // 클라이언트가 1초 내 재요청하면 응답 생략
        if (_lastAnswer.TryGetValue(sender, out float last) && Time.unscaledTime - last < 1f && Time.unscaledTime >= last) { return; }
        // The table is emptied once it holds more than 256 senders, which resets every client's
        // rate limit.
        if (_lastAnswer.Count > 256) { _lastAnswer.Clear(); }
        _lastAnswer[sender] = Time.unscaledTime;

        List<PortalInfo> list = Local();
        ZPackage pkg = new ZPackage();
        // Layout: version, count, then for each portal its position, rotation, tag and prefab
        // hash. OnList reads them in this order.
        pkg.Write(1);  // 패킷 버전
        pkg.Write(list.Count);
        foreach (PortalInfo p in list)
        {
            pkg.Write(p.Pos);
            pkg.Write(p.Rot);
            pkg.Write(p.Name ?? string.Empty);
            pkg.Write(p.Prefab);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcList, pkg);
    }

    private static void OnList(long sender, ZPackage pkg)
    {
        // Replies are ignored on the server and from any sender that ServerSync.FromServer
        // rejects.
        if (IsServer || !ServerSync.FromServer(sender)) { return; }
        try
        {
            int ver = pkg.ReadInt();
            // Other versions are ignored and leave the previous list in place.
            if (ver == 1)
            {
                int count = pkg.ReadInt();
                List<PortalInfo> list = new List<PortalInfo>(count);
                for (int i = 0; i < count; i++)
                {
                    PortalInfo info = new PortalInfo();
                    info.Pos = pkg.ReadVector3();
                    info.Rot = pkg.ReadQuaternion();
                    info.Name = pkg.ReadString();
                    info.Prefab = pkg.ReadInt();
                    list.Add(info);
                }
                // The whole list is replaced, and Updated lets listeners refresh.
                _fromServer = list;  // 서버 우선 (로컬은 Current()에서 혼합)
                Updated?.Invoke();
            }
        }
        catch (Exception e) { UnityEngine.Debug.LogWarning($"[Meldador 포탈] 포탈 목록 읽기 실패: {e.Message}"); }
    }

    /// <summary>포탈 프리팹의 도착 거리(m_exitDistance)입니다.</summary>
    public static float ExitDistanceOf(int prefab)
    {
        try
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            TeleportWorld tp = go != null ? go.GetComponent<TeleportWorld>() : null;
            // An unknown prefab, a missing component or a non-positive distance falls back to 1.
            if (tp != null && tp.m_exitDistance > 0f) { return tp.m_exitDistance; }
        }
        catch { }
        return 1f;  // 프리팹을 모르면 기본값
    }
}

public class PortalInfo
{
    public Vector3 Pos;
    public Quaternion Rot;
    public string Name;  // 포탈 태그
    public int Prefab;   // ZDO.GetPrefab()
}
