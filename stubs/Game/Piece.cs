// Stand-in for the game's build pieces: placed structures, their creator and their build cost.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int m_extraAmountOnlyOneIngredient;
        /// <summary>Given back when the piece is removed.</summary>
        public bool m_recover = true;

        /// <summary>The amount for quality 1; each higher quality (an upgrade) costs m_amountPerLevel per level.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_canBeRemoved = true;
    public bool m_notOnFloor;
    public bool m_invalidPlacementHighlight;
    public ZNetView m_nview;
    /// <summary>The creator while the piece has no ZDO (with one, the ZDO holds it).</summary>
    public long m_creator;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    public void OnDestroy() => s_allPieces.Remove(this);

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : m_creator;

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    /// <summary>A piece holding a chest can be removed only once the chest is empty; a ship not while anyone is aboard.</summary>
    public bool CanBeRemoved()
    {
        var ship = GetComponentInChildren<Ship>();
        if (ship != null && ship.HasPlayerOnboard()) return false;
        var box = GetComponentInChildren<Container>();
        return box == null || box.CanBeRemoved();
    }

    /// <summary>Spawns the recoverable resources of a player-built piece where it stands.</summary>
    public void DropResources()
    {
        if (!IsPlacedByPlayer()) return;
        foreach (var r in m_resources)
        {
            if (r.m_resItem == null || !r.m_recover) continue;
            int left = r.m_amount;
            int max = Math.Max(1, r.m_resItem.m_itemData.m_shared.m_maxStackSize);
            while (left > 0)
            {
                var go = Instantiate(r.m_resItem.gameObject, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                var drop = go.GetComponent<ItemDrop>();
                drop.m_itemData.m_dropPrefab = r.m_resItem.gameObject;
                drop.SetStack(Math.Min(left, max));
                left -= drop.m_itemData.m_stack;
            }
        }
    }

    /// <summary>Adds the piece's snap points (children named "_snappoint").</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        foreach (Transform t in transform)
            if (t.name == "_snappoint") points.Add(t);
    }

    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        foreach (var p in s_allPieces)
        {
            if (p == null || (p.transform.position - point).magnitude > radius) continue;
            pieces.Add(p);
            p.GetSnapPoints(points);
        }
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
            if (piece != null && (piece.transform.position - p).magnitude <= radius) pieces.Add(piece);
    }

    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHighlight = enabled;
}

/// <summary>The pieces a build tool offers, and the one chosen.</summary>
public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selectedPiece;

    public Piece GetSelectedPiece() =>
        m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count && m_pieces[m_selectedPiece] != null ? m_pieces[m_selectedPiece].GetComponent<Piece>() : null;
}
