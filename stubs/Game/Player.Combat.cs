// Stand-in for the game's player held in place by something (a chair, a ship's helm).
public partial class Player
{
    public bool m_attached;
}
