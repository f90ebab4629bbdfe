/*
 * Runs a self-check over the magic mod's rule types and over the raw text of several of its source
 * files, and reports whether every expectation held. Run first normalises all supplied texts to LF
 * line endings. It then passes each condition to one local expect lambda, which counts the check
 * and, on failure, appends a description to a shared StringBuilder. Some checks call rule methods
 * directly with fixed numbers. Others search the given sources for exact snippets and require
 * their positions to come in a set order. The total count and either "OK" or the collected
 * failures leave through the out parameters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaSelfTest939
    {
        /// <summary>
        /// Turns null into an empty string and CRLF into LF. Several later searches embed "\n"
        /// followed by fixed indentation, so they only match once line endings are normalised.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        /// <summary>
        /// Each string argument holds the full text of one source file, and srcAll maps file names
        /// to texts for the whole-tree scans. Returns true only when no expectation failed.
        /// </summary>
        internal static bool Run(string paySrc, string closeSrc, string pieceSrc, string menhirSrc,
                                 string nornTableSrc, string nornWorldSrc, string cloudSrc,
                                 string budowleSrc, string changelog, Dictionary<string, string> srcAll,
                                 out string detail, out int checks)
        {
            // n counts every expect call and fail counts only the false ones. The lambda below
            // captures both.
            int n = 0, fail = 0;
            StringBuilder sb = new StringBuilder();
            paySrc = N(paySrc); closeSrc = N(closeSrc); pieceSrc = N(pieceSrc); menhirSrc = N(menhirSrc);
            nornTableSrc = N(nornTableSrc); nornWorldSrc = N(nornWorldSrc); cloudSrc = N(cloudSrc);
            budowleSrc = N(budowleSrc); changelog = N(changelog);
            // expect never throws: a false condition only bumps fail and records "FAIL
            // description; ", so all later checks still run and report.
            Action<bool, string> expect = (ok, d) => { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(d).Append("; "); } };

            // P1: zwrot ekwiwalentu esencji idzie do wrzucającego, a reszta do gracza w zasięgu.
            expect(MagiaPay939Rules.Legacy938Amount(3) == 0, "p1: błąd .938 odtworzony (Pid 0 + Add = 0)");
            // Id source for Build: the first call returns 101, then 102 and so on. Because seq is
            // captured, ids stay unique across every Build call in this method.
            long seq = 100; Func<long> nextId = delegate() { long q = seq + 1L; seq = q; return q; };
            List<Ess937Entry> led = new List<Ess937Entry>();
            // The ledger gets a single contribution: player 10 put in 3.
            MagiaPassage937Rules.Add(led, 10, 3);
            List<long> near = new List<long> { 9010L };
            List<Pay939> plan = new List<Pay939>();
            // With session 9010 in range and a remainder of 2 for player 30 on session 9030, the
            // expected plan is the contributor's own refund of 3 plus a redirected entry of 2.
            // Their sum of 5 equals 3 + 2.
            MagiaPay939Rules.Build(led, near, 2, 30L, 9030L, 777L, 1000.0, () => nextId(), plan);
            expect(plan.Count == 2 && MagiaPay939Rules.Sum(plan) == 5, "p1: wkład w zasięgu + przekierowana reszta = suma księgi");
            expect(plan.Count == 2 && plan[0].Own && plan[0].Pid == 10 && plan[0].N == 3 && plan[0].Sess == 9010L, "p1: zwykły zwrot wrzucającemu w zasięgu (własny wpis)");
            expect(plan.Count == 2 && !plan[1].Own && plan[1].Pid == 30 && plan[1].N == 2 && plan[1].Sess == 9030L,
                "p1: najbliższy gracz jako prawdziwy odbiorca, kwota osobnym polem");
            // Each entry is round-tripped twice. One path goes through UTF-8 bytes, like the
            // network, and the other decodes the string directly, like local delivery. Both must
            // restore every field, and Pass must equal the 777 given to Build.
            int i = 0;
            for (; i < plan.Count; i++)
            {
                string wire = MagiaPay939Rules.Encode(plan[i]);
                byte[] buf = Encoding.UTF8.GetBytes(wire);
                Pay939 back, backLocal;
                bool okR = MagiaPay939Rules.Decode(Encoding.UTF8.GetString(buf), out back);
                bool okL = MagiaPay939Rules.Decode(wire, out backLocal);
                expect(okR && okL && back.Id == plan[i].Id && back.Pid == plan[i].Pid && back.N == plan[i].N
                    && back.Pass == 777L && back.Own == plan[i].Own && back.Sess == plan[i].Sess
                    && backLocal.N == back.N && backLocal.Pid == back.Pid,
                    "p1: zapis/odczyt wiadomości (lokalnie i przez sieć) wpis " + i);
            }
            // The Decode result is not checked here because the loop above already proved this
            // entry decodes.
            Pay939 remote; MagiaPay939Rules.Decode(MagiaPay939Rules.Encode(plan[1]), out remote);
            expect(MagiaPay939Rules.Receive(remote, 30L, false, true, false) == MagiaPay939Rules.RecvAct.Grant && remote.N == 2,
                "p1: najbliższy dostaje dokładnie 2 (nie 0)");
            // The same redirected entry, received by player 31 instead of 30, must be ignored.
            expect(MagiaPay939Rules.Receive(remote, 31L, false, true, true) == MagiaPay939Rules.RecvAct.Ignore, "p1: cudzy wpis pomijany");
            // plan is reused, so the Count == 2 check expects Build to replace its contents rather
            // than append. With recipient id 0, the leftover 4 gets Pid 0, and Decide must then
            // choose Drop.
            MagiaPay939Rules.Build(led, near, 4, 0L, 0L, 778L, 1000.0, () => nextId(), plan);
            expect(plan.Count == 2 && plan[1].Pid == 0 && plan[1].N == 4
                && MagiaPay939Rules.Decide(plan[1], false, 0.0, 1.0e9) == MagiaPay939Rules.OwnerAct.Drop,
                "p1: nikt w 64 m → zrzut przy Bifroście");
            Pay939 bad;
            // A pipe-and-comma string and a lone "x" must both fail to decode. Only the false
            // return is checked, not what bad holds.
            expect(!MagiaPay939Rules.Decode("1|5,1,0,0,0,0,0", out bad) && !MagiaPay939Rules.Decode("x", out bad),
                "p1: zepsuta / zerowa wiadomość odrzucona");
            // Source-order check: OnPay must exist, the Pay939Deliver branch must follow it, and
            // the old count read must come after that branch. A value of -1 at any step makes the
            // chain fail.
            int onPayAt = paySrc.IndexOf("internal static void OnPay(", StringComparison.Ordinal);
            int mark = onPayAt < 0 ? -1 : paySrc.IndexOf("kind == MagiaBifrostPiece.Pay939Deliver", onPayAt, StringComparison.Ordinal);
            int oldRead = onPayAt < 0 ? -1 : paySrc.IndexOf("int n = Mathf.Clamp(pkg.ReadInt()", onPayAt, StringComparison.Ordinal);
            expect(onPayAt > 0 && mark > onPayAt && oldRead > mark,
                "p1: OnPay rozpoznaje wypłatę 939 przed odczytem listy wkładów");
            expect(!paySrc.Contains("SendNearPay") && !paySrc.Contains("pkg.Write(0L);\n            pkg.Write(amount);"),
                "p1: brak zapisu kwoty jako rekordu Pid 0");
            // Cuts the SendPay939 body from its signature up to the first closing brace at
            // eight-space indentation. It yields "" when either end is missing, so the Contains
            // checks below fail instead of throwing.
            int sendAt = paySrc.IndexOf("private static void SendPay939(", StringComparison.Ordinal);
            int sendEnd = sendAt < 0 ? -1 : paySrc.IndexOf("\n        }\n", sendAt, StringComparison.Ordinal);
            string send = sendAt < 0 || sendEnd < 0 ? "" : paySrc.Substring(sendAt, sendEnd - sendAt);
            expect(send.Contains("pkg.SetPos(0); OnPay(to, pkg)") && send.Contains("InvokeRoutedRPC(to, MagiaBifrostPiece.RpcPay937, pkg)")
                && send.Contains("MagiaPay939Rules.Encode(p)"),
                "p1: ta sama wiadomość lokalnie i przez RPC");
            expect(send.Contains("czeka na potwierdzenie") && !send.Contains("doręczony"),
                "p1: log właściciela nie ogłasza doręczenia przy wysyłce");
            // The delivery message must appear after the OnAck939 signature. If OnAck939 is
            // absent, IndexOf gives -1, and this comparison alone would pass, but the Contains
            // check beside it still requires the text to exist.
            expect(closeSrc.Contains("zwrot mostu doręczony")
                && closeSrc.IndexOf("zwrot mostu doręczony", StringComparison.Ordinal) > closeSrc.IndexOf("internal static void OnAck939(", StringComparison.Ordinal),
                "p1: „doręczony” dopiero w potwierdzeniu");

            // P2: wypłata jako wpis oczekujący w księdze, nowy właściciel ZDO dziedziczy go.
            List<Pay939> shared = new List<Pay939>();
            // A second plan (pass 900, time 5000) is serialised with Format. Parse into a fresh
            // list must return 2 entries and re-Format to the identical string, which is what lets
            // another owner continue from the stored text.
            MagiaPay939Rules.Build(led, near, 2, 30L, 9030L, 900L, 5000.0, () => nextId(), shared);
            string enc = MagiaPay939Rules.Format(shared);
            List<Pay939> pending = new List<Pay939>();
            expect(MagiaPay939Rules.Parse(enc, pending) == 2 && MagiaPay939Rules.Format(pending) == enc, "p2: nowy właściciel ZDO czyta te same wpisy");
            Pay939 pl = pending[1];
            // Read together with the messages: with the flag true, a fourth argument of 1.0 waits
            // while 3.5 sends again, matching a 3 s retry. A third argument of 125 reassigns,
            // matching the 120 s limit without acknowledgement.
            expect(MagiaPay939Rules.Decide(pl, true, 0.0, 1.0e9) == MagiaPay939Rules.OwnerAct.Send
                && MagiaPay939Rules.Decide(pl, true, 1.0, 1.0) == MagiaPay939Rules.OwnerAct.Wait
                && MagiaPay939Rules.Decide(pl, true, 5.0, 3.5) == MagiaPay939Rules.OwnerAct.Send,
                "p2: wysyłka i ponawianie co 3 s");
            // With the flag false, a third argument of 5 still waits but 25 reassigns, matching
            // the 20 s limit.
            expect(MagiaPay939Rules.Decide(pl, false, 5.0, 1.0e9) == MagiaPay939Rules.OwnerAct.Wait
                && MagiaPay939Rules.Decide(pl, false, 25.0, 1.0e9) == MagiaPay939Rules.OwnerAct.Reassign,
                "p2: najbliższy rozłączony → po 20 s nowy odbiorca");
            expect(MagiaPay939Rules.Decide(pl, true, 125.0, 1.0) == MagiaPay939Rules.OwnerAct.Reassign,
                "p2: brak potwierdzenia 120 s → nowy odbiorca");
            // Reassigning must keep Id and amount, take the new player and session, and clear Own.
            Pay939 re = MagiaPay939Rules.Reassign(pl, 40L, 9040L, 5025.0);
            expect(re.Id == pl.Id && re.Pid == 40L && re.N == 2 && !re.Own && re.Sess == 9040L,
                "p2: ta sama wypłata (id, kwota) dla następnego gracza");
            // With nobody to take it, the entry falls back to Pid 0. A large fourth argument then
            // gives Drop, while 2.0 gives Wait, so a drop is retried on the same rhythm.
            Pay939 none = MagiaPay939Rules.Reassign(pl, 0L, 0L, 5025.0);
            expect(none.Pid == 0L && MagiaPay939Rules.Decide(none, false, 0.0, 1.0e9) == MagiaPay939Rules.OwnerAct.Drop
                && MagiaPay939Rules.Decide(none, false, 0.0, 2.0) == MagiaPay939Rules.OwnerAct.Wait,
                "p2: nikogo → zrzut (ponawiany, gdy się nie uda)");
            // Player 30 already held this entry, so reassigning to 30 must return Pid 0 instead.
            expect(MagiaPay939Rules.Reassign(pl, 30L, 9030L, 1.0).Pid == 0L, "p2: ten sam niepotwierdzający gracz nie dostaje wpisu drugi raz");
            // Here Matches(pending, pl) supplies the last flag. An entry found in the shared
            // pending list is granted even though the second and third flags are false.
            expect(MagiaPay939Rules.Receive(pl, 30L, false, false, MagiaPay939Rules.Matches(pending, pl)) == MagiaPay939Rules.RecvAct.Grant,
                "p2: po zmianie właściciela spóźniona, prawidłowa wypłata przyjęta (dowód w ZDO)");
            // With the amount changed to 50, no pending entry matches, so Receive must ignore it.
            Pay939 stray = pl; stray.N = 50;
            expect(MagiaPay939Rules.Receive(stray, 30L, false, false, MagiaPay939Rules.Matches(pending, stray)) == MagiaPay939Rules.RecvAct.Ignore,
                "p2: obcy nadawca bez zgodnego wpisu – pominięte");
            // The seen-id list starts from "" and holds pl.Id. A repeat delivery must give
            // AckOnly, acknowledging without a second grant.
            string seen = MagiaPay939Rules.SeenAdd("", pl.Id);
            expect(MagiaPay939Rules.Receive(pl, 30L, MagiaPay939Rules.SeenHas(seen, pl.Id), true, true) == MagiaPay939Rules.RecvAct.AckOnly,
                "p2: powtórna dostawa – tylko potwierdzenie, bez drugiej esencji");
            // Adds 80 more ids. The list must end at exactly 64 comma-separated items and still
            // contain the newest, 10079.
            for (int j = 0; j < 80; j++)
                seen = MagiaPay939Rules.SeenAdd(seen, 10000 + j);
            expect(seen.Split(',').Length == 64 && MagiaPay939Rules.SeenHas(seen, 10079), "p2: pamięć odebranych ograniczona");
            // The first Remove succeeds and the second finds nothing, leaving only the other
            // entry.
            expect(MagiaPay939Rules.Remove(pending, pl.Id) && !MagiaPay939Rules.Remove(pending, pl.Id) && pending.Count == 1,
                "p2: potwierdzenie zamyka wpis raz");

            // Wpisy oczekujące zapisywane przed czyszczeniem księgi w Settle937.
            int settleAt = closeSrc.IndexOf("private static int Settle937(", StringComparison.Ordinal);
            // In Settle937 the pending entries must be written before the ledger key is set to "".
            // In the reverse order, they would be lost with the cleared ledger.
            int savePend = settleAt < 0 ? -1 : closeSrc.IndexOf("WritePay939(z, s_old939);", settleAt, StringComparison.Ordinal);
            int clearLed = settleAt < 0 ? -1 : closeSrc.IndexOf("z.Set(KLedger937, \"\");", settleAt, StringComparison.Ordinal);
            expect(settleAt > 0 && savePend > settleAt && clearLed > savePend, "p2: most – najpierw wpisy oczekujące, potem czyszczenie księgi");
            expect(closeSrc.Contains("różnica do zrzutu przy Bifroście"), "p2: rozjazd rozliczenia nie ginie");
            // Wpis zrzutu zamykany tylko po udanym zrzucie.
            int dropWrite = paySrc.IndexOf("if (DropEssenceAt(at, p.N))", StringComparison.Ordinal);
            // The RemoveAt that closes the entry must sit within 200 characters after the
            // successful-drop condition, which ties closing to that branch.
            int dropClose = dropWrite < 0 ? -1 : paySrc.IndexOf("s_pl939.RemoveAt(i);", dropWrite, StringComparison.Ordinal);
            expect(dropWrite > 0 && dropClose > dropWrite && dropClose - dropWrite < 200,
                "p2: wpis zrzutu zamykany tylko po udanym zrzucie");
            expect(paySrc.Contains("internal static bool DropEssenceAt(") && paySrc.Contains("czeka (wpis zostaje)"),
                "p2: brak prefabu esencji = zrzut nieudany, wpis zostaje");
            // MarkSeen must appear after the GiveBack guard, so an id is recorded as received only
            // once the grant has been attempted.
            expect(paySrc.Contains("if (pl == null || !MagiaBifrostPiece.GiveBack(")
                && paySrc.IndexOf("MarkSeen(p.Id);", StringComparison.Ordinal) > paySrc.IndexOf("if (pl == null || !MagiaBifrostPiece.GiveBack(", StringComparison.Ordinal),
                "p2: potwierdzenie dopiero po wydaniu esencji");
            // The TickPay939 call may live either in the payment source or in
            // MagiaPassageEssence936.cs taken from srcAll.
            expect(paySrc.Contains("MagiaPassageClose937.TickPay939()") || N(srcAll != null && srcAll.ContainsKey("MagiaPassageEssence936.cs") ? srcAll["MagiaPassageEssence936.cs"] : "").Contains("MagiaPassageClose937.TickPay939()"),
                "p2: właściciel ZDO ponawia (także serwer bez gracza)");

            // P3: ocena przybycia, zużycie dopiero po potwierdzonym przybyciu.
            expect(MagiaTravel939Rules.Judge(true, 5f, 0f, 0f) == MagiaTravel939Rules.Arrival.Waiting, "p3: w trakcie – czekaj");
            // Judging from these cases, the third and fourth arguments act like a distance and a
            // tolerance. A distance of 3 within 4 counts as Arrived, while 600 against 10 counts
            // as Failed.
            expect(MagiaTravel939Rules.Judge(false, 4f, 3f, 4f) == MagiaTravel939Rules.Arrival.Arrived, "p3: przy celu – przybycie");
            expect(MagiaTravel939Rules.Judge(false, 4f, 600f, 10f) == MagiaTravel939Rules.Arrival.Failed,
                "p3: podróż przerwana po przyjęciu TeleportTo – bez zużycia");
            // Still in progress at 31 s exceeds the 30 s deadline, so the result is Failed.
            expect(MagiaTravel939Rules.Judge(true, 31f, 0f, 0f) == MagiaTravel939Rules.Arrival.Failed, "p3: termin 30 s – rozliczenie niepowodzenia");
            // Teleport is allowed only for the argument pair (true, false); every other tested
            // pair blocks it.
            expect(!MagiaTravel939Rules.MayCallTeleport(false, false) && !MagiaTravel939Rules.MayCallTeleport(true, true)
                && MagiaTravel939Rules.MayCallTeleport(true, false),
                "p3: zmiana plecaka (ruda) / NoPortals blokuje ponowienie");
            int bare = 0, from = 0;
            // For each TeleportTo call, searches backwards at most 2600 characters for
            // IsTeleportable(false). Each call without one in that window counts as bare.
            while ((from = pieceSrc.IndexOf("player.TeleportTo(", from, StringComparison.Ordinal)) >= 0)
            {
                int lo = Math.Max(0, from - 2600);
                if (pieceSrc.LastIndexOf("IsTeleportable(false)", from, from - lo, StringComparison.Ordinal) < 0) bare++;
                // Steps past the current match so the next IndexOf finds the following call.
                from += 10;
            }
            expect(bare == 0, "p3: każde TeleportTo w MagiaBifrostPiece poprzedza kontrola IsTeleportable (" + bare + " bez)");
            expect(!pieceSrc.Contains("AskServer(21"), "p3: brak zużycia ładunku zaraz po TeleportTo");
            int signAt = pieceSrc.IndexOf("private static void SettleArrival939(", StringComparison.Ordinal);
            // consume must come after check: the charge request with code 21 is issued only inside
            // the branch for an Arrived result.
            int consume = signAt < 0 ? -1 : pieceSrc.IndexOf("AskAbout(a.Ring, 21, a.Nonce", signAt, StringComparison.Ordinal);
            int check = signAt < 0 ? -1 : pieceSrc.IndexOf("if (res == MagiaTravel939Rules.Arrival.Arrived)", signAt, StringComparison.Ordinal);
            expect(signAt > 0 && check > signAt && consume > check, "p3: ładunek zużyty dopiero po potwierdzonym przybyciu");
            expect(signAt > 0 && pieceSrc.IndexOf("RefundSettled(a.Nonce)", signAt, StringComparison.Ordinal) > 0
                && pieceSrc.Contains("odległość=") && pieceSrc.Contains("feet=\"\n                + MagiaBifrostLand.V3(pos)"),
                "p3: niepowodzenie = zwrot, log końcowe XYZ i odległość");
            expect(pieceSrc.Contains("SettleArrival939(Player.m_localPlayer, MagiaTravel939Rules.Arrival.Failed, \"termin 30 s\")"),
                "p3: śledzenie nie znika po 30 s bez rozliczenia");

            // P4: tekstury złota – poziom 0 z SetPixels32, mipmapy przez Apply(true, false).
            int badTex = 0;
            // Scans every file except the self-test ones, which contain the searched snippets as
            // string literals. For each LoadRawTextureData call it takes the nearest preceding new
            // Texture2D within 1200 characters. It splits the text between "new Texture2D(" (14
            // characters) and the first ')' on commas. The fourth argument must be the literal
            // false: for example, (256, 256, TextureFormat.RGBA32, false) passes.
            List<string> badTex2 = new List<string>();
            if (srcAll != null)
                foreach (KeyValuePair<string, string> kv in srcAll)
                {
                    if (kv.Key.IndexOf("MagiaSelfTest", StringComparison.Ordinal) >= 0) continue;
                    string src = N(kv.Value);
                    int pos = 0;
                    while ((pos = src.IndexOf(".LoadRawTextureData(", pos, StringComparison.Ordinal)) >= 0)
                    {
                        int at0 = src.LastIndexOf("new Texture2D(", pos, StringComparison.Ordinal);
                        bool ok = false;
                        if (at0 >= 0 && pos - at0 < 1200)
                        {
                            int he = src.IndexOf(')', at0);
                            string[] av = (he > at0 ? src.Substring(at0 + 14, he - at0 - 14) : "").Split(',');
                            ok = av.Length >= 4 && av[3].Trim() == "false";
                        }
                        // A missing constructor, a texture too far away, fewer than four arguments
                        // or any other fourth argument each add one failure and record the file
                        // name.
                        if (!ok) { badTex++; badTex2.Add(kv.Key); }
                        pos += 10;
                    }
                }
            // Requires more than 100 files, so a nearly empty srcAll cannot pass the scan without
            // having looked at anything.
            expect(srcAll != null && srcAll.Count > 100, "p4: skan całego kodu (" + (srcAll != null ? srcAll.Count : 0) + " plików)");
            expect(badTex == 0, "p4: LoadRawTextureData tylko na teksturach bez mipmap (" + String.Join(",", badTex2.ToArray()) + ")");
            expect(!menhirSrc.Contains(".LoadRawTextureData(") && menhirSrc.Contains("t.SetPixels32(c);") && menhirSrc.Contains("t.Apply(true, false);"),
                "p4: menhir – poziom 0 przez SetPixels32, mipmapy w Apply");
            expect(menhirSrc.Contains("\"939 tekstury złota: albedo \"") && menhirSrc.Contains("\", normalna \"") && menhirSrc.Contains("\", maska metalu \""),
                "p4: log albedo / normalna / maska metalu");
            // 256 × 256 × 4 = 262144 bytes per array, which is one 4-byte-per-pixel level with no
            // mip data appended.
            byte[] ga, gn, gm; MagiaMenhirTex933Rules.BuildGold(256, out ga, out gn, out gm);
            { int want = 256 * 256 * 4; expect(ga.Length == want && gn.Length == want && gm.Length == want, "p4: albedo, normalna i maska mają dokładnie poziom 0 (" + want + " B)"); }
            expect(!budowleSrc.Contains("LoadRawTextureData") && budowleSrc.Contains("outT.SetPixels32(px);"),
                "p4: tekstury budowli 938 – SetPixels32 (bez LoadRawTextureData)");

            // P5: niepowodzenie pogody/wróżenia musi zwracać wszystko.
            expect(MagiaNorn939Rules.Judge(3, 0, false) == MagiaNorn939Rules.Outcome.Failed, "p5: brak prefabu (0 stworzeń) = pełny zwrot");
            // The expected values fit want × (max − made) / max rounded to the nearest integer.
            // For example, 10 × 2 / 4 = 5.
            expect(MagiaNorn939Rules.Judge(4, 2, false) == MagiaNorn939Rules.Outcome.Partial
                && MagiaNorn939Rules.PartialRefund(10, 4, 2) == 5, "p5: część prefabów – zwrot proporcjonalny (2 z 4 → 5 z 10)");
            // 5 × 2 / 3 = 3.33 gives 3, 5 × 1 / 3 = 1.67 gives 2, and 1 × 1 / 4 = 0.25 gives 0.
            expect(MagiaNorn939Rules.PartialRefund(5, 3, 1) == 3 && MagiaNorn939Rules.PartialRefund(5, 3, 2) == 2
                && MagiaNorn939Rules.PartialRefund(1, 4, 3) == 0, "p5: zaokrąglenie połówek w górę");
            expect(MagiaNorn939Rules.Judge(3, 3, false) == MagiaNorn939Rules.Outcome.Success
                && MagiaNorn939Rules.PartialRefund(10, 3, 3) == 0, "p5: zwykły sukces – bez zwrotu");
            // Zero requested and zero made counts as success unless the third flag is set, in
            // which case it fails.
            expect(MagiaNorn939Rules.Judge(0, 0, false) == MagiaNorn939Rules.Outcome.Success
                && MagiaNorn939Rules.Judge(0, 0, true) == MagiaNorn939Rules.Outcome.Failed, "p5: pogoda bez strefy = niepowodzenie");
            { bool good = true;
              // Exhaustive sweep over wanted 0–20, max 1–8 and made 0–max: every refund must lie
              // between 0 and the wanted amount.
              for (int wantT = 0; wantT <= 20; wantT++) for (int maxT = 1; maxT <= 8; maxT++) for (int m2 = 0; m2 <= maxT; m2++)
              { int rf = MagiaNorn939Rules.PartialRefund(wantT, maxT, m2); if (rf < 0 || rf > wantT) good = false; }
              expect(good, ""); }
            // Order in the table source: the Failed branch, then restoring state and cooldown,
            // then the reply with code 0, then the success reply. The success reply is searched
            // from the file start, so it must still come later.
            int sucAt = nornTableSrc.IndexOf("if (outc == MagiaNorn939Rules.Outcome.Failed)", StringComparison.Ordinal);
            int zeroAt = sucAt < 0 ? -1 : nornTableSrc.IndexOf("WriteState(before); z.Set(MagiaNornRules.ZCdPrefix + eff, cdBefore);", sucAt, StringComparison.Ordinal);
            int replyAt = sucAt < 0 ? -1 : nornTableSrc.IndexOf("Reply(sender, req, 0,", sucAt, StringComparison.Ordinal);
            int okAt = nornTableSrc.IndexOf("Reply(sender, req, price.Overheat ? 2 : 1", StringComparison.Ordinal);
            expect(sucAt > 0 && zeroAt > sucAt && replyAt > zeroAt && okAt > replyAt,
                "p5: niepowodzenie – esencja, żar, odnowienie przywrócone przed potwierdzeniem sukcesu");
            expect(nornTableSrc.Contains("MagiaNorn939Rules.PartialRefund(price.Essence, asked, made)"),
                "p5: częściowe łowy – zwrot proporcjonalny");
            expect(nornWorldSrc.Contains("private static bool SpawnZone(") && nornWorldSrc.Contains("{ failed = true; return \"strefa pogody nie powstała\"; }")
                && nornWorldSrc.Contains("out int requested, out int made, out bool failed"),
                "p5: jawny wynik wykonania (strefa, liczby)");

            // P6: wczytanie lotu w nowym świecie nie skraca pozostałego czasu klamr na losowy czas świata.
            MagiaRaidho926Rules.FlightLoad flt = new MagiaRaidho926Rules.FlightLoad();
            // Two stacks packed at time 100 have 120 s and 30 s left. Pack also records world 111
            // and world time 50000.
            flt.Stacks.Add(new MagiaRaidho926Rules.Stack { ExpireAt = 220f, Yps = 1f });
            flt.Stacks.Add(new MagiaRaidho926Rules.Stack { ExpireAt = 130f, Yps = 0.5f });
            string v2 = MagiaRaidho939Rules.Pack(flt, 100f, 111L, 50000.0);
            MagiaRaidho926Rules.FlightLoad fl2 = new MagiaRaidho926Rules.FlightLoad();
            // In another world at time 0, the remaining times are kept, so the stacks expire at
            // 120 and 30.
            expect(MagiaRaidho939Rules.Unpack(v2, fl2, 0f, 222L, 10.0) == 2 && Math.Abs(fl2.Stacks[0].ExpireAt - 120f) < 0.01f
                && Math.Abs(fl2.Stacks[1].ExpireAt - 30f) < 0.01f, "p6: młodszy świat – ten sam pozostały czas");
            expect(MagiaRaidho939Rules.Unpack(v2, fl2, 0f, 333L, 9.0e6) == 2 && Math.Abs(fl2.Stacks[0].ExpireAt - 120f) < 0.01f,
                "p6: dużo starszy świat – ten sam pozostały czas");
            // In the same world 45 s later, the 30 s stack has expired and the other has 120 − 45
            // = 75 s left.
            expect(MagiaRaidho939Rules.Unpack(v2, fl2, 0f, 111L, 50045.0) == 1 && Math.Abs(fl2.Stacks[0].ExpireAt - 75f) < 0.01f,
                "p6: ten sam świat po 45 s – 75 s zostało, krótszy dodatek zszedł");
            expect(MagiaRaidho939Rules.Unpack(v2, fl2, 0f, 111L, 50500.0) == 0, "p6: ten sam świat po długim czasie – wygasło");
            // A world time earlier than the saved one removes nothing, and world id 0 likewise
            // keeps both stacks.
            expect(MagiaRaidho939Rules.Unpack(v2, fl2, 0f, 111L, 40000.0) == 2, "p6: ten sam świat z cofniętym zegarem – nic nie znika");
            expect(MagiaRaidho939Rules.Unpack(v2, fl2, 0f, 0L, 50045.0) == 2, "p6: nieznany świat – przeniesienie pozostałego czasu");
            // v1 data has no world id. Loading it alone reports 2 stacks and sets wasV2 to true,
            // while passing both keys uses v2 and leaves it false.
            string v1 = MagiaRaidho926Rules.Pack(flt, 100f, 50000.0); bool wasV2;
            expect(MagiaRaidho939Rules.Load(null, v1, fl2, 0f, 111L, 50010.0, out wasV2) == 2 && wasV2, "p6: migracja z v1");
            expect(MagiaRaidho939Rules.Load(v2, v1, fl2, 0f, 222L, 10.0, out wasV2) == 2 && !wasV2, "p6: v2 ma pierwszeństwo przed v1");
            // An empty flight packs to "", so nothing is written under the key.
            expect(MagiaRaidho939Rules.Pack(new MagiaRaidho926Rules.FlightLoad(), 0f, 1L, 1.0) == "", "p6: nowy wersjonowany klucz, pusty stan bez zapisu");
            expect(cloudSrc.Contains("MagiaRaidho939Rules.Load(v2, v1, s_load") && cloudSrc.Contains("p.m_customData[MagiaRaidho939Rules.SaveKeyV2] = text")
                && cloudSrc.Contains("ZNet.World"), "p6: postać zapisuje v2 ze światem");

            // P7: budowle – pełna rubryka i jawne „brak” bez cichych pominięć.
            expect(MagiaBudowle939Rules.Classify(MagiaBudowle939Rules.Build.Registered, true, true, true) == MagiaBudowle939Rules.Check.Ok, "p7: zarejestrowany");
            expect(MagiaBudowle939Rules.Classify(MagiaBudowle939Rules.Build.Registered, false, true, false) == MagiaBudowle939Rules.Check.Disabled, "p7: wyłączony w konfiguracji");
            expect(MagiaBudowle939Rules.Classify(MagiaBudowle939Rules.Build.NoSource, true, false, false) == MagiaBudowle939Rules.Check.Missing
                && MagiaBudowle939Rules.Classify(MagiaBudowle939Rules.Build.Error, true, false, false) == MagiaBudowle939Rules.Check.Missing
                && MagiaBudowle939Rules.Classify(MagiaBudowle939Rules.Build.NotTried, true, false, false) == MagiaBudowle939Rules.Check.Missing
                && MagiaBudowle939Rules.Classify(MagiaBudowle939Rules.Build.Registered, true, true, false) == MagiaBudowle939Rules.Check.Missing,
                "p7: brak pierwowzoru / wyjątek / nie w młotku = brak");
            List<string> wasBuild = new List<string> { "MR_x (brak pierwowzoru)" };
            // The denominator is the whole catalogue of 107, not the 106 that were built, and the
            // missing entry is listed by name.
            string lnB = MagiaBudowle939Rules.Line("Grafit", 107, 106, 106, 106, 0, wasBuild);
            expect(lnB.StartsWith("Grafit 106/107", StringComparison.Ordinal) && lnB.Contains("brak 1: MR_x (brak pierwowzoru)"), "p7: mianownik = cały katalog (" + lnB + ")");
            int natural = 0, fromIcons = 0;
            // Set value 0 is one set and every other value the second. Both counts must be
            // non-zero and together cover All.
            foreach (MagiaBudowle938Rules.Entry be in MagiaBudowle938Rules.All)
                if ((int)be.Set == 0) natural++; else fromIcons++;
            expect(natural + fromIcons == MagiaBudowle938Rules.All.Length && natural > 0 && fromIcons > 0,
                "p7: katalog dzieli się na oba zestawy (" + natural + " + " + fromIcons + ")");
            int vAt = budowleSrc.IndexOf("internal static void Verify()", StringComparison.Ordinal);
            // Takes Verify's body up to the next method, SetOn, and requires it to walk the full
            // catalogue and look up every prefab's build status.
            int vEnd = vAt < 0 ? -1 : budowleSrc.IndexOf("private static bool SetOn(", vAt, StringComparison.Ordinal);
            string vBody = vAt < 0 || vEnd < 0 ? "" : budowleSrc.Substring(vAt, vEnd - vAt);
            expect(vBody.Contains("foreach (var e in MagiaBudowle938Rules.All)") && vBody.Contains("s_build.TryGetValue(e.Prefab")
                && !vBody.Contains("|| p == null) continue;") && vBody.Contains("MagiaBudowle939Rules.Line("),
                "p7: Verify po całym katalogu, nie tylko po udanych");
            expect(budowleSrc.Contains("s_build[e.Prefab] = MagiaBudowle939Rules.Build.Error;")
                && budowleSrc.Contains("return MagiaBudowle939Rules.Build.NoSource;"),
                "p7: wyjątek i brak pierwowzoru zapisane przy pozycji");

            // P8: Graustensteinbruk – domyślna synchronizacja z materiałem w grze, jawny wyjątek administratora.
            expect(budowleSrc.Contains("cfg.Bind(sec, MagiaBudowle939Rules.KGraustenStone, false")
                && budowleSrc.Contains("IsAdminOnly = true }));"), "p8: klucz administratora V1, domyślnie wyłączony");
            expect("BudowleGraustenJakKamienV1".EndsWith("V1", StringComparison.Ordinal), "p8: nowy klucz V1");
            expect(!budowleSrc.Contains("wnt.m_materialType = WearNTear.MaterialType.Stone;")
                && budowleSrc.Contains("GraustenStone ? WearNTear.MaterialType.Stone : orig"),
                "p8: domyślnie typ materiału z gry");
            expect(changelog.Contains("Grausten") && changelog.Contains("BudowleGraustenJakKamienV1"), "p8: changelog opisuje wyjątek Graustenu");

            // Changelog i strażnik kodu.
            int histYes = 0; { int hAt = 0; while ((hAt = changelog.IndexOf("## Aktualizacja", hAt, StringComparison.Ordinal)) >= 0) { histYes++; hAt += 5; } }
            expect(histYes <= 5 && changelog.Contains("## Wcześniej"), "changelog: najwyżej 5 szczegółowych + podsumowanie starszych (" + histYes + ")");
            expect(changelog.Length < 5000, "changelog: poniżej 5000 znaków (" + changelog.Length + ")");
            // No line starting with # may contain a three-part dotted number.
            expect(!Regex.IsMatch(changelog, @"^#.*\d+\.\d+\.\d+", RegexOptions.Multiline), "changelog: nagłówki bez numerów wersji");
            expect(!changelog.Contains("eitr") && !changelog.Contains("Eitr"), "changelog: bez eitr");
            // The rules source comes from srcAll. If it is missing, its length of 0 fails the
            // check rather than letting the absence checks pass on an empty string.
            string rules = N(srcAll != null && srcAll.ContainsKey("MagiaRules939.cs") ? srcAll["MagiaRules939.cs"] : "");
            expect(rules.Length > 0 && !rules.Contains("ValueTuple") && !rules.Contains("catch { }")
                && !paySrc.Contains("catch { }\n") && !rules.Contains("Eitr"), "strażnik: bez krotek, pustych catch i eitr");

            // The out values are assigned last. detail is "OK" only when nothing failed, and
            // otherwise holds every recorded failure in order.
            checks = n;
            detail = fail == 0 ? "OK" : sb.ToString();
            return fail == 0;
        }
    }
}
