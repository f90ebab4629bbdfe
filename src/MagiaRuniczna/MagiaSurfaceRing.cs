/*
 * Draws a closed, soft-edged ring with a LineRenderer and fades it in and out. Each placement call
 * first goes through Ensure, which builds the object and material once. Show fits the ring to a
 * surface from SurfaceFor; if none is found, it drapes the ring over the ground with throttled
 * raycasts. ShowDeck parents the ring to a moving transform and works in local space, while
 * ShowPlane, ShowSurface and ShowFacing lay out flat circles in world space. The placement calls
 * only set the wanted state, colour, width and points; Tick must run every frame to ease the fade,
 * apply colour and width, and switch the object off once it has fully faded.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna;

internal class MagiaSurfaceRing
{
	private const int Points = 56;

	private const float Lift = 0.06f;

	private readonly string _owner;

	private readonly BepInEx.Logging.ManualLogSource _log;

	private readonly string _name;

	internal static readonly Color WarmGold = new Color(1f, 0.82f, 0.48f, 1f);

	/// <summary>
	/// Default tint, used when a caller passes no tint; it is set from the constructor colour.
	/// </summary>
	private readonly Color Gold;

	internal static readonly Color Green = new Color(0.55f, 0.9f, 0.4f, 1f);

	private readonly string _label;

	private readonly float _maxScale;

	private readonly float FadeSeconds;

	private readonly bool _snapFirst;

	private GameObject _go;

	private LineRenderer _lr;

	private Material _mat;

	/// <summary>
	/// Set when no shader was found; from then on Ensure returns false, so every show call hides.
	/// </summary>
	private bool _failed;

	/// <summary>
	/// Whether the ring should be visible; Tick moves _alpha toward 1 or 0 from this.
	/// </summary>
	private bool _wanted;

	/// <summary>
	/// Fade progress from 0 to 1, multiplied by _targetAlpha in Tick.
	/// </summary>
	private float _alpha;

	private float _targetAlpha = 0.42f;

	private float _width = 0.05f;

	private Color _color;

	/// <summary>
	/// Scratch buffer shared by every placement path, so no points are allocated per frame.
	/// </summary>
	private readonly Vector3[] _pts = new Vector3[56];

	/// <summary>
	/// A NaN x means there is no cached projection, which forces Show to project on its next call.
	/// </summary>
	private Vector3 _lastCenter = new Vector3(float.NaN, 0f, 0f);

	private float _lastRadius = -1f;

	/// <summary>
	/// Starts far in the past so the first elapsed-time checks in Show pass.
	/// </summary>
	private float _lastProjectTime = -999f;

	/// <summary>
	/// True when the last projection was made while the ring was still; while false, Show projects
	/// again at least every 1.6 s.
	/// </summary>
	private bool _settled;

	private bool _diagLogged;

	/// <summary>
	/// Anchor that ShowDeck parents the ring to; null in every world-space mode.
	/// </summary>
	private Transform _deck;

	/// <summary>
	/// Radius last built in deck-local space; -1 forces a rebuild.
	/// </summary>
	private float _deckRadius = -1f;

	internal int Reprojects;

	/// <summary>
	/// Layer mask shared by all rings; 0 means Project has not built it yet.
	/// </summary>
	private static int s_mask = 0;

	private static Texture2D s_softLine;

	internal int SurfaceDraws;

	/// <summary>
	/// LookRotation fails when forward and up are parallel, so the up hint switches to right when
	/// the normal is within |dot| &gt; 0.95 of forward. A zero-length normal falls back to up. With
	/// TransformZ alignment, the line then lies flat across the normal; for example, normal up
	/// gives forward = up and hint = forward.
	/// </summary>
	internal static Quaternion RingFlat(Vector3 normal)
	{
		Vector3 normalized = ((normal.sqrMagnitude > 1E-06f) ? normal.normalized : Vector3.up);
		Vector3 up = ((!(Mathf.Abs(Vector3.Dot(normalized, Vector3.forward)) > 0.95f)) ? Vector3.forward : Vector3.right);
		return Quaternion.LookRotation(normalized, up);
	}

	/// <summary>
	/// Built once and shared by all rings. Alpha across the 16 rows is a squared tent: row i gives
	/// t = i/15, tent = 1 - |2t - 1|, alpha = tent² × 255. Rows 0 and 15 get 0, and rows 7 and 8
	/// get about 222, so the line edges fade out.
	/// </summary>
	internal static Texture2D SoftLineTex()
	{
		if (s_softLine != null)
		{
			return s_softLine;
		}
		Texture2D val = new Texture2D(8, 16, TextureFormat.RGBA32, false)
		{
			name = "MR_softLine"
		};
		val.wrapMode = TextureWrapMode.Clamp;
		val.filterMode = FilterMode.Bilinear;
		Texture2D val2 = val;
		Color32[] array = new Color32[128];
		for (int i = 0; i < 16; i++)
		{
			float num = (float)i / 15f;
			float num2 = 1f - Mathf.Abs(2f * num - 1f);
			byte b = (byte)Mathf.RoundToInt(Mathf.Clamp01(num2 * num2) * 255f);
			for (int j = 0; j < 8; j++)
			{
				// Row-major indexing: each row has 8 columns of the same alpha.
				array[i * 8 + j] = new Color32((byte)255, (byte)255, (byte)255, b);
			}
		}
		val2.SetPixels32(array);
		// The second argument drops the CPU copy once the data is on the GPU.
		val2.Apply(false, true);
		s_softLine = val2;
		return val2;
	}

	internal MagiaSurfaceRing(string owner, BepInEx.Logging.ManualLogSource log, string name, Color color, string label = "światła", float maxScale = 2.5f, float fadeSeconds = 0.28f, bool snapFirst = false)
	{
		_owner = owner;
		_log = log;
		_name = name;
		Gold = color;
		_color = color;
		_label = label;
		_maxScale = maxScale;
		FadeSeconds = fadeSeconds;
		_snapFirst = snapFirst;
	}

	protected virtual Shader FindShader()
	{
		string attempts;
		return FxUtil.FindTransparentShader(out attempts);
	}

	/// <summary>
	/// A surface from SurfaceFor always wins and skips the projection cache. Otherwise the ring is
	/// draped through Project, but only projected again when needed, so raycasts do not run every
	/// frame.
	/// </summary>
	public void Show(Vector3 center, float radius, float alpha, float width, Color? tint = null, bool now = false)
	{
		if (!Ensure() || radius <= 0.05f)
		{
			Hide();
			return;
		}
		if (_deck != null)
		{
			Undeck();
		}
		if (SurfaceFor(center, out var ringCenter, out var normal))
		{
			ShowOnSurface(ringCenter, normal, radius, alpha, width, tint ?? Gold);
			return;
		}
		// Snap: with snapFirst, a ring that was hidden, nearly faded or has no cache is projected
		// at once and its alpha jumps to 1 at the end instead of fading in.
		bool flag = _snapFirst && (!_wanted || _alpha < 0.05f || float.IsNaN(_lastCenter.x));
		_wanted = true;
		_targetAlpha = Mathf.Clamp01(alpha);
		_color = tint ?? Gold;
		GameCamera instance = GameCamera.instance;
		// Width grows with camera distance: 30 m gives 30/12 = 2.5 (capped at _maxScale), 6 m
		// gives 1, and no camera is treated as 10 m, giving 1.
		float num = ((instance == null) ? 10f : Vector3.Distance(instance.transform.position, center));
		_width = Mathf.Max(0.005f, width) * Mathf.Clamp(num / 12f, 1f, _maxScale);
		bool flag2;
		// Motion test: the centre moved more than 5 cm (0.0025 = 0.05²) or the radius changed by
		// more than 0.05.
		if (!float.IsNaN(_lastCenter.x) && !((center - _lastCenter).sqrMagnitude > 0.0025f))
		{
			flag2 = Mathf.Abs(radius - _lastRadius) > 0.05f;
		}
		else
		{
			flag2 = true;
		}
		bool flag3 = flag2;
		// A moving ring is projected at most every 0.45 s and keeps its old points in between. An
		// unsettled ring is projected again 1.6 s after its last projection, even without motion.
		if (now || flag || (flag3 && Time.time - _lastProjectTime > 0.45f) || (!_settled && Time.time - _lastProjectTime > 1.6f))
		{
			Project(center, radius);
			Reprojects++;
			_lastCenter = center;
			_lastRadius = radius;
			_lastProjectTime = Time.time;
			// A projection made while still is final; one made during motion is redone later.
			_settled = !flag3;
		}
		if (!_go.activeSelf)
		{
			_go.SetActive(true);
		}
		if (flag)
		{
			_alpha = 1f;
		}
	}

	/// <summary>
	/// On failure, or if either lookup throws (the exception is logged), this returns false with
	/// ringCenter = center and normal = up.
	/// </summary>
	internal static bool SurfaceFor(Vector3 center, out Vector3 ringCenter, out Vector3 normal)
	{
		ringCenter = center;
		normal = Vector3.up;
		try
		{
			if (MagiaSurfaceCircle.AimSurface(center, out normal, out var point))
			{
				ringCenter = MagiaSurfaceRules.RingCenter(point, normal);
				return true;
			}
			if (MagiaSurfaceCircle.TryFind(center, out var circle))
			{
				normal = circle.WorldNormal;
				ringCenter = MagiaSurfaceRules.RingCenter(circle.SurfacePoint, normal);
				return true;
			}
		}
		catch (Exception ex)
		{
			MagiaLog.Site("MagiaSurfaceRing.SurfaceFor", ex);
		}
		// Reset because AimSurface may have written normal before failing.
		normal = Vector3.up;
		return false;
	}

	/// <summary>
	/// ShowPlane does the setup and lays a flat circle; its points are then replaced by RingPoint
	/// positions around the normal.
	/// </summary>
	private void ShowOnSurface(Vector3 center, Vector3 normal, float radius, float alpha, float width, Color tint)
	{
		ShowPlane(center, radius, alpha, width, tint);
		if (!(_lr == null) && !_failed)
		{
			for (int i = 0; i < 56; i++)
			{
				_pts[i] = MagiaSurfaceRules.RingPoint(center, normal, radius, i, 56);
			}
			_lr.SetPositions(_pts);
			if (_go != null && normal.sqrMagnitude > 0.01f)
			{
				_go.transform.rotation = RingFlat(normal);
			}
			SurfaceDraws++;
		}
	}

	/// <summary>
	/// Works in the anchor's local space so the ring moves with it without any projection.
	/// </summary>
	public void ShowDeck(Transform anchor, float radius, float alpha, float width, Color? tint = null)
	{
		if (anchor == null || !Ensure() || radius <= 0.05f)
		{
			Hide();
			return;
		}
		_wanted = true;
		_targetAlpha = Mathf.Clamp01(alpha);
		_color = tint ?? Gold;
		GameCamera instance = GameCamera.instance;
		float num = ((instance == null) ? 10f : Vector3.Distance(instance.transform.position, anchor.position));
		_width = Mathf.Max(0.005f, width) * Mathf.Clamp(num / 12f, 1f, _maxScale);
		// Reparent only when the anchor changes or the object was detached from it.
		bool num2 = _deck != anchor || _go.transform.parent != anchor;
		if (num2)
		{
			_go.transform.SetParent(anchor, false);
			_go.transform.localPosition = Vector3.zero;
			_go.transform.localRotation = Quaternion.identity;
			_go.transform.localScale = Vector3.one;
			_lr.useWorldSpace = false;
			_deck = anchor;
			_deckRadius = -1f;
		}
		// Passing false after a reparent, or before any radius was built, forces the rebuild.
		if (ShipJitter.RingNeedsRebuild(!num2 && _deckRadius >= 0f, _deckRadius, radius))
		{
			// Dividing by the anchor scale turns world units into local ones, and the clamp avoids
			// division by zero. For example, scale 2 and radius 3 give a local radius of 1.5 and a
			// lift of 0.03.
			float num3 = Mathf.Max(0.01f, anchor.lossyScale.x);
			for (int i = 0; i < 56; i++)
			{
				ShipJitter.CirclePoint(i, 56, radius / num3, 0.06f / num3, out var x, out var y, out var z);
				_pts[i] = new Vector3(x, y, z);
			}
			_lr.positionCount = 56;
			_lr.SetPositions(_pts);
			_deckRadius = radius;
		}
		// With no cache, a later Show projects at once; _settled stops the 1.6 s recheck.
		_lastCenter.x = float.NaN;
		_settled = true;
		if (!_go.activeSelf)
		{
			_go.SetActive(true);
		}
	}

	private void Undeck()
	{
		if (_go != null)
		{
			_go.transform.SetParent(null, false);
			// DontDestroyOnLoad only applies to root objects, so it is called again after leaving
			// the anchor.
			UnityEngine.Object.DontDestroyOnLoad(_go);
			if (_lr != null)
			{
				_lr.useWorldSpace = true;
			}
		}
		_deck = null;
		_deckRadius = -1f;
		// Clearing the cache makes the next Show project immediately.
		_lastCenter = new Vector3(float.NaN, 0f, 0f);
		_lastProjectTime = -999f;
		_settled = false;
	}

	/// <summary>
	/// Returns how far p is from the last projected centre, or 0 when there is no world-space
	/// projection to compare against.
	/// </summary>
	internal float CenterLag(Vector3 p)
	{
		if (_deck != null || !_wanted || _go == null || !_go.activeSelf || float.IsNaN(_lastCenter.x))
		{
			return 0f;
		}
		return (_lastCenter - p).magnitude;
	}

	public void ShowPlane(Vector3 center, float radius, float alpha, float width, Color tint)
	{
		if (!Ensure() || radius <= 0.05f)
		{
			Hide();
			return;
		}
		if (_deck != null)
		{
			Undeck();
		}
		// True on the first show after Hide or creation; with snapFirst, this skips the fade-in.
		bool num = !_wanted;
		_wanted = true;
		_targetAlpha = Mathf.Clamp01(alpha);
		_color = tint;
		GameCamera instance = GameCamera.instance;
		float num2 = ((instance == null) ? 10f : Vector3.Distance(instance.transform.position, center));
		_width = Mathf.Max(0.005f, width) * Mathf.Clamp(num2 / 12f, 1f, _maxScale);
		_lr.useWorldSpace = true;
		for (int i = 0; i < 56; i++)
		{
			// Angle step of 2π/56 radians, so 56 points make one full turn; the loop closes the
			// ring.
			float num3 = (float)i * 0.11219974f;
			_pts[i] = center + new Vector3(Mathf.Cos(num3) * radius, 0f, Mathf.Sin(num3) * radius);
		}
		_lr.positionCount = 56;
		_lr.SetPositions(_pts);
		if (_go != null)
		{
			_go.transform.rotation = RingFlat(Vector3.up);
		}
		// A flat circle leaves no projection cache, so a later Show projects again.
		_lastCenter.x = float.NaN;
		_settled = false;
		if (num && _snapFirst)
		{
			_alpha = 1f;
		}
		if (!_go.activeSelf)
		{
			_go.SetActive(true);
		}
	}

	public void ShowSurface(Vector3 center, Vector3 normal, float radius, float alpha, float width, Color tint)
	{
		ShowPlane(center, radius, alpha, width, tint);
		if (!(_lr == null) && !_failed)
		{
			normal = normal.normalized;
			// Builds two in-plane axes: normal × forward, or normal × right when the normal is
			// nearly parallel to forward, then the normal crossed with that axis.
			Vector3 vector = Vector3.Cross(normal, Vector3.forward);
			if (vector.sqrMagnitude < 0.001f)
			{
				vector = Vector3.Cross(normal, Vector3.right);
			}
			vector.Normalize();
			Vector3 normalized = Vector3.Cross(normal, vector).normalized;
			for (int i = 0; i < 56; i++)
			{
				float num = (float)i * 0.11219974f;
				_pts[i] = center + (vector * Mathf.Cos(num) + normalized * Mathf.Sin(num)) * radius;
			}
			_lr.SetPositions(_pts);
			if (_go != null)
			{
				_go.transform.rotation = RingFlat(normal);
			}
		}
	}

	public void ShowFacing(Vector3 center, float radius, float alpha, float width, Color tint)
	{
		if (!Ensure() || radius <= 0.05f)
		{
			Hide();
			return;
		}
		if (_deck != null)
		{
			Undeck();
		}
		bool num = !_wanted;
		_wanted = true;
		_targetAlpha = Mathf.Clamp01(alpha);
		_color = tint;
		GameCamera instance = GameCamera.instance;
		float num2 = ((instance == null) ? 10f : Vector3.Distance(instance.transform.position, center));
		_width = Mathf.Max(0.005f, width) * Mathf.Clamp(num2 / 12f, 1f, _maxScale);
		_lr.useWorldSpace = true;
		// The circle lies in the camera's right/up plane, so it faces the viewer; world axes are
		// used without a camera.
		Vector3 vector = ((instance != null) ? instance.transform.right : Vector3.right);
		Vector3 vector2 = ((instance != null) ? instance.transform.up : Vector3.up);
		Vector3 vector3 = ((instance != null) ? instance.transform.forward : Vector3.forward);
		for (int i = 0; i < 56; i++)
		{
			float num3 = (float)i * 0.11219974f;
			_pts[i] = center + (vector * Mathf.Cos(num3) + vector2 * Mathf.Sin(num3)) * radius;
		}
		_lr.positionCount = 56;
		_lr.SetPositions(_pts);
		if (_go != null)
		{
			// Faces the camera so TransformZ alignment keeps the line flat to the screen.
			_go.transform.rotation = Quaternion.LookRotation(vector3, vector2);
		}
		_lastCenter.x = float.NaN;
		_settled = false;
		if (num && _snapFirst)
		{
			_alpha = 1f;
		}
		if (!_go.activeSelf)
		{
			_go.SetActive(true);
		}
	}

	public void Hide()
	{
		// A soft hide: Tick fades the ring over FadeSeconds, then deactivates it.
		_wanted = false;
	}

	public void Dispose()
	{
		_wanted = false;
		_alpha = 0f;
		if (_go != null)
		{
			UnityEngine.Object.Destroy(_go);
			_go = null;
			// With _go null and _failed false, a later show call makes Ensure build a new object.
			_lr = null;
		}
		if (_mat != null)
		{
			UnityEngine.Object.Destroy(_mat);
			_mat = null;
		}
	}

	public void HideImmediate()
	{
		_wanted = false;
		_alpha = 0f;
		if (_go != null && _go.activeSelf)
		{
			_go.SetActive(false);
		}
	}

	/// <summary>
	/// Stays true while the ring is fading out.
	/// </summary>
	public bool Visible
	{
		get
		{
			if (_go != null)
			{
				return _go.activeSelf;
			}
			return false;
		}
	}

	public void Tick()
	{
		if (_go == null || !_go.activeSelf)
		{
			return;
		}
		// Capping the frame time stops a long frame from skipping the fade. For example,
		// FadeSeconds 0.28 and dt 0.016 give a step of about 0.057, so a full fade takes about
		// 0.28 s.
		float num = Mathf.Min(Time.deltaTime, 0.1f);
		_alpha = Mathf.MoveTowards(_alpha, _wanted ? 1f : 0f, num / FadeSeconds);
		if (_alpha <= 0f && !_wanted)
		{
			_go.SetActive(false);
			_lastCenter.x = float.NaN;
			return;
		}
		Color color = _color;
		float num2 = (_snapFirst ? 0.78f : 0.42f);
		// Final alpha is targetAlpha × fade × 0.42, or × 0.78 with snapFirst; at full fade with
		// target 1, that is 0.42.
		color.a = _targetAlpha * _alpha * num2;
		FxUtil.SetMatColor(_mat, color);
		float num3 = (_snapFirst ? 0.045f : 0.028f);
		// Width is capped: a _width of 0.1 gives 0.055, which is capped to 0.028 (or 0.045 with
		// snapFirst).
		float num4 = Mathf.Min(_width * (_snapFirst ? 0.7f : 0.55f), num3);
		_lr.startWidth = (_lr.endWidth = num4);
		// Logs once per instance, on the first visible Tick.
		if (!_diagLogged)
		{
			_diagLogged = true;
			string arg = GetType().FullName ?? "MagiaSurfaceRing";
			string arg2 = ((_mat != null && _mat.shader != null) ? _mat.shader.name : "?");
			_log?.LogInfo($"[658-krag] create class={arg} label={_label} name={_name} widthReq={_width:F4} startW={num4:F4} align={_lr.alignment} shader={arg2}");
		}
	}

	/// <summary>
	/// Drapes the ring over whatever lies below it. The ring is cut into 56 points around the
	/// centre, and one ray is cast straight down at each point; the nearest surface it meets is
	/// the one used.
	/// </summary>
	private void Project(Vector3 center, float radius)
	{
		if (s_mask == 0)
		{
			s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
		}
		// Rays start 1.5 above the centre. If a ceiling lies within that height, they start 0.05
		// below it (but at least 0.02 above the centre), so they do not hit the roof.
		float num = center.y + 1.5f;
		if (Physics.Raycast(center + Vector3.up * 0.02f, Vector3.up, out var hitInfo, 1.5f, s_mask, QueryTriggerInteraction.Ignore))
		{
			num = Mathf.Max(center.y + 0.02f, hitInfo.point.y - 0.05f);
		}
		// Ray length is 1.5 + max(25, 2r): radius 5 gives 26.5, radius 20 gives 41.5.
		float num2 = 1.5f + Mathf.Max(25f, radius * 2f);
		float num3 = center.y - 1.5f;
		float num4 = float.NaN;
		for (int i = 0; i < 56; i++)
		{
			float num5 = (float)i * 0.11219974f;
			float num6 = center.x + Mathf.Cos(num5) * radius;
			float num7 = center.z + Mathf.Sin(num5) * radius;
			Vector3 vector;
			if (Physics.Raycast(new Vector3(num6, num, num7), Vector3.down, out var floor, num2, s_mask, QueryTriggerInteraction.Ignore))
			{
				// Lifting 0.06 along the hit normal keeps the line just above the surface.
				vector = floor.point + floor.normal * 0.06f;
				num4 = vector.y;
			}
			else
			{
				// A miss reuses the height of the last hit; points before any hit use centre
				// height minus 1.5.
				vector = new Vector3(num6, (!float.IsNaN(num4)) ? num4 : num3, num7);
			}
			_pts[i] = vector;
		}
		_lr.positionCount = 56;
		_lr.SetPositions(_pts);
		if (_go != null)
		{
			_go.transform.rotation = RingFlat(Vector3.up);
		}
	}

	private bool Ensure()
	{
		if (_go != null)
		{
			return true;
		}
		if (_failed)
		{
			return false;
		}
		// A new object has no parent, so any old deck state is dropped.
		_deck = null;
		_deckRadius = -1f;
		Shader val = FindShader();
		if (val == null)
		{
			_failed = true;
			_log?.LogWarning("Granica " + _label + " wyłączona – brak przezroczystego shadera.");
			return false;
		}
		_go = new GameObject(_owner + "_" + _name);
		UnityEngine.Object.DontDestroyOnLoad(_go);
		_lr = _go.AddComponent<LineRenderer>();
		_mat = new Material(val)
		{
			name = _owner + "_" + _name,
			renderQueue = 3005
		};
		if (_mat.HasProperty("_MainTex"))
		{
			_mat.mainTexture = SoftLineTex();
		}
		_lr.sharedMaterial = _mat;
		_lr.useWorldSpace = true;
		_lr.loop = true;
		_lr.positionCount = 56;
		// Vertex colours stay white, so the tint comes only from the material colour that Tick
		// sets.
		_lr.startColor = (_lr.endColor = Color.white);
		_lr.startWidth = (_lr.endWidth = Mathf.Min(_width, 0.028f));
		_lr.numCapVertices = 0;
		_lr.numCornerVertices = 0;
		// Lines lie in the transform's XY plane; RingFlat and LookRotation orient that plane.
		_lr.alignment = LineAlignment.TransformZ;
		_go.transform.rotation = RingFlat(Vector3.up);
		_lr.textureMode = LineTextureMode.Stretch;
		_lr.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
		_lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		_lr.receiveShadows = false;
		_lr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
		_lr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
		_lr.allowOcclusionWhenDynamic = false;
		// The object starts inactive; Tick does nothing until a show call activates it.
		_go.SetActive(false);
		return true;
	}
}
