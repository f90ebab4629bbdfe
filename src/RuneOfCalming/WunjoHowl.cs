/*
 * Runs a calming pulse. Pulse pays eitr unless the cost was already paid, then gives each counted
 * character within the radius a 5 s fear entry and clears its alert state and target at once. Tick
 * removes expired, dead or destroyed entries, keeps clearing the rest, makes weak ones flee from
 * the player using Time.deltaTime, and draws a ring that expands for 1.2 s after a pulse. Game AI
 * members are reached through accessors resolved once in Prepare, and all state is static and
 * shared.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RuneOfCalming
{
    internal static class WunjoHowl
    {
        /// <summary>
        /// Holds at most one entry per character, because Pulse refreshes an existing entry instead
        /// of adding a second.
        /// </summary>
        static readonly List<Fear> s_fears = new List<Fear>();
        static LineRenderer s_ring;
        static float s_until;
        /// <summary>
        /// Holds the radius of the last pulse, which Draw uses as the ring's final size. It is 8
        /// until the first pulse.
        /// </summary>
        static float s_radius = 8f;

        static MethodInfo s_alert;
        static AccessTools.FieldRef<MonsterAI, Character> s_monsterTarget;
        static AccessTools.FieldRef<AnimalAI, Character> s_animalTarget;
        static Func<BaseAI, float, Vector3, bool> s_flee;
        /// <summary>
        /// Becomes true only after all four accessors resolve. A throw leaves it false so the next
        /// Pulse retries, while accessors assigned before the throw keep their values.
        /// </summary>
        static bool s_ready;

        internal static void Prepare()
        {
            if (s_ready) return;
            try
            {
                s_alert = AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) });
                s_monsterTarget = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
                s_animalTarget = AccessTools.FieldRefAccess<AnimalAI, Character>("m_target");
                // Builds an open delegate that takes the AI as its first argument. The final true
                // asks for virtual dispatch, so subclass overrides of Flee run.
                s_flee = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, bool>>(
                    AccessTools.Method(typeof(BaseAI), "Flee",
                        new Type[] { typeof(float), typeof(Vector3) }), null, true);
                s_ready = true;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WunjoHowl.L41", e); s_ready = false; }
        }

        /// <summary>
        /// Returns false only when a cost above 0.01 exceeds the player's eitr. With flowPaid set,
        /// the check and the payment are both skipped.
        /// </summary>
        internal static bool Pulse(Player p, int level, float charge, bool flowPaid = false)
        {
            Prepare();

            float cost = RuneOfCalmingPlugin.EitrCostFor(level, charge);
            if (!flowPaid)
            {
                if (cost > 0.01f && !MagiaRuniczna.MagiaEnergy.HaveRaw(p, cost))
                {
                    p.Message(MessageHud.MessageType.Center, "Za mało eitru na wycie spokoju.");
                    return false;
                }
                if (cost > 0.01f) MagiaRuniczna.MagiaEnergy.Pay(p, cost, MagiaRuniczna.EnergyUse.Cast);
            }

            float r = RuneOfCalmingPlugin.RadiusFor(level, charge);
            s_radius = r;
            int count = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Counts(c)) continue;
                // The distance is measured in 3D, so a height difference also counts against the
                // radius.
                if (Vector3.Distance(c.transform.position, p.transform.position) > r) continue;

                bool weak = Weak(c);
                Fear f = null;
                for (int i = 0; i < s_fears.Count; i++)
                    if (s_fears[i].Who == c) { f = s_fears[i]; break; }
                if (f == null)
                    s_fears.Add(new Fear { Who = c, Until = Time.time + 5f, Run = weak });
                else
                {
                    f.Until = Time.time + 5f;
                    f.Run = weak;
                }
                // Clears alert and target immediately, so the effect holds before the next Tick.
                Drop(c, p);
                count++;
            }

            s_until = Time.time + 1.2f;
            MagiaRuniczna.MagiaPeerLook.Pulse(p, p.transform.position, r, new Color(1f, 0.78f, 0.88f, 1f));
            // A sound failure is logged and does not stop the pulse or its message.
            try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, p.transform.position, 0.55f, 22f, 1.05f); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WunjoHowl.Pulse#1", e); }
            p.Message(MessageHud.MessageType.Center, count <= 0
                ? "Wycie spokoju. Nikt nie gonił."
                : "Wycie spokoju. Puściło: " + count);
            return true;
        }

        internal static void Tick(Player p)
        {
            if (p == null) return;
            // Iterates backwards so RemoveAt does not skip the next entry. f.Who == null uses
            // Unity's null, so destroyed characters are dropped too.
            for (int i = s_fears.Count - 1; i >= 0; i--)
            {
                Fear f = s_fears[i];
                if (f.Who == null || f.Who.IsDead() || Time.time >= f.Until){s_fears.RemoveAt(i);continue; }
                Drop(f.Who, p);
                if (f.Run && s_flee != null)
                {
                    BaseAI ai = f.Who.GetComponent<BaseAI>();
                    if (ai != null) s_flee(ai, Time.deltaTime, p.transform.position);
                }
            }
            Draw(p);
        }
        /// <summary>
        /// SetAlerted(false) and the target clearing each have their own try, so a failure in one
        /// does not skip the other. The target field cleared depends on whether the AI is a
        /// MonsterAI or an AnimalAI.
        /// </summary>
        static void Drop(Character ch, Player p)
        {
            BaseAI ai = ch.GetComponent<BaseAI>();
            if (ai == null) return;
            try
            {
                if (s_alert != null) s_alert.Invoke(ai, new object[] { false });
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WunjoHowl.Drop#1", e); }

            try
            {
                if (ai is MonsterAI mon && s_monsterTarget != null) s_monsterTarget(mon) = null;
                else if (ai is AnimalAI animal && s_animalTarget != null) s_animalTarget(animal) = null;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WunjoHowl.Drop#2", e); }
        }

        /// <summary>
        /// Excludes null, dead and player characters, then tamed characters and bosses. If either
        /// of those last checks throws, it is logged and the character still counts.
        /// </summary>
        static bool Counts(Character ch)
        {
            if (ch == null || ch.IsDead() || ch.IsPlayer()) return false;
            try{if(ch.IsTamed())return false;}
            catch(Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("WunjoHowl.Counts#1",ex);
            }
            try{if(ch.m_boss)return false;}
            catch(Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("WunjoHowl.Counts#2",ex);
            }
            return true;
        }

        /// <summary>
        /// Any prefab name containing "Greyling" matches. The other names must match exactly,
        /// ignoring case. A failed name lookup leaves "", which is not weak. Characters that are
        /// not weak only have their alert and target cleared and are never made to flee.
        /// </summary>
        static bool Weak(Character ch)
        {
            string name = "";
            try { name = Utils.GetPrefabName(ch.gameObject) ?? ""; }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("WunjoHowl.Weak#1", e); }
            if (name.IndexOf("Greyling", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.Equals("Greydwarf", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("Boar", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("Neck", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("Deer", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("Hare", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("Fuling", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// Hides the ring once the 1.2 s window ends. During the window, t goes from 0 to 1, the
        /// radius grows from 0.6 to max(1.5, s_radius) and alpha fades from 0.85 to 0. For example,
        /// 0.6 s into a radius 10 pulse gives t 0.5, a radius of 5.3 and an alpha of 0.425.
        /// </summary>
        static void Draw(Player p)
        {
            if (Time.time >= s_until)
            {
                if (s_ring != null) s_ring.enabled = false;
                return;
            }
            if (s_ring == null)
            {
                GameObject go = new GameObject("WunjoWycie");
                s_ring = go.AddComponent<LineRenderer>();
                s_ring.positionCount = 36;
                s_ring.loop = true;
                s_ring.useWorldSpace = true;
                s_ring.widthMultiplier = 0.045f;
                s_ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // If neither shader is found, the renderer keeps its default material.
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (sh != null) s_ring.sharedMaterial = new Material(sh);
            }
            s_ring.enabled = true;

            float t = Mathf.Clamp01(1f - (s_until - Time.time) / 1.2f);
            float r = Mathf.Lerp(0.6f, Mathf.Max(1.5f, s_radius), t);
            Color glow = new Color(0.62f, 0.9f, 0.55f, Mathf.Lerp(0.85f, 0f, t));
            s_ring.startColor = s_ring.endColor = glow;

            // The ring's 36 looped points sit at 0.45 + 0.05 = 0.5 m above the player's position.
            Vector3 origin = p.transform.position + Vector3.up * 0.45f;
            int segs = s_ring.positionCount;
            for (int i = 0; i < segs; i++)
            {
                float ang = i / (float)segs * Mathf.PI * 2f;
                s_ring.SetPosition(i, origin + new Vector3(Mathf.Cos(ang) * r, 0.05f, Mathf.Sin(ang) * r));
            }
        }

        /// <summary>
        /// Who is the affected character, Until is the absolute expiry time, and Run marks whether
        /// Tick makes it flee.
        /// </summary>
        class Fear { public Character Who; public float Until; public bool Run; }
    }
}
