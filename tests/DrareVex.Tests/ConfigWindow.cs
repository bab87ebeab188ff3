using System.Linq;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    /// <summary>
    /// The settings window (its stand-in) installed before the pack, in a game of its own: there every module's
    /// settings fold, which the shared pack's tests don't expect. Shown with its key, as the player shows it.
    /// </summary>
    internal static class ConfigWindow
    {
        /// <summary>Starts the pack after the window, enters a world and shows the window with F1.</summary>
        internal static void Open()
        {
            Pack.Start(null, typeof(ConfigurationManager.ConfigurationManager));
            Pack.NewWorld();
            Input.Press(KeyCode.F1);
            Engine.Frame();
        }

        /// <summary>How many times the window's last frame drew <paramref name="text"/>.</summary>
        internal static int Drawn(string text) => IMGUI.Drawn.Count(control => control.Text == text);

        /// <summary>A part's title row, clicked, shows a setting of the part once more; clicked again, hides it.</summary>
        internal static void Folds(string title, string setting)
        {
            Open();
            int shut = Drawn(setting);
            IMGUI.Click("[+] " + title);
            Engine.Frames(2);
            Assert.Equal(shut + 1, Drawn(setting));
            IMGUI.Click("[-] " + title);
            Engine.Frames(2);
            Assert.Equal(shut, Drawn(setting));
        }
    }
}
