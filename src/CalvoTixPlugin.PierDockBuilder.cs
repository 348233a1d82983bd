/*
 * Builds a timber T-head pier under a parent transform, in a local frame where x runs from the
 * foot toward the head, z runs across and y = 0 is the deck top. BuildDockAt may first raise the
 * deck to the game's own dock and carry the foot up the beach. It then lays decking, colliders,
 * bearers, piles and beach steps, and places moorings. StockMoorings copies a bollard-sized game
 * mooring first; if it places none, a found mooring is cloned under a drawn cleat.
 * WorldButtonLayer caches a layer read off the game's buttons, and PierWindow and PickRect choose
 * random atlas regions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // The layer a GoPointerButton shoots on is read off the game's own floating-button gear
        // (GPButtonDockMooring - every dock's mooring bollard).
        internal static int WorldButtonLayer()
        {
            // A cached value of 0 or more is returned at once. Only the mooring path stores into
            // the cache; the GoPointerButton fallback and the 0 default are returned uncached, so
            // later calls search the scene again.
            if (_worldBtnLayer >= 0) return _worldBtnLayer;
            // A layer qualifies when it is not 5 and its bit is set in the fixed mask.
            Func<int, bool> usable = l => l != 5 && ((-604165) & (1 << l)) != 0;
            try
            {
                var moor = UnityEngine.Object.FindObjectOfType<GPButtonDockMooring>();
                // The assignment both caches the layer and returns it.
                if (moor != null && usable(moor.gameObject.layer)) return _worldBtnLayer = moor.gameObject.layer;
                foreach (var b in UnityEngine.Object.FindObjectsOfType<GoPointerButton>())
                    if (b != null && usable(b.gameObject.layer) && b.GetComponent<RectTransform>() == null) return b.gameObject.layer; // a world button's gear - never a screen one's
            }
            catch (Exception) { } // no game's button in the scene yet
            // Nothing found or the search threw: layer 0.
            return 0;
        }

        /// <summary>
        /// Removes every cakeslice.Outline on the copy and its inactive children, and returns how
        /// many it removed. DestroyImmediate takes them off at once, before the caller reparents
        /// and activates the copy; a null copy returns 0.
        /// </summary>
        internal static int StripCopiedOutlines(GameObject copy)
        {
            if (copy == null) return 0;
            int n = 0;
            foreach (var o in copy.GetComponentsInChildren<cakeslice.Outline>(true)) { UnityEngine.Object.DestroyImmediate(o); n++; }
            return n;
        }

        /// <summary>
        /// Builds a pier with a T-head: decking, hull stops, bearers, piles down to the
        /// ground, beach steps and moorings (the game's own, or the outpost's cleats).
        /// </summary>
        GameObject BuildDockAt(Transform parent, string name, float x0, float deck, float z0, float heading, float length, Terrain terr, Transform islands, Shader sh, Material timber, Material boards, Material stone,
            Transform stockIsland = null, bool reachDry = false,
            Transform mooringFrom = null, int headSide = 0, float armLen = 0f,
            bool beachSteps = true, bool headOnly = false, float headLen = 11f,
            float armNeg = 0f, float armPos = 0f, bool endCleats = false)
        {
            // deckNote collects text that is added to the final build log line.
            Transform stockTransform = null; string deckNote = "";
            if (stockIsland != null)
            {
                stockTransform = GameMooringUnder(stockIsland, parent);
                if (stockTransform != null)
                {
                    // Finds the lowest world bottom over the stock mooring's renderers, skipping
                    // zero-size bounds, and treats it as the game dock's deck level.
                    float comboMin = float.MaxValue;
                    foreach (var r in stockTransform.GetComponentsInChildren<Renderer>(true))
                        if (r.bounds.size.sqrMagnitude > 0f) comboMin = Mathf.Min(comboMin, r.bounds.min.y);
                    if (comboMin < float.MaxValue)
                    {
                        // Moves that bottom into the parent's space so it can be compared with
                        // deck, which is a parent-local height.
                        float comboY = parent.InverseTransformPoint(new Vector3(stockTransform.position.x, comboMin, stockTransform.position.z)).y;
                        if (comboY > deck + 0.02f && comboY < deck + 2.5f)   // the game's own dock's deck is a step above ours: take it
                        {
                            deckNote = "; the deck raised from " + deck.ToString("F2")
                                                   + " to the game's own dock's, " + comboY.ToString("F2") + " over the island's origin";
                            // For example, with deck 1.00 and comboY 1.80 the deck becomes 1.80; a
                            // comboY of 3.60 or 0.90 leaves it unchanged.
                            deck = comboY;
                        }
                        else deckNote = "; the game's own dock's deck reads " + comboY.ToString("F2")
                                                   + " - ours stays at " + deck.ToString("F2");
                    }
                }
            }
            // ...and after the level above, because how far up the beach the foot stands is decided by the deck's height there.
            if (reachDry)
            {
                // Unit direction of the pier in the parent's xz plane; stepping against it walks
                // from the foot back toward the shore.
                var adv = new Vector2(Mathf.Cos(heading * Mathf.Deg2Rad), Mathf.Sin(heading * Mathf.Deg2Rad));
                float keel = deck;
                // Terrain height minus deck height at a parent-local point; a negative value means
                // the ground lies below the deck.
                Func<float, float, float> lead = (x, z) => { var p = parent.TransformPoint(new Vector3(x, keel, z)); return terr.SampleHeight(p) + terr.transform.position.y - p.y; };
                float carry = 0f;
                // Walks the foot back in 0.5 m steps until the ground comes within 0.15 m of the
                // deck, stopping at 40 m.
                for (; carry < 40f && lead(x0 - adv.x * carry, z0 - adv.y * carry) < -0.15f; carry += 0.5f) { }
                if (carry > 0f)
                {
                    // Lengthening by the same carry keeps the head where it was. For example, dry
                    // sand found 3 m back moves x0 and z0 3 m shoreward and adds 3 to length.
                    x0 -= adv.x * carry; z0 -= adv.y * carry; length += carry;
                    deckNote += "; its foot carried " + carry.ToString("F1") + " m up the beach"
                                + (carry >= 40f ? " (as far as it goes - the sand never came within 15 cm of the deck)"
                                                           : " to dry sand");
                }
            }
            var dock = new GameObject(name);
            Transform d = dock.transform;
            d.SetParent(parent, false);
            // The negative heading turns local +x onto adv, so the head ends up at x0, z0 plus
            // length along the heading.
            d.localRotation = Quaternion.Euler(0f, -heading, 0f);
            d.localPosition = new Vector3(x0, deck, z0);
            // the ground's height under a point of the pier, relative to its deck
            Func<float, float, float> ground = (x, z) => { var p = d.TransformPoint(new Vector3(x, 0f, z)); return terr.SampleHeight(p) + terr.transform.position.y - d.position.y; };
            // headSide -1 = only the arm reaching aft of the head's centre, +1 = only the pass arm,
            // 0 = both arms; `armLen` is each arm's outboard tip (0 = half the head).
            float pierL = length, headL = Mathf.Max(6f, headLen),
                  armG = headSide != 0 && armLen > 0f ? armLen : headL * 0.5f,
                  armLo = headSide > 0 ? -1.3f : -armG,
                  armHi = headSide < 0 ? 1.3f : armG;
            // With both given, the arms span -armNeg..armPos. For example, armNeg 4 and armPos 9
            // give a head 13 m across, whatever headLen is.
            bool bothArms = (headSide == 0 && armNeg > 0f && armPos > 0f); // both arms out to `armNeg`/`armPos` each; `armLen` then sizes neither
            if (bothArms) { armLo = -armNeg; armHi = armPos; }
            // The deck, bearers, piles and steps each gather into their own Mb, and each is made
            // into an object with its own material further down.
            var fl  = new Mb(1.6f, true);
            // The game's pier wood for decks, bearers and piles; falls back to the stock boards/timber.
            var lg  = new Mb(1.6f, true);
            var pile = new Mb(1.6f, false);
            var stepBoxes = new Mb(1f, false);
            PierWood gp = null;
            try { gp = GamePierWood(name); }
            catch (Exception ex) { Logger.LogWarning("CalvoTix: the game's pier wood for " + name + " - " + ex.Message); }
            // deckC, gB and gP all draw from this one Random, so the order of calls below decides
            // which atlas windows each piece gets.
            var prnd = new System.Random(PierSeed(name)); // fresh per dock, seeded by name
            Action<Vector3, Vector3, bool> deckC = (lo, hi, az) => { if (gp != null) fl.AtlasDeck(lo, hi, az, 0.2f, gp, prnd); else fl.Box(lo, hi); };
            Action<Vector3, Vector3> gB = (lo, hi) => { if (gp != null) lg.AtlasBox(lo, hi, gp.beam, gp.beamEnd, gp.perM, prnd); else lg.Box(lo, hi); };
            Action<Vector3, Vector3> gP = (lo, hi) => { if (gp != null) pile.AtlasPile(lo, hi, 0.16f, 8, gp, prnd); else pile.Log(lo, hi, 0.16f, 8); };

            // The pier deck is 2.6 m wide and stops 1.6 m short of pierL, where the 3.2 m head
            // deck begins. Its collider runs to pierL and sits 0.1 m deeper than the boards.
            deckC(V(0, -0.12f, -1.3f), V(pierL - 1.6f, 0, 1.3f), true);               // pier deck
            BoxCol(d, "pier deck", V(0, -0.22f, -1.3f), V(pierL, 0, 1.3f));
            deckC(V(pierL - 1.6f, -0.12f, armLo), V(pierL + 1.6f, 0, armHi), false);     // head deck
            BoxCol(d, "head deck", V(pierL - 1.6f, -0.22f, armLo), V(pierL + 1.6f, 0, armHi));

            // hull stops reach from the deck down to just under the deepest ground under the pier
            float deepest = 0f;
            // Samples the ground every 1.5 m along the centre line and both edges, plus under the
            // two arm tips. deepest starts at 0, so it never rises above the deck.
            for (float x = 0.5f; x <= pierL + 1.6f; x += 1.5f)
                foreach (float z in new[] { -1.3f, 0f, 1.3f })
                    deepest = Mathf.Min(deepest, ground(x, z));
            foreach (float z in new[] { armLo, armHi })
                deepest = Mathf.Min(deepest, ground(pierL, z));
            // Hull stops go 0.6 m below the deepest point, clamped at 14 m; for example, deepest
            // -3.2 gives stopLo -3.8. They are colliders only and are inset a few centimetres from
            // the deck edges.
            float stopLo = Mathf.Max(deepest - 0.6f, -14f), stopHi = -0.02f;
            BoxCol(d, "pier hull stop", V(0.3f, stopLo, -1.25f), V(pierL - 1.6f + 0.05f, stopHi, 1.25f));
            BoxCol(d, "head hull stop", V(pierL - 1.6f + 0.05f, stopLo, armLo + 0.05f), V(pierL + 1.6f - 0.05f, stopHi, armHi - 0.05f));

            // Two stringers run the length of the pier just under the decking, 1.15 m each side of
            // the centre line.
            foreach (float z in new[] { -1.15f, 1.15f })
                gB(V(-0.2f, -0.4f, z - 0.12f), V(pierL, -0.12f, z + 0.12f));
            // Two cross bearers run under the head's inner and outer edges, across the full arm
            // span.
            foreach (float x in new[] { pierL - 1.6f + 0.15f, pierL + 1.6f - 0.15f })
                gB(V(x - 0.12f, -0.4f, armLo), V(x + 0.12f, -0.12f, armHi));

            int pileCount = 0;
            // Pile pairs stand every 2.5 m and stop more than 1 m short of the head deck. Each
            // goes from 0.5 m into the ground to 0.35 m above the deck. For example, pierL 20
            // gives x = 0.3 … 15.3, so 14 piles.
            for (float x = 0.3f; x < pierL - 1.6f - 1f; x += 2.5f)
                foreach (float z in new[] { -1.0999999f, 1.0999999f })
                {
                    gP(V(x, ground(x, z) - 0.5f, z), V(x, 0.35f, z));
                    pileCount++;
                }
            var headRows = new List<float>();
            // A symmetric head gets five fixed rows; headL 11 puts them at -5.2, -2.75, 0, 2.75
            // and 5.2.
            if (headSide == 0 && !bothArms)
                headRows.AddRange(new[] { -headL * 0.5f + 0.3f, -headL * 0.25f, 0f, headL * 0.25f, headL * 0.5f - 0.3f });
            else
            {
                // Otherwise rows+1 rows are spaced evenly at most about 2.75 m apart. For example,
                // arms -1.3..8 give ceil(8.7 / 2.75) = 4, so five rows from -1.0 to 7.7.
                int rows = Mathf.Max(2, Mathf.CeilToInt((armHi - armLo - 0.6f) / 2.75f));
                for (int i = 0; i <= rows; i++)
                    headRows.Add(Mathf.Lerp(armLo + 0.3f, armHi - 0.3f, (float)i / rows));
            }
            foreach (float z in headRows)
                foreach (float x in new[] { pierL - 1.6f + 0.25f, pierL + 1.6f - 0.25f })
                {
                    if (x < pierL && Mathf.Abs(z) < 1.5999999f) continue;                      // under the pier's own piles
                    if ((z < armLo - 0.01f || z > armHi + 0.01f) && Mathf.Abs(z) > 1.3f) continue; // off the head's arms
                    gP(V(x, ground(x, z) - 0.5f, z), V(x, 0.35f, z));
                    pileCount++;
                }

            float footGround = ground(-0.6f, 0f);
            // One step per 0.2 m of drop at 0.6 m behind the foot, clamped to 1..8. For example,
            // ground 0.9 m down gives 5 steps of 0.18 m; ground above the deck still gets one
            // step.
            int stepCount = Mathf.Clamp(Mathf.CeilToInt(-footGround / 0.2f), 1, 8);
            float stepRise = -footGround / stepCount;
            if (beachSteps)
            {
                // Steps run 0.32 m deep outward from the foot. The one at the foot is flush with
                // the deck, each further one drops one rise, and all reach down 0.3 m below the
                // ground.
                for (int k = 1; k <= stepCount; k++)
                    stepBoxes.Box(V(-(stepCount - k + 1) * 0.32f, footGround - 0.3f, -1.3f), V(-(stepCount - k) * 0.32f + 0.01f, -(stepCount - k) * stepRise, 1.3f));
                Ramp(d, "dock steps", V(-stepCount * 0.32f - 0.2f, footGround, 0f), V(0f, 0f, 0f), Vector3.forward, 2.6f, 0.3f);
            }
            else stepCount = 0;

            fl.Make(d, "deck", gp != null ? gp.deck : boards);
            lg.Make(d, "bearers", gp != null ? gp.under : timber);
            pile.Make(d, "piles", gp != null ? gp.piles : timber);
            stepBoxes.Make(d, "steps", stone);

            int moorings = 0;
            Transform copied = null;
            // The level-matched stock mooring is preferred; otherwise a mooring is looked up under
            // mooringFrom.
            Transform stock = stockTransform ?? GameMooringUnder(mooringFrom, null);
            if (stock != null)
            {
                moorings = StockMoorings(d, stock, pierL, 2.6f, headL, 3.2f, name, armLo, armHi, headOnly);
                // copied is set even when StockMoorings placed none, for example on a size
                // mismatch, so the cleat path below clones this same mooring.
                copied = stock;
            }
            else if (stockIsland != null || mooringFrom != null)
                Logger.LogInfo("CalvoTix: no mooring of the game's found on '" + (stockIsland ?? mooringFrom).name + "' - " + name + " gets the outpost's cleats instead.");

            // no stock dock's mooring: any of the game's moorings on the islands, an active one first
            Transform firstFound = null;
            // Only direct children of each island are searched. The first active match wins, and
            // the first inactive one is kept as a fallback.
            if (copied == null && islands != null)
            {
                foreach (Transform isl in islands)
                {
                    if (copied != null) break;
                    foreach (Transform child in isl)
                    {
                        if (child.name.StartsWith("dock_mooring") && child.GetComponent<GPButtonDockMooring>() != null)
                        {
                            if (firstFound == null) firstFound = child;
                            if (child.gameObject.activeInHierarchy) { copied = child; break; }
                        }
                    }
                }
            }
            if (copied == null) copied = firstFound;

            // Cleats are used when no stock copy was placed, including when every stock spot fell
            // outside the arms.
            if (copied != null && moorings == 0)
            {
                var col = copied.GetComponent<Collider>();
                var rends = copied.GetComponentsInChildren<Renderer>(true);
                Logger.LogInfo("CalvoTix: the game's mooring copied for the cleats is '" + PathOf(copied) + "' (scale " + copied.lossyScale.x.ToString("0.00")
                    + ", collider " + (col != null ? col.GetType().Name + (col.isTrigger ? " trigger" : " solid") : "none")
                    + ", " + rends.Length.ToString() + " renderer(s), layer " + copied.gameObject.layer.ToString() + ", tag " + copied.tag + ").");
                // Uses the Standard shader when it can be found, otherwise sh. HasProperty guards
                // the settings when the shader lacks them.
                var iron = new Material(Shader.Find("Standard") ?? sh) { name = "calvotix cleat iron", color = new Color(0.16f, 0.15f, 0.14f) };
                if (iron.HasProperty("_Glossiness")) iron.SetFloat("_Glossiness", 0.35f);
                if (iron.HasProperty("_Metallic")) iron.SetFloat("_Metallic", 0.6f);

                var spots = new List<KeyValuePair<Vector3, float>>();
                // Side cleats go every 5 m from x = 4 while x stays under pierL - 3.2, one on each
                // edge. For example, pierL 20 gives x = 4, 9 and 14, so six cleats.
                for (float x = 4f; x < pierL - 3.2f; x += 5f)
                    foreach (float z in new[] { -0.84999996f, 0.84999996f })
                        spots.Add(new KeyValuePair<Vector3, float>(V(x, 0f, z), 90f));
                if (endCleats)
                {
                    // endCleats puts one at each arm tip on the head's inner edge. The outer-face
                    // loops then step 4 m outward from ±1.4 while staying more than 1.6 m inside a
                    // tip.
                    spots.Add(new KeyValuePair<Vector3, float>(V(pierL, 0f, armLo + 0.45f), 90f));
                    spots.Add(new KeyValuePair<Vector3, float>(V(pierL, 0f, armHi - 0.45f), 90f));
                    for (float z = -1.4f; z > armLo + 1.6f; z -= 4f)
                        spots.Add(new KeyValuePair<Vector3, float>(V(pierL + 1.6f - 0.55f, 0f, z), 0f));
                    for (float z = 1.4f; z < armHi - 1.6f; z += 4f)
                        spots.Add(new KeyValuePair<Vector3, float>(V(pierL + 1.6f - 0.55f, 0f, z), 0f));
                }
                else
                {
                    // Fixed spots: four along the head's outer face and two on its inner face,
                    // each kept only inside the arm span. For a ±5.5 head, all six survive.
                    foreach (float z in new[] { -4f, -1.4f, 1.4f, 4f })
                        if (z >= armLo && z <= armHi)
                            spots.Add(new KeyValuePair<Vector3, float>(V(pierL + 1.6f - 0.55f, 0f, z), 0f));
                    foreach (float z in new[] { -4f, 4f })
                        if (z >= armLo && z <= armHi)
                            spots.Add(new KeyValuePair<Vector3, float>(V(pierL - 1.6f + 0.55f, 0f, z), 0f));
                }

                foreach (var spot in spots)
                {
                    // The clone keeps the game mooring's components, but its renderers are
                    // switched off below, so only the drawn block and iron show.
                    var cleat = UnityEngine.Object.Instantiate(copied.gameObject);
                    cleat.name = "dock_mooring (outpost)";
                    StripCopiedOutlines(cleat);
                    cleat.transform.SetParent(d, false);
                    // Raised 0.14 m so the block, drawn from -0.14 to -0.10 in the cleat's space,
                    // sits on the deck top.
                    cleat.transform.localPosition = spot.Key + V(0f, 0.14f, 0f);
                    cleat.transform.localRotation = Quaternion.Euler(0f, spot.Value, 0f);
                    cleat.transform.localScale = Vector3.one;
                    foreach (var rend in cleat.GetComponentsInChildren<Renderer>(true)) rend.enabled = false;
                    var hit = cleat.GetComponent<Collider>();
                    // An existing collider is recentred and shrunk to the cleat's size, and its
                    // trigger flag is kept. A missing one is replaced by a trigger box.
                    if (hit is BoxCollider box)
                    {
                        box.center = Vector3.zero;
                        box.size = new Vector3(0.3f, 0.35f, 0.6f);
                    }
                    else if (hit is SphereCollider ball)
                    {
                        ball.center = Vector3.zero;
                        ball.radius = 0.32f;
                    }
                    else if (hit == null)
                    {
                        var added = cleat.AddComponent<BoxCollider>();
                        added.size = new Vector3(0.3f, 0.35f, 0.6f);
                        added.isTrigger = true;
                    }
                    var body = cleat.GetComponent<Rigidbody>();
                    if (body != null) { body.isKinematic = true; body.useGravity = false; }
                    var ironParts = new Mb(1f, false);
                    var block = new Mb(1f, true);
                    block.Box(V(-0.1f, -0.14f, -0.2f), V(0.1f, -0.1f, 0.2f));
                    ironParts.Box(V(-0.06f, -0.1f, -0.12f), V(0.06f, -0.08f, 0.12f));
                    foreach (float z in new[] { -0.08f, 0.08f })
                        ironParts.Log(V(0f, -0.08f, z), V(0f, 0.005f, z), 0.028f, 6);
                    ironParts.Log(V(0f, 0f, -0.26f), V(0f, 0f, 0.26f), 0.032f, 8);
                    block.Make(cleat.transform, "cleat block", boards);
                    ironParts.Make(cleat.transform, "cleat", iron);
                    // Activated explicitly because the template may be the inactive firstFound
                    // mooring.
                    cleat.SetActive(true);
                    moorings++;
                }
            }

            // Ground under the head centre, moved from deck-relative to the parent's height by
            // adding the deck height back; the log reports its negative as the water depth.
            float headGround = ground(pierL, 0f) + d.localPosition.y;
            Logger.LogInfo("CalvoTix: " + name + " built - " + pierL.ToString("F0") + " m pier to a T-head, " + pileCount.ToString() + " piles, " + moorings.ToString() + " mooring(s)"
                + (copied == null ? " (no game mooring found to copy)" : "") + ", water " + (-headGround).ToString("F1") + " m at the head, " + stepCount.ToString() + " step(s) at the beach"
                + deckNote + "; " + (gp != null ? gp.said : "in the farm's own boards and timber (the game's pier wood not loaded)") + ".");
            return dock;
        }

        // Copies the stock dock's mooring onto the pier where the game would put them, if its mesh is a bollard's size.
        private int StockMoorings(Transform d, Transform stock, float L, float W, float HeadL, float HeadW, string dockName, float hz0 = float.MinValue, float hz1 = float.MaxValue, bool headOnly = false)
        {
            var mf = stock.GetComponentInChildren<MeshFilter>(true);
            var rends = stock.GetComponentsInChildren<Renderer>(true);
            // The size comes from the first MeshFilter's mesh bounds times its world scale; with
            // no mesh it is zero, which fails the bollard test.
            Vector3 size = mf != null && mf.sharedMesh != null ? Vector3.Scale(mf.sharedMesh.bounds.size, mf.transform.lossyScale) : Vector3.zero;
            string shown = "";
            foreach (var r in rends) shown += (shown.Length > 0 ? ", " : "") + (r.enabled ? "on" : "off");
            bool bollard = size.y > 0.08f && size.y < 2.5f && size.x < 2.5f && size.z < 2.5f;
            Logger.LogInfo("CalvoTix: the stock dock's mooring '" + PathOf(stock) + "' has mesh '" + (mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : "none") + "' "
                + size.x.ToString("0.00") + " x " + size.y.ToString("0.00") + " x " + size.z.ToString("0.00") + " m, renderer(s) " + (shown.Length > 0 ? shown : "none")
                + (bollard ? " - copied as drawn." : " - not a bollard's size: the outpost's cleats instead."));
            // 0 tells BuildDockAt to fall back to cleats.
            if (!bollard) return 0;

            var spots = new List<KeyValuePair<Vector3, float>>();
            // hz0 and hz1 default to float.MinValue and float.MaxValue, meaning unbounded. This
            // branch is for an aft arm reaching past half the head: spots go at both arm ends on
            // the inner edge and near both tips on the outer face.
            if (hz0 > -1000f && hz0 < -HeadL * 0.5f)
            {
                float outer = L + HeadW * 0.5f - 0.35f;
                spots.Add(new KeyValuePair<Vector3, float>(V(L, 0f, hz0 + 0.45f), 0f));
                spots.Add(new KeyValuePair<Vector3, float>(V(L, 0f, hz1 - 0.45f), 0f));
                spots.Add(new KeyValuePair<Vector3, float>(V(outer, 0f, hz0 + 1.6f), 90f));
                spots.Add(new KeyValuePair<Vector3, float>(V(outer, 0f, hz1 - 2f), 90f));
            }
            else
            {
                // The inner-edge spots sit 0.45 m inside the head ends, or inside the arm limits
                // when those are nearer.
                foreach (float z in new[] { Mathf.Max(-HeadL * 0.5f, hz0 > -1000f ? hz0 : -HeadL * 0.5f) + 0.45f, Mathf.Min(HeadL * 0.5f, hz1 < 1000f ? hz1 : HeadL * 0.5f) - 0.45f })
                    spots.Add(new KeyValuePair<Vector3, float>(V(L, 0f, z), 0f));
                float[] faceZ = headOnly
                    ? (HeadL > 14f ? new[] { -(HeadL * 0.5f - 1.3f), -1.6f, 1.6f, HeadL * 0.5f - 1.3f } : new[] { -(HeadL * 0.5f - 1.3f), HeadL * 0.5f - 1.3f })
                    : new[] { -2.2f, 2.2f };
                foreach (float z in faceZ)
                    spots.Add(new KeyValuePair<Vector3, float>(V(L + HeadW * 0.5f - 0.35f, 0f, z), 90f));
                // Along-pier bays sit 4 and 12 m before the head, one near each edge; headOnly
                // skips them.
                foreach (float x in headOnly ? new float[0] : new[] { L - HeadW * 0.5f - 4f, L - HeadW * 0.5f - 12f })
                {
                    // Snaps each bay to a 2.5 m step, matching the pile spacing, offset by 1.55.
                    float bay = 1.55f + 2.5f * Mathf.Round((x - 1.55f) / 2.5f);
                    foreach (float z in new[] { -W * 0.5f + 0.3f, W * 0.5f - 0.3f })
                        spots.Add(new KeyValuePair<Vector3, float>(V(bay, 0f, z), 0f));
                }
            }

            Vector3 scale = d.lossyScale;
            int placed = 0;
            // Drops any spot beyond the arm span, allowing 1 cm of slack.
            spots.RemoveAll(sp => sp.Key.z < hz0 - 0.01f || sp.Key.z > hz1 + 0.01f);
            foreach (var spot in spots)
            {
                var copy = UnityEngine.Object.Instantiate(stock.gameObject);
                copy.name = "dock_mooring (Sailwind Farming) " + dockName;
                StripCopiedOutlines(copy);
                copy.transform.SetParent(d, false);
                // Dividing the stock's world scale by the dock's keeps the copy the stock's world
                // size. The 0.001 floor avoids dividing by zero.
                copy.transform.localScale = new Vector3(stock.lossyScale.x / Mathf.Max(0.001f, scale.x), stock.lossyScale.y / Mathf.Max(0.001f, scale.y), stock.lossyScale.z / Mathf.Max(0.001f, scale.z));
                // Strips the stock's own world yaw and keeps the rest of its rotation, then
                // applies the spot's yaw inside the dock's frame. Any tilt in the stock model
                // carries over.
                copy.transform.rotation = d.rotation * Quaternion.Euler(0f, spot.Value, 0f) * Quaternion.Inverse(Quaternion.Euler(0f, stock.eulerAngles.y, 0f)) * stock.rotation;
                copy.transform.position = d.TransformPoint(spot.Key);
                foreach (var r in copy.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                var body = copy.GetComponent<Rigidbody>();
                if (body != null) { body.isKinematic = true; body.useGravity = false; }
                copy.SetActive(true);
                // Measured after activation; GetComponentsInChildren without includeInactive skips
                // renderers that are still inactive.
                float lowest = float.MaxValue;
                foreach (var r in copy.GetComponentsInChildren<Renderer>())
                    lowest = Mathf.Min(lowest, r.bounds.min.y);
                if (lowest < float.MaxValue && size.y < 2.5f)   // sit it on the deck
                    copy.transform.position += Vector3.up * (d.TransformPoint(Vector3.zero).y - lowest - 0.01f);
                placed++;
            }

            var stockRends = stock.GetComponentsInChildren<Renderer>(true);
            var stockCol = stock.GetComponent<Collider>();
            Logger.LogInfo("CalvoTix: the stock dock's mooring '" + PathOf(stock) + "' copied as the game draws it (" + stockRends.Length.ToString() + " renderer(s), collider "
                + (stockCol != null ? stockCol.GetType().Name : "none") + ", scale " + stock.lossyScale.x.ToString("0.00") + "), " + placed.ToString() + " of them on the pier.");
            return placed;
        }

        private static Rect PickRect(Rect[] options, System.Random rnd)
        {
            // Uniform pick from options; an empty array throws, since Next(0) returns 0.
            return options[rnd.Next(options.Length)];
        }

        // A random window of an atlas island sized to the piece's length and width at the island's metres per unit.
        private static Rect PierWindow(Rect isl, float alongM, float acrossM, float perM, System.Random rnd)
        {
            // Without perM, the island's full height covers alongM. For example, an island 0.5
            // tall with alongM 4 gives 0.125 per metre.
            float perMetre = perM > 0f ? perM : isl.height / Mathf.Max(0.01f, alongM);
            float h = Mathf.Min(isl.height, alongM * perMetre);
            float w = Mathf.Min(isl.width, acrossM * perMetre);
            // The window is clamped to the island and offset at random within the room left. With
            // island 0.5 by 0.2, perM 0.05, along 4 and across 0.24, it is 0.012 wide, 0.2 tall
            // and offset 0–0.3 in y.
            return new Rect(isl.xMin + (float)rnd.NextDouble() * (isl.width - w), isl.yMin + (float)rnd.NextDouble() * (isl.height - h), w, h);
        }
    }
}
