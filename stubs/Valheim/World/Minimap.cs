// Stand-in for the game's Minimap: map mode, pins with UI elements, explored grid, large-map clicks mapped linearly to the world.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }
    public struct LocationSpriteData { public string m_name; public Sprite m_icon; }
    public class PinNameData { public TMP_Text PinNameText; }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_checked;
        public Sprite m_icon;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public List<PinData> m_pins = new List<PinData>();
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public int m_textureSize = 256;
    public float m_pixelSize = 64f, m_exploreRadius = 100f, m_largeZoom = 4f, m_removeRadius = 10f, m_doubleClickTime = 0.3f;
    public bool[] m_explored;
    public Vector3 m_mapCenter;
    public PinType m_selectedType = PinType.Icon0;
    public bool m_nameInput;
    public RectTransform m_pinRoot;
    float m_lastClickTime = -10f;

    void Awake()
    {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
        var root = new GameObject("pin_root", typeof(RectTransform));
        root.transform.SetParent(transform, false);
        m_pinRoot = root.GetComponent<RectTransform>();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
    public static bool InTextInput() => instance != null && instance.m_mode == MapMode.Large && instance.m_nameInput;

    public void SetMapMode(MapMode mode)
    {
        if (mode == MapMode.Large && m_mode != MapMode.Large && Player.m_localPlayer != null) m_mapCenter = Player.m_localPlayer.transform.position;
        m_mode = mode;
    }

    // M toggles the large map, Escape closes it; left clicks on the large map go to OnMapLeftClick (and OnMapDblClick when quick).
    void Update()
    {
        if (Player.m_localPlayer != null) Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
        // The map key is fixed to M here, while the game reads its rebindable map input.
        if (Input.GetKeyDown(KeyCode.M)) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (m_mode == MapMode.Large && Input.GetKeyDown(KeyCode.Escape)) SetMapMode(MapMode.Small);
        if (m_mode == MapMode.Large && Input.GetMouseButtonDown(0))
        {
            OnMapLeftClick();
            if (Time.unscaledTime - m_lastClickTime <= m_doubleClickTime) OnMapDblClick();
            m_lastClickTime = Time.unscaledTime;
        }
        UpdatePins();
    }

    // Toggles the checked mark of the pin under the cursor.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        var pin = GetClosestPin(ScreenToWorldPoint(Input.mousePosition), m_removeRadius * m_largeZoom);
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    // Adds a pin of the selected type at the cursor.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick() { AddPin(ScreenToWorldPoint(Input.mousePosition), m_selectedType, "", true, false); }

    // Screen centre is m_mapCenter; one screen pixel is m_largeZoom metres (screen x -> world x, screen y -> world z).
    public Vector3 ScreenToWorldPoint(Vector3 screen) =>
        new Vector3(m_mapCenter.x + (screen.x - Screen.width / 2f) * m_largeZoom, 0f, m_mapCenter.z + (screen.y - Screen.height / 2f) * m_largeZoom);

    public Vector3 WorldToScreenPoint(Vector3 world) =>
        new Vector3(Screen.width / 2f + (world.x - m_mapCenter.x) / m_largeZoom, Screen.height / 2f + (world.z - m_mapCenter.z) / m_largeZoom, 0f);

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        // The save, ownerID and author arguments are ignored here, while the game's AddPin stores
        // them on the new pin.
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "", m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin == null) return;
        DestroyPinElements(pin);
        m_pins.Remove(pin);
    }

    public PinData GetClosestPin(Vector3 pos, float radius) =>
        m_pins.Where(p => new Vector2(p.m_pos.x - pos.x, p.m_pos.z - pos.z).magnitude <= radius)
              .OrderBy(p => new Vector2(p.m_pos.x - pos.x, p.m_pos.z - pos.z).magnitude).FirstOrDefault();

    // Gives every pin its icon element (and a name element when it has a name) and places them on the map.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        foreach (var pin in m_pins)
        {
            if (pin.m_iconElement == null)
            {
                var go = new GameObject("pin " + pin.m_type, typeof(RectTransform), typeof(Image));
                go.transform.SetParent(m_pinRoot, false);
                pin.m_iconElement = go.GetComponent<Image>();
            }
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.rectTransform.anchoredPosition = WorldToScreenPoint(pin.m_pos);
            if (pin.m_NamePinData == null && pin.m_name.Length > 0)
            {
                var go = new GameObject("pin name", typeof(RectTransform));
                go.transform.SetParent(pin.m_iconElement.transform, false);
                pin.m_NamePinData = new PinNameData { PinNameText = go.AddComponent<TextMeshProUGUI>() };
                pin.m_NamePinData.PinNameText.text = pin.m_name;
            }
        }
    }

    void DestroyPinElements(PinData pin)
    {
        if (pin.m_iconElement != null) Destroy(pin.m_iconElement.gameObject);
        pin.m_iconElement = null; pin.m_NamePinData = null;
    }

    int Pixel(float v) => Mathf.FloorToInt(v / m_pixelSize) + m_textureSize / 2;

    public void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize), cx = Pixel(p.x), cy = Pixel(p.z);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) m_explored[y * m_textureSize + x] = true;
    }

    public int ExploredCount() => m_explored.Count(e => e);
    public void ExploreAll() { for (int i = 0; i < m_explored.Length; i++) m_explored[i] = true; }
    public void Reset() { System.Array.Clear(m_explored, 0, m_explored.Length); }
}
