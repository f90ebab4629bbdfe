/*
 * Implements several rune enchantment effects for the local player: life steal that turns health
 * taken from a creature into an absorb shield, a frost damage bonus against creatures judged not
 * cold adapted, splash damage and extra loot on weapon hits, a short glow on nearby matching trees
 * and rocks after a tool hit, a stillness flag written to the player's ZDO, and a repeated lock on
 * enemies in water. Bind fills the config entries; until it runs, every property returns its
 * built-in default. Register creates the shield status effect and hooks Splash and Drop as weapon
 * callbacks, and Apply installs the Harmony prefixes that drive the life steal, frost and vein
 * effects. Frame takes the current time to expire glows, track stillness and run the water lock at
 * most every half second. All state is static and shared across these paths.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace MagiaRuniczna
{
	/// <summary>
	/// Adds nothing to MrAlgizGuard; the separate type lets HitPrefix recognise its own shield with
	/// an `as MrEhwazLife` test on the effect found by StealHash.
	/// </summary>
	public class MrEhwazLife : MrAlgizGuard
	{
	}

	internal static class MagiaEnchant597
	{
		/// <summary>
		/// The config entries stay null until Bind runs; the properties below check for that and
		/// fall back to defaults.
		/// </summary>
		internal static BepInEx.Configuration.ConfigEntry<float> StealChanceCfg;

		internal static BepInEx.Configuration.ConfigEntry<float> StealHpCfg;

		internal static BepInEx.Configuration.ConfigEntry<float> StealSecCfg;

		internal static BepInEx.Configuration.ConfigEntry<float> StillSecCfg;

		internal static BepInEx.Configuration.ConfigEntry<float> SplashShareCfg;

		internal static BepInEx.Configuration.ConfigEntry<float> SplashRadiusCfg;

		internal static BepInEx.Configuration.ConfigEntry<float> DropChanceCfg;

		internal static BepInEx.Configuration.ConfigEntry<float> VeinRadiusCfg;

		internal static BepInEx.Configuration.ConfigEntry<float> VeinSecCfg;

		internal static BepInEx.Configuration.ConfigEntry<float> WaterRadiusCfg;

		internal static BepInEx.Configuration.ConfigEntry<float> FrostWeakCfg;

		internal static BepInEx.Configuration.ConfigEntry<int> DropPerCreatureCfg;

		/// <summary>
		/// Statistics counters; in this class they are only ever incremented.
		/// </summary>
		internal static int Steals = 0;

		internal static int Stolen = 0;

		internal static int StillOn = 0;

		internal static int Splashes = 0;

		internal static int SplashHits = 0;

		internal static int Drops = 0;

		internal static int Veins = 0;

		internal static int VeinGlows = 0;

		internal static int WaterLocks = 0;

		internal static int FrostHits = 0;

		/// <summary>
		/// True only while Splash deals its secondary hits, so HitPrefix skips the frost bonus and
		/// life steal on those hits.
		/// </summary>
		private static bool s_splashing;

		/// <summary>
		/// Time.time after which life steal may fire again, compared by MagiaRules596.Ready; it
		/// starts at 0.
		/// </summary>
		private static float s_stealReady;

		private static float s_veinReady;

		/// <summary>
		/// Seconds of stillness accumulated by MagiaRules597.StillFor from frame deltas.
		/// </summary>
		private static float s_stillFor;

		/// <summary>
		/// Next time WaterTick may run; Frame advances it by 0.5 s each time.
		/// </summary>
		private static float s_waterAt;

		/// <summary>
		/// Last stillness result computed by Frame, readable by other code without touching the
		/// ZDO.
		/// </summary>
		internal static bool StillNow;

		/// <summary>
		/// Clamps a percent to 0–100 and scales it to a fraction, e.g. 15 becomes 0.15; the default
		/// is returned unchanged, so callers pass it as a fraction already.
		/// </summary>
		private static float Pct(ConfigEntry<float> c, float def)
		{
			if (c == null)
			{
				return def;
			}
			return Mathf.Clamp(c.Value, 0f, 100f) / 100f;
		}

		/// <summary>
		/// Clamps to [min, max]; the default is returned unclamped.
		/// </summary>
		private static float Val(ConfigEntry<float> c, float def, float min, float max)
		{
			if (c == null)
			{
				return def;
			}
			return Mathf.Clamp(c.Value, min, max);
		}

		/// <summary>
		/// Each clamp range below matches the AcceptableValueRange given in Bind, so a value edited
		/// by hand outside that range is still limited on read.
		/// </summary>
		internal static float StealChance
		{
			get
			{
				return Pct(StealChanceCfg, 0.15f);
			}
		}

		internal static float StealHp
		{
			get
			{
				return Val(StealHpCfg, 15f, 1f, 200f);
			}
		}

		internal static float StealSec
		{
			get
			{
				return Val(StealSecCfg, 5f, 1f, 30f);
			}
		}

		internal static float StillSec
		{
			get
			{
				return Val(StillSecCfg, 0.5f, 0f, 10f);
			}
		}

		internal static float SplashShare
		{
			get
			{
				return Pct(SplashShareCfg, 0.15f);
			}
		}

		internal static float SplashRadius
		{
			get
			{
				return Val(SplashRadiusCfg, 4f, 1f, 10f);
			}
		}

		internal static float DropChance
		{
			get
			{
				return Pct(DropChanceCfg, 0.15f);
			}
		}

		internal static int DropPerCreature
		{
			get
			{
				if (DropPerCreatureCfg == null)
				{
					return 2;
				}
				return Mathf.Clamp(DropPerCreatureCfg.Value, 0, 10);
			}
		}

		internal static float VeinRadius
		{
			get
			{
				return Val(VeinRadiusCfg, 20f, 5f, 50f);
			}
		}

		internal static float VeinSec
		{
			get
			{
				return Val(VeinSecCfg, 1f, 0.5f, 10f);
			}
		}

		internal static float WaterRadius
		{
			get
			{
				return Val(WaterRadiusCfg, 8f, 2f, 30f);
			}
		}

		internal static float FrostWeak
		{
			get
			{
				return Pct(FrostWeakCfg, 0.25f);
			}
		}

		/// <summary>
		/// Every entry lives in one section; rng builds a float range description marked admin
		/// only.
		/// </summary>
		internal static void Bind(ConfigFile cfg)
		{
			Func<string, float, float, ConfigDescription> rng = delegate(string t, float lo, float hi)
			{
				return new ConfigDescription(t, new AcceptableValueRange<float>(lo, hi), new object[1]
				{
					new ConfigurationManagerAttributes
					{
						IsAdminOnly = true
					}
				});
			};

			StealChanceCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "EhwazAmuletZycieSzansaProcentV1", 15.000001f, rng("0.40.597 (arkusz): amulet Ehwaz – Odebrane życie. Szansa (procent) przy Twoim ciosie w stwora (boss 1/3), że odbierasz mu zdrowie i masz je jako osłonę. Domyślnie 15. Zastępuje Jeźdźca.", 0f, 100f));

			StealHpCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "EhwazAmuletZycieIleV1", 15f, rng("0.40.597: amulet Ehwaz – ile zdrowia odbierasz (nie więcej, niż stwór ma); tyle pochłania osłona. Domyślnie 15.", 1f, 200f));

			StealSecCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "EhwazAmuletZycieSekundyV1", 5f, rng("0.40.597: amulet Ehwaz – ile sekund trwa osłona (i najwyżej raz na tyle sekund). Domyślnie 5.", 1f, 30f));

			StillSecCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "AnsuzAmuletBezruchSekundyV1", 0.5f, rng("0.40.597 (arkusz): amulet Ansuz – po ilu sekundach bez ruchu i bez ataku potwory przestają Cię widzieć (w ruchu widzą z 50% odległości). Domyślnie 0,5.", 0f, 10f));

			SplashShareCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "ThurisazBronRozpryskProcentV1", 15.000001f, rng("0.40.597 (arkusz): broń Thurisaz – Rozprysk. Ile procent obrażeń ciosu dostaje każdy inny wróg obok trafionego (najwyżej 5, bez łańcucha). Domyślnie 15. Zastępuje Odrzut.", 0f, 100f));

			SplashRadiusCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "ThurisazBronRozpryskPromienV1", 4f, rng("0.40.597: broń Thurisaz – Rozprysk: promień (m) od trafionego wroga. Domyślnie 4.", 1f, 10f));

			DropChanceCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "IngwazBronWysypSzansaProcentV1", 15.000001f, rng("0.40.597 (arkusz): broń Ingwaz – Wysyp. Szansa (procent) po ciosie, że ze stwora wypadnie sztuka materiału z jego łupu (bez trofeów, nie bossy). Domyślnie 15. Zastępuje Narzędzia.", 0f, 100f));

			// Built by hand because rng only produces float ranges.
			DropPerCreatureCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "IngwazBronWysypNaStworaV1", 2, new ConfigDescription("0.40.597: broń Ingwaz – Wysyp: najwyżej tyle sztuk z jednego stwora. Domyślnie 2.", new AcceptableValueRange<int>(0, 10), new object[1]
			{
				new ConfigurationManagerAttributes
				{
					IsAdminOnly = true
				}
			}));

			VeinRadiusCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "IngwazNarzedzieZylaPromienV1", 20f, rng("0.40.597 (arkusz): narzędzie Ingwaz (siekiera, kilof) – Żyła surowca: w jakim promieniu (m) świeci taki sam surowiec po ciosie. Domyślnie 20.", 5f, 50f));

			VeinSecCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "IngwazNarzedzieZylaSekundyV1", 1f, rng("0.40.597: narzędzie Ingwaz – ile sekund świeci surowiec. Domyślnie 1.", 0.5f, 10f));

			WaterRadiusCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "IsazAmuletWodaPromienV1", 8f, rng("0.40.597 (arkusz): amulet Isaz – Lodowe okowy: wrogowie w wodzie w tym promieniu (m) nie mogą się ruszyć (nie bossy). Domyślnie 8. Zastępuje aurę lodu.", 2f, 30f));

			FrostWeakCfg = cfg.Bind("12 - Zaklinanie (synchronizowane z serwera)", "IsazAmuletMrozProcentV1", 25f, rng("0.40.597: amulet Isaz – o ile procent więcej obrażeń od mrozu zadajesz stworom nieprzystosowanym do zimna (spoza Gór, bez odporności na mróz). Domyślnie 25.", 0f, 100f));
		}

		/// <summary>
		/// The shield's m_ttl and m_absorb take the config values at the time of registration;
		/// HitPrefix sets them again on each newly added shield. The weapon callbacks are
		/// registered outside the try, so they are hooked even if creating the status effects
		/// throws.
		/// </summary>
		internal static void Register()
		{
			try
			{
				MrEhwazLife mrEhwazLife = ScriptableObject.CreateInstance<MrEhwazLife>();
				((Object)mrEhwazLife).name = "MR_OdebraneZycieEhwaz";
				mrEhwazLife.m_name = "Odebrane życie";
				mrEhwazLife.m_tooltip = "Osłona z odebranego życia pochłania obrażenia.";
				mrEhwazLife.m_ttl = StealSec;
				mrEhwazLife.m_absorb = StealHp;
				ItemManager.Instance.AddStatusEffect(new CustomStatusEffect((StatusEffect)mrEhwazLife, false));

				// Registered under the name that WaterHash hashes, which WaterTick puts on its
				// hits.
				MagiaEnchantWeapons.AddRoot("MR_LodoweOkowyIsaz", "Lodowe okowy", 1f);
			}
			catch (Exception ex)
			{
				MagiaLog.Site("MagiaEnchant597.Register", ex);
			}

			MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Thurisaz, new MagiaEnchantEffects.WeaponFx(Splash));
			MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Ingwaz, new MagiaEnchantEffects.WeaponFx(Drop));
		}

		/// <summary>
		/// Patches only the single-HitData Damage overloads; a type with no such method is skipped
		/// without error.
		/// </summary>
		internal static void Apply(Harmony h)
		{
			try
			{
				MethodInfo methodInfo = AccessTools.Method(typeof(Character), "Damage", new Type[1]
				{
					typeof(HitData)
				}, (Type[])null);
				if (methodInfo != (MethodInfo)null)
				{
					h.Patch(methodInfo, new HarmonyMethod(typeof(MagiaEnchant597), "HitPrefix", (Type[])null), (HarmonyMethod)null, (HarmonyMethod)null, (HarmonyMethod)null, (HarmonyMethod)null);
				}
				// All five types share VeinPrefix, whose __instance is typed as MonoBehaviour so
				// one prefix fits each of them.
				foreach (Type type in new Type[5]
				{
					typeof(TreeBase),
					typeof(TreeLog),
					typeof(MineRock),
					typeof(MineRock5),
					typeof(Destructible)
				})
				{
					MethodInfo methodInfo2 = AccessTools.Method(type, "Damage", new Type[1]
					{
						typeof(HitData)
					}, (Type[])null);
					if (methodInfo2 != (MethodInfo)null)
					{
						h.Patch(methodInfo2, new HarmonyMethod(typeof(MagiaEnchant597), "VeinPrefix", (Type[])null), (HarmonyMethod)null, (HarmonyMethod)null, (HarmonyMethod)null, (HarmonyMethod)null);
					}
				}
			}
			catch (Exception ex)
			{
				MagiaLog.Site("MagiaEnchant597.Apply", ex);
			}
		}

		/// <summary>
		/// Exceptions are logged, never rethrown.
		/// </summary>
		private static void Msg(Player p, string t)
		{
			try
			{
				if (p != null)
				{
					p.Message(MessageHud.MessageType.TopLeft, t, 0, (Sprite)null, false);
				}
			}
			catch (Exception ex)
			{
				MagiaLog.Site("MagiaEnchant597.Msg", ex);
			}
		}

		/// <summary>
		/// Stable hashes of the names given in Register, used to find and add the effects by hash.
		/// </summary>
		internal static readonly int StealHash = StringExtensionMethods.GetStableHashCode("MR_OdebraneZycieEhwaz");

		internal static readonly int WaterHash = StringExtensionMethods.GetStableHashCode("MR_LodoweOkowyIsaz");

		/// <summary>
		/// Reused buffer for splash targets, holding at most 5 entries.
		/// </summary>
		private static readonly List<Character> s_near = new List<Character>(8);

		/// <summary>
		/// Drops already made per creature, keyed by instance id.
		/// </summary>
		private static readonly Dictionary<int, int> s_dropped = new Dictionary<int, int>();

		private static readonly List<GameObject> s_dropPool = new List<GameObject>(8);

		private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

		/// <summary>
		/// Multiplying by 0.6 scales alpha as well, giving (0.57, 0.45, 0.15, 0.6).
		/// </summary>
		private static readonly Color VeinColor = new Color(0.95f, 0.75f, 0.25f, 1f) * 0.6f;

		/// <summary>
		/// Glowing objects mapped to the time their glow ends; GlowTick resets and removes them.
		/// </summary>
		private static readonly Dictionary<GameObject, float> s_glow = new Dictionary<GameObject, float>();

		/// <summary>
		/// Several colliders can share one parent, so this set keeps Glow from handling an object
		/// twice in one sweep.
		/// </summary>
		private static readonly HashSet<GameObject> s_seen = new HashSet<GameObject>();

		/// <summary>
		/// Fixed buffer for OverlapSphereNonAlloc; colliders beyond 512 in one sweep are not seen.
		/// </summary>
		private static readonly Collider[] s_cols = new Collider[512];

		private static readonly List<GameObject> s_glowEnd = new List<GameObject>(16);

		/// <summary>
		/// Negative means no previous frame, so the first Frame uses a delta of 0.
		/// </summary>
		private static float s_lastAt = -1f;

		/// <summary>
		/// Prefix on Character.Damage that edits the hit in place before damage is applied. It acts
		/// only on hits from the local player on some other character: first the frost bonus, then
		/// life steal.
		/// </summary>
		private static void HitPrefix(Character __instance, HitData hit)
		{
			if (!s_splashing && hit != null && (Object)(object)__instance != (Object)null)
			{
				try
				{
					Player localPlayer = Player.m_localPlayer;
					if (!((Object)(object)localPlayer == (Object)null) && !((Object)(object)__instance == (Object)(object)localPlayer) && !((Object)(object)hit.GetAttacker() != (Object)(object)localPlayer))
					{
						if (hit.m_damage.m_frost > 0f && !(__instance is Player) && !__instance.IsTamed() && MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.FrostWeak))
						{
							float num = MagiaRules597.FrostMul(on: true, ColdAdapted(__instance), FrostWeak);
							// The small tolerance keeps a multiplier of effectively 1 from
							// counting as a frost hit.
							if (num > 1.0001f)
							{
								hit.m_damage.m_frost *= num;
								FrostHits++;
							}
						}

						if (MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.LifeSteal))
						{
							float num2 = Time.time;
							// Both the cooldown and MagiaRules597.StealTarget must pass, and
							// StealTarget is given the target's state, whether this is a player
							// hit and the total damage.
							if (MagiaRules596.Ready(s_stealReady, num2) && MagiaRules597.StealTarget(__instance.IsDead(), __instance is Player, __instance.IsTamed(), hit.m_hitType == HitData.HitType.PlayerHit, hit.GetTotalDamage()))
							{
								// The configured chance is passed through ForTarget, so it can
								// differ by target before the roll.
								if (MagiaEnchantEffects.Roll(MagiaEnchantEffects.ForTarget(__instance, StealChance)))
								{
									// StealAmount takes the creature's current health and the
									// configured cap; results under 0.5 are dropped without
									// starting the cooldown.
									float num3 = MagiaRules597.StealAmount(__instance.GetHealth(), StealHp);
									if (!(num3 < 0.5f))
									{
										SEMan sEMan = ((Character)localPlayer).GetSEMan();
										if (sEMan != null)
										{
											// The stolen amount is added as generic damage on this
											// hit, so the creature actually loses it. With
											// StealSec 5, a steal at t = 100 sets s_stealReady to
											// 105.
											hit.m_damage.m_damage += num3;
											s_stealReady = num2 + StealSec;
											MrEhwazLife sE_Absorb = sEMan.GetStatusEffect(StealHash) as MrEhwazLife;

											// An existing shield is refreshed through
											// RefreshGuard; otherwise a new one is added and given
											// this steal's absorb and duration.
											if (sE_Absorb != null)
											{
												MagiaEnchantAlgiz.RefreshGuard(sE_Absorb, num3);
											}
											else if (sEMan.AddStatusEffect(StealHash, true, 0, 0f, -1) is MrEhwazLife sE_Absorb2)
											{
												sE_Absorb2.m_absorb = num3;
												sE_Absorb2.m_ttl = StealSec;
												// Restarts the timer so the newly set m_ttl counts
												// from now.
												sE_Absorb2.ResetTime();
											}
											Steals++;
											Stolen += Mathf.RoundToInt(num3);
											Msg(localPlayer, "Odebrane życie: osłona " + num3.ToString("0") + " na " + StealSec.ToString("0") + " s");
										}
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					MagiaLog.Site("MagiaEnchant597.HitPrefix", ex);
				}
			}
		}

		/// <summary>
		/// Returns an empty string for null or on failure; Glow treats empty as nothing to match.
		/// </summary>
		internal static string PrefabOf(GameObject go)
		{
			try
			{
				if ((Object)go != (Object)null)
				{
					return Utils.GetPrefabName(go);
				}
			}
			catch (Exception ex)
			{
				MagiaLog.Site("MagiaEnchant597.PrefabOf", ex);
			}
			return "";
		}

		/// <summary>
		/// A null character counts as adapted, so it gets no frost bonus. The frost modifier's text
		/// is passed to FrostResistant; if reading it fails, the text stays empty.
		/// </summary>
		internal static bool ColdAdapted(Character c)
		{
			if ((Object)c == (Object)null)
			{
				return true;
			}
			string text = "";
			try
			{
				text = c.m_damageModifiers.m_frost.ToString();
			}
			catch (Exception ex)
			{
				MagiaLog.Site("MagiaEnchant597.ColdAdapted", ex);
			}
			return MagiaRules597.ColdAdapted(PrefabOf(((Component)c).gameObject), MagiaRules597.FrostResistant(text));
		}

		/// <summary>
		/// Weapon callback: finds up to 5 other characters near the struck target that pass
		/// SplashTarget and hits each one with a scaled copy of the original damage, with no push
		/// or stagger, attributed to the player. With a share of 0.15, a 100-point slash becomes 15
		/// on each neighbour.
		/// </summary>
		private static bool Splash(Player a, Character t, HitData h)
		{
			if ((Object)a == (Object)null || (Object)t == (Object)null || h == null || SplashShare <= 0f)
			{
				return false;
			}
			float splashRadius = SplashRadius;
			Vector3 position = ((Component)t).transform.position;
			s_near.Clear();
			// Takes the first 5 matches in GetAllCharacters order, not the nearest 5.
			using (List<Character>.Enumerator enumerator = Character.GetAllCharacters().GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Character current = enumerator.Current;
					if (!((Object)current == (Object)null) && !((Object)current == (Object)(object)a) && MagiaRules597.SplashTarget(current.IsDead(), current is Player, current.IsTamed(), BaseAI.IsEnemy((Character)(object)a, current), (Object)current == (Object)(object)t, (((Component)current).transform.position - position).sqrMagnitude, splashRadius))
					{
						s_near.Add(current);
						if (s_near.Count >= 5)
						{
							break;
						}
					}
				}
			}
			if (s_near.Count == 0)
			{
				return false;
			}
			// Reset in finally so an exception during a hit cannot leave HitPrefix switched off.
			s_splashing = true;
			try
			{
				foreach (Character item in s_near)
				{
					HitData hitData = new HitData();
					// Cloned so that Modify scales only the copy and not the original hit.
					hitData.m_damage = h.m_damage.Clone();
					hitData.m_damage.Modify(SplashShare);
					hitData.m_point = item.GetCenterPoint();
					hitData.m_dir = (((Component)item).transform.position - position).normalized;
					hitData.m_hitType = HitData.HitType.PlayerHit;
					hitData.m_pushForce = 0f;
					hitData.m_staggerMultiplier = 0f;
					hitData.m_toolTier = h.m_toolTier;
					hitData.SetAttacker((Character)(object)a);
					item.Damage(hitData);
					SplashHits++;
				}
			}
			finally
			{
				s_splashing = false;
			}
			Splashes++;
			return true;
		}

		/// <summary>
		/// Weapon callback: with DropChance, spawns one loot item from the creature's own drop
		/// table, limited per creature by DropPerCreature through DropTarget.
		/// </summary>
		private static bool Drop(Player a, Character t, HitData h)
		{
			if ((Object)a == (Object)null || (Object)t == (Object)null)
			{
				return false;
			}
			int instanceID = ((Object)t).GetInstanceID();
			// A creature not yet recorded leaves value at 0.
			s_dropped.TryGetValue(instanceID, out var value);
			if (!MagiaRules597.DropTarget(t.IsDead(), t.IsBoss(), t is Player, t.IsTamed(), value, DropPerCreature) || !MagiaEnchantEffects.Roll(DropChance))
			{
				return false;
			}
			CharacterDrop component = ((Component)t).GetComponent<CharacterDrop>();
			if ((Object)component == (Object)null || component.m_drops == null)
			{
				return false;
			}
			s_dropPool.Clear();
			foreach (CharacterDrop.Drop drop in component.m_drops)
			{
				// Only prefabs that carry an ItemDrop and whose name DropItem accepts go into the
				// pool.
				if (drop != null && (Object)drop.m_prefab != (Object)null && (Object)drop.m_prefab.GetComponent<ItemDrop>() != (Object)null && MagiaRules597.DropItem(((Object)drop.m_prefab).name))
				{
					s_dropPool.Add(drop.m_prefab);
				}
			}
			if (s_dropPool.Count == 0)
			{
				return false;
			}
			// Uniform pick, so a prefab listed twice in the drop table is twice as likely.
			GameObject val = s_dropPool[MagiaEnchantEffects.Rng.Next(s_dropPool.Count)];
			Vector3 position = t.GetCenterPoint() + Vector3.up * 0.5f;
			// Spawned half a metre above the creature's centre with a random yaw, then tossed
			// upward with some random spread.
			GameObject val2 = Object.Instantiate<GameObject>(val, position, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
			Rigidbody val3 = ((val2 != null) ? val2.GetComponent<Rigidbody>() : null);
			if ((Object)val3 != (Object)null)
			{
				val3.velocity = Vector3.up * 4f + Random.insideUnitSphere * 2f;
			}
			// Clearing the whole map once it passes 128 entries bounds its size, at the cost of
			// resetting every creature's count.
			if (s_dropped.Count > 128)
			{
				s_dropped.Clear();
			}
			s_dropped[instanceID] = value + 1;
			Drops++;
			Msg(a, "Wysyp: " + Localized(val));
			return true;
		}

		/// <summary>
		/// Falls back to the prefab name when there is no ItemDrop or Localization, and on failure.
		/// </summary>
		private static string Localized(GameObject pf)
		{
			try
			{
				ItemDrop component = pf.GetComponent<ItemDrop>();
				string text = ((component != null) ? component.m_itemData.m_shared.m_name : ((Object)pf).name);
				return ((object)Localization.instance != null) ? Localization.instance.Localize(text) : text;
			}
			catch (Exception ex)
			{
				MagiaLog.Site("MagiaEnchant597.Localized", ex);
				return (pf != null) ? ((Object)pf).name : "";
			}
		}

		/// <summary>
		/// True only for an axe or pickaxe accepted by IngwazTool while the hand enchant level for
		/// this vein effect is above 0.
		/// </summary>
		internal static bool VeinTool(Player p)
		{
			ItemDrop.ItemData itemData = ((p != null) ? p.GetCurrentWeapon() : null);
			if (itemData == null || itemData.m_shared == null)
			{
				return false;
			}

			bool flag = itemData.m_shared.m_skillType == Skills.SkillType.Axes;
			bool flag2 = itemData.m_shared.m_skillType == Skills.SkillType.Pickaxes;
			return MagiaRules597.IngwazTool(flag, flag2) && MagiaEnchantLevels.HandLvl("ingwaz.narzedzie.zyla") > 0;
		}

		/// <summary>
		/// Shared prefix for tree, log, rock and destructible hits by the local player. VeinSec
		/// serves as both the cooldown and the glow length, so a new sweep cannot start until the
		/// previous glow would have ended.
		/// </summary>
		private static void VeinPrefix(MonoBehaviour __instance, HitData hit)
		{
			try
			{
				Player localPlayer = Player.m_localPlayer;
				if (!((Object)__instance == (Object)null) && hit != null && !((Object)localPlayer == (Object)null) && !((Object)hit.GetAttacker() != (Object)(object)localPlayer) && MagiaRules597.VeinHit(mine: true, hit.m_damage.m_chop, hit.m_damage.m_pickaxe))
				{
					float time = Time.time;
					if (MagiaRules596.Ready(s_veinReady, time) && VeinTool(localPlayer))
					{
						s_veinReady = time + VeinSec;
						Veins++;
						Glow(((Component)__instance).gameObject, ((Component)__instance).transform.position, VeinRadius, VeinSec);
					}
				}
			}
			catch (Exception ex)
			{
				MagiaLog.Site("MagiaEnchant597.VeinPrefix", ex);
			}
		}

		/// <summary>
		/// Lights every tree, log, rock or destructible within r whose prefab name equals the
		/// struck object's, the struck object included, and records when each glow ends.
		/// </summary>
		private static void Glow(GameObject hitGo, Vector3 pos, float r, float secs)
		{
			string text = PrefabOf(hitGo);
			if (text.Length == 0)
			{
				return;
			}
			s_seen.Clear();
			int num = Physics.OverlapSphereNonAlloc(pos, r, s_cols, -1, QueryTriggerInteraction.Ignore);
			for (int i = 0; i < num; i++)
			{
				Collider val = s_cols[i];
				if ((Object)val == (Object)null)
				{
					continue;
				}
				// Components are tried in this order, and the first one found on a parent decides
				// which object the collider belongs to.
				MonoBehaviour val2 = (MonoBehaviour)(((object)val.GetComponentInParent<TreeBase>()) ?? ((object)val.GetComponentInParent<TreeLog>()) ?? ((object)val.GetComponentInParent<MineRock5>()));
				MonoBehaviour val3 = val2;
				if (val3 == null)
				{
					MonoBehaviour obj = (MonoBehaviour)(((object)val.GetComponentInParent<MineRock>()) ?? ((object)val.GetComponentInParent<Destructible>()));
					val3 = obj;
				}

				MonoBehaviour val4 = val3;
				if (!((Object)val4 == (Object)null) && s_seen.Add(((Component)val4).gameObject) && PrefabOf(((Component)val4).gameObject) == text)
				{
					SetGlow(((Component)val4).gameObject, on: true);
					// Hitting again within the radius pushes out the end time of objects that are
					// already glowing.
					s_glow[((Component)val4).gameObject] = Time.time + secs;
					VeinGlows++;
				}
			}
		}

		/// <summary>
		/// Sets the emission colour through MaterialMan, or resets it to the material's own value;
		/// nothing is done without a MaterialMan instance.
		/// </summary>
		private static void SetGlow(GameObject go, bool on)
		{
			if (!((Object)go == (Object)null) && !((Object)MaterialMan.instance == (Object)null))
			{
				try
				{
					if (on)
					{
						MaterialMan.instance.SetValue<Color>(go, EmissionId, VeinColor, false);
					}
					else
					{
						MaterialMan.instance.ResetValue(go, EmissionId);
					}
				}
				catch (Exception ex)
				{
					MagiaLog.Site("MagiaEnchant597.SetGlow", ex);
				}
			}
		}

		/// <summary>
		/// Expired or destroyed entries are collected first and removed afterwards, since removing
		/// from a Dictionary while enumerating it throws. Destroyed objects are dropped without a
		/// reset.
		/// </summary>
		private static void GlowTick(float now)
		{
			if (s_glow.Count == 0)
			{
				return;
			}
			s_glowEnd.Clear();
			foreach (KeyValuePair<GameObject, float> item in s_glow)
			{
				if ((Object)item.Key == (Object)null || now >= item.Value)
				{
					s_glowEnd.Add(item.Key);
				}
			}
			foreach (GameObject item2 in s_glowEnd)
			{
				s_glow.Remove(item2);
				if ((Object)item2 != (Object)null)
				{
					SetGlow(item2, on: false);
				}
			}
		}

		internal static void Frame(float now)
		{
			try
			{
				Player localPlayer = Player.m_localPlayer;
				// The delta is clamped to 0–1 s, so a long stall adds at most one second; for
				// example now 10.00 after 9.98 gives 0.02.
				float delta = ((s_lastAt < 0f) ? 0f : Mathf.Clamp(now - s_lastAt, 0f, 1f));
				s_lastAt = now;
				// Glows expire even when no local player exists.
				GlowTick(now);
				if ((Object)localPlayer == (Object)null)
				{
					return;
				}
				bool moved = MagiaRules597.Moving(((Character)localPlayer).GetVelocity().sqrMagnitude, ((Character)localPlayer).InAttack() || ((Character)localPlayer).IsBlocking());
				s_stillFor = MagiaRules597.StillFor(s_stillFor, delta, moved);
				bool flag = MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.StillHide) && MagiaRules597.Still(s_stillFor, StillSec) && !((Character)localPlayer).IsDead();
				ZNetView val = MagiaAmuletWorn.NView(localPlayer);
				// Only the owner of the ZDO writes it, and only when the value has changed.
				if ((Object)val != (Object)null && val.IsValid() && val.IsOwner() && val.GetZDO().GetBool("mr_amulet_ansuz_bezruch", false) != flag)
				{
					val.GetZDO().Set("mr_amulet_ansuz_bezruch", flag);

					if (flag)
					{
						StillOn++;
					}
				}
				StillNow = flag;
				// When the effect is active, WaterTick runs at most once every 0.5 s.
				if (now >= s_waterAt && MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.WaterLock))
				{
					s_waterAt = now + 0.5f;
					WaterTick(localPlayer);
				}
			}
			catch (Exception ex)
			{
				MagiaLog.Site("MagiaEnchant597.Frame", ex);
			}
		}

		/// <summary>
		/// Sends each qualifying character a hit with no damage set that carries the WaterHash
		/// status effect and is attributed to the wearer; an exception from the water checks only
		/// leaves inWater false for that character.
		/// </summary>
		private static void WaterTick(Player wearer)
		{
			Vector3 position = ((Component)wearer).transform.position;
			float waterRadius = WaterRadius;
			foreach (Character allCharacter in Character.GetAllCharacters())
			{
				if ((Object)allCharacter == (Object)null || (Object)allCharacter == (Object)(object)wearer)
				{
					continue;
				}
				bool inWater = false;
				try
				{
					inWater = allCharacter.IsSwimming() || allCharacter.InWater();
				}
				catch (Exception ex)
				{
					MagiaLog.Site("MagiaEnchant597.InWater", ex);
				}
				if (!MagiaRules597.WaterTarget(allCharacter.IsDead(), allCharacter.IsBoss(), allCharacter is Player, allCharacter.IsTamed(), BaseAI.IsEnemy((Character)(object)wearer, allCharacter), inWater, (((Component)allCharacter).transform.position - position).sqrMagnitude, waterRadius))
				{
					continue;
				}
				HitData hitData = new HitData();
				hitData.m_point = allCharacter.GetCenterPoint();
				hitData.m_dir = (((Component)allCharacter).transform.position - position).normalized;
				hitData.m_statusEffectHash = WaterHash;
				hitData.SetAttacker((Character)(object)wearer);
				allCharacter.Damage(hitData);
				WaterLocks++;
			}
		}

		/// <summary>
		/// Reads the same key Frame writes, so it works for any player's ZDO, not just the local
		/// one.
		/// </summary>
		internal static bool StillOf(ZDO z)
		{
			return z != null && z.GetBool("mr_amulet_ansuz_bezruch", false);
		}
	}

	/// <summary>
	/// Status effect that, on Setup, records the character's height, rigidbody and gravity setting
	/// and lists itself in MagiaEnchant598.Hanging; Stop restores that gravity setting and removes
	/// the entry.
	/// </summary>
	public class MrRaidhoHang : SE_Stats
	{
		internal float m_y0;

		internal Rigidbody m_rb;

		private bool m_grav;

		private bool m_set;

		public override void Setup(Character character)
		{
			base.Setup(character);

			try
			{
				// m_set keeps a repeated Setup from overwriting the saved height and gravity.
				if (!((Object)character == (Object)null) && !m_set)
				{
					m_y0 = ((Component)character).transform.position.y;
					m_rb = ((Component)character).GetComponent<Rigidbody>();
					if ((Object)m_rb != (Object)null)
					{
						m_grav = m_rb.useGravity;
					}
					m_set = true;
					MagiaEnchant598.Hanging[character] = this;
				}
			}
			catch (Exception ex)
			{
				MagiaLog.Site("MrRaidhoHang.Setup", ex);
			}
		}

		public override void Stop()
		{
			try
			{
				// Restores the gravity setting captured at Setup, and only if a rigidbody was
				// found.
				if (m_set && (Object)m_rb != (Object)null)
				{
					m_rb.useGravity = m_grav;
				}
				if ((Object)m_character != (Object)null)
				{
					MagiaEnchant598.Hanging.Remove(m_character);
				}
				m_set = false;
			}
			catch (Exception ex)
			{
				MagiaLog.Site("MrRaidhoHang.Stop", ex);
			}
			// Outside the try, so the base cleanup runs even if restoring fails.
			base.Stop();
		}
	}
}
