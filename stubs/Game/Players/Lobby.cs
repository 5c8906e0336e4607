// Stand-in only: builds what the game's ship scene holds (the host's network manager with the
// game's item prefabs, GameNetworkManager, StartOfRound with the players and the ship, RoundManager
// with a moon, the HUD, the terminal, the sound manager, build mode, quick menu), in the game's
// order, plus helpers to land, end a day and hand a player an item.
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Sets up a hosted session of one to four players in one call, and the order of its steps matters.
/// The item list, moons and other shared assets are built once and kept between calls, as is the
/// network manager. The HUD is built before the players, because each player takes its sprint meter
/// from it. StartOfRound and the terminal get their fields while their objects are inactive, so the
/// values are already there when they wake; two zero-length frames then run their Start methods.
/// Land, EndDay and Give then run a day and hand items to a player, working through the
/// StartOfRound and RoundManager that Open created.
/// </summary>
public static class Lobby
{
    // The game's assets: made once and kept, like files on disk (prefabs sit under an inactive holder).
    static GameObject assets;
    static AllItemsList itemList;
    static UnlockableItemsList unlockableList;
    static SelectableLevel[] moons;
    static TMP_FontAsset font;
    static AudioClip footstep, hitGroundSoft, hitGroundHard, scanSfx, levelUpSfx, tipSfx, warningSfx;

    public const int MaxPlayers = 4;

    public static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    public static PlayerControllerB Player(int slot) => StartOfRound.Instance.allPlayerScripts[slot];

    // Opens a fresh lobby hosted here, with `players` connected players (the local one is slot 0),
    // in orbit on day 0. Objects of an earlier lobby are gone; the game's assets stay.
    public static StartOfRound Open(int players = 2)
    {
        players = Mathf.Clamp(players, 1, MaxPlayers);
        Engine.LoadScene();
        MakeAssets();

        // The network manager lives for the whole game, as does GameNetworkManager.
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null)
        {
            var go = new GameObject("NetworkManager");
            Object.DontDestroyOnLoad(go);
            nm = go.AddComponent<NetworkManager>();
            foreach (Item item in itemList.itemsList)
                if (item.spawnPrefab != null) nm.AddNetworkPrefab(item.spawnPrefab);
        }
        nm.StartHost();
        for (int i = 1; i < players; i++) nm.ConnectClient((ulong)i);

        if (GameNetworkManager.Instance == null)
        {
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            Engine.Frame(0f); // its Start, before the ship scene wakes
        }
        GameNetworkManager gnm = GameNetworkManager.Instance;
        gnm.isHostingGame = true;
        gnm.gameHasStarted = false;

        // ---- systems the scene holds ----
        new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
        var quickMenu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        new GameObject("SoundManager").AddComponent<SoundManager>();
        Spawned("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();
        HUDManager hud = MakeHud();

        GameObject roundObject = Spawned("RoundManager");
        RoundManager roundManager = roundObject.AddComponent<RoundManager>();
        roundManager.currentLevel = moons[0];

        // ---- the ship ----
        var ship = new GameObject("HangarShip");
        ship.transform.position = new Vector3(1.27f, 0.28f, -7.5f);
        ship.transform.rotation = Quaternion.identity;
        Box(ship.transform, "Floor", new Vector3(2f, -0.25f, -6.67f), new Vector3(16f, 0.5f, 7f));
        Box(ship.transform, "WallBack", new Vector3(2f, 2f, -10.32f), new Vector3(16f, 4.5f, 0.3f));
        Box(ship.transform, "WallFront", new Vector3(2f, 2f, -3.02f), new Vector3(16f, 4.5f, 0.3f));
        Box(ship.transform, "WallLeft", new Vector3(-6.15f, 2f, -6.67f), new Vector3(0.3f, 4.5f, 7f));
        Box(ship.transform, "WallRight", new Vector3(10.15f, 2f, -6.67f), new Vector3(0.3f, 4.5f, 7f));
        BoxCollider inner = Box(ship.transform, "ShipInnerRoomBounds", new Vector3(2f, 2f, -6.67f), new Vector3(16f, 4f, 7f));
        BoxCollider bounds = Box(ship.transform, "ShipBounds", new Vector3(2f, 2.5f, -6.67f), new Vector3(18f, 6f, 9f));
        foreach (BoxCollider b in new[] { inner, bounds })
        {
            b.isTrigger = true;
            b.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
        }
        var props = new GameObject("PropsContainer");

        // ---- StartOfRound, its fields set before it wakes (as the scene's inspector would) ----
        var roundGo = new GameObject("StartOfRound");
        roundGo.SetActive(false);
        roundGo.AddComponent<NetworkObject>();
        StartOfRound round = roundGo.AddComponent<StartOfRound>();
        round.allItemsList = itemList;
        round.unlockablesList = unlockableList;
        round.levels = moons;
        round.currentLevel = moons[0];
        round.currentLevelID = 0;
        round.elevatorTransform = ship.transform;
        round.propsContainer = props.transform;
        round.shipInnerRoomBounds = inner;
        round.shipBounds = bounds;
        round.footstepSurfaces = new[] { new FootstepSurface { surfaceTag = "Concrete", clips = new[] { footstep }, hitSurfaceSFX = hitGroundSoft } };
        round.playerHitGroundSoft = hitGroundSoft;
        round.playerHitGroundHard = hitGroundHard;
        var monitor = new GameObject("ProfitQuotaMonitor", typeof(RectTransform));
        round.profitQuotaMonitorText = monitor.AddComponent<TextMeshProUGUI>();
        round.profitQuotaMonitorText.font = font;
        round.SpawnedShipUnlockables.Clear();
        foreach (UnlockableItem u in unlockableList.unlockables)
        {
            u.hasBeenUnlockedByPlayer = false;
            u.hasBeenMoved = false;
            u.inStorage = false;
            u.placedPosition = Vector3.zero;
            u.placedRotation = Vector3.zero;
        }

        round.allPlayerScripts = new PlayerControllerB[MaxPlayers];
        round.allPlayerObjects = new GameObject[MaxPlayers];
        for (int i = 0; i < MaxPlayers; i++)
        {
            PlayerControllerB p = MakePlayer(i, i < players, ship.transform, hud, quickMenu);
            round.allPlayerScripts[i] = p;
            round.allPlayerObjects[i] = p.gameObject;
            if (i < players) round.ClientPlayerList[(ulong)i] = i;
        }
        round.connectedPlayersAmount = players - 1;
        round.livingPlayers = players;
        round.localPlayerController = round.allPlayerScripts[0];
        gnm.localPlayerController = round.allPlayerScripts[0];

        roundGo.SetActive(true);
        roundGo.GetComponent<NetworkObject>().Spawn();

        // ---- the terminal: its data is there when it wakes ----
        var terminalGo = new GameObject("Terminal");
        terminalGo.SetActive(false);
        terminalGo.AddComponent<NetworkObject>();
        Terminal terminal = terminalGo.AddComponent<Terminal>();
        terminal.BuildVanillaData();
        terminalGo.SetActive(true);
        terminalGo.GetComponent<NetworkObject>().Spawn();

        // Every object's Start (StartOfRound loads the ship from the save here), then the Start of
        // what that made.
        Engine.Frame(0f);
        Engine.Frame(0f);
        gnm.gameHasStarted = true;
        return round;
    }

    // The ship lands on the current moon: the day's scrap is spawned.
    public static void Land()
    {
        StartOfRound round = StartOfRound.Instance;
        round.randomMapSeed = Random.Range(1, 100000000);
        round.inShipPhase = false;
        round.hangarDoorsClosed = false;
        RoundManager.Instance.currentLevel = round.currentLevel;
        RoundManager.Instance.SpawnScrapInLevel();
        round.shipHasLanded = true;
    }

    // The ship leaves and the day ends, as the game does: a day passes, what is not kept is lost,
    // the dead come back, the ship is ready for the next landing and the host saves.
    public static void EndDay()
    {
        StartOfRound round = StartOfRound.Instance;
        round.shipHasLanded = false;
        round.hangarDoorsClosed = true;
        round.gameStats.daysSpent++;
        RoundManager.Instance.DespawnPropsAtEndOfRound();
        round.ReviveDeadPlayers();
        round.SetShipReadyToLand();
        GameNetworkManager.Instance.SaveGame();
    }

    // Spawns the item and has the player grab it (scrap value 0: not scrap-valued, as bought).
    public static GrabbableObject Give(PlayerControllerB p, Item item, int scrapValue)
    {
        GameObject go = Object.Instantiate(item.spawnPrefab, p.transform.position + Vector3.up, Quaternion.identity,
            StartOfRound.Instance.propsContainer);
        GrabbableObject g = go.GetComponent<GrabbableObject>();
        if (scrapValue > 0) g.SetScrapValue(scrapValue);
        else g.scrapValue = 0;
        g.isInShipRoom = p.isInHangarShipRoom;
        g.isInElevator = p.isInElevator;
        g.isInFactory = p.isInsideFactory;
        g.NetworkObject.Spawn();
        p.Hold(g);
        return g;
    }

    public static GrabbableObject Give(PlayerControllerB p, string itemName, int scrapValue)
    {
        foreach (Item item in StartOfRound.Instance.allItemsList.itemsList)
            if (item != null && string.Equals(item.itemName, itemName, System.StringComparison.OrdinalIgnoreCase))
                return Give(p, item, scrapValue);
        throw new System.ArgumentException("No item named " + itemName);
    }

    // ---- building ----

    static GameObject Spawned(string name)
    {
        var go = new GameObject(name);
        go.AddComponent<NetworkObject>().Spawn();
        return go;
    }

    static BoxCollider Box(Transform parent, string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name);
        go.layer = LayerMask.NameToLayer("Room");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = center;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }

    static PlayerControllerB MakePlayer(int slot, bool connected, Transform ship, HUDManager hud, QuickMenuManager quickMenu)
    {
        var go = new GameObject(slot == 0 ? "Player" : "Player (" + slot + ")");
        go.layer = LayerMask.NameToLayer("Player");
        go.tag = "Player";
        go.transform.position = connected
            ? ship.TransformPoint(new Vector3(-2f + slot * 1.5f, 0f, -5.5f))
            : new Vector3(slot * 5f, -500f, 500f);
        var no = go.AddComponent<NetworkObject>();
        var controller = go.AddComponent<CharacterController>();
        controller.center = new Vector3(0f, 1.25f, 0f);
        controller.height = 2.5f;
        controller.radius = 0.4f;
        PlayerControllerB p = go.AddComponent<PlayerControllerB>();
        p.thisController = controller;
        p.playerClientId = (ulong)slot;
        p.playerUsername = "Player #" + slot;
        p.isPlayerControlled = connected;
        p.playerBodyAnimator = go.AddComponent<Animator>();
        p.quickMenuManager = quickMenu;
        p.sprintMeterUI = hud.HUDContainer.transform.Find("SprintMeter").GetComponent<Image>();

        var eye = new GameObject("MainCamera");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 2.1f, 0f);
        if (slot == 0) eye.tag = "MainCamera";
        p.gameplayCamera = eye.AddComponent<Camera>();
        p.gameplayCamera.fieldOfView = 66f;
        p.gameplayCamera.enabled = slot == 0;
        var vision = new GameObject("NightVision");
        vision.transform.SetParent(eye.transform, false);
        p.nightVision = vision.AddComponent<Light>();
        p.nightVision.intensity = 360f;
        p.nightVision.range = 12f;
        p.nightVision.enabled = false;
        p.localItemHolder = Child(eye.transform, "LocalItemHolder", new Vector3(0.35f, -0.3f, 0.5f));
        p.serverItemHolder = Child(go.transform, "ServerItemHolder", new Vector3(0.35f, 1.5f, 0.4f));
        p.playerGlobalHead = Child(go.transform, "PlayerGlobalHead", new Vector3(0f, 2.1f, 0f));
        p.movementAudio = Child(go.transform, "Movement", new Vector3(0f, 0.2f, 0f)).gameObject.AddComponent<AudioSource>();
        p.itemAudio = Child(go.transform, "ItemAudio", new Vector3(0f, 1.5f, 0f)).gameObject.AddComponent<AudioSource>();
        p.currentVoiceChatAudioSource = Child(go.transform, "Voice", new Vector3(0f, 2f, 0f)).gameObject.AddComponent<AudioSource>();
        foreach (AudioSource a in new[] { p.movementAudio, p.itemAudio, p.currentVoiceChatAudioSource })
        {
            a.playOnAwake = false;
            a.spatialBlend = 1f;
        }
        p.isInHangarShipRoom = connected && StartOfRound.Inside(ShipBox(ship, "ShipInnerRoomBounds"), go.transform.position);
        p.isInElevator = connected && StartOfRound.Inside(ShipBox(ship, "ShipBounds"), go.transform.position);

        no.Spawn();
        if (connected && slot > 0) no.ChangeOwnership((ulong)slot);
        if (slot == 0)
        {
            // The local player's controls.
            var jump = new InputAction("Jump", InputActionType.Button, "<Keyboard>/space");
            jump.performed += p.Jump_performed;
            jump.Enable();
            var use = new InputAction("ActivateItem", InputActionType.Button, "<Mouse>/leftButton");
            use.performed += p.ActivateItem_performed;
            use.Enable();
            var interact = new InputAction("Interact", InputActionType.Button, "<Keyboard>/e");
            interact.performed += p.Interact_performed;
            interact.canceled += p.Interact_canceled;
            interact.Enable();
            var scan = new InputAction("PingScan", InputActionType.Button, "<Mouse>/rightButton");
            scan.performed += hud.PingScan_performed;
            scan.Enable();
            DisableOnDestroy.Add(go, jump, use, interact, scan);
        }
        return p;
    }

    static BoxCollider ShipBox(Transform ship, string name) => ship.Find(name).GetComponent<BoxCollider>();

    static Transform Child(Transform parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go.transform;
    }

    static RectTransform Rect(Transform parent, string name, Vector2 size, Vector2 position = default)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.layer = LayerMask.NameToLayer("UI");
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.sizeDelta = size;
        rt.anchoredPosition = position;
        return rt;
    }

    static TextMeshProUGUI Text(Transform parent, string name, Vector2 size, Vector2 position)
    {
        var t = Rect(parent, name, size, position).gameObject.AddComponent<TextMeshProUGUI>();
        t.font = font;
        t.fontSize = 14f;
        return t;
    }

    static HUDManager MakeHud()
    {
        var systems = new GameObject("Systems");
        HUDManager hud = systems.AddComponent<HUDManager>();
        hud.UIAudio = systems.AddComponent<AudioSource>();
        hud.UIAudio.playOnAwake = false;
        hud.scanSFX = scanSfx;
        hud.levelIncreaseSFX = levelUpSfx;
        hud.tipsSFX = new[] { tipSfx };
        hud.warningSFX = new[] { warningSfx };

        var canvasGo = new GameObject("Canvas", typeof(RectTransform));
        canvasGo.layer = LayerMask.NameToLayer("UI");
        canvasGo.transform.SetParent(systems.transform, false);
        canvasGo.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        _ = ((RectTransform)canvasGo.transform).rect; // laid over the screen before it gets children

        RectTransform screen = Rect(canvasGo.transform, "PlayerScreen", Vector2.zero);
        screen.anchorMin = Vector2.zero;
        screen.anchorMax = Vector2.one;
        screen.sizeDelta = Vector2.zero;
        hud.playerScreenRectTransform = screen;
        hud.playerScreenShakeAnimator = screen.gameObject.AddComponent<Animator>();
        hud.selfRedCanvasGroup = Rect(screen, "SelfRed", Vector2.zero).gameObject.AddComponent<CanvasGroup>();
        hud.selfRedCanvasGroup.alpha = 0f;

        RectTransform container = Rect(screen, "HUDContainer", Vector2.zero);
        container.anchorMin = Vector2.zero;
        container.anchorMax = Vector2.one;
        container.sizeDelta = Vector2.zero;
        hud.HUDContainer = container.gameObject;

        // The compass: a strip inside a mask that fades, under a frame near the top.
        RectTransform frame = Rect(container, "CompassFrame", new Vector2(400f, 60f), new Vector2(0f, 200f));
        RectTransform mask = Rect(frame, "CompassMask", new Vector2(300f, 40f));
        mask.localRotation = Quaternion.Euler(12f, 0f, 0f);
        var maskGroup = mask.gameObject.AddComponent<CanvasGroup>();
        maskGroup.alpha = 0.12f;
        hud.compassImage = Rect(mask, "CompassImage", new Vector2(600f, 40f)).gameObject.AddComponent<RawImage>();
        hud.Compass = new HUDElement { canvasGroup = maskGroup, targetAlpha = 0.12f };
        hud.HUDElements = new[] { hud.Compass };

        RectTransform tips = Rect(container, "ControlTips", new Vector2(300f, 120f), new Vector2(500f, 250f));
        hud.controlTipLines = new TextMeshProUGUI[4];
        for (int i = 0; i < 4; i++) hud.controlTipLines[i] = Text(tips, "Line" + i, new Vector2(300f, 25f), new Vector2(0f, 40f - 25f * i));
        hud.weightCounter = Text(container, "WeightCounter", new Vector2(100f, 25f), new Vector2(-520f, -250f));
        hud.weightCounter.text = "0 lb";

        RectTransform panel = Rect(container, "TipsPanel", new Vector2(300f, 100f), new Vector2(450f, -150f));
        hud.tipsPanelAnimator = panel.gameObject.AddComponent<Animator>();
        hud.tipsPanelHeader = Text(panel, "Header", new Vector2(300f, 30f), new Vector2(0f, 30f));
        hud.tipsPanelBody = Text(panel, "Body", new Vector2(300f, 60f), new Vector2(0f, -15f));

        var sprint = Rect(container, "SprintMeter", new Vector2(60f, 60f), new Vector2(-520f, -200f)).gameObject.AddComponent<Image>();
        sprint.type = Image.Type.Filled;
        sprint.color = new Color(1f, 0.46f, 0.08f);

        RectTransform scans = Rect(screen, "ScanElements", Vector2.zero);
        scans.anchorMin = Vector2.zero;
        scans.anchorMax = Vector2.one;
        scans.sizeDelta = Vector2.zero;
        hud.scanElements = new RectTransform[3];
        for (int i = 0; i < hud.scanElements.Length; i++)
        {
            hud.scanElements[i] = Rect(scans, "ScanObject" + i, new Vector2(100f, 100f));
            hud.scanElements[i].gameObject.SetActive(false);
        }
        return hud;
    }

    // ---- the game's assets ----

    static void MakeAssets()
    {
        if (assets != null) return;
        assets = new GameObject("GameAssets");
        assets.SetActive(false);
        assets.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(assets);

        font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        font.name = "3270-Regular SDF";
        font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "3270-Regular SDF Material" };
        footstep = Clip("FootstepConcrete1");
        hitGroundSoft = Clip("LandSoft");
        hitGroundHard = Clip("LandHard");
        scanSfx = Clip("Scan");
        levelUpSfx = Clip("LevelUp");
        tipSfx = Clip("HintSFX");
        warningSfx = Clip("WarningSFX");

        itemList = ScriptableObject.CreateInstance<AllItemsList>();
        itemList.name = "AllItemsList";
        Item flashlight = MakeItem("Flashlight", 1, false, 0, 0, 1.05f, 0xF1A5417Bu, "FlashlightItem", "DropFlashlight");
        flashlight.creditsWorth = 15;
        flashlight.toolTips = new[] { "Switch light : [RMB]" };
        flashlight.requiresBattery = false;
        Item soda = MakeItem("Red soda", 20, true, 48, 90, 1.04f, 0x5ED50DA1u, "RedSodaCan", "DropCan");
        Item axle = MakeItem("Large axle", 4, true, 36, 56, 1.16f, 0xA71E0004u, "LargeAxle", "DropMetalObject1");
        // Noisy scrap: the cushion's farts and the duck's squeaks.
        Item cushion = MakeItem("Whoopie cushion", 5, true, 6, 20, 1f, 0x3AF2C0D1u, "WhoopieCushion", "DropPlastic", typeof(WhoopieCushionItem));
        ((WhoopieCushionItem)cushion.spawnPrefab.GetComponent<GrabbableObject>()).fartAudios = new[] { Clip("Fart1"), Clip("Fart2") };
        Item duck = MakeItem("Rubber Ducky", 6, true, 2, 100, 1f, 0x3AF2C0D2u, "RubberDucky", "DropPlastic", typeof(NoisemakerProp));
        ((NoisemakerProp)duck.spawnPrefab.GetComponent<GrabbableObject>()).noiseSFX = new[] { Clip("DuckSqueak") };
        itemList.itemsList.Add(flashlight);
        itemList.itemsList.Add(soda);
        itemList.itemsList.Add(axle);
        itemList.itemsList.Add(cushion);
        itemList.itemsList.Add(duck);

        unlockableList = ScriptableObject.CreateInstance<UnlockableItemsList>();
        unlockableList.name = "UnlockablesList";
        unlockableList.unlockables.Add(new UnlockableItem
        {
            unlockableName = "Orange suit", unlockableType = 0, alreadyUnlocked = true, spawnPrefab = false, canBeStored = false,
        });

        string[] names = { "41 Experimentation", "220 Assurance", "56 Vow", "71 Gordion" };
        moons = new SelectableLevel[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            SelectableLevel level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.name = names[i].Substring(names[i].IndexOf(' ') + 1) + "Level";
            level.PlanetName = names[i];
            level.sceneName = names[i].Substring(names[i].IndexOf(' ') + 1);
            level.levelID = i;
            level.spawnEnemiesAndScrap = i != 3;
            if (i != 3)
            {
                level.spawnableScrap.Add(new SpawnableItemWithRarity(soda, 18));
                level.spawnableScrap.Add(new SpawnableItemWithRarity(axle, 40));
            }
            moons[i] = level;
        }
    }

    static AudioClip Clip(string name) => AudioClip.Create(name, 22050, 1, 44100, false);

    // An item and its prefab: a prop with a network object, a model, a drop sound source, a
    // collider and a scan node.
    static Item MakeItem(string itemName, int itemId, bool scrap, int min, int max, float weight, uint hash,
        string prefabName, string dropSound, System.Type kind = null)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = itemName.Replace(" ", "");
        item.itemName = itemName;
        item.itemId = itemId;
        item.isScrap = scrap;
        item.minValue = min;
        item.maxValue = max;
        item.weight = weight;
        item.dropSFX = Clip(dropSound);
        item.grabSFX = Clip("ShovelPickUp");
        item.pocketSFX = Clip("GrabPocket");
        item.verticalOffset = 0.1f;
        item.itemIcon = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));

        var prefab = new GameObject(prefabName);
        prefab.transform.SetParent(assets.transform, false);
        prefab.layer = LayerMask.NameToLayer("Props");
        prefab.tag = "PhysicsProp";
        prefab.AddComponent<NetworkObject>().GlobalObjectIdHash = hash;
        prefab.AddComponent<AudioSource>().playOnAwake = false;
        prefab.AddComponent<MeshFilter>();
        var renderer = prefab.AddComponent<MeshRenderer>();
        var material = new Material(Shader.Find("HDRP/Lit")) { name = prefabName + "Mat" };
        material.SetTexture("_BaseColorMap", Texture2D.whiteTexture);
        renderer.sharedMaterial = material;
        prefab.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        GrabbableObject grab = (GrabbableObject)prefab.AddComponent(kind ?? typeof(GrabbableObject));
        grab.itemProperties = item;
        grab.mainObjectRenderer = renderer;
        grab.grabbable = true;

        var node = new GameObject("ScanNode");
        node.transform.SetParent(prefab.transform, false);
        ScanNodeProperties scan = node.AddComponent<ScanNodeProperties>();
        scan.headerText = itemName;
        scan.subText = scrap ? "Value: " : "";
        scan.nodeType = scrap ? 2 : 0;
        scan.maxRange = 13;
        scan.minRange = 1;
        scan.requiresLineOfSight = true;

        item.spawnPrefab = prefab;
        return item;
    }

    // Turns the local player's controls off when the lobby goes.
    sealed class DisableOnDestroy : MonoBehaviour
    {
        InputAction[] actions;

        internal static void Add(GameObject go, params InputAction[] actions) => go.AddComponent<DisableOnDestroy>().actions = actions;

        void OnDestroy()
        {
            foreach (InputAction a in actions) a.Disable();
        }
    }
}
