/*
 * Helpers for stripping and reshaping creature objects. They order behaviours so core character
 * and network components come last, name the component types treated as dependent, and measure or
 * rebuild a Tail chain at a new scale. Types are matched by plain class name.
 */
using System.Collections.Generic;
using UnityEngine;
namespace RuneOfAnsuz
{
    internal static class AnsuzStrip
    {
        internal static List<MonoBehaviour> Ordered(GameObject root)
        {
            var list = new List<MonoBehaviour>(root.GetComponentsInChildren<MonoBehaviour>(true));
            // Ranks are null 0, ordinary 1, Humanoid or Player 3, Character 4 and ZNetView 5, so
            // the network view sorts to the end. List.Sort is not stable, so equal ranks may
            // change order.
            list.Sort((a, b) => Rank(a).CompareTo(Rank(b)));
            return list;
        }
        internal static bool Dependent(string tn)
        {
            // Only exact names match; subclasses with other names are not caught.
            return tn == "CharacterDrop" || tn == "Tameable" || tn == "Procreation" || tn == "Growup"
                || tn == "MonsterAI" || tn == "AnimalAI" || tn == "BaseAI" || tn == "NpcTalk" || tn == "Talker"
                || tn == "CharacterTimedDestruction" || tn == "Saddle" || tn == "Sadle" || tn == "LevelEffects" || tn == "FootStep";
        }
        private static int Rank(MonoBehaviour c)
        {
            if (c == null) return 0;
            string n = c.GetType().Name;
            if (n == "Humanoid" || n == "Player") return 3;
            if (n == "Character") return 4;
            if (n == "ZNetView") return 5;
            return 1;
        }
        internal static float TailLength(GameObject m)
        {
            var tail = m != null ? m.GetComponentInChildren<Tail>(true) : null;
            if (tail == null || tail.m_tailJoints == null) return 0f;
            float len = 0f;
            foreach (var joint in tail.m_tailJoints)
                if (joint != null && joint.parent != null) len += Vector3.Distance(joint.parent.position, joint.position);
            return len;
        }
        /// <summary>
        /// Mean absolute axis scale, floored at 0.01. Scale (2, -2, 1) gives 5/3 ≈ 1.67, and a zero
        /// scale gives 0.01.
        /// </summary>
        internal static float TailScale(Vector3 s) { return Mathf.Max(0.01f, (Mathf.Abs(s.x) + Mathf.Abs(s.y) + Mathf.Abs(s.z)) / 3f); }
        internal static float RebuildTail(GameObject m, float k)
        {
            var old = m != null ? m.GetComponentInChildren<Tail>(true) : null;
            if (old == null) return 0f;
            var go = old.gameObject;
            var joints = new List<Transform>(old.m_tailJoints);
            float angle = old.m_maxAngle, gravity = old.m_gravity, gWater = old.m_gravityInWater, smooth = old.m_smoothness, radius = old.m_tailRadius;
            bool waterCheck = old.m_waterSurfaceCheck, groundCheck = old.m_groundCheck;
            // DestroyImmediate removes the old Tail at once, so the object never holds two Tail
            // components.
            Object.DestroyImmediate(old);
            // The object stays inactive while the new Tail is added and filled, so its Awake runs
            // only after the fields are set, upon reactivation. It stays inactive if it already
            // was.
            bool was = go.activeSelf; go.SetActive(false);
            var nt = go.AddComponent<Tail>();
            nt.m_tailJoints = joints; nt.m_maxAngle = angle; nt.m_smoothness = smooth;
            // Only gravity, water gravity and radius scale by k; angle and smoothness are copied
            // unchanged.
            nt.m_gravity = gravity * k; nt.m_gravityInWater = gWater * k; nt.m_tailRadius = radius * k;
            nt.m_waterSurfaceCheck = waterCheck; nt.m_groundCheck = groundCheck;
            // These references are cleared rather than copied from the old component.
            nt.m_character = null; nt.m_characterBody = null; nt.m_tailBody = null;
            go.SetActive(was);
            // Length is measured from the joint transforms, which this method does not move.
            return TailLength(m);
        }
    }
}
