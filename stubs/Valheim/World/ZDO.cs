// The game's stand-in: ZDO, the stored state of one networked object: typed values by name hash,
// owner, position, rotation, prefab, persistence.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO : IEquatable<ZDO>
{
    public enum ObjectType : sbyte { Default, Solid = 2, Terrain = 3 }

    public ZDOID m_uid;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public Vector2s m_sector;
    public int m_prefab;
    public long m_owner;
    public bool m_persistent, m_distant, m_created;
    public ObjectType m_type;
    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }
    internal bool m_valid = true;

    internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    internal readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    internal readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    internal readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    internal readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    internal readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    internal readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO() { }
    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; m_sector = ZoneSystem.GetZone(position); }

    public bool Persistent { get => m_persistent; set => m_persistent = value; }
    public bool Distant { get => m_distant; set => m_distant = value; }
    public ObjectType Type { get => m_type; set => m_type = value; }
    public bool IsValid() => m_valid;
    public void SetType(ObjectType type) => m_type = type;
    public void SetDistant(bool distant) => m_distant = distant;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPrefab(int prefab) { if (m_prefab == prefab) return; m_prefab = prefab; Changed(); ZDOMan.instance?.AddIfPortal(this, prefab); }
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos)
    {
        var old = m_sector; m_position = pos; m_sector = ZoneSystem.GetZone(pos); Changed();
        if (old != m_sector) ZDOMan.instance?.ZDOSectorInvalidated(this, old);
    }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; Changed(); }
    public Vector2s GetSector() => m_sector;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) { if (m_owner == uid) return; m_owner = uid; OwnerRevision++; }
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void IncreaseDataRevision() => DataRevision++;
    private void Changed() => DataRevision++;

    public override string ToString() => "ZDO:" + m_uid + " prefab:" + m_prefab + " owner:" + m_owner;
    public bool Equals(ZDO other) => ReferenceEquals(this, other);
    public override bool Equals(object obj) => ReferenceEquals(this, obj);
    public override int GetHashCode() => m_uid.GetHashCode();

    private static int H(string name) => name.GetStableHashCode();

    // values by name and by hash
    public void Set(string name, float value) => Set(H(name), value);
    public void Set(int hash, float value) { m_floats[hash] = value; Changed(); }
    public void Set(string name, Vector3 value) => Set(H(name), value);
    public void Set(int hash, Vector3 value) { m_vec3[hash] = value; Changed(); }
    public void Set(string name, Quaternion value) => Set(H(name), value);
    public void Set(int hash, Quaternion value) { m_quats[hash] = value; Changed(); }
    public void Set(string name, int value) => Set(H(name), value);
    public void Set(int hash, int value, bool okForNotOwner = false) { m_ints[hash] = value; Changed(); }
    public void Set(string name, bool value) => Set(H(name), value);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, long value) => Set(H(name), value);
    public void Set(int hash, long value) { m_longs[hash] = value; Changed(); }
    public void Set(string name, string value) => Set(H(name), value);
    public void Set(int hash, string value) { m_strings[hash] = value; Changed(); }
    public void Set(string name, byte[] bytes) => Set(H(name), bytes);
    public void Set(int hash, byte[] bytes) { m_byteArrays[hash] = bytes; Changed(); }
    public void Set(string name, ZDOID id) => Set(H(name + "_u"), H(name + "_i"), id);
    public void Set(KeyValuePair<int, int> hashPair, ZDOID id) => Set(hashPair.Key, hashPair.Value, id);
    private void Set(int userKey, int idKey, ZDOID id) { m_longs[userKey] = id.UserID; m_longs[idKey] = id.ID; Changed(); }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(H(name), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetFloat(int hash, out float value) => m_floats.TryGetValue(hash, out value);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(H(name), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out var v) ? v : defaultValue;
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(H(name), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(H(name), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetInt(int hash, out int value) => m_ints.TryGetValue(hash, out value);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(H(name), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(H(name), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(H(name), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetString(int hash, out string value) => m_strings.TryGetValue(hash, out value);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(H(name), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out var v) ? v : defaultValue;
    public ZDOID GetZDOID(string name) => GetZDOID(H(name + "_u"), H(name + "_i"));
    private ZDOID GetZDOID(int userKey, int idKey)
    {
        long u = GetLong(userKey), i = GetLong(idKey);
        return u == 0L || i == 0L ? ZDOID.None : new ZDOID(u, (uint)i);
    }


    // the ZDO in the world's file
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation);
        pkg.Write(m_persistent); pkg.Write(m_distant); pkg.Write((int)m_type);
        pkg.Write(m_floats.Count); foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vec3.Count); foreach (var kv in m_vec3) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_quats.Count); foreach (var kv in m_quats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_ints.Count); foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count); foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count); foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_byteArrays.Count); foreach (var kv in m_byteArrays) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }
    /// <summary>
    /// The version argument is ignored here, so this reads back only the layout this stub's Save
    /// writes. The game's ZDO.Load reads its own packed format and branches on the world version.
    /// </summary>
    public void Load(ZPackage pkg, int version)
    {
        m_uid = pkg.ReadZDOID(); m_prefab = pkg.ReadInt(); m_position = pkg.ReadVector3(); m_rotation = pkg.ReadQuaternion();
        m_sector = ZoneSystem.GetZone(m_position);
        m_persistent = pkg.ReadBool(); m_distant = pkg.ReadBool(); m_type = (ObjectType)pkg.ReadInt();
        int n = pkg.ReadInt(); for (int i = 0; i < n; i++) m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) m_vec3[pkg.ReadInt()] = pkg.ReadVector3();
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) m_quats[pkg.ReadInt()] = pkg.ReadQuaternion();
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) m_ints[pkg.ReadInt()] = pkg.ReadInt();
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) m_longs[pkg.ReadInt()] = pkg.ReadLong();
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) m_strings[pkg.ReadInt()] = pkg.ReadString();
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) m_byteArrays[pkg.ReadInt()] = pkg.ReadByteArray();
    }

    // a copy of all values (ZDO.Clone in ZDOMan and saving)
    internal void CopyValuesFrom(ZDO o)
    {
        foreach (var kv in o.m_floats) m_floats[kv.Key] = kv.Value;
        foreach (var kv in o.m_vec3) m_vec3[kv.Key] = kv.Value;
        foreach (var kv in o.m_quats) m_quats[kv.Key] = kv.Value;
        foreach (var kv in o.m_ints) m_ints[kv.Key] = kv.Value;
        foreach (var kv in o.m_longs) m_longs[kv.Key] = kv.Value;
        foreach (var kv in o.m_strings) m_strings[kv.Key] = kv.Value;
        foreach (var kv in o.m_byteArrays) m_byteArrays[kv.Key] = (byte[])kv.Value.Clone();
    }
    public ZDO Clone()
    {
        var z = new ZDO(m_uid, m_position) { m_rotation = m_rotation, m_prefab = m_prefab, m_owner = m_owner, m_persistent = m_persistent, m_distant = m_distant, m_type = m_type };
        z.CopyValuesFrom(this);
        return z;
    }
}
