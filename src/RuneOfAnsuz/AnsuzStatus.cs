/*
 * Registers two timed status effects, one marking an Ansuz flight and one its cooldown, and gives
 * other code helpers to start, restart, query and remove them on a player. Registration builds
 * both effects once, with a shared embedded icon and a placeholder lifetime of 600 s. The apply
 * helpers overwrite that lifetime on each use and restart the timer. Lookups use stable hashes of
 * the same names used at registration, so renaming one side breaks every helper.
 */
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace RuneOfAnsuz
{
    public class SE_AnsuzFlight : StatusEffect
    {
        public override string GetTooltipString()
        {
            // Clamped at zero so the tooltip never shows a negative estimate.
            float remaining = Mathf.Max(0f, GetRemaningTime());
            return Localization.instance.Localize(m_tooltip) + string.Format("\nSzacowany lot: <color=orange>{0:0} s</color>", remaining);
        }
    }
    public class SE_AnsuzCooldown : StatusEffect
    {
        public override string GetTooltipString()
        {
            float remaining = Mathf.Max(0f, GetRemaningTime());
            // For example, 125.7 s remaining gives 2 minutes and 5 seconds, shown as "2 min 05 s".
            // Under a minute, 42.3 s shows as "42 s".
            int minutes = (int)(remaining / 60f), seconds = (int)(remaining % 60f);
            string text = minutes > 0 ? string.Format("{0} min {1:00} s", minutes, seconds) : string.Format("{0} s", seconds);
            return Localization.instance.Localize(m_tooltip) + "\nPozostało: <color=orange>" + text + "</color>";
        }
    }
    internal static class AnsuzStatus
    {
        public const string FlightName = "SE_RuneOfAnsuzFlight";
        public const string CdName = "SE_RuneOfAnsuzCD";
        private static readonly int s_flightHash = StringExtensionMethods.GetStableHashCode(FlightName);
        private static readonly int s_cdHash = StringExtensionMethods.GetStableHashCode(CdName);
        public static void Register()
        {
            try
            {
                Sprite icon = LoadIcon();
                // The 600 s lifetime is only a default; ApplyFlight and ApplyCooldown replace it
                // every time they succeed.
                var flight = ScriptableObject.CreateInstance<SE_AnsuzFlight>(); flight.name = FlightName; flight.m_name = "$se_ansuz_name"; flight.m_tooltip = "$se_ansuz_start"; flight.m_icon = icon; flight.m_ttl = 600f; flight.m_startMessage = ""; flight.m_stopMessage = "";
                flight.m_startMessageType = MessageHud.MessageType.TopLeft; flight.m_stopMessageType = MessageHud.MessageType.TopLeft;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(flight, false));
                var cd = ScriptableObject.CreateInstance<SE_AnsuzCooldown>(); cd.name = CdName; cd.m_name = "$se_ansuz_cd_name"; cd.m_tooltip = "$se_ansuz_cd_name"; cd.m_icon = icon; cd.m_ttl = 600f;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(cd, false));
            }
            catch (System.Exception e) { RuneOfAnsuzPlugin.Log.LogWarning("Ansuz SE: " + e.Message); }
        }
        private static Sprite LoadIcon()
        {
            try
            {
                // Reads the embedded PNG fully, looping because a single Read may return fewer
                // bytes than asked. LoadImage is found by reflection in either the ImageConversion
                // module or the core engine assembly. If the resource is absent, the method is
                // missing or decoding fails, the icon is null and both effects register without
                // one.
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("RuneOfAnsuz.icon.png")) { if (stream == null) return null; var bytes = new byte[stream.Length]; int offset = 0; while (offset < bytes.Length) { int read = stream.Read(bytes, offset, bytes.Length - offset); if (read <= 0) break; offset += read; } Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, anisoLevel = 4 }; var conversion = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule") ?? System.Type.GetType("UnityEngine.ImageConversion, UnityEngine"); var loadImage = conversion?.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]) }, null); if (loadImage == null || !(bool)loadImage.Invoke(null, new object[] { tex, bytes })) return null; return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)); }
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzStatus.L91", e); return null; }
        }
        public static void ApplyFlight(Player p, float estimateSec)
        {
            if (p?.GetSEMan() == null) return;
            var seman = p.GetSEMan();
            var st = seman.GetStatusEffect(s_flightHash);
            // An active flight effect is reused rather than stacked; a new one is added only when
            // none exists.
            if (st == null) st = seman.AddStatusEffect(s_flightHash, true);
            // Lifetime has a 5 s floor, so an estimate of 3 s becomes 5 s while 40 s stays 40 s.
            // ResetTime restarts the countdown so the new lifetime counts from now.
            if (st != null) { st.m_ttl = Mathf.Max(5f, estimateSec); st.ResetTime(); }
        }
        public static void ClearFlight(Player p)
        {
            // Removal errors are logged rather than thrown, so callers can clear the flight during
            // teardown without their own guard.
            try { p?.GetSEMan()?.RemoveStatusEffect(s_flightHash, true); }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzStatus.ClearFlight#1", e); }
        }
        public static void ApplyCooldown(Player p, float seconds)
        {
            // Cooldowns of 0.5 s or less are ignored, and any current cooldown stays in place.
            if (p?.GetSEMan() == null || seconds <= 0.5f) return;
            var seman = p.GetSEMan();
            // Any existing cooldown is removed first so the fresh effect starts with the new
            // duration, whether that is longer or shorter than what was left.
            if (seman.HaveStatusEffect(s_cdHash)) seman.RemoveStatusEffect(s_cdHash, true);
            var st = seman.AddStatusEffect(s_cdHash, true);
            if (st != null) { st.m_ttl = seconds; st.ResetTime(); }
        }
        public static bool HaveCooldown(Player p) { return p?.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(s_cdHash); }
        public static void ClearCooldown(Player p)
        {
            try { p?.GetSEMan()?.RemoveStatusEffect(s_cdHash, true); }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzStatus.ClearCooldown#1", e); }
        }
    }
}
