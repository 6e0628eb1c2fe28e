/*
 * Binds the production, cooking, fire, wisp, ballista, growth and pyre settings into one config
 * file, registering most entries with the server sync so every client uses the world's values, and
 * builds one ProdStation per production building from the shared common entries. ProdCfg fields
 * stay null until ProductionModule.Init runs Bind, so nothing may read them before that, while
 * Update only forwards to ProdChests.Tick. The Harmony patches here report build menu closing,
 * swap the single Repair call in Player.UpdatePlacement for a loop over nearby damaged pieces, and
 * route inventory left clicks to InvClicks; ProdGrowth turns growth entries into safe multipliers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Meldador.Convenience;

// 모든 생산 시설 빠르게·편하게 — 제련소·용광로·숯 가마·발효통·벌통·수액 채집기·풍차·냉동 가마·서리 주조소·에이트르 정제소.
internal static class ProdCfg
{
    /// <summary>
    /// One settings bundle per production building, each created by Station inside Bind and null
    /// before it.
    /// </summary>
    public static ProdStation Smelter, Furnace, Kiln, Fermenter, Beehive, Sap, Spinning, Windmill, FrigidKiln, FrostFoundry, Eitr;
    public static ConfigEntry<bool> KilnKeepWood;
    /// <summary>
    /// After Bind, KilnStopCoal and WindStopOatFlour are the same entry object as AllStop, so all
    /// three always hold one value.
    /// </summary>
    public static ConfigEntry<int> KilnStopCoal, WindStopOatFlour, AllStop;
    /// <summary>
    /// These three are aliases of AllShow once Bind has run.
    /// </summary>
    public static ConfigEntry<bool> FermenterShow, BeehiveShow, SapShow;
    public static ConfigEntry<bool> AllOn, AllDeposit, AllFuel, AllWard, AllShow;
    public static ConfigEntry<float> AllSpeed;
    public static ConfigEntry<bool> CookOn, CookNoBurn, CookAutoPop;
    public static ConfigEntry<float> CookTimeMult;
    public static ConfigEntry<bool> FireOn, WispOn, WispDay;
    public static ConfigEntry<float> WispInterval, WispChance, PyreInterval, PyreChance;
    public static ConfigEntry<bool> TurretOn, TurretIgnorePlayers, TurretUnlimitedAmmo;
    public static ConfigEntry<float> TurretTurnRate, TurretCooldown, TurretView;
    public static ConfigEntry<bool> GrowOn, PyreOn;
    public static ConfigEntry<float> PlantGrowMult, TameMult, OffspringGrowMult, PregChanceMult, PregDurationMult, EggHatchMult, EggLayMult;

    /// <summary>
    /// Set at the top of Bind; B reads both, so B may only run after that assignment.
    /// </summary>
    static ConfigFile _cfg;
    static ServerSync _sync;
    const string BoxNote = " 기지 안의 공개 상자 중 플레이어가 지은 것만 씀(배·수레 제외).";

    static string S(string s) => Shared.P("Meldador.Convenience", s);

    /// <summary>
    /// Binds an entry with an optional allowed range; when synced is true and a sync object exists
    /// the entry is also registered as a world setting, otherwise it stays local to this config
    /// file.
    /// </summary>
    static ConfigEntry<T> B<T>(string sec, string key, T def, string desc, AcceptableValueBase range = null, bool synced = true)
    {
        var e = _cfg.Bind(sec, key, def, new ConfigDescription(desc, range));
        if (synced && _sync != null) _sync.AddWorld(e);
        return e;
    }
    static AcceptableValueRange<int> I(int a, int b) => new AcceptableValueRange<int>(a, b);
    static AcceptableValueRange<float> F(float a, float b) => new AcceptableValueRange<float>(a, b);

    public static void Bind(ConfigFile cfg, ServerSync sync)
    {
        // Must come before every B call below, because B binds through _cfg and registers with
        // _sync.
        _cfg = cfg; _sync = sync;
        // 생산 시설 — 09번대
        string Common = S("09-00 생산 · 공통");
        AllOn = B(Common, "사용", true, "모든 생산 시설(제련소·용광로·숯 가마·발효통·벌통·수액 채집기·물레·풍차·냉동 가마·서리 주조소·에이트르 정제소)에 이 구역과 시설별 구역을 적용합니다. 끄면 모두 바닐라.");
        AllDeposit = B(Common, "자동 보관", true,
            "만든 물건을 바닥에 떨어뜨리지 않고 주변 상자에 넣습니다(같은 물건이 든 상자 먼저, 가득 차면 떨어뜨림). 발효통은 다 되면, 벌통·수액 채집기는 가득 차거나 꺼낼 때. 서리 주조소 제외." + BoxNote);
        AllFuel = B(Common, "자동 넣기", true,
            "비어 있는 만큼 주변 상자에서 재료와 연료를 꺼내 넣습니다(벌통·수액 채집기 제외). 숯 가마는 '고급 나무·둥근 통나무 안 태움'을 따름." + BoxNote);
        AllWard = B(Common, "와드 검사 무시", true, "자동 넣기·보관에 와드와 상관없이 범위 안 상자를 씁니다. false = 시설이 들어 있지 않은 와드 안의 상자는 안 씀. 벌통·수액 채집기는 항상 와드 검사.");
        // The range makes BepInEx clamp the value, so a stored 500 is read back as 100.
        AllSpeed = B(Common, "생산 속도 배율", 10f, "모든 생산 시설의 속도 배율입니다(10 = 걸리는 시간 1/10, 1 = 바닐라).\n바닐라: 제련소·용광로·물레·냉동 가마 30초, 숯 가마 15초, 풍차 10초, 에이트르 정제소 40초, 서리 주조소 50초, 수액 60초, 꿀 1200초, 발효 2400초.", F(0.1f, 100f));
        AllStop = B(Common, "자동 넣기 중지 기준(묶음)", 2, "숯 가마·풍차: 기지 안 상자에 만든 물건(숯, 보리·귀리가루 각각)이 이만큼의 묶음 이상 있으면 재료를 더 넣지 않습니다. 0 = 계속 넣음.", I(0, 1000));
        // The final false keeps this entry out of the sync, so each player chooses the countdown
        // display for themselves.
        AllShow = B(Common, "남은 시간 표시", false, "발효통·벌통·수액 채집기를 바라보면 다음 생산까지 남은 시간을 보여 줍니다.", null, false);
        // Plain reference copies: the three per-building show flags share AllShow, and changing
        // one changes them all.
        SapShow = BeehiveShow = FermenterShow = AllShow;

        // The arguments are the vanilla cycle in seconds, whether auto deposit applies and whether
        // auto fuel applies; Beehive and Sap get no fuel entry and FrostFoundry no deposit entry,
        // matching the descriptions above.
        Smelter = Station(30f, true, true); Furnace = Station(30f, true, true);
        Kiln = Station(15f, true, true); Fermenter = Station(2400f, true, true);
        Beehive = Station(1200f, true, false); Sap = Station(60f, true, false);
        Spinning = Station(30f, true, true);
        Windmill = Station(10f, true, true);
        FrigidKiln = Station(30f, true, true);
        FrostFoundry = Station(50f, false, true);
        Eitr = Station(40f, true, true);
        KilnStopCoal = WindStopOatFlour = AllStop;

        // Placed in the same common section text as AllOn, so it appears next to the other shared
        // production settings.
        KilnKeepWood = B(S("09-00 생산 · 공통"), "고급 나무·둥근 통나무 안 태움", true, "고급 나무·둥근 통나무(코어 나무)는 숯 가마에 넣지 않습니다(사용 키·자동 넣기 모두). 손에 들고 직접 넣으면 들어갑니다.");

        // 요리대 — 요리 시간·타지 않게·다 익으면 꺼내기
        string Cook = S("09-02 생산 · 요리대");
        CookOn = B(Cook, "사용", true, "요리대·철 요리대·돌 화덕·잿불 요리대에 이 구역을 적용합니다. 끄면 바닐라.");
        CookNoBurn = B(Cook, "타지 않게", true, "다 익은 음식이 시간이 지나도 타지 않습니다.");
        CookAutoPop = B(Cook, "다 익으면 자동으로 꺼내기", true, "다 익은 음식을 요리대에서 꺼내 옆에 떨어뜨립니다(자동 줍기 범위 안이면 바로 주워짐).");
        CookTimeMult = B(Cook, "요리 시간 배율", 1f, "요리에 걸리는 시간 배율입니다. 0.5 = 두 배 빠름, 1 = 바닐라.", F(0.05f, 10f));

        // 불 연료 — 횃불·화로·모닥불·벽난로, 온수 욕조, 돌 화덕, 실드 발생기
        FireOn = B(S("09-00 생산 · 공통"), "무한 연료", true, "횃불·화로·모닥불·벽난로 같은 불, 온수 욕조, 돌 화덕(오븐), 실드 발생기(맞아도)의 연료가 줄지 않습니다. (이 구역 '사용'과 따로)");

        // 위습 소환기 — 09-04 생성 간격·확률·낮
        string Wisp = S("09-04 생산 · 위습 소환기");
        WispOn = B(Wisp, "사용", true, "위습 소환기(위습 등불)에 이 구역을 적용합니다. 끄면 바닐라.");
        WispDay = B(Wisp, "낮에도 생성", false, "낮에도 위습이 생기고, 낮이 되어도 끌려오던 위습이 사라지지 않습니다. false = 바닐라(밤에만).");
        WispInterval = B(Wisp, "생성 간격 배율", 1f, "위습이 생기려고 시도하는 간격 배율입니다(바닐라 10초마다). 0.5 = 두 배 자주, 1 = 바닐라.", F(0.01f, 11f));
        WispChance = B(Wisp, "생성 확률 배율", 2f, "위습이 생길 확률 배율입니다(바닐라 50%). 2 이상 = 시도할 때마다 생김, 1 = 바닐라.", F(0f, 101f));

        // 발리스타 — 09-06 탄약·회전·시야·플레이어 무시
        string Tur = S("09-06 생산 · 발리스타");
        TurretOn = B(Tur, "사용", true, "발리스타에 이 구역을 적용합니다. 끄면 바닐라.");
        TurretIgnorePlayers = B(Tur, "플레이어 무시", true, "발리스타가 플레이어를 노리지 않습니다.");
        TurretUnlimitedAmmo = B(Tur, "탄약 무한", true, "발리스타가 쏴도 탄약이 줄지 않습니다(한 발 이상은 들어 있어야 쏨).");
        TurretTurnRate = B(Tur, "회전 속도 배율", 1f, "발리스타가 도는 속도 배율입니다. 1 = 바닐라.", F(0.01f, 11f));
        TurretCooldown = B(Tur, "공격 간격 배율", 1f, "발리스타의 공격 간격 배율입니다. 0.5 = 두 배 빠르게, 1 = 바닐라.", F(0.01f, 11f));
        TurretView = B(Tur, "시야 거리 배율", 1f, "발리스타가 적을 보는 거리 배율입니다. 1 = 바닐라.", F(0.01f, 11f));

        // 작물·가축 — 09-07. 영원한 장작더미는 09-05 생산
        string Gro = S("09-07 생산 · 작물·가축");
        GrowOn = B(Gro, "사용", true, "끄면 이 구역 전부 바닐라입니다. (새로 불러오는 작물·동물부터)");
        // Toggling growth changes whether hens use EggLayMult, so the egg-laying patch is
        // reapplied right away instead of waiting for new creatures.
        GrowOn.SettingChanged += (_, __) => Patch_Procreation_Awake_EggLay.Reapply();   // 닭(09-07 임신 기간 ↔ EggLayMult) 전환
        PlantGrowMult     = B(Gro, "작물 성장 속도 배율", 10f, "심은 작물·묘목이 자라는 속도 배율입니다(이미 심은 것에도 바로 적용). 10 = 자라는 시간 1/10, 1 = 바닐라.", F(0.1f, 100f));
        TameMult          = B(Gro, "길들이기 속도 배율", 10f,  "먹이를 먹은 동물이 길들여지는 속도 배율입니다. 1 = 바닐라.", F(0.1f, 100f));
        OffspringGrowMult = B(Gro, "새끼 성장 속도 배율", 10f,  "길들인 동물의 새끼가 다 자라는 속도 배율입니다. 1 = 바닐라.", F(0.1f, 100f));
        EggHatchMult      = B(Gro, "알 부화 속도 배율", 10f,   "따뜻한 곳(불 근처·지붕 아래)에 둔 알이 부화하는 속도 배율입니다. 1 = 바닐라.", F(0.1f, 100f));
        EggLayMult        = B(Gro, "닭 알 낳기 속도 배율", 10f, "길들인 닭이 알을 낳는 속도 배율입니다(닭은 '임신 기간 배율' 대신 이 값, 확률은 '임신 확률 배율'). 1 = 바닐라.", F(0.1f, 100f));
        // Changing the lay speed also triggers Reapply, like the GrowOn toggle above.
        EggLayMult.SettingChanged += (_, __) => Patch_Procreation_Awake_EggLay.Reapply();
        PregChanceMult    = B(Gro, "임신 확률 배율", 1f,       "길들인 동물(닭의 알 낳기 포함)이 번식에 성공할 확률 배율입니다(최대 100%). 1 = 바닐라.", F(0.1f, 100f));
        PregDurationMult  = B(Gro, "임신 기간 배율", 0.1f,    "임신한 뒤 새끼를 낳기까지 걸리는 시간 배율입니다. 0.1 = 10배 빠르게, 1 = 바닐라.", F(0.01f, 10f));

        // 영원한 장작더미 — 09-05
        string Pyre = S("09-05 생산 · 영원한 장작더미");
        PyreOn       = B(Pyre, "사용", true, "끄면 이 구역 전부 바닐라입니다.");
        PyreInterval = B(Pyre, "생성 간격 배율", 1f, "영원한 장작더미가 불씨를 끌어오려고 시도하는 간격 배율입니다(바닐라 10초마다 50%, 최대 3개). 0.5 = 두 배 자주, 1 = 바닐라.", F(0.05f, 1f));
        PyreChance   = B(Pyre, "생성 확률 배율", 2f,  "영원한 장작더미가 한 번 시도할 때 불씨가 생길 확률 배율입니다(바닐라 50%). 2 = 항상, 1 = 바닐라, 0 = 안 생김.", F(0f, 2f));
    }

    /// <summary>
    /// Every station shares AllOn as its switch; with fuel false both AutoFuel and IgnoreWard are
    /// null, so the ward option only exists where auto fuel does, and with dep false AutoDeposit is
    /// null.
    /// </summary>
    static ProdStation Station(float vanillaSec, bool dep, bool fuel)
    {
        return new ProdStation
        {
            Enabled = AllOn,
            Speed = new ProdSpeed(vanillaSec),
            AutoDeposit = dep ? AllDeposit : null, AutoFuel = fuel ? AllFuel : null,
            IgnoreWard = fuel ? AllWard : null,
        };
    }

    /// <summary>
    /// Clamps negatives to zero and rounds up to whole seconds before splitting into minutes and
    /// seconds: 61.2 becomes 62 and gives "1분 2초", 45 gives "45초", and -3 gives "0초".
    /// </summary>
    public static string FormatTime(double sec)
    {
        if (sec < 0) sec = 0;
        int s = (int)Math.Ceiling(sec);
        int m = s / 60;
        int r = s % 60;
        return m > 0 ? $"{m}분 {r}초" : $"{r}초";
    }
}

/// <summary>
/// Thin entry point: Init binds all settings, and Update forwards each call to ProdChests.Tick.
/// </summary>
internal static class ProductionModule
{
    public static void Init(ConfigFile config, ServerSync sync)
    {
        ProdCfg.Bind(config, sync);
    }

    public static void Update()
    {
        ProdChests.Tick();
    }
}

[HarmonyPatch(typeof(BuildUi), "Close")]
internal static class P_PieceClickGuard_BuildUiClose
{
    /// <summary>
    /// Records whether the menu was active before Close runs, since Close itself changes that
    /// state.
    /// </summary>
    static void Prefix(BuildUi __instance, out bool __state)
        => __state = __instance != null && __instance.gameObject.activeSelf;   // 닫히기 전에 열려 있었다
    /// <summary>
    /// Only a menu that was actually open reports closing, so calling Close on a hidden menu
    /// notifies nothing.
    /// </summary>
    static void Postfix(bool __state) { if (__state) PieceClickGuard.OnMenuClosed(); }
}

// 범위 수리: 바라보는 조각 주변의 손상된 조각에도 같은 수리를 건다.
[HarmonyPatch(typeof(Player), "UpdatePlacement")]
internal static class Patch_Player_UpdatePlacement_AreaRepair
{
    /// <summary>
    /// Looked up by exact parameter types; the Transpiler matches call instructions against this
    /// same MethodInfo.
    /// </summary>
    static readonly System.Reflection.MethodInfo M_repair =
        AccessTools.Method(typeof(Player), "Repair", new[] { typeof(ItemDrop.ItemData), typeof(Piece) });
    /// <summary>
    /// The fast delegate may be null, in which case CallRepair falls back to reflection through
    /// M_repair.
    /// </summary>
    static readonly Action<Player, ItemDrop.ItemData, Piece> Repair = Fast.Method<Action<Player, ItemDrop.ItemData, Piece>>(M_repair);
    /// <summary>
    /// Getter and setter for the private hovered piece field, used to point each Repair call at a
    /// different piece.
    /// </summary>
    static readonly Func<Player, Piece> GetHovering = Fast.Getter<Player, Piece>(AccessTools.Field(typeof(Player), "m_hoveringPiece"));
    static readonly Action<Player, Piece> SetHovering = Fast.Setter<Player, Piece>(AccessTools.Field(typeof(Player), "m_hoveringPiece"));
    /// <summary>
    /// Shared scratch list, cleared before filling and again in finally so no pieces stay
    /// referenced between calls.
    /// </summary>
    static readonly List<Piece> _near = new List<Piece>();

    static void CallRepair(Player player, ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        if (Repair != null) Repair(player, toolItem, repairPiece);
        else M_repair.Invoke(player, new object[] { toolItem, repairPiece });
    }

    // UpdatePlacement 가 부르는 Repair(toolItem, m_hoveringPiece)의 대체. 범위 수리를 끄거나 기본 반경이 0 이면 그대로 한 번 부른다.
    public static void RepairNearby(Player player, ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        // Only the local player with building enabled and a positive radius gets area repair;
        // everyone else gets exactly the vanilla single call.
        if (!PlayerModule.BuildOn.Value || PlayerModule.AreaRepairRadius.Value <= 0f || player != Player.m_localPlayer)
        {
            CallRepair(player, toolItem, repairPiece);
            return;
        }
        // Centres the search on the looked-at piece, or on the player when nothing is hovered.
        Piece hovered = player.GetHoveringPiece();
        Vector3 center = hovered != null ? hovered.transform.position : player.transform.position;
        float radius = PlayerModule.AreaRepairRadius.Value;
        _near.Clear();
        Piece.GetAllPiecesInRadius(center, radius, _near);
        // Walks backwards so RemoveAt does not shift unvisited entries; pieces that are null, lack
        // WearNTear, or are at full health are dropped.
        for (int i = _near.Count - 1; i >= 0; i--)
        {
            WearNTear w = _near[i] != null ? _near[i].GetComponent<WearNTear>() : null;
            if (w == null || w.GetHealthPercentage() >= 1f) _near.RemoveAt(i);
        }
        if (_near.Count == 0)                 // 손상된 주변 조각이 없으면 평소대로
        {
            CallRepair(player, toolItem, repairPiece);
            return;
        }
        // Resets the shared counter and effect flag and marks the batch active; finally always
        // clears Active even if a repair throws.
        AreaRepairState.Count = 0;
        AreaRepairState.EffectPlayed = false;
        AreaRepairState.Active = true;
        // Saved so the player's real hover target is restored after the loop retargets it.
        Piece saved = GetHovering(player);
        try
        {
            foreach (Piece p in _near)
            {
                // 스태미너가 다 떨어졌거나 내구도가 없으면 나머지도 바로 실패하니 즉시 끝낸다.
                bool noStamina = !player.HaveStamina(toolItem.m_shared.m_attack.m_attackStamina);
                bool noDurability = toolItem.m_shared.m_useDurability && toolItem.m_durability <= 0f;
                if (noStamina || noDurability) break;
                // Each pass retargets the hover field to the next damaged piece, while the
                // original repairPiece argument is passed through unchanged.
                SetHovering(player, p);
                CallRepair(player, toolItem, repairPiece);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("범위 수리: " + e.Message); }
        finally
        {
            SetHovering(player, saved);
            AreaRepairState.Active = false;
            _near.Clear();
        }
    }

    // UpdatePlacement 의 "Repair(toolItem, m_hoveringPiece)" 호출을 RepairNearby 호출로 바꾼다.
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // The replacement is static with parameters (Player, ItemData, Piece), the same stack
        // order as the instance call, so only the opcode and operand need changing.
        var repl = AccessTools.Method(typeof(Patch_Player_UpdatePlacement_AreaRepair), nameof(RepairNearby));
        int n = 0;
        foreach (var ci in instructions)
        {
            if (ci.Calls(M_repair)) { ci.opcode = System.Reflection.Emit.OpCodes.Call; ci.operand = repl; n++; }
            yield return ci;
        }
        // With no match the original method runs unchanged and area repair simply never triggers.
        if (n == 0) Plugin.Log.LogWarning("범위 수리: Player.UpdatePlacement 에서 Repair 호출을 찾지 못했습니다.");
    }
}

[HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
internal static class P_InvClicks_LeftDown
{
    /// <summary>
    /// Priority 600 is above Harmony's normal 400, so this prefix runs before prefixes of default
    /// priority.
    /// </summary>
    [HarmonyPriority(600)]
    static bool Prefix(InventoryGrid __instance, object[] __args)
    {
        try
        {
            // Returning true lets the vanilla click run; that happens for missing arguments, touch
            // input, the feature being off, or any exception.
            Component comp = __args == null || __args.Length == 0 ? null : __args[0] as Component;
            if (comp == null || ZInput.IsTouchActive() || !InvClicks.On) return true;
            Vector2i pos = InvClicks.ButtonPos(__instance, comp.gameObject);
            // Skips the original handler only when InvClicks reports it handled the click.
            return !InvClicks.LeftDown(__instance, pos);
        }
        catch (Exception e) { Plugin.Log.LogWarning("인벤토리 조작(좌클릭): " + e.Message); return true; }
    }
}

internal static class ProdGrowth
{
    /// <summary>
    /// Any Procreation with a no-partner offspring prefab counts, not only hens.
    /// </summary>
    public static bool IsEggLayer(Procreation p)   // 닭(Hen) 처럼 짝 없이 알을 낳는 개체
        => p != null && p.m_noPartnerOffspring != null;
    /// <summary>
    /// Returns 1 when the entry is null, when GrowOn is off, or when the value is 0.01 or less, so
    /// 10 gives 10 but 0.005 gives 1; a GrowOn not yet bound is treated as on.
    /// </summary>
    public static float Mult(ConfigEntry<float> e)
    {
        if (e == null || (ProdCfg.GrowOn != null && !ProdCfg.GrowOn.Value)) return 1f;
        float v = e.Value;
        return v > 0.01f ? v : 1f;
    }
}
