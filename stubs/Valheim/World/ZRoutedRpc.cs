// The game's stand-in: ZRoutedRpc (routes RPCs by name to the handlers registered on this machine, for
// everybody or for one peer, and to a ZDO's ZNetView), and the RoutedMethod handler wrappers.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly bool m_server;
    private long m_id;
    private int m_rpcMsgID = 1;
    private readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    public ZRoutedRpc(bool server) { m_server = server; instance = this; }
    public void SetUID(long uid) => m_id = uid;
    internal long UID => m_id != 0L ? m_id : ZDOMan.GetSessionID();

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);
    public void Register<T, U, V, B>(string name, RoutedMethod<T, U, V, B>.Method f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V, B>(f);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        m_rpcMsgID++;
        int hash = methodName.GetStableHashCode();
        // one machine: every peer that exists is this one
        if (targetPeerID != Everybody && targetPeerID != UID && (ZNet.instance == null || ZNet.instance.GetPeer(targetPeerID) == null))
        {
            ZLog.Log("Routed RPC " + methodName + " to an unknown peer " + targetPeerID + " dropped");
            return;
        }
        // Everything runs on this machine: a call for Everybody or for this UID reaches only the
        // handlers registered here, where the game would also send it over the network to the
        // other peers.
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(hash, out var m)) m.Invoke(UID, parameters);
            return;
        }
        var view = ZNetScene.instance?.FindInstance(ZDOMan.instance?.GetZDO(targetZDO));
        if (view != null) view.HandleRoutedRPC(UID, hash, parameters);
    }
    /// <summary>
    /// Gives this machine's own id, so a call meant for the server runs locally; in the game a
    /// client gets the server peer's id here.
    /// </summary>
    private long GetServerPeerID() => UID;
}

public interface RoutedMethodBase
{
    /// <summary>
    /// Handlers take the caller's object array here; in the game they read their arguments from a
    /// ZPackage.
    /// </summary>
    void Invoke(long sender, object[] parameters);
}

// what a handler receives: its own copy of a package, other values as the sender gave them
internal static class RpcArgs
{
    internal static object Arg(object[] p, int i, Type t)
    {
        object v = p != null && i < p.Length ? p[i] : null;
        if (v is ZPackage pkg) return new ZPackage(pkg.GetArray());
        if (v == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
        if (t.IsInstanceOfType(v)) return v;
        if (v is IConvertible && typeof(IConvertible).IsAssignableFrom(t)) return Convert.ChangeType(v, t);
        throw new InvalidCastException("RPC parameter " + i + " is " + v.GetType().Name + ", the handler wants " + t.Name);
    }
    internal static T A<T>(object[] p, int i) => (T)Arg(p, i, typeof(T));
}

public class RoutedMethod : RoutedMethodBase
{
    private readonly Action<long> m_action;
    public RoutedMethod(Action<long> action) { m_action = action; }
    public void Invoke(long sender, object[] p) => m_action(sender);
}
public class RoutedMethod<T> : RoutedMethodBase
{
    private readonly Action<long, T> m_action;
    public RoutedMethod(Action<long, T> action) { m_action = action; }
    public void Invoke(long sender, object[] p) => m_action(sender, RpcArgs.A<T>(p, 0));
}
public class RoutedMethod<T, U> : RoutedMethodBase
{
    private readonly Action<long, T, U> m_action;
    public RoutedMethod(Action<long, T, U> action) { m_action = action; }
    public void Invoke(long sender, object[] p) => m_action(sender, RpcArgs.A<T>(p, 0), RpcArgs.A<U>(p, 1));
}
public class RoutedMethod<T, U, V> : RoutedMethodBase
{
    private readonly Action<long, T, U, V> m_action;
    public RoutedMethod(Action<long, T, U, V> action) { m_action = action; }
    public void Invoke(long sender, object[] p) => m_action(sender, RpcArgs.A<T>(p, 0), RpcArgs.A<U>(p, 1), RpcArgs.A<V>(p, 2));
}
public class RoutedMethod<T, U, V, B> : RoutedMethodBase
{
    public delegate void Method(long sender, T p0, U p1, V p2, B p3);
    private readonly Method m_action;
    public RoutedMethod(Method action) { m_action = action; }
    public void Invoke(long sender, object[] p) => m_action(sender, RpcArgs.A<T>(p, 0), RpcArgs.A<U>(p, 1), RpcArgs.A<V>(p, 2), RpcArgs.A<B>(p, 3));
}
