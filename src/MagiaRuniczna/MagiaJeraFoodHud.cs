/*
 * Rewrites the local player's food timer texts on the HUD to show real remaining time. This
 * happens only while the Food20 amulet effect is active and the worn amulet has charge above zero.
 * A Harmony postfix on Hud.UpdateFood reads the timer texts through a cached field accessor and
 * pairs each text with the food at the same index. RealSeconds models the food clock running at a
 * reduced speed while the battery lasts and at normal speed afterwards. Format turns the result
 * into a short label. Icon creates or toggles a named child image under a timer text.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    /// <summary>Jera: na pasku jedzenia widać realny czas posiłku, gdy aktywny amulet na szyi ma baterię.
    /// Czysto kosmetyczne: nie zmienia logiki jedzenia.</summary>
    internal static class MagiaJeraFoodHud
    {
        private const string IconName = "MagiaJeraIkona";
        /// <summary>
        /// Accessor for Hud.m_foodTime, created on the first Postfix call and reused afterwards.
        /// </summary>
        private static AccessTools.FieldRef<Hud, TMP_Text[]> s_times;
        /// <summary>
        /// The Jera sprite, loaded lazily the first time an icon has to be created.
        /// </summary>
        private static Sprite s_icon;

        /// Podpina postfix do Hud.UpdateFood.
        internal static void Apply(Harmony harmony)
        {
            try
            {
                var update = AccessTools.Method(typeof(Hud), "UpdateFood");
                // Without the method, a warning is logged and no patch is applied.
                if (update == null) { MagiaRunicznaPlugin.Log.LogWarning("Jera HUD: brak Hud.UpdateFood"); return; }
                harmony.Patch(update, postfix: new HarmonyMethod(typeof(MagiaJeraFoodHud), nameof(Postfix)));
                MagiaRunicznaPlugin.Log.LogInfo("Jera HUD (0.37.19): licznik jedzenia podpięty");
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaJeraFoodHud.Apply", e); }
        }

        /// Realny czas jednego posiłku (z amuletem Jera). vanilla — sekundy wg FOOD_RATE (m_time/Game.m_foodRate).
        /// charge — pozostała bateria. drainPerSec — zużycie baterii na sekundę.
        /// slow — ułamek spowolnienia (0..0.95). charge/drainPerSec = czas drenażu baterii.
        /// Dalej czas idzie normalnie (1:1).
        internal static float RealSeconds(float vanilla, float charge, float drainPerSec, float slow)
        {
            if (vanilla <= 0f) return 0f;
            // k is the speed of the food clock while the battery lasts. Slow is clamped so k never
            // falls below 0.05.
            float k = 1f - Mathf.Clamp(slow, 0f, 0.95f);
            // With no charge or no drain, the vanilla time is returned unchanged.
            if (charge <= 0f || drainPerSec <= 0f) return vanilla;
            // The number of real seconds the battery lasts.
            float drainReal = charge / drainPerSec;
            // If the food would run out before the battery, the whole time is stretched by 1/k.
            // For example, vanilla 10 s with slow 0.2 gives 12.5 s.
            if (vanilla <= k * drainReal) return vanilla / k;
            // Otherwise the battery seconds are added to the remaining food time at 1:1. With
            // vanilla 100, charge 1, drain 0.05 and k 0.8, drainReal is 20 and k·drainReal is 16,
            // giving 20 + 84 = 104 s.
            return drainReal + (vanilla - k * drainReal);
        }

        /// Format licznika: od 60 s minuty zaokrąglone w górę, poniżej sekundy zaokrąglone w dół.
        internal static string Format(float sec)
        {
            // 60 s shows as "1m", 61 s as "2m", and 59.9 s as "59s".
            return sec >= 60f
                ? Mathf.CeilToInt(sec / 60f) + "m"
                : Mathf.FloorToInt(sec) + "s";
        }

        /// Kolor licznika i ikony Jera.
        internal static readonly Color Tint = new Color(0.77f, 0.89f, 0.74f, 1f);

        /// Gdy amulet nie jest naprawdę aktywny, licznik zostaje vanilla.
        private static void Postfix(Hud __instance, Player player)
        {
            try
            {
                // Only the local player's HUD is touched.
                if (__instance == null || player == null || player != Player.m_localPlayer) return;
                var times = s_times ?? (s_times = AccessTools.FieldRefAccess<Hud, TMP_Text[]>("m_foodTime"));
                var arr = times(__instance);
                if (arr == null) return;

                bool aktywny = MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.Food20);
                float charge = 0f;
                // A passive effect without a worn amulet, or with an empty battery, leaves every
                // timer in its vanilla state.
                if (aktywny) { var worn = MagiaAmuletWear.WornAmuletOf(player); charge = worn != null ? MagiaAmulet.ChargeOf(worn) : 0f; aktywny = charge > 0f; }

                var foods = player.GetFoods();
                // Guards the division below: a non-positive food rate is treated as 1.
                float rate = Game.m_foodRate > 0f ? Game.m_foodRate : 1f;

                for (int i = 0; i < arr.Length; i++)
                {
                    var tx = arr[i];
                    if (tx == null) continue;
                    // Timer i is assumed to belong to food i. Inactive timer objects are left
                    // alone.
                    bool mine = aktywny && foods != null && i < foods.Count && foods[i] != null && tx.gameObject.activeSelf;

                    // Every call passes show = false, so an existing icon is hidden and no new one
                    // is created.
                    Icon(tx, false);
                    if (!mine) continue;

                    // Battery drain of 0.05 per second and a slowdown of 0.2 are fixed here.
                    float real = RealSeconds(foods[i].m_time / rate, charge, 0.05f, 0.2f);
                    tx.text = MagiaLang.Tr(Format(real));
                    // Below 25 s the alpha follows a sine of Time.time at 10 rad/s, around 0.4
                    // with amplitude 0.6. At 25 s and above it stays at 1.
                    float pulse = real >= 25f ? 1f : 0.4f + Mathf.Sin(Time.time * 10f) * 0.6f;
                    tx.color = new Color(Tint.r, Tint.g, Tint.b, pulse);
                }
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaJeraFoodHud.Postfix", e); }
        }

        /// <summary>
        /// Looks the icon up by name under the text. It creates the icon only when showing and the
        /// sprite is available, and otherwise returns null when none exists.
        /// </summary>
        private static Image Icon(TMP_Text tx, bool show)
        {
            var existing = tx.transform.Find(IconName);
            if (existing == null)
            {
                if (!show) return null;
                if (s_icon == null) s_icon = MagiaBookIcon.For(MagiaRuneId.Jeran, false);
                if (s_icon == null) return null;
                var go = new GameObject(IconName, typeof(RectTransform), typeof(Image));
                go.transform.SetParent(tx.transform, false);
                var img = go.GetComponent<Image>();
                img.sprite = s_icon;
                img.raycastTarget = false;
                img.preserveAspect = true;
                img.color = new Color(Tint.r, Tint.g, Tint.b, 0.85f);
                img.rectTransform.sizeDelta = new Vector2(12f, 12f);
                existing = go.transform;
            }
            if (existing.gameObject.activeSelf != show) existing.gameObject.SetActive(show);
            return existing.GetComponent<Image>();
        }
    }
}
