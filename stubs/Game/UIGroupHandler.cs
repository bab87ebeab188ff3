// Stand-in for the game's UIGroupHandler: a window's input group. Of the windows shown, those with the highest
// group priority take input; as a window shows and every frame after, the others' controls are made dead through
// their CanvasGroup.
using UnityEngine;

public class UIGroupHandler : MonoBehaviour
{
    public int m_groupPriority;
    public CanvasGroup m_canvasGroup;

    private void Awake()
    {
        m_canvasGroup = GetComponent<CanvasGroup>() ?? gameObject.AddComponent<CanvasGroup>();
    }

    private void OnEnable() => Update();

    private void Update()
    {
        bool onTop = true;
        foreach (UIGroupHandler other in FindObjectsByType<UIGroupHandler>(FindObjectsSortMode.None))
            if (other != this && other.m_groupPriority > m_groupPriority) onTop = false;
        m_canvasGroup.interactable = onTop;
    }
}
