using BepInEx.Configuration;

namespace Meldador.Combat
{
    /// <summary>
    /// Meldador Combat: 패링 후 월드 난이도 배율 제외.
    /// 패링(타이밍 막기) 성공 판정을 월드 전투 난이도와 무관하게 바닐라 기준으로 계산한다.
    /// </summary>
    static class ParryDifficulty
    {
        public static ConfigEntry<bool> Enabled;   // 사용
        public static ConfigEntry<bool> AlsoBlock; // 일반 막기에도 적용

        /// <summary>
        /// This class only holds the two switches. sync.Add registers them so their values are
        /// synced to players.
        /// </summary>
        public static void Init(ConfigFile config, ServerSync sync)
        {
            string p = Shared.P("Meldador.Combat", "패링");
            Enabled = config.Bind(p, "사용", true,
                "패링에 성공하면 월드 전투 난이도(어려움·매우 어려움)로 올라간 공격력을 빼고 막기를 계산합니다(바닐라 난이도에서 패링되는 공격은 어려움에서도 패링됨). 끄면 바닐라.");
            AlsoBlock = config.Bind(p, "일반 막기에도 적용", true,
                "타이밍이 아닌 일반 막기에도 난이도 배율을 빼고 계산합니다.");
            sync.Add(Enabled, AlsoBlock);
        }
    }
}
