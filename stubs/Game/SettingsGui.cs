// Stand-in for the game's settings menu, the keyboard-and-mouse page of its Controls tab: the key being rebound and
// the dialog that waits for the new key while it is shown.
using UnityEngine;

namespace Valheim.SettingsGui
{
    /// <summary>One rebindable key of the page, by its button's name.</summary>
    public class KeySetting : MonoBehaviour
    {
        public string m_keyName;
    }

    /// <summary>The keyboard-and-mouse page: a key is being rebound while its bind dialog is active.</summary>
    public class KeyboardMouseSettings : MonoBehaviour
    {
        public GameObject m_bindDialog;
        public KeySetting m_selectedKey;

        /// <summary>The player clicks a key's button: it waits for the new key.</summary>
        public void OpenBindDialog(KeySetting key)
        {
            m_selectedKey = key;
            if (m_bindDialog != null) m_bindDialog.SetActive(true);
            ZInput.s_IsRebindActive = true;
        }

        /// <summary>The new key is given (or the wait is cancelled): the dialog closes.</summary>
        public void CloseBindDialog()
        {
            if (m_bindDialog != null) m_bindDialog.SetActive(false);
            m_selectedKey = null;
            ZInput.s_IsRebindActive = false;
        }
    }
}
