/*
 * Builds procedural meshes and drives the trees that grow in planters. TsMb appends geometry to
 * shared vertex, normal, UV and triangle lists through Box, Sheet, Face, Poly and Log. Each of
 * these picks triangle winding from a given normal rather than from corner order, and Mesh or Make
 * then turns the lists into a Unity mesh. TreePlanter sits on a ship item. Once a sold item with
 * no kind is dropped and comes to rest, it asks the plugin for a place. While watered and in
 * season, it turns game hours into ripe days. About once a second it refreshes the item's text,
 * the planter mesh, the colliders, the tree model, its scale, the fruit and the bloom. PlGame and
 * PlKind are plain data holders.
 */
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        internal sealed partial class TsMb
        {
            /// <summary>
            /// Takes two opposite corners in any order; Min/Max sort them per axis, so lo=(1,0,0),
            /// hi=(0,2,1) gives a=(0,0,0), b=(1,2,1).
            /// </summary>
            public void Box(Vector3 lo, Vector3 hi)
            {
                Vector3 a = Vector3.Min(lo, hi), b = Vector3.Max(lo, hi);
                // A box thinner than 0.001 on any axis adds nothing, rather than degenerate faces.
                if (b.x - a.x < 0.001f || b.y - a.y < 0.001f || b.z - a.z < 0.001f) return;
                // Six faces: top, bottom, +x, -x, +z, -z. Quad fixes the winding from each normal,
                // so the corner order here need not be consistent.
                Quad(new Vector3(a.x, b.y, a.z), new Vector3(a.x, b.y, b.z), new Vector3(b.x, b.y, b.z), new Vector3(b.x, b.y, a.z), Vector3.up, Vector3.right, Vector3.forward);
                Quad(new Vector3(a.x, a.y, a.z), new Vector3(a.x, a.y, b.z), new Vector3(b.x, a.y, b.z), new Vector3(b.x, a.y, a.z), Vector3.down, Vector3.right, Vector3.forward);
                Quad(new Vector3(b.x, a.y, a.z), new Vector3(b.x, a.y, b.z), new Vector3(b.x, b.y, b.z), new Vector3(b.x, b.y, a.z), Vector3.right, Vector3.forward, Vector3.up);
                Quad(new Vector3(a.x, a.y, a.z), new Vector3(a.x, a.y, b.z), new Vector3(a.x, b.y, b.z), new Vector3(a.x, b.y, a.z), Vector3.left, Vector3.forward, Vector3.up);
                Quad(new Vector3(a.x, a.y, b.z), new Vector3(b.x, a.y, b.z), new Vector3(b.x, b.y, b.z), new Vector3(a.x, b.y, b.z), Vector3.forward, Vector3.right, Vector3.up);
                Quad(new Vector3(a.x, a.y, a.z), new Vector3(b.x, a.y, a.z), new Vector3(b.x, b.y, a.z), new Vector3(a.x, b.y, a.z), Vector3.back, Vector3.right, Vector3.up);
            }
            /// <summary>
            /// Makes a slab of depth thick: the given quad, a copy shifted along the flipped
            /// normal, and four edge walls joining them.
            /// </summary>
            public void Sheet(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float thick)
            {
                Vector3 nrm = Vector3.Cross(p1 - p0, p3 - p0).normalized;
                // Flipping the normal upward makes the slab always extend below the given quad,
                // whatever order the corners come in; a vertical sheet is left as the cross
                // product gives it.
                if (nrm.y < 0f) nrm = -nrm;
                Vector3 u = (p3 - p0).normalized, v = (p1 - p0).normalized;
                Vector3 off = nrm * thick;
                Quad(p0, p1, p2, p3, nrm, u, v);
                Quad(p0 - off, p1 - off, p2 - off, p3 - off, -nrm, u, v);
                Vector3[] c = new Vector3[] { p0, p1, p2, p3 };
                for (int e = 0; e < 4; e++)
                {
                    Vector3 a = c[e], b = c[(e + 1) % 4];
                    Vector3 ex = (b - a).normalized;
                    Vector3 side = Vector3.Cross(ex, nrm);
                    // The wall normal is turned to point away from the midpoint of the p0-p2
                    // diagonal, so every wall faces outward.
                    if (Vector3.Dot(side, a - (p0 + p2) * 0.5f) < 0f) side = -side;
                    Quad(a, b, b - off, a - off, side, ex, nrm);
                }
            }
            /// <summary>
            /// Appends four vertices sharing one flat normal, with UVs from Uv, then two triangles
            /// over them.
            /// </summary>
            private void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 normal, Vector3 u, Vector3 v)
            {
                int start = _v.Count;
                Vector3[] c = new Vector3[] { p0, p1, p2, p3 };
                for (int e = 0; e < 4; e++)
                {
                    _v.Add(c[e]);
                    _n.Add(normal);
                    _uv.Add(Uv(c[e], u, v));
                }
                // If the p0,p1,p2 cross product agrees with normal, the corners are used in order
                // (0,1,2),(0,2,3); otherwise both triangles are reversed. The same quad given in
                // either direction therefore faces the same way.
                if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), normal) > 0f)
                {
                    _t.Add(start); _t.Add(start + 1); _t.Add(start + 2);
                    _t.Add(start); _t.Add(start + 2); _t.Add(start + 3);
                }
                else
                {
                    _t.Add(start); _t.Add(start + 2); _t.Add(start + 1);
                    _t.Add(start); _t.Add(start + 3); _t.Add(start + 2);
                }
            }
            /// <summary>
            /// Public entry to Quad for callers that supply their own normal and texture axes.
            /// </summary>
            public void Face(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 normal, Vector3 u, Vector3 v)
            {
                Quad(p0, p1, p2, p3, normal, u, v);
            }
            // A convex planar face of any arity: fan from the first vertex.
            public void Poly(Vector3[] p, Vector3 normal, Vector3 u, Vector3 v)
            {
                // Fewer than three points adds nothing.
                if (p == null || p.Length < 3) return;
                int start = _v.Count;
                foreach (Vector3 x in p)
                {
                    _v.Add(x);
                    _n.Add(normal);
                    _uv.Add(Uv(x, u, v));
                }
                // Winding is judged from the first three points only, so the polygon must be
                // planar. Five points fan into (0,1,2),(0,2,3),(0,3,4).
                bool ccw = Vector3.Dot(Vector3.Cross(p[1] - p[0], p[2] - p[0]), normal) > 0f;
                for (int i = 1; i + 1 < p.Length; i++)
                {
                    if (ccw)
                    {
                        _t.Add(start); _t.Add(start + i); _t.Add(start + i + 1);
                    }
                    else
                    {
                        _t.Add(start); _t.Add(start + i + 1); _t.Add(start + i);
                    }
                }
            }
            // A tube from a to b with capped ends.
            public void Log(Vector3 a, Vector3 b, float r, int sides, TsMb caps)
            {
                Vector3 dir = b - a;
                // A zero-length axis or fewer than three sides adds nothing, and the lists are
                // left unchanged.
                if (dir.sqrMagnitude < 0.0001f || sides < 3) return;
                dir.Normalize();
                // The reference vector switches to right when the axis is near vertical, so the
                // cross product never comes from near-parallel vectors.
                Vector3 right = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.9f ? Vector3.right : Vector3.up).normalized, up = Vector3.Cross(dir, right);
                Vector3[] ring = new Vector3[sides], ringB = new Vector3[sides];
                for (int i = 0; i < sides; i++)
                {
                    // The half-step offset puts ring points at half angles; with four sides they
                    // sit at 45, 135, 225 and 315 degrees.
                    float ang = (i + 0.5f) * Mathf.PI * 2f / sides;
                    Vector3 rad = (right * Mathf.Cos(ang) + up * Mathf.Sin(ang)) * r;
                    ring[i] = a + rad;
                    ringB[i] = b + rad;
                }
                float wrap = Mathf.PI * 2f * r;
                float len = (b - a).magnitude;
                // anchor (0 to 50) and off (0 to 7) come from the log's start position, so logs in
                // different places start at different points on the texture.
                float anchor = Mathf.Repeat(a.x * 1.37f + a.y * 2.11f + a.z * 0.73f, 50f);
                float off = Mathf.Repeat(a.x * 0.61f + a.z * 1.29f, 7f);
                int start = _v.Count;
                // Runs sides+1 columns. The last one repeats the first angle but with around = off
                // + wrap, so the texture runs on across the seam instead of jumping back. Each
                // column adds an a-end vertex at start+2i and a b-end vertex at start+2i+1.
                for (int i = 0; i <= sides; i++)
                {
                    float ang = (i + 0.5f) * Mathf.PI * 2f / sides;
                    Vector3 thru = right * Mathf.Cos(ang) + up * Mathf.Sin(ang);
                    float around = off + wrap * i / sides;
                    _v.Add(a + thru * r);
                    _n.Add(thru);
                    // _turned chooses whether the length of the log runs along V or along U;
                    // distances are divided by _tile and _tileV to set repeats.
                    _uv.Add(_turned ? new Vector2(around / _tile, anchor / _tileV) : new Vector2(anchor / _tile, around / _tileV));
                    _v.Add(b + thru * r);
                    _n.Add(thru);
                    _uv.Add(_turned ? new Vector2(around / _tile, (anchor + len) / _tileV) : new Vector2((anchor + len) / _tile, around / _tileV));
                }
                for (int i = 0; i < sides; i++)
                {
                    int v0 = start + i * 2;
                    Vector3 p0 = _v[v0], p1 = _v[v0 + 2], p2 = _v[v0 + 3];
                    // The winding test uses the summed normals of the two neighbouring columns as
                    // the outward direction for that strip.
                    if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), _n[v0] + _n[v0 + 2]) > 0f)
                    {
                        _t.Add(v0); _t.Add(v0 + 2); _t.Add(v0 + 3);
                        _t.Add(v0); _t.Add(v0 + 3); _t.Add(v0 + 1);
                    }
                    else
                    {
                        _t.Add(v0); _t.Add(v0 + 3); _t.Add(v0 + 2);
                        _t.Add(v0); _t.Add(v0 + 1); _t.Add(v0 + 3);
                    }
                }
                // Caps go into a separate builder when one is given, so they can get another
                // material. The cap at a faces -dir and the cap at b faces dir.
                TsMb t = caps ?? this;
                t.CapAt(ring, a, -dir, right, up, r);
                t.CapAt(ringB, b, dir, right, up, r);
            }
            private void CapAt(Vector3[] ring, Vector3 centre, Vector3 normal, Vector3 u, Vector3 v, float r)
            {
                int start = _v.Count;
                foreach (Vector3 p in ring)
                {
                    _v.Add(p);
                    _n.Add(normal);
                    Vector3 d = p - centre;
                    // Planar UVs around the centre: a point at radius r lands 0.5 ± 1/2.2 (about
                    // 0.05 to 0.95). The 0.01 floor keeps a near-zero radius from dividing by
                    // zero.
                    _uv.Add(new Vector2(0.5f + Vector3.Dot(d, u) / (2.2f * Mathf.Max(0.01f, r)), 0.5f + Vector3.Dot(d, v) / (2.2f * Mathf.Max(0.01f, r))));
                }
                // Fans from ring[0], with the same first-three-points winding test as Poly.
                bool ccw = Vector3.Dot(Vector3.Cross(ring[1] - ring[0], ring[2] - ring[0]), normal) > 0f;
                for (int i = 1; i + 1 < ring.Length; i++)
                {
                    if (ccw)
                    {
                        _t.Add(start); _t.Add(start + i); _t.Add(start + i + 1);
                    }
                    else
                    {
                        _t.Add(start); _t.Add(start + i + 1); _t.Add(start + i);
                    }
                }
            }
            public Mesh Mesh(string name)
            {
                Mesh m = new Mesh { name = "tamarack camp " + name };
                // 16-bit indices cannot address more than 65535 vertices, so larger meshes switch
                // to 32-bit.
                if (_v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
                m.SetVertices(_v);
                m.SetNormals(_n);
                m.SetUVs(0, _uv);
                m.SetTriangles(_t, 0);
                m.RecalculateBounds();
                // When Own is set, the new mesh is also added to it.
                if (Own != null)
                {
                    Own.Add(m);
                }
                return m;
            }
            /// <summary>
            /// Returns null when nothing was built, so callers must check before using the object.
            /// </summary>
            public GameObject Make(Transform parent, string name, Material mat)
            {
                if (_v.Count == 0) return null;
                GameObject go = new GameObject(name);
                // false keeps the child's local transform as identity under the parent.
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = Mesh(name);
                go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                return go;
            }
        }
        internal sealed class TreePlanter : MonoBehaviour
        {
            internal ShipItem Item { get { if (_item == null) _item = GetComponent<ShipItem>(); return _item; } }
            /// <summary>
            /// kind -1 means no kind has been chosen yet; planted is the game day of planting and
            /// ripe counts watered days.
            /// </summary>
            internal int kind = -1, planted, place, ripe;
            internal float size;
            /// <summary>
            /// -2 can never equal kind, so the first Refresh always takes the rebuild path.
            /// </summary>
            private int _shownKind = -2;
            private int _lookVer = -1;          // the look version this planter last applied (-1 = never)
            private int _region = -2;           // the climate region this planter stands in (-2 = not read yet)
            /// <summary>
            /// _retry holds back a rebuild after a failed tree build.
            /// </summary>
            private float _nextLook = 0f, _retry;
            private ShipItem _item;
            private Transform _tree;
            private GameObject _fruit, _bloom;
            private float _treeH = 1f, _askAt;
            private bool _wasHeld;
            private float _fit = -1f, _shownScale = -1f, _shownSize = -1f;
            private bool _shownFruit = true, _shownBloom = true;
            /// <summary>
            /// A size at or below 0.01 falls back to PlLoose.
            /// </summary>
            internal float Size { get { return size > 0.01f ? size : PlLoose; } }
            private void Update()
            {
                ShipItem item = Item;
                if (item == null) return;
                // A sold planter with no kind tracks being held. Being held registers it as this
                // frame's held planter; letting go schedules a place request 0.9 s later.
                if (kind < 0 && item.sold)
                {
                    if (item.held != null) { _wasHeld = true; _askAt = 0f; _plHeldP = this; _plHeldFrame = Time.frameCount; }
                    else if (_wasHeld) { _wasHeld = false; _askAt = Time.time + 0.9f; }
                    else if (_askAt > 0f && Time.time >= _askAt)
                    {
                        // Ask only once the item has come to rest.
                        bool settled = true;
                        try
                        {
                            ItemRigidbody r = item.GetItemRigidbody();
                            // 0.0025 is a speed of 0.05 units per second, squared. A body moving
                            // faster than that delays the request another 0.4 s.
                            if (r != null && r.GetBody() != null && r.GetBody().velocity.sqrMagnitude > 0.0025f) settled = false;
                        }
                        catch (Exception) { }
                        if (settled) { _askAt = 0f; if (Instance != null) Instance.PlanterAsk(this); }
                        else _askAt = Time.time + 0.4f;
                    }
                }
                // Fruiting planters use item.amount as an hour counter and item.health as water,
                // and only while they sit unheld.
                if (Fruiting && item.sold && item.held == null)
                {
                    try
                    {
                        Sun sun = Sun.sun;
                        if (sun != null && !Sun.SunPaused() && !GameState.currentlyLoading && !Ready && Grown >= 0.5f && item.health >= 1f && InSeasonHere())
                        {
                            // Game hours are real seconds times the sun's timescale. From amount
                            // 23, a 2-hour step makes 25: one ripe day, amount 1, health down by
                            // 1.
                            item.amount += Time.deltaTime * sun.timescale;
                            // Each 24 hours of game time that builds up uses one unit of water and
                            // counts one ripe day. It stops when the planter runs dry or the fruit
                            // is ready.
                            while (item.amount >= 24f && item.health >= 1f && !Ready) { item.amount -= 24f; item.health = Mathf.Max(0f, item.health - 1f); ripe++; }
                            // When the loop stopped because the planter is dry or ready, the
                            // leftover is capped below 24 so hours do not pile up.
                            if (item.amount >= 24f) item.amount = 23.99f;
                        }
                    }
                    catch (Exception) { }
                }
                if (Time.time >= _nextLook)
                {
                    // Refresh runs about once a second. Its failures are logged at most six times,
                    // counted on the plugin's _plNotes.
                    _nextLook = Time.time + 1f;
                    try { Refresh(); }
                    catch (Exception e) { if (Instance != null && Instance._plNotes++ < 6) Instance.Logger.LogWarning("Merchant Landholdings: a tree planter - " + e.Message); }
                }
            }
            private PlKind Kind { get { return PlKindOf(kind); } }
            private bool Fruiting { get { PlKind k = Kind; return k != null && k.line >= 0; } }
            /// <summary>
            /// Growth is the fraction of a quarter year since planting, with span at least 1. With
            /// YearLen 120, span is 30, so 15 days after planting gives 0.5.
            /// </summary>
            internal float Grown { get { if (kind < 0 || Instance == null) return 0f; float span = Mathf.Max(1, Instance.YearLen() / 4); return Mathf.Clamp01((float)(GameState.day - planted) / span); } }
            internal bool Ready { get { return Fruiting && Instance != null && ripe >= Instance.PlRipeDays; } }
            private bool InSeasonHere()
            {
                PlKind k = Kind;
                // Non-fruiting kinds, planters with a place other than 0, or a missing plugin
                // count as always in season.
                if (k == null || k.line < 0 || place != 0 || Instance == null) return true;
                if (_region == -2)
                    _region = RegionNear(base.transform.position);
                return _region < 0 || Instance.InSeasonIn(k.line, GameState.day, _region);
            }
            internal string Status()
            {
                PlKind k = Kind;
                if (k == null)
                {
                    ShipItem it = Item;
                    return it == null || it.sold ? "Pick it up and press the use key to choose its place." : "";
                }
                float g = Grown;
                // With g = 0.42 and place 0 this reads "A young <name>, 42% grown."; at 0.999 or
                // above it says full grown.
                string grew = (g >= 0.999f ? "A " : "A young ") + k.name.ToLower() + (g >= 0.999f ? ", full grown" : ", " + Mathf.FloorToInt(g * 100f) + "% grown") + (place != 0 ? ", kept small." : ".");
                if (k.line < 0) return grew + "\nFor show: it needs no water.";
                ShipItem item = Item;
                string wet = "Water: " + (item != null ? item.health : 0f).ToString("0") + " / " + PlWater.ToString("0") + "\n";
                // The checks run in order: ready, too young, out of season, then dry. Only the
                // first that holds is reported.
                if (Ready) return wet + grew + "\nFruit ready (use with an empty hand to pick).";
                if (g < 0.5f) return wet + grew + "\nToo young to bear fruit yet.";
                if (!InSeasonHere()) return wet + grew + "\nDormant - out of season.";
                if (item != null && item.health < 1f) return wet + grew + "\nDormant - dry. Water it from a bottle.";
                // 6 is shown as the target only when the plugin instance is missing.
                return wet + grew + "\nFruit ripening (" + ripe + " of " + (Instance != null ? Instance.PlRipeDays : 6) + " watered days).";
            }
            internal void Adopt(Transform tree, GameObject fruit, GameObject bloom, float tall)
            {
                // The old tree is destroyed only when a different one replaces it.
                if (_tree != null && _tree != tree) UnityEngine.Object.Destroy(_tree.gameObject);
                _tree = tree;
                _fruit = fruit;
                _bloom = bloom;
                _treeH = Mathf.Max(0.3f, tall);
                _shownKind = kind;
                // Resetting the shown values forces the next Refresh to reapply scale, size and
                // roof fit. _shownFruit and _shownBloom are set to true so fruit and bloom get
                // switched off unless they should show.
                _shownScale = -1f;
                _fit = -1f;
                _shownFruit = true;
                _shownBloom = true;
                _shownSize = -1f;
            }
            internal void Refresh()
            {
                ShipItem item = Item;
                if (item == null) return;
                string hint = Status();
                if (item.description != hint) item.description = hint;
                // A changed kind rebuilds the tree, but only once any retry delay from a failed
                // build has passed.
                if (kind != _shownKind && Time.time >= _retry)
                {
                    if (_tree != null)
                    {
                        UnityEngine.Object.Destroy(_tree.gameObject);
                        _tree = null;
                        _fruit = null;
                        _bloom = null;
                    }
                    _shownKind = kind;
                    _shownScale = -1f;
                    _fit = -1f;
                    PlKind k = Kind;
                    if (k != null && Instance != null)
                    {
                        try
                        {
                            if (k.game != null) Instance.PlanterGameTrees(true);
                            float tall, reach;
                            GameObject pf, pb;
                            Transform tr = Instance.PlanterTreeBuild(this, k, place != 0, out pf, out pb, out tall, out reach);
                            Adopt(tr, pf, pb, tall);
                        }
                        catch (Exception) { _shownKind = -2; _retry = Time.time + 20f; throw; }
                    }
                }
                float t = Size;
                // The planter mesh, materials and colliders are reapplied when the shared look
                // version changes or the size moves by more than 0.0005.
                if (_lookVer != _plLookVer || Mathf.Abs(t - _shownSize) > 0.0005f)
                {
                    _lookVer = _plLookVer;
                    _shownSize = t;
                    if (Instance != null)
                    {
                        MeshFilter mf = GetComponent<MeshFilter>();
                        MeshRenderer mr = GetComponent<MeshRenderer>();
                        if (mf != null) mf.sharedMesh = Instance.PlanterMeshAt(t);
                        if (mr != null) mr.sharedMaterials = Instance.PlanterMats();
                    }
                    BoxCollider box = GetComponent<BoxCollider>();
                    if (box != null) PlanterBox(box, t);
                    try
                    {
                        ItemRigidbody r = item.GetItemRigidbody();
                        BoxCollider bodyBox = r != null ? r.GetComponent<BoxCollider>() : null;
                        if (bodyBox != null) PlanterBox(bodyBox, t);
                    }
                    catch (Exception) { }
                    // The tree sits at PlHE scaled by the size, lowered by 0.02.
                    if (_tree != null) _tree.localPosition = new Vector3(0f, PlHE * t - 0.02f, 0f);
                }
                if (_tree == null) return;
                // For a planter with a place other than 0, fit is computed once: clearance under
                // the roof minus 0.15, over the tree height, clamped to 0.3 to 1. A roof at 1.35
                // with a tree height of 2 gives 0.6; no roof (float.MaxValue) gives 1.
                if (place != 0 && _fit < 0f)
                {
                    float roof = PlanterRoof(base.transform, _tree.position + Vector3.up * 0.05f);
                    _fit = roof < float.MaxValue ? Mathf.Clamp((roof - 0.15f) / _treeH, 0.3f, 1f) : 1f;
                }
                float gr = Grown;
                float fit = place != 0 ? _fit : 1f;
                // Scale grows from 0.15 (0.3 when placed) to 1 with growth, times fit. Unplaced at
                // growth 0.5 this gives 0.575.
                float scale = Mathf.Lerp(place != 0 ? 0.3f : 0.15f, 1f, gr) * Mathf.Max(0.1f, fit);
                if (Mathf.Abs(scale - _shownScale) > 0.002f)
                {
                    _shownScale = scale;
                    _tree.localScale = Vector3.one * scale;
                }
                bool ready = Ready;
                if (_fruit != null && ready != _shownFruit)
                {
                    _shownFruit = ready;
                    _fruit.SetActive(ready);
                }
                // Blossom shows while fruit is ripening: grown at least halfway, watered, in
                // season and not yet ready.
                bool bloom = !ready && Fruiting && gr >= 0.5f && item.health >= 1f && InSeasonHere();
                if (_bloom != null && bloom != _shownBloom)
                {
                    _shownBloom = bloom;
                    _bloom.SetActive(bloom);
                }
            }
        }
        /// <summary>
        /// Holds a model, its height and radius, and a foot point.
        /// </summary>
        private sealed class PlGame
        {
            public GameObject go;
            public float height, radius;
            public Vector3 foot;
        }
        private sealed class PlKind
        {
            public int id;
            public string name;
            /// <summary>
            /// When game is set, Refresh calls PlanterGameTrees(true) before building the tree.
            /// </summary>
            public string game;
            public string about;
            public bool small;
            public float tall;
            /// <summary>
            /// line -1 marks a kind grown only for show: it needs no water and bears no fruit.
            /// </summary>
            public int line = -1;
        }
    }
}
