using Meldador.Storage;
using UnityEngine;
using Xunit;
using static Meldador.Tests.World;

namespace Meldador.Tests
{
    [Collection("Host")]
    public class StorageTests
    {
        [Fact]
        public void AltClick_LocksASlot_ShowsTheIcon_AndKeepsTheItemInPlace()
        {
            Gui.Hide();
            ClearBag();
            Put(Item("돌"), 2, 1);
            OpenInventory();
            var grid = Gui.m_playerGrid;
            var cell = grid.m_elements[1 * grid.m_width + 2];
            Input.SetKey(KeyCode.LeftAlt, true);
            try
            {
                Host.Host.Step(1);
                grid.OnLeftDown(cell.m_button);
                grid.OnLeftClick(cell.m_button);
                Assert.True(SlotLocks.IsLocked(2, 1));
                Assert.Equal("2,1", CharStore.Get("slotlocks"));
                Assert.True(cell.transform.Find("LanremexLock").gameObject.activeSelf);
                Assert.Null(Gui.m_dragGo);

                grid.OnLeftDown(cell.m_button);
                Assert.False(SlotLocks.IsLocked(2, 1));
                Assert.False(cell.transform.Find("LanremexLock").gameObject.activeSelf);
            }
            finally { Input.SetKey(KeyCode.LeftAlt, false); }
        }
    }
}
