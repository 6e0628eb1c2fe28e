// Stand-in for the game's HUD: the build menu, the message display and the windows that take text input.
using UnityEngine;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_pieceSelectionWindow;
    public GameObject m_radialMenu;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsPieceSelectionVisible() =>
        instance != null && instance.m_pieceSelectionWindow != null && instance.m_pieceSelectionWindow.activeSelf;

    public static bool InRadial() => instance != null && instance.m_radialMenu != null && instance.m_radialMenu.activeSelf;

    /// <summary>A piece was picked in the build menu: the menu closes.</summary>
    public void OnLeftClickPiece()
    {
        if (m_pieceSelectionWindow != null) m_pieceSelectionWindow.SetActive(false);
    }
}

/// <summary>The build menu panel.</summary>
public partial class BuildUi : MonoBehaviour
{
    public void Close() => gameObject.SetActive(false);
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Only prints to the console and ignores icon, log and once; the game shows the message on
    /// screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool log = false, bool once = false) =>
        System.Console.WriteLine("[MessageHud] " + type + ": " + text + (amount != 0 ? " x" + amount : ""));
}

// The windows below are open while their object is active.
public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => gameObject.activeInHierarchy;
}

public partial class Console : MonoBehaviour
{
    public static Console instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.gameObject.activeInHierarchy;
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.gameObject.activeInHierarchy;
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.gameObject.activeInHierarchy;
}
