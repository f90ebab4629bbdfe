/*
 * Reads the world position of a Character's head through a cached Harmony ref to the non-public
 * m_head field.
 */
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaHead
    {
        private static AccessTools.FieldRef<Character, Transform> s_head;

        internal static bool TryHead(Character ch, out Vector3 head)
        {
            head = Vector3.zero;
            if (ch == null) return false;
            if (s_head == null) s_head = AccessTools.FieldRefAccess<Character, Transform>("m_head");
            Transform t = s_head(ch);
            if (t == null) return false;
            head = t.position;
            // A position at or near the origin, or a NaN x, is treated as having no usable head.
            return head.sqrMagnitude > 0.01f && !float.IsNaN(head.x);
        }
    }
}
