/*
 * Keeps the cauldron hearth's fuel in the ZDO and switches its fire visuals and heat zones from
 * that value. Awake takes the fuel limits and fuel item from the game's fire_pit prefab, registers
 * the RPCs and seeds the starting fuel once. Update lets only the owner burn fuel down by network
 * time, while every client turns the flame objects and EffectArea children on or off from the
 * shared value. Adding fuel first removes one item from the player or from magic chests, then
 * sends a numbered request to the owner. The owner adds the fuel and replies; if no reply arrives
 * after the last retry, or the owner refuses, the item goes back to the player.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Palenisko kotła: paliwo i ogień na wzór paleniska z gry (fire_pit).
    /// Ciepło i podpalanie dają strefy <c>EffectArea</c> na obiektach dzieci.
    /// Warstwę strefy ciepła kopiujemy z FireWarmth paleniska.</summary>
    public sealed class MagiaKociolekOgien954 : MonoBehaviour
    {
        private ZNetView _nv;
        private GameObject _on, _high, _heat, _burn;
        private Transform _hearth;
        /// <summary>
        /// These are fallbacks until ReadVanilla replaces them with fire_pit values. _start stays 0
        /// when the prefab is not found.
        /// </summary>
        private float _max = 10f, _sec = 5000f, _start;
        /// <summary>
        /// Holds -1 until the first Apply. Since want is only ever 0 or 1, that first call always
        /// sets the visuals.
        /// </summary>
        private int _lit = -1;
        private float _heatR = 3f;
        private int _heatLayer = -1;
        /// <summary>
        /// The Time.time at which Update next does its once-per-second work.
        /// </summary>
        private float _next;
        // Paliwo odczytane z paleniska gry.
        private ItemDrop _fuelItem;
        private string _fuelName = "$item_wood";
        // Prośba o dołożenie paliwa wysyłana do właściciela obiektu.
        private static long s_fuelSeq;
        /// <summary>
        /// Id of the fuel request still waiting for the owner's reply; 0 means none. _fuelHeld
        /// stays true while the removed item has not yet been confirmed as added.
        /// </summary>
        private long _fuelAsk;
        private float _fuelAskUntil;
        private bool _fuelHeld;
        private const float FuelRetrySec = 3f;
        private const int FuelMaxTries = 3;
        // Prośby już obsłużone przez właściciela – ponowiona nie doda paliwa drugi raz.
        private readonly List<long> _fuelDone = new List<long>();

        private void Awake()
        {
            try
            {
                _nv = GetComponent<ZNetView>();
                _hearth = transform.Find("Hearth");
                if (_hearth != null)
                {
                    var en = _hearth.Find("_enabled");
                    if (en != null) _on = en.gameObject;
                    var hi = _hearth.Find("_enabled_high");
                    if (hi != null) _high = hi.gameObject;
                    var wm = _high != null ? _high.transform.Find("FireWarmth") : null;
                    if (wm != null)
                    {
                        _heatLayer = wm.gameObject.layer;
                        var sc = wm.GetComponent<SphereCollider>();
                        // The trigger radius is scaled by the object's world scale and kept at 1
                        // or more; for example, radius 2 at scale 1.5 gives 3.
                        if (sc != null) _heatR = Mathf.Max(1f, sc.radius * wm.lossyScale.x);
                    }
                }
                ReadVanilla();
                if (_nv != null && _nv.IsValid())
                {
                    // An older request form that carries no id and gets no reply.
                    _nv.Register("MR954_Paliwo", new Action<long>(RPC_AddFuel));
                    // Paliwo dodaje właściciel i odpowiada.
                    _nv.Register<long>("MR_Koc955Paliwo", new Action<long, long>(RPC_Fuel955));
                    _nv.Register<long, bool>("MR_Koc955PaliwoOk", new Action<long, long, bool>(RPC_FuelAck955));
                    var zd = _nv.GetZDO();
                    // A zero time mark means the object is new. Only then does the owner write the
                    // start fuel, so a reload keeps the saved fuel.
                    if (zd != null && _nv.IsOwner() && zd.GetLong("mr954_fuelT", 0) == 0) { zd.Set("mr954_fuel", _start); zd.Set("mr954_fuelT", NowMs()); }
                }
                // With _lit still -1, this forces the fire off at spawn.
                Apply(false);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolekOgien954.Awake", e); }
        }

        private void ReadVanilla()
        {
            try
            {
                var fp = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fire_pit") : null;
                var fpc = fp != null ? fp.GetComponent<Fireplace>() : null;
                if (fpc == null) return;
                if (fpc.m_maxFuel > 0f) _max = fpc.m_maxFuel;
                if (fpc.m_secPerFuel > 0f) _sec = fpc.m_secPerFuel;
                _start = Mathf.Clamp(fpc.m_startFuel, 0f, _max);
                if (fpc.m_fuelItem != null) { _fuelItem = fpc.m_fuelItem; _fuelName = fpc.m_fuelItem.m_itemData.m_shared.m_name; }
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolekOgien954.ReadVanilla", e); }
        }

        // Czas sieciowy w ms, nie Time.time – na serwerze dedykowanym Time.time liczy się od startu procesu.
        private static long NowMs()
        {
            try { if (ZNet.instance != null) return (long)(ZNet.instance.GetTimeSeconds() * 1000.0); }
            catch (Exception e) { MagiaLog.Site("MagiaKociolekOgien954.Now", e); }
            return (long)(Time.time * 1000f);
        }

        internal float Fuel { get { var z = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null; return z == null ? 0f : z.GetFloat("mr954_fuel", 0f); } }
        internal bool Burning { get { return Fuel > 0f; } }

        private void Update()
        {
            FuelTick();
            // FuelTick runs every frame, ahead of the one-second gate, so retry deadlines are
            // checked without waiting for that gate.
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            try
            {
                if (_nv == null || !_nv.IsValid()) return;
                if (_nv.IsOwner())
                {
                    var zd = _nv.GetZDO();
                    long now = NowMs();
                    // A missing mark defaults to now, giving 0 elapsed. A mark 2500 ms old hands
                    // Burn 2.5 seconds.
                    long t0 = zd.GetLong("mr954_fuelT", now);
                    float cur = zd.GetFloat("mr954_fuel", 0f);
                    float nxt = MagiaKociolekOgien954Rules.Burn(cur, (now - t0) / 1000d, _sec);
                    zd.Set("mr954_fuel", nxt);
                    // Storing now as the new mark means each tick burns only the time since the
                    // previous tick.
                    zd.Set("mr954_fuelT", now);
                }
                // Non-owners only read the fuel, so their flames follow the value the owner writes
                // to the ZDO.
                Apply(Burning);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolekOgien954.Update", e); }
        }

        private void Apply(bool lit)
        {
            int want = lit ? 1 : 0;
            // An unchanged state does nothing, so the per-second call does not rebuild the zones.
            if (want == _lit) return;
            _lit = want;
            if (_on != null) _on.SetActive(lit);
            if (_high != null) _high.SetActive(lit);
            if (lit)
            {
                if (_heat == null)
                    _heat = Area("MR954_Cieplo", EffectArea.Type.Heat | EffectArea.Type.Fire, _heatR, 0.4f);
                if (_burn == null)
                    _burn = Area("MR954_Ogien", EffectArea.Type.Burning, 0.45f, 0.15f);
            }
            else
            {
                // Going out destroys both zones; lighting again creates fresh ones.
                if (_heat != null) { UnityEngine.Object.Destroy(_heat); _heat = null; }
                if (_burn != null) { UnityEngine.Object.Destroy(_burn); _burn = null; }
            }
        }

        private GameObject Area(string name, EffectArea.Type type, float r, float y)
        {
            // SetActive(false) PRZED AddComponent: EffectArea.Awake odczytuje kolider.
            var go = new GameObject(name);
            go.SetActive(false);
            // The fallback layer is resolved once and cached in _heatLayer for later zones.
            if (_heatLayer < 0)
            {
                // Brak FireWarmth w palenisku: warstwa "effect", a gdy jej nie ma – 0.
                int eff = LayerMask.NameToLayer("effect");
                _heatLayer = eff >= 0 ? eff : 0;
                MagiaRunicznaPlugin.Log?.LogWarning("Kociołek 955: brak FireWarmth w palenisku – strefa ciepła na warstwie " + LayerMask.LayerToName(_heatLayer) + " (" + _heatLayer + ")");
            }
            go.layer = _heatLayer;
            go.transform.SetParent(transform, false);
            // The height is doubled: 0.4 puts the heat zone 0.8 above the origin, and 0.15 puts
            // the burn zone at 0.3.
            go.transform.localPosition = new Vector3(0f, y * 2f, 0f);
            var col = go.AddComponent<SphereCollider>();
            col.radius = r; col.isTrigger = true;
            var ea = go.AddComponent<EffectArea>(); ea.m_type = type;
            go.SetActive(true);
            return go;
        }

        // ==================== podpowiedź przy palenisku ====================

        internal string HoverLine()
        {
            float f = Fuel;
            // The fuel is rounded up for display, so 3.2 units show as 4 over the maximum.
            string raw = "\n( " + "$piece_fire_fuel" + " " + Mathf.Ceil(f).ToString() + "/" + ((int)_max).ToString() + " )" +
                         "\n" + "[<color=yellow><b>" + "$KEY_AltPlace" + " + " + "$KEY_Use" + "</b></color>" + "] " + "$piece_use" + " " + _fuelName +
                         "\n" + "[<color=yellow><b>" + "$KEY_HotbarUse" + "</b></color>" + "] " + "$piece_useitem";
            return Localization.instance == null ? raw : Localization.instance.Localize(raw);
        }

        // ==================== dolewanie paliwa ====================

        internal bool AddFuel(Humanoid user)
        {
            try
            {
                if (user == null || _nv == null || !_nv.IsValid()) return false;
                Inventory inv = user.GetInventory();
                // Gdy w plecaku nie ma paliwa, płaci się z magicznych skrzyń.
                bool viaChests = false;
                // Magic chests are used only when the backpack holds no fuel and the chests hold
                // at least one.
                if (inv == null || !inv.HaveItem(_fuelName, true))
                {
                    if (inv != null && MagiaKociolek967Chests.CountFor(inv, FuelPrefab967(), _fuelName, false) >= 1) viaChests = true;
                    else { user.Message(MessageHud.MessageType.Center, Loc("$msg_outof " + _fuelName)); return false; }
                }
                // This checks the local copy of the ZDO; the owner checks again in RPC_Fuel955
                // before adding.
                if (!MagiaKociolekOgien954Rules.CanAdd(Fuel, _max)) { user.Message(MessageHud.MessageType.Center, Localization.instance != null ? Localization.instance.Localize("$msg_cantaddmore", _fuelName) : "Full"); return false; }
                // A pending request swallows the click without removing another item, so only one
                // item is in flight at a time.
                if (_fuelAsk != 0L) return true; // poprzednia prośba jeszcze nie wróciła – jedna na raz
                if (viaChests)
                {
                    string pre = FuelPrefab967();
                    // Pay gets a count callback and a remove callback. The remove callback reports
                    // how many items actually left the inventory by counting before and after.
                    bool ok = MagiaKociolek967Chests.Pay(inv, pre, 1,
                        () => inv.CountItems(_fuelName), k => { int b0 = inv.CountItems(_fuelName); inv.RemoveItem(_fuelName, k); return b0 - inv.CountItems(_fuelName); },
                        "Ogień kociołka", _fuelName);
                    if (!ok) { user.Message(MessageHud.MessageType.Center, Loc("$msg_outof " + _fuelName)); return false; }
                }
                else
                {
                    int before = inv.CountItems(_fuelName);
                    inv.RemoveItem(_fuelName, 1);
                    // A recount confirms the removal; if the count did not drop, nothing is sent.
                    if (inv.CountItems(_fuelName) >= before) { user.Message(MessageHud.MessageType.Center, Loc("$msg_outof " + _fuelName)); return false; }
                }
                _fuelHeld = true;
                // The counter and the shifted ticks are XORed. The low 20 bits hold the counter,
                // so the id stays nonzero while the counter is below 2^20.
                _fuelAsk = System.Threading.Interlocked.Increment(ref s_fuelSeq) ^ (System.DateTime.UtcNow.Ticks << 20);
                // This is the first of the sends. FuelTick makes the rest after each FuelRetrySec.
                _fuelTries = 1;
                _fuelAskUntil = Time.time + FuelRetrySec;
                _nv.InvokeRPC("MR_Koc955Paliwo", _fuelAsk);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolekOgien954.AddFuel", e); return false; }
        }

        /// <summary>Prefab paliwa odczytany z paleniska; gdy go brak – "Wood".</summary>
        private string FuelPrefab967()
        {
            try { return _fuelItem != null ? _fuelItem.gameObject.name : "Wood"; }
            catch (Exception e) { MagiaLog.Site("KociolekOgien967.FuelPrefab", e); return "Wood"; }
        }

        internal bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Only an item whose shared name matches the fuel name is accepted.
            if (item == null || item.m_shared == null || item.m_shared.m_name != _fuelName) return false;
            return AddFuel(user);
        }

        private static string Loc(string s) { return Localization.instance != null ? Localization.instance.Localize(s) : s; }

        private int _fuelTries;

        /// <summary>Brak odpowiedzi: ponawia prośbę, a po ostatniej próbie oddaje paliwo graczowi.</summary>
        private void FuelTick()
        {
            if (_fuelAsk == 0L || Time.time < _fuelAskUntil) return;
            // With three tries at three seconds each, the request goes out three times: at the
            // click, at 3 s and at 6 s. At 9 s the client gives up.
            if (_fuelTries < FuelMaxTries && _nv != null && _nv.IsValid()) { _fuelTries++; _fuelAskUntil = Time.time + FuelRetrySec; _nv.InvokeRPC("MR_Koc955Paliwo", _fuelAsk); return; }
            // Clearing the id first makes a late reply fail the id check in RPC_FuelAck955.
            _fuelAsk = 0L;
            if (ReturnFuel()) { var p = Player.m_localPlayer; if (p != null) p.Message(MessageHud.MessageType.Center, MagiaLang.Tr("Palenisko nie odpowiada – drewno wróciło.")); }
        }
        private bool ReturnFuel()
        {
            // _fuelHeld is cleared before anything else, so FuelTick, a refusal and OnDestroy
            // together return the item at most once.
            if (!_fuelHeld) return false; _fuelHeld = false;
            try
            {
                var p = Player.m_localPlayer; if (p == null) return false;
                var fuel = _fuelItem;
                // Falls back to the "Wood" prefab from ObjectDB when no fuel item was read from
                // fire_pit.
                if (fuel == null && ObjectDB.instance != null) { var fp = ObjectDB.instance.GetItemPrefab("Wood"); fuel = fp != null ? fp.GetComponent<ItemDrop>() : null; }
                if (fuel == null) { MagiaLog.Site("MagiaKociolekOgien956.ReturnFuel", new Exception("brak prefabu paliwa")); return false; }
                var copy = fuel.m_itemData.Clone(); copy.m_stack = 1; copy.m_dropPrefab = fuel.gameObject;
                var inv = p.GetInventory();
                if (inv != null && inv.AddItem(copy)) return true;
                // If the backpack refuses the item, it is dropped 0.6 ahead of and 1 above the
                // player.
                return ItemDrop.DropItem(copy, 1, p.transform.position + p.transform.forward * 0.6f + Vector3.up, Quaternion.identity) != null;
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolekOgien956.ReturnFuel", e); return false; }
        }

        /// <summary>
        /// Destroying the hearth mid-request returns the held item.
        /// </summary>
        private void OnDestroy() { if (_fuelAsk != 0L) { _fuelAsk = 0L; ReturnFuel(); } }

        /// <summary>Właściciel: dodaje paliwo i odpowiada.</summary>
        private void RPC_Fuel955(long sender, long ask)
        {
            try
            {
                if (_nv == null || !_nv.IsOwner()) return;
                var z = _nv.GetZDO(); if (z == null) return;
                bool ok;
                // A retried request whose id is already in _fuelDone is answered ok without adding
                // fuel again. The list keeps the newest 32 ids.
                if (_fuelDone.Contains(ask)) ok = true; // ponowiona prośba: już dodane
                else
                {
                    float cur = z.GetFloat("mr954_fuel", 0f);
                    ok = MagiaKociolekOgien954Rules.CanAdd(cur, _max);
                    if (ok)
                    {
                        z.Set("mr954_fuel", MagiaKociolekOgien954Rules.Add(cur, _max));
                        // Resetting the mark makes burning count from the moment of the add.
                        z.Set("mr954_fuelT", NowMs());
                        _fuelDone.Add(ask);
                        if (_fuelDone.Count > 32) _fuelDone.RemoveAt(0);
                        Apply(true);
                    }
                }
                // The reply goes only to the requesting peer, carrying the same id.
                _nv.InvokeRPC(sender, "MR_Koc955PaliwoOk", ask, ok);
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolekOgien955.Fuel", e); }
        }

        /// <summary>Gracz: właściciel odpowiedział. Jeżeli nie <paramref name="ok"/>, paliwo wraca.</summary>
        private void RPC_FuelAck955(long sender, long ask, bool ok)
        {
            try
            {
                // A reply for another id, or one arriving after the request was cleared, is
                // ignored.
                if (ask == 0L || ask != _fuelAsk) return; // nieaktualna odpowiedź: nikt nie cofa tego dwa razy
                _fuelAsk = 0L;
                var p = Player.m_localPlayer; if (p == null) return;
                if (!ok) { ReturnFuel(); p.Message(MessageHud.MessageType.Center, Localization.instance != null ? Localization.instance.Localize("$msg_cantaddmore", _fuelName) : "Full"); return; }
                // The item is now spent for good, so ReturnFuel will not give it back.
                _fuelHeld = false;
                p.Message(MessageHud.MessageType.Center, Localization.instance != null ? Localization.instance.Localize("$msg_fireadding", _fuelName) : "+1");
            }
            catch (Exception e) { MagiaLog.Site("MagiaKociolekOgien955.FuelAck", e); }
        }

        /// <summary>
        /// The older form without an id or a reply: the owner adds one unit if there is room.
        /// </summary>
        private void RPC_AddFuel(long sender) { try { if (_nv == null || !_nv.IsOwner()) return; var z = _nv.GetZDO(); float cur = z.GetFloat("mr954_fuel", 0f); if (MagiaKociolekOgien954Rules.CanAdd(cur, _max)) { z.Set("mr954_fuel", MagiaKociolekOgien954Rules.Add(cur, _max)); z.Set("mr954_fuelT", NowMs()); Apply(true); } } catch (Exception e) { MagiaLog.Site("MagiaKociolekOgien954.RPC", e); } }
    }
}
