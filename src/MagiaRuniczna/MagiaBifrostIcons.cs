/*
 * Lazily turns three embedded images into sprites whose pivot is centred and whose rect covers the
 * whole texture. Each sprite is cached in its own static field after the first successful load.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Ikony Bifrost (PNG → Sprite, ładowane raz):
    /// <see cref="Ring"/>, <see cref="Pedestal"/> i <see cref="Heart"/>.
    /// </summary>
    internal static class MagiaBifrostIcons
    {
        internal const string RingRes = "MagiaRuniczna.Bifrost.ikona.png";
        internal const string PedestalRes = "MagiaRuniczna.Bifrost.piedestal.ikona.png";
        internal const string HeartRes = "MagiaRuniczna.Bifrost.serce.ikona.png";
        private static Sprite s_ring;
        private static Sprite s_ped;
        private static Sprite s_heart;

        /// <summary>
        /// A null result is not cached, so every later call retries the load until it succeeds.
        /// </summary>
        internal static Sprite Ring() => s_ring ?? (s_ring = Load(RingRes));
        internal static Sprite Pedestal() => s_ped ?? (s_ped = Load(PedestalRes));
        internal static Sprite Heart() => s_heart ?? (s_heart = Load(HeartRes));

        /// <summary>
        /// Exceptions from texture loading or sprite creation are logged under a key that includes
        /// the resource name and returned as null, so callers only get a sprite or null.
        /// </summary>
        private static Sprite Load(string res)
        {
            try
            {
                var t = MagiaPillar.LoadTexture(res, false, true, false);
                if (t == null) return null;
                return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.Ikona." + res, ex); return null; }
        }
    }
}
