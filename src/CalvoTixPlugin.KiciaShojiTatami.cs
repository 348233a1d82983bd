/*
 * Builds a sliding shoji panel and a procedural tatami texture. The door method parents a new
 * object under b, lets KhShoji fill the frame and paper mesh builders, adds a pull strip, then
 * adds renderers, a collider and a KiciaSlidingDoor component that carries the slide offset,
 * speed, estate and description. The texture method fills a 128 by 256 pixel array from seeded
 * noise and hands it to Finish and Sig.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using AlveLia;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        Transform KhSlidingDoor(Transform b, string name, Vector3 at, bool alongZ, float width,
            float height, Vector3 slide, int layer, Material wood, Material paperM, Material dark,
            MaleficEstate estate, string says)
        {
            var g = new GameObject(name);
            g.transform.SetParent(b, false);
            g.transform.localPosition = at;
            // Turning -90 degrees about Y makes the panel's local X, along which KhShoji and the
            // collider lay out the width, run along the parent's Z axis.
            g.transform.localRotation = alongZ ? Quaternion.Euler(0, -90, 0) : Quaternion.identity;
            g.layer = layer;
            var frame = new Mb(3.6f, 0.9f, false);
            var mesh = new Mb(0.8f, false);
            Mb pull = new Mb(3.6f, 0.9f, false);
            KhShoji(frame, mesh, (s, y, a) => new Vector3(s, y, a),
                Vector3.right, Vector3.forward,
                0f, width, 0f, height, 0.42f);
            pull.Timber(V(0.06f, 0.9f, -0.0195f), V(0.085f, 1f, 0.0195f));
            g.AddComponent<MeshFilter>().sharedMesh = frame.Mesh(name);
            g.AddComponent<MeshRenderer>().sharedMaterial = wood;
            mesh.Make(g.transform, name + " paper", paperM);
            pull.Make(g.transform, name + " pull", dark);
            var box = g.AddComponent<BoxCollider>();
            // The panel is built from 0 to width and 0 to height, so its pivot is the bottom-left
            // corner; width 1.8 and height 2 give a centre of (0.9, 1, 0).
            box.center = new Vector3(width * 0.5f, height * 0.5f, 0f);
            box.size = new Vector3(width, height, 0.05f);
            var anim = g.AddComponent<KiciaSlidingDoor>();
            anim.panel = g.transform;
            anim.slide = slide;
            anim.speed = KhSlideSpeed;
            anim.estate = estate;
            anim.description = says;
            return g.transform;
        }
        static Texture2D KhTatamiTex(int seed)
        {
            var rnd = new System.Random(seed);
            // Pixel (a, f) is stored at f * 128 + a, one row of 128 per straw position f.
            var px = new Color32[128 * 256];
            float[] warp = Blotch(256, 5, seed + 1);                       // straw and weave
            float[] shade = new float[256];
            // Each row gets a fixed tone offset in -4.5..4.5, so straws differ slightly in shade.
            for (int f = 0; f < 256; f++) shade[f] = ((float)rnd.NextDouble() - 0.5f) * 9f;
            for (int f = 0; f < 256; f++)                                  // along grain (the straw's run)
                for (int a = 0; a < 128; a++)                              // across (width)
                {
                    float grain = ((float)rnd.NextDouble() - 0.5f) * 4f;
                    // The edge band where the straw runs across
                    if (a < 5 || a >= 123)
                    {
                        // Columns 0-4 and 123-127 form the dark edge; flipping ±2.5 on (a + f)
                        // parity gives a checker weave.
                        float check = ((a + f) % 2 == 0 ? 2.5f : -2.5f) + grain;
                        px[f * 128 + a] = new Color32(B(50f + check), B(48f + check), B(45f + check), 255);
                        continue;
                    }
                    // Every fourth column is 4 darker, which draws fine lengthwise stripes.
                    float d = shade[f] + ((a % 4 == 0) ? -4f : 0f) + warp[f * 256 + a] * 7f + grain;
                    if (f == 0 || f == 255) d -= 14f;                      // the spine end is darker
                    // The border line, the tatami's one pattern
                    if (a == 5 || a == 122) d -= 9f;
                    px[f * 128 + a] = new Color32(B(174f + d), B(160f + d * 0.95f), B(114f + d * 0.8f), 255);
                }
            return AlveLia.TextureLook.Sig(Finish(new Texture2D(128, 256, TextureFormat.RGB24, true)
                { name = "sailwind farming tatami" }, px), "KhTatamiTex");
        }
    }
}
