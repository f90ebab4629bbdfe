/*
 * Plays a rise-from-the-ground effect for a networked object. While _t0 is negative, the component
 * waits for ZNetScene to produce the instance for Id, giving up after about three seconds. Begin
 * then builds a ghost copy of the instance's visible meshes, hides the originals and sinks the
 * ghost, and Update slides it back up over five seconds while shaking the camera near At. The
 * component destroys its own GameObject on every exit path: timeout, finish or exception.
 * OnDestroy then re-enables the hidden renderers and deletes the ghost. Id and At must be set
 * before the first Update.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // Wznoszenie drzewa Norn: kopia siatek obiektu wynurza się spod ziemi,
    // oryginalne renderery są na ten czas ukryte.
    public class MagiaNornRise : MonoBehaviour
    {
        internal ZDOID Id;
        internal Vector3 At;
        private float _wait;
        private GameObject _ghost;
        private const float Dur = 5f;
        private float _t0 = -1f;
        private readonly List<Renderer> _hidden = new List<Renderer>();
        private float _depth = 8f;

        private void Update()
        {
            try
            {
                if (_t0 < 0f)
                {
                    _wait += Time.deltaTime;
                    GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(Id) : null;
                    if (go == null)
                    {
                        if (_wait > 3f)
                        {
                            Destroy(base.gameObject);
                        }
                        return;
                    }
                    Begin(go);
                    return;
                }
                float t = Mathf.Clamp01((Time.time - _t0) / Dur);
                // Cubic ease-out front-loads the motion: at t=0.5, ease = 1 - 0.5³ = 0.875.
                float ease = 1f - (1f - t) * (1f - t) * (1f - t);
                if (_ghost != null)
                {
                    // Parts were placed at world positions while the ghost root sat at the origin,
                    // so the root's position is a pure vertical offset; at ease 1 every part lines
                    // up with its original.
                    _ghost.transform.position = new Vector3(0f, -_depth * (1f - ease), 0f);
                }
                if (GameCamera.instance != null && t < 0.95f)
                {
                    // Shake strength fades linearly from 1.2 and stops once 95% of the rise has
                    // passed.
                    GameCamera.instance.AddShake(At, 60f, 1.2f * (1f - t), false);
                }
                if (t >= 1f)
                {
                    Destroy(base.gameObject);
                }
            }
            catch (System.Exception e)
            {
                MagiaLog.Site("Norn.Wznoszenie", e);
                Destroy(base.gameObject);
            }
        }

        private void Begin(GameObject go)
        {
            _t0 = Time.time;
            _ghost = new GameObject("MR_NornGlazDuch");
            float top = At.y;
            foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>())
            {
                if (mr == null || !mr.enabled)
                {
                    continue;
                }
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null)
                {
                    continue;
                }
                GameObject part = new GameObject("k");
                part.transform.SetParent(_ghost.transform, false);
                part.transform.position = mr.transform.position;
                part.transform.rotation = mr.transform.rotation;
                // lossyScale works as local scale here because the ghost root has unit scale and
                // no rotation.
                part.transform.localScale = mr.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                top = Mathf.Max(top, mr.bounds.max.y);
                // Originals stay hidden until OnDestroy re-enables every renderer collected in
                // _hidden.
                mr.enabled = false;
                _hidden.Add(mr);
            }
            // Depth covers the object's height above At plus 0.5, within 2..30. For example,
            // At.y=10 and top=22 give 12.5, while a flat object gives 0.5, which is raised to 2.
            _depth = Mathf.Clamp(top - At.y + 0.5f, 2f, 30f);
            _ghost.transform.position = new Vector3(0f, -_depth, 0f);
        }

        private void OnDestroy()
        {
            foreach (Renderer r in _hidden)
            {
                if (r != null)
                {
                    r.enabled = true;
                }
            }
            if (_ghost != null)
            {
                Destroy(_ghost);
            }
        }
    }
}
