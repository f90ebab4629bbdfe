/*
 * Lets the local player raise a shell of light that absorbs hits and incoming projectiles, paying
 * for each one in energy. A Harmony prefix on Character.Damage, and StopShots for projectiles in
 * flight, cancel blows against the player while the shell is up, charging each through PayHit.
 * PayHit draws from the hit bank when the Othala stream is on and from Eitr otherwise. Holding the
 * rune runs Tick each frame to build a saturation charge, and ReleaseShield hands that charge to
 * MagiaOthalaShieldFx and resets. Keep holds the shell up: it pays its upkeep, redraws it, pushes
 * hostile creatures out and stops shots. All state is static and shared by these calls, and Tick
 * stamps the frame so that Sustain skips that frame.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfShelter
{
    // Othala, mode 2 – the shield. A visible bubble of spirit-light around the player.
    // Blows and missiles that reach it are paid for, from the hit bank while the
    // stream is on or from Eitr otherwise; when payment fails the blow lands and
    // the shell breaks.
    internal class OthalaShell : MonoBehaviour
    {
        /// <summary>
        /// Time of the next Eitr bite in Keep's paid mode; 0 makes the next call bite at once, and
        /// Hide resets it to 0.
        /// </summary>
        static float s_next = 0f;
        /// <summary>
        /// The sphere that Ensure builds lazily; a non-null value means all the visuals, rings and
        /// light included, already exist.
        /// </summary>
        static Transform s_shell;
        static Material s_mat;
        static LineRenderer[] s_rings;
        static Light s_light;
        /// <summary>
        /// Earliest time the next centre message from Break or Keep may appear; one shared stamp
        /// limits both to one message per 1.4 s.
        /// </summary>
        static float s_told;
        /// <summary>
        /// Earliest time Spark may play its sound again, giving at most one sparkle per 0.28 s.
        /// </summary>
        static float s_sparkTold;
        // Set when the shell breaks for lack of energy; cleared by Tick and on release.
        static bool s_dry;
        // Shell presence flag; Hide and Break switch it off.
        static bool s_up;
        // End time, reset whenever the shell goes down.
        static float s_until;
        // Frame stamp set by Tick; Sustain does nothing in a frame in which Tick ran.
        static int s_frame;

        /// <summary>
        /// Hit bank: energy prepaid from the Othala lane in Keep, spent by PayHit while the stream
        /// is on, and zeroed by Hide.
        /// </summary>
        static float s_bank;

        /// <summary>
        /// Raw saturation charge added up by Tick; Sat01 turns it into the fraction that is shown
        /// and applied. ClearCharge and Hide zero it.
        /// </summary>
        static float s_chargeY;
        /// <summary>
        /// True from the first Tick until the charge is cleared; while it is set, Sustain leaves
        /// the shell alone.
        /// </summary>
        static bool s_charging;

        // Field ref to Projectile.m_owner, resolved once; ShotOwner returns null when
        // it is unavailable.
        static AccessTools.FieldRef<Projectile, Character> s_shotOwner;
        /// <summary>
        /// Makes sure the reflection lookup runs only once, even when it failed and s_shotOwner
        /// stayed null.
        /// </summary>
        static bool s_shotOwnerTried;

        /// <summary>
        /// Patches Character.Damage(HitData) with DamagePrefix. If the method is not found, nothing
        /// is patched. Exceptions are logged and swallowed, so plugin start-up carries on.
        /// </summary>
        internal static void TryApply(Harmony harmony)
        {
            try
            {
                MethodInfo hit = AccessTools.Method(typeof(Character), "Damage", new Type[] { typeof(HitData) });
                if (hit != null)
                {
                    harmony.Patch(hit, prefix: new HarmonyMethod(typeof(OthalaShell), nameof(DamagePrefix)));
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site(nameof(OthalaShell) + "." + nameof(TryApply) + "#1", ex);
            }
        }

        /// <summary>
        /// s_dry overrides s_up, so a shell that broke for lack of energy counts as down until
        /// Tick, EndHold or Hide clears the flag.
        /// </summary>
        internal static bool IsUp
        {
            get { return s_up && !s_dry; }
        }

        /// <summary>
        /// Returning false skips the original Damage, so the hit is absorbed; true lets it through.
        /// Only hits on the local player that have an attacker other than that player are ever
        /// considered.
        /// </summary>
        static bool DamagePrefix(Character __instance, HitData hit)
        {
            if (!IsUp || hit == null)
            {
                return true;
            }

            Player local = Player.m_localPlayer;
            if (local == null || __instance != local)
            {
                return true;
            }

            // Hits with no attacker always pass through and cost nothing.
            if (!hit.HaveAttacker())
            {
                return true;
            }

            Character attacker = null;
            try
            {
                attacker = hit.GetAttacker();
            }
            catch (Exception ex) { MagiaLog.Site("RuneOfShelter/OthalaShell." + nameof(DamagePrefix) + "#1", ex); }

            if (attacker == null || attacker == local)
            {
                return true;
            }

            // The cost comes from the total damage; if SafeTotal failed, ShellCost gets 0.
            float w = OthalaHitRules.ShellCost(SafeTotal(hit));
            if (!PayHit(local, w))
            {
                // Break runs before returning true, so this blow lands, and IsUp is false for any
                // later hit.
                Break(local, "Osłona pękła – cios przeszedł (brak energii na " + w.ToString("0.#") + ").");
                return true;
            }

            // Spark moves the attacker's position onto the shell surface, so the sparkle shows
            // where the blow met the shell.
            Spark(local, attacker.transform.position);
            return false;
        }

        /// <summary>
        /// Returns 0 on any exception, so a faulty HitData cannot abort the prefix.
        /// </summary>
        static float SafeTotal(HitData hit)
        {
            try
            {
                return hit.GetTotalDamage();
            }
            catch (Exception ex) { MagiaLog.Site("RuneOfShelter/OthalaShell.SafeTotal#1", ex); return 0f; }
        }

        /// <summary>
        /// With the stream on, the cost comes from the bank only and never from Eitr. The 0.0001
        /// tolerance accepts a bank that is a rounding hair short: bank 4.99995 against cost 5
        /// passes, and the bank ends at -0.00005.
        /// </summary>
        static bool PayHit(Player p, float cost)
        {
            if (MagiaEnergy.SatStreamOthalaOn)
            {
                if (s_bank + 0.0001f < cost)
                {
                    return false;
                }
                s_bank -= cost;
                return true;
            }

            // Without the stream the block is paid from Eitr; too little Eitr lets
            // the blow through.
            if (!MagiaEnergy.HaveRaw(p, cost))
            {
                return false;
            }
            MagiaEnergy.Pay(p, cost, EnergyUse.Channel);
            return true;
        }

        /// <summary>
        /// Marks the shell dry and down, then hides the visuals and the hint. It does not release
        /// the Othala reservations or empty the bank.
        /// </summary>
        static void Break(Player p, string msg)
        {
            s_dry = true;
            s_until = 0f;
            s_up = false;
            HideVisual();
            MagiaHintHud.Clear("Othala.oslona");
            if (Time.time >= s_told)
            {
                s_told = Time.time + 1.4f;
                try { p.Message(MessageHud.MessageType.Center, msg); }
                catch (Exception ex) { MagiaLog.Site("RuneOfShelter/OthalaShell.Break#1", ex); }
            }
        }

        // Rune held – charge the saturation each frame, from the stream or from raw
        // Eitr, and show the charge and the shell.
        internal static void Tick(Player p)
        {
            if (p == null)
            {
                return;
            }

            // Stamping the frame makes a Sustain call in the same frame return early. Clearing
            // s_dry lets a shell that broke start charging again.
            s_frame = Time.frameCount;
            s_charging = true;
            s_dry = false;

            // A rate of 0.01 per second or less means this frame adds no charge, whether from the
            // stream or from Eitr.
            float pay = RuneOfShelterPlugin.ShellEitrPerSec();
            float step = Time.deltaTime;
            // With the stream on, the charge is granted from the Othala lane;
            // otherwise raw Eitr is paid.
            bool stream = MagiaEnergy.SatStreamOthalaOn && pay > 0.01f;
            float q = 0;


            if (stream)
            {
                // The per-frame Eitr cost is turned into a lane draw; q holds only what FlowGrant
                // actually granted, which may be less.
                float draw = MagiaEnergy.SatStreamCost(pay * step);
                q = MagiaEnergy.FlowGrant("strumien:Othala", draw);
            }
            else if (pay > 0.01f)
            {
                // Example: at 4 per second and 60 fps, raw is about 0.067 Eitr. If the player
                // lacks it, nothing is paid and q stays 0, so the charge does not grow this frame.
                float raw = pay * step;
                if (MagiaEnergy.HaveRaw(p, raw))
                {
                    MagiaEnergy.Pay(p, raw, EnergyUse.Channel);
                    q = MagiaEnergy.SatStreamCost(raw);
                }
            }

            if (q > 0f)
            {
                s_chargeY += q;
            }

            // f, the fraction that Sat01 gets from the raw charge, drives the duration and absorb
            // values shown in the hint. The hint shows f times 100 as a percent.
            float f = MagiaOthalaShieldRules.Sat01(s_chargeY);
            float w = MagiaOthalaShieldRules.Duration(f);
            float ab = MagiaOthalaShieldRules.Absorb(f);

            MagiaHintHud.Set("Othala.oslona",
                "<color=#A9C4E0>Ładowanie osłony  •  nasycenie " + (f * 100f).ToString("0")
                + "%  •  czas " + w.ToString("0.0") + " s  •  absorb " + ab.ToString("0")
                + "  •  puść LPM by rzucić</color>", 36f);

            float radius = RuneOfShelterPlugin.ShellRadius();
            // The fade runs from 0.35 with no charge to 0.8 at f = 1, so the shell brightens as it
            // charges; f = 0.5 gives 0.575.
            Draw(p, radius, 0.35f + 0.45f * f);
        }

        // Release — applies the shield with the charged saturation, then clears the
        // charge and hides the shell.
        internal static bool ReleaseShield(Player p)
        {
            // Even without a player the charge and the reservations are cleared, so nothing stays
            // held.
            if (p == null)
            {
                ClearCharge();
                return false;
            }

            // The saturation must be read before ClearCharge zeroes s_chargeY. The caller gets
            // Apply's result, and the message appears only on success.
            float f = MagiaOthalaShieldRules.Sat01(s_chargeY);
            bool applied = MagiaOthalaShieldFx.Apply(p, f);
            float w = MagiaOthalaShieldRules.Duration(f);

            if (applied)
            {
                try { p.Message(MessageHud.MessageType.Center, "Osłona Othala  •  " + w.ToString("0.0") + " s"); }
                catch (Exception ex) { MagiaLog.Site(nameof(OthalaShell) + ".ReleaseShield", ex); }
            }

            ClearCharge();
            Hide();
            return applied;
        }

        /// <summary>
        /// Resets the charge and releases both Othala reservation keys. It leaves s_up, the bank
        /// and the visuals as they are.
        /// </summary>
        static void ClearCharge()
        {
            s_chargeY = 0f;
            s_charging = false;
            MagiaOthalaHold626.Release("strumien:Othala");
            MagiaOthalaHold626.Release("oslona:ciosy");
        }

        /// <summary>
        /// Does nothing in a frame in which Tick ran or while a charge is building. Otherwise it
        /// takes down any shell that is up or has been built, which resets all state through Hide.
        /// </summary>
        internal static void Sustain(Player p)
        {
            if (p == null || s_frame == Time.frameCount)
            {
                return;
            }
            if (s_charging)
            {
                // While charging, the release applies the shield; nothing to do here.
                return;
            }
            if (s_up || s_shell != null)
            {
                Hide();
            }
        }

        // Keep the shell up, paying from the stream each frame or in Eitr bites every 0.25 s.
        static void Keep(Player p, float radius, bool pay, float fade, string hint)
        {
            // Unpaid mode skips to the end and just draws with the given fade. Paid mode with the
            // stream must get at least 99.9% of each frame's draw. Without the stream, a bite
            // every 0.25 s costs a quarter of the per-second rate: 4 Eitr/s gives 1 Eitr per bite.
            if (pay)
            {
                float totalPay = RuneOfShelterPlugin.ShellEitrPerSec();
                float orbPay = totalPay * 0.25f;
                bool bite = Time.time >= s_next;
                bool stream = MagiaEnergy.SatStreamOthalaOn && totalPay > 0.01f;
                float need = stream ? MagiaEnergy.SatStreamCost(totalPay * Time.deltaTime) : 0f;
                // The raw check runs only on a bite frame, so between bites an empty Eitr pool is
                // not noticed.
                if ((stream && MagiaEnergy.FlowGrant("strumien:Othala", need) < need * 0.999f)
                    || (bite && !stream && orbPay > 0.01f && !MagiaEnergy.HaveRaw(p, orbPay)))
                {
                    // Unlike Break, this leaves s_up untouched; IsUp still reads false because of
                    // s_dry.
                    s_dry = true;
                    s_until = 0f;
                    HideVisual();
                    MagiaHintHud.Clear("Othala.oslona");

                    if (Time.time >= s_told)
                    {
                        s_told = Time.time + 1.4f;
                        p.Message(MessageHud.MessageType.Center, "Osłona się urwała.");
                    }
                    return;
                }

                // s_up is set before StopShots because StopShots may call Break, which clears it;
                // the check below catches that.
                s_up = true;
                if (stream)
                {
                    // Top up the hit bank from the Othala lane.
                    s_bank = OthalaHitRules.BankAdd(s_bank,
                        MagiaEnergy.FlowGrant("strumien:Othala",
                            OthalaHitRules.BankWant(s_bank)));
                }

                Draw(p, radius, 1f);
                HoldBack(p, radius);
                StopShots(p, radius);
                // If a shot broke the shell this frame, this stops the hint that Break just
                // cleared from being set again.
                if (!s_up)
                {
                    return;
                }

                MagiaHintHud.Set("Othala.oslona", hint, 36f);
                // Between bites the shell holds without an Eitr payment.
                if (!bite)
                {
                    return;
                }

                // The payment follows the availability check made at the top of the same call; the
                // next bite comes 0.25 s later.
                s_next = Time.time + 0.25f;
                if (orbPay > 0.01f && !stream)
                {
                    MagiaEnergy.Pay(p, orbPay, EnergyUse.Channel);
                }
                return;
            }

            s_up = true;
            Draw(p, radius, fade);
            HoldBack(p, radius);
            StopShots(p, radius);
            if (!s_up)
            {
                return;
            }

            MagiaHintHud.Set("Othala.oslona", hint, 36f);
        }

        // Hold released — free the Othala reservations.
        internal static void EndHold()
        {
            // Frees the reservations and clears s_dry. Unlike Hide, it keeps s_up, the bank, the
            // charge and the visuals.
            MagiaOthalaHold626.Release("strumien:Othala");
            MagiaOthalaHold626.Release("oslona:ciosy");
            s_dry = false;
        }

        internal static void Hide()
        {
            // Full reset: after this IsUp is false, the bank is empty and the next Tick starts
            // from zero charge.
            MagiaOthalaHold626.Release("strumien:Othala");
            MagiaOthalaHold626.Release("oslona:ciosy");
            s_dry = false;
            s_up = false;
            s_next = 0f;
            s_until = 0f;
            s_bank = 0f;
            s_chargeY = 0f;
            s_charging = false;
            HideVisual();
            MagiaHintHud.Clear("Othala.oslona");
        }

        static void Draw(Player p, float radius, float fade)
        {
            // Builds the visuals on first use. The fade, clamped to 0..1, scales the light, the
            // sphere alpha and the ring alpha.
            Ensure();

            float fd = Mathf.Clamp01(fade);
            // The centre sits 1.05 above the feet; HoldBack, StopShots and Spark use the same
            // offset, so all of them test against one sphere.
            Vector3 centre = p.transform.position + Vector3.up * 1.05f;

            // Peer-side look of the shell.
            MagiaPeerLook.Shell(p, radius, RuneVisual.HaloColor);

            s_shell.gameObject.SetActive(true);
            s_shell.position = centre;
            // The size breathes by ±1.2% at 1.6 rad/s.
            float breathe = 1f + 0.012f * Mathf.Sin(Time.time * 1.6f);
            // Unity's sphere primitive has unit diameter, so scaling by twice the radius gives the
            // requested radius.
            s_shell.localScale = Vector3.one * (radius * 2f * breathe);

            if (s_light != null)
            {
                s_light.intensity = 0.22f * fd;
                s_light.range = Mathf.Max(1.2f, radius * 1.3f);
            }

            if (s_mat != null)
            {
                Color c = RuneVisual.HaloColor;
                // Before the fade, the alpha swings between 0.017 and 0.033.
                c.a = (0.025f + 0.008f * Mathf.Sin(Time.time * 1.3f)) * fd;
                FxUtil.SetMatColor(s_mat, c);
            }

            for (int i = 0; i < s_rings.Length; i++)
            {
                LineRenderer lr = s_rings[i];
                lr.enabled = true;
                lr.transform.position = centre;
                // Ring 0 is tilted 90° about X, ring 1 lies flat and ring 2 is tilted 90° about Z.
                // All spin about Y at 12°/s, spaced 60° apart.
                lr.transform.rotation = Quaternion.Euler(
                    i == 0 ? 90f : 0f,
                    i * 60f + Time.time * 12f,
                    i == 2 ? 90f : 0f);
                Color rc = RuneVisual.RingColor;
                rc.a = 0.18f * fd;
                lr.startColor = rc;
                lr.endColor = rc;
                float r = radius * breathe;
                // 48 must match positionCount set in Ensure. Dividing by 47 puts the last point
                // back on the first at 2π, and loop closes the circle.
                for (int j = 0; j < 48; j++)
                {
                    float ang = j / 47f * Mathf.PI * 2f;
                    lr.SetPosition(j, new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r));
                }
            }
        }

        static void Ensure()
        {
            if (s_shell != null)
            {
                return;
            }

            // The sphere's collider is destroyed so the shell blocks nothing and never shows up in
            // the overlap queries below.
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            g.name = "OthalaOslona";
            Collider c = g.GetComponent<Collider>();
            if (c != null)
            {
                UnityEngine.Object.Destroy(c);
            }
            s_shell = g.transform;

            MeshRenderer mr = g.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            // If neither shader is found, s_mat stays null, the sphere keeps its default material
            // and Draw skips the alpha update.
            Shader sh = FxUtil.FindTransparentShader(out _);
            if (sh == null)
            {
                sh = Shader.Find("Sprites/Default");
            }
            if (sh != null)
            {
                s_mat = new Material(sh);
                // One above Transparent makes the shell draw after ordinary transparent objects.
                s_mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 1;
                Color c0 = RuneVisual.HaloColor;
                c0.a = 0.08f;
                FxUtil.SetMatColor(s_mat, c0);
                mr.sharedMaterial = s_mat;
            }

            // The light lives on the sphere, so it follows the shell and is switched off with it.
            s_light = g.AddComponent<Light>();
            s_light.type = LightType.Point;
            s_light.color = new Color(0.62f, 0.78f, 0.95f);
            s_light.intensity = 0.22f;
            s_light.range = 2f;
            s_light.shadows = LightShadows.None;
            MagiaGraphics.Track(s_light);

            s_rings = new LineRenderer[3];
            Shader lsh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            for (int i = 0; i < s_rings.Length; i++)
            {
                GameObject ring = new GameObject("OthalaObrecz");
                LineRenderer lr = ring.AddComponent<LineRenderer>();
                lr.positionCount = 48;
                // Local space makes the positions set in Draw relative to each ring's transform,
                // which Draw moves to the centre.
                lr.useWorldSpace = false;
                lr.loop = true;
                lr.numCapVertices = 0;
                lr.numCornerVertices = 0;
                lr.widthMultiplier = 0.012f;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Color rc = RuneVisual.RingColor;
                rc.a = 0.18f;
                lr.startColor = rc;
                lr.endColor = rc;
                if (lsh != null)
                {
                    lr.sharedMaterial = new Material(lsh);
                }
                s_rings[i] = lr;
            }
        }

        /// <summary>
        /// Only deactivates; the objects stay built and Draw reuses them.
        /// </summary>
        static void HideVisual()
        {
            if (s_shell != null)
            {
                s_shell.gameObject.SetActive(false);
            }
            if (s_rings != null)
            {
                for (int i = 0; i < s_rings.Length; i++)
                {
                    if (s_rings[i] != null)
                    {
                        s_rings[i].enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Shared overlap buffer: HoldBack and StopShots each overwrite it, and results past 32
        /// colliders are dropped.
        /// </summary>
        static readonly Collider[] s_hits = new Collider[32];
        /// <summary>
        /// Reused per call to skip a character reached through several of its colliders.
        /// </summary>
        static readonly HashSet<Character> s_seen = new HashSet<Character>();

        /// <summary>
        /// Pushes living, untamed non-player characters whose body point (0.9 up) lies inside the
        /// radius out to the surface, keeping their height. The query reaches 0.4 beyond the radius
        /// to catch their colliders.
        /// </summary>
        static void HoldBack(Player p, float radius)
        {
            Vector3 c = p.transform.position + Vector3.up * 1.05f;
            int mask = LayerMask.GetMask("character", "character_net", "character_ghost");
            // If none of the named layers exist, the mask is 0, and all layers are searched
            // instead.
            if (mask == 0)
            {
                mask = ~0;
            }

            int n = Physics.OverlapSphereNonAlloc(c, radius + 0.4f, s_hits, mask, QueryTriggerInteraction.Collide);
            s_seen.Clear();
            HashSet<Character> seen = s_seen;

            for (int i = 0; i < n; i++)
            {
                Collider col = s_hits[i];
                if (col == null)
                {
                    continue;
                }

                Character ch = col.GetComponentInParent<Character>();
                if (ch == null || ch == p || seen.Contains(ch))
                {
                    continue;
                }

                if (ch.IsDead() || ch is Player || ch.IsTamed())
                {
                    continue;
                }

                // Added before the distance test, so each character is measured only once per
                // call.
                seen.Add(ch);

                float d = Vector3.Distance(ch.transform.position + Vector3.up * 0.9f, c);
                if (d > radius)
                {
                    continue;
                }

                ZNetView nz = ch.GetComponent<ZNetView>();
                // On a client that does not own the character's network view, the character is
                // left alone.
                if (nz != null && nz.IsValid() && !nz.IsOwner())
                {
                    continue;
                }

                Vector3 outward = ch.transform.position - p.transform.position;
                outward.y = 0f;
                // Below 0.2 m horizontally (0.04 = 0.2²) the direction is undefined, so the
                // player's forward is used.
                if (outward.sqrMagnitude < 0.04f)
                {
                    outward = p.transform.forward;
                }

                // The distance test uses the body point against the shell centre, but placement
                // uses feet positions: with radius 2 the character ends 2.15 m from the player
                // horizontally.
                Vector3 target = p.transform.position + outward.normalized * (radius + 0.15f);
                target.y = ch.transform.position.y;
                ch.transform.position = target;

                try
                {
                    Rigidbody rb = ch.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        Vector3 v = rb.linearVelocity;
                        Vector3 away = outward.normalized;
                        // Only a velocity heading inward is replaced, by 0.2 outward horizontally;
                        // the vertical part is kept.
                        if (Vector3.Dot(new Vector3(v.x, 0f, v.z), away) < 0f)
                        {
                            v.x = away.x * 0.2f;
                            v.z = away.z * 0.2f;
                            rb.linearVelocity = v;
                        }
                    }
                }
                catch (Exception ex) { MagiaLog.Site("OthalaShell.HoldBack#1", ex); }
            }
        }

        /// <summary>
        /// Reads the private m_owner through a cached field reference. Any failure returns null,
        /// which StopShots treats as not allied.
        /// </summary>
        static Character ShotOwner(Projectile shot)
        {
            try
            {
                if (!s_shotOwnerTried)
                {
                    s_shotOwnerTried = true;
                    s_shotOwner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
                }

                return s_shotOwner != null ? s_shotOwner(shot) : null;
            }
            catch (Exception ex)
            {
                MagiaLog.Site(nameof(OthalaShell) + ".ShotOwner", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns 0 on error, so the cost becomes ShellCost(0).
        /// </summary>
        static float ShotDamage(Projectile shot)
        {
            try
            {
                return shot.m_damage.GetTotalDamage();
            }
            catch (Exception ex) { MagiaLog.Site("OthalaShell.ShotDamage", ex); return 0f; }
        }

        /// <summary>
        /// Looks for projectiles on all layers within radius + 1.2. Only those in a band around the
        /// surface are handled: with radius 2, from 1.8 to 3.05 m from the centre.
        /// </summary>
        static void StopShots(Player p, float radius)
        {
            Vector3 c = p.transform.position + Vector3.up * 1.05f;

            int n = Physics.OverlapSphereNonAlloc(c, radius + 1.2f, s_hits, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                Collider col = s_hits[i];
                if (col == null)
                {
                    continue;
                }

                Projectile shot = col.GetComponentInParent<Projectile>();
                if (shot == null)
                {
                    continue;
                }

                Vector3 pos = shot.transform.position;
                Vector3 off = pos - c;
                float dist = off.magnitude;
                if (dist < radius - 0.2f || dist > radius + 1.05f)
                {
                    continue;
                }

                // Shot direction: the flight velocity when there is one, else the
                // projectile's facing.
                Vector3 dir = shot.transform.forward;
                try
                {
                    Rigidbody rb = shot.GetComponent<Rigidbody>();
                    // The velocity is used only above a squared speed of 0.2, about 0.45 m/s.
                    if (rb != null && rb.linearVelocity.sqrMagnitude > 0.2f)
                    {
                        dir = rb.linearVelocity;
                    }
                }
                catch (Exception ex) { MagiaLog.Site("OthalaShell.StopShots#1", ex); }

                Character src = ShotOwner(shot);
                // A shot counts as allied if its owner is this player, any player, a tamed
                // creature or not a valid enemy; an unknown owner is not allied.
                bool allied = src != null && (src == p || src.IsPlayer() || src.IsTamed()
                    || !MagiaHostileFilter.IsValidEnemy(src, p.GetPlayerID()));

                // Whether the shell stops this shot depends on its approach and allegiance.
                if (OthalaHitRules.ShellStopsShot(Vector3.Dot(dir, off) < 0f, allied))
                {
                    ZNetView shotNet = shot.GetComponent<ZNetView>();
                    // A projectile this client does not own only sparks here; it is neither paid
                    // for nor destroyed.
                    if (shotNet != null && shotNet.IsValid() && !shotNet.IsOwner())
                    {
                        Spark(p, shot.transform.position);
                        continue;
                    }

                    float w = OthalaHitRules.ShellCost(ShotDamage(shot));
                    // A failed payment breaks the shell and ends the scan, so this shot and any
                    // later ones in the buffer are left alone.
                    if (!PayHit(p, w))
                    {
                        Break(p, "Osłona pękła – pocisk przeszedł (brak energii na " + w.ToString("0.#") + ").");
                        return;
                    }

                    // The sparkle point is the surface point along the shot's offset.
                    Vector3 impact = c + off.normalized * radius;
                    Spark(p, impact);
                    try {
                        // Networked destroy when a ZNetScene exists, plain Destroy otherwise. If
                        // that throws, a plain Destroy is tried.
                        if (ZNetScene.instance != null)
                        {
                            ZNetScene.instance.Destroy(shot.gameObject);
                        }
                        else
                        {
                            UnityEngine.Object.Destroy(shot.gameObject);
                        }
                    } catch (Exception ex) { MagiaLog.Site("OthalaShell.L310", ex); UnityEngine.Object.Destroy(shot.gameObject); }
                }
            }
        }

        static void Spark(Player p, Vector3 from)
        {
            // Throttled to one sound per 0.28 s, so a burst of blocked hits makes one sparkle.
            if (Time.time < s_sparkTold)
            {
                return;
            }
            s_sparkTold = Time.time + 0.28f;

            Vector3 centre = p.transform.position + Vector3.up * 1.05f;
            Vector3 at = from - centre;
            // A point within 0.1 m of the centre has no usable direction, so the player's forward
            // is used.
            if (at.sqrMagnitude < 0.01f)
            {
                at = p.transform.forward;
            }
            // The point is projected using the current configured radius, not the radius a caller
            // of Keep passed in.
            Vector3 impact = centre + at.normalized * RuneOfShelterPlugin.ShellRadius();
            try { RuneSounds.PlayAt(RuneSounds.Kind.Sparkle, impact, 0.35f, 16f, 1.15f); }
            catch (Exception ex) { MagiaLog.Site(nameof(OthalaShell) + ".Spark#1", ex); }
        }
    }
}
