/*
 * Names the cauldron's remote call identifiers and checks whether a start or a take may be
 * accepted, using the state values from MagiaKociolek944Rules. Near counts distances up to and
 * including 30 as in range.
 */
namespace MagiaRuniczna
{
    internal static class MagiaKociolek951Rules
    {
        internal const string RpcStart = "MR_Koc951Start";
        internal const string RpcStarted = "MR_Koc951Started";
        internal const string RpcCancel = "MR_Koc951Cancel";
        internal const string RpcTake = "MR_Koc951Take";
        internal const string RpcGive = "MR_Koc951Give";

        internal const float PendingSec = 5f;
        internal const float NearM = 30f;

        internal static bool Near(float d) { return d <= NearM; }

        /// <summary>
        /// pick only has to be positive here; Known is not checked.
        /// </summary>
        internal static bool OwnerAcceptsStart(int stan, int pick, bool fire)
        {
            return stan == MagiaKociolek944Rules.StanPusty && pick > 0 && fire;
        }

        internal static bool OwnerAcceptsTake(int stan, int id)
        {
            return stan == MagiaKociolek944Rules.StanGotowe && id > 0;
        }
    }
}
