/*
 * Checks the menu module against the game's start menu, in-game menu and chest window. Each test
 * builds the screen, adds extra buttons where another mod would, and runs a frame so the module
 * can fit or reset what it owns. It then compares positions, scales or selection against the
 * game's own state. AllOnScreen measures every button against the rectangle of the canvas holding
 * the menu. MainMenu leaves the world first so that the start scene's list is the one under test.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DrareVex.Tests
{
    public class MenUITests
    {
        /// <summary>Whether every button under <paramref name="menu"/> lies within the window its canvas fills.</summary>
        private static bool AllOnScreen(Transform menu)
        {
            Vector3[] window = new Vector3[4], corners = new Vector3[4];
            ((RectTransform)menu.GetComponentInParent<Canvas>().transform).GetWorldCorners(window);
            return menu.GetComponentsInChildren<Button>().All(button =>
            {
                ((RectTransform)button.transform).GetWorldCorners(corners);
                // Corners 0 and 2 of the canvas are its bottom-left and top-right, so they bound
                // both axes. The 0.01 margin lets a button lying exactly on the edge count as
                // inside.
                return corners.All(c => c.x >= window[0].x - 0.01f && c.x <= window[2].x + 0.01f && c.y >= window[0].y - 0.01f && c.y <= window[2].y + 0.01f);
            });
        }

        /// <summary>The start scene, its main menu with <paramref name="added"/> buttons that another mod put below the game's.</summary>
        private static FejdStartup MainMenu(int added)
        {
            Pack.NewWorld();
            // Leaving the world before the start screen is built keeps the start scene's menu as
            // the one in play.
            StandInWorld.Leave();
            FejdStartup start = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            // The added buttons go into the game's own menu list transform, below its buttons, so
            // they push the list past the window's bottom.
            for (int i = 0; i < added; i++) StandInUI.AddButton(start.m_menuList.transform, "ModButton" + i);
            return start;
        }

        [Fact]
        public void MenUIStartsActiveWithNoMissingPart()
        {
            Pack.NewWorld();
            Assert.True(Pack.Host("MenUI").Active);
            string log = Pack.LogSince(0);
            Assert.Contains("[Info:MenUI] MenUI 0.2.0 is ready.", log);
            Assert.DoesNotContain(":MenUI] Not found", log);
        }

        [Fact]
        public void TheMainMenuIsFittedIntoTheWindowAndPutBackWhenSwitchedOff()
        {
            FejdStartup start = MainMenu(10);
            RectTransform list = (RectTransform)start.m_menuList.transform;
            Vector2 place = list.anchoredPosition;
            // Before any frame, the ten added buttons run off the window. The module fits the list
            // on the next frame, shrinking its vertical scale below 1.
            Assert.False(AllOnScreen(list));
            Engine.Frame();
            Assert.True(AllOnScreen(list));
            Assert.True(list.localScale.y < 1f);

            Pack.Setting<bool>("MenUI", "Enabled").Value = false;
            Engine.Frame();
            Assert.Equal(Vector3.one, list.localScale);
            // Switching off restores both the scale and the anchored position recorded before
            // fitting, so the list returns exactly where the game had it.
            Assert.Equal(place, list.anchoredPosition);
        }

        [Fact]
        public void TheInGameMenuIsFittedAndLeftAloneWhenItsSettingIsOff()
        {
            Pack.NewWorld();
            for (int i = 0; i < 10; i++) StandInUI.AddButton(Menu.instance.menuEntriesParent, "ModButton" + i);
            Input.Press(KeyCode.Escape);
            Engine.Frame();
            Transform dialog = Menu.instance.m_menuDialog;
            // The in-game menu gets the same fitting as the start menu, applied to the dialog that
            // holds the entries.
            Assert.True(AllOnScreen(dialog));
            Assert.True(dialog.localScale.y < 1f);

            Pack.Setting<bool>("MenUI", "InGameMenu").Value = false;
            Engine.Frame();
            Assert.Equal(Vector3.one, dialog.localScale);
            // With only the in-game setting off, the dialog is back at full size and the ten extra
            // buttons overflow again.
            Assert.False(AllOnScreen(dialog));
        }

        [Fact]
        public void ArrowKeysReachEveryMainMenuButtonAndTheGameGetsItsListBack()
        {
            FejdStartup start = MainMenu(2);
            // The array is captured before the first frame, so the assertion after switching off
            // can check that the game gets its own array instance back, not a copy.
            Button[] games = start.m_menuButtons;
            Engine.Frame();
            for (int i = 0; i < 5; i++)
            {
                Input.Press(KeyCode.DownArrow);
                Engine.Frame();
            }
            // Five presses of Down end on the second added button, so the arrow keys reach buttons
            // placed below the game's own.
            Assert.Equal("ModButton1", start.Selected.name);

            Pack.Setting<bool>("MenUI", "Enabled").Value = false;
            Assert.Same(games, start.m_menuButtons);
        }

        [Fact]
        public void AChestOpensAtItsTopRowOncePerOpening()
        {
            Pack.NewWorld();
            InventoryGui gui = InventoryGui.instance;
            ScrollRect view = gui.ContainerGrid.GetComponentInParent<ScrollRect>();
            Container chest = new GameObject("Chest").AddComponent<Container>();
            // Where the last chest left the window and the gamepad.
            view.verticalNormalizedPosition = 0.25f;
            // Scroll position and gamepad cell are left off the top on purpose, so the opening has
            // something to reset.
            gui.ContainerGrid.SetSelection(new Vector2i(3, 4));
            gui.Show(chest);
            Engine.Frame();
            // A vertical normalized position of 1 is a ScrollRect's top, and the gamepad selection
            // moves to cell (0, 0).
            Assert.Equal(1f, view.verticalNormalizedPosition);
            Assert.Equal(new Vector2i(0, 0), gui.ContainerGrid.Selection);

            // Once it's open, scrolling is the player's.
            view.verticalNormalizedPosition = 0.5f;
            // The player's 0.5 survives the next frame, so the reset happens once when the chest
            // opens and not every frame.
            Engine.Frame();
            Assert.Equal(0.5f, view.verticalNormalizedPosition);

            // Off, the next opening is left where the last one was.
            gui.Hide();
            Engine.Frame();
            Pack.Setting<bool>("MenUI", "ChestsOpenAtTop").Value = false;
            gui.Show(chest);
            Engine.Frame();
            // With ChestsOpenAtTop off, reopening keeps the 0.5 left by the last opening.
            Assert.Equal(0.5f, view.verticalNormalizedPosition);
        }
    }
}
