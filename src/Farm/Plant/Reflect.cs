using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Farm.Plant
{
    /// <summary>
    /// 타입·이름으로 비공개 멤버를 찾아 위임(delegate)으로 한 번 연결해 두고 반복 호출하는 바인딩 계층.
    /// 연결에 실패한 멤버는 null로 남고, 각 호출부가 null이면 기본값을 돌려준다.
    /// </summary>
    internal static class Reflect
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// 메서드를 찾아 타입이 정확히 T인 위임으로 감싼다. 호출 때마다 Invoke()를 타지 않음.
        /// 메서드가 없거나 서명이 맞지 않으면 null — 호출부는 null 검사.
        ///
        /// T는 Func&lt;...&gt; 또는 Action&lt;...&gt;. 첫 인자는 인스턴스, Func는 마지막이 반환형, 나머지가 인자형.
        /// </summary>
        private static T Del<T>(Type t, string name) where T : class
        {
            try
            {
                Type[] args = typeof(T).GetGenericArguments();
                // Only the type name separates Func`N from Action`N. A Func's last generic
                // argument is the return type, so it is not a parameter.
                bool isFunc = typeof(T).Name.StartsWith("Func");
                // The first generic argument is the instance, so it is not a parameter either.
                // Func<Humanoid, ItemData> gives 2-1-1 = 0 parameters; Func<Player, bool, int>
                // gives 3-1-1 = 1.
                int paramCount = args.Length - 1 - (isFunc ? 1 : 0);
                Type[] paramTypes = new Type[Math.Max(0, paramCount)];
                for (int i = 0; i < paramTypes.Length; i++) paramTypes[i] = args[i + 1];

                MethodInfo m = AccessTools.Method(t, name, paramTypes);
                if (m == null)
                {
                    // 게임 쪽 이름이 바뀌었는지 로그 파일에서 바로 확인하려고 경고로 남긴다.
                    if (Plugin.Log != null)
                        Plugin.Log.LogWarning("[심기] 메서드를 찾지 못함: " + t.Name + "." + name);
                    return null;
                }
                // This is an open-instance delegate, with the target passed as the first argument.
                // A signature mismatch throws here and is caught below, so the result is null.
                return Delegate.CreateDelegate(typeof(T), m) as T;
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogWarning("[심기] 연결 실패 " + t.Name + "." + name + ": " + e.Message);
                return null;
            }
        }

        // ───── 설치·배치 상태(Player) ─────
        public static readonly FieldInfo F_placementStatus = AccessTools.Field(typeof(Player), "m_placementStatus");
        public static readonly FieldInfo F_noPlacementCost = AccessTools.Field(typeof(Player), "m_noPlacementCost");
        public static readonly FieldInfo F_altPlace = AccessTools.Field(typeof(Player), "m_altPlace");
        /// <summary>
        /// These are bound once, during type initialization. A failed lookup stays null for the
        /// whole session.
        /// </summary>
        private static readonly Action<Player> _setupPlacementGhost = Del<Action<Player>>(typeof(Player), "SetupPlacementGhost");
        private static readonly Func<Humanoid, ItemDrop.ItemData> _getRightItem = Del<Func<Humanoid, ItemDrop.ItemData>>(typeof(Humanoid), "GetRightItem");
        private static readonly Func<global::Plant, bool> _haveRoof = Del<Func<global::Plant, bool>>(typeof(global::Plant), "HaveRoof");
        private static readonly Func<Beehive, int> _getHoneyLevel = Del<Func<Beehive, int>>(typeof(Beehive), "GetHoneyLevel");

        private static object _validStatus;

        /// <summary>설치 비용 없음(m_noPlacementCost). 연결 실패 시 false.</summary>
        public static bool NoPlacementCost(Player p)
        {
            return p != null && G_noPlacementCost != null && G_noPlacementCost(p);
        }

        /// <summary>대체 배치(m_altPlace). 연결 실패 시 false.</summary>
        public static bool AltPlace(Player p)
        {
            return p != null && G_altPlace != null && G_altPlace(p);
        }

        /// <summary>설치 상태(m_placementStatus)를 열거 값 0(유효)으로 되돌린다.</summary>
        public static void SetPlacementStatusValid(Player p)
        {
            if (p == null || F_placementStatus == null) return;
            // The field's enum type is known only through reflection, so the boxed zero is built
            // once and reused.
            if (_validStatus == null) _validStatus = Enum.ToObject(F_placementStatus.FieldType, 0);
            F_placementStatus.SetValue(p, _validStatus);
        }

        /// <summary>설치 유령(placement ghost) 갱신.</summary>
        public static void SetupPlacementGhost(Player p)
        {
            if (p != null && _setupPlacementGhost != null) _setupPlacementGhost(p);
        }

        /// <summary>오른손 장비. 연결 실패 시 null.</summary>
        public static ItemDrop.ItemData GetRightItem(Humanoid h)
        {
            return h != null && _getRightItem != null ? _getRightItem(h) : null;
        }

        /// <summary>지붕 아래. 연결 실패 시 false.</summary>
        public static bool HaveRoof(global::Plant p)
        {
            return _haveRoof != null && _haveRoof(p);
        }

        /// <summary>꿀 단계. 연결 실패 시 0.</summary>
        public static int GetHoneyLevel(Beehive b)
        {
            return _getHoneyLevel != null ? _getHoneyLevel(b) : 0;
        }

        /// <summary>
        /// 가장 가까운 부착 위치·회전을 구하고, 그 결과를 m_attachPos/Rot/Normal 필드에도 기록한다.
        /// </summary>
        private static readonly FieldInfo F_attachPos = AccessTools.Field(typeof(global::Plant), "m_attachPos");
        private static readonly FieldInfo F_attachRot = AccessTools.Field(typeof(global::Plant), "m_attachRot");
        private static readonly FieldInfo F_attachNormal = AccessTools.Field(typeof(global::Plant), "m_attachNormal");
        public static bool GetClosestAttachPosRot(global::Plant p)
        {
            // The out values are written back even when ok is false. If one SetValue throws, the
            // fields after it are skipped.
            bool ok = p.GetClosestAttachPosRot(out Vector3 pos, out Quaternion rot, out Vector3 normal);
            try
            {
                if (F_attachPos != null) F_attachPos.SetValue(p, pos);
                if (F_attachRot != null) F_attachRot.SetValue(p, rot);
                if (F_attachNormal != null) F_attachNormal.SetValue(p, normal);
            }
            catch { }
            return ok;
        }

        // ───── ZInput (KeyCode 표시 문자열) ─────
        private static readonly MethodInfo M_keyCodeToPath = AccessTools.Method(typeof(ZInput), "KeyCodeToPath", new[] { typeof(KeyCode), typeof(bool) });
        private static readonly MethodInfo M_mapKeyFromPath = AccessTools.Method(typeof(ZInput), "MapKeyFromPath", new[] { typeof(string) });
        /// <summary>입력 경로(path) 문자열. 실패 시 null.</summary>
        public static string KeyCodeToPath(KeyCode k)
        {
            // The second argument is always passed as false.
            try { return M_keyCodeToPath == null ? null : M_keyCodeToPath.Invoke(null, new object[] { k, false }) as string; }
            catch { return null; }
        }

        /// <summary>경로 문자열 → 표시 문자열(MapKeyFromPath). 실패 시 null.</summary>
        public static string MapKeyFromPath(string path)
        {
            // This is an instance method, so it returns null until ZInput.instance exists.
            try { return M_mapKeyFromPath == null || ZInput.instance == null ? null : M_mapKeyFromPath.Invoke(ZInput.instance, new object[] { path }) as string; }
            catch { return null; }
        }

        // ───── ZInput.s_keyLocalizationMap (비공개 Dictionary) ─────
        // 맵이 없거나 키가 없으면 false.
        private static readonly FieldInfo F_keyLocalizationMap = AccessTools.Field(typeof(ZInput), "s_keyLocalizationMap");
        public static bool TryKeyLocalization(string key, out string value)
        {
            value = null;
            try
            {
                var map = F_keyLocalizationMap == null ? null : F_keyLocalizationMap.GetValue(null) as System.Collections.Generic.Dictionary<string, string>;
                // When the map or key is missing, value stays null.
                return map != null && key != null && map.TryGetValue(key, out value);
            }
            catch { return false; }
        }

        // ───── Localization(Localization.instance.Localize) ─────
        // 타입과 멤버는 처음 쓸 때 한 번만 찾는다.
        //  · Localize(string) : 키를 현재 언어 문자열로 치환.
        //  · Localize(Transform) : 자식 텍스트를 일괄 치환.
        private static bool _locInit;
        private static PropertyInfo _locInstanceProp;
        private static MethodInfo _locString;
        private static MethodInfo _locTransform;

        /// <summary>Localization.instance(싱글턴). 연결 실패·아직 없으면 null.</summary>
        private static object LocInstance()
        {
            if (!_locInit)
            {
                // The flag is set before the lookup, so a failed lookup is never retried. The
                // instance property is still read on every call, so a singleton created later is
                // found.
                _locInit = true;
                try
                {
                    // The assembly-qualified name is tried first. Otherwise the loaded assemblies
                    // are searched by type name.
                    Type t = Type.GetType("Localization, assembly_guiutils") ?? AccessTools.TypeByName("Localization");
                    if (t != null)
                    {
                        _locInstanceProp = t.GetProperty("instance", BindingFlags.Public | BindingFlags.Static);
                        _locString = t.GetMethod("Localize", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
                        _locTransform = t.GetMethod("Localize", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(Transform) }, null);
                    }
                }
                catch (Exception e)
                {
                    if (Plugin.Log != null)
                        Plugin.Log.LogWarning("[심기] Localization 연결 실패: " + e.Message);
                }
            }
            try { return _locInstanceProp == null ? null : _locInstanceProp.GetValue(null, null); } catch { return null; }
        }

        // ───── Localization.Localize 캐시 ─────
        // Localize(string) 결과를 캐시한다. Transform 오버로드는 부수효과가 있어 캐시하지 않는다.
        // 캐시 무효화 조건(하나라도 맞으면 전부 비움):
        //   ① Localization 인스턴스가 바뀜
        //   ② 캐시가 _locCacheCap 초과
        //   ③ 만료(TTL), 또는 시각이 거꾸로 감
        private const int _locCacheCap = 512;
        private const float _locCacheTtl = 30f;
        private static object _locCacheFor;        // 캐시를 만들 때 쓴 인스턴스
        private static float _locCacheUntil;       // 캐시 만료 시각
        private static readonly Dictionary<string, string> _locCache = new Dictionary<string, string>();

        /// <summary>문자열을 현재 언어로 치환(Localize(string)). 실패 시 원본 반환. (캐시)</summary>
        public static string Localize(string s)
        {
            // Null becomes an empty string, so callers never get null back.
            if (string.IsNullOrEmpty(s)) return s ?? string.Empty;
            object inst = LocInstance();
            if (inst == null || _locString == null) return s; // 번역 불가 → 원문 유지

            // 인스턴스가 바뀌었으면(언어 변경) 캐시를 비운다 — 이전 언어 문구가 남아 있으면 안 된다. 캐시가 너무 커져도 비움.
            if (inst != _locCacheFor || _locCache.Count > _locCacheCap || Time.time > _locCacheUntil || Time.time < _locCacheUntil - _locCacheTtl * 2)
            {
                _locCache.Clear();
                _locCacheFor = inst;
                _locCacheUntil = Time.time + _locCacheTtl;   // 30초 만료
            }

            string cached;
            if (_locCache.TryGetValue(s, out cached)) return cached;
            string v;
            // A failed call or a non-string result caches the original text. It is not retried
            // until the next clear.
            try { v = _locString.Invoke(inst, new object[] { s }) as string ?? s; } catch { v = s; }
            _locCache[s] = v;
            return v;
        }

        /// <summary>자식 텍스트를 일괄 치환(Localize(Transform)).</summary>
        public static void Localize(Transform t)
        {
            object inst = LocInstance();
            if (inst == null || _locTransform == null || t == null) return;
            try { _locTransform.Invoke(inst, new object[] { t }); } catch { }
        }

        // ───── Piece.SetCreator — 이 플러그인이 짓는 조각물에 생성자를 붙인다 ─────
        private static bool _creatorInit;
        private static MethodInfo _setCreator;
        private static PropertyInfo _distPlatform, _localUser, _platformUserId;
        public static void SetCreator(Piece piece, long playerId)
        {
            if (piece == null) return;
            try
            {
                if (!_creatorInit)
                {
                    // The flag is set before the search, so a missing method or platform type is
                    // never looked up again.
                    _creatorInit = true;
                    // 이름 검색으로 찾고, 없으면 조용히 건너뛴다(생성자 없이 둠).
                    foreach (var m in typeof(Piece).GetMethods(All))
                    {
                        if (m.Name != "SetCreator") continue;
                        var ps = m.GetParameters();
                        // 2인자 오버로드를 고른다.
                        if (ps.Length != 2) continue;
                        // The first two-parameter overload wins. Its parameter types are not
                        // checked, and a mismatch throws on Invoke and is swallowed.
                        _setCreator = m;
                        break;
                    }
                    Type dp = AccessTools.TypeByName("Splatform.PlatformManager");
                    if (dp != null) _distPlatform = dp.GetProperty("DistributionPlatform", All);
                }
                if (_setCreator == null || _distPlatform == null) return;

                object dist = _distPlatform.GetValue(null, null);
                if (dist == null) return;
                // The property is cached from the first object's runtime type and reused on later
                // calls.
                if (_localUser == null) _localUser = FindProp(dist.GetType(), "LocalUser");
                object user = _localUser != null ? _localUser.GetValue(dist, null) : null;
                if (user != null)
                {
                    if (_platformUserId == null) _platformUserId = FindProp(user.GetType(), "PlatformUserID");
                    object uid = _platformUserId != null ? _platformUserId.GetValue(user, null) : null;
                    // Without a local user or platform ID, the piece is left without a creator and
                    // no error is raised.
                    if (uid != null) _setCreator.Invoke(piece, new object[] { playerId, uid });
                }
            }
            catch { }
        }

        /// <summary>
        /// 타입에서 프로퍼티를 찾고, 없으면 그 타입이 구현한 인터페이스에서 한 번 더 찾는다.
        /// </summary>
        private static PropertyInfo FindProp(Type t, string name)
        {
            PropertyInfo p = t.GetProperty(name, All);
            if (p != null) return p;
            foreach (Type i in t.GetInterfaces())
            {
                p = i.GetProperty(name, All);
                if (p != null) return p;
            }
            return null;
        }

        public static void InitPhysics() { /* 정적 Physics 사용 — 별도 준비 없음 */ }
        /// <summary>
        /// The runtime type is Collider[], even though it is declared as Component[].
        /// OverlapSphereNonAlloc needs that runtime type, so buffers should come from here.
        /// </summary>
        public static Component[] NewColliderBuffer(int size) { return new Collider[size]; }

        /// <summary>구 안에 겹친 물리 콜라이더.</summary>
        public static Component[] OverlapSphere(Vector3 pos, float radius, int mask)
        {
            // Array covariance lets Collider[] pass as Component[]. A new array is allocated on
            // every call.
            return Physics.OverlapSphere(pos, radius, mask);
        }

        /// <summary>구 안에 겹친 물리 콜라이더를 버퍼에 채운다. 버퍼가 Collider 배열이 아니면 0.</summary>
        public static int OverlapSphereNonAlloc(Vector3 pos, float radius, Component[] buffer, int mask)
        {
            Collider[] arr = buffer as Collider[];
            // The count is capped by the buffer length. Extra hits are dropped without any signal.
            return arr == null ? 0 : Physics.OverlapSphereNonAlloc(pos, radius, arr, mask);
        }

        public static bool CheckCapsule(Vector3 a, Vector3 b, float radius, int mask)
        {
            return Physics.CheckCapsule(a, b, radius, mask);
        }

        /// <summary>
        /// 게임 오브젝트와 자식의 캡슐 콜라이더 반경 중 최댓값(current 이상).
        /// </summary>
        public static float MaxCapsuleRadius(GameObject go, float current)
        {
            if (go == null) return current;
            // This includes the object itself. Inactive children are left out by this overload.
            foreach (CapsuleCollider c in go.GetComponentsInChildren<CapsuleCollider>())
                if (c != null) current = Mathf.Max(current, c.radius);
            return current;
        }

        /// <summary>
        /// Static initializers run in text order. These must stay below F_noPlacementCost and
        /// F_altPlace, or those fields would still be null when read here.
        /// </summary>
        private static readonly Func<Player, bool> G_noPlacementCost = Fast.Getter<Player, bool>(F_noPlacementCost);
        private static readonly Func<Player, bool> G_altPlace = Fast.Getter<Player, bool>(F_altPlace);
    }
}
