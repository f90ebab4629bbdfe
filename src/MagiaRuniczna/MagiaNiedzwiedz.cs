/*
 * Runs a world event in which a specially tagged bear is spawned near a player and hunts them.
 * Each client's Tick asks at most once per 60 s, and only when Reason finds no obstacle. Ask picks
 * a spot and sends it to the server. On the server, OnAsk applies rate limits, location checks,
 * the single-beast rule and one chance roll per game day. It then sends a spawn order back to the
 * asking client, and OnSpawn creates the creature there and tags its ZDO. Harmony patches
 * installed by Apply re-attach the beast component when tagged creatures load, scale their hits by
 * tier, and replace their loot. They also hand beasts owned by a departing peer to a nearby
 * player.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // 0.40.581: Niedźwiedź ludożerca – krwistoczerwony niedźwiedź wychodzi z gęstego lasu za plecami
    // gracza z dala od budowli, poluje na niego i znika po 20 minutach. Gdy ofiara wyjdzie z gry,
    // przechodzi na innego gracza w pobliżu, a gdy nikogo nie ma – znika. Ciosy, zdrowie i łupy
    // wg poziomu pokonanych bossów.
    internal static class MagiaNiedzwiedz
    {
        /// <summary>
        /// Stays null until Bind runs. On reads a null entry as enabled, so the event is live by
        /// default.
        /// </summary>
        internal static ConfigEntry<bool> OnCfg;
        internal static ConfigEntry<float> ChanceCfg;

        internal static bool On { get { return OnCfg == null || OnCfg.Value; } }
        /// <summary>
        /// The chance is in percent. Before Bind it is 3; after Bind the config limits it to 0–20.
        /// </summary>
        internal static float Chance { get { return ChanceCfg == null ? 3f : ChanceCfg.Value; } }

        /// <summary>
        /// Both names are registered by EnsureRpc. RpcAsk carries client requests to the server,
        /// and RpcSpawn carries the server's order back to the requesting client.
        /// </summary>
        internal const string RpcAsk = "MR_Niedz_Prosba";
        internal const string RpcSpawn = "MR_Niedz_Postaw";

        /// <summary>
        /// Diagnostic counters. Every one that this class touches is only ever incremented, never
        /// reset.
        /// </summary>
        internal static int Asked, Spawned, Rejected, DayRolls, Cancelled, Hunts, Loots, Deaths, Lost, Hits, SpawnFailed;
        internal static int Handoffs, ServerHandoffs, Retained;

        /// <summary>
        /// Last result of Prefab(). Prefab compares against it so a change is logged only once, and
        /// Status uses it to mention a fallback prefab.
        /// </summary>
        internal static string PrefabUsed;

        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered on. When the game creates a new
        /// instance, the mismatch makes EnsureRpc register again.
        /// </summary>
        private static ZRoutedRpc s_reg;
        /// <summary>
        /// Server side: time in seconds of each sender's last ask that passed the rate check. A
        /// missing entry reads as 0, so a sender's first ask always passes.
        /// </summary>
        private static readonly Dictionary<long, double> s_askLast = new Dictionary<long, double>();
        /// <summary>
        /// Server side: the time each sender last won the daily roll. It enforces the 30-minute gap
        /// per player, is kept in memory only, and is never written for forced asks.
        /// </summary>
        private static readonly Dictionary<long, double> s_player = new Dictionary<long, double>();
        /// <summary>
        /// Client side: the Time.time at which Tick may ask next.
        /// </summary>
        private static float s_askAt;

        /// <summary>
        /// Call this before Apply/Tick so On and Chance reflect the config. Both entries are marked
        /// admin-only.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            string sec = "15 - Świat (synchronizowane z serwera)";
            OnCfg = cfg.Bind(sec, "NiedzwiedzLudozercaV1", true,
                new ConfigDescription("0.40.581: zdarzenie „Niedźwiedź ludożerca” – w gęstym lesie (każdy biom, każda pora) za plecami gracza wychodzi krwistoczerwony niedźwiedź (×1,3, ×4 zdrowia, mocniejsze ciosy, siła wg pokonanych bossów, bez gwiazdek) i poluje na tego gracza. Dobre łupy. Fałsz = bez zdarzenia.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The chance value is capped by the AcceptableValueRange to 0–20 percent.
            ChanceCfg = cfg.Bind(sec, "NiedzwiedzLudozercaSzansaNaDzienV1", 3f,
                new ConfigDescription("0.40.581: szansa (%) na Niedźwiedzia ludożercę – JEDNO losowanie na dobę gry na świat, przy pierwszej prośbie tego dnia, gdy gracz jest w gęstym lesie z dala od budowli. Domyślnie 3%. „Przywołaj niedźwiedzia” administratora pomija losowanie.",
                    new AcceptableValueRange<float>(0f, 20f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        // -- instalacja ---------------------------------------------------------------

        internal static void Apply(Harmony h)
        {
            // Each patch is applied only if its target method exists. A missing Damage or
            // RemovePeer target logs one warning, and the feature then falls back to ordinary
            // behaviour.
            try
            {
                // The Awake postfix re-attaches the beast component whenever a tagged creature is
                // instantiated from its ZDO, for example on another client or after an ownership
                // change.
                MethodInfo awake = AccessTools.DeclaredMethod(typeof(Character), "Awake");
                if (awake != null)
                    h.Patch(awake, postfix: new HarmonyMethod(typeof(MagiaNiedzwiedz), "PostAwake"));

                MethodInfo dmg = AccessTools.DeclaredMethod(typeof(Character), "Damage", new Type[] { typeof(HitData) });
                if (dmg != null)
                    h.Patch(dmg, prefix: new HarmonyMethod(typeof(MagiaNiedzwiedz), "PreDamage"));
                else MagiaLog.Once("niedz.damage", "[Niedźwiedź] brak Character.Damage(HitData) – ciosy jak zwykłego niedźwiedzia", LogLevel.Warning);

                MethodInfo drop = AccessTools.DeclaredMethod(typeof(CharacterDrop), "GenerateDropList");
                if (drop != null)
                    h.Patch(drop, postfix: new HarmonyMethod(typeof(MagiaNiedzwiedz), "PostDropList"));

                // As a prefix, this runs before ZDOMan handles the leaving peer, so the peer's
                // beasts can still be found by owner and handed over.
                MethodInfo rm = AccessTools.DeclaredMethod(typeof(ZDOMan), "RemovePeer", new Type[] { typeof(ZNetPeer) });
                if (rm != null)
                    h.Patch(rm, prefix: new HarmonyMethod(typeof(MagiaNiedzwiedz), "PrePeerGone"));
                else MagiaLog.Once("niedz.removepeer", "[Niedźwiedź] brak ZDOMan.RemovePeer – po wyjściu ofiary niedźwiedź znika jak dotąd", LogLevel.Warning);

                // Has its own try, so a missing field only leaves Target null and does not undo
                // the patches above.
                try { Target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature"); }
                catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedz.Apply#target", e); }
            }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedz.Apply", e); }
        }

        // -- niedźwiedź ---------------------------------------------------------------

        private static void PostAwake(Character __instance)
        {
            try
            {
                // "mr_niedz" holds the spawn time in milliseconds. Only creatures tagged by
                // OnSpawn or SpawnFromWell968 have a positive value.
                if (__instance == null || __instance is Player) return;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || nv.GetZDO().GetLong("mr_niedz", 0L) <= 0L) return;
                Attach(__instance);
            }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedz.PostAwake", e); }
        }

        /// <summary>
        /// Idempotent: it returns the existing component instead of adding a second one, so
        /// PostAwake and the spawn paths can both call it.
        /// </summary>
        internal static MagiaNiedzwiedzBeast Attach(Character c)
        {
            if (c == null) return null;
            MagiaNiedzwiedzBeast bw = c.GetComponent<MagiaNiedzwiedzBeast>();
            return bw != null ? bw : c.gameObject.AddComponent<MagiaNiedzwiedzBeast>();
        }

        // 0.40.581: ciosy niedźwiedzia ludożercy przez mnożnik poziomu bossów.
        private static void PreDamage(Character __instance, HitData hit)
        {
            try
            {
                // With no beast component present locally, every ordinary hit leaves here without
                // any component lookup.
                if (MagiaNiedzwiedzBeast.All.Count == 0 || hit == null) return;
                Character att = hit.GetAttacker();
                // Self-inflicted hits are not scaled.
                if (att == null || att == __instance) return;
                MagiaNiedzwiedzBeast bw = att.GetComponent<MagiaNiedzwiedzBeast>();
                if (bw == null) return;
                // Scales the whole hit by the tier factor from MagiaNiedzwiedzRules.Damage; Hits
                // counts each scaled blow.
                hit.ApplyModifier(MagiaNiedzwiedzRules.Damage(bw.Tier));
                Hits++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedz.PreDamage", e); }
        }

        /// <summary>
        /// Replaces the game's drop list entirely with MagiaNiedzwiedzRules.Loot for this tier.
        /// Loot gets one random roll and is filtered to item names that ObjectDB knows.
        /// </summary>
        private static void PostDropList(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                if (__instance == null) return;
                MagiaNiedzwiedzBeast bw = __instance.GetComponent<MagiaNiedzwiedzBeast>();
                if (bw == null || ObjectDB.instance == null) return;
                List<KeyValuePair<string, int>> list = MagiaNiedzwiedzRules.Loot(bw.Tier, UnityEngine.Random.value,
                    n => ObjectDB.instance.GetItemPrefab(n) != null);
                var dropped = new List<KeyValuePair<GameObject, int>>();
                // Stacked drops appear one unit above the bear's position.
                Vector3 at = __instance.transform.position + Vector3.up;
                foreach (KeyValuePair<string, int> kv in list)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(kv.Key);
                    if (prefab == null) continue;
                    // Counts of 1 or less go back through __result as a single item. Larger counts
                    // are spawned here by Stack and so are missing from the returned list.
                    // Example: {A,1},{B,7} gives __result=[A×1], and B is spawned directly.
                    if (kv.Value <= 1) dropped.Add(new KeyValuePair<GameObject, int>(prefab, 1));
                    else Stack(prefab, kv.Value, at);
                }
                // The log line below still lists every rolled entry, including those spawned by
                // Stack.
                __result = dropped;
                Loots++;
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.581: Niedźwiedź ludożerca – łupy (poziom " + bw.Tier + "): "
                    + string.Join(", ", list.ConvertAll(kv => kv.Key + " ×" + kv.Value).ToArray()));
            }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedz.PostDropList", e); }
        }

        // Drop do sztuk <= stack size prefabu (inaczej gra ucina); reszta leci dalej kawałkami.
        private static void Stack(GameObject prefab, int count, Vector3 at)
        {
            // Splits count into world stacks of at most the prefab's max stack size. Example:
            // count 120 with max 50 gives stacks of 50, 50, 20. The guard caps the loop at 19
            // instantiations.
            int rest = count, guard = 0;
            while (rest > 0 && ++guard < 20)
            {
                GameObject g = UnityEngine.Object.Instantiate(prefab,
                    at + UnityEngine.Random.insideUnitSphere * 0.5f,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                ItemDrop id = g.GetComponent<ItemDrop>();
                // The stack size is read from the spawned instance and floored at 1. If the
                // ItemDrop is missing, each object counts as one unit.
                int max = id != null && id.m_itemData != null && id.m_itemData.m_shared != null ? Math.Max(1, id.m_itemData.m_shared.m_maxStackSize) : 1;
                int n = Math.Min(rest, max);
                // Without an ItemDrop the object is still created, and n is still subtracted from
                // rest.
                if (id != null) { id.m_itemData.m_worldLevel = (byte)Game.m_worldLevel; id.SetStack(n); }
                rest -= n;
            }
        }

        // -- prośba serwer↔klient -----------------------------------------------------

        private static void EnsureRpc()
        {
            // s_reg is set even if Register threw, so registration is not retried on the same
            // instance.
            if (ZRoutedRpc.instance == null || s_reg == ZRoutedRpc.instance) return;
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
                ZRoutedRpc.instance.Register<ZPackage>(RpcSpawn, OnSpawn);
            }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedz.EnsureRpc", e); }
            s_reg = ZRoutedRpc.instance;
        }

        /// <summary>
        /// Returns the first candidate name that ZNetScene knows, as chosen by
        /// MagiaNiedzwiedzRules.PickPrefab, or null. A missing scene gives null without touching
        /// PrefabUsed.
        /// </summary>
        internal static string Prefab()
        {
            if (ZNetScene.instance == null) return null;
            string p = MagiaNiedzwiedzRules.PickPrefab(n => ZNetScene.instance.GetPrefab(n) != null);
            if (p != PrefabUsed)
            {
                PrefabUsed = p;
                if (p == null) MagiaRunicznaPlugin.Log?.LogWarning("0.40.581: Niedźwiedź ludożerca – w tej wersji gry nie ma ani Bjorn, ani Unbjorn, ani Wolf – zdarzenie nieaktywne");
                else if (MagiaNiedzwiedzRules.IsFallback(p)) MagiaRunicznaPlugin.Log?.LogWarning("0.40.581: Niedźwiedź ludożerca – brak prefabu Bjorn w tej wersji gry, zastępczo „" + p + "”");
                else MagiaRunicznaPlugin.Log?.LogInfo("0.40.581: Niedźwiedź ludożerca – prefab z gry „" + p + "”");
            }
            return p;
        }

        /// <summary>
        /// Forest factor at ground point (x, z). On an exception it returns the fixed value 99, and
        /// MagiaNiedzwiedzRules.Forest decides what that means.
        /// </summary>
        internal static float Forest(float x, float z) { try { return WorldGenerator.GetForestFactor(new Vector3(x, 0f, z)); } catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedz.Forest", e); return 99f; } }

        /// <summary>
        /// Shared, non-reentrant buffer for Trees. OverlapSphereNonAlloc fills at most 128
        /// colliders and ignores the rest.
        /// </summary>
        private static readonly Collider[] s_cols = new Collider[128];

        /// <summary>
        /// True when at least four distinct trees lie within 25 m of the ground point. The HashSet
        /// merges several colliders of one tree, so 6 colliders from 3 trees still gives false.
        /// </summary>
        internal static bool Trees(float x, float z)
        {
            try
            {
                int n = Physics.OverlapSphereNonAlloc(new Vector3(x, MagiaZjawy.Height(x, z), z), 25f, s_cols, -1, QueryTriggerInteraction.Ignore);
                var ids = new HashSet<TreeBase>();
                for (int i = 0; i < n; i++) { TreeBase t = s_cols[i] != null ? s_cols[i].GetComponentInParent<TreeBase>() : null; if (t != null) ids.Add(t); }
                return ids.Count >= 4;
            }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedz.Trees", e); return false; }
        }

        /// <summary>
        /// Reports whether the ground point falls in a PlayerBase effect area within 40 m. An
        /// exception returns true, which treats the spot as built-up and blocks the event there.
        /// </summary>
        private static bool BuiltNear(float x, float z)
        {
            try { return EffectArea.IsPointInsideArea(new Vector3(x, MagiaZjawy.Height(x, z), z), EffectArea.Type.PlayerBase, 40f) != null; }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedz.BuiltNear", e); return true; }
        }

        /// <summary>
        /// Returns null when a request may be sent, or a short Polish reason otherwise. Tick and
        /// Status both use it. Prefab() comes last because it can also write a log line.
        /// </summary>
        internal static string Reason(Player p)
        {
            if (!On) return "wyłączony";
            if (p == null || p.IsDead()) return "brak postaci";
            if (p.InInterior()) return "w podziemiach";
            Vector3 pos = p.transform.position;
            if (!MagiaNiedzwiedzRules.Forest(Forest(pos.x, pos.z))) return "nie w gęstym lesie";
            if (BuiltNear(pos.x, pos.z)) return "przy budowlach";
            // This sees only beasts whose component is loaded on this client. The server's
            // Beasts() check in OnAsk covers the whole world.
            if (MagiaNiedzwiedzBeast.All.Count > 0) return "już poluje";
            if (Prefab() == null) return "brak niedźwiedzia w grze";
            return null;
        }

        // Co 60 s u każdego gracza; serwer losuje.
        internal static void Tick()
        {
            // Call this regularly. The 60-s spacing comes from s_askAt, not from the caller.
            EnsureRpc();
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Skips only while now lies in the 65 s before s_askAt. Example: s_askAt=100 skips for
            // 35<t<100. If s_askAt were somehow more than 65 s ahead, it asks anyway. The initial
            // 0 lets the first call through.
            if (Time.time < s_askAt && Time.time > s_askAt - 60f - 5f) return;
            // The next slot is reserved before Reason runs, so a failed check also waits 60 s.
            s_askAt = Time.time + 60f;
            if (Reason(p) != null) return;
            Ask(p, false);
        }

        /// <summary>
        /// Sends a spawn request and returns true once it is sent, not once a bear exists. force
        /// marks an administrator request, which the server exempts from the daily roll. LastReply
        /// carries messages for the caller to show.
        /// </summary>
        internal static bool Ask(Player p, bool force)
        {
            try
            {
                EnsureRpc();
                if (p == null || ZRoutedRpc.instance == null || WorldGenerator.instance == null)
                { MagiaZjawy.LastReply = MagiaLang.Tr("Brak świata."); return false; }
                if (Prefab() == null)
                {
                    MagiaZjawy.LastReply = MagiaLang.Tr("Brak niedźwiedzia w tej wersji gry.");
                    MagiaZjawy.ClientLog("Niedźwiedź: brak prefabu", force);
                    return false;
                }
                Vector3 pos = p.transform.position;
                // The camera's view direction, or the player's facing if there is no camera, goes
                // to Pick together with the water, height, forest, building and tree callbacks and
                // one random roll.
                Vector3 fwd = GameCamera.instance != null ? GameCamera.instance.transform.forward : p.transform.forward;
                float x, z;
                if (!MagiaNiedzwiedzRules.Pick(pos.x, pos.z, fwd.x, fwd.z,
                        MagiaZjawy.Water, MagiaZjawy.Height, Forest, BuiltNear, Trees,
                        UnityEngine.Random.value, out x, out z))
                {
                    if (force) MagiaZjawy.LastReply = MagiaLang.Tr("Brak gęstego lasu 45–70 m wokół (z dala od budowli).");
                    MagiaZjawy.ClientLog("Niedźwiedź: brak miejsca w lesie", force);
                    return false;
                }
                var pkg = new ZPackage();
                // Format version 1; OnAsk drops any package with a different first int.
                pkg.Write(1);
                pkg.Write(force);
                pkg.Write(new Vector3(x, MagiaZjawy.Height(x, z), z));
                if (force) MagiaZjawy.LastReply = MagiaLang.Tr("Prośba wysłana…");
                if (ZNet.instance != null && ZNet.instance.IsServer())
                    OnAsk(ZDOMan.GetSessionID(), new ZPackage(pkg.GetArray()));
                else
                {
                    ZNetPeer srv = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                    // Without a server peer nothing is sent and Asked is not counted.
                    if (srv == null) return false;
                    ZRoutedRpc.instance.InvokeRoutedRPC(srv.m_uid, RpcAsk, new object[] { pkg });
                }
                Asked++;
                MagiaZjawy.ClientLog("Niedźwiedź: proponuję (" + x.ToString("0") + ", " + z.ToString("0") + "), "
                    + Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(x, z)).ToString("0") + " m od gracza"
                    + (force ? " (administrator)" : ""), false);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedz.Ask", e); return false; }
        }

        /// <summary>
        /// Only forced (administrator) requests get replies. The local sender's reply goes straight
        /// into LastReply; other senders get it through the "MR_Zjawa_Odp" routed RPC.
        /// </summary>
        private static void Reply(long to, bool force, string text)
        {
            if (!force || string.IsNullOrEmpty(text)) return;
            if (to == ZDOMan.GetSessionID())
            { MagiaZjawy.LastReply = MagiaLang.Tr(text); MagiaZjawy.ClientLog("odpowiedź serwera: " + MagiaZjawy.LastReply, true); return; }
            try { ZRoutedRpc.instance.InvokeRoutedRPC(to, "MR_Zjawa_Odp", new object[] { text }); }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedz.Reply", e); }
        }

        /// <summary>
        /// Server handler. The gates run in this order: version, rate limit, admin right, enabled
        /// flag, location validation, existing beast, then world gap, player gap, day roll and
        /// chance.
        /// </summary>
        private static void OnAsk(long sender, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) return;
                if (pkg.ReadInt() != 1) return;
                bool force = pkg.ReadBool();
                Vector3 req = pkg.ReadVector3();
                double now = MagiaZjawy.NowSec();
                double last;
                s_askLast.TryGetValue(sender, out last);
                // Minimum spacing between asks is 3 s for forced requests and 20 s otherwise.
                if (!MagiaZjawyRules.GapOk(last, now, force ? 3d : 20d))
                { Rejected++; Reply(sender, force, "Za często – poczekaj chwilę."); return; }
                // Stamped before the admin check, so a refused forced ask from a non-admin still
                // starts the 3-s wait.
                s_askLast[sender] = now;
                if (force && !MagiaZjawy.SenderAdmin(sender))
                { Rejected++; Reply(sender, true, "Tylko administrator."); return; }
                // When the event is off, ordinary asks are dropped without a reply.
                if (!force && !On) return;
                Vector3 pp;
                // known=false (server has no position for the sender) is passed on, and Validate
                // decides how to treat it.
                bool known = MagiaZjawy.SenderPos(sender, out pp);
                WorldGenerator wg = WorldGenerator.instance;
                // With no WorldGenerator, Validate receives a null height function.
                Func<float, float, float> height = wg != null ? new Func<float, float, float>((x, z) => wg.GetHeight(x, z)) : null;
                string bad = MagiaNiedzwiedzRules.Validate(known, pp.x, pp.z, req.x, req.z,
                    MagiaZjawy.Water, height, Forest, force);
                if (bad != null)
                {
                    Rejected++;
                    Reply(sender, force, "Serwer odrzucił miejsce: " + bad + ".");
                    // Logs on every twentieth rejection (counts 1, 21, 41…). Rejected also
                    // includes rate-limit and admin refusals.
                    if (Rejected % 20 == 1) MagiaRunicznaPlugin.Log?.LogWarning("0.40.581: Niedźwiedź – odrzucone od " + sender + ": " + bad);
                    return;
                }
                if (Beasts().Count > 0) { Reply(sender, force, "Niedźwiedź ludożerca już poluje."); return; }
                if (!force)
                {
                    double byPlayer;
                    s_player.TryGetValue(sender, out byPlayer);
                    // 10 min od ostatniego niedźwiedzia na świecie, 30 min dla tego samego gracza
                    // i jedno losowanie na dobę gry.
                    if (!MagiaZjawyRules.GapOk(MagiaZjawy.LoadLast("mr_niedz_last"), now, 600d)) return;
                    if (!MagiaZjawyRules.GapOk(byPlayer, now, 1800d)) return;
                    long day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0L;
                    // The day is saved before rolling, so each game day gets exactly one roll
                    // whether it wins or loses.
                    if (!MagiaZjawyRules.DayRollDue((long)MagiaZjawy.LoadLast("mr_niedz_d"), day)) return;
                    MagiaZjawy.SaveLast("mr_niedz_d", day);
                    DayRolls++;
                    if (!MagiaZjawyRules.Roll(MagiaZjawyRules.ClampDayChance(Chance), 1f, UnityEngine.Random.value))
                    { MagiaRunicznaPlugin.Log?.LogInfo("0.40.581: Niedźwiedź ludożerca – losowanie dnia " + day + ": nie (szansa " + Chance.ToString("0.#") + "%)"); return; }
                    // The world and per-player timestamps are only set on a winning roll.
                    s_player[sender] = now;
                    MagiaZjawy.SaveLast("mr_niedz_last", now);
                }
                string pfab = Prefab();
                if (pfab == null) { Reply(sender, force, "Brak niedźwiedzia w tej wersji gry."); return; }
                // The tier is taken on the server when it approves the request and travels with
                // the order.
                int tier = UpiornyGon.TierNow;
                var msg = new ZPackage();
                // Order format version 1: prefab name, position, tier, force. OnSpawn reads the
                // fields in this order.
                msg.Write(1);
                msg.Write(pfab);
                msg.Write(req);
                msg.Write(tier);
                msg.Write(force);
                if (sender == ZDOMan.GetSessionID()) OnSpawn(sender, new ZPackage(msg.GetArray()));
                else ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcSpawn, new object[] { msg });
                // Counts approval; the bear itself is created later on the requesting client.
                Spawned++;
                Reply(sender, force, "Niedźwiedź ludożerca wyszedł na łowy.");
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.581: Niedźwiedź ludożerca – serwer zgodził się: " + pfab + " w " + req.ToString("0")
                    + ", poziom " + tier + ", ofiara " + sender + (force ? " (administrator)" : ""));
            }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedz.OnAsk", e); }
        }

        /// <summary>
        /// Runs on the requesting client, which becomes the instantiating side of the new creature.
        /// Orders not sent by the server, or with an unknown version, are ignored.
        /// </summary>
        private static void OnSpawn(long sender, ZPackage pkg)
        {
            try
            {
                if (!MagiaZjawy.FromServer(sender)) { SpawnFailed++; MagiaZjawy.ClientLog("Niedźwiedź: polecenie nie od serwera (" + sender + ") – pomijam", false); return; }
                if (pkg == null || pkg.ReadInt() != 1) { SpawnFailed++; MagiaZjawy.ClientLog("Niedźwiedź: nieznana wersja polecenia – pomijam", false); return; }
                string name = pkg.ReadString();
                Vector3 pos = pkg.ReadVector3();
                int tier = pkg.ReadInt();
                bool admin = pkg.ReadBool();
                Player p = Player.m_localPlayer;
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (p == null || prefab == null) { SpawnFailed++; MagiaZjawy.ClientLog("Niedźwiedź: nie postawiony – " + (p == null ? "brak postaci" : "brak prefabu " + name), admin); return; }
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
                // The requested height is replaced by ground height, raised to water level if
                // lower, plus 0.3 m.
                pos.y = Mathf.Max(ground, MagiaZjawy.Water) + 0.3f;
                Vector3 to = p.transform.position - pos; to.y = 0f;
                // If the spot coincides with the player, facing falls back to world forward so
                // LookRotation gets a non-zero vector.
                if (to.sqrMagnitude < 0.01f) to = Vector3.forward;
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(to));
                ZNetView nv = go.GetComponent<ZNetView>();
                ZDO z = nv != null ? nv.GetZDO() : null;
                if (z == null) { UnityEngine.Object.Destroy(go); SpawnFailed++; MagiaZjawy.ClientLog("Niedźwiedź: nie postawiony – brak ZDO", admin); return; }
                double now = MagiaZjawy.NowSec();
                // Not persistent, so the creature is not kept in the world save.
                z.Persistent = false;
                // Timestamps are stored in milliseconds. "mr_niedz" > 0 is the tag that PostAwake,
                // Beasts and PrePeerGone look for.
                z.Set("mr_niedz", (long)(now * 1000d));
                z.Set("mr_niedz_tier", MagiaNiedzwiedzRules.ClampTier(tier));
                z.Set("mr_niedz_prey", p.GetZDOID());
                z.Set("mr_niedz_preyn", p.GetPlayerName());
                z.Set("magia_born_ms", (long)(now * 1000d));
                // End time is now + 1200 s (20 minutes), in milliseconds.
                z.Set("mr_odyn_end", (long)((now + 1200d) * 1000d));
                Character ch = go.GetComponent<Character>();
                if (ch != null)
                {
                    Attach(ch);
                    // Level is raised to at least 1, and health is filled only after Attach and
                    // SetLevel so it starts at the resulting maximum.
                    ch.SetLevel(Math.Max(1, ch.GetLevel()));
                    ch.SetHealth(ch.GetMaxHealth());
                    MagiaRunicznaPlugin.Log?.LogInfo("0.40.585: Niedźwiedź ludożerca – zdrowie " + ch.GetMaxHealth().ToString("0")
                        + " (×" + MagiaNiedzwiedzRules.Health(MagiaNiedzwiedzRules.ClampTier(tier)).ToString("0.#") + ", poziom " + tier + ")");
                }
                if (go.GetComponent<MagiaOdynTimed>() == null) go.AddComponent<MagiaOdynTimed>();
                MagiaOdyn.Notice(MagiaLang.Tr("Poluje na Ciebie bestia."), 8f);
                MagiaZjawy.ClientLog("Niedźwiedź ludożerca (" + name + ", poziom " + tier + ") wyszedł "
                    + Utils.DistanceXZ(p.transform.position, pos).ToString("0") + " m od gracza i poluje" + (admin ? " (administrator)" : ""), false);
            }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedz.OnSpawn", e); }
        }

        // 0.40.968: niedźwiedź ludożerca ze Studni Odyna. Ta sama robota co po prośbie gracza, ale
        // bez prośby i bez sprawdzania miejsca.
        internal static bool SpawnFromWell968(Player p, Vector3 a, out string why)
        {
            why = null;
            try
            {
                string pfab = Prefab();
                GameObject prefab = pfab != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(pfab) : null;
                if (p == null) { why = "brak postaci"; return false; }
                if (prefab == null) { why = "brak niedźwiedzia w tej wersji gry"; return false; }
                int tier = UpiornyGon.TierNow;
                float g = MagiaZjawy.Height(a.x, a.z);
                // A NaN ground height falls back to the given y.
                if (float.IsNaN(g)) g = a.y;
                a.y = Mathf.Max(g, MagiaZjawy.Water) + 0.3f;
                Vector3 to = p.transform.position - a; to.y = 0f;
                if (to.sqrMagnitude < 0.01f) to = Vector3.forward;
                GameObject go = UnityEngine.Object.Instantiate(prefab, a, Quaternion.LookRotation(to));
                ZNetView nv = go.GetComponent<ZNetView>();
                ZDO z = nv != null ? nv.GetZDO() : null;
                if (z == null) { UnityEngine.Object.Destroy(go); why = "brak ZDO"; return false; }
                double now = MagiaZjawy.NowSec();
                z.Persistent = false;
                z.Set("mr_niedz", (long)(now * 1000d));
                z.Set("mr_niedz_tier", MagiaNiedzwiedzRules.ClampTier(tier));
                z.Set("mr_niedz_prey", p.GetZDOID());
                z.Set("mr_niedz_preyn", p.GetPlayerName());
                z.Set("magia_born_ms", (long)(now * 1000d));
                z.Set("mr_odyn_end", (long)((now + 1200d) * 1000d));
                Character ch = go.GetComponent<Character>();
                if (ch != null) { Attach(ch); ch.SetLevel(Math.Max(1, ch.GetLevel())); ch.SetHealth(ch.GetMaxHealth()); }
                if (go.GetComponent<MagiaOdynTimed>() == null) go.AddComponent<MagiaOdynTimed>();
                // Counted as Spawned just like a server-approved bear.
                Spawned++;
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.968: Niedźwiedź ludożerca ze Studni Odyna (" + pfab + ", poziom " + tier + ") w " + a.ToString("0") + ", ofiara " + p.GetPlayerName());
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedz.SpawnFromWell968", e); why = e.Message; return false; }
        }

        // -- oddanie / wygaszenie -----------------------------------------------------

        internal static List<ZDO> Beasts()
        {
            var list = new List<ZDO>();
            try
            {
                if (ZDOMan.instance == null) return list;
                foreach (string name in MagiaNiedzwiedzRules.Prefabs)
                {
                    // s_buf is cleared once per name because the iterative call appends across its
                    // steps.
                    s_buf.Clear();
                    int scene = 0, guard = 0;
                    while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(name, s_buf, ref scene) && ++guard < 100000) { }
                    foreach (ZDO z in s_buf)
                        if (z != null && z.IsValid() && z.GetLong("mr_niedz", 0L) > 0L) list.Add(z);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedz.Beasts", e); }
            return list;
        }

        // 0.40.585: po odlocie ofiary niedźwiedź przechodzi na innego gracza w 64 m;
        // gdy nikogo nie ma, odchodzi jak dotąd.
        private static void PrePeerGone(ZNetPeer netPeer)
        {
            try
            {
                if (netPeer == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
                foreach (ZDO z in Beasts())
                {
                    if (z.GetOwner() != netPeer.m_uid) continue;
                    Vector3 a = z.GetPosition();
                    List<KeyValuePair<long, float>> cand = new List<KeyValuePair<long, float>>();
                    foreach (ZNetPeer q in ZNet.instance.GetPeers())
                        if (q != null && q != netPeer && q.IsReady())
                            cand.Add(new KeyValuePair<long, float>(q.m_uid, Utils.DistanceXZ(q.m_refPos, a)));
                    // The host's own player is not among GetPeers, so it is added under the local
                    // session ID.
                    if (Player.m_localPlayer != null)
                        cand.Add(new KeyValuePair<long, float>(ZDOMan.GetSessionID(), Utils.DistanceXZ(Player.m_localPlayer.transform.position, a)));
                    long heir = MagiaNiedzwiedzRules.PickHeir(netPeer.m_uid, cand);
                    if (heir == 0L)
                        MagiaRunicznaPlugin.Log?.LogInfo("0.40.585: Niedźwiedź ludożerca – ofiara wyszła z gry, nikogo w " + 64f.ToString("0") + " m, znika");
                    else
                    {
                        GiveAway(z, heir);
                        ServerHandoffs++;
                        MagiaRunicznaPlugin.Log?.LogInfo("0.40.585: Niedźwiedź ludożerca – ofiara wyszła z gry, stwór przechodzi do " + heir + " na " + 60f.ToString("0") + " s");
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedz.PrePeerGone", e); }
        }

        /// <summary>
        /// Transfers a beast to heir. It records the first leave time, adjusts the end time through
        /// RetainEnd, and clears the prey so the beast stops tracking the old victim.
        /// </summary>
        internal static void GiveAway(ZDO z, long heir)
        {
            double now = MagiaZjawy.NowSec();
            // Only the first handoff is recorded; later handoffs keep the original leave time.
            if (z.GetLong("mr_niedz_left", 0L) <= 0L) z.Set("mr_niedz_left", (long)(now * 1000d));
            // Converts milliseconds to seconds for RetainEnd and back. Example: a stored 1,200,000
            // ms is passed as 1200 s.
            z.Set("mr_odyn_end", (long)(MagiaNiedzwiedzRules.RetainEnd(now, z.GetLong("mr_odyn_end", 0L) / 1000d) * 1000d));
            z.Set("mr_niedz_prey", ZDOID.None);
            z.Persistent = false;
            z.SetOwner(heir);
        }

        /// <summary>
        /// Destroys every tagged beast found by Beasts() through MagiaGlyphLimits.Destroy and
        /// returns how many there were.
        /// </summary>
        internal static int ServerCancel()
        {
            int n = 0;
            try
            {
                foreach (ZDO z in Beasts()) { MagiaGlyphLimits.Destroy(z); n++; }
                if (n > 0) Cancelled += n;
            }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedz.ServerCancel", e); }
            if (n > 0) MagiaRunicznaPlugin.Log?.LogInfo("0.40.581: Niedźwiedź ludożerca – odwołany (" + n + ")");
            return n;
        }

        /// <summary>
        /// Reports in order of certainty: a beast loaded nearby, then one known anywhere in ZDOs,
        /// then the current Reason. A fallback prefab is appended if one is in use.
        /// </summary>
        internal static string Status(Player p)
        {
            if (MagiaNiedzwiedzBeast.All.Count > 0) return "Niedźwiedź ludożerca: poluje w pobliżu.";
            if (Beasts().Count > 0) return "Niedźwiedź ludożerca: gdzieś w lesie.";
            string why = Reason(p);
            return "Niedźwiedź ludożerca: " + (why == null ? "warunki spełnione" : "teraz nie (" + why + ")") + "."
                + (MagiaNiedzwiedzRules.IsFallback(PrefabUsed) ? " (zastępczo " + PrefabUsed + ")" : "");
        }

        /// <summary>
        /// Shared by Beasts; not safe for nested or concurrent calls.
        /// </summary>
        private static readonly List<ZDO> s_buf = new List<ZDO>();

        /// <summary>
        /// Filled by Apply; stays null if the field could not be found.
        /// </summary>
        internal static AccessTools.FieldRef<MonsterAI, Character> Target;
    }
}
