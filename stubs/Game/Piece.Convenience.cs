// Stand-in for the game's build pieces, convenience area: the effect a piece plays when placed or repaired.
public partial class Piece
{
    public EffectList m_placeEffect = new EffectList();
}
