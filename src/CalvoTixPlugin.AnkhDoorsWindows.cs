/*
 * Builds the cliff home's door and window pieces and sets their open or shut state. Door work
 * covers a lining and stone band around a door's outline, an arched timber stop, a plaster
 * threshold, and a thin click box placed in front of any rock that blocks a door. AkWindowsDone
 * drives the window path: each back-room window gets a frame transform, oak wood and glass,
 * shutters and a shadow stop, while each front window gets only shutters and a shadow stop. State
 * shared across calls sits in the plugin's fields, such as _akPlaster, _akGlassRoom,
 * _akGlassOuter, _akHillCol and _akRoot. AnkhSet later flips the doors and shutters built here.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// For each pair of neighbouring inner points this adds one lining quad running from zNear
        /// to zFar, plus two stone quads bridging inner to outer edge, one at zNear facing back and
        /// one at zFar facing forward. s.normal and s.outer must hold at least as many points as
        /// s.inner. Fewer than two inner points builds nothing.
        /// </summary>
        private static void AkDoorSurround(Transform g, AkSurround s, Material mat, float zNear, float zFar)
        {
            if (g == null || s == null || s.inner.Count < 2) { return; }
            Mb side = new Mb(1f), stone = new Mb(1f);
            Vector2 lUV = s.liningUV, sUV = s.stoneUV;
            for (int i = 0; i + 1 < s.inner.Count; i++)
            {
                Vector2 p0 = s.inner[i], p1 = s.inner[i + 1];
                // Segments shorter than 1e-4 (squared length 1e-8) are skipped, so a repeated
                // point adds no faces.
                if ((p1 - p0).sqrMagnitude < 1e-8f) { continue; }
                // Averaging the normals at both ends gives the segment one facing; opposite
                // normals would cancel to a zero vector.
                Vector2 outNormal = (s.normal[i] + s.normal[i + 1]).normalized;
                Vector3 faceOut = new Vector3(outNormal.x, outNormal.y, 0f);
                // The 0.001 inset keeps the lining's ends out of the planes of the stone faces at
                // zNear and zFar.
                side.FaceUV(V(p0.x, p0.y, zNear + 0.001f), V(p1.x, p1.y, zNear + 0.001f),
                    V(p1.x, p1.y, zFar - 0.001f), V(p0.x, p0.y, zFar - 0.001f),
                    faceOut, lUV, lUV, lUV, lUV);
                Vector2 o0 = s.outer[i], o1 = s.outer[i + 1];
                stone.FaceUV(V(p0.x, p0.y, zNear), V(o0.x, o0.y, zNear), V(o1.x, o1.y, zNear), V(p1.x, p1.y, zNear),
                    Vector3.back, sUV, sUV, sUV, sUV);
                stone.FaceUV(V(p0.x, p0.y, zFar), V(o0.x, o0.y, zFar), V(o1.x, o1.y, zFar), V(p1.x, p1.y, zFar),
                    Vector3.forward, sUV, sUV, sUV, sUV);
            }
            AkMake(g, "door lining (inside the stones)", side, mat, true);
            AkMake(g, "stone band behind the joints", stone, mat, true);
        }
        /// <summary>
        /// The profile is two jambs from y = 0 up to spring, joined by a half-ellipse of half-width
        /// w and height rise. That makes 17 points, which are then extruded between z0 and z1 as a
        /// band.
        /// </summary>
        private void AkDoorStop(Transform g, string name, float w, float spring, float rise, float z0, float z1,
            float over, float sleeve, Material wood)
        {
            if (g == null) { return; }
            List<Vector2> profile = new List<Vector2> { new Vector2(-w, 0f), new Vector2(-w, spring) };
            for (int i = 1; i < 14; i++)
            {
                // The angle runs from 13π/14 down to π/14, so the points go left to right. For
                // example, i = 7 gives a = π/2 and the apex at (0, spring + rise). The ends at π
                // and 0 are the jamb tops added on either side of the loop.
                float a = Mathf.PI * (1f - i / 14f);
                profile.Add(new Vector2(w * Mathf.Cos(a), spring + rise * Mathf.Sin(a)));
            }
            profile.Add(new Vector2(w, spring));
            profile.Add(new Vector2(w, 0f));
            Vector2[] nrm = new Vector2[profile.Count];
            for (int i = 0; i < profile.Count; i++)
            {
                // The tangent is a central difference, with indices clamped so the first and last
                // points use a one-sided difference.
                Vector2 tangent = (profile[Mathf.Min(profile.Count - 1, i + 1)]
                                 - profile[Mathf.Max(0, i - 1)]).normalized;
                Vector2 outward = new Vector2(-tangent.y, tangent.x);
                // Each normal is flipped to point away from (0, 0.6·spring), so all normals face
                // outward from the opening.
                if (Vector2.Dot(outward, profile[i] - new Vector2(0f, spring * 0.6f)) < 0f) { outward = -outward; }
                nrm[i] = outward;
            }
            Mb b = new Mb(1f);
            float len = 0f;
            // The first argument is arc length, one texture repeat per 1.2 m. The second spans the
            // band at 0.25 per unit.
            System.Func<float, float, Vector2> uv = (s, k) => new Vector2(s / 1.2f, k * 0.25f);
            for (int i = 0; i + 1 < profile.Count; i++)
            {
                Vector2 a = profile[i], c = profile[i + 1];
                float seg = (c - a).magnitude;
                // The band reaches 0.03 inward and `over` outward from the profile line, so its
                // face width is 0.03 + over.
                Vector2 innerA = a - nrm[i] * 0.03f, innerC = c - nrm[i + 1] * 0.03f;
                Vector2 outerA = a + nrm[i] * over, outerC = c + nrm[i + 1] * over;
                Vector3 edgeNormal = new Vector3((nrm[i].x + nrm[i + 1].x) * 0.5f,
                    (nrm[i].y + nrm[i + 1].y) * 0.5f, 0f).normalized;
                // Three quads per segment: the front at z0, the back at z1, and the inner soffit
                // facing into the opening through -edgeNormal.
                b.FaceUV(V(innerA.x, innerA.y, z0), V(innerC.x, innerC.y, z0), V(outerC.x, outerC.y, z0),
                    V(outerA.x, outerA.y, z0), Vector3.back,
                    uv(len, 0f), uv(len + seg, 0f), uv(len + seg, 1f), uv(len, 1f));
                b.FaceUV(V(innerA.x, innerA.y, z1), V(innerC.x, innerC.y, z1), V(outerC.x, outerC.y, z1),
                    V(outerA.x, outerA.y, z1), Vector3.forward,
                    uv(len, 0f), uv(len + seg, 0f), uv(len + seg, 1f), uv(len, 1f));
                b.FaceUV(V(innerA.x, innerA.y, z0), V(innerC.x, innerC.y, z0), V(innerC.x, innerC.y, z1), V(innerA.x, innerA.y, z1),
                    -edgeNormal, uv(len, 0f), uv(len + seg, 0f), uv(len + seg, 0.2f), uv(len, 0.2f));
                // A positive sleeve adds faces on the profile line and the outer line, running
                // from z1 to z1 + sleeve.
                if (sleeve > 0f)
                {
                    b.FaceUV(V(a.x, a.y, z1), V(c.x, c.y, z1), V(c.x, c.y, z1 + sleeve), V(a.x, a.y, z1 + sleeve),
                        -edgeNormal, uv(len, 0f), uv(len + seg, 0f), uv(len + seg, 0.5f), uv(len, 0.5f));
                    b.FaceUV(V(outerA.x, outerA.y, z1), V(outerC.x, outerC.y, z1), V(outerC.x, outerC.y, z1 + sleeve),
                        V(outerA.x, outerA.y, z1 + sleeve), edgeNormal,
                        uv(len, 0f), uv(len + seg, 0f), uv(len + seg, 0.5f), uv(len, 0.5f));
                }
                // Arc length builds up over the segments, so the texture runs on without a seam
                // around the arch.
                len += seg;
            }
            // This foot piece spans the full outer width, from -w - over to w + over, between y
            // -0.010 and 0.025.
            b.Timber(V(-w - over, -0.010f, z0), V(w + over, 0.025f, z1));
            AkMake(g, name, b, wood, false);
        }
        /// <summary>
        /// Only renderers whose mode is exactly On are switched to TwoSided, and inactive children
        /// are included. Renderers set to Off or ShadowsOnly stay as they are, and the returned
        /// text counts only the switched ones.
        /// </summary>
        private static string AkShadowsBothSides(Transform root)
        {
            int n = 0;
            if (root == null) { return "no shadows set"; }
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr != null && mr.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.On)
                {
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
                    n++;
                }
            }
            return n + " pieces cast shadow from both sides (no sun through the walls)";
        }
        /// <summary>
        /// Adds one upward-facing quad at the fixed height 20.809 over x0..x1 and z0..z1. Nothing
        /// is built when the plaster material is missing.
        /// </summary>
        private void AkThreshold(Transform parent, string name, float x0, float x1, float z0, float z1)
        {
            if (parent == null || _akPlaster == null) { return; }
            float y = 20.809f;
            // the floor's own UV plan, so the plank tint carries on in plaster
            Mb b = new Mb(1f);
            // z goes into the first UV coordinate and x into the second, both shifted by 40.
            System.Func<float, float, Vector2> uv = (x, z) => AkUV(AkFloorP, z + 40f, x + 40f);
            b.FaceUV(V(x0, y, z0), V(x1, y, z0), V(x1, y, z1), V(x0, y, z1), Vector3.up,
                uv(x0, z0), uv(x1, z0), uv(x1, z1), uv(x0, z1));
            AkMake(parent, name, b, _akPlaster, true);
        }
        /// <summary>
        /// The hierarchy must be leaf under hinge under door group. A 3×3 grid of rays is cast from
        /// 3 m in front of the group, along its forward axis, against the hill collider alone. Hits
        /// lying in front of the door plane place a 0.02-thick box there, wired to the door, hinge,
        /// estate and sale sign.
        /// </summary>
        private string AkClickProxy(Transform leaf, MaleficEstate estate, float halfW, float leafH,
            Vector3 scale, string what)
        {
            if (_akHillCol == null || leaf == null) { return what + ": no hill collider"; }
            Transform hinge = leaf.parent;
            Transform grp = hinge != null ? hinge.parent : null;
            if (grp == null) { return what + ": no door group"; }
            // The half-width and height are scaled by the leaf's scale. With halfW 0.5 and scale
            // 1, the side rays sit at x = ±0.35.
            float hw = halfW * scale.x, h = leafH * scale.y;
            float nz = 0f; int n = 0;
            foreach (float fx in new[] { -0.7f, 0f, 0.7f })
                foreach (float fyr in new[] { 0.25f, 0.5f, 0.75f })
                {
                    Vector3 o = grp.TransformPoint(new Vector3(fx * hw, fyr * h, -3f));
                    Vector3 d = grp.TransformDirection(Vector3.forward);
                    // The distance of 3.2 is in world units, so the search only reaches a little
                    // past the door plane.
                    if (_akHillCol.Raycast(new Ray(o, d), out RaycastHit hit, 3.2f))
                    {
                        float z = grp.InverseTransformPoint(hit.point).z;
                        // nz starts at 0, and Min keeps the hit furthest in front. For hits at
                        // -0.4 and -0.2, nz = -0.4 and the box centre sits at z = -0.43.
                        if (z < -0.005f) { nz = Mathf.Min(nz, z); n++; }
                    }
                }
            if (n == 0) { return what + ": the rock does not stand before it"; }
            GameObject go = new GameObject(what + " - click box before the rock");
            go.transform.SetParent(grp, false);
            go.layer = WorldButtonLayer();
            go.AddComponent<MeshRenderer>();
            BoxCollider col = go.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, h * 0.5f, nz - 0.03f);
            // The box is 0.1 wider and 0.05 taller than the scaled leaf.
            col.size = new Vector3(2f * hw + 0.1f, h + 0.05f, 0.02f);
            AkProxyButton pb = go.AddComponent<AkProxyButton>();
            pb.door = leaf.GetComponent<MaleficDoor>();
            pb.hinge = hinge;
            pb.estate = estate;
            pb.col = col;
            pb.sign = estate != null && estate.sign != null ? estate.sign.GetComponentInChildren<MaleficSaleSign>(true) : null;
            pb.description = pb.door != null ? pb.door.description : "door";
            // The reported gap is -nz + 0.03, for example 0.43 for nz = -0.4.
            return what + ": a click box " + (-nz + 0.03f).ToString("F2") + " m before it (the rock met "
                + n + " of 9 rays)";
        }
        /// <summary>
        /// Creates an empty transform at the given local pose. The window builders then place every
        /// piece in its local space.
        /// </summary>
        private static Transform AkWindowFrame(Transform parent, string name, Vector3 at, Quaternion turn)
        {
            GameObject go = new GameObject(name);
            Transform t = go.transform;
            t.SetParent(parent, false);
            t.localPosition = at;
            t.localRotation = turn;
            return t;
        }
        /// <summary>
        /// Jambs, head and sill are 0.055 wide and 0.08 deep, centred on zw, which is half the wall
        /// depth. Architrave strips 0.07 wide stand 0.02 proud of each wall face. Then come an
        /// inner and an outer sill, followed by two glass quads set 0.012 either side of zw within
        /// the inner opening.
        /// </summary>
        private void AkWindowWood(Transform wt, float hw, float y0, float y1, float depth, Vector4 pane, Material wood)
        {
            float zw = -depth * 0.5f;
            Mb tm = new Mb(3.6f, 0.9f);
            tm.Timber(V(-hw, y0, zw - 0.04f), V(-hw + 0.055f, y1, zw + 0.04f));
            tm.Timber(V(hw - 0.055f, y0, zw - 0.04f), V(hw, y1, zw + 0.04f));
            tm.Timber(V(-hw + 0.055f, y1 - 0.055f, zw - 0.04f), V(hw - 0.055f, y1, zw + 0.04f));
            tm.Timber(V(-hw + 0.055f, y0, zw - 0.04f), V(hw - 0.055f, y0 + 0.055f, zw + 0.04f));
            foreach (float s in new[] { 1f, -1f })   // the architrave: an edge out each way
            {
                float pz0 = s > 0f ? 0f : -depth - 0.02f, pz1 = s > 0f ? 0.02f : -depth;
                tm.Timber(V(-hw - 0.07f, y0 - 0.02f, pz0), V(-hw, y1 + 0.07f, pz1));
                tm.Timber(V(hw, y0 - 0.02f, pz0), V(hw + 0.07f, y1 + 0.07f, pz1));
                tm.Timber(V(-hw, y1, pz0), V(hw, y1 + 0.07f, pz1));
            }
            tm.Timber(V(-hw - 0.05f, y0, -0.10f), V(hw + 0.05f, y0 + 0.025f, 0.05f));
            tm.Timber(V(-hw - 0.08f, y0 - 0.05f, -depth - 0.06f), V(hw + 0.08f, y0, -depth + 0.02f));
            AkMake(wt, "window wood", tm, wood, false);
            float c = -hw + 0.055f, d = hw - 0.055f, e = y0 + 0.055f, f = y1 - 0.055f;
            // The glass falls back from the outer glass to the room glass, and then to AkGlass()
            // when neither exists.
            Material outside = _akGlassOuter ?? _akGlassRoom ?? AkGlass();
            Material inside = _akGlassRoom ?? AkGlass();
            bool seeThrough = _akGlassRoom != null;
            // When the room glass exists, pane gives that texture's UV window as (x0, x1, y0, y1).
            // Otherwise each quad maps the whole 0–1 square.
            Vector2 a0UV = seeThrough ? new Vector2(pane.x, pane.z) : Vector2.zero;
            Vector2 a1UV = seeThrough ? new Vector2(pane.y, pane.z) : Vector2.right;
            Vector2 a2UV = seeThrough ? new Vector2(pane.y, pane.w) : Vector2.one;
            Vector2 a3UV = seeThrough ? new Vector2(pane.x, pane.w) : Vector2.up;
            Mb ga = new Mb(1f);
            ga.FaceUV(V(c, e, zw + 0.012f), V(d, e, zw + 0.012f), V(d, f, zw + 0.012f), V(c, f, zw + 0.012f),
                Vector3.forward, a0UV, a1UV, a2UV, a3UV);
            Mb go = new Mb(1f);
            // The outer quad's UVs are swapped left to right, so the image is not mirrored when
            // seen from the other side.
            go.FaceUV(V(c, e, zw - 0.012f), V(d, e, zw - 0.012f), V(d, f, zw - 0.012f), V(c, f, zw - 0.012f),
                Vector3.back, a1UV, a0UV, a3UV, a2UV);
            AkMake(wt, "window glass (room side)", ga, outside, true);
            AkMake(wt, "window glass (outside)", go, inside, true);
        }
        /// <summary>
        /// Adds a plaster slab reaching 0.04 past the opening on each side, between z -0.02 and
        /// -0.004. Its renderer only casts shadows and receives none, so it is unseen but still
        /// blocks light. No object is made if the slab yields no faces.
        /// </summary>
        private void AkShadowStop(Transform wt, float hw, float y0, float y1)
        {
            Mb m = new Mb(1f);
            m.Timber(V(-hw - 0.04f, y0 - 0.04f, -0.02f), V(hw + 0.04f, y1 + 0.04f, -0.004f));
            if (m.Count == 0) { return; }
            GameObject go = new GameObject("window shadow stop");
            go.transform.SetParent(wt, false);
            go.AddComponent<MeshFilter>().sharedMesh = m.Mesh("window shadow stop");
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _akPlaster;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            mr.receiveShadows = false;
        }
        /// <summary>
        /// Each leaf is b = hw + margin wide and hinged at x = ±(hw + margin). Leaves are built
        /// shut in leaf space, then the hinge is turned to the open pose. An arched head (head.rise
        /// &gt; 0) shapes the board tops and uses a mesh collider instead of a box.
        /// </summary>
        private void AkShutters(Transform wt, float hw, float y0, float y1, float margin, float hingeZ,
            Material wood, AkHole head = default(AkHole))
        {
            float y1U = y1, bY0 = y0 - 0.04f, bY1 = y1U + 0.04f;
            float b = hw + margin;
            Func<float, float> headTop = null;   // true head height by local x; null = flat top
            if (head.rise > 0f && hw > 0.01f)
            {
                // The arch is sampled at 97 points across -hw..hw. The table is read through
                // AkHolePolyY, with y1U + 0.6 as its third argument.
                Vector2[] arch = new Vector2[97];
                for (int i = 0; i <= 96; i++)
                {
                    float xL = Mathf.Lerp(-hw, hw, i / 96f);
                    arch[i] = new Vector2(xL, y1U + head.rise * AkHeadF(head, xL / hw));
                }
                headTop = xL => AkHolePolyY(arch, xL, y1U + 0.6f);
            }
            // Any exception from the physics query is swallowed, and hingeZ keeps the value it was
            // given.
            try
            {
                // Syncing first makes the raycast see colliders at their current transforms,
                // including pieces just placed.
                Physics.SyncTransforms();
                const float think = 0.01f;
                float hingeZ2 = hingeZ - think;
                foreach (float s in new[] { -1f, 1f })
                {
                    // Each ray is aimed at the middle of where that leaf rests when open. Any wall
                    // face found between the hinge and 0.25 m moves the hinge out, to 0.015 in
                    // front of the furthest hit, so the open leaf clears the wall.
                    if (Physics.Raycast(wt.TransformPoint(new Vector3(s * (hw + margin + b * 0.5f),
                            (bY0 + bY1) * 0.5f, 0.6f)), -wt.forward, out RaycastHit rh, 0.8f,
                            ~0, QueryTriggerInteraction.Ignore))
                    {
                        float zz = wt.InverseTransformPoint(rh.point).z;
                        if (zz > hingeZ2 && zz < 0.25f) { hingeZ2 = zz; }
                    }
                }
                // hingeZ2 can only increase. With hingeZ 0.03 it starts at 0.02; a hit at 0.10
                // gives hingeZ = 0.115, while a hit at 0.01 is ignored.
                if (hingeZ2 > hingeZ - think) { hingeZ = hingeZ2 + 0.015f; }
            }
            catch (Exception) { }
            List<AkShutter> shutters = new List<AkShutter>();
            foreach (float s in new[] { -1f, 1f })   // -1: the left leaf, from its jamb
            {
                Transform hinge = new GameObject(s < 0f ? "shutter hinge (left)" : "shutter hinge (right)").transform;
                hinge.SetParent(wt, false);
                hinge.localPosition = new Vector3(s * (hw + margin), 0f, hingeZ);
                Transform leaf = new GameObject("shutter").transform;
                leaf.SetParent(hinge, false);
                Mb sb = new Mb(3.6f, 0.9f);
                // With hw 0.275 and margin 0.08, b = 0.355, and 0.355 / 0.11 rounds to 3 boards.
                // The count is never below 2.
                int n = Mathf.Max(2, Mathf.RoundToInt(b / 0.11f));   // 110mm boards
                float hingeS = s * (hw + margin);
                Func<float, float> hTop = headTop != null
                    ? (Func<float, float>)(xL => HoleHeadY(headTop, hingeS - xL, out _))
                    : (_ => bY1);
                for (int i = 0; i < n; i++)
                {
                    // Boards run from the hinge toward the opening, in the -s direction, with
                    // 0.002 trimmed from each edge. For s = 1, b = 0.355 and n = 3, the first
                    // board spans -0.002 to about -0.116.
                    float xs = -s * (i * b / n + 0.002f), xe = -s * ((i + 1) * b / n - 0.002f);
                    if (headTop == null)
                        sb.Timber(V(Mathf.Min(xs, xe), bY0, 0f), V(Mathf.Max(xs, xe), bY1, 0.028f));
                    else
                        AkShapedBoard(sb, Mathf.Min(xs, xe), Mathf.Max(xs, xe), bY0, hTop, 0f, 0.028f, 8);
                }
                // the strap hinges: two iron flats across the boards
                foreach (float fy in new[] { bY0 + 0.16f, bY1 - 0.16f })
                {
                    // The straps start 0.16 in from the top and bottom, span from 0.02 to b -
                    // 0.02, and stand on the boards from z 0.028 to 0.043.
                    float xa = -s * 0.020f, xb = -s * (b - 0.020f);
                    sb.Timber(V(Mathf.Min(xa, xb), fy - 0.035f, 0.028f), V(Mathf.Max(xa, xb), fy + 0.035f, 0.043f));
                }
                // A third strap sits at 30% of the rise. It starts at the first of 41 sampled x
                // positions where the head top is at least 0.085 above the strap's centre. It is
                // added only if more than 0.06 of length remains.
                if (headTop != null)
                {
                    float latchY = y1U + head.rise * 0.3f;
                    float at = float.NaN;
                    for (int i = 0; i <= 40; i++)
                    {
                        float x = (b - 0.020f) * i / 40f;
                        float top = hTop(-s * x);
                        if (top - 0.05f >= latchY + 0.035f) { at = x; break; }
                    }
                    if (!float.IsNaN(at) && (b - 0.020f) - at > 0.06f)
                    {
                        float xa = -s * at, xb = -s * (b - 0.020f);
                        sb.Timber(V(Mathf.Min(xa, xb), latchY - 0.035f, 0.028f), V(Mathf.Max(xa, xb), latchY + 0.035f, 0.043f));
                    }
                }
                // A leaf with no faces is skipped, but its empty hinge and leaf objects stay in
                // the scene.
                if (sb.Count == 0) { continue; }
                leaf.gameObject.AddComponent<MeshFilter>().sharedMesh = sb.Mesh("shutter boards");
                leaf.gameObject.layer = WorldButtonLayer();
                if (headTop == null)
                {
                    BoxCollider bc = leaf.gameObject.AddComponent<BoxCollider>();
                    // The box covers the whole leaf: b wide, from bY0 to bY1, and 0.043 deep to
                    // include the straps.
                    bc.center = new Vector3(-s * b * 0.5f, (bY0 + bY1) * 0.5f, 0.0215f);
                    bc.size = new Vector3(b, bY1 - bY0, 0.043f);
                }
                else
                {
                    Mb kb = new Mb(1f);
                    // The collider shape is a 16-step shaped board over the whole leaf width and
                    // 0.043 deep, made convex.
                    AkShapedBoard(kb, Mathf.Min(0f, -s * b), Mathf.Max(0f, -s * b), bY0, hTop, 0f, 0.043f, 16);
                    MeshCollider mc = leaf.gameObject.AddComponent<MeshCollider>();
                    mc.sharedMesh = kb.Mesh("shutter click part");
                    mc.convex = true;
                }
                leaf.gameObject.AddComponent<MeshRenderer>().sharedMaterial = wood;
                AkShutter aks = leaf.gameObject.AddComponent<AkShutter>();
                aks.hinge = hinge;
                aks.shut = Quaternion.identity;
                // The open pose is a ±170° turn about y, with the sign set by the side. Leaves
                // start open because the hinge is set to `open` right away.
                aks.open = Quaternion.Euler(0f, s < 0f ? -170f : 170f, 0f);
                aks.description = "shutters";
                hinge.localRotation = aks.open;
                shutters.Add(aks);
            }
            // Every leaf gets the same array of both leaves, itself included.
            foreach (AkShutter aks in shutters) { aks.mates = shutters.ToArray(); }
        }
        /// <summary>
        /// Builds a prism that rises from y0 to top(x), split into `steps` columns. Each column
        /// gets front and back faces, a sloped top and a bottom, and both ends are capped. Parts
        /// thinner than 0.001 in x or z, or steps below 1, add nothing.
        /// </summary>
        private static void AkShapedBoard(Mb m, float x0, float x1, float y0, Func<float, float> top,
            float z0, float z1, int steps)
        {
            if (x1 - x0 < 0.001f || z1 - z0 < 0.001f || steps < 1) { return; }
            Vector3 outN = Vector3.up;
            for (int i = 0; i < steps; i++)
            {
                float xa = Mathf.Lerp(x0, x1, i / (float)steps), xbq = Mathf.Lerp(x0, x1, (i + 1) / (float)steps);
                float ya = top(xa), yb = top(xbq);
                foreach (float zz in new[] { z0, z1 })
                {
                    Vector3 nn = zz == z0 ? Vector3.back : Vector3.forward;
                    m.Face(V(xa, y0, zz), V(xbq, y0, zz), V(xbq, yb, zz), V(xa, ya, zz), nn, outN, Vector3.Cross(nn, outN));
                }
                // (-dy, dx) is perpendicular to the top edge, so a flat top gives straight up.
                Vector3 seg = new Vector3(-(yb - ya), xbq - xa, 0f).normalized;   // the perpendicular
                m.Face(V(xa, ya, z0), V(xbq, yb, z0), V(xbq, yb, z1), V(xa, ya, z1),
                    seg, Vector3.right, Vector3.Cross(seg, Vector3.right));
                m.Face(V(xa, y0, z0), V(xbq, y0, z0), V(xbq, y0, z1), V(xa, y0, z1), Vector3.down, Vector3.right, Vector3.Cross(Vector3.down, Vector3.right));
            }
            float tl = top(x0), tr = top(x1);
            m.Face(V(x0, y0, z0), V(x0, y0, z1), V(x0, tl, z1), V(x0, tl, z0), Vector3.left, outN, Vector3.Cross(Vector3.left, outN));
            m.Face(V(x1, y0, z0), V(x1, y0, z1), V(x1, tr, z1), V(x1, tr, z0), Vector3.right, outN, Vector3.Cross(Vector3.right, outN));
        }
        /// <summary>
        /// Writes the private _open field of every MaleficDoor under the root, including inactive
        /// ones, by reflection. It also sets isOpen on every AkShutter. If the field lookup fails,
        /// no door changes and the door count stays 0.
        /// </summary>
        internal string AnkhSet(bool doorsOpen, bool shuttersOpen)
        {
            if (_akRoot == null) { return "cliff home not built"; }
            System.Reflection.FieldInfo open = typeof(MaleficDoor).GetField("_open",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            int d = 0, s = 0;
            foreach (MaleficDoor m in _akRoot.GetComponentsInChildren<MaleficDoor>(true))
            {
                if (open != null) { open.SetValue(m, doorsOpen); d++; }
            }
            foreach (AkShutter a in _akRoot.GetComponentsInChildren<AkShutter>(true))
            {
                a.isOpen = shuttersOpen; s++;
            }
            return "cliff home: " + d + " door(s) " + (doorsOpen ? "opened" : "shut")
                + ", " + s + " shutter leaves " + (shuttersOpen ? "open" : "shut");
        }
        /// <summary>
        /// Back windows are placed at each AkWindows x, at z = 5, turned 180°, with half-width
        /// 0.275. They alternate between AkPaneA and AkPaneB as n goes odd and even. Front windows
        /// come from AkFrontWins segments and get shutters and a shadow stop, but no wood or glass.
        /// </summary>
        private string AkWindowsDone(Transform r)
        {
            Material oak = FeyWood("oak_beam.jpg") ?? _farmTimber;
            int n = 0;
            foreach (float x in AkWindows)
            {
                Transform wt = AkWindowFrame(r, "back room window " + (++n), V(x, 0f, 5f),
                    Quaternion.Euler(0f, 180f, 0f));
                AkWindowWood(wt, 0.275f, AkWinSill, AkWinHead, 0.3f,
                    n % 2 == 1 ? AkPaneA : AkPaneB, oak);
                AkShutters(wt, 0.275f, AkWinSill, AkWinHead, 0.08f, 0.03f, oak);
                AkShadowStop(wt, 0.275f, AkWinSill, AkWinHead);
            }
            foreach (float[] wpiece in AkFrontWins)
            {
                // Each entry reads as (x0, x1, z0, z1) of the opening along the wall.
                Vector3 a = V(wpiece[0], 0f, wpiece[2]), b = V(wpiece[1], 0f, wpiece[3]);
                Vector3 mid = (a + b) * 0.5f, dir = (b - a).normalized;
                // This is the segment's perpendicular in the xz plane, flipped so its z is not
                // negative. For a segment from (0, 0) to (2, 0), dir = (1, 0, 0) and outN = (0, 0,
                // 1).
                Vector3 outN = new Vector3(-dir.z, 0f, dir.x);
                if (outN.z < 0f) { outN = -outN; }
                // n already counts the back windows, so the first front window is numbered 1.
                Transform wt = AkWindowFrame(_akS, "front window " + (n - AkWindows.Length + 1), mid,
                    Quaternion.LookRotation(outN, Vector3.up));
                AkShutters(wt, (b - a).magnitude * 0.5f, AkFrontWinSill, AkFrontWinHead, 0.03f, 0.03f, oak);
                AkShadowStop(wt, (b - a).magnitude * 0.5f, AkFrontWinSill, AkFrontWinHead);
                n++;
            }
            // The glass wording needs both glass materials, although see-through panes only need
            // the room glass.
            return n + " windows with shutters and shadow stops (the back room's 4 framed in oak, in the Tavern's "
                + (_akGlassRoom != null && _akGlassOuter != null
                    ? "own glass, see-through from the room" : "glass not found - plain glass") + ")";
        }
    }
}
