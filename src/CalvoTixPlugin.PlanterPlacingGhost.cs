/*
 * Runs placement mode for a held tree planter: a per-frame tick checks the held planter and the
 * game state, and every 0.2 s works out a spot from a camera raycast plus ownership, level and
 * room checks. The spot drives a tinted ghost of the planter's mesh and the item's look text, and
 * the use key's set-down repeats the same spot check before dropping the item there.
 * PlanterGhostFrom stores the target in the ghost's parent space, and PlanterGhostMove eases the
 * ghost toward it each frame. A parchment scroll parented to the camera shows the rules beside it.
 * The _plPlaceFor, _plGreen, _plGhost* and _plScroll* fields hold the shared state.
 */
using System;
using BepInEx;
using BepInEx.Logging;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Leaves placement mode: clears the planter being placed and the green flag, then hides
        /// the ghost and the scroll. Each step has its own try so a failure in one still lets the
        /// other run. The tick calls it when placement can no longer go on, and PlanterSetDown
        /// calls it after a successful drop.
        /// </summary>
        private void PlanterPlaceEnd()
        {
            _plPlaceFor = null;
            _plGreen = false;
            try { PlanterGhostShow(false); } catch (Exception) { }
            try
            {
                if (_plScroll != null && _plScroll.activeSelf) _plScroll.SetActive(false);
            }
            catch (Exception) { }
        }

        // ---------- set it down ----------
        // While a tree planter is held, a ghost of it stands where it would be set down: green
        // where it can stand - aboard a ship of yours, indoors in a house of yours, or out of
        // doors on ground of yours - red otherwise. A scroll beside it explains the rules.
        private void PlanterPlaceTick()
        {
            // Only a planter that is held, sold and reported held this frame or the last is placeable.
            TreePlanter held = _plHeldP != null && UnityEngine.Time.frameCount - _plHeldFrame <= 1
                && _plHeldP.kind < 0 && _plHeldP.Item != null && _plHeldP.Item.sold
                && ((PickupableItem)_plHeldP.Item).held != null ? _plHeldP : null;

            // When the held planter changes or is let go, the previous item's look text, which
            // PlanterGhostFrom overwrote, is asked to rebuild itself.
            if (_plLastHeld != null && _plLastHeld != held)
            {
                try { if (_plLastHeld.Item != null) _plLastHeld.Item.UpdateLookText(); } catch (Exception) { }
            }
            _plLastHeld = held;

            // Placement ends if the planter being placed is no longer the one held, or if the game
            // is loading, not playing, or the player is swimming.
            if (_plPlaceFor != null &&
                (held == null || _plPlaceFor != held || GameState.currentlyLoading || !GameState.playing || PlayerSwimming.swimming))
            {
                PlanterPlaceEnd();
            }
            // With nothing placeable in hand the ghost is hidden and the tick stops here.
            if (held == null)
            {
                _plGreen = false;
                PlanterGhostShow(false);
                return;
            }
            ShipItem it = held.Item;
            // Sleeping, lying in bed or a cursor menu hide the ghost and the scroll but keep
            // _plPlaceFor, so placement picks up again once the state clears.
            if (!(GameState.playing && !GameState.currentlyLoading && !GameState.sleeping
                && GameState.inBed == null && !GameState.inCursorMenu))
            {
                _plGreen = false;
                PlanterGhostShow(false);
                if (_plScroll != null && _plScroll.activeSelf) _plScroll.SetActive(false);
                return;
            }
            // Until PlanterPlacing reports the planter is being placed, the look text invites the
            // player to start.
            if (!PlanterPlacing(held))
            {
                _plGreen = false;
                PlanterGhostShow(false);
                ((GoPointerButton)it).lookText = "Press the use key to choose a place for the planter";
                return;
            }
            // The spot is recomputed at most every 0.2 s, because it costs a RaycastAll and a room
            // test. For example, an update at time 10.05 sets the next one for 10.25. The ghost
            // still moves every frame toward the last target.
            if (UnityEngine.Time.time >= _plPlaceNext)
            {
                _plPlaceNext = UnityEngine.Time.time + 0.2f;
                PlanterGhostFrom(PlanterSpotNow(it), it);
            }
            PlanterGhostMove();
            try { PlanterScrollShow(); }
            catch (Exception e)
            {
                // _plPlaceNotes is post-incremented, so only the counts 0, 1 and 2 log. That gives
                // three warnings at most, however often the scroll fails.
                if (_plPlaceNotes++ < 3) Logger.LogWarning($"Merchant Landholdings: the tree planter's scroll - {e.Message}");
            }
        }

        // Where the planter would go, with the reason it could not (null reason = fine, empty
        // reason = nothing to tell). The planter faces the player and stands upright; aboard it
        // must be inside the ship's deck bounds, indoors inside the house's, and out of doors on
        // ground of yours. Anything in the way of the planter's size says no.
        private PlSpot PlanterSpotNow(ShipItem it)
        {
            // Builds the result in stages. placed marks that a hit point exists so the ghost can
            // stand there even when red, why carries the refusal, and place and where record the
            // kind of spot (0 out of doors, 1 indoors or roofed, 2 aboard).
            var r = new PlSpot { rot = UnityEngine.Quaternion.identity };
            if (PlayerSwimming.swimming) { r.why = "Not in the water."; return r; }
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null) { r.why = ""; return r; }
            var ray = new UnityEngine.Ray(cam.transform.position, cam.transform.forward);
            // RaycastAll returns hits in no set order, so the loop keeps the nearest hit within
            // 5.5 m. It skips colliders under a ShipItem, an ItemRigidbody or a
            // CharacterController, so items and characters do not block the floor behind them.
            var all = UnityEngine.Physics.RaycastAll(ray, 5.5f, -1, UnityEngine.QueryTriggerInteraction.Ignore);
            UnityEngine.RaycastHit? hit = null;
            foreach (UnityEngine.RaycastHit h in all)
            {
                if (h.collider == null) continue;
                if (h.collider.GetComponentInParent<ShipItem>() != null) continue;
                if (h.collider.GetComponentInParent<ItemRigidbody>() != null) continue;
                if (h.collider.GetComponentInParent<UnityEngine.CharacterController>() != null) continue;
                if (hit == null || h.distance < hit.Value.distance) hit = h;
            }
            if (hit == null) { r.why = "Look at the floor or the ground where it is to stand."; return r; }
            // The facing is the flat vector from the hit toward the camera, and its length is the
            // horizontal reach. For example, a camera at (0, 1.7, 0) and a hit at (3, 0, 4) give
            // face (-3, 0, -4) and stepped = 5.
            UnityEngine.Vector3 face = cam.transform.position - hit.Value.point;
            face.y = 0f;
            float stepped = face.magnitude;
            // Looking almost straight down leaves the flat vector under 1 cm, so the reversed
            // camera forward is flattened instead. If that too is near zero, world forward is used
            // so LookRotation gets a valid direction.
            if (face.sqrMagnitude < 1e-4f) face = -cam.transform.forward;
            face.y = 0f;
            if (face.sqrMagnitude < 1e-6f) face = UnityEngine.Vector3.forward;
            face = face.normalized;
            // The pose is filled in before the reach and slope checks, so a red ghost still shows
            // where the player is looking.
            r.placed = true;
            r.pos = hit.Value.point;
            r.rot = UnityEngine.Quaternion.LookRotation(face, UnityEngine.Vector3.up);
            if (stepped > PlPlaceReach) { r.why = "Too far - come closer."; return r; }
            // A normal with y below 0.85 is tilted more than about 32 degrees from vertical.
            if (hit.Value.normal.y < 0.85f) { r.why = "Not level enough here."; return r; }

            UnityEngine.Collider ship = null;
            // Reads the item's private embark collider by reflection. Any failure leaves ship
            // null, and the spot is then judged as not aboard.
            try { ship = HarmonyLib.Traverse.Create(it).Field("currentlyStayedEmbarkCol").GetValue<UnityEngine.Collider>(); } catch (Exception) { }
            // The vessel root is taken as the collider's grandparent. A PurchasableBoat flagged
            // isHouse falls through to the house and ground branch.
            SaveableObject vesselP = ship != null && ship.transform.parent != null && ship.transform.parent.parent != null
                ? ship.transform.parent.parent.GetComponent<SaveableObject>() : null;
            PurchasableBoat bv = vesselP != null ? vesselP.GetComponent<PurchasableBoat>() : null;
            if (vesselP != null && bv != null && !bv.isHouse)
            {
                if (!bv.isPurchased()) { r.why = "This ship is not yours."; return r; }
                // The test point is lifted 0.1 m so a point lying exactly on the deck surface
                // still falls inside the collider's axis-aligned bounds.
                if (!ship.bounds.Contains(r.pos + UnityEngine.Vector3.up * 0.1f))
                {
                    r.why = "Set it down aboard, on the deck.";
                    return r;
                }
                r.place = 2;
                r.where = "aboard";
            }
            else
            {
                SaveablePrefab sp = it.Getsaveable();
                // The item's saved parent id is followed only when it is positive and HouseOf
                // recognises it as a house.
                int parent = sp != null ? sp.GetParentObject() : -1;
                SaveableObject pso = null;
                if (parent > 0 && HouseOf(parent) != null)
                {
                    try { pso = SaveLoadManager.instance.GetObject(parent); } catch (Exception) { }
                }
                PurchasableBoat pb = pso != null ? pso.GetComponent<PurchasableBoat>() : null;
                UnityEngine.Collider pc = pso != null ? pso.GetComponent<UnityEngine.Collider>() : null;
                // A house object without a collider counts any spot as indoors. With a collider,
                // the lifted point must lie inside its bounds.
                if (pso != null && (pc == null || pc.bounds.Contains(r.pos + UnityEngine.Vector3.up * 0.1f)))
                {
                    if (pb != null && !pb.isPurchased()) { r.why = "This house is not yours."; return r; }
                    r.place = 1;
                    r.where = "indoors";
                }
                else
                {
                    string ward;
                    // On open ground the spot must pass PlanterOwnPlaceAt, and the refusal quotes
                    // PlReach rounded down to whole metres.
                    if (!PlanterOwnPlaceAt(r.pos, out ward))
                    {
                        r.why = "Not your property: a house of yours, a ship of yours, or within "
                            + ((int)PlReach).ToString("F0") + " m of a house of yours.";
                        return r;
                    }
                    // The roof probe starts about 0.34 m above the spot. Any result below
                    // float.MaxValue counts as roofed, and a roofed outdoor spot gets the same
                    // place 1 as indoors.
                    bool roofed = PlanterRoof(it.transform, r.pos + UnityEngine.Vector3.up * 0.337937f) < float.MaxValue;
                    r.place = roofed ? 1 : 0;
                    r.where = roofed ? "under a roof" : "out of doors - planted, it never moves again";
                }
            }
            // The room check runs last, whatever kind of spot passed. PlanterRoomAt returns the
            // name of whatever blocks the planter's size, or null when there is room.
            string blame = PlanterRoomAt(r.pos, r.rot, PlLoose, it);
            if (blame != null) { r.why = $"No room here: {blame} is in the way."; return r; }
            return r;
        }

        // Sets the planter down where the ghost stands, if it can stand there; otherwise says why.
        private void PlanterSetDown(TreePlanter p)
        {
            // The spot is recomputed fresh rather than taken from the throttled ghost, so the drop
            // matches what is under the view now. It also refreshes the ghost and the look text.
            ShipItem it = p.Item;
            PlSpot s = PlanterSpotNow(it);
            try { PlanterGhostFrom(s, it); } catch (Exception) { }
            if (s.why != null)
            {
                // An empty reason refuses silently, and only a non-empty one is shown as a note.
                if (s.why.Length > 0) Note(s.why);
                return;
            }
            // The item is posed before it is let go, and then its separate ItemRigidbody is posed
            // too so both agree. Velocities are zeroed so no motion from being carried pushes it
            // off the spot.
            it.transform.position = s.pos;
            it.transform.rotation = s.rot;
            try
            {
                if (((PickupableItem)it).held != null) ((PickupableItem)it).held.DropItem();
            }
            catch (Exception) { }
            try
            {
                ItemRigidbody irb = it.GetItemRigidbody();
                if (irb != null)
                {
                    irb.transform.position = s.pos;
                    irb.transform.rotation = s.rot;
                    UnityEngine.Rigidbody body = irb.GetBody();
                    if (body != null)
                    {
                        body.velocity = UnityEngine.Vector3.zero;
                        body.angularVelocity = UnityEngine.Vector3.zero;
                    }
                }
            }
            catch (Exception) { }
            // Placement mode is left only after a successful drop, and the sound follows.
            PlanterPlaceEnd();
            try { UISoundPlayer.instance.PlayUISound(UISounds.itemDrop, 0.6f, 0.8f); } catch (Exception) { }
            Logger.LogInfo($"Merchant Landholdings: a tree planter set down from placement mode ({s.where})"
                + " - its tree to choose.");
        }

        // ---------- the ghost, and the scroll behind it ----------
        // The held planter cannot be drawn where it would go, so a ghost stands there instead: a
        // copy of the planter's own mesh in a glassy tint, green or red with whether it could go
        // there, kept out of shadows and light probes. A spot with no hit hides it.
        private void PlanterGhostFrom(PlSpot s, ShipItem it)
        {
            // Green means no refusal. The look text then names the kind of spot, or shows the
            // refusal, or asks the player to choose a place when the refusal is empty.
            bool green = s.why == null;
            if (it != null)
            {
                ((GoPointerButton)it).lookText = green
                    ? "Press the use key to set the planter down here (" + s.where + ")"
                    : (s.why.Length > 0 ? s.why : "Press the use key to choose a place for the planter");
            }
            _plGreen = green;
            _plGhostWant = green ? PlGreenCol : PlRedCol;
            _plGhostHave = s.placed;
            // With no hit point the ghost is flagged absent, and PlanterGhostMove hides it on its
            // next call.
            if (!s.placed) return;
            PlanterGhostMake();
            if (_plGhost == null) { _plGhostHave = false; return; }
            UnityEngine.Transform par = _plGhost.transform.parent;
            // The target is kept in the ghost's parent space, so a parent that shifts between the
            // 0.2 s updates carries the target along with it.
            _plGhostLocal = par != null ? par.InverseTransformPoint(s.pos) : s.pos;
            _plGhostRot = par != null ? UnityEngine.Quaternion.Inverse(par.rotation) * s.rot : s.rot;
        }

        /// <summary>
        /// Runs every frame. The first frame the ghost appears it snaps to the target; after that
        /// it eases toward it.
        /// </summary>
        private void PlanterGhostMove()
        {
            if (_plGhost == null) return;
            if (!_plGhostHave) { PlanterGhostShow(false); return; }
            UnityEngine.Transform t = _plGhost.transform;
            UnityEngine.Transform parent = t.parent;
            UnityEngine.Vector3 wp = parent != null ? parent.TransformPoint(_plGhostLocal) : _plGhostLocal;
            UnityEngine.Quaternion wr = parent != null ? parent.rotation * _plGhostRot : _plGhostRot;
            if (!_plGhost.activeSelf)
            {
                t.position = wp;
                t.rotation = wr;
                _plGhostCol = _plGhostWant;
                _plGhost.SetActive(true);
            }
            else
            {
                // The exponential easing does not depend on frame rate. At 60 fps, dt is 0.0167,
                // so f = 1 - e^(-0.2), about 0.18, and the colour rate of 10 gives about 0.15 per
                // frame.
                float f = 1f - UnityEngine.Mathf.Exp(-12f * UnityEngine.Time.deltaTime);
                t.position = UnityEngine.Vector3.Lerp(t.position, wp, f);
                t.rotation = UnityEngine.Quaternion.Slerp(t.rotation, wr, f);
                _plGhostCol = UnityEngine.Color.Lerp(_plGhostCol, _plGhostWant, 1f - UnityEngine.Mathf.Exp(-10f * UnityEngine.Time.deltaTime));
            }
            // The ghost keeps its own scale: whatever the parent's is.
            UnityEngine.Vector3 ps = parent != null ? parent.lossyScale : UnityEngine.Vector3.one;
            // Dividing by the parent's lossy scale keeps the ghost at world size 1. For example, a
            // parent scale of 2 gives a local scale of 0.5. Axes near zero are left at 1 to avoid
            // a huge result.
            t.localScale = new UnityEngine.Vector3(
                UnityEngine.Mathf.Abs(ps.x) > 1e-4f ? 1f / ps.x : 1f,
                UnityEngine.Mathf.Abs(ps.y) > 1e-4f ? 1f / ps.y : 1f,
                UnityEngine.Mathf.Abs(ps.z) > 1e-4f ? 1f / ps.z : 1f);
            if (_plGhostMat != null) _plGhostMat.SetColor("_Color", _plGhostCol);
        }

        /// <summary>
        /// Hiding also clears _plGhostHave, so PlanterGhostMove does not bring the ghost back until
        /// PlanterGhostFrom gives a new spot.
        /// </summary>
        private void PlanterGhostShow(bool on)
        {
            if (!on) _plGhostHave = false;
            if (_plGhost != null && _plGhost.activeSelf != on) _plGhost.SetActive(on);
        }

        // The ghost's copy of the planter's own mesh, rebuilt only when the source mesh changes.
        // Translucent, with white vertex colours so the material's tint shows as it is.
        private void PlanterGhostMake()
        {
            // The source mesh is compared by reference, and the copy is rebuilt only when
            // PlanterMeshAt returns a different mesh.
            UnityEngine.Mesh src = PlanterMeshAt(PlLoose);
            if (_plGhost != null && _plGhostSrc == src) return;     // the size it already shows
            if (src == null) return;
            var m = new UnityEngine.Mesh { name = "merchant landholdings tree planter placing ghost" };
            m.vertices = src.vertices;
            var tris = new System.Collections.Generic.List<int>();
            // All submeshes are merged into submesh 0 so the single ghost material covers the
            // whole planter.
            for (int s = 0; s < src.subMeshCount; s++) tris.AddRange(src.GetTriangles(s));
            var cols = new UnityEngine.Color32[src.vertexCount];
            for (int i = 0; i < cols.Length; i++) cols[i] = new UnityEngine.Color32(255, 255, 255, 255);
            m.colors32 = cols;
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            _plGhostSrc = src;
            // The previous ghost mesh is destroyed only after the new one is built, because the
            // ghost owns its copy.
            if (_plGhostMesh != null) UnityEngine.Object.Destroy(_plGhostMesh);
            _plGhostMesh = m;
            if (_plGhostMat == null)
            {
                // UI/Default tints by vertex colour times _Color. With its z-test set to
                // LessEqual, walls hide the ghost like any other geometry.
                UnityEngine.Shader ui = UnityEngine.Shader.Find("UI/Default");
                if (ui != null)
                {
                    _plGhostMat = new UnityEngine.Material(ui) { name = "merchant landholdings tree planter placing ghost" };
                    _plGhostMat.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
                }
                else
                {
                    UnityEngine.Shader s = UnityEngine.Shader.Find("Standard");
                    _plGhostMat = Glass(s);
                }
                _plGhostMat.SetColor("_Color", PlGreenCol);
            }
            if (_plGhost == null)
            {
                var go = new UnityEngine.GameObject("Merchant Landholdings tree planter placing ghost (looks only, never saved)");
                if (Refs.shiftingWorld != null) go.transform.SetParent(Refs.shiftingWorld, false);
                // On Ignore Raycast, the ghost cannot become the hit of the placement raycast,
                // which uses all layers.
                go.layer = 2;       // Ignore Raycast
                go.AddComponent<UnityEngine.MeshFilter>();
                UnityEngine.MeshRenderer r = go.AddComponent<UnityEngine.MeshRenderer>();
                r.sharedMaterial = _plGhostMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                // The ghost is built inactive, and PlanterGhostMove activates it once a target
                // exists.
                go.SetActive(false);
                _plGhost = go;
            }
            _plGhost.GetComponent<UnityEngine.MeshFilter>().sharedMesh = _plGhostMesh;
        }

        // The words written on the scroll shown beside the ghost.
        private string PlanterScrollWords()
        {
            int ripe = PlRipeDays;
            // When the config entries are null, the text falls back to 3 fruits out of doors and 1
            // indoors. The indoor count picks "fruit" or "fruits".
            int outf = _plOutFruit != null ? _plOutFruit.Value : (int)3;
            int infr = _plInFruit != null ? _plInFruit.Value : (int)1;
            return "Set it down where its tree will grow: in a house of yours, aboard a ship of yours, or out"
                + " of doors within " + ((int)PlReach).ToString("F0") + " m of a house of yours. Green, it can stand there; red, it cannot."
                + "\n\nOUT OF DOORS: once its tree is planted the planter can NEVER be moved again. Any fruit tree -"
                + " lime, fig, banana, orange, apple, coconut palm - or one of the game's own trees for show."
                + "\n\nINDOORS OR ABOARD: a small lime, fig, banana or orange, about half size, lower under a low"
                + " ceiling; " + infr + (infr == 1 ? " fruit" : " fruits") + " a picking (" + outf + " out of doors). It"
                + " stays movable; aboard, nail it down."
                + "\n\nEvery tree grows to full size in a season. Water a fruit tree from a bottle (it holds 15, drinks one a"
                + " day): half grown, " + ripe + " watered days" + (ClimateOn ? " in its season" : "") + " ripen a picking, shown only when ready - pick it with the"
                + " use key and an empty hand. Dry, it rests."
                + "\n\nUse key on green: set it down; then choose its tree.";
        }

        private void PlanterScrollShow()
        {
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null) return;
            // The scroll is rebuilt when it is missing or when its parent is no longer the current
            // main camera.
            if (_plScroll == null || _plScroll.transform.parent != cam.transform) PlanterScrollMake(cam);
            if (_plScroll == null) return;
            // The sheet sits at near = max(0.5, 3 × near clip) in front of the camera. For
            // example, a 60° field of view at 0.5 m gives a half height of 0.289. The height is
            // then min(0.462, 0.34) = 0.34 and the width 0.252. At 16:9 the half width is 0.513,
            // which puts the centre at x ≈ 0.357, against the right side of the view with a 6%
            // margin.
            float near = UnityEngine.Mathf.Max(0.5f, cam.nearClipPlane * 3f);
            float halfHeight = UnityEngine.Mathf.Tan(cam.fieldOfView * 0.5f * UnityEngine.Mathf.Deg2Rad) * near;
            float halfWidth = halfHeight * UnityEngine.Mathf.Max(0.5f, cam.aspect);
            float height = UnityEngine.Mathf.Min(halfHeight * 1.6f, 0.34f * near / 0.5f);
            float width = height * 0.74f;
            _plScroll.transform.localPosition = new UnityEngine.Vector3(
                UnityEngine.Mathf.Max(0f, halfWidth - width * 0.5f - halfWidth * 0.06f), 0f, near);
            _plScroll.transform.localRotation = UnityEngine.Quaternion.identity;
            _plScroll.transform.localScale = new UnityEngine.Vector3(width, height, 1f);
            if (_plScrollText != null)
            {
                string words = Wrap(PlanterScrollWords(), 40);
                // The text is assigned only when it differs, so the TextMesh is not regenerated
                // every frame.
                if (_plScrollText.text != ("THE TREE PLANTER\n\n" + words))
                    _plScrollText.text = "THE TREE PLANTER\n\n" + words;
                int lines = 1;
                string lt = _plScrollText.text;
                for (int i = 0; i < lt.Length; i++) if (lt[i] == '\n') lines++;
                // The character size, held to fit the sheet both across and down.
                float cap = UnityEngine.Mathf.Min(0.80f * width / 22f, 0.76f * height / (lines * 1.15f));
                UnityEngine.Transform lt_ = _plScrollText.transform;
                lt_.localPosition = new UnityEngine.Vector3(-0.40f, 0.4f, -0.001f);
                // The inverse of the sheet's non-uniform scale keeps the letters undistorted. The
                // text is anchored near the sheet's upper-left corner, just in front of it.
                lt_.localScale = new UnityEngine.Vector3(1f / width, 1f / height, 1f);
                _plScrollText.characterSize = cap / 4.4f;
                // The font's texture is copied again each frame because a dynamic font's atlas can
                // be replaced as new characters are added.
                if (_plScrollTextMat != null && _plScrollFont != null && _plScrollFont.material != null)
                    _plScrollTextMat.mainTexture = _plScrollFont.material.mainTexture;
            }
            if (!_plScroll.activeSelf) _plScroll.SetActive(true);
        }

        private void PlanterScrollMake(UnityEngine.Camera cam)
        {
            if (_plScroll != null) UnityEngine.Object.Destroy(_plScroll);
            int layer = 0;
            // Uses layer 0 if the camera renders it, otherwise the lowest layer in its culling
            // mask, so the scroll is drawn either way.
            if ((cam.cullingMask & 1) == 0)
            {
                for (int i = 1; i < 32; i++) if ((cam.cullingMask & (1 << i)) != 0) { layer = i; break; }
            }
            var go = new UnityEngine.GameObject("Merchant Landholdings tree planter scroll (looks only)");
            go.layer = layer;
            go.transform.SetParent(cam.transform, false);
            // A unit quad, which PlanterScrollShow scales to the sheet's width and height.
            var mesh = new UnityEngine.Mesh { name = "tree planter scroll" };
            mesh.vertices = new[] {
                new UnityEngine.Vector3(-0.5f, -0.5f, 0f), new UnityEngine.Vector3(-0.5f, 0.5f, 0f),
                new UnityEngine.Vector3(0.5f, 0.5f, 0f), new UnityEngine.Vector3(0.5f, -0.5f, 0f) };
            mesh.uv = new[] {
                new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(0f, 1f),
                new UnityEngine.Vector2(1f, 1f), new UnityEngine.Vector2(1f, 0f) };
            mesh.colors32 = new[] {
                new UnityEngine.Color32(255, 255, 255, 255), new UnityEngine.Color32(255, 255, 255, 255),
                new UnityEngine.Color32(255, 255, 255, 255), new UnityEngine.Color32(255, 255, 255, 255) };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            go.AddComponent<UnityEngine.MeshFilter>().sharedMesh = mesh;
            UnityEngine.Shader sh = UnityEngine.Shader.Find("UI/Default");
            if (sh == null) sh = UnityEngine.Shader.Find("Unlit/Texture");
            var mat = new UnityEngine.Material(sh)
            {
                name = "tree planter scroll parchment",
                mainTexture = PlanterScrollTex(),
                renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay - 10
            };
            if (mat.HasProperty("unity_GUIZTestMode"))
                mat.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
            UnityEngine.MeshRenderer r = go.AddComponent<UnityEngine.MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            var words = new UnityEngine.GameObject("words");
            words.layer = layer;
            words.transform.SetParent(go.transform, false);
            // Adding a TextMesh also adds the MeshRenderer that is looked up below.
            UnityEngine.TextMesh t = words.AddComponent<UnityEngine.TextMesh>();
            t.anchor = UnityEngine.TextAnchor.UpperLeft;
            t.alignment = UnityEngine.TextAlignment.Left;
            t.fontSize = 44;
            t.color = new UnityEngine.Color(0.10f, 0.07f, 0.05f);
            t.lineSpacing = 1f;
            UnityEngine.Font f = GameFont("IMMORTAL");
            _plScrollFont = f;
            if (f != null)
            {
                t.font = f;
                UnityEngine.Material tm = TextMat(f);
                _plScrollTextMat = tm != null ? new UnityEngine.Material(tm) { name = "tree planter scroll words", renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay - 9 } : null;
                if (_plScrollTextMat != null && _plScrollTextMat.HasProperty("unity_GUIZTestMode"))
                    _plScrollTextMat.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
                UnityEngine.MeshRenderer wr = words.GetComponent<UnityEngine.MeshRenderer>();
                if (wr != null && _plScrollTextMat != null) wr.sharedMaterial = _plScrollTextMat;
            }
            _plScrollText = t;
            // The scroll is built inactive, and PlanterScrollShow turns it on after sizing it.
            go.SetActive(false);
            _plScroll = go;
        }

        // The parchment: paper tone from value noise, darker toward the sides, with a rolled
        // edge at the top and the bottom.
        private static UnityEngine.Texture2D PlanterScrollTex()
        {
            // The fixed seed gives the same parchment on every build. The noise grid has 8-pixel
            // cells and two spare rows and columns, so x0 + 1 and y0 + 1 stay in range. For
            // example, x = 127 gives x0 = 15 and reads column 16 of 18.
            var rng = new System.Random(9451);
            const int w = 128, h = 176, cell = 8;
            var px = new UnityEngine.Color32[w * h];
            float[] nv = new float[((w / cell) + 2) * ((h / cell) + 2)];
            for (int i = 0; i < nv.Length; i++) nv[i] = (float)rng.NextDouble();
            int cols = (w / cell) + 2;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float gx = x / (float)cell, gy = y / (float)cell;
                    int x0 = (int)gx, y0 = (int)gy;
                    float fx = gx - x0, fy = gy - y0;
                    float val = UnityEngine.Mathf.Lerp(
                        UnityEngine.Mathf.Lerp(nv[y0 * cols + x0], nv[y0 * cols + x0 + 1], fx),
                        UnityEngine.Mathf.Lerp(nv[(y0 + 1) * cols + x0], nv[(y0 + 1) * cols + x0 + 1], fx), fy);
                    // Shading reaches full brightness 15.36 px in from either side. At the very
                    // edge, k is multiplied by 0.84.
                    float nx = UnityEngine.Mathf.Min(UnityEngine.Mathf.Min(x, (w - 1) - x) / 15.36f, 1f);
                    float bevel = 0f;
                    float v = y / (float)(h - 1);
                    // The top and bottom 7% bands are rolled edges. The sine rises from 0 to 1 and
                    // back, so the factor runs from 0.72 at the rim to 1 mid-band and 0.72 again
                    // at the inner edge.
                    if (v < 0.07f) bevel = UnityEngine.Mathf.Sin((v / 0.07f) * UnityEngine.Mathf.PI);
                    else if (v > 0.93f) bevel = UnityEngine.Mathf.Sin(((1f - v) / 0.07f) * UnityEngine.Mathf.PI);
                    bool edge = v < 0.07f || v > 0.93f;
                    // The base tone varies with the noise, and a per-pixel grain of ±0.015 is
                    // added on top. The result scales a parchment colour of 200/176/134, clamped
                    // to a byte.
                    float k = 0.86f + 0.10f * val + ((float)rng.NextDouble() - 0.5f) * 0.03f;
                    k *= (0.84f + 0.16f * nx);
                    if (edge) k *= (0.72f + 0.28f * bevel);
                    px[y * w + x] = new UnityEngine.Color32(
                        (byte)UnityEngine.Mathf.Clamp(200f * k, 0f, 255f),
                        (byte)UnityEngine.Mathf.Clamp(176f * k, 0f, 255f),
                        (byte)UnityEngine.Mathf.Clamp(134f * k, 0f, 255f), 255);
                }
            }
            var t = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBA32, false) { name = "tree planter scroll parchment" };
            // Clamp and bilinear filtering without mipmaps keep the texture edges from wrapping
            // onto each other.
            t.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            t.filterMode = UnityEngine.FilterMode.Bilinear;
            t.SetPixels32(px);
            t.Apply();
            return t;
        }
    }
}
