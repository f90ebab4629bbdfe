/*
 * Holds four features of one static class. A self-check runs fixed inputs through the world-fire
 * helpers and config defaults. The sky gate skips world time: the caster asks the server, the
 * server either refuses or sets the environment's skip fields, then tells every peer to show a
 * pillar and advance its own clock. A root volley shoots a spread of roots from the hand, hurting
 * and rooting enemies near each path and mirroring the visuals to peers. The water-parting
 * settings are bound here and read through properties that fall back to their defaults.
 * Pending-request fields tie CastSun to the refusal and go handlers, so EnsureSunRpc must run
 * before any sun RPC arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna {
    public static partial class MagiaBindrune {
        /// <summary>
        /// Each local below groups fixed expectations against one helper; the method returns true
        /// only when every group matched, so one wrong default or changed table fails the whole
        /// check.
        /// </summary>
        internal static bool PozogaWorldSmoke() {
            MagiaPozoga.WorldKind none = MagiaPozoga.WorldKind.None;
            // Every call passes nine flags, and each of these combinations is expected to classify
            // as None.
            bool ignored = MagiaPozoga.Classify(true, true, false, false, false, false, false, false, false) == none
                && MagiaPozoga.Classify(true, true, true, false, true, true, false, false, false) == none
                && MagiaPozoga.Classify(true, false, false, false, true, false, false, false, false) == none
                && MagiaPozoga.Classify(false, true, false, false, true, true, false, false, false) == none
                && MagiaPozoga.Classify(true, false, false, false, false, true, false, false, false) == none;
            bool kinds = MagiaPozoga.Classify(false, false, true, false, false, false, false, false, false) == MagiaPozoga.WorldKind.Tree
                && MagiaPozoga.Classify(false, false, false, false, true, false, false, false, false) == MagiaPozoga.WorldKind.Tree
                && MagiaPozoga.Classify(false, false, false, false, false, true, false, false, false) == MagiaPozoga.WorldKind.Spawner
                && MagiaPozoga.Classify(false, false, false, true, false, false, false, false, false) == MagiaPozoga.WorldKind.Log
                && MagiaPozoga.Classify(false, false, true, false, true, false, true, false, false) == MagiaPozoga.WorldKind.Stump
                && MagiaPozoga.Classify(false, false, false, false, false, false, false, false, false) == none;
            // Offers 200 distinct ids against a cap of 120, so exactly 120 must be admitted. After
            // that, id 3, which is already in the set, must still pass and the new id 999 must be
            // refused. The config default must equal the same cap.
            HashSet<int> admitted = new HashSet<int>();
            int count = 0;
            for (int id = 0; id < 200; id++) {
                if (MagiaPozoga.Admit(admitted, id, 120)) {
                    count++;
                }
            }
            bool cap = count == 120 && MagiaPozoga.Admit(admitted, 3, 120) && !MagiaPozoga.Admit(admitted, 999, 120) && (int)PozogaMaxTrees.DefaultValue == 120;
            // The second call differs from the first only by its start value (39 instead of 20)
            // and flips to false. Raising the fourth argument from 1 to 2 flips it back to true,
            // and 41 against 40 fails even with 12.
            bool reach = MagiaPozoga.WorldReached(20f, 40f, 1, 70f, 1.2f)
                && !MagiaPozoga.WorldReached(39f, 40f, 1, 70f, 1.2f)
                && MagiaPozoga.WorldReached(39f, 40f, 2, 70f, 1.2f)
                && !MagiaPozoga.WorldReached(41f, 40f, 12, 70f, 1.2f);
            // The name checks cover both directions: raw meat and fish names pass, while cooked,
            // dough and vegetable names fail. A null object must not count as a spawner.
            bool names = MagiaPozoga.IsStumpName("Beech_Stub")
                && !MagiaPozoga.IsStumpName("Beech1")
                && MagiaPozoga.IsMeatName("RawMeat")
                && MagiaPozoga.IsMeatName("NeckTail")
                && MagiaPozoga.IsMeatName("Fish3")
                && !MagiaPozoga.IsMeatName("CookedMeat")
                && !MagiaPozoga.IsMeatName("BreadDough")
                && !MagiaPozoga.IsMeatName("Carrot")
                && !MagiaWorldHit.IsSpawner(null);
            // Levels 1 to 4 of the spec key must read 150, 220, 300 and 400, with -1 as the
            // fallback when the key is missing. WorldTick must map 400 to 200 and 300 to 150.
            float level3 = MagiaRuniczna.Core.MrSpec.Level("pozoga.drzewo", 3, -1f);
            float level4 = MagiaRuniczna.Core.MrSpec.Level("pozoga.drzewo", 4, -1f);
            bool spec = MagiaRuniczna.Core.MrSpec.Level("pozoga.drzewo", 1, -1f) == 150f
                && MagiaRuniczna.Core.MrSpec.Level("pozoga.drzewo", 2, -1f) == 220f
                && level3 == 300f
                && level4 == 400f
                && MagiaPozoga.WorldTick(level4) == 200f
                && MagiaPozoga.WorldTick(level3) == 150f;
            // The three feature toggles must default to on, and the description text must still
            // contain both quoted phrases.
            bool defaults = (bool)PozogaTrees.DefaultValue
                && (bool)PozogaNests.DefaultValue
                && (bool)PozogaMeat.DefaultValue
                && PozogaText().Contains("ścina też stojące drzewa")
                && PozogaText().Contains("Nie rusza żadnej budowli");
            return ignored & kinds & cap & reach & names & spec & defaults;
        }

        /// <summary>
        /// Binds the three sky-gate settings as admin-only synchronized entries. The cost's lower
        /// bound is SunSeconds and the cooldown is kept between 5 and 7200 seconds.
        /// </summary>
        internal static void BindSun(ConfigFile cfg) {
            // Builds a new attributes object for every setting, so no two entries share one
            // instance.
            ConfigurationManagerAttributes AdminOnly() {
                return new ConfigurationManagerAttributes { IsAdminOnly = true };
            }
            SunAllowed = cfg.Bind<bool>("0 - Ksiega Run (synchronizowane)", "PrzeskokSlonca_GraczeMogaUzywacV1", true, new ConfigDescription("0.39.91: czy gracze mogą używać Bramy Nieba (Dagaz + Sowilo, +12 h czasu świata).", null, AdminOnly()));
            SunCost = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "PrzeskokSloncaKosztEitrV1", 300f, new ConfigDescription("0.39.91: koszt Bramy Nieba w eitrze.", new AcceptableValueRange<float>(SunSeconds, 2000f), AdminOnly()));
            SunCooldown = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "PrzeskokSloncaOdnowienieSekundyV1", 600f, new ConfigDescription("0.39.91: odnowienie Bramy Nieba w sekundach (10 min).", new AcceptableValueRange<float>(5f, 7200f), AdminOnly()));
        }

        /// <summary>
        /// Moves the target half a day ahead. With a day length of 1800 and now at 10000, the
        /// target is 10900.
        /// </summary>
        internal static double SunTarget(double now, long dayLen) {
            return now + dayLen * 0.5;
        }

        /// <summary>
        /// Half a day spread over 10 seconds. A 1800-second day gives 90 world seconds per real
        /// second, so the 900-second jump ends in 10 s.
        /// </summary>
        internal static double SunSpeed(long dayLen) {
            return dayLen * 0.5 / 10d;
        }

        /// <summary>
        /// Registers the three handlers once per ZRoutedRpc instance. s_sunReg remembers which
        /// instance was used, so a new session's instance registers again and a repeated call on
        /// the same instance does nothing.
        /// </summary>
        private static void EnsureSunRpc() {
            if (ZRoutedRpc.instance == null || s_sunReg == ZRoutedRpc.instance) {
                return;
            }
            ZRoutedRpc.instance.Register<long>(RpcSunAsk, OnSunAsk);
            ZRoutedRpc.instance.Register<long, Vector3, float>(RpcSunGo818, OnSunGo818);
            ZRoutedRpc.instance.Register<int, float>(RpcSunNo818, OnSunNo818);
            s_sunReg = ZRoutedRpc.instance;
        }

        /// <summary>
        /// A host that is itself the server accepts any sender. A client accepts only messages
        /// whose sender is the server peer's uid. Without a network object, every sender is
        /// rejected.
        /// </summary>
        private static bool FromServer(long sender) {
            if (ZNet.instance == null) {
                return false;
            }
            if (ZNet.instance.IsServer()) {
                return true;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null && server.m_uid == sender;
        }

        /// <summary>
        /// Handles the server's refusal. Reason 3 carries the seconds left on the shared cooldown,
        /// reason 2 means a skip is already running, and any other value means the gate is
        /// disabled.
        /// </summary>
        private static void OnSunNo818(long sender, int reason, float left) {
            try {
                if (!FromServer(sender)) {
                    return;
                }
                // A NaN or infinite remainder becomes 0, which clears the local lockout. Otherwise
                // the lockout is capped at 7200 s, so a huge value cannot block casting for
                // longer.
                if (!MagiaTx.Finite(left)) {
                    left = 0f;
                }
                s_sunReadyAt = left > 0f ? Time.time + Mathf.Min(left, 7200f) : 0f;
                string why = reason == 3
                    ? "wspólne odnowienie serwera, jeszcze " + Mathf.CeilToInt(left).ToString() + " s"
                    : reason == 2 ? "czas już płynie" : "wyłączona na tym serwerze";
                // Without a pending request nothing is refunded. A second refusal for the same
                // request therefore finds s_sunPend already false and cannot pay the eitr back
                // twice.
                if (!s_sunPend) {
                    MagiaRunicznaPlugin.Log?.LogInfo("Brama Nieba: odmowa serwera bez czekającej prośby (" + why + ") – bez zwrotu");
                    return;
                }
                // Copies the pending values before clearing them, because the refund below still
                // needs the paid amount and payment mode.
                bool flow = s_sunPendFlow;
                float paid = s_sunPendPaid;
                s_sunPend = false;
                s_sunPendPaid = 0f;
                s_sunPendCharge = false;
                Player player = Player.m_localPlayer;
                // A cast paid from the flow took no game eitr, so it gets only a message and no
                // refund.
                if (flow) {
                    FlowLog("odmowa serwera: Brama Nieba (" + why + "), energia z przepływu rozproszona, eitr gry nietknięty");
                    Msg("Brama Nieba: serwer nie pozwala teraz (" + why + ").");
                    return;
                }
                // Returns the recorded amount, with MagiaEitrCap.Allow called for it before
                // GainRaw adds it to the player. Nothing is returned when the local player is gone
                // or the cast cost nothing.
                if (player != null && paid > 0f) {
                    MagiaEitrCap.Allow(paid);
                    MagiaEnergy.GainRaw(player, paid);
                }
                Msg("Brama Nieba: serwer nie pozwala teraz (" + why + "). Eitr wrócił.");
            } catch (Exception ex) {
                MagiaLog.Site("MagiaBindrune.OnSunNo818", ex);
            }
        }

        /// <summary>
        /// Runs only on the server. The cooldown clock is realtimeSinceStartup, which Unity does
        /// not scale with Time.timeScale.
        /// </summary>
        private static void OnSunAsk(long sender, long playerId) {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || EnvMan.instance == null) {
                return;
            }
            EnvMan env = EnvMan.instance;
            float now = Time.realtimeSinceStartup;
            // A nonzero verdict goes back only to the asking peer. Only verdict 3 includes the
            // remaining seconds; every other verdict sends 0.
            int verdict = MagiaBindSun818Rules.ServerVerdict(SunAllowed.Value, env.IsTimeSkipping(), now, s_sunServerReadyAt);
            if (verdict != 0) {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcSunNo818, verdict, verdict == 3 ? s_sunServerReadyAt - now : 0f);
                return;
            }
            // s_sunServerReadyAt is one value for all players, so one player's cast starts a
            // cooldown that every later request is checked against. The cooldown never drops below
            // 5 s, whatever the config says.
            float cooldown = Mathf.Max(5f, SunCooldown.Value);
            s_sunServerReadyAt = now + cooldown;
            double time = ZNet.instance.GetTimeSeconds();
            // Writes the environment's skip target, speed and skip flag through reflection, so the
            // server's own clock runs the 10-second skip.
            Traverse envTraverse = Traverse.Create(env);
            envTraverse.Field("m_skipToTime").SetValue(SunTarget(time, env.m_dayLengthSec));
            envTraverse.Field("m_timeSkipSpeed").SetValue(SunSpeed(env.m_dayLengthSec));
            envTraverse.Field("m_skipTime").SetValue(true);
            // Finds the caster's position by matching the player id stored on each character ZDO.
            // If no one matches, the position stays at Vector3.zero.
            Vector3 at = Vector3.zero;
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList()) {
                if (info.m_characterID != ZDOID.None) {
                    ZDO zdo = ZDOMan.instance.GetZDO(info.m_characterID);
                    if (zdo != null && zdo.GetLong(ZDOVars.s_playerID, 0L) == playerId) {
                        at = zdo.GetPosition();
                    }
                }
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Brama Nieba: czas " + time.ToString("0") + " → " + SunTarget(time, env.m_dayLengthSec).ToString("0") + " (dzień " + env.GetDay(time).ToString() + " → " + env.GetDay(SunTarget(time, env.m_dayLengthSec)).ToString() + "), wspólne odnowienie " + cooldown.ToString("0") + " s");
            // Target 0 broadcasts to every peer, including this one, sending the caster id, the
            // position found above and the shared cooldown.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcSunGo818, playerId, at, cooldown);
        }

        /// <summary>
        /// Ignores any go message that did not come from the server. The server's cooldown replaces
        /// the short local lockout set by CastSun, capped at 7200 s.
        /// </summary>
        private static void OnSunGo818(long sender, long playerId, Vector3 at, float cd) {
            if (!FromServer(sender)) {
                return;
            }
            try {
                if (MagiaTx.Finite(cd) && cd > 0f) {
                    s_sunReadyAt = Time.time + Mathf.Min(cd, 7200f);
                }
                Player player = Player.m_localPlayer;
                // Only the caster with a request still pending clears it. The eitr stays spent
                // because the skip was granted.
                if (player != null && player.GetPlayerID() == playerId && s_sunPend) {
                    s_sunPend = false;
                    s_sunPendPaid = 0f;
                    s_sunPendCharge = false;
                    Msg("Brama Nieba: słońce rusza – 12 godzin w 10 sekund");
                }
            } catch (Exception ex) {
                MagiaLog.Site("MagiaBindrune.OnSunGo818", ex);
            }
            // Sits outside the try, so the pillar and the client-side clock start even if the
            // block above threw.
            OnSunGo(sender, playerId, at);
        }

        /// <summary>
        /// The pillar uses the caster's live position when that player is loaded here, and the
        /// position sent by the server otherwise. If several entries match the id, the last one is
        /// used.
        /// </summary>
        private static void OnSunGo(long sender, long playerId, Vector3 at) {
            try {
                Player caster = null;
                foreach (Player player in Player.GetAllPlayers()) {
                    if (player != null && player.GetPlayerID() == playerId) {
                        caster = player;
                    }
                }
                SunPillarFx.Spawn(caster, caster != null ? caster.transform.position : at);
                // Only non-server peers simulate the skip. The server's EnvMan already runs it,
                // and the target is computed from this peer's own current net time.
                if (ZNet.instance != null && !ZNet.instance.IsServer() && EnvMan.instance != null) {
                    s_localTo = SunTarget(ZNet.instance.GetTimeSeconds(), EnvMan.instance.m_dayLengthSec);
                    s_localSpeed = SunSpeed(EnvMan.instance.m_dayLengthSec);
                    s_localSkip = true;
                }
            } catch (Exception ex) {
                MagiaLog.Site("MagiaBindrune.OnSunGo", ex);
            }
        }

        /// <summary>
        /// Every call first makes sure the handlers are registered. While a local skip is active,
        /// it advances net time by deltaTime times the speed. At speed 90 and a delta of 0.02 s,
        /// that adds 1.8 world seconds.
        /// </summary>
        internal static void TickSun() {
            EnsureSunRpc();
            if (!s_localSkip || ZNet.instance == null) {
                return;
            }
            double time = ZNet.instance.GetTimeSeconds() + Time.deltaTime * s_localSpeed;
            // Snaps to the target and ends the skip, so the clock never passes the target even
            // when a large delta would overshoot.
            if (time >= s_localTo) {
                time = s_localTo;
                s_localSkip = false;
            }
            ZNet.instance.SetNetTime(time);
        }

        /// <summary>
        /// Records the request before sending it, so a later refusal knows what to refund. A flow
        /// cast stores 0; otherwise the stored amount comes from Refund on the cost and the current
        /// energy rate.
        /// </summary>
        private static void CastSun(Player p) {
            MagiaOdyn.NoteActiveMagic();
            EnsureSunRpc();
            if (ZRoutedRpc.instance == null) {
                return;
            }
            s_sunPend = true;
            s_sunPendFlow = MagiaBindFlow.On;
            s_sunPendPaid = s_sunPendFlow ? 0f : MagiaBindSun818Rules.Refund(SunCost.Value, MagiaEnergy.Rate());
            s_sunPendCharge = false;
            // A 3-second lockout until the server answers. A refusal or go message replaces it.
            s_sunReadyAt = Time.time + 3f;
            // A host that is also the server calls the handler directly with its own session id,
            // so the reply RPC is routed back to itself.
            if (ZNet.instance != null && ZNet.instance.IsServer()) {
                OnSunAsk(ZDOMan.GetSessionID(), p.GetPlayerID());
                return;
            }
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server != null) {
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcSunAsk, p.GetPlayerID());
                return;
            }
            MagiaRunicznaPlugin.Log?.LogWarning("Brama Nieba: brak połączenia z serwerem – prośba nie wysłana");
        }

        /// <summary>
        /// Prefers the right-hand bone from VisEquipment. If that is missing or the lookup throws,
        /// it uses a point 1.4 m up, 0.4 m forward and 0.3 m right of the player.
        /// </summary>
        private static Vector3 HandPos(Player p) {
            try {
                VisEquipment vis = p.GetComponentInChildren<VisEquipment>();
                if (vis != null && vis.m_rightHand != null) {
                    return vis.m_rightHand.position;
                }
            } catch (Exception ex) {
                MagiaLog.Site("MagiaBindrune.HandPos#1", ex);
            }
            return p.transform.position + Vector3.up * 1.4f + p.transform.forward * 0.4f + p.transform.right * 0.3f;
        }

        /// <summary>
        /// Aims along the camera ray. The default point lies range plus the camera-to-hand distance
        /// ahead of the camera, so it ends up roughly range metres from the hand.
        /// </summary>
        private static void Fire(Player p) {
            MagiaOdyn.NoteActiveMagic();
            Vector3 hand = HandPos(p);
            float range = Range.Value;
            Vector3 aim;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam != null) {
                Ray ray = new Ray(cam.position, cam.forward);
                aim = cam.position + cam.forward * (range + Vector3.Distance(cam.position, hand));
                int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net", "character_ghost", "hitbox", "vehicle");
                // Takes the nearest hit on the listed layers, skipping any collider under the
                // caster's own root so the ray never stops on the caster's body.
                RaycastHit[] hits = Physics.RaycastAll(ray, range + SunSeconds, mask, QueryTriggerInteraction.Ignore);
                float nearest = float.MaxValue;
                foreach (RaycastHit hit in hits) {
                    if (hit.collider != null && hit.collider.transform.root != p.transform.root && hit.distance < nearest) {
                        nearest = hit.distance;
                        aim = hit.point;
                    }
                }
            } else {
                aim = hand + p.transform.forward * range;
            }
            // Pulls the aim back to the configured range from the hand, keeping its direction.
            // With a range of 30, a point 45 m away moves to 30 m.
            Vector3 offset = aim - hand;
            if (offset.magnitude > range) {
                aim = hand + offset.normalized * range;
            }
            // At least one root is always fired. The random seed drives the target jitter here and
            // the effect variation on every peer.
            int count = Mathf.Max(1, Count.Value);
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            List<Vector3> targets = Targets(hand, aim, count, seed);
            // The elder branch returns before the peer package is built, so peers get nothing from
            // this method for an elder volley.
            if (UseElder != null && UseElder.Value && MagiaElderRoots.Find() != null) {
                Host.Run(ElderVolley(p, hand, targets));
                try {
                    // Splits the configured cost evenly between the two runes' statistics.
                    MagiaRuneStats.AddEitr(MagiaRuneId.Eihwaz, Cost.Value * 0.5f);
                    MagiaRuneStats.AddEitr(MagiaRuneId.Jeran, Cost.Value * 0.5f);
                } catch (Exception ex) {
                    MagiaLog.Site("MagiaBindrune.Fire#1", ex);
                }
                MagiaRunicznaPlugin.Log?.LogInfo("Korzenie Starca: salwa " + count.ToString() + " pocisków Starszego (" + MagiaElderRoots.Projectile.name + "), cel " + Vector3.Distance(hand, aim).ToString("0.0") + " m, bez grawitacji");
                return;
            }
            try {
                // Package order is hand, seed, count, then each target. OnPeer reads them back in
                // the same order.
                ZPackage pkg = MagiaPeerFx.Begin(MagiaPeerFx.Kind.BindRoots);
                pkg.Write(hand);
                pkg.Write(seed);
                pkg.Write(targets.Count);
                foreach (Vector3 target in targets) {
                    pkg.Write(target);
                }
                MagiaPeerFx.Send(p, pkg);
            } catch (Exception ex) {
                MagiaLog.Site("MagiaBindrune.Fire#2", ex);
            }
            // Only this call passes true, so damage happens only on the caster's machine. Peers
            // replay the volley for visuals only.
            Host.Run(Volley(p, hand, targets, seed, true));
            try {
                MagiaRuneStats.AddEitr(MagiaRuneId.Eihwaz, Cost.Value * 0.5f);
                MagiaRuneStats.AddEitr(MagiaRuneId.Jeran, Cost.Value * 0.5f);
            } catch (Exception ex) {
                MagiaLog.Site("MagiaBindrune.Fire#3", ex);
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Korzenie Starca: salwa " + count.ToString() + " korzeni, zasięg " + Vector3.Distance(hand, aim).ToString("0.0") + " m");
        }

        /// <summary>
        /// Spreads n points sideways across the aim point, always with the same result for the same
        /// seed. side is horizontal and perpendicular to the shot. Aiming straight up or down makes
        /// the cross product nearly zero, so Vector3.right is used instead.
        /// </summary>
        private static List<Vector3> Targets(Vector3 origin, Vector3 aim, int n, int seed) {
            System.Random rng = new System.Random(seed);
            List<Vector3> targets = new List<Vector3>();
            Vector3 dir = (aim - origin).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            if (side.sqrMagnitude < 0.01f) {
                side = Vector3.right;
            }
            // The spread is 3% of the shot length, kept between 0.2 and 1 m. A 20 m shot gives 0.6
            // m.
            float spread = Mathf.Clamp(Vector3.Distance(origin, aim) * 0.03f, 0.2f, 1f);
            for (int i = 0; i < n; i++) {
                // t runs evenly from -1 to 1. For n = 5 that is -1, -0.5, 0, 0.5 and 1, giving
                // offsets of -0.6 to 0.6 m at a 0.6 m spread. Random noise adds up to ±0.2 m
                // sideways and ±0.15 m vertically. The n == 1 case avoids dividing by zero.
                float t = n == 1 ? 0f : ((float)i / (n - 1) - 0.5f) * 2f;
                Vector3 jitter = side * (t * spread + (float)(rng.NextDouble() - 0.5) * 0.4f) + Vector3.up * (float)(rng.NextDouble() - 0.5) * 0.3f;
                targets.Add(aim + jitter);
            }
            return targets;
        }

        /// <summary>
        /// Fires one shot every 0.12 s and stops if the player object is destroyed. The hand
        /// position is read again for each shot because the player may move during the volley.
        /// </summary>
        private static IEnumerator ElderVolley(Player p, Vector3 origin, List<Vector3> targets) {
            for (int i = 0; i < targets.Count; i++) {
                if (p == null) {
                    yield break;
                }
                HitData hit = new HitData();
                hit.m_damage.m_pierce = Damage.Value * 0.5f;
                hit.m_damage.m_blunt = Damage.Value * 0.5f;
                hit.m_skill = Skills.SkillType.ElementalMagic;
                hit.m_pushForce = 0f;
                if (s_rootHash != 0) {
                    hit.m_statusEffectHash = s_rootHash;
                }
                try {
                    hit.SetAttacker(p);
                } catch (Exception ex) {
                    MagiaLog.Site("MagiaBindrune.ElderVolley#1", ex);
                }
                Vector3 hand = HandPos(p);
                // If the elder projectile cannot be shot, a drawn root and a segment hit take its
                // place. Each fallback uses a new set, so rooting is not shared between shots.
                if (!MagiaElderRoots.Shoot(p, hand, targets[i], hit)) {
                    RootFx.Spawn(hand, targets[i], i * 7919 + 1);
                    HitAlong(p, hand, targets[i], new HashSet<Character>());
                }
                yield return new WaitForSeconds(0.12f);
            }
        }

        /// <summary>
        /// One rooted set covers the whole volley, so each character receives the root status at
        /// most once per volley while still taking damage from every root that crosses it.
        /// </summary>
        private static IEnumerator Volley(Player p, Vector3 origin, List<Vector3> targets, int seed, bool local) {
            HashSet<Character> rooted = new HashSet<Character>();
            for (int i = 0; i < targets.Count; i++) {
                RootFx.Spawn(origin, targets[i], seed + i * 7919);
                if (local && p != null) {
                    HitAlong(p, origin, targets[i], rooted);
                }
                yield return new WaitForSeconds(0.09f);
            }
        }

        /// <summary>
        /// Tests every character against the segment from a to b. playerId stays 0 if reading it
        /// throws, and it is still passed to the enemy filter.
        /// </summary>
        private static void HitAlong(Player p, Vector3 a, Vector3 b, HashSet<Character> rooted) {
            long playerId = 0L;
            try {
                playerId = p.GetPlayerID();
            } catch (Exception ex) {
                MagiaLog.Site("MagiaBindrune.HitAlong#1", ex);
            }
            float damage = Damage.Value;
            foreach (Character target in Character.GetAllCharacters()) {
                if (target == null || target == p || !MagiaHostileFilter.IsValidEnemy(target, playerId)) {
                    continue;
                }
                Vector3 center = target.GetCenterPoint();
                // The reach grows with the target's size. A radius of 0.5 gives 1.5 m, and the
                // value never exceeds 2.5 m.
                float reach = 1f + Mathf.Min(1.5f, target.GetRadius());
                if (DistToSegment(center, a, b) > reach) {
                    continue;
                }
                HitData hit = new HitData();
                hit.m_damage.m_pierce = damage * 0.5f;
                hit.m_damage.m_blunt = damage * 0.5f;
                hit.m_point = center;
                hit.m_dir = (b - a).normalized;
                hit.m_pushForce = 0f;
                hit.m_skill = Skills.SkillType.ElementalMagic;
                try {
                    hit.SetAttacker(p);
                } catch (Exception ex) {
                    MagiaLog.Site("MagiaBindrune.HitAlong#2", ex);
                }
                // The first hit on a character in this set carries the root status and announces
                // the cage. Later hits in the set deal damage only.
                if (!rooted.Contains(target) && s_rootHash != 0) {
                    hit.m_statusEffectHash = s_rootHash;
                    rooted.Add(target);
                    AnnounceCage(p, target);
                }
                try {
                    target.Damage(hit);
                } catch (Exception ex) {
                    MagiaLog.Site("MagiaBindrune.HitAlong#3", ex);
                }
            }
        }

        /// <summary>
        /// Projects p onto the segment and clamps the projection to the segment ends. Max keeps the
        /// division finite when a equals b, which then measures the distance to a. For a = (0,0,0),
        /// b = (10,0,0) and p = (12,1,0), t is clamped from 1.2 to 1, so the distance is √5 ≈ 2.24.
        /// </summary>
        private static float DistToSegment(Vector3 p, Vector3 a, Vector3 b) {
            Vector3 seg = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, seg) / Mathf.Max(0.0001f, seg.sqrMagnitude));
            return Vector3.Distance(p, a + seg * t);
        }

        private static void OnPeer(Player p, ZPackage pkg) {
            try {
                Vector3 origin = pkg.ReadVector3();
                int seed = pkg.ReadInt();
                // Caps the target count at 16, so a package can never make this peer read or play
                // more than 16 roots.
                int count = Mathf.Clamp(pkg.ReadInt(), 0, 16);
                List<Vector3> targets = new List<Vector3>();
                for (int i = 0; i < count; i++) {
                    targets.Add(pkg.ReadVector3());
                }
                Host.Run(Volley(p, origin, targets, seed, false));
            } catch (Exception ex) {
                MagiaLog.Site("MagiaBindrune.OnPeer#1", ex);
            }
        }

        /// <summary>
        /// Skips a character whose previous announcement has not expired yet. Each entry lasts 80%
        /// of the root time, so 4 s gives 3.2 s. The entry is stored even when the character has no
        /// valid network view.
        /// </summary>
        internal static void AnnounceCage(Player p, Character c) {
            try {
                if (p == null || c == null) {
                    return;
                }
                int id = c.GetInstanceID();
                if (s_caged.TryGetValue(id, out float until) && Time.time < until) {
                    return;
                }
                float seconds = RootSeconds != null ? RootSeconds.Value : 4f;
                // Expired entries are removed only once the dictionary has grown past WodaMarkSeg,
                // so the scan does not run on every call.
                if (s_caged.Count > WodaMarkSeg) {
                    List<int> expired = new List<int>();
                    foreach (KeyValuePair<int, float> entry in s_caged) {
                        if (entry.Value <= Time.time) {
                            expired.Add(entry.Key);
                        }
                    }
                    foreach (int key in expired) {
                        s_caged.Remove(key);
                    }
                }
                s_caged[id] = Time.time + seconds * 0.8f;
                ZNetView view = c.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) {
                    return;
                }
                // Shows the cage locally, then sends the character's ZDOID and the duration, which
                // OnCagePeer turns back into a cage on each peer.
                CageFx.Attach(c, seconds);
                ZPackage pkg = MagiaPeerFx.Begin(MagiaPeerFx.Kind.BindCage);
                pkg.Write(view.GetZDO().m_uid);
                pkg.Write(seconds);
                MagiaPeerFx.Send(p, pkg);
            } catch (Exception ex) {
                MagiaLog.Site("MagiaBindrune.AnnounceCage#1", ex);
            }
        }

        private static void OnCagePeer(Player p, ZPackage pkg) {
            try {
                ZDOID id = pkg.ReadZDOID();
                // Keeps the received duration between 0.5 and 20 s. The cage is skipped if the
                // character is not loaded on this peer.
                float seconds = Mathf.Clamp(pkg.ReadSingle(), 0.5f, 20f);
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Character target = go != null ? go.GetComponent<Character>() : null;
                if (target != null) {
                    CageFx.Attach(target, seconds);
                }
            } catch (Exception ex) {
                MagiaLog.Site("MagiaBindrune.OnCagePeer#1", ex);
            }
        }

        /// <summary>
        /// Binds the seven water-parting settings as admin-only synchronized entries. The circle
        /// and maximum durations use SunSeconds as their lower bound.
        /// </summary>
        internal static void BindWoda(ConfigFile cfg) {
            ConfigurationManagerAttributes AdminOnly() {
                return new ConfigurationManagerAttributes { IsAdminOnly = true };
            }
            WodaRadius = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "RozstapioneWodyPromienMetryV2", 2f, new ConfigDescription("0.42.48: promień jednego obniżenia wody Rozstąpionych Wód (Raidho + Laguz) w metrach na start; 0.42.49: E + kółko zmienia go o 1 m w zakresie 2–16 m, krawędź = min(2 m, promień/2).", new AcceptableValueRange<float>(2f, 16f), AdminOnly()));
            WodaDepth = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "RozstapioneWodyGlebokoscMetryV1", 5f, new ConfigDescription("0.42.48: o ile metrów woda schodzi w dół (płaskie dno pod spokojnym lustrem); 0.42.49: domyślnie i najwyżej 5 m.", new AcceptableValueRange<float>(0.5f, 5f), AdminOnly()));
            WodaSeconds = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "RozstapioneWodyCzasSekundyV1", 20f, new ConfigDescription("0.42.48: ile sekund trzyma się nowe obniżenie (bez wzmocnienia Q).", new AcceptableValueRange<float>(3f, 120f), AdminOnly()));
            WodaLoad = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "RozstapioneWodyObciazenieNa100m3V2", 0.5f, new ConfigDescription("0.42.49: obciążenie przepływu (Y/s) na każde 100 m³ odsuniętej wody, dopóki obniżenie trwa (zamiast stałych 2 Y/s bindruny).", new AcceptableValueRange<float>(0f, 20f), AdminOnly()));
            WodaEitr = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "RozstapioneWodyKosztEitrNa100m3V2", 1.5f, new ConfigDescription("0.42.49: gdy bindruny nie płacą przepływem – eitr za każde 100 m³ nowo odsuniętej wody.", new AcceptableValueRange<float>(0f, 100f), AdminOnly()));
            WodaCircle = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "RozstapioneWodyKragSekundyV1", 90f, new ConfigDescription("0.42.55: ile sekund trzyma się krąg postawiony klawiszem E (LPM – krócej, jak zwykłe obniżenie).", new AcceptableValueRange<float>(SunSeconds, 600f), AdminOnly()));
            WodaMax = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "RozstapioneWodyMaksCzasSekundyV1", 120f, new ConfigDescription("0.42.48: dłużej niż tyle sekund (od teraz) obniżenia nie da się wzmocnić.", new AcceptableValueRange<float>(SunSeconds, 1800f), AdminOnly()));
        }

        /// <summary>
        /// Uses 2 m while the config is unbound and always passes the result through ClampRadius.
        /// </summary>
        private static float WodaRadiusCfg {
            get {
                return MagiaWodaSciezkaRules.ClampRadius(WodaRadius != null ? WodaRadius.Value : 2f);
            }
        }

        internal static float WodaRadiusNow {
            get {
                // The negated comparison also treats NaN as unset, so the runtime radius s_wodaR
                // is used only when it is a positive number.
                if (!(s_wodaR > 0f)) {
                    return WodaRadiusCfg;
                }
                return MagiaWodaSciezkaRules.ClampRadius(s_wodaR);
            }
        }

        private static float WodaDepthNow {
            get {
                return MagiaWodaSciezkaRules.ClampDepth(WodaDepth != null ? WodaDepth.Value : 5f);
            }
        }

        /// <summary>
        /// Each fallback (90, 20 and 0.5) equals the default its setting is bound with, so reads
        /// taken before binding match a fresh config.
        /// </summary>
        private static float WodaCircleNow {
            get {
                if (WodaCircle == null) {
                    return 90f;
                }
                return WodaCircle.Value;
            }
        }

        private static float WodaSecondsNow {
            get {
                if (WodaSeconds == null) {
                    return 20f;
                }
                return WodaSeconds.Value;
            }
        }

        internal static float WodaLoadNow {
            get {
                if (WodaLoad == null) {
                    return 0.5f;
                }
                return WodaLoad.Value;
            }
        }
    }
}
