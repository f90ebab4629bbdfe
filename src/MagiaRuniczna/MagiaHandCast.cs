/*
 * Places the start points of spell visuals at the player's right hand and keeps them out of walls.
 * BonePoint finds the hand bone through VisEquipment and caches it per player in a weak table,
 * retrying at most once a second. Point pulls the source back when a sphere cast from the chest to
 * the hand, or along the offset, hits something. Aim takes the target from MagiaBeam.Aim, starts
 * the line at the hand, may shift the origin when the hand line is blocked early, and trims the
 * end to the range and the first obstacle. MagiaHandFollow re-places an object every LateUpdate,
 * and MagiaHandStream draws a ribbon only in frames where Stream was called.
 */
using System;
using System.Runtime.CompilerServices;

using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace MagiaRuniczna
{
    // Wizualna dłoń od 0.40.424: efekty zaklęć startują przy prawej dłoni gracza.
    internal static class MagiaHandCast
    {
        private sealed class Hand { internal VisEquipment Equipment; internal float Retry; }
        /// <summary>
        /// The weak table keeps each cache entry only as long as its Player exists, without keeping
        /// the player alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, Hand> Hands = new ConditionalWeakTable<Player, Hand>();

        internal static Vector3 BonePoint(Player p)
        {
            if (p == null) return Vector3.zero;
            Hand h = Hands.GetOrCreateValue(p);
            // While the equipment is missing, the lookup repeats at most once per unscaled second.
            if (h.Equipment == null && Time.unscaledTime >= h.Retry)
            {
                h.Retry = Time.unscaledTime + 1f;
                h.Equipment = p.GetComponentInChildren<VisEquipment>();
            }
            if (h.Equipment != null && h.Equipment.m_rightHand != null) return h.Equipment.m_rightHand.position;
            // Zapasowa pozycja, gdy kość dłoni nie jest dostępna.
            return p.transform.position + Vector3.up * 1.05f + p.transform.right * 0.28f + p.transform.forward * 0.25f;
        }

        /// <summary>
        /// A single static hit buffer shared by all First calls.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[64];
        /// <summary>
        /// Returns true with the nearest qualifying hit distance along from→to. It skips the
        /// player's own colliders, other players, dead characters and pets or summons. Segments
        /// shorter than 1 mm report no hit.
        /// </summary>
        private static bool First(Player p, Vector3 from, Vector3 to, float radius, out float distance)
        {
            Vector3 delta = to - from;
            distance = delta.magnitude;
            if (distance < 0.001f) return false;
            int count = Physics.SphereCastNonAlloc(from, radius, delta / distance, Hits, distance,
                MagiaBeam.AimMask(), QueryTriggerInteraction.Ignore);
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                Collider c = Hits[i].collider;
                if (c == null || c.transform.IsChildOf(p.transform)) continue;
                Character ch = c.GetComponentInParent<Character>();
                if (ch != null && (ch.IsPlayer() || ch.IsDead() || MagiaHostileFilter.IsPetOrSummon(ch))) continue;
                // SphereCastNonAlloc does not sort its hits, so the minimum is taken explicitly.
                if (Hits[i].distance < distance) { distance = Hits[i].distance; found = true; }
            }
            // Pełny bufor trafień traktujemy jako blokadę tuż przy źródle.
            if (count == Hits.Length) { distance = 0f; return true; }
            return found;
        }

        // Opcjonalna przeszkoda cofa źródło, ale nie zmienia celu ani prawdziwej linii zaklęcia.
        internal static Vector3 Point(Player p, Vector3 target, float offset, bool obstacles = true)
        {
            Vector3 source = BonePoint(p);
            if (obstacles)
            {
                // Casting from the chest at 1.32 m to the hand stops the source from sitting
                // inside geometry the hand reaches into. The source is placed 0.02 m before the
                // hit.
                Vector3 chest = p.transform.position + Vector3.up * 1.32f;
                float d0;
                if (First(p, chest, source, 0.2f, out d0))
                    source = Vector3.MoveTowards(chest, source, Mathf.Max(0f, d0 - 0.02f));
            }
            Vector3 delta = target - source;
            // When the target coincides with the source, the player's forward is used as the
            // direction.
            if (delta.sqrMagnitude < 0.0001f) delta = p.transform.forward;
            delta.Normalize();
            float d = Mathf.Max(0f, offset);
            float blocked;
            // The offset is shortened to just before an obstacle. An offset of 0.5 with a hit at
            // 0.3 gives 0.28.
            if (obstacles && First(p, source, source + delta * d, 0.2f, out blocked))
                d = Mathf.Max(0f, blocked - 0.02f);
            return source + delta * d;
        }

        // Cel wyznacza wiązka, a linia strzału startuje z dłoni.
        internal static void Aim(Player p, float range, float offset, out Vector3 origin, out Vector3 end)
        {
            Vector3 chest;
            MagiaBeam.Aim(p, range, out chest, out end, false);
            origin = Point(p, end, offset, true);
            // Gdy linia z dłoni jest zablokowana wcześnie, źródło przesuwa się 0,4 m
            // od punktu celowania w stronę celu, o ile stamtąd droga nie jest wcześnie
            // zablokowana. Nie zmienia punktu celu.
            try
            {
                float lift0;
                // Counts as blocked only when the hit comes more than 0.6 m before the target.
                if (First(p, origin, end, 0.2f, out lift0) &&
                    MagiaHandAimRules851.BlockedEarly(lift0, Vector3.Distance(origin, end)))
                {
                    Vector3 dvis = end - chest;
                    float dvisL = dvis.magnitude;
                    // Requires more than 0.5 m of aim distance, so the 0.4 m step stays short of
                    // the target.
                    if (dvisL > 0.5f)
                    {
                        Vector3 lifted = chest + dvis / dvisL * 0.4f;
                        float lift1;
                        if (!(First(p, lifted, end, 0.2f, out lift1) &&
                              MagiaHandAimRules851.BlockedEarly(lift1, Vector3.Distance(lifted, end))))
                            origin = lifted;
                    }
                }
            }
            catch (Exception e850) { MagiaLog.Site("MagiaHandCast.Aim#851", e850); }
            Vector3 delta = end - origin;
            if (delta.sqrMagnitude < 0.0001f) delta = p.transform.forward;
            delta.Normalize();
            // The line is limited to both the range and the distance to the aimed point.
            float max = Mathf.Min(range, Vector3.Distance(origin, end));
            end = origin + delta * max;
            float blocked;
            // The end is cut at the first qualifying obstacle along the final line.
            if (First(p, origin, end, 0.2f, out blocked)) end = origin + delta * blocked;
        }

        internal static void Follow(GameObject go, Player p, Vector3 target, float offset, bool orient = false)
        {
            MagiaHandFollow h = go.GetComponent<MagiaHandFollow>();
            bool created = h == null;
            if (created) h = go.AddComponent<MagiaHandFollow>();
            h.Player = p; h.Target = target; h.Offset = offset; h.Orient = orient;
            // Only a new follower is placed at once, so it does not show at a stale position for
            // one frame.
            if (created) go.transform.position = Point(p, target, offset);
        }

        internal static void StopStream(Player p)
        {
            MagiaHandStream h = p != null ? p.GetComponent<MagiaHandStream>() : null;
            if (h != null) h.Frame = -1;
        }

        internal static void Stream(Player p, MagiaBeam.Ribbon ribbon, string name, Vector3 target, MagiaBeam.RibbonLook look)
        {
            MagiaHandStream h = p.GetComponent<MagiaHandStream>();
            if (h == null) h = p.gameObject.AddComponent<MagiaHandStream>();
            h.Ribbon = ribbon; h.Name = name; h.Target = target; h.Look = look; h.Frame = Time.frameCount;
        }
    }

    internal sealed class MagiaHandFollow : MonoBehaviour
    {
        internal Player Player; internal Vector3 Target; internal float Offset; internal bool Orient;
        private void LateUpdate()
        {
            if (!MagiaCastPresentation.Enabled || Player == null) return;
            transform.position = MagiaHandCast.Point(Player, Target, Offset);
            if (Orient)
            {
                Vector3 delta = Target - transform.position;
                if (delta.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(delta);
            }
        }
    }

    internal sealed class MagiaHandStream : MonoBehaviour
    {
        internal MagiaBeam.Ribbon Ribbon; internal string Name; internal Vector3 Target; internal MagiaBeam.RibbonLook Look;
        internal int Frame = -1;
        private void LateUpdate()
        {
            Player p = GetComponent<Player>();
            // Draws only in the frame Stream last stamped. Callers must call Stream every frame,
            // and StopStream's -1 never matches a frame.
            if (p == null || Frame != Time.frameCount || !MagiaCastPresentation.Enabled) return;
            // The origin uses a fixed 0.08 m offset from the hand toward the target.
            Vector3 origin = MagiaHandCast.Point(p, Target, 0.08f);
            Ribbon.Draw(Name + "Strumien", origin, Target, Look);
            MagiaPeerLook.Stream(p, Name, origin, Target, Look);
        }
    }
}
