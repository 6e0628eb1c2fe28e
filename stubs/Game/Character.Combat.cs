// Stand-in for the game's character states in a fight: a knock-back or stagger, an attack or dodge in progress.
public partial class Character
{
    /// <summary>Time.time until which a hit keeps the character pushed back or staggering.</summary>
    public float m_knockbackUntil;
    public float m_staggerUntil;
}

public partial class Humanoid
{
    /// <summary>The attack being swung, null between attacks.</summary>
    public Attack m_currentAttack;
    /// <summary>Time.time until which the dodge roll lasts.</summary>
    public float m_dodgeUntil;
}
