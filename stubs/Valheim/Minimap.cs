// Stand-in for the game's Minimap: the map's mode, its explored-pixel grid, its pins, and the shared map data
// (explored area plus pins) that a cartography table writes and reads.
using System.Collections.Generic;
using Splatform;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public class PinNameData
    {
        public RectTransform PinNameRectTransform { get; set; }
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public PlatformUserID m_author;
        public bool m_checked;
        public RectTransform m_uiElement;
        public PinNameData m_NamePinData;
    }

    private const int SharedMapVersion = 3;

    public static Minimap instance;

    public MapMode m_mode = MapMode.None;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_exploreRadius = 100f;
    public float m_removeRadius = 128f;
    public float m_largeZoom = 1f;
    public float m_pinSizeLarge = 32f;
    public Vector3 m_mapCenter = Vector3.zero;
    public GameObject m_pinRootLarge;
    public bool m_hasGenerated = true;
    public bool m_pinUpdateRequired;
    public List<PinData> m_pins = new List<PinData>();
    public PinData m_namePin;
    public bool[] m_explored;
    public bool[] m_visibleIconTypes;

    public float LargeZoom => m_largeZoom;

    public void Awake()
    {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
        m_visibleIconTypes = new bool[System.Enum.GetValues(typeof(PinType)).Length];
        for (int i = 0; i < m_visibleIconTypes.Length; i++)
        {
            m_visibleIconTypes[i] = true;
        }
        m_pinRootLarge = new GameObject("pin_root");
        m_pinRootLarge.AddComponent<RectTransform>();
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void Update()
    {
        if (Player.m_localPlayer != null)
        {
            Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
        }
        UpdateDynamicPins(Time.deltaTime);
        if (m_pinUpdateRequired)
        {
            m_pinUpdateRequired = false;
            UpdatePins();
        }
    }

    public void SetMapMode(MapMode mode)
    {
        if (m_mode == mode)
        {
            return;
        }
        m_mode = mode;
        m_pinUpdateRequired = true;
    }

    // Moving pins (players, pings) would be updated here; this stand-in has none of its own.
    public void UpdateDynamicPins(float dt)
    {
        m_pins.RemoveAll(pin => pin == null);
    }

    // Gives each visible pin a UI element under the pin root while the map is shown, and takes the
    // elements away while it is not.
    public void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            bool show = m_mode != MapMode.None && m_visibleIconTypes[(int)pin.m_type];
            if (show && pin.m_uiElement == null)
            {
                var go = new GameObject("pin");
                pin.m_uiElement = go.AddComponent<RectTransform>();
                pin.m_uiElement.SetParent(m_pinRootLarge.transform, false);
            }
            else if (!show && pin.m_uiElement != null)
            {
                Object.Destroy(pin.m_uiElement.gameObject);
                pin.m_uiElement = null;
            }
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData
        {
            m_type = type,
            m_name = name,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author
        };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement != null)
        {
            Object.Destroy(pin.m_uiElement.gameObject);
            pin.m_uiElement = null;
        }
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    public void ToggleIconFilter(PinType type)
    {
        m_visibleIconTypes[(int)type] = !m_visibleIconTypes[(int)type];
        m_pinUpdateRequired = true;
    }

    // Starts naming a new pin at the point.
    public void ShowPinNameInput(Vector3 pos)
    {
        m_namePin = AddPin(pos, PinType.Icon0, "", true, false);
    }

    // The large map shows the world around m_mapCenter, one screen unit being LargeZoom meters.
    public Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        return m_mapCenter + new Vector3(mousePos.x, 0f, mousePos.y) * m_largeZoom;
    }

    // A click on a pin ticks it off (or back on).
    public void OnMapLeftClick()
    {
        Vector3 point = ScreenToWorldPoint(ZInput.pointerPosition);
        PinData closest = null;
        float best = m_removeRadius * m_largeZoom;
        foreach (PinData pin in m_pins)
        {
            float distance = Utils.DistanceXZ(point, pin.m_pos);
            if (pin.m_save && distance < best)
            {
                closest = pin;
                best = distance;
            }
        }
        if (closest != null)
        {
            closest.m_checked = !closest.m_checked;
        }
    }

    public bool Explore(int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize || m_explored[y * m_textureSize + x])
        {
            return false;
        }
        m_explored[y * m_textureSize + x] = true;
        return true;
    }

    public void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        WorldToPixel(p, out int cx, out int cy);
        for (int y = cy - r; y <= cy + r; y++)
        {
            for (int x = cx - r; x <= cx + r; x++)
            {
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                {
                    Explore(x, y);
                }
            }
        }
    }

    public void WorldToPixel(Vector3 p, out int x, out int y)
    {
        x = Mathf.FloorToInt(p.x / m_pixelSize + m_textureSize / 2f);
        y = Mathf.FloorToInt(p.z / m_pixelSize + m_textureSize / 2f);
    }

    public bool IsExplored(Vector3 worldPoint)
    {
        WorldToPixel(worldPoint, out int x, out int y);
        return x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && m_explored[y * m_textureSize + x];
    }

    // The version, the explored area as one byte a pixel, then the saved pins (owner, name, position, type,
    // checked, author); the local player's own pins carry the player's id as owner.
    public byte[] GetSharedMapData()
    {
        var package = new ZPackage();
        package.Write(SharedMapVersion);
        var explored = new byte[m_explored.Length];
        for (int i = 0; i < explored.Length; i++)
        {
            explored[i] = m_explored[i] ? (byte)1 : (byte)0;
        }
        package.Write(explored);
        long self = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        List<PinData> pins = m_pins.FindAll(pin => pin.m_save && pin.m_type != PinType.Death);
        package.Write(pins.Count);
        foreach (PinData pin in pins)
        {
            package.Write(pin.m_ownerID != 0L ? pin.m_ownerID : self);
            package.Write(pin.m_name);
            package.Write(pin.m_pos);
            package.Write((int)pin.m_type);
            package.Write(pin.m_checked);
            package.Write(pin.m_author.ToString());
        }
        return package.GetArray();
    }

    // Merges shared map data in: its explored pixels, and the pins of others not already on the map; a hidden
    // icon filter of an added pin's type is switched back on so the pin shows. Returns whether anything was added.
    public bool AddSharedMapData(byte[] dataArray)
    {
        var package = new ZPackage(dataArray);
        int version = package.ReadInt();
        byte[] explored = package.ReadByteArray();
        bool changed = false;
        for (int i = 0; i < explored.Length && i < m_explored.Length; i++)
        {
            if (explored[i] != 0 && !m_explored[i])
            {
                m_explored[i] = true;
                changed = true;
            }
        }
        long self = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        int count = package.ReadInt();
        for (int i = 0; i < count; i++)
        {
            long owner = package.ReadLong();
            string name = package.ReadString();
            Vector3 pos = package.ReadVector3();
            var type = (PinType)package.ReadInt();
            bool isChecked = package.ReadBool();
            string author = version >= 3 ? package.ReadString() : "";
            if ((owner != 0L && owner == self) || m_pins.Exists(pin => Utils.DistanceXZ(pin.m_pos, pos) < 1f))
            {
                continue;
            }
            AddPin(pos, type, name, true, isChecked, owner, new PlatformUserID(author));
            if (!m_visibleIconTypes[(int)type])
            {
                ToggleIconFilter(type);
            }
            changed = true;
        }
        return changed;
    }
}
