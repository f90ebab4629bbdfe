/*
 * Gives decoration pieces a runic look by hanging generated meshes, painted textures and violet
 * point lights under each cloned prefab. Apply is the main entry point. It looks up a style for
 * the prefab, darkens the game's own materials for most styles, and measures the piece's bounds.
 * It then hands a fresh child container to one style builder, which sizes its bands, crystals,
 * flasks and finials from those bounds. For the bowl style, PrepareBase strips the clone's visible
 * and fiery parts and FinishBase builds the bowl, essence pool and collider; PrepareBase is meant
 * to run first, because it disables every renderer under the clone, and that would include the
 * bowl FinishBase adds. Materials and textures are built lazily on first use and cached in static
 * fields that all pieces share, and meshes come from profile arrays turned into lathe or box
 * geometry by ToMesh.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.952: runiczny wygląd ozdób. Zamiast przemalowywać części
    /// z gry, każda ozdoba dostaje własne obrazy z wzorem runicznym,
    /// własny materiał na bazie Custom/Piece z gry oraz złote opaski,
    /// kryształy i światło we wspólnej palecie.
    /// </summary>
    internal static class MagiaRunWyglad952
    {
        /// <summary>
        /// Stays null until Bind runs; On treats that case as enabled.
        /// </summary>
        internal static ConfigEntry<bool> OnCfg;

        /// <summary>
        /// True before Bind has been called or when the entry is true, so the runic look defaults
        /// to on.
        /// </summary>
        internal static bool On => OnCfg == null || OnCfg.Value;

        internal static void Bind(ConfigFile cfg)
        {
            // Defaults to true, so a new config file enables the look.
            OnCfg = cfg.Bind("15 - Dekoracje runiczne",
                "RunicznyWygladV1", true,
                "0.40.952: runiczny wygląd ozdób (grafit, złote runy, fioletowe światło) zamiast przemalowanych części z gry.");
        }

        /// <summary>
        /// Needs at least three elements; a fourth element overrides alpha, so {0.5, 0.2, 0.8}
        /// gives alpha 1 and {0.5, 0.2, 0.8, 0.3} gives alpha 0.3 whatever the argument.
        /// </summary>
        internal static Color C(float[] a, float alpha = 1f)
        {
            return new Color(a[0], a[1], a[2], a.Length > 3 ? a[3] : alpha);
        }

        /// <summary>
        /// Misa: przed budową własnej bazy zdejmuje z klona wszystko,
        /// co widać i świeci (renderery, światła, cząsteczki, ogień).
        /// </summary>
        internal static void PrepareBase(GameObject go, MagiaDekoracje944Rules.Entry e)
        {
            // Only the bowl style is stripped here, and unlike Apply this check ignores On and the
            // graphics device.
            if (go == null
                || MagiaRunWyglad952Rules.StyleOf(e.Prefab) != MagiaRunWyglad952Rules.Style.Misa)
            {
                return;
            }
            // Exceptions are logged with the prefab name and swallowed, so the caller carries on
            // with the next piece.
            try
            {
                PrepareMisaChassis(go);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaRunWyglad952.PrepareBase " + e.Prefab, ex);
            }
        }

        /// <summary>
        /// Misa: buduje własną bazę, lustro esencji i kolider.
        /// </summary>
        internal static void FinishBase(GameObject go, MagiaDekoracje944Rules.Entry e)
        {
            // Same bowl-only gate as PrepareBase; the base is built even when the runic look is
            // off, and Misa then picks plain stone over graphite.
            if (go == null
                || MagiaRunWyglad952Rules.StyleOf(e.Prefab) != MagiaRunWyglad952Rules.Style.Misa)
            {
                return;
            }
            try
            {
                Misa(go);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaRunWyglad952.FinishBase " + e.Prefab, ex);
            }
        }

        /// <summary>
        /// Adds the runic parts for one piece; the caller passes the cloned object and its rule
        /// entry, whose Prefab name selects the style.
        /// </summary>
        internal static void Apply(GameObject go, MagiaDekoracje944Rules.Entry e)
        {
            // Skips when the look is off or the graphics device type is Null, since the materials
            // and textures below need a renderer.
            if (go == null || !On || NoGfx())
            {
                return;
            }
            MagiaRunWyglad952Rules.Style style = MagiaRunWyglad952Rules.StyleOf(e.Prefab);
            // Brak marks a prefab with no runic style, so nothing is attached to it.
            if (style == MagiaRunWyglad952Rules.Style.Brak)
            {
                return;
            }
            try
            {
                // Półki i misa mają własny wygląd bazowy, więc ich
                // nie przyciemniamy.
                if (style != MagiaRunWyglad952Rules.Style.Polka
                    && style != MagiaRunWyglad952Rules.Style.Misa)
                {
                    // Darkening runs before measuring and only touches colours, so it does not
                    // change the bounds the builders use.
                    DarkenVanilla(go);
                }
                Bounds size;
                // Bounds are taken in the piece's own local space, so builders place parts with
                // localPosition relative to the root.
                if (!MagiaFit951.Measure(go.transform, go.transform, out size))
                {
                    // Fallback is a 1 m cube whose bottom sits at the origin (centre 0.5 up), so
                    // every builder still gets sensible sizes.
                    size = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one);
                }
                // All runic parts go under this one container; new objects start on the default
                // layer, hence the SetLayer call after the switch.
                GameObject rune = new GameObject("MR952_Runy");
                rune.transform.SetParent(go.transform, false);
                rune.layer = go.layer;

                switch (style)
                {
                    case MagiaRunWyglad952Rules.Style.Stojak:
                        Stojak(rune.transform, size);
                        break;
                    case MagiaRunWyglad952Rules.Style.Palenisko:
                        Palenisko(rune.transform, size);
                        break;
                    case MagiaRunWyglad952Rules.Style.Kandelabr:
                        Kandelabr(rune.transform, size);
                        break;
                    case MagiaRunWyglad952Rules.Style.LatarniaKrysztal:
                        LatarniaKrysztal(rune.transform, size);
                        break;
                    case MagiaRunWyglad952Rules.Style.LatarniaLawa:
                        LatarniaLawa(rune.transform, size);
                        break;
                    case MagiaRunWyglad952Rules.Style.Sztandar:
                        Sztandar(go, rune.transform, size);
                        break;
                    case MagiaRunWyglad952Rules.Style.Kosci:
                        Kosci(rune.transform, size);
                        break;
                    case MagiaRunWyglad952Rules.Style.Mozdzierz:
                        Mozdzierz(rune.transform, size);
                        break;
                    case MagiaRunWyglad952Rules.Style.Misa:
                        // The bowl rim ignores the measured bounds and uses the fixed dimensions
                        // that Misa builds the bowl with.
                        MisaRim(rune.transform);
                        break;
                    case MagiaRunWyglad952Rules.Style.Polka:
                        Polka(go, rune.transform, size);
                        break;
                }
                // Copies the piece's layer down the whole container so the added parts render and
                // are raycast like the original.
                SetLayer(rune.transform, go.layer);
                // Runs after the builders so it can see the lights AddLight created and skip them
                // by name.
                VioletLights(go);
                Bounds after;
                // Measured again only for the log line; the return value is ignored.
                MagiaFit951.Measure(go.transform, go.transform, out after);
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Wygląd 952: " + e.Prefab + " (" + style + "): granice "
                    + Fmt(size.size) + " → " + Fmt(after.size)
                    + ", materiał z " + s_baseFrom);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaRunWyglad952.Apply " + e.Prefab, ex);
            }
        }

        /// <summary>
        /// Returns true when the query throws, so a failed check is treated as having no graphics
        /// and Apply does nothing.
        /// </summary>
        private static bool NoGfx()
        {
            try
            {
                return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaRunWyglad952#L83", ex);
                return true;
            }
        }

        /// <summary>
        /// Example: a size of (1.2, 0.5, 0.3) prints as "1.20×0.50×0.30 m", with the decimal
        /// separator taken from the current culture.
        /// </summary>
        private static string Fmt(Vector3 v)
        {
            return v.x.ToString("0.00") + "\u00d7" + v.y.ToString("0.00")
                 + "\u00d7" + v.z.ToString("0.00") + " m";
        }

        // ------------------------------------------------------------
        // Projekty stylów — wymiary z granic zmierzonej ozdoby
        // ------------------------------------------------------------

        private static void Stojak(Transform vis, Bounds b)
        {
            // Rack style: a rune crown on top, two graphite posts with gold knobs, and three
            // flasks standing on the crown.
            float lx = b.size.x;
            float lz = b.size.z;
            float topY = b.max.y;
            float band = MagiaRunWyglad952Rules.BandHeight(b.size.y);

            // The crown is 4% wider and 8% deeper than the piece and 1.3 bands tall, centred half
            // its height above the top; lx / 6.283 is lx divided by about 2π, i.e. the radius of a
            // circle whose circumference is lx, the same kind of argument the lathe bands pass.
            Part(vis, "Korona", BoxMesh(lx * 1.04f, band * 1.3f, lz * 1.08f,
                MagiaRunWyglad952Rules.RuneRepeats(lx / 6.283f, band * 1.3f)), Band())
                .localPosition = new Vector3(b.center.x, topY + band * 0.65f, b.center.z);

            // side -1 and +1 put one post 1 cm outside each x edge, 3 cm in from the back z face,
            // 98% of the piece's height tall with its centre at 49%.
            foreach (float side in new[] { -1f, 1f })
            {
                Transform rod = Part(vis, "Slupek",
                    BoxMesh(0.045f, b.size.y * 0.98f, 0.045f, 1), Graphite());
                rod.localPosition = new Vector3(
                    b.center.x + side * (lx * 0.5f + 0.01f),
                    b.min.y + b.size.y * 0.49f,
                    b.max.z - 0.03f);
                // Each knob sits at the crown's top height, topY + 1.3 bands, directly above its
                // post.
                Part(vis, "Kula", Lathe(MagiaRunWyglad952Rules.CrystalProfile(0.028f, 0.07f), 6, true, 1), Gold())
                    .localPosition = new Vector3(
                        rod.localPosition.x, topY + band * 1.3f, rod.localPosition.z);
            }
            // Flasks sit at -0.28, 0 and +0.28 of the width; i % 2 gives profile radius 0.12 for
            // the outer two and 0.14 for the middle one.
            for (int i = 0; i < 3; i++)
            {
                Transform fl = Part(vis, "Flakon",
                    Lathe(MagiaRunWyglad952Rules.FlaskProfile(0.12f + 0.02f * (i % 2)), 12, false, 1), Glass());
                fl.localPosition = new Vector3(
                    b.center.x + (i - 1) * lx * 0.28f, topY + band * 1.3f, b.center.z);
            }
        }

        /// <summary>
        /// Brazier style: a rune plinth under the piece, a rune band near the top, and three
        /// outward-leaning crystals on the band.
        /// </summary>
        private static void Palenisko(Transform vis, Bounds b)
        {
            // The larger horizontal extent serves as the basin size, so a 0.8 × 0.6 m piece uses
            // 0.8.
            float basin = Mathf.Max(b.size.x, b.size.z);
            // The plinth is placed 1 cm below the lowest point so it does not overlap the piece's
            // base.
            Part(vis, "Cokol",
                Lathe(MagiaRunWyglad952Rules.PlinthProfile(
                    MagiaRunWyglad952Rules.PlinthRadius(basin * 0.55f), 0.1f), 8, true, MagiaRunWyglad952Rules.RuneRepeats(MagiaRunWyglad952Rules.PlinthRadius(basin * 0.55f), 0.1f)), Band())
                .localPosition = new Vector3(b.center.x, b.min.y - 0.01f, b.center.z);
            float band = MagiaRunWyglad952Rules.BandHeight(b.size.y);
            // The band's centre is 28% of the height below the top.
            float ringR = MagiaRunWyglad952Rules.WrapRadius(basin);
            Part(vis, "Opaska",
                Lathe(MagiaRunWyglad952Rules.BandProfile(ringR, band, 0.012f), 32, false, MagiaRunWyglad952Rules.RuneRepeats(ringR, band)), Band())
                .localPosition = new Vector3(
                    b.center.x, b.max.y - b.size.y * 0.28f, b.center.z);
            // Trzy kryształy na opasce, lekko odchylone na zewnątrz.
            for (int i = 0; i < 3; i++)
            {
                // Angles 0.4, about 2.49 and about 4.59 rad, i.e. 120° apart, starting 0.4 rad off
                // the x axis.
                float ang = i * Mathf.PI * 2f / 3f + 0.4f;
                Transform sh = Part(vis, "Kiel",
                    Facet(MagiaRunWyglad952Rules.CrystalProfile(0.022f,
                        MagiaRunWyglad952Rules.CrystalH(b.size.y) * 0.6f), 6), Glass());
                // Each crystal sits on the band's radius, one band height above the band's centre.
                sh.localPosition = new Vector3(
                    b.center.x + Mathf.Cos(ang) * ringR,
                    b.max.y - b.size.y * 0.28f + band,
                    b.center.z + Mathf.Sin(ang) * ringR);
                // Tilts about x by sin(angle) and about z by -cos(angle), 14° in all; for angle
                // 0.4 that is about 5.5° on x and -12.9° on z.
                sh.localRotation = Quaternion.Euler(
                    Mathf.Sin(ang) * 14f, 0f, -Mathf.Cos(ang) * 14f);
            }
        }

        /// <summary>
        /// Candelabrum style: a low rune band, a downward-pointing crystal pendant with a gold cap
        /// beneath the piece, and a violet light on the pendant.
        /// </summary>
        private static void Kandelabr(Transform vis, Bounds b)
        {
            float basin = Mathf.Max(b.size.x, b.size.z);
            // Band height is taken from 60% of the piece's height, so it comes out thinner than on
            // the brazier; the band sits 8.5% up from the bottom.
            float band = MagiaRunWyglad952Rules.BandHeight(b.size.y * 0.6f);
            float ringR = MagiaRunWyglad952Rules.WrapRadius(basin);
            Part(vis, "Opaska",
                Lathe(MagiaRunWyglad952Rules.BandProfile(ringR, band, 0.012f), 32, false, MagiaRunWyglad952Rules.RuneRepeats(ringR, band)), Band())
                .localPosition = new Vector3(
                    b.center.x, b.min.y + b.size.y * 0.085f, b.center.z);
            float crystalH = MagiaRunWyglad952Rules.CrystalH(b.size.y);
            // The crystal is built pointing up and flipped 180° about x below, so it hangs
            // downward from just above the bottom edge.
            Transform gem = Part(vis, "Wisior",
                Facet(MagiaRunWyglad952Rules.CrystalProfile(0.035f, crystalH), 6), Glass());
            gem.localPosition = new Vector3(
                b.center.x, b.min.y + 0.010f, b.center.z);
            gem.localRotation = Quaternion.Euler(180f, 0f, 0f);
            // The gold cap sits 1.2 cm below the bottom, under the pendant's base.
            Part(vis, "Okucie", Lathe(MagiaRunWyglad952Rules.BandProfile(0.03f, 0.025f, 0.01f), 12, false, 1), Gold())
                .localPosition = new Vector3(
                    b.center.x, b.min.y - 0.012f, b.center.z);
            // Range 2.6 and intensity 0.35; the light is parented to the crystal so it moves with
            // it.
            AddLight(gem, 2.6f, 0.35f);
        }

        /// <summary>
        /// Crystal lantern style: one faceted crystal inside the lantern with the strongest added
        /// light, plus a rune band at the foot.
        /// </summary>
        private static void LatarniaKrysztal(Transform vis, Bounds b)
        {
            float basin = Mathf.Max(b.size.x, b.size.z);
            float crystalH = MagiaRunWyglad952Rules.CrystalH(b.size.y);
            Transform sh = Part(vis, "Krysztal",
                Facet(MagiaRunWyglad952Rules.CrystalProfile(Mathf.Min(0.045f, basin * 0.14f), crystalH), 6), Glass());
            // The crystal's base is lowered by 45% of its height from the bounds centre, so it
            // roughly straddles the middle.
            sh.localPosition = new Vector3(
                b.center.x, b.center.y - crystalH * 0.45f, b.center.z);
            AddLight(sh, 4f, 0.75f);
            float band = MagiaRunWyglad952Rules.BandHeight(b.size.y) * 0.7f;
            // The band wraps at 92% of the basin and 70% of the usual band height, just above the
            // lantern's base.
            float wrapR = MagiaRunWyglad952Rules.WrapRadius(basin * 0.92f);
            Part(vis, "Opaska",
                Lathe(MagiaRunWyglad952Rules.BandProfile(wrapR, band, 0.008f), 24, false, MagiaRunWyglad952Rules.RuneRepeats(wrapR, band)), Band())
                .localPosition = new Vector3(
                    b.center.x, b.min.y + 0.005f, b.center.z);
        }

        /// <summary>
        /// Lava lantern style: only a lower rune band and a gold finial; no light is added here, so
        /// only the prefab's own lights are tinted by VioletLights.
        /// </summary>
        private static void LatarniaLawa(Transform vis, Bounds b)
        {
            float basin = Mathf.Max(b.size.x, b.size.z);
            float band = MagiaRunWyglad952Rules.BandHeight(b.size.y) * 0.7f;
            float ringR = MagiaRunWyglad952Rules.WrapRadius(basin * 0.82f);
            Part(vis, "OpaskaDol",
                Lathe(MagiaRunWyglad952Rules.BandProfile(ringR, band, 0.008f), 24, false, MagiaRunWyglad952Rules.RuneRepeats(ringR, band)), Band())
                .localPosition = new Vector3(
                    b.center.x, b.min.y + 0.048f, b.center.z);
            // The finial stands on the top of the bounds.
            Part(vis, "Zwien",
                Lathe(MagiaRunWyglad952Rules.CrystalProfile(0.02f, 0.06f), 6, true, 1),
                    Gold())
                        .localPosition = new Vector3(
                            b.center.x, b.max.y, b.center.z);
        }

        /// <summary>
        /// Banner style: tints the cloth violet, lays a rune beam along the top and caps both beam
        /// ends with gold finials.
        /// </summary>
        private static void Sztandar(GameObject go, Transform vis, Bounds b)
        {
            // Płótno sztandaru barwione na fioletowo.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped; cloth is a skinned renderer or any object whose
                // name contains "banner" in any letter case.
                if (r == null || r is ParticleSystemRenderer)
                {
                    continue;
                }
                bool cloth = r is SkinnedMeshRenderer ||
                             (r.gameObject.name ?? "").IndexOf(
                                 "banner",
                                 StringComparison.OrdinalIgnoreCase) >= 0;
                if (!cloth)
                {
                    continue;
                }
                // Reading materials gives this renderer its own instances, so the tint does not
                // touch shared materials on other objects; the array must be assigned back for the
                // change to take effect.
                Material[] mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] != null && mats[i].HasProperty("_Color"))
                    {
                        mats[i].SetColor("_Color",
                            new Color(0.36f, 0.24f, 0.48f, 1f));
                    }
                }
                r.materials = mats;
            }

            float size = Mathf.Max(b.size.x, b.size.z);
            // The beam follows the longer horizontal axis, with ties going to x; it is 2% longer
            // than that axis and sits 3 cm below the top.
            bool alongX = b.size.x >= b.size.z;
            Part(vis, "Belka",
                BoxMesh(alongX ? size * 1.02f : 0.05f, 0.06f,
                    alongX ? 0.05f : size * 1.02f, MagiaRunWyglad952Rules.RuneRepeats(size / 6.283f, 0.06f)),
                Band()).localPosition = new Vector3(
                b.center.x, b.max.y - 0.03f, b.center.z);
            // s = -1 and +1 place a finial 52% of the size out from the centre at each beam end,
            // rotated ±90° about z for an x beam or about x for a z beam, with the sign following
            // s so the two mirror each other.
            foreach (float s in new[] { -1f, 1f })
            {
                Transform zw = Part(vis, "Zwien",
                    Lathe(MagiaRunWyglad952Rules.CrystalProfile(0.03f, 0.09f), 6, true, 1), Gold());
                zw.localPosition = new Vector3(
                    b.center.x + (alongX ? s * size * 0.52f : 0f),
                    b.max.y - 0.045f,
                    b.center.z + (alongX ? 0f : s * size * 0.52f));
                zw.localRotation = Quaternion.Euler(
                    alongX ? 0f : s * 90f, 0f, alongX ? -s * 90f : 0f);
            }
        }

        /// <summary>
        /// Dice style: a low rune plinth and three crystal shards of growing size scattered around
        /// it; the largest shard carries a light.
        /// </summary>
        private static void Kosci(Transform vis, Bounds b)
        {
            // basin here is already the plinth radius from the larger extent, and the shard
            // distances below are fractions of it.
            float basin = MagiaRunWyglad952Rules.PlinthRadius(Mathf.Max(b.size.x, b.size.z));
            Part(vis, "Podest",
                Lathe(MagiaRunWyglad952Rules.PlinthProfile(basin, 0.06f), 10, true, MagiaRunWyglad952Rules.RuneRepeats(basin, 0.06f)), Band())
                .localPosition = new Vector3(
                    b.center.x, b.min.y - 0.045f, b.center.z);
            for (int i = 0; i < 3; i++)
            {
                // Angles 0.3, 2.4 and 4.5 rad; distances 0.55, 0.67 and 0.79 of the radius; shard
                // radius grows 0.02 to 0.032 and height 0.09 to 0.15.
                float ang = i * 2.1f + 0.3f;
                float dist = basin * (0.55f + 0.12f * i);
                Transform sh = Part(vis, "Odlamek",
                    Facet(MagiaRunWyglad952Rules.CrystalProfile(0.02f + 0.006f * i,
                        0.09f + 0.03f * i), 6), Glass());
                sh.localPosition = new Vector3(
                    b.center.x + Mathf.Cos(ang) * dist,
                    b.min.y + 0.010f,
                    b.center.z + Mathf.Sin(ang) * dist);
                // The tilt follows the same outward pattern as the brazier crystals at 18°, with
                // ang * 30 adding a different spin around y for each shard.
                sh.localRotation = Quaternion.Euler(
                    Mathf.Sin(ang) * 18f, ang * 30f, -Mathf.Cos(ang) * 18f);
                // Only the last and largest shard gets a light (range 1.8, intensity 0.3).
                if (i == 2)
                {
                    AddLight(sh, 1.8f, 0.3f);
                }
            }
        }

        /// <summary>
        /// Mortar style: a rune band at 30% of the height, a rune plinth just below, and a small
        /// crystal on the plinth standing for powder.
        /// </summary>
        private static void Mozdzierz(Transform vis, Bounds b)
        {
            float basin = Mathf.Max(b.size.x, b.size.z);
            float band = MagiaRunWyglad952Rules.BandHeight(b.size.y);
            float ringR = MagiaRunWyglad952Rules.WrapRadius(basin * 0.78f);
            Part(vis, "Opaska",
                Lathe(MagiaRunWyglad952Rules.BandProfile(ringR, band, 0.010f), 24, false, MagiaRunWyglad952Rules.RuneRepeats(ringR, band)), Band())
                .localPosition = new Vector3(
                    b.center.x, b.min.y + b.size.y * 0.30f, b.center.z);

            float r = MagiaRunWyglad952Rules.PlinthRadius(basin);
            Part(vis, "Cokol", Lathe(MagiaRunWyglad952Rules.PlinthProfile(r, 0.05f), 8, true, MagiaRunWyglad952Rules.RuneRepeats(r, 0.05f)), Band())
                .localPosition = new Vector3(
                    b.center.x, b.min.y - 0.04f, b.center.z);
            // The crystal sits on the +x side at 75% of the plinth radius, half a centimetre above
            // the bottom.
            Part(vis, "Proszek",
                Facet(MagiaRunWyglad952Rules.CrystalProfile(0.018f, 0.06f), 6), Glass())
                .localPosition = new Vector3(
                    b.center.x + r * 0.75f, b.min.y + 0.005f, b.center.z);
        }

        /// <summary>
        /// Wyłącza renderery, światła i emisję cząsteczek klona oraz usuwa
        /// ogień, iskry, migotanie i obszary efektów.
        /// </summary>
        private static void PrepareMisaChassis(GameObject go)
        {
            // Renderers and lights are disabled rather than destroyed, so Misa can later re-enable
            // the EssencePool's own renderer and light.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r != null)
                {
                    r.enabled = false;
                }
            }
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                if (l != null)
                {
                    l.enabled = false;
                }
            }
            // Only emission is switched off, so the particle systems remain but spawn nothing new.
            foreach (ParticleSystem ps
                in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps != null)
                {
                    ParticleSystem.EmissionModule em = ps.emission;
                    em.enabled = false;
                }
            }
            // Matching is by type name: exactly CinderSpawner or Fireplace, or any name containing
            // Flicker (case-sensitive); DestroyImmediate removes them at once instead of at the
            // end of the frame.
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null)
                {
                    continue;
                }
                string t = mb.GetType().Name;
                if (t == "CinderSpawner" || t == "Fireplace"
                    || t.IndexOf("Flicker", System.StringComparison.Ordinal) >= 0)
                {
                    UnityEngine.Object.DestroyImmediate(mb);
                }
            }
            // Effect areas are removed so the stripped bowl no longer carries the area effects the
            // clone had.
            foreach (EffectArea ea
                in go.GetComponentsInChildren<EffectArea>(true))
            {
                if (ea != null)
                {
                    UnityEngine.Object.DestroyImmediate(ea);
                }
            }
        }

        /// <summary>
        /// Toczona misa (BowlProfile), fioletowe lustro esencji
        /// i jeden kolider pudełkowy w miejsce koliderów klona.
        /// </summary>
        private static void Misa(GameObject go)
        {
            // Everything for the base goes under this container, and the turned bowl sits at the
            // root's origin.
            GameObject vis = new GameObject("MR953_MisaBaza");
            vis.transform.SetParent(go.transform, false);
            vis.layer = go.layer;
            // With the look off the bowl uses plain stone, the same graphite texture without
            // emission.
            Part(vis.transform, "Misa", Lathe(MagiaRunWyglad952Rules.BowlProfile(), 20, false, 1), On ? Graphite() : PlainStone())
                .localPosition = Vector3.zero;

            // Find with a plain name searches direct children only; if no EssencePool exists, the
            // pool step is skipped.
            Transform pool = go.transform.Find("EssencePool");
            if (pool != null)
            {
                // The pool becomes a flat violet disc, 0.4 × 0.008 × 0.4, at 0.165 m height, just
                // above the rim band MisaRim adds at 0.155.
                pool.localPosition = new Vector3(0f, 0.165f, 0f);
                pool.localScale = new Vector3(0.4f, 0.008f, 0.4f);
                Renderer pr = pool.GetComponent<Renderer>();
                if (pr != null)
                {
                    // PrepareMisaChassis disabled this renderer and light, so both are switched
                    // back on here.
                    pr.enabled = true;
                    pr.sharedMaterial = Glass();
                }
                Light pl = pool.GetComponent<Light>();
                if (pl != null)
                {
                    pl.enabled = true;
                    pl.color = C(MagiaRunWyglad952Rules.LightViolet);
                    pl.range = 2.2f;
                    pl.intensity = 0.4f;
                    pl.shadows = LightShadows.None;
                }
            }
            // Every collider under the clone is disabled, including one that may already sit on
            // the root, before the root box is re-enabled.
            foreach (Collider col
                in go.GetComponentsInChildren<Collider>(true))
            {
                if (col != null)
                {
                    col.enabled = false;
                }
            }
            BoxCollider bc = go.GetComponent<BoxCollider>();
            if (bc == null)
            {
                bc = go.AddComponent<BoxCollider>();
            }
            bc.enabled = true;
            // The box is 0.52 wide and 0.21 tall with its centre at half that height, so it spans
            // y 0 to 0.21 from the root.
            bc.center = new Vector3(0f, 0.105f, 0f);
            bc.size = new Vector3(0.52f, 0.21f, 0.52f);
            SetLayer(vis.transform, go.layer);
        }

        /// <summary>
        /// Złoty obwód runiczny na brzegu misy.
        /// </summary>
        private static void MisaRim(Transform vis)
        {
            // A radius of 0.252 is just inside the collider's 0.26 half-width; the band is 4 cm
            // tall and centred at 0.155 m.
            float r = 0.252f;
            Part(vis, "Brzeg",
                Lathe(MagiaRunWyglad952Rules.BandProfile(r, 0.04f, 0.008f), 32, false,
                    MagiaRunWyglad952Rules.RuneRepeats(r, 0.04f)), Band())
                .localPosition = new Vector3(
                    0f, 0.155f, 0f);
        }

        /// <summary>
        /// Cached like the other materials; uses the graphite texture with black emission.
        /// </summary>
        internal static Material PlainStone()
        {
            return s_plain != null
                ? s_plain
                : (s_plain = Textured(GraphTex(), null, Color.black, "kamien"));
        }

        /// <summary>
        /// Shelf style: leaves the shelf alone when it already has pots, otherwise adds five glass
        /// flasks along it.
        /// </summary>
        private static void Polka(GameObject go, Transform vis, Bounds b)
        {
            int pots = 0;
            // Only direct children are counted, by the Pot_ name prefix; any match returns with
            // the Apply container left empty.
            foreach (Transform ch in go.transform)
            {
                if (ch.name.StartsWith("Pot_", StringComparison.Ordinal))
                {
                    pots++;
                }
            }
            if (pots > 0)
            {
                return;
            }

            // Bez własnych naczyń półka dostaje 5 flakonów.
            float span = b.size.x;
            for (int i = 0; i < 5; i++)
            {
                // (i * 7) % 3 gives 0, 1, 2, 0, 1 for i = 0..4, so the radii are 0.11, 0.14, 0.17,
                // 0.11 and 0.14.
                float r = 0.11f + 0.03f * ((i * 7) % 3);
                Transform fl = Part(vis, "Flakon",
                    Lathe(MagiaRunWyglad952Rules.FlaskProfile(r), 12, false, 1), Glass());
                // x runs at 15%, 32.5%, 50%, 67.5% and 85% of the width; even flasks stand on the
                // top, odd ones at mid-height.
                fl.localPosition = new Vector3(
                    b.min.x + span * (0.15f + 0.175f * i),
                    i % 2 == 0 ? b.max.y : b.center.y,
                    b.center.z);
            }
            MagiaRunicznaPlugin.Log?.LogInfo(
                "Wygląd 952: Półka: brak piece_pot1..3 — 5 własnych flakonów");
        }

        /// <summary>
        /// Przyciemnia materiały części z gry, z pominięciem płomieni
        /// i cząsteczek.
        /// </summary>
        private static void DarkenVanilla(GameObject go)
        {
            // Flames are skipped both by the renderer's object name and by each material's name,
            // and particle renderers are skipped too.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer
                    || MagiaRunWyglad952Rules.IsFlame(r.gameObject.name))
                {
                    continue;
                }
                Material[] mats = r.materials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null || !m.HasProperty("_Color")
                        || MagiaRunWyglad952Rules.IsFlame(m.name))
                    {
                        continue;
                    }
                    Color col = m.GetColor("_Color");
                    // Darken works on the three colour channels only; the original alpha is put
                    // back unchanged.
                    float[] d = MagiaRunWyglad952Rules.Darken(col.r, col.g, col.b);
                    m.SetColor("_Color", new Color(d[0], d[1], d[2], col.a));
                    changed = true;
                }
                // The array is assigned back only when at least one material changed.
                if (changed)
                {
                    r.materials = mats;
                }
            }
        }

        /// <summary>
        /// Światła prefabu (poza dodanymi przez AddLight) przesuwa w stronę
        /// fioletu i lekko przygasza.
        /// </summary>
        private static void VioletLights(GameObject go)
        {
            // Each prefab light moves 70% of the way to the violet colour and drops to 85%
            // intensity, so intensity 1 becomes 0.85.
            Color target = C(MagiaRunWyglad952Rules.LightViolet);
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                // Lights from AddLight are recognised only by this exact object name, so renaming
                // one in AddLight would tint it too.
                if (l == null || l.gameObject.name == "MR952_Swiatlo")
                {
                    continue;
                }
                l.color = Color.Lerp(l.color, target, 0.7f);
                l.intensity *= 0.85f;
            }
        }

        /// <summary>
        /// Creates a shadowless violet point light on a child 5 cm above t; the child name is the
        /// marker VioletLights relies on.
        /// </summary>
        internal static void AddLight(Transform t, float range, float intensity)
        {
            GameObject go = new GameObject("MR952_Swiatlo");
            go.transform.SetParent(t, false);
            go.transform.localPosition = new Vector3(0f, 0.05f, 0f);
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = range;
            l.intensity = intensity;
            l.color = C(MagiaRunWyglad952Rules.LightViolet);
            l.shadows = LightShadows.None;
        }

        /// <summary>
        /// Recursive, so every descendant of t takes the layer, however deep.
        /// </summary>
        internal static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            foreach (Transform c in t)
            {
                SetLayer(c, layer);
            }
        }

        /// <summary>
        /// MeshFilter+MeshRenderer w nowym obiekcie MR952_*.
        /// </summary>
        internal static Transform Part(Transform parent, string name, Mesh mesh, Material mat)
        {
            // Parts use shared mesh and material, so all pieces reuse the cached materials;
            // position stays at the origin for the caller to set.
            GameObject go = new GameObject("MR952_" + name);
            go.transform.SetParent(parent, false);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return go.transform;
        }

        // ------------------------------------------------------------
        // Materiały — baza z materiału części z gry
        // ------------------------------------------------------------

        private static Material s_band, s_graphite, s_gold, s_glass, s_base, s_plain;
        /// <summary>
        /// Textures are cached once per process; s_bandTex and s_bandEm are always filled together
        /// by PaintBand.
        /// </summary>
        private static Texture2D s_bandTex, s_bandEm, s_graphTex, s_goldTex;
        /// <summary>
        /// Makes Textured log only the first material it builds.
        /// </summary>
        private static bool s_loggedMat;
        /// <summary>
        /// Names where the base material came from; "?" until BaseMat has run, and it is shown in
        /// the Apply log.
        /// </summary>
        private static string s_baseFrom = "?";

        /// <summary>
        /// Walks the listed wooden prefabs in order and takes the first MeshRenderer whose shared
        /// material uses Custom/Piece, has a main texture and passes IsBadVanilla; a null result is
        /// not cached, so later calls search again.
        /// </summary>
        private static Material BaseMat()
        {
            if (s_base != null)
            {
                return s_base;
            }
            string[] names = {
                "woodwall", "wood_wall_half", "wood_floor",
                "wood_beam", "wood_door", "piece_chest_wood" };
            foreach (string n in names)
            {
                GameObject pf = null;
                // A prefab lookup that throws is logged and that name is skipped.
                try { pf = PrefabManager.Instance.GetPrefab(n); }
                catch (Exception ex) { MagiaLog.Site("MagiaRunWyglad952.Base", ex); }
                if (pf == null)
                {
                    continue;
                }
                MeshRenderer[] rs = pf.GetComponentsInChildren<MeshRenderer>(true);
                foreach (MeshRenderer r in rs)
                {
                    Material m = r != null ? r.sharedMaterial : null;
                    if (m == null || m.shader == null || m.shader.name != "Custom/Piece"
                        || m.mainTexture == null || MagiaShader949.IsBadVanilla(m))
                    {
                        continue;
                    }
                    s_base = m;
                    s_baseFrom = n + " (Custom/Piece)";
                    return s_base;
                }
            }
            // No usable base was found, so Textured falls back to MagiaShader949.NewLit.
            s_baseFrom = "VertexLit";
            return null;
        }

        /// <summary>
        /// Kopia materiału z gry (Custom/Piece) z naszą teksturą jako
        /// _MainTex, bez map wypukłości, połysku i okluzji; bez bazy
        /// — materiał z MagiaShader949.NewLit.
        /// </summary>
        internal static Material Textured(Texture2D tex, Texture2D em,
            Color emCol, string who)
        {
            Material src = BaseMat();
            Material m;
            bool neutralColor;
            if (src != null)
            {
                // A new Material copies the source's shader and settings, so editing it leaves the
                // game's material untouched.
                m = new Material(src) { name = "MR952_" + who };
                // The detail maps are cleared so the painted texture is not shaded by the wood's
                // bumps, gloss or occlusion; the keyword is turned off so the shader stops using
                // the removed normal map.
                foreach (string p in new[] { "_BumpMap", "_MetallicGlossMap",
                    "_SpecGlossMap", "_OcclusionMap" })
                {
                    if (m.HasProperty(p))
                    {
                        m.SetTexture(p, null);
                    }
                }
                m.DisableKeyword("_NORMALMAP");
            }
            else
            {
                m = MagiaShader949.NewLit(Color.white, "952_" + who);
            }
            // Scale 1 and offset 0 reset any tiling inherited from the copied wood material.
            m.mainTexture = tex;
            m.mainTextureScale = Vector2.one;
            m.mainTextureOffset = Vector2.zero;
            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", Color.white);
            }
            if (m.HasProperty("_Glossiness"))
            {
                m.SetFloat("_Glossiness", 0.25f);
            }
            if (m.HasProperty("_Metallic"))
            {
                m.SetFloat("_Metallic", 0.15f);
            }
            // When a mask texture is given and supported, emission is limited to its white pixels,
            // so the colour can be used at full strength.
            neutralColor = em != null && m.HasProperty("_EmissionMap");
            if (neutralColor)
            {
                m.SetTexture("_EmissionMap", em);
            }
            if (emCol.maxColorComponent > 0f && MagiaShader949.HasEmission(m))
            {
                // Without a mask the colour is scaled so its strongest channel is 0.06, e.g. (1,
                // 0.8, 0.2) becomes (0.06, 0.048, 0.012); this keeps an unmasked glow faint.
                MagiaShader949.SetEmission(m, neutralColor ? emCol
                    : emCol * (0.06f / Mathf.Max(0.001f, emCol.maxColorComponent)));
            }
            else if (m.HasProperty("_EmissionColor"))
            {
                // Black emission means materials with no emission colour do not glow.
                m.SetColor("_EmissionColor", Color.black);
            }
            if (!s_loggedMat)
            {
                s_loggedMat = true;
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Wygląd 952: materiał " + (m.shader != null ? m.shader.name : "?")
                    + " z " + s_baseFrom + ", mapa emisji: "
                    + (neutralColor ? "tak" : "nie"));
            }
            return m;
        }

        /// <summary>
        /// The rune band material pairs the painted band with its emission mask, so only the gold
        /// runes glow.
        /// </summary>
        internal static Material Band()
        {
            return s_band != null
                ? s_band
                : (s_band = Textured(BandTex(), BandEm(),
                    C(MagiaRunWyglad952Rules.GoldEmission), "opaska"));
        }

        /// <summary>
        /// Graphite carries no emission colour, so Textured sets its emission to black where the
        /// shader has one.
        /// </summary>
        internal static Material Graphite()
        {
            return s_graphite != null
                ? s_graphite
                : (s_graphite = Textured(GraphTex(), null, Color.black, "grafit"));
        }

        /// <summary>
        /// With no mask, Textured rescales this colour so its strongest channel is 0.06.
        /// </summary>
        internal static Material Gold()
        {
            return s_gold != null
                ? s_gold
                : (s_gold = Textured(GoldTex(), null, C(MagiaRunWyglad952Rules.GoldEmission) * 0.4f, "zloto"));
        }

        /// <summary>
        /// Glass is built with NewGlassLit rather than Textured, so it never copies the wood base
        /// material.
        /// </summary>
        internal static Material Glass()
        {
            if (s_glass != null)
            {
                return s_glass;
            }
            s_glass = MagiaShader949.NewGlassLit(
                C(MagiaRunWyglad952Rules.Glass), "952_szklo");
            MagiaShader949.SetEmission(s_glass,
                C(MagiaRunWyglad952Rules.GlassEmission));
            return s_glass;
        }

        // -------------------- obrazy runiczne --------------------

        private static Texture2D BandTex()
        {
            // Either accessor triggers PaintBand, which builds both textures at once.
            if (s_bandTex == null)
            {
                PaintBand();
            }
            return s_bandTex;
        }

        private static Texture2D BandEm()
        {
            if (s_bandEm == null)
            {
                PaintBand();
            }
            return s_bandEm;
        }

        private static void PaintBand()
        {
            // An 8:1 strip, 512 × 64, filled row by row with index y * w + x.
            const int w = 512;
            const int h = 64;
            Color32[] px = new Color32[w * h];
            Color32[] em = new Color32[w * h];
            Color ink = C(MagiaRunWyglad952Rules.Graphite);
            Color gold = C(MagiaRunWyglad952Rules.Gold);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    bool g = MagiaRunWyglad952Rules.BandGold(x, y);
                    float n = MagiaRunWyglad952Rules.Noise(x, y);
                    // Gold pixels keep 92–100% of the gold colour depending on noise, while ink
                    // pixels are scaled fully by noise; alpha is forced to 1.
                    Color c = g
                        ? gold * (0.92f + 0.08f * n)
                        : ink * n;
                    // The Color is converted to Color32, so channels are rounded to 0–255.
                    px[y * w + x] = (Color)new Color(c.r, c.g, c.b, 1f);
                    // Maska emisji: świecą tylko złote runy.
                    em[y * w + x] = g
                        ? new Color32(255, 255, 255, 255)
                        : new Color32(0, 0, 0, 255);
                }
            }
            s_bandTex = Tex(px, w, h, "MR952_opaska");
            s_bandEm = Tex(em, w, h, "MR952_opaska_em");
        }

        /// <summary>
        /// A 64 × 64 graphite tile sampling the noise at (3x, 5y), which stretches the grain
        /// differently along each axis.
        /// </summary>
        internal static Texture2D GraphTex()
        {
            if (s_graphTex != null)
            {
                return s_graphTex;
            }
            const int n = 64;
            Color32[] px = new Color32[n * n];
            Color c0 = C(MagiaRunWyglad952Rules.Graphite);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    Color c = c0 * MagiaRunWyglad952Rules.Noise(x * 3, y * 5);
                    px[y * n + x] = (Color)new Color(c.r, c.g, c.b, 1f);
                }
            }
            return s_graphTex = Tex(px, n, n, "MR952_grafit");
        }

        /// <summary>
        /// A 32 × 32 gold tile whose brightness varies only between 90% and 100%.
        /// </summary>
        private static Texture2D GoldTex()
        {
            if (s_goldTex != null)
            {
                return s_goldTex;
            }
            const int n = 32;
            Color32[] px = new Color32[n * n];
            Color c0 = C(MagiaRunWyglad952Rules.Gold);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    Color c = c0 * (0.9f + 0.1f * MagiaRunWyglad952Rules.Noise(x, y));
                    px[y * n + x] = (Color)new Color(c.r, c.g, c.b, 1f);
                }
            }
            return s_goldTex = Tex(px, n, n, "MR952_zloto");
        }

        /// <summary>
        /// Builds an sRGB texture with mipmaps and repeat wrapping; Apply(true, true) generates the
        /// mips and makes the texture unreadable, so its pixels cannot be changed afterwards.
        /// </summary>
        internal static Texture2D Tex(Color32[] px, int w, int h, string name)
        {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, true, false)
            {
                name = name
            };
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.anisoLevel = 4;
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        // ------------------------------------------------------------
        // Siatki — toczone z profilu i fasetowane
        // ------------------------------------------------------------

        internal static Mesh Lathe(float[] prof, int sides, bool flatCapsIgnored, int repeats = 1)
        {
            // An invalid profile is swapped for a small plinth profile, so a mesh is still
            // produced.
            if (!MagiaRunWyglad952Rules.ProfileValid(prof))
            {
                prof = MagiaRunWyglad952Rules.PlinthProfile(0.1f, 0.05f);
            }
            // Tangents are computed because these meshes carry the repeating rune texture on
            // Custom/Piece copies.
            return ToMesh(MagiaGeom953Rules.Lathe(prof, sides, repeats), "MR952_toczone", true);
        }

        /// <summary>
        /// The flat arrays hold three floats per position and normal and two per UV; Count is the
        /// number of vertices, and all triangles go into submesh 0.
        /// </summary>
        internal static Mesh ToMesh(MagiaGeom953Rules.Data d, string name, bool tangents)
        {
            int n = d.Count;
            System.Collections.Generic.List<Vector3> v = new System.Collections.Generic.List<Vector3>(n);
            System.Collections.Generic.List<Vector3> nm = new System.Collections.Generic.List<Vector3>(n);
            System.Collections.Generic.List<Vector2> uv = new System.Collections.Generic.List<Vector2>(n);
            for (int i = 0; i < n; i++)
            {
                v.Add(new Vector3(d.V[i * 3], d.V[i * 3 + 1], d.V[i * 3 + 2]));
                nm.Add(new Vector3(d.N[i * 3], d.N[i * 3 + 1], d.N[i * 3 + 2]));
                uv.Add(new Vector2(d.UV[i * 2], d.UV[i * 2 + 1]));
            }
            Mesh m = new Mesh { name = name };
            // Vertices are set before triangles because the triangle indices must point at
            // existing vertices.
            m.SetVertices(v);
            m.SetNormals(nm);
            m.SetUVs(0, uv);
            m.SetTriangles(d.T, 0);
            m.RecalculateBounds();
            if (tangents)
            {
                m.RecalculateTangents();
            }
            return m;
        }

        /// <summary>
        /// Płaskie ściany — toczona siatka rozbita na osobne trójkąty,
        /// każdy z własną normalną liczoną przez Cross.
        /// </summary>
        internal static Mesh Facet(float[] prof, int sides)
        {
            // Each triangle gets its own three vertices, so the new mesh has as many vertices as
            // triangle indices, and each face has one normal.
            Mesh ring = Lathe(prof, sides, false);
            Vector3[] v = ring.vertices;
            int[] t = ring.triangles;
            Vector2[] uv = ring.uv;
            Vector3[] verts = new Vector3[t.Length];
            Vector3[] norms = new Vector3[t.Length];
            Vector2[] uvs = new Vector2[t.Length];
            int[] tris = new int[t.Length];
            for (int i = 0; i < t.Length; i += 3)
            {
                Vector3 a = v[t[i]];
                Vector3 b = v[t[i + 1]];
                Vector3 c = v[t[i + 2]];
                // The normal's direction follows the triangle's winding from the lathe mesh.
                Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                for (int k = 0; k < 3; k++)
                {
                    verts[i + k] = v[t[i + k]];
                    norms[i + k] = n;
                    uvs[i + k] = uv[t[i + k]];
                    tris[i + k] = i + k;
                }
            }
            Mesh m = new Mesh
            {
                name = "MR952_krysztal",
                vertices = verts,
                normals = norms,
                uv = uvs,
                triangles = tris
            };
            m.RecalculateBounds();
            // The temporary lathe mesh is destroyed once its data has been copied; Destroy takes
            // effect at the end of the frame.
            UnityEngine.Object.Destroy(ring);
            return m;
        }

        /// <summary>
        /// Box meshes skip tangent calculation, unlike lathe meshes.
        /// </summary>
        internal static Mesh BoxMesh(float sx, float sy, float sz, int repeats)
        {
            return ToMesh(MagiaGeom953Rules.Box(sx, sy, sz, repeats), "MR952_belka", false);
        }
    }
}
