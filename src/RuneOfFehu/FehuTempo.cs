/*
 * Speeds up smelters, fermenters and sap collectors while the local player aims the Fehu beam at
 * one that is working. Tick pays eitr per call, scaled by Time.deltaTime, and pings the station.
 * Its network owner, reached directly or through a routed RPC, marks the station's ZDOID for 0.55
 * s. ApplyBoosts runs on the owner and pushes each marked station's timer forward by elapsed time
 * times (multiplier − 1). The Q overdrive path repeats this with its own RPC, maps, ribbon and
 * payment flow. Smelter internals are bound once by reflection in Bind, while the other station
 * types look up their members on every call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfFehu
{
    /// <summary>
    /// Tempo pracy. Fehu przyspiesza piec, wypalarkę, kołowrotek, kadź i zbieracz soku. Przytrzymane Q uruchamia wymuszoną pracę,
    /// dopóki Q nie zostanie puszczone.
    /// </summary>
    internal static class FehuTempo
    {
        /// <summary>
        /// Used as the routed RPC name, and also as the ribbon key for both the local beam and the
        /// beam streamed to peers.
        /// </summary>
        private const string Rpc = "FehuTempo";
        private const string Hint = "Fehu.tempo";
        private static readonly MagiaBeam.Ribbon s_ribbon = new MagiaBeam.Ribbon();
        /// <summary>
        /// Maps a station to the time its boost window ends. Mark refreshes it, and ApplyBoosts
        /// drops the entry once it is past.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> s_until = new Dictionary<ZDOID, float>(16);
        /// <summary>
        /// Holds the last time ApplyBoosts processed each station, so the next pass can work out
        /// how much real time to add.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> s_seen = new Dictionary<ZDOID, float>(16);
        /// <summary>
        /// Per-station ping gate that holds the earliest time the next ping may be sent.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> s_ping = new Dictionary<ZDOID, float>(16);
        /// <summary>
        /// The same ids as the keys of s_until, kept as a list so ApplyBoosts can walk it backwards
        /// and remove entries.
        /// </summary>
        private static readonly List<ZDOID> s_ids = new List<ZDOID>(8);
        /// <summary>
        /// Once s_dry is set by an energy failure, Tick does nothing until Hide clears it.
        /// </summary>
        private static bool s_rpc, s_dry;
        /// <summary>
        /// Times before which the "stream broke" and "not allowed here" messages may not be shown
        /// again.
        /// </summary>
        private static float s_told, s_ward;

        /// <summary>
        /// Filled by Bind. The helpers below treat a null member as "return the default".
        /// </summary>
        private static MethodInfo s_getFuel, s_setFuel, s_getOre, s_getBake, s_setBake;
        private static FieldInfo s_mill, s_sec, s_fuelPer, s_maxOre, s_roofNeed, s_roofHave, s_smoke;
        /// <summary>
        /// Bind runs at most once. After it fails it is never retried, and every smelter is then
        /// reported as idle.
        /// </summary>
        private static bool s_bound, s_bindFailed;

        /// <summary>
        /// Runs on every client but acts only on stations whose ZNetView this client owns, because
        /// only the owner writes their ZDO state.
        /// </summary>
        internal static void ApplyBoosts()
        {
            if (s_ids.Count == 0 || ZNetScene.instance == null) return;
            float target = RuneOfFehuPlugin.TempoMultiplier();
            // Example: a multiplier of 3 gives fullExtra 2, so each second of marked time adds two
            // more seconds of work.
            float fullExtra = Mathf.Max(0f, target - 1f);
            if (fullExtra <= 0.001f) return;
            for (int k = s_ids.Count - 1; k >= 0; k--)
            {
                ZDOID id = s_ids[k];
                // An expired or unknown id is removed from all four collections together, which
                // keeps the list and the maps in step.
                if (!s_until.TryGetValue(id, out float until) || Time.time > until)
                {
                    s_ids.RemoveAt(k); s_until.Remove(id); s_seen.Remove(id); s_ping.Remove(id);
                    continue;
                }

                // On the first visit prev equals now, so keep is 0 and the boost starts on the
                // next pass. The clamp to 1 s stops a long pause from being paid out all at once.
                float prev = s_seen.TryGetValue(id, out float last) ? last : Time.time;
                s_seen[id] = Time.time;
                float keep = Mathf.Clamp(Time.time - prev, 0f, 1f);
                if (keep <= 0.0001f) continue;

                GameObject go = null;
                try { go = ZNetScene.instance.FindInstance(id); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.ApplyBoosts#1", e); }
                if (go == null) continue;
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;

                float fs = MagiaSynergy.FehuKenazTempoFactor(go.transform.position);
                // A factor of exactly 1 means no Kenaz synergy applies. Example: keep 0.02 s with
                // target 3 gives extra 0.04 s. Any other factor is handed to the synergy rule.
                float extra = fs == 1f ? keep * fullExtra : keep * MagiaFehuKenazTempoRules.Extra(target, fs);

                // The smelter can sit on the found object itself or on one of its children.
                Smelter sm = go.GetComponent<Smelter>() ?? go.GetComponentInChildren<Smelter>();
                if (sm != null) BoostSmelter(sm, extra);

                Fermenter fm = go.GetComponent<Fermenter>();
                if (fm != null) BoostFermenter(fm, extra);

                SapCollector sap = go.GetComponent<SapCollector>();
                if (sap != null) BoostSap(sap, extra);
            }
        }

        /// <summary>
        /// A smelter counts as working only if it has a product time, has a roof when one is
        /// required, is not smoke-blocked, has wind power, has queued ore when it takes ore, and
        /// has fuel. It also counts as working without fuel if a coal-fed work circle can pay
        /// instead.
        /// </summary>
        private static bool SmelterBusy(Smelter s)
        {
            Bind();
            if (!s_bound || s == null) return false;
            // A product time of 0.05 or less fails this check. This also covers the case where the
            // field could not be read and Num returned 0.
            if (Num(s_sec, s) <= 0.05f) return false;
            if (Flag(s_roofNeed, s) && !Flag(s_roofHave, s)) return false;
            if (Flag(s_smoke, s)) return false;
            if (WindPower(s) <= 0.01f) return false;
            // A max ore of 0 means the smelter takes no ore, so an empty queue does not stop it.
            if (Int(s_maxOre, s) != 0 && string.IsNullOrEmpty(Ore(s))) return false;
            if (s.m_maxFuel > 0 && Fuel(s) <= 0.05f && !CircleCanFeed(s)) return false;
            return true;
        }

        /// <summary>
        /// Adds bonus seconds, scaled by wind power, to the smelter's bake timer. The amount is
        /// capped to stay 0.02 below the product time, so the game itself finishes each product.
        /// Example: sec 30, bake 29.9, eff 0.5 gives cap 0.1 and add 0.08.
        /// </summary>
        private static void BoostSmelter(Smelter s, float bonus)
        {
            if (!SmelterBusy(s) || bonus <= 0.001f) return;
            ZNetView nv = View(s);
            if (nv == null || !nv.IsOwner()) return;

            float sec = Num(s_sec, s);
            float wind = WindPower(s);
            float eff = bonus * wind;
            float bake = Bake(s);
            float cap = sec - bake;
            // At this point the product is within 0.02 s of finishing and there is nothing left to
            // add.
            if (cap <= 0.02f) return;
            float add = Mathf.Min(eff, cap - 0.02f);
            if (add <= 0.001f) return;

            if (s.m_maxFuel > 0)
            {
                // Fuel is charged in proportion to the work added. Example: add 0.5 s with 2 fuel
                // per product and 30 s per product gives use 0.0333.
                float use = add * Num(s_fuelPer, s) / sec;
                float have = Fuel(s);
                // The small tolerance stops float rounding from sending an exactly-sufficient fuel
                // level to the eitr circle.
                if (have + 0.0001f < use)
                {
                    // When there is not enough fuel, the work circle pays in eitr. If that payment
                    // fails, the bake timer is left unchanged.
                    if (!PayCircle(s, use)) return;
                }
                else
                {
                    // The fuel is not lowered below 0.05 here.
                    try { s_setFuel.Invoke(s, new object[] { Mathf.Max(0.05f, have - use) }); }
                    catch (Exception e1) { MagiaRuniczna.MagiaLog.Site("FehuTempo.L366", e1); return; }
                }
            }

            try { s_setBake.Invoke(s, new object[] { bake + add }); }
            catch (Exception e2) { MagiaRuniczna.MagiaLog.Site("FehuTempo.BoostSmelter#1", e2); }
        }

        /// <summary>
        /// Only coal-fuelled smelters inside a work zone holding more than 0.05 poured eitr
        /// qualify.
        /// </summary>
        private static bool CircleCanFeed(Smelter s)
        {
            if (!FehuSmelterPatch.IsCoalFueled(s)) return false;
            var z = WorkZone.FindCovering(s.transform.position, out _);
            return z != null && z.PouredEitr > 0.05f;
        }

        /// <summary>
        /// The eitr price is EitrPerCoalFor(zone level) times the fuel used, cut by 20% when the
        /// Kenaz discount applies at the zone centre. Example: 10 per coal with 0.5 fuel costs 5,
        /// or 4 with the discount.
        /// </summary>
        private static bool PayCircle(Smelter s, float fuelUse)
        {
            if (!FehuSmelterPatch.IsCoalFueled(s) || fuelUse <= 0.0001f) return false;
            var z = WorkZone.FindCovering(s.transform.position, out int lv);
            if (z == null) return false;
            float need = RuneOfFehuPlugin.EitrPerCoalFor(lv) * fuelUse;
            try { if (MagiaRuniczna.MagiaSynergy.FehuKenazDiscount(z.GroundCenter)) need *= 0.8f; }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.PayCircle#1", e); }
            return z.TrySpendEitr(need, "przyspieszanie stanowiska");
        }

        /// <summary>
        /// The status is compared by its enum name. Any failure in the lookup or the call counts as
        /// not working.
        /// </summary>
        private static bool FermenterBusy(Fermenter f)
        {
            try
            {
                var m = AccessTools.Method(typeof(Fermenter), "GetStatus");
                object st = m?.Invoke(f, null);
                return st != null && st.ToString() == "Fermenting";
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.L401", e); return false; }
        }

        /// <summary>
        /// Pushes the stored fermentation start time back by the bonus seconds, so any elapsed time
        /// measured from it grows by that much. Example: 100 s elapsed of 2400 becomes 100.04 s
        /// after a 0.04 s bonus.
        /// </summary>
        private static void BoostFermenter(Fermenter f, float bonus)
        {
            if (bonus <= 0.001f || !FermenterBusy(f)) return;
            ZNetView nv = View(f);
            if (nv == null || !nv.IsOwner() || nv.GetZDO() == null) return;
            var z = nv.GetZDO();
            long start = z.GetLong(ZDOVars.s_startTime, 0L);
            // A zero start time means nothing is fermenting, so there is nothing to move.
            if (start == 0L || ZNet.instance == null) return;

            float total = 0f;
            try
            {
                var df = AccessTools.Field(typeof(Fermenter), "m_fermentationDuration");
                if (df != null) total = Convert.ToSingle(df.GetValue(f));
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.BoostFermenter#1", e); }
            // If the duration could not be read, total stays 0 and the method returns here.
            if (total <= 1f) return;

            double elapsed = (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
            // Fermentation that has already finished, or whose start time is still in the future,
            // is left alone.
            if (elapsed < 0 || elapsed >= total) return;

            var newStart = new DateTime(start).AddSeconds(-bonus);
            z.Set(ZDOVars.s_startTime, newStart.Ticks);
        }

        /// <summary>
        /// A collector counts as working only while its level is below the maximum and, when the
        /// field exists, it still has a root.
        /// </summary>
        private static bool SapBusy(SapCollector sap)
        {
            try
            {
                var glv = AccessTools.Method(typeof(SapCollector), "GetLevel");
                var mx = AccessTools.Field(typeof(SapCollector), "m_maxLevel");
                var root = AccessTools.Field(typeof(SapCollector), "m_root");
                if (glv == null || mx == null) return false;
                int cur = Convert.ToInt32(glv.Invoke(sap, null));
                int max = Convert.ToInt32(mx.GetValue(sap));
                if (cur >= max) return false;
                if (root != null && root.GetValue(sap) == null) return false;
                return true;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.L440", e); return false; }
        }

        /// <summary>
        /// Adds the bonus seconds straight to the float stored under s_product in the ZDO.
        /// </summary>
        private static void BoostSap(SapCollector sap, float bonus)
        {
            if (bonus <= 0.001f || !SapBusy(sap)) return;
            ZNetView nv = View(sap);
            if (nv == null || !nv.IsOwner() || nv.GetZDO() == null) return;

            float per = 1f;
            try
            {
                var pf = AccessTools.Field(typeof(SapCollector), "m_secPerUnit");
                if (pf != null) per = Convert.ToSingle(pf.GetValue(sap));
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.BoostSap#1", e); }
            // The per-unit time is used only to return early when it is 0.05 or less.
            if (per <= 0.05f) return;

            float cur = nv.GetZDO().GetFloat(ZDOVars.s_product, 0f);
            float next = cur + bonus;
            nv.GetZDO().Set(ZDOVars.s_product, next);
        }

        /// <summary>
        /// Prefers the component's own m_nview field and falls back to a ZNetView on the same
        /// object if the field is missing or null.
        /// </summary>
        private static ZNetView View(Component c)
        {
            if (c == null) return null;
            try
            {
                var f = AccessTools.Field(c.GetType(), "m_nview");
                if (f != null) return f.GetValue(c) as ZNetView;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.View#1", e); }
            return c.GetComponent<ZNetView>();
        }

        /// <summary>
        /// Returns 1 when there is no windmill or it has no power method, so smelters without wind
        /// get the full boost. Otherwise the windmill's output scales the boost, and an output of
        /// 0.01 or less marks the smelter idle.
        /// </summary>
        private static float WindPower(Smelter s)
        {
            if (s_mill == null) return 1f;
            object mill = null;
            try { mill = s_mill.GetValue(s); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.WindPower#1", e); }
            if (mill == null) return 1f;
            try
            {
                var m = AccessTools.Method(mill.GetType(), "GetPowerOutput");
                if (m == null) return 1f;
                return Convert.ToSingle(m.Invoke(mill, null));
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.L484", e); return 1f; }
        }

        /// <summary>
        /// Each reflected getter returns 0 or an empty string when it is unbound or throws, and the
        /// busy checks read those values as idle.
        /// </summary>
        private static float Fuel(Smelter s)
        {
            try { if (s_getFuel != null) return (float)s_getFuel.Invoke(s, null); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.Fuel#1", e); }
            return 0f;
        }
        private static string Ore(Smelter s)
        {
            try { if (s_getOre != null) return s_getOre.Invoke(s, null) as string ?? ""; } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.Ore#1", e); }
            return "";
        }
        private static float Bake(Smelter s)
        {
            try { if (s_getBake != null) return (float)s_getBake.Invoke(s, null); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.Bake#1", e); }
            return 0f;
        }
        /// <summary>
        /// Num, Int and Flag read a reflected field with the same fallback: a zero or false default
        /// when the field is null or the read fails.
        /// </summary>
        private static float Num(FieldInfo f, object o)
        {
            try { if (f != null) return Convert.ToSingle(f.GetValue(o)); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.Num#1", e); }
            return 0f;
        }
        private static int Int(FieldInfo f, object o)
        {
            try { if (f != null) return Convert.ToInt32(f.GetValue(o)); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.Int#1", e); }
            return 0;
        }
        private static bool Flag(FieldInfo f, object o)
        {
            try { if (f != null) return (bool)f.GetValue(o); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.Flag#1", e); }
            return false;
        }

        /// <summary>
        /// Runs once per call for the held tempo beam. The steps are: register the RPC, aim, check
        /// that the station works, check build access, pay, draw and ping. Each early exit hides
        /// the ribbon and shows a hint instead.
        /// </summary>
        internal static void Tick(Player p, int level)
        {
            // After the stream breaks for lack of energy, Tick stays off until Hide resets s_dry.
            if (p == null || s_dry) return;
            EnsureRpc();

            if (!Aim(p, level, out var hit, out var station, out var ray))
            {
                s_ribbon.Hide();
                MagiaHintHud.Set(Hint, "<color=#E0A060>Wskaż piec, wypalarkę, kadź albo inne przetwarzanie.  •  E stawia krąg</color>", 36.0f);
                return;
            }

            string nm = PolishName(station);
            float perSec = RuneOfFehuPlugin.TempoEitrPerSec();
            float mult = RuneOfFehuPlugin.TempoMultiplier();
            float kenazFactor = MagiaSynergy.FehuKenazTempoFactor(StationPos(station));
            // The Kenaz factor changes both the cost and the shown multiplier. The owner
            // recomputes the same factor on its own side in ApplyBoosts.
            perSec = MagiaFehuKenazTempoRules.Rate(perSec, kenazFactor);
            mult = MagiaFehuKenazTempoRules.Mult(mult, kenazFactor);
            if (!Busy(station))
            {
                s_ribbon.Hide();
                MagiaHintHud.Set(Hint, "<color=#E0A060>" + nm + " teraz nie pracuje.  •  E stawia krąg</color>", 36.0f);
                return;
            }
            bool inZone = true;
            // A failed access check counts as denied.
            try { inZone = PrivateArea.CheckAccess(station.transform.position, 0f, true, false); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.L77", e); inZone = false; }
            if (!inZone)
            {
                s_ribbon.Hide();
                MagiaHintHud.Set(Hint, "<color=#E0A060>Tu nie wolno przyspieszać pracy.</color>", 36.0f);
                if (Time.time >= s_ward) { s_ward = Time.time + 2f; p.Message(MessageHud.MessageType.Center, "Tu nie wolno przyspieszać pracy."); }
                return;
            }

            float dt = Time.deltaTime;
            // Example: 10 eitr per second over a 0.02 s frame gives need 0.2. With an energy rate
            // of 1.5, charge is 0.3, and only charge is used for the availability check.
            float need = perSec * dt;
            float charge = need;
            try
            {
                float ef = Mathf.Max(0f, MagiaEnergy.Rate());
                if (ef > 0f) charge = need * ef;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfFehu/FehuTempo.Tick#1", e); }
            bool satMode = MagiaEnergy.SatStreamFehuOn;
            float satCost = satMode ? MagiaEnergy.SatStreamCost(need) : 0f;
            // In stream mode the cost is drawn from a shared flow, and it fails if less than 99.9%
            // of the cost is granted. Otherwise the raw energy must cover charge.
            if (satMode ? (need > 0.0001f && MagiaEnergy.FlowGrant("strumien:Fehu", satCost) < satCost * 0.999f)
                        : (charge > 0.0001f && !MagiaEnergy.HaveRaw(p, charge)))
            {
                s_dry = true;
                s_ribbon.Hide();
                MagiaHintHud.Clear(Hint);
                if (Time.time >= s_told) { s_told = Time.time + 1.4f; p.Message(MessageHud.MessageType.Center, "Strumień tempa się urwał."); }
                return;
            }
            // In stream mode the flow grant already paid, so direct payment and the rune
            // statistics are skipped.
            if (need > 0.0001f && !satMode)
            {
                MagiaEnergy.Pay(p, need, EnergyUse.Channel);
                MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Fehu, need);
            }

            Draw(OnCrosshair(p, ray, hit.point), hit.point);
            // A station linked to this one through the belt is pinged too, so it also speeds up.
            Ping(station);
            try
            {
                Component stn = MagiaBeltFG.OnStream(station);
                if (stn != null) Ping(stn);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.Pas", e); }
            MagiaHintHud.Set(Hint, "<color=#E0A060>Tempo  •  " + nm + "  •  " + mult.ToString("0.#") + " razy szybciej  •  " + perSec.ToString("0") + " eitru na sekundę  •  E stawia krąg</color>", 36.0f);
        }

        /// <summary>
        /// Uses the network object's position when one exists, so the synergy check matches the
        /// object ApplyBoosts finds by id.
        /// </summary>
        private static Vector3 StationPos(Component c)
        {
            ZNetView nv = View(c);
            return nv != null ? nv.transform.position : c.transform.position;
        }

        /// <summary>
        /// Any other component type, or an exception, counts as not working.
        /// </summary>
        private static bool Busy(Component c)
        {
            try
            {
                if (c is Smelter sm) return SmelterBusy(sm);
                if (c is Fermenter fm) return FermenterBusy(fm);
                if (c is SapCollector sap) return SapBusy(sap);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.Busy#1", e); }
            return false;
        }

        /// <summary>
        /// Registers the RPC once. If ZRoutedRpc is not ready yet, the next call tries again.
        /// </summary>
        internal static void EnsureRpc()
        {
            if (s_rpc || ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.Register<long, long>(Rpc, RPC_Tempo); s_rpc = true; }
            catch (Exception ex) { MagiaLog.Once(RuneOfFehuPlugin.Log, "fehu.tempo.rpc", "Fehu nie zgłosiła tempa: " + ex.Message, LogLevel.Warning); }
        }

        /// <summary>
        /// Rebuilds the ZDOID from the user id and the id, which was sent as a long because the RPC
        /// carries two longs.
        /// </summary>
        private static void RPC_Tempo(long sender, long user, long ident)
        {
            Mark(new ZDOID(user, (uint)ident));
        }

        /// <summary>
        /// Only the bake getter, the bake setter and the product time are required. The other
        /// members may be missing, and their helpers then fall back to defaults.
        /// </summary>
        private static void Bind()
        {
            if (s_bound || s_bindFailed) return;
            try
            {
                s_getFuel = AccessTools.Method(typeof(Smelter), "GetFuel");
                s_setFuel = AccessTools.Method(typeof(Smelter), "SetFuel", new System.Type[] { typeof(float) });
                s_getOre = AccessTools.Method(typeof(Smelter), "GetQueuedOre");
                s_getBake = AccessTools.Method(typeof(Smelter), "GetBakeTimer");
                s_setBake = AccessTools.Method(typeof(Smelter), "SetBakeTimer", new System.Type[] { typeof(float) });
                s_mill = AccessTools.Field(typeof(Smelter), "m_windmill");
                s_sec = AccessTools.Field(typeof(Smelter), "m_secPerProduct");
                s_fuelPer = AccessTools.Field(typeof(Smelter), "m_fuelPerProduct");
                s_maxOre = AccessTools.Field(typeof(Smelter), "m_maxOre");
                s_roofNeed = AccessTools.Field(typeof(Smelter), "m_requiresRoof");
                s_roofHave = AccessTools.Field(typeof(Smelter), "m_haveRoof");
                s_smoke = AccessTools.Field(typeof(Smelter), "m_blockedSmoke");
                s_bound = s_getBake != null && s_setBake != null && s_sec != null;
                s_bindFailed = !s_bound;
                if (s_bindFailed) RuneOfFehuPlugin.Log.LogWarning("Fehu: brak licznika pieca. Tempo odlewni nie ruszy.");
            }
            catch (Exception ex) { s_bindFailed = true; RuneOfFehuPlugin.Log.LogWarning("Fehu: tempo pieca: " + ex.Message); }
        }

        /// <summary>
        /// Clearing s_dry lets the next Tick try to pay again after an energy failure.
        /// </summary>
        internal static void Hide()
        {
            s_dry = false; s_ribbon.Hide(); MagiaHintHud.Clear(Hint); FehuHoe.Hide();
        }

        /// <summary>
        /// Draws the local ribbon and streams the same look to peers under the same key.
        /// </summary>
        private static void Draw(Vector3 from, Vector3 to)
        {
            var look = new MagiaBeam.RibbonLook
            {
                Core = new Color(0.95f, 0.62f, 0.22f, 1f),
                Veil = new Color(0.85f, 0.45f, 0.12f, 0.45f),
                Amp = 0.04f, Freq = 3f, Speed = 4f,
                CoreWidth = 0.08f, VeilWidth = 0.16f, TipScale = 0.12f,
                Vine = false
            };
            s_ribbon.Draw(Rpc, from, to, look);
            MagiaPeerLook.Stream(Player.m_localPlayer, Rpc, from, to, look);
        }

        /// <summary>
        /// Places the beam start on the camera ray at the depth of the player's chest, clamped to
        /// at least 0.4 and to at most 0.3 short of the tip (but never below 0.5). Example: chest
        /// depth 3 with tip depth 2 gives a limit of 1.7, so s becomes 1.7.
        /// </summary>
        private static Vector3 OnCrosshair(Player p, Ray ray, Vector3 tip)
        {
            Vector3 playerChest = p.transform.position + Vector3.up * 1.15f;
            Vector3 fwd = ray.direction.sqrMagnitude > 0.01f ? ray.direction.normalized : Vector3.forward;
            float s = Vector3.Dot(playerChest - ray.origin, fwd);
            float tipZ = Vector3.Dot(tip - ray.origin, fwd);
            s = Mathf.Clamp(s, 0.4f, Mathf.Max(0.5f, tipZ - 0.3f));
            return ray.origin + fwd * s;
        }

        /// <summary>
        /// Casts from the screen centre through the game camera when there is one, and otherwise
        /// from 1.2 m up along the player's forward. The range is at least 4.
        /// </summary>
        private static bool Aim(Player p, int level, out RaycastHit hit, out Component station, out Ray ray)
        {
            hit = default; station = null;
            ray = new Ray(p.transform.position + Vector3.up * 1.2f, p.transform.forward);
            float range = 8f;
            try { range = Mathf.Max(4f, RuneOfFehuPlugin.RangeFor(level)); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.Aim#1", e); }
            Camera cam = null; GameCamera gc = GameCamera.instance;
            if (gc != null) { cam = gc.GetComponent<Camera>(); if (cam == null) cam = gc.GetComponentInChildren<Camera>(); }
            if (cam != null) ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));

            int mask = LayerMask.GetMask("piece", "Default", "static_solid", "character", "terrain");
            // If none of the named layers exist, every layer is used.
            if (mask == 0) mask = ~0;
            // The ray reaches 2 m past the range, but the hit must still lie within range + 0.5 of
            // the player. Hits on characters are rejected.
            if (!Physics.Raycast(ray.origin, ray.direction, out hit, range + 2f, mask, QueryTriggerInteraction.Ignore)) return false;
            if (Vector3.Distance(hit.point, p.transform.position) > range + 0.5f) return false;
            if (hit.collider != null && hit.collider.GetComponentInParent<Character>() != null) return false;

            station = FindStation(hit.collider != null ? hit.collider.transform : null);
            return station != null;
        }

        /// <summary>
        /// Search order is smelter, then a windmill's child smelter, then fermenter, then sap
        /// collector, so the first match wins.
        /// </summary>
        private static Component FindStation(Transform t)
        {
            if (t == null) return null;
            Smelter sm = t.GetComponentInParent<Smelter>();
            if (sm != null) return sm;
            Windmill wm = t.GetComponentInParent<Windmill>();
            if (wm != null) { sm = wm.GetComponentInChildren<Smelter>(); if (sm != null) return sm; }
            Fermenter f = t.GetComponentInParent<Fermenter>();
            if (f != null) return f;
            SapCollector sap = t.GetComponentInParent<SapCollector>();
            if (sap != null) return sap;
            return null;
        }

        /// <summary>
        /// The display name comes from substrings of the object name and the root object's name,
        /// checked in this order, then from the component type, with "Piec" as the fallback.
        /// </summary>
        private static string PolishName(Component c)
        {
            string n = "";
            try { n = c.gameObject.name + " " + c.transform.root.name; } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("FehuTempo.PolishName#1", e); }
            n = n.ToLowerInvariant();
            if (n.Contains("kiln")) return "Wypalarka";
            if (n.Contains("blast")) return "Piec hutniczy";
            if (n.Contains("eitr")) return "Rafineria";
            if (n.Contains("spin")) return "Kołowrotek";
            if (n.Contains("wind")) return "Wiatrak";
            if (c is Fermenter) return "Kadź";
            if (c is SapCollector) return "Zbieracz soku";
            return "Piec";
        }

        /// <summary>
        /// The 0.2 s gate allows at most five pings per second for each station. The owner marks
        /// the station directly, and anyone else routes the id to the owner.
        /// </summary>
        private static void Ping(Component c)
        {
            ZNetView nv = View(c);
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null) return;
            ZDOID id = nv.GetZDO().m_uid;
            if (id == ZDOID.None) return;

            if (s_ping.TryGetValue(id, out float gate) && Time.time < gate) return;
            s_ping[id] = Time.time + 0.2f;

            if (nv.IsOwner()) Mark(id);
            else if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), Rpc, id.UserID, (long)id.ID);
        }

        /// <summary>
        /// Stays true for 2 s after the boost window ends.
        /// </summary>
        internal static bool Boosted(ZDOID id) => s_until.TryGetValue(id, out float u) && Time.time <= u + 2f;

        /// <summary>
        /// A station is added to the list only once. Each ping pushes its window 0.55 s ahead, so
        /// holding the beam with pings every 0.2 s keeps it alive, and it expires about 0.55 s
        /// after the pings stop.
        /// </summary>
        private static void Mark(ZDOID id)
        {
            if (!s_until.ContainsKey(id)) s_ids.Add(id);
            s_until[id] = Time.time + 0.55f;
        }

        // =====================================================================
        // Wymuszona praca (Q)
        internal static bool OverdriveActive => s_odActive;

        /// <summary>
        /// Registers the overdrive RPC once, in the same way as EnsureRpc.
        /// </summary>
        internal static void EnsureOverdriveRpc()
        {
            if (s_odRpc || ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.Register<long, long>(RpcOd, RPC_Overdrive); s_odRpc = true; }
            catch (Exception ex) { MagiaLog.Once(RuneOfFehuPlugin.Log, "fehu.overdrive.rpc", "Fehu nie zgłosiła wymuszonej pracy: " + ex.Message, LogLevel.Warning); }
        }

        /// <summary>Licznik prosby klienta na skutek Q.</summary>
        internal static int OverdrivePings;
        /// <summary>Ile przyspieszen dostalo stanowisko na tym kliencie po skutku Q.</summary>
        internal static int OverdriveApplied;
        /// <summary>Sekund czasomierza po stronie gracza.</summary>
        internal static float OverdriveSeconds;

        /// <summary>
        /// Rebuilds the ZDOID from the two longs and marks it for overdrive.
        /// </summary>
        private static void RPC_Overdrive(long sender, long user, long ident) => MarkOd(new ZDOID(user, (uint)ident));

        /// <summary>
        /// Same as Mark, but for the overdrive maps.
        /// </summary>
        private static void MarkOd(ZDOID id)
        {
            if (!s_odUntil.ContainsKey(id)) s_odIds.Add(id);
            s_odUntil[id] = Time.time + 0.55f;
        }

        /// <summary>
        /// Starts or continues overdrive only while Q is held on its own, busy is false, the latch
        /// is clear, overdrive is enabled, the rune is equipped and Q can be used. Otherwise it
        /// stops any running overdrive.
        /// </summary>
        internal static void TickOverdrive(bool busy)
        {
            Player p = Player.m_localPlayer;
            bool pressed = MagiaQPay168.QHeldAlone();
            // The latch set by a stop with a reason is cleared only when Q is released, so a
            // failed payment cannot restart until the key is pressed again.
            if (!pressed) s_odLatch = false;
            if (!(pressed && !busy && !s_odLatch && FehuOverdriveCfg.Enabled && p != null && RuneCaster.IsRuneEquipped(p) && MagiaQPay168.CanUse(p)))
            {
                if (s_odActive) StopOverdrive(null);
                return;
            }
            if (!s_odActive)
            {
                // MagiaCastBusy.Begin here is matched by End in StopOverdrive.
                s_odActive = true; s_odStarted = Time.time; MagiaCastBusy.Begin();
                MagiaRunicznaPlugin.Log?.LogInfo("Fehu Q: wymuszona praca – start (×" + FehuOverdriveCfg.MultValue().ToString("0.#")
                    + ", " + MagiaQPay168.Shown(FehuOverdriveCfg.CostPerSec()).ToString("0.##") + MagiaQPay168.Unit + " na sekundę)");
            }
            EnsureOverdriveRpc();

            ItemDrop.ItemData rune = RuneCaster.GetEquippedRune(p);
            // With no rune item, level 1 is used.
            int level = RuneOfFehuPlugin.ClampLevel(rune != null ? rune.m_quality : 1);

            // A miss or an idle station keeps overdrive active without paying, so aiming back at a
            // working station resumes it.
            if (!Aim(p, level, out RaycastHit hit, out Component station, out Ray ray))
            {
                s_odRibbon.Hide();
                MagiaHintHud.Set(HintOd, "<color=#FFC060>Wymuszona praca: wskaż pracujący piec, wypalarkę, kołowrotek, kadź albo zbieracz soku.</color>", 36.0f);
                return;
            }
            string nm = PolishName(station);
            if (!Busy(station))
            {
                // Bez pracy nie placimy i nic nie wysylamy. Inaczej trzymajac bron na pustym piecu zjadalibysmy sobie energie.
                s_odRibbon.Hide();
                MagiaHintHud.Set(HintOd, "<color=#FFC060>Wymuszona praca: " + nm + " teraz nie pracuje (brak wsadu albo paliwa) – nic nie przyspieszy.</color>", 36.0f);
                return;
            }
            bool inZone = true;
            try { inZone = PrivateArea.CheckAccess(station.transform.position, 0f, true, false); }
            catch (Exception e) { MagiaLog.Site("FehuTempo.OdAccess", e); inZone = false; }
            if (!inZone)
            {
                s_odRibbon.Hide();
                MagiaHintHud.Set(HintOd, "<color=#FFC060>Tu nie wolno przyspieszać pracy.</color>", 36.0f);
                if (Time.time >= s_odWarn) { s_odWarn = Time.time + 2f; p.Message(MessageHud.MessageType.Center, "Tu nie wolno przyspieszać pracy."); }
                return;
            }

            float cost = FehuOverdriveCfg.CostPerSec();
            // A failed payment stops overdrive with a reason, which also sets the latch.
            if (!MagiaQPay168.Pay(p, FlowIdOd, cost * Time.deltaTime, MagiaRuniczna.MagiaRuneId.Fehu)) { StopOverdrive(MagiaQPay168.NoMoney); return; }
            OverdriveSeconds += Time.deltaTime;
            PingOd(station);
            DrawOd(OnCrosshair(p, ray, hit.point), hit.point);
            // The flash and sound repeat at most every 0.7 s.
            if (MagiaQFx168.Allowed && Time.time >= s_odFxAt)
            {
                s_odFxAt = Time.time + 0.7f;
                MagiaQFx168.Flash(OwnerOd, FxWork, hit.point, 1.5f, 0.8f);
                MagiaQFx168.Sound(OwnerOd, SfxWork, hit.point, 1.5f, 0.4f);
            }
            MagiaHintHud.Set(HintOd, "<color=#FFC060>Wymuszona praca  •  " + nm + "  •  " + FehuOverdriveCfg.MultValue().ToString("0.#")
                + " razy szybciej  •  " + MagiaQPay168.Shown(cost).ToString("0.##") + MagiaQPay168.Unit + " na sekundę  •  puść Q, aby przestać</color>", 36.0f);
        }

        /// <summary>
        /// Calling this again does nothing. A null or empty reason ends silently with no latch. A
        /// non-empty reason shows a message and latches until Q is released.
        /// </summary>
        internal static void StopOverdrive(string why)
        {
            if (!s_odActive) return;
            s_odActive = false;
            MagiaCastBusy.End();
            MagiaQPay168.End(FlowIdOd);
            s_odRibbon.Hide();
            MagiaHintHud.Clear(HintOd);
            if (!string.IsNullOrEmpty(why)) { s_odLatch = true; Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Fehu: " + why + " — wymuszona praca ustaje"); }
            MagiaRunicznaPlugin.Log?.LogInfo("Fehu Q: wymuszona praca – koniec po " + (Time.time - s_odStarted).ToString("0.0")
                + " s, próśb " + OverdrivePings + ", przyspieszeń u właściciela " + OverdriveApplied + (why != null ? " (" + why + ")" : ""));
        }

        /// <summary>
        /// Owner tag and effect and sound names passed to the Q effect helper.
        /// </summary>
        private const string OwnerOd = "Fehu Q";
        internal const string FxWork = "vfx_FireAddFuel";
        internal const string SfxWork = "sfx_smelter_add";

        private static void DrawOd(Vector3 from, Vector3 to)
        {
            var look = new MagiaBeam.RibbonLook
            {
                Core = new Color(1f, 0.82f, 0.35f, 1f), Veil = new Color(1f, 0.5f, 0.1f, 0.55f),
                Amp = 0.09f, Freq = 6f, Speed = 10f, CoreWidth = 0.12f, VeilWidth = 0.26f, TipScale = 0.2f, Vine = false
            };
            s_odRibbon.Draw("FehuWymuszonaQ", from, to, look);
            MagiaPeerLook.Stream(Player.m_localPlayer, "FehuWymuszonaQ", from, to, look);
        }

        /// <summary>
        /// Works like Ping, but the gate map is cleared once it holds more than 32 entries, which
        /// also resets every gate. OverdrivePings counts each ping that gets past the gate.
        /// </summary>
        private static void PingOd(Component c)
        {
            ZNetView nv = View(c);
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null) return;
            ZDOID id = nv.GetZDO().m_uid;
            if (id == ZDOID.None) return;
            if (s_odPing.TryGetValue(id, out float gate) && Time.time < gate) return;
            s_odPing[id] = Time.time + 0.2f;
            if (s_odPing.Count > 32) s_odPing.Clear();
            OverdrivePings++;
            if (nv.IsOwner()) MarkOd(id);
            else if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), RpcOd, id.UserID, (long)id.ID);
        }

        /// <summary>
        /// Like ApplyBoosts, but uses the configured overdrive multiplier at full strength with no
        /// Kenaz adjustment. s_odSeen is updated before the multiplier check so elapsed time does
        /// not pile up while the multiplier is 1.
        /// </summary>
        internal static void ApplyOverdrive()
        {
            if (s_odIds.Count == 0 || ZNetScene.instance == null) return;
            float fullExtra = Mathf.Max(0f, FehuOverdriveCfg.MultValue() - 1f);
            for (int k = s_odIds.Count - 1; k >= 0; k--)
            {
                ZDOID id = s_odIds[k];
                if (!s_odUntil.TryGetValue(id, out float until) || Time.time > until) { s_odIds.RemoveAt(k); s_odUntil.Remove(id); s_odSeen.Remove(id); continue; }
                float prev = s_odSeen.TryGetValue(id, out float last) ? last : Time.time;
                s_odSeen[id] = Time.time;
                float keep = Mathf.Clamp(Time.time - prev, 0f, 1f);
                if (keep <= 0.0001f || fullExtra <= 0.001f) continue;
                GameObject go = null;
                try { go = ZNetScene.instance.FindInstance(id); } catch (Exception e) { MagiaLog.Site("FehuTempo.ApplyOverdrive#find", e); }
                if (go == null) continue;
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                float extra = keep * fullExtra; // pelna sila
                try
                {
                    Smelter sm = go.GetComponent<Smelter>() ?? go.GetComponentInChildren<Smelter>();
                    if (sm != null) BoostSmelter(sm, extra);
                    Fermenter fm = go.GetComponent<Fermenter>();
                    if (fm != null) BoostFermenter(fm, extra);
                    SapCollector sap = go.GetComponent<SapCollector>();
                    if (sap != null) BoostSap(sap, extra);
                    // Counted once per station processed, whichever component matched.
                    OverdriveApplied++;
                }
                catch (Exception e) { MagiaLog.Site("FehuTempo.ApplyOverdrive", e); }
            }
        }

        /// <summary>
        /// Overdrive state is kept apart from the tempo state, so both can run and expire
        /// independently.
        /// </summary>
        private static readonly MagiaBeam.Ribbon s_odRibbon = new MagiaBeam.Ribbon();
        private static readonly Dictionary<ZDOID, float> s_odUntil = new Dictionary<ZDOID, float>(8);
        private static readonly Dictionary<ZDOID, float> s_odSeen = new Dictionary<ZDOID, float>(8);
        private static readonly Dictionary<ZDOID, float> s_odPing = new Dictionary<ZDOID, float>(8);
        private static readonly List<ZDOID> s_odIds = new List<ZDOID>(4);
        /// <summary>
        /// s_odLatch blocks a restart after a stop with a reason, until Q is released.
        /// </summary>
        private static bool s_odRpc, s_odActive, s_odLatch;
        private static float s_odFxAt, s_odStarted, s_odWarn;
        private const string RpcOd = "FehuOverdriveQ", HintOd = "Fehu.wymuszonaQ", FlowIdOd = "strumien:Fehu Q";
    }
}
