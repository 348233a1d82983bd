using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using AlveLia;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        // ========================================================================
        // Kicia Bay and Coffee Island - the Japanese-style house, its dock and its garden.
        // ========================================================================

        // The house on the small island west of the lumber yard, its dock, and the three beds of
        // its garden. The house is tried again half a minute after a failed build.
        private void KiciaHomeTick()
        {
            if (_kHouse == null || _kiciaFrame == null || _kiciaFarm == null || _kiciaFarm.terr == null) return;
            Transform fr = _kiciaFrame;
            Terrain terr = _kiciaFarm.terr;
            if (!IslandLoad.Near(fr)) return;
            if (_kiciaHouseGo == null)
            {
                if (!IslandLoad.Due(ref _kiciaHouseTry, ref _kiciaHouseSeen, KiciaIsland, 30f)) return;
                if (!IslandLoad.BuildTurn()) { _kiciaHouseTry = 0f; return; }
                try
                {
                    // The dock runs out from the porch's side along the house's middle line, where
                    // the islet's ferns leave a walk; the garden lies on the other side.
                    string how = BuildJapHome(fr, terr, KiciaHouseX, KiciaHouseZ, KiciaHouseYaw, _kHouse,
                        KiciaDockName, KdDockLen, KdDockRun, 0f, KdYardRun, _kiciaFarm, out GameObject go,
                        out _, false, false);
                    _kiciaHouseGo = go;
                    Logger.LogInfo("CalvoTix: Kicia Bay's house built - " + how);
                }
                catch (Exception ex)
                {
                    // What was half built is unparented before Destroy, so the retry's Find does
                    // not meet it.
                    foreach (string junk in new string[] { KiciaHouseName, KiciaDockName })
                    {
                        Transform bad = fr.Find(junk);
                        if (bad != null) { bad.SetParent(null, false); Destroy(bad.gameObject); }
                    }
                    _kiciaHouseGo = null;
                    _kHouse.building = null;
                    _kHouse.sign = null;
                    if (_kiciaHouseNotes++ < 4) Logger.LogWarning("CalvoTix: building Kicia Bay's house - " + ex.Message + " - tried again in half a minute.\n" + ex.StackTrace);
                }
                return;
            }
            EstateTickOne(_kHouse);
            PlotState[] ps = _kiciaFarm.state;
            if (ps == null || ps.Length <= KiciaGardenPlot || ps[KiciaGardenPlot] == null) return;
            // Leaving play resets the clock: the garden is marked the owner's after 10 seconds of
            // unbroken play with the house bought, as Lion's Fang's grove is. Checking !owned makes
            // this happen once.
            if (!GameState.playing) _kiciaPlaySince = -1f; else if (_kiciaPlaySince < 0f) _kiciaPlaySince = Time.time;
            if (KiciaHouseOwned && _kiciaPlaySince >= 0f && Time.time - _kiciaPlaySince > 10f && !ps[KiciaGardenPlot].owned)
            {
                OnSite(_kiciaFarm, () =>
                {
                    _plots[KiciaGardenPlot].owned = true;
                    FarmPack();
                    Logger.LogInfo("CalvoTix: Kicia Bay's house garden - yours with the house: sow it from the book.");
                });
            }
            // The beds show what the garden grows, and are laid again whenever its crop or its
            // being ploughed and empty changes.
            int crop = ps[KiciaGardenPlot].crop;
            bool bare = false;
            OnSite(_kiciaFarm, () => { bare = FieldBare(KiciaGardenPlot); });
            if (_kiciaBedsGo != null && crop == _kiciaBedsCrop && bare == _kiciaBedsBare) return;
            if (!IslandLoad.BuildTurn()) return;
            if (_kiciaBedsGo != null) { _kiciaBedsGo.transform.SetParent(null, false); Destroy(_kiciaBedsGo); }
            // Recorded and made before the try, so beds that throw are not laid again every tick.
            _kiciaBedsCrop = crop;
            _kiciaBedsBare = bare;
            _kiciaBedsGo = new GameObject("Sailwind Farming (Kicia Bay house garden)");
            _kiciaBedsGo.transform.SetParent(fr, false);
            try { Logger.LogInfo("CalvoTix: Kicia Bay's house garden - " + KiciaGardenBeds(_kiciaBedsGo.transform, fr, terr, bare || crop < 0 || crop >= Lines.Length ? -1 : crop)); }
            catch (Exception ex) { Logger.LogWarning("CalvoTix: Kicia Bay's house garden - " + ex.Message + "\n" + ex.StackTrace); }
        }

        // The garden's three raised beds behind the house (KiciaBeds, in the house's axes): two
        // courses of planks on corner posts, the soil, and the crop on it (none for -1).
        private string KiciaGardenBeds(Transform field, Transform fr, Terrain terr, int crop)
        {
            Transform beds = new GameObject("raised beds").transform;
            beds.SetParent(field, false);
            beds.localPosition = new Vector3(KiciaHouseX, 0f, KiciaHouseZ);
            beds.localRotation = Quaternion.Euler(0f, KiciaHouseYaw, 0f);
            Func<float, float, float> ground = (x, z) =>
            {
                Vector3 world = beds.TransformPoint(new Vector3(x, 0f, z));
                return terr.SampleHeight(world) + terr.transform.position.y - beds.position.y;
            };
            Material planks = FeyWood("fir_trim.jpg");
            bool firWood = planks != null;
            if (!firWood) planks = _farmTimber;
            Material soil = Mat(_farmSh, Mottled(128, new Color32(78, 56, 40, 255), 10f, 8, 2731, 0.04f));
            Mb timber = firWood ? new Mb(3.6f, 0.9f, false) : new Mb(1.6f, true);
            Mb earth = new Mb(1.2f, false);
            int plants = 0, bed = 0;
            foreach (float[] box in KiciaBeds)
            {
                float x0 = box[0], x1 = box[1], z0 = box[2], z1 = box[3];
                float[] corners = { ground(x0, z0), ground(x1, z0), ground(x0, z1), ground(x1, z1) };
                // The foot is the corners' mean, so a bed on a slope sits into it on the high side;
                // the posts reach 0.05 under the lowest corner.
                float foot = (corners[0] + corners[1] + corners[2] + corners[3]) * 0.25f;
                float low = Mathf.Min(Mathf.Min(corners[0], corners[1]), Mathf.Min(corners[2], corners[3]));
                for (int course = 0; course < 2; course++)
                {
                    // Each course is 0.16 tall, built 0.006 short so the two share no face.
                    float bottom = foot + course * 0.16f, top = bottom + 0.16f - 0.006f;
                    timber.Timber(V(x0, bottom, z0), V(x1, top, z0 + 0.04f));
                    timber.Timber(V(x0, bottom, z1 - 0.04f), V(x1, top, z1));
                    timber.Timber(V(x0, bottom, z0 + 0.04f), V(x0 + 0.04f, top, z1 - 0.04f));
                    timber.Timber(V(x1 - 0.04f, bottom, z0 + 0.04f), V(x1, top, z1 - 0.04f));
                }
                foreach (float px in new float[] { x0 + 0.04f, x1 - 0.04f - 0.07f })
                    foreach (float pz in new float[] { z0 + 0.04f, z1 - 0.04f - 0.07f })
                        timber.Timber(V(px, Mathf.Min(low, foot) - 0.05f, pz), V(px + 0.07f, foot + 0.35f, pz + 0.07f));
                earth.Face(V(x0 + 0.04f, foot + 0.27f, z0 + 0.04f), V(x0 + 0.04f, foot + 0.27f, z1 - 0.04f), V(x1 - 0.04f, foot + 0.27f, z1 - 0.04f),
                    V(x1 - 0.04f, foot + 0.27f, z0 + 0.04f), Vector3.up, Vector3.right, Vector3.forward);
                BoxCol(beds, "garden bed", V(x0, foot - 0.2f, z0), V(x1, foot + 0.27f, z1));
                if (crop >= 0)
                {
                    // The planting area lies 0.14 in from the planks, in the frame, where the
                    // field holding the plants stands unturned.
                    Func<float, float, Vector2> toFrame = (x, z) =>
                    {
                        Vector3 local = fr.InverseTransformPoint(beds.TransformPoint(new Vector3(x, 0f, z)));
                        return new Vector2(local.x, local.z);
                    };
                    Vector2[] inner = { toFrame(x0 + 0.14f, z0 + 0.14f), toFrame(x0 + 0.14f, z1 - 0.14f), toFrame(x1 - 0.14f, z1 - 0.14f), toFrame(x1 - 0.14f, z0 + 0.14f) };
                    float soilTop = foot + 0.27f + beds.position.y - fr.position.y;
                    int rows;
                    // A fixed seed by crop and bed, so a bed looks the same each time it is laid.
                    plants += CropRows(field, inner, crop, (x, z) => soilTop, new System.Random(2700 + crop * 7 + bed * 101), out rows, null);
                }
                bed++;
            }
            timber.Make(beds, "garden bed planks", planks);
            earth.Make(beds, "garden bed soil", soil);
            // The beds run from 12.6 to 17.1 behind the house; 4 m round their middle takes in all
            // three.
            int cleared = ClearGrassAround(terr, beds.TransformPoint(new Vector3(0f, 0f, 14.85f)), 4f);
            return "three raised beds behind the house, " + (crop < 0 ? "ploughed and empty" : Lines[crop].name.ToLower() + " (" + plants + " plants)")
                + ", " + cleared + " tuft(s) of grass cleared round them.";
        }

        // The Japanese-style house (BuildKiciaHouse) at (x, z) in the frame, turned yaw, on its
        // ground, with a dock: its foot walkX along the house and dockRun out from its side wall,
        // behind the house (+z in its axes) or on the porch's side, and the pier dockLen from there
        // to its T head. The porch's steps lead to a yard whose foot, yardX past them, is kept in
        // _japYardFoot. With book, the site's farm book lies on a table at the dock's foot.
        private string BuildJapHome(Transform fr, Terrain terr, float x, float z, float yaw, MaleficEstate estate,
            string dockName, float dockLen, float dockRun, float walkX, float yardX, FarmSite farm,
            out GameObject go, out Transform dock, bool dockBehind, bool book)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            Vector3 mid = new Vector3(x, 0f, z);
            // A point in the house's own axes, in the frame.
            Func<float, float, Vector3> At = (hx, hz) => mid + turn * new Vector3(hx, 0f, hz);
            // The ground under the walls, every 0.75 m or so.
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i <= 10; i++)
                for (int k = 0; k <= 10; k++)
                {
                    Vector3 p = At(Mathf.Lerp(-KhHX, KhHX, i / 10f), Mathf.Lerp(-KhHZ, KhHZ, k / 10f));
                    float g = FrameGround(terr, fr, p.x, p.z);
                    lo = Mathf.Min(lo, g);
                    hi = Mathf.Max(hi, g);
                }
            // The floor stands KhFloorUp over the highest ground. Within 0.2 m the ground counts as
            // flat: the house stands on its footing stones with its own door steps. Otherwise its
            // posts run down to the ground and the steps are laid here.
            float floor = hi + KhFloorUp;
            bool flat = hi - lo <= 0.2f;
            Func<float, float, float> ground = (hx, hz) => { Vector3 p = At(hx, hz); return FrameGround(terr, fr, p.x, p.z) - floor; };
            go = BuildKiciaHouse(fr, new Vector3(x, floor, z), yaw, estate, flat ? null : ground);
            Transform h = go.transform;

            int stepsLaid = 0;
            // The porch's steps run out this far; on flat ground its stepping stones end 2.7 m out.
            float porchRun = 2.7f;
            if (!flat)
            {
                Material stoneMat = Mat(_farmSh != null ? _farmSh : Shader.Find("Standard"), Mottled(64, new Color32(124, 120, 114, 255), 10f, 6, 2717, 0.02f));
                Mb stones = new Mb(1f, false);
                float porchMid = (-3.75f + 0.06f + KhNotchX + 0.06f) * 0.5f;
                // A stair of stone blocks from a doorway's sill (at c on the wall, o outwards, t
                // along it, half hw wide) down to the ground: one block a 0.18 m rise or less, 1 to
                // 8 of them, the lowest the widest. It returns how far out it reaches.
                Func<Vector2, Vector2, float, float> stair = (c, o, hw) =>
                {
                    Vector2 t = new Vector2(o.y, -o.x);
                    float g = ground(c.x + o.x * 0.6f, c.y + o.y * 0.6f);
                    if (g >= -0.12f) return 0f;
                    int n = Mathf.Clamp(Mathf.CeilToInt(-g / 0.18f), 1, 8);
                    float rise = -g / n;
                    for (int k = 1; k <= n; k++)
                    {
                        // Block k is buried 0.3 and reaches out (n - k + 1) x 0.3; its top is one
                        // rise higher than the one before, the last one rise under the sill.
                        Vector2 a = c - t * hw, b = c + t * hw + o * ((n - k + 1) * 0.3f);
                        stones.Box(V(a.x, g - 0.3f, a.y), V(b.x, g + (k - 1) * rise, b.y));
                        BoxCol(h, "house step", V(a.x, g - 0.3f, a.y), V(b.x, g + (k - 1) * rise, b.y));
                    }
                    Vector2 f = c + o * (n * 0.3f + 0.15f);
                    // One ramp over the blocks lets a walker climb without catching on their edges.
                    Ramp(h, "house steps", V(f.x, g, f.y), V(c.x, 0f, c.y), V(t.x, 0f, t.y), 2f * hw, 0.1f);
                    stepsLaid += n;
                    return n * 0.3f + 0.15f;
                };
                stair(new Vector2(-3.75f, (KhFrontPosts[0] + KhFrontPosts[1]) * 0.5f), new Vector2(-1f, 0f), (KhFrontPosts[1] - KhFrontPosts[0]) * 0.5f - KhPostHalf);
                stair(new Vector2((-3.75f + 0.06f + KhBackPosts[0]) * 0.5f, KhHZ), new Vector2(0f, 1f), (KhBackPosts[0] + 3.75f - 0.06f) * 0.5f - KhPostHalf);
                porchRun = Mathf.Max(0.5f, stair(new Vector2((-3.75f + 0.06f + porchMid) * 0.5f, KhNotchZ), new Vector2(0f, -1f), (porchMid + 3.75f - 0.06f) * 0.5f - KhPostHalf));
                stones.Make(h, "house steps", stoneMat);
            }
            // The yard's foot: yardX on past the porch's steps, in the frame.
            Vector3 yard = At(-3.1f, KhNotchZ - porchRun - yardX);
            _japYardFoot = new Vector2(yard.x, yard.z);

            // The dock: its foot dockRun out from the side wall, the pier running straight away
            // from the house. The head is CiHeadLen long, so a lamp 8.1 m out on either arm
            // stands on it.
            float side = dockBehind ? 1f : -1f;
            Vector3 foot = At(walkX, side * (KhHZ + dockRun));
            Vector3 away = turn * new Vector3(0f, 0f, side);
            float heading = Mathf.Atan2(away.z, away.x) * Mathf.Rad2Deg;
            Transform island = fr.parent;
            Material wet = Mat(_farmSh, Mottled(64, new Color32(128, 118, 104, 255), 10f, 6, 223, 0.02f));
            dock = BuildDockAt(fr, dockName, foot.x, KdDockDeck, foot.z, heading, dockLen, terr,
                island != null ? island.parent : null, _farmSh, _farmTimber, FeyWood("fir_floor.jpg") ?? _farmBoards, wet,
                null, false, island, 0, 0f, true, false, CiHeadLen, 0f, 0f, false).transform;
            string bookSaid = "";
            if (book && farm != null)
            {
                // A small table at the pier's foot, to one side, and the book on it - a child of
                // the dock itself, as "farm book". _bookAt keeps the site's own book.
                Transform table = new GameObject("book table").transform;
                table.SetParent(dock, false);
                table.localPosition = V(1.4f, 0f, 0.8f);
                Mb legs = new Mb(3.6f, 0.9f);
                legs.Timber(V(-0.4f, 0.69f, -0.3f), V(0.4f, 0.73f, 0.3f));
                foreach (float fx in new float[] { -0.35f, 0.3f })
                    foreach (float fz in new float[] { -0.25f, 0.2f })
                        legs.Timber(V(fx, 0f, fz), V(fx + 0.05f, 0.691f, fz + 0.05f));
                legs.Make(table, "table", FeyWood("fir_trim.jpg") ?? _farmTimber);
                BoxCol(table, "book table", V(-0.4f, 0f, -0.3f), V(0.4f, 0.73f, 0.3f));
                Transform bookAt = _bookAt;
                ClosedBook(farm, dock, table.localPosition + V(0f, 0.73f, 0f), _farmSh, _farmTimber);
                _bookAt = bookAt;
                bookSaid = " The farm book lies on a table at the dock's foot.";
            }
            Vector3 head = foot + away * dockLen;
            int cleared = 0;
            try { cleared = ClearGrassAround(terr, h.position, 6.5f); }
            catch (Exception) { }
            return "at (" + x.ToString("F1") + ", " + z.ToString("F1") + "), turned " + yaw.ToString("F0") + ", its floor "
                + floor.ToString("F2") + " m over the sea (the ground under it " + lo.ToString("F2") + " to " + hi.ToString("F2") + "), "
                + (flat ? "on its footing stones, with its own door steps" : "its posts run down to the ground, " + stepsLaid + " stone step(s) at its doors")
                + "; the dock " + dockLen.ToString("F1") + " m from (" + foot.x.ToString("F1") + ", " + foot.z.ToString("F1") + "), its deck at "
                + dock.localPosition.y.ToString("F2") + ", " + (-FrameGround(terr, fr, head.x, head.z)).ToString("F1") + " m of water at its head; the yard's foot at ("
                + yard.x.ToString("F1") + ", " + yard.z.ToString("F1") + "); " + cleared + " tuft(s) of grass cleared round the house." + bookSaid;
        }

        // Shoji between s0 and s1 along a wall and y0 to y1 up it: P(s, y, d) places a point, d
        // across the wall's middle; outw is the paper's facing. The span is split into panels of
        // about 0.7 m (a bay of 1.3 m holds a pair), each with a frame of stiles and rails, a
        // lattice of thin bars over the paper, and a board of kick's height at its foot (none at 0).
        private static void KhShoji(Mb frame, Mb paper, Func<float, float, float, Vector3> P, Vector3 along, Vector3 outw,
            float s0, float s1, float y0, float y1, float kick)
        {
            const float stile = 0.035f, deep = 0.0195f, bar = 0.012f;
            int panels = Mathf.Max(1, Mathf.RoundToInt((s1 - s0) / 0.7f));
            float pw = (s1 - s0) / panels;
            for (int k = 0; k < panels; k++)
            {
                float a = s0 + k * pw, b = a + pw;
                frame.Timber(P(a, y0, -deep), P(a + stile, y1, deep));
                frame.Timber(P(b - stile, y0, -deep), P(b, y1, deep));
                frame.Timber(P(a + stile, y1 - stile, -deep), P(b - stile, y1, deep));
                // The bottom rail carries the kick board.
                frame.Timber(P(a + stile, y0, -deep), P(b - stile, y0 + stile + kick, deep));
                float pa = a + stile, pb = b - stile, qa = y0 + stile + kick, qb = y1 - stile;
                if (pb - pa < 0.05f || qb - qa < 0.05f) continue;
                // The paper in the middle plane, one face each way.
                paper.Face(P(pa, qa, 0f), P(pa, qb, 0f), P(pb, qb, 0f), P(pb, qa, 0f), outw, along, Vector3.up);
                paper.Face(P(pa, qa, 0f), P(pa, qb, 0f), P(pb, qb, 0f), P(pb, qa, 0f), -outw, along, Vector3.up);
                // The lattice: uprights about 0.22 apart and cross bars about 0.3 apart. The cross
                // bars stand a little less proud than the uprights, so their faces do not meet.
                int cols = Mathf.Max(1, Mathf.RoundToInt((pb - pa) / 0.22f));
                int rows = Mathf.Max(1, Mathf.RoundToInt((qb - qa) / 0.3f));
                for (int c = 1; c < cols; c++)
                {
                    float s = Mathf.Lerp(pa, pb, (float)c / cols);
                    frame.Timber(P(s - bar * 0.5f, qa, -bar), P(s + bar * 0.5f, qb, bar));
                }
                for (int r = 1; r < rows; r++)
                {
                    float y = Mathf.Lerp(qa, qb, (float)r / rows);
                    frame.Timber(P(pa, y - bar * 0.5f, -bar * 0.8f), P(pb, y + bar * 0.5f, bar * 0.8f));
                }
            }
        }

        // The top of the main roof's boards at x across the house: from KhRidgeY over the ridge it
        // falls KhT1 a metre out to KhS1, KhT2 on to KhS2 and KhT3 beyond, alike on both sides. At
        // the walls (KhHX) that is KhSkirtWall, where the skirt roof goes on.
        private static float KhMainTop(float x)
        {
            float d = Mathf.Abs(x - KhRidgeX);
            return KhRidgeY - KhT1 * Mathf.Min(d, KhS1) - KhT2 * Mathf.Clamp(d - KhS1, 0f, KhS2 - KhS1) - KhT3 * Mathf.Max(0f, d - KhS2);
        }

        // The top of the skirt roof d out from the wall line: KhSkirtWall at the wall, falling
        // KhSkirtT a metre out to KhSkirtIn and then KhLipT a metre over the lip to its edge.
        private static float KhSkirtTop(float d)
        {
            return KhSkirtWall - KhSkirtT * Mathf.Min(d, KhSkirtIn) - KhLipT * Mathf.Max(0f, d - KhSkirtIn);
        }

        // How much the skirt turns up toward a corner at a along a side of half-length half, d out:
        // nothing at the wall or along the middle of a side; from KhSkirtIn short of the wall's end
        // it rises as a square to the hip (|a| = half + d), where it reaches KhTip at the skirt's
        // outer edge (d = KhSkirtOut). Both sides meeting at a hip give the same lift there.
        private static float KhEaveLift(float a, float d, float half)
        {
            float t = Mathf.Clamp01((Mathf.Abs(a) - (half - KhSkirtIn)) / (d + KhSkirtIn));
            return KhTip * t * t * Mathf.Clamp01(d / KhSkirtOut);
        }

        // One face of a wall, depth into it, from sa to sb along it and y0 to y1 up it, with a round
        // hole of radius r about (cs, cy) cut in segs edges (as the window's lining is). Each edge
        // of the hole is joined to the rim straight out from the hole's middle, and a corner of the
        // rim that falls between two edges' rays is filled in.
        private static void KhRoundHole(Mb m, KhWall w, float depth, Vector3 nrm, float sa, float sb,
            float y0, float y1, float cs, float cy, float r, int segs)
        {
            Func<float, Vector2> rim = a =>
            {
                float c = Mathf.Cos(a), s = Mathf.Sin(a), t = float.MaxValue;
                if (c > 1e-5f) t = Mathf.Min(t, (sb - cs) / c);
                else if (c < -1e-5f) t = Mathf.Min(t, (sa - cs) / c);
                if (s > 1e-5f) t = Mathf.Min(t, (y1 - cy) / s);
                else if (s < -1e-5f) t = Mathf.Min(t, (y0 - cy) / s);
                return new Vector2(cs + c * t, cy + s * t);
            };
            Vector2[] corners = { new Vector2(sb, y0), new Vector2(sb, y1), new Vector2(sa, y1), new Vector2(sa, y0) };
            float[] cornerAt = new float[4];
            for (int k = 0; k < 4; k++)
            {
                // Angles from the hole's middle, 0 to 2 pi, as the edges run.
                float a = Mathf.Atan2(corners[k].y - cy, corners[k].x - cs);
                cornerAt[k] = a < 0f ? a + 2f * Mathf.PI : a;
            }
            Func<Vector2, Vector3> P = q => w.P(q.x, q.y, depth);
            for (int i = 0; i < segs; i++)
            {
                float a0 = i * 2f * Mathf.PI / segs, a1 = (i + 1) * 2f * Mathf.PI / segs;
                Vector2 h0 = new Vector2(cs + r * Mathf.Cos(a0), cy + r * Mathf.Sin(a0));
                Vector2 h1 = new Vector2(cs + r * Mathf.Cos(a1), cy + r * Mathf.Sin(a1));
                List<int> between = new List<int>();
                for (int k = 0; k < 4; k++) if (cornerAt[k] > a0 && cornerAt[k] < a1) between.Add(k);
                between.Sort((p, q) => cornerAt[p].CompareTo(cornerAt[q]));
                List<Vector2> chain = new List<Vector2> { rim(a0) };
                foreach (int k in between) chain.Add(corners[k]);
                chain.Add(rim(a1));
                // Fanned from the hole's edge at a0; the last triangle closes on its edge at a1.
                for (int k = 0; k + 1 < chain.Count; k++)
                    m.Poly(new[] { P(h0), P(chain[k]), P(chain[k + 1]) }, nrm, w.Along, Vector3.up);
                m.Poly(new[] { P(h0), P(chain[chain.Count - 1]), P(h1) }, nrm, w.Along, Vector3.up);
            }
        }

        // ========================================================================
        // Lion's Fang - the path from the house to the dock, and the dock's lamp.
        // ========================================================================

        // The path along LfPathPts, from the house's door down to the dock's foot, painted in the
        // ground's own path paint: full within LfPathHalf of its line, fading out over
        // LfPathFeather, and its grass taken off where it is full. In memory only.
        private string LfPath(Transform fr, Terrain terr)
        {
            TerrainData td = terr.terrainData;
            int layer = LayerNamed(td, new[] { "Sand Path", "Dirt", "Sand Cracked" });
            if (layer < 0) return "the ground has no path paint: no path drawn";
            Vector2[] pts = PolyOf(LfPathPts);
            float reach = LfPathHalf + LfPathFeather, length = 0f;
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            for (int i = 0; i < pts.Length; i++)
            {
                x0 = Mathf.Min(x0, pts[i].x - reach); x1 = Mathf.Max(x1, pts[i].x + reach);
                z0 = Mathf.Min(z0, pts[i].y - reach); z1 = Mathf.Max(z1, pts[i].y + reach);
                if (i > 0) length += Vector2.Distance(pts[i - 1], pts[i]);
            }
            Vector3 wLo = fr.TransformPoint(new Vector3(x0, 0f, z0)), wHi = fr.TransformPoint(new Vector3(x1, 0f, z1));
            Vector3 org = terr.transform.position, size = td.size;
            int res = td.alphamapResolution, layers = td.alphamapLayers;
            float cw = size.x / res, ch = size.z / res;
            int i0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(wLo.x, wHi.x) - org.x) / cw), 0, res - 1);
            int i1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(wLo.x, wHi.x) - org.x) / cw), 0, res - 1);
            int j0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(wLo.z, wHi.z) - org.z) / ch), 0, res - 1);
            int j1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(wLo.z, wHi.z) - org.z) / ch), 0, res - 1);
            int w = i1 - i0 + 1, h = j1 - j0 + 1;
            // A box wholly off the ground collapses to one row or column.
            if (w < 2 || h < 2) return "the path is not on this ground";
            float[,,] al = td.GetAlphamaps(i0, j0, w, h);
            int painted = 0;
            for (int z = 0; z < h; z++)
                for (int x = 0; x < w; x++)
                {
                    Vector3 p = fr.InverseTransformPoint(new Vector3(org.x + (i0 + x + 0.5f) * cw, fr.position.y, org.z + (j0 + z + 0.5f) * ch));
                    float t = 1f - Mathf.Clamp01((WayDist(pts, new Vector2(p.x, p.z)) - LfPathHalf) / LfPathFeather);
                    if (t <= 0.01f) continue;
                    // Smoothstep, and every layer scaled by 1 - t before the path's gets t, so a
                    // cell's weights keep their sum.
                    t = t * t * (3f - 2f * t);
                    for (int m = 0; m < layers; m++) al[z, x, m] *= 1f - t;
                    al[z, x, layer] += t;
                    painted++;
                }
            td.SetAlphamaps(i0, j0, al);
            int tufts = 0;
            int dw = td.detailWidth, dh = td.detailHeight, dp = td.detailPrototypes != null ? td.detailPrototypes.Length : 0;
            if (dw > 0 && dh > 0 && dp > 0)
            {
                float gw = size.x / dw, gh = size.z / dh;
                int d0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(wLo.x, wHi.x) - org.x) / gw), 0, dw - 1);
                int d1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(wLo.x, wHi.x) - org.x) / gw), 0, dw - 1);
                int e0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(wLo.z, wHi.z) - org.z) / gh), 0, dh - 1);
                int e1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(wLo.z, wHi.z) - org.z) / gh), 0, dh - 1);
                // Indexed [z, x] as the detail layers are: the cells on the path's full width.
                bool[,] on = new bool[e1 - e0 + 1, d1 - d0 + 1];
                for (int z = 0; z <= e1 - e0; z++)
                    for (int x = 0; x <= d1 - d0; x++)
                    {
                        Vector3 p = fr.InverseTransformPoint(new Vector3(org.x + (d0 + x + 0.5f) * gw, fr.position.y, org.z + (e0 + z + 0.5f) * gh));
                        on[z, x] = WayDist(pts, new Vector2(p.x, p.z)) <= LfPathHalf;
                    }
                for (int q = 0; q < dp; q++)
                {
                    int[,] map = td.GetDetailLayer(d0, e0, d1 - d0 + 1, e1 - e0 + 1, q);
                    bool changed = false;
                    for (int z = 0; z < map.GetLength(0); z++)
                        for (int x = 0; x < map.GetLength(1); x++)
                            if (map[z, x] != 0 && on[z, x]) { tufts += map[z, x]; map[z, x] = 0; changed = true; }
                    if (changed) td.SetDetailLayer(d0, e0, q, map);
                }
            }
            return "a path of " + length.ToString("F0") + " m from the house's door down to the dock's foot, painted in the ground's own '"
                + td.terrainLayers[layer].name + "' (" + (2f * LfPathHalf).ToString("F1") + " m wide, fading out over " + LfPathFeather.ToString("F1")
                + " m; " + painted + " paint cell(s)), " + tufts + " tuft(s) of grass taken off it, in memory only";
        }

        // A lamp post at the end of the dock's long south arm, on the head's inner edge, clear of
        // the cleats at the arm's tip and on its outer face: a post and bracket, and under the
        // bracket a lantern whose light and glass LfLantern turns on at dusk and off at dawn.
        private string LfDockLamp(Transform dock, Shader shader)
        {
            Transform fr = dock.parent;
            // The head stays LfDockLen out from (LfDockX, LfDockZ) even when the foot was carried up
            // the beach, so where it lies along the dock is read back through the frame.
            float head = fr != null ? dock.InverseTransformPoint(fr.TransformPoint(new Vector3(LfDockX + LfDockLen, LfDockDeck, LfDockZ))).x : LfDockLen;
            GameObject lamp = new GameObject("dock lamp (Sailwind Farming)");
            lamp.transform.SetParent(dock, false);
            lamp.transform.localPosition = V(head - 1.6f + 0.25f, 0f, -LfDockArmSouth + 0.4f);
            Shader sh = shader != null ? shader : Shader.Find("Standard");
            Material iron = Mat(sh, Mottled(32, new Color32(44, 42, 40, 255), 6f, 4, 6111, 0.02f));
            Material glass = new Material(sh) { name = "sailwind farming dock lantern glass", color = new Color(0.55f, 0.5f, 0.4f) };
            Mb wood = new Mb(3.6f, 0.9f);
            // The post goes down through the boards; the bracket reaches out over the water side.
            wood.Timber(V(-0.06f, -0.25f, -0.06f), V(0.06f, 2.5f, 0.06f));
            wood.Timber(V(0.06f, 2.38f, -0.04f), V(0.62f, 2.46f, 0.04f));
            KBeam(wood, V(0.05f, 1.95f, 0f), V(0.42f, 2.39f, 0f), Vector3.forward, 0.06f, 0.05f);
            wood.Make(lamp.transform, "lamp post", FeyWood("fir_trim.jpg") ?? _farmTimber);
            // The lantern hangs from the bracket's end: a rod, a cap, the glass in four corner rods
            // and a base.
            float cx = 0.5f, top = 2.22f, bottom = 1.86f;
            Mb cage = new Mb(1f, false);
            cage.Box(V(cx - 0.009f, top + 0.04f, -0.009f), V(cx + 0.009f, 2.38f, 0.009f));
            cage.Box(V(cx - 0.12f, top, -0.12f), V(cx + 0.12f, top + 0.04f, 0.12f));
            cage.Box(V(cx - 0.1f, bottom - 0.03f, -0.1f), V(cx + 0.1f, bottom, 0.1f));
            foreach (float ox in new float[] { -0.085f, 0.085f })
                foreach (float oz in new float[] { -0.085f, 0.085f })
                    cage.Box(V(cx + ox - 0.01f, bottom, oz - 0.01f), V(cx + ox + 0.01f, top, oz + 0.01f));
            cage.Make(lamp.transform, "lantern iron", iron);
            Mb pane = new Mb(1f, false);
            pane.Box(V(cx - 0.08f, bottom, -0.08f), V(cx + 0.08f, top, 0.08f));
            pane.Make(lamp.transform, "lantern glass", glass);
            GameObject lightGo = new GameObject("lantern light");
            lightGo.transform.SetParent(lamp.transform, false);
            lightGo.transform.localPosition = V(cx, (top + bottom) * 0.5f, 0f);
            Light light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.78f, 0.5f);
            light.range = 9f;
            light.intensity = 1.2f;
            light.shadows = LightShadows.None;
            // Off until the lantern's first look at the time.
            light.enabled = false;
            LfLantern lantern = lamp.AddComponent<LfLantern>();
            lantern.light = light;
            lantern.glass = glass;
            BoxCol(lamp.transform, "lamp post", V(-0.07f, 0f, -0.07f), V(0.07f, 2.5f, 0.07f));
            Vector3 at = fr != null ? fr.InverseTransformPoint(lamp.transform.position) : lamp.transform.localPosition;
            return "a lamp post at the end of the south arm (" + at.x.ToString("F1") + ", " + at.z.ToString("F1") + "), its lantern lit from half past four in the evening to half past seven in the morning";
        }

        // ========================================================================
        // Mount Malefic - the house and the barn for sale, the barn, and the deck.
        // ========================================================================

        // The farm house and the barn for sale: their switch, prices, save numbers and volumes.
        private void BindMalefic()
        {
            _maleficSale = Config.Bind("Mount Malefic farm", "House and barn for sale", true, "The farm house on Mount Malefic's north-west shore and the barn beside it can be bought like a house: a for sale board on the door, the doors shut until it is paid; once yours, things left in them are saved there. Off: their doors open to anyone (what was stored in them is kept).");
            _mHouse = new MaleficEstate
            {
                name = "Sailwind Farming (Mount Malefic house)", what = "the house", sale = _maleficSale,
                price = Config.Bind("Mount Malefic farm", "House price in gold", 600, new ConfigDescription("What the board on the house's door asks, in gold.", new AcceptableValueRange<int>(1, 100000))),
                number = SaveBlock.Adopted(Config, "Mount Malefic farm", "House save number", 239, "house", "the Mount Malefic house")
            };
            _mBarn = new MaleficEstate
            {
                name = "Sailwind Farming (Mount Malefic barn)", what = "the barn", sale = _maleficSale,
                price = Config.Bind("Mount Malefic farm", "Barn price in gold", 150, new ConfigDescription("What the board on the barn's door asks, in gold.", new AcceptableValueRange<int>(1, 100000))),
                number = SaveBlock.Adopted(Config, "Mount Malefic farm", "Barn save number", 240, "barn", "the Mount Malefic barn")
            };
            // The house's box is HouseHalf each way and 0.5 more, turned as the house stands. The
            // barn's is half its size plus 0.5 on each side and 1.2 before its doors.
            _mHouse.volume = TurnedRect(MaleficHouseAt[0], MaleficHouseAt[1], MaleficHouseYaw, -HouseHalf - 0.5f, HouseHalf + 0.5f, -HouseHalf - 0.5f, HouseHalf + 0.5f);
            _mBarn.volume = TurnedRect(MaleficBarnAt[0], MaleficBarnAt[1], MaleficBarnAt[2], -MaleficBarnAt[3] * 0.5f - 0.5f, MaleficBarnAt[3] * 0.5f + 1.2f, -MaleficBarnAt[4] * 0.5f - 0.5f, MaleficBarnAt[4] * 0.5f + 0.5f);
        }

        // The house's and the barn's save entries, each under its own save number, once the island
        // is there. A refused number marks the estate dead for this game.
        internal void EnsureMaleficEstates()
        {
            if (_mHouse == null) return;
            EnsureEstateEntries(new MaleficEstate[] { _mHouse, _mBarn }, () =>
            {
                Transform isl = null;
                try { if (Refs.islands != null && MaleficIsland < Refs.islands.Length) isl = Refs.islands[MaleficIsland]; }
                catch (Exception) { }
                if (isl == null)
                {
                    GameObject f = GameObject.Find(MaleficIslandPath);
                    if (f != null) isl = f.transform;
                }
                return isl;
            }, "on Mount Malefic", "Mount Malefic farm");
        }

        // The save entries of a site's houses for sale, each under its own save number, once the
        // site's island is there (where: "on Mount Malefic"; section: the settings' F1 section).
        private void EnsureEstateEntries(MaleficEstate[] estates, Func<Transform> island, string where, string section)
        {
            if (SaveLoadManager.instance == null) return;
            foreach (MaleficEstate e in estates)
            {
                if (e == null || e.go != null || e.dead) continue;
                Transform isl = island();
                // With no island neither can be made; a later call tries again.
                if (isl == null) return;
                SaveableObject[] table = SaveLoadManager.instance.GetCurrentObjects();
                int n = e.number.Value;
                string label = e.what + " " + where;
                if (table == null || n <= 0 || n >= table.Length)
                {
                    Logger.LogWarning("CalvoTix: the save table has " + (table == null ? 0 : table.Length) + " places; number " + n + " is outside it - " + label + " cannot be saved.");
                    e.dead = true;
                    continue;
                }
                if (n >= 241 && n <= 246)
                {
                    Logger.LogWarning("CalvoTix: save number " + n + " is one of 241 to 246, kept for ships' parts moved off the game's houses' numbers - " + label + " is NOT for sale. Choose a number outside them in F1 > " + section + " and restart.");
                    e.dead = true;
                    continue;
                }
                string set = NumberSetFor(n, e);
                if (set != null)
                {
                    Logger.LogWarning("CalvoTix: save number " + n + " is " + set + " - " + label + " is NOT for sale. Give it its own number in F1 > " + section + " and restart.");
                    e.dead = true;
                    continue;
                }
                if (table[n] != null)
                {
                    Logger.LogWarning("CalvoTix: save number " + n + " is already held by '" + table[n].name + "' - " + label + " is NOT for sale. Choose another number in F1 > " + section + " and restart.");
                    e.dead = true;
                    continue;
                }
                GameObject go = null;
                try
                {
                    // Inactive until every part is set, so none of them wakes half set up.
                    go = new GameObject(e.name);
                    go.SetActive(false);
                    go.transform.SetParent(isl, false);
                    Vector3 ls = isl.lossyScale;
                    // Cancels the island's scale, so the entry's metres are the world's.
                    go.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x), 1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));
                    go.transform.rotation = Quaternion.identity;
                    go.transform.position = isl.position;
                    try { go.tag = "House"; }
                    catch (Exception te) { Logger.LogWarning("CalvoTix: the 'House' tag - " + te.Message + " (things left in " + label + " will not be kept)."); }
                    SaveableObject so = go.AddComponent<SaveableObject>();
                    so.sceneIndex = n;
                    so.dontLoadPosition = true;
                    PurchasableBoat pb = go.AddComponent<PurchasableBoat>();
                    pb.price = e.price.Value;
                    pb.isHouse = true;
                    GameObject ui = new GameObject(e.what + " sale");
                    ui.transform.SetParent(go.transform, false);
                    ui.SetActive(false);
                    pb.RegisterUI(ui);
                    BoatLocalItems li = go.AddComponent<BoatLocalItems>();
                    li.debugDisableAutoCache = true;
                    li.houseParentIsland = -1;
                    HouseVolume(go, e.what + " volume", e.volume, e.y0, e.y1);
                    go.SetActive(true);
                    e.go = go; e.so = so; e.pb = pb; e.li = li;
                    Logger.LogInfo("CalvoTix: " + label + " holds save number " + n + " (price " + pb.price + " gold)" + (table[n] == so ? "." : " - but the table shows '" + (table[n] == null ? "nothing" : table[n].name) + "' there."));
                }
                catch (Exception ex)
                {
                    e.dead = true;
                    // Unparented first, as Destroy only takes effect at the end of the frame.
                    if (go != null) { go.transform.SetParent(null, false); Destroy(go); }
                    Logger.LogWarning("CalvoTix: making the save entry of " + label + " - " + ex.Message + " - it is not for sale this game.\n" + ex.StackTrace);
                }
            }
        }

        // Mount Malefic's two houses for sale, each its own tick.
        private void MaleficEstateTick()
        {
            foreach (MaleficEstate e in new MaleficEstate[] { _mHouse, _mBarn })
                if (e != null) EstateTickOne(e);
        }

        // The barn beside the farm house, its doors toward the dock's foot.
        private void BuildMaleficBarn(Transform fr, Terrain terr)
        {
            BuildFarmBarn(fr, terr, MaleficBarnAt, _mBarn, "Mount Malefic");
            if (_mBarn.building == null) throw new Exception("the barn was not made");
            Transform bt = _mBarn.building.transform;
            float w = MaleficBarnAt[3], dp = MaleficBarnAt[4], low = 0f;
            // Six ground samples 0.12 m inside the footprint; low never rises above the floor.
            foreach (float x in new[] { -w * 0.5f + 0.12f, 0f, w * 0.5f - 0.12f })
                foreach (float z in new[] { -dp * 0.5f + 0.12f, dp * 0.5f - 0.12f })
                {
                    Vector3 p = bt.TransformPoint(new Vector3(x, 0f, z));
                    low = Mathf.Min(low, terr.SampleHeight(p) + terr.transform.position.y - bt.position.y);
                }
            string stands = low < -0.6f
                ? "on posts where the ground falls away (" + SageBarnPosts(bt, terr, w, dp) + " the ground " + (-low).ToString("F2") + " m under its floor at the lowest)"
                : "on levelled ground (within " + (-low).ToString("F2") + " m of its floor all round)";
            // No PurchasableBoat means no save entry, so that is looked at before the lock.
            string state = _mBarn.pb == null ? "open to anyone." : MaleficLocked(_mBarn) ? "for sale for " + _mBarn.pb.price + " gold." : _mBarn.Bought ? "yours." : "open to anyone (F1).";
            Logger.LogInfo("CalvoTix: Mount Malefic's barn stands beside the farm house - its middle at (" + MaleficBarnAt[0] + ", " + MaleficBarnAt[1]
                + "), turned " + MaleficBarnAt[2] + ", its doors toward the dock's foot, " + w + " by " + dp + " m, its floor at "
                + bt.localPosition.y.ToString("F2") + " m over the sea, " + stands + "; save number " + (_mBarn.number == null ? "?" : _mBarn.number.Value.ToString())
                + (_mBarn.pb == null ? " NOT held (see the lines above): things left in it are not kept" : "") + "; " + state);
        }

        // The dock has no steps at its foot: where one of the farm's ways meets it, boards carry
        // the way from the shore to the pier at its deck's height (MaleficDeckY), out over the low
        // ground until the ground comes up to the deck (8 m at most), on posts where they stand
        // high. A way ending on the pier meets it at its edge on the way's side; one passing its
        // foot meets it at the foot.
        private void MaleficDeck(Transform fr, Terrain terr)
        {
            Transform old = fr.Find("Sailwind Farming (Mount Malefic deck)");
            if (old != null) { old.SetParent(null, false); Destroy(old.gameObject); }
            Transform deck = new GameObject("Sailwind Farming (Mount Malefic deck)").transform;
            deck.SetParent(fr, false);
            Vector2 foot = new Vector2(MaleficDockAt[0], MaleficDockAt[1]);
            float hd = MaleficDockAt[2] * Mathf.Deg2Rad, len = MaleficDockAt[3];
            // The pier runs along dir from its foot, 2.6 m wide across side.
            Vector2 dir = new Vector2(Mathf.Cos(hd), Mathf.Sin(hd)), side = new Vector2(-dir.y, dir.x);
            List<string> made = new List<string>();
            foreach (Way way in MaleficWays())
            {
                // The way's point nearest the pier's middle line.
                int best = -1;
                float bestD = float.MaxValue;
                for (int i = 0; i < way.pts.Length; i++)
                {
                    Vector2 q = way.pts[i] - foot;
                    float along = Mathf.Clamp(Vector2.Dot(q, dir), 0f, len);
                    float d = Vector2.Distance(way.pts[i], foot + dir * along);
                    if (d < bestD) { bestD = d; best = i; }
                }
                // Only a way that comes to the pier: within its half-width and 1.5 m of its edge.
                if (best < 0 || bestD > 1.3f + way.half + 1.5f) continue;
                Vector2 p = way.pts[best], rel = p - foot;
                float at = Vector2.Dot(rel, dir);
                Vector2 meet, outward;
                if (at <= 0.3f)
                {
                    // Passing the foot: the boards meet the pier's shore end and run back along it.
                    meet = foot;
                    outward = -dir;
                }
                else
                {
                    // Ending on or beside the pier: its edge on the side the way comes from.
                    Vector2 prev = best > 0 ? way.pts[best - 1] : way.pts[Mathf.Min(best + 1, way.pts.Length - 1)];
                    float s = Vector2.Dot(prev - p, side) >= 0f ? 1f : -1f;
                    meet = foot + dir * Mathf.Min(at, len - 2f) + side * (s * 1.3f);
                    outward = side * s;
                }
                if (FrameGround(terr, fr, meet.x, meet.y) >= MaleficDeckY - 0.05f) { made.Add(way.name + ": the ground at the pier is up to its deck - none needed"); continue; }
                // Out from the pier in half metres until the ground comes up to the deck.
                float run = 1.5f;
                while (run < 8f && FrameGround(terr, fr, meet.x + outward.x * run, meet.y + outward.y * run) < MaleficDeckY - 0.05f) run += 0.5f;
                Vector2 land = meet + outward * run;
                float landY = Mathf.Min(MaleficDeckY, FrameGround(terr, fr, land.x, land.y) + 0.02f);
                BoardWalk(deck, fr, terr, new Vector3(land.x, landY, land.y), new Vector3(meet.x, MaleficDeckY, meet.y), 2f * way.half, "deck (" + way.name + ")");
                made.Add(way.name + ": " + run.ToString("F1") + " m of boards from (" + land.x.ToString("F1") + ", " + land.y.ToString("F1") + ")"
                    + (landY < MaleficDeckY - 0.01f ? ", rising " + (MaleficDeckY - landY).ToString("F2") + " m to the deck" : ""));
            }
            Logger.LogInfo("CalvoTix: Mount Malefic's deck - " + (made.Count == 0 ? "no way comes to the dock: none laid." : string.Join("; ", made.ToArray()) + "; the deck at " + MaleficDeckY + " m, the dock's."));
        }

        // The paint of an inside face of a wall (p one of its corners, n its normal, c its middle)
        // from the outside's own mapping, at the plaster's depth. A face whose middle lies past zi
        // (front or back) or xi (the sides) lies in that wall's thickness; where both hold, the one
        // it lies deeper in. The inner skin takes the paint straight through the wall; a reveal's
        // faces are unfolded out of the opening by their depth, so the paint turns in round the
        // opening's edge.
        private static Vector2 CavityUV(Vector3 p, Vector3 n, Vector3 c, float zi, float xi, Func<float, float, Vector2>[] wallUV)
        {
            bool alongX = Mathf.Abs(c.z) - zi >= Mathf.Abs(c.x) - xi;
            int k = alongX ? (c.z < 0f ? 0 : 1) : (c.x < 0f ? 2 : 3);
            float s = alongX ? p.x : p.z, y = p.y;
            // zi and xi lie 0.202 inside the outer faces, so this is the depth from the outside.
            float depth = Mathf.Max(0f, alongX ? zi + 0.202f - Mathf.Abs(p.z) : xi + 0.202f - Mathf.Abs(p.x));
            float run = alongX ? n.x : n.z;
            if (Mathf.Abs(run) > 0.5f) s += depth * Mathf.Sign(run);
            else if (Mathf.Abs(n.y) > 0.5f) y += depth * Mathf.Sign(n.y);
            return wallUV[k](s, y);
        }
    }
}
