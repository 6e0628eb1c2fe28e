/*
 * Marks crafting requirement slots whose material the player has not yet learned. The
 * SetupRequirement postfix reads the player's private m_knownMaterial set through a getter from
 * Fast.Getter, creates the marker once per slot by cloning the res_amount label, and shows or
 * hides it. The HideRequirement postfix hides the marker whenever the game hides the slot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Meldador.Storage
{
    [HarmonyPatch(typeof(InventoryGui), "HideRequirement")]
    internal static class P_Requirement_Unknown_Hide
    {
        private static void Postfix(Transform elementRoot)
        {
            try
            {
                Transform t = elementRoot != null ? elementRoot.Find("Meldador_unknown") : null;
                if (t != null && t.gameObject.activeSelf)
                {
                    t.gameObject.SetActive(false);
                }
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    internal static class P_Requirement_Unknown
    {
        private const string Child = "Meldador_unknown";
        private static readonly FieldInfo F_known = AccessTools.Field(typeof(Player), "m_knownMaterial");
        private static readonly Func<Player, HashSet<string>> G_known = Fast.Getter<Player, HashSet<string>>(F_known);

        private static void Postfix(Transform elementRoot, Piece.Requirement req, Player player)
        {
            try
            {
                if (elementRoot == null)
                {
                    return;
                }
                Transform mark = elementRoot.Find(Child);
                bool unknown = false;
                // A slot counts as unknown only when it is active and the known set exists and
                // lacks the resource's m_shared.m_name. Any missing piece leaves it known and
                // hides the marker.
                if (req != null && req.m_resItem != null && player != null && elementRoot.gameObject.activeSelf && G_known != null)
                {
                    HashSet<string> known = G_known(player);
                    unknown = known != null && !known.Contains(req.m_resItem.m_itemData.m_shared.m_name);
                }
                if (!unknown)
                {
                    if (mark != null && mark.gameObject.activeSelf)
                    {
                        mark.gameObject.SetActive(false);
                    }
                    return;
                }
                // The marker is created once per slot and then reused. Without a res_amount child,
                // no marker appears.
                if (mark == null)
                {
                    Transform amount = elementRoot.Find("res_amount");
                    if (amount == null)
                    {
                        return;
                    }
                    GameObject go = UnityEngine.Object.Instantiate(amount.gameObject, elementRoot);
                    go.name = Child;
                    mark = go.transform;
                    RectTransform src = amount as RectTransform;
                    RectTransform dst = mark as RectTransform;
                    if (src != null && dst != null)
                    {
                        // Shifted up by 0.8 of the amount label's height, with a floor of 10: a
                        // 20-unit label moves the marker up 16, and a 6-unit one moves it up 8.
                        float h = Mathf.Max(10f, src.rect.height);
                        dst.anchoredPosition = src.anchoredPosition + new Vector2(0f, h * 0.8f);
                    }
                    TMP_Text label = go.GetComponent<TMP_Text>();
                    if (label != null)
                    {
                        // Auto-sizing is turned off so the 70% size holds, with a floor of 9: size
                        // 20 becomes 14 and size 12 becomes 9.
                        label.enableAutoSizing = false;
                        label.fontSize = Mathf.Max(9f, label.fontSize * 0.7f);
                        label.color = new Color32(255, 170, 90, 255);
                        label.raycastTarget = false;
                    }
                }
                TMP_Text text = mark.GetComponent<TMP_Text>();
                // Text and active state are only set when they differ from the current ones.
                if (text != null && text.text != "미습득")
                {
                    text.text = "미습득";
                }
                if (!mark.gameObject.activeSelf)
                {
                    mark.gameObject.SetActive(true);
                }
            }
            catch
            {
            }
        }
    }
}
