/*
 * Registers handlers for two peer packet kinds and adds a ThurisazPeerView to a player the first
 * time one arrives. Charge packets store the charge, aim and arrival time, and Update shows the
 * charge orb while packets are newer than Timeout. A volley packet hides the orb at once and
 * launches the volley locally. Each reader must read fields in exactly the order its matching Send
 * method writes them.
 */
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfThurisaz
{
    /// <summary>
    /// Peer side of a Thurisaz cast: receives another player's charge pose (shown as a charge orb
    /// while packets keep arriving) and the released volley, which is launched locally through
    /// ThurisazBolt.LaunchVolley.
    /// </summary>
    internal class ThurisazPeerView : UnityEngine.MonoBehaviour
    {
        private readonly ThurisazChargeOrb _orb = new ThurisazChargeOrb();
        /// <summary>
        /// −99 puts the first Update well past Timeout, so the orb starts hidden.
        /// </summary>
        private float _lastHeard = -99f;
        private const float Timeout = 0.5f;   // the orb hides once no charge packet arrived for this long
        /// <summary>
        /// One buffer is shared by every peer. It caps a volley at 8 origins and is overwritten by
        /// the next volley packet.
        /// </summary>
        private static readonly Vector3[] s_origins = new Vector3[8];
        private Player _player;
        private float _charge;
        private Vector3 _aim;

        internal static void RegisterHandlers()
        {
            MagiaPeerFx.Register(MagiaPeerFx.Kind.ThurisazCharge, OnCharge);
            MagiaPeerFx.Register(MagiaPeerFx.Kind.ThurisazVolley, OnVolley);
        }

        internal static void SendCharge(Player p, float charge, Vector3 aim)
        {
            var pk = MagiaPeerFx.Begin(MagiaPeerFx.Kind.ThurisazCharge);
            pk.Write(Mathf.Clamp01(charge));
            pk.Write(aim);
            MagiaPeerFx.Send(p, pk);
        }

        internal static void SendVolley(Player p, Vector3 from, Vector3 aim, int level,
            float charge, Vector3[] origins, int originCount)
        {
            var pk = MagiaPeerFx.Begin(MagiaPeerFx.Kind.ThurisazVolley);
            pk.Write(from);
            pk.Write(aim);
            pk.Write(level);
            pk.Write(Mathf.Clamp01(charge));
            // The origin count is written before the vectors so the reader knows how many to read;
            // a null array sends zero.
            int n = origins != null ? Mathf.Clamp(originCount, 0, origins.Length) : 0;
            pk.Write(n);
            for (int i = 0; i < n; i++) pk.Write(origins[i]);
            MagiaPeerFx.Send(p, pk);
        }

        /// <summary>
        /// The component is created on the first packet from a player, and _player is cached then.
        /// </summary>
        private static ThurisazPeerView For(Player p)
        {
            var v = p.GetComponent<ThurisazPeerView>();
            if (v == null)
            {
                v = p.gameObject.AddComponent<ThurisazPeerView>();
                v._player = p;
            }
            return v;
        }

        private static void OnCharge(Player p, ZPackage pkg)
        {
            float charge = pkg.ReadSingle();
            Vector3 aim = pkg.ReadVector3();
            var v = For(p);
            v._charge = charge;
            v._aim = aim;
            v._lastHeard = Time.time;
        }

        private static void OnVolley(Player p, ZPackage pkg)
        {
            Vector3 from = pkg.ReadVector3();
            Vector3 aim = pkg.ReadVector3();
            int level = pkg.ReadInt();
            float charge = pkg.ReadSingle();
            // The count is clamped to the buffer length before any origins are read.
            int n = Mathf.Clamp(pkg.ReadInt(), 0, s_origins.Length);
            for (int i = 0; i < n; i++) s_origins[i] = pkg.ReadVector3();
            var v = For(p);
            v._lastHeard = -99f;   // the release: hide the charge pose at once
            v._orb.Hide();
            ThurisazBolt.LaunchVolley(from, aim, p, level, charge, s_origins, n, true);
        }

        private void Update()
        {
            // Falls back to the Player on this object if _player was never set or has been lost.
            if (_player == null) _player = GetComponent<Player>();
            if (_player != null && !_player.IsDead() && Time.time - _lastHeard < Timeout)
                _orb.Show(_player, _charge, _aim);
            else
                _orb.Hide();
        }

        private void OnDestroy()
        {
            // The orb is disposed when the component is destroyed.
            try { _orb.Dispose(); }
            catch (System.Exception ex) { MagiaLog.Site("ThurisazPeerView.Update#1", ex); }
        }
    }
}
