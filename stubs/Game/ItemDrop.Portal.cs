// Stand-in for the game's item data, the part portals read: whether an item may go through a portal.
public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public bool m_teleportable = true;
        }
    }
}
