// Stand-in for the game's material manager: values set on an object's materials (a colour, an emission) by the
// shader property's id, kept per object until they are reset.
using System.Collections.Generic;
using UnityEngine;

public class MaterialMan
{
    private static MaterialMan s_instance;
    public static MaterialMan instance => s_instance ??= new MaterialMan();

    private readonly Dictionary<GameObject, Dictionary<int, object>> m_values = new Dictionary<GameObject, Dictionary<int, object>>();

    public void SetValue<T>(GameObject go, int nameID, T value)
    {
        if (!m_values.TryGetValue(go, out Dictionary<int, object> values)) m_values[go] = values = new Dictionary<int, object>();
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (!m_values.TryGetValue(go, out Dictionary<int, object> values)) return;
        values.Remove(nameID);
        if (values.Count == 0) m_values.Remove(go);
    }

    /// <summary>Not the game's: whether a value is set on the object, and which.</summary>
    public bool TryGetValue<T>(GameObject go, int nameID, out T value)
    {
        value = default;
        if (!m_values.TryGetValue(go, out Dictionary<int, object> values) || !values.TryGetValue(nameID, out object held) || !(held is T typed)) return false;
        value = typed;
        return true;
    }
}

/// <summary>The ids of the shader properties the game sets.</summary>
public static class ShaderProps
{
    public static readonly int _Color = Shader.PropertyToID("_Color");
    public static readonly int _EmissionColor = Shader.PropertyToID("_EmissionColor");
}
