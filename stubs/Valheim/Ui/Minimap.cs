// The game's stand-in: Minimap, the map. It keeps its pins (AddPin/RemovePin/GetClosestPin, m_pins), a
// plain explored grid (m_explored, textureSize x textureSize cells, row-major, the world's origin at the
// texture's middle, m_pixelSize metres a cell; Explore/IsExplored), and its mode (small or large map;
// SetMapMode, IsOpen). Each frame (Update) it explores around the local player. It draws nothing: its
// textures and images hold data only.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Awake sizes the explored bits and the four textures from m_textureSize and builds the small and
/// large UI roots. Start then paints the textures from WorldGenerator and restores the grid and
/// saved pins from the static s_mapData, which OnDestroy wrote, but only when the stored size
/// matches. Update does nothing without a local player. Otherwise it explores a circle each time
/// m_exploreInterval seconds have added up and switches mode on M or Escape. On the large map it
/// turns the scroll wheel into zoom and mouse buttons into pin changes.
/// </summary>
public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon3 = 3, Death = 4, Bed = 5, Icon4 = 6, None = 8, Boss = 9, Player = 10, Ping = 12 }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Sprite m_icon;
        public bool m_animate;
        public bool m_doubleSize;
        public float m_worldSize;
        public RectTransform m_uiElement;
        public Image m_iconElement;
    }

    public MapMode m_mode = MapMode.None;
    public int m_textureSize = 320;
    public float m_pixelSize = 64f;
    public float m_exploreRadius = 100f;
    public float m_exploreInterval = 2f;
    public float m_largeZoom = 0.1f;
    public float m_minZoom = 0.01f;
    public float m_maxZoom = 1f;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinNameRootSmall;
    public RectTransform m_pinNameRootLarge;
    public Texture2D m_mapTexture;
    public Texture2D m_forestMaskTexture;
    public Texture2D m_heightTexture;
    public Texture2D m_fogTexture;
    public Material m_mapLargeShader;
    public Material m_mapSmallShader;

    public Color m_meadowsColor = new Color(0.57f, 0.65f, 0.36f, 1f);
    public Color m_ashlandsColor = new Color(0.69f, 0.19f, 0.13f, 1f);
    public Color m_blackforestColor = new Color(0.42f, 0.45f, 0.26f, 1f);
    public Color m_deepnorthColor = new Color(1f, 1f, 1f, 1f);
    public Color m_heathColor = new Color(0.91f, 0.67f, 0.32f, 1f);
    public Color m_swampColor = new Color(0.64f, 0.45f, 0.31f, 1f);
    public Color m_mountainColor = new Color(1f, 1f, 1f, 1f);
    public Color m_mistlandsColor = new Color(0.2f, 0.2f, 0.2f, 1f);
    public Color m_oceanColor = new Color(0.2f, 0.35f, 0.55f, 1f);

    private readonly List<PinData> m_pins = new List<PinData>();
    private System.Collections.BitArray m_explored;
    private System.Collections.BitArray m_exploredOthers;
    public PinType m_selectedType = PinType.Icon0;
    public float m_removeRadius = 128f;
    private float m_exploreTimer;
    private Vector3 m_mapOffset;
    private float m_lastClickTime = -10f;
    private bool m_leftDown;

    public void Awake()
    {
        instance = this;
        m_explored = new System.Collections.BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new System.Collections.BitArray(m_textureSize * m_textureSize);
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize);
        m_forestMaskTexture = new Texture2D(m_textureSize, m_textureSize);
        m_heightTexture = new Texture2D(m_textureSize, m_textureSize);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize);
        m_smallRoot = Child("small");
        m_largeRoot = Child("large");
        m_mapImageSmall = Child("map_small", m_smallRoot).AddComponent<RawImage>();
        m_mapImageLarge = Child("map_large", m_largeRoot).AddComponent<RawImage>();
        m_mapImageLarge.rectTransform.sizeDelta = new Vector2(Screen.width, Screen.height);   // the large map spans the screen
        m_mapImageSmall.texture = m_mapTexture;
        m_mapImageLarge.texture = m_mapTexture;
        m_pinRootSmall = UiParts.Part<RectTransform>(m_smallRoot, "pins_small");
        m_pinRootLarge = UiParts.Part<RectTransform>(m_largeRoot, "pins_large");
        m_pinNameRootSmall = UiParts.Part<RectTransform>(m_smallRoot, "pin_names_small");
        m_pinNameRootLarge = UiParts.Part<RectTransform>(m_largeRoot, "pin_names_large");
        SetMapMode(MapMode.Small);
    }

    private GameObject Child(string name, GameObject parent = null) => UiParts.Child(parent ?? gameObject, name);

    public void Start()
    {
        GenerateWorldMap();
        LoadMapData();
    }

    // The map's textures from the world's generator: each cell's biome colour, its mask (GetMaskColor)
    // and its height.
    private void GenerateWorldMap()
    {
        WorldGenerator wg = WorldGenerator.instance;
        if (wg == null) return;
        int half = m_textureSize / 2;
        for (int y = 0; y < m_textureSize; y++)
            for (int x = 0; x < m_textureSize; x++)
            {
                float wx = (x - half) * m_pixelSize, wy = (y - half) * m_pixelSize;
                Heightmap.Biome biome = wg.GetBiome(wx, wy);
                float height = wg.GetBiomeHeight(biome, wx, wy, out Color _);
                m_mapTexture.SetPixel(x, y, GetPixelColor(biome));
                m_forestMaskTexture.SetPixel(x, y, GetMaskColor(wx, wy, height, biome));
                m_heightTexture.SetPixel(x, y, new Color(height, 0f, 0f, 1f));
            }
        m_mapTexture.Apply();
        m_forestMaskTexture.Apply();
        m_heightTexture.Apply();
    }

    private Color GetPixelColor(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows: return m_meadowsColor;
            case Heightmap.Biome.AshLands: return m_ashlandsColor;
            case Heightmap.Biome.BlackForest: return m_blackforestColor;
            case Heightmap.Biome.DeepNorth: return m_deepnorthColor;
            case Heightmap.Biome.Plains: return m_heathColor;
            case Heightmap.Biome.Swamp: return m_swampColor;
            case Heightmap.Biome.Mountain: return m_mountainColor;
            case Heightmap.Biome.Mistlands: return m_mistlandsColor;
            case Heightmap.Biome.Ocean: return m_oceanColor;
            default: return Color.white;
        }
    }

    public void OnDestroy()
    {
        if (m_explored != null) SaveMapData();
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    /// <summary>
    /// This stub has no pin-name field, so this is always false; the game's map reports true while
    /// the large map's pin-name input has focus.
    /// </summary>
    public static bool InTextInput() => false;

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_exploreTimer += Time.deltaTime;
        if (m_exploreTimer > m_exploreInterval)
        {
            m_exploreTimer = 0f;
            Explore(player.transform.position, m_exploreRadius);
        }
        if (m_mode == MapMode.Large && UiParts.TakeEscape()) SetMapMode(MapMode.Small);
        else if (Input.GetKeyDown(KeyCode.M) && !Console.IsVisible() && !TextInput.IsVisible()) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        if (m_mode == MapMode.Large) UpdatePointer();
        UpdatePins();
    }

    // Each pin has its element (an icon) on the open map's pin root.
    private void UpdatePins()
    {
        RectTransform root = m_mode == MapMode.Large ? m_pinRootLarge : m_pinRootSmall;
        foreach (var pin in m_pins)
        {
            if (pin.m_uiElement == null)
            {
                var go = UiParts.Child(root.gameObject, "pin " + pin.m_name);
                pin.m_uiElement = go.GetComponent<RectTransform>();
                pin.m_iconElement = go.AddComponent<Image>();
                pin.m_iconElement.sprite = pin.m_icon;
            }
            else if (pin.m_uiElement.transform.parent != root.transform) pin.m_uiElement.transform.SetParent(root.transform, false);
        }
    }

    // The large map's pointer: the engine's mouse over the map, as the map's UI events would report it.
    private void UpdatePointer()
    {
        if (Input.mouseScrollDelta.y != 0f)
            m_largeZoom = Mathf.Clamp(m_largeZoom * (Input.mouseScrollDelta.y > 0f ? 0.8f : 1.25f), m_minZoom, m_maxZoom);
        if (Input.GetMouseButtonDown(0)) { m_leftDown = true; OnMapLeftDown(); }
        if (Input.GetMouseButtonUp(0) && m_leftDown)
        {
            m_leftDown = false;
            OnMapLeftUp();
            if (Time.unscaledTime - m_lastClickTime < 0.3f) { m_lastClickTime = -10f; OnMapDblClick(); }
            else { m_lastClickTime = Time.unscaledTime; OnMapLeftClick(); }
        }
        if (Input.GetMouseButtonDown(1)) RemovePinUnderPointer();
    }

    public void SetMapMode(MapMode mode)
    {
        if (mode == m_mode) return;
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_smallRoot.SetActive(mode == MapMode.Small);
    }

    // Pins.
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_type = type, m_name = name ?? "", m_pos = pos, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin == null || !m_pins.Remove(pin)) return;
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
    }

    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData pin = GetClosestPin(pos, radius);
        if (pin == null) return false;
        RemovePin(pin);
        return true;
    }

    public PinData GetClosestPin(Vector3 pos, float radius)
    {
        PinData best = null;
        float bestDist = float.MaxValue;
        foreach (var pin in m_pins)
        {
            float d = Utils2D(pos, pin.m_pos);
            if (d < radius && d < bestDist) { best = pin; bestDist = d; }
        }
        return best;
    }


    private static float Utils2D(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    // The explored grid.
    private bool WorldToPixel(Vector3 p, out int px, out int py)
    {
        int half = m_textureSize / 2;
        px = Mathf.RoundToInt(p.x / m_pixelSize + half);
        py = Mathf.RoundToInt(p.z / m_pixelSize + half);
        return px >= 0 && py >= 0 && px < m_textureSize && py < m_textureSize;
    }

    private Vector3 PixelToWorld(int x, int y)
    {
        int half = m_textureSize / 2;
        return new Vector3((x - half) * m_pixelSize, 0f, (y - half) * m_pixelSize);
    }

    private void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        WorldToPixel(p, out int cx, out int cy);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                if (Utils2D(PixelToWorld(x, y), p) > radius) continue;
                Explore(x, y);
            }
    }

    private bool Explore(int x, int y)
    {
        int i = y * m_textureSize + x;
        if (m_explored[i]) return false;
        m_explored[i] = true;
        return true;
    }

    private bool IsExplored(Vector3 worldPos)
    {
        if (!WorldToPixel(worldPos, out int x, out int y)) return false;
        int i = y * m_textureSize + x;
        return m_explored[i] || m_exploredOthers[i];
    }

    // The large map shows m_largeZoom of the texture's width across the screen, centred on the player
    // (moved by m_mapOffset).
    private Vector3 MapCenter() => (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero) + m_mapOffset;

    public Vector3 ScreenToWorldPoint(Vector3 screenPos)
    {
        float worldPerPixel = m_largeZoom * m_textureSize * m_pixelSize / Mathf.Max(1, Screen.width);
        Vector3 c = MapCenter();
        return new Vector3(c.x + (screenPos.x - Screen.width / 2f) * worldPerPixel, 0f, c.z + (screenPos.y - Screen.height / 2f) * worldPerPixel);
    }



    // The map's mask at a world point: forest in red, mist in alpha (what the map's shader reads).
    private Color GetMaskColor(float wx, float wy, float height, Heightmap.Biome biome)
    {
        float forest = biome == Heightmap.Biome.BlackForest || biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.Plains ? 1f : 0f;
        float mist = biome == Heightmap.Biome.Mistlands ? 1f : 0f;
        return new Color(forest, 0f, 0f, mist);
    }

    // Map data: the explored grid and the saved pins, kept between worlds of this run (the game keeps
    // them in the player's profile); saved when the map goes, loaded when it starts.
    private static byte[] s_mapData;

    private void SaveMapData()
    {
        using var ms = new System.IO.MemoryStream();
        using (var w = new System.IO.BinaryWriter(ms))
        {
            w.Write(m_textureSize);
            for (int i = 0; i < m_explored.Length; i++) w.Write(m_explored[i]);
            var saved = m_pins.FindAll(p => p.m_save);
            w.Write(saved.Count);
            foreach (var p in saved)
            {
                w.Write(p.m_name); w.Write(p.m_pos.x); w.Write(p.m_pos.y); w.Write(p.m_pos.z);
                w.Write((int)p.m_type); w.Write(p.m_checked); w.Write(p.m_ownerID);
            }
        }
        s_mapData = ms.ToArray();
    }

    private void LoadMapData()
    {
        if (s_mapData == null) return;
        using var r = new System.IO.BinaryReader(new System.IO.MemoryStream(s_mapData));
        if (r.ReadInt32() != m_textureSize) return;
        for (int i = 0; i < m_explored.Length; i++) m_explored[i] = r.ReadBoolean();
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            string name = r.ReadString();
            var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            var type = (PinType)r.ReadInt32();
            bool isChecked = r.ReadBoolean();
            AddPin(pos, type, name, true, isChecked).m_ownerID = r.ReadInt64();
        }
    }

    // Pointer events of the large map: a click checks (or unchecks) the pin under the pointer, a double
    // click adds a pin of the selected type there, the right button removes the pin under the pointer.
    private float PointerRadius() => m_removeRadius * (m_largeZoom * 2f);
    private void OnMapLeftDown() { }
    private void OnMapLeftUp() { }

    private void OnMapLeftClick()
    {
        PinData pin = GetClosestPin(ScreenToWorldPoint(Input.mousePosition), PointerRadius());
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    private void OnMapDblClick()
    {
        AddPin(ScreenToWorldPoint(Input.mousePosition), m_selectedType, "", true, false);
    }

    private void RemovePinUnderPointer()
    {
        RemovePin(ScreenToWorldPoint(Input.mousePosition), PointerRadius());
    }
}
