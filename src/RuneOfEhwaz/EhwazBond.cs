/*
 * Binds a creature to a player and undoes that bond later. Begin refuses bosses, players, tamed or
 * already-bonded creatures, claims network ownership, cuts max health to 70% while keeping the
 * health fraction, switches the creature to the Players faction, tames it and attaches an
 * EhwazBond. Every bond sits in the static All list, which Count, Reserved, ResistSum, BestBase
 * and HealthBonus scan per owner id. On the owner's client, Update rerolls resistance, renews
 * follow orders and animates a floating mark; Release reverses the health cut and taming.
 * EhwazGuard patches damage, max eitr and max health so live bonds change them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfEhwaz
{

    /// <summary>
    /// One component per bonded creature; it is only attached through Begin.
    /// </summary>
    public class EhwazBond : MonoBehaviour
    {

        internal long OwnerPid;
        internal string OwnerName = "";
        /// <summary>
        /// Overwritten by RollResist every 5 seconds with a value from 1 to 3.01, then summed per
        /// owner in ResistSum.
        /// </summary>
        internal float ResistPerSec = 2f;
        internal string KindName = "Stworzenie";
        /// <summary>
        /// Taken from the kind; BestBase keeps the largest across an owner's bonds, and that feeds
        /// the owner's health bonus.
        /// </summary>
        internal float BaseHealth;
        /// <summary>
        /// Max health before the 70% cut, restored by Release.
        /// </summary>
        internal float OriginalMax;
        /// <summary>
        /// Eitr held back for this bond: subtracted from the owner's max through Reserved, or held
        /// through MagiaEnergyEhwaz when that system is on.
        /// </summary>
        internal float ReserveCost;
        /// <summary>
        /// Goes false once in Release; every query skips inactive bonds, and a second Release
        /// returns at once.
        /// </summary>
        internal bool Active = true;

        Character _ch;
        MonsterAI _ai;
        /// <summary>
        /// Faction before the bond; it is put back only when the release is hostile.
        /// </summary>
        Character.Faction _faction;
        float _resistRollAt, _followAt;
        Transform _mark;
        /// <summary>
        /// Time of Awake; it shifts the phase of the bob and times the larger starting scale in
        /// DrawMark.
        /// </summary>
        float _born;

        /// <summary>
        /// Registry of all bonds. Entries leave it in OnDestroy, and Unity defers Destroy to the
        /// end of the frame, so a released bond can stay listed briefly while Active false keeps it
        /// out of every count.
        /// </summary>
        internal static readonly List<EhwazBond> All = new List<EhwazBond>();
        static FieldInfo s_target;
        /// <summary>
        /// Set true even when the lookup finds nothing, so a missing field is looked up only once.
        /// </summary>
        static bool s_targetLooked;

        internal const float MaxHealthBonusDefault = 150f;

        /// <summary>
        /// Runs inside AddComponent in Begin, before Begin fills the owner fields, so the bond is
        /// in All with OwnerPid 0 for that moment.
        /// </summary>
        void Awake()
        {
            MagiaRuniczna.MagiaRuneFx.Attach(this, MagiaRuniczna.MagiaRuneId.Ehwaz, null, 0);
            _ch = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            All.Add(this);
            _born = Time.time;
            BuildMark();
        }

        void OnDestroy()
        {
            // Frees the energy hold under the same instance id that Update passes to Hold.
            MagiaRuniczna.MagiaEnergyEhwaz.Release(GetInstanceID());
            All.Remove(this);
        }

        /// <summary>
        /// Returns null whenever the creature cannot be bound. Otherwise it returns the new bond,
        /// already following the owner.
        /// </summary>
        internal static EhwazBond Begin(Character ch, Player owner, EhwazKind kind, float reserve)
        {
            if (ch == null || owner == null || ch.IsBoss() || ch.IsPlayer() || ch.IsTamed()) return null;
            if (ch.GetComponent<EhwazBond>() != null) return null;

            var nv = ch.GetComponent<ZNetView>();
            // Only the owner of the network object may write its ZDO, so ownership is claimed
            // first and then checked.
            try { nv?.ClaimOwnership(); } catch (Exception ex) { MagiaLog.Site("EhwazBond.Begin#1", ex); }
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return null;
            // A non-zero owner id in the ZDO means another client already bound this creature.
            if (nv.GetZDO().GetLong("mr_ehwaz_pid", 0L) != 0L) return null;

            // Example: max 200 and health 100 give frac 0.5 and cut 140, so health becomes 70. The
            // Max(1, ...) guard keeps the division safe on a zero maximum.
            float maxBefore = Mathf.Max(1f, ch.GetMaxHealth());
            float frac = Mathf.Clamp01(ch.GetHealth() / maxBefore);
            float cut = maxBefore * 0.7f;
            try
            {
                ch.SetMaxHealth(cut);
                ch.SetHealth(Mathf.Max(1f, cut * frac));
            }
            catch (Exception ex) { MagiaLog.Site("EhwazBond.Begin#2", ex); }

            var b = ch.gameObject.AddComponent<EhwazBond>();
            b.OwnerPid = owner.GetPlayerID();
            try { b.OwnerName = owner.GetPlayerName(); } catch (Exception ex) { MagiaLog.Site("EhwazBond.Begin#3", ex); }
            b.BaseHealth = kind.BaseHealth;
            b.OriginalMax = maxBefore;
            b.ReserveCost = reserve;
            b.KindName = kind.Name;
            b._faction = ch.m_faction;
            b._ch = ch;
            b._ai = ch.GetComponent<MonsterAI>();

            // Each change is tried on its own, so one failure does not stop the rest of the setup.
            try { ch.m_faction = Character.Faction.Players; } catch (Exception ex) { MagiaLog.Site("EhwazBond.Begin#4", ex); }
            try { ch.SetTamed(true); } catch (Exception ex) { MagiaLog.Site("EhwazBond.Begin#5", ex); }

            EhwazNet.Write(ch, b.OwnerPid, b._faction);
            EhwazNet.WriteOriginalMax(ch, maxBefore);
            // Sets the first resistance value and its timer, then orders following at once instead
            // of waiting for the 0.5 s tick in Update.
            b.RollResist();
            b.Follow(owner);
            EhwazPeer.Marks(owner);
            return b;
        }

        /// <summary>
        /// Restores health by the same fraction rule as Begin. Example: max 140 with health 35
        /// gives 0.25, so an original max of 200 becomes health 50. A hostile release restores the
        /// original faction and clears the bond through EhwazNet. A friendly release keeps the
        /// Players faction and only resets the ZDO keys, and only if this client owns the object.
        /// </summary>
        internal void Release(bool hostileAgain)
        {
            if (!Active) return;
            Active = false;

            if (_mark != null) Destroy(_mark.gameObject);
            _mark = null;

            // A dead or missing creature gets no restoration; only the mark and the component are
            // removed.
            if (_ch != null && !_ch.IsDead())
            {
                float maxNow = Mathf.Max(1f, _ch.GetMaxHealth());
                float frac = Mathf.Clamp01(_ch.GetHealth() / maxNow);
                try
                {
                    _ch.SetMaxHealth(OriginalMax);
                    _ch.SetHealth(Mathf.Max(1f, OriginalMax * frac));
                }
                catch (Exception ex) { MagiaLog.Site("EhwazBond.Release#1", ex); }
                try { _ch.m_faction = hostileAgain ? _faction : _ch.m_faction; } catch (Exception ex) { MagiaLog.Site("EhwazBond.Release#2", ex); }
                try { _ch.SetTamed(false); } catch (Exception ex) { MagiaLog.Site("EhwazBond.Release#3", ex); }
                if (hostileAgain) EhwazNet.Clear(_ch);
                else
                {
                    var nv = _ch.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid() && nv.IsOwner())
                    {
                        nv.GetZDO().Set("mr_ehwaz_pid", 0L);
                        nv.GetZDO().Set("mr_ehwaz_fac", -1);
                    }
                }
                if (_ai != null)
                {
                    try { _ai.SetFollowTarget(null); } catch (Exception ex) { MagiaLog.Site("EhwazBond.Release#4", ex); }
                    SetTarget(null);
                }
            }
            // OnDestroy then frees the energy hold and removes the entry from All.
            Destroy(this);

            var local = Player.m_localPlayer;
            if (local != null && local.GetPlayerID() == OwnerPid) EhwazPeer.Marks(local);
        }

        internal static void ReleaseAll(long pid, bool hostileAgain)
        {
            // Walks backwards, so removals from All during the loop would not skip entries.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                var b = All[i];
                if (b != null && b.OwnerPid == pid) b.Release(hostileAgain);
            }
        }

        internal static int Count(long pid)
        {
            int n = 0;
            for (int i = 0; i < All.Count; i++)
                if (All[i] != null && All[i].Active && All[i].OwnerPid == pid && All[i].Alive) n++;
            return n;
        }

        /// <summary>
        /// Returns 0 while the energy system is on, because the cost is then held through Hold in
        /// Update. Example: bonds costing 30 and 50 make OnMaxEitr lower max eitr by 80.
        /// </summary>
        internal static float Reserved(long pid)
        {
            if (MagiaEnergyEhwaz.On) return 0f;
            float s = 0f;
            for (int i = 0; i < All.Count; i++)
                if (All[i] != null && All[i].Active && All[i].OwnerPid == pid && All[i].Alive) s += All[i].ReserveCost;
            return s;
        }

        /// <summary>
        /// Example: live bonds rolling 1.5 and 2.5 give 4, which is then scaled by the belt
        /// multiplier. If that call throws, the unscaled sum is returned.
        /// </summary>
        internal static float ResistSum(long pid)
        {
            float s = 0f;
            for (int i = 0; i < All.Count; i++)
                if (All[i] != null && All[i].Active && All[i].OwnerPid == pid && All[i].Alive) s += All[i].ResistPerSec;
            try { s *= MagiaRuniczna.MagiaBeltPas684.EhwazResistMul(); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("Ehwaz.ResistPas", ex); }
            return s;
        }

        /// <summary>
        /// The configured cap, floored at 0; it falls back to 150 while the config entry is null.
        /// </summary>
        internal static float MaxHealthBonus =>
            RuneOfEhwazPlugin.MaxHealthBonusL4 == null
                ? MaxHealthBonusDefault
                : Mathf.Max(0f, RuneOfEhwazPlugin.MaxHealthBonusL4.Value);

        /// <summary>
        /// Ten percent of the strongest bonded base health, capped. Example: a base of 800 gives
        /// 80; 2000 gives 200, capped to 150. The belt multiplier applies after the cap.
        /// </summary>
        internal static float HealthBonus(long pid)
        {
            float h = Mathf.Min(MaxHealthBonus, 0.10f * BestBase(pid));
            try { h *= MagiaRuniczna.MagiaBeltPas684.EhwazHpBonusMul(); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("Ehwaz.HpPas", ex); }
            return h;
        }

        internal static float BestBase(long pid)
        {
            float b = 0f;
            for (int i = 0; i < All.Count; i++)
                if (All[i] != null && All[i].Active && All[i].OwnerPid == pid && All[i].Alive)
                    b = Mathf.Max(b, All[i].BaseHealth);
            return b;
        }

        internal bool Alive => _ch != null && !_ch.IsDead();

        /// <summary>
        /// Returns the creature under the crosshair within 18 units only if it carries an active
        /// bond owned by the local player.
        /// </summary>
        internal static EhwazBond AimedOwn()
        {
            Character c = EhwazAim.UnderCrosshair(18f);
            if (c == null) return null;
            var b = c.GetComponent<EhwazBond>();
            if (b == null || !b.Active) return null;
            Player me = Player.m_localPlayer;
            return me != null && b.OwnerPid == me.GetPlayerID() ? b : null;
        }

        /// <summary>
        /// Sets both the AI target and the follow target to the enemy. Follow then does nothing
        /// while that target is alive.
        /// </summary>
        internal void Order(Character enemy)
        {
            if (!Active || _ai == null || enemy == null) return;
            SetTarget(enemy);
            try { _ai.SetFollowTarget(enemy.gameObject); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("EhwazBond.Order#1", ex); }
        }

        /// <summary>
        /// Clears only the target. Within 0.5 s the follow tick finds no target and points the
        /// follow back at the owner.
        /// </summary>
        internal void StopOrders()
        {
            SetTarget(null);
        }

        /// <summary>
        /// Any client releases a bond whose creature died or vanished. Only the owner's client goes
        /// on to hold energy, reroll, follow and draw.
        /// </summary>
        void Update()
        {
            if (!Active || _ch == null || _ch.IsDead())
            {
                if (Active) Release(false);
                return;
            }
            Player me = Player.m_localPlayer;
            if (me == null || me.GetPlayerID() != OwnerPid) return;

            if (MagiaRuniczna.MagiaEnergyEhwaz.On && ReserveCost > 0f)
                if (MagiaRuniczna.MagiaEnergyEhwaz.Hold(GetInstanceID(), ReserveCost)) { Release(true); return; }

            if (Time.time >= _resistRollAt) RollResist();
            if (Time.time >= _followAt)
            {
                _followAt = Time.time + 0.5f;
                // Following is renewed every 0.5 s but skipped while EhwazCaster reports Starving.
                if (!EhwazCaster.Starving) Follow(me);
            }
            DrawMark();
        }

        void Follow(Player owner)
        {
            if (_ai == null || owner == null) return;
            if (HasTarget()) return;
            try { _ai.SetFollowTarget(owner.gameObject); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("EhwazBond.Follow#1", ex); }
        }

        /// <summary>
        /// Reads MonsterAI's private target field through reflection. It reports no target when the
        /// field is missing or the target is dead.
        /// </summary>
        bool HasTarget()
        {
            if (!s_targetLooked) { s_targetLooked = true; s_target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature"); }
            if (s_target == null) return false;
            var t = s_target.GetValue(_ai) as Character;
            return t != null && !t.IsDead();
        }

        void SetTarget(Character enemy)
        {
            if (!s_targetLooked) { s_targetLooked = true; s_target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature"); }
            try { if (s_target != null) s_target.SetValue(_ai, enemy); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("EhwazBond.SetTarget#1", ex); }
            // Alerts the AI when an enemy is given and clears the alert on null; the method is
            // looked up again on every call.
            try { AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) })?.Invoke(_ai, new object[] { enemy != null }); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("EhwazBond.SetTarget#2", ex); }
        }

        void RollResist()
        {
            _resistRollAt = Time.time + 5f;
            // Float Range includes both ends, so values run from 1 to 3.01.
            ResistPerSec = UnityEngine.Random.Range(1f, 3.01f);
        }

        /// <summary>
        /// Builds four strokes in local space under the creature: two uprights at x ±0.22 joined by
        /// a V that dips to (0, 0.03).
        /// </summary>
        void BuildMark()
        {
            var go = new GameObject("EhwazZnak");
            go.transform.SetParent(transform, false);
            _mark = go.transform;
            Stroke(_mark, new Vector3(-0.22f, 0.28f, 0f), new Vector3(-0.22f, -0.28f, 0f));
            Stroke(_mark, new Vector3(0.22f, 0.28f, 0f), new Vector3(0.22f, -0.28f, 0f));
            Stroke(_mark, new Vector3(-0.22f, 0.28f, 0f), new Vector3(0f, 0.03f, 0f));
            Stroke(_mark, new Vector3(0f, 0.03f, 0f), new Vector3(0.22f, 0.28f, 0f));
        }

        static void Stroke(Transform parent, Vector3 a, Vector3 b)
        {
            var go = new GameObject("Kreska");
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.positionCount = 2;
            lr.startWidth = lr.endWidth = 0.035f;
            lr.numCapVertices = 2;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            lr.startColor = lr.endColor = new Color(0.78f, 0.86f, 0.45f, 0.9f);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Falls back to a second shader; if neither is found, the line keeps its default
            // material.
            var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (sh != null) lr.material = new Material(sh);
        }

        void DrawMark()
        {
            if (_mark == null) return;
            // Bobs 2.15 ± 0.05 above the creature. Scale is 0.85 for the first 0.45 s, then pulses
            // at 0.62 ± 0.03.
            float bob = 2.15f + Mathf.Sin(Time.time * 1.8f + _born) * 0.05f;
            float scale = (Time.time - _born) < 0.45f ? 0.85f : 0.62f + 0.03f * Mathf.Sin(Time.time * 2f);
            _mark.localPosition = new Vector3(0f, bob, 0f);
            _mark.localScale = Vector3.one * scale;
            var cam = Camera.main;
            if (cam != null)
            {
                // The height difference is dropped so the mark turns only about the vertical axis.
                // When the camera is almost straight above, the squared distance is 0.01 or less
                // and the last rotation is kept.
                Vector3 d = cam.transform.position - _mark.position;
                d.y = 0f;
                // The 180° turn flips the LookRotation result so the strokes face the camera.
                if (d.sqrMagnitude > 0.01f) _mark.rotation = Quaternion.LookRotation(d) * Quaternion.Euler(0f, 180f, 0f);
            }
        }
    }

    /// <summary>
    /// Casts from the screen centre against all layers, ignoring triggers. It resolves the hit
    /// collider to its parent Character and returns it only if living and not a player.
    /// </summary>
    internal static class EhwazAim
    {
        internal static Character UnderCrosshair(float maxDist)
        {
            Camera cam = Camera.main;
            if (cam == null) return null;
            Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            RaycastHit hit;
            if (!Physics.Raycast(ray, out hit, maxDist, ~0, QueryTriggerInteraction.Ignore)) return null;
            Character c = hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
            return c != null && !c.IsDead() && !(c is Player) ? c : null;
        }
    }

    /// <summary>
    /// Each patch is applied only when its method is found. An exception is logged as a warning,
    /// and if it comes before the last line, s_eitr stays null and ClampEitr does nothing.
    /// </summary>
    internal static class EhwazGuard
    {
        static FieldInfo s_eitr;

        internal static void TryApply(Harmony harmony)
        {
            try
            {
                MethodInfo dmg = AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) });
                if (dmg != null)
                    harmony.Patch(dmg, prefix: new HarmonyMethod(typeof(EhwazGuard), nameof(OnDamage)));
                MethodInfo me = AccessTools.Method(typeof(Player), "GetMaxEitr");
                if (me != null)
                    harmony.Patch(me, postfix: new HarmonyMethod(typeof(EhwazGuard), nameof(OnMaxEitr)));
                MethodInfo mh = AccessTools.DeclaredMethod(typeof(Character), "GetMaxHealth");
                if (mh != null)
                    harmony.Patch(mh, postfix: new HarmonyMethod(typeof(EhwazGuard), nameof(OnMaxHealth)));
                s_eitr = AccessTools.Field(typeof(Player), "m_eitr");
            }
            catch (Exception e) { RuneOfEhwazPlugin.Log.LogWarning("Ehwaz patch: " + e.Message); }
        }

        /// <summary>
        /// A bonded attacker deals 70% damage and a bonded victim takes 120%. When both are bonded,
        /// the hit is scaled by 0.84.
        /// </summary>
        static void OnDamage(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || __instance == null) return;
                Character atk = hit.HaveAttacker() ? hit.GetAttacker() : null;
                if (atk != null && atk.GetComponent<EhwazBond>() != null) hit.ApplyModifier(0.70f);
                if (__instance.GetComponent<EhwazBond>() != null) hit.ApplyModifier(1.20f);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("EhwazBond.OnDamage#1", ex); }
        }

        /// <summary>
        /// Applies only to the local player. Example: max 100 with 80 reserved gives 20; the result
        /// never drops below 0.
        /// </summary>
        static void OnMaxEitr(Player __instance, ref float __result)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            float r = EhwazBond.Reserved(__instance.GetPlayerID());
            if (r <= 0f) return;
            __result = Mathf.Max(0f, __result - r);
        }

        /// <summary>
        /// Adds the health bonus only to the local player, and only when the Ehwaz unlock level is
        /// at least 4.
        /// </summary>
        static void OnMaxHealth(Character __instance, ref float __result)
        {
            if (__instance == null || __instance != (Character)Player.m_localPlayer) return;
            int unlock;
            try { unlock = MagiaRuniczna.MagiaBookState.GetUnlock(MagiaRuniczna.MagiaRuneId.Ehwaz); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("EhwazBond.L358", ex); return; }
            if (unlock < 4) return;
            float bonus = EhwazBond.HealthBonus(((Player)__instance).GetPlayerID());
            if (bonus > 0f) __result += bonus;
        }

        /// <summary>
        /// Lowering max eitr does not lower current eitr, so this writes the private field down to
        /// the new max, allowing 0.01 of slack.
        /// </summary>
        internal static void ClampEitr(Player p)
        {
            if (p == null || s_eitr == null || p != Player.m_localPlayer) return;
            try
            {
                float max = p.GetMaxEitr();
                if (p.GetEitr() > max + 0.01f) s_eitr.SetValue(p, max);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("EhwazBond.ClampEitr#1", ex); }
        }
    }
}
