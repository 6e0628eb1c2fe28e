using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Meldador.Storage
{
    /// <summary>
    /// 바닐라 인벤토리의 칸 잠금: Alt+좌클릭으로 잠그고 푼 칸(SlotLocks)에 자물쇠 표시를 그린다.
    /// </summary>
    internal static class VanillaInventoryLock
    {
        public static readonly MethodInfo M_buttonPos = AccessTools.Method(typeof(InventoryGrid), "GetButtonPos",
            new Type[] { typeof(GameObject) });
        static readonly FieldInfo F_elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        const string IconName = "LanremexLock";
        static readonly Color IconColor = new Color(1f, 0.75f, 0.2f, 0.45f);

        // What each grid was last drawn for: the SlotLocks version and its first cell, which
        // changes when the grid rebuilds its cells.
        static readonly Dictionary<InventoryGrid, (int version, object first)> _drawn = new Dictionary<InventoryGrid, (int, object)>();

        public static bool AltHeld() => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

        public static bool IsPlayerGrid(InventoryGrid grid)
        {
            var p = Player.m_localPlayer;
            return grid != null && p != null && grid.GetInventory() == p.GetInventory();
        }

        public static void UpdateIcons(InventoryGrid grid)
        {
            var elements = F_elements.GetValue(grid) as System.Collections.IList;
            if (elements == null || elements.Count == 0) return;
            // Reading the count first makes SlotLocks load the character's set (and bump Version)
            // before the stamp is compared.
            SlotLocks.Count();
            if (_drawn.TryGetValue(grid, out var d) && d.version == SlotLocks.Version && d.first == elements[0]) return;
            _drawn[grid] = (SlotLocks.Version, elements[0]);
            foreach (var o in elements)
            {
                var el = o as Component;
                if (el == null) continue;
                var pos = (Vector2i)M_buttonPos.Invoke(grid, new object[] { el.gameObject });
                bool locked = pos.x >= 0 && SlotLocks.IsLocked(pos.x, pos.y);
                Transform icon = el.transform.Find(IconName);
                if (icon == null)
                {
                    if (!locked) continue;
                    var go = new GameObject(IconName, typeof(RectTransform));
                    go.transform.SetParent(el.transform, false);
                    var img = go.AddComponent<Image>();
                    img.color = IconColor;
                    img.raycastTarget = false;
                    icon = go.transform;
                }
                if (icon.gameObject.activeSelf != locked) icon.gameObject.SetActive(locked);
            }
        }
    }
}
