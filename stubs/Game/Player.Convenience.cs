// Stand-in for the game's player, convenience area: the carry limit with what status effects add.
public partial class Player
{
    /// <summary>The base carry weight plus each running effect's bonus.</summary>
    public float GetMaxCarryWeight()
    {
        float weight = m_maxCarryWeight;
        foreach (StatusEffect se in m_seman.GetStatusEffects())
            if (se is SE_Stats stats) weight += stats.m_addMaxCarryWeight;
        return weight;
    }
}
