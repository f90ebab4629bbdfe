/*
 * Holds Raidho's colours and its glyph as line segments in 0–1 coordinates. The glyph texture and
 * the item model both come from shared rune code, and BuildItem passes the level and a white tint
 * through.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using MagiaRuniczna;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfRaidho;

internal static class RuneVisual
{
    /// <summary>
    /// Alpha sets the layering: the sphere is half transparent at 0.55, the halo nearly invisible
    /// at 0.08, and the glyph mostly opaque at 0.85.
    /// </summary>
    internal static readonly Color SphereColor = new Color(0.72f, 0.48f, 0.22f, 0.55f);
    internal static readonly Color HaloColor = new Color(0.55f, 0.32f, 0.12f, 0.08f);
    internal static readonly Color GlyphColor = new Color(0.95f, 0.72f, 0.35f, 0.85f);

    // Odcień pierścienia Raidho.
    internal static readonly Color RingColor = new Color(0.85f, 0.55f, 0.22f, 1f); // bursztyn

    internal static Texture2D GlyphTexture()
    {
        return MagiaRuniczna.MagiaRuneDisplay.GlyphTexture(MagiaRuniczna.MagiaRuneId.Raidho);
    }

    // Raidho (Elder Futhark): pionowy trzon + łuk po prawej + ukośna noga.
    internal static readonly Vector2[] Stem = {
        new Vector2(0.32f, 0.90f), new Vector2(0.32f, 0.10f)
    };
    internal static readonly Vector2[] BowTop = {
        new Vector2(0.32f, 0.90f), new Vector2(0.68f, 0.90f)
    };
    /// <summary>
    /// Each bow segment starts where the previous one ends, running from the stem top at (0.32,
    /// 0.90) round to (0.32, 0.52) on the stem, so moving one point means changing two arrays.
    /// </summary>
    internal static readonly Vector2[] BowUR = {
        new Vector2(0.68f, 0.90f), new Vector2(0.80f, 0.72f)
    };
    internal static readonly Vector2[] BowLR = {
        new Vector2(0.80f, 0.72f), new Vector2(0.68f, 0.52f)
    };
    internal static readonly Vector2[] BowClose = {
        new Vector2(0.68f, 0.52f), new Vector2(0.32f, 0.52f)
    };
    /// <summary>
    /// The leg starts at x 0.46 on the bow's closing segment, not on the stem.
    /// </summary>
    internal static readonly Vector2[] Leg = {
        new Vector2(0.46f, 0.52f), new Vector2(0.80f, 0.12f)
    };

    /// <summary>Wygląd runy jako przedmiotu — wspólny wygląd run z glifem Raidho.</summary>
    public static RuneItemOrb BuildItem(Transform parent, float size, string name = "RuneItem", int level = 1)
        => SharedRuneItemVisual.Build(parent, size, GlyphTexture(), Color.white, name, level);
}
