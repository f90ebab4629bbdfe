/*
 * Lets a rune laid while aiming at a supported object become a timed enchantment sign on that
 * object instead of a ground circle, and carries out each rune's effect through Harmony patches on
 * game methods. TryLay casts a ray from the camera, turns the hit object into kind flags with
 * KindsOf, asks MagiaObjSpellRules for a decision, then spawns the sign prefab and writes the
 * target, rune and owner into its ZDO. The patches installed by Apply find a sign on the patched
 * object by ZDO id (MagiaObjSign.On) or nearby (MagiaObjSign.Near), then change damage, smelting,
 * crafting, food, ammo, spawns, comfort or sail force. The same class decides whether the Runebook
 * in hand takes over the use key and hides hover text, caching the hover classification for half a
 * second. Bind, Register and Apply set things up, and Tick runs each frame to show queued messages
 * and advance the signs.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    /// <summary>Runy obiektowe - zaklęcia stawiane PROSTO NA OBIEKCIE.
    /// Runa położona z celownikiem na obsługiwanym obiekcie (ognisko, rożen, huta, kociołek, statek,
    /// balista...) nie daje kręgu na ziemi obok, tylko zaklęcie obiektu na 5 min, najwyżej 5 na gracza;
    /// inaczej zwykły krąg. Księga Run w ręce może przejmować E.</summary>
    internal static class MagiaObjSpell
    {
        /// <summary>
        /// Master switch read by TryLay. A null entry counts as enabled, because only an existing
        /// entry set to false stops object spells.
        /// </summary>
        internal static ConfigEntry<bool> On;        // 3 - Kręgi (życie)
        private static GameObject s_prefab;
        /// <summary>
        /// Only the last Say in a frame survives here. Tick shows it on a later frame and then sets
        /// it back to null.
        /// </summary>
        private static string s_pendingMsg;   // raz na rzut: zaklęcie/odnowienie/odmowa
        /// <summary>
        /// Frame in which the message was queued. Tick waits until Time.frameCount is past this
        /// value.
        /// </summary>
        private static int s_pendingFrame;
        // ---- 0.40.602: Księga Run a E ----
        internal static ConfigEntry<bool> BookE;  // 0 - Księga Run
        /// <summary>
        /// Incremented by HoldBlocksUse each time it refuses a use.
        /// </summary>
        internal static int UseBlocked;           // interakcje odebrane przy odpalonej Księdze (diag)
        internal static bool HoverPatched;        // tekst pod celownikiem ukrywany przy Księdze
        internal static int HoverHidden;          // ile napisów odebraliśmy
        /// <summary>
        /// Hover classification cache used by Classify: the object last classified, whether it
        /// belongs to this mod, whether it is exempt, and the Time.time until which the answer
        /// holds.
        /// </summary>
        private static GameObject s_accObj;       // klasyfikacja celownika, z czasem ważności
        private static bool s_acc;
        private static bool s_accEx;
        private static float s_accUntil;
        internal static int ExemptAllowed;        // klik dozwolony: runa na obiekcie Magii
        /// <summary>
        /// Built lazily by Mask. Zero means not computed yet.
        /// </summary>
        private static int s_mask;                // fizyczne warstwy przycelowania
        /// <summary>
        /// Counters incremented by the patches and placement code below. No code in this class
        /// reads them.
        /// </summary>
        internal static int Laid, Renewed, Denied, Expired, Applied, Restored, ExtraBars,
            RestedBoosts, DoorsClosed, NaudizHits, IngwazShields, EihwazShields, LaguzBoosts,
            GeboExtras, CauldronDoubles, Follows;
        internal static int TiwazShots, TiwazAmmoSaved, AlgizBlocked;
        internal static bool BallistaPatched, SpawnPatched;
        internal static int NaudizFar;            // atakujący za daleko od obiektu
        internal static bool Patched573;
        internal static int UruzItems, PerthoUps, BerkanoPortions, BerkanoMeals, FreeStone,
            OreCapSet, TagsKept;
        /// <summary>
        /// Set while QueuePost calls QueueProcessed itself, so the postfix of that nested call
        /// returns at once instead of counting or adding output again.
        /// </summary>
        private static bool s_reentry;            // własne wywołanie QueueProcessed nie liczy się raz jeszcze
        /// <summary>
        /// Keyed by the smelter's Unity instance id. A count is kept for each Gebo smelter that has
        /// smelted, and no code here removes entries.
        /// </summary>
        private static readonly Dictionary<int, int> s_geboCount = new Dictionary<int, int>();
                                                  // licznik przetopów pod Gebo (instance id)
        private static AccessTools.FieldRef<StatusEffect, float> s_seTime;
        /// <summary>
        /// The rested effect and the ttl it had right after the last boost. Both are passed to
        /// RestedBoost so the rule can tell a repeat call on an already boosted effect.
        /// </summary>
        private static SE_Rested s_lastRested;
        private static float s_lastTtl = -1f;
        /// <summary>
        /// Null when Turret has no such field. ShootPost then skips the damage boost but still
        /// handles ammo.
        /// </summary>
        private static readonly AccessTools.FieldRef<Turret, GameObject> s_lastProj =
            SafeRefObj<Turret, GameObject>("m_lastProjectile");
        private static AccessTools.FieldRef<InventoryGui, Recipe> s_craftRecipe;
        private static AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> s_craftUpgrade;
        private static AccessTools.FieldRef<Player, List<Player.Food>> s_foods;
        /// <summary>
        /// Snapshot taken by CraftPre for the Gebo cauldron double. A count of -1 means there is no
        /// snapshot, and CraftPost clears all three in its finally block.
        /// </summary>
        private static Recipe s_preRecipe;
        private static int s_preCount = -1;
        private static CraftingStation s_preStation;
        /// <summary>
        /// Time of the last Naudiz reflect for each attacker, used as a cooldown. The whole
        /// dictionary is cleared once it holds more than 256 entries.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> s_naudizLast = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Reused by DistanceTo on every call, so that method does not allocate a new list.
        /// </summary>
        private static readonly List<Collider> s_cols = new List<Collider>();   // bufor bez GC
        /// <summary>
        /// The first m_maxOre seen for each smelter, boxed, recorded before OreCapPre changes it.
        /// Weak keys let destroyed smelters drop out.
        /// </summary>
        private static readonly ConditionalWeakTable<Smelter, object> s_oreBase = new ConditionalWeakTable<Smelter, object>();
        /// <summary>Podmień bindy na żywej konfiguracji.</summary>
        internal static void Bind(ConfigFile c)
        {
            // Rebinding replaces both fields on the live config. Both keys default to true.
            BookE = c.Bind("0 - Ksiega Run", "KsiegaPrzejmujeEV1", true,
                "0.40.602: Księga Run w ręce zostawia krótkie E każdemu obiektowi gry z interakcją (stacje, drzwi, skrzynie, łóżka, portale, wózki, statki, NPC, tabliczki, stojaki, obiekty innych modów); E runy działa poza nimi, na obiektach Magii (słupy, kręgi, znaki, kotwice) i przy trzymanym LPM. Dawniej (0.40.576/0.40.577): Księga Run w ręce przejmuje E – zwykłe interakcje gry (stacje, łóżka, krzesła, ster, portale, drabiny, obiekty innych modów) i ich napisy najechania są wyłączone; drzwi, zbieranie/podnoszenie i skrzynie działają (poza ładowaniem runy); obiekty Magii Runicznej działają. Zdejmij Księgę, aby używać E normalnie. Fałsz = zwykłe E także z Księgą.");
            On = c.Bind("3 - Kręgi (życie)", "ZakleciaObiektowV1", true,
                "0.40.567: runa położona z celownikiem na obsługiwanym obiekcie (ognisko, rożen, huta, łóżko, ul, drzwi, pochodnia) staje się zaklęciem obiektu: znak na obiekcie bez zasięgu, 5 min, najwyżej 5 na gracza, 0,5 Y/s. Wyłączone = zawsze zwykły krąg.");
        }

        /// <summary>Rejestruje prefab znaku, gdy prefaby gry są dostępne.</summary>
        internal static void Register()
        {
            // Only subscribes here. A failure is logged, and the prefab then never exists, so
            // TryLay always falls back to a circle.
            try { PrefabManager.OnVanillaPrefabsAvailable += OnVanilla; }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.Register", e); }
        }

        /// <summary>
        /// Unsubscribes first, so the prefab is built once even if the event fires again.
        /// </summary>
        private static void OnVanilla()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try
            {
                // Builds an empty circle prefab with a MagiaObjSign component and registers it
                // with Jotunn. s_prefab is set only after AddPrefab returns, so a failure leaves
                // PrefabReady false and TryLay falls back.
                var p = CirclePrefab.Empty("MagiaZaklecieObiektu", true, false);
                p.AddComponent<MagiaObjSign>();
                PrefabManager.Instance.AddPrefab(p);
                s_prefab = p;
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log?.LogError("Zaklęcia obiektów: " + e);
            }
        }

        internal static bool PrefabReady => s_prefab != null;

        /// <summary>
        /// Gate registered with MagiaUseArbiter. Returns true when the Book owns E. When it does
        /// not, but the Book is in hand and the aim is on an exempt Magia object, the click is only
        /// counted and the result stays false.
        /// </summary>
        internal static bool HoldBlocksUse(Player p)
        {
            bool blocked = BookOwnsE(p);
            if (blocked)
            {
                UseBlocked++;
                return blocked;
            }
            if (p != null && p == Player.m_localPlayer && MagiaBookAccess.InHandForInput(p) &&
                IsExemptTarget(p.GetHoverObject()))
                ExemptAllowed++;
            return blocked;
        }

        /// <summary>
        /// Postfix on Hud.UpdateCrosshair. Clears the hover name after the game has set it, so the
        /// prompt is hidden whenever the Book owns E. Exceptions are logged so the HUD keeps
        /// running.
        /// </summary>
        private static void HoverPost(Hud __instance, Player player)
        {
            try
            {
                if (__instance != null && __instance.m_hoverName != null
                    && __instance.m_hoverName.text.Length > 0 && BookOwnsE(player))
                {
                    __instance.m_hoverName.text = "";
                    HoverHidden++;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.HoverPost", e); }
        }

        /// <summary>
        /// True when the hovered object's Interactable or Hoverable type comes from this assembly,
        /// or when it is a Magia ward gun. The answer is cached by Classify.
        /// </summary>
        internal static bool IsModTarget(GameObject hov)
        {
            if (hov == null) return false;
            Classify(hov);
            return s_acc;
        }

        // Obiekty Magii wyłączone z zakazu E.
        internal static bool IsExemptTarget(GameObject hov)
        {
            if (hov == null) return false;
            Classify(hov);
            return s_accEx;
        }

        /// <summary>
        /// Cached per object for 0.5 s, so the game's per-frame hover checks cost one component
        /// lookup at most twice a second. An Interactable takes precedence over a Hoverable. A game
        /// chest, for example, gives mod = false, and exempt is still asked of Exempt602(false). A
        /// Hoverable alone never sets exempt.
        /// </summary>
        private static void Classify(GameObject hov)
        {
            // A cache hit needs both the same object and an unexpired time. Aiming at another
            // object reclassifies at once.
            if (hov == s_accObj && Time.time < s_accUntil) return;
            bool mod = false;
            bool exempt = false;
            var asm = typeof(MagiaObjSpell).Assembly;
            // Interactable is an interface, so it is cast to Component to reach GetType and the
            // null check.
            var inter = hov.GetComponentInParent<Interactable>() as Component;
            if (inter != null)
            {
                mod = inter.GetType().Assembly == asm;
                exempt = MagiaObjSpellRules.Exempt602(mod);
            }
            else
            {
                var h = hov.GetComponentInParent<Hoverable>() as Component;
                mod = h != null && h.GetType().Assembly == asm;
            }
            if (!mod)
            {
                // działa Magii bez Interactable też liczą się jako obiekty moda
                if (hov.GetComponentInParent<MagiaWardGunPieceHost>() != null) mod = true;
                else { var g = hov.GetComponentInParent<MagiaWardGun>(); if (g != null && g.Gun != null) mod = true; }
                // Exempt is recomputed only when the ward gun fallback made the object count as
                // the mod's.
                if (mod) exempt = MagiaObjSpellRules.Exempt602(mod);
            }
            s_accObj = hov;
            s_acc = mod;
            s_accEx = exempt;
            s_accUntil = Time.time + 0.5f;
        }

        /// <summary>Czy Księga Run w ręce przejmuje E dla bieżącego celownika.</summary>
        internal static bool BookOwnsE(Player p)
        {
            try
            {
                if (p == null || p != Player.m_localPlayer) return false;
                bool inHand = MagiaBookAccess.InHandForInput(p);
                if (!inHand) return false;
                bool attached = ((Character)p).IsAttached() || p.GetDoodadController() != null;
                var hov = p.GetHoverObject();
                bool lmb = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack");
                bool exempt = IsExemptTarget(hov);
                return MagiaObjSpellRules.BookOwnsE(BookE == null || BookE.Value, inHand, attached,
                    IsModTarget(hov), exempt, lmb);
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.BookOwnsE", e); return false; }
        }


        /// <summary>
        /// Registers the use gate first and outside any try. The hover patch has its own try, so
        /// its failure leaves the rest alone. All later patches share one try, so an exception
        /// there skips every patch after it. Each patch is applied only when its MethodInfo was
        /// found, and the flags record which ones were applied.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            MagiaUseArbiter.Register(h, "MagiaObjSpell.Rzut", HoldBlocksUse);
            try
            {
                MethodInfo mh = AccessTools.Method(typeof(Hud), "UpdateCrosshair");
                if (mh != null)
                {
                    h.Patch(mh, postfix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(HoverPost)));
                    HoverPatched = true;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.Apply.Hover", e); }
            try
            {
                // QueueProcessed is private, so AccessTools finds it by name. The same name is
                // looked up again in QueuePost for the extra call.
                var mi = AccessTools.Method(typeof(Smelter), "QueueProcessed");   // prywatna
                if (mi != null)
                    h.Patch(mi, postfix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(QueuePost)));
                var mr = AccessTools.Method(typeof(SE_Rested), "UpdateTTL");
                if (mr != null)
                    h.Patch(mr, postfix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(RestedPost)));
                var mb = AccessTools.Method(typeof(Player), "UpdateBaseValue");
                // These field references are needed by ComfortPost. They are assigned even when
                // UpdateBaseValue was not found.
                s_timer = AccessTools.FieldRefAccess<Player, float>("m_baseValueUpdateTimer");
                s_comfort = AccessTools.FieldRefAccess<Player, int>("m_comfortLevel");
                if (mb != null)
                    h.Patch(mb, postfix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(ComfortPost)));
                s_seTime = AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
                MethodInfo md = AccessTools.Method(typeof(WearNTear), "RPC_Damage");
                MethodInfo ad = AccessTools.Method(typeof(WearNTear), "ApplyDamage");
                if (md != null)
                    h.Patch(md, prefix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(DamagePre)));
                if (ad != null)
                    h.Patch(ad, prefix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(ApplyDamagePre)));

                MethodInfo m4 = AccessTools.Method(typeof(Ship), "GetSailForce");
                if (m4 != null)
                    h.Patch(m4, postfix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(SailPost)));

                // 0.40.576 ---
                MethodInfo mc = AccessTools.Method(typeof(InventoryGui), "DoCrafting");
                // DoCrafting gets two prefix and postfix pairs, CraftPre/CraftPost here and
                // Craft573Pre/Craft573Post below. Each pair keeps its own snapshot of the same
                // crafting call.
                s_craftRecipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
                s_craftUpgrade = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
                if (mc != null)
                    h.Patch(mc, prefix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(CraftPre)),
                        postfix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(CraftPost)));

                MethodInfo mx = AccessTools.Method(typeof(Turret), "ShootProjectile");
                if (mx != null)
                {
                    h.Patch(mx, prefix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(ShootPre)),
                        postfix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(ShootPost)));
                    BallistaPatched = true;
                }

                // The overload is picked by exact parameter types. Harmony binds SpawnPre's
                // spawnPoint and eventSpawner by name, so those names must match the game's
                // parameters.
                MethodInfo ms2 = AccessTools.Method(typeof(SpawnSystem), "Spawn",
                    new[] { typeof(SpawnSystem.SpawnData), typeof(Vector3), typeof(bool) });
                if (ms2 != null)
                {
                    h.Patch(ms2, prefix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(SpawnPre)));
                    SpawnPatched = true;
                }

                if (mc != null)
                    h.Patch(mc, prefix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(Craft573Pre)),
                        postfix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(Craft573Post)));
                MethodInfo ur = AccessTools.Method(typeof(ItemDrop.ItemData), "GetMaxDurability",
                    new[] { typeof(int) });
                if (ur != null) h.Patch(ur, postfix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(MaxDurabilityPost)));
                MethodInfo tt = AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip",
                    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) });
                if (tt != null) h.Patch(tt, postfix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(TooltipPost)));
                MethodInfo et = AccessTools.Method(typeof(Player), "EatFood", new[] { typeof(ItemDrop.ItemData) });
                s_foods = AccessTools.FieldRefAccess<Player, List<Player.Food>>("m_foods");
                if (et != null) h.Patch(et, postfix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(EatPost)));
                MethodInfo os = AccessTools.Method(typeof(Smelter), "UpdateSmelter");
                if (os != null) h.Patch(os, prefix: new HarmonyMethod(typeof(MagiaObjSpell), nameof(OreCapPre)));
                // Set only when all four of these methods were found. DoCrafting is not part of
                // this check.
                Patched573 = ur != null && tt != null && et != null && os != null;

            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.Apply", e); }
        }

        /// <summary>
        /// Builds a flag set, and one object can carry several flags. A smelter whose prefab name
        /// passes both IsRefineryName and IsSmelterName, with Piece and WearNTear, would get
        /// Smelter, Refinery, Ore and Piece. Most components are searched in children, while Wall,
        /// Ship, Cart and Piece check the root only.
        /// </summary>
        internal static MagiaObjSpellRules.Obj KindsOf(GameObject go)
        {
            var k = MagiaObjSpellRules.Obj.None;
            if (go == null) return k;
            if (go.GetComponentInChildren<Fireplace>()) k |= MagiaObjSpellRules.Obj.Fireplace;
            if (go.GetComponentInChildren<CookingStation>()) k |= MagiaObjSpellRules.Obj.Cooking;
            if (go.GetComponentInChildren<Smelter>()) k |= MagiaObjSpellRules.Obj.Smelter;
            if (go.GetComponentInChildren<Bed>()) k |= MagiaObjSpellRules.Obj.Bed;
            if (go.GetComponentInChildren<Beehive>()) k |= MagiaObjSpellRules.Obj.Beehive;
            if (go.GetComponentInChildren<Door>()) k |= MagiaObjSpellRules.Obj.Door;
            // Prefab name taken from the object's name, used for the wall, refinery, stakes and
            // smelter name checks.
            string pn = Utils.GetPrefabName(go.name);
            if (go.GetComponent<WearNTear>() && MagiaObjSpellRules.IsWallName(pn))
                k |= MagiaObjSpellRules.Obj.Wall;
            if (go.GetComponent<Ship>()) k |= MagiaObjSpellRules.Obj.Ship;
            if (go.GetComponent<Vagon>()) k |= MagiaObjSpellRules.Obj.Cart;
            if (go.GetComponentInChildren<SapCollector>()) k |= MagiaObjSpellRules.Obj.Sap;
            if (go.GetComponentInChildren<Fermenter>()) k |= MagiaObjSpellRules.Obj.Fermenter;
            if (go.GetComponentInChildren<Smelter>() && MagiaObjSpellRules.IsRefineryName(pn))
                k |= MagiaObjSpellRules.Obj.Refinery;
            var cs = go.GetComponentInChildren<CraftingStation>();
            // Cauldron, craft station and stonecutter are matched on the station's m_name, not on
            // the prefab name.
            if (cs != null && MagiaObjSpellRules.IsCauldronName(cs.m_name)) k |= MagiaObjSpellRules.Obj.Cauldron;
            if (go.GetComponentInChildren<Turret>()) k |= MagiaObjSpellRules.Obj.Ballista;
            // Passing true also finds an Aoe on inactive children.
            if (MagiaObjSpellRules.IsStakesName(pn) && go.GetComponentInChildren<Aoe>(true))
                k |= MagiaObjSpellRules.Obj.Stakes;
            // Ships and carts carry WearNTear too, so they are kept out of the generic Piece flag.
            if (go.GetComponent<Piece>() && go.GetComponent<WearNTear>() &&
                !go.GetComponent<Ship>() && !go.GetComponent<Vagon>())
                k |= MagiaObjSpellRules.Obj.Piece;
            if (go.GetComponentInChildren<Smelter>() && MagiaObjSpellRules.IsSmelterName(pn))
                k |= MagiaObjSpellRules.Obj.Ore;
            if (cs != null && MagiaObjSpellRules.IsCraftStation(cs.m_name)) k |= MagiaObjSpellRules.Obj.Craft;
            if (cs != null && MagiaObjSpellRules.IsStonecutterName(cs.m_name)) k |= MagiaObjSpellRules.Obj.Stonecutter;
            return k;
        }

        /// <summary>
        /// Computed on first use from the named layers and reused after that. The zero value is the
        /// marker for "not yet built".
        /// </summary>
        private static int Mask
        {
            get
            {
                if (s_mask == 0)
                    return s_mask = LayerMask.GetMask(
                        new[] { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle" });
                return s_mask;
            }
        }

        /// <summary>Próba postawienia obiektowego zaklęcia; false = spadnij do zwykłego kręgu.</summary>
        internal static bool TryLay(MagiaRuneId rune)
        {
            try
            {
                if (On != null && !On.Value) return false;
                if (!MagiaObjSpellRules.Supported(rune) || s_prefab == null) return false;
                var player = Player.m_localPlayer;
                var cam = GameCamera.instance;
                if (player == null || cam == null || ZNetScene.instance == null) return false;
                var camT = cam.transform;
                if (!Physics.Raycast(camT.position, camT.forward, out var hit, 40f, Mask,
                    QueryTriggerInteraction.Ignore))
                    return false;
                if (Vector3.Distance(hit.point, player.transform.position) > 10f) return false;
                // The collider's parent ZNetView is the networked object the sign will be tied to.
                var zv = hit.collider != null ? hit.collider.GetComponentInParent<ZNetView>() : null;
                if (zv == null || !zv.IsValid() ||
                    (zv.GetComponent<Piece>() == null && zv.GetComponentInChildren<CraftingStation>() == null))
                    return false;   // ziemia/drzewo/skała - zwykły krąg
                // Keeps only the flags this rune accepts. Zero means the rune has no effect on
                // this object.
                var accepted = MagiaObjSpellRules.Accepts(rune, KindsOf(zv.gameObject));
                ZDOID uid = zv.GetZDO().m_uid;
                long playerId = player.GetPlayerID();
                var existing = MagiaObjSign.On(uid);
                int ownCount = MagiaObjSign.CountOwn(playerId);
                // The existing sign's rune is passed as -1 when there is none. Ownership is true
                // only when the same player laid it, and ownCount feeds the limit of 5.
                var decision = MagiaObjSpellRules.Decide(accepted != 0,
                    existing != null ? (int)existing.Rune : -1,
                    existing != null && existing.Owner == playerId, rune, ownCount);
                var pc = zv.GetComponent<Piece>();
                var cs = zv.GetComponentInChildren<CraftingStation>();
                string runeName = MagiaObjSpellRules.RuneName(rune);
                // Uses the Piece name when there is one. Otherwise the earlier check guarantees a
                // CraftingStation, so cs is not null here.
                string objName = Localization.instance != null
                    ? Localization.instance.Localize(pc != null ? pc.m_name : cs.m_name) : "obiekt";
                // Circle, OtherRune and Limit all fall back to a circle, and the last two also
                // tell the player why. Renew returns true only if the existing sign accepted the
                // renewal. Any other decision falls through to spawning a new sign.
                switch (decision)
                {
                    case MagiaObjSpellRules.Lay.Circle:
                        return false;
                    case MagiaObjSpellRules.Lay.OtherRune:
                        Denied++;
                        Say(MagiaLang.L(objName + " ma już zaklęcie " + MagiaObjSpellRules.RuneName(existing.Rune) +
                            " – zamiast tego krąg", objName + " already holds " +
                            MagiaObjSpellRules.RuneName(existing.Rune) + " – a circle instead"));
                        return false;
                    case MagiaObjSpellRules.Lay.Limit:
                        Denied++;
                        Say(MagiaLang.L("Najwyżej " + 5 + " zaklęć obiektów naraz – zamiast tego krąg",
                            "At most " + 5 + " object enchantments at once – a circle instead"));
                        return false;
                    case MagiaObjSpellRules.Lay.Renew:
                        if (existing.Renew())
                        {
                            Renewed++;
                            Say(MagiaLang.L(runeName + " na: " + objName + " – odnowione, 5:00",
                                runeName + " on: " + objName + " – renewed, 5:00"));
                            return true;
                        }
                        return false;
                }
                // The sign is placed at ObjCirclePos for the hit point with 1.15. Without a ZDO it
                // cannot be tied to the target, so it is destroyed and a circle is laid instead.
                var go = UnityEngine.Object.Instantiate(s_prefab,
                    MagiaSurfaceRules.ObjCirclePos(hit.point, 1.15f), Quaternion.identity);
                var nv = go.GetComponent<ZNetView>();
                var z = nv != null ? nv.GetZDO() : null;
                if (z == null)
                {
                    UnityEngine.Object.Destroy(go);
                    return false;
                }
                // Target id, rune number and owner are stored on the sign's networked ZDO, which
                // is what MagiaObjSign.On and CountOwn can match against.
                z.Set("mr_zo_t", uid);
                z.Set("mr_zo_r", (int)rune);
                z.Set("mr_zo_p", playerId);
                // For ships and carts it also stores the sign's position and rotation in the
                // target's local space, plus a follow flag.
                if ((accepted & (MagiaObjSpellRules.Obj.Ship | MagiaObjSpellRules.Obj.Cart)) != 0)
                {
                    var tr = zv.transform;
                    z.Set("mr_zo_lp", tr.InverseTransformPoint(go.transform.position));
                    z.Set("mr_zo_lr", Quaternion.Inverse(tr.rotation) * go.transform.rotation);
                    z.Set("mr_zo_f", true);
                }
                // Called after the keys are written and before Init, so the sign starts with its
                // birth time and target data in place.
                CircleLifetime.EnsureBorn(z, true);
                go.GetComponent<MagiaObjSign>()?.Init();
                Laid++;
                // The count shown includes the new sign. With 2 already owned, the message ends
                // "(5:00, 3/5)".
                Say(MagiaLang.L(runeName + " na: " + objName + " – " + MagiaObjSpellRules.Effect(rune, accepted),
                    runeName + " on: " + objName + " – " + MagiaObjSpellRules.EffectEn(rune, accepted)) +
                    " (5:00, " + (ownCount + 1) + "/" + 5 + ")");
                // A failed recount is only logged. The sign stays and the method still reports
                // success.
                try { MagiaCircleUpkeep.Recount(); } catch (Exception e) { MagiaLog.Site("MagiaObjSpell.Recount", e); }
                return true;
            }
            catch (Exception e)
            {
                // Any exception means no object spell, so the caller lays a circle.
                MagiaLog.Site("MagiaObjSpell.TryLay", e);
                return false;
            }
        }

        /// <summary>
        /// Queues the message instead of showing it. Tick shows it on a later frame, and a second
        /// Say in the same frame replaces the first.
        /// </summary>
        private static void Say(string m)
        {
            s_pendingMsg = m;
            s_pendingFrame = Time.frameCount;
        }

        /// <summary>
        /// The Polish text comes straight from LeftText. The English clock treats NaN as 0, so it
        /// reads as no time left.
        /// </summary>
        internal static string LeftUi(float left)
        {
            return MagiaLang.L(MagiaObjSpellRules.LeftText(left), MagiaObjSpellRules.Clock(float.IsNaN(left) ? 0f : left) + " left");
        }

        /// <summary>
        /// The pending message is cleared even if showing it throws, so it is never retried. The
        /// signs are then ticked and checked for dispel.
        /// </summary>
        internal static void Tick()
        {
            if (s_pendingMsg != null && Time.frameCount > s_pendingFrame)
            {
                try { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, s_pendingMsg); }
                catch (Exception e) { MagiaLog.Site("MagiaObjSpell.Say", e); }
                s_pendingMsg = null;
            }
            MagiaObjSign.TickAll();
            MagiaObjSign.TickDispel();
        }

        // --- 0.40.576: działanie rozstrzelone na wiele obiektów ---------------------------

        /// <summary>Gebo na hucie: co któryś przetop dodatkowa sztuka; Pertho na hucie opalanej
        /// węglem: losowo dodatkowa sztaba.</summary>
        private static void QueuePost(Smelter __instance, string ore)
        {
            if (s_reentry || __instance == null) return;
            try
            {
                var nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                var o = MagiaObjSign.On(nv.GetZDO().m_uid);
                if (o != null && o.Rune == MagiaRuneId.Gebo)
                {
                    int uid = __instance.GetInstanceID();
                    // A missing entry leaves n at 0, so a smelter's first item counts as 1.
                    s_geboCount.TryGetValue(uid, out int n);
                    n++;
                    s_geboCount[uid] = n;
                    if (!MagiaObjSpellRules.GeboExtra(n)) return;
                    s_reentry = true;
                    try { AccessTools.Method(typeof(Smelter), "QueueProcessed").Invoke(__instance, new object[] { ore }); GeboExtras++; }
                    finally { s_reentry = false; }
                    // A Gebo sign returns here, so the Pertho branch is reached only for other
                    // runes.
                    return;
                }
                if (o == null || o.Rune != MagiaRuneId.Pertho || !RuneOfFehu.FehuSmelterPatch.IsCoalFueled(__instance))
                    return;
                if (!MagiaObjSpellRules.ExtraBar(UnityEngine.Random.value)) return;
                s_reentry = true;
                try { AccessTools.Method(typeof(Smelter), "QueueProcessed").Invoke(__instance, new object[] { ore }); ExtraBars++; }
                finally { s_reentry = false; }
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.QueuePost", e); }
        }

        /// <summary>Wunjo w promieniu 10 m: odpoczynek dłuższy o 180 s.</summary>
        private static void RestedPost(SE_Rested __instance)
        {
            try
            {
                if (__instance == null || s_seTime == null ||
                    Player.m_localPlayer == null || __instance.m_character != Player.m_localPlayer)
                    return;
                bool steady = __instance == s_lastRested;
                if (!MagiaObjSpellRules.RestedBoost(s_seTime(__instance), __instance.m_ttl,
                    s_lastTtl, steady)) return;
                if (!MagiaObjSign.Near(MagiaRuneId.Wunjo, Player.m_localPlayer.transform.position,
                    10f, false)) return;
                __instance.m_ttl += 180f;
                s_lastRested = __instance;
                s_lastTtl = __instance.m_ttl;
                RestedBoosts++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.RestedPost", e); }
        }

        // --- 0.40.576 v2 ------------------------------------------------------------------

        /// <summary>Atakujący-stwór (nie gracz, nie oswojony).</summary>
        private static bool CreatureHit(HitData hit, out Character attacker)
        {
            attacker = hit != null ? hit.GetAttacker() : null;
            return attacker != null && !attacker.IsPlayer() && !attacker.IsTamed() && !attacker.IsDead();
        }

        /// <summary>Eihwaz na obiekcie: -30% obrażeń; Ingwaz w promieniu 10 m: -25% obrażeń od stworów.</summary>
        private static void DamagePre(WearNTear __instance, HitData hit)
        {
            try
            {
                if (__instance == null || hit == null || MagiaObjSign.Active == 0) return;
                var nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                var o = MagiaObjSign.On(nv.GetZDO().m_uid);
                if (o != null && o.Rune == MagiaRuneId.Eihwaz)
                {
                    hit.ApplyModifier(0.7f);
                    EihwazShields++;
                }
                // Ingwaz: tylko obrażenia od stwora.
                if (CreatureHit(hit, out _) &&
                    MagiaObjSign.Near(MagiaRuneId.Ingwaz, __instance.transform.position, 10f, false))
                {
                    hit.ApplyModifier(0.75f);
                    IngwazShields++;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.DamagePre", e); }
        }

        /// <summary>
        /// Returns null instead of throwing when the field is missing. This matters because it runs
        /// in a static field initializer, where an exception would break the whole class.
        /// </summary>
        private static AccessTools.FieldRef<T, F> SafeRefObj<T, F>(string f)
        {
            try
            {
                return AccessTools.Field(typeof(T), f) != null ? AccessTools.FieldRefAccess<T, F>(f) : null;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaObjSpell#L349", e);
                return null;
            }
        }

        /// <summary>Tiwaz na baliście: stan amunicji przed strzałem.</summary>
        private static void ShootPre(Turret __instance, out int __state)
        {
            __state = int.MinValue;
            try
            {
                if (__instance == null || MagiaObjSign.Active == 0) return;
                var nv = __instance.GetComponentInParent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                var o = MagiaObjSign.On(nv.GetZDO().m_uid);
                if (o == null || o.Rune != MagiaRuneId.Tiwaz) return;
                __state = nv.GetZDO().GetInt(ZDOVars.s_ammo, 0);
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.ShootPre", e); }
        }

        /// <summary>Tiwaz: pocisk +20% obrażeń, czasem amunicja wraca.</summary>
        private static void ShootPost(Turret __instance, int __state)
        {
            try
            {
                if (__state == int.MinValue || __instance == null) return;
                TiwazShots++;
                var proj = s_lastProj != null ? s_lastProj(__instance) : null;
                var p = proj != null ? proj.GetComponent<Projectile>() : null;
                if (p != null) p.m_damage.Modify(1.2f);
                var nv = __instance.GetComponentInParent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.IsOwner() && __instance.m_maxAmmo > 0 &&
                    MagiaObjSpellRules.AmmoSaved(UnityEngine.Random.value) &&
                    nv.GetZDO().GetInt(ZDOVars.s_ammo, 0) < __state)
                {
                    nv.GetZDO().Set(ZDOVars.s_ammo, __state);
                    TiwazAmmoSaved++;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.ShootPost", e); }
        }

        /// <summary>Algiz: brak zwykłych odrodzeń wrogów w promieniu 20 m.</summary>
        private static bool SpawnPre(Vector3 spawnPoint, bool eventSpawner)
        {
            try
            {
                if (eventSpawner || MagiaObjSign.Active == 0) return true;
                if (MagiaObjSign.Near(MagiaRuneId.Algiz, spawnPoint, 20f, false))
                {
                    AlgizBlocked++;
                    return false;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.SpawnPre", e); }
            return true;
        }

        /// <summary>Odległość postaci (stopy i środek) od najbliższego kolizera obiektu;
        /// bez kolizerów - od środka obiektu.</summary>
        internal static float DistanceTo(GameObject obj, Character a)
        {
            if (obj == null || a == null) return float.NaN;
            Vector3 feet = a.transform.position;
            Vector3 center = a.GetCenterPoint();
            float d = Mathf.Min(Vector3.Distance(feet, obj.transform.position),
                Vector3.Distance(center, obj.transform.position));
            try
            {
                s_cols.Clear();
                obj.GetComponentsInChildren(false, s_cols);
                bool any = false; float best = float.MaxValue;
                foreach (var c in s_cols)
                {
                    if (c == null || !c.enabled || c.isTrigger) continue;
                    any = true;
                    best = Mathf.Min(best, Vector3.Distance(MagiaSurfaceCircle.SafeClosest(c, feet), feet),
                        Vector3.Distance(MagiaSurfaceCircle.SafeClosest(c, center), center));
                }
                if (any) d = best;
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.DistanceTo", e); }
            return d;
        }

        /// <summary>Naudiz: część obrażeń wraca w atakującego stwora, obiekt się leczy.</summary>
        private static void ApplyDamagePre(WearNTear __instance, ref float damage, HitData hitData)
        {
            try
            {
                if (__instance == null || hitData == null || damage <= 0f ||
                    MagiaObjSign.Active == 0) return;
                var nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                var o = MagiaObjSign.On(nv.GetZDO().m_uid);
                if (o == null || o.Rune != MagiaRuneId.Naudiz ||
                    !CreatureHit(hitData, out Character a)) return;
                if (!MagiaObjSpellRules.InReflectReach(DistanceTo(__instance.gameObject, a))) { NaudizFar++; return; }
                var az = a.GetZDOID();
                float t = Time.time;
                if (s_naudizLast.TryGetValue(az, out float prev) && !MagiaObjSpellRules.NaudizReady(t, prev))
                    return;
                // The cooldown time is written before the reflect is computed, so a reflect of
                // zero still uses up the cooldown.
                s_naudizLast[az] = t;
                // słownik nie rośnie bez końca w długiej sesji
                if (s_naudizLast.Count > 256) s_naudizLast.Clear();
                float reflect = MagiaObjSpellRules.NaudizReflect(damage, a.IsBoss());
                if (reflect <= 0f) return;
                var h = new HitData();
                h.m_damage.m_pierce = reflect;
                h.m_point = a.GetCenterPoint();
                h.m_dir = (a.transform.position - __instance.transform.position).normalized;
                a.Damage(h);
                // Health falls back to the piece's maximum m_health when the ZDO holds no value.
                float hp = nv.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health);
                damage = MagiaObjSpellRules.HealedDamage(damage, MagiaObjSpellRules.NaudizHeal(reflect), hp,
                    __instance.m_health);
                NaudizHits++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.ApplyDamagePre", e); }
        }

        /// <summary>Laguz: statek z aktywnym czarem Laguz gna wiatr z boku o 10%.</summary>
        private static void SailPost(Ship __instance, ref Vector3 __result)
        {
            try
            {
                if (__instance == null || MagiaObjSign.Active == 0 || EnvMan.instance == null) return;
                var nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                var o = MagiaObjSign.On(nv.GetZDO().m_uid);
                if (o == null || o.Rune != MagiaRuneId.Laguz) return;
                var fwd = __instance.transform.forward;
                if (!MagiaObjSpellRules.SideWind(Vector3.Angle(EnvMan.instance.GetWindDir(), fwd))) return;
                __result = __result * 1.1f;
                LaguzBoosts++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.SailPost", e); }
        }

        // --- 0.40.576: Gebo (kociołek) ----------------------------------------------------

        private static void CraftPre(InventoryGui __instance, Player player)
        {
            s_preRecipe = null; s_preCount = -1; s_preStation = null;
            try
            {
                if (__instance == null || player == null || s_craftRecipe == null ||
                    MagiaObjSign.Active == 0) return;
                var r = s_craftRecipe(__instance);
                // ulepszenie się nie podwaja
                if (r == null || r.m_item == null || (s_craftUpgrade != null && s_craftUpgrade(__instance) != null))
                    return;
                var st = player.GetCurrentCraftingStation();   // DoCrafting używa tej samej stacji
                if (st == null || !MagiaObjSpellRules.IsCauldronName(st.m_name)) return;
                var nv = st.GetComponentInParent<ZNetView>();
                var o = nv != null && nv.IsValid() ? MagiaObjSign.On(nv.GetZDO().m_uid) : null;
                if (o == null || o.Rune != MagiaRuneId.Gebo) return;
                s_preRecipe = r;
                s_preStation = st;
                string name = r.m_item.m_itemData.m_shared.m_name;
                s_preCount = player.GetInventory().CountItems(name, -1, true);
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.CraftPre", e); }
        }

        /// <summary>
        /// The change in count is what was just crafted. A CauldronDouble roll adds the same amount
        /// again. For example, 3 before and 4 after adds 1 more. The message appears only when
        /// AddItem returns an item.
        /// </summary>
        private static void CraftPost(Player player)
        {
            try
            {
                if (s_preRecipe == null || s_preCount < 0 || player == null) return;
                int crafted = player.GetInventory().CountItems(s_preRecipe.m_item.m_itemData.m_shared.m_name, -1, true) - s_preCount;
                if (crafted <= 0 || !MagiaObjSpellRules.CauldronDouble(UnityEngine.Random.value)) return;
                if (player.GetInventory().AddItem(s_preRecipe.m_item.gameObject.name,
                    crafted, 1, 0, player.GetPlayerID(), player.GetPlayerName(), false) != null)
                {
                    CauldronDoubles++;
                    player.Message(MessageHud.MessageType.TopLeft,
                        MagiaLang.L("Gebo: podwójna porcja (+", "Gebo: double portion (+") + crafted + ")");
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.CraftPost", e); }
            finally { s_preRecipe = null; s_preCount = -1; s_preStation = null; }
        }

        /// <summary>
        /// Per-craft context for Craft573Pre and Craft573Post. Rune 255 means no rune applies. Pre
        /// maps each matching inventory item to its stack size before crafting.
        /// </summary>
        private sealed class CraftCtx
        {
            public string Name;
            public MagiaRuneId Rune = (MagiaRuneId)255;
            public bool KeepUruz;   // ulepszana broń miała już cechę Uruz
            public Dictionary<ItemDrop.ItemData, int> Pre = new Dictionary<ItemDrop.ItemData, int>();
        }

        /// <summary>Pertho przy stole/kuźni/ławie/piecu.</summary>
        internal static bool PerthoOnStation(CraftingStation st)
        {
            try
            {
                if (st == null || MagiaObjSign.Active <= 0 || !MagiaObjSpellRules.IsCraftStation(st.m_name))
                    return false;
                var nv = st.GetComponentInParent<ZNetView>();
                var o = nv != null && nv.IsValid() ? MagiaObjSign.On(nv.GetZDO().m_uid) : null;
                return o != null && o.Rune == MagiaRuneId.Pertho;
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.PerthoOnStation", e); return false; }
        }

        // --- 0.40.573: obiektowe runy na wytworzonych przedmiotach (Craft) ----------------

        private static CraftCtx s_c;

        /// <summary>
        /// Builds a context for every craft or upgrade. The rune is taken only for Uruz or Pertho
        /// at a craft station, or for Berkano at a cauldron. KeepUruz is set when the item being
        /// upgraded is already tagged. With neither, no context is stored.
        /// </summary>
        private static void Craft573Pre(InventoryGui __instance, Player player)
        {
            s_c = null;
            try
            {
                if (__instance == null || player == null || s_craftRecipe == null) return;
                Recipe r = s_craftRecipe(__instance);
                if (r == null || r.m_item == null) return;
                var upgrade = s_craftUpgrade != null ? s_craftUpgrade(__instance) : null;
                var c = new CraftCtx { Name = r.m_item.m_itemData.m_shared.m_name,
                    KeepUruz = upgrade != null && upgrade.m_customData != null &&
                               upgrade.m_customData.ContainsKey("mr_uruz") };
                var st = player.GetCurrentCraftingStation();
                if (st != null && MagiaObjSign.Active > 0)
                {
                    var nv = st.GetComponentInParent<ZNetView>();
                    var o = nv != null && nv.IsValid() ? MagiaObjSign.On(nv.GetZDO().m_uid) : null;
                    if (o != null && ((o.Rune == MagiaRuneId.Uruz || o.Rune == MagiaRuneId.Pertho) &&
                        MagiaObjSpellRules.IsCraftStation(st.m_name)
                        || o.Rune == MagiaRuneId.Berkano && MagiaObjSpellRules.IsCauldronName(st.m_name)))
                        c.Rune = o.Rune;
                }
                if (c.Rune == (MagiaRuneId)255 && !c.KeepUruz) return;
                foreach (var it in player.GetInventory().GetAllItems())
                    if (it != null && it.m_shared.m_name == c.Name) c.Pre[it] = it.m_stack;
                s_c = c;
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.Craft573Pre", e); }
        }

        /// <summary>
        /// s_c is cleared before any work, so a failure cannot carry over to the next craft. An
        /// item not in Pre counts its whole stack as new. For example, meads going from 2 to 4 give
        /// done = 2.
        /// </summary>
        private static void Craft573Post(Player player)
        {
            var c = s_c;
            s_c = null;
            if (c == null || player == null) return;
            try
            {
                foreach (var it in player.GetInventory().GetAllItems())
                    if (it != null && it.m_shared.m_name == c.Name)
                    {
                        int pre; c.Pre.TryGetValue(it, out pre);
                        int done = it.m_stack - pre;
                        if (done <= 0) continue;
                        if (it.m_shared.m_useDurability && it.m_shared.m_maxDurability > 0f &&
                            (c.KeepUruz || c.Rune == MagiaRuneId.Uruz))
                        {   // broń (nie mikstura): cecha + pełna wytrzymałość nowej bazy
                            if (!it.m_customData.ContainsKey("mr_uruz"))
                            {
                                it.m_customData["mr_uruz"] = "1";
                                it.m_durability = it.GetMaxDurability();   // nowe max = pełna wytrzymałość
                                if (c.Rune == MagiaRuneId.Uruz) UruzItems++; else TagsKept++;
                            }
                        }
                        if (c.Rune == MagiaRuneId.Berkano && it.m_shared.m_foodBurnTime > 0f)
                        {   // dolicz nowe porcje do wcześniejszych
                            it.m_customData.TryGetValue("mr_berkano", out string prev);
                            // BerkanoAdd merges the new portions with any earlier count stored on
                            // the stack.
                            it.m_customData["mr_berkano"] = MagiaObjSpellRules.BerkanoAdd(prev, it.m_stack, done).ToString();
                            BerkanoPortions += done;
                        }
                    }
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.Craft573Post", e); }
        }

        /// <summary>Uruz: wyższa max wytrzymałość.</summary>
        private static void MaxDurabilityPost(ItemDrop.ItemData __instance, ref float __result)
        {
            if (__instance != null && __instance.m_customData != null && __instance.m_customData.Count > 0 &&
                __instance.m_customData.ContainsKey("mr_uruz"))
                __result = MagiaObjSpellRules.UruzMax(__result, true);
        }

        /// <summary>Wiersze Uruz i Berkano w opisie przedmiotu.</summary>
        private static void TooltipPost(ItemDrop.ItemData item, bool crafting, ref string __result)
        {
            try
            {
                if (item == null || crafting || item.m_customData == null || item.m_customData.Count == 0) return;
                if (item.m_customData.ContainsKey("mr_uruz"))
                    __result += "\n<color=#E8C27A>" + MagiaLang.L("Uruz: wytrzymałość +25%", "Uruz: durability +25%") + "</color>";
                int left = item.m_customData.TryGetValue("mr_berkano", out var v) ? MagiaObjSpellRules.BerkanoLeft(v, item.m_stack) : 0;
                if (left > 0)
                    __result += "\n<color=#9BE39B>" + MagiaLang.L("Berkano: " + left + " z " + item.m_stack + " działa 25% dłużej",
                        "Berkano: " + left + " of " + item.m_stack + " last 25% longer") + "</color>";
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.TooltipPost", e); }
        }

        /// <summary>Berkano: zjedzona porcja działa dłużej.</summary>
        private static void EatPost(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            try
            {
                if (!__result || item == null || __instance == null || __instance != Player.m_localPlayer ||
                    s_foods == null || item.m_customData == null) return;
                if (!item.m_customData.TryGetValue("mr_berkano", out var prev)) return;
                int left = MagiaObjSpellRules.BerkanoLeft(prev, item.m_stack);
                if (left <= 0) { item.m_customData.Remove("mr_berkano"); return; }
                foreach (var f in s_foods(__instance))
                {
                    if (f != null && f.m_item != null && f.m_item.m_shared.m_name == item.m_shared.m_name)
                    { f.m_time = MagiaObjSpellRules.BerkanoTime(item.m_shared.m_foodBurnTime); BerkanoMeals++; break; }
                }
                if (left - 1 > 0) item.m_customData["mr_berkano"] = (left - 1).ToString();
                else item.m_customData.Remove("mr_berkano");
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.EatPost", e); }
        }

        /// <summary>Huta rudy: limit kolejki podniesiony przy Fehu (strefa albo zaklęcie na hucie).</summary>
        private static void OreCapPre(Smelter __instance)
        {
            try
            {
                if (__instance == null || !MagiaObjSpellRules.IsSmelterName(Utils.GetPrefabName(__instance.gameObject))) return;
                int baseCap = (int)s_oreBase.GetValue(__instance, x => x.m_maxOre);   // wartość vanilli
                bool fehu = RuneOfFehu.WorkZone.FindCovering(__instance.transform.position, out _) != null;
                if (!fehu && MagiaObjSign.Active > 0)
                {
                    var nv = __instance.GetComponentInParent<ZNetView>();
                    var o = nv != null && nv.IsValid() ? MagiaObjSign.On(nv.GetZDO().m_uid) : null;
                    fehu = o != null && o.Rune == MagiaRuneId.Fehu;
                }
                int ore = MagiaObjSpellRules.OreCap(baseCap, fehu);
                if (__instance.m_maxOre != ore)
                {
                    __instance.m_maxOre = ore;
                    OreCapSet++;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.OreCapPre", e); }
        }


        private static AccessTools.FieldRef<Player, float> s_timer;
        private static AccessTools.FieldRef<Player, int> s_comfort;
        /// <summary>
        /// Postfix on UpdateBaseValue for the local player. The timer is zero only right after the
        /// game recalculates comfort, so the +1 from an Ingwaz sign within 10 m is added once per
        /// recalculation and not on every call.
        /// </summary>
        private static void ComfortPost(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || s_timer == null || s_comfort == null) return;
                if (s_timer(__instance) != 0f) return;   // tylko tuż po przeliczeniu
                if (MagiaObjSign.Near(MagiaRuneId.Ingwaz, __instance.transform.position, 10f, true))
                    s_comfort(__instance)++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjSpell.ComfortPost", e); }
        }
    }
}
