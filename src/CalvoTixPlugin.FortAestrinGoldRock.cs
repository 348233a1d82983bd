using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // ================================================================== Fort Aestrin

        /// <summary>
        /// The Fort's own settings: the back door to the garden, and the courtyard's switch that
        /// clears it of loose items.
        /// </summary>
        private void BindFortBackDoor()
        {
            _fortBackDoor = Config.Bind("Fort garden", "Back door to the garden", true,
                "A doorway through the east wall of the Fort's house (house 203), out to the garden path. Off: the doorway goes at once, and the wall is whole again the next time the town's scenery loads.");
            _fortBackDoor.SettingChanged += (s, e) =>
            {
                if (_fortFrame == null)
                    return;
                try
                {
                    if (_doorIgnoring)
                        SetDoorIgnore(false);
                    BackDoorway(_fortFrame);
                    // The opening in the town's wall is cut when the scenery is there; with the
                    // setting off BackDoorway has left no frame and nothing is cut.
                    if (_fortScen != null)
                        BackDoorScenery(_fortScen.transform);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("CalvoTix: the Fort house's back doorway - " + ex.Message);
                }
            };
            BindCourtyard();
        }

        /// <summary>
        /// Sets the back doorway's frame in the house's east wall, DoorS metres along it from the
        /// floor's south-east corner, facing out to the garden. The town's wall is opened by
        /// BackDoorScenery once its scenery is there. Off, or rebuilt, the old frame goes first.
        /// </summary>
        private void BackDoorway(Transform fr)
        {
            _houseCols.Clear();
            _doorFrame = null;
            Transform prior = fr.Find(BackDoorName);
            if (prior != null)
            {
                // Unparented first, so a Find in the same frame no longer meets it.
                prior.SetParent(null, false);
                Destroy(prior.gameObject);
            }
            if (_fortBackDoor != null && !_fortBackDoor.Value)
                return;
            Vector2 p1 = HouseFloor[1];
            Vector2 p2 = HouseFloor[2];
            Vector2 along = (p2 - p1).normalized;
            Vector2 at = p1 + along * DoorS;
            Vector2 mid = (HouseFloor[0] + HouseFloor[1] + HouseFloor[2] + HouseFloor[3]) * 0.25f;
            // The frame's z looks out of the house, away from the floor's middle.
            Vector2 outw = new Vector2(along.y, -along.x);
            if (Vector2.Dot(outw, at - mid) < 0f)
                outw = -outw;
            Transform door = new GameObject(BackDoorName).transform;
            door.SetParent(fr, false);
            door.localPosition = new Vector3(at.x, HouseFloorY, at.y);
            door.localRotation = Quaternion.LookRotation(new Vector3(outw.x, 0f, outw.y), Vector3.up);
            // The floor's edge is the wall's inner face, at the frame's z 0. The casing stands
            // 2.5 cm proud of it on the room's side.
            Mb casing = new Mb(3.6f, 0.9f, false);
            GrcBand(casing, GrcPath(DoorHoleShape(), 0f), 0.01f, 0.07f, -0.025f, 0f, Vector3.zero, Vector3.right, Vector3.up, Vector3.forward);
            casing.Make(door, "back door casing (inside)", _farmTimber);
            _doorFrame = door;
            Logger.LogInfo("CalvoTix: the Fort house's back doorway set " + DoorS.ToString("F1") + " m along its east wall, "
                + (DoorHoleHalf * 2f).ToString("F2") + " m wide and " + BackDoorH.ToString("F2") + " m to its arch's top - the town's wall opens when its scenery comes.");
        }

        // DoorHole as a hole with an arch: the jambs up to its third corner, the corners above on
        // the right half as the arch.
        private static GrcHole DoorHoleShape()
        {
            float spring = DoorHole[2].y;
            List<Vector2> arch = new List<Vector2>();
            foreach (Vector2 p in DoorHole)
            {
                if (p.y > spring + 0.001f && p.x >= 0f)
                    arch.Add(p);
            }
            // The arch runs from the jamb in toward the middle, so from the highest x down.
            arch.Sort((a, b) => b.x.CompareTo(a.x));
            return new GrcHole { c = 0f, hw = DoorHoleHalf, y0 = 0f, y1 = spring, arch = arch.ToArray(), door = true };
        }

        /// <summary>
        /// The town's side of the back doorway: the house's merged wall cut open through DoorHole,
        /// the wall's depth read off the scenery, the opening lined (reveals, a stone step and the
        /// outer casing), and the house's own colliders over the opening listed for FortDoorZone to
        /// let the player through.
        /// </summary>
        private void BackDoorScenery(Transform scen)
        {
            _houseCols.Clear();
            if (_doorFrame == null || scen == null)
                return;
            Transform fr = _doorFrame;
            int cut = CutDoorway(scen, fr, DoorHole, -0.35f, 1.2f, _fortCutMeshes);

            // The wall's depth: a look in from 2.5 m outside, just beside each jamb, to the first
            // of the town's surfaces past the inner face.
            float thick = 0f;
            int seen = 0;
            foreach (float side in new float[] { -1f, 1f })
            {
                Vector3 from = fr.TransformPoint(new Vector3(side * (DoorHoleHalf + 0.15f), 1f, 2.5f));
                Vector3 dir = fr.TransformDirection(Vector3.back).normalized;
                float nearest = float.MaxValue;
                float face = 0f;
                foreach (RaycastHit hit in Physics.RaycastAll(from, dir, 3f, -1, QueryTriggerInteraction.Ignore))
                {
                    if (hit.collider == null || hit.collider is TerrainCollider || hit.collider.transform.IsChildOf(_fortFrame)
                        || !hit.collider.transform.IsChildOf(scen) || hit.collider.GetComponentInParent<ShipItem>() != null)
                        continue;
                    float z = fr.InverseTransformPoint(hit.point).z;
                    if (z > 0.05f && hit.distance < nearest)
                    {
                        nearest = hit.distance;
                        face = z;
                    }
                }
                if (nearest < float.MaxValue)
                {
                    thick = Mathf.Max(thick, face);
                    seen++;
                }
            }
            // With nothing met the wall is taken as 45 cm; a reading is held to 10 cm .. 1.2 m.
            thick = seen > 0 ? Mathf.Clamp(thick, 0.1f, 1.2f) : 0.45f;

            // The house's own colliders over the opening. The merged meshes' colliders took the
            // cut mesh above, so they are open already and are left out.
            Bounds reach = new Bounds(fr.TransformPoint(new Vector3(0f, BackDoorH * 0.5f, thick * 0.5f)), Vector3.zero);
            for (int k = 0; k < 8; k++)
                reach.Encapsulate(fr.TransformPoint(new Vector3((k & 1) == 0 ? -DoorHoleHalf : DoorHoleHalf, (k & 2) == 0 ? 0.05f : BackDoorH, (k & 4) == 0 ? -0.3f : thick + 0.3f)));
            foreach (Collider col in scen.GetComponentsInChildren<Collider>())
            {
                if (col == null || !col.enabled || col.isTrigger || col is TerrainCollider)
                    continue;
                Transform own = col.transform.parent;
                if (own != null && own.name.StartsWith("_mesh combiner"))
                    continue;
                if (col.transform.IsChildOf(_fortFrame) || col.GetComponentInParent<ShipItem>() != null)
                    continue;
                if (col.bounds.Intersects(reach))
                    _houseCols.Add(col);
            }

            // The lining, rebuilt with the wall's depth each time the scenery comes.
            Transform prior = fr.Find("back doorway lining");
            if (prior != null)
            {
                prior.SetParent(null, false);
                Destroy(prior.gameObject);
            }
            Transform lining = new GameObject("back doorway lining").transform;
            lining.SetParent(fr, false);
            Mb reveal = new Mb(1.6f, false);
            Mb step = new Mb(1f, false);
            Mb casing = new Mb(3.6f, 0.9f, false);
            for (int k = 0; k < DoorHole.Length; k++)
            {
                Vector2 a = DoorHole[k];
                Vector2 b = DoorHole[(k + 1) % DoorHole.Length];
                // The run along the foot is the step's.
                if (a.y < 0.001f && b.y < 0.001f)
                    continue;
                Vector2 d = (b - a).normalized;
                // Left of a counter-clockwise run is into the opening.
                Vector2 inw = new Vector2(-d.y, d.x);
                reveal.Face(V(a.x, a.y, 0f), V(b.x, b.y, 0f), V(b.x, b.y, thick), V(a.x, a.y, thick), new Vector3(inw.x, inw.y, 0f), new Vector3(d.x, d.y, 0f), Vector3.forward);
            }
            step.Box(V(-DoorHoleHalf, -0.1f, -0.03f), V(DoorHoleHalf, 0.006f, thick + 0.05f));
            BoxCol(lining, "back door step", V(-DoorHoleHalf, -0.1f, -0.03f), V(DoorHoleHalf, 0.006f, thick + 0.05f));
            GrcBand(casing, GrcPath(DoorHoleShape(), 0f), 0.01f, 0.07f, thick, thick + 0.025f, Vector3.zero, Vector3.right, Vector3.up, Vector3.forward);
            Shader sh = _farmSh != null ? _farmSh : Shader.Find("Standard");
            reveal.Make(lining, "reveals", Mat(sh, Mottled(64, new Color32(206, 192, 168, 255), 6f, 4, 2031, 0.02f)));
            step.Make(lining, "step", Mat(sh, Mottled(64, new Color32(150, 144, 132, 255), 9f, 5, 2033, 0.03f)));
            casing.Make(lining, "back door casing (outside)", _farmTimber);
            Logger.LogInfo("CalvoTix: the Fort house's back doorway opened - " + cut + " of the town's merged triangle(s) cut, the wall "
                + thick.ToString("F2") + " m deep (" + (seen > 0 ? "read off the scenery" : "taken as it was not met") + "), "
                + _houseCols.Count + " of the house's own collider(s) let go while you stand in it.");
        }

        /// <summary>
        /// An indoor zone over house 203's ground floor, turned with the floor and reaching up to
        /// the ceiling found over its middle. Its box is the house's rain stop too. Returns the
        /// words for the log.
        /// </summary>
        private string FortIndoors(Transform scen)
        {
            if (_fortFrame == null)
                return "not made - the Fort is not built.";
            const string holderName = "house 203 indoors (Sailwind Farming)";
            Transform prior = _fortFrame.Find(holderName);
            if (prior != null)
            {
                prior.SetParent(null, false);
                Destroy(prior.gameObject);
            }
            _rainStop = null;
            Vector2 du = HouseFloor[1] - HouseFloor[0];
            Vector2 dv = HouseFloor[3] - HouseFloor[0];
            Vector2 mid = (HouseFloor[0] + HouseFloor[1] + HouseFloor[2] + HouseFloor[3]) * 0.25f;

            // The ceiling: the lowest of the town's surfaces over the floor's middle, within 10 m.
            float ceiling = 2.9f;
            bool found = false;
            Vector3 from = _fortFrame.TransformPoint(new Vector3(mid.x, HouseFloorY + 0.3f, mid.y));
            float nearest = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.up, 10f, -1, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(_fortFrame) || hit.collider.GetComponentInParent<ShipItem>() != null)
                    continue;
                if (scen != null && !hit.collider.transform.IsChildOf(scen))
                    continue;
                nearest = Mathf.Min(nearest, hit.distance);
            }
            if (nearest < float.MaxValue)
            {
                // The frame is one unit a metre, so the distance is the frame's height too.
                ceiling = nearest + 0.3f;
                found = true;
            }

            Transform holder = new GameObject(holderName).transform;
            holder.SetParent(_fortFrame, false);
            holder.localPosition = new Vector3(mid.x, HouseFloorY, mid.y);
            // The holder's z runs along the floor's second side, so its x runs along the first.
            holder.localRotation = Quaternion.LookRotation(new Vector3(dv.x, 0f, dv.y).normalized, Vector3.up);
            float hu = du.magnitude * 0.5f;
            float hv = dv.magnitude * 0.5f;
            Interior(holder, "house 203 indoors", new Vector3(-hu, -0.1f, -hv), new Vector3(hu, ceiling, hv));
            Transform zone = holder.Find("house 203 indoors");
            _rainStop = zone != null ? zone.GetComponent<BoxCollider>() : null;
            return "the ground floor's " + (hu * 2f).ToString("F1") + " by " + (hv * 2f).ToString("F1") + " m, "
                + ceiling.ToString("F2") + " m up (" + (found ? "to the ceiling over its middle" : "no ceiling met - taken as 2.9 m")
                + "), its box the rain stop as well.";
        }

        /// <summary>
        /// Lays the courtyard: its outline carried on to the town's paving and drawn back round
        /// the trees (CourtyardReach), cut into ears and on into metre cells whose corners follow
        /// TopY, in slabs, with the path to the gate in the plain stone; a kerb down round the
        /// edge; and the ground brought down under it all.
        /// </summary>
        private void CourtyardPave(Transform fr, Terrain terr, Transform scen)
        {
            if (fr == null || terr == null)
                return;
            Transform prior = fr.Find(CourtName);
            if (prior != null)
            {
                // The earlier paving's own meshes, materials and textures go with it.
                foreach (MeshFilter mf in prior.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh != null)
                        Destroy(mf.sharedMesh);
                }
                foreach (Renderer r in prior.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.sharedMaterial == null)
                        continue;
                    if (r.sharedMaterial.mainTexture != null)
                        Destroy(r.sharedMaterial.mainTexture);
                    Destroy(r.sharedMaterial);
                }
                prior.SetParent(null, false);
                Destroy(prior.gameObject);
            }
            CourtyardReach(fr, terr, scen);
            Vector2[] outline = CourtyardOutline();

            // EarClip cuts only counter-clockwise corners, so a clockwise outline is turned round.
            float area2 = 0f;
            for (int i = 0; i < outline.Length; i++)
            {
                Vector2 p = outline[i];
                Vector2 q = outline[(i + 1) % outline.Length];
                area2 += p.x * q.y - q.x * p.y;
            }
            Vector2[] ring = (Vector2[])outline.Clone();
            if (area2 < 0f)
                Array.Reverse(ring);
            List<int> ears = EarClip(ring);
            if (ears.Count < 3)
            {
                Logger.LogWarning("CalvoTix: the Fort's courtyard outline could not be cut into triangles - no paving laid.");
                return;
            }

            Mb slabs = new Mb(1f, false);
            Mb path = new Mb(1f, false);
            Mb kerb = new Mb(1.2f, 0.35f, false);
            Func<Vector2, Vector3> at = p => new Vector3(p.x, TopY(p), p.y);
            // One texture spans PeriodM each way, laid square to the town's own paving.
            Func<Vector2, Vector2> uv = p => new Vector2(Vector2.Dot(p, SlabU), Vector2.Dot(p, SlabV)) / PeriodM;
            // A convex piece cut to one side of a grid line: axis 0 is x, 1 is z; above keeps the
            // side where the coordinate is larger.
            Func<List<Vector2>, int, float, bool, List<Vector2>> clip = (poly, axis, line, above) =>
            {
                List<Vector2> kept = new List<Vector2>();
                for (int i = 0; i < poly.Count; i++)
                {
                    Vector2 a = poly[i];
                    Vector2 b = poly[(i + 1) % poly.Count];
                    float va = axis == 0 ? a.x : a.y;
                    float vb = axis == 0 ? b.x : b.y;
                    float da = above ? va - line : line - va;
                    float db = above ? vb - line : line - vb;
                    if (da >= 0f)
                        kept.Add(a);
                    if (da >= 0f != db >= 0f)
                        kept.Add(Vector2.Lerp(a, b, da / (da - db)));
                }
                return kept;
            };
            int pieces = 0;
            int pathPieces = 0;
            for (int t = 0; t + 2 < ears.Count; t += 3)
            {
                Vector2 a = ring[ears[t]];
                Vector2 b = ring[ears[t + 1]];
                Vector2 c = ring[ears[t + 2]];
                // Every ear is cut on the same metre grid, so an edge two ears share is split at
                // the same points from both sides and the surface stays closed.
                int x0 = Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x)));
                int x1 = Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x)));
                int z0 = Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y)));
                int z1 = Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y)));
                for (int gx = x0; gx < x1; gx++)
                {
                    for (int gz = z0; gz < z1; gz++)
                    {
                        List<Vector2> poly = new List<Vector2> { a, b, c };
                        poly = clip(poly, 0, gx, true);
                        if (poly.Count >= 3)
                            poly = clip(poly, 0, gx + 1, false);
                        if (poly.Count >= 3)
                            poly = clip(poly, 1, gz, true);
                        if (poly.Count >= 3)
                            poly = clip(poly, 1, gz + 1, false);
                        if (poly.Count < 3)
                            continue;
                        Vector2 centre = Vector2.zero;
                        foreach (Vector2 p in poly)
                            centre += p;
                        centre /= poly.Count;
                        bool onPath = PathZone(centre);
                        Mb m = onPath ? path : slabs;
                        for (int k = 1; k + 1 < poly.Count; k++)
                        {
                            Vector3 pa = at(poly[0]);
                            Vector3 pb = at(poly[k]);
                            Vector3 pc = at(poly[k + 1]);
                            Vector3 n = Vector3.Cross(pb - pa, pc - pa);
                            // A sliver with no area is left out.
                            if (n.sqrMagnitude < 1e-12f)
                                continue;
                            n = n.normalized;
                            if (n.y < 0f)
                                n = -n;
                            m.TriNUV(pa, pb, pc, n, n, n, uv(poly[0]), uv(poly[k]), uv(poly[k + 1]));
                        }
                        if (onPath)
                            pathPieces++;
                        else
                            pieces++;
                    }
                }
            }

            // The kerb: the slabs' edge carried down SkirtDown under their top all round, facing
            // out, in pieces about a metre long so it follows TopY.
            for (int i = 0; i < ring.Length; i++)
            {
                Vector2 a = ring[i];
                Vector2 b = ring[(i + 1) % ring.Length];
                float len = Vector2.Distance(a, b);
                if (len < 0.01f)
                    continue;
                Vector2 d = (b - a) / len;
                // Right of a counter-clockwise run is out of the courtyard.
                Vector3 outN = new Vector3(d.y, 0f, -d.x);
                int steps = Mathf.Max(1, Mathf.CeilToInt(len));
                for (int s = 0; s < steps; s++)
                {
                    Vector2 p = Vector2.Lerp(a, b, (float)s / steps);
                    Vector2 q = Vector2.Lerp(a, b, (float)(s + 1) / steps);
                    Vector3 pt = at(p);
                    Vector3 qt = at(q);
                    kerb.Face(pt, qt, qt - Vector3.up * SkirtDown, pt - Vector3.up * SkirtDown, outN, new Vector3(d.x, 0f, d.y), Vector3.up);
                }
            }

            Shader sh = _farmSh != null ? _farmSh : Shader.Find("Standard");
            Color32 stone = new Color32(172, 160, 140, 255);
            Transform court = new GameObject(CourtName).transform;
            court.SetParent(fr, false);
            slabs.Make(court, "courtyard slabs", Mat(sh, CourtTex(1024, stone, 7301, true)));
            path.Make(court, "courtyard path", Mat(sh, CourtTex(1024, stone, 7301, false)));
            kerb.Make(court, "courtyard kerb", Mat(sh, SlabTex(256, 4, 7305)));
            MeshCollider slabsCol = null;
            foreach (string part in new string[] { "courtyard slabs", "courtyard path" })
            {
                Transform pt = court.Find(part);
                MeshFilter mf = pt != null ? pt.GetComponent<MeshFilter>() : null;
                if (mf == null || mf.sharedMesh == null)
                    continue;
                MeshCollider mc = pt.gameObject.AddComponent<MeshCollider>();
                mc.sharedMesh = mf.sharedMesh;
                if (part == "courtyard slabs")
                    slabsCol = mc;
            }
            try
            {
                ShapeGroundUnderPaving(terr, fr, slabsCol);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("CalvoTix: the ground under the Fort courtyard - " + ex.Message);
            }
            Logger.LogInfo("CalvoTix: the Fort's courtyard paved - " + ring.Length + " corners cut into " + (ears.Count / 3) + " ears and "
                + (pieces + pathPieces) + " pieces on a metre grid (" + pathPieces + " of them the path to the gate), " + _joins.Count
                + " lane end(s) met, the kerb " + (KerbBelow * 100f).ToString("F0") + " cm proud of the ground at its edge.");
        }

        /// <summary>
        /// Moves one side of the courtyard's outline, corners a and b, square to itself until it
        /// stands 2 cm short of the wall beside it: three looks out across the side, at a height
        /// over the slabs, and the nearest wall met within 3 m either way is taken. Left as drawn
        /// when no wall is met.
        /// </summary>
        private void WallSide(Transform fr, Vector2[] outline, int a, int b, string what)
        {
            int ia = a % outline.Length;
            int ib = b % outline.Length;
            Vector2 pa = outline[ia];
            Vector2 pb = outline[ib];
            Vector2 dir = (pb - pa).normalized;
            float area2 = 0f;
            for (int i = 0; i < outline.Length; i++)
            {
                Vector2 p = outline[i];
                Vector2 q = outline[(i + 1) % outline.Length];
                area2 += p.x * q.y - q.x * p.y;
            }
            // Out of the courtyard is right of the side for a counter-clockwise outline.
            Vector2 outw = area2 >= 0f ? new Vector2(dir.y, -dir.x) : new Vector2(-dir.y, dir.x);
            float nearest = float.MaxValue;
            string met = null;
            foreach (float t in new float[] { 0.2f, 0.5f, 0.8f })
            {
                Vector2 on = Vector2.Lerp(pa, pb, t);
                float y = TopY(on) + 0.6f;
                // Each look starts 3 m inside the paving and runs 6 m out.
                Vector3 start = fr.TransformPoint(new Vector3(on.x - outw.x * 3f, y, on.y - outw.y * 3f));
                Vector3 look = fr.TransformDirection(new Vector3(outw.x, 0f, outw.y)).normalized;
                foreach (RaycastHit hit in Physics.RaycastAll(start, look, 6f, -1, QueryTriggerInteraction.Ignore))
                {
                    // Only upright surfaces count as a wall: not the ground, not floors, not
                    // what this mod built, not loose items.
                    if (hit.collider == null || hit.collider is TerrainCollider || Mathf.Abs(hit.normal.y) > 0.5f
                        || hit.collider.transform.IsChildOf(fr) || hit.collider.GetComponentInParent<ShipItem>() != null)
                        continue;
                    Vector3 l = fr.InverseTransformPoint(hit.point);
                    float d = Vector2.Dot(new Vector2(l.x, l.z) - on, outw);
                    if (Mathf.Abs(d) < Mathf.Abs(nearest))
                    {
                        nearest = d;
                        met = hit.collider.name;
                    }
                }
            }
            if (met == null)
            {
                Logger.LogInfo("CalvoTix: the courtyard's " + what + " - no wall met within 3 m, left as drawn.");
                return;
            }
            Vector2 shift = outw * (nearest - 0.02f);
            outline[ia] += shift;
            outline[ib] += shift;
            Logger.LogInfo("CalvoTix: the courtyard's " + what + " moved " + (nearest - 0.02f).ToString("F2") + " m to stand 2 cm short of '" + met + "'.");
        }

        /// <summary>
        /// Gives every part of a copy that has no paint of its own one: a renderer with fewer
        /// materials than its mesh has parts, or an empty slot, gets iron in their place. Returns
        /// how many parts were given one.
        /// </summary>
        private int PadMaterials(GameObject copy)
        {
            int padded = 0;
            Material iron = null;
            foreach (MeshRenderer r in copy.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                int parts = mf != null && mf.sharedMesh != null ? mf.sharedMesh.subMeshCount : 0;
                Material[] mats = r.sharedMaterials;
                Material[] full = new Material[Mathf.Max(parts, mats.Length)];
                int here = 0;
                for (int i = 0; i < full.Length; i++)
                {
                    full[i] = i < mats.Length ? mats[i] : null;
                    if (full[i] != null)
                        continue;
                    // Made once per copy, and only when a part needs it.
                    if (iron == null)
                        iron = Mat(_farmSh != null ? _farmSh : Shader.Find("Standard"), Mottled(16, new Color32(58, 56, 54, 255), 6f, 2, 4449, 0.03f));
                    full[i] = iron;
                    here++;
                }
                if (here == 0)
                    continue;
                r.sharedMaterials = full;
                padded += here;
            }
            return padded;
        }

        /// <summary>
        /// The usual treatment of a copy of the town's things: everything of it drawn again, its
        /// own colliders back on, or a box over its mesh's bounds where it has none, its copied
        /// outlines gone, and switched on.
        /// </summary>
        private static void ShowCopy(GameObject copy, Bounds b)
        {
            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
                r.enabled = true;
            bool solid = false;
            foreach (Collider c in copy.GetComponents<Collider>())
            {
                c.enabled = true;
                if (!c.isTrigger)
                    solid = true;
            }
            if (!solid)
            {
                BoxCollider box = copy.AddComponent<BoxCollider>();
                box.center = b.center;
                box.size = b.size;
            }
            // A failure here only leaves the outlines on the copy.
            try
            {
                StripCopiedOutlines(copy);
            }
            catch (Exception)
            {
            }
            copy.SetActive(true);
        }

        /// <summary>
        /// A copy of the town's wall post standing at a world point, as high over the ground there
        /// as the original stands over its own. An earlier copy of that name goes first. Null when
        /// the post has no mesh.
        /// </summary>
        private GameObject CopyPost(Transform src, Transform scen, Vector3 at, string name, Terrain terr)
        {
            MeshFilter mf = src != null ? src.GetComponent<MeshFilter>() : null;
            if (mf == null || mf.sharedMesh == null || terr == null)
                return null;
            Bounds b = mf.sharedMesh.bounds;
            Transform prior = scen.Find(name);
            if (prior != null)
            {
                prior.SetParent(null, false);
                Destroy(prior.gameObject);
            }
            Vector3 centre = src.TransformPoint(b.center);
            float up = centre.y - GroundAt(terr, centre);
            GameObject copy = UnityEngine.Object.Instantiate(src.gameObject, scen);
            copy.name = name;
            copy.transform.rotation = src.rotation;
            copy.transform.localScale = src.localScale;
            // The mesh's middle is set over the new spot, after the turn and scale are in.
            Vector3 want = new Vector3(at.x, GroundAt(terr, at) + up, at.z);
            copy.transform.position += want - copy.transform.TransformPoint(b.center);
            ShowCopy(copy, b);
            return copy;
        }

        /// <summary>
        /// A copy of the town's wall run from one world point to another: turned about up so its
        /// length (its mesh's longer level side) lies along the run, stretched to the run's length,
        /// and set as high over the lowest ground under the run as the original stands over its
        /// own. Null when the wall has no mesh or the run is too short.
        /// </summary>
        private GameObject CopyWall(Transform src, Transform scen, Vector3 a, Vector3 b, string name, Terrain terr)
        {
            MeshFilter mf = src != null ? src.GetComponent<MeshFilter>() : null;
            if (mf == null || mf.sharedMesh == null || terr == null)
                return null;
            Bounds mb = mf.sharedMesh.bounds;
            Vector3 ls = src.lossyScale;
            bool alongX = mb.size.x * Mathf.Abs(ls.x) >= mb.size.z * Mathf.Abs(ls.z);
            float len = alongX ? mb.size.x * Mathf.Abs(ls.x) : mb.size.z * Mathf.Abs(ls.z);
            Vector3 run = b - a;
            run.y = 0f;
            float want = run.magnitude;
            if (want < 0.05f || len < 0.01f)
                return null;
            Vector3 axis = alongX ? src.right : src.forward;
            axis.y = 0f;
            float turn = Vector3.SignedAngle(axis.normalized, run / want, Vector3.up);
            // A wall reads the same end for end, so the smaller of the two turns is taken.
            if (turn > 90f)
                turn -= 180f;
            else if (turn < -90f)
                turn += 180f;
            Transform prior = scen.Find(name);
            if (prior != null)
            {
                prior.SetParent(null, false);
                Destroy(prior.gameObject);
            }
            Vector3 centre = src.TransformPoint(mb.center);
            float up = centre.y - GroundAt(terr, centre);
            GameObject copy = UnityEngine.Object.Instantiate(src.gameObject, scen);
            copy.name = name;
            copy.transform.rotation = Quaternion.AngleAxis(turn, Vector3.up) * src.rotation;
            Vector3 scale = src.localScale;
            if (alongX)
                scale.x *= want / len;
            else
                scale.z *= want / len;
            copy.transform.localScale = scale;
            Vector3 mid = (a + b) * 0.5f;
            // The lowest ground of the run's ends and middle, so the wall never stands clear of it.
            float ground = Mathf.Min(GroundAt(terr, mid), Mathf.Min(GroundAt(terr, a), GroundAt(terr, b)));
            copy.transform.position += new Vector3(mid.x, ground + up, mid.z) - copy.transform.TransformPoint(mb.center);
            ShowCopy(copy, mb);
            return copy;
        }

        /// <summary>
        /// Whether a ground-floor shutter, opened as it now stands, meets any of the fort's kept-out
        /// boxes (the patio walls and their pillars). The leaf's box, shrunk by 1 cm as in the
        /// physics test, is set against each box in g's space along the fifteen separating axes.
        /// </summary>
        private bool ShutterMeetsKept(Transform g, Transform leaf, BoxCollider box)
        {
            if (_shutterKeepOut.Count == 0 || g == null || leaf == null || box == null)
                return false;
            Vector3 half = Vector3.Max(box.size * 0.5f - Vector3.one * 0.01f, Vector3.one * 0.002f);
            Vector3[] corners = new Vector3[8];
            for (int k = 0; k < 8; k++)
            {
                Vector3 local = box.center + new Vector3((k & 1) == 0 ? -half.x : half.x, (k & 2) == 0 ? -half.y : half.y, (k & 4) == 0 ? -half.z : half.z);
                corners[k] = g.InverseTransformPoint(leaf.TransformPoint(local));
            }
            Vector3[] own = { corners[1] - corners[0], corners[2] - corners[0], corners[4] - corners[0] };
            Vector3[] world = { Vector3.right, Vector3.up, Vector3.forward };
            List<Vector3> axes = new List<Vector3>(world);
            foreach (Vector3 e in own)
            {
                axes.Add(e);
                foreach (Vector3 w in world)
                    axes.Add(Vector3.Cross(e, w));
            }
            foreach (Bounds keep in _shutterKeepOut)
            {
                bool apart = false;
                foreach (Vector3 axis in axes)
                {
                    // Edges that run side by side give no axis.
                    if (axis.sqrMagnitude < 1e-10f)
                        continue;
                    float lo = float.MaxValue;
                    float hi = float.MinValue;
                    foreach (Vector3 c in corners)
                    {
                        float d = Vector3.Dot(c, axis);
                        lo = Mathf.Min(lo, d);
                        hi = Mathf.Max(hi, d);
                    }
                    float klo = float.MaxValue;
                    float khi = float.MinValue;
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 c = new Vector3((k & 1) == 0 ? keep.min.x : keep.max.x, (k & 2) == 0 ? keep.min.y : keep.max.y, (k & 4) == 0 ? keep.min.z : keep.max.z);
                        float d = Vector3.Dot(c, axis);
                        klo = Mathf.Min(klo, d);
                        khi = Mathf.Max(khi, d);
                    }
                    if (hi < klo || khi < lo)
                    {
                        apart = true;
                        break;
                    }
                }
                if (!apart)
                    return true;
            }
            return false;
        }

        // ================================================================== Gold Rock City

        /// <summary>
        /// The Gold Rock City garden as a farm site: its three plots on the house's roof patio,
        /// their crops growing there without seed, its own book, and the patio's spots for the
        /// claimed crates.
        /// </summary>
        private FarmSite MakeGrcSite()
        {
            FarmSite site = new FarmSite(GrcPlots)
            {
                name = "Gold Rock City", key = GrcGardenKey, goName = GrcGardenName, sceneryName = GrcSceneryName,
                island = 1, blurbs = new string[0], garden = true, bookName = "Gold Rock City garden book",
                padText = "on the roof patio"
            };
            // Sweet potatoes, saffron and brown tobacco: the three plots' own crops.
            foreach (int line in new int[] { 0, SaffronLine, BrownTobaccoLine })
                site.native[line] = true;
            site.place = new PlaceFinder(GrcPlace);
            return site;
        }

        /// <summary>The roof patio's setting: the colour of its shade cloth.</summary>
        private void BindGrcTop()
        {
            _grcShade = Config.Bind("Gold Rock City house", "Shade cloth", GrcShadeNames[0], new ConfigDescription(
                "The colour of the shade cloth over the roof patio of the Gold Rock City house.",
                new AcceptableValueList<string>(GrcShadeNames)));
            _grcShade.SettingChanged += (s, e) =>
            {
                // A cloth already up takes the new colour at once; the old weave goes.
                if (_grcCanvas == null)
                    return;
                Texture old = _grcCanvas.mainTexture;
                _grcCanvas.mainTexture = GrcShadeTex();
                if (old != null)
                    Destroy(old);
            };
        }

        /// <summary>
        /// The shade cloth's canvas in the chosen colour: a plain weave two pixels to the thread,
        /// each thread a shade of its own, over a soft blotch.
        /// </summary>
        private Texture2D GrcShadeTex()
        {
            int k = _grcShade != null ? Array.IndexOf(GrcShadeNames, _grcShade.Value) : 0;
            if (k < 0 || k >= GrcShadeColours.Length)
                k = 0;
            Color32 c = GrcShadeColours[k];
            const int size = 256;
            float[] blotch = Blotch(size, 4, 5501 + k);
            System.Random rng = new System.Random(5503 + k);
            float[] warp = new float[size];
            float[] weft = new float[size];
            for (int i = 0; i < size; i++)
            {
                warp[i] = ((float)rng.NextDouble() - 0.5f) * 10f;
                weft[i] = ((float)rng.NextDouble() - 0.5f) * 10f;
            }
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Over and under by turns: the warp shows where the two-pixel cells' sum is
                    // even, the weft where it is odd.
                    bool over = ((x >> 1) + (y >> 1)) % 2 == 0;
                    float thread = over ? warp[x] : weft[y];
                    // The thread's round: its first pixel across it lit, its second in shade.
                    int across = over ? (x & 1) : (y & 1);
                    float lum = blotch[y * size + x] * 7f + thread + (over ? 4f : -4f) + (across == 0 ? 2f : -2f);
                    px[y * size + x] = new Color32(B(c.r + lum), B(c.g + lum), B(c.b + lum), 255);
                }
            }
            return Finish(new Texture2D(size, size, TextureFormat.RGB24, true) { name = "calvotix shade cloth (" + GrcShadeNames[k].ToLower() + ")" }, px);
        }

        /// <summary>
        /// A bed's rectangle on the roof patio in the frame's x and z: along u from its place in
        /// GrcBedU, GrcBedW long; across, the back or the front beds' n span, turned to the frame's
        /// z (GP's rule, z = -n).
        /// </summary>
        private static float[] GrcBedRect(int i, bool back)
        {
            float u0 = GrcBedU[i];
            float n0 = back ? GrcBackN0 : GrcFrontN0;
            float n1 = back ? GrcBackN1 : GrcFrontN1;
            return new float[] { u0, -n1, u0 + GrcBedW, -n0 };
        }

        /// <summary>
        /// An upstairs window as the game cut it: row i of GrcWinRings, its lead the window's
        /// middle along the wall and its pairs the outline, right jamb to left. Its straight jambs
        /// run up to the springing, the third corner in from either end.
        /// </summary>
        private static GrcHole GrcWinHole(int i)
        {
            float[] row = GrcWinRings[i];
            Vector2[] ring = new Vector2[(row.Length - 1) / 2];
            for (int k = 0; k < ring.Length; k++)
                ring[k] = new Vector2(row[1 + 2 * k], row[2 + 2 * k]);
            int last = ring.Length - 1;
            return new GrcHole
            {
                c = row[0],
                hw = Mathf.Max(ring[0].x, -ring[last].x),
                y0 = Mathf.Min(ring[0].y, ring[last].y),
                y1 = Mathf.Min(ring[Mathf.Min(2, last)].y, ring[Mathf.Max(0, last - 2)].y),
                ring = ring,
                depth = 0f
            };
        }

        /// <summary>
        /// The twelve upstairs windows: rows 0 to 4 of GrcWinRings in the left building's front,
        /// 5 to 9 in its back (7 is the balcony door, not a window), the rest in the right
        /// building's front. Each stands at its wall's outer face, read off the copied walls when
        /// they are there, else the middle of the span the face was measured in.
        /// </summary>
        private List<GrcWin> GrcWindows()
        {
            // Per wall: the n span its outer face stands in, the way it looks along n, and the
            // room's inner face behind it.
            float[][] walls = new float[][]
            {
                new float[] { LgN1 + 0.63f, LgN1 + 0.83f, 1f, LuN1 },
                new float[] { LgN0 - 0.77f, LgN0 - 0.62f, -1f, LuN0 },
                new float[] { RgN1 + 0.65f, RgN1 + 0.85f, 1f, RuN1 }
            };
            List<GrcWin> wins = new List<GrcWin>();
            for (int i = 0; i < GrcWinRings.Length; i++)
            {
                if (i == GrcBalconyWin)
                    continue;
                int wall = i < 5 ? 0 : i < 10 ? 1 : 2;
                float[] w = walls[wall];
                GrcHole hole = GrcWinHole(i);
                float face = (w[0] + w[1]) * 0.5f;
                if (_grcSrc != null)
                {
                    HTri found = GrcBestFace(_grcSrc, GrcPiece + (wall == 2 ? 2 : 1), hole.c - hole.hw - 0.6f, hole.c + hole.hw + 0.6f, hole.y0 - 1f, hole.y0, w[0], w[1], w[2]);
                    if (found != null)
                        face = Mathf.Clamp(GrcNPlane(found)(hole.c, hole.y0), w[0], w[1]);
                }
                float depth = Mathf.Abs(face - w[3]);
                // The room's lining reveals the opening from its inner face to 12 cm short of the
                // outer face, where the sill's inner end stands.
                hole.depth = Mathf.Max(0f, depth - 0.12f);
                // The keys run 1 to 13 by row; the balcony door keeps 8.
                wins.Add(new GrcWin { hole = hole, wall = wall, nLo = w[0], nHi = w[1], face = face, sgn = w[2], depth = depth, key = i + 1 });
            }
            return wins;
        }

        /// <summary>
        /// The merged house's rooms and ways through, each a box (low corner, high corner) in the
        /// frame's space, grown by grow on every side: the two buildings below and above, the
        /// middle house, the ways through into it, the patio doors, the stair's well through the
        /// upper floor and the street doors' leaves.
        /// </summary>
        private static List<Vector3[]> GrcRooms(float grow)
        {
            float mainTop = MainDoorSpring;
            foreach (Vector2 p in MainDoorArch)
                mainTop = Mathf.Max(mainTop, p.y);
            float sideTop = SideDoorSpring;
            foreach (Vector2 p in SideDoorArch)
                sideTop = Mathf.Max(sideTop, p.y);
            // u0, u1, y0, y1, n0, n1
            float[][] boxes = new float[][]
            {
                new float[] { LgU0, LgU1, GrcFloor, GrcJoist, LgN0, LgN1 },
                new float[] { LuU0, LuU1, GrcUp, GrcLeftCeil, LuN0, LuN1 },
                new float[] { RgU0, RgU1, GrcFloor, GrcJoist, RgN0, RgN1 },
                new float[] { RuU0, RuU1, GrcUp, GrcRightCeil, RuN0, RuN1 },
                new float[] { MidWL, MidWR, GrcFloor, MidCeil, MidWB, MidWF },
                new float[] { LgU1, MidWL, GrcFloor, PassLTop, PassLN0, PassLN1 },
                new float[] { MidWR, RgU0, GrcFloor, PassRTop, PassRN0, PassRN1 },
                new float[] { LuU1, PatU0, GrcUp, PdTop, Pd1N0, Pd1N1 },
                new float[] { PatU1, RuU0, GrcUp, PdTop, Pd2N0, Pd2N1 },
                new float[] { StU0, StU1, GrcJoist, GrcUp, StTopN, StWellN1 },
                new float[] { MainDoorC - MainDoorHw, MainDoorC + MainDoorHw, MainDoorSill, mainTop, LgN1, MainDoorN + 0.05f },
                new float[] { SideDoorC - SideDoorHw, SideDoorC + SideDoorHw, SideDoorSill, sideTop, RgN1, SideDoorN + 0.05f }
            };
            List<Vector3[]> rooms = new List<Vector3[]>();
            foreach (float[] b in boxes)
            {
                Vector3 p = GP(b[0], b[2], b[4]);
                Vector3 q = GP(b[1], b[3], b[5]);
                rooms.Add(new Vector3[] { Vector3.Min(p, q) - Vector3.one * grow, Vector3.Max(p, q) + Vector3.one * grow });
            }
            return rooms;
        }

        /// <summary>Whether a point of the frame's space lies in any of the boxes.</summary>
        private static bool GrcIn(List<Vector3[]> boxes, Vector3 p)
        {
            foreach (Vector3[] b in boxes)
            {
                if (p.x >= b[0].x && p.x <= b[1].x && p.y >= b[0].y && p.y <= b[1].y && p.z >= b[0].z && p.z <= b[1].z)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The largest triangle of one part of the copied walls whose middle lies in the given
        /// stretch of u, y and n, and which looks along n the asked way (toward +1 or -1) to within
        /// about 26 degrees. Null when there is none.
        /// </summary>
        private static HTri GrcBestFace(List<HTri> shell, int part, float u0, float u1, float y0, float y1, float nLo, float nHi, float toward)
        {
            if (shell == null)
                return null;
            float lo = Mathf.Min(nLo, nHi);
            float hi = Mathf.Max(nLo, nHi);
            HTri best = null;
            foreach (HTri t in shell)
            {
                if (t.part != part)
                    continue;
                Vector3 c = (t.a + t.b + t.c) / 3f;
                if (c.x < u0 || c.x > u1 || c.y < y0 || c.y > y1 || -c.z < lo || -c.z > hi)
                    continue;
                // The normal's share along n is -z, GP's rule.
                if (-t.n.z * toward < 0.9f)
                    continue;
                if (best == null || t.area > best.area)
                    best = t;
            }
            return best;
        }

        /// <summary>
        /// The n of a face's plane over a point (u, y) of the wall. A face lying along n gives its
        /// own n everywhere.
        /// </summary>
        private static Func<float, float, float> GrcNPlane(HTri face)
        {
            Vector3 a = face.a;
            Vector3 n = face.n;
            if (Mathf.Abs(n.z) < 1e-4f)
                return (u, y) => -a.z;
            return (u, y) => -(a.z - (n.x * (u - a.x) + n.y * (y - a.y)) / n.z);
        }

        /// <summary>
        /// The face's own texture place for a point (u, y) of its wall: the triangle's uv carried
        /// on over its plane as u and y go. Null for no face or one standing edge-on to the wall.
        /// </summary>
        private static Func<float, float, Vector2> GrcUVPlane(HTri face)
        {
            if (face == null)
                return null;
            Vector2 p0 = new Vector2(face.a.x, face.a.y);
            Vector2 e1 = new Vector2(face.b.x, face.b.y) - p0;
            Vector2 e2 = new Vector2(face.c.x, face.c.y) - p0;
            float det = e1.x * e2.y - e1.y * e2.x;
            if (Mathf.Abs(det) < 1e-8f)
                return null;
            Vector2 ua = face.ua;
            Vector2 ub = face.ub;
            Vector2 uc = face.uc;
            return (u, y) =>
            {
                // The point as a + s (b - a) + t (c - a), solved in u and y.
                Vector2 d = new Vector2(u, y) - p0;
                float s = (d.x * e2.y - d.y * e2.x) / det;
                float t = (e1.x * d.y - e1.y * d.x) / det;
                return ua + (ub - ua) * s + (uc - ua) * t;
            };
        }

        /// <summary>
        /// A flat panel over u0..u1 by y0..y1 with the holes left open, laid in upright strips
        /// split at every corner of the holes, so that within a strip each hole's foot and head
        /// are straight. With cell sizes given the strips are also cut at every cell line counted
        /// from the panel's corner, so a uv that folds at the cell lines stays true in every piece.
        /// Each point goes through at for its place and uv for its texture. Returns the pieces laid.
        /// </summary>
        private static int GrcPanel(Mb m, float u0, float u1, float y0, float y1, List<GrcHole> holes,
            Func<float, float, Vector3> at, Func<float, float, Vector2> uv, Vector3 normal, float cellU, float cellY)
        {
            if (u1 - u0 < 0.001f || y1 - y0 < 0.001f)
                return 0;
            List<List<Vector2>> outs = new List<List<Vector2>>();
            if (holes != null)
            {
                foreach (GrcHole h in holes)
                {
                    List<Vector2> o = GrcOutline(h);
                    if (o.Count >= 3)
                        outs.Add(o);
                }
            }
            List<float> xs = new List<float> { u0, u1 };
            if (cellU > 0.001f)
            {
                for (float x = u0 + cellU; x < u1 - 0.0005f; x += cellU)
                    xs.Add(x);
            }
            foreach (List<Vector2> o in outs)
            {
                foreach (Vector2 p in o)
                {
                    if (p.x > u0 && p.x < u1)
                        xs.Add(p.x);
                }
            }
            xs.Sort();
            List<float> rows = new List<float> { y0 };
            if (cellY > 0.001f)
            {
                for (float y = y0 + cellY; y < y1 - 0.0005f; y += cellY)
                    rows.Add(y);
            }
            rows.Add(y1);
            // Keeps the side of a level line at or above it (above) or at or below it.
            Func<List<Vector2>, float, bool, List<Vector2>> cutY = (poly, line, above) =>
            {
                List<Vector2> kept = new List<Vector2>();
                for (int i = 0; i < poly.Count; i++)
                {
                    Vector2 a = poly[i];
                    Vector2 b = poly[(i + 1) % poly.Count];
                    float da = above ? a.y - line : line - a.y;
                    float db = above ? b.y - line : line - b.y;
                    if (da >= 0f)
                        kept.Add(a);
                    if (da >= 0f != db >= 0f)
                        kept.Add(Vector2.Lerp(a, b, da / (da - db)));
                }
                return kept;
            };
            int pieces = 0;
            for (int i = 0; i + 1 < xs.Count; i++)
            {
                float xa = xs[i];
                float xb = xs[i + 1];
                if (xb - xa < 0.0005f)
                    continue;
                float xm = (xa + xb) * 0.5f;
                // Each hole over this strip: its foot and its head, as their heights at the
                // strip's two sides, and the foot's height at its middle to sort them by.
                List<float[]> gaps = new List<float[]>();
                foreach (List<Vector2> o in outs)
                {
                    float footM = float.MaxValue;
                    float headM = float.MinValue;
                    float[] foot = null;
                    float[] head = null;
                    for (int k = 0; k < o.Count; k++)
                    {
                        Vector2 p = o[k];
                        Vector2 q = o[(k + 1) % o.Count];
                        if (Mathf.Abs(q.x - p.x) < 1e-6f || xm < Mathf.Min(p.x, q.x) || xm > Mathf.Max(p.x, q.x))
                            continue;
                        float ya = Mathf.Lerp(p.y, q.y, (xa - p.x) / (q.x - p.x));
                        float yb = Mathf.Lerp(p.y, q.y, (xb - p.x) / (q.x - p.x));
                        float ym = (ya + yb) * 0.5f;
                        if (ym < footM)
                        {
                            footM = ym;
                            foot = new float[] { ya, yb };
                        }
                        if (ym > headM)
                        {
                            headM = ym;
                            head = new float[] { ya, yb };
                        }
                    }
                    if (foot == null || head == null || headM - footM < 1e-5f)
                        continue;
                    gaps.Add(new float[] { foot[0], foot[1], head[0], head[1], footM });
                }
                gaps.Sort((g1, g2) => g1[4].CompareTo(g2[4]));
                // The filled stretches: from the panel's foot to the first hole, between holes,
                // and from the last hole up to the panel's top.
                List<float[]> fills = new List<float[]>();
                float[] below = new float[] { y0, y0 };
                foreach (float[] g in gaps)
                {
                    fills.Add(new float[] { below[0], below[1], g[0], g[1] });
                    below = new float[] { g[2], g[3] };
                }
                fills.Add(new float[] { below[0], below[1], y1, y1 });
                foreach (float[] s in fills)
                {
                    float ba = Mathf.Clamp(s[0], y0, y1);
                    float bb = Mathf.Clamp(s[1], y0, y1);
                    float ta = Mathf.Clamp(s[2], y0, y1);
                    float tb = Mathf.Clamp(s[3], y0, y1);
                    // Nothing left between them (overlapping holes, or a hole past the panel).
                    if (ta - ba < 1e-5f && tb - bb < 1e-5f)
                        continue;
                    for (int r = 0; r + 1 < rows.Count; r++)
                    {
                        List<Vector2> poly = new List<Vector2> { new Vector2(xa, ba), new Vector2(xb, bb), new Vector2(xb, Mathf.Max(bb, tb)), new Vector2(xa, Mathf.Max(ba, ta)) };
                        poly = cutY(poly, rows[r], true);
                        if (poly.Count >= 3)
                            poly = cutY(poly, rows[r + 1], false);
                        if (poly.Count < 3)
                            continue;
                        float area = 0f;
                        for (int k = 0; k < poly.Count; k++)
                        {
                            Vector2 p = poly[k];
                            Vector2 q = poly[(k + 1) % poly.Count];
                            area += p.x * q.y - q.x * p.y;
                        }
                        if (Mathf.Abs(area) < 1e-7f)
                            continue;
                        for (int k = 1; k + 1 < poly.Count; k++)
                        {
                            m.TriUV(at(poly[0].x, poly[0].y), at(poly[k].x, poly[k].y), at(poly[k + 1].x, poly[k + 1].y), normal,
                                uv(poly[0].x, poly[0].y), uv(poly[k].x, poly[k].y), uv(poly[k + 1].x, poly[k + 1].y));
                        }
                        pieces++;
                    }
                }
            }
            return pieces;
        }

        /// <summary>
        /// A box on its own axes: from origin, a0..a1 along, y0..y1 up and o0..o1 outward, each
        /// of its six faces looking out.
        /// </summary>
        private static void GrcOBox(Mb m, Vector3 origin, Vector3 along, Vector3 up, Vector3 outward, float a0, float a1, float y0, float y1, float o0, float o1)
        {
            if (Mathf.Abs(a1 - a0) < 0.001f || Mathf.Abs(y1 - y0) < 0.001f || Mathf.Abs(o1 - o0) < 0.001f)
                return;
            Func<float, float, float, Vector3> P = (a, y, o) => origin + along * a + up * y + outward * o;
            Vector3 side = along * Mathf.Sign(a1 - a0);
            Vector3 rise = up * Mathf.Sign(y1 - y0);
            Vector3 face = outward * Mathf.Sign(o1 - o0);
            m.Face(P(a0, y0, o1), P(a1, y0, o1), P(a1, y1, o1), P(a0, y1, o1), face, along, up);
            m.Face(P(a0, y0, o0), P(a1, y0, o0), P(a1, y1, o0), P(a0, y1, o0), -face, along, up);
            m.Face(P(a0, y1, o0), P(a1, y1, o0), P(a1, y1, o1), P(a0, y1, o1), rise, along, outward);
            m.Face(P(a0, y0, o0), P(a1, y0, o0), P(a1, y0, o1), P(a0, y0, o1), -rise, along, outward);
            m.Face(P(a1, y0, o0), P(a1, y1, o0), P(a1, y1, o1), P(a1, y0, o1), side, up, outward);
            m.Face(P(a0, y0, o0), P(a0, y1, o0), P(a0, y1, o1), P(a0, y0, o1), -side, up, outward);
        }

        /// <summary>
        /// A texture place in a clean stretch of the right add-on's plaster, its wall under the sunk
        /// panel (PlU0..PlU1 by PlY0..PlY1), for s and t from 0 to 1. Null when that wall is not
        /// among the copied faces.
        /// </summary>
        private static Func<float, float, Vector2> GrcCleanPlaster(List<HTri> shell)
        {
            HTri face = GrcBestFace(shell, GrcPiece + 2, PlU0 - 0.3f, PlU1 + 0.3f, PlY0 - 0.3f, PlY1 + 0.3f, RgN1 + 0.5f, RgN1 + 1f, 1f);
            Func<float, float, Vector2> uv = GrcUVPlane(face);
            if (uv == null)
                return null;
            return (s, t) => uv(Mathf.Lerp(PlU0, PlU1, s), Mathf.Lerp(PlY0, PlY1, t));
        }

        /// <summary>
        /// Folds a count of cells back and forth into 0..1: 0.25 stays, 1.25 gives 0.75, 2.25
        /// gives 0.25, so a patch repeated this way meets its neighbours mirrored, without a seam.
        /// </summary>
        private static float GrcPp(float x)
        {
            float r = x - 2f * Mathf.Floor(x * 0.5f);
            return r <= 1f ? r : 2f - r;
        }

        /// <summary>
        /// Keeps the Gold Rock City garden's farm while the town is loaded: a holder under the
        /// town's scenery stands for it (so it goes when the town goes), the island's ground is
        /// found, and the built house's frame is the site's frame.
        /// </summary>
        private void EnsureGrcFarm(Transform scen)
        {
            if (_grcFarm == null || scen == null)
                return;
            if (_grcFarm.farmGo == null)
            {
                Transform had = scen.Find(GrcGardenName);
                GameObject go = had != null ? had.gameObject : new GameObject(GrcGardenName);
                go.transform.SetParent(scen, false);
                _grcFarm.farmGo = go;
                // GrcPlace finds the crates' places on the patio; the holder stands in as the pad.
                _grcFarm.pad = go.transform;
                Logger.LogInfo("Sailwind Farming: the Gold Rock City garden's farm is kept with the town - its plots grow, and its seed is taken at the patio's table.");
            }
            if (_grcFarm.terr == null)
            {
                Transform isl = null;
                try
                {
                    if (Refs.islands != null && _grcFarm.island >= 0 && _grcFarm.island < Refs.islands.Length)
                        isl = Refs.islands[_grcFarm.island];
                }
                catch (Exception)
                {
                }
                Terrain t = isl != null ? isl.GetComponentInChildren<Terrain>() : null;
                _grcFarm.terr = t != null ? t : scen.GetComponentInChildren<Terrain>();
            }
            if (_grcF != null)
                _grcFarm.frame = _grcF;
        }

        /// <summary>
        /// Drops what went with the town's scenery: the roof garden's beds, signs and table, the
        /// book's hand-in place, and the game's house given back what the merged house had taken
        /// of it.
        /// </summary>
        private void GrcGardenGone()
        {
            _grcGarden = null;
            _grcTable = null;
            _grcShownCrop = null;
            _grcShownBare = null;
            _grcFieldGo = null;
            for (int i = 0; i < _grcSigns.Length; i++)
                _grcSigns[i] = null;
            if (_grcFarm != null)
                _grcFarm.handIn = null;
            if (_grcWorldOn)
                GrcWorld(false, _grcWorldFor);
        }

        /// <summary>
        /// The game's world in step with the merged house. On: house 201's own box grown over every
        /// room (so what is set down upstairs counts as in the house), and, once, the town's
        /// colliders and drawn parts standing in the rooms set aside and the house's sign moved
        /// from the middle house's old doorway to the double door. Off: all of it given back.
        /// </summary>
        private void GrcWorld(bool on, SaveableObject house)
        {
            if (!on)
            {
                if (!_grcWorldOn)
                    return;
                foreach (Renderer r in _grcOffR)
                {
                    if (r != null)
                        r.enabled = true;
                }
                foreach (Collider c in _grcOffC)
                {
                    if (c != null)
                        c.enabled = true;
                }
                foreach (Collider c in _grcAdded)
                {
                    if (c != null)
                        Destroy(c);
                }
                _grcOffR.Clear();
                _grcOffC.Clear();
                _grcAdded.Clear();
                if (_grcBox != null && _grcBoxSet)
                {
                    _grcBox.center = _grcBoxC;
                    _grcBox.size = _grcBoxS;
                }
                _grcBox = null;
                _grcBoxSet = false;
                if (_grcSign != null && _grcSignMoved)
                {
                    _grcSign.position = _grcSignWas;
                    _grcSign.rotation = _grcSignRotWas;
                }
                _grcSign = null;
                _grcSignMoved = false;
                _grcWorldOn = false;
                _grcWorldFor = null;
                if (_grcWorldNotes++ < 4)
                    Logger.LogInfo("Sailwind Farming: the Gold Rock City house - house 201 given back its own box, sign and pieces.");
                return;
            }
            if (house == null || _grcF == null || _grcRoot == null)
                return;
            // A house other than the one set (a world loaded again) is given back first.
            if (_grcWorldOn && _grcWorldFor != house)
                GrcWorld(false, _grcWorldFor);
            Transform f = _grcF;
            if (_grcBox == null)
            {
                _grcBox = house.GetComponent<BoxCollider>();
                if (_grcBox == null)
                {
                    _grcBox = house.gameObject.AddComponent<BoxCollider>();
                    _grcBox.isTrigger = true;
                    _grcBox.size = Vector3.zero;
                    _grcAdded.Add(_grcBox);
                }
                _grcBoxC = _grcBox.center;
                _grcBoxS = _grcBox.size;
                _grcBoxSet = true;
            }
            // The house's own box with every room's corners taken in, in the house's own space. A
            // box that is solid, not a trigger, is left as it is: grown, it would wall the rooms off.
            Bounds all = new Bounds(_grcBoxC, _grcBoxS);
            foreach (Vector3[] room in GrcRooms(0f))
            {
                for (int k = 0; k < 8; k++)
                {
                    Vector3 corner = new Vector3((k & 1) == 0 ? room[0].x : room[1].x, (k & 2) == 0 ? room[0].y : room[1].y, (k & 4) == 0 ? room[0].z : room[1].z);
                    all.Encapsulate(house.transform.InverseTransformPoint(f.TransformPoint(corner)));
                }
            }
            // Set again every tick the game has put its own back.
            if (_grcBox.isTrigger && ((_grcBox.center - all.center).sqrMagnitude > 1e-8f || (_grcBox.size - all.size).sqrMagnitude > 1e-8f))
            {
                _grcBox.center = all.center;
                _grcBox.size = all.size;
            }
            if (_grcWorldOn)
                return;

            Transform scen = _grcRoot.transform.parent;
            if (scen != null)
            {
                // 5 cm inside the rooms, so the town's walls round them keep their colliders.
                List<Vector3[]> inside = GrcRooms(-0.05f);
                foreach (Collider c in scen.GetComponentsInChildren<Collider>())
                {
                    if (c == null || !c.enabled || c.isTrigger || c is TerrainCollider || c == _grcBox)
                        continue;
                    if (c.transform.IsChildOf(_grcRoot.transform) || c.GetComponentInParent<ShipItem>() != null || c.GetComponentInParent<SaveablePrefab>() != null)
                        continue;
                    Transform own = c.transform.parent;
                    // The merged meshes were cut back to the rooms' faces already.
                    if (own != null && own.name.StartsWith("_mesh combiner"))
                        continue;
                    if (!GrcIn(inside, f.InverseTransformPoint(c.bounds.center)))
                        continue;
                    c.enabled = false;
                    _grcOffC.Add(c);
                }
                foreach (Renderer r in scen.GetComponentsInChildren<Renderer>())
                {
                    if (r == null || !r.enabled || r.transform.IsChildOf(_grcRoot.transform)
                        || r.GetComponentInParent<ShipItem>() != null || r.GetComponentInParent<SaveablePrefab>() != null)
                        continue;
                    Transform own = r.transform.parent;
                    if (own != null && own.name.StartsWith("_mesh combiner"))
                        continue;
                    if (!GrcIn(inside, f.InverseTransformPoint(r.bounds.center)))
                        continue;
                    r.enabled = false;
                    _grcOffR.Add(r);
                }
                // The sign: the one nearest the middle house's old doorway within 4 m, taken to the
                // same place at the double door, the left building's street face standing
                // LgN1 + 0.73 where the middle house's stood at MidWF + 0.35.
                Vector3 oldDoor = GP((MidDoorU0 + MidDoorU1) * 0.5f, MidDoorTop - 1f, MidWF + 0.35f);
                float nearest = 4f;
                foreach (Transform t in scen.GetComponentsInChildren<Transform>())
                {
                    if (t == null || t.name.IndexOf("sign", StringComparison.OrdinalIgnoreCase) < 0 || t.IsChildOf(_grcRoot.transform)
                        || t.GetComponentInParent<ShipItem>() != null)
                        continue;
                    float d = Vector3.Distance(f.InverseTransformPoint(t.position), oldDoor);
                    if (d < nearest)
                    {
                        nearest = d;
                        _grcSign = t;
                    }
                }
                if (_grcSign != null)
                {
                    _grcSignWas = _grcSign.position;
                    _grcSignRotWas = _grcSign.rotation;
                    Vector3 shift = GP(MainDoorC - (MidDoorU0 + MidDoorU1) * 0.5f, MainDoorSill - GrcFloor, (LgN1 + 0.73f) - (MidWF + 0.35f));
                    _grcSign.position = f.TransformPoint(f.InverseTransformPoint(_grcSign.position) + shift);
                    _grcSignMoved = true;
                }
            }
            _grcWorldOn = true;
            _grcWorldFor = house;
            if (_grcWorldNotes++ < 4)
                Logger.LogInfo("Sailwind Farming: the Gold Rock City house - house 201's box grown over the rooms, " + _grcOffC.Count + " of the town's collider(s) and "
                    + _grcOffR.Count + " of its drawn part(s) in the rooms set aside" + (_grcSignMoved ? ", its sign moved to the double door" : ", no sign of it met by the old door") + ".");
        }

        /// <summary>
        /// Builds the merged house on the town's scenery: the middle house (house 201) and the two
        /// buildings beside it found by where they stand; their painted walls copied, cut clear of
        /// the rooms and the new doorways and drawn in the town's place; the town cut back to the
        /// rooms' faces; the rooms lined, floored and ceiled, with the stair, the ways through,
        /// the street doors with the game's knockers on their new leaves, the balcony and patio
        /// doors; the middle house's front made plain with its three new windows; and the upstairs
        /// (GrcTop). Returns the words for the log, or null when the town's pieces or their merged
        /// meshes are not there or not readable yet.
        /// </summary>
        private string BuildGrc(Transform scen, SaveableObject house)
        {
            // The town's pieces with a mesh of their own: not the merged meshes, not this mod's
            // things, not loose items.
            List<MeshFilter> town = new List<MeshFilter>();
            foreach (MeshFilter mf in scen.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null || mf.GetComponentInParent<ShipItem>() != null)
                    continue;
                bool skip = false;
                for (Transform t = mf.transform; t != null && t != scen; t = t.parent)
                {
                    if (t.name.StartsWith("_mesh combiner") || t.name.StartsWith("Sailwind Farming"))
                    {
                        skip = true;
                        break;
                    }
                }
                if (!skip)
                    town.Add(mf);
            }
            // The middle house: the piece nearest the house's own place within 12 m, one of the
            // middle house's scale counting as 4 m nearer.
            MeshFilter mid = null;
            float midBest = float.MaxValue;
            Vector3 hp = house.transform.position;
            foreach (MeshFilter mf in town)
            {
                Vector3 c = mf.transform.TransformPoint(mf.sharedMesh.bounds.center);
                float d = new Vector2(c.x - hp.x, c.z - hp.z).magnitude;
                if (d > 12f)
                    continue;
                float score = d - (Mathf.Abs(Mathf.Abs(mf.transform.lossyScale.x) - GrcMidScale) < 0.02f ? 4f : 0f);
                if (score < midBest)
                {
                    midBest = score;
                    mid = mf;
                }
            }
            if (mid == null)
            {
                if (_grcNotes++ < 4)
                    Logger.LogInfo("Sailwind Farming: the Gold Rock City house waits - the middle house is not in the town yet.");
                return null;
            }

            // The frame: the middle house's own heading, its pivot GrcMidY over the frame's floor
            // of heights, one unit a metre whatever the town's scale.
            GameObject root = new GameObject("Sailwind Farming (Gold Rock City house)");
            Transform f = root.transform;
            f.SetParent(scen, false);
            Vector3 ss = scen.lossyScale;
            f.localScale = new Vector3(1f / Mathf.Max(0.001f, Mathf.Abs(ss.x)), 1f / Mathf.Max(0.001f, Mathf.Abs(ss.y)), 1f / Mathf.Max(0.001f, Mathf.Abs(ss.z)));
            f.rotation = Quaternion.Euler(0f, mid.transform.eulerAngles.y, 0f);
            f.position = mid.transform.position - Vector3.up * GrcMidY;
            _grcRoot = root;
            _grcF = f;
            Func<string, string> notYet = why =>
            {
                root.transform.SetParent(null, false);
                Destroy(root);
                _grcRoot = null;
                _grcF = null;
                if (_grcNotes++ < 4)
                    Logger.LogInfo("Sailwind Farming: the Gold Rock City house waits - " + why + ".");
                return null;
            };

            // The buildings either side: the piece whose mesh stands nearest the measured middle
            // tells the model, and GrcFind takes that model's copy standing nearest the place.
            Func<Vector3, Transform> beside = at =>
            {
                MeshFilter best = null;
                float bd = 4f;
                foreach (MeshFilter mf in town)
                {
                    if (mf == mid)
                        continue;
                    Vector3 c = f.InverseTransformPoint(mf.transform.TransformPoint(mf.sharedMesh.bounds.center));
                    float d = new Vector2(c.x - at.x, -c.z - at.y).magnitude;
                    if (d < bd)
                    {
                        bd = d;
                        best = mf;
                    }
                }
                return best == null ? null : GrcFind(scen, best.name, best.transform.parent != null ? best.transform.parent.name : null, f, at, 6f);
            };
            Transform left = beside(GrcLeftAt);
            Transform right = beside(GrcRightAt);
            if (left == null || right == null)
                return notYet("the buildings either side of the middle house are not in the town yet");
            List<Transform> pieces = new List<Transform> { mid.transform, left, right };

            // The game's loose parts of the three, told apart by where their meshes stand: each box
            // u0, u1, y0, y1, n0, n1 in the frame.
            float[][] srcAt = new float[GrcSrcNames.Length][];
            srcAt[GrcSrcInterior] = new float[] { MidWL, MidWR, GrcFloor - 0.3f, MidCeil, MidWB, MidWF };
            srcAt[GrcSrcPorch] = new float[] { MainDoorC - 1.5f, MainDoorC + 1.5f, MainDoorSill - 0.6f, MainDoorSpring + 1.4f, LgN1 + 0.7f, LgN1 + 2.5f };
            srcAt[GrcSrcShelfLF] = new float[] { LgU0, LgU1, GrcJoist - 0.6f, GrcUp + 0.8f, LgN1 + 0.5f, LgN1 + 1.6f };
            srcAt[GrcSrcShelfLB] = new float[] { LgU0, LgU1, GrcJoist - 0.6f, GrcUp + 0.8f, LgN0 - 1.6f, LgN0 - 0.5f };
            srcAt[GrcSrcShelfRF] = new float[] { RgU0, RgU1, GrcJoist - 0.6f, GrcUp + 0.8f, RgN1 + 0.5f, RgN1 + 1.6f };
            srcAt[GrcSrcShelfRS] = new float[] { RgU1 + 0.3f, RgU1 + 1.4f, GrcJoist - 0.6f, GrcUp + 0.8f, RgN0, RgN1 };
            srcAt[GrcSrcLogs] = new float[] { RgU0 - 0.5f, RgU1 + 0.5f, GrcRightCeil, GrcRightCeil + 1.2f, RgN0 - 0.8f, RgN1 + 0.8f };
            srcAt[GrcSrcAwning] = new float[] { MidDoorU0 - 0.5f, MidDoorU1 + 0.5f, MidDoorTop, MidDoorTop + 0.8f, MidWF + 0.2f, MidWF + 1.5f };
            List<GrcSource> sources = new List<GrcSource>();
            List<Transform> dropped = new List<Transform>();
            foreach (MeshFilter mf in town)
            {
                bool ofPiece = false;
                foreach (Transform p in pieces)
                {
                    if (mf.transform.IsChildOf(p))
                        ofPiece = true;
                }
                if (ofPiece)
                    continue;
                Vector3 c = f.InverseTransformPoint(mf.transform.TransformPoint(mf.sharedMesh.bounds.center));
                for (int code = 0; code < srcAt.Length; code++)
                {
                    float[] b = srcAt[code];
                    if (b == null || c.x < b[0] || c.x > b[1] || c.y < b[2] || c.y > b[3] || -c.z < b[4] || -c.z > b[5])
                        continue;
                    sources.Add(new GrcSource { mf = mf, code = code });
                    if (code < GrcSrcDrop.Length && GrcSrcDrop[code])
                        dropped.Add(mf.transform);
                    break;
                }
            }

            // The painted walls, copied once and kept: the town's meshes are cut below, and a copy
            // read after that would miss what was cut.
            string told = "the three buildings' paint as copied on an earlier load";
            if (_grcSrc == null)
            {
                List<HTri> copy = new List<HTri>();
                int glass;
                Material paint;
                GrcCopy(scen, pieces, f, copy, out glass, out paint, sources, out told);
                if (copy.Count == 0 || paint == null)
                    return notYet("the town's merged meshes of the three are not readable yet");
                // The knockers come off the game's door leaves before anything is cut, to hang on
                // the new leaves.
                _grcKnockMain = GrcTake(ref copy, GP(MainDoorC - MainDoorHw, MainDoorSill + 0.5f, MainDoorN + 0.005f), GP(MainDoorC + MainDoorHw, MainDoorSpring + 0.3f, MainDoorN + 0.25f), GrcPiece + 1);
                _grcKnockSide = GrcTake(ref copy, GP(SideDoorC - SideDoorHw, SideDoorSill + 0.5f, SideDoorN + 0.005f), GP(SideDoorC + SideDoorHw, SideDoorSpring + 0.3f, SideDoorN + 0.25f), GrcPiece + 2);
                _grcSrc = copy;
                _grcPaint = paint;
                _grcSrcGlass = glass;
            }
            List<HTri> shell = new List<HTri>(_grcSrc);
            Material wallPaint = _grcPaint;
            _grcPaintNow = wallPaint;

            float took = 0f;
            Func<float, float, float, float, List<Vector2>> rect = (u0, u1, y0, y1) =>
                new List<Vector2> { new Vector2(u0, y0), new Vector2(u1, y0), new Vector2(u1, y1), new Vector2(u0, y1) };
            // The copy cleared out of every room and doorway, as the town is below.
            foreach (Vector3[] room in GrcRooms(0.004f))
                shell = GrcPrism(shell, rect(room[0].x, room[1].x, room[0].y, room[1].y), -room[1].z, -room[0].z, ref took);
            // The balcony door through the back wall: window 7 carried down to the upper floor.
            GrcHole balcony = GrcBalconyDoorHole();
            shell = GrcPrism(shell, GrcOutline(balcony), LuN0 - balcony.depth - 0.4f, LuN0 + 0.01f, ref took);
            // The middle house's front from its old doorway out past the painted arch; it is made
            // plain again below.
            shell = GrcPrism(shell, rect(-1.2f, 2.52f, GrcFloor - 0.05f, 5.8f), MidWF + 0.01f, MidWF + 1.2f, ref took);

            // The town: the three's paint and their loose parts hidden (the copy stands in their
            // place), and what is left of it cut back to the rooms' faces. The meshes cut on an
            // earlier load went with that load's scenery.
            foreach (Mesh m in _grcCut)
            {
                if (m != null)
                    Destroy(m);
            }
            _grcCut.Clear();
            int hid = HideScenery(scen, pieces, _grcCut, "buildings_A_paint");
            int gone = dropped.Count > 0 ? HideScenery(scen, dropped, _grcCut) : 0;
            string clip = GrcClipTown(scen, f, _grcCut);

            Shader sh = _farmSh != null ? _farmSh : (GameShaderOf(scen) ?? Shader.Find("Standard"));
            if (_farmSh == null)
                _farmSh = sh;
            if (_farmTimber == null)
                _farmTimber = Mat(sh, Planks(256, new Color32(96, 61, 42, 255), 1, 73, 0f));
            if (_farmBoards == null)
                _farmBoards = Mat(sh, Planks(256, new Color32(104, 66, 46, 255), 8, 71, 12f));
            Material wood = FeyWood("oak_beam.jpg") ?? _farmTimber;
            Material floorWood = FeyWood("oak_boards.jpg") ?? _farmBoards;
            Material plaster = Mat(sh, Mottled(64, new Color32(214, 200, 176, 255), 6f, 4, 7701, 0.02f));
            Material glassMat = Glass(sh);
            int layer = WorldButtonLayer();

            // The copied walls, drawn and solid.
            Mb copyM = new Mb(1f, false);
            foreach (HTri t in shell)
                copyM.TriNUV(t.a, t.b, t.c, t.na, t.nb, t.nc, t.ua, t.ub, t.uc);
            Mesh wallsMesh = copyM.Mesh("gold rock city house");
            GameObject wallsGo = new GameObject("the three buildings (the game's paint)");
            wallsGo.transform.SetParent(f, false);
            wallsGo.AddComponent<MeshFilter>().sharedMesh = wallsMesh;
            wallsGo.AddComponent<MeshRenderer>().sharedMaterial = wallPaint;
            wallsGo.AddComponent<MeshCollider>().sharedMesh = wallsMesh;

            string plain = GrcPlainFront(f, shell, wallPaint);
            string midWins = GrcMidWindowsMake(f, shell, plaster);
            string panels = GrcPanelsSmooth(f, shell, wallPaint);

            // THE ROOMS' LINING: every side from its floor to its ceiling, left open where a way
            // through, a door or a window is, the ways through revealed from one side only.
            GrcHole passL = new GrcHole { c = (PassLN0 + PassLN1) * 0.5f, hw = (PassLN1 - PassLN0) * 0.5f, y0 = GrcFloor, y1 = PassLTop, door = true, depth = MidWL - LgU1 };
            GrcHole passLEnd = new GrcHole { c = passL.c, hw = passL.hw, y0 = passL.y0, y1 = passL.y1, door = true, depth = 0f };
            GrcHole passR = new GrcHole { c = (PassRN0 + PassRN1) * 0.5f, hw = (PassRN1 - PassRN0) * 0.5f, y0 = GrcFloor, y1 = PassRTop, door = true, depth = RgU0 - MidWR };
            GrcHole passREnd = new GrcHole { c = passR.c, hw = passR.hw, y0 = passR.y0, y1 = passR.y1, door = true, depth = 0f };
            GrcHole pd1 = new GrcHole { c = (Pd1N0 + Pd1N1) * 0.5f, hw = (Pd1N1 - Pd1N0) * 0.5f, y0 = GrcUp, y1 = PdTop, door = true, depth = PatU0 - LuU1 };
            GrcHole pd2 = new GrcHole { c = (Pd2N0 + Pd2N1) * 0.5f, hw = (Pd2N1 - Pd2N0) * 0.5f, y0 = GrcUp, y1 = PdTop, door = true, depth = RuU0 - PatU1 };
            GrcHole mainDoor = new GrcHole { c = MainDoorC, hw = MainDoorHw, y0 = MainDoorSill, y1 = MainDoorSpring, arch = MainDoorArch, door = true, depth = 0f };
            GrcHole sideDoor = new GrcHole { c = SideDoorC, hw = SideDoorHw, y0 = SideDoorSill, y1 = SideDoorSpring, arch = SideDoorArch, door = true, depth = 0f };
            List<GrcHole> leftFront = new List<GrcHole>();
            List<GrcHole> leftBack = new List<GrcHole> { balcony };
            List<GrcHole> rightFront = new List<GrcHole>();
            float backFace = LgN0 - 0.7f;
            foreach (GrcWin w in GrcWindows())
            {
                (w.wall == 0 ? leftFront : w.wall == 1 ? leftBack : rightFront).Add(w.hole);
                if (w.wall == 1)
                    backFace = w.face;
            }
            Mb lining = new Mb(1.6f, false);
            GrcWall(f, lining, false, MidWL, 1f, MidWB, MidWF, GrcFloor, MidCeil, new List<GrcHole> { passL }, "middle house wall");
            GrcWall(f, lining, false, MidWR, -1f, MidWB, MidWF, GrcFloor, MidCeil, new List<GrcHole> { passR }, "middle house wall");
            GrcWall(f, lining, true, MidWB, 1f, MidWL, MidWR, GrcFloor, MidCeil, null, "middle house wall");
            GrcWall(f, lining, true, MidWF, -1f, MidWL, MidWR, GrcFloor, MidCeil, GrcMidWindows(), "middle house wall");
            GrcWall(f, lining, false, LgU0, 1f, LgN0, LgN1, GrcFloor, GrcJoist, null, "left building wall");
            GrcWall(f, lining, false, LgU1, -1f, LgN0, LgN1, GrcFloor, GrcJoist, new List<GrcHole> { passLEnd }, "left building wall");
            GrcWall(f, lining, true, LgN0, 1f, LgU0, LgU1, GrcFloor, GrcJoist, null, "left building wall");
            GrcWall(f, lining, true, LgN1, -1f, LgU0, LgU1, GrcFloor, GrcJoist, new List<GrcHole> { mainDoor }, "left building wall");
            GrcWall(f, lining, false, LuU0, 1f, LuN0, LuN1, GrcUp, GrcLeftCeil, null, "left upper room wall");
            GrcWall(f, lining, false, LuU1, -1f, LuN0, LuN1, GrcUp, GrcLeftCeil, new List<GrcHole> { pd1 }, "left upper room wall");
            GrcWall(f, lining, true, LuN0, 1f, LuU0, LuU1, GrcUp, GrcLeftCeil, leftBack, "left upper room wall");
            GrcWall(f, lining, true, LuN1, -1f, LuU0, LuU1, GrcUp, GrcLeftCeil, leftFront, "left upper room wall");
            GrcWall(f, lining, false, RgU0, 1f, RgN0, RgN1, GrcFloor, GrcJoist, new List<GrcHole> { passREnd }, "right building wall");
            GrcWall(f, lining, false, RgU1, -1f, RgN0, RgN1, GrcFloor, GrcJoist, null, "right building wall");
            GrcWall(f, lining, true, RgN0, 1f, RgU0, RgU1, GrcFloor, GrcJoist, null, "right building wall");
            GrcWall(f, lining, true, RgN1, -1f, RgU0, RgU1, GrcFloor, GrcJoist, new List<GrcHole> { sideDoor }, "right building wall");
            GrcWall(f, lining, false, RuU0, 1f, RuN0, RuN1, GrcUp, GrcRightCeil, new List<GrcHole> { pd2 }, "right upper room wall");
            GrcWall(f, lining, false, RuU1, -1f, RuN0, RuN1, GrcUp, GrcRightCeil, null, "right upper room wall");
            GrcWall(f, lining, true, RuN0, 1f, RuU0, RuU1, GrcUp, GrcRightCeil, null, "right upper room wall");
            GrcWall(f, lining, true, RuN1, -1f, RuU0, RuU1, GrcUp, GrcRightCeil, rightFront, "right upper room wall");
            // The upper rooms' ceilings; the rooms below have the upper floors' boards over them,
            // the middle house the patio's.
            lining.Face(GP(LuU0, GrcLeftCeil, LuN0), GP(LuU1, GrcLeftCeil, LuN0), GP(LuU1, GrcLeftCeil, LuN1), GP(LuU0, GrcLeftCeil, LuN1), Vector3.down, Vector3.right, Vector3.forward);
            lining.Face(GP(RuU0, GrcRightCeil, RuN0), GP(RuU1, GrcRightCeil, RuN0), GP(RuU1, GrcRightCeil, RuN1), GP(RuU0, GrcRightCeil, RuN1), Vector3.down, Vector3.right, Vector3.forward);
            BoxCol(f, "ceiling", GP(LuU0, GrcLeftCeil, LuN0), GP(LuU1, GrcLeftCeil + 0.1f, LuN1));
            BoxCol(f, "ceiling", GP(RuU0, GrcRightCeil, RuN0), GP(RuU1, GrcRightCeil + 0.1f, RuN1));
            lining.Make(f, "the rooms' plaster", plaster);

            // THE FLOORS: one open ground floor through the three, the upper floors round the
            // stair's well, the patio doors' steps and the patio over the middle house.
            Mb boards = new Mb(2.4f, true);
            Action<float, float, float, float, float, float, string> floorBox = (u0, u1, n0, n1, y0, y1, name) =>
            {
                boards.Box(GP(u0, y0, n0), GP(u1, y1, n1));
                BoxCol(f, name, GP(u0, y0, n0), GP(u1, y1, n1));
            };
            floorBox(LgU0, LgU1, LgN0, LgN1, GrcFloor - 0.12f, GrcFloor, "ground floor");
            floorBox(MidWL, MidWR, MidWB, MidWF, GrcFloor - 0.12f, GrcFloor, "ground floor");
            floorBox(RgU0, RgU1, RgN0, RgN1, GrcFloor - 0.12f, GrcFloor, "ground floor");
            floorBox(LgU1, MidWL, PassLN0, PassLN1, GrcFloor - 0.12f, GrcFloor, "ground floor");
            floorBox(MidWR, RgU0, PassRN0, PassRN1, GrcFloor - 0.12f, GrcFloor, "ground floor");
            floorBox(StU1, LuU1, LuN0, LuN1, GrcJoist, GrcUp, "upper floor");
            floorBox(LuU0, StU1, LuN0, StTopN, GrcJoist, GrcUp, "upper floor");
            floorBox(LuU0, StU1, StWellN1, LuN1, GrcJoist, GrcUp, "upper floor");
            floorBox(RuU0, RuU1, RuN0, RuN1, GrcJoist, GrcUp, "upper floor");
            floorBox(LuU1, PatU0, Pd1N0, Pd1N1, GrcJoist, GrcUp, "patio door step");
            floorBox(PatU1, RuU0, Pd2N0, Pd2N1, GrcJoist, GrcUp, "patio door step");
            floorBox(PatU0, PatU1, MidIn0, MidIn1, MidCeil, GrcDeck, "patio");

            // THE STAIR: StRisers solid steps up the left building's west wall, from StFootN on
            // the ground floor to StTopN on the upper, a hand rail up its open side and a rail
            // round the well above.
            Mb steps = new Mb(1.6f, false);
            Mb rails = new Mb(3.6f, 0.9f, false);
            float rise = (GrcUp - GrcFloor) / StRisers;
            float run = (StFootN - StTopN) / StRisers;
            for (int k = 0; k < StRisers; k++)
            {
                float nHi = StFootN - k * run;
                float top = GrcFloor + (k + 1) * rise;
                steps.Box(GP(StU0, GrcFloor, nHi - run), GP(StU1, top, nHi));
                BoxCol(f, "stair", GP(StU0, GrcFloor, nHi - run), GP(StU1, top, nHi));
            }
            rails.Timber(GP(StU1 - 0.08f, GrcFloor, StFootN - 0.08f), GP(StU1 - 0.01f, GrcFloor + rise + 0.95f, StFootN - 0.01f));
            GrcBrace(rails, GP(StU1 - 0.045f, GrcFloor + rise + 0.9f, StFootN - 0.045f), GP(StU1 - 0.045f, GrcUp + 0.9f, StTopN), Vector3.right, 0.03f, 0.035f);
            rails.Timber(GP(StU1 + 0.01f, GrcUp + 0.9f, StTopN), GP(StU1 + 0.07f, GrcUp + 0.96f, StWellN1 + 0.07f));
            rails.Timber(GP(LuU0, GrcUp + 0.9f, StWellN1 + 0.01f), GP(StU1 + 0.07f, GrcUp + 0.96f, StWellN1 + 0.07f));
            foreach (float n in new float[] { StTopN + 0.03f, (StTopN + StWellN1) * 0.5f, StWellN1 + 0.04f })
                rails.Timber(GP(StU1 + 0.01f, GrcUp, n - 0.03f), GP(StU1 + 0.07f, GrcUp + 0.9f, n + 0.03f));
            BoxCol(f, "stair well rail", GP(StU1 + 0.01f, GrcUp, StTopN), GP(StU1 + 0.07f, GrcUp + 0.96f, StWellN1 + 0.07f));
            BoxCol(f, "stair well rail", GP(LuU0, GrcUp, StWellN1 + 0.01f), GP(StU1 + 0.07f, GrcUp + 0.96f, StWellN1 + 0.07f));

            // THE BALCONY outside the balcony door: boards on two brackets from the wall, a rail
            // round its three open sides.
            Mb balconyBoards = new Mb(2.4f, true);
            float bOut = backFace - 1f;
            float bu0 = balcony.c - 0.9f;
            float bu1 = balcony.c + 0.9f;
            balconyBoards.Box(GP(bu0, GrcUp - 0.08f, bOut), GP(bu1, GrcUp, backFace + 0.02f));
            BoxCol(f, "balcony", GP(bu0, GrcUp - 0.08f, bOut), GP(bu1, GrcUp, backFace + 0.02f));
            foreach (float u in new float[] { bu0 + 0.035f, balcony.c, bu1 - 0.035f })
                rails.Timber(GP(u - 0.035f, GrcUp, bOut), GP(u + 0.035f, GrcUp + 0.95f, bOut + 0.07f));
            rails.Timber(GP(bu0, GrcUp + 0.95f, bOut), GP(bu1, GrcUp + 1f, bOut + 0.07f));
            rails.Timber(GP(bu0, GrcUp + 0.95f, bOut + 0.07f), GP(bu0 + 0.07f, GrcUp + 1f, backFace));
            rails.Timber(GP(bu1 - 0.07f, GrcUp + 0.95f, bOut + 0.07f), GP(bu1, GrcUp + 1f, backFace));
            BoxCol(f, "balcony rail", GP(bu0, GrcUp, bOut), GP(bu1, GrcUp + 1f, bOut + 0.07f));
            BoxCol(f, "balcony rail", GP(bu0, GrcUp, bOut), GP(bu0 + 0.07f, GrcUp + 1f, backFace));
            BoxCol(f, "balcony rail", GP(bu1 - 0.07f, GrcUp, bOut), GP(bu1, GrcUp + 1f, backFace));
            foreach (float u in new float[] { bu0 + 0.15f, bu1 - 0.15f })
                GrcBrace(rails, GP(u, GrcUp - 0.85f, backFace), GP(u, GrcUp - 0.09f, bOut + 0.1f), Vector3.right, 0.035f, 0.045f);
            steps.Make(f, "stair", floorWood);
            boards.Make(f, "floors", floorWood);
            balconyBoards.Make(f, "balcony", floorWood);
            rails.Make(f, "stair and balcony rails", wood);

            // THE STREET DOORS: their frames, and leaves of boards ledged and braced on the inside,
            // hung at the jambs to open into the house, the game's knockers riding on them.
            Mb frames = new Mb(3.6f, 0.9f, false);
            GrcStreetFrame(frames, mainDoor, LgN1, MainDoorN, MainDoorSill);
            GrcStreetFrame(frames, sideDoor, RgN1, SideDoorN, SideDoorSill);
            frames.Make(f, "street doors' frames", wood);
            int leaves = 0;
            int knocks = 0;
            Action<List<Vector2>, float, float, float, float, string, List<HTri>> hang = (q, hingeU, leafN, openDeg, spring, name, knock) =>
            {
                if (q == null || q.Count < 3)
                    return;
                Transform hinge = new GameObject(name + " hinge").transform;
                hinge.SetParent(f, false);
                hinge.localPosition = GP(hingeU, 0f, leafN + LeafHingeIn);
                hinge.localRotation = Quaternion.identity;
                GameObject leaf = new GameObject(name);
                leaf.transform.SetParent(hinge, false);
                leaf.layer = layer;
                float x0 = float.MaxValue;
                float x1 = float.MinValue;
                float yb = float.MaxValue;
                float yt = float.MinValue;
                foreach (Vector2 p in q)
                {
                    x0 = Mathf.Min(x0, p.x - hingeU);
                    x1 = Mathf.Max(x1, p.x - hingeU);
                    yb = Mathf.Min(yb, p.y);
                    yt = Mathf.Max(yt, p.y);
                }
                // In the hinge's space z runs into the house: the leaf's street face at its plane,
                // 4.5 cm of boards behind it, the ledges and brace on their inside.
                float z0 = LeafHingeIn;
                float z1 = LeafHingeIn + 0.045f;
                Mb lm = new Mb(3.6f, 0.9f, false);
                GrcLeafBoard(lm, q, p => new Vector3(p.x - hingeU, p.y, 0f), z0, z1);
                foreach (float ly in new float[] { yb + 0.28f, spring - 0.22f })
                    lm.Timber(new Vector3(x0 + 0.05f, ly - 0.06f, z1), new Vector3(x1 - 0.05f, ly + 0.06f, z1 + 0.022f));
                // The brace climbs from the lower ledge at the hinge to the upper at the free edge.
                float toward = x1 > -x0 ? 1f : -1f;
                float reach = toward > 0f ? x1 : -x0;
                GrcBrace(lm, new Vector3(toward * 0.1f, yb + 0.36f, z1 + 0.011f), new Vector3(toward * (reach - 0.1f), spring - 0.3f, z1 + 0.011f), Vector3.forward, 0.011f, 0.05f);
                leaf.AddComponent<MeshFilter>().sharedMesh = lm.Mesh(name);
                leaf.AddComponent<MeshRenderer>().sharedMaterial = wood;
                BoxCollider box = leaf.AddComponent<BoxCollider>();
                box.center = new Vector3((x0 + x1) * 0.5f, (yb + yt) * 0.5f, (z0 + z1) * 0.5f);
                box.size = new Vector3(x1 - x0, yt - yb, z1 - z0);
                MaleficDoor door = leaf.AddComponent<MaleficDoor>();
                door.hinge = hinge;
                door.open = Quaternion.Euler(0f, openDeg, 0f);
                door.description = "door";
                knocks += GrcKnocker(f, leaf.transform, knock, 0.002f, wallPaint);
                leaves++;
            };
            GrcHole mainLeaf = new GrcHole { c = MainDoorC, hw = MainDoorHw - 0.004f, y0 = MainDoorSill + 0.006f, y1 = MainDoorSpring, arch = GrcShrink(MainDoorArch, 0.004f) };
            List<Vector2> mainQ = GrcOutline(mainLeaf);
            List<HTri> knockL = new List<HTri>();
            List<HTri> knockR = new List<HTri>();
            if (_grcKnockMain != null)
            {
                foreach (HTri t in _grcKnockMain)
                    ((t.a.x + t.b.x + t.c.x) / 3f < MainDoorC ? knockL : knockR).Add(t);
            }
            // The double door meets 4 mm apart at its middle.
            hang(GrcClipX(mainQ, MainDoorC - 0.002f, false), MainDoorC - mainLeaf.hw, MainDoorN, -95f, MainDoorSpring, "double door (left leaf)", knockL);
            hang(GrcClipX(mainQ, MainDoorC + 0.002f, true), MainDoorC + mainLeaf.hw, MainDoorN, 95f, MainDoorSpring, "double door (right leaf)", knockR);
            GrcHole sideLeaf = new GrcHole { c = SideDoorC, hw = SideDoorHw - 0.004f, y0 = SideDoorSill + 0.006f, y1 = SideDoorSpring, arch = GrcShrink(SideDoorArch, 0.004f) };
            hang(GrcOutline(sideLeaf), SideDoorC - sideLeaf.hw, SideDoorN, -95f, SideDoorSpring, "side door", _grcKnockSide);

            // THE GLAZED DOORS: the balcony door in the back wall and the two doors onto the
            // patio, each one leaf hung in its own frame (its z looking out) with a casing on the
            // room's side. The balcony's leaf runs up to the window's springing, its arch over it.
            Action<Transform, GrcHole, float, string> glazed = (wt, hole, depth, key) =>
            {
                GrcCasementOneLeaf(wt, hole, depth, wood, glassMat, null, layer, "SailwindFarming.GrcWindow." + key);
                Mb cas = new Mb(3.6f, 0.9f, false);
                GrcBand(cas, GrcPath(hole, hole.y0 + 0.004f), 0.01f, 0.065f, -depth - 0.022f, -depth - 0.002f, Vector3.zero, Vector3.right, Vector3.up, Vector3.forward);
                AkMake(wt, "door casing", cas, wood, false);
            };
            List<Vector2> balconyArch = new List<Vector2>();
            foreach (Vector2 p in balcony.ring)
            {
                if (p.x > 0.0001f && p.y > balcony.y1 + 0.001f)
                    balconyArch.Add(p);
            }
            balconyArch.Add(new Vector2(0f, GrcTopOf(balcony)));
            Transform bw = new GameObject("balcony door").transform;
            bw.SetParent(f, false);
            bw.localPosition = GP(balcony.c, 0f, LuN0 - balcony.depth);
            bw.localRotation = Quaternion.identity;
            glazed(bw, new GrcHole { c = 0f, hw = balcony.hw, y0 = balcony.y0, y1 = balcony.y1, arch = balconyArch.ToArray() }, balcony.depth, (GrcBalconyWin + 1).ToString());
            Transform p1 = new GameObject("patio door (left)").transform;
            p1.SetParent(f, false);
            p1.localPosition = GP(PatU0, 0f, pd1.c);
            p1.localRotation = Quaternion.LookRotation(Vector3.right, Vector3.up);
            glazed(p1, new GrcHole { c = 0f, hw = pd1.hw, y0 = GrcUp, y1 = PdTop, arch = new Vector2[0] }, pd1.depth, "17");
            Transform p2 = new GameObject("patio door (right)").transform;
            p2.SetParent(f, false);
            p2.localPosition = GP(PatU1, 0f, pd2.c);
            p2.localRotation = Quaternion.LookRotation(Vector3.left, Vector3.up);
            glazed(p2, new GrcHole { c = 0f, hw = pd2.hw, y0 = GrcUp, y1 = PdTop, arch = new Vector2[0] }, pd2.depth, "18");

            // Indoors, room by room.
            Interior(f, "Gold Rock City house indoors (the middle house)", GP(MidWL, GrcFloor, MidWB), GP(MidWR, MidCeil, MidWF));
            Interior(f, "Gold Rock City house indoors (the left building)", GP(LgU0, GrcFloor, LgN0), GP(LgU1, GrcLeftCeil, LgN1));
            Interior(f, "Gold Rock City house indoors (the right building)", GP(RgU0, GrcFloor, RgN0), GP(RgU1, GrcRightCeil, RgN1));
            Interior(f, "Gold Rock City house indoors (the ways through)", GP(LgU1, GrcFloor, PassLN0), GP(MidWL, PassLTop, PassLN1));
            Interior(f, "Gold Rock City house indoors (the ways through)", GP(MidWR, GrcFloor, PassRN0), GP(RgU0, PassRTop, PassRN1));

            if (_grcFarm != null)
                _grcFarm.frame = f;
            string upstairs = GrcTop(f, house);
            return "the middle house and the buildings either side made one (" + told + "; " + _grcSrcGlass + " glass triangle(s) left to the windows; "
                + hid + " of the town's painted triangles hidden under the copy and " + gone + " of its loose parts' taken out; " + clip + "; "
                + took.ToString("F1") + " m² of the copy cut back to the rooms and the new doorways); " + plain + "; " + midWins + "; " + panels
                + "; the rooms lined and floored, one stair of " + StRisers + " risers, the two ways through, " + leaves + " street door leaves hung ("
                + knocks + " of the game's knocker triangles on them), the balcony and the two patio doors glazed; " + upstairs;
        }
    }
}
