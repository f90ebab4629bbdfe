using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Jotunowe Drzewo 988: ścięte przez gracza drzewo zostawia Tęczowe Drewno, a dojrzałe
    /// dzikie drzewo raz daje Sadzonkę tęczową. Kłody dostają skalę i uspokojenie po spawnie,
    /// pniak collider dopasowany do modelu.
    /// </summary>
    public class MagiaTeczoweChop960 : MonoBehaviour
    {
        internal const string RpcSeed966 = "MR966_JotunSadzonka";
        public int WoodDrop = 12;  // number of wood pieces dropped
        public bool Mature;
        public bool WildByDefault;
        public int LenAxis = -1;  // log: axis shortened to 0.6; -1 = none
        private bool _seeded;
        internal bool NoDrops966;      // set when a sapling grows into a tree: no drops on kill
        private bool _killed966;        // OnKilledByOwner966 already ran
        private bool _woodDropped;     // wood drops only once
        private ZNetView _zn;

        private void Awake()
        {
            _zn = GetComponent<ZNetView>();
            // RPC registered in Awake, so other clients can ask the owner for the seedling.
            try { if (_zn != null) _zn.Register(RpcSeed966, new System.Action<long, Vector3>(RPC_Seed966)); }
            catch (System.Exception ex) { MagiaLog.Site("Teczowe966.ChopRpc", ex); }
            // Only trees that were not planted become wild, and only wild mature trees can give a
            // sapling.
            if (WildByDefault && _zn != null && _zn.GetZDO() != null && _zn.IsOwner()
                && _zn.GetZDO().GetInt("mr960_planted", 0) == 0)
                _zn.GetZDO().Set("mr960_wild", 1);
        }
        static bool s_stubLogged;
        float _diagAt;
        static float s_diagGlobal;

        private void Start()
        {
            try
            {
                // Tree: instance height; log: scale by LenAxis and calming; anything else (stump): fitted collider.
                if (GetComponent<TreeBase>() != null)
                {
                    MagiaTeczoweDrzewo960.ApplyInstanceHeight(gameObject);
                }
                else if (GetComponent<TreeLog>() != null)
                {
                    var zn = GetComponent<ZNetView>();
                    var s = Vector3.one;
                    // A LenAxis outside 0..2 leaves the scale at 1 on every axis.
                    if (LenAxis >= 0 && LenAxis <= 2) s[LenAxis] = 0.6f;  // log shortened along its length axis
                    // Through ZNetView the scale is synced to other clients; without it, only the
                    // local transform changes.
                    if (zn != null && zn.IsValid()) zn.SetLocalScale(s); else transform.localScale = s;
                    // LogCalm keeps the fresh log from flying off.
                    if (GetComponent<MagiaTeczoweLogCalm>() == null)
                        gameObject.AddComponent<MagiaTeczoweLogCalm>().Axis = LenAxis;
                }
                else FitStubCollider();
            }
            catch (System.Exception ex) { MagiaLog.Site("Teczowe963.ChopH", ex); }
        }

        private void Update()
        {
            try
            {
                // Each instance throttles itself to one check every 2 s, and s_diagGlobal limits
                // the log to one line every 20 s in total.
                if (Time.time < _diagAt) return;
                _diagAt = Time.time + 2f;
                Player p = Player.m_localPlayer;
                if (p == null || Time.time < s_diagGlobal) return;
                // diagnostics for stumps only
                if (GetComponent<TreeBase>() != null || GetComponent<TreeLog>() != null) { _diagAt = float.MaxValue; return; }
                // The check runs only when the player is within 5 m, since 25 is 5 squared.
                if ((p.transform.position - transform.position).sqrMagnitude > 25f) return;
                s_diagGlobal = Time.time + 20f;
                var sb = new StringBuilder("[Pniak-diag] przy pniaku " + name + " (gracz "
                    + Vector3.Distance(p.transform.position, transform.position).ToString("0.0") + " m): ");
                foreach (var c in Physics.OverlapSphere(transform.position, 3f, -1, QueryTriggerInteraction.Collide))
                {
                    if (c == null) continue;
                    var root = c.transform.root;
                    if (root == p.transform) continue;
                    sb.Append(root.name).Append("/").Append(c.name).Append(" ").Append(c.GetType().Name)
                        .Append(c.isTrigger ? "(trigger)" : "").Append(" warstwa ").Append(LayerMask.LayerToName(c.gameObject.layer))
                        .Append(" rozmiar ").Append(c.bounds.size.ToString("0.0")).Append(" | ");
                }
                MagiaRunicznaPlugin.Log?.LogInfo(sb.ToString());
            }
            catch (System.Exception ex) { MagiaLog.Site("Teczowe965.StubDiag", ex); }
        }

        /// <summary>
        /// Fits the stump collider to the rendered "Stub" mesh: a Y-axis capsule,
        /// at most 0.9 m high in world terms and at least as high as it is wide.
        /// </summary>
        private void FitStubCollider()
        {
            try
            {
                Renderer stub = null;
                foreach (var r in GetComponentsInChildren<MeshRenderer>(true))
                    if (r != null && r.name == "Stub") { stub = r; break; }
                if (stub == null) return;
                var mf = stub.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) return;
                var b = MagiaTeczoweDrzewo960.UsedBounds(mf.sharedMesh);  // the used part of the mesh
                // This matrix maps the Stub mesh space into this object's local space, which is
                // where the capsule lives.
                var m = transform.worldToLocalMatrix * stub.transform.localToWorldMatrix;
                Vector3 lo = Vector3.zero, hi = Vector3.zero; bool first = false;
                // The 8 corners of the box are transformed and their min and max kept, because a
                // rotated stub makes the box larger.
                for (int k = 0; k < 8; k++)
                {
                    var w = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1)));
                    if (!first) { lo = hi = w; first = true; } else { lo = Vector3.Min(lo, w); hi = Vector3.Max(hi, w); }
                }
                var size = hi - lo;
                // A flat or empty box leaves the existing colliders untouched.
                if (size.x <= 0f || size.y <= 0f) return;
                float rad = MagiaTeczoweKlodaRules.StubRadius(size.x, size.z);
                float height = Mathf.Max(size.y, rad * 2f);
                CapsuleCollider kept = null;
                foreach (var c in GetComponentsInChildren<Collider>(true))
                {
                    if (c == null || c.isTrigger) continue;
                    // Only the first non-trigger capsule on the root object is kept; all other
                    // solid colliders, including those on children, are switched off.
                    if (kept == null && c is CapsuleCollider cap && c.gameObject == gameObject)
                    {
                        kept = cap;  // own capsule is reused and rebuilt
                        continue;
                    }
                    c.enabled = false;
                }
                if (kept == null) kept = gameObject.AddComponent<CapsuleCollider>();
                if (!s_stubLogged)
                {
                    s_stubLogged = true;
                    MagiaRunicznaPlugin.Log?.LogInfo("Jotunowe drewno: pniak w świecie: promień " + rad.ToString("0.00")
                        + " m, skala " + transform.lossyScale.x.ToString("0.00"));
                }
                // Height capped to 0.9 m in world terms, but never below the diameter.
                float lsy = Mathf.Max(0.01f, transform.lossyScale.y);
                // The 0.9 m cap is divided by the Y scale because the capsule height is in local
                // units. Example: with a scale of 1.5, the local cap is 0.6.
                rad *= 0.8f; height = Mathf.Max(rad * 2f, Mathf.Min(height, 0.9f / lsy));
                kept.enabled = true;
                kept.direction = 1;
                kept.radius = rad;
                kept.height = height;
                kept.center = new Vector3((lo.x + hi.x) * 0.5f, lo.y + height * 0.5f, (lo.z + hi.z) * 0.5f);
            }
            catch (System.Exception ex) { MagiaLog.Site("Teczowe963.ChopStub", ex); }
        }

        // Seedling drop, once per tree: the owner grants it, other clients ask the owner by RPC.
        internal void DropOnce(Vector3 pos)
        {
            if (_seeded) return;
            // The flag is set before the owner check, so a failed call is never retried on this
            // client.
            _seeded = true;
            try
            {
                if (_zn == null || !_zn.IsValid()) return;
                // A non-owner cannot write the ZDO, so the grant is left to the owner.
                if (_zn.IsOwner()) GrantSeed966(pos); else _zn.InvokeRPC(RpcSeed966, new object[] { pos });
            }
            catch (System.Exception ex) { MagiaLog.Site("Teczowe966.DropOnce", ex); }
            MagiaTeczowePaintDrops962.Watch(pos, 8f, 6f);  // paint wood drops around the tree
        }

        private void RPC_Seed966(long sender, Vector3 pos)
        {
            try { if (_zn != null && _zn.IsValid() && _zn.IsOwner()) GrantSeed966(pos); }
            catch (System.Exception ex) { MagiaLog.Site("Teczowe966.RpcSeed", ex); }
        }

        private void GrantSeed966(Vector3 pos)
        {
            var zdo = _zn != null ? _zn.GetZDO() : null;
            if (zdo == null || !Mature) return;
            // The mr960_seeded flag in the ZDO makes the sapling once per tree across all clients,
            // not only per instance.
            if (zdo.GetInt("mr960_wild", 0) != 1 || zdo.GetInt("mr960_seeded", 0) == 1) return;
            zdo.Set("mr960_seeded", 1);
            SpawnItem("MagiaRuniczna_SadzonkaTeczowa", 1, pos + Vector3.up * 0.3f);
        }

        /// <summary>
        /// Called when the tree was cut down on the owner's side: the seedling once, the wood once,
        /// and painting of the wood drops around it.
        /// </summary>
        internal void OnKilledByOwner966()
        {
            // NoDrops966 marks a sapling that grew up, which dies without loot.
            if (_killed966 || NoDrops966) return;
            _killed966 = true;
            try
            {
                if (_zn == null || !_zn.IsValid() || !_zn.IsOwner()) return;
                Vector3 pos = transform.position;
                if (!_seeded) { _seeded = true; GrantSeed966(pos); }
                bool fromSettlement = GetComponent<TreeBase>() != null && GetComponent<TreeBase>().m_logPrefab != null;
                if (!_woodDropped && MagiaTeczoweKlodaRules.DrzewoDajeDrewno(fromSettlement))
                {
                    _woodDropped = true;
                    SpawnItem("MagiaRuniczna_TeczoweDrewno", WoodDrop, pos);
                }
                MagiaTeczowePaintDrops962.Watch(pos, 8f, 6f);
            }
            catch (System.Exception ex) { MagiaLog.Site("Teczowe966.Killed", ex); }
        }

        internal static void PaintDroppedWood962(GameObject go, string prefab)
        {
            if (go == null) return;
            try
            {
                if (prefab != "MagiaRuniczna_TeczoweDrewno") return;
                MagiaTeczoweMat960.PaintWood(go, null);
                // Each mesh is replaced by a log mesh of its own length and thickness.
                foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf == null || mf.sharedMesh == null) continue;
                    var b = mf.sharedMesh.bounds;
                    float len = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                    float thick = Mathf.Min(b.size.x, Mathf.Min(b.size.y, b.size.z));
                    // Sizes this small fall back to a 0.45 m length and a 0.12 m thickness, so the
                    // log mesh is never degenerate.
                    if (len < 0.02f) len = 0.45f;
                    if (thick < 0.01f) thick = 0.12f;
                    mf.sharedMesh = MagiaTeczoweDeski962.MakeDropLog(len, thick * 0.5f);
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("Teczowe962.PaintDrop", ex); }
        }

        private static void SpawnItem(string prefab, int n, Vector3 pos)
        {
            try
            {
                // ObjectDB is tried first, and ZNetScene is used only when ObjectDB does not
                // exist.
                var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)
                    : (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null);
                if (item == null) return;
                for (int i = 0; i < n; i++)
                {
                    var go = Object.Instantiate(item, pos + Random.insideUnitSphere * 0.4f + Vector3.up * 0.4f, Quaternion.identity);
                    var drop = go.GetComponent<ItemDrop>();
                    // Each of the n pieces is its own drop with a stack of 1, so the spawn count
                    // equals the item count.
                    if (drop != null) drop.m_itemData.m_stack = 1;
                    PaintDroppedWood962(go, prefab);
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("Teczowe960.SpawnItem", ex); }
        }

        private void OnDestroy()
        {
            // A cut tree keeps painting the wood dropped where it stood.
            try
            {
                // Only trees cut down through OnKilledByOwner966 do this; other destroys, such as
                // the grow swap, do not.
                if (_killed966) MagiaTeczowePaintDrops962.Watch(transform.position, 8f, 6f);
            }
            catch (System.Exception ex) { MagiaLog.Site("Teczowe960.ChopDestroy", ex); }
        }
    }
}
