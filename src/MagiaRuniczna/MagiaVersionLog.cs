/*
 * Runs once at plugin start in two independent try blocks, so a failure in the first still lets
 * the copy check run. It stores the loaded DLL's path and MD5 for MagiaVersionPeer, which sends
 * and compares that MD5.
 */
using System;
using System.Collections.Generic;
using BepInEx;

namespace MagiaRuniczna;

// At start: logs the info line with the path and MD5 of the loaded DLL, then warns about further copies in plugins.
internal static class MagiaVersionLog
{
    /// <summary>
    /// Both stay empty until LogAtStart runs, and they stay empty when the location or the hash
    /// cannot be found.
    /// </summary>
    internal static string LoadedPath = "";
    internal static string LoadedMd5 = "";

    internal static void LogAtStart(BaseUnityPlugin plugin)
    {
        try
        {
            string loc = "";
            // Assembly.Location is empty for an assembly loaded from bytes, so the BepInEx plugin
            // info path is tried next.
            try { loc = System.Reflection.Assembly.GetExecutingAssembly().Location ?? ""; }
            catch (Exception e) { MagiaLog.Site("MagiaVersionLog.Location", e); }
            if (string.IsNullOrEmpty(loc))
            {
                try { loc = ((UnityEngine.Object)plugin != null && plugin.Info != null) ? (plugin.Info.Location ?? "") : ""; }
                catch (Exception e) { MagiaLog.Site("MagiaVersionLog.InfoLocation", e); }
            }
            LoadedPath = loc;
            string hashError;
            LoadedMd5 = MagiaVersionInfo.Md5OfFile(loc, out hashError);
            if (!string.IsNullOrEmpty(hashError))
                MagiaRunicznaPlugin.Log.LogWarning("Wersja: MD5 DLL nie policzone (" + hashError + ")");
            MagiaRunicznaPlugin.Log.LogInfo(MagiaVersionInfo.InfoLine("Rune World", "0.42.218", LoadedPath, LoadedMd5));
        }
        catch (Exception e) { MagiaLog.Site("MagiaVersionLog.Info", e); }
        try
        {
            string error;
            List<string> copies = MagiaVersionInfo.FindCopies(Paths.PluginPath, out error);
            if (!string.IsNullOrEmpty(error))
                MagiaRunicznaPlugin.Log.LogWarning("Wersja: nie sprawdzono kopii DLL w plugins (" + error + ")");
            // DuplicateWarning yields nothing for a single copy, so this loop logs only when extra
            // DLLs exist.
            foreach (string line in MagiaVersionInfo.DuplicateWarning(LoadedPath, copies, LoadedMd5))
                MagiaRunicznaPlugin.Log.LogWarning(line);
        }
        catch (Exception e) { MagiaLog.Site("MagiaVersionLog.Duplicates", e); }
    }

}
