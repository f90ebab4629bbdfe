/*
 * Builds hammer pieces and four shrine buffs. Pieces come from embedded glb models, from renamed
 * game pieces, or from Jotun-wood copies of game pieces. Register adds localization tokens and the
 * status effects at load time, then waits for the vanilla-prefabs event. OnVanilla runs once and
 * builds every rules entry and clone through BuildOne, BuildVanillaShape or BuildClone. Those pull
 * donor prefabs, materials and icons from the game and record results in static counters. Apply
 * installs two Harmony prefixes: while a buff is active, they block burning, cold or freezing on
 * players and halve their pushback. The buffs are found through the shared SeHash slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    internal static class MagiaBudowle972
    {
        /// <summary>
        /// Set on the first OnVanilla pass, so pieces are built at most once even if the event
        /// reaches this handler again.
        /// </summary>
        private static bool s_built;
        /// <summary>
        /// Filled by OnVanilla. Registered and Missing count rules entries, Clones and
        /// ClonesMissing count Jotun copies, and ShrinesSkipped counts shrine entries whose core
        /// item is absent. All of them feed the single summary log line.
        /// </summary>
        internal static int Registered, Missing, Clones, ClonesMissing, ShrinesSkipped;
        /// <summary>
        /// Holds the Polish name of each failed entry and the vanilla prefab name of each failed
        /// clone. " (błąd)" is appended when the failure was an exception rather than a false
        /// return.
        /// </summary>
        internal static readonly List<string> MissingNames = new List<string>();
        /// <summary>
        /// Snapshot of !MagiaTeczoweMat960.NoGfx() taken in OnVanilla. When false, no materials,
        /// lights, particles, glow or rendered icons are made, but pieces still register with
        /// colliders, snap points and costs.
        /// </summary>
        private static bool s_gfx;
        /// <summary>
        /// s_pieceBase is the woodwall piece material used by NewBase and for Jotun wood, and
        /// s_woodDonor holds the same reference for PaintWood. s_smoke is the first smoke particle
        /// material found on fire_pit, and AddMist does nothing without it.
        /// </summary>
        private static Material s_pieceBase, s_woodDonor, s_smoke;
        /// <summary>
        /// One-shot flags, so SeatWindow and SeatMica each log details only for the first pane they
        /// place.
        /// </summary>
        private static bool s_paneLogged, s_micaLogged;
        /// <summary>
        /// Built lazily by DarkGrafitLight on first need, then copied for every later IronDark
        /// renderer.
        /// </summary>
        private static Material s_grafitMetal;
        /// <summary>
        /// Cache for Mat, keyed by family plus glb material name. Null results are stored too, so a
        /// failed lookup is not retried for the same key.
        /// </summary>
        private static readonly Dictionary<string, Material> s_mat = new Dictionary<string, Material>();
        /// <summary>
        /// Slot i matches buff index i and Element i: 0 blocks burning, 1 blocks cold and freezing,
        /// 3 halves pushback. A zero slot means MakeEffects has not registered that buff, and
        /// Denied and PrePush treat zero as inactive.
        /// </summary>
        internal static readonly int[] SeHash = new int[4];
        /// <summary>
        /// Keeps the created effects so IconsForEffects can attach icons once item prefabs exist.
        /// </summary>
        private static readonly MagiaSE972[] s_se = new MagiaSE972[4];
        /// <summary>
        /// Fallback item prefab per buff index, tried after that buff's own Core when looking for
        /// an icon sprite.
        /// </summary>
        private static readonly string[] s_iconFallback = { "SurtlingCore", "FreezeGland", "Thunderstone", "Stone" };

        internal static void Bind(ConfigFile cfg)
        {
            // Stałe z MagiaBudowle972Rules – bez opcji konfiguracji.
        }

        // ================== rejestracja ==================

        internal static void Register()
        {
            try
            {
                // Localization and status effects must exist before any piece or buff uses their
                // tokens. Building is deferred to OnVanilla because donors, materials and icons
                // come from game prefabs. An exception here skips the remaining steps and is only
                // logged.
                Loc();
                MakeEffects();
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Budowle 972: rejestracja " + e.Message); }
        }

        private static void Loc()
        {
            // Builds one Polish and one English table keyed by token. It covers entries, clones,
            // description rows and, for each buff, both its name and tooltip tokens. A later
            // source overwrites an earlier one on a duplicate key.
            CustomLocalization cl = LocalizationManager.Instance.GetLocalization();
            var pl = new Dictionary<string, string>();
            var en = new Dictionary<string, string>();
            foreach (var e in MagiaBudowle972Rules.All) { pl[e.TokenKey] = e.Pl; en[e.TokenKey] = e.En; }
            foreach (var c in MagiaBudowle972Rules.Clones) { pl[c.TokenKey] = c.Pl; en[c.TokenKey] = c.En; }
            // Descs is a two-dimensional array whose rows hold token key, Polish text and English
            // text in columns 0, 1 and 2. GetLength(0) is the row count.
            for (int i = 0; i < MagiaBudowle972Rules.Descs.GetLength(0); i++)
            { pl[MagiaBudowle972Rules.Descs[i, 0]] = MagiaBudowle972Rules.Descs[i, 1]; en[MagiaBudowle972Rules.Descs[i, 0]] = MagiaBudowle972Rules.Descs[i, 2]; }
            foreach (var b in MagiaBudowle972Rules.Buffs)
            { pl[b.TokenName] = b.Pl; en[b.TokenName] = b.En; pl[b.TokenTip] = b.TooltipPl; en[b.TokenTip] = b.TooltipEn; }
            // The Polish table is registered as is. The English table is whatever
            // MagiaLoc951.EnglishTable produces from both tables.
            string l = "Polish"; cl.AddTranslation(ref l, pl);
            var cle = cl; string l2 = "English"; cle.AddTranslation(ref l2, MagiaLoc951.EnglishTable(pl, en));
        }

        private static void MakeEffects()
        {
            // One status effect per Buffs row. The index i becomes Element and the slot in s_se
            // and SeHash, so the Buffs order must match the switch below and the fixed indices in
            // Denied and PrePush. Both arrays hold four slots, so Buffs may have at most four
            // rows.
            for (int i = 0; i < MagiaBudowle972Rules.Buffs.Length; i++)
            {
                MagiaBudowle972Rules.Buff b = MagiaBudowle972Rules.Buffs[i];
                MagiaSE972 se = ScriptableObject.CreateInstance<MagiaSE972>();
                // The object name set here is what NameHash hashes, so it must be unique among
                // status effects for HaveStatusEffect lookups to hit the right buff.
                se.name = b.Se;
                se.Element = i;
                se.m_name = "$" + b.TokenName; se.m_tooltip = "$" + b.TokenTip;
                se.m_ttl = b.Ttl;                                 // czas działania niezależny od poziomu Rune Magic
                se.m_startMessageType = MessageHud.MessageType.TopLeft;
                se.m_startMessage = "$" + b.TokenName;
                var mods = new List<HitData.DamageModPair>();
                // Index 0 makes fire resistant, 1 frost, and 2 lightning plus stamina changes.
                // Index 3 adds 12 armor and keeps an empty damage-modifier list. Any other index
                // would get only the shared name, timer and message.
                switch (i)
                {
                    case 0: mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant }); break;
                    case 1: mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant }); break;
                    case 2: mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Lightning, m_modifier = HitData.DamageModifier.Resistant });
                        se.m_staminaRegenMultiplier = 1.25f;          // +25% do regeneracji
                        se.m_runStaminaDrainModifier = -0.2f;         // −20% do biegu
                        se.m_jumpStaminaUseModifier = -0.2f;          // −20% do skoku
                        break;
                    case 3: se.m_addArmor = 12f; break;               // +12 do pancerza
                }
                se.m_mods = mods;
                // SeHash is filled only after the effect is fully configured. Denied and PrePush
                // compare against these hashes at runtime.
                s_se[i] = se; SeHash[i] = se.NameHash();
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            }
        }

        // Ikony bufów biorą się z tego samego rdzenia, co kapliczka (kula / olej / piorun).
        private static void IconsForEffects()
        {
            // Skips missing effects and effects that already have an icon. For each remaining buff
            // it tries the buff's Core and then s_iconFallback. The first prefab with an ItemDrop
            // and a non-empty icon list supplies m_icons[0]. If both fail the effect keeps no
            // icon. An exception on one name is logged and the next name is tried.
            for (int i = 0; i < s_se.Length; i++)
            {
                if (s_se[i] == null || s_se[i].m_icon != null) continue;
                foreach (string name in new[] { MagiaBudowle972Rules.Buffs[i].Core, s_iconFallback[i] })
                    try
                    {
                        GameObject go = PrefabManager.Instance.GetPrefab(name);
                        ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                        Sprite sp = d != null && d.m_itemData != null && d.m_itemData.m_shared != null &&
                                    d.m_itemData.m_shared.m_icons != null && d.m_itemData.m_shared.m_icons.Length > 0
                                    ? d.m_itemData.m_shared.m_icons[0] : null;
                        if (sp != null) { s_se[i].m_icon = sp; break; }
                    }
                    catch (Exception e) { MagiaLog.Site("Budowle972.SeIcon " + name, e); }
            }
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                // Targets the five-parameter AddStatusEffect overload taking a StatusEffect
                // object. If that overload is not found, only the burning and cold block is lost;
                // the pushback patch below is still attempted.
                MethodInfo m = AccessTools.Method(typeof(SEMan), "AddStatusEffect",
                    new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) });
                if (m != null)
                    h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaBudowle972), nameof(PreAddSe)));
                else
                    MagiaRunicznaPlugin.Log?.LogWarning(
                        "Budowle 972: brak SEMan.AddStatusEffect(StatusEffect…) – blokada podpalenia / zimna wyłączona");

                // Looks up the ApplyPushback(Vector3, float) overload. Its float is the pushForce
                // that PrePush rescales.
                MethodInfo p = AccessTools.Method(typeof(Character), "ApplyPushback",
                    new[] { typeof(Vector3), typeof(float) });
                if (p != null)
                    h.Patch(p, prefix: new HarmonyMethod(typeof(MagiaBudowle972), nameof(PrePush)));
                else
                    MagiaRunicznaPlugin.Log?.LogWarning(
                        "Budowle 972: brak Character.ApplyPushback – Kamienna Skóra bez −50% odepchnięcia");
            }
            catch (Exception e) { MagiaLog.Site("Budowle972.Harmony", e); }
        }

        // Czy buf kapliczki blokuje podpalenie (ogień) albo zimno / zamarzanie (lód).
        internal static bool Denied(SEMan sm, int hash)
        {
            // Returns true only for a blocked case. Burning is blocked while buff 0 is active,
            // cold and freezing while buff 1 is active, and every other hash passes. For example,
            // a player holding buff 1 who receives Freezing gets true; the same player receiving
            // Burning gets false.
            if (sm == null) return false;
            if (hash == SEMan.s_statusEffectBurning)
                return SeHash[0] != 0 && sm.HaveStatusEffect(SeHash[0]);
            return (hash == SEMan.s_statusEffectCold || hash == SEMan.s_statusEffectFreezing)
                && SeHash[1] != 0 && sm.HaveStatusEffect(SeHash[1]);
        }

        private static bool PreAddSe(SEMan __instance, StatusEffect statusEffect, Character ___m_character, ref StatusEffect __result)
        {
            try
            {
                // Harmony prefix. Returning true lets the game method run, which always happens
                // for a null effect or a non-player character. When Denied matches, __result is
                // set to null and false is returned, so the original never adds the effect. If an
                // exception is thrown, the original runs.
                if (statusEffect == null || !(___m_character is Player)) return true;
                if (Denied(__instance, statusEffect.NameHash())) { __result = null; return false; }
            }
            catch (Exception e) { MagiaLog.Site("Budowle972.PreAddSe", e); }
            return true;
        }

        private static void PrePush(Character __instance, ref float pushForce)
        {
            try
            {
                // Only players holding buff 3 are affected, and the prefix runs before the
                // original uses pushForce. A force of 30 becomes 15. Other characters and players
                // without the buff keep the full value.
                if (!(__instance is Player) || SeHash[3] == 0) return;
                SEMan sm = __instance.GetSEMan();
                if (sm != null && sm.HaveStatusEffect(SeHash[3])) pushForce *= 0.5f;
            }
            catch (Exception e) { MagiaLog.Site("Budowle972.PrePush", e); }
        }

        // ================== budowa elementów ==================

        private static void OnVanilla()
        {
            // Unsubscribes before doing any work so the handler does not run on later invocations
            // of the event, and s_built guards against a second pass all the same.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            if (s_built) return;
            s_built = true;
            // Graphics availability is read once here, and every builder below branches on this
            // cached value.
            s_gfx = !MagiaTeczoweMat960.NoGfx();
            try
            {
                // The woodwall material becomes the shared base for NewBase and Jotun wood. The
                // smoke search runs only with graphics and stops at the first fire_pit particle
                // renderer whose name contains "smoke", ignoring case.
                s_pieceBase = MagiaWyglad981.PieceMat("woodwall");
                s_woodDonor = s_pieceBase;
                if (s_gfx)
                {
                    GameObject fire = PrefabManager.Instance.GetPrefab("fire_pit");
                    if (fire != null)
                        foreach (ParticleSystemRenderer p in fire.GetComponentsInChildren<ParticleSystemRenderer>(true))
                            if (p != null && p.sharedMaterial != null)
                                if ((p.name ?? "").IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    s_smoke = p.sharedMaterial;
                                    break;
                                }
                }
            }
            catch (Exception e) { MagiaLog.Site("Budowle972.Base", e); }
            // Icons are attached here rather than in MakeEffects because item prefabs only become
            // available with this event.
            IconsForEffects();
            foreach (MagiaBudowle972Rules.Entry e in MagiaBudowle972Rules.All)
                try
                {
                    // Shrine entries (Element >= 0) whose core item is absent are counted as
                    // skipped, not as missing, and do not enter MissingNames. Each entry has its
                    // own try, so one failure does not stop the rest.
                    if (e.Element >= 0 && !ShrineAllowed(e)) { ShrinesSkipped++; continue; }    // brak rdzenia w grze → pozycja pomija
                    if (BuildOne(e)) Registered++; else { Missing++; MissingNames.Add(e.Pl); }
                }
                catch (Exception ex) { Missing++; MissingNames.Add(e.Pl + " (błąd)"); MagiaLog.Site("Budowle972.Build " + e.Prefab, ex); }
            foreach (MagiaBudowle972Rules.Clone c in MagiaBudowle972Rules.Clones)
                try
                {
                    // Clones are built after all entries. Their results go to the separate Clones
                    // and ClonesMissing counters.
                    if (BuildClone(c)) Clones++; else { ClonesMissing++; MissingNames.Add(c.Vanilla); }
                }
                catch (Exception ex) { ClonesMissing++; MissingNames.Add(c.Vanilla + " (błąd)"); MagiaLog.Site("Budowle972.Clone " + c.Vanilla, ex); }
            // One summary line holds the registered and total counts, then skipped shrines,
            // missing names, the material cache size, and the door and LOD counters kept by
            // MagiaWyglad981.
            MagiaRunicznaPlugin.Log?.LogInfo("Budowle 972: w młotku " + Registered + "/" + MagiaBudowle972Rules.All.Length +
                ", Jotunowe ash / stave " + Clones + "/" + MagiaBudowle972Rules.Clones.Length +
                (ShrinesSkipped > 0 ? ", kapliczki pominięte (brak rdzeni w grze): " + ShrinesSkipped : "") +
                (MissingNames.Count > 0 ? ", brak: " + string.Join(", ", MissingNames.ToArray()) : "") +
                (s_gfx ? ", materiały " + s_mat.Count : "; serwer bez grafiki – bez tekstur") +
                "; 0.40.981: drzwi baszty – docięte trójkąty " + MagiaWyglad981.DoorCut + ", rozmiar LOD z siatek " + MagiaWyglad981.LodFixed);
        }

        private static bool ShrineAllowed(MagiaBudowle972Rules.Entry e)
        {
            // Element indexes Buffs directly, so shrine entries must use 0 to 3. The shrine is
            // allowed only when the core prefab exists and has an ItemDrop. Any exception counts
            // as not allowed.
            string core = MagiaBudowle972Rules.Buffs[e.Element].Core;
            try
            {
                GameObject go = PrefabManager.Instance.GetPrefab(core);
                return go != null && go.GetComponent<ItemDrop>() != null;
            }
            catch (Exception ex) { MagiaLog.Site("Budowle972.Core " + core, ex); return false; }
        }

        private static bool BuildOne(MagiaBudowle972Rules.Entry e)
        {
            // Kinds that reuse the game's own shape skip the glb path entirely.
            if (MagiaBudowle972Rules.VanillaShape(e.Kind)) return BuildVanillaShape(e);     // kształt z gry
            string donorName = null; GameObject go = null;
            // Donors are tried in listed order, and the first prefab with a Piece wins. A
            // GateTower also needs a Door, because the door name and the grate component are set
            // on the clone later.
            foreach (string d in e.Donors)
            {
                GameObject g = PrefabManager.Instance.GetPrefab(d);
                if (g != null && g.GetComponent<Piece>() != null && (e.Kind != MagiaBudowle972Rules.Kind.GateTower || g.GetComponent<Door>() != null))
                { go = g; donorName = d; break; }
            }
            // A missing donor, an unreadable glb resource or a failed clone returns false, which
            // OnVanilla counts as missing.
            if (go == null) return false;
            MagiaGlb971 glb = MagiaGlb971.FromResource(e.Resource);
            if (glb == null) return false;
            GameObject root = PrefabManager.Instance.CreateClonedPrefab(e.Prefab, donorName);
            if (root == null) return false;
            root.name = e.Prefab;
            Piece piece = root.GetComponent<Piece>();
            // The donor's icon is kept as the fallback for when rendering a new icon fails or
            // graphics are off.
            Sprite icon = piece.m_icon;
            // The layer is read from the first solid collider of the original donor prefab, not
            // the clone. StripDonor is about to delete the clone's colliders, and the model and
            // new colliders reuse this layer.
            int layer = root.layer;
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                if (c != null && !c.isTrigger) { layer = c.gameObject.layer; break; }
            // Donor LODs, colliders and snap points are cleared before the glb parts are added, so
            // only the new model's geometry and colliders remain.
            StripDonor(root);
            GameObject model = new GameObject("MR972_Model");
            model.transform.SetParent(root.transform, false);
            // Off shifts the whole model. CenterOf adds the same offset, so lights and effects
            // stay aligned with it.
            model.transform.localPosition = new Vector3(e.Off[0], e.Off[1], e.Off[2]);
            model.layer = layer;
            var rs = new List<Renderer>();
            var glow = new List<GlowPart>();
            Transform gate = null;
            if (e.Kind == MagiaBudowle972Rules.Kind.GateTower)
            {
                // GateTower primitives are split by material. Those named "IronDark" form the
                // grate and everything else forms the fixed body.
                var body = new List<MagiaGlb971.Prim>(); var grate = new List<MagiaGlb971.Prim>();
                foreach (MagiaGlb971.Prim p in glb.Prims)
                    (glb.MatName(p) == "IronDark" ? grate : body).Add(p);
                AddParts(model, "Bryla", glb, body, e, rs, glow);                                   // kamień stały
                GameObject piv = new GameObject("MR972_Krata");                                     // ruchoma krata w środku łuku
                piv.transform.SetParent(model.transform, false);
                // The grate lives under its own pivot, 1.09 m below the model origin. FixKrata4135
                // recolors and rewinds its meshes, and the grate collider is placed on the same
                // pivot, so it follows whatever moves that transform.
                piv.transform.localPosition = new Vector3(0f, -1.09f, 0f);
                piv.layer = layer;
                AddParts(piv, "Krata", glb, grate, e, rs, glow);
                LogKrata4134(piv);
                FixKrata4135(piv);
                AddBox(piv, MagiaBudowle972Rules.GrateBox);                                         // zderzacz razem z kratą
                gate = piv.transform;
            }
            else if (e.Kind == MagiaBudowle972Rules.Kind.Tower)
            {
                // Tower primitives whose material starts with JotunWood are dropped. The reveal
                // mesh is then added, and the battlement collider is built last because it reads
                // the meshes already placed under the model.
                var body = new List<MagiaGlb971.Prim>();
                foreach (MagiaGlb971.Prim p in glb.Prims)
                    if (!glb.MatName(p).StartsWith("JotunWood", StringComparison.Ordinal)) body.Add(p);     // bez drewna Jotuna
                AddParts(model, "Bryla", glb, body, e, rs, glow);
                AddTowerReveal(model, glb, rs);
                AddTowerTop(root, model);                                                           // zderzacz na blankach
            }
            else if (e.Element >= 0)
            {
                // kapliczka: bryła pomija części ukryte w środku
                var keep = new List<MagiaGlb971.Prim>();
                // Shrine primitives are dropped when MagiaBudowle972Mats.HideInsideShrine reports
                // their material.
                foreach (MagiaGlb971.Prim p in glb.Prims)
                    if (!MagiaBudowle972Mats.HideInsideShrine(glb.MatName(p))) keep.Add(p);
                AddParts(model, "Bryla", glb, keep, e, rs, glow);
                // Only the entry keyed "KapliczkaPowietrza" gets its AirStone meshes made
                // two-sided by SealAirRing.
                if (e.Key == "KapliczkaPowietrza")
                {
                    SealAirRing(model);
                    MagiaRunicznaPlugin.Log?.LogInfo("Budowle 972: Kapliczka powietrza: ukryty środek, ścianki pierścienia na zewnątrz, materiał z obu stron.");
                }
            }
            else AddParts(model, "Bryla", glb, glb.Prims, e, rs, glow);
            // These two keys get their IronDark and Candle parts recolored after AddParts has
            // created the renderers.
            if (e.Key == "GrafitKinkiet" || e.Key == "GrafitZyrandol") DarkGrafitLight(model);
            // Box colliders, wedge colliders and snap points all come from the rules by kind, and
            // boxes also by set. They are attached to the root, not the model.
            foreach (MagiaBudowle972Rules.Box b in MagiaBudowle972Rules.Boxes(e.Kind, e.Set)) AddBox(root, b);
            foreach (MagiaBudowle972Rules.Prism p in MagiaBudowle972Rules.Prisms(e.Kind)) AddPrism(root, p);
            AddSnaps(root, e.Kind);
            // A single LOD level holds every renderer collected by AddParts and the tower reveal,
            // and it is culled below 1.2% of screen height. Renderers added later (fire copies,
            // mist particles) are not in this group. MagiaWyglad981.FixLod then adjusts the group.
            LODGroup lg = model.AddComponent<LODGroup>();
            lg.SetLODs(new[] { new LOD(0.012f, rs.ToArray()) });
            lg.RecalculateBounds();
            MagiaWyglad981.FixLod(lg, model.transform);
            // Wear state must point at the new model, because the donor's visual objects were
            // disabled by StripDonor.
            WireWear(root, model, e);
            if (e.Kind == MagiaBudowle972Rules.Kind.GateTower)
            {
                // The door's hover name uses the same token as the piece, and the grate component
                // receives the pivot created above.
                Door door = root.GetComponent<Door>();
                if (door != null) door.m_name = "$" + e.TokenKey;
                foreach (Animator a in root.GetComponentsInChildren<Animator>(true))
                    a.cullingMode = AnimatorCullingMode.AlwaysAnimate;          // #6: animacja biegnie też za kadrem
                root.AddComponent<MagiaBudowle972Grate>().Grate = gate;
            }
            // Lights are made only for IsLight entries with graphics. GrafitLatarnia then moves
            // the light it received, or makes its own when it got null. The lamp component is
            // added to every IsLight entry, even without graphics.
            Light light = null;
            if (e.IsLight && s_gfx) light = AddLight(root, glb, e);
            if (e.Key == "GrafitLatarnia" && s_gfx) light = SeatGrafitLanternLight4146(root, light);
            if (e.IsLight) root.AddComponent<MagiaBudowle972Lamp>();
            // Shrine wiring runs after the lights, so MagiaKapliczka972 is added to a root that
            // already carries colliders, wear and light.
            if (e.Element >= 0) WireShrine(root, glb, e);
            if (s_gfx && (glow.Count > 0 || light != null))
            {
                // The glow component gets parallel arrays, where index i in Rs, Emit, Kind and
                // HueOff describes the same part. It is added when there is a glowing part or a
                // light. Cycle is true only for lights of the Jotun set.
                MagiaBudowle972Glow g = root.AddComponent<MagiaBudowle972Glow>();
                g.Rs = new Renderer[glow.Count]; g.Emit = new Color[glow.Count]; g.Kind = new int[glow.Count]; g.HueOff = new float[glow.Count];
                for (int i = 0; i < glow.Count; i++)
                {
                    g.Rs[i] = glow[i].R; g.Emit[i] = glow[i].Emit; g.Kind[i] = glow[i].Kind; g.HueOff[i] = glow[i].HueOff;
                }
                g.Light = light;
                if (light != null) { g.LightColor = light.color; g.Cycle = e.Set == MagiaBudowle972Rules.Set.Jotun; }
            }
            piece.m_name = "$" + e.TokenKey;
            piece.m_description = "$" + e.DescKey;
            Sprite shot = null;
            if (s_gfx) try
            {
                // The icon is rendered at 128x128 from a fixed three-quarter view. Any failure
                // leaves shot null, so the donor icon is used.
                RenderManager.RenderRequest rq = new RenderManager.RenderRequest(root)
                {
                    Rotation = Quaternion.Euler(18f, -28f, 0f), Width = 128, Height = 128,
                    FieldOfView = 0.5f,
                    DistanceMultiplier = 1.1f
                };
                shot = RenderManager.Instance.Render(rq);
            }
            catch (Exception ex) { MagiaLog.Site("Budowle972.Icon " + e.Prefab, ex); }
            piece.m_icon = shot ?? icon;
            MagiaPieceRules.PlaceAnywhere(piece, e.Pl);
            // Each cost becomes a requirement with no per-level amount and with recovery enabled.
            var reqs = new RequirementConfig[e.Costs.Length];
            for (int i = 0; i < e.Costs.Length; i++)
                reqs[i] = new RequirementConfig(e.Costs[i].Item, e.Costs[i].Amount, 0, true);
            // Every piece goes into the Hammer table under the "Rune World" category, with the
            // crafting station named by the entry.
            PieceConfig cfg = new PieceConfig { Name = "$" + e.TokenKey, Description = "$" + e.DescKey,
                PieceTable = "Hammer", Category = "Rune World", CraftingStation = e.Station,
                Requirements = reqs, Enabled = true };
            PieceManager.Instance.AddPiece(new CustomPiece(root, cfg));
            // m_enabled is set after AddPiece registers the piece.
            piece.m_enabled = true;
            return true;
        }

        // Kształt z gry: klon elementu gry z własną nazwą, opisem i kosztem.
        private static bool BuildVanillaShape(MagiaBudowle972Rules.Entry e)
        {
            // Same donor search as BuildOne, without the Door rule, and each GetPrefab call has
            // its own try, so a bad name only moves on to the next one.
            string donor = null; GameObject go = null;
            foreach (string d in e.Donors)
            {
                GameObject g = null;
                try { g = PrefabManager.Instance.GetPrefab(d); } catch (Exception ex) { MagiaLog.Site("Budowle972.Vanilla " + d, ex); }
                if (g != null && g.GetComponent<Piece>() != null) { go = g; donor = d; break; }
            }
            if (go == null) return false;
            GameObject root = PrefabManager.Instance.CreateClonedPrefab(e.Prefab, donor);
            if (root == null) return false;
            root.name = e.Prefab;
            Piece piece = root.GetComponent<Piece>();
            if (piece == null) return false;
            Sprite gameIcon = piece.m_icon;
            // With graphics, each mesh filter not excluded by SkipFilter gets its UVs redone by
            // TryMetreUv. The whole clone is then painted with the shared wood material.
            if (s_gfx) foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>(true))
            { if (f == null || MagiaTeczoweDeski962.SkipFilter(f)) continue; try { MagiaTeczoweDeski962.TryMetreUv(f); } catch (Exception ex) { MagiaLog.Site("Budowle972.Uv " + donor, ex); } }
            if (s_gfx) MagiaTeczoweMat960.PaintWood(root, s_woodDonor);
            piece.m_name = "$" + e.TokenKey;
            piece.m_description = "$" + e.DescKey;
            // ikona z gry zostaje
            piece.m_icon = gameIcon;
            MagiaPieceRules.PlaceAnywhere(piece, e.Pl);
            var reqs = new RequirementConfig[e.Costs.Length];
            for (int i = 0; i < e.Costs.Length; i++)
                reqs[i] = new RequirementConfig(e.Costs[i].Item, e.Costs[i].Amount, 0, true);
            PieceConfig cfg = new PieceConfig { Name = "$" + e.TokenKey, Description = "$" + e.DescKey,
                PieceTable = "Hammer", Category = "Rune World", CraftingStation = e.Station,
                Requirements = reqs, Enabled = true };
            PieceManager.Instance.AddPiece(new CustomPiece(root, cfg));
            piece.m_enabled = true;
            // Unlike BuildOne, no icon is rendered and no colliders or snap points are changed;
            // the game mesh, collision and icon stay as they are.
            MagiaRunicznaPlugin.Log?.LogInfo("Budowle 972: " + e.Pl + " z siatki gry (" + donor + ")");
            return true;
        }

        // Klon elementu gry w wersji Jotuna: siatka i ikona z gry, drewno Jotuna, koszt przeliczony.
        private static bool BuildClone(MagiaBudowle972Rules.Clone c)
        {
            GameObject go = null;
            // The source must exist and carry a Piece, otherwise the clone counts as missing.
            try { go = PrefabManager.Instance.GetPrefab(c.Vanilla); } catch (Exception e) { MagiaLog.Site("Budowle972.Get " + c.Vanilla, e); }
            Piece src = go != null ? go.GetComponent<Piece>() : null;
            if (src == null) return false;
            GameObject root = PrefabManager.Instance.CreateClonedPrefab(c.Prefab, c.Vanilla);
            if (root == null) return false;
            root.name = c.Prefab;
            Piece piece = root.GetComponent<Piece>();
            if (piece == null) return false;
            if (s_gfx) foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>(true))
            { if (f == null || MagiaTeczoweDeski962.SkipFilter(f)) continue; try { MagiaTeczoweDeski962.TryMetreUv(f); } catch (Exception e) { MagiaLog.Site("Budowle972.Uv " + c.Vanilla, e); } }
            if (s_gfx) MagiaTeczoweMat960.PaintWood(root, s_woodDonor);
            // The source icon is used only when the clone has none. All clones share one
            // description token.
            if (piece.m_icon == null) piece.m_icon = src.m_icon;
            MagiaPieceRules.PlaceAnywhere(piece, c.Pl);
            piece.m_name = "$" + c.TokenKey;
            piece.m_description = "$piece_mr972_desc_jclone";
            Door door = root.GetComponent<Door>();
            if (door != null) door.m_name = "$" + c.TokenKey;
            // Source requirements are read as pairs of item prefab name and amount, skipping null
            // entries and entries without an item. JotunCosts then turns that list into the
            // clone's costs.
            var src2 = new List<MagiaBudowle972Rules.Cost>();
            if (src.m_resources != null)
                foreach (Piece.Requirement r in src.m_resources)
                    if (r != null && r.m_resItem != null) src2.Add(new MagiaBudowle972Rules.Cost(r.m_resItem.gameObject.name, r.m_amount));
            List<MagiaBudowle972Rules.Cost> js = MagiaBudowle972Rules.JotunCosts(src2);
            var reqs = new RequirementConfig[js.Count];
            for (int i = 0; i < js.Count; i++) reqs[i] = new RequirementConfig(js[i].Item, js[i].Amount, 0, true);
            // The clone uses the source's crafting station, or piece_workbench when the source has
            // none.
            string station = src.m_craftingStation != null ? src.m_craftingStation.gameObject.name : "piece_workbench";
            PieceConfig cfg = new PieceConfig { Name = "$" + c.TokenKey, Description = "$piece_mr972_desc_jclone",
                PieceTable = "Hammer", Category = "Rune World", CraftingStation = station,
                Requirements = reqs, Enabled = true };
            PieceManager.Instance.AddPiece(new CustomPiece(root, cfg));
            piece.m_enabled = true;
            return true;
        }

        // ================== pomocnicze ==================

        private static void StripDonor(GameObject go)
        {
            // LOD groups and colliders are destroyed outright, with asset destruction allowed.
            // Renderers are only disabled and stop casting shadows, except particle renderers,
            // which are left as they were.
            foreach (LODGroup lg in go.GetComponentsInChildren<LODGroup>(true))
                try { UnityEngine.Object.DestroyImmediate(lg, true); } catch (Exception e) { MagiaLog.Site("Budowle972.StripLod", e); }
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                if (r != null && !(r is ParticleSystemRenderer)) { r.enabled = false; r.shadowCastingMode = ShadowCastingMode.Off; }
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                if (c != null) try { UnityEngine.Object.DestroyImmediate(c, true); } catch (Exception e) { MagiaLog.Site("Budowle972.StripC", e); }
            // Transforms tagged snappoint, other than the root, are gathered into a list first and
            // destroyed afterwards, outside the component array.
            var snaps = new List<GameObject>();
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                if (t != null && t != go.transform && t.CompareTag("snappoint")) snaps.Add(t.gameObject);
            foreach (GameObject g in snaps) try { UnityEngine.Object.DestroyImmediate(g, true); } catch (Exception e) { MagiaLog.Site("Budowle972.StripSnap", e); }
        }

        private static void SealAirRing(GameObject model)
        {
            foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                // Only readable meshes on objects whose name contains "AirStone" are processed.
                // Unreadable meshes and meshes with fewer than three vertices are left as they
                // are.
                if (mf == null || mf.sharedMesh == null || (mf.gameObject.name ?? "").IndexOf("AirStone", StringComparison.Ordinal) < 0) continue;
                Mesh mesh = mf.sharedMesh;
                if (!mesh.isReadable) continue;
                Vector3[] verts = null, normals = null; int[] tris = null;
                try { verts = mesh.vertices; normals = mesh.normals; tris = mesh.triangles; }
                catch (Exception e) { MagiaLog.Site("Budowle972.AirRing", e); continue; }
                if (verts == null || tris == null || verts.Length < 3) continue;
                // The horizontal centre is the plain average of vertex X and Z, and maxr2 is the
                // largest squared distance from it.
                float cx = 0f, cz = 0f, maxr2 = 0f;
                for (int i = 0; i < verts.Length; i++) { cx += verts[i].x; cz += verts[i].z; }
                cx /= verts.Length; cz /= verts.Length;
                for (int i = 0; i < verts.Length; i++)
                {
                    float dx = verts[i].x - cx, dz = verts[i].z - cz; float d2 = dx * dx + dz * dz;
                    if (d2 > maxr2) maxr2 = d2;
                }
                // rin is a squared threshold. 0.72 of the squared maximum radius means vertices
                // beyond about 0.85 of the outer radius count as the outer wall. With an outer
                // radius of 1, a vertex at 0.9 is included and one at 0.8 is not. The averaged
                // outward normal is only written to the log.
                float rin = maxr2 * 0.72f, sum = 0f; int nsum = 0;
                int nn = normals != null ? normals.Length : 0;
                for (int i = 0; i < verts.Length && i < nn; i++)
                {
                    float dx = verts[i].x - cx, dz = verts[i].z - cz;
                    if (dx * dx + dz * dz < rin) continue;
                    sum += normals[i].x * dx + normals[i].z * dz; nsum++;
                }
                // When normals are missing or do not match the vertex count, they are taken from a
                // recalculated copy, so the original mesh is not altered.
                if (normals == null || normals.Length != verts.Length)
                {
                    Mesh copy = UnityEngine.Object.Instantiate(mesh);
                    copy.RecalculateNormals();
                    normals = copy.normals;
                }
                Vector2[] oldUv = mesh.uv;
                int n = verts.Length;
                // Every vertex is duplicated: slot i keeps its normal and slot i+n gets the
                // negated normal. Both copies get white vertex colours and, when the UV count
                // matches, the same UV.
                Vector3[] nv = new Vector3[n * 2], nn2 = new Vector3[n * 2]; Color[] nc = new Color[n * 2];
                Vector2[] nuv = oldUv != null && oldUv.Length == n ? new Vector2[n * 2] : null;
                for (int i = 0; i < n; i++)
                {
                    nv[i] = verts[i]; nv[i + n] = verts[i];
                    nn2[i] = normals[i]; nn2[i + n] = -normals[i];
                    nc[i] = Color.white; nc[i + n] = Color.white;
                    if (nuv != null) { nuv[i] = oldUv[i]; nuv[i + n] = oldUv[i]; }
                }
                int[] tri = new int[tris.Length * 2];
                // Each triangle is kept and also repeated on the duplicate vertices with its
                // second and third indices swapped, which reverses the winding. With n = 100,
                // triangle (0,1,2) gets the twin (100,102,101), so both sides render.
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    tri[i] = tris[i]; tri[i + 1] = tris[i + 1]; tri[i + 2] = tris[i + 2];
                    int j = tris.Length + i;
                    tri[j] = tris[i] + n; tri[j + 1] = tris[i + 2] + n; tri[j + 2] = tris[i + 1] + n;
                }
                Mesh m = new Mesh { name = mesh.name + "_dwustronny4121" };
                // Doubling can exceed the 16-bit index range, so 32-bit indices are used above
                // 65000 vertices.
                if (n * 2 > 65000) m.indexFormat = IndexFormat.UInt32;
                m.vertices = nv; m.normals = nn2; m.colors = nc; if (nuv != null) m.uv = nuv; m.triangles = tri;
                m.RecalculateBounds();
                try { m.RecalculateTangents(); } catch (Exception e) { MagiaLog.Site("Budowle972.AirTan", e); }
                // The new mesh replaces the filter's shared mesh. The source mesh itself is not
                // rewritten.
                mf.sharedMesh = m;
                try { MagiaRunicznaPlugin.Log?.LogInfo("Kapliczka 4127: pierscien powietrza dwustronny"); } catch (Exception e) { MagiaLog.Site("Kapliczka4127", e); }
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                string sn = "-", tn = "brak";
                if (mr != null)
                {
                    Material sm = mr.sharedMaterial;
                    // A material is replaced by a copy of the first stone wall material found when
                    // any of these hold: it is missing, its shader is missing or unsupported, it
                    // has no main texture, or its shader name contains "Error" or equals
                    // "Standard".
                    if (sm == null || sm.shader == null || !sm.shader.isSupported || sm.mainTexture == null ||
                        (sm.shader.name != null && (sm.shader.name.IndexOf("Error", StringComparison.Ordinal) >= 0 || sm.shader.name == "Standard")))
                    {
                        Material stone = FromPrefab(MagiaBudowle972Rules.StoneWallSrc);
                        if (stone != null) { mr.sharedMaterial = new Material(stone) { name = "MR4115_AirStone" }; sm = mr.sharedMaterial; }
                    }
                    if (sm != null) { sn = sm.shader != null ? sm.shader.name : "-"; tn = sm.mainTexture != null ? sm.mainTexture.name : "brak"; }
                }
                try
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Kapliczka 4115: AirStone shader=" + sn +
                        " tekstura=" + tn + " normalna=" + (nsum > 0 ? (sum / nsum).ToString("0.00") : "brak") + " wierzcholki biale");
                }
                catch (Exception e) { MagiaLog.Site("Budowle972.AirLog", e); }
            }
        }

        // Log kraty: kolory, kierunek nawinięcia i normalne siatek kraty.
        private static void LogKrata4134(GameObject piv)
        {
            // Logs diagnostics only and changes nothing. For each grate renderer it records the
            // material tint, the average of up to 400 vertex colours, and the average of up to 400
            // normals. It also counts winding: a triangle is inward when its face normal points
            // toward the mesh bounds centre.
            if (piv == null) return;
            foreach (Renderer r in piv.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                Material m = r.sharedMaterial;
                Color tint = (m != null && m.HasProperty("_Color")) ? m.GetColor("_Color") : Color.white;
                string cols = "brak", winds = "brak", nrm = "brak";
                Mesh msh = null;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null) msh = mf.sharedMesh;
                if (msh != null && msh.isReadable)
                {
                    Color[] cs = msh.colors;
                    if (cs != null && cs.Length > 0)
                    {
                        Color avg = Color.black; int k = Math.Min(cs.Length, 400);
                        for (int i = 0; i < k; i++) avg += cs[i];
                        avg /= k; cols = avg.r.ToString("0.00") + "," + avg.g.ToString("0.00") + "," + avg.b.ToString("0.00") + " probek=" + k;
                    }
                    int[] tri = msh.triangles; Vector3[] ver = msh.vertices;
                    if (tri != null && ver != null && tri.Length >= 3)
                    {
                        Vector3 ctr = msh.bounds.center; int inward = 0, outward = 0;
                        for (int i = 0; i + 2 < tri.Length; i += 3)
                        {
                            Vector3 a = ver[tri[i]], b = ver[tri[i + 1]], c = ver[tri[i + 2]];
                            Vector3 fn = Vector3.Cross(b - a, c - a);
                            Vector3 cen = (a + b + c) / 3f;
                            if (Vector3.Dot(fn, cen - ctr) < 0f) inward++; else outward++;
                        }
                        winds = "do srodka=" + inward + " na zewnatrz=" + outward;
                    }
                    Vector3[] nor = msh.normals;
                    if (nor != null && nor.Length > 0)
                    {
                        Vector3 avg = Vector3.zero; int k = Math.Min(nor.Length, 400);
                        for (int i = 0; i < k; i++) avg += nor[i];
                        avg /= k; nrm = avg.x.ToString("0.00") + "," + avg.y.ToString("0.00") + "," + avg.z.ToString("0.00");
                    }
                }
                try
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Krata 4134: " + r.gameObject.name + " shader=" +
                        (m != null && m.shader != null ? m.shader.name : "brak") + " kolor=" + tint.r.ToString("0.00") + "," + tint.g.ToString("0.00") + "," + tint.b.ToString("0.00") +
                        " wierzcholki=" + cols + " nawiniecie=" + winds + " normalne=" + nrm);
                }
                catch (Exception e) { MagiaLog.Site("Krata4134", e); }
            }
        }

        // Krata: ciemna stal Dvergerów i odwrócone trójkąty od wewnątrz.
        private static void FixKrata4135(GameObject piv)
        {
            if (piv == null) return;
            Material metal = null; string src = "brak";
            try
            {
                // The dark dvergr metal wall material, with ripple removed, is copied once and
                // shared by all grate renderers. When it is unavailable, each renderer gets a copy
                // of its own material instead.
                Material m = MagiaWyglad979.NoRipple(MagiaWyglad981.PieceMat("piece_dvergr_metal_wall_2x2"));
                if (m != null) { metal = new Material(m) { name = "MR4136_krata" }; src = "dvergr"; }
            }
            catch (Exception e) { MagiaLog.Site("Krata4136.Material", e); }
            Color dark = new Color(0.22f, 0.21f, 0.23f, 1f);
            int flipped = 0;
            foreach (Renderer r in piv.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                Material m = metal;
                if (m == null && r.sharedMaterial != null)
                {
                    m = new Material(r.sharedMaterial) { name = "MR4136_krata" };
                    src = "wlasny";
                }
                // Every grate material gets the same dark grey and has its emission turned off.
                if (m != null)
                {
                    if (m.HasProperty("_Color")) m.SetColor("_Color", dark);
                    if (m.HasProperty("_EmissionColor"))
                    {
                        m.SetColor("_EmissionColor", Color.black);
                        m.DisableKeyword("_EMISSION");
                    }
                    r.sharedMaterial = m;
                }
                MeshFilter mf = r.GetComponent<MeshFilter>();
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null || !mesh.isReadable) continue;
                // The mesh is instantiated before editing, so the filter gets its own copy and the
                // mesh it came from stays untouched.
                mesh = UnityEngine.Object.Instantiate(mesh);
                mf.sharedMesh = mesh;
                Vector3[] ver = mesh.vertices;
                int[] tri = mesh.triangles;
                Vector3 ctr = mesh.bounds.center;
                if (ver == null || tri == null) continue;
                // Any triangle whose face normal points toward the bounds centre has two vertices
                // swapped, so every face ends up facing outward. Normals are recalculated from the
                // new winding.
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    Vector3 a = ver[tri[i]], b = ver[tri[i + 1]], c = ver[tri[i + 2]];
                    Vector3 fn = Vector3.Cross(b - a, c - a);
                    Vector3 cen = (a + b + c) / 3f;
                    if (Vector3.Dot(fn, cen - ctr) >= 0f) continue;
                    int t = tri[i + 1];          // zamiana dwóch wierzchołków: od wewnątrz
                    tri[i + 1] = tri[i + 2];
                    tri[i + 2] = t;
                    flipped++;
                }
                mesh.triangles = tri;
                mesh.RecalculateNormals();
            }
            try { MagiaRunicznaPlugin.Log?.LogInfo("Krata 4136: zrodlo=" + src + " kolor=0.22,0.21,0.23 odwrocone=" + flipped); }
            catch (Exception e) { MagiaLog.Site("Krata4136", e); }
        }

        private static void AddParts(GameObject parent, string name, MagiaGlb971 glb, IList<MagiaGlb971.Prim> parts,
            MagiaBudowle972Rules.Entry e, List<Renderer> rs, List<GlowPart> glow)
        {
            // Primitives are grouped by material index, so each glb material becomes one mesh and
            // one renderer under the parent.
            var groups = new Dictionary<int, List<MagiaGlb971.Prim>>();
            foreach (MagiaGlb971.Prim p in parts)
            {
                List<MagiaGlb971.Prim> l;
                if (!groups.TryGetValue(p.Material, out l)) groups[p.Material] = l = new List<MagiaGlb971.Prim>();
                l.Add(p);
            }
            foreach (KeyValuePair<int, List<MagiaGlb971.Prim>> kv in groups)
            {
                // An index outside the material list gives a null material and an empty name,
                // which then takes the name-based fallbacks in Mat.
                MagiaGlb971.Mat gm = kv.Key >= 0 && kv.Key < glb.Mats.Count ? glb.Mats[kv.Key] : null;
                string mn = gm != null ? gm.Name : "";
                // Mesh names combine entry key, part name and material name, for example
                // "972_Trojkamien_Bryla_Stone". A null mesh skips the group entirely.
                Mesh mesh = MagiaGlb971.Build("972_" + e.Key + "_" + name + "_" + mn, kv.Value, false, true);
                if (mesh == null) continue;
                // Rune-family meshes get FixRuneUv and tower meshes get the door cut.
                // CarvingShadow gets planar UVs at a 1.5 m tile.
                if (MagiaBudowle972Mats.Family(mn) == MagiaBudowle972Mats.Fam.Rune) MagiaWyglad979.FixRuneUv(mesh);
                if (e.Kind == MagiaBudowle972Rules.Kind.Tower) MagiaWyglad981.CutTowerDoor(mesh);
                if (MagiaBudowle972Mats.Clean(mn) == "CarvingShadow") FloorUv4167(mesh, 1.5f);      // #3: cień wraca w obrazie, miara jak podłogi (#15)
                int gk = MagiaBudowle972Mats.GlowKind(mn);
                if (e.Key == "Trojkamien" && s_gfx && gk == 1) MagiaWyglad979.FixRuneUv(mesh);
                // Without graphics no material is made at all. Trojkamien uses its own two cached
                // materials, and every other entry goes through Mat. For KapliczkaOgnia the chosen
                // material is replaced by what MagiaPowtorz4213.Mat returns.
                Material mat = !s_gfx ? null : (e.Key == "Trojkamien" ? MatTrojkamien4163(mn, gm) : Mat(mn, gm));
                if (s_gfx && mat != null && e.Key == "KapliczkaOgnia")
                    mat = MagiaPowtorz4213.Mat(mat, "Kapliczka Ognia " + mn);
                // The last argument is true only for non-glowing parts other than CarvingShadow.
                Renderer rend = MagiaRosliny971.MeshChild(parent, name + "_" + mn, mesh,
                    mat != null ? new[] { mat } : null, gk == 0 && mn != "CarvingShadow");
                // Mica, lantern panes, lantern crystals and the FioletKinkiet flame or crystal
                // each get their dedicated adjustment. These checks are independent, so one
                // renderer can pass through several of them.
                if (mn != null && mn.IndexOf("Mica", StringComparison.OrdinalIgnoreCase) >= 0)
                    SeatMica(rend, mesh, mn);
                if (e.Key == "GrafitLatarnia" || e.Key == "FioletLatarnia")
                {
                    if (mn != null && mn.IndexOf("Pane_", StringComparison.Ordinal) >= 0)
                        SeatCrystalPane4138(rend, e.Key, mn);
                }
                if (e.Key == "GrafitLatarnia" && mn != null && mn.StartsWith("Crystal_", StringComparison.Ordinal))
                    SeatGrafitLanternCrystal4144(rend, mn, gm);
                if (e.Key == "FioletKinkiet" && mn != null)
                {
                    if (mn.StartsWith("Flame_", StringComparison.Ordinal) || mn.StartsWith("Crystal_", StringComparison.Ordinal))
                        FioletCrystal4135(rend, mn);
                }
                if (e.Kind == MagiaBudowle972Rules.Kind.WallWindow) SeatWindow(rend, mesh, mn);
                if (s_gfx && MagiaBudowle972Mats.IsJotunWood(mn)) rend.gameObject.AddComponent<MagiaTeczoweFlicker960>();
                // Glowing parts are recorded with a capped emission colour from SafeEmit, their
                // glow kind and a hue offset, for the glow component built in BuildOne.
                if (s_gfx && gk != 0)
                    glow.Add(new GlowPart { R = rend, Emit = SafeEmit(mn, gm, gk), Kind = gk, HueOff = MagiaBudowle972Mats.HueOffset(mn) });
                rs.Add(rend);
            }
        }

        // Oścież baszty z materiałem grafitowego kamienia.
        private static void AddTowerReveal(GameObject model, MagiaGlb971 glb, List<Renderer> rs)
        {
            try
            {
                // The first glb material whose name starts with GrafitStone gives the reveal its
                // material. When there is none, Mat is asked for "GrafitStone" with no glb
                // material.
                MagiaGlb971.Mat box = null;
                foreach (MagiaGlb971.Mat gm in glb.Mats)
                {
                    if (gm == null || gm.Name == null) continue;
                    if (gm.Name.StartsWith("GrafitStone", StringComparison.Ordinal)) { box = gm; break; }
                }
                Material stone = s_gfx ? Mat(box != null ? box.Name : "GrafitStone", box) : null;
                Renderer rend = MagiaRosliny971.MeshChild(model, "MR981_Oscieza", MagiaWyglad981.RevealMesh(),
                    stone != null ? new[] { stone } : null, true);
                rs.Add(rend);
            }
            catch (Exception e) { MagiaLog.Site("Budowle981.Reveal", e); }
        }

        // Zderzacz na blankach baszty, z trójkątów powyżej progu wysokości.
        private static void AddTowerTop(GameObject go, GameObject model)
        {
            try
            {
                var verts = new List<Vector3>();
                var tris = new List<int>();
                // Vertices of every readable mesh under the model are carried into root-local
                // space through their own transform and the root's inverse.
                Matrix4x4 w2l = go.transform.worldToLocalMatrix;
                const float TopTri = 6.85f;     // tylko blanki
                foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh mesh = mf != null ? mf.sharedMesh : null;
                    if (mesh == null || !mesh.isReadable) continue;
                    Matrix4x4 m = w2l * mf.transform.localToWorldMatrix;
                    Vector3[] ver = mesh.vertices;
                    int[] tri = mesh.triangles;
                    for (int i = 0; i + 2 < tri.Length; i += 3)
                    {
                        Vector3 a = m.MultiplyPoint3x4(ver[tri[i]]), b = m.MultiplyPoint3x4(ver[tri[i + 1]]), c = m.MultiplyPoint3x4(ver[tri[i + 2]]);
                        // Only triangles whose average height is at least 6.85 m are kept. A
                        // triangle at 6.8, 6.9 and 7.0 averages 6.9 and stays, while one at 6.0,
                        // 6.9 and 7.0 averages 6.63 and is dropped.
                        if ((a.y + b.y + c.y) / 3f < TopTri) continue;
                        // Each kept triangle gets three new vertices with no sharing, so the
                        // vertex count is always three times the triangle count.
                        int bs = verts.Count;
                        verts.Add(a); verts.Add(b); verts.Add(c);
                        tris.Add(bs); tris.Add(bs + 1); tris.Add(bs + 2);
                    }
                }
                // With no qualifying triangles, no collider is added and only an info line is
                // logged.
                if (tris.Count < 3) { MagiaRunicznaPlugin.Log?.LogInfo("Budowle 972: baszta: brak siatki blanków do zderzacza"); return; }
                Mesh top = new Mesh { name = "MR972_Blanki", indexFormat = verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
                top.SetVertices(verts); top.SetTriangles(tris, 0); top.RecalculateBounds(); top.RecalculateNormals();
                GameObject child = new GameObject("MR972_BlankiZderzacz");
                child.transform.SetParent(go.transform, false);
                child.layer = go.layer;
                MeshCollider mc = child.AddComponent<MeshCollider>();
                // A non-convex mesh collider follows the battlement shape exactly. It sits on its
                // own child on the root's layer.
                mc.sharedMesh = top; mc.convex = false;
                MagiaRunicznaPlugin.Log?.LogInfo("Budowle 972: baszta: zderzacz blanków " + (tris.Count / 3) + " trójkątów");
            }
            catch (Exception e) { MagiaLog.Site("Budowle972.TowerTop", e); }
        }

        private static void AddBox(GameObject go, MagiaBudowle972Rules.Box b)
        {
            // A box without rotation goes straight on the target with its centre offset. A rotated
            // box needs a child placed at the centre and rotated, so its collider sits at zero.
            bool rot = b.Rx != 0 || b.Ry != 0 || b.Rz != 0;
            GameObject host = go;
            if (rot)
            {
                host = new GameObject("MR972_Zderzacz");
                host.transform.SetParent(go.transform, false);
                host.transform.localPosition = new Vector3(b.Cx, b.Cy, b.Cz);
                host.transform.localRotation = Quaternion.Euler(b.Rx, b.Ry, b.Rz);
                host.layer = go.layer;
            }
            BoxCollider hc = host.AddComponent<BoxCollider>();
            hc.center = rot ? Vector3.zero : new Vector3(b.Cx, b.Cy, b.Cz);
            hc.size = new Vector3(b.Sx, b.Sy, b.Sz);
        }

        private static void AddPrism(GameObject go, MagiaBudowle972Rules.Prism p)
        {
            // Builds a triangular prism from three XY points, extruded by half of Thick to each
            // side along Z. With Thick 0.4 the caps sit at z = -0.2 (vertices 0 to 2) and z = 0.2
            // (vertices 3 to 5).
            float z = p.Thick * 0.5f;
            Vector3[] vs = new Vector3[6];
            for (int i = 0; i < 3; i++) { vs[i] = new Vector3(p.X[i], p.Y[i], -z); vs[i + 3] = new Vector3(p.X[i], p.Y[i], z); }
            Mesh m = new Mesh { name = "MR972_Klin" };
            m.vertices = vs;
            // Two caps plus two triangles for each of the three sides make eight triangles. The
            // collider is convex, as a wedge allows.
            m.triangles = new[] { 0, 2, 1, 3, 4, 5, 0, 1, 4, 0, 4, 3, 1, 2, 5, 1, 5, 4, 2, 0, 3, 2, 3, 5 };
            m.RecalculateBounds(); m.RecalculateNormals();
            MeshCollider mc = go.AddComponent<MeshCollider>();
            mc.sharedMesh = m; mc.convex = true;
        }

        private static void AddSnaps(GameObject go, MagiaBudowle972Rules.Kind k)
        {
            int n = 0;
            foreach (float[] sp in MagiaBudowle972Rules.SnapPoints(k))
            {
                // Snap points are named "_snappoint0", "_snappoint1" and so on in rules order. A
                // failure to set the tag is caught and logged, leaving that point untagged.
                GameObject g = new GameObject("_snappoint" + n++);
                g.transform.SetParent(go.transform, false);
                g.transform.localPosition = new Vector3(sp[0], sp[1], sp[2]);
                try { g.tag = "snappoint"; }
                catch (Exception e) { MagiaLog.Site("Budowle972.SnapTag", e); }
            }
        }

        private static void WireWear(GameObject go, GameObject model, MagiaBudowle972Rules.Entry e)
        {
            WearNTear w = go.GetComponent<WearNTear>();
            if (w == null) return;
            // All wear stages show the same model. There is no wet variant, and the model is the
            // only fragment root.
            w.m_new = model; w.m_worn = model; w.m_broken = model; w.m_wet = null;
            w.m_fragmentRoots = new[] { model };
            // Stone pieces copy health, damage modifiers and hit and destroy effects from
            // stone_wall_2x1 when that prefab has WearNTear. Otherwise only the material type
            // changes.
            if (e.Stone)
            {
                w.m_materialType = WearNTear.MaterialType.Stone;
                try
                {
                    GameObject d = PrefabManager.Instance.GetPrefab("stone_wall_2x1");
                    WearNTear s = d != null ? d.GetComponent<WearNTear>() : null;
                    if (s != null) { w.m_health = s.m_health; w.m_damages = s.m_damages; w.m_destroyedEffect = s.m_destroyedEffect; w.m_hitEffect = s.m_hitEffect; }
                }
                catch (Exception ex) { MagiaLog.Site("Budowle972.Stone", ex); }
            }
            else w.m_materialType = WearNTear.MaterialType.Wood;
        }

        private static Vector3 CenterOf(MagiaGlb971 glb, MagiaBudowle972Rules.Entry e, Func<string, bool> pick, Vector3 fallback)
        {
            bool any = false;
            // When no primitive matches, the fallback is returned unchanged, without the entry
            // offset. Otherwise the result is the centre of the matching bounds plus the offset.
            // With bounds centred at (0, 1.2, 0) and Off (0, 0.1, 0), the result is (0, 1.3, 0).
            foreach (MagiaGlb971.Prim p in glb.Prims) if (pick(glb.MatName(p))) { any = true; break; }
            if (!any) return fallback;
            Bounds b = glb.BoundsOf(p => pick(glb.MatName(p)), true);
            return b.center + new Vector3(e.Off[0], e.Off[1], e.Off[2]);
        }

        private static Light AddLight(GameObject go, MagiaGlb971 glb, MagiaBudowle972Rules.Entry e)
        {
            // The light sits at the centre of the glow-kind-2 parts, or 1.6 m up when there are
            // none. Range comes from the kind and colour from the set. Intensity is fixed and
            // shadows are off.
            Vector3 at = CenterOf(glb, e, n => MagiaBudowle972Mats.GlowKind(n) == 2, new Vector3(0f, 1.6f, 0f));
            GameObject lo = new GameObject("MR972_Swiatlo");
            lo.transform.SetParent(go.transform, false);
            lo.transform.localPosition = at;
            Light l = lo.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = MagiaBudowle972Rules.Range(e.Kind);
            float[] c = MagiaBudowle972Rules.LightColor(e.Set);
            l.color = new Color(c[0], c[1], c[2]);
            l.intensity = 1.5f;
            l.shadows = LightShadows.None;
            return l;
        }

        // Latarnia grafitowa: światło w środku kryształu i niebieska emisja kryształu.
        private static Light SeatGrafitLanternLight4146(GameObject go, Light light)
        {
            if (go == null) return light;
            Renderer crystal = null;
            // The first non-particle renderer whose object name contains "Crystal_", ignoring
            // case, marks where the lantern's light goes.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                if ((r.gameObject.name ?? "").IndexOf("Crystal_", StringComparison.OrdinalIgnoreCase) >= 0)
                { crystal = r; break; }
            }
            Vector3 at = new Vector3(0f, 1.6f, 0f);
            if (crystal != null)
            {
                Bounds b = crystal.bounds;
                // Renderer bounds are in world space, so the centre is converted back into
                // root-local coordinates before it becomes the light's local position.
                at = go.transform.InverseTransformPoint(b.center);
            }
            // When BuildOne produced no light, one is created here. Either way the light gets
            // range 8, the Grafit set colour, intensity 1.5 and no shadows.
            if (light == null)
            {
                GameObject lo = new GameObject("MR4146_Swiatlo");
                lo.transform.SetParent(go.transform, false);
                light = lo.AddComponent<Light>();
            }
            light.transform.localPosition = at;
            light.type = LightType.Point;
            light.range = 8f;
            float[] sfc = MagiaBudowle972Rules.LightColor(MagiaBudowle972Rules.Set.Grafit);
            light.color = new Color(sfc[0], sfc[1], sfc[2]);
            light.intensity = 1.5f;
            light.shadows = LightShadows.None;
            light.enabled = true;
            if (crystal != null)
            {
                // The crystal's current material gets a blue emission colour on both property
                // names the shader may use, and the crystal renderer is enabled.
                Material m = crystal.sharedMaterial;
                if (m != null)
                {
                    if (m.HasProperty("_EmissionColor"))
                    {
                        m.SetColor("_EmissionColor", new Color(0.42f, 0.72f, 1f, 1f));
                        m.EnableKeyword("_EMISSION");
                    }
                    if (m.HasProperty("_Emission")) m.SetColor("_Emission", new Color(0.42f, 0.72f, 1f, 1f));
                    crystal.sharedMaterial = m;
                    crystal.enabled = true;
                }
            }
            try
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Latarnia 4146: GrafitLatarnia swiatlo zasieg=" + light.range.ToString("0.0") +
                    " sila=" + light.intensity.ToString("0.00") + " przy=" + at.ToString("F2") + " krysztal=" + (crystal != null ? crystal.gameObject.name : "brak"));
            }
            catch (Exception e) { MagiaLog.Site("GrafitLatarnia4146", e); }
            return light;
        }

        // ================== kapliczki ==================

        private static void WireShrine(GameObject go, MagiaGlb971 glb, MagiaBudowle972Rules.Entry e)
        {
            Piece piece = go.GetComponent<Piece>();
            // Shrines are always removable. WearNTear is added when the donor clone lacked it.
            if (piece != null) piece.m_canBeRemoved = true;
            WearNTear w = go.GetComponent<WearNTear>();
            if (w == null) w = go.AddComponent<WearNTear>();
            int cols = 0, hard = 0;
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
            {
                if (c == null) continue;
                cols++; if (!c.isTrigger) hard++;
                // Colliders on layer 0 are moved to the root's layer. Total and solid counts go
                // only to the log.
                if (c.gameObject.layer == 0) c.gameObject.layer = go.layer;
            }
            try { MagiaRunicznaPlugin.Log?.LogInfo("Kapliczka 4135: rozbiorka " + e.Key + " zdejmowanie=" + (piece != null && piece.m_canBeRemoved ? "tak" : "nie") + " zuzycie=" + (w != null ? "tak" : "nie") + " zderzacze=" + cols + " twarde=" + hard); }
            catch (Exception ex) { MagiaLog.Site("Kapliczka4135.Rozbiorka", ex); }
            MagiaKapliczka972 ka = go.AddComponent<MagiaKapliczka972>();
            ka.Element = e.Element;
            // Element 0 gets a heat zone at the centre of the Coal parts, plus fire visuals when
            // graphics are on. Element 1 gets flat mist, and element 2 a cloud ring around the
            // IskraBurzy parts. Element 3 gets only MagiaKapliczka972.
            switch (e.Element)
            {
                case 0:     // ciepły krąg
                    Vector3 at = CenterOf(glb, e, n => n == "Coal", new Vector3(0f, 1.6f, 0f));
                    AddHeat(go, at);
                    if (s_gfx) AddFireFx(go, at);
                    break;
                case 1:     // tajemnicza mgła
                    if (s_gfx) AddMist(go, new Vector3(0f, 1.18f, 0f), new Color(0.78f, 0.9f, 1f, 0.22f), 1f, false);
                    break;
                case 2:     // chmury wokół iskry burzy
                    if (s_gfx) AddMist(go, CenterOf(glb, e, n => n == "IskraBurzy", new Vector3(0f, 1.66f, 0f)), new Color(0.92f, 0.95f, 1f, 0.3f), 1.05f, true);
                    break;
            }
        }

        private static void AddHeat(GameObject go, Vector3 at)
        {
            // The zone takes the layer of fire_pit's heat EffectArea when one exists, otherwise
            // the "effect" layer. NameToLayer returns -1 for an unknown name, so the layer is then
            // left unchanged.
            int layer = LayerMask.NameToLayer("effect");
            try
            {
                GameObject fire = PrefabManager.Instance.GetPrefab("fire_pit");
                if (fire != null)
                    foreach (EffectArea eaw in fire.GetComponentsInChildren<EffectArea>(true))
                        if (eaw != null && (eaw.m_type & EffectArea.Type.Heat) != 0) { layer = eaw.gameObject.layer; break; }
            }
            catch (Exception e) { MagiaLog.Site("Budowle972.HeatLayer", e); }
            GameObject zone = new GameObject("MR972_Cieplo");
            // The zone stays inactive while its trigger sphere and EffectArea are added and
            // configured. Their Awake then runs only on activation, when the type already includes
            // Heat and Fire.
            zone.SetActive(false);
            zone.transform.SetParent(go.transform, false);
            zone.transform.localPosition = at;
            if (layer >= 0) zone.layer = layer;
            SphereCollider sc = zone.AddComponent<SphereCollider>();
            // A 3.5 m trigger sphere defines the reach of the heat.
            sc.isTrigger = true; sc.radius = 3.5f;
            EffectArea ea = zone.AddComponent<EffectArea>();
            ea.m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
            zone.SetActive(true);
        }

        private static void AddFireFx(GameObject go, Vector3 at)
        {
            try
            {
                GameObject fire = PrefabManager.Instance.GetPrefab("fire_pit");
                Fireplace fp = fire != null ? fire.GetComponent<Fireplace>() : null;
                if (fp == null) return;
                var refs = new List<GameObject>();
                // Copies fire_pit's enabled object and, when it is a different object, its
                // high-quality variant too, so both appear under the shrine.
                if (fp.m_enabledObject != null) refs.Add(fp.m_enabledObject);
                if (fp.m_enabledObjectHigh != null && fp.m_enabledObjectHigh != fp.m_enabledObject) refs.Add(fp.m_enabledObjectHigh);
                foreach (GameObject r in refs)
                {
                    GameObject z = UnityEngine.Object.Instantiate(r, go.transform, false);
                    z.name = "MR972_Ogien_" + r.name;
                    z.transform.localPosition = at;
                    z.transform.localRotation = Quaternion.identity;
                    // Effect areas, area-of-effect components and colliders are stripped from each
                    // copy, so only visuals remain; heat comes from AddHeat alone.
                    foreach (EffectArea eaw in z.GetComponentsInChildren<EffectArea>(true)) UnityEngine.Object.DestroyImmediate(eaw, true);
                    foreach (Aoe aoe in z.GetComponentsInChildren<Aoe>(true)) UnityEngine.Object.DestroyImmediate(aoe, true);
                    foreach (Collider c in z.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c, true);
                    z.SetActive(true);
                }
            }
            catch (Exception e) { MagiaLog.Site("Budowle972.FireFx", e); }
        }

        private static void AddMist(GameObject go, Vector3 at, Color col, float radius, bool swirl)
        {
            if (s_smoke == null) return;
            try
            {
                GameObject g = new GameObject(swirl ? "MR972_Chmury" : "MR972_Mgla");
                g.transform.SetParent(go.transform, false);
                g.transform.localPosition = at;
                g.transform.localRotation = swirl ? Quaternion.identity : Quaternion.Euler(-90f, 0f, 0f);   // mgła płasko nad blatem
                ParticleSystem ps = g.AddComponent<ParticleSystem>();
                // The new system is stopped and cleared before its modules are set, then started
                // with Play at the end.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                // Mist (swirl false) lives 4.5 s, rises slowly with slight negative gravity and
                // caps at 30 particles. Clouds live 5 s with zero speed and cap at 40. Both
                // simulate in local space.
                main.loop = true; main.playOnAwake = true;
                main.startLifetime = swirl ? 5f : 4.5f;
                main.startSpeed = swirl ? 0f : 0.06f;
                main.startSize = new ParticleSystem.MinMaxCurve(swirl ? 0.45f : 0.8f, swirl ? 0.9f : 1.5f);
                main.startColor = col;
                main.maxParticles = swirl ? 40 : 30;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;     // chmury krążą razem z kapliczką
                main.gravityModifier = swirl ? 0f : -0.01f;                     // mgła lekko się unosi
                var emission = ps.emission; emission.rateOverTime = swirl ? 7f : 6f;
                var shape = ps.shape;
                // A radius thickness of 1 emits across the whole disc. With 0.25, clouds emit only
                // from the outer quarter of the radius, forming a ring.
                shape.shapeType = ParticleSystemShapeType.Circle; shape.radius = radius;
                shape.radiusThickness = swirl ? 0.25f : 1f;             // pierścień chmur / cała płyta mgły
                if (swirl)
                {
                    var vel = ps.velocityOverLifetime;                  // miękkie krążenie, żadnego unoszenia
                    vel.enabled = true;
                    vel.space = ParticleSystemSimulationSpace.Local;
                    // Clouds get only orbital motion about local Z; linear velocity on all axes is
                    // zero.
                    vel.orbitalZ = new ParticleSystem.MinMaxCurve(0.9f);
                    vel.x = new ParticleSystem.MinMaxCurve(0f);
                    vel.y = new ParticleSystem.MinMaxCurve(0f);
                    vel.z = new ParticleSystem.MinMaxCurve(0f);
                }
                var co = ps.colorOverLifetime;                          // powolne zanikanie bez rozmycia koloru
                co.enabled = true;
                Gradient grad = new Gradient();
                // Alpha ramps from 0 to full by 30% of lifetime, holds until 70%, then fades to 0,
                // while the colour stays white.
                grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
                co.color = new ParticleSystem.MinMaxGradient(grad);
                Renderer r = g.GetComponent<ParticleSystemRenderer>();
                r.sharedMaterial = s_smoke;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                ps.Play(true);
            }
            catch (Exception e) { MagiaLog.Site("Budowle972.Mist", e); }
        }

        // ================== materiały ==================

        private static Material FromPrefab(string[] names)
        {
            // Names are tried in order, and within each prefab the mesh renderers. The first
            // material that passes all checks wins and is returned through NoRipple. It needs a
            // main texture and a piece shader, must not be skipped by name and its shader must not
            // be banned. An exception on one prefab moves on to the next name.
            foreach (string n in names)
            {
                try
                {
                    GameObject go = PrefabManager.Instance.GetPrefab(n);
                    if (go == null) continue;
                    foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        Material m = r != null ? r.sharedMaterial : null;
                        if (m == null || m.mainTexture == null) continue;
                        if (!MagiaWyglad981Rules.IsPieceShader(m.shader != null ? m.shader.name : null)) continue;
                        if (MagiaBudowle938Rules.SkipMaterial(m.name)) continue;
                        if (MagiaMaterialyGryRules.Banned(m.shader.name)) continue;
                        return MagiaWyglad979.NoRipple(m);
                    }
                }
                catch (Exception e) { MagiaLog.Site("Budowle972.FromPrefab " + n, e); }
            }
            return null;
        }

        private static string[] SurfaceSrc(string mn)
        {
            // Surface kind 1 maps to stone floor, 2 to dark wood and 3 to wood wall. Every other
            // kind, including 0, maps to stone wall.
            int sk = MagiaBudowle972Mats.SurfaceKind(mn);
            if (sk == 1) return MagiaBudowle972Rules.StoneFloorSrc;
            if (sk == 2) return MagiaBudowle972Rules.DarkWoodSrc;
            if (sk == 3) return MagiaBudowle972Rules.WoodWallSrc;
            return MagiaBudowle972Rules.StoneWallSrc;
        }

        private static Material NewBase(string name)
        {
            // Source order: the cached woodwall material, then the first usable wood wall, then
            // stone wall. With none, the warning is logged once per key and null is returned.
            Material src = s_pieceBase ?? FromPrefab(MagiaBudowle972Rules.WoodWallSrc) ?? FromPrefab(MagiaBudowle972Rules.StoneWallSrc);
            if (src == null)
            {
                MagiaLog.Once("budowle972.nobase", "Budowle 972: brak materiału z gry dla " + name, LogLevel.Warning);
                return null;
            }
            Material m;
            try { m = new Material(src); } catch (Exception e) { MagiaLog.Site("Budowle972.NewBase", e); return null; }
            m.name = name;
            // The copy keeps only the base texture. Normal, metallic and emission maps are
            // cleared, emission is black and the tint is white, and the ripple and calm helpers
            // run last.
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            m.DisableKeyword("_NORMALMAP");
            if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", null);
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            MagiaPieceRipple937.Zero(m);
            MagiaWyglad954.Calm(m);
            return m;
        }

        // Shader nadaje się na lód: istnieje, nie jest błędny, nie jest sprite'em ani śniegiem.
        private static bool IceShaderOk(Shader sh)
        {
            // Rejects null, unnamed and internal-error shaders, plus any name containing
            // Sprites/Default or Snow.
            if (sh == null) return false;
            string n = sh.name ?? "";
            if (n.Length == 0 || n == "Hidden/InternalErrorShader") return false;
            if (n.IndexOf("Sprites/Default", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (n.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }

        private static Material IceCrystal(string mn)
        {
            Shader sh = null;
            bool transparent = false;
            // Shader search order: opaque Legacy Specular, then the three transparent legacy
            // shaders, then the first acceptable shader on crystal_window, then opaque Legacy
            // VertexLit. The crystal_window shader counts as transparent when its name contains
            // "Transparent". With nothing found, null is returned.
            Shader want = Shader.Find("Legacy Shaders/Specular");
            if (IceShaderOk(want)) { sh = want; transparent = false; }
            if (sh == null)
            {
                string[] names = {
                    "Legacy Shaders/Transparent/Specular",
                    "Legacy Shaders/Transparent/VertexLit",
                    "Legacy Shaders/Transparent/Diffuse",
                };
                foreach (string sn in names)
                {
                    Shader s = Shader.Find(sn);
                    if (IceShaderOk(s)) { sh = s; transparent = true; break; }
                }
            }
            if (sh == null)
            {
                GameObject win = null;
                try { if (PrefabManager.Instance != null) win = PrefabManager.Instance.GetPrefab("crystal_window"); }
                catch (Exception e) { MagiaLog.Site("Kapliczka4134.Okno", e); }
                if (win != null)
                    foreach (Renderer r in win.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r == null || r.sharedMaterial == null) continue;
                        if (IceShaderOk(r.sharedMaterial.shader))
                        {
                            sh = r.sharedMaterial.shader;
                            transparent = (sh.name ?? "").IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) >= 0;
                            break;
                        }
                    }
            }
            if (sh == null)
            {
                Shader vl = Shader.Find("Legacy Shaders/VertexLit");
                if (IceShaderOk(vl)) { sh = vl; transparent = false; }
            }
            if (sh == null)
            {
                try { MagiaRunicznaPlugin.Log?.LogWarning("Kapliczka 4137: brak shadera lodu, kod z 0.41.34"); }
                catch (Exception e) { MagiaLog.Site("Kapliczka4137.Brak", e); }
                return null;
            }
            Material m = new Material(sh) { name = "MR4134_lod_" + mn };
            // Transparent ice uses 0.55 alpha and opaque ice full alpha. Specular colour,
            // shininess and a faint emission are set only where the shader has those properties.
            Color ice = transparent ? new Color(0.62f, 0.82f, 0.95f, 0.55f) : new Color(0.62f, 0.82f, 0.95f, 1f);
            if (m.HasProperty("_Color")) m.SetColor("_Color", ice);
            if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(0.8f, 0.9f, 1f, 0.45f));
            if (m.HasProperty("_Shininess")) m.SetFloat("_Shininess", 0.35f);
            if (m.HasProperty("_EmissionColor"))
            {
                m.SetColor("_EmissionColor", new Color(0.04f, 0.07f, 0.1f, 1f));
                m.EnableKeyword("_EMISSION");
            }
            // Transparent ice stops writing depth and moves to the transparent render queue.
            if (transparent)
            {
                if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
                m.renderQueue = (int)RenderQueue.Transparent;
            }
            try { MagiaRunicznaPlugin.Log?.LogInfo("Kapliczka 4137: lod jak w 0.41.34 " + mn + " shader=" + sh.name + " przezroczysty=" + (transparent ? "tak" : "nie")); }
            catch (Exception e) { MagiaLog.Site("Kapliczka4137", e); }
            return m;
        }

        // Podłoga cienia: UV z X,Z w metrach co „tile”, więc ma tę samą miarę co kamienna podłoga.
        private static void FloorUv4167(Mesh mesh, float tile)
        {
            try
            {
                Vector3[] pts = mesh.vertices;
                Vector2[] uv = new Vector2[pts.Length];
                // UVs come straight from X and Z divided by tile. With tile 1.5, a vertex at x =
                // 3, z = 0.75 gets UV (2, 0.5), whatever its height.
                for (int i = 0; i < pts.Length; i++) uv[i] = new Vector2(pts[i].x / tile, pts[i].z / tile);
                mesh.uv = uv;
            }
            catch (Exception e) { MagiaLog.Site("Budowle972.FloorUv", e); }
        }

        // Kamień z gry przyciemniony do tonu grafitu.
        private static Material DimGrafitStone(Material src, string name)
        {
            if (src == null) return null;
            // Tints at 0.62 grey, with blue at 0.6076 so the tone leans very slightly warm.
            const float d = 0.62f;
            return Tinted(src, "MR994_" + name, new Color(d, d, d * 0.98f, 1f));
        }

        private static Material Tinted(Material src, string name, Color tint)
        {
            if (src == null) return null;
            // Always makes a new material copy, so the source material keeps its tint.
            Material m = new Material(src) { name = name };
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            MagiaWyglad954.Calm(m);
            return m;
        }

        private static Color SafeEmit(string mn, MagiaGlb971.Mat gm, int gk)
        {
            // Glow kind 1 gets a fixed low emission. Other kinds take the glb emission converted
            // to gamma space and scaled down so the largest RGB channel is at most 0.4 (kind 2) or
            // 0.22. For example, (0.8, 0.4, 0.2) with kind 2 becomes (0.4, 0.2, 0.1); the multiply
            // scales alpha too.
            if (gk == 1) return new Color(0.1f, 0.17f, 0.32f);      // runy: bez HDR, wszędzie jednakowo
            Color e = gm != null ? gm.Emit.gamma : Color.black;
            float cap = gk == 2 ? 0.4f : 0.22f;     // lodowe serce ciutkę żywsze
            float mx = e.maxColorComponent;
            if (mx > cap) e *= cap / mx;
            return e;
        }

        private static Material WindowGlass(string mn)
        {
            // szkło kryształu z gry, inaczej własne szkło lampy
            Material src = null;
            try { src = MagiaShader949.CrystalSource(); } catch (Exception e) { MagiaLog.Site("Budowle972.Szyba", e); }
            // A copy of the crystal source material is preferred. Otherwise a new lamp glass with
            // the same light blue, 0.28 alpha colour is made.
            Material m = src != null ? new Material(src) { name = "MR4129_szyba_" + mn } : MagiaShader949.NewLampGlass959(new Color(0.85f, 0.92f, 0.96f, 0.28f), "szyba_" + mn);
            if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.85f, 0.92f, 0.96f, 0.28f));
            // Mode 3 plus alpha blending, depth writes off, the matching keywords and the
            // transparent queue set up standard-shader style transparency wherever those
            // properties exist.
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 3f);
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON");
            m.EnableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = (int)RenderQueue.Transparent;
            return m;
        }

        // Szyba okna: siatka szkła przesuwana do środka otworu.
        private static void SeatWindow(Renderer r, Mesh mesh, string mn)
        {
            if (r == null || mesh == null) return;
            // Only renderers whose material name contains Pane, Glass, Szyba or Window, ignoring
            // case, are moved.
            if (!(mn != null && (mn.IndexOf("Pane", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 mn.IndexOf("Glass", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 mn.IndexOf("Szyba", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 mn.IndexOf("Window", StringComparison.OrdinalIgnoreCase) >= 0))) return;
            Bounds b = mesh.bounds;
            // The shift moves the mesh bounds centre to (0, 1, 0) in parent space when the
            // renderer starts at the origin. Shifts of 0.25 m or less are ignored: a centre at (0,
            // 1.1, 0.05) stays, while one at (0, 0.5, 0) moves up 0.5 m.
            Vector3 shift = new Vector3(0f, 1f, 0f) - b.center;     // środek okna idzie do środka otworu (1 m)
            if (shift.magnitude > 0.25f) r.transform.localPosition += shift;
            if (!s_paneLogged)
            {
                s_paneLogged = true;
                Material m = r.sharedMaterial;
                try
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Okno 4129: " + mn + " wierzcholki=" + mesh.vertexCount + " srodek=" + b.center.ToString("F2") +
                        " rozmiar=" + b.size.ToString("F2") + " pozycja=" + r.transform.localPosition.ToString("F2") +
                        " shader=" + (m != null && m.shader != null ? m.shader.name : "brak") + " kolejka=" + (m != null ? m.renderQueue.ToString() : "-"));
                }
                catch (Exception e) { MagiaLog.Site("Okno4129", e); }
            }
        }
        private static Material MicaGlass()      // bez szkła otwór zostaje pusty
        {
            // Returns the crystal wall material for "mica" or null, logging that the pane stays
            // hidden when it is null.
            Material src = MagiaShader949.CrystalWall4138("mica");
            if (src == null)
            {
                try { MagiaRunicznaPlugin.Log?.LogInfo("Okno 4141: szyba Jotuna ukryta, otwor pusty"); }
                catch (Exception e) { MagiaLog.Site("Okno4141", e); }
            }
            return src;
        }

        // Szyba latarni grafitowej i fioletowej: szkło kryształu.
        private static void SeatCrystalPane4138(Renderer r, string key, string mn)
        {
            if (r == null) return;
            // The glass request goes to MagiaShader949.WantGlass under a name made of entry key
            // and material name. The log records whether the renderer is enabled at that point.
            MagiaShader949.WantGlass(r, key + "_" + mn);
            try
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Latarnia 4144: " + key + " szyba=" + mn + " " + (r.enabled ? "przezroczysta albo poczeka" : "ukryta do czasu sceny"));
            }
            catch (Exception e) { MagiaLog.Site("Latarnia4144", e); }
        }

        // Kryształ latarni grafitowej: jedna podsiatka i jeden materiał z kolorem i emisją z glb.
        private static void SeatGrafitLanternCrystal4144(Renderer r, string mn, MagiaGlb971.Mat gm)
        {
            if (r == null) return;
            // scalenie podsiatek w jedną
            MeshFilter mf = r.GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            // All submesh triangle lists are merged into submesh 0, so the single material
            // assigned below covers every triangle.
            if (mesh != null && mesh.subMeshCount > 1)
            {
                System.Collections.Generic.List<int> all = new System.Collections.Generic.List<int>();
                int combined = mesh.subMeshCount;
                for (int i = 0; i < combined; i++) all.AddRange(mesh.GetTriangles(i));
                mesh.subMeshCount = 1;
                mesh.SetTriangles(all.ToArray(), 0, true);
            }

            // Material order: a fresh NewBase, else a copy of the current material unless its
            // shader is the internal error shader or a Standard shader. With neither, the renderer
            // is left unchanged.
            Material m = NewBase("MR4144_grafit_" + mn);
            if (m == null && r.sharedMaterial != null && r.sharedMaterial.shader != null)
            {
                string sn = r.sharedMaterial.shader.name ?? "";
                if (sn.IndexOf("Hidden/InternalErrorShader", StringComparison.Ordinal) < 0 &&
                    sn.IndexOf("Standard", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    try { m = new Material(r.sharedMaterial) { name = "MR4144_grafit_" + mn }; }
                    catch (Exception e) { MagiaLog.Site("GrafitLatarnia4144.Kopia", e); }
                }
            }
            if (m == null)
            {
                try { MagiaRunicznaPlugin.Log?.LogInfo("Latarnia 4144: GrafitLatarnia krysztal bez materialu " + mn); }
                catch (Exception e) { MagiaLog.Site("GrafitLatarnia4144.Brak", e); }
                return;
            }

            Color tint = new Color(0.436f, 0.676f, 0.9f, 1f);
            Color emit = new Color(0.42f, 0.72f, 1f, 1f);
            // The glb base colour always replaces the default tint. The glb emission replaces the
            // default only when its RGB sum exceeds 0.01.
            if (gm != null)
            {
                tint = gm.Base;
                if (gm.Emit.r + gm.Emit.g + gm.Emit.b > 0.01f) emit = gm.Emit;
            }
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            if (m.HasProperty("_EmissionColor"))
            {
                m.SetColor("_EmissionColor", emit);
                m.EnableKeyword("_EMISSION");
            }
            // Exactly one material, matching the single submesh left after the merge, and the
            // renderer is switched on.
            r.sharedMaterials = new Material[] { m };
            r.enabled = true;
            try
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Latarnia 4144: GrafitLatarnia krysztal jeden material " + mn +
                    " shader=" + (m.shader != null ? m.shader.name : "brak") + " sub=" + (mesh != null ? mesh.subMeshCount.ToString() : "?"));
            }
            catch (Exception e) { MagiaLog.Site("GrafitLatarnia4144", e); }
        }

        // Kinkiet fioletowy: kryształ i płomień dostają fioletowy kolor i poświatę.
        private static void FioletCrystal4135(Renderer r, string mn)
        {
            if (r == null || r.sharedMaterial == null) return;
            // Works on a copy of the current material, so only this renderer turns violet, with a
            // violet emission where the shader supports it.
            Material m = new Material(r.sharedMaterial) { name = "MR4136_fiolet_" + mn };
            Color fiol = new Color(0.45f, 0.18f, 0.72f, 1f);
            if (m.HasProperty("_Color")) m.SetColor("_Color", fiol);
            if (m.HasProperty("_EmissionColor"))
            {
                m.SetColor("_EmissionColor", new Color(0.35f, 0.08f, 0.55f, 1f));
                m.EnableKeyword("_EMISSION");
            }
            r.sharedMaterial = m;
            try { MagiaRunicznaPlugin.Log?.LogInfo("Kinkiet 4136: " + mn + " shader=" + (m.shader != null ? m.shader.name : "brak") + " poswiata=fiolet"); }
            catch (Exception e) { MagiaLog.Site("Kinkiet4136", e); }
        }

        // Szyba z miki: szkło kryształu i wyśrodkowanie siatki w otworze.
        private static void SeatMica(Renderer r, Mesh mesh, string mn)
        {
            if (r == null || mesh == null) return;
            MagiaShader949.WantGlass(r, "mica");
            // Uses the same rule as SeatWindow: the pane moves to 1 m height only when the needed
            // shift exceeds 0.25 m.
            Bounds b = mesh.bounds;
            Vector3 shift = new Vector3(0f, 1f, 0f) - b.center;     // środek szyby idzie na 1 m
            if (shift.magnitude > 0.25f) r.transform.localPosition += shift;
            if (s_micaLogged) return;
            s_micaLogged = true;
            try
            {
                Material m = r.sharedMaterial;
                MagiaRunicznaPlugin.Log?.LogInfo("Okno 4144: " + mn + " sciana krysztalu wierzcholki=" + mesh.vertexCount + " srodek=" + b.center.ToString("F2") +
                    " rozmiar=" + b.size.ToString("F2") + " pozycja=" + r.transform.localPosition.ToString("F2") +
                    " shader=" + (m != null && m.shader != null ? m.shader.name : "brak") + " kolejka=" + (m != null ? m.renderQueue.ToString() : "?") +
                    " wlaczony=" + (r.enabled ? "tak" : "nie"));
            }
            catch (Exception e) { MagiaLog.Site("Okno4130", e); }
        }

        // Grafitowy kinkiet/żyrandol: ciemny metal z gry i kremowe świece.
        private static void DarkGrafitLight(GameObject model)
        {
            if (model == null) return;
            if (s_grafitMetal == null)
            {
                Material src = null;
                // Donors are tried in order. A candidate whose shader name contains Snow or
                // StaticRock is discarded and the next one tried. When none qualifies,
                // s_grafitMetal stays null and is retried on the next call.
                foreach (string donor in new[] { "piece_dvergr_metal_wall_2x2", "iron_floor_2x2", "blackmarble_2x2x2" })
                {
                    try { src = MagiaWyglad979.NoRipple(MagiaWyglad981.PieceMat(donor)); }
                    catch (Exception e) { MagiaLog.Site("Grafit4130.Daw", e); }
                    if (src != null && src.shader != null &&
                        src.shader.name.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) < 0 &&
                        src.shader.name.IndexOf("StaticRock", StringComparison.OrdinalIgnoreCase) < 0) break;
                    src = null;
                }
                if (src != null)
                {
                    Material m = new Material(src) { name = "MR4130_grafit_metal" };
                    try
                    {
                        MagiaPieceRipple937.Zero(m);
                        MagiaWyglad954.Calm(m);
                    }
                    catch (Exception e) { MagiaLog.Site("Grafit4130.Spokoj", e); }
                    if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.22f, 0.21f, 0.23f, 1f));
                    if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", Color.black); m.DisableKeyword("_EMISSION"); }
                    s_grafitMetal = m;
                }
            }
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                string nm = r.gameObject.name ?? "";
                // Only renderers whose object name contains Candle or IronDark change. A name with
                // both is treated as a candle.
                bool candle = nm.IndexOf("Candle", StringComparison.Ordinal) >= 0;
                bool metalDark = nm.IndexOf("IronDark", StringComparison.Ordinal) >= 0;
                if (!metalDark && !candle) continue;
                // IronDark renderers get their own copy of the cached metal, so later edits stay
                // per renderer.
                if (metalDark && s_grafitMetal != null) r.sharedMaterial = new Material(s_grafitMetal) { name = "MR4130_" + nm };
                // świeca: kremowy kolor materiału i wierzchołków
                Material m = r.sharedMaterial;
                if (candle && m != null)
                {
                    m = new Material(m) { name = "MR4131_" + nm };
                    Color cream = new Color(0.85f, 0.78f, 0.62f, 1f);
                    if (m.HasProperty("_Color")) m.SetColor("_Color", cream);
                    MeshFilter cf = r.GetComponent<MeshFilter>();
                    if (cf != null && cf.sharedMesh != null)
                    {
                        // Candles get a copied mesh with every vertex colour set to cream and a
                        // copied material with the same tint, leaving the shared source mesh and
                        // material unchanged.
                        Mesh cm = UnityEngine.Object.Instantiate(cf.sharedMesh);
                        Color[] cols = new Color[cm.vertexCount];
                        for (int i = 0; i < cols.Length; i++) cols[i] = cream;
                        cm.colors = cols;
                        cf.sharedMesh = cm;
                    }
                    r.sharedMaterial = m;
                }
                else if (metalDark)
                {
                    // ciemny metal bez emisji
                    if (m != null && m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.22f, 0.21f, 0.23f, 1f));
                    // IronDark renderers are forced to the dark grey with no emission. When no
                    // cached metal exists, this edits the renderer's current material directly.
                    if (m != null && m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", Color.black); m.DisableKeyword("_EMISSION"); }
                }
                Color baseColor = m != null && m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
                Color emit = m != null && m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor") : Color.black;
                try
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Grafit 4130: " + nm + " material=" + (m != null ? m.name : "brak") +
                        " shader=" + (m != null && m.shader != null ? m.shader.name : "brak") + " kolor=" + baseColor.r.ToString("0.00") + "," +
                        baseColor.g.ToString("0.00") + "," + baseColor.b.ToString("0.00") + " emisja=" + emit.r.ToString("0.00") + "," +
                        emit.g.ToString("0.00") + "," + emit.b.ToString("0.00") + " tekstura=" + (m != null && m.mainTexture != null ? m.mainTexture.name : "brak"));
                }
                catch (Exception e) { MagiaLog.Site("Grafit4130", e); }
            }
        }

        // Materiał z gry dla nazwy materiału glb, zapamiętany według rodziny i nazwy.
        private static Material Mat(string mn, MagiaGlb971.Mat gm)
        {
            // The Flat family keys only by name, and other families prefix the enum name. A hit,
            // even a stored null, returns at once.
            string key = MagiaBudowle972Mats.Family(mn) == MagiaBudowle972Mats.Fam.Flat ? "flat_" + mn : MagiaBudowle972Mats.Family(mn) + "_" + mn;
            Material cached;
            if (s_mat.TryGetValue(key, out cached)) return cached;
            Material m = null;
            try
            {
                // CarvingShadow starts from the stone floor tinted to 0.85, unless the family
                // switch below assigns a different material.
                if (MagiaBudowle972Mats.Clean(mn) == "CarvingShadow")
                {
                    Material floor = FromPrefab(MagiaBudowle972Rules.StoneFloorSrc);
                    const float h = 0.85f;
                    m = floor == null ? null : Tinted(floor, "MR4167_" + mn, new Color(h, h, h * 0.98f, 1f));
                }
                switch (MagiaBudowle972Mats.Family(mn))
                {
                    case MagiaBudowle972Mats.Fam.GrafitStone:
                        Material grafitBase = FromPrefab(MagiaPalisada971Rules.GrafitStoneSrc);
                        float[] tint = MagiaBudowle972Mats.StoneTint(mn);
                        m = tint == null ? grafitBase : Tinted(grafitBase, "MR972_" + mn, new Color(tint[0], tint[1], tint[2], 1f));
                        break;
                    case MagiaBudowle972Mats.Fam.GrafitVein:
                        m = FromPrefab(MagiaPalisada971Rules.GrafitVeinSrc);
                        break;
                    case MagiaBudowle972Mats.Fam.FioletGrain:
                        m = FromPrefab(MagiaPalisada971Rules.FioletGrainSrc);
                        break;
                    case MagiaBudowle972Mats.Fam.FioletBark:
                        m = FromPrefab(MagiaPalisada971Rules.FioletBarkSrc);
                        break;
                    case MagiaBudowle972Mats.Fam.JotunWood:
                        m = MagiaTeczoweMat960.Wood(s_pieceBase);
                        break;
                    case MagiaBudowle972Mats.Fam.Rune:
                        m = NewBase("MR972_RuneSilver");
                        if (m != null)
                        {
                            Texture2D tex = null;
                            try
                            {
                                tex = MagiaPillar.LoadTexture("MagiaRuniczna.Palisada971.rune_band.png", false, true, false);
                                if (tex != null) tex.wrapMode = TextureWrapMode.Repeat;
                            }
                            catch (Exception e) { MagiaLog.Site("Budowle972.RuneTex", e); }
                            if (tex != null)
                            {
                                m.mainTexture = tex;
                                if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", tex);
                                if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", new Color(0.1f, 0.17f, 0.32f)); m.EnableKeyword("_EMISSION"); }
                            }
                            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.5f);
                        }
                        break;
                }
                // Names Ice, Frost and LodoweSerce that are still without a material try the ice
                // shader chain.
                if (m == null && (mn == "Ice" || mn == "Frost" || mn == "LodoweSerce")) m = IceCrystal(mn);
                if (m == null)
                {
                    // The last fallback is the game surface picked by SurfaceSrc. Surface kinds 0
                    // and 1 (stone wall and stone floor) are dimmed to graphite, and a missing
                    // result is warned about once per name.
                    m = FromPrefab(SurfaceSrc(mn));
                    if (m != null && MagiaBudowle972Mats.SurfaceKind(mn) <= 1) m = DimGrafitStone(m, mn);
                    if (m == null) MagiaLog.Once("budowle972.mat." + mn, "Budowle 972: brak materiału z gry dla " + mn, LogLevel.Warning);
                }
            }
            catch (Exception e) { MagiaLog.Site("Budowle972.Mat " + mn, e); }
            {
                // This block runs after the try, even after an exception. A cleaned name starting
                // with Pane_ or containing Glass or Szyba always ends up as window glass, whatever
                // was chosen above.
                string cname = MagiaBudowle972Mats.Clean(mn);
                if (cname.StartsWith("Pane_", StringComparison.Ordinal) ||
                    cname.IndexOf("Glass", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    cname.IndexOf("Szyba", StringComparison.OrdinalIgnoreCase) >= 0)
                    m = WindowGlass(mn);
            }
            s_mat[key] = m;
            return m;
        }

        // Trójkamień: srebrne runy i grafitowy kamień z gry.
        private static Material s_trojRune, s_trojStone;
        private static Material MatTrojkamien4163(string mn, MagiaGlb971.Mat gm)
        {
            // Rune parts (glow kind 1) share one silver rune material with the band texture as
            // main and emission map. A null result is not kept, so it is rebuilt on the next call.
            if (MagiaBudowle972Mats.GlowKind(mn) == 1)
            {
                if (s_trojRune != null) return s_trojRune;
                Material m = NewBase("MR4163_TrojkamienRune");
                if (m != null)
                {
                    Texture2D tex = null;
                    try
                    {
                        tex = MagiaPillar.LoadTexture("MagiaRuniczna.Palisada971.rune_band.png", false, true, false);
                        if (tex != null) tex.wrapMode = TextureWrapMode.Repeat;
                    }
                    catch (Exception e) { MagiaLog.Site("Budowle972.TrojkamienRune", e); }
                    if (tex != null)
                    {
                        m.mainTexture = tex;
                        if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", tex);
                        if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", new Color(0.1f, 0.17f, 0.32f)); m.EnableKeyword("_EMISSION"); }
                    }
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.5f);
                    if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                }
                s_trojRune = m;
                return m;
            }
            // Every non-rune part shares one calmed copy of the graphite stone. When that source
            // is missing, the general Mat path is used for that part.
            if (s_trojStone != null) return s_trojStone;
            Material src = FromPrefab(MagiaPalisada971Rules.GrafitStoneSrc);
            if (src != null)
            {
                Material m = new Material(src) { name = "MR4163_TrojkamienStone" };
                MagiaWyglad954.Calm(m);
                s_trojStone = m;
                return m;
            }
            return Mat(mn, gm);
        }

        /// <summary>
        /// One glowing part as handed to MagiaBudowle972Glow: its renderer, capped emission colour,
        /// glow kind and hue offset.
        /// </summary>
        private struct GlowPart { internal Renderer R; internal Color Emit; internal int Kind; internal float HueOff; }
    }
}
