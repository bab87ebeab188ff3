// Stand-in for the game's material manager: the values (a colour, say) it sets over an object's own materials, by
// the shader property's id, kept until they are reset.
using System.Collections.Generic;
using UnityEngine;

public class MaterialMan
{
    public static MaterialMan instance { get; } = new MaterialMan();

    private readonly Dictionary<GameObject, Dictionary<int, object>> m_values = new Dictionary<GameObject, Dictionary<int, object>>();

    public void SetValue<T>(GameObject go, int nameID, T value, bool reloadMaterials = true)
    {
        if (!m_values.TryGetValue(go, out Dictionary<int, object> values)) m_values[go] = values = new Dictionary<int, object>();
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (m_values.TryGetValue(go, out Dictionary<int, object> values)) values.Remove(nameID);
    }

    /// <summary>Not the game's: the value set over the object's materials, if one is.</summary>
    public bool TryGetValue<T>(GameObject go, int nameID, out T value)
    {
        value = default;
        if (!m_values.TryGetValue(go, out Dictionary<int, object> values) || !values.TryGetValue(nameID, out object set) || !(set is T typed)) return false;
        value = typed;
        return true;
    }
}

/// <summary>The ids of the shader properties the game sets.</summary>
public static class ShaderProps
{
    public static readonly int _Color = Shader.PropertyToID("_Color");
}
