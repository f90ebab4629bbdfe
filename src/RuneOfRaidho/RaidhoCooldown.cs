/*
 * Defines the status effect that shows the Raidho cooldown in the HUD, plus a helper that
 * registers it and handles it for each player. Register creates the effect once with the rune
 * glyph as its icon and a default lifetime of 600 s. IsOnCooldown and Remaining look the effect up
 * by its stable name hash, and Apply restarts it with a given duration.
 */
using HarmonyLib;
using MagiaRuniczna;
using System;
using UnityEngine;

namespace RuneOfRaidho
{
    /// <summary>Vanilla StatusEffect with native Valheim cooldown UI (HUD timer + status icon).</summary>
    public class SE_RaidhoCooldown : StatusEffect
    {
        public override string GetTooltipString()
        {
            // Remaining time is shown as minutes and zero-padded seconds: 125.4 s becomes "2 min
            // 05 s", while 42 s shows as "42 s".
            float remaining = Mathf.Max(0f, GetRemaningTime());
            int minutes = (int)(remaining / 60f);
            int seconds = (int)(remaining % 60f);
            string rem = minutes > 0
                ? string.Format("{0} min {1:00} s", minutes, seconds)
                : string.Format("{0} s", seconds);
            return Localization.instance.Localize(m_tooltip)
                 + "\nPozostało: <color=orange>" + rem + "</color>";
        }
    }

    internal static class RaidhoCooldown
    {
        public const string SEName = "SE_RuneOfRaidhoCD";
        /// <summary>
        /// Every lookup uses this hash, so it must come from the same name that Register gives the
        /// effect.
        /// </summary>
        static readonly int s_hash = StringExtensionMethods.GetStableHashCode(SEName);

        static Sprite s_icon;

        public static void Register()
        {
            try
            {
                s_icon = LoadIcon();
                SE_RaidhoCooldown eff = ScriptableObject.CreateInstance<SE_RaidhoCooldown>();
                eff.name = SEName;
                eff.m_name = "$se_runeofraidho_cd";
                eff.m_tooltip = "$se_runeofraidho_cd_tooltip";
                eff.m_icon = s_icon;
                eff.m_ttl = 600f;
                eff.m_hidden = false;
                Jotunn.Managers.ItemManager.Instance.AddStatusEffect(
                    new Jotunn.Entities.CustomStatusEffect(eff, fixReference: false));
            }
            catch (Exception ex)
            {
                // If registration fails, it is only logged.
                RuneOfRaidhoPlugin.Log.LogWarning("SE Raidho CD: " + ex.Message);
            }
        }

        static Sprite LoadIcon()
        {
            try
            {
                Texture2D tex = RuneVisual.GlyphTexture();
                if (tex == null) return null;
                // The sprite covers the whole glyph texture, with its pivot at the centre.
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            catch (Exception ex) { MagiaLog.Site("RaidhoCooldown.L54", ex); return null; }
        }

        /// <summary>True while the Raidho cooldown effect is active.</summary>
        public static bool IsOnCooldown(Player p)
        {
            if (p == null) return false;
            SEMan se = p.GetSEMan();
            return se != null && se.HaveStatusEffect(s_hash);
        }

        /// <summary>Remaining seconds (0 = ready).</summary>
        public static float Remaining(Player p)
        {
            if (p == null) return 0f;
            SEMan se = p.GetSEMan();
            StatusEffect se2 = se != null ? se.GetStatusEffect(s_hash) : null;
            if (se2 == null) return 0f;
            return Mathf.Max(0f, se2.GetRemaningTime());
        }

        public static void Apply(Player p, float seconds)
        {
            // Durations of 0.5 s or less are ignored.
            if (p == null || seconds <= 0.5f) return;
            SEMan se = p.GetSEMan();
            if (se == null) return;
            // Any running cooldown is removed first, and the new instance then gets the requested
            // lifetime and a time reset, so the given seconds count from now.
            if (se.HaveStatusEffect(s_hash))
                se.RemoveStatusEffect(s_hash, true);
            StatusEffect inst = se.AddStatusEffect(s_hash, true, 0, 0f, (short)-1);
            if (inst != null)
            {
                inst.m_ttl = seconds;
                inst.ResetTime();
            }
        }
    }
}
