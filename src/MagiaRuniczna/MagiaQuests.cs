/*
 * Tracks a two-stage quest line for the rune-magic mod. Each quest has a Polish and an English
 * title and hint, plus a Done predicate that checks the local player's inventory, unlocked runes,
 * chronicle records or nearby pieces they built. Tick re-evaluates every quest and caches the
 * results in s_state, which IsDone, DoneCount and Next then read. A "q:"+Id chronicle record keeps
 * a quest done even if its predicate later fails. A newly recorded completion may emit a milestone
 * and then show the next unfinished step on the HUD.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna {
    internal static class MagiaQuests {
        /// <summary>
        /// Searches Stage1 and then Stage2, so the first quest with a matching id wins. Returns the
        /// English or Polish title, or null when the id is unknown or the lookup throws (the
        /// exception is logged).
        /// </summary>
        internal static string TitleOf(string id, bool en) {
            try {
                foreach (Q q in Stage1) if (q != null && q.Id == id) return en ? q.En : q.Pl;
                foreach (Q q in Stage2) if (q != null && q.Id == id) return en ? q.En : q.Pl;
            } catch (Exception e) { MagiaLog.Site("MagiaQuests.TitleOf", e); }
            return null;
        }
        /// <summary>
        /// Done is always run through Safe, so a predicate that throws counts as not done rather
        /// than breaking Tick.
        /// </summary>
        internal sealed class Q { internal string Id, Pl, En, HintPl, HintEn; internal Func<bool> Done; }

        /// <summary>
        /// List order matters: Next returns the first unfinished entry, so this order is the
        /// progression shown to the player. "ksiega" also counts as done once any rune is unlocked,
        /// even without the book in the inventory.
        /// </summary>
        internal static readonly List<Q> Stage1 = new List<Q> {
            new Q { Id = "ksiega", Pl = "Księga run", En = "The Rune Book",
                HintPl = "Wytwórz Księgę run na warsztacie i noś ją przy sobie.",
                HintEn = "Craft the Rune Book at a workbench and carry it.",
                Done = () => Safe(() => MagiaBookAccess.HasBookInInventory(Player.m_localPlayer)) || Unlocked() >= 1 },
            new Q { Id = "runa1", Pl = "Pierwsza runa", En = "The first rune",
                HintPl = "Otwórz Księgę (Tylda) i odblokuj pierwszą runę – każda ma swój koszt w materiałach.",
                HintEn = "Open the Book (Tilde) and unlock your first rune – each has its own material cost.",
                Done = () => Unlocked() >= 1 },
            new Q { Id = "znak", Pl = "Znak ręką", En = "A sign by hand",
                HintPl = "Z Księgą w ręce przytrzymaj Alt i narysuj poznaną runę lewym przyciskiem myszy – rozpoznany znak staje się aktywną runą.",
                HintEn = "With the Book in hand, hold Alt and draw a known rune with the left mouse button – a recognised sign becomes your active rune.",
                Done = () => MagiaChronicle.HasFirstPrefix("d:") },
            new Q { Id = "uzycie", Pl = "Pierwsze zaklęcie", En = "The first spell",
                HintPl = "Rzuć zaklęcie aktywną runą – LPM, a przy wielu runach także E w trakcie ładowania.",
                HintEn = "Cast with your active rune – LMB, and for many runes E while charging.",
                Done = () => MagiaChronicle.HasFirstPrefix("u:") },
            new Q { Id = "trzy", Pl = "Trzy runy", En = "Three runes",
                HintPl = "Poznaj trzy runy. Zajrzyj do zakładki Runy – opis mówi, do czego każda służy.",
                HintEn = "Learn three runes. The Runes tab tells what each one is for.",
                Done = () => Unlocked() >= 3 },
            new Q { Id = "krag", Pl = "Krąg runiczny", En = "The rune circle",
                HintPl = "Postaw Krąg runiczny (młotek, przy warsztacie). Tam powstają amulety i pierścienie z runami.",
                HintEn = "Build a Rune Circle (hammer, near a workbench). Amulets and rings with runes are made there.",
                Done = () => MagiaChronicle.HasFirst("bud:MagiaRuniczna_KragRuniczny") || Near("MagiaRuniczna_KragRuniczny") },
            new Q { Id = "klejnot", Pl = "Runa przy ciele", En = "A rune on your body",
                HintPl = "Wytwórz w Kręgu amulet albo pierścień z runą i załóż go – działa sam, bez rzucania.",
                HintEn = "Make an amulet or ring with a rune in the Circle and wear it – it works on its own.",
                Done = () => MagiaChronicle.HasFirstPrefix("ench:") },
            new Q { Id = "eikthyr", Pl = "Ofiara dla Eikthyra", En = "An offering of Eikthyr",
                HintPl = "Pokonaj Eikthyra i zawieś jego trofeum na ofiarnym kamieniu – od tej chwili runy mają własny zapas (eitr albo przepływ, zależnie od trybu energii).",
                HintEn = "Defeat Eikthyr and hang his trophy on the sacrificial stone – from then on the runes have their own pool (eitr or flow, depending on the energy mode).",
                Done = () => Safe(() => MagiaEitrProgress.Has(0)) },
            new Q { Id = "dziki", Pl = "Dziki znak", En = "A wild sign",
                HintPl = "Znajdź dziki znak na otwartym terenie (wzrok Mannaz – krótkie E) i rozbrój go Redukcją: Q + przytrzymany prawy przycisk myszy.",
                HintEn = "Find a wild sign in the open (Mannaz sight – tap E) and disarm it with Reduction: Q + hold the right mouse button.",
                Done = () => MagiaJournal.CountPrefix("znak.rozbrojony.") > 0 },
            new Q { Id = "slup", Pl = "Słup runiczny", En = "The rune pillar",
                HintPl = "Postaw Słup runiczny i osadź w nim runy – dwa pola mocy, które działają, gdy ciebie nie ma.",
                HintEn = "Build a Rune Pillar and set runes in it – two fields of power that work while you are away.",
                Done = () => MagiaChronicle.HasFirst("bud:MagiaRuniczna_SlupRuniczny") || Near("MagiaRuniczna_SlupRuniczny") }
        };

        /// <summary>
        /// Static initializers run in textual order, so the arrays below are still null while this
        /// runs. That is harmless because the lambdas from DoneOf975 read those static fields only
        /// when they are invoked.
        /// </summary>
        internal static readonly List<Q> Stage2 = BuildStage2();

        private static List<Q> BuildStage2() {
            List<Q> list = new List<Q>();
            // Each step keeps its own texts and gets its Done predicate from DoneOf975, keyed by
            // the step id.
            foreach (MagiaQuests975Rules.Step s in MagiaQuests975Rules.Stage2) {
                list.Add(new Q { Id = s.Id, Pl = s.Pl, En = s.En, HintPl = s.HintPl, HintEn = s.HintEn, Done = DoneOf975(s.Id) });
            }
            return list;
        }

        /// <summary>
        /// Unknown ids get a predicate that always returns false, so such a step can complete only
        /// through an existing "q:"+id chronicle record.
        /// </summary>
        private static Func<bool> DoneOf975(string id) {
            switch (id) {
                case "odlamki": return () => Has975("MagiaRuniczna_OdlamekEsencji");
                // Holding essence or having built the converter is enough for this step.
                case "esencja": return () => Has975("MagiaRuniczna_Esencja") || Built975("MagiaRuniczna_Przetwornik");
                case "kociolek": return () => Built975("MagiaRuniczna_Kociolek944");
                case "wywar": return () => Has975(s_brews975);
                case "pas": return () => Has975("MagiaPas");
                // Either the wood or the sapling completes the tree step.
                case "drzewo": return () => Has975("MagiaRuniczna_TeczoweDrewno", "MagiaRuniczna_SadzonkaTeczowa");
                case "paproc": return () => Has975("MagiaRuniczna_PaprocJotuna");
                case "rdzen": return () => Has975(s_cores975);
                case "kapliczka": return () => Built975(s_shrines975);
                case "studnia": return () => Built975("MagiaRuniczna_StudniaOdyna");
                case "rytual": return () => Has975("MagiaRuniczna_GwiezdnyMetal");
                case "stal": return () => Has975("MagiaRuniczna_GwiezdnaStal");
                case "kowadlo": return () => Built975("MR_KowadloRuniczne");
                case "bron": return () => Has975(s_weapons976);
                case "bifrost": return () => Built975("MagiaRuniczna_Bifrost");
                default: return () => false;
            }
        }

        private static readonly string[] s_brews975 = {
            "MagiaRuniczna_MiksturaBerkano", "MagiaRuniczna_MiksturaAlgiz", "MagiaRuniczna_MiksturaRaidho",
            "MagiaRuniczna_MiksturaMannaz", "MagiaRuniczna_MiksturaSowilo", "MagiaRuniczna_MiksturaWunjo",
            "MagiaRuniczna_MiksturaLaguz", "MagiaRuniczna_MiksturaKenaz", "MagiaRuniczna_MiksturaPrzeplywu"
        };
        private static readonly string[] s_cores975 = { "MagiaRuniczna_ZarzacyRdzen", "MagiaRuniczna_LodoweSerce", "MagiaRuniczna_IskraBurzy", "MagiaRuniczna_RdzenZiemi" };
        private static readonly string[] s_shrines975 = {
            "MagiaRuniczna_Budowle972_KapliczkaOgnia", "MagiaRuniczna_Budowle972_KapliczkaWody",
            "MagiaRuniczna_Budowle972_KapliczkaPowietrza", "MagiaRuniczna_Budowle972_KapliczkaZiemi"
        };
        private static readonly string[] s_weapons976 = { "MR_Zadlo", "MR_Szronnica", "MR_Roj", "MR_TarczaThurisaz", "MR_Gromnica", "MR_MlotJotunow" };

        /// <summary>
        /// Returns true as soon as any inventory item's drop prefab name exactly equals one of the
        /// given names. For example, Has975(s_cores975) is true with a single
        /// "MagiaRuniczna_LodoweSerce" item. A missing player or inventory gives false.
        /// </summary>
        private static bool Has975(params string[] prefabs) {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            Inventory inv = player.GetInventory();
            if (inv == null) return false;
            foreach (ItemDrop.ItemData item in inv.GetAllItems()) {
                if (item == null || item.m_dropPrefab == null) continue;
                string name = item.m_dropPrefab.name;
                for (int i = 0; i < prefabs.Length; i++) if (name == prefabs[i]) return true;
            }
            return false;
        }

        /// <summary>
        /// Every name is first checked against the "bud:" chronicle records, and only if none
        /// matches are nearby pieces scanned. This keeps the cheap lookup ahead of the radius
        /// query.
        /// </summary>
        private static bool Built975(params string[] prefabs) {
            foreach (string p in prefabs) if (MagiaChronicle.HasFirst("bud:" + p)) return true;
            foreach (string p in prefabs) if (Near(p)) return true;
            return false;
        }

        /// <summary>
        /// Counts rune ids 0 to 23 whose unlock level is at least 1. If GetUnlock throws partway
        /// through, the count gathered so far is returned.
        /// </summary>
        internal static int Unlocked() {
            int n = 0;
            try {
                for (int i = 0; i < 24; i++) {
                    if (MagiaBookState.GetUnlock((MagiaRuneId)(byte)i) >= 1) n++;
                }
            } catch (Exception e) { MagiaLog.Site("MagiaQuests.Unlocked", e); }
            return n;
        }

        /// <summary>
        /// Holds the result of the last Tick per quest id. It is cleared when there is no local
        /// player, so IsDone reports false until the next Tick fills it again.
        /// </summary>
        private static readonly Dictionary<string, bool> s_state = new Dictionary<string, bool>();
        /// <summary>
        /// A shared buffer reused by Near to avoid allocating on every call. It is cleared before
        /// each query.
        /// </summary>
        private static readonly List<Piece> s_near = new List<Piece>();

        /// <summary>
        /// Returns true only when a piece with exactly this prefab name lies within 40 units of the
        /// player and its creator id equals the local player's id. Pieces built by others do not
        /// count.
        /// </summary>
        private static bool Near(string prefab) {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            s_near.Clear();
            Piece.GetAllPiecesInRadius(player.transform.position, 40f, s_near);
            long me = 0;
            // A failed id lookup is logged and leaves the value at 0.
            try { me = player.GetPlayerID(); } catch (Exception e) { MagiaLog.Site("MagiaChronicle.NearMe", e); }
            foreach (Piece p in s_near) {
                if (p == null) continue;
                if (Utils.GetPrefabName(p.gameObject) != prefab) continue;
                long creator = 0;
                try { creator = p.GetCreator(); } catch (Exception e) { MagiaLog.Site("MagiaChronicle.NearCreator", e); }
                if (creator == me) return true;
            }
            return false;
        }

        /// <summary>
        /// Logs any exception from the predicate and reports false.
        /// </summary>
        private static bool Safe(Func<bool> f) { try { return f(); } catch (Exception e) { MagiaLog.Site("MagiaQuests.Check", e); return false; } }

        internal static bool IsDone(Q q) { return s_state.TryGetValue(q.Id, out bool done) && done; }
        /// <summary>
        /// Counts only Stage1. The overload below takes the stage to count.
        /// </summary>
        internal static int DoneCount() { int n = 0; foreach (Q q in Stage1) if (IsDone(q)) n++; return n; }
        internal static int DoneCount(List<Q> stage) { int n = 0; foreach (Q q in stage) if (IsDone(q)) n++; return n; }

        internal static void Tick() {
            // Without a local player the cache is wiped so that no stale completions leak across
            // sessions.
            if (Player.m_localPlayer == null) { s_state.Clear(); return; }
            // Both keys are marked on every call, before the loop. Their results are passed to
            // Silent, which decides whether a newly recorded completion emits a milestone.
            bool polmiana = MagiaChronicle.MarkFirst("q:init");
            bool from975 = MagiaChronicle.MarkFirst("q:init975");
            bool any = false;
            List<Q>[] stages = { Stage1, Stage2 };
            foreach (List<Q> stage in stages) {
                foreach (Q q in stage) {
                    // A chronicle record short-circuits the check, so finished quests skip their
                    // predicates and stay done even if, for example, the item was dropped.
                    bool done = MagiaChronicle.HasFirst("q:" + q.Id) || Safe(q.Done);
                    s_state[q.Id] = done;
                    if (!done) continue;
                    // The flow continues to the milestone only when MarkFirst reports a new mark
                    // for this quest.
                    if (!MagiaChronicle.MarkFirst("q:" + q.Id)) continue;
                    // Silent gets whether this quest belongs to stage 2 plus the two init results.
                    // When it returns true, the completion is recorded but no milestone is
                    // emitted.
                    if (MagiaQuests975Rules.Silent(stage == Stage2, polmiana, from975)) continue;
                    MagiaChronicle.Milestone(MagiaChronicle.PackEvent("quest:" + q.Id, null));
                    any = true;
                }
            }
            // Shown once per Tick, even when several quests completed in the same pass.
            if (any) ShowNext975();
        }

        /// <summary>Next step for the player: stage 1 first, then stage 2.</summary>
        internal static Q Next() {
            // Reads the cached s_state, so the answer reflects the last Tick. Returns null once
            // every quest in both stages is done.
            foreach (Q q in Stage1) if (!IsDone(q)) return q;
            foreach (Q q in Stage2) if (!IsDone(q)) return q;
            return null;
        }

        private static void ShowNext975() {
            try {
                Q next = Next();
                // Nothing is shown when all quests are done or the HUD does not exist yet.
                if (next == null || MessageHud.instance == null) return;
                // Both the prefix and the step title go through MagiaLang.L, so the message
                // appears in a single language.
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, MagiaLang.L("Ścieżka runisty – następny krok: ", "Runecaster's path – next step: ") + MagiaLang.L(next.Pl, next.En), 0, null, false, true);
            } catch (Exception e) { MagiaLog.Site("MagiaQuests.ShowNext975", e); }
        }
    }
}
