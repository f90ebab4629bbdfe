/*
 * Runs a three-state ship light (0 off, 1 weak, 2 strong) whose state is an int in the ship's ZDO.
 * The altar GUI button reads that state through StateOf and, on click, Cycle computes the next
 * state and sends it as an RPC to the ship's ZNetView. MagiaShipLightBody on the ship registers
 * that RPC. On the ZDO owner it writes the clamped value, but only if the sender's player stands
 * within 40 m. Every half second its Update polls the ZDO, creates three point lights the first
 * time the state is above 0, and reapplies intensity and range only when the state changes.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaShipLightRules
    {
        internal const string ZKey = "mr_swiatlo";
        internal const string Rpc = "MR_ShipLight";
        internal const float NearRange = 40f;

        /// <summary>
        /// Input is clamped before stepping, so the cycle is 0→1→2→0, and e.g. 7 becomes 2 and then
        /// 0.
        /// </summary>
        internal static int Next(int s) { return (Clamp(s) + 1) % 3; }
        internal static int Clamp(int s) { return s < 0 ? 0 : (s > 2 ? 2 : s); }

        internal static string Label(int s)
        {
            switch (Clamp(s))
            {
                case 0: return "Światło: wył.";
                case 1: return "Światło: słabe";
                default: return "Światło: mocne";
            }
        }

        internal static float Intensity(int s)
        {
            switch (Clamp(s))
            {
                case 0: return 0f;
                case 1: return 0.9f;
                default: return 1.8f;
            }
        }

        internal static float Range(int s)
        {
            switch (Clamp(s))
            {
                case 0: return 0f;
                case 1: return 12f;
                default: return 22f;
            }
        }
    }

    internal static class MagiaShipLight
    {
        /// <summary>
        /// Returns -1 when the piece has no ship key, the ship ZDO is not found or anything throws;
        /// DrawButton treats -1 as "no ship".
        /// </summary>
        internal static int StateOf(MagiaAltarPiece pc)
        {
            try
            {
                long creator; long localId;
                if (pc == null || !pc.ShipKey(out creator, out localId)) return -1;
                ZDO ship = MagiaShipAnchor.ShipZdo(creator, localId);
                return ship == null ? -1 : MagiaShipLightRules.Clamp(ship.GetInt(MagiaShipLightRules.ZKey, 0));
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipLight.StateOf", e); return -1; }
        }

        internal static void Cycle(MagiaAltarPiece pc)
        {
            try
            {
                long creator; long localId;
                if (pc == null || !pc.ShipKey(out creator, out localId) || ZNetScene.instance == null) return;
                // Unlike StateOf, this needs the ship's instance loaded in the scene, since the
                // RPC goes through its ZNetView.
                GameObject go = ZNetScene.instance.FindInstance(new ZDOID(creator, (uint)localId));
                ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) return;
                int now = MagiaShipLightRules.Next(nv.GetZDO().GetInt(MagiaShipLightRules.ZKey, 0));
                // Nothing is written here; the ZDO changes only in MagiaShipLightBody.RPC_Set on
                // the owner.
                nv.InvokeRPC(MagiaShipLightRules.Rpc, now);
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipLight.Cycle", e); }
        }

        /// <summary>
        /// Cached copy of the button style, rebuilt whenever the source style (s_src) differs.
        /// </summary>
        private static GUIStyle s_st;
        private static GUIStyle s_src;

        internal static void DrawButton(MagiaAltarPiece pc, Rect r, GUIStyle btn)
        {
            int s = StateOf(pc);
            // Falls back to the skin's button style when no usable style is passed in.
            GUIStyle b = (btn != null && btn.name != "StyleNotFound") ? btn : GUI.skin.button;
            if (s_st == null || s_src != b)
            {
                s_src = b;
                s_st = new GUIStyle(b) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold,
                    wordWrap = false, clipping = TextClipping.Overflow };
            }
            bool save = GUI.enabled;
            // Disables the button when there is no ship; the saved flag is restored afterwards so
            // later GUI controls keep their own state.
            GUI.enabled = save && s >= 0;
            if (GUI.Button(r, s >= 0 ? MagiaShipLightRules.Label(s) : "Światło: brak statku", s_st))
            {
                if (s >= 0) Cycle(pc);
            }
            GUI.enabled = save;
        }
    }

    public sealed class MagiaShipLightBody : MonoBehaviour
    {
        private ZNetView _nv;
        private Light[] _lights;
        /// <summary>
        /// Starts at -1 so the first poll always applies the stored state.
        /// </summary>
        private int _shown = -1;
        private float _next;

        private void Start()
        {
            try
            {
                _nv = GetComponent<ZNetView>();
                // The RPC is registered only when the view has a ZDO at Start.
                if (_nv != null && _nv.GetZDO() != null)
                    _nv.Register<int>(MagiaShipLightRules.Rpc, RPC_Set);
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipLightBody.Start", e); }
        }

        private void RPC_Set(long sender, int s)
        {
            try
            {
                // Only the owner writes, so the ZDO has a single writer; requests from players
                // farther than NearRange are dropped.
                if (_nv == null || !_nv.IsValid() || !_nv.IsOwner() || !SenderNear(sender)) return;
                _nv.GetZDO().Set(MagiaShipLightRules.ZKey, MagiaShipLightRules.Clamp(s));
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipLightBody.RPC_Set", e); }
        }

        private bool SenderNear(long sender)
        {
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl == null) continue;
                ZNetView pnz = pl.GetComponent<ZNetView>();
                long owner = pnz != null && pnz.IsValid() && pnz.GetZDO() != null ? pnz.GetZDO().GetOwner() : 0L;
                // The local player also counts by matching the sender against this peer's ZNet
                // UID, besides the owner check on its view.
                bool isLocal = pl == Player.m_localPlayer && sender == ZNet.GetUID();
                if ((isLocal || owner == sender) && Vector3.Distance(pl.transform.position, transform.position) <= MagiaShipLightRules.NearRange)
                    return true;
            }
            return false;
        }

        private void Update()
        {
            // Throttles the poll to once every 0.5 s; the timer advances even if the body below
            // throws.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            try
            {
                if (_nv == null || !_nv.IsValid() || _nv.GetZDO() == null) return;
                int s = MagiaShipLightRules.Clamp(_nv.GetZDO().GetInt(MagiaShipLightRules.ZKey, 0));
                if (s == _shown) return;
                _shown = s;
                // Lights are created lazily on the first state above 0; while the state stays at 0
                // and nothing is built, there is nothing to switch off.
                if (s > 0 && _lights == null) Build();
                if (_lights == null) return;
                foreach (Light l in _lights)
                {
                    if (l == null) continue;
                    l.enabled = s > 0;
                    l.intensity = MagiaShipLightRules.Intensity(s);
                    l.range = MagiaShipLightRules.Range(s);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipLightBody.Update", e); enabled = false; }
        }

        private void Build()
        {
            // Fallback spacing between lights when no solid collider is found or the bounds step
            // throws.
            float span = 4f;
            try
            {
                Bounds b = new Bounds(transform.position, Vector3.zero);
                bool any = false;
                foreach (Collider c in GetComponentsInChildren<Collider>())
                {
                    if (c == null || c.isTrigger) continue;
                    if (!any) { b = c.bounds; any = true; }
                    else b.Encapsulate(c.bounds);
                }
                // Example: collider extents x 10, z 6 gives 10*0.7 = 7, which is inside 2..15, so
                // the lights sit 3 m up at local z -7, 0 and 7.
                if (any) span = Mathf.Clamp(Mathf.Max(b.extents.x, b.extents.z) * 0.7f, 2f, 15f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaShipLightBody.Bounds", e); }

            _lights = new Light[3];
            for (int i = 0; i < 3; i++)
            {
                GameObject go = new GameObject("MagiaSwiatloStatku" + i);
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0f, 3f, (i - 1) * span);
                Light light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.82f, 0.55f);
                light.shadows = LightShadows.None;
                // Created switched off; Update applies the real state right after Build returns.
                light.enabled = false;
                _lights[i] = light;
            }
        }
    }
}
