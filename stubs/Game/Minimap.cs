// Stand-in for the game's map: pins and their markers, the small and large map, the explored area and the saved map data.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.UI;

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public enum MapMode { Small, Large }

    public enum PinType { Icon4 = 4 }

    public partial class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public string m_author = "";
        public Sprite m_icon;
        public bool m_doubleSize;
        public bool m_animate;
        public float m_worldSize;
        public RectTransform m_uiElement;
        public Image m_iconElement;
    }

    private const int MapDataVersion = 8;

    public MapMode m_mode = MapMode.Small;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public int m_textureSize = 256;
    /// <summary>World units per map pixel.</summary>
    public float m_pixelSize = 16f;
    /// <summary>The share of the map's width the large map shows across the screen height.</summary>
    public float m_largeZoom = 0.1f;
    public float m_pinSizeSmall = 20f;
    public float m_pinSizeLarge = 32f;
    public float m_exploreRadius = 100f;
    public BitArray m_explored;
    public BitArray m_exploredOthers;
    public List<PinData> m_pins = new List<PinData>();
    /// <summary>The new pin whose name is being typed on the large map.</summary>
    public PinData m_namePin;

    private void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void Update()
    {
        if (Player.m_localPlayer != null) UpdateExplore(Time.deltaTime, Player.m_localPlayer);
        UpdatePins();
    }

    /// <summary>Shows the small or the large map; pin markers are made anew on the map shown.</summary>
    public void SetMapMode(MapMode mode)
    {
        if (mode == m_mode) return;
        m_mode = mode;
        if (m_smallRoot != null) m_smallRoot.SetActive(mode == MapMode.Small);
        if (m_largeRoot != null) m_largeRoot.SetActive(mode == MapMode.Large);
        if (mode != MapMode.Large) m_namePin = null;
        foreach (var pin in m_pins) DestroyPinMarker(pin);
    }

    public static bool InTextInput() => instance != null && instance.m_mode == MapMode.Large && instance.m_namePin != null;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
    }

    public void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
    }

    /// <summary>Gives each pin without one a marker on the map shown, sized for that map.</summary>
    public void UpdatePins()
    {
        // Markers are only created here and never placed; the game moves each marker to its pin's
        // position on the map every frame.
        RectTransform root = m_mode == MapMode.Large ? m_pinRootLarge : m_pinRootSmall;
        float size = m_mode == MapMode.Large ? m_pinSizeLarge : m_pinSizeSmall;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement != null) continue;
            var go = new GameObject("pin", typeof(RectTransform));
            pin.m_uiElement = go.GetComponent<RectTransform>();
            if (root != null) pin.m_uiElement.SetParent(root, false);
            pin.m_iconElement = go.AddComponent<Image>();
            pin.m_iconElement.sprite = pin.m_icon;
            float s = pin.m_doubleSize ? size * 2f : size;
            pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, s);
            pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, s);
        }
    }

    /// <summary>
    /// dt is ignored, so this stub explores around the player every frame, while the game explores
    /// on a timer.
    /// </summary>
    public void UpdateExplore(float dt, Player player) => Explore(player.transform.position, m_exploreRadius);

    private void Explore(Vector3 p, float radius)
    {
        int cx = Mathf.FloorToInt(p.x / m_pixelSize + m_textureSize / 2f), cy = Mathf.FloorToInt(p.z / m_pixelSize + m_textureSize / 2f);
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        for (int y = Mathf.Max(0, cy - r); y <= Mathf.Min(m_textureSize - 1, cy + r); y++)
            for (int x = Mathf.Max(0, cx - r); x <= Mathf.Min(m_textureSize - 1, cx + r); x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) m_explored[y * m_textureSize + x] = true;
    }

    // The large map is centred on the player; a screen pixel spans this many world units.
    private float WorldPerPixel => m_largeZoom * m_textureSize * m_pixelSize / Screen.height;

    public Vector3 ScreenToWorldPoint(Vector3 screenPos)
    {
        // The large map is always centred on the player in this stub, while the game's large map
        // can be dragged away from the player.
        Vector3 center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        float k = WorldPerPixel;
        return new Vector3(center.x + (screenPos.x - Screen.width / 2f) * k, 0f, center.z + (screenPos.y - Screen.height / 2f) * k);
    }

    /// <summary>How near the pointer a pin counts as under it, in world units.</summary>
    public float PinInteractRadius => m_pinSizeLarge / 2f * WorldPerPixel;

    private PinData PinUnderPointer()
    {
        Vector3 w = ScreenToWorldPoint(ZInput.pointerPosition);
        PinData best = null;
        float bestDist = PinInteractRadius;
        foreach (var pin in m_pins)
        {
            float d = new Vector2(pin.m_pos.x - w.x, pin.m_pos.z - w.z).magnitude;
            if (d < bestDist) { bestDist = d; best = pin; }
        }
        return best;
    }

    // Clicks on the large map: a click checks a pin, a double click starts a new one, a right click removes one.
    public void OnMapLeftClick()
    {
        PinData pin = PinUnderPointer();
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    /// <summary>
    /// The new pin is always Icon4 here, while the game uses the pin type chosen on the large map.
    /// </summary>
    public void OnMapDblClick() => m_namePin = AddPin(ScreenToWorldPoint(ZInput.pointerPosition), PinType.Icon4, "", true, false);

    public void RemovePinUnderPointer()
    {
        PinData pin = PinUnderPointer();
        if (pin != null) RemovePin(pin);
    }

    /// <summary>The map as saved with the profile: version, then gzip of texture size, both explored layers
    /// (a byte per cell), the saved pins and the public-position flag.</summary>
    public byte[] GetMapData()
    {
        var pkg = new ZPackage();
        pkg.Write(m_textureSize);
        for (int i = 0; i < m_explored.Length; i++) pkg.Write(m_explored[i]);
        for (int i = 0; i < m_exploredOthers.Length; i++) pkg.Write(m_exploredOthers[i]);
        List<PinData> saved = m_pins.FindAll(p => p.m_save);
        pkg.Write(saved.Count);
        foreach (var p in saved)
        {
            pkg.Write(p.m_name);
            pkg.Write(p.m_pos);
            pkg.Write((int)p.m_type);
            pkg.Write(p.m_checked);
            pkg.Write(p.m_ownerID);
            pkg.Write(p.m_author);
        }
        pkg.Write(ZNet.instance != null && ZNet.instance.IsReferencePositionPublic());
        byte[] raw = pkg.GetArray();
        var gz = new MemoryStream();
        using (var z = new GZipStream(gz, CompressionLevel.Fastest, true)) z.Write(raw, 0, raw.Length);
        var result = new MemoryStream();
        var w = new BinaryWriter(result);
        w.Write(MapDataVersion);
        w.Write((int)gz.Length);
        w.Write(gz.ToArray());
        return result.ToArray();
    }

    public void SetMapData(byte[] data)
    {
        var r = new BinaryReader(new MemoryStream(data));
        // Any other version is dropped here, unlike the game, which also reads older map data
        // layouts.
        if (r.ReadInt32() != MapDataVersion) return;
        var raw = new MemoryStream();
        using (var z = new GZipStream(new MemoryStream(r.ReadBytes(r.ReadInt32())), CompressionMode.Decompress)) z.CopyTo(raw);
        var m = new BinaryReader(new MemoryStream(raw.ToArray()));
        int size = m.ReadInt32();
        var explored = new BitArray(size * size);
        var others = new BitArray(size * size);
        for (int i = 0; i < explored.Length; i++) explored[i] = m.ReadBoolean();
        for (int i = 0; i < others.Length; i++) others[i] = m.ReadBoolean();
        if (size == m_textureSize) { m_explored = explored; m_exploredOthers = others; }
        foreach (var pin in m_pins.FindAll(p => p.m_save)) RemovePin(pin);
        for (int n = m.ReadInt32(); n > 0; n--)
        {
            string name = m.ReadString();
            var pos = new Vector3(m.ReadSingle(), m.ReadSingle(), m.ReadSingle());
            var type = (PinType)m.ReadInt32();
            bool isChecked = m.ReadBoolean();
            long owner = m.ReadInt64();
            AddPin(pos, type, name, true, isChecked, owner, m.ReadString());
        }
        ZNet.instance?.SetPublicReferencePosition(m.ReadBoolean());
    }
}
