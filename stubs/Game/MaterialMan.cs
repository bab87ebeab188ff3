// Stand-in for the game's material manager: values a mod sets on an object's materials (a colour, a glow), kept per
// object and property until reset, so what was set can be read back.
using System.Collections.Generic;
using UnityEngine;

public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;
    private readonly Dictionary<(GameObject, int), object> m_values = new Dictionary<(GameObject, int), object>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void SetValue<T>(GameObject go, int nameID, T value, bool forChildren = false) => m_values[(go, nameID)] = value;
    public void ResetValue(GameObject go, int nameID) => m_values.Remove((go, nameID));

    /// <summary>What is set on the object for the property, or null.</summary>
    public object GetValue(GameObject go, int nameID) => m_values.TryGetValue((go, nameID), out object value) ? value : null;
}

/// <summary>The shader properties' ids the game uses.</summary>
public static class ShaderProps
{
    public static readonly int _Color = Shader.PropertyToID("_Color");
    public static readonly int _EmissionColor = Shader.PropertyToID("_EmissionColor");
}
