// The game's stand-in: ZNetView placeholder (the world part owns it) with what the characters part uses.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    internal ZDO m_zdo = new ZDO();
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => true;
    public void ClaimOwnership() { }
    public void Destroy() { Object.Destroy(gameObject); }
    public void Register(string name, System.Action<long> f) { }
    public void Register<T>(string name, System.Action<long, T> f) { }
    public void Register<T, U>(string name, System.Action<long, T, U> f) { }
    public void InvokeRPC(string method, params object[] parameters) { }
    public void InvokeRPC(long target, string method, params object[] parameters) { }
}
