using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna {
internal static class MagiaEnchantWeapons {
  internal const float ThurisazChance = 0.20f;    // Thurisaz: chance to knock back
  internal const int   ThurisazWallLevel = 3;     // Thurisaz wall-push base level
  internal const float GeboShare = 0.15f;             // Gebo: eitr refunded per hit (% of dealt), capped
  internal const float GeboMax = 6f;
  internal const float WunjoStamina = 20f;            // Wunjo: stamina refund per hit
  internal const float BerkanoHeal = 15f;             // Berkano: lump heal on kill
  internal const float BerkanoRegen = 2f;             // Berkano: regen tick rate (/s)
  internal const float BerkanoRegenSeconds = 5f;      // Berkano: length of the regen buff
  internal const string BerkanoSE = "MR_OdnowaBerkano";
  internal const float RaidhoSpeed = 0.25f;       // Raidho: bonus when you sprint-hit
  internal const float RaidhoSeconds = 4f;
  internal const float RaidhoCooldown = 8f;
  internal const string RaidhoSE = "MR_Zryw";
  internal const float EihwazChance = 0.28f;      // Eihwaz: chance to root
  internal const float EihwazSeconds = 3f;        // Eihwaz: on a regular enemy
  internal const float EihwazBossSeconds = 0.7f;  // Eihwaz: capped against bosses
  internal const float EihwazCooldown = 8f;       // Eihwaz: per target
  internal const float LaguzChance = 0.20f;       // Laguz: gentler, no hard root
  internal const float EhwazRun = 2f;             // Ehwaz: forward time that arms the charge
  internal const float EhwazGrace = 1f;           // Ehwaz: coast on bad footing
  internal const float EhwazBonus = 0.15f;        // Ehwaz: damage on the hit after a charge
  internal const float MannazRadius = 15f;        // Mannaz: companions within this
  internal const float MannazPer = 0.10f;         // Mannaz: bonus per companion
  internal const float MannazMax = 0.30f;         // Mannaz: capped
  internal const float OthalaBonus = 0.25f;       // Othala: bonus against what it protects
  internal const float DagazChance = 0.20f;       // Dagaz: 1 in 5 heavy hits
  internal const float DagazStagger = 100f;       // Dagaz: turns it into a stagger
  internal const float ChainChance = 0.15f;       // Thurisaz→Laguz: chance the shock jumps on
  internal const float ChainRadius = 6f;          // how far that reaches
  internal const float ChainShare = 0.20f;        // share of the struck blow carried on
  internal const float ChainRoot = 1.5f;          // every affected target briefly loses control
  internal const float ChainCooldown = 6f;        // per target, so the exchange cannot stop
  internal const int   ChainTargets = 3;          // how many it may chain into
  internal const string ChainSE = "MR_Paraliz";
  internal const float IsazSlow = 0.30f;          // Isa Izu: the movement a hit leaves behind
  internal const float IsazSeconds = 3f;          // …and for how long
  internal const string IsazSE = "MR_Spowolnienie";
  internal const string EihwazSE = "MR_Korzen";
  internal const string EihwazBossSE = "MR_KorzenBoss";
  // Raidho: when the burst may fire again.
  private static float s_sprintReady;
  // Ehwaz: uninterrupted forward running arms the blow.
  private static float s_run;                      // forward seconds counted
  private static float s_stop;                     // seconds since the run broke (grace)

  // Custom status effects — the hit carries these by hash.
  internal static void AddRoot(string name, string label, float seconds) {
    // A move speed of -1 is what makes this slow a full root rather than a partial one.
    AddSlow(name, label, "Nie może się ruszyć.", seconds, -1f);
  }

  /// <summary>
  /// The name becomes the hash carried by HitData, so it has to match the string each *Hash field
  /// is built from.
  /// </summary>
  internal static void AddSlow(string name, string label, string tooltip, float seconds, float speed) {
    var se = ScriptableObject.CreateInstance<SE_Stats>();
    se.name = name;
    se.m_name = label;
    se.m_tooltip = tooltip;
    se.m_ttl = seconds;
    se.m_speedModifier = speed;
    ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
  }

  internal static void Register() {
    // A failure while building the status effects is logged and swallowed, so the hit and kill
    // handlers below are still registered.
    try {
    var se = ScriptableObject.CreateInstance<SE_Stats>();
    se.name = RaidhoSE;
    se.m_name = "Zryw";
    se.m_tooltip = "Biegniesz o 25% szybciej.";
    se.m_ttl = RaidhoSeconds;
    se.m_speedModifier = RaidhoSpeed;
    ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
    AddRoot(EihwazSE, "Korzeń", EihwazSeconds);
    AddRoot(EihwazBossSE, "Korzeń", EihwazBossSeconds);
    AddRoot(ChainSE, "Paraliż", ChainRoot);
    AddSlow(IsazSE, "Spowolnienie", "Porusza się o 30% wolniej.", IsazSeconds, -IsazSlow);
    // Berkano's regen: on top of the on-kill heal, the rune runs a buff.
    var odnowa = ScriptableObject.CreateInstance<SE_Stats>();
    odnowa.name = BerkanoSE;
    odnowa.m_name = "Odnowa Berkano";
    odnowa.m_tooltip = "2 zdrowia na sekundę.";
    odnowa.m_ttl = BerkanoRegenSeconds;
    odnowa.m_healthOverTime = TiwazWindow;
    odnowa.m_healthOverTimeDuration = BerkanoRegenSeconds;
    odnowa.m_healthOverTimeInterval = 1f;
    ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(odnowa, false));
    RuneOfAnsuz.AnsuzDrake.Register();
    } catch (Exception e) { MagiaLog.Site("MagiaEnchantWeapons.Register", e); }

    // Each handler returns true only when it actually changed something on the hit or the player.
    MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Gebo, GeboHit);
    MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Naudiz, NaudizHit);
    MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Eihwaz, (_p, t, h) =>
        RootLvl(h, t.GetInstanceID(),
            MagiaEnchantEffects.Roll(MagiaEnchantEffects.ForTarget(t, MagiaEnchantLevelFx.RootChance(MagiaEnchantLevels.LevelOf(MagiaEnchantEffects.Ctx)))),
            Time.time, t.IsBoss(), MagiaEnchantLevels.LevelOf(MagiaEnchantEffects.Ctx)));
    MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Shelter, (_p, t, h) =>
        Boost(h, InHome(_p.transform.position)
            ? MagiaRules593.StackMul(MagiaEnchantAnsuz.LastMarkAdd, MagiaEnchantEffects.ForTarget(t, OthalaBonus))
            : 1f));
    MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Tiwaz, (_p, t, h) => {
      return MagiaEnchantTiwazHaste.Hasted();
    });
    MagiaEnchantEffects.RegisterKill(MagiaRuneId.Berkano, (p, v) => {
      p.Heal(BerkanoHeal, true);
      if (p.GetSEMan() != null) {
        p.GetSEMan().AddStatusEffect(BerkanoHash, true, 0, 0f, (short)(-1));
      }
      return true;
    });
  }

  // The shared root: the rune's one status SE, with a cooldown per target.
  internal static bool Root(HitData hit, int target, bool rolled, float now, bool boss) {
    if (!rolled || hit == null) {
      return false;
    }
    // A hit carries one status hash; if another rune already set it, this one yields instead of
    // overwriting.
    if (hit.m_statusEffectHash != 0) {
      MagiaEnchantEffects.WarnStatusPriority();
      return false;
    }
    // The cooldown is taken only after the roll and the free-slot checks pass, so a miss never
    // burns a target's cooldown.
    if (!s_rootCd.Take(target, now)) {
      return false;
    }
    // Bosses get the short root.
    return MagiaEnchantEffects.MarkStatus(hit, boss ? EihwazBossHash : EihwazHash, true);
  }

  internal static bool RootLvl(HitData hit, int target, bool rolled, float now, bool boss, int level) {
    if (!rolled || hit == null) {
      return false;
    }
    // A hit carries one status hash; an earlier rune's effect is kept.
    if (hit.m_statusEffectHash != 0) {
      MagiaEnchantEffects.WarnStatusPriority();
      return false;
    }
    // The cooldown is only spent once the root is certain to be marked.
    if (!s_rootCd.Take(target, now)) {
      return false;
    }
    return MagiaEnchantEffects.MarkStatus(hit, MagiaEnchantLevelFx.RootHash(level, boss), true);
  }

  // Scale the hit's carried damage.
  internal static bool Boost(HitData hit, float mul) {
    // A multiplier of 1 or less leaves the hit alone and reports false; the small margin absorbs
    // float noise around 1.
    if (hit == null || mul <= 1.0001f) {
      return false;
    }
    hit.m_damage.Modify(mul);
    return true;
  }

  // Ehwaz: counts forward running time.
  // A break shorter than the grace keeps the charge, a longer one resets it.
  internal static float RunStep(float run, ref float stop, bool running, float dt) {
    // Example: with 1.5 s run, a 0.6 s break keeps 1.5 s; once the break passes 1 s the run drops
    // to 0. Running again clears the break counter.
    if (running) {
      stop = 0f;
      return run + dt;
    }
    stop += dt;
    return stop > EhwazGrace ? 0f : run;
  }

  internal static bool ChargeReady() {
    return s_run >= EhwazRun;
  }

  /// <summary>
  /// Consumes the whole charge, so the next armed blow needs another 2 s of running.
  /// </summary>
  private static bool ChargeUse() {
    s_run = 0f;
    return true;
  }

  // Called each frame: no patch on the hot path, one static timer.
  internal static void Frame(Player lp, float dt) {
    if (lp == null) {
      return;
    }
    // A squared speed above 1 means moving faster than 1 m/s; sprinting in place does not count.
    s_run = RunStep(s_run, ref s_stop, lp.IsRunning() && lp.GetVelocity().sqrMagnitude > 1f, dt);
  }
  // Gniew Tiwaza: only damage taken from another character counts.
  internal const float TiwazRevenge = 0.25f;
  internal const float TiwazWindow = 10f;             // seconds the grudge holds
  private static Character s_lastHurt;
  private static float s_lastHurtAt = -100f;

  internal static void Hurt(Character me, Character by) {
    // While reactions are running, damage is not recorded as a grudge.
    if (MagiaEnchantReactions.On) {
      return;
    }
    // Self-damage and dead attackers never become the grudge target.
    if (by != null && by != me && !by.IsDead()) {
      s_lastHurt = by;
      s_lastHurtAt = Time.time;
    }
  }

  // A counter-attack: remembers the attacker and the weapon that answers it.
  private static ItemDrop.ItemData s_counterWeapon;
  internal static void Counter(Character by, ItemDrop.ItemData weapon) {
    if (by != null && !by.IsDead()) {
      s_lastHurt = by;
      s_lastHurtAt = Time.time;
      s_counterWeapon = weapon;
    }
  }

  private static bool CounterHit(Character target, HitData hit) {
    // Boosts only when the weapon in context is the one recorded by Counter and the boost took
    // effect; the reset below makes it one-shot.
    if (s_counterWeapon != MagiaEnchantEffects.Ctx
        || !Boost(hit, RevengeMul(target, s_lastHurt, s_lastHurtAt, Time.time))) {
      return false;
    }
    s_lastHurt = null;
    s_counterWeapon = null;
    return true;
  }

  internal static float RevengeMul(Character target, Character lastHurt, float hurtAt, float now) {
    // The window is inclusive: a target hit exactly 10 s after it hurt the player still counts.
    return target != null && target == lastHurt && now - hurtAt <= TiwazWindow
        ? 1f + MagiaEnchantEffects.BossScale(target.IsBoss(), TiwazRevenge)
        : 1f;
  }

  // Mannaz+ (advanced): the whole party's rune in numbers.
  internal static float MannazBonus(int mates) {
    // Example: 2 mates give 0.20; 4 would give 0.40 but are capped at 0.30; a negative count gives
    // 0.
    return Mathf.Min(MannazMax, Mathf.Max(0, mates) * MannazPer);
  }

  private static int MatesNear(Player a) {
    int n = 0;
    foreach (Player q in Player.GetAllPlayers()) {
      if (q != null && q != a && !q.IsDead()
          && (q.transform.position - a.transform.position).sqrMagnitude <= MannazRadius * MannazRadius) {
        n++; // 15 m around the player
      }
    }
    return n;
  }

  // Othala+ (advanced): the protected — a warded area or the player's own area.
  private static List<PrivateArea> s_wards;
  private static MethodInfo s_wardOn;
  private static MethodInfo s_wardMine;

  internal static bool InHome(Vector3 pos) {
    // The base-area check comes first and needs no reflection.
    if (EffectArea.IsPointInsideArea(pos, EffectArea.Type.PlayerBase, 0f) != null) {
      return true;
    }
    try { // look the ward members up once
      // Lookups are cached; if the field is not found, s_wards stays null and the lookup runs
      // again next call.
      if (s_wards == null) {
        s_wards = AccessTools.StaticFieldRefAccess<List<PrivateArea>>(typeof(PrivateArea), "m_allAreas");
        s_wardOn = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
        s_wardMine = AccessTools.Method(typeof(PrivateArea), "HaveLocalAccess");
      }
      if (s_wards == null || s_wardOn == null || s_wardMine == null) {
        return false;
      }
      foreach (var w in s_wards) {
        // The distance is horizontal only, and the ward must be enabled and grant the local player
        // access.
        if (w != null && Utils.DistanceXZ(w.transform.position, pos) < w.m_radius
            && (bool)s_wardOn.Invoke(w, null) && (bool)s_wardMine.Invoke(w, null)) {
          return true;
        }
      }
    } catch (Exception e) { MagiaLog.Site("MagiaEnchantWeapons.InHome", e); }
    return false;
  }

  // Dagaz (advanced): turns a chance into a heavy blow — a stagger.
  internal static bool Stun(HitData hit, bool rolled) {
    if (hit == null || !rolled) {
      return false;
    }
    // Max keeps a larger stagger already set on the hit.
    hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, DagazStagger);
    return true;
  }

  // Thurisaz→Laguz: the shock jumps off the target onto nearby enemies.
  private static readonly MagiaEnchantEffects.PerTarget s_chainCd = new MagiaEnchantEffects.PerTarget(ChainCooldown);

  internal static float ChainDamage(float total) {
    // Example: a 50-damage blow passes 10 on; negative totals give 0.
    return Mathf.Max(0f, total) * ChainShare;
  }

  private static int Chain(Player a, Character t, HitData hit) {
    // The share of the struck blow.
    float share = ChainDamage(hit.GetTotalDamage());
    // Shares of 0.1 or less are not worth a jump; this also covers zero-damage hits.
    if (share <= 0.1f) {
      return 0;
    }
    int jumped = 0;
    float now = Time.time;
    foreach (var ch in Character.GetAllCharacters()) {
      if (jumped >= ChainTargets) {
        break; // a bounded number of jumps, not every foe in a square
      }
      // Only living, untamed non-player enemies of the attacker are eligible.
      if (ch == null || ch == t || ch is Player || ch.IsDead() || ch.IsTamed()
          || !BaseAI.IsEnemy(a, ch)) {
        continue;
      }
      // The radius is measured from the struck target, not from the player.
      if ((ch.transform.position - t.transform.position).sqrMagnitude > ChainRadius * ChainRadius) {
        continue;
      }
      // The cooldown is taken before the damage, so a shocked enemy cannot be chained again for 6
      // s even by a different blow.
      if (!s_chainCd.Take(ch.GetInstanceID(), now)) {
        continue;
      }
      // Every affected enemy is briefly put out of control:
      // a pure lightning shock carrying the brief root.
      var jump = new HitData {
        m_point = ch.GetCenterPoint(),
        m_dir = (ch.transform.position - t.transform.position).normalized,
        m_hitType = HitData.HitType.PlayerHit,
        m_statusEffectHash = ChainHash,
      };
      jump.m_damage.m_lightning = share;
      jump.SetAttacker(a);
      // The jump is dealt as a new hit, so it goes through the target's own resistances.
      ch.Damage(jump);
      jumped++;
    }
    return jumped;
  }

  // Thurisaz knockback = the level-3 attack knockback × the global wall boost,
  // read at apply time.
  internal static float KnockForce() {
    try {
      return RuneOfThurisaz.RuneOfThurisazPlugin.KnockForceFor(ThurisazWallLevel)
          * RuneOfThurisaz.RuneOfThurisazPlugin.WallPushMulValue();
    } catch (Exception e) {
      MagiaLog.Site("MagiaEnchantWeapons.KnockForce", e);
      // Zero makes Knock decline, so a failure here disables knockback instead of throwing in the
      // hit path.
      return 0f;
    }
  }

  // Thurisaz (stackable): maximise the engine knockback on the hit (HitData has no knockback field;
  // m_pushForce is its equivalent).
  internal static bool Knock(HitData hit, bool rolled, float force) {
    if (hit == null || !rolled || force <= 0f) {
      return false;
    }
    // Max never weakens a stronger push already on the hit.
    hit.m_pushForce = Mathf.Max(hit.m_pushForce, force);
    return true;
  }

  // Gebo: a share of what the hit *did after resistance* (a bare charge would run dry on a
  // powerful foe while weak ones refund for nothing), capped.
  internal static float GeboEitr(float dealt) {
    // Example: 20 dealt refunds 3; 60 dealt would be 9 and is capped at 6.
    return Mathf.Min(GeboMax, Mathf.Max(0f, dealt) * GeboShare);
  }

  private static bool GeboHit(Player a, Character t, HitData h) {
    float dealt = MagiaAmuletPassive.DealtAfter(h, t.GetDamageModifiers());
    float eitr = GeboEitr(dealt); // no chip = no refund
    if (eitr <= 0.01f) {
      return false;
    }
    // With the policy's Flow on, the refund feeds the other worn items; otherwise the plain inject.
    if (MagiaEnchantPolicy.On && MagiaEnchantPolicy.FlowMode) {
      // In flow mode the result counts only if something was actually fed.
      return MagiaEnchantPolicy.FeedOtherWorn(a, MagiaEnchantEffects.Ctx, eitr) > 0f;
    }
    MagiaEnergy.GainRaw(a, eitr);
    return true;
  }

  // Naudiz (stackable): steal part of the dealt damage back as health. Same live share the
  // wearable runs.
  private static bool NaudizHit(Player a, Character t, HitData h) {
    float heal = MagiaAmuletPassive.Steal(MagiaAmuletPassive.DealtAfter(h, t.GetDamageModifiers()));
    // Tiny heals are skipped and reported as no effect.
    if (heal <= 0.05f) {
      return false;
    }
    a.Heal(heal, true);
    return true;
  }

  /// <summary>
  /// Static initializers run before any method of the class, so Register can already use these
  /// hashes.
  /// </summary>
  internal static readonly int BerkanoHash = "MR_OdnowaBerkano".GetStableHashCode();
  internal static readonly int RaidhoHash = "MR_Zryw".GetStableHashCode();
  internal static readonly int ChainHash = ChainSE.GetStableHashCode();
  internal static readonly int IsazHash = IsazSE.GetStableHashCode();
  internal static readonly int EihwazHash = EihwazSE.GetStableHashCode();
  internal static readonly int EihwazBossHash = EihwazBossSE.GetStableHashCode();
  private static readonly MagiaEnchantEffects.PerTarget s_rootCd = new MagiaEnchantEffects.PerTarget(EihwazCooldown);

  // Raidho: a speed burst on a hit, never more than once per RaidhoCooldown.
  internal static bool SprintReady(float readyAt, float now) {
    return now >= readyAt;
  }

  private static bool Sprint(Player a) {
    SEMan m = a != null ? a.GetSEMan() : null;
    if (m == null || !SprintReady(s_sprintReady, Time.time)) {
      return false;
    }
    // The cooldown is set before applying the buff, so one hit can never fire it twice.
    s_sprintReady = Time.time + RaidhoCooldown;
    m.AddStatusEffect(RaidhoHash, true, 0, 0f, (short)(-1));
    return true;
  }

  private static bool SprintLvl(Player a, int level) {
    SEMan m = a != null ? a.GetSEMan() : null;
    if (m == null || !SprintReady(s_sprintReady, Time.time)) {
      return false;
    }
    // Shares the same cooldown as Sprint, so the levelled and plain bursts cannot both fire.
    s_sprintReady = Time.time + RaidhoCooldown;
    m.AddStatusEffect(MagiaEnchantLevelFx.DashHash(level), true, 0, 0f, (short)(-1));
    return true;
  }
}
}
