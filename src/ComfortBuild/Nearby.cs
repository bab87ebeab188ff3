using System.Collections.Generic;
using UnityEngine;

namespace ComfortBuild
{
    /// <summary>
    /// What gives comfort where the player stands: the comfort pieces near him (a fire only while it burns, unless
    /// unlit fires count as lit), whether he is under a roof, and what a piece would add there.
    /// </summary>
    internal static class Nearby
    {
        /// <summary>How near a piece stands to count (m).</summary>
        internal const float Radius = 10f;

        private static readonly List<Thing> things = new List<Thing>();
        private static readonly List<Piece> pieces = new List<Piece>();
        private static readonly List<Piece> unlit = new List<Piece>();
        private static int readFrame = -1;
        private static bool sheltered;

        /// <summary>The comfort pieces counted where the player stands, read once a frame.</summary>
        internal static List<Thing> Things
        {
            get
            {
                Read();
                return things;
            }
        }

        /// <summary>The pieces of <see cref="Things"/>, place for place.</summary>
        internal static List<Piece> Pieces
        {
            get
            {
                Read();
                return pieces;
            }
        }

        /// <summary>The comfort pieces near that don't count now: fires that are out.</summary>
        internal static List<Piece> Unlit
        {
            get
            {
                Read();
                return unlit;
            }
        }

        internal static bool Sheltered
        {
            get
            {
                Read();
                return sheltered;
            }
        }

        /// <summary>A piece as comfort counts it: its name, its group and its comfort.</summary>
        internal static Thing AsCandidate(Piece piece) => new Thing(piece.m_name, (int)piece.m_comfortGroup, piece.m_comfort);

        /// <summary>What the piece would add to the comfort where the player stands.</summary>
        internal static int Gain(Piece piece) => ComfortMath.Gain(Things, AsCandidate(piece));

        /// <summary>The comfort level where the player stands.</summary>
        internal static int Level => ComfortMath.Level(Things, Sheltered);

        /// <summary>Whether the piece counts now: a fire only while it burns, unless unlit fires count as lit.</summary>
        internal static bool Counts(Piece piece)
        {
            Fireplace fire = piece.GetComponent<Fireplace>();
            return fire == null || Settings.UnlitAsLit.Value || fire.IsBurning();
        }

        private static void Read()
        {
            if (readFrame == Time.frameCount) return;
            readFrame = Time.frameCount;
            things.Clear();
            pieces.Clear();
            unlit.Clear();
            sheltered = false;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Vector3 at = player.transform.position;
            // The placement ghost in hand lies on the ghost layer: it isn't built, so it doesn't count.
            int ghost = LayerMask.NameToLayer("ghost");
            foreach (Piece piece in Piece.s_allPieces)
            {
                if (piece == null || piece.m_comfort <= 0 || piece.gameObject.layer == ghost || Vector3.Distance(piece.transform.position, at) > Radius) continue;
                if (!Counts(piece)) { unlit.Add(piece); continue; }
                if (!piece.isActiveAndEnabled) continue;
                things.Add(AsCandidate(piece));
                pieces.Add(piece);
            }
            Cover.GetCoverForPoint(at + Vector3.up, out float cover, out bool roof);
            sheltered = roof;
        }
    }
}
