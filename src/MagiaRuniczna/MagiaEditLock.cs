/*
 * Gives one player at a time a short lease on changing a rune object, stored in the object's ZDO
 * as holder id and expiry time in milliseconds. Apply adds prefixes that call TryEdit to the
 * listed edit methods of MonoBehaviours in RuneOf namespaces and of MagiaPillarPiece. TryEdit
 * blocks the edit while another player's lease is live and otherwise renews the caller's lease.
 * The ZDO owner writes the renewal directly; anyone else sends a routed RPC, which OnRpc on the
 * owner accepts unless a different live holder exists. A persistent Driver calls Tick every frame,
 * which registers that RPC once per ZRoutedRpc instance.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    public static class MagiaEditLock
    {
        public const string ZPid = "mr_lock_pid";
        public const string ZUntil = "mr_lock_until";
        /// <summary>
        /// Lease length; each accepted edit moves the expiry 3 s ahead.
        /// </summary>
        public const float HoldSeconds = 3f;
        const string Rpc = "MR_EditLock";
        public const string MsgLocked = "Runą zmienia teraz inny gracz";
        public const string MsgForeign = "To cudza runa – tylko właściciel może ją zmienić";
        /// <summary>
        /// Compared by reference, so a new ZRoutedRpc instance gets the handler registered again.
        /// </summary>
        static object s_registeredFor;
        /// <summary>
        /// Per object, the Time.time until which an already visible lease is not renewed, keeping
        /// renewals to about one per second.
        /// </summary>
        static readonly Dictionary<ZDOID, float> s_sentAt = new Dictionary<ZDOID, float>();
        /// <summary>
        /// One cooldown shared by both messages, allowing at most one every 1.5 s.
        /// </summary>
        static float s_msgAt;
        internal static int Blocked, Patched;
        static System.Reflection.MethodInfo s_find;
        static readonly string[] s_methods = {
            "RequestDispel", "TryNudgeRadius", "SetRadius", "ToggleForm", "SetWidthLocal", "RequestSet",
            "RequestRemove", "TakeOut" };

        internal static void Tick()
        {
            var r = ZRoutedRpc.instance;
            if (r == null || (object)r == s_registeredFor) return;
            try { r.Register<ZDOID, long, long>(Rpc, OnRpc); s_registeredFor = r; }
            catch (Exception e) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "editlock.reg", "Blokada run: " + e.Message, LogLevel.Warning); }
        }

        static long NowMs() { return (long)CircleLifetime.NowMs(); }

        // Pid 0 / wygaszone nie blokuje. Wynik > 0 = faktycznie blokuje ten id.
        public static long Holder(ZNetView nv)
        {
            if (nv == null || !nv.IsValid()) return 0;
            ZDO z = nv.GetZDO();
            long pid = z.GetLong(ZPid, 0);
            // An expired lease returns 0 even though the pid is still stored.
            if (pid == 0 || z.GetLong(ZUntil, 0) <= NowMs()) return 0;
            return pid;
        }

        // true = wolno zmieniać i sesja idzie dalej; false = trwa cudza sesja.
        public static bool TryEdit(Component target, bool message = true)
        {
            Player me = Player.m_localPlayer;
            // With no local player, target or live ZDO there is nothing to lock, so the edit
            // proceeds.
            if (me == null || target == null) return true;
            ZNetView nv = target.GetComponentInParent<ZNetView>();
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null) return true;
            long id = me.GetPlayerID();
            long holder = Holder(nv);
            // A free lease or the caller's own lease both allow the edit, and either way it is
            // renewed.
            bool mine = holder == 0 || holder == id;
            if (!mine) {
                Blocked++;
                if (message && Time.time >= s_msgAt) { s_msgAt = Time.time + 1.5f; me.Message(MessageHud.MessageType.Center, MsgLocked); }
                return false;
            }
            Refresh(nv, id);
            return true;
        }

        internal static void Foreign()
        {
            Player me = Player.m_localPlayer;
            if (me == null || Time.time < s_msgAt) return;
            s_msgAt = Time.time + 1.5f;
            me.Message(MessageHud.MessageType.Center, MsgForeign);
        }

        static void Refresh(ZNetView nv, long me)
        {
            ZDO z = nv.GetZDO();
            ZDOID id = z.m_uid;
            // Throttles only while our own lease is already visible; until the owner's write
            // arrives, every call sends again.
            if (Holder(nv) == me && s_sentAt.TryGetValue(id, out float next) && Time.time < next) return;
            s_sentAt[id] = Time.time + 1f;
            // NowMs 10000 gives an expiry of 13000.
            long until = NowMs() + (long)(HoldSeconds * 1000.0);
            if (nv.IsOwner()) { z.Set(ZPid, me); z.Set(ZUntil, until); return; }
            // Only the owner can write the ZDO, so others ask the owner to.
            try { ZRoutedRpc.instance?.InvokeRoutedRPC(z.GetOwner(), Rpc, id, me, until); }
            catch (Exception e) { MagiaLog.Site("MagiaEditLock.Refresh#1", e); }
        }

        static void OnRpc(long sender, ZDOID id, long pid, long until)
        {
            ZDO z = ZDOMan.instance?.GetZDO(id);
            if (z == null || !z.IsOwner()) return;
            long cur = z.GetLong(ZPid, 0);
            // Refuses while a different player's lease is live; the same pid or an expired lease
            // is overwritten.
            if (cur != 0 && cur != pid && z.GetLong(ZUntil, 0) > NowMs()) return;
            z.Set(ZPid, pid);
            // Caps the requested expiry at 5 s on the owner's clock: a request for now + 60000 is
            // stored as now + 5000.
            z.Set(ZUntil, Math.Min(until, NowMs() + (long)(5 * 1000.0)));
        }

        internal static void Apply(Harmony h)
        {
            var preVoid = new HarmonyMethod(typeof(MagiaEditLock).GetMethod(nameof(PrefixVoid), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
            var preBool = new HarmonyMethod(typeof(MagiaEditLock).GetMethod(nameof(PrefixBool), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
            // If some types fail to load, the ones that loaded are kept; null entries are skipped
            // below.
            Type[] all; try { all = typeof(MagiaEditLock).Assembly.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException rte) { all = rte.Types; }
            foreach (var t in all)
            {
                bool cand;
                try { cand = t != null && typeof(MonoBehaviour).IsAssignableFrom(t); }
                catch (Exception te) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "editlock.type." + t, "Blokada run: typ " + t + " nie wczytany: " + te.Message, LogLevel.Warning); continue; }
                if (!cand || t.Namespace == null || (!t.Namespace.StartsWith("RuneOf") && t != typeof(MagiaPillarPiece))) continue;
                foreach (var m in s_methods)
                {
                    // DeclaredOnly stops a method inherited by a subclass from being patched a
                    // second time, while every overload with the name is patched.
                    foreach (var r in t.GetMethods(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                    {
                        if (r.Name != m || r.IsAbstract) continue;
                        // Methods returning bool get the prefix that also forces their result to
                        // false when blocked.
                        try { h.Patch(r, r.ReturnType == typeof(bool) ? preBool : preVoid); Patched++; }
                        catch (Exception x) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "editlock." + t.Name + m, "Blokada run, " + t.Name + "." + m + ": " + x.Message, LogLevel.Warning); }
                    }
                }
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Blokada wspólnej zmiany run: " + Patched + " miejsc.");
            // Kept across scene loads so Tick keeps registering the RPC.
            var go = new GameObject("MagiaBlokadaRun"); UnityEngine.Object.DontDestroyOnLoad(go); go.AddComponent<Driver>();
        }

        /// <summary>
        /// Returning false skips the original method while another player holds the lease.
        /// </summary>
        static bool PrefixVoid(MonoBehaviour __instance) { return TryEdit(__instance); }
        static bool PrefixBool(MonoBehaviour __instance, ref bool __result)
        {
            if (TryEdit(__instance)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// For callers that hold only an instance id; an id of 0, an object that cannot be found,
        /// or a failed lookup all allow the edit.
        /// </summary>
        internal static bool TryEditById(int instanceId)
        {
            if (instanceId == 0) return true;
            try
            {
                // Found by reflection, including non-public members, and cached after the first
                // successful lookup.
                if (s_find == null) s_find = typeof(UnityEngine.Object).GetMethod("FindObjectFromInstanceID", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                Component comp = s_find != null ? s_find.Invoke(null, new object[] { instanceId }) as Component : null;
                return comp == null || TryEdit(comp);
            }
            catch (Exception e) { MagiaLog.Site("MagiaEditLock.L175", e); return true; }
        }

        sealed class Driver : MonoBehaviour
        {
            void Update() { MagiaEditLock.Tick(); }
        }
    }
}
