/*
 * Adds the Thurisaz stats and controls to the item tooltip by patching a static
 * ItemDrop.ItemData.GetTooltip overload whose first two parameters are the item and an int. The
 * postfix runs only for rune items and takes every figure from the plugin's per-level helpers.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RuneOfThurisaz
{
    internal static class TooltipPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                // Only static methods are searched, and the first one returning string with
                // (ItemData, int, …) parameters is taken.
                var target = typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "GetTooltip" && m.ReturnType == typeof(string)
                        && m.GetParameters().Length >= 2
                        && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
                        && m.GetParameters()[1].ParameterType == typeof(int));
                if (target == null)
                {
                    RuneOfThurisazPlugin.Log.LogWarning("Brak GetTooltip.");
                    return;
                }
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(TooltipPatch), nameof(Postfix)));
            }
            catch (Exception e)
            {
                RuneOfThurisazPlugin.Log.LogWarning("Patch opisu: " + e.Message);
            }
        }

        /// <summary>
        /// __args holds the original arguments, so the overload's other parameters do not matter to
        /// the postfix.
        /// </summary>
        private static void Postfix(ref string __result, object[] __args)
        {
            try
            {
                var item = __args[0] as ItemDrop.ItemData;
                if (!RuneOfThurisazPlugin.IsRune(item))
                {
                    return;
                }
                // Uses the second argument as the level when it is a boxed int, otherwise the
                // item's quality, then clamps it; a level of 4 or more also adds the
                // pressure-release line.
                int level = RuneOfThurisazPlugin.ClampLevel(__args[1] is int q ? q : item.m_quality);
                float stop = RuneOfThurisazPlugin.StopSecondsFor(level);
                float knock = RuneOfThurisazPlugin.KnockForceFor(level);
                float maxW = RuneOfThurisazPlugin.MaxWidthFor(level);
                float wallDps = RuneOfThurisazPlugin.WallDpsFor(level);
                // Wall push is the spike knockback times the wall multiplier and is shown only
                // above 0.05. The quick-click figure is 10% of the full volley damage.
                float wallPush = knock * RuneOfThurisazPlugin.WallPushMulValue();
                float damage = RuneOfThurisazPlugin.DamageFor(level);
                string push = wallPush > 0.05f ? string.Format(" · pchnięcie {0:0}", wallPush) : "";
                // The added text is built in full before the assignment, so an exception leaves
                // the original tooltip unchanged and is only logged.
                __result += "\n\n<color=#F07A50>Thurisaz</color>"
                    + string.Format(" · stop {0:0.#} s", stop)
                    + (knock > 0.05f ? string.Format(" · odrzut kolca {0:0}", knock) : " · bez odrzutu")
                    + string.Format(" · ściana 2–{0:0} m · {1:0.#} obrażeń na sekundę", maxW, wallDps)
                    + push
                    + string.Format("\n<color=yellow>lewy przycisk myszy</color> – ładuj chmurę kolców (od 1 do 5) i puść: salwa w celownik (pełna salwa ≈ {0:0.#} obrażeń, szybki klik ≈ {1:0.#})",
                        damage, damage * 0.1f)
                    + "\n<color=yellow>lewy przycisk myszy i E</color> – łukowa granica wokół ciebie: <color=yellow>mysz</color> obraca, <color=yellow>kółko</color> = szerokość"
                    + "\nTy, sojusznicy i oswojone zwierzęta przechodzicie przez granicę; wrogowie nie"
                    + "\nHover na granicy + <color=yellow>E</color> – dolej eitr · <color=yellow>E+kółko</color> – poszerz/zwęź"
                    + "\n<color=yellow>prawy przycisk myszy</color> – zgaś granicę"
                    + "\nWięź: w kręgu Kenaz = podpalenie · w kręgu Tiwaz = krwawienie+spowolnienie (2 eitru na sekundę z kręgu)"
                    + (level >= 4 ? "\nCelownik na granicy i lewy przycisk myszy – Uwolnienie presji (pas przed ścianą)" : "");
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfThurisaz/TooltipPatch.Postfix#1", ex);
            }
        }

    }
}
