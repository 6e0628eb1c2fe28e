/*
 * Adjusts consumable potion effects from settings. Resistance potions get a duration in minutes
 * and healing potions a duration in seconds, with their over-time recovery windows cut to fit. The
 * original durations, windows and start effects are stored per effect the first time each is
 * changed, so turning the setting off writes them back. IsResist and IsHeal cache their answer per
 * name hash. The blocking helpers decide whether drinking is refused: an active effect blocks
 * unless it is a resistance effect with half or less of its duration left.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Meldador.Convenience {
    internal static class ResistMead {
        /// <summary>
        /// Original m_ttl per effect, recorded the first time ApplyAll changes it.
        /// </summary>
        private static readonly Dictionary<StatusEffect, float> _orig = new Dictionary<StatusEffect, float>();
        /// <summary>
        /// Cached per name hash, so each effect name is classified only once.
        /// </summary>
        private static readonly Dictionary<int, bool> _isResist = new Dictionary<int, bool>();
        // 상태이상 자체에 시작 이펙트·소리가 없는(m_startEffects 가 비어 있는) 내성 물약에는
        // 다른 내성 물약(없으면 치유 물약)의 이펙트를 빌려 준다(최초 1회 원본을 저장해 두고서).
        private static readonly Dictionary<StatusEffect, EffectList> _origStart = new Dictionary<StatusEffect, EffectList>();
        /// <summary>
        /// An effect counts as resistance when any damage modifier is Resistant, VeryResistant,
        /// SlightlyResistant or Immune. An effect that is not SE_Stats never counts.
        /// </summary>
        internal static bool IsResist(StatusEffect se) {
            if (se == null)
                return false;
            int h = se.NameHash();
            bool r;
            if (_isResist.TryGetValue(h, out r))
                return r;
            r = false;
            SE_Stats st = se as SE_Stats;
            if (st != null && st.m_mods != null) {
                foreach (HitData.DamageModPair mp in st.m_mods) {
                    if (mp.m_modifier == HitData.DamageModifier.Resistant ||
                        mp.m_modifier == HitData.DamageModifier.VeryResistant ||
                        mp.m_modifier == HitData.DamageModifier.SlightlyResistant ||
                        mp.m_modifier == HitData.DamageModifier.Immune) {
                        r = true;
                        break;
                    }
                }
            }
            _isResist[h] = r;
            return r;
        }

        private static readonly Dictionary<int, bool> _isHeal = new Dictionary<int, bool>();

        /// <summary>
        /// Case-insensitive match on either the item object's name or the effect's name.
        /// </summary>
        internal static bool IsLingering(GameObject go, StatusEffect se) {
            return (go != null && go.name.IndexOf("lingering", StringComparison.OrdinalIgnoreCase) >= 0)
                || (se != null && se.name != null && se.name.IndexOf("lingering", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// The x, y and z components hold the original health, stamina and eitr over-time
        /// durations.
        /// </summary>
        private static readonly Dictionary<SE_Stats, Vector3> _origOver = new Dictionary<SE_Stats, Vector3>();

        private static bool On { get { return PlayerModule.FoodOn != null && PlayerModule.FoodOn.Value; } }

        // 물약만 바꾼다: 음식(m_food > 0)과 내성·치유가 아닌 음료는 건드리지 않는다.
        // 기존 지속 시간은 최초 1회만 저장해, 설정을 끄면 원래대로 돌아간다.
        internal static void ApplyAll() {
            try {
                if (ObjectDB.instance == null || ObjectDB.instance.m_items == null)
                    return;
                float rm = PlayerModule.ResistMeadMinutes == null ? 0f : PlayerModule.ResistMeadMinutes.Value;
                float hm = PlayerModule.HealMeadSeconds == null ? 0f : PlayerModule.HealMeadSeconds.Value;
                foreach (GameObject go in ObjectDB.instance.m_items) {
                    ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    ItemDrop.ItemData.SharedData sh = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
                    // Skips anything that is not a consumable, has a food value, or has no consume
                    // effect.
                    if (sh == null || sh.m_itemType != ItemDrop.ItemData.ItemType.Consumable || sh.m_food > 0f || sh.m_consumeStatusEffect == null)
                        continue;
                    StatusEffect se = sh.m_consumeStatusEffect;
                    // 내성 장판은 원래 지속 시간 그대로 둔다.
                    if (IsLingering(go, se)) {
                        // Lingering effects get back any recorded original duration and are not
                        // changed further.
                        float lorig;
                        if (_orig.TryGetValue(se, out lorig))
                            se.m_ttl = lorig;
                        continue;
                    }
                    bool resist = IsResist(se);
                    float want;
                    if (resist)
                        want = rm <= 0f ? 0f : rm * 60f;
                    else if (IsHeal(se))
                        want = hm;
                    else
                        continue;
                    float o;
                    if (!_orig.TryGetValue(se, out o)) {
                        o = se.m_ttl;
                        _orig[se] = o;
                    }
                    // The original duration applies when the module is off or want is 0.
                    se.m_ttl = On && want > 0f ? want : o;
                    // 회복 구간을 지속 시간에 맞춘다. 최초 1회 원본을 저장해 두어 설정을 끄면 원래대로 돌아간다.
                    SE_Stats eff = se as SE_Stats;
                    if (eff != null && IsHeal(se))
                        FitOverTime(eff);
                }
                LendStartEffects();
            }
            catch (Exception e) {
                Plugin.Log.LogWarning("내성 물약 지속 시간 적용 실패: " + e.Message);
            }
        }

        private static bool HasFx(EffectList e) { try { return e != null && e.HasEffects(); } catch { return false; } }

        private static void LendStartEffects() {
            List<StatusEffect> need = new List<StatusEffect>();
            EffectList anyResist = null, anyHeal = null;
            foreach (GameObject go in ObjectDB.instance.m_items) {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData sh = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
                if (sh == null || sh.m_itemType != ItemDrop.ItemData.ItemType.Consumable || sh.m_food > 0f || sh.m_consumeStatusEffect == null)
                    continue;
                StatusEffect se = sh.m_consumeStatusEffect;
                if (IsLingering(go, se))
                    continue;
                EffectList st;
                // If this effect was lent start effects earlier, its saved original is used, so a
                // borrowed list never serves as a donor.
                if (!_origStart.TryGetValue(se, out st))
                    st = se.m_startEffects;
                if (IsResist(se)) {
                    if (!need.Contains(se))
                        need.Add(se);
                    if (anyResist == null && HasFx(st))
                        anyResist = st;
                }
                else if (anyHeal == null && IsHeal(se) && HasFx(st))
                    anyHeal = st;
            }
            // If no resistance potion has its own start effects, the first healing potion's list
            // is lent instead.
            if (anyResist == null)
                anyResist = anyHeal;
            foreach (StatusEffect se in need) {
                EffectList orig;
                bool had = _origStart.TryGetValue(se, out orig);
                if (!had)
                    orig = se.m_startEffects;
                // Only effects whose original list is empty are touched.
                if (!HasFx(orig)) {
                    if (On && anyResist != null) {
                        // The original is saved and logged only on the first lend.
                        if (!had) {
                            _origStart[se] = orig;
                            Plugin.Log.LogInfo("내성 물약: " + se.name + " 에 시작 이펙트·소리가 없어 다른 내성 물약의 것을 씁니다.");
                        }
                        se.m_startEffects = anyResist;
                    }
                    else if (had) {
                        se.m_startEffects = orig;
                        _origStart.Remove(se);
                    }
                }
            }
        }

        internal static bool IsHeal(StatusEffect se) {
            if (se == null)
                return false;
            int h = se.NameHash();
            bool r;
            if (_isHeal.TryGetValue(h, out r))
                return r;
            SE_Stats st = se as SE_Stats;
            // Healing means any positive up-front or over-time amount of health, stamina or eitr
            // on an SE_Stats effect.
            r = st != null && (st.m_healthUpFront > 0f || st.m_healthOverTime > 0f || st.m_staminaUpFront > 0f || st.m_staminaOverTime > 0f || st.m_eitrUpFront > 0f || st.m_eitrOverTime > 0f);
            _isHeal[h] = r;
            return r;
        }

        // 회복 구간(체력·스태미나·에이트르)이 지속 시간을 넘지 않게 줄인다.
        // 최초 1회 원본을 저장해 둬 설정을 끄면 원래대로 돌아간다.
        private static void FitOverTime(SE_Stats st) {
            Vector3 o;
            if (!_origOver.TryGetValue(st, out o)) {
                o = new Vector3(st.m_healthOverTimeDuration, st.m_staminaOverTimeDuration, st.m_eitrOverTimeDuration);
                _origOver[st] = o;
            }
            // Always computed from the saved originals. For example, with ttl 6 a 10 s window
            // becomes 6 and a 4 s window stays 4, and a later larger ttl lets windows grow back.
            float ttl = st.m_ttl;
            st.m_healthOverTimeDuration = o.x > ttl ? ttl : o.x;
            st.m_staminaOverTimeDuration = o.y > ttl ? ttl : o.y;
            st.m_eitrOverTimeDuration = o.z > ttl ? ttl : o.z;
        }

        // 내성 버프는 남은 지속이 절반 이하일 때 다시 마실 수 있다.
        internal static bool Redrinkable(StatusEffect se) {
            if (!On || se == null || se.m_ttl <= 0f || !IsResist(se))
                return false;
            // For example, a 300 s effect becomes drinkable again once 150 s or less remain.
            return se.GetRemaningTime() <= se.m_ttl * 0.5f;
        }

        /// <summary>
        /// Each thread has its own value. HaveCategoryBlocking compares it with 1 for a lingering
        /// effect and 0 otherwise, and a negative value means every match blocks.
        /// </summary>
        [ThreadStatic] internal static int DrinkingLingering;

        // 같은 효과가 있고 다시 마실 수 없으면(Redrinkable 아님) 막는다.
        internal static bool HaveBlocking(SEMan sem, int hash) {
            // Only an active effect with the same hash can block.
            StatusEffect se = sem.GetStatusEffect(hash);
            return se != null && !Redrinkable(se);
        }

        // 같은 category 의 효과 중 막는 것이 있으면 마시지 못하게 한다.
        internal static bool HaveCategoryBlocking(SEMan sem, string cat) {
            if (string.IsNullOrEmpty(cat))
                return false;
            List<StatusEffect> effects = sem.GetStatusEffects();
            for (int i = 0; i < effects.Count; i++) {
                StatusEffect se = effects[i];
                if (se == null || string.IsNullOrEmpty(se.m_category) || se.m_category != cat || Redrinkable(se))
                    continue;
                // A non-redrinkable effect in the same category blocks when the module is off,
                // when DrinkingLingering is negative, when its lingering state (1 or 0) equals
                // DrinkingLingering, or when it is neither healing nor lingering.
                if (!On || DrinkingLingering < 0 || (IsLingering(null, se) ? 1 : 0) == DrinkingLingering || (!IsHeal(se) && !IsLingering(null, se)))
                    return true;
            }
            return false;
        }
    }
}
