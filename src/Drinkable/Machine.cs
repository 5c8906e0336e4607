/*
 * Defines the two drink machines, builds each machine's cabinet from primitive cubes and quads
 * with cached materials, and registers both as ship unlockables through LethalLib. Init registers
 * each MachineKind, which creates its network prefab, has VendingMachine.BuildPrefab fill it, and
 * stores the resulting Unlockable and Prefab on the static kind. Harmony patches on StartOfRound
 * then copy the resolved unlockable index into the prefab's components before Start, register the
 * network handler after Start, and call NewDay when the ship is ready to land or is reset. Each
 * time the terminal opens, the store entry is synced to the current config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LethalLib.Modules;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Drinkable {
    // Each in-ship drink machine: its unlockable, its prefab, its stock and its button order.
    internal sealed class MachineKind {
        internal readonly int Index; // 1 Soda, 2 the second machine
        internal readonly string Name;
        internal readonly string PrefabName;
        /// <summary>
        /// Suffix added to the texture names "Sign" and "Poster": the Soda Machine uses "" and the
        /// Drink Machine uses "2", so the Drink Machine loads "Sign2" and "Poster2".
        /// </summary>
        internal readonly string Tex;
        internal readonly string Keys;
        internal readonly string Info; // the store's description text
        /// <summary>
        /// Parsed from hex in the constructor, falling back to gray; it colours the stripe across
        /// the cabinet front.
        /// </summary>
        internal readonly Color Stripe;
        /// <summary>
        /// Ten drinks per machine, the same count as the cabinet's Buttons constant.
        /// </summary>
        internal readonly DrinkId[] ButtonOrder;
        /// <summary>
        /// Both delegates read the config on every access, so a changed config value applies at its
        /// next use and not only at startup.
        /// </summary>
        private readonly Func<bool> sold;
        private readonly Func<int> price;
        internal UnlockableItem Unlockable;
        internal GameObject Prefab;
        /// <summary>
        /// Holds the store's buy noun while it is taken off the list, so it can be put back later;
        /// it stays null while the noun is listed.
        /// </summary>
        internal CompatibleNoun HiddenNoun;
        /// <summary>
        /// Created in the constructor with a back-reference to this kind.
        /// </summary>
        internal readonly MachineNet Net;

        private MachineKind(int index, string name, string prefab, string tex, string keys, string info, string stripe
            , DrinkId[] order, Func<bool> sold, Func<int> price) {
            Index = index;
            Name = name;
            PrefabName = prefab;
            Tex = tex;
            Keys = keys;
            Info = info;
            Stripe = ColorUtility.TryParseHtmlString(stripe, out var c) ? c : Color.gray;
            ButtonOrder = order;
            this.sold = sold;
            this.price = price;
            Net = new MachineNet(this);
        }
        internal bool Sold => sold();
        /// <summary>
        /// Never below 1: a configured price of 0 or -5 gives 1.
        /// </summary>
        internal int Price => Mathf.Max(1, price());
        /// <summary>
        /// The unlockable's position in the live unlockables list. It is -1 before registration,
        /// before StartOfRound exists, or when the list doesn't contain it.
        /// </summary>
        internal int Id {
            get {
                var round = StartOfRound.Instance;
                return Unlockable == null || round == null || round.unlockablesList == null
                    ? -1 : round.unlockablesList.unlockables.IndexOf(Unlockable);
            }
        }
        /// <summary>
        /// Any index other than 2 gives Soda, so 0 or 3 also map to the Soda Machine.
        /// </summary>
        internal static MachineKind Of(int index) => index == Drink.Index ? Drink : Soda;

        /// <summary>
        /// Static fields initialise in the order they are written, so Soda and Drink must stay
        /// above All, or All would hold nulls.
        /// </summary>
        internal static readonly MachineKind Soda = new MachineKind(1, "Soda Machine", "SodaMachine", ""
            , Plugin.GUID + ".Machine"
            , "A Company-approved soda machine for your ship.\n\n"
              + "Every crew member can get one free drink from it each day. Which drink you get is random: the pricier the drink, the rarer it is.\n\n"
            , "#b5432b"
            , new[] { DrinkId.RedSoda, DrinkId.Web, DrinkId.Alt, DrinkId.Jim, DrinkId.Sakura, DrinkId.Vanilla
                , DrinkId.Cheese, DrinkId.Morv, DrinkId.Harvest, DrinkId.Generic }
            , () => SodaConfig.Instance.MachineSold.Value, () => SodaConfig.Instance.MachinePrice.Value);
        internal static readonly MachineKind Drink = new MachineKind(2, "Drink Machine", "DrinkMachine", "2"
            , "Quillon.Drinkable.DrinkMachine"
            , "Company After Hours: a second machine for your ship, with the drinks the Soda "
              + "Machine doesn't have (Hush Soda, Craft Beer, Belch Cola, Rocket Fizz, Lucky "
              + "Lemonade, Hunch Soda, Buddy Spritz, Focus Fizz, Party Pop, Ghost Pepper Pop).\n\n"
              + "Every crew member can get one free drink from it each day, on top of the Soda Machine's. Which drink you get is random: the pricier the drink, the rarer it is.\n\n"
            , "#2f6db8"
            , new[] { DrinkId.Hush, DrinkId.Beer, DrinkId.Belch, DrinkId.Rocket, DrinkId.Lucky, DrinkId.Hunch
                , DrinkId.Buddy, DrinkId.Focus, DrinkId.Party, DrinkId.Pepper }
            , () => SodaConfig.Instance.DrinkMachineSold.Value
            , () => SodaConfig.Instance.DrinkMachinePrice.Value);

        internal static readonly MachineKind[] All = { Soda, Drink };
    }

    // The cabinet built for a machine's prefab.
    // +X right, +Y up, +Z forward.
    internal class MachineModel {
        /// <summary>
        /// Cabinet size in Unity units; BuildOwn places every part in the prefab root's local space
        /// from these.
        /// </summary>
        internal const float Width = 1.25f;
        internal const float Height = 2.75f;
        internal const float Depth = 1f;

        /// <summary>
        /// One renderer per lamp in button order, with index 0 as the top lamp; each starts with
        /// ledOff.
        /// </summary>
        internal readonly List<Renderer> leds = new List<Renderer>();
        internal readonly List<Bounds> buttonRects = new List<Bounds>(); // per button
        /// <summary>
        /// Bounds of the whole panel face, display area included; ButtonRect uses it as a fallback.
        /// </summary>
        internal Bounds buttons; // all ten
        /// <summary>
        /// Local point 0.42 beyond the cabinet front, at z = 0.5 + 0.42 = 0.92.
        /// </summary>
        internal Vector3 dispense;
        /// <summary>
        /// The hinge sits at the flap's bottom edge, so rotating this transform swings the flap
        /// about that edge.
        /// </summary>
        internal Transform flap;
        internal Material ledOn, ledOff, ledRed;
        internal TextMeshPro display; // the panel's screen

        // The panel texture's button rows and display, in its uv (y from the bottom)
        const float PanelFirst = 0.845f;
        const float PanelStep = 0.083f;
        const float PanelBtn = 0.072f;
        /// <summary>
        /// Horizontal u of the lamp column on the panel texture.
        /// </summary>
        const float PanelLampU = 0.8515625f;
        /// <summary>
        /// The display band runs from v 0.905 to 0.975, above the top button row.
        /// </summary>
        const float PanelDisplay0 = 0.905f;
        const float PanelDisplay1 = 0.975f;
        const int Buttons = 10;

        /// <summary>
        /// Colour materials keyed by kind letter, colour text and smoothness, shared by both
        /// machines, so parts with the same colour reuse one material.
        /// </summary>
        static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
        /// <summary>
        /// Texture materials keyed by texture name plus "_glow" for the unlit variant.
        /// </summary>
        static readonly Dictionary<string, Material> texMats = new Dictionary<string, Material>();

        internal static Vector3 Size => new Vector3(Width, Height, Depth);

        /// <summary>
        /// Returns the built rect when there is one. Otherwise it splits the panel into n equal
        /// rows counted from the top: with a height of 1.43 and n = 10 each row is 0.143 tall, and
        /// row 0 is centred 0.0715 below the top. n of 0 or less counts as 1.
        /// </summary>
        internal Bounds ButtonRect(int i, int n) {
            if (i < buttonRects.Count) return buttonRects[i];
            float row = buttons.size.y / Mathf.Max(1, n);
            return new Bounds(new Vector3(buttons.center.x, buttons.max.y - (i + 0.5f) * row, buttons.center.z)
                , new Vector3(buttons.size.x + 0.04f, row, buttons.size.z));
        }

        static Material Lit(Color c, float smooth = 0.35f) {
            var key = "L" + c + smooth;
            // A destroyed Unity material compares equal to null, so a stale cache entry is rebuilt
            // instead of returned.
            if (mats.TryGetValue(key, out var m) && m != null) return m;
            // Copies the base material and sets its textures to white so only the colour shows.
            // The colour is set under both the HDRP and built-in property names, so either shader
            // picks it up.
            var baseMat = CustomDrinks.BaseMaterial;
            if (baseMat != null) {
                m = new Material(baseMat);
                m.name = "Machine_" + key;
                if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", Texture2D.whiteTexture);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", Texture2D.whiteTexture);
            } else {
                var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
                m = new Material(shader);
                m.name = "Machine_" + key;
            }
            m.SetColor("_BaseColor", c);
            m.SetColor("_Color", c);
            m.SetFloat("_Smoothness", smooth);
            m.SetFloat("_Metallic", 0f);
            mats[key] = m;
            return m;
        }

        /// <summary>
        /// Unlit material for the lamps, so they show their colour whatever the lighting; without
        /// HDRP/Unlit it falls back to a lit material of the same colour.
        /// </summary>
        static Material Glow(Color c) {
            var key = "G" + c;
            if (mats.TryGetValue(key, out var m) && m != null) return m;
            var shader = Shader.Find("HDRP/Unlit");
            if (shader == null) return Lit(c);
            m = new Material(shader);
            m.name = "Machine_" + key;
            m.SetColor("_UnlitColor", c);
            m.SetColor("_Color", c);
            mats[key] = m;
            return m;
        }

        internal static MachineModel Build(Transform root, MachineKind kind) => BuildOwn(root, kind);

        /// <summary>
        /// Cube with its collider removed at once, so parts add no collision; it returns the
        /// MeshFilter so callers can reach the renderer.
        /// </summary>
        static MeshFilter Box(Transform parent, string name, Vector3 center, Vector3 size, Material mat) {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var col = go.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.DestroyImmediate(col);
            go.name = name;
            go.layer = 0;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            go.transform.localScale = size;
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.On;
            return go.GetComponent<MeshFilter>();
        }

        // "#1c1d20" -> a color
        static Color C(string hex) => ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.magenta;

        /// <summary>
        /// With glow, the texture goes on HDRP/Unlit so the sign, poster and panel stay fully
        /// bright. Without that shader it falls through to the lit path, which still caches the
        /// result under the "_glow" key.
        /// </summary>
        static Material Tex(string name, float smooth, bool glow = false) {
            var key = name + (glow ? "_glow" : "");
            if (texMats.TryGetValue(key, out var m) && m != null) return m;
            var tex = Assets.MachineTexture(name);
            if (glow && Shader.Find("HDRP/Unlit") is { } unlit) {
                m = new Material(unlit);
                m.name = "Machine_" + key;
                m.SetTexture("_UnlitColorMap", tex);
                m.SetColor("_UnlitColor", Color.white);
                texMats[key] = m;
                return m;
            }
            var baseMat = CustomDrinks.BaseMaterial;
            m = baseMat != null ? new Material(baseMat) : new Material(Shader.Find("HDRP/Lit"));
            m.name = "Machine_" + key;
            if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", tex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            m.SetColor("_BaseColor", Color.white);
            m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            texMats[key] = m;
            return m;
        }

        // A flat quad in front of a part, turned to face the front
        static void Picture(Transform parent, string name, Vector3 center, Vector2 size, Material mat) {
            // Unity's quad faces -Z, so the 180° turn makes it face the cabinet's +Z front;
            // shadows are off because it lies flat on a frame.
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            var col = go.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.DestroyImmediate(col);
            go.name = name;
            go.layer = 0;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            go.transform.localRotation = Quaternion.Euler(0, 180, 0);
            go.transform.localScale = new Vector3(size.x, size.y, 1f);
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>
        /// The body is centred at z -0.02 with depth 0.96, so its front face is at 0.46, which
        /// equals front. Frames sit 0.01 and pictures 0.022 in front of it, so the layers don't
        /// z-fight.
        /// </summary>
        static MachineModel BuildOwn(Transform root, MachineKind kind) {
            var model = new MachineModel();
            const float cw = MachineModel.Width, ch = MachineModel.Height, cd = MachineModel.Depth;
            float front = cd * 0.5f - 0.04f;
            var body = Tex("Body", 0.25f);
            var plastic = Lit(C("#1c1d20"), 0.3f); // the cabinet's black housing
            var stripPaint = Lit(C("#8d9096"), 0.55f);
            var stripe = Lit(kind.Stripe, 0.35f);
            Box(root, "Body", new Vector3(0, ch * 0.5f, -0.02f), new Vector3(cw, ch, cd - 0.04f), body);
            Box(root, "Base", new Vector3(0, 0.05f, 0), new Vector3(cw + 0.02f, 0.1f, cd), plastic);
            Box(root, "Top", new Vector3(0, ch - 0.02f, 0), new Vector3(cw + 0.02f, 0.04f, cd), plastic);
            Box(root, "SignFrame", new Vector3(0, 2.51f, front + 0.01f), new Vector3(cw - 0.04f, 0.36f, 0.02f), plastic);
            Picture(root, "Sign", new Vector3(0, 2.51f, front + 0.022f), new Vector2(cw - 0.1f, 0.3f)
                , Tex("Sign" + kind.Tex, 0.3f, glow: true));
            // the button panel on the right, the poster filling the rest of the width
            float panelX = cw * 0.5f - 0.05f - 0.14f;
            float posterX = (-cw * 0.5f + 0.06f + panelX - 0.14f - 0.04f) * 0.5f;
            float posterW = panelX - 0.14f - 0.04f - (-cw * 0.5f + 0.06f);
            Box(root, "PosterFrame", new Vector3(posterX, 1.565f, front + 0.01f)
                , new Vector3(posterW + 0.05f, 1.43f + 0.05f, 0.02f), plastic);
            Picture(root, "Poster", new Vector3(posterX, 1.565f, front + 0.022f), new Vector2(posterW, 1.43f)
                , Tex("Poster" + kind.Tex, 0.65f, glow: true));
            Box(root, "PanelFrame", new Vector3(panelX, 1.565f, front + 0.01f)
                , new Vector3(0.31f, 1.43f + 0.05f, 0.02f), plastic);
            Picture(root, "Panel", new Vector3(panelX, 1.565f, front + 0.022f), new Vector2(0.28f, 1.43f)
                , Tex("Panel" + kind.Tex, 0.4f, glow: true));
            // Ten lamps, one per button
            model.ledOff = Lit(C("#202326"), 0.6f);
            model.ledOn = Glow(C("#4dff6a"));
            model.ledRed = Glow(C("#ff3a2e"));
            // Panel height: the panel is centred at 1.565, so its bottom is at 0.85, and 0.85 +
            // v*panelHeight turns a texture v into a local height.
            float panelHeight = 1.43f;
            for (int i = 0; i < Buttons; i++) {
                float v = PanelFirst - i * PanelStep;
                // Because the quad is turned 180°, u = 0 lies at the panel's +X edge, so the lamp
                // x is panelX + 0.14 - u*0.28 ≈ 0.337. Row 0 sits at 0.85 + 0.845*1.43 ≈ 2.058.
                var lamp = Box(root, "Lamp" + i, new Vector3(panelX + 0.14f - PanelLampU * 0.28f, 0.85f + v * panelHeight, front + 0.03f)
                    , new Vector3(0.036f, 0.036f, 0.012f), model.ledOff);
                model.leds.Add(lamp.GetComponent<Renderer>());
                // Each hit box is 0.083*1.43 ≈ 0.119 tall, the same as the row pitch, so
                // neighbouring rows touch without overlapping.
                model.buttonRects.Add(new Bounds(new Vector3(panelX, 0.85f + v * panelHeight, front + 0.02f)
                    , new Vector3(0.27f, Mathf.Min(0.08f, PanelStep) * panelHeight, 0.04f)));
            }
            // Centred at v 0.94, which is about y 2.194, and made 92% of the band's height. It is
            // null when no font is found, so users of display must allow for that.
            model.display = Display(root, new Vector3(panelX, 0.85f + (PanelDisplay0 + PanelDisplay1) * 0.5f * panelHeight, front + 0.026f)
                , new Vector2(0.2f, (PanelDisplay1 - PanelDisplay0) * panelHeight * 0.92f));
            model.buttons = new Bounds(new Vector3(panelX, 1.565f, front + 0.02f), new Vector3(0.28f, 1.43f, 0.04f));
            // The coin picture sits under the panel, from y 0.55 to 0.8.
            Picture(root, "Coin", new Vector3(panelX, 0.675f, front + 0.012f), new Vector2(0.28f, 0.25f)
                , Tex("Coin", 0.5f));
            // The dispense slot, under the poster
            Box(root, "Opening", new Vector3(posterX, 0.39f, front + 0.005f)
                , new Vector3(0.68f, 0.36f, 0.01f), Lit(C("#0b0b0c"), 0.1f));
            // The hinge is at y 0.24, the flap's lower edge; the flap is drawn 0.15 above it, and
            // FlapBack behind it gives the flap a solid back.
            var hinge = new GameObject("FlapHinge").transform;
            hinge.SetParent(root, false);
            hinge.localPosition = new Vector3(posterX, 0.39f - 0.15f, front + 0.016f);
            Picture(hinge, "Flap", new Vector3(0, 0.15f, 0), new Vector2(0.6f, 0.3f), Tex("Flap", 0.5f));
            Box(hinge, "FlapBack", new Vector3(0, 0.15f, -0.006f), new Vector3(0.6f, 0.3f, 0.008f), Lit(C("#55585e"), 0.4f));
            model.flap = hinge;
            // Full-width band at 0.79, just below the panel's bottom at 0.85.
            Box(root, "Stripe", new Vector3(0, 0.79f, front + 0.008f), new Vector3(cw, 0.03f, 0.016f)
                , stripe);
            model.dispense = new Vector3(posterX, 0.45f, cd * 0.5f + 0.42f);
            return model;
        }

        // A screen on the panel, in the game's own monitor font; none when no font is found.
        static TextMeshPro Display(Transform root, Vector3 pos, Vector2 size) {
            try {
                TMP_FontAsset font = null;
                var round = StartOfRound.Instance;
                if (round != null && round.profitQuotaMonitorText != null)
                    font = round.profitQuotaMonitorText.font;
                if (font == null) {
                    var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                    font = terminal != null && terminal.screenText != null && terminal.screenText.textComponent != null
                        ? terminal.screenText.textComponent.font : null;
                }
                if (font == null) return null;
                var go = new GameObject("Display");
                go.layer = 0;
                go.transform.SetParent(root, false);
                go.transform.localPosition = pos;
                go.transform.localRotation = Quaternion.Euler(0, 180, 0); // readable from the front
                var t = go.AddComponent<TextMeshPro>();
                t.font = font;
                t.rectTransform.sizeDelta = size;
                // Auto-sizing between 0.01 and 20 lets text fit the 0.2-wide rect; the negative
                // line spacing packs lines tighter.
                t.enableAutoSizing = true;
                t.fontSizeMin = 0.01f;
                t.fontSizeMax = 20f;
                t.enableWordWrapping = false;
                t.richText = true;
                t.alignment = TextAlignmentOptions.Center;
                t.lineSpacing = -10f;
                t.color = new Color(0.49f, 1f, 0.54f);
                t.text = "";
                var r = go.GetComponent<MeshRenderer>();
                if (r != null) r.shadowCastingMode = ShadowCastingMode.Off;
                return t;
            } catch (Exception e) {
                Plugin.Log.LogDebug("Machine display: " + e.Message);
                return null;
            }
        }
    }

    // Puts the machines in the store as ship unlockables, through LethalLib when it is installed.
    [HarmonyPatch]
    internal static class MachineSetup {
        /// <summary>
        /// Without LethalLib nothing is registered, so Unlockable and Prefab stay null, and SetIds
        /// and Refresh skip those kinds. Each kind is registered in its own try block, so one
        /// failure still lets the other register.
        /// </summary>
        internal static void Init() {
            if (!Chainloader.PluginInfos.ContainsKey("evaisa.lethallib")) {
                Plugin.Log.LogInfo("LethalLib isn't installed: no Soda Machine or Drink Machine.");
                return;
            }
            foreach (var kind in MachineKind.All) {
                try { LethalLibBridge.Register(kind); }
                catch (Exception e) { Plugin.Log.LogError(kind.Name + ": " + e); }
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPrefix]
        static void SetIds() {
            foreach (var kind in MachineKind.All) {
                if (kind.Prefab == null) continue;
                int id = kind.Id;
                var placeable = kind.Prefab.GetComponentInChildren<PlaceableShipObject>(true);
                if (placeable != null) placeable.unlockableID = id;
                var parent = kind.Prefab.GetComponent<AutoParentToShip>();
                if (parent != null) parent.unlockableID = id;
                if (id < 0) Plugin.Log.LogWarning(kind.Name + " isn't in the ship object list.");
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        static void Started() {
            foreach (var kind in MachineKind.All) kind.Net.Register();
        }

        [HarmonyPatch(typeof(StartOfRound), "SetShipReadyToLand")]
        [HarmonyPostfix]
        static void NewDay() {
            foreach (var kind in MachineKind.All) kind.Net.NewDay(false);
        }

        [HarmonyPatch(typeof(StartOfRound), "ResetShip")]
        [HarmonyPostfix]
        static void Fired() {
            foreach (var kind in MachineKind.All) kind.Net.NewDay(true);
        }

        [HarmonyPatch(typeof(Terminal), "BeginUsingTerminal")]
        [HarmonyPostfix]
        internal static void Refresh(Terminal __instance) {
            if (__instance == null) return;
            foreach (var kind in MachineKind.All) Refresh(__instance, kind);
        }

        // Brings the store's "buy" entry for a machine in line with its price and whether it is sold.
        static void Refresh(Terminal terminal, MachineKind kind) {
            if (kind.Unlockable == null) return;
            try {
                int shipId = kind.Id;
                int cost = kind.Price;
                bool sold = kind.Sold;
                var buy = terminal.terminalNodes.allKeywords.FirstOrDefault(k => k.word == "buy");
                if (buy == null || shipId < 0) return;
                var nouns = buy.compatibleNouns.ToList();
                var noun = nouns.FirstOrDefault(n => n.result != null && n.result.shipUnlockableID == shipId)
                           ?? kind.HiddenNoun;
                if (noun != null) {
                    noun.result.itemCost = cost;
                    if (noun.result.terminalOptions != null) {
                        foreach (var option in noun.result.terminalOptions) {
                            if (option.result != null && option.result.shipUnlockableID == shipId)
                                option.result.itemCost = cost;
                        }
                    }
                    bool listed = nouns.Contains(noun);
                    if (sold && !listed) { nouns.Add(noun); kind.HiddenNoun = null; }
                    else if (!sold && listed) { nouns.Remove(noun); kind.HiddenNoun = noun; }
                    buy.compatibleNouns = nouns.ToArray();
                }
                LethalLibBridge.SetListing(kind, sold, cost);
            } catch (Exception e) {
                Plugin.Log.LogWarning(kind.Name + " store: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Keeping the LethalLib calls in this class means they run only after Init has confirmed
    /// LethalLib is installed.
    /// </summary>
    internal static class LethalLibBridge {
        internal static void Register(MachineKind kind) {
            // Creates the named network prefab; BuildPrefab then fills it with the cabinet and
            // behaviour.
            var prefab = NetworkPrefabs.CreateNetworkPrefab(kind.PrefabName);
            VendingMachine.BuildPrefab(prefab, kind);
            var unlockable = new UnlockableItem {
                unlockableName = kind.Name,
                prefabObject = prefab,
                unlockableType = 1,
                alwaysInStock = true,
                IsPlaceable = true,
                canBeStored = true,
                maxNumber = 1,
                spawnPrefab = true
            };
            // The store's description page for the machine.
            var info = ScriptableObject.CreateInstance<TerminalNode>();
            info.name = kind.PrefabName + "Info";
            info.displayText = kind.Info;
            info.clearPreviousText = true;
            info.maxCharactersToType = 25;
            // Registered at the price read now; later price and sale changes go through
            // SetListing.
            LethalLib.Modules.Unlockables.RegisterUnlockable(unlockable, StoreType.ShipUpgrade, null, null, info, kind.Price);
            kind.Unlockable = unlockable;
            kind.Prefab = prefab;
            Plugin.Log.LogInfo($"{kind.Name} added to the store (ship upgrades).");
        }

        /// <summary>
        /// Finds LethalLib's record for this unlockable by reference and sets its price; disabled
        /// follows !sold. It does nothing when no record matches.
        /// </summary>
        internal static void SetListing(MachineKind kind, bool sold, int price) {
            var ours = Unlockables.registeredUnlockables
                .Find(r => r.unlockable == kind.Unlockable);
            if (ours == null) return;
            ours.disabled = !sold;
            ours.price = price;
        }
    }
}
