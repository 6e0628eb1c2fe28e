// Stand-in for the game's inventory cell: the UI parts of one grid cell.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
    public Button m_button;
    public Image m_icon;
    public TMP_Text m_amount;
    public Image m_equiped;
    public UITooltip m_tooltip;
}
