/*
 * Makes the local player's crafting and building costs include items in nearby usable containers.
 * When the backpack alone falls short, it asks those containers for the missing stacks and retries
 * the craft or placement once they arrive. Apply builds a container registry from Container.Awake
 * and brackets the game's cost-evaluating methods with CountOn/CountOff, so the CountItems postfix
 * adds container totals only while those methods run. The DoCrafting and TryPlacePiece prefixes
 * block the action and call StartPull, which stores one pending job in static fields. A Ticker
 * component then calls Tick each frame until that job ends and runs its stored callback.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna.WspolneSkrzynie
{
    /// <summary>0.42.111 (F2): wytwarzanie i budowanie z materiałów w pobliskich skrzyniach.
    /// Zamiennik CraftFromContainers zintegrowany z modelem wspólnych skrzyń: zasięg, dostęp, rygle, strefy strzeżone.
    /// Brakujące porcje są wyjmowane ze skrzyń do plecaka, a po ich nadejściu wytwarzanie lub budowanie jest ponawiane.</summary>
    internal static class CraftZeSkrzyn
    {
        /// <summary>
        /// If a plugin with this GUID is loaded, Apply installs no patches and the feature stays
        /// off.
        /// </summary>
        internal const string OriginalGuid = "aedenthorn.CraftFromContainers";

        internal static ConfigEntry<bool> Cfg;
        internal static ConfigEntry<float> Range;
        /// <summary>
        /// Set true only after every patch and the ticker are installed; CountPost does nothing
        /// while it is false.
        /// </summary>
        internal static bool Active { get; private set; }

        /// <summary>
        /// Harmony field refs to private game state: the selected recipe, the item being upgraded,
        /// the multi-craft flag and amount, and the player's placement press time, which the
        /// placement callback writes.
        /// </summary>
        static readonly AccessTools.FieldRef<InventoryGui, Recipe> f_craftRecipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
        static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> f_upItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
        static readonly AccessTools.FieldRef<InventoryGui, bool> f_multi = AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting");
        static readonly AccessTools.FieldRef<InventoryGui, int> f_multiN = AccessTools.FieldRefAccess<InventoryGui, int>("m_multiCraftAmount");
        static readonly AccessTools.FieldRef<Player, float> f_placePressed = AccessTools.FieldRefAccess<Player, float>("m_placePressedTime");
        /// <summary>
        /// Kept so the crafting callback can call DoCrafting again after the materials arrive.
        /// </summary>
        static readonly MethodInfo m_doCrafting = AccessTools.Method(typeof(InventoryGui), "DoCrafting");

        internal static void Apply(Harmony h, ConfigFile cfg)
        {
            try
            {
                // Both entries are bound before the activation check, so they appear in the config
                // even when the feature stays off.
                Cfg = cfg.Bind("Skrzynie", "WytwarzanieZeSkrzynV1", true,
                    "0.42.111: wytwarzanie i budowanie z materiałów w pobliskich skrzyniach (zamiennik CraftFromContainers). " +
                    "Działa tylko z włączonymi wspólnymi skrzyniami.");
                Range = cfg.Bind("Skrzynie", "WytwarzanieZeSkrzynZasiegV1", 20f,
                    new ConfigDescription("0.42.111: zasięg skrzyń w metrach.", new AcceptableValueRange<float>(1, 50),
                        new ConfigurationManagerAttributes { IsAdminOnly = true }));
                if (Chainloader.PluginInfos.ContainsKey(OriginalGuid) || !Cfg.Value || !WspolneSkrzynieBoot.Active)
                {
                    // The reason is picked in order: config off first, then shared chests off,
                    // otherwise the other plugin being present.
                    MagiaRunicznaPlugin.Log?.LogInfo("[ze-skrzyn] nieaktywne (" +
                        (!Cfg.Value ? "config" : !WspolneSkrzynieBoot.Active ? "wspólne skrzynie wyłączone" : "CraftFromContainers obecny") + ")");
                    return;
                }
                Type me = typeof(CraftZeSkrzyn);
                h.Patch(AccessTools.Method(typeof(Container), "Awake"), null, new HarmonyMethod(me, "ContainerAwake"));
                // This postfix runs on every CountItems call, so the s_count bracket below is what
                // limits it to cost checks.
                h.Patch(AccessTools.Method(typeof(Inventory), "CountItems", new[] { typeof(string), typeof(int), typeof(bool) }),
                    null, new HarmonyMethod(me, "CountPost"));
                // skrzynie są doliczane tylko w trakcie tych metod (panel wytwarzania, opis i podgląd budowy)
                foreach (MethodInfo m in new[] { AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"),
                                                 AccessTools.Method(typeof(InventoryGui), "UpdateRecipe"),
                                                 AccessTools.Method(typeof(Hud), "SetupPieceInfo"),
                                                 AccessTools.Method(typeof(Player), "UpdatePlacementGhost") })
                    if (m != null)
                        h.Patch(m, new HarmonyMethod(me, "CountOn"), null, null, new HarmonyMethod(me, "CountOff"));
                // UpdatePlacement is bracketed as well, so cost checks made while placing a piece
                // also include containers.
                h.Patch(AccessTools.Method(typeof(Player), "UpdatePlacement"), new HarmonyMethod(me, "CountOn"), null,
                    null, new HarmonyMethod(me, "CountOff"));
                h.Patch(m_doCrafting, new HarmonyMethod(me, "DoCraftingPre"));
                h.Patch(AccessTools.Method(typeof(Player), "TryPlacePiece"), new HarmonyMethod(me, "TryPlacePre"));
                // The object survives scene loads, so its Ticker keeps driving Tick every frame.
                GameObject go = new GameObject("MR_CraftZeSkrzyn");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<Ticker>();
                Active = true;
                MagiaRunicznaPlugin.Log?.LogInfo("[ze-skrzyn] wytwarzanie ze skrzyń WŁĄCZONE");
            }
            catch (Exception e) { MagiaLog.Site("ZeSkrzyn.Apply", e); }
        }

        /// <summary>
        /// s_all holds every container seen in Awake; destroyed ones are pruned lazily in Near.
        /// s_nearAt starts at -1, so the first Near call always rebuilds.
        /// </summary>
        static readonly List<Container> s_all = new List<Container>();
        static readonly List<Container> s_near = new List<Container>();
        static float s_nearAt = -1f;

        // rejestr skrzyń zasilany z Container.Awake
        static void ContainerAwake(Container __instance) { if (__instance != null && !s_all.Contains(__instance)) s_all.Add(__instance); }

        /// <summary>
        /// s_count is the nesting depth of bracketed methods. s_inner is set while this class
        /// counts items itself, so the CountItems calls made from SumNear and Bag do not re-enter
        /// the postfix.
        /// </summary>
        static int s_count;
        static bool s_inner;
        static void CountOn() { s_count++; }
        /// <summary>
        /// This finalizer never lets the depth go below zero, and it returns the original exception
        /// unchanged.
        /// </summary>
        static Exception CountOff(Exception __exception) { if (s_count > 0) s_count--; return __exception; }

        /// <summary>Inventory.CountItems (rdzeń każdego kosztu wytwarzania i budowy).</summary>
        static void CountPost(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            // Extra items are added only inside a bracketed method, never on re-entry, and only
            // for the local player's own inventory; every other inventory's count is left
            // unchanged.
            if (s_count <= 0 || s_inner || !Active) return;
            Player me = Player.m_localPlayer;
            if (me == null || __instance != me.GetInventory()) return;
            try
            {
                s_inner = true;
                int extra = SumNear(me, name, quality, matchWorldLevel);
                __result += extra;
            }
            catch (Exception e) { MagiaLog.Site("ZeSkrzyn.Count", e); }
            finally { s_inner = false; }
        }

        /// <summary>
        /// s_usable maps a container's instance ID to the time of its access check and the result.
        /// </summary>
        static readonly Dictionary<int, KeyValuePair<float, bool>> s_usable = new Dictionary<int, KeyValuePair<float, bool>>();
        static readonly Dictionary<string, int> s_sum = new Dictionary<string, int>(); // suma skrzyń na (nazwa, jakość), czyszczona przy odświeżeniu listy skrzyń

        static bool UsableCached(Container c, long id)
        {
            int id0 = c.GetInstanceID();
            KeyValuePair<float, bool> ce;
            // For example, a check made at t=100 is reused until t=110; if Time.time is below the
            // stored time, the check is redone.
            if (s_usable.TryGetValue(id0, out ce) && Time.time - ce.Key < 10f && Time.time >= ce.Key) return ce.Value; // wpis z cofniętego czasu jest pomijany
            bool v = Usable(c, id);
            s_usable[id0] = new KeyValuePair<float, bool>(Time.time, v);
            return v;
        }

        static int SumNear(Player p, string name, int quality, bool wl)
        {
            // Near runs first because a rebuild clears s_sum, so a cached sum is never older than
            // the container list it was computed from.
            List<Container> near = Near(p); // suma liczona raz na (nazwa, jakość)
            // The key is, for example, "name|2|1" for quality 2 with matchWorldLevel true.
            string sk = name + "|" + quality + "|" + (wl ? 1 : 0);
            int sum;
            if (s_sum.TryGetValue(sk, out sum)) return sum;
            sum = 0;
            foreach (Container c in near) sum += c.GetInventory().CountItems(name, quality, wl);
            s_sum[sk] = sum;
            return sum;
        }

        internal static List<Container> Near(Player p)
        {
            Vector3 here = p.transform.position;
            // The cached list is reused while it is under 0.5 s old and the player has moved less
            // than 1 m (squared distance below 1).
            if (Time.time - s_nearAt < 0.5f && Time.time >= s_nearAt && (here - s_nearPos).sqrMagnitude < 1f) return s_near;
            s_nearAt = Time.time;
            s_nearPos = here;
            s_near.Clear();
            // Sums are tied to the old list and are dropped with it.
            s_sum.Clear();
            if (s_usable.Count > 4000) s_usable.Clear(); // długa sesja = rosnąca pamięć dostępności skrzyń
            float range = Range != null ? Range.Value : 20f;
            long id = p.GetPlayerID();
            // The loop runs backwards so that RemoveAt on destroyed containers does not skip
            // entries.
            for (int i = s_all.Count - 1; i >= 0; i--)
            {
                Container c = s_all[i];
                if (c == null) { s_all.RemoveAt(i); continue; }
                try
                {
                    Vector3 d = c.transform.position - here;
                    if (!MagiaCraftZeSkrzynRules.InRange(d.x, d.y, d.z, range) || !UsableCached(c, id)) continue;
                    s_near.Add(c);
                }
                catch (Exception e) { MagiaLog.Site("ZeSkrzyn.Near", e); }
            }
            // Nearest first, so StartPull takes from the closest containers before farther ones.
            s_near.Sort((a, b) => { Vector3 da = a.transform.position - here, db = b.transform.position - here; return da.sqrMagnitude.CompareTo(db.sqrMagnitude); });
            return s_near;
        }

        static Vector3 s_nearPos;

        /// <summary>
        /// A container counts only if it is active, networked with an owner, not a tombstone, built
        /// as a Piece, not part of a wardrobe or converter, and passes both the lock check and any
        /// guard-stone check.
        /// </summary>
        static bool Usable(Container c, long id)
        {
            if (!c.isActiveAndEnabled || c.GetInventory() == null) return false;
            ZNetView nv = P.Nview(c);
            if (nv == null || !nv.IsValid() || !nv.HasOwner()) return false;
            if (c.GetComponent<TombStone>() != null) return false;
            GameObject root = c.m_rootObjectOverride != null ? c.m_rootObjectOverride.gameObject : c.gameObject;
            if (root.GetComponent<Piece>() == null && c.GetComponentInParent<Piece>() == null) return false; // tylko skrzynie postawione jako Piece
            if (root.GetComponentInChildren<MagiaSzafaPiece>(true) != null || root.GetComponentInChildren<MagiaSzafaCollectorPiece>(true) != null
                || root.GetComponentInChildren<MagiaConverterPiece>(true) != null || c.GetComponentInParent<MagiaSzafaPiece>() != null) return false; // wnętrza szafy są pomijane
            if (!P.CheckAccess(c, id)) return false;                               // zwykłe rygle
            if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) return false;
            return true;
        }

        /// <summary>
        /// Counts the backpack alone, at any quality and matching world level; s_inner keeps the
        /// postfix from adding container items.
        /// </summary>
        static int Bag(Inventory inv, string name) { s_inner = true; try { return inv.CountItems(name, -1, true); } finally { s_inner = false; } }

        // materiały dostępne przez szafę liczone osobno
        static int Szafa(Player p, string name)
        {
            // Any failure is logged and counted as zero, so a wardrobe error never blocks
            // crafting.
            try { return MagiaSzafa.Enabled ? MagiaSzafaCraft.CountNearBySharedName(p, name) : 0; }
            catch (Exception e) { MagiaLog.Site("ZeSkrzyn.Szafa", e); return 0; }
        }

        /// <summary>
        /// Reports whether the backpack alone, or the backpack plus the wardrobe, covers every
        /// requirement. Upgrader-only resources are skipped unless the current station is an
        /// upgrader.
        /// </summary>
        static bool BagEnough(Player p, Piece.Requirement[] req, int quality, int mult, out bool anyMissing)
        {
            anyMissing = false;
            Inventory inv = p.GetInventory();
            CraftingStation st = p.GetCurrentCraftingStation();
            foreach (Piece.Requirement r in req)
            {
                if (r?.m_resItem == null) continue;
                if (r.m_upgraderResource && (st == null || !st.m_upgrader)) continue;
                // For example, 3 per craft with a multi-craft of 5 gives 15.
                int need = r.GetAmount(quality) * mult;
                if (need <= 0) continue;
                string nm = r.m_resItem.m_itemData.m_shared.m_name;
                int have = Bag(inv, nm);
                if (MagiaCraftZeSkrzynRules.Missing(need, have) > 0 && MagiaCraftZeSkrzynRules.Missing(need, have + Szafa(p, nm)) > 0) { anyMissing = true; return false; }
            }
            return true;
        }

        /// <summary>
        /// Only one pull job exists at a time; a non-null s_jobReq means a job is pending and
        /// blocks new ones.
        /// </summary>
        static Piece.Requirement[] s_jobReq; static int s_jobQuality; static int s_jobMult; static float s_jobStart; static Action s_jobDone; static string s_jobWhat;

        /// <summary>
        /// The first pass checks every short requirement before anything is taken: enough in
        /// containers counting all world levels, and room in the backpack. A refusal therefore
        /// leaves the containers untouched. The second pass sends the removal requests.
        /// </summary>
        static bool StartPull(Player p, Piece.Requirement[] req, int quality, int mult, string what, Action done)
        {
            if (s_jobReq != null) { p.Message(MessageHud.MessageType.Center, "Trwa pobieranie materiałów ze skrzyń…"); return false; }
            Inventory inv = p.GetInventory();
            CraftingStation st = p.GetCurrentCraftingStation();
            List<Container> near = Near(p);
            foreach (Piece.Requirement r in req)
            {
                if (r?.m_resItem == null) continue;
                if (r.m_upgraderResource && (st == null || !st.m_upgrader)) continue;
                string nm = r.m_resItem.m_itemData.m_shared.m_name;
                int missing = MagiaCraftZeSkrzynRules.Missing(r.GetAmount(quality) * mult, Bag(inv, nm) + Szafa(p, nm));
                if (missing <= 0) continue;
                int inNear = 0, total = 0;
                // Only total, counted across all world levels, decides the check below; inNear is
                // logged for comparison.
                foreach (Container c in near) { inNear += c.GetInventory().CountItems(nm, -1, true); total += c.GetInventory().CountItems(nm, -1, false); }
                MagiaRunicznaPlugin.Log?.LogInfo("[ze-skrzyn] " + what + ": " + nm + " potrzeba " + (r.GetAmount(quality) * mult) +
                    ", w plecaku " + Bag(inv, nm) + ", brakuje " + missing + ", w skrzyniach " + inNear + " (wszystkie poziomy świata " + total +
                    "), skrzyń w zasięgu " + near.Count);
                if (total < missing) { p.Message(MessageHud.MessageType.Center, "Za mało w skrzyniach: " + Localization.instance.Localize(nm)); return false; }
                if (!inv.CanAddItem(r.m_resItem.gameObject, missing)) { p.Message(MessageHud.MessageType.Center, "Brak miejsca w plecaku na materiały ze skrzyń"); return false; }
            }
            ZDOID me = p.GetZDOID();
            int requests = 0;
            foreach (Piece.Requirement r in req)
            {
                if (r?.m_resItem == null) continue;
                if (r.m_upgraderResource && (st == null || !st.m_upgrader)) continue;
                string nm = r.m_resItem.m_itemData.m_shared.m_name;
                int missing = MagiaCraftZeSkrzynRules.Missing(r.GetAmount(quality) * mult, Bag(inv, nm) + Szafa(p, nm));
                foreach (Container c in near)
                {
                    if (missing <= 0) break;
                    // Iterates over a copy because removals can change the container's item list.
                    foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(c.GetInventory().GetAllItems()))
                    {
                        if (missing <= 0) break;
                        if (it?.m_shared?.m_name != nm) continue;
                        int take = MagiaCraftZeSkrzynRules.Take(it.m_stack, missing);
                        if (take <= 0) continue;
                        try { ContainerHandler.RemoveItemFromChest(c, it, inv, new Vector2i(-1, -1), me, take, null); missing -= take; requests++; }
                        catch (Exception e) { MagiaLog.Site("ZeSkrzyn.Pull", e); }
                    }
                }
            }
            // The job is recorded even if some requests threw; Tick decides from the backpack
            // contents whether it succeeded.
            s_jobReq = req; s_jobQuality = quality; s_jobMult = mult; s_jobStart = Time.time; s_jobDone = done; s_jobWhat = what;
            MagiaRunicznaPlugin.Log?.LogInfo("[ze-skrzyn] " + what + ": prośby do skrzyń " + requests);
            return true;
        }

        /// <summary>
        /// Called every frame by Ticker. Each frame it re-evaluates BagEnough, and
        /// MagiaCraftZeSkrzynRules.Finished decides from that result and the elapsed time whether
        /// the job ends.
        /// </summary>
        internal static void Tick()
        {
            if (s_jobReq == null) return;
            Player p = Player.m_localPlayer;
            // If the player is gone, the job is dropped without a callback.
            if (p == null) { s_jobReq = null; s_jobDone = null; return; }
            bool ok = BagEnough(p, s_jobReq, s_jobQuality, s_jobMult, out bool unused);
            if (!MagiaCraftZeSkrzynRules.Finished(ok, s_jobStart, Time.time)) return;
            Action done = s_jobDone; string what = s_jobWhat;
            // The job is cleared before the callback runs, so a re-invoked DoCrafting passes the
            // s_jobReq check in DoCraftingPre.
            s_jobReq = null; s_jobDone = null;
            if (!ok) { p.Message(MessageHud.MessageType.Center, "Nie udało się pobrać wszystkich materiałów ze skrzyń (" + what + ") – to, co przyszło, jest w plecaku"); return; }
            try { done?.Invoke(); } catch (Exception e) { MagiaLog.Site("ZeSkrzyn.Done", e); }
        }

        /// <summary>Wytwarzanie z przepisu: tylko gdy plecak nie wystarcza – dobierz ze skrzyń</summary>
        static bool DoCraftingPre(InventoryGui __instance, Player player)
        {
            // Returning true lets the game craft as usual. Containers are skipped under the
            // no-cost cheat and for recipes that need only one ingredient.
            try
            {
                if (player == null || player != Player.m_localPlayer || player.NoCostCheat()) return true;
                Recipe rec = f_craftRecipe(__instance);
                if (rec == null || rec.m_requireOnlyOneIngredient) return true;
                ItemDrop.ItemData up = f_upItem(__instance);
                // When upgrading, the cost is taken for the next quality: an item at quality 2 is
                // costed at quality 3.
                int quality = up == null ? 1 : up.m_quality + 1;
                // A multi-craft amount of 0 still counts as 1.
                int mult = f_multi(__instance) ? Math.Max(1, f_multiN(__instance)) : 1;
                bool low;
                if (BagEnough(player, rec.m_resources, quality, mult, out low)) return true;
                if (s_jobReq != null) return false;
                StartPull(player, rec.m_resources, quality, mult, Localization.instance.Localize(rec.m_item.m_itemData.m_shared.m_name), () =>
                {
                    // The retry happens only if the same recipe is still selected in an open
                    // crafting GUI; by then BagEnough should pass and the prefix lets the craft
                    // through.
                    if (InventoryGui.instance == null || !InventoryGui.IsVisible() || f_craftRecipe(InventoryGui.instance) != rec || Player.m_localPlayer == null) return;
                    m_doCrafting.Invoke(InventoryGui.instance, new object[] { Player.m_localPlayer });
                });
                // The original craft is skipped whether or not the pull started.
                return false;
            }
            catch (Exception e) { MagiaLog.Site("ZeSkrzyn.Craft", e); return true; }
        }

        /// <summary>Budowanie: dobierz brakujące materiały ze skrzyń i ponów postawienie</summary>
        static bool TryPlacePre(Player __instance, Piece piece, ref bool __result)
        {
            // Containers are skipped under the no-cost cheat and when the piece's free-build
            // global key is set. Pieces are costed at quality 0 and a multiplier of 1.
            try
            {
                if (__instance != Player.m_localPlayer || piece == null || __instance.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return true;
                bool low;
                if (BagEnough(__instance, piece.m_resources, 0, 1, out low)) return true;
                // The original is skipped and the call reports that nothing was placed.
                __result = false;
                if (s_jobReq != null) return false;
                Piece sel = piece;
                StartPull(__instance, piece.m_resources, 0, 1, Localization.instance.Localize(piece.m_name), () =>
                {
                    Player me = Player.m_localPlayer;
                    if (me == null || !me.InPlaceMode() || me.GetSelectedPiece() != sel) return;
                    // Places nothing itself. If the same piece is still selected in place mode, it
                    // sets the private placement press time to the current time.
                    f_placePressed(me) = Time.time;
                });
                return false;
            }
            catch (Exception e) { MagiaLog.Site("ZeSkrzyn.Place", e); return true; }
        }

        sealed class Ticker : MonoBehaviour
        {
            void Update() { try { Tick(); } catch (Exception e) { MagiaLog.Site("ZeSkrzyn.Tick", e); } }
        }
    }
}
