/*
 * Runs the local player's Ingwaz rune each frame: holding right mouse on a zone from AimedOwn
 * removes it, Use pours eitr into an aimed zone, and a left-button hold with Use places a new
 * zone. IngwazCaster.Update drives the hold, and IngwazCastFlow keeps the flow gathered during it
 * in static fields that TryPlace reads on release. Begin resets that flow at press, Advance adds
 * to it on each held frame, and End or Abort clears it. IngwazWheelBlock's Harmony postfix hides
 * scroll input from the game while Consume is set, and ReadNotch turns scrolling into radius
 * steps. IngwazDecay separately lowers the stored health of owned pieces flagged "ingwaz_free"
 * every 15 s.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RuneOfIngwaz
{
    public class IngwazCaster : MonoBehaviour
    {
        /// <summary>
        /// Gates all input; when Allow fails, Update tears down any hold through StopSide and
        /// cancels the dispel hold before returning.
        /// </summary>
        readonly MagiaRuniczna.MagiaRuneInputLatch _input = new MagiaRuniczna.MagiaRuneInputLatch();
        /// <summary>
        /// _holding spans from the left press to its release; _place latches once Use is pressed
        /// during that hold and stays set until release.
        /// </summary>
        bool _holding, _place;
        float _hold;
        /// <summary>
        /// Radius picked with the wheel; -1 means unset, and each new left press resets it to
        /// RadiusMin.
        /// </summary>
        float _chosen = -1f;
        /// <summary>
        /// Created lazily by ShowPreview on its own DontDestroyOnLoad object, so OnDestroy has to
        /// destroy that object explicitly.
        /// </summary>
        LineRenderer _preview;
        void OnDestroy()
        {
            if (_preview != null) Destroy(_preview.gameObject);
            _preview = null;
        }
        void Update()
        {
            Player p = Player.m_localPlayer;
            if (!_input.Allow(p)) { StopSide(); MagiaRuniczna.MagiaDispelHold.Cancel("Ingwaz"); return; }
            bool rmb = Input.GetMouseButton(1);
            IngwazZone removeZone = IngwazZone.AimedOwn();
            bool removeAim = rmb && removeZone != null;
            // The aimed zone's instance ID keys the dispel hold to one zone, and 0 is passed when
            // none is aimed; dispel is true only when MagiaDispelHold reports the hold ready.
            bool dispel = MagiaRuniczna.MagiaDispelHold.Ready("Ingwaz", removeAim ? removeZone.GetInstanceID() : 0, removeAim, rmb);
            // While right mouse rests on an own zone the frame ends here whether or not the dispel
            // fired, so pour, wheel and cast handling are skipped.
            if (removeAim)
            {
                if (dispel)
                {
                    try { MagiaRuniczna.MagiaSoftTone.Play(MagiaRuniczna.MagiaSoftTone.Voice.Ingwaz, removeZone.transform.position, false, RuneOfIngwazPlugin.SoundGain()); }
                    catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfIngwaz/IngwazCaster.Update#1", e); }
                    try
                    {
                        // The burst is spawned from the zone before it is destroyed, while its
                        // GameObject still exists.
                        MagiaRuniczna.MagiaCircleBurst.FromObject(removeZone.gameObject);
                        MagiaRuniczna.MagiaOwn.Destroy(removeZone.gameObject);
                    }
                    catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfIngwaz/IngwazCaster.Update#2", e); }
                }
                HidePreview();
                return;
            }
            // Use (E) while aiming the caster pours (refills) that zone, before the book checks below.
            if (MagiaRuniczna.MagiaPourGate.Allowed(p) && UseHeld())
            {
                // Pouring here runs even without the book equipped, as long as MagiaPourGate
                // allows it.
                IngwazZone poured = IngwazZone.AimedAny();
                if (poured != null) { Pour(p, poured); HidePreview(); return; }
            }
            // Without the book, or with a book not acting as Ingwaz, any hold is aborted, and the
            // pool hint still shows when pouring is allowed.
            if (!MagiaRuniczna.MagiaBookAccess.IsBookEquipped(p))
            {
                StopSide(); ShowPool(MagiaRuniczna.MagiaPourGate.Allowed(p) ? IngwazZone.AimedAny() : null); return;
            }
            ItemDrop.ItemData book = MagiaRuniczna.MagiaCasterKit.BookItem(p);
            if (!MagiaRuniczna.MagiaBookAccess.IsBookActingAs(MagiaRuniczna.MagiaRuneId.Ingwaz, book))
            {
                StopSide(); ShowPool(MagiaRuniczna.MagiaPourGate.Allowed(p) ? IngwazZone.AimedAny() : null); return;
            }
            bool lmb = Input.GetMouseButton(0);
            bool lmbDown = Input.GetMouseButtonDown(0);
            // Use (E) while aiming a zone pours (refills) it.
            bool usePressed = UseHeld();
            IngwazZone aimed = IngwazZone.AimedAny();
            // Arm and consume the wheel while holding or whenever a zone is aimed,
            // so a scroll can't step a quickslot mid-cast.
            bool wheelArm = _holding || aimed != null;
            // Set on every frame, so consumption stops as soon as nothing is held and no zone is
            // aimed.
            IngwazWheelBlock.Consume = wheelArm;
            if (wheelArm)
            {
                int notch = IngwazWheelBlock.ReadNotch();
                if (notch != 0)
                {
                    // Example with the default step of 2: one notch up on an aimed zone of radius
                    // 10 calls SetRadius(12); any limits on that value are left to SetRadius.
                    float step = RuneOfIngwazPlugin.WheelStep != null ? RuneOfIngwazPlugin.WheelStep.Value : 2f;
                    if (aimed != null && !_holding) aimed.SetRadius(aimed.Radius + notch * step);
                    else
                    {
                        int wl = Level();
                        // The chosen radius is clamped between RadiusMin and the hand radius for
                        // the current level; e.g. with RadiusMin 6 and step 2, one notch down from
                        // 6 gives 4, which is clamped back to 6.
                        if (_chosen < 0f) _chosen = RuneOfIngwazPlugin.RadiusMin != null ? RuneOfIngwazPlugin.RadiusMin.Value : 6f;
                        float rMin = RuneOfIngwazPlugin.RadiusMin != null ? RuneOfIngwazPlugin.RadiusMin.Value : 6f;
                        _chosen = Mathf.Clamp(_chosen + notch * step, rMin, MagiaRuniczna.MagiaHandLimits.HandR(MagiaRuniczna.MagiaRuneId.Ingwaz, wl));
                    }
                }
            }
            else IngwazWheelBlock.Consume = false;
            // Use pours into an aimed zone even during a hold; the pour is skipped only on the
            // frame where a hold exists but the left button is up, so the release block below
            // still runs.
            if (usePressed && aimed != null && !(_holding && !lmb)) { Pour(p, aimed); HidePreview(); return; }
            ShowPool(aimed);
            // A fresh press resets the gathered flow, hold timer, place flag and radius before the
            // first held frame.
            if (lmbDown)
            {
                _holding = true;
                IngwazCastFlow.Begin();
                _hold = 0f; _place = false;
                try { MagiaRuniczna.MagiaSoftTone.BeginHold(MagiaRuniczna.MagiaSoftTone.Voice.Ingwaz, gameObject, RuneOfIngwazPlugin.SoundGain()); }
                catch (Exception tone) { MagiaRuniczna.MagiaLog.Site("RuneOfIngwaz/IngwazCaster.Update#6", tone); }
                _chosen = RuneOfIngwazPlugin.RadiusMin != null ? RuneOfIngwazPlugin.RadiusMin.Value : 6f;
            }
            if (_holding && lmb)
            {
                _hold += Time.deltaTime;
                IngwazCastFlow.Advance(_place);
                IngwazCastFlow.Chosen = _chosen;
                // MagiaBeam.UseDown marks the hold for placement; the flag is never cleared until
                // release or StopSide.
                if (!_place && MagiaRuniczna.MagiaBeam.UseDown()) _place = true;
                Vector3 aim2;
                // The preview uses the chosen radius when positive, else the hand radius for the
                // level.
                if (AimPoint(out aim2)) ShowPreview(aim2, _chosen > 0f ? _chosen : MagiaRuniczna.MagiaHandLimits.HandR(MagiaRuniczna.MagiaRuneId.Ingwaz, Level()));
                MagiaRuniczna.MagiaHintHud.Set("Ingwaz.stawianie", _place
                    ? "<color=#C4A574>Ingwaz  •  puść lewy przycisk – znak stanie</color>"
                    : "<color=#C4A574>Ingwaz  •  naciśnij E, aby postawić znak  •  kółko = wielkość</color>", 36f);
                // With scaling on, Advance shows its own cost hint under "Ingwaz.koszt", so the
                // placing hint is removed to keep one line.
                if (MagiaRuniczna.MagiaCastFlow.IngwazScaleOn) MagiaRuniczna.MagiaHintHud.Clear("Ingwaz.stawianie");
            }
            // Release path: TryPlace must run before IngwazCastFlow.End, because End zeroes the
            // gathered flow E that TryPlace spends.
            if (_holding && !lmb)
            {
                _holding = false;
                try { MagiaRuniczna.MagiaSoftTone.EndHold(MagiaRuniczna.MagiaSoftTone.Voice.Ingwaz); }
                catch (Exception tone) { MagiaRuniczna.MagiaLog.Site("RuneOfIngwaz/IngwazCaster.Update#7", tone); }
                HidePreview();
                MagiaRuniczna.MagiaHintHud.Clear("Ingwaz.stawianie");
                if (PlaceOnRelease(_place, _hold)) TryPlace(p);
                IngwazCastFlow.End();
                _place = false; _hold = 0f;
                return;
            }
            // Covers frames with no hold, such as after a pour check that did not return.
            if (!_holding) HidePreview();
        }
        // Plants a ward only when placing was requested (Use pressed while gathering)
        // and the hold lasted at least 0.28 s, so a plain tap or stray press cancels.
        internal static bool PlaceOnRelease(bool place, float hold) { return place && hold >= 0.28f; }
        // No zone aimed: clear the hint; otherwise show its fill, cap and radius.
        static void ShowPool(IngwazZone zone)
        {
            if (zone == null) { MagiaRuniczna.MagiaHintHud.Clear("Ingwaz.eitr"); return; }
            // Cap comes from MagiaHandLimits for this zone and the plugin pool cap; both values
            // are rounded to whole numbers only for display.
            int c = Mathf.RoundToInt(zone.Poured), cap = Mathf.RoundToInt(MagiaRuniczna.MagiaHandLimits.Cap(MagiaRuniczna.MagiaRuneId.Ingwaz, zone, RuneOfIngwazPlugin.PoolCap()));
            MagiaRuniczna.MagiaHintHud.Set("Ingwaz.eitr",
                "<color=#C4A574>Ingwaz  •  " + c + " / " + cap + (MagiaRuniczna.MagiaEnergyLabels.PourY ? " Y" : " eitru") + "  •  " + zone.Radius.ToString("0") + " m</color>",
                36f);
        }
        /// <summary>
        /// Abandons any hold without placing: the gathered flow is aborted, which cancels it when
        /// positive, and the wheel, tone, preview and all three Ingwaz hints are cleared.
        /// </summary>
        void StopSide()
        {
            if (_holding) IngwazCastFlow.Abort();
            _holding = false; _place = false; MagiaRuniczna.MagiaHintHud.Clear("Ingwaz.stawianie");
            _hold = 0f;
            try { MagiaRuniczna.MagiaSoftTone.EndHold(MagiaRuniczna.MagiaSoftTone.Voice.Ingwaz); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("IngwazCaster.StopSide#1", e); }
            IngwazWheelBlock.Consume = false;
            HidePreview(); MagiaRuniczna.MagiaHintHud.Clear("Ingwaz.zdejmij"); MagiaRuniczna.MagiaHintHud.Clear("Ingwaz.eitr");
        }
        static int Level()
        {
            // Unlock level is clamped to 1–4; a failure while reading it falls back to level 1.
            try { return Mathf.Clamp(MagiaRuniczna.MagiaBookState.GetUnlock(MagiaRuniczna.MagiaRuneId.Ingwaz), 1, 4); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("IngwazCaster.L143", e); return 1; }
        }
        static bool UseHeld()
        {
            // ZInput's Use or JoyUse buttons are checked first; if neither is down or ZInput
            // throws, the raw E key decides.
            try { if (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")) return true; }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("IngwazCaster.UseHeld#1", e); }
            return Input.GetKey(KeyCode.E);
        }
        void TryPlace(Player p)
        {
            Vector3 point;
            if (!AimPoint(out point)) { p.Message(MessageHud.MessageType.Center, "Ingwaz: wyceluj w ziemię, dach, ścianę albo inną powierzchnię."); return; }
            // pool is the zone's starting eitr; cost keeps this unmultiplied PlaceEitr value as
            // the base for radius scaling, unlike IngwazCastFlow.Cost.
            float pool = RuneOfIngwazPlugin.PlaceEitr != null ? RuneOfIngwazPlugin.PlaceEitr.Value : 40f;
            float cost = pool;
            // With scaling on, the gathered flow funds the sign.
            if (MagiaRuniczna.MagiaCastFlow.IngwazScaleOn)
            {
                // With scaling on, the whole gathered flow becomes the zone's pool once SignEnough
                // accepts it against the base cost.
                if (!MagiaRuniczna.CastFlowRules.SignEnough(IngwazCastFlow.E, pool)) { p.Message(MessageHud.MessageType.Center, "Brak wolnego przepływu – nic nie zebrano."); return; }
                pool = IngwazCastFlow.E; // sign's initial pool = the whole gathered flow
            }
            // In flow mode the gathered flow must complete the pool; otherwise the player must
            // hold enough raw energy, which is paid only after the zone is laid.
            if (MagiaRuniczna.MagiaCastFlow.IngwazOn && !MagiaRuniczna.CastFlowRules.Complete(IngwazCastFlow.E, pool))
            { p.Message(MessageHud.MessageType.Center, "Za mało przepływu, aby postawić Ingwaz."); return; }
            if (!MagiaRuniczna.MagiaCastFlow.IngwazOn && !MagiaRuniczna.MagiaEnergy.HaveRaw(p, pool)) { p.Message(MessageHud.MessageType.Center, "Za mało eitru, aby postawić Ingwaz."); return; }
            int level = Level();
            // Falls back to RadiusMin when nothing was chosen, then scaling may recompute it from
            // the gathered flow, the base cost and the minimum radius.
            float radius = _chosen > 0f ? _chosen : (RuneOfIngwazPlugin.RadiusMin != null ? RuneOfIngwazPlugin.RadiusMin.Value : 6f);
            if (MagiaRuniczna.MagiaCastFlow.IngwazScaleOn)
                radius = MagiaRuniczna.CastFlowRules.SignRadius(IngwazCastFlow.E, cost, IngwazCastFlow.MinR(), radius);
            // If TryLay returns true, Spawn is skipped by short-circuit and the tone, payment and
            // stats still follow; if TryLay is false, a failed Spawn returns before any payment.
            if (!MagiaRuniczna.MagiaObjSpell.TryLay(MagiaRuniczna.MagiaRuneId.Ingwaz) && !IngwazZone.Spawn(point, level, pool, radius)) return;
            try { MagiaRuniczna.MagiaSoftTone.Play(MagiaRuniczna.MagiaSoftTone.Voice.Ingwaz, point, true, RuneOfIngwazPlugin.SoundGain()); }
            catch (Exception tone) { MagiaRuniczna.MagiaLog.Site("IngwazCaster.TryPlace#1", tone); }
            // Raw energy is charged only outside flow mode, since in flow mode the gathered flow
            // already funded the sign.
            if (!MagiaRuniczna.MagiaCastFlow.IngwazOn) MagiaRuniczna.MagiaEnergy.Pay(p, pool, MagiaRuniczna.EnergyUse.Cast);
            try { MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Ingwaz); MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Ingwaz, pool); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("IngwazCaster.TryPlace#2", e); }
        }
        /// <summary>
        /// Casts a 48 m ray from the main camera against the named layers; if none of those layer
        /// names exist the mask is 0 and every layer is used instead.
        /// </summary>
        static bool AimPoint(out Vector3 point)
        {
            point = Vector3.zero;
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            if (cam == null) return false;
            int mask = LayerMask.GetMask(new string[] { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "water" });
            if (mask == 0) mask = ~0;
            RaycastHit hit;
            if (!Physics.Raycast(cam.position, cam.forward, out hit, 48f, mask, QueryTriggerInteraction.Ignore)) return false;
            // The hit is lifted 0.05 m along the surface normal so the zone does not sit exactly
            // in the surface.
            point = hit.point + hit.normal * 0.05f;
            return true;
        }
        /// <summary>
        /// The ring always lies flat in world XZ around the point, raised 0.15 m, whatever the
        /// surface normal; e.g. point 12 of 48 has angle π/2 and sits at point + (0, 0.15, radius).
        /// </summary>
        void ShowPreview(Vector3 point, float radius)
        {
            if (_preview == null)
            {
                GameObject go = new GameObject("IngwazPodglad");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _preview = go.AddComponent<LineRenderer>();
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (sh != null)
                {
                    Material m = new Material(sh);
                    if (m.HasProperty("_MainTex")) m.mainTexture = MagiaRuniczna.MagiaSurfaceRing.SoftLineTex();
                    _preview.sharedMaterial = m;
                    // MagiaOwnedMaterial gets the runtime material through Mat, alongside the
                    // renderer on the preview object.
                    _preview.gameObject.AddComponent<MagiaRuniczna.MagiaOwnedMaterial>().Mat = m;
                    _preview.alignment = LineAlignment.View;
                    _preview.numCapVertices = 0;
                }
                _preview.useWorldSpace = true;
                _preview.loop = true;
                _preview.positionCount = 48;
                _preview.widthMultiplier = 1f;
                _preview.startWidth = _preview.endWidth = 0.018f;
                _preview.startColor = _preview.endColor = new Color(0.85f, 0.58f, 0.28f, 0.1f); // Ingwaz amber
                _preview.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            _preview.enabled = true;
            int n = _preview.positionCount;
            for (int i = 0; i < n; i++)
            {
                float a = i / (float)n * Mathf.PI * 2f;
                _preview.SetPosition(i, point + new Vector3(Mathf.Cos(a) * radius, 0.15f, Mathf.Sin(a) * radius));
            }
        }
        // Refill the (already-placed) zone the caster is aimed at from the player's eitru.
        void Pour(Player p, IngwazZone aimed)
        {
            float rate = RuneOfIngwazPlugin.PourPerSec != null ? RuneOfIngwazPlugin.PourPerSec.Value : 20f;
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            // Cap the amount poured so the zone tops out at its battery.
            float room = Mathf.Max(0f, MagiaRuniczna.MagiaHandLimits.Cap(MagiaRuniczna.MagiaRuneId.Ingwaz, aimed, RuneOfIngwazPlugin.PoolCap()) - aimed.Poured);
            float pour = Mathf.Min(rate * dt, room);
            bool pourFlow = MagiaRuniczna.MagiaEnergy.FlowOn;
            // In flow mode the flow grant may shrink the amount, and nothing is charged to raw
            // energy afterwards.
            if (pourFlow && room > 0.05f && pour > 0.001f) pour = MagiaRuniczna.MagiaEnergy.FlowGrant("wlew:Ingwaz", pour);
            // Within 0.05 of the cap the zone counts as full; the full hint is shown and nothing
            // is poured.
            if (room <= 0.05f) { MagiaRuniczna.MagiaHintHud.Set("Ingwaz.eitr", "<color=#C4A574>Ingwaz pełne  •  " + Mathf.RoundToInt(aimed.Poured) + (MagiaRuniczna.MagiaEnergyLabels.PourY ? " Y" : " eitru") + "</color>", 36f); return; }
            // Outside flow mode the raw-energy check uses the trimmed amount, so a player short of
            // one frame's pour gets the not-enough message.
            if (pour > 0.001f && (pourFlow || MagiaRuniczna.MagiaEnergy.HaveRaw(p, pour)))
            {
                if (!pourFlow) MagiaRuniczna.MagiaEnergy.Pay(p, pour, MagiaRuniczna.EnergyUse.Pour);
                aimed.AddPoured(pour);
                try { if (!pourFlow) MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Ingwaz, pour); } // not counted while the flow feeds the pour
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfIngwaz/IngwazCaster.Update#5", e); }
                MagiaRuniczna.MagiaHintHud.Set("Ingwaz.eitr", "<color=#C4A574>Doładowanie Ingwaz  •  " + Mathf.RoundToInt(aimed.Poured) + " / " + Mathf.RoundToInt(MagiaRuniczna.MagiaHandLimits.Cap(MagiaRuniczna.MagiaRuneId.Ingwaz, aimed, RuneOfIngwazPlugin.PoolCap())) + (MagiaRuniczna.MagiaEnergyLabels.PourY ? " Y" : " eitru") + "</color>", 36f);
            }
            else if (!pourFlow) p.Message(MessageHud.MessageType.Center, "Za mało eitru, aby doładować Ingwaz.");
        }
        /// <summary>
        /// Only disables the renderer; the preview object is reused until OnDestroy.
        /// </summary>
        void HidePreview() { if (_preview != null) _preview.enabled = false; }
    }
    // Flow gathered while the cast button is held, and its hint line.
    internal static class IngwazCastFlow
    {
        /// <summary>
        /// Flow gathered during the current hold; Begin and End zero it, and Abort cancels a
        /// positive value before zeroing it.
        /// </summary>
        internal static float E;
        /// <summary>
        /// Copied from the caster's chosen radius on each held frame so the scaled hint can show
        /// it.
        /// </summary>
        internal static float Chosen;
        internal static float MinR()
        {
            return RuneOfIngwazPlugin.RadiusMin != null ? RuneOfIngwazPlugin.RadiusMin.Value : 6f;
        }
        /// <summary>
        /// PlaceEitr (default 40) times the belt multiplier; if the multiplier throws, the base
        /// cost is kept.
        /// </summary>
        internal static float Cost()
        {
            float cost = RuneOfIngwazPlugin.PlaceEitr != null ? RuneOfIngwazPlugin.PlaceEitr.Value : 40f;
            try { cost *= MagiaRuniczna.MagiaBeltPas684.IngwazCostMul(); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("Ingwaz.CostPas", e); }
            return cost;
        }
        internal static void Begin() { E = 0f; }
        internal static float PoolCap()
        {
            return MagiaRuniczna.MagiaHandLimits.HandPool(MagiaRuniczna.MagiaRuneId.Ingwaz, RuneOfIngwazPlugin.PoolCap());
        }
        /// <summary>
        /// Does nothing when Ingwaz flow is off; otherwise requests a grant bounded by the room
        /// between E and the hand pool cap, adds it to E, then rewrites the cost hint.
        /// </summary>
        internal static void Advance(bool place = false)
        {
            if (!MagiaRuniczna.MagiaCastFlow.IngwazOn) return;
            float cost = Cost();
            bool scalePlace = place && MagiaRuniczna.MagiaCastFlow.IngwazScaleOn;
            // Room shrinks as E grows, so later grants are limited once E nears the pool cap.
            float room = MagiaRuniczna.CirclePoolOverRules.Room(PoolCap(), E);
            float grant = MagiaRuniczna.MagiaCastFlow.GrantPoolIf("Ingwaz", E, cost, room, scalePlace);
            if (grant > 0f) E = MagiaRuniczna.CastFlowRules.Add(E, grant);
            if (MagiaRuniczna.MagiaCastFlow.IngwazScaleOn)
            {
                MagiaRuniczna.MagiaHintHud.Set("Ingwaz.koszt",
                    "<color=#C4A574>" + MagiaRuniczna.CastFlowRules.SignText("Ingwaz", E, cost, MinR(), Chosen > 0f ? Chosen : MinR())
                    + MagiaRuniczna.MagiaCastFlow.SignCapNote(E, cost, MagiaRuniczna.CirclePoolOverRules.Room(PoolCap(), E), scalePlace) + "</color>", 36f);
                return;
            }
            // Without scaling the hint shows gathered flow against the full cost, e.g. 24 / 40.
            MagiaRuniczna.MagiaHintHud.Set("Ingwaz.koszt", "<color=#C4A574>Ingwaz  •  przepływ " + E.ToString("0") + " / " + cost.ToString("0") + " Y</color>", 36f);
        }
        internal static void End()
        {
            E = 0f;
            MagiaRuniczna.MagiaCastFlow.Release("Ingwaz");
            MagiaRuniczna.MagiaHintHud.Clear("Ingwaz.koszt");
        }
        /// <summary>
        /// Cancel must see E before End zeroes it.
        /// </summary>
        internal static void Abort()
        {
            if (E > 0f) MagiaRuniczna.MagiaCastFlow.Cancel(E);
            End();
        }
    }
    // Every 15 s, owned pieces flagged "ingwaz_free" lose health, unless a repairing zone covers them.
    internal class IngwazDecay : MonoBehaviour
    {
        /// <summary>
        /// Shared with DecayStep as the elapsed time per tick.
        /// </summary>
        internal const float Every = 15f;
        float _next;
        internal static int Skipped; // decay ticks skipped under a repairing zone
        /// <summary>
        /// Throttled by _next; since it starts at 0, the first tick runs on the first Update.
        /// </summary>
        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + Every;
            if (ZNet.instance == null || Player.m_localPlayer == null) return;
            List<WearNTear> all;
            try { all = WearNTear.GetAllInstances(); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("IngwazDecay.Update#1", e); return; }
            if (all == null) return;
            // Walks the list backward and re-checks the index against Count before each read.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                if (i >= all.Count) continue;
                var wnt = all[i];
                if (wnt == null) continue;
                var zn = wnt.GetComponent<ZNetView>();
                // Only the ZDO owner writes health, so each piece is decayed by a single client.
                if (zn == null || !zn.IsValid() || !zn.IsOwner()) continue;
                ZDO z = zn.GetZDO();
                if (z == null || !z.GetBool("ingwaz_free", false)) continue;
                if (!MagiaRuniczna.IngwazFlowRules.Decays(IngwazZone.RepairingAt(wnt.transform.position))) { Skipped++; continue; }
                // Stored health falls back to the component's m_health when the ZDO has none.
                float health = z.GetFloat("health", wnt.m_health);
                float next = MagiaRuniczna.IngwazFlowRules.DecayStep(health, wnt.m_health, Every);
                // Skips pieces whose step would not lower health by more than 0.001, so no write
                // or RPC is sent.
                if (next >= health - 0.001f) continue;
                z.Set("health", next);
                // The new health is written to the ZDO first, then broadcast to everybody through
                // RPC_HealthChanged.
                try { zn.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", new object[] { next }); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("IngwazDecay.Update#2", e); }
            }
        }
    }
    // Swallows the scroll wheel while Consume is set, latching one notch for ReadNotch.
    internal static class IngwazWheelBlock
    {
        /// <summary>
        /// Set by IngwazCaster each frame; while true, the postfix zeroes scroll input for the
        /// game.
        /// </summary>
        internal static bool Consume;
        static int _latched; // +1/-1 captured scroll notch
        /// <summary>
        /// Patches only when ZInput has GetMouseScrollWheel; any failure is logged as a warning and
        /// leaves the wheel unpatched.
        /// </summary>
        internal static void TryApply(HarmonyLib.Harmony harmony)
        {
            try
            {
                if (HarmonyLib.AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel", null, null) == null) return;
                MagiaRuniczna.MagiaScrollLatch.Filter(harmony, "RuneOfIngwaz.IngwazWheelBlock", Postfix);
            }
            catch (Exception e) { RuneOfIngwazPlugin.Log.LogWarning("IngwazWheelBlock: " + e.Message); }
        }
        /// <summary>
        /// Ignored while building; otherwise latches the direction of the first nonzero scroll and
        /// hides it from the game by zeroing the result, and later scrolls are dropped until
        /// ReadNotch clears the latch.
        /// </summary>
        static void Postfix(ref float __result)
        {
            if (MagiaRuniczna.MagiaBuildGuard.Building()) return;
            if (!Consume || Mathf.Abs(__result) <= 0.0001f) return;
            if (_latched == 0) _latched = __result > 0f ? 1 : -1;
            __result = 0f;
        }
        /// <summary>
        /// A latched notch is returned once and cleared; without one, raw mouseScrollDelta and then
        /// the scroll axis are read, so -0.1 yields -1 and 0.005 yields 0.
        /// </summary>
        internal static int ReadNotch()
        {
            // When the book takes the wheel, the latch is discarded and no notch is reported.
            try { if (MagiaRuniczna.MagiaBookExtras.ShouldStealWheel()) { _latched = 0; return 0; } }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("IngwazWheelBlock.ReadNotch#1", e); }
            if (_latched != 0) { int r = _latched; _latched = 0; return r; }
            float scroll = 0f;
            try { scroll = Input.mouseScrollDelta.y; }       // read WITHOUT consuming
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("IngwazWheelBlock.ReadNotch#2", e); }
            if (Mathf.Abs(scroll) < 0.01f)
            {
                try { scroll = Input.GetAxis("Mouse ScrollWheel"); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("IngwazWheelBlock.ReadNotch#3", e); }
            }
            if (Mathf.Abs(scroll) < 0.01f) return 0;
            return scroll > 0f ? 1 : -1;
        }
    }
}
