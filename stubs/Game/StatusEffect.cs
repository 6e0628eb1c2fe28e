// Stand-in for the game's status effects: StatusEffect, SE_Stats, SE_Rested and the SEMan that keeps a character's effects ticking.
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect : Object
{
    public string m_category = "";
    /// <summary>Lifetime in seconds; 0 = no time limit.</summary>
    public float m_ttl;
    public float m_time;
    public Character m_character;
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public EffectList m_startEffects = new EffectList();
    public GameObject[] m_startEffectInstances;

    public int NameHash() => name.GetStableHashCode();

    /// <summary>A copy for one character, as SEMan adds it.</summary>
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage)) m_character.Message(m_startMessageType, m_startMessage, 0, null, false);
        TriggerStartEffects();
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public float GetRemaningTime() => m_ttl - m_time;

    public void TriggerStartEffects()
    {
        RemoveStartEffects();
        Transform t = m_character.transform;
        m_startEffectInstances = m_startEffects.Create(t.position, t.rotation, t, 1f, -1);
    }

    public void RemoveStartEffects()
    {
        if (m_startEffectInstances == null) return;
        foreach (GameObject go in m_startEffectInstances) if (go != null) Destroy(go);
        m_startEffectInstances = null;
    }
}

public partial class SE_Stats : StatusEffect
{
    public float m_healthUpFront;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_staminaUpFront;
    public float m_staminaOverTime;
    public float m_staminaOverTimeDuration;
    public float m_eitrUpFront;
    public float m_eitrOverTime;
    public float m_eitrOverTimeDuration;
    /// <summary>
    /// Neither m_addMaxCarryWeight nor m_mods is applied anywhere in this stub, whereas the game
    /// adds the carry weight to the player's maximum and applies the damage modifiers to incoming
    /// hits.
    /// </summary>
    public float m_addMaxCarryWeight;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    /// <summary>Gives the up-front health and stamina (this stand-in has no eitr pool).</summary>
    public override void Setup(Character character)
    {
        base.Setup(character);
        m_character.m_health += m_healthUpFront;
        if (m_character is Player p) p.m_stamina += m_staminaUpFront;
    }

    /// <summary>Spreads the over-time health and stamina evenly across their durations.</summary>
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_healthOverTimeDuration > 0f && m_time <= m_healthOverTimeDuration)
            m_character.m_health += m_healthOverTime * dt / m_healthOverTimeDuration;
        if (m_staminaOverTimeDuration > 0f && m_time <= m_staminaOverTimeDuration && m_character is Player p)
            p.m_stamina += m_staminaOverTime * dt / m_staminaOverTimeDuration;
    }
}

public partial class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        UpdateTTL();
    }

    /// <summary>Lengthens the effect to base + (comfort - 1) per level when that is more than what is left.</summary>
    public void UpdateTTL()
    {
        if (!(m_character is Player p)) return;
        float ttl = m_baseTTL + (CalculateComfortLevel(p) - 1) * m_TTLPerComfortLevel;
        if (ttl <= GetRemaningTime()) return;
        m_ttl = ttl;
        m_time = 0f;
    }

    /// <summary>1, plus one for each kind (name) of piece near the player.</summary>
    public static int CalculateComfortLevel(Player player)
    {
        var kinds = new HashSet<string>();
        // Here every distinct piece name counts as one level. The game instead adds the comfort
        // values of nearby comfort pieces, taking only the best piece in each comfort group, so
        // the same surroundings can give a different level and TTL.
        foreach (Piece piece in GetNearbyComfortPieces(player.transform.position)) kinds.Add(piece.m_name);
        return 1 + kinds.Count;
    }

    /// <summary>The pieces within 10 m.</summary>
    public static List<Piece> GetNearbyComfortPieces(Vector3 point)
    {
        var pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(point, 10f, pieces);
        return pieces;
    }
}

public partial class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectEncumbered = "Encumbered".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public static readonly int s_statusEffectShelter = "Shelter".GetStableHashCode();
    public static readonly int s_statusEffectSmoked = "Smoked".GetStableHashCode();
    public static readonly int s_statusEffectSoftDeath = "SoftDeath".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectTared = "Tared".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool HaveStatusEffectCategory(string cat) => !string.IsNullOrEmpty(cat) && m_statusEffects.Exists(se => se.m_category == cat);

    /// <summary>Adds the effect of that name from the ObjectDB.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }

    /// <summary>A copy of the effect starts on the character; one already running only restarts its time when asked.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.m_time = 0f;
            return have;
        }
        // itemLevel and skillLevel are accepted but ignored in this stub, while the game passes
        // them to the new effect so its strength can scale with them.
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    /// <summary>An effect sent by another peer.</summary>
    public void RPC_AddStatusEffect(long sender, int nameHash, bool resetTime, int itemLevel, float skillLevel) =>
        AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel);

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.RemoveStartEffects();
        m_statusEffects.Remove(se);
        return true;
    }

    /// <summary>Ticks every effect and removes those whose time is up.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in new List<StatusEffect>(m_statusEffects))
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se.NameHash(), false);
        }
    }

    // No effect of this stand-in changes fall damage or the guardian power cooldown.
    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
    }

    public void ModifyGuardianPowerCooldown(float baseCooldown, ref float cooldown)
    {
    }
}
