/*
 * Makes a spawned creature hunt players while ignoring their buildings, and removes it once its
 * hunt deadline passes unless it has been tamed. Update does work at most every five seconds, and
 * only on the ZDO owner. Each pass re-applies the hunt settings to MonsterAI, reads the deadline
 * from the ZDO and, once MagiaNornWorld.NowSec() exceeds it, destroys the network object.
 * Exceptions are logged instead of escaping Update.
 */
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Łowca ze stołu Norn: poluje na graczy (nie na ich budowle), a po upływie
    // czasu łowów – o ile nie został oswojony – znika.
    public class MagiaNornHunter : MonoBehaviour
    {
        private ZNetView _nv;
        private float _next;

        private void Awake() { _nv = GetComponent<ZNetView>(); }

        private void Update()
        {
            if (Time.time < _next) { return; }
            _next = Time.time + 5f;
            try
            {
                if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) { return; }
                long arm = _nv.GetZDO().GetLong("mr_norn937_lowy", 0L);
                MonsterAI ai = GetComponent<MonsterAI>();
                if (ai != null)
                {
                    ai.m_attackPlayerObjects = false;
                    ai.SetHuntPlayer(true);
                }
                // A stored deadline of 0, which is also the value when the key is absent, means no
                // time limit.
                if (arm > 0L && MagiaNornWorld.NowSec() > arm)
                {
                    Character c = GetComponent<Character>();
                    if (c != null && c.IsTamed()) { return; }
                    MagiaRunicznaPlugin.Log?.LogInfo("Stół Norn: łowy: " + Utils.GetPrefabName(base.gameObject) + " odchodzi po czasie");
                    _nv.Destroy();
                }
            }
            catch (System.Exception e)
            {
                MagiaLog.Site("Norn.Lowca", e);
            }
        }
    }
}
