/*
 * Hides particle systems through a reference count shared by several callers. Each caller passes
 * its own dictionary, which records the systems it already holds, so repeated Hide calls from one
 * caller count once. The renderer's enabled state from before the first hold is stored. Release
 * turns the renderer back on only when the last holder leaves. EmissionUntouchedTest checks this
 * round trip on a temporary object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna;

public static class MagiaParticleHide
{
    private class Entry
    {
        public bool WasOn;
        public int Holders;
    }

    private static readonly Dictionary<ParticleSystem, Entry> s_state = new Dictionary<ParticleSystem, Entry>();

    internal static int Held { get { return s_state.Count; } }

    public static bool Hide(ParticleSystem ps, Dictionary<ParticleSystem, bool> mine)
    {
        if (ps == null || mine == null) return false;
        ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();

        // The caller's own dictionary decides whether this is a new hold, so only the first Hide
        // per caller increments Holders.
        bool first = !mine.ContainsKey(ps);
        if (first)
        {
            mine[ps] = true;
            if (s_state.TryGetValue(ps, out Entry e))
                e.Holders++;
            else
                s_state[ps] = new Entry { WasOn = r != null && r.enabled, Holders = 1 };
        }

        // Clearing and disabling run on every call, even a repeated one, so particles emitted
        // since the last hide are removed as well.
        ps.Clear(false);
        if (r != null) r.enabled = false;
        return first;
    }

    public static void Release(ParticleSystem ps)
    {
        // The object cast tests for a true null reference, so a destroyed system still releases
        // its count and leaves the table; the Unity null check after removal then skips touching
        // its renderer.
        if ((object)ps == null || !s_state.TryGetValue(ps, out Entry e)) return;
        if (--e.Holders > 0) return;
        s_state.Remove(ps);
        if (ps == null) return;
        ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
        if (r != null && ShouldEnable(e.WasOn, r.enabled))
            r.enabled = true;
    }

    internal static bool ShouldEnable(bool wasOnBeforeUs, bool onNow)
    {
        // The renderer is re-enabled only if it was on before the first hide and is now off, so a
        // renderer that started off stays off.
        return wasOnBeforeUs && !onNow;
    }

    internal static bool EmissionUntouchedTest()
    {
        GameObject zywy = null;
        try
        {
            zywy = new GameObject("MR_TestGaszenia");
            ParticleSystem ps = zywy.AddComponent<ParticleSystem>();
            ParticleSystem.EmissionModule spawn = ps.emission;
            spawn.enabled = false;
            ParticleSystemRenderer r = zywy.GetComponent<ParticleSystemRenderer>();
            if (r != null) r.enabled = true;

            Dictionary<ParticleSystem, bool> a = new Dictionary<ParticleSystem, bool>();
            Dictionary<ParticleSystem, bool> b = new Dictionary<ParticleSystem, bool>();

            bool zgodne = true;
            // Two holders are used and the cycle is run twice: the system must stay hidden after
            // the first Release, be visible after the second, and leave no table entry or changed
            // emission behind.
            for (int rep = 0; rep < 2; rep++)
            {
                a.Clear();
                b.Clear();
                Hide(ps, a);
                Hide(ps, b);
                zgodne &= r == null || !r.enabled;
                Release(rep == 0 ? ps : ps);
                zgodne &= r == null || !r.enabled;
                Release(ps);
                zgodne &= r == null || r.enabled;
            }

            return zgodne && !ps.emission.enabled && !s_state.ContainsKey(ps);
        }
        catch (Exception e) { MagiaLog.Site("MagiaParticleHide.EmissionUntouchedTest", e); return false; }
        finally { if (zywy != null) UnityEngine.Object.Destroy(zywy); }
    }
}
