/*
 * Syncs registered BepInEx config entries from the server to clients over two routed RPCs whose
 * names are built from the guid. Tick is driven each frame and registers both handlers whenever
 * the ZRoutedRpc instance changes. On the server it tracks peer versions, answers each request
 * (throttled per peer) and pushes data one second after the last change. On a client it sends up
 * to six requests and applies the reply. Apply snapshots local values into _local and turns off
 * SaveOnConfigSet, while Restore writes that snapshot back. The _applying flag keeps these writes
 * out of the SettingChanged handler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

// 서버가 가진 설정을 접속자에게 맞추는 작은 도우미.
// 월드 설정(AddWorld)은 항상 서버 값을 따르고, 그 외 항목은 서버 설정 강제를 켠 경우만 따른다.
// 서버 RPC: 서버→접속자(데이터), 접속자→서버(요청: 번호 + 버전). 서버는 요청 때마다 답한다(RPC 유실 대비).
// 전용 서버에도 이 모드가 있어야 한다 (RPC 등록). 접속자는 서버 값을 메모리에만 반영하고(cfg 파일에 쓰지 않음),
// 끊거나 끄면 스냅샷으로 내 값 복원.

internal sealed class ServerSync
{
    /// <summary>
    /// All synced entries in registration order. Pack sends them in this order, each keyed by
    /// section and key.
    /// </summary>
    private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
    /// <summary>
    /// The subset of _entries that follows the server even when the server's Force is off.
    /// </summary>
    private readonly HashSet<ConfigEntryBase> _world = new HashSet<ConfigEntryBase>();
    private readonly ConfigFile _config;
    private readonly string _rpcRequest;
    private readonly string _rpcData;
    private readonly string _name;
    private readonly string _version;
    /// <summary>
    /// The last differing server version already warned about, so each distinct version warns only
    /// once per session.
    /// </summary>
    private string _warnedVersion;
    private readonly ManualLogSource _log;

    // 서버에서 true면 접속자가 모든 설정을 서버 값으로 따른다. false면 월드 설정만 따른다.
    public readonly ConfigEntry<bool> Force;

    /// <summary>
    /// True from the first Apply until Restore. While it is true, _local holds the user's snapshot
    /// and auto-save is suspended.
    /// </summary>
    public bool Overridden { get { return _overridden; } }

    // 서버 답을 받았거나 요청을 모두 보내고 기다림이 끝나면 true.
    public bool WorldReady
    {
        get
        {
            // With no network, on the server, or after a reply, there is nothing left to wait for.
            if (ZNet.instance == null || IsServer() || _gotReply)
            {
                return true;
            }
            // After six requests, becomes ready once the 10 s wait after the last request ends, so
            // callers stop waiting on a silent server.
            return _requests >= 6 && Time.unscaledTime >= _nextRequest;
        }
    }
    private bool _gotReply;
    private float _nextRequest;
    /// <summary>
    /// Requests sent this session. Tick stops at six.
    /// </summary>
    private int _requests;

    /// <summary>
    /// Debounce for server pushes. Each change moves the send time to one second later.
    /// </summary>
    private bool _dirty;
    private float _dirtyAt;
    /// <summary>
    /// True while this class writes entries itself, so the SettingChanged handler ignores those
    /// writes.
    /// </summary>
    private bool _applying;

    /// <summary>
    /// The RPC instance the handlers were registered on. A different instance means a new
    /// connection.
    /// </summary>
    private ZRoutedRpc _registeredOn;

    private bool _overridden;
    /// <summary>
    /// The user's own serialized values, keyed by entry. Restore writes them back.
    /// </summary>
    private Dictionary<ConfigEntryBase, string> _local;
    /// <summary>
    /// Server values keyed by Key(e). Null before a reply, or when a non-forcing server sent no
    /// world entry.
    /// </summary>
    private Dictionary<string, string> _serverValues;
    private bool _serverForce;
    /// <summary>
    /// Asks Tick to run Apply again. _reapplyUser marks that a local edit caused it, which selects
    /// the revert notice.
    /// </summary>
    private bool _reapply;
    private bool _reapplyUser;
    /// <summary>
    /// Set by edits made while overridden, so Restore knows to save the cfg file.
    /// </summary>
    private bool _localEdited;
    private float _nextReapplyNote;
    private string _pendingWarn;
    private bool _noReplyWarned;
    private float _nextPeerCheck;
    /// <summary>
    /// A delegate built once from the reflected method. _serverPeerTried stops repeated attempts to
    /// build it.
    /// </summary>
    private static Func<ZRoutedRpc, long> _serverPeer;
    private static bool _serverPeerTried;
    private static readonly MethodInfo M_serverPeer = typeof(ZRoutedRpc).GetMethod("GetServerPeerID",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    public void Add(params ConfigEntryBase[] entries)
    {
        foreach (ConfigEntryBase e in entries)
        {
            if (e != null && !_entries.Contains(e))
            {
                _entries.Add(e);
                // An entry added mid-session still needs to be snapshotted and possibly
                // overridden, so Apply must run again.
                if (_overridden) _reapply = true;
            }
        }
    }

    // 월드에 저장되는 설정: 서버 강제를 꺼도 항상 서버 값을 따른다.
    public void AddWorld(params ConfigEntryBase[] entries)
    {
        Add(entries);
        foreach (ConfigEntryBase e in entries)
        {
            // HashSet.Add returns false for duplicates, so only a newly marked world entry
            // schedules a reapply.
            if (e != null && _world.Add(e) && _overridden) _reapply = true;
        }
    }

    /// <summary>
    /// Returns true only if the server sent a value for e and either forces all settings or e is a
    /// world entry. When the value exists, v holds it even if false is returned.
    /// </summary>
    private bool Wanted(ConfigEntryBase e, out string v)
    {
        v = null;
        if (_serverValues == null || !_serverValues.TryGetValue(Key(e), out v)) return false;
        return _serverForce || _world.Contains(e);
    }

    /// <summary>
    /// The SaveOnConfigSet value from before the override. Restore puts it back.
    /// </summary>
    private bool _saveBefore = true;

    /// <summary>
    /// Seconds a connected peer may go without sending a request before the server warns once.
    /// </summary>
    private const float NoRequestGrace = 180f;
    private readonly Dictionary<long, string> _peerVersion = new Dictionary<long, string>();
    private readonly Dictionary<long, float> _peerSeen = new Dictionary<long, float>();
    private readonly HashSet<long> _peerWarned = new HashSet<long>();

    /// <summary>
    /// Entries currently holding server values. When one stops being wanted, Apply puts the local
    /// value back.
    /// </summary>
    private readonly HashSet<ConfigEntryBase> _applied = new HashSet<ConfigEntryBase>();

    // 서버 쪽 요청 응답 주기.
    private readonly Dictionary<long, float> _peerLastReq = new Dictionary<long, float>();
    /// <summary>
    /// The frame of the last Tick, so several calls in one frame do the work only once.
    /// </summary>
    private int _lastFrame = -1;
    public ServerSync(ConfigFile config, string guid, string modName, string version, ManualLogSource log)
    {
        _config = config;
        // Both RPC names come from the guid, so server and client must pass the same guid.
        _rpcRequest = guid + ".ConfigReq";
        _rpcData = guid + ".ConfigData";
        _name = modName;
        _version = version;
        _log = log;

        // 월드에만 맞추고 단축키·화면 표시는 접속자 값을 쓰는 이도 있으니 "강제"는 이 설정으로 낮출 수 있다 (껐을 때 동작은 위 주석).
        Force = config.Bind("0. 공통", "서버 설정 강제", true,
            "서버(호스트·전용 서버)에서 true면 이 모드를 쓰는 접속자 모두 서버 설정을 따릅니다(접속자 cfg는 그대로). 전용 서버에도 이 모드 필요.\n" +
            "false여도 생산·몬스터·작업대 범위·배 속도·지형 같은 월드 설정은 항상 서버 값. 단축키·화면 표시는 맞추지 않음.");

        // A change to Force or to a synced entry schedules a server push. Edits made while
        // overridden are also copied into the snapshot.
        config.SettingChanged += (sender, args) =>
        {
            if (_applying) return;
            if (args == null) return;
            if (args.ChangedSetting == Force || _entries.Contains(args.ChangedSetting))
                MarkDirty();
            // 접속이 붙어 있는 동안 로컬 cfg를 고치면 서버 값 위에 덮어써지기 전에 기록해 둔다 (스냅샷도 그 값이 담긴다).
            if (_overridden) OnLocalChange(args.ChangedSetting);
        };

        // 파일에서 다시 읽으면 스냅샷을 새 내 값으로 맞추고, 서버에서 받은 값으로 다시 덮는다.
        config.ConfigReloaded += (a, b) => { OnReloaded(); MarkDirty(); };
    }

    // 빌드에 따라 서버 peer id 메서드가 없을 수 있어 리플렉션으로 찾는다.
    public static long ServerPeerId()
    {
        try
        {
            ZRoutedRpc inst = ZRoutedRpc.instance;
            if (inst == null || M_serverPeer == null) return 0;
            // Tries once to build a fast delegate. If that fails, each later call falls back to
            // MethodInfo.Invoke.
            if (!_serverPeerTried)
            {
                _serverPeerTried = true;
                try
                {
                    _serverPeer = (Func<ZRoutedRpc, long>)Delegate.CreateDelegate(typeof(Func<ZRoutedRpc, long>), M_serverPeer);
                }
                catch { }
            }
            // A missing RPC instance, a missing method or any error yields 0.
            if (_serverPeer != null) return _serverPeer(inst);
            return (long)M_serverPeer.Invoke(inst, null);
        }
        catch { return 0; }
    }

    public static bool FromServer(long sender)
    {
        long server = ServerPeerId();
        // An id of 0 means the server is unknown, and the sender is then accepted.
        return server == 0 || sender == server;
    }

    private void OnLocalChange(ConfigEntryBase e)
    {
        if (e == null) return;
        _localEdited = true;
        // During a session, the edit replaces the snapshot value. If the server still owns the
        // entry, a reapply puts the server value back and shows the revert notice.
        if (_local != null && _serverValues != null && _entries.Contains(e))
        {
            _local[e] = e.GetSerializedValue();
            string v;
            if (Wanted(e, out v))
            {
                _reapply = true;
                _reapplyUser = true;
            }
        }
    }

    private void MarkDirty()
    {
        if (!IsServer()) return;
        _dirty = true;
        // For example, changes at 10.0 s and 10.5 s produce a single push at 11.5 s.
        _dirtyAt = Time.unscaledTime + 1f;
    }

    private static bool IsServer()
    {
        return ZNet.instance != null && ZNet.instance.IsServer();
    }

    private static String Key(ConfigEntryBase e)
    {
        return e.Definition.Section + "\u0001" + e.Definition.Key;
    }

    public void Tick()
    {
        if (Time.frameCount == _lastFrame) return;
        _lastFrame = Time.frameCount;

        ZRoutedRpc rpc = ZRoutedRpc.instance;
        // With no network, the session ends: local values are restored and server state is
        // cleared, so the next connection starts fresh.
        if (ZNet.instance == null || rpc == null)
        {
            if (_overridden) Restore("접속이 끝나 내 설정으로 돌아갑니다.");
            _registeredOn = null;
            _gotReply = false;
            _requests = 0;
            _serverValues = null;
            _serverForce = false;
            ResetSession();
            return;
        }

        // A new RPC instance is a new session. Handlers are registered on it and the first request
        // waits 2 s.
        if (rpc != _registeredOn)
        {
            _registeredOn = rpc;
            _gotReply = false;
            _requests = 0;
            _nextRequest = Time.unscaledTime + 2f;
            ResetSession();
            try
            {
                rpc.Register<ZPackage>(_rpcRequest, OnRequest);
                rpc.Register<ZPackage>(_rpcData, OnData);
            }
            catch (Exception ex)
            {
                _log.LogWarning("서버 설정 맞춤 RPC 등록 실패: " + ex.Message);
            }
        }

        if (IsServer())
        {
            // The server only tracks peers and pushes pending changes once the debounce time has
            // passed. It never requests or applies data.
            CheckPeers();
            if (!_dirty || Time.unscaledTime < _dirtyAt) return;
            _dirty = false;
            try { rpc.InvokeRoutedRPC(0L, _rpcData, Pack()); } catch { }
            return;
        }

        if (_reapply)
        {
            // Reads the user flag before clearing both flags, so Apply can tell that this run
            // reverts a local edit.
            bool user = _reapplyUser;
            _reapply = false;
            _reapplyUser = false;
            if (_overridden && _serverValues != null) Apply(false, user);
        }

        // Version warnings wait until a local player exists so they can be shown on screen.
        if (_pendingWarn != null && Player.m_localPlayer != null)
        {
            string warn = _pendingWarn;
            _pendingWarn = null;
            try
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, warn, 0, null, false);
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, warn, 0, null, false, true);
            }
            catch { }
        }

        // Requests go out 2 s after connecting and then every 10 s, up to six. While the server id
        // reads as 0, the check repeats each second without using up an attempt.
        if (!_gotReply && _requests < 6 && Time.unscaledTime >= _nextRequest)
        {
            long server = 0L;
            try
            {
                if (M_serverPeer != null) server = (long)M_serverPeer.Invoke(rpc, null);
            }
            catch { }
            if (server == 0L)
            {
                _nextRequest = Time.unscaledTime + 1f;
                return;
            }
            _requests++;
            _nextRequest = Time.unscaledTime + 10f;
            try
            {
                ZPackage pkg = new ZPackage();
                // Format 2 layout: the int 2, then the version string, which is the order
                // OnRequest reads.
                pkg.Write(2);
                pkg.Write(_version);
                rpc.InvokeRoutedRPC(server, _rpcRequest, pkg);
            }
            catch { }
        }
        else if (!_gotReply && !_noReplyWarned && _requests >= 6 && Time.unscaledTime >= _nextRequest && Player.m_localPlayer != null)
        {
            _noReplyWarned = true;
            string msg = _name + ": 서버가 설정 요청에 답하지 않습니다. 서버에 " + _name + "가 없거나 아주 예전 버전일 수 있습니다 (내 설정으로 동작).";
            _log.LogWarning(msg);
            try { Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, msg, 0, null, false); } catch { }
        }
    }

    private void ResetSession()
    {
        // Clears per-connection warnings and peer tracking, so a new session warns afresh.
        _reapply = false;
        _reapplyUser = false;
        _pendingWarn = null;
        _noReplyWarned = false;
        _warnedVersion = null;
        _peerVersion.Clear();
        _peerSeen.Clear();
        _peerWarned.Clear();
        _peerLastReq.Clear();
    }

    private void CheckPeers()
    {
        // Runs at most once every 15 s.
        if (Time.unscaledTime < _nextPeerCheck) return;
        _nextPeerCheck = Time.unscaledTime + 15f;

        List<ZNetPeer> peers;
        try { peers = ZNet.instance.GetConnectedPeers(); }
        catch { return; }
        if (peers == null) return;

        HashSet<long> present = new HashSet<long>();
        foreach (ZNetPeer peer in peers)
        {
            if (peer == null) continue;
            long uid = peer.m_uid;
            present.Add(uid);
            float seen;
            // The first sighting starts the grace timer. A peer that still has no recorded version
            // after 180 s is warned about once.
            if (!_peerSeen.TryGetValue(uid, out seen))
            {
                _peerSeen[uid] = Time.unscaledTime;
            }
            else if (!_peerVersion.ContainsKey(uid) && !_peerWarned.Contains(uid) && Time.unscaledTime - seen >= NoRequestGrace)
            {
                _peerWarned.Add(uid);
                ServerWarn("접속자 '" + PeerName(peer) + "'가 " + NoRequestGrace.ToString() + "초 넘게 " + _name +
                    " 설정을 요청하지 않았습니다. 모드가 없거나 아주 예전 버전일 수 있습니다 (서버 " + _version + ").");
            }
        }

        // Departed peers are collected first, because _peerSeen cannot be changed while it is
        // being enumerated. They then lose all tracking, so a reconnect starts over.
        List<long> gone = null;
        foreach (long uid in _peerSeen.Keys)
        {
            if (present.Contains(uid)) continue;
            if (gone == null) gone = new List<long>();
            gone.Add(uid);
        }
        if (gone == null) return;
        foreach (long uid in gone)
        {
            _peerSeen.Remove(uid);
            _peerVersion.Remove(uid);
            _peerWarned.Remove(uid);
            _peerLastReq.Remove(uid);
        }
    }

    private static string PeerName(ZNetPeer peer)
    {
        if (peer == null) return "?";
        if (string.IsNullOrEmpty(peer.m_playerName)) return peer.m_uid.ToString();
        return peer.m_playerName;
    }

    private void ServerWarn(string message)
    {
        _log.LogWarning(message);
        try
        {
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, _name + ": " + message, 0, null, false);
        }
        catch { }
    }

    /// <summary>
    /// Layout: int 2, version, Force, count, then that many pairs of Key and serialized value.
    /// OnData reads them in the same order.
    /// </summary>
    private ZPackage Pack()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(2);
        pkg.Write(_version);
        pkg.Write(Force.Value);
        pkg.Write(_entries.Count);
        foreach (ConfigEntryBase e in _entries)
        {
            pkg.Write(Key(e));
            pkg.Write(e.GetSerializedValue());
        }
        return pkg;
    }

    private void OnRequest(long sender, ZPackage pkg)
    {
        if (!IsServer()) return;
        float last;
        // Requests less than 2 s after the last served one are dropped. For example, with requests
        // at 100.0, 101.5 and 102.0, the second is dropped and the third is served.
        if (_peerLastReq.TryGetValue(sender, out last) && Time.unscaledTime - last < 2f) return;
        _peerLastReq[sender] = Time.unscaledTime;

        string peerVersion = null;
        try
        {
            // An empty or format-1 package carries no version, so it falls back to the placeholder
            // text below.
            if (pkg != null && pkg.Size() > 0 && pkg.ReadInt() >= 2)
                peerVersion = pkg.ReadString();
        }
        catch { peerVersion = null; }
        if (peerVersion == null) peerVersion = "알 수 없음(예전 버전)";
        // Caps the stored version at 64 characters.
        if (peerVersion.Length > 64) peerVersion = peerVersion.Substring(0, 64);

        string known;
        bool changed = !_peerVersion.TryGetValue(sender, out known) || known != peerVersion;
        _peerVersion[sender] = peerVersion;
        if (!_peerSeen.ContainsKey(sender)) _peerSeen[sender] = Time.unscaledTime;

        // Warns only when a peer's version is new or changed and differs from the server's, and
        // never about the server's own id.
        if (changed && peerVersion != _version && sender != ZNet.GetUID())
        {
            ZNetPeer peer = null;
            try { peer = ZNet.instance.GetPeer(sender); } catch { }
            ServerWarn("접속자 '" + PeerName(peer) + "'의 " + _name + " 버전(" + peerVersion + ")이 서버 버전(" + _version + ")과 다릅니다.");
        }

        // Every accepted request gets a direct reply, so a lost reply is covered by the client's
        // next request.
        try { ZRoutedRpc.instance.InvokeRoutedRPC(sender, _rpcData, Pack()); } catch { }
    }

    private void OnData(long sender, ZPackage pkg)
    {
        // Data is ignored on the server and from any sender other than the known server.
        if (IsServer() || !FromServer(sender)) return;
        try
        {
            int format = pkg.ReadInt();
            string serverVersion;
            // Format 1 carries no version string, and unknown formats are dropped without effect.
            if (format == 2) serverVersion = pkg.ReadString();
            else if (format == 1) serverVersion = "?";
            else return;

            if (serverVersion != _version && serverVersion != _warnedVersion)
            {
                _warnedVersion = serverVersion;
                string warn = "서버의 " + _name + " 버전(" + serverVersion + ")과 내 버전(" + _version + ")이 다릅니다. 같은 버전을 쓰세요.";
                _log.LogWarning(warn);
                _pendingWarn = warn;
            }

            bool force = pkg.ReadBool();
            int count = pkg.ReadInt();
            Dictionary<string, string> values = new Dictionary<string, string>();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                values[key] = pkg.ReadString();
            }

            // Even a reply that applies nothing counts as received, which stops further requests.
            _gotReply = true;
            // Whether this client was following forced values before this package arrived.
            bool wasForced = _overridden && _serverForce;
            _serverValues = values;
            _serverForce = force;

            // Without force, only world entries matter. If the server sent none of them, its
            // values are dropped and local values come back.
            if (!force)
            {
                bool anyWorld = false;
                foreach (ConfigEntryBase e in _world)
                {
                    string v;
                    if (Wanted(e, out v)) { anyWorld = true; break; }
                }
                if (!anyWorld)
                {
                    _serverValues = null;
                    if (_overridden) Restore("서버가 설정 강제를 껐습니다. 내 설정으로 돌아갑니다.");
                    return;
                }
            }

            // Announces only when force has just turned on. Otherwise a notice appears only if
            // values changed.
            Apply(force && !wasForced, false);
            if (wasForced && !force)
                Notify("서버가 설정 강제를 껐습니다. 월드 설정(생산 시설·몬스터 등)만 서버 값을 따르고 나머지는 내 설정으로 돌아갑니다.");
        }
        catch (Exception ex)
        {
            _log.LogWarning("서버 설정을 읽지 못했습니다: " + ex.Message);
        }
    }

    private void Apply(bool announce, bool reverted)
    {
        if (_serverValues == null) return;

        if (!_overridden)
        {
            // On the first apply, every entry is snapshotted and auto-save is turned off, so
            // setting server values does not write them to the cfg file.
            _local = new Dictionary<ConfigEntryBase, string>();
            foreach (ConfigEntryBase e in _entries) _local[e] = e.GetSerializedValue();
            _saveBefore = _config.SaveOnConfigSet;
            _config.SaveOnConfigSet = false;
            _overridden = true;
        }

        int changed = 0;
        _applying = true;
        try
        {
            foreach (ConfigEntryBase e in _entries)
            {
                // Entries added after the snapshot have their current value recorded now.
                if (!_local.ContainsKey(e)) _local[e] = e.GetSerializedValue();
                string v;
                if (Wanted(e, out v))
                {
                    _applied.Add(e);
                    if (e.GetSerializedValue() != v)
                    {
                        // Serialized strings are compared so unchanged entries are not set. A
                        // failed set is skipped and not counted.
                        try { e.SetSerializedValue(v); changed++; } catch { }
                    }
                }
                else
                {
                    string mine;
                    // Only entries this class overrode are reverted. Entries it never touched keep
                    // their current value.
                    if (_applied.Remove(e) && _local.TryGetValue(e, out mine) && e.GetSerializedValue() != mine)
                    {
                        try { e.SetSerializedValue(mine); } catch { }
                    }
                }
            }
        }
        finally { _applying = false; }

        if (reverted)
        {
            // Limits the revert notice to one every 3 s.
            if (changed > 0 && Time.unscaledTime >= _nextReapplyNote)
            {
                _nextReapplyNote = Time.unscaledTime + 3f;
                Notify("서버 값을 따르는 설정이라 서버 값으로 되돌렸습니다. 고친 값은 내 cfg에 저장되고 접속을 끊으면 적용됩니다.");
            }
        }
        else if (announce || changed > 0)
        {
            Notify((_serverForce ? "서버 설정을 따릅니다" : "서버의 월드 설정(생산 시설·몬스터 등)을 따릅니다") +
                (changed > 0 ? " (" + changed.ToString() + "개 적용)" : string.Empty));
        }
    }

    public void SaveLater()
    {
        // Has an effect only mid-session. It makes Restore save the file after writing the local
        // values back.
        if (_overridden) _localEdited = true;
    }

    public void Shutdown()
    {
        try { Restore(null); }
        catch (Exception ex) { _log.LogWarning("끌 때 내 설정 저장 실패: " + ex.Message); }
    }

    private void Restore(string why)
    {
        // Without an active override there is no snapshot to restore.
        if (!_overridden) return;

        _applying = true;
        try
        {
            if (_local != null)
            {
                foreach (KeyValuePair<ConfigEntryBase, string> kv in _local)
                {
                    try { kv.Key.SetSerializedValue(kv.Value); } catch { }
                }
            }
        }
        finally { _applying = false; }

        _overridden = false;
        _local = null;
        _applied.Clear();
        _reapply = false;
        _reapplyUser = false;
        // Saving is re-enabled first. The file is then saved only if local edits happened and
        // saving was on before.
        _config.SaveOnConfigSet = _saveBefore;
        if (_localEdited && _saveBefore)
        {
            try { _config.Save(); } catch { }
        }
        _localEdited = false;
        if (why != null) Notify(why);
    }

    private void OnReloaded()
    {
        if (!_overridden || _serverValues == null) return;
        // After a reload, the file's values become the new snapshot, and the server values are
        // then applied over them.
        foreach (ConfigEntryBase e in _entries) _local[e] = e.GetSerializedValue();
        _reapply = false;
        _reapplyUser = false;
        Apply(false, false);
    }

    private void Notify(string text)
    {
        // Notices go to the log only.
        _log.LogInfo(text);
    }
}
