/*
 * Registers the rune's two status effects: an active stamina-regeneration buff and a fatigue that
 * follows it. It also applies, extends and ends them on a player, and sends the buff state to
 * other players. EnduranceEffects owns the status-effect logic. ApplyOrRefresh starts or extends
 * the buff and removes fatigue, Tick keeps the regen bonus matched to whether a stamina mead is
 * active, and OnBuffStopped swaps the buff for fatigue. EnduranceFx draws the rune, rings and
 * light on a player's back. There is one static local instance, plus remote markers driven by peer
 * packets that expire unless refreshed.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RuneOfEihwaz
{
    /// <summary>
    /// Efekt statusowy runy Eihwaz - zarejestrowany z kodu jako DWA SE:
    ///   SE_RuneOfEihwaz         = aktywny buff (bonus regeneracji staminy).
    ///   SE_RuneOfEihwazFatigue  = zmęczenie po zakończeniu buffa.
    /// Bonus staminy jest o połowę mniejszy, gdy aktywna jest pitna stamina.
    /// Czas zmęczenia zależy od poziomu runy (patrz FatigueSecondsFor).
    /// </summary>
    internal static class EnduranceEffects
    {
        /// <summary>
        /// Lookups go by these hashes, so the strings must stay identical to the names given to the
        /// effects in Register.
        /// </summary>
        public static readonly int BuffHash = StringExtensionMethods.GetStableHashCode("SE_RuneOfEihwaz");
        public static readonly int FatigueHash = StringExtensionMethods.GetStableHashCode("SE_RuneOfEihwazFatigue");

        /// <summary>
        /// Kept so other code can reuse the same sprite through Icon after Register has run; until
        /// then it is null.
        /// </summary>
        private static Sprite s_icon;
        internal static Sprite Icon => s_icon;

        public static void Register(Sprite icon)
        {
            // Both effects share this icon.
            s_icon = icon;

            // Aktywny buff
            var buff = ScriptableObject.CreateInstance<SE_Eihwaz>();
            buff.name = "SE_RuneOfEihwaz";
            buff.m_name = "$se_runeofeihwaz";
            buff.m_tooltip = "$se_runeofeihwaz_tooltip";
            buff.m_icon = icon;
            // Only a placeholder lifetime: ApplyOrRefresh replaces m_ttl with the computed total
            // each time the buff is applied.
            buff.m_ttl = 5f;
            buff.m_hidden = false;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(buff, false));

            // Zmęczenie
            var fatigue = ScriptableObject.CreateInstance<SE_EihwazFatigue>();
            fatigue.name = "SE_RuneOfEihwazFatigue";
            fatigue.m_name = "$se_runeofeihwaz_fatigue";
            fatigue.m_tooltip = "$se_runeofeihwaz_fatigue_tooltip";
            fatigue.m_icon = icon;
            // Also a placeholder; OnBuffStopped calls Setup with the level-dependent fatigue
            // length after adding the effect.
            fatigue.m_ttl = 5f;
            fatigue.m_hidden = false;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(fatigue, false));

            RuneOfEihwazPlugin.Log.LogInfo("SE Eihwaz + zmęczenie zarejestrowane.");
        }

        public static bool PlayerHasBuff(Player p)
        {
            // A null player or any exception from the status manager counts as no buff, so callers
            // never need their own guard.
            if (p == null) return false;
            try
            {
                var se = p.GetSEMan();
                return se != null && se.GetStatusEffect(BuffHash) != null;
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("EnduranceEffect.L153", e); return false; }
        }

        /// <summary>
        /// Czy gracz ma aktywną pitną staminę:
        ///   - nigdy SE_RuneOfEihwaz / SE_RuneOfEihwazFatigue
        ///   - SE, którego nazwa zawiera "Stamina" i "Mead"
        ///   - albo SE_Stats z regeneracją staminy > +5%,
        ///     poza Eihwaz / Rest / Rested / SE_Rune*.
        /// Brak pasującego → false.
        /// </summary>
        public static bool PlayerHasStaminaMead(Player p)
        {
            // Returns true at the first matching effect. A null manager, a null list or an
            // exception gives false.
            if (p == null) return false;
            var se = p.GetSEMan();
            if (se == null) return false;
            try
            {
                var effects = se.GetStatusEffects();
                if (effects == null) return false;
                for (int i = 0; i < effects.Count; i++)
                {
                    var eff = effects[i];
                    if (eff == null) continue;
                    // A null name is treated as empty, so it matches neither test below.
                    string name = eff.name ?? "";
                    // DENY: własne SE
                    if (name == "SE_RuneOfEihwaz" || name == "SE_RuneOfEihwazFatigue") continue;

                    // POZ. 1: pitna stamina (nazwa zawiera "Stamina" + "Mead")
                    if (name.IndexOf("Stamina", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The match ignores case, so a name such as "MeadStaminaMinor" passes
                        // because it contains both words.
                        if (name.IndexOf("Mead", System.StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("mead", System.StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }

                    // POZ. 2: SE_Stats wzmacniający regenerację staminy o >5%,
                    // poza Eihwaz / Rest / Rested / SE_Rune*.
                    var stats = eff as SE_Stats;
                    // The test is strict: a multiplier of exactly 1.05 does not count, while 1.25
                    // does, unless the name holds Eihwaz or Rest or starts with SE_Rune. For
                    // example, a 1.25 effect named Rested is skipped.
                    if (stats != null && stats.m_staminaRegenMultiplier > 1.05f)
                    {
                        if (name.IndexOf("Eihwaz", System.StringComparison.OrdinalIgnoreCase) < 0
                            && name.IndexOf("Rest", System.StringComparison.OrdinalIgnoreCase) < 0
                            && name.IndexOf("Rested", System.StringComparison.OrdinalIgnoreCase) < 0
                            && !name.StartsWith("SE_Rune", System.StringComparison.Ordinal))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("EnduranceEffect.PlayerHasStaminaMead#1", e); }
            return false;
        }

        /// <summary>
        /// Reads the active buff without changing it. On false, all three outputs stay zero.
        /// </summary>
        public static bool Snapshot(Player p, out float remaining, out int level, out float charge)
        {
            // The outputs are set before the try block, so they are defined even when the lookup
            // throws.
            remaining = 0; level = 0; charge = 0f;
            try
            {
                var se = p?.GetSEMan()?.GetStatusEffect(BuffHash) as SE_Eihwaz;
                if (se == null) return false;
                // Clamped because the remaining time can go below zero once the effect has
                // expired.
                remaining = Mathf.Max(0f, se.GetRemaningTime());
                level = se.m_runeLevel;
                charge = se.m_visualCharge;
                return true;
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("EnduranceEffect.Snapshot#1", e); return false; }
        }

        /// <summary>Efektywny poziom + cap w sekundach (DurationMaxFor(eff)).</summary>
        public static void CapInfo(Player p, int level, out float remaining, out int effLevel, out float cap, out float room)
        {
            // The Snapshot result is ignored. Without a buff, remaining and curLvl are both 0, so
            // the cap comes from the requested level alone.
            Snapshot(p, out remaining, out var curLvl, out _);
            // The effective level never drops below the buff's current level. A weaker rune used
            // during a stronger buff keeps the stronger cap.
            effLevel = Mathf.Max(curLvl, RuneOfEihwazPlugin.ClampLevel(level));
            cap = RuneOfEihwazPlugin.DurationMaxFor(effLevel);
            room = MagiaRuniczna.MagiaAddRules.Room(remaining, cap);
        }

        public static float ApplyOrRefresh(Player p, int level, float duration, float charge = 0f)
        {
            // Durations of 0.05 s or less are ignored and report 0 added seconds.
            if (p == null || duration <= 0.05f) return 0f;
            var se = p.GetSEMan();
            if (se == null) return 0f;

            // Sampled once, before the buff is touched, so ApplyLevel below uses the same answer
            // for this call.
            bool consumeBonus = PlayerHasStaminaMead(p);
            float charge01 = Mathf.Clamp01(charge);

            // Wejście w buff: usuń zmęczenie
            try { if (se.HaveStatusEffect(FatigueHash)) se.RemoveStatusEffect(FatigueHash, true); }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("EnduranceEffect.ApplyOrRefresh#1", e); }

            var cur = se.GetStatusEffect(BuffHash) as SE_Eihwaz;
            bool isNew = false;
            if (cur == null)
            {
                // Adds a fresh buff, then reads it back, because AddStatusEffect's return value is
                // not used here.
                se.AddStatusEffect(BuffHash, resetTime: true, itemLevel: 0, skillLevel: 0f, worldLevel: -1);
                cur = se.GetStatusEffect(BuffHash) as SE_Eihwaz;
                isNew = true;
            }
            float total = 0f;
            if (cur != null)
            {
                // A new buff starts from zero remaining time and level 0, so only the incoming
                // duration and level count.
                float baseRemain = isNew ? 0f : Mathf.Max(0f, cur.GetRemaningTime());
                int curLevel = Mathf.Max(isNew ? 0 : cur.m_runeLevel, RuneOfEihwazPlugin.ClampLevel(level));
                float cap = RuneOfEihwazPlugin.DurationMaxFor(curLevel) * 1f;
                // The new total is built by MagiaAddRules.NewTotal from the time left, the added
                // duration and the level cap.
                total = MagiaRuniczna.MagiaAddRules.NewTotal(baseRemain, duration, cap);
                cur.m_ttl = total;
                // The total becomes the new lifetime, and ResetTime restarts the clock so all of
                // it counts from now.
                cur.ResetTime();
                // The charge only rises during a buff, so refreshing with a lower charge keeps the
                // higher ring tier.
                cur.m_visualCharge = Mathf.Max(isNew ? 0f : cur.m_visualCharge, charge01);
                // Applied after the level and timer are set, with the mead flag taken earlier, so
                // the regen bonus matches the final level.
                cur.ApplyLevel(curLevel, consumeBonus);
            }
            // Lokalny FX na plecach + etap pierścieni.
            EnduranceFx.EnsureOn(p);
            // EnsureOn creates the local back marker if needed. RefreshTier then sets its rings
            // from the charge just stored.
            EnduranceFx.RefreshTier(p);
            // Stays 0 if the buff could not be read back after it was added.
            return total;
        }

        /// <summary>Koniec buffa -> zmęczenie na liczbę sekund zależną od poziomu.</summary>
        public static void OnBuffStopped(Player p, int level)
        {
            if (p == null) return;
            // The FX is stopped before the debounce check, so it goes away even when fatigue is
            // skipped.
            EnduranceFx.StopOn(p);
            // Calls within 0.35 s of the last fatigue are dropped, which keeps a double stop from
            // applying fatigue twice. The timestamp is shared by all players.
            if (Time.time - s_lastFatigueAt < 0.35f) return;
            s_lastFatigueAt = Time.time;
            float sec = RuneOfEihwazPlugin.FatigueSecondsFor(level);
            // A level whose fatigue length is 0.05 s or less gets no fatigue at all.
            if (sec <= 0.05f) return; // 0 = off.
            var se = p.GetSEMan();
            if (se == null) return;
            try
            {
                // Nowe lub odnowione zmęczenie z resetem czasu.
                se.AddStatusEffect(FatigueHash, resetTime: true, itemLevel: 0, skillLevel: 0f, worldLevel: -1);
                var f = se.GetStatusEffect(FatigueHash) as SE_EihwazFatigue;
                if (f != null)
                {
                    // Setup gets the level-based length, and ResetTime restarts the clock so the
                    // full length runs from now.
                    f.Setup(sec);
                    f.ResetTime();
                }
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("EnduranceEffect.OnBuffStopped#1", e); }
        }

        // Peer: stan buffa wysyłany innym graczom.
        private static float s_lastFatigueAt = -999f;
        /// <summary>
        /// Time before which a repeated "on" packet is suppressed.
        /// </summary>
        private static float s_nextPeerSend;
        /// <summary>
        /// The last state sent to peers; it is used to skip repeated packets.
        /// </summary>
        private static bool s_peerOn;

        private static void SendPeer(Player p, SE_Eihwaz se)
        {
            // Only the local player sends its own state; calls for any other player do nothing.
            if (p == null || p != Player.m_localPlayer) return;
            bool on = se != null;
            // Nie powtarzaj "off"; "on" najwyżej co 1,5 s.
            if (!on && !s_peerOn) return;
            // "Off" goes out once, on the change. "On" goes out right away when switching on, and
            // after that at most once every 1.5 s.
            if (on && s_peerOn && Time.time < s_nextPeerSend) return;
            s_peerOn = on;
            s_nextPeerSend = Time.time + 1.5f;
            try
            {
                var pkg = MagiaRuniczna.MagiaPeerFx.Begin(MagiaRuniczna.MagiaPeerFx.Kind.EihwazBack);
                float left = 0f; int tier = 0;
                if (on)
                {
                    // If the remaining time cannot be read, 3 s is sent, so remote markers still
                    // last until the next packet.
                    try { left = Mathf.Max(0f, se.GetRemaningTime()); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("EnduranceEffect.L263", e); left = 3.0f; }
                    tier = MagiaRuniczna.MagiaDesignConstants.EihwazChargeCircleTier(se.m_visualCharge);
                }
                // The field order here, remaining time then tier, must match the reads in OnPeer.
                pkg.Write(left);
                pkg.Write(tier);
                MagiaRuniczna.MagiaPeerFx.Send(p, pkg);
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("EnduranceEffect.SendPeer#1", e); }
        }

        internal static void RegisterPeer()
        {
            // Must be called for remote players to see the marker; without it, EihwazBack packets
            // get no handler.
            MagiaRuniczna.MagiaPeerFx.Register(MagiaRuniczna.MagiaPeerFx.Kind.EihwazBack, OnPeer);
        }

        private static void OnPeer(Player p, ZPackage pkg)
        {
            // Reads the fields in the order SendPeer wrote them.
            float left = pkg.ReadSingle();
            int tier = pkg.ReadInt();
            EnduranceFx.SetRemote(p, left, tier);
        }

        /// <summary>Tick klienta: wysyła stan do peerów, odświeża bonus staminy i FX.
        /// Bonus staminy = SE_Eihwaz.ApplyLevel (1 + StaminaRegenBonusFor, połowa przy pitnej staminie).</summary>
        public static void Tick(Player p)
        {
            if (p == null) return;
            var se = p.GetSEMan();
            if (se == null) return;
            var eihwaz = se.GetStatusEffect(BuffHash) as SE_Eihwaz;

            // Called every tick, buff or not. SendPeer itself throttles packets and sends a single
            // "off" when the buff ends.
            SendPeer(p, eihwaz);

            if (eihwaz != null)
            {
                // Bonus zmniejszony o połowę przy pitnej staminie; odśwież, gdy się zmienił.
                bool consumeBonus = PlayerHasStaminaMead(p);
                // Example: a level bonus of 0.4 gives a desired multiplier of 1.4, or 1.2 while a
                // stamina mead is active.
                float desired = 1f + RuneOfEihwazPlugin.StaminaRegenBonusFor(eihwaz.m_runeLevel) * (consumeBonus ? 0.50f : 1f);
                // The buff is only re-applied when the current multiplier is more than 0.01 off
                // the desired value, so starting or ending a mead changes the bonus on the next
                // tick.
                if (Mathf.Abs(eihwaz.m_staminaRegenMultiplier - desired) > 0.01f)
                    eihwaz.ApplyLevel(eihwaz.m_runeLevel, consumeBonus);
                EnduranceFx.EnsureOn(p);
            }
            else
            {
                // Without the buff, the local FX is removed. StopOn does nothing if there is no
                // FX.
                EnduranceFx.StopOn(p);
            }
        }
    }

    /// <summary>
    /// Wizualizacja Eihwaz na plecach gracza: mała runa, 1-3 cienkie pulsujące
    /// pierścienie zależnie od ładowania oraz słabe światło.
    /// </summary>
    internal class EnduranceFx : MonoBehaviour
    {
        /// <summary>
        /// Shrinks the pulsing rune scale in Update by 30%.
        /// </summary>
        internal const float BackRuneScaleMul = 0.7f; // -30%
        /// <summary>
        /// A half-turn yaw, so the rune sprite faces outward from the player's back.
        /// </summary>
        internal static readonly Quaternion BackRuneRot = Quaternion.Euler(0f, 180f, 0f);

        private Transform _back;
        private SpriteRenderer _rune;
        /// <summary>
        /// Only _circle0 shows at tier 1; _circleMid and _circle1 join it at tier 2.
        /// </summary>
        private LineRenderer _circle0, _circle1, _circleMid; // inner (tier 1), mid + outer (tier 2)
        private Light _light;
        private float _seed;
        private Player _owner;
        /// <summary>
        /// Set on markers built for other players; these are removed by timeout instead of by
        /// StopOn.
        /// </summary>
        private bool _remote;
        /// <summary>
        /// The time after which a remote marker destroys itself in Update.
        /// </summary>
        private float _remoteUntil;

        // Inni gracze (MP): marker sterowany pakietami peer.
        public static void SetRemote(Player p, float left, int tier)
        {
            // The local player's marker is driven by EnsureOn and RefreshTier, so packets about
            // the local player are ignored.
            if (p == null || p == Player.m_localPlayer) return;
            EnduranceFx fx = null;
            foreach (var f in p.GetComponentsInChildren<EnduranceFx>(true))
                if (f != null && f._remote) { fx = f; break; }
            // Remaining time of 0.05 s or less is the "off" packet; it removes the remote marker
            // at once.
            if (left <= 0.05f)
            {
                if (fx != null) Object.Destroy(fx.gameObject);
                return;
            }
            if (fx == null)
            {
                var go = new GameObject("EihwazBackMarkRemote");
                go.transform.SetParent(p.transform, false);
                fx = go.AddComponent<EnduranceFx>();
                fx._remote = true; fx._owner = p; fx._seed = Random.value * 10f;
                fx.Build(p);
            }
            // A marker lasts at most 3.75 s past the last packet. With packets every 1.5 s it
            // stays up, and it fades soon after they stop. For example, left = 1 gives 1.25 s.
            fx._remoteUntil = Time.time + Mathf.Min(left, 3.5f) + 0.25f; // peer co ~1.5 s
            fx.ApplyTier(tier);
        }

        /// <summary>
        /// The one back marker for the local player; StopOn and OnDestroy set it back to null.
        /// </summary>
        private static EnduranceFx s_local;
        private static Sprite s_glyphSprite;
        private static Material s_ringMat;

        public static void EnsureOn(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return;
            // At most one local marker exists, so repeated calls do nothing.
            if (s_local != null) return;
            var go = new GameObject("EihwazBackMark");
            go.transform.SetParent(p.transform, false);
            s_local = go.AddComponent<EnduranceFx>();
            s_local._seed = Random.value * 10f;
            s_local.Build(p);
        }

        /// <summary>Odśwież etap pierścieni wg ładowania SE runy.</summary>
        public static void RefreshTier(Player p)
        {
            // Creates the marker if it is missing. Because EnsureOn only acts for the local
            // player, s_local can still be null for others, hence the null-conditional call.
            if (s_local == null) EnsureOn(p);
            s_local?.ApplyTierFromSE(p);
        }

        /// <summary>Koniec buffa -> zgaszenie FX.</summary>
        public static void StopOn(Player p)
        {
            if (s_local == null) return;
            // Destroying the GameObject also triggers OnDestroy, which clears s_local too.
            try { Destroy(s_local.gameObject); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("EnduranceEffect.StopOn#1", e); }
            s_local = null;
        }

        // Tier 0 = bez pierścieni, 1 = wewnętrzny pierścień, 2 = wszystkie trzy.
        private int _tier = -1;

        private void Build(Player p)
        {
            _back = new GameObject("Back").transform;
            _back.SetParent(transform, false);
            // The same offset is written again every frame in Update.
            _back.localPosition = new Vector3(0f, 1.48f, -0.28f);
            _back.localRotation = Quaternion.identity;

            // Światło na _back.
            try
            {
                var lgo = _back.gameObject.AddComponent<Light>();
                lgo.type = LightType.Point; lgo.color = new Color(0.45f, 0.72f, 1f);
                lgo.intensity = 0.28f; lgo.range = 1.1f;
                lgo.shadows = LightShadows.None;
                _light = lgo;
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("EnduranceEffect.Build#1", e); }

            // Runa - SpriteRenderer w środku _back.
            try
            {
                var rgo = new GameObject("Rune");
                rgo.transform.SetParent(_back, false);
                rgo.transform.localPosition = Vector3.zero;
                rgo.transform.localRotation = BackRuneRot;
                // This starting scale falls inside the range Update pulses through, from 0.175 to
                // 0.196, so the first frame does not jump.
                rgo.transform.localScale = Vector3.one * 0.1925f;
                _rune = rgo.AddComponent<SpriteRenderer>();
                _rune.sprite = LoadGlyph();
                // Tries several shaders in turn, in case one cannot be found.
                _rune.sharedMaterial = new Material(Shader.Find("Sprites/Default")
                    ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("GUI/Text Shader"));
                _rune.color = new Color(0.55f, 0.78f, 1f, 0.82f);
                _rune.sortingOrder = 240; // wysoko
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("EnduranceEffect.Build#2", e); }

            // Pierścienie wokół runy. Tier 1 = jeden, tier 2 = trzy.
            float[] rr = MagiaRuniczna.MagiaDesignConstants.EihwazFullRingRadii;
            _circle0 = MakeCircle("CircleInner", rr[0]);
            _circleMid = MakeCircle("CircleMid", rr[1]);
            _circle1 = MakeCircle("CircleOuter", rr[2]);
            // All rings start hidden until a tier is applied by RefreshTier or SetRemote.
            ApplyTier(0); // start z wyłączonymi wszystkimi kołami
        }

        private LineRenderer MakeCircle(string name, float radius)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_back, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity; // geometria lokalna: w płaszczyźnie XY
            var lr = go.AddComponent<LineRenderer>();
            // Drawn in local space with loop set, so the 40 points form a closed ring that moves
            // with _back.
            lr.useWorldSpace = false; lr.loop = true; lr.widthMultiplier = 0.018f; lr.positionCount = 40;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; lr.receiveShadows = false;
            lr.numCapVertices = 2; lr.numCornerVertices = 2;
            // One static material is created at the first ring and shared by all rings, local and
            // remote.
            if (s_ringMat == null)
            {
                // Wspólny materiał pierścieni.
                Shader sh = Shader.Find("Sprites/Default")
                         ?? Shader.Find("Legacy Shaders/Particles/Additive")
                         ?? Shader.Find("Particles/Additive")
                         ?? Shader.Find("Unlit/Color");
                s_ringMat = new Material(sh != null ? sh : Shader.Find("Sprites/Default"))
                    { name = "EihwazRing", hideFlags = HideFlags.DontSave };
                MagiaRuniczna.FxUtil.SetMatColor(s_ringMat, new Color(0.5f, 0.75f, 1f, 0.35f));
            }
            lr.sharedMaterial = s_ringMat;
            lr.startColor = new Color(0.55f, 0.8f, 1f, 0.40f);
            lr.endColor   = new Color(0.4f, 0.65f, 1f, 0.28f);
            for (int i = 0; i < 40; i++)
            {
                // There are 40 evenly spaced points, 9 degrees apart. Loop links the last point
                // back to the first.
                float a = i / 40f * Mathf.PI * 2f;
                lr.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0f));
            }
            // Rings stay hidden until ApplyTier turns them on.
            go.SetActive(false);
            return lr;
        }

        private static Sprite LoadGlyph()
        {
            // The sprite is built once and cached for all markers, with a centred pivot.
            if (s_glyphSprite != null) return s_glyphSprite;
            var t = RuneVisual.GlyphTexture();
            s_glyphSprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
            return s_glyphSprite;
        }

        private void ApplyTierFromSE(Player p)
        {
            float ch = 0f;
            try
            {
                var se = p?.GetSEMan()?.GetStatusEffect(EnduranceEffects.BuffHash) as SE_Eihwaz;
                if (se != null)
                    ch = se.m_visualCharge;
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("EnduranceEffect.ApplyTierFromSE#1", e); }
            // With no buff or a failed read, the charge stays 0, so the tier comes from a zero
            // charge.
            int tier = MagiaRuniczna.MagiaDesignConstants.EihwazChargeCircleTier(ch);
            ApplyTier(tier);
        }

        private void ApplyTier(int tier)
        {
            // Stored so Update can choose the ring width for the current tier.
            _tier = tier;
            if (_circle0 != null) _circle0.gameObject.SetActive(tier >= 1);
            if (_circleMid != null) _circleMid.gameObject.SetActive(tier >= 2);
            if (_circle1 != null) _circle1.gameObject.SetActive(tier >= 2);
        }

        private void Update()
        {
            // Remote markers remove themselves when the owner is gone or dead, or when no packet
            // has extended _remoteUntil in time.
            if (_remote && (_owner == null || _owner.IsDead() || Time.time > _remoteUntil)) { Destroy(gameObject); return; }
            var p = _remote ? _owner : Player.m_localPlayer;
            // For the local marker this goes through StopOn, so s_local is cleared along with it.
            if (p == null || p.IsDead()) { if (!_remote) StopOn(p); return; }
            MagiaRuniczna.MagiaRuneFx.EihwazTrail(p);
            // Za plecami gracza, zwrócone do tyłu.
            if (_back != null)
            {
                _back.localPosition = new Vector3(0f, 1.48f, -0.28f);
                // The rotation follows the reverse of the player's forward direction each frame,
                // so the marker faces backward as the player turns.
                try { Vector3 fwd = -p.transform.forward; _back.rotation = Quaternion.LookRotation(fwd, Vector3.up); }
                catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfEihwaz/EnduranceEffect.Update#1", e); }
            }
            // Powolne pulsowanie światła, runy i pierścieni.
            float breath = 0.5f + 0.5f * Mathf.Sin(Time.time * 1.8f + _seed);
            // breath runs from 0 to 1, so the light intensity swings between 0.18 and 0.30.
            if (_light != null) _light.intensity = 0.18f + 0.12f * breath;
            if (_rune != null)
            {
                float alpha = 0.72f + 0.14f * breath;
                _rune.color = new Color(0.55f, 0.78f, 1f, alpha);
                float scl = (0.25f + 0.03f * breath) * BackRuneScaleMul;
                _rune.transform.localScale = Vector3.one * scl;
            }
            // This overrides the 0.018 width set in MakeCircle. Only active rings are updated.
            float w = RingWidth(_tier, breath);
            if (_circle0 != null && _circle0.gameObject.activeSelf) _circle0.widthMultiplier = w;
            if (_circleMid != null && _circleMid.gameObject.activeSelf) _circleMid.widthMultiplier = w;
            if (_circle1 != null && _circle1.gameObject.activeSelf) _circle1.widthMultiplier = w;
        }

        internal static float RingWidth(int tier, float breath01)
        {
            float b = Mathf.Clamp01(breath01);
            if (tier >= 2)
                return 0.007f + 0.003f * b; // 3 pierścienie - cieńsze
            return 0.014f + 0.006f * b;
        }

        /// <summary>
        /// Matches ApplyTier: tier 0 shows none, tier 1 shows one ring, and tier 2 or above shows
        /// three.
        /// </summary>
        internal static int RingCount(int tier) => tier >= 2 ? 3 : (tier == 1 ? 1 : 0);

        /// <summary>
        /// Clears the static reference when the local marker is destroyed by anything, for example
        /// with its parent player, so EnsureOn can build a new one.
        /// </summary>
        private void OnDestroy()
        {
            // Zwolnienie referencji.
            if (s_local == this) s_local = null;
        }
    }
}
