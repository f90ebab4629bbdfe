/*
 * Runs an automated test session once the start menu has stood for a while. It needs a flag file
 * in the BepInEx config folder and a -savedir argument containing "MagiaTest". It then deletes the
 * flag, resets an output folder, loads a test profile and world as a local server, and starts a
 * mode-specific coroutine before loading the main scene. The helpers place the player and a fixed
 * camera, spawn and remove prefabs, take screenshots, and measure flicker and coplanar faces,
 * writing to a shared report. All state is static and shared between these coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;
namespace MagiaRuniczna
{
	internal static partial class MagiaSwiat955
	{
		internal const string FlagFile = "MagiaSwiat955.flag";
		internal const string Dir = "MagiaSwiat955";
		internal const string WorldName = "MagiaTest955";
		internal const string ProfileFile = "magiatest955";
		/// <summary>
		/// Set once startup passes the flag and save-dir checks, so a second Menu run stops before
		/// touching the profile or world.
		/// </summary>
		private static bool s_started = false;
		private static string s_dir;
		private static bool s_camOn;
		/// <summary>
		/// Guards CamPatch so the LateUpdate postfix is installed at most once per process.
		/// </summary>
		private static bool s_camPatched;
		private static Vector3 s_camPos;
		private static Quaternion s_camRot;
		/// <summary>
		/// A value of zero or less means CamPost uses the field of view first captured into s_fov0.
		/// </summary>
		private static float s_camFov;
		private static float s_fov0;
		/// <summary>
		/// When on, Ground treats a 30 by 30 square centred on s_plat as flat ground at s_plat.y.
		/// </summary>
		private static bool s_platOn;
		private static Vector3 s_plat;
		private const float PlatHalf = 13f;
		private static Vector3 s_P;
		private static Vector3 s_f;
		private static Vector3 s_right;
		private static Quaternion s_back;
		private static CraftingStation s_cs;
		private static Vector3 s_anvSpot;
		private static Vector3 s_anvAt;
		private static bool s_msgLog;
		private static Harmony s_h956;
		private static bool s_kucieShot;
		private static Vector3 s_hutLook962;
		private static GameObject s_hutRidge962;
		private static GameObject s_hutClose962;
		private static GameObject s_evalRoof962;
		private static Vector3 s_evalLook962;
		private static Vector3 s_evalOutward962;
		private static int s_ok970;
		private static int s_bad970;
		private static bool s_forceReady970;
		private static Harmony s_h970;
		private static HashSet<int> s_charH970;
		private static bool s_zPatched;
		/// <summary>
		/// s_rep collects every report line from R, s_tmp holds objects for ClearTmp to remove, and
		/// s_fixed records pieces spawned by Fixed.
		/// </summary>
		private static readonly StringBuilder s_rep = new StringBuilder();
		private static readonly List<GameObject> s_tmp = new List<GameObject>();
		private static readonly List<GameObject> s_fixed = new List<GameObject>();
		/// <summary>
		/// Each report line is kept in the in-memory report and also sent to the plugin log when
		/// that log exists.
		/// </summary>
		private static void R(string line)
		{
			s_rep.AppendLine(line);
			MagiaRunicznaPlugin.Log?.LogInfo((object)("0.40.955 świat testowy: " + line));
		}
		/// <summary>
		/// The menu coroutine runs on the plugin instance, so nothing starts if that instance is
		/// missing; exceptions are logged, not rethrown.
		/// </summary>
		internal static void Register()
		{
			try
			{
				if ((Object)(object)MagiaRunicznaPlugin.Instance != (Object)null)
				{
					((MonoBehaviour)MagiaRunicznaPlugin.Instance).StartCoroutine(Menu());
				}
			}
			catch (Exception ex)
			{
				MagiaLog.Site("MagiaSwiat955.Register", ex);
			}
		}
		/// <summary>
		/// Stops one short of the last argument so that i + 1 is always in range; for example
		/// "-SAVEDIR" followed by "C:\x\magiatest1" matches, because both comparisons ignore case.
		/// </summary>
		private static bool HasSaveDir()
		{
			string[] commandLineArgs = Environment.GetCommandLineArgs();
			for (int i = 0; i < commandLineArgs.Length - 1; i++)
			{
				if (string.Equals(commandLineArgs[i], "-savedir", StringComparison.OrdinalIgnoreCase) && commandLineArgs[i + 1].IndexOf("MagiaTest", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return true;
				}
			}
			return false;
		}
		private static IEnumerator Menu()
		{
			float t0 = Time.realtimeSinceStartup;
			// Waits until the start screen exists and at least 6 real seconds have passed, but
			// gives up silently after 600 seconds.
			while ((Object)(object)FejdStartup.instance == (Object)null || Time.realtimeSinceStartup - t0 < 6f)
			{
				if (Time.realtimeSinceStartup - t0 > 600f)
				{
					yield break;
				}
				yield return null;
			}
			// Ninety extra frames pass before the flag is checked.
			for (int j = 0; j < 90; j++)
			{
				yield return null;
			}
			string flag = Path.Combine(BepInEx.Paths.ConfigPath, "MagiaSwiat955.flag");
			if (!File.Exists(flag) || s_started)
			{
				yield break;
			}
			// Without a matching -savedir argument only a warning is logged, and the flag file is
			// left in place for a later launch.
			if (!HasSaveDir())
			{
				MagiaRunicznaPlugin.Log?.LogWarning((object)"0.40.955 świat testowy: brak -savedir …MagiaTest… – NIE startuję (ochrona zapisów Bartosza)");
				yield break;
			}
			// The trimmed flag text selects the mode; if the read fails it stays empty, which
			// selects the default routine.
			string flagMode = "";
			try
			{
				flagMode = (File.ReadAllText(flag) ?? "").Trim();
			}
			catch (Exception ex)
			{
				MagiaLog.Site("MagiaSwiat955.FlagMode", ex);
			}
			// The flag is deleted before anything is created, so a relaunch does not repeat the
			// run; if deletion fails the run is abandoned.
			try
			{
				File.Delete(flag);
			}
			catch (Exception ex2)
			{
				MagiaLog.Site("MagiaSwiat955.Flag", ex2);
				yield break;
			}
			s_started = true;
			// The output folder is wiped and recreated on every run; if that fails, the failure is
			// logged and the run continues.
			s_dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "MagiaSwiat955");
			try
			{
				if (Directory.Exists(s_dir))
				{
					Directory.Delete(s_dir, recursive: true);
				}
				Directory.CreateDirectory(s_dir);
			}
			catch (Exception ex3)
			{
				MagiaLog.Site("MagiaSwiat955.Dir", ex3);
			}
			bool wtOk = false;
			try
			{
				// The test profile is created and saved only once, with first spawn turned off;
				// later runs reuse it.
				if (!PlayerProfile.HaveProfile(ProfileFile))
				{
					PlayerProfile playerProfile = new PlayerProfile(ProfileFile, FileHelpers.FileSource.Legacy);
					playerProfile.SetName("Tester");
					playerProfile.m_firstSpawn = false;
					playerProfile.Save();
				}
				Game.SetProfile(ProfileFile, FileHelpers.FileSource.Legacy);
				World world = World.GetCreateWorld("MagiaTest955", FileHelpers.FileSource.Legacy);
				// Sets the game up as a closed, non-public local server for the test world, then
				// sets the start screen's private m_startingWorld flag through reflection.
				ZNet.m_onlineBackend = OnlineBackendType.Steamworks;
				ZNet.SetServer(server: true, openServer: false, publicServer: false, world.m_name, "", world);
				ZNet.ResetServerHost();
				Traverse.Create((object)FejdStartup.instance).Field("m_startingWorld").SetValue((object)true);
				R("start: postać Tester, świat " + world.m_name + " (ziarno " + world.m_seedName + ")");
				wtOk = true;
			}
			catch (Exception ex4)
			{
				MagiaLog.Site("MagiaSwiat955.Start", ex4);
			}
			// Any exception during this setup makes the application quit instead of continuing.
			if (!wtOk)
			{
				Application.Quit();
			}
			else
			{
				IEnumerator it;
				// Flag text "970", "970k", "970z", "963" or "956" picks a routine, and any other
				// text, including empty text, picks InWorld.
				if (flagMode == "970")
				{
					it = InWorld970();
				}
				else if (flagMode == "970k")
				{
					it = InWorld970(onlyKoc: true);
				}
				else if (flagMode == "970z")
				{
					it = InWorld970z();
				}
				else if (flagMode == "963")
				{
					it = InWorld963();
				}
				else if (flagMode == "956")
				{
					it = Run956();
				}
				else
				{
					it = InWorld();
				}
				((MonoBehaviour)MagiaRunicznaPlugin.Instance).StartCoroutine(it);
				// The chosen coroutine is started on the plugin instance before the private
				// LoadMainScene is invoked through reflection, so it already runs when the world
				// scene loads.
				AccessTools.Method(typeof(FejdStartup), "LoadMainScene", null).Invoke((object)FejdStartup.instance, null);
			}
		}
		/// <summary>
		/// Within 15 units of s_plat on both x and z, the platform height wins. For example, a
		/// point 10 units off on each axis returns s_plat.y. Elsewhere terrain height is used, or
		/// p.y is kept when no height is found.
		/// </summary>
		private static Vector3 Ground(Vector3 p)
		{
			if (s_platOn && Mathf.Abs(p.x - s_plat.x) < 15f && Mathf.Abs(p.z - s_plat.z) < 15f)
			{
				return new Vector3(p.x, s_plat.y, p.z);
			}
			float y = p.y;
			try
			{
				if ((Object)(object)ZoneSystem.instance != (Object)null && ZoneSystem.instance.GetGroundHeight(p, out var height))
				{
					y = height;
				}
			}
			catch (Exception ex)
			{
				MagiaLog.Site("MagiaSwiat955.Ground", ex);
			}
			return new Vector3(p.x, y, p.z);
		}
		/// <summary>
		/// Returns null, after reporting the prefab name, when either the scene or the prefab is
		/// missing, so callers must check the result.
		/// </summary>
		private static GameObject Spawn(string prefab, Vector3 pos, Quaternion rot)
		{
			GameObject val = (((Object)(object)ZNetScene.instance != (Object)null) ? ZNetScene.instance.GetPrefab(prefab) : null);
			if ((Object)(object)val == (Object)null)
			{
				R("BRAK prefabu " + prefab);
				return null;
			}
			return Object.Instantiate<GameObject>(val, pos, rot);
		}
		/// <summary>
		/// Parks the player at from and turns them toward at on the horizontal plane only, falling
		/// back to world forward when the two points coincide. It also writes yaw, a pitch of 12
		/// and the camera distance into private fields.
		/// </summary>
		private static void Look(Player pl, Vector3 from, Vector3 at, float dist)
		{
			if (!((Object)(object)pl == (Object)null))
			{
				Park(pl, from);
				Vector3 val = at - from;
				val.y = 0f;
				if (val.sqrMagnitude < 0.0001f)
				{
					val = Vector3.forward;
				}
				Quaternion val2 = Quaternion.LookRotation(val.normalized);
				((Component)pl).transform.rotation = val2;
				Traverse val3 = Traverse.Create((object)pl);
				val3.Field("m_lookYaw").SetValue((object)val2);
				val3.Field("m_lookPitch").SetValue((object)12f);
				if ((Object)(object)GameCamera.instance != (Object)null)
				{
					Traverse.Create((object)GameCamera.instance).Field("m_distance").SetValue((object)dist);
				}
			}
		}
		private static void CamPatch()
		{
			if (s_camPatched)
			{
				return;
			}
			s_camPatched = true;
			try
			{
				// If LateUpdate cannot be found, only a report line is written, and screenshots
				// keep the game's own camera view.
				MethodInfo methodInfo = AccessTools.Method(typeof(GameCamera), "LateUpdate", null);
				if (methodInfo != null)
				{
					new Harmony("mr.swiat955.cam").Patch(methodInfo, null, new HarmonyMethod(typeof(MagiaSwiat955), "CamPost"));
				}
				else
				{
					R("BRAK GameCamera.LateUpdate – kadr z kamery gry");
				}
			}
			catch (Exception ex)
			{
				MagiaLog.Site("MagiaSwiat955.CamPatch", ex);
			}
		}
		/// <summary>
		/// Runs after the camera's LateUpdate, so the fixed pose overwrites whatever the game
		/// computed that frame. The first field of view seen is kept in s_fov0 and restored
		/// whenever s_camFov is not positive.
		/// </summary>
		private static void CamPost(GameCamera __instance)
		{
			if (s_camOn && !((Object)(object)__instance == (Object)null))
			{
				((Component)__instance).transform.SetPositionAndRotation(s_camPos, s_camRot);
				Camera component = ((Component)__instance).GetComponent<Camera>();
				if ((Object)(object)component != (Object)null)
				{
					if (s_fov0 <= 0f)
					{
						s_fov0 = component.fieldOfView;
					}
					component.fieldOfView = ((s_camFov > 0f) ? s_camFov : s_fov0);
				}
			}
		}
		/// <summary>
		/// Stores a fixed camera pose looking from pos to at, using world forward when the two
		/// points nearly coincide, and turns the override on.
		/// </summary>
		private static void Cam(Vector3 pos, Vector3 at)
		{
			s_camPos = pos;
			Vector3 val = at - pos;
			if (val.sqrMagnitude < 1E-06f)
			{
				val = Vector3.forward;
			}
			s_camRot = Quaternion.LookRotation(val.normalized, Vector3.up);
			s_camOn = true;
		}
		/// <summary>
		/// Looks for an unobstructed camera spot at horizontal distance dist and height up from at.
		/// It starts along pref flattened to the ground plane, or along world back when pref is
		/// vertical or zero.
		/// </summary>
		private static void CamAuto(Vector3 at, Vector3 pref, float dist, float up)
		{
			pref.y = 0f;
			if (pref.sqrMagnitude < 0.0001f)
			{
				pref = Vector3.back;
			}
			pref.Normalize();
			// Candidate yaw offsets are tried in this order, alternating sides and widening by 30
			// degrees up to directly opposite.
			int[] array = new int[12] { 0, 30, -30, 60, -60, 90, -90, 120, -120, 150, -150, 180 };
			Vector3 val = at + pref * dist + Vector3.up * up;
			int[] array2 = array;
			foreach (int num in array2)
			{
				Vector3 val2 = at + Quaternion.Euler(0f, (float)num, 0f) * pref * dist + Vector3.up * up;
				// A candidate less than 0.25 above the ground under it is skipped.
				if (val2.y < Ground(val2).y + 0.25f)
				{
					continue;
				}
				// A candidate is accepted unless the ray from just above the target hits something
				// before 92 percent of dist. With dist 10, a hit at 9.5 still accepts it and a hit
				// at 8 rejects it. If every candidate fails, the unrotated spot is used.
				if (!Physics.Linecast(at + Vector3.up * 0.05f, val2, out var hitInfo, -1, QueryTriggerInteraction.Ignore) || !(hitInfo.distance < dist * 0.92f))
				{
					val = val2;
					if (num != 0)
					{
						R("kamera: obrót " + num + "° (zasłona)");
					}
					break;
				}
			}
			Cam(val, at);
		}
		/// <summary>
		/// Returns half of the thinner horizontal extent of the wall's visible bounds, or 0.11 when
		/// the wall is null or has no bounds.
		/// </summary>
		private static float wb0Half(GameObject wall)
		{
			Bounds visBounds;
			if ((Object)(object)wall != (Object)null && MagiaWyglad955.VisBounds(wall, out visBounds))
			{
				return Mathf.Min(visBounds.extents.x, visBounds.extents.z);
			}
			return 0.11f;
		}
		/// <summary>
		/// Moves both the transform and the rigidbody and zeroes velocity, so the player does not
		/// drift from the new spot. It then resets m_maxAirAltitude to the new height and enables
		/// god mode.
		/// </summary>
		private static void Park(Player pl, Vector3 pos)
		{
			if (!((Object)(object)pl == (Object)null))
			{
				((Component)pl).transform.position = pos;
				Rigidbody component = ((Component)pl).GetComponent<Rigidbody>();
				if ((Object)(object)component != (Object)null)
				{
					component.position = pos;
					component.velocity = Vector3.zero;
				}
				try
				{
					Traverse.Create((object)pl).Field("m_maxAirAltitude").SetValue((object)pos.y);
					pl.SetGodMode(true);
				}
				catch (Exception ex)
				{
					MagiaLog.Site("MagiaSwiat955.Park", ex);
				}
			}
		}
		/// <summary>
		/// Waits for the end of the frame so the rendered image is complete, writes name.png into
		/// the output folder, then waits ten frames before reporting.
		/// </summary>
		private static IEnumerator Shot(string name)
		{
			yield return new WaitForEndOfFrame();
			string path = Path.Combine(s_dir, name + ".png");
			try
			{
				ScreenCapture.CaptureScreenshot(path);
			}
			catch (Exception ex)
			{
				MagiaLog.Site("MagiaSwiat955.Shot", ex);
			}
			for (int i = 0; i < 10; i++)
			{
				yield return null;
			}
			R("zrzut " + name + ".png" + (s_camOn ? (" (kamera " + s_camPos.ToString("F1") + ")") : ""));
		}
		/// <summary>
		/// Records a non-null object for ClearTmp and returns it unchanged, so it can wrap a Spawn
		/// call.
		/// </summary>
		private static GameObject Tmp(GameObject go)
		{
			if ((Object)(object)go != (Object)null)
			{
				s_tmp.Add(go);
			}
			return go;
		}
		private static void ClearTmp()
		{
			foreach (GameObject item in s_tmp)
			{
				Kill(item);
			}
			s_tmp.Clear();
		}
		/// <summary>
		/// A valid networked object is removed through the network scene after this client claims
		/// ownership. Otherwise, or if that path throws, a plain Unity destroy is used.
		/// </summary>
		private static void Kill(GameObject g)
		{
			if ((Object)(object)g == (Object)null)
			{
				return;
			}
			try
			{
				ZNetView component = g.GetComponent<ZNetView>();
				if ((Object)(object)component != (Object)null && component.IsValid() && (Object)(object)ZNetScene.instance != (Object)null)
				{
					component.ClaimOwnership();
					ZNetScene.instance.Destroy(g);
					return;
				}
			}
			catch (Exception ex)
			{
				MagiaLog.Site("MagiaSwiat955.Kill", ex);
			}
			Object.Destroy(g);
		}
		/// <summary>
		/// Removes and counts non-player networked objects within 90 horizontal units of c that
		/// stand at least 15 above the ground under them. For example, one 20 above terrain 50
		/// units away is removed, while one 10 above is kept. Without a ground height an object's
		/// own y is used, giving 0, so it stays.
		/// </summary>
		private static int Leftovers(Vector3 c)
		{
			int num = 0;
			ZNetView[] array = Object.FindObjectsOfType<ZNetView>();
			foreach (ZNetView val in array)
			{
				if ((Object)(object)val == (Object)null || !val.IsValid() || (Object)(object)((Component)val).GetComponent<Player>() != (Object)null)
				{
					continue;
				}
				Vector3 position = ((Component)val).transform.position;
				if (!(new Vector2(position.x - c.x, position.z - c.z).magnitude > 90f))
				{
					float y = position.y;
					try
					{
						if ((Object)(object)ZoneSystem.instance != (Object)null && ZoneSystem.instance.GetGroundHeight(position, out var height))
						{
							y = height;
						}
					}
					catch (Exception ex)
					{
						MagiaLog.Site("MagiaSwiat955.Leftovers", ex);
					}
					if (!(position.y - y < 15f))
					{
						Kill(((Component)val).gameObject);
						num++;
					}
				}
			}
			return num;
		}
		/// <summary>
		/// Like Spawn, but every WearNTear component in the copy, including inactive ones, is
		/// destroyed at once, and the object is kept in s_fixed.
		/// </summary>
		private static GameObject Fixed(string prefab, Vector3 pos, Quaternion rot)
		{
			GameObject val = Spawn(prefab, pos, rot);
			if ((Object)(object)val == (Object)null)
			{
				return null;
			}
			WearNTear[] componentsInChildren = val.GetComponentsInChildren<WearNTear>(includeInactive: true);
			foreach (WearNTear uObj in componentsInChildren)
			{
				Object.DestroyImmediate(uObj);
			}
			s_fixed.Add(val);
			return val;
		}
		/// <summary>
		/// Takes ten captures while the camera sways by at most 0.0015 units. Every second pixel in
		/// each direction is reduced to luminance with weights 0.3, 0.59 and 0.11. Per-pixel sums
		/// and squared sums are kept so the spread over frames can be computed.
		/// </summary>
		private static IEnumerator Flicker(string name, Vector3 pos, Vector3 at, Action<int> done)
		{
			int w = 0;
			int h = 0;
			float[] sum = null;
			float[] sq = null;
			Color32[] first = null;
			for (int i = 0; i < 10; i++)
			{
				Vector3 sway = new Vector3(Mathf.Sin((float)i * 2.3f), Mathf.Cos((float)i * 1.7f), Mathf.Sin((float)i * 3.1f)) * 0.0015f;
				Cam(pos + sway, at);
				yield return null;
				yield return new WaitForEndOfFrame();
				Texture2D t = null;
				try
				{
					t = ScreenCapture.CaptureScreenshotAsTexture();
				}
				catch (Exception ex)
				{
					MagiaLog.Site("MagiaSwiat955.Flicker", ex);
				}
				if (!((Object)(object)t == (Object)null))
				{
					Color32[] pixels = t.GetPixels32();
					// Buffer size is fixed from the first successful capture at half the width and
					// height; the first frame is kept for the gray background.
					if (sum == null)
					{
						w = ((Texture)t).width / 2;
						h = ((Texture)t).height / 2;
						sum = new float[w * h];
						sq = new float[w * h];
						first = pixels;
					}
					for (int j = 0; j < h; j++)
					{
						for (int k = 0; k < w; k++)
						{
							Color32 c = pixels[j * 2 * ((Texture)t).width + k * 2];
							float num2 = ((float)(int)c.r * 0.3f + (float)(int)c.g * 0.59f + (float)(int)c.b * 0.11f) / 255f;
							sum[j * w + k] += num2;
							sq[j * w + k] += num2 * num2;
						}
					}
					Object.Destroy(t);
				}
			}
			int hot = 0;
			if (sum != null)
			{
				Texture2D val = new Texture2D(w, h, TextureFormat.RGB24, mipChain: false);
				Color32[] array = new Color32[w * h];
				int width = w * 2;
				for (int m = 0; m < h; m++)
				{
					for (int n = 0; n < w; n++)
					{
						int num3 = m * w + n;
						// Standard deviation is the square root of the mean of squares minus the
						// squared mean, clamped at zero against rounding below zero.
						float num4 = sum[num3] / 10f;
						float num5 = Mathf.Sqrt(Mathf.Max(0f, sq[num3] / 10f - num4 * num4));
						Color32 val2 = first[m * 2 * width + n * 2];
						// The background gray is the channel sum divided by 6, half the average
						// brightness; for example (120, 90, 60) gives 45.
						byte b = (byte)(((int)val2.r + (int)val2.g + (int)val2.b) / 6);
						bool flag = false;
						// A pixel counts as an edge when it lies within two cells of the border,
						// or when any neighbour in its 5 by 5 block differs in mean luminance by
						// more than 0.1.
						if (n > 1 && m > 1 && n < w - 2 && m < h - 2)
						{
							for (int l = -2; l <= 2; l++)
							{
								for (int num6 = -2; num6 <= 2; num6++)
								{
									if (Mathf.Abs(sum[(m + l) * w + n + num6] - sum[num3]) / 10f > 0.1f)
									{
										flag = true;
										break;
									}
								}
								if (flag)
								{
									break;
								}
							}
						}
						else
						{
							flag = true;
						}
						// A spread above 0.06 is drawn red and counted as hot only away from
						// edges; at edges it is drawn orange and not counted.
						if (num5 > 0.06f && !flag)
						{
							hot++;
							array[num3] = new Color32((byte)255, (byte)30, (byte)30, byte.MaxValue);
						}
						else if (num5 > 0.06f)
						{
							array[num3] = new Color32((byte)255, (byte)170, (byte)40, byte.MaxValue);
						}
						else
						{
							array[num3] = new Color32(b, b, b, byte.MaxValue);
						}
					}
				}
				val.SetPixels32(array);
				val.Apply();
				try
				{
					File.WriteAllBytes(Path.Combine(s_dir, name + "_migotanie.png"), val.EncodeToPNG());
				}
				catch (Exception ex2)
				{
					MagiaLog.Site("MagiaSwiat955.FlickerPng", ex2);
				}
				Object.Destroy(val);
			}
			// Restores the unswayed pose for a normal screenshot, then reports the hot count
			// through done.
			Cam(pos, at);
			yield return null;
			yield return Shot(name);
			R("migotanie " + name + ": gorące piksele poza krawędziami " + hot);
			done(hot);
		}
		/// <summary>
		/// Returns -1 for a null root. Otherwise it gathers world-space triangles of every submesh
		/// slot of enabled renderers, skipping zero-area ones. Meshes that are not CPU-readable are
		/// only counted, because their vertices cannot be read.
		/// </summary>
		private static int Coplanar(GameObject root, string tag)
		{
			if ((Object)(object)root == (Object)null)
			{
				return -1;
			}
			List<ZTri> tris = new List<ZTri>();
			List<string> slots = new List<string>();
			int num = 0;
			MeshRenderer[] componentsInChildren = root.GetComponentsInChildren<MeshRenderer>();
			foreach (MeshRenderer val in componentsInChildren)
			{
				if ((Object)(object)val == (Object)null || !val.enabled)
				{
					continue;
				}
				MeshFilter component = ((Component)val).GetComponent<MeshFilter>();
				Mesh val2 = (((Object)(object)component != (Object)null) ? component.sharedMesh : null);
				if ((Object)(object)val2 == (Object)null)
				{
					continue;
				}
				if (!val2.isReadable)
				{
					num++;
					continue;
				}
				Vector3[] vertices = val2.vertices;
				Transform transform = ((Component)val).transform;
				for (int j = 0; j < val2.subMeshCount; j++)
				{
					Material[] sharedMaterials = val.sharedMaterials;
					Material val3 = ((j < sharedMaterials.Length) ? sharedMaterials[j] : null);
					int count = slots.Count;
					slots.Add(PathOf(transform, root.transform) + "#" + j + "(" + (((Object)(object)val3 != (Object)null) ? (((Object)val3).name + " q" + val3.renderQueue) : "-") + ")");
					int[] triangles = val2.GetTriangles(j);
					for (int k = 0; k + 2 < triangles.Length; k += 3)
					{
						Vector3 val4 = transform.TransformPoint(vertices[triangles[k]]);
						Vector3 val5 = transform.TransformPoint(vertices[triangles[k + 1]]);
						Vector3 val6 = transform.TransformPoint(vertices[triangles[k + 2]]);
						Vector3 val7 = Vector3.Cross(val5 - val4, val6 - val4);
						if (!(val7.sqrMagnitude < 1E-12f))
						{
							tris.Add(new ZTri
							{
								r = count,
								a = val4,
								b = val5,
								c = val6,
								n = val7.normalized,
								m = (val4 + val5 + val6) / 3f
							});
						}
					}
				}
			}
			Dictionary<long, List<int>> dictionary = new Dictionary<long, List<int>>();
			// A spatial hash over 0.03-unit cells, mixing the three integer cell coordinates with
			// three large multipliers combined by XOR.
			Func<Vector3, long> cell = (Vector3 p) => (long)Mathf.FloorToInt(p.x / 0.03f) * 73856093L ^ (long)Mathf.FloorToInt(p.y / 0.03f) * 19349663L ^ (long)Mathf.FloorToInt(p.z / 0.03f) * 83492791L;
			for (int l = 0; l < tris.Count; l++)
			{
				ZTri zTri = tris[l];
				Vector3 vector = Vector3.Min(zTri.a, Vector3.Min(zTri.b, zTri.c));
				Vector3 vector2 = Vector3.Max(zTri.a, Vector3.Max(zTri.b, zTri.c));
				// A triangle whose bounding-box diagonal exceeds 0.6 is registered only in its
				// centroid's cell, which keeps the number of cells per triangle bounded.
				if ((vector2 - vector).magnitude > 0.6f)
				{
					vector = zTri.m;
					vector2 = zTri.m;
				}
				for (int m = Mathf.FloorToInt(vector.x / 0.03f); m <= Mathf.FloorToInt(vector2.x / 0.03f); m++)
				{
					for (int n = Mathf.FloorToInt(vector.y / 0.03f); n <= Mathf.FloorToInt(vector2.y / 0.03f); n++)
					{
						for (int num2 = Mathf.FloorToInt(vector.z / 0.03f); num2 <= Mathf.FloorToInt(vector2.z / 0.03f); num2++)
						{
							long key = (long)m * 73856093L ^ (long)n * 19349663L ^ (long)num2 * 83492791L;
							List<int> value;
							if (!dictionary.TryGetValue(key, out value))
							{
								dictionary[key] = value = new List<int>();
							}
							value.Add(l);
						}
					}
				}
			}
			Dictionary<string, ZSum> dictionary2 = new Dictionary<string, ZSum>();
			int num3 = 0;
			// A triangle counts as coplanar with another from a different slot when their normals
			// have a dot product of at least 0.995, its centroid lies within 0.0015 of the other's
			// plane, and the projected centroid falls inside the other triangle. Candidates come
			// only from the centroid's cell, and the break counts each triangle at most once.
			for (int num4 = 0; num4 < tris.Count; num4++)
			{
				ZTri zTri2 = tris[num4];
				List<int> value2;
				if (!dictionary.TryGetValue(cell(zTri2.m), out value2))
				{
					continue;
				}
				foreach (int item in value2)
				{
					if (item == num4)
					{
						continue;
					}
					ZTri zTri3 = tris[item];
					if (zTri3.r != zTri2.r && !(Vector3.Dot(zTri2.n, zTri3.n) < 0.995f))
					{
						float num5 = Vector3.Dot(zTri3.n, zTri2.m - zTri3.a);
						if (!(Mathf.Abs(num5) > 0.0015f) && InTri(zTri2.m - zTri3.n * num5, zTri3.a, zTri3.b, zTri3.c, zTri3.n))
						{
							num3++;
							string key2 = slots[zTri2.r] + "  ⟷  " + slots[zTri3.r];
							if (!dictionary2.TryGetValue(key2, out var value3))
							{
								dictionary2[key2] = value3 = new ZSum();
							}
							value3.n++;
							// Centroids are summed in root-local space, so the report can show the
							// average local position of each pair.
							value3.sum += root.transform.InverseTransformPoint(zTri2.m);
							break;
						}
					}
				}
			}
			R("Z-fighting " + tag + ": trójkątów " + tris.Count + ", nieczytelnych siatek " + num + ", współpłaszczyznowych " + num3);
			// Only the eight slot pairs with the most hits are reported.
			foreach (KeyValuePair<string, ZSum> item2 in dictionary2.OrderByDescending((KeyValuePair<string, ZSum> q) => q.Value.n).Take(8))
			{
				R("  " + item2.Value.n + " × " + item2.Key + " śr. lok. " + (item2.Value.sum / (float)item2.Value.n).ToString("F2"));
			}
			return num3;
		}
		/// <summary>
		/// Same-side test: p must lie on the inner side of all three edges relative to n, with a
		/// tolerance of 1e-7. It assumes p is already projected onto the plane and that n follows
		/// the a, b, c winding.
		/// </summary>
		private static bool InTri(Vector3 p, Vector3 a, Vector3 b, Vector3 c, Vector3 n)
		{
			if (!(Vector3.Dot(Vector3.Cross(b - a, p - a), n) >= -1E-07f))
			{
				return false;
			}
			if (!(Vector3.Dot(Vector3.Cross(c - b, p - b), n) >= -1E-07f))
			{
				return false;
			}
			if (!(Vector3.Dot(Vector3.Cross(a - c, p - c), n) >= -1E-07f))
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// Prepends at most four ancestor names below root. A deeper transform therefore gets a
		/// shortened path, and the loop stops at root or at the scene top.
		/// </summary>
		private static string PathOf(Transform t, Transform root)
		{
			string text = ((Object)t).name;
			Transform parent = t.parent;
			int num = 0;
			while ((Object)(object)parent != (Object)null && (Object)(object)parent != (Object)(object)root && num++ < 4)
			{
				text = ((Object)parent).name + "/" + text;
				parent = parent.parent;
			}
			return text;
		}
		/// <summary>
		/// For each descendant named "MR955_RunyBlask" whose parent has a MeshFilter, copies the
		/// parent's mesh and sets a local scale of 1.003 on x and z, returning how many were
		/// changed.
		/// </summary>
		private static int LegacyGlow(GameObject krag)
		{
			int num = 0;
			MeshFilter[] componentsInChildren = krag.GetComponentsInChildren<MeshFilter>(includeInactive: true);
			for (int i = 0; i < componentsInChildren.Length; i++)
			{
				if (!((Object)(object)componentsInChildren[i] == (Object)null) && !(((Object)((Component)componentsInChildren[i]).gameObject).name != "MR955_RunyBlask"))
				{
					MeshFilter val = (((Object)(object)((Component)componentsInChildren[i]).transform.parent != (Object)null) ? ((Component)((Component)componentsInChildren[i]).transform.parent).GetComponent<MeshFilter>() : null);
					if (!((Object)(object)val == (Object)null))
					{
						componentsInChildren[i].sharedMesh = val.sharedMesh;
						((Component)componentsInChildren[i]).transform.localScale = new Vector3(1.003f, 1f, 1.003f);
						num++;
					}
				}
			}
			return num;
		}
		/// <summary>
		/// Samples fa(a) once per frame for secs of game time. Because min and max start at 999 and
		/// -999, done receives (999, -999) when a is null throughout or secs is not positive.
		/// </summary>
		private static IEnumerator Measure(float secs, Transform a, Func<Transform, float> fa, Action<float, float> done)
		{
			float mn = 999f;
			float mx = -999f;
			float tEnd = Time.time + secs;
			while (Time.time < tEnd)
			{
				if ((Object)(object)a != (Object)null)
				{
					float num = fa(a);
					mn = Mathf.Min(mn, num);
					mx = Mathf.Max(mx, num);
				}
				yield return null;
			}
			done(mn, mx);
		}
	}
}
