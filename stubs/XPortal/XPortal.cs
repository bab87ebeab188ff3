// Stand-in for XPortal, another mod that XPortal Map Picker adds to: its plug-in, the portals the server has told it
// about (each with its tag, place and destination), the server's word on map pings, and its panel, where the
// destination of the portal being used is chosen and kept with OK or left with Cancel. Only what the pack reaches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace XPortal
{
    [BepInPlugin(Guid, "XPortal", "1.0.0")]
    public class XPortalPlugin : BaseUnityPlugin
    {
        public const string Guid = "xportal";

        /// <summary>The portals of the session, as its server tells them.</summary>
        public static readonly List<KnownPortal> KnownPortals = new List<KnownPortal>();

        /// <summary>The server's setting: true when portals may not be shown on the map.</summary>
        public static bool MapPingDisabled;

        private ZNet session;

        /// <summary>A new session knows nothing until its server tells.</summary>
        private void Update()
        {
            if (session == ZNet.instance) return;
            session = ZNet.instance;
            KnownPortals.Clear();
            MapPingDisabled = false;
        }
    }

    public class KnownPortal
    {
        private static uint made;

        public ZDOID Id;
        public string Name;
        public Vector3 Location;
        /// <summary>The portal this one sends you to; none at first.</summary>
        public ZDOID Target = ZDOID.None;

        public KnownPortal(string name, Vector3 location)
        {
            Id = new ZDOID(ZNet.LocalUid, ++made);
            Name = name;
            Location = location;
        }
    }

    /// <summary>The panel that opens when a portal is used: a row with the chosen destination, OK and Cancel.</summary>
    public class PortalPanel
    {
        /// <summary>The panel, once a portal has been used.</summary>
        public static PortalPanel Instance;

        public GameObject m_panel;
        /// <summary>The destination chooser, in its row.</summary>
        public RectTransform m_destination;
        public ZDOID m_selected;
        private TMP_Text m_destinationText;
        private KnownPortal m_portal;

        /// <summary>Opens the panel for <paramref name="portal"/>, as using that portal does.</summary>
        public static void Open(KnownPortal portal)
        {
            Instance ??= new PortalPanel();
            Instance.Show(portal);
        }

        private void Show(KnownPortal portal)
        {
            if (m_panel == null) BuildPanel();
            m_portal = portal;
            SetDestination(portal.Target);
            ArrangeDestinationRow();
            m_panel.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildPanel()
        {
            m_panel = new GameObject("XPortal_Panel", typeof(RectTransform));
            ((RectTransform)m_panel.transform).sizeDelta = new Vector2(500f, 300f);
            m_panel.AddComponent<UIGroupHandler>();
            GameObject row = Part("DestinationRow", m_panel.transform, new Vector2(400f, 40f));
            m_destination = (RectTransform)Part("Destination", row.transform, new Vector2(400f, 40f)).transform;
            m_destination.anchorMin = m_destination.anchorMax = m_destination.pivot = new Vector2(0f, 0.5f);
            m_destinationText = m_destination.gameObject.AddComponent<TextMeshProUGUI>();
            AddButton("XPortal_OkayButton", "OK", () => { m_portal.Target = m_selected; Hide(); });
            AddButton("XPortal_CancelButton", "Cancel", Hide);
            m_panel.SetActive(false);
        }

        /// <summary>The destination chooser takes the whole of its row.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ArrangeDestinationRow()
        {
            Rect row = ((RectTransform)m_destination.parent).rect;
            m_destination.anchoredPosition = Vector2.zero;
            m_destination.sizeDelta = new Vector2(row.width, row.height);
        }

        public void SetDestination(ZDOID id)
        {
            m_selected = id;
            m_destinationText.text = XPortalPlugin.KnownPortals.Find(portal => portal.Id == id)?.Name ?? "None";
        }

        private void Hide() => m_panel.SetActive(false);

        private static GameObject Part(string name, Transform parent, Vector2 size)
        {
            GameObject part = new GameObject(name, typeof(RectTransform));
            part.transform.SetParent(parent, false);
            ((RectTransform)part.transform).sizeDelta = size;
            return part;
        }

        private void AddButton(string name, string text, UnityAction click)
        {
            GameObject made = Part(name, m_panel.transform, new Vector2(120f, 40f));
            made.AddComponent<Image>();
            made.AddComponent<Button>().onClick.AddListener(click);
            Part("Text", made.transform, new Vector2(120f, 40f)).AddComponent<TextMeshProUGUI>().text = text;
        }
    }
}
