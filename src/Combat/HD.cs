using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Meldador.Combat
{
    /// <summary>
    /// Meldador Combat: 몬스터의 높이 낙하 피해 + 비행 착지 유예.
    /// </summary>
    static class HD
    {
        /// <summary>
        /// Seconds a recorded jump height stays usable, measured from JumpRecordedAt.
        /// </summary>
        public const float JumpRecordExpiry = 0.5f;

        public static Character SuppressVanilla;
        public static bool OurHit;

        public class State
        {
            public float?  JumpStartY;                              // 점프[스페이스]로 올라간 시점의 높이(null = 기록 없음)
            public float   JumpRecordedAt;                          // 언제 기록했나(기록은 한 번 뛸 때만 유효 — JumpRecordExpiry)
            public float   FlyingGraceUntil;                        // 비행 착지 후 낙하 피해를 면제하는 시각
            public bool    WasAirborne;                             // 직전 프레임에 공중에 떠 있었나(착지 판정용)
            public string  Name;                                    // 오브젝트 이름 캐시
            public string[] ExemptFor;                              // Exempt가 이 내용 기준으로 계산된 값인지
            public bool    Exempt;                                  // 낙하 피해 면제 여부
        }

        /// <summary>
        /// Entries are weakly keyed, so a character's State goes away with the character and needs
        /// no explicit removal.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, State> _table = new ConditionalWeakTable<Character, State>();

        /// <summary>
        /// One shared factory, so Get builds a State only the first time a character is seen.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, State>.CreateValueCallback NewState = _ => new State();

        public static State Get(Character c) { return _table.GetValue(c, NewState); }

        /// <summary>
        /// Unlike Get, this never creates an entry.
        /// </summary>
        public static bool TryGet(Character c, out State s) { return _table.TryGetValue(c, out s); }

        // 착지 판정·높이 읽기: 게터를 컴파일한 것. 실제 동작은 바닐라 필드 그대로다.
        public static readonly FieldInfo F_groundContact = AccessTools.Field(typeof(Character), "m_groundContact");
        public static readonly FieldInfo F_maxAirAltitude = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
        public static readonly FieldInfo F_contactPoint = AccessTools.Field(typeof(Character), "m_groundContactPoint");
        public static readonly FieldInfo F_contactNormal = AccessTools.Field(typeof(Character), "m_groundContactNormal");
        /// <summary>
        /// A null accessor means compiling failed; the wrappers below then fall back to plain
        /// reflection.
        /// </summary>
        private static readonly Func<Character, bool> G_groundContact = Fast.Getter<Character, bool>(F_groundContact);
        private static readonly Func<Character, float> G_maxAirAltitude = Fast.Getter<Character, float>(F_maxAirAltitude);
        private static readonly Action<Character, float> S_maxAirAltitude = Fast.Setter<Character, float>(F_maxAirAltitude);

        public static bool GroundContact(Character c) { return G_groundContact != null ? G_groundContact(c) : (bool)F_groundContact.GetValue(c); }

        public static float MaxAirAltitude(Character c) { return G_maxAirAltitude != null ? G_maxAirAltitude(c) : (float)F_maxAirAltitude.GetValue(c); }

        public static void SetMaxAirAltitude(Character c, float v) { if (S_maxAirAltitude != null) S_maxAirAltitude(c, v); else F_maxAirAltitude.SetValue(c, v); }

        /// <summary>낙하 피해를 적용할 캐릭터인지. 플레이어 적용이 꺼져 있으면 플레이어는 제외된다.</summary>
        public static bool Active(Character c)
        {
            if (!Plugin.HD_Enabled.Value || c == null) return false;
            return !c.IsPlayer() || Plugin.HD_ApplyToPlayer.Value;
        }

        /// <summary>프리팹 이름이 면제 목록의 접두어로 시작하는지.</summary>
        public static bool IsExempt(string goName)
        {
            // Unity appends "(Clone)" to spawned objects, so "Blob(Clone)" still matches the
            // prefix "Blob". Matching ignores case, and an empty list exempts nothing.
            string name = goName.EndsWith("(Clone)") ? goName.Substring(0, goName.Length - "(Clone)".Length) : goName;
            foreach (string p in Plugin.HD_ExemptList) if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>캐릭터의 낙하 피해 면제 여부 — 답은 상태에 적어 두고, 면제 목록이 바뀔 때만 다시 계산한다.</summary>
        public static bool IsExempt(Character c, State s)
        {
            string[] list = Plugin.HD_ExemptList;
            // The name is read once and kept, so a later rename of the object is not seen.
            if (s.Name == null) s.Name = c.gameObject.name;
            // ParseExemptPrefixes always assigns a new array, so comparing references is enough to
            // tell that the list changed. Every cached answer is then recomputed on its next use.
            if (!ReferenceEquals(s.ExemptFor, list)) {
                s.Exempt = IsExempt(s.Name);
                s.ExemptFor = list;
            }
            return s.Exempt;
        }
    }

    /// <summary>착지 직후 잠깐은 낙하 피해를 면제한다.</summary>
    [HarmonyPatch(typeof(Character), "Land")]
    static class HD_LandPatch
    {
        static void Postfix(Character __instance)
        {
            // Each landing pushes the deadline to now plus HD_FlyingGrace (3 s). It only does so
            // when the option and its exception section are both on.
            if (Plugin.HD_Except(Plugin.HD_IgnoreFlyingLandings) && HD.Active(__instance))
                HD.Get(__instance).FlyingGraceUntil = Time.time + Plugin.HD_FlyingGrace;
        }
    }
}
