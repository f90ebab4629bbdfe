/*
 * Supplies the textures for the altar flight bar and its panel. Each texture is looked up by file
 * name under a shared prefix and cached after its first successful load. Frame and Fill turn a bar
 * state into the matching icon frame and fill strip, so callers pick art by state rather than by
 * file.
 */
using UnityEngine;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    internal static class MagiaAltarLotAssets
    {
        private const string Pref = "MagiaRuniczna.Oltarz.";
        /// <summary>
        /// Keyed by the bare file name, not the prefixed one. Only non-null loads are stored, so a
        /// texture that fails to load is requested again on every access.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> s_cache = new Dictionary<string, Texture2D>(16);

        /// <summary>
        /// Every property read goes through Tex, so repeated reads hit the cache instead of loading
        /// the texture again.
        /// </summary>
        internal static Texture2D LotPusty { get { return Tex("pasek_ikona_lot_pusty.png"); } }
        internal static Texture2D KrukFiolet { get { return Tex("pasek_ikona_kruk_fiolet.png"); } }
        internal static Texture2D BlyskawicaZloty { get { return Tex("pasek_ikona_blyskawica_zloty.png"); } }
        internal static Texture2D UpadekCzerwony { get { return Tex("pasek_ikona_upadek_czerwony.png"); } }

        internal static Texture2D PasekPusty { get { return Tex("pasek_pusty.png"); } }
        internal static Texture2D PasekFiolet { get { return Tex("pasek_fiolet.png"); } }
        internal static Texture2D PasekZloty { get { return Tex("pasek_zloty.png"); } }
        internal static Texture2D PasekCzerwony { get { return Tex("pasek_czerwony.png"); } }

        internal static Texture2D SlotKwadrat { get { return Tex("slot_kwadrat.png"); } }
        internal static Texture2D KotwicaZwykla { get { return Tex("kotwica_zwykla.png"); } }
        internal static Texture2D KotwicaAktywna { get { return Tex("kotwica_aktywna.png"); } }
        internal static Texture2D PanelRama { get { return Tex("panel_rama.png"); } }
        internal static Texture2D KulaOkrag { get { return Tex("kula_okrag.png"); } }
        internal static Texture2D PrzyciskPasek { get { return Tex("przycisk_pasek.png"); } }

        /// <summary>
        /// Ready, and any value outside the enum, falls through to the empty flight icon.
        /// </summary>
        internal static Texture2D Frame(MagiaAltarLotBarRules.State st)
        {
            switch (st)
            {
                case MagiaAltarLotBarRules.State.Flying: return KrukFiolet;
                case MagiaAltarLotBarRules.State.Boost: return BlyskawicaZloty;
                case MagiaAltarLotBarRules.State.Low: return UpadekCzerwony;
                default: return LotPusty;
            }
        }

        /// <summary>
        /// Flying and Ready share the violet strip; only Boost and Low change the fill colour.
        /// </summary>
        internal static Texture2D Fill(MagiaAltarLotBarRules.State st)
        {
            switch (st)
            {
                case MagiaAltarLotBarRules.State.Boost: return PasekZloty;
                case MagiaAltarLotBarRules.State.Low: return PasekCzerwony;
                default: return PasekFiolet;
            }
        }

        private static Texture2D Tex(string file)
        {
            Texture2D t;
            // The null test also catches an entry whose Unity object was destroyed, because
            // Unity's == reports destroyed objects as null. Such an entry is loaded again and
            // overwritten.
            if (s_cache.TryGetValue(file, out t) && t != null) return t;
            t = MagiaPillar.LoadTexture(Pref + file, false, false, true);
            if (t != null) s_cache[file] = t;
            return t;
        }
    }
}
