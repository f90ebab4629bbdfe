/*
 * Slides its GameObject at 2 units per second toward a fixed point, using a kinematic,
 * gravity-free Rigidbody. Init must run once first; until it adds the body, FixedUpdate does
 * nothing.
 */
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAnsuz
{
    /// <summary>Kinematycznie przesuwa krę do punktu docelowego.</summary>
    internal sealed class AnsuzFloeRise : MonoBehaviour
    {
        private Rigidbody _body;
        private Vector3 _target;

        internal void Init(Vector3 target)
        {
            _target = target;
            _body = gameObject.AddComponent<Rigidbody>();
            _body.isKinematic = true;
            _body.useGravity = false;
            _body.interpolation = RigidbodyInterpolation.Interpolate;
        }

        private void FixedUpdate()
        {
            // MoveTowards never overshoots, so the object stops exactly on _target.
            if (_body) _body.MovePosition(Vector3.MoveTowards(_body.position, _target, 2f * Time.fixedDeltaTime));
        }
    }
}
