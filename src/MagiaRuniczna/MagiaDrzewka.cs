/*
 * Adds three custom skills for runes, meditation and artifacts, and a tree of nodes the local
 * player buys with points earned from those skill levels and from boss keys. Harmony patches on
 * Skills, Player, Character and SEMan register the skills, raise them on casts, Essence grants and
 * mod piece placement, and apply node effects to fall damage and potion duration. Owned node ids
 * live in the player's m_customData and are loaded lazily by Ensure, keyed to the player ID, which
 * almost every accessor calls first. Limits and multipliers come from MagiaDrzewkaRules using the
 * owned set, or every live node in test mode, while characters marked legacy keep the old limits.
 * Publish copies limits onto the local player's ZDO so other clients can read the ward limit and
 * circle-bond permission, and Apply must run before any of this.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

// 0.42.121: drzewka umiejętności.
namespace MagiaRuniczna
{
    /// <summary>
    /// Static state shared by all callers: the owned set, the legacy flag and the load marker
    /// always refer to the current local player only.
    /// </summary>
    internal static class MagiaDrzewka
    {
        // ---- gniazdo save: "id1,id2,..." (w kolejności wykupienia = rosnącej) ----
        internal const string SaveKey = "mr_drzewka_v1";
        /// <summary>
        /// Ensure writes this once per character, so the new-or-legacy decision is made only on the
        /// first load. A missing or empty value triggers detection again.
        /// </summary>
        internal const string StateKey = "mr_drzewka_stan"; // "L" = postać dawna, "N" = nowa
        // broadcast limitów (ZDO właściciela)
        internal const string ZSeq = "mr_drz_seq";
        internal const string ZPillar = "mr_drz_slup";
        internal const string ZWard = "mr_drz_kamien";
        internal const string ZWardRange = "mr_drz_zasieg_kamien";

        // ---- config ----
        internal static ConfigEntry<bool> Cfg;
        /// <summary>
        /// Scales every skill gain in Raise. Its range is 0 to 20, so 0 stops all tree skills from
        /// rising.
        /// </summary>
        internal static ConfigEntry<float> Tempo;
        /// <summary>
        /// An unbound config counts as enabled, so calls made before Apply behave as if the trees
        /// are on.
        /// </summary>
        internal static bool On { get { return Cfg == null || Cfg.Value; } }

        /// <summary>
        /// Called once at startup. Everything runs in one try, so an exception partway through
        /// leaves the later patches and texts unapplied and only logs the site.
        /// </summary>
        internal static void Apply(Harmony h, ConfigFile cfg)
        {
            try
            {
                Cfg = cfg.Bind("Drzewka", "DrzewkaUmiejetnosciV1", true,
                    new ConfigDescription("0.42.121: drzewka Run, Medytacji i Artefaktów. Wyłączone = dawne limity (9 sekwencji, 5 słupów, 5 kamieni) i bindruny bez węzłów.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
                Tempo = cfg.Bind("Drzewka", "DrzewkaTempoNaukiV1", 1f,
                    new ConfigDescription("0.42.121: mnożnik nauki umiejętności Runy, Medytacja, Artefakty.", new AcceptableValueRange<float>(0f, 20f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
                // definicje umiejętności drzewek
                for (int i = 0; i < 3; i++)
                {
                    // The description is a localization token that Texts fills in. The icon is
                    // drawn in code by Icon.
                    s_defs[i] = new Skills.SkillDef { m_skill = Types[i],
                        m_description = "$skilldesc_mr_drz" + i, m_icon = Icon(i), m_increseStep = 1f };
                }
                System.Type t = typeof(MagiaDrzewka);
                // Without these two postfixes, the game would not recognise the hashed skill types
                // in Types as real skills.
                h.Patch(AccessTools.Method(typeof(Skills), "GetSkillDef"), postfix: new HarmonyMethod(t, "DefPost"));
                h.Patch(AccessTools.Method(typeof(Skills), "IsSkillValid"), postfix: new HarmonyMethod(t, "ValidPost"));
                // Looked up by exact signature and patched only when found. If it is missing,
                // placing pieces simply never raises the artifacts skill.
                System.Reflection.MethodInfo tpp = AccessTools.Method(typeof(Player), "TryPlacePiece", new[] { typeof(Piece) });
                if (tpp != null) { h.Patch(tpp, postfix: new HarmonyMethod(t, "PlacePost")); }
                // Runs on every local spawn, including respawns, so the owned set is re-read from
                // saved data.
                h.Patch(AccessTools.Method(typeof(Player), "OnSpawned"), postfix: new HarmonyMethod(t, "SpawnPost"));
                // obrażenia od upadku — prefix na Character.Damage.
                h.Patch(AccessTools.Method(typeof(Character), "Damage"), prefix: new HarmonyMethod(t, "DamagePre"));
                // dłuższy wywar: postfix na SEMan.AddStatusEffect.
                System.Reflection.MethodInfo add = AccessTools.Method(typeof(SEMan), "AddStatusEffect",
                    new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float) });
                // Only this four-parameter overload is patched, and only if it exists.
                if (add != null) { h.Patch(add, postfix: new HarmonyMethod(t, "SePost")); }
                Texts();
                MagiaRunicznaPlugin.Log?.LogInfo("[drzewka] " + (On ? "WŁĄCZONE" : "wyłączone w configu"));
            }
            catch (Exception e) { MagiaLog.Site("Drzewka.Apply", e); }
        }

        // definicja umiejętności drzewka
        private static void DefPost(Skills.SkillType type, ref Skills.SkillDef __result)
        {
            // Replaces the result only for the three tree skills, and only once Apply has filled
            // s_defs.
            for (int i = 0; i < 3; i++) { if (type == Types[i] && s_defs[i] != null) { __result = s_defs[i]; return; } }
        }

        /// <summary>
        /// Forces the game to accept the three custom skill types as valid, while other types keep
        /// the game's answer.
        /// </summary>
        private static void ValidPost(Skills.SkillType type, ref bool __result)
        {
            for (int i = 0; i < 3; i++) { if (type == Types[i]) { __result = true; return; } }
        }

        private static void SpawnPost(Player __instance)
        {
            try
            {
                // Clearing s_loaded makes Ensure reload even when the player ID has not changed.
                if (__instance != null && __instance == Player.m_localPlayer) { s_loaded = false; Ensure(); }
            }
            catch (Exception e) { MagiaLog.Site("Drzewka.Spawn", e); }
        }

        /// <summary>
        /// Together with s_loadedFor, this marks which player ID the cached state belongs to.
        /// Switching to another character forces a reload.
        /// </summary>
        private static bool s_loaded;
        private static long s_loadedFor;

        /// <summary>
        /// Loads owned nodes and the legacy flag at most once per player ID, then publishes limits
        /// and reapplies craft costs.
        /// </summary>
        private static void Ensure()
        {
            Player p = Player.m_localPlayer;
            // With no player, the state is marked unloaded so the first call after a player exists
            // loads it.
            if (p == null) { s_loaded = false; return; }
            long id = p.GetPlayerID();
            if (s_loaded && s_loadedFor == id) { return; }
            // Set before the try so a parsing failure is not retried on every call. The catch
            // instead falls back to legacy limits.
            s_loaded = true;
            s_loadedFor = id;
            try
            {
                string raw;
                // raw stays null when the character has never saved any nodes.
                p.m_customData.TryGetValue(SaveKey, out raw);
                s_owned = MagiaDrzewkaRules.Parse(raw);
                string st;
                if (!p.m_customData.TryGetValue(StateKey, out st) || string.IsNullOrEmpty(st))
                {
                    // pierwsze wczytanie: ślady gry → postać dawna
                    st = WasPlayedBefore() ? "L" : "N";
                    p.m_customData[StateKey] = st;
                    MagiaRunicznaPlugin.Log?.LogInfo("[drzewka] pierwsze wczytanie postaci: " + (st == "L" ? "postać dawna – dzisiejsze limity i bindruny zostają" : "nowa postać – limity z drzewek"));
                }
                s_legacy = (st == "L");
            }
            catch (Exception e) { MagiaLog.Site("Drzewka.Ensure", e); s_legacy = true; }
            // s_loaded now matches this player, so this forced Publish writes to the ZDO instead
            // of calling back into Ensure.
            Publish(true);
            // Sets the flag opposite to what ApplyCraft computes from the owned set. This defeats
            // its early exit, so costs are recalculated for the newly loaded character.
            s_craftApplied = !s_owned.Contains("a_rzem"); // wymuś jeden obieg Apply
            ApplyCraft();
        }

        // czy postać była już używana: odblokowanie run >=1 albo jakiekolwiek rzucenia.
        private static bool WasPlayedBefore()
        {
            // Book state is loaded first so the unlock values read below are valid.
            MagiaBookState.EnsureLoaded();
            foreach (MagiaRuneId id in Enum.GetValues(typeof(MagiaRuneId)))
            {
                // Returns at the first rune that is unlocked or has at least one recorded cast.
                // The result is false only if every rune id has neither.
                if (MagiaBookState.GetUnlockRaw(id) >= 1) { return true; }
                if (MagiaRuneStats.Casts(id) > 0) { return true; }
            }
            return false;
        }

        // tryb testowy: wszystkie żywe węzły
        private static readonly HashSet<string> s_allLive = new HashSet<string>();
        /// <summary>
        /// Outside test mode this returns the owned set itself. In test mode it returns every live
        /// node, which is built once and then reused.
        /// </summary>
        private static System.Collections.Generic.ICollection<string> Eff()
        {
            if (!MagiaBookItem.IsTestMode) { return s_owned; }
            if (s_allLive.Count == 0)
            {
                foreach (MagiaDrzewkaRules.Node n in MagiaDrzewkaRules.Nodes)
                {
                    if (n.Live) { s_allLive.Add(n.Id); }
                }
            }
            return s_allLive;
        }

        /// <summary>
        /// Both accessors make sure the current player's data is loaded before answering.
        /// </summary>
        internal static ICollection<string> Owned { get { Ensure(); return Eff(); } }
        internal static bool Legacy { get { Ensure(); return s_legacy; } }

        // ---- punkty i wykup ----
        internal static bool Buy(string id, out string why)
        {
            // Loads first so the purchase is checked against the current character's nodes.
            Ensure();
            MagiaDrzewkaRules.Node n = MagiaDrzewkaRules.Find(id);
            // Points come from the node's tree, or tree 0 when the id is not found. CanBuy makes
            // the decision and supplies the reason text.
            if (!MagiaDrzewkaRules.CanBuy(n, s_owned, Points(n != null ? n.Tree : 0), out why)) { return false; }
            s_owned.Add(id);
            try
            {
                Player p = Player.m_localPlayer;
                // Saves the whole set on every purchase. With no local player, the new node exists
                // only in memory.
                if (p != null) { p.m_customData[SaveKey] = MagiaDrzewkaRules.Serialize(s_owned); }
            }
            catch (Exception e) { MagiaLog.Site("Drzewka.Buy", e); }
            // Forced so other clients see the new limits without waiting out the 10 s throttle.
            Publish(true);
            // Buying the craft node changes material costs straight away.
            ApplyCraft();
            MagiaRunicznaPlugin.Log?.LogInfo("[drzewka] wykupiono " + id + " (" + n.Name + ")");
            return true;
        }

        /// <summary>
        /// tree indexes Types, so only 0, 1 and 2 are valid. It returns 0 when there is no local
        /// player.
        /// </summary>
        internal static float Level(int tree)
        {
            Player p = Player.m_localPlayer;
            return p != null ? p.GetSkillLevel(Types[tree]) : 0f;
        }
        /// <summary>
        /// Counts how many boss keys from the rules list are set as world global keys. It returns 0
        /// without a ZoneSystem, or the count reached so far if an exception occurs.
        /// </summary>
        internal static int Bosses()
        {
            int c = 0;
            try
            {
                if (ZoneSystem.instance != null)
                {
                    foreach (string k in MagiaDrzewkaRules.BossKeys) { if (ZoneSystem.instance.GetGlobalKey(k)) { c++; } }
                }
            }
            catch (Exception e) { MagiaLog.Site("Drzewka.Bosses", e); }
            return c;
        }
        internal static int Points(int tree) { return MagiaDrzewkaRules.Points(tree, Level(tree), Bosses()); }
        /// <summary>
        /// Points earned in the tree minus points already spent on owned nodes.
        /// </summary>
        internal static int Free(int tree) { Ensure(); return Points(tree) - MagiaDrzewkaRules.Spent(tree, s_owned); }

        // ---- efektywne limity ----
        internal static int SeqMaxLocal()
        {
            // With trees disabled, 9 is returned directly without loading anything.
            if (!On) { return 9; }
            Ensure();
            return MagiaDrzewkaRules.SeqMax(Eff(), s_legacy);
        }
        // nowa postać: limit z drzewka; dawna: max(konfig, drzewko)
        internal static int PillarMaxLocal(int legacyCfg)
        {
            // A legacy character never drops below its configured limit. For example, a tree value
            // of 3 with config 5 gives 5 for legacy and 3 for a new character.
            if (!On) { return legacyCfg; }
            Ensure();
            int d = MagiaDrzewkaRules.PillarMax(Eff(), false);
            return s_legacy ? System.Math.Max(d, legacyCfg) : d;
        }
        // ---- bramki nowych bindrun ----
        internal static bool BindAllowed(int bindId, out string why)
        {
            why = null;
            // Test mode and disabled trees allow every bindrune without loading.
            if (!On || MagiaBookItem.IsTestMode) { return true; }
            Ensure();
            if (MagiaDrzewkaRules.BindAllowed(bindId, s_owned, s_legacy)) { return true; }
            // The message depends on the base node: a player who already owns it is told this
            // bindrune needs another node, and one who lacks it is told to get the base node
            // first.
            why = s_owned.Contains("r_wiaz")
                ? "Ta bindruna wymaga węzła w drzewku Run (Grimuar → Drzewka)"
                : "Bindruny wymagają węzła „Wiązanie run” w drzewku Run (Grimuar → Drzewka)";
            return false;
        }

        // limit kamieni gracza: lokalnie z drzewka, cudzy z ZDO
        internal static int WardMaxFor(long pid)
        {
            // 5 is the limit used whenever trees are off, and also the fallback for other players.
            if (!On) { return 5; }
            Player me = Player.m_localPlayer;
            // For the local player the limit is computed directly, not read back from its own ZDO.
            if (me != null && me.GetPlayerID() == pid) { Ensure(); return MagiaDrzewkaRules.WardMax(Eff(), s_legacy); }
            try
            {
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null || p.GetPlayerID() != pid) { continue; }
                    ZNetView nv = p.GetComponent<ZNetView>();
                    ZDO zdo = nv != null ? nv.GetZDO() : null;
                    // A missing ZDO or a key never published reads as 0, which becomes the default
                    // of 5. An unknown player ID also gets 5.
                    int w = zdo != null ? zdo.GetInt(ZWard, 0) : 0;
                    return w > 0 ? w : 5;
                }
            }
            catch (Exception e) { MagiaLog.Site("Drzewka.WardMaxFor", e); }
            return 5;
        }
        // ---- wiązanie kręgów: węzeł drzewka Run ----
        // Lokalne = local; cudze = ZDO mr_drz_wiez ustawione przy Publish; fail-open.
        internal const string ZBond = "mr_drz_wiez";
        internal static bool BondFor(long pid)
        {
            // Player ID 0 means no owner was found, and it is allowed.
            if (!On || pid == 0L || MagiaBookItem.IsTestMode) { return true; }
            Player me = Player.m_localPlayer;
            // Uses the same rule Publish encodes for other clients: legacy, or owning the bond
            // node.
            if (me != null && me.GetPlayerID() == pid) { Ensure(); return s_legacy || s_owned.Contains("r_wiez"); }
            try
            {
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null || p.GetPlayerID() != pid) { continue; }
                    ZNetView nv = p.GetComponent<ZNetView>();
                    ZDO zdo = nv != null ? nv.GetZDO() : null;
                    // The key defaults to 1, so only an explicit 0 written by Publish forbids
                    // bonding. Players with no ZDO are allowed.
                    return zdo == null || zdo.GetInt(ZBond, 1) != 0;
                }
            }
            catch (Exception e) { MagiaLog.Site("Drzewka.BondFor", e); }
            return true; // nie mogę ustalić → wolno (fail-open)
        }
        // Cache per właściciel, czyszczony co 5 s.
        private static readonly Dictionary<long, bool> s_bondCache = new Dictionary<long, bool>();
        /// <summary>
        /// Next unscaled time at which the cache is emptied.
        /// </summary>
        private static float s_bondCacheAt;
        /// <summary>
        /// Two circles may bond if the owner near either point is allowed. Each owner's answer is
        /// cached so repeated checks skip the player scan.
        /// </summary>
        internal static bool BondAllowed(Vector3 a, Vector3 b)
        {
            if (!On || MagiaBookItem.IsTestMode) { return true; }
            // The first call at, say, time 12.3 clears the cache and sets the next clear to 17.3.
            // Unscaled time keeps this working while the game is paused.
            if (Time.unscaledTime > s_bondCacheAt) { s_bondCache.Clear(); s_bondCacheAt = Time.unscaledTime + 5f; }
            long oa = MagiaMyCircles.OwnerNear(a);
            long ob = MagiaMyCircles.OwnerNear(b);
            return Cached(oa) || Cached(ob);
        }
        private static bool Cached(long pid)
        {
            bool v;
            // Results are cached for every ID, including 0 and players not found.
            if (!s_bondCache.TryGetValue(pid, out v)) { v = BondFor(pid); s_bondCache[pid] = v; }
            return v;
        }

        // ---- broadcast (ZDO właściciela) ----
        private static float s_pubAt;
        /// <summary>
        /// Unforced calls run at most once per 10 s. Forced calls also restart that 10 s window.
        /// </summary>
        internal static void Publish(bool force)
        {
            try
            {
                if (!force && Time.unscaledTime < s_pubAt) { return; }
                s_pubAt = Time.unscaledTime + 10f;
                Player p = Player.m_localPlayer;
                if (p == null) { return; }
                // If the current player's data is not loaded, Ensure loads it and ends with a
                // forced Publish, so nothing more is done here.
                if (!s_loaded || s_loadedFor != p.GetPlayerID()) { Ensure(); return; }
                ZNetView v = p.GetComponent<ZNetView>();
                // Only the ZDO owner writes, so the values always come from the client that holds
                // the character.
                ZDO z = v != null && v.IsValid() && v.IsOwner() ? v.GetZDO() : null;
                if (z == null) { return; }
                z.Set(ZSeq, MagiaDrzewkaRules.SeqMax(Eff(), s_legacy));
                z.Set(ZPillar, MagiaDrzewkaRules.PillarMax(Eff(), s_legacy));
                // The ward and bond values written here are exactly what WardMaxFor and BondFor
                // read back on other clients.
                z.Set(ZWard, On ? MagiaDrzewkaRules.WardMax(Eff(), s_legacy) : 5);
                // 0 is written only when trees are on, the character is new and the bond node is
                // missing. Every other case writes 1.
                z.Set(ZBond, On && s_legacy == false && !s_owned.Contains("r_wiez") ? 0 : 1);
            }
            catch (Exception e) { MagiaLog.Site("Drzewka.Publish", e); }
        }

        // ---- multiplikatory (efektywne z testu i legacy) ----
        private static ICollection<string> O()
        {
            // With trees off, an empty set is returned so every multiplier takes its no-node
            // value. A new set is allocated on each call.
            if (!On) { return new HashSet<string>(); }
            Ensure();
            return Eff();
        }
        internal static float MedDurationMul { get { return MagiaDrzewkaRules.MedDurationMul(O()); } }
        internal static float MedRampMul { get { return MagiaDrzewkaRules.MedRampMul(O()); } }
        internal static float MedHealPerSec { get { return MagiaDrzewkaRules.MedHealPerSec(O()); } }
        internal static float SatMul { get { return MagiaDrzewkaRules.SatMul(O()); } }
        internal static float BindLoadDurMul { get { return MagiaDrzewkaRules.BindLoadDurMul(O()); } }
        internal static float BindCollectMul { get { return MagiaDrzewkaRules.BindCollectMul(O()); } }
        internal static float BindLoadMul { get { return MagiaDrzewkaRules.BindLoadMul(O()); } }
        /// <summary>
        /// The range multipliers also depend on the legacy flag, so they repeat O's off check and
        /// call Eff directly.
        /// </summary>
        internal static float PillarRangeMul { get { if (!On) { return 1f; } Ensure(); return MagiaDrzewkaRules.PillarRangeMul(Eff(), s_legacy); } }
        internal static float WardRangeMul { get { if (!On) { return 1f; } Ensure(); return MagiaDrzewkaRules.WardRangeMul(Eff(), s_legacy); } }
        internal static float AmuletDrainMul { get { return MagiaDrzewkaRules.AmuletDrainMul(O()); } }
        internal static float EssenceSpeedMul { get { return MagiaDrzewkaRules.EssenceSpeedMul(O()); } }

        /// <summary>
        /// DamagePre reads this and reduces fall damage only while it is true.
        /// </summary>
        internal static bool MedBuffActive;

        // upadek: mnożnik z drzewka, tylko przy aktywnym buffie medytacji.
        private static void DamagePre(Character __instance, HitData hit)
        {
            try
            {
                // Reacts only to fall hits on the local player.
                if (hit == null || __instance == null || __instance != Player.m_localPlayer || hit.m_hitType != HitData.HitType.Fall) { return; }
                if (!MedBuffActive) { return; }
                float mul = MagiaDrzewkaRules.FallMul(O());
                // Only reductions are applied, so a multiplier of 1 or more leaves the hit
                // untouched. Modify scales every damage type in the hit.
                if (mul < 1f) { hit.m_damage.Modify(mul); }
            }
            catch (Exception e) { MagiaLog.Site("Drzewka.Fall", e); }
        }

        // ---- Przymus rzemiosła: koszt surowców budowli i przepisów moda, oryginał złapany raz ----
        private static bool s_craftApplied;
        /// <summary>
        /// Keyed by the Requirement object, storing its first seen amount. Later passes then
        /// compute from that original, so a cost of 10 always goes through CraftAmount(10, on) and
        /// never compounds.
        /// </summary>
        private static readonly Dictionary<Piece.Requirement, int> s_origAmounts = new Dictionary<Piece.Requirement, int>();
        internal static void ApplyCraft()
        {
            try
            {
                bool on = O().Contains("a_rzem");
                // Exits early only when the state has not changed and originals were already
                // captured. While no requirements have been found, for example before ZNetScene
                // and ObjectDB exist, every call retries.
                if (on == s_craftApplied && s_origAmounts.Count > 0) { return; }
                List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                if (ZNetScene.instance != null)
                {
                    foreach (GameObject go in ZNetScene.instance.m_prefabs)
                    {
                        // Only prefabs named with the mod prefix are affected, compared with an
                        // ordinal match.
                        if (go == null || !go.name.StartsWith("MagiaRuniczna_", StringComparison.Ordinal)) { continue; }
                        Piece pc = go.GetComponent<Piece>();
                        if (pc != null && pc.m_resources != null) { reqs.AddRange(pc.m_resources); }
                    }
                }
                if (ObjectDB.instance != null)
                {
                    foreach (Recipe r in ObjectDB.instance.m_recipes)
                    {
                        // Recipes are selected by the name of the item they produce, not the
                        // recipe name.
                        if (r == null || r.m_item == null || !r.m_item.name.StartsWith("MagiaRuniczna_", StringComparison.Ordinal)) { continue; }
                        if (r.m_resources != null) { reqs.AddRange(r.m_resources); }
                    }
                }
                foreach (Piece.Requirement q in reqs)
                {
                    if (q == null) { continue; }
                    int orig;
                    if (!s_origAmounts.TryGetValue(q, out orig)) { orig = q.m_amount; s_origAmounts[q] = orig; }
                    // Reverting also works through CraftAmount with on false, starting from the
                    // stored original.
                    q.m_amount = MagiaDrzewkaRules.CraftAmount(orig, on);
                }
                s_craftApplied = on;
            }
            catch (Exception e) { MagiaLog.Site("Drzewka.ApplyCraft", e); }
        }

        // ---- Spokój sił (medytacja, cykl 2 s, 12 m) ----
        private static float s_calmAt;
        /// <summary>
        /// Throttled to one pass every 2 s of game time, which stops while time is scaled to 0. It
        /// does nothing unless the calm node is in effect.
        /// </summary>
        internal static void MedSittingTick()
        {
            try
            {
                if (Time.time < s_calmAt) { return; }
                s_calmAt = Time.time + 2f;
                if (!O().Contains("m_krag")) { return; }
                MagiaLmbExtras.FearWeakAround(Player.m_localPlayer, 12f, 4f, 100f);
            }
            catch (Exception e) { MagiaLog.Site("Drzewka.Calm", e); }
        }

        // ---- dłuższy Wywar: czas nowego efektu SE_MR_ ×1,2 ----
        private static readonly AccessTools.FieldRef<SEMan, Character> s_seChar =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");
        /// <summary>
        /// Extends new status effects from the mod on the local player while the potion node is in
        /// effect.
        /// </summary>
        private static void SePost(SEMan __instance, StatusEffect __result)
        {
            try
            {
                if (__result == null || __result.name == null || !__result.name.StartsWith("SE_MR_", StringComparison.Ordinal)) { return; }
                Character c = s_seChar(__instance);
                if (c == null || c != Player.m_localPlayer || !O().Contains("m_wyw")) { return; }
                // The ObjectDB copy with the same name hash supplies the base duration to compare
                // against.
                StatusEffect so = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(__result.NameHash()) : null;
                if (so == null || so.m_ttl <= 0f) { return; }
                // Extends only an effect still at its base duration, so one already changed is
                // never stacked. For example, a base of 60 becomes 72, and a later pass sees 72
                // and leaves it.
                if (Mathf.Abs(__result.m_ttl - so.m_ttl) < 0.01f) { __result.m_ttl = so.m_ttl * 1.2f; }
            }
            catch (Exception e) { MagiaLog.Site("Drzewka.Wywar", e); }
        }

        // ---- Run: +4 za rzucenie ----
        private static void Raise(int tree, float amount)
        {
            // Skill gain only happens when trees are enabled and a local player exists.
            try
            {
                if (!On) { return; }
                Player p = Player.m_localPlayer;
                if (p == null) { return; }
                // amount is scaled by Tempo, for example 4 × 2 = 8 with Tempo set to 2.
                p.RaiseSkill(Types[tree], amount * (Tempo != null ? Tempo.Value : 1f));
                // Unforced, so a stream of gains republishes limits at most once per 10 s.
                Publish(false);
            }
            catch (Exception e) { MagiaLog.Site("Drzewka.Raise", e); }
        }
        /// <summary>
        /// Callers elsewhere trigger these. Tree 0 is runes and tree 1 is meditation.
        /// </summary>
        internal static void OnRuneCast() { Raise(0, 4f); }
        // Medytacja: +30 za nadanie Esencji.
        internal static void OnEssenceGrant() { Raise(1, 30f); }

        // ---- Artefakty: +20 za postawienie moda ----
        private static void PlacePost(Player __instance, Piece piece, bool __result)
        {
            try
            {
                // Counts only successful placements by the local player.
                if (!__result || __instance == null || __instance != Player.m_localPlayer || piece == null || piece.name == null) { return; }
                // Only pieces whose prefab name has the mod prefix raise the artifacts skill.
                if (piece.name.StartsWith("MagiaRuniczna_", StringComparison.Ordinal)) { Raise(2, 20f); }
            }
            catch (Exception e) { MagiaLog.Site("Drzewka.Place", e); }
        }

        // ---- ikony drzewek (proceduralne) ----
        private static Sprite Icon(int tree)
        {
            // A 64×64 RGBA texture without mipmaps, drawn one pixel at a time.
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color gold = new Color(0.90f, 0.72f, 0.38f);
            Color clear = new Color(0f, 0f, 0f, 0f);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Offsets from the texture centre. Unity places texture row 0 at the bottom,
                    // so positive dy points up.
                    float dx = x - 32f, dy = y - 32f;
                    bool px;
                    if (tree == 0)
                    {
                        // runy: pionowa kreska z ukośną gałęzią
                        px = Mathf.Abs(dx) < 3f || (Mathf.Abs(dx - dy * 0.6f) < 3f && dy > 0f && dx > 0f);
                    }
                    else if (tree == 1) // medytacja: apertura
                    {
                        // A ring between radii 20 and 26 plus a centre disc of radius 6.
                        float rr = Mathf.Sqrt(dx * dx + dy * dy);
                        px = (rr < 26f && rr > 20f) || rr < 6f;
                    }
                    else // artefakty: kolumna
                    {
                        // A shaft 18 px wide from dy −26 to 20, capped by a block 28 px wide from
                        // dy 20 to 26 at the top.
                        px = (Mathf.Abs(dx) < 9f && dy > -26f && dy < 20f) || (Mathf.Abs(dx) < 14f && dy >= 20f && dy < 26f);
                    }
                    // Any pixel outside the shape stays fully transparent.
                    t.SetPixel(x, y, px ? gold : clear);
                }
            }
            // Apply uploads the written pixels to the GPU. Without it the sprite would not show
            // them.
            t.Apply();
            // The sprite covers the whole texture with its pivot at the centre.
            return Sprite.Create(t, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Skill ids come from the absolute stable hash of fixed names, giving the same value on
        /// every client and a non-negative enum value.
        /// </summary>
        internal static readonly Skills.SkillType[] Types = new Skills.SkillType[]
        {
            (Skills.SkillType)Math.Abs("MR_Runy".GetStableHashCode()),
            (Skills.SkillType)Math.Abs("MR_Medytacja".GetStableHashCode()),
            (Skills.SkillType)Math.Abs("MR_Artefakty".GetStableHashCode())
        };
        /// <summary>
        /// Stays null until Apply fills it, and DefPost leaves the game's result alone while an
        /// entry is null.
        /// </summary>
        private static readonly Skills.SkillDef[] s_defs = new Skills.SkillDef[3];
        /// <summary>
        /// Ensure replaces this with the parsed saved set. Buy adds to it.
        /// </summary>
        private static HashSet<string> s_owned = new HashSet<string>();
        /// <summary>
        /// True until a character is loaded, so code running before then uses legacy limits.
        /// </summary>
        private static bool s_legacy = true;

        // ---- teksty ----
        private static void Texts()
        {
            try
            {
                CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
                Dictionary<string, string> pl = new Dictionary<string, string>();
                Dictionary<string, string> en = new Dictionary<string, string>();
                string[] pl0 = { "Runy", "Medytacja", "Artefakty" };
                string[] en0 = { "Runes", "Meditation", "Artifacts" };
                string[] pd = { "Rośnie od rzucania run. Daje punkty do drzewka Run.",
                                "Rośnie od Esencji z medytacji. Daje punkty do drzewka Medytacji.",
                                "Rośnie od stawiania budowli moda. Daje punkty do drzewka Artefaktów." };
                for (int i = 0; i < 3; i++)
                {
                    // Skill name keys use the numeric skill id, which is also the enum value from
                    // Types.
                    pl["skill_" + ((int)Types[i])] = pl0[i];
                    en["skill_" + ((int)Types[i])] = en0[i];
                    pl["skilldesc_mr_drz" + i] = pd[i];
                    // English descriptions are built from the skill names, while Polish ones use
                    // the full sentences in pd.
                    en["skilldesc_mr_drz" + i] = en0[i] + " skill tree points.";
                }
                loc.AddTranslation("Polish", pl);
                loc.AddTranslation("English", en);
            }
            catch (Exception e) { MagiaLog.Site("Drzewka.Texts", e); }
        }
    }
}
