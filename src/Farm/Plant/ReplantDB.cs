using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Meldador.Farm.Plant
{
    /// <summary>
    /// 심기 — 수확 후 재배치(Replant)용 식물 정보. 다 자란 채집물의 프리팹 이름으로 등록된다.
    /// </summary>
    internal sealed class ReplantDB
    {
        public static readonly Dictionary<string, ReplantDB> Registry =
            new Dictionary<string, ReplantDB>();

        public string PlantName { get; private set; }
        public Pickable Pickable { get; private set; }

        public ReplantDB(GameObject plantPrefab)
        {
            PlantName = plantPrefab.name;
            // Uses only the first grown prefab. This throws if the prefab has no Plant component
            // or m_grownPrefabs is empty.
            Pickable = plantPrefab.GetComponent<global::Plant>()
                .m_grownPrefabs[0].GetComponent<Pickable>();
            // Harvesting looks the entry up by the picked pickable's prefab name. A later plant
            // growing into the same pickable replaces the earlier entry.
            Registry[Pickable.gameObject.name] = this;
        }
    }
}
