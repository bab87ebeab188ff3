using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using DrareVex.Widgets;

namespace Outfitter.Window
{
    // Outfitter's own pop-up: a woodpanel over the window with one question, the game's buttons, and, when a
    // question needs a name, a text box in the panel's middle.
    internal static class Popup
    {
        internal static Vector2 Size { get { return new Vector2(Width, Height); } }

        internal static bool Showing { get { return shade != null && shade.activeSelf; } }

        // The whole answer panel, blocking; the answer comes back once, to the callback.
        internal static int Ask(string question, string yes, string no, Action<bool> then)
        {
            Build();
            // Settles a question still pending as a no first, so its callback is never left
            // waiting when a new one replaces it.
            Settle(false);
            title.text = "Outfitter";
            body.text = question;
            field.gameObject.SetActive(false);
            Ui.SetButtonText(yesButton, yes);
            Ui.SetButtonText(noButton, no);
            answer = then;
            named = null;
            Show();
            // The number returned is what CloseIf later compares against, to cancel only this
            // question.
            return asked += 1;
        }

        private const float ListTop = 56f;
        private const float ListSide = 24f;
        private const float ListBottom = 76f;
        private const float BarWidth = 12f;
        private const float BlankLine = 10f;
        private const float IconSize = 26f;
        private const int FontSize = 16;

        // Three answers, the first the proceed one, the last the cancel one; the callback gets 0, 1 or 2
        internal static int AskThree(Outfitter.Equip.ListQuestion question, string first, string second, string third, Action<int> then)
        {
            Build();
            Settle(false);
            title.text = "Outfitter";
            body.text = string.Empty;
            field.gameObject.SetActive(false);
            Ui.SetButtonText(yesButton, first);
            Ui.SetButtonText(noButton, second);
            Ui.SetButtonText(thirdButton, third);
            answer = null;
            named = null;
            chosen = then;
            Show();
            // After Show, which always resets to two buttons; reversed, the third button would be
            // hidden again.
            Buttons(true);
            int number = asked + 1;
            asked = number;
            // After Show, which hides the list; filled earlier, the list would not show.
            FillList(question);
            return number;
        }

        // Two or three buttons of one width, sized so every answer fits, centred in the panel.
        private static void Buttons(bool three)
        {
            thirdButton.gameObject.SetActive(three);
            int n = three ? 3 : 2;
            float gap = three ? BlankLine : 20f;
            var texts = new List<string> { Ui.WordsOf(yesButton), Ui.WordsOf(noButton) };
            if (three) texts.Add(Ui.WordsOf(thirdButton));
            // The smaller of an even share of 500 units and the width the longest text needs. Two
            // buttons with 20 gap get at most 240 each; three with 10 gap get at most 160.
            float width = Mathf.Min((500f - (n - 1) * gap) / n, Controls.ClusterWidth(Ui.Room, texts, FontSize, three ? 156f : 160f));
            // Centres the row: with two buttons 160 wide and 20 apart the row is 340, so it starts
            // at (520 - 340) / 2 = 90.
            float left = (Width - WidgetRules.Across(n, width, gap)) / 2f;
            Controls.Move(yesButton, left, 266f, width, 40f);
            Controls.Move(noButton, left + width + gap, 266f, width, 40f);
            if (three) Controls.Move(thirdButton, left + 2f * (width + gap), 266f, width, 40f);
        }

        // One question with a scrolling list in the panel's middle and the game's two buttons.
        internal static int AskList(Outfitter.Equip.ListQuestion question, string yes, string no, Action<bool> then)
        {
            Build();
            Settle(false);
            title.text = "Outfitter";
            body.text = string.Empty;
            field.gameObject.SetActive(false);
            Ui.SetButtonText(yesButton, yes);
            Ui.SetButtonText(noButton, no);
            answer = then;
            named = null;
            Show();
            int number = asked + 1;
            asked = number;
            FillList(question);
            return number;
        }

        private static RectTransform listView;
        private static RectTransform list;
        private static ScrollRect listScroll;

        private static void FillList(Outfitter.Equip.ListQuestion question)
        {
            listView.gameObject.SetActive(true);
            DrawerUi.Clear(list);
            // The icon-or-name choice applies to this list too; the controller has no mouse to hover an icon with
            bool iconsAndNames = Settings.MissingList == null || Settings.MissingList.Value == MissingListLook.IconAndName
                || ZInput.IsGamepadActive();
            ListText(question.Heading, TextAnchor.UpperCenter);
            DrawerUi.Row(list, BlankLine);
            foreach (var item in question.Items) ListItem(item, iconsAndNames);
            if (question.MoreLine != null) ListText(question.MoreLine, TextAnchor.UpperLeft);
            DrawerUi.Row(list, BlankLine);
            foreach (var line in question.After) ListText(line, TextAnchor.UpperCenter);
            ListText(question.Prompt, TextAnchor.UpperCenter);
            LayoutRebuilder.ForceRebuildLayoutImmediate(list);
            // 1 is the top: every new list opens scrolled to its start, after the layout pass has
            // set its height.
            listScroll.verticalNormalizedPosition = 1f;
        }

        private static void ListText(string text, TextAnchor align)
        {
            if (string.IsNullOrEmpty(text)) return;
            Ui.Label(list, text, 0f, 0f, ListRowWidth, 20f, FontSize, align).verticalOverflow = VerticalWrapMode.Overflow;
        }

        // An icon can be missing; bullet and name then carry the row.
        private static void ListItem(Outfitter.Equip.ListedItem item, bool namesBeside)
        {
            Sprite icon = null;
            // A failing icon lookup falls back to no icon, so one bad item cannot stop the list.
            try { icon = item.Template != null ? item.Template.GetIcon() : null; }
            catch (Exception) { icon = null; }
            // With no icon the name is always written, whatever the setting says, so the row still
            // names its item.
            bool words = namesBeside || icon == null;
            float indent = 20f + IconSize + 6f;          // left pad, icon, gap: the wrapped line anchors to them
            float textWidth = ListRowWidth - indent - 4f;
            var row = new GameObject("Outfitter_MissingRow", typeof(RectTransform));
            row.transform.SetParent(list, false);
            var line = Ui.Label(row.transform, item.Line(words), indent, 0f, textWidth, 20f, FontSize);
            // At least 30 high, enough for the 26 icon; a name that wraps makes the row taller,
            // and the icon is centred in it.
            float height = Mathf.Max(30f, Mathf.Ceil(line.preferredHeight) + 6f);
            Ui.Place(line.gameObject, indent, 0f, textWidth, height);
            row.AddComponent<LayoutElement>().preferredHeight = height;
            // The bullet spans the whole row height.
            Ui.Label(row.transform, "\u2022", 4f, 0f, 14f, height, FontSize);
            if (icon != null)
            {
                var slot = Ui.Box("Outfitter_MissingIcon", row.transform, 20f, (height - IconSize) / 2f, IconSize, IconSize);
                var picture = slot.AddComponent<Image>();
                picture.sprite = icon;
                picture.preserveAspect = true;
                picture.raycastTarget = true;   // hover the icon for its name
                string hoverName = item.Name;
                Ui.Help(picture, () => hoverName);
                // Tip's Always flag is set on every list icon; the name on hover replaces the name
                // written beside it.
                slot.GetComponent<Tip>().Always = true;
            }
        }

        // A text box for asking a name: Save and Cancel buttons beside it, Escape same as Cancel, Enter saves
        // what is typed. Blocking, like the answer panel; the saved name comes back through a callback, once.
        internal static int Name(string heading, string initial, Action<string> then)
        {
            return Name(heading, initial, then, null);
        }

        // emptyShows names what is shown instead of the name when the box is saved empty; with it, saving an
        // empty box delivers an empty name.
        internal static int Name(string heading, string initial, Action<string> then, string emptyShows)
        {
            Build();
            Settle(false);
            title.text = heading;
            body.text = emptyShows == null
                ? "Letters, numbers and spaces; up to 40."
                : "Letters, numbers and spaces; up to 40.\nLeave it empty for the game's name, " + emptyShows + ".";
            field.gameObject.SetActive(true);
            // Null starts the box empty.
            field.text = initial ?? string.Empty;
            var hint = field.placeholder as UnityEngine.UI.Text;
            if (hint != null) hint.text = emptyShows ?? "Name";
            Ui.SetButtonText(yesButton, "Save");
            Ui.SetButtonText(noButton, "Cancel");
            answer = null;
            named = then;
            // Only when emptyShows is given does an empty box count as an answer; otherwise saving
            // empty gives no callback.
            emptyAnswers = emptyShows != null;
            Show();
            int number = asked + 1;
            asked = number;
            // Focused and active at once, so the player can type without clicking the box.
            field.Select();
            field.ActivateInputField();
            return number;
        }

        // Every frame, first: free the input left blocked last frame, and keep the panel on the screen.
        // True once Escape has been taken this frame.
        internal static bool Update()
        {
            // Frees the input that Settle held back a frame after Escape; done first, so it
            // happens even when no pop-up is showing.
            if (releaseNextFrame)
            {
                releaseNextFrame = false;
                GUIManager.BlockInput(false);
            }
            // The panel was destroyed while still asking: settle so nothing waits and the input is freed.
            if (shade == null && (blocking || answer != null || named != null || chosen != null))
            {
                Settle(false);
                return false;
            }
            if (!Showing) return false;
            // Every frame, so the panel stays on the screen when the screen changes size.
            Ui.FitCanvas();

            if (ZInput.GetKeyDown(KeyCode.Escape, false))
            {
                Settle(false, byEscape: true);
                // True tells the caller Escape was used, so the same press does not also close the
                // window behind.
                return true;
            }
            // The field keeps Enter for itself: watch it being submitted.
            if (named != null && (ZInput.GetKeyDown(KeyCode.Return, false) || ZInput.GetKeyDown(KeyCode.KeypadEnter, false)))
                Settle(true);
            if (listView != null && listView.gameObject.activeSelf)
            {
                float wheel = ZInput.GetMouseScrollWheel();
                if (wheel != 0f) DrawerUi.Wheel(wheel, 90f, listScroll);
                else if (ZInput.IsGamepadActive())
                {
                    // Inverted so pushing the stick up moves towards the top. At 400 units a
                    // second over a list 800 units longer than its view, one second moves the
                    // position by 0.5.
                    float stick = -ZInput.GetJoyRightStickY();
                    float range = list.rect.height - listView.rect.height;
                    // The 0.2 dead zone keeps a resting stick from drifting; no range means the
                    // list already fits.
                    if (Mathf.Abs(stick) > 0.2f && range > 0f)
                        listScroll.verticalNormalizedPosition = Mathf.Clamp01(listScroll.verticalNormalizedPosition
                            + stick * 400f * Time.unscaledDeltaTime / range);
                }
            }
            return false;
        }

        // Answer no if still asking, then take the pop-up down and free the input now
        internal static void Close()
        {
            Settle(false);
            // Releases the input now instead of waiting for the next Update, so nothing stays
            // blocked after Close.
            if (releaseNextFrame)
            {
                releaseNextFrame = false;
                GUIManager.BlockInput(false);
            }
        }

        // Answer "cancelled" if the pop-up is still showing that question, so nothing can wait forever on the answer.
        internal static void CloseIf(int number)
        {
            // An older question's number does nothing, so a late CloseIf cannot cancel a newer
            // question.
            if (number == asked && (answer != null || named != null || chosen != null)) Settle(false);
        }

        private static void Show()
        {
            listView.gameObject.SetActive(false);
            Buttons(false);
            shade.SetActive(true);
            shade.transform.SetAsLastSibling();
            // BlockInput is called once per showing; replacing an open question does not block it
            // twice.
            if (!blocking)
            {
                blocking = true;
                GUIManager.BlockInput(true);
            }
        }

        // Take the pop-up down and deliver the pending answer. When closed by Escape while the window is not
        // open, the input is released a frame later so that Escape reaches nothing else.
        private static void Settle(bool yes, bool byEscape = false, int choice = -1)
        {
            // Callbacks are read and cleared before any of them runs, so a callback that asks a
            // new question keeps that question and is not called twice.
            var ask = answer;
            var name = named;
            var pick = chosen;
            // Read before the field is changed; whitespace only counts as empty.
            bool kept = emptyAnswers && field != null && string.IsNullOrWhiteSpace(field.text);
            // The typed text cut to 40 by Text.Plain, the same limit as the field.
            string text = field != null ? Text.Plain(field.text, 40) : string.Empty;
            answer = null;
            named = null;
            chosen = null;
            emptyAnswers = false;
            if (shade != null) shade.SetActive(false);
            if (blocking)
            {
                blocking = false;
                // Held back only after Escape, when the window is closed and the panel still
                // exists; otherwise the input is freed at once.
                if (byEscape && !LoadoutWindow.Open && shade != null)
                    releaseNextFrame = true;
                else
                    GUIManager.BlockInput(false);
            }
            if (ask != null) ask(yes);
            // A name is delivered only on Save, and an empty one only when an empty name was
            // allowed; Cancel and Escape deliver nothing.
            if (name != null && yes && (text.Length > 0 || kept)) name(text);
            // Without a given choice Yes is 0 and Escape or a close is 2, the cancel answer, never
            // 1.
            if (pick != null) pick(choice >= 0 ? choice : (yes ? 0 : 2));
        }

        private static void Build()
        {
            // Built once and reused; Update rebuilds nothing if the panel is destroyed, the next
            // question does.
            if (shade != null) return;
            shade = Ui.Box("Outfitter_Popup", Ui.CanvasRoot(), 0f, 0f, 10f, 10f, new Color(0f, 0f, 0f, 0.5f));
            var full = (RectTransform)shade.transform;
            full.anchorMin = Vector2.zero;
            full.anchorMax = Vector2.one;
            full.offsetMin = full.offsetMax = Vector2.zero;
            // The shade catches every click, so nothing behind the pop-up reacts while it shows.
            shade.GetComponent<Image>().raycastTarget = true;

            panel = GUIManager.Instance.CreateWoodpanel(shade.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, Width, Height, false);
            panel.name = "Outfitter_PopupPanel";

            title = Ui.Label(panel.transform, "Outfitter", 20f, 16f, 480f, 34f, 22, TextAnchor.MiddleCenter, Ui.Orange, true);
            body = Ui.Label(panel.transform, string.Empty, 30f, ListTop, 460f, 170f, FontSize, TextAnchor.UpperCenter);
            list = DrawerUi.Scroll("Outfitter_PopupList", panel.transform, ListSide, ListTop, Width - 2f * ListSide,
                Height - ListTop - ListBottom, out listScroll);
            DrawerUi.List(list, 2f);
            listView = (RectTransform)listScroll.transform;
            // The list area itself is transparent, so the panel's wood shows through.
            listView.GetComponent<Image>().color = Color.clear;
            listScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            listView.gameObject.SetActive(false);

            var input = GUIManager.Instance.CreateInputField(panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, InputField.ContentType.Standard, "Name", 18, 420f, 40f);
            Ui.Place(input, 50f, 150f, 420f, 40f);
            field = input.GetComponent<InputField>();
            field.characterLimit = 40;
            // Single-line: Enter saves here like the game's console.
            field.lineType = InputField.LineType.SingleLine;

            yesButton = Ui.Button(panel.transform, "Yes", 90f, 266f, 160f, 40f, () =>
                Module.Guard("answering Outfitter's pop-up", () => Settle(true)));
            noButton = Ui.Button(panel.transform, "No", 270f, 266f, 160f, 40f, () =>
                Module.Guard("answering Outfitter's pop-up", () => Settle(false, false, chosen != null ? 1 : -1)));
            thirdButton = Ui.Button(panel.transform, "Cancel", 270f, 266f, 160f, 40f, () =>
                Module.Guard("answering Outfitter's pop-up", () => Settle(false, false, 2)));
            // Hidden until AskThree shows it; Buttons places it later.
            thirdButton.gameObject.SetActive(false);
            shade.SetActive(false);
        }

        private const float Width = 520f;
        private const float Height = 330f;
        private static GameObject shade;
        private static GameObject panel;
        private static UnityEngine.UI.Text title;
        private static UnityEngine.UI.Text body;
        private static InputField field;
        private static Button yesButton;
        private static Button noButton;
        private static Button thirdButton;
        private static Action<bool> answer;
        private static Action<string> named;
        private static bool emptyAnswers;       // a present box saved empty delivers "", not a cancel
        private static Action<int> chosen;      // the three-button question: 0, 1 or 2
        private static bool blocking;
        private static bool releaseNextFrame;
        private static int asked;

        // Room inside the panel's side frame: the list's sides, a scrollbar width and padding.
        private static float ListRowWidth { get { return Width - 2f * ListSide - BarWidth - 8f; } }
    }
}
