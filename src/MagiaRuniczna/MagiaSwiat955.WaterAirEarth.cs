/*
 * Three coroutines run staged checks on spawned elementals of kind Water, Air and Earth. Each one
 * spawns its elemental with @SpawnZ970 at an offset along f, waits on the phase read by ZFaza970
 * through WaitFaza970 with a timeout, and moves the player with Park between stages. It also
 * yields Shot captures whose names carry the s_zPre prefix, and sends each check's message to
 * OK970 or BAD970 depending on a boolean. The coroutines share s_zHits and the damage arrays,
 * indexed by the ZI slot (1 Water, 2 Air, 3 Earth), clearing the hit counts before the attack
 * stage and reading their own slot afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{

internal static partial class MagiaSwiat955
{
    // ================= Żywiołaki cz. 1 (seryjne) =================
    private static IEnumerator Water970z(Player pl, Vector3 spot, Vector3 f, Vector3 right)
    {
        // Slot in the shared hit arrays that this coroutine checks and passes to @HitsReport970;
        // Air uses 2 and Earth uses 3.
        int ZI = 1;
        GameObject go = @SpawnZ970(MagiaZywiolaki970Rules.Kind.Water, spot + f * 7f);
        // A null spawn ends the coroutine before any check, so no Water result is reported at all.
        if (go == null) yield break;
        yield return new WaitForSeconds(3f);
        // Only children named "mgla" count; if several match, the last one's particleCount is
        // kept, and with none nm stays 0, so the check fails.
        int nm = 0; foreach (var p in go.GetComponentsInChildren<ParticleSystem>()) if (p.name == "mgla") nm = p.particleCount;
        (nm > 0 ? (System.Action<string>)OK970 : BAD970)("Woda: mgła wokół (" + nm + " cząstek)");
        CamAuto(go.transform.position + Vector3.up * 1.2f, -f + right * 0.5f, 7f, 1.6f);
        yield return new WaitForSeconds(0.4f);
        yield return Shot(s_zPre + "woda_spokoj");

        // Zeroes the hit counters for all four slots so the hit count read after the salvo
        // reflects only hits from this stage onward.
        Array.Clear(s_zHits, 0, 4);
        Park(pl, Ground961(go.transform.position + f * 2f) + Vector3.up * 0.2f);
        Ghost970(pl, false); Heal970(pl);
        // The check below re-reads the phase, so its message shows whatever phase was current when
        // the 15 s wait ended.
        yield return WaitFaza970(go, x => x == 11, 15f);
        (ZFaza970(go) == 11 ? (System.Action<string>)OK970 : BAD970)("Woda: lodowe kolce wokół (faza " + ZFaza970(go) + ")");
        CamAuto(go.transform.position + Vector3.up * 0.8f, -f + right, 8f, 2.5f);
        yield return new WaitForSeconds(0.45f);
        yield return Shot(s_zPre + "woda_kolce");

        // After the 15 s wait for phase 11, phases 12 and 13 each get only 3 s.
        yield return WaitFaza970(go, x => x == 12, 3f);
        (ZFaza970(go) == 12 ? (System.Action<string>)OK970 : BAD970)("Woda: kula lodu");
        yield return new WaitForSeconds(0.3f);
        yield return Shot(s_zPre + "woda_kula");

        // The player is re-parked 6 ahead of the elemental along f before the salvo stage.
        Park(pl, Ground961(go.transform.position + f * 6f) + Vector3.up * 0.2f);
        yield return WaitFaza970(go, x => x == 13, 3f);
        (ZFaza970(go) == 13 ? (System.Action<string>)OK970 : BAD970)("Woda: salwa kolców 360°");
        CamAuto(go.transform.position + Vector3.up * 1.3f, -f + right * 0.3f, 14f, 9f);
        yield return new WaitForSeconds(0.25f);
        yield return Shot(s_zPre + "woda_salwa");
        yield return new WaitForSeconds(1.5f);
        // Either of the two status effect hashes counts as slowed; the 1.5 s wait above gives the
        // salvo time to land before this read.
        bool wSlow = pl.GetSEMan().HaveStatusEffect("SE_MR970_Lod1".GetStableHashCode()) || pl.GetSEMan().HaveStatusEffect("SE_MR970_Lod2".GetStableHashCode());
        (s_zHits[ZI] > 0 && s_zPierce[ZI] > 0f && s_zFrost[ZI] > 0f ? (System.Action<string>)OK970 : BAD970)("Woda rani gracza (przebicie + mróz)");
        (wSlow ? (System.Action<string>)OK970 : BAD970)("Woda: spowolnienie na graczu");
        @HitsReport970(ZI, "Woda");
    }

    private static IEnumerator Air970z(Player pl, Vector3 spot, Vector3 f, Vector3 right)
    {
        int ZI = 2;
        GameObject go = @SpawnZ970(MagiaZywiolaki970Rules.Kind.Air, spot + f * 10f);
        if (go == null) yield break;
        yield return new WaitForSeconds(1.5f);
        Vector3 gp = go.transform.position;
        // Baseline count of Wood and Stone within 30 of the elemental, taken before the four
        // drops, so placed minus before should equal 4.
        int before = CountNear970("Wood", gp, 30f) + CountNear970("Stone", gp, 30f);
        List<GameObject> drops = new List<GameObject>();
        // Drops alternate Wood, Stone, Wood, Stone at 2.5 from gp, at 0°, 90°, 180° and 270°
        // around Y, raised 0.4 above ground; failed spawns are skipped.
        for (int i = 0; i < 4; i++)
        {
            GameObject item = Spawn(i % 2 == 0 ? "Wood" : "Stone", Ground961(gp + Quaternion.Euler(0f, i * 90f, 0f) * Vector3.forward * 2.5f) + Vector3.up * 0.4f, Quaternion.identity);
            if (item != null) { drops.Add(item); @Tmp(item); }
        }
        int placed = CountNear970("Wood", gp, 30f) + CountNear970("Stone", gp, 30f);
        float maxUp = 0f; int maxLift = 0;
        // Sixteen samples at 0.25 s keep the peak mr970_unosi value and the greatest height of any
        // surviving drop above the ground beneath it.
        for (float t = 0f; t < 4f; t += 0.25f)
        {
            yield return new WaitForSeconds(0.25f);
            ZDO z = @ZZdo970(go);
            if (z != null) maxLift = Math.Max(maxLift, z.GetInt("mr970_unosi", 0));
            foreach (GameObject g in drops)
                if (g != null) maxUp = Mathf.Max(maxUp, g.transform.position.y - Ground961(g.transform.position).y);
            // Steps of 0.25 are exact in float, so t hits 2.0 and 2.5 exactly: the camera moves
            // once at t = 2 and the shot fires once at t = 2.5.
            if (t > 1.9f && t < 2.2f) CamAuto(go.transform.position + Vector3.up * 1.8f, -f + right * 0.5f, 7f, 2f);
            if (t > 2.4f && t < 2.6f) yield return Shot(s_zPre + "powietrze_unosi");
        }
        (maxLift > 0 && maxUp > 1f ? (System.Action<string>)OK970 : BAD970)("Powietrze unosi przedmioty: ZDO " + maxLift + ", wysokość maks. " + maxUp.ToString("0.0") + " m");
        yield return new WaitForSeconds(4f);
        // Passes only if placement added exactly 4 and the count after release matches, e.g. 3 → 7
        // → 7; a lost or duplicated item changes after.
        int after = CountNear970("Wood", gp, 30f) + CountNear970("Stone", gp, 30f);
        (after == placed && placed - before == 4 ? (System.Action<string>)OK970 : BAD970)("Powietrze: przedmioty puszczone bez dublowania i niszczenia (" + before + " → " + placed + " → " + after + ")");
        CamAuto(go.transform.position + Vector3.up * 1.6f, -f + right * 0.5f, 7f, 1.8f);
        yield return new WaitForSeconds(0.3f);
        yield return Shot(s_zPre + "powietrze_spokoj");

        Array.Clear(s_zHits, 0, 4);
        Park(pl, Ground961(go.transform.position + f * 10f) + Vector3.up * 0.2f);
        Ghost970(pl, false); Heal970(pl);
        // Accepts 21 or 22 because the wait may end after charging has already advanced; the next
        // wait then targets 22 alone.
        yield return WaitFaza970(go, x => x == 21 || x == 22, 15f);
        (ZFaza970(go) == 21 || ZFaza970(go) == 22 ? (System.Action<string>)OK970 : BAD970)("Powietrze: ładowanie burzy (faza " + ZFaza970(go) + ")");
        yield return WaitFaza970(go, x => x == 22, 3f);
        yield return new WaitForSeconds(1.1f);
        CamAuto((go.transform.position + pl.transform.position) * 0.5f + Vector3.up * 1.5f, right, 14f, 4f);
        yield return null;   // zdąż przestawić kamerę i warstwy przed zdjęciem
        yield return Shot(s_zPre + "powietrze_burza");
        yield return new WaitForSeconds(3.5f);
        // Read after the 3.5 s wait, so strikes landed during that time can apply the effect
        // first.
        bool wEx = pl.GetSEMan().HaveStatusEffect("SE_MR970_Wyczerpanie".GetStableHashCode());
        (s_zHits[ZI] > 0 && s_zLight[ZI] > 0f && s_zBlunt[ZI] > 0f ? (System.Action<string>)OK970 : BAD970)("Powietrze rani piorunem i gradem");
        (wEx ? (System.Action<string>)OK970 : BAD970)("Powietrze: wyczerpanie (kondycja) na graczu");
        @HitsReport970(ZI, "Powietrze");
    }

    private static IEnumerator Earth970z(Player pl, Vector3 spot, Vector3 f, Vector3 right)
    {
        int ZI = 3;
        // The copper rock sits 18 to the right and 8 ahead, while the elemental spawns 9 ahead, so
        // the later distance check measures a real move of the spawn point.
        GameObject ore = @Tmp(Spawn("rock4_copper", Ground961(spot + f * 8f + right * 18f), Quaternion.identity));
        GameObject go = @SpawnZ970(MagiaZywiolaki970Rules.Kind.Earth, spot + f * 9f);
        if (go == null) yield break;
        CamAuto(go.transform.position + Vector3.up * 0.4f, -f + right * 0.5f, 5f, 1.4f);
        yield return new WaitForSeconds(0.7f);
        yield return Shot(s_zPre + "ziemia_wylania");

        yield return new WaitForSeconds(1.5f);
        CamAuto(go.transform.position + Vector3.up * 0.6f, -f + right * 0.5f, 5f, 1.4f);
        yield return new WaitForSeconds(0.4f);
        yield return Shot(s_zPre + "ziemia_spokoj");
        // The 11 s pause comes before reading mr970_ruda and the ZDO spawn point.
        yield return new WaitForSeconds(11f);
        ZDO z = @ZZdo970(go);
        bool seeking = z != null && z.GetBool("mr970_ruda", false);
        Vector3 sp = z != null ? z.GetVec3(ZDOVars.s_spawnPoint, Vector3.zero) : Vector3.zero;
        // Distance is on the XZ plane only; a missing ore gives -1, which is below 3, so the ore
        // != null term is what fails that case.
        float spd = (ore != null) ? Vector3.Distance(new Vector3(sp.x, 0f, sp.z), new Vector3(ore.transform.position.x, 0f, ore.transform.position.z)) : -1f;
        (ore != null && seeking && spd < 3f ? (System.Action<string>)OK970 : BAD970)("Ziemia lgnie do rudy: ZDO " + seeking + ", środek błądzenia " + spd.ToString("0.0") + " m od żyły miedzi");

        Array.Clear(s_zHits, 0, 4);
        Park(pl, Ground961(go.transform.position + f * 9f) + Vector3.up * 0.2f);
        Ghost970(pl, false); Heal970(pl);
        yield return WaitFaza970(go, x => x == 32, 20f);
        // z was fetched before this wait, and its size is read again here with 0 as the default,
        // so a null ZDO fails the > 0.99 test.
        float sz = z != null ? z.GetFloat("mr970_rozmiar", 0f) : 0f;
        // Max health must be within 1 of HpBig from the Earth rules for the growth check to pass.
        Character zC = (go != null) ? go.GetComponent<Character>() : null;
        (ZFaza970(go) == 32 && sz > 0.99f && zC != null && zC.GetMaxHealth() >= MagiaZywiolaki970Rules.Get(MagiaZywiolaki970Rules.Kind.Earth).HpBig - 1f ? (System.Action<string>)OK970 : BAD970)("Ziemia rośnie: rozmiar " + sz.ToString("0.00") + ", HP maks. " + (zC != null ? zC.GetMaxHealth().ToString("0") : "?"));
        CamAuto(go.transform.position + Vector3.up * 1.2f, -f + right * 0.7f, 9f, 2.2f);
        yield return new WaitForSeconds(0.3f);
        yield return Shot(s_zPre + "ziemia_duza");

        // Moves the player to 9 from the elemental along the current elemental-to-player
        // direction, keeping the bearing but resetting the gap.
        Park(pl, Ground961(go.transform.position + (pl.transform.position - go.transform.position).normalized * 9f) + Vector3.up * 0.2f);
        // Accepting 33 or 34 lets the 15 s wait end on either phase; the 2 s wait then settles on
        // 34 before the shot.
        yield return WaitFaza970(go, x => x == 33 || x == 34, 15f);
        yield return WaitFaza970(go, x => x == 34, 2f);
        CamAuto((go.transform.position + pl.transform.position) * 0.5f + Vector3.up, right, 10f, 2.5f);
        yield return new WaitForSeconds(0.15f);
        yield return Shot(s_zPre + "ziemia_szarza");
        // The ram check then needs at least 30 blunt and 100 push recorded in slot 3 besides any
        // hit.
        yield return new WaitForSeconds(2f);
        (s_zHits[ZI] > 0 && s_zBlunt[ZI] >= 30f && s_zPush[ZI] >= 100f ? (System.Action<string>)OK970 : BAD970)("Ziemia: taran z odrzutem");
        @HitsReport970(ZI, "Ziemia");

        // The player is switched with Ghost970(pl, true) and parked 30 behind spot along -f, then
        // up to 80 s are allowed for phase 35.
        Ghost970(pl, true);
        Park(pl, Ground961(spot - f * 30f) + Vector3.up * 0.2f);
        yield return WaitFaza970(go, x => x == 35, 80f);
        yield return new WaitForSeconds(0.5f);
        CamAuto(go.transform.position + Vector3.up * 0.8f, -f + right * 0.5f, 6f, 1.6f);
        yield return null;   // zdąż przestawić kamerę i warstwy przed zdjęciem
        yield return Shot(s_zPre + "ziemia_kruszy");
        yield return WaitFaza970(go, x => x == 0, 5f);
        // The default is 1 here, so a null ZDO fails the < 0.01 size test.
        sz = z != null ? z.GetFloat("mr970_rozmiar", 1f) : 1f;
        (ZFaza970(go) == 0 && sz < 0.01f ? (System.Action<string>)OK970 : BAD970)("Ziemia po walce wraca do małej formy (rozmiar " + sz.ToString("0.00") + ")");
    }

    private static readonly List<GameObject> s_hutShell962 = new List<GameObject>();
    private static readonly List<GameObject> s_hutRoofs962 = new List<GameObject>();
    private static HashSet<ZDOID> s_base970 = new HashSet<ZDOID>();
    private static readonly List<ZDO> s_ringZ970 = new List<ZDO>();
    /// <summary>
    /// Per-elemental hit counts indexed by ZI; the length of 4 fits slots 1 to 3, and slot 0 is not
    /// read by these coroutines.
    /// </summary>
    private static readonly int[] s_zHits = new int[4];
    private static readonly float[] s_zFire = new float[4];
    private static readonly float[] s_zFrost = new float[4];
    private static readonly float[] s_zPierce = new float[4];
    private static readonly float[] s_zLight = new float[4];
    private static readonly float[] s_zBlunt = new float[4];
    private static readonly float[] s_zPush = new float[4];
    /// <summary>
    /// Prefix prepended to every Shot name in these coroutines.
    /// </summary>
    private static string s_zPre = "z_";

    internal static string DescribeBounds(GameObject g)
    {
        // Null gives "brak"; when WB returns false, only the name and a no-renderer note are
        // returned.
        if (g == null) return "brak";
        Bounds bounds;
        if (!WB(g, out bounds)) return g.name + " (bez rendererów)";
        return g.name + " " + bounds.size.ToString("F2");
    }

    internal static string Loc(string s)
    {
        try
        {
            // Falls back to the input string when there is no Localization instance or Localize
            // throws; the exception goes to MagiaLog.Site.
            return Localization.instance != null ? Localization.instance.Localize(s) : s;
        }
        catch (Exception ex)
        {
            MagiaLog.Site("MagiaSwiat963.Loc", ex);
            return s;
        }
    }

    internal static string RainbowTreeAt(Vector3 p)
    {
        // Scans every ZNetView in the scene and returns the first valid one whose name starts with
        // the tree prefix within 0.8 on XZ, minus "(Clone)"; otherwise "nic".
        foreach (ZNetView nv in UnityEngine.Object.FindObjectsOfType<ZNetView>())
        {
            if (nv != null && nv.IsValid() && nv.name.StartsWith("MagiaRuniczna_TeczoweDrzewo") && Utils.DistanceXZ(nv.transform.position, p) < 0.8f)
                return nv.name.Replace("(Clone)", "");
        }
        return "nic";
    }

    private sealed class ZTri
    {
        public int r;
        public Vector3 a;
        public Vector3 b;
        public Vector3 c;
        public Vector3 n;
        public Vector3 m;
    }

    private sealed class ZSum
    {
        public int n;
        public Vector3 sum;
    }

}
}
