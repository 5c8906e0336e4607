/*
 * Builds the soda machine prefab's object tree at setup time, then at runtime wires its ten button
 * triggers, fits them over the model's display sections, and redraws lamps, display text and hover
 * tips every frame from a status worked out per button. A press goes through OnButton: the first
 * press selects a drink, and a second press on the same button within eight seconds either sends a
 * use request through MachineNet or tells the player why it was refused. PlayPress drives the
 * press feedback: sounds, lamp and flap animation. ServerDispense spawns the can after a delay.
 * Busy and Picked are deadlines compared against Time.time, so nothing has to reset them. Each
 * instance sits in the static All list from Start to OnDestroy, and on the server a new machine is
 * auto-placed by PlaceIfNew.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace DrinkableSoda
{
    /// <summary>
    /// The soda machine: a little cabinet that stands on the ship floor and sells
    /// this mod's drinks. Press a button to pick one, press it again to pay
    /// out the credits and get the can.
    /// While a player still has a free drink today, it costs nothing.
    /// </summary>
    public class SodaMachine : MonoBehaviour
    {
        // The machine's buttons, one on each display section.
        internal const int ButtonCount = 10;
        /// <summary>
        /// Indexed by button number; an entry stays null when no child named "Button{i}" exists, so
        /// every loop over it checks for null.
        /// </summary>
        readonly InteractTrigger[] buttons = new InteractTrigger[ButtonCount];
        /// <summary>
        /// Used by OnButton to ignore presses until the object is spawned, and by Id.
        /// </summary>
        NetworkObject netObj;
        PlaceableShipObject placeable;
        AutoParentToShip parent;
        AudioSource audioSource;
        /// <summary>
        /// Created on first use by Motor(), not in Awake.
        /// </summary>
        AudioSource motor;
        Transform dispensePoint;
        /// <summary>
        /// Stays null if MachineModel.Build throws; lamps, display and flap then skip their work.
        /// </summary>
        MachineModel model;

        // First press selects the drink, the second one buys it: the time
        // the selection stays valid (8 seconds).
        int selected = -1;
        /// <summary>
        /// Absolute Time.time deadlines read by Busy and Picked; for example, a press at 10 s sets
        /// selectedUntil to 18 s, and the selection lapses on its own after that.
        /// </summary>
        float busyUntil, selectedUntil;
        const float SelectTime = 8f;
        /// <summary>
        /// StatusOf decides the order in which these are checked; SoldOut also stands for a missing
        /// or disabled drink.
        /// </summary>
        internal enum Status { Free, Buy, NoMoney, NotSold, SoldOut, OutOfStock }
        /// <summary>
        /// Every live machine, added in Start and removed in OnDestroy.
        /// </summary>
        internal static readonly List<SodaMachine> All = new List<SodaMachine>();

        void Awake()
        {
            // These lookups rely on the names and components that BuildPrefab creates.
            netObj = GetComponent<NetworkObject>();
            parent = GetComponent<AutoParentToShip>();
            audioSource = GetComponent<AudioSource>();
            placeable = GetComponentInChildren<PlaceableShipObject>(true);
            dispensePoint = transform.Find("Dispense");

            for (int i = 0; i < ButtonCount; i++)
            {
                var t = transform.Find("Button" + i);
                buttons[i] = t != null ? t.GetComponent<InteractTrigger>() : null;
                if (buttons[i] != null)
                {
                    // Fills any null events first, so the AddListener call below has an event
                    // object to attach to.
                    InitEvents(buttons[i]);
                    // Copies the loop variable; a C# for loop shares one i across iterations, so
                    // capturing i directly would give every listener the final value, 10.
                    int index = i;
                    buttons[i].onInteract.AddListener((p) => OnButton(index, p));
                }
            }

            // A failed model build is logged, and the buttons keep their prefab placement and
            // collider size.
            try
            {
                model = MachineModel.Build(transform);
                Plugin.Log.LogInfo("Soda Machine spawned.");

                // The buttons sit in the middle of each section of the display.
                const float depth = 0.5f;
                for (int i = 0; i < ButtonCount; i++)
                {
                    if (buttons[i] != null)
                    {
                        Bounds b = model.ButtonRect(i, ButtonCount);
                        // Centres the trigger on its display section at local z 0.56; the collider
                        // is clamped to at least 0.15 by 0.05, so a section 0.1 wide still gets a
                        // 0.15-wide target.
                        buttons[i].transform.localPosition = new Vector3(b.center.x, b.center.y, depth + 0.06f);
                        buttons[i].GetComponent<BoxCollider>().size = new Vector3(
                            Mathf.Max(0.15f, b.size.x), Mathf.Max(0.05f, b.size.y), 0.2f);
                    }
                }
                if (dispensePoint != null)
                {
                    dispensePoint.localPosition = model.dispense;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Soda Machine model: " + e);
            }

            // If the unlock already has an id, the parent and the placeable
            // that don't have one yet get it.
            int id = MachineSetup.Id;
            // A negative id means the unlock isn't registered yet; only fields still at -1 are
            // filled, so ids that were already set are kept.
            if (id >= 0)
            {
                if (placeable != null && placeable.unlockableID < 0)
                    placeable.unlockableID = id;
                if (parent != null && parent.unlockableID < 0)
                    parent.unlockableID = id;
            }
        }

        /// <summary>
        /// Replaces every null event with an empty one, so listeners can be added to any of them.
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

        /// <summary>
        /// Creates the Placement, Shape, Body, Button0 to Button9 and Dispense children; Awake
        /// finds several of these by name, so renaming one here breaks that lookup.
        /// </summary>
        internal static void BuildPrefab(GameObject root)
        {
            Vector3 s = MachineModel.Size;

            root.AddComponent<AutoParentToShip>();
            SetupAudio(root.AddComponent<AudioSource>());
            root.AddComponent<SodaMachine>();

            // The part the moving-and-placing tool works on.
            GameObject placement = new GameObject("Placement");
            placement.transform.SetParent(root.transform, false);
            // Raising the centre by half the height puts the box's bottom at the root's origin;
            // for a height of 2 the centre sits at 1.
            placement.transform.localPosition = new Vector3(0, s.y / 2f, 0);
            // The numbers are fallbacks, used only when the named layer doesn't exist.
            placement.layer = Layer("PlaceableShipObjects", 26);
            placement.tag = "PlaceableObject";
            var col = placement.AddComponent<BoxCollider>();
            col.size = s;
            SetupAudio(placement.AddComponent<AudioSource>());

            var placeable = placement.AddComponent<PlaceableShipObject>();
            placeable.parentObject = root.GetComponent<AutoParentToShip>();
            placeable.placeObjectCollider = col;
            // Matches the half-height offset of the placement collider above.
            placeable.yOffset = s.y / 2f;
            placeable.AllowPlacementOnCounters = false;
            placeable.AllowPlacementOnWalls = false;
            // -1 until the unlock id is assigned in Awake.
            placeable.unlockableID = -1;

            // The temporary cube is created only to borrow Unity's built-in cube mesh, which
            // remains usable after the cube object is destroyed.
            GameObject primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var primitiveMesh = primitive.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(primitive);
            GameObject geometry = new GameObject("Shape");
            geometry.transform.SetParent(root.transform, false);
            geometry.transform.localPosition = new Vector3(0, s.y / 2f, 0);
            // The built-in cube is 1 unit on each side, so scaling it by s gives a box exactly the
            // machine's size.
            geometry.transform.localScale = s;
            geometry.AddComponent<MeshFilter>().sharedMesh = primitiveMesh;
            placeable.mainMesh = geometry.GetComponent<MeshFilter>();

            // The real solid, the same size as the visible shape.
            GameObject collider = new GameObject("Body");
            collider.transform.SetParent(root.transform, false);
            collider.transform.localPosition = new Vector3(0, s.y / 2f, 0);
            // Solid, non-trigger collider on the Room layer, or on layer 8 if that name is
            // unknown.
            collider.layer = Layer("Room", 8);
            collider.AddComponent<BoxCollider>().size = s;

            // One button per display section. They get their final places
            // in Awake, once the model is built.
            for (int i = 0; i < ButtonCount; i++)
            {
                // These names must match the "Button" + i lookup in Awake.
                var go = new GameObject("Button" + i);
                go.transform.SetParent(root.transform, false);
                go.layer = Layer("InteractableObject", 9);
                go.tag = "InteractTrigger";

                var c = go.AddComponent<BoxCollider>();
                c.isTrigger = true;
                // Starting size only; Awake resizes it from the model.
                c.size = new Vector3(0.26f, 0.1f, 0.2f);

                var it = go.AddComponent<InteractTrigger>();
                it.hoverTip = "Pick : [E]";
                it.disabledHoverTip = "";
                it.interactable = true;
                it.oneHandedItemAllowed = true;
                it.twoHandedItemAllowed = true;
                it.holdInteraction = false;
                it.interactCooldown = true;
                // Ignores repeat presses for 0.3 s.
                it.cooldownTime = 0.3f;
                it.disableTriggerMesh = false;
                InitEvents(it);
            }

            // Awake moves this to model.dispense; if it is missing, DispenseLater uses a fallback
            // spot.
            var dispense = new GameObject("Dispense");
            dispense.transform.SetParent(root.transform, false);
        }

        /// <summary>
        /// LayerMask.NameToLayer returns -1 for an unknown name, in which case the given number is
        /// used.
        /// </summary>
        static int Layer(string name, int fallback)
        {
            int l = LayerMask.NameToLayer(name);
            return l < 0 ? fallback : l;
        }

        /// <summary>
        /// Fully 3D sound that fades linearly from full volume at 2 units to silence at 18 units.
        /// </summary>
        static void SetupAudio(AudioSource a)
        {
            a.playOnAwake = false;
            a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = 2f;
            a.maxDistance = 18f;
        }

        void Start()
        {
            // An instance that is destroyed before Start never enters All, and removing it in
            // OnDestroy then does nothing.
            All.Add(this);
            BorrowVanillaBits();

            // Only the server places the machine.
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                StartCoroutine(PlaceIfNew());
        }

        void OnDestroy()
        {
            All.Remove(this);
        }

        /// <summary>
        /// Shared by all machines; once one instance finds them, later instances skip the scene
        /// search.
        /// </summary>
        static Sprite hoverIcon;
        static AudioClip placeSfx;

        /// <summary>
        /// Harmless extras: a real hand icon and the placing clunk, taken from
        /// the scene so they match the rest of the game.
        /// </summary>
        void BorrowVanillaBits()
        {
            try
            {
                if (hoverIcon == null)
                {
                    // Takes the first hover icon set on any trigger in the scene that isn't one of
                    // this machine's buttons.
                    foreach (var button in Object.FindObjectsOfType<InteractTrigger>())
                    {
                        if (button == null) continue;
                        // Not our own buttons (they may be found earlier).
                        if (buttons.Contains(button)) continue;
                        if (button.hoverIcon != null) { hoverIcon = button.hoverIcon; break; }
                    }
                }
                if (placeSfx == null)
                {
                    foreach (var po in Object.FindObjectsOfType<PlaceableShipObject>())
                    {
                        if (po == null || po == placeable) continue;
                        // Prefers the clip named MoveShipObjectBig, then MachineSounds' clip of
                        // that name, then any other placeable's clip.
                        if (po.placeObjectSFX != null && po.placeObjectSFX.name == "MoveShipObjectBig")
                        {
                            placeSfx = po.placeObjectSFX;
                            break;
                        }
                    }
                }
                if (placeSfx == null) placeSfx = MachineSounds.Get("MoveShipObjectBig");
                if (placeSfx == null)
                {
                    foreach (var po in Object.FindObjectsOfType<PlaceableShipObject>())
                    {
                        if (po == null || po == placeable) continue;
                        if (po.placeObjectSFX != null) { placeSfx = po.placeObjectSFX; break; }
                    }
                }

                // Assigned even when nothing was found, in which case the buttons get a null icon.
                foreach (var b in buttons)
                    if (b != null) b.hoverIcon = hoverIcon;
                if (placeable != null) placeable.placeObjectSFX = placeSfx;
            }
            catch (System.Exception e)
            {
                // Logged only at debug level, because the machine works without these extras.
                Plugin.Log.LogDebug("Soda Machine: " + e.Message);
            }
        }

        /// <summary>
        /// Null before the network manager or the local player exists; Update and OnButton both use
        /// it.
        /// </summary>
        static PlayerControllerB Me => GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// What the next press on button <paramref name="button"/> does for this player.
        /// </summary>
        internal static Status StatusOf(int button, PlayerControllerB me)
        {
            // The free drink is checked first, so a player with one left sees Free even on a
            // button whose drink is disabled, out of stock or unaffordable.
            if (me != null && MachineNet.LeftToday(me) > 0)
                return Status.Free;
            var def = MachineNet.DefAt(button);
            var it = MachineNet.ItemAt(button);
            // A drink counts as SoldOut when its definition, item or prefab is missing, or when
            // its enabled() returns false.
            if (def == null || it == null || it.spawnPrefab == null || !def.enabled())
                return Status.SoldOut;
            if (!SodaConfig.Instance.MachineSells.Value)
                return Status.NotSold;
            // Stock is checked before credits, so an empty slot shows OutOfStock even to a player
            // who could pay.
            if (MachineNet.StockLeft(button) <= 0)
                return Status.OutOfStock;
            var t = MachineNet.Term;
            // With no terminal, or with credits below the price, the result is NoMoney; for
            // example, a price of 30 against 25 credits.
            if (t == null || t.groupCredits < MachineNet.PriceOf(def))
                return Status.NoMoney;
            return Status.Buy;
        }

        void Update()
        {
            PlayerControllerB me = Me;
            // Nothing is drawn until there is a local player.
            if (me == null) return;
            // Clears a selection whose 8-second window has run out.
            if (!Picked) selected = -1;

            // When nothing is picked, the status passed on isn't used to choose a lamp colour or
            // the display text.
            Status st = Picked ? StatusOf(selected, me) : Status.SoldOut;
            UpdateLamps(st);
            UpdateDisplay(me, st);
            // Tips refresh at most five times a second; setting nextTips to 0 forces a refresh on
            // the next frame.
            if (Time.time >= nextTips)
            {
                nextTips = Time.time + 0.2f;
                UpdateTips(me);
            }
        }

        int litButton = -1;
        /// <summary>
        /// Caches each lamp's current material so sharedMaterial is changed only when the colour
        /// actually changes.
        /// </summary>
        readonly Material[] lampShown = new Material[ButtonCount];

        /// <summary>
        /// The little lamps of the display sections: off, lit for a moment
        /// after a press (green: the drink is dropping, red: refused), and flashing
        /// while a drink is chosen (green: you can pay, red: you can't).
        /// One lamp for each of the machine's 10 buttons.
        /// </summary>
        void UpdateLamps(Status st)
        {
            // Blinks four times a second and is on for 55% of each cycle, so the lamp is lit about
            // 0.14 s of every 0.25 s.
            if (model == null || model.leds.Count == 0) return;
            bool blink = Mathf.Repeat(Time.time * 4f, 1f) < 0.55f;
            bool ready = st == Status.Free || st == Status.Buy;
            for (int i = 0; i < ButtonCount && i < model.leds.Count; i++)
            {
                Material want = model.ledOff;
                // The brief light after a press takes priority over the blinking of the selected
                // lamp.
                if (i == litButton && Time.time < litUntil)
                    want = litGreen ? model.ledOn : model.ledRed;
                else if (i == selected && blink)
                    want = ready ? model.ledOn : model.ledRed;
                if (want != null && lampShown[i] != want && model.leds[i] != null)
                {
                    model.leds[i].sharedMaterial = want;
                    lampShown[i] = want;
                }
            }
        }

        /// <summary>
        /// Green text for the normal states, red for the bad ones: not enough
        /// credits, not sold until tomorrow, sold out or off.
        /// </summary>
        void UpdateDisplay(PlayerControllerB me, Status st)
        {
            // Without a model or a display, nothing is drawn.
            var display = model != null ? model.display : null;
            if (display == null) return;

            string text;
            bool bad = false;
            // While busy, "ENJOY!" replaces every other message.
            if (Busy)
            {
                text = "ENJOY!";
            }
            else if (Picked)
            {
                var def = MachineNet.DefAt(selected);
                // A free press gives a random drink, so the selected drink's name is hidden.
                string name = st == Status.Free ? "RANDOM DRINK"
                    : def != null ? def.itemName.ToUpperInvariant() : "";
                string price;
                switch (st)
                {
                    case Status.Free: price = "FREE"; break;
                    case Status.Buy: price = "$" + MachineNet.PriceOf(def); break;
                    case Status.NoMoney: price = "$" + MachineNet.PriceOf(def); bad = true; break;
                    case Status.NotSold: price = "TOMORROW"; bad = true; break;
                    // Covers both SoldOut and OutOfStock.
                    default: price = "SOLD OUT"; bad = true; break;
                }
                // The drink name is shrunk to 45% with a rich-text size tag, with the price on the
                // second line.
                text = "<size=45%>" + name + "</size>\n" + price;
            }
            else
            {
                // With nothing selected, the display shows FREE only while the player still has a
                // free drink today.
                text = MachineNet.LeftToday(me) > 0 ? "FREE" : "";
            }
            // The colour mark becomes part of the cached text, so a change from green to red with
            // the same words still redraws; for example, "$30#g" becomes "$30#r". The
            // two-character mark is cut off again before display.
            text += bad ? "#r" : "#g";
            if (text == shownText) return;

            shownText = text;
            display.color = bad ? DisplayRed : DisplayGreen;
            display.text = text.Substring(0, text.Length - 2);
        }

        /// <summary>
        /// The hover tips of every button.
        /// </summary>
        void UpdateTips(PlayerControllerB me)
        {
            for (int i = 0; i < ButtonCount; i++)
            {
                var t = buttons[i];
                if (t == null) continue;

                // While dispensing, every button is made non-interactable, and the disabled tip is
                // shown.
                if (Busy)
                {
                    t.interactable = false;
                    t.disabledHoverTip = "Dispensing...";
                    continue;
                }
                t.interactable = true;

                var def = MachineNet.DefAt(i);
                string name = def != null ? def.itemName : "Soda";
                Status st = StatusOf(i, me);
                int price = def != null ? MachineNet.PriceOf(def) : 0;
                int stock = MachineNet.StockLeft(i);
                // The remaining count is shown only below 100, and only when the config option is
                // on.
                string stockNote = stock < 100 && SodaConfig.Instance.MachineShowStock.Value
                    ? string.Format(", {0} left", stock) : "";

                // The selected button's tip describes what the second press will do; the other
                // buttons show their price.
                if (i == selected)
                {
                    switch (st)
                    {
                        case Status.Free: t.hoverTip = "Get your free random drink : [E]"; break;
                        case Status.Buy: t.hoverTip = string.Format("Buy {0} (${1}{2}) : [E]", name, price, stockNote); break;
                        case Status.NoMoney: t.hoverTip = string.Format("{0} ${1}: not enough credits", name, price); break;
                        case Status.NotSold: t.hoverTip = "Free drink used: come back tomorrow"; break;
                        case Status.OutOfStock: t.hoverTip = name + " is sold out for today"; break;
                        default: t.hoverTip = name + " is turned off"; break;
                    }
                }
                else
                {
                    switch (st)
                    {
                        case Status.Free: t.hoverTip = "Free random drink : [E]"; break;
                        case Status.Buy:
                        // NoMoney still offers [E] on buttons that aren't selected, because a
                        // press there only selects the drink.
                        case Status.NoMoney: t.hoverTip = string.Format("{0} (${1}{2}) : [E]", name, price, stockNote); break;
                        case Status.NotSold: t.hoverTip = name + " (come back tomorrow) : [E]"; break;
                        case Status.OutOfStock: t.hoverTip = name + " (sold out) : [E]"; break;
                        default: t.hoverTip = name + " (turned off) : [E]"; break;
                    }
                }
            }
        }

        void OnButton(int index, PlayerControllerB player)
        {
            // Reacts only to the local player's own presses, and only once the network object is
            // spawned and the machine isn't dispensing.
            if (player == null || player != Me) return;
            if (netObj == null || !netObj.IsSpawned) return;
            if (Busy) return;

            // The status is worked out again at the moment of the second press, so credits or
            // stock that changed during the 8 seconds are taken into account.
            if (index == selected && Picked)
            {
                Status st = StatusOf(index, player);
                if (st == Status.Free || st == Status.Buy)
                {
                    // The selection is cleared before sending, so a further press starts a new
                    // selection.
                    selected = -1;
                    MachineNet.SendUse(this, player, index, st == Status.Free);
                }
                else
                {
                    // Can't buy: keep the selection, show why.
                    selectedUntil = Time.time + SelectTime;
                    Click(0.5f);
                    Deny();
                    var def = MachineNet.DefAt(index);
                    string why;
                    switch (st)
                    {
                        case Status.OutOfStock:
                            why = (def?.itemName ?? "That drink") + " is sold out for today. More tomorrow!";
                            break;
                        case Status.NotSold:
                            why = "You had your free drink today. Come back tomorrow!";
                            break;
                        case Status.NoMoney:
                            why = string.Format("Not enough credits: {0} costs ${1}.", def != null ? def.itemName : null, MachineNet.PriceOf(def));
                            break;
                        default:
                            why = (def?.itemName ?? "That drink") + " is turned off in the config.";
                            break;
                    }
                    
                    HUDManager.Instance?.DisplayTip("Soda Machine", why, true, false, "LC_Tip1");
                    // Forces the tips to refresh on the next frame.
                    nextTips = 0f;
                }
            }
            else
            {
                // First press: pick the drink (tips will show "Buy ... [E]").
                selected = index;
                selectedUntil = Time.time + SelectTime;
                nextTips = 0f;
                Click(0.6f);
            }
        }

        /// <summary>
        /// Returns 0 when there is no NetworkObject.
        /// </summary>
        internal ulong Id => netObj != null ? netObj.NetworkObjectId : 0;

        // Sounds at normal pitch play on the main source; pitched ones go
        // through the motor source.
        void Play(AudioClip clip, float volume, float pitch = 1f)
        {
            if (clip == null || audioSource == null) return;
            // Pitched sounds leave their pitch on the motor source; Vend resets it to 1 once the
            // drop is done.
            if (Mathf.Approximately(pitch, 1f))
                audioSource.PlayOneShot(clip, volume);
            else
            {
                var m = Motor();
                m.pitch = pitch;
                m.PlayOneShot(clip, volume);
            }
        }

        /// <summary>
        /// A second source just for the vend noise, so the button's clanky
        /// thunk doesn't steal the microwave's spin and cut it off.
        /// </summary>
        AudioSource Motor()
        {
            // The new source gets the same 3D settings and the main source's mixer group.
            if (motor == null)
            {
                motor = gameObject.AddComponent<AudioSource>();
                SetupAudio(motor);
                if (audioSource != null)
                    motor.outputAudioMixerGroup = audioSource.outputAudioMixerGroup;
            }
            return motor;
        }

        void Click(float volume)
        {
            Play(MachineSounds.Button(), volume);
        }
        void Deny()
        {
            Play(MachineSounds.Deny(), 0.7f);
        }

        // How long the last pressed button stays lit, and whether it is
        // lit green (dispensing) or red.
        float litUntil;
        bool litGreen;

        internal void PlayPress(int button, bool dispensing, bool paid)
        {
            // A refused press sets busyUntil to 0, which clears any busy window; a dispensing
            // press blocks the machine for 3 s.
            busyUntil = dispensing ? Time.time + 3f : 0f;
            litButton = button;
            litGreen = dispensing;
            // The lamp stays green for 1.6 s while dispensing, or red for 0.8 s when refused.
            litUntil = Time.time + (dispensing ? 1.6f : 0.8f);
            nextTips = 0f;
            try
            {
                Click(0.9f);

                if (!dispensing)
                {
                    Deny();
                    return;
                }
                if (paid)
                    Play(MachineSounds.Get("PurchaseSFX"), 0.8f);
                // Stops any running Vend before starting a new one, so two flap animations never
                // overlap; stopping by name works only because Vend is started by name as well.
                StopCoroutine("Vend");
                StartCoroutine("Vend");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogDebug("Soda Machine press: " + e.Message);
            }
        }

        /// <summary>
        /// The sequence: a 0.1 s wait, a motor whir, the drop sound 0.5 s later, the motor stopping
        /// 0.15 s after that, then the flap opening over 0.15 s, staying open 1.05 s and closing
        /// over 0.30 s. That comes to about 2.25 s, inside the 3 s busy window.
        /// </summary>
        IEnumerator Vend()
        {
            yield return new WaitForSeconds(0.1f);

            // The motor running up, a bit on the high side.
            var m = Motor();
            AudioClip whir = MachineSounds.Get("MicrowaveWhir");
            if (whir != null)
            {
                m.clip = whir;
                m.pitch = 1.35f;
                m.volume = 0.55f;
                // Starts into the clip at 20% of its length, but no later than 0.4 s; a 1 s clip
                // starts at 0.2 s.
                m.time = Mathf.Min(0.4f, whir.length * 0.2f);
                m.Play();
            }

            yield return new WaitForSeconds(0.5f);
            Play(MachineSounds.Get("DropCan", "DropMetalObject3"), 0.9f);
            yield return new WaitForSeconds(0.15f);
            if (m.isPlaying) m.Stop();
            m.pitch = 1f;

            // The flap swings open, then goes back shut.
            Play(MachineSounds.Get("MetalHatchOpen", "CupboardOpen"), 0.6f);
            yield return Swing(0f, FlapOpen, 0.15f);
            yield return new WaitForSeconds(1.05f);
            yield return Swing(FlapOpen, 0f, 0.30f);
            // A pitch of 1.1 sends this sound through the motor source.
            Play(MachineSounds.Get("ExtensionLadderLidOpen", "DoorClose", "CupboardOpen"), 0.6f, 1.1f);
        }

        /// <summary>
        /// Degrees of rotation about the flap's local x axis.
        /// </summary>
        const float FlapOpen = 70f;

        IEnumerator Swing(float from, float to, float time)
        {
            var hinge = model != null ? model.flap : null;
            if (hinge == null) yield break;
            // Eases the angle with SmoothStep; the assignment after the loop lands on the exact
            // end angle, which the loop stops short of, and also covers a time of zero or less.
            for (float t = 0f; t < time; t += Time.deltaTime)
            {
                float a = Mathf.SmoothStep(0f, 1f, t / time);
                hinge.localRotation = Quaternion.Euler(Mathf.Lerp(from, to, a), 0f, 0f);
                yield return null;
            }
            hinge.localRotation = Quaternion.Euler(to, 0f, 0f);
        }

        /// <summary>
        /// Uses the same 3-second window as a dispensing press.
        /// </summary>
        internal void SetBusy(bool value) => busyUntil = value ? Time.time + 3f : 0f;

        internal void ServerDispense(Item item)
        {
            // The spawn uses NetworkObject.Spawn, which Netcode allows only on the server.
            StartCoroutine(DispenseLater(item));
        }

        IEnumerator DispenseLater(Item item)
        {
            // Waits 1 s before spawning the can.
            busyUntil = Time.time + 3f;
            yield return new WaitForSeconds(1f);
            try
            {
                var start = StartOfRound.Instance;
                // Without a Dispense point, the can appears 1 unit in front of the machine and 0.4
                // units up.
                Vector3 pos = dispensePoint != null
                    ? dispensePoint.position
                    : transform.position + transform.forward + Vector3.up * 0.4f;
                // Parented to the ship's elevator transform and flagged as in the ship, with no
                // fall time and a scrap value of 0.
                var grab = Object.Instantiate(item.spawnPrefab, pos, Quaternion.identity, start.elevatorTransform)
                    .GetComponent<GrabbableObject>();
                // No fall, no scrap value.
                grab.fallTime = 0f;
                grab.scrapValue = 0;
                grab.isInElevator = true;
                grab.isInShipRoom = true;
                grab.NetworkObject.Spawn();
                MachineNet.SendDispensed(this, grab.NetworkObjectId);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Soda Machine: couldn't dispense " + item?.itemName + ": " + e);
            }
            // Runs after either a spawn or a logged failure, so the machine frees up without
            // waiting out the rest of the 3 s.
            busyUntil = 0f;
        }

        IEnumerator PlaceIfNew()
        {
            // Wait two frames first.
            yield return null;
            // Waits two frames before reading the unlock data.
            yield return null;
            var start = StartOfRound.Instance;
            // Gives up when there is no round, no placeable, or no unlock id yet.
            if (start == null || placeable == null || placeable.unlockableID < 0) yield break;
            var info = start.unlockablesList.unlockables[placeable.unlockableID];
            if (info.inStorage) yield break;                       // storage wins
            if (MachineNet.AutoPlacedBefore())
            {
                // not the first time: leave it wherever it ended up (or was put)
                if (info.hasBeenMoved || info.placedPosition != Vector3.zero) yield break;
            }

            if (MachinePlacement.TryFind(this, out var pos, out var facing))
            {
                var euler = new Vector3(0f, facing, 0f);
                var build = ShipBuildModeManager.Instance;
                if (build != null)
                    build.PlaceShipObjectClientRpc(pos, euler, netObj, -1);

                // Recorded only after a spot was found, so a failed search is retried the next
                // time.
                MachineNet.MarkAutoPlaced();
                Plugin.Log.LogInfo($"Soda Machine placed at {pos} (facing {facing:0}).");
            }
            else
            {
                Plugin.Log.LogInfo("Soda Machine: no free spot found, it stays where it spawned (press B to move it).");
            }
        }

        /// <summary>
        /// Includes the colliders of inactive children.
        /// </summary>
        internal IEnumerable<Collider> OwnColliders => GetComponentsInChildren<Collider>(true);

        bool Busy => Time.time < busyUntil;
        /// <summary>
        /// A selection counts only while its index is valid and its deadline hasn't passed.
        /// </summary>
        bool Picked => selected >= 0 && Time.time < selectedUntil;

        // ---- the display ------------------------------------------------------

        /// <summary>
        /// The text last put on the display, with its colour mark.
        /// </summary>
        string shownText = null;
        /// <summary>
        /// Time.time of the next tip refresh.
        /// </summary>
        float nextTips;

        static readonly Color DisplayGreen = new Color(0.49f, 1f, 0.54f);
        static readonly Color DisplayRed = new Color(1f, 0.33f, 0.28f);
    }
}
