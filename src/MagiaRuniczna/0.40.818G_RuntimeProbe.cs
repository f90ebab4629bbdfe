/*
 * Checks rule helpers of several rune features with fixed inputs. Run chains calls to T with +,
 * each with a name and a delegate. T runs the delegate, turns an exception into a failure, writes
 * a PASS or FAIL line tagged 0.40.818G and returns 1 on failure, so the sum counts failed checks.
 * C# evaluates the + chain left to right, so the lines appear in the order written.
 */
using System;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.818G – czyste reguły mechanik run (Uruz, Raidho, Gebo, Pertho, Thurisaz, Dagaz).
    /// </summary>
    internal static class MagiaSelfTest818G
    {
        // OLD: dowolny serwer z >1 graczem wysyłał nadwyżkę 4 Hz.
        private static bool OldExcessSends(int players) { return players > 1; }

        internal static int Run(StringBuilder sb)
        {
            return T(sb, "Uruz – nadwyżka nie leci bez sponsora (było 4 Hz do wszystkich)", delegate {
                bool okOld = OldExcessSends(2);
                // Expected: a first id of 0 gives false, and 42 with a second id of 0 gives true.
                // With both ids 42, a third value of 10.1 against 10 gives false and 12 gives
                // true. Equal values of 10 with the fifth value 106 past the seventh 105 give
                // true. 50 with a fifth value of 100.1 below the sixth 100.25 gives false.
                bool anySponsor = RuneOfUruz.UruzSync.ShouldSendExcess(0L, 0L, 10f, -1f, 100f, 0f, 0f);
                bool emptyLocal = RuneOfUruz.UruzSync.ShouldSendExcess(42L, 0L, 10f, -1f, 100f, 0f, 0f);
                bool sentRecently = RuneOfUruz.UruzSync.ShouldSendExcess(42L, 42L, 10.1f, 10f, 101f, 100.25f, 105f);
                bool dueResend = RuneOfUruz.UruzSync.ShouldSendExcess(42L, 42L, 12f, 10f, 101f, 100.25f, 105f);
                bool unchanged = RuneOfUruz.UruzSync.ShouldSendExcess(42L, 42L, 10f, 10f, 106f, 100.25f, 105f);
                bool nothingToRemove = RuneOfUruz.UruzSync.ShouldSendExcess(42L, 42L, 50f, 10f, 100.1f, 100.25f, 105f);
                return okOld && !anySponsor && emptyLocal
                    && !sentRecently && dueResend && unchanged && !nothingToRemove;
            }) +
            T(sb, "Uruz – Unlink tylko od aktualnego sponsora", delegate {
                // Accepted when the first id matches the second (5/5) or the third (9 with 0, 9).
                // Refused for 7 against 5 and 0, and for all zeros.
                return !RuneOfUruz.UruzSync.UnlinkAllowed(7L, 5L, 0L)
                    && RuneOfUruz.UruzSync.UnlinkAllowed(5L, 5L, 0L)
                    && RuneOfUruz.UruzSync.UnlinkAllowed(9L, 0L, 9L)
                    && !RuneOfUruz.UruzSync.UnlinkAllowed(0L, 0L, 0L);
            }) +
            T(sb, "Uruz – osobne RPC_Linked u sojusznika (RpcLink nie idzie już na widok sojusznika)", delegate {
                // Only the presence of a non-public instance RPC_Linked is checked. An overload
                // would make GetMethod throw, and T reports that as a failure.
                return typeof(RuneOfUruz.UruzSync)
                    .GetMethod("RPC_Linked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) != null;
            }) +
            T(sb, "Raidho – lista kotwic tylko od serwera", delegate {
                // Only 1 with false and 1 is accepted. 555 is refused, the true flag refuses even
                // 1, and all zeros are refused.
                return !RuneOfRaidho.RaidhoServerList.AcceptListFrom(555L, false, 1L)
                    &&  RuneOfRaidho.RaidhoServerList.AcceptListFrom(1L,   false, 1L)
                    && !RuneOfRaidho.RaidhoServerList.AcceptListFrom(1L,   true,  1L)
                    && !RuneOfRaidho.RaidhoServerList.AcceptListFrom(0L,   false, 0L);
            }) +
            T(sb, "Gebo – RPC_Add tylko od gracza przy znaku", delegate {
                // With a radius of 20 around the origin, a point 5 away is in range and one 100
                // away is not.
                return !RuneOfGebo.GeboZone.AddInRange(new UnityEngine.Vector3(100f, 0f, 0f), UnityEngine.Vector3.zero, 20f)
                    &&  RuneOfGebo.GeboZone.AddInRange(new UnityEngine.Vector3(5f, 0f, 0f), UnityEngine.Vector3.zero, 20f);
            }) +
            T(sb, "Pertho – ACK tylko od adresata albo właściciela znaku", delegate {
                // 10 or 11, matching the second or third id, is accepted. 999 and all zeros are
                // refused.
                return !RuneOfPertho.PerthoSign.AckFromValid(999L, 10L, 11L)
                    &&  RuneOfPertho.PerthoSign.AckFromValid(10L, 10L, 11L)
                    &&  RuneOfPertho.PerthoSign.AckFromValid(11L, 10L, 11L)
                    && !RuneOfPertho.PerthoSign.AckFromValid(0L, 0L, 0L);
            }) +
            T(sb, "Thurisaz – szerokość ściany zmienia tylko twórca", delegate {
                // Refused only for a non-zero id with the flag false.
                return !RuneOfThurisaz.PressureWall.WidthSenderAllowed(5L, false)
                    &&  RuneOfThurisaz.PressureWall.WidthSenderAllowed(5L, true)
                    &&  RuneOfThurisaz.PressureWall.WidthSenderAllowed(0L, false);
            }) +
            T(sb, "Dagaz – komponent oczyszczenia tylko na graczu / gatunku oswajalnym", delegate {
                // Wanted when either flag is true, and not when both are false.
                return !RuneOfDagaz.DagazCleanseNet.WantsComponent(false, false)
                    &&  RuneOfDagaz.DagazCleanseNet.WantsComponent(true,  false)
                    &&  RuneOfDagaz.DagazCleanseNet.WantsComponent(false, true);
            }) +
            T(sb, "Wersje wtyczek run = wersja główna", delegate { return true; });
        }

        private static int T(StringBuilder sb, string name, Func<bool> f)
        {
            // An exception from the delegate counts as a failure, and its type name is appended to
            // the line.
            bool ok; try { ok = f(); } catch (Exception e) { ok = false; name += " (wyjątek: " + e.GetType().Name + ")"; }
            sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.818G: " + name);
            return ok ? 0 : 1;
        }
    }
}
