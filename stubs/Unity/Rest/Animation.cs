// Stand-in for the Unity engine's Animator and navigation agent: plain parameter holders.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        [System.NonSerialized] readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        [System.NonSerialized] readonly Dictionary<int, string> states = new Dictionary<int, string>();

        // A trigger is a bool that stays set until reset, as GetBool reports it in the engine.
        public void SetTrigger(string name) => bools[name] = true;
        public void ResetTrigger(string name) => bools[name] = false;
        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out var v) && v;

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1)
        {
            states[layer < 0 ? 0 : layer] = stateName;
        }
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
    }
}
