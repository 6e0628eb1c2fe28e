using HarmonyLib;

namespace Meldador.Combat {
    // 막기 도중 처음 불린 BlockDamage 에서 막기 전 총 데미지를 기록한다.
    [HarmonyPatch(typeof(HitData), "BlockDamage")]
    static class Patch_HitData_BlockDamage_Difficulty {
        static void Prefix(HitData __instance) {
            // Only the first BlockDamage within one block records _preBlock. Later calls in the
            // same block see _blockCalled and keep it.
            if (Patch_Humanoid_BlockAttack_Difficulty._inBlock && !Patch_Humanoid_BlockAttack_Difficulty._blockCalled) {
                Patch_Humanoid_BlockAttack_Difficulty._blockCalled = true;
                Patch_Humanoid_BlockAttack_Difficulty._preBlock = __instance.GetTotalDamage();
            }
        }
    }
}
