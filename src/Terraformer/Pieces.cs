/*
 * Builds Terraformer's tools as inactive clones of the game's terrain pieces and keeps them in
 * step with the settings. AfterRegistry runs Make, which clones each Tool.All entry from its Base
 * piece under a hidden holder and shapes it; Register then adds every made tool to the ObjectDB
 * terrain lists. Sync later reapplies the live settings through Follow and inserts or removes
 * tools in the hoe or cultivator piece tables, and TakeOut removes them all. Both end in Refresh,
 * which updates the local player's recipes and selection. Make fills the static fields that Follow
 * reads, so Sync does nothing until Make has run.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Terraformer
{
    // Copies the game's own terrain pieces with names of Terraformer's choosing, after the game
    // has registered its own.
    internal static class Pieces
    {
        /// <summary>
        /// Prefab names already warned about, so each name collision is logged once however often
        /// Register runs.
        /// </summary>
        private static readonly HashSet<string> WarnedCollisions = new();

        /// <summary>
        /// The holder is made inactive, so clones parented under it stay inactive in the scene;
        /// DontDestroyOnLoad keeps it across scene loads.
        /// </summary>
        private static GameObject holder;
        /// <summary>
        /// Set at the end of Make; AfterRegistry calls Make only while this is false.
        /// </summary>
        private static bool made;
        /// <summary>
        /// Keeps the missing-pieces warning to a single log line.
        /// </summary>
        private static bool warnedUnmade;
        /// <summary>
        /// Game pieces that Follow copies from. The dig piece supplies the dust and the stone drop.
        /// The borrowed station goes to digging tools when LowerNeedsWorkbench is on. The raise
        /// piece supplies the cost and station for slopes.
        /// </summary>
        private static TerrainOp digPrefab;
        private static CraftingStation workbench;
        private static Piece raisePiece;

        // Called after the game registers its terrain pieces.
        internal static void AfterRegistry(ObjectDB db)
        {
            // An empty list means the game hasn't registered its pieces yet, so the call waits for
            // a later registry pass.
            if (db == null || db.m_terrainOps == null || db.m_terrainOps.Count == 0)
                return;		// the pieces aren't made yet

            // Make runs once, but Register runs on every pass because it rechecks each tool
            // against the current hash table.
            if (!made)
                Make(db);
            if (made)
                Register(db);
        }

        private static void Make(ObjectDB db)
        {
            // The first piece of each name wins.
            var byName = new Dictionary<string, TerrainOp>();
            // Duplicate names keep the first op; for example, two ops named raise_v2 leave the
            // earlier one as the sample.
            foreach (TerrainOp op in db.m_terrainOps)
                if (op != null && !byName.ContainsKey(op.gameObject.name))
                    byName[op.gameObject.name] = op;

            byName.TryGetValue("digg_v3", out digPrefab);
            raisePiece = byName.TryGetValue("raise_v2", out TerrainOp raise) ? raise.GetComponent<Piece>() : null;

            var missing = new List<string>();
            // Each missing base is listed once, even if several tools copy from it.
            foreach (Tool tool in Tool.All)
                if (!byName.ContainsKey(tool.Base) && !missing.Contains(tool.Base))
                    missing.Add(tool.Base);
            if (missing.Count > 0 && !warnedUnmade)
            {
                warnedUnmade = true;
                Module.Log.LogWarning("The game's terrain pieces " + string.Join(", ", missing) +
                    " weren't found, so Terraformer's tools copied from them aren't made. The game's own tools still resize.");
            }

            holder = new GameObject("Terraformer_Tools");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            foreach (Tool tool in Tool.All)
            {
                if (!byName.TryGetValue(tool.Base, out TerrainOp sample))
                    continue;

                // With worldPositionStays false, the clone keeps the sample's local transform
                // under the holder. Its name becomes the tool's prefab name, which Register hashes
                // and which PlaceFor matches against.
                GameObject pieceObject = UnityEngine.Object.Instantiate(sample.gameObject, holder.transform, false);
                pieceObject.name = tool.Prefab;
                tool.Object = pieceObject;
                tool.Piece = pieceObject.GetComponent<Piece>();
                tool.Op = pieceObject.GetComponent<TerrainOp>();
                // A clone missing Piece or TerrainOp is destroyed. Clearing tool.Object keeps
                // Sync, TakeOut and CountMade from using it.
                if (tool.Piece == null || tool.Op == null)
                {
                    tool.Object = null;
                    UnityEngine.Object.Destroy(pieceObject);
                    continue;
                }

                // The station comes from the sample of a precision raise or digging tool; if
                // several have one, the last in Tool.All wins.
                if (tool.IsPrecisionRaise || tool.Digs)
                {
                    Piece source = sample.GetComponent<Piece>();
                    if (source != null && source.m_craftingStation != null)
                        workbench = source.m_craftingStation;
                }

                Sprite own = sample.GetComponent<Piece>()?.m_icon;
                // The second icon comes from the PictureFrom piece when that piece exists;
                // otherwise Icons.Make receives null.
                Sprite shape = tool.PictureFrom != null && byName.TryGetValue(tool.PictureFrom, out TerrainOp pictureSample)
                    ? pictureSample.GetComponent<Piece>()?.m_icon : null;
                Shape(tool, sample, own, shape);
            }

            // Set even when some tools weren't made, so a missing base isn't retried on later
            // registry passes.
            made = true;
            Module.Log.LogInfo($"Terraformer made its {CountMade()} tools.");
        }

        private static int CountMade()
        {
            int n = 0;
            foreach (Tool tool in Tool.All)
                if (tool.Object != null)
                    n++;
            return n;
        }

        // Names, icon, looks, jobs and sounds.
        private static void Shape(Tool tool, TerrainOp source, Sprite own, Sprite shape)
        {
            Piece piece = tool.Piece;
            piece.m_name = tool.Name;
            piece.m_description = Description(tool);
            piece.m_icon = Icons.Make(own, shape, tool.Picture, tool.Mark);

            TerrainOp.Settings what = tool.Op.m_settings;
            // The tool's Adjust callback, if any, gets these settings before the square and slope
            // overrides below.
            tool.Adjust?.Invoke(what);

            // Square and slope tools turn and shape themselves, so the game's rotation is forced
            // on and its side and square modes are turned off.
            if (tool.Square || tool.IsSlope)
            {
                // The tool does its own turning and shaping.
                what.m_rotation = true;
                what.m_sides = false;
                what.m_square = false;
            }

            // Digging tools start free and need no station; Follow may then give them the borrowed
            // workbench.
            if (tool.Digs)
            {
                piece.m_resources = new Piece.Requirement[0];
                piece.m_craftingStation = null;
                if (digPrefab != null)
                    tool.Op.m_onPlacedEffect = Dust.Copy(digPrefab.m_onPlacedEffect);

                // When the clone has a ghost-only child, it is tipped -90 degrees about X and
                // lifted 2 units.
                Transform ghost = tool.Object.transform.Find("_GhostOnly");
                if (ghost != null)
                {
                    ghost.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                    ghost.localPosition += new Vector3(0f, 2f, 0f);
                }
            }

            // Applies the setting-driven fields once at creation; Sync calls Follow again whenever
            // it runs.
            Follow(tool);
        }

        private static string Description(Tool tool)
        {
            // Capitalises the first letter, so "digs a hole" becomes "Digs a hole"; the key hints
            // for the tool's kind are then appended.
            string english = char.ToUpperInvariant(tool.EnglishDescription[0]) + tool.EnglishDescription.Substring(1);
            if (tool.IsSlope)
                english += " Square, the wheel turns it and the width key and the wheel make it a rectangle (with two clicks it turns toward where you aim); the radius key and the wheel resize it, round or square; the sharpness key and the wheel soften or sharpen its edge.";
            else if (tool.Square)
                english += " The wheel turns it; the radius key and the wheel resize it" + (tool.IsPrecisionRaise ? "; the sharpness key and the wheel set the lift." : tool.IsPrecisionLower ? "; the sharpness key and the wheel set the depth." : ".");
            else
                english += " The radius key and the wheel resize it" + ((tool.IsLowerGround || tool.Flattens) ? "; the sharpness key and the wheel sharpen it." : ".");
            return english + " (Terraformer)";
        }

        // What follows the settings, switched while the game runs.
        private static void Follow(Tool tool)
        {
            if (tool.Piece == null)
                return;

            if (tool.Square || tool.IsSlope)
            {
                // A square tool turns whenever Turn isn't DontTurn. A slope also needs to be
                // square and not in TwoClicks mode.
                bool turns = Settings.Turn.Value != TurnChoice.DontTurn && (!tool.IsSlope || (tool.Square && SlopeTool.Way.Value != SlopeWay.TwoClicks));
                // Each field is written only when it differs, so repeated Sync calls leave
                // unchanged pieces alone.
                if (tool.Piece.m_canRotate != turns)
                    tool.Piece.m_canRotate = turns;
            }

            if (tool.IsSlope)
            {
                // A slope takes the raise piece's cost and station only when CostsAsRaise is on
                // and raise_v2 was found; otherwise it is free.
                bool precision = SlopeTool.CostsAsRaise.Value && raisePiece != null;
                Piece.Requirement[] resources = precision ? raisePiece.m_resources : NoCost;
                CraftingStation station = precision ? raisePiece.m_craftingStation : null;

                // This compares references, which is why NoCost is one shared array.
                if (tool.Piece.m_resources != resources)
                    tool.Piece.m_resources = resources;
                if (tool.Piece.m_craftingStation != station)
                    tool.Piece.m_craftingStation = station;
            }

            if (tool.Digs)
            {
                CraftingStation station = Settings.LowerNeedsWorkbench.Value ? workbench : null;
                if (tool.Piece.m_craftingStation != station)
                    tool.Piece.m_craftingStation = station;

                // The stone drop is copied from the dig piece when LowerDropsStone is on. The
                // spawn chance and limits are reset only when the drop itself changes.
                GameObject stone = Settings.LowerDropsStone.Value && digPrefab != null ? digPrefab.m_spawnOnPlaced : null;
                if (tool.Op.m_spawnOnPlaced != stone)
                {
                    tool.Op.m_spawnOnPlaced = stone;
                    // Falls back to 0.33 when the dig piece wasn't found.
                    tool.Op.m_chanceToSpawn = digPrefab != null ? digPrefab.m_chanceToSpawn : 0.33f;
                    tool.Op.m_maxSpawned = 1;
                    tool.Op.m_spawnAtMaxLevelDepth = false;
                }
            }
        }

        // Adds the tools to the game's terrain pieces, unless another piece already holds the name.
        private static void Register(ObjectDB db)
        {
            foreach (Tool tool in Tool.All)
            {
                // Tools with no op were never made.
                if (tool.Op == null)
                    continue;

                int hash = db.GetPrefabHash(tool.Object);
                // A different op under this hash blocks the tool. The same op or a null entry lets
                // it register, so repeated passes change nothing.
                if (db.m_terrainOpsByHash.TryGetValue(hash, out TerrainOp taken) && taken != null && taken != tool.Op)
                {
                    if (WarnedCollisions.Add(tool.Prefab))
                        Module.Log.LogWarning($"Another mod's terrain piece has the name {tool.Prefab} already, so Terraformer's {tool.EnglishName} can't be used.");
                    continue;
                }

                // The Contains check keeps the list free of duplicates on later passes.
                if (!db.m_terrainOps.Contains(tool.Op))
                    db.m_terrainOps.Add(tool.Op);
                db.m_terrainOpsByHash[hash] = tool.Op;
            }
        }

        // Puts the tools in or out of the game's tables, to follow the settings.
        internal static void Sync()
        {
            // Nothing can be synced before Make has run or while no ObjectDB exists.
            if (!made)
                return;
            ObjectDB db = ObjectDB.instance;
            if (db == null)
                return;

            // Stays null when nothing moves, so Refresh runs only after a real change. A table may
            // be added more than once; Refresh only tests membership, so that does no harm.
            List<PieceTable> changed = null;
            foreach (Tool tool in Tool.All)
            {
                if (tool.Object == null)
                    continue;
                Follow(tool);
                PieceTable table = TableOf(db, tool.Table);
                if (table == null || table.m_pieces == null)
                    continue;

                // A tool is shown only when the module is on, tools are enabled in menus and that
                // tool is switched on; otherwise it is taken out.
                bool shown = Module.IsOn && Settings.ToolsInMenus.Value && Settings.IsSwitchedOn(tool);
                bool inIt = table.m_pieces.Contains(tool.Object);
                if (shown == inIt)
                    continue;

                if (shown)
                    table.m_pieces.Insert(PlaceFor(table, tool), tool.Object);
                else
                    table.m_pieces.Remove(tool.Object);
                (changed ??= new List<PieceTable>()).Add(table);
            }

            if (changed != null)
                Refresh(changed);
        }

        // Takes the tools out of the game's tables.
        internal static void TakeOut()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null)
                return;

            // Unlike Sync, this doesn't check made; tools with no object are simply skipped.
            List<PieceTable> changed = new List<PieceTable>();
            foreach (Tool tool in Tool.All)
            {
                PieceTable table = tool.Object != null ? TableOf(db, tool.Table) : null;
                // A table counts as changed only when Remove found the tool in it.
                if (table != null && table.m_pieces != null && table.m_pieces.Remove(tool.Object))
                    changed.Add(table);
            }

            if (changed.Count > 0)
                Refresh(changed);
        }

        // The piece table of the game's own hoe or cultivator; null until they exist.
        internal static PieceTable TableOf(ObjectDB db, ToolTable which)
        {
            // Any ToolTable value other than Hoe reads the cultivator.
            GameObject prefab = db.GetItemPrefab(which == ToolTable.Hoe ? "Hoe" : "Cultivator");
            if (prefab == null)
                return null;
            // A null at any link of the chain gives null.
            return prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
        }

        // After the tool named as coming before it (and through it, the tools ahead of that
        // one). The game's own pieces keep their order: Terraformer's tools are added, not reordered.
        private static int PlaceFor(PieceTable table, Tool tool)
        {
            // Walks the After chain, trying each name's own After when that piece isn't in the
            // table. For example, with C after B after A, B absent and A at index 4, the result is
            // 5.
            string after = tool.After;
            // The step limit ends the walk even if the After names form a loop.
            for (int step = 0; after != null && step < Tool.All.Length + 2; step++)
            {
                for (int i = 0; i < table.m_pieces.Count; i++)
                {
                    GameObject other = table.m_pieces[i];
                    if (other != null && other.name == after)
                        return i + 1;
                }
                after = Tool.Named(after)?.After;
            }

            // No tool in front: behind the last terrain piece in the table.
            int place = -1;
            for (int i = 0; i < table.m_pieces.Count; i++)
                if (table.m_pieces[i] != null && table.m_pieces[i].GetComponent<TerrainOp>() != null)
                    place = i;
            return place + 1;
        }

        // After the tables have changed: the known recipes, then the choice and the menu.
        private static void Refresh(List<PieceTable> changed)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // The selection is read before the recipe update, and only when the player's current
            // build table is among the changed ones.
            PieceTable table = player.GetBuildTool();
            Piece chosen = table != null && changed.Contains(table) ? table.GetSelectedPiece() : null;

            GameHooks.UpdateKnownRecipesList(player);

            if (table == null || !changed.Contains(table))
                return;

            player.SetBuildCategory(table.GetSelectedCategory());

            // When the chosen tool has left the table, choose the piece it was copied from.
            if (chosen != null)
            {
                // If the selected piece is a tool no longer in the table, selection falls back to
                // the first piece named after its Base. If no such piece exists, nothing is
                // selected explicitly.
                Tool gone = Tool.Named(chosen.gameObject.name);
                if (gone != null && !table.m_pieces.Contains(chosen.gameObject))
                {
                    GameObject same = table.m_pieces.Find(piece => piece != null && piece.name == gone.Base);
                    chosen = same != null ? same.GetComponent<Piece>() : null;
                }
                if (chosen != null)
                    player.SetSelectedPiece(chosen);
            }

            // Reopens the build menu only if it was already showing.
            if (Hud.IsPieceSelectionVisible() && Hud.instance != null && Hud.instance.m_buildUi != null)
                Hud.instance.m_buildUi.OpenBuildMenu();
        }

        /// <summary>
        /// One shared empty array, so Follow's reference comparison sees a slope that is already
        /// free as unchanged.
        /// </summary>
        private static readonly Piece.Requirement[] NoCost = new Piece.Requirement[0];
    }
}
