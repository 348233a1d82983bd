/*
 * Builds plant geometry and crop fields from seeded random numbers. The three static tree builders
 * draw every size, angle and position from the System.Random they are given, so the same seed
 * always yields the same plant, and they emit geometry through Log and Card calls on their Mb
 * arguments. Crops stores the field root, shader and ground-height function in instance fields,
 * then plants every field through PlantField. PlantField reads those stored fields, so
 * RebuildField does nothing until Crops has set _fieldsRoot. RebuildChangedFields compares the
 * crop and bare state each field was built with against current plot data and rebuilds only the
 * fields that differ. CropMat caches one material per key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin
    {
        // Orange / apple tree: trunk, five or seven limbs with twigs, a flattened leaf crown and fruit cards on its outer shell.
        private static void FruitTree(Mb bark, Mb leaf, Mb fruit, System.Random rnd, float x, float z, float gy, bool orangeTree)
        {
            // The root starts 0.1 below the ground height gy, so the trunk base sits slightly
            // buried.
            Vector3 root = new Vector3(x, gy - 0.1f, z);
            float lean = 0.12f;
            float trunkH = orangeTree ? 1.9f : 2.3f;
            float radius = orangeTree ? 1.7f : 2.3f;
            float flat = orangeTree ? 0.85f : 0.55f;
            // Each horizontal offset is (r - 0.5) * 0.12, which lies in [-0.06, 0.06), so the fork
            // only drifts a few centimetres off vertical.
            Vector3 fork = root + new Vector3(((float)rnd.NextDouble() - 0.5f) * lean, trunkH, ((float)rnd.NextDouble() - 0.5f) * lean);
            bark.Log(root, fork, orangeTree ? 0.15f : 0.19f, 8);
            // A short leader rises from just below the fork: 0.7 for orange trees and 0.5 for
            // apple trees.
            bark.Log(fork - Vector3.up * 0.05f, fork + Vector3.up * (orangeTree ? 0.7f : 0.5f), 0.1f, 7);
            // The crown centre sits radius * flat * 0.6 above the fork: 1.7 * 0.85 * 0.6 = 0.867
            // for orange and 2.3 * 0.55 * 0.6 = 0.759 for apple.
            Vector3 crown = fork + Vector3.up * (radius * flat * 0.6f);
            int limbs = orangeTree ? 5 : 7;
            // This is an ellipsoid test with horizontal radius `radius` and vertical radius radius
            // * flat. The 0.72 threshold accepts points within about 0.85 of that shell. For
            // example, an orange point 1.4 out at crown height scores 1.96 / 2.89 = 0.68, so it
            // counts as inside.
            Func<Vector3, bool> inCrown = p => {
                Vector3 d = p - crown;
                return (d.x * d.x + d.z * d.z) / (radius * radius) + d.y * d.y / (radius * flat * radius * flat) < 0.72f;
            };
            for (int i = 0; i < limbs; i++) {
                // Limbs are spread evenly around the trunk, 1.257 rad apart for five limbs, and
                // each gets up to 0.6 rad of extra random turn.
                float ang = i * Mathf.PI * 2f / limbs + (float)rnd.NextDouble() * 0.6f;
                // Reach runs from 0.51 to 0.66 of the radius: 0.6 * 0.85 and 0.6 * 1.1.
                float reach = radius * 0.6f * (0.85f + 0.25f * (float)rnd.NextDouble());
                Vector3 tip = fork + new Vector3(Mathf.Cos(ang) * reach, (orangeTree ? 0.5f : 0.35f) + 0.45f * (float)rnd.NextDouble(), Mathf.Sin(ang) * reach);
                // A tip outside the crown is pulled 20% of the way toward the centre only once. It
                // is not re-tested, so it can still lie slightly outside.
                if (!inCrown(tip)) tip = crown + (tip - crown) * 0.8f;
                bark.Log(fork + Vector3.up * 0.1f, tip, orangeTree ? 0.06f : 0.075f, 6);
                // Each limb tries two twigs. Each twig starts 45–75% along the limb, points in a
                // random direction whose upward component is 0.3–1 before normalising, and is 0.38
                // * radius long. A twig is dropped when its end falls outside the crown, so a limb
                // ends up with zero to two twigs.
                for (int t = 0; t < 2; t++) {
                    Vector3 from = Vector3.Lerp(fork + Vector3.up * 0.1f, tip, 0.45f + 0.3f * (float)rnd.NextDouble());
                    Vector3 dir = new Vector3((float)rnd.NextDouble() * 2f - 1f, 0.3f + 0.7f * (float)rnd.NextDouble(), (float)rnd.NextDouble() * 2f - 1f).normalized;
                    Vector3 to = from + dir * (radius * 0.38f);
                    if (inCrown(to)) bark.Log(from, to, 0.03f, 4);
                }
            }
            int leafCount = orangeTree ? 190 : 160;
            float leafSize = orangeTree ? 0.62f : 0.7f;
            List<Vector3> leaves = new List<Vector3>(leafCount);
            for (int i = 0; i < leafCount; i++) {
                // This is rejection sampling. The vertical component is already scaled by flat,
                // and points outside the unit sphere retry the same index (i--), so the loop
                // always ends with exactly leafCount leaves.
                Vector3 s = new Vector3((float)rnd.NextDouble() * 2f - 1f, ((float)rnd.NextDouble() * 2f - 1f) * flat, (float)rnd.NextDouble() * 2f - 1f);
                if (s.sqrMagnitude > 1f) { i--; continue; }
                // Raising the distance to the 0.75 power pushes leaves toward the shell: 0.5
                // becomes 0.59 and 0.2 becomes 0.30.
                s = s.normalized * Mathf.Pow(s.magnitude, 0.75f);
                Vector3 pos = crown + s * radius;
                leaves.Add(pos);
                Vector3 n = (pos - crown).normalized;
                // u is a tangent to the outward normal n, turned a random amount about n.
                // Near-vertical normals are crossed with Vector3.right instead of Vector3.up,
                // because crossing n with a nearly parallel up vector would give an almost
                // zero-length tangent.
                Vector3 u = Quaternion.AngleAxis((float)rnd.NextDouble() * 360f, n) * Vector3.Cross(n, Mathf.Abs(n.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                Vector3 v = Vector3.Cross(n, u).normalized;
                leaf.Card(pos, u, v, leafSize + 0.25f * (float)rnd.NextDouble(), leafSize + 0.2f * (float)rnd.NextDouble());
            }
            // Each fruit is placed at a randomly drawn leaf position.
            int fruitCount = 44;
            float fruitSize = orangeTree ? 0.1f : 0.075f;
            for (int i = 0; i < fruitCount; i++) {
                Vector3 at = leaves[rnd.Next(leaves.Count)];
                // Leaves nearer the centre than 0.45 * radius are rejected and the draw retried,
                // so fruit only hangs in the outer shell. The loop ends only after 44 draws have
                // landed far enough out.
                if ((at - crown).magnitude < radius * 0.45f) { i--; continue; }
                // Each fruit hangs 0.14 below its leaf, with up to ±0.1 of horizontal jitter.
                Vector3 hang = at + Vector3.down * 0.14f + new Vector3(((float)rnd.NextDouble() - 0.5f) * 0.2f, 0f, ((float)rnd.NextDouble() - 0.5f) * 0.2f);
                // Two upright cards, 90° apart plus up to 60° of random turn each, form a cross at
                // the same point.
                foreach (float turn in new float[] { 0f, 90f }) {
                    Vector3 side = Quaternion.AngleAxis(turn + (float)rnd.NextDouble() * 60f, Vector3.up) * Vector3.right;
                    fruit.Card(hang, side, Vector3.up, fruitSize, fruitSize);
                }
            }
        }

        // Lime tree: a short trunk, five limbs, a small round crown and forty limes.
        private static void LimeTree(Mb bark, Mb leaf, Mb fruit, System.Random rnd, float x, float z, float gy)
        {
            Vector3 root = new Vector3(x, gy - 0.1f, z);
            Vector3 fork = root + new Vector3(((float)rnd.NextDouble() - 0.5f) * 0.12f, 1.35f, ((float)rnd.NextDouble() - 0.5f) * 0.12f);
            bark.Log(root, fork, 0.11f, 7);
            bark.Log(fork - Vector3.up * 0.05f, fork + Vector3.up * 0.5f, 0.07f, 6);
            Vector3 crown = fork + Vector3.up * 0.66300005f;
            Func<Vector3, bool> inCrown = p => {
                Vector3 d = p - crown;
                // The divisors are 1.3² and (1.3 * 0.85)², so this is FruitTree's ellipsoid test
                // with the same 0.72 threshold.
                return (d.x * d.x + d.z * d.z) / 1.6899998f + d.y * d.y / 1.221025f < 0.72f;
            };
            for (int i = 0; i < 5; i++) {
                float ang = i * Mathf.PI * 2f / 5f + (float)rnd.NextDouble() * 0.6f;
                // 0.78 is 0.6 * 1.3, so limbs reach 0.66–0.86 m. Unlike FruitTree, lime limbs get
                // no twigs.
                float reach = 0.78000003f * (0.85f + 0.25f * (float)rnd.NextDouble());
                Vector3 tip = fork + new Vector3(Mathf.Cos(ang) * reach, 0.4f + 0.35f * (float)rnd.NextDouble(), Mathf.Sin(ang) * reach);
                if (!inCrown(tip)) tip = crown + (tip - crown) * 0.8f;
                bark.Log(fork + Vector3.up * 0.08f, tip, 0.045f, 5);
            }
            List<Vector3> leaves = new List<Vector3>(150);
            for (int i = 0; i < 150; i++) {
                Vector3 s = new Vector3((float)rnd.NextDouble() * 2f - 1f, ((float)rnd.NextDouble() * 2f - 1f) * 0.85f, (float)rnd.NextDouble() * 2f - 1f);
                if (s.sqrMagnitude > 1f) { i--; continue; }
                s = s.normalized * Mathf.Pow(s.magnitude, 0.75f);
                Vector3 pos = crown + s * 1.3f;
                leaves.Add(pos);
                Vector3 n = (pos - crown).normalized;
                Vector3 u = Quaternion.AngleAxis((float)rnd.NextDouble() * 360f, n) * Vector3.Cross(n, Mathf.Abs(n.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                leaf.Card(pos, u, Vector3.Cross(n, u).normalized, 0.5f + 0.2f * (float)rnd.NextDouble(), 0.5f + 0.16f * (float)rnd.NextDouble());
            }
            for (int i = 0; i < 40; i++) {
                Vector3 at = leaves[rnd.Next(leaves.Count)];
                // 0.585 is 0.45 * 1.3, the same outer-shell rule as in FruitTree.
                if ((at - crown).magnitude < 0.585f) { i--; continue; }
                Vector3 hang = at + Vector3.down * 0.12f + new Vector3(((float)rnd.NextDouble() - 0.5f) * 0.16f, 0f, ((float)rnd.NextDouble() - 0.5f) * 0.16f);
                foreach (float turn in new float[] { 0f, 90f }) {
                    Vector3 side = Quaternion.AngleAxis(turn + (float)rnd.NextDouble() * 60f, Vector3.up) * Vector3.right;
                    // Lime cards are 0.062 wide and 0.08 tall, so each lime is slightly taller
                    // than it is wide.
                    fruit.Card(hang, side, Vector3.up, 0.062f, 0.08f);
                }
            }
        }

        // Banana palm: a bent pseudostem, ten to twelve arching fronds, a hanging bunch of six hands and the purple bud.
        private static void BananaPalm(Mb stem, Mb frond, Mb bunch, Mb bud, System.Random rnd, float x, float z, float gy)
        {
            // lean is a compass direction in radians, not an amount: the top is always offset 0.25
            // toward it.
            float lean = (float)rnd.NextDouble() * Mathf.PI * 2f;
            // Stem height varies between 2.2 and 2.8.
            float height = 2.2f + 0.6f * (float)rnd.NextDouble();
            Vector3 root = new Vector3(x, gy - 0.1f, z);
            Vector3 top = root + new Vector3(Mathf.Cos(lean) * 0.25f, height, Mathf.Sin(lean) * 0.25f);
            // The midpoint is pushed 0.08 toward lean + 1.5 rad, roughly a right angle from the
            // lean, so the two stem logs meet at a slight kink.
            Vector3 mid = Vector3.Lerp(root, top, 0.5f) + new Vector3(Mathf.Cos(lean + 1.5f) * 0.08f, 0f, Mathf.Sin(lean + 1.5f) * 0.08f);
            stem.Log(root, mid, 0.21f, 10);
            stem.Log(mid, top, 0.17f, 10);
            stem.Log(top, top + Vector3.up * 0.3f, 0.12f, 8);
            // rnd.Next(3) returns 0–2, which gives 10 to 12 fronds.
            int fronds = 10 + rnd.Next(3);
            float start = (float)rnd.NextDouble() * Mathf.PI * 2f;
            for (int i = 0; i < fronds; i++) {
                float ang = start + i * Mathf.PI * 2f / fronds + ((float)rnd.NextDouble() - 0.5f) * 0.4f;
                // Every fourth frond (indices 3, 7 and 11) droops from the start.
                bool drooping = i % 4 == 3;
                float rise = drooping ? -0.25f : 0.5f + 0.4f * (float)rnd.NextDouble();
                float length = 2f + 0.5f * (float)rnd.NextDouble();
                float width = 0.6f + 0.18f * (float)rnd.NextDouble();
                Vector3 outward = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                Vector3 side = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                Vector3 from = top + Vector3.up * 0.22f;
                // rise sets the launch angle. rise 0.5 gives equal outward and upward parts, about
                // 45°. rise 0.9 leaves only 0.1 outward, so the frond is nearly vertical. A
                // drooping frond gets 0.75 outward and 0.25 downward.
                Vector3 dir = (outward * (1f - Mathf.Abs(rise)) + Vector3.up * rise).normalized;
                float seg = length / 4f;
                // Each frond has four segments, and each segment gets a tapering rib log (radius
                // 0.026 down to 0.011) and a blade card.
                for (int s = 0; s < 4; s++) {
                    Vector3 to = from + dir * seg;
                    stem.Log(from, to, 0.026f - 0.005f * s, 5);
                    // The card is 8% longer than its segment so neighbouring blades overlap. The
                    // last segment narrows to 62% width.
                    frond.Card((from + to) * 0.5f, side, dir, s == 3 ? width * 0.62f : width, seg * 1.08f);
                    // The direction bends down after every segment: by 0.55 for drooping fronds,
                    // and by 0.26, 0.38, 0.50 and 0.62 in turn for the others, so the fronds arch.
                    dir = (dir + Vector3.down * (drooping ? 0.55f : 0.26f + 0.12f * s)).normalized;
                    from = to;
                }
            }
            float hangAng = (float)rnd.NextDouble() * Mathf.PI * 2f;
            Vector3 p0 = top + Vector3.up * 0.15f;
            // The bunch stalk bends out 0.45 toward hangAng while dropping 0.25, then falls 0.75,
            // then hangs straight down 0.4 to p3.
            Vector3 p1 = p0 + new Vector3(Mathf.Cos(hangAng) * 0.45f, -0.25f, Mathf.Sin(hangAng) * 0.45f);
            Vector3 p2 = p1 + new Vector3(Mathf.Cos(hangAng) * 0.1f, -0.75f, Mathf.Sin(hangAng) * 0.1f);
            Vector3 p3 = p2 + Vector3.down * 0.4f;
            stem.Log(p0, p1, 0.04f, 6);
            stem.Log(p1, p2, 0.035f, 6);
            stem.Log(p2, p3, 0.03f, 5);
            // Six hands are spaced from 5% to 95% along p1 to p2. f runs from 0 to 1, so hand size
            // shrinks from 0.38 to 0.32.
            for (int i = 0; i < 6; i++) {
                float f = i / 5f;
                Vector3 at = Vector3.Lerp(p1, p2, 0.05f + 0.9f * f);
                float size = 0.38f - 0.06f * f;
                // Successive hands turn 47° apart plus up to 20° of random turn, so the cards do
                // not line up.
                float spin = i * 47f + (float)rnd.NextDouble() * 20f;
                foreach (float turn in new float[] { 0f, 90f }) {
                    Vector3 across = Quaternion.AngleAxis(spin + turn, Vector3.up) * Vector3.right;
                    bunch.Card(at, across, Vector3.up, size, size * 0.6f);
                }
            }
            foreach (float turn in new float[] { 0f, 90f }) {
                // hangAng is in radians, so it is converted to degrees for AngleAxis. The bud
                // therefore faces along the stalk's bend.
                Vector3 across = Quaternion.AngleAxis(hangAng * Mathf.Rad2Deg + turn, Vector3.up) * Vector3.right;
                bud.Card(p3 - Vector3.up * 0.14f, across, Vector3.up, 0.17f, 0.3f);
            }
        }

        // Plants the eleven CalvoTix fields; returns a summary for the log.
        private string Crops(Transform o, Shader sh, Func<float, float, float> ground, System.Random rnd)
        {
            // These three fields are what PlantField and CropMat read on every later rebuild.
            _fieldsRoot = o;
            _fieldShader = sh;
            _fieldGround = ground;
            // Clearing the cache makes CropMat build fresh materials with the shader passed here.
            _cropMats.Clear();
            for (int i = 0; i < FieldCount; i++) {
                // Null objects and crop -1 mark every field as not yet built. PlantField then
                // fills in these entries along with _fieldBare.
                _fieldGo[i] = null;
                _fieldCrop[i] = -1;
            }
            List<Vector2[]> quads = new List<Vector2[]>();
            for (int i = 0; i < FieldCount; i++) quads.Add(FieldQuad(i));
            // PaintPlots receives every field outline at once, under the parent of o, and its
            // returned text is appended to the summary.
            string painted = PaintPlots(quads, o.parent);
            int plants = 0;
            StringBuilder names = new StringBuilder();
            for (int i = 0; i < FieldCount; i++) {
                plants += PlantField(i);
                // The crop name is listed even for a field that PlantField left ploughed.
                names.Append(i == 0 ? "" : ", ").Append(Lines[_plots[i].crop].name.ToLower());
            }
            return "eleven fields planted (" + names + "; " + plants + " plants; " + painted + ")";
        }

        private static Vector2[] FieldQuad(int plot)
        {
            switch (plot) {
            // Plots 0–3 take SaffronFields in reverse order. Plots 0–7 pass 1.5 to Inset, and the
            // tobacco plots pass 1.2.
            case 0: return Inset(SaffronFields[3], 1.5f);
            case 1: return Inset(SaffronFields[2], 1.5f);
            case 2: return Inset(SaffronFields[1], 1.5f);
            case 3: return Inset(SaffronFields[0], 1.5f);
            case 4:
            case 5:
            case 6: {
                // The big field split into three strips along its long side.
                Vector2[] big = Inset(BigField, 1.5f);
                // The strips cover 2–32%, 36–65% and 69–98% along edge 0→1, leaving 4% gaps
                // between strips and 2% margins at each end.
                float[][] strips = { new[] { 0.02f, 0.32f }, new[] { 0.36f, 0.65f }, new[] { 0.69f, 0.98f } };
                int s = plot - 4;
                Vector2 a = Vector2.Lerp(big[0], big[1], strips[s][0]);
                Vector2 b = Vector2.Lerp(big[0], big[1], strips[s][1]);
                Vector2 d = Vector2.Lerp(big[3], big[2], strips[s][0]);
                Vector2 c = Vector2.Lerp(big[3], big[2], strips[s][1]);
                // Points a and b lie on edge 0→1 and d and c on edge 3→2. Returning a, b, c, d
                // keeps the corner order of big, and PlantField relies on that order because it
                // runs rows from the 0→1 edge to the 3→2 edge.
                return new[] { a, b, c, d };
            }
            case 7: {
                Vector2[] lower = Inset(LowerField, 1.5f);
                // The corners are rotated by one, so PlantField's rows run along the other pair of
                // edges of this field.
                return new[] { lower[1], lower[2], lower[3], lower[0] };
            }
            case 8: return Inset(TobaccoFields[2], 1.2f);
            case 9: return Inset(TobaccoFields[0], 1.2f);
            // Plot 10 uses TobaccoFields[1], and any other index that reaches the default case
            // does too.
            default: return Inset(TobaccoFields[1], 1.2f);
            }
        }

        private void RebuildField(int plot)
        {
            // Out-of-range plots are ignored, as is any call made before Crops has set the field
            // root.
            if (plot < 0 || plot >= FieldCount || _fieldsRoot == null) return;
            int plants = PlantField(plot);
            Logger.LogInfo("CalvoTix: " + Plots[plot].name + (FieldBare(plot) ? " is ploughed and empty." : " now grows " + Lines[_plots[plot].crop].name.ToLower() + " (" + plants + " plants)."));
        }

        private void RebuildChangedFields()
        {
            // The first site that matches by reference identity gets its own field routine, and
            // the method returns. The per-field loop below runs only for the saffron farm.
            if (ReferenceEquals(_site, _gardenFarm)) { GardenFields(); return; }
            if (ReferenceEquals(_site, _grcFarm)) { GrcFields(); return; }
            if (ReferenceEquals(_site, _oasisFarm)) { OasisFields(); return; }
            if (ReferenceEquals(_site, _maleficFarm)) { MaleficFields(); return; }
            if (ReferenceEquals(_site, _feyFarm)) { FeyFields(); return; }
            if (ReferenceEquals(_site, _sageFarm)) { SageFields(); return; }
            if (ReferenceEquals(_site, _fireFishFarm)) { FireFishFields(); return; }
            if (ReferenceEquals(_site, _abbeyFarm)) { AbbeyFields(); return; }
            if (!ReferenceEquals(_site, _saffronFarm) || _fieldsRoot == null) return;
            for (int i = 0; i < FieldCount; i++) {
                // Fields never built are skipped.
                if (_fieldGo[i] == null) continue;
                // A field is rebuilt only when its crop, or its bare/planted state, differs from
                // what it was built with.
                if (_fieldCrop[i] != _plots[i].crop || _fieldBare[i] != FieldBare(i)) RebuildField(i);
            }
        }

        // An owned field with nothing planted lies ploughed (orchards and bushes never do).
        private bool FieldBare(int plot)
        {
            // A plot is bare only when it is in range, is not a tree or bush crop, is owned, and
            // has a negative planted value, which marks nothing planted.
            return plot >= 0 && plot < Plots.Length && !Plots[plot].tree && !OnBushes(plot) && _plots[plot].owned && _plots[plot].planted < 0;
        }

        private Material CropMat(string key)
        {
            Material mat;
            // A cached entry is reused only while the Unity object still exists, because a
            // destroyed material compares equal to null and is rebuilt here.
            if (_cropMats.TryGetValue(key, out mat) && mat != null) return mat;
            Shader sh = _fieldShader;
            // The shader falls back from _fieldShader to _farmSh and then to
            // Shader.Find("Standard"), and the result is stored so later calls skip this lookup.
            if (sh == null) {
                sh = _farmSh != null ? _farmSh : Shader.Find("Standard");
                _fieldShader = sh;
            }
            switch (key) {
            case "tobacco stalks":
                mat = Mat(sh, Mottled(16, new Color32(110, 140, 70, 255), 6f, 2, 201, 0f));
                break;
            case "tobacco leaves":
                mat = Cutout(sh, TobaccoLeafTex(64, 128), key, Color.white);
                break;
            case "tobacco flowers":
                mat = Cutout(sh, FlowerHeadTex(32, new Color32(232, 150, 190, 255)), key, Color.white);
                break;
            case "blue tobacco leaves":
                mat = Cutout(sh, PalmateLeafTex(128, new Color32(52, 88, 66, 255), new Color32(98, 140, 102, 255), 7), key, Color.white);
                break;
            case "blue tobacco sugar leaves":
                mat = Cutout(sh, PalmateLeafTex(64, new Color32(70, 118, 72, 255), new Color32(132, 176, 110, 255), 3), key, Color.white);
                break;
            case "blue tobacco buds":
                mat = Cutout(sh, BudTex(48, new Color32(104, 72, 130, 255), new Color32(58, 36, 78, 255), new Color32(204, 190, 212, 255), new Color32(214, 150, 88, 255)), key, Color.white);
                break;
            case "green tobacco leaves":
                mat = Cutout(sh, PalmateLeafTex(128, new Color32(46, 92, 38, 255), new Color32(112, 162, 70, 255), 7), key, Color.white);
                break;
            case "green tobacco sugar leaves":
                mat = Cutout(sh, PalmateLeafTex(64, new Color32(60, 110, 46, 255), new Color32(140, 186, 90, 255), 3), key, Color.white);
                break;
            case "green tobacco buds":
                mat = Cutout(sh, BudTex(48, new Color32(78, 122, 60, 255), new Color32(40, 72, 32, 255), new Color32(178, 206, 150, 255), new Color32(196, 70, 52, 255)), key, Color.white);
                break;
            case "carrot tops":
                mat = Cutout(sh, CarrotTex(64), key, Color.white);
                break;
            case "potato plants":
                mat = Cutout(sh, IvyTex(128, 77, new Color32(40, 92, 34, 255), new Color32(90, 146, 54, 255), 26, 0.12f, 0.18f), key, Color.white);
                break;
            case "cucumber vines":
                mat = Cutout(sh, CucumberTex(128), key, Color.white);
                break;
            case "cucumbers":
                mat = Mat(sh, Mottled(16, new Color32(58, 112, 40, 255), 6f, 2, 171, 0f));
                break;
            case "sweet potato vines":
                mat = Cutout(sh, SweetPotatoTex(128), key, Color.white);
                break;
            case "ridges":
                mat = Mat(sh, SoilTex(256, 77));
                break;
            case "cucumber stakes":
                mat = Mat(sh, Mottled(32, new Color32(150, 128, 96, 255), 10f, 4, 181, 0.03f));
                break;
            case "wheat":
                mat = Cutout(sh, WheatTex(64, 128), key, Color.white);
                break;
            case "cabbage leaves":
                mat = Cutout(sh, CabbageLeafTex(64), key, Color.white);
                break;
            case "cabbage heads":
                mat = Mat(sh, Mottled(16, new Color32(166, 190, 122, 255), 8f, 2, 951, 0f));
                break;
            case "pea vines":
                mat = Cutout(sh, PeaVineTex(128), key, Color.white);
                break;
            case "tea bushes":
                mat = Cutout(sh, IvyTex(128, 191, new Color32(30, 70, 34, 255), new Color32(64, 112, 52, 255), 60, 0.05f, 0.09f), key, Color.white);
                break;
            case "rice":
                // Rice reuses the wheat texture, tinted green.
                mat = Cutout(sh, WheatTex(64, 128), key, new Color(0.56f, 0.86f, 0.36f));
                break;
            case "mushroom stems":
                mat = Mat(sh, Mottled(16, new Color32(222, 212, 192, 255), 5f, 2, 241, 0f));
                break;
            case "cave mushroom caps":
                mat = Mat(sh, Mottled(32, new Color32(196, 178, 150, 255), 10f, 3, 243, 0.03f));
                break;
            case "field mushroom caps":
                mat = Mat(sh, Mottled(32, new Color32(138, 98, 66, 255), 12f, 3, 245, 0.05f));
                break;
            default:
                // Any key not listed gets a plain grey mottled material, which is still cached
                // under that key.
                mat = Mat(sh, Mottled(16, new Color32(120, 120, 120, 255), 4f, 2, 1, 0f));
                break;
            }
            _cropMats[key] = mat;
            return mat;
        }

        // (Re)builds one field: ploughed ridges when bare, otherwise its crop rows; returns the number of plants.
        private int PlantField(int plot)
        {
            if (_fieldGo[plot] != null) {
                // Unity's Destroy takes effect later, so the old object is detached first to leave
                // the field root immediately and avoid any overlap with the new one.
                _fieldGo[plot].transform.SetParent(null, false);
                Destroy(_fieldGo[plot]);
                _fieldGo[plot] = null;
            }
            int crop = _plots[plot].crop;
            bool bare = FieldBare(plot);
            GameObject go = new GameObject("field " + (plot + 1) + " (" + (bare ? "ploughed" : Lines[crop].name.ToLower()) + ")");
            go.transform.SetParent(_fieldsRoot, false);
            _fieldGo[plot] = go;
            _fieldCrop[plot] = crop;
            _fieldBare[plot] = bare;
            Transform parent = go.transform;
            Func<float, float, float> ground = _fieldGround;
            // The seed depends only on plot and crop; plot 2 with crop 4 gives 500 + 62 + 28 =
            // 590. Replanting the same crop therefore rebuilds an identical field.
            System.Random rnd = new System.Random(500 + plot * 31 + crop * 7);
            Vector2[] quad = FieldQuad(plot);
            if (bare) {
                Mb ridges = new Mb(1.3f, false);
                // There is one ridge per 0.8 of the 0→1 edge, with at least one ridge; a 10 m edge
                // gives 12 ridges.
                int rows = Mathf.Max(1, Mathf.FloorToInt(Vector2.Distance(quad[0], quad[1]) / 0.8f));
                for (int r = 0; r < rows; r++) {
                    // Ridges sit at row centres (r + 0.5) / rows, so none falls on the field
                    // border.
                    float t = (r + 0.5f) / rows;
                    Ridge(ridges, ground, Vector2.Lerp(quad[0], quad[1], t), Vector2.Lerp(quad[3], quad[2], t), 0.62f, 0.2f);
                }
                ridges.Make(parent, "ploughed rows", CropMat("ridges"));
                PaintCrocus(new List<Vector2[]> { quad }, _fieldsRoot.parent, 0);
                ClearFieldGrass(quad, _fieldsRoot.parent);
                // A ploughed field counts as zero plants.
                return 0;
            }
            int rowCount;
            int plants = CropRows(parent, quad, crop, ground, rnd, out rowCount, null);
            // Crop 4 paints along the planted rows using rowCount from CropRows, and only for that
            // crop is the painted count added to the plant total.
            int crocus = crop == 4 ? PaintCrocusRows(quad, rowCount, _fieldsRoot.parent) : PaintCrocus(new List<Vector2[]> { quad }, _fieldsRoot.parent, 0);
            return plants + (crop == 4 ? crocus : 0);
        }

        // Spacing between plants in a row, m.
        private static float CropPitch(int crop)
        {
            // Explicit crop indices take priority, so the tea, coffee and rice checks below apply
            // only to crops not listed in this switch.
            switch (crop) {
            case 16: return 1.15f;
            case 15: return 0.72f;
            case 13: return 0.32f;
            case 11: return 1f;
            case 10: return 0.9f;
            case 9: return 0.7f;
            case 4: return 0.8f;
            case 3: return 0.8f;
            case 2: return 0.7f;
            case 1: return 1.1f;
            case 0: return 0.8f;
            }
            if (IsTea(crop)) return 1.3f;
            if (crop == CoffeeLine) return 0.8f;
            if (crop == RiceLine) return 0.4f;
            // Every other crop is spaced at 0.9.
            return 0.9f;
        }
    }
}
