/*
 * Tracks timed form effects for each player and applies them to the world: camouflage, storms that
 * raise waves, and ice floes raised under players. The timers are stored in each player's ZDO as
 * absolute millisecond deadlines, so every client reads the same state. Tick runs every frame, and
 * every 0.2 seconds it rescans all players to rebuild the storm list and to create or destroy floe
 * objects. Harmony patches installed by Apply read the form and timers to change damage modifiers,
 * AI sight and hearing, water wave height and cold status effects.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RuneOfAnsuz {
  internal static class AnsuzEnvironment {
    private const string CamoKey = "ansuz_camo_until";
    private const string StormKey = "ansuz_storm_until";
    private const string IceKey = "ansuz_ice_until";
    private const string IcePos = "ansuz_ice_pos";
    /// <summary>
    /// Holds one spawned floe per player. An entry lives only while that player's ice timer is
    /// active and forms are enabled.
    /// </summary>
    private static readonly Dictionary<Player, Floe> Ice = new();
    /// <summary>
    /// Scratch list reused by each scan: it starts as every key in Ice, and the players left in it
    /// afterwards have their floes destroyed.
    /// </summary>
    private static readonly List<Player> Drop = new();
    /// <summary>
    /// Storm centres found by the last scan; both the per-frame storm-zone check and the Wave patch
    /// read them.
    /// </summary>
    private static readonly List<Vector3> Storms = new();
    /// <summary>
    /// Reflection fallbacks, used when TargetRefs fails to build a direct field accessor.
    /// </summary>
    private static readonly FieldInfo MonsterTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    private static readonly FieldInfo AnimalTarget = AccessTools.Field(typeof(AnimalAI), "m_target");
    /// <summary>
    /// Time.time after which the next full scan may run; StartIce resets it to 0 to force an
    /// immediate rescan.
    /// </summary>
    private static float _scan;

    internal static bool IsAsh(Vector3 position) {
      return Heightmap.FindBiome(position) == Heightmap.Biome.AshLands;
    }
    private static ZDO Zdo(Player p) { var v = p != null ? p.GetComponent<ZNetView>() : null; return v != null && v.IsValid() ? v.GetZDO() : null; }
    /// <summary>
    /// Returns a form index, or -1 when forms are off, the player is missing or dead, or no form is
    /// found. Checks run in a fixed priority order, so the first match wins.
    /// </summary>
    internal static int FormOf(Player p) {
      if (!AnsuzFormsConfig.On || p == null || p.IsDead()) return -1;
      // Lokalna forma ustawia sie bez czekania na wlasciciela ZDO.
      if (p == Player.m_localPlayer) {
        if (AnsuzExtraForm.LocalOn) { return AnsuzExtraForm.Form; }
        if (AnsuzWolf.LocalOn) return 1;
        if (AnsuzSerpent.LocalOn) return 2;
        if (AnsuzDrake.LocalOn) return 3;
        if (AnsuzFlight.LocalFlying) return 0;
      }
      var z = Zdo(p);
      if (z == null) return -1;
      if (z.GetBool("ansuz_wolf")) return 1;
      if (z.GetBool("ansuz_serpent")) return 2;
      if (z.GetBool("ansuz_drake")) return 3;
      // The extra form id is accepted only if AnsuzFormRules.Extra allows it; any other stored
      // value gives -1.
      if (z.GetBool(-184720331)) return 0;
      int extra = z.GetInt("ansuz_form_v1", -1);
      return AnsuzFormRules.Extra(extra) ? extra : -1;
    }
    private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
    /// <summary>
    /// Deadlines are milliseconds of network time. For example, at Now = 100 s a 12 s timer stores
    /// 112000, and the key stays active while Now * 1000 is below that. A missing ZDO reads as 0,
    /// which is never active.
    /// </summary>
    private static bool Active(Player p, string key) { return ZNet.instance != null && (Zdo(p)?.GetLong(key) ?? 0) > (long)(Now * 1000); }
    /// <summary>
    /// Writes only on the owning client; on other clients the call does nothing. A duration of 0 or
    /// less stores 0, which ends the effect at once.
    /// </summary>
    private static void Set(Player p, string key, float seconds) {
      var v = p != null ? p.GetComponent<ZNetView>() : null;
      if (v != null && v.IsValid() && v.IsOwner()) v.GetZDO().Set(key, seconds > 0 ? (long)((Now + seconds) * 1000) : 0L);
    }
    /// <summary>
    /// Camouflage counts only in form 4, so a running timer has no effect after the player changes
    /// form.
    /// </summary>
    internal static bool Camouflaged(Player p) { return FormOf(p) == 4 && Active(p, CamoKey); }
    internal static void StartCamouflage(Player p) { Set(p, CamoKey, 12f); }
    internal static void BreakCamouflage(Player p) { Set(p, CamoKey, 0f); }
    internal static void StartStorm(Player p) { Set(p, StormKey, 30f); }
    /// <summary>
    /// Records the floe position at the liquid surface plus 0.1. That position is written directly
    /// to the ZDO without an owner check, while the timer itself goes through Set.
    /// </summary>
    internal static void StartIce(Player p) {
      var zdo = Zdo(p); if (zdo == null) return;
      var wishedPosition = p.transform.position;
      wishedPosition.y = p.GetLiquidLevel() + 0.1f;
      zdo.Set(IcePos, wishedPosition);
      Set(p, IceKey, 30f); _scan = 0f;
    }
    private static bool s_refsTried;
    private static AccessTools.FieldRef<MonsterAI, Character> s_monsterTargetRef;
    private static AccessTools.FieldRef<AnimalAI, Character> s_animalTargetRef;
    /// <summary>
    /// Tries to build the fast field accessors once per session. On failure it logs the error and
    /// leaves the ref null, so TargetOf and ClearTarget fall back to FieldInfo.
    /// </summary>
    private static void TargetRefs() {
      if (s_refsTried) { return; }
      s_refsTried = true;
      try { s_monsterTargetRef = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature"); }
      catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("AnsuzEnvironment.TargetRefs#1", ex); s_monsterTargetRef = null; }
      try { s_animalTargetRef = AccessTools.FieldRefAccess<AnimalAI, Character>("m_target"); }
      catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("AnsuzEnvironment.TargetRefs#2", ex); s_animalTargetRef = null; }
    }
    private static Character TargetOf(BaseAI ai) {
      if (ai is MonsterAI monster) { return s_monsterTargetRef == null ? MonsterTarget?.GetValue(monster) as Character : s_monsterTargetRef(monster); }
      if (ai is AnimalAI animal) { return s_animalTargetRef == null ? AnimalTarget?.GetValue(animal) as Character : s_animalTargetRef(animal); }
      return null;
    }
    private static void ClearTarget(BaseAI ai) {
      if (ai is MonsterAI monster) {
        if (s_monsterTargetRef != null) { s_monsterTargetRef(monster) = null; } else { MonsterTarget?.SetValue(monster, null); }
      } else if (ai is AnimalAI animal) {
        if (s_animalTargetRef != null) { s_animalTargetRef(animal) = null; } else { AnimalTarget?.SetValue(animal, null); }
      }
    }
    /// <summary>
    /// Drops the AI's player target when that player is camouflaged, is in form 3 facing a
    /// Hatchling, or is in form 1 facing a kind AnsuzWolf.IsCalmKind accepts. It acts only on the
    /// AI's owning client, so the target change is made where that AI runs.
    /// </summary>
    internal static void CalmTarget(BaseAI ai) {
      if (ai == null) return;
      TargetRefs();
      if (!(TargetOf(ai) is Player p)) return;
      var zdo = ai.GetComponent<ZNetView>();
      if (zdo == null || !zdo.IsValid() || !zdo.IsOwner()) return;
      int form = FormOf(p);
      bool baby = form == 3 && Utils.GetPrefabName(ai.gameObject) == "Hatchling";
      bool calm = Camouflaged(p) || baby;
      if (form == 1 && AnsuzWolf.IsCalmKind(ai.GetComponent<Character>())) calm = true;
      if (!calm) return;
      ClearTarget(ai);
      AnsuzWolf.SetAlertedFalse(ai);
    }
    /// <summary>
    /// Runs every frame.
    /// </summary>
    internal static void Tick() {
      var local = Player.m_localPlayer;
      bool inside = false;
      if (local != null && !local.InInterior()) {
        // The 60 m storm-zone check runs every frame for the local player but uses the Storms list
        // from the last scan. Players inside an interior are never counted as in a storm.
        foreach (var s in Storms) if (Vector3.Distance(s, local.transform.position) < 60f) { inside = true; break; }
      }
      AnsuzStormLook.Tick(inside);
      if (Time.time < _scan) { return; }
      _scan = Time.time + 0.2f; Storms.Clear(); Drop.Clear();
      // Every existing floe is marked for removal, and players whose ice is still active are taken
      // off the list below.
      foreach (var item in Ice) Drop.Add(item.Key);
      if (AnsuzFormsConfig.On && ZNet.instance != null)
        foreach (var p in Player.GetAllPlayers()) {
          if (p == null || p.IsDead()) continue;
          AnsuzRock.Observe(p);
          // A storm only counts while its caster is in liquid and outside the Ash Lands.
          if (Active(p, StormKey) && p.InLiquid() && !IsAsh(p.transform.position)) Storms.Add(p.transform.position);
          if (Active(p, IceKey)) {
            Drop.Remove(p);
            // Zdo is non-null here, because Active returned true.
            Vector3 pos = Zdo(p).GetVec3(IcePos, p.transform.position);
            if (!Ice.TryGetValue(p, out var floe)) {
              Material mat = AnsuzSolidLook.Material("AnsuzLodKry", new Color(0.68f, 0.86f, 0.94f));
              // If no material is available, the player has already left Drop, so no floe is made
              // and the scan simply tries again next time.
              if (mat == null) continue;
              Mesh mesh = AnsuzSolidLook.FloeMesh();
              var go = new GameObject("AnsuzKra");
              go.layer = LayerMask.NameToLayer("static_solid");
              go.AddComponent<MeshFilter>().sharedMesh = mesh;
              go.AddComponent<MeshRenderer>().sharedMaterial = mat;
              var col = go.AddComponent<MeshCollider>();
              col.sharedMesh = mesh;
              col.convex = true;
              // The floe spawns 2 units below its target position; AnsuzFloeRise receives the
              // target.
              go.transform.position = pos - Vector3.up * 2f;
              go.AddComponent<AnsuzFloeRise>().Init(pos);
              floe = new Floe { Go = go, Mat = mat, Mesh = mesh, Pos = pos };
              Ice[p] = floe;
            }
            floe.Pos = pos;
          }
        }
      // Also removes every floe when forms are disabled or ZNet is gone, because then no player
      // was taken off Drop.
      foreach (var p in Drop) {
        var f = Ice[p]; if (f.Go != null) Object.Destroy(f.Go);
        if (f.Mat != null) Object.Destroy(f.Mat); if (f.Mesh != null) Object.Destroy(f.Mesh); Ice.Remove(p);
      }
    }
    private sealed class Floe { internal GameObject Go; internal Material Mat; internal Mesh Mesh; internal Vector3 Pos; }
    internal static void Apply(Harmony h) {
      h.Patch(AccessTools.Method(typeof(Character), "GetDamageModifiers"), postfix: new HarmonyMethod(typeof(AnsuzEnvironment), "Modifiers"));
      var seeMethod = AccessTools.Method(typeof(BaseAI), "CanSeeTarget", new[] { typeof(Character) });
      var hearMethod = AccessTools.Method(typeof(BaseAI), "CanHearTarget", new[] { typeof(Character) });
      if (seeMethod != null) { h.Patch(seeMethod, prefix: new HarmonyMethod(typeof(AnsuzEnvironment), "See")); }
      if (hearMethod != null) { h.Patch(hearMethod, prefix: new HarmonyMethod(typeof(AnsuzEnvironment), "See")); }
      var waterMethod = AccessTools.Method(typeof(WaterVolume), "GetWaterSurface");
      // Wave and Status are passed in the prefix slot of Patch.
      if (waterMethod != null) h.Patch(waterMethod, new HarmonyMethod(typeof(AnsuzEnvironment), "Wave"));
      var statusMethod = AccessTools.Method(typeof(SEMan), "Internal_AddStatusEffect");
      if (statusMethod != null) h.Patch(statusMethod, new HarmonyMethod(typeof(AnsuzEnvironment), "Status"));
    }
    /// <summary>
    /// Postfix on the computed modifiers. Forms 3 and 6 are made immune to frost and form 7 to
    /// fire. Form 5 turns any frost or fire value other than Immune or VeryResistant into
    /// Resistant.
    /// </summary>
    private static void Modifiers(Character __instance, ref HitData.DamageModifiers __result) {
      int f = FormOf(__instance as Player);
      if (f == 3 || f == 6) __result.m_frost = HitData.DamageModifier.Immune;
      if (f == 5) {
        if (__result.m_frost != HitData.DamageModifier.Immune && __result.m_frost != HitData.DamageModifier.VeryResistant) __result.m_frost = HitData.DamageModifier.Resistant;
        if (__result.m_fire != HitData.DamageModifier.Immune && __result.m_fire != HitData.DamageModifier.VeryResistant) __result.m_fire = HitData.DamageModifier.Resistant;
      }
      if (f == 7) __result.m_fire = HitData.DamageModifier.Immune;
    }
    /// <summary>
    /// Prefix shared by CanSeeTarget and CanHearTarget. Returning false skips the original method
    /// with __result set to false, so the AI neither sees nor hears a hidden player. Unlike
    /// CalmTarget, the Hatchling name match here ignores case.
    /// </summary>
    private static bool See(BaseAI __instance, Character target, ref bool __result) {
      int f = FormOf(target as Player);
      if (f < 0 || __instance == null) return true;
      bool camo = Camouflaged(target as Player);
      bool baby = f == 3 && string.Equals(Utils.GetPrefabName(__instance.gameObject), "Hatchling", System.StringComparison.OrdinalIgnoreCase);
      if (f == 1 && AnsuzWolf.IsCalmKind(__instance.GetComponent<Character>())) camo = true;
      if (!(camo || baby)) return true;
      __result = false;
      return false;
    }
    /// <summary>
    /// Prefix that blocks adding the freezing effect or the "Cold" effect to the local player in
    /// form 3 or 6. If there is no local player, FormOf gives -1 and the check stops before p is
    /// used.
    /// </summary>
    private static bool Status(SEMan __instance, int nameHash) {
      var p = Player.m_localPlayer; int f = FormOf(p);
      if ((f == 3 || f == 6) && p.GetSEMan() == __instance && (nameHash == SEMan.s_statusEffectFreezing || nameHash == "Cold".GetStableHashCode())) return false;
      return true;
    }
    /// <summary>
    /// Raises waveFactor near the first storm within 60 m: ×2 up to 40 m, then a linear fall to ×1
    /// at 60 m. For example, at d = 50 the factor is Lerp(2, 1, 0.5) = 1.5.
    /// </summary>
    private static void Wave(Vector3 point, ref float waveFactor) {
      if (!AnsuzFormsConfig.On) return;
      for (int i = 0; i < Storms.Count; i++) { float d = Vector3.Distance(point, Storms[i]); if (d < 60f) { waveFactor *= Mathf.Lerp(2f, 1f, Mathf.Clamp01((d - 40f) / 20f)); break; } }
    }
  }
}
