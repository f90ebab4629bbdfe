/*
 * Counts how long the local player meditates while wearing the belt, and turns each full interval
 * into a request for one unit of Essence. Frame runs once per frame with the meditation flags. At
 * most once per second it rescans for a nearby lore rune stone and then picks the interval: the
 * stone value or the anywhere value, divided by a speed multiplier. It advances progress through
 * MagiaPasStoneRules.Step and, when an interval completes, asks MagiaPasEssenceAuth for a grant
 * unless the session limit has been reached. All state sits in static fields shared by Frame, the
 * status getters and the reset methods, while MagiaPasStoneRules holds the Unity-free arithmetic
 * and its self-test.
 */
using System;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;
using BepInEx.Configuration;
using Jotunn.Utils;

namespace MagiaRuniczna {
  // 0.40.686 (481): Esencja Pasa — kamień runiczny ×2. Medytacja w promieniu RuneStone
  // ładuje w połowie czasu (default 90 s zamiast 180). Tylko strefa kamienia; Vegvisir nie liczy się.
  // Medytacja gdziekolwiek ładuje wolniej.
  internal static class MagiaPasStoneCharge {
    /// <summary>
    /// Minimum gap in unscaled seconds between two rune-stone scans; between scans Frame reuses the
    /// cached stone name and distance.
    /// </summary>
    private const float NearScanInterval = 1f;
    /// <summary>
    /// Upper bound for the session grant count as clamped by SetSessionGrants and printed in the
    /// session-limit log line.
    /// </summary>
    private const int SessionGrantMax = 9;
    private static ConfigEntry<float> s_sec;
    private static ConfigEntry<float> s_secAnywhere;
    private static ConfigEntry<float> s_rad;
    private static bool s_nearStone;
    /// <summary>
    /// A negative value forces the next charging Frame to scan at once; Frame writes -999 back
    /// whenever it drops the cached stone.
    /// </summary>
    private static float s_nearScanAt = -999f;
    /// <summary>
    /// Seconds accumulated toward the next grant; after a grant it holds the remainder that Step
    /// carries over.
    /// </summary>
    private static float s_progress;
    private static bool s_active;
    private static float s_statusLeft;
    internal static int SessionGrants { get { return s_sessionGrants; } }
    internal static void ResetSessionGrants() { s_sessionGrants = 0; }

    internal static void SetSessionGrants(int n) {
      // Clamps into 0..SessionGrantMax, e.g. 12 becomes 9 and -3 becomes 0.
      s_sessionGrants = n < 0 ? 0 : (n > SessionGrantMax ? SessionGrantMax : n);
    }

    internal static void NoteSessionGrant() {
      bool cap;
      // The new count is computed by MagiaPasEssenceGrantRules from the current one and written
      // straight back into s_sessionGrants.
      MagiaPasEssenceGrantRules.AfterSuccessfulGrant(s_sessionGrants, out s_sessionGrants, out cap);
    }

    /// <summary>
    /// While this window is open, Frame treats the player as meditating, so short gaps in the
    /// meditation flag do not reset progress.
    /// </summary>
    internal static bool MedProtectActive { get { return UnityEngine.Time.unscaledTime < s_medProtectUntil; } }

    /// <summary>
    /// Only extends the window and never shortens it; durations under 0.5 s are raised to 0.5 s.
    /// Example: at t=10, arming 2.5 sets 12.5; at t=11, arming 1 gives 12, which is below 12.5, so
    /// the end stays at 12.5.
    /// </summary>
    internal static void ArmMedProtect(float seconds = 2.5f) {
      float until = UnityEngine.Time.unscaledTime + (seconds < 0.5f ? 0.5f : seconds);
      if (until > s_medProtectUntil) {
        s_medProtectUntil = until;
      }
    }

    /// <summary>
    /// Ends the window at once, because MedProtectActive compares the current time against this
    /// value.
    /// </summary>
    internal static void ClearMedProtect() { s_medProtectUntil = 0f; }

    /// <summary>
    /// Resets the charge cycle and forgets the session stone; the session grant count and the
    /// protection window are left as they are.
    /// </summary>
    internal static void ResetProgress() {
      s_progress = 0f;
      s_active = false;
      s_statusLeft = 0f;
      s_sessionStone = null;
      s_hadSessionStone = false;
    }

    /// <summary>
    /// Registers three admin-only settings in one section; their accepted ranges match the upper
    /// bounds that the Clamp helpers enforce again when the values are read.
    /// </summary>
    internal static void Bind(ConfigFile cfg) {
      var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };
      s_sec = cfg.Bind("12 - Pas runiczny",
        MagiaPasStoneRules.SecKey,
        90f,
        new ConfigDescription("0.40.686: ile sekund ciągłej medytacji W PROMIENIU kamienia runicznego daje +1 Esencji (domyślnie 90 = ×2 względem medytacji gdziekolwiek).",
          new AcceptableValueRange<float>(1f, 3600f), adminOnly));
      s_secAnywhere = cfg.Bind("12 - Pas runiczny",
        MagiaPasStoneRules.SecAnywhereKey,
        MagiaPasStoneRules.DefaultAnywhereSeconds,
        new ConfigDescription("0.40.686: ile sekund ciągłej medytacji GDZIEKOLWIEK (bez kamienia) daje +1 Esencji do Pasa (domyślnie 180).",
          new AcceptableValueRange<float>(1f, 3600f), adminOnly));
      s_rad = cfg.Bind("12 - Pas runiczny",
        MagiaPasStoneRules.RadKey,
        MagiaPasStoneRules.DefaultRadius,
        new ConfigDescription("0.40.686: promień (m) od kamienia runicznego (lore), w którym medytacja ładuje Esencję w tempie kamienia (×2).",
          new AcceptableValueRange<float>(1f, 50f), adminOnly));
    }

    /// <summary>
    /// Uses the default if Bind has not run yet; ClampSeconds also maps NaN, infinity and values
    /// under 1 back to 90.
    /// </summary>
    internal static float StoneSec { get { return MagiaPasStoneRules.ClampSeconds(s_sec != null ? s_sec.Value : MagiaPasStoneRules.DefaultStoneSeconds); } }

    internal static float AnywhereSec { get { return MagiaPasStoneRules.ClampAnywhere(s_secAnywhere != null ? s_secAnywhere.Value : MagiaPasStoneRules.DefaultAnywhereSeconds); } }

    /// <summary>
    /// Seconds needed for the next grant: the stone or anywhere interval chosen by s_nearStone,
    /// divided by MagiaDrzewka.EssenceSpeedMul. Example: 90 at a stone with a multiplier of 1.5
    /// gives 60.
    /// </summary>
    internal static float NeedSec { get { return MagiaPasStoneRules.NeedFor(s_nearStone, StoneSec, AnywhereSec) / MagiaDrzewka.EssenceSpeedMul; } }

    internal static float Radius { get { return MagiaPasStoneRules.ClampRadius(s_rad != null ? s_rad.Value : MagiaPasStoneRules.DefaultRadius); } }

    /// <summary>
    /// Reads the charging flag from the last Frame, so the status stays hidden until Frame has run
    /// with the belt on and meditation active.
    /// </summary>
    internal static bool StatusWants { get { return s_active && MagiaPasItem.IsEquippedLocal(); } }

    internal static string StatusText() {
      return MagiaLang.En
        ? MagiaPasStoneRules.StatusLineEn(s_progress, NeedSec, s_nearStone)
        : MagiaPasStoneRules.StatusLinePl(s_progress, NeedSec, s_nearStone);
    }

    /// <summary>
    /// Per-frame driver that ignores every player except the local one. Any exception is logged and
    /// swallowed, so a failing frame only skips that frame's update.
    /// </summary>
    internal static void Frame(Player lp, float dt, bool meditating, bool interrupted) {
      try {
        if (lp == null || lp != Player.m_localPlayer) {
          return;
        }
        bool equipped = MagiaPasItem.IsEquipped(lp);
        bool protect = MedProtectActive;
        // Pomocnicze okno medytacji (opóźnienie cast bar) traktujemy jak medytację — inaczej pas traci ładowanie.
        bool medStrict = (meditating && !interrupted) || protect;
        // Any frame outside meditation and outside the protection window discards progress, so
        // each interval has to be meditated continuously.
        if (!medStrict) {
          s_progress = 0f;
        }

        // These start from the cached values so that, between scans, the log still shows the last
        // stone found.
        string stoneName = s_cachedStoneName;
        float stoneDist = s_cachedStoneDist;

        if (equipped && medStrict) {
          float now = Time.unscaledTime;
          // The s_nearScanAt < 0f test catches the -999 sentinel that the reset paths write.
          if (now - s_nearScanAt >= NearScanInterval || s_nearScanAt < 0f) {
            s_nearScanAt = now;
            RuneStone sessionStone;
            s_nearStone = FindLoreInRadius(lp.transform.position, Radius, out stoneName, out stoneDist, out sessionStone);
            // Only the first stone found in a session is remembered; later scans update
            // s_nearStone but never replace the session stone.
            if (s_nearStone && !s_hadSessionStone && sessionStone != null) {
              s_sessionStone = sessionStone;
              s_hadSessionStone = true;
            }
            s_cachedStoneName = stoneName;
            s_cachedStoneDist = stoneDist;
          } else {
            stoneName = s_cachedStoneName;
            stoneDist = s_cachedStoneDist;
          }
          // Koniec medytacji, gdy kamień tej sesji zniknął.
          if (MagiaRules930.MedStoneGone(s_hadSessionStone, s_sessionStone != null)) {
            s_hadSessionStone = false;
            s_sessionStone = null;
            s_nearStone = false;
            s_nearScanAt = -999f;
            MagiaEnergyMeditation.RequestEndForStoneGone();
          }
        } else {
          // Without the belt or without meditation, the stone flag and cache are cleared and a
          // rescan is forced. The session stone is dropped only when meditation itself has
          // stopped, so removing the belt mid-session keeps it.
          s_nearStone = false;
          s_cachedStoneName = "-";
          s_cachedStoneDist = -1f;
          s_nearScanAt = -999f;
          if (!medStrict) {
            s_sessionStone = null;
            s_hadSessionStone = false;
          }
          stoneName = "-";
          stoneDist = -1f;
        }

        bool nearStone = s_nearStone;
        // Charging needs only the belt and meditation; being near a stone just shortens NeedSec.
        bool charging = MagiaPasStoneRules.CanCharge(equipped, medStrict);
        s_active = charging;
        bool gained;
        // Step returns the carried remainder. Example: with NeedSec 90, progress 89.5 and dt 1,
        // gained is true and progress becomes 0.5.
        s_progress = MagiaPasStoneRules.Step(s_progress, dt, NeedSec, charging, out gained);
        float added = 0f;
        if (gained) {
          MagiaBeltState.EnsureLoaded();
          // Skips the grant if the grant rules forbid it or the count has reached
          // MagiaDrzewka.SeqMaxLocal(); Step has already consumed the interval, so progress still
          // restarts.
          if (!MagiaPasEssenceGrantRules.SessionAllowsGrant(s_sessionGrants) || s_sessionGrants >= MagiaDrzewka.SeqMaxLocal()) {
            added = 0f;
            try {
              MagiaRunicznaPlugin.Log?.LogWarning("[686-kamien] grant skip session-limit grants=" + s_sessionGrants + "/" + SessionGrantMax);
            } catch (Exception logEx) { MagiaLog.Site("MagiaPasStoneCharge.SessionLimit", logEx); }
          } else {
          MagiaBeltState.EnsureLoaded();
          float cur = MagiaBeltState.Essence;
          float cap = MagiaBeltState.Cap;
          // Each completed interval opens the protection window for the default 2.5 s.
          ArmMedProtect();
          // When the pool has room, one Essence is requested. For logging, added is the amount
          // capped by AddAmount, or one if that amount is negligible.
          if (MagiaPasEssenceGrantRules.HasPoolRoom(cur, cap)) {
            float nextEss = MagiaPasStoneRules.AddAmount(cur, cap, MagiaPasStoneRules.EssencePerTick);
            MagiaPasEssenceAuth.RequestGrant(nearStone, MagiaPasStoneRules.EssencePerTick);
            added = nextEss > 0.0001f ? nextEss : MagiaPasStoneRules.EssencePerTick;
          } else {
            // When the pool is full, the grant is requested as an item instead, and added is set
            // to one so the log records a gain.
            MagiaPasEssenceAuth.RequestGrantItem(nearStone);
            added = MagiaPasStoneRules.EssencePerTick;
          }
          }
        }
        // The time left is kept only while charging and is zero otherwise.
        s_statusLeft = charging ? (NeedSec - s_progress) : 0f;
        LogKamien(stoneName, stoneDist, medStrict, s_progress, added, charging);
      } catch (Exception e) {
        MagiaLog.Site("MagiaPasStoneCharge.Frame", e);
      }
    }

    /// <summary>Naprawdę naprawiony kamień runiczny: ma lore, ale nie Vegvisir.</summary>
    internal static bool IsChargeStone(RuneStone rs) {
      if (rs == null) {
        return false;
      }
      try {
        if (rs.GetComponentInParent<Vegvisir>() != null || rs.GetComponentInChildren<Vegvisir>() != null) {
          return false;
        }
      } catch (Exception vegEx) { MagiaLog.Site("MagiaPasStoneCharge.Veg", vegEx); }
      if (MagiaPasStoneRules.IsChargeStoneName(rs.name)) {
        return true;
      }
      try {
        if (!string.IsNullOrEmpty(rs.m_text)) {
          return true;
        }
        if (rs.m_randomTexts != null && rs.m_randomTexts.Count > 0) {
          return true;
        }
      } catch (Exception textEx) { MagiaLog.Site("MagiaPasStoneCharge.Text", textEx); }
      return false;
    }

    /// <summary>
    /// Returns the nearest charge stone within the radius. Physics overlap runs first on all
    /// layers, triggers included, and each hit is mapped to a RuneStone in its parents. Distance is
    /// measured to the stone's transform, not to the collider, so a collider inside the sphere can
    /// still belong to a stone that is rejected.
    /// </summary>
    private static bool FindLoreInRadius(Vector3 at, float radius, out string name, out float dist, out RuneStone stone) {
      name = "-";
      dist = -1f;
      stone = null;
      try {
        float r = radius;
        float bestSq = float.MaxValue;
        RuneStone best = null;
        Collider[] hits = Physics.OverlapSphere(at, r, ~0, QueryTriggerInteraction.Collide);
        if (hits != null) {
          for (int i = 0; i < hits.Length; i++) {
            Collider c = hits[i];
            if (c == null) {
              continue;
            }
            RuneStone rs = c.GetComponentInParent<RuneStone>();
            if (!IsChargeStone(rs)) {
              continue;
            }
            float sq = (rs.transform.position - at).sqrMagnitude;
            if (sq <= r * r && sq < bestSq) {
              bestSq = sq;
              best = rs;
            }
          }
        }
        // Fallback: kamienie z pamięci podręcznej sceny.
        if (best == null) {
          // The scene cache is scanned only when physics found nothing, using the same filter and
          // distance rule.
          RuneStone[] all = MagiaSceneCache.RuneStones();
          if (all != null) {
            for (int i = 0; i < all.Length; i++) {
              RuneStone rs = all[i];
              if (!IsChargeStone(rs)) {
                continue;
              }
              float sq = (rs.transform.position - at).sqrMagnitude;
              if (sq <= r * r && sq < bestSq) {
                bestSq = sq;
                best = rs;
              }
            }
          }
        }
        if (best == null) {
          return false;
        }
        name = best.name;
        // The distance is reported as the square root of the best squared distance, e.g. 25
        // becomes 5 m.
        dist = Mathf.Sqrt(bestSq);
        stone = best;
        return true;
      } catch (Exception e) {
        MagiaLog.Site("MagiaPasStoneCharge.Find", e);
      }
      return false;
    }

    private static string s_lastKamienLog;
    private static float s_medProtectUntil;
    private static int s_sessionGrants;
    private static RuneStone s_sessionStone;
    private static bool s_hadSessionStone;

    private static string s_cachedStoneName = "-";
    private static float s_cachedStoneDist = -1f;

    private static void LogKamien(string stone, float dist, bool meditating, float progress, float added, bool charge) {
      // The signature leaves out distance and progress, so without a gain nothing is logged until
      // stone, meditation, charge or proximity changes.
      string sig = "stone=" + stone + " med=" + meditating + " charge=" + charge + " near=" + s_nearStone;
      // Przy dopisanej Esencji logujemy zawsze; bez przyrostu tylko przy zmianie sig.
      bool hadGain = added > 0f;
      if (!hadGain && sig == s_lastKamienLog) {
        return;
      }
      s_lastKamienLog = sig;
      try {
        MagiaRunicznaPlugin.Log?.LogInfo("[686-kamien] " + sig + " dist=" + (dist < 0f ? "-" : dist.ToString("F1")) + " progress=" + progress.ToString("F0") + "/" + NeedSec.ToString("F0") + (hadGain ? " added=" + added.ToString("0.##") : " added=0"));
      } catch (Exception e) {
        MagiaLog.Site("MagiaPasStoneCharge.Log", e);
      }
    }

    /// <summary>
    /// Clears only progress, the charging flag and the protection window; the session stone and
    /// grant count stay as they are.
    /// </summary>
    internal static void ResetForTest() {
      s_progress = 0f;
      s_active = false;
      s_medProtectUntil = 0f;
    }
  }

  /// <summary>Czyste reguły kamienia runicznego (tryb CI bez Unity).</summary>
  internal static class MagiaPasStoneRules {
    internal const string SecKey = "EsencjaKamienSekundyV1";
    internal const string SecAnywhereKey = "EsencjaMedytacjaSekundyV1";
    internal const string RadKey = "EsencjaKamienPromienV1";
    internal const float DefaultStoneSeconds = 90f;
    internal const float DefaultAnywhereSeconds = 180f;
    internal const float DefaultRadius = 8f;
    internal const float EssencePerTick = 1f;
    /// <summary>
    /// Fallback that ClampSeconds returns for invalid input; it equals the default stone interval.
    /// </summary>
    internal const float DefaultSeconds = 90f;

    /// <summary>
    /// Example: 0.5 returns 90, 5000 returns 3600 and 120 is returned unchanged.
    /// </summary>
    internal static float ClampSeconds(float v) {
      if (float.IsNaN(v) || float.IsInfinity(v) || v < 1f) {
        return DefaultSeconds;
      }
      if (v > 3600f) {
        return 3600f;
      }
      return v;
    }

    internal static float ClampAnywhere(float v) {
      if (float.IsNaN(v) || float.IsInfinity(v) || v < 1f) {
        return DefaultAnywhereSeconds;
      }
      if (v > 3600f) {
        return 3600f;
      }
      return v;
    }

    internal static float ClampRadius(float v) {
      if (float.IsNaN(v) || float.IsInfinity(v) || v < 1f) {
        return DefaultRadius;
      }
      if (v > 50f) {
        return 50f;
      }
      return v;
    }

    /// <summary>Prefab/nazwa instancji — RuneStone ma m_text pusty (tekst z random), filtr po Vegvisir.</summary>
    internal static bool IsChargeStoneName(string prefabName) {
      if (string.IsNullOrEmpty(prefabName)) {
        return false;
      }
      string n = prefabName;
      // Strips the 7-character "(Clone)" suffix that Unity appends to instantiated objects.
      if (n.EndsWith("(Clone)")) {
        n = n.Substring(0, n.Length - 7);
      }
      // Matching is done in lowercase, so both "Runestone_Boar" and "RuneStone_Mistlands" match;
      // "vegvisir" is checked first, so a name containing both words is rejected.
      string low = n.ToLowerInvariant();
      if (low.IndexOf("vegvisir", StringComparison.Ordinal) >= 0) {
        return false;
      }
      if (low.IndexOf("runestone", StringComparison.Ordinal) >= 0) {
        return true;
      }
      if (low.IndexOf("rune_stone", StringComparison.Ordinal) >= 0) {
        return true;
      }
      if (low.IndexOf("lorestone", StringComparison.Ordinal) >= 0) {
        return true;
      }
      return n.IndexOf("RuneStone", StringComparison.Ordinal) >= 0;
    }

    internal static bool CanCharge(bool hasPas, bool meditating, bool nearStoneIgnored = true) {
      // Kamień nie bramkuje ładowania; trzeci parametr zostaje w sygnaturze.
      return hasPas && meditating;
    }

    /// <summary>Pasek Esencji: 90 s ciągłej medytacji w promieniu kamienia, 180 s poza nim.</summary>
    internal static float NeedFor(bool nearStone, float stoneSec, float anywhereSec) {
      return nearStone ? ClampSeconds(stoneSec) : ClampAnywhere(anywhereSec);
    }

    /// <summary>
    /// Not charging, or a non-positive dt, leaves progress unchanged except that a negative value
    /// becomes 0. The required time is sanitized to 1..3600 with a fallback of 180. At most one
    /// grant is reported per call: progress 80, dt 200 and need 90 give 280, then 190, which is
    /// still at least 90, so progress is reset to 0.
    /// </summary>
    internal static float Step(float progress, float dt, float needSec, bool charging, out bool gained) {
      gained = false;
      if (!charging || dt <= 0f) {
        return progress < 0f ? 0f : progress;
      }
      float need = float.IsNaN(needSec) || needSec < 1f ? DefaultAnywhereSeconds : (needSec > 3600f ? 3600f : needSec);
      float p = progress + dt;
      if (p >= need) {
        gained = true;
        p -= need;
        if (p >= need) {
          p = 0f;
        }
      }
      return p;
    }

    /// <summary>
    /// Returns how much can be added without passing the cap. Example: 19.5 of 20 gives 0.5; no
    /// room, or a non-positive amount, gives 0.
    /// </summary>
    internal static float AddAmount(float current, float cap, float per = 1f) {
      if (per <= 0f) {
        return 0f;
      }
      float room = cap - current;
      if (room <= 0f) {
        return 0f;
      }
      return per <= room ? per : room;
    }

    internal static string StatusRemain(float progress, float needSec) {
      float need = float.IsNaN(needSec) || needSec < 1f ? DefaultAnywhereSeconds : (needSec > 3600f ? 3600f : needSec);
      float remain = need - progress;
      if (remain < 0f) {
        remain = 0f;
      }
      // Rounds fractional seconds up: 71.2 s left becomes 72 and is shown as "1:12"; whole seconds
      // stay as they are.
      int t = (int)(remain + 0.999f);
      if (t < 0) {
        t = 0;
      }
      int min = t / 60;
      int sec = t % 60;
      return min + ":" + (sec < 10 ? "0" : "") + sec;
    }

    internal static string StatusLinePl(float progress, float needSec, bool nearStone) {
      string txt = "Esencja +1 za " + StatusRemain(progress, needSec);
      if (nearStone) {
        txt += " (kamień run ×2)";
      }
      return txt;
    }

    internal static string StatusLineEn(float progress, float needSec, bool nearStone) {
      string txt = "Essence +1 in " + StatusRemain(progress, needSec);
      if (nearStone) {
        txt += " (rune stone ×2)";
      }
      return txt;
    }

    /// <summary>
    /// The two-argument overloads always format the line without the stone suffix.
    /// </summary>
    internal static string StatusLinePl(float progress, float needSec) {
      return StatusLinePl(progress, needSec, false);
    }

    internal static string StatusLineEn(float progress, float needSec) {
      return StatusLineEn(progress, needSec, false);
    }

    internal static bool InRadius(float distSq, float radius) {
      // The radius is clamped before comparing, so 8 allows squared distances up to 64.
      float r = ClampRadius(radius);
      return distSq <= r * r;
    }

    /// <summary>
    /// Returns false with a short tag naming the first check that failed; detail is null on
    /// success.
    /// </summary>
    internal static bool SelfTest(out string detail) {
      if (ClampSeconds(90f) != 90f || ClampAnywhere(180f) != 180f || ClampRadius(8f) != 8f) {
        detail = "clamp";
        return false;
      }
      if (CanCharge(false, true, true) || CanCharge(true, false, true)) {
        detail = "CanCharge neg";
        return false;
      }
      if (!CanCharge(true, true, false) || !CanCharge(true, true, true)) {
        detail = "CanCharge pos";
        return false;
      }
      if (NeedFor(true, 90f, 180f) != 90f || NeedFor(false, 90f, 180f) != 180f) {
        detail = "NeedFor";
        return false;
      }
      bool g;
      float p = Step(0f, 30f, 90f, true, out g);
      if (g || Math.Abs(p - 30f) > 0.0001f) {
        detail = "step 30";
        return false;
      }
      p = Step(p, 60f, 90f, true, out g);
      if (!g || Math.Abs(p) > 0.001f) {
        detail = "step gain";
        return false;
      }
      p = Step(0f, 90f, 180f, true, out g);
      if (g || Math.Abs(p - 90f) > 0.0001f) {
        detail = "anywhere half";
        return false;
      }
      p = Step(p, 90f, 180f, true, out g);
      if (!g) {
        detail = "anywhere gain";
        return false;
      }
      p = Step(40f, 1f, 90f, false, out g);
      if (g || Math.Abs(p - 40f) > 0.0001f) {
        detail = "interrupt keeps progress";
        return false;
      }
      if (AddAmount(19f, 20f, 1f) != 1f || AddAmount(20f, 20f, 1f) != 0f || AddAmount(19.5f, 20f, 1f) != 0.5f) {
        detail = "cap";
        return false;
      }
      if (!InRadius(64f, 8f) || InRadius(64.1f, 8f)) {
        detail = "radius";
        return false;
      }
      if (StatusRemain(0f, 90f) != "1:30" || StatusRemain(18f, 90f) != "1:12") {
        detail = "status " + StatusRemain(18f, 90f);
        return false;
      }
      if (!StatusLinePl(18f, 90f, true).Contains("1:12") || !StatusLinePl(18f, 90f, true).Contains("kamień run ×2")) {
        detail = "line stone";
        return false;
      }
      if (StatusLinePl(18f, 180f, false).Contains("kamień")) {
        detail = "line anywhere";
        return false;
      }
      if (!IsChargeStoneName("Runestone_Boar") || !IsChargeStoneName("RuneStone_Mistlands(Clone)") || IsChargeStoneName("Vegvisir_Boar") || IsChargeStoneName("guard_stone")) {
        detail = "stoneName";
        return false;
      }
      detail = null;
      return true;
    }
  }
}
