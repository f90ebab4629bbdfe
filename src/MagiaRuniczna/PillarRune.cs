/*
 * Holds one definition per rune that can sit in a pillar, in a static table keyed by rune id. For
 * each rune it records radius bounds per level, the ZDO key for the radius, how to stamp a fresh
 * zone's ZDO, how to read and write the eitr poured into a live zone, and the steady upkeep rate.
 * The eitr cost of an upkeep rune grows with the chosen radius, and the radius helpers keep a
 * requested radius inside the level's bounds. Runes with no zone prefab are auras that act only
 * through their Owner or Local callbacks. Order lists every key of All exactly once, in a fixed
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // Jeden wiersz tabeli run słupa.
    internal sealed class PillarRune
    {
        /// <summary>
        /// Key of this entry in All. Build sets it to the same value as the dictionary key.
        /// </summary>
        internal MagiaRuneId Id;
        internal string Prefab;                          // null dla aury
        /// <summary>
        /// Polish description text of the rune's effect. The numbers it quotes are not read by any
        /// code here.
        /// </summary>
        internal string Desc;
        internal Color Color;
        internal bool Timed;                             // Wunjo, Shelter, Light
        /// <summary>
        /// Explicitly false only for Gebo. Every other entry leaves the default, which is also
        /// false.
        /// </summary>
        internal bool Store;
        internal bool Summons;                           // reguła GuardOwner dla Algiza i Dance
        internal bool OrbAtNiche;                        // Światło jest kulą przy niszy, nie polem
        internal float Upkeep;                           // eitr/s przy pełnym promieniu
        /// <summary>
        /// Radius bounds in metres, taking the level. Zone runes ask their own plugin config, and
        /// aura runes use constants or Lv tables. UpkeepFor and ClampRadius both call them on every
        /// use, so a config change takes effect without rebuilding All.
        /// </summary>
        internal Func<int, float> MinR, MaxR;
        /// <summary>
        /// ZDO key holding the zone radius. It is the same key that this entry's Init writes the
        /// radius to. It is null for auras.
        /// </summary>
        internal string ZRadiusKey;
        /// <summary>
        /// Height of the glyph, taken from the rune's plugin config. It is a constant 0 for Light,
        /// Laguz, Ingwaz, Dagaz and Gebo, and it is null for auras.
        /// </summary>
        internal Func<float> GlyphHeight;
        // Zapis świeżej strefy na ZDO
        internal Action<ZDO, int, long, float> Init;
        /// <summary>
        /// Returns the eitr already poured into the live zone's component, or 0 when the component
        /// is missing. Timed runes (Wunjo, Shelter, Light) and all auras leave Read and Write null.
        /// </summary>
        internal Func<GameObject, float> Read;
        /// <summary>
        /// Pushes a pool value into the zone component. Nothing happens when the object lacks that
        /// component.
        /// </summary>
        internal Action<GameObject, float> Write;
        // Górny limit puli
        internal Func<int, float> Cap;

        // Odświeżenie czasowych kręgów
        internal Action<ZDO> Refresh;

        // Stały promień, bez suwaka.
        internal bool FixedRadius;

        /// <summary>
        /// Callback for aura runes, given a MagiaPillarAura.Ctx. Algiz and Dance share GuardOwner,
        /// and Naudiz and Ansuz set both Owner and Local.
        /// </summary>
        internal Action<MagiaPillarAura.Ctx> Owner;
        /// <summary>
        /// Callback taking the pillar piece, the level, a radius and a flag. Eihwaz, Uruz, Raidho,
        /// Ehwaz and Pertho use only this one.
        /// </summary>
        internal Action<MagiaPillarPiece, int, float, bool> Local;

        /// <summary>
        /// Aura detection depends entirely on Prefab being null, so every zone entry must name a
        /// prefab.
        /// </summary>
        internal bool IsAura { get { return Prefab == null; } }

        /// <summary>
        /// Renews a timed circle by backdating its start to 10000 ms before the current time. With
        /// the fixed 60 s duration, the start is therefore always 10 s in the past after a refresh,
        /// however much time had already run.
        /// </summary>
        private static void ExtendTimed(ZDO z, string startKey, string durKey)
        {
            // The subtraction is done on the value from NowMs before the cast to long, so the
            // stored start is whole milliseconds.
            z.Set(startKey, (long)(CircleLifetime.NowMs() - 10000.0));
            // When the key is missing it reads as 0, which differs from 60, so the value gets
            // written. When the stored value is already within 0.01 of 60, no write happens.
            if (Mathf.Abs(z.GetFloat(durKey, 0f) - 60f) > 0.01f) z.Set(durKey, 60f);
        }

        // Środek świecącego znaku: oficjalny _glyph albo dowolny transform wiszący na _mark
        internal static Transform GlyphOf(GameObject zone)
        {
            // Searches for the glyph by reflection, because the zone components come from
            // different rune plugins with no shared type.
            if (zone == null) return null;
            // Components are visited in GetComponents order. For each one, _glyph is tried before
            // _mark, and the first usable hit wins.
            foreach (MonoBehaviour c in zone.GetComponents<MonoBehaviour>())
            {
                if (c == null) continue;
                foreach (string fname in new[] { "_glyph", "_mark" })
                {
                    // Public and private instance fields are both found. Static fields and
                    // properties with these names are not.
                    FieldInfo f = c.GetType().GetField(fname, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (f == null) continue;
                    object v = f.GetValue(c);
                    // The comp != null test uses Unity's overloaded equality, so a destroyed
                    // component is skipped like a missing one. The search then moves on to _mark
                    // or the next component.
                    if (v is Component comp && comp != null) return comp.transform;
                    if (v is GameObject go && go != null) return go.transform;
                }
            }
            // Returns null when no component carries a live _glyph or _mark value of type
            // Component or GameObject.
            return null;
        }

        // Utrzymanie słupa zależy od promienia, minimalny krąg płaci najmniej.
        // MinR i MaxR to oba graniczniki suwaka z configu.
        internal float UpkeepFor(int level, float radius)
        {
            // A zero or negative rate returns 0 before MinR and MaxR are called, which covers
            // Raidho and every entry without an Upkeep.
            if (Upkeep <= 0f) return 0f;
            // The lo + 0.01 floor keeps the divisor positive when MaxR is not above MinR. For
            // Ehwaz (20 and 20), hi becomes 20.01, and radius 20 gives t = 0.
            float lo = MinR(level), hi = Mathf.Max(lo + 0.01f, MaxR(level));
            // Worked example for Thurisaz at level 2: lo = 3 and hi = 8. A radius of 5.5 gives t =
            // 2.5 / 5 = 0.5. Radii outside the bounds clamp to t = 0 or t = 1.
            float t = Mathf.Clamp01((radius - lo) / (hi - lo));
            // Continuing the example with the default UpkeepMinPart of 0.5, Lerp(0.5, 1, 0.5) =
            // 0.75, so the cost is 1.5 × 0.75 = 1.125 eitr/s. With UpkeepMinPart = 1 (Algiz, Dance
            // and the fixed-radius runes), the cost is the flat Upkeep at any radius.
            return Upkeep * Mathf.Lerp(UpkeepMinPart, 1f, t);
        }

        // Promień nowej strefy: zaczyna od minimum configu
        internal float StartRadius(int level) { return ClampRadius(level, Mathf.Max(0.01f, MinR(level))); }

        // Promień w granicach poziomu, FixedRadius daje stałą szerokość
        internal float ClampRadius(int level, float r) { return ClampRadius(level, r, 25f); }

        // cap poniżej 25 ścina górę suwaka, wyższy ją podnosi
        internal float ClampRadius(int level, float r, float cap)
        {
            // Fixed-radius runes ignore r and cap. All of them have MinR equal to MaxR, so the
            // result is that single value.
            if (FixedRadius) return MaxR(level);
            // hi never drops below lo, so the Clamp range below always has lo as its lower end.
            float lo = MinR(level), hi = Mathf.Max(lo, MaxR(level));
            // A zero or negative radius, such as an unset ZDO float, is read as the level maximum
            // instead of being clamped up to the minimum.
            if (r <= 0f) return hi;
            // Example for Mannaz at level 4 (lo = 10, hi = 100): cap 20 clamps to the range 10 to
            // 20, while cap 30 or 25 gives the range 10 to 100. A cap below lo, say 5, becomes lo,
            // which pins the result at 10.
            return Mathf.Clamp(r, lo, cap < 25f ? Mathf.Max(lo, cap) : Mathf.Max(hi, cap));
        }

        /// <summary>
        /// A rune can go into a pillar only if it has an entry in All. Order is not consulted.
        /// </summary>
        internal static bool Socketable(MagiaRuneId id) { return All.ContainsKey(id); }

        /// <summary>
        /// Level tables have five slots, and slot 0 is never read. Levels are clamped to 1–4, so
        /// level 0 reads slot 1 and level 7 reads slot 4.
        /// </summary>
        private static float Lv(float[] t, int l) { return t[Mathf.Clamp(l, 1, 4)]; }

        /// <summary>
        /// Called once, from the static initializer of All. Each entry's MinR and MaxR delegates
        /// defer their config reads until they are called.
        /// </summary>
        private static Dictionary<MagiaRuneId, PillarRune> Build()
        {
            return new Dictionary<MagiaRuneId, PillarRune>
            {
                [MagiaRuneId.Kenaz] = new PillarRune {
                    Id = MagiaRuneId.Kenaz, Prefab = "RuneOfKenaz_Zone",
                    Color = new Color(1f, 0.55f, 0.22f),
                    Desc = "Krąg ognia wokół słupa. Pali i spowalnia wrogów, grzeje w zimnie. Eitr schodzi tylko przy pracy kręgu, jak w zwykłym kręgu Kenaz.",
                    MinR = l => RuneOfKenaz.RuneOfKenazPlugin.RadiusMinFor(),
                    MaxR = l => RuneOfKenaz.RuneOfKenazPlugin.RadiusMaxFor(l),
                    ZRadiusKey = "rok_radius",
                    GlyphHeight = () => RuneOfKenaz.RuneOfKenazPlugin.GlyphHeight.Value,
                    Init = (z, l, pid, r) => {
                        // Kenaz and Tiwaz stamp a birth time from Time.unscaledTime, which counts
                        // seconds. The Jeran and timed entries stamp their start in milliseconds
                        // from CircleLifetime.NowMs instead.
                        z.Set("rok_radius", r); z.Set("rok_level", l); z.Set("rok_dispelled", false);
                        z.Set("rok_born", Time.unscaledTime); z.Set("rok_owner_pid", 0L);
                    },
                    Read = g => { var c = g.GetComponent<RuneOfKenaz.FireZone>(); return c != null ? c.PouredEitr : 0f; },
                    Write = (g, v) => { var c = g.GetComponent<RuneOfKenaz.FireZone>(); if (c != null) c.SetPouredLocal(v); },
                },
                [MagiaRuneId.Tiwaz] = new PillarRune {
                    Id = MagiaRuneId.Tiwaz, Prefab = "RuneOfTiwaz_Zone",
                    Color = new Color(0.72f, 0.42f, 1f),
                    Desc = "Pieczęć wojny wokół słupa. Wróg, który wejdzie, dostaje ciężar, zdarty pancerz i niższe odporności. Eitr jak w zwykłym kręgu Tiwaz.",
                    MinR = l => RuneOfTiwaz.RuneOfTiwazPlugin.RadiusMinFor(),
                    MaxR = l => RuneOfTiwaz.RuneOfTiwazPlugin.RadiusMaxFor(l),
                    ZRadiusKey = "rot_radius",
                    GlyphHeight = () => RuneOfTiwaz.RuneOfTiwazPlugin.GlyphHeight.Value,
                    Init = (z, l, pid, r) => {
                        z.Set("rot_radius", r); z.Set("rot_level", l); z.Set("rot_dispelled", false);
                        z.Set("rot_born", Time.unscaledTime); z.Set("rot_owner_pid", 0L);
                    },
                    Read = g => { var c = g.GetComponent<RuneOfTiwaz.SealZone>(); return c != null ? c.PouredEitr : 0f; },
                    Write = (g, v) => { var c = g.GetComponent<RuneOfTiwaz.SealZone>(); if (c != null) c.SetPouredLocal(v); },
                },
                [MagiaRuneId.Berkano] = new PillarRune {
                    Id = MagiaRuneId.Berkano, Prefab = "RuneOfHealing_Zone",
                    Color = new Color(0.45f, 0.75f, 1f),
                    Desc = "Krąg leczenia wokół słupa. Leczy sojuszników w środku i zdejmuje złe skutki. Eitr schodzi tylko przy leczeniu.",
                    MinR = l => RuneOfHealing.RuneOfHealingPlugin.RadiusMinFor(),
                    MaxR = l => RuneOfHealing.RuneOfHealingPlugin.RadiusMaxFor(l),
                    ZRadiusKey = "roh_radius",
                    GlyphHeight = () => RuneOfHealing.RuneOfHealingPlugin.GlyphHeight.Value,
                    Init = (z, l, pid, r) => {
                        z.Set("roh_radius", r); z.Set("roh_level", l); z.Set("roh_dispelled", false);
                        z.Set("roh_owner_pid", 0L);
                    },
                    Read = g => { var c = g.GetComponent<RuneOfHealing.HealZone>(); return c != null ? c.PouredEitr : 0f; },
                    Write = (g, v) => { var c = g.GetComponent<RuneOfHealing.HealZone>(); if (c != null) c.SetPouredLocal(v); },
                },
                [MagiaRuneId.Jeran] = new PillarRune {
                    Id = MagiaRuneId.Jeran, Prefab = "RuneOfJeran_Zone",
                    Color = new Color(0.45f, 1f, 0.45f),
                    Desc = "Krąg wzrostu wokół słupa. Rośliny w środku rosną szybciej. Eitr schodzi tylko, gdy krąg naprawdę przyspiesza rośliny.",
                    MinR = l => RuneOfJeran.RuneOfJeranPlugin.RadiusBaseFor(l),
                    MaxR = l => RuneOfJeran.RuneOfJeranPlugin.RadiusMaxFor(l),
                    ZRadiusKey = "roj_radius",
                    GlyphHeight = () => RuneOfJeran.RuneOfJeranPlugin.GlyphHeight.Value,
                    Init = (z, l, pid, r) => {
                        // Unlike the timed runes, Jeran gets a duration of 0 and has no Refresh
                        // callback.
                        z.Set("roj_radius", r); z.Set("roj_duration", 0f); // bez limitu
                        z.Set("roj_start_ms", (long)CircleLifetime.NowMs()); z.Set("roj_level", l);
                        z.Set("roj_dispelled", false); z.Set("roj_owner_pid", 0L);
                    },
                    Read = g => { var c = g.GetComponent<RuneOfJeran.GrowthZone>(); return c != null ? c.PouredEitr : 0f; },
                    Write = (g, v) => { var c = g.GetComponent<RuneOfJeran.GrowthZone>(); if (c != null) c.SetPouredLocal(v); },
                },
                [MagiaRuneId.Fehu] = new PillarRune {
                    Id = MagiaRuneId.Fehu, Prefab = "RuneOfFehu_Zone",
                    Color = new Color(1f, 0.8f, 0.3f),
                    Desc = "Krąg pracy wokół słupa. Piece i huta w środku biorą eitr zamiast węgla. Eitr schodzi tylko przy pracy urządzeń.",
                    MinR = l => RuneOfFehu.RuneOfFehuPlugin.RadiusMinFor(l),
                    MaxR = l => RuneOfFehu.RuneOfFehuPlugin.RadiusFor(l),
                    ZRadiusKey = "rof_radius",
                    GlyphHeight = () => RuneOfFehu.RuneOfFehuPlugin.GlyphHeight.Value,
                    Init = (z, l, pid, r) => {
                        z.Set("rof_radius", r); z.Set("rof_level", l); z.Set("rof_dispelled", false);
                        z.Set("rof_owner_pid", 0L);
                    },
                    Read = g => { var c = g.GetComponent<RuneOfFehu.WorkZone>(); return c != null ? c.PouredEitr : 0f; },
                    Write = (g, v) => { var c = g.GetComponent<RuneOfFehu.WorkZone>(); if (c != null) c.SetPouredLocal(v); },
                },
                [MagiaRuneId.Wunjo] = new PillarRune {
                    Id = MagiaRuneId.Wunjo, Prefab = "RuneOfCalming_Circle", Timed = true, Upkeep = 0.5f,
                    Color = new Color(1f, 0.78f, 0.88f),
                    Desc = "Krąg spokoju wokół słupa. Przywołuje i uspokaja jelenie i dziki. Słup płaci stale, więcej przy większym kręgu.",
                    MinR = l => RuneOfCalming.RuneOfCalmingPlugin.RadiusBaseFor(l),
                    MaxR = l => RuneOfCalming.RuneOfCalmingPlugin.RadiusMaxFor(l),
                    ZRadiusKey = "roc_radius",
                    GlyphHeight = () => RuneOfCalming.RuneOfCalmingPlugin.GlyphHeight.Value,
                    Init = (z, l, pid, r) => {
                        z.Set("roc_radius", r);
                        // The attract range and the animal limit come from the Calming plugin for
                        // the level given to Init, not from the chosen radius.
                        z.Set("roc_attract", RuneOfCalming.RuneOfCalmingPlugin.AttractRangeFor(l));
                        z.Set("roc_max_animals", RuneOfCalming.RuneOfCalmingPlugin.MaxAnimalsFor(l));
                        // A 60 s duration, matching the value that ExtendTimed keeps restoring on
                        // refresh.
                        z.Set("roc_duration", 60f);
                        z.Set("roc_start_ms", (long)CircleLifetime.NowMs()); z.Set("roc_level", l);
                        // The grace timestamp starts at 0. Of the timed runes, only Wunjo writes a
                        // grace key.
                        z.Set("roc_grace_ms", 0L); z.Set("roc_owner_pid", 0L);
                    },
                    Refresh = z => ExtendTimed(z, "roc_start_ms", "roc_duration"),
                },
                [MagiaRuneId.Shelter] = new PillarRune {
                    Id = MagiaRuneId.Shelter, Prefab = "RuneOfShelter_Zone", Timed = true, Upkeep = 1f,
                    Color = new Color(1f, 0.7f, 0.35f),
                    Desc = "Bańka domu wokół słupa: sucho, komfort, odpoczynek, ciosy wrogów w graczy w środku zatrzymują się na bańce. Słup płaci stale, więcej przy większej bańce.",
                    MinR = l => RuneOfShelter.RuneOfShelterPlugin.RadiusBaseFor(l),
                    MaxR = l => RuneOfShelter.RuneOfShelterPlugin.RadiusMaxFor(l),
                    ZRadiusKey = "ros_radius",
                    GlyphHeight = () => RuneOfShelter.RuneOfShelterPlugin.GlyphHeight.Value,
                    Init = (z, l, pid, r) => {
                        // Shelter has the same 60 s lifetime as Wunjo and Light, and it is renewed
                        // through the same ExtendTimed path.
                        z.Set("ros_radius", r); z.Set("ros_duration", 60f);
                        z.Set("ros_start_ms", (long)CircleLifetime.NowMs()); z.Set("ros_level", l);
                        z.Set("ros_owner_pid", 0L);
                    },
                    Refresh = z => ExtendTimed(z, "ros_start_ms", "ros_duration"),
                },
                [MagiaRuneId.Light] = new PillarRune {
                    Id = MagiaRuneId.Light, Prefab = "RuneOfLight_Light",
                    Timed = true, Upkeep = 0.5f, OrbAtNiche = true,
                    Color = new Color(1f, 0.92f, 0.55f),
                    Desc = "Kula światła nad niszą. Oświetla okolicę i odstrasza słabe stwory. Słup płaci stale, więcej przy większym świetle.",
                    MinR = l => RuneOfLight.RuneOfLightPlugin.RadiusBaseFor(l),
                    MaxR = l => RuneOfLight.RuneOfLightPlugin.RadiusMaxFor(l),
                    ZRadiusKey = "rol_radius",
                    GlyphHeight = () => 0f,
                    Init = (z, l, pid, r) => {
                        z.Set("rol_radius", r); z.Set("rol_duration", 60f);
                        z.Set("rol_start_ms", (long)CircleLifetime.NowMs()); z.Set("rol_level", l);
                        z.Set("rol_owner_pid", 0L);
                    },
                    Refresh = z => ExtendTimed(z, "rol_start_ms", "rol_duration"),
                },
                [MagiaRuneId.Laguz] = new PillarRune {
                    Id = MagiaRuneId.Laguz, Prefab = "RuneOfLaguz_Zone",
                    Color = new Color(0.30f, 0.75f, 1f),
                    Desc = "Znak wody wokół słupa. Spokojniejsze morze, wiatr za łodzią, deszcz nie niszczy drewna. Im gorsza pogoda, tym więcej eitru.",
                    MinR = l => RuneOfLaguz.RuneOfLaguzPlugin.RadiusMinWheel != null ? RuneOfLaguz.RuneOfLaguzPlugin.RadiusMinWheel.Value : 3f,
                    MaxR = l => RuneOfLaguz.RuneOfLaguzPlugin.RadiusFor(l),
                    ZRadiusKey = "laguz_rad",
                    GlyphHeight = () => 0f,
                    Init = (z, l, pid, r) => { z.Set("laguz_rad", r); z.Set("laguz_lv", l); z.Set("laguz_owner", 0L); },
                    Read = g => { var c = g.GetComponent<RuneOfLaguz.LaguzZone>(); return c != null ? c.Poured : 0f; },
                    Write = (g, v) => { var c = g.GetComponent<RuneOfLaguz.LaguzZone>(); if (c != null) c.SetPoured(v); },
                },
                [MagiaRuneId.Ingwaz] = new PillarRune {
                    Id = MagiaRuneId.Ingwaz, Prefab = "RuneOfIngwaz_Zone",
                    Color = new Color(0.95f, 0.75f, 0.45f),
                    Desc = "Znak domu wokół słupa: działa jak warsztat, łata budowle, trzyma je bez belek, zwykłe drewno nic nie kosztuje. Bierze trochę eitru stale.",
                    MinR = l => RuneOfIngwaz.RuneOfIngwazPlugin.RadiusMin != null ? RuneOfIngwaz.RuneOfIngwazPlugin.RadiusMin.Value : 6f,
                    MaxR = l => RuneOfIngwaz.RuneOfIngwazPlugin.RadiusFor(l),
                    ZRadiusKey = "ingwaz_radius",
                    GlyphHeight = () => 0f,
                    Init = (z, l, pid, r) => { z.Set("ingwaz_radius", r); z.Set("ingwaz_level", l); z.Set("ingwaz_owner", 0L); },
                    Read = g => { var c = g.GetComponent<RuneOfIngwaz.IngwazZone>(); return c != null ? c.Poured : 0f; },
                    Write = (g, v) => { var c = g.GetComponent<RuneOfIngwaz.IngwazZone>(); if (c != null) c.SetPoured(v); },
                },
                [MagiaRuneId.Dagaz] = new PillarRune {
                    Id = MagiaRuneId.Dagaz, Prefab = "RuneOfDagaz_Zone",
                    Color = new Color(1f, 0.94f, 0.8f),
                    Desc = "Krąg przejrzystości wokół słupa. Rozsuwa mgłę, rzedzi dym, osłabia trujące obłoki. Eitr schodzi według pracy powietrza.",
                    MinR = l => RuneOfDagaz.RuneOfDagazPlugin.MinRadius(),
                    MaxR = l => RuneOfDagaz.RuneOfDagazPlugin.RadiusFor(l),
                    ZRadiusKey = "dagaz_radius",
                    GlyphHeight = () => 0f,
                    Init = (z, l, pid, r) => { z.Set("dagaz_radius", r); z.Set("dagaz_level", l); z.Set("dagaz_owner", 0L); },
                    Read = g => { var c = g.GetComponent<RuneOfDagaz.DagazZone>(); return c != null ? c.Poured : 0f; },
                    Write = (g, v) => { var c = g.GetComponent<RuneOfDagaz.DagazZone>(); if (c != null) c.SetPoured(v); },
                },
                [MagiaRuneId.Gebo] = new PillarRune {
                    Id = MagiaRuneId.Gebo, Prefab = "RuneOfGebo_Zone", Store = false,
                    Color = new Color(1f, 0.22f, 0.62f),
                    Desc = "Powiększa jedną pulę słupa do 1000 eitru. Dawca (domyślnie) zasila kręgi wokół słupu z puli słupu: do 60 w około 3 sekundy, potem 3 eitru na sekundę do 100. Biorca tylko powiększa pulę.",
                    MinR = l => RuneOfGebo.RuneOfGeboPlugin.MinRadius(),
                    MaxR = l => RuneOfGebo.RuneOfGeboPlugin.RadiusFor(l),
                    ZRadiusKey = "gebo_radius",
                    GlyphHeight = () => 0f,
                    Init = (z, l, pid, r) => {
                        // The Gebo pool starts empty at 0 eitr, and its form is set to 0.
                        z.Set("gebo_eitr", 0f); z.Set("gebo_radius", r); z.Set("gebo_level", l);
                        // The player id given to Init is kept as the owner here. Every other zone
                        // clears its owner to 0.
                        z.Set("gebo_owner", pid); z.Set("gebo_form", 0);
                    },
                    Read = g => { var c = g.GetComponent<RuneOfGebo.GeboZone>(); return c != null ? c.Poured : 0f; },
                    Write = (g, v) => { var c = g.GetComponent<RuneOfGebo.GeboZone>(); if (c != null) c.SetPoured(v); },
                    Cap = l => RuneOfGebo.RuneOfGeboPlugin.CapFor(l),
                },

                // Aury słupa bez prefabu strefy
                [MagiaRuneId.Thurisaz] = new PillarRune {
                    Owner = MagiaPillarAura.ThurisazOwner,
                    Id = MagiaRuneId.Thurisaz, Color = new Color(1f, 0.35f, 0.25f),
                    Desc = "Pełny pierścień kolców wokół słupa zamiast jednej ściany. Wróg na granicy dostaje obrażenia co sekundę i jest odpychany na zewnątrz. Gracze i oswojone zwierzęta przechodzą.",
                    Upkeep = 1.5f,
                    MinR = l => 3f,
                    MaxR = l => Lv(new[] { 0f, 6f, 8f, 10f, 12f }, l),
                },
                [MagiaRuneId.Mannaz] = new PillarRune {
                    Owner = MagiaPillarAura.MannazOwner,
                    Id = MagiaRuneId.Mannaz, Color = new Color(0.62f, 0.78f, 1f),
                    Desc = "Co 10 sekund słup sprawdza okolicę i oznacza nowe zwierzęta i wrogów w zasięgu, w świecie i na mapie, dla wszystkich graczy. Znaczniki trwają tyle co z ręki.",
                    Upkeep = 0.4f, UpkeepMinPart = 0.25f,
                    MinR = l => 10f,
                    MaxR = l => Lv(new[] { 0f, 25f, 50f, 75f, 100f }, l),
                },
                [MagiaRuneId.Naudiz] = new PillarRune {
                    Owner = MagiaPillarAura.NaudizOwner,
                    Local = MagiaPillarAura.NaudizLocal,
                    Id = MagiaRuneId.Naudiz, Color = new Color(0.85f, 0.12f, 0.18f),
                    Desc = "Stała sfera wysysania wokół słupa. Wrogowie w wolnej linii widzenia od znaku tracą zdrowie co pół sekundy, tyle co z ręki. 15% wyssanego zdrowia leczy graczy w sferze.",
                    Upkeep = 1.5f, UpkeepMinPart = 0.3f,
                    MinR = l => 2.5f,
                    MaxR = l => RuneOfNaudiz.RuneOfNaudizPlugin.MaxRadiusFor(l),
                },
                [MagiaRuneId.Algiz] = new PillarRune {
                    Owner = MagiaPillarAura.GuardOwner,
                    Id = MagiaRuneId.Algiz, Color = new Color(0.55f, 0.9f, 0.45f),
                    Desc = "Strażnicy natury. Gdy w zasięgu pojawi się wróg, słup przywołuje chowańca (losowo spośród rodzajów zaznaczonych w panelu) z siłą pełnego ładowania. Chowaniec żyje jak przy pełnym ładunku i znika. Następny przychodzi tylko, gdy dalej są wrogowie. Każde przywołanie kosztuje 20 eitru.",
                    Summons = true, Upkeep = 0.1f, UpkeepMinPart = 1f,
                    MinR = l => 8f,
                    MaxR = l => Lv(new[] { 0f, 12f, 16f, 20f, 24f }, l),
                },
                [MagiaRuneId.Dance] = new PillarRune {
                    Owner = MagiaPillarAura.GuardOwner,
                    Id = MagiaRuneId.Dance, Color = new Color(0.75f, 0.85f, 1f),
                    Desc = "Strażnicy nieumarli. Gdy w zasięgu pojawi się wróg, słup przywołuje nieumarłego (losowo spośród rodzajów zaznaczonych w panelu) z siłą pełnego ładowania. Przywołaniec żyje jak przy pełnym ładunku i znika. Następny przychodzi tylko, gdy dalej są wrogowie. Każde przywołanie kosztuje 20 eitru.",
                    Summons = true, Upkeep = 0.1f, UpkeepMinPart = 1f,
                    MinR = l => 8f,
                    MaxR = l => Lv(new[] { 0f, 12f, 16f, 20f, 24f }, l),
                },
                [MagiaRuneId.Eihwaz] = new PillarRune {
                    Local = MagiaPillarAura.EihwazLocal,
                    Id = MagiaRuneId.Eihwaz, Color = new Color(0.5f, 0.95f, 0.75f),
                    Desc = "Krąg wytrzymałości. Gracz w środku ma wzmocnienie Eihwaz: tańsza kondycja, szybszy bieg i pływanie, wyższy skok. Gaśnie 3 sekundy po wyjściu, bez zmęczenia.",
                    Upkeep = 1f, UpkeepMinPart = 0.4f,
                    MinR = l => 3f,
                    MaxR = l => Lv(new[] { 0f, 6f, 8f, 10f, 12f }, l),
                },
                [MagiaRuneId.Uruz] = new PillarRune {
                    Local = MagiaPillarAura.UruzLocal,
                    Id = MagiaRuneId.Uruz, Color = new Color(1f, 0.62f, 0.2f),
                    Desc = "Krąg siły. Gracz w środku dostaje o 20% mniej obrażeń (tyle, ile najwyższa wlana odporność Uruz). Gaśnie 3 sekundy po wyjściu.",
                    Upkeep = 1.2f, UpkeepMinPart = 0.4f,
                    MinR = l => 3f,
                    MaxR = l => Lv(new[] { 0f, 6f, 8f, 10f, 12f }, l),
                },

                [MagiaRuneId.Raidho] = new PillarRune {
                    Local = PillarRaidho.Local,
                    FixedRadius = true,
                    Id = MagiaRuneId.Raidho, Color = MagiaRuneDisplay.GlyphColor(MagiaRuneId.Raidho),
                    Desc = "Stała kotwica portalu. Przy słupie stoi portal Raidho „Słup Raidho”: jest na liście portali, na mapie i na liście Przeskoku amuletu, można do niego przejść z innego portalu. Nie znika z czasem, nie liczy się do limitu kotwic i nie kosztuje utrzymania – płaci podróżny. Znika, gdy wyjmiesz runę ze słupa.",
                    Upkeep = 0f, UpkeepMinPart = 1f,
                    MinR = l => 2f,
                    MaxR = l => 2f,
                },
                [MagiaRuneId.Ehwaz] = new PillarRune {
                    Local = PillarEhwaz.Local,
                    FixedRadius = true,
                    Id = MagiaRuneId.Ehwaz, Color = MagiaRuneDisplay.GlyphColor(MagiaRuneId.Ehwaz),
                    Desc = "Stajnia. Oswojone zwierzęta w 20 m od słupu leczą się 2 HP na sekundę i nie odchodzą dalej niż 20 m (chyba że idą za graczem).",
                    Upkeep = 0.3f, UpkeepMinPart = 1f,
                    MinR = l => 20f,
                    MaxR = l => 20f,
                },
                [MagiaRuneId.Ansuz] = new PillarRune {
                    Local = PillarAnsuz.Local,
                    Owner = PillarAnsuz.Owner,
                    FixedRadius = true,
                    Id = MagiaRuneId.Ansuz, Color = MagiaRuneDisplay.GlyphColor(MagiaRuneId.Ansuz),
                    Desc = "Zwiad. Co 10 sekund słup sprawdza okolicę w promieniu 60 m i oznacza na mapie wrogów oraz ciekawe miejsca (miejsca i kamienie runiczne), dla wszystkich graczy. Znaczniki trwają 25 sekund i odświeżają się bez migania. Słup płaci stale 0,4 eitru na sekundę.",
                    Upkeep = 0.4f, UpkeepMinPart = 1f,
                    MinR = l => 60f,
                    MaxR = l => 60f,
                },
                [MagiaRuneId.Pertho] = new PillarRune {
                    Local = PillarPertho.Local,
                    FixedRadius = true,
                    Id = MagiaRuneId.Pertho, Color = MagiaRuneDisplay.GlyphColor(MagiaRuneId.Pertho),
                    Desc = "Zasięg 20 m. Przedmiot zrobiony na stole lub w kuźni ma szansę wyjść o jedną jakość wyżej (15%, z amuletem Pertho +10%, z zaklęciem Pertho na stacji +10%, razem najwyżej 25%). Oswojone zwierzę: +1 gwiazdka z szansą 25%, młode 20% (najwyżej 2 gwiazdki). Z kręgiem lub słupem Wunjo w zasięgu: oswajanie ×3 i przy każdym karmieniu 10% na natychmiastowe oswojenie.",
                    Upkeep = 0.5f, UpkeepMinPart = 1f,
                    MinR = l => 20f,
                    MaxR = l => 20f,
                },
            };
        }

        // Część utrzymania płacona przy minimalnym promieniu
        internal float UpkeepMinPart = 0.5f;

        /// <summary>
        /// Static fields initialize in textual order, so All is filled before Order. Build must not
        /// read Order.
        /// </summary>
        internal static readonly Dictionary<MagiaRuneId, PillarRune> All = Build();

        /// <summary>
        /// This array has 23 ids, the same 23 keys as All, with none repeated. A new entry in Build
        /// has to be added here as well to appear in this sequence.
        /// </summary>
        internal static readonly MagiaRuneId[] Order = new[]
        {
            MagiaRuneId.Light, MagiaRuneId.Wunjo, MagiaRuneId.Shelter, MagiaRuneId.Berkano, MagiaRuneId.Jeran,
            MagiaRuneId.Kenaz, MagiaRuneId.Fehu, MagiaRuneId.Tiwaz, MagiaRuneId.Laguz, MagiaRuneId.Ingwaz,
            MagiaRuneId.Dagaz, MagiaRuneId.Gebo, MagiaRuneId.Thurisaz, MagiaRuneId.Mannaz, MagiaRuneId.Naudiz,
            MagiaRuneId.Algiz, MagiaRuneId.Dance, MagiaRuneId.Eihwaz, MagiaRuneId.Uruz, MagiaRuneId.Raidho,
            MagiaRuneId.Ehwaz, MagiaRuneId.Ansuz, MagiaRuneId.Pertho,
        };
    }
}
