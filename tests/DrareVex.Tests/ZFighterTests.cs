using System.Collections.Generic;
using UnityEngine;
using Xunit;
using ZFighter;

namespace DrareVex.Tests
{
    public class ZFighterTests
    {
        private const string Section = "Z-Fighter";

        /// <summary>A floor piece of <paramref name="side"/> by <paramref name="side"/>, 0.5 thick, its top at 0, built by <paramref name="creator"/>.</summary>
        private static Transform Floor(string name, Vector3 at, float side, long creator = 4242L)
        {
            GameObject piece = new GameObject(name, typeof(ZNetView), typeof(Piece), typeof(WearNTear));
            piece.transform.position = at;
            piece.GetComponent<Piece>().SetCreator(creator);
            GameObject mesh = new GameObject("New", typeof(MeshRenderer));
            mesh.transform.SetParent(piece.transform, false);
            mesh.transform.localPosition = new Vector3(0f, -0.25f, 0f);
            mesh.GetComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, new Vector3(side, 0.5f, side));
            return mesh.transform;
        }

        [Fact]
        public void TheModuleStartsWithEveryPartFound()
        {
            Pack.NewWorld();
            Assert.True(Pack.Host(Section).Active);
            Assert.DoesNotContain("[Warning:Z-Fighter]", Pack.LogSince(0));
        }

        [Fact]
        public void OfTwoFloorsLaidIntoEachOtherTheSmallerIsDrawnANudgeBiggerAndLiftedTillSwitchedOff()
        {
            Pack.NewWorld();
            Pack.Setting<bool>(Section, "LogDetails").Value = true;
            int mark = Pack.LogMark;
            Transform big = Floor("wood_floor", Vector3.zero, 2f);
            Transform small = Floor("wood_floor_1x1", new Vector3(0.5f, 0f, 0.5f), 1f);
            Engine.Frame();
            // 1 mm on each side of a 1 m floor, and lifted by half of it; the big one as the game draws it.
            Assert.Equal(1.002f, small.localScale.x, 4);
            Assert.Equal(-0.25f + 0.0005f, small.localPosition.y, 5);
            Assert.Equal(Vector3.one, big.localScale);
            Assert.Contains("2 pieces are laid into others; 1 are drawn nudged.", Pack.LogSince(mark));
            // The bigger one on top instead.
            Pack.Setting<OnTop>(Section, "WhichOnTop").Value = OnTop.BiggerPiece;
            Engine.Frame();
            Assert.Equal(Vector3.one, small.localScale);
            Assert.Equal(1.001f, big.localScale.x, 4);
            Pack.Setting<bool>(Section, "Enabled").Value = false;
            Engine.Frame();
            Assert.Equal(Vector3.one, big.localScale);
            Assert.Equal(new Vector3(0f, -0.25f, 0f), big.localPosition);
            // Switched on again, the pieces already built are nudged again.
            Pack.Setting<bool>(Section, "Enabled").Value = true;
            Engine.Frame();
            Assert.Equal(1.001f, big.localScale.x, 4);
        }

        [Fact]
        public void APieceLeftOutIsDrawnAsTheGameDrawsItAndTheOneLaidIntoItMovesOffIt()
        {
            Pack.NewWorld();
            Transform big = Floor("wood_floor", Vector3.zero, 2f);
            Transform small = Floor("rug_deer", new Vector3(0.5f, 0f, 0.5f), 1f);
            Engine.Frame();
            Assert.Equal(Vector3.one, small.localScale);
            Assert.Equal(1.001f, big.localScale.x, 4);
            // Only another's pieces: the floor another player built is left as it is, so the rug moves off it.
            Pack.Setting<string>(Section, "LeftAlone").Value = "";
            Pack.Setting<OthersPieces>(Section, "OthersPieces").Value = OthersPieces.OnlyMine;
            Transform theirs = Floor("stone_floor", new Vector3(20f, 0f, 0f), 2f, 77L);
            Transform mine = Floor("wood_floor_1x1", new Vector3(20.5f, 0f, 0.5f), 1f);
            Engine.Frame();
            Assert.Equal(Vector3.one, theirs.localScale);
            Assert.Equal(1.002f, mine.localScale.x, 4);
            // Only the listed pieces: with none listed, every piece is drawn as the game draws it.
            Pack.Setting<WhichPieces>(Section, "WhichPieces").Value = WhichPieces.OnlyListedPieces;
            Engine.Frame();
            Assert.Equal(Vector3.one, mine.localScale);
            Assert.Equal(Vector3.one, small.localScale);
            Pack.Setting<string>(Section, "ListedPieces").Value = "wood_floor_1x1";
            Engine.Frame();
            Assert.Equal(1.002f, mine.localScale.x, 4);
            Assert.Equal(Vector3.one, small.localScale);
        }

        [Fact]
        public void EachPieceLaidIntoOthersTakesTheLowestLevelAboveThoseItShowsOver()
        {
            LevelNode Node(double volume, int x, params int[] neighbours)
            {
                LevelNode node = new LevelNode { Volume = volume, Key = new PlaceKey(x, 0, 0, "piece", 0) };
                node.Neighbours.AddRange(neighbours);
                return node;
            }
            // Three sizes laid into each other, and a fourth of nearly the first's size beside the first only.
            List<LevelNode> nodes = new List<LevelNode> { Node(8, 0, 1, 2, 3), Node(2, 1, 0, 2), Node(1, 2, 0, 1), Node(7, 3, 0) };
            int[] levels = Levels.Assign(nodes, OnTop.SmallerPiece, out int capped);
            Assert.Equal(new[] { 0, 1, 2, 1 }, levels);
            Assert.Equal(0, capped);
            // The biggest left as the game draws it: of the two smaller, the bigger now shows over the other.
            nodes[0].Fixed = true;
            Assert.Equal(new[] { 0, 2, 1, 1 }, Levels.Assign(nodes, OnTop.BiggerPiece, out capped));
        }
    }
}
