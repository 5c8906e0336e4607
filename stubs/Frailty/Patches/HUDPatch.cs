// Stand-in for FrailtyPlus (injury mod): its row of condition icons on the HUD.
using System.Collections.Generic;
using Frailty.Manager;
using UnityEngine;
using UnityEngine.UI;

namespace Frailty.Patches {
    public static class HUDPatch {
        /// <summary>The icon row under the HUD container: one active child per condition.</summary>
        public static GameObject conditionHud;

        internal static void Refresh(List<Condition> conditions) {
            if (conditionHud == null) {
                var hud = HUDManager.Instance;
                if (hud == null || hud.HUDContainer == null) return;
                conditionHud = new GameObject("FrailtyConditions");
                conditionHud.transform.SetParent(hud.HUDContainer.transform, false);
                conditionHud.AddComponent<CanvasGroup>().alpha = 1f;
            }
            var row = conditionHud.transform;
            while (row.childCount < conditions.Count) {
                var icon = new GameObject("Condition");
                icon.transform.SetParent(row, false);
                icon.AddComponent<Image>();
            }
            for (int i = 0; i < row.childCount; i++) {
                var child = row.GetChild(i).gameObject;
                bool shown = i < conditions.Count;
                if (child.activeSelf != shown) child.SetActive(shown);
                if (shown) child.GetComponent<Image>().color = conditions[i].percent < 0f ? Color.red : Color.green;
            }
        }
    }
}
