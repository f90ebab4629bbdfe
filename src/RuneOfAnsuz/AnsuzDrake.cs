/*
 * Runs the local player's drake form. TryBegin pays the entry eitr, swaps the visible body for a
 * stripped Hatchling model and flags the player's ZDO; End reverses those steps and may start the
 * shared Ansuz cooldown. While the form lasts, Tick drains eitr, reads the attack buttons and
 * animates the model, and PushMotion sets the rigidbody's velocity from flat steering plus capped
 * climbing. The left button spawns a swept Shot bolt. The right button damages enemies within 6 m
 * and sends a routed RPC, and clients that accept it draw the ring, mist and freeze effects
 * themselves.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using MagiaRuniczna;
using MagiaRuniczna.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RuneOfAnsuz
{
    /// <summary>
    /// The <b>Drake</b> (Smok) form of Ansuz: the player rides as a flying Hatchling body.
    /// <b>LMB</b>: an ice bolt (25 m, <b>+20 Frost</b>, carries IsaZ). <b>RMB</b>: a frost breath
    /// that freezes every enemy within <b>6 m</b> for <b>2 s</b> and puts out the local player's
    /// burning (30 s cooldown). Eitr drain 3/s.
    /// <para>Riding: no climbing higher than <b>20 m above the ground or sea</b>; for 8 s after
    /// leaving the form <see cref="NoFallUntil"/> is set. The model is the vanilla Hatchling body
    /// with its own scripts removed (animation kept).</para>
    /// </summary>
    internal static class AnsuzDrake
    {
        // --- geometry / ride ---
        internal static bool LocalOn { get; private set; }
        /// <summary>
        /// Holds the level clamped and stored by the last successful TryBegin; it starts at 1 and
        /// End passes it to the cooldown.
        /// </summary>
        internal static int Level => s_level;
        /// <summary>
        /// Height cap used by ClampClimb with the value from Above, so it counts from the higher of
        /// solid ground and sea level.
        /// </summary>
        internal const float MaxAbove = 20f;   // you cannot ride higher than this over the ground
        internal const float Speed = 12f;
        internal const float DrainPerSec = 3f;
        // --- weapons ---
        internal const float ShotRange = 25f;
        internal const float ShotFrost = 20f;
        internal const float ShotEitr = 15f;
        internal const float NovaRadius = 6f;
        internal const float FreezeSeconds = 2f;
        internal const string FreezeSE = "MR_Zamrozenie";
        internal static readonly int FreezeHash = "MR_Zamrozenie".GetStableHashCode();
        internal const string RpcNova = "MR_SmokOddech2";
        internal const float NovaEitr = 40f;
        internal const float NovaCooldown = 30f;
        internal static readonly Color Ice = new Color(0.62f, 0.86f, 1f, 1f);
        internal static readonly Color IceGlow = new Color(0.55f, 0.8f, 1f, 0.5f);
        internal const string ChargeKey = "AnsuzSmok";
        /// <summary>
        /// Plain counters that this class only ever increments: bolts fired, bolts that damaged a
        /// valid enemy, characters hit by the breath, and burning effects removed.
        /// </summary>
        internal static int Shots;
        internal static int Hits;
        internal static int NovaHits;
        internal static int Extinguished;
        /// <summary>
        /// Limit the diagnostic log lines to the first five bolts fired and the first five bolt
        /// impacts.
        /// </summary>
        private static int s_diagShots;
        private static int s_diagHits;

        // --- model ---
        private static Player s_player;
        /// <summary>
        /// The level clamped by TryBegin and passed to AnsuzCooldown.Start when the form ends.
        /// </summary>
        private static int s_level = 1;
        private static GameObject s_model;
        private static Animator s_anim;
        /// <summary>
        /// The Time.time at which the breath may fire again; it starts at 0, so the first breath is
        /// never on cooldown.
        /// </summary>
        private static float s_novaReady;
        /// <summary>
        /// Button states from the previous frame, used to fire on a press edge instead of every
        /// frame while the button is held.
        /// </summary>
        private static bool s_prevLmb, s_prevPpm;
        /// <summary>
        /// Field accessor for Character.m_moveDir, built lazily on the first PushMotion and then
        /// reused.
        /// </summary>
        private static AccessTools.FieldRef<Character, Vector3> s_moveDir;
        /// <summary>
        /// Renderers that HideBody disabled, so that restoring turns back on only those and leaves
        /// renderers that were already off alone.
        /// </summary>
        private static readonly List<Renderer> s_hidden = new List<Renderer>();
        /// <summary>
        /// The ZRoutedRpc instance the two handlers were last registered on; a new instance
        /// triggers registration again.
        /// </summary>
        private static ZRoutedRpc s_reg;
        /// <summary>
        /// Burden key shared by Tick's hold and End's release, so both act on the same burden
        /// entry.
        /// </summary>
        private const string BurdenId = "forma:Smok";
        /// <summary>
        /// Time the form began; its low start value lets End grant the cooldown even if TryBegin
        /// never ran.
        /// </summary>
        private static float s_started = -999f;

        /// <summary>Free-flight climb rate (space up, crouch down).</summary>
        internal const float ClimbSpeed = 6f;

        /// <summary>
        /// The sky cap: more than half a metre over <see cref="MaxAbove"/> forces a descent;
        /// at the cap there is no more climbing.
        /// </summary>
        internal static float ClampClimb(float vy, float above)
        {
            // Above 20.5 m the climb is capped at -3 m/s. For example, with 6 m/s up at 21 m it
            // returns -3, while a faster -6 m/s dive passes through unchanged.
            if (above > MaxAbove + 0.5f) return Mathf.Min(vy, -3f);   // way over: fall back down
            // Between 20 m and 20.5 m only upward speed is removed: 6 m/s at 20.2 m becomes 0, but
            // -6 m/s still descends. The half-metre band keeps the rider from bouncing at the cap.
            if (above >= MaxAbove && vy > 0f) return 0f;              // at the cap: no more
            return vy;
        }
        /// <summary>
        /// Layer mask for Above's ground ray, built on first use; zero means it has not been built
        /// yet.
        /// </summary>
        private static int s_groundMask;          // cached once
        internal const float ShotSpeed = 30f;     // bolt speed, m/s
        internal const float NoFallAfter = 8f;    // 8 s of grace after leaving
        /// <summary>
        /// Set by End to 8 s after the form breaks; it is only written here, for use by other code.
        /// </summary>
        internal static float NoFallUntil { get; private set; }

        /// <summary>The ice bolt's hit: +20 Frost, IsaZ riding it.</summary>
        internal static HitData ShotHit(Vector3 point, Vector3 dir)
        {
            // Only the instant frost value is filled, so the hit built from this packet carries 20
            // frost damage tagged with the charge key as its source.
            var pkt = new MrPacket { Source = ChargeKey };
            pkt.Instant.m_frost = ShotFrost;
            var h = MrEffects.BuildHit(pkt, point, dir);
            // The status effect hash is overwritten after BuildHit, so the bolt applies the IsaZ
            // effect whatever the packet produced.
            h.m_statusEffectHash = MagiaEnchantWeapons.IsazHash;    // the shot carries IsaZ
            h.m_hitType = HitData.HitType.PlayerHit;
            h.m_skill = Skills.SkillType.ElementalMagic;
            // A zero skill raise means bolt hits give no ElementalMagic skill gain.
            h.m_skillRaiseAmount = 0f;
            return h;
        }

        /// <summary>The breath: a bare blast carrying only the freezing root status effect.</summary>
        internal static HitData NovaHit(Vector3 point, Vector3 dir)
        {
            // The breath packet has no damage set, so the hit's effect comes from the freeze
            // status hash assigned below.
            var h = MrEffects.BuildHit(new MrPacket { Source = "AnsuzSmokOddech" }, point, dir);
            h.m_statusEffectHash = FreezeHash;
            h.m_hitType = HitData.HitType.PlayerHit;
            h.m_skill = Skills.SkillType.ElementalMagic;
            h.m_skillRaiseAmount = 0f;
            return h;
        }

        /// <summary>
        /// Registers the freeze root status effect under FreezeSE with a 2 s duration; FreezeHash
        /// is derived from the same string so NovaHit can refer to it.
        /// </summary>
        internal static void Register()
        {
            MagiaEnchantWeapons.AddRoot(FreezeSE, "Zamrożenie", FreezeSeconds);
        }

        /// <summary>
        /// Returns false without side effects when any other Ansuz form or flight is active, when
        /// the cooldown runs, or when eitr is short. After payment it sets the static state, then
        /// spawns the model before hiding the body, because HideBody skips renderers under the
        /// model.
        /// </summary>
        internal static bool TryBegin(Player p, int level)
        {
            // Only one Ansuz form can run at a time: wolf, serpent and flight are all checked as
            // well as this form.
            if (p == null || LocalOn || AnsuzWolf.LocalOn || AnsuzSerpent.LocalOn || AnsuzFlight.LocalFlying) return false;
            level = RuneOfAnsuzPlugin.ClampLevel(level);
            // The cooldown is checked before any payment, so a blocked attempt costs nothing.
            if (AnsuzCooldown.IsOnCooldown(p)) { p.Message(MessageHud.MessageType.Center, "Smok: odnowienie (" + AnsuzCooldown.FormatLeft(p) + ")"); return false; }
            float cost = RuneOfAnsuzPlugin.EnterCost(level);
            // A prepaid entry zeroes the cost, so the Have and Pay steps below are skipped and
            // only a cast is recorded for the stats.
            bool prepaid = AnsuzFlowPay.TakePrepaid();
            if (prepaid) cost = 0f;
            float rate = 1f;
            // The rate scales only the affordability check; if reading it throws, 1 is used, and
            // its floor of 0.01 keeps a tiny positive multiplier.
            try { rate = Mathf.Max(0.01f, MagiaEnergy.Rate()); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.TryBegin#1", e); }
            // Costs of 0.01 or less count as free and skip both the check and the payment.
            if (cost > 0.01f && !MagiaEnergy.Have(p, cost * rate)) { p.Message(MessageHud.MessageType.Center, "Za mało eitru, aby stać się smokiem."); return false; }
            if (cost > 0.01f)
            {
                MagiaRuniczna.MagiaEnergy.Pay(p, cost, MagiaRuniczna.EnergyUse.Cast);
                try { MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Ansuz, cost); MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Ansuz); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.TryBegin#2", e); }
            }
            // A prepaid entry still counts as a cast in the rune stats, though no eitr is
            // recorded.
            if (prepaid) { try { MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Ansuz); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.TryBegin#3", e); } }

            // The player reference and start time must be set before SpawnModel and End rely on
            // them.
            s_player = p;
            s_level = level;
            s_started = Time.time;
            LocalOn = true;
            SpawnModel(p);
            HideBody(p, true);
            SetZdo(p, true);
            AnsuzSfx.Play(p, "smok.odmiana");
            p.Message(MessageHud.MessageType.Center,
                "Smok. Spacja w górę, kucanie w dół. Lewy przycisk: lodowy pocisk. Prawy: mroźny oddech.");
            return true;
        }

        /// <summary>
        /// Safe to call when the form is already off: the burden is always released, and the rest
        /// runs only if the form is on or a model is left over. The reason "cleanup" suppresses the
        /// sound and the cooldown.
        /// </summary>
        internal static void End(string reason)
        {
            // Released before the early return, so the burden entry is dropped even when the form
            // has already ended.
            MagiaEnergy.BurdenRelease(BurdenId);
            // A second End call returns here, because the first cleared LocalOn and the model.
            if (!LocalOn && s_model == null) return;
            Player p = s_player;
            // The cooldown only starts once the form has lasted more than 2 s.
            bool allowCooldown = UnityEngine.Time.time - s_started > 2f;
            // The transformation sound plays only for a live form that did not end through
            // cleanup.
            if (p != null && LocalOn && reason != "cleanup") AnsuzSfx.Play(p, "smok.odmiana");    // the form breaks: the drake's sound
            LocalOn = false;
            // The grace period is set on every ending, including death and cleanup.
            NoFallUntil = Time.time + NoFallAfter;
            HideBody(p, false);
            if (s_model != null) Object.Destroy(s_model);
            s_model = null;
            s_anim = null;
            if (p != null)
            {
                SetZdo(p, false);
                // The cooldown needs both more than 2 s of form time and a reason other than
                // cleanup. A form dropped after 1.5 s therefore costs the entry eitr but starts no
                // cooldown.
                if (allowCooldown && reason != "cleanup") AnsuzCooldown.Start(p, s_level);
            }
            s_player = null;
        }

        /// <summary>
        /// Per-frame driver for the local player. It registers the RPCs, ends the form on death or
        /// lack of eitr, then handles buttons, animation and hiding, and refreshes the hint text.
        /// </summary>
        internal static void Tick(Player p)
        {
            // Runs before the form check, so this client can handle other players' breath and bolt
            // RPCs even when it is not a drake.
            EnsureRpc();

            // Everything below applies only to the local player, and only while the form is on.
            if (!LocalOn || p == null || p != Player.m_localPlayer) return;
            if (p.IsDead()) { End("death"); return; }

            // Capping dt at 0.05 s limits a long frame's drain to 0.15 eitr. At 60 fps the drain
            // is about 0.05 eitr per frame.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.05f);

            // The ride drain.
            float drain = DrainPerSec * dt;
            // Two drain modes: with the burden system on, the form holds a load that can end it;
            // otherwise eitr is paid directly each frame.
            bool burden = MagiaEnergy.BurdenOn;
            if (burden)
            {
                if (drain > 0f || MagiaEnergyLabels.FormTimeOnly)
                {
                    // A true result from Hold ends the form; the burden is released first and the
                    // form-break message is shown.
                    if (AnsuzOutText.Hold(BurdenId, DrainPerSec, MagiaRuniczna.AnsuzFlowFormRules.BaseLoad(3)))
                    {
                        MagiaEnergy.BurdenRelease(BurdenId);
                        p.Message(MessageHud.MessageType.Center, AnsuzOutText.Form(true));
                        End("eitr");
                        return;
                    }
                }
                else MagiaEnergy.BurdenRelease(BurdenId);
            }
            // The direct drain checks the raw amount so the last frame's cost is affordable before
            // paying; running dry ends the form.
            if (!burden && drain > 0f)
            {
                if (!MagiaEnergy.HaveRaw(p, drain)) { p.Message(MessageHud.MessageType.Center, "Eitr się skończył. Znowu jesteś sobą."); End("eitr"); return; }
                MagiaEnergy.Pay(p, drain, MagiaRuniczna.EnergyUse.Channel);
                try { MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Ansuz, drain); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.Tick#stats", e); }
            }
            // Buttons come before animation, so the model's pose reflects this frame's velocity.
            TickButtons(p);
            Animate(p);
            KeepHidden();

            // Both attacks on one hint line: [LPM] | [PPM] with the breath's cooldown.
            try
            {
                // Seconds left on the breath cooldown, floored at zero; the hint shows them whole
                // and omits them once the breath is ready.
                float cd = Mathf.Max(0f, s_novaReady - Time.time);
                MagiaRuniczna.MagiaHintHud.Set("Ansuz.drake",
                    "<color=#C8B8FF>Smok</color>  ·  LPM: lodowy pocisk " + MagiaCharges.Pips(ChargeKey)
                    + "  ·  PPM: oddech" + (cd > 0f ? $" {cd:0} s" : "")
                    + "  ·  E: odmień" + AnsuzOutText.LoadTag("smok"), 0.4f);
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.Tick#hint", e); }
        }

        /// <summary>Free flight: climb (space up / crouch down), the sky cap, speed and wing sound.</summary>
        internal static void PushMotion(Character ch)
        {
            // Works only on the local player's own Character while the form is on, and needs a
            // rigidbody to write to.
            if (!LocalOn || ch == null || ch != Player.m_localPlayer) return;
            var rb = ch.GetComponent<Rigidbody>();
            if (rb == null) return;
            // The field accessor is built once through reflection and then reused every frame.
            if (s_moveDir == null) s_moveDir = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
            // Vertical input is dropped, so height comes only from the jump and crouch buttons
            // below.
            Vector3 md = s_moveDir(ch); md.y = 0f;
            // Normalising only above length 1 keeps diagonal input as fast as straight input and
            // leaves slow analog input slow.
            if (md.sqrMagnitude > 1f) md.Normalize();

            // Free flight: space goes up, crouch goes down.
            float vy = 0f;
            try
            {
                if (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump")) vy += ClimbSpeed;
                if (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch")) vy -= ClimbSpeed;
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.PushMotion#input", e); }
            // Jump and crouch cancel each other to 0; the result then passes the sky cap against
            // height over the ground or sea.
            vy = ClampClimb(vy, Above(ch.transform.position));

            // Terrain flight: speed factor from ash ground and burning.
            float v = AnsuzFormsConfig.On
                ? AnsuzFormRules.DragonSpeed(
                    AnsuzEnvironment.IsAsh(ch.transform.position),
                    ch.GetSEMan().HaveStatusEffect("Burning".GetStableHashCode()))
                : 1f;
            // Horizontal speed is 12 m/s times the terrain factor, and climb speed is scaled by
            // the same factor. With no factor, holding jump gives 6 m/s up.
            var dir = md * (Speed * v);
            vy *= v;
            // The whole velocity is overwritten every call, so gravity and earlier momentum have
            // no lasting effect while riding.
            rb.linearVelocity = new Vector3(dir.x, vy, dir.z);
            // Wing sound plays while climbing faster than 0.1 m/s or while steering input exceeds
            // half strength (squared length 0.25).
            AnsuzSfx.Flap(ch as Player, "smok.skrzydla", vy > 0.1f || md.sqrMagnitude > 0.25f);
        }

        /// <summary>Metres over whatever is directly below (ground or sea, whichever is higher).</summary>
        internal static float Above(Vector3 pos)
        {
            // The layer set covers static solids, terrain, pieces and vehicles but no character
            // layers, so a creature beneath never counts as ground.
            if (s_groundMask == 0)
                s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            // If the ray misses and ZoneSystem is absent, ground stays at the lowest float and the
            // sea level alone decides.
            float ground = float.MinValue;
            // The true solid under you, never a creature.
            if (Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 200f, s_groundMask, QueryTriggerInteraction.Ignore))
                ground = hit.point.y;
            else if (ZoneSystem.instance != null)
                try { ground = ZoneSystem.instance.GetGroundHeight(pos); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.Above", e); }
            // Without a ZoneSystem the sea level is taken as 30. Example: at y 50 over ground at
            // 35 and sea at 30, the result is 15 m; over open water at 10 it is 20 m.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            return pos.y - Mathf.Max(ground, sea);
        }

        // --- buttons: LMB = ice bolt, RMB = frost breath ---
        private static void TickButtons(Player p)
        {
            // Both buttons default to not pressed, so an input error never fires an attack.
            bool lmb = false, rmb = false;
            try { lmb = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack"); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.Buttons#1", e); }
            // If the right-button check throws, the raw mouse button alone is used.
            try { rmb = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock") || Input.GetMouseButton(1); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.Buttons#2", e); rmb = Input.GetMouseButton(1); }
            // Attacks are ignored while the radial menu, inventory, menu, map, console or a text
            // field is open.
            bool live = !Hud.InRadial() && !InventoryGui.IsVisible() && !Menu.IsVisible()
                        && !Minimap.IsOpen() && !Console.IsVisible() && !TextInput.IsVisible();
            // Raw button states are kept apart because the flow-pay path may rewrite lmb and rmb.
            bool ansuzLmb = lmb, ansuzRmb = rmb;
            // When flow pay handles the bolt, its Action result replaces the button. It gets the
            // held state, the press edge, whether a shot is possible, and the eitr price.
            if (!MagiaRuniczna.MagiaLightThrow.On && MagiaRuniczna.AnsuzFlowPay.ActionOn("pocisk"))
            {
                lmb = MagiaRuniczna.AnsuzFlowPay.Action("pocisk", ansuzLmb && live, ansuzLmb && live && !s_prevLmb,
                    MagiaRuniczna.MagiaCharges.CanSpend(ChargeKey, out _) && Cam() != null, ShotEitr);
                // Clearing the previous state lets the edge test below pass on any frame Action
                // returns true, so holding can fire repeatedly.
                s_prevLmb = false;      // holding fires while it lasts
            }
            // Without flow pay this fires only on the frame the button goes down.
            if (live && lmb && !s_prevLmb) TryShot(p);
            if (MagiaRuniczna.AnsuzFlowPay.ActionOn("oddech"))
            {
                rmb = MagiaRuniczna.AnsuzFlowPay.Action("oddech", ansuzRmb && live, ansuzRmb && live && !s_prevPpm,
                    Time.time >= s_novaReady, NovaEitr);
                s_prevPpm = false;      // continuous the same way
            }
            if (live && rmb && !s_prevPpm) TryNova(p);
            // Previous states are saved from the possibly rewritten values; the flow-pay lines
            // below then replace them with the raw buttons.
            s_prevLmb = lmb; s_prevPpm = rmb;
            // Under flow pay the raw button is stored, so next frame's press edge passed to Action
            // comes from the physical button.
            if (!MagiaRuniczna.MagiaLightThrow.On && MagiaRuniczna.AnsuzFlowPay.ActionOn("pocisk")) s_prevLmb = ansuzLmb;
            if (MagiaRuniczna.AnsuzFlowPay.ActionOn("oddech")) s_prevPpm = ansuzRmb;
        }

        private static Transform Cam()
        {
            // GameCamera is preferred; Camera.main is used only when it is absent, and null means
            // no aiming is possible.
            return GameCamera.instance != null ? GameCamera.instance.transform
                 : (Camera.main != null ? Camera.main.transform : null);
        }

        private static void TryShot(Player p)
        {
            string why;
            // A charge must be available; the reason is shown only when one is given.
            if (!MagiaCharges.CanSpend(ChargeKey, out why)) { if (why != null) p.Message(MessageHud.MessageType.Center, why); return; }
            // With light throw on, the bolt counts as prepaid too, and no eitr is checked, paid or
            // recorded.
            bool prepaid = MagiaRuniczna.AnsuzFlowPay.TakePrepaid() || MagiaRuniczna.MagiaLightThrow.On;
            float rate = Mathf.Max(0f, MagiaEnergy.Rate());
            // Eitr is checked before the camera, so a shot refused for cost reports it even when
            // no camera exists.
            if (!prepaid && !MagiaEnergy.Have(p, ShotEitr * rate)) { p.Message(MessageHud.MessageType.Center, "Za mało eitru na lodowy pocisk."); return; }
            Transform cam = Cam();
            if (cam == null) return;

            // Payment comes only after the camera check, so a missing camera never costs eitr.
            if (!prepaid) MagiaEnergy.Pay(p, ShotEitr, MagiaRuniczna.EnergyUse.Cast);

            // Origin in front of the player, aimed at the world point (so the bolt lands where you look).
            Vector3 from = p.transform.position + Vector3.up * 0.9f + p.transform.forward * 0.8f;
            // Fallback aim point: 25 m past the spawn point along the view. With the camera 3 m
            // from the spawn, it lies 28 m from the camera.
            Vector3 to = cam.position + cam.forward * (ShotRange + Vector3.Distance(cam.position, from));
            // A 55 m camera ray that hits something other than the caster gives the real aim
            // point, so the bolt heads where the crosshair points.
            if (Physics.Raycast(cam.position, cam.forward, out RaycastHit rh, 55f, MagiaLmbExtras.HitMask(),
                                QueryTriggerInteraction.Ignore) && !rh.collider.transform.IsChildOf(p.transform))
                to = rh.point;
            // If the aim point is almost on the spawn point (under 0.1 m), the camera's forward is
            // used so the direction is never zero.
            Vector3 dir = (to - from);
            if (dir.sqrMagnitude < 0.01f) dir = cam.forward;
            dir.Normalize();

            string removed;
            // The charge is spent only once every check has passed.
            MagiaCharges.TrySpend(ChargeKey, out removed);
            var go = new GameObject("AnsuzSmokPocisk");
            go.transform.position = from;
            go.transform.rotation = Quaternion.LookRotation(dir);
            // The copied vanilla look and the drawn ice look are stacked on the same object; the
            // bolt's own sweep handles flight and hits.
            bool look = ShotLook(go.transform);           // a copy of the vanilla projectile's look, if any
            IceBoltLook(go.transform);                    // white dot and ice-blue body
            var shot = go.AddComponent<Shot>();
            shot.Init(p, dir);
            PlayCastFx(from, dir);                        // the cast burst: EffectList, sent to peers too
            AnsuzSfx.Play(p, "smok.strzal");
            // The cast effect is played locally and also broadcast, and OnFx skips it on the
            // sender.
            SendFx(FxCast, from, dir);

            if (s_diagShots < 5) { s_diagShots++; MagiaRuniczna.MagiaRunicznaPlugin.Log?.LogInfo(
                $"Ansuz Smok: pocisk #{Shots + 1} z {from} kierunek {dir}, kopia gry {(look ? "tak" : "nie")}"); }
            // Peers get a bolt visual from the spawn point, at most 25 m long, at 30 m/s, matching
            // the local flight.
            try { MagiaRuniczna.MagiaPeerLook.Bolt(p, from, from + dir * Mathf.Min(ShotRange, Vector3.Distance(from, to)),
                    Ice, IceGlow, 30f, go, 0, 0, 0); }  // peers see the bolt too
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.TryShot#peer", e); }
            if (!prepaid) try { MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Ansuz, ShotEitr); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.TryShot#stats", e); }
            Shots++;
        }

        /// <summary>
        /// The bolt's look: a COPY of the Hatchling's own attack projectile prefab. Its Projectile,
        /// network, Aoe and TimedDestruction scripts, colliders and rigidbodies are removed (our
        /// sweep decides hits). False = our own bolt only.
        /// </summary>
        private static GameObject s_shotSrc;
        /// <summary>
        /// Set before the search, so the prefab lookup runs only once even when no projectile is
        /// found.
        /// </summary>
        private static bool s_shotLooked;

        /// <summary>
        /// Copies the Hatchling's attack projectile under the given transform for its look only. It
        /// returns false when no source exists or copying throws.
        /// </summary>
        private static bool ShotLook(Transform parent)
        {
            try
            {
                if (!s_shotLooked)
                {
                    // The first default item whose attack has a projectile becomes the source.
                    s_shotLooked = true;
                    // Hatchling's default weapon: its attack projectile.
                    GameObject well = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Hatchling") : null;
                    var den = well != null ? well.GetComponent<Humanoid>() : null;
                    if (den != null && den.m_defaultItems != null)
                        foreach (var it in den.m_defaultItems)
                        {
                            var id = it != null ? it.GetComponent<ItemDrop>() : null;
                            var pj = id != null && id.m_itemData != null && id.m_itemData.m_shared != null
                                     && id.m_itemData.m_shared.m_attack != null ? id.m_itemData.m_shared.m_attack.m_attackProjectile : null;
                            if (pj != null) { s_shotSrc = pj; break; }
                        }
                    MagiaRuniczna.MagiaRunicznaPlugin.Log?.LogInfo("Ansuz Smok (0.40.62): pocisk " + (s_shotSrc != null ? s_shotSrc.name : "brak – kula zastępcza"));
                }
                if (s_shotSrc == null) return false;
                // Network init is disabled during the copy so the clone does not register a
                // ZNetView; the finally block turns it back on even if Instantiate throws.
                ZNetView.m_forceDisableInit = true;
                GameObject c;
                try { c = Object.Instantiate(s_shotSrc, parent.position, parent.rotation); }
                finally { ZNetView.m_forceDisableInit = false; }
                // Keep the look and the effects; the vanilla projectile/net scripts must
                // not move or hit.
                foreach (var m in c.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (m == null) continue;
                    string tn = m.GetType().Name;
                    // Behaviours are matched by type name: the projectile, anything network
                    // related, area damage and timed destruction are removed at once so they never
                    // run on the copy.
                    if (tn == "Projectile" || tn.Contains("ZNet") || tn.Contains("ZSync")
                        || tn == "Aoe" || tn == "TimedDestruction")
                        Object.DestroyImmediate(m);
                }
                // Colliders and rigidbodies go too, so the copy can neither collide nor fall; they
                // are removed at the end of the frame.
                foreach (var col in c.GetComponentsInChildren<Collider>(true)) Object.Destroy(col);
                foreach (var rb in c.GetComponentsInChildren<Rigidbody>(true)) Object.Destroy(rb);
                // Parenting keeps the world pose, so the copy travels with the bolt object.
                c.transform.SetParent(parent, true);
                return true;
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.ShotLook", e); return false; }
        }

        // ====== The ice bolt's look: white dot, ice-blue body, trail and light ======
        internal const float TrailSeconds = 0.25f;     // trail length
        internal const float BoltLight = 6f;

        /// <summary>The look: a white dot at the tip and an ice-blue body behind it, a light and a trail.</summary>
        internal static void IceBoltLook(Transform t)
        {
            try
            {
                // Two bodies are layered: a small white core of size 0.16 and a larger translucent
                // ice-blue one of size 0.38.
                MagiaRuniczna.MagiaBeam.BoltBody(t, UnityEngine.Color.white, 0.16f);          // the dot
                MagiaRuniczna.MagiaBeam.BoltBody(t, IceGlow, 0.38f);                          // the blue body
                // An unshadowed point light with a 6 m range lets the bolt light its surroundings
                // as it flies.
                var l = t.gameObject.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = Ice;
                l.intensity = 2.2f;
                l.range = 6f;
                l.shadows = LightShadows.None;
                var tr = t.gameObject.AddComponent<TrailRenderer>();
                tr.time = TrailSeconds;
                tr.startWidth = 0.28f;
                tr.endWidth = 0f;
                tr.minVertexDistance = 0.1f;
                // Falls back from the sprite shader to an unlit one; if neither exists, the trail
                // keeps its default material.
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (shader != null)
                {
                    var mat = new Material(shader);
                    tr.sharedMaterial = mat;
                    // The created material is registered with a MagiaOwnedMaterial component on
                    // the same object.
                    t.gameObject.AddComponent<MagiaOwnedMaterial>().Mat = mat;
                }
                tr.startColor = new Color(0.8f, 0.95f, 1f, 0.9f);
                tr.endColor = new Color(0.55f, 0.8f, 1f, 0f);
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.IceBoltLook", e); }
        }

        // ====== the game's own effects for the drake's bolts ======
        internal const int FxCast = 0, FxImpact = 1, FxFizzle = 2;
        internal const string RpcFx = "MR_SmokFx";
        private static EffectList s_castFx, s_hitFx;

        /// <summary>
        /// Builds the cast and hit effect lists once, from the Hatchling's first projectile attack.
        /// They stay empty lists if nothing is found, so callers can test HasEffects without null
        /// checks.
        /// </summary>
        private static void EnsureFx()
        {
            // Cast effects are non-null after the first call, even a failed one, so the lookup is
            // never repeated.
            if (s_castFx != null) return;
            s_castFx = new EffectList();
            s_hitFx = new EffectList();
            try
            {
                // Hatchling's default attack: its trigger/start effects and its projectile's hit effects.
                GameObject well = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Hatchling") : null;
                Humanoid den = well != null ? well.GetComponent<Humanoid>() : null;
                if (den != null && den.m_defaultItems != null)
                    foreach (GameObject ditem in den.m_defaultItems)
                    {
                        Attack att = ditem != null && ditem.GetComponent<ItemDrop>() != null
                                     ? ditem.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack : null;
                        if (att == null || att.m_attackProjectile == null) continue;
                        // The trigger effect is used when it has entries; otherwise the start
                        // effect, or the empty list if the start effect is null.
                        s_castFx = att.m_triggerEffect != null && att.m_triggerEffect.HasEffects() ? att.m_triggerEffect : att.m_startEffect ?? s_castFx;
                        // Hit effects come from the Projectile component on the attack's
                        // projectile prefab.
                        var pr = att.m_attackProjectile.GetComponent<Projectile>();
                        if (pr != null && pr.m_hitEffects != null) s_hitFx = pr.m_hitEffects;
                        // Only the first item with a projectile attack is used.
                        break;
                    }
                MagiaRuniczna.MagiaRunicznaPlugin.Log?.LogInfo("Ansuz Smok (0.40.66): efekty strzału "
                    + (s_castFx.HasEffects() ? "z gry" : "brak") + ", trafienia " + (s_hitFx.HasEffects() ? "z gry" : "brak"));
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.EnsureFx", e); }
        }

        internal static void PlayCastFx(Vector3 at, Vector3 dir)
        {
            // Plays at the given point, facing along dir; an empty list plays nothing.
            EnsureFx();
            try { if (s_castFx.HasEffects()) s_castFx.Create(at, Quaternion.LookRotation(dir), null, 1f); }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.PlayCastFx", e); }
        }

        internal static void PlayImpactFx(Vector3 at, Vector3 dir, float scale = 1f)
        {
            EnsureFx();
            try { if (s_hitFx.HasEffects()) s_hitFx.Create(at, Quaternion.LookRotation(-dir), null, scale); }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.PlayImpactFx#1", e); }
            // The mist burst scales with the impact: speed 1.0 at full scale and 0.7 at the fizzle
            // scale 0.5, lasting 0.45 s.
            IceBurst(at, 0.6f * scale + 0.4f, 40, WaveSeconds);           // plus the ice burst
        }

        /// <summary>A small controlled ice-mist burst (breath, impact splash, frozen targets).</summary>
        internal static void IceBurst(Vector3 at, float speed, int count, float life)
        {
            try
            {
                var go = new GameObject("AnsuzSmokSzron");
                go.transform.position = at;
                var ps = go.AddComponent<ParticleSystem>();
                // A newly added ParticleSystem may already be playing; stopping and clearing it
                // first lets the main module's duration and loop settings be changed.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var m = ps.main;
                m.duration = 0.2f;
                m.loop = false;
                m.startLifetime = life;
                // Particle speed ranges from half to 1.6 times the given speed, so a speed of 10
                // gives 5 to 16 m/s.
                m.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed * 1.6f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.3f);
                m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.85f, 0.95f, 1f, 0.9f), new Color(0.55f, 0.8f, 1f, 0.6f));
                m.simulationSpace = ParticleSystemSimulationSpace.World;
                m.gravityModifier = 0.15f;
                var em = ps.emission;
                em.rateOverTime = 0f;
                // All particles come from one burst at time 0 with no continuous emission; the
                // count is cast to short.
                em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
                var sh = ps.shape;
                sh.shapeType = ParticleSystemShapeType.Sphere;
                sh.radius = 0.1f;
                var col = ps.colorOverLifetime;
                col.enabled = true;
                var g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Ice, 1f) },
                          new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
                col.color = g;
                var r = go.GetComponent<ParticleSystemRenderer>();
                Shader shader = Shader.Find("Sprites/Default");
                if (r != null && shader != null)
                {
                    var mat = new Material(shader);
                    r.sharedMaterial = mat;
                    go.AddComponent<MagiaOwnedMaterial>().Mat = mat;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                ps.Play();
                // The object outlives the longest particle by 1.5 s before it is destroyed.
                Object.Destroy(go, life + 1.5f);
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.IceBurst", e); }
        }

        private static void SendFx(int kind, Vector3 at, Vector3 dir)
        {
            // Target 0 sends to every peer, the sender included; OnFx discards the sender's own
            // copy.
            try { if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcFx, kind, at, dir); }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.SendFx", e); }
        }
        private static void OnFx(long sender, int kind, Vector3 at, Vector3 dir)
        {
            // The sender already played this effect locally, so its own echo is ignored.
            if (ZNet.instance != null && sender == ZNet.GetUID()) return;                 // our own client reacted already
            // Effects more than 120 m from the local player are skipped.
            if (Player.m_localPlayer != null && (Player.m_localPlayer.transform.position - at).sqrMagnitude > 120f * 120f) return;
            // A zero direction would give an invalid look rotation, so world forward is used
            // instead.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            if (kind == FxCast) { PlayCastFx(at, dir); return; }
            // Anything other than a cast plays an impact: full scale for a hit, half for a bolt
            // that ran out of range.
            PlayImpactFx(at, dir, kind == FxFizzle ? 0.5f : 1f);
        }

        private static void TryNova(Player p)
        {
            // The cooldown is checked before any payment, and the remaining seconds are shown
            // whole.
            float left = s_novaReady - Time.time;
            if (left > 0f) { p.Message(MessageHud.MessageType.Center, $"Oddech: odnowienie {left:0} s"); return; }
            bool prepaid = MagiaRuniczna.AnsuzFlowPay.TakePrepaid();
            float rate = Mathf.Max(0f, MagiaEnergy.Rate());
            if (!prepaid && !MagiaEnergy.Have(p, NovaEitr * rate)) { p.Message(MessageHud.MessageType.Center, "Za mało eitru na mroźny oddech."); return; }
            if (!prepaid) MagiaEnergy.Pay(p, NovaEitr, MagiaRuniczna.EnergyUse.Cast);
            // The cooldown is set right after payment; the 30 s is passed through CapCooldown,
            // whose result decides the real wait.
            s_novaReady = Time.time + MagiaRuniczna.MagiaBookItem.CapCooldown(NovaCooldown);
            AnsuzSfx.Play(p, "smok.oddech");

            Vector3 at = p.transform.position;
            long caster = p.GetPlayerID();
            int hits = 0;
            // Damage is dealt here on the caster's client only; the broadcast below carries the
            // visual effects alone.
            foreach (Character ch in Character.GetAllCharacters())
            {
                // Bosses are skipped, and so is anything MagiaHostileFilter rejects for this
                // caster.
                if (ch == null || ch.IsBoss() || !MagiaRuniczna.MagiaHostileFilter.IsValidEnemy(ch, caster)) continue;
                // A squared-distance test against 36 includes everyone within 6 m of the caster's
                // feet, in all three dimensions.
                if ((ch.transform.position - at).sqrMagnitude > NovaRadius * NovaRadius) continue;
                // The push direction points away from the caster; a target at the exact same
                // position gets a zero direction.
                var h = NovaHit(ch.GetCenterPoint(), (ch.transform.position - at).normalized);
                h.SetAttacker(p);
                ch.Damage(h);
                hits++;
            }
            NovaHits += hits;

            // Everyone sees the blast and the freeze looks; the local player in the radius is put out.
            try { if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcNova, at, caster); else OnNova(0, at, caster); }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.TryNova#rpc", e); }
            // Eitr stats are recorded only for paid breaths, matching the payment above.
            if (!prepaid) try { MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Ansuz, NovaEitr); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.TryNova#stats", e); }
            p.Message(MessageHud.MessageType.Center, hits <= 0 ? "Mroźny oddech." : $"Mroźny oddech: zamrożono {hits}");
        }

        // ----- RPC registration (re-done whenever a new routed RPC instance appears) -----
        private static void EnsureRpc()
        {
            // Registration runs once per ZRoutedRpc instance, so a reconnect that creates a new
            // instance registers both handlers again.
            if (ZRoutedRpc.instance == null || s_reg == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<Vector3, long>(RpcNova, OnNova);
            ZRoutedRpc.instance.Register<int, Vector3, Vector3>(RpcFx, OnFx);
            s_reg = ZRoutedRpc.instance;
        }

        private static void OnNova(long sender, Vector3 at, long casterPid)
        {
            try
            {
                // A direct call (sender 0) is accepted only when no routed RPC exists. An RPC is
                // accepted only if MagiaPeerIdentity matches the sender to the caster within 8 m
                // of the point.
                if (sender == 0 ? ZRoutedRpc.instance != null : !MagiaPeerIdentity.Matches(sender, casterPid, at, 8f)) return;
                Ring(at);
                NovaMist(at);
                FreezeLooks(at, casterPid);        // every client shows its own folk freezing
                Player lp = Player.m_localPlayer;
                // Only the local player is checked, against the same 6 m sphere; the caster stands
                // at the centre, so their own burning is removed too.
                if (lp != null && !lp.IsDead() && (lp.transform.position - at).sqrMagnitude <= NovaRadius * NovaRadius)
                {
                    SEMan sm = lp.GetSEMan();          // the breath still puts out your fire if you stand in it
                    if (sm != null && sm.HaveStatusEffect(SEMan.s_statusEffectBurning))
                    {
                        sm.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                        Extinguished++;
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("AnsuzDrake.OnNova", e); }
        }

        // ---- the breath's expanding frost ring ----
        internal const float WaveSeconds = 0.45f;
        internal const float WaveFade = 0.5f;

        /// <summary>
        /// Ring radius over time with ease-out. At t 0 it is 0.4 m, at 0.225 s k becomes 0.75 and r
        /// is 4.6 m, and from 0.45 s on it stays at 6 m.
        /// </summary>
        internal static float WaveRadius(float t)
        {
            // Time is normalised to 0..1 over the 0.45 s wave, so later times hold the full
            // radius.
            float k = Mathf.Clamp01(t / WaveSeconds);
            k = 1f - (1f - k) * (1f - k);      // ease-out
            return Mathf.Lerp(0.4f, NovaRadius, k);
        }

        private static void Ring(Vector3 at)
        {
            var go = new GameObject("AnsuzSmokOddech");
            go.transform.position = at;
            go.AddComponent<Wave>();
            // The ring object lasts 1.15 s, a little longer than its 0.45 s growth plus 0.5 s
            // fade.
            Object.Destroy(go, 1.15f);
        }

        private static void NovaMist(Vector3 at)
        {
            IceBurst(at + Vector3.up * 0.3f, 10f, 160, 0.6f);
            EnsureFx();
            try { if (s_hitFx.HasEffects()) s_hitFx.Create(at, Quaternion.identity, null, 1.6f); }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.NovaMist", e); }
            try { if (s_castFx.HasEffects()) s_castFx.Create(at, Quaternion.identity, null, 1f); }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.NovaMist#2", e); }
        }

        /// <summary>
        /// Draws two ground-hugging rings growing from the centre, plus a light, all fading
        /// together after the growth ends.
        /// </summary>
        private sealed class Wave : MonoBehaviour
        {
            private LineRenderer _a, _b;
            private Material _m;
            private float _t0;
            private Vector3 _c;
            private Light _l;

            /// <summary>
            /// The centre is captured once, so the rings stay where the breath happened even if the
            /// object is moved.
            /// </summary>
            private void Start()
            {
                _t0 = Time.time;
                _c = transform.position;
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (shader != null) _m = new Material(shader);
                // Both rings share one material, which OnDestroy destroys.
                _a = Make("Fala1"); _b = Make("Fala2");
                _l = gameObject.AddComponent<Light>();
                _l.type = LightType.Point;
                _l.color = Ice;
                _l.range = NovaRadius * 1.6f;
                _l.intensity = 3f;
                _l.shadows = LightShadows.None;
            }

            private LineRenderer Make(string n)
            {
                var go = new GameObject(n);
                go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>();
                if (_m != null) lr.sharedMaterial = _m;
                lr.useWorldSpace = true;
                lr.loop = true;
                // 64 points on a closed line make each circle smooth.
                lr.positionCount = 64;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return lr;
            }

            private void Update()
            {
                float el = Time.time - _t0;
                // Full strength during growth, then a linear fade over 0.5 s: 0.2 s after growth
                // ends, fade is 0.6.
                float fade = el <= WaveSeconds ? 1f : Mathf.Clamp01(1f - (el - WaveSeconds) / WaveFade);
                Lay(_a, WaveRadius(el), 0.35f, new Color(0.85f, 0.95f, 1f, 0.95f * fade));
                // The inner ring is 0.8 of the outer radius, thinner and dimmer; the light's
                // intensity fades with the rings.
                Lay(_b, WaveRadius(el) * 0.8f, 0.2f, new Color(0.55f, 0.8f, 1f, 0.6f * fade));
                if (_l != null) _l.intensity = 3f * fade;
            }

            /// <summary>
            /// Places the ring's 64 points around the centre at radius r, lifting each onto the
            /// ground or sea where the ground is near.
            /// </summary>
            private void Lay(LineRenderer lr, float r, float w, Color col)
            {
                if (lr == null) return;
                lr.startWidth = lr.endWidth = w;
                lr.startColor = lr.endColor = col;
                for (int i = 0; i < 64; i++)
                {
                    float a = i / 64f * Mathf.PI * 2;
                    var p = _c + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    float y = p.y;
                    try
                    {
                        if (ZoneSystem.instance != null)
                        {
                            float g = ZoneSystem.instance.GetGroundHeight(p);
                            // Ground height is only used when it lies less than 25 m below and
                            // less than 3 m above the centre. The point then sits 0.25 m over the
                            // higher of ground and sea.
                            if (g > y - ShotRange && g < y + 3f)
                                y = Mathf.Max(g, ZoneSystem.instance.m_waterLevel) + TrailSeconds;
                        }
                    }
                    catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.Wave", e); }
                    lr.SetPosition(i, new Vector3(p.x, y, p.z));
                }
            }

            private void OnDestroy()
            {
                if (_m != null) Destroy(_m);
            }
        }

        // ---- the ice bolt: swept each frame, hits the nearest thing in its path ----
        private sealed class Shot : MonoBehaviour
        {
            /// <summary>
            /// Caster reference for skipping self hits and setting the attacker; the player ID
            /// feeds the hostility check.
            /// </summary>
            private Player _p;
            private long _pid;
            private Vector3 _dir;
            /// <summary>
            /// Range still left to travel; it starts at 25 m.
            /// </summary>
            private float _left;
            /// <summary>
            /// Each bolt has its own query object, whose Hits array is read after Cast.
            /// </summary>
            private readonly MagiaProjectileQuery _query = new MagiaProjectileQuery();

            internal void Init(Player p, Vector3 dir)
            {
                _p = p;
                _pid = p.GetPlayerID();
                _dir = dir;
                // Init must be called right after AddComponent, before the first Update, or the
                // range is 0 and the bolt fizzles at once.
                _left = ShotRange;
            }

            private void Update()
            {
                // Each frame's sweep covers the distance flown, but never past the remaining
                // range. At 60 fps that is 0.5 m per frame, so the 25 m flight takes about 0.83 s.
                float step = Mathf.Min(_left, ShotSpeed * Time.deltaTime);
                // A 0.15 m sphere is swept along the direction, so thin gaps cannot let the bolt
                // skip a target between frames.
                int count = _query.Cast(transform.position, 0.15f, _dir, step, MagiaLmbExtras.HitMask());
                // A negative count means the query failed, and the bolt is removed without an
                // impact.
                if (count < 0) { Destroy(gameObject); return; }
                RaycastHit[] found = _query.Hits;
                RaycastHit best = default(RaycastHit);
                float bestDist = float.MaxValue;
                bool any = false;
                // The nearest hit wins, skipping anything on the caster's own body.
                for (int i = 0; i < count; i++)
                {
                    RaycastHit h = found[i];
                    if (h.collider == null) continue;
                    if (_p != null && h.collider.transform.IsChildOf(_p.transform)) continue;   // never the caster
                    if (h.distance < bestDist) { bestDist = h.distance; best = h; any = true; }
                }
                if (any)
                {
                    // Any collider can stop the bolt, but damage applies only to a Character that
                    // counts as a valid enemy of the caster.
                    Character target = best.collider.GetComponentInParent<Character>();
                    bool damaged = false;
                    if (target != null && MagiaRuniczna.MagiaHostileFilter.IsValidEnemy(target, _pid))
                    {
                        HitData hit = ShotHit(best.point, _dir);
                        if (_p != null) hit.SetAttacker(_p);
                        target.Damage(hit);
                        damaged = true;
                        Hits++;
                    }
                    // A zero distance means the sweep began inside the collider, so the bolt's
                    // current position is used as the impact point.
                    Vector3 at = best.distance <= 0f ? transform.position : best.point;
                    if (s_diagHits < 5)
                    {
                        s_diagHits++;
                        MagiaRuniczna.MagiaRunicznaPlugin.Log?.LogInfo(
                            $"Ansuz Smok: pocisk trafił {best.collider.name} (warstwa {LayerMask.LayerToName(best.collider.gameObject.layer)}) po {ShotRange - _left + best.distance:0.0} m, obrażenia: {(damaged ? target.m_name : "nie")}");
                    }
                    // The impact effect plays locally and is broadcast; the bolt ends on its first
                    // hit.
                    PlayImpactFx(at, _dir, 1f);
                    SendFx(FxImpact, at, _dir);
                    Destroy(gameObject);
                    return;
                }
                // No hit: the bolt moves by the swept step and the remaining range shrinks by the
                // same amount.
                transform.position += _dir * step;
                _left -= step;
                // Once range is used up, the bolt plays a half-scale fizzle and broadcasts it as
                // such.
                if (_left <= 0.001f)
                {
                    PlayImpactFx(transform.position, _dir, 0.5f);
                    SendFx(FxFizzle, transform.position, _dir);
                    Destroy(gameObject);
                }
            }
        }

        // Each client at the scene shows the frost rime on ITS OWN copy of the folk frozen (vanilla SE, local look).
        internal static int FreezeLooksShown;
        /// <summary>
        /// Start effects of the vanilla frost status effect, looked up once by SEFrostFx.
        /// </summary>
        private static EffectList s_frostFx;

        /// <summary>
        /// Runs on each client that accepts the breath RPC. It uses the same 6 m sphere and filter
        /// as TryNova, plus a dead check, over that client's own characters.
        /// </summary>
        private static void FreezeLooks(Vector3 at, long casterPid)
        {
            SEFrostFx();
            foreach (Character ch in Character.GetAllCharacters())
            {
                try
                {
                    if (ch == null || ch.IsDead() || ch.IsBoss() || !MagiaRuniczna.MagiaHostileFilter.IsValidEnemy(ch, casterPid)) continue;
                    if ((ch.transform.position - at).sqrMagnitude > NovaRadius * NovaRadius) continue;
                    if (s_frostFx != null && s_frostFx.HasEffects())
                    {
                        // The frost effect is attached to the character at its centre, scaled by
                        // its radius with a minimum of 0.5.
                        var made = s_frostFx.Create(ch.GetCenterPoint(), ch.transform.rotation, ch.transform,
                            Mathf.Max(0.5f, ch.GetRadius()));
                        // Each created effect object is destroyed after 2 s, so the frost look
                        // lasts as long as the freeze.
                        if (made != null) foreach (var fx in made) if (fx != null) Object.Destroy(fx, FreezeSeconds);
                    }
                    IceBurst(ch.GetCenterPoint(), 1.2f, 30, 1f);          // a shard of cold mist at the frozen one
                    FreezeLooksShown++;
                }
                catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.FreezeLooks", e); }
            }
        }

        /// <summary>The vanilla Frost SE's start effects, cached once (look only).</summary>
        private static void SEFrostFx()
        {
            // The list is non-null after the first call, so the lookup runs only once even if it
            // finds nothing.
            if (s_frostFx != null) return;
            s_frostFx = new EffectList();
            try
            {
                StatusEffect s = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectFrost) : null;
                // If no frost status effect is found, the list stays empty and FreezeLooks shows
                // only the mist.
                if (s != null && s.m_startEffects != null) s_frostFx = s.m_startEffects;
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.SEFrostFx", e); }
        }

        // ----- model -----------------------------------------------------

        internal sealed class Pose
        {
            /// <summary>
            /// Bank and pitch are model angles in degrees; Turn is the smoothed yaw rate in degrees
            /// per second.
            /// </summary>
            public float Bank, Pitch, Turn;
            public float LastYaw = float.NaN;     // NaN: no yaw sample yet (turn 0)
        }

        /// <summary>
        /// Builds the drake model, or a capsule without a collider when the Hatchling prefab is
        /// missing, and attaches it to the player. It resets the shared pose so the first frame
        /// reports no turn.
        /// </summary>
        private static void SpawnModel(Player p)
        {
            // An old model is destroyed first, so only one model exists per form.
            if (s_model != null) Object.Destroy(s_model);
            s_model = BuildModel("AnsuzSmokModel");
            if (s_model == null)
            {
                s_model = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                s_model.name = "AnsuzSmokFallback";
                Object.Destroy(s_model.GetComponent<Collider>());
            }
            Place(s_model, p.transform);
            s_anim = s_model.GetComponentInChildren<Animator>(true);
            // LastYaw set to NaN makes Drive report a zero turn rate on its first frame instead of
            // a jump from a stale yaw.
            s_pose.LastYaw = float.NaN; s_pose.Bank = s_pose.Pitch = s_pose.Turn = 0f;
            if (s_anim == null)
                MagiaRuniczna.MagiaRunicznaPlugin.Log?.LogWarning("Ansuz Smok: model bez Animatora – brak" +
                    " machania skrzydłami");
        }

        private static bool s_stripLogged;

        /// <summary>
        /// Instantiates the Hatchling prefab without network init, destroys every script that
        /// <see cref="AnsuzStrip"/> lists (names logged once), keeps the animation running and
        /// drops colliders, rigidbodies and net views.
        /// </summary>
        internal static GameObject BuildModel(string name)
        {
            // Returns null when ZNetScene or the prefab is missing, and SpawnModel then uses the
            // capsule.
            GameObject prefab = null;
            try { if (ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab("Hatchling"); }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.BuildModel#1", e); }
            if (prefab == null) return null;

            GameObject model;
            // Network init is disabled only around the Instantiate call and restored in finally,
            // so the copy never registers as a network object.
            ZNetView.m_forceDisableInit = true;
            try { model = Object.Instantiate(prefab); }
            finally { ZNetView.m_forceDisableInit = false; }
            model.name = name;

            // Strip the Hatchling's own scripts; a script that cannot be destroyed is disabled.
            var stripped = new System.Collections.Generic.List<string>();
            // Scripts are destroyed in the order AnsuzStrip.Ordered gives.
            foreach (var mb in AnsuzStrip.Ordered(model))
            {
                if (mb == null) continue;
                string tn = mb.GetType().Name;
                if (!stripped.Contains(tn)) stripped.Add(tn);
                // Each type name is logged only once, even when several scripts share it.
                try { Object.DestroyImmediate(mb); }
                catch (System.Exception e)
                {
                    MagiaRuniczna.MagiaLog.Site("AnsuzDrake.BuildModel#strip", e);
                    // If destroying fails, the script is disabled instead, and a failure there is
                    // only logged.
                    try { mb.enabled = false; } catch (System.Exception e2) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.BuildModel#strip2", e2); }
                }
            }
            // The stripped-script list is logged on the first build only.
            if (!s_stripLogged)
            {
                s_stripLogged = true;
                MagiaRuniczna.MagiaRunicznaPlugin.Log?.LogInfo("Ansuz Smok (0.40.65): model bez skryptów: " + string.Join(", ", stripped.ToArray()));
            }

            // Animation intact: re-enabled un-culled, state kept.
            foreach (var a in model.GetComponentsInChildren<Animator>(true))
            {
                // Animators are left running in every case and never move the model themselves,
                // since root motion is off.
                a.enabled = true;
                a.applyRootMotion = false;
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                a.keepAnimatorStateOnDisable = true;
            }
            // Physics parts and net views are removed so the model, a child of the player, adds no
            // physics or network objects.
            foreach (var c in model.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            foreach (var r in model.GetComponentsInChildren<Rigidbody>(true)) Object.Destroy(r);
            foreach (var z in model.GetComponentsInChildren<ZNetView>(true)) Object.Destroy(z);
            return model;
        }

        internal const float MaxBank = 35f, MaxPitch = 20f;

        /// <summary>
        /// Bank opposes the turn at a factor of 0.25: 90 °/s gives -22.5°, and 200 °/s hits the
        /// -35° limit.
        /// </summary>
        internal static float BankFor(float yawRate)
            => Mathf.Clamp(-yawRate * TrailSeconds, -MaxBank, MaxBank);
        /// <summary>
        /// Nose down while climbing, up while diving: 6 m/s up gives -18°, 3 m/s down gives 9°, and
        /// 10 m/s up is capped at -20°.
        /// </summary>
        internal static float PitchFor(float vy) => Mathf.Clamp(-vy * 3f, -MaxPitch, MaxPitch);

        /// <summary>Drives the avian: flight animation + model roll/pitch from the body.</summary>
        internal static void Drive(Animator anim, Transform model, Transform body, Vector3 vel,
                                   Pose st, float dt)
        {
            // Without a body or pose nothing is driven; the animator is optional.
            if (body == null || st == null) return;
            // dt is floored at 1 ms so the yaw rate never divides by zero.
            dt = Mathf.Max(0.001f, dt);
            float yaw = body.eulerAngles.y;
            // Turn rate in degrees per second from the shortest yaw change since the last frame;
            // the first frame gives 0.
            float rate = float.IsNaN(st.LastYaw) ? 0f : Mathf.DeltaAngle(st.LastYaw, yaw) / dt;
            st.LastYaw = yaw;
            // Exponential smoothing whose weight depends on dt: at 0.02 s the turn moves about 11%
            // toward the new rate and bank and pitch about 10%, much the same at any frame rate.
            st.Turn = Mathf.Lerp(st.Turn, rate, 1f - Mathf.Exp(-6f * dt));
            st.Bank = Mathf.Lerp(st.Bank, BankFor(st.Turn), 1f - Mathf.Exp(-5f * dt));
            st.Pitch = Mathf.Lerp(st.Pitch, PitchFor(vel.y), 1f - Mathf.Exp(-5f * dt));
            if (anim != null)
            {
                // Fault-local: re-enable the animator if needed, then drive the flight parameters.
                try
                {
                    if (!anim.enabled) anim.enabled = true;
                anim.SetBool(s_flying, true);
                anim.SetBool(s_onGround, false);
                anim.SetBool(s_inWater, false);
                anim.SetFloat(s_fwd, Vector3.Dot(vel, body.forward));
                anim.SetFloat(s_side, Vector3.Dot(vel, body.right));
                // The animator always gets the airborne state; the turn parameter is given in
                // radians.
                anim.SetFloat(s_turn, st.Turn * Mathf.Deg2Rad);
                }
                catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.Drive", e); }
            }
            // Pitch and bank are applied as the model's local rotation under the player, with no
            // local yaw.
            if (model != null) model.localRotation = Quaternion.Euler(st.Pitch, 0f, st.Bank);
        }

        /// <summary>
        /// Parents the model under the player without keeping world pose, lifted 0.6 m above the
        /// player's origin and facing the player's way.
        /// </summary>
        internal static void Place(GameObject m, Transform player)
        {
            m.transform.SetParent(player, false);
            m.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            m.transform.localRotation = Quaternion.identity;
        }

        private static readonly Pose s_pose = new Pose();
        private static readonly int s_flying = Animator.StringToHash("flying");
        private static readonly int s_onGround = Animator.StringToHash("onGround");
        private static readonly int s_inWater = Animator.StringToHash("inWater");
        private static readonly int s_fwd = Animator.StringToHash("forward_speed");
        private static readonly int s_side = Animator.StringToHash("sideway_speed");
        private static readonly int s_turn = Animator.StringToHash("turn_speed");

        /// <summary>
        /// Feeds Drive the rigidbody's velocity, or zero if there is no rigidbody, with the model's
        /// transform and the shared pose.
        /// </summary>
        private static void Animate(Player p)
        {
            try
            {
                Rigidbody rb = p.GetComponent<Rigidbody>();
                Vector3 vel = rb != null ? rb.linearVelocity : Vector3.zero;
                Drive(s_anim, s_model != null ? s_model.transform : null, p.transform, vel, s_pose, Time.deltaTime);
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.Animate", e); }
        }

        /// <summary>
        /// Hiding records and disables every enabled renderer under the player except those on the
        /// model; unhiding re-enables only the recorded ones.
        /// </summary>
        private static void HideBody(Player p, bool hide)
        {
            if (p == null) return;
            if (hide)
            {
                // The list is cleared first, so a second hide does not keep stale entries.
                s_hidden.Clear();
                foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
                    if (r != null && r.enabled && (s_model == null || !r.transform.IsChildOf(s_model.transform)))
                    { r.enabled = false; s_hidden.Add(r); }
            }
            else
            {
                // Destroyed renderers are skipped when restoring.
                for (int i = 0; i < s_hidden.Count; i++)
                    if (s_hidden[i] != null) s_hidden[i].enabled = true;
                s_hidden.Clear();
            }
        }

        /// <summary>Re-hides the player's renderers each frame while the form lasts.</summary>
        internal static void KeepHidden()
        {
            // Any recorded renderer that was switched back on is turned off again each frame while
            // riding.
            for (int i = 0; i < s_hidden.Count; i++)
                if (s_hidden[i] != null && s_hidden[i].enabled) s_hidden[i].enabled = false;
        }

        /// <summary>
        /// Writes the drake flag to the player's ZDO only when the net view is valid; errors are
        /// logged and ignored.
        /// </summary>
        private static void SetZdo(Player p, bool on)
        {
            try
            {
                ZNetView v = p.GetComponent<ZNetView>();
                if (v != null && v.IsValid()) v.GetZDO().Set("ansuz_drake", on);
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzDrake.SetZdo", e); }
        }
    }
}
