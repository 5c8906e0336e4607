// Stand-in for Snatchin Bracken: the drags going on, each Bracken with the player it drags.
using System.Collections.Generic;
using GameNetcodeStuff;

namespace SnatchinBracken.Patches.data {
    public class SharedData {
        public static SharedData Instance { get; } = new SharedData();

        public Dictionary<FlowermanAI, PlayerControllerB> BindedDrags { get; } = new Dictionary<FlowermanAI, PlayerControllerB>();

        /// <summary>When each drag began (Time.time).</summary>
        internal Dictionary<FlowermanAI, float> DragStarted { get; } = new Dictionary<FlowermanAI, float>();

        /// <summary>Seconds a drag lasts before the Bracken kills.</summary>
        public float DragTime = 10f;
    }
}
