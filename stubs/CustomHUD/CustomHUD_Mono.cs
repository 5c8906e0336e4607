// Stand-in for EladsHUD+ (CustomHUD): its health and stamina bars, updated from the local player each frame.
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

public class CustomHUD_Mono : MonoBehaviour {
    internal static CustomHUD_Mono Instance;

    public Image healthBar;
    public CanvasGroup healthGroup;
    public Image staminaBar;
    public Color staminaColor = new Color(1f, 0.78f, 0.2f);
    public Color staminaWarnColor = new Color(1f, 0.2f, 0.1f);
    /// <summary>0..1: how far the stamina bar has turned to the warning colour.</summary>
    public float colorLerp;

    private void Awake() {
        Instance = this;
        var health = new GameObject("Health");
        health.transform.SetParent(transform, false);
        healthGroup = health.AddComponent<CanvasGroup>();
        healthBar = health.AddComponent<Image>();
        healthBar.color = new Color(0.9f, 0.1f, 0.1f);
        var stamina = new GameObject("Stamina");
        stamina.transform.SetParent(transform, false);
        staminaBar = stamina.AddComponent<Image>();
        staminaBar.color = staminaColor;
    }

    private void OnDestroy() { if (Instance == this) Instance = null; }

    private void Update() {
        CustomHUD.StatusApi.Drop();
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me != null) UpdateFromPlayer(me);
    }

    public void UpdateFromPlayer(PlayerControllerB player) {
        float dt = Time.deltaTime;
        float health = Mathf.Clamp01(player.health / 100f);
        healthBar.fillAmount = health;
        // The health bar shows when hurt and fades out at full health.
        healthGroup.alpha = health < 1f ? 1f : Mathf.MoveTowards(healthGroup.alpha, 0f, dt);
        staminaBar.fillAmount = Mathf.Clamp01(player.sprintMeter);
        // Exhausted or nearly out of stamina turns the bar to the warning colour.
        bool warn = player.isExhausted || player.sprintMeter < 0.3f;
        colorLerp = Mathf.MoveTowards(colorLerp, warn ? 1f : 0f, 4f * dt);
        staminaBar.color = Color.Lerp(staminaColor, staminaWarnColor, colorLerp);
    }
}
