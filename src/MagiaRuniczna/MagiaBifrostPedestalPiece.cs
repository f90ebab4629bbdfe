/*
 * Runs a Bifrost pedestal that stands beside a ring, holds a heart with jump charges and keeps a
 * stock of essence that jumps and bridges can spend. All shared state lives in the ZDOs of the
 * pedestal and the ring, which point at each other through paired user/id keys. A link counts only
 * when both sides point back. Clients never write that state themselves: the panel calls Request*,
 * which first takes essence or a heart from the player, records it as a prepayment under a fresh
 * nonce and sends the request through the ring's RPC. The server handles it in ServerHandle, and
 * DispatchReply then returns whatever the server did not accept. The rest of the file registers
 * the prefab, hooks placement through Harmony, handles demolition and keeps the model in step with
 * the heart flag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Piedestał Bifrostu: stoi 2,2–6 m od kręgu i jest z nim powiązany (klucze w obu ZDO).
    /// Trzyma Serce Runiczne (ładunki skoków zamiast serca w kręgu) i zapas esencji, z którego
    /// płacą skoki i mosty. Zapis tylko na serwerze: panel wysyła prośby (rodzaje 30–33) przez
    /// RPC kręgu, serwer odpowiada kodem 30 (przyjęte) albo 0 (odmowa). Esencja i serce są
    /// zabierane z ekwipunku przed prośbą i wracają, gdy serwer ich nie przyjmie.
    /// </summary>
    public sealed class MagiaBifrostPedestalPiece : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Request kinds sent through the ring's RPC. 22 and 23 act on a ring's linked pedestal
        /// stock, and 30 to 33 act on the pedestal itself; ServerHandle relies on 30 to 33 being
        /// one contiguous range.
        /// </summary>
        internal const int KindConsume = 22, KindRefund = 23, KindBind = 30, KindFill = 31, KindMount = 32, KindUnbind = 33;
        /// <summary>
        /// Reply codes. DispatchReply treats any code other than 30 as a refusal and returns the
        /// whole prepayment.
        /// </summary>
        private const int CodeOk = 30, CodeRefused = 0;
        /// <summary>
        /// ZDO string key holding the record of nonces already applied, so a repeated consume or
        /// refund is not charged twice.
        /// </summary>
        private const string KTx = "mr_bf_ped_tx";
        /// <summary>
        /// ZDO flag set once the pedestal has tried to link itself for its builder, so Update sends
        /// that bind request only once.
        /// </summary>
        private const string KAutoBind = "mr_bf_ped_auto";

        /// <summary>
        /// Every pedestal component currently alive in the scene; Awake adds to it, OnDestroy
        /// removes from it, and CollectLive937 reads it.
        /// </summary>
        private static readonly List<MagiaBifrostPedestalPiece> Live = new List<MagiaBifrostPedestalPiece>();
        /// <summary>
        /// Scratch list that NearestRing clears and refills on every call.
        /// </summary>
        private static readonly List<ZDO> s_rings = new List<ZDO>();
        private static GameObject s_root;
        /// <summary>
        /// Per-client counter that feeds the low bits of each request nonce.
        /// </summary>
        private static long s_seq;

        /// <summary>Zaliczki klienta: esencja (ile) i serce, czekające na odpowiedź serwera.</summary>
        private struct Prepaid { internal int Essence; internal bool Heart; internal float At; }
        /// <summary>
        /// Client-side prepayments keyed by request nonce. An entry leaves when its reply arrives
        /// or when RefundAllLocalPrepaid empties the table, and the items come back to the player
        /// then.
        /// </summary>
        private static readonly Dictionary<long, Prepaid> s_prepaid = new Dictionary<long, Prepaid>();

        private ZNetView _view;
        private Transform _model;
        /// <summary>
        /// Starts at -1, a value the heart flag (0 or 1) never takes, so the first Update always
        /// pushes the heart state to the model.
        /// </summary>
        private int _heartShown = -1;

        // ---------------- esencja w ekwipunku (i skrzyniach) ----------------

        internal static int CountEssenceIn(Inventory inv)
        {
            // A null inventory counts as no essence. Otherwise the result adds the player's own
            // essence to what MagiaKociolek967Chests counts for the same item in chests.
            if (inv == null) return 0;
            int own = OwnEssence967(inv);
            return own + MagiaKociolek967Chests.CountFor(inv, MagiaEssenceRules.PrefabName, MagiaEssenceRules.Token);
        }

        /// <summary>Całość albo nic: najpierw ekwipunek, brakującą resztę ze skrzyń (wspólne Pay).</summary>
        internal static bool TakeEssenceFrom(Inventory inv, int n)
        {
            // Asking for zero or a negative amount succeeds without touching anything.
            if (n <= 0) return true;
            if (inv == null) return false;
            // When the inventory alone covers the price, chests are left untouched. Otherwise Pay
            // gets two callbacks: one reads the inventory count, and the other removes k items and
            // reports k, or 0 if the inventory cannot cover k.
            if (OwnEssence967(inv) >= n) return TakeOwnEssence967(inv, n);
            return MagiaKociolek967Chests.Pay(inv, MagiaEssenceRules.PrefabName, n, () => OwnEssence967(inv),
                k => TakeOwnEssence967(inv, k) ? k : 0, "Esencja (Bifrost)", MagiaEssenceRules.Token);
        }

        private static int OwnEssence967(Inventory inv) { return inv != null ? inv.CountItems(MagiaEssenceRules.Token) : 0; }

        private static bool TakeOwnEssence967(Inventory inv, int n)
        {
            // Refuses rather than removing only part of the amount, so a caller never loses
            // essence on a failed take.
            if (inv == null || n <= 0 || OwnEssence967(inv) < n) return false;
            inv.RemoveItem(MagiaEssenceRules.Token, n);
            return true;
        }

        // ---------------- powiązanie z kręgiem ----------------

        internal static bool IsPedestal(ZDO z)
        {
            // Pedestals and rings are told apart by the prefab's stable name hash stored in the
            // ZDO.
            return z != null && z.GetPrefab() == StringExtensionMethods.GetStableHashCode(MagiaBifrostPedestalRules.PrefabName);
        }

        private static bool IsRing(ZDO z)
        {
            return z != null && z.GetPrefab() == StringExtensionMethods.GetStableHashCode(MagiaBifrostPiece.PrefabName);
        }

        /// <summary>Piedestał ma zapisany krąg (nawet gdy krąg jest daleko albo nie wczytany).</summary>
        internal static bool IsLinked(ZDO ped)
        {
            // Only checks that a ring reference is stored; the ring may be gone or may no longer
            // point back. TryGetLinkedRing does the full check.
            return ped != null && (ped.GetLong(MagiaBifrostPedestalRules.KRingUser, 0L) != 0L || ped.GetLong(MagiaBifrostPedestalRules.KRingId, 0L) != 0L);
        }

        private static ZDO Get(long user, long id)
        {
            // A pair of zeros means no link. The id is stored as a long and narrowed back to the
            // uint that ZDOID needs.
            if ((user == 0L && id == 0L) || ZDOMan.instance == null) return null;
            return ZDOMan.instance.GetZDO(new ZDOID(user, (uint)id));
        }

        /// <summary>Krąg piedestału — tylko gdy krąg wskazuje z powrotem na ten piedestał.</summary>
        internal static bool TryGetLinkedRing(ZDO ped, out ZDO ring)
        {
            ring = null;
            // The pedestal must be a pedestal and hold some ring reference before any lookup
            // happens.
            if (!IsPedestal(ped) || !IsLinked(ped)) return false;
            ZDO r = Get(ped.GetLong(MagiaBifrostPedestalRules.KRingUser, 0L), ped.GetLong(MagiaBifrostPedestalRules.KRingId, 0L));
            // The ZDO found must be a ring and must name this pedestal in its own keys; a
            // one-sided reference gives false.
            if (!IsRing(r) || !Points(r, ped)) return false;
            ring = r;
            return true;
        }

        /// <summary>Piedestał kręgu — tylko gdy piedestał wskazuje z powrotem na ten krąg.</summary>
        internal static bool TryGetLinkedPedestal(ZDO ring, out ZDO ped)
        {
            ped = null;
            // The mirror check of TryGetLinkedRing. The ring's stored pedestal must exist, be a
            // pedestal, and hold this ring's user and id.
            if (ring == null) return false;
            ZDO p = Get(ring.GetLong(MagiaBifrostPedestalRules.KPedUser, 0L), ring.GetLong(MagiaBifrostPedestalRules.KPedId, 0L));
            if (!IsPedestal(p)) return false;
            if (p.GetLong(MagiaBifrostPedestalRules.KRingUser, 0L) != ring.m_uid.UserID || p.GetLong(MagiaBifrostPedestalRules.KRingId, 0L) != (long)ring.m_uid.ID) return false;
            ped = p;
            return true;
        }

        private static bool Points(ZDO ring, ZDO ped)
        {
            // True only when both the user and id keys on the ring match the pedestal's ZDOID.
            return ring.GetLong(MagiaBifrostPedestalRules.KPedUser, 0L) == ped.m_uid.UserID && ring.GetLong(MagiaBifrostPedestalRules.KPedId, 0L) == (long)ped.m_uid.ID;
        }

        internal static bool TryLinkedRingDistance(ZDO ped, Vector3 pedPos, out float dist)
        {
            // Left at 999 when there is no two-way link, which is far outside any link range.
            dist = 999f;
            ZDO ring;
            if (!TryGetLinkedRing(ped, out ring)) return false;
            Vector3 rp = ring.GetPosition();
            // Distance is taken on the horizontal X/Z plane only, so a height difference does not
            // count.
            dist = MagiaBifrostPedestalRules.LinkDistance(pedPos.x, pedPos.z, rp.x, rp.z);
            return true;
        }

        /// <summary>Powiązanie obustronne i krąg nadal w zasięgu 2,2–6 m.</summary>
        internal static bool LinkCurrentlyValid(ZDO ped, Vector3 pedPos)
        {
            float d;
            return TryLinkedRingDistance(ped, pedPos, out d) && MagiaBifrostPedestalRules.InLinkRange(d);
        }

        /// <summary>Serce unosi się wyżej, gdy powiązany krąg jest w jakiejkolwiek fazie skoku.</summary>
        internal static bool LinkedRingIsActive(ZDO ped)
        {
            ZDO ring;
            // Reads the ring's "mr_bf_fx" phase value and lets RingPhaseRaisesHeart decide whether
            // that phase lifts the heart.
            return TryGetLinkedRing(ped, out ring) && MagiaBifrostPedestalRules.RingPhaseRaisesHeart(ring.GetInt("mr_bf_fx", 0));
        }

        /// <summary>Rozbiórka kręgu: piedestał traci powiązanie (zapis tylko tam, gdzie wolno).</summary>
        internal static void ClearLinkFromRing(ZDO ring)
        {
            try
            {
                ZDO ped;
                // The pedestal side is cleared only while the two-way link still holds and this
                // peer may write it.
                if (TryGetLinkedPedestal(ring, out ped) && CanWrite(ped))
                {
                    ped.Set(MagiaBifrostPedestalRules.KRingUser, 0L);
                    ped.Set(MagiaBifrostPedestalRules.KRingId, 0L);
                    MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Piedestal: krąg rozebrany – powiązanie zdjęte");
                }
                // The ring side is cleared on its own check, even when the pedestal could not be
                // found or written.
                if (ring != null && CanWrite(ring))
                {
                    ring.Set(MagiaBifrostPedestalRules.KPedUser, 0L);
                    ring.Set(MagiaBifrostPedestalRules.KPedId, 0L);
                }
            }
            catch (Exception e) { MagiaLog.Site("BifrostPedestal.ClearLink", e); }
        }

        // ---------------- ładunki serca ----------------

        /// <summary>Krąg z piedestałem bierze ładunki z piedestału, bez niego — z własnego serca.</summary>
        internal static bool HasChargeForRing(ZDO ring)
        {
            // With no linked pedestal, src falls back to the ring, so the ring's own heart and
            // charge keys are read instead. A charge needs both a set heart flag and a positive
            // charge count.
            if (ring == null) return false;
            ZDO src;
            if (!TryGetLinkedPedestal(ring, out src)) src = ring;
            return src.GetInt(MagiaBifrostPedestalRules.KHeart, 0) != 0 && src.GetInt(MagiaBifrostPedestalRules.KCharges, 0) > 0;
        }

        internal static void ConsumeChargeForRing(ZDO ring, string why)
        {
            ZDO ped;
            // Acts only on a linked pedestal that this peer may write; in any other case nothing
            // is spent here.
            if (!TryGetLinkedPedestal(ring, out ped) || !CanWrite(ped)) return;
            int before = ped.GetInt(MagiaBifrostPedestalRules.KCharges, 0);
            int after = MagiaBifrostAuthRules.AfterJumpCharges(before);
            ped.Set(MagiaBifrostPedestalRules.KCharges, after);
            // When AfterJumpCharges leaves an exhausted count, the heart flag is also cleared, so
            // HasChargeForRing reports no charge from then on.
            if (MagiaBifrostAuthRules.HeartExhausted(after))
            {
                ped.Set(MagiaBifrostPedestalRules.KHeart, 0);
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Piedestal: serce wyczerpane why=" + why);
                return;
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Piedestal: ładunek " + before + "→" + after + " why=" + why);
        }

        // ---------------- zapas esencji piedestału ----------------

        /// <summary>Skąd zapłacić: <paramref name="pedStock"/> = zapas powiązanego piedestału (0 bez niego).</summary>
        internal static MagiaBifrostPedestalRules.PaySrc DecidePayForRing(ZDO ring, int own, int price, out int pedStock)
        {
            pedStock = 0;
            ZDO ped;
            bool linked = TryGetLinkedPedestal(ring, out ped);
            // The stored stock is clamped to the configured pedestal maximum before
            // DecideEssencePay compares it with the player's own essence and the price.
            if (linked) pedStock = MagiaBifrostPedestalRules.ClampStock(ped.GetInt(MagiaBifrostPedestalRules.KEssence, 0), MagiaBifrostBoot.PedestalEssenceMax());
            return MagiaBifrostPedestalRules.DecideEssencePay(linked, pedStock, own, price);
        }

        /// <summary>Serwer: pobór z piedestału kręgu, raz na nonce.</summary>
        internal static bool TryConsumePedEssence(ZDO ring, int amount, long nonce)
        {
            // Amounts of zero or less succeed without a lookup.
            if (amount <= 0) return true;
            ZDO ped;
            if (!TryGetLinkedPedestal(ring, out ped) || !CanWrite(ped)) return false;
            string tx = ped.GetString(KTx, "");
            // A nonce of 0 skips the once-per-nonce record. Any other nonce already recorded as a
            // consume returns true without charging again.
            if (nonce != 0L && MagiaTxRules.DoneFind(tx, nonce) == 'c') return true;
            int stock = ped.GetInt(MagiaBifrostPedestalRules.KEssence, 0);
            // No partial payment: a stock smaller than the amount refuses and leaves the stock as
            // it was.
            if (stock < amount) return false;
            ped.Set(MagiaBifrostPedestalRules.KEssence, MagiaBifrostPedestalRules.AfterPay(stock, amount));
            // The nonce is recorded as 'c' together with the new stock, so a retried request finds
            // it and takes nothing more.
            if (nonce != 0L) ped.Set(KTx, MagiaTxRules.DoneAdd(tx, nonce, 'c', 24));
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Piedestal: esencja " + stock + "→" + (stock - amount) + " (nonce " + nonce + ")");
            return true;
        }

        /// <summary>Serwer: zwrot do piedestału kręgu, raz na nonce; nadmiar ponad pojemność ląduje przy piedestale.</summary>
        internal static bool TryRefundPedEssence(ZDO ring, int amount, long nonce)
        {
            if (amount <= 0) return true;
            ZDO ped;
            if (!TryGetLinkedPedestal(ring, out ped) || !CanWrite(ped)) return false;
            string tx = ped.GetString(KTx, "");
            // A refund already recorded as 'r' for this nonce is not applied twice.
            if (nonce != 0L && MagiaTxRules.DoneFind(tx, nonce) == 'r') return true;
            int max = MagiaBifrostBoot.PedestalEssenceMax();
            int stock = ped.GetInt(MagiaBifrostPedestalRules.KEssence, 0);
            int after = MagiaBifrostPedestalRules.AfterFill(stock, max, amount);
            // The part that did not fit. For example, with stock 98, a maximum of 100 and a refund
            // of 5, if AfterFill caps at 100 then over is 98 + 5 - 100 = 3.
            int over = stock + amount - after;
            ped.Set(MagiaBifrostPedestalRules.KEssence, after);
            if (nonce != 0L) ped.Set(KTx, MagiaTxRules.DoneAdd(tx, nonce, 'r', 24));
            // Essence that does not fit is dropped on the ground at the pedestal instead of being
            // lost.
            if (over > 0) MagiaPassageClose937.DropEssenceAt(ped.GetPosition(), over);
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Piedestal: zwrot " + amount + " esencji → " + after + (over > 0 ? " (nadmiar " + over + " zrzucony)" : ""));
            return true;
        }

        // ---------------- prośby z panelu (klient) ----------------

        internal ZDO ZdoPublic() { return _view != null && _view.IsValid() ? _view.GetZDO() : null; }

        /// <summary>
        /// Bind and unbind carry no essence and no heart, so Ask records no prepayment for them.
        /// </summary>
        internal void RequestBind(Player player) { Ask(player, KindBind, 0, false); }

        internal void RequestUnbind(Player player) { Ask(player, KindUnbind, 0, false); }

        /// <summary>Doładowanie esencją: <paramref name="n"/> = 0 to tyle, ile się zmieści.</summary>
        internal void RequestFill(Player player, int n)
        {
            ZDO z = ZdoPublic();
            if (player == null || z == null) return;
            Inventory inv = player.GetInventory();
            int have = CountEssenceIn(inv);
            int stock = z.GetInt(MagiaBifrostPedestalRules.KEssence, 0);
            // Room is whatever FillAmount allows for an unbounded offer against the current stock
            // and the configured maximum.
            int room = MagiaBifrostPedestalRules.FillAmount(stock, MagiaBifrostBoot.PedestalEssenceMax(), int.MaxValue);
            // For example, with 12 essence held, room for 5 and n = 0, want is 5; with n = 3 it is
            // 3. The server may still accept less, and the difference comes back in DispatchReply.
            int want = n <= 0 ? Math.Min(have, room) : Math.Min(n, Math.Min(have, room));
            // Nothing to send. The message tells a full pedestal apart from a player without
            // essence.
            if (want <= 0)
            {
                Say(player, room <= 0 ? "Piedestał jest pełny." : "Brak esencji w ekwipunku.");
                return;
            }
            // The essence is taken before the request is sent. If the take fails, the request is
            // not sent at all.
            if (!TakeEssenceFrom(inv, want)) { Say(player, MagiaBifrostPedestalRules.EssenceRefuseMessage(true, want, have)); return; }
            Ask(player, KindFill, want, false);
        }

        internal void RequestMount(Player player)
        {
            ZDO z = ZdoPublic();
            if (player == null || z == null) return;
            Inventory inv = player.GetInventory();
            // A heart counts if it is in the inventory or in chests that MagiaKociolek967Chests
            // can reach.
            int own = inv != null ? inv.CountItems(MagiaAltar.HeartToken) : 0;
            int inChests967 = inv != null ? MagiaKociolek967Chests.CountFor(inv, MagiaAltar.HeartPrefabName, MagiaAltar.HeartToken) : 0;
            if (own < 1 && inChests967 < 1) { Say(player, "Brak Runicznego Serca w ekwipunku ani w skrzyniach."); return; }
            // The heart is taken before the request is sent, so it cannot be spent twice.
            if (!MagiaKociolek967Chests.Pay(inv, MagiaAltar.HeartPrefabName, 1, () => inv.CountItems(MagiaAltar.HeartToken),
                    k => { if (inv.CountItems(MagiaAltar.HeartToken) < k) return 0; inv.RemoveItem(MagiaAltar.HeartToken, k); return k; },
                    "Serce (piedestał)", MagiaAltar.HeartToken))
            { Say(player, "Nie udało się zabrać Serca."); return; }
            // Sent with heart = true so a refusal returns the heart through DispatchReply.
            Ask(player, KindMount, 0, true);
        }

        private void Ask(Player player, int kind, int essence, bool heart)
        {
            ZDO z = ZdoPublic();
            if (z == null) return;
            // The nonce combines the low 24 bits of the session ID in the upper half with a
            // masked, increasing counter in the lower 32 bits, so requests from this client do not
            // repeat each other within a session.
            long nonce = ((ZDOMan.GetSessionID() & 0xFFFFFF) << 32) | (uint)(0x50000000 + (++s_seq & 0x0FFFFFFF));
            // Only requests that took something from the player are recorded, and Time.time marks
            // when.
            if (essence > 0 || heart) s_prepaid[nonce] = new Prepaid { Essence = essence, Heart = heart, At = Time.time };
            // The pedestal's own ZDOID travels as the device and the essence amount rides in the
            // first extra field, which ServerHandle reads back as extraUser.
            MagiaBifrostPiece.AskAbout(z.m_uid, kind, nonce, essence, 0L);
        }

        /// <summary>Odpowiedź serwera na prośbę piedestału (kod 30 = przyjęte, cena = przyjęta esencja).</summary>
        internal static void DispatchReply(ZDO ped, int code, int price, long nonce, string target)
        {
            Player p = Player.m_localPlayer;
            Prepaid pre;
            // A nonce that is not in the table, such as one already refunded by
            // RefundAllLocalPrepaid, returns nothing.
            bool had = s_prepaid.TryGetValue(nonce, out pre);
            if (had) s_prepaid.Remove(nonce);
            // On acceptance, price is the essence the server kept. Prepaid 10 with price 7 gives 3
            // back, while a refusal returns all 10. A negative price counts as 0.
            int back = had ? (code == CodeOk ? Math.Max(0, pre.Essence - Math.Max(0, price)) : pre.Essence) : 0;
            // The heart goes back only on a refusal; an accepted mount keeps it.
            bool heartBack = had && pre.Heart && code != CodeOk;
            if (p != null)
            {
                // If the inventory cannot take the essence back, it is dropped at the player's
                // feet.
                if (back > 0 && !MagiaBifrostPiece.GiveBack(p.GetInventory(), MagiaEssenceRules.PrefabName, back))
                    MagiaPassageClose937.DropEssenceAt(p.transform.position, back);
                if (heartBack && !MagiaBifrostPiece.GiveBack(p.GetInventory(), MagiaAltar.HeartPrefabName, 1))
                    MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Piedestal: nie udało się oddać Serca");
                // The server's text wins. An empty text on a refusal falls back to a generic
                // access or distance message, and an empty text on success shows nothing.
                string msg = !string.IsNullOrEmpty(target) ? target : code == CodeOk ? "" : "Za daleko od piedestału albo brak dostępu.";
                if (msg.Length > 0) Say(p, msg);
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Piedestal: odpowiedź kod=" + code + " przyjęto=" + price + " zwrot=" + back + (heartBack ? " +serce" : "") + " nonce=" + nonce);
        }

        /// <summary>Przerwana podróż / śmierć / wyjście: wszystkie zaliczki wracają do gracza.</summary>
        internal static void RefundAllLocalPrepaid()
        {
            // Sums every outstanding prepayment, then empties the table before giving items back,
            // so a later reply to one of those nonces finds nothing to return.
            if (s_prepaid.Count == 0) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            int ess = 0, hearts = 0;
            foreach (var kv in s_prepaid) { ess += kv.Value.Essence; if (kv.Value.Heart) hearts++; }
            s_prepaid.Clear();
            if (ess > 0 && !MagiaBifrostPiece.GiveBack(p.GetInventory(), MagiaEssenceRules.PrefabName, ess))
                MagiaPassageClose937.DropEssenceAt(p.transform.position, ess);
            if (hearts > 0) MagiaBifrostPiece.GiveBack(p.GetInventory(), MagiaAltar.HeartPrefabName, hearts);
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Piedestal: zaliczki zwrócone (esencja " + ess + ", serca " + hearts + ")");
        }

        // ---------------- serwer ----------------

        /// <summary>Rodzaje 22/23 (esencja kręgu) i 30–33 (piedestał); false = nie moje.</summary>
        internal static bool ServerHandle(long sender, int kind, long nonce, ZDO device, long extraUser, long extraId)
        {
            if (device == null) return false;
            try
            {
                // Kinds 22 and 23 use the ring as device and carry the essence amount in
                // extraUser. They send no reply from here and always count as handled.
                if (kind == KindConsume) { TryConsumePedEssence(device, (int)extraUser, nonce); return true; }
                if (kind == KindRefund) { TryRefundPedEssence(device, (int)extraUser, nonce); return true; }
                // Any other device or kind is left for other handlers by returning false.
                if (!IsPedestal(device) || kind < KindBind || kind > KindUnbind) return false;
                // When this peer may not write the pedestal, the request is refused with a retry
                // message, so the client gets its prepayment back.
                if (!CanWrite(device)) { MagiaBifrostPiece.ServerReply(sender, nonce, CodeRefused, 0, device, "Piedestał zajęty – spróbuj za chwilę."); return true; }
                switch (kind)
                {
                    case KindBind: ServerBind(sender, nonce, device); break;
                    case KindUnbind: ServerUnbind(sender, nonce, device); break;
                    case KindFill: ServerFill(sender, nonce, device, (int)extraUser); break;
                    case KindMount: ServerMount(sender, nonce, device); break;
                }
            }
            catch (Exception e) { MagiaLog.Site("BifrostPedestal.Server", e); MagiaBifrostPiece.ServerReply(sender, nonce, CodeRefused, 0, device, ""); }
            return true;
        }

        private static void ServerBind(long sender, long nonce, ZDO ped)
        {
            ZDO ring; float dist;
            // The pedestal itself is passed as self, so a ring already linked to this same
            // pedestal does not count as taken.
            MagiaBifrostPedestalRules.PlaceIssue issue = NearestRing(ped.GetPosition(), ped, out ring, out dist);
            if (issue != MagiaBifrostPedestalRules.PlaceIssue.Ok)
            { MagiaBifrostPiece.ServerReply(sender, nonce, CodeRefused, 0, ped, MagiaBifrostPedestalRules.PlaceMessage(issue, dist)); return; }
            // Both ZDOs must be writable before either side is changed.
            if (!CanWrite(ring)) { MagiaBifrostPiece.ServerReply(sender, nonce, CodeRefused, 0, ped, "Krąg zajęty – spróbuj za chwilę."); return; }
            // Writes the link in both directions; TryGetLinkedRing and TryGetLinkedPedestal accept
            // it only when both sides match.
            ped.Set(MagiaBifrostPedestalRules.KRingUser, ring.m_uid.UserID);
            ped.Set(MagiaBifrostPedestalRules.KRingId, (long)ring.m_uid.ID);
            ring.Set(MagiaBifrostPedestalRules.KPedUser, ped.m_uid.UserID);
            ring.Set(MagiaBifrostPedestalRules.KPedId, (long)ped.m_uid.ID);
            bool pedCharge = ped.GetInt(MagiaBifrostPedestalRules.KHeart, 0) != 0 && ped.GetInt(MagiaBifrostPedestalRules.KCharges, 0) > 0;
            bool ringCharge = ring.GetInt(MagiaBifrostPedestalRules.KHeart, 0) != 0 && ring.GetInt(MagiaBifrostPedestalRules.KCharges, 0) > 0;
            // ShouldTransferRingHeart decides from whether each side holds a usable charge.
            if (MagiaBifrostPedestalRules.ShouldTransferRingHeart(pedCharge, ringCharge))
            {
                // The ring's heart moves into the pedestal once, so its charges are not counted twice.
                ped.Set(MagiaBifrostPedestalRules.KHeart, 1);
                // The pedestal takes over the ring's charge count, and then the ring's heart and
                // charges are zeroed.
                ped.Set(MagiaBifrostPedestalRules.KCharges, ring.GetInt(MagiaBifrostPedestalRules.KCharges, 0));
                ring.Set(MagiaBifrostPedestalRules.KHeart, 0);
                ring.Set(MagiaBifrostPedestalRules.KCharges, 0);
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Piedestal: powiązany z kręgiem " + ring.m_uid.UserID + "/" + (long)ring.m_uid.ID + " (" + dist.ToString("0.0") + " m)");
            MagiaBifrostPiece.ServerReply(sender, nonce, CodeOk, 0, ped, MagiaBifrostPedestalRules.LinkedMessage);
        }

        private static void ServerUnbind(long sender, long nonce, ZDO ped)
        {
            ZDO ring;
            // The ring side is cleared only if the two-way link holds and the ring is writable.
            // The pedestal side is always cleared, so even a one-sided link ends here.
            if (TryGetLinkedRing(ped, out ring) && CanWrite(ring))
            {
                ring.Set(MagiaBifrostPedestalRules.KPedUser, 0L);
                ring.Set(MagiaBifrostPedestalRules.KPedId, 0L);
            }
            ped.Set(MagiaBifrostPedestalRules.KRingUser, 0L);
            ped.Set(MagiaBifrostPedestalRules.KRingId, 0L);
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Piedestal: odłączony od kręgu");
            MagiaBifrostPiece.ServerReply(sender, nonce, CodeOk, 0, ped, "Piedestał odłączony od kręgu.");
        }

        private static void ServerFill(long sender, long nonce, ZDO ped, int offered)
        {
            int max = MagiaBifrostBoot.PedestalEssenceMax();
            int stock = ped.GetInt(MagiaBifrostPedestalRules.KEssence, 0);
            // took may be less than offered. It goes back as the reply's price, so the client
            // refunds offered minus took: for example, with a fill of 10 and took 5, 5 essence
            // returns to the player.
            int took = MagiaBifrostPedestalRules.FillAmount(stock, max, offered);
            if (took > 0) ped.Set(MagiaBifrostPedestalRules.KEssence, MagiaBifrostPedestalRules.AfterFill(stock, max, took));
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Piedestal: doładowanie " + took + "/" + offered + " esencji → " + ped.GetInt(MagiaBifrostPedestalRules.KEssence, 0));
            MagiaBifrostPiece.ServerReply(sender, nonce, CodeOk, took, ped,
                took > 0 ? "Esencja w piedestale: +" + took : "Piedestał jest pełny.");
        }

        private static void ServerMount(long sender, long nonce, ZDO ped)
        {
            int max = MagiaBifrostBoot.HeartChargesMax();
            // A pedestal without a heart counts as 0 charges, whatever its charge key holds.
            int hearts = ped.GetInt(MagiaBifrostPedestalRules.KHeart, 0) != 0 ? ped.GetInt(MagiaBifrostPedestalRules.KCharges, 0) : 0;
            // ShowInsert, given the top-up setting, the current charges and the maximum, decides
            // whether a new heart may go in. A refusal sends the player's heart back.
            if (!MagiaBifrost936Rules.ShowInsert(MagiaBifrostBoot.HeartTopUp, hearts, max))
            { MagiaBifrostPiece.ServerReply(sender, nonce, CodeRefused, 0, ped, "Serce w piedestale jeszcze działa."); return; }
            ped.Set(MagiaBifrostPedestalRules.KHeart, 1);
            // A mounted heart resets the charge count to MountCharges of the configured maximum;
            // it is not added to leftover charges.
            ped.Set(MagiaBifrostPedestalRules.KCharges, MagiaBifrostAuthRules.MountCharges(max));
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Piedestal: serce włożone, ładunki " + ped.GetInt(MagiaBifrostPedestalRules.KCharges, 0));
            MagiaBifrostPiece.ServerReply(sender, nonce, CodeOk, 0, ped, "Serce Runiczne włożone w piedestał.");
        }

        /// <summary>Najbliższy krąg w płaszczyźnie XZ i ocena miejsca (brak, za blisko, za daleko, zajęty).</summary>
        private static MagiaBifrostPedestalRules.PlaceIssue NearestRing(Vector3 at, ZDO self, out ZDO ring, out float dist)
        {
            ring = null; dist = 999f;
            // Only rings known to MagiaBifrostPiece are considered, and the strictly closest one
            // on the X/Z plane wins.
            s_rings.Clear();
            MagiaBifrostPiece.FillKnownRings(s_rings);
            for (int i = 0; i < s_rings.Count; i++)
            {
                ZDO r = s_rings[i];
                if (!IsRing(r)) continue;
                Vector3 rp = r.GetPosition();
                float d = MagiaBifrostPedestalRules.LinkDistance(at.x, at.z, rp.x, rp.z);
                if (d < dist) { dist = d; ring = r; }
            }
            bool taken = false;
            if (ring != null)
            {
                ZDO other;
                // A ring counts as taken when it has a two-way linked pedestal other than self.
                // With self null, as on placement, any linked pedestal counts.
                taken = TryGetLinkedPedestal(ring, out other) && (self == null || other.m_uid != self.m_uid);
            }
            // CheckPlace turns whether a ring was found, its distance and whether it is taken into
            // a placement verdict.
            return MagiaBifrostPedestalRules.CheckPlace(ring != null, dist, taken);
        }

        /// <summary>Zapis tylko przez serwer (przejmuje własność, gdy właściciel rozłączony).</summary>
        private static bool CanWrite(ZDO z)
        {
            try
            {
                if (z == null || ZNet.instance == null) return false;
                long sid = ZDOMan.GetSessionID();
                long owner = z.GetOwner();
                // The current owner counts as live only if ZNet still has a peer for that ID.
                bool peerLive = owner != 0L && ZNet.instance.GetPeer(owner) != null;
                if (!MagiaBifrostAuthRules.MayServerWrite(ZNet.instance.IsServer(), owner, sid, peerLive)) return false;
                // Once MayServerWrite allows the write, this peer takes ownership of the ZDO so
                // the following Set calls belong to it.
                if (owner != sid) z.SetOwner(sid);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("BifrostPedestal.CanWrite", e); return false; }
        }

        // ---------------- mapa, dźwięki ----------------

        /// <summary>Mapa celu powiązanego kręgu (wybór celu jak przy samym kręgu).</summary>
        internal void OpenLinkedDestinationMap()
        {
            Player p = Player.m_localPlayer;
            ZDO ring;
            // Needs a two-way link, a ring loaded as a local component, and a charge from the
            // pedestal's or the ring's own heart, checked in that order.
            if (!TryGetLinkedRing(ZdoPublic(), out ring)) { Say(p, MagiaBifrostPedestalRules.NoRingMessage); return; }
            MagiaBifrostPiece piece = MagiaBifrostPiece.FindUid(ring.m_uid.UserID, (long)ring.m_uid.ID);
            if (piece == null) { Say(p, "Krąg nie jest wczytany – podejdź bliżej."); return; }
            if (!HasChargeForRing(ring)) { Say(p, MagiaBifrostPedestalRules.HeartExhaustedMessage); return; }
            piece.OpenDestinationMap();
        }

        /// <summary>Żywe piedestały (pozycja, ZDO) — pętle dźwięku serca.</summary>
        internal static void CollectLive937(List<KeyValuePair<Vector3, ZDO>> into)
        {
            if (into == null) return;
            for (int i = 0; i < Live.Count; i++)
            {
                MagiaBifrostPedestalPiece p = Live[i];
                ZDO z = p != null ? p.ZdoPublic() : null;
                // Components whose ZDO is not valid are skipped.
                if (z != null) into.Add(new KeyValuePair<Vector3, ZDO>(p.transform.position, z));
            }
        }

        private static void Say(Player p, string text)
        {
            if (p == null || string.IsNullOrEmpty(text)) return;
            try { p.Message(MessageHud.MessageType.Center, text); }
            catch (Exception e) { MagiaLog.Site("BifrostPedestal.Say", e); }
        }

        // ---------------- komponent ----------------

        private void Awake()
        {
            // The ZNetView may sit on a parent as well as on this object.
            _view = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
            Transform m = transform.Find("PiedestalModel");
            _model = m;
            WearNTear wnt = GetComponent<WearNTear>();
            // Appends OnPieceDestroyed to any handlers already on WearNTear instead of replacing
            // them.
            if (wnt != null) wnt.m_onDestroyed = (Action)Delegate.Combine(wnt.m_onDestroyed, (Action)OnPieceDestroyed);
            // The Contains check keeps one entry per component.
            if (!Live.Contains(this)) Live.Add(this);
        }

        private void OnDestroy() { Live.Remove(this); }

        private void Update()
        {
            ZDO z = ZdoPublic();
            if (z == null) return;
            // The model is only redrawn when the heart flag changes.
            int on = z.GetInt(MagiaBifrostPedestalRules.KHeart, 0) != 0 ? 1 : 0;
            if (on != _heartShown)
            {
                _heartShown = on;
                MagiaBifrostPedestalModel.ShowHeart(_model, on != 0);
            }
            // A freshly placed pedestal links itself once, for the player who built it.
            Player lp = Player.m_localPlayer;
            // Auto-binding needs the local player, an unlinked pedestal whose auto flag is still
            // clear, and ownership of its ZDO.
            if (lp != null && !IsLinked(z) && z.GetInt(KAutoBind, 0) == 0 && _view.IsOwner())
            {
                Piece pc = GetComponent<Piece>();
                if (pc != null && pc.GetCreator() == lp.GetPlayerID())
                {
                    // The flag is set before the request, so a refused bind is not retried every
                    // frame.
                    z.Set(KAutoBind, 1);
                    RequestBind(lp);
                }
            }
        }

        /// <summary>Rozbiórka: esencja i pełne serce wracają na ziemię, krąg traci piedestał.</summary>
        private void OnPieceDestroyed()
        {
            try
            {
                ZDO z = ZdoPublic();
                // Only a peer that may write the pedestal returns its contents, so the refund
                // happens in one place.
                if (z == null || !CanWrite(z)) return;
                Vector3 at = transform.position;
                // The stored values are read before the keys are zeroed, since the drops below
                // depend on them.
                int ess = MagiaBifrostPedestalRules.DemolishEssenceReturned(z.GetInt(MagiaBifrostPedestalRules.KEssence, 0));
                bool mounted = z.GetInt(MagiaBifrostPedestalRules.KHeart, 0) != 0;
                int left = z.GetInt(MagiaBifrostPedestalRules.KCharges, 0);
                z.Set(MagiaBifrostPedestalRules.KEssence, 0);
                z.Set(MagiaBifrostPedestalRules.KHeart, 0);
                z.Set(MagiaBifrostPedestalRules.KCharges, 0);
                if (ess > 0) MagiaPassageClose937.DropEssenceAt(at, ess);
                // Whether a heart item drops depends on DemolishReturnsHeart, given the mounted
                // flag, the charges left and the configured maximum. The item is spawned half a
                // metre above the pedestal.
                if (MagiaBifrostPedestalRules.DemolishReturnsHeart(mounted, left, MagiaBifrostBoot.HeartChargesMax()))
                {
                    GameObject pref = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(MagiaAltar.HeartPrefabName) : null;
                    if (pref != null)
                    {
                        ItemDrop id = UnityEngine.Object.Instantiate(pref, at + Vector3.up * 0.5f, Quaternion.identity).GetComponent<ItemDrop>();
                        if (id != null) ItemDrop.OnCreateNew(id, false);
                    }
                }
                ZDO ring;
                // The ring loses its reference to this pedestal only while the two-way link holds
                // and the ring is writable.
                if (TryGetLinkedRing(z, out ring) && CanWrite(ring))
                {
                    ring.Set(MagiaBifrostPedestalRules.KPedUser, 0L);
                    ring.Set(MagiaBifrostPedestalRules.KPedId, 0L);
                }
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Piedestal: rozebrany, zwrot esencji " + ess + (mounted ? ", serce " + left + " ładunków" : ""));
            }
            catch (Exception e) { MagiaLog.Site("BifrostPedestal.Destroyed", e); }
        }

        public string GetHoverName() { return MagiaBifrostPedestalRules.NamePl; }

        public string GetHoverText() { return MagiaBifrostPedestalRules.ShortHoverText(); }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the use key does nothing; only the local player's single press opens the
            // panel.
            if (hold) return false;
            Player p = user as Player;
            if (p == null || p != Player.m_localPlayer || ZdoPublic() == null) return false;
            MagiaBifrostPedestalPanel.Open(this, p);
            return true;
        }

        /// <summary>
        /// Using an item on the pedestal is never handled here.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        // ---------------- rejestracja ----------------

        /// <summary>Prefab piedestału (klon kamiennego elementu z WearNTear) i wpis w młotku.</summary>
        internal static void Build()
        {
            // Unsubscribes first so the build runs once, even if prefabs become available again.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;
            try
            {
                if (PrefabManager.Instance.GetPrefab(MagiaBifrostPedestalRules.PrefabName) != null) return;
                string tpl = null;
                // Templates are tried in order, and the first one with both Piece and WearNTear is
                // cloned.
                foreach (string cand in new[] { "stone_pillar", "stone_wall_1x1", "wood_pole", "piece_stonefloor" })
                {
                    GameObject tg = PrefabManager.Instance.GetPrefab(cand);
                    if (tg != null && tg.GetComponent<Piece>() != null && tg.GetComponent<WearNTear>() != null) { tpl = cand; break; }
                }
                if (tpl == null) { MagiaLog.Once("bifrost.piedestal.klon", "Bifrost: brak elementu z WearNTear do sklonowania piedestału.", LogLevel.Warning); return; }
                GameObject root = PrefabManager.Instance.CreateClonedPrefab(MagiaBifrostPedestalRules.PrefabName, tpl);
                if (root == null) return;
                // Strips the template's colliders, mesh and children so the new model built below
                // is the only visible and solid part. Children are destroyed from the last index
                // down because each removal shifts the indices.
                foreach (Collider co in root.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(co);
                MeshRenderer rr = root.GetComponent<MeshRenderer>(); if (rr != null) UnityEngine.Object.DestroyImmediate(rr);
                MeshFilter rf = root.GetComponent<MeshFilter>(); if (rf != null) UnityEngine.Object.DestroyImmediate(rf);
                for (int ci = root.transform.childCount - 1; ci >= 0; ci--) UnityEngine.Object.DestroyImmediate(root.transform.GetChild(ci).gameObject);

                // The pedestal stores its link, essence and heart in its ZDO, so the view must be
                // persistent.
                ZNetView view = root.GetComponent<ZNetView>() ?? root.AddComponent<ZNetView>();
                view.m_persistent = true;
                Piece piece = root.GetComponent<Piece>();
                piece.m_name = MagiaBifrostPedestalRules.NamePl;
                piece.m_description = MagiaBifrostPedestalRules.DescPl;
                int layer = LayerMask.NameToLayer("piece");
                if (layer >= 0) root.layer = layer;
                GameObject model = MagiaBifrostPedestalModel.Build(root.transform, root.layer);
                WearNTear wnt = root.GetComponent<WearNTear>();
                wnt.m_materialType = WearNTear.MaterialType.Stone;
                wnt.m_health = 800f;
                // The same model serves for the new, worn and broken states, and the wet and snow
                // variants are cleared.
                wnt.m_new = model; wnt.m_worn = model; wnt.m_broken = model;
                wnt.m_wet = null; wnt.m_snow = null; wnt.m_snowWorn = null; wnt.m_snowBroken = null;
                root.AddComponent<MagiaBifrostPedestalPiece>();
                s_root = root;

                Sprite icon = null;
                // A failure to load the icon is logged, and the piece is then registered without
                // one.
                try { icon = MagiaBifrostIcons.Heart(); } catch (Exception e) { MagiaLog.Site("BifrostPedestal.Icon", e); }
                var cfg = new PieceConfig
                {
                    Name = MagiaBifrostPedestalRules.NamePl,
                    Description = MagiaBifrostPedestalRules.DescPl,
                    PieceTable = "Hammer",
                    Category = "Rune World",
                    Icon = icon,
                    CraftingStation = MagiaRuneStation.PiecePrefabName,
                    Requirements = Reqs(MagiaBifrostBoot.PedestalRecipe())
                };
                PieceManager.Instance.AddPiece(new CustomPiece(root, cfg));
                MagiaLog.Once("bifrost.piedestal", "Bifrost: piedestał zarejestrowany (klon " + tpl + ", przepis " + MagiaBifrostBoot.PedestalRecipe() + ").", LogLevel.Info);
            }
            catch (Exception e) { MagiaLog.Site("BifrostPedestal.Build", e); }
        }

        private static RequirementConfig[] Reqs(string text)
        {
            var l = new List<RequirementConfig>();
            // Each item and count from the recipe text becomes a requirement with no per-level
            // amount that is recovered when the piece is deconstructed.
            foreach (KeyValuePair<string, int> kv in MagiaConverterRules.Recipe(text))
                l.Add(new RequirementConfig(kv.Key, kv.Value, 0, true));
            return l.ToArray();
        }

        /// <summary>Młotek: piedestał staje tylko 2,2–6 m od kręgu, który nie ma jeszcze piedestału.</summary>
        internal static void ApplyPlace(Harmony harmony)
        {
            MethodInfo original = AccessTools.Method(typeof(Player), "TryPlacePiece", new Type[] { typeof(Piece) });
            // If Player.TryPlacePiece(Piece) is not found, placement is left unpatched.
            if (original == null) return;
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(MagiaBifrostPedestalPiece), nameof(TryPlacePrefix)));
        }

        private static bool TryPlacePrefix(Player __instance, Piece piece, GameObject ___m_placementGhost)
        {
            try
            {
                // Pieces whose object name does not contain the pedestal prefab name pass through
                // to normal placement.
                if (piece == null || piece.gameObject == null || piece.gameObject.name == null) return true;
                if (piece.gameObject.name.IndexOf(MagiaBifrostPedestalRules.PrefabName, StringComparison.Ordinal) < 0) return true;
                if (__instance == null || __instance != Player.m_localPlayer) return true;
                GameObject ghost = ___m_placementGhost;
                // The check runs at the placement ghost's position, or at the player's position
                // when there is no ghost.
                Vector3 at = ghost != null ? ghost.transform.position : __instance.transform.position;
                ZDO ring; float dist;
                MagiaBifrostPedestalRules.PlaceIssue issue = NearestRing(at, null, out ring, out dist);
                if (issue == MagiaBifrostPedestalRules.PlaceIssue.Ok) return true;
                Say(__instance, MagiaBifrostPedestalRules.PlaceMessage(issue, dist));
                // Returning false from this Harmony prefix skips TryPlacePiece, so the pedestal is
                // not placed. Any exception returns true and lets placement go ahead.
                return false;
            }
            catch (Exception e) { MagiaLog.Site("BifrostPedestal.Place", e); return true; }
        }
    }
}
