/*
 * Appends an ally label to the name on a creature's health bar. Apply resolves private EnemyHud
 * fields by reflection and patches UpdateHuds with Postfix only when all three are found. Mark
 * stores the owner pid, kind and expiry on the creature's ZDO, so every client can read them.
 * After each UpdateHuds, Postfix walks the huds, picks a tag from an Ehwaz bond, a live ally mark
 * or tamed state, and rewrites the name text. OwnerText turns a pid into "twój" or "gracza
 * <name>".
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Etykieta przy pasku zdrowia sojuszniczego stwora: czyj to sojusznik i jakiego
    /// rodzaju. Dopisywana do imienia po EnemyHud.UpdateHuds; pozostałe stwory bez zmian.
    /// </summary>
    public static class MagiaAllyHud
    {
        // Klucze ZDO: właściciel, czas wygaśnięcia i opis sojusznika.
        public const string ZAllyPid = "mr_ally_pid";
        /// <summary>
        /// Expiry in milliseconds of ZNet time, compared against the same clock converted to ms.
        /// </summary>
        public const string ZAllyUntil = "mr_ally_until";
        public const string ZAllyKind = "mr_ally_kind";

        public const string Green = "#7CFF8A";

        /// <summary>
        /// Null until Apply succeeds; Postfix dereferences them without checks and is only patched
        /// in when all three are set.
        /// </summary>
        static FieldInfo s_huds, s_character, s_name;

        public static void Apply(Harmony h)
        {
            try
            {
                Type hudData = AccessTools.Inner(typeof(EnemyHud), "HudData");
                s_huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
                if (hudData != null)
                {
                    s_character = AccessTools.Field(hudData, "m_character");
                    s_name = AccessTools.Field(hudData, "m_name");
                }

                if (s_huds == null || s_character == null || s_name == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("Etykiety sojuszników: brak pól EnemyHud.");
                    return;
                }

                // Low priority makes this postfix run after default-priority ones, so its text
                // write lands later.
                h.Patch(AccessTools.Method(typeof(EnemyHud), "UpdateHuds"),
                    postfix: new HarmonyMethod(typeof(MagiaAllyHud), "Postfix") { priority = Priority.Low });
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("Etykiety sojuszników: " + e.Message);
            }
        }

        /// <summary>Zapis etykiety na czas <paramref name="seconds"/> – tylko przez właściciela ZDO.</summary>
        public static void Mark(Character ch, long ownerPid, string kind, float seconds = 4f)
        {
            try
            {
                ZNetView nv = ch != null ? ch.GetComponent<ZNetView>() : null;
                // Only the ZDO owner writes; on other clients the call does nothing and the mark
                // is not set.
                if (nv == null || !nv.IsValid() || !nv.IsOwner() || ZNet.instance == null) return;

                ZDO zdo = nv.GetZDO();
                long now = (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
                // Etykieta tego samego właściciela ważna jeszcze ponad połowę czasu – bez zapisu.
                if (zdo.GetLong(ZAllyUntil, 0L) - now > (long)(seconds * 500f)
                    && zdo.GetLong(ZAllyPid, 0L) == ownerPid)
                    return;

                zdo.Set(ZAllyPid, ownerPid);
                zdo.Set(ZAllyKind, kind ?? "");
                // A null kind is stored as an empty string.
                zdo.Set(ZAllyUntil, now + (long)(seconds * 1000f));
            }
            catch (Exception e) { MagiaLog.Site("MagiaAllyHud.Mark#1", e); }
        }

        /// <summary>"twój" dla właściciela przy tym kliencie, otherwise "gracza &lt;imię&gt;"
        /// z imienia albo z pid-a.</summary>
        public static string OwnerText(long pid, string name)
        {
            Player lp = Player.m_localPlayer;
            try
            {
                // Matches by pid first, then by name if one is given, then by searching loaded
                // players for the pid.
                if (lp != null && pid != 0L && lp.GetPlayerID() == pid) return "twój";
            }
            catch (Exception e) { MagiaLog.Site("MagiaAllyHud.OwnerText#1", e); }

            if (!string.IsNullOrEmpty(name))
            {
                try
                {
                    if (lp != null && lp.GetPlayerName() == name) return "twój";
                }
                catch (Exception e) { MagiaLog.Site("MagiaAllyHud.OwnerText#2", e); }
                // With a name that is not the local player's, the pid is not checked.
                return "gracza " + name;
            }

            try
            {
                // A pid of 0 or a player not loaded ends with an empty string; callers then leave
                // out the owner part.
                foreach (Player pl in Player.GetAllPlayers())
                {
                    if (pl != null && pl.GetPlayerID() == pid) return "gracza " + pl.GetPlayerName();
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaAllyHud.OwnerText#3", e); }
            return "";
        }

        /// <summary>
        /// Po UpdateHuds: dopisuje etykietę do imienia sojusznika.
        /// </summary>
        static void Postfix(EnemyHud __instance)
        {
            try
            {
                IDictionary huds = s_huds.GetValue(__instance) as IDictionary;
                if (huds == null) return;

                foreach (DictionaryEntry kv in huds)
                {
                    object hud = kv.Value;
                    if (hud == null) continue;
                    Character ch = s_character.GetValue(hud) as Character;
                    if (ch == null || ch.IsPlayer()) continue;

                    // Te stwory mają własne oznaczenia.
                    if (ch.GetComponent("AlgizFamiliar") != null) continue;
                    if (ch.GetComponent("DanceMinion") != null) continue;

                    string tag = null;
                    ZNetView nv = ch.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid() && ZNet.instance != null)
                    {
                        ZDO zdo = nv.GetZDO();
                        long now = (long)(ZNet.instance.GetTimeSeconds() * 1000.0);

                        // An Ehwaz bond takes precedence over the ally mark and has no expiry
                        // check here.
                        long ehwaz = zdo.GetLong("mr_ehwaz_pid", 0L);
                        if (ehwaz != 0L)
                        {
                            string who = OwnerText(ehwaz, null);
                            // Example: local owner gives "twój, więź Ehwaz"; another loaded player
                            // gives "więź Ehwaz gracza X"; an unknown owner gives "więź Ehwaz".
                            tag = who == "twój"
                                ? "twój, więź Ehwaz"
                                : "więź Ehwaz" + (who.Length > 0 ? " " + who : "");
                        }
                        else if (zdo.GetLong(ZAllyUntil, 0L) > now)
                        {
                            // The kind falls back to "sojusznik" only when the key is absent;
                            // "twój" becomes " (twój krąg)", another owner " przez gracza X".
                            string who = OwnerText(zdo.GetLong(ZAllyPid, 0L), null);
                            tag = zdo.GetString(ZAllyKind, "sojusznik")
                                + (who.Length > 0 ? (who == "twój" ? " (twój krąg)" : " przez " + who) : "");
                        }
                    }

                    // Tamed state is used only when no ZDO-based tag applied.
                    if (tag == null)
                    {
                        try { if (ch.IsTamed()) tag = "oswojony"; }
                        catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaAllyHud.Postfix#1", e); }
                    }
                    if (tag == null) continue;

                    TextMeshProUGUI name = s_name.GetValue(hud) as TextMeshProUGUI;
                    if (name == null) continue;
                    // Comparing before assigning avoids resetting the text on every update when it
                    // has not changed.
                    string want = MagiaLang.Tr(ch.GetHoverName() + "  <color=#7CFF8A>· " + tag + "</color>");
                    if (name.text != want) name.text = want;
                }
            }
            catch (Exception e)
            {
                // Failures are logged under the "allyhud" key at most once per 30 seconds.
                MagiaLog.Throttled(MagiaRunicznaPlugin.Log, "allyhud", "Etykiety sojuszników: " + e.Message, 30f, LogLevel.Warning);
            }
        }
    }
}
