/*
 * Drives the farming, mining and drop features through the hosted game loop. Each test builds its
 * own objects, sets input buttons and config values, steps the host frames, and then asserts on
 * the planted pieces, bag counts, health or hover text that result. A shared crop template, made
 * once by Crop, backs the cultivator setup, the drag helpers and the Planted listing, and both
 * Planted and Cleanup leave it out. Tests that change a config entry or a button put it back in a
 * finally block, so later tests in the Host collection start from the same state.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Meldador.Convenience;
using Meldador.Farm.Plant;
using TMPro;
using UnityEngine;
using Xunit;
using static Meldador.Tests.World;

namespace Meldador.Tests
{
    [Collection("Host")]
    public class FarmTests
    {
        /// <summary>
        /// The seed item's name. Crop uses it for the requirement and HoldCultivator puts the same
        /// name in the bag, so CountItems on it measures exactly what planting took.
        /// </summary>
        private const string Seeds = "시험 씨앗";
        /// <summary>
        /// Templates shared by every test for the whole run: _crop is the plantable piece and
        /// _grown the pickable it grows into. Neither is ever destroyed, which is why the listings
        /// and Cleanup skip _crop.
        /// </summary>
        private static GameObject _crop, _grown;

        /// <summary>A crop planted with one seed that grows into a pickable; both prefabs are registered with the scene once.</summary>
        private static Piece Crop()
        {
            // Built on first use only, so later calls reuse the prefabs and never add them to the
            // scene's prefab list twice.
            if (_crop == null)
            {
                var seed = new GameObject("TestSeeds").AddComponent<ItemDrop>();
                // The templates sit 1000 m below the origin, away from the ground where the tests
                // aim, plant and pick.
                seed.transform.position = new Vector3(0f, -1000f, 0f);
                seed.m_itemData = Item(Seeds, maxStack: 50);
                _grown = new GameObject("Pickable_TestCrop");
                _grown.transform.position = new Vector3(0f, -1000f, 0f);
                _grown.AddComponent<ZNetView>();
                _grown.AddComponent<CapsuleCollider>().radius = 0.3f;
                _grown.AddComponent<Pickable>();
                _crop = new GameObject("sapling_testcrop");
                _crop.transform.position = new Vector3(0f, -1000f, 0f);
                // The plant links the sapling to the pickable. A harvested pickable is traced back
                // to this crop through that link for replanting and for its hover text.
                _crop.AddComponent<Plant>().m_grownPrefabs = new[] { _grown };
                var piece = _crop.AddComponent<Piece>();
                piece.m_name = "시험 작물";
                // One seed per crop, so a 3×2 drag needs six; the seed counts in the tests below
                // are built on this.
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = seed, m_amount = 1 } };
                ZNetScene.instance.m_prefabs.Add(_grown);
                ZNetScene.instance.m_prefabs.Add(_crop);
                // One frame lets the plugin see the prefab list's new size and pick up the new
                // crop.
                Host.Host.Step(1);
            }
            return _crop.GetComponent<Piece>();
        }

        private static void HoldCultivator(int seeds)
        {
            // Starts from an empty bag at the origin so that seed counts and planted positions
            // come out exact.
            Gui.Hide();
            ClearBag();
            Me.transform.position = Vector3.zero;
            // A fresh piece table whose only entry is the crop, so the tool's selected piece is
            // the crop unless a test adds more.
            var table = new GameObject("CultivatorPieces").AddComponent<PieceTable>();
            table.m_pieces.Add(Crop().gameObject);
            var tool = Item("쇠스랑", ItemDrop.ItemData.ItemType.Tool);
            tool.m_shared.m_buildPieces = table;
            Bag.AddItem(tool);
            Me.EquipItem(tool, false);
            Bag.AddItem(Item(Seeds, stack: seeds, maxStack: 50));
        }

        private static void Look(float pitch)
        {
            // Half the pitch in radians, for a rotation about the x axis: 45 gives the sine and
            // cosine of π/8, which tilts the view 45° down.
            float half = pitch * (float)System.Math.PI / 360f;
            Me.transform.rotation = new Quaternion(Mathf.Sin(half), 0f, 0f, Mathf.Cos(half));
            // Two frames let the placement ghost follow the new aim before a test reads or presses
            // anything.
            Host.Host.Step(2);
        }

        /// <summary>Presses where the ground is 2 m ahead and drags to 4 m ahead, 1 m to the right: 3 rows of 2 at 1 m.</summary>
        private static void DragThreeByTwo()
        {
            // At 45° the ground point is 2 m ahead, so the drag starts at (0, 2). From x = 1, tan
            // 26.565° is 0.5, so the release point is 4 m ahead at (1, 4). That gives rows z = 2,
            // 3, 4 and columns x = 0, 1.
            Look(45f);
            ZInput.SetButton("Attack", true);
            Host.Host.Step(2);
            Me.transform.position = new Vector3(1f, 0f, 0f);
            Look(26.565f);
        }

        /// <summary>
        /// Lists the test crops in the world as "x,z" with at most one decimal, leaving out the
        /// template and the ghost. Sorting makes the assertions independent of the order of
        /// planting.
        /// </summary>
        private static string[] Planted() =>
            Piece.s_allPieces.Where(p => p.m_name == "시험 작물" && p.gameObject != _crop && p.gameObject != Me.m_placementGhost)
                .Select(p => p.transform.position.x.ToString("0.#", CultureInfo.InvariantCulture) + "," + p.transform.position.z.ToString("0.#", CultureInfo.InvariantCulture))
                .OrderBy(s => s).ToArray();

        private static void Cleanup(params Object[] made)
        {
            // Releases every held input and turns the grid off first. The step after it lets any
            // drag in progress end before the crops are removed.
            ZInput.SetButton("Attack", false);
            ZInput.SetButton("Use", false);
            Input.SetKey(KeyCode.LeftShift, false);
            Grid.Toggled = false;
            Host.Host.Step(2);
            ClearBag();
            // Destroys every test crop, the ghost included, but never the shared template.
            foreach (var p in Piece.s_allPieces.Where(p => p.m_name == "시험 작물" && p.gameObject != _crop).ToList()) Object.DestroyImmediate(p.gameObject);
            foreach (var o in made) if (o != null) Object.DestroyImmediate(o);
            Me.transform.position = Vector3.zero;
            Me.transform.rotation = Quaternion.identity;
            Host.Host.Step(2);
        }

        /// <summary>A rock whose areas stand at the given points.</summary>
        private static MineRock5 Rock(params Vector3[] areas)
        {
            var go = new GameObject("MineRock_Test");
            go.AddComponent<ZNetView>();
            foreach (var at in areas)
            {
                var area = new GameObject("area");
                area.transform.SetParent(go.transform);
                area.transform.position = at;
                area.AddComponent<CapsuleCollider>().radius = 0.3f;
            }
            // MineRock5 is added after the child areas exist, because the tests read m_hitAreas
            // right away and it must find their colliders when it is added.
            return go.AddComponent<MineRock5>();
        }

        private static HitData PickaxeHit(MineRock5 rock, float damage)
        {
            // Always hits the first area, at that area's own position, with Me as the attacker.
            var c = rock.m_hitAreas[0].m_collider;
            var hit = new HitData { m_skill = Skills.SkillType.Pickaxes, m_hitCollider = c, m_attacker = Me, m_point = c.transform.position };
            hit.m_damage.m_damage = damage;
            return hit;
        }

        [Theory]
        [InlineData("", new[] { 60f, 60f, 60f, 60f, 80f })]   // 40 × 2 shared by the four areas within 3 m
        [InlineData("minerock_t", new[] { 40f, 80f, 80f, 80f, 80f })]   // an excluded rock: only the area hit
        public void AreaMining_PickaxeHitOnOneArea_DamagesTheLiveAreasWithinTheRadius(string exclude, float[] health)
        {
            // The areas stand 0, 1, 2 and 1 m from the first, and one stands 8 m away. The far
            // area ends at 80 in both rows, so 80 is an undamaged area's health. When shared, 80
            // split four ways takes 20 each, leaving 60; when excluded, the first area alone loses
            // the full 40.
            var rock = Rock(new Vector3(20f, 0f, 20f), new Vector3(21f, 0f, 20f), new Vector3(22f, 0f, 20f), new Vector3(20f, 0f, 21f), new Vector3(28f, 0f, 20f));
            Meldador.Farm.Mining.AreaMining.Exclude.Value = exclude;
            try
            {
                rock.Damage(PickaxeHit(rock, 40f));
                // Three frames let the spread damage land before health is read.
                Host.Host.Step(3);
                Assert.Equal(health, rock.m_hitAreas.Select(a => a.m_health));
            }
            finally
            {
                Meldador.Farm.Mining.AreaMining.Exclude.Value = "";
                Object.DestroyImmediate(rock.gameObject);
            }
        }

        [Fact]
        public void DragPlant_DragWithACrop_PlantsA3x2Grid_TakingSeedsAndStaminaForSix()
        {
            HoldCultivator(10);
            // 5 stamina per crop: six crops taken from 75 leave 45. The upper bound of 46 allows
            // for regeneration during the frames stepped.
            Me.GetRightItem().m_shared.m_attack.m_attackStamina = 5f;
            // Stamina is spent only when the no-combat stamina rule of Combat is off.
            Meldador.Combat.Plugin.ST_Enabled.Value = false;
            try
            {
                DragThreeByTwo();
                // Set after the drag started, so only the planting on release is measured.
                Me.m_stamina = 75f;
                ZInput.SetButton("Attack", false);
                Host.Host.Step(6);
                Assert.Equal(new[] { "0,2", "0,3", "0,4", "1,2", "1,3", "1,4" }, Planted());
                // Ten seeds minus one for each of the six cells.
                Assert.Equal(4, Bag.CountItems(Seeds, -1, true));
                Assert.InRange(Me.m_stamina, 45f, 46f);
            }
            finally { Meldador.Combat.Plugin.ST_Enabled.Value = true; Cleanup(); }
        }

        [Theory]
        [InlineData(false, 10)]
        [InlineData(true, 10)]
        [InlineData(false, 3)]
        public void DragPlant_TakenCellsAndMissingSeeds_AreSkipped_OrNothingWhenPartialIsPrevented(bool preventPartial, int seeds)
        {
            var partial = Shared.File.Bind(Shared.P("Meldador.Farm", "4. 난이도"), "일부만 심기 방지", false);
            HoldCultivator(seeds);
            // A crop already at (1, 3) takes one of the six cells.
            Object.Instantiate(_crop, new Vector3(1f, 0f, 3f), Quaternion.identity);
            partial.Value = preventPartial;
            try
            {
                int mark = HostFixture.Mark;
                DragThreeByTwo();
                ZInput.SetButton("Attack", false);
                Host.Host.Step(6);
                // With partial planting prevented, nothing new is planted, leaving only the
                // existing crop and all 10 seeds. With 10 seeds, five cells are planted and one
                // skipped, leaving 5. With 3 seeds, (0,2), (0,3) and (1,2) are planted; (1,3) is
                // taken and (0,4), (1,4) lack seeds, so three are skipped and none are left.
                string[] expected = preventPartial ? new[] { "1,3" }
                    : seeds == 10 ? new[] { "0,2", "0,3", "0,4", "1,2", "1,3", "1,4" }
                    : new[] { "0,2", "0,3", "1,2", "1,3" };
                Assert.Equal(expected, Planted());
                Assert.Equal(preventPartial ? 10 : seeds == 10 ? 5 : 0, Bag.CountItems(Seeds, -1, true));
                // The summary message is checked only when the drag planted something.
                if (!preventPartial) Assert.Contains(seeds == 10 ? "5개 심음, 1칸 건너뜀" : "3개 심음, 3칸 건너뜀", HostFixture.Since(mark));
            }
            finally { partial.Value = false; Cleanup(); }
        }

        [Fact]
        public void DragPlant_WhileAligning_RunsAlongTheGhostsAxesInHalfMetreCells()
        {
            var extra = Shared.File.Bind(Shared.P("Meldador.Farm", "3. 격자"), "작물 간격 추가(m)", 0f);
            HoldCultivator(10);
            extra.Value = 0.2f;   // 1.2 m crop spacing: 1.5 m cells
            Grid.Toggled = true;
            try
            {
                Look(45f);
                ZInput.SetButton("Attack", true);
                Host.Host.Step(2);
                Me.transform.position = new Vector3(1.5f, 0f, 0f);
                Look(21.8f);   // the ground 5 m ahead
                ZInput.SetButton("Attack", false);
                Host.Host.Step(6);
                // Press 2 m ahead and release 5 m ahead from x = 1.5: the rows z = 2, 3.5, 5 step
                // by the 1.5 m cell, and the columns are x = 0 and 1.5.
                Assert.Equal(new[] { "0,2", "0,3.5", "0,5", "1.5,2", "1.5,3.5", "1.5,5" }, Planted());
            }
            finally { extra.Value = 0f; Cleanup(); }
        }

        [Fact]
        public void GridRotation_ATurnOutlivesTheGhostRebuiltForAnotherCrop_AndTheGridIsPlantedTurned()
        {
            HoldCultivator(10);
            // A second crop copied from the template and renamed, so Planted and Cleanup's name
            // filter leave it alone and it is destroyed as a made object instead.
            var other = Object.Instantiate(_crop, _crop.transform.position, Quaternion.identity);
            other.GetComponent<Piece>().m_name = "시험 작물 2";
            var table = Me.GetRightItem().m_shared.m_buildPieces;
            table.m_pieces.Add(other);
            // The second crop is selected and a scroll turns its ghost. Switching back to index 0
            // rebuilds the ghost for the first crop, and the turn must carry over.
            table.m_selectedPiece = 1;
            try
            {
                Look(45f);
                Input.SetScroll(new Vector2(0f, 1f));
                Host.Host.Step(2);
                table.m_selectedPiece = 0;
                DragThreeByTwo();
                ZInput.SetButton("Attack", false);
                Host.Host.Step(6);
                // The expected rotation is one scroll step of 22.5° about the y axis, built from
                // the half angle in radians the same way Look does.
                float half = 22.5f * (float)System.Math.PI / 360f;
                var turned = new Quaternion(0f, Mathf.Sin(half), 0f, Mathf.Cos(half));
                var crops = Piece.s_allPieces.Where(p => p.m_name == "시험 작물" && p.gameObject != _crop && p.gameObject != Me.m_placementGhost).ToList();
                Assert.Equal(6, crops.Count);
                Assert.All(crops, p => Assert.InRange(Quaternion.Angle(p.transform.rotation, turned), 0f, 0.1f));
            }
            finally { Me.m_placeRotation = 0; Cleanup(other); }
        }

        [Fact]
        public void GridSnap_TheGhostSitsOneCropSpacingFromAPlantedCrop()
        {
            HoldCultivator(1);
            Object.Instantiate(_crop, new Vector3(0.3f, 0f, 3.3f), Quaternion.identity);
            Grid.Toggled = true;
            try
            {
                Look(38.66f);   // the ground 2.5 m ahead
                // The crop stands at (0.3, 3.3). Aiming 2.5 m ahead brings the ghost near it, and
                // it snaps to (0.3, 2.3), one 1 m crop spacing short of the crop along z.
                Vector3 at = Me.m_placementGhost.transform.position;
                Assert.Equal(0.3f, at.x, 2);
                Assert.Equal(2.3f, at.z, 2);
            }
            finally { Cleanup(); }
        }

        [Fact]
        public void BulkHarvest_ShiftE_OnAPickable_HarvestsTheOthersInRange()
        {
            Gui.Hide();
            ClearBag();
            Crop();
            // Three pickables within range, and one 6 m ahead that must stay unpicked.
            var near = new[] { new Vector3(0f, 0f, 1.5f), new Vector3(1f, 0f, 1.5f), new Vector3(-1f, 0f, 3f) }
                .Select(p => Object.Instantiate(_grown, p, Quaternion.identity).GetComponent<Pickable>()).ToList();
            var far = Object.Instantiate(_grown, new Vector3(0f, 0f, 6f), Quaternion.identity).GetComponent<Pickable>();
            try
            {
                Look(45f);
                // Shift held with Use is the bulk form; Cleanup releases both.
                Input.SetKey(KeyCode.LeftShift, true);
                ZInput.SetButton("Use", true);
                Host.Host.Step(3);
                Assert.All(near, p => Assert.True(p.GetPicked()));
                Assert.False(far.GetPicked());
            }
            finally { Cleanup(near.Select(p => p.gameObject).Append(far.gameObject).ToArray()); }
        }

        [Fact]
        public void Replant_AHarvestedCrop_IsPlantedAgainWhereItStood()
        {
            Gui.Hide();
            ClearBag();
            Crop();
            // Two seeds: replanting takes one, leaving the 1 asserted below.
            Bag.AddItem(Item(Seeds, stack: 2, maxStack: 50));
            var grown = Object.Instantiate(_grown, new Vector3(0f, 0f, 1.5f), Quaternion.identity).GetComponent<Pickable>();
            Grid.Toggled = true;
            try
            {
                Look(45f);
                ZInput.SetButton("Use", true);
                Host.Host.Step(2);
                Assert.True(grown.GetPicked());
                // The new crop stands at the pickable's own spot, (0, 1.5).
                Assert.Equal(new[] { "0,1.5" }, Planted());
                Assert.Equal(1, Bag.CountItems(Seeds, -1, true));
            }
            finally { Cleanup(grown.gameObject); }
        }

        [Fact]
        public void PickableSpacing_HarvestRadiusFromTheTable_VanillaWhenOff()
        {
            var on = Shared.File.Bind(Shared.P("Meldador.Farm", "6. 채집물"), "사용", true);
            var mushroom = new GameObject("Pickable_Mushroom");
            mushroom.transform.position = new Vector3(0f, -1000f, 0f);
            mushroom.AddComponent<Pickable>();
            var piece = mushroom.AddComponent<Piece>();
            // The prefab starts with a harvest radius of 2. A frame later it reads 0.5, and
            // switching the setting off puts 2 back without another frame.
            piece.m_harvestRadius = 2f;
            ZNetScene.instance.m_prefabs.Add(mushroom);
            try
            {
                Host.Host.Step(1);
                Assert.Equal(0.5f, piece.m_harvestRadius);
                on.Value = false;
                Assert.Equal(2f, piece.m_harvestRadius);
            }
            finally
            {
                on.Value = true;
                ZNetScene.instance.m_prefabs.Remove(mushroom);
                Object.DestroyImmediate(mushroom);
                // A frame so the plugin sees the prefab list shrink again.
                Host.Host.Step(1);
            }
        }

        [Fact]
        public void KeyHints_OnAHiveWithHoneyAndAnUnpickedCrop()
        {
            Crop();
            var go = new GameObject("beehive");
            go.AddComponent<ZNetView>();
            var hive = go.AddComponent<Beehive>();
            hive.m_extractText = "꿀 꺼내기";
            // The pickable is 30 m away, so only its hover text is read and nothing interacts with
            // it.
            var grown = Object.Instantiate(_grown, new Vector3(0f, 0f, 30f), Quaternion.identity).GetComponent<Pickable>();
            try
            {
                // An empty hive shows no range hint. One level of honey adds the Run+Use hint,
                // with the key tokens still unresolved.
                Assert.DoesNotContain("(범위)", hive.GetHoverText());
                hive.IncreseLevel(1);
                Assert.Contains("$KEY_Run + $KEY_Use</b></color>] 꿀 꺼내기 (범위)", hive.GetHoverText());
                string crop = grown.GetHoverText();
                Assert.Contains("] 수확 (범위)", crop);
                // The replant line names the crop piece whose plant grows into this pickable.
                Assert.Contains("다시 심기: 시험 작물", crop);
            }
            finally { Cleanup(go, grown.gameObject); }
        }

        [Fact]
        public void RequirementRow_DuringAPlantDrag_CountsHaveOverTheWholeGridsNeed()
        {
            // Five seeds for a six-cell drag.
            HoldCultivator(5);
            var row = new GameObject("requirement");
            var amount = new GameObject("res_amount");
            amount.transform.SetParent(row.transform);
            var text = amount.AddComponent<TextMeshProUGUI>();
            try
            {
                DragThreeByTwo();
                Gui.SetupRequirement(row.transform, Crop().m_resources[0], Me, false, 1, 1);
                // While the drag is held, the row counts what the bag has against the whole grid's
                // need, 5 of 6, shown in red because it falls short.
                Assert.Equal("<color=#ff6060>5/6</color>", text.text);
                ZInput.SetButton("Attack", false);
                Host.Host.Step(6);
                Gui.SetupRequirement(row.transform, Crop().m_resources[0], Me, false, 1, 1);
                // After release, five crops took all five seeds, and the row goes back to one
                // piece's need of 1 with no colour.
                Assert.Equal("0/1", text.text);
            }
            finally { Cleanup(row); }
        }

        [Fact]
        public void RagdollLifetime_IsScaledBySetting()
        {
            var go = new GameObject("ragdoll");
            var body = go.AddComponent<Ragdoll>();
            try
            {
                Assert.Equal(4f, body.m_ttl);
                // Just past the 4 s lifetime the object is gone; Unity's overloaded equality makes
                // the destroyed reference compare equal to null.
                Host.Host.Wait(4.2f);
                Assert.True(go == null);
            }
            finally { if (go != null) Object.DestroyImmediate(go); }
        }

        [Fact]
        public void GatherDropChance_IsScaledWhileARockAreaBreaks()
        {
            var stone = new GameObject("TestStone");
            stone.transform.position = new Vector3(0f, -1000f, 0f);
            var rock = Rock(new Vector3(-20f, 0f, 20f));
            // A 1% chance times the multiplier of 100 makes the drop certain, so exactly one stone
            // appears when the 100-damage hit breaks the only area.
            rock.m_dropItems.m_dropChance = 0.01f;
            rock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = stone });
            PlayerModule.GatherDropMult.Value = 100f;
            try
            {
                rock.Damage(PickaxeHit(rock, 100f));
                Host.Host.Step(2);
                Assert.Single(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "TestStone(Clone)");
                // The chance is raised only while the area breaks, and it is back at 1%
                // afterwards.
                Assert.Equal(0.01f, rock.m_dropItems.m_dropChance);
            }
            finally
            {
                PlayerModule.GatherDropMult.Value = 5f;
                // Removes every dropped stone, found by the clone name Unity gives instances.
                foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == "TestStone(Clone)").ToList()) Object.DestroyImmediate(t.gameObject);
                Object.DestroyImmediate(stone);
                if (rock != null) Object.DestroyImmediate(rock.gameObject);
            }
        }
    }
}
