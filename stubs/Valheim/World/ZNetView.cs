// The game's stand-in: ZNetView, which ties a ZDO to its GameObject: it makes (or takes) the ZDO in
// Awake, answers ownership, and registers and invokes the object's RPCs through ZRoutedRpc.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    internal static ZDO m_initZDO;
    private static bool s_ghostInit;
    private static readonly List<ZNetView> s_ghosts = new List<ZNetView>();

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    private ZDO m_zdo;
    private bool m_ghost;
    internal readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) { Destroy(this); return; }
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO; m_initZDO = null;
            if (m_zdo.GetPrefab() == 0) m_zdo.SetPrefab(GetPrefabName().GetStableHashCode());
            transform.position = m_zdo.GetPosition(); transform.rotation = m_zdo.GetRotation();
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent; m_zdo.Type = m_type; m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
            if (s_ghostInit) { m_ghost = true; s_ghosts.Add(this); return; }
        }
        LoadFields();
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy() { ZNetScene.instance?.RemoveInstance(m_zdo, this); }

    public static void StartGhostInit() { s_ghostInit = true; }
    public static void FinishGhostInit()
    {
        s_ghostInit = false;
        foreach (var v in s_ghosts) if (v != null && v.m_zdo != null) { v.LoadFields(); ZNetScene.instance?.AddInstance(v.m_zdo, v); }
        s_ghosts.Clear();
    }

    /// <summary>
    /// Only the scale is restored here; the game also loads component fields saved on the ZDO when
    /// it carries them.
    /// </summary>
    public void LoadFields()
    {
        if (m_zdo == null) return;
        if (m_syncInitialScale) transform.localScale = m_zdo.GetVec3(ZDOVars.s_scaleHash, transform.localScale);
    }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (!IsOwner() && m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetZDO() { m_zdo = null; }
    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (m_zdo != null && m_syncInitialScale && IsOwner()) m_zdo.Set(ZDOVars.s_scaleHash, scale);
    }
    public void Destroy() { ZNetScene.instance.Destroy(gameObject); }

    // the object's RPCs
    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);
    public void Register<T, U, V, B>(string name, RoutedMethod<T, U, V, B>.Method f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V, B>(f);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null) { ZLog.LogWarning("RPC " + method + " on an invalid view " + name); return; }
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo == null) { ZLog.LogWarning("RPC " + method + " on an invalid view " + name); return; }
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }
    internal void HandleRoutedRPC(long sender, int methodHash, object[] parameters)
    {
        if (m_functions.TryGetValue(methodHash, out var m)) m.Invoke(sender, parameters);
    }
}
