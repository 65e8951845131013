// Stand-in for the game's ZDO, ZDOID, ZDOVars and Vector2s (not the real game): a networked object's
// data record. Values are kept per type by hashed key, with owner, position, sector, rotation, prefab
// and revisions; ZDOMan indexes it by id and by sector.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>A zone (sector) coordinate.</summary>
public partial struct Vector2s : IEquatable<Vector2s>
{
    public int x;
    public int y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s v && Equals(v);
    public override int GetHashCode() => x * 65599 + y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>Network-wide id of a ZDO: the creating session and a running number.</summary>
public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>The game's well-known ZDO keys (hashes of their names).</summary>
public static partial class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_TCData = "TCData".GetStableHashCode();
}

public partial class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid = ZDOID.None;
    internal bool m_valid = true;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private Vector2s m_sector;

    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();

    public bool Persistent { get; set; } = true;
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }
    /// <summary>Bumped on every value, position or rotation change; peers compare it to decide a resend.</summary>
    public uint DataRevision { get; set; }
    /// <summary>Bumped on every owner change.</summary>
    public ushort OwnerRevision { get; set; }

    public bool IsValid() => m_valid;

    // ----- owner -----
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }
    public void SetOwnerInternal(long uid) => m_owner = uid;

    // ----- prefab, position, rotation, sector -----
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { if (m_prefab != prefab) { m_prefab = prefab; DataRevision++; } }
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public Vector2s GetSector() => m_sector;
    public void SetRotation(Quaternion rot) { if (m_rotation != rot) { m_rotation = rot; DataRevision++; } }
    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        DataRevision++;
        SetSector(ZoneSystem.GetZone(pos));
    }
    internal void SetSector(Vector2s sector)
    {
        if (m_sector == sector) return;
        Vector2s old = m_sector;
        m_sector = sector;
        if (m_valid) ZDOMan.instance?.ZDOSectorInvalidated(this, old);
    }

    // ----- values by hash -----
    private void Put<T>(Dictionary<int, T> map, int hash, T value)
    {
        if (map.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        map[hash] = value;
        DataRevision++;
    }
    private static T Get<T>(Dictionary<int, T> map, int hash, T defaultValue) => map.TryGetValue(hash, out T v) ? v : defaultValue;

    public void Set(int hash, int value) => Put(m_ints, hash, value);
    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(m_strings, hash, value);
    public void Set(int hash, byte[] value) => Put(m_bytes, hash, value);
    public void Set(KeyValuePair<int, int> hashPair, ZDOID id) { Set(hashPair.Key, id.UserID); Set(hashPair.Value, (long)id.ID); }

    public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(m_longs, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => Get(m_strings, hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(m_bytes, hash, defaultValue);
    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair)
    {
        long user = GetLong(hashPair.Key, 0L);
        uint id = (uint)GetLong(hashPair.Value, 0L);
        return user == 0L || id == 0U ? ZDOID.None : new ZDOID(user, id);
    }

    // ----- values by name (hashed as the game does; a ZDOID is two longs, name_u and name_i) -----
    public static KeyValuePair<int, int> GetHashZDOID(string name)
        => new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public void Set(string name, int value) => Set(Key(name), value);
    public void Set(string name, float value) => Set(Key(name), value);
    public void Set(string name, long value) => Set(Key(name), value);
    public void Set(string name, bool value) => Set(Key(name), value);
    public void Set(string name, string value) => Set(Key(name), value);
    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));

    // Names of the keys set by name, so a printed ZDO shows its values readably.
    private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
    /// <summary>
    /// Only the stub keeps the name behind each hash, for ToString; the game's ZDO holds its values
    /// by hash alone.
    /// </summary>
    private static int Key(string name)
    {
        int hash = name.GetStableHashCode();
        s_names[hash] = name;
        return hash;
    }
    private static string Values<T>(Dictionary<int, T> map)
    {
        var parts = new List<string>();
        foreach (KeyValuePair<int, T> kv in map)
            parts.Add((s_names.TryGetValue(kv.Key, out string name) ? name : kv.Key.ToString()) + "=" + kv.Value);
        return string.Join(" ", parts);
    }

    public override string ToString()
    {
        string values = string.Join(" ", new[] { Values(m_ints), Values(m_floats), Values(m_longs), Values(m_strings) }
            .Where(v => v.Length > 0));
        return "ZDO " + m_uid + " prefab " + m_prefab + " owner " + m_owner + " at " + m_position + (values.Length > 0 ? " {" + values + "}" : "");
    }
}
