/*
 * Builds pieces of the abbey on one island. It copies a lit lamp post from the island's loaded
 * scenery onto the abbey dock and sets it in a timber foot. It tests points against the garden's
 * vine strips and beds and against the church footprint, and clears terrain detail inside a chosen
 * area. It rigs "hinge__" transforms as clickable swinging leaves and moves upstairs casement
 * hinges out to their frames. It also supplies surface materials copied from the game's stock
 * materials: these are cached in _abLook, and renderers still lacking one wait in _abGameMatWait
 * until AbbeyGameMatSwap succeeds.
 */
using BepInEx;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using HarmonyLib;
using UnityEngine;
using AlveLia;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Expects _abDock to be set already, since it is used after the scenery check without a
        /// null test. The placed copy is kept in _abLampGo.
        /// </summary>
        void AbbeyDockLamp(Transform isl)
        {
            // copies a lit lamp post from the island's scenery onto the head of
            // the abbey dock: the one named AbLampName if there is one, else the
            // first lit "lamppost" found
            var scen = AbbeySceneryObject(isl);
            if (scen == null) return;
            Transform lampPost = null;
            foreach (var t in scen.GetComponentsInChildren<Transform>(true))
            {
                // A candidate must have a name starting with "lamppost" and a Light somewhere
                // below it. Inactive posts and lights also qualify, because includeInactive is
                // true.
                if (t == null || !t.name.StartsWith("lamppost") ||
                    t.GetComponentInChildren<Light>(true) == null) continue;
                // An exact AbLampName match wins and ends the search; otherwise the first
                // candidate found is kept and later ones never replace it.
                if (t.name == AbLampName) { lampPost = t; break; }
                if (lampPost == null) lampPost = t;
            }
            if (lampPost == null)
            {
                // The post-increment lets this warning be logged at most three times over all
                // calls.
                if (_abFarmNotes++ < 3)
                    Logger.LogWarning("Sailwind Farming: Aestra Abbey's dock lamp - " +
                        "the town has no lamppost with a light to copy.");
                // On failure, stores a time 600 seconds from now in _abLampTry.
                _abLampTry = Time.time + 600f;
                return;
            }
            Transform dk = _abDock.transform;
            Transform head = dk.Find("head deck");
            // The head deck's local x serves as its middle along the dock. For example, with the
            // head deck at x = 12 the post's base goes at dock-local (11.1, 0, 1.85); without a
            // head deck, AbDockLen is used instead.
            float headMid = head != null ? head.localPosition.x : AbDockLen;
            // the spot for the post's base, beside the head deck
            Vector3 postApprox = dk.TransformPoint(new Vector3(headMid - 0.9f, 0f, 1.85f));
            GameObject lamp = Instantiate(lampPost.gameObject, dk);
            lamp.name = lampPost.name + " (the Abbey Tavern's, copied to the abbey dock by Sailwind Farming)";
            lamp.transform.position = postApprox;
            lamp.transform.rotation = lampPost.rotation;
            lamp.transform.localScale = lampPost.lossyScale;
            // The source may sit under inactive objects or have disabled parts, so the copy, its
            // renderers and its colliders are all switched on.
            lamp.SetActive(true);
            foreach (var r in lamp.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            foreach (var c in lamp.GetComponentsInChildren<Collider>(true)) c.enabled = true;
            // the post's base point: the centre of the mesh's lowest vertices, or
            // else the lamp's position lowered to its renderers' lowest point
            Func<Vector3> postMid = () =>
            {
                MeshFilter mf = lamp.GetComponent<MeshFilter>();
                // Falls back to renderer bounds when there is no mesh or its vertices can't be
                // read from the CPU.
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable)
                {
                    float minY = float.MaxValue;
                    foreach (var r in lamp.GetComponentsInChildren<Renderer>(true))
                        if (r is MeshRenderer) minY = Mathf.Min(minY, r.bounds.min.y);
                    Vector3 ap = lamp.transform.position;
                    if (minY < float.MaxValue) ap.y = minY;
                    return ap;
                }
                Vector3[] vs = mf.sharedMesh.vertices;
                float low = float.MaxValue;
                // First finds the lowest world-space height among all vertices.
                foreach (var v in vs) low = Mathf.Min(low, lamp.transform.TransformPoint(v).y);
                Vector3 mid = Vector3.zero; int n = 0;
                foreach (var v in vs)
                {
                    Vector3 w = lamp.transform.TransformPoint(v);
                    // Averages every vertex within 5 cm of that lowest height. For a square post,
                    // its four bottom corners at y = 0 average to the centre of the post's foot.
                    if (w.y < low + 0.05f) { mid += w; n++; }
                }
                return n > 0 ? mid / n : lamp.transform.position;
            };
            // turn the copy about its base so its lantern faces the dock's back side
            Transform lantern = null;
            // Takes the first descendant whose name contains "lantern", ignoring case.
            foreach (var t in lamp.GetComponentsInChildren<Transform>(true))
                if (t != lamp.transform && t.name.IndexOf("lantern",
                    StringComparison.OrdinalIgnoreCase) >= 0) { lantern = t; break; }
            if (lantern != null)
            {
                Vector3 mid = postMid();
                // Both vectors are flattened to the horizontal, so only the heading is compared.
                Vector3 a = lantern.position - mid; a.y = 0f;
                Vector3 to = dk.TransformDirection(Vector3.back); to.y = 0f;
                // A lantern within 10 cm of the base horizontally gives no usable heading, so the
                // turn is skipped. Rotating about the base keeps it in place. Example: a lantern
                // offset along +x with the back direction along +z gives SignedAngle -90, which
                // turns +x onto +z.
                if (a.sqrMagnitude > 0.01f)
                    lamp.transform.RotateAround(mid, Vector3.up, Vector3.SignedAngle(a, to, Vector3.up));
            }
            // set the post's base on the chosen spot
            lamp.transform.position += postApprox - postMid();
            // a timber foot under the post: a block on a plinth, two knee braces
            // and four bolts
            Material woodM = _farmTimber != null ? _farmTimber
                : null;
            // The foot is built only when a timber material is available; otherwise the post
            // stands without one.
            if (woodM != null)
            {
                var foot = new GameObject("lamp post's foot (Sailwind Farming)");
                foot.transform.SetParent(dk, false);
                // The foot sits at the post's spot in dock space with no extra rotation, so its
                // shapes follow the dock's own axes.
                Vector3 fp = dk.InverseTransformPoint(postApprox);
                foot.transform.localPosition = fp;
                foot.transform.localRotation = Quaternion.identity;
                var tb = new Mb(0.6f, false);
                tb.Box(V(-0.20f, 0f, -0.20f), V(0.20f, 0.16f, 0.20f));       // the block
                tb.Box(V(-0.24f, 0f, -0.24f), V(0.24f, 0.03f, 0.24f));       // its plinth
                foreach (float s in new float[]{ -1f, 1f })                  // two knee braces under the base
                    tb.Log(V(s * 0.62f, 0.02f, 0f), V(s * 0.06f, 0.75f, 0f), 0.045f, 6);
                tb.Make(foot.transform, "foot block and braces", woodM);
                var bo = new Mb(0.30f, false);
                foreach (float x in new float[]{ -0.18f, 0.18f })
                    foreach (float z in new float[]{ -0.18f, 0.18f })
                        bo.Box(V(x - 0.02f, 0.03f, z - 0.02f), V(x + 0.02f, 0.05f, z + 0.02f));
                bo.Make(foot.transform, "bolts", Mat(_farmSh != null ? _farmSh : Shader.Find("Standard"),
                    Mottled(16, new Color32(40, 38, 36, 255), 4f, 2, 7, 0f)));
            }
            // Keeps a reference to the placed copy for use elsewhere.
            _abLampGo = lamp;
            Logger.LogInfo("Sailwind Farming: Aestra Abbey's dock lamp - '" +
                lampPost.name + "' (by the Abbey Tavern) copied onto the dock head (its middle at " + headMid.ToString("F1") +
                " m along the dock" + (head == null ? ", the head deck not found" : "") + ") with its " +
                lamp.GetComponentsInChildren<Light>(true).Length +
                " light(s), its post set in a timber foot block with two knee braces, its lantern " +
                (lantern != null ? "hung over the deck" : "as it was") + ".");

        }

        // inside any vine strip (six numbers each) or bed (five numbers each):
        // centre x and z, heading, length and width, grown by margin
        static bool AbInGarden(float e, float n, float margin)
        {
            // Steps in groups of six and stops before an incomplete group; only the first five
            // values of each strip are read here. Example: a strip centred at (10, 20), heading 0,
            // length 8, width 2, margin 0.5 has half-sizes 4.5 and 1.5, so the point (10.5, 24) is
            // inside.
            for (int i = 0; i + 5 < AbVineStrips.Length; i += 6)
                if (InRect(e, n, AbVineStrips[i], AbVineStrips[i + 1], AbVineStrips[i + 2],
                    AbVineStrips[i + 3] * 0.5f + margin, AbVineStrips[i + 4] * 0.5f + margin))
                    return true;
            // Beds use groups of five, in the same order as the first five values of a strip.
            for (int i = 0; i + 4 < AbBeds.Length; i += 5)
                if (InRect(e, n, AbBeds[i], AbBeds[i + 1], AbBeds[i + 2],
                    AbBeds[i + 3] * 0.5f + margin, AbBeds[i + 4] * 0.5f + margin))
                    return true;
            return false;
        }

        /// <summary>
        /// The heading is in degrees from +z towards +x. The offset is projected onto (sin a, cos
        /// a) and (cos a, -sin a). Example: heading 90, centre (0, 0), point (3, 1) gives along 3
        /// and across -1.
        /// </summary>
        static bool InRect(float e, float n, float cx, float cz, float headingDeg,
            float halfLen, float halfWid)
        {
            float a = headingDeg * Mathf.Deg2Rad;
            float dx = e - cx, dz = n - cz;
            float along = dx * Mathf.Sin(a) + dz * Mathf.Cos(a);  // along the heading
            float across = dx * Mathf.Cos(a) - dz * Mathf.Sin(a); // across it
            return Mathf.Abs(along) <= halfLen && Mathf.Abs(across) <= halfWid;
        }

        // inside the church's footprint, with a little slack
        bool AbInChurch(float e, float n)
        {
            Vector2 c = AbToChurch(e, n);
            // The 1.5 is divided by AbS before being compared with AbToChurch's values, so the
            // slack is in those same units.
            float slack = 1.5f / AbS;
            return c.x >= AbX0 - slack && c.x <= AbX1 + slack
                && c.y >= AbZ0 - slack && c.y <= AbZ1 + slack;
        }

        /// <summary>
        /// e0..e1 and n0..n1 are x and z offsets from _abFrame's world position. The clear test
        /// gets each cell centre in the same frame-relative terms. Returns the total detail density
        /// removed across all prototypes, or 0 when there is nothing to do.
        /// </summary>
        int AbClearDetail(Terrain terr, float e0, float e1, float n0, float n1,
            Func<float, float, bool> clear)
        {
            TerrainData td = terr.terrainData;
            int dw = td.detailWidth, dh = td.detailHeight;
            int np = td.detailPrototypes != null ? td.detailPrototypes.Length : 0;
            if (dw <= 0 || dh <= 0 || np == 0 || _abFrame == null) return 0;
            Vector3 o = terr.transform.position, ts = td.size;
            Vector3 f = _abFrame.position;
            // This is the width of one detail cell in metres. For example, a 1000 m terrain with a
            // detail width of 1024 has cells of about 0.977 m.
            float cx = ts.x / dw, cz = ts.z / dh;
            // Floor for the low edge and ceil for the high edge widen the block to cover partly
            // overlapped cells. Clamping keeps the block on the map.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((f.x + e0 - o.x) / cx), 0, dw - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((f.x + e1 - o.x) / cx), 0, dw - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((f.z + n0 - o.z) / cz), 0, dh - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((f.z + n1 - o.z) / cz), 0, dh - 1);
            int bw = x1 - x0 + 1, bh = z1 - z0 + 1;
            if (bw < 1 || bh < 1) return 0;
            // the cells whose centres, taken relative to the abbey frame, are to be cleared
            var mask = new bool[bh, bw];
            int any = 0;
            for (int iz = 0; iz < bh; iz++)
                for (int ix = 0; ix < bw; ix++)
                    if (clear(o.x + (x0 + ix + .5f) * cx - f.x, o.z + (z0 + iz + .5f) * cz - f.z))
                    { mask[iz, ix] = true; any++; }
            // Skips reading every detail layer when no cell qualifies.
            if (any == 0) return 0;
            int cleared = 0;
            for (int p = 0; p < np; p++)
            {
                // The layer array is indexed [z, x], matching the mask.
                int[,] d = td.GetDetailLayer(x0, z0, bw, bh, p);
                bool wrote = false;
                for (int iz = 0; iz < bh; iz++)
                    for (int ix = 0; ix < bw; ix++)
                        if (mask[iz, ix] && d[iz, ix] > 0) { cleared += d[iz, ix]; d[iz, ix] = 0; wrote = true; }
                // A layer is written back only if one of its masked cells actually had detail.
                if (wrote) td.SetDetailLayer(x0, z0, p, d);
            }
            return cleared;
        }

        static Material AbbeyStockMaterial(string matName, string texPart)
        {
            // Searches every loaded Material, including ones not in the scene. The match needs the
            // exact material name and a main texture whose name contains texPart, ignoring case.
            // Returns the first match.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name == matName && m.mainTexture != null &&
                    m.mainTexture.name.IndexOf(texPart, StringComparison.OrdinalIgnoreCase) >= 0)
                    return m;
            return null;
        }

        // every "hinge__<group>__<degrees>__<o...>" transform gets its meshes made
        // clickable leaves of that group, swinging by those degrees about y
        string AbbeyRigHinges(GameObject church)
        {
            // The static registries are emptied first, so rigging again does not pile up old
            // leaves.
            AbbeyLeaf.Groups.Clear(); AbbeyLeaf.Pieces.Clear();
            int layer = WorldButtonLayer();
            int n = 0, pieces = 0, bad = 0; var groups = new HashSet<string>();
            foreach (var t in church.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || !t.name.StartsWith("hinge__")) continue;
                try
                {
                    // Example: "hinge__door1__95__open" splits into group "door1", 95 degrees and
                    // an open flag that is true.
                    string[] p = t.name.Split(new[] { "__" }, StringSplitOptions.None);
                    if (p.Length < 4) continue;
                    string group = p[1];
                    // The invariant culture makes "92.5" parse the same in any locale. An
                    // unparsable number throws, and the catch counts the hinge as bad.
                    float y = float.Parse(p[2], CultureInfo.InvariantCulture);
                    bool open = p[3].StartsWith("o");
                    // Both "room" groups and unmatched prefixes are described as "door".
                    string desc = group.StartsWith("door") ? "church door" : group.StartsWith("room") ? "door" :
                        group.StartsWith("win") ? "window" : group.StartsWith("shut") ? "shutters" : "door";
                    int placed = 0;
                    foreach (var mf in t.GetComponentsInChildren<MeshFilter>(true))
                    {
                        if (mf.sharedMesh == null || mf.GetComponent<Renderer>() == null) continue;
                        mf.gameObject.layer = layer;
                        Bounds b = mf.sharedMesh.bounds;
                        var bc = mf.gameObject.AddComponent<BoxCollider>();
                        bc.center = b.center;
                        // Each axis of the collider is at least 5 cm, so flat panels can still be
                        // hit. Mesh-local bounds match the collider's local space.
                        bc.size = new Vector3(Mathf.Max(.05f, b.size.x), Mathf.Max(.05f, b.size.y), Mathf.Max(.05f, b.size.z));
                        var lf = mf.gameObject.AddComponent<AbbeyLeaf>();
                        if (lf == null) { bad++; continue; }
                        lf.group = group; lf.description = desc;
                        placed++; pieces++; AbbeyLeaf.AddPiece(lf);
                    }
                    // A hinge with no usable mesh is neither registered nor counted.
                    if (placed == 0) continue;
                    // The leaf swings about y by the parsed degrees.
                    AbbeyLeaf.Register(group, t, Quaternion.Euler(0f, y, 0f), open);
                    n++; groups.Add(group);
                } catch (Exception e)
                {
                    bad++;
                    if (_abNotes++ < 4)
                        Logger.LogWarning("Sailwind Farming: Aestra Abbey's hinge '" + t.name + "' - " + e.Message);
                }
            }
            return n + " hinge(s) in " + groups.Count + " group(s) rigged (" + pieces + " clickable piece(s)" +
                (bad > 0 ? ", " + bad + " NOT rigged" : "") +
                "): both church doors, the rooms' doors, the upstairs casements and the slit windows' shutters";
        }

        // the upstairs casement pairs have their hinges 0.63 m apart; each pair
        // found that way has both hinges moved out about 3 cm so the leaves fill
        // their frame. Pairs measuring otherwise are left as they are.
        string AbbeyCasementsToFrame(GameObject church)
        {
            const float hole = 0.63f;   // the pair's hinge gap
            var byRoom = new Dictionary<string, List<Transform>>();
            foreach (var t in church.GetComponentsInChildren<Transform>(true))
            {
                // Window hinges are grouped by the name part after "hinge__", so the two hinges of
                // one window share a key.
                if (t == null || !t.name.StartsWith("hinge__win")) continue;
                string[] p = t.name.Split(new[] { "__" }, StringSplitOptions.None);
                if (p.Length < 4) continue;
                List<Transform> l;
                if (!byRoom.TryGetValue(p[1], out l)) { l = new List<Transform>(); byRoom[p[1]] = l; }
                l.Add(t);
            }
            int fixedUp = 0, notFixed = 0;
            Transform root = church.transform;
            foreach (var kv in byRoom)
            {
                // Only groups of exactly two hinges are treated as a casement pair.
                if (kv.Value.Count != 2) { notFixed++; continue; } // pair unread - leave it as the model has it
                Transform a = kv.Value[0], b = kv.Value[1];
                // Positions are taken in the church root's local space, so the test does not
                // depend on where the church stands or how it is turned.
                Vector3 pa = root.InverseTransformPoint(a.position), pb = root.InverseTransformPoint(b.position);
                Vector3 d = pb - pa; float gap = d.magnitude;
                // The gap must be within 4 mm of 0.63 m and the two hinges within 1 cm of the same
                // height.
                if (Mathf.Abs(gap - hole) > 0.004f || Mathf.Abs(d.y) > 0.010f) { notFixed++; continue; }
                d /= gap;
                // a pair lying along x splits the shift slightly unevenly
                float outA = 0.030f, outB = 0.030f;
                if (Mathf.Abs(d.x) > 0.99f) { outA = d.x > 0f ? 0.031f : 0.029f; outB = d.x > 0f ? 0.029f : 0.031f; }
                // Each hinge moves away from the other along the pair's line. For example, a 0.63
                // m gap plus two 3 cm shifts gives 0.69 m.
                a.position = root.TransformPoint(pa - d * outA);
                b.position = root.TransformPoint(pb + d * outB);
                fixedUp++;
            }
            return "the upstairs casements hung at their frames' jambs: " + fixedUp +
                " window(s), each hinge moved out about 3 cm so the pair fills its frame's 0.70 m opening " +
                "and meets in the middle" + (notFixed > 0 ? "; " + notFixed + " window(s) NOT as measured - " +
                "left as the model has them" : "");
        }

        // smoothstep of x between a and b
        static float AbSmooth(float a, float b, float x)
        {
            // Needs a ≠ b. Example: with a = 0, b = 0.35 and x = 0.175, t = 0.5, which gives 0.5.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }
        // the abbey's material for one surface kind, copied from the island's
        // stock material (cached; null while that material can't be found)
        Material AbbeyGameMat(string kind, Shader sh)
        {
            // A cached null is not returned, so kinds that failed before are looked up again.
            Material m; if (_abLook.TryGetValue(kind, out m) && m != null) return m;
            // The stain is built in code, not copied from a stock material.
            if (kind == "stain") { m = AbbeyStainMat(); _abLook[kind] = m; return m; }
            string matName, texPart;
            if (kind == "wall_out" || kind == "wall_in") { matName = "cliffrock"; texPart = "cliffrock"; }
            else if (kind == "roof") { matName = "terrain"; texPart = "onsen_terrain"; }
            else if (kind == "stone") { matName = "cobblestone"; texPart = "cobblestone"; }
            else return null;
            Material stock = AbbeyStockMaterial(matName, texPart);
            // A failed lookup is not cached, so a later call searches again.
            if (stock == null) return null;
            // Works on a copy, so resetting the tiling leaves the island's own material untouched.
            Material built = new Material(stock);
            built.name = "aestra abbey " + kind + " (the island abbey's '" + stock.name + "')";
            m = built;
            m.mainTextureScale = Vector2.one; m.mainTextureOffset = Vector2.zero;
            _abLook[kind] = m;
            Logger.LogInfo("Sailwind Farming: Aestra Abbey's " + (kind == "roof" ? "roof" :
                kind == "stone" ? "steps, sills and pillars" : kind == "wall_in" ? "inside walls" : "outside walls") +
                " in the island abbey's own '" + stock.name + "' ('" + stock.mainTexture.name + "', shader '" +
                stock.shader.name + "').");
            return m;
        }

        // a transparent weathering overlay for the walls: green-grey streaks
        // over the lower part and a darker wash near the start of the texture
        static Material AbbeyStainMat()
        {
            const int w = 512, h = 256;
            float[] ochreRow = new float[w];
            for (int x = 0; x < w; x++)
                ochreRow[x] = .75f + .35f * Mathf.PerlinNoise(x * (6f / w) * .9f + 3f, 1.7f) +
                    .15f * Mathf.PerlinNoise(x * (6f / w) * 3.4f + 9f, 4.2f); // where the lower band fades out
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                // down runs from 0 on the first row to just under 1.9 on the last.
                float down = y * (1.9f / h);
                // climb is 1 on the first row and fades to 0 by down 0.35, about row 47.
                float climb = 1f - AbSmooth(0f, .35f, down);
                for (int x = 0; x < w; x++)
                {
                    float u = x * (6f / w);
                    // Example: with ochreRow at 1.0 the band fades between down 0.75 and 1.2,
                    // roughly rows 101 to 162.
                    float vGrass = 1f - AbSmooth(ochreRow[x] - .25f, ochreRow[x] + .2f, down);
                    float dense = Mathf.PerlinNoise(u * 1.8f + 11f, down * 1.8f + 3f) *
                        Mathf.PerlinNoise(u * 5.5f + 2f, down * 5.5f + 9f);
                    // The product of two noises is thresholded between 0.22 and 0.38, which gives
                    // patchy streaks only inside the band.
                    float vOchre = AbSmooth(.22f, .38f, dense) * vGrass;
                    Color self = Color.Lerp(new Color(.33f, .29f, .22f), new Color(.27f, .24f, .19f), climb);
                    Color grass = Color.Lerp(new Color(.36f, .4f, .24f), new Color(.5f, .52f, .4f),
                        Mathf.PerlinNoise(u * 2.5f + 5f, down * 2.5f));
                    Color c = Color.Lerp(self, grass, vOchre * .8f);
                    float a = Mathf.Clamp01(vGrass * (.28f + .12f * Mathf.PerlinNoise(u * 1.3f + 7f, down * 1.3f)) + climb * .25f + vOchre * .45f);
                    // With V set to clamp, the edge row is repeated past the texture's end, so
                    // keeping it clear leaves that area transparent.
                    if (y == h - 1) a = 0f; // the last row stays clear
                    c.a = a;
                    px[y * w + x] = c;
                }
            }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "aestra abbey stain" };
            tex.SetPixels32(px);
            tex.wrapModeU = TextureWrapMode.Repeat; tex.wrapModeV = TextureWrapMode.Clamp;
            // Builds the mipmaps and keeps the texture readable.
            tex.Apply(true, false);
            AlveLia.TextureLook.Sig(tex, "AbbeyStainMat");
            Material m = new Material(Shader.Find("Standard")) { name = "aestra abbey stain" };
            m.mainTexture = tex; m.color = Color.white;
            // _Mode 2 is the Standard shader's Fade mode. At runtime the blend factors, depth
            // writing and keywords must be set by hand to match it.
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 2f);
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON"); m.EnableKeyword("_ALPHABLEND_ON"); m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", .05f);
            // A queue of 2990 draws after opaque geometry and before the default transparent queue
            // at 3000.
            m.renderQueue = 2990;
            return m;
        }

        // the plain-coloured fallback for one surface kind
        static Material AbbeyPlainMat(string kind, Shader sh)
        {
            Material m = Mat(sh, null);
            m.name = "aestra abbey plain " + kind;
            // Roof is red-brown, stone is grey, and every other kind gets the wall tan.
            m.color = kind == "roof" ? new Color(.62f, .33f, .2f) : kind == "stone" ? new Color(.62f, .58f, .52f) : new Color(.72f, .66f, .55f);
            return m;
        }

        // give the waiting renderers their material once it can be had; those
        // still without one keep waiting
        void AbbeyGameMatSwap(Shader sh)
        {
            if (_abGameMatWait.Count == 0) return;
            int n = 0; var keep = new List<KeyValuePair<Renderer, string>>();
            foreach (var e in _abGameMatWait)
            {
                // Renderers destroyed since being queued test as null and are dropped.
                if (e.Key == null) continue;
                Material m = AbbeyGameMat(e.Value, sh);
                if (m != null) { e.Key.sharedMaterial = m; n++; } else keep.Add(e);
            }
            // The list is rebuilt to hold only the renderers still without a material.
            _abGameMatWait.Clear(); _abGameMatWait.AddRange(keep);
            if (n > 0) Logger.LogInfo("Sailwind Farming: Aestra Abbey given the island abbey's own look on " +
                n + " more part(s)" + (keep.Count > 0 ? " (" + keep.Count + " still waiting)" : "") + ".");
        }

        GameObject AbbeySceneryObject(Transform isl)
        {
            // Looks through every loaded scene for an active root whose IslandSceneryScene has
            // parentIslandIndex equal to AbbeyIsland, and returns the first one found.
            for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
            {
                var s = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);
                if (!s.isLoaded) continue;
                foreach (var r in s.GetRootGameObjects())
                {
                    if (r == null || !r.activeInHierarchy) continue;
                    IslandSceneryScene isc = r.GetComponent<IslandSceneryScene>();
                    if (isc != null && isc.parentIslandIndex == AbbeyIsland) return r;
                }
            }
            return null;
        }
    }
}
