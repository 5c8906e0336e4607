// Stand-in for the game's round and ship: StartOfRound (players, item and unlockable lists, the
// ship, loading the ship's items and objects), RoundManager (scrap spawns, noises, end-of-round
// despawn), GameNetworkManager (the save file and saving) and their data classes.
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

[System.Serializable]
public class UnlockableItem
{
    public string unlockableName = "";
    // 0 = suit, 1 = ship object.
    public int unlockableType = 1;
    public GameObject prefabObject;
    public bool IsPlaceable;
    public bool spawnPrefab = true;
    public bool alreadyUnlocked;
    public bool hasBeenUnlockedByPlayer;
    public bool inStorage;
    public bool canBeStored = true;
    public bool alwaysInStock;
    public int maxNumber = 1;
    public bool hasBeenMoved;
    public Vector3 placedPosition;
    public Vector3 placedRotation;
}

public class UnlockableItemsList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

[System.Serializable]
public class EndOfGameStats
{
    public int daysSpent;
}

[System.Serializable]
public class FootstepSurface
{
    public string surfaceTag = "";
    public AudioClip[] clips = new AudioClip[0];
    public AudioClip hitSurfaceSFX;
}

[System.Serializable]
public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;

    public SpawnableItemWithRarity(Item spawnableItem, int rarity)
    {
        this.spawnableItem = spawnableItem;
        this.rarity = rarity;
    }
}

// A moon.
public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public string sceneName = "";
    public int levelID;
    public bool spawnEnemiesAndScrap = true;
    public int minScrap = 8;
    public int maxScrap = 12;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public GameObject[] allPlayerObjects = new GameObject[0];
    public PlayerControllerB localPlayerController;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public int connectedPlayersAmount;
    public int livingPlayers = 1;
    public bool allPlayersDead;

    public AllItemsList allItemsList;
    public UnlockableItemsList unlockablesList;
    public Dictionary<int, GameObject> SpawnedShipUnlockables = new Dictionary<int, GameObject>();
    public int maxShipItemCapacity = 999;

    public Transform elevatorTransform;
    public Transform propsContainer;
    public BoxCollider shipBounds;
    public BoxCollider shipInnerRoomBounds;
    public bool hangarDoorsClosed = true;

    public SelectableLevel currentLevel;
    public int currentLevelID;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public int randomMapSeed;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool isChallengeFile;
    public EndOfGameStats gameStats = new EndOfGameStats();

    public int collidersAndRoomMask;
    public int collidersAndRoomMaskAndDefault;
    public TextMeshProUGUI profitQuotaMonitorText;
    public FootstepSurface[] footstepSurfaces = new FootstepSurface[0];
    public AudioClip playerHitGroundSoft;
    public AudioClip playerHitGroundHard;

    public void Awake()
    {
        Instance = this;
        int room = LayerMask.NameToLayer("Room"), colliders = LayerMask.NameToLayer("Colliders");
        collidersAndRoomMask = (1 << (room < 0 ? 8 : room)) | (1 << (colliders < 0 ? 11 : colliders));
        collidersAndRoomMaskAndDefault = collidersAndRoomMask | 1;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    // Whether a point is inside a box (such as the ship's bounds).
    internal static bool Inside(BoxCollider box, Vector3 point)
    {
        if (box == null) return false;
        Vector3 local = box.transform.InverseTransformPoint(point) - box.center;
        return Mathf.Abs(local.x) <= box.size.x * 0.5f && Mathf.Abs(local.y) <= box.size.y * 0.5f
            && Mathf.Abs(local.z) <= box.size.z * 0.5f;
    }

    public void Start()
    {
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
        {
            gameStats.daysSpent = ES3.Load("Stats_DaysSpent", GameNetworkManager.Instance.currentSaveFileName, 0);
            LoadUnlockables();
            LoadShipGrabbableItems();
        }
    }

    // The ship's items as the last save left them.
    public void LoadShipGrabbableItems()
    {
        string file = GameNetworkManager.Instance.currentSaveFileName;
        if (!ES3.KeyExists("shipGrabbableItemIDs", file)) return;
        int[] ids = ES3.Load<int[]>("shipGrabbableItemIDs", file);
        Vector3[] positions = ES3.Load<Vector3[]>("shipGrabbableItemPos", file);
        int[] values = ES3.KeyExists("shipScrapValues", file) ? ES3.Load<int[]>("shipScrapValues", file) : new int[0];
        int nextValue = 0;
        for (int i = 0; i < ids.Length && i < positions.Length; i++)
        {
            if (ids[i] < 0 || ids[i] >= allItemsList.itemsList.Count) continue;
            Item item = allItemsList.itemsList[ids[i]];
            if (item == null || item.spawnPrefab == null) continue;
            GameObject go = Instantiate(item.spawnPrefab, positions[i], Quaternion.identity, elevatorTransform);
            GrabbableObject g = go.GetComponent<GrabbableObject>();
            g.fallTime = 1f;
            g.hasHitGround = true;
            g.reachedFloorTarget = true;
            g.targetFloorPosition = g.transform.localPosition;
            g.scrapPersistedThroughRounds = true;
            g.isInElevator = true;
            g.isInShipRoom = true;
            g.isInFactory = false;
            if (item.isScrap && nextValue < values.Length) g.SetScrapValue(values[nextValue++]);
            g.NetworkObject.Spawn();
        }
    }

    // The ship objects bought and where they were put, as the last save left them.
    public void LoadUnlockables()
    {
        string file = GameNetworkManager.Instance.currentSaveFileName;
        int[] unlocked = ES3.Load("UnlockedShipObjects", file, new int[0]);
        for (int i = 0; i < unlockablesList.unlockables.Count; i++)
        {
            UnlockableItem u = unlockablesList.unlockables[i];
            if (System.Array.IndexOf(unlocked, i) >= 0) u.hasBeenUnlockedByPlayer = true;
            u.inStorage = ES3.Load("ShipUnlockStored_" + u.unlockableName, file, false);
            if (ES3.Load("ShipUnlockMoved_" + u.unlockableName, file, false))
            {
                u.hasBeenMoved = true;
                u.placedPosition = ES3.Load("ShipUnlockPos_" + u.unlockableName, file, Vector3.zero);
                u.placedRotation = ES3.Load("ShipUnlockRot_" + u.unlockableName, file, Vector3.zero);
            }
            if ((u.alreadyUnlocked || u.hasBeenUnlockedByPlayer) && !u.inStorage) SpawnUnlockable(i);
        }
    }

    // Puts a bought ship object into the ship (where it was placed, if it was moved).
    public void SpawnUnlockable(int unlockableIndex)
    {
        UnlockableItem u = unlockablesList.unlockables[unlockableIndex];
        if (u.unlockableType != 1 || !u.spawnPrefab || u.prefabObject == null || SpawnedShipUnlockables.ContainsKey(unlockableIndex)) return;
        GameObject go = Instantiate(u.prefabObject, elevatorTransform.position, elevatorTransform.rotation, null);
        foreach (PlaceableShipObject p in go.GetComponentsInChildren<PlaceableShipObject>(true)) p.unlockableID = unlockableIndex;
        foreach (AutoParentToShip a in go.GetComponentsInChildren<AutoParentToShip>(true)) a.unlockableID = unlockableIndex;
        go.GetComponent<NetworkObject>()?.Spawn();
        SpawnedShipUnlockables[unlockableIndex] = go;
        PlaceableShipObject placeable = go.GetComponentInChildren<PlaceableShipObject>(true);
        if (u.hasBeenMoved && placeable != null && ShipBuildModeManager.Instance != null)
            ShipBuildModeManager.Instance.PlaceShipObject(u.placedPosition, u.placedRotation, placeable, false);
    }

    // A ship object bought at the terminal.
    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount)
    {
        // This method has no Netcode ServerRpc attribute in this stub, so it runs only where it is
        // called. A real ServerRpc called on a client is sent to the server and runs there.
        Terminal terminal = FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCreditsAmount;
        UnlockableItem u = unlockablesList.unlockables[unlockableID];
        u.hasBeenUnlockedByPlayer = true;
        u.inStorage = false;
        SpawnUnlockable(unlockableID);
    }

    // Back in orbit after a day: ready for the next landing.
    public void SetShipReadyToLand()
    {
        inShipPhase = true;
        shipHasLanded = false;
        hangarDoorsClosed = true;
        if (RoundManager.Instance != null)
        {
            RoundManager.Instance.scrapCollectedThisRound.Clear();
            RoundManager.Instance.scrapCollectedInLevel = 0;
        }
    }

    // Fired: the ship starts over, without what was bought or kept.
    public void ResetShip()
    {
        gameStats = new EndOfGameStats();
        Terminal terminal = FindObjectOfType<Terminal>();
        // This stub resets credits to a fixed 60. The game takes its starting credits from its
        // quota settings.
        if (terminal != null) terminal.groupCredits = 60;
        for (int i = 0; i < unlockablesList.unlockables.Count; i++)
        {
            UnlockableItem u = unlockablesList.unlockables[i];
            u.hasBeenMoved = false;
            u.placedPosition = Vector3.zero;
            u.placedRotation = Vector3.zero;
            u.inStorage = false;
            if (u.alreadyUnlocked) continue;
            u.hasBeenUnlockedByPlayer = false;
            if (SpawnedShipUnlockables.TryGetValue(i, out GameObject go))
            {
                SpawnedShipUnlockables.Remove(i);
                if (go != null)
                {
                    NetworkObject no = go.GetComponent<NetworkObject>();
                    if (no != null && no.IsSpawned) no.Despawn();
                    else Destroy(go);
                }
            }
        }
        if (RoundManager.Instance != null) RoundManager.Instance.DespawnPropsAtEndOfRound(true);
    }

    // Everyone is back on their feet at the end of a day.
    public void ReviveDeadPlayers()
    {
        allPlayersDead = false;
        livingPlayers = 0;
        // Revived players keep their positions in this stub. The game also moves each revived
        // player back to a spawn position in the ship.
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            PlayerControllerB p = allPlayerScripts[i];
            if (p == null || !ClientPlayerList.ContainsValue(i)) continue;
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
            p.health = 100;
            p.criticallyInjured = false;
            p.bleedingHeavily = false;
            p.insanityLevel = 0f;
            p.sprintMeter = 1f;
            if (p.deadBody != null) Destroy(p.deadBody.gameObject);
            p.deadBody = null;
            livingPlayers++;
        }
        if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(100, false);
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public List<GrabbableObject> scrapCollectedThisRound = new List<GrabbableObject>();
    public int scrapCollectedInLevel;
    public float totalScrapValueInLevel;
    public float scrapValueMultiplier = 1f;
    public System.Random AnomalyRandom;
    public Transform spawnedScrapContainer;
    // Where the facility's scrap lies (its interior is far below the moon's surface).
    public Vector3 scrapSpawnCenter = new Vector3(0f, -200f, 0f);
    public float scrapSpawnRadius = 30f;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// An empty weights array reaches randomSeed.Next(0, 0) here, which returns 0, while the game's
    /// own version returns -1 when the array is empty or null.
    /// </summary>
    public int GetRandomWeightedIndex(int[] weights, System.Random randomSeed = null)
    {
        randomSeed ??= AnomalyRandom ?? new System.Random();
        int total = 0;
        foreach (int w in weights) total += Mathf.Max(0, w);
        if (total <= 0) return randomSeed.Next(0, weights.Length);
        int pick = randomSeed.Next(0, total);
        for (int i = 0; i < weights.Length; i++)
        {
            pick -= Mathf.Max(0, weights[i]);
            if (pick < 0) return i;
        }
        return weights.Length - 1;
    }

    // Scrap for the day, picked from the moon's list by rarity and valued within each item's range.
    public void SpawnScrapInLevel()
    {
        // This stub scatters scrap on a flat circle of scrapSpawnRadius around scrapSpawnCenter.
        // The game places scrap at spawn points inside the generated interior.
        if (currentLevel == null || currentLevel.spawnableScrap == null || currentLevel.spawnableScrap.Count == 0) return;
        int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
        AnomalyRandom = new System.Random(seed + 5);
        int[] weights = new int[currentLevel.spawnableScrap.Count];
        for (int i = 0; i < weights.Length; i++)
            weights[i] = currentLevel.spawnableScrap[i] != null && currentLevel.spawnableScrap[i].spawnableItem != null
                ? currentLevel.spawnableScrap[i].rarity : 0;
        int count = AnomalyRandom.Next(currentLevel.minScrap, Mathf.Max(currentLevel.minScrap, currentLevel.maxScrap) + 1);
        totalScrapValueInLevel = 0f;
        for (int n = 0; n < count; n++)
        {
            Item item = currentLevel.spawnableScrap[GetRandomWeightedIndex(weights, AnomalyRandom)].spawnableItem;
            if (item == null || item.spawnPrefab == null) continue;
            float angle = (float)AnomalyRandom.NextDouble() * 360f;
            float distance = (float)AnomalyRandom.NextDouble() * scrapSpawnRadius;
            Vector3 at = scrapSpawnCenter + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;
            GameObject go = Instantiate(item.spawnPrefab, at, Quaternion.identity, spawnedScrapContainer);
            GrabbableObject g = go.GetComponent<GrabbableObject>();
            g.isInFactory = true;
            int value = (int)(AnomalyRandom.Next(item.minValue, Mathf.Max(item.minValue, item.maxValue) + 1) * scrapValueMultiplier);
            g.SetScrapValue(value);
            totalScrapValueInLevel += value;
            g.NetworkObject.Spawn();
        }
    }

    // Enemies within range hear it (half as far from inside the closed ship).
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f,
        int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        if (noiseIsInsideClosedShip && noiseLoudness < 0.9f) return;
        foreach (EnemyAI enemy in FindObjectsOfType<EnemyAI>())
            if (Vector3.Distance(enemy.transform.position, noisePosition) <= noiseRange)
                enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }

    public void CollectNewScrapForThisRound(GrabbableObject scrapObject)
    {
        if (scrapObject.itemProperties.isScrap && !scrapCollectedThisRound.Contains(scrapObject) && !scrapObject.scrapPersistedThroughRounds)
            scrapCollectedThisRound.Add(scrapObject);
    }

    // End of the day: what lies outside the ship is lost, and when everyone died the ship's scrap too.
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        if (!IsServer) return;
        GrabbableObject[] array = FindObjectsOfType<GrabbableObject>();
        for (int i = 0; i < array.Length; i++)
        {
            if (despawnAllItems || (!array[i].isHeld && !array[i].isInShipRoom) || array[i].deactivated
                || (StartOfRound.Instance.allPlayersDead && array[i].itemProperties.isScrap))
            {
                if (array[i].isHeld && array[i].playerHeldBy != null) array[i].playerHeldBy.DropAllHeldItems();
                NetworkObject no = array[i].gameObject.GetComponent<NetworkObject>();
                if (no != null && no.IsSpawned) no.Despawn();
                else Destroy(array[i].gameObject);
            }
            else
            {
                array[i].scrapPersistedThroughRounds = true;
            }
        }
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public bool isHostingGame;
    public bool gameHasStarted;

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    void Start()
    {
        if (NetworkManager.Singleton != null) isHostingGame = NetworkManager.Singleton.IsServer;
    }

    // The host writes the day, the ship objects and the ship's items to the save file.
    public void SaveGame()
    {
        if (!isHostingGame || StartOfRound.Instance == null) return;
        StartOfRound round = StartOfRound.Instance;
        // This stub writes only the days, the ship objects and the ship's items. The game's save
        // also holds values such as the group credits and the profit quota.
        ES3.Save("Stats_DaysSpent", round.gameStats.daysSpent, currentSaveFileName);
        var unlocked = new List<int>();
        for (int i = 0; i < round.unlockablesList.unlockables.Count; i++)
        {
            UnlockableItem u = round.unlockablesList.unlockables[i];
            if (u.hasBeenUnlockedByPlayer) unlocked.Add(i);
            ES3.Save("ShipUnlockStored_" + u.unlockableName, u.inStorage, currentSaveFileName);
            if (!u.hasBeenMoved) continue;
            ES3.Save("ShipUnlockMoved_" + u.unlockableName, true, currentSaveFileName);
            ES3.Save("ShipUnlockPos_" + u.unlockableName, u.placedPosition, currentSaveFileName);
            ES3.Save("ShipUnlockRot_" + u.unlockableName, u.placedRotation, currentSaveFileName);
        }
        ES3.Save("UnlockedShipObjects", unlocked.ToArray(), currentSaveFileName);
        SaveItemsInShip();
    }

    // The ship's items: their index in the item list, position, and (for scrap) value.
    public void SaveItemsInShip()
    {
        StartOfRound round = StartOfRound.Instance;
        var ids = new List<int>();
        var positions = new List<Vector3>();
        var values = new List<int>();
        foreach (GrabbableObject g in FindObjectsOfType<GrabbableObject>())
        {
            if (ids.Count >= round.maxShipItemCapacity) break;
            if (g.itemProperties == null || g.deactivated || g.itemProperties.spawnPrefab == null) continue;
            if (!g.isInShipRoom || g.isHeld) continue;
            int id = round.allItemsList.itemsList.IndexOf(g.itemProperties);
            if (id < 0) continue;
            ids.Add(id);
            positions.Add(g.transform.position);
            if (g.itemProperties.isScrap) values.Add(g.scrapValue);
        }
        if (ids.Count == 0)
        {
            ES3.DeleteKey("shipGrabbableItemIDs", currentSaveFileName);
            ES3.DeleteKey("shipGrabbableItemPos", currentSaveFileName);
            ES3.DeleteKey("shipScrapValues", currentSaveFileName);
            return;
        }
        if (round.isChallengeFile) return;
        ES3.Save("shipGrabbableItemIDs", ids.ToArray(), currentSaveFileName);
        ES3.Save("shipGrabbableItemPos", positions.ToArray(), currentSaveFileName);
        ES3.Save("shipScrapValues", values.ToArray(), currentSaveFileName);
    }
}
