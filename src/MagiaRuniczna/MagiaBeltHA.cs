/*
 * Gives belt effects for the local player's Dance and Algiz summons, scaled by how many copies of
 * each effect the belt holds. Init hooks Character.RPC_Damage with a prefix that scales damage
 * before it lands and a postfix that reacts to the result. It also hooks BaseAI.IsEnemy so one
 * effect can drop hostility, registers two slowing status effects and starts a Ticker for the
 * per-second healing aura. Every hook classifies characters through Mine. Proc effects charge
 * through Spend, which comes last in each condition, so the cost is paid only when the effect
 * actually fires; s_wrathAt holds the shared cooldown of the Algiz_10 burst.
 */
using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.825: pasy Hagalaz i Algiz — po 10 efektów; łatki: kopie,
    /// modyfikator szkód, procy (koszt tylko po efekcie), aura zdrowia, eksplozja.
    /// </summary>
    internal static class MagiaBeltHA
    {
        /// <summary>
        /// Status effect names that Init registers; the hashes below are what Add and Burst use to
        /// apply or refresh them.
        /// </summary>
        internal const string ChillSE = "MR_PasHagalazChill";
        internal const string WrathSE = "MR_PasAlgizWrath";
        /// <summary>
        /// Hashes are computed once from the names so hooks can identify the effects without
        /// rehashing on every hit.
        /// </summary>
        internal static readonly int ChillHash = StringExtensionMethods.GetStableHashCode(ChillSE);
        internal static readonly int WrathHash = StringExtensionMethods.GetStableHashCode(WrathSE);
        /// <summary>
        /// Guards Init so patches, status effects and the ticker are set up only once per process.
        /// </summary>
        private static bool s_patched;
        /// <summary>
        /// Time.time of the last Algiz_10 burst; -1 is the value before any burst has fired and is
        /// passed to MagiaBeltHARules.Ready as the last-fired time.
        /// </summary>
        private static float s_wrathAt = -1f;
        /// <summary>
        /// Counters raised per explosion, per wrath burst and per minion healed; this class only
        /// increments them.
        /// </summary>
        internal static int Explosions, Wraths, BloodHeals;

        /// <summary>
        /// Copy count of an effect on the belt; 0 or less means the effect is off, and several
        /// effects scale by this number.
        /// </summary>
        private static int N(string id) { return MagiaBeltEihwaz.Copies(id); }

        /// <summary>
        /// Charges the catalog cost of the effect, or the given default if the catalog has no
        /// entry, and reports the probe only on a successful charge; a false result means the
        /// effect must not fire.
        /// </summary>
        private static bool Spend(string id, float def)
        {
            MagiaBeltEffectDef d = MagiaBeltCatalog.Get(id);
            bool ok = MagiaBeltState.TrySpendProc(d != null ? d.Cost : def);
            if (ok) { MagiaPasProbe.Fired(id); }
            return ok;
        }

        // →FlowCore: Mine(Character): 0 — obcy, Dance=1, Algiz=2
        internal static int Mine(Character c)
        {
            // Returns 1 for a DanceMinion and 2 for an AlgizFamiliar, but only when the ZDO owner
            // id equals the local player's id; players, foreign summons, null and errors give 0,
            // so callers may pass an attacker that could be missing.
            try
            {
                Player lp = Player.m_localPlayer;
                if (lp == null || c == null || c is Player) { return 0; }
                ZNetView z = c.GetComponent<ZNetView>();
                // A character without a valid ZDO cannot carry an owner id, so it counts as
                // foreign.
                if (z == null || !z.IsValid()) { return 0; }
                ZDO zdo = z.GetZDO();
                long pid = lp.GetPlayerID();
                // The owner check keeps another player's minions from receiving this player's belt
                // bonuses.
                if (c.GetComponent<RuneOfDanceMacabre.DanceMinion>() != null
                    && zdo.GetLong("rdm_owner_pid", 0L) == pid) { return 1; }
                if (c.GetComponent<RuneOfAlgiz.AlgizFamiliar>() != null && zdo.GetLong("ra_owner_pid", 0L) == pid) { return 2; }
                return 0;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltHA.Mine", ex); return 0; }
        }
        private static bool IsNight()
        {
            // Errors count as day, so night-only bonuses stay off.
            try { return EnvMan.IsNight(); } catch (Exception ex) { MagiaLog.Site("MagiaBeltHA.Night", ex); return false; }
        }

        internal static void Init(Harmony h)
        {
            if (s_patched || h == null) { return; }
            s_patched = true;
            try
            {
                // Patch targets are looked up by name; if a lookup fails, that patch is skipped
                // instead of aborting Init.
                var rpc = AccessTools.Method(typeof(Character), "RPC_Damage");
                if (rpc != null)
                {
                    h.Patch(rpc,
                        prefix: new HarmonyMethod(typeof(MagiaBeltHA), "DamagePre"),
                        postfix: new HarmonyMethod(typeof(MagiaBeltHA), "DamagePost"));
                }
                // The two-Character overload is chosen explicitly; its postfix also runs when
                // Burst calls BaseAI.IsEnemy, so mobs calmed by Algiz_8 are spared by bursts.
                var isE = AccessTools.Method(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) });
                if (isE != null) { h.Patch(isE, postfix: new HarmonyMethod(typeof(MagiaBeltHA), "IsEnemyPost")); }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltHA.Init", ex); }
            // Each setup step has its own try, so a failed status effect or ticker does not stop
            // the others.
            try
            {
                // Chill lasts 3 s at speed -30%, Wrath lasts 4 s at speed -50%.
                Slow(ChillSE, "Grobowy chłód (Pas)", "Porusza się o 30% wolniej.", 3f, -0.3f);
                Slow(WrathSE, "Gniew natury (Pas)", "Oplątany pnączami: 50% wolniej.", 4f, -0.5f);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltHA.SE", ex); }
            try
            {
                GameObject go = new GameObject("MR_PasHA825");
                // The ticker object survives scene loads so the aura keeps running, and the Init
                // guard keeps it to one instance.
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<Ticker>();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltHA.Ticker", ex); }
            MagiaRunicznaPlugin.Log?.LogInfo("Pas Hagalaz i Algiz (0.40.825): po 10 efektów, łatki przywołań podpięte");
        }

        private static void Slow(string name, string label, string tip, float ttl, float speed)
        {
            // Builds a stat effect at runtime and registers it through Jotunn; speed is a
            // fraction, for example -0.3 for 30% slower.
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            se.m_name = label;
            se.m_tooltip = tip;
            se.m_ttl = ttl;
            se.m_speedModifier = speed;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
        }
        private static void Add(Character c, int hash)
        {
            SEMan se = c != null ? c.GetSEMan() : null;
            if (se == null) { return; }
            // An effect already present has its timer reset instead of being added again, so
            // repeated procs extend a slow rather than stacking it.
            if (se.HaveStatusEffect(hash))
            {
                StatusEffect cur = se.GetStatusEffect(hash);
                if (cur != null) { cur.ResetTime(); }
            }
            else { se.AddStatusEffect(hash, resetTime: true, 0, 0f, -1); }
        }

        // Postfix BaseAI.IsEnemy: Algiz_8 może zgasić wrogość wobec lokalnego gracza
        private static void IsEnemyPost(Character a, Character b, ref bool __result)
        {
            // The postfix can only flip true to false; pairs that are not hostile are left alone.
            if (!__result) { return; }
            try
            {
                Player lp = Player.m_localPlayer;
                // Only pairs involving the local player are affected; all other pairs keep their
                // hostility.
                if (lp == null || (a != lp && b != lp)) { return; }
                Character other = a == lp ? b : a;
                if (other == null || other is Player) { return; }
                // MagiaBeltHARules.CalmBlocks decides from the Algiz_8 presence flag and the
                // non-player's faction whether hostility is cancelled.
                if (MagiaBeltHARules.CalmBlocks(N("Algiz_8") > 0, oneIsPlayer: true, other.m_faction))
                    __result = false;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltHA.IsEnemy", ex); }
        }

        /// <summary>Prefix: szkody moje/mojego luda (stałe modyfikatory).</summary>
        private static void DamagePre(Character __instance, HitData hit)
        {
            // Four cases, checked in order: the local player is hit, an own Dance minion is hit,
            // an own Algiz familiar is hit, or another non-player is hit, where the attacker's
            // ownership picks outgoing bonuses; the first three return, so the cases never
            // combine.
            try
            {
                Player lp = Player.m_localPlayer;
                if (lp == null || hit == null || __instance == null || __instance.IsDead()) { return; }
                Character att = hit.GetAttacker();
                if (__instance == lp)
                {
                    int ng = N("Dance_8");
                    // Dance_8 reduces damage only from undead attackers that are not the player's
                    // own minions.
                    if (ng > 0 && att != null && att.m_faction == Character.Faction.Undead && Mine(att) == 0)
                        hit.m_damage.Modify(MagiaBeltHARules.Down(ng, 0.2f));
                    return;
                }
                int own = Mine(__instance);
                if (own == 1)
                {
                    int dn = N("Dance_9");
                    if (dn > 0 && IsNight()) { hit.m_damage.Modify(MagiaBeltHARules.Down(dn, 0.15f)); }
                    return;
                }
                if (own == 2)
                {
                    int t3 = N("Algiz_3");
                    if (t3 > 0) { hit.m_damage.Modify(MagiaBeltHARules.Down(t3, 0.2f)); }
                    // Checked after the Algiz_3 reduction, so the 0.5 threshold applies to the
                    // reduced damage; Spend comes last, so the cost is charged only once the 20 s
                    // cooldown has passed.
                    if (N("Algiz_10") > 0 && hit.GetTotalDamage() > 0.5f
                        && MagiaBeltHARules.Ready(Time.time, s_wrathAt, 20f) && Spend("Algiz_10", 0.05f))
                    {
                        // The cooldown is stamped only after a successful charge.
                        s_wrathAt = Time.time;
                        Burst(__instance.transform.position, 5f, 15f, WrathHash, 0f);
                        Wraths++;
                    }
                    return;
                }
                if (__instance is Player) { return; }
                // att may be null, in which case Mine returns 0 and m stays 1.
                int att_o = Mine(att);
                float m = 1f;
                // Hits from own Dance minions get the Dance_4 bonus, multiplied by the Dance_9
                // bonus at night; hits from own Algiz familiars get the Algiz_1 bonus.
                if (att_o == 1) { m *= MagiaBeltHARules.Up(N("Dance_4"), 0.2f);
                    int dn = N("Dance_9"); if (dn > 0 && IsNight()) { m *= MagiaBeltHARules.Up(dn, 0.15f); }
                }
                else if (att_o == 2) { m *= MagiaBeltHARules.Up(N("Algiz_1"), 0.2f); }
                // The small margin skips Modify when no bonus applies, leaving the hit at factor
                // 1.
                if (m > 1.0001f) { hit.m_damage.Modify(m); }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltHA.DamagePre", ex); }
        }

        private static void DamagePost(Character __instance, HitData hit)
        {
            // Runs after the hit has been applied, so IsDead reflects the outcome of this hit.
            try
            {
                Player lp = Player.m_localPlayer;
                if (lp == null || hit == null || __instance == null || __instance == lp) { return; }
                int own = Mine(__instance);
                // An own Dance minion that dies explodes with a 4 m radius, 25 blunt damage and
                // stagger 3, and applies no status effect.
                if (own == 1 && __instance.IsDead() && N("Dance_10") > 0 && Spend("Dance_10", 0.05f))
                {
                    Burst(__instance.transform.position, 4f, 25f, 0, 3f);
                    Explosions++;
                    return;
                }
                // From here on only mobs are handled; own summons and players return.
                if (own != 0 || __instance is Player) { return; }    // mob
                int att_o = Mine(hit.GetAttacker());
                if (!__instance.IsDead())
                {
                    // For a mob that survives, a 20% roll comes before Spend, so a failed roll
                    // costs nothing; Dance attackers apply Chill and Algiz attackers apply the
                    // roots effect from MagiaBeltUruzBerkano.
                    if (att_o == 1 && N("Dance_5") > 0 && MagiaEnchantEffects.Roll(0.2f) && Spend("Dance_5", 0.03f))
                        Add(__instance, ChillHash);
                    if (att_o == 2 && N("Algiz_5") > 0 && MagiaEnchantEffects.Roll(0.2f) && Spend("Algiz_5", 0.03f))
                        Add(__instance, MagiaBeltUruzBerkano.RootsHash);
                    return;
                }
                int b7 = N("Dance_7");
                // A mob killed within 15 m (225 is 15 squared) of the player triggers Dance_7,
                // whoever landed the killing hit.
                if (b7 <= 0 || (__instance.transform.position - lp.transform.position).sqrMagnitude > 225f) { return; }
                if (!Spend("Dance_7", 0.03f)) { return; }
                // One charge heals every living own Dance minion by 25% of max health per copy;
                // for example, 2 copies and 300 max health heal 150 each. BloodHeals counts
                // minions healed, not triggers.
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsDead() || Mine(c) != 1) { continue; }
                    c.Heal(c.GetMaxHealth() * 0.25f * b7, showText: true);
                    BloodHeals++;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltHA.DamagePost", ex); }
        }

        /// <summary>Eksplozja/puls wokół (AoE AI-legal).</summary>
        private static void Burst(Vector3 at, float range, float dmg, int seHash, float stagger)
        {
            Player lp = Player.m_localPlayer;
            if (lp == null) { return; }
            // Squared distances avoid a square root; for example, range 5 is compared against 25.
            float r2 = range * range;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Targets only living, untamed, non-player characters that are not the player's
                // own summons.
                if (c == null || c.IsDead() || c is Player || c.IsTamed() || Mine(c) != 0) { continue; }
                if ((c.transform.position - at).sqrMagnitude > r2) { continue; }
                // This call goes through the patched IsEnemy, so mobs calmed by Algiz_8 are
                // skipped.
                if (!BaseAI.IsEnemy(lp, c)) { continue; }
                // Pushes away from the burst centre; a stagger of 0 falls back to a multiplier of
                // 1.
                HitData hd = new HitData
                {
                    m_point = c.transform.position,
                    m_dir = (c.transform.position - at).normalized,
                    m_pushForce = 20f,
                    m_staggerMultiplier = stagger > 0f ? stagger : 1f,
                };
                hd.m_damage.m_blunt = dmg;
                // Credited to the local player, so the damage counts as the player's hit.
                hd.SetAttacker(lp);
                c.Damage(hd);
                // A seHash of 0 means no status effect, as in the minion explosion.
                if (seHash != 0) { Add(c, seHash); }
            }
        }

        /// <summary>
        /// Algiz_9 aura that, once per second, heals each own Algiz familiar below max health by 1%
        /// of max health per copy; for example, 3 copies and 200 max health give 6 per tick.
        /// </summary>
        private sealed class Ticker : MonoBehaviour
        {
            /// <summary>
            /// Time.time of the next aura run; it starts at 0, so the first Update runs at once.
            /// </summary>
            private float _next;
            private void Update()
            {
                try
                {
                    if (Time.time < this._next) { return; }
                    // The next run is scheduled before the checks, so a missing player or zero
                    // copies still waits a full second.
                    this._next = Time.time + 1f;
                    if (Player.m_localPlayer == null) { return; }
                    int reg = MagiaBeltHA.N("Algiz_9");    // aura leczenia Dziewięciu
                    if (reg <= 0) { return; }
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (c == null || c.IsDead() || MagiaBeltHA.Mine(c) != 2 || c.GetHealth() >= c.GetMaxHealth()) { continue; }
                        c.Heal(c.GetMaxHealth() * 0.01f * reg, showText: false);
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaBeltHA.Tick", ex); }
            }
        }
    }
}
