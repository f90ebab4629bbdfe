/*
 * Adds belt rune effects to fights and healing by patching Character damage and heal, Player food
 * updates and status-effect ticks through Harmony. Init patches once, registers two timed status
 * effects and starts a ticker that survives scene loads. The damage prefix scales push force and
 * outgoing damage and can open a regrow window, which the ticker turns into heals once per second.
 * The damage postfix may put the two status effects on the target. Prefix and finalizer pairs keep
 * depth counters that tell the Heal patches whether the current heal comes from food, potions or
 * Berkano sources.
 */
using HarmonyLib;
using System;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna;

internal static class MagiaBeltUruzBerkano
{
    /// <summary>
    /// Each name is also the registered status-effect name, and its stable hash is the key that
    /// Apply and HaveStatusEffect use, so the name and the hash must stay paired.
    /// </summary>
    internal const string BreakSE = "MR_PasUruzBreak";
    internal const string RootsSE = "MR_PasBerkanoRoots";
    internal static readonly int BreakHash = BreakSE.GetStableHashCode();
    internal static readonly int RootsHash = RootsSE.GetStableHashCode();
    private static bool s_patched;
    /// <summary>
    /// Time of the last ram, handed to RamReady; it is -1 until the first ram.
    /// </summary>
    private static float s_ramAt = -1f;
    /// <summary>
    /// End of the Berkano_8 regrow window in Time.time seconds; -1 means no window is open, because
    /// Time.time is never negative.
    /// </summary>
    private static float s_regrowUntil = -1f;
    /// <summary>
    /// Earliest time of the next ticker heal; each heal moves it one second ahead.
    /// </summary>
    private static float s_regrowTick;
    /// <summary>
    /// Nesting depths for food updates, SE_Stats ticks and Berkano sources; prefixes raise them and
    /// finalizers lower them.
    /// </summary>
    private static int s_food, s_potion, s_berkano;
    /// <summary>
    /// Set while HealPost heals other players, so that their Heal calls, which pass through the
    /// same patches, are neither boosted nor shared again.
    /// </summary>
    private static bool s_sharing;
    /// <summary>
    /// Counters that go up each time the matching effect fires.
    /// </summary>
    internal static int Rams, Breaks, Roots, Shares;

    /// <summary>
    /// Copies of a belt effect; every effect here treats zero as switched off.
    /// </summary>
    private static int N(string id) => MagiaBeltEihwaz.Copies(id);

    /// <summary>
    /// Pays the proc cost from the catalog entry, or the given default when the id has no entry; a
    /// false result cancels the effect, so callers put Spend last in their conditions and pay only
    /// when everything else holds.
    /// </summary>
    private static bool Spend(string id, float def)
    {
        MagiaBeltEffectDef d = MagiaBeltCatalog.Get(id);
        bool ok = MagiaBeltState.TrySpendProc(d != null ? d.Cost : def);
        if (ok) MagiaPasProbe.Fired(id);
        return ok;
    }

    internal static void Init(Harmony h)
    {
        // The s_patched guard stops a second Init from patching the same methods twice.
        if (s_patched || h == null) return;
        s_patched = true;
        try
        {
            MethodInfo rpc = AccessTools.Method(typeof(Character), "RPC_Damage");
            if (rpc != null) h.Patch(rpc,
                prefix: new HarmonyMethod(typeof(MagiaBeltUruzBerkano), nameof(DamagePre)),
                postfix: new HarmonyMethod(typeof(MagiaBeltUruzBerkano), nameof(DamagePost)));
            MethodInfo heal = AccessTools.Method(typeof(Character), "Heal",
                new[] { typeof(float), typeof(bool) });
            if (heal != null) h.Patch(heal,
                prefix: new HarmonyMethod(typeof(MagiaBeltUruzBerkano), nameof(HealPre)),
                postfix: new HarmonyMethod(typeof(MagiaBeltUruzBerkano), nameof(HealPost)));
            MethodInfo food = AccessTools.Method(typeof(Player), "UpdateFood");
            if (food != null) h.Patch(food,
                prefix: new HarmonyMethod(typeof(MagiaBeltUruzBerkano), nameof(FoodPre)),
                finalizer: new HarmonyMethod(typeof(MagiaBeltUruzBerkano), nameof(FoodFin)));
            MethodInfo pot = AccessTools.Method(typeof(SE_Stats), "UpdateStatusEffect");
            if (pot != null) h.Patch(pot,
                prefix: new HarmonyMethod(typeof(MagiaBeltUruzBerkano), nameof(PotPre)),
                finalizer: new HarmonyMethod(typeof(MagiaBeltUruzBerkano), nameof(PotFin)));
            // The same BerkPre/BerkFin pair wraps both Berkano sources, so the heal share counts
            // either of them.
            MethodInfo br = AccessTools.Method(typeof(RuneOfHealing.SE_BerkanoBless), "UpdateStatusEffect");
            if (br != null) h.Patch(br,
                prefix: new HarmonyMethod(typeof(MagiaBeltUruzBerkano), nameof(BerkPre)),
                finalizer: new HarmonyMethod(typeof(MagiaBeltUruzBerkano), nameof(BerkFin)));
            MethodInfo flow = AccessTools.Method(typeof(RuneOfHealing.HealLink), "TickFlow");
            if (flow != null) h.Patch(flow,
                prefix: new HarmonyMethod(typeof(MagiaBeltUruzBerkano), nameof(BerkPre)),
                finalizer: new HarmonyMethod(typeof(MagiaBeltUruzBerkano), nameof(BerkFin)));
        }
        catch (Exception e) { MagiaLog.Site("MagiaBeltUruzBerkano.Init", e); }
        // Each stage has its own try, so a failed patch still lets the status effects and the
        // ticker be set up.
        try
        {
            AddSlow(BreakSE, "Rozbicie pancerza (Pas)",
                "Otrzymuje o 15% więcej obrażeń.", 6f, 0f);
            AddSlow(RootsSE, "Pnącza (Pas)",
                "Porusza się o 30% wolniej.", 3f, -0.3f);
        }
        catch (Exception e) { MagiaLog.Site("MagiaBeltUruzBerkano.SE", e); }
        try
        {
            var go = new GameObject("MR_PasUruzBerkano821");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Ticker>();
        }
        catch (Exception e) { MagiaLog.Site("MagiaBeltUruzBerkano.Ticker", e); }
        MagiaRunicznaPlugin.Log?.LogInfo(
            "Pas Uruz i Berkano (0.40.821): po 10 efektów, łatki ciosu/leczenia podpięte");
    }

    /// <summary>
    /// Registers an SE_Stats lasting ttl seconds with the given speed modifier; Break passes 0
    /// because DamagePre applies its damage bonus itself.
    /// </summary>
    private static void AddSlow(string name, string label, string tip, float ttl, float speed)
    {
        var se = ScriptableObject.CreateInstance<SE_Stats>();
        se.name = name;
        se.m_name = label;
        se.m_tooltip = tip;
        se.m_ttl = ttl;
        se.m_speedModifier = speed;
        ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
    }

    /// <summary>
    /// Restarts the timer of an effect that is already active instead of stacking a second copy.
    /// </summary>
    private static void Apply(Character c, int hash)
    {
        SEMan sm = c.GetSEMan();
        if (sm == null) return;
        if (sm.HaveStatusEffect(hash))
        {
            StatusEffect ex = sm.GetStatusEffect(hash);
            if (ex != null) { ex.ResetTime(); return; }
        }
        else
            sm.AddStatusEffect(hash, true, 0, 0f, -1);
    }

    /// <summary>
    /// Runs before damage lands: hits on the local player are handled first, and hits on hostile
    /// non-players get the Break bonus and, when the local player is the attacker, the Uruz
    /// multipliers and the ram.
    /// </summary>
    private static void DamagePre(Character __instance, HitData hit)
    {
        try
        {
            Player p = Player.m_localPlayer;
            if (p == null || hit == null || __instance == null || __instance.IsDead()) return;
            if (__instance == p)
            {
                // Scales the knockback pushed onto the local player by FeetMul for the number of
                // copies.
                int s = N("Uruz_6");
                if (s > 0) hit.m_pushForce *=
                    MagiaBeltUruzBerkanoRules.FeetMul(s);
                // Only a hit of more than 0.5 damage outside an open window pays the cost and
                // opens a 4-second regrow window.
                if (N("Berkano_8") > 0 && hit.GetTotalDamage() > 0.5f &&
                    Time.time >= s_regrowUntil && Spend("Berkano_8", 0.03f))
                    s_regrowUntil = Time.time + 4f;
                return;
            }
            // Players and tamed creatures never get the Break bonus or the attack bonuses.
            if (__instance is Player || __instance.IsTamed()) return;
            // Efekty jako cel obrazen (chip ustawiany w Post)
            try
            {
                SEMan sm = __instance.GetSEMan();
                // A target under Break takes 15% more damage from any attacker, so this check
                // comes before the attacker test.
                if (sm != null && sm.HaveStatusEffect(BreakHash))
                    hit.m_damage.Modify(1.15f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltUruzBerkano.BreakDmg", e); }
            if (hit.GetAttacker() != p) return;
            // Bonuses multiply: melee, a staggering target and low stamina each add their own
            // Bonus factor, and the stagger and stamina bonuses charge their cost only when their
            // condition holds.
            float mul = 1f;
            int u2 = N("Uruz_2");
            if (u2 > 0 && MagiaBeltUruzBerkanoRules.Melee(hit.m_skill))
                mul *= MagiaBeltUruzBerkanoRules.Bonus(u2, 0.10f);
            int u5 = N("Uruz_5");
            if (u5 > 0 && __instance.IsStaggering() && Spend("Uruz_5", 0.03f))
                mul *= MagiaBeltUruzBerkanoRules.Bonus(u5, 0.20f);
            int u8 = N("Uruz_8");
            if (u8 > 0 && MagiaBeltUruzBerkanoRules.LowStamina(
                    p.GetStamina(), p.GetMaxStamina()) && Spend("Uruz_8", 0.03f))
                mul *= MagiaBeltUruzBerkanoRules.Bonus(u8, 0.15f);
            // A product of 1 means no bonus applied, so the damage is left untouched.
            if (mul > 1.0001f) hit.m_damage.Modify(mul);
            // RAM
            if (N("Uruz_10") > 0 && p.IsRunning() &&
                MagiaBeltUruzBerkanoRules.RamReady(Time.time, s_ramAt) &&
                Spend("Uruz_10", 0.05f))
            {
                s_ramAt = Time.time;
                hit.m_staggerMultiplier *= 4f;
                // Stagger is multiplied by 4 and push by 3, with a floor of 60: a push of 10
                // becomes 60 and a push of 30 becomes 90.
                hit.m_pushForce = Mathf.Max(hit.m_pushForce * 3f, 60f);
                Rams++;
            }
        }
        catch (Exception e) { MagiaLog.Site("MagiaBeltUruzBerkano.DamagePre", e); }
    }

    /// <summary>
    /// Runs after the damage, so Break and Roots land only on targets that survived the hit, and
    /// the Break bonus counts from the next hit on.
    /// </summary>
    private static void DamagePost(Character __instance, HitData hit)
    {
        try
        {
            Player p = Player.m_localPlayer;
            if (p == null || hit == null || __instance == null || __instance == p ||
                __instance is Player) return;
            if (hit.GetAttacker() != p || __instance.IsDead() || __instance.IsTamed()) return;
            if (N("Uruz_9") > 0 && MagiaEnchantEffects.Roll(0.20f) &&
                Spend("Uruz_9", 0.04f))
            {
                Apply(__instance, BreakHash);
                Breaks++;
            }
            if (N("Berkano_10") > 0 && MagiaEnchantEffects.Roll(0.15f) &&
                Spend("Berkano_10", 0.04f))
            {
                Apply(__instance, RootsHash);
                Roots++;
            }
        }
        catch (Exception e) { MagiaLog.Site("MagiaBeltUruzBerkano.DamagePost", e); }
    }

    // Berkano_4: +25% leczenia z jedzenia i mikstur (liczniki wywołań
    // Food/Pot/Berkano).
    private static void FoodPre() { s_food++; }
    /// <summary>
    /// Finalizers run even when the patched method throws, so the depth falls back; the floor at
    /// zero and the returned exception leave that exception unchanged.
    /// </summary>
    private static Exception FoodFin(Exception __exception)
    { if (s_food > 0) s_food--; return __exception; }
    private static void PotPre() { s_potion++; }
    private static Exception PotFin(Exception __exception)
    { if (s_potion > 0) s_potion--; return __exception; }
    private static void BerkPre() { s_berkano++; }
    private static Exception BerkFin(Exception __exception)
    { if (s_berkano > 0) s_berkano--; return __exception; }

    /// <summary>
    /// Raises heals to the local player by the Berkano_4 bonus only while a food update or SE_Stats
    /// tick is running and no Berkano source or heal share is.
    /// </summary>
    private static void HealPre(Character __instance, ref float hp)
    {
        try
        {
            if (s_sharing || s_berkano > 0 || __instance == null ||
                __instance != Player.m_localPlayer || hp <= 0f) return;
            if (s_food <= 0 && s_potion <= 0) return;
            int b = N("Berkano_4");
            if (b > 0) hp = hp * MagiaBeltUruzBerkanoRules.Bonus(b, 0.25f);
        }
        catch (Exception e) { MagiaLog.Site("MagiaBeltUruzBerkano.HealPre", e); }
    }

    // Berkano_6: dzielenie leczenia: wspolgraczom w 8 m 30% wyleczonego
    private static void HealPost(Character __instance, float hp)
    {
        // Shares heals only inside a Berkano source, the opposite gate from HealPre, so one heal
        // is never both boosted and shared.
        if (s_sharing || s_berkano <= 0) return;
        try
        {
            Player p = Player.m_localPlayer;
            if (__instance != p || p == null || hp <= 0.01f) return;
            int b = N("Berkano_6");
            if (b <= 0) return;
            // For example, a heal of 10 with two copies gives 10 × 0.3 × 2 = 6 to each living
            // player within 8 m, compared by squared distance (64).
            float share = hp * 0.3f * b;
            float r2 = 8f * 8f;
            // Cleared in the finally block, so an exception during sharing cannot leave it set and
            // block later heals.
            s_sharing = true;
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o == p || o.IsDead()) continue;
                if ((o.transform.position - p.transform.position).sqrMagnitude <= r2)
                { o.Heal(share, false); Shares++; }
            }
        }
        catch (Exception e) { MagiaLog.Site("MagiaBeltUruzBerkano.Share", e); }
        finally { s_sharing = false; }
    }

    /// <summary>
    /// Heals the local player b points per second while the regrow window is open; with a window
    /// opened at T, ticks near T, T+1, T+2 and T+3 pass and the one at T+4 fails the window check.
    /// </summary>
    private sealed class Ticker : MonoBehaviour
    {
        private void Update()
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || p.IsDead() || Time.time >= s_regrowUntil) return;
                if (Time.time < s_regrowTick) return;
                s_regrowTick = Time.time + 1f;
                int b = N("Berkano_8");
                if (b > 0) p.Heal(1f * b, false);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltUruzBerkano.Tick", e); }
        }
    }
}
