/*
 * Applies the Ansuz and Wunjo belt effects through Harmony patches on character damage, player
 * stealth and taming, plus a persistent per-frame ticker. Init must run once to install the
 * patches, register two timed status effects and create the ticker object. Each effect is active
 * only while N reports at least one copy of its id. Ansuz effects apply while the local player is
 * in beast form; Wunjo effects apply to tamed creatures near the player. Cooldown timestamps, the
 * fury window and the previous form state are shared static fields read by both the patches and
 * the ticker.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using RuneOfAnsuz;
using RuneOfCalming;
using RuneOfThurisaz;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Pas Ansuz i Wunjo: efekty w formie bestii (Ansuz) oraz dla oswojonych zwierząt (Wunjo).
    /// </summary>
    internal static class MagiaBeltAW
    {
        /// <summary>
        /// Must stay identical to the string hashed into FearHash below, or Apply would look up a
        /// status effect that was never registered.
        /// </summary>
        internal const string FearSE = "MR_PasAnsuzStrach";
        internal const string PetSpeedSE = "MR_PasWunjoLapy";
        private static bool s_patched;
        /// <summary>
        /// Form state seen on the previous ticker frame, so the roar fires only on the frame the
        /// player enters form.
        /// </summary>
        private static bool s_wasForm;
        /// <summary>
        /// Counters incremented each time the matching effect fires; they are only written in the
        /// code shown here.
        /// </summary>
        internal static int Roars;
        internal static int Fangs;
        internal static int LastStands;
        internal static int Bonds;
        internal static int Tamed;
        /// <summary>
        /// Copy count of an effect id; zero or less means the effect is off.
        /// </summary>
        private static int N(string id) { return MagiaBeltEihwaz.Copies(id); }

        /// <summary>
        /// Spends the catalog cost for the id, or def when the catalog has no entry, and reports
        /// the firing to MagiaPasProbe only when the spend succeeded.
        /// </summary>
        private static bool Spend(string id, float def)
        {
            MagiaBeltEffectDef d = MagiaBeltCatalog.Get(id);
            bool ok = MagiaBeltState.TrySpendProc(d != null ? d.Cost : def);
            if (ok) MagiaPasProbe.Fired(id);
            return ok;
        }

        /// <summary>
        /// Any exception while reading the form flag is logged and treated as not in form, so a
        /// failure disables Ansuz effects instead of breaking the patched game method.
        /// </summary>
        private static bool InForm()
        {
            try { return AnsuzFormUpkeep.InForm; }
            catch (Exception e) { MagiaLog.Site("MagiaBeltAW.InForm", e); return false; }
        }

        /// <summary>
        /// These multipliers only check whether a copy exists, so two copies give the same value as
        /// one (for example sprint 1.20).
        /// </summary>
        internal static float SprintMul() { return N("Ansuz_2") > 0 ? 1.20f : 1f; }
        internal static float MarkMul() { return N("Ansuz_3") > 0 ? 1.40f : 1f; }
        internal static float CooldownMul() { return N("Ansuz_4") > 0 ? 0.60f : 1f; }
        internal static float WunjoRangeMul() { return N("Wunjo_2") > 0 ? 1.30f : 1f; }
        internal static float WunjoDurMul() { return N("Wunjo_3") > 0 ? 1.40f : 1f; }
        internal static float WunjoAttractMul() { return N("Wunjo_4") > 0 ? 1.40f : 1f; }

        /// <summary>
        /// True only when the point lies inside a calm circle whose OwnerPid matches the local
        /// player's ID; with no local player it is false.
        /// </summary>
        private static bool InOwnCalm(Vector3 pos)
        {
            Player lp = Player.m_localPlayer;
            if (lp == null) return false;
            long pid = lp.GetPlayerID();
            try
            {
                foreach (CalmCircle c in CalmCircle.s_all)
                    if (c != null && c.OwnerPid == pid && c.ContainsPoint(pos)) return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltAW.InOwnCalm", e); }
            return false;
        }

        /// <summary>
        /// Matches any tamed non-player character within range of the local player; ownership of
        /// the creature is not checked.
        /// </summary>
        private static bool MyPetNear(Character c, float range)
        {
            Player lp = Player.m_localPlayer;
            return lp != null && c != null && !(c is Player) && c.IsTamed()
                && Vector3.Distance(c.transform.position, lp.transform.position) <= range;
        }

        /// <summary>
        /// Guarded by s_patched, so repeated calls are no-ops, and a null Harmony instance does
        /// nothing.
        /// </summary>
        internal static void Init(Harmony h)
        {
            if (s_patched || h == null) return;
            s_patched = true;
            // RPC_Damage gets both a prefix (TakePre) and a postfix (TakePost) through two
            // separate PatchOne calls.
            PatchOne(h, typeof(Character), "RPC_Damage", "TakePre", null, null);
            // Damage is resolved by its HitData signature so the right overload is patched.
            PatchOne(h, typeof(Character), "Damage", "DealPre", null, new Type[] { typeof(HitData) });
            PatchOne(h, typeof(Character), "RPC_Damage", null, "TakePost", null);
            PatchOne(h, typeof(Player), "GetStealthFactor", null, "StealthPost", null);
            PatchOne(h, typeof(Tameable), "DecreaseRemainingTime", "TamePre", null, null);

            try
            {
                // A speed modifier of -0.3 lowers movement by 30% for the 3-second lifetime.
                Se(FearSE, "Strach przed bestią (Pas)", "Porusza się o 30% wolniej.", 3f, -0.3f);
                Se(PetSpeedSE, "Szybkie łapy (Pas)", "Oswojone zwierzę biegnie o 25% szybciej.",
                    3f, 0.25f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltAW.SE", e); }

            try
            {
                // The object survives scene loads so the ticker keeps running after the world
                // changes.
                GameObject go = new GameObject("MR_PasAW834");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<Ticker>();
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltAW.Ticker", e); }

            MagiaRunicznaPlugin.Log?.LogInfo(
                "Pas Ansuz i Wunjo (0.40.834): po 10 efektów, łatki przemiany i stada podpięte");
        }

        /// <summary>
        /// Builds an SE_Stats whose asset name equals the id that is later hashed, then registers
        /// it with Jotunn's ItemManager.
        /// </summary>
        private static void Se(string name, string label, string tip, float ttl, float speed)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            se.m_name = label;
            se.m_tooltip = tip;
            se.m_ttl = ttl;
            se.m_speedModifier = speed;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        internal static readonly int FearHash = "MR_PasAnsuzStrach".GetStableHashCode();
        internal static readonly int PetSpeedHash = "MR_PasWunjoLapy".GetStableHashCode();

        /// <summary>
        /// Refreshes the timer when the effect is already on the character, otherwise adds it, so
        /// repeated hits keep one instance alive rather than stacking.
        /// </summary>
        private static void Apply(Character c, int hash)
        {
            SEMan sm = c != null ? c.GetSEMan() : null;
            if (sm == null) return;
            if (sm.HaveStatusEffect(hash)) sm.GetStatusEffect(hash)?.ResetTime();
            else sm.AddStatusEffect(hash, true, 0, 0f);
        }

        /// <summary>
        /// -1 marks "never fired"; each stores the Time.time of the last use and is passed to
        /// MagiaBeltAWRules.Ready with the cooldown.
        /// </summary>
        private static float s_lastStandAt = -1f;
        private static float s_furyUntil = -1f;
        private static float s_bondAt = -1f;

        /// <summary>
        /// Prefix on RPC_Damage, so changes to hit reduce the damage before the game applies it.
        /// </summary>
        private static void TakePre(Character __instance, HitData hit)
        {
            try
            {
                Player lp = Player.m_localPlayer;
                if (lp == null || hit == null || __instance == null) return;
                if (__instance == lp && InForm())
                {
                    // The reduction factor comes from MagiaBeltAWRules.Down with the copy count
                    // and 0.25.
                    if (N("Ansuz_1") > 0) hit.ApplyModifier(MagiaBeltAWRules.Down(N("Ansuz_1"), 0.25f));
                    // Last stand triggers only on a hit that would kill (total damage at least
                    // current health), after the 600-second cooldown, and only if the proc cost
                    // can be paid.
                    if (N("Ansuz_10") > 0 && hit.GetTotalDamage() >= lp.GetHealth()
                        && MagiaBeltAWRules.Ready(UnityEngine.Time.time, s_lastStandAt, 600f)
                        && Spend("Ansuz_10", 0.05f))
                    {
                        float dmg = hit.GetTotalDamage();
                        float to = MagiaBeltAWRules.Survive(dmg, lp.GetHealth());
                        // Scales the whole hit so its total becomes to; for example dmg 200 and to
                        // 49 gives factor 0.245. The 0.01 guard avoids dividing by near zero.
                        if (dmg > 0.01f) hit.ApplyModifier(to / dmg);
                        s_lastStandAt = UnityEngine.Time.time;
                        LastStands++;
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                            "Niezłomna bestia!");
                    }
                    return;
                }
                // Pet branch: the target is a tamed creature within 20 m of the local player.
                if (MyPetNear(__instance, 20f))
                {
                    ZNetView nv = __instance.GetComponent<ZNetView>();
                    // Only the client that owns the pet's network view changes the hit.
                    if (nv == null || !nv.IsOwner()) return;
                    // Multiplying by 0.7 cuts the damage to the pet by 30%.
                    if (N("Wunjo_6") > 0) hit.ApplyModifier(0.7f);
                    if (N("Wunjo_10") > 0 && hit.GetTotalDamage() >= __instance.GetHealth()
                        && MagiaBeltAWRules.Ready(UnityEngine.Time.time, s_bondAt, 300f)
                        && Spend("Wunjo_10", 0.05f))
                    {
                        float dmg = hit.GetTotalDamage();
                        float to = MagiaBeltAWRules.Survive(dmg, __instance.GetHealth());
                        if (dmg > 0.01f) hit.ApplyModifier(to / dmg);
                        s_bondAt = UnityEngine.Time.time;
                        Bonds++;
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                            "Więź: twoje zwierzę przetrwało cios");
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltAW.TakePre", e); }
        }

        /// <summary>
        /// Any hit on the local player from an attacker that is neither the player nor tamed opens
        /// an 8-second fury window; for example a hit at t=100 boosts pets until t=108.
        /// </summary>
        private static void TakePost(Character __instance, HitData hit)
        {
            Player lp = Player.m_localPlayer;
            if (lp == null || __instance != lp || hit == null || N("Wunjo_9") <= 0) return;
            Character att = hit.GetAttacker();
            if (att == null || att == lp || att.IsTamed()) return;
            s_furyUntil = UnityEngine.Time.time + 8f;
        }

        /// <summary>
        /// Prefix on Character.Damage: __instance is the target and the hit's attacker decides the
        /// branch; player targets are skipped.
        /// </summary>
        private static void DealPre(Character __instance, HitData hit)
        {
            try
            {
                Player lp = Player.m_localPlayer;
                if (lp == null || hit == null || __instance == null || __instance is Player) return;
                Character att = hit.GetAttacker();
                if (att == null) return;
                if (att == lp && InForm())
                {
                    if (N("Ansuz_7") > 0) hit.ApplyModifier(MagiaBeltAWRules.Up(N("Ansuz_7"), 0.30f));
                    if (N("Ansuz_8") > 0)
                    {
                        ThurisazBonds.ApplyBleed(__instance, lp, 3f, 5f);
                        Fangs++;
                    }
                    // The fear slow is applied or refreshed on each hit the player lands while in
                    // form.
                    if (N("Ansuz_9") > 0) Apply(__instance, FearHash);
                    return;
                }
                if (MyPetNear(att, 20f))
                {
                    // Pet damage bonuses multiply: Wunjo_5's factor times 1.5 during fury, the
                    // fury part only for pets within 15 m of the player.
                    float m = 1f;
                    if (N("Wunjo_5") > 0) m *= MagiaBeltAWRules.Up(N("Wunjo_5"), 0.30f);
                    if (UnityEngine.Time.time < s_furyUntil
                        && Vector3.Distance(att.transform.position, lp.transform.position) <= 15f)
                        m *= 1.5f;
                    // With m of 1 no modifier is applied, so hits without a bonus stay unchanged.
                    if (m > 1.001f) hit.ApplyModifier(m);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltAW.DealPre", e); }
        }

        /// <summary>
        /// Postfix on GetStealthFactor; halving the returned value (for example 0.8 to 0.4) makes
        /// the player in form harder to detect.
        /// </summary>
        private static void StealthPost(Player __instance, ref float __result)
        {
            try
            {
                if (__instance == Player.m_localPlayer && N("Ansuz_5") > 0 && InForm())
                    __result = __result * 0.5f;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltAW.Stealth", e); }
        }

        /// <summary>
        /// The ref time argument is doubled before DecreaseRemainingTime runs, so taming inside the
        /// player's own calm circle progresses twice as fast.
        /// </summary>
        private static void TamePre(Tameable __instance, ref float time)
        {
            try
            {
                if (__instance != null && N("Wunjo_1") > 0
                    && InOwnCalm(__instance.transform.position))
                {
                    time = time * 2f;
                    Tamed++;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltAW.Tame", e); }
        }

        /// <summary>
        /// Runs on the persistent object from Init: roars on form entry and updates the pack once
        /// per second.
        /// </summary>
        private sealed class Ticker : MonoBehaviour
        {
            private float _next;
            /// <summary>Bazowe punkty miłości (Procreation) każdego oswojonego zwierzęcia, zapamiętane przed zmianą.</summary>
            private readonly System.Collections.Generic.Dictionary<int, int> _baseLove
                = new System.Collections.Generic.Dictionary<int, int>();
            private void Update()
            {
                Player lp = Player.m_localPlayer;
                if (lp == null || lp.IsDead()) return;
                try
                {
                    bool f = InForm();
                    // The roar fires only on the transition into form, and only if the proc cost
                    // is paid.
                    if (f && !s_wasForm && N("Ansuz_6") > 0
                        && Spend("Ansuz_6", 0.03f)) Roar(lp);
                    s_wasForm = f;
                }
                catch (Exception e) { MagiaLog.Site("MagiaBeltAW.Roar", e); }
                // Pack work is throttled to once per second; the roar check above still runs every
                // frame.
                if (UnityEngine.Time.time < _next) return;
                _next = UnityEngine.Time.time + 1f;
                try { Pack(lp); }
                catch (Exception e) { MagiaLog.Site("MagiaBeltAW.Pack", e); }
            }

            /// <summary>
            /// Hits each hostile, living, untamed non-player within 6 m with 1 blunt damage, push
            /// force 30 and stagger multiplier 10, directed away from the player.
            /// </summary>
            private static void Roar(Player lp)
            {
                Vector3 c = lp.transform.position;
                foreach (Character e in Character.GetAllCharacters())
                {
                    if (e == null || e == lp || e.IsDead() || e is Player || e.IsTamed()) continue;
                    if (!BaseAI.IsEnemy(lp, e)) continue;
                    Vector3 d = e.transform.position - c;
                    if (d.magnitude > 6f) continue;
                    HitData hd = new HitData();
                    hd.m_pushForce = 30f;
                    hd.m_staggerMultiplier = 10f;
                    // A creature standing on the player's position has no usable direction, so
                    // Vector3.forward is used.
                    hd.m_dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
                    hd.m_point = e.GetCenterPoint();
                    hd.m_damage.m_blunt = 1f;
                    hd.SetAttacker(lp);
                    e.Damage(hd);
                    Roars++;
                }
            }

            /// <summary>
            /// For every tamed creature: refreshes the speed effect when it is near, and sets the
            /// love points needed for breeding from a remembered base value.
            /// </summary>
            private void Pack(Player lp)
            {
                bool util = N("Wunjo_7") > 0;
                bool speed = N("Wunjo_8") > 0;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c is Player || !c.IsTamed()) continue;
                    if (speed && MyPetNear(c, 20f)) Apply(c, PetSpeedHash);
                    Procreation p = c.GetComponent<Procreation>();
                    if (p == null) continue;
                    int id = p.GetInstanceID();
                    int baseLove;
                    // The base is read once per Procreation instance, before any change, so
                    // lowering it repeatedly never compounds.
                    if (!_baseLove.TryGetValue(id, out baseLove))
                    {
                        baseLove = p.m_requiredLovePoints;
                        _baseLove[id] = baseLove;
                    }
                    // Lowered value only while Wunjo_7 is active and the creature stands in the
                    // player's calm circle; otherwise the stored base is written back.
                    p.m_requiredLovePoints = util && InOwnCalm(c.transform.position)
                        ? MagiaBeltAWRules.Love(baseLove) : baseLove;
                }
                // Keeps the cache from growing past 256 entries.
                if (_baseLove.Count > 256) _baseLove.Clear();
            }
        }

        /// <summary>
        /// A missing target method is logged as a warning and skipped, and patch errors are logged
        /// per method, so one failure does not stop the other patches.
        /// </summary>
        private static void PatchOne(Harmony h, Type t, string m, string pre, string post, Type[] args)
        {
            try
            {
                MethodInfo mi = args != null
                    ? AccessTools.Method(t, m, args)
                    : AccessTools.Method(t, m);
                if (mi == null) { MagiaRunicznaPlugin.Log?.LogWarning("Pas AW: brak " + t.Name + "." + m); return; }
                h.Patch(mi,
                    pre != null ? new HarmonyMethod(typeof(MagiaBeltAW), pre) : null,
                    post != null ? new HarmonyMethod(typeof(MagiaBeltAW), post) : null);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltAW.Patch." + m, e); }
        }
    }
}
