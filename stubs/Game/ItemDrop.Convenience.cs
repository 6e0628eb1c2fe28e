// Stand-in for the game's item data, convenience area: the effect an item gives while worn.
public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public StatusEffect m_equipStatusEffect;
        }
    }
}
