/*
 * Builds the hover texts for the Bifrost ring and a linked pedestal, recognises and counts essence
 * items, and holds small rules for map opening, body rotation, healing and the inner core's
 * placement. LinkedDistanceText extends MagiaBifrostAudit908Rules.DistanceText so that a linked
 * pedestal never reads as missing. RingIdleHover builds ring text with no action prompt, and
 * RingHoverHasActionPrompt detects such prompts. CountEssence sums the stacks whose names
 * IsEssenceName accepts. SelfTest checks each rule on fixed inputs and reports the first failure
 * in why.
 */
using System;
using System.Globalization;
using MagiaRuniczna;

namespace MagiaRuniczna
{
    internal static class MagiaBifrostAudit910Rules
    {
        internal const string LinkedPrefix = "Krąg: połączony";
        internal const string NeedsPedestal = "Potrzeba piedestału Bifrostu przy kręgu.";

        /// <summary>Hover line on linked pedestal (distance from ring; may be &gt;6 m).</summary>
        internal static string LinkedDistanceText(bool linked, float dist, bool havePos)
        {
            // An unlinked pedestal falls back to the shared distance text, so it can still show
            // the missing line.
            if (!linked)
            {
                return MagiaBifrostAudit908Rules.DistanceText(dist);
            }
            // A linked pedestal with no position, or with a negative or sentinel distance, shows
            // the prefix alone and never the missing text. The 998.5 limit matches the missing
            // threshold in DistanceText.
            if (!havePos || dist < 0f || dist >= 998.5f)
            {
                return LinkedPrefix;
            }
            // Uses the same comma formatting as DistanceText. SelfTest expects a link of about 3.1
            // m to read "Krąg: połączony, 3,1 m".
            var s = dist.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');
            return LinkedPrefix + ", " + s + " m";
        }

        /// <summary>Ring hover does not open map; pedestal does when linked.</summary>
        internal static string RingIdleHover(bool linked, string heartLine)
        {
            // An unlinked ring only tells the player that a pedestal is needed.
            if (!linked)
            {
                return "Bifrost. " + NeedsPedestal;
            }
            // A null heart line counts as empty. A non-empty line gets a trailing space unless it
            // already ends with a space or a period; for example, "Serce w piedestale 28/100. " is
            // kept as it is.
            var line = heartLine ?? "";
            if (line.Length > 0 && !line.EndsWith(" ") && !line.EndsWith("."))
            {
                line += " ";
            }
            return "Bifrost. " + line;
        }

        /// <summary>
        /// Treats the hover as offering an action if it contains "E:", "E :", "MapModeHint" or
        /// "Przytrzymaj" (case-sensitive), or "zwiad" in any case. Null or empty text has no
        /// prompt.
        /// </summary>
        internal static bool RingHoverHasActionPrompt(string hover)
        {
            if (string.IsNullOrEmpty(hover))
            {
                return false;
            }
            if (hover.IndexOf("E:", StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            if (hover.IndexOf("E :", StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            if (hover.IndexOf("MapModeHint", StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            if (hover.IndexOf("zwiad", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            if (hover.IndexOf("Przytrzymaj", StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// These fixed answers are checked together in SelfTest: the ring does not open the map on
        /// use, and a linked pedestal does.
        /// </summary>
        internal static bool RingOpensMapOnUse()
        {
            return false;
        }

        /// <summary>Pedestal opens map only when linked (audit 910).</summary>
        internal static bool PedestalOpensMapWhenLinked()
        {
            return true;
        }

        /// <summary>Recognize essence by shared token, display text or prefab name.</summary>
        internal static bool IsEssenceName(string sharedName, string prefabName)
        {
            // Shared names must match exactly, except "Essence", which matches in any letter case.
            if (!string.IsNullOrEmpty(sharedName))
            {
                if (string.Equals(sharedName, "$item_magiaruniczna_esencja", StringComparison.Ordinal))
                {
                    return true;
                }
                if (string.Equals(sharedName, "item_magiaruniczna_esencja", StringComparison.Ordinal))
                {
                    return true;
                }
                if (string.Equals(sharedName, "Esencja", StringComparison.Ordinal))
                {
                    return true;
                }
                if (string.Equals(sharedName, "Essence", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(prefabName))
            {
                var p = prefabName;
                // A "(Clone)" suffix is cut off before comparing, so
                // "MagiaRuniczna_Esencja(Clone)" matches. The cut only happens when the marker
                // does not start at index 0.
                int paren = p.IndexOf("(Clone)", StringComparison.Ordinal);
                if (paren > 0)
                {
                    p = p.Substring(0, paren);
                }
                if (string.Equals(p, "MagiaRuniczna_Esencja", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds the stacks of the entries that IsEssenceName accepts and skips counts of zero or
        /// less. Null sharedNames or stacks, or n of zero or less, returns 0. prefabNames may be
        /// null or shorter, in which case that entry's prefab name is empty. n must not exceed the
        /// lengths of sharedNames and stacks. In SelfTest, wood 10, essence 7 and "Esencja" 3 give
        /// 10.
        /// </summary>
        internal static int CountEssence(
            string[] sharedNames,
            string[] prefabNames,
            int[] stacks,
            int n)
        {
            if (sharedNames == null || stacks == null || n <= 0)
            {
                return 0;
            }
            int c = 0;
            for (var i = 0; i < n; i++)
            {
                var pref = prefabNames != null && i < prefabNames.Length ? prefabNames[i] : "";
                if (IsEssenceName(sharedNames[i], pref))
                {
                    var s = stacks[i];
                    if (s > 0)
                    {
                        c += s;
                    }
                }
            }
            return c;
        }

        /// <summary>Never write body rotation while on cloud/session transfer.</summary>
        internal static bool MaySetBodyRotation(bool onCloud)
        {
            return !onCloud;
        }

        /// <summary>Snow recovery: in-flight sessions may be on cloud — never heal/snow while session is live.</summary>
        internal static bool MayHeal(bool sessionActive, bool onCloud)
        {
            if (sessionActive || onCloud)
            {
                return false;
            }
            return true;
        }

        /// <summary>Inner core must stay below cube top (no Z-fight with jewel face — audit 910).</summary>
        internal const float CoreInset = 0.4f;

        /// <summary>Violet body tint, not pure white.</summary>
        internal const float BodyVioletR = 0.42f;
        internal const float BodyVioletG = 0.16f;
        internal const float BodyVioletB = 0.72f;

        /// <summary>
        /// Compares the core's top face with the cube's top at cubeSize/2, within 0.01. The core's
        /// top is its local Y plus half of cubeSize times coreScale. For example, size 0.36, scale
        /// 0.48 and Y 0.0936 give 0.0936 + 0.0864 = 0.18, which equals the top. Scale CoreInset at
        /// Y 0 gives 0.072, which is inside.
        /// </summary>
        internal static bool CoreCoplanarWithTop(float cubeSize, float coreScale, float coreLocalY)
        {
            float top = cubeSize * 0.5f;
            float halfH = cubeSize * coreScale * 0.5f;
            return Math.Abs((coreLocalY + halfH) - top) < 0.01f;
        }

        /// <summary>
        /// Checks, in order: linked and unlinked distance text, ring hover text without prompts,
        /// which object opens the map, essence recognition and counting, rotation and heal gating,
        /// and core placement. The first failure returns false with its reason.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            var link = MagiaBifrostPedestalRules.LinkDistance(810.09f, 4227.29f, 813.19f, 4227.38f);
            var linkedTxt = LinkedDistanceText(true, link, true);
            if (linkedTxt.IndexOf("brak", StringComparison.OrdinalIgnoreCase) >= 0
                || linkedTxt.IndexOf(LinkedPrefix, StringComparison.Ordinal) < 0
                || linkedTxt.IndexOf("3,1", StringComparison.Ordinal) < 0)
            {
                why = "powiązany piedestał ma pokazać Krąg: połączony, 3,1 m, nie brak";
                return false;
            }
            if (LinkedDistanceText(true, 999f, false).IndexOf("brak", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                why = "powiązany bez pozycji nie mówi 'brak'";
                return false;
            }
            if (LinkedDistanceText(false, 999f, false) != MagiaBifrostAudit908Rules.DistanceMissing)
            {
                why = "niepowiązany bez kręgu = Krąg: brak";
                return false;
            }
            var idleNo = RingIdleHover(false, "");
            if (idleNo.IndexOf("piedesta", StringComparison.OrdinalIgnoreCase) < 0 || RingHoverHasActionPrompt(idleNo))
            {
                why = "krąg bez piedestału: komunikat, bez E";
                return false;
            }
            var idleYes = RingIdleHover(true, "Serce w piedestale 28/100. ");
            if (idleYes.IndexOf("28/100", StringComparison.Ordinal) < 0
                || RingHoverHasActionPrompt(idleYes)
                || idleYes.IndexOf("zwiad", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                why = "krąg z piedestałem: status, bez podpowiedzi E/mapy";
                return false;
            }
            if (RingOpensMapOnUse() || !PedestalOpensMapWhenLinked())
            {
                why = "mapę otwiera piedestał, nie krąg";
                return false;
            }
            if (!IsEssenceName("$item_magiaruniczna_esencja", "")
                || !IsEssenceName("Esencja", "")
                || !IsEssenceName("Essence", "")
                || !IsEssenceName("", "MagiaRuniczna_Esencja")
                || !IsEssenceName("", "MagiaRuniczna_Esencja(Clone)")
                || IsEssenceName("$item_magiaruniczna_serce", "SurtlingCore")
                || IsEssenceName("", "Crystal"))
            {
                why = "rozpoznanie esencji: token, nazwa, prefab";
                return false;
            }
            var names = new[] { "$item_wood", "$item_magiaruniczna_esencja", "Esencja" };
            var pref = new[] { "Wood", "MagiaRuniczna_Esencja", "foo" };
            var st = new[] { 10, 7, 3 };
            if (CountEssence(names, pref, st, 3) != 10)
            {
                why = "liczenie esencji po tokenie i nazwie (7+3)";
                return false;
            }
            if (MaySetBodyRotation(true) || !MaySetBodyRotation(false))
            {
                why = "w locie nie ruszamy rotacji ciała";
                return false;
            }
            if (MayHeal(true, false) || MayHeal(false, true) || !MayHeal(false, false))
            {
                why = "leczenie nigdy w sesji chmury";
                return false;
            }
            if (!CoreCoplanarWithTop(0.36f, 0.48f, 0.0936f))
            {
                why = "wykrycie starego rdzenia w płaszczyźnie wierzchu";
                return false;
            }
            if (CoreCoplanarWithTop(0.36f, CoreInset, 0f))
            {
                why = "nowy rdzeń ma być wewnątrz, nie w płaszczyźnie wierzchu";
                return false;
            }
            why = "ok: 910 mapa z piedestału, krąg tylko wejście, Krąg: połączony X m, "
                + "esencja po nazwie, chmura bez rotacji, serce bez z-fight";
            return true;
        }
    }
}
