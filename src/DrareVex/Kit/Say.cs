using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace DrareVex.Kit
{
    /// <summary>
    /// Messages on the game's message HUD, in the middle of the screen or at the top left, fitted to the room
    /// the HUD gives them. Nothing shows before the HUD exists.
    /// </summary>
    internal static class Say
    {
        internal static void Center(string text) => To(MessageHud.MessageType.Center, text);

        internal static void TopLeft(string text, bool fixAtlas = false) => To(MessageHud.MessageType.TopLeft, text, 0, null, fixAtlas);

        internal static void To(MessageHud.MessageType type, string text, int amount = 0, Sprite icon = null, bool fixAtlas = false)
        {
            MessageHud hud = MessageHud.instance;
            if (hud == null || string.IsNullOrEmpty(text)) return;
            hud.ShowMessage(type, Fit(type, text), amount, icon, fixAtlas);
        }

        /// <summary>The HUD's text element for messages of that type, or null.</summary>
        internal static TMP_Text TextOf(MessageHud.MessageType type)
        {
            MessageHud hud = MessageHud.instance;
            if (hud == null) return null;
            return type == MessageHud.MessageType.Center ? hud.m_messageCenterText : hud.m_messageText;
        }

        /// <summary>
        /// The text broken into lines at spaces so that no line is wider than the message's room on screen, at the
        /// element's font size taken as half as wide per letter as it is tall. Text with no room known is left as it is.
        /// </summary>
        internal static string Fit(MessageHud.MessageType type, string text)
        {
            TMP_Text element = TextOf(type);
            RectTransform room = element != null ? element.rectTransform : null;
            if (room == null || string.IsNullOrEmpty(text) || element.fontSize <= 0f) return text;
            int most = Mathf.Max(8, Mathf.FloorToInt(room.rect.width / (element.fontSize * 0.5f)));
            List<string> lines = new List<string>();
            foreach (string given in text.Split('\n'))
            {
                string line = "";
                foreach (string word in given.Split(' '))
                {
                    if (line.Length > 0 && line.Length + 1 + word.Length > most)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else line = line.Length == 0 ? word : line + " " + word;
                }
                lines.Add(line);
            }
            return string.Join("\n", lines);
        }
    }
}
