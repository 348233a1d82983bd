using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // ---------------- Chronos: the Fort's house and garden carried over ----------------

        /// <summary>
        /// A point of the Fort's survey in the Chronos frame: turned ChPhi degrees about the Fort's
        /// (ChFoX, ChFoZ) and set down at (ChToX, ChToZ). It reads only constants, so the static
        /// constructor may use it.
        /// </summary>
        private static Vector2 ChMap(float x, float z)
        {
            float a = ChPhi * Mathf.Deg2Rad;
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            float dx = x - ChFoX, dz = z - ChFoZ;
            // The same turn as Quaternion.Euler(0, ChPhi, 0), so ChTurn turns the houses with it.
            return new Vector2(ChToX + c * dx + s * dz, ChToZ - s * dx + c * dz);
        }

        // A Fort house's rotation in the Chronos frame: the same ChPhi turn about up as ChMap.
        private static Quaternion ChTurn(Quaternion q)
        {
            return Quaternion.Euler(0f, ChPhi, 0f) * q;
        }

        /// <summary>
        /// A point of the yard's garden (u across the beds, v along them) in the Chronos frame. The
        /// garden is the Fort's, laid from its corner at 40.39, 40.68 and turned 7.4 degrees as
        /// GardenAt has it; the numbers are written here because the static constructor calls this
        /// for the plots before GardenAt is set. 7.4 and ChPhi give the garden's -25.1 degrees.
        /// </summary>
        private static Vector2 ChGd(float u, float v)
        {
            float a = 7.4f * Mathf.Deg2Rad;
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            return ChMap(40.39f + c * u + s * v, 40.68f - s * u + c * v);
        }

        // A garden bed's west edge, or its east one, across the beds. The beds are the Fort's: 2.8
        // wide with 0.8 between them, the first from u 1, so bed 2 runs from 8.2 to 11.
        private static float ChBedU(int bed, bool east)
        {
            return 1f + bed * 3.6f + (east ? 2.8f : 0f);
        }

        /// <summary>
        /// A house garden plot's outline in the frame, as four x, z pairs: its bed's two halves
        /// together, from the near end at ChBedV0 to the far end at ChBedNV1. The static
        /// constructor calls it, so it reads only constants.
        /// </summary>
        private static float[] ChBedPoly(int bed)
        {
            float u0 = ChBedU(bed, false), u1 = ChBedU(bed, true);
            Vector2[] c = { ChGd(u0, ChBedV0), ChGd(u1, ChBedV0), ChGd(u1, ChBedNV1), ChGd(u0, ChBedNV1) };
            return new float[] { c[0].x, c[0].y, c[1].x, c[1].y, c[2].x, c[2].y, c[3].x, c[3].y };
        }

        /// <summary>
        /// A point of the first house (x across, y along, z up from its floor) in the Chronos frame,
        /// its floor at height hy: the Fort house's own place and turn carried over.
        /// </summary>
        private static Vector3 ChShell(float x, float y, float z, float hy)
        {
            Vector2 at = ChMap(ChFHouseP.x, ChFHouseP.z);
            return new Vector3(at.x, hy, at.y) + ChTurn(ChFHouseQ) * new Vector3(x, y, z);
        }

        /// <summary>
        /// The first house's floor corners in the frame (the Fort house's HouseFloor carried over),
        /// every side moved out by grow; a negative grow draws them in.
        /// </summary>
        private static Vector2[] ChHouseCorners(float grow)
        {
            int n = HouseFloor.Length;
            Vector2[] at = new Vector2[n];
            for (int i = 0; i < n; i++)
                at[i] = ChMap(HouseFloor[i].x, HouseFloor[i].y);
            Vector2[] res = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                // Each corner goes on along the side that reaches it and back from the side that
                // leaves it; with the floor's square corners that moves both sides out by grow.
                Vector2 come = (at[i] - at[(i + n - 1) % n]).normalized;
                Vector2 go = (at[(i + 1) % n] - at[i]).normalized;
                res[i] = at[i] + (come - go) * grow;
            }
            return res;
        }

        /// <summary>
        /// The second house's floor corners in the frame: ChNx either side of its middle and ChNy0
        /// to ChNy1 along it, as its floor's collider, every side moved out by grow. The Fort
        /// neighbour's place and turn are carried over as for the first house.
        /// </summary>
        private static Vector2[] ChNeighCorners(float grow)
        {
            float[] xs = { -ChNx - grow, ChNx + grow, ChNx + grow, -ChNx - grow };
            float[] ys = { ChNy0 - grow, ChNy0 - grow, ChNy1 + grow, ChNy1 + grow };
            Vector2[] res = new Vector2[4];
            for (int i = 0; i < 4; i++)
            {
                // Its z is up, so its x and y lie flat on the Fort's ground.
                Vector3 f = ChFNeighP + ChFNeighQ * new Vector3(xs[i], ys[i], 0f);
                res[i] = ChMap(f.x, f.z);
            }
            return res;
        }

        /// <summary>
        /// The outer faces of the second house's walls in the frame, as its wall colliders stand:
        /// 3.68 either side of its middle, from -1.04 to 13.02 along it, every side moved out by
        /// grow. A small negative grow reaches just into the walls.
        /// </summary>
        private static Vector2[] ChNeighWalls(float grow)
        {
            float[] xs = { -3.68f - grow, 3.68f + grow, 3.68f + grow, -3.68f - grow };
            float[] ys = { -1.04f - grow, -1.04f - grow, 13.02f + grow, 13.02f + grow };
            Vector2[] res = new Vector2[4];
            for (int i = 0; i < 4; i++)
            {
                Vector3 f = ChFNeighP + ChFNeighQ * new Vector3(xs[i], ys[i], 0f);
                res[i] = ChMap(f.x, f.z);
            }
            return res;
        }

        /// <summary>
        /// The walled yard in the frame: along its south, east and back walls to the second house's
        /// gable at ChGableU, then across to the west wall's end against that house.
        /// </summary>
        private static Vector2[] ChYardOutline()
        {
            return new Vector2[]
            {
                ChGd(ChYardU0, -0.12f), ChGd(0f, 0f), ChGd(ChYardU1, 0f), ChGd(ChYardU1, ChYardV1),
                ChGd(ChGableU, ChYardV1), ChGd(ChYardU0, 13.4f)
            };
        }

        // The house's save volume: one outline round both houses' floors. The volume is a convex
        // trigger, so the two are taken together in their hull.
        private static Vector2[] ChHouseVolume()
        {
            List<Vector2> pts = new List<Vector2>(ChHouseCorners(0f));
            pts.AddRange(ChNeighCorners(0f));
            return AkHull(pts);
        }

        // The second house's roof underside over x, half the width between its eaves: ChWallTop at
        // the eaves, rising straight to ChRidgeIn on the ridge (z up from its floor).
        private static float ChRoofIn(float x, float half)
        {
            return Mathf.Lerp(ChRidgeIn, ChWallTop, Mathf.Abs(x) / half);
        }

        /// <summary>
        /// A region from its planes (n·p + w, zero on the face and positive outside), with the box
        /// round it taken from its corners: the points where three planes meet inside all the
        /// others. The planes must close the region on every side.
        /// </summary>
        private static SnReg ChReg(Vector4[] planes)
        {
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 hi = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            bool any = false;
            int n = planes.Length;
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    for (int k = j + 1; k < n; k++)
                    {
                        Vector3 a = new Vector3(planes[i].x, planes[i].y, planes[i].z);
                        Vector3 b = new Vector3(planes[j].x, planes[j].y, planes[j].z);
                        Vector3 c = new Vector3(planes[k].x, planes[k].y, planes[k].z);
                        Vector3 bc = Vector3.Cross(b, c), ca = Vector3.Cross(c, a), ab = Vector3.Cross(a, b);
                        float det = Vector3.Dot(a, bc);
                        // Three planes that share a line, or two of them parallel, meet in no point.
                        if (Mathf.Abs(det) < 1e-6f)
                            continue;
                        Vector3 p = (bc * -planes[i].w + ca * -planes[j].w + ab * -planes[k].w) / det;
                        bool inside = true;
                        for (int m = 0; m < n && inside; m++)
                        {
                            if (SnG(planes[m], p) > 1e-3f)
                                inside = false;
                        }
                        if (!inside)
                            continue;
                        lo = Vector3.Min(lo, p);
                        hi = Vector3.Max(hi, p);
                        any = true;
                    }
                }
            }
            // With no corner at all the box takes in everything, so nothing is passed over unseen.
            if (!any)
            {
                lo = Vector3.one * -1e6f;
                hi = Vector3.one * 1e6f;
            }
            else
            {
                lo -= Vector3.one * 0.001f;
                hi += Vector3.one * 0.001f;
            }
            return new SnReg { pl = planes, lo = lo, hi = hi };
        }

        /// <summary>
        /// The town's merged meshes ('_mesh combiner' children) that draw with a material whose name
        /// starts with mat, read once for the runs that take pieces out of them. Where the
        /// combiners' own lists tally, every merged corner is marked in cover with the piece it
        /// came from (its MeshFilter's instance id), else 0.
        /// </summary>
        private List<ChMerged> ChMergedOf(Transform scen, string mat)
        {
            List<ChMerged> list = new List<ChMerged>();
            Dictionary<MeshFilter, ChMerged> byFilter = new Dictionary<MeshFilter, ChMerged>();
            foreach (MeshFilter mf in scen.GetComponentsInChildren<MeshFilter>(true))
            {
                Transform holder = mf != null ? mf.transform.parent : null;
                if (holder == null || !holder.name.StartsWith("_mesh combiner"))
                    continue;
                Mesh mesh = mf.sharedMesh;
                if (mesh == null || !mesh.isReadable)
                    continue;
                Renderer r = mf.GetComponent<Renderer>();
                Material[] mats = r != null ? r.sharedMaterials : null;
                if (mats == null)
                    continue;
                // Only the submeshes drawn with the material are kept; the others stay null.
                int[][] tris = new int[mesh.subMeshCount][];
                bool any = false;
                for (int s = 0; s < tris.Length && s < mats.Length; s++)
                {
                    if (mats[s] != null && mats[s].name.StartsWith(mat))
                    {
                        tris[s] = mesh.GetTriangles(s);
                        any = true;
                    }
                }
                if (!any)
                    continue;
                Vector3[] v = mesh.vertices;
                Vector3[] nrm = mesh.normals;
                Vector2[] uv = mesh.uv;
                ChMerged m = new ChMerged
                {
                    mf = mf,
                    v = v,
                    n = nrm != null && nrm.Length == v.Length ? nrm : null,
                    uv = uv != null && uv.Length == v.Length ? uv : null,
                    tris = tris,
                    cover = new int[v.Length],
                    mats = mats
                };
                list.Add(m);
                byFilter[mf] = m;
            }
            if (list.Count == 0)
                return list;
            List<string> notes = new List<string>();
            foreach (KeyValuePair<MeshFilter, GroundShift> kv in GroundMerged(scen, notes))
            {
                ChMerged m;
                // A combiner matched only by boxes tells no corner's piece.
                if (kv.Key == null || kv.Value == null || kv.Value.box || kv.Value.mf == null || !byFilter.TryGetValue(kv.Value.mf, out m))
                    continue;
                int id = kv.Key.GetInstanceID();
                for (int i = kv.Value.start; i < kv.Value.start + kv.Value.count && i < m.cover.Length; i++)
                    m.cover[i] = id;
            }
            return list;
        }

        /// <summary>
        /// One piece's own faces out of the merged meshes, as triangles in the piece's own space:
        /// those whose corners came from the piece, or, where the merged meshes do not tell, those
        /// whose corners no other piece claims and that lie inside the piece's mesh box grown by
        /// 0.06. paint takes the first material met when it is still null. A piece not found
        /// gives null and its reason in wary; a count other than the measured one is noted there.
        /// </summary>
        private List<List<SnPv>> ChRun(List<ChMerged> merged, Transform piece, int measured, ref Material paint, List<string> wary)
        {
            MeshFilter own = piece != null ? piece.GetComponent<MeshFilter>() : null;
            if (own == null || own.sharedMesh == null)
            {
                wary.Add("'" + (piece != null ? piece.name : "a piece") + "' has no mesh of its own");
                return null;
            }
            if (merged == null || merged.Count == 0)
            {
                wary.Add("the town's merged meshes hold nothing to take '" + piece.name + "' from yet");
                return null;
            }
            int id = own.GetInstanceID();
            bool tagged = false;
            foreach (ChMerged m in merged)
            {
                if (Array.IndexOf(m.cover, id) >= 0)
                {
                    tagged = true;
                    break;
                }
            }
            Bounds box = own.sharedMesh.bounds;
            box.Expand(0.06f);
            Matrix4x4 toPiece = piece.worldToLocalMatrix;
            List<List<SnPv>> faces = new List<List<SnPv>>();
            Material found = null;
            foreach (ChMerged m in merged)
            {
                if (m.mf == null)
                    continue;
                Matrix4x4 toP = toPiece * m.mf.transform.localToWorldMatrix;
                // Normals go through the inverse transpose so a scaled piece keeps them square.
                Matrix4x4 toN = toP.inverse.transpose;
                Vector3[] p = new Vector3[m.v.Length];
                bool[] mine = new bool[m.v.Length];
                for (int i = 0; i < m.v.Length; i++)
                {
                    p[i] = toP.MultiplyPoint3x4(m.v[i]);
                    mine[i] = tagged ? m.cover[i] == id : m.cover[i] == 0 && box.Contains(p[i]);
                }
                for (int s = 0; s < m.tris.Length; s++)
                {
                    int[] t = m.tris[s];
                    if (t == null)
                        continue;
                    int took = 0;
                    for (int k = 0; k + 2 < t.Length; k += 3)
                    {
                        int a = t[k], b = t[k + 1], c = t[k + 2];
                        if (!mine[a] || !mine[b] || !mine[c])
                            continue;
                        Vector3 flat = Vector3.Cross(p[b] - p[a], p[c] - p[a]);
                        // A triangle with no area has no side to show.
                        if (flat.sqrMagnitude < 1e-12f)
                            continue;
                        flat.Normalize();
                        List<SnPv> face = new List<SnPv>(3);
                        foreach (int q in new[] { a, b, c })
                        {
                            face.Add(new SnPv
                            {
                                p = p[q],
                                n = m.n != null ? toN.MultiplyVector(m.n[q]).normalized : flat,
                                u = m.uv != null ? m.uv[q] : Vector2.zero
                            });
                        }
                        faces.Add(face);
                        took++;
                    }
                    if (took > 0 && found == null && s < m.mats.Length)
                        found = m.mats[s];
                }
            }
            if (faces.Count == 0)
            {
                wary.Add("'" + piece.name + "' was not found in the town's merged meshes (" + measured + " faces were measured)");
                return null;
            }
            if (paint == null)
                paint = found;
            if (faces.Count != measured)
                wary.Add("'" + piece.name + "' came out in " + faces.Count + " faces, not the " + measured + " measured" + (tagged ? "" : " (found by its box)"));
            return faces;
        }

        /// <summary>
        /// The town's scenery has come: a new copy of it, or the first. The house is taken from the
        /// town and hangs under its scenery, so a house taken from another copy is let go and taken
        /// again from this one at the next tick. Where the town stands is logged.
        /// </summary>
        private void ChronosSceneryCame(Transform scen)
        {
            if (_chFrame == null || scen == null)
                return;
            Vector3 at = _chFrame.InverseTransformPoint(scen.position);
            string said = "";
            if (_chPieceFor != scen.gameObject)
            {
                if (_chBuilt != null)
                {
                    // Detached before Destroy, so the old copy no longer holds it this frame.
                    _chBuilt.transform.SetParent(null, false);
                    UnityEngine.Object.Destroy(_chBuilt);
                    said = " The house taken from the town's earlier copy let go: it is taken again from this one.";
                }
                _chBuilt = null;
                _chPieceFor = null;
                _chBuiltHolder = null;
                _chH = null;
                _chN = null;
                if (_chHouse != null)
                {
                    _chHouse.building = null;
                    _chHouse.sign = null;
                }
                // The timer at 0 lets the next tick take the house at once.
                _chHomeTry = 0f;
            }
            Logger.LogInfo("Sailwind Farming: Chronos's town scenery came - it stands " + at.ToString("F2") + " from the farm's frame, scale "
                + scen.lossyScale.x.ToString("F2") + ", turned " + scen.eulerAngles.y.ToString("F0") + " degrees." + said);
        }

        /// <summary>
        /// A house's fireplace. A bundle of logs used on it lays logsHeld logs in it; a click lights
        /// the fire or puts it out, and a lit fire burns a log every hoursPerLog game hours until
        /// none is left. Up to showMax logs show on the grate (or the firedogs, or the hearth), the
        /// fire glows while it burns, and smoke rises at smokeAt. Its own space has x along the
        /// hearth, y up and z out into the room, its origin on the hearth.
        /// </summary>
        internal sealed class HouseFireplace : GoPointerButton
        {
            internal int logsHeld = 12;
            internal float hoursPerLog = 4f;
            internal bool firedogs;
            internal bool grate = true;
            internal int showMax = 4;
            internal Transform smokeAt;
            private int _logs;
            private float _burnt;
            private bool _lit;
            private int _shownLogs = -1;
            private bool _shownLit;
            private Light _glow;
            private ParticleSystem _smoke;
            private readonly List<GameObject> _logGo = new List<GameObject>();

            /// <summary>Makes the logs, the glow, the smoke and the click box on the given layer;
            /// returns what was made.</summary>
            internal string Init(int layer)
            {
                gameObject.layer = layer;
                description = "fireplace";
                // The click box fills the fire's opening.
                BoxCollider box = gameObject.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, 0.45f, 0f);
                box.size = new Vector3(1.1f, 0.9f, 0.5f);
                Shader sh = Instance != null && Instance._farmSh != null ? Instance._farmSh : Shader.Find("Standard");
                Material bark = Mat(sh, Mottled(64, new Color32(92, 66, 44, 255), 7f, 5, 4477, 0.03f));
                // The logs rest on the grate's bars 0.15 up, on two firedogs 0.12 up, or on the hearth.
                float rest = grate ? 0.15f : firedogs ? 0.12f : 0f;
                if (firedogs && !grate)
                {
                    Mb dogs = new Mb(0.5f, false);
                    foreach (float x in new[] { -0.22f, 0.22f })
                    {
                        dogs.Box(new Vector3(x - 0.015f, 0f, -0.2f), new Vector3(x + 0.015f, rest, 0.2f));
                        dogs.Box(new Vector3(x - 0.02f, 0f, 0.16f), new Vector3(x + 0.02f, 0.3f, 0.2f));
                    }
                    dogs.Make(transform, "firedogs (iron)", Mat(sh, Mottled(32, new Color32(46, 44, 43, 255), 6f, 3, 8849, 0.02f)));
                }
                int show = Mathf.Max(0, Mathf.Min(showMax, logsHeld));
                for (int i = 0; i < show; i++)
                {
                    // Two logs side by side at the bottom, then each further pair laid higher across
                    // their gap.
                    float r = 0.05f + 0.008f * (i % 3);
                    float z = i < 2 ? (i == 0 ? -0.065f : 0.065f) : (i % 2 == 0 ? 0f : 0.035f);
                    float y = rest + r + (i < 2 ? 0f : 0.085f * (i / 2));
                    float len = 0.42f - 0.03f * (i % 2);
                    Mb m = new Mb(0.6f, false);
                    m.Log(new Vector3(-len * 0.5f, y, z), new Vector3(len * 0.5f, y, z), r, 7);
                    GameObject go = new GameObject("log " + (i + 1));
                    go.transform.SetParent(transform, false);
                    go.AddComponent<MeshFilter>().sharedMesh = m.Mesh("fireplace log");
                    go.AddComponent<MeshRenderer>().sharedMaterial = bark;
                    go.SetActive(false);
                    _logGo.Add(go);
                }
                GameObject glowGo = new GameObject("fire glow");
                glowGo.transform.SetParent(transform, false);
                glowGo.transform.localPosition = new Vector3(0f, rest + 0.3f, 0.25f);
                _glow = glowGo.AddComponent<Light>();
                _glow.type = LightType.Point;
                _glow.color = new Color(1f, 0.62f, 0.32f);
                _glow.range = 7f;
                _glow.intensity = 1.2f;
                _glow.shadows = LightShadows.None;
                _glow.enabled = false;
                string smoke = "no smoke (no chimney top)";
                if (smokeAt != null)
                {
                    Shader ps = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Mobile/Particles/Alpha Blended");
                    if (ps == null)
                    {
                        smoke = "no smoke (no particle shader)";
                    }
                    else
                    {
                        GameObject sg = new GameObject("chimney smoke");
                        sg.transform.SetParent(smokeAt, false);
                        _smoke = sg.AddComponent<ParticleSystem>();
                        // A new system plays at once, and its main module cannot be set while it does.
                        _smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        ParticleSystem.MainModule main = _smoke.main;
                        main.loop = true;
                        main.startLifetime = 7f;
                        main.startSpeed = 0.5f;
                        main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 1.1f);
                        main.startColor = new Color(0.6f, 0.6f, 0.6f, 0.35f);
                        main.gravityModifier = -0.02f;
                        main.maxParticles = 60;
                        ParticleSystem.EmissionModule emission = _smoke.emission;
                        emission.rateOverTime = 2f;
                        ParticleSystem.ShapeModule shape = _smoke.shape;
                        shape.enabled = true;
                        shape.shapeType = ParticleSystemShapeType.Cone;
                        shape.angle = 8f;
                        shape.radius = 0.12f;
                        // This turns the cone's axis up.
                        shape.rotation = new Vector3(-90f, 0f, 0f);
                        // A soft round puff, opaque in the middle and clear at the edge.
                        Texture2D puff = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "sailwind farming smoke puff" };
                        Color32[] px = new Color32[32 * 32];
                        for (int py = 0; py < 32; py++)
                        {
                            for (int pxi = 0; pxi < 32; pxi++)
                            {
                                float d = Mathf.Clamp01(1f - new Vector2(pxi - 15.5f, py - 15.5f).magnitude / 15.5f);
                                px[py * 32 + pxi] = new Color32(200, 200, 200, (byte)(255f * d * d));
                            }
                        }
                        puff.SetPixels32(px);
                        puff.Apply();
                        Material sm = new Material(ps) { name = "sailwind farming chimney smoke" };
                        sm.mainTexture = puff;
                        sg.GetComponent<ParticleSystemRenderer>().sharedMaterial = sm;
                        smoke = "smoke from the chimney top";
                    }
                }
                Show();
                return "fireplace laid for " + logsHeld + " logs, " + hoursPerLog.ToString("0.#") + " game hours each, " + show + " shown at most, on its "
                    + (grate ? "grate" : firedogs ? "firedogs" : "hearth") + "; " + smoke + "; a bundle of logs used on it lays the fire, a click lights it";
            }

            public override bool OnItemClick(PickupableItem heldItem)
            {
                try
                {
                    Feed(heldItem);
                }
                catch (Exception e)
                {
                    FireLog("the fireplace - " + e.Message, true);
                }
                // Like the saw, it never reports the held item as taken.
                return false;
            }

            public override void OnActivate(GoPointer activatingPointer)
            {
                try
                {
                    // With something held, the item click does the work.
                    if (activatingPointer != null && activatingPointer.GetHeldItem() != null)
                        return;
                    if (_lit)
                    {
                        _lit = false;
                        Note("You put the fire out.\n" + Left());
                    }
                    else if (_logs > 0)
                    {
                        _lit = true;
                        Note("You light the fire.\n" + Left());
                    }
                    else
                    {
                        Note("The fireplace is empty.\nUse a bundle of logs on it to lay a fire.");
                    }
                    Show();
                    if (UISoundPlayer.instance != null)
                        UISoundPlayer.instance.PlayUIClickSound();
                }
                catch (Exception e)
                {
                    FireLog("the fireplace - " + e.Message, true);
                }
            }

            // A bought bundle of logs lays the fire: the bundle goes, and the fireplace holds
            // logsHeld logs.
            private void Feed(PickupableItem held)
            {
                ShipItem item = held != null ? held.GetComponent<ShipItem>() : null;
                if (item == null || Instance == null)
                    return;
                SaveablePrefab saveable = item.GetComponent<SaveablePrefab>();
                if (saveable == null || Instance._kLogItem < 0 || saveable.prefabIndex != Instance._kLogItem)
                {
                    Note("The fireplace takes a bundle of logs.");
                    return;
                }
                if (!item.sold)
                {
                    Note("Buy it first.");
                    return;
                }
                Good good = item.GetComponent<Good>();
                if (good != null && good.GetMissionIndex() > -1)
                {
                    Note("That is cargo for a delivery.");
                    return;
                }
                if (_logs >= logsHeld)
                {
                    Note("The fireplace is full.\n" + Left());
                    return;
                }
                try
                {
                    // A bundle still held is dropped before it goes; a failed drop does not stop it.
                    PickupableItem pickup = item;
                    if (pickup.held != null)
                        pickup.held.DropItem();
                }
                catch (Exception)
                {
                }
                item.DestroyItem();
                _logs = logsHeld;
                Show();
                Note("A bundle of logs laid in the fireplace: " + logsHeld + " logs, " + hoursPerLog.ToString("0.#") + " game hours each.\nClick it to light the fire.");
                FireLog("Sailwind Farming: a bundle of logs laid in the " + name + " (" + logsHeld + " logs).", false);
            }

            // The logs in it and how long they burn.
            private string Left()
            {
                return _logs + (_logs == 1 ? " log" : " logs") + " in it, about " + Mathf.Max(0f, _logs * hoursPerLog - _burnt).ToString("0") + " game hours of fire.";
            }

            // Shows as many logs as are in it, up to showMax, and the glow and the smoke while it
            // burns; nothing is touched while neither has changed.
            private void Show()
            {
                int n = Mathf.Min(_logs, _logGo.Count);
                if (n == _shownLogs && _lit == _shownLit)
                    return;
                _shownLogs = n;
                _shownLit = _lit;
                for (int i = 0; i < _logGo.Count; i++)
                {
                    if (_logGo[i] != null)
                        _logGo[i].SetActive(i < n);
                }
                if (_glow != null)
                    _glow.enabled = _lit;
                if (_smoke != null)
                {
                    if (_lit)
                        _smoke.Play();
                    else
                        _smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }

            private void Update()
            {
                if (_lit)
                {
                    try
                    {
                        // The fire burns on game time: the sun's timescale turns seconds into game
                        // hours, and nothing burns while the sun stands still or a game loads.
                        Sun sun = Sun.sun;
                        if (sun != null && !Sun.SunPaused() && !GameState.currentlyLoading)
                            _burnt += Time.deltaTime * sun.timescale;
                    }
                    catch (Exception)
                    {
                    }
                    while (_burnt >= hoursPerLog && _logs > 0)
                    {
                        _burnt -= hoursPerLog;
                        _logs--;
                    }
                    if (_logs <= 0)
                    {
                        _lit = false;
                        _burnt = 0f;
                        FireLog("Sailwind Farming: the fire in the " + name + " has burnt out.", false);
                    }
                    if (_glow != null)
                        _glow.intensity = 1f + 0.35f * Mathf.PerlinNoise(Time.time * 2.3f, 0.37f);
                }
                Show();
            }
        }

        // ---------------- Fey Valley ----------------

        /// <summary>
        /// The floor height in the frame that a barn at `at` (x, z, turn, length, width) stands at:
        /// the highest ground under its corners, the middles of its sides and its middle, as the
        /// barns are set.
        /// </summary>
        private static float BarnFloor(Transform fr, Terrain terr, float[] at)
        {
            Quaternion turn = Quaternion.Euler(0f, at[2], 0f);
            float floor = float.MinValue;
            foreach (float x in new[] { -at[3] * 0.5f, 0f, at[3] * 0.5f })
            {
                foreach (float z in new[] { -at[4] * 0.5f, 0f, at[4] * 0.5f })
                {
                    Vector3 p = turn * new Vector3(x, 0f, z);
                    floor = Mathf.Max(floor, FrameGround(terr, fr, at[0] + p.x, at[1] + p.z));
                }
            }
            return floor;
        }

        /// <summary>
        /// Fey Valley's house for sale, made of the game's own big house, its wing and the wing's
        /// door where they stand. Their triangles are read from the town's merged meshes once and
        /// kept; null comes back while the merged meshes do not have them yet. The big house gets
        /// its front door hung again, floors, the L stair, a partition, plaster inside and boards
        /// under its roof. The wing rises through the big house's roof: what the big house has
        /// there is cut away, the wing's upper floor is raised (its walls above TwCut drawn out by
        /// TwStretch) with a row of windows, its own floors and stair, and a way in from the big
        /// house's upper floor. Under the wing a cellar is dug into the hill: rock walls, a dirt
        /// floor banked up against them, and a plank door from the big house. The ground under
        /// the floors is lowered, the held floors go, the game's pieces lose their colliders and
        /// are cut out of the town. Returns the report.
        /// </summary>
        private string BuildFeyHouse2(Transform scen, Transform big, Transform wing, Transform xdoor, Transform fr, Terrain terr)
        {
            var made = new List<string>();
            GameObject hgo = new GameObject("Sailwind Farming (Fey Valley house)");
            Transform h = hgo.transform;
            h.SetParent(fr, false);
            h.localPosition = new Vector3(FeyHouseC[0], FeyHouseFloor, FeyHouseC[1]);
            h.localRotation = Quaternion.Euler(0f, FeyHouseYaw, 0f);
            Transform w = new GameObject("wing (where the game has it)").transform;
            w.SetParent(h, false);
            w.localPosition = TwAt;
            w.localRotation = Quaternion.identity;

            // The game's triangles are read once and kept: once its pieces are cut out of the town,
            // a later build finds them in the merged meshes no more.
            if (_feySrcB == null || _feySrcB.Count == 0 || _feySrcW == null || _feySrcW.Count == 0 || _feySrcPaint == null)
            {
                List<HTri> bigT = new List<HTri>();
                List<HTri> wingT = new List<HTri>();
                Material got;
                FeyCopy(scen, new List<Transform> { big, wing, xdoor }, h, w, bigT, wingT, out got);
                if (bigT.Count < 400 || wingT.Count < 100 || got == null)
                {
                    // Detached first, since Destroy waits for the end of the frame.
                    h.SetParent(null, false);
                    UnityEngine.Object.Destroy(hgo);
                    if (_feyHouseNotes++ < 4)
                        Logger.LogInfo("CalvoTix: Fey Valley's big house's triangles not found in the town's merged meshes yet (" + bigT.Count + " and " + wingT.Count + ") - the house waits.");
                    return null;
                }
                _feySrcB = bigT;
                _feySrcW = wingT;
                _feySrcPaint = got;
            }
            // From here a failure is the tick's to clear up: it destroys _feyHouseGo.
            _feyHouseGo = hgo;
            Material paint = _feySrcPaint;
            List<HTri> shell = FeyClone(_feySrcB);
            List<HTri> tower = FeyClone(_feySrcW);
            made.Add(shell.Count + " of the big house's triangles and " + tower.Count + " of its wing's taken from the town");

            // The measured turn against the game's own piece.
            Vector3 along = LevelAxis(big, h.forward);
            float off = Vector3.Angle(along, new Vector3(h.forward.x, 0f, h.forward.z));
            if (off > 2f)
                made.Add("the game's big house stands " + off.ToString("F1") + " degrees off the measured line - ours may not cover it");

            float ix = FhX - FhT, iz0 = FhZ0 + FhT, iz1 = FhZ1 - FhT;
            Material fir = FeyWood("fir_floor.jpg");
            Material firTrim = FeyWood("fir_trim.jpg") ?? _farmTimber;
            Material oak = FeyWood("oak_beam.jpg") ?? _farmTimber;
            FeyHouseWork work = new FeyHouseWork
            {
                plugin = this,
                fr = fr,
                h = h,
                same = p => p,
                firTex = fir != null,
                firTrim = firTrim,
                // The cellar under the wing, against the big house's west wall; its door is 1 m of
                // that wall (its x range read as z).
                cx0 = TwAt.x - TwX + TwT,
                cx1 = -FhX,
                cz0 = TwAt.z + TwZ0 + TwT,
                cz1 = iz1,
                cellarDoor = new Rect(2.9f, 0f, 1f, 2.05f),
                // The wing's new windows over its raised upper floor.
                aY0 = TwBed + 0.95f,
                aTop = TwBed + 2.05f
            };
            if (fir == null)
                fir = _farmBoards;

            // The big house in pieces; its roof is the piece with the most upward faces, its top the
            // ridge, the eaves at FhEave.
            int bigParts = Parts(shell);
            Dictionary<int, Bounds> pb = PartBounds(shell);
            Dictionary<int, float> upArea = new Dictionary<int, float>();
            foreach (HTri t in shell)
            {
                if (t.part < 0 || t.n.y <= 0.3f)
                    continue;
                float a;
                upArea.TryGetValue(t.part, out a);
                upArea[t.part] = a + t.area;
            }
            work.roofB = -1;
            float most = 0f;
            foreach (KeyValuePair<int, float> kv in upArea)
            {
                if (kv.Value > most)
                {
                    most = kv.Value;
                    work.roofB = kv.Key;
                }
            }
            float ridge = work.roofB >= 0 ? pb[work.roofB].max.y : FhEave + 2f;
            // A roof lower than that is no roof to follow: a plain pitch is taken.
            if (ridge < FhEave + 0.3f)
                ridge = FhEave + 2f;
            work.roofAt = x => FhEave + (ridge - FhEave) * Mathf.Clamp01(1f - Mathf.Abs(x) / FhX);

            // Its doors: the leaf in the front wall (and one in the back, where there is), with the
            // small pieces standing inside its box, taken out to be hung again.
            int frontLeaf = FeyLeaf(pb, FhZ0);
            if (frontLeaf < 0)
                throw new Exception("the big house's front door leaf was not found among its " + bigParts + " pieces");
            Bounds frontB = pb[frontLeaf];
            List<HTri> frontTris = FeyTake(shell, FeyWith(pb, frontLeaf));
            int backLeaf = FeyLeaf(pb, FhZ1);
            Bounds backB = backLeaf >= 0 ? pb[backLeaf] : default(Bounds);
            List<HTri> backTris = backLeaf >= 0 ? FeyTake(shell, FeyWith(pb, backLeaf)) : null;
            // The wall behind a leaf goes with it, so the doorway stands open when the door does.
            foreach (Bounds b in backLeaf >= 0 ? new[] { frontB, backB } : new[] { frontB })
                shell = work.Cut(shell, new Vector3(b.min.x, Mathf.Max(0.02f, b.min.y), b.center.z - 0.35f), new Vector3(b.max.x, b.max.y, b.center.z + 0.35f), t => Mathf.Abs(t.n.z) > 0.95f);

            // The wing's door leaf, looked for in the wall nearest the game's door piece.
            Parts(tower);
            Dictionary<int, Bounds> pw = PartBounds(tower);
            Renderer xr = xdoor.GetComponentInChildren<Renderer>();
            Vector3 xc = w.InverseTransformPoint(xr != null ? xr.bounds.center : xdoor.position);
            int wingLeaf = FeyLeaf(pw, xc.z);
            // A leaf that does not stand in the front or the back wall is no door to hang.
            if (wingLeaf >= 0 && Mathf.Abs(pw[wingLeaf].center.z - TwZ0) > 0.5f && Mathf.Abs(pw[wingLeaf].center.z - TwZ1) > 0.5f)
                wingLeaf = -1;
            Bounds wingB = wingLeaf >= 0 ? pw[wingLeaf] : default(Bounds);
            List<HTri> wingTris = wingLeaf >= 0 ? FeyTake(tower, FeyWith(pw, wingLeaf)) : null;
            bool wingFront = wingLeaf >= 0 && Mathf.Abs(wingB.center.z - TwZ0) < Mathf.Abs(wingB.center.z - TwZ1);
            if (wingLeaf >= 0)
                tower = work.Cut(tower, new Vector3(wingB.min.x, Mathf.Max(0.02f, wingB.min.y), wingB.center.z - 0.35f), new Vector3(wingB.max.x, wingB.max.y, wingB.center.z + 0.35f), t => Mathf.Abs(t.n.z) > 0.95f);

            // What the wing's box took of the big house: its roof where the wing rises through it,
            // and its west wall over the upper floor inside the wing.
            Func<HTri, bool> bigWest = OnWall(0, -1f, -FhX - TwAt.x - 0.1f, -FhX - TwAt.x + 0.1f);
            int fromBig = tower.RemoveAll(t => (t.n.y > 0.3f && (t.a.x + t.b.x + t.c.x) / 3f + TwAt.x > -FhX - 0.3f && Mathf.Abs(work.AboveRoof((t.a + t.b + t.c) / 3f)) < 0.3f)
                || (bigWest(t) && Mathf.Min(t.a.y, Mathf.Min(t.b.y, t.c.y)) > -0.3f));
            // and what the big house keeps there: its roof over the wing, its west wall in the wing,
            // and the corner of its back gable the wing's back wall stands in.
            Vector3 tLo = new Vector3(TwAt.x - TwX, FhUp + 0.3f, TwAt.z + TwZ0);
            Vector3 tHi = new Vector3(TwAt.x + TwX, ridge + 1f, TwAt.z + TwZ1);
            shell = work.Cut(shell, tLo, tHi, t => t.n.y > 0.3f);
            shell = work.Cut(shell, new Vector3(-FhX - 0.3f, FhUp - 0.1f, TwAt.z + TwZ0), new Vector3(-FhX + 0.3f, ridge, TwAt.z + TwZ1), OnWall(0, -1f, -FhX - 0.3f, -FhX + 0.3f));
            shell = work.Cut(shell, new Vector3(-FhX - 0.1f, FhUp, FhZ1 - 0.3f), new Vector3(TwAt.x + TwX, ridge, FhZ1 + 0.3f), OnWall(2, 1f, FhZ1 - 0.3f, FhZ1 + 0.3f));
            // the cellar's door through the big house's west wall
            shell = work.Cut(shell, new Vector3(-FhX - 0.3f, 0.02f, work.cellarDoor.xMin), new Vector3(-FhX + 0.3f, work.cellarDoor.yMax, work.cellarDoor.xMax), t => Mathf.Abs(t.n.x) > 0.95f);
            made.Add("the big house's front door" + (backLeaf >= 0 ? " and back door" : "") + " taken off to be hung again, "
                + fromBig + " of its faces the wing's box had taken dropped, its roof and west wall cut where the wing stands in it");

            // The way in from the big house's upper floor, through the wing's east wall (in the wing:
            // z from -3.6, 2.05 high).
            Rect eastWay = new Rect(-3.6f, 0f, 1f, 2.05f);
            tower = work.Cut(tower, new Vector3(FwIx1 - 0.05f, 0.02f, eastWay.xMin), new Vector3(FwX + 0.3f, eastWay.yMax, eastWay.xMax), t => Mathf.Abs(t.n.x) > 0.95f);

            // The wing's foundations under its floor go (the cellar is dug there), and its walls
            // above TwCut are drawn out, raising its upper floor to TwBed.
            List<HTri> under = new List<HTri>(), onFloor = new List<HTri>();
            FeySplitY(tower, -0.05f, under, onFloor);
            List<HTri> low = new List<HTri>(), high = new List<HTri>();
            FeySplitY(onFloor, TwCut, low, high);
            tower = low;
            foreach (HTri t in high)
                tower.Add(FeyRemap(t, p => new Vector3(p.x, TwS(p.y), p.z)));
            made.Add("the wing's " + under.Count + " face(s) under its floor dropped, its " + high.Count + " above " + TwCut.ToString("F1")
                + " m drawn out " + TwStretch.ToString("F2") + " times (its upper floor at " + TwBed.ToString("F1") + ", its eaves at " + TwDeck.ToString("F1") + ")");

            // A row of windows in the raised upper storey's front wall.
            List<Rect> upWins = work.WindowRects(FwIx0 + 0.3f, FwIx1 - 0.3f);
            foreach (Rect r in upWins)
                tower = work.Cut(tower, new Vector3(r.xMin, r.yMin, TwZ0 - 0.3f), new Vector3(r.xMax, r.yMax, FwIz0 + 0.05f), t => Mathf.Abs(t.n.z) > 0.95f);

            // The plaster follows the tower's own paint where the paint can be read off its wall.
            Material alongX, alongZ;
            made.Add("the plaster in " + FeyStucco(tower, paint, out alongX, out alongZ));
            MapWork map = new MapWork { k = _feyStucco };
            map.at = map.Map;
            bool stucco = _feyStucco != null;

            // The wing's outer faces that now stand inside the big house's upper floor are plastered.
            List<HTri> indoor = new List<HTri>();
            for (int i = tower.Count - 1; i >= 0; i--)
            {
                HTri t = tower[i];
                Vector3 c = (t.a + t.b + t.c) / 3f;
                Vector3 ch = c + TwAt;
                // The wing's back wall stands in line with the big house's: it stays outside.
                if (Mathf.Abs(t.n.y) > 0.3f || ch.x <= -FhX + 0.1f || ch.x >= FhX || ch.z <= FhZ0 || ch.z >= FhZ1 - 0.1f || work.AboveRoof(c) >= 0f)
                    continue;
                HTri pl = FeyPlastered(t);
                if (stucco)
                {
                    pl.ua = map.LowerUv(t.a + TwAt, t.n, ch);
                    pl.ub = map.LowerUv(t.b + TwAt, t.n, ch);
                    pl.uc = map.LowerUv(t.c + TwAt, t.n, ch);
                }
                indoor.Add(pl);
                tower.RemoveAt(i);
            }

            int layer = WorldButtonLayer();
            Mb inM = new Mb(1.6f, false);
            Mb glassM = new Mb(1f, false);
            Mb bd = work.FloorMb();
            Mb tr = work.TrimMb();
            Mb joists = new Mb(3.6f, 0.9f, false);

            // The big house's ground floor: boards along it, its walls' inner faces round the
            // doorways, the partition with its arched doorway.
            int cols = Mathf.Max(1, Mathf.RoundToInt(2f * ix / 0.19f));
            for (int i = 0; i < cols; i++)
            {
                float xa = -ix + 2f * ix * i / cols, xb = -ix + 2f * ix * (i + 1) / cols;
                // Neighbouring boards take different plank columns: 1, 4, 7, 2, 5, ...
                FeyFloorBoard(bd, V(xa, -0.03f, iz0), V(xb, 0f, iz1), (i * 3 + 1) % 8, 0.07f * i);
            }
            BoxCol(h, "house ground floor", V(-FhX, -0.5f, FhZ0), V(FhX, 0f, FhZ1));
            Rect frontWay = new Rect(frontB.min.x - 0.02f, 0f, frontB.size.x + 0.04f, frontB.max.y + 0.02f);
            FeyInner(h, inM, glassM, true, iz0, 1f, FhT, -ix, ix, 0f, FhUp, new List<Rect> { frontWay }, null, float.NaN, "house wall");
            FeyInner(h, inM, glassM, true, iz1, -1f, FhT, -ix, ix, 0f, FhUp,
                backLeaf >= 0 ? new List<Rect> { new Rect(backB.min.x - 0.02f, 0f, backB.size.x + 0.04f, backB.max.y + 0.02f) } : null, null, float.NaN, "house wall");
            FeyInner(h, inM, glassM, false, -ix, 1f, FhT, iz0, iz1, 0f, FhUp, new List<Rect> { work.cellarDoor }, null, float.NaN, "house wall");
            FeyInner(h, inM, glassM, false, ix, -1f, FhT, iz0, iz1, 0f, FhUp, null, null, float.NaN, "house wall");
            FeyPartition(h, inM, true, FhPartZ, FhPartT, -ix, ix, 0f, FhUp, new List<Rect> { new Rect(-0.55f, 0f, 1.1f, 2.05f) }, null, "house partition");
            FeyArchHead(inM, true, FhPartZ, FhPartZ + FhPartT, -0.55f, 0.55f, 1.75f, 2.05f);

            // The upper floor with its stairwell over the L stair's long flight, and the stair.
            float zLanding = iz0 + (FhS1X1 + ix);
            Rect well = new Rect(-ix, zLanding, FhS1X1 + ix, FhS1Top - zLanding);
            Floor(h, bd, joists, FhUp, -ix, ix, iz0, iz1, well, "house upper floor", true, false, default(Rect));
            made.Add("the stair " + FeyStairOne(h, inM, bd, tr, ix, iz0));
            FeyQuietRail(h, tr, V(FhS1X1, FhUp, zLanding), V(FhS1X1, FhUp, FhS1Top));
            FeyQuietRail(h, tr, V(-ix, FhUp, zLanding), V(FhS1X1, FhUp, zLanding));

            // The upper floor's walls: the gables up to the roof, the west wall only short of the
            // wing, the back gable only east of it.
            FeyInner(h, inM, glassM, true, iz0, 1f, FhT, -ix, ix, FhUp, FhEave, null, work.UnderRoof, 0f, "house wall");
            FeyInner(h, inM, glassM, true, iz1, -1f, FhT, TwAt.x + TwX, ix, FhUp, FhEave, null, work.UnderRoof, 0f, "house wall");
            FeyInner(h, inM, glassM, false, -ix, 1f, FhT, iz0, TwAt.z + TwZ0, FhUp, FhEave, null, null, float.NaN, "house wall");
            FeyInner(h, inM, glassM, false, ix, -1f, FhT, iz0, iz1, FhUp, FhEave, null, null, float.NaN, "house wall");

            // Boards under the roof's two slopes, the west one not over the wing.
            Mb ceiling = work.FloorMb();
            RoofWork roof = new RoofWork { cy = work.UnderRoof, cp = ceiling, house = work };
            roof.RoofPanel(0f, ix, iz0, iz1);
            roof.RoofPanel(-ix, 0f, iz0, TwAt.z + TwZ0);
            roof.RoofPanel(TwAt.x + TwX, 0f, TwAt.z + TwZ0, iz1);

            // The wing inside: its floor (over the cellar), its raised upper floor with the stair's
            // well, the deck under its eaves, the stair along its front wall and the rails.
            Mb wIn = new Mb(1.6f, false);
            Mb wGlass = new Mb(1f, false);
            Mb wBd = work.FloorMb();
            Mb wJoists = new Mb(3.6f, 0.9f, false);
            Mb wTr = work.TrimMb();
            // Over the cellar the wing's floor lies on joists; over the big house's upper floor its
            // boards lie on that floor, and their joists are not drawn.
            float wBig = -FhX - TwAt.x;
            Floor(w, wBd, wJoists, 0f, FwIx0, wBig, FwIz0, FwIz1, new Rect(FwIx0, FwIz0, 0f, 0f), "wing floor", true, false, default(Rect));
            Floor(w, wBd, new Mb(3.6f, 0.9f, false), 0f, wBig, FwIx1, FwIz0, FwIz1, new Rect(wBig, FwIz0, 0f, 0f), "wing floor", true, false, default(Rect));
            Rect wWell = new Rect(FwS2Top, FwIz0, FwS2Foot - FwS2Top, FwS2Z1 + 0.05f - FwIz0);
            Floor(w, wBd, wJoists, TwBed, FwIx0, FwIx1, FwIz0, FwIz1, wWell, "wing upper floor", true, false, default(Rect));
            Floor(w, wBd, wJoists, TwDeck, FwIx0, FwIx1, FwIz0, FwIz1, new Rect(FwIx0, FwIz0, 0f, 0f), "wing deck", true, false, default(Rect));
            FeyStairX(w, wTr, FwIz0, FwS2Z1, FwS2Foot, FwS2Top, 0f, TwBed, FwS2Risers, "wing stair");
            FeyRail(w, wTr, V(FwS2Foot, 0f, FwS2Z1), V(FwS2Top, TwBed, FwS2Z1), true);
            FeyQuietRail(w, wTr, V(FwS2Foot, TwBed, FwS2Z1 + 0.05f), V(FwS2Top, TwBed, FwS2Z1 + 0.05f));
            FeyQuietRail(w, wTr, V(FwS2Foot, TwBed, FwIz0), V(FwS2Foot, TwBed, FwS2Z1 + 0.05f));

            // The wing's walls inside, on both floors; the door's wall round the door, the east wall
            // round the way in, the upper front wall round its windows.
            List<Rect> doorHole = wingLeaf >= 0 ? new List<Rect> { new Rect(wingB.min.x - 0.02f, Mathf.Max(0f, wingB.min.y), wingB.size.x + 0.04f, wingB.max.y + 0.02f - Mathf.Max(0f, wingB.min.y)) } : null;
            FeyInner(w, wIn, wGlass, false, FwIx0, 1f, FwIx0 + TwX, FwIz0, FwIz1, 0f, TwBed, null, null, float.NaN, "wing wall");
            FeyInner(w, wIn, wGlass, false, FwIx1, -1f, TwX - FwIx1, FwIz0, FwIz1, 0f, TwBed, new List<Rect> { eastWay }, null, float.NaN, "wing wall");
            FeyInner(w, wIn, wGlass, true, FwIz0, 1f, FwIz0 - TwZ0, FwIx0, FwIx1, 0f, TwBed, wingFront ? doorHole : null, null, float.NaN, "wing wall");
            FeyInner(w, wIn, wGlass, true, FwIz1, -1f, TwZ1 - FwIz1, FwIx0, FwIx1, 0f, TwBed, wingLeaf >= 0 && !wingFront ? doorHole : null, null, float.NaN, "wing wall");
            FeyInner(w, wIn, wGlass, false, FwIx0, 1f, FwIx0 + TwX, FwIz0, FwIz1, TwBed, TwDeck, null, null, float.NaN, "wing wall");
            FeyInner(w, wIn, wGlass, false, FwIx1, -1f, TwX - FwIx1, FwIz0, FwIz1, TwBed, TwDeck, null, null, float.NaN, "wing wall");
            FeyInner(w, wIn, wGlass, true, FwIz0, 1f, FwIz0 - TwZ0, FwIx0, FwIx1, TwBed, TwDeck, upWins, null, float.NaN, "wing wall");
            FeyInner(w, wIn, wGlass, true, FwIz1, -1f, TwZ1 - FwIz1, FwIx0, FwIx1, TwBed, TwDeck, null, null, float.NaN, "wing wall");
            foreach (Rect r in upWins)
            {
                FeySill(wTr, true, FwIz0, 1f, r);
                WindowCasing(wTr, true, FwIz0, 1f, r);
            }

            // The cellar: the hill's rock on its three outer sides, up to the wing's joists; its
            // dirt floor banked up against the rock; the big house's wall on its fourth side.
            float cTop = TwAt.y - 0.25f;
            float rockTile;
            Material rockMat = FeyGameRock(scen, terr, out rockTile);
            Mb rock = new Mb(rockTile, false);
            FeyRock(rock, V(work.cx0, -0.1f, work.cz0), Vector3.forward, Vector3.right, work.cz1 - work.cz0, cTop + 0.1f, 3501);
            FeyRock(rock, V(work.cx0, -0.1f, work.cz0), Vector3.right, Vector3.forward, work.cx1 - work.cx0, cTop + 0.1f, 3502);
            FeyRock(rock, V(work.cx0, -0.1f, work.cz1), Vector3.right, Vector3.back, work.cx1 - work.cx0, cTop + 0.1f, 3503);
            BoxCol(h, "cellar wall", V(work.cx0 - 0.3f, 0f, work.cz0), V(work.cx0 + 0.15f, cTop, work.cz1));
            BoxCol(h, "cellar wall", V(work.cx0, 0f, work.cz0 - 0.3f), V(work.cx1, cTop, work.cz0 + 0.15f));
            BoxCol(h, "cellar wall", V(work.cx0, 0f, work.cz1 - 0.15f), V(work.cx1, cTop, work.cz1 + 0.3f));
            // The big house's wall from the cellar: plaster a centimetre before its painted face.
            FeyInner(h, inM, null, false, -FhX - 0.01f, -1f, 0f, work.cz0, work.cz1, 0f, cTop, new List<Rect> { work.cellarDoor }, null, float.NaN, null);
            string dirtFrom;
            Material dirtMat = FeyDirtMat(terr, out dirtFrom);
            // The banks are the hill's own ground, drawn in the ground's own paints where its shader
            // and paint maps are to be had; else in the floor's dirt.
            Material bankMat = null;
            string bankFrom = dirtFrom;
            TerrainData td = terr != null ? terr.terrainData : null;
            Shader groundSh = Shader.Find("Nature/Terrain/Standard");
            Texture2D[] control = td != null ? td.alphamapTextures : null;
            if (groundSh != null && control != null && control.Length > 0 && td.terrainLayers != null && td.terrainLayers.Length > 0)
            {
                bankMat = FeyGroundPass(groundSh, control[0], td.terrainLayers, 0, td.size);
                bankFrom = "the ground's own paints";
            }
            BankWork banks = new BankWork
            {
                house = work,
                // A bank of the given height at the wall, easing to nothing at reach from it.
                bank = (d, reach, top) =>
                {
                    float k = Mathf.Clamp01(1f - d / reach);
                    return top * k * k * (3f - 2f * k);
                }
            };
            Mb dirt = new Mb(2.4f, false), heap = new Mb(2.4f, false);
            int nx = Mathf.Max(2, Mathf.CeilToInt((work.cx1 - work.cx0) / 0.25f));
            int nz = Mathf.Max(2, Mathf.CeilToInt((work.cz1 - work.cz0) / 0.25f));
            Func<int, int, Vector3> ground = (i, k) =>
            {
                float x = Mathf.Lerp(work.cx0, work.cx1, (float)i / nx), z = Mathf.Lerp(work.cz0, work.cz1, (float)k / nz);
                return V(x, banks.BankHeight(x, z), z);
            };
            for (int i = 0; i < nx; i++)
            {
                for (int k = 0; k < nz; k++)
                {
                    Vector3 p00 = ground(i, k), p10 = ground(i + 1, k), p11 = ground(i + 1, k + 1), p01 = ground(i, k + 1);
                    Vector3 up = Vector3.Cross(p01 - p00, p10 - p00).normalized;
                    if (up.y < 0f)
                        up = -up;
                    // A cell more than 5 cm up is bank, the rest the trodden floor.
                    Mb m = bankMat != null && Mathf.Max(Mathf.Max(p00.y, p10.y), Mathf.Max(p11.y, p01.y)) > 0.05f ? heap : dirt;
                    m.TriN(p00, p10, p11, up, up, up);
                    m.TriN(p00, p11, p01, up, up, up);
                }
            }
            if (bankMat != null)
            {
                // The ground's paints are laid over the whole ground, 0 to 1 across it.
                Vector3 tp = terr.transform.position;
                heap.MapUV(p =>
                {
                    Vector3 wp = h.TransformPoint(p);
                    return new Vector2((wp.x - tp.x) / td.size.x, (wp.z - tp.z) / td.size.z);
                });
            }
            foreach (KeyValuePair<Mb, Material> part in new[] { new KeyValuePair<Mb, Material>(dirt, dirtMat), new KeyValuePair<Mb, Material>(heap, bankMat) })
            {
                if (part.Key.Count == 0 || part.Value == null)
                    continue;
                Mesh mesh = part.Key.Mesh("fey valley cellar floor");
                GameObject g = new GameObject(part.Key == dirt ? "cellar floor (dirt)" : "cellar banks (the hill's ground)");
                g.transform.SetParent(h, false);
                g.AddComponent<MeshFilter>().sharedMesh = mesh;
                g.AddComponent<MeshRenderer>().sharedMaterial = part.Value;
                g.AddComponent<MeshCollider>().sharedMesh = mesh;
            }
            FeyPlankDoor(h, "cellar door", V(-FhX + FhT * 0.5f, 0f, work.cellarDoor.xMin + 0.02f), true,
                work.cellarDoor.width - 0.04f, work.cellarDoor.height - 0.03f, -95f, layer, oak, null, "cellar door");
            made.Add("a cellar dug under the wing: the hill's rock (" + _feyRockFrom + ") on three sides, a floor of " + dirtFrom
                + " banked up against it in " + bankFrom + ", a plank door through the big house's west wall");

            // The doors hung again; the front one carries the sale board while the house is unbought.
            Transform frontDoor = FeyHang(h, "front door", frontTris, frontB, false, -95f, layer, _fHouse, paint, "front door", true);
            if (backTris != null)
                FeyHang(h, "back door", backTris, backB, false, 95f, layer, _fHouse, paint, "back door", true);
            if (wingTris != null)
                FeyHang(w, "wing door", wingTris, wingB, false, wingFront ? -95f : 95f, layer, _fHouse, paint, "wing door", true);
            made.Add(wingLeaf >= 0 ? "the wing's door hung again" : "the wing's door left as the game has it (its leaf was not found)");
            if (_fHouse != null)
            {
                if (MaleficLocked(_fHouse) && frontDoor != null)
                    _fHouse.sign = MaleficSaleBoard(frontDoor, _fHouse, V(frontB.size.x * 0.5f, 1.45f, -frontB.size.z * 0.5f - 0.02f), Quaternion.identity, oak);
                _fHouse.building = hgo;
            }

            // The meshes. The plaster takes the tower's paint laid by its fit, storey by storey.
            if (stucco)
            {
                inM.MapUVTri((p, n, c) => map.LowerUv(p, n, c));
                wIn.MapUVTri((p, n, c) => map.UpperUv(p, n, c));
            }
            MeshOf(h, "big house (the game's own, opened)", shell, paint);
            MeshOf(w, "wing (the game's own, its upper floor raised)", tower, paint);
            if (indoor.Count > 0)
                MeshOf(w, "wing's walls in the big house (plastered)", indoor, alongX);
            Material glass = Glass(_farmSh);
            glass.name = "sailwind farming clear glass";
            inM.Make(h, "house plaster", alongX);
            glassM.Make(h, "house windows", glass);
            bd.Make(h, "house floors and stair (fir)", fir);
            ceiling.Make(h, "house ceiling (boards under the roof)", fir);
            joists.Make(h, "house joists (oak)", oak);
            tr.Make(h, "house strings, rails and trim", firTrim);
            wIn.Make(w, "wing plaster", alongZ);
            wGlass.Make(w, "wing windows", glass);
            wBd.Make(w, "wing floors (fir)", fir);
            wJoists.Make(w, "wing joists (oak)", oak);
            wTr.Make(w, "wing stair, rails and sills", firTrim);
            rock.Make(h, "cellar walls (the hill's rock)", rockMat);

            // The rooms, and the rain kept out of the big house.
            Interior(h, "house indoors", V(-ix, 0f, iz0), V(ix, FhEave + 1f, iz1));
            Interior(w, "wing indoors", V(FwIx0, 0f, FwIz0), V(FwIx1, TwDeck, FwIz1));
            Interior(h, "cellar indoors", V(work.cx0, 0f, work.cz0), V(work.cx1, cTop, work.cz1));
            GameObject stop = new GameObject("house rain stop") { layer = 2 };
            stop.transform.SetParent(h, false);
            stop.transform.localPosition = V(0f, (FhEave + 1f) * 0.5f, (FhZ0 + FhZ1) * 0.5f);
            BoxCollider rain = stop.AddComponent<BoxCollider>();
            rain.isTrigger = true;
            rain.size = V(2f * FhX - 0.1f, FhEave + 1.2f, FhZ1 - FhZ0 - 0.1f);
            _rainBoxes.Add(rain);

            // The game's pieces stop blocking ours.
            foreach (Transform piece in new[] { big, wing, xdoor })
            {
                foreach (Collider col in piece.GetComponentsInChildren<Collider>(true))
                {
                    if (col != null && col.enabled)
                    {
                        col.enabled = false;
                        _feyShutParts++;
                    }
                }
            }
            made.Add(work.cutsMade + " cut(s) through the game's walls and roof (" + work.tookAll.ToString("F1") + " m² taken away), " + _feyShutParts + " of the game's colliders off");

            // The ground under the floors, unless it was lowered while the floors were held.
            string ground2;
            if (td != null && td != _feyHoldGround)
            {
                ground2 = FeyGroundUnderHouse(terr, h, FeyGroundRects(), FeyGroundTops);
                _feyHoldGround = td;
            }
            else
            {
                ground2 = "the ground under it lowered already, while its floors were held; ";
            }
            FeyHoldOff();
            Vector2 cellarAt = work.ToFrame(h, (work.cx0 + work.cx1) * 0.5f, (work.cz0 + work.cz1) * 0.5f);
            int tufts = ClearGrassAround(terr, fr.TransformPoint(new Vector3(cellarAt.x, 0f, cellarAt.y)), 4.5f) + ClearGrassAround(terr, h.position, 7.5f);

            try
            {
                GameObject keep = hgo;
                float cx0 = work.cx0, cx1 = work.cx1, cz0 = work.cz0, cz1 = work.cz1;
                AlveLia.PlayerLoadGuard.BuildingStands(hgo, h.TransformPoint(V(1.5f, 0.05f, 2f)), feet =>
                {
                    if (keep == null)
                        return null;
                    Vector3 lc = keep.transform.InverseTransformPoint(feet);
                    bool inBig = Mathf.Abs(lc.x) < FhX && lc.z > FhZ0 && lc.z < FhZ1;
                    bool inCellar = lc.x > cx0 && lc.x < cx1 && lc.z > cz0 && lc.z < cz1;
                    // Only feet inside a floor's footprint and between 0.12 and 4 m under it count.
                    if ((inBig || inCellar) && lc.y < -0.12f && lc.y > -4f)
                        return "under the Fey Valley house's floor";
                    return null;
                }, "the Fey Valley house");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("CalvoTix: the Fey Valley house's load guard - " + ex.Message);
            }

            string hid;
            try
            {
                hid = FeyHouseHide(scen);
            }
            catch (Exception e)
            {
                hid = " The big house's own pieces could not be taken out of the town yet - " + e.Message + ".";
            }
            return string.Join("; ", made.ToArray()) + "; " + ground2 + tufts + " tuft(s) of grass cleared; "
                + (_fHouse == null || _fHouse.pb == null ? "NOT saved (its save number is taken)." : MaleficLocked(_fHouse) ? "for sale for " + _fHouse.pb.price + " gold, the board on its front door." : _fHouse.Bought ? "yours." : "open to anyone (F1).")
                + hid;
        }
    }
}
