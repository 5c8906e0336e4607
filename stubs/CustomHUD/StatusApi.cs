// Stand-in for EladsHUD+ (CustomHUD): its status row API; keeps what other mods show, refreshed each frame.
using System.Collections.Generic;
using UnityEngine;

namespace CustomHUD {
    public class Status {
        public string id;
        public Sprite icon;
        public bool positive;
        public Color background;
        public string time;
        public Color iconColor;
        public string title;
        public string description;
        public int frame;
    }

    public static class StatusApi {
        /// <summary>Statuses on the row by id. One not shown again for a frame leaves the row.</summary>
        public static readonly Dictionary<string, Status> Shown = new Dictionary<string, Status>();

        /// <summary>True while the HUD is up to draw a status row.</summary>
        public static bool Available => CustomHUD_Mono.Instance != null;

        /// <summary>Shows (or refreshes) a status for this frame.</summary>
        public static void Show(string id, Sprite icon, bool positive, Color background, string time, Color iconColor,
            string title, string description) {
            Drop();
            if (!Shown.TryGetValue(id, out var s)) Shown[id] = s = new Status { id = id };
            s.icon = icon;
            s.positive = positive;
            s.background = background;
            s.time = time;
            s.iconColor = iconColor;
            s.title = title;
            s.description = description;
            s.frame = Time.frameCount;
        }

        /// <summary>Removes statuses not shown this frame or the one before.</summary>
        internal static void Drop() {
            var stale = new List<string>();
            foreach (var s in Shown.Values)
                if (s.frame < Time.frameCount - 1) stale.Add(s.id);
            foreach (var id in stale) Shown.Remove(id);
        }
    }
}
