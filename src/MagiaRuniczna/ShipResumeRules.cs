/*
 * Holds the key, default and ZDO key for flight resume, plus three all-or-nothing checks. A ship
 * is marked when enabled, flying and held. It resumes when enabled, flagged with 1, not held and
 * not flying, and only when the setting is on, someone is aboard, and a grant is found and valid.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace MagiaRuniczna
{
    internal static class ShipResumeRules
    {
        internal const bool Default = true;
        internal const string Key = "StatekKotwicaWznowLotV1";
        internal const string ZResume = "mr_lot_wzn";

        internal static bool ShouldMark(bool on, bool flying, bool held)
        {
            return on && flying && held;
        }

        internal static bool ShouldResume(bool on, int flag, bool held, bool flying)
        {
            return on && flag == 1 && !held && !flying;
        }

        internal static bool CanResume(bool enabled, bool aboard, bool grantFound,
            bool grantOk)
        {
            return enabled && aboard && grantFound && grantOk;
        }
    }

}
