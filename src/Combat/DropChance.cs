/*
 * Binds the monster drop-chance settings: a toggle that defaults to on, and a multiplier that
 * defaults to 5 and is limited to 0.1–1000. Both are registered through sync.AddWorld.
 */
using BepInEx.Configuration;

namespace Meldador.Combat;

internal static class DropChance
{
    public static ConfigEntry<float> Mult;

    public static ConfigEntry<bool> DropOn;

    /// <summary>
    /// Reads true until Init has bound DropOn, so callers that run earlier treat the feature as on.
    /// </summary>
    public static bool On
    {
        get
        {
            if (DropOn != null)
            {
                return DropOn.Value;
            }
            return true;
        }
    }

    public static void Init(ConfigFile config, ServerSync sync)
    {
        string text = "Meldador.Combat";
        ConfigFile configFile = config;
        string group = Shared.P(text, "10. 몬스터 드롭 확률");
        DropOn = configFile.Bind<bool>(group, "사용", true, "끄면 이 구역 전부 바닐라입니다.");
        Mult = config.Bind(Shared.P(text, "10. 몬스터 드롭 확률"), "몬스터 드롭 확률 배율", 5f, new ConfigDescription("몬스터가 확률로 떨어뜨리는 아이템(트로피 포함)의 확률 배율입니다(최대 100%). 1 = 바닐라, 1000 = 바닐라 몬스터 드롭 전부 100%. (항상 서버 값)", new AcceptableValueRange<float>(0.1f, 1000f)));
        sync.AddWorld(DropOn, Mult);
    }
}
