/*
 * Draws the rune station's item picker, its central charge orb and the side column of the station
 * panel using Unity's immediate-mode GUI, so every method runs once per GUI event and rebuilds its
 * layout from scratch. Picker lists the chargeable items in the local player's inventory and
 * either sends a click to PutExact or, in the transmutation tab, stores it as the selected item.
 * DrawChargeCentre animates the pending item's charge from the station's state. DrawSide
 * dispatches on _tab to the craft, info, transmutation, ward or enchant content, which stack
 * downward by passing a shared y coordinate by reference. Several fields (_pickScroll, _transItem,
 * _fullWas, _enchNameFor) keep state across frames.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna;

public partial class MagiaRuneStationPanel : MonoBehaviour
{
    /// <summary>
    /// Draws a scrollable list of chargeable inventory items inside card, using r[1] as the heading
    /// row. With trans set, rows show no charge bars or feeding marks, and a click selects the item
    /// for transmutation instead of placing it in the station.
    /// </summary>
    private void Picker(Rect card, Rect[] r, float sc, Player p, MagiaRuneStationPiece st, bool trans = false)
    {
        var old = GUI.color;
        var inv = p.GetInventory();
        var all = ChargeableFrom(inv?.GetAllItems());
        // With nothing to list, only the heading and a notice are drawn and no scroll or click
        // handling runs.
        if (all.Count == 0)
        {
            GamePanelSkin.Label(r[1], trans ? "Wybierz amulet lub przedmiot" : "Gniazdo puste", _lblName);
            GamePanelSkin.Label(new Rect(r[1].x, r[1].yMax + 12f * sc, r[1].width, 26f * sc),
                "Brak amuletów i zaklętych przedmiotów", _lblCount);
            return;
        }

        GamePanelSkin.Label(r[1], "Wybierz amulet lub przedmiot", _lblName);
        var now = Time.unscaledTime;
        // Counts the items that were fed recently so the hint line can be shown and the list area
        // pushed down to make room for it.
        var fedN = 0;
        foreach (var i in all)
        {
            if (MagiaAmuletCharge.FedRecently(i, now))
            {
                fedN++;
            }
        }

        if (!trans && fedN > 0)
        {
            var fs = 14f * sc;
            var fIcon = RuneIcon(21);
            var fLab = new Rect(r[1].x, r[1].yMax - 2f * sc, r[1].width, 20f * sc);
            if (fIcon != null)
            {
                GUI.color = GeboBlue;
                GUI.DrawTexture(new Rect(fLab.x, fLab.y + 3f * sc, fs, fs), fIcon, ScaleMode.ScaleToFit);
                GUI.color = old;
            }

            GUI.color = GeboBlue;
            GamePanelSkin.Label(new Rect(fLab.x + fs + 6f * sc, fLab.y, fLab.width - fs - 6f * sc, fLab.height),
                FedText(fedN, all.Count), _lblName);
            GUI.color = old;
        }

        var area = PickerArea(card, r, sc);
        if (!trans && fedN > 0)
        {
            // Shifts the list below the hint line but never lets it shrink below one row, so at
            // least one item remains visible on a short card.
            area.y += ChargeHintH * sc;
            area.height = Mathf.Max(PickRowH * sc, area.height - ChargeHintH * sc);
        }

        var rows = PickerRows(area, all.Count, sc);
        var maxScroll = PickerMaxScroll(area, all.Count, sc);
        var e = Event.current;
        // The wheel is handled only while the mouse is over the list, and the event is consumed so
        // nothing else in the panel also scrolls on it.
        if (e != null && e.type == EventType.ScrollWheel && area.Contains(e.mousePosition))
        {
            _pickScroll += e.delta.y * 20f * sc;
            e.Use();
        }

        // Clamped after the wheel step and on every frame, so a list that shrinks (for example
        // after an item leaves the inventory) can never leave the offset past its new end.
        _pickScroll = Mathf.Clamp(_pickScroll, 0f, maxScroll);
        ItemDrop.ItemData clicked = null;
        // Inside the group, coordinates are relative to area and drawing is clipped to it, which
        // is why each row rect below subtracts area.x, area.y and the scroll offset.
        GUI.BeginGroup(area);
        for (var j = 0; j < all.Count; j++)
        {
            var it = all[j];
            var rr = new Rect(rows[j].x - area.x, rows[j].y - area.y - _pickScroll, rows[j].width, rows[j].height);
            // Rows entirely above or below the visible area are skipped, which also skips their
            // button, so hidden rows cannot be clicked.
            if (rr.yMax < 0f || rr.y > area.height)
            {
                continue;
            }

            // In transmutation mode the selected item stays highlighted even when the mouse is
            // elsewhere.
            var hot = rr.Contains(Event.current.mousePosition) || (trans && it == _transItem);
            GUI.DrawTexture(rr,
                hot ? _cellSel : _cellBg);
            var fed = !trans && MagiaAmuletCharge.FedRecently(it, now);
            if (hot)
            {
                Frame(rr, _frame);
            }
            else if (fed)
            {
                GUI.color = new Color(GeboBlue.r, GeboBlue.g, GeboBlue.b, SideCompact);
                Frame(rr, _frame);
                GUI.color = old;
            }

            var z = StationPickRules.IconSize(rr.width, sc);
            var ix = rr.x + 6f * sc;
            if (fed)
            {
                var gg = StationPickRules.GlowSize(z, sc);
                // The glow alpha pulses between 0.18 and 0.42 as the sine of three times the
                // unscaled time swings between -1 and 1.
                GUI.color = new Color(GeboBlue.r, GeboBlue.g, GeboBlue.b, 0.3f + 0.12f * Mathf.Sin(now * 3f));
                GUI.DrawTexture(new Rect(ix + z / 2f - gg / 2f, rr.center.y - gg / 2f, gg, gg), Glow());
                GUI.color = old;
            }

            var k = MagiaChargeable.KindOf(it);
            var rune = MagiaChargeable.RuneOf(it);
            // Kind 2 rows show the item's own sprite instead of a kind icon; other kinds with no
            // icon draw nothing.
            var ki = k == 2 ? null : KindIcon(k);
            if (ki != null)
            {
                GUI.DrawTexture(new Rect(ix, rr.center.y - z / 2f, z, z), ki, ScaleMode.ScaleToFit);
            }
            else if (k == 2)
            {
                DrawSpriteFit(new Rect(ix, rr.center.y - z / 2f, z, z), it.GetIcon());
            }

            var tx = rr.x + StationPickRules.TextX(z, sc);
            var tw = StationPickRules.TextWidth(rr.width, z, sc);
            var lab = MagiaChargeable.Label(it);
            GamePanelSkin.Label(new Rect(tx, rr.y + 6f * sc, tw, 24f * sc),
                lab.Length > 0 ? Fit(lab, _lblCount, tw) : MagiaAmulet.KindName(k), _lblCount);
            var se = 16f * sc;
            var ri = RuneIcon(rune);
            if (ri != null)
            {
                GUI.DrawTexture(new Rect(tx, rr.y + 31f * sc, se, se), ri, ScaleMode.ScaleToFit);
            }

            var rme = new Rect(tx + se + 4f * sc, rr.y + 28f * sc, tw - se - 4f * sc, 22f * sc);
            var rn = MagiaAmulet.RuneName(rune);
            const string dot = " · ";
            string kind;
            switch (k)
            {
                case 3:
                    kind = "Naszyjnik";
                    break;
                case 1:
                    kind = "Wisior";
                    break;
                default:
                    // Kind 2 is named by its enchantment scope; any other kind that is not a ring
                    // reads as a plain amulet.
                    kind = MagiaRingRules.IsRing(k)
                        ? "Pierścień"
                        : k == 2
                            ? MagiaEnchant.ScopeName(MagiaEnchant.Scope(it))
                            : "Amulet";
                    break;
            }

            GamePanelSkin.Label(rme, rn + dot + kind, _lblName);
            if (!trans)
            {
                var cap = MagiaChargeable.Cap(it);
                var stored = MagiaChargeable.Of(it);
                var py = rr.yMax - 18f * sc;
                var bw = tw - 66f * sc;
                GUI.color = Track;
                GUI.DrawTexture(new Rect(tx, py, bw, 5f * sc), Texture2D.whiteTexture);
                GUI.color = Gold;
                // The gold fill is stored over cap clamped to 0..1; for example 45 of 90 fills
                // half the track width bw.
                GUI.DrawTexture(new Rect(tx, py, bw * Mathf.Clamp01(stored / cap), 5f * sc), Texture2D.whiteTexture);
                // A short blue segment, at most 14 units wide and never past the track end, marks
                // where incoming charge is being added.
                if (fed && stored < cap)
                {
                    GUI.color = GeboBlue;
                    GUI.DrawTexture(
                        new Rect(tx + bw * Mathf.Clamp01(stored / cap), py,
                            Mathf.Min(14f * sc, bw * (1f - Mathf.Clamp01(stored / cap))), 5f * sc),
                        Texture2D.whiteTexture);
                }

                GUI.color = old;
                if (fed)
                {
                    GUI.color = GeboBlue;
                    GamePanelSkin.Label(new Rect(tx, rr.y + 28f * sc, tw, 22f * sc), "+3/s", _pickNum);
                    GUI.color = old;
                }

                // Shown as full once stored is within 0.01 of cap, so float rounding does not
                // leave a full item reading one below its cap; otherwise both values are floored.
                GamePanelSkin.Label(new Rect(tx + bw + 4f * sc, py - 9f * sc, tw - bw - 4f * sc, 22f * sc),
                    stored >= cap - 0.01f
                        ? "pełny"
                        : Mathf.FloorToInt(stored) + " / " + Mathf.FloorToInt(cap), _pickNum);
            }

            // An invisible button over the whole row catches the click; the selection is acted on
            // only after the group ends, once all rows are drawn.
            if (GUI.Button(rr, GUIContent.none, GUIStyle.none))
            {
                clicked = it;
            }
        }

        GUI.EndGroup();

        if (maxScroll > 0f)
        {
            var bw = 4f * sc;
            // The thumb height is proportional to the visible share of the content, with a minimum
            // of 30 units; for area height 300 and maxScroll 300 it is 300·300/600 = 150, and at
            // scroll 150 it sits 75 units down.
            var bh = Mathf.Max(30f * sc, area.height * area.height / (area.height + maxScroll));
            var by = area.y + (area.height - bh) * (_pickScroll / maxScroll);
            GUI.color = Track;
            GUI.DrawTexture(new Rect(area.xMax - bw, area.y, bw, area.height), Texture2D.whiteTexture);
            GUI.color = Dim;
            GUI.DrawTexture(new Rect(area.xMax - bw, by, bw, bh), Texture2D.whiteTexture);
            GUI.color = old;
        }

        if (clicked != null && trans)
        {
            // Picking a different item clears the chosen transmutation rune, since a rune chosen
            // for one item does not carry over to another.
            if (_transItem != clicked)
            {
                _transRune = -1;
            }

            _transItem = clicked;
        }
        else if (clicked != null)
        {
            PutExact(inv, clicked, st);
        }
    }

    /// <summary>
    /// Draws the central charge ring for the station's pending item, its animations, the charge
    /// readout, a status line and finally the charge button. With no pending rune it shows only the
    /// empty track and an empty-socket label.
    /// </summary>
    private void DrawChargeCentre(CircleGeo g, MagiaRuneStationPiece st)
    {
        var nsc = _sc;
        var old = GUI.color;
        var ring = g.OrbC;
        var lw = Mathf.Max(4f * nsc, g.LineW * 1.6f);
        var rune = st.PendingRune;

        Ring(g.C, ring, lw, Track);
        if (rune < 0)
        {
            GamePanelSkin.Label(new Rect(g.C.x - 150f * nsc, g.C.y - 14f * nsc, 300f * nsc, 28f * nsc), "Gniazdo puste",
                _mutedCenter);
            return;
        }

        var stored = ShownCharge(st);
        var f = Mathf.Clamp01(stored / st.PendingCap);
        // Charging animations run only while charge is flowing (held by the player or from the
        // station) and the item is not yet full.
        var act = (ChargeHeld || st.Charging) && f < 1f;
        var now = Time.unscaledTime;
        var pul = .5f + .5f * Mathf.Sin(now * 3.2f);
        var r = ChargeOrbR(ring);
        var boost = act ? AnimBreathAlpha(now) : .12f;
        var haloR = r * 1.9f;
        GUI.color = new Color(Gold.r, Gold.g, Gold.b, boost);
        GUI.DrawTexture(new Rect(g.C.x - haloR, g.C.y - haloR, haloR * 2, haloR * 2), Glow());
        GUI.color = old;
        var gl = RuneIcon(rune);
        if (gl != null)
        {
            // Three copies of the rune icon circle at 70% of the ring radius, each with its own
            // angle and alpha.
            for (var k = 0; k < 3; k++)
            {
                var ang = AnimOrbitAngle(now, k);
                var s = 22f * nsc;
                var p = new Vector2(g.C.x + Mathf.Cos(ang) * ring * .7f, g.C.y - Mathf.Sin(ang) * ring * .7f);
                GUI.color = new Color(1f, 1f, 1f, AnimGlyphAlpha(now, k));
                GUI.DrawTexture(new Rect(p.x - s / 2, p.y - s / 2, s, s), gl, ScaleMode.ScaleToFit);
                GUI.color = old;
            }
        }

        if (act)
        {
            Arc(g.C, ring, lw * 3f, 0f, f, new Color(Gold.r, Gold.g, Gold.b, 0.12f));
        }

        if (f > 0f)
        {
            Arc(g.C, ring, lw, 0f, f, Gold);
        }

        if (act && f > .02f)
        {
            // A short bright segment, 0.04 of a turn long, sweeps along the filled part of the
            // arc, from 0 up to the current fill f.
            var head = AnimSweep(now) * f;
            Arc(g.C, ring, lw, Mathf.Max(0f, head - .04f), head, new Color(1f, .95f, .82f, SideCompact));
            // The arc starts at the top and runs clockwise on screen, so the fill end sits at
            // angle π/2 − f·2π; for f = 0.25 that is 0, the right-hand side of the ring.
            var top = Mathf.PI / 2f - f * Mathf.PI * 2f;
            for (var q = 0; q < 6; q++)
            {
                var off = AnimSpark(now, q);
                var ang = top + .15f * q - .4f + off * SparkSec;
                // Each spark starts on the ring and moves inward toward 60% of the orb radius as
                // its phase off goes from 0 to 1, shrinking and fading as it goes.
                var rad = ring - (ring - r * .6f) * off;
                var s = (5f * (1f - off) + 2f) * nsc;
                var p = new Vector2(g.C.x + Mathf.Cos(ang) * rad, g.C.y - Mathf.Sin(ang) * rad);
                GUI.color = new Color(Gold.r, Gold.g, Gold.b, .45f * (1f - off));
                GUI.DrawTexture(new Rect(p.x - s * 2, p.y - s * 2, s * 4, s * 4), Glow());
                GUI.color = new Color(1f, .9f, .65f, 1f - off);
                GUI.DrawTexture(new Rect(p.x - s / 2, p.y - s / 2, s, s), DotTex());
                GUI.color = old;
            }
        }

        // Detects the frame on which the fill reaches full, by comparing with last frame's value
        // before it is overwritten below, and records the time so the pulse plays once per fill.
        if (f >= 1f && !_fullWas)
        {
            _fullAt = now;
        }

        _fullWas = f >= 1f;
        var fp = AnimFullPulse(now - _fullAt);
        if (fp > 0f)
        {
            var pr = ring * 1.25f;
            GUI.color = new Color(Gold.r, Gold.g, Gold.b, fp * .5f);
            GUI.DrawTexture(new Rect(g.C.x - pr, g.C.y - pr, pr * 2f, pr * 2f), Glow());
            GUI.color = old;
        }

        // A bright dot with a halo marks the leading end of the filled arc while charging.
        if (act && f > 0f)
        {
            var ang = Mathf.PI / 2f - f * Mathf.PI * 2f;
            var br = lw * RingGlowMul;
            var p = new Vector2(g.C.x + Mathf.Cos(ang) * ring, g.C.y - Mathf.Sin(ang) * ring);
            GUI.color = new Color(Gold.r, Gold.g, Gold.b, .5f);
            GUI.DrawTexture(new Rect(p.x - br * 3f, p.y - br * 3f, br * 6f, br * 6f), Glow());
            GUI.color = new Color(1f, .93f, .75f, 1f);
            GUI.DrawTexture(new Rect(p.x - br, p.y - br, br * 2f, br * 2f), DotTex());
            GUI.color = old;
        }

        var cr = ChargeOrbR(ring);
        var kind = st.PendingKind;
        var ki = kind == 2 ? null : KindIcon(kind);
        var glyph = cr * 2 * .72f;
        var gr = new Rect(g.C.x - glyph / 2, g.C.y - glyph / 2, glyph, glyph);
        if (ki != null)
        {
            GUI.DrawTexture(gr, ki, ScaleMode.ScaleToFit);
        }
        else if (kind == 2)
        {
            DrawSpriteFit(gr, ItemIcon(st.PendingPrefab));
        }

        // The tinted bulb overlay is drawn only for kind 0 with an icon, and only while charging.
        if (act && kind == 0 && ki != null && BulbMask() != null)
        {
            GUI.color = new Color(1f, .6f, .5f, ChargeBulbAlpha(pul));
            GUI.DrawTexture(gr, BulbMask(), ScaleMode.ScaleToFit);
            GUI.color = old;
        }

        GamePanelSkin.Label(new Rect(g.C.x - 160f * nsc, g.C.y + ring + 18f * nsc, 320f * nsc, 28f * nsc),
            "Ładunek " + MagiaStationPanelRules.ChargeShown(stored, st.PendingCap) + " / " +
            Mathf.RoundToInt(st.PendingCap), _chargeLbl);
        // A station-driven charge takes precedence over a held one for the status line.
        if (st.Charging)
        {
            GUI.color = Gold;
            GamePanelSkin.Label(new Rect(g.C.x - 160f * nsc, g.C.y + ring + ChargeBtnH * nsc, 320f * nsc, 24f * nsc),
                "ładuje się · Gebo Dawca +" + 3f.ToString("0") + "/s", _mutedCenter);
            GUI.color = old;
        }
        else if (ChargeHeld)
        {
            GUI.color = Gold;
            GamePanelSkin.Label(new Rect(g.C.x - 160f * nsc, g.C.y + ring + ChargeBtnH * nsc, 320f * nsc, 24f * nsc),
                MagiaStationFlow.On
                    ? "nasycanie +" + MagiaFlowChargeStep.LastRate.ToString("0.#") + " Y/s (wolny przepływ)"
                    : "nasycanie +" + 30f.ToString("0") + "/s", _mutedCenter);
            GUI.color = old;
        }

        DrawChargeButton(g, st, nsc);
    }

    /// <summary>
    /// Returns the two side-column buttons as [secondary, action]: the action button sits at the
    /// bottom inside a 10-unit margin, and the secondary button is stacked directly above it with a
    /// 10-unit gap.
    /// </summary>
    internal static Rect[] SideButtons(Rect side, float sc)
    {
        var m = 10f * sc;
        var b = SideBtnH * sc;
        var gap = 10f * sc;
        var act = new Rect(side.x + m, side.yMax - m - b, side.width - 2f * m, b);
        var sec = new Rect(act.x, act.y - gap - b, act.width, b);
        return new[] { sec, act };
    }

    /// <summary>
    /// Draws the side column for the current tab and returns the result of the close button, which
    /// is drawn even when there is no station, player or label style.
    /// </summary>
    private bool DrawSide(Rect side, float sc)
    {
        var st = Target;
        var p = Player.m_localPlayer;
        var b = SideButtons(side, sc);
        var pad = 10f * sc;
        var x = side.x + pad;
        var w = side.width - 2f * pad;
        var y = side.y + pad;
        if (st != null && p != null && _lblName != null)
        {
            if (_tab == 0)
            {
                SideCraft(x, ref y, w, b[0], sc, p, st);
            }
            else if (_tab == 1)
            {
                // Tab 1 is a static reference list of charging rates and per-kind capacities.
                SideInfo(x, ref y, w, sc, "Nasycanie", new[]
                {
                    MagiaEnergyLabels.StationY
                        ? "Z Twojego przepływu: +" + Mathf.RoundToInt(30f) + " Y/s"
                        : "Z Twojego eitru: +" + Mathf.RoundToInt(30f) + "/s",
                    "Z Gebo Dawcy: +" + 3f.ToString("0") + "/s",
                    "Amulet: " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(0)) + " " + StationUnit,
                    "Wisior z brązu: " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(1)) + " " + StationUnit,
                    MagiaAmulet.KindName(3) + ": " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(3)) + " " + StationUnit,
                    MagiaAmulet.KindName(4) + ": " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(4)) + " " + StationUnit,
                    MagiaAmulet.KindName(5) + ": " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(5)) + " " + StationUnit,
                    "Zaklęty przedmiot: " + Mathf.FloorToInt(EnchMissMin) + " " + StationUnit
                });
            }
            else if (_tab == 2)
            {
                SideTrans(x, ref y, w, sc, p);
            }
            else if (_tab == 3 && _enchWard)
            {
                SideWard(x, ref y, w, sc);
            }
            else if (_tab == 3)
            {
                if (EnchItemValid(p))
                {
                    // The editable name is reloaded only when the selected item changes, so the
                    // player's typing is not overwritten by the stored label on the next frame.
                    if (_enchNameFor != _enchItem)
                    {
                        _enchNameFor = _enchItem;
                        _enchName = MagiaChargeable.Label(_enchItem);
                    }

                    NameField(x, ref y, w, sc, "Nazwa", "MagiaEnchName", ref _enchName,
                        MagiaChargeable.VanillaName(_enchItem),
                        MagiaAmulet.IsAmulet(_enchItem) ? 40 : 60);
                }

                y += 10f * sc;
                GamePanelSkin.Label(new Rect(x, y, w, 30f * sc), "Materiały", _section);
                y += 30f * sc + 4f * sc;
                // Material costs exist only once a rune is chosen; without one the prompt says
                // whether an item or a rune is still missing.
                var req = _enchRune >= 0 ? MagiaEnchant.CostFor(_enchRune) : null;
                if (req == null)
                {
                    GamePanelSkin.Label(new Rect(x, y, w, 26f * sc),
                        EnchItemValid(p) ? "wybierz runę na kręgu" : "wybierz przedmiot po lewej", _lblName);
                    y += 26f * sc + 10f * sc;
                }
                else
                {
                    SideMaterials(x, ref y, w, sc, p, req, SideCompact);
                }

                SideRuneProps(x, ref y, w, sc, p);
            }
        }

        return GamePanelSkin.Button(b[1], CloseLabel, _btnText, _sc, closePos: false);
    }

    /// <summary>
    /// Draws one row per required material with its icon, fitted name and a have / need counter; k
    /// scales the row and icon height for compact lists. The have count is displayed capped at 999
    /// and turns red when it is below the need; y ends below the last row plus a 10-unit gap.
    /// </summary>
    private void SideMaterials(float x, ref float y, float w, float sc, Player p, List<KeyValuePair<string, int>> req,
        float k = 1f)
    {
        var old = GUI.color;
        foreach (var r in req)
        {
            var row = new Rect(x, y, w, SideRowH * sc * k);
            var have = MagiaBookInventory.CountExactCached(p, r.Key);
            GamePanelSkin.Dark(row, sc);
            var iz = SideCompact * (64f * sc) * k;
            var pad = (10f * sc) * .5f;
            DrawSpriteFit(new Rect(row.x + pad, row.center.y - iz / 2f, iz, iz), ItemIcon(r.Key));
            var nx = row.x + 2f * pad + iz + (10f * sc) * .5f;
            var cw = NameCounterW * sc;
            GamePanelSkin.Label(
                new Rect(nx, row.center.y - 13f * sc, row.xMax - nx - cw - pad, 26f * sc),
                Fit(ItemName(r.Key), _lblCount, row.xMax - nx - cw - pad), _lblCount);
            GUI.color = have < r.Value ? new Color(1f, .55f, .5f) : old;
            GamePanelSkin.Label(
                new Rect(row.xMax - cw - pad, row.center.y - 13f * sc, cw, 26f * sc),
                Mathf.Min(have, 999) + " / " + r.Value, _pickNum);
            GUI.color = old;
            y = row.yMax + 10f * sc;
        }
    }

    /// <summary>
    /// Draws the rune-properties heading and, once a valid item and a rune are both chosen, the
    /// cost, state, stock and charging lines.
    /// </summary>
    private void SideRuneProps(float x, ref float y, float w, float sc, Player p)
    {
        GamePanelSkin.Label(new Rect(x, y, w, 30f * sc), "Właściwości runy", _section);
        y = y + 36f * sc;
        if (!EnchItemValid(p) || _enchRune < 0)
        {
            return;
        }

        EnsureEnchTextStyles();
        var body = MagiaEnchantTexts.Get(_enchRune, EnchTextScope());
        var stored = MagiaChargeable.Of(_enchItem);
        var cap = MagiaChargeable.Cap(_enchItem);
        var enchanted = MagiaChargeable.RuneOf(_enchItem) == _enchRune;
        string[] lines =
        {
            body != null ? body.Cost : "",
            MagiaEnchantTexts.StateLine(enchanted, stored, _enchItem.m_equipped),
            MagiaEnchantTexts.StockLine(enchanted ? stored : 0f, cap), "Ładowanie: Nasycanie albo Gebo-dawca"
        };

        foreach (var t in lines)
        {
            // Empty lines, such as a missing cost text, are skipped so they leave no gap.
            if (t.Length == 0)
            {
                continue;
            }

            // Each line's height is measured for wrapping at width w, with a minimum of 22 units,
            // so long texts push later lines down instead of overlapping.
            var lh = Mathf.Max(22f * sc, _ed16.CalcHeight(new GUIContent(t), w));
            GamePanelSkin.Label(new Rect(x, y, w, lh), t, _ed16);
            y += lh + 4f * sc;
        }
    }

    private void SideInfo(float x, ref float y, float w, float sc, string title, string[] lines)
    {
        GamePanelSkin.Label(new Rect(x, y, w, 30f * sc), title, _section);
        y += EnchActH * sc;
        foreach (var t in lines)
        {
            // Same measured-height stacking as the rune properties, with a minimum of 26 units and
            // 6-unit spacing.
            var lh = Mathf.Max(26f * sc, _body.CalcHeight(new GUIContent(t), w));
            GamePanelSkin.Label(new Rect(x, y, w, lh), t, _body);
            y += lh + 6f * sc;
        }
    }

    /// <summary>
    /// Draws the craft tab: a name field in mode 0 or a fixed heading and note in the other modes,
    /// then materials, then for mode 0 the resulting stats, and finally the create button in act.
    /// The button is enabled only when CraftBlockNow reports no blocking reason and no craft is
    /// already running.
    /// </summary>
    private void SideCraft(float x, ref float y, float w, Rect act, float sc, Player p, MagiaRuneStationPiece st)
    {
        var block = CraftBlockNow(p, out var req);
        if (_craftMode == 0)
        {
            GamePanelSkin.Label(new Rect(x, y, w, 30f * sc), "Nazwa", _section);
            y += 36f * sc;
            var draw = new Rect(x, y, w, EnchActH * sc);
            MagiaUiSkin.Slice(draw, MagiaUiSkin.Card(MagiaUiSkin.FieldTop, MagiaUiSkin.FieldBottom, MagiaUiSkin.Edge, 10), 10f * sc, 12);
            GUI.SetNextControlName("MagiaAmuletName");
            // The typed text is passed through CleanName on every frame, so disallowed input never
            // stays in the field.
            _nameField = MagiaAmulet.CleanName(GUI.TextField(draw, _nameField ?? "", 40, _field));
            MagiaTextEntry.Mark("MagiaAmuletName");
            y = draw.yMax + SecGap * sc;
        }
        else
        {
            GamePanelSkin.Label(
                new Rect(x, y, w, 30f * sc), _craftMode == 1 ? "Runiczne Serce" : WardTargetName, _section);
            y += 36f * sc;
            GamePanelSkin.Label(
                new Rect(x, y, w, 44f * sc),
                _craftMode == 1 ? "Tylko w tym Kręgu (bez stołu rzemieślnika)." :
                "Bez runy – Moc wyryjesz w Zaklinaniu.", _lblName);
            y += TransCost * sc;
        }

        GamePanelSkin.Label(new Rect(x, y, w, 30f * sc), "Materiały", _section);
        y += 30f * sc + 4f * sc;
        if (req != null)
        {
            // More than three materials switches the rows to the compact scale so the list fits
            // above the buttons.
            SideMaterials(x, ref y, w, sc, p, req, req.Count > 3 ? SideCompact : 1f);
        }

        if (_craftMode == 0)
        {
            GamePanelSkin.Label(new Rect(x, y, w, 30f * sc), "Po stworzeniu", _section);
            y += 36f * sc;
            string[] res =
            {
                "Pojemność: " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(_kind)) + " " + StationUnit,
                "Nasycanie: +" + Mathf.RoundToInt(30f) + "/s (Ty), +" + 3f.ToString("0") + "/s (Gebo)",
                "Przemiana: " + Mathf.RoundToInt(TransCost) + " " + TransUnit
            };
            foreach (var t in res)
            {
                GamePanelSkin.Label(new Rect(x, y, w, 26f * sc), t, _lblName);
                y += 30f * sc;
            }
        }

        // The blocking reason is shown only if it fits above the action button; otherwise it is
        // left out instead of drawn over the button.
        if (block != null && y + 44f * sc < act.y)
        {
            GamePanelSkin.Label(new Rect(x, act.y - TransCost * sc, w, 44f * sc), block, _warn2);
        }

        if (block == null && _craftStart < 0f)
        {
            MagiaUiSkin.GlowAt(act.center, act.width * .45f, new Color(Gold.r, Gold.g, Gold.b, .25f));
        }

        GUI.enabled = block == null && _craftStart < 0f;
        if (GamePanelSkin.Button(act, "Twórz", _btnText, _sc, closePos: false))
        {
            StartCraft();
        }

        // Restores GUI.enabled so controls drawn after this, such as the close button, are not
        // left disabled.
        GUI.enabled = true;
    }

    /// <summary>
    /// Clears the transmutation selection, and its rune with it, once the item is no longer in the
    /// player's inventory or is equipped, and reports whether a selection remains.
    /// </summary>
    private bool TransItemValid(Player p)
    {
        var inv = p != null ? p.GetInventory() : null;
        if (_transItem != null
            && (inv == null || !inv.ContainsItem(_transItem) || _transItem.m_equipped))
        {
            _transItem = null;
            _transRune = -1;
        }

        return _transItem != null;
    }

    private void LeftTrans(float x, float y, float w, Rect card, float sc, Player p, MagiaRuneStationPiece st)
    {
        var rt = LeftChargeRects(card, y, sc);
        GamePanelSkin.Label(rt[0], "Przemiana", _section);
        // The picker runs before the validity check, so a selection made this frame is checked on
        // the same frame.
        Picker(card, rt, sc, p, st, true);
        TransItemValid(p);
    }

    /// <summary>
    /// Splits the right panel into [body, bar, act]: a 64-unit bar inset by the orbit margin at the
    /// bottom, the body filling the space above it less 4 units, and an action button right-aligned
    /// 14 units inside the bar and centred vertically. The button is 240 units wide at most, less
    /// when the bar is narrow; at scale 1 a 300-wide bar gives 300 − 130 = 170.
    /// </summary>
    internal static Rect[] TransLayout(Rect right, float sc)
    {
        var a = OrbitSec * sc;
        var b = 64f * sc;
        var bar = new Rect(right.x + a, right.yMax - a - b, right.width - 2f * a, b);
        var body = new Rect(right.x, right.y, right.width, bar.y - right.y - 4f * sc);
        var w = Mathf.Min(240f * sc, bar.width - 130f * sc);
        var h = EnchActH * sc;
        var act = new Rect(bar.xMax - 14f * sc - w, bar.center.y - h / 2f, w, h);
        return new[] { body, bar, act };
    }
}
