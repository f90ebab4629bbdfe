/*
 * Builds display-only copies of a form's creature prefab under a given parent, and sets Animator
 * parameters with a guard. Build instantiates the prefab inside an inactive holder, strips
 * behaviours other than Tail, then colliders and rigidbodies, and reparents the copy. It then
 * scales the copy by form, keeps its animator running and adds AnsuzVisualState. Float, Bool and
 * Trigger set a parameter only when the controller declares that name with the matching type.
 */
using System;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAnsuz
{
    /// <summary>Wizualny klon prefabu formy bez logiki, kolizji i fizyki.</summary>
    internal static class AnsuzFormModel
    {
        internal static GameObject Build(int form, Transform parent)
        {
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(AnsuzFormsConfig.Prefab(form)) : null;
            if (!prefab) return null;
            // Because the holder is inactive, the clone's components do not Awake before they are
            // stripped.
            var holder = new GameObject("AnsuzModelHolder"); holder.SetActive(false);
            GameObject model = null;
            // The previous value is saved so that finally restores it even when building fails.
            var reinit = ZNetView.m_forceDisableInit;
            try
            {
                ZNetView.m_forceDisableInit = true;
                model = UnityEngine.Object.Instantiate(prefab, holder.transform);
                model.name = "AnsuzForma" + form;
                // DestroyImmediate removes the components before the model becomes active, in the
                // order AnsuzStrip.Ordered gives.
                foreach (var b in AnsuzStrip.Ordered(model)) if (b && !(b is Tail)) UnityEngine.Object.DestroyImmediate(b);
                foreach (var c in model.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (var rb in model.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
                model.transform.SetParent(parent, false);
                // Scale is multiplied by 0.3 for form 7 and 0.65 for form 5, and by the SealScale
                // config for form 6. Other forms keep the prefab's own scale.
                model.transform.localScale *= form == 7 ? .30f : form == 5 ? .65f : form == 6 ? AnsuzFormsConfig.SealScale.Value : 1f;
                model.transform.localPosition = Vector3.zero;
                var anim = model.GetComponentInChildren<Animator>(true);
                // AlwaysAnimate keeps the model animating when it is off screen.
                if (anim) { anim.enabled = true; anim.cullingMode = AnimatorCullingMode.AlwaysAnimate; }
                model.AddComponent<AnsuzVisualState>();
                // The model has already left the holder, so destroying the holder in finally does
                // not take the model with it.
                model.SetActive(true);
                return model;
            }
            catch (Exception e) { if (model) UnityEngine.Object.Destroy(model); MagiaLog.Site("AnsuzFormModel.Build", e); return null; }
            finally { ZNetView.m_forceDisableInit = reinit; UnityEngine.Object.Destroy(holder); }
        }

        internal static void Float(Animator anim, string name, float value)
        {
            // Scans the controller's parameters and sets only the first one with a matching hash
            // and type. A missing name is skipped silently.
            if (!anim) return; int id = Animator.StringToHash(name);
            foreach (var p in anim.parameters) if (p.nameHash == id && p.type == AnimatorControllerParameterType.Float) { anim.SetFloat(id, value); break; }
        }
        internal static void Bool(Animator anim, string name, bool value)
        {
            if (!anim) return; int id = Animator.StringToHash(name);
            foreach (var p in anim.parameters) if (p.nameHash == id && p.type == AnimatorControllerParameterType.Bool) { anim.SetBool(id, value); break; }
        }
        internal static void Trigger(Animator anim, string name)
        {
            if (!anim) return; int id = Animator.StringToHash(name);
            foreach (var p in anim.parameters) if (p.nameHash == id && p.type == AnimatorControllerParameterType.Trigger) { anim.SetTrigger(id); break; }
        }
    }
}
