/*
 * Picks a textured material from a game prefab's renderers for a given role, clones it under an
 * "MR42_" name and caches the result per prefab name and role, misses included. The string-array
 * overload tries candidate prefab names in order and returns the first hit. Shader acceptance
 * lives in MagiaMaterialyGryRules, where the banned-shader check runs before the per-role test.
 * Straznik is a separate one-time audit that scans the scene's mod prefabs for snow or StaticRock
 * shaders on MR-named materials and logs what it finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Materiały z gry zasilające moje prefaby – używane oszczędnie (budowa, nie monstromacja).
    /// W OGRÓDKU budowlanym bierzemy WYŁĄCZNIE Custom/Piece.
    /// </summary>
    internal static class MagiaMaterialyGry
    {
        /// <summary>
        /// Keyed "prefabName|role". A null value records a lookup that found nothing, so that
        /// prefab and role are never searched again. Two prefabs that share a name also share an
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, Material> s_cache = new Dictionary<string, Material>();
        /// <summary>
        /// Set on the first audit that gets past the readiness checks, so the scan runs at most
        /// once even if it throws.
        /// </summary>
        private static bool s_audited;

        internal static Material Z(GameObject go, MagiaMaterialyGryRules.Rola rola, out string zrodlo)
        {
            zrodlo = null;
            if (go == null) return null;
            // For example, a prefab named "stone_wall" with role Budowla gives the key
            // "stone_wall|Budowla".
            var klucz = go.name + "|" + rola;
            Material wzorzec;
            if (s_cache.TryGetValue(klucz, out wzorzec))
            {
                // A cached null still returns null here, with zrodlo left null.
                zrodlo = wzorzec != null ? go.name : null;
                return wzorzec;
            }

            Material znaleziony = null;
            try
            {
                // Inactive children are included and particle renderers are skipped. The first
                // material in renderer and slot order that passes Accept wins.
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || r is ParticleSystemRenderer) continue;
                    foreach (var m in r.sharedMaterials)
                    {
                        if (m == null || m.shader == null) continue;
                        // A material counts as textured if either mainTexture or an explicit
                        // _MainTex lookup yields a texture.
                        var maTeksture = m.mainTexture != null ||
                            (m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null);
                        if (MagiaMaterialyGryRules.Accept(m.shader.name, maTeksture, rola))
                        {
                            znaleziony = m;
                            break;
                        }
                    }
                    if (znaleziony != null) break;
                }
                if (znaleziony != null)
                {
                    // The copy keeps the game's shared material untouched before the two
                    // adjustments below are applied to it.
                    znaleziony = new Material(znaleziony) { name = "MR42_" + znaleziony.name };
                    MagiaPieceRipple937.Zero(znaleziony);
                    MagiaWyglad954.Calm(znaleziony);
                }
            }
            catch (Exception e) { MagiaLog.Site("MaterialyGry.Z " + go.name, e); znaleziony = null; }

            // Reached after a match, no match or an exception. In all three cases the result,
            // possibly null, is cached.
            s_cache[klucz] = znaleziony;
            if (znaleziony != null) zrodlo = go.name;
            return znaleziony;
        }

        internal static Material Z(string[] prefaby, MagiaMaterialyGryRules.Rola rola, out string zrodlo)
        {
            zrodlo = null;
            if (prefaby == null) return null;
            foreach (var nazwa in prefaby)
            {
                GameObject p = null;
                // A missing PrefabManager or a throwing lookup leaves p null. Z then returns null
                // for that name without caching anything, and the loop moves on.
                try { p = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab(nazwa) : null; }
                catch (Exception e) { MagiaLog.Site("MaterialyGry.Prefab " + nazwa, e); }
                // zrodlo is overwritten on every attempt, so after a full miss it ends up null.
                var wynik = Z(p, rola, out zrodlo);
                if (wynik != null) return wynik;
            }
            return null;
        }

        /// <summary>
        /// 0.42 strażnik: mod nie może używać śniegu i nie powinien używać skały z gry.
        /// </summary>
        internal static void Straznik()
        {
            // Returns quietly until the scene prefab list and the local player exist, so callers
            // can invoke it repeatedly.
            if (s_audited || ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null || Player.m_localPlayer == null) return;
            s_audited = true;
            int naruszenia = 0;
            var szczegol = new System.Text.StringBuilder();
            try
            {
                foreach (var p in ZNetScene.instance.m_prefabs)
                {
                    if (p == null) continue;
                    var nazwa = p.name ?? "";
                    // Only prefabs whose names carry the mod's prefixes are inspected.
                    if (!nazwa.StartsWith("MagiaRuniczna_", StringComparison.Ordinal) && !nazwa.StartsWith("MR_", StringComparison.Ordinal)) continue;
                    foreach (var r in p.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                        foreach (var m in r.sharedMaterials)
                        {
                            if (m == null || m.shader == null) continue;
                            var shd = m.shader.name;
                            // Only MR-named materials are checked, and the MR417_Kamien ones are
                            // exempt even if they use a rock or snow shader.
                            if (!((m.name ?? "").StartsWith("MR", StringComparison.Ordinal))) continue;
                            if ((m.name ?? "").StartsWith("MR417_Kamien", StringComparison.Ordinal)) continue;
                            bool snieg = shd.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0;
                            bool skalaGry = shd.IndexOf("StaticRock", StringComparison.Ordinal) >= 0;
                            if (!snieg && !skalaGry) continue;
                            naruszenia++;
                            // The length check runs before appending, so the detail text can run
                            // somewhat past 1500 characters but stops growing after that.
                            if (szczegol.Length < 1500) szczegol.Append(nazwa).Append('/').Append(r.name).Append('=').Append(m.name).Append('(').Append(shd).Append(") ");
                        }
                    }
                }
                MagiaRunicznaPlugin.Log?.LogInfo("Strażnik materiałów 0.42: " + (naruszenia == 0
                    ? "czysto – żaden prefab moda nie ma śniegu ani skały z gry"
                    : naruszenia + " podejrzanych: " + szczegol));
            }
            catch (Exception e) { MagiaLog.Site("MaterialyGry.Straznik", e); }
        }
    }

    internal static class MagiaMaterialyGryRules
    {
        internal enum Rola { Budowla, Przedmiot, Dowolny }

        /// <summary>Śnieg i skała z gry NIGDY nie wchodzą.</summary>
        internal static bool Banned(string shader)
        {
            // Null or empty shader names count as banned, so Accept rejects materials without a
            // known shader.
            if (string.IsNullOrEmpty(shader)) return true;
            if (shader.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (shader.IndexOf("StaticRock", StringComparison.Ordinal) >= 0) return true;
            if (shader.IndexOf("InternalErrorShader", StringComparison.Ordinal) >= 0) return true;
            // The match ignores case, so "Particles/Standard Unlit" is caught here.
            if (shader.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (shader.IndexOf("Unlit2", StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        internal static bool Accept(string shader, bool hasTexture, Rola rola)
        {
            // Banned shaders and untextured materials fail for every role, including Dowolny.
            if (Banned(shader) || !hasTexture) return false;
            switch (rola)
            {
                // W OGRÓDKU budowlanym tylko Custom/Piece,
                // zero śniegowych losowań.
                case Rola.Budowla: return shader == "Custom/Piece";
                // For example, "Custom/Creature" with a texture passes for Przedmiot but fails for
                // Budowla.
                case Rola.Przedmiot: return shader == "Custom/Creature" || shader == "Custom/Piece" || shader == "Standard";
                // Dowolny accepts any textured shader that is not banned.
                default: return true;
            }
        }

        internal static bool SelfTest(out string why)
        {
            // Each check pins one rule: the banned names, the texture requirement, Budowla's
            // Piece-only restriction, Przedmiot accepting Creature, and the ban taking precedence
            // over Dowolny.
            var ok = Banned("Valheim/Snow Mesh") && Banned("Custom/StaticRock") && Banned("Particles/Standard Unlit") && Banned(null)
                && Accept("Custom/Piece", true, Rola.Budowla) && !Accept("Custom/Piece", false, Rola.Budowla)
                && !Accept("Custom/Creature", true, Rola.Budowla) && Accept("Custom/Creature", true, Rola.Przedmiot)
                && !Accept("Valheim/Snow Mesh", true, Rola.Dowolny);
            why = ok ? "śnieg, skała z gry i cząstki odrzucone; budowla tylko Custom/Piece z teksturą" : "zła reguła materiałów";
            return ok;
        }
    }
}
