/*
 * Turns each vanilla building piece listed in MagiaTeczowe960Rules.Pieces into a cloned hammer
 * piece in the "Rune World" category. Each clone is repainted with wood material, given a
 * generated icon, and charged costs taken from the original and adjusted by the shared rules.
 * Build loops over the entries, and BuildOne clones, repaints and registers each one. A failing
 * piece is counted in Missing and named in the summary log, while the rest continue; the counters
 * are static and never reset, so repeated Build calls add up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using TMPro;

namespace MagiaRuniczna {
    static class MagiaTeczoweBudowle960 {
        /// <summary>
        /// Registered counts pieces added to the hammer, Missing counts entries skipped for any
        /// reason, and FallbackCosts counts pieces whose vanilla recipe had no usable items.
        /// </summary>
        internal static int Registered, Missing, FallbackCosts;
        internal static readonly List<string> MissingNames = new List<string>();

        internal static void Build() {
            Material donor = null;
            // The wall's material is passed to the painters; if it cannot be read, null is passed
            // instead.
            try { donor = MagiaWyglad981.PieceMat("woodwall"); } catch (Exception e) { MagiaLog.Site("Teczowe960.DonorMat", e); }
            foreach (MagiaTeczowe960Rules.Entry e in MagiaTeczowe960Rules.Pieces) {
                try { BuildOne(e, donor); }
                catch (Exception ex) { Missing++; MissingNames.Add(e.Vanilla + " (błąd)"); MagiaLog.Site("Teczowe960.Piece " + e.Vanilla, ex); }
            }
            var l = MagiaRunicznaPlugin.Log;
            if (l != null) l.LogInfo("Jotunowe drewno: w młotku " + Registered + "/" + MagiaTeczowe960Rules.Pieces.Length +
                " (zakładka „Rune World”)" + (FallbackCosts > 0 ? ", koszt zapasowy: " + FallbackCosts : "") +
                (Missing > 0 ? ", brak: " + string.Join(", ", MissingNames.ToArray()) : ""));
        }

        static void BuildOne(MagiaTeczowe960Rules.Entry e, Material donor) {
            GameObject src = null;
            try { src = PrefabManager.Instance.GetPrefab(e.Vanilla); } catch (Exception ex) { MagiaLog.Site("Teczowe960.Get " + e.Vanilla, ex); }
            Piece vanilla = src != null ? src.GetComponent<Piece>() : null;
            // A missing vanilla prefab, a failed clone or a clone without a Piece each skip the
            // entry, with a suffix in the name that tells the causes apart.
            if (vanilla == null) { Missing++; MissingNames.Add(e.Vanilla); return; }
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(e.Prefab, e.Vanilla);
            if (clone == null) { Missing++; MissingNames.Add(e.Vanilla + " (kopia)"); return; }
            clone.name = e.Prefab;
            Piece p = clone.GetComponent<Piece>();
            if (p == null) { Missing++; MissingNames.Add(e.Vanilla + " (bez Piece)"); return; }
            // The plank change is applied before painting. Painting is skipped entirely when NoGfx
            // reports true.
            MagiaTeczoweDeski962.Apply(clone, e.Vanilla);
            if (!MagiaTeczoweMat960.NoGfx()) {
                if (MagiaTeczowe960Rules.IsWoodTile(e.Vanilla)) MagiaTeczoweMat960.PaintWoodTile(clone, donor);
                else MagiaTeczoweMat960.PaintWood(clone, donor);
            }
            Sprite fallback = p.m_icon != null ? p.m_icon : vanilla.m_icon;
            // Icon order: one rendered from the recoloured model, then one sampled from the
            // existing icon, then the vanilla icon if the clone has none.
            Sprite icon = MagiaTeczoweIkona988.FromModel(clone, "MR995_" + e.Prefab);
            if (icon == null) icon = MagiaTeczoweIkona988.SampleWood(fallback, "MR995_" + e.Prefab);
            if (icon != null) p.m_icon = icon; else if (p.m_icon == null) p.m_icon = vanilla.m_icon;
            // The crafting station is given by object name; an empty string is used when the
            // vanilla piece needs no station.
            string station = vanilla.m_craftingStation != null ? vanilla.m_craftingStation.gameObject.name : "";
            var cfg = new PieceConfig {
                Name = e.Token,
                Description = "$piece_mr960_desc",
                PieceTable = "Hammer",
                Category = "Rune World",
                CraftingStation = station,
                Requirements = ToConfig(CostsFor(e, vanilla)),
                Enabled = true
            };
            PieceManager.Instance.AddPiece(new CustomPiece(clone, cfg));
            p.m_enabled = true;
            // Placement rules are applied after registration, using the entry's Pl setting.
            MagiaPieceRules.PlaceAnywhere(p, e.Pl);
            Registered++;
        }

        /// <summary>
        /// Copies the vanilla requirements, skipping null entries and entries without an item. If
        /// none are left, 2 of the mod's wood with recovery is used instead, and the list then goes
        /// through PlainsCosts.
        /// </summary>
        static List<MagiaTeczowe960Rules.Req> CostsFor(MagiaTeczowe960Rules.Entry e, Piece vanilla) {
            var outp = new List<MagiaTeczowe960Rules.Req>();
            if (vanilla != null && vanilla.m_resources != null) {
                foreach (Piece.Requirement r in vanilla.m_resources) {
                    if (r == null || r.m_resItem == null) continue;
                    outp.Add(new MagiaTeczowe960Rules.Req {
                        Item = r.m_resItem.gameObject.name, Amount = r.m_amount, Recover = r.m_recover });
                }
            }
            if (outp.Count == 0) {
                FallbackCosts++;
                outp.Add(new MagiaTeczowe960Rules.Req { Item = "MagiaRuniczna_TeczoweDrewno", Amount = 2, Recover = true });
            }
            return MagiaTeczowe960Rules.PlainsCosts(outp);
        }

        static RequirementConfig[] ToConfig(List<MagiaTeczowe960Rules.Req> l) {
            var arr = new RequirementConfig[l.Count];
            // The 0 is the per-level amount, so every requirement keeps only its base amount.
            for (int i = 0; i < l.Count; i++) arr[i] = new RequirementConfig(l[i].Item, l[i].Amount, 0, l[i].Recover);
            return arr;
        }
    }
}
