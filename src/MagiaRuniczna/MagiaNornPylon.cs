/*
 * Runs a Norn pylon piece that either powers the nearest Norn table within PylonDist or, with no
 * table in range, works as a standalone pylon. When standalone, the local player holds Use to pour
 * flow energy, which is batched and sent by RPC to the owner, who stores the charge in the ZDO up
 * to 300. Elemental items add per-element bonus fractions, capped at 0.9 in total. Every 5 s the
 * owner checks for a full charge, schedules a pull, then spawns an elemental or a wild sign nearby
 * and resets all stored state. The shared static list lets only one unlinked pylon in each 40 m
 * area act.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// Spec 132 – prosty element do dystrybucji mocy Stołu Norn.
    /// Bez Stołu w zasięgu działa jako samodzielny pylon: ładowany przepływem,
    /// co jakiś czas przyciąga żywiołaka albo dziki znak.
    public class MagiaNornPylon : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Registry of live pylons: each adds itself in Awake and removes itself in OnDestroy, and
        /// Blocked scans it for rivals.
        /// </summary>
        internal static readonly List<MagiaNornPylon> All = new List<MagiaNornPylon>();
        ZNetView _nv;
        Transform _ring;
        float _ang;
        Material _glow;
        bool _noGfx;
        float _nextTick;
        /// <summary>
        /// _near, _linked and _status are refreshed at most once per second in Update, and the
        /// per-frame ring animation reads them.
        /// </summary>
        bool _near;
        bool _linked;
        int _status;                 // 132B: cache statusu (kolor halo)
        Color _glowCol;

        float _glowK = -1f;          // -1 = wymuś pierwsze wyliczenie
        float _swayPhase = -1f;      /// 0.43.77: per-instancja faza kołysania talerza (z RNG, raz na życie pylonu)

        /// 0.42.135: ładowanie przepływem i materiały żywiołów (tylko pylon bez Stołu w zasięgu).
        const string RpcWildPour = "MR_Pylon135Wlej";
        const string RpcWildItem = "MR_Pylon135Material";
        float _wildMsg;

        /// Wylewka – porcje zbierane lokalnie i wysyłane najwyżej co 0,25 s.
        float _wildHold;
        float _wildPend;
        float _wildSend;
        float _wildTick;

        internal bool Valid => _nv != null && _nv.IsValid();

        void Awake()
        {
            _nv = GetComponent<ZNetView>();
            All.Add(this);
            // RPC handlers are registered only when the net view is valid, so an invalid instance
            // never receives pours or items.
            if (_nv != null && _nv.IsValid())
            {
                _nv.Register<float>(RpcWildPour, RPC_WildPour);
                _nv.Register<int, float>(RpcWildItem, RPC_WildItem);
            }
            // With a null graphics device or a dedicated server, all model and halo setup is
            // skipped, and Update stops before animation because _ring stays null.
            try { _noGfx = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (ZNet.instance != null && ZNet.instance.IsDedicated()); }
            catch (Exception e) { MagiaLog.Site("NornPylon.Gfx", e); }
            if (_noGfx) return;
            try
            {
                var model = transform.Find("Model"); if (model == null) return;
                MagiaNornModel.RefreshMats(model, true);
                _ring = model.Find(MagiaNornModel.RingNames[1]);
                var col = new Color(MagiaNornRules.NornColors[1][0], MagiaNornRules.NornColors[1][1], MagiaNornRules.NornColors[1][2]);
                _glow = MagiaNornModel.NewGlow(col);
                var rr = _ring != null ? _ring.GetComponent<MeshRenderer>() : null;
                // The ring gets its own glow material so that SetGlow tints only this pylon;
                // OnDestroy destroys that material.
                if (rr != null && _glow != null) rr.sharedMaterials = new[] { _glow };  // halo na własnym materiale
                var serce = model.Find("MR_StolNornSerce");
                // The converter heart is attached only to an empty socket, so the same model never
                // gets a second heart.
                if (serce != null && serce.childCount == 0) MagiaAltar.AttachConverterHeartTo(serce, 1.15f);
            }
            catch (Exception e) { MagiaLog.Site("NornPylon.Fx", e); }
        }
        void OnDestroy() { All.Remove(this); if (_glow != null) Destroy(_glow); }

        /// <summary>
        /// Returns the nearest table by horizontal distance, ignoring height; with no tables it
        /// returns null and leaves dist at float.MaxValue.
        /// </summary>
        MagiaNornTable Table(out float dist)
        {
            dist = float.MaxValue; MagiaNornTable best = null;
            foreach (var t in MagiaNornTable.All)
            {
                if (t == null) continue;
                float d = Vector3.Distance(new Vector3(t.transform.position.x, 0f, t.transform.position.z), new Vector3(transform.position.x, 0f, transform.position.z));
                if (d < dist) { dist = d; best = t; }
            }
            return best;
        }

        /// 0.42.135: wylewka. Trzymanie Use na pylonie dolewa do ładunku.
        void WildPourFrame()
        {
            // The pour window opens only while Interact keeps pushing _wildHold about 0.35 s
            // ahead; after a release it stays at zero.
            if (_wildHold <= 0f) return;
            bool hold = Time.time <= _wildHold && Player.m_localPlayer != null
                && !((Character)Player.m_localPlayer).IsDead() && Valid
                && (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"));
            if (hold)
            {
                float cur = _nv.GetZDO().GetFloat("mr_pyl_ladunek", 0f);
                // Room left counts pending energy that has not been sent yet: with a charge of 280
                // and 15 pending, want is 5, so the batch never overfills.
                float want = 300f - cur - _wildPend;
                // Asks for 30 Y per second, with the frame time clamped to 0.1 s, so at most 3 Y
                // per frame; Grant decides how much is really given.
                float give = want > 0.01f
                    ? MagiaEnergyNorn937.Grant(Mathf.Min(want, 30f * Mathf.Clamp(Time.deltaTime, 0f, 0.1f)))
                    : 0f;
                _wildPend += give;
            }
            // Pending energy is flushed on release, or while holding at most once per 0.25 s,
            // which keeps RPC traffic low.
            if (_wildPend > 0f && (!hold || Time.time >= _wildSend))
            {
                _nv.InvokeRPC(RpcWildPour, _wildPend); _wildPend = 0f; _wildSend = Time.time + 0.25f;
            }
            // Ending the hold clears the window and releases the energy source every frame the
            // hold is not active.
            if (!hold) { _wildHold = 0f; MagiaEnergyNorn937.Release(); }
        }

        bool Linked()
        {
            float d; return Table(out d) != null && d <= MagiaNornBoot.S.PylonDist;
        }

        float[] Bonus()
        {
            var b = new float[4];
            if (!Valid) return b;
            var z = _nv.GetZDO();
            // Reads the four elemental bonus fractions from their ZDO keys; an invalid view yields
            // all zeros.
            for (int i = 0; i < 4; i++) b[i] = z.GetFloat(MagiaPylonWildRules.ZBonus[i]);
            return b;
        }

        bool Blocked()
        {
            if (!Valid) return true;
            ZDOID me = _nv.GetZDO().m_uid;
            foreach (var o in All)
            {
                if (o == null || o == this || !o.Valid || o.Linked()) continue;
                if (Vector3.Distance(o.transform.position, transform.position) > 40f) continue;
                ZDOID t = o._nv.GetZDO().m_uid;
                // Tie-break on ZDO id: this pylon falls silent if any valid unlinked pylon within
                // 40 m has a smaller (UserID, ID). For example, with equal UserIDs, ids 3 and 7,
                // pylon 7 is blocked.
                if (t.UserID < me.UserID || (t.UserID == me.UserID && t.ID < me.ID)) return true;
            }
            return false;
        }

        string WildHover()
        {
            if (!Valid) return "";
            if (Blocked()) return "\n<color=#FFB070>Inny pylon w pobliżu (" + MagiaNornRules.Num(40f) + " m) już przyciąga moc – ten milczy.</color>";
            var z = _nv.GetZDO();
            var b = Bonus();
            float charge = z.GetFloat("mr_pyl_ladunek");
            long next = z.GetLong("mr_pyl_nast");
            // The schedule is stored in milliseconds while network time is in seconds; with no
            // schedule the hover shows 600 s.
            double left = next == 0 ? 600d : next / 1000d - (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d);
            string s = "\n<color=#C9A6FF>Samodzielny pylon – przyciąga moc run</color>\nŁadunek: "
                + MagiaNornRules.Num(charge) + " / " + MagiaNornRules.Num(300f) + " Y"
                + (charge >= 300f ? (left > 0 ? "  (przyciąga za " + Mathf.CeilToInt((float)left / 60f) + " min)" : "  (pełny)") : "");
            float total = 0f;
            for (int i = 0; i < 4; i++) total += b[i];
            // The shown chance is a base of 10% plus the bonus total capped at 0.9, so a total of
            // 0.35 shows 45%.
            s += "\nSzansa na żywiołaka: " + Mathf.RoundToInt(Mathf.Min(total, 0.9f) * 100f + 10f) + "%";
            for (int i = 0; i < 4; i++)
                if (b[i] > 0f) s += "\n  żywiołak " + MagiaPylonWildRules.ElemNames[i] + ": +" + Mathf.RoundToInt(b[i] * 100f) + "%";
            s += "\n[<color=yellow><b>przytrzymaj $KEY_Use</b></color>] ładuj wolnym przepływem"
                    + "\nUżyj materiału żywiołu na pylonie, by zwiększyć szansę";
            return Localization.instance != null ? Localization.instance.Localize(s) : s;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            try
            {
                var p = user as Player;
                // Only the local player can pour, and only into a valid pylon with no table in
                // range.
                if (p == null || p != Player.m_localPlayer || !Valid || Linked()) return false;
                if (Blocked()) { p.Message(MessageHud.MessageType.Center, "Inny pylon w pobliżu już przyciąga moc."); return false; }
                if (!MagiaEnergyNorn937.FlowOn) { p.Message(MessageHud.MessageType.Center, "Pylon przyjmuje tylko przepływ."); return false; }
                float cur = _nv.GetZDO().GetFloat("mr_pyl_ladunek");
                // Counts as full when less than 0.01 of room is left; the full message repeats at
                // most every 2 s.
                if (300f - cur <= 0.01f)
                {
                    if (Time.time - _wildMsg > 2f) { _wildMsg = Time.time; p.Message(MessageHud.MessageType.Center, "Pylon jest naładowany."); }
                    return false;
                }
                // Returning true opens a 0.35 s pour window that WildPourFrame consumes.
                _wildHold = Time.time + 0.35f;
                return true;
            }
            catch (Exception e) { MagiaLog.Site("NornPylon.Interact", e); return false; }
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            try
            {
                var p = user as Player;
                if (p == null || item == null || item.m_dropPrefab == null || !Valid || Linked()) return false;
                // Looks up the item's element index and per-item bonus; an unknown item still
                // returns true so the use counts as handled, with a message shown.
                if (!MagiaPylonWildRules.Bonus(item.m_dropPrefab.name, out int el, out float each))
                {
                    p.Message(MessageHud.MessageType.Center, "Pylon nie przyjmuje tego materiału."); return true;
                }
                // Accept decides how many items of the stack fit under the bonus cap; zero means
                // the pylon is already at its limit.
                int n = MagiaPylonWildRules.Accept(Bonus(), each, item.m_stack);
                if (n <= 0)
                {
                    p.Message(MessageHud.MessageType.Center, "Pylon nie przyjmie więcej (najwyżej " + Mathf.RoundToInt(90f) + "%).");
                    return true;
                }
                p.GetInventory().RemoveItem(item, n);
                // The items are removed locally before the owner applies the bonus, and the owner
                // clamps the amount again against the 0.9 cap.
                _nv.InvokeRPC(RpcWildItem, el, n * each);
                p.Message(MessageHud.MessageType.Center, "Pylon pochłania " + n + "× " + Localization.instance.Localize(item.m_shared.m_name)
                    + " (żywiołak " + MagiaPylonWildRules.ElemNames[el] + " +" + Mathf.RoundToInt(n * each * 100f) + "%)");
                return true;
            }
            catch (Exception e) { MagiaLog.Site("NornPylon.UseItem", e); return false; }
        }

        void RPC_WildPour(long sender, float y)
        {
            // Only the owner applies pours, and it rejects non-finite or non-positive amounts;
            // each call adds at most 30, and the total stays at or below 300.
            if (!Valid || !_nv.IsOwner() || !MagiaTx.Finite(y) || y <= 0f) return;
            var z = _nv.GetZDO();
            z.Set("mr_pyl_ladunek", Mathf.Min(300f, z.GetFloat("mr_pyl_ladunek") + Mathf.Min(y, 30f)));
        }

        void RPC_WildItem(long sender, int el, float add)
        {
            if (!Valid || !_nv.IsOwner() || el < 0 || el > 3 || !MagiaTx.Finite(add) || add <= 0f) return;
            var z = _nv.GetZDO(); var b = Bonus(); float total = 0f;
            for (int i = 0; i < 4; i++) total += b[i];
            // Trims the addition so the sum of bonuses never exceeds 0.9: with a total of 0.8 and
            // 0.25 offered, only 0.1 is added.
            add = Mathf.Min(add, 0.9f - total);
            if (add <= 0f) return;
            z.Set(MagiaPylonWildRules.ZBonus[el], b[el] + add);
        }

        void LateUpdate()
        {
            // The standalone check runs at most once every 5 s.
            if (Time.time < _wildTick) return;
            _wildTick = Time.time + 5f;
            try
            {
                // Only the owning client acts, never a dedicated server, and only while the pylon
                // is unlinked and not blocked.
                if (!Valid || !_nv.IsOwner() || ZNet.instance == null || ZNet.instance.IsDedicated() || Linked() || Blocked()) return;
                var z = _nv.GetZDO();
                if (z.GetFloat("mr_pyl_ladunek") < 300f) return;
                double now = ZNet.instance.GetTimeSeconds();
                long next = z.GetLong("mr_pyl_nast");
                // The first tick with a full charge only schedules the pull, 600 s ahead or 30 s
                // in test mode; a later tick pulls once that time has passed.
                if (next == 0) { z.Set("mr_pyl_nast", MagiaWildSign934Rules.ToMs(now + (MagiaBookItem.IsTestMode ? 30f : 600f))); return; }
                if (now * 1000d < next) return;
                Pull(z);
            }
            catch (Exception e) { MagiaLog.Site("NornPylon.WildTick", e); }
        }

        void Pull(ZDO z)
        {
            var b = Bonus();
            // A roll of zero or more is an element index that spawns an elemental; a negative roll
            // creates a wild sign instead.
            int roll = MagiaPylonWildRules.Roll(b, UnityEngine.Random.value, UnityEngine.Random.value);
            Vector3 at = transform.position;
            // Tries up to 8 random points 20–40 m away and takes the first with ground at least
            // 0.5 m above water; if none works, the pylon's own position is used.
            for (int i = 0; i < 8; i++)
            {
                Vector3 cand = transform.position + Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward * UnityEngine.Random.Range(20f, 40f);
                float gy; if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(cand, out gy) && gy > ZoneSystem.instance.m_waterLevel + 0.5f) { cand.y = gy; at = cand; break; }
            }
            string what;
            if (roll >= 0)
            {
                var kind = MagiaZywiolaki970Rules.Get((MagiaZywiolaki970Rules.Kind)roll);
                var pf = ZNetScene.instance.GetPrefab(kind.Prefab);
                if (pf != null) UnityEngine.Object.Instantiate(pf, at + Vector3.up * 0.5f, Quaternion.identity);
                what = "żywiołak " + MagiaPylonWildRules.ElemNames[roll] + (pf == null ? " (BRAK PREFABU)" : "");
            }
            else
            {
                int k = MagiaWildSignRules.KindFor((int)WorldGenerator.instance.GetBiome(at), UnityEngine.Random.value);
                // A kind of 0 from KindFor is replaced by kind 2, so a sign is always created.
                if (k == 0) k = 2;
                MagiaWildSigns.Create(at, k, 3f + UnityEngine.Random.value * 4f, true, false);
                what = MagiaWildSignRules.KindName(k);
            }
            MagiaWildBolt.Strike(transform.position, new Color(0.75f, 0.55f, 1f), 18f);
            MagiaWildBolt.Strike(at, new Color(0.75f, 0.55f, 1f), 8f);
            // Clears the charge, all bonuses and the schedule, so the next pull again needs a full
            // charge and a fresh wait.
            z.Set("mr_pyl_ladunek", 0f);
            for (int i = 0; i < 4; i++) z.Set(MagiaPylonWildRules.ZBonus[i], 0f);
            z.Set("mr_pyl_nast", 0L);
            var pl = Player.m_localPlayer;
            // Only a local player within 80 m of the pylon is told what was pulled.
            if (pl != null && Vector3.Distance(pl.transform.position, transform.position) < 80f)
                pl.Message(MessageHud.MessageType.Center, "Pylon przyciągnął moc run: " + what);
            MagiaRunicznaPlugin.Log?.LogInfo("Pylon 0.42.135: przyciągnięto " + what + " w " + at.ToString("F0"));
        }

        void Update()
        {
            WildPourFrame();                                          /// 0.42.135
            if (_noGfx || _ring == null) return;
            if (Time.time >= _nextTick)
            {
                _nextTick = Time.time + 1f;
                var lp = Player.m_localPlayer;
                // 1600 is 40 squared, so ring animation runs only for a player within 40 m.
                _near = lp != null && (lp.transform.position - transform.position).sqrMagnitude <= 1600f;
                float d;
                var tb = Table(out d);
                _linked = tb != null && d <= MagiaNornBoot.S.PylonDist;
                _status = _linked ? MagiaNornRules.Status(tb.State) : 0;     /// 0.42.130
                var col = new Color(MagiaNornRules.NornColors[1][0], MagiaNornRules.NornColors[1][1], MagiaNornRules.NornColors[1][2]);
                if (_linked)
                {
                    MagiaNornRules.HeatColor(tb.State.Heat, out float hr, out float hg, out float hb);
                    // Blends the halo toward the heat colour by up to one half: Heat 50 gives a
                    // 0.25 blend, and Heat 100 or more gives 0.5.
                    col = Color.Lerp(col, new Color(hr, hg, hb), Mathf.Clamp01(tb.State.Heat / 100f) * 0.5f);  // TINT halo z temperatury tabeli
                }
                float gk = MagiaNorn951Rules.PylonGlow(_linked);
                // SetGlow runs only when the glow factor or the colour changed; the initial -1
                // makes the first pass always apply.
                if (gk != _glowK || col != _glowCol) { _glowK = gk; _glowCol = col; MagiaNornModel.SetGlow(_glow, col, gk); } // 0.42.151: jedno źródło k (Rules.PylonGlow)
            }
            if (!_near) return;
            // The spin speed comes from the cached status at 1.5 times the rate, and the modulo
            // keeps the angle below 360.
            _ang = (_ang + MagiaNornRules.RingSpeed(_status, 0) * 1.5f * Time.deltaTime) % 360f;
            if (_swayPhase < 0f) _swayPhase = UnityEngine.Random.Range(0f, 100f);          /// 0.43.77: faza z RNG (raz na życie pylonu)
            MagiaWyglad955Rules.RingSway(Time.time, _swayPhase, out var sx, out var sz);   /// 0.43.77: per-instancja (nie ten sam kołysak co inne pylony / Pole Norn)
            // The sway tilt is applied on top of the spin, so the ring wobbles around its rotated
            // axis.
            _ring.localRotation = Quaternion.Euler(sx, 0f, sz) * Quaternion.Euler(0f, _ang, 0f);
        }

        public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize("$piece_magiaruniczna_pylonnorn") : "Pylon Norn";
        public float GetHoverOffset() => 0f;
        public string GetHoverText()
        {
            float d; var t = Table(out d); var s = MagiaNornBoot.S;
            // Same test as Linked: a linked pylon shows what it gives the table, otherwise the
            // standalone details follow.
            if (t != null && d <= s.PylonDist)
                return GetHoverName() + "\nZasila Stół Norn (" + MagiaNornRules.Num(d) + " m): +" + MagiaNornRules.Num(s.PerPylon)
                    + " m zasięgu, +" + MagiaNornRules.Num(s.PrepPerPylon) + " Y do przygotowania";
            return GetHoverName() + "\n<color=#FFB070>Brak Stołu Norn w promieniu " + MagiaNornRules.Num(s.PylonDist) + " m</color>" + WildHover();
        }
    }
}
