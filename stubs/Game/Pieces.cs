// Stand-in for the game's smaller piece parts: item stands, wear and tear, tomb stones, area circles.
using System;
using UnityEngine;

/// <summary>A stand that shows one attached item; a boss trophy on it grants its guardian power.</summary>
public partial class ItemStand : MonoBehaviour
{
    public static readonly int s_itemKey = "item".GetStableHashCode();

    public ZNetView m_nview;
    public StatusEffect m_guardianPower;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public bool HaveAttachment() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString(s_itemKey, "") != "";

    /// <summary>Hangs one of the item on the stand (the name goes into the ZDO) and takes it from the user.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || item == null || !m_nview.IsOwner()) return false;
        m_nview.GetZDO().Set(s_itemKey, item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
        user.GetInventory().RemoveItem(item, 1);
        return true;
    }
}

/// <summary>The health of a built piece; when removed or broken it tells its parts (a chest drops its contents).</summary>
public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public float m_damage;
    public Action m_onDestroyed;

    public float GetHealthPercentage() => Mathf.Clamp01(1f - m_damage / m_health);

    public bool Repair()
    {
        if (m_damage <= 0f) return false;
        m_damage = 0f;
        return true;
    }

    public void Remove()
    {
        m_onDestroyed?.Invoke();
        Destroy(gameObject);
    }
}

public partial class TombStone : MonoBehaviour
{
}

/// <summary>The ring drawn on the ground around a station's area.</summary>
public partial class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

/// <summary>Something a player can use by pressing the use key on it; true when the press was used.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt) => false;
}
