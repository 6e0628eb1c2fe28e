/*
 * Spreads a local player's pickaxe hit on a multi-piece rock to other live pieces near the hit
 * point, and batches the mesh and support work that follows. AreaMining binds the synced settings
 * and decides, per prefab name, whether a rock is left to vanilla. The Damage prefix gathers the
 * target pieces, scales the hit and sends RPC_Damage to each one, spreading part of them over
 * later frames. The RPC_SetAreaHealth prefix hands health updates to MineBatch. MineBatch writes
 * them at once and runs UpdateMesh and CheckSupport from one coroutine per frame, with Flushing
 * marking those calls so their own health updates go to vanilla.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Meldador.Storage;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;
using Object = UnityEngine.Object;

namespace Meldador.Farm.Mining;

/// <summary>
/// 범위 채광 설정과 제외 판정. 곡괭이로 여러 조각으로 된 바위를 치면 반경 안의 다른 조각에도 피해를 나눠 보냅니다.
/// </summary>
internal static class AreaMining
{
    /// <summary>
    /// Whole feature switch. It also gates MineBatch through MineBatch.On, so turning it off sends
    /// health updates back to vanilla.
    /// </summary>
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<float> Radius;
    public static ConfigEntry<float> SplitMultiplier;
    public static ConfigEntry<bool> SkipFossil;
    public static ConfigEntry<bool> FewerEffects;
    public static ConfigEntry<string> Exclude;

    // ── 프리팹 이름별 제외 판정 캐시(제외 목록·석화된 뼈) ──
    private static readonly Dictionary<string, bool> _excluded = new Dictionary<string, bool>();
    /// <summary>
    /// Prefix list parsed from Exclude. Null means it is rebuilt on the next IsExcluded call.
    /// </summary>
    private static string[] _list;

    public static void Init(ConfigFile config, ServerSync sync)
    {
        Enabled = config.Bind(Shared.P("Meldador.Farm", "17. 범위 채광"), "사용", true,
            "곡괭이로 여러 조각으로 된 큰 바위(광맥 포함)를 치면 주변 조각까지 같이 캡니다(부서질 때의 계산은 한 프레임에 모아 가볍게).");
        Radius = config.Bind(Shared.P("Meldador.Farm", "17. 범위 채광"), "반경(m)", 3f,
            new ConfigDescription("같이 캐지는 범위입니다. 곡괭이 스킬과 상관없이 모두 같습니다.", new AcceptableValueRange<float>(0.5f, 20f)));
        SplitMultiplier = config.Bind(Shared.P("Meldador.Farm", "17. 범위 채광"), "분산 피해 배율", 2f,
            new ConfigDescription("때린 피해 × 이 배율을 맞은 조각 수만큼 나눠 가집니다(조각이 많을수록 약해짐). 0 = 나누지 않고 조각마다 피해 전부.", new AcceptableValueRange<float>(0f, 10f)));
        SkipFossil = config.Bind(Shared.P("Meldador.Farm", "17. 범위 채광"), "석화된 뼈 제외", true,
            "미스트랜드의 석화된 뼈(거인의 갈비뼈·두개골)는 범위로 캐지 않고 바닐라처럼 맞은 조각만 캡니다.");
        Exclude = config.Bind(Shared.P("Meldador.Farm", "17. 범위 채광"), "제외할 바위", string.Empty,
            "범위로 캐지 않을 바위의 프리팹 이름(앞부분, 쉼표로 구분). 예: MineRock_Copper");
        FewerEffects = config.Bind(Shared.P("Meldador.Farm", "17. 범위 채광"), "효과 줄이기", true,
            "여러 조각이 한꺼번에 맞거나 부서질 때 돌가루·소리 효과를 바위마다 한 프레임에 한 번만 냅니다(가벼움). false = 바닐라처럼 조각마다. (이 컴퓨터에만 적용)");

        // 효과 줄이기는 로컬 설정이라 동기화하지 않음
        sync.Add(Enabled, Radius, SplitMultiplier, SkipFossil, Exclude);
        // A changed fossil setting can flip earlier verdicts, so every cached verdict is dropped.
        // The parsed prefix list stays valid.
        SkipFossil.SettingChanged += (a, b) => _excluded.Clear();
        // A changed list makes both the cached verdicts and the parsed prefixes stale.
        Exclude.SettingChanged += (a, b) => { _excluded.Clear(); _list = null; };
    }

    /// <summary>
    /// Lower-cases the name and looks for a fixed set of substrings. Null or empty gives false.
    /// </summary>
    private static bool LooksFossil(string name)
    {
        if (string.IsNullOrEmpty(name)) { return false; }
        name = name.ToLowerInvariant();
        return name.Contains("petrif") || name.Contains("fossil") || name.Contains("석화")
            || name.Contains("giant_rib") || name.Contains("giant_skull") || name.Contains("giantrib") || name.Contains("giantskull");
    }

    /// <summary>토큰을 표시 이름으로 바꿔 확인합니다.</summary>
    private static string Shown(string token)
    {
        if (string.IsNullOrEmpty(token)) { return null; }
        // A localization failure counts as no name, so the fossil check simply gets nothing from
        // this source.
        try { return ContainerAccess.Localize(token); }
        catch { return null; }
    }

    /// <summary>이 바위는 범위로 캐지 않습니다(제외·석화).</summary>
    public static bool IsExcluded(MineRock5 rock)
    {
        // Verdicts are cached by prefab name, so every instance of a prefab shares the result of
        // the first check.
        string prefab = Utils.GetPrefabName(rock.gameObject);
        if (_excluded.TryGetValue(prefab, out bool cached)) { return cached; }
        bool skip = false;
        if (_list == null)
        {
            List<string> entries = new List<string>();
            string raw = Exclude.Value ?? string.Empty;
            // Entries are split on commas or semicolons and trimmed. Blank entries are dropped, so
            // an empty setting excludes nothing.
            foreach (string part in raw.Split(new[] { ',', ';' }))
            {
                if (part.Trim().Length > 0) { entries.Add(part.Trim()); }
            }
            _list = entries.ToArray();
        }
        foreach (string entry in _list)
        {
            // Prefix match that ignores case. The entry MineRock_Copper also matches a prefab
            // named MineRock_Copper_frac.
            if (prefab.StartsWith(entry, System.StringComparison.OrdinalIgnoreCase)) { skip = true; break; }
        }
        if (!skip && SkipFossil.Value)
        {
            // The fossil test looks at the prefab name, the raw name token and its localized text.
            // If none match, it checks each drop's object name and shared item name.
            if (LooksFossil(prefab) || LooksFossil(rock.m_name) || LooksFossil(Shown(rock.m_name)))
            {
                skip = true;
            }
            else if (rock.m_dropItems != null && rock.m_dropItems.m_drops != null)
            {
                foreach (DropTable.DropData d in rock.m_dropItems.m_drops)
                {
                    if (d.m_item == null) { continue; }
                    ItemDrop itemDrop = d.m_item.GetComponent<ItemDrop>();
                    if (LooksFossil(d.m_item.name)
                        || (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null && LooksFossil(itemDrop.m_itemData.m_shared.m_name)))
                    {
                        skip = true; break;
                    }
                }
            }
        }
        // Both outcomes are stored, so a rock that is not excluded isn't examined again either.
        _excluded[prefab] = skip;
        return skip;
    }
}

/// <summary>
/// 로컬 플레이어의 곡괭이 타격을 반경 안의 다른 조각에도 나눠 보냅니다.
/// 맞은 조각과 가까운 두 조각은 즉시, 나머지는 코루틴으로 프레임마다 나눠 RPC_Damage를 보냅니다.
/// </summary>
[HarmonyPatch(typeof(MineRock5), "Damage")]
internal static class AreaMining_Damage
{
    /// <summary>
    /// Private MineRock5 members reached through reflection. If any lookup comes back null, the
    /// prefix falls back to vanilla.
    /// </summary>
    private static readonly System.Reflection.FieldInfo F_nview = HarmonyLib.AccessTools.Field(typeof(MineRock5), "m_nview");
    private static readonly System.Reflection.FieldInfo F_areas = HarmonyLib.AccessTools.Field(typeof(MineRock5), "m_hitAreas");
    private static readonly System.Reflection.MethodInfo M_index = HarmonyLib.AccessTools.Method(typeof(MineRock5), "GetAreaIndex");
    private static readonly System.Type T_area = HarmonyLib.AccessTools.Inner(typeof(MineRock5), "HitArea");
    private static readonly System.Reflection.FieldInfo F_health = T_area == null ? null : HarmonyLib.AccessTools.Field(T_area, "m_health");
    private static readonly System.Reflection.FieldInfo F_collider = T_area == null ? null : HarmonyLib.AccessTools.Field(T_area, "m_collider");

    /// <summary>
    /// Scratch lists shared by every call and cleared before each use. Index 0 of _targets always
    /// holds the piece that was hit.
    /// </summary>
    private static readonly List<int> _targets = new List<int>();
    private static readonly List<KeyValuePair<float, int>> _dist = new List<KeyValuePair<float, int>>();

    // 남은 대상은 프레임마다 3개씩 보냅니다. 바위가 사라지거나 오류가 나면 멈춥니다.
    private static System.Collections.IEnumerator Later(ZNetView nview, HitData hit, int[] rest)
    {
        // The validity check runs before every send, so a rock that is gone stops the rest.
        // Because i % 3 == 0 yields first, even the first three wait one frame: seven indices go
        // out as 3, 3 and 1 over the next three frames.
        for (int i = 0; i < rest.Length; i++)
        {
            if (i % 3 == 0) { yield return null; }
            if (nview == null || !nview.IsValid()) { yield break; }
            int idx = rest[i];
            // Any exception from the RPC ends the coroutine quietly.
            try { nview.InvokeRPC("RPC_Damage", new object[] { hit, idx }); }
            catch { yield break; }
        }
    }

    private static bool Prefix(MineRock5 __instance, HitData hit)
    {
        try
        {
            // Only pickaxe hits that carry a collider are spread. Anything else runs vanilla
            // Damage.
            if (hit == null || hit.m_skill != Skills.SkillType.Pickaxes || hit.m_hitCollider == null) { return true; }
            Player me = Player.m_localPlayer;
            // Only hits made by the local player are spread, so each client spreads its own
            // swings.
            if (me == null || hit.GetAttacker() != me || !AreaMining.Enabled.Value) { return true; }
            if (AreaMining.IsExcluded(__instance)) { return true; }

            ZNetView nv = F_nview.GetValue(__instance) as ZNetView;
            System.Collections.IList areas = F_areas.GetValue(__instance) as System.Collections.IList;
            // If the view, the piece list or any reflected member is missing, vanilla handles the
            // hit.
            if (nv == null || !nv.IsValid() || areas == null || M_index == null || F_health == null || F_collider == null) { return true; }

            // GetAreaIndex maps the hit collider to its piece. A negative index means the collider
            // is not one of this rock's pieces.
            int primary = (int)M_index.Invoke(__instance, new object[] { hit.m_hitCollider });
            if (primary < 0) { return true; }

            // 반경 안에 있는 살아 있는 다른 조각을 대상으로 모음
            float radius = AreaMining.Radius.Value;
            _targets.Clear();
            _targets.Add(primary);
            for (int i = 0; i < areas.Count; i++)
            {
                if (i == primary) { continue; }
                object area = areas[i];
                if (area == null) { continue; }
                float hp = (float)F_health.GetValue(area);
                // Pieces already at zero health or below are skipped.
                if (hp <= 0f) { continue; }
                Collider c = F_collider.GetValue(area) as Collider;
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) { continue; }
                // 콜라이더 경계에서 타격 지점에 가장 가까운 점까지의 거리
                if (Vector3.Distance(c.ClosestPointOnBounds(hit.m_point), hit.m_point) <= radius)
                {
                    // ClosestPointOnBounds uses the collider's axis-aligned box. A piece therefore
                    // counts when its box comes within the radius of the hit point, not of the
                    // primary piece.
                    _targets.Add(i);
                }
            }
            // With no neighbour in range, vanilla handles the single-piece hit unchanged.
            if (_targets.Count <= 1) { return true; }

            // 피해 분산 + 순서별(타격 지점에 가까운 조각부터) 전달
            HitData spreadHit = hit;
            if (AreaMining.SplitMultiplier.Value > 0f)
            {
                spreadHit = hit.Clone();  // 원래 HitData를 바꾸지 않도록 복제
                // Each target gets damage × multiplier ÷ target count. A 60-point hit with
                // multiplier 2 and 4 targets sends 60 × 2 ÷ 4 = 30 to each piece, 120 in total.
                // With multiplier 0, the original hit goes to each piece at full strength.
                spreadHit.m_damage.Modify(AreaMining.SplitMultiplier.Value / _targets.Count);
            }
            Vector3 pt = hit.m_point;
            _dist.Clear();
            // Starts at 1 so the primary piece stays out of the sort; it is always sent first.
            for (int i = 1; i < _targets.Count; i++)
            {
                Collider c = F_collider.GetValue(areas[_targets[i]]) as Collider;
                // 타격 지점과의 거리 제곱
                _dist.Add(new KeyValuePair<float, int>(c != null ? (c.ClosestPointOnBounds(pt) - pt).sqrMagnitude : 0f, _targets[i]));
            }
            // Sorted by ascending squared distance, so the nearest neighbours come first. A piece
            // with no collider sorts as distance 0.
            _dist.Sort((x, y) => x.Key.CompareTo(y.Key));

            // 맞은 조각과 가장 가까운 두 조각은 즉시, 나머지는 코루틴으로 나눠 보냄
            nv.InvokeRPC("RPC_Damage", new object[] { spreadHit, primary });
            // Up to two neighbours are sent in this frame along with the primary piece; the rest
            // go to the coroutine.
            int nowCount = Mathf.Min(2, _dist.Count);
            for (int i = 0; i < nowCount; i++)
            {
                if (!nv.IsValid()) { break; }
                nv.InvokeRPC("RPC_Damage", new object[] { spreadHit, _dist[i].Value });
            }
            if (_dist.Count > nowCount && nv.IsValid())
            {
                // rest is a fresh array, so the coroutine keeps its own indices while _dist is
                // reused by later hits.
                int[] rest = new int[_dist.Count - nowCount];
                for (int i = nowCount; i < _dist.Count; i++) { rest[i - nowCount] = _dist[i].Value; }
                if (Plugin.Instance != null) { Plugin.Instance.StartCoroutine(Later(nv, spreadHit, rest)); }
                else
                {
                    // 플러그인 인스턴스가 없으면 같은 순서·같은 인자를 즉시 보냅니다.
                    foreach (int idx in rest)
                    {
                        if (!nv.IsValid()) { break; }
                        nv.InvokeRPC("RPC_Damage", new object[] { spreadHit, idx });
                    }
                }
            }
            return false;  // 바닐라 RPC는 실행하지 않음 → spreadHit로 이미 전송됨
        }
        catch (System.Exception e)
        {
            // Any exception is logged and returns true, so vanilla Damage runs.
            Plugin.Log.LogWarning("범위 채광 오류(바닐라로 처리): " + e.Message);
            return true;
        }
    }
}

/// <summary>
/// 조각 체력 갱신을 즉시 반영하고, 메시 갱신은 MineBatch로 모아 프레임당 한 번만 실행합니다.
/// </summary>
[HarmonyPatch(typeof(MineRock5), "RPC_SetAreaHealth")]
internal static class MineBatch_SetAreaHealth
{
    private static bool Prefix(MineRock5 __instance, int index, float health)
    {
        // While a batch pass is running, or batching is off, the update goes straight to vanilla.
        if (MineBatch.Flushing || !MineBatch.On) { return true; }
        // SetAreaHealth returns true when it applied the update, which skips vanilla. A false
        // result or an exception lets vanilla run.
        try { return !MineBatch.SetAreaHealth(__instance, index, health); }
        catch { return true; }  // 오류가 나면 바닐라로 처리
    }
}

/// <summary>즉시 로컬 상태 갱신 + 메시·지탱의 프레임당 1회 배치 호출(코루틴) 공용 유틸리티.</summary>
internal static class MineBatch
{
    private static readonly System.Reflection.MethodInfo M_updateMesh = HarmonyLib.AccessTools.Method(typeof(MineRock5), "UpdateMesh");
    private static readonly System.Reflection.MethodInfo M_checkSupport = HarmonyLib.AccessTools.Method(typeof(MineRock5), "CheckSupport");
    private static readonly System.Reflection.FieldInfo F_areas = HarmonyLib.AccessTools.Field(typeof(MineRock5), "m_hitAreas");
    private static readonly System.Type T_area = HarmonyLib.AccessTools.Inner(typeof(MineRock5), "HitArea");
    private static readonly System.Reflection.FieldInfo F_health = T_area == null ? null : HarmonyLib.AccessTools.Field(T_area, "m_health");
    private static readonly System.Reflection.FieldInfo F_collider = T_area == null ? null : HarmonyLib.AccessTools.Field(T_area, "m_collider");

    /// <summary>
    /// Rocks waiting for UpdateMesh or CheckSupport. Sets ensure a rock hit many times in one frame
    /// is processed once per pass.
    /// </summary>
    private static readonly HashSet<MineRock5> _mesh = new HashSet<MineRock5>();
    private static readonly HashSet<MineRock5> _support = new HashSet<MineRock5>();
    /// <summary>
    /// Each set is copied here and cleared before invoking. Calls that queue rocks again then add
    /// to the emptied set instead of the one being iterated.
    /// </summary>
    private static readonly List<MineRock5> _batch = new List<MineRock5>();
    /// <summary>
    /// _running is true while a Flush coroutine is alive. _lastPassFrame records the frame it
    /// started or last passed.
    /// </summary>
    private static bool _running;
    private static int _lastPassFrame;

    /// <summary>리플렉션 대상을 모두 찾았는지 여부입니다.</summary>
    public static bool Ready => M_updateMesh != null && M_checkSupport != null && F_areas != null && F_health != null && F_collider != null;
    /// <summary>
    /// Batching needs every reflected member, the feature enabled, and an active plugin object to
    /// run the coroutine on.
    /// </summary>
    public static bool On => Ready && AreaMining.Enabled.Value && Plugin.Instance != null && Plugin.Instance.isActiveAndEnabled;
    /// <summary>
    /// True only during a batch pass, so RPC_SetAreaHealth calls made then are left to vanilla.
    /// </summary>
    public static bool Flushing;

    public static bool SetAreaHealth(MineRock5 rock, int index, float health)
    {
        System.Collections.IList areas = F_areas.GetValue(rock) as System.Collections.IList;
        // An out-of-range index or a missing piece returns false so vanilla handles it.
        if (areas == null || index < 0 || index >= areas.Count) { return false; }
        object area = areas[index];
        if (area == null) { return false; }
        // 로컬 상태를 즉시 반영합니다
        F_health.SetValue(area, health);
        if (health <= 0f)
        {
            Collider c = F_collider.GetValue(area) as Collider;
            // The broken piece's collider object is switched off at once. Later radius searches in
            // the Damage prefix, which require activeInHierarchy, then skip it without waiting for
            // the mesh pass.
            if (c != null && c.gameObject.activeSelf) { c.gameObject.SetActive(false); }  // 부서진 조각의 콜라이더 비활성화
        }
        _mesh.Add(rock);
        Run();
        return true;
    }

    public static void DeferSupport(MineRock5 rock)
    {
        _support.Add(rock);
        Run();
    }

    private static void Run()
    {
        // A new Flush starts when none is running. It also starts when the last recorded pass is
        // more than 5 frames old, even though _running is still set.
        if (!_running || Time.frameCount - _lastPassFrame > 5) { _running = true; _lastPassFrame = Time.frameCount; Plugin.Instance.StartCoroutine(Flush()); }
    }

    private static System.Collections.IEnumerator Flush()
    {
        try
        {
            // 처리 중에 새로 들어온 것도 모두 비울 때까지 반복합니다.
            while (_mesh.Count > 0 || _support.Count > 0)
            {
                // Waiting one frame first lets all the health updates of this frame collect before
                // the pass.
                yield return null;
                // Refreshing the frame here keeps Run from starting a second coroutine while this
                // one is still working.
                _lastPassFrame = Time.frameCount;
                Flushing = true;
                try
                {
                    // Within a pass, support checks run before mesh updates.
                    if (_support.Count > 0)
                    {
                        _batch.Clear(); _batch.AddRange(_support); _support.Clear();
                        foreach (MineRock5 r in _batch)
                        {
                            if (r == null) { continue; }
                            // Per-rock exceptions are logged and skipped, so one failing rock
                            // doesn't stop the rest of the batch.
                            try { M_checkSupport.Invoke(r, null); } catch (System.Exception e) { Plugin.Log.LogWarning("범위 채광: 지탱 검사 실패 " + e.Message); }
                        }
                    }
                    if (_mesh.Count > 0)
                    {
                        _batch.Clear(); _batch.AddRange(_mesh); _mesh.Clear();
                        foreach (MineRock5 r in _batch)
                        {
                            if (r == null) { continue; }
                            try { M_updateMesh.Invoke(r, null); } catch (System.Exception e) { Plugin.Log.LogWarning("범위 채광: 모양 갱신 실패 " + e.Message); }
                        }
                    }
                }
                finally { Flushing = false; }
            }
        }
        finally { _running = false; }
    }
}
