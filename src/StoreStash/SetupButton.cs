using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using DrareVex.Catalogue;
using DrareVex.Chests;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;

namespace StoreStash
{
    /// <summary>
    /// The button that opens a chest's <see cref="SetupWindow"/>, beside the stack-all button of
    /// <see cref="GameHooks.OpenChest">the chest whose window is open</see>.
    ///
    /// It's a copy of the stack-all button, made where that one is, with the copy's gamepad
    /// hints and texts taken away and a click of its own. Its emblem is coloured when the chest
    /// has a setup.
    /// </summary>
    internal static class SetupButton
    {
        /// <summary>
        /// The name the copy is given: lets other code find this button by name beside the
        /// stack-all one, as this one finds the padlock.
        /// </summary>
        const string ObjectName = "StoreStash_SetupButton";

        /// <summary>The padlock button's name: when it shows beside the stack-all button, this one
        /// goes below it.</summary>
        const string PadlockName = "ReserveStock_Button";

        /// <summary>The size the button is made at.</summary>
        internal const float Size = 36f;

        /// <summary>What's left between the two buttons.</summary>
        internal const float Gap = 4f;
        /// <summary>
        /// One button for the whole game, made on first showing and kept while the window closes
        /// and opens; Remove forgets it.
        /// </summary>
        static Button button;
        static Image icon;
        static UITooltip tooltip;
        static bool toldNoTooltip;
        /// <summary>
        /// The setup text the emblem and tooltip were last set for; null means they are set again
        /// on the next pass.
        /// </summary>
        static string shownFor;

        /// <summary>Shows or hides the button, as the chest's window does: from the Hud's pass.</summary>
        internal static void Update()
        {
            var gui = InventoryGui.instance;

            Container chest = SetupSettings.Active && SetupSettings.ShowButton.Value
                           && gui != null && InventoryGui.IsVisible()
                ? GameHooks.OpenChest(gui) : null;

            // A chest that can't be set up, or that the player may not touch, hides the button
            // rather than showing one that can't act.
            if (chest == null || !Setups.Settable(chest) || !ChestAccess.MayTouch(chest))
            { Hide(); return; }

            if (button == null) Create(gui);
            if (button == null) return;               // that didn't work: try again next pass

            // The spot is worked out every pass: the padlock and personal-chest buttons come and
            // go, and each one showing pushes this one a row down.
            var anchor = (RectTransform)gui.m_stackAllButton.transform;
            Place((RectTransform)button.transform, anchor,
                  above: Showing(anchor, PadlockName) + Showing(anchor, "StoreStash_PersonalChestButton"),
                  offset: SetupSettings.ButtonOffset.Value);
            if (!button.gameObject.activeSelf) button.gameObject.SetActive(true);

            // Said only when the chest's setup changes.
            string set = ChestSetup.Read(chest);
            // Colour and tooltip text change only when the setup text does; Hide and Remove clear
            // shownFor so the next showing sets them again.
            if (set == shownFor) return;
            shownFor = set;

            // A setup that can't be parsed counts as none and gets the plain colour.
            var parsed = Setups.Of(set);
            icon.color = parsed != null ? SetUpColor : PlainColor;

            if (tooltip != null)
            {
                string key = Settings.KeyText(SetupSettings.Key.Value);
                tooltip.Set("Chest setup",
                            parsed != null
                                ? "Takes: " + Setups.Describe(parsed, 5) + ". Click to change what it takes (" + key + ")."
                                : "Click to set up what this chest takes when you quick stack (" + key + ")." );
            }
        }

        /// <summary>Destroys the button and forgets it.</summary>
        internal static void Remove()
        {
            // The fields are cleared even when the object was already destroyed, so the next
            // Update makes a new button.
            if (button != null) UnityEngine.Object.Destroy(button.gameObject);
            button  = null;
            icon    = null;
            tooltip = null;
            shownFor = null;
        }

        /// <summary>Hides without destroying: the chest's window closes between passes all the time.</summary>
        static void Hide()
        {
            if (button != null && button.gameObject.activeSelf) button.gameObject.SetActive(false);
            // Cleared so that a chest opened next, even one with the same setup text, has its
            // colour and tooltip set again.
            shownFor = null;
        }

        static void Create(InventoryGui gui)
        {
            var anchor = gui.m_stackAllButton;
            // No stack-all button, or one with no parent, leaves button null, and Update tries
            // again on the next pass.
            if (anchor == null || anchor.transform.parent == null) return;

            // A copy of the stack-all button, made where that one is. Its place is set in
            // <see cref="Update"/>.
            var made = UnityEngine.Object.Instantiate(anchor.gameObject, anchor.transform.parent);
            made.name = ObjectName;

            // The copy's gamepad hints go, with the hint objects they show.
            foreach (var hint in made.GetComponentsInChildren(typeof(UIGamePad), true))
            {
                // A hint object inside the copy would stay showing if only the component went, so
                // it goes too; one elsewhere in the window is the game's own and is kept.
                var attached = ((UIGamePad)hint).m_hint;
                if (attached != null && attached.transform.IsChildOf(made.transform)) UnityEngine.Object.Destroy(attached);
                // Destroyed at once so the component is gone before the copy is first shown.
                UnityEngine.Object.DestroyImmediate((Component)hint);
            }

            // And its texts are hidden.
            foreach (var text in made.GetComponentsInChildren(typeof(TMP_Text), true))
                ((Component)text).gameObject.SetActive(false);

            var button = made.GetComponent<Button>();
            if (button == null) { UnityEngine.Object.Destroy(made); return; }

            // A click of its own, in place of the copied one's.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(Clicked);
            button.interactable = true;

            var navigation = button.navigation;
            // Kept out of gamepad and keyboard navigation, since its gamepad hints were taken
            // away.
            navigation.mode = Navigation.Mode.None;
            button.navigation = navigation;

            // Hidden until Update places it and finds a chest it applies to.
            made.SetActive(false);

            // The emblem.
            var tag  = new GameObject("StoreStash_SetupTag", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)tag.transform;
            rect.SetParent(made.transform, false);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            // 26 pixels inside the 36-pixel button, centred, leaving a 5-pixel margin on each
            // side.
            rect.sizeDelta = new Vector2(26f, 26f);
            rect.anchoredPosition = Vector2.zero;

            var graphic = tag.GetComponent<Image>();
            graphic.sprite = SetupIcon.Sprite;
            // Clicks go through the emblem to the button beneath it.
            graphic.raycastTarget = false;
            graphic.preserveAspect = true;

            // A tooltip like the game's own: repair's or craft's, or any in the window that has
            // a prefab.
            var ofGame = TooltipOf(gui.m_repairButton) ?? TooltipOf(gui.m_craftButton)
                         ?? gui.GetComponentsInChildren<UITooltip>(true).FirstOrDefault(each => each.m_tooltipPrefab != null);

            UITooltip ours = null;
            // Without a game tooltip to copy its prefab from, the button has no tooltip and Update
            // skips setting one.
            if (ofGame != null)
            {
                ours = made.GetComponent<UITooltip>();
                if (ours == null) ours = made.AddComponent<UITooltip>();
                ours.m_tooltipPrefab = ofGame.m_tooltipPrefab;
            }
            else if (!toldNoTooltip)                     // once, not every time the window opens
            {
                toldNoTooltip = true;
                Module.Log.LogInfo("The chest window's setup button has no tooltip: no tooltip of the game's was" +
                                   " found in the window.");
            }

            SetupButton.button = button;
            icon    = graphic;
            tooltip = ours;
            shownFor = null;
        }

        static UITooltip TooltipOf(Button of)
        {
            var ours = of != null ? of.GetComponent<UITooltip>() : null;
            // Only a tooltip that has a prefab is of use to copy from.
            return ours != null && ours.m_tooltipPrefab != null ? ours : null;
        }

        // ------------------------------------------------------- where it is

        /// <summary>Where the button goes: beside the stack-all one (below the buttons showing there),
        /// plus the setting's own correction.</summary>
        internal static void Place(RectTransform rect, RectTransform stack, int above, Vector2 offset)
        {
            rect.anchorMin = stack.anchorMin;
            rect.anchorMax = stack.anchorMax;
            rect.pivot     = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(Size, Size);
            // The anchors are copied from the stack-all button so both positions are measured in
            // the same frame.
            rect.anchoredPosition = Spot(stack.anchoredPosition, stack.rect.size, stack.pivot, above) + offset;
        }

        /// <summary>Where the button goes: below the padlock when one shows.</summary>
        internal static Vector2 Spot(Vector2 stackPosition, Vector2 stackSize, Vector2 stackPivot, bool underPadlock)
        {
            return Spot(stackPosition, stackSize, stackPivot, underPadlock ? 1 : 0);
        }

        /// <summary>Where the button goes, below as many buttons as show above it.</summary>
        internal static Vector2 Spot(Vector2 stackPosition, Vector2 stackSize, Vector2 stackPivot,
                                     int above)
        {
            // x: the stack-all button's right edge, then the gap, then half of this 36-wide button
            // (18), so the two sit 4 apart. y: the stack-all button's middle, moved down 40 (36
            // plus the gap) for each button above. For example, a 40-wide button at x 100 with
            // pivot 0.5 puts this one at 100 + 20 + 4 + 18 = 142.
            return new Vector2(stackPosition.x + stackSize.x * (1f - stackPivot.x) + Gap + 18f,
                               stackPosition.y + stackSize.y * (0.5f - stackPivot.y) - Mathf.Max(0, above) * 40f);
        }

        /// <summary>1 when the named button beside <paramref name="stack"/> shows, else 0.</summary>
        static int Showing(RectTransform stack, string name)
        {
            var button = stack.parent != null ? stack.parent.Find(name) : null;
            // activeInHierarchy: a button whose parent is hidden counts as not showing.
            return button != null && button.gameObject.activeInHierarchy ? 1 : 0;
        }


        static void Clicked() => Module.Guard("opening a chest's setup", () =>
        {
            if (!SetupSettings.Active) return;
            // Toggle is given whatever chest is open at the moment of the click, which may be
            // null.
            SetupWindow.Toggle(GameHooks.OpenChest(InventoryGui.instance));
        });

        static readonly Color SetUpColor = new Color(1f, 0.72f, 0.26f, 1f);
        static readonly Color PlainColor = new Color(0.82f, 0.8f, 0.76f, 1f);
    }
}
