using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using MR = MagiaRuniczna.MagiaEngineer946Rules;
using Rules = MagiaRuniczna.MagiaEngineer957Rules;

namespace MagiaRuniczna
{
    /// <summary>
    /// MR-0.40.946 — stan Inżyniera: wejście, żar, ściana Tarczy, pociski, klucze ustawień
    /// broni, pamięć podręczna siatek i materiałów oraz stałe kowadła.
    /// </summary>
    internal static partial class MagiaEngineer946
    {
        // ============ klucze ustawień (sekcja 46) ============

        private static ConfigEntry<bool> KowadloOnCfg, KowadloForgeCfg;
        private static ConfigEntry<float> KowadloForgeRangeCfg;
        private static ConfigEntry<int> KowadloLevelCfg;
        internal static ConfigEntry<string> KowadloReqsCfg, ZadloReqsCfg, SzronReqsCfg, TarczaReqsCfg,
            RojReqsCfg, GromReqsCfg, MlotReqsCfg;

        private static ConfigEntry<float> s_zadloPierceCfg, s_zadloFireCfg, s_zadloRpsCfg, s_zadloHeatCfg, s_zadloDecayCfg;
        private static ConfigEntry<float> s_szronFrostCfg, s_szronBluntCfg, s_szronRadiusCfg, s_szronCdCfg, s_szronHeatCfg,
            s_szronHoldCfg, s_szronSlowCfg, s_szronDecayCfg;
        private static ConfigEntry<float> s_tarczaUpkeepCfg, s_tarczaRampCfg, s_tarczaWidthCfg, s_tarczaHeightCfg,
            s_tarczaOffsetCfg, s_tarczaDpsCfg, s_tarczaResidCfg, s_tarczaResidSecCfg;
        private static ConfigEntry<float> s_rojDmgCfg, s_rojDecayCfg, s_gromHeatCfg, s_gromDecayCfg;
        private static ConfigEntry<float> s_odrzutKameraCfg, s_odrzutZadloCfg, s_odrzutSzronCfg, s_odrzutRojCfg,
            s_odrzutGromCfg, s_odrzutPchniecieCfg, s_dzwiekiCfg;
        private static ConfigEntry<float> s_gasDmgCfg, s_gasPushCfg, s_gasRadCfg;

        /// <summary>
        /// Binds the weapons' balance, recoil and sound keys, in the station's section. Called from
        /// Bind next to BindStation; before it runs, every value reads its rule default.
        /// </summary>
        private static void BindCombat(ConfigFile cfg)
        {
            if (cfg == null) return;
            var srv = new ConfigurationManagerAttributes { IsAdminOnly = true };
            ConfigEntry<float> F(string key, float def, string desc, float min, float max, bool server = true)
                => cfg.Bind(MR.Sec, key, def, new ConfigDescription(desc, new AcceptableValueRange<float>(min, max),
                    server ? (object)srv : new ConfigurationManagerAttributes()));

            s_zadloPierceCfg = F(MR.ZadloPierceKeyV2, MR.ZadloPierceV2, "Żądło: obrażenia przebicia na strzał (poziom 1).", 0f, 200f);
            s_zadloFireCfg = F(MR.ZadloFireKeyV2, MR.ZadloFireV2, "Żądło: obrażenia od ognia na strzał (poziom 1).", 0f, 200f);
            s_zadloRpsCfg = F(Rules.ZadloRpsKey, Rules.ZadloRps, "Żądło: strzały na sekundę.", Rules.ZadloRpsMin, Rules.ZadloRpsMax);
            s_zadloHeatCfg = F(MR.ZadloHeatKey, MR.ZadloHeat, "Żądło: żar (Y/s przepływu) za strzał.", 0f, 16f);
            s_zadloDecayCfg = F(MR.ZadloDecayKey, MR.ZadloDecay, "Żądło: opadanie żaru (Y/s na sekundę).", 0.1f, 16f);

            s_szronFrostCfg = F(MR.SzronFrostKey, MR.SzronFrost, "Szronnica: obrażenia od mrozu w środku wybuchu.", 0f, 200f);
            s_szronBluntCfg = F(MR.SzronBluntKey, MR.SzronBlunt, "Szronnica: obrażenia obuchowe w środku wybuchu.", 0f, 200f);
            s_szronRadiusCfg = F(MR.SzronRadiusKey, MR.SzronRadius, "Szronnica: promień wybuchu (m).", 0.5f, 12f);
            s_szronCdCfg = F(Rules.SzronCdKey, Rules.SzronInterval, "Szronnica: odstęp między strzałami (s).", 0.2f, 5f);
            s_szronHeatCfg = F(MR.SzronHeatKey, MR.SzronHeat, "Szronnica: żar (Y/s przepływu) za strzał.", 0f, 16f);
            s_szronHoldCfg = F(MR.SzronHoldKey, MR.SzronHoldSec, "Szronnica: przystanek zwykłych stworów (s).", 0f, 10f);
            s_szronSlowCfg = F(MR.SzronSlowKey, MR.SzronSlowSec, "Szronnica: spowolnienie (s).", 0f, 30f);
            s_szronDecayCfg = F(MR.SzronDecayKey, MR.SzronDecay, "Szronnica: opadanie żaru (Y/s na sekundę).", 0.1f, 16f);

            s_tarczaUpkeepCfg = F(MR.TarczaUpkeepKey, MR.TarczaUpkeep, "Tarcza Thurisaz: utrzymanie ściany (Y/s).", 0f, 16f);
            s_tarczaRampCfg = F(MR.TarczaRampKey, MR.TarczaRamp, "Tarcza Thurisaz: przyrost utrzymania na sekundę trzymania (Y/s).", 0f, 8f);
            s_tarczaWidthCfg = F(MR.TarczaWidthKey, MR.TarczaWidth, "Tarcza Thurisaz: szerokość ściany (m).", 1f, 8f);
            s_tarczaHeightCfg = F(MR.TarczaHeightKey, MR.TarczaHeight, "Tarcza Thurisaz: wysokość ściany (m).", 1f, 6f);
            s_tarczaOffsetCfg = F(Rules.TarczaOffsetKey, Rules.TarczaOffset, "Tarcza Thurisaz: odległość ściany przed graczem (m).", 0.5f, 6f);
            s_tarczaDpsCfg = F(MR.TarczaDpsKey, MR.TarczaDps, "Tarcza Thurisaz: obrażenia wrogów w ścianie na tyk (poziom 1).", 0f, 100f);
            s_tarczaResidCfg = F(MR.TarczaResidKey, MR.TarczaResidual, "Tarcza Thurisaz: żar po opadnięciu ściany (Y/s).", 0f, 16f);
            s_tarczaResidSecCfg = F(MR.TarczaResidSecKey, MR.TarczaResidualSec, "Tarcza Thurisaz: jak długo trzyma się żar po opadnięciu (s).", 0f, 60f);

            s_rojDmgCfg = F(MR.RojDmgKey, MR.RojDamage, "Rój: obrażenia przebicia jednej igły (poziom 1).", 0f, 100f);
            s_rojDecayCfg = F(MR.RojDecayKey, MR.RojDecay, "Rój: opadanie żaru (Y/s na sekundę).", 0.1f, 16f);
            s_gromHeatCfg = F(MR.GromHeatKey, MR.GromHeat, "Gromnica: żar wiązki (Y/s przepływu).", 0f, 16f);
            s_gromDecayCfg = F(MR.GromDecayKey, MR.GromDecay, "Gromnica: opadanie żaru (Y/s na sekundę).", 0.1f, 16f);

            // Odczucie strzału: lokalne, nie z serwera.
            s_odrzutKameraCfg = F(Rules.OdrzutKameraKey, Rules.OdrzutKamera, "Odrzut kamery (mnożnik, 0 = wyłączony).", 0f, 3f, false);
            s_odrzutZadloCfg = F(Rules.OdrzutZadloKey, Rules.OdrzutZadlo, "Odrzut Żądła (mnożnik).", 0f, 3f, false);
            s_odrzutSzronCfg = F(Rules.OdrzutSzronKey, Rules.OdrzutSzron, "Odrzut Szronnicy (mnożnik).", 0f, 3f, false);
            s_odrzutRojCfg = F(Rules.OdrzutRojKey, Rules.OdrzutRoj, "Odrzut Roju (mnożnik).", 0f, 3f, false);
            s_odrzutGromCfg = F(Rules.OdrzutGromKey, Rules.OdrzutGrom, "Odrzut Gromnicy (mnożnik).", 0f, 3f, false);
            s_odrzutPchniecieCfg = F(Rules.OdrzutPchniecieKey, Rules.OdrzutPchniecie, "Pchnięcie strzelca przy strzale (mnożnik).", 0f, 3f, false);
            s_dzwiekiCfg = F(Rules.DzwiekiGlosnoscKey, Rules.DzwiekiGlosnosc, "Głośność dźwięków broni inżyniera (mnożnik).", 0f, 2f, false);

            s_gasDmgCfg = F(Rules.TarczaGasniecieDmgKey, Rules.ExpiryDamage, "Tarcza Thurisaz: obrażenia przy gaśnięciu ściany.", 0f, 100f);
            s_gasPushCfg = F(Rules.TarczaGasnieciePushKey, Rules.ExpiryPush, "Tarcza Thurisaz: odepchnięcie przy gaśnięciu ściany.", 0f, 200f);
            s_gasRadCfg = F(Rules.TarczaGasniecieRadKey, Rules.ExpiryRadiusDefault, "Tarcza Thurisaz: promień gaśnięcia (m; poniżej 0,5 = z rozmiaru ściany).", 0f, 10f);
        }

        private static float V(ConfigEntry<float> e, float def) { return e != null ? e.Value : def; }

        internal static float ZadloPierce => V(s_zadloPierceCfg, MR.ZadloPierceV2);
        internal static float ZadloFire => V(s_zadloFireCfg, MR.ZadloFireV2);
        /// <summary>Whole sting damage when it is fired as a plain pierce bolt (audit test).</summary>
        internal static float ZadloDmg => ZadloPierce + ZadloFire;
        internal static float ZadloRps => Mathf.Clamp(V(s_zadloRpsCfg, Rules.ZadloRps), Rules.ZadloRpsMin, Rules.ZadloRpsMax);
        internal static float ZadloHeat => V(s_zadloHeatCfg, MR.ZadloHeat);
        internal static float ZadloDecay => V(s_zadloDecayCfg, MR.ZadloDecay);

        internal static float SzronFrost => V(s_szronFrostCfg, MR.SzronFrost);
        internal static float SzronBlunt => V(s_szronBluntCfg, MR.SzronBlunt);
        internal static float SzronRadius => V(s_szronRadiusCfg, MR.SzronRadius);
        internal static float SzronCd => V(s_szronCdCfg, Rules.SzronInterval);
        internal static float SzronHeat => V(s_szronHeatCfg, MR.SzronHeat);
        internal static float SzronHoldSec => V(s_szronHoldCfg, MR.SzronHoldSec);
        internal static float SzronSlowSec => V(s_szronSlowCfg, MR.SzronSlowSec);
        internal static float SzronDecay => V(s_szronDecayCfg, MR.SzronDecay);

        internal static float TarczaUpkeep => V(s_tarczaUpkeepCfg, MR.TarczaUpkeep);
        internal static float TarczaRamp => V(s_tarczaRampCfg, MR.TarczaRamp);
        internal static float TarczaWidth => V(s_tarczaWidthCfg, MR.TarczaWidth);
        internal static float TarczaHeight => V(s_tarczaHeightCfg, MR.TarczaHeight);
        internal static float TarczaOffset => V(s_tarczaOffsetCfg, Rules.TarczaOffset);
        internal static float TarczaDps => V(s_tarczaDpsCfg, MR.TarczaDps);
        internal static float TarczaResid => V(s_tarczaResidCfg, MR.TarczaResidual);
        internal static float TarczaResidSec => V(s_tarczaResidSecCfg, MR.TarczaResidualSec);

        internal static float RojDmg => V(s_rojDmgCfg, MR.RojDamage);
        internal static float RojDecay => V(s_rojDecayCfg, MR.RojDecay);
        internal static float GromHeat => V(s_gromHeatCfg, MR.GromHeat);
        internal static float GromDecay => V(s_gromDecayCfg, MR.GromDecay);

        internal static float OdrzutKamera => V(s_odrzutKameraCfg, Rules.OdrzutKamera);
        internal static float OdrzutZadlo => V(s_odrzutZadloCfg, Rules.OdrzutZadlo);
        internal static float OdrzutSzron => V(s_odrzutSzronCfg, Rules.OdrzutSzron);
        internal static float OdrzutRoj => V(s_odrzutRojCfg, Rules.OdrzutRoj);
        internal static float OdrzutGrom => V(s_odrzutGromCfg, Rules.OdrzutGrom);
        internal static float OdrzutPchniecie => V(s_odrzutPchniecieCfg, Rules.OdrzutPchniecie);
        internal static float DzwiekiGlosnosc => V(s_dzwiekiCfg, Rules.DzwiekiGlosnosc);

        internal static float TarczaGasniecieObrazenia => V(s_gasDmgCfg, Rules.ExpiryDamage);
        internal static float TarczaGasniecieOdpychanie => V(s_gasPushCfg, Rules.ExpiryPush);
        internal static float TarczaGasnieciePromien => V(s_gasRadCfg, Rules.ExpiryRadiusDefault);

        /// <summary>Recipes applied by the last ApplyRecipes978 pass (read by the self-tests).</summary>
        internal static int Applied978;

        // ============ sieć ============

        private const string RpcShot = "MR_Eng946Shot";
        private const string RpcGrom = "MR_Eng946Grom";
        private const string ZdoWall = "mr_eng946_wall";
        private static ZRoutedRpc s_rpcInst;
        private static bool s_station, s_items, s_sync978;

        // ============ wejście ============

        private static bool s_fire, s_block, s_secondary, s_mlotSec, s_wasFire;

        /// <summary>Set by the in-world tests to hold fire, block or the hammer's charge without a player's input.</summary>
        internal static bool TestFireHeld, TestBlockHeld, TestMlotSec;

        /// <summary>Fire held this frame, by the player or by a test (the aiming arm reads it).</summary>
        internal static bool AimFireHeld => s_fire || TestFireHeld;

        /// <summary>Secondary attack held this frame (spear recall and holster read it).</summary>
        internal static bool SecondaryHeld => s_secondary;

        /// <summary>
        /// Reads the attack, secondary attack and block buttons once a frame for the local player;
        /// nothing is held while text is typed or a panel takes the input.
        /// </summary>
        private static void TickInput()
        {
            Player p = Player.m_localPlayer;
            bool free = p != null && !MagiaHotkeyGate.Typing;
            try { if (free) free = MagiaCasterKit.TakesInput(p); }
            catch (Exception ex) { MagiaLog.Site("Engineer946.Input", ex); free = false; }
            if (!free)
            {
                s_fire = s_block = s_secondary = s_mlotSec = false;
                return;
            }
            s_fire = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack");
            s_secondary = ZInput.GetButton("SecondaryAttack") || ZInput.GetButton("JoySecondaryAttack");
            s_block = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
            // The hammer charges its special swing while the attack button (LMB) is held; a short
            // press stays an ordinary blow (Eng958Mlot).
            s_mlotSec = s_fire;
        }

        /// <summary>
        /// The kind of an engineer weapon by its prefab: 1 Żądło, 2 Szronnica, 3 Tarcza, 4 Rój,
        /// 5 Gromnica, 6 Młot, 7 Włócznia, 8 Macka, 9 Dzwon; 0 for anything else.
        /// </summary>
        internal static int KindOf(ItemDrop.ItemData it)
        {
            if (it == null || it.m_dropPrefab == null) return 0;
            string prefab = it.m_dropPrefab.name;
            int k = KindOfPrefab956(prefab);
            if (k != 0) return k;
            if (prefab == "MR_WloczniaPrzyzwana") return 7;
            if (prefab == "MR_MackaBicz") return 8;
            if (prefab == "MR_PrzekletyDzwon") return 9;
            return 0;
        }

        /// <summary>Shows a message in the corner of the screen, at most one every 1.5 s.</summary>
        internal static void Msg(string pl, string en)
        {
            if (Time.time - s_msgAt < 1.5f) return;
            s_msgAt = Time.time;
            try
            {
                Player p = Player.m_localPlayer;
                if (p != null) p.Message(MessageHud.MessageType.TopLeft, MagiaLang.En ? en : pl);
            }
            catch (Exception ex) { MagiaLog.Site("Engineer946.Msg", ex); }
        }

        // ============ żar i strzały ============

        private static float s_heatZ, s_heatS, s_heatR, s_heatT, s_heatG;
        private static float s_nextZ, s_nextS, s_nextR, s_nextG;
        private static bool s_pendingZ, s_pendingS;
        private static bool s_rojOn;
        private static int s_rojCount, s_rojLeft, s_lastSalvo;
        private static float s_rojFrom, s_rojNext;
        private static bool s_gromOn, s_gromCommit;
        private static float s_gromCharge, s_gromFrom, s_gromTickAt;
        private static FieldInfo s_leftSlot, s_rightSlot;

        /// <summary>At most this many bolts fly at once; AdmitBolt refuses the rest.</summary>
        internal const int MaxBolts = 24;
        private static int s_bolts;

        /// <summary>Takes a slot for a new bolt; false when MaxBolts are already in flight.</summary>
        internal static bool AdmitBolt()
        {
            if (s_bolts >= MaxBolts) return false;
            s_bolts++;
            return true;
        }

        /// <summary>Returns a bolt's slot; every admitted bolt calls it once.</summary>
        internal static void ReleaseBolt()
        {
            if (s_bolts > 0) s_bolts--;
        }

        // Ostatni strzał i ostatnia uwaga o świecie – dla testów w świecie.
        internal static Vector3 TestLastMuzzle, TestLastDir, TestLastAim;
        internal static int TestWorldHitsAtShot;
        internal static string TestLastWorldNote = "";
        internal static int TestGromChars, TestGromWorld;
        /// <summary>Enemies burned by the raised wall (WallPulse), counted for the tests.</summary>
        internal static int TestWallHits;

        /// <summary>
        /// Deals one hit of the engineer's weapons to a character the attacker may harm: the given
        /// damage types, pushed along dir.
        /// </summary>
        internal static void Hit(Character ch, Character atk, float pierce, float frost, float blunt,
            float lightning, float fire, Vector3 dir, float push)
        {
            if (ch == null || !MayHarm(ch, atk)) return;
            try
            {
                HitData h = new HitData();
                h.m_damage.m_pierce = Mathf.Max(0f, pierce);
                h.m_damage.m_frost = Mathf.Max(0f, frost);
                h.m_damage.m_blunt = Mathf.Max(0f, blunt);
                h.m_damage.m_lightning = Mathf.Max(0f, lightning);
                h.m_damage.m_fire = Mathf.Max(0f, fire);
                h.m_point = ch.GetCenterPoint();
                h.m_dir = dir.sqrMagnitude > 1e-8f ? dir.normalized : Vector3.forward;
                h.m_pushForce = Mathf.Max(0f, push);
                h.m_hitType = HitData.HitType.PlayerHit;
                if (atk != null) h.SetAttacker(atk);
                ch.Damage(h);
                try { MagiaBronie4113.NoteGrom(pierce, frost, blunt, lightning, fire); }
                catch (Exception ex) { MagiaLog.Site("Engineer946.Notatka", ex); }
            }
            catch (Exception ex) { MagiaLog.Site("Engineer946.Hit", ex); }
        }

        /// <summary>The beam's hit: lightning only.</summary>
        internal static void Hit(Character ch, Character atk, float pierce, float frost, float blunt,
            float lightning, Vector3 dir, float push)
        {
            Hit(ch, atk, pierce, frost, blunt, lightning, 0f, dir, push);
        }

        /// <summary>
        /// One burn of the raised wall: the quality-scaled damage split into pierce and slash, a
        /// small push away from the caster.
        /// </summary>
        private static void HitWall(Character c, Player p, float dmg, Vector3 dir, Vector3 point)
        {
            if (c == null || dmg <= 0f) return;
            try
            {
                HitData h = new HitData();
                h.m_damage.m_pierce = dmg * Rules.TarczaPierceFrac;
                h.m_damage.m_slash = dmg * Rules.TarczaSlashFrac;
                h.m_point = point;
                h.m_dir = dir.sqrMagnitude > 1e-8f ? dir.normalized : Vector3.forward;
                h.m_pushForce = 10f;
                h.m_hitType = HitData.HitType.PlayerHit;
                if (p != null) h.SetAttacker(p);
                c.Damage(h);
                TestWallHits++;
            }
            catch (Exception ex) { MagiaLog.Site("Engineer946.HitWall", ex); }
        }

        /// <summary>
        /// Szronnica's frost: every target is slowed (the game's Frost effect); ordinary creatures
        /// (not bosses, not players) are also stopped by a stagger.
        /// </summary>
        internal static void ApplyFrost(Character ch, Character atk)
        {
            if (ch == null) return;
            try
            {
                if (ch.IsDead() || SzronSlowSec <= 0f) return;
                SEMan se = ch.GetSEMan();
                if (se != null) se.AddStatusEffect("Frost".GetStableHashCode(), true, 0, 0f);
                if (SzronHoldSec > 0f && MR.FullFreeze(ch.IsBoss(), ch.IsPlayer()))
                {
                    Vector3 away = atk != null ? ch.transform.position - atk.transform.position : Vector3.zero;
                    ch.Stagger(away);
                }
            }
            catch (Exception ex) { MagiaLog.Site("Engineer946.Frost", ex); }
        }

        // ============ ściana Tarczy ============

        private static bool s_wallOn;
        private static float s_wallHeld, s_wallTick, s_residUntil;
        private static Vector3 s_wallGround;
        private static RuneOfThurisaz.ThurisazWallFx s_wallFx;

        /// <summary>The shield's runes glow while its wall stands.</summary>
        internal static bool ShieldLit => s_wallOn;

        // ============ kowadło: stałe bryły ============

        /// <summary>Scale of the game's anvil on the pedestal, and the height its stock mesh is trimmed to.</summary>
        private const float AnvilScale = 0.62f;
        /// <summary>Height of the stone pedestal under the anvil (m).</summary>
        private const float PedestalH = 0.32f;
        /// <summary>Height of the anvil's face; the collider's centre sits there too.</summary>
        private const float GoldFaceY = 0.52f;
        /// <summary>Forward end (z) of the gold field on the face.</summary>
        private const float GoldFaceZ1 = 0.27f;
        /// <summary>Centre (z) of the gold rune ring on the face, and its radius.</summary>
        private const float GoldCz = -0.108f;
        private const float GoldRingR = 0.105f;
        /// <summary>Half-width (x) the wide crossbow stock is cut to.</summary>
        private const float StockMaxX = 0.2f;

        /// <summary>
        /// Seats a visual on the pedestal: moves it up or down so the lowest point of its renderers
        /// is at height y of its parent.
        /// </summary>
        private static void SitOnFeet(GameObject go, float y)
        {
            if (go == null) return;
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            bool any = false;
            float minY = float.MaxValue;
            foreach (Renderer r in rs)
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                minY = Mathf.Min(minY, r.bounds.min.y);
                any = true;
            }
            if (!any) return;
            Transform parent = go.transform.parent;
            float want = parent != null ? parent.TransformPoint(new Vector3(0f, y, 0f)).y : y;
            go.transform.position += Vector3.up * (want - minY);
        }

        /// <summary>
        /// Bakes the gold inlay into the anvil's own meshes as vertex colours: the gold ring with
        /// its eight rune spokes shines gold, its rim is a dark groove, the rest is warm metal.
        /// </summary>
        internal static void BakeAnvilGold(GameObject root)
        {
            if (root == null) return;
            var segs = new List<GoldSeg>();
            for (int i = 0; i < GoldRingRunes.Length; i++)
            {
                float a = i * Mathf.PI * 2f / GoldRingRunes.Length;
                Vector3 dirA = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                segs.Add(new GoldSeg
                {
                    A = new Vector3(0f, GoldFaceY, GoldCz) + dirA * (GoldRingR * 0.45f),
                    B = new Vector3(0f, GoldFaceY, GoldCz) + dirA * (GoldRingR * 0.9f),
                    T0 = 0.004f, T1 = 0.006f, F0 = 0f, F1 = 1f,
                });
            }
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                if (mf.gameObject.name != null && mf.gameObject.name.StartsWith("MR946", StringComparison.Ordinal)) continue;
                try
                {
                    Mesh src = mf.sharedMesh;
                    Vector3[] v = src.vertices;
                    if (v == null || v.Length == 0) continue;
                    var cols = new Color[v.Length];
                    for (int i = 0; i < v.Length; i++)
                    {
                        // The field is measured in the anvil root's space, where the face lies.
                        Vector3 p = root.transform.InverseTransformPoint(mf.transform.TransformPoint(v[i]));
                        EvalField(p, segs, 1f, out float core, out float lip, out float flow);
                        Color c = WarmMetal(p);
                        c = Color.Lerp(c, GoldGroove, lip);
                        c = Color.Lerp(c, Color.Lerp(GoldCol, GoldHot, flow * 0.5f), core);
                        cols[i] = c;
                    }
                    Mesh m = UnityEngine.Object.Instantiate(src);
                    m.name = src.name + "_MR946Zloto";
                    m.colors = cols;
                    mf.sharedMesh = m;
                }
                catch (Exception ex) { MagiaLog.Site("Engineer946.BakeGold", ex); }
            }
        }

        // ============ pamięć podręczna brył, tekstur i materiałów ============

        private static Material[] s_mats;
        private static Material s_energyMat, s_stoneMat, s_inlayMat, s_mat956;
        private static Mesh s_quad, s_pedestal, s_hoopWeapon, s_hoopStrike, s_ironRing, s_ironBox, s_pipe,
            s_rivet, s_torus, s_wing;
        private static Texture2D s_veinTex;
        private static Texture s_copperTex;
        private static bool s_copperTried;
        private static Color32[] s_detG;
        private static int s_detW, s_detH;
        private static Texture2D s_alb956, s_nrm956, s_met956, s_emi956;
        private static bool s_atlasFailed956;

        // Młot na plecach: poza zdjęta z waniliowego młota, raz.
        private static bool s_mlotBackPose;
        private static Vector3 s_mlotBackLp;
        private static Quaternion s_mlotBackLr = Quaternion.identity;

        // Wyloty luf w przestrzeni modelu 956, wyliczone raz.
        private static bool s_mzReady;
        private static Vector3 s_mz1, s_mz2, s_mz4, s_mz5;
    }
}
