/*
 * Holds the player's rune colour choices and turns them into Unity colours and brightness factors.
 * Bind creates the config entries. Until it runs, every getter returns the same defaults the
 * entries would have. A colour number runs from 0 to 10, where 0 means no chosen colour. Numbers
 * are clamped through MagiaRuneColorRules both when read and when stored. The local player's
 * number comes from config, and SyncOwn copies it into the player's ZDO under ZPlayer. PlayerNo
 * reads that ZDO value back for other players. Store writes a value and makes sure the config file
 * on disk follows.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaRuneColor
    {
        /// <summary>
        /// ZDO key under which a player's colour number is published for other clients to read.
        /// </summary>
        internal const string ZPlayer = "mr_kolor_run";
        internal const string ZGlyph = "mr_gl_c", ZTriangle = "mr_tri_c", ZPillar = "mr_slup_kolor", ZGebo = "gebo_kolor";
        /// <summary>
        /// These stay null until Bind runs, so every reader below checks for null first.
        /// </summary>
        internal static ConfigEntry<int> Own, Pillar;
        internal static ConfigEntry<float> MarkBrightCfg, MarkLightCfg, RestCfg, TrailCoreCfg;
        internal static ConfigEntry<bool> HoverSoftCfg, ExactCfg;

        internal static void Bind(ConfigFile cfg)
        {
            // AcceptableValueRange limits the stored value to 0..10 at the config level, which
            // matches MagiaRuneColorRules.Count.
            Own = cfg.Bind("1 - Grimuar", "KolorRunV1", 0, new ConfigDescription(
                "0.40.152: kolor run rysowanych z Altem (0 = jak dotąd, 1–10 = czerwony, pomarańczowy, żółty, zielony, cyjan, indygo, fiolet, magenta, biały, szary). Ustawia się w Księdze, zakładka Runy; lokalny dla gracza.",
                new AcceptableValueRange<int>(0, 10)));
            Pillar = cfg.Bind("1 - Grimuar", "KolorSlupaV1", 0, new ConfigDescription(
                "0.40.152: osobny kolor dla słupa runicznego (0 = jak dotąd, 1–10 jak w KolorRunV1). Ustawia się w panelu słupa; nowy słup dostaje ostatnio wybrany.",
                new AcceptableValueRange<int>(0, 10)));
            MarkBrightCfg = cfg.Bind("1 - Grimuar", "KolorNajechanieBielenieV1", 0.12f, new ConfigDescription(
                "0.40.152, liczba do zatwierdzenia: po najechaniu znak w wybranym kolorze idzie o tyle (0–1) w stronę bieli. Biały i szary nie bieleją.",
                new AcceptableValueRange<float>(0f, 1f)));
            MarkLightCfg = cfg.Bind("1 - Grimuar", "KolorNajechanieSwiatloV1", 1.2f, new ConfigDescription(
                "0.40.152, liczba do zatwierdzenia: mnożnik światła znaku w wybranym kolorze po najechaniu.",
                new AcceptableValueRange<float>(1.0f, 3.0f)));
            RestCfg = cfg.Bind("1 - Grimuar", "KolorSpoczynekV1", 0.62f, new ConfigDescription(
                "0.40.152, liczba do zatwierdzenia: jasność znaku w wybranym kolorze bez najechania (0,3–1; dotąd 0,72).",
                new AcceptableValueRange<float>(0.3f, 1.0f)));
            HoverSoftCfg = cfg.Bind("1 - Grimuar", "HoverZnakJasnoscV1", true, new ConfigDescription(
                "0.40.218: znak kształtu po najechaniu celownikiem jest tylko lekko jaśniejszy od zwykłego (linia i światło najwyżej ×1,3 spoczynku, linie ×1,25, bielenie ×0,35). Fałsz = dawne, mocniejsze podświetlenie. Tylko wygląd, lokalny dla gracza."));
            ExactCfg = cfg.Bind("1 - Grimuar", "ZnakiBarwaDokladnaV1", true, new ConfigDescription(
                "0.40.274: znaki kształtu w świecie (koło, kwadrat, pentagram) mają dokładnie barwę wybraną w Księdze: pełna nieprzezroczystość linii i bez bielenia po najechaniu (światło bez zmian). Fałsz = dawny wygląd (spoczynek 62%, bielenie). Tylko wygląd, lokalny dla gracza; kolor znaku dla innych graczy i gościa idzie jak dotąd w ZDO znaku."));
            TrailCoreCfg = cfg.Bind("1 - Grimuar", "KolorSladRdzenV1", 0.30f, new ConfigDescription(
                "0.40.152, liczba do zatwierdzenia: o ile (0–1) środek śladu na ekranie jest wybielony w wybranym kolorze (dotąd 0,6).",
                new AcceptableValueRange<float>(0f, 1f)));
        }

        internal static int LocalNo
        {
            get { return Own == null ? 0 : MagiaRuneColorRules.Clamp(Own.Value); }
        }

        internal static int PillarNo
        {
            get { return Pillar == null ? 0 : MagiaRuneColorRules.Clamp(Pillar.Value); }
        }

        internal static void SetLocal(int n) { Store(Own, n); }
        internal static void SetPillar(int n) { Store(Pillar, n); }

        /// <summary>
        /// Clamps before writing, so Store(e, 99) stores 10. The return value is true when the
        /// entry ends up holding that clamped value, and false when the entry is null.
        /// </summary>
        internal static bool Store(ConfigEntry<int> e, int n)
        {
            if (e == null) return false;
            int v = MagiaRuneColorRules.Clamp(n);
            e.Value = v;
            try
            {
                ConfigFile f = e.ConfigFile;
                // When SaveOnConfigSet is true, BepInEx already writes the file on set, so an
                // explicit Save is only needed when it is off.
                if (f != null && !f.SaveOnConfigSet) f.Save();
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaRuneColor.Store", ex); }
            return e.Value == v;
        }

        /// <summary>
        /// Alpha is always 1. Number 0 yields white because Rgb returns 1,1,1 for it.
        /// </summary>
        internal static Color Of(int n)
        {
            float r, g, b;
            MagiaRuneColorRules.Rgb(n, out r, out g, out b);
            return new Color(r, g, b, 1f);
        }

        /// <summary>
        /// Number 0 and out-of-range numbers give the fallback. For example, Resolve(99, red)
        /// returns red, while Resolve(3, red) returns Of(3).
        /// </summary>
        internal static Color Resolve(int n, Color fallback)
        {
            return n > 0 && MagiaRuneColorRules.Valid(n) ? Of(n) : fallback;
        }

        /// <summary>
        /// The local player reads the config directly, since its own ZDO may lag behind. Other
        /// players read the ZDO int. A missing view, an invalid view or an exception gives 0.
        /// </summary>
        internal static int PlayerNo(Player p)
        {
            if (p == null) return 0;
            if (p == Player.m_localPlayer) return LocalNo;
            try
            {
                ZNetView v = p.GetComponent<ZNetView>();
                if (v != null && v.IsValid()) return MagiaRuneColorRules.Clamp(v.GetZDO().GetInt(ZPlayer, 0));
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaRuneColor.PlayerNo", ex); }
            return 0;
        }

        internal static Color ForPlayer(Player p, Color fallback)
        {
            return Resolve(PlayerNo(p), fallback);
        }

        /// <summary>
        /// Earliest unscaled time at which SyncOwn may check the ZDO again.
        /// </summary>
        static float s_syncAt;

        /// <summary>
        /// Throttles itself to one check per second. When the view is invalid or not owned, it
        /// retries after 0.25 s instead. It only writes when the ZDO differs, so unchanged frames
        /// cause no ZDO change.
        /// </summary>
        internal static void SyncOwn(Player p)
        {
            if (p == null || p != Player.m_localPlayer || Time.unscaledTime < s_syncAt) return;
            s_syncAt = Time.unscaledTime + 1f;
            try
            {
                ZNetView v = p.GetComponent<ZNetView>();
                if (v == null || !v.IsValid() || !v.IsOwner())
                {
                    s_syncAt = Time.unscaledTime + 0.25f;
                    return;
                }
                ZDO z = v.GetZDO();
                int n = LocalNo;
                if (z.GetInt(ZPlayer, 0) != n) z.Set(ZPlayer, n);
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaRuneColor.SyncOwn", ex); }
        }

        /// <summary>
        /// Numbers of 0 or below write nothing and leave any existing value under the key
        /// untouched. Numbers above Count are stored as Count.
        /// </summary>
        internal static void Stamp(ZDO z, string key, int n)
        {
            if (z != null && n > 0) z.Set(key, MagiaRuneColorRules.Clamp(n));
        }

        /// <summary>
        /// Both switches read as true when unbound, which matches the defaults given to Bind.
        /// </summary>
        internal static bool HoverSoft { get { return HoverSoftCfg == null || HoverSoftCfg.Value; } }

        internal static bool Exact { get { return ExactCfg == null || ExactCfg.Value; } }

        /// <summary>
        /// Returns 0 for number 0 and for white and grey. Otherwise it returns the config value
        /// clamped to 0..1, which is 0.12 by default.
        /// </summary>
        internal static float MarkBright(int n)
        {
            return MagiaRuneColorRules.Bright(n, MarkBrightCfg != null ? MarkBrightCfg.Value : 0.12f);
        }

        /// <summary>
        /// Returns 1 for a marked sign. Otherwise it returns the rest value clamped to 0.2..1,
        /// which is 0.62 with defaults.
        /// </summary>
        internal static float RestMul(bool marked)
        {
            return MagiaRuneColorRules.RestMul(marked, RestCfg != null ? RestCfg.Value : 0.62f);
        }

        /// <summary>
        /// A marked sign gets the light setting with a floor of 0.5, so the default is 1.2. An
        /// unmarked sign gets the same clamped rest value as RestMul.
        /// </summary>
        internal static float LightMul(bool marked)
        {
            return MagiaRuneColorRules.LightMul(marked, MarkLightCfg != null ? MarkLightCfg.Value : 1.2f, RestCfg != null ? RestCfg.Value : 0.62f);
        }

        internal static float TrailCore
        {
            get { return TrailCoreCfg == null ? 0.30f : TrailCoreCfg.Value; }
        }

        /// <summary>
        /// Self-check that returns false if any condition fails. It also fails if Bind has not run,
        /// because it requires every entry to be non-null. The check on Of(3).r ties the Unity
        /// colour to the third table entry.
        /// </summary>
        internal static bool Smoke()
        {
            bool v = MagiaRuneColorRules.Smoke();
            v &= Resolve(0, Color.red) == Color.red && Resolve(3, Color.red) != Color.red && Resolve(99, Color.red) == Color.red;
            v &= Mathf.Abs(Of(3).r - 0.827451f) < 0.01f && Of(3).a == 1f;
            v &= PlayerNo(null) == 0 && LocalNo >= 0 && LocalNo <= 10 && PillarNo >= 0 && PillarNo <= 10;
            v &= Own != null && Pillar != null && MarkBrightCfg != null && MarkLightCfg != null && RestCfg != null && TrailCoreCfg != null;
            v &= HoverSoftCfg != null && HoverSoftCfg.Definition.Key == "HoverZnakJasnoscV1" && (bool)HoverSoftCfg.DefaultValue;
            v &= ExactCfg != null && ExactCfg.Definition.Key == "ZnakiBarwaDokladnaV1" && (bool)ExactCfg.DefaultValue;
            v &= ZPlayer.Length > 0;
            return v;
        }
    }
}
