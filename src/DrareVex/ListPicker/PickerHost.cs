namespace DrareVex.ListPicker;

using UnityEngine;

/// <summary>
/// Hosts the picker window's <c>OnGUI</c> and its per-frame tick. IMGUI draws only from <c>OnGUI</c>.
/// </summary>
internal sealed class PickerHost : MonoBehaviour
{
    /// <summary>
    /// Both calls go straight to PickerWindow, so the window holds all state and this component
    /// only supplies Unity's callbacks.
    /// </summary>
    private void OnGUI() => PickerWindow.OnGUI();

    private void Update() => PickerWindow.Tick();
}
