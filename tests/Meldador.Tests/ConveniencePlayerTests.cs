/*
 * Exercises the convenience settings for the player, items and building by driving a hosted scene
 * frame by frame and checking the resulting game values. Each test calls Fresh first, which moves
 * the player to a private spot with an empty bag. Each test ends with CleanUp in a finally block,
 * which destroys every object registered through Made and puts back any setting the test changed.
 * Helpers build item prefabs, bag stacks, pieces with costs and an equipped hammer whose table
 * holds one piece. Input is simulated by holding buttons for single frames and stepping the host
 * clock.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Meldador.Convenience;
using UnityEngine;
using Xunit;
using static Meldador.Tests.World;

namespace Meldador.Tests
{
    /// <summary>Convenience jobs of the player, items and building (CNV-1 to CNV-19).</summary>
    [Collection("Host")]
    public class ConveniencePlayerTests
    {
        // A spot of its own, away from what other tests leave behind.
        private static readonly Vector3 Spot = new Vector3(3000f, 0f, 3000f);

        /// <summary>
        /// Objects created by the tests. CleanUp destroys them all and then empties the list, so
        /// nothing built by one test outlives it.
        /// </summary>
        private static readonly List<Object> _made = new List<Object>();

        /// <summary>
        /// Registers o for CleanUp and returns it unchanged, so creation and registration fit in
        /// one expression.
        /// </summary>
        private static T Made<T>(T o) where T : Object
        {
            _made.Add(o);
            return o;
        }

        /// <summary>Puts the player on its own spot with an empty bag.</summary>
        /// <summary>The player's carry limit: its base plus what each running effect adds.</summary>
        private static float MaxCarryWeight()
        {
            // Starts from the player's own base and adds m_addMaxCarryWeight from every SE_Stats
            // effect currently running. With a 300 base and one effect adding 250, the result is
            // 550.
            float weight = Me.m_maxCarryWeight;
            foreach (StatusEffect se in Me.GetSEMan().GetStatusEffects())
                if (se is SE_Stats stats) weight += stats.m_addMaxCarryWeight;
            return weight;
        }

        /// <summary>
        /// Hides the GUI, empties the bag, puts the player at Spot with no rotation, then steps two
        /// frames so the move takes effect before the test begins.
        /// </summary>
        private static void Fresh()
        {
            Gui.Hide();
            ClearBag();
            Me.transform.position = Spot;
            Me.transform.rotation = Quaternion.identity;
            Host.Host.Step(2);
        }

        /// <summary>
        /// Undoes everything a test may leave behind, so tests sharing the "Host" collection start
        /// from the same state.
        /// </summary>
        private static void CleanUp()
        {
            // Releases every button a test may press or hold. Equip_TakesNoWait_WhenInstant leaves
            // Hotbar1 held, and a held button would carry into the next test.
            foreach (string b in new[] { "Attack", "Remove", "Use", "Hotbar1", "Hotbar2" }) ZInput.SetButton(b, false);
            ClearBag();
            // For a Component the whole GameObject is destroyed, so created components such as
            // ItemDrop or Piece take their object with them. Entries already destroyed compare
            // equal to null and are skipped.
            foreach (var o in _made) if (o != null) Object.DestroyImmediate(o is Component c ? c.gameObject : o);
            _made.Clear();
            // Clears the crafting station and any placement ghost that a station or hammer test
            // left on the player.
            Me.m_currentStation = null;
            if (Me.m_placementGhost != null) Object.DestroyImmediate(Me.m_placementGhost);
            Me.transform.position = Vector3.zero;
            Me.transform.rotation = Quaternion.identity;
            Host.Host.Step(2);
        }

        /// <summary>
        /// Tilts the player about the X axis by pitch degrees, so it looks at the ground in front
        /// of it, then steps two frames so hover detection sees the new view.
        /// </summary>
        private static void Look(float pitch)
        {
            // Half the angle in radians, as a quaternion needs. For 45 degrees, half is about
            // 0.393, which gives sin ≈ 0.383 and cos ≈ 0.924.
            float half = pitch * (float)System.Math.PI / 360f;
            Me.transform.rotation = new Quaternion(Mathf.Sin(half), 0f, 0f, Mathf.Cos(half));
            Host.Host.Step(2);
        }

        /// <summary>
        /// A full press: the button is down for one frame and up for the next, so the game sees
        /// both the press and the release.
        /// </summary>
        private static void Press(string button)
        {
            ZInput.SetButton(button, true);
            Host.Host.Step(1);
            ZInput.SetButton(button, false);
            Host.Host.Step(1);
        }

        // Frames with real time between them, so the file watcher's events arrive.
        private static void StepReal(float seconds)
        {
            // Runs as many frames as the host's fixed frame time fits into the given seconds. Each
            // frame also sleeps 5 ms, so wall-clock time really passes between frames.
            for (float t = 0; t < seconds; t += Host.Host.FrameTime)
            {
                Thread.Sleep(5);
                Host.Host.Step(1);
            }
        }

        /// <summary>An item prefab: a world object with the item on it.</summary>
        private static ItemDrop Prefab(string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, int maxStack = 50)
        {
            // The template object is registered through Made, so CleanUp destroys it along with
            // every test object.
            var drop = Made(new GameObject(name)).AddComponent<ItemDrop>();
            // Parks the template far below the test spot. The probes further down count only
            // objects with y above -100, so the template itself is never counted.
            drop.transform.position = new Vector3(0f, -2000f, 0f);
            drop.m_itemData = Item(name, type, maxStack: maxStack);
            // Points the item back at its own object, so dropping the item can spawn a copy of
            // this template.
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            return drop;
        }

        /// <summary>A stack of the item in the bag, at the hotbar slot x (0-based) when given.</summary>
        private static ItemDrop.ItemData Carry(ItemDrop prefab, int stack = 1, int x = -1)
        {
            // Clones the template's item, so stacks in the bag never share state with the prefab.
            var item = prefab.m_itemData.Clone();
            item.m_stack = stack;
            // Given an x, the stack goes into that bag slot on row 0, the row the Hotbar buttons
            // use. Hotbar1 is x = 0 and Hotbar2 is x = 1.
            if (x >= 0) Put(item, x, 0);
            else Bag.AddItem(item);
            return item;
        }

        /// <summary>A piece with a collider at <paramref name="at"/>, costing the given items.</summary>
        private static Piece PieceAt(string name, Vector3 at, params (ItemDrop item, int amount, bool recover)[] cost)
        {
            // The capsule collider gives the player's view ray something to hit, so the piece can
            // be hovered.
            var go = Made(new GameObject(name));
            go.transform.position = at;
            go.AddComponent<CapsuleCollider>().radius = 0.5f;
            var piece = go.AddComponent<Piece>();
            piece.m_name = name;
            // Each tuple becomes one requirement. The recover flag lets a test set materials that
            // may be handed back and materials that are not.
            piece.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = c.item, m_amount = c.amount, m_recover = c.recover }).ToArray();
            return piece;
        }

        /// <summary>A hammer in hand whose table holds the given piece (selected).</summary>
        private static ItemDrop.ItemData Hammer(Piece selected)
        {
            // Moves the selected piece far away, so it is never hovered or repaired by mistake.
            selected.transform.position = new Vector3(0f, -1000f, 0f);
            // The table holds only this piece, so it is the one the hammer uses.
            var table = Made(new GameObject("HammerTable")).AddComponent<PieceTable>();
            table.m_pieces.Add(selected.gameObject);
            var hammer = Item("망치", ItemDrop.ItemData.ItemType.Tool);
            hammer.m_shared.m_buildPieces = table;
            Bag.AddItem(hammer);
            Me.EquipItem(hammer, false);
            return hammer;
        }

        // ---- CNV-1 ----

        [Fact]
        public void CarryWeight_FollowsTheCfgFile_ASecondLater()
        {
            // The first assertion expects the config file to hold the base carry weight line at
            // 300 when the test starts.
            Fresh();
            Host.Host.Wait(2f);
            try
            {
                Assert.Equal(300f, MaxCarryWeight());
                // Rewrites the config file on disk, not the setting object, so only the file
                // watcher can bring the value of 450 into the game.
                File.WriteAllText(HostFixture.CfgPath, File.ReadAllText(HostFixture.CfgPath).Replace("기본 최대 무게 = 300", "기본 최대 무게 = 450"));
                // Real time has to pass here, because file change events arrive on wall-clock time
                // and not on host steps.
                StepReal(2f);
                Assert.Equal(450f, PlayerModule.BaseCarryWeight.Value);
                Assert.Equal(450f, MaxCarryWeight());
                Assert.Equal(PlayerModule.AutoPickupRange.Value, Me.m_autoPickupRange);
                Assert.Equal(PlayerModule.MaxPlaceDistance.Value, Me.m_maxPlaceDistance);
            }
            finally
            {
                // Puts the setting object back to 300 and waits just over a second, the delay the
                // test names expect changes to need.
                PlayerModule.BaseCarryWeight.Value = 300f;
                Host.Host.Wait(1.1f);
                CleanUp();
            }
        }

        /// <summary>
        /// With the player and build sections both off, expects carry weight 300, auto-pickup range
        /// 2 and place distance 8, which the test name calls the game's own limits.
        /// </summary>
        [Fact]
        public void PlayerSectionOff_GivesBackTheGamesOwnLimits()
        {
            Fresh();
            PlayerModule.PlayerOn.Value = false;
            PlayerModule.BuildOn.Value = false;
            try
            {
                Host.Host.Wait(1.1f);
                Assert.Equal((300f, 2f, 8f), (Me.m_maxCarryWeight, Me.m_autoPickupRange, Me.m_maxPlaceDistance));
            }
            finally
            {
                PlayerModule.PlayerOn.Value = true;
                PlayerModule.BuildOn.Value = true;
                Host.Host.Wait(1.1f);
                CleanUp();
            }
        }

        // ---- CNV-2 ----

        [Fact]
        public void Belt_AddsTheBonusOfTheSetting_WhileWorn()
        {
            Fresh();
            var belt = Prefab("힘의 허리띠", ItemDrop.ItemData.ItemType.Utility, 1);
            belt.m_itemData.m_shared.m_equipStatusEffect = new SE_Stats { name = "BeltStrength", m_addMaxCarryWeight = 150f };
            // The setting, 250, differs from the effect's own 150, so the expected 550 (300 + 250)
            // shows that the setting's bonus is applied and not the 150.
            PlayerModule.MegingjordBonus.Value = 250f;
            try
            {
                Carry(belt, 1, 0);
                Press("Hotbar1");
                // Hotbar1 equips the belt from slot 0, and the second press takes it off again,
                // which brings the limit back to the 300 base.
                Assert.Equal(550f, MaxCarryWeight());
                Press("Hotbar1");
                Assert.Equal(300f, MaxCarryWeight());
            }
            finally
            {
                PlayerModule.MegingjordBonus.Value = 150f;
                CleanUp();
            }
        }

        // ---- CNV-3 ----

        [Theory]
        [InlineData(0.5f, 39f)]
        [InlineData(0f, 40f)]
        public void Death_LowersSkillsByTheFactor(float factor, float left)
        {
            Fresh();
            var swords = Me.GetSkills().GetSkill(Skills.SkillType.Swords);
            swords.m_level = 40f;
            PlayerModule.DeathPenaltyPct.Value = factor;
            try
            {
                // Damage of 10000 kills the player outright, so the death penalty runs with the
                // factor set above.
                Me.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 10000f } });
                Assert.True(Me.IsDead());
                // Swords starts at level 40. The expected level is 39 with factor 0.5 and stays 40
                // with factor 0, compared to three decimal places.
                Assert.Equal(left, swords.m_level, 3);
            }
            finally
            {
                PlayerModule.DeathPenaltyPct.Value = 0f;
                Me.OnSpawned();
                swords.m_level = 0f;
                CleanUp();
            }
        }

        // ---- CNV-4, CNV-5 ----

        private static float RestedTime()
        {
            // Adds a new Rested effect with the reset flag, reads the time the game gave it, then
            // removes it, so each call measures again under the current settings.
            var rested = Me.GetSEMan().AddStatusEffect(new SE_Rested { name = "Rested" }, true);
            float ttl = rested.m_ttl;
            Me.GetSEMan().RemoveStatusEffect(rested.NameHash());
            return ttl;
        }

        [Fact]
        public void Rested_LastsTheSettingsSecondsPerComfortLevel()
        {
            Fresh();
            PieceAt("모닥불", Spot + new Vector3(2f, 0f, 0f));
            PieceAt("의자", Spot + new Vector3(-2f, 0f, 0f));
            try
            {
                // Two pieces lie 2 units from the player. At 60 seconds per comfort level the
                // expected time is 300 + 2 × 60 = 420, and at 120 it is 540.
                Assert.Equal(300f + 2 * 60f, RestedTime());
                PlayerModule.RestedPerComfort.Value = 120f;
                Assert.Equal(300f + 2 * 120f, RestedTime());
            }
            finally
            {
                PlayerModule.RestedPerComfort.Value = 60f;
                CleanUp();
            }
        }

        [Fact]
        public void Comfort_CountsPiecesWithinTheSettingsRadius()
        {
            Fresh();
            PieceAt("모닥불", Spot + new Vector3(30f, 0f, 0f));
            try
            {
                // The piece lies 30 units away. The test expects it to add 60 seconds (360) while
                // the comfort radius is 50, and to add nothing (300) once the radius is 20.
                Assert.Equal(360f, RestedTime());
                PlayerModule.ComfortRadius.Value = 20f;
                Assert.Equal(300f, RestedTime());
            }
            finally
            {
                PlayerModule.ComfortRadius.Value = 50f;
                CleanUp();
            }
        }

        // ---- CNV-6 ----

        [Fact]
        public void Buffs_OutliveALogout_ButNotADeath()
        {
            Fresh();
            var potion = new SE_Stats { name = "Potion_test", m_ttl = 600f };
            // The effect is also registered in the ObjectDB, so saved data that names it can be
            // matched back to it when the character loads.
            ObjectDB.instance.m_StatusEffects.Add(potion);
            try
            {
                Me.GetSEMan().AddStatusEffect(potion, true);
                // Ten seconds pass before saving, so the reload can show that the remaining time
                // was kept and not reset to 600.
                Host.Host.Wait(10f);
                var save = new ZPackage();
                Me.Save(save);
                // The next session starts without effects and loads the character.
                Me.GetSEMan().RemoveStatusEffect(potion.NameHash());
                // Loads from a copy of the saved bytes, then calls OnSpawned, the point where the
                // kept effects are expected back on the player.
                Me.Load(new ZPackage(save.GetArray()));
                Me.OnSpawned();
                var back = Me.GetSEMan().GetStatusEffect(potion.NameHash());
                Assert.NotNull(back);
                // 600 − 10 = 590 seconds remaining, compared to zero decimal places.
                Assert.Equal(590f, back.GetRemaningTime(), 0);

                // The character store holds the kept-buff entry after a load. A death is expected
                // to delete it, so buffs do not come back after dying.
                Assert.NotNull(CharStore.Get(BuffKeep.Key));
                Me.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 10000f } });
                Assert.Null(CharStore.Get(BuffKeep.Key));
            }
            finally
            {
                Me.GetSEMan().RemoveStatusEffect(potion.NameHash());
                ObjectDB.instance.m_StatusEffects.Remove(potion);
                Me.OnSpawned();
                CleanUp();
            }
        }

        // ---- CNV-7 ----

        [Fact]
        public void OpeningAStation_RepairsEveryWornItemItCan()
        {
            Fresh();
            // A workbench at the player's spot, with its name set for the recipes and the station
            // check below.
            var bench = Made(new GameObject("piece_workbench")).AddComponent<CraftingStation>();
            bench.transform.position = Spot;
            bench.m_name = "$piece_workbench";
            var sword = Prefab("검", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
            var axe = Prefab("도끼", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
            // A recipe for each weapon that names this bench is what links the worn item to a
            // station that can repair it.
            var recipes = new[] { sword, axe }.Select(p => new Recipe { m_item = p, m_craftingStation = bench }).ToList();
            ObjectDB.instance.m_recipes.AddRange(recipes);
            try
            {
                var items = new[] { Carry(sword), Carry(axe) };
                foreach (var it in items)
                {
                    it.m_shared.m_useDurability = true;
                    it.m_durability = 10f;
                }
                Me.m_currentStation = bench;
                // Both weapons start at durability 10 with durability enabled. Opening the
                // inventory at the bench is expected to bring both to 100 at once.
                OpenInventory();
                Assert.All(items, it => Assert.Equal(100f, it.m_durability));
            }
            finally
            {
                foreach (var r in recipes) ObjectDB.instance.m_recipes.Remove(r);
                CleanUp();
            }
        }

        // ---- CNV-8 ----

        /// <summary>Counts the effects spawned in the world.</summary>
        private sealed class EffectProbe : MonoBehaviour
        {
            /// <summary>
            /// Counts the effect copies made during the test. It is reset before the action and
            /// read after it.
            /// </summary>
            public static int Count;
            /// <summary>
            /// The template is parked at y -3000 before this component is added, so its own Awake
            /// is not counted, and only copies spawned near the test spot are.
            /// </summary>
            public void Awake() { if (transform.position.y > -100f) Count++; }
        }

        [Fact]
        public void HammerRepair_MendsEveryDamagedPieceInTheRadius_WithOneEffect()
        {
            Fresh();
            var repair = PieceAt("수리", Vector3.zero);
            var hammer = Hammer(repair);
            hammer.m_shared.m_attack.m_attackStamina = 5f;
            var vfx = Made(new GameObject("vfx_repair"));
            // Parked below the -100 line before EffectProbe is added, so the template's Awake does
            // not count.
            vfx.transform.position = new Vector3(0f, -3000f, 0f);
            vfx.AddComponent<EffectProbe>();
            // Walls 2, 3.5 and 6.5 units in front of the player. The second is 1.5 from the first
            // and the third is 4.5 from it.
            var walls = new[] { 2f, 3.5f, 6.5f }.Select(z => PieceAt("벽", Spot + new Vector3(0f, 0f, z))).ToList();
            var wear = walls.Select(w =>
            {
                w.m_placeEffect.m_effectPrefabs = new[] { vfx };
                var x = w.gameObject.AddComponent<WearNTear>();
                x.m_damage = 50f;
                return x;
            }).ToList();
            // Reset only after every wall and the template are set up, so the count covers the
            // repair press and nothing else.
            EffectProbe.Count = 0;
            try
            {
                // Looking 45 degrees down makes the wall at 2 units the hovered piece, and the
                // repair centres on that piece.
                Look(45f);
                Assert.Equal(walls[0], Me.GetHoveringPiece());
                Press("Attack");
                // Each wall starts with 50 damage. The two nearer walls are expected to be fully
                // repaired and the far one to stay at half health.
                Assert.Equal(new[] { 1f, 1f, 0.5f }, wear.Select(w => w.GetHealthPercentage()));
                // Three walls are mended but only one repair effect is expected.
                Assert.Equal(1, EffectProbe.Count);
            }
            finally
            {
                // Destroys the spawned effect copies. Only the template was registered through
                // Made.
                foreach (var e in Object.FindObjectsByType<EffectProbe>(FindObjectsSortMode.None)) if (e.gameObject != vfx) Object.DestroyImmediate(e.gameObject);
                CleanUp();
            }
        }

        // ---- CNV-9 ----

        [Fact]
        public void OneHandWeapon_BringsTheBestShield_AndTakesItAway()
        {
            Fresh();
            var sword = Carry(Prefab("검", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1), 1, 0);
            var small = Carry(Prefab("작은 방패", ItemDrop.ItemData.ItemType.Shield, 1));
            var big = Carry(Prefab("큰 방패", ItemDrop.ItemData.ItemType.Shield, 1));
            // The larger block power decides which shield comes with the weapon. The test expects
            // the 30 shield to be chosen over the 10 one.
            small.m_shared.m_blockPower = 10f;
            big.m_shared.m_blockPower = 30f;
            try
            {
                Press("Hotbar1");
                Assert.Same(sword, Me.GetRightItem());
                Assert.Same(big, Me.GetCurrentBlocker());
                // The second press puts the sword away, and the shield that came with it is
                // expected to go too.
                Press("Hotbar1");
                Assert.Null(Me.GetRightItem());
                Assert.False(big.m_equipped);
            }
            finally { CleanUp(); }
        }

        // ---- CNV-10 ----

        [Fact]
        public void Swimming_KeepsAndChangesHandItems_AtTheSettingsSpeed()
        {
            Fresh();
            var sword = Carry(Prefab("검", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1));
            var axe = Carry(Prefab("도끼", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1), 1, 1);
            Me.EquipItem(sword, false);
            try
            {
                // Raises the water 3 units above the player and pushes it forward, so after one
                // second it is swimming.
                Me.m_waterLevel = Spot.y + 3f;
                Me.SetControls(Vector3.forward, false, false);
                Host.Host.Wait(1f);
                Assert.True(Me.IsSwimming());
                Assert.Same(sword, Me.GetRightItem());
                // Hotbar2 is slot 1, where the axe lies. Changing weapons is expected to work in
                // the water.
                Press("Hotbar2");
                Assert.Same(axe, Me.GetRightItem());
                Host.Host.Wait(2f);
                // After two more seconds of swimming forward, the speed is expected to exceed 3,
                // which reflects the swim speed setting.
                Assert.True(Me.m_currentVel.magnitude > 3f);
            }
            finally
            {
                Me.m_waterLevel = -10000f;
                Me.SetControls(Vector3.zero, false, false);
                Me.m_currentVel = Vector3.zero;
                CleanUp();
            }
        }

        // ---- CNV-11 ----

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Equip_TakesNoWait_WhenInstant(bool instant)
        {
            Fresh();
            var sword = Carry(Prefab("검", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1), 1, 0);
            PlayerModule.InstantEquip.Value = instant;
            try
            {
                // The button is held and not released. On the first frame the sword is expected to
                // be in hand only when equipping is instant, and by the second frame it is in hand
                // either way.
                ZInput.SetButton("Hotbar1", true);
                Host.Host.Step(1);
                Assert.Equal(instant, sword.m_equipped);
                Host.Host.Step(1);
                Assert.True(sword.m_equipped);
            }
            finally
            {
                PlayerModule.InstantEquip.Value = true;
                CleanUp();
            }
        }

        // ---- CNV-12, CNV-13 ----

        /// <summary>A fire resistance mead (in the ObjectDB) lasting 0.1 minutes by the setting.</summary>
        private static ItemDrop Mead()
        {
            var mead = Prefab("내성 물약", ItemDrop.ItemData.ItemType.Consumable, 10);
            var fx = Made(new GameObject("vfx_mead"));
            fx.transform.position = new Vector3(0f, -3000f, 0f);
            // Has a 600 second time of its own, so the 6 second time checked later can come only
            // from the setting. It also gets a start message and a start effect, which the redrink
            // test looks for.
            var se = new SE_Stats { name = "Potion_fireresist", m_ttl = 600f, m_startMessage = "불 내성" };
            se.m_mods.Add(new HitData.DamageModPair { m_modifier = HitData.DamageModifier.Resistant });
            se.m_startEffects.m_effectPrefabs = new[] { fx };
            mead.m_itemData.m_shared.m_consumeStatusEffect = se;
            ObjectDB.instance.m_items.Add(mead.gameObject);
            // 0.1 minutes is 6 seconds, so the half-time and expiry checks need only a few seconds
            // of waiting.
            PlayerModule.ResistMeadMinutes.Value = 0.1f;
            return mead;
        }

        private static void DropMead(ItemDrop mead)
        {
            // Sets the duration back to 25 minutes and takes the mead out of the ObjectDB.
            PlayerModule.ResistMeadMinutes.Value = 25f;
            ObjectDB.instance.m_items.Remove(mead.gameObject);
        }

        [Fact]
        public void Redrinking_PlaysTheStartMessageAndEffectsAgain()
        {
            Fresh();
            var mead = Mead();
            try
            {
                Carry(mead, 2, 0);
                // Marks the host log position, so only messages from this test are counted.
                int mark = HostFixture.Mark;
                Press("Hotbar1");
                var first = Me.GetSEMan().GetStatusEffect("Potion_fireresist".GetStableHashCode()).m_startEffectInstances[0];
                // 3.5 seconds is past half of the 6 second time, so the second drink is accepted.
                Host.Host.Wait(3.5f);
                Press("Hotbar1");
                Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(HostFixture.Since(mark), "불 내성").Count);
                var se = Me.GetSEMan().GetStatusEffect("Potion_fireresist".GetStableHashCode());
                // Unity's overloaded == reports a destroyed object as null. The first start effect
                // is expected to be destroyed, and a new one made in its place.
                Assert.True(first == null);
                Assert.True(se.m_startEffectInstances[0] != null);
            }
            finally
            {
                Me.GetSEMan().RemoveStatusEffect("Potion_fireresist".GetStableHashCode());
                DropMead(mead);
                CleanUp();
            }
        }

        [Fact]
        public void ResistMead_LastsTheSettingsMinutes_AndCanBeDrunkAgainAtHalfTime()
        {
            Fresh();
            var mead = Mead();
            try
            {
                // Three bottles: the first drink takes one, a refused drink takes none, and a
                // drink after half time takes another.
                var bottles = Carry(mead, 3, 0);
                Press("Hotbar1");
                var se = Me.GetSEMan().GetStatusEffect("Potion_fireresist".GetStableHashCode());
                // 0.1 minutes × 60 = 6 seconds.
                Assert.Equal(6f, se.m_ttl);
                Host.Host.Wait(1f);
                // One second in, more than half of the time is left, so the drink is expected to
                // be refused and the stack stays at 2.
                Press("Hotbar1");
                Assert.Equal(2, bottles.m_stack);
                // Now 3.5 seconds have passed, so under half of the 6 seconds is left and drinking
                // is allowed. The time left is then expected to be back near 6.
                Host.Host.Wait(2.5f);
                Press("Hotbar1");
                Assert.Equal(1, bottles.m_stack);
                Assert.True(se.GetRemaningTime() > 5.9f);
            }
            finally
            {
                Me.GetSEMan().RemoveStatusEffect("Potion_fireresist".GetStableHashCode());
                DropMead(mead);
                CleanUp();
            }
        }

        // ---- CNV-14 ----

        [Theory]
        [InlineData(0.5f, true, 2.8f)]
        [InlineData(0.5f, false, 3f)]
        public void ItemWeight_IsScaled_AndTruncated(float factor, bool truncate, float weight)
        {
            Fresh();
            var ore = Carry(Prefab("구리 광석"), 4);
            ore.m_shared.m_weight = 1.5f;
            PlayerModule.ItemWeightPct.Value = factor;
            PlayerModule.WeightTruncate.Value = truncate;
            // Four ore at 1.5 each with factor 0.5 is 4 × 0.75 = 3 without truncation. The
            // truncated value, 2.8, equals 4 × 0.7.
            try { Assert.Equal(weight, ore.GetWeight(), 3); }
            finally
            {
                PlayerModule.ItemWeightPct.Value = 0.5f;
                PlayerModule.WeightTruncate.Value = true;
                CleanUp();
            }
        }

        // ---- CNV-15 ----

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DroppedItem_Floats(bool floats)
        {
            Fresh();
            var stone = Prefab("돌");
            // A network view and a rigidbody give the template what a dropped copy needs in the
            // world.
            stone.gameObject.AddComponent<ZNetView>();
            stone.gameObject.AddComponent<Rigidbody>();
            PlayerModule.ItemsFloat.Value = floats;
            try
            {
                var carried = Carry(stone, 5);
                Me.DropItem(Bag, carried, 2);
                // The newest ItemDrop instance is taken as the copy just dropped, and it is
                // registered for CleanUp. Two of the five are expected to have left the bag.
                var dropped = Made(ItemDrop.s_instances.Last());
                Assert.Equal(2, dropped.m_itemData.m_stack);
                var floating = dropped.GetComponent<Floating>();
                Assert.Equal(floats, floating != null);
                // When floating is on, a Floating component with a water level offset of 0.5 is
                // expected.
                if (floats) Assert.Equal(0.5f, floating.m_waterLevelOffset);
            }
            finally
            {
                PlayerModule.ItemsFloat.Value = true;
                CleanUp();
            }
        }

        // ---- CNV-16 ----

        [Fact]
        public void DroppedItems_GoAfterTheSettingsTime_ButFoodNearATamedEaterStays()
        {
            Fresh();
            var stone = Prefab("돌");
            var berries = Prefab("산딸기", ItemDrop.ItemData.ItemType.Consumable);
            var boar = Made(new GameObject("boar"));
            boar.transform.position = Spot + new Vector3(5f, 0f, 0f);
            // A tamed animal 5 units from the spot that eats berries. Dropped berries close to it
            // are expected to survive the despawn timer.
            boar.AddComponent<MonsterAI>().m_consumeItems.Add(berries);
            boar.AddComponent<Character>().m_tamed = true;
            PlayerModule.DroppedItemSeconds.Value = 30f;
            try
            {
                Me.DropItem(Bag, Carry(stone), 1);
                var droppedStone = Made(ItemDrop.s_instances.Last());
                Me.DropItem(Bag, Carry(berries), 1);
                var droppedFood = Made(ItemDrop.s_instances.Last());
                // The player moves 100 units away before the wait, so it stays out of the drop
                // area.
                Me.transform.position = Spot + new Vector3(100f, 0f, 0f);
                // 61 seconds is well past the 30 second despawn time. The stone is expected to be
                // gone and the berries still present.
                Host.Host.Wait(61f);
                Assert.True(droppedStone == null);
                Assert.True(droppedFood != null);
            }
            finally
            {
                PlayerModule.DroppedItemSeconds.Value = 300f;
                CleanUp();
            }
        }

        // ---- CNV-17 ----

        /// <summary>Notes the gather drop factor in force when a drop is made.</summary>
        private sealed class FactorProbe : MonoBehaviour
        {
            public static readonly List<float> Seen = new List<float>();
            /// <summary>
            /// The ore template is parked at y -2000, so only drops spawned near the spot record
            /// the factor at the moment of their creation.
            /// </summary>
            public void Awake() { if (transform.position.y > -100f) Seen.Add(GatherDrops.Mult()); }
        }

        [Fact]
        public void MiningFellingAndPicking_DropUnderTheGatherFactor()
        {
            Fresh();
            var ore = Prefab("구리 광석");
            ore.gameObject.AddComponent<FactorProbe>();
            var rock = Made(new GameObject("rock"));
            rock.transform.position = Spot + new Vector3(0f, 0f, 2f);
            // A child collider, which the mine hit passes as m_hitCollider. It is not registered
            // through Made, but it is destroyed along with its parent rock.
            var part = new GameObject("area");
            part.transform.SetParent(rock.transform, false);
            part.AddComponent<CapsuleCollider>();
            rock.AddComponent<ZNetView>();
            var mine = rock.AddComponent<MineRock5>();
            mine.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = ore.gameObject });
            var bush = Made(new GameObject("bush"));
            bush.transform.position = Spot + new Vector3(0f, 0f, 1.5f);
            bush.AddComponent<CapsuleCollider>();
            bush.AddComponent<ZNetView>();
            bush.AddComponent<Pickable>().m_itemPrefab = ore.gameObject;
            var birch = Made(new GameObject("birch"));
            birch.transform.position = Spot + new Vector3(3f, 0f, 0f);
            birch.AddComponent<ZNetView>();
            var tree = birch.AddComponent<TreeBase>();
            tree.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = ore.gameObject });
            FactorProbe.Seen.Clear();
            try
            {
                // Mining and felling are triggered with heavy damage from the player, and picking
                // through the RPC below, so each source drops one ore.
                mine.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1000f }, m_hitCollider = part.GetComponent<Collider>(), m_attacker = Me });
                tree.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1000f }, m_attacker = Me });
                // A pick reaches the bush's owner as its RPC.
                bush.GetComponent<ZNetView>().InvokeRPC("RPC_Pick", 0);
                // Each of the three drops is expected to see a factor of 5. Afterwards the factor
                // is expected to be back to 1, so it applies only while a drop is being made.
                Assert.Equal(new[] { 5f, 5f, 5f }, FactorProbe.Seen);
                Assert.Equal(1f, GatherDrops.Mult());
            }
            finally
            {
                // Destroys the spawned ore copies, which carry FactorProbe from the template. The
                // template itself is left for CleanUp.
                foreach (var d in ItemDrop.s_instances.Where(d => d.GetComponent<FactorProbe>() != null && d != ore).ToList()) Object.DestroyImmediate(d.gameObject);
                CleanUp();
            }
        }

        // ---- CNV-18 ----

        [Fact]
        public void RemovedPiece_GivesAllItsMaterialsBackIntoTheBag()
        {
            Fresh();
            var wood = Prefab("나무");
            var resin = Prefab("송진");
            // Three wood that may be recovered and two resin that may not. Both are expected back
            // in full, so the recover flag does not limit what is returned.
            var wall = PieceAt("벽", Spot + new Vector3(0f, 0f, 2f), (wood, 3, true), (resin, 2, false));
            Hammer(PieceAt("바닥", Vector3.zero, (wood, 1, true)));
            try
            {
                Look(45f);
                Press("Remove");
                // Three more frames let the removal finish before the wall and the bag are
                // checked.
                Host.Host.Step(3);
                Assert.True(wall == null);
                Assert.Equal(3, Bag.CountItems("나무", -1, true));
                Assert.Equal(2, Bag.CountItems("송진", -1, true));
            }
            finally { CleanUp(); }
        }

        // ---- CNV-19 ----

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void Hammer_RemovesAShip_OnlyWithNoOneElseAboard(bool someoneElse, bool removed)
        {
            Fresh();
            var wood = Prefab("나무");
            var boat = PieceAt("뗏목", Spot + new Vector3(0f, 0f, 2f), (wood, 10, true));
            // The boat is marked as not removable, so its removal here depends only on who is
            // aboard.
            boat.m_canBeRemoved = false;
            var ship = boat.gameObject.AddComponent<Ship>();
            ship.m_players.Add(Me);
            // A second player is added to the ship only in the case that has someone else aboard.
            var other = someoneElse ? Made(new GameObject("other")).AddComponent<Player>() : null;
            if (other != null) ship.m_players.Add(other);
            Hammer(PieceAt("바닥", Vector3.zero, (wood, 1, true)));
            try
            {
                Look(45f);
                Press("Remove");
                Host.Host.Step(3);
                // With only this player aboard, the boat is expected to be removed and all 10 wood
                // returned. With another player aboard, it is expected to stay and no wood comes
                // back.
                Assert.Equal(removed, boat == null);
                Assert.Equal(removed ? 10 : 0, Bag.CountItems("나무", -1, true));
            }
            finally { CleanUp(); }
        }
    }
}
