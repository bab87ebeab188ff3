using System;

namespace StoreStash
{
    /// <summary>
    /// Holds a report on screen long enough to read it, once it is up: a report of several lines
    /// stays longer than the game's own time, then fades.
    /// </summary>
    internal static class MessageHold
    {
        /// <summary>How long the fade takes when a held report is given back.</summary>
        internal const float GameFade = 4f;

        /// <summary>
        /// The longest a report is waited for while something else is on screen; after that the hold
        /// is dropped.
        /// </summary>
        internal const float WaitAtMost = 30f;

        private enum Stage
        {
            None,
            /// <summary>Our report is not yet the one on screen.</summary>
            Waiting,
            /// <summary>Our report is up and being held there.</summary>
            Holding,
        }

        private static Stage stage = Stage.None;
        private static MessageHud.MessageType where;
        private static string ours;
        private static float seconds;
        private static float since;

        /// <summary>Whether a report is waiting or held.</summary>
        internal static bool Busy => stage != Stage.None;

        internal static Func<MessageHud.MessageType, string> ShownText = type => TextOf(type)?.text;

        /// <summary>How clearly the report is shown.</summary>
        internal static Func<MessageHud.MessageType, float> ShownAlpha = type =>
            TextOf(type)?.canvasRenderer.GetAlpha() ?? 0f;

        /// <summary>Fades the shown text to an alpha over some seconds.</summary>
        internal static Action<MessageHud.MessageType, float, float> Fade = (type, alpha, seconds) =>
            TextOf(type)?.CrossFadeAlpha(alpha, seconds, true);

        internal static Func<bool> HudHidden = Hud.IsUserHidden;

        internal static Func<float> Clock = () => UnityEngine.Time.unscaledTime;

        /// <summary>The text as the game would show it, so the one on screen can be matched to it.</summary>
        internal static Func<string, string> Localize = text =>
            Localization.instance != null ? Localization.instance.Localize(text) : text;

        /// <summary>How much longer a report is held: a share for every line past the first, within the longest allowed.</summary>
        internal static float Seconds(int lines, float perExtraLine, float longest)
        {
            // Each line past the first adds perExtraLine, capped so the hold and the fade fit in
            // longest. With 2 seconds a line, 4 lines and longest 10: min(6, 6) = 6.
            float held = Math.Min(perExtraLine * (lines - 1), longest - GameFade);
            // One line, or a longest no more than the fade, gives zero: nothing to hold.
            return held > 0 ? held : 0f;
        }

        /// <summary>The number of lines in a report.</summary>
        internal static int Lines(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;

            int lines = 1;
            foreach (char c in text)
                if (c == '\n') lines++;
            return lines;
        }

        /// <summary>
        /// Hold a report once it shows, giving back any hold taken before.
        /// </summary>
        internal static void Start(MessageHud.MessageType type, string text)
        {
            // Any earlier hold is let go first, so only one report is ever held.
            Release();

            float held = Seconds(Lines(text), Settings.SecondsPerExtraLine.Value, Settings.LongestOnScreen.Value);
            // The earlier hold is already released even when the new report needs none.
            if (held <= 0f) return; // nothing to hold beyond the game's own time

            where = type;
            // The same text the game would put on screen, so it can be matched to what is shown.
            ours = Localize(text) ?? text;
            // Since is reused: it first times the wait, then from Holding on it times the hold.
            seconds = held;
            since = Clock();
            stage = Stage.Waiting;
        }

        internal static void Tick()
        {
            if (stage == Stage.None) return;

            if (!Module.IsOn)
            {
                Release();
                return;
            }

            // While the player hides the HUD the hold is dropped.
            if (HudHidden())
            {
                // A held report of ours is hidden at once rather than shown again when the HUD is back.
                if (stage == Stage.Holding)
                {
                    string shown = ShownText(where);
                    if (shown != null && Ours(shown))
                        Fade(where, 0f, 0f);
                }
                stage = Stage.None;
                return;
            }

            string text = ShownText(where);
            // Null means the text element is gone, so there is nothing left to hold.
            if (text == null)
            {
                stage = Stage.None;
                return;
            }

            bool isOurs = Ours(text);
            float now = Clock();

            if (stage == Stage.Waiting)
            {
                // Wait for our report to be the one shown, but not longer than WaitAtMost.
                if (!isOurs)
                {
                    if (now - since > WaitAtMost)
                        stage = Stage.None;
                    return;
                }

                stage = Stage.Holding;
                // The hold is counted from when the report shows, not from when it was asked for.
                since = now;
            }
            else if (!isOurs)
            {
                // Another message has replaced ours, so drop the hold without fading the other
                // message.
                stage = Stage.None;
                return;
            }

            if (now - since >= seconds)
            {
                Fade(where, 0f, GameFade);
                stage = Stage.None;
            }
            else if (ShownAlpha(where) < 1f)
            {
                // keep it fully shown while it is held
                Fade(where, 1f, 0f);
            }
        }

        /// <summary>
        /// Drop the hold; when what we held is still on screen, let it fade.
        /// </summary>
        internal static void Release()
        {
            if (stage == Stage.Holding)
            {
                string text = ShownText(where);
                if (text != null && Ours(text))
                    Fade(where, 0f, GameFade);
            }
            stage = Stage.None;
        }

        /// <summary>Our text on screen, alone or with the game's repeat count after it (" x2").</summary>
        private static bool Ours(string shown)
        {
            // Ordinal so the match is exact, as the game's text is matched character for
            // character.
            if (ours == null || !shown.StartsWith(ours, StringComparison.Ordinal))
                return false;

            if (shown.Length == ours.Length)
                return true;

            // The count a repeated message keeps on screen: " x3"
            string rest = shown.Substring(ours.Length);
            // At least three characters: " x" and one digit. " x" alone or " xa" is not ours.
            if (rest.Length < 3 || !rest.StartsWith(" x", StringComparison.Ordinal))
                return false;
            for (int i = 2; i < rest.Length; i++)
                if (!char.IsDigit(rest[i])) return false;
            return true;
        }

        internal static TMPro.TMP_Text TextOf(MessageHud.MessageType type) => DrareVex.Kit.Say.TextOf(type);
    }
}
