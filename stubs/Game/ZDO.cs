// Stand-in for the game's networked object data: ZDO (typed values by key), its id, the shared keys and stable hashes.
using System.Collections.Generic;
using UnityEngine;

public partial class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    internal bool m_valid = true;
    internal Vector2s m_sector;
    /// <summary>Rises on every change, so senders can tell what a peer has not seen yet.</summary>
    internal uint m_dataRevision;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    internal ZDO(ZDOID id, int prefab, Vector3 position, long owner)
    {
        m_uid = id; m_prefab = prefab; m_position = position; m_owner = owner;
        m_sector = ZoneSystem.GetZone(position);
    }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; m_dataRevision++; } }

    /// <summary>Moves the object; the manager keeps it in the bucket of its new sector.</summary>
    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        m_dataRevision++;
        Vector2s sector = ZoneSystem.GetZone(pos);
        if (!sector.Equals(m_sector)) ZDOMan.instance?.MoveToSector(this, sector);
    }

    public void SetRotation(Quaternion rot) { if (m_rotation != rot) { m_rotation = rot; m_dataRevision++; } }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        m_connections.TryGetValue(type, out var id) ? id : ZDOID.None;

    internal void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (GetConnectionZDOID(type) == target) return;
        if (target.IsNone()) m_connections.Remove(type); else m_connections[type] = target;
        m_dataRevision++;
    }

    private void Put(int key, object value) { m_values[key] = value; m_dataRevision++; }
    /// <summary>
    /// Here one table holds every type, so a key keeps only the last value put under it, and
    /// reading it as another type gives the default. The game keeps each value type in its own
    /// table, so one key can hold an int and a float at once.
    /// </summary>
    private T Get<T>(int key, T defaultValue) => m_values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;

    public void Set(int name, int value) => Put(name, value);
    public void Set(int name, float value) => Put(name, value);
    public void Set(int name, long value) => Put(name, value);
    public void Set(int name, string value) => Put(name, value);
    /// <summary>
    /// A bool is stored here as a bool, so GetInt on a key written by Set(name, bool) returns the
    /// default, and GetBool on a key written by Set(name, int) does too. The game stores a bool as
    /// the int 1 or 0 and reads it back as an int that is not zero.
    /// </summary>
    public void Set(int name, bool value) => Put(name, value);
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value);

    public int GetInt(int name, int defaultValue = 0) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int name, float defaultValue = 0f) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int name, long defaultValue = 0L) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int name, string defaultValue = "") => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int name, bool defaultValue = false) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
}

public partial struct ZDOID
{
    public static readonly ZDOID None = default(ZDOID);

    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool IsNone() => UserID == 0L && ID == 0u;

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object obj) => obj is ZDOID o && o == this;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>The keys the game's objects keep their values under.</summary>
public static partial class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
}

public static partial class ZDOExtraData
{
    public enum ConnectionType { Portal = 1 }
}

public static partial class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process and on every machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;   // FNV-1a over the UTF-16 code units
            foreach (char c in str) { h = (h ^ (byte)c) * 16777619; h = (h ^ (byte)(c >> 8)) * 16777619; }
            return (int)h;
        }
    }
}

/// <summary>A zone (sector) coordinate.</summary>
public partial struct Vector2s
{
    public short x;
    public short y;

    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }

    public override bool Equals(object obj) => obj is Vector2s o && o.x == x && o.y == y;
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public override string ToString() => "(" + x + ", " + y + ")";
}
