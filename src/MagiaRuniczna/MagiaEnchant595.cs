/*
 * Binds admin-only, server-synced percentages and reads them back as clamped fractions. It
 * registers a timed status effect and a Dagaz weapon callback, then patches Character damage
 * handling and WearNTear placement and loading through Harmony. When a marked hit reaches the
 * target's owner, the owner writes an expiry time into the target's ZDO. DawnMarked reads that
 * time both for the damage bonus in DawnAdd and for the glow that Frame refreshes on every marked
 * creature. The remaining patches soften incoming hits on the local player and store a durability
 * multiplier that Awake reapplies. Getters fall back to defaults until Bind has run, so Register
 * should come after it.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaEnchant595
    {
        // config (grupa 12, synchronizowane z serwera)
        internal static ConfigEntry<float> DawnBonusCfg, DawnBossCfg, DawnSecCfg;
        internal static ConfigEntry<float> HuntCfg, HarvestCfg, BuildCfg, FireCfg;

        // liczniki
        internal static int DawnHits, DawnMarks, BuilderSaved, BuiltStrong, FireCutHits, LavaCutHits, CreaturesHealed;
        /// <summary>
        /// Holds the result of the latest DawnAdd call, including zero when no bonus applied.
        /// </summary>
        internal static float LastDawnAdd;
        /// <summary>
        /// Time of the next allowed scan in Frame; it starts at zero, so the first call always
        /// scans.
        /// </summary>
        private static float s_scanAt;

        /// <summary>
        /// Turns a percent entry into a fraction clamped to 0..1, so 15 gives 0.15 and 150 gives
        /// 1.0; a missing entry yields the given default.
        /// </summary>
        private static float Pct(ConfigEntry<float> c, float def)
        { return c == null ? def : Mathf.Clamp(c.Value, 0f, 100f) / 100f; }

        internal static float DawnBonus => Pct(DawnBonusCfg, 0.15f);
        internal static float DawnBoss => Pct(DawnBossCfg, 0.05f);
        /// <summary>
        /// Seconds are clamped on their own scale of 1..60 rather than through Pct, so 0 becomes 1
        /// and 90 becomes 60.
        /// </summary>
        internal static float DawnSec => DawnSecCfg == null ? 10f : Mathf.Clamp(DawnSecCfg.Value, 1f, 60f);
        internal static float HuntChance => Pct(HuntCfg, 0.35f);
        internal static float HarvestChance => Pct(HarvestCfg, 0.25f);
        internal static float BuildShare => Pct(BuildCfg, 0.20f);
        internal static float FireCut => Pct(FireCfg, 0.70f);
        internal static float LavaCut => Pct(LavaCfg, 0.70f);

        internal static void Bind(ConfigFile cfg)
        {
            const string s = "12 - Zaklinanie (synchronizowane z serwera)";
            // Shared description factory that gives every percent entry a 0..100 range and
            // admin-only editing; the seconds entry below builds its own description because its
            // range differs.
            Func<string, ConfigDescription> D = (string t) => new ConfigDescription(t,
                new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { IsAdminOnly = true });
            DawnBonusCfg = cfg.Bind(s, "DagazBronBrzaskProcentV1", 15.000001f, D("0.40.595 (Telnoza 21:31): broń Dagaz – Brzask. O ile procent więcej obrażeń od KAŻDEJ zaklętej broni każdego gracza dostaje cel trafiony bronią Dagaz (sumuje się z Ansuz, Mannaz i premiami broni). Domyślnie 15. Zastępuje Świt (przewracanie)."));
            DawnBossCfg = cfg.Bind(s, "DagazBronBrzaskBossProcentV1", 5f, D("0.40.595: broń Dagaz – Brzask na bossie (procent). Domyślnie 5."));
            DawnSecCfg = cfg.Bind(s, "DagazBronBrzaskSekundyV1", 10f, new ConfigDescription("0.40.595: broń Dagaz – ile sekund od ostatniego ciosu bronią Dagaz trwa Brzask na celu. Domyślnie 10.", new AcceptableValueRange<float>(1f, 60f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            HuntCfg = cfg.Bind(s, "JeraBronLowySzansaProcentV1", 35f, D("0.40.595 (Telnoza 21:31): broń Jera – Łowy. Szansa (procent) na +1 łup (mięso albo skóra) ze zwierzęcia zabitego tą bronią; nigdy boss. Domyślnie 35. Zastępuje Żniwa."));
            HarvestCfg = cfg.Bind(s, "JeraNarzedziePlonSzansaProcentV1", 25f, D("0.40.595: narzędzie Jera (kosa, motyka) – Plon. Szansa (procent) na +1 sztukę przy zbiorze roślin. Domyślnie 25 (dawniej broń Jera – Żniwa)."));
            BuildCfg = cfg.Bind(s, "IngwazZbrojaWytrzymaloscProcentV1", 20f, D("0.40.595 (Telnoza 21:32): zbroja Ingwaz – Budowniczy. O ile procent więcej wytrzymałości mają części postawione w tej zbroi. Domyślnie 20. Spadające drzewo i walące się budowle nie ranią."));
            FireCfg = cfg.Bind(s, "KenazZbrojaOgienProcentV1", 70f, D("0.40.595 (Telnoza 21:32): zbroja Kenaz – Żar. O ile procent mniej obrażeń od ognia (także podpalenia). Domyślnie 70 (było 50 jako odporność gry)."));
            LavaCfg = cfg.Bind(s, "KenazZbrojaLawaProcentV1", 70f, D("0.40.595: zbroja Kenaz – Żar. O ile procent mniej obrażeń od lawy i wrzącej wody Popielnych Ziem. Domyślnie 70."));
        }

        // ---------------------------------------------------------------- statusy/znaki
        internal sealed class SE_Dawn : StatusEffect { }
        internal static readonly int DawnHash = "MR_Brzask".GetStableHashCode();
        internal static ConfigEntry<float> LavaCfg;

        internal static void Register()
        {
            try
            {
                // The lifetime is read from DawnSec once, here, so later config changes do not
                // alter the registered effect's ttl.
                var se = ScriptableObject.CreateInstance<SE_Dawn>();
                se.name = "MR_Brzask"; se.m_name = "Brzask"; se.m_tooltip = "Każda zaklęta broń zadaje więcej obrażeń.";
                se.m_ttl = DawnSec;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant595.Register", e); }
            // Sits outside the try, so the Dagaz callback is still registered when creating the
            // status effect throws; DawnMarks counts callback calls, not successful marks.
            MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Dagaz, (attacker, target, hit) =>
            {
                DawnMarks++;
                return MagiaEnchantEffects.MarkStatus(hit, DawnHash, true);
            });
        }

        internal static void Apply(Harmony h)
        {
            // One try wraps all four patches, so an exception on an early patch skips the later
            // ones; a method that cannot be found is skipped silently.
            try
            {
                var m = AccessTools.Method(typeof(Character), "RPC_Damage");
                if (m != null) h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaEnchant595), nameof(RpcPrefix)),
                                           postfix: new HarmonyMethod(typeof(MagiaEnchant595), nameof(RpcPostfix)));
                var a = AccessTools.Method(typeof(Character), "ApplyDamage");
                if (a != null) h.Patch(a, prefix: new HarmonyMethod(typeof(MagiaEnchant595), nameof(ApplyPrefix)));
                var ws = AccessTools.Method(typeof(WearNTear), "OnPlaced");
                if (ws != null) h.Patch(ws, postfix: new HarmonyMethod(typeof(MagiaEnchant595), nameof(PlacedPost)));
                var wa = AccessTools.Method(typeof(WearNTear), "Awake");
                if (wa != null) h.Patch(wa, postfix: new HarmonyMethod(typeof(MagiaEnchant595), nameof(WearAwakePost)));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant595.Apply", e); }
        }

        /// <summary>
        /// A target is marked while the expiry stored in its ZDO, default 0 for never marked,
        /// passes MagiaRules595.DawnMarked against the current network time; without a ZNet or a
        /// valid view it counts as unmarked.
        /// </summary>
        internal static bool DawnMarked(Character c)
        {
            if (c == null || ZNet.instance == null) return false;
            var nv = c.GetComponent<ZNetView>();
            return nv != null && nv.IsValid()
                && MagiaRules595.DawnMarked(nv.GetZDO().GetFloat("mr_dagaz_brzask_do", 0f), ZNet.instance.GetTimeSeconds());
        }

        internal static bool Enchanted(ItemDrop.ItemData w)
        { return w != null && MagiaEnchant.Scope(w) == 1 && MagiaEnchant.RuneOf(w) >= 0; }

        /// <summary>
        /// The bonus depends on mark, enchantment and boss status, with the normal and boss
        /// fractions (0.15 and 0.05 by default) passed in; DawnHits grows only when the result is
        /// positive.
        /// </summary>
        internal static float DawnAdd(Character target, ItemDrop.ItemData w)
        {
            float a = MagiaRules595.DawnAdd(DawnMarked(target), Enchanted(w), target != null && target.IsBoss(), DawnBonus, DawnBoss);
            LastDawnAdd = a;
            if (a > 0f) DawnHits++;
            return a;
        }

        // ---------------------------------------------------------------- Dagaz – Brzask (broń)
        private static void RpcPostfix(Character __instance, HitData hit)
        {
            try
            {
                // Runs after the damage RPC on whichever peer receives it, but only that
                // character's ZDO owner may write the mark, which keeps a single writer.
                if (__instance == null || hit == null || ZNet.instance == null) return;
                // Only hits carrying the Brzask status hash refresh the mark; other hits leave the
                // stored expiry untouched.
                if (hit.m_statusEffectHash != DawnHash) return;
                var nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                nv.GetZDO().Set("mr_dagaz_brzask_do", (float)MagiaRules595.DawnUntil(ZNet.instance.GetTimeSeconds(), DawnSec));
                // Restarts the visible status effect's timer when the target already has it, so it
                // lines up with the refreshed ZDO expiry.
                __instance.GetSEMan()?.GetStatusEffect(DawnHash)?.ResetTime();
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant595.RpcPostfix", e); }
        }

        internal static void Frame(float now)
        {
            // Throttles the scan to twice a second, and each glow lasts 0.8 s, so a still-marked
            // creature is re-shown before its ring expires.
            if (now < s_scanAt) return;
            s_scanAt = now + 0.5f;
            try
            {
                foreach (var c in Character.GetAllCharacters())
                {
                    // Players and dead characters get no glow.
                    if (c == null || c is Player || c.IsDead()) continue;
                    if (DawnMarked(c)) BrzaskGlow.Show(c, 0.8f);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant595.Frame", e); }
        }

        // ---------------------------------------------------------------- Ingwaz – Budowniczy
        private static bool Local(Character c)
        { return c != null && c == Player.m_localPlayer; }

        private static void RpcPrefix(Character __instance, HitData hit)
        {
            try
            {
                // Applies only to the local player while the BuilderSafe passive is active; other
                // characters' hits pass unchanged.
                if (hit == null || !Local(__instance) || !MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.BuilderSafe)) return;
                if (!MagiaRules595.BuilderBlocks((int)hit.m_hitType, hit.GetAttacker() != null)) return;
                // Replaces every damage type with a fresh zero struct and removes push and
                // stagger, so a blocked hit still arrives but does nothing.
                hit.m_damage = new HitData.DamageTypes();
                hit.m_pushForce = 0f; hit.m_staggerMultiplier = 0f;
                BuilderSaved++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant595.RpcPrefix", e); }
        }

        private static void ApplyPrefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || !Local(__instance)) return;
                if (!MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.FireRes))
                    return;
                // The lava and fire branches are exclusive: a lava-type hit gets the whole-hit cut
                // and never the separate fire cut.
                if (MagiaRules595.LavaHit((int)hit.m_hitType))
                {
                    // Zero-damage lava hits return early, so they do not count in LavaCutHits.
                    if (hit.GetTotalDamage() <= 0f) return;
                    // With the default 70 percent, LavaCut is 0.7, so Modify receives 0.3 and the
                    // hit's damage is scaled by that factor.
                    hit.m_damage.Modify(1f - LavaCut);
                    LavaCutHits++;
                }
                else if (hit.m_damage.m_fire > 0f)
                {
                    hit.m_damage.m_fire = MagiaRules595.Cut(hit.m_damage.m_fire, FireCut);
                    FireCutHits++;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant595.ApplyPrefix", e); }
        }

        // budowa z aktywnym Ingwaz ma więcej wytrzymałości (zapis w ZDO, Awake odtwarza po wczytaniu ze świata)
        private static void PlacedPost(WearNTear __instance)
        {
            try
            {
                if (__instance == null || !MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.BuildHp20)) return;
                var nv = __instance.GetComponent<ZNetView>();
                // Only the owner stores the multiplier, so the ZDO value has one writer.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                float m = MagiaRules595.BuildMul(BuildShare);
                // Skips multipliers that are effectively 1, for example when the share is set to
                // 0, so no ZDO key is written and the counter stays unchanged.
                if (m <= 1.0001f) return;
                nv.GetZDO().Set("mr_ingwaz_wytrzymalosc", m);
                __instance.m_health = MagiaRules595.BuildHealth(__instance.m_health, m);
                BuiltStrong++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant595.PlacedPost", e); }
        }

        // Awake odtwarza premię z ZDO zapisanego przy budowie
        private static void WearAwakePost(WearNTear __instance)
        {
            try
            {
                if (__instance == null) return;
                var nv = __instance.GetComponent<ZNetView>();
                var z = nv != null ? nv.GetZDO() : null;
                if (z == null) return;
                // Pieces built without the bonus have no key and read 1, which fails the threshold
                // and leaves health unchanged.
                float m = z.GetFloat("mr_ingwaz_wytrzymalosc", 1f);
                // Caps the stored multiplier at 2 before applying it on load.
                if (m > 1.0001f) __instance.m_health = MagiaRules595.BuildHealth(__instance.m_health, Mathf.Min(m, 2f));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant595.WearAwakePost", e); }
        }

        internal static bool BuilderNeed(Player p)
        {
            // Returns true only when the held item's skill is woodcutting or pickaxes, or when the
            // item carries a build piece list.
            var w = p != null ? ((Humanoid)p).GetCurrentWeapon() : null;
            if (w == null || w.m_shared == null) return false;
            var t = w.m_shared.m_skillType;
            return t == Skills.SkillType.WoodCutting || t == Skills.SkillType.Pickaxes || w.m_shared.m_buildPieces != null;
        }

        internal static bool HealTarget(Player caster, Character ch)
        {
            if (ch == null) return false;
            bool player = ch is Player;
            // Players are never treated as hostile; with no caster, every non-player counts as
            // hostile.
            bool hostile = !player && (caster == null || BaseAI.IsEnemy(caster, ch));
            return MagiaRules595.HealTarget(player, ch.IsDead(), hostile, ch.IsBoss());
        }
    }

    // Brzask: obracający się pierścień na wysokości piersi celu oznaczonego bronią Dagaz.
    internal class BrzaskGlow : MonoBehaviour
    {
        /// <summary>
        /// Time.time after which Update removes the ring and this component.
        /// </summary>
        private float _until;
        private Transform _anchor;
        private Material _mat;
        private float _seed;

        internal static void Show(Character ch, float seconds)
        {
            if (ch == null) return;
            // Reuses an existing component, so repeated calls extend one ring instead of stacking
            // new ones.
            var g = ch.GetComponent<BrzaskGlow>() ?? ch.gameObject.AddComponent<BrzaskGlow>();
            // The visible time never drops below 0.5 s, so Show(c, 0.1f) still gives half a
            // second.
            g._until = Time.time + Mathf.Max(0.5f, seconds);
            if (g._anchor == null) g.Build();
        }

        private void Build()
        {
            // A per-object phase offset makes rings on different creatures pulse out of step.
            _seed = transform.GetInstanceID() * 0.13f;
            float chest = 1.5f;
            var ch = GetComponent<Character>();
            // The chest height is the character's centre in local space plus 0.75; it stays 1.5
            // when there is no Character or the lookup throws.
            if (ch != null) try { chest = transform.InverseTransformPoint(ch.GetCenterPoint()).y + 0.75f; } catch (Exception e) { MagiaLog.Site("BrzaskGlow.Build", e); }
            var anchor = new GameObject("Brzask");
            anchor.transform.SetParent(transform, false);
            anchor.transform.localPosition = new Vector3(0f, chest, 0f);
            _anchor = anchor.transform;
            var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (sh != null) _mat = new Material(sh);
            // Eight bars spaced PI/4 radians (45 degrees) apart sit at radius 0.3, each turned by
            // its own angle, and all share one material.
            for (int i = 0; i < 8; i++)
            {
                var bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
                var col = bar.GetComponent<Collider>();
                // The collider is disabled at once because Destroy only takes effect at the end of
                // the frame, which keeps the bars from touching physics before then.
                if (col != null) { col.enabled = false; Destroy(col); }
                bar.transform.SetParent(_anchor, false);
                float ang = i * Mathf.PI * 0.25f;
                bar.transform.localPosition = new Vector3(Mathf.Cos(ang) * 0.3f, 0f, Mathf.Sin(ang) * 0.3f);
                bar.transform.localRotation = Quaternion.Euler(0f, -i * 45f, 0f);
                bar.transform.localScale = new Vector3(0.18f, 0.03f, 0.03f);
                var r = bar.GetComponent<MeshRenderer>();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                if (_mat != null) r.sharedMaterial = _mat;
            }
        }

        private void Update()
        {
            float left = _until - Time.time;
            if (left <= 0f || _anchor == null)
            {
                if (_anchor != null) Destroy(_anchor.gameObject);
                Destroy(this);
                return;
            }
            // Alpha fades over the last 0.3 seconds, so 0.15 s left gives fade 0.5; the pulse
            // itself swings between 0.25 and 0.85.
            float fade = Mathf.Clamp01(left / 0.3f);
            if (_mat != null)
                _mat.color = new Color(1f, 0.62f, 0.38f, (0.55f + 0.30f * Mathf.Sin(Time.time * 3f + _seed)) * fade);
            // The ring turns at 25 degrees per second around its own vertical axis.
            _anchor.Rotate(0f, 25f * Time.deltaTime, 0f, Space.Self);
        }

        /// <summary>
        /// The material was created with new Material, so it is destroyed here together with the
        /// component.
        /// </summary>
        private void OnDestroy() { if (_mat != null) Destroy(_mat); }
    }
}
