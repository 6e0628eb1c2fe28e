// Stand-in for the game's UI tooltip: the hover component holding its topic, text and anchor.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    // The tooltip on screen, null while none is shown.
    public static GameObject m_tooltip;

    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;

    public void Set(string topic, string text, RectTransform anchor, Vector2 fixedPosition)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
    }
}
