// Stand-in for the game's footsteps: the effects a step makes, each step's effect objects kept in a shared queue.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class FootStep : MonoBehaviour
{
    /// <summary>One kind of step's effect.</summary>
    [System.Serializable]
    public class StepEffect
    {
        public string m_name = "";
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    /// <summary>The effect objects of recent steps, oldest first.</summary>
    private static Queue<GameObject> s_stepInstances = new Queue<GameObject>();
    public List<StepEffect> m_effects = new List<StepEffect>();

    /// <summary>A step: its effects are made where the foot is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoEffect(StepEffect effect, Vector3 point)
    {
        foreach (GameObject prefab in effect.m_effectPrefabs)
        {
            if (prefab == null) continue;
            s_stepInstances.Enqueue(Instantiate(prefab, point, Quaternion.identity));
        }
    }

    internal void Step(int effect) => DoEffect(m_effects[effect], transform.position);
}
