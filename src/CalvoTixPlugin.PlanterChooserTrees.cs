/*
 * Lets the player pick a tree for a placed TreePlanter item through a book-style chooser, then
 * builds that tree and claims room for its planter. PlanterAsk checks the item, stores the pending
 * planter and its place in the _choosing/_choose* fields, refreshes copies of the game's own trees
 * and opens a book on a FarmSite made only for the chooser. ChooserEntries, ChooserGuide and
 * ChooserTreePage fill that book, and ChooserAct handles its buttons. PlanterPlant checks the
 * planter again, builds the tree, sizes the planter from the trunk radius and tests the space with
 * PlanterRoom before it sets kind, place and size. PlanterGameTrees copies the game's scene trees
 * into hidden, render-only patterns stored in _plGame, which PlanterTreeBuild later instantiates.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Casts a ray up to 12 m from `from` and returns the distance to the nearest hit that
        /// counts as a ceiling, or float.MaxValue if none does. Parts of self, loose items and
        /// colliders named tree_, palm or bush are ignored. For example, hits at 1.1 m on a child
        /// of self and at 2.4 m on a beam give 2.4.
        /// </summary>
        private static float PlanterRoof(Transform self, Vector3 from)
        {
            float roof = float.MaxValue;
            // Layer mask -1 takes every layer and triggers are ignored. RaycastAll does not sort
            // its hits, so the loop takes the minimum over all of them rather than the first.
            foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.up, 12f, -1, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(self))
                {
                    continue;
                }
                // Cargo and other movable items are not treated as a roof.
                if (hit.collider.GetComponentInParent<ShipItem>() != null || hit.collider.GetComponentInParent<ItemRigidbody>() != null)
                {
                    continue;
                }
                string hitName = hit.collider.name;
                if (hitName.StartsWith("tree_", StringComparison.Ordinal) || hitName.StartsWith("palm", StringComparison.Ordinal) || hitName.StartsWith("bush", StringComparison.Ordinal))
                {
                    continue;
                }
                roof = Mathf.Min(roof, hit.distance);
            }
            return roof;
        }

        /// <summary>
        /// Tests the space at the item's current position and rotation.
        /// </summary>
        private static string PlanterRoom(ShipItem it, float s)
        {
            return PlanterRoomAt(it.transform.position, it.transform.rotation, s, it);
        }

        /// <summary>
        /// Tests a box of the planter's size s for overlapping colliders and returns a short
        /// description of the first one found, or null when the space is free. The box is centred
        /// height*0.5+0.05 above pos along the item's up, and its vertical half is 0.04 shorter.
        /// With height 1 it therefore spans from 0.09 to 1.01 above pos, which keeps the floor
        /// under the planter out of the test.
        /// </summary>
        private static string PlanterRoomAt(Vector3 pos, Quaternion rot, float s, ShipItem it)
        {
            Transform own = it.transform;
            float height = PlHH * s;
            Vector3 centre = pos + rot * Vector3.up * (height * 0.5f + 0.05f);
            Vector3 half = new Vector3(PlHX * s, Mathf.Max(0.02f, height * 0.5f - 0.04f), PlHZ * s);
            foreach (Collider col in Physics.OverlapBox(centre, half, rot, -1, QueryTriggerInteraction.Ignore))
            {
                // Terrain, character controllers and the item's own children never block.
                if (col == null || col is TerrainCollider || col is CharacterController || col.transform.IsChildOf(own))
                {
                    continue;
                }
                // A collider can belong to this item through its ItemRigidbody without being under
                // its transform, so the body's owner is checked as well.
                ItemRigidbody body = col.GetComponentInParent<ItemRigidbody>();
                if (body != null && body.GetShipItem() == it)
                {
                    continue;
                }
                ShipItem other = col.GetComponentInParent<ShipItem>();
                if (other == it)
                {
                    continue;
                }
                // When the collider sits under an item rigidbody, that body's ShipItem is
                // preferred for the name.
                if (body != null && body.GetShipItem() != null)
                {
                    other = body.GetShipItem();
                }
                // A collider with no owning ShipItem is named by its own object name in quotes.
                if (other == null)
                {
                    return "'" + col.name + "'";
                }
                return "the " + ThingName(other);
            }
            return null;
        }

        /// <summary>
        /// The casts to object make this a plain reference comparison that skips any == overload.
        /// It is true only while the open book's site is the chooser site.
        /// </summary>
        private bool IsChooser
        {
            get { return _chooserSite != null && (object)_site == (object)_chooserSite; }
        }

        /// <summary>
        /// A FarmSite with no plots and island -1, used only as the book's site for the chooser. It
        /// is built lazily once, and IsChooser recognises it by reference.
        /// </summary>
        private void MakeChooserSite()
        {
            _chooserSite = new FarmSite(new Plot[0])
            {
                name = "Tree planter",
                key = "MerchantLandholdings.planter.choice",
                goName = "Tree planter",
                island = -1,
                coin = 3,
                blurbs = new string[0],
                bookName = "Tree planter"
            };
        }

        /// <summary>
        /// Returns silently unless the item exists, the planter has no kind yet, the item is sold
        /// and not held, no book is open and the game is playing.
        /// </summary>
        internal void PlanterAsk(TreePlanter p)
        {
            ShipItem item = p.Item;
            if (item == null || p.kind >= 0 || !item.sold || item.held != null || _bookOpen || !GameState.playing)
            {
                return;
            }
            int place;
            string where;
            // When PlanterPlace refuses, `where` carries the message shown to the player.
            if (!PlanterPlace(item, out place, out where))
            {
                Note(where);
                return;
            }
            if (_chooserSite == null)
            {
                MakeChooserSite();
            }
            // wanted=true skips the ten-try limit in PlanterGameTrees. A failure is logged at most
            // six times through _plNotes and does not stop the chooser; the affected kinds then
            // show as not ready.
            try
            {
                PlanterGameTrees(true);
            }
            catch (Exception e)
            {
                if (_plNotes++ < 6)
                {
                    Logger.LogWarning("Merchant Landholdings: the game's trees for the planters - " + e.Message);
                }
            }
            // These fields are read by the entries, guide, tree page and PlanterPlant, so they
            // must be set before OpenBook. Place 0 is outdoors, and any other place gives the
            // small-tree choice.
            _choosing = p;
            _choosePlace = place;
            _chooseSmall = place != 0;
            _chooseWhere = where;
            _bListPage = 0;
            _bSel = 0;
            OpenBook(_chooserSite);
        }

        /// <summary>
        /// The guide entry comes first, then one entry per kind. When the planter is indoors or
        /// aboard, only kinds marked small are listed.
        /// </summary>
        private List<Entry> ChooserEntries()
        {
            List<Entry> entries = new List<Entry>();
            entries.Add(new Entry { kind = EntryKind.Guide, index = 0 });
            foreach (PlKind kind in PlKinds)
            {
                if (!_chooseSmall || kind.small)
                {
                    entries.Add(new Entry { kind = EntryKind.Tree, index = kind.id });
                }
            }
            return entries;
        }

        /// <summary>
        /// Fruit counts come from _plOutFruit and _plInFruit, defaulting to 3 outdoors and 1
        /// indoors when they are null. Place 2 changes the wording to "aboard" and adds the hammer
        /// advice.
        /// </summary>
        private string ChooserGuide()
        {
            int ripeDays = PlRipeDays;
            int outFruit = _plOutFruit != null ? _plOutFruit.Value : 3;
            int inFruit = _plInFruit != null ? _plInFruit.Value : 1;
            if (_chooseSmall)
            {
                return "This planter stands " + (_choosePlace == 2 ? "aboard a ship of yours" : "indoors") + ": it takes a small tree - a lime, fig, banana or orange - kept to about a metre, lower under a low ceiling. Choose it on the left.\n\nThe planter stays movable, as a pot." + (_choosePlace == 2 ? " Aboard, nail it down with a hammer or it may slide in a seaway." : "") + "\n\nWater it from a bottle of fresh water (one unit a day). " + ripeDays.ToString() + " watered days ripen a picking of " + inFruit.ToString() + " fruit; pick it with the use key and an empty hand. Dry, it rests. The tree grows to its size in a season.";
            }
            return "WARNING: a tree planted out of doors stays where it stands FOR GOOD. Once planted, this planter can never be moved again - not by hand, not with a hammer.\n\nChoose the tree on the left: a fruit tree, or one of the game's own trees for show. Every tree grows from a sapling to its full size in a season.\n\nA fruit tree is watered from a bottle of fresh water (one unit a day). " + ripeDays.ToString() + " watered days in its season ripen a picking of " + outFruit.ToString() + " fruits; pick them with the use key and an empty hand. Dry, or out of its season, it rests. Trees for show need no water.";
        }

        /// <summary>
        /// A kind is ready when it needs no game pattern or when its pattern has been copied.
        /// Button 0 plants and is enabled only when the kind is ready and a planter is pending,
        /// button 1 cancels, and every other button is cleared.
        /// </summary>
        private void ChooserTreePage(StringBuilder info, int id)
        {
            PlKind kind = PlKindOf(id);
            if (kind == null)
            {
                return;
            }
            bool ready = kind.game == null || PlanterGameTreeReady(kind.game);
            info.Append(Wrap(kind.about, 46)).Append('\n');
            if (_chooseSmall)
            {
                info.Append("Here: a small potted tree, about a metre;\nits planter ").Append(0.5885f.ToString("F2")).Append(" x ").Append(0.86627203f.ToString("F2")).Append(" m.\n");
            }
            else
            {
                info.Append("Grows to about ").Append(PlanterTall(kind).ToString("F1")).Append(" m in a season;\nits planter is sized to its trunk.\n");
            }
            // A line of 0 or more marks a fruiting kind, and a negative line marks a tree for
            // show.
            if (kind.line >= 0)
            {
                int picking = _chooseSmall ? (_plInFruit != null ? _plInFruit.Value : 1) : (_plOutFruit != null ? _plOutFruit.Value : 3);
                info.Append("Fruit: a picking of ").Append(picking).Append(" every ").Append(PlRipeDays).Append(" watered days.\n");
                if (!_chooseSmall)
                {
                    // The season line appears only outdoors, with the climate on and a region
                    // found near the pending planter.
                    int region = _choosing != null ? RegionNear(_choosing.transform.position) : -1;
                    if (ClimateOn && region >= 0)
                    {
                        info.Append("Its season here (").Append(RegionName(region)).Append(" seas): ").Append(WindowTextIn(kind.line, region)).Append(".\n");
                    }
                }
            }
            else
            {
                info.Append("For show: no fruit, and no water needed.\n");
            }
            if (!ready)
            {
                info.Append("\nNo full-size ").Append(kind.name.ToLower()).Append(" of the game's has been\nfound to copy yet this voyage: it cannot\nbe planted now. Come near an island where\nit grows, then set the planter down again.\n");
            }
            SetBtn(0, _chooseSmall ? "Plant a " + kind.name.ToLower() + " here" : "Plant here - it never moves again", ready && _choosing != null);
            SetBtn(1, "Cancel", true);
            for (int i = 2; i < _bAct.Length; i++)
            {
                SetBtn(i, null, false);
            }
        }

        /// <summary>
        /// An entry of the default kind, or button 1, clears the pending planter and closes the
        /// book. Button 0 on a tree entry plants. Any other combination does nothing and leaves the
        /// book open.
        /// </summary>
        private void ChooserAct(Entry e, int k)
        {
            if (e.kind == default(EntryKind) || k == 1)
            {
                _choosing = null;
                CloseBook();
                return;
            }
            if (e.kind == EntryKind.Tree && k == 0)
            {
                string said = PlanterPlant(PlKindOf(e.index));
                if (said != null)
                {
                    Note(said);
                }
                _choosing = null;
                CloseBook();
            }
        }

        /// <summary>
        /// Checks everything again, because the planter may have been picked up or planted while
        /// the book was open. Returns the message for the player.
        /// </summary>
        private string PlanterPlant(PlKind k)
        {
            TreePlanter planter = _choosing;
            ShipItem item = planter != null ? planter.Item : null;
            if (k == null || item == null || planter.kind >= 0 || item.held != null)
            {
                return "The planter is not where it was set down: set it down again.";
            }
            int place;
            string where;
            if (!PlanterPlace(item, out place, out where))
            {
                return where;
            }
            // Kinds not marked small are refused anywhere but outdoors.
            if (place != 0 && !k.small)
            {
                return "Indoors and aboard, a planter takes only a lime, fig, banana or orange.";
            }
            // Day is written before the build because PlanterTreeBuild seeds the tree's yaw and
            // random shape from planter.planted. Every failure path below restores the old value.
            int oldPlanted = planter.planted;
            planter.planted = Day;
            GameObject fruitGo, bloomGo;
            float tall, trunk;
            Transform tree;
            try
            {
                tree = PlanterTreeBuild(planter, k, place != 0, out fruitGo, out bloomGo, out tall, out trunk);
            }
            catch (Exception e)
            {
                planter.planted = oldPlanted;
                Logger.LogWarning("Merchant Landholdings: a " + k.name.ToLower() + " for a tree planter - " + e.Message);
                return "That tree could not be made (see the log).";
            }
            // A small planter takes the fixed PlSmall size. Outdoors the size grows with the trunk
            // radius plus PlClear, relative to PlHIn and scaled by PlGrow, clamped between PlMin
            // and PlMax, so a thicker trunk gives a larger planter up to PlMax.
            float size = place != 0 ? PlSmall : Mathf.Clamp((trunk + PlClear) / PlHIn * PlGrow, PlMin, PlMax);
            // The room test uses the size just worked out. On a blocker the new tree is destroyed,
            // and the message gives the footprint as 5*size by 7.36*size.
            string blocker = PlanterRoom(item, size);
            if (blocker != null)
            {
                planter.planted = oldPlanted;
                Destroy(tree.gameObject);
                return "Not enough room here for a " + k.name.ToLower() + "'s planter (" + (5f * size).ToString("F2") + " x " + (7.36f * size).ToString("F2") + " m): " + blocker + " is in the way.";
            }
            // Kind, place and size are set only after the build and the room test have both
            // passed. A planter outdoors is nailed in place.
            planter.kind = k.id;
            planter.place = place;
            planter.size = size;
            planter.ripe = 0;
            if (place == 0)
            {
                item.nailed = true;
            }
            planter.Adopt(tree, fruitGo, bloomGo, tall);
            // A failing sound is ignored so that the planting already done stands.
            try
            {
                UISoundPlayer.instance.PlayUISound((UISounds)4, 0.7f, 0.8f);
            }
            catch (Exception)
            {
            }
            // The logged time to full growth is a quarter of YearLen(), at least 1 day.
            Logger.LogInfo("Merchant Landholdings: a tree planter planted with a " + k.name.ToLower() + " on day " + Day.ToString() + " (" + where + "); its planter " + (5f * size).ToString("F2") + " x " + (7.36f * size).ToString("F2") + " x " + (PlHH * size).ToString("F2") + " m (the trunk reaching " + trunk.ToString("F2") + " m from its middle), full grown (" + tall.ToString("F1") + " m) in " + Mathf.Max(1, YearLen() / 4).ToString() + " days.");
            planter.Refresh();
            return "A " + k.name.ToLower() + " is planted. It grows to its full size in a season." + (place == 0 ? " The planter stays where it stands now, for good." : "") + (k.line >= 0 ? " Water it from a bottle." : "");
        }

        /// <summary>
        /// Cuts a name at its first " (", so "Tree (1)" becomes "Tree". A name without " (", or one
        /// that starts with it, is returned unchanged.
        /// </summary>
        private static string BaseName(string n)
        {
            int cut = n.IndexOf(" (", StringComparison.Ordinal);
            if (cut <= 0)
            {
                return n;
            }
            return n.Substring(0, cut);
        }

        private static bool PlanterGameTreeReady(string game)
        {
            PlGame pattern;
            // A pattern counts only with an object and a height above 0.51.
            return _plGame.TryGetValue(game, out pattern) && pattern != null && pattern.go != null && pattern.height > 0.51f;
        }

        /// <summary>
        /// Uses the kind's own tall when it is positive, otherwise a fixed height by id with 3 m as
        /// the default. For example, id 7 with tall 0 gives 3.4.
        /// </summary>
        private static float PlanterTall(PlKind k)
        {
            if (k.tall > 0f)
            {
                return k.tall;
            }
            switch (k.id)
            {
                case 12: return 3.6f;
                case 17: return 3.1f;
                case 7: return 3.4f;
                case 6: return 3.3f;
                case 5: return 3.6f;
                default: return 3f;
            }
        }

        /// <summary>
        /// Returns early when every game pattern is ready, before _plGameNext, or after ten tries
        /// unless wanted is set. Tries are spaced 20 s apart, and 60 s apart from the tenth on.
        /// </summary>
        private void PlanterGameTrees(bool wanted = false)
        {
            bool missing = false;
            foreach (PlKind kind in PlKinds)
            {
                if (kind.game != null && !PlanterGameTreeReady(kind.game))
                {
                    missing = true;
                    break;
                }
            }
            if (!missing || Time.realtimeSinceStartup < _plGameNext || (_plGameTries >= 10 && !wanted))
            {
                return;
            }
            _plGameNext = Time.realtimeSinceStartup + (_plGameTries >= 10 ? 60f : 20f);
            _plGameTries++;
            // The holder is inactive, so the copies under it never render, and DontDestroyOnLoad
            // keeps them across scene loads.
            if (_plGameHolder == null)
            {
                _plGameHolder = new GameObject("Merchant Landholdings planter trees (patterns)");
                _plGameHolder.SetActive(false);
                DontDestroyOnLoad(_plGameHolder);
            }
            List<string> copied = new List<string>();
            Dictionary<string, int> passedOver = new Dictionary<string, int>();
            // FindObjectsOfTypeAll also returns inactive objects and prefab assets. The
            // valid-scene check keeps only objects in loaded scenes.
            foreach (Transform found in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (found == null || !found.gameObject.scene.IsValid())
                {
                    continue;
                }
                string treeName = BaseName(found.name);
                PlKind kind = null;
                foreach (PlKind candidate in PlKinds)
                {
                    if (candidate.game == treeName)
                    {
                        kind = candidate;
                        break;
                    }
                }
                if (kind == null || PlanterGameTreeReady(treeName))
                {
                    continue;
                }
                MeshFilter filter = found.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }
                // A tree whose mesh top is 0.51 or less above its own pivot is counted as passed
                // over for the log and skipped.
                if (PlanterTopOver(found, filter) <= 0.51f)
                {
                    int seen;
                    passedOver.TryGetValue(treeName, out seen);
                    passedOver[treeName] = seen + 1;
                    continue;
                }
                // The copy takes the found tree's world rotation and lossy scale as its local
                // ones, so under the holder it matches the found tree's shape and size.
                GameObject copy = Instantiate(found.gameObject, _plGameHolder.transform, false);
                copy.name = treeName + " (planter pattern)";
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = found.rotation;
                copy.transform.localScale = found.lossyScale;
                // Colliders, scripts, LOD groups and moss-named children are removed so the
                // pattern only renders. DestroyImmediate is used because the copy is measured in
                // this same frame.
                foreach (Collider col in copy.GetComponentsInChildren<Collider>(true))
                {
                    DestroyImmediate(col);
                }
                foreach (MonoBehaviour script in copy.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (script != null)
                    {
                        DestroyImmediate(script);
                    }
                }
                foreach (LODGroup lod in copy.GetComponentsInChildren<LODGroup>(true))
                {
                    DestroyImmediate(lod);
                }
                // The children are copied into a list first, because destroying objects changes
                // the hierarchy being walked.
                foreach (Transform child in new List<Transform>(copy.GetComponentsInChildren<Transform>(true)))
                {
                    if (child != null && child != copy.transform && child.name.StartsWith(MossName, StringComparison.Ordinal))
                    {
                        DestroyImmediate(child.gameObject);
                    }
                }
                // Every part goes to layer 0. Inactive children are switched on only if they have
                // a renderer and a mesh and neither the child's name nor the mesh name contains
                // "sort" in any case.
                foreach (Transform child in copy.GetComponentsInChildren<Transform>(true))
                {
                    child.gameObject.layer = 0;
                    if (child.gameObject.activeSelf)
                    {
                        continue;
                    }
                    MeshFilter childFilter = child.GetComponent<MeshFilter>();
                    if (child.GetComponent<MeshRenderer>() != null && child.name.IndexOf("sort", StringComparison.OrdinalIgnoreCase) < 0 && childFilter != null && childFilter.sharedMesh != null && childFilter.sharedMesh.name.IndexOf("sort", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        child.gameObject.SetActive(true);
                    }
                }
                copy.SetActive(true);
                foreach (Renderer rend in copy.GetComponentsInChildren<Renderer>(true))
                {
                    rend.enabled = true;
                }
                // The height is the highest of the eight bounds corners of each active mesh, in
                // holder space.
                float height = 0f;
                foreach (MeshFilter part in copy.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (part.sharedMesh == null || !part.gameObject.activeSelf)
                    {
                        continue;
                    }
                    Bounds bounds = part.sharedMesh.bounds;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 point = new Vector3((corner & 1) == 0 ? bounds.min.x : bounds.max.x, (corner & 2) == 0 ? bounds.min.y : bounds.max.y, (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
                        height = Mathf.Max(height, _plGameHolder.transform.InverseTransformPoint(part.transform.TransformPoint(point)).y);
                    }
                }
                // The copy is checked again after the hidden parts are switched on, because its
                // measured height can differ from the found object's.
                if (height <= 0.51f)
                {
                    DestroyImmediate(copy);
                    int seen;
                    passedOver.TryGetValue(treeName, out seen);
                    passedOver[treeName] = seen + 1;
                    continue;
                }
                // The scale maps the copy to the kind's target height: PlanterTall 3.4 over a
                // height of 6.8 gives 0.5.
                float scale = PlanterTall(kind) / height;
                MeshFilter root = copy.GetComponent<MeshFilter>();
                float radius = 0f;
                Vector3 foot = Vector3.zero;
                // The foot and trunk radius come from root-mesh vertices near the ground. The band
                // is 0.35 m after scaling, so at scale 0.5 it takes holder heights from -0.2 to
                // 0.7.
                if (root != null && root.sharedMesh != null && root.sharedMesh.isReadable)
                {
                    List<float> radii = new List<float>();
                    List<Vector3> points = new List<Vector3>();
                    float band = 0.35f / Mathf.Max(0.01f, scale);
                    float lowest = float.MaxValue;
                    foreach (Vector3 vertex in root.sharedMesh.vertices)
                    {
                        Vector3 local = _plGameHolder.transform.InverseTransformPoint(root.transform.TransformPoint(vertex));
                        points.Add(local);
                        lowest = Mathf.Min(lowest, local.y);
                    }
                    List<Vector3> footPoints = new List<Vector3>();
                    foreach (Vector3 point in points)
                    {
                        if (point.y >= -0.1f / Mathf.Max(0.01f, scale) && point.y <= band)
                        {
                            footPoints.Add(point);
                        }
                    }
                    // With fewer than 4 points in that band, it takes instead the points within
                    // one band above the lowest vertex, or above 0 if the lowest vertex is below
                    // 0.
                    if (footPoints.Count < 4)
                    {
                        footPoints.Clear();
                        foreach (Vector3 point in points)
                        {
                            if (point.y <= Mathf.Max(lowest, 0f) + band)
                            {
                                footPoints.Add(point);
                            }
                        }
                    }
                    // The foot is the mean x/z of those points. The radius is the 90th-percentile
                    // distance from the foot, so 10 radii give index 9 and 20 give index 18, which
                    // ignores a few far outliers.
                    foreach (Vector3 point in footPoints)
                    {
                        foot += new Vector3(point.x, 0f, point.z);
                    }
                    if (footPoints.Count > 0)
                    {
                        foot /= (float)footPoints.Count;
                    }
                    foreach (Vector3 point in footPoints)
                    {
                        radii.Add(new Vector2(point.x - foot.x, point.z - foot.z).magnitude);
                    }
                    if (radii.Count > 0)
                    {
                        radii.Sort();
                        radius = radii[Mathf.Min(radii.Count - 1, Mathf.FloorToInt(radii.Count * 0.9f))];
                    }
                }
                // With no radius from the vertices, it falls back to 0.3 of the root mesh's
                // smaller horizontal extent, scaled by the copy's lossy scale.
                if (radius <= 0f && root != null && root.sharedMesh != null)
                {
                    Vector3 extents = Vector3.Scale(root.sharedMesh.bounds.extents, copy.transform.lossyScale);
                    radius = 0.3f * Mathf.Min(Mathf.Abs(extents.x), Mathf.Abs(extents.z));
                }
                // The foot and radius are stored unscaled, in holder units. PlanterTreeBuild
                // multiplies them by its own scale.
                _plGame[treeName] = new PlGame { go = copy, height = height, radius = radius, foot = foot };
                copied.Add(treeName + " (" + height.ToString("F1") + " m, the trunk reaching " + radius.ToString("F2") + " m)");
            }
            if (copied.Count > 0)
            {
                Logger.LogInfo("Merchant Landholdings: the game's trees copied for the tree planters - " + string.Join(", ", copied.ToArray()) + ".");
            }
            List<string> stillMissing = new List<string>();
            foreach (PlKind kind in PlKinds)
            {
                if (kind.game != null && !PlanterGameTreeReady(kind.game) && !stillMissing.Contains(kind.game))
                {
                    int seen;
                    passedOver.TryGetValue(kind.game, out seen);
                    stillMissing.Add(kind.game + (seen > 0 ? " (" + seen.ToString() + " under full size passed over)" : " (none in memory)"));
                }
            }
            string said = string.Join(", ", stillMissing.ToArray());
            // The list of still-missing trees is logged only when its text differs from the last
            // one logged.
            if (stillMissing.Count > 0 && said != _plStillSaid)
            {
                Logger.LogInfo("Merchant Landholdings: the tree planters' game trees not yet found full-size (shown as not to be planted until one is, looked for again later) - " + said + ".");
            }
            _plStillSaid = said;
        }

        /// <summary>
        /// Returns how far the highest corner of the mesh bounds, in world space, rises above the
        /// transform's own position. It returns 0 on null input or on any exception.
        /// </summary>
        private static float PlanterTopOver(Transform t, MeshFilter own)
        {
            try
            {
                if (t == null || own == null || own.sharedMesh == null)
                {
                    return 0f;
                }
                Bounds bounds = own.sharedMesh.bounds;
                float top = float.MinValue;
                float baseY = t.position.y;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = new Vector3((corner & 1) == 0 ? bounds.min.x : bounds.max.x, (corner & 2) == 0 ? bounds.min.y : bounds.max.y, (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
                    top = Mathf.Max(top, own.transform.TransformPoint(point).y - baseY);
                }
                return top;
            }
            catch (Exception)
            {
                return 0f;
            }
        }

        /// <summary>
        /// Caches a material by key and makes it again when the entry is missing or the material
        /// has been destroyed.
        /// </summary>
        private Material PlanterMat(string key, Func<Material> make)
        {
            Material mat;
            if (!_plMats.TryGetValue(key, out mat) || mat == null)
            {
                mat = make();
                _plMats[key] = mat;
            }
            return mat;
        }

        /// <summary>
        /// Builds the tree under the planter in one of three ways: a copy of a game pattern, a
        /// small potted tree, or a generated fruit tree. The yaw is (planted*37 + id*11) % 360, so
        /// planted 10 and id 7 give 87 degrees. The random seed also depends only on the kind and
        /// planted, so the same day and kind give the same tree. On any failure the half-built tree
        /// is destroyed and the exception is thrown on.
        /// </summary>
        private Transform PlanterTreeBuild(TreePlanter p, PlKind k, bool small, out GameObject fruitGo, out GameObject bloomGo, out float tall, out float trunk)
        {
            fruitGo = null;
            bloomGo = null;
            tall = 1f;
            trunk = 0.1f;
            Shader shader = _farmSh != null ? _farmSh : Shader.Find("Standard");
            Transform tree = new GameObject("tree").transform;
            tree.SetParent(p.transform, false);
            tree.localPosition = new Vector3(0f, PlHE * p.Size - 0.02f, 0f);
            tree.localRotation = Quaternion.Euler(0f, (float)((p.planted * 37 + k.id * 11) % 360), 0f);
            GameObject fruit = new GameObject("fruit");
            fruit.transform.SetParent(tree, false);
            System.Random rng = new System.Random(7700 + k.id * 31 + p.planted);
            try
            {
                if (k.game != null)
                {
                    PlGame pattern;
                    if (!_plGame.TryGetValue(k.game, out pattern) || pattern == null || pattern.go == null)
                    {
                        throw new Exception("the game's " + k.game + " is not in memory");
                    }
                    GameObject copy = Instantiate(pattern.go, tree, false);
                    copy.name = k.name.ToLower() + " (the game's " + k.game + ")";
                    float scale = PlanterTall(k) / pattern.height;
                    // The pattern is moved by minus its scaled foot, so the trunk's foot sits at
                    // the tree origin.
                    copy.transform.localPosition = -pattern.foot * scale;
                    copy.transform.localRotation = pattern.go.transform.localRotation;
                    copy.transform.localScale = pattern.go.transform.localScale * scale;
                    tall = PlanterTall(k);
                    // The trunk radius is scaled with the pattern so that the planter size matches
                    // the shown tree.
                    trunk = pattern.radius * scale;
                    if (k.line == CoconutLine)
                    {
                        PlanterCoconuts(fruit.transform, copy.transform, rng);
                    }
                }
                else if (small)
                {
                    PlanterSmallTree(tree, fruit.transform, k, rng, shader, out bloomGo, out tall, out trunk);
                }
                else
                {
                    // The per-id builders fill the four geometry holders. Meshes are then made
                    // from them with the kind's paints, the heart only when a heart material
                    // exists, and TreeMeasure reads back the height and trunk.
                    Mb trunkMb = new Mb(0.7f, false);
                    Mb leafMb = new Mb(1f, false);
                    Mb fruitMb = new Mb(1f, false);
                    Mb heartMb = new Mb(1f, false);
                    if (k.id == 12)
                    {
                        FigTree(trunkMb, leafMb, fruitMb, rng, 0f, 0f, 0.1f);
                    }
                    else if (k.id == 17)
                    {
                        LimeTree(trunkMb, leafMb, fruitMb, rng, 0f, 0f, 0.1f);
                    }
                    else if (k.id == 7)
                    {
                        BananaPalm(trunkMb, leafMb, fruitMb, heartMb, rng, 0f, 0f, 0.1f);
                    }
                    else
                    {
                        FruitTree(trunkMb, leafMb, fruitMb, rng, 0f, 0f, 0.1f, k.id == 6);
                    }
                    Material trunkMat, leafMat, fruitMat, heartMat;
                    OrchardPaints(k.id, shader, out trunkMat, out leafMat, out fruitMat, out heartMat);
                    trunkMb.Make(tree, "trunk", trunkMat);
                    leafMb.Make(tree, "leaves", leafMat);
                    fruitMb.Make(fruit.transform, "fruit", fruitMat);
                    if (heartMat != null)
                    {
                        heartMb.Make(fruit.transform, "heart", heartMat);
                    }
                    TreeMeasure(tree, out tall, out trunk);
                }
                // Colliders are removed and every part goes to layer 0, so the tree neither blocks
                // nor gets hit by physics queries.
                foreach (Collider col in tree.GetComponentsInChildren<Collider>(true))
                {
                    Destroy(col);
                }
                foreach (Transform child in tree.GetComponentsInChildren<Transform>(true))
                {
                    child.gameObject.layer = 0;
                }
                // fruitGo is set only on success, so the caller gets null outputs when the build
                // fails.
                fruitGo = fruit;
                return tree;
            }
            catch (Exception)
            {
                Destroy(tree.gameObject);
                throw;
            }
        }

        /// <summary>
        /// tall is the highest mesh bounds top, at least 0.5. trunk is the 90th-percentile
        /// horizontal distance from the local y axis of readable "trunk" mesh vertices with y
        /// between -0.05 and 0.35, in the mesh's own coordinates.
        /// </summary>
        private static void TreeMeasure(Transform holder, out float tall, out float trunk)
        {
            tall = 0.5f;
            trunk = 0f;
            foreach (MeshFilter filter in holder.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }
                tall = Mathf.Max(tall, filter.sharedMesh.bounds.max.y);
                if (filter.name != "trunk" || !filter.sharedMesh.isReadable)
                {
                    continue;
                }
                List<float> radii = new List<float>();
                foreach (Vector3 vertex in filter.sharedMesh.vertices)
                {
                    if (vertex.y >= -0.05f && vertex.y <= 0.35f)
                    {
                        radii.Add(new Vector2(vertex.x, vertex.z).magnitude);
                    }
                }
                if (radii.Count > 0)
                {
                    radii.Sort();
                    trunk = Mathf.Max(trunk, radii[Mathf.Min(radii.Count - 1, Mathf.FloorToInt(radii.Count * 0.9f))]);
                }
            }
            // With no readable trunk the radius falls back to 0.15.
            if (trunk <= 0f)
            {
                trunk = 0.15f;
            }
        }
    }
}
