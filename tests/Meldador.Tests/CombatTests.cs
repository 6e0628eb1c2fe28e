using Meldador.Combat;
using UnityEngine;
using Xunit;
using static Meldador.Tests.World;

namespace Meldador.Tests
{
    [Collection("Host")]
    public class CombatTests
    {
        private static float StaminaUsed(float v)
        {
            Me.m_stamina = 50f;
            Me.UseStamina(v);
            return 50f - Me.m_stamina;
        }

        [Fact]
        public void Stamina_FreeOutOfCombat_SpentWhileTargeted_FreeAgainAfterGrace()
        {
            Plugin.ST_Grace.Value = 0f;
            Host.Host.Wait(1.2f);
            Assert.Equal(0f, StaminaUsed(10f));

            // A target call the player cannot sense does not count.
            Me.RPC_OnTargeted(0L, false, true);
            Assert.Equal(0f, StaminaUsed(10f));
            Me.RPC_OnTargeted(0L, true, true);
            Assert.Equal(10f, StaminaUsed(10f));

            Host.Host.Wait(1.2f);
            Assert.Equal(0f, StaminaUsed(10f));
            Plugin.ST_Grace.Value = 10f;
        }

        [Fact]
        public void QuietLoad_HidesBossPowerStartMessages_OnlyWhileMuted()
        {
            var power = new StatusEffect { name = "GP_Test", m_startMessage = "보스의 힘 테스트" };
            var other = new StatusEffect { name = "Rested", m_startMessage = "휴식 테스트" };
            int mark = HostFixture.Mark;
            BPQuiet.Loading = true;
            try
            {
                power.Setup(Me);
                Assert.Equal("보스의 힘 테스트", power.m_startMessage);
            }
            finally { BPQuiet.Loading = false; }
            Assert.DoesNotContain("보스의 힘 테스트", HostFixture.Since(mark));

            power.Setup(Me);
            other.Setup(Me);
            Assert.Contains("보스의 힘 테스트", HostFixture.Since(mark));
            Assert.Contains("휴식 테스트", HostFixture.Since(mark));
        }

        [Fact]
        public void MeleeAim_BoundInItsSection_AndPitchesTheSwingAtAMonsterAbove()
        {
            Assert.Equal("04-10 전투 · 근접 공격", MeleeAim.MaxPitch.Definition.Section);
            Me.transform.position = Vector3.zero;
            Me.transform.rotation = Quaternion.identity;
            var mob = new GameObject("Greyling");
            mob.transform.position = new Vector3(0f, 1f, 1.2f);
            mob.AddComponent<CapsuleCollider>();
            mob.AddComponent<Character>();
            try
            {
                var attack = new Attack { m_character = Me };
                attack.GetMeleeAttackDir(out _, out Vector3 dir);
                Assert.InRange(dir.y, 0.69f, 0.72f);

                MeleeAim.MeleeOn.Value = false;
                attack.GetMeleeAttackDir(out _, out dir);
                Assert.Equal(0f, dir.y, 3);
            }
            finally
            {
                MeleeAim.MeleeOn.Value = true;
                Object.DestroyImmediate(mob);
            }
        }
    }
}
