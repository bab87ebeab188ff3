using System;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using DrareVex.Widgets;

namespace StoreStash;

/// <summary>
/// The question the trash can asks before it deletes, as the mod's own window in Jötunn's mods' window canvas
/// (toggled on and off, never built and thrown away).
/// </summary>
internal static class TrashDialog
{
    internal const float Width = 440f;
    internal const float Height = 356f;
    /// <summary>
    /// The frame the window was last closed in, so the inventory panel stays open through that frame.
    /// </summary>
    internal static int ClosedInFrame = -1;
    private static GameObject root;
    private static Text title;
    private static Text body;
    private static Toggle dontAsk;
    private static Action onDelete;

    /// <summary>True while the window is showing.</summary>
    internal static bool IsOpen => root != null && root.activeSelf;

    /// <summary>
    /// Puts the window up with this question, then calls <paramref name="delete"/> when Delete is taken and does
    /// nothing when Keep is taken, on Esc, or when the window closes otherwise.
    /// </summary>
    internal static void Open(string heading, string text, Action delete)
    {
        if (!Build()) { Messages.TopLeft("Trash: the question couldn't be shown, so nothing was deleted (see the log)"); return; }
        title.text = heading;
        body.text = text;
        // The don't-ask switch resets each time the window opens, so one earlier tick doesn't
        // silence later questions.
        dontAsk.isOn = false;
        onDelete = delete;
        UITooltip.HideTooltip();
        // Moving the window to the last sibling draws it above other windows on the same canvas.
        root.transform.SetAsLastSibling();
        root.SetActive(true);
    }

    /// <summary>Called each frame: Esc, the pad's B button, or the panel or player going closes the window without deleting.</summary>
    internal static void Update()
    {
        if (!IsOpen) return;
        var player = Player.m_localPlayer;
        if (!Module.IsOn || !TrashSettings.On.Value || player == null || player.IsDead() || player.IsTeleporting() || !InventoryGui.IsVisible())
        { Close(false); return; }
        // Keys are only read after the closing checks above, so a vanished panel or player closes
        // the window without deleting, whatever key is pressed.
        if (ZInput.GetKeyDown(KeyCode.Escape, false) || ZInput.GetButtonDown("JoyButtonB")) Close(false);
    }

    /// <summary>Takes the window out, on plugin teardown only.</summary>
    internal static void Remove()
    {
        onDelete = null;
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
    }

    /// <summary>Hides the window, and deletes when asked.</summary>
    private static void Close(bool delete)
    {
        // The frame is recorded before anything else, so HoldInventoryOpen keeps the panel open
        // during the same frame Esc or a button closed the window.
        ClosedInFrame = Time.frameCount;
        var kept = onDelete;
        // The callback is cleared before it runs, so a second close in the same frame can't delete
        // twice.
        onDelete = null;
        var silence = dontAsk != null && dontAsk.isOn;
        if (root != null) root.SetActive(false);
        if (!delete || kept == null) return;
        Module.Guard("deleting from the trash can", kept);
        // Ask is set to Never only after a confirmed deletion; Keep or Esc leaves the setting as
        // it was.
        if (silence) TrashSettings.Ask.Value = TrashAsk.Never;
    }

    /// <summary>The window, once, as a child of Jötunn's mods' window canvas.</summary>
    private static bool Build()
    {
        // The window is built once and then only shown or hidden; a failed build leaves root null,
        // so the next Open tries again.
        if (root != null) return true;
        var custom = GUIManager.CustomGUIFront;
        var gui = GUIManager.Instance;
        if (custom == null || gui == null)
        { Module.Log.LogWarning("The trash can's question can't be shown: Jötunn's canvas for mods' windows isn't there."); return false; }

        root = new GameObject("StoreStash_TrashQuestion", typeof(RectTransform), typeof(Image));
        // The window starts hidden so it doesn't flash up before Open fills in its text.
        root.SetActive(false);
        var rootRect = (RectTransform)root.transform;
        rootRect.SetParent(custom.transform, false);
        rootRect.anchorMin = Vector2.zero;
        rootRect.anchorMax = Vector2.one;
        rootRect.offsetMin = Vector2.zero;
        rootRect.offsetMax = Vector2.zero;
        var shade = (Graphic)root.GetComponent<Image>();
        shade.color = new Color(0f, 0f, 0f, 0.45f);
        // The full-screen shade takes the raycasts, so clicks can't reach the inventory behind the
        // window while it is open.
        shade.raycastTarget = true;

        var windowParent = gui.CreateWoodpanel(
            root.transform,
            new Vector2(0.5f, 0.5f),
            new Vector2(0.5f, 0.5f),
            Vector2.zero,
            Width,
            Height,
            false).transform;

        title = Label(gui, windowParent, x: 20f, y: 16f, width: 400f, height: 32f, size: 22, align: TextAnchor.MiddleCenter, colour: gui.ValheimOrange, bold: true);
        body = Label(gui, windowParent, x: 30f, y: 54f, width: 380f, height: 200f, size: 16, align: TextAnchor.UpperCenter, colour: new Color(0.95f, 0.92f, 0.85f, 1f), bold: false);
        body.resizeTextForBestFit = true;
        body.resizeTextMinSize = 11;
        body.resizeTextMaxSize = 16;

        var asking = Controls.Switch(windowParent, "Don't ask again", 0f, 258f, 30f, null, 15, 22f);
        // The switch is centred across the window's width.
        Place(asking.Root, x: (Width - asking.Width) / 2f, y: 258f, asking.Width, 30f);
        dontAsk = asking.Box;

        var buttonWidth = Controls.ClusterWidth(SetupUi.Room, new[] { "Delete", "Keep" }, 16, 120f);
        var buttonGap = 20f;
        // The two buttons sit on either side of x 210 (roughly the window's middle): Delete ends
        // at 210, and Keep starts 20 to the right of it.
        MakeButton(windowParent, "Delete", x: 210f - buttonWidth, y: 298f, width: buttonWidth, clicked: () => Module.Guard("answering the trash can's question", () => Close(true)));
        MakeButton(windowParent, "Keep", x: 210f + buttonGap, y: 298f, width: buttonWidth, clicked: () => Module.Guard("answering the trash can's question", () => Close(false)));
        return true;
    }

    /// <summary>Puts a window element to its place by the window's own corner.</summary>
    private static RectTransform Place(GameObject thing, float x, float y, float width, float height)
    {
        var rect = (RectTransform)thing.transform;
        rect.pivot = new Vector2(0f, 1f);
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    /// <summary>A window label in Jötunn's serif.</summary>
    private static Text Label(GUIManager gui, Transform parent, float x, float y, float width, float height, int size, TextAnchor align, Color colour, bool bold)
    {
        var sample = gui.CreateText(
            text: string.Empty,
            parent: parent,
            anchorMin: new Vector2(0f, 1f),
            anchorMax: new Vector2(0f, 1f),
            position: Vector2.zero,
            font: bold ? gui.AveriaSerifBold : gui.AveriaSerif,
            fontSize: size,
            color: colour,
            outline: true,
            outlineColor: Color.black,
            width: width,
            height: height,
            addContentSizeFitter: false);
        Place(sample, x, y, width, height);
        var label = sample.GetComponent<Text>();
        label.alignment = align;
        label.horizontalOverflow = HorizontalWrapMode.Wrap;
        label.verticalOverflow = VerticalWrapMode.Truncate;
        label.raycastTarget = false;
        return label;
    }

    /// <summary>A button in the window.</summary>
    private static void MakeButton(Transform parent, string text, float x, float y, float width, Action clicked)
        => Controls.Button(parent, text, x, y, width, 36f, () => clicked());
}
