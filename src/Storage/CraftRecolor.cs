/*
 * Refreshes only the availability colors of the crafting list instead of letting the game rebuild
 * the whole crafting panel. The Harmony prefix checks the shared flags Forced and LightCaller, the
 * storage window's craft state and that no nearby station is found, and then calls
 * CraftRecolor.Run. If Run handles the list, the original UpdateCraftingPanel is skipped and the
 * window is marked dirty. Run walks the GUI's available-recipe list through RecipePairs, reruns
 * each recipe's requirement check and recolors only the entries whose result changed, writing the
 * new flag back.
 */
using HarmonyLib;
using System.Collections;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Meldador.Storage
{
    [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
    internal static class P_Craft_UpdateCraftingPanel_Light
    {
        /// <summary>
        /// First + 1 makes this prefix run before prefixes at Priority.First. Any exception falls
        /// back to running the original panel update.
        /// </summary>
        [HarmonyPriority(Priority.First + 1)]
        private static bool Prefix(InventoryGui __instance)
        {
            try
            {
                // Forced asks for the full original update, and the light path is taken only while
                // LightCaller is positive.
                if (CraftRecolor.Forced || CraftRecolor.LightCaller <= 0)
                {
                    return true;
                }
                StorageWindow w = Plugin.Window;
                if (w == null || !w.CraftActive || !__instance.InCraftTab())
                {
                    return true;
                }
                Player p = Player.m_localPlayer;
                if (p == null || NearbyCraft.GetStation(p) != null)
                {
                    return true;
                }
                if (!CraftRecolor.Run(__instance))
                {
                    return true;
                }
                w.MarkCraftDirty();
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    internal static class CraftRecolor
    {
        public static bool Forced;
        public static int LightCaller;

        /// <summary>
        /// Read by reflection. When the field is missing, Run returns false and the original update
        /// runs.
        /// </summary>
        private static readonly FieldInfo F_list = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly Color Grey = new Color(0.66f, 0.66f, 0.66f, 1f);
        /// <summary>
        /// Zero alpha makes the icon fully transparent for recipes whose requirements are not met.
        /// </summary>
        private static readonly Color IconOff = new Color(1f, 0f, 1f, 0f);

        /// <summary>
        /// 반환: 정상 처리했으면 true, 원래 갱신을 그대로 타는 게 안전한 경우 false.
        /// </summary>
        public static bool Run(InventoryGui gui)
        {
            Player p = Player.m_localPlayer;
            IList al = F_list != null ? F_list.GetValue(gui) as IList : null;
            if (p == null || al == null)
            {
                return false;
            }
            if (al.Count == 0)
            {
                return false;
            }
            if (!RecipePairs.Init(al))
            {
                return false;
            }
            for (int i = 0; i < al.Count; i++)
            {
                RecipePairs.Read(al, i, out Recipe r, out ItemDrop.ItemData qi, out GameObject go, out bool had);
                if (r == null || go == null)
                {
                    continue;
                }
                // The check targets the next quality. An item entry at quality 2 is checked at
                // level 3, and an entry with no item is checked at level 1.
                int q = qi == null ? 1 : qi.m_quality + 1;
                bool has = p.HaveRequirements(r, false, q, 1);
                // Only entries whose availability flipped are touched. Write stores the new flag
                // so the next pass compares against it.
                if (has != had)
                {
                    Transform icon = go.transform.Find("icon");
                    if (icon != null)
                    {
                        Image img = icon.GetComponent<Image>();
                        if (img != null)
                        {
                            img.color = !has ? IconOff : Color.white;
                        }
                    }
                    Transform name = go.transform.Find("name");
                    if (name != null)
                    {
                        TMP_Text tmp = name.GetComponent<TMP_Text>();
                        if (tmp != null)
                        {
                            tmp.color = !has ? Grey : Color.white;
                        }
                    }
                    RecipePairs.Write(al, i, r, qi, go, has);
                }
            }
            return true;
        }
    }
}
