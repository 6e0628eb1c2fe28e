// Stand-in for the game's build pieces: the room a placed pickable keeps around it (Farm).
public partial class Piece
{
    /// <summary>Another piece of the same kind may not be placed closer than this.</summary>
    public float m_harvestRadius;
}
