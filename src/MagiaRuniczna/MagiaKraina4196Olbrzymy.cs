/*
 * Gives each troll and bat in the Jotun realm a fixed personal size. On the owner, when the
 * creature has no stored scale yet and stands in the realm, it derives a scale from the ZDO uid
 * through MagiaKraina4196OlbrzymyRules.Scale and writes it to the ZDO. Any peer that later runs
 * Awake on that ZDO reads the stored value and resizes its local transform.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna {
    // 0.42.196-T15 – duże moby: stała, indywidualna wielkość TROLLI i NIETOPERZY
    // w Krainie Jotunów. Rozbiór: por. MagiaKraina4196OlbrzymyRules.
    internal static class MagiaKraina4196Olbrzymy {
        /// <summary>
        /// Hashed once. The key hashes the same text as MagiaKraina4196OlbrzymyRules.ZdoKey, and
        /// the prefab hashes are compared with the int that ZDO.GetPrefab returns.
        /// </summary>
        private static readonly int s_key = "MR4196_skala".GetStableHashCode();
        private static readonly int s_troll = "Troll".GetStableHashCode();
        private static readonly int s_bat = "Bat".GetStableHashCode();

        // U właściciela, w Krainie Jotunów: ustala skalę (zapis w ZDO albo wartość już
        // zapisana) i skaluje lokalnie. Inne stwory – poza wpływem.
        internal static void Awake(ZNetView nv, bool active, int seed) {
            try {
                if (nv == null) {
                    return;
                }
                ZDO z = nv.GetZDO();
                if (z == null) {
                    return;
                }
                int pr = z.GetPrefab();
                if (pr != s_troll && pr != s_bat) {
                    return;
                }
                string name = pr == s_troll ? MagiaKraina4196OlbrzymyRules.Troll : MagiaKraina4196OlbrzymyRules.Bat;
                // A stored value above zero skips the whole decision, so non-owners and calls with
                // active false still apply a scale the owner already chose.
                float sc = z.GetFloat(s_key, 0f);
                if (sc <= 0f) {
                    if (!active || !nv.IsOwner()) {
                        return;
                    }
                    Vector3 p = nv.transform.position;
                    // Creatures whose x is below 6640 in absolute value are skipped before the
                    // more costly biome check.
                    if (Math.Abs(p.x) < 6640d || !MagiaKraina4178BiomRules.IsKraina(seed, p.x, p.z)) {
                        return;
                    }
                    sc = MagiaKraina4196OlbrzymyRules.Scale(name, z.m_uid.UserID, z.m_uid.ID);
                    if (sc <= 0f) {
                        return;
                    }
                    z.Set(s_key, sc);
                }
                GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                Vector3 baseScale = pf != null ? pf.transform.localScale : Vector3.one;
                // Multiplying the prefab's own scale rather than the current transform keeps
                // repeated Awake calls from compounding: sc 1.5 applied twice still gives 1.5 ×
                // base.
                nv.transform.localScale = baseScale * sc;
            } catch (Exception e) {
                MagiaLog.Site("Kraina4196.Awake", e);
            }
        }
    }
}
