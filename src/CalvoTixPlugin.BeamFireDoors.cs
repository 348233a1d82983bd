/*
 * Drives a lighthouse at runtime and builds pieces of an outpost from code. Each frame the beam
 * pivot spins, its spot lights and cone brightness follow the night factor and the game's fog
 * density, and a camera-facing flash glows when the viewer stands outdoors near the beam's line.
 * The beam strip and the soft round particle sprite are drawn pixel by pixel into textures. Static
 * helpers add a rising particle fire, ring walls with an optional doorway and colliders, and
 * triangle-fan roofs. The door builder makes hinged leaves carrying an OutpostDoor with shut and
 * open rotations, and the dock builder finds the oasis island before handing off to BuildDockAt.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Per-frame update that takes a 0..1 night factor. It toggles the beam, turns it, dims the
        /// spot lights, recolours the cone mesh from fog density, then places and scales the glow
        /// flash toward the main camera. _beamLit and _nextFogNote carry state between calls.
        /// </summary>
        void BeamTick(float night)
        {
            // _beamTurn is the seconds per turn and becomes a divisor below, so values near zero
            // switch the beam off instead.
            bool on = _beamPivot != null && _beamTurn.Value > 0.01f && night > 0.05f;
            // SetActive is called only when the wanted state differs from the current one.
            if (_beamPivot != null && _beamPivot.gameObject.activeSelf != on) _beamPivot.gameObject.SetActive(on);
            // The flash renderer is switched off by hand on this path, because the flash code
            // further down never runs once the beam is off.
            if (!on) { if (_flash != null) { var off = _flash.GetComponent<Renderer>(); if (off != null && off.enabled) off.enabled = false; } return; }

            // Angle = elapsed time × 360 / period, wrapped. With a period of 10 s at Time.time 25
            // that gives 900 % 360 = 180°.
            _beamPivot.localRotation = Quaternion.Euler(0f, (Time.time * 360f / _beamTurn.Value) % 360f, 0f);

            // Spot intensity scales with the night factor. Null entries in the list are skipped.
            if (_beamSpots != null)
                foreach (var sp in _beamSpots)
                    if (sp != null) { sp.intensity = _spotStrength.Value * night; sp.range = _spotReach.Value; }

            // The amount of murk actually in the air, straight off the game.
            float fogDen = 0f;
            // With fog disabled the density counts as zero, and any exception also leaves zero.
            try { fogDen = RenderSettings.fog ? RenderSettings.fogDensity : 0f; } catch { }
            // The floor of 1e-4 keeps the InverseLerp range from collapsing. The beam fades in
            // between the threshold and three times it.
            float onDen = Mathf.Max(1e-4f, _beamFog.Value), offDen = onDen * 3f;
            // Example with a threshold of 0.002: the range is 0.002..0.006, so a fog density of
            // 0.004 gives 0.5, and a night factor of 0.8 makes that 0.4.
            float beam = Mathf.InverseLerp(onDen, offDen, fogDen) * night;       // the game's own fog decides how much beam shows

            // This logs at most once every 60 seconds.
            if (Time.time >= _nextFogNote)
            {
                _nextFogNote = Time.time + 60f;
                Logger.LogInfo("CalvoTix: lighthouse - fog density " + fogDen.ToString("0.0000") + " (beam from " + onDen.ToString("0.0000") + "), beam " + (beam * 100f).ToString("0") + "%.");
            }

            // The search includes inactive children, so the cone renderer is found even while it
            // is disabled.
            var cone = _beamMesh != null ? _beamPivot.GetComponentInChildren<MeshRenderer>(true) : null;
            // The cone is hidden below half a percent of beam.
            if (cone != null) cone.enabled = beam > 0.005f;

            // A new colour array is built only when the beam has moved by more than 0.004 since
            // the last write. _beamLit remembers the value last applied.
            if (_beamMesh != null && Mathf.Abs(beam - _beamLit) > 0.004f)
            {
                _beamLit = beam;
                // Beam 0.4 gives 0.22 × 255 = 56.1, so 56. Since beam never exceeds 1, the byte
                // peaks at 140.
                byte b = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(beam * 0.55f));  // a beam, not a wall
                var cols = new Color32[_beamMesh.vertexCount];
                // Blue runs 6 above the other channels, capped at 255, which tints the beam
                // slightly cool.
                for (int i = 0; i < cols.Length; i++) cols[i] = new Color32(b, b, (byte)Mathf.Min(255, b + 6), b);
                _beamMesh.colors32 = cols;
            }

            var cam = Camera.main;
            // Without a flash, its material or a main camera, only the beam part of the update
            // happens.
            if (_flash == null || _flashMat == null || cam == null) return;
            var toCam = cam.transform.position - _beamPivot.position;
            float dist = toCam.magnitude;
            Vector3 fwd = _beamPivot.forward; fwd.y = 0f;
            Vector3 flat = toCam; flat.y = 0f;
            // This is the horizontal angle between the beam's heading and the direction to the
            // camera. If either vector has no horizontal length it falls back to 90°, which makes
            // the glow vanish.
            float ang = (fwd.sqrMagnitude > 1e-6f && flat.sqrMagnitude > 1e-6f) ? Vector3.Angle(fwd, flat) : 90f;
            // Folding the angle makes both ends count: 170° becomes 10°.
            ang = Mathf.Min(ang, 180f - ang);                                    // toward EITHER end of the beam

            // It doesn't shine THROUGH a roof: outdoors only.
            bool outdoors = !GameState.indoors;
            // By default the glow follows the night factor. When _nightOnly is off it comes from
            // the sun's night lerp instead, so 0.1→0, 0.3→0.5 and 0.5→1. A missing sun gives 1,
            // and an exception keeps the night value.
            float dim = night;
            if (_nightOnly.Value == false) { try { dim = Sun.sun != null ? Mathf.Clamp01((Sun.sun.GetNightLerp() - 0.1f) / 0.4f) : 1f; } catch (System.Exception) { } }
            // The angular falloff is exp(−ang²/72): 6° gives 0.61 and 12° gives 0.14. Distance
            // ramps from 0 at 25 m to 1 at 260 m, so a camera 142.5 m away gets 0.5. Indoors the
            // result is zero.
            float strength = Mathf.Exp(-(ang * ang) / 72f) * Mathf.InverseLerp(25f, 260f, dist) * dim * (outdoors ? 1f : 0f);
            var fr = _flash.GetComponent<Renderer>();
            // The renderer threshold matches the early return just below, so a hidden flash is
            // never moved.
            if (fr != null) fr.enabled = strength > 0.01f;
            if (strength <= 0.01f) return;
            _flash.transform.LookAt(cam.transform);
            _flash.transform.Rotate(Vector3.up, 180f, Space.Self);             // the quad faces -Z; the glow must face the camera
            // The flash scales from 0.7× its base size at zero strength up to 2.3× at full
            // strength.
            _flash.transform.localScale = _flashScale * (0.7f + 1.6f * strength);
            // Channels above 1 push the emission past white.
            _flashMat.SetColor("_EmissionColor", new Color(3.2f, 3.25f, 3.4f) * strength);     // white-hot = HDR, so it blooms
        }

        /// <summary>
        /// Builds an alpha-only strip for the beam with x across its width and y along its length.
        /// The texture has no mipmaps and is uploaded as non-readable by Apply(false, true).
        /// </summary>
        static UnityEngine.Texture2D BeamTex(int wpx, int hpx)
        {
            // Pixels are stored row-major as y × width + x.
            var c = new Color32[wpx * hpx];
            for (int y = 0; y < hpx; y++)
                for (int x = 0; x < wpx; x++)
                {
                    float fx = (x + 0.5f) / wpx - 0.5f;                        // -0.5..0.5 across the beam
                    float fy = (y + 0.5f) / hpx;                                // 0 at the lamp, 1 at the far end
                    // The Gaussian is 0.61 at fx = 0.16. The edge factor stays 1 up to |fx| ≈
                    // 0.417 and then drops to 0 at the border, so the strip never shows a hard
                    // cut.
                    float across = Mathf.Exp(-(fx * fx) / 0.05120f) * Mathf.Clamp01((0.5f - Mathf.Abs(fx)) * 12.0f); // a SHARP core - a light, not a haze
                    // (1 − fy)^1.7 fades the beam toward the far end. The ×40 ramp reaches full
                    // strength at fy = 0.025, which softens the first rows at the lamp.
                    float along = Mathf.Pow(1f - fy, 1.7f) * Mathf.Clamp01(fy * 40f);     // lit at the lamp
                    byte a = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(across * along));
                    c[y * wpx + x] = new Color32(a, a, a, a);                   // white with real alpha = no halo
                }
            var tex = new UnityEngine.Texture2D(wpx, hpx, UnityEngine.TextureFormat.RGBA32, false) { name = "calvotix beam" };
            tex.SetPixels32(c);
            tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            tex.filterMode = UnityEngine.FilterMode.Bilinear;
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Creates a child particle system at a local position. It loops, emits 45 particles per
        /// second from a narrow cone and uses additive-style billboards.
        /// </summary>
        static UnityEngine.ParticleSystem MakeFire(UnityEngine.Transform parent, UnityEngine.Vector3 at)
        {
            var go = new UnityEngine.GameObject("lantern fire");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            var ps = go.AddComponent<UnityEngine.ParticleSystem>();

            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.9f, 1.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.65f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.35f, 0.9f), new Color(1f, 0.45f, 0.1f, 0.9f));
            // Simulating in local space keeps live particles attached when the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 200;
            main.gravityModifier = -0.15f;                                      // flames rise

            var emission = ps.emission;
            emission.rateOverTime = 45f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 8f;
            shape.radius = 0.16f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // The colour goes yellow→orange→dark red. Alpha fades in over the first 15% of life
            // and out by the end.
            grad.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(new Color(1f, 0.95f, 0.6f), 0f),
                    new GradientColorKey(new Color(1f, 0.55f, 0.15f), 0.45f),
                    new GradientColorKey(new Color(0.5f, 0.1f, 0.02f), 1f)
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(0.7f, 0.6f),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = grad;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Each particle shrinks from full size to 0.2 of it with ease-in-out.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.2f));

            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.sortMode = ParticleSystemSortMode.None;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;

            // borrow the game's own firework material if there is one
            Material mat = null;
            // FindObjectsOfTypeAll also sees loaded assets that are not in the scene. The first
            // match is copied, so the game's own material stays unchanged.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name == "ParticleFirework") { mat = new Material(m); break; }
            if (mat == null)
                mat = new Material(Shader.Find("Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default"));
            mat.name = "calvotix fire";
            // Each call creates a fresh 64-pixel blob texture.
            mat.mainTexture = Blob(64);
            // The tint is set only on shaders that expose _TintColor.
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            pr.sharedMaterial = mat;
            return ps;
        }

        /// <summary>
        /// Draws a radial smoothstep disc with alpha 255 at the centre and 0 at the edge; corners
        /// outside the circle stay 0. For size 64, half = 31.5, so a pixel 15.75 from the centre
        /// gets d = 0.5, t = 0.5 and alpha 128. The texture is mipmapped.
        /// </summary>
        static UnityEngine.Texture2D Blob(int size)
        {
            var c = new Color32[size * size];
            float half = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - half) * (x - half) + (y - half) * (y - half)) / half;
                    float t = Mathf.Clamp01(1f - d);
                    t = t * t * (3f - 2f * t);                                  // smoothstep falloff
                    byte a = (byte)Mathf.RoundToInt(255f * t);
                    c[y * size + x] = new Color32(a, a, a, a);
                }
            var tex = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, true) { name = "calvotix blob" };
            tex.SetPixels32(c);
            tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            tex.filterMode = UnityEngine.FilterMode.Bilinear;
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// Builds a ring of flat panels of radius r around (cx, cz) between y0 and y1, with angles
        /// in radians. Any panel whose centre angle lies within doorHalf of doorAng is left out,
        /// and colliders are optional.
        /// </summary>
        static void Drum(CalvoTixPlugin.Mb mb, UnityEngine.Transform g, string name, float cx, float cz, float r,
                         float y0, float y1, int sides, float thick, float doorAng, float doorHalf, bool collide)
        {
            for (int s = 0; s < sides; s++)
            {
                float a0 = s * 2f * Mathf.PI / sides;
                float a1 = (s + 1) * 2f * Mathf.PI / sides;
                float mid = (a0 + a1) * 0.5f;
                // leave the doorway open
                if (doorHalf > 0f && Mathf.Abs(Mathf.DeltaAngle(mid * Mathf.Rad2Deg, doorAng * Mathf.Rad2Deg)) < doorHalf * Mathf.Rad2Deg) continue;

                var p0 = V(cx + r * Mathf.Cos(a0), y0, cz + r * Mathf.Sin(a0));
                var p1 = V(cx + r * Mathf.Cos(a1), y0, cz + r * Mathf.Sin(a1));
                var p1Top = V(p1.x, y1, p1.z);
                var p0Top = V(p0.x, y1, p0.z);
                mb.Sheet(p0, p0Top, p1Top, p1, thick);

                // A collider is made only when collide is set and a name is given.
                if (!collide || string.IsNullOrEmpty(name)) continue;
                var run = p1 - p0;
                float len = run.magnitude;
                // This is the horizontal unit vector from the panel's midpoint toward the ring
                // centre. The collider is shifted half a thickness along it.
                var inward = (V(cx, 0f, cz) - V((p0.x + p1.x) * 0.5f, 0f, (p0.z + p1.z) * 0.5f)).normalized;
                var wall = new UnityEngine.GameObject(name);
                wall.transform.SetParent(g, false);
                wall.transform.localPosition = (p0 + p1Top) * 0.5f + inward * (thick * 0.5f);
                // The box's Z axis runs along the panel, matching size (thick, height, length).
                wall.transform.localRotation = Quaternion.LookRotation(run / len, Vector3.up);
                wall.AddComponent<UnityEngine.BoxCollider>().size = new Vector3(thick, y1 - y0, len);
            }
        }

        /// <summary>
        /// Fans triangles from a ring of radius r at y0 up to one apex over the centre, each with
        /// the given thickness.
        /// </summary>
        static void Cone(CalvoTixPlugin.Mb rf, float cx, float cz, float r, float y0, float yApex, int sides, float thick)
        {
            var apex = V(cx, yApex, cz);
            for (int s = 0; s < sides; s++)
            {
                float a0 = s * 2f * Mathf.PI / sides;
                float a1 = (s + 1) * 2f * Mathf.PI / sides;
                Tri(rf, V(cx + r * Mathf.Cos(a0), y0, cz + r * Mathf.Sin(a0)),
                        V(cx + r * Mathf.Cos(a1), y0, cz + r * Mathf.Sin(a1)), apex, thick);
            }
        }

        /// <summary>
        /// Returns the transform of the first dock mooring found under root, including inactive
        /// ones. Moorings with the listed name markers are skipped, as are those under notUnder.
        /// The result is null when nothing qualifies or root is null.
        /// </summary>
        static UnityEngine.Transform GameMooringUnder(UnityEngine.Transform root, UnityEngine.Transform notUnder)
        {
            if (root == null) return null;
            foreach (var m in root.GetComponentsInChildren<GPButtonDockMooring>(true))
            {
                if (m == null || m.name.Contains("(outpost)") || m.name.Contains("(Oasis farm)") || m.name.Contains("(Sailwind Farming)")) continue;
                // The exclusion is skipped when notUnder is root itself, since every mooring lies
                // under root.
                if (notUnder != null && notUnder != root && m.transform.IsChildOf(notUnder)) continue;
                return m.transform;
            }
            return null;
        }

        // --- doors -------------------------------------------------------
        void Doors(UnityEngine.Transform g, UnityEngine.Material timber)
        {
            // Every door leaf and rail object is put on this layer.
            int layer = WorldButtonLayer();
            // Makes a leaf whose local origin is the hinge. Four planks span leafW in x and leafH
            // in y, between depths 0.021 and 0.065, with rails on both faces. flip mirrors the
            // depth sign. The object starts at shutYaw and carries OutpostDoor rotations for the
            // shut and wide positions.
            System.Func<string, UnityEngine.Vector3, float, float, float, float, bool, UnityEngine.GameObject> Make =
                (name, pivot, shutYaw, wideYaw, leafW, leafH, flip) =>
                {
                    float sgn = flip ? -1f : 1f;
                    var shut = new CalvoTixPlugin.Mb(1.6f, false);
                    var rails = new CalvoTixPlugin.Mb(1.6f, true);
                    const float hWin = 0.021f;
                    const float hWall = 0.065f;
                    // Each plank takes a quarter of the width less 3 mm per side. At 0.945 m that
                    // is 0.236 m per slot and 0.230 m per plank.
                    for (int i = 0; i < 4; i++)
                        shut.Box(new UnityEngine.Vector3(i * (leafW / 4) + 0.003f, 0, sgn * hWin),
                                 new UnityEngine.Vector3((i + 1) * (leafW / 4) - 0.003f, leafH, sgn * hWall));
                    foreach (float yy in new float[] { 0.20f, 1.00f, 1.80f })
                    {
                        // Rails 0.12 m tall sit at 0.20, 1.00 and 1.80 m. One lies in depth
                        // 0.001–0.021 and its partner in 0.065–0.085, one on each side of the
                        // planks.
                        rails.Box(new UnityEngine.Vector3(0.02f, yy, sgn * 0.001f), new UnityEngine.Vector3(leafW - 0.02f, yy + 0.12f, sgn * hWin));
                        rails.Box(new UnityEngine.Vector3(0.02f, yy, sgn * hWall), new UnityEngine.Vector3(leafW - 0.02f, yy + 0.12f, sgn * 0.085f));
                    }
                    var go = new UnityEngine.GameObject(name);
                    go.layer = layer;
                    go.transform.SetParent(g, false);
                    go.transform.localPosition = pivot;
                    go.transform.localRotation = UnityEngine.Quaternion.Euler(0, shutYaw, 0);
                    go.AddComponent<UnityEngine.MeshFilter>().sharedMesh = shut.Mesh(name);
                    go.AddComponent<UnityEngine.MeshRenderer>().sharedMaterial = timber;
                    var r = new UnityEngine.GameObject("rails") { layer = layer }; r.transform.SetParent(go.transform, false);
                    r.AddComponent<UnityEngine.MeshFilter>().sharedMesh = rails.Mesh(name + " rails");
                    r.AddComponent<UnityEngine.MeshRenderer>().sharedMaterial = timber;
                    var bc = go.AddComponent<UnityEngine.BoxCollider>();
                    // The collider spans the full 0.085 depth on the same side that flip chose.
                    bc.center = new UnityEngine.Vector3(leafW * 0.5f, leafH * 0.5f, sgn * 0.0425f);
                    bc.size = new UnityEngine.Vector3(leafW, leafH, 0.085f);
                    var da = go.AddComponent<CalvoTixPlugin.OutpostDoor>();
                    da.shut = UnityEngine.Quaternion.Euler(0, shutYaw, 0);
                    da.wide = UnityEngine.Quaternion.Euler(0, wideYaw, 0);
                    return go;
                };

            // a door stands just shy of 2m - 1.955m - and about a yard wide: 0.945m.
            var door = Make("front door", V(TX0 + 0.275f + 0.0425f, 0.1f, 1.225f), -90, 0, 0.945f, 1.9549999f, false);
            // A zero vector in _partDoor stands for no inner door.
            if (_partDoor != UnityEngine.Vector3.zero) Make("inner door", _partDoor, -90, 0, 0.945f, 1.9549999f, false);
            if (_roofDoor != null)
            {
                // Read from its use, _roofDoor holds the opening's centre x, its width, its bottom
                // y and its top y, so rt is its left edge. The leaf is 6 cm narrower, raised 2 cm
                // and 6.5 cm shorter than the gap.
                float rt = _roofDoor[0] - _roofDoor[1] * 0.5f;
                Make("roof door",
                    V(rt + 0.030f, _roofDoor[2] + 0.020f, TZ0 + 0.275f + 0.0425f),
                    0, -90, _roofDoor[1] - 0.06f, _roofDoor[3] - _roofDoor[2] - 0.065f, true);
            }
            if (_estate.Value)
            {
                // A failure while building the sign is logged without undoing the doors already
                // made.
                try { BuildDoorSign(door.transform, timber, 0.945f); }
                catch (System.Exception e) { Logger.LogWarning("CalvoTix: the sign on the door - " + e.Message); }
            }
        }

        void BuildDock(UnityEngine.Transform island, UnityEngine.Shader sh, UnityEngine.Material timber,
                       UnityEngine.Material boards, UnityEngine.Material stone)
        {
            UnityEngine.Transform oasis = null;
            // If the path finds nothing or throws, oasis stays null and is passed on as null.
            try { var o = UnityEngine.GameObject.Find(OasisIslandPath); if (o != null) oasis = o.transform; } catch (System.Exception) { }
            _dockGroup = BuildDockAt(island, DockName, DockX, DockDeck, DockZ, DockHeading, 20.0f, _terr,
                island.parent, sh, timber, boards, stone, null, false,
                oasis, 0, 0f, true, false,
                11.0f,
                0f,
                0f,
                false);
        }
    }
}
