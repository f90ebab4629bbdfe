using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Calms a freshly spawned log: for 3 s it ignores collisions with nearby trees/stumps,
    /// is put back to its last good position if it gets thrown away, and its speed is capped.
    /// An upright log is first stood on the ground or on a nearby stump.
    /// </summary>
    public class MagiaTeczoweLogCalm : MonoBehaviour
    {
        private Rigidbody _rb;
        private float _until;
        private readonly List<Collider> _ignored = new List<Collider>();
        private Vector3 _start, _lastOk;
        internal int Axis = -1; // -1 = leave as is; 0/1/2 = the log's length axis, used by LayDown.

        /// <summary>
        /// If the log stands upright along its length axis, moves it so its bottom end rests on the ground,
        /// or on top of a nearby stump, centred on it.
        /// </summary>
        private void LayDown()
        {
            try
            {
                // Axis -1 or any value outside 0..2 leaves the log where it spawned.
                if (Axis < 0 || Axis > 2) return;
                var zn = GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid() || !zn.IsOwner()) return;
                Vector3 lenAxis = Axis == 0 ? Vector3.right : Axis == 1 ? Vector3.up : Vector3.forward;
                var worldAxis = transform.TransformDirection(lenAxis);
                Vector3 wo = worldAxis.normalized;
                // A value of 0.7 means the length axis is within about 45° of vertical.
                if (Mathf.Abs(wo.y) < 0.7f) return;            // not upright - leave it alone
                // The axis is flipped to point up, so 'end' below is always the lower end.
                if (wo.y < 0f) wo = -wo;
                var cap = GetComponent<CapsuleCollider>();
                if (cap == null) return;
                Vector3 cw = transform.TransformPoint(cap.center);
                // Half the world length: a capsule of height 2 with a scale of 0.6 on that axis
                // gives 0.6 m.
                float halfLen = cap.height * Mathf.Abs(transform.lossyScale[Axis]) * 0.5f;
                Vector3 end = cw - wo * halfLen;
                float gh = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(cw) : end.y;
                Vector3 target = new Vector3(cw.x, 0f, cw.z);
                // a stump nearby: stand on its top, centred on it
                foreach (var c in Physics.OverlapSphere(new Vector3(cw.x, gh, cw.z), 4f))
                {
                    if (c == null || c.isTrigger || c.attachedRigidbody == _rb) continue;
                    var tz = c.GetComponentInParent<ZNetView>();
                    if (tz == null || tz.gameObject == gameObject) continue;
                    // Only objects whose name contains "Pniak" count as stumps; the first match
                    // wins.
                    if (tz.name.IndexOf("Pniak", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                    gh = Mathf.Max(gh, c.bounds.max.y);
                    var b = c.bounds.center;
                    target = new Vector3(b.x, 0f, b.z);
                    break;
                }
                // The 5 cm lift keeps the bottom end from starting inside the ground or the stump.
                Vector3 dest = new Vector3(target.x, gh + 0.05f, target.z);
                transform.position += dest - end;
                // The rigidbody position is synced as well, otherwise physics would pull the log
                // back to its old place.
                if (_rb != null) _rb.position = transform.position;
                MagiaRunicznaPlugin.Log?.LogInfo("Jotunowe drewno: kłoda postawiona na pniaku jak w grze: dół przesunięty o "
                    + (dest - end).y.ToString("0.0") + " m w pionie");
            }
            catch (System.Exception ex) { MagiaLog.Site("Teczowe979.LogStand", ex); }
        }


        private void Start()
        {
            try
            {
                _rb = GetComponent<Rigidbody>();
                // The log must be stood upright before _start and _lastOk are taken, so the escape
                // check measures from the corrected position.
                LayDown();
                _until = Time.time + 3f;  // okres ciszy
                _start = _lastOk = transform.position;
                // ignore contact with nearby trees/stumps during the quiet period, otherwise the log bounces off them
                Collider[] mine = GetComponentsInChildren<Collider>();
                foreach (var c in Physics.OverlapSphere(transform.position, 6f))
                {
                    if (c == null || c.attachedRigidbody == _rb) continue;
                    var cz = c.GetComponentInParent<ZNetView>();
                    if (cz == null || cz.gameObject == gameObject) continue;
                    // Only colliders under a Destructible or TreeBase are ignored; other buildings
                    // and pieces keep colliding.
                    if (cz.GetComponent<Destructible>() == null && cz.GetComponent<TreeBase>() == null) continue;  // we only ignore natural trees/stumps
                    foreach (var m in mine) if (m != null) Physics.IgnoreCollision(m, c);
                    _ignored.Add(c);
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("Teczowe973.LogCalm", ex); }
        }

        private void FixedUpdate()
        {
            if (_rb == null) { enabled = false; return; }
            if (Time.time > _until)
            {
                // Quiet period over: collisions with the ignored colliders are restored.
                try
                {
                    Collider[] mine = GetComponentsInChildren<Collider>();
                    // This ends the quiet period: every pair that was ignored is restored.
                    // Colliders destroyed in the meantime are skipped.
                    foreach (var c in _ignored) if (c != null) foreach (var m in mine) if (m != null) Physics.IgnoreCollision(m, c, false);
                }
                catch (System.Exception ex) { MagiaLog.Site("Teczowe973.LogCalmEnd", ex); }
                enabled = false;
                return;
            }
            var zn = GetComponent<ZNetView>();
            // Only the owner corrects the position, so clients do not fight over the log.
            if (zn == null || !zn.IsValid() || !zn.IsOwner()) return;
            Vector3 p = transform.position;
            float g = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : p.y;
            if (MagiaTeczoweKlodaRules.LogEscaped(p.x - _start.x, p.z - _start.z, p.y, _start.y, g))
            {
                // Thrown away: put it back at the last good position and stop it.
                transform.position = _lastOk + Vector3.up * 0.5f;
                _rb.position = transform.position;
                _rb.velocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
            }
            else _lastOk = p;
            // Cap linear and angular speed during the quiet period.
            if (_rb.velocity.sqrMagnitude > 16f) _rb.velocity = Vector3.ClampMagnitude(_rb.velocity, 4f);
            if (_rb.angularVelocity.sqrMagnitude > 9f) _rb.angularVelocity = Vector3.ClampMagnitude(_rb.angularVelocity, 3f);
        }
    }
}
