/*
 * Decides where a Bifrost pedestal may stand beside a ring, how its essence stock is bounded,
 * filled and spent, and builds its hover and status texts. Placement goes through LinkDistance on
 * the XZ plane, then CheckPlace or InLinkRange, and the resulting PlaceIssue feeds PlaceMessage,
 * UnboundStatus and HoverStatusText. Essence handling runs DecideEssencePay to pick a source, then
 * AfterPay, FillAmount or AfterFill, all capped through ClampEssenceMax. Every member is a static
 * pure function or constant with no shared mutable state, and SelfTest calls them with fixed
 * inputs to check these rules together.
 */
using System;
using System.Text;

namespace MagiaRuniczna
{
    internal static class MagiaBifrostPedestalRules
    {
        /// <summary>
        /// Result of a placement check, in the order CheckPlace tests for it: missing ring first,
        /// then distance, then whether the ring is already taken.
        /// </summary>
        internal enum PlaceIssue
        {
            Ok,
            NoRing,
            TooFar,
            TooClose,
            RingTaken
        }

        /// <summary>
        /// Source chosen to pay an essence price; the implicit values are None = 0, Pedestal = 1
        /// and Inventory = 2.
        /// </summary>
        internal enum PaySrc
        {
            None,
            Pedestal,
            Inventory
        }

        internal const string PrefabName = "MagiaRuniczna_BifrostPiedestal";
        internal const string NamePl = "Piedestał Bifrostu";
        internal const string DescPl = "Stawiany przy kręgu Bifrostu. Tutaj wkłada się Serce Runiczne i esencję — skoki i mosty biorą zapas z piedestału.";

        /// <summary>
        /// Linking distances in metres, measured flat on the XZ plane; a valid link lies between
        /// MinLink and LinkRange, with 0.001 slack on both ends.
        /// </summary>
        internal const float LinkRange = 6f;
        internal const float MinLink = 2.2f;
        internal const int DefaultEssenceMax = 200;

        /// <summary>
        /// Integer codes that do not match the PaySrc numbering (Pedestal is 1 in both, but
        /// Inventory is 2 in the enum and 0 here), so values must not be cast between the two.
        /// </summary>
        internal const int PayFromInventory = 0;
        internal const int PayFromPedestal = 1;

        internal const string KRingUser = "mr_bf_ped_ring_u";
        internal const string KRingId = "mr_bf_ped_ring_i";
        internal const string KPedUser = "mr_bf_ped_u";
        internal const string KPedId = "mr_bf_ped_i";
        internal const string KHeart = "mr_bf_serce";
        internal const string KCharges = "mr_bf_skoki";
        internal const string KMigrated = "mr_bf_skoki_v2";
        internal const string KEssence = "mr_bf_esencja";
        internal const string KPaySrc = "mr_bf_pay_src";

        /// <summary>
        /// Heart height is the bowl rim plus a gap that is larger while the ring is active;
        /// HeartHoverY combines them.
        /// </summary>
        internal const float BowlRimY = 1.355f;
        internal const float HeartGapIdle = 0.04f;
        internal const float HeartGapActive = 0.26f;
        internal const float HeartRiseSpeed = 0.9f;

        internal const string HeartExhaustedMessage =
            "Serce wyczerpane – włóż nowe Serce Runiczne w piedestał";
        internal const string NoRingMessage = "Brak kręgu w zasięgu (6 m)";
        internal const string LinkedMessage = "Piedestał Bifrostu — powiązany z kręgiem";
        internal const string TooFarMessage = "Za daleko od kręgu (maks. 6 m)";
        internal const string TooCloseMessage = "Za blisko kręgu (kolizja z obręczą)";
        internal const string RingTakenMessage = "Ten krąg ma już piedestał";
        internal const string UnboundHint = "W panelu: Odłącz od kręgu";
        internal const string BindHint = "E: otwórz panel (powiązanie, esencja, mapa)";
        internal const string MountHint = "E: otwórz panel (Serce, esencja, mapa)";
        internal const string FillHint =
            "E: otwórz panel (mapa, esencja, odłączenie)";
        internal const string PanelHint =
            "E: otwórz panel (mapa, esencja, odłączenie)";
        /// <summary>
        /// Idle gives 1.355 + 0.04 = 1.395 and active gives 1.355 + 0.26 = 1.615, the two heights
        /// SelfTest checks.
        /// </summary>
        internal static float HeartHoverY(bool active)
        {
            return BowlRimY + (active ? HeartGapActive : HeartGapIdle);
        }

        /// <summary>
        /// Any nonzero phase raises the heart, including negative values; only phase 0 keeps it at
        /// the idle height.
        /// </summary>
        internal static bool RingPhaseRaisesHeart(int fxPhase)
        {
            return fxPhase != 0;
        }

        /// <summary>
        /// A maximum below 1 falls back to the default instead of becoming 0 or negative, and
        /// anything above 999 is capped, so 0 gives 200 and 1500 gives 999.
        /// </summary>
        internal static int ClampEssenceMax(int v)
        {
            if (v < 1)
            {
                return DefaultEssenceMax;
            }

            return v > 999 ? 999 : v;
        }

        /// <summary>
        /// The cap is cleaned first, so a bad max such as 0 still caps at 200; for example, stock
        /// 250 with max 200 gives 200, and stock -5 gives 0.
        /// </summary>
        internal static int ClampStock(int stock, int max)
        {
            int cap = ClampEssenceMax(max);
            if (stock < 0)
            {
                return 0;
            }

            return stock > cap ? cap : stock;
        }

        /// <summary>
        /// The 0.001 slack makes both bounds inclusive against float rounding, so 2.1995 m still
        /// counts as far enough and 6.0005 m as close enough. A taken ring only shows up as
        /// RingTaken when the distance is valid, because the distance tests come first.
        /// </summary>
        internal static PlaceIssue CheckPlace(bool ringFound, float dist, bool ringAlreadyLinked)
        {
            if (!ringFound)
            {
                return PlaceIssue.NoRing;
            }

            if (dist + 0.001f < MinLink)
            {
                return PlaceIssue.TooClose;
            }

            if (dist > LinkRange + 0.001f)
            {
                return PlaceIssue.TooFar;
            }

            return ringAlreadyLinked ? PlaceIssue.RingTaken : PlaceIssue.Ok;
        }

        /// <summary>
        /// Uses the same slack as CheckPlace, so both agree on the boundaries: 2.2 and 6.0 pass,
        /// while 2.15 and 6.2 fail.
        /// </summary>
        internal static bool InLinkRange(float dist)
        {
            return dist >= MinLink - 0.001f && dist <= LinkRange + 0.001f;
        }

        /// <summary>
        /// Height is ignored, so a ring above or below the pedestal at the same X and Z has
        /// distance 0; for example, (0,0) to (3,0) is 3.
        /// </summary>
        internal static float LinkDistance(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx;
            float dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Ok gets its own prompt inviting the player to open the panel; every other issue reuses
        /// the placement message, so the hover names the real reason rather than always reporting a
        /// missing ring.
        /// </summary>
        internal static string UnboundStatus(PlaceIssue issue)
        {
            if (issue == PlaceIssue.Ok)
            {
                return "Krąg w zasięgu. E: otwórz panel (powiązanie, esencja, mapa)";
            }

            return issue == PlaceIssue.NoRing ? NoRingMessage : PlaceMessage(issue);
        }

        internal static string DistanceText(float dist)
        {
            return MagiaBifrostAudit908Rules.DistanceText(dist);
        }

        /// <summary>
        /// The distance overloads build the plain text first and then pass it with the distance to
        /// MagiaBifrostAudit908Rules.StatusWithDistance.
        /// </summary>
        internal static string UnboundStatus(PlaceIssue issue, float dist)
        {
            string s = UnboundStatus(issue);
            return MagiaBifrostAudit908Rules.StatusWithDistance(s, dist);
        }

        internal static string PlaceMessage(PlaceIssue issue, float dist)
        {
            string s = PlaceMessage(issue);
            return MagiaBifrostAudit908Rules.StatusWithDistance(s, dist);
        }

        /// <summary>
        /// Two lines: the localized name, then a yellow bold E key prompt; SelfTest requires that
        /// it contains no essence line.
        /// </summary>
        internal static string ShortHoverText()
        {
            return NamePl + "\n[<color=yellow><b>E</b></color>] Otwórz";
        }

        internal static string HoverText(
            bool linked,
            int chargesLeft,
            int chargesMax,
            int essence,
            int essenceMax,
            bool heartInInv,
            bool essenceInInv,
            PlaceIssue nearby,
            float dist)
        {
            return ShortHoverText();
        }

        /// <summary>
        /// Maps each non-Ok issue to its fixed message and is the source for both UnboundStatus and
        /// the distance overload.
        /// </summary>
        internal static string PlaceMessage(PlaceIssue issue)
        {
            return issue == PlaceIssue.NoRing ? NoRingMessage
                : issue == PlaceIssue.TooFar ? TooFarMessage
                : issue == PlaceIssue.TooClose ? TooCloseMessage
                : issue == PlaceIssue.RingTaken ? RingTakenMessage
                : "";
        }

        /// <summary>
        /// Inventory is tried first and the pedestal only when inventory falls short, and the
        /// pedestal only when linked; a price of 0 or less needs no payment. For example, linked
        /// with stock 200, 0 in inventory and price 5 gives Pedestal, while linked with stock 0, 99
        /// in inventory and price 5 gives Inventory.
        /// </summary>
        internal static PaySrc DecideEssencePay(bool linked, int pedStock, int invHave, int price)
        {
            if (price <= 0)
            {
                return PaySrc.None;
            }

            if (invHave >= price)
            {
                return PaySrc.Inventory;
            }

            return linked && pedStock >= price ? PaySrc.Pedestal : PaySrc.None;
        }

        /// <summary>
        /// Returns true for both linked and unlinked pedestals, which SelfTest requires.
        /// </summary>
        internal static bool InventoryFallbackAllowed(bool linked)
        {
            return true;
        }

        internal static bool JumpMayTakeHeartFromInventory()
        {
            return false;
        }

        /// <summary>
        /// The linked flag does not change the text; need and have are inserted as given, for
        /// example "trzeba 5, masz 2".
        /// </summary>
        internal static string EssenceRefuseMessage(bool linked, int need, int have)
        {
            return "Za mało esencji (trzeba " + need + ", masz " + have + ")."
                + " Esencja = kryształ z Przetwornika / medytacji.";
        }

        /// <summary>
        /// The free room is the clamped cap minus the non-negative stock, and the fill is the
        /// smaller of the room and the inventory amount. For example, stock 190, max 200 and 15
        /// held give room 10 and a fill of 10, while a full pedestal gives 0.
        /// </summary>
        internal static int FillAmount(int stock, int max, int haveInInv)
        {
            int room = ClampEssenceMax(max) - (stock < 0 ? 0 : stock);
            if (room < 0)
            {
                room = 0;
            }

            if (haveInInv < 0)
            {
                haveInInv = 0;
            }

            return haveInInv < room ? haveInInv : room;
        }

        /// <summary>
        /// Negative additions are treated as 0, and the sum is re-clamped, so overflow past the cap
        /// is cut off, for example 190 + 10 gives 200.
        /// </summary>
        internal static int AfterFill(int stock, int max, int added)
        {
            return ClampStock(stock + (added < 0 ? 0 : added), max);
        }

        /// <summary>
        /// Floors at 0 but does not check that the stock covered the price, so callers should check
        /// with DecideEssencePay first; for example, stock 3 with price 5 gives 0.
        /// </summary>
        internal static int AfterPay(int stock, int price)
        {
            int s = stock - price;
            return s < 0 ? 0 : s;
        }

        /// <summary>Pierwsze powiązanie: serce w kręgu → piedestał (raz).</summary>
        internal static bool ShouldTransferRingHeart(bool pedHasCharge, bool ringHasCharge)
        {
            // True only when the pedestal has no charge and the ring does, so a pedestal that
            // already holds a heart never takes a second one.
            return !pedHasCharge && ringHasCharge;
        }

        /// <summary>Zwrot esencji z piedestału przy rozbiórce.</summary>
        internal static int DemolishEssenceReturned(int stock)
        {
            // Negative stock returns nothing rather than a negative amount.
            return stock > 0 ? stock : 0;
        }

        internal static bool DemolishReturnsHeart(bool mounted, int left, int max)
        {
            // Delegates to MagiaBifrostAuthRules; SelfTest expects a full mounted heart (100/100)
            // to be returned and a partly used one (40/100) to be kept.
            return MagiaBifrostAuthRules.DemolishReturnsHeart(mounted, left, max);
        }

        internal static string HoverText(
            bool linked,
            int chargesLeft,
            int chargesMax,
            int essence,
            int essenceMax,
            bool heartInInv,
            bool essenceInInv)
        {
            return ShortHoverText();
        }

        /// <summary>
        /// Builds three lines: link state or the unbound reason, heart charges or the exhausted
        /// message, and essence stock, followed by action hints. The mount hint appears only when
        /// charges are used up and a heart is in the inventory, and the fill hint only when there
        /// is room and essence is held. For example, linked, 87/100 and 40/200 with essence held
        /// gives the linked line, "Serce 87/100", "Esencja 40/200", then the panel hint and the
        /// unbind hint.
        /// </summary>
        internal static string HoverStatusText(
            bool linked,
            int chargesLeft,
            int chargesMax,
            int essence,
            int essenceMax,
            bool heartInInv,
            bool essenceInInv,
            PlaceIssue nearby)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(linked ? LinkedMessage : UnboundStatus(nearby));
            sb.Append("\n");
            if (chargesLeft > 0)
            {
                sb.Append("Serce ").Append(chargesLeft).Append("/").Append(chargesMax);
            }
            else
            {
                sb.Append(HeartExhaustedMessage);
            }

            sb.Append("\nEsencja ").Append(essence).Append("/").Append(essenceMax);
            sb.Append("\n");
            if (chargesLeft <= 0 && heartInInv)
            {
                sb.Append(MountHint).Append(". ");
            }

            if (essence < essenceMax && essenceInInv)
            {
                sb.Append(PanelHint).Append(". ");
            }

            sb.Append(linked ? UnboundHint : BindHint);
            return sb.ToString();
        }

        internal static string HoverText(
            bool linked,
            int chargesLeft,
            int chargesMax,
            int essence,
            int essenceMax,
            bool heartInInv,
            bool essenceInInv,
            PlaceIssue nearby)
        {
            return ShortHoverText();
        }

        /// <summary>
        /// Linked pedestals word the heart line as held in the pedestal, and unlinked ones as held
        /// in the ring; a used-up heart tells the player to insert a new heart in the matching
        /// place. The linked text repeats HeartExhaustedMessage with a trailing space instead of a
        /// period.
        /// </summary>
        internal static string HeartLineForRing(bool linked, int left, int max, bool fromPedestal)
        {
            if (linked)
            {
                if (left > 0)
                {
                    return "Serce w piedestale " + left + "/" + max + ". ";
                }

                return "Serce wyczerpane – włóż nowe Serce Runiczne w piedestał ";
            }

            if (left <= 0)
            {
                return "Serce wyczerpane – włóż nowe Serce Runiczne w krąg ";
            }

            return "Serce " + left + "/" + max + ". ";
        }

        /// <summary>
        /// Comma-separated list of item:count pairs; the last count is appended as a number.
        /// </summary>
        internal static readonly string RecipeDefault =
            "Stone:10,Iron:2,Crystal:2,Resin:1,MagiaRuniczna_GwiezdnaStal:" + 3;

        internal static bool RecipeIsDefault()
        {
            return string.Equals(RecipeDefault,
                "Stone:10,Iron:2,Crystal:2,Resin:1,MagiaRuniczna_GwiezdnaStal:" + 3,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs the rule checks in a fixed order and stops at the first failure, setting why to a
        /// short Polish label of the failing area; on success why holds a summary and the result is
        /// true.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            if (CheckPlace(false, 3f, false) != PlaceIssue.NoRing
                || CheckPlace(true, 8f, false) != PlaceIssue.TooFar
                || CheckPlace(true, 1f, false) != PlaceIssue.TooClose
                || CheckPlace(true, 4f, true) != PlaceIssue.RingTaken
                || CheckPlace(true, 4f, false) != PlaceIssue.Ok)
            {
                why = "stawianie: 6 m, min 2,4 m, 1:1";
                return false;
            }

            // The first three values must be inside the range, and 6.2, 2.0 and 2.15 outside it;
            // 2.15 fails because it is below 2.2 - 0.001.
            if (!InLinkRange(LinkRange) || !InLinkRange(2.4f) || !InLinkRange(MinLink) || InLinkRange(6.2f) || InLinkRange(2.0f) || InLinkRange(2.15f))
            {
                why = "zasięg powiązania";
                return false;
            }

            // These pairs pin the rule that inventory goes first and the pedestal is only the
            // reserve, including the linked case with an empty pedestal and enough in inventory.
            if (DecideEssencePay(true, DefaultEssenceMax, 0, 5) != PaySrc.Pedestal
                || DecideEssencePay(true, 2, 99, 5) != PaySrc.Inventory
                || DecideEssencePay(false, 0, 10, 5) != PaySrc.Inventory
                || DecideEssencePay(false, 0, 2, 5) != PaySrc.None
                || DecideEssencePay(true, 0, 99, 5) != PaySrc.Inventory)
            {
                why = "esencja: najpierw ekwipunek, piedestał jako zapas";
                return false;
            }

            if (!InventoryFallbackAllowed(true) || !InventoryFallbackAllowed(false)
                || JumpMayTakeHeartFromInventory())
            {
                why = "serce nigdy z eq przy skoku; eq wolno przy powiązanym piedestale";
                return false;
            }

            // Traces FillAmount and AfterFill with stock 190 against cap 200: room 10, so 15 held
            // fills 10 and the result lands exactly on the cap.
            if (FillAmount(190, DefaultEssenceMax, 15) != 10
                || FillAmount(DefaultEssenceMax, DefaultEssenceMax, 5) != 0
                || AfterFill(190, DefaultEssenceMax, 10) != DefaultEssenceMax)
            {
                why = "uzupełnianie esencji";
                return false;
            }

            if (!ShouldTransferRingHeart(false, true)
                || ShouldTransferRingHeart(true, true)
                || ShouldTransferRingHeart(false, false))
            {
                why = "przeniesienie serca z kręgu przy pierwszym powiązaniu";
                return false;
            }

            if (DemolishEssenceReturned(40) != 40 || DemolishEssenceReturned(0) != 0)
            {
                why = "zwrot esencji przy rozbiórce";
                return false;
            }

            if (!DemolishReturnsHeart(true, 100, 100)
                || DemolishReturnsHeart(true, 40, 100))
            {
                why = "zwrot pełnego serca";
                return false;
            }

            string hx = ShortHoverText();
            if (hx.IndexOf(NamePl, StringComparison.Ordinal) < 0
                || hx.IndexOf("Otwórz", StringComparison.OrdinalIgnoreCase) < 0
                || hx.IndexOf("Esencja", StringComparison.Ordinal) >= 0)
            {
                why = "hover piedestału: 2 linie (nazwa + [E] Otwórz)";
                return false;
            }

            string st = HoverStatusText(
                true, 87, 100, 40, DefaultEssenceMax, false, true,
                PlaceIssue.Ok);
            if (st.IndexOf("powiązany", StringComparison.OrdinalIgnoreCase) < 0
                || st.IndexOf("87/100", StringComparison.Ordinal) < 0
                || st.IndexOf("40/" + DefaultEssenceMax, StringComparison.Ordinal) < 0)
            {
                why = "status panelu piedestału";
                return false;
            }

            if (HeartExhaustedMessage.IndexOf("piedestał", StringComparison.Ordinal) < 0)
            {
                why = "komunikat wyczerpania — piedestał";
                return false;
            }

            if (!RecipeIsDefault())
            {
                why = "przepis jak Kolektor + kamień";
                return false;
            }

            if (EssenceRefuseMessage(true, 5, 2).IndexOf("masz 2", StringComparison.Ordinal) < 0)
            {
                why = "odmowa pokazuje stan ekwipunku";
                return false;
            }

            if (ClampEssenceMax(0) != DefaultEssenceMax || ClampStock(250, DefaultEssenceMax) != DefaultEssenceMax)
            {
                why = "pojemność 200";
                return false;
            }

            // Checks that a 3 m offset on X measures 3, that 5 m stays within LinkRange, and that
            // 3 m counts as in range.
            if (Math.Abs(LinkDistance(0f, 0f, 3f, 0f) - 3f) > 0.001f
                || LinkDistance(0f, 0f, 5f, 0f) > LinkRange
                || !InLinkRange(LinkDistance(0f, 0f, 3f, 0f)))
            {
                why = "odległość XZ powiązania";
                return false;
            }

            if (UnboundStatus(PlaceIssue.Ok).IndexOf("w zasięgu", StringComparison.OrdinalIgnoreCase) < 0
                || UnboundStatus(PlaceIssue.TooClose) != TooCloseMessage
                || UnboundStatus(PlaceIssue.NoRing) != NoRingMessage)
            {
                why = "hover niepowiązanego: prawdziwy powód, nie zawsze Brak kręgu";
                return false;
            }

            // The tolerance 0.0001 absorbs float error in 1.355 + 0.04 and 1.355 + 0.26.
            if (Math.Abs(HeartHoverY(false) - 1.395f) > 0.0001f
                || Math.Abs(HeartHoverY(true) - 1.615f) > 0.0001f)
            {
                why = "wysokość serca idle 1,395 / active 1,615";
                return false;
            }

            if (RingPhaseRaisesHeart(0) || !RingPhaseRaisesHeart(1) || !RingPhaseRaisesHeart(5))
            {
                why = "serce unosi się przy binding/open";
                return false;
            }

            why = "904: piedestał 6 m 1:1, 200 esencji, serce nie z eq, hover idle/active, zwrot pełnego serca + esencji";
            return true;
        }
    }
}
