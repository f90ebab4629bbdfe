/*
 * Keeps a per-skill floor for the local player that grows by a fraction of each normal skill gain,
 * and stops skills dropping below it after death. Harmony patches installed in Apply form a cycle:
 * the floors are loaded from the player's customData on spawn, grown on every Raise, written back
 * before Player.Save, applied after death, shown in the skills dialog, and cleared on logout. All
 * the patches share the static s_book dictionary and the s_loaded flag. Apply must run once at
 * startup, and it installs nothing when SkillFloors is present or the toggle is off.
 */
namespace MagiaRuniczna;

using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

// Progi umiejętności (zamiennik SkillFloors). Przy każdym przyroście umiejętności próg rośnie o ułamek
// (Rate) zwykłego przyrostu. Po śmierci umiejętność nie spada poniżej progu. Gdy SkillFloors jest
// zainstalowany albo tryb jest wyłączony w configu, nic nie robi. Progi są zapisywane w customData
// ("SkillFloors_Data": int 1, int n, n × (int typ, float wartość, float tempo)).
internal static class MagiaProgiUmiejetnosci
{
    /// <summary>
    /// The GUID is looked up in the Chainloader plugin list, and finding it makes Apply return
    /// before any patch is installed.
    /// </summary>
    internal const string OriginalGuid = "Zennera.mod.Valheim.SkillFloors";
    internal static ConfigEntry<bool> Cfg;
    internal static ConfigEntry<float> Rate;
    /// <summary>
    /// Set only after every patch call has succeeded, so an exception part way through leaves it
    /// false.
    /// </summary>
    internal static bool Active { get; private set; }

    internal static void Apply(Harmony h, ConfigFile cfg)
    {
        try
        {
            Cfg = cfg.Bind("Umiejetnosci", "ProgiUmiejetnosciV1", true, "0.42.110: progi umiejętności (zamiennik SkillFloors): powoli rosnący próg, poniżej którego umiejętność nie spada po śmierci. Gdy SkillFloors jest zainstalowany, nic nie robi.");
            Rate = cfg.Bind("Umiejetnosci", "ProgiTempoV1", 0.15f, new ConfigDescription("0.42.110: jak szybko rośnie próg w stosunku do zwykłego przyrostu umiejętności (0,15 = 15%).", new AcceptableValueRange<float>(0f, 1f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            if (Chainloader.PluginInfos.ContainsKey(OriginalGuid) || !Cfg.Value)
            {
                MagiaRunicznaPlugin.Log?.LogInfo($"[progi] nieaktywne ({(Cfg.Value ? "SkillFloors obecny" : "config")})");
                return;
            }

            var t = typeof(MagiaProgiUmiejetnosci);

            // Raise = przyrost umiejętności; próg śledzony OBOK (Skills.Skill nie ma pola progu).
            h.Patch(AccessTools.Method(typeof(Skills.Skill), nameof(Skills.Skill.Raise)),
                postfix: new HarmonyMethod(t, nameof(RaisePost)));
            // wczytaj / zapisz / sprzątnij / zastosuj.
            h.Patch(AccessTools.Method(typeof(Player), nameof(Player.OnSpawned)), postfix: new HarmonyMethod(t, nameof(SpawnPost)));
            // A prefix, so the floors are placed in customData before the game serialises the
            // player.
            h.Patch(AccessTools.Method(typeof(Player), nameof(Player.Save)), prefix: new HarmonyMethod(t, nameof(SavePre)));
            // Clears the book and the loaded flag, so the next character spawned reads its own
            // floors.
            h.Patch(AccessTools.Method(typeof(Game), nameof(Game.Logout)), prefix: new HarmonyMethod(t, nameof(LogoutPre)));
            h.Patch(AccessTools.Method(typeof(Player), nameof(Player.OnDeath)), postfix: new HarmonyMethod(t, nameof(DeathPost)));
            // pokaż próg w oknie umiejętności.
            h.Patch(AccessTools.Method(typeof(SkillsDialog), nameof(SkillsDialog.Setup)), postfix: new HarmonyMethod(t, nameof(DialogPost)));
            Active = true;
            MagiaRunicznaPlugin.Log?.LogInfo("[progi] progi umiejętności WŁĄCZONE");
        }
        catch (Exception e) { MagiaLog.Site("Progi.Apply", e); }
    }

    /// <summary>
    /// Restricts every patch to the local player, since the book holds one character's floors.
    /// </summary>
    private static bool Mine(Player p) => p != null && p == Player.m_localPlayer;
    /// <summary>
    /// Each array is stored by reference, so the ref arguments passed in RaisePost update the
    /// dictionary entry directly.
    /// </summary>
    private static readonly Dictionary<Skills.SkillType, float[]> s_book = new(); // typ → {wartość progu, tempo}

    private static void RaisePost(Skills.Skill __instance, float factor)
    {
        try
        {
            // Gains made before the spawn load are ignored, because SpawnPost clears the book and
            // would wipe them anyway.
            if (!s_loaded || __instance?.m_info == null) return; // tylko po wczytaniu
            // For example, a step of 1, a factor of 1, a global gain rate of 1 and a Rate of 0.15
            // give a floor gain of 0.15.
            float gain = __instance.m_info.m_increseStep * factor * Game.m_skillGainRate * (Rate?.Value ?? 0.15f);
            var k = __instance.m_info.m_skill;
            // A skill with no entry yet starts with a floor of 0 and a rate of 0.
            if (!s_book.TryGetValue(k, out var row)) s_book[k] = row = new[] { 0f, 0f };
            // The top-left message appears only when Add returns true, and it shows the floor
            // formatted with no decimals.
            if (MagiaProgiRules.Add(ref row[0], ref row[1], gain) && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "<color=#7D9FB8>Próg umiejętności " + SkillName(k) + ": " + row[0].ToString("0") + "</color>");
        }
        catch (Exception e) { MagiaLog.Site("Progi.Raise", e); }
    }

    /// <summary>
    /// If localisation throws, the raw enum name is used as the label.
    /// </summary>
    private static string SkillName(Skills.SkillType k)
    { try { return Localization.instance.Localize("$skill_" + k.ToString().ToLower()); } catch (Exception e) { MagiaLog.Site("Progi.Name", e); return k.ToString(); } }
    private static bool s_loaded;

    private static void SpawnPost(Player __instance) // wczytaj próg z customData (int 1, int n, [int,f,f])
    {
        try
        {
            // Loads only once per session, until LogoutPre resets the flag.
            if (!Mine(__instance) || s_loaded) return;
            s_book.Clear();
            if (__instance.m_customData.TryGetValue("SkillFloors_Data", out string d) && !string.IsNullOrEmpty(d))
            {
                var pkg = new ZPackage(d);
                // Only layout version 1 is read; any other version leaves the book empty but still
                // marks it loaded.
                if (pkg.ReadInt() == 1)
                {
                    int n = pkg.ReadInt();
                    for (var i = 0; i < n; i++) { var k = (Skills.SkillType)pkg.ReadInt(); float v = pkg.ReadSingle(), r = pkg.ReadSingle(); s_book[k] = new[] { v, r }; }
                }
            }
            s_loaded = true;
            MagiaRunicznaPlugin.Log?.LogInfo("[progi] wczytane progi: " + s_book.Count);
        }
        catch (Exception e) { MagiaLog.Site("Progi.Load", e); s_loaded = true; }
    }

    private static void SavePre(Player __instance) // zapisz próg przed save-em
    {
        try
        {
            // Until the book is loaded, the existing customData entry is left untouched.
            if (!Mine(__instance) || !s_loaded) return;
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(s_book.Count);
            foreach (var kv in s_book) { pkg.Write((int)kv.Key); pkg.Write(kv.Value[0]); pkg.Write(kv.Value[1]); }
            // Written under the same key and layout that SpawnPost reads, encoded as Base64.
            __instance.m_customData["SkillFloors_Data"] = pkg.GetBase64();
        }
        catch (Exception e) { MagiaLog.Site("Progi.Save", e); }
    }
    private static void LogoutPre() { s_loaded = false; s_book.Clear(); }

    private static void DeathPost(Player __instance) // po śmierci umiejętności nie poniżej progu
    {
        try
        {
            // Runs after the game's own death handling, so each tracked level is replaced by the
            // result of AfterDeath with that level and the floor.
            if (!Mine(__instance)) return;
            foreach (var s in __instance.GetSkills().GetSkillList())
                if (s?.m_info != null && s_book.TryGetValue(s.m_info.m_skill, out var row))
                    s.m_level = MagiaProgiRules.AfterDeath(s.m_level, row[0]);
        }
        catch (Exception e) { MagiaLog.Site("Progi.Death", e); }
    }

    /// <summary>
    /// Reads the dialog's private m_elements list.
    /// </summary>
    private static readonly AccessTools.FieldRef<SkillsDialog, List<GameObject>> f_elems = AccessTools.FieldRefAccess<SkillsDialog, List<GameObject>>("m_elements");
    private static void DialogPost(SkillsDialog __instance, Player player) // pokaż próg przy umiejętności
    {
        try
        {
            var skills = player.GetSkills().GetSkillList();
            var elems = f_elems(__instance);
            // Pairs UI rows with skills by index, and the loop stops at the shorter of the two
            // lists.
            for (var i = 0; i < skills.Count && i < elems.Count; i++)
            {
                // Floors below 1 are not shown.
                if (!s_book.TryGetValue(skills[i].m_info.m_skill, out var row) || row[0] < 1f) continue;
                var txt = Utils.FindChild(elems[i].transform, "name")?.GetComponent<TMP_Text>();
                // Rewrites the row's name label and appends the floor rounded down, for example
                // 12.9 is shown as 12.
                if (txt != null) txt.text = SkillName(skills[i].m_info.m_skill) + " <color=#7D9FB8><size=85%>próg " + Mathf.FloorToInt(row[0]) + "</size></color>";
            }
        }
        catch (Exception e) { MagiaLog.Site("Progi.Dialog", e); }
    }
}
