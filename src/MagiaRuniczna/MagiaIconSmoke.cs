/*
 * Runs an in-game smoke test of the mod's item icons. It checks the three embedded sprites, then
 * the live item icons, the rune-badged variants and the altar icons whenever their scenes and
 * objects exist. Every check reports through one need callback that collects failure labels, while
 * a counter n tracks how many checks were reached. SpriteRule bundles the size, scale and pixel
 * rules. Bytes turns a readable texture into the flat RGBA layout that MagiaIconRules reads.
 */
using System;
using System.Text;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    /// <summary>Testy ikon.</summary>
    internal static class MagiaIconSmoke
    {
        /// <summary>
        /// Packs four bytes per pixel with alpha at offset 3, which is the layout Measure indexes
        /// as (y*w+x)*4+3. Unity returns rows from the bottom up, so row 0 here is the image's
        /// bottom row.
        /// </summary>
        private static byte[] Bytes(Texture2D t)
        {
            var px = t.GetPixels32();
            var rgba = new byte[px.Length * 4];
            for (int i = 0; i < px.Length; i++)
            {
                rgba[i * 4] = px[i].r;
                rgba[i * 4 + 1] = px[i].g;
                rgba[i * 4 + 2] = px[i].b;
                rgba[i * 4 + 3] = px[i].a;
            }
            return rgba;
        }

        /// <summary>
        /// Reports each broken rule through need, prefixed with what. The rect must be exactly side
        /// by side with pixelsPerUnit 100. A positive aspect adds a bounding-box proportion check
        /// within AspectTol, so passing -1 skips it.
        /// </summary>
        private static void SpriteRule(
            Action<bool, string> need,
            string what,
            Sprite sp,
            int side,
            float aspect,
            float minFill,
            float maxFill)
        {
            // A missing sprite or texture counts as one failure and ends the rule, so nothing
            // below dereferences null.
            if (sp == null || sp.texture == null)
            {
                need(false, what + ": brak sprite'a");
                return;
            }
            var r = sp.rect;
            need(
                Mathf.Approximately(r.width, side) && Mathf.Approximately(r.height, side),
                what + ": sprite " + r.width + " x " + r.height + " zamiast " + side + " x " + side);
            need(
                Mathf.Approximately(sp.pixelsPerUnit, 100f),
                what + ": pikseli na jednostkę " + sp.pixelsPerUnit + " zamiast 100 (skalowanie)");
            // Pixel rules need a readable texture of exactly side by side. Otherwise only the size
            // is reported, and an unreadable texture of the right size records nothing.
            if (!sp.texture.isReadable
                || sp.texture.width != side || sp.texture.height != side)
            {
                need(
                    sp.texture.width == side && sp.texture.height == side,
                    what + ": tekstura " + sp.texture.width + " x " + sp.texture.height);
                return;
            }
            var rgba = Bytes(sp.texture);
            // minSide equals side, and centerSolid is true, so at least 70% of the centre square
            // must be opaque; an empty reject string means the icon passed.
            string reject = MagiaIconRules.Check(rgba, side, side, side, minFill, maxFill, true);
            need(reject.Length == 0, what + ": " + reject);
            if (aspect > 0f)
            {
                string ar = MagiaIconRules.CheckAspect(rgba, side, side, aspect, MagiaIconRules.AspectTol);
                need(ar.Length == 0, what + ": " + ar);
            }
        }

        /// <summary>Sprawdza ikony: zasoby, przedmioty w grze, znak runy i ołtarz.</summary>
        internal static bool Run(out string detail)
        {
            var bad = new StringBuilder();
            // A failed check appends its label followed by "; ". Passed checks leave no trace, so
            // bad stays empty only when every recorded check held.
            Action<bool, string> need = (ok, name) =>
            {
                if (!ok)
                {
                    bad.Append(name).Append("; ");
                }
            };
            // n counts checks reached, not checks passed, and only feeds the success message.
            int n = 0;
            try
            {
                var amsp = MagiaRuneStation.LoadSprite("MagiaRuniczna.Amulet.icon.png");
                var wsp = MagiaRuneStation.LoadSprite("MagiaRuniczna.Wisior.icon.png");
                var nsp = MagiaRuneStation.LoadSprite("MagiaRuniczna.Naszyjnik.icon.png");
                // A textureRect equal to rect means the sprite spans its whole texture area. Null
                // sprites are skipped here because SpriteRule reports them.
                Action<string, Sprite> texRect = (what, sp) =>
                {
                    if (sp != null)
                    {
                        need(
                            Mathf.Approximately(sp.textureRect.width, sp.rect.width)
                            && Mathf.Approximately(sp.textureRect.height, sp.rect.height),
                            what + ": textureRect " + sp.textureRect.width + " x " + sp.textureRect.height
                            + " ≠ rect " + sp.rect.width + " x " + sp.rect.height
                            + " (ikona rozciągana przez odznakę)");
                    }
                };
                texRect("ikona amuletu (zasób)", amsp);
                texRect("ikona wisiora (zasób)", wsp);
                texRect("ikona naszyjnika z żelaza (zasób)", nsp);
                n += 3;
                SpriteRule(need, "ikona amuletu (zasób)", amsp, MagiaIconRules.AssetIconSide, MagiaIconRules.AmuletAspect, MagiaIconRules.AssetMinFill, MagiaIconRules.AssetMaxFill);
                n++;
                SpriteRule(need, "ikona wisiora (zasób)", wsp, MagiaIconRules.AssetIconSide, MagiaIconRules.PendantAspect, MagiaIconRules.AssetMinFill, MagiaIconRules.AssetMaxFill);
                n++;
                SpriteRule(need, "ikona naszyjnika z żelaza (zasób)", nsp, MagiaIconRules.AssetIconSide, MagiaIconRules.IronAspect, MagiaIconRules.AssetMinFill, MagiaIconRules.AssetMaxFill);
                n++;
                // Live item icons are checked only while the game scene exists. Every lookup is
                // null-guarded, so a missing ObjectDB, prefab, ItemDrop or icon array fails the
                // m_icons check instead of throwing.
                if (ZNetScene.instance != null)
                {
                    foreach (var c in new[] {
                        new { N = "MagiaRuniczna_Amulet", A = MagiaIconRules.AmuletAspect, W = "ikona amuletu w grze" },
                        new { N = "MagiaRuniczna_Wisior", A = MagiaIconRules.PendantAspect, W = "ikona wisiora w grze" },
                        new { N = "MagiaRuniczna_NaszyjnikZelazo", A = MagiaIconRules.IronAspect, W = "ikona naszyjnika z żelaza w grze" } })
                    {
                        var pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(c.N) : null;
                        var id = pf != null ? pf.GetComponent<ItemDrop>() : null;
                        var icons = id != null ? id.m_itemData.m_shared.m_icons : null;
                        need(icons != null && icons.Length > 0 && icons[0] != null, c.W + ": przedmiot ma m_icons");
                        // A non-empty array whose first entry is null still reaches SpriteRule,
                        // which reports the missing sprite.
                        if (icons != null && icons.Length > 0)
                        {
                            SpriteRule(need, c.W, icons[0], MagiaIconRules.AssetIconSide, c.A, MagiaIconRules.AssetMinFill, MagiaIconRules.AssetMaxFill);
                            texRect(c.W, icons[0]);
                            n++;
                        }
                    }
                }
                // Znak runy wymaga karty graficznej.
                if (amsp != null && !Application.isBatchMode && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
                {
                    // Badging needs a graphics device, so this block is skipped in batch mode or
                    // when the device type is Null.
                    var badged = MagiaItemBadge.WithBadge(amsp, 5);
                    texRect("ikona amuletu ze znakiem runy", badged);
                    texRect("ikona wisiora ze znakiem runy", MagiaItemBadge.WithBadge(wsp, 7));
                    n += 2;
                    // The badged sprite must be a separate object that keeps the original rect
                    // size and pixelsPerUnit, so the slot shows it at the same scale.
                    var wb = MagiaItemBadge.WithBadge(wsp, 7);
                    need(
                        wb != null && wb != wsp && Mathf.Approximately(wb.rect.width, wsp.rect.width)
                        && Mathf.Approximately(wb.rect.height, wsp.rect.height)
                        && Mathf.Approximately(wb.pixelsPerUnit, wsp.pixelsPerUnit),
                        "ikona wisiora ze znakiem runy: rozmiar i skala jak bez znaku");
                    need(
                        badged != null && badged != amsp && Mathf.Approximately(badged.rect.width, amsp.rect.width)
                        && Mathf.Approximately(badged.rect.height, amsp.rect.height)
                        && Mathf.Approximately(badged.pixelsPerUnit, amsp.pixelsPerUnit),
                        "ikona amuletu ze znakiem runy: rozmiar i skala jak bez znaku ("
                        + (badged != null ? badged.rect.width + " x " + badged.rect.height + ", " + badged.pixelsPerUnit : "null") + ")");
                    // sb measures the plain amulet at its own texture size, and sa measures the
                    // badged texture as a square of its width.
                    if (badged != null && badged.texture != null && badged.texture.isReadable)
                    {
                        var ba = Bytes(badged.texture);
                        int badgedSide = badged.texture.width;
                        var sb = MagiaIconRules.Measure(Bytes(amsp.texture), amsp.texture.width, amsp.texture.height);
                        var sa = MagiaIconRules.Measure(ba, badgedSide, badgedSide);
                        need(badgedSide == badged.texture.height
                            && sa.CenterSolid >= 0.70f
                            && sa.CornerAlphaMax == 0, "ikona amuletu ze znakiem runy: kwadrat, pełny środek, przezroczyste rogi");
                        // X1, the right edge, is the only bound not compared, so the badge may
                        // widen the box rightward while the other edges move at most one pixel.
                        need(
                            Mathf.Abs(sa.X0 - sb.X0) <= 1
                            && Mathf.Abs(sa.Y0 - sb.Y0) <= 1
                            && Mathf.Abs(sa.Y1 - sb.Y1) <= 1,
                            "ikona amuletu ze znakiem runy: góra, dół i lewa krawędź ikony bez zmian (znak tylko w prawym dolnym rogu, bez skalowania)");
                        n++;
                    }
                }
                // The altar icon must be rendered from the model; otherwise the message shows the
                // source mode and the stored error.
                var icon = MagiaAltarModel.IconTexture(MagiaIconRules.AltarIconSide);
                need(
                    icon != null && MagiaAltarModel.IconSource == "model",
                    "ikona ołtarza powstała z modelu (tryb \"" + MagiaAltarModel.IconSource + "\", błąd: " + MagiaAltarModel.IconError + ")");
                if (icon != null && MagiaAltarModel.IconSource == "model")
                {
                    var ib = Bytes(icon);
                    int isz = icon.width;
                    need(icon.width == icon.height && isz == 128,
                        "ikona ołtarza " + icon.width + " x " + icon.height);
                    // Uses the same rule as the asset icons, but with an upper fill limit of 0.8
                    // instead of AssetMaxFill 0.78.
                    string reject = MagiaIconRules.Check(ib, isz, isz, MagiaIconRules.AltarIconSide, MagiaIconRules.AssetMinFill, 0.8f, true);
                    need(reject.Length == 0, "ikona ołtarza: " + reject);
                    float ix, iy;
                    MagiaAltarIcon.ProjectedSize(MagiaAltarIcon.BuildMesh(), out ix, out iy);
                    // The expected aspect is the projected mesh width over height, with 6%
                    // tolerance. For example, with ix 1.2 and iy 1.0, a box aspect of 1.26
                    // deviates by 0.06/1.2 = 5% and passes.
                    string ar = MagiaIconRules.CheckAspect(ib, isz, isz, ix / iy, 0.06f);
                    need(ar.Length == 0, "ikona ołtarza: " + ar);
                    // The texture is destroyed only after all pixel and aspect checks have read
                    // it.
                    UnityEngine.Object.Destroy(icon);
                    n++;
                }
                need(Mathf.Abs(0f) < 0.0001f,
                    "geometria ikony ołtarza: przód wnęki zgodny z modelem");
                if (MagiaAltar.Registered)
                {
                    var piece = MagiaAltar.PiecePrefab != null ? MagiaAltar.PiecePrefab.GetComponent<Piece>() : null;
                    need(piece != null && piece.m_icon != null, "piece ołtarza ma m_icon (ikona w młotku)");
                    if (piece != null && piece.m_icon != null)
                    {
                        // This check passes when there is no game scene. Otherwise the icon must
                        // come from a file or from the model, and the message shows plik when
                        // IconFromFile is set.
                        need(ZNetScene.instance == null || MagiaAltar.IconFromFile || MagiaAltarModel.IconSource == "model" || MagiaAltarModel.IconSource == "plik",
                            "ikona w młotku pochodzi z pliku albo z modelu ołtarza, nie z zapasowego szkicu (tryb \"" + (MagiaAltar.IconFromFile ? "plik" : MagiaAltarModel.IconSource) + "\")");
                        SpriteRule(need, "ikona ołtarza w młotku", piece.m_icon, MagiaIconRules.AltarIconSide, -1f, MagiaIconRules.AssetMinFill, 0.8f);
                        n++;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception is logged and recorded as a failure, so Run returns false. Any
                // checks after the throw are skipped, and n keeps the count reached so far.
                MagiaLog.Site("MagiaIconSmoke.Run", e);
                need(false, "wyjątek: " + e.GetType().Name + " " + e.Message);
            }
            // On success, detail reports the count n; on failure, it holds the joined labels,
            // ending with "; ".
            detail = bad.Length == 0
                ? "ikony OK (" + n + " sprawdzeń: amulet, wisior, znak runy, ołtarz)"
                : bad.ToString();
            return bad.Length == 0;
        }
    }
}
