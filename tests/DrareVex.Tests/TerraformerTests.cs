/*
 * Runs the Terraformer module inside a simulated game and checks it from the player's side. Each
 * test starts from `Holding`, which makes a new world, clears the remembered tool values and puts
 * a tool in hand. The test then drives the input through `Pick`, `Click`, `Wheel` and `Press` and
 * reads back menus, ground heights, paint, HUD messages, network packages and the log.
 * `WorldGround` writes raw heights into the zone's heightmap so that a stroke has known ground to
 * act on. Setting changes made through `Pack.Setting` are read back in the same or the next frame,
 * so several tests also prove that a setting works without a restart.
 */
using System.Collections.Generic;
using System.Linq;
using DrareVex.Kit;
using Terraformer;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class TerraformerTests
    {
        /// <summary>
        /// Settings section shared by most switches read below; the slope and dust settings live in
        /// sections of their own.
        /// </summary>
        private const string Section = "Terraformer";

        /// <summary>A fresh world with the item in the player's hand, and no tool's values remembered from another test.</summary>
        private static Player Holding(string item)
        {
            // The world must exist before the memory is cleared and the item equipped, because the
            // inventory and the object database come from it.
            Player player = Pack.NewWorld();
            // Each tool's values are the player's, kept from world to world by design; each test starts from the tools' own.
            Memory.ForgetAll(Time.unscaledTime);
            // One item is added and equipped straight away, so the build tool and its menu belong
            // to this item.
            player.EquipItem(player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), 1));
            // One frame lets the equipped tool bring up its build menu before a test reads it.
            Engine.Frame();
            return player;
        }

        /// <summary>
        /// Returns piece names in menu order, so order-sensitive assertions such as `Assert.Equal`
        /// on the list compare positions too.
        /// </summary>
        private static List<string> Menu(Player player) => player.GetBuildTool().GetAvailablePieces().Select(piece => piece.name).ToList();

        private static void Pick(Player player, string piece)
        {
            // `Find` returns null for a name that is not in the menu, so this selects only pieces
            // the current tool offers.
            player.SetSelectedPiece(player.GetBuildTool().GetAvailablePieces().Find(each => each.name == piece));
            // Two frames give the selection time to reach the placement ghost and the preview
            // objects.
            Engine.Frames(2);
        }

        private static void Click()
        {
            // A single press of the primary mouse button places the selected piece, which here
            // means one terrain stroke.
            Input.Press(KeyCode.Mouse0);
            Engine.Frames(2);
        }

        /// <summary>Holds the key, turns the wheel by the notches and lets the key go.</summary>
        private static void Wheel(KeyCode key, float notches)
        {
            // The modifier must already be down for a frame before the scroll, otherwise the wheel
            // is read as a plain camera zoom or a plain turn.
            Input.Hold(key);
            Engine.Frame();
            Input.Scroll(notches);
            Engine.Frames(2);
            // The key is released only after the scroll has been handled, and one more frame lets
            // release side effects such as the crouch toggle settle.
            Input.Release(key);
            Engine.Frame();
        }

        private static void Press(KeyCode modifier, KeyCode key)
        {
            // Same order as `Wheel`: hold, let a frame pass, act, then release, so the key chord
            // is seen as one combination.
            Input.Hold(modifier);
            Engine.Frame();
            Input.Press(key);
            Engine.Frames(2);
            Input.Release(modifier);
            Engine.Frame();
        }

        /// <summary>
        /// Height is sampled at y = 0 and only x and z choose the point, so the result includes any
        /// terrain edits made since.
        /// </summary>
        private static float Ground(float x, float z) => ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));

        /// <summary>Sets the world's own ground at a point of the zone about the origin.</summary>
        private static void WorldGround(int x, int z, float height)
        {
            // Only the heightmap containing the origin is used, so x and z must stay within about
            // 32 of zero.
            Heightmap map = Heightmap.FindHeightmap(Vector3.zero);
            // The heights are a 65-wide row-major grid with the origin at index 32 on both axes; x
            // = 1, z = 4 gives (4 + 32) * 65 + 1 + 32 = 2373.
            map.m_baseHeights[(z + 32) * 65 + x + 32] = height;
            // Without this poke the changed base height would not be rebuilt into the ground that
            // `Ground` samples.
            map.Poke(0, false);
        }

        /// <summary>The last message shown, as one line.</summary>
        private static string Said => MessageHud.instance.m_shown.LastOrDefault()?.Replace('\n', ' ');

        [Fact]
        public void TheSixteenToolsJoinTheHoeAndCultivatorMenusEachOnItsOwnSwitch()
        {
            // The sixteen tools are twelve hoe pieces and four cultivator pieces, matching the
            // count the log test expects.
            Player player = Holding("Hoe");
            List<string> hoe = Menu(player);
            // Each Terraformer piece sits right after the game piece it is built from, so the
            // expected list checks both membership and placement.
            Assert.Equal(new[] { "mud_road_v2", "Terraformer_level_square", "Terraformer_flatten", "Terraformer_flatten_square", "Terraformer_slope",
                "raise_v2", "Terraformer_raise_precise", "Terraformer_lower", "Terraformer_lower_precise", "path_v2", "Terraformer_path_square",
                "paved_road_v2", "Terraformer_paved_square", "Terraformer_paved_path", "Terraformer_paved_path_square", "Terraformer_remove" }, hoe);
            // The cultivator's table is read from its prefab rather than from a held cultivator,
            // since the player is holding the hoe here.
            PieceTable cultivator = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // Only the first six entries are compared, so other cultivator pieces that follow do
            // not affect the test.
            Assert.Equal(new[] { "cultivate_v2", "Terraformer_cultivate_square", "Terraformer_cultivate_path", "Terraformer_cultivate_path_square",
                "replant_v2", "Terraformer_grass_square" }, cultivator.m_pieces.Take(6).Select(piece => piece.name));
            Piece flatten = player.GetBuildTool().GetAvailablePieces().Find(piece => piece.name == "Terraformer_flatten");
            Assert.Equal("Flatten", flatten.m_name);
            // The copied piece must carry an icon of its own and not share the icon object of the
            // road piece it came from.
            Assert.NotSame(StandInPrefabs.Get("mud_road_v2").GetComponent<Piece>().m_icon, flatten.m_icon);

            // A tool switched off leaves the menu at once; the one in hand gives way to the piece it was copied from.
            Pick(player, "Terraformer_flatten");
            // The switch is flipped while the flatten tool is selected, to check that the
            // selection falls back to `mud_road_v2` and is not left empty.
            Pack.Setting<bool>(Section, "Flatten").Value = false;
            Engine.Frame();
            Assert.DoesNotContain("Terraformer_flatten", Menu(player));
            Assert.Equal("mud_road_v2", player.GetSelectedPiece().name);
            Pack.Setting<bool>(Section, "Flatten").Value = true;
            Engine.Frame();
            Assert.Contains("Terraformer_flatten", Menu(player));

            // The menu setting, and switching the module off, take them all out.
            Pack.Setting<bool>(Section, "ToolsInMenus").Value = false;
            Engine.Frame();
            Assert.DoesNotContain(Menu(player), name => name.StartsWith("Terraformer_"));
            Pack.Setting<bool>(Section, "ToolsInMenus").Value = true;
            Engine.Frame();
            // The assert follows with no frame in between, so turning the module off must clear
            // the menu at once.
            Pack.Setting<bool>(Section, "Enabled").Value = false;
            Assert.DoesNotContain(Menu(player), name => name.StartsWith("Terraformer_"));
        }

        [Fact]
        public void TheKeysAndTheWheelResizeSharpenAndLiftWhileTheCameraKeepsItsZoom()
        {
            // The flatten tool starts with a 2.0 m radius: one Ctrl notch adds 0.5 m, giving 2.5 m
            // and a 5 m diameter.
            Player player = Holding("Hoe");
            Pick(player, "Terraformer_flatten");
            // The camera distance is saved so the test can show that modifier scrolls never reach
            // the camera zoom.
            float zoom = GameCamera.instance.m_distance;
            Wheel(KeyCode.LeftControl, 1f);
            Assert.Equal("Radius 2.5 m · 5 m across", Said);
            Wheel(KeyCode.LeftAlt, -1f);
            Assert.Equal("Sharpness 95 %", Said);
            Assert.Equal(zoom, GameCamera.instance.m_distance);
            // The crouch Left Ctrl toggled is put back.
            Assert.False(player.m_crouchToggled);

            // The precise raise tool starts with a 0.5 m lift and a 5 × 5 square. One Alt notch
            // gives 0.55 m, one Ctrl notch gives 7 × 7 points spaced 1 m apart, so 6 m, and Shift
            // then lengthens one side only, to 7 × 9.
            Pick(player, "Terraformer_raise_precise");
            Wheel(KeyCode.LeftAlt, 1f);
            Assert.Equal("Lift 0.55 m", Said);
            Wheel(KeyCode.LeftControl, 1f);
            Assert.Equal("Square 7 × 7 · 6 m", Said);
            Wheel(KeyCode.LeftShift, 1f);
            Assert.Equal("Rectangle 7 × 9 · 6 × 8 m", Said);
            Assert.Equal(zoom, GameCamera.instance.m_distance);

            // Without a key, the wheel zooms the camera as ever.
            Pick(player, "Terraformer_flatten");
            // Scrolling with no modifier must still zoom the camera, so the module takes the wheel
            // only while a key is held.
            Input.Scroll(1f);
            Engine.Frames(2);
            Assert.NotEqual(zoom, GameCamera.instance.m_distance);
        }

        [Fact]
        public void SquareToolsTurnWithTheWheelAndHomeStraightensThem()
        {
            Player player = Holding("Hoe");
            Pick(player, "Terraformer_level_square");
            // With no key held, a scroll on a square tool turns it instead of zooming, one notch
            // per 22.5° game step.
            Input.Scroll(1f);
            Engine.Frames(2);
            Assert.Equal("Turned 22.5°", Said);
            // The ghost's yaw is checked to two decimals, so the message and the actual rotation
            // must agree.
            Assert.Equal(22.5f, player.GetPlacementGhost().transform.eulerAngles.y, 2);
            Input.Press(KeyCode.Home);
            Engine.Frames(2);
            Assert.Equal("Lined up with the world", Said);
            // `DeltaAngle` is used because an angle read back from a quaternion can come out as
            // 360 rather than 0.
            Assert.Equal(0f, Mathf.DeltaAngle(0f, player.GetPlacementGhost().transform.eulerAngles.y), 2);

            // At 45 degrees a notch turns it two of the game's steps.
            Pack.Setting<TurnChoice>(Section, "Turn").Value = TurnChoice.FortyFiveDegrees;
            Input.Scroll(1f);
            Engine.Frames(2);
            Assert.Equal("Turned 45°", Said);
            Assert.Equal(45f, player.GetPlacementGhost().transform.eulerAngles.y, 2);
        }

        [Fact]
        public void FlattenLevelsToTheHeightFlattenToSaysOrAFlattenKeyPicks()
        {
            Player player = Holding("Hoe");
            Pick(player, "Terraformer_flatten");
            // Two points are raised and lowered before the stroke: 1 m at (1, 4) and -0.5 m at
            // (-1, 2). Both lie inside the tool's reach around (0, 3).
            WorldGround(1, 4, 1f);
            WorldGround(-1, 2, -0.5f);

            // Flatten key 3 (Left Alt) held: the highest point the tool covers.
            Input.Hold(KeyCode.LeftAlt);
            Engine.Frame();
            // With Alt held, every covered point goes to the highest one, 1 m, including points
            // that started at 0 or -0.5 m.
            Click();
            Input.Release(KeyCode.LeftAlt);
            Assert.Equal(1f, Ground(0f, 3f), 2);
            Assert.Equal(1f, Ground(-1f, 2f), 2);

            // No key: the feet, as "Flatten to" says out of the box.
            Click();
            Assert.Equal(0f, Ground(1f, 4f), 2);
            Assert.Equal(0f, Ground(-1f, 2f), 2);

            Pack.Setting<FlattenHeight>(Section, "FlattenTo").Value = FlattenHeight.Average;
            WorldGround(0, 3, 2.5f);
            Click();
            // After the last stroke the ground is flat at 0 with one point set to 2.5 m. The mean
            // only equals 2.5 / 13 ≈ 0.19 if the tool averages exactly 13 points.
            Assert.Equal(2.5f / 13f, Ground(0f, 3f), 2);
        }

        [Fact]
        public void SlopeLaysItsSquareOntoOneEvenSlope()
        {
            Player player = Holding("Hoe");
            // This value is set before the tool is picked, so the stroke is made with it already
            // in place.
            Pack.Setting<int>("Terraformer - Slope", "SlopeEdge").Value = 100;
            Pick(player, "Terraformer_slope");
            // Ground rising unevenly north over the square's five rows, from 0 to 4 m.
            float[] rows = { 0f, 0.2f, 2.5f, 3f, 4f };
            // Rows z = 1 to 5 and columns x = -2 to 2 fill the 5 × 5 square exactly as it lies in
            // front of the player.
            for (int z = 1; z <= 5; z++)
                for (int x = -2; x <= 2; x++)
                    WorldGround(x, z, rows[z - 1]);
            Click();
            // The expected heights rise evenly by 1 m per row, from 0 at z = 1 to 4 m at z = 5.
            // The uneven 0.2, 2.5 and 3 m rows are replaced by that straight line.
            Assert.Equal(1f, Ground(-2f, 2f), 2);
            Assert.Equal(2f, Ground(1f, 3f), 2);
            Assert.Equal(3f, Ground(2f, 4f), 2);
            Assert.Equal(4f, Ground(0f, 5f), 2);
        }

        [Fact]
        public void ThePaintOnlyKeyMakesPavedRoadPaveWithoutShapingTheGround()
        {
            Player player = Holding("Hoe");
            Pick(player, "paved_road_v2");
            // The raised point shows whether the stroke moved the ground; with Alt held it must
            // stay at 0.5 m to three decimals.
            WorldGround(1, 4, 0.5f);
            Input.Hold(KeyCode.LeftAlt);
            Engine.Frame();
            Click();
            Input.Release(KeyCode.LeftAlt);
            Assert.Equal(0.5f, Ground(1f, 4f), 3);
            TerrainComp zone = TerrainComp.FindTerrainCompiler(Vector3.zero);
            // The paint mask uses the same 65-wide layout as the heightmap, so this index is the
            // point at x = 0, z = 3.
            Color paint = GameHooks.PaintMask(zone)[(3 + 32) * 65 + 32];
            Assert.Equal((0f, 0f, 1f), (paint.r, paint.g, paint.b));

            // Let go, the road shapes the ground as ever.
            Click();
            // A second click with no key shapes the ground again, showing that the paint-only
            // behaviour depends on the key alone.
            Assert.NotEqual(0.5f, Ground(1f, 4f), 3);
        }

        [Fact]
        public void TheGrassSquareTakesTheCultivatedPaintOffTheGround()
        {
            Player player = Holding("Cultivator");
            Pick(player, "Terraformer_cultivate_square");
            // The cultivator square is clicked first so there is paint for the grass square to
            // remove at the same point.
            Click();
            TerrainComp zone = TerrainComp.FindTerrainCompiler(Vector3.zero);
            Color paint = GameHooks.PaintMask(zone)[(3 + 32) * 65 + 32];
            Assert.Equal((0f, 1f, 0f), (paint.r, paint.g, paint.b));

            Pick(player, "Terraformer_grass_square");
            Click();
            paint = GameHooks.PaintMask(zone)[(3 + 32) * 65 + 32];
            // Every channel falling to zero means the grass square clears the cultivated paint
            // rather than painting over it.
            Assert.Equal((0f, 0f, 0f), (paint.r, paint.g, paint.b));
        }

        [Fact]
        public void ThePreviewShowsTheGridTheSquaresOutlineAndItsDepthRedWhereItCantGo()
        {
            Player player = Holding("Hoe");
            Pick(player, "Terraformer_lower_precise");
            // The grid mesh is shared and reused, so the same `grid` reference is checked again
            // later for the round tool.
            Mesh grid = GameObject.Find("Terraformer_Grid").GetComponent<MeshFilter>().sharedMesh;
            // Two vertices for each of the 5 x 5 points, a line to each right and upper neighbour.
            Assert.Equal(50, grid.vertexCount);
            // A 5 × 5 grid has 4 × 5 rightward and 5 × 4 upward links, 40 lines, and each line
            // takes two indices, so 80.
            Assert.Equal(80, grid.GetIndices(1).Length);
            LineRenderer outline = GameObject.Find("Terraformer_Square").GetComponent<LineRenderer>();
            Assert.True(outline.enabled);
            // Every outline point sits 0.06 m above ground that is flat at 0, so it stays visible
            // just above the surface.
            Assert.All(Enumerable.Range(0, outline.positionCount), i => Assert.Equal(0.06f, outline.GetPosition(i).y, 3));
            // Dug: a rim at the depth, and a post down to it from each corner.
            LineRenderer post = GameObject.Find("Terraformer_Post0").GetComponent<LineRenderer>();
            Assert.True(post.enabled);
            // The precise lower tool digs 0.5 m, so the bottom of a post sits at the dug depth
            // plus the same 0.06 m lift.
            Assert.Equal(-0.5f + 0.06f, post.GetPosition(1).y, 3);

            // This ward covers z from 4.5 to 13.5 m, so it overlaps the far part of the square in
            // front of the player.
            PrivateArea ward = new GameObject("Ward").AddComponent<PrivateArea>();
            ward.transform.position = new Vector3(0f, 0f, 9f);
            ward.m_radius = 4.5f;
            // A short wait in seconds, rather than frames, suggests the ward check runs on a
            // timer, after which the outline turns red.
            Engine.Seconds(0.3f);
            Assert.Equal(new Color(1f, 0.25f, 0.2f, 0.9f), outline.startColor);
            Assert.False(player.IsPlacementGhostValid());

            // A round tool: the grid over what it changes, in place of the game's marker.
            Object.Destroy(ward.gameObject);
            Pick(player, "Terraformer_flatten");
            WorldGround(0, 3, 1f);
            Engine.Frames(20);
            Assert.True(GameObject.Find("Terraformer_Ring").GetComponent<LineRenderer>().enabled);
            Assert.False(outline.enabled);
            // The round tool hides the game's own placement marker, because its grid shows the
            // same area.
            Assert.False(player.GetPlacementGhost().transform.Find("_GhostOnly").gameObject.activeSelf);
            // The ground at (0, 3) is set to 1 m, and the grid vertex there sits 0.05 m above it.
            Assert.Contains(grid.vertices, vertex => vertex.x == 0f && vertex.z == 3f && Mathf.Abs(vertex.y - 1.05f) < 0.01f);
        }

        [Fact]
        public void AStrokeReachingIntoAWardIsRefusedWholeAndNotOnlyAtItsMiddle()
        {
            Player player = Holding("Hoe");
            PrivateArea ward = new GameObject("Ward").AddComponent<PrivateArea>();
            // The ward reaches z = 5 at x = 0, 3.5 m from its centre, which is under its 3.6 m
            // radius. The stroke's middle at z = 3 is 5.5 m away and outside it.
            ward.transform.position = new Vector3(0f, 0f, 8.5f);
            ward.m_radius = 3.6f;
            Pick(player, "Terraformer_level_square");
            WorldGround(0, 5, 0.6f);
            Click();
            // The far row keeps its 0.6 m because the whole stroke is refused, not only the part
            // inside the ward.
            Assert.Equal(0.6f, Ground(0f, 5f), 3);
            // The ward must flash to show the player why the click did nothing.
            Assert.True(ward.m_flashes > 0);

            // Off, the game's own check at the stroke's middle lets it through.
            Pack.Setting<bool>(Section, "WholeStrokeWards").Value = false;
            Engine.Frame();
            Click();
            // With the switch off, the check at the middle passes and the far row is levelled to
            // 0.
            Assert.Equal(0f, Ground(0f, 5f), 3);
        }

        [Fact]
        public void AStrokeTravelsWithItsOwnNumbersSoAnotherMachineShapesTheSameGround()
        {
            Player player = Holding("Hoe");
            Pick(player, "Terraformer_level_square");
            // A Ctrl notch grows the square to 7 × 7, so points 3 m off centre on both axes, (3,
            // 6) and (-3, 0), fall inside it.
            Wheel(KeyCode.LeftControl, 1f);
            WorldGround(3, 6, 0.8f);
            WorldGround(-3, 0, -0.8f);
            Click();
            Assert.Equal(0f, Ground(3f, 6f), 3);
            Assert.Equal(0f, Ground(-3f, 0f), 3);
            ZNetView zone = TerrainComp.FindTerrainCompiler(Vector3.zero).GetComponent<ZNetView>();
            // The last package the zone sent is the stroke just made, and the test replays its raw
            // bytes below.
            byte[] sent = ((ZPackage)zone.m_sent.Last().Parameters[0]).GetArray();
            // Where, which way and which piece, then the stroke's block.
            Assert.Equal("TFRM", System.Text.Encoding.ASCII.GetString(sent, 28, 4));

            // Undo restores the 0.8 m point before the replay, so the replay has to flatten it
            // again.
            Press(KeyCode.LeftControl, KeyCode.Z);
            Assert.Equal(0.8f, Ground(3f, 6f), 3);
            // The same package arriving from another machine makes the same 7 x 7 square.
            zone.Receive(2L, "ApplyOperation", new ZPackage(sent));
            Assert.Equal(0f, Ground(3f, 6f), 3);
            Assert.Equal(0f, Ground(-3f, 0f), 3);
        }

        [Fact]
        public void UndoTakesBackTheLastStrokesAndRefundsTheirStoneUnlessTheGroundChangedSince()
        {
            Player player = Holding("Hoe");
            // A workbench is placed at the origin because the build tool needs one nearby before
            // the raise strokes can go ahead.
            Object.Instantiate(StandInPrefabs.Get("piece_workbench"), Vector3.zero, Quaternion.identity);
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 4);
            Pick(player, "Terraformer_raise_precise");
            // Two strokes of 0.5 m raise the ground to 1 m and use all four stones, two per
            // stroke.
            Click();
            Click();
            Assert.Equal(1f, Ground(0f, 3f), 3);
            Assert.Equal(0, player.GetInventory().CountItems("$item_stone"));
            // One undo lowers the ground back to 0.5 m and returns that stroke's two stones, and
            // the message counts the stroke still left.
            Press(KeyCode.LeftControl, KeyCode.Z);
            Assert.Equal("Undone: $piece_raise (precision) (1 more to undo)", Said);
            Assert.Equal(0.5f, Ground(0f, 3f), 3);
            Assert.Equal(2, player.GetInventory().CountItems("$item_stone"));

            // Someone else's stroke over the same ground: the one left can't be undone any more.
            ZNetView zone = TerrainComp.FindTerrainCompiler(Vector3.zero).GetComponent<ZNetView>();
            // The replayed stroke comes from another sender, so it counts as someone else's change
            // over the same ground.
            zone.Receive(2L, "ApplyOperation", new ZPackage(((ZPackage)zone.m_sent.Last().Parameters[0]).GetArray()));
            Assert.Equal(1f, Ground(0f, 3f), 3);
            // The remaining stroke is refused, and a further undo finds nothing, so a refused
            // stroke is dropped from the list and not kept for later.
            Press(KeyCode.LeftControl, KeyCode.Z);
            Assert.Equal("The ground there has changed since, so your $piece_raise (precision) stroke can't be undone", Said);
            Press(KeyCode.LeftControl, KeyCode.Z);
            Assert.Equal("Nothing to undo", Said);

            // Only as many strokes as "Strokes to undo" are kept.
            Pack.Setting<int>(Section, "UndoSteps").Value = 1;
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 4);
            Click();
            Click();
            Press(KeyCode.LeftControl, KeyCode.Z);
            Press(KeyCode.LeftControl, KeyCode.Z);
            Assert.Equal("Nothing to undo", Said);
        }

        [Fact]
        public void WithTheHoeAndTheModifierHeldTheUndoKeyGoesBeforeAQuickSlotOnItsKey()
        {
            Pack.InOwnGame(() =>
            {
                // A second module that also binds Z as a quick-slot key is started alongside, to
                // check which of the two gets the key.
                Pack.Start(null, typeof(EquipmentAndQuickSlots.EquipmentAndQuickSlots));
                Player player = Holding("Hoe");
                // Offset zero reads the whole log, so no line mentioning quick slot keys may
                // appear at any point in this game.
                Assert.DoesNotContain("quick slot keys", Pack.LogSince(0));
                Object.Instantiate(StandInPrefabs.Get("piece_workbench"), Vector3.zero, Quaternion.identity);
                player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 2);
                ItemDrop soup = StandInWorld.MakeItem("CarrotSoup", "$item_carrotsoup", 10, ItemDrop.ItemData.ItemType.Consumable);
                // The first quick slot, on Z, holds three soups.
                player.GetInventory().AddItem(soup.gameObject, 3).m_gridPos = new Vector2i(0, 5);
                Pick(player, "Terraformer_raise_precise");
                Click();
                Press(KeyCode.LeftControl, KeyCode.Z);
                Assert.StartsWith("Undone: $piece_raise (precision)", Said);
                // With Ctrl held, Z undoes the stroke and the soups stay untouched.
                Assert.Equal(3, player.GetInventory().CountItems("$item_carrotsoup"));
                Input.Press(KeyCode.Z);
                Engine.Frames(2);
                // Z on its own still reaches the quick slot, which uses one soup.
                Assert.Equal(2, player.GetInventory().CountItems("$item_carrotsoup"));
            });
        }

        [Fact]
        public void EachToolKeepsItsOwnValuesUntilTheResetKey()
        {
            Player player = Holding("Hoe");
            Pick(player, "Terraformer_flatten");
            // Both tools start at a 2.0 m radius. Flatten goes to 2.5 m, and lower, with its own
            // value, goes down to 1.5 m.
            Wheel(KeyCode.LeftControl, 1f);
            Pick(player, "Terraformer_lower");
            Wheel(KeyCode.LeftControl, -1f);
            Assert.Equal("Radius 1.5 m · 3 m across", Said);
            Pick(player, "Terraformer_flatten");
            // Flatten continues from its own 2.5 m to 3.0 m, so the change to the lower tool did
            // not carry over to it.
            Wheel(KeyCode.LeftControl, 1f);
            Assert.Equal("Radius 3.0 m · 6 m across", Said);

            Pick(player, "Terraformer_lower");
            // The reset returns only the tool in hand to its starting 2.0 m, and the next notch
            // brings it to 2.5 m.
            Press(KeyCode.LeftControl, KeyCode.Backspace);
            Assert.Equal("Lower ground: back to its own", Said);
            Wheel(KeyCode.LeftControl, 1f);
            Assert.Equal("Radius 2.5 m · 5 m across", Said);

            // Leaving building writes them into the settings file, to last after quitting.
            player.UnequipItem(player.m_rightItem);
            Engine.Frame();
            Assert.Contains("Terraformer_lower", Pack.Setting<string>(Section, "Remembered").Value);
        }

        [Fact]
        public void TheGamesWheelOpensWithTheHoe()
        {
            Holding("Hoe");
            // The first press must open the game's radial wheel while the hoe is in hand, and the
            // second press closes it again.
            Input.Press(KeyCode.G);
            Engine.Frames(2);
            Assert.True(Hud.InRadial());
            Input.Press(KeyCode.G);
            Engine.Frames(2);
            Pack.Setting<bool>(Section, "WheelWithHoeAndCultivator").Value = false;
            // With the setting off, the same key no longer opens the wheel while the hoe is held.
            Input.Press(KeyCode.G);
            Engine.Frames(2);
            Assert.False(Hud.InRadial());
        }

        [Fact]
        public void ASaplingShowsItsGrownTreeAndGrowsIntoTheOnePickedAtItsSizeAndFacing()
        {
            Player player = Holding("Cultivator");
            Pick(player, "BirchSapling");
            // Alt is kept down until after the click, because the tree preview, the E key and the
            // size wheel all depend on it.
            Input.Hold(KeyCode.LeftAlt);
            Engine.Frames(2);
            Assert.True(GameObject.Find("Terraformer_TreePreview_Birch1").activeSelf);
            Input.Press(KeyCode.E);
            Engine.Frames(2);
            Assert.Equal("Birch2 2 of 2", Said);
            Assert.True(GameObject.Find("Terraformer_TreePreview_Birch2").activeSelf);
            Input.Scroll(-1f);
            Engine.Frames(2);
            // One notch down lowers the size to 98 %, and the message shows the allowed range of
            // 50 % to 100 %.
            Assert.Equal("Size 98 % (50 % to 100 %)", Said);
            // Craft from Chests adds how many can be placed after it.
            Assert.StartsWith("$piece_sapling_birch · Birch2 2 of 2 · 98 % (50 % to 100 %)", Hud.instance.m_buildSelection.text);
            // One notch up brings the size back to 100 %, which the grown tree's scale of 1
            // confirms below.
            Input.Scroll(1f);
            Engine.Frames(2);
            Click();
            Input.Release(KeyCode.LeftAlt);
            Engine.Frame();

            // `Single` makes the test fail if the click placed no sapling or more than one.
            Plant sapling = Object.FindObjectsOfType<Plant>().Single(plant => plant.name == "BirchSapling(Clone)");
            Quaternion facing = sapling.transform.rotation;
            // Waiting one second past the grow time lets the sapling be replaced by its grown
            // tree.
            Engine.Seconds(sapling.m_growTime + 1f);
            GameObject tree = GameObject.Find("Birch2(Clone)");
            Assert.Equal(1f, tree.transform.localScale.x, 3);
            // The tree must keep the sapling's exact facing, to within 1°.
            Assert.Equal(0f, Quaternion.Angle(facing, tree.transform.rotation), 1);
        }

        [Fact]
        public void EachPiecesDustCanBeSwitchedOffKeepingItsSound()
        {
            Player player = Holding("Hoe");
            Pick(player, "mud_road_v2");
            // Dust is turned off for the level-ground piece only, and the sound effect must still
            // play.
            Pack.Setting<bool>("Terraformer - Dust", "LevelGround").Value = false;
            Engine.Frame();
            Click();
            Assert.DoesNotContain(Engine.Objects, go => go.name == "vfx_ground_dust(Clone)");
            Assert.Contains(Engine.Objects, go => go.name == "sfx_dig(Clone)");
            Pack.Setting<bool>("Terraformer - Dust", "LevelGround").Value = true;
            Engine.Frame();
            // Turning the switch back on brings the dust back on the next stroke, without changing
            // the tool.
            Click();
            Assert.Contains(Engine.Objects, go => go.name == "vfx_ground_dust(Clone)");
        }

        [Fact]
        public void AfterTheStartTerraformerIsActiveWithNoPartMissing()
        {
            Pack.NewWorld();
            // `Active` and `IsOn` are checked one after the other, so the module must be both
            // started and switched on.
            ModuleHost host = Pack.Host("Terraformer");
            Assert.True(host.Active);
            Assert.True(host.IsOn);
            string log = Pack.LogSince(0);
            // The log must report all sixteen tools made, with no warning or error line from the
            // module.
            Assert.Contains("Terraformer made its 16 tools.", log);
            Assert.DoesNotContain("[Warning:Terraformer]", log);
            Assert.DoesNotContain("[Error:Terraformer]", log);
        }

        [Fact]
        public void AnotherModChangingTheTerrainToolsKeepsTerraformerOffAndSaysWhy() => Pack.InOwnGame(() =>
        {
            // With this other terrain mod started, the module must stay inactive and add none of
            // its tools to the menu.
            Pack.Start(null, typeof(AdvancedTerrainModifiers.Plugin));
            Player player = Holding("Hoe");
            Assert.False(Pack.Host(Section).Active);
            Assert.DoesNotContain(Menu(player), piece => piece.StartsWith("Terraformer_"));
            // The full log line is compared, so it must name the other mod and say why Terraformer
            // is off.
            Assert.Contains("Terraformer is off. AdvancedTerrainModifiers is installed, and two mods changing the same terrain tools would undo each other.", Pack.LogSince(0));
        });

        [Fact]
        public void APartOfTheSettingsFoldsInTheSettingsWindow()
            => Pack.InOwnGame(() => ConfigWindow.Folds("Slope", "How the slope is found"));
    }
}
