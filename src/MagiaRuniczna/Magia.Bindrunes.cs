/*
 * Holds three bindrunes of the rune book: a self-check for Spokojne Niebo, the Palisada Algiz
 * ring, and the setup and targeting helpers for Pożoga. Each BindX method registers its config
 * entries. Those in the synchronized section are marked admin-only, and the matching *Now getters
 * fall back to the bind defaults until BindX has run. For the palisade, PalisadaRefusal builds the
 * same list of spots the cast will use and refuses when it is empty. CastPalisada builds the list
 * again, places the game's log prefab at each spot, tags each piece with its creator, and credits
 * the paid cost half to Algiz and half to Ingwaz. For Pożoga, BindPozoga also registers the peer
 * effect handler, and the level, target and damage-rate helpers feed the fire wave.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    public static partial class MagiaBindrune
    {
        /// <summary>
        /// Returns true only if every group of checks passes: identity and strokes, card lookups,
        /// name uniqueness, config defaults and keys, key bar texts, grimoire texts, and the shared
        /// calm-sky rules.
        /// </summary>
        internal static bool NieboSmoke()
        {
            // Card lookups are order-sensitive. Dagaz must list SunId before NieboId, and the
            // single-card lookup BindForCard(Dagaz) must give SunId, not the calm-sky rune.
            bool ok = IsBind(NieboId) && Name(NieboId) == "Spokojne Niebo" && Pair(NieboId) == "Wunjo + Dagaz"
                && Strokes(NieboId) != null && Strokes(NieboId).Length == 3
                && MagiaGlyphRecognizer.AllShapes().Exists(s => s.Id == NieboId)
                && BindsForCard(MagiaRuneId.Dagaz).Length == 2 && BindsForCard(MagiaRuneId.Dagaz)[0] == SunId
                && BindsForCard(MagiaRuneId.Dagaz)[1] == NieboId && BindsForCard(MagiaRuneId.Wunjo).Length == 1
                && BindsForCard(MagiaRuneId.Wunjo)[0] == NieboId
                && BindForCard(MagiaRuneId.Dagaz) == SunId
                && GrimuarUI.BindPair(NieboId).Length == 2
                && GrimuarUI.BindPair(NieboId)[0] == MagiaRuneId.Wunjo
                && GrimuarUI.BindPair(NieboId)[1] == MagiaRuneId.Dagaz
                && GrimuarUI.BindrunesOf(MagiaRuneId.Dagaz).Count == 2
                && GrimuarUI.BindrunesOf(MagiaRuneId.Wunjo).Count == 1;
            // Compares every pair of consecutive ids from RootsId, each pair once. For example, 5
            // names give 10 comparisons. Because of "ok &&", checking stops at the first clash.
            for (int i = 0; i < MagiaRuneGlyphTable.BindNames.Length; i++)
                for (int j = i + 1; j < MagiaRuneGlyphTable.BindNames.Length; j++)
                    ok = ok && Pair(RootsId + i) != Pair(RootsId + j)
                        && Name(RootsId + i) != Name(RootsId + j);
            // Checks DefaultValue, not Value, so a player's edited config cannot fail the check.
            // The keys are pinned because BepInEx finds saved values by key, and a renamed key
            // would drop them.
            bool defaults = (float)NieboCost.DefaultValue == 200f
                && (float)NieboSeconds.DefaultValue == 180f
                && (float)NieboCooldown.DefaultValue == 300f
                && (float)NieboRadius.DefaultValue == 20f
                && (float)NieboFogPct.DefaultValue == 15f
                && (float)NieboWavePct.DefaultValue == 25f
                && (bool)NieboAllowed.DefaultValue
                && NieboCost.Definition.Key == "SpokojneNieboKosztEitrV1"
                && NieboSeconds.Definition.Key == "SpokojneNieboCzasSekundyV1"
                && NieboCooldown.Definition.Key == "SpokojneNieboOdnowienieSekundyV1"
                && NieboRadius.Definition.Key == "SpokojneNieboPromienMetryV1"
                && NieboFogPct.Definition.Key == "SpokojneNieboMglaProcentV1"
                && NieboWavePct.Definition.Key == "SpokojneNieboFaleProcentV1"
                && NieboAllowed.Definition.Key == "SpokojneNieboGraczeMogaUzywacV1";
            // klawisze kontekstowe
            string why;
            // With no context and the calm-sky id, the key bar must give the bind name as the
            // reason and exactly one key with the weather text.
            var pillar = MagiaKeyBar.Build(MagiaRuneId.Wunjo, MagiaKeyBar.Ctx.None,
                MagiaRuneId.Wunjo, false, out why, NieboId, 0, false);
            bool keys = why == "Spokojne Niebo" && pillar != null && pillar.Count == 1
                && pillar[0].Text == "uspokój pogodę wokół ciebie";
            // The Wunjo grimoire page must be NieboText wrapped by HoldText, while the Dagaz page
            // must not show it. This keeps the Sun pairing on Dagaz.
            bool noSun = GrimuarText(MagiaRuneId.Wunjo)
                    == MagiaBindSureRules.HoldText(NieboText())
                && GrimuarText(MagiaRuneId.Dagaz) != NieboText()
                && Pair(SunId) == "Dagaz + Sowilo"
                && Pair(PozogaId) == "Kenaz + Thurisaz"
                && ColorOf(NieboId) == NieboColor;
            string why2;
            // The same build in the Pillar context is the second case. Here the single calm-sky
            // key must not appear.
            var pillar2 = MagiaKeyBar.Build(MagiaRuneId.Wunjo, MagiaKeyBar.Ctx.Pillar,
                MagiaRuneId.Wunjo, false, out why2, NieboId, 0, false);
            bool noPin = pillar2.Count != 1;
            // The shared MagiaCalmSkySmoke rules get the live description and the refusal message
            // below.
            return ok && defaults && keys && noSun && noPin
                && MagiaCalmSkySmoke.Rules(NieboText(), Msg_Refused());
        }

        /// <summary>
        /// Message shown when a cave or another mod controls the weather, passed into the shared
        /// rules check.
        /// </summary>
        private static string Msg_Refused() { return "Spokojne Niebo: pogodę tu zmienia jaskinia albo inny mod"; }

        // Palisada Algiz (Algiz + Ingwaz): pierscien pali wokol gracza
        internal static void BindPalisada(ConfigFile cfg)
        {
            // Makes a new attributes object for each entry so that no two entries share one. Every
            // synchronized entry is admin-only.
            ConfigurationManagerAttributes A() { return new ConfigurationManagerAttributes { IsAdminOnly = true }; }
            // AcceptableValueRange makes BepInEx clamp the values, so the *Now getters always
            // return values inside these ranges.
            PalisadaCost = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "PalisadaAlgizKosztV1", 100f,
                new ConfigDescription("0.40.990: koszt Palisady Algiz (Algiz + Ingwaz) w przepływie (Y) albo w eitrze.",
                    new AcceptableValueRange<float>(SunSeconds, 2000f), A()));
            PalisadaCooldown = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "PalisadaAlgizOdnowienieSekundyV1", 60f,
                new ConfigDescription("0.40.990: Odnowienie Palisady Algiz w sekundach.",
                    new AcceptableValueRange<float>(5f, 1800f), A()));
            PalisadaRadius = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "PalisadaAlgizPromienMetryV1", 6f,
                new ConfigDescription("0.40.990: promień pierścienia palisady w metrach (środek to gracz).",
                    new AcceptableValueRange<float>(3f, SunHours), A()));
            PalisadaWater = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "PalisadaAlgizGlebokoscWodyMetryV1", 0.5f,
                new ConfigDescription("0.40.990: głębszej wody palisada nie stawia (metry pod lustrem).",
                    new AcceptableValueRange<float>(0f, 3f), A()));
        }
        /// <summary>
        /// A null entry means BindPalisada has not run yet. The fallbacks 100, 60, 6 and 0.5 match
        /// the bind defaults, so the text and the placement agree before and after binding.
        /// </summary>
        static float PalisadaCostNow { get { return PalisadaCost == null ? 100f : PalisadaCost.Value; } }
        static float PalisadaCooldownNow { get { return PalisadaCooldown == null ? 60f : PalisadaCooldown.Value; } }
        static float PalisadaRadiusNow { get { return PalisadaRadius == null ? 6f : PalisadaRadius.Value; } }
        static float PalisadaWaterNow { get { return PalisadaWater == null ? 0.5f : PalisadaWater.Value; } }

        // pierwszy prefab z listy, ktory istnieje w grze i jest elementem budowli
        internal static GameObject PalisadaPrefab()
        {
            try
            {
                // Prefabs are looked up through ZNetScene, so there is no palisade before it
                // exists.
                if (ZNetScene.instance == null) return null;
                // The first name in PrefabNames order that exists and carries a Piece wins. Later
                // names are only used when earlier ones are missing.
                var names = MagiaPalisadaAlgizRules.PrefabNames;
                for (int n = 0; n < names.Length; n++)
                {
                    GameObject pr = ZNetScene.instance.GetPrefab(names[n]);
                    if (pr == null || pr.GetComponent<Piece>() == null) continue;
                    // Logs only when the chosen name changes. The refusal check and each cast call
                    // this again, so without it the log would fill up.
                    if (s_palPrefabName != names[n])
                    {
                        s_palPrefabName = names[n];
                        MagiaRunicznaPlugin.Log?.LogInfo("Palisada Algiz: prefab " + names[n]);
                    }
                    return pr;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBindrune.PalisadaPrefab", e); }
            // Null means no listed prefab is usable, or the lookup threw. Both cases go to the "no
            // palisade" refusal.
            return null;
        }

        // szerokosc pala z siatek prefabu (rzut na X/Z);
        // poza zakresem - bezpieczny zapas
        static float PalisadaWidth(GameObject prefab)
        {
            // Keeps the widest horizontal size over all meshes, inactive children included,
            // because the ring spacing must fit the widest part of a log.
            float worst = 0f;
            try
            {
                if (prefab == null) return 2f;
                var filters = prefab.GetComponentsInChildren<MeshFilter>(true);
                for (int i = 0; i < filters.Length; i++)
                {
                    MeshFilter mf = filters[i];
                    Mesh m = mf != null ? mf.sharedMesh : null;
                    if (m == null) continue;
                    Bounds b = m.bounds;
                    // Maps mesh-local points into the prefab root's space. Child offsets,
                    // rotations and scales then count, while the root's own placement in the scene
                    // does not.
                    Matrix4x4 toRoot = prefab.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                    // The bits of k choose the corner. Bit 0 picks the sign of x, bit 1 of y and
                    // bit 2 of z. For example, k = 5 gives (+x, -y, +z).
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 p = b.center + Vector3.Scale(b.extents, new Vector3(
                            (k & 1) == 0 ? -1f : 1f, (k & 2) == 0 ? -1f : 1f, (k & 4) == 0 ? -1f : 1f));
                        Vector3 q = toRoot.MultiplyPoint3x4(p);
                        if (q.x < minX) minX = q.x; if (q.x > maxX) maxX = q.x;
                        if (q.z < minZ) minZ = q.z; if (q.z > maxZ) maxZ = q.z;
                    }
                    // Takes the larger of the X and Z spans, because a log may lie along either
                    // axis.
                    float ext = Mathf.Max(maxX - minX, maxZ - minZ);
                    if (ext > worst) worst = ext;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBindrune.PalisadaWidth", e); }
            // A width outside 0.5–6 m falls back to 2 m. For example, a prefab with no meshes
            // leaves worst at 0 and gives 2.
            if (worst < 0.5f || worst > 6f) return 2f;
            return worst;
        }

        // dlaczego NIE rzucac tu (null = rzucac)
        static string PalisadaRefusal(Player p)
        {
            // Refuses while the player is holding a build piece.
            if (p != null && p.InPlaceMode()) return Name(PalisadaId) + ": nie w trybie budowania";
            if (PalisadaPrefab() == null) return Name(PalisadaId) + ": w grze nie ma palisady z bali";
            // nie rzucaj, zanim nie wiesz ze mieści sie choc jeden pal
            var spots = new List<PalSpot>();
            int skip;
            // Runs the full spot collection that the cast uses, so the cast is refused when not
            // even one log would fit. The skip count is not needed here.
            PalisadaCollect(p, spots, out skip);
            if (spots.Count < 1) return Name(PalisadaId) + ": nie ma wolnego miejsca na pierścień";
            return null;
        }

        // slupki pierscienia wokol gracza: wysokosc z terenu, pomijane za gleboka
        // woda, na cudzej ziemi i w zajetym miejscu
        static void PalisadaCollect(Player p, List<PalSpot> into, out int skipped)
        {
            // Set before the early returns so the out value is always zero on a null player, list
            // or prefab.
            skipped = 0;
            if (p == null || into == null) return;
            GameObject prefab = PalisadaPrefab();
            if (prefab == null) return;
            // Count(R, width) decides how many logs share the circle. A wider log or a smaller
            // radius changes how many spots are tried.
            float R = PalisadaRadiusNow;
            float width = PalisadaWidth(prefab);
            int n = MagiaPalisadaAlgizRules.Count(R, width);
            // If ZoneSystem is missing or throws, 30 m is used as the water level.
            float waterY = 30f;
            try { if (ZoneSystem.instance != null) waterY = ZoneSystem.instance.m_waterLevel; }
            catch (Exception e) { MagiaLog.Site("MagiaBindrune.PalisadaWoda", e); }
            Vector3 origin = p.transform.position;
            for (int i = 0; i < n; i++)
            {
                // Each index gets its own angle, and the spot lies on the circle of radius R
                // around the player.
                float a = MagiaPalisadaAlgizRules.Angle(i, n);
                float x = origin.x + Mathf.Cos(a) * R;
                float z = origin.z + Mathf.Sin(a) * R;
                // This distance is always R, apart from float rounding, since cos² + sin² = 1. So
                // the HitsPlayer test compares the configured radius with a 1.6 m clearance and
                // skips each spot or none.
                float dx = x - origin.x, dz = z - origin.z;
                if (MagiaPalisadaAlgizRules.HitsPlayer(Mathf.Sqrt(dx * dx + dz * dz), 1.6f))
                { skipped++; continue; }
                // wysokosc gruntu w tym miejscu
                float groundY;
                try
                {
                    // Ground height is sampled below the spot, so each log sits on the terrain
                    // even on a slope. Without ZoneSystem, the player's own height is used.
                    groundY = ZoneSystem.instance != null
                        ? ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z))
                        : origin.y;
                }
                catch (Exception e)
                {
                    MagiaLog.Site("MagiaBindrune.PalisadaWys", e);
                    skipped++; continue;
                }
                // A spot whose ground lies deeper under the water level than the configured depth
                // is skipped.
                if (MagiaPalisadaAlgizRules.DeepWater(groundY, waterY, PalisadaWaterNow))
                { skipped++; continue; }
                Vector3 pos = new Vector3(x, groundY, z);
                // The direction from the player to the spot, so each log's forward axis points
                // outward from the ring.
                Vector3 outward = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                if (outward.sqrMagnitude < 0.01f) outward = Vector3.forward;
                Quaternion rot = Quaternion.LookRotation(outward, Vector3.up);
                // cudza ziemia = pal pomijany
                bool ownOk = true;
                // A spot the ward check denies is skipped. If the check throws, ownOk stays true
                // and the spot is kept.
                try { ownOk = PrivateArea.CheckAccess(pos, 0f, false, false); }
                catch (Exception e) { MagiaLog.Site("MagiaBindrune.PalisadaOddzial", e); }
                if (!ownOk) { skipped++; continue; }
                // The physics overlap test is the costliest check, so it runs last, only on spots
                // that passed the rest.
                if (PalisadaBusy(pos, rot, width)) { skipped++; continue; }
                into.Add(new PalSpot { Pos = pos, Rot = rot });
            }
        }

        // cokolwiek stoi W MIEJSCU pala (poza terenem i postaciami) = zajete
        static bool PalisadaBusy(Vector3 pos, Quaternion rot, float width)
        {
            try
            {
                // The half-extents scale with log width but never drop below 0.3 m. For example, a
                // width of 2 gives 0.64 × 0.9 × 0.22. The 1.2 m lift puts the box 0.3–2.1 m above
                // the ground, so the ground under the base is not counted.
                Vector3 he = new Vector3(Mathf.Max(0.3f, width * 0.32f), 0.9f, 0.22f);
                // Checks all layers and ignores triggers, so only solid colliders can block a
                // spot.
                Collider[] cs = Physics.OverlapBox(pos + Vector3.up * 1.2f, he, rot, ~0, QueryTriggerInteraction.Ignore);
                if (cs == null) return false;
                for (int i = 0; i < cs.Length; i++)
                {
                    Collider c = cs[i];
                    // Terrain and anything with a Character in its parents, such as players or
                    // creatures, never block. Any other collider marks the spot as taken.
                    if (c == null || c is TerrainCollider) continue;
                    if (c.GetComponentInParent<Character>() != null) continue;
                    return true;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBindrune.PalisadaZajete", e); }
            // An exception here treats the spot as free.
            return false;
        }

        // pierscien pionowej palisady z bali (prefab z gry) wokol gracza;
        // pale bez zwrotu surowcow, tworca = rzucajacy
        static void CastPalisada(Player p, float paid)
        {
            // This call has its own try, so a failure there cannot stop the logs from being
            // placed.
            try { MagiaOdyn.NoteActiveMagic(); } catch (Exception e) { MagiaLog.Site("MagiaBindrune.CastPalisada#odyn", e); }
            int placed = 0, skipped = 0;
            try
            {
                GameObject prefab = PalisadaPrefab();
                var spots = new List<PalSpot>();
                // Collects the spots again at cast time. If the prefab has gone, the collection
                // returns no spots, and the loop places nothing.
                PalisadaCollect(p, spots, out skipped);
                // Without a player the creator is 0, and then no creator tag is written.
                long creator = p != null ? p.GetPlayerID() : 0L;
                for (int i = 0; i < spots.Count; i++)
                {
                    GameObject go;
                    try { go = UnityEngine.Object.Instantiate(prefab, spots[i].Pos, spots[i].Rot); }
                    catch (Exception e) { MagiaLog.Site("MagiaBindrune.CastPalisada#staw", e); skipped++; continue; }
                    if (go == null) { skipped++; continue; }
                    Piece piece = go.GetComponent<Piece>();
                    // Empty requirements mean taking a piece down with the hammer gives back
                    // nothing, as the description text says.
                    if (piece != null) piece.m_resources = new Piece.Requirement[0];
                    ZNetView view = go.GetComponent<ZNetView>();
                    // Only the owner of a valid network view writes the creator to its ZDO.
                    if (view != null && view.IsValid() && view.IsOwner() && creator != 0L)
                        view.GetZDO().Set(ZDOVars.s_creator, creator); // wlasny + budowlano-bezpieczny
                    placed++;
                }
                MagiaRunicznaPlugin.Log?.LogInfo("Palisada Algiz: postawiono " + placed + ", pominięto " + skipped + ", prefab " + s_palPrefabName);
                // Shows the placed count, and the skipped count only when it is above 0. When
                // nothing was placed, the failure message is shown instead.
                Msg(placed > 0 ? Name(PalisadaId) + ": postawiono " + placed + (skipped > 0 ? ", pominięto " + skipped : "") : Name(PalisadaId) + ": nie udało się postawić pali");
            }
            catch (Exception e) { MagiaLog.Site("MagiaBindrune.CastPalisada", e); }
            try
            {
                // The cost is split evenly between the two runes, for example 100 gives 50 each.
                // This runs in its own try, even when placement failed.
                MagiaRuneStats.AddEitr(MagiaRuneId.Algiz, paid * 0.5f);
                MagiaRuneStats.AddEitr(MagiaRuneId.Ingwaz, paid * 0.5f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBindrune.CastPalisada#stats", e); }
        }

        internal static string PalisadaText()
        {
            // The description is built from the live config values, so it follows admin changes.
            float c = PalisadaCostNow, cd = PalisadaCooldownNow;
            float R = PalisadaRadiusNow, dmax = PalisadaWaterNow;
            // The "0.#" format drops a zero fraction. For example, 6 shows as "6" and 6.5 as
            // "6.5".
            return "Palisada Algiz (Algiz i Ingwaz). Algiz to ochrona, Ingwaz to zagroda i dom. "
                + "Przytrzymaj lewy Alt i narysuj znak: u dołu zamknięty romb Ingwaz, od jego czubka pionowy pień Algiz, a u góry dwa ramiona w górę na boki. "
                + "Wymaga założonej Księgi Run oraz odblokowanych run Algiz i Ingwaz. "
                + "Lewy przycisk myszy (nie w trybie budowania): wokół ciebie, w promieniu " + R.ToString("0.#")
                + " m, staje pierścień pionowej palisady z bali, tej z gry. Każdy element staje na ziemi w swoim miejscu, także na zboczu. "
                + "Nic nie jest naprawiane. Miejsce zajęte przez budowlę, drzewo albo skałę jest pomijane. "
                + "Woda głębsza niż " + dmax.ToString("0.#") + " m też. Pierścień jest na tyle daleko, że nie zamyka cię w ścianie. "
                + "Pale należą do ciebie. Młotek je rozbiera i nie oddaje drewna, bo zapłatą jest to zaklęcie. "
                + (BookFlow ? "Zagroda Algiz rośnie z oddechu: stoisz i karmisz ją przepływem, aż pale staną same. " : "")
                + "Po postawieniu nie wiąże przepływu – palisada stoi jak zwykła budowla. "
                + MagiaBookFlowRules.BindCost(BookFlow, c, Mathf.RoundToInt(cd).ToString() + " sekund", BookFree);
        }

        // Pożoga (Kenaz + Thurisaz): fala ognia wokol rzucajacego
        internal static void BindPozoga(ConfigFile cfg)
        {
            // The same per-entry admin-only helper as in BindPalisada.
            ConfigurationManagerAttributes A() { return new ConfigurationManagerAttributes { IsAdminOnly = true }; }
            PozogaCost = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "PozogaKosztEitrV1", 400f,
                new ConfigDescription("0.40.83: koszt Pożogi (Kenaz + Thurisaz) w eitrze.",
                    new AcceptableValueRange<float>(SunSeconds, 2000f), A()));
            PozogaCooldown = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "PozogaOdnowienieSekundyV1", 60f,
                new ConfigDescription("0.40.83: Odnowienie Pożogi w sekundach.",
                    new AcceptableValueRange<float>(5f, 1800f), A()));
            PozogaFull = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "PozogaPelneObrazeniaMetryV1", 40f,
                new ConfigDescription("0.40.83: do ilu metrów Pożoga zadaje pełne obrażenia (drzewa, gniazda i mięso: tylko tu).",
                    new AcceptableValueRange<float>(5f, 100f), A()));
            PozogaWave = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "PozogaZasiegFaliMetryV1", 70f,
                new ConfigDescription("0.40.83: do ilu metrów dobiega fala ognia (stwory poza pełnym zasięgiem dostają mniej).",
                    new AcceptableValueRange<float>(SunSeconds, 120f), A()));
            PozogaWaveSeconds = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "PozogaCzasFaliSekundyV1", 1.2f,
                new ConfigDescription("0.40.83: w ile sekund fala dobiega do końca zasięgu.",
                    new AcceptableValueRange<float>(0.3f, 4f), A()));
            PozogaEdge = cfg.Bind<float>("0 - Ksiega Run (synchronizowane)", "PozogaObrazeniaNaKoncuFaliV1", 0.25f,
                new ConfigDescription("0.40.83: jaka część obrażeń zostaje na samym końcu fali (0,25 = jedna czwarta).",
                    new AcceptableValueRange<float>(0f, 1f), A()));
            PozogaTrees = cfg.Bind<bool>("0 - Ksiega Run (synchronizowane)", "PozogaScinaDrzewaV1", true,
                new ConfigDescription("0.40.84: czy Pożoga ścina stojące drzewa w pełnym zasięgu (nie rusza budowli). Kłody, pieńki i krzaki mają osobne przełączniki (od 0.40.95).",
                    null, A()));
            PozogaNests = cfg.Bind<bool>("0 - Ksiega Run (synchronizowane)", "PozogaNiszczyGniazdaV1", true,
                new ConfigDescription("0.40.84: czy Pożoga niszczy gniazda i kopce potworów w pełnym zasięgu (nigdy budowli).",
                    null, A()));
            PozogaMeat = cfg.Bind<bool>("0 - Ksiega Run (synchronizowane)", "PozogaPieczeMiesoV1", true,
                new ConfigDescription("0.40.84: czy Pożoga piecze surowe mięso leżące na ziemi w pełnym zasięgu.",
                    null, A()));
            PozogaMaxTrees = cfg.Bind<int>("0 - Ksiega Run (synchronizowane)", "PozogaMaksDrzewV1", 120,
                new ConfigDescription("0.40.90: ile najwyżej różnych drzew pada od jednej Pożogi (najbliższe pierwsze; od 0.40.90 padają od razu, gdy dojdzie do nich fala, najwyżej 6 na klatkę).",
                    new AcceptableValueRange<int>(10, 400), A()));
            PozogaLogs = cfg.Bind<bool>("0 - Ksiega Run (synchronizowane)", "PozogaNiszczyKlodyV1", true,
                new ConfigDescription("0.40.95: czy Pożoga niszczy leżące kłody (TreeLog) w pełnym zasięgu, także te, które zostawiają ścięte drzewa i duże kłody (wypadają z nich drewno i mniejsze kłody jak przy rąbaniu). Nie rusza budowli.",
                    null, A()));
            PozogaBushes = cfg.Bind<bool>("0 - Ksiega Run (synchronizowane)", "PozogaNiszczyKrzakiV1", true,
                new ConfigDescription("0.40.95: czy Pożoga niszczy małe krzaki w pełnym zasięgu (krzaki jak Bush01, shrub, krzaki malin, jagód i moroszek; nigdy skał, rud ani budowli).",
                    null, A()));
            PozogaStumps = cfg.Bind<bool>("0 - Ksiega Run (synchronizowane)", "PozogaNiszczyPienkiV1", true,
                new ConfigDescription("0.40.95: czy Pożoga niszczy pieńki po ściętych drzewach w pełnym zasięgu.",
                    null, A()));
            PozogaYoung = cfg.Bind<bool>("0 - Ksiega Run (synchronizowane)", "PozogaNiszczyMlodeDrzewkaV1", true,
                new ConfigDescription("0.40.138: czy Pożoga niszczy młode drzewka rosnące w świecie (małe buki Beech_small1/2, małe jodły FirTree_small i FirTree_small_dead, pędy Yggdrasil YggaShoot_small1) w pełnym zasięgu. Nigdy sadzonek posadzonych przez graczy, budowli, skał ani rud. Liczą się do wspólnego limitu małych celów.",
                    null, A()));
            PozogaMaxSmall = cfg.Bind<int>("0 - Ksiega Run (synchronizowane)", "PozogaMaksMalychV1", 200,
                new ConfigDescription("0.40.95 (liczba do zatwierdzenia): ile najwyżej różnych kłód, pieńków i krzaków razem ginie od jednej Pożogi (najbliższe pierwsze). Wspólny limit 6 ciosów na klatkę z drzewami bez zmian.",
                    new AcceptableValueRange<int>(10, 800), A()));
            // The camera shake, shake strength and volume entries sit in a different section and
            // have no admin attributes, so each player sets them locally.
            PozogaShake = cfg.Bind<bool>("0 - Ksiega Run", "PozogaTrzesienieKameryV1", true,
                "0.40.90: lekkie, narastające drżenie kamery podczas Pożogi (u rzucającego i u graczy w pobliżu, słabnie z odległością, do 70 m). Ustawienie lokalne.");
            PozogaShakeStrength = cfg.Bind<float>("0 - Ksiega Run", "PozogaTrzesienieSilaV1", 1.2f,
                new ConfigDescription("0.40.90: siła drżenia kamery (0 = brak; 1,2 = lekkie, na samym środku najwyżej około 1,7 stopnia; nie więcej niż 1,6). Ustawienie lokalne.",
                    new AcceptableValueRange<float>(0f, 1.6f)));
            PozogaVolume = cfg.Bind<float>("0 - Ksiega Run", "PozogaDzwiekGlosnoscV1", 0.8f,
                new ConfigDescription("0.40.90: głośność dźwięku Pożogi (narastający pomruk i ryk, 0 = cicho). Ustawienie lokalne, idzie przez suwak efektów dźwiękowych gry.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Links the Pożoga peer effect kind to OnPozogaPeer, so effects sent for this kind are
            // handled there.
            MagiaPeerFx.Register(MagiaPeerFx.Kind.BindPozoga, new Action<Player, ZPackage>(OnPozogaPeer));
        }

        internal static void RegisterPozogaStatus()
        {
            try
            {
                // Sets up a status effect with the PozogaSE name. It lasts 3 s, ticks every 1 s
                // and has total fire 0, and it is registered through Jotunn's ItemManager.
                MrKenazFlame se = ScriptableObject.CreateInstance<MrKenazFlame>();
                se.name = PozogaSE;
                se.m_name = "Pożoga";
                se.m_tooltip = "Płonie w krągu ognia.";
                se.m_ttl = 3f;
                se.m_damageInterval = 1f;
                se.m_totalFire = 0f;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            }
            catch (Exception e) { MagiaLog.Site("MagiaBindrune.RegisterPozogaStatus", e); }
        }

        internal static int PozogaLevel()
        {
            // Book state must be loaded before the raw unlocks are read. The level depends on both
            // the Kenaz and Thurisaz unlocks.
            MagiaBookState.EnsureLoaded();
            return MagiaPozoga.LevelOf(MagiaBookState.GetUnlockRaw(MagiaRuneId.Kenaz), MagiaBookState.GetUnlockRaw(MagiaRuneId.Thurisaz));
        }

        // kupcy i frakcja gracza nigdy nie sa celem
        internal static bool PozogaExemptRule(bool trader, bool playerFaction)
        {
            // Kept apart from Character so the rule can be checked without game objects. Either
            // flag alone is enough to exempt.
            return trader || playerFaction;
        }

        internal static bool PozogaExempt(Character c)
        {
            // A null character counts as exempt, so it is never targeted.
            if (c == null) return true;
            bool trader = false, playerFaction = false;
            try
            {
                trader = c.GetComponent<Trader>() != null;
                playerFaction = c.GetFaction() == Character.Faction.Players;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBindrune.PozogaExempt", e);
                // If reading the components throws, the character is treated as exempt rather than
                // hit.
                return true;
            }
            return PozogaExemptRule(trader, playerFaction);
        }

        internal static bool PozogaTarget(Character c, Player caster, long pid)
        {
            // A target must not be null, the caster or dead. It must pass the hostile filter for
            // this player id, and the exemption check runs last.
            return c != null && c != caster && !c.IsDead()
                && MagiaHostileFilter.IsValidEnemy(c, pid) && !PozogaExempt(c);
        }

        private static float PozogaFlat(int level)
        {
            // The flat part of the damage comes from the spec for this level, with 130 as the
            // default value.
            return Core.MrSpec.Level("pozoga.staly", level, 130f);
        }

        internal static float PozogaRate(Character c, int level)
        {
            // Combines the flat value, the per-level percent (default 0.07), the cap of the
            // "pozoga" rule, and the target's max HP, boss flag and boss factor (default
            // 0.33333334).
            Core.MrScaleRule rule = Core.MrDamage.Rule("pozoga");
            float pct = Core.MrSpec.Level("pozoga.pct", level, 0.07f);
            return MagiaPozoga.CreatureRate(PozogaFlat(level), pct, rule.Cap,
                Core.MrEffects.MaxHp(c), Core.MrEffects.Boss(c), Core.MrSpec.Num("pozoga.boss", 0.33333334f));
        }
    }
}
