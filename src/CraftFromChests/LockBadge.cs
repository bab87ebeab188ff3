/*
 * Keeps one padlock badge for each requirement amount text, in a dictionary keyed by that text.
 * Show makes a badge the first time a text needs one, then rewrites its count and turns it on;
 * Hide only turns it off, so the same badge comes back on the next Show. RemoveAll destroys every
 * badge and empties the dictionary. Dead entries are pruned only when the dictionary is about to
 * grow past its size threshold.
 */
using System.Collections.Generic;
using DrareVex.Chests;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CraftFromChests
{
    /// <summary>
    /// A small padlock with a count beside a requirement's amount: how many more the reserved chests nearby hold,
    /// which crafting and building leave alone.
    /// </summary>
    internal static class LockBadge
    {
        private const string ObjectName = "CraftFromChests_Lock";
        private const float Size = 14f;

        /// <summary>
        /// A key or badge that Unity has destroyed compares equal to null, so its entry stays here
        /// until Tidy or RemoveAll drops it.
        /// </summary>
        private static readonly Dictionary<TMP_Text, GameObject> Badges = new Dictionary<TMP_Text, GameObject>();

        /// <summary>Shows the badge with the count beside the amount, or hides it for none.</summary>
        internal static void Show(TMP_Text amount, int reserved)
        {
            if (amount == null) return;
            // A count of zero or less hides the badge instead of destroying it.
            if (reserved <= 0) { Hide(amount); return; }
            // A badge destroyed along with its parent reads as null here, so a new one is made and
            // replaces the stale entry.
            if (!Badges.TryGetValue(amount, out GameObject badge) || badge == null)
            {
                // Tidy drops only dead entries, so with 64 live amounts the dictionary still grows
                // past 64.
                if (Badges.Count >= 64) Tidy();
                badge = Make(amount);
                Badges[amount] = badge;
            }
            badge.GetComponentInChildren<TMP_Text>().text = Display.Short(reserved);
            if (!badge.activeSelf) badge.SetActive(true);
        }

        internal static void Hide(TMP_Text amount)
        {
            if (amount != null && Badges.TryGetValue(amount, out GameObject badge) && badge != null && badge.activeSelf) badge.SetActive(false);
        }

        /// <summary>Takes every badge away.</summary>
        internal static void RemoveAll()
        {
            foreach (GameObject badge in Badges.Values)
                if (badge != null) Object.Destroy(badge);
            Badges.Clear();
        }

        /// <summary>A padlock and its count under the amount's parent, just above the amount.</summary>
        private static GameObject Make(TMP_Text amount)
        {
            GameObject badge = new GameObject(ObjectName, typeof(RectTransform));
            RectTransform rect = (RectTransform)badge.transform;
            rect.SetParent(amount.transform.parent, false);
            RectTransform under = amount.rectTransform;
            rect.anchorMin = under.anchorMin;
            rect.anchorMax = under.anchorMax;
            rect.pivot = new Vector2(0.5f, 0f);
            // The pivot sits at the bottom, so with a font size of 18 the badge's lower edge lies
            // 18 units above the amount's position.
            rect.anchoredPosition = under.anchoredPosition + new Vector2(0f, amount.fontSize);
            // At 42 by 14, the padlock fills the left 14 units and the count starts 2 units after
            // it.
            rect.sizeDelta = new Vector2(Size * 3f, Size);

            GameObject padlock = new GameObject("padlock", typeof(RectTransform));
            padlock.transform.SetParent(rect, false);
            RectTransform lockRect = (RectTransform)padlock.transform;
            lockRect.anchorMin = lockRect.anchorMax = new Vector2(0f, 0.5f);
            lockRect.pivot = new Vector2(0f, 0.5f);
            lockRect.sizeDelta = new Vector2(Size, Size);
            Image image = padlock.AddComponent<Image>();
            image.sprite = ReserveLock.Closed;
            image.color = ReserveLock.ReservedColor;
            // Without a raycast target, the badge takes no clicks or hovers from the requirement
            // under it.
            image.raycastTarget = false;

            GameObject count = new GameObject("count", typeof(RectTransform));
            count.transform.SetParent(rect, false);
            RectTransform countRect = (RectTransform)count.transform;
            countRect.anchorMin = new Vector2(0f, 0f);
            countRect.anchorMax = new Vector2(1f, 1f);
            countRect.offsetMin = new Vector2(Size + 2f, 0f);
            countRect.offsetMax = Vector2.zero;
            TextMeshProUGUI text = count.AddComponent<TextMeshProUGUI>();
            text.font = amount.font;
            text.fontSize = Size;
            text.color = ReserveLock.ReservedColor;
            text.alignment = TextAlignmentOptions.Left;
            text.raycastTarget = false;
            return badge;
        }

        /// <summary>Drops the badges whose amounts are gone.</summary>
        private static void Tidy()
        {
            var gone = new List<TMP_Text>();
            // Dead keys are collected first because the dictionary can't be changed while it is
            // being enumerated.
            foreach (var pair in Badges) if (pair.Key == null || pair.Value == null) gone.Add(pair.Key);
            foreach (TMP_Text amount in gone) Badges.Remove(amount);
        }
    }
}
