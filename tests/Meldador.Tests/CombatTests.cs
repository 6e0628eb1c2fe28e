/*
 * Checks the combat features end to end against a shared host, and the xUnit collection keeps
 * these tests from running in parallel with each other while they change the same static config
 * and the same Me. Each test switches plugin options, builds what it needs through Make and Mob
 * (recorded in Made) and registers status effects through Power (recorded in Powers). It then
 * drives time with Host.Host.Step or Wait and asserts on health, stamina, status effects, shown
 * messages or captured RPCs. Sent swaps ZRoutedRpc's remote hook to capture outgoing calls. Every
 * finally puts the options back to their defaults and calls Clean, so the next test starts from
 * the same state.
 */
using System.Collections.Generic;
using Meldador.Combat;
using UnityEngine;
using Xunit;
using static Meldador.Tests.World;

namespace Meldador.Tests
{
    [Collection("Host")]
    public class CombatTests
    {
        /// <summary>
        /// Every GameObject built through Make. Tests also add objects that the code under test
        /// creates, such as a tombstone. Clean destroys those that do not compare equal to null and
        /// empties the list.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();
        /// <summary>
        /// Status effects registered in the ObjectDB by Power or RestedTemplate. Clean removes each
        /// one from Me's SEMan and from the ObjectDB, so a later test never finds a power left
        /// over.
        /// </summary>
        private static readonly List<StatusEffect> Powers = new List<StatusEffect>();

        /// <summary>
        /// Stamina is reset to 50 before the spend, so the result does not depend on earlier drain
        /// or regeneration. The return is what was actually taken: 0 when the spend is waived and v
        /// when it is charged.
        /// </summary>
        private static float StaminaUsed(float v)
        {
            Me.m_stamina = 50f;
            Me.UseStamina(v);
            return 50f - Me.m_stamina;
        }

        /// <summary>
        /// The position is set before the component is added. The object goes into Made before the
        /// return, so Clean destroys it even if the test fails afterwards.
        /// </summary>
        private static T Make<T>(string name, Vector3 at) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = at;
            Made.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>A monster with 100 health, facing along +z (or back along -z).</summary>
        private static Humanoid Mob(string name, Vector3 at, bool facingBack = false)
        {
            var go = Make<CapsuleCollider>(name, at).gameObject;
            // A quaternion of (0, 1, 0, 0) is a half turn about y, so the mob's forward becomes -z
            // and it faces a mob placed behind it on the z axis.
            if (facingBack) go.transform.rotation = new Quaternion(0f, 1f, 0f, 0f);
            go.AddComponent<ZNetView>();
            go.AddComponent<MonsterAI>();
            var mob = go.AddComponent<Humanoid>();
            mob.m_health = 100f;
            return mob;
        }

        /// <summary>
        /// A bare Attack with only its character set and no weapon given. The ally-hit tests show
        /// this swing takes 10 health from a mob in reach.
        /// </summary>
        private static void Swing(Humanoid by) => new Attack { m_character = by }.DoMeleeAttack();

        /// <summary>A boss power the ObjectDB knows (300 s as the game gives it).</summary>
        private static StatusEffect Power(string name)
        {
            // The tests read an m_ttl of 300 on Me as the time the game gives and 0 as the power
            // held without end. Registering it in the ObjectDB lets the SEMan find it by name
            // hash.
            var se = new StatusEffect { name = name, m_ttl = 300f };
            ObjectDB.instance.m_StatusEffects.Add(se);
            Powers.Add(se);
            return se;
        }

        /// <summary>
        /// Null when Me does not have the effect, which is how the tests see a power turned off or
        /// refused.
        /// </summary>
        private static StatusEffect On(StatusEffect power) => Me.GetSEMan().GetStatusEffect(power.NameHash());

        /// <summary>
        /// The inventory is hidden first if it is shown. The button is then held for two host steps
        /// and released for one, so the press and the release each fall in a step.
        /// </summary>
        private static void PressF()
        {
            if (InventoryGui.IsVisible()) Gui.Hide();
            ZInput.SetButton("GP", true);
            Host.Host.Step(2);
            ZInput.SetButton("GP", false);
            Host.Host.Step(1);
        }

        /// <summary>Records what this machine sends to other peers.</summary>
        private static List<(long to, string method, object[] args)> Sent()
        {
            // The hook replaces ZRoutedRpc's remote sender. Clean sets it back to null, so only a
            // test that calls this records anything.
            var sent = new List<(long, string, object[])>();
            ZRoutedRpc.instance.m_remote = (to, m, a) => sent.Add((to, m, a));
            return sent;
        }

        /// <summary>Another player's character here, owned by peer 2.</summary>
        private static Player Friend(Vector3 at)
        {
            // The ZDO owner is set to peer 2 after Player is added, so the gift test can check
            // that the gift goes to 2.
            var go = Make<ZNetView>("Player", at).gameObject;
            var p = go.AddComponent<Player>();
            go.GetComponent<ZNetView>().GetZDO().SetOwner(2L);
            return p;
        }

        private static void Clean()
        {
            // Powers are turned off through BP before their effects are removed and unregistered.
            // Me.OnSpawned runs last, after the guardian power and its cooldown are cleared.
            BP.TurnOff(Me);
            BP.TurnOffGifted(Me);
            foreach (var se in Powers) { Me.GetSEMan().RemoveStatusEffect(se.NameHash()); ObjectDB.instance.m_StatusEffects.Remove(se); }
            Powers.Clear();
            foreach (var go in Made) if (go != null) Object.DestroyImmediate(go);
            Made.Clear();
            Me.m_guardianSE = null;
            Me.m_guardianPowerCooldown = 0f;
            ZRoutedRpc.instance.m_remote = null;
            Me.OnSpawned();
        }

        // ---- CMB-1 ally hits ----

        [Fact]
        public void WildMonsterSwing_HurtsTheMonsterBesideItsTarget()
        {
            // Grudge is off so that only the ally hit is measured. The finally turns it back on,
            // because other tests expect it on.
            Plugin.TK_GrudgeOn.Value = false;
            try
            {
                var troll = Mob("Troll", new Vector3(100f, 0f, 0f));
                // The greyling stands 1.2 m in front of the troll, which faces +z, so it is inside
                // the swing although nothing made it the troll's target.
                var grey = Mob("Greyling", new Vector3(100f, 0f, 1.2f));
                Swing(troll);
                // 10 is one swing's damage at the defaults (multiplier 1, chance 100), the figure
                // the theory below scales.
                Assert.Equal(90f, grey.m_health);
            }
            finally { Plugin.TK_GrudgeOn.Value = true; Clean(); }
        }

        /// <summary>
        /// Rows traced: multiplier 0.5 halves the 10 to 5, and chance 0 never hits. A boss takes 0
        /// with ExemptBosses on but the full 10 with it off. The excluded list "greyling, Neck"
        /// matches the mob named Greyling despite the different case, so it takes 0.
        /// </summary>
        [Theory]
        [InlineData(0.5f, 100f, false, "", false, 5f)]
        [InlineData(1f, 0f, false, "", false, 0f)]
        [InlineData(1f, 100f, true, "", true, 0f)]
        [InlineData(1f, 100f, false, "", true, 10f)]
        [InlineData(1f, 100f, false, "greyling, Neck", false, 0f)]
        public void AllyHit_FollowsMultiplierChanceBossAndExclusionRules(float mult, float chance, bool exemptBosses, string excluded, bool boss, float hurt)
        {
            Plugin.TK_GrudgeOn.Value = false;
            Plugin.TK_DamageMultiplier.Value = mult;
            Plugin.TK_HitChance.Value = chance;
            Plugin.TK_ExemptBosses.Value = exemptBosses;
            Plugin.TK_Excluded.Value = excluded;
            try
            {
                var troll = Mob("Troll", new Vector3(100f, 0f, 0f));
                var grey = Mob("Greyling", new Vector3(100f, 0f, 1.2f));
                grey.m_boss = boss;
                Swing(troll);
                // Compared to 3 decimals because the scaled damage is a float.
                Assert.Equal(hurt, 100f - grey.m_health, 3);
            }
            finally
            {
                // These are the defaults the other tests rely on, restored whether or not the
                // asserts passed.
                Plugin.TK_GrudgeOn.Value = true;
                Plugin.TK_DamageMultiplier.Value = 1f;
                Plugin.TK_HitChance.Value = 100f;
                Plugin.TK_ExemptBosses.Value = false;
                Plugin.TK_Excluded.Value = "";
                Clean();
            }
        }

        [Theory]
        [InlineData(true, 90f)]
        [InlineData(false, 100f)]
        public void WildArrow_HurtsAnAlly_OnlyWithProjectilesOn(bool projectiles, float health)
        {
            Plugin.TK_GrudgeOn.Value = false;
            Plugin.TK_Projectiles.Value = projectiles;
            try
            {
                // The archer is only the arrow's owner and stands 2 m behind it. The greyling is 3
                // m ahead along +z, the direction of the arrow's velocity of 20.
                var archer = Mob("Archer", new Vector3(100f, 0f, -2f));
                var grey = Mob("Greyling", new Vector3(100f, 0f, 3f));
                var arrow = Make<Projectile>("Arrow", new Vector3(100f, 0f, 0f));
                arrow.Setup(archer, new Vector3(0f, 0f, 20f), new HitData { m_damage = new HitData.DamageTypes { m_damage = 10f } });
                // Thirty steps give the arrow time to reach the greyling. With projectiles off,
                // the greyling keeps all 100 health.
                Host.Host.Step(30);
                Assert.Equal(health, grey.m_health);
            }
            finally { Plugin.TK_GrudgeOn.Value = true; Plugin.TK_Projectiles.Value = true; Clean(); }
        }

        // ---- CMB-2 grudge ----

        [Fact]
        public void MonsterHitByAnAlly_TurnsOnTheOneThatHitIt_AndIsAnsweredBack()
        {
            // Chance 100 makes the greyling's grudge certain after the first swing.
            Plugin.TK_GrudgeChance.Value = 100f;
            try
            {
                var troll = Mob("Troll", new Vector3(110f, 0f, 0f));
                // Facing back, the greyling looks along -z at the troll, which is where its own
                // swing lands later.
                var grey = Mob("Greyling", new Vector3(110f, 0f, 1.2f), facingBack: true);
                Swing(troll);
                // The struck greyling now targets the troll that hit it.
                Assert.Same(troll, grey.GetComponent<MonsterAI>().m_targetCreature);
                // Mirrored on the greyling's ZDO for the other clients.
                Assert.Equal((long)troll.GetZDOID().ID, grey.m_nview.GetZDO().GetLong("LanremexChaWon.Grudge.TargetI", -1L));

                // The one that hit answers a grudge whatever the chance.
                Plugin.TK_GrudgeChance.Value = 0f;
                // At chance 0 the troll still turns on the greyling, because it is answering a
                // grudge rather than starting one.
                Swing(grey);
                Assert.Equal(90f, troll.m_health);
                Assert.Same(grey, troll.GetComponent<MonsterAI>().m_targetCreature);
            }
            finally { Plugin.TK_GrudgeChance.Value = 20f; Clean(); }
        }

        // ---- CMB-3 stamina out of combat ----

        [Fact]
        public void Stamina_FreeOutOfCombat_SpentWhileTargeted_FreeAgainAfterGrace()
        {
            // Grace 0 ends the combat state as soon as targeting lapses. The 1.2 s wait lets any
            // earlier targeting run out before the first check.
            Plugin.ST_Grace.Value = 0f;
            Host.Host.Wait(1.2f);
            Assert.Equal(0f, StaminaUsed(10f));

            // A target call the player cannot sense does not count.
            Me.RPC_OnTargeted(0L, false, true);
            Assert.Equal(0f, StaminaUsed(10f));
            // With the second flag true the target call counts, so the next spend is charged in
            // full.
            Me.RPC_OnTargeted(0L, true, true);
            Assert.Equal(10f, StaminaUsed(10f));

            // After another 1.2 s with no grace, spending is free again.
            Host.Host.Wait(1.2f);
            Assert.Equal(0f, StaminaUsed(10f));
            // Put back to the default of 10.
            Plugin.ST_Grace.Value = 10f;
        }

        // ---- CMB-4 fall damage ----

        private static void Fall(Character c, float from)
        {
            // The drop height is from. The character is held there with no ground contact for four
            // steps, then put at y 0 with contact restored for four more steps so the landing is
            // handled.
            Vector3 p = c.transform.position;
            c.m_groundContact = false;
            c.transform.position = new Vector3(p.x, from, p.z);
            Host.Host.Step(4);
            c.transform.position = new Vector3(p.x, 0f, p.z);
            c.m_groundContact = true;
            Host.Host.Step(4);
        }

        [Fact]
        public void MonsterFalling10m_TakesDamage_AFlyingOneDoesNot()
        {
            try
            {
                // From 10 m the greyling loses 25 of its 100 health.
                var grey = Mob("Greyling", new Vector3(120f, 0f, 0f));
                Fall(grey, 10f);
                Assert.Equal(75f, grey.m_health, 3);

                // The bat starts 10 m up and moves down by its move direction rather than being
                // placed, so it flies the whole way.
                var bat = Mob("Bat", new Vector3(125f, 10f, 0f));
                bat.m_flying = true;
                bat.m_groundContact = false;
                bat.m_moveDir = new Vector3(0f, -1f, 0f);
                while (bat.transform.position.y > 0f) Host.Host.Step(1);
                // Once it is at or below ground, the bat is stopped, put at y 0 with contact and
                // given two steps to land. Being a flyer, it takes nothing.
                bat.m_moveDir = Vector3.zero;
                bat.transform.position = new Vector3(125f, 0f, 0f);
                bat.m_groundContact = true;
                Host.Host.Step(2);
                Assert.Equal(100f, bat.m_health);
            }
            finally { Clean(); }
        }

        /// <summary>
        /// The rows fit 6.25 damage per metre above 6 m: 5 m gives 0, 10 m gives 6.25 × 4 = 25, and
        /// 60 m would give 337.5 but stops at the cap of 100. BlobElite is exempt by name. Health
        /// is raised to 200 so that the cap, not death, limits the 60 m row.
        /// </summary>
        [Theory]
        [InlineData("Greyling", 5f, 0f)]
        [InlineData("Greyling", 10f, 25f)]
        [InlineData("Greyling", 60f, 100f)]
        [InlineData("BlobElite", 10f, 0f)]
        public void FallDamage_GrowsPastTheMinimumHeight_UpToTheCap_NoneForExemptNames(string name, float height, float hurt)
        {
            try
            {
                var mob = Mob(name, new Vector3(130f, 0f, 0f));
                mob.m_health = 200f;
                Fall(mob, height);
                Assert.Equal(hurt, 200f - mob.m_health, 3);
            }
            finally { Clean(); }
        }

        [Theory]
        [InlineData(false, 0f)]
        [InlineData(true, 12.5f)]
        public void FallDamage_IgnoresTheHeightOfAJump_ButAStaggeredMonsterCannotJump(bool staggering, float hurt)
        {
            try
            {
                var grey = Mob("Greyling", new Vector3(135f, 0f, 0f));
                // A stagger lasting 5 s more blocks the jump. Without the stagger, the jump's
                // height is not counted and the 8 m fall does no harm. The staggered mob takes the
                // full 6.25 × (8 − 6) = 12.5.
                grey.m_staggerUntil = staggering ? Time.time + 5f : 0f;
                grey.Jump();
                Fall(grey, 8f);
                Assert.Equal(hurt, 100f - grey.m_health, 3);
            }
            finally { Clean(); }
        }

        [Fact]
        public void PlayerFall_TakesTheModsDamage_InsteadOfTheGames()
        {
            Vector3 at = Me.transform.position;
            // Me starts at 25 health, and an 8 m fall leaves 12.5: the same 12.5 damage the
            // monster curve gives for 8 m.
            Me.m_health = 25f;
            try
            {
                Fall(Me, 8f);
                Assert.Equal(12.5f, Me.m_health, 3);
            }
            finally { Me.transform.position = at; Me.m_health = 25f; }
        }

        // ---- CMB-5 keep inventory on death ----

        [Fact]
        public void Dying_KeepsTheBag_AndLeavesNoTombstone()
        {
            ClearBag();
            // The sword goes in the first slot of the cleared bag, so its presence after death can
            // be checked.
            var sword = Put(Item("검", ItemDrop.ItemData.ItemType.OneHandedWeapon), 0, 0);
            try
            {
                // 1000 damage is far above any health set here, so this kills.
                Me.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1000f } });
                Assert.True(Me.IsDead());
                Assert.True(Bag.ContainsItem(sword));
                Assert.Empty(Resources.FindObjectsOfTypeAll<TombStone>());

                // After respawning with the keep feature off, the second death leaves exactly one
                // tombstone and the sword leaves the bag. The tombstone goes into Made so Clean
                // destroys it.
                Me.OnSpawned();
                Plugin.DK_Enabled.Value = false;
                Me.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1000f } });
                Made.Add(Assert.Single(Resources.FindObjectsOfTypeAll<TombStone>()).gameObject);
                Assert.False(Bag.ContainsItem(sword));
            }
            finally { Plugin.DK_Enabled.Value = true; Clean(); ClearBag(); }
        }

        // ---- CMB-6 unlimited boss power ----

        [Fact]
        public void F_TogglesTheBossPower_AndItComesBackAfterALoad()
        {
            ClearBag();
            var gp = Power("GP_Test");
            BP.Enabled.Value = true;
            Me.EmoteSetGuardianPower("GP_Test");
            try
            {
                // The first press turns the power on with m_ttl 0, and the save is taken while it
                // is on.
                PressF();
                Assert.Equal(0f, On(gp).m_ttl);
                var save = new ZPackage();
                Me.Save(save);

                // Off, the power keeps only the time the game gives it.
                PressF();
                Assert.Equal(300f, On(gp).m_ttl);

                // Loading a fresh package over the saved bytes and then spawning brings the power
                // back with m_ttl 0, although it was off just before.
                Me.Load(new ZPackage(save.GetArray()));
                Me.OnSpawned();
                Assert.Equal(0f, On(gp).m_ttl);
            }
            finally { BP.Enabled.Value = false; Clean(); }
        }

        [Fact]
        public void AllHung_TurnsOnThePowerOfEveryHeadOnAStand()
        {
            var a = Power("GP_TestA");
            var b = Power("GP_TestB");
            ClearBag();
            // The stand carries power b, while the power chosen for Me later is a, so b can only
            // come from the stand.
            var stand = Make<ZNetView>("ItemStand", new Vector3(140f, 0f, 0f)).gameObject.AddComponent<ItemStand>();
            stand.m_guardianPower = b;
            try
            {
                // Hanging the trophy must succeed. The 1.1 s wait lets it take effect before the
                // options are switched on.
                Assert.True(stand.UseItem(Me, Put(Item("머리", ItemDrop.ItemData.ItemType.Trophy), 0, 0)));
                Host.Host.Wait(1.1f);
                BP.Enabled.Value = true;
                BP.AllHung.Value = true;
                Me.EmoteSetGuardianPower("GP_TestA");
                PressF();
                // With AllHung on, the press turns on b from the stand, held without end.
                Assert.Equal(0f, On(b).m_ttl);
            }
            finally
            {
                // Clearing the item key in the stand's ZDO empties the stand. The wait lets that
                // take effect before the options are turned off.
                stand.m_nview.GetZDO().Set(ItemStand.s_itemKey, "");
                Host.Host.Wait(1.1f);
                BP.Enabled.Value = false;
                BP.AllHung.Value = false;
                Clean();
            }
        }

        // ---- CMB-7 gift ----

        [Fact]
        public void PowerTurnedOn_IsGiftedToAPlayerWithin10m_AndAGiftReceivedEndsWithF()
        {
            var gp = Power("GP_Test");
            BP.Enabled.Value = true;
            Me.EmoteSetGuardianPower("GP_Test");
            // The friend stands 5 m away and belongs to peer 2.
            Friend(Me.transform.position + new Vector3(5f, 0f, 0f));
            var sent = Sent();
            try
            {
                PressF();
                // Exactly one gift is sent, to peer 2. Its package holds a count of 1 followed by
                // the power's name hash, read in that order.
                var gift = Assert.Single(sent, s => s.method == "Meldador_GPGift");
                Assert.Equal(2L, gift.to);
                var pkg = (ZPackage)gift.args[0];
                Assert.Equal(1, pkg.ReadInt());
                Assert.Equal(gp.NameHash(), pkg.ReadInt());
                // The second press turns Me's own power off, so what follows measures only the
                // received gift.
                PressF();

                // The same gift, received from the friend.
                Me.m_nview.InvokeRPC("Meldador_GPGift", new ZPackage(pkg.GetArray()));
                // The received gift is held without end. The next press ends it, leaving Me
                // without the effect.
                Assert.Equal(0f, On(gp).m_ttl);
                PressF();
                Assert.Null(On(gp));
            }
            finally { BP.Enabled.Value = false; Clean(); }
        }

        // ---- CMB-8 rest mode (the default) ----

        private static SE_Rested RestedTemplate()
        {
            // An existing Rested in the ObjectDB is reused. If there is none, or it is not an
            // SE_Rested, one named Rested is registered and added to Powers so Clean removes it.
            var r = ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested;
            if (r != null) return r;
            r = new SE_Rested { name = "Rested" };
            ObjectDB.instance.m_StatusEffects.Add(r);
            Powers.Add(r);
            return r;
        }

        [Fact]
        public void RestMode_PowerNeedsRested_LastsHalfTheRest_AndTheNextRestFreesIt()
        {
            Vector3 at = Me.transform.position;
            // Me is moved to 400, 400, the spot the next test also uses. BP.Enabled stays off
            // throughout.
            Me.transform.position = new Vector3(400f, 0f, 400f);
            var gp = Power("GP_Test");
            var rested = RestedTemplate();
            Me.EmoteSetGuardianPower("GP_Test");
            // Messages shown after this mark are read back with Since.
            int mark = HostFixture.Mark;
            try
            {
                PressF();
                // Without Rested the press turns nothing on and shows the message that Rested is
                // required.
                Assert.Null(On(gp));
                Assert.Contains("휴식 버프가 있어야 보스의 힘을 쓸 수 있습니다", HostFixture.Since(mark));

                Me.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
                PressF();
                // With Rested, the power lasts half the Rested base time: a base of 1800 s would
                // give 900 s.
                Assert.Equal(rested.m_baseTTL * 0.5f, On(gp).m_ttl);
                // The next press does not start it again; the message says a new Rested is needed
                // first.
                PressF();
                Assert.Contains("휴식 버프를 새로 받으면 다시 쓸 수 있습니다", HostFixture.Since(mark));

                // A fresh Rested clears the cooldown to 0 at once and announces that the power can
                // be used again.
                Me.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
                Assert.Equal(0f, Me.m_guardianPowerCooldown);
                Assert.Contains("보스의 힘을 다시 쓸 수 있습니다", HostFixture.Since(mark));
            }
            finally
            {
                // Rested is removed and Me is put back where it was, whatever the asserts did.
                Me.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectRested);
                Me.transform.position = at;
                Clean();
            }
        }

        [Fact]
        public void RestModePower_ReachesAPlayer30mAway_AndSendsThemItsTime()
        {
            Vector3 at = Me.transform.position;
            Me.transform.position = new Vector3(400f, 0f, 400f);
            var gp = Power("GP_Test");
            var rested = RestedTemplate();
            Me.EmoteSetGuardianPower("GP_Test");
            // The friend is 30 m east of Me, three times the 10 m the gift test names.
            var friend = Friend(new Vector3(430f, 0f, 400f));
            var sent = Sent();
            try
            {
                Me.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
                PressF();
                // The friend gets the power straight away. One time message goes out carrying the
                // name hash and the same half-rest time as Me's.
                Assert.True(friend.GetSEMan().HaveStatusEffect(gp.NameHash()));
                var time = Assert.Single(sent, s => s.method == "Meldador_GPTime");
                Assert.Equal(new object[] { gp.NameHash(), rested.m_baseTTL * 0.5f }, time.args);
            }
            finally
            {
                Me.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectRested);
                Me.transform.position = at;
                Clean();
            }
        }

        // ---- CMB-9 power sources, adrenaline, quiet load ----

        [Fact]
        public void QuietLoad_ABossPowerKeptOverALoad_ComesBackWithoutItsStartMessage()
        {
            var gp = Power("GP_Test");
            // This start message is what the test looks for among the shown messages.
            gp.m_startMessage = "보스의 힘 테스트";
            try
            {
                Me.GetSEMan().AddStatusEffect(gp.NameHash());
                // Saved while the power is on, then removed. OnSpawned brings it back without
                // showing its start message.
                Me.Save(new ZPackage());
                Me.GetSEMan().RemoveStatusEffect(gp.NameHash());
                int mark = HostFixture.Mark;
                Me.OnSpawned();
                Assert.NotNull(On(gp));
                Assert.DoesNotContain("보스의 힘 테스트", HostFixture.Since(mark));
            }
            finally
            {
                // Removing the power and saving again matters, because Clean calls OnSpawned,
                // which would otherwise bring it back as it did above.
                Me.GetSEMan().RemoveStatusEffect(gp.NameHash());
                Me.Save(new ZPackage());
                Clean();
            }
        }

        [Fact]
        public void QuietLoad_HidesBossPowerStartMessages_OnlyWhileMuted()
        {
            // Neither effect is registered in the ObjectDB; Setup is called on them directly.
            var power = new StatusEffect { name = "GP_Test", m_startMessage = "보스의 힘 테스트" };
            var other = new StatusEffect { name = "Rested", m_startMessage = "휴식 테스트" };
            int mark = HostFixture.Mark;
            // While Loading is set, Setup leaves m_startMessage unchanged but the message is not
            // shown.
            BPQuiet.Loading = true;
            try
            {
                power.Setup(Me);
                Assert.Equal("보스의 힘 테스트", power.m_startMessage);
            }
            finally { BPQuiet.Loading = false; }
            Assert.DoesNotContain("보스의 힘 테스트", HostFixture.Since(mark));

            // With Loading off, both messages are shown.
            power.Setup(Me);
            other.Setup(Me);
            Assert.Contains("보스의 힘 테스트", HostFixture.Since(mark));
            Assert.Contains("휴식 테스트", HostFixture.Since(mark));

            // Only a boss power of the local player is one to hide.
            Assert.True(BPQuiet.Active(power));
            Assert.False(BPQuiet.Active(other));
            // Once the power's character is a mob instead of Me, the power is no longer one to
            // hide. Clean destroys that mob.
            power.m_character = Mob("Greyling", new Vector3(150f, 0f, 0f));
            Assert.False(BPQuiet.Active(power));
            Clean();
        }

        [Fact]
        public void PowerSources_ANewPowerFromTheSameGiverEndsTheLast_OneFromAnotherStays()
        {
            var a = Power("GP_TestA");
            var b = Power("GP_TestB");
            var c = Power("GP_TestC");
            var d = Power("GP_TestD");
            var sem = Me.GetSEMan();
            try
            {
                // a is added locally, b arrives by RPC from peer 2, then c is added locally. c
                // ends a, which came from the same local giver, while b from peer 2 stays. d then
                // ends c the same way.
                sem.AddStatusEffect(a.NameHash());
                sem.RPC_AddStatusEffect(2L, b.NameHash(), true, 0, 0f);
                sem.AddStatusEffect(c.NameHash());
                Assert.Null(On(a));
                Assert.NotNull(On(b));
                sem.AddStatusEffect(d.NameHash());
                Assert.Null(On(c));
                Assert.NotNull(On(b));
                Assert.NotNull(On(d));
            }
            finally { Clean(); }
        }

        [Fact]
        public void Adrenaline_FillsDoubleWhileABossPowerIsOn()
        {
            var gp = Power("GP_Test");
            try
            {
                // Starting from 0, adding 5 gives exactly 5 with no power on.
                Me.m_adrenaline = 0f;
                Me.AddAdrenaline(5f);
                Assert.Equal(5f, Me.m_adrenaline);
                Me.GetSEMan().AddStatusEffect(gp.NameHash());
                // One step after the power is added, the same 5 counts as 10, making 15.
                Host.Host.Step(1);
                Me.AddAdrenaline(5f);
                Assert.Equal(15f, Me.m_adrenaline);
            }
            finally { Me.m_adrenaline = 0f; Clean(); }
        }

        // ---- CMB-10 no spawns in a base ----

        /// <summary>A workbench the player built; the module finds it on its next scan (every 30 s on the server).</summary>
        private static void Bench(Vector3 at)
        {
            var bench = Make<ZNetView>("piece_workbench", at).gameObject;
            bench.AddComponent<Piece>().SetCreator(Me.GetPlayerID());
            bench.AddComponent<CraftingStation>();
        }

        private static List<Character> Spawned() => Character.s_characters.FindAll(c => c != null && c.name == "Neck(Clone)");

        [Fact]
        public void NoMonsterSpawnsAroundABase_AndTheServerSendsTheBasePositions()
        {
            Vector3 at = Me.transform.position, here = new Vector3(1000f, 0f, 1000f);
            Me.transform.position = here;
            // A heightmap 400 wide lies under the spot, and an inactive Neck serves only as the
            // spawn template.
            Make<Heightmap>("Heightmap", here).m_width = 400f;
            var neck = Make<Character>("Neck", here);
            neck.gameObject.SetActive(false);
            var system = Make<SpawnSystem>("SpawnSystem", here);
            var list = system.gameObject.AddComponent<SpawnSystemList>();
            // A cap of 100 and an interval of 0 let the system spawn on every check, so spawns
            // appear within 4.1 s.
            list.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = neck.gameObject, m_maxSpawned = 100, m_spawnInterval = 0f });
            system.m_spawnLists.Add(list);
            var sent = Sent();
            try
            {
                Host.Host.Wait(4.1f);
                Assert.NotEmpty(Spawned());

                Bench(here);
                // The server rescans and broadcasts every 30 s each, so the base may wait two rounds.
                Host.Host.Wait(61f);
                // The broadcast of base positions appears among the sent RPCs, addressed to 0.
                Assert.Contains(sent, s => s.to == 0L && s.method == "LanremexChaWon.BaseNoSpawn.Positions");
                // Existing spawns are destroyed so the 8.1 s wait shows only new ones, and none
                // appear inside the base.
                foreach (var c in Spawned()) Object.DestroyImmediate(c.gameObject);
                Host.Host.Wait(8.1f);
                Assert.Empty(Spawned());
            }
            finally
            {
                foreach (var c in Spawned()) Object.DestroyImmediate(c.gameObject);
                Me.transform.position = at;
                Clean();
            }
        }

        /// <summary>
        /// Rows traced: 10 m from the bench, a plain monster is blocked, but an event spawn or an
        /// animal is not. 70 m away it is still blocked while GuardPlayers is on, since Me stands
        /// in the base, and it spawns once that is off.
        /// </summary>
        [Theory]
        [InlineData(10f, false, false, true, false)]
        [InlineData(10f, true, false, true, true)]
        [InlineData(10f, false, true, true, true)]
        [InlineData(70f, false, false, true, false)]
        [InlineData(70f, false, false, false, true)]
        public void Spawn_OfAMonster_IsBlockedInABase_AndNearAPlayerInIt_NotForEventsOrAnimals(float away, bool eventSpawn, bool animal, bool guardPlayers, bool spawned)
        {
            Vector3 at = Me.transform.position, here = new Vector3(3000f, 0f, 3000f);
            Me.transform.position = here;
            BaseNoSpawn.GuardPlayers.Value = guardPlayers;
            Bench(here);
            var neck = Make<Character>("Neck", here);
            neck.gameObject.SetActive(false);
            if (animal) neck.m_faction = Character.Faction.AnimalsVeg;
            var system = Make<SpawnSystem>("SpawnSystem", here);
            try
            {
                // 31 s lets the 30 s scan find the bench before Spawn is called directly.
                Host.Host.Wait(31f);
                system.Spawn(new SpawnSystem.SpawnData { m_prefab = neck.gameObject }, here + new Vector3(away, 0f, 0f), eventSpawn);
                // The spawn counts when exactly one Neck(Clone) exists.
                Assert.Equal(spawned, Spawned().Count == 1);
            }
            finally
            {
                foreach (var c in Spawned()) Object.DestroyImmediate(c.gameObject);
                BaseNoSpawn.GuardPlayers.Value = true;
                Me.transform.position = at;
                Clean();
            }
        }

        // ---- CMB-11 parry ----

        private static float Blow(float timer, float baseDamage, bool fromBehind)
        {
            ClearBag();
            var shield = Put(Item("방패", ItemDrop.ItemData.ItemType.Shield), 0, 0);
            // The rows below fit a parry that stops 6 × 2 = 12 and a plain block that stops 6.
            shield.m_shared.m_blockPower = 6f;
            shield.m_shared.m_timedBlockBonus = 2f;
            Me.EquipItem(shield);
            // In the tests below, a timer of 0.1 gives a parry and 1 gives a plain block.
            Me.m_blockTimer = timer;
            Me.m_health = 25f;
            var mob = Mob("Greyling", Me.transform.position + Me.transform.forward * 1.2f, facingBack: true);
            // For a blow from the front, the hit direction runs against Me's facing; for one from
            // behind, it runs along it.
            Vector3 dir = fromBehind ? Me.transform.forward : Me.transform.forward * -1f;
            // A monster's blow at hard difficulty (twice its normal damage).
            Me.Damage(new HitData { m_attacker = mob, m_dir = dir, m_damage = new HitData.DamageTypes { m_damage = baseDamage * Game.m_enemyDamageRate } });
            // Damage taken, counted down from 25.
            return 25f - Me.m_health;
        }

        [Fact]
        public void Parry_AtHardDifficulty_StopsTheBlowItStopsAtNormal()
        {
            Game.m_enemyDamageRate = 2f;
            // Hard difficulty doubles 9 to 18, which is above the parry's 12. Counted at normal,
            // the 9 is stopped and nothing gets through.
            try { Assert.Equal(0f, Blow(0.1f, 9f, false)); }
            finally { Game.m_enemyDamageRate = 1f; Me.m_blockTimer = 9999f; Me.m_health = 25f; ClearBag(); Clean(); }
        }

        /// <summary>
        /// Rows traced: with the option off, the 18 gets past a parry of 12 for 6. From behind, the
        /// rule does not apply, so the result is also 6. A plain block of 6 with AlsoBlock on stops
        /// the normal 5 fully. With AlsoBlock off, the hard 10 leaves 4.
        /// </summary>
        [Theory]
        [InlineData(0.1f, false, false, false, 9f, 6f)]
        [InlineData(0.1f, true, false, true, 9f, 6f)]
        [InlineData(1f, true, true, false, 5f, 0f)]
        [InlineData(1f, true, false, false, 5f, 4f)]
        public void BlockAtHardDifficulty_IsCountedAtNormal_OnlyWhenOnFacingAndParryOrAlsoBlock(float timer, bool on, bool alsoBlock, bool behind, float baseDamage, float hurt)
        {
            Game.m_enemyDamageRate = 2f;
            ParryDifficulty.Enabled.Value = on;
            ParryDifficulty.AlsoBlock.Value = alsoBlock;
            try { Assert.Equal(hurt, Blow(timer, baseDamage, behind), 3); }
            finally
            {
                Game.m_enemyDamageRate = 1f;
                ParryDifficulty.Enabled.Value = true;
                ParryDifficulty.AlsoBlock.Value = true;
                Me.m_blockTimer = 9999f;
                Me.m_health = 25f;
                ClearBag();
                Clean();
            }
        }

        // ---- CMB-12 melee aim ----

        [Fact]
        public void MeleeAim_BoundInItsSection_AndPitchesTheSwingAtAMonsterAbove()
        {
            Assert.Equal("04-10 전투 · 근접 공격", MeleeAim.MaxPitch.Definition.Section);
            Me.transform.position = Vector3.zero;
            // Me is at the origin facing +z, with a Character 1 m up and 1.2 m ahead.
            Me.transform.rotation = Quaternion.identity;
            var mob = new GameObject("Greyling");
            mob.transform.position = new Vector3(0f, 1f, 1.2f);
            mob.AddComponent<CapsuleCollider>();
            mob.AddComponent<Character>();
            try
            {
                var attack = new Attack { m_character = Me };
                attack.GetMeleeAttackDir(out _, out Vector3 dir);
                // A y near 0.7 is about 44° above level, so the swing is pitched toward the raised
                // Character. With MeleeOn off, the swing stays level.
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

        // ---- CMB-13 kill loot ----

        [Fact]
        public void KillLoot_GoesStraightIntoTheBag()
        {
            ClearBag();
            // The loot template sits at y −50, well below the area the test uses.
            var loot = Make<ZNetView>("TrophyTest", new Vector3(0f, -50f, 0f)).gameObject.AddComponent<ItemDrop>();
            loot.m_itemData = Item("트로피", ItemDrop.ItemData.ItemType.Trophy);
            var mob = Mob("Greyling", Me.transform.position + Me.transform.forward * 1.2f, facingBack: true);
            // 5 health dies to one swing of 10.
            mob.m_health = 5f;
            mob.gameObject.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = loot.gameObject });
            try
            {
                Swing(Me);
                Assert.True(mob.IsDead());
                Host.Host.Wait(1f);
                Assert.Contains(Bag.GetAllItems(), i => i.m_shared.m_name == "트로피");
            }
            finally { ClearBag(); Clean(); }
        }

        // ---- CMB-14 monster drop chance ----

        [Fact]
        public void MonsterDropChance_IsScaledAndCappedWhileOn()
        {
            ClearBag();
            var trophy = Make<ZNetView>("TrophyOdds", new Vector3(0f, -50f, 0f)).gameObject.AddComponent<ItemDrop>();
            trophy.m_itemData = Item("드문 트로피", ItemDrop.ItemData.ItemType.Trophy);
            var leather = Make<ZNetView>("LeatherOdds", new Vector3(0f, -50f, 0f)).gameObject.AddComponent<ItemDrop>();
            leather.m_itemData = Item("가죽");
            var drops = new List<CharacterDrop.Drop>
            {
                new CharacterDrop.Drop { m_prefab = trophy.gameObject, m_chance = 0.1f },
                new CharacterDrop.Drop { m_prefab = leather.gameObject, m_chance = 0.5f },
            };
            // A multiplier of 10 lifts 0.1 to 1 and 0.5 to 5, which is capped at 1, so every kill
            // drops both items.
            DropChance.Mult.Value = 10f;
            try
            {
                for (int kill = 0; kill < 3; kill++)
                {
                    var mob = Mob("Neck", Me.transform.position + Me.transform.forward * 1.2f, facingBack: true);
                    mob.m_health = 5f;
                    mob.gameObject.AddComponent<CharacterDrop>().m_drops.AddRange(drops);
                    Swing(Me);
                    Assert.True(mob.IsDead());
                }
                Host.Host.Wait(1f);
                Assert.Equal(3, Bag.GetAllItems().FindAll(i => i.m_shared.m_name == "드문 트로피").Count);
                Assert.Equal(3, Bag.GetAllItems().FindAll(i => i.m_shared.m_name == "가죽").Count);
                // The listed chances are still 0.1 and 0.5, so the scaling is not written into the
                // drop data.
                Assert.Equal(0.1f, drops[0].m_chance);
                Assert.Equal(0.5f, drops[1].m_chance);

                DropChance.DropOn.Value = false;
                var cd = Make<CharacterDrop>("Neck", Vector3.zero);
                cd.m_drops.Add(drops[0]);
                int rolled = 0;
                // With the feature off, the 0.1 chance is rolled as it is. All five rolls dropping
                // has odds of 0.1^5 = 0.00001, so fewer than five drops is expected.
                for (int roll = 0; roll < 5; roll++) rolled += cd.GenerateDropList().Count;
                Assert.True(rolled < 5);
            }
            finally { DropChance.Mult.Value = 5f; DropChance.DropOn.Value = true; ClearBag(); Clean(); }
        }
    }
}
