/*
 * Handles the local client's side of Bifrost replies and the essence accounting around them.
 * Accept branches on the server's reply code: it travels at once, opens a bridge after charging a
 * fee, refunds, waits, refuses, or records the payment and starts a jump to a map point. Prepaid
 * essence is held in instance fields (_prepaidEssence, _splitPed, _prepaidAt, _prepaidNonce) until
 * a reply consumes it, a refund returns it or TickPrepaidTimeout expires it. Payments are also
 * written as nonce-keyed entries with a status character into the book string stored under KBook
 * on the player's own ZDO. RefundNonce, ConfirmRefund, RetryPendingRefund and ReconcileNow move
 * those statuses forward, giving essence or a heart back to the inventory or asking the pedestal
 * to refund. Pedestal refunds run directly on the server and otherwise go out through AskAbout as
 * request 23.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class MagiaBifrostPiece : MonoBehaviour, Hoverable, Interactable
    {
        // Odpowiedź serwera na wybór celu: przelot, zwrot, oczekiwanie albo odmowa.
        private void Accept(int code, int price, long nonce, string target, bool withPos, float jx, float jy, float jz)
        {
            // Every branch acts on the local player, so with no local player the reply is dropped
            // before _nonce or any other state changes.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // The reply's nonce becomes current before the dispatch, so the book writes in the
            // code 1 path use it; code 5 replaces it with a fresh nonce and refusals clear it.
            _nonce = nonce;
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag Accept code=" + code + " price=" + price + " target=" + target + " mounting=" + _mounting);
            // Code 2 carries a direct jump position in jx, jy, jz. OneJump checks it against the
            // last nonce that already travelled (_went) and whether a jump is pending or travel is
            // active, so a repeated reply cannot start a second trip.
            if (code == 2)
            {
                if (!MagiaBifrostAuthRules.OneJump(_went, nonce, _pendJump || _travelActive))
                {
                    return;
                }
                // The nonce is recorded before BeginTravel, and that record is what lets OneJump
                // turn away a duplicate of this reply.
                _went = nonce;
                BeginTravel(new Vector3(jx, jy, jz), true, true, false, 0, false);
                return;
            }

            if (code == 5)
            {
                // Wybrano drugi Bifrost — pobieramy opłatę za otwarcie mostu i prosimy serwer o most.
                MagiaBifrostMapView.EndChoose(false);
                _mounting = false;
                // The bridge fee is five minutes' worth of essence from the config read, e.g.
                // EssencePerMinute 3 gives cost 15. A negative setting is clamped to zero, and a
                // zero cost skips payment entirely.
                int cost = MagiaBifrostBoot.Read().EssencePerMinute * 5;
                if (cost < 0)
                {
                    cost = 0;
                }
                int prepaidNow = 0;
                string why;
                // When payment fails, nothing is stored and no request is sent; the player sees
                // the reason text that ClientPayEssence returned.
                if (cost > 0 && !ClientPayEssence(player, Zdo(), cost, out prepaidNow, out why))
                {
                    Outcome(player, why);
                    return;
                }
                _prepaidEssence = prepaidNow;
                // _splitPed records the share the pedestal is expected to cover when the player
                // paid only part of the fee, e.g. cost 15 with prepaidNow 10 leaves 5. A full
                // payment, or a pedestal-only payment with prepaidNow 0, leaves it zero.
                _splitPed = (prepaidNow > 0 && prepaidNow < cost) ? cost - prepaidNow : 0;
                // _prepaidAt starts the clock that TickPrepaidTimeout checks; zero means no
                // essence is being held.
                _prepaidAt = prepaidNow > 0 ? Time.time : 0f;
                // A fresh nonce identifies the bridge request, and _prepaidNonce ties the held
                // essence to that nonce so refund logic can match the payment to a later reply.
                _nonce = FreshNonce();
                _prepaidNonce = prepaidNow > 0 ? _nonce : 0L;
                // The prepaid amount goes with request 1 under the new nonce.
                AskServer(1, _nonce, (long)prepaidNow, 0L);
                Outcome(player, "Wybrano drugi Bifrost. Most się otwiera — wejdź do środka kręgu, gdy będzie gotowy.");
                return;
            }

            // Code 10 rejects the target. The held prepayment is returned first. The server's text
            // is shown unless it is empty or contains the cancel word, in which case a generic
            // message replaces it.
            if (code == 10)
            {
                RefundPrepaidEssence(player);
                MagiaBifrostMapView.EndChoose(false);
                string m10 = (target != null && target.Length > 0) ? target : "Nie można wybrać tego celu.";
                if (m10.IndexOf("Anulowano", StringComparison.Ordinal) >= 0)
                {
                    m10 = "Nie można wybrać tego celu.";
                }

                Outcome(player, m10);

                // Cel zniknął albo się zmienił — wracamy do wyboru.
                bool staleArrival = target == "Nie ma takiego urządzenia." || target == "Cel się zmienił.";
                ZDO gone = Zdo();
                if (staleArrival && gone != null)
                {
                    BeginChoose(gone);
                }

                return;
            }

            if (code == 11)
            {
                // Code 11 means the far end did not open. Both the held prepayment and any book
                // entries under the reply's nonce are refunded.
                RefundPrepaidEssence(player);
                MagiaBifrostMapView.EndChoose(false);
                Outcome(player, (target != null && target.Length > 0) ? target : "Drugi koniec się nie otworzył.");
                RefundNonce(nonce);
                return;
            }

            if (MagiaBifrostAudit923Rules.ReplyIsRefund(code, target))
            {
                // Refund replies are recognised by ReplyIsRefund. Code 13 or the target text
                // refund-fail marks the refund as failed and anything else as succeeded, and
                // ConfirmRefund then moves the book entries for that nonce.
                bool refundOk = code != 13 && target != "refund-fail";
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag Accept REFUND ok=" + refundOk + " code=" + code + " price=" + price + " nonce=" + nonce + " src=" + target);
                ConfirmRefund(nonce, refundOk);
                return;
            }

            // Kody 6 i 8: czekamy na właściciela drugiego końca.
            if (code == 6 || code == 8)
            {
                // Codes 6 and 8 record when the wait began in _code6WatchAt; code 1 resets it to
                // -1 just below.
                _code6WatchAt = Time.time;
                Outcome(player, (target != null && target.Length > 0) ? target : MagiaBifrostAudit901Rules.WaitingOwnerMessage());
                return;
            }

            if (code == 1)
            {
                _code6WatchAt = -1f;
            }

            // Any code other than 1 that reaches this point is a refusal. Selection ends, the
            // large map shrinks only when RefusalClosesMap agrees given whether choosing was on
            // and the map is open, and _nonce is cleared.
            if (code != 1)
            {
                bool wasChoosing = MagiaBifrostMapView.Choosing;
                MagiaBifrostMapView.EndChoose(false);
                // The map handling is wrapped so that an exception there is only logged and the
                // refusal message is still shown.
                try
                {
                    Minimap mm = Minimap.instance;
                    bool mapOpenNow = mm != null && mm.m_largeRoot != null && mm.m_largeRoot.activeSelf;
                    if (MagiaRaidho925Rules.RefusalClosesMap(wasChoosing, mapOpenNow))
                    {
                        mm.SetMapMode(Minimap.MapMode.Small);
                    }
                }
                catch (Exception e)
                {
                    MagiaLog.Site("Bifrost.RefuseMap", e);
                }

                Outcome(player, code == 0 ? "Podejdź bliżej kręgu Bifrostu albo jego piedestału. (kod 0)" : "Odmowa (kod " + code + ").");
                _nonce = 0;
                return;
            }

            // Only code 1 reaches here. The payment is recorded in the player's book, which is
            // read and written only while this client owns the player's ZNetView.
            ZNetView view = player.GetComponent<ZNetView>();
            ZDO book = (view != null && view.IsValid()) ? view.GetZDO() : null;
            // Without an owned book nothing can be recorded, so the mount hold on this Bifrost for
            // the reply nonce is released and the failure is shown.
            if (book == null || !view.IsOwner())
            {
                MagiaBifrostMapView.EndChoose(false);
                ZDO held = Zdo();
                if (held != null)
                {
                    ReleaseMountHold(held, nonce);
                }
                Outcome(player, "Nie udało się pobrać opłaty (brak księgi gracza).");
                MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag Accept book/owner fail bookNull=" + (book == null));
                return;
            }
            ZDO ring = Zdo();
            Inventory inv = player.GetInventory();
            // While mounting, the book gets an entry with status 'h' and amount 1 under _nonce,
            // naming this ring's ZDO id, and the method stops without travel.
            if (_mounting)
            {
                book.Set(KBook, MagiaBifrostAuthRules.PutFull(book.GetString(KBook, ""), _nonce, 'h',
                    ring != null ? ring.m_uid.UserID : 0L, ring != null ? ring.m_uid.ID : 0L, 1));
                _mounting = false;
                return;
            }
            // The prepaid state is copied into locals and cleared at once, so a later timeout or
            // refund cannot return the same essence a second time.
            int prepaid = _prepaidEssence;
            long prepaidNonce = _prepaidNonce;
            int splitPed = _splitPed;
            _prepaidEssence = 0;
            _splitPed = 0;
            _prepaidAt = 0f;
            _prepaidNonce = 0;
            // A ring whose mr_bf_pay_src is 1 is treated as paid from the pedestal.
            bool ringPed = ring != null && ring.GetInt("mr_bf_pay_src", 0) == 1;
            // RefundToPedestal decides where a refund of this charge goes. If it goes to the
            // pedestal, invPay is the whole price; otherwise InventoryRefundAmount works out the
            // inventory's share from the price and the prepaid amount and nonce.
            bool pay = MagiaBifrost928Rules.RefundToPedestal(ringPed, prepaid, prepaidNonce, nonce);
            int invPay = pay ? price : MagiaBifrost928Rules.InventoryRefundAmount(price, prepaid, prepaidNonce, nonce);
            int invAfter = MagiaBifrostPedestalPiece.CountEssenceIn(inv);
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag Accept pay server-collected price=" + price + " ped=" + pay + " ringPed=" + ringPed + " clientPrepaid=" + prepaid + (prepaid > 0 ? "@" + prepaidNonce : "") + " target=" + target + " invEssence=" + invAfter);
            // Status 'p' with the price records a server-collected payment under _nonce;
            // ReconcileNow later settles it from the ring's bridge and hold state.
            book.Set(KBook, MagiaBifrostAuthRules.PutFull(book.GetString(KBook, ""), _nonce, 'p',
                ring != null ? ring.m_uid.UserID : 0L, ring != null ? ring.m_uid.ID : 0L, price));
            // The target text punkt means a jump to a saved map point; any other target only sends
            // request 3.
            if (target == "punkt") // punkt na mapie — skok do zapisanego miejsca
            {
                Vector3 back = player.transform.position;
                // The fallback landing point is the one stored on the ring, defaulting axis by
                // axis to the player's own position.
                float px = ring.GetFloat("mr_bf_px", back.x), py = ring.GetFloat("mr_bf_py", back.y), pz = ring.GetFloat("mr_bf_pz", back.z);
                float chX, chY, chZ;
                string chSrc;
                // ResolveLand chooses among the reply position (when withPos is set), the ring's
                // stored point and the player's position. chSrc names the source it used, and
                // whether that was reply is passed on to BeginTravel.
                bool chose = MagiaBifrostTravelRules.ResolveLand(withPos, jx, jy, jz, px, py, pz, back.x, back.y, back.z, out chX, out chY, out chZ, out chSrc);
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag Land src=" + chSrc + " withPos=" + withPos + " at=" + chX.ToString("0.##") + "," + chY.ToString("0.##") + "," + chZ.ToString("0.##") + " from=" + back.x.ToString("0.##") + "," + back.z.ToString("0.##") + " self=" + MagiaBifrostTravelRules.LandLooksLikeSelf(back.x, back.z, chX, chZ));
                // Brak celu albo cel w miejscu gracza — zwrot opłaty zamiast udawanego skoku.
                if (!chose || MagiaBifrostTravelRules.LandLooksLikeSelf(back.x, back.z, chX, chZ))
                {
                    // The reject path refunds in a fixed order: the main charge through
                    // RefundLandReject, then the pedestal share of a split payment (directly on
                    // the server, otherwise as request 23), then the book entry is marked 'r' so
                    // reconciliation will not refund it again.
                    RefundLandReject(inv, ring, invPay, pay, nonce);
                    if (splitPed > 0 && ring != null)
                    {
                        if (ZNet.instance != null && ZNet.instance.IsServer())
                        {
                            MagiaBifrostPedestalPiece.TryRefundPedEssence(ring, splitPed, nonce);
                        }
                        else
                        {
                            AskAbout(ring.m_uid, 23, nonce, splitPed, 0L);
                        }
                    }
                    book.Set(KBook, MagiaBifrostAuthRules.PutFull(book.GetString(KBook, ""), _nonce, 'r',
                        ring.m_uid.UserID, ring.m_uid.ID, price));
                    MagiaBifrostMapView.EndChoose(false);

                    if (ring != null)
                    {
                        // The mount hold taken under _nonce is released before the failure is
                        // shown.
                        ReleaseMountHold(ring, _nonce);
                    }

                    Outcome(player, "Cel skoku nie dotarł (sieć). Spróbuj ponownie.");
                    MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag Land REJECT self-or-missing src=" + chSrc);
                    return;
                }
                // Cel musi być odkryty albo zwiadowany (lub leżeć w strefie startowej).
                try
                {
                    // The fog check runs only when a minimap exists. A point passes when it is
                    // explored or scouted, or when IsStart205 accepts it.
                    if (Minimap.instance != null)
                    {
                        bool startFog = MagiaBifrostMapView.IsStart205(chX, chZ);
                        bool ok = MagiaBifrostScoutReveal.ExploredOrScouted(new Vector3(chX, chY, chZ),
                            out bool exploredYes, out bool scoutedYes) || startFog;
                        MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag Accept fog explored=" + exploredYes + " scouted=" + scoutedYes + " start=" + startFog + " → " + (ok ? "ok" : "mgła"));
                        if (!ok)
                        {
                            // A fogged target goes through the same refund, 'r' mark and hold
                            // release as the self-or-missing case.
                            RefundLandReject(inv, ring, invPay, pay, nonce);
                            if (splitPed > 0 && ring != null)
                            {
                                if (ZNet.instance != null && ZNet.instance.IsServer())
                                {
                                    MagiaBifrostPedestalPiece.TryRefundPedEssence(ring, splitPed, nonce);
                                }
                                else
                                {
                                    AskAbout(ring.m_uid, 23, nonce, splitPed, 0L);
                                }
                            }
                            book.Set(KBook, MagiaBifrostAuthRules.PutFull(book.GetString(KBook, ""), _nonce, 'r',
                                ring.m_uid.UserID, ring.m_uid.ID, price));
                            MagiaBifrostMapView.EndChoose(false);
                            if (ring != null)
                            {
                                ReleaseMountHold(ring, _nonce);
                            }
                            Outcome(player, "Cel w niewidocznej mgle — najpierw odkryj mapę.");
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception inside the fog check is logged, and travel still goes ahead.
                    MagiaLog.Site("Bifrost.PunktFog", e);
                }
                // Request 3 goes out before travel starts, and map selection is closed afterwards;
                // the price is passed to BeginTravel.
                AskServer(3, _nonce);
                BeginTravel(new Vector3(chX, chY, chZ), true, chSrc == "reply", true, price, false);
                MagiaBifrostMapView.EndChoose(false);
            }
            else
            {
                // A target that is not a map point sends request 3 only, and no local travel
                // starts here.
                AskServer(3, _nonce);
            }
        }

        // Pobór esencji pod wybór: najpierw ekwipunek; gdy piedestał ma tylko część ceny,
        // gracz dopłaca resztę; gdy płaci sam piedestał, pobiera ją serwer.
        internal static bool ClientPayEssence(Player player, ZDO ring, int price, out int prepaid, out string why)
        {
            // The outputs are set first so every early return leaves prepaid 0 and an empty
            // reason; a price of zero or less needs no payment.
            prepaid = 0;
            why = "";
            if (price <= 0)
            {
                return true;
            }
            Inventory inv = player != null ? player.GetInventory() : null;
            int invCount = MagiaBifrostPedestalPiece.CountEssenceIn(inv);
            int chestCount = inv != null ? MagiaKociolek967Chests.CountFor(inv, "MagiaRuniczna_Esencja", "$item_magiaruniczna_esencja", false) : 0;
            // own adds the inventory count to the chest count, and a negative chest count is
            // ignored.
            int own = invCount + (chestCount > 0 ? chestCount : 0);
            int ped = 0;
            // The pedestal share ped is computed only when the ring has a linked pedestal, with
            // DecidePayForRing filling it from own and price.
            bool linked = ring != null && MagiaBifrostPedestalPiece.TryGetLinkedPedestal(ring, out ZDO pedZdo);
            if (linked)
            {
                MagiaBifrostPedestalPiece.DecidePayForRing(ring, own, price, out ped);
            }
            // DecideEssencePay picks the source. Inventory takes the whole price now and reports
            // it as prepaid, while Pedestal leaves the collection to the server.
            MagiaBifrostPedestalRules.PaySrc src = MagiaBifrostPedestalRules.DecideEssencePay(linked, ped, own, price);

            if (src == MagiaBifrostPedestalRules.PaySrc.Inventory)
            {
                // If the take fails, the refusal text is built from the link state, the price and
                // own.
                if (!MagiaBifrostPedestalPiece.TakeEssenceFrom(inv, price))
                {
                    why = MagiaBifrostPedestalRules.EssenceRefuseMessage(linked, price, own);
                    return false;
                }
                prepaid = price;
                int invAfter = MagiaBifrostPedestalPiece.CountEssenceIn(inv);
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag ClientPay take=" + price + " ekwipunek=" + invCount + " skrzynie=" + chestCount + " po=" + invAfter);
                return true;
            }
            // A split payment applies when the pedestal holds part of the price and own covers the
            // rest, e.g. price 15, ped 10, own 8 takes 5 from the player. The prepaid 5 then lets
            // the caller work out that the pedestal owes 10.
            if (linked && ped > 0 && ped < price && ped + own >= price)
            {
                int take = price - ped;
                if (take > 0 && !MagiaBifrostPedestalPiece.TakeEssenceFrom(inv, take))
                {
                    why = MagiaBifrostPedestalRules.EssenceRefuseMessage(linked, price, own);
                    return false;
                }
                prepaid = take;
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag ClientPay brak w piedestale: z gracza " + take + " (ekwipunek " + invCount + ", skrzynie " + chestCount + "), reszta " + ped + " z piedestału");
                return true;
            }
            // Returning true with prepaid 0 leaves the whole collection to the server.
            if (src == MagiaBifrostPedestalRules.PaySrc.Pedestal)
            {
                return true; // serwer pobierze z piedestału
            }
            // Any other result is a refusal.
            why = MagiaBifrostPedestalRules.EssenceRefuseMessage(linked, price, own);
            return false;
        }

        // Zwrot zaliczki: część gracza do ekwipunku, część piedestału do piedestału.
        private void RefundPrepaidEssence(Player player)
        {
            int prepaid = _prepaidEssence;
            int splitPed = _splitPed;
            long prepaidNonce = _prepaidNonce;
            // With nothing held, the fields are only reset.
            if (prepaid <= 0 && splitPed <= 0)
            {
                _prepaidEssence = 0;
                _splitPed = 0;
                _prepaidAt = 0f;
                _prepaidNonce = 0;
                return;
            }
            // The player's share cannot be returned without a player, so everything stays held and
            // a later timeout tick runs the refund again.
            if (player == null && prepaid > 0)
            {
                return;
            }
            // If giving back the player's share fails, the whole state stays held and the pedestal
            // share is not requested yet, so both parts are settled together later.
            if (prepaid > 0 && !GiveBack(player.GetInventory(), "MagiaRuniczna_Esencja", prepaid))
            {
                return;
            }
            // The pedestal share is refunded against _prepaidNonce, directly on the server and
            // otherwise as request 23 to this ring.
            if (splitPed > 0)
            {
                ZDO ring = Zdo();
                if (ring != null)
                {
                    if (ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        MagiaBifrostPedestalPiece.TryRefundPedEssence(ring, splitPed, prepaidNonce);
                    }
                    else
                    {
                        AskAbout(ring.m_uid, 23, prepaidNonce, splitPed, 0L);
                    }
                }
            }
            // The fields are reset only once the player's share has been returned.
            _prepaidEssence = 0;
            _splitPed = 0;
            _prepaidAt = 0f;
            _prepaidNonce = 0;
        }

        /// <summary>
        /// Returns a rejected landing's charge. When LandRejectRefundsPedestal says so it goes to
        /// the pedestal, directly on the server or otherwise as request 23, and nothing is sent
        /// without a ZDO. Otherwise it goes back to the inventory. A price of zero or less does
        /// nothing.
        /// </summary>
        private static void RefundLandReject(Inventory inv, ZDO z, int price, bool fromPed, long nonce)
        {
            if (price <= 0)
            {
                return;
            }
            if (MagiaBifrostAudit913Rules.LandRejectRefundsPedestal(fromPed))
            {
                if (z != null)
                {
                    if (ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        MagiaBifrostPedestalPiece.TryRefundPedEssence(z, price, nonce);
                        return;
                    }
                    AskAbout(z.m_uid, 23, nonce, price, 0L);
                }
                return;
            }
            GiveBack(inv, "MagiaRuniczna_Esencja", price);
        }

        // Serwer nie odpowiedział w oknie rezerwacji — oddajemy zaliczkę.
        private void TickPrepaidTimeout()
        {
            // Runs only while essence is held and has a start time; PrepaidTimedOut compares its
            // age with HoldWindowSec.
            if (_prepaidEssence <= 0 || _prepaidAt <= 0f)
            {
                return;
            }
            if (!MagiaBifrostAudit913Rules.PrepaidTimedOut(_prepaidAt, Time.time, HoldWindowSec))
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // A failed give-back leaves the fields set, so a later tick runs the refund again.
            RefundPrepaidEssence(player);
            MagiaBifrostMapView.EndChoose(false);
            if (player != null)
            {
                Outcome(player, "Serwer nie potwierdził opłaty — zwrócono esencję.");
            }
        }

        /// <summary>
        /// Returns held prepayments on every live Bifrost piece to the local player. Each piece has
        /// its own try, so a failure on one does not stop the others.
        /// </summary>
        internal static void RefundAllLocalPrepaid()
        {
            Player player = Player.m_localPlayer;
            for (int i = 0; i < Live.Count; i++)
            {
                MagiaBifrostPiece piece = Live[i];
                if (piece != null)
                {
                    try
                    {
                        piece.RefundPrepaidEssence(player);
                    }
                    catch (Exception e)
                    {
                        MagiaLog.Site("Bifrost.RefundAllPrepaid", e);
                    }
                }
            }
        }

        /// <summary>
        /// True when travel is accepted through the temporary passage, or when the window travel
        /// flag is set in a late phase (PillarRise, Teleport or Arrival). It is also true when a
        /// live piece with active travel passes AcceptedEntryEndsCloud, given whether the player
        /// entered the centre and whether the phase is late. Exceptions are logged and count as not
        /// travelling.
        /// </summary>
        internal static bool LocalPlayerInTravel()
        {
            try
            {
                if (MagiaBifrostTempPassage.IsAcceptedTravel)
                {
                    return true;
                }
                if (s_winTravel)
                {
                    if (s_winPhase == MagiaBifrostTravelRules.Phase.PillarRise || s_winPhase == MagiaBifrostTravelRules.Phase.Teleport || s_winPhase == MagiaBifrostTravelRules.Phase.Arrival)
                    {
                        return true;
                    }
                }
                for (int i = 0; i < Live.Count; i++)
                {
                    MagiaBifrostPiece piece = Live[i];
                    if (piece != null && piece._travelActive)
                    {
                        bool late = piece._travelPhase == MagiaBifrostTravelRules.Phase.PillarRise || piece._travelPhase == MagiaBifrostTravelRules.Phase.Teleport || piece._travelPhase == MagiaBifrostTravelRules.Phase.Arrival;
                        if (MagiaBifrostAudit923Rules.AcceptedEntryEndsCloud(true, piece._travelEnteredCenter, late))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("Bifrost.LocalPlayerInTravel", e);
            }
            return false;
        }

        private static void Outcome(Player player, string text)
        {
            // Every outcome message is written to the log before it is shown.
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag Outcome " + text);
            Say(player, text);
        }

        // Ten sam tekst nie częściej niż co 5 s.
        private void SayOnce(Player player, long nonce, string text)
        {
            // The same text is held back for 5 seconds after it was last shown; a different text
            // shows at once and restarts the window.
            if (player == null || text == null || text.Length == 0)
            {
                return;
            }
            if (_saidText == text && Time.time < _said)
            {
                return;
            }
            _said = Time.time + 5f;
            _saidNonce = nonce;
            _saidText = text;
            Say(player, text);
        }

        /// <summary>
        /// Looks for the exact part nonce:mark among comma-separated parts, e.g. list 12:o,12:f
        /// with nonce 12 and mark f returns true. Invariant culture keeps the number format stable,
        /// and an empty list or nonce 0 never matches.
        /// </summary>
        private static bool DoneHas(string list, long nonce, char mark)
        {
            if (string.IsNullOrEmpty(list) || nonce == 0)
            {
                return false;
            }
            string key = nonce.ToString(CultureInfo.InvariantCulture) + ":" + mark;
            foreach (string part in list.Split(','))
            {
                if (part == key)
                {
                    return true;
                }
            }
            return false;
        }

        private bool SettleRefundOnce(long nonce, bool paid)
        {
            // Settles one refund per nonce. ShouldSettleRefund checks the last settled nonce and
            // _deathRefunded, then RefundNonce runs. _deathRefunded and _settleNonce are set only
            // when MarksSettled accepts the resulting state.
            if (!MagiaBifrostAudit923Rules.ShouldSettleRefund(nonce, _settleNonce, _deathRefunded, paid))
            {
                return false;
            }
            if (!MagiaBifrostAudit926Rules.MarksSettled(RefundNonce(nonce)))
            {
                return false;
            }
            _deathRefunded = true;
            _settleNonce = nonce;
            return true;
        }

        private static bool RefundSettled(long nonce)
        {
            // This runs RefundNonce, so the refund itself is performed, and the result reports
            // whether the resulting state counts as settled.
            return MagiaBifrostAudit926Rules.MarksSettled(RefundNonce(nonce));
        }

        // Zwraca opłaty zapisane w księdze gracza pod danym nonce.
        private static MagiaBifrostAudit926Rules.RefundState RefundNonce(long nonce)
        {
            // Failed is returned whenever this client cannot read and write the player's book.
            Player player = Player.m_localPlayer;
            if (player == null || nonce == 0)
            {
                return MagiaBifrostAudit926Rules.RefundState.Failed;
            }
            ZNetView view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return MagiaBifrostAudit926Rules.RefundState.Failed;
            }
            ZDO book = view.GetZDO();
            if (book == null)
            {
                return MagiaBifrostAudit926Rules.RefundState.Failed;
            }
            List<MagiaBifrostAuthRules.Debt> debts = new List<MagiaBifrostAuthRules.Debt>();
            // Each parses the book string into debts, and only entries with this nonce are
            // handled.
            MagiaBifrostAuthRules.Each(book.GetString(KBook, ""), debts);
            Inventory inv = player.GetInventory();
            MagiaBifrostAudit926Rules.RefundState result = MagiaBifrostAudit926Rules.RefundState.Nothing;
            for (int i = 0; i < debts.Count; i++)
            {
                MagiaBifrostAuthRules.Debt debt = debts[i];
                if (debt.Nonce != nonce)
                {
                    continue;
                }
                // Entries that Classify maps to a known state only raise the result, so the
                // highest RefundState across matching entries wins.
                MagiaBifrostAudit926Rules.RefundState known = MagiaBifrostAudit926Rules.Classify(debt.Status, debt.Amount);
                if (known != MagiaBifrostAudit926Rules.RefundState.Failed)
                {
                    if (known > result)
                    {
                        result = known;
                    }
                }
                else
                {
                    // Other entries get a refund attempt. The device ZDO is looked up from the
                    // stored user and id. A pedestal-paid device is refunded directly on the
                    // server, and otherwise request 23 is sent, the try is counted and the attempt
                    // is marked remote.
                    ZDO dev = null;
                    if (ZDOMan.instance != null && debt.User != 0)
                    {
                        dev = ZDOMan.instance.GetZDO(new ZDOID(debt.User, (uint)debt.Id));
                    }
                    bool pedSrc = dev != null && dev.GetInt("mr_bf_pay_src", 0) == 1;
                    bool remote = false;
                    bool done;
                    if (pedSrc)
                    {
                        if (ZNet.instance != null && ZNet.instance.IsServer())
                        {
                            done = MagiaBifrostPedestalPiece.TryRefundPedEssence(dev, debt.Amount, debt.Nonce);
                        }
                        else
                        {
                            AskAbout(dev.m_uid, 23, debt.Nonce, debt.Amount, 0L);
                            NoteRefundTry(debt.Nonce);
                            remote = true;
                            done = false;
                        }
                    }
                    else
                    {
                        done = GiveBack(inv, "MagiaRuniczna_Esencja", debt.Amount);
                    }
                    // AfterAttempt gives the next status from the old one, whether the attempt was
                    // remote and whether it finished. The book is rewritten only when the status
                    // changes.
                    char next = MagiaBifrostAudit926Rules.AfterAttempt(debt.Status, remote, done);
                    MagiaBifrostAudit926Rules.RefundState state = MagiaBifrostAudit926Rules.StateOf(next, debt.Status);
                    if (next != debt.Status)
                    {
                        book.Set(KBook, MagiaBifrostAuthRules.PutFull(book.GetString(KBook, ""), debt.Nonce, next, debt.User, debt.Id, debt.Amount));
                    }
                    MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag RefundNonce nonce=" + nonce + " amount=" + debt.Amount + " src=" + (pedSrc ? (remote ? "pedestal-remote" : "pedestal-local") : "inventory") + " " + debt.Status + "→" + next + " state=" + state);
                    // The first Failed entry stops the loop and is returned at once.
                    if (state == MagiaBifrostAudit926Rules.RefundState.Failed)
                    {
                        return state;
                    }
                    if (state > result)
                    {
                        result = state;
                    }
                }
            }
            return result;
        }

        private static void NoteRefundTry(long nonce)
        {
            // Counts refund attempts for each nonce and stamps the time, feeding RetryDue and the
            // tries passed to OnReply; TryGetValue leaves tries at 0 for a new nonce.
            int tries;
            s_refundTries.TryGetValue(nonce, out tries);
            s_refundTries[nonce] = tries + 1;
            s_refundAt[nonce] = Time.time;
        }

        private static void ConfirmRefund(long nonce, bool ok)
        {
            // Applies a refund reply to every book entry under the nonce through OnReply with the
            // attempt count, and a move to 'x' is logged as a failure. On success the counters for
            // the nonce are removed; on failure they stay, so OnReply keeps seeing the count.
            Player player = Player.m_localPlayer;
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO() == null)
            {
                return;
            }
            ZDO book = view.GetZDO();
            List<MagiaBifrostAuthRules.Debt> debts = new List<MagiaBifrostAuthRules.Debt>();
            MagiaBifrostAuthRules.Each(book.GetString(KBook, ""), debts);
            int tries;
            s_refundTries.TryGetValue(nonce, out tries);
            for (int i = 0; i < debts.Count; i++)
            {
                MagiaBifrostAuthRules.Debt debt = debts[i];
                if (debt.Nonce != nonce)
                {
                    continue;
                }
                char next = MagiaBifrostAudit926Rules.OnReply(debt.Status, ok, tries);
                if (next != debt.Status)
                {
                    book.Set(KBook, MagiaBifrostAuthRules.PutFull(book.GetString(KBook, ""), debt.Nonce, next, debt.User, debt.Id, debt.Amount));
                    if (next == 'x')
                    {
                        MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag Refund FAILED po " + tries + " próbach nonce=" + nonce + " amount=" + debt.Amount);
                    }
                    else
                    {
                        MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag Refund confirmed nonce=" + nonce + " amount=" + debt.Amount);
                    }
                }
            }
            if (ok)
            {
                s_refundTries.Remove(nonce);
                s_refundAt.Remove(nonce);
            }
        }

        private static void RetryPendingRefund(MagiaBifrostAuthRules.Debt debt, ZDO dev)
        {
            // Only 'k' entries with a known device are retried, and only when RetryDue allows
            // given the try count and last attempt time. A nonce never tried counts as last
            // attempted at negative infinity.
            if (debt.Status != 'k' || dev == null)
            {
                return;
            }
            int tries;
            s_refundTries.TryGetValue(debt.Nonce, out tries);
            float lastAt;
            if (!s_refundAt.TryGetValue(debt.Nonce, out lastAt))
            {
                lastAt = float.NegativeInfinity;
            }
            if (!MagiaBifrostAudit926Rules.RetryDue(tries, lastAt, Time.time))
            {
                return;
            }
            // On the server the pedestal refund runs directly and its result goes straight to
            // ConfirmRefund; elsewhere request 23 goes out and the refund reply later confirms it.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                NoteRefundTry(debt.Nonce);
                ConfirmRefund(debt.Nonce, MagiaBifrostPedestalPiece.TryRefundPedEssence(dev, debt.Amount, debt.Nonce));
                return;
            }
            AskAbout(dev.m_uid, 23, debt.Nonce, debt.Amount, 0L);
            NoteRefundTry(debt.Nonce);
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag Refund retry nonce=" + debt.Nonce + " try=" + (tries + 1));
        }

        // Uzgadnianie księgi gracza co ~1 s.
        internal static void ReconcileLocal()
        {
            // Throttles ReconcileNow to once per second of game time, and the next allowed time is
            // set before the call.
            if (Time.time < s_bookAt)
            {
                return;
            }
            s_bookAt = Time.time + 1f;
            ReconcileNow();
        }

        private static void ReconcileNow()
        {
            // The book is reconciled only while this client owns the player's ZNetView.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            ZNetView view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZDO book = view.GetZDO();
            if (book == null)
            {
                return;
            }
            List<MagiaBifrostAuthRules.Debt> debts = new List<MagiaBifrostAuthRules.Debt>();
            MagiaBifrostAuthRules.Each(book.GetString(KBook, ""), debts);
            Inventory inv = player.GetInventory();
            for (int i = 0; i < debts.Count; i++)
            {
                MagiaBifrostAuthRules.Debt debt = debts[i];
                // Each entry's device ZDO is looked up by its stored user and id, and every fact
                // below is false when it is missing.
                ZDO dev = null;
                if (ZDOMan.instance != null && debt.User != 0)
                {
                    dev = ZDOMan.instance.GetZDO(new ZDOID(debt.User, (uint)debt.Id));
                }
                bool exists = dev != null;
                // alive needs the device to exist, be this Bifrost prefab and hold a nonzero heart
                // value, combined by HeartDeviceAlive.
                bool isBifrost = exists && dev.GetPrefab() == PrefabName.GetStableHashCode();
                bool hasHeart = exists && dev.GetInt(KHeart, 0) != 0;
                bool alive = MagiaBifrostAuthRules.HeartDeviceAlive(exists, isBifrost, hasHeart);
                float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : 0f;
                // held means the device's hold names this nonce and its end time, checked against
                // server time with 4 seconds, is not stale.
                bool held = exists && dev.GetLong(KHold, 0L) == debt.Nonce && !MagiaBifrostAuthRules.HoldStale(dev.GetFloat(KHoldUntil, 0f), now, 4f);
                // DoneFind reads the mark recorded for the nonce in the device's done list, and a
                // separate 'f' part there means closed.
                int doneMark = exists ? MagiaTxRules.DoneFind(dev.GetString(KDone, ""), debt.Nonce) : 0;
                bool closed = exists && DoneHas(dev.GetString(KDone, ""), debt.Nonce, 'f');
                // bridged comes from done mark 'o', or from the bridge field still naming this
                // nonce while it is not closed; hearted comes from mark 'h' or the heart nonce
                // field.
                bool bridged = doneMark == 'o' || (exists && dev.GetLong(KBridge, 0L) == debt.Nonce && !closed);
                bool hearted = doneMark == 'h' || (exists && dev.GetLong(KHeartNonce, 0L) == debt.Nonce);
                // A mounting entry 'h' whose heart is confirmed on a live device is raised to 'H'
                // in the book, while the local debt copy keeps 'h' for the rest of this pass.
                if (debt.Status == 'h' && hearted && alive)
                {
                    book.Set(KBook, MagiaBifrostAuthRules.PutFull(book.GetString(KBook, ""), debt.Nonce, 'H', debt.User, debt.Id, 1));
                }
                // Pending-refund entries 'k' go only to RetryPendingRefund and skip the rest of
                // the pass.
                if (debt.Status == 'k')
                {
                    RetryPendingRefund(debt, dev);
                    continue;
                }
                MagiaBifrostAuthRules.Act act = MagiaBifrostAuthRules.OnTick(debt.Status, bridged, held, exists);
                // While the device still holds the nonce but has not bridged (for 'p') or taken
                // the heart (for 'h'), request 3 is sent to it again.
                if (((debt.Status == 'p' && !bridged) || (debt.Status == 'h' && !hearted)) && held)
                {
                    AskAbout(new ZDOID(debt.User, (uint)debt.Id), 3, debt.Nonce, 0L, 0L);
                }
                // At most one essence settlement happens per entry each pass. A closed entry that
                // MayRefundClosed allows is refunded first; otherwise the OnTick action refunds it
                // or seals it with 'o'. 'r' is written only after GiveBack succeeds, so a failed
                // give-back is tried again next pass.
                if (closed && MagiaBifrostAuthRules.MayRefundClosed(debt.Status, debt.Amount) && GiveBack(inv, "MagiaRuniczna_Esencja", debt.Amount))
                {
                    book.Set(KBook, MagiaBifrostAuthRules.PutFull(book.GetString(KBook, ""), debt.Nonce, 'r', debt.User, debt.Id, debt.Amount));
                }
                else if (act == MagiaBifrostAuthRules.Act.Refund && debt.Amount > 0 && GiveBack(inv, "MagiaRuniczna_Esencja", debt.Amount))
                {
                    book.Set(KBook, MagiaBifrostAuthRules.PutFull(book.GetString(KBook, ""), debt.Nonce, 'r', debt.User, debt.Id, debt.Amount));
                }
                else if (act == MagiaBifrostAuthRules.Act.Seal)
                {
                    book.Set(KBook, MagiaBifrostAuthRules.PutFull(book.GetString(KBook, ""), debt.Nonce, 'o', debt.User, debt.Id, debt.Amount));
                }
                // Heart refunds are decided separately by OnHeartTick. A returned heart marks the
                // entry 'q' with amount 1, and a failed return is only logged, which leaves the
                // status for the next pass.
                if (MagiaBifrostAuthRules.OnHeartTick(debt.Status, hearted, held, alive) == MagiaBifrostAuthRules.Act.Refund)
                {
                    if (GiveBack(inv, "MagiaRuniczna_RuniczneSerce", 1))
                    {
                        book.Set(KBook, MagiaBifrostAuthRules.PutFull(book.GetString(KBook, ""), debt.Nonce, 'q', debt.User, debt.Id, 1));
                        MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag Reconcile HEART REFUND nonce=" + debt.Nonce + " was=" + debt.Status + " alive=" + alive);
                    }
                    else
                    {
                        MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag Reconcile HEART REFUND FAIL GiveBack nonce=" + debt.Nonce);
                    }
                }
            }
        }

        private void RpcHeart(long sender, long nonce)
        {
        }

        private void RpcReserve(long sender, long nonce, int touch)
        {
        }

        private void RpcPay(long sender, long nonce)
        {
            // Commits the payment for the nonce on this ring's ZDO; it does nothing on a client or
            // without a ZDO.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            ZDO ring = Zdo();
            if (ring != null)
            {
                ServerCommit(ring, nonce);
            }
        }

        private void RpcEnter(long sender, long nonce)
        {
        }

        private void RpcReply(long sender, long nonce, int code, int price)
        {
            // Shows a short refusal only when a code other than 1 arrives for the current nonce.
            if (code != 1 && Player.m_localPlayer != null && nonce == _nonce)
            {
                Say(Player.m_localPlayer, "odmowa");
            }
        }

        private void RpcGo(long sender, long nonce, string target)
        {
            if (ZNet.instance == null)
            {
                return;
            }
            if (!ZNet.instance.IsServer())
            {
                return;
            }
        }

        private void BeginJump(Vector3 at, bool consumeCharge = true)
        {
            // Starts travel to a position, passing the charge flag through with a price of zero.
            BeginTravel(at, consumeCharge, false, true, 0, false);
        }
    }
}
