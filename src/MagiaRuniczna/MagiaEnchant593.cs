/*
 * Implements several rune enchantment effects for the game: weapon bonuses against undead-faction
 * and wet targets, a slowing aura against hostile undead, fall protection paid from the charge of
 * equipped armour, faster taming, structure repair, lowered flight for flying enemies, and a
 * comfort bonus. Bind must run before the config-backed properties return configured values; until
 * then they fall back to the same defaults. Register adds the status effects and weapon callbacks,
 * and Apply installs the Harmony patches. Amulet state crosses the network as boolean flags in the
 * player's ZDO, written only by the owner and read from every player, while periodic work is
 * throttled by timestamps in static fields.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // ᚺ Hagalaz – mnożnik obrażeń na nieumarłych (boss 1/3 dodatku). ᛚ Laguz – premia, gdy cel jest Mokry (SEMan) albo w wodzie.
    internal static class MagiaEnchant593
    {
        /// <summary>
        /// The configured value, or 1 while unbound, is passed through MagiaRules593.FallPerMetre
        /// rather than used directly.
        /// </summary>
        internal static float FallPerMetre { get { return MagiaRules593.FallPerMetre(FallCfg != null ? FallCfg.Value : 1f); } }
        /// <summary>
        /// Returns the configured multiplier, or 3 while Bind has not run yet.
        /// </summary>
        internal static float UndeadMul { get { return UndeadCfg != null ? UndeadCfg.Value : 3f; } }
        /// <summary>
        /// Converts a percentage into a fraction after clamping to 0–100, so 25 becomes 0.25 and an
        /// out-of-range 150 becomes 1.0; the fallback equals the config default.
        /// </summary>
        internal static float WetBonus { get { return WetCfg != null ? Mathf.Clamp(WetCfg.Value, 0f, 100f) / 100f : 0.25f; } }
        /// <summary>
        /// These stay null until Bind runs, which is why each property above checks them before
        /// reading Value.
        /// </summary>
        internal static ConfigEntry<float> FallCfg, UndeadCfg, WetCfg;
        internal const string UndeadSE = "MR_ChladGrobu";
        internal const string ZTame = "mr_wunjo_oswajanie";
        /// <summary>
        /// Stable hash of the slow status name; UndeadTick puts it on a HitData so Damage applies
        /// the effect registered in Register under that same name.
        /// </summary>
        internal static readonly int UndeadHash = StringExtensionMethods.GetStableHashCode(UndeadSE);
        internal static int UndeadHits, WetHits, UndeadSlowed, FallPaid, Tames;
        /// <summary>
        /// LastFallCut starts at -1, which distinguishes "FallPay never ran" from a real cut of 0;
        /// the other two start at 0.
        /// </summary>
        internal static float LastFallCost, LastFallPaid, LastFallCut = -1f;

        /// <summary>
        /// All three entries share one section, are admin-only and are range-limited by
        /// AcceptableValueRange, so the property getters see values inside those ranges.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            FallCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "RaidhoZbrojaLadowanieYNaMetrV1", 1f,
                new ConfigDescription("0.40.593 (Zenon 18:50): zbroja Raidho – Miękkie lądowanie zawsze płaci: ile energii " +
                    "(Y z ładunku zbroi; w trybie eitru – ładunek) za każdy metr upadku ponad 4 m. Bez pełnej opłaty ochrona jest proporcjonalnie mniejsza. Domyślnie 1.",
                    new AcceptableValueRange<float>(0f, 20f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            UndeadCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "HagalazBronNieumarliMnoznikV1", 3f,
                new ConfigDescription("0.40.593: broń Hagalaz – mnożnik obrażeń przeciw nieumarłym (frakcja Undead: draugry, szkielety, duchy, upiory). " +
                    "Domyślnie 3 (= +200%, sumowane z Ansuz/Mannaz; boss 1/3 dodatku).",
                    new AcceptableValueRange<float>(1f, 10f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            WetCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "LaguzBronMokryProcentV1", 25f,
                new ConfigDescription("0.40.593: broń Laguz – o ile procent więcej obrażeń, gdy cel jest Mokry albo stoi w wodzie (broń nie moczy celu; boss 1/3). " +
                    "Domyślnie 25.", new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        internal static void Register()
        {
            try
            {
                // The slow lasts 2 s, but UndeadTick reapplies it every second, so a target inside
                // the aura stays slowed without gaps.
                var se = ScriptableObject.CreateInstance<MrIsazChill>();
                se.name = UndeadSE;
                se.m_name = "Chłód grobu";
                se.m_tooltip = "Porusza się i atakuje o 20% wolniej.";
                se.m_ttl = 2f;
                se.m_speedModifier = -0.2f;
                se.m_anim = 0.8f;
                Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant593.Register", e); }
            // These calls sit outside the try, so the weapon callbacks are still registered if
            // creating the status effect throws.
            MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Dance, HagalazHit);
            MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Laguz, LaguzHit);
        }

        // Undead = frakcja Character.Faction.Undead.
        internal static bool Undead(Character c) { return c != null && c.m_faction == Character.Faction.Undead; }
        /// <summary>
        /// Standing in water counts as wet on its own; the SEMan lookup runs only when the
        /// character is not in water.
        /// </summary>
        internal static bool Wet(Character c)
        {
            if (c == null) return false;
            if (c.InWater()) return true;
            SEMan sem = c.GetSEMan();
            return sem != null && sem.HaveStatusEffect(SEMan.s_statusEffectWet);
        }

        /// <summary>
        /// The boss flag is passed to UndeadAdd, and a non-positive result means no bonus; the
        /// bonus is combined with Ansuz's LastMarkAdd through StackMul before Boost, and the
        /// counter only grows when Boost reports success.
        /// </summary>
        internal static bool HagalazHit(Player p, Character t, HitData h)
        {
            float add = MagiaRules593.UndeadAdd(Undead(t), UndeadMul, t != null && t.IsBoss());
            if (add <= 0f || !MagiaEnchantWeapons.Boost(h, MagiaRules593.StackMul(MagiaEnchantAnsuz.LastMarkAdd, add))) return false;
            UndeadHits++;
            return true;
        }

        /// <summary>
        /// Same flow as HagalazHit, with the wet test and the clamped WetBonus in place of the
        /// undead test and multiplier.
        /// </summary>
        internal static bool LaguzHit(Player p, Character t, HitData h)
        {
            float add = MagiaRules593.WetAdd(Wet(t), WetBonus, t != null && t.IsBoss());
            if (add <= 0f || !MagiaEnchantWeapons.Boost(h, MagiaRules593.StackMul(MagiaEnchantAnsuz.LastMarkAdd, add))) return false;
            WetHits++;
            return true;
        }

        // Aura: spowalnia wrogich nieumarłych wokół noszącego (warunki w MagiaRules593.UndeadAuraTarget).
        private static float s_auraAt;
        /// <summary>
        /// s_needAt and s_need cache the last UndeadNeed answer for half a second, shared across
        /// calls rather than stored per player.
        /// </summary>
        private static float s_needAt;
        private static bool s_need;
        /// <summary>
        /// Excludes null and the wearer, then defers the rest to UndeadAuraTarget; the distance is
        /// passed squared, so no square root is taken.
        /// </summary>
        private static bool AuraTarget(Player wearer, Character ch, Vector3 pos)
        {
            return ch != null && ch != wearer && MagiaRules593.UndeadAuraTarget(Undead(ch), ch is Player, ch.IsDead(), ch.IsTamed(), BaseAI.IsEnemy(wearer, ch), (ch.transform.position - pos).sqrMagnitude);
        }
        /// <summary>
        /// Within 0.5 s of the last scan it returns the cached answer; otherwise it rescans and
        /// stops at the first valid target.
        /// </summary>
        internal static bool UndeadNeed(Player p)
        {
            if (p == null) return false;
            if (Time.time < s_needAt) return s_need;
            s_needAt = Time.time + 0.5f;
            s_need = false;
            Vector3 pos = p.transform.position;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++) if (AuraTarget(p, all[i], pos)) { s_need = true; break; }
            return s_need;
        }
        /// <summary>
        /// Runs at most once per second; each target gets a fresh HitData with no damage values
        /// set, carrying only the status hash and the wearer as attacker, so Damage delivers the
        /// slow.
        /// </summary>
        internal static void UndeadTick(Player wearer, float now)
        {
            if (wearer == null || now < s_auraAt) return;
            s_auraAt = now + 1f;
            Vector3 pos = wearer.transform.position;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character ch = all[i];
                if (!AuraTarget(wearer, ch, pos)) continue;
                HitData h = new HitData();
                h.m_point = ch.GetCenterPoint();
                h.m_dir = (ch.transform.position - pos).normalized;
                h.m_statusEffectHash = UndeadHash;
                h.SetAttacker(wearer);
                ch.Damage(h);
                UndeadSlowed++;
            }
        }

        // Miękkie lądowanie: koszt z MagiaRules593.FallCost; energia pobierana kolejno z założonych zbroi Raidho, aż koszt zostanie pokryty.
        internal static float FallPay(Player p, float height, float cut)
        {
            // cost is computed before the try, so FallCut below always has a cost even if the
            // equipment scan throws.
            float cost = MagiaRules593.FallCost(height, FallPerMetre), paid = 0f;
            try
            {
                if (cost > 0f && p != null && p.GetInventory() != null)
                {
                    List<ItemDrop.ItemData> eq = p.GetInventory().GetEquippedItems();
                    // The loop stops as soon as paid reaches cost, so later armour pieces keep
                    // their charge.
                    for (int ei = 0; ei < eq.Count && paid < cost; ei++)
                    {
                        ItemDrop.ItemData it = eq[ei];
                        // Only items with Scope 2 and RuneOf 9 that are Lit, and whose level
                        // definition is the soft-landing one, contribute.
                        if (it == null || MagiaEnchant.Scope(it) != 2 || MagiaEnchant.RuneOf(it) != 9 || !MagiaEnchant.Lit(it)) continue;
                        var lvl = MagiaEnchantLevels.DefOf(it);
                        if (lvl == null || lvl.Id != "raidho.zbroja.miekkie_ladowanie") continue;
                        float chg = MagiaEnchant.ChargeOf(it);
                        // Example: with cost 6, a first armour holding 4 gives 4 (paid 4) and a
                        // second holding 10 gives 2, leaving it with 8.
                        float take = Mathf.Min(chg, cost - paid);
                        if (take <= 0f) continue;
                        MagiaEnchant.SetCharge(it, chg - take);
                        paid += take;
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant593.FallPay", e); }
            // If the scan threw partway through, charge already deducted stays spent and FallCut
            // scales protection by whatever was paid.
            float after = MagiaRules593.FallCut(cut, paid, cost);
            LastFallCost = cost;
            LastFallPaid = paid;
            LastFallCut = after;
            // This counts calls, including zero-cost falls.
            FallPaid++;
            // The 0.001 tolerance keeps float rounding from raising the shortage message when
            // payment is effectively complete.
            if (p != null && cost > 0f && paid < cost - 0.001f)
                p.Message(MessageHud.MessageType.TopLeft, "Miękkie lądowanie: za mało energii w zbroi Raidho (" + paid.ToString("0.#") + " z " + cost.ToString("0.#") + MagiaEnchantPolicy.Unit.Trim() + ") – ochrona " + Mathf.RoundToInt(after * 100f) + "% zamiast " + Mathf.RoundToInt(cut * 100f) + "%");
            return after;
        }

        // Oswajanie: gracz z amuletem Wunjo publikuje flagę w swoim ZDO; Tameable z takim graczem w zasięgu m_tamingSpeedMultiplierRange oswaja się szybciej.
        internal static void TamePublish(Player lp, bool on)
        {
            // Skips the write when the same state was already published for the same player; a
            // different player object forces a republish.
            if (lp == null || (on == s_tamePub && lp == s_tameFor)) return;
            try
            {
                ZNetView z = lp.GetComponent<ZNetView>();
                // Only the owner may write its ZDO, and the cached state is left unchanged on this
                // early return, so the next call tries again.
                if (z == null || !z.IsValid() || !z.IsOwner()) return;
                z.GetZDO().Set(ZTame, on);
                s_tamePub = on;
                s_tameFor = lp;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant593.TamePublish", e); }
        }

        /// <summary>
        /// Reused buffer, cleared on each WunjoNear call, so range queries do not allocate a new
        /// list.
        /// </summary>
        private static readonly List<Player> s_near = new List<Player>();
        /// <summary>
        /// True when any player within range has the taming flag set in their ZDO; the read
        /// defaults to false for players who never published.
        /// </summary>
        internal static bool WunjoNear(Vector3 pos, float range)
        {
            s_near.Clear();
            Player.GetPlayersInRange(pos, range, s_near);
            for (int i = 0; i < s_near.Count; i++)
            {
                ZNetView z = s_near[i] != null ? s_near[i].GetComponent<ZNetView>() : null;
                if (z != null && z.IsValid() && z.GetZDO().GetBool(ZTame, false)) return true;
            }
            return false;
        }
        private static bool s_tamePub;
        private static Player s_tameFor;

        internal static void Apply(Harmony h)
        {
            try
            {
                // The method is looked up by name; if it is missing, a single warning is logged
                // and taming runs at its normal speed.
                var da = AccessTools.Method(typeof(Tameable), "DecreaseRemainingTime");
                if (da != null) h.Patch(da, prefix: new HarmonyMethod(typeof(MagiaEnchant593), nameof(TamePrefix)));
                else MagiaLog.Once("wunjo-oswajanie", "Amulet Wunjo: brak Tameable.DecreaseRemainingTime – oswajanie bez przyspieszenia", BepInEx.Logging.LogLevel.Warning);
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant593.Apply", e); }
        }

        /// <summary>
        /// As a prefix it rewrites the ref time argument before the original runs; non-positive
        /// steps and tames without a flagged player in m_tamingSpeedMultiplierRange are left
        /// untouched.
        /// </summary>
        private static void TamePrefix(Tameable __instance, ref float time)
        {
            try
            {
                if (__instance == null || time <= 0f || !WunjoNear(__instance.transform.position, __instance.m_tamingSpeedMultiplierRange)) return;
                time = MagiaRules593.TameStep(time, true);
                Tames++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant593.TamePrefix", e); }
        }
    }

    // ᛏ Tiwaz – latający wrogowie lecą niżej i wolniej; ᛜ Ingwaz – naprawa budowli i dodatek komfortu. Flagi amuletów publikowane w ZDO gracza.
    internal static class MagiaEnchant594
    {
        internal const string FlySE = "MR_TiwazNizej";
        /// <summary>
        /// Must match the name given to the MrTiwazLow instance in Register, since FlyTick adds the
        /// effect by this hash.
        /// </summary>
        internal static readonly int FlyHash = StringExtensionMethods.GetStableHashCode(FlySE);
        internal static int Repaired, Grounded, ComfortAdded;
        /// <summary>
        /// s_flyPub and s_flyFor cache the last published fly flag, the same way TamePublish caches
        /// its own.
        /// </summary>
        private static bool s_flyPub;
        private static Player s_flyFor;
        private static readonly List<Player> s_rep = new List<Player>(4), s_fly = new List<Player>(4);
        /// <summary>
        /// Separate one-second timers for repair and flight, both driven by Frame.
        /// </summary>
        private static float s_repAt, s_flyAt;

        internal static void Register()
        {
            try
            {
                // Its 3 s lifetime outlasts the 1 s FlyTick interval, so enemies near a flagged
                // player keep the effect continuously.
                var se = ScriptableObject.CreateInstance<MrTiwazLow>();
                se.name = FlySE;
                se.m_name = "Przygięty lot";
                se.m_tooltip = "Lata o połowę niżej i o 30% wolniej.";
                se.m_ttl = 3f;
                Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant594.Register", e); }
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                // The overload is chosen by its (bool, Vector3) parameter types; if it is absent,
                // comfort is left unchanged and a warning is logged once.
                var ca = AccessTools.Method(typeof(SE_Rested), "CalculateComfortLevel", new[] { typeof(bool), typeof(Vector3) });
                if (ca != null) h.Patch(ca, postfix: new HarmonyMethod(typeof(MagiaEnchant594), nameof(ComfortPost)));
                else MagiaLog.Once("ingwaz-komfort", "Amulet Ingwaz: brak SE_Rested.CalculateComfortLevel – komfort bez dodatku", BepInEx.Logging.LogLevel.Warning);
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant594.Apply", e); }
        }

        // Komfort: dodatek tylko dla lokalnego gracza z amuletem, gdy komfort liczony jest w jego pozycji.
        private static void ComfortPost(Vector3 position, ref int __result)
        {
            try
            {
                Player lp = Player.m_localPlayer;
                // 0.25 is a squared distance, so only calculations within 0.5 m of the local
                // player's position receive the bonus.
                if (lp == null || !MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.Comfort2) || (lp.transform.position - position).sqrMagnitude > 0.25f) return;
                __result = MagiaRules594.Comfort(__result, true);
                ComfortAdded++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant594.ComfortPost", e); }
        }

        /// <summary>
        /// Same caching and owner-only logic as TamePublish; the key literal must match the one
        /// FlyTick passes to Flagged.
        /// </summary>
        internal static void FlyPublish(Player lp, bool on)
        {
            if (lp == null || (on == s_flyPub && lp == s_flyFor)) return;
            try
            {
                ZNetView z = lp.GetComponent<ZNetView>();
                if (z == null || !z.IsValid() || !z.IsOwner()) return;
                z.GetZDO().Set("mr_amulet_tiwaz_lot", on);
                s_flyPub = on;
                s_flyFor = lp;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant594.FlyPublish", e); }
        }

        /// <summary>
        /// Rebuilds the list from every live player whose ZDO has the given flag set; dead players
        /// are skipped.
        /// </summary>
        private static void Flagged(List<Player> l, string key)
        {
            l.Clear();
            List<Player> pl = Player.GetAllPlayers();
            for (int i = 0; i < pl.Count; i++)
            {
                Player p = pl[i];
                if (p == null || p.IsDead()) continue;
                ZNetView z = p.GetComponent<ZNetView>();
                if (z != null && z.IsValid() && z.GetZDO() != null && z.GetZDO().GetBool(key, false)) l.Add(p);
            }
        }

        /// <summary>
        /// Each tick has its own try, so an exception in repair neither skips flight lowering nor
        /// delays its timer.
        /// </summary>
        internal static void Frame(float now)
        {
            if (now >= s_repAt)
            {
                s_repAt = now + 1f;
                try { RepairTick(); } catch (Exception e) { MagiaLog.Site("MagiaEnchant594.Repair", e); }
            }
            if (now >= s_flyAt)
            {
                s_flyAt = now + 1f;
                try { FlyTick(); } catch (Exception e) { MagiaLog.Site("MagiaEnchant594.Fly", e); }
            }
        }

        // Naprawa: elementy budowli (Piece) do 10 m od gracza z amuletem Ingwaz odzyskują zdrowie, tylko u właściciela ZDO (warunki w MagiaRules594).
        private static void RepairTick()
        {
            Flagged(s_rep, "mr_amulet_ingwaz");
            if (s_rep.Count == 0) return;
            List<WearNTear> ws = WearNTear.GetAllInstances();
            for (int i = 0; i < ws.Count; i++)
            {
                WearNTear w = ws[i];
                if (w == null) continue;
                Vector3 pos = w.transform.position;
                float best = float.MaxValue;
                // Keeps the squared distance to the nearest flagged player; 10 f * 10 f below is a
                // 10 m radius in squared units.
                foreach (Player p in s_rep) best = Mathf.Min(best, (p.transform.position - pos).sqrMagnitude);
                if (best > 10f * 10f) continue;
                ZNetView z = w.GetComponent<ZNetView>();
                if (z == null || !z.IsValid() || z.GetZDO() == null) continue;
                ZDO d = z.GetZDO();
                // Current health is read from the ZDO, and a piece that has never recorded health
                // is treated as having m_health.
                float cur = d.GetFloat(ZDOVars.s_health, w.m_health);
                if (!MagiaRules594.RepairTarget(z.IsOwner(), w.GetComponent<Piece>() != null, cur, w.m_health, best)) continue;
                // The step passes 1f to RepairStep on each one-second tick; the result is stored
                // in the ZDO and broadcast so every client updates its piece.
                float hp = MagiaRules594.RepairStep(cur, w.m_health, 1f);
                d.Set(ZDOVars.s_health, hp);
                z.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", new object[] { hp });
                Repaired++;
            }
        }

        // Obniżenie lotu: latający wrogowie (nie gracze, u właściciela ZDO) w pobliżu gracza z amuletem Tiwaz dostają status MR_TiwazNizej.
        private static void FlyTick()
        {
            Flagged(s_fly, "mr_amulet_tiwaz_lot");
            if (s_fly.Count == 0) return;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                // Non-flying characters and players are rejected here, which is why FlyTarget
                // below receives true and false for those two tests.
                if (c == null || !c.IsFlying() || c.IsPlayer()) continue;
                ZNetView z = c.GetComponent<ZNetView>();
                if (z == null || !z.IsValid() || !z.IsOwner()) continue;
                // The first flagged player that qualifies applies the effect, and the break means
                // each enemy gets it at most once per tick.
                for (int j = 0; j < s_fly.Count; j++)
                    if (MagiaRules594.FlyTarget(true, false, c.IsDead(), c.IsTamed(), c.IsBoss(), BaseAI.IsEnemy(s_fly[j], c), (c.transform.position - s_fly[j].transform.position).sqrMagnitude))
                    {
                        SEMan sem = c.GetSEMan();
                        if (sem == null) break;
                        sem.AddStatusEffect(FlyHash, true, 0, 0f, -1);
                        Grounded++;
                        break;
                    }
            }
        }
    }

    // Status Tiwaz: obniża wysokość i prędkość lotu, a po zakończeniu przywraca pierwotne wartości.
    public class MrTiwazLow : SE_Stats
    {
        /// <summary>
        /// Original flight speeds and altitudes, restored in Stop.
        /// </summary>
        private float m_slow0, m_fast0, m_min0, m_max0;
        private BaseAI m_ai;
        /// <summary>
        /// Prevents a second Setup from capturing already-lowered values as originals.
        /// </summary>
        private bool m_set;
        public override void Setup(Character character)
        {
            base.Setup(character);
            try
            {
                // base.Setup runs first; on a repeat call it returns before touching anything, so
                // the values are lowered only once.
                if (character == null || m_set) return;
                m_slow0 = character.m_flySlowSpeed;
                m_fast0 = character.m_flyFastSpeed;
                character.m_flySlowSpeed = MagiaRules594.FlySpeed(m_slow0);
                character.m_flyFastSpeed = MagiaRules594.FlySpeed(m_fast0);
                // Altitude limits live on the BaseAI, so a character without one only has its
                // speeds changed.
                m_ai = character.GetBaseAI();
                if (m_ai != null)
                {
                    m_min0 = m_ai.m_flyAltitudeMin;
                    m_max0 = m_ai.m_flyAltitudeMax;
                    m_ai.m_flyAltitudeMin = MagiaRules594.FlyAltitude(m_min0);
                    m_ai.m_flyAltitudeMax = MagiaRules594.FlyAltitude(m_max0);
                }
                m_set = true;
            }
            catch (Exception e) { MagiaLog.Site("MrTiwazLow.Setup", e); }
        }
        /// <summary>
        /// Restores the saved values only if Setup completed, clears m_set in any case, and then
        /// calls base.Stop after the restore.
        /// </summary>
        public override void Stop()
        {
            try
            {
                if (m_set && m_character != null)
                {
                    m_character.m_flySlowSpeed = m_slow0;
                    m_character.m_flyFastSpeed = m_fast0;
                    if (m_ai != null)
                    {
                        m_ai.m_flyAltitudeMin = m_min0;
                        m_ai.m_flyAltitudeMax = m_max0;
                    }
                }
                m_set = false;
            }
            catch (Exception e) { MagiaLog.Site("MrTiwazLow.Stop", e); }
            base.Stop();
        }
    }
}
