// The game's stand-in: ZDO placeholder (the world part owns it) with what the characters part uses.
using System.Collections.Generic;
using UnityEngine;

public partial class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, Vector3 value) => m_values[name] = value;
    public float GetFloat(string name, float defaultValue = 0f) => m_values.TryGetValue(name, out var v) && v is float f ? f : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out var v) && v is int f ? f : defaultValue;
    public long GetLong(string name, long defaultValue = 0) => m_values.TryGetValue(name, out var v) && v is long f ? f : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out var v) && v is bool f ? f : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out var v) && v is string f ? f : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => m_values.TryGetValue(name, out var v) && v is Vector3 f ? f : defaultValue;
}
public partial class ZDO { }
public partial class ZDO { private static uint s_next; public ZDOID m_uid = new ZDOID(1L, ++s_next); }
