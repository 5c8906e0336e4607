using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace DrinkableSoda
{
    // The soda machine's look, built from cubes and quads with our own materials.
    internal class MachineModel
    {
        internal const float Width = 1.25f;   // along the front
        internal const float Height = 2.75f;
        internal const float Depth = 1.0f;    // from the wall

        // Panel layout, in the panel texture's UVs (top to bottom).
        const float PanelFirst = 0.845f;
        const float PanelStep = 0.083f;
        const float PanelBtn = 0.072f;
        const float PanelLampU = 0.8515625f; //the lamps' center, across the panel
        const float PanelDisplay0 = 0.905f;
        const float PanelDisplay1 = 0.975f;
        const int Buttons = 10;

        internal static Vector3 Size => new Vector3(Width, Height, Depth);

        internal readonly List<Renderer> leds = new List<Renderer>();
        internal readonly List<Bounds> buttonRects = new List<Bounds>();
        internal Bounds buttons; //the whole panel
        internal Bounds ButtonRect(int i, int n)
        {
            // The rects laid out when the machine was built; the fallback evenly
            // divides the panel.
            if (i < buttonRects.Count) return buttonRects[i];
            float pitch = buttons.size.y / Mathf.Max(1, n);
            return new Bounds(new Vector3(buttons.center.x, buttons.max.y - (i + 0.5f) * pitch, buttons.center.z),
                new Vector3(buttons.size.x + 0.04f, pitch, buttons.size.z));
        }
        internal Transform flap;
        internal Vector3 dispense; //where a drink comes out
        internal Material ledOn, ledOff, ledRed;
        internal TextMeshPro display; //the text on the panel's header

        static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();

        static Material Lit(Color c, float smooth = 0.35f)
        {
            string key = "L" + c + smooth;
            if (mats.TryGetValue(key, out var m) && m != null) return m;
            var src = CustomDrinks.BaseMaterial; //the game's lit material, when we have one
            if (src != null)
            {
                m = new Material(src) { name = "SodaMachine_" + key };
                if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", Texture2D.whiteTexture);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", Texture2D.whiteTexture);
            }
            else
            {
                var sh = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
                m = new Material(sh) { name = "SodaMachine_" + key };
            }
            m.SetColor("_BaseColor", c);
            m.SetColor("_Color", c);
            m.SetFloat("_Smoothness", smooth);
            m.SetFloat("_Metallic", 0f);
            mats[key] = m;
            return m;
        }

        static Material Glow(Color c)
        {
            // A "flat" material: it glows on its own, lit or not.
            string key = "G" + c;
            if (mats.TryGetValue(key, out var m) && m != null) return m;
            var sh = Shader.Find("HDRP/Unlit");
            if (sh == null) return Lit(c);
            m = new Material(sh) { name = "SodaMachine_" + key };
            m.SetColor("_UnlitColor", c);
            m.SetColor("_Color", c);
            mats[key] = m;
            return m;
        }

        internal static MachineModel Build(Transform root)
        {
            return BuildOwn(root);
        }

        // A box-shaped child of the root: used for the chunky parts (the primitive
        // cube's mesh, without its collider).
        static MeshFilter Box(Transform parent, string name, Vector3 center, Vector3 size, Material mat)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var col = g.GetComponent<Collider>();
            if (col != null) Object.DestroyImmediate(col);
            g.name = name;
            g.layer = 0; //Default
            g.transform.SetParent(parent, false);
            g.transform.localPosition = center;
            g.transform.localScale = size;
            var mr = g.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return g.GetComponent<MeshFilter>();
        }

        static Color C(string hex) => ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.magenta;

        // A textured material, unlit when it is meant to glow (lit by the world would kill the colors).
        static readonly Dictionary<string, Material> texMats = new Dictionary<string, Material>();
        static Material Tex(string name, float smooth, bool glow = false)
        {
            string key = name + (glow ? "_glow" : "");
            if (texMats.TryGetValue(key, out var m) && m != null) return m;
            var tex = Assets.MachineTexture(name);
            if (glow)
            {
                var sh = Shader.Find("HDRP/Unlit");
                if (sh != null)
                {
                    m = new Material(sh) { name = "SodaMachine_" + key };
                    m.SetTexture("_UnlitColorMap", tex);
                    m.SetColor("_UnlitColor", Color.white);
                    texMats[key] = m;
                    return m;
                }
            }
            var base0 = CustomDrinks.BaseMaterial; //the game's lit material, with our picture on it
            m = base0 != null ? new Material(base0)
                              : new Material(Shader.Find("HDRP/Lit"));
            m.name = "SodaMachine_" + key;
            if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", tex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            m.SetColor("_BaseColor", Color.white);
            m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            texMats[key] = m;
            return m;
        }

        // A flat picture on the front (a quad turned to face the front, casting no
        // shadow).
        static void Picture(Transform parent, string name, Vector3 center, Vector2 size, Material mat)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Quad);
            var col = g.GetComponent<Collider>();
            if (col != null) Object.DestroyImmediate(col);
            g.name = name;
            g.layer = 0;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = center;
            g.transform.localRotation = Quaternion.Euler(0, 180, 0); //facing the machine's front
            g.transform.localScale = new Vector3(size.x, size.y, 1f);
            var mr = g.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // The machine itself, a straight-cornered box with its front parts.
        static MachineModel BuildOwn(Transform root)
        {
            var m = new MachineModel();
            float w = Width, h = Height, d = Depth;
            float front = d * 0.5f - 0.04f; //the stickers' plane, flush with the paneling
            // The painted body, and plain materials for the rest.
            var body = Tex("Body", 0.25f);
            var dark = Lit(C("#1c1d20"), 0.3f);
            Lit(C("#8d9096"), 0.55f);
            var red = Lit(C("#b5432b"), 0.35f);

            Box(root, "Body", new Vector3(0, h * 0.5f, -0.02f), new Vector3(w, h, d - 0.04f), body);
            Box(root, "Base", new Vector3(0, 0.05f, 0), new Vector3(w + 0.02f, 0.10f, d), dark);
            Box(root, "Top", new Vector3(0, h - 0.02f, 0), new Vector3(w + 0.02f, 0.04f, d), dark);

            // The sign, the poster, and the panel, all flush with the paneling,
            // each with a plain black frame behind it.
            Box(root, "SignFrame", new Vector3(0, 2.51f, front + 0.01f), new Vector3(w - 0.04f, 0.36f, 0.02f), dark);
            Picture(root, "Sign", new Vector3(0, 2.51f, front + 0.022f), new Vector2(w - 0.10f, 0.30f), Tex("Sign", 0.3f, true));
            // The poster runs from the left edge's paneling to just short of the
            // panel (the panel is 0.28 wide, its frame 0.31 wide and 1.48 high).
            float panelPos = w * 0.5f - 0.05f - 0.28f * 0.5f;
            float posterX = (-w * 0.5f + 0.06f + panelPos - 0.14f - 0.04f) * 0.5f;
            float posterSize = (panelPos - 0.14f - 0.04f) - (-w * 0.5f + 0.06f);
            Box(root, "PosterFrame", new Vector3(posterX, 1.565f, front + 0.01f), new Vector3(posterSize + 0.05f, 1.48f, 0.02f), dark);
            Picture(root, "Poster", new Vector3(posterX, 1.565f, front + 0.022f), new Vector2(posterSize, 1.43f), Tex("Poster", 0.65f, true));
            Box(root, "PanelFrame", new Vector3(panelPos, 1.565f, front + 0.01f), new Vector3(0.31f, 1.48f, 0.02f), dark);
            Picture(root, "Panel", new Vector3(panelPos, 1.565f, front + 0.022f), new Vector2(0.28f, 1.43f), Tex("Panel", 0.4f, true));

            // The ten buttons: each one a little lamp and a click target on the
            // panel.
            m.ledOff = Lit(C("#202326"), 0.6f);
            m.ledOn = Glow(C("#4dff6a"));
            m.ledRed = Glow(C("#ff3a2e"));
            for (int i = 0; i < Buttons; i++)
            {
                // World heights from the panel's UVs, on the common PanelStep pitch.
                float v = PanelFirst - i * PanelStep;
                var lamp = Box(root, "Lamp" + i, new Vector3(panelPos + 0.14f - PanelLampU * 0.28f, 0.85f + v * 1.43f, front + 0.03f), new Vector3(0.036f, 0.036f, 0.012f), m.ledOff);
                m.leds.Add(lamp.GetComponent<Renderer>());
                // One whole plate is the click target. Upright rects in panel space.
                m.buttonRects.Add(new Bounds(new Vector3(panelPos, 0.85f + v * 1.43f, front + 0.02f), new Vector3(0.27f, Mathf.Min(0.08f, PanelStep) * 1.43f, 0.04f)));
            }
            // A text layer on the panel's own plane, over its black header.
            m.display = Display(root, new Vector3(panelPos, 0.85f + 0.94f * 1.43f, front + 0.026f), new Vector2(0.20f, (PanelDisplay1 - PanelDisplay0) * 1.43f * 0.92f));
            m.buttons = new Bounds(new Vector3(panelPos, 1.565f, front + 0.02f), new Vector3(0.28f, 1.43f, 0.04f));

            // The coin sticker below the panel.
            Picture(root, "Coin", new Vector3(panelPos, 0.675f, front + 0.012f), new Vector2(0.28f, 0.25f), Tex("Coin", 0.5f, false));

            // The dispensing hole below the poster: a black void.
            float cx = posterX;
            Box(root, "Opening", new Vector3(cx, 0.39f, front + 0.005f), new Vector3(0.68f, 0.36f, 0.01f), Lit(C("#0b0b0c"), 0.1f));
            // The flap, hinged at its bottom edge.
            var hinge = new GameObject("FlapHinge").transform;
            hinge.SetParent(root, false);
            hinge.localPosition = new Vector3(cx, 0.24f, front + 0.016f);
            Picture(hinge, "Flap", new Vector3(0, 0.15f, 0), new Vector2(0.60f, 0.30f), Tex("Flap", 0.5f, false));
            Box(hinge, "FlapBack", new Vector3(0, 0.15f, -0.006f), new Vector3(0.60f, 0.30f, 0.008f), Lit(C("#55585e"), 0.4f));
            m.flap = hinge;

            // A red stripe across the front.
            Box(root, "Stripe", new Vector3(0, 0.79f, front + 0.008f), new Vector3(w, 0.03f, 0.016f), red);

            m.dispense = new Vector3(cx, 0.45f, d * 0.5f + 0.42f);
            return m;
        }

        static TextMeshPro Display(Transform root, Vector3 pos, Vector2 size)
        {
            try
            {
                TMP_FontAsset font = null;
                var start = StartOfRound.Instance;
                if (start != null && start.profitQuotaMonitorText != null)
                    font = start.profitQuotaMonitorText.font;
                if (font == null)
                {
                    var term = Object.FindObjectOfType<Terminal>();
                    font = term != null && term.screenText != null && term.screenText.textComponent != null
                        ? term.screenText.textComponent.font : null;
                }
                if (font == null) return null;
                var g = new GameObject("Display");
                g.layer = 0;
                g.transform.SetParent(root, false);
                g.transform.localPosition = pos;
                g.transform.localRotation = Quaternion.Euler(0, 180, 0); //facing the machine's front
                var t = g.AddComponent<TextMeshPro>();
                t.font = font;
                t.rectTransform.sizeDelta = size;
                t.enableAutoSizing = true;
                t.fontSizeMin = 0.01f;
                t.fontSizeMax = 20f;
                t.enableWordWrapping = false;
                t.richText = true;
                t.alignment = TextAlignmentOptions.Center;
                t.lineSpacing = -10f; //the grid is loose between the lines
                t.color = new Color(0.49f, 1f, 0.54f); //terminal green
                t.text = "";
                var r = g.GetComponent<MeshRenderer>();
                if (r != null) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return t;
            }
            catch (System.Exception e)
            {
                // The machine then goes without a display.
                Plugin.Log.LogDebug("Soda Machine display: " + e.Message);
                return null;
            }
        }

    }
}
