/*
 * Builds recoloured icon sprites for star ore and star bar from the game's own item icons. Ore and
 * Bar pick a list of base item names and the ore or bar tint rule. Make walks that list and uses
 * the first base whose icon texture is readable. It passes every pixel through
 * MagiaStarMetalIcon4163Rules and wraps the result in a new texture and sprite. Source is reset on
 * each call and then records what happened.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Ikony gwiezdnej rudy i sztabki: ikona z gry (ruda: CopperOre i dalsze z listy, sztabka:
    /// Iron i dalsze) przebarwiona regułami 4163 — fiolet z różową żyłą, sztabka z pasem.
    /// <see cref="Source"/> mówi, skąd wzięła się ostatnia ikona.
    /// </summary>
    internal static class MagiaStarMetalIcon
    {
        /// <summary>
        /// On success this holds the base used and the object's name, with no base readable it
        /// lists the tried bases, and on error it holds the exception type name.
        /// </summary>
        internal static string Source;

        internal static Sprite Ore(GameObject go) { return Make(MagiaStarMetalIcon4163Rules.OreIconBases, true, go); }

        internal static Sprite Bar(GameObject go) { return Make(MagiaStarMetalIcon4163Rules.BarIconBases, false, go); }

        static Sprite Make(string[] bases, bool ore, GameObject go)
        {
            Source = null;
            try
            {
                foreach (string b in bases)
                {
                    Texture2D src = VanillaIcon(b);
                    // GetPixels needs a CPU-readable texture, so unreadable or missing icons are
                    // skipped rather than allowed to throw.
                    if (src == null || !src.isReadable) continue;
                    int w = src.width, h = src.height;
                    Color[] px = src.GetPixels();
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                        {
                            int i = y * w + x;
                            Color c = px[i];
                            float r, g, bl;
                            // The bar rule also gets the row's height fraction y / (h - 1), from 0
                            // at the bottom row to 1 at the top. For h = 64, row 32 gives about
                            // 0.508, and a one-row texture gets 0.5.
                            if (ore) MagiaStarMetalIcon4163Rules.TintOre(c.r, c.g, c.b, c.a, out r, out g, out bl);
                            else MagiaStarMetalIcon4163Rules.TintBar(c.r, c.g, c.b, c.a, h > 1 ? y / (float)(h - 1) : 0.5f, out r, out g, out bl);
                            // Alpha is copied from the source pixel, since the rules return colour
                            // only.
                            px[i] = new Color(r, g, bl, c.a);
                        }
                    var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = (ore ? "MR_GwiezdnaRuda_Ikona" : "MR_GwiezdnaSztaba_Ikona") };
                    t.SetPixels(px);
                    t.Apply(false);
                    Source = "ikona gry " + b + (go != null ? " → " + go.name : "");
                    // The first usable base ends the loop, so later bases are never read.
                    return Sprite.Create(t, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f));
                }
                Source = "brak czytelnej ikony gry (" + string.Join(", ", bases) + ")";
            }
            catch (Exception ex) { MagiaLog.Site("StarMetalIcon.Make", ex); Source = "błąd: " + ex.GetType().Name; }
            // Null is returned when no base was readable or an exception was caught.
            return null;
        }

        static Texture2D VanillaIcon(string prefab)
        {
            // Yields null while ObjectDB is absent, or when the prefab, its ItemDrop or its icons
            // are missing. Only the first icon is used.
            GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop d = p != null ? p.GetComponent<ItemDrop>() : null;
            Sprite[] icons = d != null && d.m_itemData != null && d.m_itemData.m_shared != null ? d.m_itemData.m_shared.m_icons : null;
            return icons != null && icons.Length > 0 && icons[0] != null ? icons[0].texture : null;
        }
    }
}
