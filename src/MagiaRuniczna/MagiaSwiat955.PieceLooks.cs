/*
 * Runs a scripted visual check inside a loaded world as one coroutine. It waits for the local
 * player and scene, fixes the time of day through EnvMan's debug fields, hides the HUD and builds
 * a floating wooden deck, then spawns each mod object on the deck in turn. Each section aims the
 * camera with Cam, waits out spawn delays, takes screenshots with Shot, reads values with Measure
 * or Flicker, passes its findings to R and ends with ClearTmp. Later sections reuse the deck point
 * P, the facing vectors f and right, and the shared s_camFov state. The per-section booleans end
 * up in a single result line before Finish.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSwiat955
    {
        /// <summary>
        /// Every WaitForSeconds here, and every nested Shot, Measure or Flicker, suspends the
        /// coroutine until that step is done. Each of the three exit points calls Finish, two after
        /// early failures and one at the end.
        /// </summary>
        private static IEnumerator InWorld()
        {
            // The limit uses realtimeSinceStartup, so the 300 s hold whatever the time scale is.
            // The loop polls once per frame until both the local player and ZNetScene exist.
            float t0 = Time.realtimeSinceStartup;
            while (Player.m_localPlayer == null || ZNetScene.instance == null)
            {
                if (Time.realtimeSinceStartup - t0 > 300f)
                {
                    R("BRAK postaci po 300 s");
                    Finish();
                    yield break;
                }
                yield return null;
            }

            Player pl = Player.m_localPlayer;
            CamPatch();
            // CamPatch runs first. Then 12 s pass before god mode, the fixed time of day 0.45 and
            // the hidden HUD are applied.
            yield return new WaitForSeconds(12f);
            // If any of these settings throws, the error is logged and the run goes on with
            // whatever was already applied.
            try
            { pl.SetGodMode(true); if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.45f; } if (Hud.instance != null) Hud.instance.m_userHidden = true; }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat955.Setup", e); }

            // Leftovers returns how many objects from earlier runs it removed around the player. A
            // non-zero count adds one second before the deck is built.
            int leftover = Leftovers(pl.transform.position);
            R("resztki poprzednich przebiegów usunięte: " + leftover.ToString());
            if (leftover > 0)
                yield return new WaitForSeconds(1f);

            // ===== Podest: siatka 13×13 desek 45 m nad terenem, wierzch odczytany promieniem
            Vector3 ground = Ground(pl.transform.position);
            // The player's forward is flattened to the horizontal and normalised. That makes f and
            // right = up × f a level unit frame, and every later placement and camera pose is
            // written in that frame.
            Vector3 f = pl.transform.forward;
            f.y = 0f;
            f.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, f);
            // back faces along f. It orients the boards and most spawned pieces the way the player
            // was facing.
            Quaternion back = Quaternion.LookRotation(f);
            // The deck centre is 45 m above the ground point. With 2 m steps the 13 × 13 loop puts
            // board centres from −12 m to +12 m on both axes; for example dx = −6 gives right ×
            // −12.
            Vector3 P0 = ground + Vector3.up * 45f;
            int dx, dz;
            for (dx = -6; dx <= 6; dx++)
                for (dz = -6; dz <= 6; dz++)
                    Fixed("wood_floor", P0 + right * (dx * 2f) + f * (dz * 2f), back);
            // After 1.5 s a ray is cast straight down from 3 m above the nominal centre, reaching
            // 10 m and ignoring triggers. Any hit between P0.y + 3 and P0.y − 7 sets deckY; with
            // no hit deckY stays at P0.y.
            yield return new WaitForSeconds(1.5f);
            float deckY = P0.y;
            RaycastHit fh;
            if (Physics.Raycast(P0 + Vector3.up * 3f, Vector3.down, out fh, 10f, -1, QueryTriggerInteraction.Ignore))
                deckY = fh.point.y;
            Vector3 P = new Vector3(P0.x, deckY, P0.z);
            // s_plat and s_platOn are static state shared across the partial class, and they are
            // set only once the measured deck top is known.
            s_plat = P;
            s_platOn = true;
            R("podest: " + P.ToString("F2") + " (13×13 desek)");
            // The player is parked 6 m right of centre. That is still on the deck, whose boards
            // reach 12 m out, and it leaves the centre free for the test pieces.
            Park(pl, P + right * 6f);
            yield return new WaitForSeconds(1f);

            // ===== Krąg runiczny
            bool kragOk = false, menOk = false, pylOk = false;
            // Each test piece spawns at P facing back and is passed through Tmp. Each section ends
            // with ClearTmp, so every piece is examined alone at the deck centre.
            GameObject krag = Tmp(Spawn("MagiaRuniczna_KragRuniczny", P, back));
            yield return new WaitForSeconds(3f);
            Transform plate = krag != null ? krag.transform.Find("KragModel") : null;
            float pyMin = 0f, pyMax = 0f;
            Cam(P - f * 3.2f + right * 0.8f + Vector3.up * 1.6f, P + Vector3.up * 0.4f);
            yield return new WaitForSeconds(2f);
            yield return Shot("01_krag");
            // For 4 s Measure samples the plate's local height and hands back the lowest and
            // highest values. Their difference is the bob amplitude that gets logged.
            yield return Measure(4f, plate, t => t.localPosition.y, (a, b) => { pyMin = a; pyMax = b; });
            R("Krąg: płyta " + (plate != null ? "y " + pyMin.ToString("0.000") + "…" + pyMax.ToString("0.000") + " m (bujanie " + (pyMax - pyMin).ToString("0.000") + ", szczelina nad podestem od " + (pyMin - 0.282f).ToString("0.000") + ")" : "BRAK"));
            // VisualGap returns the gap between the meshes and outputs the pedestal top and plate
            // bottom as world heights, which are logged relative to P.y.
            float gap = MagiaKragHover945.VisualGap(krag, out float pedTop, out float plateBottom);
            R("Krąg: szczelina siatek (płyta − podest) " + gap.ToString("0.000") + " m (wierzch podestu " + (pedTop - P.y).ToString("0.000") + ", spód płyty " + (plateBottom - P.y).ToString("0.000") + ")");
            // The check needs all of these: a non-NaN gap over 0.08 m, a found plate, a bob over
            // 0.005 m, and a lowest local height more than 0.05 m above 0.282. For example, pyMin
            // 0.40 leaves 0.118 and passes, while 0.32 leaves 0.038 and fails.
            kragOk = !float.IsNaN(gap) && gap > 0.08f && plate != null && pyMax - pyMin > 0.005f && pyMin - 0.282f > 0.05f;
            if (plate != null)
            {
                // The plate's world position is captured once. Both low shots, taken 1.2 s apart,
                // frame the same point while the plate keeps moving.
                Vector3 Pplate = plate.position;
                // płyta: strona, dół, góra
                Cam(Pplate - f * 2.4f + right * 0.6f + Vector3.up * 0.15f, Pplate);
                yield return new WaitForSeconds(0.6f);
                yield return Shot("02_krag_plytka_nisko");
                yield return new WaitForSeconds(1.2f);
                yield return Shot("02b_krag_plytka_nisko");
                Cam(Pplate - f * 1.6f + Vector3.up * 0.9f, Pplate);
                yield return new WaitForSeconds(0.6f);
                yield return Shot("02c_krag_plytka_gora");
            }
            Transform ped = krag != null ? krag.transform.Find("KragPedestal") : null;
            R("Krąg: postument – " + (ped != null ? MagiaWyglad955.PodestCheck(ped.gameObject) : "BRAK"));
            // PodestCheck is called a second time, and its text must equal "OK" exactly. A missing
            // pedestal fails the circle.
            kragOk &= ped != null && MagiaWyglad955.PodestCheck(ped.gameObject) == "OK";
            // postument: 4 strony + zbliżenie
            Vector3 Pped = P + Vector3.up * 0.16f;
            // The camera is placed 1.25 m out and 0.35 m up from a point 0.16 m above the deck,
            // once along each of −f, −right, f and right. The order matches the snm suffixes.
            Vector3[] sdir = new Vector3[] { -f, -right, f, right };
            string[] snm = new string[] { "a_przod", "b_lewy", "c_tyl", "d_prawy" };
            int si;
            for (si = 0; si < sdir.Length; si++)
            {
                Cam(Pped + sdir[si] * 1.25f + Vector3.up * 0.35f, Pped);
                yield return new WaitForSeconds(0.4f);
                yield return Shot("12_postument_" + snm[si]);
            }
            Cam(Pped - f * 0.95f - right * 0.45f + Vector3.up * 0.12f, Pped + Vector3.up * 0.02f);
            yield return new WaitForSeconds(0.4f);
            yield return Shot("12_postument_e_zblizenie_pasa");
            // migotanie: zliczane z czterech kadrów lewej strony, po i przed poprawką
            MagiaKragHover945 ki = krag != null ? krag.GetComponent<MagiaKragHover945>() : null;
            if (ki != null)
                ki.enabled = false; // pomiar: nic wokół nie mrga
            if (krag != null)
                foreach (ParticleSystem pe in krag.GetComponentsInChildren<ParticleSystem>(true))
                    pe.Pause(true);
            // All four flicker views aim at a point 0.30 m above the deck from the left side, and
            // the last one stands 6 m out for a distant view.
            Vector3 Pfl = P + Vector3.up * 0.30f;
            Vector3 lside = -right;
            Vector3[] fdir = new Vector3[]
            {
                P + lside * 1.6f - f * 1.1f + Vector3.up * 0.55f,
                P + lside * 1.8f + Vector3.up * 1.00f,
                P + lside * 1.1f + f * 0.9f + Vector3.up * 1.6f,
                P + lside * 6f - f * 2f + Vector3.up * 1.4f
            };
            string[] fnm = new string[] { "a_lewy_przod_nisko", "b_lewy_bok", "c_lewy_tyl_gora", "d_lewy_daleko" };
            // From here si is reused as the running total for the second set of frames, while post
            // totals the first set.
            si = 0;
            int post = 0;
            // The callback writes into a one-element array that is zeroed before each Flicker
            // call, so a call that never reports adds zero.
            int[] acct = new int[1];
            int fi;
            for (fi = 0; fi < fdir.Length; fi++)
            {
                acct[0] = 0;
                yield return Flicker("11_krag_PO_" + fnm[fi], fdir[fi], Pfl, c => acct[0] = c);
                post += acct[0];
            }
            // Frames labelled PO are taken before LegacyGlow runs and frames labelled PRZED after
            // it, so the two pixel totals compare the circle without and with what LegacyGlow
            // adds. Only the count from the first Coplanar call affects kragOk.
            int zfPo = Coplanar(krag, "Krąg PO");
            int glow = LegacyGlow(krag);
            R("Krąg: nakładka run jak przed poprawką: " + glow.ToString());
            Coplanar(krag, "Krąg PRZED");
            // One frame passes so that LegacyGlow's changes are rendered before the second set of
            // frames.
            yield return null;
            for (fi = 0; fi < fdir.Length; fi++)
            {
                acct[0] = 0;
                yield return Flicker("11_krag_PRZED_" + fnm[fi], fdir[fi], Pfl, c => acct[0] = c);
                si += acct[0];
            }
            R("Krąg migotanie: przed " + si.ToString() + " px, po " + post.ToString() + " px (4 kadry lewej strony)");
            // Any coplanar count from the PO check fails the circle. The flicker pixel totals are
            // only reported.
            kragOk &= zfPo == 0;
            ClearTmp();
            yield return new WaitForSeconds(0.5f);

            // ===== Menhir runiczny: wahania pierścienia w osiach X i Z
            {
                GameObject men = Tmp(Spawn("MagiaRuniczna_MenhirRuniczny", P, back));
                yield return new WaitForSeconds(2f);
                Transform mring = men != null ? FindDeep(men.transform, "MR_MenhirPierscien") : null;
                float mxMin = 0f, mxMax = 0f, mzMin = 0f, mzMax = 0f;
                if (men != null && MagiaWyglad955.VisBounds(men, out Bounds bb))
                {
                    // Camera distance scales with the visible height. The height is taken as at
                    // least 1 m, and 1.6 × height is kept within 4–12 m: a 5 m menhir gives 8 m
                    // back and 3 m up, while a 2 m one is pushed out to 4 m.
                    float hgt = Mathf.Max(1f, bb.size.y);
                    R("Menhir: wymiary " + bb.size.ToString("F1"));
                    Cam(P - f * Mathf.Clamp(hgt * 1.6f, 4f, 12f) + Vector3.up * hgt * 0.6f,
                        P + Vector3.up * hgt * 0.5f);
                }
                else
                    Cam(P - f * 8f + Vector3.up * 3f, P + Vector3.up * 2f);
                // X and Z tilt are measured in separate 4 s and 2 s windows, with the screenshot
                // between them. Each range is taken over Ang's output rather than the raw
                // localEulerAngles, which wrap at 360.
                yield return Measure(4f, mring, t => Ang(t.localEulerAngles).x, (a, b) => { mxMin = a; mxMax = b; });
                yield return Shot("03_menhir");
                yield return Measure(2f, mring, t => Ang(t.localEulerAngles).z, (a, b) => { mzMin = a; mzMax = b; });
                R("Menhir: pierścień " + (mring != null ? "X " + mxMin.ToString("0.0") + "…" + mxMax.ToString("0.0") + "°, Z " + mzMin.ToString("0.0") + "…" + mzMax.ToString("0.0") + "°" : "BRAK"));
                // The menhir passes only if its ring was found and swung more than 1° about X and
                // more than 0.5° about Z.
                menOk = mring != null && mxMax - mxMin > 1f && mzMax - mzMin > 0.5f;
                ClearTmp();
                yield return new WaitForSeconds(0.5f);
            }

            // ===== Pylon Norn: wahania pierścienia w osi X
            pl = Player.m_localPlayer;
            Park(pl, P + right * 5f);
            GameObject pyl = Tmp(Spawn("MagiaRuniczna_PylonNorn", P, back));
            yield return new WaitForSeconds(2f);
            // The ring is looked up by the second entry of MagiaNornModel.RingNames. If bounds are
            // unavailable there is no fallback framing, so the previous camera pose stays.
            Transform pring = pyl != null ? FindDeep(pyl.transform, MagiaNornModel.RingNames[1]) : null;
            float pxMin = 0f, pxMax = 0f;
            if (pyl != null && MagiaWyglad955.VisBounds(pyl, out Bounds pb))
            {
                float hgt = Mathf.Max(1f, pb.size.y);
                Cam(P - f * Mathf.Clamp(hgt * 1.5f, 3f, 10f) + right * 1f + Vector3.up * hgt * 0.6f,
                    P + Vector3.up * hgt * 0.5f);
            }
            yield return Measure(4f, pring, t => Ang(t.localEulerAngles).x, (a, b) => { pxMin = a; pxMax = b; });
            yield return Shot("04_pylon");
            R("Pylon: pierścień " + (pring != null ? "X " + pxMin.ToString("0.0") + "…" + pxMax.ToString("0.0") + "°" : "BRAK"));
            pylOk = pring != null && pxMax - pxMin > 1f;
            ClearTmp();
            yield return new WaitForSeconds(0.5f);

            // ===== Ozdoby: półka, zioła, kociołek, palenisko, lampa z lawy w rzędzie; kinkiet na ścianie obok; zrzuty z bliska
            string[] row = new string[] { "MagiaRuniczna_Polka944", "MagiaRuniczna_Zioly944", "MagiaRuniczna_Kociolek944", "MagiaRuniczna_Palenisko944", "MagiaRuniczna_LatarniaLawa944" };
            pl = Player.m_localPlayer;
            Park(pl, P - right * 12f);
            List<GameObject> rowGo = new List<GameObject>();
            // Items are spaced 3.2 m apart around P: (i − 2) × 3.2 gives −6.4, −3.2, 0, 3.2 and
            // 6.4 m along right. The wall stands at 9 m, past the last item.
            for (int i = 0; i < row.Length; i++)
                rowGo.Add(Tmp(Spawn(row[i], P + right * ((i - 2) * 3.2f), back)));
            Vector3 wallPos = P + right * 9f;
            GameObject wall = Tmp(Fixed("woodwall", wallPos, back));
            // One frame passes before the wall's bounds are read. The wall is then raised by P.y −
            // (position.y + min.y), treating VisBounds as offsets from the position. For example,
            // a wall whose lowest point is 0.3 m below its pivot rises 0.3 m.
            yield return null;
            Vector3 wc = wallPos + Vector3.up * 1f;
            if (wall != null && MagiaWyglad955.VisBounds(wall, out Bounds wb0))
            {
                wall.transform.position += Vector3.up * (P.y - (wall.transform.position.y + wb0.min.y));
                wc = wall.transform.position + wb0.center;
                R("ściana: " + wb0.size.ToString("F2"));
            }
            // The sconce is centred on the wall horizontally, 1.3 m above the deck, shifted along
            // −f by wb0Half(wall) and faced along f. If the bounds read failed, wc stays at the
            // wall's placement point raised 1 m.
            GameObject kink = Tmp(Spawn("MagiaRuniczna_SwiecaScienna944", new Vector3(wc.x, P.y + 1.3f, wc.z) - f * wb0Half(wall), Quaternion.LookRotation(f)));
            yield return new WaitForSeconds(3f);
            Cam(P - f * 9f + right * 1.5f + Vector3.up * 2.6f, P + right * 1.5f + Vector3.up * 0.7f);
            yield return new WaitForSeconds(0.5f);
            yield return Shot("05_ozdoby_rzad");
            // zfPo has already served the circle check and is reused here as the row index. Each
            // close-up distance is 1.7 × the visible height, held within 1.5–3.2 m; for example, 1
            // m tall gives 1.7 m. A missing spawn is skipped.
            for (zfPo = 0; zfPo < rowGo.Count; zfPo++)
            {
                if (rowGo[zfPo] == null) continue;
                Vector3 r0 = rowGo[zfPo].transform.position;
                float hgt = MagiaWyglad955.VisBounds(rowGo[zfPo], out Bounds kb) ? kb.size.y : 1f;
                float bliz = Mathf.Clamp(hgt * 1.7f, 1.5f, 3.2f);
                Cam(r0 - f * bliz + right * bliz * 0.3f + Vector3.up * (hgt * 0.7f + 0.15f), r0 + Vector3.up * hgt * 0.45f);
                yield return new WaitForSeconds(0.8f);
                yield return Shot("06_" + row[zfPo].Replace("MagiaRuniczna_", ""));
                // zbliżenie: lampa, półka, zioła
                if (row[zfPo] == "MagiaRuniczna_LatarniaLawa944" || row[zfPo] == "MagiaRuniczna_Polka944" || row[zfPo] == "MagiaRuniczna_Zioly944")
                {
                    Vector3 z0 = r0 + Vector3.up * hgt * 0.55f;
                    // The lava lamp gets a field of view of 14 and the shelf and herbs 22.
                    // s_camFov is reset to 0 and one frame passes before the next framing.
                    s_camFov = row[zfPo] == "MagiaRuniczna_LatarniaLawa944" ? 14f : 22f;
                    Cam(z0 - f * 3f + right * 0.6f + Vector3.up * 0.25f, z0);
                    yield return new WaitForSeconds(0.6f);
                    yield return Shot("06c_" + row[zfPo].Replace("MagiaRuniczna_", "") + "_zblizenie");
                    s_camFov = 0f;
                    yield return null;
                }
                // lampa: styk szkła z oprawą, dół i góra
                if (row[zfPo] == "MagiaRuniczna_LatarniaLawa944")
                {
                    // The glass renderer's world bounds set the two inspection heights, 1 cm
                    // inside its bottom and top edges. Both are shot with a field of view of 8,
                    // from opposite sides.
                    Transform szt = MagiaWyglad954.FindDeep(rowGo[zfPo].transform, "MR955_LawaSzklo");
                    Renderer szr = szt != null ? szt.GetComponent<Renderer>() : null;
                    if (szr != null)
                    {
                        Bounds gb = szr.bounds;
                        R("lampa: szkło Y " + gb.min.y.ToString("0.000") + "…" + gb.max.y.ToString("0.000") + " (świat), lampa od " + r0.y.ToString("0.000"));
                        s_camFov = 8f;
                        Vector3 z0 = new Vector3(r0.x, gb.min.y + 0.01f, r0.z);
                        Cam(z0 - f * 3f + right * 0.5f + Vector3.up * 0.15f, z0);
                        yield return new WaitForSeconds(0.6f);
                        yield return Shot("06d_LatarniaLawa944_styk_dol");
                        Vector3 g0 = new Vector3(r0.x, gb.max.y - 0.01f, r0.z);
                        Cam(g0 - f * 3f - right * 0.5f + Vector3.up * 0.05f, g0);
                        yield return new WaitForSeconds(0.6f);
                        yield return Shot("06d_LatarniaLawa944_styk_gora");
                        s_camFov = 0f;
                        yield return null;
                    }
                    else
                        R("lampa: BRAK MR955_LawaSzklo");
                }
                // kociołek: zbliżenie obręczy
                if (row[zfPo] == "MagiaRuniczna_Kociolek944")
                {
                    Transform br = MagiaWyglad954.FindDeep(rowGo[zfPo].transform, "MR954_KociolekRuny");
                    // The camera aims at the MR954_KociolekRuny child, or at a point 0.6 m above
                    // the item if that child is missing. The logged height is relative to the deck
                    // either way.
                    Vector3 z0 = br != null ? br.position : r0 + Vector3.up * 0.6f;
                    Cam(z0 - f * 1.5f + right * 0.4f + Vector3.up * 0.1f, z0);
                    yield return new WaitForSeconds(0.5f);
                    yield return Shot("06b_Kociolek_obrecz");
                    R("Kociołek: obręcz na " + (z0.y - P.y).ToString("0.000") + " m nad podestem");
                }
                // spód widoku względem podestu
                if (MagiaWyglad955.VisBounds(rowGo[zfPo], out Bounds bz))
                    R(row[zfPo] + ": spód widoku " + (rowGo[zfPo].transform.position.y + bz.min.y - P.y).ToString("0.000") + " m względem podestu");
            }
            if (kink != null)
            {
                // The logged centre is the bounds centre measured from the sconce's pivot. The two
                // shots come from the right front and from further left.
                Vector3 k0 = kink.transform.position;
                if (MagiaWyglad955.VisBounds(kink, out Bounds kb2))
                    R("kinkiet: wymiary " + kb2.size.ToString("F2") + ", środek " + (kink.transform.position + kb2.center - k0).ToString("F2"));
                Cam(k0 - f * 0.75f + right * 0.55f + Vector3.up * 0.25f, k0);
                yield return new WaitForSeconds(0.8f);
                yield return Shot("07_kinkiet");
                Cam(k0 - f * 0.6f - right * 1.1f + Vector3.up * 0.05f, k0);
                yield return new WaitForSeconds(0.5f);
                yield return Shot("07b_kinkiet_bok");
            }
            ClearTmp();
            yield return new WaitForSeconds(0.5f);

            // ===== Znaczniki: stworzenia z wyłączonym AI, pylon i punkt testowy; ważne 60 s
            MagiaMarkSet ms = new MagiaMarkSet();
            GameObject boar = Tmp(Spawn("Boar", P + right * 1.5f, back));
            GameObject grey = Tmp(Spawn("Greyling", P + right * 3.2f + f * 1.2f, back));
            GameObject dv = Tmp(Spawn("Dverger", P + right * 0.2f + f * 2.4f, back));
            Tmp(Spawn("MagiaRuniczna_PylonNorn", P - right * 1.5f + f * 0.5f, back));
            yield return new WaitForSeconds(0.5f);
            try
            {
                // Marks last 60 s, well beyond the 2.5 s capture. Disabling AI keeps the creatures
                // where they spawned. A failure inside this block is logged and the capture still
                // runs.
                ms.SetActive(60f);
                foreach (GameObject mo in new GameObject[] { boar, grey, dv })
                {
                    if (mo == null) continue;
                    foreach (BaseAI mai in mo.GetComponents<BaseAI>()) mai.enabled = false;
                    Character mch = mo.GetComponent<Character>();
                    if (mch == null) continue;
                    int want = MagiaMarkSet.KindFor(mch, 4);
                    ms.Add(mch, 60f, want);
                    R("Znacznik stworzenia " + mo.name + ": rodzaj " + want + " (" + (want == 3 ? "zielony" : want == 2 ? "czerwony" : want == 1 ? "niebieski" : "jasny") + ")");
                }
                // The test point sits 0.2 m above the pylon spawned at the same deck offset.
                ms.AddPoint(P - right * 1.5f + f * 0.5f + Vector3.up * 0.2f, 0.5f, 0, "test", 60f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat955.Marks", e); }
            Cam(P - f * 5.2f + right * 0.8f + Vector3.up * 2.8f, P + right * 0.8f + f * 0.8f + Vector3.up * 0.5f);
            // ms.Tick runs every frame for 2.5 s. The single screenshot falls in the last second,
            // and its duration counts against the same deadline.
            float tm = Time.time + 2.5f;
            bool shot2 = false;
            while (Time.time < tm)
            {
                try { ms.Tick(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat955.MarkTick", e); }
                if (!shot2 && Time.time > tm - 1f)
                {
                    shot2 = true;
                    yield return Shot("08_znaczniki");
                }
                yield return null;
            }
            int gold = 0, other = 0, glowG = 0, glowO = 0;
            float width = 0f;
            // All enabled, active LineRenderers are sorted by name: Ring for structure marks, Halo
            // or HaloOuter for creature marks. A start colour with red over 0.7, green over 0.45
            // and blue under 0.5 counts as gold; width keeps the largest startWidth ×
            // widthMultiplier among the Rings.
            foreach (LineRenderer lr in UnityEngine.Object.FindObjectsOfType<LineRenderer>())
            {
                if (lr == null || !lr.enabled || !lr.gameObject.activeInHierarchy) continue;
                string nm = lr.gameObject.name;
                Color mc = lr.startColor;
                bool gld = mc.r > 0.7f && mc.g > 0.45f && mc.b < 0.5f;
                if (nm == "Ring")
                {
                    width = Mathf.Max(width, lr.startWidth * lr.widthMultiplier);
                    if (gld) gold++; else other++;
                }
                else if (nm == "Halo" || nm == "HaloOuter")
                {
                    if (gld) glowG++; else glowO++;
                }
            }
            R("Znaczniki budowli: złote " + gold + ", inne " + other + ", najszersza " + width.ToString("0.000") + "; stworzenia (wygląd 954): złote " + glowG + ", kolor kategorii " + glowO);
            // Marks pass only with at least one gold Ring, no Ring of another colour, at least one
            // non-gold halo and no gold halo.
            bool marksOk = gold > 0 && other == 0 && glowO > 0 && glowG == 0;
            // oczekiwane rodzaje: dzik zielony, szaraczek czerwony, krasnolud niebieski
            try
            {
                // The boar must give kind 3 and the greyling kind 2. A missing boar or greyling
                // gives −1 and fails. The dverger must give 1 only if it spawned. If this block
                // throws, marksOk keeps its earlier value.
                int bc_ = boar != null ? MagiaMarkSet.KindFor(boar.GetComponent<Character>(), 4) : -1;
                int bg_ = grey != null ? MagiaMarkSet.KindFor(grey.GetComponent<Character>(), 4) : -1;
                int bd_ = dv != null ? MagiaMarkSet.KindFor(dv.GetComponent<Character>(), 4) : -1;
                marksOk &= bc_ == 3 && bg_ == 2 && (dv == null || bd_ == 1);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat955.MarkKinds", e); }
            try { ms.ClearAll(); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat955.MarkClear", e); }
            ClearTmp();
            // Up to 30 s of real time are allowed for a local player to exist. Without one, the
            // camera flag is cleared and the run ends with no Norn section and no result line.
            float tw2 = Time.realtimeSinceStartup;
            while (Player.m_localPlayer == null && Time.realtimeSinceStartup - tw2 < 30f) yield return null;
            pl = Player.m_localPlayer;
            if (pl == null)
            {
                R("BRAK postaci przed Nornami");
                s_camOn = false;
                Finish();
                yield break;
            }

            // ===== Norny: stół przed podestem, strumienie od obu dłoni do celu
            Vector3 sc = new Vector3(0f, MagiaNorn943Rules.ThreadHeartY, 0f);
            GameObject stol = Tmp(Spawn("MagiaRuniczna_StolNorn", P + f * 3.4f, Quaternion.LookRotation(-f)));
            if (stol != null)
                foreach (MagiaNornTable mnt in stol.GetComponentsInChildren<MagiaNornTable>(true))
                    mnt.enabled = false;
            yield return new WaitForSeconds(1.5f);
            // Without a table, a bare object at the same spot 3.4 m ahead becomes the target, and
            // Tick then receives height 0 instead of ThreadHeartY.
            Transform tgt = stol != null ? stol.transform : new GameObject("MR955_TestCel").transform;
            if (stol == null) tgt.position = P + f * 3.4f;
            Vector3 aim = tgt.TransformPoint(sc);
            Look(pl, P, aim, 3f);
            yield return new WaitForSeconds(0.8f);
            Vector3 pp = pl.transform.position;
            R("Norny: postać " + pp.ToString("F2") + ", cel " + tgt.position.ToString("F2"));
            Cam(pp + f * 1.4f + right * 5.6f + Vector3.up * 1.9f, pp + f * 1.4f + Vector3.up * 0.95f);
            float tn = Time.time + 4f;
            bool shot3 = false;
            bool shot4 = false;
            int seen = 0;
            // handErr starts at 9 m as a not-measured marker and keeps the smallest distance
            // between any stream start and its hand. The pass requires under 0.5 m.
            float handErr = 9f;
            while (Time.time < tn)
            {
                try { MagiaNornChargeFx943.Tick(pl, tgt, stol != null ? MagiaNorn943Rules.ThreadHeartY : 0f, true); }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat955.Norn", e); }
                yield return null;
                // Only frames whose count is divisible by 5 search the scene for the hand-prefixed
                // transforms. At 60 fps that is about 48 samples in 4 s, and more than 5 must show
                // both hands.
                if (Time.frameCount % 5 == 0)
                {
                    MagiaNornChargeFx943.HandPos(pl, out Vector3 handL, out Vector3 handP);
                    int lc = 0, rc = 0;
                    foreach (Transform br in UnityEngine.Object.FindObjectsOfType<Transform>())
                    {
                        if (br == null || !br.gameObject.activeInHierarchy) continue;
                        string brn = br.name;
                        if (brn.StartsWith("NornDlonL955", StringComparison.Ordinal))
                        {
                            lc++;
                            handErr = Mathf.Min(handErr, Vector3.Distance(br.position, handL));
                        }
                        else if (brn.StartsWith("NornDlonP955", StringComparison.Ordinal))
                        {
                            rc++;
                            handErr = Mathf.Min(handErr, Vector3.Distance(br.position, handP));
                        }
                    }
                    if (lc > 0 && rc > 0) seen++;
                }
                // The hand screenshot comes in the last 1.6 s. The over-the-shoulder one waits for
                // it and comes in the last 0.8 s, after a new framing and one frame.
                if (!shot3 && Time.time > tn - 1.6f)
                {
                    shot3 = true;
                    yield return Shot("09_norny_dlonie");
                }
                if (shot3 && !shot4 && Time.time > tn - 0.8f)
                {
                    shot4 = true;
                    Cam(pp - f * 1.2f + right * 2.4f + Vector3.up * 1.7f, pp + f * 1.6f + Vector3.up * 1f);
                    yield return null;
                    yield return Shot("09b_norny_zza_ramienia");
                }
            }
            try { MagiaNornChargeFx943.Hide(); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat955.NornHide", e); }
            R("Norny: strumienie widoczne w " + seen + " klatkach, początek od dłoni " + (handErr < 9f ? handErr.ToString("0.000") + " m" : "nie zmierzono"));
            bool nornOk = seen > 5 && handErr < 0.5f;
            ClearTmp();
            yield return new WaitForSeconds(0.5f);

            // ===== Przedmioty: Esencja i Odłamek obok siebie, zrzuty z przodu i z góry
            Park(pl, P - f * 11f);
            // Essence and shard sit 0.3 m above the deck, 0.16 m apart along right, with the shard
            // turned 25° about Y. The camera aims at their midpoint, or at P if either spawn
            // failed.
            GameObject e1 = Tmp(Spawn("MagiaRuniczna_Esencja", P + Vector3.up * 0.3f - right * 0.09f, back));
            GameObject e2 = Tmp(Spawn("MagiaRuniczna_OdlamekEsencji", P + Vector3.up * 0.3f + right * 0.07f, back * Quaternion.Euler(0f, 25f, 0f)));
            yield return new WaitForSeconds(2.5f);
            R("Przedmioty: Esencja " + (e1 != null ? e1.transform.position.ToString("F2") : "BRAK") + ", Odłamek " + (e2 != null ? e2.transform.position.ToString("F2") : "BRAK"));
            Vector3 mid = e1 != null && e2 != null ? (e1.transform.position + e2.transform.position) * 0.5f : P;
            s_camFov = 9f;
            Cam(mid - f * 2.2f + Vector3.up * 0.75f, mid);
            yield return new WaitForSeconds(0.5f);
            yield return Shot("10_esencja_odlamek");
            Cam(mid - f * 0.9f + right * 0.3f + Vector3.up * 1.9f, mid);
            yield return new WaitForSeconds(0.5f);
            yield return Shot("10b_esencja_odlamek_gora");
            s_camFov = 0f;
            yield return null;
            ClearTmp();
            // Each flag in this line comes only from its own section. kragOk and marksOk can also
            // be lowered by their later &= checks.
            R("WYNIK: Krąg " + (kragOk ? "OK" : "ŹLE") + ", menhir " + (menOk ? "OK" : "ŹLE") + ", pylon " + (pylOk ? "OK" : "ŹLE") + ", znaczniki " + (marksOk ? "OK" : "ŹLE") + ", Norny " + (nornOk ? "OK" : "ŹLE"));
            s_camOn = false;
            Finish();
        }
    }
}
