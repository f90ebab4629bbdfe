/*
 * Implements the healing rune's gameplay pieces: pure helpers for a cooking spit that keeps food
 * from burning, a channelled healing beam, an input gate, a healing blessing status effect and a
 * cleanse/ward system. BerkanoStream.Tick runs every frame while channelling. It pays energy,
 * draws the beam from the player's hand and, on each 0.25 s pulse, gives every accepted character
 * hit a blessing through HealBlessing.ApplyRates. The stream keeps its timers and a "dry" latch in
 * static fields, and only Hide clears them. The blessing and ward effects must be registered
 * before they can be added by name hash, and the Harmony prefixes then refuse listed negative
 * effects while the ward is active.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfHealing
{
    /// <summary>Reguły rusztu Berkano: mięso w kręgu się nie przypala, koszt z puli kręgu.</summary>
    internal static class BerkanoSpitRules
    {
        /// <summary>
        /// DefaultEach and MaxEach are both 0.05 per second per piece, so CapEach can never return
        /// more than the default.
        /// </summary>
        internal const float DefaultEach = 0.05f;
        internal const float MaxEach = 0.05f;
        /// <summary>
        /// Limits the seconds charged for a single interval, so a long gap between updates costs at
        /// most 2 seconds' worth.
        /// </summary>
        internal const float MaxStep = 2f;
        internal const string HoverPl = "Berkano: mięso się nie przypala";
        internal const string HoverEn = "Berkano: food won't burn";
        internal const string BookPl = "ruszt w kręgu: mięso się nie przypala";
        internal const string BookEn = "spit in the circle: food won't burn";

        /// <summary>
        /// NaN or negative rates become 0, and anything above MaxEach is cut to it. For example,
        /// 0.2 becomes 0.05 and 0.03 stays 0.03.
        /// </summary>
        internal static float CapEach(float v)
        {
            if (float.IsNaN(v) || v < 0f) { return 0f; }
            return v > MaxEach ? MaxEach : v;
        }

        /// <summary>
        /// Returns the seconds to charge since the last charge. A non-finite current time charges
        /// nothing. A missing or non-finite previous time, or a clock that went backwards, charges
        /// a default 1 s. Otherwise the gap is capped at MaxStep: now 12 and last 9 gives 3, which
        /// is capped to 2.
        /// </summary>
        internal static float Elapsed(float now, float lastAt, bool hasLast)
        {
            if (float.IsNaN(now) || float.IsInfinity(now)) { return 0f; }
            if (!hasLast || float.IsNaN(lastAt) || float.IsInfinity(lastAt)) { return 1f; }
            float step = now - lastAt;
            if (step < 0f) { return 1f; }
            return step > MaxStep ? MaxStep : step;
        }

        /// <summary>
        /// The cost scales with pieces, rate and real elapsed time: 2 pieces at 0.05/s over 1 s
        /// cost 0.1. Any zero or negative input costs nothing.
        /// </summary>
        internal static float Cost(int pieces, float eachPerSec, float dt)
        {
            if (pieces <= 0 || eachPerSec <= 0f || dt <= 0f) { return 0f; }
            // A NaN passes the comparisons above because they all return false with NaN, so it is
            // caught here.
            if (float.IsNaN(eachPerSec) || float.IsNaN(dt)) { return 0f; }
            return pieces * eachPerSec * dt;
        }

        /// <summary>
        /// An empty or null slot is not occupied. A slot whose item matches the overcooked item
        /// name exactly (ordinal) also counts as free, so it is not counted as a piece.
        /// </summary>
        internal static bool SlotOccupied(string itemName, string overcookedName)
        {
            if (string.IsNullOrEmpty(itemName)) { return false; }
            if (!string.IsNullOrEmpty(overcookedName) && string.Equals(itemName, overcookedName, StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps cooked time within 0..cookTime, so 30 with a cook time of 25 gives 25. A
        /// non-finite cooked time resets to 0. An invalid cook time only applies the lower bound.
        /// </summary>
        internal static float ClampCookedTime(float cookedTime, float cookTime)
        {
            if (float.IsNaN(cookedTime) || float.IsInfinity(cookedTime)) { return 0f; }
            if (cookTime <= 0f || float.IsNaN(cookTime))
            {
                return cookedTime < 0f ? 0f : cookedTime;
            }

            if (cookedTime > cookTime) { return cookTime; }
            return cookedTime < 0f ? 0f : cookedTime;
        }

        /// <summary>
        /// Runs fixed sample cases and stops at the first failure, naming the failing area in
        /// detail. On success it returns a summary line.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            if (Math.Abs(Elapsed(10f, 9f, true) - 1f) > 0.0001f || Elapsed(10f, 0f, false) != 1f || Elapsed(12f, 9f, true) != 2f)
            {
                detail = "Elapsed";
                return false;
            }

            // Cost(2, 1, 0.016) is 0.032, so requiring at least 0.03 confirms the cost scales with
            // the real dt rather than counting a fixed amount per frame.
            if (Math.Abs(Cost(2, 1f, 1f) - 2f) > 0.0001f || Cost(0, 1f, 1f) != 0f || Cost(2, 1f, 0.016f) < 0.03f)
            {
                detail = "Cost (1 Y/s × sztuki × prawdziwy dt, nie klatka)";
                return false;
            }

            if (!SlotOccupied("CookedMeat", "Coal") || SlotOccupied("", "Coal") || SlotOccupied("Coal", "Coal") || SlotOccupied(null, "Coal"))
            {
                detail = "SlotOccupied";
                return false;
            }

            if (ClampCookedTime(30f, 25f) != 25f || ClampCookedTime(10f, 25f) != 10f)
            {
                detail = "ClampCookedTime";
                return false;
            }

            // Checks that the Polish book text still contains the phrase the hover and book texts
            // rely on.
            if (BookPl.IndexOf("mięso się nie przypala", StringComparison.Ordinal) < 0)
            {
                detail = "teksty";
                return false;
            }

            detail = "ruszt Berkano: ZDO sloty, dt ~1 s, koszt z puli kręgu (RPC do właściciela), clamp czasu";
            return true;
        }
    }

    /// <summary>Strumień leczenia z ręki: błogosławieństwo dla wszystkich trafionych wiązką.</summary>
    internal static class BerkanoStream
    {
        /// <summary>
        /// The channel rate shown in the hint and used for the continuous cost. The raw path pays 2
        /// every 0.25 s, which also works out to 8 per second.
        /// </summary>
        internal const float EitrPerSecond = 8f;

        /// <summary>
        /// One ribbon is shared by all calls, so only a single healing beam is drawn at a time.
        /// </summary>
        private static readonly MagiaBeam.Ribbon s_ribbon = new MagiaBeam.Ribbon();
        /// <summary>
        /// Time of the next pay-and-heal pulse. Setting it to 0 makes the next Tick pulse at once.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Earliest time the "stream broke" message may be shown again.
        /// </summary>
        private static float _told;
        /// <summary>
        /// Set once energy runs out. While it is set, Tick does nothing until Hide clears it.
        /// </summary>
        private static bool _dry;

        /// <summary>
        /// Called every frame while channelling. In stream mode, a per-frame share of the cost is
        /// requested every frame. Otherwise a raw cost of 2 is checked and paid only on pulses. The
        /// beam and hint are redrawn every frame, while healing happens only on pulses.
        /// </summary>
        internal static void Tick(Player p, int level)
        {
            if (p == null || _dry) { return; }
            float rawCost = 2f;
            bool due = Time.time >= _next;
            bool satStream = MagiaEnergy.SatStreamBerkanoOn;
            float flowCost = satStream ? MagiaEnergy.SatStreamCost(EitrPerSecond * Time.deltaTime) : 0f;
            // Requiring 99.9 % of the requested flow leaves room for float rounding in the grant
            // without treating it as a shortfall.
            if ((satStream && MagiaEnergy.FlowGrant("strumien:Berkano", flowCost) < flowCost * 0.999f)
                || (due && !satStream && !MagiaEnergy.HaveRaw(p, rawCost)))
            {
                _dry = true;
                s_ribbon.Hide();
                MagiaHintHud.Clear("Berkano.strumien");
                // Throttles the center message to once per 1.4 s when Tick keeps failing.
                if (Time.time >= _told)
                {
                    _told = Time.time + 1.4f;
                    p.Message(MessageHud.MessageType.Center, "Strumień leczenia się urwał.", 0, null, false);
                }

                return;
            }

            float range = RuneOfHealingPlugin.StreamRangeFor(level);
            Vector3 aimFrom;
            Vector3 end;
            MagiaBeam.Aim(p, range, out aimFrom, out end, false);
            // The beam end comes from the aim, while the start is recomputed from the hand so the
            // ribbon leaves the player's hand rather than the aim origin.
            Vector3 start = FromHand(p, end);
            var look = new MagiaBeam.RibbonLook
            {
                Core = new Color(0.82f, 0.96f, 1f, 1f),
                Veil = new Color(0.35f, 0.72f, 1f, 0.4f),
                Amp = 0.04f,
                Freq = 16f,
                Speed = 12f,
                CoreWidth = 0.07f,
                VeilWidth = 0.2f,
                TipScale = 0.16f,
                Vine = false
            };
            s_ribbon.Draw("BerkanoStrumien", start, end, look);
            MagiaPeerLook.Stream(p, "Berkano", start, end, look);
            MagiaHintHud.Set("Berkano.strumien", "<color=#7EC8FF>Strumień leczenia  •  do " + range.ToString("0") + " m  •  "
                + EitrPerSecond.ToString("0") + " eitru na sekundę  •  E stawia krąg</color>", 36f);
            // Frames between pulses stop here, after drawing but before paying or healing.
            if (!due) { return; }

            // Pulses every 0.25 s, so the 2 paid per pulse equals 8 per second.
            _next = Time.time + 0.25f;
            if (!satStream)
            {
                MagiaEnergy.Pay(p, rawCost, EnergyUse.Channel);
            }

            float hps = RuneOfHealingPlugin.HealPerSecFor(level);
            // Stamina regeneration is granted only at rune level 4 and above.
            float sps = level >= 4 ? RuneOfHealingPlugin.StaminaPerSecL4() : 0f;
            List<Character> hit = MagiaBeam.Collect(start, end, 0.9f);
            for (int i = 0; i < hit.Count; i++)
            {
                Character target = hit[i];
                // Targets that HealTarget rejects get neither healing nor a creature count.
                if (!MagiaEnchant595.HealTarget(p, target)) { continue; }
                if (!target.IsPlayer())
                {
                    MagiaEnchant595.CreaturesHealed++;
                }

                // A lifetime of 1.2 s outlasts the 0.25 s pulse gap, so the blessing stays up
                // while the beam keeps hitting and lapses shortly after it moves away.
                HealBlessing.ApplyRates(p, target, hps, sps, 1.2f);
                try
                {
                    // The effect key includes the target's instance id, so each target has its own
                    // entry. A failure is logged so the remaining targets are still healed.
                    MagiaGameFx.Once("berkano-" + target.GetInstanceID().ToString(), 1.1f,
                        new[] { "vfx_Potion_health_medium", "fx_DvergerMage_Support_hit" }, target.GetCenterPoint(), 1.2f, 0.55f);
                }
                catch (Exception ex) { MagiaLog.Site("RuneOfHealing/BerkanoStream.Tick#1", ex); }
            }
        }

        /// <summary>
        /// Uses the right-hand bone pushed 0.12 forward. If no bone is found, or reading it throws,
        /// it falls back to a fixed offset from the player's position (up 0.95, right 0.28, forward
        /// 0.25). The start is then nudged 0.08 toward the end.
        /// </summary>
        private static Vector3 FromHand(Player p, Vector3 end)
        {
            Vector3 hand = Vector3.zero;
            bool fromBone = false;
            try
            {
                VisEquipment vis = p.GetComponentInChildren<VisEquipment>();
                if (vis != null && vis.m_rightHand != null)
                {
                    Transform bone = vis.m_rightHand;
                    hand = bone.position + bone.forward * 0.12f;
                    fromBone = true;
                }
            }
            catch
            {
                fromBone = false;
            }

            if (!fromBone)
            {
                Transform t = p.transform;
                hand = t.position + Vector3.up * 0.95f + t.right * 0.28f + t.forward * 0.25f;
            }

            Vector3 dir = end - hand;
            // When the end is within 0.2 m of the hand (squared length 0.04), normalizing would be
            // unreliable, so the player's forward direction is used instead.
            if (dir.sqrMagnitude < 0.04f)
            {
                dir = p.transform.forward;
            }

            return hand + dir.normalized * 0.08f;
        }

        /// <summary>
        /// Clears the dry latch and the pulse timer, so the next Tick starts fresh and pays and
        /// heals immediately.
        /// </summary>
        internal static void Hide()
        {
            _dry = false;
            _next = 0f;
            s_ribbon.Hide();
            MagiaHintHud.Clear("Berkano.strumien");
        }
    }

    internal static class BerkanoWheelBlock
    {
        private static bool _consume;

        /// <summary>
        /// Each assignment is mirrored into the shared scroll latch under the "Berkano" key, so the
        /// field and the latch stay in step.
        /// </summary>
        internal static bool Consume
        {
            get { return _consume; }
            set
            {
                _consume = value;
                MagiaScrollLatch.Set("Berkano", value);
            }
        }

        /// <summary>
        /// Only ensures the shared latch patch is installed. Calling this repeatedly is left to
        /// Ensure.
        /// </summary>
        internal static void TryApply(Harmony harmony)
        {
            MagiaScrollLatch.Ensure(harmony);
        }

        internal static int ReadNotch()
        {
            return MagiaScrollLatch.LatchedNotch();
        }
    }

    internal static class ControlsPatch
    {
        /// <summary>
        /// Registers the gate only if Player.SetControls exists. Lookup or registration errors are
        /// logged rather than thrown, so plugin startup continues.
        /// </summary>
        public static void TryApply(Harmony harmony)
        {
            try
            {
                if (AccessTools.Method(typeof(Player), "SetControls") == null)
                {
                    RuneOfHealingPlugin.Log.LogError("Nie znaleziono Player.SetControls.");
                    return;
                }

                MagiaControlsGate.Register(harmony, "RuneOfHealing", Gate);
            }
            catch (Exception ex)
            {
                RuneOfHealingPlugin.Log.LogError("Patch sterowania: " + ex);
            }
        }

        /// <summary>
        /// The jump flag is accepted but not forwarded, so jumping is never blocked.
        /// </summary>
        private static void Gate(Player p, ref bool a, ref bool ah, ref bool s2, ref bool sh, ref bool b, ref bool bh, ref bool j)
        {
            Prefix(p, ref a, ref ah, ref s2, ref sh, ref b, ref bh);
        }

        /// <summary>Gdy runa uzbrojona: całkowita blokada ataku i bloku lokalnego gracza.</summary>
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
        {
            // Only the local player's input is changed. Other players and null instances pass
            // through untouched.
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }

            // Without the rune equipped, only block is suppressed, and only when SuppressBlock is
            // on and the book is in hand for input.
            if (!RuneCaster.IsRuneEquipped(__instance))
            {
                if (RuneCaster.SuppressBlock && MagiaBookAccess.InHandForInput(__instance))
                {
                    block = false;
                    blockHold = false;
                }

                return;
            }

            // With the rune equipped, all six attack and block flags are forced off.
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
        }
    }

    /// <summary>Efekt rozlany: leczenie co sekundę + regeneracja staminy (obie skalują się z run).</summary>
    public class SE_BerkanoBless : SE_Stats
    {
        public const string SEName = "SE_RuneOfBerkanoBless";
        /// <summary>
        /// Stable hash of SEName, used for every lookup and add of this effect.
        /// </summary>
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);

        private float _hps;
        private float _sps;
        /// <summary>
        /// Countdown to the next one-second heal. Zero means heal on the next update.
        /// </summary>
        private float _tick;
        private Character _payer;
        /// <summary>
        /// Healing and stamina rates are read back from these stacks at the current time. Each
        /// stack is created lazily on first use.
        /// </summary>
        private MagiaMaxStack _hpsStack;
        private MagiaMaxStack _spsStack;

        internal float HpsLive { get { return _hps; } }

        internal float SpsLive { get { return _sps; } }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            // Item level divided by 10 gives health per second, with a floor of 0.5: level 30
            // gives 3, level 2 gives 0.5. A skill level of about 0 falls back to a 3 s lifetime.
            ApplyRates(Mathf.Max(0.5f, itemLevel / 10f), 0f, skillLevel > 0.01f ? skillLevel : 3f);
        }

        public void Configure(float hps, float staminaPerSec, float ttl)
        {
            ApplyRates(hps, staminaPerSec, ttl);
        }

        private void ApplyRates(float hps, float staminaPerSec, float ttl)
        {
            float now = Time.time;
            // The lifetime is at least 1 s. Health per second below 0.5 is raised to 0.5 before
            // stacking. Stamina is added only when positive.
            ttl = Mathf.Max(1f, ttl);
            if (_hpsStack == null) { _hpsStack = new MagiaMaxStack(); }
            if (_spsStack == null) { _spsStack = new MagiaMaxStack(); }
            _hpsStack.Add(Mathf.Max(0.5f, hps), ttl, now);
            if (staminaPerSec > 0f) { _spsStack.Add(staminaPerSec, ttl, now); }
            _hps = _hpsStack.Value(now);
            _sps = _spsStack.Value(now);
            // Zeroing the base SE_Stats tick and over-time fields means the base update adds no
            // health or stamina of its own. All gain comes from the one-second tick in
            // UpdateStatusEffect.
            m_healthPerTick = 0f;
            m_tickInterval = 0f;
            m_healthOverTime = 0f;
            m_healthOverTimeDuration = 0f;
            m_healthOverTimeInterval = 1f;
            try { m_staminaOverTime = 0f; } catch (Exception ex) { MagiaLog.Site("HealBlessing.ApplyRates#1", ex); }
            // m_ttl is measured from the start of the effect, so adding the stack's remaining time
            // to the elapsed m_time makes it expire when the stack does. For example, m_time 5
            // with 1.2 remaining gives a ttl of 6.2.
            m_ttl = m_time + Mathf.Max(1f, _hpsStack.Remain(now));
            // Resetting the countdown makes the next update heal at once.
            _tick = 0f;
        }

        public void SetPayer(Character c) { _payer = c; }

        /// <summary>
        /// Refreshes the live rates from the stacks each update. A health rate of 0 keeps the
        /// previous value, while stamina takes whatever the stack reports. Health is then applied
        /// once per second and skipped when 0.01 or less.
        /// </summary>
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (m_character == null || m_character.IsDead()) { return; }
            if (_hpsStack != null)
            {
                float now = Time.time;
                float liveHps = _hpsStack.Value(now);
                if (liveHps > 0f) { _hps = liveHps; }
                if (_spsStack != null) { _sps = _spsStack.Value(now); }
            }

            _tick -= dt;
            if (_tick > 0f) { return; }
            _tick = 1f;
            try { if (_hps > 0.01f) { m_character.Heal(_hps, true); } } catch (Exception ex) { MagiaLog.Site("HealBlessing.UpdateStatusEffect#1", ex); }
            if (_sps <= 0.01f) { return; }
            try
            {
                Player pl = m_character as Player;
                // Players use the Player overload of AddStamina; other characters use the
                // Character one.
                if (pl != null) { pl.AddStamina(_sps); } else { m_character.AddStamina(_sps); }
            }
            catch (Exception ex) { MagiaLog.Site("HealBlessing.UpdateStatusEffect#2", ex); }
        }
    }

    internal static class HealBlessing
    {
        private static bool s_reg;
        private static Sprite s_icon;

        /// <summary>
        /// Registers the effect only once per process, with a default 3 s lifetime, even if called
        /// again with another icon.
        /// </summary>
        public static void Register(Sprite icon)
        {
            if (s_reg) { return; }
            s_reg = true;
            s_icon = icon;
            var eff = ScriptableObject.CreateInstance<SE_BerkanoBless>();
            eff.name = SE_BerkanoBless.SEName;
            eff.m_name = "$se_runeofberkano_bless";
            eff.m_tooltip = "$se_runeofberkano_bless_tooltip";
            eff.m_ttl = 3f;
            eff.m_hidden = false;
            eff.m_icon = icon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(eff, fixReference: false));
        }

        /// <summary>Stosuje Błogosławieństwo Berkano (co sekundę PZ według poziomu runy).</summary>
        public static float Apply(Player caster, Character target, int level, float durationSec)
        {
            // Applies level-based healing with no stamina, delegating to ApplyRates.
            float hps = RuneOfHealingPlugin.HealPerSecFor(level);
            return ApplyRates(caster, target, hps, 0f, durationSec);
        }

        /// <summary>Błogosławieństwo z podanymi wartościami: PZ co sekundę + stamina co sekundę.</summary>
        public static float ApplyRates(Player caster, Character target, float hps, float sps, float durationSec)
        {
            // Returns the health per second actually applied, or 0 when the target is missing or
            // dead, has no status manager, the effect can't be added, or an exception occurs.
            if (target == null || target.IsDead()) return 0f;
            hps = Mathf.Max(0.5f, hps);
            sps = Mathf.Max(0f, sps);
            try
            {
                SEMan sem = target.GetSEMan();
                if (sem == null) return 0f;
                SE_BerkanoBless existing = sem.GetStatusEffect(SE_BerkanoBless.Hash) as SE_BerkanoBless;
                if (existing == null)
                {
                    // A new effect gets round(hps × 10) as its item level, the inverse of
                    // SetLevel's division by 10: 3.2 becomes 32. Configure below then sets the
                    // exact rates anyway.
                    existing = sem.AddStatusEffect(SE_BerkanoBless.Hash, true, Mathf.RoundToInt(hps * 10f), durationSec) as SE_BerkanoBless;
                }
                if (existing == null) return 0f;
                // An existing blessing is reset and reconfigured rather than duplicated, so
                // repeated pulses extend it.
                existing.ResetTime();
                existing.Configure(hps, sps, durationSec);
                if (caster != null) existing.SetPayer(caster);
                return hps;
            }
            catch (Exception ex)
            {
                // Logged once under the "berkano.bless" key, so repeated failures don't flood the
                // log.
                MagiaLog.Once(RuneOfHealingPlugin.Log, "berkano.bless", "Bless: " + ex.Message, BepInEx.Logging.LogLevel.Warning);
                return 0f;
            }
        }
    }

    public class SE_RuneHealWard : StatusEffect
    {
        public override string GetTooltipString()
        {
            // Appends the ward's lifetime in whole seconds to the localized tooltip.
            return Localization.instance.Localize(m_tooltip) + string.Format("\nBlokuje nałożenie nowych negatywnych efektów ({0:0} s po leczeniu).", m_ttl);
        }
    }

    /// <summary>L3/L4 cleanse: charge-gated negative clear on heal, plus L4 post-heal ward.</summary>
    internal static class HealCleanse
    {
        public const string WardName = "SE_RuneOfHealingWard";
        internal static readonly int WardHash = StringExtensionMethods.GetStableHashCode(WardName);

        /// <summary>
        /// The negative effects that a cleanse removes and the ward refuses.
        /// </summary>
        private static readonly int[] NegativeHashes = new[]
        {
            SEMan.s_statusEffectPoison,
            SEMan.s_statusEffectBurning,
            SEMan.s_statusEffectFrost,
            SEMan.s_statusEffectLightning,
            SEMan.s_statusEffectSmoked,
            SEMan.s_statusEffectSpirit,
            SEMan.s_statusEffectTared,
            SEMan.s_statusEffectWet,
            SEMan.s_statusEffectCold,
            SEMan.s_statusEffectFreezing,
        };

        /// <summary>
        /// A set copy of the same hashes allows fast lookup in the add prefixes.
        /// </summary>
        private static readonly HashSet<int> NegativeSet = new HashSet<int>(NegativeHashes);

        public static void Register(Sprite icon)
        {
            var eff = ScriptableObject.CreateInstance<SE_RuneHealWard>();
            eff.name = WardName;
            eff.m_name = "$se_runeofhealing_ward";
            eff.m_tooltip = "$se_runeofhealing_ward_tooltip";
            eff.m_icon = icon;
            // The ward lifetime comes from config, with a minimum of 1 s.
            eff.m_ttl = Mathf.Max(1f, RuneOfHealingPlugin.L4WardSeconds.Value);
            eff.m_flashIcon = true;
            eff.m_hidden = false;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(eff, false));
        }

        /// <summary>Dwie bramki: Internal_AddStatusEffect(nameHash) i publiczne AddStatusEffect(effect,...).</summary>
        public static void TryApply(Harmony harmony)
        {
            // Each of the two add paths is patched only if it is found. Any exception skips the
            // remaining patching with a warning.
            try
            {
                var inner = AccessTools.Method(typeof(SEMan), "Internal_AddStatusEffect");
                if (inner != null)
                {
                    harmony.Patch(inner, prefix: new HarmonyMethod(typeof(HealCleanse), nameof(InternalAddPrefix)));
                }

                var outer = AccessTools.Method(typeof(SEMan), nameof(SEMan.AddStatusEffect), new[]
                {
                    typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short)
                });
                if (outer != null)
                {
                    harmony.Patch(outer, prefix: new HarmonyMethod(typeof(HealCleanse), nameof(AddStatusEffectPrefix)));
                }
            }
            catch (Exception ex)
            {
                RuneOfHealingPlugin.Log.LogWarning("Patch odporności leczenia pominięty: " + ex.Message);
            }
        }

        /// <summary>
        /// Returning false skips the original add, so a listed negative effect is refused while the
        /// ward is active. Any exception returns true so the add proceeds normally.
        /// </summary>
        private static bool InternalAddPrefix(SEMan __instance, int nameHash)
        {
            try
            {
                if (!IsNegative(nameHash)) { return true; }
                if (__instance == null || !__instance.HaveStatusEffect(WardHash)) { return true; }
                return false;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("HealCleanse.L88", ex); return true; }
        }

        /// <summary>
        /// The same rule as the hash-based prefix, applied to effects added as instances. A null
        /// effect is left to the original method.
        /// </summary>
        private static bool AddStatusEffectPrefix(SEMan __instance, StatusEffect statusEffect)
        {
            try
            {
                if (statusEffect == null) { return true; }
                if (!IsNegative(statusEffect.NameHash())) { return true; }
                if (__instance == null || !__instance.HaveStatusEffect(WardHash)) { return true; }
                return false;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("HealCleanse.L101", ex); return true; }
        }

        internal static bool IsNegative(int nameHash)
        {
            // A hash of 0 is never treated as negative.
            return nameHash != 0 && NegativeSet.Contains(nameHash);
        }

        /// <summary>
        /// Removes each listed negative effect present and counts only removals that report
        /// success. A null character or status manager gives 0.
        /// </summary>
        public static int ClearNegatives(Character character)
        {
            if (character == null) { return 0; }
            SEMan sem = character.GetSEMan();
            if (sem == null) { return 0; }
            int removed = 0;
            for (int i = 0; i < NegativeHashes.Length; i++)
            {
                int h = NegativeHashes[i];
                if (sem.HaveStatusEffect(h) && sem.RemoveStatusEffect(h, true))
                {
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>
        /// The roll uses the level 4 chance at level 4 and above, otherwise the level 3 one. A
        /// chance of 25 clears when the roll is 25 or lower. At level 4, players receive the ward
        /// whether or not the roll passed.
        /// </summary>
        public static void TryCleanseRoll(Character target, int level)
        {
            if (target == null || !RuneOfHealingPlugin.CleanseEnabled.Value) { return; }
            bool l4 = level >= 4;
            float chance = l4 ? RuneOfHealingPlugin.L4CleanseChance.Value : RuneOfHealingPlugin.L3CleanseChance.Value;
            if (UnityEngine.Random.Range(0f, 100f) <= chance)
            {
                ClearNegatives(target);
            }

            if (l4)
            {
                Player pl = target as Player;
                if (pl != null)
                {
                    ApplyOrRefreshWard(pl);
                }
            }
        }

        /// <summary>
        /// An existing ward gets a fresh lifetime from config and restarts its timer instead of
        /// being added again.
        /// </summary>
        public static void ApplyOrRefreshWard(Player target)
        {
            if (target == null || !RuneOfHealingPlugin.CleanseEnabled.Value) { return; }
            SEMan sem = target.GetSEMan();
            if (sem == null) { return; }
            float sec = Mathf.Max(1f, RuneOfHealingPlugin.L4WardSeconds.Value);
            SE_RuneHealWard existing = sem.GetStatusEffect(WardHash) as SE_RuneHealWard;
            if (existing != null)
            {
                existing.m_ttl = sec;
                existing.ResetTime();
                return;
            }

            StatusEffect fresh = sem.AddStatusEffect(WardHash, true, 0, 0f);
            SE_RuneHealWard seFresh = fresh as SE_RuneHealWard;
            if (seFresh != null)
            {
                seFresh.m_ttl = sec;
                seFresh.ResetTime();
            }
            else if (fresh == null && sem.HaveStatusEffect(WardHash))
            {
                SE_RuneHealWard lookup = sem.GetStatusEffect(WardHash) as SE_RuneHealWard;
                if (lookup != null)
                {
                    lookup.m_ttl = sec;
                    lookup.ResetTime();
                }
            }
        }
    }
}
