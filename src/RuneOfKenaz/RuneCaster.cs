/*
 * Runs a held fire stream for the Kenaz rune. Each call to Tick either stops the stream, starts it
 * with Begin, or advances it with Step, depending on whether MagiaQPay168.QHeldAlone reports true,
 * the rune is equipped and payment is possible. Step pays per frame or keeps a load registered,
 * aims from the chest along the camera, and every TickSec runs Burn on hostile characters in a
 * cone and BurnTrees on trees, logs and other destructibles. All state is static, so there is one
 * stream at a time, and Stop undoes what Begin set up. A small helper forwards a wheel latch flag
 * to MagiaScrollLatch.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using MagiaRuniczna.Core;
using MagiaRuniczna;

namespace RuneOfKenaz
{
    internal static class KenazStreamQ
    {
        private const string Owner = "Kenaz Q";
        /// <summary>
        /// Payment flow key, built from Owner; Step passes it to Pay and Stop passes it to End, so
        /// both must use the same value.
        /// </summary>
        private const string FlowId = "strumien:" + Owner;

        /// <summary>
        /// Load key registered by Step in load mode and released by Stop through Unload.
        /// </summary>
        internal const string LoadId   = "kenaz:strumienQ";
        private const string Hint     = "Kenaz.strumienQ";
        internal const string FxFlames = "fx_fenring_flames";
        internal const string FxHit   = "fx_DvergerMage_Fire_hit";
        internal const string SfxStart = "sfx_firestaff_launch";

        /// <summary>
        /// Damage interval in seconds, giving two ticks per second; Burn and BurnTrees derive their
        /// per-tick amounts from it.
        /// </summary>
        internal const float TickSec  = 0.5f;

        /// <summary>
        /// Minimum gap in seconds between impact flashes at the stream's end point.
        /// </summary>
        internal const float HitFxSec = 2f;

        internal const float HandOffset = 0.08f;

        /// <summary>
        /// Scale of the flame effect on its local x and y axes; z stays 1, and z is the stream axis
        /// after LookRotation.
        /// </summary>
        internal const float FxWidth    = 0.5f;

        /// <summary>
        /// True from Begin until Stop; Stop returns early when it is false, so its cleanup runs
        /// once per stream.
        /// </summary>
        private static bool  s_active;

        /// <summary>
        ///     Strumień zgasł z braku many / obciążenia – blokada do czasu puszczenia Q.
        /// </summary>
        private static bool s_latch;
        /// <summary>
        /// Times on the Time.time clock: next damage tick, next flame spawn, next impact flash, and
        /// the start time used for the duration in the end log.
        /// </summary>
        private static float s_nextTick, s_nextFx, s_nextHitFx, s_started;

        /// <summary>
        /// Parent object for the flame effects, created on first use in Visual and reused by every
        /// later stream.
        /// </summary>
        private static GameObject s_holder;

        /// <summary>
        ///     Szczegółowy dziennik celów (<c>MagiaSzczegolowo</c>): id obiektu → rodzaj ostatniego wyniku.
        ///     Czyszczone przy starcie każdego strumienia.
        /// </summary>
        private static readonly Dictionary<int, int> s_treeLog = new Dictionary<int, int>(64);

        /// <summary>
        ///     Liczniki bieżącego strumienia (do dziennika końca strumienia).
        /// </summary>
        internal static int Ticks, Hits, TreeHits;

        /// <summary>
        ///     Bufor zderzaczy drzew na jedno tyknięcie.
        /// </summary>
        private static readonly Collider[] s_treeCols = new Collider[512];

        /// <summary>
        ///     Punkt odniesienia przy sortowaniu celów wg odległości.
        /// </summary>
        private static Vector3 s_sortFrom;

        internal static bool Active => s_active;
        /// <summary>
        /// Expects to be called repeatedly while the caster is in control; busy true forces the
        /// stream off.
        /// </summary>
        internal static void Tick(bool busy)
        {
            var p = Player.m_localPlayer;
            bool q = MagiaQPay168.QHeldAlone();
            // The latch clears only when the key is released, so after a stream dies from lack of
            // payment, holding the key does not restart it.
            if (!q) s_latch = false;
            if (!q || busy || s_latch || !RuneOfKenazPlugin.StreamQEnabled || p == null || !RuneCaster.IsRuneEquipped(p) || !MagiaQPay168.CanUse(p))
            {
                // Stop with null ends the stream without a message and without setting the latch.
                if (s_active) Stop(null);
                return;
            }
            if (!s_active) Begin(p);
            Step(p);
        }

        private static void Begin(Player p)
        {
            s_active = true;
            s_started = Time.time;
            // The first damage tick comes 0.1 s after start (0.5 × 0.2), and later ticks come
            // every 0.5 s.
            s_nextTick = Time.time + TickSec * 0.2f;
            // Zeroed timestamps make the first Step spawn flames and an impact flash at once.
            s_nextFx = 0f;
            s_nextHitFx = 0f;
            Ticks = 0;
            Hits = 0;
            TreeHits = 0;
            s_treeLog.Clear();
            // Paired with MagiaCastBusy.End in Stop, which runs once because of the s_active
            // check.
            MagiaCastBusy.Begin();
            MagiaRuneStats.AddCast(MagiaRuneId.Kenaz);
            Vector3 origin, dir;
            Origin(p, out origin, out dir);
            MagiaQFx168.Sound(Owner, SfxStart, origin, 2f, 0.7f);
            MagiaRunicznaPlugin.Log?.LogInfo("Kenaz Q: strumień ognia – start (poziom " + Level(p) + ", " + RuneOfKenazPlugin.StreamQDps(Level(p)).ToString("0.#")
                + " ognia na sekundę, " + (MagiaQPay168.LoadMode
                    ? ("obciążenie " + RuneOfKenazPlugin.StreamQLoadValue().ToString("0.##") + " Y/s)")
                    : (MagiaQPay168.Shown(RuneOfKenazPlugin.StreamQCostPerSec(Level(p))).ToString("0.##") + MagiaQPay168.Unit + " na sekundę)")));
        }

        /// <summary>
        /// A non-empty reason sets the latch and shows a centre message, while null or empty only
        /// ends the stream. Counters stay as they are until the next Begin so the end log can
        /// report them.
        /// </summary>
        internal static void Stop(string why)
        {
            if (!s_active) return;
            s_active = false;
            MagiaCastBusy.End();
            MagiaQPay168.End(FlowId);
            MagiaQPay168.Unload(LoadId);
            MagiaHintHud.Clear(Hint);
            // Flames fade over 1.2 s instead of vanishing, and the list is cleared so the next
            // stream starts empty.
            for (int i = 0; i < s_fx.Count; i++) MagiaQFx168.Fade(s_fx[i], 1.2f);
            s_fx.Clear();
            if (!string.IsNullOrEmpty(why))
            {
                s_latch = true;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Kenaz: " + why + " — strumień ognia gaśnie");
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Kenaz Q: strumień ognia – koniec po " + (Time.time - s_started).ToString("0.0") + " s, tyknięć " + Ticks
                + ", trafień " + Hits + ", ciosów w drzewa " + TreeHits + (why != null ? " (" + why + ")" : ""));
        }

        private static int Level(Player p)
        {
            ItemDrop.ItemData it = RuneCaster.GetEquippedRune(p);
            // With no rune found, level 1 is passed to ClampLevel.
            return RuneOfKenazPlugin.ClampLevel(it != null ? it.m_quality : 1);
        }

        private static void Origin(Player p, out Vector3 origin, out Vector3 dir)
        {
            // The aim prefers the camera's forward, then the player's look direction, and falls
            // back to the body's forward if both fail or give a near-zero vector.
            dir = p.transform.forward;
            try { if (GameCamera.instance != null) dir = GameCamera.instance.transform.forward; else dir = p.GetLookDir(); }
            catch (Exception e) { MagiaLog.Site("KenazStreamQ.Origin", e); }
            if (dir.sqrMagnitude < 0.0001f) dir = p.transform.forward;
            dir.Normalize();
            // The forward offset uses only the horizontal part of the aim, so looking straight up
            // or down keeps the origin 0.55 m ahead at chest height. A vertical aim has no
            // horizontal part, and then body forward is used.
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (flat.sqrMagnitude < 0.0001f) flat = p.transform.forward;
            flat.Normalize();
            origin = p.transform.position + Vector3.up * 1.35f + flat * 0.55f;   // przed piersią
        }

        /// <summary>
        /// Live flame effects; Visual keeps at most two here.
        /// </summary>
        private static readonly List<GameObject> s_fx = new List<GameObject>(4);
        /// <summary>
        /// Overlap buffer for Burn; at most 96 colliders are examined per tick.
        /// </summary>
        private static readonly Collider[] s_cols = new Collider[96];
        private static readonly List<Character> s_targets = new List<Character>(16);
        /// <summary>
        /// A character usually has several colliders, and this set makes each one count once per
        /// tick.
        /// </summary>
        private static readonly HashSet<Character> s_seen = new HashSet<Character>();
        /// <summary>
        /// Masks are built lazily from layer names; -1 means not yet built.
        /// </summary>
        private static int s_mask = -1, s_losMask = -1, s_worldMask = -1;
        /// <summary>
        /// Per-tick sets for BurnTrees: objects already damaged, and trees whose trunk was already
        /// tested so a second collider does not retest it.
        /// </summary>
        private static readonly HashSet<int> s_treeDone = new HashSet<int>();
        private static readonly HashSet<int> s_treeTried = new HashSet<int>();
        /// <summary>
        /// Verbose-log entries for non-tree objects that missed, kept until the end of the tick.
        /// </summary>
        private static readonly Dictionary<int, Pending> s_treePending = new Dictionary<int, Pending>(32);
        private static readonly RaycastHit[] s_losHits = new RaycastHit[32];

        private static void Step(Player p)
        {
            int level = Level(p);
            if (MagiaQPay168.LoadMode)
            {
                // In load mode the load is re-registered every frame; failure ends the stream with
                // the NoMoney text.
                if (!MagiaQPay168.Load(LoadId, RuneOfKenazPlugin.StreamQLoadValue())) { Stop(MagiaQPay168.NoMoney); return; }
            }
            else
            {
                float cost = RuneOfKenazPlugin.StreamQCostPerSec(level);
                // The per-second cost is scaled by frame time, e.g. 10 per second at 60 fps
                // charges about 0.167 per frame.
                if (!MagiaQPay168.Pay(p, FlowId, cost * Time.deltaTime, MagiaRuneId.Kenaz)) { Stop(MagiaQPay168.NoMoney); return; }
            }

            Vector3 origin, dir;
            Origin(p, out origin, out dir);
            float range = RuneOfKenazPlugin.StreamQRangeValue();

            // Koniec strumienia = pierwsza ściana w promieniu zasięgu.
            Vector3 end = origin + dir * range;
            try
            {
                // This is the first place the sight mask is built, and Burn and TreeBlocked reuse
                // it.
                if (s_losMask < 0) s_losMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
                // The end point only shapes the visuals; Burn and BurnTrees make their own
                // distance and sight checks.
                if (Physics.Raycast(origin, dir, out RaycastHit wall, range, s_losMask, QueryTriggerInteraction.Ignore)) end = wall.point;
            }
            catch (Exception e) { MagiaLog.Site("KenazStreamQ.Ray", e); }

            if (Time.time >= s_nextTick)
            {
                // Scheduling from the current time, not from the old deadline, means a slow frame
                // delays later ticks instead of bunching them.
                s_nextTick = Time.time + TickSec;
                Ticks++;
                Burn(p, level, origin, dir, range);
                BurnTrees(p, level, origin, dir, range);
            }

            // Dłoń: wizualny strumień idzie z dłoni zamiast od piersi.
            Vector3 rayFrom = origin;
            // If the hand point cannot be found, the beam starts at the chest origin.
            try { rayFrom = MagiaHandCast.Point(p, end, HandOffset, true); }
            catch (Exception eHand) { MagiaLog.Site("KenazStreamQ.Hand", eHand); }
            Vector3 toEnd = end - rayFrom;
            // When the hand point lies on the end point, the aim direction replaces the
            // zero-length vector.
            Visual(p, rayFrom, toEnd.sqrMagnitude > 0.0001f ? toEnd.normalized : dir, end);

            float dps = RuneOfKenazPlugin.StreamQDps(level);
            // The hint is refreshed every frame while the stream runs and is cleared in Stop.
            MagiaHintHud.Set(Hint, "<color=#FF9A4A>Strumień ognia  •  " + dps.ToString("0.#") + " ognia na sekundę  •  "
                + (MagiaQPay168.LoadMode
                    ? ("obciążenie " + RuneOfKenazPlugin.StreamQLoadValue().ToString("0.##") + " Y/s")
                    : (MagiaQPay168.Shown(RuneOfKenazPlugin.StreamQCostPerSec(level)).ToString("0.##") + MagiaQPay168.Unit + " na sekundę"))
                + "  •  puść Q, aby zgasić</color>", 36f);
        }

        /// <summary>
        ///     Wypalanie wrogów w stożku: odległość, kąt od osi i pierwsza ściana decydują o trafieniu.
        /// </summary>
        private static void Burn(Player p, int level, Vector3 origin, Vector3 dir, float range)
        {
            // Each tick deals a quarter of the rated DPS, e.g. DPS 20 gives 5 per tick and 10 per
            // second through KenazDamage. Stats record twice the amount.
            float amount = RuneOfKenazPlugin.StreamQDps(level) * TickSec * 0.5f;
            if (amount <= 0.001f) return;

            if (s_mask < 0) s_mask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "hitbox");
            // StreamQAngleValue is the largest allowed angle from the aim axis in degrees, e.g.
            // 30° gives cos 0.866, and targets with a smaller dot product are skipped.
            float cos = Mathf.Cos(RuneOfKenazPlugin.StreamQAngleValue() * Mathf.Deg2Rad);

            // The caster's id goes to the hostile filter; it stays 0 if the lookup throws.
            long self = 0L;
            try { self = p.GetPlayerID(); } catch (Exception e) { MagiaLog.Site("KenazStreamQ.Pid", e); }

            s_targets.Clear();
            s_seen.Clear();
            // The sphere centred halfway along the stream covers the whole cone, e.g. range 10
            // gives centre 5 m ahead and radius 6.5 m.
            int n = Physics.OverlapSphereNonAlloc(origin + dir * (range * 0.5f), range * 0.5f + 1.5f, s_cols, s_mask,
                QueryTriggerInteraction.Collide);   // korpusy wrogów są wyzwalaczami
            for (int i = 0; i < n; i++)
            {
                Collider c = s_cols[i];
                Character ch = c != null ? c.GetComponentInParent<Character>() : null;
                // Skips missing or dead characters, the caster, and characters already handled
                // through another collider.
                if (ch == null || ch == p || ch.IsDead() || !s_seen.Add(ch)) continue;
                bool hostile = false;
                try { hostile = MagiaHostileFilter.IsValidEnemy(ch, self); } catch (Exception e) { MagiaLog.Site("KenazStreamQ.Filter", e); }
                if (!hostile) continue;
                Vector3 rel = ch.GetCenterPoint() - origin;
                float dist = rel.magnitude;
                if (dist > range + 0.6f) continue;
                // Within 0.6 m of the origin, the cone and line-of-sight tests are skipped, so
                // point-blank enemies are always hit.
                if (dist > 0.6f && Vector3.Dot(rel / dist, dir) < cos) continue;
                if (dist > 0.6f && Physics.Linecast(origin, ch.GetCenterPoint(), s_losMask, QueryTriggerInteraction.Ignore)) continue;
                s_targets.Add(ch);
            }

            // Limit celów na tyknięcie – zostają najbliżsi.
            if (s_targets.Count > RuneOfKenazPlugin.StreamQMaxTargetsValue())
            {
                // Sorting happens only when there are too many targets, and ByDistance reads this
                // field because a Comparison delegate takes no extra arguments.
                s_sortFrom = origin;
                // Distance here uses transform.position, while the cone test used the centre
                // point.
                s_targets.Sort(ByDistance);
                s_targets.RemoveRange(RuneOfKenazPlugin.StreamQMaxTargetsValue(), s_targets.Count - RuneOfKenazPlugin.StreamQMaxTargetsValue());
            }

            for (int i = 0; i < s_targets.Count; i++)
            {
                Character ch = s_targets[i];
                try
                {
                    // Each target gets a burn packet and direct fire damage of the same amount,
                    // and is marked for cooked drops; a failure for one target does not stop the
                    // rest.
                    MrEffects.Apply(ch, p, new MrPacket { BurnFire = amount, Source = "KenazStrumienQ" });
                    KenazDamage.Deal(ch, amount, p, dir, KenazDamage.Src.Plomien, 0f, 0, 0f);
                    MagiaKenazCookedDrops.MarkBurnedByKenaz(ch);
                    MagiaRuneStats.AddSpec(MagiaRuneId.Kenaz, amount * 2f);
                    Hits++;
                }
                catch (Exception e) { MagiaLog.Site("KenazStreamQ.Burn", e); }
            }
        }

        /// <summary>
        /// Gives at most one hit per object per tick to trees, logs and destructibles in the cone.
        /// In verbose mode it also logs why an object was missed.
        /// </summary>
        private static void BurnTrees(Player p, int level, Vector3 origin, Vector3 dir, float range)
        {
            // Objects take half the rated DPS per tick, e.g. DPS 20 gives 10 per tick, the full 20
            // per second, twice what Burn deals.
            float amount = RuneOfKenazPlugin.StreamQDps(level) * TickSec;
            if (amount <= 0.001f || p == null) return;

            if (s_mask < 0) s_mask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "hitbox");
            if (s_worldMask < 0) s_worldMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small", "piece_nonsolid");
            if (s_losMask < 0) s_losMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
            float cos = Mathf.Cos(RuneOfKenazPlugin.StreamQAngleValue() * Mathf.Deg2Rad);
            int mat = 0;
            // The tool tier comes from the Thurisaz tree rules for this level and stays 0 if that
            // call throws.
            try { mat = RuneOfThurisaz.ThurisazTrees.ToolTierFor(level); } catch (Exception e) { MagiaLog.Site("KenazStreamQ.Tier", e); }
            bool szcz = MagiaLogLimit.Szczegolowo;

            s_treeDone.Clear();
            s_treeTried.Clear();
            s_treePending.Clear();
            // Uses the same sphere as Burn but with world layers, and trigger colliders are
            // ignored.
            int tn = Physics.OverlapSphereNonAlloc(origin + dir * (range * 0.5f), range * 0.5f + 1.5f, s_treeCols, s_worldMask, QueryTriggerInteraction.Ignore);
            // A full buffer is warned about only once per session because the flag is never reset.
            if (tn >= s_treeCols.Length && !s_treeColsFullLogged)
            {
                s_treeColsFullLogged = true;
                MagiaRunicznaPlugin.Log?.LogWarning("Kenaz Q: bufor drzew pełny (" + s_treeCols.Length + " zderzaczy) – część dalszych drzew w stożku pominięta w tym tyknięciu");
            }
            for (int j = 0; j < tn; j++)
            {
                Collider col = s_treeCols[j];
                if (col == null) continue;
                // Kawałki postawione przez gracza nie są drzewami.
                Piece pc = col.GetComponentInParent<Piece>();
                // Any piece with a non-zero creator is skipped.
                if (pc != null && pc.GetCreator() != 0L) continue;
                TreeBase tree = col.GetComponentInParent<TreeBase>();
                TreeLog log = tree == null ? col.GetComponentInParent<TreeLog>() : null;
                Destructible des = tree == null && log == null ? col.GetComponentInParent<Destructible>() : null;
                // The damage target is the nearest TreeBase, else TreeLog, else Destructible above
                // the collider.
                Component d = (Component)tree ?? (Component)log ?? des;
                if (d == null) continue;
                int id = d.GetInstanceID();
                if (s_treeDone.Contains(id)) continue;   // jeden cios w drzewo na tyknięcie
                string nm = "?";
                try { nm = Utils.GetPrefabName(d.gameObject); } catch (Exception eN) { MagiaLog.Site("KenazStreamQ.TreeName", eN); }
                bool pala = des != null && des.m_destructibleType == DestructibleType.Tree;
                MagiaPozoga.WorldKind wk = MagiaPozoga.ClassifyPrefab(nm, false, false,
                    tree != null, log != null, des != null, pala, false, true);
                // Objects classified as None or Spawner are never damaged.
                if (wk == MagiaPozoga.WorldKind.None || wk == MagiaPozoga.WorldKind.Spawner) continue;
                bool isTree = wk == MagiaPozoga.WorldKind.Tree;
                // A tree's trunk is tested only through its first collider in this tick, since Aim
                // samples the trunk itself. Other objects are retried through each collider until
                // one hits.
                if (isTree && !s_treeTried.Add(id)) continue;

                Vector3 at; float dist; Collider hitBy;
                // Outcome 0 means a hit; any other value is a miss kind from the shared tree
                // rules.
                int outcome = Aim(col, d, isTree, origin, dir, range, cos, out at, out dist, out hitBy);
                if (outcome != 0)
                {
                    if (szcz)
                    {
                        if (isTree) LogTree(id, nm, outcome, at, dist, origin, dir, hitBy, d.transform.position.y, true);
                        else
                        {
                            Pending prs;
                            // For a non-tree miss, the entry kept is the one
                            // KenazStreamQTreeRules.Closer prefers, and it is logged only if no
                            // other collider of the object hits.
                            if (!s_treePending.TryGetValue(id, out prs) || MagiaRuniczna.KenazStreamQTreeRules.Closer(outcome, prs.Outcome))
                                s_treePending[id] = new Pending { Name = nm, Outcome = outcome, At = at, Dist = dist, By = hitBy, RootY = d.transform.position.y };
                        }
                    }
                    continue;
                }
                // Marked before damage, so an object is hit at most once per tick even if Damage
                // throws.
                s_treeDone.Add(id);
                if (szcz) LogTree(id, nm, outcome, at, dist, origin, dir, null, d.transform.position.y, isTree);

                var hit = new HitData();
                hit.m_damage.m_fire = amount;
                // The tier is clamped to 0–10 before being stored in the short field.
                hit.m_toolTier = (short)Mathf.Clamp(mat, 0, 10);
                hit.m_point = at;
                hit.m_dir = dir;
                hit.m_hitType = HitData.HitType.PlayerHit;
                try { hit.SetAttacker(p); } catch (Exception eA) { MagiaLog.Site("KenazStreamQ.TreeAtk", eA); }
                if (des != null)
                {
                    var mods = des.m_damages;
                    // If the destructible takes almost no fire damage, the fire amount is moved to
                    // a hit type picked from its chop, blunt, slash, pierce and pickaxe modifiers.
                    // If none is picked, fire stays as it is.
                    if (MagiaPozoga.ModifierMul(mods.m_fire) <= 0.01f)
                    {
                        int ht = MagiaPozoga.PickHitType(mods.m_chop, mods.m_blunt, mods.m_slash, mods.m_pierce, mods.m_pickaxe);
                        if (ht >= 0)
                        {
                            hit.m_damage.m_fire = 0f;
                            MagiaPozoga.ApplyHitType(hit, ht, amount);
                        }
                    }
                }
                else
                {
                    float chop = tree != null ? MagiaPozoga.ModifierMul(tree.m_damageModifiers.m_chop)
                        : MagiaPozoga.ModifierMul(log.m_damages.m_chop);
                    float fire = tree != null ? MagiaPozoga.ModifierMul(tree.m_damageModifiers.m_fire)
                        : MagiaPozoga.ModifierMul(log.m_damages.m_fire);
                    // Trees and logs that take chop, or almost no fire, get the amount as hit type
                    // 0 in place of fire.
                    if (chop > 0.01f || fire <= 0.01f) { hit.m_damage.m_fire = 0f; MagiaPozoga.ApplyHitType(hit, 0, amount); }
                }
                try { ((IDestructible)(object)d).Damage(hit); TreeHits++; }
                catch (Exception e) { MagiaLog.Site("KenazStreamQ.Tree", e); }
            }
            // Pending misses are logged only for objects that no collider hit this tick.
            if (szcz && s_treePending.Count > 0)
            {
                foreach (KeyValuePair<int, Pending> drOb in s_treePending)
                    if (!s_treeDone.Contains(drOb.Key))
                        LogTree(drOb.Key, drOb.Value.Name, drOb.Value.Outcome, drOb.Value.At, drOb.Value.Dist, origin, dir, drOb.Value.By, drOb.Value.RootY, false);
                s_treePending.Clear();
            }
        }

        private static bool s_treeColsFullLogged;

        /// <summary>
        /// Returns 0 on a hit, otherwise the miss kind Closer ranks best. With an empty height list
        /// it returns -1 and the root position.
        /// </summary>
        private static int Aim(Collider col, Component d, bool trunk, Vector3 origin, Vector3 dir, float range, float cos,
            out Vector3 at, out float dist, out Collider by)
        {
            if (!trunk)
            {
                at = SurfacePoint(col, origin);
                return Check(origin, dir, range, cos, at, d, out dist, out by);
            }
            Vector3 fell = d.transform.position;
            int outcome = -1;
            at = fell; dist = 0f; by = null;
            // A trunk is sampled at each height above its root; the first clear point wins at
            // once.
            float[] hs = KenazStreamQTreeRules.TrunkHeights;
            for (int i = 0; i < hs.Length; i++)
            {
                Vector3 pt = fell + Vector3.up * hs[i];
                // Check sets the blocking collider only when sight fails; a geometry miss leaves
                // it null.
                int o = Check(origin, dir, range, cos, pt, d, out float dd, out Collider hitBy);
                if (o == 0) { at = pt; dist = dd; by = null; return o; }
                if (outcome < 0 || KenazStreamQTreeRules.Closer(o, outcome))
                { outcome = o; at = pt; dist = dd; by = hitBy; }
            }
            return outcome;
        }

        private static int Check(Vector3 origin, Vector3 dir, float range, float cos, Vector3 pt, Component target,
            out float dist, out Collider by)
        {
            by = null;
            Vector3 rel = pt - origin;
            dist = rel.magnitude;
            // The geometry rules judge range and cone angle from the offset vector; any non-zero
            // result is returned as the miss kind.
            int geo = MagiaRuniczna.KenazStreamQTreeRules.Geometry(rel.x, rel.y, rel.z, dir.x, dir.y, dir.z, range, cos);
            if (geo != 0) return geo;
            // Sight is checked only at distances the rules ask for, and a blocked line gives
            // outcome 1.
            if (MagiaRuniczna.KenazStreamQTreeRules.NeedsSight(dist) && TreeBlocked(origin, rel / dist, dist, target, out by))
                return 1;
            return 0;
        }

        /// <summary>
        ///     Punkt rażenia na kawałku: najbliższy punkt powierzchni zderzacza, a dla niewypukłej siatki środek jej pudełka.
        /// </summary>
        private static Vector3 SurfacePoint(Collider c, Vector3 from)
        {
            MeshCollider mc = c as MeshCollider;
            // Unity's ClosestPoint supports only box, sphere, capsule and convex mesh colliders,
            // so other shapes use the bounds centre.
            if (c is BoxCollider || c is SphereCollider || c is CapsuleCollider || (mc != null && mc.convex))
                try { return c.ClosestPoint(from); } catch (Exception e) { MagiaLog.Site("KenazStreamQ.Surface", e); }
            return c.bounds.center;
        }

        /// <summary>
        /// In verbose mode, writes one line when an object's outcome changes. The record is cleared
        /// at each Begin, so every stream logs again.
        /// </summary>
        private static void LogTree(int id, string nm, int outcome, Vector3 at, float dist, Vector3 origin, Vector3 dir, Collider by, float rootY, bool trunk)
        {
            if (s_treeLog.TryGetValue(id, out int prev) && prev == outcome) return;   // bez zmiany rodzaju = cisza
            s_treeLog[id] = outcome;
            try
            {
                Vector3 rel = at - origin;
                // The angle between the aim and the point is reported, or 0 when the point sits on
                // the origin.
                float off = rel.sqrMagnitude > 0.000001f ? Vector3.Angle(rel, dir) : 0f;
                string blk = by != null
                    ? ", zasłania: " + Utils.GetPrefabName(by.transform.root.gameObject) + " (" + LayerMask.LayerToName(by.gameObject.layer) + ")"
                    : "";
                MagiaRunicznaPlugin.Log?.LogInfo("Kenaz Q drzewo: " + nm + " #" + id + " – " + MagiaRuniczna.KenazStreamQTreeRules.Name(outcome)
                    + ", " + dist.ToString("0.0") + " m, " + off.ToString("0") + "° od osi, punkt "
                    + (trunk ? "pień +" + (at.y - rootY).ToString("0.0") + " m" : "powierzchnia") + blk);
            }
            catch (Exception e) { MagiaLog.Site("KenazStreamQ.LogTree", e); }
        }

        private static int ByDistance(Character a, Character b)
        {
            float da = (a.transform.position - s_sortFrom).sqrMagnitude;
            return da.CompareTo((b.transform.position - s_sortFrom).sqrMagnitude);
        }

        /// <summary>
        /// Returns true and the blocking collider when something other than the target or
        /// vegetation lies on the segment.
        /// </summary>
        private static bool TreeBlocked(Vector3 origin, Vector3 dirTo, float len, Component target, out Collider by)
        {
            by = null;
            if (len <= 0.05f) return false;   // cel tuż przy wylocie – nic nie zasłania
            // RaycastNonAlloc does not order its hits, so the collider reported may not be the
            // nearest blocker.
            int n = Physics.RaycastNonAlloc(origin, dirTo, s_losHits, len, s_losMask, QueryTriggerInteraction.Ignore);
            if (n >= s_losHits.Length) return true;              // zbyt gęsto → ostrożnie nie ogrzewaj
            Transform tt = target != null ? target.transform : null;
            for (int i = 0; i < n; i++)
            {
                Collider c = s_losHits[i].collider;
                if (c == null) continue;
                if (tt != null && c.transform.IsChildOf(tt)) continue;   // zderzacz samego celu
                if (IsPlant(c)) continue;                                // roślinność nie zasłania
                by = c;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any exception counts as not a plant, so the collider then blocks the line.
        /// </summary>
        private static bool IsPlant(Collider c)
        {
            try
            {
                // Built pieces and anything with WearNTear always block, even when they also carry
                // tree components.
                if (c.GetComponentInParent<Piece>() != null || c.GetComponentInParent<WearNTear>() != null) return false;
                if (c.GetComponentInParent<TreeBase>() != null) return true;
                if (c.GetComponentInParent<TreeLog>() != null) return true;
                Destructible ds = c.GetComponentInParent<Destructible>();
                if (ds == null) return false;             // dekoracja niezidentyfikowana – jako ściana
                if (ds.m_destructibleType == DestructibleType.Tree) return true;   // pień bez podobiektu Drzewa
                MagiaPozoga.WorldKind k = MagiaPozoga.ClassifyPrefab(Utils.GetPrefabName(ds.gameObject),
                    false, false, false, false, true, false, false, true);
                // Other destructibles count as vegetation only when classified as Stump, Bush or
                // Young.
                return k == MagiaPozoga.WorldKind.Stump || k == MagiaPozoga.WorldKind.Bush || k == MagiaPozoga.WorldKind.Young;
            }
            catch (Exception e) { MagiaLog.Site("KenazStreamQ.Plant", e); return false; }
        }

        /// <summary>
        /// Sends the ribbon to other players every frame, then, if local effects are allowed, moves
        /// the holder onto the beam and refreshes flames and the impact flash on timers.
        /// </summary>
        private static void Visual(Player p, Vector3 origin, Vector3 dir, Vector3 end)
        {
            try { MagiaPeerLook.Stream(p, "KenazStrumienQ", origin, end, s_peerLook); }
            catch (Exception e) { MagiaLog.Site("KenazStreamQ.Peer", e); }
            if (!MagiaQFx168.Allowed) return;
            if (s_holder == null)
            {
                s_holder = new GameObject("KenazStrumienQ");
                // Kept across scene loads; it is created once and never destroyed here.
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }
            s_holder.transform.position = origin;
            // The holder's forward axis points along the beam, which the flames inherit as
            // children.
            s_holder.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);

            if (Time.time >= s_nextFx)
            {
                // New flames every 0.6 s. Dead entries are dropped first, then the oldest are
                // faded until one remains, so with the new one at most two are tracked.
                s_nextFx = Time.time + 0.6f;
                for (int i = s_fx.Count - 1; i >= 0; i--) if (s_fx[i] == null) s_fx.RemoveAt(i);
                while (s_fx.Count >= 2) { MagiaQFx168.Fade(s_fx[0], 1.2f); s_fx.RemoveAt(0); }
                GameObject f = MagiaQFx168.Attach(Owner, FxFlames, s_holder.transform, Vector3.zero, 1f);
                if (f != null) { f.transform.localScale = new Vector3(FxWidth, FxWidth, 1f); s_fx.Add(f); }
            }
            if (Time.time >= s_nextHitFx)
            {
                s_nextHitFx = Time.time + HitFxSec;
                // The flash is pulled 0.2 m back from the end point toward the caster.
                MagiaQFx168.Flash(Owner, FxHit, end - dir * 0.2f, 1.2f, 0.7f, true);
            }
        }

        /// <summary>
        /// Ribbon settings passed to MagiaPeerLook.Stream: orange core, translucent outer veil,
        /// with wave and width values.
        /// </summary>
        private static readonly MagiaBeam.RibbonLook s_peerLook = new MagiaBeam.RibbonLook
        {
            Core = new Color(1f, 0.62f, 0.20f, 1f), Veil = new Color(1f, 0.35f, 0.05f, 0.50f),
            Amp = 0.12f, Freq = 5f, Speed = 9f, CoreWidth = 0.10f, VeilWidth = 0.20f, TipScale = 0.20f, Vine = false,
        };

        /// <summary>
        /// Verbose-log entry for a missed object, holding its name, miss kind, aim point, distance,
        /// blocker and root height for the deferred LogTree call.
        /// </summary>
        private struct Pending
        {
            public string Name;
            public int Outcome;
            public Vector3 At;
            public float Dist;
            public Collider By;
            public float RootY;
        }
    }

    internal static class KenazWheelBlock
    {
        private static bool _consume;
        /// <summary>
        /// Every assignment also sets the shared scroll latch under the key "Kenaz", so the field
        /// and the latch stay in step.
        /// </summary>
        internal static bool Consume { get => _consume; set { _consume = value; MagiaScrollLatch.Set("Kenaz", value); } }

        /// <summary>
        /// Harmony setup is delegated to MagiaScrollLatch.Ensure.
        /// </summary>
        internal static void TryApply(HarmonyLib.Harmony harmony) => MagiaScrollLatch.Ensure(harmony);

        /// <summary>
        /// Returns the notch value held by MagiaScrollLatch.
        /// </summary>
        internal static int ReadNotch() => MagiaScrollLatch.LatchedNotch();
    }
}
