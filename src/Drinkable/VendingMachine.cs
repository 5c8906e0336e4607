/*
 * Runs one drink vending machine on the ship: BuildPrefab assembles the prefab's named children,
 * and Awake finds them again by name, wires each button trigger to OnButton and lays the buttons
 * out on the built model. Every client polls in Update: it works out the status of the picked
 * button for the local player, then drives the lamps, the display text and colour, and the hover
 * tips from that status. A first press picks a button for eight seconds and a second press on it
 * asks MachineNet to buy or take the free drink. The network side answers with PlayPress on
 * clients and ServerDispense on the server, which spawns the item after a delay. The busy, pick
 * and flash timestamps are shared by all these paths and compared against Time.time, and the
 * server also auto-places the machine once after spawn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLib.Modules;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Drinkable
{
    /// <summary>
    /// One vending machine instance, spawned on a ship. 10 buttons: pick a spot (display shows the
    /// drink and its price), press the same button again to buy (server ejects the item).
    /// Placed on the ship automatically the first time (press B to move it).
    /// </summary>
    public class VendingMachine : MonoBehaviour
    {
        // Plain black display, green text while there's a choice, red when there's nothing left (sold out, not yours today...).
        static readonly Color DisplayGreen = new Color(0.49f, 1f, 0.54f);
        static readonly Color DisplayRed = new Color(1f, 0.33f, 0.28f);

        /// <summary>
        /// StatusOf tests these in a fixed order. SoldOut doubles as the "nothing picked" value in
        /// Update and as the default branch for drinks that are missing or turned off.
        /// </summary>
        internal enum Status { Free, Buy, NoMoney, NotSold, SoldOut, OutOfStock }
        /// <summary>
        /// Sizes the button, lamp-cache and loop ranges; kinds whose ButtonOrder is shorter get
        /// their extra buttons disabled and nulled in Awake.
        /// </summary>
        internal const int ButtonCount = 10;

        /// <summary>Every machine currently alive.</summary>
        internal static readonly List<VendingMachine> All = new List<VendingMachine>();

        /// <summary>
        /// Public, so Unity serializes the value BuildPrefab writes into the prefab and spawned
        /// copies keep their kind; Kind is looked up from it on every access.
        /// </summary>
        public int kindIndex = 1;

        NetworkObject netObj;
        PlaceableShipObject placeable;
        AutoParentToShip parent;
        AudioSource audioSource;
        Transform dispensePoint;
        readonly InteractTrigger[] buttons = new InteractTrigger[ButtonCount];
        MachineModel model;
        /// <summary>
        /// Time.time until which the machine counts as busy; 0 clears it at once. PlayPress,
        /// SetBusy and DispenseLater all write it.
        /// </summary>
        float busyUntil;
        /// <summary>
        /// Picked button index, -1 for none; the pick lapses SelectTime seconds after selectedUntil
        /// was last set.
        /// </summary>
        int selected = -1;
        float selectedUntil;
        const float SelectTime = 8f;
        /// <summary>
        /// Short lamp flash after a press: green when dispensing, red when refused, shown until
        /// litUntil.
        /// </summary>
        int litButton = -1;
        float litUntil;
        bool litGreen;
        /// <summary>
        /// Last display text including its colour suffix, so TextMeshPro is only written when
        /// content or colour changes.
        /// </summary>
        string shownText;
        /// <summary>
        /// Material last put on each lamp, so sharedMaterial is only reassigned on change.
        /// </summary>
        readonly Material[] lampShown = new Material[ButtonCount];
        /// <summary>
        /// Next time the hover tips refresh; setting it to 0 forces a refresh on the next Update.
        /// </summary>
        float nextTips;
        /// <summary>
        /// Static, so the scene search in BorrowVanillaBits runs until a value is found and every
        /// later machine reuses it.
        /// </summary>
        static Sprite hoverIcon;
        static AudioClip placeSfx;
        /// <summary>
        /// Second AudioSource, created lazily, for pitched one-shots and the looping motor whir.
        /// </summary>
        AudioSource motor;

        /// <summary>
        /// Flap open angle in degrees about the hinge's local X axis.
        /// </summary>
        const float FlapOpen = 70f;

        internal MachineKind Kind { get { return MachineKind.Of(kindIndex); } }
        MachineNet Net { get { return Kind.Net; } }

        bool Busy { get { return Time.time < busyUntil; } }
        bool Picked { get { return selected >= 0 && Time.time < selectedUntil; } }

        // ---------------------------------------------------------------- prefab ----------

        internal static void BuildPrefab(GameObject root, MachineKind kind)
        {
            // The child names used here (Placement, Shape, Body, Button0 to Button9, Dispense) are
            // the ones Awake finds with transform.Find, so they must stay in step. Button and tray
            // positions are only placeholders until Awake moves them onto the model.
            Vector3 size = MachineModel.Size;
            root.AddComponent<AutoParentToShip>();
            SetupAudio(root.AddComponent<AudioSource>());
            var vm = root.AddComponent<VendingMachine>();
            vm.kindIndex = kind.Index;

            // Placement proxy: what the ship's build mode moves around and hovers over.
            var place = new GameObject("Placement");
            place.transform.SetParent(root.transform, false);
            // Centred at half height so the box's bottom sits on the root origin; for a height of
            // 2 the centre is at y = 1.
            place.transform.localPosition = new Vector3(0f, size.y * 0.5f, 0f);
            place.layer = Layer("PlaceableShipObjects", 26);
            place.tag = "PlaceableObject";
            var placeCol = place.AddComponent<BoxCollider>();
            placeCol.size = size;
            SetupAudio(place.AddComponent<AudioSource>());

            var ps = place.AddComponent<PlaceableShipObject>();
            ps.parentObject = root.GetComponent<AutoParentToShip>();
            ps.placeObjectCollider = placeCol;
            ps.yOffset = size.y * 0.5f;
            ps.AllowPlacementOnCounters = false;
            ps.AllowPlacementOnWalls = false;
            // Left unset here; Awake fills in the kind's unlockable id when it is still below
            // zero.
            ps.unlockableID = -1;

            // Mesh the build mode uses for its placement preview.
            var shapePrim = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var shapeMesh = shapePrim.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.DestroyImmediate(shapePrim);
            var shape = new GameObject("Shape");
            shape.transform.SetParent(root.transform, false);
            shape.transform.localPosition = new Vector3(0f, size.y * 0.5f, 0f);
            shape.transform.localScale = size;
            shape.AddComponent<MeshFilter>().sharedMesh = shapeMesh;
            ps.mainMesh = shape.GetComponent<MeshFilter>();

            // Solid body players collide with.
            var body = new GameObject("Body");
            body.transform.SetParent(root.transform, false);
            body.transform.localPosition = new Vector3(0f, size.y * 0.5f, 0f);
            // The Room layer makes this box block players.
            body.layer = Layer("Room", 8);
            body.AddComponent<BoxCollider>().size = size;

            // The button slots, each its own picking surface on the panel.
            for (int i = 0; i < ButtonCount; i++)
            {
                var btn = new GameObject("Button" + i);
                btn.transform.SetParent(root.transform, false);
                btn.layer = Layer("InteractableObject", 9);
                btn.tag = "InteractTrigger";
                var col = btn.AddComponent<BoxCollider>();
                col.isTrigger = true;
                // Default trigger size; Awake resizes each trigger to its model rectangle.
                col.size = new Vector3(0.26f, 0.1f, 0.2f);
                var it = btn.AddComponent<InteractTrigger>();
                it.hoverTip = "Pick : [E]";
                it.disabledHoverTip = "";
                it.interactable = true;
                it.oneHandedItemAllowed = true;
                it.twoHandedItemAllowed = true;
                it.holdInteraction = false;
                // Presses on one button are accepted at most every 0.3 seconds.
                it.interactCooldown = true;
                it.cooldownTime = 0.3f;
                it.disableTriggerMesh = false;
                // Makes sure every event exists, so the AddListener call in Awake never meets a
                // null event.
                InitEvents(it);
            }

            // The dispense tray.
            var disp = new GameObject("Dispense");
            // Empty marker; Awake sets its position from the model, and DispenseLater has its own
            // fallback spot if it is missing.
            disp.transform.SetParent(root.transform, false);
        }

        /// <summary>
        /// NameToLayer returns -1 for an unknown name, and the fixed layer number is used then.
        /// </summary>
        static int Layer(string name, int fallback)
        {
            int l = LayerMask.NameToLayer(name);
            return l < 0 ? fallback : l;
        }

        /// <summary>
        /// Fully 3D sound that fades linearly, full volume within 2 m and silent past 18 m.
        /// </summary>
        static void SetupAudio(AudioSource a)
        {
            a.playOnAwake = false;
            a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = 2f;
            a.maxDistance = 18f;
        }

        /// <summary>
        /// The ?? keeps any event that already exists and only fills the missing ones.
        /// </summary>
        static void InitEvents(InteractTrigger it)
        {
            it.onInteract = it.onInteract ?? new InteractEvent();
            it.onInteractEarly = it.onInteractEarly ?? new InteractEvent();
            it.onInteractEarlyOtherClients = it.onInteractEarlyOtherClients ?? new InteractEvent();
            it.onStopInteract = it.onStopInteract ?? new InteractEvent();
            it.onCancelAnimation = it.onCancelAnimation ?? new InteractEvent();
            it.holdingInteractEvent = it.holdingInteractEvent ?? new InteractEventFloat();
        }

        // ---------------------------------------------------------------- lifecycle ----------

        void Awake()
        {
            netObj = GetComponent<NetworkObject>();
            parent = GetComponent<AutoParentToShip>();
            audioSource = GetComponent<AudioSource>();
            placeable = GetComponentInChildren<PlaceableShipObject>(true);
            dispensePoint = transform.Find("Dispense");
            for (int i = 0; i < ButtonCount; i++)
            {
                var it = transform.Find("Button" + i);
                buttons[i] = it != null ? it.GetComponent<InteractTrigger>() : null;
                if (buttons[i] == null) { continue; }
                InitEvents(buttons[i]);
                // A C# for loop shares one variable across iterations, so without this copy every
                // listener would see i = 10.
                int idx = i;
                buttons[i].onInteract.AddListener((p) => OnButton(idx, p));
            }
            // If the model fails to build, the error is only logged: buttons keep their default
            // spots, and with model null the lamps and display are skipped.
            try
            {
                model = MachineModel.Build(transform, Kind);
                Plugin.Log.LogInfo(Kind.Name + " spawned.");
                // Each trigger goes to local z 0.56, centred on its model rectangle and never
                // smaller than 0.15 by 0.05.
                float z = 0.5f;
                for (int i = 0; i < ButtonCount; i++)
                {
                    if (buttons[i] == null) { continue; }
                    if (i >= Kind.ButtonOrder.Length) // this kind has fewer buttons
                    {
                        buttons[i].gameObject.SetActive(false);
                        buttons[i] = null;
                        continue;
                    }
                    Bounds b = model.ButtonRect(i, ButtonCount);
                    buttons[i].transform.localPosition = new Vector3(b.center.x, b.center.y, z + 0.06f);
                    buttons[i].GetComponent<BoxCollider>().size = new Vector3(Mathf.Max(0.15f, b.size.x), Mathf.Max(0.05f, b.size.y), 0.2f);
                }
                if (dispensePoint != null) { dispensePoint.localPosition = model.dispense; }
            }
            catch (Exception e) { Plugin.Log.LogError(Kind.Name + " model: " + e); }
            // A preset unlockable id is kept; the kind's id only fills one that is still below
            // zero.
            int unlockable = Kind.Id;
            if (unlockable >= 0)
            {
                if (placeable != null && placeable.unlockableID < 0) { placeable.unlockableID = unlockable; }
                if (parent != null && parent.unlockableID < 0) { parent.unlockableID = unlockable; }
            }
        }

        /// <summary>
        /// Runs on every instance, but only the server starts the one-time auto placement.
        /// </summary>
        void Start()
        {
            All.Add(this);
            BorrowVanillaBits();
            // Server places the machine once, later, when the ship has loaded its layout.
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                StartCoroutine(PlaceIfNew());
            }
        }

        void OnDestroy()
        {
            All.Remove(this);
        }

        /// <summary>
        /// Fallback order for the placement sound: the big-object move sound in the scene, then the
        /// loaded clip of that name, then any other placeable's sound. Failures are logged at debug
        /// level and leave the defaults.
        /// </summary>
        void BorrowVanillaBits()
        {
            try
            {
                // Hover icon: from any vanilla interact trigger we don't own (doors, terminal...).
                if (hoverIcon == null)
                {
                    foreach (var t in UnityEngine.Object.FindObjectsOfType<InteractTrigger>())
                    {
                        // Own buttons are skipped; any other trigger with an icon supplies it.
                        if (t != null && !buttons.Contains(t) && t.hoverIcon != null) { hoverIcon = t.hoverIcon; break; }
                    }
                }
                // Placement sound: prefer the vanilla sound for moving big ship objects,
                // then any other placeable's sound.
                if (placeSfx == null)
                {
                    foreach (var p in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>())
                    {
                        if (p != null && p != placeable && p.placeObjectSFX != null && p.placeObjectSFX.name == "MoveShipObjectBig") { placeSfx = p.placeObjectSFX; break; }
                    }
                }
                if (placeSfx == null)
                {
                    // Not in the scene: look it up among the loaded clips.
                    placeSfx = MachineSounds.Get("MoveShipObjectBig");
                }
                if (placeSfx == null)
                {
                    foreach (var p in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>())
                    {
                        if (p != null && p != placeable && p.placeObjectSFX != null) { placeSfx = p.placeObjectSFX; break; }
                    }
                }
                // Runs even when no icon was found, which then sets the buttons' icons to null.
                foreach (var b in buttons)
                {
                    if (b != null) { b.hoverIcon = hoverIcon; }
                }
                if (placeable != null) { placeable.placeObjectSFX = placeSfx; }
            }
            catch (Exception e) { Plugin.Log.LogDebug(Kind.Name + ": " + e.Message); }
        }

        // ---------------------------------------------------------------- status logic ----------

        static PlayerControllerB Me { get { return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null; } }

        /// <summary>
        /// A free drink left for this player wins over everything, whatever the button, stock,
        /// config or credits. After that: a missing or disabled drink gives SoldOut, sales turned
        /// off give NotSold, empty stock gives OutOfStock, and a price above the terminal's group
        /// credits gives NoMoney (price 30 with 25 credits). With me null the free check is
        /// skipped.
        /// </summary>
        internal Status StatusOf(int button, PlayerControllerB me)
        {
            if (me != null && Net.LeftToday(me) > 0) { return Status.Free; }
            var def = Net.DefAt(button);
            var item = Net.ItemAt(button);
            if (def == null || item == null || item.spawnPrefab == null || !def.enabled()) { return Status.SoldOut; }
            if (!SodaConfig.Instance.MachineSells.Value) { return Status.NotSold; }
            if (Net.StockLeft(button) <= 0) { return Status.OutOfStock; }
            var term = MachineNet.Term;
            if (term == null || term.groupCredits < Net.PriceOf(def)) { return Status.NoMoney; }
            return Status.Buy;
        }

        /// <summary>
        /// Every client, every frame, and only once a local player exists. An expired pick is reset
        /// first, so every later step sees selected = -1.
        /// </summary>
        void Update()
        {
            var me = Me;
            if (me == null) { return; }
            if (!Picked) { selected = -1; }
            Status st = Picked ? StatusOf(selected, me) : Status.SoldOut;
            UpdateLamps(st);
            UpdateDisplay(me, st);
            if (Time.time >= nextTips)
            {
                nextTips = Time.time + 0.2f; // hover tips refreshed a few times a second, not every frame
                UpdateTips(me);
            }
        }

        void UpdateLamps(Status st)
        {
            if (model == null || model.leds.Count == 0) { return; }
            // Four blink cycles a second, lit for 55% of each; at t = 1.1, 4.4 wraps to 0.4, which
            // is below 0.55, so the lamp is lit.
            bool blink = Mathf.Repeat(Time.time * 4f, 1f) < 0.55f;
            bool ok = st == Status.Free || st == Status.Buy;
            for (int i = 0; i < ButtonCount && i < model.leds.Count; i++)
            {
                Material want = model.ledOff;
                // A press flash overrides the pick blink on the same lamp until it ends.
                if (i == litButton && Time.time < litUntil) { want = litGreen ? model.ledOn : model.ledRed; }
                else if (i == selected && blink) { want = ok ? model.ledOn : model.ledRed; }
                if (want != null && lampShown[i] != want && model.leds[i] != null)
                {
                    model.leds[i].sharedMaterial = want;
                    lampShown[i] = want;
                }
            }
        }

        /// <summary>
        /// Priority is Busy, then an active pick, then idle. Pressing the button for a free drink
        /// shows RANDOM DRINK because the free drink is not the one on that button.
        /// </summary>
        void UpdateDisplay(PlayerControllerB me, Status st)
        {
            var display = model != null ? model.display : null;
            if (display == null) { return; }
            string text;
            bool bad = false;
            if (Busy) { text = "ENJOY!"; }
            else if (Picked)
            {
                var def = Net.DefAt(selected);
                string name = st == Status.Free ? "RANDOM DRINK" : (def != null ? def.itemName.ToUpperInvariant() : "");
                string price;
                switch (st)
                {
                    case Status.Free: price = "FREE"; break;
                    case Status.Buy: price = "$" + Net.PriceOf(def); break;
                    case Status.NoMoney: price = "$" + Net.PriceOf(def); bad = true; break;
                    case Status.NotSold: price = "TOMORROW"; bad = true; break;
                    // Covers both SoldOut and OutOfStock.
                    default: price = "SOLD OUT"; bad = true; break;
                }
                // Rich text: the name is drawn smaller on the first line and the price goes on the
                // second.
                text = "<size=45%>" + name + "</size>\n" + price;
            }
            else { text = Net.LeftToday(me) > 0 ? "FREE" : ""; }
            // The suffix makes the cache compare colour as well as text; the Substring below
            // strips those two characters, so "FREE#g" is shown as "FREE".
            text += bad ? "#r" : "#g"; // display tints with the content: green to pick/buy, red when there's nothing left
            if (text == shownText) { return; }
            shownText = text;
            display.color = bad ? DisplayRed : DisplayGreen;
            display.text = text.Substring(0, text.Length - 2);
        }

        /// <summary>
        /// Runs at most every 0.2 seconds or when forced. While busy every button is disabled with
        /// one tip. An unpicked button describes what a press would pick, so every one ends in [E];
        /// the picked one describes the second press, and outcomes that cannot happen drop the [E].
        /// </summary>
        void UpdateTips(PlayerControllerB me)
        {
            for (int i = 0; i < ButtonCount; i++)
            {
                var it = buttons[i];
                if (it == null) { continue; }
                if (Busy)
                {
                    it.interactable = false;
                    it.disabledHoverTip = "Dispensing...";
                    continue;
                }
                it.interactable = true;
                var def = Net.DefAt(i);
                string name = def != null ? def.itemName : "Drink";
                Status st = StatusOf(i, me);
                int price = def != null ? Net.PriceOf(def) : 0;
                int left = Net.StockLeft(i);
                // Stock is listed only below 100 and when the config allows it; 7 left gives ", 7
                // left".
                string stock = left < 100 && SodaConfig.Instance.MachineShowStock.Value ? string.Format(", {0} left", left) : "";
                if (i == selected)
                {
                    switch (st)
                    {
                        case Status.Free: it.hoverTip = "Get your free random drink : [E]"; break;
                        case Status.Buy: it.hoverTip = string.Format("Buy {0} (${1}{2}) : [E]", name, price, stock); break;
                        case Status.NoMoney: it.hoverTip = string.Format("{0} ${1}: not enough credits", name, price); break;
                        case Status.NotSold: it.hoverTip = "Free drink used: come back tomorrow"; break;
                        case Status.OutOfStock: it.hoverTip = name + " is sold out for today"; break;
                        default: it.hoverTip = name + " is turned off"; break;
                    }
                }
                else
                {
                    switch (st)
                    {
                        case Status.Free: it.hoverTip = "Free random drink : [E]"; break;
                        case Status.Buy:
                        case Status.NoMoney: it.hoverTip = string.Format("{0} (${1}{2}) : [E]", name, price, stock); break;
                        case Status.NotSold: it.hoverTip = name + " (come back tomorrow) : [E]"; break;
                        case Status.OutOfStock: it.hoverTip = name + " (sold out) : [E]"; break;
                        default: it.hoverTip = name + " (turned off) : [E]"; break;
                    }
                }
            }
        }

        // ---------------------------------------------------------------- input ----------

        void OnButton(int index, PlayerControllerB player)
        {
            // Acts only for the local player's own press, and only once the machine is spawned on
            // the network and not busy.
            if (player == null || player != Me) { return; }
            if (netObj == null || !netObj.IsSpawned) { return; }
            if (Busy) { return; }
            // A second press on the live pick acts on it. The pick is cleared before SendUse, so
            // the next press starts a new pick.
            if (index == selected && Picked)
            {
                Status st = StatusOf(index, player);
                if (st == Status.Free || st == Status.Buy)
                {
                    selected = -1;
                    Net.SendUse(this, player, index, st == Status.Free);
                }
                else
                {
                    // Impossible press: say why (red display + buzzer), keep the pick.
                    selectedUntil = Time.time + SelectTime;
                    Click(0.5f);
                    Deny();
                    var def = Net.DefAt(index);
                    string why;
                    switch (st)
                    {
                        case Status.OutOfStock: why = ((def != null ? def.itemName : null) ?? "That drink") + " is sold out for today. More tomorrow!"; break;
                        case Status.NotSold: why = "You had your free drink today. Come back tomorrow!"; break;
                        case Status.NoMoney: why = string.Format("Not enough credits: {0} costs ${1}.", def != null ? def.itemName : null, Net.PriceOf(def)); break;
                        default: why = ((def != null ? def.itemName : null) ?? "That drink") + " is turned off in the config."; break;
                    }
                    HUDManager.Instance?.DisplayTip(Kind.Name, why, true, false, "LC_Tip1");
                    nextTips = 0f; // update the display/tip right away (it switches to red as well)
                }
                return;
            }
            // A press on any other button, or after the pick has lapsed, makes a new pick and
            // restarts its eight-second timer.
            selected = index;
            selectedUntil = Time.time + SelectTime;
            nextTips = 0f;
            Click(0.6f);
        }

        /// <summary>
        /// 0 when there is no NetworkObject.
        /// </summary>
        internal ulong Id { get { return netObj != null ? netObj.NetworkObjectId : 0; } }

        /// <summary>
        /// PlayOneShot uses its source's pitch, so pitched sounds go through the motor source, and
        /// that pitch stays set on it.
        /// </summary>
        void Play(AudioClip clip, float volume, float pitch = 1f)
        {
            if (clip == null || audioSource == null) { return; }
            if (!Mathf.Approximately(pitch, 1f))
            {
                var s = Motor();
                s.pitch = pitch;
                s.PlayOneShot(clip, volume);
                return;
            }
            audioSource.PlayOneShot(clip, volume);
        }

        /// <summary>
        /// Copies the 3D settings and the mixer group of the main source so both sound alike.
        /// </summary>
        AudioSource Motor()
        {
            if (motor == null)
            {
                motor = gameObject.AddComponent<AudioSource>();
                SetupAudio(motor);
                if (audioSource != null) { motor.outputAudioMixerGroup = audioSource.outputAudioMixerGroup; }
            }
            return motor;
        }

        void Click(float volume) { Play(MachineSounds.Button(), volume); }
        void Deny() { Play(MachineSounds.Deny(), 0.7f); }

        /// <summary>
        /// Client feedback for a press. A dispense makes the machine busy for 3 s, flashes green
        /// for 1.6 s and runs Vend; a refusal clears busy, flashes red for 0.8 s and buzzes. The
        /// tips refresh at once in both cases.
        /// </summary>
        internal void PlayPress(int button, bool dispensing, bool paid)
        {
            busyUntil = dispensing ? Time.time + 3f : 0f;
            litButton = button;
            litGreen = dispensing;
            litUntil = Time.time + (dispensing ? 1.6f : 0.8f);
            nextTips = 0f;
            try
            {
                Click(0.9f);
                if (!dispensing) { Deny(); return; } // buzz; the lamp (above) and the display show red
                if (paid) { Play(MachineSounds.Get("PurchaseSFX"), 0.8f); }
                // The string form is what lets StopCoroutine find it, so a repeated press restarts
                // the animation instead of overlapping it.
                StopCoroutine("Vend");
                StartCoroutine("Vend");
            }
            catch (Exception e) { Plugin.Log.LogDebug(Kind.Name + " press: " + e.Message); }
        }

        /// <summary>Motor whirs, the can drops, the flap opens and closes again.</summary>
        IEnumerator Vend()
        {
            // Timeline: 0.1 s wait, 0.5 s of whir, the drop, 0.15 s, the flap opens over 0.15 s,
            // holds 1.05 s and closes over 0.3 s. That is about 2.25 s, inside the 3 s busy
            // window.
            yield return new WaitForSeconds(0.1f);
            var m = Motor();
            var motorClip = MachineSounds.Get("MicrowaveWhir");
            if (motorClip != null)
            {
                m.clip = motorClip;
                m.pitch = 1.35f;
                m.volume = 0.55f;
                // Starts into the clip, at 20% of its length but never past 0.4 s; a 1 s clip
                // starts at 0.2 s.
                m.time = Mathf.Min(0.4f, motorClip.length * 0.2f);
                m.Play();
            }
            yield return new WaitForSeconds(0.5f);
            Play(MachineSounds.Get("DropCan", "DropMetalObject3"), 0.9f); // the slot is hit only after the motor has turned
            yield return new WaitForSeconds(0.15f);
            if (m.isPlaying) { m.Stop(); }
            // Puts the motor source back to normal pitch after the whir.
            m.pitch = 1f;
            Play(MachineSounds.Get("MetalHatchOpen", "CupboardOpen"), 0.6f);
            yield return Swing(0f, FlapOpen, 0.15f);
            yield return new WaitForSeconds(1.05f);
            yield return Swing(FlapOpen, 0f, 0.3f);
            Play(MachineSounds.Get("ExtensionLadderLidOpen", "DoorClose", "CupboardOpen"), 0.6f, 1.1f);
        }

        /// <summary>
        /// Eases with SmoothStep; the final assignment lands exactly on the target because the loop
        /// exits before t reaches time. Without a flap it returns at once and the sequence just
        /// waits.
        /// </summary>
        IEnumerator Swing(float from, float to, float time)
        {
            Transform hinge = model != null ? model.flap : null;
            if (hinge == null) { yield break; }
            for (float t = 0f; t < time; t += Time.deltaTime)
            {
                float k = Mathf.SmoothStep(0f, 1f, t / time);
                hinge.localRotation = Quaternion.Euler(Mathf.Lerp(from, to, k), 0f, 0f);
                yield return null;
            }
            hinge.localRotation = Quaternion.Euler(to, 0f, 0f);
        }

        /// <summary>
        /// Busy for the same 3 s as a dispense.
        /// </summary>
        internal void SetBusy(bool value) { busyUntil = value ? Time.time + 3f : 0f; }

        // ---------------------------------------------------------------- server ----------

        internal void ServerDispense(Item item)
        {
            StartCoroutine(DispenseLater(item));
        }

        IEnumerator DispenseLater(Item item)
        {
            // busy while the press plays out, then the item comes out
            busyUntil = Time.time + 3f;
            yield return new WaitForSeconds(1f);
            try
            {
                var start = StartOfRound.Instance;
                // Without a tray marker it drops 1 m in front of the root and 0.4 m up.
                Vector3 where = dispensePoint != null ? dispensePoint.position : transform.position + transform.forward + Vector3.up * 0.4f;
                // Parented to the ship's elevator transform and flagged as in the ship, with no
                // scrap value and no fall time.
                GrabbableObject grab = UnityEngine.Object.Instantiate(item.spawnPrefab, where, Quaternion.identity, start.elevatorTransform).GetComponent<GrabbableObject>();
                grab.fallTime = 0f;
                grab.scrapValue = 0;
                grab.isInElevator = true;
                grab.isInShipRoom = true;
                // Spawn(false) means the item is not destroyed with the scene; its network id then
                // goes to the clients.
                grab.NetworkObject.Spawn(false);
                Net.SendDispensed(this, grab.NetworkObjectId);
            }
            catch (Exception e) { Plugin.Log.LogError(Kind.Name + ": couldn't dispense " + item?.itemName + ": " + e); }
            // Reached on both success and a caught failure, so the machine never stays busy past
            // this.
            busyUntil = 0f;
        }

        /// <summary>
        /// Waits two frames. It skips the move when the machine is in storage, or when an auto
        /// placement already happened and the unlockable was moved or has a saved position.
        /// Otherwise the placement RPC, called on the server, moves it for every client, and the
        /// auto placement is recorded.
        /// </summary>
        IEnumerator PlaceIfNew()
        {
            yield return null;
            yield return null; // let StartOfRound count its unlockables
            var start = StartOfRound.Instance;
            if (start == null || placeable == null || placeable.unlockableID < 0) { yield break; }
            UnlockableItem unlockable = start.unlockablesList.unlockables[placeable.unlockableID];
            if (unlockable.inStorage) { yield break; }
            if (Net.AutoPlacedBefore()) { if (unlockable.hasBeenMoved || unlockable.placedPosition != Vector3.zero) { yield break; } }
            Vector3 position;
            float angle;
            if (!MachinePlacement.TryFind(this, out position, out angle)) { Plugin.Log.LogInfo(Kind.Name + ": no free spot found, it stays where it spawned (press B to move it)."); yield break; }
            var rotation = new Vector3(0f, angle, 0f);
            var build = ShipBuildModeManager.Instance;
            if (build != null)
            {
                build.PlaceShipObjectClientRpc(position, rotation, netObj, -1);
            }
            Net.MarkAutoPlaced();
            Plugin.Log.LogInfo(string.Format("{0} placed at {1} (facing {2:0}).", Kind.Name, position, angle));
        }

        /// <summary>All colliders of the machine, inactive ones included.</summary>
        internal IEnumerable<Collider> OwnColliders { get { return GetComponentsInChildren<Collider>(true); } }
    }
}
