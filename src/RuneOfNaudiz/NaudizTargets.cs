using UnityEngine;
using MagiaRuniczna;

namespace RuneOfNaudiz
{
    /// <summary>
    /// Enemy detection shared by the owner's own field and every client's replica of it
    /// (NaudizSync): a live Character, attackable hostile, inside the radius (+ its own body
    /// radius, vertically stretched 2×), and with an actual line of sight — so walls and floors
    /// keep targets outside the dome.
    /// </summary>
    internal static class NaudizTargets
    {
        /// <summary>
        /// Shared buffer: colliders beyond 96 are silently dropped, and callers must stay on the
        /// main thread.
        /// </summary>
        private static readonly Collider[] s_overlap = new Collider[96];
        /// <summary>
        /// -1 marks an unresolved mask; layer names are looked up once on first use.
        /// </summary>
        private static int s_mask = -1, s_losMask = -1;
        private static Vector3 s_sortCenter;
        private static readonly System.Comparison<Character> s_byDistance = CompareByDistance;

        private static int Mask
        {
            get
            {
                if (s_mask == -1)
                    s_mask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_large");
                return s_mask;
            }
        }

        internal static int LosMask
        {
            get
            {
                if (s_losMask == -1)
                    s_losMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
                return s_losMask;
            }
        }

        // The vertical axis is stretched 2× so a target far below or above the centre still reads
        // as inside.
        internal static float InfluenceDistance(Vector3 center, Vector3 point)
        {
            // Halving dy lets a target sit twice the radius above or below, e.g. r 5 reaches 10
            // vertically.
            float dx = point.x - center.x, dy = (point.y - center.y) * 0.5f, dz = point.z - center.z;
            return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        internal static bool Inside(Vector3 center, float radius, Character ch)
        {
            if (ch == null) return false;
            float body = 0f;
            // Body bonus is capped at 1.5 so huge creatures do not reach far outside the dome.
            try { body = Mathf.Clamp(ch.GetRadius() * 0.5f, 0f, 1.5f); } catch (System.Exception e) { MagiaLog.Site("NaudizTargets.Inside#1", e); }
            return InfluenceDistance(center, ch.GetCenterPoint()) <= radius + body;
        }

        /// <summary>True when the straight segment from the emitter to the target's centre point (or,
        /// failing that, its eye point) hits nothing on the LOS mask. A target whose eye point
        /// coincides with its centre is treated as out of sight once the centre is blocked.</summary>
        internal static bool HasLineOfSight(Vector3 from, Character ch)
        {
            if (ch == null) return false;
            Vector3 target;
            try { target = ch.GetCenterPoint(); } catch (System.Exception e) { MagiaLog.Site("NaudizTargets.L61", e); return false; }
            if (Clear(from, target)) return true;
            Vector3 eye;
            try { eye = ch.GetEyePoint(); } catch (System.Exception e) { MagiaLog.Site("NaudizTargets.L64", e); return false; }
            // The eye point is tried only when it is more than 0.2 m from the centre; closer
            // counts as the same ray.
            return (eye - target).sqrMagnitude > 0.04f && Clear(from, eye);
        }

        private static bool Clear(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float len = d.magnitude;
            // Very short segments count as visible so a target at the centre is never hidden.
            if (len < 0.3f) return true;
            // Stops 0.2 m short so the target's own surroundings at the endpoint do not block it.
            return !Physics.Raycast(from, d / len, len - 0.2f, LosMask, QueryTriggerInteraction.Ignore);
        }

        // ---- armour modifier ----

        /// <summary>Effective defence value in one comparable scale (armour + physical resist
        /// weights).</summary>
        internal static float ArmourValue(Character ch)
        {
            if (ch == null) return 0f;
            float a = 0f;
            try { a += Mathf.Max(0f, ch.GetBodyArmor()); } catch (System.Exception e) { MagiaLog.Site("NaudizTargets.ArmourValue#1", e); }
            try
            {
                HitData.DamageModifiers m = ch.m_damageModifiers;
                a += ResistPoints(m.m_blunt) + ResistPoints(m.m_slash) + ResistPoints(m.m_pierce);
            }
            catch (System.Exception e) { MagiaLog.Site("NaudizTargets.ArmourValue#2", e); }
            return a;
        }

        private static float ResistPoints(HitData.DamageModifier mod)
        {
            switch (mod)
            {
                case HitData.DamageModifier.SlightlyResistant: return 5f;
                case HitData.DamageModifier.Resistant:         return 10f;
                case HitData.DamageModifier.VeryResistant:     return 20f;
                case HitData.DamageModifier.Immune:
                // Ignore weighs the same as Immune here.
                case HitData.DamageModifier.Ignore:            return 30f;
                default:                                       return 0f;
            }
        }

        /// <summary>Player-side hit scaling from the defender's value: diminishing from 1.0
        /// towards 0.65.</summary>
        internal static float ArmourFactor(float armour)
        {
            if (armour <= 0f) return 1f;
            // Half-saturates at 25, e.g. armour 25 → 0.825, and never reaches 0.65.
            return 1f - 0.35f * armour / (armour + 25f);
        }

        // ---- the whole detection pass ------------------------------------------

        /// <summary>Fills <paramref name="result"/> with the hostile Characters inside the dome,
        /// nearest first, capped at <paramref name="max"/>.</summary>
        internal static void Find(Vector3 center, float radius, long ownerPid, System.Collections.Generic.List<Character> result, int max)
        {
            result.Clear();
            // Query sphere is padded past the radius so large bodies whose centres sit just
            // outside still reach Inside.
            int n = Physics.OverlapSphereNonAlloc(center, radius * 1.05f + 2f, s_overlap, Mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                Collider c = s_overlap[i];
                if (c == null) continue;
                Character ch = null;
                try { ch = c.GetComponentInParent<Character>(); } catch (System.Exception e) { MagiaLog.Site("NaudizTargets.Find#1", e); }
                // A multi-collider Character yields several hits; Contains keeps it listed once.
                if (ch == null || ch.IsDead() || result.Contains(ch)) continue;
                if (!Inside(center, radius, ch)) continue;
                bool enemy = false;
                try { enemy = MagiaHostileFilter.IsValidEnemy(ch, ownerPid); } catch (System.Exception e) { MagiaLog.Site("NaudizTargets.Find#2", e); }
                if (!enemy || !HasLineOfSight(center, ch)) continue;
                result.Add(ch);
            }
            // Sorting only runs when over the cap; otherwise the order is the overlap order.
            if (result.Count > max)
            {
                // The comparer reads this static, so the sort must not interleave with another
                // Find.
                s_sortCenter = center;
                result.Sort(s_byDistance);
                result.RemoveRange(max, result.Count - max);
            }
        }

        private static int CompareByDistance(Character a, Character b)
        {
            // Sorts by transform position, not the centre point used for the inside test.
            float da = (a.transform.position - s_sortCenter).sqrMagnitude;
            float db = (b.transform.position - s_sortCenter).sqrMagnitude;
            return da.CompareTo(db);
        }
    }
}
