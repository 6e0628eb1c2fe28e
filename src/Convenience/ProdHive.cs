using System;
using UnityEngine;

namespace Meldador.Convenience
{
// Output to chests for stations that store their product as levels, such as beehives.
internal static class ProdHive
{
    // Moves stored levels one at a time into the output chests in range. Stops at the first
    // level no chest takes anything of; the part of a level that does not fit is dropped
    // at dropPos.
    public static int DepositLevels(MonoBehaviour station, int level, GameObject prefab,
        ItemDrop.ItemData data, float range, Action<int> addLevel, Vector3 dropPos)
    {
        // Nothing moves when there are no levels, no prefab or no chest in range, and 0 is
        // returned.
        if (level <= 0 || prefab == null) return 0;
        var chests = ProdChests.Find(station.transform.position, range, true);
        if (chests.Count == 0) return 0;
        int moved = 0;
        for (int i = 0; i < level; i++) {
            int per = 1;
            try {
                // The item count per level comes from ScaleDrops with a floor of 1. Any failure
                // falls back to 1.
                if (Game.instance != null) per = Mathf.Max(1, Game.instance.ScaleDrops(data, 1));
            }
            catch { per = 1; }
            int stored = ProdChests.Deposit(chests, prefab, per, false);
            // When no chest takes anything, this level and all later ones stay in the station.
            if (stored <= 0) break;
            if (stored < per) ProdChests.Drop(prefab, dropPos, per - stored, false);
            // A level is removed only after its items were stored or dropped, so each level pays
            // out once.
            addLevel(-1);
            moved++;
        }
        return moved;
    }
}
}
