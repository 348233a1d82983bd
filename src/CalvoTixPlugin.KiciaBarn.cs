/*
 * Builds and runs a barn that can be bought like a house at the bay farm, and holds the helpers
 * that measure and move items resting near it. BindKiciaBarn creates the estate record and its
 * floor volume. EnsureKiciaBarnEstate gives the estate a saveable, purchasable house object under
 * its save number once the save manager and the island exist. KiciaBarnTick builds the barn on an
 * island build turn, ticks the estate, and keeps trying to cut out the scenery house the barn
 * stands on. The static helpers take an item's world box from its colliders and mesh, find the
 * surface under it with a downward box cast, judge whether it has sunk, and move it together with
 * its rigidbody.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using AlveLia;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Casts a thin flat box straight down from `from` above baseY, over from + 0.03, on every
        /// layer and including triggers, and keeps the nearest hit that is not the item's own
        /// collider and is solid. It returns the bottom of the cast box at that hit, or baseY if
        /// nothing is hit or the surface is no more than 0.01 above baseY. Example: baseY 1, from
        /// 0.5, so the origin is at y 1.5; a hit at 0.3 gives 1.5 - 0.3 - 0.005 = 1.195, which is
        /// returned.
        /// </summary>
        private static float KeptLand(ShipItem it, Bounds b, Vector3 at, float baseY, float from, out string on) {
            on = null;
            // The box is 85% of the item's half-width and half-depth (never under 0.02) and only
            // 0.005 high, so it keeps inside the item's footprint.
            Vector3 h = new Vector3(Mathf.Max(0.02f, b.extents.x * 0.85f), 0.005f, Mathf.Max(0.02f, b.extents.z * 0.85f));
            Vector3 o = new Vector3(at.x, baseY + from, at.z);
            float d = float.MaxValue; Collider c = null;
            foreach (RaycastHit rh in Physics.BoxCastAll(o, h, Vector3.down, Quaternion.identity, from + 0.03f, ~0, QueryTriggerInteraction.Collide)) {
                // Unity reports distance 0 for colliders that already overlap the box where the
                // cast starts, so those are dropped along with the item's own and non-solid
                // colliders.
                if (rh.collider == null || rh.distance <= 0f || Mine(rh.collider, it) || !Solid(rh.collider)) continue;
                if (rh.distance < d) { d = rh.distance; c = rh.collider; }
            }
            if (c == null) return baseY;
            float y = o.y - d - h.y;
            if (y <= baseY + 0.01f) return baseY;
            ShipItem on2 = c.GetComponent<ShipItem>();
            // A hit collider with no ShipItem of its own is looked up through its parent
            // ItemRigidbody, so `on` can still name the item it belongs to.
            if (on2 == null) { ItemRigidbody ir = c.GetComponentInParent<ItemRigidbody>(); if (ir != null) on2 = ir.GetShipItem(); }
            on = on2 != null ? "'" + on2.name + "'" : "what stands there ('" + c.name + "')";
            return y;
        }
        /// <summary>
        /// Builds a world box from the item's own colliders and from those on direct children
        /// tagged ItemSubcollider. Returns false when none of them adds a point. `exact` turns
        /// false once a capsule or a mesh's stored bounds is used, because those boxes are rougher
        /// than the shape. `low` is the box bottom, lowered to the item's mesh when that reaches a
        /// little lower.
        /// </summary>
        private static bool ThingBox(ShipItem it, out Bounds b, out float low, out bool exact) {
            b = default(Bounds); low = 0f; exact = true;
            bool any = false;
            List<Collider> cols = new List<Collider>(it.GetComponents<Collider>());
            foreach (Transform t in it.transform)
                if (t != null && t.CompareTag("ItemSubcollider")) cols.AddRange(t.GetComponents<Collider>());
            foreach (Collider c in cols) {
                if (c == null) continue;
                // a collider's bounds in its own local frame, not Collider.bounds: the
                // world AABB bloats for a thing turned 45 degrees
                Bounds lb;
                BoxCollider box = c as BoxCollider;
                SphereCollider sph = c as SphereCollider;
                CapsuleCollider cap = c as CapsuleCollider;
                MeshCollider mcol = c as MeshCollider;
                if (box != null) lb = new Bounds(box.center, box.size);
                else if (sph != null) lb = new Bounds(sph.center, Vector3.one * sph.radius * 2f);
                else if (cap != null) {
                    Vector3 sz = Vector3.one * cap.radius * 2f;
                    // Index 0, 1 or 2 of `direction` is the capsule's long axis. Along that axis
                    // the size is its height, but never less than its diameter.
                    sz[cap.direction] = Mathf.Max(cap.height, cap.radius * 2f);
                    lb = new Bounds(cap.center, sz);
                    exact = false;
                }
                else {
                    // a mesh collider: its own vertices where they can be read, else its mesh's box
                    if (mcol == null || mcol.sharedMesh == null || MeshPoints(mcol.sharedMesh, c.transform, ref b, ref any)) continue;
                    lb = mcol.sharedMesh.bounds;
                    exact = false;
                }
                Corners(c.transform, lb, ref b, ref any);
            }
            if (!any) return false;
            low = b.min.y;
            // the thing's own mesh may reach a little lower than its colliders
            MeshFilter mf = it.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) {
                Bounds mb = default(Bounds);
                bool mAny = false;
                float r;
                // Uses the world positions of the mesh's vertices when they can be read; otherwise
                // the lowest of the eight world corners of the mesh's stored bounds.
                if (MeshPoints(mf.sharedMesh, it.transform, ref mb, ref mAny)) r = mb.min.y;
                else {
                    Bounds s = mf.sharedMesh.bounds;
                    r = float.MaxValue;
                    for (int k = 0; k < 8; k++)
                        r = Mathf.Min(r, it.transform.TransformPoint(new Vector3((k & 1) == 0 ? s.min.x : s.max.x, (k & 2) == 0 ? s.min.y : s.max.y, (k & 4) == 0 ? s.min.z : s.max.z)).y);
                }
                // The mesh only lowers `low` when it lies less than 0.3 below the colliders.
                // Example: colliders at 1.00 and mesh at 0.85 give 0.85, but a mesh at 0.60 leaves
                // 1.00.
                if (r < low && low - r < 0.3f) low = r;
            }
            return true;
        }
        /// <summary>
        /// Returns false without touching b for a null, unreadable or empty mesh, or one whose
        /// vertices throw when read. Otherwise it adds every vertex in world space. `any` is shared
        /// with the caller, so the first point added anywhere starts the bounds.
        /// </summary>
        private static bool MeshPoints(Mesh m, Transform t, ref Bounds b, ref bool any) {
            if (m == null || !m.isReadable) return false;
            Vector3[] vs;
            try { vs = m.vertices; } catch (Exception) { return false; }
            if (vs == null || vs.Length == 0) return false;
            Matrix4x4 mx = t.localToWorldMatrix;
            for (int i = 0; i < vs.Length; i++) {
                Vector3 p = mx.MultiplyPoint3x4(vs[i]);
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                else b.Encapsulate(p);
            }
            return true;
        }
        private static bool SurelyUnder(ShipItem it, float under, bool exact, float surface) {
            // Sinking of 0.025 m or less never counts. A box from exact colliders counts past
            // that. A rougher box needs more than 0.15, or the item's pivot below the surface.
            if (under <= KeptUnder) return false;
            return exact || under > 0.15f || it.transform.position.y < surface;
        }
        /// <summary>
        /// Bits 0, 1 and 2 of i choose min or max on x, y and z, so i = 0..7 visits all eight
        /// corners. Each corner is placed in the world through t, so the box follows the collider's
        /// rotation.
        /// </summary>
        private static void Corners(Transform t, Bounds lb, ref Bounds b, ref bool any) {
            for (int i = 0; i < 8; i++) {
                Vector3 p = t.TransformPoint(new Vector3((i & 1) == 0 ? lb.min.x : lb.max.x, (i & 2) == 0 ? lb.min.y : lb.max.y, (i & 4) == 0 ? lb.min.z : lb.max.z));
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                else b.Encapsulate(p);
            }
        }
        /// <summary>
        /// Moves the item by delta and copies its position and rotation onto its separate
        /// ItemRigidbody object and body. A body that is not kinematic also loses its velocity and
        /// spin, so it does not keep moving after the shift.
        /// </summary>
        private static void MoveThing(ShipItem it, Vector3 delta) {
            it.transform.position += delta;
            ItemRigidbody ir = it.itemRigidbodyC;
            if (ir != null) {
                ir.transform.position = it.transform.position;
                ir.transform.rotation = it.transform.rotation;
                Rigidbody rb = ir.GetBody();
                if (rb != null) {
                    rb.position = it.transform.position;
                    if (!rb.isKinematic) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                }
            }
            // SyncTransforms lets later casts in the same frame see the new position. Any failure
            // here is ignored.
            try { Physics.SyncTransforms(); } catch (Exception) { }
        }
        private void BindKiciaBarn() {
            _kiciaBarnSale = Config.Bind("Kicia Bay farm", "Barn for sale", true, "The barn by the orange grove at Kicia Bay (it stands where one of the town's small houses stood) can be bought like a house: a for sale board on its door, the doors shut until it is paid; once yours, things left in it are saved there. Off: its doors open to anyone (what was stored in it is kept).");
            // The estate has the floor band y0 = 2 to y1 = 11 and a sale switch, a price from 1 to
            // 100000 gold, and a save number that defaults to 235.
            _kBarn = new MaleficEstate {
                name = "Sailwind Farming (Kicia Bay barn)", what = "the barn", place = "Kicia Bay", sale = _kiciaBarnSale, y0 = 2f, y1 = 11f,
                price = Config.Bind("Kicia Bay farm", "Barn price in gold", 150, new ConfigDescription("What the board on the barn's door asks, in gold.", new AcceptableValueRange<int>(1, 100000))),
                number = SaveBlock.Adopted(Config, "Kicia Bay farm", "Barn save number", 235, "barn", "the Kicia Bay barn", null)
            };
            // The volume reaches 0.5 m past the walls on three sides and 1.2 m on the +x side.
            // Example: a width of 8 gives x from -4.5 to 5.2.
            _kBarn.volume = TurnedRect(KiciaBarnAt[0], KiciaBarnAt[1], KiciaBarnAt[2], -KiciaBarnAt[3] * 0.5f - 0.5f, KiciaBarnAt[3] * 0.5f + 1.2f, -KiciaBarnAt[4] * 0.5f - 0.5f, KiciaBarnAt[4] * 0.5f + 0.5f);
        }
        /// <summary>
        /// Can be called again and again: it returns quietly while the save manager or the island
        /// is missing, and does nothing once the object exists or the estate is marked dead. Each
        /// check that fails marks the estate dead, so it is not tried again this game.
        /// </summary>
        internal void EnsureKiciaBarnEstate() {
            MaleficEstate est = _kBarn;
            if (est == null || SaveLoadManager.instance == null || est.go != null || est.dead) return;
            Transform isl = KiciaIslandObject();
            if (isl == null) return;
            SaveableObject[] objs = SaveLoadManager.instance.GetCurrentObjects();
            int n = est.number.Value;
            // Number 0 is refused too, so valid numbers run from 1 to the table length minus one.
            if (objs == null || n <= 0 || n >= objs.Length) {
                Logger.LogWarning("CalvoTix: the save table has " + (objs == null ? 0 : objs.Length).ToString() + " places; number " + n.ToString() + " is outside it - the barn at Kicia Bay cannot be saved.");
                est.dead = true;
                return;
            }
            if (n >= 241 && n <= 246) {
                Logger.LogWarning("CalvoTix: save number " + n.ToString() + " is one of 241 to 246, kept for ships' parts moved off the game's houses' numbers - the barn at Kicia Bay is NOT for sale. Choose a number outside them in F1 > Kicia Bay farm and restart.");
                est.dead = true;
                return;
            }
            // Any other setting or estate of this plugin with the same number blocks it.
            bool taken = (_saveNumber != null && n == _saveNumber.Value) || (_barnNumber != null && n == _barnNumber.Value);
            foreach (MaleficEstate other in new MaleficEstate[] { _mHouse, _mBarn, _fHouse, _fBarn, _sHouse, _sBarnW, _sBarnE, _kHouse })
                if (other != null && other.number != null && n == other.number.Value) taken = true;
            if (taken) {
                Logger.LogWarning("CalvoTix: save number " + n.ToString() + " is set for another of this mod's buildings too - the barn at Kicia Bay is NOT for sale. Give it its own number in F1 > Kicia Bay farm and restart.");
                est.dead = true;
                return;
            }
            if (objs[n] != null) {
                Logger.LogWarning("CalvoTix: save number " + n.ToString() + " is already held by '" + objs[n].name + "' - the barn at Kicia Bay is NOT for sale. Choose another number in F1 > Kicia Bay farm and restart.");
                est.dead = true;
                return;
            }
            GameObject go = null;
            try {
                go = new GameObject(est.name);
                // The object is built inactive, so its components wait until SetActive(true) to
                // start. By then sceneIndex, price, the UI and the volume are all set.
                go.SetActive(false);
                go.transform.SetParent(isl, false);
                Vector3 ls = isl.lossyScale;
                // Scaling by the inverse of the island's world scale keeps the barn's world scale
                // at 1. The 0.001 floor avoids dividing by zero.
                go.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x), 1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));
                go.transform.rotation = Quaternion.identity;
                go.transform.position = isl.position;
                // A failed tag only logs a warning. As its message says, things left inside are
                // then not kept.
                try { go.tag = "House"; }
                catch (Exception tagEx) { Logger.LogWarning("CalvoTix: the 'House' tag - " + tagEx.Message + " (things left in the barn at Kicia Bay will not be kept)."); }
                SaveableObject so = go.AddComponent<SaveableObject>();
                so.sceneIndex = n;
                so.dontLoadPosition = true;
                PurchasableBoat pb = go.AddComponent<PurchasableBoat>();
                pb.price = est.price.Value;
                pb.isHouse = true;
                GameObject ui = new GameObject(est.what + " sale");
                ui.transform.SetParent(go.transform, false);
                ui.SetActive(false);
                pb.RegisterUI(ui);
                BoatLocalItems li = go.AddComponent<BoatLocalItems>();
                li.debugDisableAutoCache = true;
                li.houseParentIsland = -1;
                HouseVolume(go, est.what + " volume", est.volume, est.y0, est.y1);
                go.SetActive(true);
                est.go = go; est.so = so; est.pb = pb; est.li = li;
                // The log also says whether the table's slot now points to the new SaveableObject.
                Logger.LogInfo("CalvoTix: the barn at Kicia Bay holds save number " + n.ToString() + " (price " + pb.price.ToString() + " gold)"
                    + (objs[n] == so ? "." : " - but the table shows '" + (objs[n] == null ? "nothing" : objs[n].name) + "' there."));
            } catch (Exception ex) {
                est.dead = true;
                // Unparenting first takes the object out of the island at once, because Destroy
                // only acts at the end of the frame.
                if (go != null) { go.transform.SetParent(null, false); Destroy(go); }
                Logger.LogWarning("CalvoTix: making the Kicia Bay barn's save entry - " + ex.Message + " - it is not for sale this game.\n" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Lets the barn be built again and the hiding start over. The estate's save object stays.
        /// </summary>
        private void KiciaBarnReset() {
            _kiciaBarnTried = false;
            _kiciaBarnHideTries = 0;
            if (_kBarn != null) { _kBarn.building = null; _kBarn.sign = null; }
        }
        /// <summary>
        /// Returns true only while the first build attempt is still waiting for a build turn, and
        /// false in every other case. The build is tried once per reset. A failed build removes
        /// whatever part of the barn was made, including a leftover found by name under the frame.
        /// </summary>
        private bool KiciaBarnTick(GameObject scen) {
            if (_kBarn == null || _kiciaFrame == null || _kiciaFarm == null || _kiciaFarm.terr == null) return false;
            if (!_kiciaBarnTried) {
                if (!IslandLoad.BuildTurn()) return true;
                _kiciaBarnTried = true;
                try { BuildKiciaBarn(_kiciaFrame, _kiciaFarm.terr); }
                catch (Exception ex) {
                    if (_kBarn.building != null) { _kBarn.building.transform.SetParent(null, false); Destroy(_kBarn.building); }
                    Transform left = _kiciaFrame.Find("Sailwind Farming (Kicia Bay barn) building");
                    if (left != null) { left.SetParent(null, false); Destroy(left.gameObject); }
                    _kBarn.building = null;
                    _kBarn.sign = null;
                    Logger.LogWarning("CalvoTix: building Kicia Bay's barn - " + ex.Message + " - the game's house stays as it is.\n" + ex.StackTrace);
                }
            }
            EstateTickOne(_kBarn);
            // Hiding only runs while tries remain, its wait time has passed and the island grants
            // a build turn.
            if (scen != null && _kiciaBarnHideTries > 0 && Time.time > _kiciaBarnHideAgain && IslandLoad.BuildTurn()) {
                try {
                    string said = KiciaBarnHide(scen.transform);
                    // Logged only once hiding is over, whether it succeeded or gave up, because
                    // both paths set the tries to 0.
                    if (_kiciaBarnHideTries == 0) Logger.LogInfo("CalvoTix: Kicia Bay -" + said);
                } catch (Exception ex) {
                    _kiciaBarnHideTries = 0;
                    Logger.LogWarning("CalvoTix: taking the game's house out from under Kicia Bay's barn - " + ex.Message);
                }
            }
            return false;
        }
        /// <summary>
        /// Checks the ground at six points, three across and two deep, each 0.12 in from the walls.
        /// `low` is the lowest ground height measured from the floor, starting at 0. Example:
        /// ground 0.8 under the floor at one point gives -0.8, below -0.6, so the barn is set on
        /// posts and the log says 0.80 m.
        /// </summary>
        private void BuildKiciaBarn(Transform fr, Terrain terr) {
            BuildFarmBarn(fr, terr, KiciaBarnAt, _kBarn, "Kicia Bay");
            if (_kBarn.building == null) throw new Exception("the barn was not made");
            Transform bt = _kBarn.building.transform;
            float w = KiciaBarnAt[3], dp = KiciaBarnAt[4];
            float low = 0f;
            foreach (float x in new[] { -w * 0.5f + 0.12f, 0f, w * 0.5f - 0.12f })
                foreach (float z in new[] { -dp * 0.5f + 0.12f, dp * 0.5f - 0.12f }) {
                    Vector3 p = bt.TransformPoint(new Vector3(x, 0f, z));
                    low = Mathf.Min(low, terr.SampleHeight(p) + terr.transform.position.y - bt.position.y);
                }
            string stands = low < -0.6f
                ? "on posts where the ground falls away (" + SageBarnPosts(bt, terr, w, dp) + " the ground " + (-low).ToString("F2") + " m under its floor at the lowest)"
                : "on levelled ground (no posts: the ground is within " + (-low).ToString("F2") + " m of its floor all round)";
            // No purchase component means open; locked means for sale; otherwise bought, or open
            // because the sale is turned off.
            string state = _kBarn.pb == null ? "open to anyone." : MaleficLocked(_kBarn) ? "for sale for " + _kBarn.pb.price.ToString() + " gold." : _kBarn.Bought ? "yours." : "open to anyone (F1).";
            Logger.LogInfo("CalvoTix: Kicia Bay's barn stands where the game's small house 'east_house_small (22)' stood - its middle at ("
                + KiciaBarnAt[0].ToString() + ", " + KiciaBarnAt[1].ToString() + "), turned " + KiciaBarnAt[2].ToString()
                + " (its doors face east-south-east, compass " + (90f + KiciaBarnAt[2]).ToString("F0") + ", to the yard and the orange grove), "
                + w.ToString() + " by " + dp.ToString() + " m, its floor at " + bt.localPosition.y.ToString("F2") + " m over the sea, " + stands
                + "; save number " + (_kBarn.number == null ? "?" : _kBarn.number.Value.ToString())
                + (_kBarn.pb == null ? " NOT held (see the lines above): things left in it are not kept" : "")
                + "; " + state + " The two orange orchards' harvests are set out before its doors.");
        }
        /// <summary>
        /// Looks for the scenery child whose name starts with the house prefix and lies nearest
        /// KiciaBarnHouseAt in the frame's x and z, within 2.5 m. It then cuts its triangles out of
        /// the merged meshes, going by the house's material names.
        /// </summary>
        private string KiciaBarnHide(Transform scen) {
            if (_kiciaFrame == null || _kBarn == null || _kBarn.building == null) {
                _kiciaBarnHideTries = 0;
                return " The barn does not stand: the small house by the orange grove stays as the game has it.";
            }
            Transform house = null;
            float best = 2.5f;
            foreach (Transform t in scen) {
                if (t == null || !t.name.StartsWith("east_house_small")) continue;
                Vector3 lp = _kiciaFrame.InverseTransformPoint(t.position);
                float dist = Vector2.Distance(new Vector2(lp.x, lp.z), KiciaBarnHouseAt);
                if (dist < best) { best = dist; house = t; }
            }
            if (house == null) {
                _kiciaBarnHideTries = 0;
                return " The small house under the barn ('east_house_small (22)') was not found where it was measured - ours may stand in theirs.";
            }
            List<string> mats = new List<string>();
            int pieces = 0;
            foreach (Renderer r in house.GetComponentsInChildren<Renderer>(true)) {
                pieces++;
                foreach (Material m in r.sharedMaterials)
                    if (m != null && !mats.Contains(m.name)) mats.Add(m.name);
            }
            int cut = HideScenery(scen, new List<Transform> { house }, _kiciaCut, mats.ToArray());
            string said = " The game's small house '" + house.name + "' under the barn taken out (" + pieces.ToString() + " piece(s): the house, its roof, door and windows; measured 5)";
            // With nothing cut, the tries start at 8 if they were 0, or else count down by one,
            // with 4 s between attempts. Example: called with 1 try left, it drops to 0 and
            // reports the house was never found.
            if (cut == 0) {
                _kiciaBarnHideTries = _kiciaBarnHideTries == 0 ? 8 : _kiciaBarnHideTries - 1;
                _kiciaBarnHideAgain = Time.time + 4f;
                return said + (_kiciaBarnHideTries > 0 ? ": the town's merged meshes had none of it to cut yet - tried again in a moment." : ", but it was never found in the town's merged meshes - it may still be drawn.");
            }
            _kiciaBarnHideTries = 0;
            return said + " (" + cut.ToString() + " merged triangle(s) cut).";
        }
        /// <summary>
        /// Offers up to eight spots in front of the barn's +x side: two rows at half-width + 1.95
        /// and + 3.45, each with four places along z. Slot i is claimed as 3000 + i in the shared
        /// `used` set. Example: i = 5 is row 5 / 4 = 1 at along 5 % 4 = 1, which is 1.65.
        /// </summary>
        private bool KiciaBarnPlace(HashSet<int> used, out Vector3 pos, out bool full) {
            pos = Vector3.zero;
            full = false;
            if (_kBarn == null || _kBarn.building == null || _kiciaFarm == null || _kiciaFarm.terr == null) return false;
            Transform bt = _kBarn.building.transform;
            Terrain terr = _kiciaFarm.terr;
            float half = KiciaBarnAt[3] * 0.5f;
            float[] outs = { half + 1.95f, half + 3.45f };
            float[] alongs = { -1.65f, 1.65f, -3.15f, 3.15f };
            for (int i = 0; i < outs.Length * alongs.Length; i++) {
                if (used.Contains(3000 + i)) continue;
                Vector3 p = bt.TransformPoint(new Vector3(outs[i / alongs.Length], 0f, alongs[i % alongs.Length]));
                float gy = terr.SampleHeight(p) + terr.transform.position.y;
                bool busy = false;
                // A slot is busy when any item collider lies in a 1.24 by 1.2 by 1.24 box turned
                // with the barn, centred 0.75 above the ground. A busy slot is skipped but not
                // claimed, so it can be offered again later.
                foreach (Collider c in Physics.OverlapBox(new Vector3(p.x, gy + 0.75f, p.z), new Vector3(0.62f, 0.6f, 0.62f), bt.rotation, ~0, QueryTriggerInteraction.Ignore)) {
                    if (c == null) continue;
                    if (c.GetComponentInParent<ShipItem>() != null || c.GetComponent<ItemRigidbody>() != null) { busy = true; break; }
                }
                if (busy) continue;
                used.Add(3000 + i);
                pos = new Vector3(p.x, gy + 0.7f, p.z);
                return true;
            }
            // `full` is set when every slot is claimed or busy, which tells it apart from the
            // early false when the barn or terrain is missing.
            full = true;
            return false;
        }
        /// <summary>
        /// Builds the farm's site from the bay constants. The yard pad is set apart from the yard
        /// with its own position and turn, and `place` finds spots through KiciaPlace.
        /// </summary>
        private FarmSite MakeKiciaSite() {
            FarmSite site = new FarmSite(KiciaPlots) {
                name = "Kicia Bay", key = KiciaFarmKey, goName = KiciaFarmName, sceneryName = KiciaSceneryName, island = KiciaIsland,
                yardX = KiciaYard[0], yardZ = KiciaYard[1], yardYaw = KiciaYard[2], blurbs = KiciaBlurbs, bookName = "Kicia Bay work book",
                plain = true, padApart = true, padX = KiciaPad[0], padZ = KiciaPad[1], padYaw = KiciaPad[2], padText = KiciaYardText,
                signScale = 2f, signPale = true
            };
            site.native[LogLine] = true;
            site.native[6] = true;
            site.native[0] = true;
            site.place = new PlaceFinder(KiciaPlace);
            return site;
        }
        /// <summary>
        /// Binds the farm's lumber and saw settings. Log days and the tend fee are copied into
        /// Lines[LogLine] now and again on every SettingChanged, so edits take effect without a
        /// restart.
        /// </summary>
        private void BindKicia() {
            _kiciaLogDays = Config.Bind("Kicia Bay farm", "Days to grow a bundle of logs", 90, new ConfigDescription("How long a lumber plot at Kicia Bay works for its one bundle of logs, in game days - the same for all three plots (Bram: logs come slower than crops).", new AcceptableValueRange<int>(1, 365)));
            _kiciaLumber = Config.Bind("Kicia Bay farm", "Lumber bundles from a bundle of logs", 2, new ConfigDescription("What the saw in the Kicia Bay lumber yard makes of one bundle of logs.", new AcceptableValueRange<int>(1, 4)));
            _kiciaSawOn = Config.Bind("Kicia Bay farm", "Sawmill in the lumber yard", true, "The water wheel, its shaft and the frame saw under the middle lumber awning at Kicia Bay; the game's own lumber stacks under that awning and one fence panel are put away for it. Off: the yard stays as the game has it (the farm manager and the plots are there all the same). Read when the island is built: restart after changing it.");
            _kiciaTendFee = Config.Bind("Kicia Bay farm", "Fee to tend a lumber plot", 2000, new ConfigDescription("What setting a lumber plot at Kicia Bay to work costs for its one bundle of logs, in the port's own coins (Emerald Dragons). The orange orchards pay the ordinary planting fee.", new AcceptableValueRange<int>(1, 100000)));
            _kiciaSawFee = Config.Bind("Kicia Bay farm", "Fee to saw a bought bundle of logs", 2500, new ConfigDescription("What the saw in the Kicia Bay lumber yard asks for a bundle of logs that was bought, in the port's own coins (Emerald Dragons). Logs grown on your own plots are sawn free: their fees are paid already. 0: no fee.", new AcceptableValueRange<int>(0, 100000)));
            ConfigEntry<int> feeList = Config.Bind("Kicia Bay farm", "Saw fee list", 0, "Internal: which saw fee older settings were moved to (1 = 25 Nov 2026: 4000 to 2500 Emerald Dragons). Leave it.");
            // MoveSawFee gets the marker entry, the step 1 and the old value 4000. A failure is
            // only logged, so the rest of the binding still runs.
            try { MoveSawFee(_kiciaSawFee, feeList, 1, "the Kicia Bay saw", "Emerald Dragons", new[] { 4000 }); }
            catch (Exception ex) { Logger.LogWarning("Merchant Landholdings: the Kicia Bay saw fee's move - " + ex.Message); }
            Lines[LogLine].fee = _kiciaTendFee.Value;
            _kiciaTendFee.SettingChanged += (s, e) => { Lines[LogLine].fee = _kiciaTendFee.Value; };
            Lines[LogLine].days = _kiciaLogDays.Value;
            _kiciaLogDays.SettingChanged += (s, e) => { Lines[LogLine].days = _kiciaLogDays.Value; };
        }
    }
}
