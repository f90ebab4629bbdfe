/*
 * Runs a belt of light effects that work only for the local wearer. Hits on blinded targets deal
 * more damage, a successful block blinds the attacker, and a low-health flare blinds and staggers
 * nearby enemies. Nearby undead get a slowing fear status and nearby enemies get an emissive glow.
 * Init patches Character.Damage (prefix) and Humanoid.BlockAttack (postfix) through Harmony,
 * registers the fear status, and creates a persistent object whose Ticker runs the timed effects.
 * Blindness is kept both as status effects and as an end time in ticks in the character's ZDO;
 * Apply, SE_PasBlind and SyncBlindMark keep that mark at the longest remaining blind.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
	// Pas Sowilo 927 — 10 efektów (6 nowych + 4 istniejące) w jednym pasie, tylko u noszącego.
	// Tu: Światło-5/6/7/9/10.
	internal static class MagiaBeltSowilo927
	{
		/// <summary>
		/// Set before any patching is tried, so later calls to Init never patch again, even if
		/// patching failed.
		/// </summary>
		private static bool s_patched;

		/// <summary>
		/// Counters raised when an effect fires. Dreads goes up once per dread pass that touched at
		/// least one undead, not once per undead.
		/// </summary>
		internal static int Weak, Shields, Flares, Dreads;

		/// <summary>
		/// Asks MagiaBeltSowilo.LocalOn whether the given effect id is active for the local wearer.
		/// </summary>
		private static bool On(string id) => MagiaBeltSowilo.LocalOn(id);

		// ---- Cios w ślepca (Light_5) ----
		private static void DealPre(Character __instance, HitData hit)
		{
			try
			{
				Player lp = Player.m_localPlayer;
				// Only hits dealt by the local player to a living, untamed non-player count.
				if (lp == null || hit == null || __instance == null || __instance == lp || __instance.IsDead()) return;
				if (__instance is Player || __instance.IsTamed() || hit.GetAttacker() != lp) return;
				// Blindness is checked before spending, so the cost is paid only when the bonus
				// actually applies.
				if (!On("Light_5") || !IsBlind(__instance)) return;
				if (!Spend("Light_5", 0.03f)) return;
				// WeakMul(true, true) is 1 + 0.2 = 1.2, so a 50-damage hit becomes 60. Because
				// this runs as a prefix, the hit is scaled before Damage processes it.
				hit.ApplyModifier(MagiaBeltSowilo927Rules.WeakMul(true, true));
				Weak++;
			}
			catch (Exception ex) { MagiaLog.Site("MagiaBeltSowilo927.DealPre", ex); }
		}

		// ---- Oślepiająca tarcza (Light_9) ----
		// Postfiks: __result mówi, czy blok się udał.
		private static void BlockPost(Humanoid __instance, HitData hit, Character attacker, bool __result)
		{
			try
			{
				Player lp = Player.m_localPlayer;
				// A false __result means the block failed. Only the local player blocking a living
				// non-player attacker qualifies.
				if (!__result || lp == null || __instance != lp || attacker == null || attacker == lp || attacker is Player || attacker.IsDead()) return;
				if (!On("Light_9")) return;
				// Five-second cooldown from the last trigger. A start value of -1 makes the first
				// block ready; after a trigger at 12 s, a block at 16 s is refused and one at 17 s
				// passes.
				if (!MagiaBeltSowilo927Rules.Ready(Time.time, s_shieldAt, 5f)) return;
				if (!Spend("Light_9", 0.04f)) return;
				// The cooldown starts only after a successful spend, so a failed spend leaves the
				// shield ready.
				s_shieldAt = Time.time;
				Shields++;
				MagiaBeltSowiloBlind.Apply(attacker, 3f);
			}
			catch (Exception ex) { MagiaLog.Site("MagiaBeltSowilo927.BlockPost", ex); }
		}

		/// <summary>
		/// Timestamps in Time.time seconds. The value -1 means the effect has never fired or no
		/// retry is pending.
		/// </summary>
		private static float s_shieldAt = -1f;
		private static float s_flareAt = -1f;
		private static float s_flareRetryAt = -1f;
		/// <summary>
		/// Hashes the same name that Init gives the registered fear status, so lookups by this hash
		/// find it.
		/// </summary>
		private static readonly int DreadHash = StringExtensionMethods.GetStableHashCode(MagiaBeltSowilo927Rules.DreadSE);
		private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

		// ---- wspólne ----

		private static bool Spend(string id, float def)
		{
			// Uses the catalog cost when the id has an entry, otherwise the caller's default.
			var d = MagiaBeltCatalog.Get(id);
			bool ok = MagiaBeltState.TrySpendProc(d != null ? d.Cost : def);
			// The probe hears only about spends that succeeded.
			if (ok) MagiaPasProbe.Fired(id);
			return ok;
		}

		internal static void Init(Harmony h)
		{
			if (s_patched || h == null) return;
			s_patched = true;
			try
			{
				// Only the Damage(HitData) overload is matched. If it is absent, this effect is
				// disabled with a single warning.
				var m = AccessTools.Method(typeof(Character), "Damage", new Type[] { typeof(HitData) });
				if (m != null) h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaBeltSowilo927), nameof(DealPre)));
				else MagiaLog.Once("pas927.deal", "Pas Sowilo 927: brak Character.Damage – Cios w ślepca wyłączony", LogLevel.Warning);
				var mb = AccessTools.Method(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) });
				if (mb != null) h.Patch(mb, postfix: new HarmonyMethod(typeof(MagiaBeltSowilo927), nameof(BlockPost)));
				else MagiaLog.Once("pas927.block", "Pas Sowilo 927: brak Humanoid.BlockAttack – Oślepiająca tarcza wyłączona", LogLevel.Warning);
			}
			catch (Exception ex) { MagiaLog.Site("MagiaBeltSowilo927.Init", ex); }
			// Separate try blocks keep a failure in patching, status registration or ticker
			// creation from skipping the other steps.
			try
			{
				var se = ScriptableObject.CreateInstance<SE_Stats>();
				se.name = MagiaBeltSowilo927Rules.DreadSE;
				se.m_name = MagiaLang.L("Lęk przed słońcem (Pas)", "Fear of the sun (Belt)");
				se.m_tooltip = MagiaLang.L("Porusza się o 25% wolniej.", "Moves 25% slower.");
				se.m_ttl = MagiaBeltSowilo927Rules.DreadTtl;
				// Negated, so the speed modifier is -0.25.
				se.m_speedModifier = -MagiaBeltSowilo927Rules.DreadSlow;
				ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
			}
			catch (Exception ex) { MagiaLog.Site("MagiaBeltSowilo927.SE", ex); }
			// lokalny ticker: Rozbłysk, Blask, Lęk — tylko u noszącego, tylko lokalnie
			try
			{
				var go = new GameObject("MR_PasSowilo927");
				// Keeps the ticker alive across scene loads.
				UnityEngine.Object.DontDestroyOnLoad(go);
				go.AddComponent<Ticker>();
			}
			catch (Exception ex) { MagiaLog.Site("MagiaBeltSowilo927.Ticker", ex); }
			MagiaRunicznaPlugin.Log?.LogInfo("Pas Sowilo (0.40.927): 10 efektów, łatki podpięte");
		}

		// Znacznik oślepienia w ZDO (czas końca w tickach ZNet) — zapisuje tylko właściciel.
		internal static void MarkBlind(Character ch, float seconds)
		{
			try
			{
				if (ch == null || ZNet.instance == null) return;
				ZNetView nv = ch.GetComponent<ZNetView>();
				if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
				ZDO z = nv.GetZDO();
				if (z == null) return;
				// Example: now at 1,000,000,000 ticks with 3 s gives 1,030,000,000. Zero or
				// negative seconds give 0, which clears the mark.
				z.Set(MagiaBeltSowilo927Rules.BlindZdoKey, MagiaBeltSowilo927Rules.BlindUntilTicks(ZNet.instance.GetTime().Ticks, seconds));
			}
			catch (Exception ex) { MagiaLog.Site("MagiaBeltSowilo927.MarkBlind", ex); }
		}

		// Ustawia znacznik na najdłuższy pozostały czas oślepienia (bez kończącego się statusu).
		internal static void SyncBlindMark(Character ch, StatusEffect stopping)
		{
			try
			{
				if (ch == null) return;
				SEMan se = ch.GetSEMan();
				// Stays 0 when neither blind status remains, so MarkBlind writes 0 and clears the
				// mark.
				float left = 0f;
				if (se != null)
				{
					StatusEffect belt = se.GetStatusEffect(MagiaBeltSowiloBlind.BlindHash);
					// The stopping status is excluded because Stop calls this while that status is
					// still attached.
					if (belt != null && belt != stopping) left = Mathf.Max(left, belt.GetRemaningTime());
					StatusEffect ench = se.GetStatusEffect(MagiaEnchantSowilo.BlindHash);
					if (ench != null && ench != stopping) left = Mathf.Max(left, ench.GetRemaningTime());
				}
				MarkBlind(ch, left);
			}
			catch (Exception ex) { MagiaLog.Site("MagiaBeltSowilo927.SyncBlindMark", ex); }
		}

		private static bool IsBlind(Character c)
		{
			if (c == null) return false;
			SEMan se = c.GetSEMan();
			// Local statuses are checked first. The ZDO mark covers blindness that the character's
			// owner recorded.
			if (se != null && (se.HaveStatusEffect(MagiaBeltSowiloBlind.BlindHash) || se.HaveStatusEffect(MagiaEnchantSowilo.BlindHash))) return true;
			try
			{
				ZNetView nv = c.GetComponent<ZNetView>();
				ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
				if (z == null || ZNet.instance == null) return false;
				// A missing key reads as 0, which counts as not blind.
				return MagiaBeltSowilo927Rules.BlindByTicks(z.GetLong(MagiaBeltSowilo927Rules.BlindZdoKey, 0), ZNet.instance.GetTime().Ticks);
			}
			catch (Exception ex) { MagiaLog.Site("MagiaBeltSowilo927.IsBlind", ex); return false; }
		}

		// ---- ticker lokalny (Rozbłysk, Blask, Lęk) ----

		private sealed class Ticker : MonoBehaviour
		{
			/// <summary>
			/// Next times at which dread and glow run, and the next time the dread history is
			/// pruned.
			/// </summary>
			private float _glowAt, _dreadAt, _dreadPurgeAt;
			/// <summary>
			/// Per enemy instance id: its renderers and the emission each had before the glow, so
			/// the glow can be undone.
			/// </summary>
			private readonly Dictionary<int, LitSet> _lit = new Dictionary<int, LitSet>(32);
			private readonly HashSet<int> _seen = new HashSet<int>();
			/// <summary>
			/// Reused scratch lists. Keys are collected first so dictionaries are not changed while
			/// being enumerated.
			/// </summary>
			private readonly List<int> _drop = new List<int>(16);
			// instanceID wroga → czas ostatniego wysłania Lęku
			private readonly Dictionary<int, float> _dreadSent = new Dictionary<int, float>(32);
			/// <summary>
			/// One shared property block. It is refilled with GetPropertyBlock before each write so
			/// other properties on the renderer survive.
			/// </summary>
			private readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
			private sealed class LitSet { internal Renderer[] R; internal bool[] Had; internal Color[] Val; }

			private void Update()
			{
				try
				{
					Player lp = Player.m_localPlayer;
					// Without a living local player, all glow is undone and the dread history is
					// dropped.
					if (lp == null || lp.IsDead()) { ClearGlow(); _dreadSent.Clear(); return; }
					float now = Time.time;
					// Rozbłysk: poniżej 25% HP raz na 5 min
					if (MagiaBeltSowilo927.On("Light_10") && MagiaBeltSowilo927Rules.FlareMayTry(now, s_flareRetryAt) && MagiaBeltSowilo927Rules.FlareNow(lp.GetHealth(), lp.GetMaxHealth(), MagiaBeltSowilo927Rules.Ready(now, s_flareAt, MagiaBeltSowilo927Rules.FlareCd)))
					{
						// A failed spend pushes the next attempt 5 s later instead of retrying
						// every frame.
						if (MagiaBeltSowilo927.Spend("Light_10", 0.05f)) Flare(lp); else s_flareRetryAt = MagiaBeltSowilo927Rules.FlareRetryAt(now);
					}
					// Dread and glow each run at most once per second.
					if (now >= _dreadAt) { _dreadAt = now + MagiaBeltSowilo927Rules.DreadRefresh; TickDread(lp, now); }
					if (now >= _glowAt) { _glowAt = now + MagiaBeltSowilo927Rules.GlowRefresh; TickGlow(lp); }
				}
				catch (Exception ex) { MagiaLog.Site("MagiaBeltSowilo927.Tick", ex); }
			}

			private void OnDisable() { ClearGlow(); }

			private static void Flare(Player p)
			{
				// The flare cooldown starts here, whether or not any enemy was in range.
				s_flareAt = Time.time;
				Flares++;
				Vector3 src = p.transform.position;
				foreach (var ch in Character.GetAllCharacters())
				{
					if (ch == null || ch == p || ch.IsDead() || ch.IsTamed() || ch is Player) continue;
					// Squared distance is compared with the squared range, 8 m giving 64.
					if (!MagiaBeltSowilo927Rules.InRange((ch.transform.position - src).sqrMagnitude, MagiaBeltSowilo927Rules.FlareRange)) continue;
					if (!BaseAI.IsEnemy(p, ch)) continue;
					MagiaBeltSowiloBlind.Apply(ch, MagiaBeltSowilo927Rules.FlareBlind);
					// Staggers each target in the direction pointing away from the player.
					try { ch.Stagger((ch.transform.position - src).normalized); }
					catch (Exception ex) { MagiaLog.Site("MagiaBeltSowilo927.FlareStagger", ex); }
				}
				try
				{
					// Falls back to a second effect prefab when the first is not found.
					GameObject fx = ZNetScene.instance != null ? (ZNetScene.instance.GetPrefab("vfx_lightningstaff_explosion") ?? ZNetScene.instance.GetPrefab("fx_eikthyr_stomp")) : null;
					if (fx != null) UnityEngine.Object.Instantiate(fx, src + Vector3.up, Quaternion.identity);
				}
				catch (Exception ex) { MagiaLog.Site("MagiaBeltSowilo927.FlareFx", ex); }
				p.Message(MessageHud.MessageType.Center, MagiaLang.L("Rozbłysk Sowilo: światło oślepia wrogów wokół ciebie", "Sowilo flare: light blinds the enemies around you"));
			}

			// nieumarli w 10 m: Lęk ma odnawiać trwającemu, nie zakładać mu duplikatu
			private void TickDread(Player p, float now)
			{
				// Turning the effect off forgets every send time.
				if (!MagiaBeltSowilo927.On("Light_7")) { if (_dreadSent.Count > 0) _dreadSent.Clear(); return; }
				Vector3 src = p.transform.position;
				bool any = false;
				foreach (var ch in Character.GetAllCharacters())
				{
					if (ch == null || ch == p || ch.IsDead() || ch.IsTamed() || ch is Player) continue;
					if (ch.m_faction != Character.Faction.Undead) continue;
					if (!MagiaBeltSowilo927Rules.InRange((ch.transform.position - src).sqrMagnitude, MagiaBeltSowilo927Rules.DreadRange)) continue;
					int id = ch.GetInstanceID();
					float last;
					if (!_dreadSent.TryGetValue(id, out last)) last = -1f;
					// Each undead is re-sent at most every 2 s: last sent at 5 s, due again at 7
					// s. The 3.5 s lifetime outlasts that gap, so the slow holds while the undead
					// stays in range.
					if (!MagiaBeltSowilo927Rules.DreadDue(now, last)) continue;
					// Recorded before the SEMan check, so an undead without one still uses up its
					// send slot.
					_dreadSent[id] = now;
					SEMan se = ch.GetSEMan();
					if (se == null) continue;
					if (se.HaveStatusEffect(MagiaBeltSowilo927.DreadHash))
					{
						StatusEffect cur = se.GetStatusEffect(MagiaBeltSowilo927.DreadHash);
						if (cur != null) cur.ResetTime();
					}
					else se.AddStatusEffect(MagiaBeltSowilo927.DreadHash, resetTime: true, itemLevel: 0, skillLevel: 0f);
					any = true;
				}
				if (any) MagiaBeltSowilo927.Dreads++;
				// przeterminowane wpisy historii
				if (now >= _dreadPurgeAt)
				{
					// Every 30 s, entries not refreshed for more than 10 s are removed.
					_dreadPurgeAt = now + 30f;
					_drop.Clear();
					foreach (var kv in _dreadSent) if (now - kv.Value > 10f) _drop.Add(kv.Key);
					for (int i = 0; i < _drop.Count; i++) _dreadSent.Remove(_drop[i]);
				}
			}

			private void TickGlow(Player p)
			{
				if (!MagiaBeltSowilo927.On("Light_6")) { ClearGlow(); return; }
				Vector3 src = p.transform.position;
				_seen.Clear();
				// A warm colour scaled by 0.45, giving (0.45, 0.3825, 0.2025).
				Color emis = new Color(1f, 0.85f, 0.45f) * 0.45f;
				foreach (var ch in Character.GetAllCharacters())
				{
					if (ch == null || ch == p || ch.IsDead() || ch.IsTamed() || ch is Player) continue;
					if (!MagiaBeltSowilo927Rules.InRange((ch.transform.position - src).sqrMagnitude, MagiaBeltSowilo927Rules.GlowRange)) continue;
					if (!BaseAI.IsEnemy(p, ch)) continue;
					int id = ch.GetInstanceID();
					_seen.Add(id);
					LitSet L;
					// Renderers and their pre-glow emission are captured only when the enemy first
					// enters, so the glow colour is never saved as the original.
					if (!_lit.TryGetValue(id, out L) || L == null)
					{
						Renderer[] rs = ch.GetComponentsInChildren<Renderer>();
						L = new LitSet { R = rs, Had = new bool[rs.Length], Val = new Color[rs.Length] };
						for (int i = 0; i < rs.Length; i++)
						{
							Renderer r = rs[i];
							if (r == null) continue;
							r.GetPropertyBlock(_mpb);
							// Had records whether the renderer's own property block already
							// carried an emission value.
							L.Had[i] = _mpb.HasColor(EmissionId);
							// zapamiętaj wartość Emission sprzed Blasku
							if (L.Had[i]) L.Val[i] = _mpb.GetColor(EmissionId);
						}
						_lit[id] = L;
					}
					for (int i = 0; i < L.R.Length; i++)
					{
						Renderer r = L.R[i];
						if (r == null) continue;
						r.GetPropertyBlock(_mpb);
						_mpb.SetColor(EmissionId, emis);
						r.SetPropertyBlock(_mpb);
					}
				}
				// cel wypadł z zasięgu lub zniknął: przywróć stan sprzed Blasku
				_drop.Clear();
				// Enemies not seen in this pass (out of range, dead or gone) are restored and
				// forgotten.
				foreach (var kv in _lit) if (!_seen.Contains(kv.Key)) _drop.Add(kv.Key);
				for (int i = 0; i < _drop.Count; i++) Unlit(_drop[i]);
			}

			// Pierwszy materiał renderera z właściwością Emission (źródło wartości do przywrócenia).
			private static Material EmissiveMaterial(Renderer r)
			{
				// Reads shared materials and returns the first that has the emission property, or
				// null.
				Material[] mats = r.sharedMaterials;
				if (mats == null) return null;
				for (int i = 0; i < mats.Length; i++)
					if (mats[i] != null && mats[i].HasProperty(EmissionId)) return mats[i];
				return null;
			}

			private void Unlit(int id)
			{
				LitSet L;
				if (_lit.TryGetValue(id, out L) && L != null && L.R != null)
				{
					for (int i = 0; i < L.R.Length; i++)
					{
						Renderer r = L.R[i];
						if (r == null) continue;
						try
						{
							// tabela decyzji w Rules.GlowRestoreMode (tam te gałęzie można testować bez Unity)
							Material m = EmissiveMaterial(r);
							// Mode 1 writes back the saved block value, mode 2 writes the
							// material's own emission colour, and mode 0 skips the renderer.
							int restore = MagiaBeltSowilo927Rules.GlowRestoreMode(L.Had[i], m != null);
							if (restore == 0) continue;
							r.GetPropertyBlock(_mpb);
							_mpb.SetColor(EmissionId, restore == 1 ? L.Val[i] : m.GetColor(EmissionId));
							r.SetPropertyBlock(_mpb);
						}
						catch (Exception ex) { MagiaLog.Site("MagiaBeltSowilo927.Unlit", ex); }
					}
				}
				// The entry is removed even when nothing could be restored.
				_lit.Remove(id);
			}

			private void ClearGlow()
			{
				if (_lit.Count == 0) return;
				_drop.Clear();
				// Keys are copied first because Unlit removes entries from _lit.
				foreach (var kv in _lit) _drop.Add(kv.Key);
				for (int i = 0; i < _drop.Count; i++) Unlit(_drop[i]);
			}
		}
	}

	// Decyzje Pasa Sowilo 927, bez Unity (do testów bez Unity runtime).
	internal static class MagiaBeltSowilo927Rules
	{
		internal const string TorchId = "Light_2", WeakId = "Light_5", GlowId = "Light_6", DreadId = "Light_7", ShieldId = "Light_9", FlareId = "Light_10";
		internal const float WeakBonus = 0.2f, GlowRange = 15f, GlowRefresh = 1f;
		internal const float DreadRange = 10f, DreadSlow = 0.25f, DreadTtl = 3.5f, DreadRefresh = 1f, DreadResend = 2f;
		internal const float ShieldBlind = 3f, ShieldCd = 5f, FlareBelow = 0.25f, FlareCd = 300f, FlareRange = 8f, FlareBlind = 5f, FlareRetry = 5f;
		internal const string DreadSE = "MR_PasSowiloLek", BlindZdoKey = "mr_pas_blind_t";
		internal const string SaveMarkerKey = "MR_Pas927", LegacyLight9 = "Light_9";

		// Light_9 zapisany bez znacznika SaveMarkerKey jest przy wczytaniu odrzucany.
		internal static bool DropOnLoad(string effectId, bool savedBy927) => effectId == LegacyLight9 && !savedBy927;
		/// <summary>
		/// A negative last time means never used. Ready(100, 0, 300) is false and Ready(300, 0,
		/// 300) is true.
		/// </summary>
		internal static bool Ready(float now, float last, float cd) => last < 0f || now - last >= cd;
		/// <summary>
		/// The max &gt; 1 check avoids a near-zero divisor, and hp &gt; 0 excludes a dead player.
		/// </summary>
		internal static bool FlareNow(float hp, float max, bool ready) => ready && max > 1f && hp > 0f && hp / max < FlareBelow;
		// po nieudanym wydatku Esencji kolejna próba dopiero po FlareRetry s, nie co klatkę
		internal static float FlareRetryAt(float now) => now + FlareRetry;
		internal static bool FlareMayTry(float now, float retryAt) => now >= retryAt;
		internal static bool DreadDue(float now, float lastSent) => lastSent < 0f || now - lastSent >= DreadResend;
		internal static float WeakMul(bool targetBlind, bool on) => on && targetBlind ? 1f + WeakBonus : 1f;
		/// <summary>
		/// Exactly at the range counts as in range, and NaN is rejected.
		/// </summary>
		internal static bool InRange(float sqrDist, float range) => !(sqrDist > range * range) && !float.IsNaN(sqrDist);

		// Oślepienie w ZDO: czas końca w tickach zegara ZNet (untilTicks > nowTicks).
		internal static bool BlindByTicks(long untilTicks, long nowTicks) => untilTicks > 0 && untilTicks > nowTicks;
		internal static long BlindUntilTicks(long nowTicks, float seconds) { if (!(seconds > 0f) || float.IsNaN(seconds)) return 0L; return nowTicks + (long)(seconds * (double)TimeSpan.TicksPerSecond); }

		// Przywracanie Blasku: 1 swoja wartość, 2 zachowany wspólny Emission, 0 nic.
		internal static int GlowRestoreMode(bool hadOwnValue, bool materialHasEmission)
		{
			// Without its own saved value, the renderer falls back to the material's emission when
			// the material has one.
			if (!hadOwnValue) return materialHasEmission ? 2 : 0;
			return 1;
		}

		// Test własny reguł.
		internal static bool SelfTest(out string detail)
		{
			if (!DropOnLoad("Light_9", false)) { detail = "stary Light_9 bez znacznika nie odrzucony"; return false; }
			if (DropOnLoad("Light_9", true)) { detail = "nowy Light_9 ze znacznikiem odrzucony"; return false; }
			if (DropOnLoad(FlareId, false) || DropOnLoad(WeakId, false)) { detail = "odrzuca inne efekty"; return false; }
			if (Math.Abs(WeakMul(true, true) - 1.2f) > 1e-4f || WeakMul(false, true) != 1f || WeakMul(true, false) != 1f) { detail = "Cios w ślepca +20%"; return false; }
			if (!FlareNow(20f, 100f, true) || FlareNow(30f, 100f, true) || FlareNow(20f, 100f, false) || FlareNow(0f, 100f, true)) { detail = "Rozbłysk <25%"; return false; }
			if (!Ready(100f, -1f, FlareCd) || Ready(100f, 0f, FlareCd) || !Ready(FlareCd, 0f, FlareCd)) { detail = "odnowienie 5 min"; return false; }
			float retry = FlareRetryAt(DreadRange);
			if (FlareMayTry(10.016f, retry) || FlareMayTry(14.9f, retry) || !FlareMayTry(GlowRange, retry) || !FlareMayTry(0f, -1f)) { detail = "Rozbłysk: ponowna próba co 5 s, nie co klatkę"; return false; }
			if (!DreadDue(5f, -1f) || DreadDue(6f, 5f) || DreadDue(6.9f, 5f) || !DreadDue(7f, 5f)) { detail = "Lęk: ponowne wysłanie co 2 s"; return false; }
			float ttl = DreadTtl, cd = 3f; if (!(ttl > cd)) { detail = "Lęk: TTL krótszy niż odstęp wysyłki"; return false; }
			if (!InRange(99f, DreadRange) || InRange(101f, DreadRange) || InRange(float.NaN, DreadRange)) { detail = "zasięg 10 m"; return false; }
			long t0 = 1000000000L, until = BlindUntilTicks(t0, 3f);
			if (until != t0 + 30000000L || !BlindByTicks(until, t0) || BlindByTicks(until, until) || BlindByTicks(0L, t0) || BlindUntilTicks(t0, 0f) != 0L) { detail = "oślepienie w ZDO (ticks)"; return false; }
			if (GlowRestoreMode(true, false) != 1 || GlowRestoreMode(false, true) != 2 || GlowRestoreMode(false, false) != 0) { detail = "Blask: przywracanie"; return false; }
			if (NewIds.Length != 6) { detail = "6 nowych efektów"; return false; }
			detail = "Light_9 po relogu, +20%, Rozbłysk co 5 s przy braku Esencji, Lęk co 2 s, ZDO oślepienia, Blask przywraca swoje";
			return true;
		}

		internal static readonly string[] NewIds = { "Light_2", "Light_5", "Light_6", "Light_7", "Light_9", "Light_10" };
	}
	// Lekki status „Oślepienie (Pas)" — obniża zasięg wzroku celu o 60%.
	internal static class MagiaBeltSowiloBlind
	{
		internal const string BlindSE = "MR_PasOslepienie";
		/// <summary>
		/// Hash used to add, find and remove this status on a character's SEMan.
		/// </summary>
		internal static readonly int BlindHash = StringExtensionMethods.GetStableHashCode(BlindSE);

		internal static void Register()
		{
			try
			{
				var se = ScriptableObject.CreateInstance<SE_PasBlind>();
				se.name = BlindSE; se.m_name = "Oślepienie (Pas)"; se.m_tooltip = "Widzi 60% słabiej."; se.m_ttl = 3f;
				ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
			}
			catch (Exception ex) { MagiaLog.Site("MagiaBeltSowiloBlind.Register", ex); }
		}

		/// <summary>
		/// Delegates to MagiaEnchantEffects.MarkStatus with this status's hash.
		/// </summary>
		internal static bool Mark(HitData hit, bool rolled) => MagiaEnchantEffects.MarkStatus(hit, BlindHash, rolled);

		internal static void Apply(Character ch, float seconds)
		{
			if (ch == null || seconds <= 0f) return;
			try
			{
				SEMan se = ch.GetSEMan();
				if (se == null) return;
				float want = seconds;
				if (se.HaveStatusEffect(BlindHash))
				{
					StatusEffect cur = se.GetStatusEffect(BlindHash);
					// Compares against the status's total m_ttl. The requested time is raised to
					// it, so Apply never shortens an existing blind.
					if (cur != null && cur.m_ttl > want) want = cur.m_ttl;
				}
				if (!se.HaveStatusEffect(BlindHash)) se.AddStatusEffect(BlindHash, resetTime: true, itemLevel: 0, skillLevel: 0f);
				StatusEffect ed = se.GetStatusEffect(BlindHash);
				// Example: a fresh status registered with 3 s receives Apply(…, 5) and is raised
				// to 5; an existing 5 s status given 3 s stays at 5.
				if (ed != null && ed.m_ttl < want) ed.m_ttl = want;
				// Writes the longest remaining blind into the ZDO mark.
				MagiaBeltSowilo927.SyncBlindMark(ch, null);
			}
			catch (Exception ex) { MagiaLog.Site("MagiaBeltSowiloBlind.Apply", ex); }
		}

		internal static void Remove(Character ch)
		{
			if (ch == null) return;
			try
			{
				SEMan se = ch.GetSEMan();
				// Removed quietly, and only if present.
				if (se != null && se.HaveStatusEffect(BlindHash)) se.RemoveStatusEffect(BlindHash, quiet: true);
			}
			catch (Exception ex) { MagiaLog.Site("MagiaBeltSowiloBlind.Remove", ex); }
		}

		internal sealed class SE_PasBlind : StatusEffect
		{
			/// <summary>
			/// A value of -1 means the original view range was not captured.
			/// </summary>
			private float _orig = -1f;
			private float _seenTime = -1f;
			private BaseAI _ai;
			private bool _changed;
			public override void Setup(Character character)
			{
				base.Setup(character);
				// Syncs the ZDO mark as soon as the status is attached.
				MagiaBeltSowilo927.SyncBlindMark(character, null);
				try
				{
					SEMan se = character != null ? character.GetSEMan() : null;
					if (se != null && se.HaveStatusEffect(MagiaEnchantSowilo.BlindHash))
					{
						// With the enchant blind already present, this status changes neither
						// tactics nor view range, so the two effects do not stack.
						return;
					}
					try { MagiaEnchantTactics.Blind(character); }
					catch (Exception ex) { MagiaLog.Site("PasSowilo.BlindTarget", ex); }
					_ai = character != null ? character.GetBaseAI() : null;
					// View range drops to 40%, e.g. 30 becomes 12. The original is kept for Stop.
					if (_ai != null) { _orig = _ai.m_viewRange; _ai.m_viewRange = _orig * 0.4f; _changed = true; }
				}
				catch (Exception ex) { MagiaLog.Site("SE_PasBlind.Setup", ex); }
			}
			// Po odnowieniu czasu statusu (czas trwania spadł) odśwież znacznik w ZDO.
			public override void UpdateStatusEffect(float dt)
			{
				base.UpdateStatusEffect(dt);
				try
				{
					float t = base.GetDuration();
					// A drop in GetDuration from the previous frame means the timer was reset, so
					// the mark is re-synced. The 0.001 margin ignores float noise.
					if (t + 0.001f < _seenTime) MagiaBeltSowilo927.SyncBlindMark(m_character, null);
					_seenTime = t;
				}
				catch (Exception ex) { MagiaLog.Site("SE_PasBlind.Update", ex); }
			}
			public override void Stop()
			{
				try
				{
					// View range is restored only when Setup changed it.
					if (_changed && _ai != null && _orig >= 0f) _ai.m_viewRange = _orig;
				}
				catch (Exception ex) { MagiaLog.Site("SE_PasBlind.Stop", ex); }
				// Passes itself so its own remaining time is excluded, and runs before base.Stop.
				MagiaBeltSowilo927.SyncBlindMark(m_character, this);
				base.Stop();
			}
		}
	}
}
