/*
 * Tests the Grounded module, which changes how high a piece being placed with the hammer sits when
 * it lands on or among rugs. Most tests build a small room with World(), drive keys, clicks and
 * frames through Input and Engine, change Grounded's config entries, and read the height of the
 * placement ghost. Each change is followed by a couple of frames before the height is read, so
 * that the placement update has run. The last four tests call the rule classes HitWalk, Heights
 * and Kinds directly, with no world.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using DrareVex.Kit;
using Grounded;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class GroundedTests
    {
        /// <summary>
        /// The config section that holds every Grounded setting.
        /// </summary>
        private const string Section = "Grounded";

        private static ConfigEntry<T> Setting<T>(string key) => Pack.Setting<T>(Section, key);

        /// <summary>
        /// A wood floor with its top at 1 (drawn a little lower, at 0.98), a deer rug already lying on it, and the player
        /// with a hammer that builds rugs, the floor and a table, looking down at the rug.
        /// </summary>
        private sealed class Room
        {
            internal Player Player;
            internal Piece Rug, Floor, Table;

            /// <summary>
            /// Height of the placement ghost's transform, which every room test compares to a
            /// worked number.
            /// </summary>
            internal float GhostY => Player.GetPlacementGhost().transform.position.y;

            internal void Hold(Piece piece)
            {
                // The two frames let the game redo placement with the new piece before GhostY is
                // read.
                Player.SetSelectedPiece(piece);
                Engine.Frames(2);
            }
        }

        /// <summary>
        /// Builds a piece whose collider is `size` but whose mesh top sits `drawnBelowTop` lower,
        /// so the height the game hits and the height that is drawn can differ.
        /// </summary>
        private static GameObject Prefab(Transform root, string name, Vector3 size, float drawnBelowTop, bool rug = false)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root, false);
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = "$piece_" + name;
            if (rug) piece.m_comfortGroup = Piece.ComfortGroup.Carpet;
            go.AddComponent<BoxCollider>().size = size;
            // The two vertices span the whole box except the top. For the floor, size.y 0.2 and
            // drawnBelowTop 0.02 give a mesh top of (0.2 − 0.04) / 2 = 0.08 above centre, against
            // the collider's 0.1.
            Mesh mesh = new Mesh { vertices = new[] { -size / 2f, new Vector3(size.x, size.y - 2f * drawnBelowTop, size.z) / 2f } };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The renderer's bounds follow the mesh, so anything reading drawn bounds sees the
            // lowered top.
            go.AddComponent<MeshRenderer>().localBounds = mesh.bounds;
            return go;
        }

        private static Room World()
        {
            Player player = Pack.NewWorld();
            GameObject assets = new GameObject("_GroundedAssets");
            // The prefabs sit under an inactive root. Instantiate without a parent gives an active
            // root copy, so only the two copies below lie in the world.
            assets.SetActive(false);
            GameObject rug = Prefab(assets.transform, "rug_deer", new Vector3(2f, 0.04f, 2f), 0f, rug: true);
            GameObject floor = Prefab(assets.transform, "wood_floor", new Vector3(4f, 0.2f, 4f), 0.02f);
            GameObject table = Prefab(assets.transform, "piece_table", new Vector3(2f, 0.8f, 2f), 0f);
            PieceTable pieces = new GameObject("_HammerPieces").AddComponent<PieceTable>();
            pieces.transform.SetParent(assets.transform, false);
            pieces.m_pieces.AddRange(new[] { rug, floor, table });
            ItemDrop hammer = StandInWorld.MakeItem("Hammer", "$item_hammer", 1, ItemDrop.ItemData.ItemType.Tool);
            hammer.m_itemData.m_shared.m_buildPieces = pieces;

            // The floor's centre is at 0.9, so its collider top is 1.0 and its drawn top is 0.98.
            // The rug is 0.04 high and centred at 1, so it spans 0.98 to 1.02.
            Object.Instantiate(floor, new Vector3(0f, 0.9f, 0f), Quaternion.identity);
            Object.Instantiate(rug, new Vector3(0f, 1f, 0f), Quaternion.identity);
            // Looking down at them, from the camera behind the head.
            player.transform.rotation = Quaternion.Euler(60f, 0f, 0f);
            // The hammer carries the piece table, so equipping it makes the three prefabs
            // selectable.
            player.EquipItem(player.GetInventory().AddItem(hammer.gameObject, 1));
            Room room = new Room { Player = player, Rug = rug.GetComponent<Piece>(), Floor = floor.GetComponent<Piece>(), Table = table.GetComponent<Piece>() };
            room.Hold(room.Rug);
            return room;
        }

        [Fact]
        public void GroundedStartsActiveWithNoMissingPart()
        {
            // Only a fresh world is needed; the host should be both active and on, and the log
            // should hold the ready line with no Grounded warning.
            Pack.NewWorld();
            ModuleHost host = Pack.Host(Section);
            Assert.True(host.Active);
            Assert.True(host.IsOn);
            string log = Pack.LogSince(0);
            Assert.Contains("Grounded 0.2.3 is ready.", log);
            Assert.DoesNotContain("[Warning:Grounded]", log);
        }

        [Fact]
        public void WithTheKeyHeldARugInHandLiesOnTheFloorUnderTheRugs()
        {
            Room room = World();
            // The game's own placement: on top of the rug already there.
            Assert.Equal(1.02f, room.GhostY, 3);
            // The module takes effect only while LeftAlt is held here, because KeyMode is left at
            // its default.
            Input.Hold(KeyCode.LeftAlt);
            Engine.Frames(2);
            // Down to the floor's planks as they are drawn.
            Assert.Equal(0.98f, room.GhostY, 3);
            // To the floor's surface as the game sees it, lowered by a centimetre.
            Setting<HowLow>("HowLow").Value = HowLow.GridBound;
            Setting<float>("LowerByCm").Value = 1f;
            Engine.Frames(2);
            // GridBound uses the collider top, 1.0; lowering it by 1 cm gives 0.99.
            Assert.Equal(0.99f, room.GhostY, 3);
            Input.Release(KeyCode.LeftAlt);
            Engine.Frames(2);
            Assert.Equal(1.02f, room.GhostY, 3);

            // Switched off, the game's own placement at once.
            Input.Hold(KeyCode.LeftAlt);
            Setting<bool>("Enabled").Value = false;
            Engine.Frames(2);
            // No frame runs after the release, so the 1.02 shows that switching Enabled off
            // restored the game's placement during the frames while the key was still held.
            Input.Release(KeyCode.LeftAlt);
            Assert.Equal(1.02f, room.GhostY, 3);
        }

        [Fact]
        public void InToggleWayATapSwitchesItOnAndTheNextOffWithAMessage()
        {
            Room room = World();
            Setting<KeyMode>("KeyMode").Value = KeyMode.Toggle;
            // In Toggle mode a tap turns the module on and shows a message. The last entry in
            // m_shown is the newest message.
            Input.Press(KeyCode.LeftAlt);
            Engine.Frames(3);
            Assert.Equal("Grounded on: rugs lie on the floor", MessageHud.instance.m_shown[MessageHud.instance.m_shown.Count - 1]);
            Assert.Equal(0.98f, room.GhostY, 3);
            // A tap with a click in between switches nothing.
            Input.Hold(KeyCode.LeftAlt);
            Engine.Frame();
            Input.Press(KeyCode.Mouse1);
            Engine.Frame();
            Input.Release(KeyCode.LeftAlt);
            Engine.Frames(2);
            Assert.Equal(0.98f, room.GhostY, 3);
            Input.Press(KeyCode.LeftAlt);
            Engine.Frames(3);
            Assert.Equal("Grounded off", MessageHud.instance.m_shown[MessageHud.instance.m_shown.Count - 1]);
            Assert.Equal(1.02f, room.GhostY, 3);

            // Always mode applies without the key, so the ghost drops to the floor even though the
            // toggle was just turned off.
            Setting<KeyMode>("KeyMode").Value = KeyMode.Always;
            Engine.Frames(2);
            Assert.Equal(0.98f, room.GhostY, 3);
        }

        [Fact]
        public void OnlyARugUnlessAnyPieceAndWhatIsBehindTheRugsDecidesWithNoFloor()
        {
            Room room = World();
            Input.Hold(KeyCode.LeftAlt);
            // By default only rugs are moved, so the table stays where the game puts it until
            // Pieces is AnyPiece.
            room.Hold(room.Table);
            Assert.Equal(1.02f, room.GhostY, 3);
            Setting<WhichPieces>("Pieces").Value = WhichPieces.AnyPiece;
            Engine.Frames(2);
            Assert.Equal(0.98f, room.GhostY, 3);

            // The floor under the rug no longer listed as one: the game's own placement, or on it as it is.
            room.Hold(room.Rug);
            // With FloorCategory off, a name list that leaves out wood_floor means nothing under
            // the rug counts as a floor.
            Setting<string>("Floors").Value = "stone_floor_2x2";
            Setting<bool>("FloorCategory").Value = false;
            Engine.Frames(2);
            Assert.Equal(1.02f, room.GhostY, 3);
            Setting<NoFloor>("NoFloor").Value = NoFloor.BehindRugs;
            Engine.Frames(2);
            // BehindRugs places the ghost on whatever lies behind the rugs, here the floor's
            // collider top at 1.
            Assert.Equal(1f, room.GhostY, 3);
            Input.Release(KeyCode.LeftAlt);
        }

        [Fact]
        public void TheWalkLooksThroughRugsAndTheFirstThingThatCountsDecides()
        {
            // Each array is the list of hits along the ray, nearest first, and Index is the
            // position of the hit that decides. Rugs and Skip are passed over; with nothing after
            // them the result is the game's own placement.
            Assert.Equal(Outcome.GameOwn, HitWalk.Choose(new[] { HitKind.Rug, HitKind.Skip }, false, NoFloor.BehindRugs).Outcome);
            Choice floor = HitWalk.Choose(new[] { HitKind.Rug, HitKind.Rug, HitKind.Floor, HitKind.Other }, false, NoFloor.GameOwn);
            Assert.Equal((Outcome.Floor, 2), (floor.Outcome, floor.Index));
            Assert.Equal(Outcome.GameOwn, HitWalk.Choose(new[] { HitKind.Rug, HitKind.Ground }, false, NoFloor.GameOwn).Outcome);
            // The second argument lets ground count as a floor, so the same hits now give Floor at
            // index 1.
            Choice ground = HitWalk.Choose(new[] { HitKind.Rug, HitKind.Ground }, true, NoFloor.GameOwn);
            Assert.Equal((Outcome.Floor, 1), (ground.Outcome, ground.Index));
            Choice behind = HitWalk.Choose(new[] { HitKind.Skip, HitKind.Other, HitKind.Floor }, false, NoFloor.BehindRugs);
            // Other comes first after a Skip and is not a floor, so BehindRugs decides at index 1,
            // before the later Floor.
            Assert.Equal((Outcome.Behind, 1), (behind.Outcome, behind.Index));
        }

        [Fact]
        public void ARugOverRugsClimbsAStepOnTopOrStaysAsLowAsItCan()
        {
            List<float> under = new List<float> { 1.005f };
            // A rug underneath at 1.005 is less than a step of 0.005 above the base of 1. OnTop
            // climbs to 1.005 + 0.005 = 1.01, while OneRugDeep stays at the base.
            Assert.Equal(1.01f, Heights.Stack(1f, under, 0.005f, Overlap.OnTop), 4);
            Assert.Equal(1f, Heights.Stack(1f, under, 0.005f, Overlap.OneRugDeep), 4);
            // A rug a step or more below doesn't touch it; no step keeps no distance.
            Assert.Equal(1f, Heights.Stack(1f, new List<float> { 0.99f }, 0.005f, Overlap.OnTop), 4);
            Assert.Equal(1f, Heights.Stack(1f, under, 0f, Overlap.OnTop), 4);
        }

        [Fact]
        public void UnderTheWholeRugAHigherFloorUnderACornerWins()
        {
            Room room = World();
            // A second floor, its top at 1.1, under the rug's corner but not under the cursor.
            Object.Instantiate(room.Floor.gameObject, new Vector3(2.5f, 1f, 2.5f), Quaternion.identity);
            Input.Hold(KeyCode.LeftAlt);
            Engine.Frames(2);
            Assert.Equal(0.98f, room.GhostY, 3);
            Setting<LookUnder>("LookUnder").Value = LookUnder.WholeRug;
            Engine.Frames(2);
            // WholeRug looks under the whole footprint and takes the highest drawn floor, 1.08.
            Assert.Equal(1.08f, room.GhostY, 3);
            Input.Release(KeyCode.LeftAlt);
        }

        [Fact]
        public void ARugLaidOverARugAStepUpClimbsOnTopOrStaysLow()
        {
            Room room = World();
            // A rug that sinks into what is under it, over a rug lying half a step up (as one laid over another does).
            room.Rug.m_clipEverything = true;
            // Selecting another piece and then the rug again makes the game rebuild the ghost, so
            // it picks up m_clipEverything.
            room.Hold(room.Table);
            room.Hold(room.Rug);
            foreach (Piece piece in Piece.s_allPieces)
                if (piece.name.StartsWith("rug_deer") && piece.gameObject != room.Player.GetPlacementGhost()) piece.transform.position = new Vector3(0f, 1.005f, 0f);
            Input.Hold(KeyCode.LeftAlt);
            Engine.Frames(2);
            // On top (the default): a step above it; as low as it can: where it lies alone, a step under it.
            Assert.Equal(1.01f, room.GhostY, 3);
            Setting<Overlap>("Overlap").Value = Overlap.OneRugDeep;
            Engine.Frames(2);
            Assert.Equal(1f, room.GhostY, 3);
            Input.Release(KeyCode.LeftAlt);
        }

        [Fact]
        public void PlansCountAsTheirPiecesOnlyWhileTheSettingSays()
        {
            KindRules rules = new KindRules { Rugs = new NameList(() => "rug_deer"), Floors = new NameList(() => "wood_floor"), PlansCount = true };
            // Names match with "_planned" and Unity's "(Clone)" or " (1)" suffixes dropped and
            // case ignored, but a planned name counts only while PlansCount is set.
            Assert.Equal(PieceKind.Rug, Kinds.Classify("rug_deer_planned(Clone)", false, false, rules));
            Assert.Equal(PieceKind.Floor, Kinds.Classify("Wood_Floor (1)", false, false, rules));
            // A name outside the rug list still counts as a rug when the first flag is true and
            // RugGroupCounts is set.
            Assert.Equal(PieceKind.Rug, Kinds.Classify("rug_other", true, false, new KindRules { Rugs = rules.Rugs, Floors = rules.Floors, RugGroupCounts = true }));
            rules.PlansCount = false;
            Assert.Equal(PieceKind.Other, Kinds.Classify("rug_deer_planned", false, false, rules));
        }
    }
}
