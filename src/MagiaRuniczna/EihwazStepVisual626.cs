/*
 * Shows a tinted stamina-potion effect at a player's feet while the Eihwaz Light Step status runs,
 * and mirrors it on other clients. For the local player, Update reads the remaining time from the
 * running status effect and sends it to peers every 1.4 s, then sends one zero packet when the
 * step ends. On other clients, Receive turns each packet into a deadline capped at 3 s, so the
 * trail fades if the packets stop. Ensure attaches the component and sets its player.
 */
using MagiaRuniczna;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// v0.42.626 — wizualny ślad Eihwaz Light Step widoczny także u innych graczy.
    /// </summary>
    internal sealed class EihwazStepVisual626 : MonoBehaviour
    {
        /// <summary>
        /// Set by Ensure; once it is null or destroyed, Update removes this component.
        /// </summary>
        private Player _player;
        /// <summary>
        /// Time.time deadline for a remote player, pushed forward by each received packet.
        /// </summary>
        private float _remoteUntil;
        /// <summary>
        /// Earliest time of the next pulse; it limits both the effect and the network send to one
        /// per 1.4 s.
        /// </summary>
        private float _next;
        /// <summary>
        /// True after a nonzero send, so that exactly one zero packet follows the end of the step.
        /// </summary>
        private bool _sent;
        private static readonly string[] Effects = { "vfx_Potion_stamina_medium", "vfx_Potion_stamina_minor" };

        internal static void Ensure(Player p)
        {
            if (p != null && p.GetComponent<EihwazStepVisual626>() == null)
            {
                var c = p.gameObject.AddComponent<EihwazStepVisual626>();
                c._player = p;
            }
        }

        internal static void Receive(Player p, ZPackage pkg)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }
            float dur = pkg.ReadSingle();
            // A zero from Send(0f) passes this check and sets the deadline to now, which ends the
            // trail at once.
            if (p == null || p == Player.m_localPlayer || float.IsNaN(dur) || float.IsInfinity(dur) || dur < 0f || dur > 150f)
            {
                return;
            }
            Ensure(p);
            // With dur 40, the trail stays for 3 s unless the next packet, due 1.4 s later,
            // extends it.
            p.GetComponent<EihwazStepVisual626>()._remoteUntil = UnityEngine.Time.time + UnityEngine.Mathf.Min(dur, 3.0f);
        }

        private void Update()
        {
            if (_player == null)
            {
                UnityEngine.Object.Destroy(this);
                return;
            }
            bool local = _player == Player.m_localPlayer;
            StatusEffect eih = local ? MagiaEihwazLightStep.Running(_player) : null;
            // Clamped to 0–150, the same range that Receive accepts.
            float left = eih != null ? UnityEngine.Mathf.Clamp(eih.GetRemaningTime(), 0f, 150f) : 0f;
            bool active = !_player.IsDead() && (local ? left > 0f : UnityEngine.Time.time < _remoteUntil);
            if (!active)
            {
                if (local && _sent)
                {
                    Send(0f);
                    _sent = false;
                }
                return;
            }
            if (UnityEngine.Time.time < _next)
            {
                return;
            }
            _next = UnityEngine.Time.time + 1.4f;
            if (local)
            {
                Send(left);
                _sent = true;
            }
            Camera cam = Camera.main;
            // The send has already happened, so peers still get updates when this client's camera
            // is more than 40 m away (1600 = 40²).
            if (cam == null || (cam.transform.position - _player.transform.position).sqrMagnitude > 1600f)
            {
                return;
            }
            MagiaGameFx.ShowTinted(Effects, _player.transform.position + Vector3.up * 0.05f, 1f, 0.35f, true, new Color(0.3f, 0.8f, 1f));
        }

        private void Send(float left)
        {
            var p = MagiaPeerFx.Begin(MagiaPeerFx.Kind.EihwazStep626);
            p.Write(left);
            MagiaPeerFx.Send(_player, p);
        }
    }
}
