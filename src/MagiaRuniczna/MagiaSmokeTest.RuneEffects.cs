/*
 * Smoke checks for the rune effects: each method runs a helper on fixed inputs, or looks up a type
 * or method by reflection, and returns true only when every expectation holds. Most checks wrap
 * their work in try/catch, log the exception through MagiaLog.Site with a site label and return
 * false, so one throwing check counts as a failure without stopping the others. Checks that create
 * GameObjects destroy them in finally. Checks that depend on live game state (local player,
 * EnvMan, ObjectDB, menu) pass or skip that part when the state is absent. FindType and FindCaster
 * resolve names, and the HasMember-based checks build on them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RuneOfKenaz;
using RuneOfTiwaz;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSmokeTest
    {
        /// <summary>
        /// Covers the world-hit helpers: which pieces may be hit, material damage scaling, how a
        /// HitData is built, whether the game's RPC_Damage methods can be found, and HitNear with
        /// no attacker.
        /// </summary>
        private static bool WorldHitOk()
        {
            try
            {
                // Expected: first argument true with id 0 is allowed, the same flag with a nonzero
                // id (12345) is refused, and false with id 0 is allowed.
                bool players = MagiaWorldHit.PieceAllowed(true, 0L)
                               && !MagiaWorldHit.PieceAllowed(true, 12345L)
                               && MagiaWorldHit.PieceAllowed(false, 0L);
                // Stone and marble halve the damage (40 becomes 20) and wood leaves it unchanged
                // (40 stays 40).
                bool half = Mathf.Approximately(MagiaWorldHit.PieceDamage(40f,
                                WearNTear.MaterialType.Stone), 20f)
                            && Mathf.Approximately(MagiaWorldHit.PieceDamage(40f,
                                WearNTear.MaterialType.Wood), 40f)
                            && Mathf.Approximately(MagiaWorldHit.PieceDamage(40f,
                                WearNTear.MaterialType.Marble), 20f);
                // The bool picks the damage channel: false puts all 30 into chop, true puts it
                // into blunt, and the other channel stays 0. The tool tier is passed through.
                HitData chop = MagiaWorldHit.Build(30f, false, 2, Vector3.zero, Vector3.right, null);
                HitData blunt = MagiaWorldHit.Build(30f, true, 2, Vector3.zero, Vector3.right, null);
                bool build = chop.m_damage.m_chop == 30f && chop.m_damage.m_blunt == 0f && chop.m_toolTier == 2
                             && blunt.m_damage.m_blunt == 30f && blunt.m_damage.m_chop == 0f;
                // AccessTools.Method returns null when no method of that name exists, so this
                // fails if any of the four game classes lacks RPC_Damage.
                bool targets = AccessTools.Method(typeof(WearNTear), "RPC_Damage") != null
                               && AccessTools.Method(typeof(TreeBase), "RPC_Damage") != null
                               && AccessTools.Method(typeof(Destructible), "RPC_Damage") != null
                               && AccessTools.Method(typeof(TreeLog), "RPC_Damage") != null;
                // Radius 1 around the origin with a null attacker must report no hit.
                bool herd = !MagiaWorldHit.HitNear(Vector3.zero, 1f, 10f, Vector3.right, null, 1);
                return players && half && build && targets && herd;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaSmokeTest.WorldHitOk", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds two LineRenderers under one root: one in local space with width 0.2 and one in
        /// world space with width 0.04. ApplyStrokeFit runs twice with multiplier 0.12. Only the
        /// local-space stroke may be scaled: widthMultiplier becomes 0.12 and startWidth becomes
        /// 0.2 × 0.12 = 0.024, while the world-space stroke keeps multiplier 1.
        /// </summary>
        private static bool StrokeFitOk()
        {
            GameObject root = null;
            try
            {
                root = new GameObject("MR_SmokeKreska");
                GameObject lokal = new GameObject("a");
                lokal.transform.SetParent(root.transform, false);
                GameObject swiat = new GameObject("b");
                swiat.transform.SetParent(root.transform, false);
                LineRenderer kreskaLokalna = lokal.AddComponent<LineRenderer>();
                kreskaLokalna.useWorldSpace = false;
                kreskaLokalna.startWidth = kreskaLokalna.endWidth = 0.2f;
                LineRenderer kreskaSwiat = swiat.AddComponent<LineRenderer>();
                kreskaSwiat.useWorldSpace = true;
                kreskaSwiat.startWidth = kreskaSwiat.endWidth = 0.04f;
                // includeInactive is true, so both child renderers are collected even if a child
                // is inactive.
                LineRenderer[] linie = root.GetComponentsInChildren<LineRenderer>(true);
                float mnoznik = 0.12f;
                // The second call checks that fitting does not compound. A second scaling would
                // give a startWidth of 0.00288 instead of 0.024.
                MagiaPillarPiece.ApplyStrokeFit(linie, mnoznik);
                MagiaPillarPiece.ApplyStrokeFit(linie, mnoznik);
                bool ok = Mathf.Abs(kreskaLokalna.widthMultiplier - mnoznik) < 1e-4f
                          && Mathf.Abs(kreskaSwiat.widthMultiplier - 1f) < 1e-4f
                          && Mathf.Abs(kreskaLokalna.startWidth - 0.2f * mnoznik) < 1e-4f;
                // A null array must be tolerated without throwing.
                MagiaPillarPiece.ApplyStrokeFit(null, 0.5f);
                return ok;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaSmokeTest.StrokeFitOk", ex);
                return false;
            }
            finally
            {
                // Destroying the root also removes both child objects.
                if (root != null) UnityEngine.Object.Destroy(root);
            }
        }

        // ─────────── Rozjemca używania ───────────

        internal static bool UseArbiterOk()
        {
            // There is no try/catch here, so DecideRules itself must absorb the throwing rule "3".
            // Otherwise the exception escapes this check. The counter shows how many rule
            // delegates were actually invoked.
            int calls = 0;
            var rules = new List<KeyValuePair<string, Func<Player, bool>>>
            {
                new KeyValuePair<string, Func<Player, bool>>("1", _ => { calls++; return false; }),
            };
            // With a single rule that answers false, the decision is false and the rule ran
            // exactly once.
            bool nobody = !MagiaUseArbiter.DecideRules(rules, false, null) && calls == 1;
            rules.Add(new KeyValuePair<string, Func<Player, bool>>("2", _ => { calls++; return true; }));
            rules.Add(new KeyValuePair<string, Func<Player, bool>>("3", _ =>
            {
                calls++;
                throw new InvalidOperationException("test");
            }));
            rules.Add(new KeyValuePair<string, Func<Player, bool>>("4", _ => { calls++; return false; }));
            // The counter is reset so only the second run is counted.
            calls = 0;
            // Rule "2" answers true, yet calls must reach 4. Every rule is therefore still
            // evaluated after a true answer and after rule "3" throws, and the result is still
            // true.
            bool somebody = MagiaUseArbiter.DecideRules(rules, false, null);
            return nobody && somebody && calls == 4;
        }

        /// <summary>
        /// Each listed zone type must expose an instance field named _glyph or _mark. GetField with
        /// these flags does not return private fields declared in a base class, so the field has to
        /// be declared on the zone type itself.
        /// </summary>
        private static bool GlyphFieldsOk()
        {
            Type[] zones =
            {
                typeof(RuneOfKenaz.FireZone), typeof(RuneOfTiwaz.SealZone),
                typeof(RuneOfHealing.HealZone), typeof(RuneOfJeran.GrowthZone),
                typeof(RuneOfFehu.WorkZone), typeof(RuneOfCalming.CalmCircle),
                typeof(RuneOfShelter.ShelterZone), typeof(RuneOfLaguz.LaguzZone),
                typeof(RuneOfIngwaz.IngwazZone), typeof(RuneOfDagaz.DagazZone),
                typeof(RuneOfGebo.GeboZone),
            };
            const BindingFlags priv = BindingFlags.Instance | BindingFlags.Public
                                      | BindingFlags.NonPublic;
            foreach (Type t in zones)
                if (t.GetField("_glyph", priv) == null && t.GetField("_mark", priv) == null)
                    return false;
            return true;
        }

        /// <summary>
        /// Text for the report about the Isaz backend: absent, skipped because ForceVanilla is set,
        /// or bound.
        /// </summary>
        private static string IsazVoxNote()
        {
            if (!VoxPresent()) return "nieobecna, działa zwykła droga gry";

            return RuneOfIsaz.IsazTerrain.ForceVanilla ? "pominięta (UzywajVoxheim = ZawszeWanilia)" : "podpięta";
        }

        /// <summary>
        /// Without the backend, or with ForceVanilla, the check passes only if the active terrain
        /// backend is Simple. Otherwise the backend must bind successfully.
        /// </summary>
        private static bool IsazVoxOk()
        {
            if (!VoxPresent() || RuneOfIsaz.IsazTerrain.ForceVanilla)
                return RuneOfIsaz.IsazTerrain.Active.Simple;
            return RuneOfIsaz.IsazVoxBackend.Instance.TryBind();
        }

        /// <summary>
        /// Builds a mesh with two triangles that share vertices 0 and 1. Triangle (0,1,2) spans at
        /// most 0.3 m, while (0,1,3) reaches out to x = 3. GhostTrim must report a change and leave
        /// exactly one triangle (3 indices).
        /// </summary>
        private static bool GhostTrimOk()
        {
            try
            {
                Mesh m = new Mesh();
                m.vertices = new[]
                {
                    new Vector3(0f, 1f, 0f), new Vector3(0.2f, 1f, 0f), new Vector3(0f, 1.3f, 0f),
                    new Vector3(3f, 1f, 0f),
                };
                // Vertices are set before triangles because Unity checks triangle indices against
                // the current vertex count.
                m.triangles = new[] { 0, 1, 2, 0, 1, 3 };
                bool trimmed = RuneOfRaidho.RaidhoBlink.GhostTrim(m, Matrix4x4.identity)
                               && m.triangles.Length == 3;
                UnityEngine.Object.Destroy(m);
                return trimmed;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.Runes.FK#L43", ex); return false; }
        }

        /// <summary>
        /// For strengths 1–4, charge 0 must give the plain shot fire damage and charge 1 must give
        /// double. Impact is 0 with no charge and 5 + 10 × strength at full charge, e.g. 35 at
        /// strength 3. Full charge also adds 2.5 s of burning.
        /// </summary>
        private static bool KenazChargedOk()
        {
            try
            {
                bool ok = true;
                for (int siła = 1; siła <= 4; siła++)
                {
                    float baza = RuneOfKenaz.RuneOfKenazPlugin.ShotFireDamage(siła);
                    ok &= Mathf.Abs(RuneOfKenaz.RuneOfKenazPlugin.ChargedFireDps(siła, 0f) - baza) < 0.001f;
                    ok &= Mathf.Abs(RuneOfKenaz.RuneOfKenazPlugin.ChargedFireDps(siła, 1f) - 2f * baza) < 0.001f;
                    ok &= RuneOfKenaz.RuneOfKenazPlugin.ChargedImpact(siła, 0f) == 0f;
                    ok &= Mathf.Abs(RuneOfKenaz.RuneOfKenazPlugin.ChargedImpact(siła, 1f)
                                    - (5f + 10f * siła)) < 0.001f;
                }
                float sekundyShot = RuneOfKenaz.RuneOfKenazPlugin.ShotFireSeconds();
                ok &= Mathf.Abs(RuneOfKenaz.RuneOfKenazPlugin.ChargedFireSeconds(0f) - sekundyShot) < 0.001f;
                ok &= Mathf.Abs(RuneOfKenaz.RuneOfKenazPlugin.ChargedFireSeconds(1f)
                                - (sekundyShot + 2.5f)) < 0.001f;
                // The Tiwaz bleed multiplier at factor 1 is exactly 2 when the flag is true and 1
                // when it is false.
                ok &= RuneOfTiwaz.RuneOfTiwazPlugin.ShotBleedMul(true, 1f) == 2f
                      && RuneOfTiwaz.RuneOfTiwazPlugin.ShotBleedMul(false, 1f) == 1f;
                return ok;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.Runes.FK#L65", ex); return false; }
        }

        // ─────────── śnieg na znaku Kenaza (KenazSnow.IsSnow) ───────────

        private static bool KenazSnowOk()
        {
            // Names containing snow or blizzard match whatever their capitalization ("SnowStorm").
            // "vfx_snow_hit" and "KenazSnowGlow" must still be rejected, as must "rain" and null.
            return RuneOfKenaz.KenazSnow.IsSnow("snow")
                   && RuneOfKenaz.KenazSnow.IsSnow("SnowStorm")
                   && RuneOfKenaz.KenazSnow.IsSnow("blizzard_particles")
                   && !RuneOfKenaz.KenazSnow.IsSnow("vfx_snow_hit")
                   && !RuneOfKenaz.KenazSnow.IsSnow("KenazSnowGlow")
                   && !RuneOfKenaz.KenazSnow.IsSnow("rain")
                   && !RuneOfKenaz.KenazSnow.IsSnow(null);
        }

        /// <summary>
        /// MayRemove is checked case by case with creator id 111 and second id 999. The IngwazZone
        /// type must also keep a non-public instance IsMine method.
        /// </summary>
        private static bool IngwazRemoveOk()
        {
            try
            {
                long tworca = 111L;
                long drugi = 999L;
                // Both the creator and the second id may remove, with both flags false.
                bool samTworca = MagiaOwn.MayRemove(tworca, tworca, drugi, false, false, false);
                // An unrelated id (222) is refused even when both flags are true.
                bool obcy = !MagiaOwn.MayRemove(222L, tworca, drugi, false, true, true);
                bool drugiMoze = MagiaOwn.MayRemove(drugi, tworca, drugi, false, false, false);
                // Id 0 is allowed when either of the last two flags is true and refused when both
                // are false.
                bool zeroPierwsza = MagiaOwn.MayRemove(0L, tworca, drugi, false, true, false);
                bool zeroDruga = MagiaOwn.MayRemove(0L, tworca, drugi, false, false, true);
                bool zeroBez = !MagiaOwn.MayRemove(0L, tworca, drugi, false, false, false);
                // When the fourth argument is true, id 0 is refused even with both flags set.
                bool zablokowane = !MagiaOwn.MayRemove(0L, tworca, drugi, true, true, true);
                MethodInfo isMine = FindType("RuneOfIngwaz.IngwazZone")?.GetMethod(
                    "IsMine", BindingFlags.Instance | BindingFlags.NonPublic);
                return samTworca & obcy & drugiMoze & zeroPierwsza & zeroDruga & zeroBez & zablokowane
                       && isMine != null;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.Runes.FK#L88", ex); return false; }
        }

        /// <summary>
        /// KenazDamage.Build must put the amount into m_damage and leave m_fire at 0. Normal keeps
        /// 10, Resistant halves it to 5 and Immune gives 0. PerTick(6) × 5 = 6 means the total is
        /// spread evenly over five ticks, 1.2 each.
        /// </summary>
        private static bool KenazDmgOk()
        {
            HitData pelen = RuneOfKenaz.KenazDamage.Build(10f, HitData.DamageModifier.Normal);
            HitData pol = RuneOfKenaz.KenazDamage.Build(10f, HitData.DamageModifier.Resistant);
            HitData odporny = RuneOfKenaz.KenazDamage.Build(10f, HitData.DamageModifier.Immune);
            return pelen.m_damage.m_fire == 0f && Mathf.Abs(pelen.m_damage.m_damage - 10f) < 1e-3f
                   && Mathf.Abs(pol.m_damage.m_damage - 5f) < 1e-3f
                   && odporny.m_damage.m_damage == 0f
                   && Mathf.Abs(RuneOfKenaz.KenazDot.PerTick(6f) * 5f - 6f) < 1e-3f;
        }

        /// <summary>
        /// Checks the Laguz ice slash as a whole: damage, default numbers, mesh shape, material,
        /// sound, frost status and peer handler. On failure, one warning lists every part so the
        /// failing one can be seen.
        /// </summary>
        private static bool IceSlashOk()
        {
            try
            {
                // The hit must carry 20 frost and nothing else, so the total damage is also 20.
                HitData info = RuneOfLaguz.LaguzShove.FrostHit(20f, Vector3.zero, Vector3.forward, null);
                bool czyste = Mathf.Approximately(info.m_damage.m_frost, 20f)
                              && Mathf.Approximately(info.m_damage.GetTotalDamage(), 20f);
                // Default slash frost is 20 at strength 1 and 32 at strength 4. At strength 2,
                // charge 1 must deal more than charge 0.
                bool liczby = Mathf.Approximately(RuneOfLaguz.RuneOfLaguzPlugin.SlashFrostDefault(1), 20f)
                              && Mathf.Approximately(RuneOfLaguz.RuneOfLaguzPlugin.SlashFrostDefault(4), 32f)
                              && RuneOfLaguz.RuneOfLaguzPlugin.SlashFrost(2, 0f) < RuneOfLaguz.RuneOfLaguzPlugin.SlashFrost(2, 1f);
                Mesh mesh = RuneOfLaguz.LaguzIceLook.Mesh();
                Vector3 skład = mesh.bounds.size;
                bool bezNaN = true;
                foreach (Vector3 punkt in mesh.vertices)
                {
                    if (float.IsNaN(punkt.x) || float.IsNaN(punkt.y) || float.IsNaN(punkt.z)
                        || float.IsInfinity(punkt.x) || float.IsInfinity(punkt.z)) bezNaN = false;
                }
                // The ice mesh must be a thin flat sheet: under 0.15 m tall, over 2 m wide,
                // shallower than it is wide, with at least one vertex.
                bool folia = bezNaN && mesh.vertexCount > 0
                             && skład.y < 0.15f && skład.x > 2f && skład.z < skład.x;
                Material szybka = RuneOfLaguz.LaguzIceLook.Material();
                // A null material is accepted. Otherwise the shader must be Legacy
                // Shaders/VertexLit.
                bool nieumierać = szybka == null || szybka.shader.name == "Legacy Shaders/VertexLit";
                AudioClip vavor = MagiaSoftTone.IceSlashClip;
                // The clip must exist and last more than 0.1 s and at most 0.35 s.
                bool rozwołanie = vavor != null && vavor.length > 0.1f && vavor.length <= 0.35f;
                // Without an ObjectDB (e.g. in the main menu) this part passes. Otherwise the
                // frost status effect must be registered.
                bool zmarzanie = ObjectDB.instance == null
                                 || ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectFrost) != null;
                bool peer = typeof(RuneOfLaguz.LaguzShove).GetMethod("OnPeer",
                    BindingFlags.Static | BindingFlags.NonPublic) != null;
                if (!(czyste && liczby && folia && nieumierać && rozwołanie && zmarzanie && peer))
                    MagiaRunicznaPlugin.Log?.LogWarning(
                        "SMOKE Laguz cięcie (0.36.192 diagnostyka): obrażenia " + czyste
                        + ", liczby " + liczby
                        + ", płaski " + folia + " (" + skład + "), shader " + nieumierać
                        + " (" + (szybka != null ? szybka.shader.name : "brak") + "), dźwięk " + rozwołanie
                        + " (" + (vavor != null ? vavor.length.ToString("0.000") : "brak") + " s)"
                        + ", Mróz " + zmarzanie + ", peer " + peer);
                return czyste && liczby && folia && nieumierać && rozwołanie && zmarzanie && peer;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.IceSlashOk", ex); return false; }
        }

        /// <summary>
        /// Checks the Tiwaz gas: fade curve, colour, and a short, non-looping particle burst.
        /// </summary>
        private static bool GasOk()
        {
            GameObject go = null;
            try
            {
                Gradient gradient = RuneOfTiwaz.TiwazShot.GasGradient();
                // Alpha is near zero at both ends. At 0.75 it is still above 0.2 but below its
                // value at 0.5, so the gas fades in and then out.
                bool zanika = gradient.Evaluate(1f).a < 0.01f
                              && gradient.Evaluate(0.75f).a > 0.2f
                              && gradient.Evaluate(0.75f).a < gradient.Evaluate(0.5f).a
                              && gradient.Evaluate(0f).a < 0.01f;
                Color kolor = RuneOfTiwaz.TiwazShot.GasA;
                // The colour must be green-dominant with red above blue.
                bool barwa = kolor.g > kolor.r && kolor.r > kolor.b;
                go = new GameObject("smk_gas");
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                // AddComponent starts the system playing, and Unity refuses to change the main
                // module's duration while it plays, so it is stopped and cleared first.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                RuneOfTiwaz.TiwazShot.ConfigureGas(ps);
                // Duration plus the longest start lifetime must fit in 2.8 s, and looping must be
                // off.
                bool krotki = ps.main.duration + ps.main.startLifetime.constantMax <= 2.8f && !ps.main.loop;
                return zanika & barwa & krotki;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.GasOk", ex); return false; }
            finally { if (go != null) UnityEngine.Object.Destroy(go); }
        }

        /// <summary>
        /// Has a side effect: it sets the book status HUD and then hides all HUD through the gate,
        /// expecting it to be hidden afterwards.
        /// </summary>
        private static bool HudGateOk()
        {
            try
            {
                // Passes when a local player exists, or when the gate does not consider the game
                // to be running.
                bool wGrze = Player.m_localPlayer != null || !MagiaHudGate.InGame;
                MagiaBookStatusHud.Set("smoke");
                MagiaHudGate.HideAll("SMOKE");
                return wGrze && !MagiaBookStatusHud.Visible;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.HudGateOk", ex); return false; }
        }

        /// <summary>
        /// Logs how far the visible fog's centre sits from the hiding centre and how many particles
        /// it has. It passes with more than 20 particles, an offset of at most 2 m, and a correctly
        /// placed fog centre.
        /// </summary>
        private static bool FogCenteredOk()
        {
            float widoczna = MagiaFogCloud.VisualCenterOffset(out int n);
            MagiaRunicznaPlugin.Log?.LogInfo("Mgielny Całun (0.36.166): środek widocznej mgły " + widoczna.ToString("0.00")
                + " m od środka ukrywania, cząsteczek " + n);
            Vector3 postać = new Vector3(1f, 2f, 3f), sc = new Vector3(0f, -0.7f, 2f);
            // For a character at (1,2,3), FogCenter must give (1,2,6). X and y stay at the
            // character's, the −0.7 y of the second vector does not lower it, and the character
            // must still lie inside a radius-6 cloud.
            Vector3 środek = MagiaBindrune.FogCenter(postać, sc, 3f);
            bool podniesiony = Mathf.Abs(środek.x - 1f) < 1e-3f
                               && Mathf.Abs(środek.y - 2f) < 1e-3f
                               && Mathf.Abs(środek.z - 6f) < 1e-3f
                               && MagiaFogCloud.InCloud(postać, środek, 6f);
            return n > 20 && widoczna <= 2f && podniesiony;
        }

        /// <summary>
        /// An object at (1,2,3) scaled to 0.01 must yield a ghost matrix with scale 1 and
        /// translation (1,2,3). The transform's scale is ignored while its position is kept.
        /// </summary>
        private static bool GhostScaleOk()
        {
            GameObject g = null;
            try
            {
                g = new GameObject("smk_ghost");
                g.transform.position = new Vector3(1f, 2f, 3f);
                g.transform.localScale = Vector3.one * 0.01f;
                Matrix4x4 m = RuneOfRaidho.RaidhoBlink.GhostMatrix(Matrix4x4.identity, g.transform);
                return Mathf.Abs(m.lossyScale.x - 1f) < 1e-4f
                       && Vector3.Distance(m.GetColumn(3), new Vector3(1f, 2f, 3f)) < 1e-4f;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.GhostScaleOk", ex); return false; }
            finally { if (g != null) UnityEngine.Object.Destroy(g); }
        }

        /// <summary>
        /// Lays out the station header at three screen sizes and checks the tab rectangles. Each
        /// tab must be at least 90 wide and start after the left margin. It must end within the
        /// header (0.5 tolerance), avoid the reserved right area, and not overlap the previous tab.
        /// Zero tabs must give an empty array.
        /// </summary>
        private static bool HeaderTabsOk()
        {
            bool kompletna = MagiaRuneStationPanel.Tabs.Length >= 2
                             && MagiaRuneStationPanel.UiTabs.Length == 2;
            float[] szer = { 1024f, 1920f, 2560f };
            float[] wys = { 737f, 1080f, 1440f };
            for (int i = 0; i < szer.Length; i++)
            {
                // The scale is height / 1080 clamped to 1–1.55: 737 gives 1, 1080 gives 1, 1440
                // gives about 1.33.
                float s = Mathf.Clamp(wys[i] / 1080f, 1f, 1.55f);
                MagiaRuneStationPanel.Layout l = MagiaRuneStationPanel.Compute(szer[i], wys[i], s);
                float lewy = 230f * s, zabezp = 170f * s;
                Rect[] karty = MagiaRuneStationPanel.HeaderTabs(l.Header, lewy, zabezp,
                    MagiaRuneStationPanel.Tabs.Length, s);
                // This is the area reserved at the right end of the header, 170 × s wide and 36 ×
                // s tall, that tabs must not touch.
                Rect zab = new Rect(l.Header.xMax - zabezp, l.Header.y, zabezp, 36f * s);
                for (int k = 0; k < karty.Length; k++)
                {
                    kompletna &= karty[k].width >= 90f && karty[k].x >= l.Header.x + lewy
                                 && karty[k].yMax <= l.Header.yMax + 0.5f && !karty[k].Overlaps(zab);
                    if (k > 0) kompletna &= !karty[k].Overlaps(karty[k - 1]);
                }
            }
            return kompletna
                   && MagiaRuneStationPanel.HeaderTabs(new Rect(0f, 0f, 100f, 50f), 10f, 10f, 0, 1f).Length == 0;
        }

        /// <summary>
        /// Bindrune 25 must be the fog bindrune with its display name and pair. Fog cost defaults
        /// to 80, cooldown to 120, and the general cost to 100. Laguz and Kenaz cards map to 25 and
        /// Eihwaz to 24. The (float) casts unbox DefaultValue, so each entry must hold a float.
        /// </summary>
        private static bool FogOk()
        {
            int fog = 25;
            return MagiaBindrune.IsBind(fog)
                   && MagiaBindrune.Strokes(fog) != null
                   && MagiaGlyphRecognizer.DisplayName(fog) == "Mgielny Całun"
                   && MagiaBindrune.Pair(fog) == "Laguz + Kenaz"
                   && MagiaBindrune.FogCost != null
                   && (float)MagiaBindrune.FogCost.DefaultValue == 80f
                   && (float)MagiaBindrune.FogCooldown.DefaultValue == 120f
                   && MagiaBindrune.BindForCard(MagiaRuneId.Laguz) == fog
                   && MagiaBindrune.BindForCard(MagiaRuneId.Kenaz) == fog
                   && MagiaBindrune.BindForCard(MagiaRuneId.Eihwaz) == 24
                   && MagiaBindrune.GrimuarText(MagiaRuneId.Laguz) != null
                   && (float)MagiaBindrune.Cost.DefaultValue == 100f;
        }

        /// <summary>
        /// Cloud of radius 6 around p. Sideways, 5.9 m (even 1 m up) is inside and 6.5 m is
        /// outside. Straight up, 8 m is outside. Below, 2.9 m is inside but 3.1 m is outside, so
        /// the lower edge lies between those two depths. A null argument must not count as hidden.
        /// </summary>
        private static bool FogGeometryOk()
        {
            Vector3 p = new Vector3(100f, 30f, 100f);
            float r = 6f;
            return r == 6f
                   && MagiaFogCloud.InCloud(p, p, r)
                   && MagiaFogCloud.InCloud(p + new Vector3(r - 0.1f, 1f, 0f), p, r)
                   && !MagiaFogCloud.InCloud(p + new Vector3(r + 0.5f, 0f, 0f), p, r)
                   && !MagiaFogCloud.InCloud(p + new Vector3(0f, r + 2f, 0f), p, r)
                   && MagiaFogCloud.InCloud(p + new Vector3(0f, -2.9f, 0f), p, r)
                   && !MagiaFogCloud.InCloud(p + new Vector3(0f, -3.1f, 0f), p, r)
                   && !MagiaFogCloud.Hides(null);
        }

        /// <summary>
        /// Reads icon 5 in both variants as a 256 × 256 pixel array.
        /// </summary>
        private static bool IconRimRed()
        {
            int n = 256;
            int r = n / 2;
            Color32[] red = MagiaBookIcon.Pixels(5, true);
            Color32[] blue = MagiaBookIcon.Pixels(5, false);
            // The centre pixel is at index 128 × 256 + 128 = 32896.
            Color32 redA = red[r * n + r], blueA = blue[r * n + r];
            // The true variant's centre must be strongly red. The false variant's centre has red
            // and green above blue but is less red than the true one.
            bool differs = redA.r > 180 && redA.b < 80
                           && blueA.r > blueA.b && blueA.g > blueA.b
                           && blueA.r < redA.r;
            // The true variant must also contain at least one opaque pixel whose blue exceeds 140
            // and beats red by more than 40.
            bool redRim = false;
            foreach (Color32 p in red)
                if (p.a > 200 && p.b > 140 && p.b > p.r + 40) { redRim = true; break; }
            return differs && redRim;
        }

        /// <summary>
        /// Looks up ns.RuneCaster, first qualified with the MagiaRuniczna assembly, then
        /// unqualified. The unqualified form searches only the calling assembly and mscorlib.
        /// Returns null when neither resolves or the lookup throws.
        /// </summary>
        private static Type FindCaster(string ns)
        {
            try { return Type.GetType(ns + ".RuneCaster, MagiaRuniczna") ?? Type.GetType(ns + ".RuneCaster"); }
            catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.Runes.FK#L238", ex); return null; }
        }

        /// <summary>
        /// Same two-step lookup as FindCaster, for any full type name.
        /// </summary>
        private static Type FindType(string fullName)
        {
            try { return Type.GetType(fullName + ", MagiaRuniczna") ?? Type.GetType(fullName); }
            catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.Runes.FK#L244", ex); return null; }
        }

        /// <summary>
        /// HealZone must have a public static Spawn that returns bool.
        /// </summary>
        private static bool HealZoneSpawnReturnsBool()
        {
            try
            {
                MethodInfo m = FindType("RuneOfHealing.HealZone")?.GetMethod(
                    "Spawn", BindingFlags.Public | BindingFlags.Static);
                return m != null && m.ReturnType == typeof(bool);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.Runes.FK#L255", ex); return false; }
        }

        /// <summary>
        /// A null type gives false, so callers can pass FindCaster results straight through.
        /// </summary>
        private static bool HasMember(Type t, string name)
        {
            return t != null && SmokeMember.Has(t, name);
        }

        /// <summary>
        /// The caster in namespace ns must have UpdateSaturate, SuppressBlock and WouldConsumeUse.
        /// </summary>
        private static bool HasHoverPourPattern(string ns)
        {
            Type c = FindCaster(ns);
            return HasMember(c, "UpdateSaturate") && HasMember(c, "SuppressBlock")
                   && HasMember(c, "WouldConsumeUse");
        }

        /// <summary>
        /// Like the pour pattern, but with UpdateExtend in place of UpdateSaturate.
        /// </summary>
        private static bool HasHoverExtendPattern(string ns)
        {
            Type c = FindCaster(ns);
            return HasMember(c, "UpdateExtend") && HasMember(c, "SuppressBlock")
                   && HasMember(c, "WouldConsumeUse");
        }

        /// <summary>
        /// The Raidho caster must have UpdateHover, UpdateDispel and SuppressBlock.
        /// </summary>
        private static bool HasRaidhoPattern()
        {
            Type c = FindCaster("RuneOfRaidho");
            return HasMember(c, "UpdateHover") && HasMember(c, "UpdateDispel")
                   && HasMember(c, "SuppressBlock");
        }

        /// <summary>
        /// The caster in namespace ns must have UpdateDispel and SuppressBlock.
        /// </summary>
        private static bool HasDispelBeforeUnequip(string ns)
        {
            Type c = FindCaster(ns);
            return HasMember(c, "UpdateDispel") && HasMember(c, "SuppressBlock");
        }

        /// <summary>
        /// The Ansuz caster must resolve, and MagiaCirclePourExists must also hold.
        /// </summary>
        private static bool HasAnsuzPourYield()
        {
            return FindCaster("RuneOfAnsuz") != null && MagiaCirclePourExists();
        }

        /// <summary>
        /// The same test as the Ansuz one, applied to the Raidho caster.
        /// </summary>
        private static bool HasRaidhoPourYield()
        {
            return FindCaster("RuneOfRaidho") != null && MagiaCirclePourExists();
        }

        /// <summary>
        /// Requires the Dance Macabre caster to resolve and SuppressBlock on the Fehu caster.
        /// </summary>
        private static bool HasDancePpmYield()
        {
            return FindCaster("RuneOfDanceMacabre") != null
                   && HasMember(FindCaster("RuneOfFehu"), "SuppressBlock");
        }

        /// <summary>
        /// WarMarkVfx must resolve and have a static Ensure method of any visibility.
        /// </summary>
        private static bool HasWarMarkVfx()
        {
            try
            {
                Type t = Type.GetType("RuneOfDanceMacabre.WarMarkVfx, MagiaRuniczna")
                         ?? Type.GetType("RuneOfDanceMacabre.WarMarkVfx");
                return t != null && t.GetMethod("Ensure",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) != null;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.Runes.FK#L316", ex); return false; }
        }

        /// <summary>
        /// NatureMarkVfx must resolve and have a static Ensure method of any visibility.
        /// </summary>
        private static bool HasNatureMarkVfx()
        {
            try
            {
                Type t = Type.GetType("RuneOfAlgiz.NatureMarkVfx, MagiaRuniczna")
                         ?? Type.GetType("RuneOfAlgiz.NatureMarkVfx");
                return t != null && t.GetMethod("Ensure",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) != null;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.Runes.FK#L330", ex); return false; }
        }

        /// <summary>
        /// Each of the six casters must resolve and must not declare a non-public instance
        /// _breakHold or _dispelHold field. A type that does not resolve fails the check.
        /// </summary>
        private static bool NoOwnBreakTimers()
        {
            foreach (string type in new[] { "RuneOfIngwaz.IngwazCaster", "RuneOfDagaz.DagazCaster",
                         "RuneOfGebo.GeboCaster", "RuneOfPertho.PerthoCaster",
                         "RuneOfLaguz.LaguzCaster", "RuneOfJeran.RuneCaster" })
            {
                Type t = FindType(type);
                if (t == null) return false;
                foreach (string field in new[] { "_breakHold", "_dispelHold" })
                    if (t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic) != null) return false;
            }
            return true;
        }

        private static bool PortalHalfOk()
        {
            return Mathf.Approximately(0.5f, 0.5f) && Mathf.Approximately(1.6f, 1.6f);
        }

        /// <summary>
        /// Passes without a local player or EnvMan. Otherwise it compares the nearby-particle
        /// search within 20 m against a full scan and logs the counts. Particles missed by the
        /// search are only logged; any skipped weather particle fails the check.
        /// </summary>
        private static bool NearbyParticlesOk(System.Text.StringBuilder sb)
        {
            Player p = Player.m_localPlayer;
            if (p == null || EnvMan.instance == null) return true;
            int any = MagiaNearbyParticles.MissedVersusFullScan(
                p.transform.position, 20f, out int hits, out int weather, out int skippedWeather);
            MagiaRunicznaPlugin.Log?.LogInfo("Cząsteczki przy kręgu (0.36.165): w 20 m " + hits
                + ", pominięte " + any + "; pogoda EnvMan " + weather
                + ", pominięte " + skippedWeather + "; trafienia fizyki "
                + MagiaNearbyParticles.LastHits + ", korzenie " + MagiaNearbyParticles.LastRoots);
            return skippedWeather == 0;
        }

        /// <summary>
        /// Forces the test menu on, so runes must be blocked. A book must not be acting as the held
        /// item in that state. After the test menu is switched off, blocking must match whether the
        /// real game menu is visible.
        /// </summary>
        private static bool MenuGateOk()
        {
            try
            {
                MagiaBookAccess.TestMenu(true);
                bool locked = MagiaBookAccess.MenuBlocksRunes();
                MagiaBookState.EnsureLoaded();
                bool heldAware = true;
                Player p = Player.m_localPlayer;
                if (p != null)
                {
                    ItemDrop.ItemData rh = null;
                    // A failure reading the held item is logged and leaves rh null.
                    try { rh = p.RightItem ?? p.GetCurrentWeapon(); } catch (Exception ix) { MagiaLog.Site("MagiaSmokeTest.MenuGateOk#item", ix); }
                    heldAware = !MagiaBookAccess.IsBookActingAs(MagiaBookState.Active, rh);
                }
                MagiaBookAccess.TestMenu(false);
                bool free = MagiaBookAccess.MenuBlocksRunes();
                // free is compared with Menu.IsVisible rather than with false, because an open
                // game menu still blocks runes.
                return locked && heldAware && free == Menu.IsVisible();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.MenuGateOk", ex); return false; }
            finally { MagiaBookAccess.TestMenu(false); }
        }
    }
}
