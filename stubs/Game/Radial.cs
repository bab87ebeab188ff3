// Stand-in for the game's radial menu (namespace Valheim.UI): the wheel on the HUD that opens a page (a config),
// shows the page's elements in a ring, chooses the element the pointer points at from the wheel's centre, and acts
// on the readings for confirm, back, the release of a held key and the pointer, each a delegate that can be
// replaced. The element prefabs and ring sizes come from a RadialDataSO, which RadialData.Init makes current. The
// HUD opens it with the OpenRadial button (G), unless a building tool in hand keeps it shut.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.UI
{
    /// <summary>A page of the wheel, or an entry of one: its name, its icon, and what it does when opened.</summary>
    public interface IRadialConfig
    {
        string LocalizedName { get; }
        Sprite Sprite { get; }
        void InitRadialConfig(RadialBase radial);
    }

    /// <summary>A page the wheel opens with nothing on it.</summary>
    public class OpenRadialConfig : ScriptableObject, IRadialConfig
    {
        public string LocalizedName => name;
        public Sprite Sprite => null;
        public void InitRadialConfig(RadialBase radial) => radial.ConstructRadial(new List<RadialMenuElement>());
    }

    /// <summary>The wheel's data: the element prefabs, the ring sizes a page may take, and the ring's radius.</summary>
    public class RadialDataSO : ScriptableObject
    {
        public GroupElement GroupElement;
        public EmptyElement EmptyElement;
        public int[] MaxElementsRange = { 8 };
        public float ElementsDistance = 100f;
    }

    /// <summary>The wheel's data in use; none until it is set up.</summary>
    public static class RadialData
    {
        public static RadialDataSO SO;

        public static void Init(RadialDataSO data) => SO = data;
    }

    /// <summary>Holds the wheel's data on the HUD until it is set up.</summary>
    public class RadialDataInitializer : MonoBehaviour
    {
        [SerializeField]
        private RadialDataSO _dataObject;

        internal void Hold(RadialDataSO data) => _dataObject = data;
    }

    /// <summary>One entry in the ring: its name, the line under it, its icon, and what choosing it does.</summary>
    public class RadialMenuElement : MonoBehaviour
    {
        public string Name { get; protected set; } = "";
        public string SubTitle { get; set; } = "";
        public Func<bool> Interact { get; set; }
        public Func<bool> CloseOnInteract { get; set; }
        /// <summary>How strongly the element is marked as the one in use, 0 to 1.</summary>
        public float Activated { get; set; }
        public Image Icon => transform.Find("Icon")?.GetComponent<Image>();
        public RectTransform ElementTransform => transform as RectTransform;
    }

    /// <summary>An element that opens a page when chosen.</summary>
    public class GroupElement : RadialMenuElement
    {
        public void Init(IRadialConfig config, IRadialConfig back, RadialBase radial)
        {
            Name = config.LocalizedName;
            if (Icon != null) Icon.sprite = config.Sprite;
            Interact = () =>
            {
                radial.Open(config, back);
                return false;
            };
            CloseOnInteract = () => false;
        }
    }

    /// <summary>A blank place in the ring.</summary>
    public class EmptyElement : RadialMenuElement
    {
        public void Init()
        {
            Name = "";
            SubTitle = "";
            Interact = null;
        }
    }

    /// <summary>The wheel's centre: the chosen element's name and the line under it.</summary>
    public class ElementInfo : MonoBehaviour
    {
        public TextMeshProUGUI m_title;
        public TextMeshProUGUI m_subTitle;
    }

    public class RadialBase : MonoBehaviour
    {
        public ElementInfo m_elementInfo;
        /// <summary>The drop hints under the wheel.</summary>
        public GameObject m_throwHint;
        private Transform m_ring;
        private readonly List<RadialMenuElement> m_elements = new List<RadialMenuElement>();
        private bool m_closeQueued;

        public bool CanOpen { get; set; } = true;
        /// <summary>Whether the wheel is open.</summary>
        public bool Active => gameObject.activeSelf;
        /// <summary>The element chosen when a page is built, or -1 for none.</summary>
        public int StartItemIndex { get; set; } = -1;
        public int MaxElementsPerLayer { get; private set; }
        public RadialMenuElement Selected { get; private set; }
        public IRadialConfig CurrentConfig { get; private set; }
        /// <summary>The wheel's centre on the screen.</summary>
        public Vector2 InfoPosition => m_elementInfo != null ? m_elementInfo.transform.position : transform.position;
        public bool ShouldAnimateIn { get; set; }
        public Action<float> OnInteractionDelay { get; set; }
        public Func<bool> GetReleaseToUse { get; set; }
        public Func<bool> GetConfirm { get; set; }
        public Func<bool> GetBack { get; set; }
        public Func<Vector2> GetMouseDirection { get; set; }

        /// <summary>Whether a building tool in hand keeps the wheel shut.</summary>
        public bool InRadialBlockingPlaceMode
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { Player player = Player.m_localPlayer; return player != null && player.InPlaceMode(); }
        }

        /// <summary>The drop hints show while a page is open.</summary>
        public bool ShowThrowHint
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => CurrentConfig != null;
        }

        private void Awake()
        {
            // The game's own readings: a left click confirms, a right click or Escape goes back, and the pointer's
            // direction is taken from the wheel's centre. Nothing is used by letting go of a key.
            GetConfirm = () => Input.GetMouseButtonDown(0);
            GetBack = () => Input.GetMouseButtonUp(1) || Input.GetKeyDown(KeyCode.Escape);
            GetReleaseToUse = () => false;
            GetMouseDirection = () => (Vector2)ZInput.pointerPosition - InfoPosition;
        }

        /// <summary>Opens a page: the wheel shows, and the page sets itself up.</summary>
        public void Open(IRadialConfig config, IRadialConfig back)
        {
            if (!CanOpen || config == null) return;
            Clear();
            m_closeQueued = false;
            gameObject.SetActive(true);
            CurrentConfig = config;
            config.InitRadialConfig(this);
        }

        /// <summary>Puts the page's elements in a ring of the smallest size in the data's range that holds them all.</summary>
        public void ConstructRadial(List<RadialMenuElement> elements)
        {
            Clear();
            int segments = elements.Count;
            RadialDataSO data = RadialData.SO;
            if (data != null && data.MaxElementsRange != null)
                foreach (int size in data.MaxElementsRange)
                {
                    segments = size;
                    if (size >= elements.Count) break;
                }
            MaxElementsPerLayer = Mathf.Max(segments, elements.Count);
            float distance = data != null ? data.ElementsDistance : 100f;
            for (int i = 0; i < elements.Count; i++)
            {
                float angle = i * 2f * Mathf.PI / MaxElementsPerLayer;
                elements[i].transform.SetParent(m_ring, false);
                elements[i].transform.localPosition = new Vector3(Mathf.Sin(angle), Mathf.Cos(angle), 0f) * distance;
                elements[i].gameObject.SetActive(true);
                m_elements.Add(elements[i]);
            }
            Select(StartItemIndex >= 0 && StartItemIndex < m_elements.Count ? m_elements[StartItemIndex] : null);
        }

        /// <summary>Closes the wheel at the end of the frame.</summary>
        public void QueuedClose() => m_closeQueued = true;

        private void Update()
        {
            if (CurrentConfig == null) return;
            Vector2 direction = GetMouseDirection != null ? GetMouseDirection() : Vector2.zero;
            if (direction.sqrMagnitude > 0.0001f) Select(Nearest(direction));
            if (GetBack?.Invoke() == true) QueuedClose();
            else if (GetConfirm?.Invoke() == true) Use(false);
            else if (GetReleaseToUse?.Invoke() == true) Use(true);
            if (m_throwHint != null) m_throwHint.SetActive(ShowThrowHint);
        }

        private void LateUpdate()
        {
            if (!m_closeQueued) return;
            m_closeQueued = false;
            Clear();
            CurrentConfig = null;
            if (m_throwHint != null) m_throwHint.SetActive(false);
            gameObject.SetActive(false);
        }

        /// <summary>Runs the chosen element; letting go of the key closes the wheel whatever it did.</summary>
        private void Use(bool released)
        {
            RadialMenuElement chosen = Selected;
            bool done = chosen != null && chosen.Interact != null && chosen.Interact();
            if (released || (done && chosen != null && chosen.CloseOnInteract?.Invoke() == true)) QueuedClose();
        }

        /// <summary>The element whose place in the ring lies closest to the direction.</summary>
        private RadialMenuElement Nearest(Vector2 direction)
        {
            RadialMenuElement best = null;
            float bestDot = float.NegativeInfinity;
            foreach (RadialMenuElement element in m_elements)
            {
                float dot = Vector2.Dot(((Vector2)element.ElementTransform.position - InfoPosition).normalized, direction.normalized);
                if (dot > bestDot) { bestDot = dot; best = element; }
            }
            return best;
        }

        /// <summary>The centre shows the chosen element's name and line when the choice changes.</summary>
        private void Select(RadialMenuElement element)
        {
            if (ReferenceEquals(element, Selected)) return;
            Selected = element;
            if (m_elementInfo == null) return;
            m_elementInfo.m_title.text = element != null ? element.Name : "";
            m_elementInfo.m_subTitle.text = element != null ? element.SubTitle : "";
        }

        private void Clear()
        {
            foreach (RadialMenuElement element in m_elements)
                if (element != null) Destroy(element.gameObject);
            m_elements.Clear();
            Select(null);
        }

        /// <summary>
        /// The wheel as the game's HUD holds it, closed: centred on the screen with its centre texts and drop hints, and
        /// beside it, inactive, the element prefabs and the holder of their data.
        /// </summary>
        internal static RadialBase Build(Transform hud)
        {
            GameObject wheel = new GameObject("RadialMenu", typeof(RectTransform));
            wheel.transform.SetParent(hud, false);
            wheel.transform.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            RadialBase radial = wheel.AddComponent<RadialBase>();
            radial.m_ring = Child("Elements", wheel.transform).transform;
            GameObject info = Child("ElementInfo", wheel.transform);
            radial.m_elementInfo = info.AddComponent<ElementInfo>();
            TMP_FontAsset font = new TMP_FontAsset { name = "Wheel font" };
            radial.m_elementInfo.m_title = Text("Title", info.transform, font, 40f);
            radial.m_elementInfo.m_subTitle = Text("SubTitle", info.transform, font, 24f);
            radial.m_throwHint = Child("ThrowHint", wheel.transform);
            radial.m_throwHint.SetActive(false);
            wheel.SetActive(false);

            GameObject prefabs = Child("RadialPrefabs", hud);
            prefabs.SetActive(false);
            GameObject group = Child("GroupElement", prefabs.transform);
            GameObject icon = Child("Icon", group.transform);
            ((RectTransform)icon.transform).sizeDelta = new Vector2(64f, 64f);
            icon.AddComponent<Image>();
            RadialDataSO data = ScriptableObject.CreateInstance<RadialDataSO>();
            data.GroupElement = group.AddComponent<GroupElement>();
            data.EmptyElement = Child("EmptyElement", prefabs.transform).AddComponent<EmptyElement>();
            prefabs.AddComponent<RadialDataInitializer>().Hold(data);
            return radial;
        }

        private static GameObject Child(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        private static TextMeshProUGUI Text(string name, Transform parent, TMP_FontAsset font, float size)
        {
            TextMeshProUGUI text = Child(name, parent).AddComponent<TextMeshProUGUI>();
            text.font = font;
            text.fontSize = size;
            return text;
        }
    }
}
