/*
 * Checks Comfort Build against the game's build menu. World makes a fresh world, equips a hammer
 * whose pieces carry comfort groups and values, and opens its menu. The tests switch tabs with
 * Pick, read the piece buttons and tag labels, and place copies of pieces with Place to change the
 * comfort near the player. The prefabs hang under the static shelf, so World must run before
 * Prefab or Place. Settings are changed through Pack.Setting and take hold after a frame or two.
 */
using System.Collections.Generic;
using System.Linq;
using ComfortBuild;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DrareVex.Tests
{
    public class ComfortBuildTests
    {
        /// <summary>
        /// The name that Pack looks up this plugin's host and settings by.
        /// </summary>
        private const string Section = "Comfort Build";

        /// <summary>
        /// The parent of every prefab. It is kept inactive so the prefabs don't run, and Place
        /// looks pieces up under it by object name.
        /// </summary>
        private static GameObject shelf;

        /// <summary>
        /// Each piece gets a "$piece_" name, its comfort group and value, and a 4x4 icon; the badge
        /// test compares that icon with the button's sprite.
        /// </summary>
        private static GameObject Prefab(string name, Piece.ComfortGroup group, int comfort)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(shelf.transform);
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = "$piece_" + name;
            piece.m_comfortGroup = group;
            piece.m_comfort = comfort;
            piece.m_icon = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
            return go;
        }

        /// <summary>A fresh world, a hammer of furniture in the player's hand and its build menu open.</summary>
        private static BuildUi World()
        {
            Player player = Pack.NewWorld();
            shelf = new GameObject("Prefabs");
            shelf.SetActive(false);
            ItemDrop hammer = StandInWorld.MakeItem("FurnitureHammer", "$item_furniturehammer", 1, ItemDrop.ItemData.ItemType.Tool);
            PieceTable table = new GameObject("_FurniturePieces").AddComponent<PieceTable>();
            hammer.m_itemData.m_shared.m_buildPieces = table;
            // The repair piece is added last, so its place at the head of the comfort tab comes
            // from the plugin.
            GameObject repair = Prefab("repair", Piece.ComfortGroup.None, 0);
            repair.GetComponent<Piece>().m_repairPiece = true;
            // Chair group: stool 1 and chair 2; Fire: campfire 1; Carpet: rug 1. The wall has no
            // comfort.
            table.m_pieces.AddRange(new[] { Prefab("wall", Piece.ComfortGroup.None, 0), Prefab("stool", Piece.ComfortGroup.Chair, 1), Prefab("chair", Piece.ComfortGroup.Chair, 2),
                Prefab("campfire", Piece.ComfortGroup.Fire, 1), Prefab("rug", Piece.ComfortGroup.Carpet, 1), repair });
            // Index 3 is the campfire; the Fireplace lets the line test have a fire that is out.
            table.m_pieces[3].AddComponent<Fireplace>();
            player.EquipItem(player.GetInventory().AddItem(hammer.gameObject, 1));
            BuildUi menu = Hud.instance.m_buildUi;
            menu.OpenBuildMenu();
            Engine.Frame();
            return menu;
        }

        private static List<string> Tabs(BuildUi menu) => menu.m_tabHandler.m_tabs.Select(tab => tab.GetComponentInChildren<TMP_Text>().text).ToList();

        private static void Pick(BuildUi menu, string tab)
        {
            // A tab is pressed by its label's index; a missing label gives -1 and fails on the
            // list.
            menu.m_tabHandler.m_tabs[Tabs(menu).IndexOf(tab)].Press();
            Engine.Frame();
        }

        private static List<string> Buttons(BuildUi menu) => menu.m_pieceButtons.Select(button => button.Piece.name).ToList();

        /// <summary>
        /// Single throws unless exactly one button holds the piece.
        /// </summary>
        private static BuildUiPieceButton Button(BuildUi menu, string piece) => menu.m_pieceButtons.Single(button => button.Piece.name == piece);

        private static GameObject Place(string piece, Vector3 at)
        {
            // The copy has no parent, so it is active in the world even though its prefab is not.
            GameObject made = Object.Instantiate(shelf.transform.Find(piece).gameObject, at, Quaternion.identity);
            Engine.Frame();
            return made;
        }

        [Fact]
        public void ComfortBuildStartsActiveWithNoMissingPart()
        {
            Pack.NewWorld();
            Assert.True(Pack.Host(Section).Active);
            string log = Pack.LogSince(0);
            Assert.Contains("[Info:Comfort Build] Comfort Build 0.1.0 is ready.", log);
            Assert.DoesNotContain(":Comfort Build] Not found", log);
        }

        [Fact]
        public void TheComfortTabListsTheComfortPiecesByGroupAfterFavorites()
        {
            BuildUi menu = World();
            Assert.Equal(new[] { "$hud_all", "$hud_favorites", "$se_rested_comfort", "$hud_recent" }, Tabs(menu));
            Pick(menu, "$se_rested_comfort");
            // The repair piece first, then the groups in their order, the pieces in each by progression.
            Assert.Equal(new[] { "repair", "rug", "stool", "chair", "campfire" }, Buttons(menu));
            // Each tag shows the comfort near now over the group's highest value. Chair is 0/2
            // because the chair gives 2 and nothing is placed.
            Assert.Equal(new[] { "Carpet  <color=#8CD9FF>0/1</color>", "Chair  <color=#8CD9FF>0/2</color>", "Fire  <color=#8CD9FF>0/1</color>" },
                menu.m_tagButtons.Select(tag => tag.GetComponentInChildren<TMP_Text>().text));
            Pack.Setting<PieceOrder>(Section, "Order").Value = PieceOrder.ComfortHighestFirst;
            Engine.Frames(2);
            // Highest first puts the chair (2) ahead of the stool (1) within Chair.
            Assert.Equal(new[] { "repair", "rug", "chair", "stool", "campfire" }, Buttons(menu));
            Pack.Setting<string>(Section, "GroupOrder").Value = "Fire, Chair";
            Engine.Frames(2);
            // Groups named in GroupOrder lead in that order, Fire then Chair, and the unnamed
            // Carpet follows.
            Assert.Equal(new[] { "repair", "campfire", "chair", "stool", "rug" }, Buttons(menu));

            // A tool without comfort pieces has no such tab, nor when it is switched off.
            Pack.Setting<bool>(Section, "ComfortTab").Value = false;
            Engine.Frames(2);
            Assert.DoesNotContain("$se_rested_comfort", Tabs(menu));
            // With the tab gone, the menu falls back to its first list.
            Assert.Equal(0, menu.m_currentPieceList);
        }

        [Fact]
        public void ComfortPiecesShowTheirNumberAndWhatAddsNothingHereIsGrayed()
        {
            BuildUi menu = World();
            Pick(menu, "$se_rested_comfort");
            Transform Badge() => Button(menu, "stool").transform.Find("ComfortBuild_Badge");
            // The stool's badge shows its comfort of 1, with no mark while nothing is near.
            Assert.Equal("1", Badge().Find("Number").GetComponent<TMP_Text>().text);
            Assert.False(Badge().Find("Mark").gameObject.activeSelf);
            // A chair near gives more than the stool would.
            Place("chair", new Vector3(2f, 0f, 2f));
            Engine.Frame();
            // The placed chair gives 2 in the Chair group, more than the stool's 1. So the stool
            // is marked, its icon becomes a sprite named with "_grey", and the Chair tag reads
            // 2/2.
            Assert.True(Badge().Find("Mark").gameObject.activeSelf);
            Assert.Equal(Button(menu, "stool").Piece.m_icon.name + "_grey", Button(menu, "stool").m_icon.sprite.name);
            Assert.Equal("Chair  <color=#8CD9FF>2/2</color>", menu.m_tagButtons[1].GetComponentInChildren<TMP_Text>().text);
            // The switch at the top of the tab's list is the setting's.
            Toggle greyOut = menu.m_tagListScrollContent.Find("ComfortBuild_Switch").GetComponentInChildren<Toggle>();
            // The switch is the GreyOut setting. Turning it off writes the setting, and a frame
            // later the mark is gone and the piece's own icon is back.
            Assert.True(greyOut.isOn);
            greyOut.isOn = false;
            Engine.Frame();
            Assert.False(Pack.Setting<bool>(Section, "GreyOut").Value);
            Engine.Frame();
            Assert.False(Badge().Find("Mark").gameObject.activeSelf);
            Assert.Equal(Button(menu, "stool").Piece.m_icon, Button(menu, "stool").m_icon.sprite);

            // The game's own tabs have no numbers, unless asked.
            Pick(menu, "$hud_all");
            Assert.Null(Button(menu, "stool").transform.Find("ComfortBuild_Badge"));
            // EveryTab puts badges on the game's tabs too.
            Pack.Setting<bool>(Section, "EveryTab").Value = true;
            Engine.Frame();
            Assert.True(Button(menu, "stool").transform.Find("ComfortBuild_Badge").gameObject.activeSelf);
        }

        [Fact]
        public void TheComfortLineSaysWhatThePieceInHandAddsHere()
        {
            BuildUi menu = World();
            Pick(menu, "$se_rested_comfort");
            Player player = Player.m_localPlayer;
            // The rug in hand and none placed: its ghost before the player is no rug near.
            player.SetSelectedPiece(Button(menu, "rug").Piece);
            Engine.Frame();
            // The line sits two parents up from the piece description.
            Transform line = Hud.instance.m_pieceDescription.transform.parent.parent.Find("ComfortBuild_Line");
            // With no rug near, the rug adds its whole 1.
            Assert.StartsWith("<color=#8CD9FF>Comfort 1</color> (Carpet). Adds 1 here.", line.GetComponentInChildren<TMP_Text>().text);
            player.SetSelectedPiece(Button(menu, "stool").Piece);
            Place("chair", new Vector3(2f, 0f, 2f));
            // The placed chair already gives 2 in Chair, more than the stool's 1, so the stool
            // adds nothing.
            Assert.Equal("<color=#8CD9FF>Comfort 1</color> (Chair). Adds nothing here: the $piece_chair near you already gives 2. Not sheltered here: counted as if you were.",
                line.GetComponentInChildren<TMP_Text>().text);
            // A fire that is out gives nothing; counted as lit, it does.
            player.SetSelectedPiece(Button(menu, "campfire").Piece);
            Place("campfire", new Vector3(-2f, 0f, 2f));
            // The placed campfire is out and gives nothing, so the campfire in hand adds its 1.
            Assert.Equal("<color=#8CD9FF>Comfort 1</color> (Fire). Adds 1 here. The $piece_campfire near you gives nothing now; lit, it gives 1. Not sheltered here: counted as if you were.",
                line.GetComponentInChildren<TMP_Text>().text);
            Pack.Setting<bool>(Section, "UnlitAsLit").Value = true;
            Engine.Frame();
            // Counting that campfire as lit, it gives 1, so the one in hand now adds nothing.
            Assert.StartsWith("<color=#8CD9FF>Comfort 1</color> (Fire). Adds nothing here: the $piece_campfire near you already gives 1.", line.GetComponentInChildren<TMP_Text>().text);
            Pack.Setting<LineSide>(Section, "Line").Value = LineSide.Off;
            Engine.Frame();
            // Off hides the line object itself.
            Assert.False(line.gameObject.activeSelf);

            // Off, the build menu is the game's own again.
            Pack.Setting<bool>(Section, "Enabled").Value = false;
            Engine.Frame();
            Assert.DoesNotContain("$se_rested_comfort", Tabs(menu));
        }
    }
}
