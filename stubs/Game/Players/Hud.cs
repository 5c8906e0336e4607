// Stand-in for the game's HUD (control tips, tip panel, compass, scan elements, health overlay,
// screen shake), the player settings, the quick menu and the sound manager (voice pitches).
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public enum ScreenShakeType
{
    Big,
    Small,
    Long,
    VeryStrong,
}

// A HUD piece that fades toward its target alpha.
[System.Serializable]
public class HUDElement
{
    public CanvasGroup canvasGroup;
    public float targetAlpha = 1f;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    public GameObject HUDContainer;
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    public TextMeshProUGUI weightCounter;

    // The tip panel: the last tip shown stays in these.
    public TextMeshProUGUI tipsPanelHeader;
    public TextMeshProUGUI tipsPanelBody;
    public Animator tipsPanelAnimator;

    public HUDElement Compass;
    public RawImage compassImage;
    public HUDElement[] HUDElements = new HUDElement[0];

    public RectTransform[] scanElements = new RectTransform[0];
    public RectTransform playerScreenRectTransform;
    public Vector3[] playerScreenCorners = new Vector3[4];
    public CanvasGroup selfRedCanvasGroup;
    public Animator playerScreenShakeAnimator;

    public AudioSource UIAudio;
    public AudioClip scanSFX;
    public AudioClip levelIncreaseSFX;
    public AudioClip[] tipsSFX = new AudioClip[0];
    public AudioClip[] warningSFX = new AudioClip[0];

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void Update()
    {
        playerPingingScan -= Time.deltaTime;
        if (scanWaveRadius > 0f)
        {
            scanWaveRadius += scanWaveSpeed * Time.deltaTime;
            if (scanWaveRadius >= scanWaveMaxRadius) scanWaveRadius = 0f;
        }
        foreach (HUDElement e in HUDElements)
            if (e != null && e.canvasGroup != null)
                e.canvasGroup.alpha = Mathf.Lerp(e.canvasGroup.alpha, e.targetAlpha, 10f * Time.deltaTime);
        // The compass strip turns with the local player: the way he faces sits at its middle
        // (north is at 0.2245 across the strip's texture).
        PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (compassImage != null && me != null)
        {
            Rect uv = compassImage.uvRect;
            compassImage.uvRect = new Rect(me.transform.eulerAngles.y / 360f + 0.2245f - 0.5f, uv.y, uv.width, uv.height);
        }
    }

    public void ClearControlTips()
    {
        foreach (TextMeshProUGUI line in controlTipLines)
            if (line != null) line.text = "";
    }

    // Shows these tip lines; a held item gets its drop line first.
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        ClearControlTips();
        int first = 0;
        if (holdingItem && itemProperties != null && controlTipLines.Length > 0)
        {
            controlTipLines[0].text = "Drop " + itemProperties.itemName + " : [G]";
            first = 1;
        }
        if (allLines == null) return;
        for (int i = 0; i < allLines.Length && i + first < controlTipLines.Length; i++)
            controlTipLines[i + first].text = allLines[i];
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        if (useSave)
        {
            if (ES3.Load(prefsKey, "LCGeneralSaveData", false)) return;
            ES3.Save(prefsKey, true, "LCGeneralSaveData");
        }
        if (tipsPanelHeader != null) tipsPanelHeader.text = headerText;
        if (tipsPanelBody != null) tipsPanelBody.text = bodyText;
        if (tipsPanelAnimator != null) tipsPanelAnimator.SetTrigger(isWarning ? "TriggerWarning" : "TriggerHint");
        AudioClip[] clips = isWarning ? warningSFX : tipsSFX;
        if (UIAudio != null && clips.Length > 0) UIAudio.PlayOneShot(clips[Random.Range(0, clips.Length)]);
    }

    // The red overlay grows as health drops.
    public void UpdateHealthUI(int health, bool hurtPlayer = true)
    {
        if (selfRedCanvasGroup != null) selfRedCanvasGroup.alpha = Mathf.Clamp01((100 - health) / 100f);
        if (hurtPlayer && health > 0 && playerScreenShakeAnimator != null) playerScreenShakeAnimator.SetTrigger("HitPlayer");
    }

    // ---- the scanner: the nodes a scan finds, and the bright wave it sends over the walls ----
    public readonly List<ScanNodeProperties> scannedNodes = new List<ScanNodeProperties>();
    public float playerPingingScan;
    public float scanWaveSpeed = 60f;
    public float scanWaveReach = 30f;
    public float scanWaveRadius;     // the running wave, 0 when there is none
    public float scanWaveMaxRadius;  // how far the running wave goes

    public void PingScan_performed(InputAction.CallbackContext context)
    {
        PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me == null || me.isPlayerDead || playerPingingScan > 0f) return;
        playerPingingScan = 0.3f;
        AssignNewNodes(me);
        scanWaveRadius = 0.01f;
        scanWaveMaxRadius = scanWaveReach;
        if (UIAudio != null && scanSFX != null) UIAudio.PlayOneShot(scanSFX);
    }

    public void AssignNewNodes(PlayerControllerB playerScript)
    {
        scannedNodes.Clear();
        foreach (ScanNodeProperties node in FindObjectsOfType<ScanNodeProperties>())
            if (MeetsScanNodeRequirements(node, playerScript)) scannedNodes.Add(node);
    }

    // Within the node's range of the player's eyes and, where it needs it, in sight.
    public bool MeetsScanNodeRequirements(ScanNodeProperties node, PlayerControllerB playerScript)
    {
        Vector3 eye = playerScript.gameplayCamera.transform.position;
        float d = Vector3.Distance(eye, node.transform.position);
        if (d > node.maxRange || d < node.minRange) return false;
        return !node.requiresLineOfSight || !Physics.Linecast(eye, node.transform.position,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    // ---- hold-to-use: fills while held; true once it has been held long enough ----
    public float holdFillAmount;

    /// <summary>
    /// This stub only counts held time and draws nothing, unlike the game, which also shows the
    /// growing fill on the HUD while the button is held.
    /// </summary>
    public bool HoldInteractionFill(float timeToHold, float speedMultiplier = 1f)
    {
        holdFillAmount += Time.deltaTime * speedMultiplier;
        if (holdFillAmount < timeToHold) return false;
        holdFillAmount = 0f;
        return true;
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        if (playerScreenShakeAnimator == null) return;
        switch (shakeType)
        {
            case ScreenShakeType.Big: playerScreenShakeAnimator.SetTrigger("bigShake"); break;
            case ScreenShakeType.Small: playerScreenShakeAnimator.SetTrigger("smallShake"); break;
            case ScreenShakeType.Long: playerScreenShakeAnimator.SetTrigger("longShake"); break;
            case ScreenShakeType.VeryStrong: playerScreenShakeAnimator.SetTrigger("veryStrongShake"); break;
        }
    }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }
    public bool flipCamera;

    void Awake() => Instance = this;

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

/// <summary>
/// Nothing in this stub opens a menu or sets isMenuOpen, unlike the game, whose quick menu sets it
/// as the pause menu opens and closes.
/// </summary>
public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

// Voice pitches ease toward their targets and are applied to each player's voice.
public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }
    public float[] playerVoicePitchTargets = new float[4];
    public float[] playerVoicePitches = new float[4];
    public float[] playerVoiceVolumes = new float[4];

    void Awake()
    {
        Instance = this;
        for (int i = 0; i < playerVoicePitchTargets.Length; i++)
        {
            playerVoicePitchTargets[i] = 1f;
            playerVoicePitches[i] = 1f;
            playerVoiceVolumes[i] = 1f;
        }
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void Update()
    {
        StartOfRound round = StartOfRound.Instance;
        for (int i = 0; i < playerVoicePitches.Length && i < playerVoicePitchTargets.Length; i++)
        {
            playerVoicePitches[i] = Mathf.Lerp(playerVoicePitches[i], playerVoicePitchTargets[i], 3f * Time.deltaTime);
            PlayerControllerB p = round != null && round.allPlayerScripts != null && i < round.allPlayerScripts.Length ? round.allPlayerScripts[i] : null;
            if (p != null && p.currentVoiceChatAudioSource != null)
            {
                p.currentVoiceChatAudioSource.pitch = playerVoicePitches[i];
                if (i < playerVoiceVolumes.Length) p.currentVoiceChatAudioSource.volume = playerVoiceVolumes[i];
            }
        }
    }
}
