/*
 * Builds a fixed catalogue of purchasable nodes in three trees and answers questions about a
 * player's owned set of node ids. The static constructor registers every node once into Nodes,
 * then gives each one a grid cell and a lore text. Points turns level and bosses defeated into a
 * per-tree point budget, and CanBuy checks a purchase against that budget minus Spent, the
 * prerequisites and the Live flag. The remaining helpers map the owned set to limits, range
 * fractions and multipliers, and do not change Nodes. Serialize and Parse store the owned set as
 * comma-separated text, and SelfTest checks the catalogue and formulas against fixed expected
 * numbers.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    internal static class MagiaDrzewkaRules
    {
        /// <summary>
        /// These indices are the tree argument used in every N call, and they index TreeNames in
        /// the same order.
        /// </summary>
        internal const int Runy = 0, Medytacja = 1, Artefakty = 2;
        internal static readonly string[] TreeNames = { "Runy", "Medytacja", "Artefakty" };
        /// <summary>
        /// The two shares add up to 1, so a player at level 100 with all 7 bosses gets the full
        /// TreeCost of a tree.
        /// </summary>
        internal const float LevelShare = 0.6f, BossShare = 0.4f;
        internal const int BossCount = 7;
        /// <summary>
        /// Holds BossCount entries; Points only takes a count of defeated bosses and clamps it to
        /// BossCount.
        /// </summary>
        internal static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking",
            "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
        /// <summary>
        /// Each pair gives the limit with no nodes owned and the floor a legacy player gets;
        /// SeqMax, PillarMax and WardMax apply them.
        /// </summary>
        internal const int SeqStart = 3, SeqLegacy = 9;
        internal const int PillarStart = 2, PillarLegacy = 5;
        internal const int WardStart = 1, WardLegacy = 5;
        internal const float ServerCooldownSlack = 0.7f;
        /// <summary>
        /// CalmRadius and CalmMaxHp carry the 12 m radius and 100 health cap quoted in the m_krag
        /// description.
        /// </summary>
        internal const float CalmRadius = 12f;
        internal const float CalmMaxHp = 100f;
        /// <summary>
        /// 1.2 matches the 20% longer potion duration quoted in the m_wyw description.
        /// </summary>
        internal const float PotionMul = 1.2f;

        /// <summary>
        /// One purchasable node; Tree, Tier and Cost are set through N, and Col, Row and Lore are
        /// filled later by the static constructor.
        /// </summary>
        internal sealed class Node
        {
            public string Id, Name, Desc, Lore;
            public int Tree, Tier, Cost;
            /// <summary>
            /// -1 marks a node with no grid cell yet; SelfTest fails on any node left at -1.
            /// </summary>
            public int Col = -1, Row = -1;
            /// <summary>
            /// Ids of nodes that must all be owned first; never null, because N replaces a missing
            /// list with an empty array.
            /// </summary>
            public string[] Req;
            /// <summary>
            /// ReqBinds is how many bindrune nodes (those with BindId &gt;= 0) must be owned,
            /// counted across the whole set. BindId -1 means the node unlocks no bindrune.
            /// </summary>
            public int ReqBinds, BindId = -1;
            /// <summary>
            /// When false, CanBuy refuses the node even if every other condition holds.
            /// </summary>
            public bool Live;
        }

        /// <summary>
        /// Filled once by the static constructor in declaration order; Find, TreeCost and the
        /// layout check in SelfTest scan it in that order.
        /// </summary>
        internal static readonly List<Node> Nodes = new List<Node>();

        /// <summary>
        /// Registers the node into Nodes as a side effect and returns it; the return value is not
        /// used by the constructor calls.
        /// </summary>
        private static Node N(string id, int tree, int tier, int cost, string name, string desc, bool live,
            string[] req = null, int reqBinds = 0, int bindId = -1)
        {
            var n = new Node { Id = id, Tree = tree, Tier = tier, Cost = cost, Name = name, Desc = desc,
                Live = live, Req = req ?? new string[0], ReqBinds = reqBinds, BindId = bindId };
            Nodes.Add(n);
            return n;
        }

        /// <summary>
        /// Runs before any member of the class is used, so Nodes is complete before Find or Points
        /// are called. Nodes are first registered per tree, and then a second pass gives each one
        /// its cell and lore.
        /// </summary>
        static MagiaDrzewkaRules()
        {
            // Runy
            N("r_nas1", 0,1,1, "Nasycenie I", "Nasycanie run z przepływu o 15% szybsze.", true);
            N("r_brz1", 0,1,1, "Lżejsze brzemię I", "Obciążenie przepływu po bindrunie trwa o 15% krócej.", true);
            N("r_wiez", 0,1,2, "Więź kręgów", "Kręgi mogą się wiązać ze sobą (np. Fehu z Kenaz, Jeran z Sowilo). Więź powstaje, gdy twórca jednego z kręgów ma ten węzeł.", true);
            N("r_wiaz", 0,2,2, "Wiązanie run", "Otwiera bindruny. Bez niego rysunek bindruny nie działa.", true, new[]{"r_wiez"});
            N("r_b29", 0,2,1, "Świetlisty Emblemat", "Bindruna Uruz + Tiwaz.", true, new[]{"r_wiaz"}, 0, 29);
            N("r_b30", 0,2,1, "Palisada Algiz", "Bindruna Algiz + Ingwaz.", true, new[]{"r_wiaz"}, 0, 30);
            N("r_nas2", 0,2,1, "Nasycenie II", "Nasycanie razem o 30% szybsze.", true, new[]{"r_nas1"});
            N("r_b24", 0,3,2, "Korzenie Starca", "Bindruna Eihwaz + Jeran.", true, new[]{"r_wiaz"}, 0, 24);
            N("r_b25", 0,3,2, "Mgielny Całun", "Bindruna Laguz + Kenaz.", true, new[]{"r_wiaz"}, 0, 25);
            N("r_b27", 0,3,2, "Pożoga", "Bindruna Thurisaz + Kenaz.", true, new[]{"r_wiaz"}, 0, 27);
            N("r_b31", 0,3,2, "Rozstąpione Wody", "Bindruna Raidho + Laguz.", true, new[]{"r_wiaz"}, 0, 31);
            N("r_brz2", 0,3,2, "Lżejsze brzemię II", "Obciążenie po bindrunie razem o 30% krótsze.", true, new[]{"r_brz1"});
            N("r_b26", 0,4,3, "Brama Nieba", "Bindruna Dagaz + Sowilo.", true, new[]{"r_wiaz"}, 2, 26);
            N("r_b28", 0,4,3, "Spokojne Niebo", "Bindruna Wunjo + Dagaz.", true, new[]{"r_wiaz"}, 2, 28);
            N("r_mistrz", 0,4,1, "Mistrz wiązań", "Bindruny zbierają przepływ o 20% szybciej, obciążenie po bindrunie 2 → 1,5 Y/s.", true,
                new[]{"r_wiaz"}, 4);
            // Medytacja
            N("m_seq1", 1,1,1, "Głębszy oddech", "Sekwencje medytacji 3 → 4.", true);
            N("m_spok", 1,1,1, "Spokojny umysł", "Podwyższony przepływ po medytacji trwa o 20% dłużej.", true);
            N("m_upad", 1,1,1, "Miękkie lądowanie", "Po medytacji, póki trwa podwyższony przepływ: obrażenia od upadku −30%.", true);
            N("m_seq2", 1,2,2, "Cisza umysłu", "Sekwencje 4 → 6.", true, new[]{"m_seq1"});
            N("m_przyp", 1,2,2, "Szybki przypływ", "Podwyższony przepływ narasta o 25% szybciej.", true, new[]{"m_spok"});
            N("m_es1", 1,2,2, "Ziarno Esencji I", "Esencja z sekwencji powstaje o 15% szybciej.", true, new[]{"m_seq1"});
            N("m_hp1", 1,2,1, "Ciepło ciała I", "Podczas podwyższonego przepływu +1 zdrowia na sekundę.", true, new[]{"m_upad"});
            N("m_seq3", 1,3,2, "Trans", "Sekwencje 6 → 8.", true, new[]{"m_seq2"});
            N("m_es2", 1,3,2, "Ziarno Esencji II", "Esencja razem o 30% szybciej.", true, new[]{"m_es1"});
            N("m_hp2", 1,3,2, "Ciepło ciała II", "Razem +2 zdrowia na sekundę.", true, new[]{"m_hp1"});
            N("m_wyw", 1,3,2, "Wywary", "Wywary z kociołka działają o 20% dłużej.", true, new[]{"m_spok"});
            N("m_seq4", 1,4,3, "Pełna medytacja", "Sekwencje 8 → 9.", true, new[]{"m_seq3"});
            N("m_hp3", 1,4,2, "Ciepło ciała III", "Razem +3 zdrowia na sekundę.", true, new[]{"m_hp2"});
            N("m_dlug", 1,4,1, "Długi przypływ", "Podwyższony przepływ razem o 40% dłużej.", true, new[]{"m_przyp"});
            N("m_krag", 1,4,1, "Krąg spokoju", "Podczas medytacji słabe stwory (do 100 zdrowia: dziki, szarły, neki, kruki) uciekają od ciebie w promieniu 12 m.",
                true, new[]{"m_seq4"});
            // Artefakty
            N("a_slup1", 2,1,1, "Kamieniarz I", "Limit słupów runicznych 2 → 3.", true);
            N("a_str1", 2,1,1, "Strażnik I", "Limit kamieni strażniczych 1 → 2.", true);
            N("a_rzem", 2,1,1, "Rzemiosło", "Budowle i przedmioty moda (słupy, kamienie, amulety, pierścienie) o 15% tańsze w materiałach (zaokrąglane w górę, najmniej 1).", true);
            N("a_slup2", 2,2,2, "Kamieniarz II", "Słupy 3 → 4.", true, new[]{"a_slup1"});
            N("a_zas1", 2,2,2, "Szeroki słup", "Górna granica zasięgu słupa 15 → 20 m. Suwak dalej ustawia dowolny promień.", true, new[]{"a_slup1"});
            N("a_str2", 2,2,2, "Strażnik II", "Kamienie strażnicze 2 → 3.", true, new[]{"a_str1"});
            N("a_czuj", 2,2,1, "Czujny kamień I", "Zasięg kamienia strażniczego 7 → 10 m.", true, new[]{"a_str1"});
            N("a_czuj2", 2,3,2, "Czujny kamień II", "Zasięg kamienia strażniczego 10 → 15 m (pełny zakres).", true, new[]{"a_czuj"});
            N("a_slup3", 2,3,2, "Kamieniarz III", "Słupy 4 → 5.", true, new[]{"a_slup2"});
            N("a_zas2", 2,3,2, "Szeroki słup II", "Górna granica zasięgu słupa 20 → 25 m (pełny zakres).", true, new[]{"a_zas1"});
            N("a_str3", 2,3,2, "Strażnik III", "Kamienie strażnicze 3 → 4.", true, new[]{"a_str2"});
            N("a_amul", 2,3,1, "Oszczędny amulet", "Noszone amulety i pierścienie tracą ładunek o 20% wolniej.", true, new[]{"a_rzem"});
            N("a_slup4", 2,4,3, "Kamieniarz IV", "Słupy 5 → 7.", true, new[]{"a_slup3"});
            N("a_str4", 2,4,2, "Strażnik IV", "Kamienie strażnicze 4 → 5.", true, new[]{"a_str3"});
            N("a_gran", 2,4,1, "Runiczne granaty", "Przepis na granaty z runą (osobny projekt).", false, new[]{"a_rzem"});
            // The second pass looks each node up by id; the null checks only skip an id that was
            // never registered.
            var nm = Find("r_nas1");
            if (nm != null) { nm.Col = 0; nm.Row = 0; nm.Lore = "Runa pije przepływ jak zeschła ziemia deszcz. Kto pozna jej pragnienie, napełni ją szybciej."; }
            nm = Find("r_nas2");
            if (nm != null) { nm.Col = 0; nm.Row = 1; nm.Lore = "Przepływ nie czeka już na wezwanie – sam wpada w znak, ledwie dłoń go dotknie."; }
            nm = Find("r_brz1");
            if (nm != null) { nm.Col = 1; nm.Row = 0; nm.Lore = "Każde zaklęcie zostawia ślad na duszy runisty. Wprawny umysł strząsa go prędzej."; }
            nm = Find("r_brz2");
            if (nm != null) { nm.Col = 1; nm.Row = 1; nm.Lore = "Ciężar wiązań spływa z ciebie jak woda z kamienia."; }
            nm = Find("r_wiez");
            if (nm != null) { nm.Col = 2; nm.Row = 0; nm.Lore = "Kręgi stojące obok siebie zaczynają się słyszeć. Ich moce splatają się w jedną nić."; }
            nm = Find("r_wiaz");
            if (nm != null) { nm.Col = 2; nm.Row = 1; nm.Lore = "Dawni runiści ryli dwa znaki na jednym pniu. Tak rodzi się bindruna – zaklęcie silniejsze niż każda z run osobno."; }
            nm = Find("r_mistrz");
            if (nm != null) { nm.Col = 3; nm.Row = 1; nm.Lore = "Ten, kto spętał wiele wiązań, splata je lżej i szybciej niż ktokolwiek inny."; }
            nm = Find("r_b29");
            if (nm != null) { nm.Col = 0; nm.Row = 2; nm.Lore = "Siła tura i sprawiedliwość Tyra w jednym godle. Znak, który sam staje do walki."; }
            nm = Find("r_b30");
            if (nm != null) { nm.Col = 1; nm.Row = 2; nm.Lore = "Łoś Algiz chroni, Ingwaz zamyka. Razem wznoszą ścianę ostrych pali."; }
            nm = Find("r_b24");
            if (nm != null) { nm.Col = 2; nm.Row = 2; nm.Lore = "Cis i rok – śmierć i odrodzenie. Korzenie pamiętają czasy przed ludźmi."; }
            nm = Find("r_b25");
            if (nm != null) { nm.Col = 3; nm.Row = 2; nm.Lore = "Woda i ogień rodzą mgłę. Kto w niej stoi, znika z oczu stworów."; }
            nm = Find("r_b27");
            if (nm != null) { nm.Col = 0; nm.Row = 3; nm.Lore = "Cierń i płomień. Najgroźniejsze z wiązań – pali wszystko w zasięgu."; }
            nm = Find("r_b31");
            if (nm != null) { nm.Col = 1; nm.Row = 3; nm.Lore = "Droga Raidho przez wodę Laguz. Fale cofają się przed wędrowcem."; }
            nm = Find("r_b26");
            if (nm != null) { nm.Col = 2; nm.Row = 3; nm.Lore = "Świt i słońce. Brama, która przestawia dzień i noc."; }
            nm = Find("r_b28");
            if (nm != null) { nm.Col = 3; nm.Row = 3; nm.Lore = "Radość Wunjo i świt Dagaz uciszają niebo. Burza cichnie wokół ciebie."; }
            nm = Find("m_seq1");
            if (nm != null) { nm.Col = 0; nm.Row = 0; nm.Lore = "Pierwszy głęboki oddech otwiera drogę dalej niż dotąd."; }
            nm = Find("m_seq2");
            if (nm != null) { nm.Col = 0; nm.Row = 1; nm.Lore = "Myśli milkną. W ciszy umysł wytrzymuje dłużej."; }
            nm = Find("m_seq3");
            if (nm != null) { nm.Col = 0; nm.Row = 2; nm.Lore = "Granica między tobą a przepływem zaczyna się zacierać."; }
            nm = Find("m_seq4");
            if (nm != null) { nm.Col = 0; nm.Row = 3; nm.Lore = "Pełne zanurzenie. Runista i przepływ stają się jednym."; }
            nm = Find("m_krag");
            if (nm != null) { nm.Col = 1; nm.Row = 2; nm.Lore = "Spokój medytującego rozchodzi się wokół. Drobne stworzenia czują go i odchodzą."; }
            nm = Find("m_spok");
            if (nm != null) { nm.Col = 2; nm.Row = 0; nm.Lore = "Spokój po medytacji nie znika od razu – trwa jak echo w górach."; }
            nm = Find("m_przyp");
            if (nm != null) { nm.Col = 2; nm.Row = 1; nm.Lore = "Przepływ rośnie w tobie szybciej, jak przypływ morza."; }
            nm = Find("m_dlug");
            if (nm != null) { nm.Col = 2; nm.Row = 2; nm.Lore = "Fala przepływu długo nie opada."; }
            nm = Find("m_wyw");
            if (nm != null) { nm.Col = 2; nm.Row = 3; nm.Lore = "Ciało oswojone z przepływem dłużej trzyma moc wywarów z kociołka."; }
            nm = Find("m_es1");
            if (nm != null) { nm.Col = 1; nm.Row = 0; nm.Lore = "Esencja to krople skupionej duszy. Wprawny umysł zbiera je szybciej."; }
            nm = Find("m_es2");
            if (nm != null) { nm.Col = 1; nm.Row = 1; nm.Lore = "Esencja skrapla się w tobie niemal sama."; }
            nm = Find("m_upad");
            if (nm != null) { nm.Col = 3; nm.Row = 0; nm.Lore = "Lekkość po medytacji. Ziemia przyjmuje cię łagodniej."; }
            nm = Find("m_hp1");
            if (nm != null) { nm.Col = 3; nm.Row = 1; nm.Lore = "Ciepło przepływu goi drobne rany."; }
            nm = Find("m_hp2");
            if (nm != null) { nm.Col = 3; nm.Row = 2; nm.Lore = "Przepływ krąży w żyłach i łata ciało od środka."; }
            nm = Find("m_hp3");
            if (nm != null) { nm.Col = 3; nm.Row = 3; nm.Lore = "Póki trwa przepływ, rany zamykają się na twoich oczach."; }
            nm = Find("a_slup1");
            if (nm != null) { nm.Col = 0; nm.Row = 0; nm.Lore = "Kamieniarz uczy się czytać słoje kamienia. Jeden słup więcej stanie pewnie."; }
            nm = Find("a_slup2");
            if (nm != null) { nm.Col = 0; nm.Row = 1; nm.Lore = "Dłonie pamiętają kształt słupa. Krąg słupów rośnie."; }
            nm = Find("a_slup3");
            if (nm != null) { nm.Col = 0; nm.Row = 2; nm.Lore = "Twoje słupy stoją jak dawne menhiry."; }
            nm = Find("a_slup4");
            if (nm != null) { nm.Col = 0; nm.Row = 3; nm.Lore = "Mistrz kamieniarski. Ziemia przyjmuje twoje słupy jak swoje."; }
            nm = Find("a_zas1");
            if (nm != null) { nm.Col = 1; nm.Row = 1; nm.Lore = "Słup sięga dalej, gdy ryty w nim znak jest głębszy."; }
            nm = Find("a_zas2");
            if (nm != null) { nm.Col = 1; nm.Row = 2; nm.Lore = "Pełna moc słupa obejmuje całą osadę."; }
            nm = Find("a_str1");
            if (nm != null) { nm.Col = 2; nm.Row = 0; nm.Lore = "Strażnik zna język kamieni. Drugi kamień odpowie na jego wezwanie."; }
            nm = Find("a_str2");
            if (nm != null) { nm.Col = 2; nm.Row = 1; nm.Lore = "Kamienie strażnicze stoją jak wartownicy na murze."; }
            nm = Find("a_str3");
            if (nm != null) { nm.Col = 2; nm.Row = 2; nm.Lore = "Twoja straż rośnie. Kamienie czuwają nawet w nocy."; }
            nm = Find("a_str4");
            if (nm != null) { nm.Col = 2; nm.Row = 3; nm.Lore = "Pełna warta – pięć kamieni słucha twojego głosu."; }
            nm = Find("a_czuj");
            if (nm != null) { nm.Col = 3; nm.Row = 1; nm.Lore = "Kamień, który dobrze słyszy, widzi dalej."; }
            nm = Find("a_czuj2");
            if (nm != null) { nm.Col = 3; nm.Row = 2; nm.Lore = "Czujność kamienia sięga pełnego zasięgu."; }
            nm = Find("a_rzem");
            if (nm != null) { nm.Col = 4; nm.Row = 0; nm.Lore = "Rzemieślnik nie marnuje materiału. Każdy okruch idzie na swoje miejsce."; }
            nm = Find("a_amul");
            if (nm != null) { nm.Col = 4; nm.Row = 1; nm.Lore = "Dobrze wykuta ozdoba trzyma ładunek jak szczelny dzban wodę."; }
            nm = Find("a_gran");
            if (nm != null) { nm.Col = 4; nm.Row = 2; nm.Lore = "Run nie trzeba ryć w kamieniu – można je zamknąć w glinie i rzucić."; }
        }

        /// <summary>
        /// Linear scan with ordinal string equality; returns the first match or null for an unknown
        /// id.
        /// </summary>
        internal static Node Find(string id)
        {
            foreach (var n in Nodes) if (n.Id == id) return n;
            return null;
        }

        /// <summary>
        /// Sums the cost of every node in the tree, Live or not. The trees sum to 26, 25 and 25,
        /// which SelfTest checks.
        /// </summary>
        internal static int TreeCost(int tree)
        {
            int s = 0;
            foreach (var n in Nodes) if (n.Tree == tree) s += n.Cost;
            return s;
        }

        /// <summary>
        /// Clamps level to 0..100 and bosses to 0..7, then takes the weighted share of the tree
        /// cost. For example, Medytacja at level 50 with no bosses gives 25 × (0.6 × 0.5) = 7.5,
        /// which floors to 7. Artefakty at level 0 with all 7 bosses gives 25 × 0.4 = 10.
        /// </summary>
        internal static int Points(int tree, float level, int bosses)
        {
            float lv = Math.Max(0f, Math.Min(100f, level)) / 100f;
            float bs = Math.Max(0, Math.Min(BossCount, bosses)) / (float)BossCount;
            // The small epsilon keeps a product that float error puts just under a whole number,
            // such as 10, from flooring one point lower.
            return (int)Math.Floor(TreeCost(tree) * (LevelShare * lv + BossShare * bs) + 0.0001f);
        }

        /// <summary>
        /// Only ids that exist and belong to the given tree count. Unknown ids are skipped, so
        /// "m_seq1,xx" spends 1 point in Medytacja.
        /// </summary>
        internal static int Spent(int tree, ICollection<string> owned)
        {
            int s = 0;
            foreach (var id in owned) { var n = Find(id); if (n != null && n.Tree == tree) s += n.Cost; }
            return s;
        }

        /// <summary>
        /// Counts owned nodes that unlock a bindrune, whatever their tree. ReqMet compares this
        /// count with ReqBinds.
        /// </summary>
        internal static int OwnedBinds(ICollection<string> owned)
        {
            int c = 0;
            foreach (var id in owned) { var n = Find(id); if (n != null && n.BindId >= 0) c++; }
            return c;
        }

        /// <summary>
        /// Needs every listed prerequisite plus enough owned bindrunes. For example, r_b26 needs
        /// r_wiaz and 2 bindrune nodes, so owning only r_b29 is not enough.
        /// </summary>
        internal static bool ReqMet(Node n, ICollection<string> owned)
        {
            foreach (var r in n.Req) if (!owned.Contains(r)) return false;
            return OwnedBinds(owned) >= n.ReqBinds;
        }

        /// <summary>
        /// Checks run in a fixed order, and why carries the message of the first one that fails:
        /// null node, already owned, not Live, missing prerequisites, then points. So a node that
        /// is both missing prerequisites and too expensive reports the prerequisites.
        /// </summary>
        internal static bool CanBuy(Node n, ICollection<string> owned, int points, out string why)
        {
            why = null;
            if (n == null) { why = "?"; return false; }
            if (owned.Contains(n.Id)) { why = "Już wykupiony"; return false; }
            if (!n.Live) { why = "W przygotowaniu – zadziała w kolejnej wersji"; return false; }
            if (!ReqMet(n, owned)) { why = "Najpierw wykup węzły, których wymaga"; return false; }
            // The budget is per tree: points is that tree's Points value, and only nodes already
            // bought in the same tree are subtracted.
            if (points - Spent(n.Tree, owned) < n.Cost) { why = "Za mało punktów"; return false; }
            return true;
        }

        /// <summary>
        /// The highest owned tier decides the limit without checking that the lower tiers are
        /// owned, so owning only m_seq3 gives 8.
        /// </summary>
        internal static int SeqMax(ICollection<string> owned, bool legacy)
        {
            int v = owned.Contains("m_seq4") ? 9 : owned.Contains("m_seq3") ? 8 :
                owned.Contains("m_seq2") ? 6 : owned.Contains("m_seq1") ? 4 : SeqStart;
            // A legacy player gets at least 9. Since 9 is also the highest tier, the legacy result
            // is 9 whatever is owned.
            return legacy ? Math.Max(v, SeqLegacy) : v;
        }

        /// <summary>
        /// Tiers give 3, 4, 5 and 7 pillars over a base of 2. Legacy raises the result to at least
        /// 5, so legacy with a_slup4 still gives 7.
        /// </summary>
        internal static int PillarMax(ICollection<string> owned, bool legacy)
        {
            int v = owned.Contains("a_slup4") ? 7 : owned.Contains("a_slup3") ? 5 :
                owned.Contains("a_slup2") ? 4 : owned.Contains("a_slup1") ? 3 : PillarStart;
            return legacy ? Math.Max(v, PillarLegacy) : v;
        }

        /// <summary>
        /// Tiers give 2 to 5 ward stones over a base of 1. Legacy raises the result to at least 5,
        /// the highest tier, so legacy always gives 5.
        /// </summary>
        internal static int WardMax(ICollection<string> owned, bool legacy)
        {
            int v = owned.Contains("a_str4") ? 5 : owned.Contains("a_str3") ? 4 :
                owned.Contains("a_str2") ? 3 : owned.Contains("a_str1") ? 2 : WardStart;
            return legacy ? Math.Max(v, WardLegacy) : v;
        }

        /// <summary>
        /// A non-legacy player needs r_wiaz for any bindrune. After that, the first node whose
        /// BindId matches decides, through whether it is owned.
        /// </summary>
        internal static bool BindAllowed(int bindId, ICollection<string> owned, bool legacy)
        {
            if (legacy) return true;
            if (!owned.Contains("r_wiaz")) return false;
            foreach (var n in Nodes)
                if (n.BindId == bindId) return owned.Contains(n.Id);
            // A bindId with no matching node is allowed once r_wiaz is owned.
            return true;
        }

        /// <summary>
        /// The two bonuses add rather than multiply, so owning both gives 1.4. This matches the 40%
        /// total that m_dlug describes.
        /// </summary>
        internal static float MedDurationMul(ICollection<string> o)
        {
            return 1f + (o.Contains("m_spok") ? 0.2f : 0f) + (o.Contains("m_dlug") ? 0.2f : 0f);
        }

        internal static float MedRampMul(ICollection<string> o)
        {
            return o.Contains("m_przyp") ? 1.25f : 1f;
        }

        /// <summary>
        /// Only the highest owned tier counts, since each description already states the total (1,
        /// 2 or 3 health per second).
        /// </summary>
        internal static float MedHealPerSec(ICollection<string> o)
        {
            return o.Contains("m_hp3") ? 3f : o.Contains("m_hp2") ? 2f : o.Contains("m_hp1") ? 1f : 0f;
        }

        internal static float FallMul(ICollection<string> o)
        {
            return o.Contains("m_upad") ? 0.7f : 1f;
        }

        /// <summary>
        /// As with SatMul and BindLoadDurMul, the second tier replaces the first rather than
        /// stacking, which gives 1.3 and not 1.15 × 1.15.
        /// </summary>
        internal static float EssenceSpeedMul(ICollection<string> o)
        {
            return o.Contains("m_es2") ? 1.3f : o.Contains("m_es1") ? 1.15f : 1f;
        }

        internal static float SatMul(ICollection<string> o)
        {
            return o.Contains("r_nas2") ? 1.3f : o.Contains("r_nas1") ? 1.15f : 1f;
        }

        /// <summary>
        /// Scales the duration of the load after a bindrune: 0.85 for 15% shorter, 0.7 for the
        /// combined 30%.
        /// </summary>
        internal static float BindLoadDurMul(ICollection<string> o)
        {
            return o.Contains("r_brz2") ? 0.7f : o.Contains("r_brz1") ? 0.85f : 1f;
        }

        internal static float BindCollectMul(ICollection<string> o)
        {
            return o.Contains("r_mistrz") ? 1.2f : 1f;
        }

        /// <summary>
        /// Scales the load rate, so the 2 per second in the r_mistrz description becomes 2 × 0.75 =
        /// 1.5.
        /// </summary>
        internal static float BindLoadMul(ICollection<string> o)
        {
            return o.Contains("r_mistrz") ? 0.75f : 1f;
        }

        /// <summary>
        /// Returns got unchanged when it is zero or below, or when mul gives no increase; otherwise
        /// multiplies and caps at want. For example, Boost(1, 1.1, 1.3) gives 1.1 because of the
        /// cap, and Boost(1, 5, 1.2) gives 1.2.
        /// </summary>
        internal static float Boost(float got, float want, float mul)
        {
            return (got <= 0f || mul <= 1f) ? got : Math.Min(want, got * mul);
        }

        /// <summary>
        /// Takes 15% off a material amount, rounds up and keeps at least 1; amounts of 1 are left
        /// as they are. For example, 10 becomes ceil(8.5) = 9 and 2 becomes ceil(1.7) = 2. The
        /// epsilon keeps an exact product such as 20 × 0.85 = 17 at 17 if float error lands
        /// slightly above it.
        /// </summary>
        internal static int CraftAmount(int orig, bool on)
        {
            return (on && orig > 1) ? Math.Max(1, (int)Math.Ceiling(orig * 0.85f - 0.0001f)) : orig;
        }

        /// <summary>
        /// Returns a fraction of the full 25 m pillar range: 15/25 = 0.6 with no node, 0.8 with
        /// a_zas1, 1 with a_zas2 or legacy. a_zas2 is checked first, so it wins even without
        /// a_zas1.
        /// </summary>
        internal static float PillarRangeMul(ICollection<string> o, bool legacy)
        {
            if (legacy || o.Contains("a_zas2")) return 1f;
            return o.Contains("a_zas1") ? 20f / 25f : 15f / 25f;
        }

        /// <summary>
        /// Returns a fraction of the full 15 m ward range: 7/15 with no node, 10/15 with a_czuj, 1
        /// with a_czuj2 or legacy.
        /// </summary>
        internal static float WardRangeMul(ICollection<string> o, bool legacy)
        {
            if (legacy || o.Contains("a_czuj2")) return 1f;
            return o.Contains("a_czuj") ? 10f / 15f : 7f / 15f;
        }

        internal static float AmuletDrainMul(ICollection<string> o)
        {
            return o.Contains("a_amul") ? 4f / 5f : 1f;
        }

        /// <summary>
        /// Joins ids in the collection's enumeration order, so the order of the text depends on the
        /// collection passed in. Node ids contain no commas, which lets Parse split them back.
        /// </summary>
        internal static string Serialize(ICollection<string> owned)
        {
            return string.Join(",", new List<string>(owned).ToArray());
        }

        /// <summary>
        /// Null or empty text gives an empty set. Pieces are trimmed, empty pieces from doubled or
        /// trailing commas are dropped, and duplicates collapse in the HashSet.
        /// </summary>
        internal static HashSet<string> Parse(string s)
        {
            var set = new HashSet<string>();
            if (string.IsNullOrEmpty(s)) return set;
            foreach (var p in s.Split(','))
            {
                var t = p.Trim();
                if (t.Length > 0) set.Add(t);
            }
            return set;
        }

        /// <summary>
        /// Each group sets why to its own label before its checks, so a false result names the
        /// first failing group; success sets why to "Drzewka". Every expected number is fixed, so a
        /// change to a cost, tier value or formula must be matched here.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "koszty";
            if (TreeCost(Runy) != 26 || TreeCost(Medytacja) != 25 || TreeCost(Artefakty) != 25) return false;
            why = "punkty";
            if (Points(Runy, 100f, 7) != 26 || Points(Runy, 0f, 0) != 0 ||
                Points(Medytacja, 50f, 0) != 7 || Points(Artefakty, 0f, 7) != 10) return false;
            // This set is grown step by step below, and each later check depends on the ids added
            // before it.
            var empty = new HashSet<string>();
            why = "wymagania";
            string w;
            // r_wiaz is refused even with 26 points because r_wiez is missing. m_seq1 costs 1, so
            // 1 point buys it and 0 does not.
            if (CanBuy(Find("r_wiaz"), empty, 26, out w) || !CanBuy(Find("m_seq1"), empty, 1, out w) || CanBuy(Find("m_seq1"), empty, 0, out w)) return false;
            empty.Add("r_wiez");
            if (!ReqMet(Find("r_wiaz"), empty)) return false;
            why = "w przygotowaniu";
            // a_gran has its prerequisite and ample points, so only the Live flag can refuse it
            // here.
            if (CanBuy(Find("a_gran"), Parse("a_rzem"), 99, out w)) return false;
            why = "bindruny";
            empty.Add("r_wiaz");
            // The set now holds r_wiez and r_wiaz but not r_b29, so bindrune 29 is refused
            // normally and allowed for legacy.
            if (BindAllowed(29, empty, false) || !BindAllowed(29, empty, true)) return false;
            empty.Add("r_b29");
            // After r_b29, bindrune 29 opens, but r_b26 still lacks its second required bindrune
            // node until r_b30 is added.
            if (!BindAllowed(29, empty, false) || ReqMet(Find("r_b26"), empty)) return false;
            empty.Add("r_b30");
            if (!ReqMet(Find("r_b26"), empty)) return false;
            why = "limity";
            // The base limits are 3, 2 and 1, and the legacy values are 9 and 5. Owning m_seq1 and
            // m_seq2 gives 6, and a_slup4 with legacy stays at 7.
            if (SeqMax(new HashSet<string>(), false) != 3 || SeqMax(new HashSet<string>(), true) != 9 ||
                SeqMax(Parse("m_seq1,m_seq2"), false) != 6 || PillarMax(new HashSet<string>(), false) != 2 ||
                PillarMax(Parse("a_slup4"), true) != 7 || WardMax(new HashSet<string>(), false) != 1 ||
                WardMax(new HashSet<string>(), true) != 5) return false;
            why = "zapis";
            // Leading and trailing spaces and the empty pieces between and after commas must leave
            // exactly two ids.
            var p = Parse(" m_seq1 ,a_str1,,");
            if (p.Count != 2 || !p.Contains("a_str1") || Spent(Medytacja, Parse("m_seq1,xx")) != 1) return false;
            why = "medytacja";
            // This set owns both duration nodes, the ramp node, tier 2 healing, the fall node and
            // the first essence tier, so the expected values are 1.4, 1.25, 2, 0.7 and 1.15.
            var h = Parse("m_spok,m_dlug,m_przyp,m_hp2,m_upad,m_es1");
            if (Math.Abs(MedDurationMul(h) - 1.4f) > 0.0001f || MedRampMul(h) != 1.25f ||
                MedHealPerSec(h) != 2f || FallMul(h) != 0.7f || EssenceSpeedMul(h) != 1.15f ||
                MedDurationMul(new HashSet<string>()) != 1f || 1f / EssenceSpeedMul(Parse("m_es2")) < 0.7f) return false;
            why = "runy";
            var run = Parse("r_nas2,r_brz1,r_mistrz");
            // The nodes picked give the second saturation tier and the first load tier, and
            // r_mistrz gives 0.75. The Boost cases cover the cap at want, an uncapped boost and a
            // zero input.
            if (SatMul(run) != 1.3f || BindLoadDurMul(run) != 0.85f || BindLoadMul(run) != 0.75f ||
                Boost(1f, 1.1f, 1.3f) != 1.1f || Boost(1f, 5f, 1.2f) != 1.2f || Boost(0f, 5f, 2f) != 0f) return false;
            why = "rzemiosło";
            // Covers the rounding of 10 and 20, the unchanged amount of 1, the switch off, and 2
            // staying at 2 after rounding up.
            if (CraftAmount(10, true) != 9 || CraftAmount(20, true) != 17 || CraftAmount(1, true) != 1 ||
                CraftAmount(10, false) != 10 || CraftAmount(2, true) != 2) return false;
            why = "zasięg";
            // Exact float comparisons work here because both sides evaluate the same constant
            // division. The Find check requires that no node with id a_pas is registered.
            if (PillarRangeMul(new HashSet<string>(), false) != 15f / 25f ||
                PillarRangeMul(Parse("a_zas1"), false) != 20f / 25f ||
                PillarRangeMul(Parse("a_zas1,a_zas2"), false) != 1f ||
                PillarRangeMul(new HashSet<string>(), true) != 1f || Find("a_pas") != null) return false;
            why = "czujny";
            if (Math.Abs(WardRangeMul(new HashSet<string>(), false) * 15f - 7f) > 0.001f ||
                Math.Abs(WardRangeMul(Parse("a_czuj"), false) * 15f - 10f) > 0.001f ||
                WardRangeMul(Parse("a_czuj,a_czuj2"), false) != 1f ||
                WardRangeMul(new HashSet<string>(), true) != 1f) return false;
            why = "amulet";
            if (AmuletDrainMul(Parse("a_amul")) != 4f / 5f ||
                AmuletDrainMul(new HashSet<string>()) != 1f) return false;
            why = "układ";
            // Every node needs a cell and a lore text, and no two nodes of the same tree may share
            // a cell. This compares every pair, which stays small for the fixed catalogue.
            foreach (var n in Nodes)
            {
                if (n.Col < 0 || n.Row < 0 || string.IsNullOrEmpty(n.Lore)) return false;
                foreach (var m in Nodes)
                    if (m != n && m.Tree == n.Tree && m.Col == n.Col && m.Row == n.Row) return false;
            }
            why = "Drzewka";
            return true;
        }
    }
}
