using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    // -- Farm props ------------------------------------------------------------

    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>A little kit out by the field: a barrow with its pile, a tied sack, a
        /// compost heap with a spade in it, and a rake leaning head-up. The shader and the
        /// barrow's wood are passed in.</summary>
        private void FarmProps(Transform f, Func<float, float, float> ground, Shader sh,
                               Material timber)
        {
            Mb heavy = new Mb(1.6f, false);
            Mb dark = new Mb(1f, false);
            Mb iron = new Mb(1f, false);
            Mb sack = new Mb(1f, false);
            Mb grass = new Mb(1f, false);

            // Barrow, with a pile in it.
            float bx = 3.5f, bz = 0.35f, bg = ground(bx, bz);
            Quaternion brot = Quaternion.Euler(0f, 200f, 0f);
            Vector3 bhub = V(bx, bg, bz);
            // Maps barrow-local points through the barrow's turn and spot into the farm's frame.
            System.Func<float, float, float, Vector3> W = (x, y, z) => bhub + brot * V(x, y, z);
            dark.Log(W(-0.04f, 0.2f, 0.62f), W(0.04f, 0.2f, 0.62f), 0.2f, 10);
            dark.Log(W(-0.13f, 0.2f, 0.62f), W(0.13f, 0.2f, 0.62f), 0.025f, 6);
            // Once for each side, mirrored in x.
            foreach (float s in new float[] { -1f, 1f })
            {
                heavy.Log(W(s * 0.13f, 0.2f, 0.62f),
                          W(s * 0.28f, 0.6f, -0.78f),
                          0.026f, 6);   // shaft
                heavy.Log(W(s * 0.28f, 0.6f, -0.78f),
                          W(s * 0.29f, 0.62f, -0.95f),
                          0.032f, 6);    // grip
                heavy.Log(W(s * 0.21f, 0.44f, -0.3f),
                          W(s * 0.22f, -0.02f, -0.36f),
                          0.022f, 5);     // leg
            }
            heavy.Sheet(W(-0.22f, 0.44f, -0.3f), W(-0.22f, 0.44f, 0.3f), W(0.22f, 0.44f, 0.3f),
                        W(0.22f, 0.44f, -0.3f), 0.02f);
            heavy.Sheet(W(-0.22f, 0.44f, -0.3f), W(-0.34f, 0.68f, -0.4f),
                        W(-0.34f, 0.68f, 0.4f), W(-0.22f, 0.44f, 0.3f), 0.02f);
            heavy.Sheet(W(0.22f, 0.44f, -0.3f), W(0.22f, 0.44f, 0.3f),
                        W(0.34f, 0.68f, 0.4f), W(0.34f, 0.68f, -0.4f), 0.02f);
            heavy.Sheet(W(-0.22f, 0.44f, 0.3f), W(-0.34f, 0.68f, 0.52f),
                        W(0.34f, 0.68f, 0.52f), W(0.22f, 0.44f, 0.3f), 0.02f);
            heavy.Sheet(W(-0.22f, 0.44f, -0.3f), W(0.22f, 0.44f, -0.3f),
                        W(0.34f, 0.68f, -0.4f), W(-0.34f, 0.68f, -0.4f), 0.02f);
            Vector3 malH = W(0f, 0.45f, 0.02f);
            Cone(grass, malH.x, malH.z, 0.24f, malH.y, malH.y + 0.17f, 7, 0.02f);
            GameObject barrow = new GameObject("wheelbarrow");
            barrow.transform.SetParent(f, false);
            barrow.transform.localPosition = bhub;
            barrow.transform.localRotation = brot;
            // The collider sits on the barrow object, which has the same spot and turn, so its
            // corners are in barrow-local units.
            BoxCol(barrow.transform, "wheelbarrow",
                   V(-0.34f, 0f, -0.5f), V(0.34f, 0.68f, 0.8f));   // wheel too, or you walk into the wheel

            // A canvas sack, tied at the neck.
            float kx = 2.95f, kz = 1.25f, kg = ground(kx, kz);
            sack.Log(V(kx, kg - 0.02f, kz), V(kx, kg + 0.3f, kz), 0.2f, 8);
            sack.Log(V(kx, kg + 0.3f, kz), V(kx + 0.01f, kg + 0.42f, kz), 0.15f, 8);
            Cone(sack, kx + 0.01f, kz, 0.15f, kg + 0.42f, kg + 0.5f, 8, 0.01f);
            dark.Log(V(kx + 0.01f, kg + 0.47f, kz), V(kx + 0.01f, kg + 0.5f, kz), 0.06f, 6);
            Cone(sack, kx + 0.02f, kz, 0.05f, kg + 0.5f, kg + 0.58f, 6, 0.01f);
            BoxCol(f, "canvas sack", V(kx - 0.2f, kg, kz - 0.2f), V(kx + 0.2f, kg + 0.5f, kz + 0.2f));

            // Compost heap, with a spade stuck in it.
            float hx = 4.15f, hz = -1.3f, hg = ground(hx, hz);
            Cone(grass, hx, hz, 0.75f, hg - 0.06f, hg + 0.46f, 9, 0.02f);
            Cone(grass, hx + 0.32f, hz + 0.22f, 0.42f, hg - 0.04f, hg + 0.33f, 7, 0.02f);
            Cone(grass, hx - 0.28f, hz - 0.26f, 0.38f, hg - 0.04f, hg + 0.28f, 7, 0.02f);
            BoxCol(f, "compost heap", V(hx - 0.55f, hg - 0.1f, hz - 0.55f), V(hx + 0.55f, hg + 0.3f, hz + 0.55f));
            Vector3 blade = V(hx - 0.15f, hg + 0.26f, hz + 0.05f);
            Vector3 grip = V(hx - 0.42f, hg + 1.22f, hz + 0.28f);
            // The spade's own axes: up runs blade to grip, across is level and square to it.
            Vector3 up = (grip - blade).normalized;
            Vector3 across = Vector3.Cross(up, Vector3.up).normalized;
            // The blade is 0.18 wide at its foot and 0.24 where it meets the shaft.
            iron.Sheet(blade - up * 0.16f - across * 0.09f, blade + up * 0.14f - across * 0.12f,
                       blade + up * 0.14f + across * 0.12f, blade - up * 0.16f + across * 0.09f, 0.012f);
            iron.Log(blade + up * 0.12f, blade + up * 0.3f, 0.028f, 6);
            heavy.Log(blade + up * 0.28f, grip, 0.02f, 6);
            heavy.Log(grip - across * 0.07f, grip + across * 0.07f, 0.018f, 6);

            // A rake leaning head-up, its teeth turned outward.
            Vector3 from = V(2f, 0f, 2f);
            float rg = ground(2.5f, 2.25f);
            Vector3 foot = V(2.52f, rg - 0.02f, 2.26f);
            Vector3 head = V(2.1f, rg + 1.62f, 2.07f);
            Vector3 along = (head - foot).normalized;
            Vector3 side = Vector3.Cross(along, Vector3.up).normalized;
            // A level direction from the point (2, 0, 2) out to the rake head, so the teeth point
            // away from it.
            Vector3 outward = V(head.x - from.x, 0f, head.z - from.z).normalized;
            heavy.Log(foot, head, 0.018f, 6);
            dark.Log(head - side * 0.22f, head + side * 0.22f, 0.02f, 5);
            // Nine teeth, from -0.2 to 0.2 along the head, 0.05 apart.
            for (int k = 0; k <= 8; k++)
            {
                Vector3 o = head + side * (-0.2f + 0.05f * k);
                iron.Log(o, o + outward * 0.1f - along * 0.03f, 0.007f, 4);
            }
            heavy.Make(f, "yard tools wood", timber);
            dark.Make(f, "yard tools dark wood", Mat(sh, Mottled(32, new Color32(74, 54, (byte)38, 255), 6f, 3, 221, 0.02f)));
            iron.Make(f, "yard tools iron", Mat(sh, Mottled(16, new Color32((byte)92, 94, 96, 255), 8f, 3, 223, 0.03f)));
            sack.Make(f, "canvas sack", Mat(sh, Mottled(32, new Color32(170, 142, 102, 255), 9f, 4, 225, 0.04f)));
            grass.Make(f, "compost", Mat(sh, Mottled(32, new Color32(64, 46, 32, 255), 12f, 5, 227, 0.08f)));
        }

        // -- his words: a bubble over his head -----------------------------------

        /// <summary>A speech bubble over his head: a card with the tail of a talking bubble on
        /// it, a little dark border round the paper so it reads off the sky, and the words in it.
        /// The words are parented under the bubble so both turn together. Returns the TextMesh so
        /// the blurb can be fitted to its box.</summary>
        private TextMesh MakeBubble(Transform parent, Vector3 at, Shader sh)
        {
            _speech = new GameObject("speech bubble");
            _speech.transform.SetParent(parent, false);
            _speech.transform.localPosition = at;
            // The spot before any lift, which FitBubble reads back.
            _bubbleBase[_speech] = at;

            // The card is white with transparency around a bubble shape: one textured quad,
            // the shape and its pointed tail cut into the texture's alpha, so there's no join
            // between a card and a pointer to show.
            Mb card = new Mb(1f, false);
            card.Card(V(0, -0.04f, 0), Vector3.right, Vector3.up, 1.76f, 0.88f);
            Texture2D shape = BubbleTex(256, 128);
            Material m = Cutout(sh, shape, "speech bubble", Color.white);
            if (m.HasProperty("_EmissionColor"))
            {
                // Lit from within, so the card stays pale in shade.
                m.EnableKeyword("_EMISSION");
                m.SetTexture("_EmissionMap", shape);
                m.SetColor("_EmissionColor", new Color(0.6f, 0.6f, 0.6f));
            }
            card.Make(_speech.transform, "bubble", m);

            GameObject words = new GameObject("speech");
            words.transform.SetParent(_speech.transform, false);
            // The bubble is turned so local +z points away from the camera, so -0.01 puts the
            // words on the near side of the card.
            words.transform.localPosition = V(0, 0.03f, -0.01f);
            TextMesh tm = words.AddComponent<TextMesh>();
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontSize = 40;
            tm.characterSize = 0.024f;                   // high-res text so it isn't scaled up
            tm.color = new Color(0.05f, 0.04f, 0.03f);   // dark - the card behind it is pale
            Font f = GameFont("IMMORTAL");
            if (f != null)
            {
                tm.font = f;
                words.GetComponent<MeshRenderer>().sharedMaterial = TextMat(f);
            }
            return tm;
        }

        /// <summary>Grows the bubble's card to the words in it, and lifts it so it still sits
        /// just over his head. The card was built 1.76 x 0.88; the text's width and height are
        /// measured back into that frame.</summary>
        private static void FitBubble(GameObject sp, TextMesh t)
        {
            try
            {
                if (sp == null || t == null || !sp.activeInHierarchy) return;
                Transform card = sp.transform.Find("bubble");
                Renderer tr = t.GetComponent<Renderer>();
                if (card == null || tr == null) return;
                // the text lives on the turning card, so measure it standing upright (bounds
                // follow the card's spin), then put the card back the way it was turned.
                Quaternion keep = sp.transform.rotation;
                sp.transform.rotation = Quaternion.identity;
                Vector3 gs = sp.transform.lossyScale;
                // Divides the world size back into the card's own units. The 0.0001 floor keeps a
                // zero scale from dividing by zero.
                float h = tr.bounds.size.y / Mathf.Max(0.0001f, Mathf.Abs(gs.y));
                float w = tr.bounds.size.x / Mathf.Max(0.0001f, Mathf.Abs(gs.x));
                sp.transform.rotation = keep;
                if (h <= 0.0001f) return;                             // text not laid out yet
                // Never smaller than the built card. Text 1.0 high gives hs 1.24 and a y scale of
                // about 1.41.
                float hs = Mathf.Max(0.88f, h + 0.24f);               // air above and below
                float ws = Mathf.Max(1.76f, w + 0.24f);               // and either side
                card.localScale = new Vector3(ws / 1.76f, hs / 0.88f, 1f);
                Vector3 b;
                // The lift is worked out from the stored unlifted spot each time, so fitting again
                // doesn't add up. The card's lower part stays 0.1 above that spot and grows
                // upward.
                if (_bubbleBase.TryGetValue(sp, out b))
                    sp.transform.localPosition = new Vector3(b.x, b.y + 0.1f + hs * 0.5f, b.z);
            }
            catch (Exception) { }
        }

        /// <summary>A speech bubble for his head: white, but cut to the shape of one - a rounded
        /// card with its pointed tail - so built as a single textured quad (the shape's alpha
        /// decides what shows), with a thin grey edge inside the shape.</summary>
        private static Texture2D BubbleTex(int w, int h)
        {
            Color32[] px = new Color32[w * h];
            // the card's shape, where the value is how far inside its edge a pixel is:
            // a rounded rectangle with a pointed tail at the bottom.
            float r = h * 0.2f;
            // y0 leaves the lower part of the texture for the tail, whose tip sits at y 2.
            float x0 = 4, x1 = w - 5, y0 = h * 0.16f, y1 = h - 5;
            System.Func<float, float, float> A = (x, y) =>
            {
                // Nearest point on the rectangle shrunk by r. The distance from there, taken from
                // r, is positive inside the rounded shape and tops out at r in the middle.
                float cx = Mathf.Clamp(x, x0 + r, x1 - r), cy = Mathf.Clamp(y, y0 + r, y1 - r);
                float rect = r - Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy));
                // the pointed tail, along the bottom
                Vector2 tl = new Vector2(w * 0.24f, y0 + 2), tr = new Vector2(w * 0.36f, y0 + 2), tip = new Vector2(w * 0.2f, 2);
                float d1 = (tr.x - tl.x) * (y - tl.y) - (tr.y - tl.y) * (x - tl.x);
                float d2 = (tip.x - tr.x) * (y - tr.y) - (tip.y - tr.y) * (x - tr.x);
                float d3 = (tl.x - tip.x) * (y - tip.y) - (tl.y - tip.y) * (x - tip.x);
                // Inside the tail triangle when all three edge tests share a sign, whichever way
                // the corners wind.
                bool inT = (d1 <= 0 && d2 <= 0 && d3 <= 0) || (d1 >= 0 && d2 >= 0 && d3 >= 0);
                // Tail pixels count as past the grey band, so the tail joins the card with no grey
                // line across its base.
                return inT ? Mathf.Max(rect, 2.5f) : rect;
            };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Sampled at pixel centres. Pixels left unset keep alpha 0 and are cut away.
                    float a = A(x + 0.5f, y + 0.5f);
                    if (a <= 0f) continue;
                    // a fine dark edge band over a pale paper, so the card reads off the sky
                    px[y * w + x] = a < 2.2f ? new Color32(120, 116, 110, 255) : new Color32(250, 249, 245, 255);
                }
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "calvotix speech bubble" };
            tex.SetPixels32(px);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // After this the texture is no longer readable, so its pixels can't be read or set
            // again.
            tex.Apply(false, true);            // no mipmaps, and the CPU copy is let go
            return tex;
        }

        // -- signs ---------------------------------------------------------------

        /// <summary>The word a field's sign gives for its crop: the plot's own label, or the
        /// crop's name while the label is unset or its bushes aren't up.</summary>
        private string SignCrop(int plot)
        {
            // && binds tighter: the crop's name shows when the label is empty, or when the plot
            // has bushes that aren't up.
            if (string.IsNullOrEmpty(Plots[plot].label) || Plots[plot].bushes && !OnBushes(plot)) return Crop(plot);
            return Plots[plot].label;
        }

        /// <summary>The crop's name without its bracketed note: "Pumpkin (2 crates)" becomes "Pumpkin".</summary>
        private string Crop(int plot)
        {
            string n = Lines[_plots[plot].crop].name;
            int p = n.IndexOf(" (");
            // IndexOf gives -1 when there's no note, and p > 0 keeps a name that starts with " ("
            // whole.
            return p > 0 ? n.Substring(0, p) : n;
        }

        /// <summary>A field's board note: what the field comes with (a house's garden, the old
        /// church, the outpost), or - for a patch you can buy - its price.</summary>
        private string SignNote(int plot)
        {
            if (IsChGarden(plot))
                return Cap(Plots[plot].name) + " comes with the house north of the dock - its book is under the tent in the walled yard";
            if (IsAbPlot(plot))
                return Cap(Plots[plot].name) + (PlotOwned(plot)
                    ? " is yours with the old church - its book is in the alcove by the back door"
                    : " comes with the old church - its price is on the board by the door");
            if (IsFeyGarden(plot))
                return Cap(Plots[plot].name) + " comes with the house - plant it from the farm manager's book";
            if (IsKiciaGarden(plot) || IsLfGrove(plot) || _site.garden)   // a garden site's fields all come with its house
                return Cap(Plots[plot].name) + " comes with the house - its book is in the house";
            if (IsVine(plot))
                return Cap(Plots[plot].name) + " comes with the outpost";
            return SignNoteSale(plot);
        }

        /// <summary>A for-sale field's board: the price until it's yours, the notes after.</summary>
        private string SignNoteSale(int plot)
        {
            // The tending fee line is shown only when the crop has a fee.
            if (!PlotOwned(plot))
                return "Buy " + Plots[plot].name + " for " + PlotPrice(plot) + " Gold Lions"
                    + (Lines[_plots[plot].crop].fee > 0
                        ? "\n" + PlantFee(_plots[plot].crop, plot) + " " + LocalName + " to tend it each time"
                        : "");
            return Cap(Plots[plot].name) + " is yours - see the farm book";
        }

        /// <summary>The string with its first letter capitalised.</summary>
        private static string Cap(string s) { return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }

        private static float SignSize(string text)
        {
            // Starts at 1 so empty text doesn't divide by zero.
            int longest = 1;
            foreach (string l in text.Split('\n')) longest = Mathf.Max(longest, l.Length);
            return Mathf.Clamp(0.36f / longest, 0.028f, 0.042f);      // long lines keep to the board
        }

        /// <summary>Text size for the bigger boards: fits both the longest line and the number
        /// of lines.</summary>
        private static float BigSignSize(string text)
        {
            string[] lines = text.Split('\n');
            int longest = 1; foreach (string l in lines) longest = Mathf.Max(longest, l.Length);
            // Also limited by the line count, so a tall stack of words fits the board's height.
            return Mathf.Clamp(Mathf.Min(0.36f / longest, 0.54f / (lines.Length * 5.06f)), 0.028f, 0.075f);
        }

        private Material PaleBoard()
        {
            // Built on first use and shared after that. Without the farm shader it uses Standard.
            if (_paleBoard == null)
                _paleBoard = Mat(_farmSh != null ? _farmSh : Shader.Find("Standard"),
                    Mottled(128, new Color32(218, (byte)203, 170, 255), 6f, 7, 9321, 0.01f));
            return _paleBoard;
        }

        /// <summary>One word to a line, each capitalised, for a narrow sign.</summary>
        private static string Stack(string s)
        {
            string[] ws = s.Split(' ');
            // Empty pieces from doubled spaces stay in as blank lines.
            for (int i = 0; i < ws.Length; i++) if (ws[i].Length > 0) ws[i] = char.ToUpperInvariant(ws[i][0]) + ws[i].Substring(1);
            return string.Join("\n", ws);
        }

        /// <summary>A frame across the front of a board, standing a little clear of it, so the
        /// words read as a sign.</summary>
        private static void Frame(Transform board, Material wood, float w, float h, float depth)
        {
            Mb m = new Mb(1f, false);
            // The board's face is at -depth. The bars run from 0.006 in front of it to 0.002
            // behind it, so they stand proud of the face.
            float zIn = -depth - 0.006f, zOut = -depth + 0.002f;
            float x = w * 0.5f, y = h * 0.5f;
            m.Box(V(-x, y - 0.025f, zIn), V(x, y, zOut));     // top
            m.Box(V(-x, -y, zIn), V(x, -y + 0.025f, zOut));     // bottom
            m.Box(V(-x, -y, zIn), V(-x + 0.025f, y, zOut));     // left
            m.Box(V(x - 0.025f, -y, zIn), V(x, y, zOut));     // right
            // The frame gets its own mottled material on the board's shader.
            m.Make(board, "frame", Mat(wood.shader,
                Mottled(8, new Color32((byte)20, 18, (byte)16, 255), 3f, 1, 179, 0f)));
        }

        private static string PathUnder(Transform root, Transform child)
        {
            List<string> parts = new List<string>();
            Transform t = child;
            while (t != null && t != root) { parts.Insert(0, t.name); t = t.parent; }
            // Null when root isn't an ancestor of child, and "" when child is root.
            return t == root ? string.Join("/", parts.ToArray()) : null;
        }

        /// <summary>A post with a board nailed on, the text on the board and a frame round it;
        /// clicking the board runs the given action.</summary>
        private TextMesh MakeSign(Transform parent, string name, Vector3 at, float yaw, string text,
                                  Material timber, Material boards, Action click, string description, float scale = 1f)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);

            // A bigger board gets a thicker post, and the post goes up past the board.
            bool bigBoard = scale > 1.01f;
            // Anything up to 1.01 is treated as a plain board, so small boards are never scaled.
            if (!bigBoard) scale = 1f;
            // The board rises 0.6 for each unit of scale: scale 1.5 puts it at 1.75.
            float boardH = 1.45f + (scale - 1f) * 0.6f, postHalf = bigBoard ? 0.08f : 0.05f;
            Mb posts = new Mb(1.6f, false);
            posts.Box(V(-postHalf, -0.4f, 0.04f * scale), V(postHalf, boardH + 0.3f * scale + 0.15f, 0.04f * scale + (bigBoard ? 0.16f : 0.1f)));
            posts.Make(go.transform, "post", timber);

            GameObject board = new GameObject("board");
            board.transform.SetParent(go.transform, false);
            board.transform.localPosition = V(0f, boardH, 0f);
            if (bigBoard) board.transform.localScale = new Vector3(scale, scale, scale);
            Mb plank = new Mb(1f, true);
            plank.Box(V(-0.5f, -0.3f, -0.03f), V(0.5f, 0.3f, 0.03f));
            board.AddComponent<MeshFilter>().sharedMesh = plank.Mesh("sign board");
            board.AddComponent<MeshRenderer>().sharedMaterial = boards;
            board.AddComponent<BoxCollider>().size = new Vector3(1f, 0.6f, 0.06f);
            // The board is a child of the post, so it needs the click layer set on it directly.
            int wantLayer = WorldButtonLayer(); board.layer = wantLayer;   // a child, so it needs its own click layer chosen

            GameObject words = new GameObject("text");
            words.transform.SetParent(board.transform, false);
            // 0.005 in front of the board's face at -0.03, so the words don't fight with the wood.
            words.transform.localPosition = V(0f, 0f, -0.035f);
            TextMesh tm = words.AddComponent<TextMesh>();
            tm.text = text;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontSize = bigBoard ? 88 : 44;                 // finer glyphs on the big boards
            // Both sizes shrink as the longest line grows and stay between 0.028 and the upper
            // bound.
            tm.characterSize = bigBoard ? BigSignSize(text) * 0.5f : SignSize(text); // half on the big boards, which are scaled up
            tm.color = new Color(0.05f, 0.04f, 0.03f);
            Font f = GameFont("IMMORTAL");
            if (f != null) { tm.font = f; words.GetComponent<MeshRenderer>().sharedMaterial = TextMat(f); }

            Frame(board.transform, timber, 1f, 0.6f, 0.03f);
            OutpostButton b = board.AddComponent<OutpostButton>();
            b.click = click; b.description = description;
            return tm;
        }

        // -- the farm manager --------------------------------------------------

        /// <summary>The manager booth, placed once the scene reaches the site: a shopkeeper you
        /// walk up to and click.</summary>
        private void FarmManager(CalvoTixPlugin.FarmSite site, GameObject scen)
        {
            OnSite(site, () => FarmManagerHere(site, scen));
        }

        private void FarmManagerHere(CalvoTixPlugin.FarmSite site, GameObject scen)
        {
            if (!_farm.Value || _farmGo == null || _managerDone || _managerAt == null || _seedArea == null) return;
            // Set before the keeper is made, so a failed MakeKeeper isn't tried again every tick.
            _managerDone = true;

            Shopkeeper sk = MakeKeeper(scen, _managerAt.position, _managerAt.rotation, _seedArea, site.name + " farm manager");
            if (sk == null) return;
            GameObject g = sk.gameObject;

            // A click target over the shopkeeper: asking him turns his words over.
            GameObject pt = new GameObject("ask the manager");
            pt.transform.SetParent(g.transform, false);
            pt.transform.localPosition = V(0f, 0.95f, 0f);
            pt.AddComponent<MeshFilter>();
            pt.AddComponent<MeshRenderer>().enabled = false;
            // The click target is a child object, so it gets the click layer set on it directly.
            int wantLayer = WorldButtonLayer(); pt.layer = wantLayer;   // a child object, so it needs its own click layer chosen
            pt.AddComponent<BoxCollider>().size = new Vector3(0.9f, 1.9f, 0.9f);
            OutpostButton b = pt.AddComponent<OutpostButton>();
            b.description = "Ask about the farm";
            // Setting blurbShown to -1 makes the next tick lay out the words again, even when the
            // modulo lands on the same blurb, as it always does with a single blurb.
            b.click = () => { site.blurb++; site.blurbShown = -1; };  // next word on the next tick

            g.SetActive(true);
            _manager = g;
            Logger.LogInfo("CalvoTix: the " + site.name + " farm manager " + (site.plain
                ? "stands behind his table with the work book"
                : "stands under his pavilion and keeps the seed shop") + "; click him and he explains the farm piece by piece.");
        }

        /// <summary>Ownership, the sign's text, and the manager's bubble - so buying a field (or
        /// planting) changes the sign straight away, whichever farm you're standing at.</summary>
        private void FarmTick()
        {
            if (!_farm.Value || _sites.Count == 0) return;
            // Throttled: seed hand-in four times a second, the rest once a second.
            bool seedsDue = Time.time >= _seedTick, restDue = Time.time >= _farmTick;
            if (seedsDue) _seedTick = Time.time + 0.25f;
            if (restDue) _farmTick = Time.time + 1f;
            if (!seedsDue && !restDue) return;
            // Each site in turn stands as the current one while its work runs.
            foreach (FarmSite s in _sites)
            {
                if (s.farmGo == null) continue;
                // Helpers read _site, so each site stands in while its work runs. The finally puts
                // the earlier one back even if the work throws.
                FarmSite keep = _site; _site = s;
                try
                {
                    if (seedsDue)
                    {
                        // Its own try, so a failed seed hand-in doesn't skip that site's other
                        // work.
                        try { SeedHandIn(); }
                        catch (Exception e) { if (_seedNotes++ < 3) Logger.LogWarning("CalvoTix: handing in seed - " + e.Message); }
                    }
                    if (restDue) SiteTick(s);
                }
                catch (Exception e) { if (_seedNotes++ < 6) Logger.LogWarning("CalvoTix: the " + s.name + " farm - " + e.Message + "\n" + e.StackTrace); }
                finally { _site = keep; }
            }
            if (restDue) { FarmPack(); BookTick(); }
        }

        /// <summary>Everything of Farming's that lives in a single scene: the signs, the
        /// manager's hours and his word for you, and the field's growing.</summary>
        private void SiteTick(CalvoTixPlugin.FarmSite site)
        {
            // Brings every owned plot up to today whether anyone is watching or not.
            Grow(Day);     // a crop doesn't wait for someone to look
            RebuildChangedFields();   // rebuild just the fields that changed
            for (int i = 0; i < _signTexts.Count; i++)
            {
                int plot = _signPlots[i];
                TextMesh t = _signTexts[i];
                if (t == null) continue;          // scene reloaded; lists repopulate
                bool mine = PlotOwned(plot);
                // A bare plot says so; otherwise the crop, a word to a line.
                string stack = FieldBare(plot) ? "Ploughed\nField" : Stack(SignCrop(plot));
                string words = mine ? stack + "\n(yours)" : stack;
                // The size and click note are only reset when the words change, so unchanged signs
                // cost nothing.
                if (t.text != words)
                {
                    t.text = words;
                    // Big boards take half size because the board itself is scaled up.
                    t.characterSize = _site.signScale > 1.01f
                        ? BigSignSize(words) * 0.5f
                        : SignSize(words);
                    // the board's click description follows the sign's new words
                    OutpostButton ob = t.transform.parent != null
                        ? t.transform.parent.GetComponent<OutpostButton>() : null;
                    if (ob != null) ob.description = SignNote(plot);
                }
            }
            // The manager, by the sun: he keeps to the farm's hours, seven in the morning till six.
            bool open = Sun.sun != null && Sun.sun.localTime >= 7f && Sun.sun.localTime < 18f;
            if (_manager != null && _manager.activeSelf != open) _manager.SetActive(open);
            Camera cam = Camera.main;
            bool mnear = cam != null && _managerAt != null &&
                         Vector3.Distance(cam.transform.position, _managerAt.position) < 6f && open;
            // His words for you: up as you near him, down when you go.
            if (_speech != null)
            {
                if (_speech.activeSelf != mnear) _speech.SetActive(mnear);
                if (mnear)
                {
                    // The blurb count only grows, and the modulo wraps it through the list.
                    int bl = site.blurb % Blurbs.Length;
                    if (site.blurbShown != bl && _speechText != null) { site.blurbShown = bl; _speechText.text = Wrap(BlurbSaid(Blurbs[bl]), 30); FitBubble(_speech, _speechText); }
                    Vector3 d = _speech.transform.position - cam.transform.position;   // face the camera, in world space
                    if (d.sqrMagnitude > 0.0001f) _speech.transform.rotation = Quaternion.LookRotation(d, Vector3.up);
                }
            }
        }

        /// <summary>The bubbles turn to face you whenever they're showing: one walk over every
        /// site's bubble, instead of an Update on each bubble.</summary>
        private void TurnBubbles()
        {
            // One pass over every site's bubble. Hidden ones are skipped.
            if (_sites.Count == 0) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            foreach (FarmSite s in _sites)
            {
                GameObject o = s.speech;
                if (o == null || !o.activeSelf) continue;
                // face the camera in world space
                Vector3 d = o.transform.position - cam.transform.position;
                if (d.sqrMagnitude > 0.0001f) o.transform.rotation = Quaternion.LookRotation(d, Vector3.up);
            }
        }

        /// <summary>Brings each owned plot up to the given day: spoils what has been kept too
        /// long, and takes in every harvest that has come due.</summary>
        private void Grow(int day)
        {
            // At least one day, so a zero or negative setting still spoils instead of keeping
            // forever.
            int keep = Mathf.Max(1, _keepDays.Value);
            int lost = 0, grown = 0;
            for (int p = 0; p < _plots.Length; p++)
            {
                if (!PlotOwned(p)) continue;
                PlotState s = _plots[p];
                int days = GrowDaysOf(s.crop);
                // Walks backward so Forget(i) never shifts an entry that hasn't been checked yet.
                for (int i = s.day.Count - 1; i >= 0; i--)
                    if (day - s.day[i] >= keep && !Lines[s.CropAt(i)].keeps) { s.Forget(i); lost++; }
                int guard = 0;
                // Each pass lands one harvest at planted + growing days; with a crop queued the
                // next growth starts from that slot, not from today. Planted on 10 with 4 growing
                // days, on day 19: harvests at 14 and 18, then storage is full. The guard stops
                // the loop after 100 passes.
                while (s.planted >= 0 && day - s.planted >= days && guard++ < 100)
                {
                    // at most two harvests wait in storage at once
                    if (s.day.Count >= 2) break;
                    int slot = s.planted + days;
                    s.day.Add(slot); s.crates.Add(Yield(p)); s.cropOf.Add(s.crop); s.fert = 0; grown++;
                    // Each harvest takes one queued planting. The season mark is worked out for
                    // the new start slot.
                    if (s.queued > 0)
                    {
                        s.queued--; s.planted = slot; s.season = SeasonMark(InSeason(s.crop, slot));
                    }
                    else { s.planted = -1; s.season = 0; }   // nothing queued: the patch empties
                    // A harvest can be past keeping when it lands. With keep 3 on day 19, the
                    // slot-14 harvest is 5 days old and is dropped straight away unless its crop
                    // keeps.
                    if (day - slot >= keep && !Lines[s.CropAt(s.day.Count - 1)].keeps)
                    {
                        s.Forget(s.day.Count - 1);                      // came in already gone off
                        lost++;
                    }
                }
            }
            if (grown > 0 || lost > 0)
                Logger.LogInfo("CalvoTix: on day " + day + " the farm took in " + grown + " harvest(s)"
                    + (lost > 0 ? " and " + lost + " spoiled in storage" : "") + ".");
        }

        /// <summary>A line broken at spaces, so no line in a speech bubble runs past the given
        /// width.</summary>
        private static string Wrap(string v, int size)
        {
            v = v.TrimStart();                 // the space the last cut left
            if (v.Length <= size) return v;
            // Searches back from index size, so the cut is at most size and the line before it
            // fits. "the farm is here" with 8 cuts at 8: "the farm", then " is here", whose
            // leading space the next call trims.
            int cut = v.LastIndexOf(' ', size);
            // No space to break at, or only one at the very start: cut hard at the width.
            if (cut < 1) cut = Mathf.Min(v.Length, size);
            return v.Substring(0, cut) + (cut >= v.Length ? "" : "\n" + Wrap(v.Substring(cut), size));
        }
    }
}
