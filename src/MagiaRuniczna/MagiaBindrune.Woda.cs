/*
 * Runs the parted-waters bindrune every frame and binds the settings and refusal checks for the
 * Znak bindrune. While the rune is active, WodaTick shows the HUD status and reads E, LMB, Q,
 * right mouse and wheel input, but only when no menu or text field has focus. It aims with WodaAim
 * and WodaSnap, draws the ring marker with WodaMark, and turns that input into lowered-water areas
 * through MagiaWodaSciezkaFx. WodaPush checks a spot and charges only for water volume that is not
 * already lowered. WodaWheelIdle drops the scroll latch and hides the marker once WodaTick stops
 * refreshing their frame stamps.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    public static partial class MagiaBindrune
    {
        /// <summary>
        /// Eitr price per 100 m³ of newly lowered water. Falls back to 1.5 while the config entry
        /// is unbound, the same value WodaSmoke expects as the entry's default.
        /// </summary>
        private static float WodaEitrNow
        {
            get
            {
                if (!(WodaEitr == null))
                {
                    return WodaEitr.Value;
                }
                return 1.5f;
            }
        }

        /// <summary>
        /// Compares frame stamps, so it must run every frame. A stamp older than the previous frame
        /// means WodaTick or WodaMark did not run or did not refresh it. Example: a stamp of 100
        /// keeps things on at frame 101 and releases them at frame 102. Leaving the rune (Active
        /// changes) releases both at once.
        /// </summary>
        internal static void WodaWheelIdle()
        {
            if (Active != WodaId || s_wodaWheelFrame < Time.frameCount - 1)
            {
                MagiaScrollLatch.Set(WodaWheel, on: false);
            }
            if (Active != WodaId || s_wodaMarkFrame < Time.frameCount - 1)
            {
                WodaMarkHide();
            }
        }

        /// <summary>
        /// The marker object is only deactivated and never destroyed, so WodaMark can reuse the
        /// same object and LineRenderer.
        /// </summary>
        private static void WodaMarkHide()
        {
            if (s_wodaMark != null && s_wodaMark.activeSelf)
            {
                s_wodaMark.SetActive(false);
            }
        }

        /// <summary>
        /// The ring is drawn only where CalmAt reports calm water at the aim point. That call also
        /// gives the surface height the ring starts from. Every failure path hides the marker, so a
        /// stale ring never stays on screen.
        /// </summary>
        private static void WodaMark(Player p, Vector3 at, bool show)
        {
            try
            {
                if (!show)
                {
                    WodaMarkHide();
                    return;
                }
                if (!MagiaWodaSciezkaFx.CalmAt(at, out var surface))
                {
                    WodaMarkHide();
                    return;
                }
                if (s_wodaMark == null)
                {
                    // Built once and kept across scene loads with DontDestroyOnLoad. Later calls
                    // only move and recolour it.
                    s_wodaMark = new GameObject("MR_RozstapioneWody_znacznik");
                    UnityEngine.Object.DontDestroyOnLoad(s_wodaMark);
                    s_wodaLine = s_wodaMark.AddComponent<LineRenderer>();
                    s_wodaLine.useWorldSpace = true;
                    s_wodaLine.loop = true;
                    s_wodaLine.positionCount = WodaMarkSeg;
                    s_wodaLine.material = new Material(Shader.Find("Sprites/Default"));
                    s_wodaLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    s_wodaLine.receiveShadows = false;
                }
                if (!s_wodaMark.activeSelf)
                {
                    s_wodaMark.SetActive(value: true);
                }
                // WodaWheelIdle reads this stamp. The marker stays up only on frames where this
                // line is reached.
                s_wodaMarkFrame = Time.frameCount;
                float radius = WodaRadiusNow;
                for (int i = 0; i < WodaMarkSeg; i++)
                {
                    // Spaces the vertices evenly by angle around a full turn, with a divisor of 64
                    // steps.
                    float angle2 = (float)i * 3.1415927f * 2f / 64f;
                    Vector3 vertex = new Vector3(at.x + Mathf.Cos(angle2) * radius, surface, at.z + Mathf.Sin(angle2) * radius);
                    // A vertex over a lowered area drops to that area's floor. It is then raised
                    // to the terrain if the terrain is higher, so the ring follows the real
                    // surface, the dug floor or the shore.
                    float ground = surface;
                    if (MagiaWodaSciezkaFx.Lowered(vertex, surface, surface, out var floor))
                    {
                        ground = floor;
                    }
                    if (ZoneSystem.instance != null)
                    {
                        ground = Mathf.Max(ground, ZoneSystem.instance.GetGroundHeight(vertex));
                    }
                    // Lifts each vertex 8 cm above the chosen height so the line is not buried in
                    // water or ground.
                    vertex.y = ground + 0.08f;
                    s_wodaLine.SetPosition(i, vertex);
                }
                // pulse swings between 0 and 1, so alpha pulses between 0.12 and 0.22, a faint
                // breathing outline.
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 2.2f);
                float alpha = 0.12f + 0.1f * pulse;
                Color col = new Color(WodaColor.r, WodaColor.g, WodaColor.b, alpha);
                s_wodaLine.startColor = col;
                s_wodaLine.endColor = col;
                // Width is 0.8% of the radius, clamped. Radius 2 m gives 0.016, clamped up to
                // 0.025. Radius 16 m gives 0.128, clamped down to 0.08. Width therefore only
                // changes with radius between about 3.1 and 10 m.
                float width = Mathf.Clamp(radius * 0.008f, 0.025f, 0.08f);
                s_wodaLine.startWidth = width;
                s_wodaLine.endWidth = width;
            }
            catch (Exception e)
            {
                // Exceptions are logged and the marker is hidden, so a failure never reaches
                // WodaTick.
                MagiaLog.Site("MagiaBindrune.WodaMark", e);
                WodaMarkHide();
            }
        }

        /// <summary>
        /// Upper limit in seconds for lifetime added with Q. It defaults to 120 while the entry is
        /// unbound.
        /// </summary>
        private static float WodaMaxNow
        {
            get
            {
                if (!(WodaMax == null))
                {
                    return WodaMax.Value;
                }
                return 120f;
            }
        }

        /// <summary>
        /// Allows at most one message every 2 seconds. Messages in between are dropped, not queued,
        /// so holding a key does not flood the chat.
        /// </summary>
        private static void WodaMsg(string s)
        {
            if (!(Time.time < s_wodaMsgAt))
            {
                s_wodaMsgAt = Time.time + 2f;
                Msg(s);
            }
        }

        /// <summary>
        /// Flattens the look direction, falling back to the body's forward if looking straight up
        /// or down. The fallback point is 3 m ahead on that heading. Every early exit and exception
        /// returns this point unsnapped.
        /// </summary>
        private static Vector3 WodaAim(Player p)
        {
            Vector3 me = p.transform.position;
            Vector3 dir = p.GetLookDir();
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = p.transform.forward;
            }
            dir.Normalize();
            Vector3 fallback = me + dir * 3f;
            try
            {
                Transform cam = ((GameCamera.instance != null) ? GameCamera.instance.transform : null);
                if (cam == null)
                {
                    return fallback;
                }
                // The water level comes from the player's own spot first, then from the fallback
                // point. If neither has calm water, there is no plane to aim at.
                if (!MagiaWodaSciezkaFx.CalmAt(me, out var level) && !MagiaWodaSciezkaFx.CalmAt(fallback, out level))
                {
                    return fallback;
                }
                Vector3 origin = cam.position;
                Vector3 camDir = cam.forward;
                // Moves the ray origin forward to the plane through the player's chest, 1.2 m up
                // and across the view. This stops a third-person camera from hitting things behind
                // the player. ahead is clamped at 0, so the origin never moves backwards.
                float ahead = Mathf.Max(0f, Vector3.Dot(me + Vector3.up * 1.2f - origin, camDir));
                origin += camDir * ahead;
                float best = float.MaxValue;
                Vector3 aim = fallback;
                bool hit = false;
                // The ray crosses the water plane only when it points down from above it. Example:
                // origin at y 10, level 0, camDir.y -0.5 gives a distance of 20 along the ray.
                if (camDir.y < -0.001f && origin.y > level)
                {
                    float dist = (level - origin.y) / camDir.y;
                    if (dist > 0f)
                    {
                        best = dist;
                        aim = origin + camDir * dist;
                        hit = true;
                    }
                }
                // The layer mask is looked up once and cached. -1 marks it as not yet computed.
                if (s_wodaAimMask == -1)
                {
                    s_wodaAimMask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");
                }
                // A collider within 60 m wins only if it is nearer than the water-plane hit, so
                // shores and piers block aim across them.
                if (Physics.Raycast(origin, camDir, out var ray, 60f, s_wodaAimMask) && ray.distance < best)
                {
                    aim = ray.point;
                    hit = true;
                }
                // With neither a plane hit nor a collider, the fallback is still snapped toward
                // nearby water.
                if (!hit)
                {
                    return WodaSnap(me, fallback);
                }
                Vector3 toTarget = aim - me;
                toTarget.y = 0f;
                // Keeps the target within 25 m of the player horizontally. A hit 40 m away becomes
                // a point 25 m along the same heading, at the player's height.
                if (toTarget.magnitude > 25f)
                {
                    toTarget = toTarget.normalized * 25f;
                }
                return WodaSnap(me, new Vector3(me.x + toTarget.x, me.y, me.z + toTarget.z));
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBindrune.WodaAim", e);
                return fallback;
            }
        }

        /// <summary>
        /// Set by WodaSnap: true when the returned point has water deep enough. WodaTick uses it to
        /// decide whether to show the marker.
        /// </summary>
        internal static bool WodaAimWet { get; private set; }

        /// <summary>
        /// Water counts only when the calm surface is at least 0.3 m above the ground, the same
        /// threshold WodaPush uses. Without ZoneSystem the ground is taken as 1 m below the
        /// surface, so any calm water passes.
        /// </summary>
        private static bool WodaHasWater(Vector3 p)
        {
            if (!MagiaWodaSciezkaFx.CalmAt(p, out var level))
            {
                return false;
            }
            float ground = ((ZoneSystem.instance != null) ? ZoneSystem.instance.GetGroundHeight(p) : (level - 1f));
            return level - ground >= 0.3f;
        }

        /// <summary>
        /// Searches along the horizontal line from the player through the target, in 1 m steps up
        /// to 12 m, trying outward before inward at each step. Outward points may not pass 25 m
        /// from the player, and inward points may not cross behind the player. Example: target 20 m
        /// away, offset 6, outward would be 26 m and is skipped, so only the 14 m point is tried.
        /// </summary>
        private static Vector3 WodaSnap(Vector3 me, Vector3 target)
        {
            WodaAimWet = true;
            if (WodaHasWater(target))
            {
                return target;
            }
            Vector3 step = target - me;
            step.y = 0f;
            float dist = step.magnitude;
            // A target on top of the player has no usable direction. World forward is used
            // instead, and with dist 0 only outward points are tried.
            if (dist < 0.1f)
            {
                step = Vector3.forward;
                dist = 0f;
            }
            else
            {
                step /= dist;
            }
            for (float offset = 1f; offset <= 12f; offset += 1f)
            {
                if (dist + offset <= 25f)
                {
                    Vector3 outward = target + step * offset;
                    if (WodaHasWater(outward))
                    {
                        return outward;
                    }
                }
                if (dist - offset >= 0f)
                {
                    Vector3 inward = target - step * offset;
                    if (WodaHasWater(inward))
                    {
                        return inward;
                    }
                }
            }
            // No wet point found, so the original target is returned and flagged dry, which hides
            // the marker.
            WodaAimWet = false;
            return target;
        }

        /// <summary>
        /// True while the Attack or JoyAttack button is held. An input exception is logged and
        /// treated as not pressed.
        /// </summary>
        private static bool WodaLmb()
        {
            try
            {
                return ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack");
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBindrune.WodaLmb", e);
                return false;
            }
        }

        private static void WodaTick(Player p)
        {
            // Seconds left on lowered areas within 8 m, shown in the status line only when
            // positive.
            float left = MagiaWodaSciezkaFx.MineLeft(p.transform.position, 8f);
            // Status line with the current radius and either the flow load in Y/s (flow mode) or
            // the eitr price per 100 m³.
            MagiaHintHud.Set("Bind.stan", "<color=#5CB8F2>" + Name(WodaId) + "  •  promień " + WodaRadiusNow.ToString("0") + " m  •  " + ((!MagiaEnergyWoda.FlowMode) ? (WodaEitrNow.ToString("0.#") + " eitru / 100 m³") : ("obciążenie " + MagiaWodaSciezkaFx.LoadYps.ToString("0.0") + " Y/s")) + ((left > 0f) ? ("  •  jeszcze " + Mathf.CeilToInt(left) + " s") : "") + "</color>", 40f);
            // True only when no rune drawing, glyph placement, book, console, text input,
            // inventory, menu, chat focus, hotkey typing or build mode holds input. Every action
            // below requires it.
            bool busy = !MagiaRuneDraw.Drawing && !MagiaGlyphPlace.BlocksInput && !GrimuarUI.IsOpen && !Console.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus()) && !MagiaHotkeyGate.Typing && !p.InPlaceMode();
            bool eHeld = false;
            try
            {
                eHeld = busy && (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"));
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBindrune.WodaTick#Ek", e);
            }
            bool lmb = busy && WodaLmb();
            bool keys = eHeld || lmb;
            if (keys)
            {
                // Refreshes the stamp WodaWheelIdle checks, keeping the scroll latch alive while E
                // or LMB is held.
                s_wodaWheelFrame = Time.frameCount;
            }
            // The wheel is latched only while E or LMB is held. Otherwise it scrolls normally.
            MagiaScrollLatch.Set(WodaWheel, keys);
            // The marker needs free input, no refusal and a wet aim point, so it shows only where
            // an action could work.
            bool markShow = busy && WodaRefusalQuiet(p);
            Vector3 target = WodaAim(p);
            WodaMark(p, target, markShow && WodaAimWet);
            // Clearing the previous-key states means returning from a menu cannot read as a fresh
            // E release or LMB press.
            if (!busy)
            {
                s_wodaEPrev = false;
                s_wodaLmbPrev = false;
                return;
            }
            long now = MagiaWodaSciezkaFx.NowMs;
            // A new E press resets the flag that records wheel use during this hold.
            if (eHeld && !s_wodaEPrev)
            {
                s_wodaEWheel = false;
            }
            if (keys)
            {
                int notch = MagiaScrollLatch.LatchedNotch();
                if (notch != 0)
                {
                    // Each latched notch steps the radius. Using the wheel while E is held marks
                    // the hold as a resize, so the release places nothing.
                    s_wodaR = MagiaWodaSciezkaRules.StepRadius(WodaRadiusNow, notch);
                    if (eHeld)
                    {
                        s_wodaEWheel = true;
                    }
                }
            }
            // Fires on the frame E is released, not when it goes down.
            bool ePressed = !eHeld && s_wodaEPrev;
            s_wodaEPrev = eHeld;
            if (eHeld && p.GetHoverObject() == null && MagiaUseTarget.SelfMayUseE(p, WodaWho))
            {
                MagiaUseTarget.Claim(p, WodaWho);
            }
            // Releasing E places a long-lived circle, unless the hold was used to resize or E was
            // aimed at an object. WodaPush returns false only when there is no deep calm water.
            if (ePressed && !s_wodaEWheel && p.GetHoverObject() == null)
            {
                string refuse = WodaRefusal(p);
                if (refuse != null)
                {
                    WodaMsg(refuse);
                }
                else if (!WodaPush(p, target, now, lasting: true))
                {
                    WodaMsg(Name(WodaId) + ": tu nie ma wody do rozstąpienia");
                }
            }
            // Records when LMB went down. This timestamp decides the short press fallback below.
            if (lmb && !s_wodaLmbPrev)
            {
                s_wodaLmbDownAt = Time.time;
            }
            s_wodaLmbPrev = lmb;
            // Held LMB calls WodaPush every frame with short lifetimes, painting a path;
            // ShouldPlace inside WodaPush thins the repeats. If the aim fails within 0.05 s of the
            // press, the player's own position is tried instead.
            if (lmb)
            {
                string refuse2 = WodaRefusal(p);
                if (refuse2 != null)
                {
                    WodaMsg(refuse2);
                }
                else if (!WodaPush(p, target, now, lasting: false) && Time.time - s_wodaLmbDownAt < 0.05f)
                {
                    WodaPush(p, p.transform.position, now, lasting: false);
                }
            }
            bool rmb = Input.GetMouseButton(1);
            try
            {
                rmb |= ZInput.GetButton("JoyBlock");
            }
            catch (Exception e2)
            {
                MagiaLog.Site("MagiaBindrune.WodaTick#PPM", e2);
            }
            bool qHeld = Input.GetKey(KeyCode.Q);
            // Holding Q and right mouse together does neither this frame.
            if (qHeld && rmb)
            {
                return;
            }
            // Q fires at most every 0.5 s. It needs the player or the target inside a lowered area
            // and no overload. It then adds 5 s to areas within 8 m of both points, up to
            // WodaMaxNow.
            if (qHeld && Time.time >= s_wodaQAt)
            {
                s_wodaQAt = Time.time + 0.5f;
                if (!MagiaWodaSciezkaFx.InsideMine(p.transform.position) && !MagiaWodaSciezkaFx.InsideMine(target))
                {
                    WodaMsg(Name(WodaId) + ": Q działa w obniżonej wodzie (stój w niej albo celuj w nią)");
                }
                else if (MagiaWodaSciezkaFx.Overloaded)
                {
                    WodaMsg(Name(WodaId) + ": przepływ przeciążony – Q nie wzmacnia, woda wraca");
                }
                else
                {
                    MagiaWodaSciezkaFx.AdjustMine(p, p.transform.position, 8f, 5f, WodaMaxNow, out _);
                    MagiaWodaSciezkaFx.AdjustMine(p, target, 8f, 5f, WodaMaxNow, out _);
                }
            }
            // Right mouse fires at most every 0.5 s and takes 5 s from areas within 8 m of the
            // target.
            if (rmb && Time.time >= s_wodaRmbAt)
            {
                s_wodaRmbAt = Time.time + 0.5f;
                MagiaWodaSciezkaFx.AdjustMine(p, target, 8f, -5f, WodaMaxNow, out _);
            }
        }

        /// <summary>
        /// True when no refusal applies. An exception counts as refused, which keeps the marker
        /// hidden.
        /// </summary>
        private static bool WodaRefusalQuiet(Player p)
        {
            try
            {
                return WodaRefusal(p) == null;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBindrune.WodaRefusalQuiet", e);
                return false;
            }
        }

        /// <summary>
        /// Returns the first reason the rune may not act, or null when allowed. Checks run in
        /// order: attached or on a ship's helm, standing on a ship's deck, then flying.
        /// </summary>
        private static string WodaRefusal(Player p)
        {
            if (p.IsAttached() || p.IsAttachedToShip())
            {
                return Name(WodaId) + ": nie przy sterze ani na siedzisku";
            }
            if (p.GetStandingOnShip() != null)
            {
                return Name(WodaId) + ": nie z pokładu łodzi";
            }
            if (p.IsFlying())
            {
                return Name(WodaId) + ": nie w locie";
            }
            return null;
        }

        /// <summary>
        /// Tests the circle against each ship's float collider as a world-space X/Z box. Without
        /// one, it uses the first child collider found. Entries that are not live Ship objects are
        /// skipped.
        /// </summary>
        private static bool WodaHitsShip(float x, float z, float r)
        {
            foreach (IMonoUpdater m in Ship.Instances)
            {
                if (!(m is Ship ship) || ship == null)
                {
                    continue;
                }
                if (ship.m_floatCollider != null)
                {
                    Bounds b = ship.m_floatCollider.bounds;
                    if (MagiaWodaSciezkaRules.CircleHitsRect(x, z, r, b.min.x, b.max.x, b.min.z, b.max.z, 1f))
                    {
                        return true;
                    }
                    continue;
                }
                Collider col = ship.GetComponentInChildren<Collider>();
                if (col != null)
                {
                    Bounds ib = col.bounds;
                    if (MagiaWodaSciezkaRules.CircleHitsRect(x, z, r, ib.min.x, ib.max.x, ib.min.z, ib.max.z, 1f))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false only when the spot lacks calm water at least 0.3 m deep. Every other
        /// outcome returns true, including refusals with a message and silent skips, so callers do
        /// not report missing water or retry elsewhere.
        /// </summary>
        private static bool WodaPush(Player p, Vector3 at, long now, bool lasting)
        {
            if (!MagiaWodaSciezkaFx.CalmAt(at, out var level))
            {
                return false;
            }
            float ground = ((ZoneSystem.instance != null) ? ZoneSystem.instance.GetGroundHeight(at) : level);
            if (level - ground < 0.3f)
            {
                return false;
            }
            // Refuses when the player is too far above the water level (3 m per the message), with
            // a message.
            if (!MagiaWodaSciezkaRules.HeightOk(p.transform.position.y, level))
            {
                WodaMsg(Name(WodaId) + ": za wysoko nad wodą (najwyżej " + 3f.ToString("0") + " m)");
                return true;
            }
            float r = WodaRadiusNow;
            float limit = WodaDepthNow;
            // Brush strokes (not lasting) skip the spot silently when ShouldPlace says so. The
            // explicit E circle always proceeds.
            if (!lasting && !MagiaWodaSciezkaFx.ShouldPlace(at.x, at.z, r))
            {
                return true;
            }
            if (WodaHitsShip(at.x, at.z, r))
            {
                WodaMsg(Name(WodaId) + ": nie pod łodzią");
                return true;
            }
            if (!MagiaWodaSciezkaFx.HasRoom)
            {
                WodaMsg(Name(WodaId) + ": za dużo obniżeń naraz – poczekaj, aż woda wróci");
                return true;
            }
            // Fills s_wodaSamples with interleaved x,z pairs under the circle. Each pair's ground
            // height feeds the effective-depth average. Without ZoneSystem, every sample uses the
            // centre ground.
            int n = MagiaWodaSciezkaRules.GroundSamples(at.x, at.z, r, s_wodaSamples);
            float[] floors = new float[n];
            for (int i = 0; i < n; i++)
            {
                floors[i] = ((ZoneSystem.instance != null) ? ZoneSystem.instance.GetGroundHeight(new Vector3(s_wodaSamples[2 * i], level, s_wodaSamples[2 * i + 1])) : ground);
            }
            // Until is the expiry in milliseconds on the NowMs clock. Example: a 20 s lifetime
            // gives now + 20000. E circles use WodaCircleNow and brush strokes use WodaSecondsNow.
            MagiaWodaSciezkaRules.Hole candidate = new MagiaWodaSciezkaRules.Hole
            {
                X = at.x,
                Z = at.z,
                R = r,
                Edge = MagiaWodaSciezkaRules.EdgeOf(r, limit),
                Depth = limit,
                Eff = MagiaWodaSciezkaRules.EffDepthAvg(limit, level, floors, n),
                Born = now,
                Until = now + (long)((float)(lasting ? WodaCircleNow : WodaSecondsNow) * 1000f)
            };
            // Only volume beyond what is already lowered is charged. Example: 300 m³ lowered now
            // and 380 m³ with the candidate means 80 m³ is paid for. The max with 0 keeps overlap
            // from giving a refund.
            float full = MagiaWodaSciezkaFx.FullVolume();
            float extra = Mathf.Max(0f, MagiaWodaSciezkaRules.Volume(MagiaWodaSciezkaFx.MineList, now, strength: false, candidate) - full);
            // In flow mode nothing is paid now. The candidate's load must fit into the free flow
            // left after the load already held, or it is refused.
            if (MagiaEnergyWoda.FlowMode)
            {
                float need = MagiaWodaSciezkaRules.LoadYps(extra, WodaLoadNow);
                float free = MagiaWodaSciezkaRules.FreeFull(MagiaEnergyWoda.FreeRaw, MagiaWodaSciezkaFx.HeldYps, MagiaWodaSciezkaRules.LoadYps(full, WodaLoadNow));
                if (!MagiaWodaSciezkaRules.FlowAllows(free, need))
                {
                    WodaMsg(string.Concat("Za mało wolnego przepływu na ", Name(WodaId), ": potrzeba ", need.ToString("0.00"), " Y/s, wolne ", Mathf.Max(0f, free).ToString("0.00"), " Y/s"));
                    return true;
                }
            }
            else
            {
                // In eitr mode the cost is checked and paid only when positive, so a hole fully
                // inside existing lowered water is free.
                float cost = MagiaWodaSciezkaRules.EitrCost(extra, WodaEitrNow);
                if (cost > 0f && !MagiaEnergy.HaveRaw(p, cost))
                {
                    WodaMsg("Za mało eitru na " + Name(WodaId) + " (potrzeba " + Mathf.CeilToInt(cost) + ")");
                    return true;
                }
                if (cost > 0f)
                {
                    MagiaEnergy.Pay(p, cost, EnergyUse.Bindrune);
                }
            }
            // MakeRoom runs after payment and right before the hole is added.
            MagiaWodaSciezkaFx.MakeRoom(p);
            MagiaWodaSciezkaFx.AddMine(p, candidate);
            return true;
        }

        /// <summary>
        /// Registers WodaGate with the control gate under its bindrune key. A failure is only
        /// logged, and the rune then works without input suppression.
        /// </summary>
        internal static void ApplyWoda(Harmony h)
        {
            try
            {
                MagiaControlsGate.Register(h, "Bindruna.RozstapioneWody", new MagiaControlsGate.Rule(WodaGate));
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBindrune.ApplyWoda", e);
            }
        }

        /// <summary>
        /// Only for the local player, while this rune is active and the book is equipped, clears
        /// attack and block input. LMB and right mouse then drive the rune instead of swinging or
        /// blocking. Secondary attack and jump pass through.
        /// </summary>
        private static void WodaGate(Player p, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump)
        {
            if (!(p == null) && !(p != Player.m_localPlayer) && Active == WodaId && MagiaBookAccess.IsBookEquipped(p))
            {
                block = false;
                blockHold = false;
                attack = false;
                attackHold = false;
            }
        }

        /// <summary>
        /// The help text is rebuilt on each call from the live depth, lifetime, load, price and cap
        /// settings. The literals 25, 5, 3, 8, 2, 16 and 48 are written into it and must match the
        /// values used in the code.
        /// </summary>
        internal static string WodaText()
        {
            return "Rozstąpione Wody (Raidho i Laguz). Raidho to droga, Laguz to woda. Przytrzymaj lewy Alt i narysuj znak: po lewej Raidho – pień, brzuszek u góry i noga w prawo w dół, a po prawej drugi pień, od którego u góry odchodzi w prawo w dół hak Laguz. Wymaga założonej Księgi Run oraz odblokowanych run Raidho i Laguz. Ta bindruna nie jest ładowana – działa od razu po narysowaniu. Celujesz w wodę (do " + Mathf.RoundToInt(25f) + " m): cienki, pulsujący okrąg leży na wodzie albo na ziemi i pokazuje, gdzie i jak szeroko zadziała bindruna. LPM krótko: woda w okręgu schodzi o " + WodaDepthNow.ToString("0.#") + " m (najwyżej " + 5f.ToString("0") + " m), z płaskim dnem i łagodnym brzegiem. LPM trzymany: rysujesz obszar jak pędzlem – woda ustępuje tam, gdzie prowadzisz celownik; tak zrobisz ścieżkę albo większe pole. E: trwały krąg pod celownikiem – trzyma się " + Mathf.RoundToInt(WodaCircleNow) + " s zamiast " + Mathf.RoundToInt(WodaSecondsNow) + " s. Kółko myszy z wciśniętym LPM albo E zmienia promień o 1 m (od " + 2f.ToString("0") + " do " + 16f.ToString("0") + " m). Nie działa z pokładu łodzi, przy sterze, w locie, wyżej niż " + 3f.ToString("0") + " m nad wodą ani pod łodzią; czynnych obniżeń jest najwyżej " + 48 + " – kolejne sprawia, że najstarsze płynnie wraca. " + (MagiaEnergyWoda.FlowMode ? ("Koszt to obciążenie przepływu zależne od tego, ile wody jest odsunięte: " + WodaLoadNow.ToString("0.#") + " Y/s na każde 100 m³, dopóki obniżenie trwa (nakładające się obniżenia liczą się raz, płytka woda mniej). Bez wolnego przepływu na kolejne obniżenie bindruna odmawia, a gdy przepływ jest przeciążony, najpierw wracają najnowsze obniżenia wody (Q wtedy nie wzmacnia). ") : ("Koszt: " + WodaEitrNow.ToString("0.#") + " eitru za każde 100 m³ nowo odsuniętej wody. ")) + "Efekt nie jest trwały: nowe obniżenie trzyma się " + Mathf.RoundToInt(WodaSecondsNow) + " s. Q, gdy stoisz w obniżonej wodzie albo w nią celujesz, wzmacnia je za darmo – co pół sekundy +" + Mathf.RoundToInt(5f) + " s obniżeniom w promieniu " + Mathf.RoundToInt(8f) + " m (do " + Mathf.RoundToInt(WodaMaxNow) + " s; płaci się dłuższym obciążeniem). PPM osłabia obniżenia pod celownikiem: co pół sekundy −" + Mathf.RoundToInt(5f) + " s. Gdy czas mija, woda wraca płynnie w " + Mathf.RoundToInt(3f) + " s. Obniżenie widzą i czują wszyscy gracze, a łodzie i stwory w nim opadają razem z wodą. Wybranie zwykłej runy odkłada Rozstąpione Wody.";
        }

        /// <summary>
        /// Self-check of the rule tests, identity, book UI text, config defaults and keys, and
        /// icons. The groups are combined with non-short-circuit &amp;, so every group runs even
        /// after an earlier one fails.
        /// </summary>
        internal static bool WodaSmoke()
        {
            bool rulesOk = MagiaWodaSciezkaRules.SelfTest(out _);
            bool identityOk = IsBind(WodaId) && Name(WodaId) == "Rozstąpione Wody" && Pair(WodaId) == "Raidho + Laguz" && ColorOf(WodaId) == WodaColor && BindForCard(MagiaRuneId.Raidho) == WodaId && BindsForCard(MagiaRuneId.Raidho).Length == 1 && BindsForCard(MagiaRuneId.Laguz).Length == 1 && BindForCard(MagiaRuneId.Laguz) == FogId;
            MagiaRuneId[] pair = GrimuarUI.BindPair(WodaId);
            bool uiOk = pair.Length == 2 && pair[0] == MagiaRuneId.Raidho && pair[1] == MagiaRuneId.Laguz && GrimuarText(MagiaRuneId.Raidho) == WodaText() && WodaText().Contains("nie jest ładowana") && !WodaText().Contains("ewy przycisk myszy") && GrimuarText(MagiaRuneId.Laguz) != WodaText();
            // Renaming a config key or changing a default makes this check fail, so update it
            // together with the bindings.
            bool cfgOk = (float)WodaRadius.DefaultValue == 2f && (float)WodaDepth.DefaultValue == 5f && (float)WodaSeconds.DefaultValue == 20f && (float)WodaLoad.DefaultValue == 0.5f && (float)WodaEitr.DefaultValue == 1.5f && (float)WodaMax.DefaultValue == 120f && WodaLoad.Definition.Key == "RozstapioneWodyObciazenieNa100m3V2" && WodaEitr.Definition.Key == "RozstapioneWodyKosztEitrNa100m3V2" && WodaDepth.Definition.Key == "RozstapioneWodyGlebokoscMetryV1";
            bool artOk = GlyphTexture(WodaId) != null && MagiaBookIcon.ForBind(WodaId, true) != null && MagiaBookIcon.ForBind(WodaId, false) != null && MagiaBookIcon.ForBind(PalisadaId, true) != null && MagiaBookIcon.ForBind(5, true) == null;
            return rulesOk & identityOk & uiOk & cfgOk & artOk;
        }

        /// <summary>
        /// Binds the Znak bindrune's admin-only entries under the synced book section. The defaults
        /// 15, 2 and 20 are repeated as fallbacks in the getters below. AcceptableValueRange bounds
        /// the numeric entries.
        /// </summary>
        internal static void BindZnak(ConfigFile cfg)
        {
            // Returns a fresh attributes object on each call, so every entry gets its own
            // admin-only marker.
            ConfigurationManagerAttributes Adm()
            {
                return new ConfigurationManagerAttributes
                {
                    IsAdminOnly = true
                };
            }
            ZnakCost = cfg.Bind("0 - Ksiega Run (synchronizowane)", "SwietlistyEmblematKosztV1", 15f, new ConfigDescription("0.40.530: jednorazowy " + "koszt Świetlistego Emblematu (Uruz + Tiwaz) – w Y z przepływu (zakres 5–6) albo w eitrze." + " Bez stałego obciążenia.", new AcceptableValueRange<float>(1f, 500f), Adm()));
            ZnakCooldown = cfg.Bind("0 - Ksiega Run (synchronizowane)", "SwietlistyEmblematOdnowienieSekundyV1", 2f, new ConfigDescription("0.40.530: Odnowienie Świetlistego Emblematu w sekundach.", new AcceptableValueRange<float>(0f, 600f), Adm()));
            ZnakRange = cfg.Bind("0 - Ksiega Run (synchronizowane)", "SwietlistyEmblematZasiegMetryV1", 20f, new ConfigDescription("0.40.530: jak daleko (m) od oczu można wypalić znak.", new AcceptableValueRange<float>(3f, 60f), Adm()));
            ZnakGlow = cfg.Bind("0 - Ksiega Run (synchronizowane)", "SwietlistyEmblematJasnoscV1", 0.5f, new ConfigDescription("0.40.530: siła świecenia " + "znaku (emisja; 0,5 = widoczny nocą, nie oślepia). Działa dla nowo wczytanych znaków.", new AcceptableValueRange<float>(0.05f, 2f), Adm()));
            ZnakAllowed = cfg.Bind("0 - Ksiega Run (synchronizowane)", "SwietlistyEmblematGraczeMogaUzywacV1", true, new ConfigDescription("0.40.530: czy gracze mogą wypalać Świetlisty Emblemat na tym serwerze.", null, Adm()));
        }

        /// <summary>
        /// Falls back to the bound default of 15 while the entry is missing.
        /// </summary>
        private static float ZnakCostNow
        {
            get
            {
                if (!(ZnakCost == null))
                {
                    return ZnakCost.Value;
                }
                return 15f;
            }
        }

        /// <summary>
        /// Falls back to the bound default of 2 s.
        /// </summary>
        private static float ZnakCooldownNow
        {
            get
            {
                if (!(ZnakCooldown == null))
                {
                    return ZnakCooldown.Value;
                }
                return 2f;
            }
        }

        /// <summary>
        /// Falls back to the bound default of 20 m. The refusal text below also reports this range.
        /// </summary>
        private static float ZnakRangeNow
        {
            get
            {
                if (!(ZnakRange == null))
                {
                    return ZnakRange.Value;
                }
                return 20f;
            }
        }

        /// <summary>
        /// Returns the first reason the emblem cannot be burned, or null. Checks run in order:
        /// server switch, build mode, aimed surface, registered prefab, no-build location, then
        /// ward access without flashing. s_znakHit and s_znakPos must be set by the aim step before
        /// this runs. A null player skips only the build-mode check.
        /// </summary>
        private static string ZnakRefusal(Player p)
        {
            if (ZnakAllowed != null && !ZnakAllowed.Value)
            {
                return "Świetlisty Emblemat jest wyłączony na tym serwerze";
            }
            if (p != null && p.InPlaceMode())
            {
                return Name(ZnakId) + ": nie w trybie budowania";
            }
            if (!s_znakHit)
            {
                return Name(ZnakId) + ": spójrz na ścianę, podłogę, sufit albo skałę (do " + Mathf.RoundToInt(ZnakRangeNow) + " m)";
            }
            if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab("MagiaRuniczna_SwietlistyEmblematUruzTiwaz") == null)
            {
                return Name(ZnakId) + ": znak nie jest gotowy (brak elementu w grze)";
            }
            if (Location.IsInsideNoBuildLocation(s_znakPos))
            {
                return Name(ZnakId) + ": tu nie wolno nic stawiać";
            }
            if (!PrivateArea.CheckAccess(s_znakPos, 0f, flash: false, wardCheck: false))
            {
                return Name(ZnakId) + ": cudzy teren (oddział)";
            }
            return null;
        }
    }
}
