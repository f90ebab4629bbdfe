/*
 * Reads mouse, wheel and Use input every frame to drive Gebo zones for the local player. Holding
 * the right button on an aimed zone dispels it and may refund its store. While the book acts as
 * Gebo, a left-button hold picks a radius with the wheel, an E press arms placement, and releasing
 * places the zone. Tapping E on a zone toggles its form, and holding E pours eitr between the
 * player and the zone. Hold, E and pour state live in fields across frames, and StopSide resets
 * all of it.
 */
using System;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfGebo
{
    public class GeboCaster : MonoBehaviour
    {
        /// <summary>
        /// E released before 0.6 s counts as a tap that toggles form. Held for 0.6 s or longer, it
        /// pours.
        /// </summary>
        const float Tap = 0.6f;

        /// <summary>
        /// _holding marks a left-button cast in progress. _place is set by an E press during that
        /// hold and allows placement on release.
        /// </summary>
        bool _holding, _place;
        /// <summary>
        /// True when the E press was spent arming placement, so its release must not toggle a form.
        /// </summary>
        bool _eForPlace;
        float _hold;
        /// <summary>
        /// 1 is shown as Dawca and 0 as Biorca, and the value is passed to GeboZone.Spawn.
        /// </summary>
        int _form;
        /// <summary>
        /// A negative value means no radius has been chosen yet, and the wheel then starts from
        /// MinRadius.
        /// </summary>
        float _chosen = -1f;

        GeboZone _eSign;
        float _eHold;
        bool _ePoured;
        float _pourMsg;
        bool _ePressOnObject;

        void Update()
        {
            var p = Player.m_localPlayer;
            // When the input latch refuses, all hold and pour state is reset and any pending
            // dispel hold is cancelled.
            if (!_input.Allow(p))
            {
                StopSide();
                MagiaDispelHold.Cancel("Gebo");
                return;
            }
            bool b = Input.GetMouseButton(1);
            GeboZone aimedDispel = GeboZone.AimedOwn();

            bool dispel = b && aimedDispel != null;
            // Free room in the player's store. For example, a cap of 100 with 70 held gives 30,
            // and a zone holding 50 would then refund only 30.
            float cap = Mathf.Max(0f, MagiaEnergy.Cap(p) - MagiaEnergy.Peek(p));
            bool toPlayer = MagiaEnergyLabels.GeboToPlayer;
            float back = (dispel && toPlayer) ? Mathf.Min(aimedDispel.Poured, cap) : 0f;
            string dispelHint = !dispel ? null
                : MagiaCircleBurst.On ? "zapas wybucha szałem: wrogowie w pobliżu atakują się nawzajem (bez zwrotu)"
                : !toPlayer ? "zapas przepadnie (w trybie przepływu nie wraca do gracza)"
                : back > 0.5f ? "otrzymasz " + back.ToString("0") + " eitru"
                : "magazyn pełny, zapas przepadnie";
            // The aimed zone's instance id is passed as the hold key only while dispelling.
            if (MagiaDispelHold.Ready("Gebo", dispel ? aimedDispel.GetInstanceID() : 0, dispel, b, dispelHint))
            {
                Vector3 dp = aimedDispel.transform.position;
                try { MagiaSoftTone.Play(MagiaSoftTone.Voice.Gebo, dp, false, RuneOfGeboPlugin.SoundGain()); } catch (Exception e) { MagiaLog.Site("RuneOfGebo/GeboCaster.Update#1", e); }
                // The refund is read before the zone is destroyed and is skipped when the circle
                // burst takes the object.
                if (!MagiaCircleBurst.FromObject(aimedDispel.gameObject) && back > 0.01f)
                    MagiaEnergy.RefundFor(p, back, RefundKind.Gebo);
                try { MagiaOwn.Destroy(aimedDispel.gameObject); } catch (Exception e) { MagiaLog.Site("RuneOfGebo/GeboCaster.Update#2", e); }
            }
            // While a dispel is aimed, the ring is hidden and nothing else runs this frame.
            if (dispel)
            {
                MagiaPlaceRing.Hide("Gebo");
                return;
            }

            if (!MagiaBookAccess.IsBookEquipped(p)) { StopSide(); ShowInfo(null); return; }
            ItemDrop.ItemData bookItem = MagiaCasterKit.BookItem(p);
            // When the book is not acting as Gebo, E can still work on an aimed zone if the pour
            // gate allows it, or finish an E press that is already running.
            if (!MagiaBookAccess.IsBookActingAs(MagiaRuneId.Gebo, bookItem))
            {
                var pg2 = MagiaPourGate.Allowed(p) ? GeboZone.AimedAny() : null;
                if (pg2 != null || _eSign != null)
                {
                    ReadExchange(p, pg2, VanillaUse(p));
                    ShowInfo(pg2);
                    return;
                }
                StopSide();
                ShowInfo(null);
                return;
            }
            bool h = Input.GetMouseButton(0);
            bool hd = Input.GetMouseButtonDown(0);
            bool vu = VanillaUse(p);

            GeboZone aimed = GeboZone.AimedAny();
            bool own = _holding || aimed != null;
            // The wheel is claimed only while a cast is held or a zone is aimed.
            GeboWheelBlock.Consume = own;
            if (own)
            {
                int raw = GeboWheelBlock.ReadNotch();
                if (raw != 0)
                {
                    float step = RuneOfGeboPlugin.WheelStep != null ? RuneOfGeboPlugin.WheelStep.Value : 1f;
                    // A zone aimed without a cast resizes that zone. Otherwise the chosen radius
                    // moves between MinRadius and the hand limit; for example, MinRadius 3 with a
                    // step of 1 and two notches up gives 5, unless HandR is lower.
                    if (aimed != null && !_holding)
                        aimed.SetRadius(aimed.Radius + raw * step);
                    else
                    {
                        if (_chosen < 0f) _chosen = RuneOfGeboPlugin.MinRadius();
                        _chosen = Mathf.Clamp(_chosen + raw * step, RuneOfGeboPlugin.MinRadius(),
                            MagiaHandLimits.HandR(MagiaRuneId.Gebo, Level()));
                    }
                }
            }
            else GeboWheelBlock.Consume = false;

            // The right button during a cast aborts it.
            if (_holding && b) { StopSide(); return; }

            // Runs before a new press is handled, so an E press sees _holding as it stood from
            // earlier frames.
            ReadExchange(p, aimed, vu);

            if (!_holding) ShowInfo(aimed);

            // A new press resets the radius to the minimum, which discards any wheel changes made
            // before the press.
            if (hd)
            {
                _holding = true;
                GeboCastFlow.Begin();
                _hold = 0f;
                _place = false;
                _chosen = RuneOfGeboPlugin.MinRadius();
                try { MagiaSoftTone.BeginHold(MagiaSoftTone.Voice.Gebo, gameObject, RuneOfGeboPlugin.SoundGain()); } catch (Exception e) { MagiaLog.Site("RuneOfGebo/GeboCaster.Update#5", e); }
            }

            if (_holding && h)
            {
                _hold += Time.deltaTime;
                GeboCastFlow.Advance(_place, Level());
                GeboCastFlow.Chosen = _chosen;
                float minR = _chosen > 0f ? _chosen : RuneOfGeboPlugin.MinRadius();
                Color c = _form == 1 ? new Color(0.95f, 0.74f, 0.32f, 0.9f) : new Color(0.62f, 0.78f, 0.95f, 0.9f);
                // A chosen rune colour number overrides the form colour but keeps the 0.9 alpha.
                if (MagiaRuneColor.LocalNo > 0) { c = MagiaRuneColor.Of(MagiaRuneColor.LocalNo); c.a = 0.9f; }
                Vector3 p2;
                if (AimPoint(out p2)) MagiaPlaceRing.Show("Gebo", p2, minR, c);
                else MagiaPlaceRing.Hide("Gebo");
                MagiaHintHud.Set("Gebo.rozmiar", "<color=#E8C878>" + (_form == 1 ? "Dawca" : "Biorca") + "  •  " + minR.ToString("0")
                    + " m  •  " + (_place ? "puść lewy przycisk – krąg stanie" : "naciśnij E, aby postawić") + "</color>", 36f);
                GeboCastFlow.Form = _form;
                // With scaled flow on, the size hint set above is cleared again in the same frame.
                if (MagiaCastFlow.GeboScaleOn) MagiaHintHud.Clear("Gebo.rozmiar");
            }

            if (_holding && !h)
            {
                _holding = false;
                try { MagiaSoftTone.EndHold(MagiaSoftTone.Voice.Gebo); } catch (Exception e) { MagiaLog.Site("RuneOfGebo/GeboCaster.Update#6", e); }
                MagiaPlaceRing.Hide("Gebo");
                MagiaHintHud.Clear("Gebo.rozmiar");
                // Places only when E armed the cast and the button was held long enough.
                if (PlaceOnRelease(_place, _hold))
                    TryPlace(p);
                GeboCastFlow.End();
                _place = false;
                _hold = 0f;
                return;
            }
            if (!_holding) { MagiaPlaceRing.Hide("Gebo"); MagiaHintHud.Clear("Gebo.rozmiar"); }
        }

        bool _humOn;

        /// <summary>
        /// Reads Use or JoyUse through ZInput and falls back to the raw E key when none of them
        /// reports anything.
        /// </summary>
        void ReadExchange(Player p, GeboZone aimed, bool vanilla)
        {
            // A hovered game interactable owns E, so any pour or press in progress is dropped.
            if (vanilla) { EndPour(); _eSign = null; return; }
            bool use0=false, use1=false, up=false;
            try { use0=ZInput.GetButtonDown("Use")||ZInput.GetButtonDown("JoyUse"); use1=ZInput.GetButton("Use")||ZInput.GetButton("JoyUse"); up=ZInput.GetButtonUp("Use")||ZInput.GetButtonUp("JoyUse"); } catch (Exception e) { MagiaLog.Site("GeboCaster.ReadExchange#1", e); }
            if (!(use0||use1||up)) { use0=Input.GetKeyDown(KeyCode.E); use1=Input.GetKey(KeyCode.E); up=Input.GetKeyUp(KeyCode.E); }
            if (use0)
            {
                _eHold = 0f; _ePoured = false;
                _eSign = aimed;
                _eForPlace = _holding && aimed == null;
                _ePressOnObject = false;
                // Recorded at press time so the release can tell whether E belonged to another
                // object.
                try { _ePressOnObject = MagiaUseTarget.ObjectOwnsE(p); } catch (Exception e) { MagiaLog.Site("GeboCaster.ReadExchange#1b", e); }
                if (_eForPlace) _place = true;
            }
            if (use1 && _eSign != null)
            {
                _eHold += Time.deltaTime;
                if (_eHold >= Tap)
                {
                    _ePoured = true;
                    Pour(p, _eSign);
                }
                else MagiaEHold.Show(_eHold, "przelew (puść wcześniej = Biorca/Dawca)", Tap);
            }
            else if (use1 && _eSign == null) _eHold += Time.deltaTime;
            if (up)
            {
                // A tap lasts between 0.02 s and 0.6 s with no pour. On a zone, the tap flips that
                // zone's form with a quieter tone (0.45 gain). Otherwise it flips the caster's
                // next form, but only when no placement was armed, no cast is held, E did not
                // belong to an object, and the right-hand item acts as Gebo.
                if (!_ePoured && _eHold > 0.02f && _eHold < Tap)
                {
                    if (_eSign != null) { _eSign.ToggleForm(); try { MagiaSoftTone.Play(MagiaSoftTone.Voice.Gebo, _eSign.transform.position, true, RuneOfGeboPlugin.SoundGain() * 0.45f); } catch (Exception e) { MagiaLog.Site("GeboCaster.ReadExchange#2", e); } }
                    else if (!_eForPlace && !_holding && !_ePressOnObject && MagiaBookAccess.IsBookActingAs(MagiaRuneId.Gebo, p.RightItem))
                        _form = _form == 1 ? 0 : 1;
                }
                _eForPlace = false; EndPour(); _eSign = null; _eHold = 0f; _ePoured = false;
            }
        }

        /// <summary>
        /// For example, placement armed with a 0.3 s hold returns true, while a 0.2 s click returns
        /// false.
        /// </summary>
        internal static bool PlaceOnRelease(bool place, float hold)
        {
            return place && hold >= 0.28f;
        }

        void Pour(Player p, GeboZone zone)
        {
            if (zone == null) return;
            float rate = RuneOfGeboPlugin.PourRateFor();
            // The frame time is capped at 0.1 s, so a hitch moves at most 0.1 s worth of eitr; a
            // rate of 20 over 0.05 s requests 1.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            float req = rate * dt;
            float cap = zone.Cap;
            bool giv = zone.IsGiver;
            // A receiver zone fills from the player up to its cap. In flow mode FlowGrant supplies
            // the amount and the player is not charged; otherwise the transfer is the smallest of
            // request, remaining room and the player's eitr. For example, a request of 1 with 0.5
            // room left and 10 held pays 0.5.
            if (!giv)
            {
                float need = Mathf.Max(0f, cap - zone.Poured);
                bool fo = MagiaEnergy.FlowOn;
                float pay = fo ? MagiaEnergy.FlowGrant("wlew:Gebo", Mathf.Max(0f, Mathf.Min(req, need))) : Mathf.Min(new[] { req, need, MagiaEnergy.Peek(p) });
                if (pay > 0.001f)
                {
                    if (!fo) MagiaEnergy.Pay(p, pay, EnergyUse.Pour);
                    zone.AddPoured(pay);
                    try { if (!fo) MagiaRuneStats.AddEitr(MagiaRuneId.Gebo, pay); } catch (Exception e) { MagiaLog.Site("GeboCaster.Pour#1", e); }
                    // The hum starts once per pour, and EndPour stops it.
                    if (!_humOn) { try { MagiaSoftTone.BeginHold(MagiaSoftTone.Voice.Gebo, gameObject, RuneOfGeboPlugin.SoundGain()); } catch (Exception e) { MagiaLog.Site("GeboCaster.Pour#2", e); } _humOn = true; }
                }
                else if ((!fo || need <= 0.05f) && Time.time > _pourMsg)
                {
                    _pourMsg = Time.time + 1.5f;
                    p.Message(MessageHud.MessageType.Center, need <= 0.05f ? "Gebo jest pełne." : "Za mało eitru, aby napełnić Gebo.");
                }
            }
            else if (!MagiaEnergyLabels.GeboToPlayer)
            {
                if (Time.time > _pourMsg)
                {
                    _pourMsg = Time.time + 1.5f;
                    p.Message(MessageHud.MessageType.Center, "Dawca karmi kręgi, znaki i amulety – w trybie przepływu nie oddaje energii graczowi.");
                }
            }
            else
            {
                // A giver zone drains into the player's free room. For example, a request of 1
                // with 0.3 room and 20 stored moves 0.3, leaving 19.7 in the zone.
                float give = Mathf.Max(0f, MagiaEnergy.Cap(p) - MagiaEnergy.Peek(p));
                float pay = Mathf.Min(new[] { req, give, zone.Poured });
                if (pay > 0.001f)
                {
                    zone.AddPoured(-pay);
                    MagiaEnergy.RefundFor(p, pay, RefundKind.Gebo);
                    try { MagiaRuneStats.AddEitr(MagiaRuneId.Gebo, pay); } catch (Exception e) { MagiaLog.Site("GeboCaster.Pour#3", e); }
                    if (!_humOn) { try { MagiaSoftTone.BeginHold(MagiaSoftTone.Voice.Gebo, gameObject, RuneOfGeboPlugin.SoundGain()); } catch (Exception e) { MagiaLog.Site("GeboCaster.Pour#4", e); } _humOn = true; }
                }
                else if (Time.time > _pourMsg)
                {
                    _pourMsg = Time.time + 1.5f;
                    p.Message(MessageHud.MessageType.Center, zone.Poured <= 0.05f ? "Gebo jest puste." : "Twój eitr jest pełny.");
                }
            }
        }

        void EndPour()
        {
            if (!_humOn) return;
            _humOn = false;
            // During a left-button cast the same voice's hold tone belongs to the cast, so it
            // keeps playing.
            if (_holding) return;
            try { MagiaSoftTone.EndHold(MagiaSoftTone.Voice.Gebo); } catch (Exception e) { MagiaLog.Site("GeboCaster.EndPour#1", e); }
        }

        void StopSide()
        {
            // Aborts the cast flow only if a cast was running, then ends the tone and clears every
            // hint and flag.
            if (_holding) GeboCastFlow.Abort();
            _holding = false; _place = false; _hold = 0f;
            EndPour(); _eSign = null; _eHold = 0f; _ePoured = false; _eForPlace = false;
            try { MagiaSoftTone.EndHold(MagiaSoftTone.Voice.Gebo); } catch (Exception e) { MagiaLog.Site("GeboCaster.StopSide#1", e); }
            _humOn = false;
            GeboWheelBlock.Consume = false;
            MagiaPlaceRing.Hide("Gebo");
            MagiaHintHud.Clear("Gebo.rozmiar"); MagiaHintHud.Clear("Gebo.zdejmij"); MagiaHintHud.Clear("Gebo.stan");
        }

        void TryPlace(Player p)
        {
            Vector3 point;
            if (!AimPoint(out point))
            {
                p.Message(MessageHud.MessageType.Center, "Gebo: wyceluj w ziemię albo inną powierzchnię.");
                return;
            }
            // With scaled flow, the collected amount replaces the cost, while signFullR keeps the
            // configured cost for scaling the radius.
            float reqEitr = RuneOfGeboPlugin.PlaceEitr != null ? RuneOfGeboPlugin.PlaceEitr.Value : 15f;
            float signFullR = reqEitr;
            if (MagiaCastFlow.GeboScaleOn && reqEitr > 0f)
            {
                if (!CastFlowRules.SignEnough(GeboCastFlow.E, reqEitr))
                {
                    p.Message(MessageHud.MessageType.Center, "Brak wolnego przepływu – nic nie zebrano.");
                    return;
                }
                reqEitr = GeboCastFlow.E;
            }
            // Flow mode requires the collected flow to cover the cost. Otherwise the player must
            // hold that much raw eitr.
            if (reqEitr > 0f && MagiaCastFlow.GeboOn && !CastFlowRules.Complete(GeboCastFlow.E, reqEitr))
            {
                p.Message(MessageHud.MessageType.Center, "Za mało przepływu, aby postawić Gebo.");
                return;
            }
            if (reqEitr > 0f && !MagiaCastFlow.GeboOn && !MagiaEnergy.HaveRaw(p, reqEitr))
            {
                p.Message(MessageHud.MessageType.Center, "Za mało eitru, aby postawić Gebo.");
                return;
            }
            float r = _chosen > 0f ? _chosen : RuneOfGeboPlugin.MinRadius();
            if (MagiaCastFlow.GeboScaleOn)
            {
                // The radius is scaled by how much of the full cost was collected, and the pool is
                // staged for the zone that is about to spawn.
                r = CastFlowRules.SignRadius(GeboCastFlow.E, signFullR, RuneOfGeboPlugin.MinRadius(), r);
                GeboZone.PendingPool = CastFlowRules.SignPool(GeboCastFlow.E);
            }
            // When TryLay takes the cast, the staged pool is cleared. If a spawn fails, the method
            // returns before any payment.
            if (MagiaObjSpell.TryLay(MagiaRuneId.Gebo)) { GeboZone.PendingPool = 0f; }
            else if (!GeboZone.Spawn(point, Level(), _form, r)) return;
            // The player is charged only outside flow mode and only after placement succeeds.
            if (reqEitr > 0f && !MagiaCastFlow.GeboOn) MagiaEnergy.Pay(p, reqEitr, EnergyUse.Cast);
            try { MagiaSoftTone.Play(MagiaSoftTone.Voice.Gebo, point, true, RuneOfGeboPlugin.SoundGain()); } catch (Exception e) { MagiaLog.Site("GeboCaster.TryPlace#1", e); }
            try { MagiaRuneStats.AddCast(MagiaRuneId.Gebo); if (reqEitr > 0f) MagiaRuneStats.AddEitr(MagiaRuneId.Gebo, reqEitr); } catch (Exception e) { MagiaLog.Site("GeboCaster.TryPlace#2", e); }
        }

        /// <summary>
        /// Unlock level is clamped to 1–4, and an error falls back to 1.
        /// </summary>
        static int Level()
        {
            try { return Mathf.Clamp(MagiaBookState.GetUnlock(MagiaRuneId.Gebo), 1, 4); }
            catch (Exception e) { MagiaLog.Site("GeboCaster.L288", e); return 1; }
        }

        /// <summary>
        /// E is left to the game only for a hovered interactable that has no Character among its
        /// parents.
        /// </summary>
        static bool VanillaUse(Player p)
        {
            GameObject h = null;
            try { h = p.GetHoverObject(); } catch (Exception e) { MagiaLog.Site("GeboCaster.VanillaUse#1", e); }
            if (h == null) return false;
            if (h.GetComponentInParent<Character>() != null) return false;
            try { return h.GetComponentInParent<Interactable>() != null; }
            catch (Exception e) { MagiaLog.Site("GeboCaster.L297", e); return false; }
        }

        /// <summary>
        /// Casts a ray up to 48 m from the camera over the named layers, ignoring triggers. If none
        /// of the layer names resolve, the mask is 0 and all layers are used instead.
        /// </summary>
        static bool AimPoint(out Vector3 point)
        {
            point = Vector3.zero;
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            if (cam == null) return false;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                "piece_nonsolid", "terrain", "vehicle", "water");
            if (mask == 0) mask = ~0;
            RaycastHit hit;
            if (!Physics.Raycast(cam.position, cam.forward, out hit, 48f, mask, QueryTriggerInteraction.Ignore))
                return false;
            point = hit.point;
            return true;
        }

        static void ShowInfo(GeboZone aimed)
        {
            if (aimed != null)
                MagiaHintHud.Set("Gebo.stan", "<color=#E8C878>" + GeboZone.HintHead(aimed.FormName) + "  •  " + Mathf.RoundToInt(aimed.Poured) + " / "
                    + Mathf.RoundToInt(aimed.Cap) + " " + RuneCircleCore.PoolUnit + "  •  " + aimed.Radius.ToString("0") + " m  •  "
                    + GeboZone.FeedsText(aimed.IsGiver, MagiaEnergyLabels.PourY) + "</color>", 36f);
            else
                MagiaHintHud.Clear("Gebo.stan");
        }

        /// <summary>
        /// Consulted first in every Update; when it refuses, the whole frame is skipped.
        /// </summary>
        readonly MagiaRuneInputLatch _input = new MagiaRuneInputLatch();
    }
}
