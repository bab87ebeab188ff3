/*
 * Tests for the split window and chest buttons of the Portion Control module, run against a
 * simulated game world. Each test first calls World, which builds a chest of 50 wood and opens it
 * beside the player's inventory, and keeps that wood and chest in the static fields. ShiftClick
 * opens the split window on a grid's first stack. Buttons, Find and Click then read and press only
 * the module's own buttons, which carry the "PortionControl_" name prefix. Settings are changed
 * mid-test through Setting, often with a frame after, so the window redraws before the next
 * assertion.
 */
using System.Linq;
using BepInEx.Configuration;
using PortionControl;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace DrareVex.Tests
{
    public class PortionControlTests
    {
        /// <summary>
        /// Setting looks up every setting under this section name, and the test of the module's
        /// start looks up the module by it.
        /// </summary>
        private const string Section = "Portion Control";

        /// <summary>
        /// Set anew by each World call and shared by the helpers and the tests, so a test always
        /// sees the wood and chest of its own world.
        /// </summary>
        private static ItemDrop wood;
        private static Container chest;

        private static ConfigEntry<T> Setting<T>(string key) => Pack.Setting<T>(Section, key);

        private static InventoryGui Gui => InventoryGui.instance;

        /// <summary>A fresh world with a chest of the player's open beside the inventory, holding 50 wood (2 each) at its first cell.</summary>
        private static Player World()
        {
            Player player = Pack.NewWorld();
            wood = StandInWorld.MakeItem("Wood", "$item_wood", 50);
            // At 2 weight per wood, the carry-weight amounts work out evenly: a carry limit of 20
            // gives 10 wood.
            wood.m_itemData.m_shared.m_weight = 2f;
            chest = StandInWorld.MakeChest("piece_chest_wood", Vector3.zero);
            chest.GetInventory().AddItem(wood.gameObject, 50);
            // The chest window is shown and a frame run, so the chest buttons and both grids exist
            // before a test looks for them.
            Gui.Show(chest);
            Engine.Frame();
            return player;
        }

        /// <summary>Shift and a click on the first stack of the grid's inventory: the split window opens.</summary>
        private static void ShiftClick(InventoryGrid grid)
        {
            // Shift is held across a frame before the click and let go after it, so the click
            // counts as a shift click and later clicks don't.
            Input.Hold(KeyCode.LeftShift);
            Engine.Frame();
            // The first entry of the inventory's item list is clicked at its grid position, so the
            // stack split is whichever one the list holds first.
            grid.Click(grid.m_inventory.GetAllItems()[0].m_gridPos);
            Input.Release(KeyCode.LeftShift);
            Engine.Frame();
        }

        /// <summary>The shown buttons of the split window, each as its words, with a "-" after one greyed out.</summary>
        private static string Buttons()
            => string.Join(" | ", Gui.m_splitDialog.GetComponentsInChildren<Button>().Where(b => b.name.StartsWith("PortionControl_")).Select(b => Label(b) + (b.interactable ? "" : "-")));

        private static string Label(Button button) => button.GetComponentInChildren<TMP_Text>().text;

        /// <summary>
        /// First throws when no shown button has these words. With two matching buttons, the
        /// earlier one in the hierarchy wins.
        /// </summary>
        private static Button Find(string words) => Gui.m_splitDialog.GetComponentsInChildren<Button>().First(b => b.name.StartsWith("PortionControl_") && Label(b) == words);

        private static void Click(string words)
        {
            // The frame after the press lets the module's response and the window's redraw land
            // before the test asserts.
            Find(words).Press();
            Engine.Frame();
        }

        [Fact]
        public void TheModuleStartsActiveWithEveryPartFound()
        {
            World();
            // An active host together with the ready line and no "Not found" warning means every
            // part the module hooks into was found at start.
            Assert.True(Pack.Host(Section).Active);
            string log = Pack.LogSince(0);
            Assert.Contains("Portion Control 0.2.9 is ready.", log);
            Assert.DoesNotContain("[Warning:Portion Control] Not found", log);
            Assert.DoesNotContain("Portion Control is off", log);
        }

        [Fact]
        public void OneClickButtonsPutTheirAmountOnTheCursor()
        {
            Player player = World();
            ShiftClick(Gui.m_containerGrid);
            // Percent buttons show their amount rounded down: 20% of 50 is 10, and 25% of 50 is
            // 12.5, shown as 12.
            Assert.Equal("Min | -1 | 50% | +1 | Max | 20% (10) | 25% (12) | 1 | 2 | 5 | 10 | 20 | 30 | All -1 | Max weight (50)", Buttons());
            // In the default layout the percent buttons sit in a side row apart from the window's
            // own rows.
            Assert.Equal("PortionControl_SideRows", Find("25% (12)").transform.parent.name);
            Click("25% (12)");
            // A one-click amount closes the window and puts that amount from the chest's stack on
            // the cursor, as a drag from the chest.
            Assert.False(Gui.m_splitDialog.IsActive);
            Assert.Equal(12, Gui.m_dragAmount);
            Assert.Same(chest.GetInventory(), Gui.m_dragInventory);

            // A stack of the player's own, of 12: too big amounts are greyed out, then hidden; in the window's own rows.
            player.GetInventory().AddItem(wood.gameObject, 12);
            Setting<SplitLayout>("Layout").Value = SplitLayout.InTheWindow;
            ShiftClick(Gui.m_playerGrid);
            // On a stack of 12, 20% gives 2 (2.4 rounded down) and 25% gives 3. The fixed amounts
            // 20 and 30 exceed the stack and are greyed. Max weight is greyed on the player's own
            // stack.
            Assert.Equal("Min | -1 | 50% | +1 | Max | 20% (2) | 25% (3) | 1 | 2 | 5 | 10 | 20- | 30- | All -1 | Max weight-", Buttons());
            Assert.Equal("PortionControl_Rows", Find("1").transform.parent.name);
            Setting<WhenUnusable>("FixedAmountBiggerThanTheStack").Value = WhenUnusable.Hidden;
            // The frame lets the changed setting redraw the window: 20 and 30 drop out instead of
            // being greyed.
            Engine.Frame();
            Assert.Equal("Min | -1 | 50% | +1 | Max | 20% (2) | 25% (3) | 1 | 2 | 5 | 10 | All -1 | Max weight-", Buttons());
            Click("All -1");
            // All -1 on the stack of 12 leaves one behind, so 11 go on the cursor.
            Assert.Equal(11, Gui.m_dragAmount);

            // Switched off, the split window is the game's own again.
            ShiftClick(Gui.m_playerGrid);
            // The buttons vanish without a frame in between, so switching off takes effect at
            // once.
            Setting<bool>("Enabled").Value = false;
            Assert.Equal("", Buttons());
        }

        [Fact]
        public void WithAnotherSplitWindowModTheSplitWindowIsLeftToItAndTheChestButtonsStay() => Pack.InOwnGame(() =>
        {
            // The other split-window plugin is started first, so it is already present when the
            // module checks for it.
            Pack.Start(null, typeof(BetterSplitDialog.Plugin));
            World();
            ShiftClick(Gui.m_containerGrid);
            Assert.True(Gui.m_splitDialog.IsActive);
            Assert.Equal("", Buttons());
            // The chest window's -1 button is still made even though the split window is given up.
            Assert.True(GameObject.Find("PortionControl_ChestMinusOne").activeInHierarchy);
            Assert.Contains("BetterSplitDialog is installed and adds buttons to the same split window, so Portion Control leaves the split window to it", Pack.LogSince(0));
        });

        [Fact]
        public void WithCurrencyPocketTheOneClickButtonsFollowTheirSetting() => Pack.InOwnGame(() =>
        {
            // With the currency plugin present, only the five slider buttons show by default.
            Pack.Start(null, typeof(CurrencyPocket.Plugin));
            World();
            ShiftClick(Gui.m_containerGrid);
            Assert.Equal("Min | -1 | 50% | +1 | Max", Buttons());
            Setting<WithCurrencyPocket>("WithCurrencyPocket").Value = WithCurrencyPocket.OneClickButtonsShown;
            Engine.Frame();
            // Both sides are sorted, so only which buttons show is checked; their order with the
            // currency plugin present isn't.
            Assert.Equal(new[] { "Min", "-1", "50%", "+1", "Max", "20% (10)", "25% (12)", "1", "2", "5", "10", "20", "30", "All -1", "Max weight (50)" }.Order(), Buttons().Split(" | ").Order());
        });

        [Fact]
        public void TheSliderButtonsTheAmountBoxAndTheKeysSetTheAmount()
        {
            World();
            // F6 is bound to All -1 and is pressed once the amount box is let go.
            Setting<KeyboardShortcut>("AllButOneKey").Value = new KeyboardShortcut(KeyCode.F6);
            ShiftClick(Gui.m_containerGrid);
            Slider slider = Gui.m_splitDialog.m_splitSlider;
            Click("Min");
            Assert.Equal(1f, slider.value);
            // At the lowest amount, Min and -1 are greyed out, while 50%, +1 and Max stay usable.
            Assert.Equal("Min- | -1- | 50% | +1 | Max", string.Join(" | ", Buttons().Split(" | ").Take(5)));
            Click("+1");
            Click("+1");
            // Min put the slider at 1, and two +1 clicks take it to 3.
            Assert.Equal(3f, slider.value);
            Click("Max");
            Click("-1");
            // Max goes to the full stack of 50, and -1 then leaves 49.
            Assert.Equal(49f, slider.value);
            Click("50%");
            // 50% of the 50-wood stack puts the slider at 25.
            Assert.Equal(25f, slider.value);

            // The box has the keyboard as the window opens; what is typed moves the slider, and Enter takes it.
            InputField box = Gui.m_splitDialog.GetComponentsInChildren<InputField>().Single();
            Assert.True(box.isFocused);
            box.text = "7";
            Engine.Frame();
            Assert.Equal(7f, slider.value);
            Input.Press(KeyCode.Return);
            // Two frames pass, so the Enter press is handled and the window has closed before the
            // checks.
            Engine.Frames(2);
            Assert.Equal(7, Gui.m_dragAmount);
            Assert.False(Gui.m_splitDialog.IsActive);

            // The key for All -1, once the box is let go.
            ShiftClick(Gui.m_containerGrid);
            // The box is let go first, or the F6 press could go to the focused box instead of the
            // module's key.
            Gui.m_splitDialog.GetComponentsInChildren<InputField>().Single().DeactivateInputField();
            Engine.Frames(2);
            Input.Press(KeyCode.F6);
            Engine.Frame();
            // The key takes all but one of the 50, leaving 49.
            Assert.Equal(49, Gui.m_dragAmount);
        }

        [Fact]
        public void MaxWeightTakesWhatCanBeCarriedAndJustEnoughPutsDownWhatIsTooMuch()
        {
            Player player = World();
            player.m_maxCarryWeight = 20f;
            ShiftClick(Gui.m_containerGrid);
            // Carry limit 20 at 2 weight each: 10 wood.
            Assert.EndsWith("Max weight (10)", Buttons());
            Setting<float>("WeightToLeaveFree").Value = 4f;
            Engine.Frame();
            // With 4 weight to be left free, 16 weight remains, which is 8 wood.
            Assert.EndsWith("Max weight (8)", Buttons());
            Click("Max weight (8)");
            Assert.Equal(8, Gui.m_dragAmount);

            // Straight across: from the chest into the inventory.
            Setting<MaxWeightTarget>("MaxWeightGoes").Value = MaxWeightTarget.StraightAcross;
            // No frame runs before this click, so the changed setting has to hold as the window
            // opens.
            ShiftClick(Gui.m_containerGrid);

            Click("Max weight (8)");
            Assert.Equal(8, player.GetInventory().CountItems("$item_wood"));
            // Straight across moves the 8 wood into the player's inventory, leaving 42 of 50 in
            // the chest.
            Assert.Equal(42, chest.GetInventory().CountItems("$item_wood"));

            // Over the limit with a stack of the player's own, "just enough" of it goes back into the chest.
            player.m_maxCarryWeight = 10f;
            Setting<OwnStack>("MaxWeightForMyOwnStack").Value = OwnStack.JustEnoughToStopBeingEncumbered;
            ShiftClick(Gui.m_playerGrid);
            // The player carries 8 wood (16 weight) against a limit of 10, less the 4 left free,
            // which is 6. That is 10 weight over, or 5 wood, so the button offers 5.
            Click("Just enough (5)");
            Assert.Equal(3, player.GetInventory().CountItems("$item_wood"));
            // The 5 wood go back: 8 - 5 = 3 stay with the player, and 42 + 5 = 47 are in the
            // chest.
            Assert.Equal(47, chest.GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void ARightClickOnAnAmountSplitsTheStackIntoStacksOfIt()
        {
            Player player = World();
            ShiftClick(Gui.m_containerGrid);
            // The right click is delivered straight to the button's RightClick handler with a
            // right-button event.
            Find("20").GetComponent<RightClick>().OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Right });
            Engine.Frame();
            Assert.Equal(new[] { 20, 20 }, player.GetInventory().GetAllItems().Select(item => item.m_stack));
            // By default the leftover stays behind: 50 makes two stacks of 20 for the player and
            // leaves 10 in the chest.
            Assert.Equal(10, chest.GetInventory().CountItems("$item_wood"));

            // With the leftover taken, it comes along as a stack of its own.
            Setting<Leftover>("RightClickLeftover").Value = Leftover.TakeIt;
            // The chest's 10 leftover plus 40 makes 50 again, which the slider's maximum confirms.
            chest.GetInventory().AddItem(wood.gameObject, 40);
            ShiftClick(Gui.m_containerGrid);
            Assert.Equal(50, Gui.m_splitDialog.m_splitSlider.maxValue);
            Find("20").GetComponent<RightClick>().OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Right });
            Engine.Frame();
            // 50 splits into 20, 20 and the leftover 10, all taken. These follow the two 20s
            // already held, making five stacks, and the chest is left empty.
            Assert.Equal(new[] { 20, 20, 20, 20, 10 }, player.GetInventory().GetAllItems().Select(item => item.m_stack));
            Assert.Equal(0, chest.GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void TheChestWindowsButtonsTakeAllButOneOrAsMuchAsCanBeCarried()
        {
            Player player = World();
            // A sword that doesn't stack is added twice, so the chest holds two stacks of one
            // sword each.
            ItemDrop sword = StandInWorld.MakeItem("SwordBronze", "$item_sword_bronze", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            chest.GetInventory().AddItem(sword.gameObject, 1);
            chest.GetInventory().AddItem(sword.gameObject, 1);
            Engine.Frame();
            Button minusOne = GameObject.Find("PortionControl_ChestMinusOne").GetComponent<Button>();
            Assert.Equal("-1", minusOne.GetComponentInChildren<TMP_Text>().text);
            // By default -1 leaves one of every kind, swords included: 49 wood and 1 of the 2
            // swords come over.
            minusOne.Press();
            Assert.Equal(49, player.GetInventory().CountItems("$item_wood"));
            Assert.Equal(1, player.GetInventory().CountItems("$item_sword_bronze"));
            Setting<LeaveOneOf>("ChestLeaveOneOf").Value = LeaveOneOf.StackableKindsOnly;
            minusOne.Press();
            // Only the stackable kinds keep one back now, so the last sword comes over while the
            // chest's single wood stays.
            Assert.Equal(2, player.GetInventory().CountItems("$item_sword_bronze"));
            Assert.Equal(1, chest.GetInventory().CountItems("$item_wood"));

            // Max weight, with the game's encumbered picture: a left click takes all it can, a right click leaves one of each kind.
            player.GetInventory().GetAllItems().Clear();
            // The chest holds the 1 wood it kept plus these 9, so 10. At a limit of 30, all 10 (20
            // weight) can be carried.
            chest.GetInventory().AddItem(wood.gameObject, 9);
            player.m_maxCarryWeight = 30f;
            Engine.Frame();
            Button maxWeight = GameObject.Find("PortionControl_ChestMaxWeight").GetComponent<Button>();
            // The max weight button carries an image named as the encumbered icon, and that image
            // has a sprite set.
            Assert.NotNull(maxWeight.GetComponentsInChildren<Image>().Single(image => image.name == "PortionControl_EncumberedIcon").sprite);
            maxWeight.GetComponent<RightClick>().OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Right });
            // The right click takes 9 and leaves one wood in the chest.
            Assert.Equal(9, player.GetInventory().CountItems("$item_wood"));
            Assert.Equal(1, chest.GetInventory().CountItems("$item_wood"));
            maxWeight.Press();
            // The left click takes what can be carried, the last wood too: 10 in all.
            Assert.Equal(10, player.GetInventory().CountItems("$item_wood"));

            // A grave has no -1: everything in it is taken.
            chest.gameObject.AddComponent<TombStone>();
            Engine.Frame();
            // A TombStone on the chest's object hides -1 after a frame.
            Assert.False(minusOne.gameObject.activeSelf);
        }

        /// <summary>The settings window, drawing some settings with the drawers the pack gave them.</summary>
        private sealed class SettingsRows : MonoBehaviour
        {
            /// <summary>
            /// Set after AddComponent; OnGUI runs on later frames, so it is never read before it is
            /// filled.
            /// </summary>
            internal ConfigEntryBase[] Entries;

            /// <summary>
            /// Each entry is drawn only by the CustomDrawer found through HintsOf, so the draw goes
            /// through the module's own drawers.
            /// </summary>
            private void OnGUI() { foreach (ConfigEntryBase entry in Entries) DrareVex.Kit.ModuleSettings.HintsOf(entry).CustomDrawer(entry); }
        }

        [Fact]
        public void AmountsSetByItemCategoryOrStackSizeReplaceTheGeneralOnes()
        {
            World();
            Setting<bool>("AmountsByKind").Value = true;
            // The stack-size list has a line for stacks of 50, giving a fixed 7 and 0%.
            Setting<string>("AmountsByStackSize").Value = "50: 7, 0%";
            ShiftClick(Gui.m_containerGrid);
            // The stack-size line replaces the general amounts: only 7 shows, and 0% leaves no
            // percent button.
            Assert.Equal("Min | -1 | 50% | +1 | Max | 7 | All -1 | Max weight (50)", Buttons());
            Setting<string>("AmountsByItem").Value = "$item_wood: 3, 40%";
            Engine.Frame();
            // An item line outranks the stack-size line: 3 replaces 7, and 40% of 50 shows as 20.
            Assert.Equal("Min | -1 | 50% | +1 | Max | 3 | All -1 | Max weight (50) | 40% (20)", Buttons());

            // In the settings window, the list by item is ticked item by item; the part it is in says it was changed.
            ConfigEntry<string> byItem = Setting<string>("AmountsByItem");
            byItem.Value = "";
            // The fold setting is drawn along with the item list, so the part header shows with
            // its changed mark.
            new GameObject("SettingsWindow").AddComponent<SettingsRows>().Entries = new ConfigEntryBase[] { Setting<bool>("FoldAmountsByKind"), byItem };
            Engine.Frame();
            Assert.True(IMGUI.Shows("Amounts by item, category and stack size   (changed)"));
            IMGUI.Click(" Wood");
            Engine.Frames(2);
            // Ticking the wood entry writes its item name with an empty amount list after the
            // colon.
            Assert.Equal("$item_wood: ", byItem.Value);
        }

        [Fact]
        public void APartOfTheSettingsFoldsInTheSettingsWindow()
            => Pack.InOwnGame(() => ConfigWindow.Folds("Split window: right-click an amount", "Right-click an amount: the leftover"));
    }
}
