/*
 * Runs the engineer's three crafted rune weapons for the local player: the spear (kind 7), the
 * tentacle whip (kind 8) and the bell (kind 9). Bind reads admin config, and Register hooks
 * vanilla prefab loading, where OnVanilla adds translations, the echo status effect and the three
 * items with custom meshes and materials. Each frame TickHeld drives spear charging, whip
 * stretching and bell pulsing for the held kind, while TickWorld handles the secondary button,
 * recall, spear flight, timeouts and death. Attacks are armed by ArmHit and resolved in
 * OnHitFrame. Each weapon's heat is held against shared free Flow, and Send and OnRpc mirror
 * simple visuals to other clients.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    internal static partial class MagiaEngineer411
    {
        /// <summary>
        /// Routed RPC name registered in RegisterRpc and invoked by Send. Its payload is (mode, a,
        /// b, v).
        /// </summary>
        private const string Rpc = "MR411_Bron";
        // widoczny dzwon nad graczem = 2.68×; wahadło z MagiaDzwonWahadlo4118.
        private const float BellWorldScale = 2.68f;
        /// <summary>
        /// One-time log flags, so the bell scale and the body-facing messages are written only
        /// once.
        /// </summary>
        private static bool s_bellScale4138;
        private static bool s_face4138;
        // dzwon w dłoni: baza MaceIron, model zmniejszony.
        private const float BellHandScale = 0.54f;

        /// <summary>
        /// Keys on the local player's ZDO. ZOut is 1 while the spear is out of the hand. The others
        /// store the thrown item's quality, durability, encoded snapshot and unique id, so
        /// ReturnItem can find or rebuild it.
        /// </summary>
        private const string ZOut = "mr411_out";
        private const string ZQual = "mr411_q";
        private const string ZDur = "mr411_dur";
        private const string ZSnap = "mr411_snap";
        private const string ZId = "mr411_uid";
        /// <summary>
        /// Item custom-data key marking the inventory copy of a spear that is in flight.
        /// </summary>
        private const string FlightKey = "mr411_lot";

        private static ConfigEntry<string> s_spearReq, s_whipReq, s_bellReq;
        private static ConfigEntry<KeyCode> s_recallKey;
        private static ConfigEntry<float> s_throwPierce, s_returnPierce, s_whipSlash, s_whipPoison,
            s_bellTick, s_bellEcho, s_bellHeat;

        /// <summary>
        /// s_items and s_se make item and status registration happen once. s_recall is a pending
        /// recall request consumed on the next TickWorld. s_attackPrev keeps the last fire state
        /// seen by TickHeld.
        /// </summary>
        private static bool s_items, s_se, s_recall, s_attackPrev;
        private static float s_heatSp, s_heatWh, s_heatBe;      // żar włóczni, macki i dzwonu
        /// <summary>
        /// Time.time values at which whip and bell holding began. s_bellTickAt and s_bellEchoAt
        /// schedule the bell's next tick and echo.
        /// </summary>
        private static float s_whipFrom, s_bellFrom, s_bellTickAt, s_bellEchoAt;
        private static bool s_whipOn, s_bellOn;

        // ładowanie włóczni — lokalne, nie idzie przez RPC
        private static bool s_charging, s_chargeFull, s_homeOnce;
        private static bool s_secPrev, s_cancelHold;        // drugi przycisk: tylko krawędź

        /// <summary>
        /// Player position on the previous ShowBell frame, used to derive movement speed for the
        /// bell's swing.
        /// </summary>
        private static Vector3 s_bellWas;
        private static int s_playerId;                      // po zmianie postaci znacznik lotu sprawdzany od nowa

        // cios dopiero w klatce zamachu
        private static int s_hitKind;                       // 0 brak 7 włócznia 8 macka 9 dzwon
        /// <summary>
        /// s_hitAt is when a hit was armed; TickWorld resolves it 0.45 s later if nothing resolved
        /// it sooner. s_chargeFrom is when spear charging started. s_throwCharge is the 0..1 charge
        /// captured at release.
        /// </summary>
        private static float s_hitAt, s_chargeFrom, s_throwCharge;
        private static int s_throwSteps, s_chargeSteps;     // kroki ładowania zajęte z przepływu
        /// <summary>
        /// Set when Flow ran short while taking a charge step. No more steps are taken until
        /// ReleaseChargeFlow clears it.
        /// </summary>
        private static bool s_chargeBlocked;

        // aura ładowania
        private static GameObject s_handAura;
        /// <summary>Poświata włóczni w dłoni podczas ładowania i jej światło.</summary>
        private static GameObject s_chargeOn, s_chargeLightGo;
        /// <summary>
        /// Point light for the charge glow, created by BindChargeGlow4147 and destroyed by
        /// HideChargeGlow4147.
        /// </summary>
        private static Light s_chargeLight;

        /// <summary>
        /// Flying spear object. It is null while the spear is in the hand or its return is handled
        /// without an object.
        /// </summary>
        private static Eng411Spear s_spear;
        /// <summary>Włócznia uzbrojona do rzutu. Porównywana przez referencję, nie przez nazwę. Pusta po powrocie.</summary>
        private static ItemDrop.ItemData s_armedSpear;
        /// <summary>
        /// Local bell model floating above the player, created by ShowBell and destroyed by
        /// HideBell. s_whipLine is only destroyed in the shown code.
        /// </summary>
        private static GameObject s_whipLine, s_bellVis;

        // sieć
        private static ZRoutedRpc s_rpc;

        /// <summary>
        /// Admin toggle for preview images, exposed as PodgladCfg.
        /// </summary>
        private static ConfigEntry<bool> s_podglad;

        /// <summary>Następne wciśnięcie drugiego przycisku wyjmuje włócznię z plecaka do dłoni.</summary>
        internal static bool WantSummon;

        /// <summary>
        /// True only when the current weapon is the summoned spear prefab, the ZDO does not mark it
        /// as thrown and no flying object exists.
        /// </summary>
        private static bool SpearInHand(Player p)
        {
            var cur = p != null ? p.GetCurrentWeapon() : null;
            if (cur == null || cur.m_dropPrefab == null || cur.m_dropPrefab.name != "MR_WloczniaPrzyzwana") return false;
            if (SpearOut) return false;
            return s_spear == null;
        }

        /// <summary>Prawy przycisk chowa włócznię trzymaną w dłoni.</summary>
        private static void Holster(Player p)
        {
            // Nothing is equipped: nothing to holster.
            var cur = p != null ? p.GetCurrentWeapon() : null;
            if (cur == null) return;
            // Stopping an active charge without throwing also frees its Flow. Otherwise only the
            // held Flow is dropped.
            if (s_charging) EndCharge(p, false);
            else ReleaseChargeFlow();
            MagiaSpearPoza4129.Release(p);
            try { p.UnequipItem(cur, false); } catch (Exception ex) { MagiaLog.Site("Eng411.Schowaj", ex); }
            try { MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4130: prawy przycisk, stan=w dloni, akcja=schowana"); }
            catch (Exception ex) { MagiaLog.Site("Eng411.SchowajLog", ex); }
        }

        private static void Summon(Player p)
        {
            // Equips the first summoned spear found in the inventory and stops. If there is none,
            // nothing happens.
            if (p == null || p.GetInventory() == null) return;
            foreach (var it in p.GetInventory().GetAllItems())
            {
                if (it == null || it.m_dropPrefab == null || it.m_dropPrefab.name != "MR_WloczniaPrzyzwana") continue;
                try { p.EquipItem(it, false); } catch (Exception ex) { MagiaLog.Site("Eng411.Przyzwij", ex); }
                try { MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4130: prawy przycisk, stan=brak, akcja=przyzwana"); }
                catch (Exception ex) { MagiaLog.Site("Eng411.PrzyzwijLog", ex); }
                return;
            }
        }

        /// <summary>Przerywa mackę, dzwon i ładowanie włóczni.</summary>
        internal static void OnBusy()
        {
            // Flags are cleared before the hide calls so the next TickHeld does not restart either
            // effect.
            s_whipOn = false; s_bellOn = false;
            EndCharge(Player.m_localPlayer, false); HideWhip(); HideBell();
        }

        internal static void Shutdown()
        {
            // Beyond OnBusy, all three heats are zeroed and each Flow hold is released.
            OnBusy();
            s_heatBe = s_heatWh = s_heatSp = 0f;
            MagiaEnergyEngineer946.Hold("eng:wlocznia", 0f);
            MagiaEnergyEngineer946.Hold("eng:macka", 0f);
            MagiaEnergyEngineer946.Hold("eng:dzwon", 0f);
        }

        // ---------- przygotowanie gry ----------

        internal static bool SpearIsStuck => s_spear != null && s_spear.Stuck;
        /// <summary>
        /// Reads the thrown flag from the local player's ZDO, so it also holds on other clients
        /// that load this ZDO. It is false when there is no player, view or ZDO.
        /// </summary>
        internal static bool SpearOut
        {
            get
            {
                var p = Player.m_localPlayer;
                var nv = p != null ? p.GetComponent<ZNetView>() : null;
                var z = nv != null ? nv.GetZDO() : null;
                return z != null && z.GetInt(ZOut) == 1;
            }
        }

        /// <summary>
        /// Every entry goes to one section and is marked admin-only. Recipe defaults come from
        /// MagiaEngineer411Rules.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            if (cfg == null) return;
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            s_recallKey = cfg.Bind("Bronie inzyniera", "WloczniaPrzyzwanieKlawiszV1", KeyCode.G,
                new ConfigDescription("Włócznia przywołana: klawisz powrotu. Atak też ją ściąga, gdy dłoń jest pusta.", null, admin));
            s_throwPierce = F(cfg, "WloczniaPrzebicieV1", 22f, "Włócznia: przebicie rzutu na pierwszym poziomie.");
            s_returnPierce = F(cfg, "WloczniaPowrotV1", 16f, "Włócznia: przebicie powrotu przy pełnej mocy, pierwszy poziom.");
            s_whipSlash = F(cfg, "MackaCiecieV1", 16f, "Macka: cięcie na pierwszym poziomie.");
            s_whipPoison = F(cfg, "MackaTruciznaV1", 10f, "Macka: trucizna na pierwszym poziomie.");
            s_bellTick = F(cfg, "DzwonDuchoweTikV1", 4f, "Dzwon: duchowe obrażenia jednego tyknięcia (co pół sekundy), pierwszy poziom.");
            s_bellEcho = F(cfg, "DzwonDuchoweEchoV1", 18f, "Dzwon: mocniejsze echo co trzy sekundy, pierwszy poziom.");
            s_bellHeat = F(cfg, "DzwonZarNaSekundeV5", 1.55f, "Dzwon: żar przepływu na sekundę trzymania. 1,55. Dawne klucze V2, V3 i V4 nie są już czytane.");
            s_spearReq = cfg.Bind("Bronie inzyniera", "WloczniaPrzepisV1", MagiaEngineer411Rules.SpearRecipe(),
                new ConfigDescription("Przepis włóczni.", null, admin));
            s_whipReq = cfg.Bind("Bronie inzyniera", "MackaPrzepisV1", MagiaEngineer411Rules.WhipRecipe(),
                new ConfigDescription("Przepis macki.", null, admin));
            s_bellReq = cfg.Bind("Bronie inzyniera", "DzwonPrzepisV1", MagiaEngineer411Rules.BellRecipe(),
                new ConfigDescription("Przepis dzwonu.", null, admin));
            s_podglad = cfg.Bind("Bronie inzyniera", "PodgladObrazkiV1", true,
                new ConfigDescription("Obrazki podglądu budowli i broni. Włączone u gracza. Serwer dedykowany i komputer bez grafiki i tak ich nie robią.", null, admin));
        }

        internal static ConfigEntry<bool> PodgladCfg => s_podglad;

        /// <summary>
        /// Binds a float in the weapons section, limited to 0..200 and admin-only.
        /// </summary>
        private static ConfigEntry<float> F(ConfigFile cfg, string key, float def, string desc) =>
            cfg.Bind("Bronie inzyniera", key, def, new ConfigDescription(desc, new AcceptableValueRange<float>(0f, 200f), new ConfigurationManagerAttributes { IsAdminOnly = true }));

        /// <summary>Tekst przepisu danej broni.</summary>
        internal static string RecipeText(string prefab)
        {
            // The recipe comes from config or the rules default through ReqsOf, then goes through
            // StripStar. An unknown prefab gives an empty string.
            if (prefab == "MR_WloczniaPrzyzwana") return MagiaEngineer411Rules.StripStar(MagiaEngineer946.ReqsOf(s_spearReq, MagiaEngineer411Rules.SpearRecipe()));
            if (prefab == "MR_MackaBicz") return MagiaEngineer411Rules.StripStar(MagiaEngineer946.ReqsOf(s_whipReq, MagiaEngineer411Rules.WhipRecipe()));
            if (prefab == "MR_PrzekletyDzwon") return MagiaEngineer411Rules.StripStar(MagiaEngineer946.ReqsOf(s_bellReq, MagiaEngineer411Rules.BellRecipe()));
            return "";
        }

        /// <summary>
        /// Removing before adding keeps repeated Register calls from subscribing OnVanilla twice.
        /// </summary>
        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            try { MagiaBronie4113.Register(); } catch (Exception ex) { MagiaLog.Site("Eng411.TestBroni", ex); }
            try { MagiaTestGra.Register(); } catch (Exception ex) { MagiaLog.Site("Eng411.TestGra", ex); }
            try { MagiaSpearFlightGuard.Install(); } catch (Exception ex) { MagiaLog.Site("Eng411.Lot", ex); }
        }

        internal static void RegisterRpc(ZRoutedRpc inst)
        {
            // Skips null and the instance already handled. s_rpc is set only after registration
            // succeeds, so a failure is retried on the next call.
            if (inst == null || inst == s_rpc) return;
            try { inst.Register<int, Vector3, Vector3, float>(Rpc, OnRpc); s_rpc = inst; MagiaBronie4113.RegisterRpc(inst); }
            catch (Exception ex) { MagiaLog.Site("Eng411.Rpc", ex); }
        }

        /// <summary>Prośba o powrót włóczni; obsługuje ją TickWorld.</summary>
        internal static void RequestRecall() { s_recall = true; }

        // ---------- jedno wspólne ciało = zestaw broni z dostawki 411 ----------

        private static Material s_donor;
        /// <summary>
        /// Name of the donor material found by Dress, used in material logs.
        /// </summary>
        private static string s_donorName;
        /// <summary>
        /// True while the spear is held in the raised charging pose. ArmHit uses it to release the
        /// pose instead of firing a throw trigger.
        /// </summary>
        private static bool s_pose;

        /// <summary>
        /// Cached reflection accessor for Character.m_animator, built on first use.
        /// </summary>
        internal static AccessTools.FieldRef<Character, Animator> s_animRef;
        /// <summary>
        /// Counter reset to 0 on throw and return.
        /// </summary>
        private static int s_handHid;
        /// <summary>
        /// Time.time of the last throw. TickWorld uses it for a 46 s fallback return when no flying
        /// object exists.
        /// </summary>
        private static float s_throwAt;
        /// <summary>
        /// Cached accessor for VisEquipment.m_rightItemInstance, the object shown in the right
        /// hand.
        /// </summary>
        private static AccessTools.FieldRef<VisEquipment, GameObject> s_rightInst;

        /// <summary>Dźwięk dzwonu szukany raz i zapamiętany.</summary>
        private static GameObject s_bellSfx4120;
        /// <summary>
        /// Stays false until a lookup is actually attempted with a ready scene, so an early call
        /// does not cache a miss.
        /// </summary>
        private static bool s_bellSfxLooked4120;

        /// <summary>
        /// Unsubscribes itself so it runs once. Each step is guarded separately so one failure does
        /// not block the rest.
        /// </summary>
        private static void OnVanilla()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try { Loc(); } catch (Exception ex) { MagiaLog.Site("Eng411.Jezyk", ex); }
            try { EnsureStatus(); } catch (Exception ex) { MagiaLog.Site("Eng411.Status", ex); }
            try { AssignEchoIcon(); } catch (Exception ex) { MagiaLog.Site("Eng411.IkonaEcha", ex); }
            try { MagiaPodglad4118.Arm(); } catch (Exception ex) { MagiaLog.Site("Eng411.Podglad", ex); }
            // Item creation is also guarded by s_items, in case OnVanilla is invoked again.
            if (s_items) return;
            s_items = true;
            try
            {
                // The last argument is the weapon kind code (7, 8, 9), the same code used by
                // Dress, ArmHit and OnHitFrame.
                AddItem("MR_WloczniaPrzyzwana", "SpearBronze", "$item_mr_wlocznia", "Summoned Spear", "$item_mr_wlocznia_desc", SpearDesc(false),
                    MagiaEngineer946.ToReq(RecipeText("MR_WloczniaPrzyzwana"), MagiaEngineer411Rules.SpearRecipe()), 7);
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.SpearItem", ex); }
            try
            {
                AddItem("MR_MackaBicz", "MaceIron", "$item_mr_macka", "Tentacle Whip", "$item_mr_macka_desc", WhipDesc(false),
                    MagiaEngineer946.ToReq(RecipeText("MR_MackaBicz"), MagiaEngineer411Rules.WhipRecipe()), 8);
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.WhipItem", ex); }
            try { MagiaBronie4113.Register(); } catch (Exception ex) { MagiaLog.Site("Eng411.TestBroni", ex); }
            try { MagiaTestGra.Register(); } catch (Exception ex) { MagiaLog.Site("Eng411.TestGra", ex); }
            try
            {
                AddItem("MR_PrzekletyDzwon", "MaceIron", "$item_mr_dzwon", "Cursed Bell", "$item_mr_dzwon_desc", BellDesc(false),
                    MagiaEngineer946.ToReq(RecipeText("MR_PrzekletyDzwon"), MagiaEngineer411Rules.BellRecipe()), 9);
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.BellItem", ex); }
        }

        /// <summary>
        /// pl true returns the Polish text and false the English one. Loc registers both, and
        /// AddItem gets the English one for logging.
        /// </summary>
        private static string SpearDesc(bool pl)
        {
            if (!pl) return "The only spear. The throw pierces and ignores part of the armour. In the ground it gathers power from time and from the fight beside it. The recall key, or the attack with an empty hand, pulls it back and it wounds along the way. If it is lost, it returns to the backpack. Black Forest. Runic Anvil. Charging: 0.5 Y/s per step, max 4 Y/s (×2.5 damage). The throw itself costs nothing. No star metal.";
            return "Jedyna włócznia. Rzut przebija i omija część pancerza. W ziemi nabiera mocy z czasu i z walki obok. Przywołaj środkowym przyciskiem. Gdy zginie albo się zgubi, wraca do plecaka. Czarny Las. Runiczne kowadło. Ładowanie: 0,5 Y/s na stopień, max 4 Y/s (×2,5 obrażenia). Rzut bez kosztu. Bez gwiezdnego metalu.";
        }

        private static string WhipDesc(bool pl)
        {
            if (!pl) return "A stretching tentacle. Slash and poison. It lashes in an arc at everything in front of you; the longer you hold the attack, the wider it reaches (3–12 m). Once charged it knocks foes down. Swamp. Runic Anvil. It spends Flow. No star metal.";
            return "Rozciągająca się macka. Cięcie i trucizna. Smaga łukiem wszystko przed tobą; im dłużej trzymasz atak, tym szerzej sięga (3–12 m). Po naładowaniu przewraca. Bagno. Runiczne kowadło. Płaci przepływem. Bez gwiezdnego metalu.";
        }

        private static string BellDesc(bool pl)
        {
            if (!pl) return "It does not charge. It works while you hold the attack and heats like the Thunder Orb. It hangs above you and rings: it slows those around you, deals a little spirit damage, and every three seconds strikes harder. Mountains. Runic Anvil. No star metal.";
            return "Nie ładuje się. Działa, dopóki trzymasz atak, i grzeje się jak Gromnica. Unosi się nad tobą i bije echem: spowalnia wokół, rani duchem po trochu, a co trzy sekundy uderza mocniej. Góry. Runiczne kowadło. Bez gwiezdnego metalu.";
        }

        /// <summary>
        /// Keys are added without the leading $, which is how the item and status fields reference
        /// them.
        /// </summary>
        private static void Loc()
        {
            var loc = LocalizationManager.Instance.GetLocalization();
            var pl = new Dictionary<string, string>();
            var en = new Dictionary<string, string>();
            pl["item_mr_wlocznia"] = "Włócznia przywołana";
            en["item_mr_wlocznia"] = "Summoned Spear";
            pl["item_mr_wlocznia_desc"] = SpearDesc(true);
            en["item_mr_wlocznia_desc"] = SpearDesc(false);
            pl["item_mr_macka"] = "Macka-bicz";
            en["item_mr_macka"] = "Tentacle Whip";
            pl["item_mr_macka_desc"] = WhipDesc(true);
            en["item_mr_macka_desc"] = WhipDesc(false);
            pl["item_mr_dzwon"] = "Przeklęty dzwon";
            en["item_mr_dzwon"] = "Cursed Bell";
            pl["item_mr_dzwon_desc"] = BellDesc(true);
            en["item_mr_dzwon_desc"] = BellDesc(false);
            pl["se_mr_echo"] = "Echo dzwonu";
            en["se_mr_echo"] = "Bell echo";
            pl["se_mr_echo_tip"] = "Spowolnienie echem przeklętego dzwonu.";
            en["se_mr_echo_tip"] = "Slowed by the echo of the cursed bell.";
            loc.AddTranslation("Polish", pl);
            loc.AddTranslation("English", en);
        }

        /// <summary>
        /// Runs once. The effect lasts 2 s, and each Slow call resets its timer. The icon is filled
        /// in later by AssignEchoIcon.
        /// </summary>
        private static void EnsureStatus()
        {
            if (s_se) return;
            s_se = true;
            var se = ScriptableObject.CreateInstance<SE_DzwonEcho>();
            se.name = "SE_DzwonEcho";
            se.m_name = "$se_mr_echo";
            se.m_tooltip = "$se_mr_echo_tip";
            se.m_ttl = 2f;
            se.m_icon = null;
            se.m_hidden = false;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        /// <summary>
        /// The item is cloned from a vanilla basis prefab and crafted at the runic anvil, level 1.
        /// If the basis is missing, only a warning is logged and the item is not added.
        /// </summary>
        private static void AddItem(string prefab, string basis, string namePl, string nameEn, string descPl, string descEn, RequirementConfig[] req, int kind)
        {
            var cfg = new ItemConfig
            {
                Name = namePl,
                Description = descPl,
                CraftingStation = "MR_KowadloRuniczne",
                MinStationLevel = 1,
                Amount = 1,
                Requirements = req
            };
            var item = new CustomItem(prefab, basis, cfg);
            var go = item.ItemPrefab;
            if (go == null)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("0.41.1: brak podstawy " + basis + " dla " + prefab);
                return;
            }
            // Dress runs before the item is handed to ItemManager, so the registered prefab
            // already carries the new stats and meshes.
            Dress(go, namePl, descPl, kind);
            ItemManager.Instance.AddItem(item);
            MagiaRunicznaPlugin.Log?.LogInfo("0.41.1: dodano " + namePl + " / " + nameEn + " (" + descEn.Length.ToString() + ")");
        }

        /// <summary>
        /// The donor material comes from the cloned prefab itself, or else from the first match in
        /// a kind-specific list. It is kept in s_donor for Mat and SealWeapon.
        /// </summary>
        private static void Dress(GameObject go, string namePl, string desc, int kind)
        {
            s_donor = MagiaZrodlo4118.MeshOf(go, out s_donorName);
            if (s_donor == null)
                s_donor = MagiaZrodlo4118.Mesh(kind == 7 ? new[] { "SpearFlint", "SpearBronze" } : new[] { "MaceIron", "MaceBronze", "Bronze", "Iron" }, out s_donorName);
            bool isSpear = kind == 7;
            // For whip and bell, every vanilla renderer is turned off because BuildHeldMesh adds a
            // custom model. The spear keeps its vanilla model.
            if (!isSpear)
            {
                foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            }
            var drop = go.GetComponent<ItemDrop>();
            // Without item data there is nothing to set, so stats, mesh and icon are skipped.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return;
            var sh = drop.m_itemData.m_shared;
            sh.m_name = namePl;
            sh.m_description = desc;
            // Every weapon kind gets the same stack, quality, weight and durability settings: 180
            // durability plus 50 per level.
            sh.m_maxStackSize = 1;
            sh.m_maxQuality = 4;
            sh.m_weight = 2.2f;
            sh.m_maxDurability = 180f;
            sh.m_durabilityPerLevel = 50f;
            sh.m_useDurability = true;
            sh.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            sh.m_skillType = Skills.SkillType.Spears;
            // The spear uses the Spears skill; whip and bell use Clubs.
            if (kind != 7) sh.m_skillType = Skills.SkillType.Clubs;
            sh.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            sh.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            sh.m_ammoType = "";
            // Damages are cleared first so none of the basis weapon's values carry over.
            sh.m_damages = default(HitData.DamageTypes);
            sh.m_damagesPerLevel = default(HitData.DamageTypes);
            if (kind == 7)
            {
                // For example, with the default config: 22 pierce at quality 1, plus 3 per level.
                sh.m_damages.m_pierce = Cfg(s_throwPierce, 22f);
                sh.m_damagesPerLevel.m_pierce = 3f;
            }
            else if (kind == 8)
            {
                sh.m_damages.m_slash = Cfg(s_whipSlash, 16f);
                sh.m_damages.m_poison = Cfg(s_whipPoison, 10f);
                sh.m_damagesPerLevel.m_slash = 3f;
                sh.m_damagesPerLevel.m_poison = 2f;
            }
            else
            {
                sh.m_damages.m_spirit = Cfg(s_bellTick, 4f);
                sh.m_damagesPerLevel.m_spirit = 0.5f;
            }
            // The game attack is made free of Eitr, costs 2 stamina and fires no projectile. The
            // real effects come from this class.
            if (sh.m_attack != null)
            {
                sh.m_attack.m_attackEitr = 0f;
                sh.m_attack.m_attackStamina = 2f;
                sh.m_attack.m_attackProjectile = null;
                sh.m_attack.m_requiresReload = false;
                if (kind == 7) sh.m_attack.m_attackAnimation = "spear_throw";
                else if (kind == 8)
                {
                    sh.m_attack.m_attackAnimation = "swing_axe";
                    // The whip's own game swing deals no damage. StrikeWhip applies the whip's
                    // damage.
                    sh.m_attack.m_damageMultiplier = 0f;
                }
                else if (kind == 9) sh.m_attack.m_attackAnimation = "swing_axe";
            }
            if (sh.m_secondaryAttack != null)
            {
                sh.m_secondaryAttack.m_attackEitr = 0f;
                sh.m_secondaryAttack.m_requiresReload = false;
            }
            // SealSpear fixes the spear's materials. The spear then returns early, so no held mesh
            // or icon is built for it.
            if (kind == 7) SealSpear(go);
            if (isSpear)
            {
                LogHeld(go, "wlocznia");
                return;
            }
            BuildHeldMesh(go, kind);
            try
            {
                // Returns null when previews are off or rendering fails, and the vanilla icon is
                // kept in that case.
                var icon = RenderIcon(go);
                if (icon != null) sh.m_icons = new[] { icon };
                LogIcon(namePl, icon);
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Icon", ex); }
        }

        /// <summary>
        /// Falls back to the default when Bind has not run yet.
        /// </summary>
        private static float Cfg(ConfigEntry<float> c, float def) => c == null ? def : c.Value;

        /// <summary>
        /// Reuses the prefab's "attach" child when present. Otherwise it creates one, so the model
        /// always has a hand anchor.
        /// </summary>
        private static GameObject HandHost(GameObject go)
        {
            var attach = go.transform.Find("attach");
            if (attach != null) return attach.gameObject;
            var host = new GameObject("attach");
            host.transform.SetParent(go.transform, false);
            return host;
        }

        private static void BuildHeldMesh(GameObject go, int kind)
        {
            var host = HandHost(go);
            string weapon = kind == 8 ? "macka" : kind == 7 ? "wlocznia" : "dzwon";
            // The bell's hand model is scaled to 0.54. If no mesh chunks exist for the weapon,
            // simple primitives are built instead.
            if (!AttachMesh(host, weapon, false, kind == 9 ? BellHandScale : 1f))
            {
                if (kind == 7)
                {
                    Part(host, "MR411_Trzon", Cylinder(0.028f, 1.35f, 8), Mat("FineWood", "wood_wall", "Wood"), new Vector3(0f, 0.55f, 0f), 1f);
                    Part(host, "MR411_Grot", Cone(0.09f, 0.01f, 0.32f, 6), Mat("Bronze", "Copper", "Iron"), new Vector3(0f, 1.35f, 0f), 1f);
                }
                else if (kind == 8)
                {
                    Part(host, "MR411_Rekojesc", Cylinder(0.035f, 0.36f, 8), Mat("LeatherScraps", "CapeDeerHide", "wood_wall"), new Vector3(0f, 0.1f, 0f), 1f);
                    Part(host, "MR411_Macka", Cone(0.07f, 0.015f, 1.15f, 8), Mat("Iron", "BlackMetal", "Bronze"), new Vector3(0f, 0.75f, 0f), 1f);
                }
                else
                {
                    Part(host, "MR411_Czara", Cone(0.16f, 0.05f, 0.42f, 10), Mat("Iron", "BlackMetal", "Bronze"), new Vector3(0f, 0.2f, 0f), 1f);
                }
            }
            SealWeapon(go, weapon);
            LogHeld(go, weapon);
        }

        private static void SealSpear(GameObject go)
        {
            // First pass: logs every renderer's type and shader, and remembers the first usable
            // particle shader for a fallback.
            var before = new StringBuilder("Wlocznia 4130: przed");
            Shader particleShader = null;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                string shader = r.sharedMaterial != null && r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : "brak";
                string type = r is ParticleSystemRenderer ? "ParticleSystemRenderer" : r.GetType().Name;
                before.Append(" | ").Append(r.gameObject.name).Append(" typ=").Append(type).Append(" shader=").Append(shader);
                if (particleShader == null && MagiaBronMat4118Rules.ShaderOk(shader) && MagiaBronMat4118Rules.ParticleShader(shader) && r.sharedMaterial != null)
                    particleShader = r.sharedMaterial.shader;
            }
            try { MagiaRunicznaPlugin.Log?.LogInfo(before.ToString()); }
            catch (Exception ex) { MagiaLog.Site("Eng411.Przed", ex); }

            string bodyName;
            // Body material for meshes with a bad shader comes from SpearBronze, or else from the
            // donor.
            var body = MagiaZrodlo4118.WeaponBody(new[] { "SpearBronze" }, out bodyName);
            if (body == null) body = s_donor;
            string bitsName;
            var bits = MagiaZrodlo4118.Particle(out bitsName);
            // If no particle material is available, one is made from the spear's own particle
            // shader.
            if (bits == null && particleShader != null)
            {
                bits = new Material(particleShader) { name = "MR4130_czastki_wloczni" };
                bitsName = "shader z wloczni " + particleShader.name;
            }

            int swapped = 0, particles = 0;
            var after = new StringBuilder("Wlocznia 4129:");
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                string was = r.sharedMaterial != null && r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : "brak";
                string what = r is ParticleSystemRenderer ? "czastki" : "siatka";
                // A mesh counts as bad when it carries a particle shader or a shader that ShaderOk
                // rejects.
                bool bad = MagiaBronMat4118Rules.ParticleShader(was) || !MagiaBronMat4118Rules.ShaderOk(was);
                // Particle renderers always get a copy of the particle material when one exists.
                // Meshes are swapped only when bad.
                if (r is ParticleSystemRenderer)
                {
                    if (bits != null)
                    {
                        r.sharedMaterial = new Material(bits) { name = "MR4129_czastki" };
                        particles++;
                    }
                }
                else if (bad && body != null)
                {
                    r.sharedMaterial = new Material(body) { name = "MR4129_" + r.gameObject.name };
                    swapped++;
                }
                string now = r.sharedMaterial != null && r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : "brak";
                string tex = r.sharedMaterial != null && r.sharedMaterial.mainTexture != null ? r.sharedMaterial.mainTexture.name : "brak";
                after.Append(" | ").Append(r.gameObject.name).Append(" ").Append(what).Append(" ").Append(was).Append(" -> ").Append(now).Append(" tekstura=").Append(tex);
            }
            after.Append(" | siatka=").Append(bodyName ?? "brak").Append(" podmienione=").Append(swapped).Append(" czastki=").Append(bitsName ?? "brak").Append(" sztuk=").Append(particles);
            try { MagiaRunicznaPlugin.Log?.LogInfo(after.ToString()); }
            catch (Exception ex) { MagiaLog.Site("Eng411.Wlocznia4129", ex); }
            try
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4128: siatka=" + (bodyName ?? "brak") + " podmienione=" + swapped.ToString() +
                    " czastki=" + (bitsName ?? "brak") + " sztuk=" + particles.ToString());
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Wlocznia4128", ex); }
        }

        private static void SealWeapon(GameObject go, string weapon)
        {
            // Renderers with an acceptable shader are left alone unless they are particle
            // renderers. Others get a copy of the mesh or particle material. Particle renderers
            // are also disabled.
            var mesh = s_donor;
            string meshName = s_donorName;
            if (mesh == null) mesh = MagiaZrodlo4118.Mesh(new[] { "SpearFlint", "SpearBronze", "MaceIron", "Bronze" }, out meshName);
            Material bits = null;
            string bitsName = null;
            int missing = 0;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                var m = r.sharedMaterial;
                bool isParticle = r is ParticleSystemRenderer;
                bool ok = m != null && m.shader != null && MagiaBronMat4118Rules.ShaderOk(m.shader.name);
                if (ok && !isParticle) continue;
                Material src;
                if (!isParticle) src = mesh;
                else
                {
                    if (bits == null) bits = MagiaZrodlo4118.Particle(out bitsName);
                    src = bits;
                }
                // A particle renderer with no particle material falls back to the mesh material.
                if (src == null) src = mesh;
                // Counts renderers left without any material source; a nonzero count is logged as
                // an error.
                if (src == null) missing++;
                else
                {
                    r.sharedMaterial = new Material(src) { name = "MR4118_" + r.gameObject.name };
                    if (isParticle) r.enabled = false;
                }
            }
            MagiaZrodlo4118.Note(weapon, particleNote(meshName, bitsName));
            if (missing > 0)
            {
                try { MagiaRunicznaPlugin.Log?.LogError("Bronie 4118: FAIL brak-shadera sztuk=" + missing.ToString() + " " + weapon); }
                catch (Exception ex) { MagiaLog.Site("Eng411.Fail", ex); }
            }
        }

        /// <summary>
        /// Builds the note text: the mesh source name or a placeholder, plus the particle source
        /// only when there is one.
        /// </summary>
        private static string particleNote(string mesh, string bits) =>
            (mesh ?? "brak-zrodla") + (string.IsNullOrEmpty(bits) ? "" : " czastki=" + bits);

        private static void LogHeld(GameObject host, string weapon)
        {
            try
            {
                var sb = new StringBuilder("Bronie 4118: ").Append(weapon);
                int count = 0, bad = 0;
                // Includes inactive children. Any renderer whose shader fails ShaderOk turns the
                // whole line into an error.
                foreach (var r in host.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    count++;
                    string shader = r.sharedMaterial != null && r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : null;
                    if (!MagiaBronMat4118Rules.ShaderOk(shader)) bad++;
                    sb.Append(" | ").Append(r.gameObject.name).Append(" shader=").Append(shader ?? "brak-shadera");
                }
                sb.Append(" | renderery=").Append(count);
                if (bad > 0) sb.Append(" FAIL");
                if (bad > 0) MagiaRunicznaPlugin.Log?.LogError(sb.ToString());
                else MagiaRunicznaPlugin.Log?.LogInfo(sb.ToString());
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Wyglad", ex); }
        }

        private static bool AttachMesh(GameObject parent, string weapon, bool alongZ, float scale = 1f)
        {
            // Returns false when there are no chunks for the weapon, so the caller builds
            // primitives instead.
            var chunks = MagiaEngineer411Mesh.Of(weapon);
            if (chunks == null || chunks.Length == 0 || parent == null) return false;
            var model = new GameObject("MR411_model_" + weapon);
            model.transform.SetParent(parent.transform, false);
            // Scale is applied only when positive and not already about 1.
            if (scale > 0f && Mathf.Abs(scale - 1f) > 0.001f) model.transform.localScale = Vector3.one * scale;
            for (int i = 0; i < chunks.Length; i++)
                Part(model, chunks[i].Name, chunks[i].Mesh, MatSlot(chunks[i].Slot), Vector3.zero, 1f);
            // Flying and remote spears pass alongZ so the tip faces the direction of travel.
            if (alongZ) AimTip(model);
            if (weapon == "dzwon") TileIron(model);
            return true;
        }

        /// <summary>
        /// Rotates the model so the line from the average of the other parts to the tip part points
        /// along +Z. For example, tip (0, 1.3, 0) and rest (0, 0.5, 0) give axis up, which is
        /// turned to forward.
        /// </summary>
        private static void AimTip(GameObject model)
        {
            var tip = Vector3.zero;
            var rest = Vector3.zero;
            int restCount = 0;
            bool hasTip = false;
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                var local = model.transform.InverseTransformPoint(r.bounds.center);
                string name = r.gameObject.name ?? "";
                // A part counts as the tip when its name contains "grot" in any case. The last
                // such part found wins.
                if (name.IndexOf("grot", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Grot", StringComparison.Ordinal) >= 0)
                {
                    tip = local;
                    hasTip = true;
                }
                else
                {
                    rest += local;
                    restCount++;
                }
            }
            // If there is no tip part, or the tip and the rest coincide, the axis defaults to up.
            if (restCount > 0) rest /= restCount;
            var axis = hasTip ? tip - rest : Vector3.up;
            if (axis.sqrMagnitude < 1e-06f) axis = Vector3.up;
            model.transform.localRotation = Quaternion.FromToRotation(axis.normalized, Vector3.forward);
            try { MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4127: grot wzdluz lotu"); }
            catch (Exception ex) { MagiaLog.Site("Eng411.Grot", ex); }
        }

        /// <summary>
        /// Replaces each mesh's UVs with planar ones from x and y times 3, so the texture repeats.
        /// Reading mf.mesh gives that filter its own mesh instance before it is edited.
        /// </summary>
        private static void TileIron(GameObject model)
        {
            int meshes = 0;
            foreach (var mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                var mesh = mf.mesh;
                var verts = mesh.vertices;
                if (verts == null || verts.Length == 0) continue;
                var uv = new Vector2[verts.Length];
                for (int i = 0; i < verts.Length; i++) uv[i] = new Vector2(verts[i].x * 3f, verts[i].y * 3f);
                mesh.uv = uv;
                meshes++;
            }
            try { MagiaLog.Once("dzwon.4127.uv", "Dzwon 4127: tekstura zelaza powtorzona, siatki=" + meshes.ToString(), LogLevel.Info); }
            catch (Exception ex) { MagiaLog.Site("Eng411.DzwonUv", ex); }
        }

        /// <summary>
        /// Maps a chunk's slot name to a material recipe. Each call to Mat returns a new material,
        /// so the colour edits below touch only that copy. An unknown slot gets darkened iron.
        /// </summary>
        private static Material MatSlot(string slot)
        {
            if (slot == "runa") return Glow(Mat("Iron", "Bronze", "Copper"), new Color(0.85f, 0.32f, 0.06f));
            if (slot == "duch") return Glow(Mat("Iron", "BlackMetal", "Bronze"), new Color(0.12f, 0.35f, 0.14f));
            if (slot == "drewno") return Mat("darkwood_beam", "darkwood_beam4x4", "wood_beam");
            if (slot == "braz") return Dark(Mat("Bronze", "Copper", "Iron"), 0.62f);
            if (slot == "skora") return Dark(Mat("LeatherScraps", "CapeDeerHide", "DeerHide"), 0.72f);
            if (slot == "kosc") return Dark(Mat("BoneFragments", "TrophySkeleton", "Iron"), 0.55f);
            if (slot == "macka") return Matte(Tint(Mat("Iron", "Bronze", "Copper"), new Color(0.353f, 0.118f, 0.071f), 1f));
            if (slot == "patyna") return Tint(Dark(Mat("Bronze", "Iron"), 0.5f), new Color(0.16f, 0.24f, 0.16f), 0.6f);
            return Dark(Mat("Iron", "BlackMetal", "Bronze"), 0.72f);
        }

        /// <summary>
        /// Multiplies the RGB of _Color and keeps alpha. For example, (1, 0.8, 0.5) × 0.62 gives
        /// (0.62, 0.496, 0.31). Without _Color the material comes back unchanged.
        /// </summary>
        private static Material Dark(Material src, float mul)
        {
            if (src != null && src.HasProperty("_Color"))
            {
                var c = src.GetColor("_Color");
                src.SetColor("_Color", new Color(c.r * mul, c.g * mul, c.b * mul, c.a));
            }
            return src;
        }

        /// <summary>
        /// Moves _Color toward tint by amount; an amount of 1 replaces it fully.
        /// </summary>
        private static Material Tint(Material src, Color tint, float amount)
        {
            if (src != null && src.HasProperty("_Color"))
            {
                var c = src.GetColor("_Color");
                src.SetColor("_Color", Color.Lerp(c, tint, amount));
            }
            return src;
        }

        /// <summary>
        /// Switches off emission and lowers gloss and metallic where the shader has those
        /// properties.
        /// </summary>
        private static Material Matte(Material src)
        {
            if (src == null) return null;
            if (src.HasProperty("_EmissionColor")) src.SetColor("_EmissionColor", Color.black);
            if (src.HasProperty("_Glossiness")) src.SetFloat("_Glossiness", 0.16f);
            if (src.HasProperty("_Metallic")) src.SetFloat("_Metallic", 0.04f);
            return src;
        }

        /// <summary>
        /// Sets emission and turns on the emission keyword, which the shader needs for the colour
        /// to show.
        /// </summary>
        private static Material Glow(Material src, Color emission)
        {
            if (src == null) return null;
            try
            {
                if (src.HasProperty("_EmissionColor"))
                {
                    src.SetColor("_EmissionColor", emission);
                    src.EnableKeyword("_EMISSION");
                }
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Glow", ex); }
            return src;
        }

        /// <summary>
        /// Called with the held weapon kind. Effects of the kinds not held are shut off every
        /// frame, and heat decay and the tentacle redraw after release run first.
        /// </summary>
        internal static void TickHeld(Player p, int kind, bool fire)
        {
            DecayIdle();
            TickStretchBack();
            if (p == null) return;
            if (kind == 8) TickWhip(p, fire);
            else { s_whipOn = false; HideWhip(); }
            if (kind == 9) TickBell(p, fire);
            else { s_bellOn = false; HideBell(); }
            if (kind == 7) TickSpearCharge(p, fire);
            else EndCharge(p, false);
            s_attackPrev = fire;
        }

        /// <summary>
        /// After the secondary button cancels a charge, fire is ignored until it is released once.
        /// A still-held attack therefore does not start a new charge.
        /// </summary>
        private static void TickSpearCharge(Player p, bool fire)
        {
            if (s_cancelHold)
            {
                if (!fire) s_cancelHold = false;
                else fire = false;
            }
            // While the spear is thrown, any charge is ended without a throw.
            if (SpearOut)
            {
                EndCharge(p, false);
                return;
            }
            // A throw is already armed and waiting for its hit frame, so there is no new charge.
            if (s_hitKind == 7) return;
            if (fire)
            {
                FaceAim(p);
                // The first frame of holding resets the charge state and raises the pose. Later
                // frames only grow it.
                if (!s_charging)
                {
                    s_charging = true;
                    s_chargeFrom = Time.time;
                    s_chargeFull = false;
                    s_chargeSteps = 0;
                    s_chargeBlocked = false;
                    s_pose = true;
                    LogCharge("start", 0f);
                    try { MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4127: poza uniesiona, rzut po puszczeniu"); }
                    catch (Exception ex) { MagiaLog.Site("Eng411.Poza", ex); }
                }
                MagiaSpearPoza4129.Hold(p);
                // Steps wanted for the elapsed time are taken from Flow, at most 8 in total.
                TryGainChargeSteps(MagiaEngineer411Rules.SpearStepsFromTime(Time.time - s_chargeFrom));
                float charge = MagiaEngineer411Rules.SpearCharge(Time.time - s_chargeFrom, 0);
                ShowCharge(p, charge);
                // Logs only the first frame the charge reaches full.
                if (charge >= 0.999f && !s_chargeFull)
                {
                    s_chargeFull = true;
                    LogCharge("pelny", 1f);
                }
                return;
            }
            // Releasing fire after charging throws.
            if (s_charging) EndCharge(p, true);
        }

        private static void EndCharge(Player p, bool throwIt)
        {
            // The charge state and step count are captured before they are reset below.
            bool wasCharging = s_charging;
            int steps = s_chargeSteps;
            s_charging = false;
            s_chargeFull = false;
            HideCharge(p);
            s_pose = false;
            MagiaSpearPoza4129.Release(p);
            // Throws only when a charge was running, the spear is not already out and the current
            // weapon is the spear. Otherwise the charge just ends.
            if (throwIt && wasCharging && p != null && !SpearOut)
            {
                var cur = p.GetCurrentWeapon();
                if (cur == null || cur.m_dropPrefab == null || !MagiaSpear4165Rules.IsSpearPrefab(cur.m_dropPrefab.name, "MR_WloczniaPrzyzwana"))
                {
                    s_armedSpear = null;
                    ReleaseChargeFlow();
                    return;
                }
                s_armedSpear = cur;
                // The throw strength is recomputed from the hold time and clamped to 0..1.
                s_throwCharge = MagiaEngineer411Rules.SpearCharge(Time.time - s_chargeFrom, 0);
                if (s_throwCharge < 0f) s_throwCharge = 0f;
                if (s_throwCharge > 1f) s_throwCharge = 1f;
                s_throwSteps = MagiaEngineer411Rules.ClampSteps(steps);
                // Throw is not called here. ArmHit records kind 7 and OnHitFrame performs it.
                ArmHit(p, 7);
            }
            // Held charge Flow is released in every case. The step count survives in s_throwSteps
            // for the damage multiplier.
            ReleaseChargeFlow();
        }

        private static void ReleaseChargeFlow()
        {
            s_chargeSteps = 0;
            s_chargeBlocked = false;
            s_heatSp = 0f;
            try { MagiaEnergyEngineer946.Hold("eng:wlocznia", 0f); }
            catch (Exception ex) { MagiaLog.Site("Wlocznia4156.Pusc", ex); }
        }

        /// <summary>
        /// Each step needs at least 0.5 free Flow, with a 0.0005 tolerance, at the moment it is
        /// taken. If that is missing, gains stop until released. Heat becomes the occupancy for the
        /// steps held so far.
        /// </summary>
        private static void TryGainChargeSteps(int want)
        {
            if (s_chargeBlocked) return;
            if (want > 8) want = 8;
            while (s_chargeSteps < want)
            {
                float free = 0f;
                try { free = MagiaEnergyEngineer946.Free(); }
                catch (Exception ex) { MagiaLog.Site("Wlocznia4156.Wolny", ex); }
                if (free + 0.0005f < 0.5f)
                {
                    s_chargeBlocked = true;
                    return;
                }
                s_chargeSteps++;
                s_heatSp = MagiaEngineer411Rules.SpearChargeOccupancy(s_chargeSteps);
                try { MagiaEnergyEngineer946.Hold("eng:wlocznia", s_heatSp); }
                catch (Exception ex) { MagiaLog.Site("Wlocznia4156.Trzymaj", ex); }
            }
        }

        private static void LogCharge(string stage, float charge)
        {
            float aura = MagiaEngineer411Rules.AuraBright(charge, 0f);
            float rune = MagiaEngineer411Rules.RuneBright(charge);
            try
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4115: " + stage + " ladunku aura=" + aura.ToString("0.00", CultureInfo.InvariantCulture) +
                    " runa=" + rune.ToString("0.00", CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Ladunek", ex); }
        }

        /// <summary>
        /// The pulse swings between 0 and 1 at 18 rad/s. The rune parts' emission and the aura
        /// shell are driven from it and the charge.
        /// </summary>
        private static void ShowCharge(Player p, float charge)
        {
            ShowChargeGlow4147(p, charge);
            MagiaEngineer411ChargeFx4150.Show(p, charge);
            if (p == null) return;
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 18f);
            float aura = MagiaEngineer411Rules.AuraBright(charge, pulse);
            float rune = MagiaEngineer411Rules.RuneBright(charge);
            Transform model = null;
            // Finds the first spear model under the player by name. If there is none, only the
            // glow and the effects above are shown.
            foreach (var t in p.GetComponentsInChildren<Transform>(true))
            {
                if (t != null && t.name == "MR411_model_wlocznia")
                {
                    model = t;
                    break;
                }
            }
            if (model == null) return;
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.gameObject.name.IndexOf("runa", StringComparison.OrdinalIgnoreCase) < 0 || r.sharedMaterial == null) continue;
                // Reading material gives the renderer its own instance, so other spears are not
                // tinted.
                var m = r.material;
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", RuneBase * rune);
            }
            // The aura is a copy of the model's first mesh, created once and kept until
            // HideCharge.
            if (s_handAura == null)
            {
                s_handAura = new GameObject("MR411_Aura");
                s_handAura.transform.SetParent(model, false);
                var mf = s_handAura.AddComponent<MeshFilter>();
                var src = model.GetComponentInChildren<MeshFilter>();
                if (src != null) mf.sharedMesh = src.sharedMesh;
                var mr = s_handAura.AddComponent<MeshRenderer>();
                var baseMat = Mat("Iron", "Bronze", "Copper");
                mr.sharedMaterial = baseMat != null ? new Material(baseMat) { name = "MR4115_aura" } : null;
                mr.shadowCastingMode = ShadowCastingMode.Off;
            }
            // The shell breathes between 1.06 and 1.09 times the model size.
            s_handAura.transform.localScale = Vector3.one * (1.06f + 0.03f * pulse);
            var ar = s_handAura.GetComponent<Renderer>();
            if (ar != null && ar.material != null && ar.material.HasProperty("_EmissionColor"))
            {
                ar.material.EnableKeyword("_EMISSION");
                ar.material.SetColor("_EmissionColor", RuneBase * aura);
            }
        }

        internal static void ChargeFxShow(Player p, float charge)
        {
            ShowChargeGlow4147(p, charge);
            MagiaEngineer411ChargeFx4150.Show(p, charge);
        }

        internal static void ChargeFxHide()
        {
            HideChargeGlow4147();
            MagiaEngineer411ChargeFx4150.Hide();
        }

        /// <summary>
        /// Tears down glow, effects and aura, and puts every rune part on the player back to the
        /// uncharged emission.
        /// </summary>
        private static void HideCharge(Player p)
        {
            HideChargeGlow4147();
            MagiaEngineer411ChargeFx4150.Hide();
            if (s_handAura != null) UnityEngine.Object.Destroy(s_handAura);
            s_handAura = null;
            if (p == null) return;
            foreach (var r in p.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.gameObject.name.IndexOf("runa", StringComparison.OrdinalIgnoreCase) < 0 || r.sharedMaterial == null) continue;
                if (r.material.HasProperty("_EmissionColor"))
                    r.material.SetColor("_EmissionColor", RuneBase * MagiaEngineer411Rules.RuneBright(0f));
            }
        }

        /// <summary>
        /// True with no graphics device or on a dedicated server. If the check throws, visuals stay
        /// allowed.
        /// </summary>
        internal static bool Headless4147()
        {
            try
            {
                if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return true;
                if (ZNet.instance != null && ZNet.instance.IsDedicated()) return true;
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.LadunekGfx", ex); }
            return false;
        }

        /// <summary>
        /// Reads the right-hand item instance through a cached reflection accessor. It returns null
        /// with no player or when reflection fails.
        /// </summary>
        internal static GameObject HeldSpear4147(Player p)
        {
            if (p == null) return null;
            try
            {
                if (s_rightInst == null) s_rightInst = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
                var vis = p.GetComponent<VisEquipment>();
                return vis != null && s_rightInst != null ? s_rightInst(vis) : null;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng411.LadunekInst", ex);
                return null;
            }
        }

        private static void ShowChargeGlow4147(Player p, float charge)
        {
            if (Headless4147())
            {
                HideChargeGlow4147();
                return;
            }
            // Charge is clamped to 0..1, and NaN is treated as 0.
            if (charge < 0f || float.IsNaN(charge)) charge = 0f;
            if (charge > 1f) charge = 1f;
            var inst = HeldSpear4147(p);
            if (inst == null)
            {
                HideChargeGlow4147();
                return;
            }
            // A new hand instance: restore the old materials and copy the new ones before tinting.
            if (s_chargeOn != inst)
            {
                HideChargeGlow4147();
                BindChargeGlow4147(inst);
            }
            var glow = ChargeGlow;
            for (int i = 0; i < s_chargeRends.Count; i++)
            {
                var cr = s_chargeRends[i];
                if (cr.R == null || cr.Inst == null) continue;
                // Emission fades from each renderer's stored emission to ChargeGlow as charge
                // rises. Base colour moves at most 35% of the way and keeps its alpha.
                var emit = Color.Lerp(cr.Emit0, glow, charge);
                emit.a = 1f;
                if (cr.Inst.HasProperty("_EmissionColor"))
                {
                    cr.Inst.EnableKeyword("_EMISSION");
                    cr.Inst.SetColor("_EmissionColor", emit);
                }
                if (cr.Inst.HasProperty("_Emission")) cr.Inst.SetColor("_Emission", emit);
                if (cr.HasColor)
                {
                    var col = Color.Lerp(cr.Color0, Color.Lerp(cr.Color0, glow, 0.35f), charge);
                    col.a = cr.Color0.a;
                    cr.Inst.SetColor("_Color", col);
                }
            }
            if (s_chargeLight != null)
            {
                // Intensity rises as 2.6 × charge and range as 0.4 + 1.8 × charge. For example,
                // charge 0.5 gives intensity 1.3 and range 1.3. The light is off at zero charge.
                s_chargeLight.color = ChargeGlow;
                s_chargeLight.intensity = 2.6f * charge;
                s_chargeLight.range = 0.4f + 1.8f * charge;
                s_chargeLight.enabled = charge > 0.001f;
            }
        }

        /// <summary>
        /// Gives each mesh renderer its own material copy and records the previous shared material
        /// and colours, so HideChargeGlow4147 can put them back.
        /// </summary>
        private static void BindChargeGlow4147(GameObject inst)
        {
            s_chargeOn = inst;
            s_chargeRends.Clear();
            try
            {
                foreach (var r in inst.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || r is ParticleSystemRenderer) continue;
                    var shared = r.sharedMaterial;
                    if (shared == null) continue;
                    Material copy = null;
                    try
                    {
                        copy = new Material(shared) { name = "MR4147_" + r.gameObject.name };
                        var emit = Color.black;
                        if (copy.HasProperty("_EmissionColor")) emit = copy.GetColor("_EmissionColor");
                        else if (copy.HasProperty("_Emission")) emit = copy.GetColor("_Emission");
                        bool hasColor = copy.HasProperty("_Color");
                        var color = hasColor ? copy.GetColor("_Color") : Color.white;
                        r.sharedMaterial = copy;
                        s_chargeRends.Add(new ChargeRend4147 { R = r, Shared = shared, Inst = copy, Emit0 = emit, Color0 = color, HasColor = hasColor });
                    }
                    catch (Exception ex)
                    {
                        MagiaLog.Site("Eng411.LadunekMat", ex);
                        // A copy that failed halfway is destroyed so it does not leak.
                        if (copy != null) UnityEngine.Object.Destroy(copy);
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.LadunekBind", ex); }
            try
            {
                var lightGo = new GameObject("MR4147_LadunekSwiatlo");
                lightGo.transform.SetParent(inst.transform, false);
                var at = inst.transform.position;
                // The light goes to the bounds centre of a part named "default" when one exists.
                // Otherwise it goes to the first mesh renderer, since the position is replaced
                // only while it still equals the root.
                foreach (var mr in inst.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (mr == null) continue;
                    var mf = mr.GetComponent<MeshFilter>();
                    string meshName = mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : "";
                    string objName = mr.gameObject.name ?? "";
                    bool isDefault = meshName == "default" || objName == "default";
                    if (isDefault || at == inst.transform.position) at = mr.bounds.center;
                    if (isDefault) break;
                }
                lightGo.transform.position = at;
                var light = lightGo.AddComponent<Light>();
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.color = ChargeGlow;
                light.intensity = 0f;
                light.range = 0.4f;
                light.enabled = false;
                s_chargeLightGo = lightGo;
                s_chargeLight = light;
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.LadunekSwiatlo", ex); }
        }

        /// <summary>
        /// Restores each renderer's recorded material, destroys the copies and the light, and
        /// forgets the bound instance.
        /// </summary>
        private static void HideChargeGlow4147()
        {
            for (int i = 0; i < s_chargeRends.Count; i++)
            {
                var cr = s_chargeRends[i];
                try
                {
                    if (cr.R != null && cr.Shared != null) cr.R.sharedMaterial = cr.Shared;
                }
                catch (Exception ex) { MagiaLog.Site("Eng411.LadunekReset", ex); }
                if (cr.Inst != null) UnityEngine.Object.Destroy(cr.Inst);
            }
            s_chargeRends.Clear();
            s_chargeOn = null;
            s_chargeLight = null;
            if (s_chargeLightGo != null) UnityEngine.Object.Destroy(s_chargeLightGo);
            s_chargeLightGo = null;
        }

        /// <summary>
        /// Records the kind and time for OnHitFrame. The raised spear only drops its pose. The whip
        /// tries the game's own attack first and falls back to the trigger. The bell has no trigger
        /// name, so PlayAnim does nothing for it.
        /// </summary>
        private static void ArmHit(Player p, int kind)
        {
            string anim = kind == 8 ? "swing_axe" : kind == 7 ? "spear_throw" : null;
            s_hitKind = kind;
            s_hitAt = Time.time;
            if (kind == 7 && s_pose)
            {
                s_pose = false;
                MagiaSpearPoza4129.Release(p);
                try { MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4127: rzut"); }
                catch (Exception ex) { MagiaLog.Site("Eng411.Rzut", ex); }
            }
            else if (kind != 8 || !StartGameSwing(p))
            {
                PlayAnim(p, anim);
            }
            // Diagnostic only: logs animator state and whether the trigger parameter exists.
            try
            {
                string extra = "";
                if (s_animRef == null) s_animRef = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
                var an = p != null ? s_animRef(p) : null;
                if (an != null)
                {
                    extra = " statei=" + an.GetInteger("statei").ToString() + " warstwy=" + an.layerCount.ToString() +
                        " stan0=" + an.GetCurrentAnimatorStateInfo(0).shortNameHash.ToString() + " ma_trigger=" + HasParam(an, anim).ToString();
                }
                MagiaRunicznaPlugin.Log?.LogInfo("Animacja 4116: " + anim + extra);
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.AnimLog", ex); }
        }

        /// <summary>
        /// Asks the game to start the equipped weapon's attack and reports whether it agreed.
        /// Exceptions count as a refusal.
        /// </summary>
        private static bool StartGameSwing(Player p)
        {
            if (p == null) return false;
            bool started = false;
            try { started = p.StartAttack(null, false); }
            catch (Exception ex) { MagiaLog.Site("Eng411.ZamachGry", ex); }
            try { MagiaRunicznaPlugin.Log?.LogInfo("0.42.10: Macka zamach przez atak gry: " + (started ? "tak" : "odmowa gry, zapas: sam wyzwalacz")); }
            catch (Exception ex) { MagiaLog.Site("Eng411.ZamachLog", ex); }
            return started;
        }

        private static bool HasParam(Animator an, string name)
        {
            if (an == null || string.IsNullOrEmpty(name)) return false;
            foreach (var prm in an.parameters)
                if (prm.name == name) return true;
            return false;
        }

        /// <summary>
        /// Drops the raised pose and any charge or held Flow without throwing.
        /// </summary>
        internal static void PoseReset()
        {
            s_pose = false;
            if (s_charging) EndCharge(Player.m_localPlayer, false);
            else ReleaseChargeFlow();
            MagiaSpearPoza4129.Release(Player.m_localPlayer);
        }

        /// <summary>
        /// Prefers ZSyncAnimation so the trigger is synced, and falls back to the animator
        /// directly. It also ensures the player carries a MagiaBronUcho4116 component.
        /// </summary>
        private static void PlayAnim(Player p, string name)
        {
            if (p == null || string.IsNullOrEmpty(name)) return;
            try
            {
                var sync = p.GetComponent<ZSyncAnimation>();
                if (sync != null) sync.SetTrigger(name);
                else
                {
                    if (s_animRef == null) s_animRef = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
                    var an = s_animRef(p);
                    if (an != null) an.SetTrigger(name);
                }
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Anim", ex); }
            try
            {
                if (p.GetComponent<MagiaBronUcho4116>() == null) p.gameObject.AddComponent<MagiaBronUcho4116>();
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Ucho", ex); }
        }

        /// <summary>
        /// Each armed hit is consumed once. Kind 0 means nothing is pending, and the kind is
        /// cleared before acting so a re-entry cannot fire twice.
        /// </summary>
        internal static void OnHitFrame()
        {
            int kind = s_hitKind;
            if (kind == 0) return;
            s_hitKind = 0;
            var p = Player.m_localPlayer;
            if (p == null) return;
            if (kind == 7)
            {
                bool armedIsSpear = s_armedSpear != null && s_armedSpear.m_dropPrefab != null &&
                    MagiaSpear4165Rules.IsSpearPrefab(s_armedSpear.m_dropPrefab.name, "MR_WloczniaPrzyzwana");
                // The throw is dropped if the rules say so, given whether the armed item is the
                // spear and is still the item in hand.
                if (MagiaSpear4165Rules.CancelPendingThrow(armedIsSpear, SameArmedInHand(p)))
                {
                    s_armedSpear = null;
                    return;
                }
                Throw(p);
                return;
            }
            if (kind == 8)
            {
                StrikeWhip(p);
                return;
            }
            if (kind == 9)
            {
                var cur = p.GetCurrentWeapon();
                // An echo pulse at the held weapon's quality, or 1 without a weapon.
                Pulse(p, cur != null ? cur.m_quality : 1, true);
            }
        }

        /// <summary>
        /// Removes a leftover flight marker, on the first tick for each character or when the
        /// marker is stale. It never runs while a flying spear exists.
        /// </summary>
        private static void HomeSpear(Player p)
        {
            if (s_spear != null) return;
            var marked = FindFlight(p);
            bool hasMarker = marked != null;
            bool stale = hasMarker && MarkerIsStale(marked);
            bool firstLoad = !s_homeOnce;
            if (firstLoad) s_homeOnce = true;
            // After the first check, only stale markers are cleared.
            if (!firstLoad && !stale) return;
            if (!hasMarker) return;
            ClearFlight(p);
            try
            {
                var nv = p.GetComponent<ZNetView>();
                var z = nv != null && nv.IsOwner() ? nv.GetZDO() : null;
                // Only the owner of the player's ZDO clears the thrown flag.
                if (z != null && z.GetInt(ZOut) == 1) z.Set(ZOut, 0);
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Dom", ex); }
            try { MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4116: znacznik zdjety " + (firstLoad ? "wczytanie" : "czas")); }
            catch (Exception ex) { MagiaLog.Site("Eng411.DomLog", ex); }
        }

        /// <summary>
        /// Age comes from the throw time stored on the item, or -1 when it is missing or cannot be
        /// parsed. The rules decide staleness against 45 s. A live flying spear is never stale.
        /// </summary>
        internal static bool MarkerIsStale(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null || !item.m_customData.ContainsKey(FlightKey)) return false;
            if (s_spear != null) return false;
            double thrownAt = 0d;
            string raw;
            double age = item.m_customData.TryGetValue("mr411_od", out raw) &&
                double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out thrownAt) ? NowSec() - thrownAt : -1d;
            return MagiaSpearHome4116Rules.ClearBecauseOld(true, false, age, 45d);
        }

        /// <summary>
        /// Network time when ZNet exists, otherwise Time.time. Throw time and marker age are read
        /// from this same source.
        /// </summary>
        private static double NowSec()
        {
            try
            {
                if (ZNet.instance != null) return ZNet.instance.GetTimeSeconds();
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Czas", ex); }
            return Time.time;
        }

        /// <summary>
        /// If the thinnest side of the icon model is under 22% of its longest, that axis is
        /// stretched to 38%. For example, bounds (0.05, 1.4, 0.05) give scale.x × 0.532 / 0.05 =
        /// 10.64, so a thin shaft is visible.
        /// </summary>
        private static void ThickenIcon(GameObject shot)
        {
            if (shot == null) return;
            var bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            foreach (var r in shot.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var mb = mf.sharedMesh.bounds;
                var wb = new Bounds(r.transform.TransformPoint(mb.center), Vector3.zero);
                wb.Encapsulate(r.transform.TransformPoint(mb.min));
                wb.Encapsulate(r.transform.TransformPoint(mb.max));
                if (!any)
                {
                    bounds = wb;
                    any = true;
                }
                else bounds.Encapsulate(wb);
            }
            if (!any) return;
            float max = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            float min = Mathf.Min(bounds.size.x, Mathf.Min(bounds.size.y, bounds.size.z));
            // Tiny models and models that are not thin are left as they are.
            if (max < 0.01f || min >= max * 0.22f) return;
            var scale = shot.transform.localScale;
            if (bounds.size.x < max * 0.22f) scale.x *= max * 0.38f / Mathf.Max(0.001f, bounds.size.x);
            if (bounds.size.y < max * 0.22f) scale.y *= max * 0.38f / Mathf.Max(0.001f, bounds.size.y);
            if (bounds.size.z < max * 0.22f) scale.z *= max * 0.38f / Mathf.Max(0.001f, bounds.size.z);
            shot.transform.localScale = scale;
            try { MagiaRunicznaPlugin.Log?.LogInfo("Ikony 4129: kadr granice " + bounds.size.ToString("F2") + " skala zdjecia " + scale.ToString("F2")); }
            catch (Exception ex) { MagiaLog.Site("Eng411.Ikona4129", ex); }
        }

        /// <summary>
        /// The sprite texture is copied through a temporary RenderTexture and read back, then the
        /// previous active target is restored. Pixels with alpha of at least 20 count as covered.
        /// </summary>
        private static void LogIcon(string name, Sprite sp)
        {
            try
            {
                if (sp == null || sp.texture == null)
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Ikony 4116: " + name + " pusta");
                    return;
                }
                var tex = sp.texture;
                var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0);
                Graphics.Blit(tex, rt);
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0f, 0f, tex.width, tex.height), 0, 0);
                copy.Apply(false, false);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                var px = copy.GetPixels32();
                UnityEngine.Object.Destroy(copy);
                int covered = 0;
                long sum = 0L;
                for (int i = 0; i < px.Length; i++)
                {
                    if (px[i].a < 20) continue;
                    covered++;
                    sum += (px[i].r + px[i].g + px[i].b) / 3;
                }
                float bright, cover;
                MagiaBronie4116Rules.IconStats(px.Length, covered, sum, out bright, out cover);
                bool ok = MagiaBronMat4118Rules.IconOk(cover);
                string line = "Ikony 4118: " + name + " jasnosc=" + bright.ToString("0.00", CultureInfo.InvariantCulture) +
                    " pokrycie=" + cover.ToString("0.00", CultureInfo.InvariantCulture) + (ok ? " dobra" : " FAIL za-malo-pikseli");
                if (ok) MagiaRunicznaPlugin.Log?.LogInfo(line);
                else MagiaRunicznaPlugin.Log?.LogError(line);
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Ikona", ex); }
        }

        /// <summary>
        /// Borrows the first available icon from a list of vanilla items. If none is found, it
        /// builds a 16×16 solid sprite so the status effect always shows an icon.
        /// </summary>
        private static void AssignEchoIcon()
        {
            var db = ObjectDB.instance;
            if (db == null) return;
            StatusEffect se = null;
            try { se = db.GetStatusEffect(SE_DzwonEcho.Hash); }
            catch (Exception ex) { MagiaLog.Site("Eng411.Echo", ex); }
            if (se == null) return;
            if (se.m_icon == null)
            {
                foreach (var prefabName in new[] { "Silver", "SledgeIron", "MaceIron", "Bell" })
                {
                    GameObject prefab = null;
                    try { prefab = db.GetItemPrefab(prefabName); }
                    catch (Exception ex) { MagiaLog.Site("Eng411.EchoIkona", ex); }
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    var icons = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_icons : null;
                    if (icons != null && icons.Length != 0 && icons[0] != null)
                    {
                        se.m_icon = icons[0];
                        break;
                    }
                }
            }
            if (se.m_icon == null)
            {
                var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
                var px = new Color32[256];
                for (int i = 0; i < px.Length; i++) px[i] = new Color32(210, 170, 60, 255);
                tex.SetPixels32(px);
                tex.Apply(false, true);
                se.m_icon = Sprite.Create(tex, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 16f);
            }
            try { MagiaRunicznaPlugin.Log?.LogInfo("Ikony 4116: echo " + (se.m_icon != null ? "jest" : "pusta")); }
            catch (Exception ex) { MagiaLog.Site("Eng411.EchoLog", ex); }
        }

        /// <summary>
        /// Runs once per frame for the local player. Order matters: peer poses, decay, character
        /// change, recall key, homing, secondary button, overdue hit frames, charge cleanup, death
        /// or flight steps, then the weapon test tick.
        /// </summary>
        internal static void TickWorld()
        {
            MagiaSpearPoza4129.TickPeers();
            var p = Player.m_localPlayer;
            DecayIdle();
            if (p == null) return;
            int id = p.GetInstanceID();
            // A different player object means a new character, so homing checks the flight marker
            // again.
            if (id != s_playerId)
            {
                s_playerId = id;
                s_homeOnce = false;
            }
            bool keyDown = false;
            try
            {
                if (s_recallKey != null && s_recallKey.Value != KeyCode.None) keyDown = Input.GetKeyDown(s_recallKey.Value);
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Key", ex); }
            // Key presses are ignored while typing.
            if (keyDown && MagiaHotkeyGate.Typing) keyDown = false;
            HomeSpear(p);
            bool secHeld = MagiaEngineer946.SecondaryHeld;
            // Acts only on the frame the secondary button goes down.
            bool secDown = secHeld && !s_secPrev;
            s_secPrev = secHeld;
            // The secondary button does one thing, by priority: cancel a charge, recall a thrown
            // spear, holster the spear in hand, or summon it when WantSummon is set.
            if (secDown && s_charging && !SpearOut)
            {
                s_cancelHold = true;
                EndCharge(p, false);
                try { MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4118: anulowano ladunek, bez rzutu i bez kosztu"); }
                catch (Exception ex) { MagiaLog.Site("Eng411.Anuluj", ex); }
            }
            else if (secDown && (SpearOut || s_spear != null))
            {
                RequestRecall();
                string stuck = s_spear != null && s_spear.Stuck ? " wbita" : "";
                try { MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4130: prawy przycisk, stan=w locie, akcja=powrot" + stuck); }
                catch (Exception ex) { MagiaLog.Site("Eng411.Powrot", ex); }
                try { MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4118: powrot prawym przyciskiem"); }
                catch (Exception ex) { MagiaLog.Site("Eng411.Powrot", ex); }
            }
            else if (secDown && SpearInHand(p))
            {
                Holster(p);
            }
            else if (secDown && WantSummon)
            {
                WantSummon = false;
                Summon(p);
            }
            // Keeps the hand model hidden every frame while the spear is out, in case equipment
            // re-showed it.
            if (SpearOut) HideHandSpear(p);
            // Fallback that resolves a pending hit 0.45 s after it was armed.
            if (s_hitKind != 0 && Time.time - s_hitAt >= 0.45f) OnHitFrame();
            // Any charge or held spear Flow is released when dead, when the spear is not in hand
            // or when it is thrown.
            if (p.IsDead() || !SpearInHand(p) || SpearOut)
            {
                MagiaSpearPoza4129.Release(p);
                if (s_charging) EndCharge(p, false);
                else if (s_heatSp > 0f) ReleaseChargeFlow();
            }
            if (p.IsDead())
            {
                // On death the flying spear is destroyed, the marker cleared and the thrown flag
                // reset by the owner.
                DropSpear();
                ClearFlight(p);
                var nv = p.GetComponent<ZNetView>();
                var z = nv != null && nv.IsOwner() ? nv.GetZDO() : null;
                if (z != null) z.Set(ZOut, 0);
            }
            else
            {
                // Recall happens through a pending request or the key, and only while the spear is
                // out. Otherwise any request is dropped.
                if (SpearOut && (s_recall || keyDown))
                {
                    s_recall = false;
                    BeginReturn(p);
                }
                else s_recall = false;
                // With no flying object, the item is returned once 46 s have passed since the
                // throw.
                if (s_spear == null && SpearOut && s_throwAt > 0f && Time.time - s_throwAt > 46f) ReturnItem(p);
                if (s_spear != null) s_spear.Step(p);
                // Once the spear is no longer out, any leftover flight marker in the inventory is
                // removed.
                if (!SpearOut) ClearFlight(p);
            }
            try { MagiaBronie4113.Tick(p); }
            catch (Exception ex) { MagiaLog.Site("Eng411.Test", ex); }
        }

        /// <summary>
        /// A weapon cools only when it is not active and 0.35 s have passed since it last spent
        /// Flow. Rates are 3.2 for the whip, 6 for the bell and 3 for the spear. All three holds
        /// are refreshed every call.
        /// </summary>
        private static void DecayIdle()
        {
            float dt = Time.deltaTime;
            float now = Time.time;
            if (!s_whipOn && now - s_lastWh > 0.35f) s_heatWh = MagiaEngineer946Rules.HeatAfterIdle(s_heatWh, 3.2f, dt);
            if (!s_bellOn && now - s_lastBe > 0.35f) s_heatBe = MagiaEngineer946Rules.HeatAfterIdle(s_heatBe, 6f, dt);
            if (!s_charging && now - s_lastSp > 0.35f) s_heatSp = MagiaEngineer946Rules.HeatAfterIdle(s_heatSp, 3f, dt);
            MagiaEnergyEngineer946.Hold("eng:macka", s_heatWh);
            MagiaEnergyEngineer946.Hold("eng:dzwon", s_heatBe);
            MagiaEnergyEngineer946.Hold("eng:wlocznia", s_heatSp);
        }

        /// <summary>
        /// Refuses, with a message, when free Flow is below the amount minus a 0.0005 tolerance.
        /// Otherwise heat grows through HeatAfterShot up to cap, the spend time is stamped and the
        /// hold is updated.
        /// </summary>
        private static bool Spend(ref float heat, float amount, float cap, ref float last, string id)
        {
            float free = 0f;
            try { free = MagiaEnergyEngineer946.Free(); }
            catch (Exception ex) { MagiaLog.Site("Eng411.Free", ex); }
            if (free + 0.0005f < amount)
            {
                MagiaEngineer946.Msg("Za mało wolnego przepływu — broń jest zbyt gorąca.", "Not enough free Flow — the weapon is too hot.");
                return false;
            }
            heat = MagiaEngineer946Rules.HeatAfterShot(heat, amount, cap);
            last = Time.time;
            MagiaEnergyEngineer946.Hold(id, heat);
            return true;
        }

        /// <summary>
        /// The aim direction is flattened to the ground plane before the player's look and body are
        /// turned toward it. A vertical aim leaves them unchanged.
        /// </summary>
        private static void FaceAim(Player p)
        {
            if (p == null) return;
            Vector3 origin, dir;
            AimRay(p, out origin, out dir);
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-06f) return;
            try { p.SetLookDir(dir.normalized, 0f); }
            catch (Exception ex) { MagiaLog.Site("Wlocznia4135.Cel", ex); }
            try { p.transform.rotation = Quaternion.LookRotation(dir.normalized); }
            catch (Exception ex) { MagiaLog.Site("Wlocznia4138.Cialo", ex); }
            if (!s_face4138)
            {
                s_face4138 = true;
                try { MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4138: cialo w celownik"); }
                catch (Exception ex) { MagiaLog.Site("Wlocznia4138.CialoLog", ex); }
            }
        }

        /// <summary>
        /// Compares by reference, so only the exact item armed at release counts.
        /// </summary>
        private static bool SameArmedInHand(Player p)
        {
            if (p == null || s_armedSpear == null) return false;
            var cur = p.GetCurrentWeapon();
            return cur != null && cur == s_armedSpear;
        }

        /// <summary>
        /// Checks the spear and durability, costs 2 durability, writes the flight data to the item
        /// and the ZDO, then spawns the flying spear and hides the hand model. Only the ZDO owner
        /// can throw.
        /// </summary>
        private static void Throw(Player p)
        {
            MagiaSpearPoza4129.Release(p);
            FaceAim(p);
            var item = s_armedSpear ?? p.GetCurrentWeapon();
            if (item == null || item.m_shared == null) return;
            bool isSpear = MagiaSpear4165Rules.IsSpearPrefab(item.m_dropPrefab != null ? item.m_dropPrefab.name : null, "MR_WloczniaPrzyzwana");
            if (MagiaSpear4165Rules.CancelPendingThrow(isSpear, SameArmedInHand(p)))
            {
                s_armedSpear = null;
                return;
            }
            // A broken weapon cannot be thrown.
            if (!MagiaEngineer956Rules.CanFire(item.m_shared.m_useDurability, item.m_durability))
            {
                MagiaEngineer946.Msg("Broń jest zepsuta — napraw ją przy Runicznym kowadle.", "The weapon is broken — repair it at the Runic Anvil.");
                return;
            }
            int quality = item.m_quality;
            // Durability drops by 2 per throw, floored at 0. For example, 1.5 becomes 0.
            float durability = item.m_durability - 2f;
            if (durability < 0f) durability = 0f;
            var nv = p.GetComponent<ZNetView>();
            var z = nv != null ? nv.GetZDO() : null;
            if (z == null || !nv.IsOwner()) return;
            item.m_durability = durability;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            string uid;
            // A unique id is created once and kept on the item, so the same spear can be found
            // again after return.
            if (!item.m_customData.TryGetValue(ZId, out uid) || string.IsNullOrEmpty(uid))
            {
                uid = Guid.NewGuid().ToString("N");
                item.m_customData[ZId] = uid;
            }
            // The snapshot is encoded before the throw time and flight marker are added, so a
            // rebuilt spear does not inherit the marker.
            string snap = MagiaWardGeboChest.EncodeItem(item);
            item.m_customData["mr411_od"] = NowSec().ToString("0.00", CultureInfo.InvariantCulture);
            item.m_customData[FlightKey] = "1";
            // The ZDO keeps id, quality, durability and snapshot, so ReturnItem can restore or
            // rebuild the item even if the inventory copy is gone.
            z.Set(ZId, uid);
            z.Set(ZQual, quality);
            z.Set(ZDur, durability);
            z.Set(ZSnap, snap ?? "");
            z.Set(ZOut, 1);
            s_throwAt = Time.time;
            s_handHid = 0;
            try { MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4138: slot zostaje wybrany"); }
            catch (Exception ex) { MagiaLog.Site("Wlocznia4138.Slot", ex); }
            PlaySfx(MagiaEngineer411Rules.SfxSpearThrow, Hand(p));
            Vector3 spawn, dir;
            SpearThrowAim(p, out spawn, out dir);
            float speed = 22f;
            try { MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4155: start z oka " + spawn.ToString("F2") + " kierunek " + dir.ToString("F2")); }
            catch (Exception ex) { MagiaLog.Site("Wlocznia4155.Start", ex); }
            try { MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4129: start " + spawn.ToString("F2") + " kierunek " + dir.ToString("F2") + " predkosc " + speed.ToString("0.00")); }
            catch (Exception ex) { MagiaLog.Site("Eng411.Cel", ex); }
            // Launched at 22 m/s with the charge and steps captured at release.
            s_spear = Eng411Spear.Fly(spawn, dir * speed, quality, true, s_throwCharge, s_throwSteps);
            DressFlight(s_spear.gameObject);
            HideHandSpear(p);
            // Mode 1 tells peers to place their copy of the spear at the spawn point facing dir.
            Send(1, s_spear.transform.position, dir, quality);
        }

        /// <summary>
        /// Hides the right-hand instance when the rules allow it, then any other renderer under the
        /// player whose name the rules accept. The flying spear and particles are never touched.
        /// </summary>
        private static void HideHandSpear(Player p)
        {
            if (p == null) return;
            int hidden = 0;
            try
            {
                if (s_rightInst == null) s_rightInst = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
                var vis = p.GetComponent<VisEquipment>();
                var inst = vis != null && s_rightInst != null ? s_rightInst(vis) : null;
                if (inst != null && MagiaSpear4165Rules.MayHideRightInstance(SameArmedInHand(p)))
                {
                    foreach (var r in inst.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r == null || r is ParticleSystemRenderer) continue;
                        if (s_spear != null && r.transform.IsChildOf(s_spear.transform)) continue;
                        if (r.enabled)
                        {
                            r.enabled = false;
                            hidden++;
                        }
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.DlonInst", ex); }
            foreach (var r in p.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                if (s_spear != null && r.transform.IsChildOf(s_spear.transform)) continue;
                if (MagiaSpear4165Rules.MayHideRenderer(r.gameObject.name ?? "", false, false) && r.enabled)
                {
                    r.enabled = false;
                    hidden++;
                }
            }
            if (hidden > 0)
            {
                try { MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4144: dlon pusta, ukryte=" + hidden.ToString()); }
                catch (Exception ex) { MagiaLog.Site("Eng411.Dlon", ex); }
            }
        }

        /// <summary>
        /// Re-enables the right-hand instance and any player renderer whose name contains Spear,
        /// wlocznia or MR411, skipping the flying spear and particles.
        /// </summary>
        private static void ShowHandSpear(Player p)
        {
            if (p == null) return;
            int shown = 0;
            try
            {
                if (s_rightInst == null) s_rightInst = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
                var vis = p.GetComponent<VisEquipment>();
                var inst = vis != null && s_rightInst != null ? s_rightInst(vis) : null;
                if (inst != null)
                {
                    foreach (var r in inst.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r == null || r is ParticleSystemRenderer) continue;
                        if (s_spear != null && r.transform.IsChildOf(s_spear.transform)) continue;
                        if (!r.enabled)
                        {
                            r.enabled = true;
                            shown++;
                        }
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.DlonPokazInst", ex); }
            foreach (var r in p.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                if (s_spear != null && r.transform.IsChildOf(s_spear.transform)) continue;
                string name = r.gameObject.name ?? "";
                if (name.IndexOf("Spear", StringComparison.OrdinalIgnoreCase) < 0 &&
                    name.IndexOf("wlocznia", StringComparison.OrdinalIgnoreCase) < 0 &&
                    name.IndexOf("MR411", StringComparison.Ordinal) < 0) continue;
                if (!r.enabled)
                {
                    r.enabled = true;
                    shown++;
                }
            }
            if (shown > 0)
            {
                try { MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4146: wlocznia znowu w dloni, pokazane=" + shown.ToString()); }
                catch (Exception ex) { MagiaLog.Site("Eng411.DlonPokaz", ex); }
            }
        }

        /// <summary>
        /// With no flying object the item comes back at once. An already returning spear is left
        /// alone. Otherwise the spear flies back without cost, and hit memory is cleared so targets
        /// on the way can be struck again.
        /// </summary>
        private static void BeginReturn(Player p)
        {
            MagiaSpearPoza4129.Release(p);
            if (s_spear == null)
            {
                ReturnItem(p);
                return;
            }
            if (s_spear.Returning) return;
            try { MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4137: powrot bez kosztu"); }
            catch (Exception ex) { MagiaLog.Site("Wlocznia4137.Powrot", ex); }
            s_spear.Returning = true;
            s_spear.ClearReturnHits();
            s_hit.Clear();
            PlaySfx(MagiaEngineer411Rules.SfxSpearReturn, s_spear.transform.position);
            // Mode 3 makes peers remove their copy of the spear.
            Send(3, s_spear.transform.position, p.transform.position, s_spear.Charge);
        }

        internal static void SpearArrived(Player p)
        {
            DropSpear();
            ReturnItem(p);
        }

        /// <summary>
        /// Looks for the item by id, then by flight marker. Only when neither exists and the rules
        /// allow it given whether a copy lies on the ground or in a container is a fresh spear
        /// minted. In every case the thrown flag, the armed item and the flying object are cleared.
        /// </summary>
        private static void ReturnItem(Player p)
        {
            MagiaSpearPoza4129.Release(p);
            if (p == null) return;
            var nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsOwner()) return;
            var z = nv.GetZDO();
            if (z == null || z.GetInt(ZOut) != 1) return;
            string uid = "";
            try { uid = z.GetString(ZId, ""); }
            catch (Exception ex) { MagiaLog.Site("Eng411.Id", ex); }
            var item = FindById(p.GetInventory(), uid);
            if (item == null) item = FindFlight(p);
            bool outside = item == null && SpearLivesOutside(uid);
            if (item != null)
            {
                if (item.m_customData != null) item.m_customData.Remove(FlightKey);
                // Durability after the throw is taken from the ZDO.
                item.m_durability = z.GetFloat(ZDur, item.m_durability);
                if (p.GetCurrentWeapon() == item)
                {
                    s_handHid = 0;
                    ShowHandSpear(p);
                    try { MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4138: slot zostaje"); }
                    catch (Exception ex) { MagiaLog.Site("Wlocznia4138.Zostaje", ex); }
                }
                else ReEquip(p, item);
            }
            else if (MagiaEngineer411Rules.ShouldMintSpear(false, outside))
            {
                var prefab = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab("MR_WloczniaPrzyzwana") : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null)
                {
                    // A fresh spear is built from the prefab with quality, durability and snapshot
                    // from the ZDO. If the inventory refuses it, it is dropped above the player.
                    var fresh = drop.m_itemData.Clone();
                    fresh.m_stack = 1;
                    fresh.m_quality = z.GetInt(ZQual, 1);
                    fresh.m_durability = z.GetFloat(ZDur, fresh.m_shared != null ? fresh.m_shared.m_maxDurability : 100f);
                    fresh.m_equipped = false;
                    fresh.m_dropPrefab = prefab;
                    string snap = "";
                    try { snap = z.GetString(ZSnap, ""); }
                    catch (Exception ex) { MagiaLog.Site("Eng411.Snap", ex); }
                    MagiaWardGeboChest.ApplyPayload(fresh, snap, fresh.m_quality, fresh.m_variant);
                    if (fresh.m_customData != null) fresh.m_customData.Remove(FlightKey);
                    var inv = p.GetInventory();
                    if (inv == null || !inv.AddItem(fresh))
                        ItemDrop.DropItem(fresh, 1, p.transform.position + Vector3.up, Quaternion.identity);
                    else ReEquip(p, fresh);
                }
            }
            z.Set(ZOut, 0);
            s_armedSpear = null;
            DropSpear();
            Send(3, p.transform.position, p.transform.position, 0f);
        }

        /// <summary>
        /// Equips the returned spear only when the hand holds nothing or the unarmed weapon.
        /// Otherwise it stays in the backpack.
        /// </summary>
        private static void ReEquip(Player p, ItemDrop.ItemData it)
        {
            if (p == null || it == null) return;
            try
            {
                var cur = p.GetCurrentWeapon();
                bool handFree = cur == null || cur == p.m_unarmedWeapon?.m_itemData;
                if (handFree) p.EquipItem(it, false);
                s_handHid = 0;
                ShowHandSpear(p);
                MagiaRunicznaPlugin.Log?.LogInfo(handFree ? "Wlocznia 4127: z powrotem w dloni" : "Wlocznia 4127: w plecaku, dlon zajeta");
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Dlon", ex); }
        }

        /// <summary>
        /// Matches on the stored id, or on any item still carrying the flight marker.
        /// </summary>
        private static bool SameSpear(ItemDrop.ItemData it, string id)
        {
            if (it == null || it.m_customData == null) return false;
            string uid;
            if (!string.IsNullOrEmpty(id) && it.m_customData.TryGetValue(ZId, out uid) && uid == id) return true;
            return it.m_customData.ContainsKey(FlightKey);
        }

        private static ItemDrop.ItemData FindById(Inventory inv, string id)
        {
            if (inv == null || string.IsNullOrEmpty(id)) return null;
            foreach (var it in inv.GetAllItems())
            {
                string uid;
                if (it != null && it.m_customData != null && it.m_customData.TryGetValue(ZId, out uid) && uid == id) return it;
            }
            return null;
        }

        /// <summary>
        /// Scans every ItemDrop in the scene, then every container's inventory through reflection,
        /// for the same spear. Errors count as not found.
        /// </summary>
        private static bool SpearLivesOutside(string id)
        {
            try
            {
                var drops = UnityEngine.Object.FindObjectsOfType<ItemDrop>();
                if (drops != null)
                {
                    for (int i = 0; i < drops.Length; i++)
                        if (drops[i] != null && SameSpear(drops[i].m_itemData, id)) return true;
                }
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Ziemia", ex); }
            try
            {
                var containerType = AccessTools.TypeByName("Container");
                var getInv = containerType != null ? AccessTools.Method(containerType, "GetInventory") : null;
                var containers = containerType != null ? UnityEngine.Object.FindObjectsOfType(containerType) : null;
                if (getInv != null && containers != null)
                {
                    for (int i = 0; i < containers.Length; i++)
                    {
                        var inv = getInv.Invoke(containers[i], null) as Inventory;
                        if (inv == null) continue;
                        foreach (var it in inv.GetAllItems())
                            if (SameSpear(it, id)) return true;
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Skrzynia", ex); }
            return false;
        }

        private static ItemDrop.ItemData FindFlight(Player p)
        {
            var inv = p != null ? p.GetInventory() : null;
            if (inv == null) return null;
            foreach (var it in inv.GetAllItems())
                if (it != null && it.m_customData != null && it.m_customData.ContainsKey(FlightKey)) return it;
            return null;
        }

        private static void ClearFlight(Player p)
        {
            var it = FindFlight(p);
            if (it != null && it.m_customData != null) it.m_customData.Remove(FlightKey);
        }

        /// <summary>
        /// Searches the scene prefabs for the first sfx_ name containing each key in order,
        /// stopping at the first hit. The result, found or not, is cached once the scene is ready.
        /// </summary>
        private static GameObject FindBellSfx()
        {
            if (s_bellSfxLooked4120) return s_bellSfx4120;
            if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null) return null;
            s_bellSfxLooked4120 = true;
            foreach (var key in MagiaEngineer4120Rules.BellSfxKeys)
            {
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    string name = prefab != null ? prefab.name ?? "" : "";
                    if (name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase) && name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        s_bellSfx4120 = prefab;
                        break;
                    }
                }
                if (s_bellSfx4120 != null) break;
            }
            try { MagiaRunicznaPlugin.Log?.LogInfo("Dzwon 4120: dzwiek " + (s_bellSfx4120 != null ? s_bellSfx4120.name : "BRAK")); }
            catch (Exception ex) { MagiaLog.Site("Dzwon4120.Log", ex); }
            return s_bellSfx4120;
        }

        /// <summary>
        /// The bell list is recognised by reference and uses the found bell sound when there is
        /// one. Otherwise the first prefab name that exists is spawned, and only that one.
        /// </summary>
        internal static void PlaySfx(string[] names, Vector3 pos)
        {
            if (names == null || ZNetScene.instance == null) return;
            if (names == MagiaEngineer411Rules.SfxBell)
            {
                var bell = FindBellSfx();
                if (bell != null)
                {
                    try { UnityEngine.Object.Instantiate(bell, pos, Quaternion.identity); }
                    catch (Exception ex) { MagiaLog.Site("Dzwon4120.Graj", ex); }
                    return;
                }
            }
            for (int i = 0; i < names.Length; i++)
            {
                GameObject prefab = null;
                try { prefab = ZNetScene.instance.GetPrefab(names[i]); }
                catch (Exception ex) { MagiaLog.Site("Eng411.Sfx", ex); }
                if (prefab == null) continue;
                try { UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity); }
                catch (Exception ex) { MagiaLog.Site("Eng411.SfxPlay", ex); }
                return;
            }
        }

        internal static float HeatSpear => s_heatSp;
        internal static float HeatWhip => s_heatWh;
        internal static float HeatBell => s_heatBe;
        internal static bool WhipHeld => s_whipOn;
        internal static bool BellHeld => s_bellOn;

        /// <summary>
        /// Matches the prefab name, or the shared name when there is no prefab, containing the
        /// spear prefab's name.
        /// </summary>
        internal static bool HasSpear(Player p)
        {
            var inv = p.GetInventory();
            if (inv == null) return false;
            foreach (var it in inv.GetAllItems())
            {
                if (it == null) continue;
                string name = it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared != null ? it.m_shared.m_name : "";
                if (!string.IsNullOrEmpty(name) && name.IndexOf("MR_WloczniaPrzyzwana", StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        private static void DropSpear()
        {
            if (s_spear != null) UnityEngine.Object.Destroy(s_spear.gameObject);
            s_spear = null;
        }

        /// <summary>
        /// Releasing a held whip snapshots the hold time and arms a kind 8 hit. Holding costs 1
        /// Flow per second with heat capped at 14. Running out of Flow strikes at once with the
        /// current hold.
        /// </summary>
        private static void TickWhip(Player p, bool fire)
        {
            if (!fire)
            {
                if (s_whipOn)
                {
                    s_whipSnap = Time.time - s_whipFrom;
                    ArmHit(p, 8);
                    ChargeFxHide();
                }
                s_whipOn = false;
                HideWhip();
                return;
            }
            var cur = p.GetCurrentWeapon();
            // A broken whip cannot be held.
            if (cur != null && cur.m_shared != null && !MagiaEngineer956Rules.CanFire(cur.m_shared.m_useDurability, cur.m_durability))
            {
                s_whipOn = false;
                HideWhip();
                return;
            }
            if (!s_whipOn)
            {
                s_whipOn = true;
                s_whipFrom = Time.time;
                PlaySfx(MagiaEngineer411Rules.SfxWhipSwing, Hand(p));
            }
            // The per-frame cost scales with frame time. For example, at 60 fps it is about 0.0167
            // per frame.
            float cost = 1f * Time.deltaTime;
            if (!Spend(ref s_heatWh, cost, 14f, ref s_lastWh, "eng:macka"))
            {
                StrikeWhip(p);
                s_whipOn = false;
                HideWhip();
                ChargeFxHide();
                return;
            }
            float held = Time.time - s_whipFrom;
            // Power is the hold time divided by 1.1 s, so both the glow and the reach are full
            // after 1.1 s.
            ChargeFxShow(p, Mathf.Clamp01(held / 1.1f));
            StretchWhip(p, MagiaMackaLukRules.Zasieg(held / 1.1f));
        }

        /// <summary>
        /// Uses the snapshotted hold when present and clears it. Each strike costs 1 Flow and 1.2
        /// durability, and hits characters inside the arc in front of the aim.
        /// </summary>
        private static void StrikeWhip(Player p)
        {
            if (p == null) return;
            float held = s_whipSnap >= 0f ? s_whipSnap : Time.time - s_whipFrom;
            s_whipSnap = -1f;
            float power = held / 1.1f;
            if (power < 0f) power = 0f;
            if (power > 1f) power = 1f;
            if (!Spend(ref s_heatWh, 1f, 14f, ref s_lastWh, "eng:macka")) return;
            var cur = p.GetCurrentWeapon();
            int quality = cur != null ? cur.m_quality : 1;
            if (cur != null) cur.m_durability = Mathf.Max(0f, cur.m_durability - 1.2f);
            float range = MagiaMackaLukRules.Zasieg(power);
            var from = Hand(p);
            var aim = AimDir(p);
            var to = from + aim * range;
            var origin = p.transform.position;
            s_hit.Clear();
            // Collects colliders in a sphere 1 m above the player with radius range + 0.5. WLuku
            // then keeps only those inside the arc.
            var cols = Physics.OverlapSphere(origin + Vector3.up, range + 0.5f);
            for (int i = 0; i < cols.Length; i++)
            {
                var ch = cols[i] != null ? cols[i].GetComponentInParent<Character>() : null;
                if (ch == null || !MagiaEngineer946.MayHarm(ch, p)) continue;
                var off = ch.transform.position - origin;
                // s_hit keeps one hit per character, even if it has several colliders.
                if (!MagiaMackaLukRules.WLuku(off.x, off.z, aim.x, aim.z, range) || !s_hit.Add(ch.GetInstanceID())) continue;
                float dist = off.magnitude;
                // Targets more than 2.2 m above the player are passed to the knockdown rule as
                // above.
                bool above = ch.transform.position.y > origin.y + 2.2f;
                float slash = MagiaEngineer411Rules.At(Cfg(s_whipSlash, 16f), 3f, quality);
                float poison = MagiaEngineer411Rules.At(Cfg(s_whipPoison, 10f), 2f, quality);
                bool knock = MagiaEngineer411Rules.WhipKnocks(power, dist, above);
                var push = off;
                push.y = 0f;
                // A target at the player's own position is pushed along the aim instead.
                if (push.sqrMagnitude < 0.0001f) push = aim;
                push.Normalize();
                // A knockdown uses push 28 and the 3.5 stagger multiplier. Otherwise the push is
                // 6.
                Hit(ch, p, 0f, slash, poison, 0f, push, knock ? 28f : 6f, knock, 0f);
            }
            PlaySfx(MagiaEngineer411Rules.SfxWhipHit, to);
            // Mode 4 gives peers a brief tentacle flash from hand to the strike point.
            Send(4, from, to, range);
        }

        /// <summary>
        /// While held, the bell spends Flow at s_bellHeat per second, with heat capped at 24. It
        /// ticks every 0.5 s and arms an echo every 3 s. Releasing, a broken bell or running out of
        /// Flow hides it.
        /// </summary>
        private static void TickBell(Player p, bool fire)
        {
            if (!fire)
            {
                s_bellOn = false;
                HideBell();
                return;
            }
            var cur = p.GetCurrentWeapon();
            if (cur != null && cur.m_shared != null && !MagiaEngineer956Rules.CanFire(cur.m_shared.m_useDurability, cur.m_durability))
            {
                s_bellOn = false;
                HideBell();
                return;
            }
            float now = Time.time;
            if (!s_bellOn)
            {
                s_bellOn = true;
                s_bellFrom = now;
                // A tick time of 0 makes the first tick fire on the first held frame. The echo
                // clock starts now, so the first echo comes after 3 s.
                s_bellTickAt = 0f;
                s_bellEchoAt = now;
                KickBell();
                PlaySfx(MagiaEngineer411Rules.SfxBell, p.transform.position + Vector3.up * 2.15f);
            }
            float cost = Cfg(s_bellHeat, 1.55f) * Time.deltaTime;
            if (!Spend(ref s_heatBe, cost, 24f, ref s_lastBe, "eng:dzwon"))
            {
                s_bellOn = false;
                HideBell();
                return;
            }
            ShowBell(p);
            int quality = cur != null ? cur.m_quality : 1;
            if (now >= s_bellTickAt)
            {
                s_bellTickAt = now + 0.5f;
                // Each tick costs 0.35 durability, floored at 0.
                if (cur != null) cur.m_durability = Mathf.Max(0f, cur.m_durability - 0.35f);
                Pulse(p, quality, false);
            }
            if (now - s_bellEchoAt >= 3f)
            {
                s_bellEchoAt = now;
                // The echo is resolved through OnHitFrame as kind 9, which calls Pulse with echo
                // true.
                ArmHit(p, 9);
                KickBell();
                PlaySfx(MagiaEngineer411Rules.SfxBell, p.transform.position + Vector3.up * 2.15f);
            }
            // Mode 5 is sent every held frame with a positive value so peers keep their bell
            // shown.
            Send(5, p.transform.position + Vector3.up * 2.15f, Vector3.up, 1f);
        }

        /// <summary>
        /// Hits every harmable character within 15 m of the player once per call. It slows each
        /// one, with tough targets handled separately, and deals tick or echo damage scaled by
        /// quality at 0.5 or 3 per level.
        /// </summary>
        private static void Pulse(Player p, int q, bool echo)
        {
            var center = p.transform.position;
            float radius = 15f;
            var all = Character.GetAllCharacters();
            float dmg = echo ? MagiaEngineer411Rules.At(Cfg(s_bellEcho, 18f), 3f, q) : MagiaEngineer411Rules.At(Cfg(s_bellTick, 4f), 0.5f, q);
            int hits = 0, near = 0, skipped = 0;
            var seen = new HashSet<int>();
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    var ch = all[i];
                    if (ch == null || Vector3.Distance(center, ch.transform.position) > radius) continue;
                    near++;
                    // Characters already handled in this call, or not harmable, count as skipped.
                    if (!seen.Add(ch.GetInstanceID()) || !MagiaEngineer946.MayHarm(ch, p))
                    {
                        skipped++;
                        continue;
                    }
                    bool tough = false;
                    try { tough = ch.IsBoss() || ch.IsPlayer(); }
                    catch (Exception ex) { MagiaLog.Site("Eng411.Boss", ex); }
                    Slow(ch, MagiaEngineer411Rules.BellSlowOf(tough));
                    var dir = ch.transform.position - center;
                    float hpBefore = 0f;
                    try { hpBefore = ch.GetHealth(); }
                    catch (Exception ex) { MagiaLog.Site("Dzwon4132.Przed", ex); }
                    bool owner = false;
                    try
                    {
                        var nv = ch.GetComponent<ZNetView>();
                        owner = nv != null && nv.IsValid() && nv.IsOwner();
                    }
                    catch (Exception ex) { MagiaLog.Site("Dzwon4132.Wlasciciel", ex); }
                    // The damage goes into Hit's last parameter, blunt, with spirit left at 0.
                    // Push is 8 for an echo and 1 for a tick.
                    Hit(ch, p, 0f, 0f, 0f, 0f, dir, echo ? 8f : 1f, false, dmg);
                    // Health is read before and after only for the log. A non-owner may not show
                    // the change immediately.
                    float hpAfter = hpBefore;
                    try { hpAfter = ch.GetHealth(); }
                    catch (Exception ex) { MagiaLog.Site("Dzwon4132.Po", ex); }
                    hits++;
                    string target = ch.gameObject != null ? ch.gameObject.name : "?";
                    try
                    {
                        MagiaRunicznaPlugin.Log?.LogInfo("Dzwon 4132: cel=" + target + " rodzaj=" + (echo ? "echo" : "tykniecie") + " ogluszajace=" + dmg.ToString("0.0") +
                            " zdrowie " + hpBefore.ToString("0.0") + " -> " + hpAfter.ToString("0.0") + " wlasciciel=" + (owner ? "tak" : "nie, cios idzie do wlasciciela"));
                    }
                    catch (Exception ex) { MagiaLog.Site("Dzwon4132.Log", ex); }
                }
            }
            if (hits == 0)
            {
                try
                {
                    MagiaLog.Once("dzwon.4144.pudlo", "Dzwon 4144: zamach nikogo nie trafil, " + (echo ? "echo" : "tykniecie") + " promien=" + radius.ToString("0.0") +
                        " postaci=" + near.ToString() + " pominiete=" + skipped.ToString(), LogLevel.Info);
                }
                catch (Exception ex) { MagiaLog.Site("Dzwon4144.Pusto", ex); }
            }
        }

        /// <summary>
        /// Adds the echo effect if absent, then resets its timer and merges the slow fraction with
        /// 1.4.
        /// </summary>
        private static void Slow(Character ch, float frac)
        {
            try
            {
                var seman = ch.GetSEMan();
                if (seman == null) return;
                var se = seman.GetStatusEffect(SE_DzwonEcho.Hash) as SE_DzwonEcho;
                if (se == null)
                {
                    seman.AddStatusEffect(SE_DzwonEcho.Hash, false, 0, 0f, -1);
                    se = seman.GetStatusEffect(SE_DzwonEcho.Hash) as SE_DzwonEcho;
                }
                if (se != null)
                {
                    se.ResetTime();
                    se.Merge(frac, 1.4f);
                }
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Slow", ex); }
        }

        /// <summary>
        /// Builds one HitData from the given parts. Pierce is first reduced by the target's armour
        /// through PierceSent, and negative parts become 0. A knockdown multiplies stagger by 3.5.
        /// The hit is attributed to the attacker.
        /// </summary>
        private static void Hit(Character ch, Character atk, float pierce, float slash, float poison, float spirit, Vector3 dir, float push, bool knock, float blunt = 0f)
        {
            if (ch == null) return;
            try
            {
                float armor = 0f;
                try { armor = ch.GetBodyArmor(); }
                catch (Exception ex) { MagiaLog.Site("Eng411.Armor", ex); }
                float sent = pierce > 0f ? MagiaEngineer411Rules.PierceSent(pierce, armor) : 0f;
                var hit = new HitData();
                hit.m_damage.m_pierce = Mathf.Max(0f, sent);
                hit.m_damage.m_slash = Mathf.Max(0f, slash);
                hit.m_damage.m_blunt = Mathf.Max(0f, blunt);
                hit.m_damage.m_poison = Mathf.Max(0f, poison);
                hit.m_damage.m_spirit = Mathf.Max(0f, spirit);
                hit.m_point = ch.GetCenterPoint();
                hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
                hit.m_pushForce = push;
                hit.m_staggerMultiplier = knock ? 3.5f : 1f;
                hit.m_hitType = HitData.HitType.PlayerHit;
                if (atk != null) hit.SetAttacker(atk);
                ch.Damage(hit);
                // Spirit and blunt are reported together as one value.
                try { MagiaBronie4113.Note(pierce, slash, poison, spirit + blunt, 0f); }
                catch (Exception ex) { MagiaLog.Site("Eng411.Notatka", ex); }
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Hit", ex); }
        }

        /// <summary>
        /// Pierce is the configured value plus 3 per level, multiplied by the charge-step factor,
        /// with push 10.
        /// </summary>
        internal static void SpearImpact(Player owner, Character ch, int quality, Vector3 dir, int steps = 0)
        {
            if (ch == null || owner == null || !MagiaEngineer946.MayHarm(ch, owner)) return;
            float pierce = MagiaEngineer411Rules.At(Cfg(s_throwPierce, 22f), 3f, quality);
            pierce *= MagiaEngineer411Rules.SpearThrowDamageMul(steps);
            Hit(ch, owner, pierce, 0f, 0f, 0f, dir, 10f, false, 0f);
            PlaySfx(MagiaEngineer411Rules.SfxSpearHit, ch.GetCenterPoint());
        }

        internal static void SpearReturnHit(Player owner, Character ch, int quality, float charge, Vector3 dir)
        {
            if (ch == null || owner == null || !MagiaEngineer946.MayHarm(ch, owner)) return;
            // With the default config the rules value is used. A changed config instead scales
            // pierce by 0.45 + 0.55 × charge. For example, charge 0.5 gives 72.5% of the
            // configured value at that quality.
            float pierce = MagiaEngineer411Rules.SpearReturnOf(quality, charge);
            float cfg = Cfg(s_returnPierce, 16f);
            if (Math.Abs(cfg - 16f) > 0.01f)
            {
                float c = charge < 0f ? 0f : charge > 1f ? 1f : charge;
                pierce = MagiaEngineer411Rules.At(cfg, 3f, quality) * (0.45f + 0.55f * c);
            }
            Hit(ch, owner, pierce, 0f, 0f, 0f, dir, 12f, false, 0f);
        }

        /// <summary>
        /// Puts the spear model on the flight object pointing along +Z, or two primitives when no
        /// mesh exists.
        /// </summary>
        internal static void DressFlight(GameObject go)
        {
            if (go == null) return;
            if (AttachMesh(go, "wlocznia", true, 1f)) return;
            Part(go, "MR411_TrzonLot", Cylinder(0.028f, 1.35f, 8), Mat("FineWood", "wood_wall", "Wood"), new Vector3(0f, 0f, 0.55f), 1f);
            Part(go, "MR411_GrotLot", Cone(0.09f, 0.01f, 0.32f, 6), Mat("Bronze", "Copper", "Iron"), new Vector3(0f, 0f, 1.2f), 1f);
        }

        /// <summary>
        /// Approximate hand point: 1.35 m up and 0.35 m in front of the player.
        /// </summary>
        private static Vector3 Hand(Player p) =>
            p.transform.position + Vector3.up * 1.35f + p.transform.forward * 0.35f;

        /// <summary>
        /// The throw starts at the eye and aims at what the camera centre looks at: a raycast up to
        /// 132 m, or the far point on a miss. The start is then moved 0.25 m along the final
        /// direction.
        /// </summary>
        private static void SpearThrowAim(Player p, out Vector3 spawn, out Vector3 dir)
        {
            spawn = p != null ? p.transform.position + Vector3.up * 1.6f : Vector3.zero;
            try
            {
                if (p != null)
                {
                    if (p.m_eye != null) spawn = p.m_eye.position;
                    else spawn = p.GetEyePoint();
                }
            }
            catch (Exception ex) { MagiaLog.Site("Wlocznia4155.Oko", ex); }
            Camera cam = null;
            try
            {
                if (GameCamera.instance != null) cam = GameCamera.instance.GetComponent<Camera>();
            }
            catch (Exception ex) { MagiaLog.Site("Wlocznia4155.Kamera", ex); }
            if (cam == null) cam = Camera.main;
            Vector3 from, fwd;
            if (cam != null && cam.transform.forward.sqrMagnitude > 1e-06f)
            {
                from = cam.transform.position;
                fwd = cam.transform.forward.normalized;
            }
            else
            {
                if (p != null && p.m_eye != null && p.m_eye.forward.sqrMagnitude > 1e-06f) fwd = p.m_eye.forward;
                else fwd = p != null ? p.transform.forward : Vector3.forward;
                if (fwd.sqrMagnitude < 1e-06f) fwd = Vector3.forward;
                fwd.Normalize();
                from = spawn;
            }
            float reach = 132f;
            var target = from + fwd * reach;
            try
            {
                RaycastHit hit;
                if (Physics.Raycast(from + fwd * 0.05f, fwd, out hit, reach, -5, QueryTriggerInteraction.Ignore)) target = hit.point;
            }
            catch (Exception ex) { MagiaLog.Site("Wlocznia4155.Promien", ex); }
            // Aiming from the eye to the camera's target makes the spear converge on the crosshair
            // even though the eye is offset from the camera.
            dir = target - spawn;
            if (dir.sqrMagnitude < 1e-06f) dir = fwd;
            else dir.Normalize();
            spawn = spawn + dir * 0.25f;
        }

        /// <summary>
        /// The ray follows the camera's forward direction and starts at the hand's depth along it.
        /// If that depth is under 0.45 m, 1.15 m is used. Without a camera it starts 0.6 m ahead of
        /// the eye along its forward direction.
        /// </summary>
        private static void AimRay(Player p, out Vector3 origin, out Vector3 dir)
        {
            Camera cam = null;
            try
            {
                if (GameCamera.instance != null) cam = GameCamera.instance.GetComponent<Camera>();
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Kamera", ex); }
            if (cam == null) cam = Camera.main;
            if (cam != null && cam.transform.forward.sqrMagnitude > 1e-06f)
            {
                dir = cam.transform.forward.normalized;
                float along = Vector3.Dot(Hand(p) - cam.transform.position, dir);
                if (along < 0.45f) along = 1.15f;
                origin = cam.transform.position + dir * along;
                return;
            }
            dir = p != null && p.m_eye != null ? p.m_eye.forward : p != null ? p.transform.forward : Vector3.forward;
            if (dir.sqrMagnitude < 1e-06f) dir = Vector3.forward;
            dir.Normalize();
            var eye = p != null && p.m_eye != null ? p.m_eye.position : p != null ? p.transform.position + Vector3.up * 1.5f : Vector3.zero;
            origin = eye + dir * 0.6f;
        }

        private static Vector3 AimDir(Player p)
        {
            Vector3 origin, dir;
            AimRay(p, out origin, out dir);
            return dir;
        }

        private static void HideWhip()
        {
            if (s_whipLine != null) UnityEngine.Object.Destroy(s_whipLine);
            s_whipLine = null;
        }

        /// <summary>
        /// The bell object is created once and then placed 2.15 m above the player at a fixed scale
        /// of 2.68. Player speed is measured between frames, and moving faster than 2 m/s nudges
        /// the pendulum.
        /// </summary>
        private static void ShowBell(Player p)
        {
            if (s_bellVis == null)
            {
                s_bellVis = new GameObject("MR411_DzwonSwiat");
                if (!AttachMesh(s_bellVis, "dzwon", false, 1f))
                    Part(s_bellVis, "MR411_CzaraSwiat", Cone(0.22f, 0.07f, 0.55f, 10), Mat("Bronze", "Iron"), Vector3.zero, 1f);
            }
            s_bellVis.transform.position = p.transform.position + Vector3.up * 2.15f;
            s_bellVis.transform.localScale = Vector3.one * BellWorldScale;
            if (!s_bellScale4138)
            {
                s_bellScale4138 = true;
                try { MagiaRunicznaPlugin.Log?.LogInfo("Dzwon 4138: skala stala, os=1,0,0"); }
                catch (Exception ex) { MagiaLog.Site("Dzwon4138", ex); }
            }
            var swing = s_bellVis.GetComponent<MagiaDzwonWahadlo4118>();
            if (swing == null) swing = s_bellVis.AddComponent<MagiaDzwonWahadlo4118>();
            float speed = 0f;
            // On the first frame no previous position exists, so speed stays 0.
            if (s_bellPrev >= 0f)
                speed = Vector3.Distance(p.transform.position, s_bellWas) / Mathf.Max(0.01f, Time.deltaTime);
            s_bellWas = p.transform.position;
            s_bellPrev = Time.time;
            if (speed > 2f) swing.Nudge(speed);
        }

        private static void KickBell()
        {
            if (s_bellVis == null) return;
            var swing = s_bellVis.GetComponent<MagiaDzwonWahadlo4118>();
            if (swing == null) swing = s_bellVis.AddComponent<MagiaDzwonWahadlo4118>();
            swing.Kick();
            try { MagiaRunicznaPlugin.Log?.LogInfo("Dzwon 4118: wahadlo"); }
            catch (Exception ex) { MagiaLog.Site("Eng411.Wahadlo", ex); }
        }

        /// <summary>
        /// Sends mode 5 with value 0, so peers remove their bell too.
        /// </summary>
        private static void HideBell()
        {
            if (s_bellVis == null) return;
            UnityEngine.Object.Destroy(s_bellVis);
            s_bellVis = null;
            var p = Player.m_localPlayer;
            if (p != null) Send(5, p.transform.position, Vector3.up, 0f);
        }

        /// <summary>
        /// Sends to everybody. OnRpc ignores messages from its own session.
        /// </summary>
        private static void Send(int mode, Vector3 a, Vector3 b, float v)
        {
            try
            {
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, mode, a, b, v);
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.Send", ex); }
        }

        private static void OnRpc(long sender, int mode, Vector3 a, Vector3 b, float v)
        {
            try
            {
                if (sender == ZDOMan.GetSessionID()) return;
                // Messages whose x components or value are not finite are dropped.
                if (!MagiaTx.Finite(a.x) || !MagiaTx.Finite(b.x) || !MagiaTx.Finite(v)) return;
                if (mode == 4)
                {
                    var whip = GameObject.Find("MR411_MackaObca");
                    if (whip == null)
                    {
                        whip = new GameObject("MR411_MackaObca");
                        whip.AddComponent<MeshFilter>().sharedMesh = Cone(0.06f, 0.012f, 1f, 8);
                        whip.AddComponent<MeshRenderer>().sharedMaterial = MatSlot("macka");
                    }
                    whip.transform.position = (a + b) * 0.5f;
                    whip.transform.rotation = Quaternion.FromToRotation(Vector3.up, b - a);
                    // The unit-height cone is stretched along y by the reach, at least 0.2, so it
                    // spans from a to b.
                    whip.transform.localScale = new Vector3(1f, Mathf.Max(0.2f, v), 1f);
                    UnityEngine.Object.Destroy(whip, 0.35f);
                }
                else if (mode == 5)
                {
                    var bell = GameObject.Find("MR411_DzwonObcy");
                    if (v <= 0f)
                    {
                        if (bell != null) UnityEngine.Object.Destroy(bell);
                        return;
                    }
                    if (bell == null)
                    {
                        bell = new GameObject("MR411_DzwonObcy");
                        if (!AttachMesh(bell, "dzwon", false, 1f))
                            Part(bell, "MR411_CzaraObca", Cone(0.22f, 0.07f, 0.55f, 10), Mat("Bronze", "Iron"), Vector3.zero, 1f);
                    }
                    bell.transform.position = a;
                    bell.transform.localScale = Vector3.one * BellWorldScale;
                }
                else if (mode == 1 || mode == 2)
                {
                    var spear = GameObject.Find("MR411_WloczniaObca");
                    if (spear == null)
                    {
                        spear = new GameObject("MR411_WloczniaObca");
                        if (!AttachMesh(spear, "wlocznia", true, 1f))
                        {
                            Part(spear, "MR411_TrzonObcy", Cylinder(0.028f, 1.35f, 8), Mat("FineWood", "wood_wall"), new Vector3(0f, 0f, 0.55f), 1f);
                            Part(spear, "MR411_GrotObcy", Cone(0.09f, 0.01f, 0.32f, 6), Mat("Bronze", "Copper"), new Vector3(0f, 0f, 1.2f), 1f);
                        }
                    }
                    spear.transform.position = a;
                    if (b.sqrMagnitude > 0.01f) spear.transform.rotation = Quaternion.LookRotation(b);
                }
                else if (mode == 3)
                {
                    var spear = GameObject.Find("MR411_WloczniaObca");
                    if (spear != null) UnityEngine.Object.Destroy(spear);
                }
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.OnRpc", ex); }
        }

        /// <summary>
        /// Renders an icon from a hidden copy of the attach child, or of the whole prefab when
        /// there is none. ZNetView init is disabled during the copy and restored afterwards, and
        /// the copy is always destroyed.
        /// </summary>
        private static Sprite RenderIcon(GameObject go)
        {
            if (!MagiaPodglad4118.Allow()) return null;
            if (go == null || RenderManager.Instance == null) return null;
            GameObject shot = null;
            bool prevInit = ZNetView.m_forceDisableInit;
            try
            {
                ZNetView.m_forceDisableInit = true;
                var attach = go.transform.Find("attach");
                shot = new GameObject("MR4120_ikona");
                shot.SetActive(false);
                if (attach != null)
                {
                    var copy = UnityEngine.Object.Instantiate(attach.gameObject, shot.transform, false);
                    copy.transform.localPosition = Vector3.zero;
                    foreach (var r in copy.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r == null) continue;
                        // Disabled renderers and particle renderers are deactivated unless they
                        // have an enabled mesh child, so the icon shows only what is visible in
                        // hand.
                        if (r.enabled && !(r is ParticleSystemRenderer)) continue;
                        bool hasVisibleChild = false;
                        foreach (var mr in r.GetComponentsInChildren<MeshRenderer>(true))
                        {
                            if (mr != null && mr != r && mr.enabled)
                            {
                                hasVisibleChild = true;
                                break;
                            }
                        }
                        if (!hasVisibleChild) r.gameObject.SetActive(false);
                    }
                }
                else
                {
                    UnityEngine.Object.Destroy(shot);
                    shot = UnityEngine.Object.Instantiate(go);
                    shot.SetActive(false);
                }
                ThickenIcon(shot);
                var req = new RenderManager.RenderRequest(shot)
                {
                    Rotation = Quaternion.Euler(18f, 32f, 0f),
                    Width = 128,
                    Height = 128,
                    FieldOfView = 18f,
                    DistanceMultiplier = 1.15f
                };
                return RenderManager.Instance.Render(req);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng411.Render", ex);
                return null;
            }
            finally
            {
                ZNetView.m_forceDisableInit = prevInit;
                if (shot != null) UnityEngine.Object.Destroy(shot);
            }
        }

        /// <summary>
        /// When a donor material exists, every call returns a new copy of it named after the first
        /// name. Only without a donor are the names looked up.
        /// </summary>
        private static Material Mat(params string[] names)
        {
            if (s_donor != null) return new Material(s_donor) { name = "MR4120_" + (names.Length != 0 ? names[0] : "czesc") };
            string from;
            var mat = MagiaZrodlo4118.Mesh(names, out from);
            if (mat != null)
            {
                MagiaZrodlo4118.Note(names.Length != 0 ? names[0] : "material", from);
                return mat;
            }
            return null;
        }

        /// <summary>
        /// Adds a child with the given mesh and material at a local position and uniform scale,
        /// casting shadows.
        /// </summary>
        private static void Part(GameObject parent, string name, Mesh mesh, Material mat, Vector3 local, float scale)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = local;
            go.transform.localScale = Vector3.one * scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.On;
        }

        /// <summary>
        /// Vertices 0 and 1 are the cap centres, followed by the bottom ring and then the top ring.
        /// For example, 8 sides give 18 vertices and 96 indices. Normals come from shared vertices,
        /// so the sides shade smoothly.
        /// </summary>
        private static Mesh Cylinder(float radius, float height, int sides)
        {
            var mesh = new Mesh { name = "MR411_Walec" };
            var verts = new Vector3[sides * 2 + 2];
            var tris = new List<int>();
            verts[0] = new Vector3(0f, -height * 0.5f, 0f);
            verts[1] = new Vector3(0f, height * 0.5f, 0f);
            for (int i = 0; i < sides; i++)
            {
                float ang = i * Mathf.PI * 2f / sides;
                float x = Mathf.Cos(ang) * radius;
                float z = Mathf.Sin(ang) * radius;
                verts[2 + i] = new Vector3(x, -height * 0.5f, z);
                verts[2 + sides + i] = new Vector3(x, height * 0.5f, z);
            }
            for (int i = 0; i < sides; i++)
            {
                int next = (i + 1) % sides;
                int b0 = 2 + i, b1 = 2 + next, t0 = 2 + sides + i, t1 = 2 + sides + next;
                tris.Add(b0); tris.Add(t0); tris.Add(b1);
                tris.Add(b1); tris.Add(t0); tris.Add(t1);
                tris.Add(0); tris.Add(b0); tris.Add(b1);
                tris.Add(1); tris.Add(t1); tris.Add(t0);
            }
            mesh.vertices = verts;
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>
        /// An open frustum with a bottom ring and a top ring and no caps: 2 × sides vertices and 6
        /// × sides indices.
        /// </summary>
        private static Mesh Cone(float radiusBase, float radiusTop, float height, int sides)
        {
            var mesh = new Mesh { name = "MR411_Stozek" };
            var verts = new Vector3[sides * 2];
            var tris = new List<int>();
            for (int i = 0; i < sides; i++)
            {
                float ang = i * Mathf.PI * 2f / sides;
                float cos = Mathf.Cos(ang);
                float sin = Mathf.Sin(ang);
                verts[i] = new Vector3(cos * radiusBase, -height * 0.5f, sin * radiusBase);
                verts[sides + i] = new Vector3(cos * radiusTop, height * 0.5f, sin * radiusTop);
            }
            for (int i = 0; i < sides; i++)
            {
                int next = (i + 1) % sides;
                tris.Add(i); tris.Add(sides + i); tris.Add(next);
                tris.Add(next); tris.Add(sides + i); tris.Add(sides + next);
            }
            mesh.vertices = verts;
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>
        /// Starting at -10 lets idle decay run from the first frame.
        /// </summary>
        private static float s_lastSp = -10f;
        private static float s_lastWh = -10f;
        private static float s_lastBe = -10f;
        /// <summary>
        /// -1 means the bell has no previous position yet.
        /// </summary>
        private static float s_bellPrev = -1f;
        /// <summary>
        /// -1 means no hold time was snapshotted, so StrikeWhip measures from s_whipFrom.
        /// </summary>
        private static float s_whipSnap = -1f;
        private static readonly Color RuneBase = new Color(0.85f, 0.32f, 0.06f);
        private static readonly Color ChargeGlow = new Color(1f, 0.48f, 0.08f);
        private static readonly List<ChargeRend4147> s_chargeRends = new List<ChargeRend4147>();
        /// <summary>
        /// Instance ids already struck by the current whip strike or spear return. It is cleared
        /// when each starts.
        /// </summary>
        private static readonly HashSet<int> s_hit = new HashSet<int>();

        /// <summary>
        /// One renderer bound for the charge glow: its previous shared material, its tinted copy
        /// and the copy's starting emission and colour.
        /// </summary>
        private struct ChargeRend4147
        {
            public Renderer R;
            public Material Shared;
            public Material Inst;
            public Color Emit0;
            public Color Color0;
            public bool HasColor;
        }
    }
}
