/*
 * Runs a thrown spear through flight, sticking, building charge and flying back to its owner, and
 * logs diagnostics for three weapon recipes. It also swings a bell's bowls on a damped pendulum
 * and holds players in a fixed throwing pose, shared with peers through a networked integer flag.
 * Another component passes an animation event on to the hit handler. The spear advances only when
 * something calls Step with the owner each frame. It moves from flying to stuck to returning, and
 * it shares two static physics buffers with every other spear. The pose and the bell read static
 * state from MagiaEngineer411: s_animRef, BellHeld and Headless4147.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna {
  /// <summary>
  /// The spear is created by Fly and advanced only through Step. Its states run flying, then Stuck,
  /// then Returning, and Returning can also start straight from flight after the age limit.
  /// </summary>
  internal class Eng411Spear : MonoBehaviour {
    internal Vector3 Vel;

    internal int Quality;

    internal bool Mine;

    /// <summary>
    /// Time counts as zero until the spear sticks, so a flying spear's charge depends on Hits
    /// alone.
    /// </summary>
    internal float Charge {
      get {
        return MagiaEngineer411Rules.SpearCharge(Stuck ? Time.time - StuckAt : 0f, Hits);
      }
    }

    /// <summary>
    /// Kept between 0 and 1 by Fly, and fed to FallByCharge to scale gravity during flight.
    /// </summary>
    internal float ThrowCharge;

    internal int ThrowSteps;

    internal bool Returning;

    /// <summary>
    /// Step compares this with Time.time and forces a return once the spear is more than 45 s old.
    /// </summary>
    internal float Born;

    internal float StuckAt;

    /// <summary>
    /// Goes up once when the spear sticks, then once per 0.8 s poll that finds a harmable character
    /// nearby.
    /// </summary>
    internal int Hits;

    internal bool Stuck;

    /// <summary>
    /// Instance IDs of characters already struck on the current return, so each one takes at most
    /// one return hit. It is cleared when the return starts.
    /// </summary>
    private readonly HashSet<int> _hitBack = new HashSet<int>();

    /// <summary>
    /// The earliest time of the next EnemyNear poll while stuck.
    /// </summary>
    private float _nearAt;

    /// <summary>
    /// Flight time so far; past 6 s the spear stops flying whether or not it hit anything.
    /// </summary>
    private float _flyT;

    /// <summary>
    /// One buffer shared by every spear. RaycastNonAlloc writes at most 12 hits into it and drops
    /// the rest.
    /// </summary>
    private static readonly RaycastHit[] s_rays = new RaycastHit[12];

    private static readonly Collider[] s_near = new Collider[16];

    /// <summary>
    /// Static, so the fallback-mask message is logged once per process and not once per spear.
    /// </summary>
    private static bool _maskLog;

    internal void ClearReturnHits() {
      _hitBack.Clear();
    }

    /// <summary>
    /// Rotation is set only when the speed is above 0.1. Otherwise the object keeps the identity
    /// rotation.
    /// </summary>
    internal static Eng411Spear Fly(Vector3 pos, Vector3 vel, int quality, bool mine, float throwCharge = 0f, int throwSteps = 0) {
      GameObject go = new GameObject("MR411_WloczniaLot");
      go.transform.position = pos;
      if (vel.sqrMagnitude > 0.01f) {
        go.transform.rotation = Quaternion.LookRotation(vel);
      }
      Eng411Spear spear = go.AddComponent<Eng411Spear>();
      spear.Vel = vel;
      spear.Quality = quality;
      spear.Mine = mine;
      // Clamps to 0..1; for example 1.4 becomes 1 and -0.2 becomes 0.
      spear.ThrowCharge = throwCharge < 0f ? 0f : throwCharge > 1f ? 1f : throwCharge;
      spear.ThrowSteps = MagiaEngineer411Rules.ClampSteps(throwSteps);
      spear.Born = Time.time;
      return spear;
    }

    /// <summary>
    /// The checks run in a fixed order: the age timeout, then the return flight, then stuck
    /// polling, then ballistic flight. Each branch returns, so only one of them runs per frame.
    /// </summary>
    internal void Step(Player p) {
      if (!Mine || p == null) {
        return;
      }
      // The return can start while stuck, because this check comes before the Stuck branch.
      if (Time.time - Born > 45f && !Returning) {
        Returning = true;
        _hitBack.Clear();
      }
      if (Returning) {
        // Homes on a point 1.2 units above the player's root and not on the feet.
        Vector3 toPlayer = p.transform.position + Vector3.up * 1.2f - transform.position;
        float stepLength = 22f * Time.deltaTime;
        // The spear arrives once it is within one step plus 0.4. At 60 fps a step is about 0.37,
        // so the threshold is about 0.77.
        if (toPlayer.magnitude <= stepLength + 0.4f) {
          MagiaEngineer411.SpearArrived(p);
          return;
        }
        Vector3 next = transform.position + toPlayer.normalized * stepLength;
        // The sweep with returning set hits characters along the way but never stops the flight,
        // because that mode always returns false.
        Sweep(p, transform.position, next, true);
        transform.position = next;
        transform.rotation = Quaternion.LookRotation(toPlayer);
        return;
      }
      if (Stuck) {
        // Polls no more often than every 0.8 s, so Hits grows by at most one per interval however
        // many enemies stand close.
        if (Time.time >= _nearAt) {
          _nearAt = Time.time + 0.8f;
          if (EnemyNear(p)) {
            Hits++;
          }
        }
        return;
      }
      // Gravity is scaled by 1 beyond 28 units from the player and by 0.25 within that range,
      // times FallByCharge. At 10 units the player sees about a quarter of normal drop, before the
      // charge factor.
      float gravityScale = (Vector3.Distance(p.transform.position, transform.position) > 28f ? 1f : 0.25f) * MagiaEngineer4120Rules.FallByCharge(ThrowCharge);
      Vel += Physics.gravity * Time.deltaTime * gravityScale;
      _flyT += Time.deltaTime;
      // Velocity is updated before position, so this frame's gravity already bends the path being
      // swept.
      Vector3 target = transform.position + Vel * Time.deltaTime;
      bool hit = Sweep(p, transform.position, target, false);
      // After 6 s with no hit, the spear tries to settle on the ground below it.
      if (!hit && _flyT > 6f) {
        hit = DropToGround();
      }
      // The spear also stops when the time limit has passed and no ground was found. In that case
      // it freezes in mid-air, and the log line shows which case happened.
      if (hit || _flyT > 6f) {
        Stuck = true;
        StuckAt = Time.time;
        Vel = Vector3.zero;
        Hits++;
        try {
          MagiaRunicznaPlugin.Log?.LogInfo(hit ? "Wlocznia 4127: wbita grotem w dol, poz " + transform.position.ToString("F1") : "Wlocznia 4127: brak ziemi pod wlocznia, poz " + transform.position.ToString("F1"));
        } catch (Exception ex) {
          MagiaLog.Site("Eng411.Wbicie", ex);
        }
        return;
      }
      transform.position = target;
      if (Vel.sqrMagnitude > 0.01f) {
        transform.rotation = Quaternion.LookRotation(Vel);
      }
    }

    /// <summary>
    /// Casts from a to b and takes the nearest collider that does not belong to the thrower. While
    /// flying, a character gets SpearImpact and a surface embeds the spear. While returning, each
    /// character gets one SpearReturnHit. The method returns true only when the flight should end.
    /// </summary>
    private bool Sweep(Player p, Vector3 a, Vector3 b, bool returning) {
      Vector3 delta = b - a;
      if (delta.sqrMagnitude < 0.0001f) {
        return false;
      }
      float length = delta.magnitude;
      Vector3 dir = delta / length;
      int mask = 0;
      // The mask is rebuilt on every call. If none of the layer names resolve, it comes out as
      // zero and falls back to -5.
      try {
        mask = LayerMask.GetMask(new string[] { "character", "character_net", "character_ghost", "Default", "Default_small", "piece", "piece_nonsolid", "static_solid", "terrain", "hitbox" });
      } catch (Exception ex) {
        MagiaLog.Site("Eng411.Mask", ex);
      }
      if (mask == 0) {
        mask = -5;
        if (!_maskLog) {
          _maskLog = true;
          try {
            MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4127: maska warstw pusta, uzywam domyslnej");
          } catch (Exception ex) {
            MagiaLog.Site("Eng411.Maska", ex);
          }
        }
      }
      int count = 0;
      try {
        // The cast reaches 0.05 past b, so a surface lying right at the segment's end is still
        // caught.
        count = Physics.RaycastNonAlloc(a, dir, s_rays, length + 0.05f, mask, QueryTriggerInteraction.Ignore);
      } catch (Exception ex) {
        MagiaLog.Site("Eng411.Ray", ex);
        return false;
      }
      int best = -1;
      float bestDistance = float.MaxValue;
      // RaycastNonAlloc returns hits in no set order, so this loop picks the smallest distance
      // itself and skips anything parented under the thrower.
      for (int i = 0; i < count; i++) {
        Collider col = s_rays[i].collider;
        if (col == null) {
          continue;
        }
        Player owner = col.GetComponentInParent<Player>();
        if (owner != null && owner == p) {
          continue;
        }
        if (s_rays[i].distance < bestDistance) {
          bestDistance = s_rays[i].distance;
          best = i;
        }
      }
      if (best < 0) {
        return false;
      }
      RaycastHit rayHit = s_rays[best];
      Character target = rayHit.collider != null ? rayHit.collider.GetComponentInParent<Character>() : null;
      if (target != null && target != p) {
        if (returning) {
          // HashSet.Add returns false for an ID already present, which blocks a second return hit
          // on the same character in one return.
          if (_hitBack.Add(target.GetInstanceID())) {
            MagiaEngineer411.SpearReturnHit(p, target, Quality, Charge, delta);
          }
          return false;
        }
        MagiaEngineer411.SpearImpact(p, target, Quality, delta, ThrowSteps);
        // Snaps to the hit point and returns true, so Step marks the spear stuck right where it
        // struck.
        transform.position = rayHit.point;
        return true;
      }
      if (!returning) {
        // Blends the flight direction 55% toward straight down so the spear sits point-down. A
        // level direction (1,0,0) becomes about (0.63,-0.77,0) after normalizing.
        Vector3 stickDir = Vector3.Lerp(dir, Vector3.down, 0.55f).normalized;
        transform.rotation = Quaternion.LookRotation(stickDir);
        transform.position = rayHit.point;
        // Measures how far the spear's visible bounds reach past the hit point along stickDir,
        // using the eight corners of every enabled renderer's bounds.
        float reach = 0f;
        foreach (Renderer rend in GetComponentsInChildren<Renderer>()) {
          if (rend == null || !rend.enabled) {
            continue;
          }
          Bounds bounds = rend.bounds;
          for (int corner = 0; corner < 8; corner++) {
            // Bits 0, 1 and 2 of the corner index choose the sign of x, y and z, which covers all
            // eight box corners.
            Vector3 point = bounds.center + Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
            reach = Mathf.Max(reach, Vector3.Dot(point - rayHit.point, stickDir));
          }
        }
        // A length of 1.05 is assumed when there are no renderers or none reach forward.
        if (reach <= 0.01f) {
          reach = 1.05f;
        }
        // Pulls back so that only 0.28 of the leading end passes the hit point. With a reach of
        // 1.05 the root moves back 0.77 along stickDir.
        transform.position = rayHit.point - stickDir * (reach - 0.28f);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Casts down from 0.5 above the spear over a distance of 24. On a hit, it points the spear
    /// straight down and places its root 0.28 above the ground point.
    /// </summary>
    private bool DropToGround() {
      int mask = -5;
      RaycastHit hit;
      if (!Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out hit, 24f, mask, QueryTriggerInteraction.Ignore)) {
        return false;
      }
      transform.rotation = Quaternion.FromToRotation(Vector3.forward, Vector3.down);
      transform.position = hit.point - transform.forward * 0.28f;
      return true;
    }

    /// <summary>
    /// Checks up to 16 colliders within 2.5 units and returns true for the first character that
    /// MayHarm accepts against the player.
    /// </summary>
    private bool EnemyNear(Player p) {
      int count = Physics.OverlapSphereNonAlloc(transform.position, 2.5f, s_near);
      for (int i = 0; i < count; i++) {
        Character c = s_near[i] != null ? s_near[i].GetComponentInParent<Character>() : null;
        if (c != null && MagiaEngineer946.MayHarm(c, p)) {
          return true;
        }
      }
      return false;
    }
  }
  /// <summary>
  /// Builds one log line covering three weapon recipes. For each it reports whether it is in
  /// ObjectDB, its station (compared with the MR_Gromnica recipe's station), minimum level, enabled
  /// state, whether the player knows it, and which materials the player does not know. It then logs
  /// meshes and calls the player's UpdateKnownRecipesList through reflection.
  /// </summary>
  internal static class MagiaEngineer411Diag {
    internal static void Log(Player p) {
      ObjectDB db = ObjectDB.instance;
      string gromnicaStation = "";
      if (db != null && db.m_recipes != null) {
        foreach (Recipe recipe in db.m_recipes) {
          if (recipe != null && recipe.m_item != null && recipe.m_item.gameObject != null && recipe.m_item.gameObject.name == "MR_Gromnica" && recipe.m_craftingStation != null) {
            gromnicaStation = recipe.m_craftingStation.m_name;
            break;
          }
        }
      }
      StringBuilder sb = new StringBuilder("Bronie 411:");
      foreach (string name in new string[] { "MR_WloczniaPrzyzwana", "MR_MackaBicz", "MR_PrzekletyDzwon" }) {
        Recipe found = null;
        if (db != null && db.m_recipes != null) {
          foreach (Recipe recipe in db.m_recipes) {
            if (recipe != null && recipe.m_item != null && recipe.m_item.gameObject != null && recipe.m_item.gameObject.name == name) {
              found = recipe;
              break;
            }
          }
        }
        sb.Append(" | ").Append(name).Append(": w ObjectDB ").Append(found != null ? "tak" : "nie");
        if (found == null) {
          continue;
        }
        string station = found.m_craftingStation != null ? found.m_craftingStation.m_name : "brak";
        sb.Append(", stacja ").Append(station);
        // Reports "(jak Gromnica)" only when both stations are known and equal. Otherwise it
        // appends the reference station, or "brak" if none was found.
        sb.Append(gromnicaStation.Length > 0 && station == gromnicaStation ? " (jak Gromnica)" : " (Gromnica: " + (gromnicaStation.Length > 0 ? gromnicaStation : "brak") + ")");
        sb.Append(", poziom ").Append(found.m_minStationLevel);
        sb.Append(", włączony ").Append(found.m_enabled ? "tak" : "nie");
        bool known = false;
        try {
          known = p != null && found.m_item.m_itemData != null && p.IsRecipeKnown(found.m_item.m_itemData.m_shared.m_name);
        } catch (Exception ex) {
          MagiaLog.Site("Bronie411.Znane", ex);
        }
        sb.Append(", znane przez gracza ").Append(known ? "tak" : "nie");
        List<string> missing = new List<string>();
        if (found.m_resources != null) {
          foreach (Piece.Requirement req in found.m_resources) {
            // Requirements with an amount of zero or less are left out and are never reported as
            // missing.
            if (req == null || req.m_amount <= 0) {
              continue;
            }
            if (req.m_resItem == null || req.m_resItem.m_itemData == null) {
              missing.Add("pusty składnik");
            } else {
              string material = req.m_resItem.m_itemData.m_shared.m_name;
              bool materialKnown = false;
              try {
                materialKnown = p != null && p.IsMaterialKnown(material);
              } catch (Exception ex) {
                MagiaLog.Site("Bronie411.Material", ex);
              }
              if (!materialKnown) {
                missing.Add(material);
              }
            }
          }
        }
        sb.Append(", brakujące znane materiały: ").Append(missing.Count == 0 ? "brak" : string.Join(", ", missing.ToArray()));
      }
      MagiaRunicznaPlugin.Log?.LogInfo(sb.ToString());
      try {
        MagiaBronie4113.LogMeshes();
      } catch (Exception ex) {
        MagiaLog.Site("Bronie4113.Log", ex);
      }
      try {
        // AccessTools.Method also finds non-public methods. It returns null when there is no such
        // method, and that case is guarded below.
        MethodInfo update = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList", null, null);
        if (update != null && p != null) {
          update.Invoke(p, null);
        }
      } catch (Exception ex) {
        MagiaLog.Site("Bronie411.Odswiez", ex);
      }
    }
  }
  /// <summary>
  /// Ensure builds the hinge lazily on the first Kick, Nudge or LateUpdate. LateUpdate then
  /// integrates a damped swing angle each frame and applies it to the hinge that carries the moving
  /// parts.
  /// </summary>
  public class MagiaDzwonWahadlo4118 : MonoBehaviour {
    private Transform[]? _bowls;

    private Vector3[]? _pos;

    private Quaternion[]? _rot;

    private Vector3 _pivot;

    private Vector3 _axis;

    private Transform? _hang;

    private bool _yokeLowered;

    private float _ang;

    private float _vel;

    private bool _ready;

    private bool _swayLog;

    private bool _axis4137;

    /// <summary>
    /// _ready is set first, so setup runs once per instance even if a later step throws.
    /// </summary>
    private void Ensure() {
      if (_ready) {
        return;
      }
      _ready = true;
      List<Transform> bowls = new List<Transform>();
      Transform yoke = null;
      // Includes inactive children. The first child whose name contains "jarzmo" becomes the yoke,
      // and rendered children whose names contain MR411_ become candidates.
      foreach (Transform t in GetComponentsInChildren<Transform>(true)) {
        if (t == null || t == transform) {
          continue;
        }
        string name = t.name ?? "";
        if (name.IndexOf("jarzmo", StringComparison.OrdinalIgnoreCase) >= 0) {
          if (yoke == null) {
            yoke = t;
          }
        } else if (name.IndexOf("MR411_", StringComparison.Ordinal) >= 0 && t.GetComponent<Renderer>() != null) {
          bowls.Add(t);
        }
      }
      if (yoke != null && !_yokeLowered) {
        _yokeLowered = true;
        // Lowers the yoke by 0.06 along the object's up axis, scaled by its world Y scale, and
        // only once.
        yoke.position -= transform.up * 0.06f * transform.lossyScale.y;
        try {
          MagiaLog.Once("dzwon.4127.jarzmo", "Dzwon 4127: jarzmo nizej", LogLevel.Info);
        } catch (Exception ex) {
          MagiaLog.Site("Dzwon4127.Jarzmo", ex);
        }
      }
      _bowls = bowls.ToArray();
      _pos = new Vector3[_bowls.Length];
      _rot = new Quaternion[_bowls.Length];
      Quaternion inverse = Quaternion.Inverse(transform.rotation);
      // top becomes the highest renderer bound among the candidates in local space. It stays at
      // float.MinValue if none has a renderer.
      float top = float.MinValue;
      for (int i = 0; i < _bowls.Length; i++) {
        _pos[i] = transform.InverseTransformPoint(_bowls[i].position);
        _rot[i] = inverse * _bowls[i].rotation;
        Renderer rend = _bowls[i].GetComponent<Renderer>();
        if (rend != null) {
          top = Mathf.Max(top, transform.InverseTransformPoint(rend.bounds.max).y);
        }
      }
      if (yoke != null) {
        Renderer yokeRenderer = yoke.GetComponentInChildren<Renderer>(true);
        if (yokeRenderer != null) {
          Bounds bounds = yokeRenderer.bounds;
          // The pivot is the top centre of the yoke's renderer bounds, then the yoke's origin if
          // it has no renderer. With no yoke at all, it is (0, top, 0), or the origin when top was
          // never set.
          _pivot = transform.InverseTransformPoint(new Vector3(bounds.center.x, bounds.max.y, bounds.center.z));
        } else {
          _pivot = transform.InverseTransformPoint(yoke.position);
        }
      } else {
        _pivot = new Vector3(0f, top > float.MinValue ? top : 0f, 0f);
      }
      try {
        MagiaLog.Once("dzwon.4134.pivot", "Dzwon 4134: pivot " + _pivot.x.ToString("0.00") + "," + _pivot.y.ToString("0.00") + "," + _pivot.z.ToString("0.00"), LogLevel.Info);
      } catch (Exception ex) {
        MagiaLog.Site("Dzwon4134.Pivot", ex);
      }
      _axis = BridgeAxis(yoke);
      if (_axis.sqrMagnitude < 1e-06f) {
        _axis = Vector3.right;
      }
      _axis.Normalize();
      // The hinge is a child placed at the pivot. Reparenting with worldPositionStays true keeps
      // each part where it is, so turning the hinge swings the parts about the pivot.
      GameObject hinge = new GameObject("MR4135_Zawias");
      hinge.transform.SetParent(transform, false);
      hinge.transform.localPosition = _pivot;
      hinge.transform.localRotation = Quaternion.identity;
      _hang = hinge.transform;
      int hung = 0;
      int onYoke = 0;
      if (_bowls != null) {
        for (int i = 0; i < _bowls.Length; i++) {
          Transform t = _bowls[i];
          if (t == null) {
            continue;
          }
          string name = (t.name ?? "").ToLowerInvariant();
          // Names containing these fragments always stay fixed. Any other part that is not in the
          // swinging list stays fixed when its local height is above 82% of top; with top = 2.0
          // the cut-off is 1.64.
          bool stays = name.IndexOf("jarzmo", StringComparison.Ordinal) >= 0 || name.IndexOf("mostek", StringComparison.Ordinal) >= 0 || name.IndexOf("poprzecz", StringComparison.Ordinal) >= 0 || name.IndexOf("krzyz", StringComparison.Ordinal) >= 0;
          if (!stays && top > float.MinValue) {
            float y = transform.InverseTransformPoint(t.position).y;
            bool swings = name.IndexOf("czara", StringComparison.Ordinal) >= 0 || name.IndexOf("run", StringComparison.Ordinal) >= 0 || name.IndexOf("lancuch", StringComparison.Ordinal) >= 0 || name.IndexOf("serce", StringComparison.Ordinal) >= 0;
            if (!swings && y > top * 0.82f) {
              stays = true;
            }
          }
          if (stays) {
            onYoke++;
          } else {
            t.SetParent(_hang, true);
            hung++;
          }
        }
      }
      try {
        MagiaLog.Once("dzwon.4135.zawieszone", "Dzwon 4135: zawieszone=" + hung.ToString() + " jarzmo=" + onYoke.ToString() + " os=" + _axis.x.ToString("0.00") + "," + _axis.y.ToString("0.00") + "," + _axis.z.ToString("0.00"), LogLevel.Info);
      } catch (Exception ex) {
        MagiaLog.Site("Dzwon4135.Os", ex);
      }
    }

    /// <summary>
    /// Always returns (1,0,0) whatever yoke is passed, and logs that once per instance.
    /// </summary>
    private Vector3 BridgeAxis(Transform yoke) {
      if (!_axis4137) {
        _axis4137 = true;
        try {
          MagiaLog.Once("dzwon.4137.os", "Dzwon 4137: os=1,0,0", LogLevel.Info);
        } catch (Exception ex) {
          MagiaLog.Site("Dzwon4137.Os", ex);
        }
      }
      return new Vector3(1f, 0f, 0f);
    }

    public void Kick() {
      Ensure();
      // Adds a fixed 160 degrees per second to the swing speed.
      _vel += 160f;
    }

    public void Nudge(float speed) {
      Ensure();
      // Clamps speed to 0..8 and adds four times that, so the most one nudge adds is 32 degrees
      // per second and a negative speed adds nothing.
      _vel += Mathf.Clamp(speed, 0f, 8f) * 4f;
    }

    /// <summary>
    /// While BellHeld is set, the angle follows a 14-degree sine at 2.6 rad/s with zero speed.
    /// Otherwise a spring (stiffness 9, natural frequency 3 rad/s) decays by exp(-2.2·dt) and is
    /// clamped to ±16. After a Kick from rest at 60 fps, the first frame gives a speed of about 154
    /// and an angle of about 2.6.
    /// </summary>
    private void LateUpdate() {
      Ensure();
      if (MagiaEngineer411.BellHeld) {
        _vel = 0f;
        _ang = 14f * Mathf.Sin(Time.time * 2.6f);
      } else {
        _vel += -_ang * 9f * Time.deltaTime;
        _vel *= Mathf.Exp(-2.2f * Time.deltaTime);
        _ang += _vel * Time.deltaTime;
        if (_ang > 16f) {
          _ang = 16f;
        }
        if (_ang < -16f) {
          _ang = -16f;
        }
      }
      // Logs once per instance, the first time the swing passes 1 degree.
      if (!_swayLog && Mathf.Abs(_ang) > 1f) {
        _swayLog = true;
        Vector3 worldAxis = transform.TransformDirection(_axis);
        try {
          MagiaLog.Once("dzwon.4129.os", "Dzwon 4129: os lokalna " + _axis.ToString("F2") + " os swiata " + worldAxis.ToString("F2") + " amplituda " + _ang.ToString("0.0") + " inne osie 0", LogLevel.Info);
        } catch (Exception ex) {
          MagiaLog.Site("Dzwon4129.Os", ex);
        }
        try {
          MagiaLog.Once("dzwon.4127.wahadlo", "Dzwon 4127: wahadlo na jarzmie", LogLevel.Info);
        } catch (Exception ex) {
          MagiaLog.Site("Dzwon4127.Wahadlo", ex);
        }
      }
      if (_hang == null) {
        return;
      }
      // The hinge position is set again each frame so it stays exactly at the pivot while only its
      // rotation changes.
      _hang.localPosition = _pivot;
      _hang.localRotation = Quaternion.AngleAxis(_ang, _axis);
    }
  }
  /// <summary>
  /// The high execution order runs this LateUpdate late in the frame. It forces the animator onto
  /// spear_throw at a fixed normalized time for as long as the pose stays alive. The local player's
  /// pose is kept alive by repeated Hold calls and published through a networked integer. Peers
  /// read that integer in TickPeers.
  /// </summary>
  [DefaultExecutionOrder(10000)]
  public class MagiaSpearPoza4129 : MonoBehaviour {
    private const float HoldTime = 0.32f;

    /// <summary>
    /// A local pose that is not touched for 0.8 s turns itself off, so callers must keep calling
    /// Hold.
    /// </summary>
    private const float ResetAfter = 0.8f;

    private const string ZPoseName = "mr_wlocznia_poza4151";

    private static int s_zpose;

    private static bool s_logged;

    private static bool s_zposeSet;

    private Animator? _anim;

    private float _heldAt;

    private bool _remote;

    /// <summary>
    /// The stable hash is computed on first use and cached for every read and write of the flag.
    /// </summary>
    private static int ZPose {
      get {
        if (!s_zposeSet) {
          s_zpose = ZPoseName.GetStableHashCode();
          s_zposeSet = true;
        }
        return s_zpose;
      }
    }

    internal void Touch() {
      _heldAt = Time.time;
    }

    internal static void Hold(Player? p) {
      if (p == null) {
        return;
      }
      MagiaSpearPoza4129? pose = Ensure(p, false);
      if (pose == null) {
        return;
      }
      pose.enabled = true;
      pose.Touch();
      WriteFlag(p, true);
    }

    /// <summary>
    /// A null player falls back to the local player. If there is still none, every active and
    /// enabled pose component that Unity can find is turned off.
    /// </summary>
    internal static void Release(Player? p) {
      if (p == null) {
        p = Player.m_localPlayer;
      }
      if (p != null) {
        WriteFlag(p, false);
        StopOn(p);
        return;
      }
      foreach (MagiaSpearPoza4129 pose in Resources.FindObjectsOfTypeAll<MagiaSpearPoza4129>()) {
        if (pose != null && pose.isActiveAndEnabled) {
          Stop(pose);
        }
      }
    }

    /// <summary>
    /// Remote poses are marked _remote and skip the timeout, so they last exactly as long as the
    /// peer's flag reads 1.
    /// </summary>
    internal static void TickPeers() {
      try {
        if (MagiaEngineer411.Headless4147()) {
          return;
        }
        List<Player> players = Player.GetAllPlayers();
        if (players == null) {
          return;
        }
        Player local = Player.m_localPlayer;
        for (int i = 0; i < players.Count; i++) {
          Player peer = players[i];
          // The casts to object compare references directly, without Unity's overloaded equality.
          if (peer == null || (object)peer == (object)local) {
            continue;
          }
          if (FlagOf(peer)) {
            HoldRemote(peer);
          } else {
            StopOn(peer);
          }
        }
      } catch (Exception ex) {
        MagiaLog.Site("Wlocznia4151.Peer", ex);
      }
    }

    private static void HoldRemote(Player p) {
      MagiaSpearPoza4129? pose = Ensure(p, true);
      if (pose == null) {
        return;
      }
      pose._remote = true;
      pose.enabled = true;
      pose.Touch();
    }

    /// <summary>
    /// Looks on the player, then in its children, and adds the component only when neither has it.
    /// _remote is overwritten on every call.
    /// </summary>
    private static MagiaSpearPoza4129? Ensure(Player p, bool remote) {
      if (p == null) {
        return null;
      }
      MagiaSpearPoza4129 pose = p.GetComponent<MagiaSpearPoza4129>();
      if (pose == null) {
        pose = p.GetComponentInChildren<MagiaSpearPoza4129>(true);
      }
      if (pose == null) {
        pose = p.gameObject.AddComponent<MagiaSpearPoza4129>();
      }
      pose._remote = remote;
      return pose;
    }

    private static void StopOn(Player? p) {
      if (p == null) {
        return;
      }
      MagiaSpearPoza4129 pose = p.GetComponent<MagiaSpearPoza4129>();
      if (pose == null) {
        pose = p.GetComponentInChildren<MagiaSpearPoza4129>(true);
      }
      if (pose != null) {
        Stop(pose);
      }
    }

    private static void Stop(MagiaSpearPoza4129? c) {
      if (c == null) {
        return;
      }
      c.enabled = false;
    }

    private static ZNetView? Nv(Player p) {
      if (p == null) {
        return null;
      }
      return p.GetComponent<ZNetView>();
    }

    private static void WriteFlag(Player p, bool on) {
      try {
        if (MagiaEngineer411.Headless4147()) {
          return;
        }
        ZNetView? nview = Nv(p);
        ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        // Only the owner of the network object writes, and only when the stored value differs from
        // the new one, so repeated Hold calls do not rewrite the same value.
        if (zdo == null || !nview!.IsOwner()) {
          return;
        }
        int value = on ? 1 : 0;
        if (zdo.GetInt(ZPose, 0) != value) {
          zdo.Set(ZPose, value, false);
        }
      } catch (Exception ex) {
        MagiaLog.Site("Wlocznia4151.Zdo", ex);
      }
    }

    private static bool FlagOf(Player p) {
      try {
        ZNetView? nview = Nv(p);
        ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        return zdo != null && zdo.GetInt(ZPose, 0) == 1;
      } catch (Exception ex) {
        MagiaLog.Site("Wlocznia4151.Flag", ex);
        return false;
      }
    }

    private void LateUpdate() {
      try {
        // The animator is found lazily through a field accessor kept in MagiaEngineer411's static
        // field and created on first need.
        if (_anim == null) {
          if (MagiaEngineer411.s_animRef == null) {
            MagiaEngineer411.s_animRef = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
          }
          Player player = GetComponent<Player>();
          if (player == null) {
            player = GetComponentInParent<Player>();
          }
          if (player != null) {
            _anim = MagiaEngineer411.s_animRef(player);
          }
        }
        // The local timeout disables the component and calls PoseReset before the animator is
        // touched.
        if (!_remote && Time.time - _heldAt > ResetAfter) {
          enabled = false;
          MagiaEngineer411.PoseReset();
          try {
            MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4135: poza reset");
          } catch (Exception ex) {
            MagiaLog.Site("Wlocznia4135.Reset", ex);
          }
          return;
        }
        if (_anim == null) {
          return;
        }
        _anim.Play("spear_throw", 0, HoldTime);
        // Update(0f) applies the forced state at once without moving time forward, so the frame
        // stays at 0.32.
        _anim.Update(0f);
        AnimatorStateInfo state = _anim.GetCurrentAnimatorStateInfo(0);
        if (!s_logged) {
          s_logged = true;
          MagiaRunicznaPlugin.Log?.LogInfo("Wlocznia 4129: poza trzymana klatka=" + HoldTime.ToString("0.00") + " stan=" + (state.IsName("spear_throw") ? "spear_throw" : "inny") + " czas=" + state.normalizedTime.ToString("0.00"));
        }
      } catch (Exception ex) {
        MagiaLog.Site("Wlocznia4129.Poza", ex);
      }
    }
  }
  /// <summary>
  /// Unity animation events call methods by name on the animated object's components. This one
  /// forwards such an event to OnHitFrame and logs any exception.
  /// </summary>
  public class MagiaBronUcho4116 : MonoBehaviour {
    public void OnAttackTrigger() {
      try {
        MagiaEngineer411.OnHitFrame();
      } catch (Exception ex) {
        MagiaLog.Site("Bronie4116.Klatka", ex);
      }
    }
  }
}
