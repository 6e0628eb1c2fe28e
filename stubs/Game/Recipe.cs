// Stand-in for the game's recipes: what an item costs and where it is made.
using UnityEngine;
using Object = UnityEngine.Object;

public partial class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>The crafting station, or for an upgrade of a recipe without one, the repair station.</summary>
    public CraftingStation GetRequiredStation(int quality) =>
        m_craftingStation != null ? m_craftingStation : quality > 1 ? m_repairStation : null;

    /// <summary>Each quality level above 1 needs one station level more.</summary>
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
}
