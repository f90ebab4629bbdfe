/*
 * Drives the rune circle panel's charging, crafting and right-hand tab drawing. While the charge
 * button is held, ChargeUpdate adds eitr and Gebo energy to two local accumulators each frame, and
 * ChargeFlush sends them to the station at most every 0.25 s and on release. An optimistic _expect
 * value keeps the shown charge steady until the station's PendingCharge catches up, and SmoothTick
 * eases the displayed value toward it. Crafting is timed by _craftStart: StartCraft sets it, and
 * CraftTick checks the recipe again and gives the item once Progress reaches 1. DrawRight wraps
 * the per-tab drawing so an exception is logged and does not break the panel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna;

public partial class MagiaRuneStationPanel : MonoBehaviour
{
    void DrawNoTexture818()
    {
        // Fallback window for a missing panel texture, fixed at 600×160 units and multiplied by
        // the panel scale.
        const float SW = 600f, SH = 160f;
        var sc = _sc;
        var MW = SW * sc; var MH = SH * sc;
        var main = new Rect(Screen.width * 0.5f - MW * 0.5f, Screen.height * 0.5f - MH * 0.5f, MW, MH);
        GamePanelSkin.Window(main, sc);
        // The style is built once and then reused on later frames.
        if (_noTexStyle == null) { _noTexStyle = new GUIStyle(_body) { alignment = TextAnchor.MiddleCenter, wordWrap = true, clipping = TextClipping.Clip }; }
        GamePanelSkin.Label(new Rect(main.x + 16f * sc, main.y + 12f * sc, main.width - 32f * sc, 80f * sc), MagiaLang.En ? "Rune circle: panel texture (krag-tlo) missing – reinstall the mod." : "Krąg runiczny: brak tekstury okna (krag-tlo) – zainstaluj moda ponownie.", _noTexStyle);
        // In station mode, free flow is clamped into [0, gross], so gross 10 with free 12 shows
        // "10 / 10 Y/s". Otherwise it shows the local player's eitr, floored, or nothing if there
        // is no player.
        string bal; if (MagiaEnergyLabels.StationY) { var gross = MagiaEnergyLabels.GrossYps; var free = Mathf.Clamp(MagiaEnergyLabels.FreeYps, 0f, Mathf.Max(0f, gross)); bal = "Wolny przepływ: " + free.ToString("0.#") + " / " + gross.ToString("0.#") + " Y/s"; } else { var lp = Player.m_localPlayer; bal = lp != null ? "Twój eitr: " + Mathf.FloorToInt(MagiaEnergy.Peek(lp)) + " / " + Mathf.FloorToInt(MagiaEnergy.Cap(lp)) : ""; }
        GamePanelSkin.Label(new Rect(main.x + 16f * sc, main.y + 88f * sc, main.width - 32f * sc, 22f * sc), bal, _noTexStyle);
        if (GamePanelSkin.Button(new Rect(main.x + main.width * 0.5f - 120f * sc, main.yMax - 56f * sc, 240f * sc, 44f * sc), CloseLabel, _btnText, sc, false))
            Close();
    }

    /// <summary>
    /// Draws the current tab through DrawRightTab. The static ring, orbs and notice below are drawn
    /// only when skipStable is still false afterwards.
    /// </summary>
    void DrawRight(Vector2 cc, float ring, float icon, float rx, float rw, float below, float bottom)
    {
        bool skipStable = false;
        try
        {
            DrawRightTab(cc, ring, icon, rx, rw, below, bottom, ref skipStable);
        }
        catch (ExitGUIException)
        {
            // Unity IMGUI uses ExitGUIException to abort the current GUI pass, so it must pass
            // through and not be logged as a tab error.
            throw;
        }
        catch (Exception ex)
        {
            // After a failure, enabled and colour are reset so the rest of the frame is not drawn
            // greyed out or tinted by whatever the tab left behind.
            skipStable = true;
            GUI.enabled = true;
            GUI.color = Color.white;
            RightTabErrors++;
            // The log site includes the tab index, so failures can be told apart per tab.
            MagiaLog.Site("MagiaRuneStationPanel.DrawRightTab#" + _tab, ex);
        }
        if (skipStable)
            return;
        for (var i = 0; i < 24; i++)
        {
            var pos = RuneOnCircle(i, cc, ring);
            var icTex = RuneIcon(i);
            if (icTex != null)
                GUI.DrawTexture(new Rect(pos.x - icon / 2f, pos.y - icon / 2f, icon, icon), icTex, ScaleMode.ScaleToFit);
        }
        // Three orbs sit on an inner circle at 0.42 of the rune ring radius.
        var orbSz = 64f * _sc;
        for (var i = 0; i < 3; i++)
        {
            var op = OrbPos(i, cc, ring * 0.42f);
            GUI.DrawTexture(new Rect(op.x - orbSz / 2f, op.y - orbSz / 2f, orbSz, orbSz), _orbTex);
        }
        GamePanelSkin.Label(new Rect(rx, below, rw, 60f * _sc), "Wytwarzanie amuletów pojawi się w następnej wersji.", _muted);
    }

    /// <summary>
    /// GUI.RepeatButton refreshes _chargeHeldAt on every frame it is held, so release is noticed at
    /// most 0.15 s later.
    /// </summary>
    bool ChargeHeld { get { return Time.unscaledTime - _chargeHeldAt < 0.15f; } }
    /// <summary>
    /// Runs each frame from PanelTick. It accumulates energy locally and leaves paying and sending
    /// to ChargeFlush.
    /// </summary>
    void ChargeUpdate(Player p)
    {
        var st = Target;
        if (st == null || p == null) return;
        RuneOfGebo.GeboZone gz; MagiaPillarPiece pil;
        // The Gebo source pool near the station is refreshed every frame, held or not.
        _chargeSrc = RuneOfGebo.GeboFeed.StationSource(st.transform.position, out _chargeSrcPool, out gz, out pil);
        // Releasing the button, or having no pending rune, ends any running flow session.
        if (!ChargeHeld || st.PendingRune < 0) { if (MagiaStationFlow.On) MagiaStationFlow.End(); }
        else
        {
            // Nowa jednostka ładowania: pusty akumulator - świeży start.
            if (_chargeAcc <= 0f && _chargeGebo <= 0f) _chargeId = st.PendingId;
            // room is what is left before the cap, counting unsent and expected charge, so want
            // never overshoots. For example, cap 100 with true charge 95 gives room 5.
            float room = st.PendingCap - TrueCharge(st);
            float want = MagiaStationFlow.On ? MagiaFlowChargeStep.Want(Time.deltaTime, room)
                : ChargeStep(Time.deltaTime, float.MaxValue, room);
            // Gebo is offered first, limited by what the pool still holds after this unsent batch.
            var fromG = RuneOfGebo.GeboFeed.FromGebo(want, _chargeSrcPool - _chargeGebo);
            _chargeGebo += fromG;
            if (MagiaStationFlow.On) _chargeAcc += MagiaStationFlow.Grant(StationFlowRules.Ask(want, fromG));
            else _chargeAcc += Mathf.Max(0f, Mathf.Min(want - fromG, MagiaEnergy.Peek(p) - _chargeAcc));
        }
        // Sends on the 0.25 s schedule, or at once when the button is released, so nothing is left
        // waiting.
        if ((_chargeAcc > 0f || _chargeGebo > 0f) && (Time.unscaledTime >= _chargeSendAt || !ChargeHeld))
            ChargeFlush();
        SmoothTick(st);
        if (ChargeHeld && st.PendingRune >= 0)
        {
            // A fallback cap of 1 avoids dividing by zero when PendingCap is not set.
            float cap = st.PendingCap > 0f ? st.PendingCap : 1f;
            MagiaHoldRing.Report("", Mathf.Clamp01(TrueCharge(st) / cap));
        }
    }

    /// <summary>
    /// Skumulowany ładunek - to, co panel pokazuje i czym steruje.
    /// </summary>
    float TrueCharge(MagiaRuneStationPiece st)
    {
        // PendingCharge is the station's value. _expect, when set, covers charge already sent but
        // not yet reflected.
        var side = st.PendingCharge;
        var baseCh = _expect >= 0f ? Mathf.Max(side, _expect) : side;
        // For example, side 40, expect 50, acc 3, gebo 2 and cap 100 give 55.
        return Mathf.Min(st.PendingCap, baseCh + _chargeAcc + _chargeGebo);
    }

    void SmoothTick(MagiaRuneStationPiece st)
    {
        // The key joins station instance and pending rune, so switching either resets the display
        // instead of easing between unrelated values.
        int key = st.GetInstanceID() * 31 + st.PendingRune;
        if (key != _dispKey || st.PendingRune < 0) { _dispKey = key; _disp = -1f; _expect = -1f; }
        // Expectation is dropped once the station reaches it within 0.01, or after 3 s, so a lost
        // request cannot freeze the display.
        if (_expect >= 0f && (st.PendingCharge >= _expect - 0.01f || Time.unscaledTime - _expectAt > 3f))
            _expect = -1f;
        float target = TrueCharge(st);
        // The first frame after a reset snaps to the target, and later frames ease toward it.
        _disp = _disp < 0f ? target : SmoothCharge(_disp, target, Time.unscaledDeltaTime);
    }
    float ShownSmooth(MagiaRuneStationPiece st)
    {
        int key = st.GetInstanceID() * 31 + st.PendingRune;
        // Falls back to the unsmoothed value when smoothing state belongs to another station or
        // rune.
        if (key != _dispKey || _disp < 0f) return TrueCharge(st);
        return Mathf.Min(st.PendingCap, _disp);
    }

    /// <summary>
    /// Wysyla skumulowany ladunek.
    /// </summary>
    void ChargeFlushFlow()
    {
        var p = Player.m_localPlayer;
        // Every exit path clears both accumulators and reschedules the next send 0.25 s later.
        if (_chargeAcc <= 0f && _chargeGebo <= 0f) { _chargeAcc = 0f; _chargeGebo = 0f; _chargeSendAt = Time.unscaledTime + 0.25f; return; }
        if (p == null || Target == null) { _chargeAcc = 0f; _chargeGebo = 0f; _chargeSendAt = Time.unscaledTime + 0.25f; return; }
        var acc = _chargeAcc;
        // The Gebo actually drawn may be less than requested, and only that amount is sent.
        var got = RuneOfGebo.GeboFeed.DrawForStation(Target.transform.position, _chargeGebo, out var drops);
        if (acc + got > 0f)
        {
            Target.RequestCharge(acc, got, _chargeId, drops);
            // Raises the expectation by the amount just sent, starting from the larger of the old
            // expectation and the station value. For example, PendingCharge 40 with no expectation
            // and 3 + 2 sent gives 45, capped at PendingCap.
            _expect = Mathf.Min(Target.PendingCap, (_expect >= 0f ? Mathf.Max(_expect, Target.PendingCharge) : Target.PendingCharge) + acc + got);
            _expectAt = Time.unscaledTime;
        }
        _chargeAcc = 0f; _chargeGebo = 0f; _chargeSendAt = Time.unscaledTime + 0.25f;
    }

    void ChargeFlush()
    {
        if (MagiaStationFlow.On) { ChargeFlushFlow(); return; }
        var p = Player.m_localPlayer;
        if (_chargeAcc <= 0f && _chargeGebo <= 0f) { _chargeAcc = 0f; _chargeGebo = 0f; _chargeSendAt = Time.unscaledTime + 0.25f; return; }
        if (p == null || Target == null) { _chargeAcc = 0f; _chargeGebo = 0f; _chargeSendAt = Time.unscaledTime + 0.25f; return; }
        // Eitr is paid only now, and limited to what the player still has, since it may have
        // dropped since it was accumulated.
        var acc = Mathf.Min(_chargeAcc, MagiaEnergy.Peek(p));
        if (acc > 0f) MagiaEnergy.Pay(p, acc, EnergyUse.Station);
        var got = RuneOfGebo.GeboFeed.DrawForStation(Target.transform.position, _chargeGebo, out var drops);
        if (acc + got > 0f)
        {
            Target.RequestCharge(acc, got, _chargeId, drops);
            _expect = Mathf.Min(Target.PendingCap, (_expect >= 0f ? Mathf.Max(_expect, Target.PendingCharge) : Target.PendingCharge) + acc + got);
            _expectAt = Time.unscaledTime;
        }
        _chargeAcc = 0f; _chargeGebo = 0f; _chargeSendAt = Time.unscaledTime + 0.25f;
    }

    void DrawChargeButton(CircleGeo g, MagiaRuneStationPiece st, float sc)
    {
        if (_btnFill == null)
        {
            // Button textures are created once, on first draw, as a set.
            _btnFill = Solid(new Color(0.13f, 0.11f, 0.086f, 0.98f));
            _btnRim = Solid(new Color(0.9f, 0.75f, 0.45f, 1f));
            _btnRimSoft = Solid(new Color(0.9f, 0.75f, 0.45f, 0.28f));
        }
        var rect = Compute(Screen.width, Screen.height, sc).Right;
        var orbC = g.OrbC;
        var cb = ChargeBtnRect(g.C, orbC, rect.yMax, sc);

        float full_charge = TrueCharge(st);
        // The button counts as full if either the shown charge or the raw station plus unsent
        // values reach the cap.
        bool full = MagiaStationPanelRules.ChargeFullShown(full_charge, st.PendingCap) || ChargeFull(st.PendingCharge, _chargeAcc, _chargeGebo, st.PendingCap);
        bool hasRune = st.PendingRune >= 0;
        var save = GUI.color;

        if (full)
        {
            // Pulsujaca poswiata wokol pelnego przycisku.
            var pulse = 0.35f + 0.15f * Mathf.Sin(Time.unscaledTime * 2.5f);
            GUI.color = new Color(1f, 0.78f, 0.35f, pulse);
            GUI.DrawTexture(new Rect(cb.x - 22f * sc, cb.y - 22f * sc, cb.width + 44f * sc, cb.height + 44f * sc), Glow());
            GUI.color = save;
        }

        GUI.DrawTexture(cb, _btnFill);
        var o1 = Mathf.Max(2f, 3f * sc);
        // The thick rim is drawn as nested one-pixel frames, at least two of them, for example
        // three at scale 1.
        for (int k = 0; k < Mathf.RoundToInt(o1); k++)
            Frame(new Rect(cb.x + k, cb.y + k, cb.width - 2f * k, cb.height - 2f * k), _btnRim);
        var o2 = 5f * sc;
        Frame(new Rect(cb.x + o2, cb.y + o2, cb.width - 2f * o2, cb.height - 2f * o2), _btnRimSoft);
        GUI.color = cb.Contains(Event.current.mousePosition) ? new Color(1f, 0.93f, 0.72f, 1f) : new Color(0.97f, 0.86f, 0.62f, 1f);
        GamePanelSkin.Label(cb, full ? "Zabierz" : "Nasycaj", _btnLbl);

        GUI.color = save;
        var ev = Event.current;
        {
            var hint = new Rect(g.C.x - 200f * sc, cb.yMax + 8f * sc, SideW * sc, ChargeHintH * sc);
            bool idleTake = !full && MagiaStationPanelRules.TakeOffered(hasRune, ChargeHeld);
            // Arming happens on mouse-down. A take click is honoured only if TakeAllowed accepts
            // the armed flag recorded at press.
            if (ev != null && ev.type == EventType.MouseDown && ev.button == 0)
            {
                if (cb.Contains(ev.mousePosition)) _takeArmed = MagiaStationPanelRules.TakeArm(full);
                else if (hint.Contains(ev.mousePosition)) _takeArmed = MagiaStationPanelRules.TakeArm(idleTake);
            }
            // When no take is offered, the arm is cleared so a stale press cannot trigger a later
            // take.
            if (!full && !idleTake)
                _takeArmed = false;
            if (full)
            {
                // Pending charge is flushed before the take request, so accumulated energy is not
                // dropped.
                if (GUI.Button(cb, GUIContent.none, GUIStyle.none) && TakeAllowed(_takeArmed)) { _takeArmed = false; ChargeFlush(); st.RequestTake(); Hint(Player.m_localPlayer, "Zabieram z kręgu…"); }
            }
            else
            {
                // Trzymaj, by ładować.
                if (GUI.RepeatButton(cb, GUIContent.none, GUIStyle.none)) _chargeHeldAt = Time.unscaledTime;
            }
            if (idleTake)
            {
                GUI.color = hint.Contains(Event.current.mousePosition) ? new Color(1f, 0.93f, 0.72f, 1f) : new Color(0.97f, 0.86f, 0.62f, 0.9f);
                GamePanelSkin.Label(hint, "Zabierz (ładunek " + MagiaStationPanelRules.ChargeShown(full_charge, st.PendingCap) + ")", _mutedCenter);
                GUI.color = save;
                // Returns right after the take, so nothing else is drawn for the station this
                // frame.
                if (GUI.Button(hint, GUIContent.none, GUIStyle.none) && TakeAllowed(_takeArmed)) { _takeArmed = false; ChargeFlush(); st.RequestTake(); Hint(Player.m_localPlayer, "Zabieram z kręgu…"); return; }
            }
            else
            {
                GamePanelSkin.Label(hint, full ? "przedmiot wraca do plecaka" : "trzymaj, by ładować  ·  puść, by przerwać", _mutedCenter);
            }
        }
    }

    /// <summary>
    /// The bold centred label style is created lazily, and its font size is taken from the panel
    /// scale at that moment.
    /// </summary>
    GUIStyle _btnLbl => _btnLblStyle ?? (_btnLblStyle = new GUIStyle(_chargeLbl) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = Mathf.RoundToInt(ChargeHintH * _sc) });

    /// <summary>
    /// Test geometrii przycisku ladowania.
    /// </summary>
    internal static bool SmokeChargeBtn()
    {
        const float S = 1f;
        var g = new Vector2(500f, SideW);
        const float orbC = 180f;
        var cb = ChargeBtnRect(g, orbC, 1000f, S);
        var premium = new Rect(g.x - 160f, g.y + orbC + SecGap, 320f, EnchRowH);
        var transFoot = new Rect(g.x - 160f, g.y + orbC + ChargeBtnH, 320f, EnchGap);
        bool legacy = cb.y >= transFoot.yMax && !cb.Overlaps(premium) && !cb.Overlaps(transFoot);
        const float shortH = EnchMissMin;
        var cbShort = ChargeBtnRect(g, orbC, g.y + orbC + shortH, S);
        bool fits = cbShort.yMax + TabH <= g.y + orbC + shortH + 0.01f;
        bool fill = !ChargeFull(64f, 0f, 0f, EnchMissMin)
                 && ChargeFull(99.995f, 0f, 0f, EnchMissMin)
                 && ChargeFull(60f, 30f, 10f, EnchMissMin);
        // The button must also be horizontally centred on the circle.
        return legacy && fits && fill && Mathf.Abs(cb.center.x - g.x) < 0.01f;
    }
    /// <summary>
    /// from and to are fractions of a full turn. The arc is drawn as overlapping dots about half a
    /// width apart. For example, r = 100, a full turn and w = 4 give ceil(314.2) = 315 steps, and
    /// the count is clamped to 2–2000.
    /// </summary>
    static void Arc(Vector2 c, float r, float w, float from, float to, Color col)
    {
        if (to <= from) return;
        var save = GUI.color;
        GUI.color = col;
        int n = Mathf.Clamp(Mathf.CeilToInt(2f * Mathf.PI * r * (to - from) / Mathf.Max(1f, w * 0.5f)), 2, 2000);
        var tex = DotTex();
        // The loop runs to n inclusive, so both end points get a dot.
        for (int i = 0; i <= n; i++)
        {
            float t = from + (to - from) * i / n;
            Vector2 p = OnCircle(c, r, Mathf.PI * 0.5f - t * Mathf.PI * 2f);
            GUI.DrawTexture(new Rect(p.x - w * 0.5f, p.y - w * 0.5f, w, w), tex);
        }
        GUI.color = save;
    }

    static void Ring(Vector2 c, float r, float w, Color col) { Arc(c, r, w, 0f, 1f, col); }

    static void DrawSpriteFit(Rect box, Sprite s)
    {
        if (s == null || s.texture == null) return;
        var tr = s.textureRect;
        // Uniform fit-inside scale. For example, a 64×64 sprite in a 100×50 box gives k = 0.78125,
        // drawn at 50×50 and centred.
        float k = Mathf.Min(box.width / Mathf.Max(1f, tr.width), box.height / Mathf.Max(1f, tr.height));
        float w = tr.width * k, h = tr.height * k;
        DrawSprite(new Rect(box.center.x - w * 0.5f, box.center.y - h * 0.5f, w, h), s);
    }

    void OnOpened()
    {
        // Orb slots are cleared on every open.
        for (var i = 0; i < 3; i++) _orb[i] = null;
        int id = Target != null ? Target.GetInstanceID() : 0;
        // Opening a different station drops the enchant selection and all charge state, so charge
        // cannot carry over between stations.
        if (!MagiaStationPanelRules.SelectionBound(_boundStation, id)) { _enchItem = null; _enchRune = -1; _enchFx = null; _expect = -1f; _disp = -1f; _chargeAcc = 0f; _chargeGebo = 0f; }
        _boundStation = id;
        _takeArmed = false;
        // Tabs 1 and 2 are not restored on reopen, and the panel falls back to tab 0.
        if (_tab == 1 || _tab == 2) _tab = 0;
    }

    void OnClosing()
    {
        // Sends any unsent charge before closing, and cancels a craft in progress.
        ChargeFlush();
        _craftStart = -1f;
        _takeArmed = false;
    }

    static void DrawSprite(Rect r, Sprite s)
    {
        if (s == null || s.texture == null) return;
        var tr = s.textureRect;
        // The sprite's pixel rect is converted to 0–1 texture coordinates for atlas sprites.
        var uv = new Rect(tr.x / s.texture.width, tr.y / s.texture.height,
                          tr.width / s.texture.width, tr.height / s.texture.height);
        GUI.DrawTextureWithTexCoords(r, s.texture, uv);
    }

    /// <summary>
    /// Zegar panelu - ladowanie i tworzenie.
    /// </summary>
    void PanelTick(Player p)
    {
        // Charging runs before crafting within the same tick.
        ChargeUpdate(p);
        CraftTick(p);
    }

    float Progress => CraftProgress(_craftStart, Time.unscaledTime);

    /// <summary>
    /// Returns the blocking reason, where null means crafting is allowed, and fills req with the
    /// recipe for the current mode: 1 heart, 2 ward stone, 3 belt, otherwise an amulet of _kind.
    /// </summary>
    string CraftBlockNow(Player p, out List<KeyValuePair<string, int>> req)
    {
        if (_craftMode == 1)
        {
            // Uses the configured heart recipe when a config entry exists, and the built-in string
            // otherwise.
            var heartRecipeText = MagiaAltar.HeartRecipeCfg != null ? MagiaAltar.HeartRecipeCfg.Value : "SurtlingCore:1,BlackMetal:2,Crystal:2,Tar:6";
            req = MagiaAltarRules.ParseRecipe(heartRecipeText);
            FillOrbs(req);
            bool h = req != null && req.Count > 0 && MagiaBookInventory.HasExactCached(p, req);
            return CraftBlock(req != null && req.Count > 0, false, h, true);
        }
        if (_craftMode == 2)
        {
            req = MagiaWardStoneRules.Recipe("FineWood:10,GreydwarfEye:5,SurtlingCore:1");
            FillOrbs(req);
            bool k = req != null && req.Count > 0 && MagiaBookInventory.HasExactCached(p, req);
            return CraftBlock(req != null && req.Count > 0, false, k, true);
        }
        if (_craftMode == 3) { req = MagiaPasItem.Recipe(); FillOrbs(req); bool pk = req != null && req.Count > 0 && MagiaBookInventory.HasExactCached(p, req); return CraftBlock(req != null && req.Count > 0, false, pk, true); }
        req = MagiaAmulet.RecipeForKind(_kind);
        p.GetInventory();
        FillOrbs(req);
        // Amulets additionally need the orb slots to match the recipe and the name rule to pass.
        return CraftBlock(req != null, false, req != null && OrbsMatch(_orb, req) && MagiaBookInventory.HasExactCached(p, req), MagiaCraftNameRules807.NameRequired_NEW(_nameField));
    }

    void CraftTick(Player p)
    {
        if (_craftStart < 0f || Target == null || p == null) return;
        // The craft finishes only once the timer reaches 1. _craftStart is then cleared, so
        // completion runs once.
        if (Progress < 1f) return;
        _craftStart = -1f;
        // The recipe is checked again at completion, since inventory may have changed during the
        // timer.
        var blk = CraftBlockNow(p, out var req);
        if (blk != null) return;
        // Materials are taken before the item is given; an item that does not fit in the full
        // inventory is dropped at the player's feet.
        // Only one belt is allowed; this check runs before materials are taken.
        if (_craftMode == 3 && MagiaPasItem.HasInInventory(p)) { Hint(p, MagiaLang.En ? "You already have a Runic Belt" : "Masz już Pas runiczny"); return; }
        // Stops without giving anything if the materials cannot be taken from inventory and
        // chests.
        if (!MagiaBookInventory.TakeExactWithChests(p, req)) return;
        if (_craftMode == 1)
        {
            if (!MagiaAltar.GiveHeart(p)) { Hint(p, "Brak miejsca w ekwipunku"); return; }
            Hint(p, "Runiczne Serce – gotowe");
        }
        else if (_craftMode == 2)
        {
            if (!MagiaWardStone.GivePlain(p)) { Hint(p, "Brak miejsca w ekwipunku"); return; }
            Hint(p, "Runiczny kamień strażniczy – wyryj Moc w Zaklinaniu");
        }
        else if (_craftMode == 3)
        {
            if (!MagiaPasItem.Give(p)) { Hint(p, "Brak miejsca w ekwipunku"); return; }
            Hint(p, "Pas runiczny – gotowe");
        }
        else
        {
            var craftName = MagiaCraftNameRules807.ResolveAtCraft_NEW(_nameField, MagiaAmulet.KindName(_kind));
            // Amulet crafting is requested from the station, while modes 1–3 give the item
            // directly.
            Target.RequestCraft(MagiaCraftPlainRules808.CraftRuneArg_NEW(_rune), craftName, _kind);
            Hint(p, "Tworzenie - przedmiot bez runy");
        }
    }

    void StartCraft()
    {
        // Does nothing while a craft is already running, so repeated clicks do not restart the
        // timer.
        if (_craftStart < 0f) _craftStart = Time.unscaledTime;
    }

    void DrawRightTab(Vector2 cc, float ring, float icon, float rx, float rw, float below, float bottom, ref bool handled)
    {
        // Set first so a normal return tells DrawRight the tab was drawn.
        handled = true;
        var st = Target; var lp = Player.m_localPlayer;
        if (st == null || lp == null) return;
        var sc = _sc;

        if (_ringTex == null)
            _ringTex = Disc(new Color(0f, 0f, 0f, 0f), new Color(0.97f, 0.86f, 0.62f, 0.22f), 0.985f);
        if (_trackTex == null)
            _trackTex = Disc(new Color(0f, 0f, 0f, 0f), Color.white, 0.985f);

        var g = Geo(cc, ring, icon, sc, LabelLine());

        // The enchant field is placed symmetrically around the circle centre and reaches down to
        // bottom.
        if (_tab == 3) { var fy = 2f * cc.y - bottom; DrawEnchRight(new Rect(rx, fy, rw, bottom - fy), lp); return; }

        if (_tab == 1) { DrawChargeCentre(g, st); return; }

        if (_tab == 2)
        {
            var so = (ring + icon * 0.75f) * 2f;
            var si = g.Sep * 2f;
            // Plain ring discs are drawn only when the textured panel is off.
            if (!_texOn) { GUI.DrawTexture(new Rect(cc.x - so / 2f, cc.y - so / 2f, so, so), _ringTex); GUI.DrawTexture(new Rect(cc.x - si / 2f, cc.y - si / 2f, si, si), _ringTex); }
            for (var i = 0; i < 24; i++)
            {
                var p = RingPos(i, cc, ring);
                var cur = _transItem != null ? MagiaChargeable.RuneOf(_transItem) : -1;
                // Runa jest kandydatem tylko dla legalnego celu transferu.
                bool cand = TransTargetOk(_transItem != null && !MagiaAmulet.IsAmulet(_transItem), i) && i != cur;
                bool sel = i == _transRune; float sz = sel ? icon * RingSelMul : icon;
                var r = new Rect(p.x - sz / 2f, p.y - sz / 2f, sz, sz);
                DrawRingRune(p, icon, RuneIcon(i), sel, cand, Color.white);
                // Clicks are accepted only on candidate runes with an item chosen.
                if (cand && _transItem != null && GUI.Button(r, GUIContent.none, GUIStyle.none)) _transRune = i;
            }
            DrawTransCentre(g, lp);
            return;
        }

        if (_tab == 0) { DrawCraftCircle(g, lp, st); DrawCraftSelectedDesc(new Rect(rx, below, rw, Mathf.Max(1f, bottom - below))); }
    }

    /// <summary>
    /// Opis wybranego rodzaju amuletu na dole panelu: ikona, nazwa, sposob i opis.
    /// </summary>
    void DrawCraftSelectedDesc(Rect field)
    {
        if (_craftMode != 0) return;
        var sc = _sc;
        if (field.width < 8f || field.height < 8f) return;
        EnsureEnchTextStyles();
        if (_lblName == null || _section == null) return;
        string name = MagiaAmulet.KindName(_kind);
        string method = MagiaLang.En ? "plain item — engrave in Zaklinanie" : "przedmiot bez runy — wyryj w Zaklinaniu";
        string desc = MagiaLang.En
            ? "Craft materials only. Engrave a rune later for 3 Essence."
            : "Same materialy co wcześniej. Runę wyryjesz później za 3 Esencje.";

        float pad = 14f * sc;
        float w = Mathf.Max(8f, field.width - 2f * pad);
        float h = Mathf.Max(8f, field.height - 2f * pad);
        // The icon is the smallest of 64 units, 32% of height and 22% of width. It is raised to a
        // row height, but never beyond 40% of height.
        float iconSz = Mathf.Min(Mathf.Min(64f * sc, h * 0.32f), w * 0.22f);
        if (iconSz < EnchRowH * sc) iconSz = Mathf.Min(EnchRowH * sc, h * 0.4f);
        float gap1 = 6f * sc;

        GUIStyle st20 = _ed20; GUIStyle st16 = _ed16; GUIStyle st18 = _ed18;
        // These styles are shared, so their alignment is changed here and reset to UpperLeft at
        // the end.
        st20.alignment = TextAnchor.UpperCenter; st16.alignment = TextAnchor.UpperCenter; st18.alignment = TextAnchor.UpperCenter;
        st20.wordWrap = st16.wordWrap = false; st18.wordWrap = true;
        float nameLn = st20.lineHeight > 1f ? st20.lineHeight : EnchGap * sc;
        float descLn = st16.lineHeight > 1f ? st16.lineHeight : SecGap * sc;
        // Space left for the description after icon, name, method line and gaps.
        float availDesc = Mathf.Max(8f, h - iconSz - gap1 - nameLn - 2f * sc - descLn - gap1);

        float descDrawH = 0f;
        if (desc.Length > 0)
        {
            st18.fontSize = GamePanelSkin.Size(SecGap, sc);
            float descTarget = st18.CalcHeight(new GUIContent(desc), w);
            // Za dlugi opis - mniejsza czcionka.
            if (descTarget > availDesc + 0.5f)
            {
                st18.fontSize = GamePanelSkin.Size(EnchSmallSize, sc);
                descTarget = st18.CalcHeight(new GUIContent(desc), w);
            }
            descDrawH = Mathf.Min(descTarget, availDesc);
        }
        float blockH = iconSz + gap1 + nameLn + 2f * sc + descLn + (descDrawH > 0f ? gap1 + descDrawH : 0f);
        if (blockH > h)
        {
            float shrink = blockH - h;
            // If the block is still too tall, only the icon shrinks, and never below ChargeHintH
            // units.
            iconSz = Mathf.Max(ChargeHintH * sc, iconSz - shrink);
            blockH = iconSz + gap1 + nameLn + 2f * sc + descLn + (descDrawH > 0f ? gap1 + descDrawH : 0f);
        }

        // Blok wycentrowany w pionie w dostepnym polu.
        float top = field.y + pad + Mathf.Max(0f, (h - blockH) * 0.5f);
        float cx = field.x + field.width * 0.5f;

        var iconRect = new Rect(cx - iconSz * 0.5f, top, iconSz, iconSz);
        var ic = (_craftMode == 0) ? KindIcon(_kind) : RuneIcon(_rune);
        if (ic != null) GUI.DrawTexture(iconRect, ic, ScaleMode.ScaleToFit);

        float y = iconRect.yMax + gap1;
        var nameRect = new Rect(field.x + pad, y, w, nameLn);
        var saveC = GUI.color;
        GUI.color = Gold;
        MagiaUiSkin.ShadowLabel(nameRect, name, st20);
        GUI.color = saveC;

        y = nameRect.yMax + 2f * sc;
        var methodRect = new Rect(field.x + pad, y, w, descLn);
        MagiaUiSkin.ShadowLabel(methodRect, method, st16);

        if (desc.Length > 0 && descDrawH > 0.5f)
        {
            y = methodRect.yMax + gap1;
            var descRect = new Rect(field.x + pad, y, w, descDrawH);
            // The final text is fitted to the box and may be shortened or drawn at a smaller size.
            // An empty result draws nothing.
            var fit = FitText(descRect, desc, st18, MagiaTextFitRules.TextSizes, true);
            if (!string.IsNullOrEmpty(fit.Text))
            {
                st18.fontSize = fit.Size;
                MagiaUiSkin.ShadowLabel(descRect, fit.Text, st18);
            }
        }

        // These alignments are reset for other users of the same styles.
        st20.alignment = TextAnchor.UpperLeft;
        st16.alignment = TextAnchor.UpperLeft;
        st18.alignment = TextAnchor.UpperLeft;
    }

    float LabelLine() { return LabelLineFor(_sc); }
}
