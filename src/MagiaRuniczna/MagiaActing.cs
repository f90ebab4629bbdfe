/*
 * Answers whether a rune pillar has targets inside a horizontal circle, and shows a short-lived
 * radial charge meter with a text label at the screen centre. Pillar picks one circle filter per
 * rune id. Each filter walks the live player or character list, skips null and dead entries, and
 * compares squared XZ distance with the squared radius, so height never matters. MagiaActionCharge
 * is a lazily created singleton that stays visible only while Show keeps being called: each call
 * pushes its hide time 0.12 s ahead, and Update hides the canvas once that time passes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna;

/// <summary>Filtry celów w kręgu, używane przez warunki słupa.</summary>
internal static class MagiaActing
{
    internal static bool PlayerInside(Vector3 c, float r)
    {
        // Comparing squared lengths avoids a square root. Y is zeroed, so a player above or below
        // the centre still counts when within r horizontally.
        float r2 = r * r;
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p == null || ((Character)p).IsDead())
                continue;
            Vector3 d = ((Component)p).transform.position - c;
            d.y = 0f;
            if (d.sqrMagnitude <= r2)
                return true;
        }
        return false;
    }

    internal static bool HostileInside(Vector3 c, float r)
    {
        return AnyCharacter(c, r, ch => MagiaHostileFilter.IsValidEnemy(ch, 0L));
    }

    internal static bool TamedInside(Vector3 c, float r)
        => AnyCharacter(c, r, ch => ch is not Player && ch.IsTamed());

    internal static bool CreatureInside(Vector3 c, float r)
        => AnyCharacter(c, r, ch => ch is not Player);

    /// <summary>
    /// Shared walk for the character filters. The distance test runs before the predicate, so ok is
    /// only called for characters already inside the circle, and the first match returns true.
    /// </summary>
    private static bool AnyCharacter(Vector3 c, float r, Func<Character, bool> ok)
    {
        float r2 = r * r;
        foreach (Character ch in Character.GetAllCharacters())
        {
            if (ch == null || ch.IsDead())
                continue;
            Vector3 d = ((Component)ch).transform.position - c;
            d.y = 0f;
            if (d.sqrMagnitude > r2)
                continue;
            // An exception from the predicate is logged and only that character is skipped, so the
            // scan of the rest continues.
            try
            {
                if (ok(ch))
                    return true;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaActing.AnyCharacter", ex);
            }
        }
        return false;
    }

    /// <summary>Czy w kręgu są cele, na które działa słup danej runy.</summary>
    internal static bool Pillar(MagiaRuneId id, Vector3 c, float r) => id switch
    {
        MagiaRuneId.Thurisaz => HostileInside(c, r + 1f),

        MagiaRuneId.Dance or MagiaRuneId.Algiz or MagiaRuneId.Mannaz or MagiaRuneId.Naudiz
            => HostileInside(c, r),

        MagiaRuneId.Ansuz => true,

        MagiaRuneId.Ehwaz => TamedInside(c, r),
        MagiaRuneId.Pertho => PlayerInside(c, r) || TamedInside(c, r),
        MagiaRuneId.Wunjo => CreatureInside(c, r),
        _ => PlayerInside(c, r)
    };
}

/// <summary>Licznik ładowania nad środkiem ekranu: Y zebrane / cena akcji.</summary>
internal sealed class MagiaActionCharge : MonoBehaviour
{
    /// <summary>
    /// Single shared meter. OnDestroy clears it, so the next Show builds a fresh object.
    /// </summary>
    private static MagiaActionCharge _instance;
    private Image _track, _fill;
    private Texture2D _texture;
    private Sprite _sprite;
    private Canvas _canvas;
    private GUIStyle _style;
    private float _until;
    private float _progress;
    private string _label;

    /// <summary>
    /// Called every frame while charging, because the meter hides 0.12 s after the last call.
    /// Example: action "Cast", collected 3.5, cost 10 gives "Cast  ·  3.5/10 Y". Collected is
    /// capped at cost, so the label never reads more than the price.
    /// </summary>
    internal static void Show(float progress, string action, float collected, float cost)
    {
        if (_instance == null)
        {
            var go = new GameObject("MagiaAkcjaLadowanie");
            _instance = go.AddComponent<MagiaActionCharge>();
            _instance.Build();
        }
        _instance._progress = Mathf.Clamp01(progress);
        _instance._label = action + "  ·  " + Mathf.Min(collected, cost).ToString("0.#") + "/" + cost.ToString("0.#") + " Y";
        _instance._until = Time.unscaledTime + 0.12f;
        _instance._fill.fillAmount = _instance._progress;
        // The colour switches once the unclamped progress reaches 1.
        _instance._fill.color = progress >= 1f
            ? new Color(0.65f, 1f, 0.75f)
            : new Color(0.80f, 0.73f, 1f);
        // Update may switch the canvas off again in the same frame if loading or the console is
        // open.
        _instance._canvas.enabled = true;
    }

    private void Build()
    {
        _canvas = gameObject.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _canvas.sortingOrder = 80;
        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // The ring sprite is drawn in code. Alpha is the product of two 1-pixel ramps, so only
        // pixels 39 to 45 px from the centre are visible. For example, d = 42 gives 1·1 = 1 and d
        // = 39.5 gives 0.5, while the centre and the corners stay transparent.
        _texture = new Texture2D(96, 96, TextureFormat.RGBA32, false);
        var pixels = new Color[96 * 96];
        for (int y = 0; y < 96; y++)
            for (int x = 0; x < 96; x++)
            {
                float d = new Vector2(x - 47.5f, y - 47.5f).magnitude;
                float edge = Mathf.Clamp01(45f - d) * Mathf.Clamp01(d - 39f);
                pixels[y * 96 + x] = new Color(1f, 1f, 1f, edge);
            }
        _texture.SetPixels(pixels);
        // The second argument drops the CPU-side copy of the pixels after upload.
        _texture.Apply(false, true);
        _sprite = Sprite.Create(_texture, new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f));
        // Track and fill share the ring sprite and the same size. The fill is created second, so
        // it draws over the track, and its radial fill from the top shows progress clockwise.
        _track = Make("Tło", new Color(0.08f, 0.07f, 0.12f, 0.80f));
        _fill = Make("Postęp", Color.white);
        _fill.type = Image.Type.Filled;
        _fill.fillMethod = Image.FillMethod.Radial360;
        _fill.fillOrigin = (int)Image.Origin360.Top;
        _fill.fillClockwise = true;
    }

    private Image Make(string name, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(transform, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(68f, 68f);
        rt.anchoredPosition = Vector2.zero;
        var img = go.GetComponent<Image>();
        img.sprite = _sprite;
        img.color = color;
        img.raycastTarget = false;
        return img;
    }

    /// <summary>
    /// Without a local player the meter destroys itself. Otherwise its visibility follows the hide
    /// time and the HUD gates each frame.
    /// </summary>
    private void Update()
    {
        if (Player.m_localPlayer == null)
        {
            Destroy(gameObject);
            return;
        }
        _canvas.enabled = Time.unscaledTime <= _until
            && !MagiaHudGate.Loading
            && !MagiaHudGate.ConsoleOpen;
    }

    private void OnGUI()
    {
        // OnGUI also runs for layout and input events, so drawing only on Repaint draws the label
        // once per frame.
        if (_canvas == null || !_canvas.enabled || Event.current.type != EventType.Repaint
            || MagiaHudGate.ConsoleOpen)
            return;
        if (_style == null)
            _style = new GUIStyle(GUI.skin.label)
            { alignment = TextAnchor.MiddleCenter, wordWrap = false };
        // Text scales with screen height against 1080 px, limited to 0.75–2; for example, 1440 px
        // gives 1.33 and a 19 pt font. The label box sits 42 scaled px below the centre, under the
        // ring.
        float scale = Mathf.Clamp(Screen.height / 1080f, 0.75f, 2f);
        _style.fontSize = Mathf.RoundToInt(14f * scale);
        _style.normal.textColor = new Color(0.9f, 0.86f, 1f);
        // The counter is raised only around this draw and lowered in finally, so it stays balanced
        // if ShadowLabel throws.
        MagiaFlowWords.ModGui++;
        try
        {
            MagiaUiSkin.ShadowLabel(
                new Rect(Screen.width * 0.5f - 240f * scale, Screen.height * 0.5f + 42f * scale,
                    480f * scale, 24f * scale), _label, _style);
        }
        finally { MagiaFlowWords.ModGui--; }
    }

    /// <summary>
    /// The texture and sprite were created in code, so they are destroyed explicitly. The static
    /// reference is cleared only if it still points at this object.
    /// </summary>
    private void OnDestroy()
    {
        if (_sprite != null) Destroy(_sprite);
        if (_texture != null) Destroy(_texture);
        if (_instance == this) _instance = null;
    }
}
