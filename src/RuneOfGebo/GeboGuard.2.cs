/*
 * Weakens hits from wild creatures on players and tamed creatures standing in a Gebo zone. A
 * Harmony prefix on Character.Damage cuts the hit by a configured share, hands that share to the
 * zone chosen by GeboZone.BestTaker and shows a mark above the attacker. GeboMark spawns at most
 * one mark per attacker every 0.8 s. GeboMarkFace keeps each mark turned to the camera, fades it
 * and destroys it.
 */
using HarmonyLib;
using UnityEngine;

namespace RuneOfGebo
{
    /// <summary>
    /// Osłona Gebo: gdy dziki stwór uderza gracza lub ujarzmionego stwora stojącego w strefie Gebo,
    /// część obrażeń przejmuje strefa, a nad atakującym pojawia się znak.
    /// </summary>
    internal static class GeboGuard
    {
        /// <summary>
        /// If Character.Damage(HitData) is not found or patching throws, a warning is logged and
        /// damage stays unchanged.
        /// </summary>
        internal static void TryApply(Harmony harmony)
        {
            try
            {
                var damage = AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) });
                if (damage == null) { RuneOfGeboPlugin.Log.LogWarning("Character.Damage nie znaleziony – Gebo nie osłabia ciosów."); return; }
                harmony.Patch(damage,
                    prefix: new HarmonyMethod(typeof(GeboGuard), nameof(Prefix)));
            }
            catch (System.Exception e) { RuneOfGeboPlugin.Log.LogWarning("Osłona Gebo pominięta: " + e.Message); }
        }

        /// <summary>
        /// Harmony supplies the hit character as __instance and the hit by parameter name. The
        /// outer catch logs any failure so the hit goes through unmodified.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || __instance == null) return;
                // Cel musi być graczem albo ujarzmionym stworem.
                if (!(__instance is Player) && !__instance.IsTamed()) return;
                if (!hit.HaveAttacker()) return;
                Character attacker = hit.GetAttacker();
                if (attacker == null) return;
                // Atakujący: dziki stwór. Gracz lub ujarzmione stworzenie – nie.
                if (attacker is Player || attacker.IsTamed()) return;

                // The zone is picked by the target's position, not the attacker's. With no zone,
                // the hit is left alone and no mark appears.
                GeboZone zone = GeboZone.BestTaker(__instance.transform.position);
                if (zone == null) return;

                // The share defaults to 0.25 when the config entry is absent and is clamped to
                // [0.05, 0.6], so a setting of 0.9 leaves 40% of the hit.
                float part = RuneOfGeboPlugin.AbsorbPart != null ? RuneOfGeboPlugin.AbsorbPart.Value : 0.25f;
                part = Mathf.Clamp(part, 0.05f, 0.6f);
                float total = 0f;
                // The total is read before ApplyModifier, so the zone takes a share of the
                // unreduced damage: 100 damage with part 0.25 scales the hit by 0.75 and the zone
                // takes 25. If reading throws, the hit is still reduced but the zone takes
                // nothing.
                try { total = hit.GetTotalDamage(); }
                catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfGebo/GeboGuard.Prefix#1", ex); }
                hit.ApplyModifier(1f - part);
                if (total > 0.01f) zone.TakeHit(total * part);
                GeboMark.Show(attacker);
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfGebo/GeboGuard.Prefix#2", e); }
        }
    }

    /// <summary>
    /// Znak osłony nad wrogiem, który uderzył osłoniętego gracza lub ujarzmioną bestię – widać go, więc wiadomo, o co walka.
    /// </summary>
    internal static class GeboMark
    {
        /// <summary>
        /// Maps an attacker's instance ID to the earliest Time.time at which its next mark may
        /// appear.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, float> s_next = new System.Collections.Generic.Dictionary<int, float>();

        internal static void Show(Character who)
        {
            if (who == null) return;
            int key = who.GetInstanceID();
            // Within 0.8 s of the last mark for the same attacker, no new sphere is made, so rapid
            // hits do not stack marks.
            if (s_next.TryGetValue(key, out float next) && Time.time < next) return;
            s_next[key] = Time.time + 0.8f;

            GameObject m = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            m.name = "GeboZnakNaWrogu";
            Object.Destroy(m.GetComponent<Collider>());
            // Parenting without keeping world position puts the mark 2.35 units above the
            // attacker's origin, and it follows the attacker.
            m.transform.SetParent(who.transform, false);
            m.transform.localPosition = new Vector3(0f, 2.35f, 0f);
            m.transform.localScale = Vector3.one * 0.55f;
            MeshRenderer r = m.GetComponent<MeshRenderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // If neither shader is found, the primitive keeps its default material.
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (sh != null)
            {
                Material mat = new Material(sh);
                mat.color = new Color(1f, 0.25f, 0.65f, 0.85f);
                r.sharedMaterial = mat;
            }
            GeboMarkFace face = m.AddComponent<GeboMarkFace>();
            face.Life = 1.3f;
        }
    }

    internal class GeboMarkFace : MonoBehaviour
    {
        private float _born;
        internal float Life = 1.3f;

        private void Awake() { _born = Time.time; }

        private void Update()
        {
            Camera cam = Camera.main;
            // This turns the mark's forward axis toward the camera so it faces the viewer.
            if (cam != null) transform.rotation = Quaternion.LookRotation(cam.transform.position - transform.position);
            // Life is floored at 0.2 s. With Life 1.3, at 0.65 s t is 0.5 and alpha is 0.425, and
            // at t ≥ 1 the mark is destroyed.
            float t = (Time.time - _born) / Mathf.Max(0.2f, Life);
            if (t >= 1f) { Destroy(gameObject); return; }
            MeshRenderer r = GetComponent<MeshRenderer>();
            if (r != null && r.material != null)
            {
                Color c = r.material.color; c.a = 0.85f * (1f - t); r.material.color = c;
            }
        }
    }
}
