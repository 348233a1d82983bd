/*
 * Builds the lantern room at the top of a tower and, when lighting is enabled, a lit core: either
 * coals with particle flames or a lamp with two beams and their spot lights. Lantern creates these
 * objects and keeps them in shared fields; LightByTime reads those fields on each call to fade
 * lights, emission and particles with the night level, and skips any field the last build left
 * null. MakeHalo copies the game's lighthouse halo to the position Lantern stored in _haloAt, so
 * it must run after Lantern. The flame and beam textures and the beam mesh are generated in code,
 * materials are copied from game assets or fall back to shaders found by name, and a part with no
 * usable shader is dropped with a log message. MoveBeamTurn is a one-time settings migration
 * guarded by its own config entry.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns glassTop (y0 + 3.05), the height of the top of the glass band above the same
        /// origin as y0.
        /// </summary>
        private float Lantern(Mb st, Mb up, Mb gl, Mb rf, Transform g, Shader sh, float cx, float cz, float doorAng, float y0)
        {
            // Three stacked levels from y0: base to +0.95, glass to +3.05, roof peak at +4.7; the
            // glass parts below are inset 0.08 above the base and 0.1 below glassTop.
            float baseTop = y0 + 0.95f;
            float glassTop = y0 + 3.05f;
            float roofTop = y0 + 4.7f;
            Drum(st, g, "lantern base", cx, cz, 1.3f, y0, baseTop, 16, 0.3f, 0f, -1f, true);
            Drum(gl, g, "", cx, cz, 1.15f, baseTop + 0.08f, glassTop - 0.1f, 16, 0.04f, 0f, -1f, false);
            up.Log(V(cx, baseTop, cz), V(cx, baseTop + 0.08f, cz), 1.1999999f, 16);
            up.Log(V(cx, glassTop - 0.1f, cz), V(cx, glassTop, cz), 1.1999999f, 16);
            // Sixteen uprights on a circle of radius 1.15 around (cx, cz), 22.5 degrees apart; i =
            // 4 gives ang = pi/2, so px = cx and pz = cz + 1.15.
            for (int i = 0; i < 16; i++)
            {
                float ang = i * 2f * 3.1415927f / 16f;
                float px = cx + 1.15f * Mathf.Cos(ang);
                float pz = cz + 1.15f * Mathf.Sin(ang);
                up.Log(V(px, baseTop, pz), V(px, glassTop, pz), 0.05f, 6);
            }
            rf.Log(V(cx, glassTop, cz), V(cx, glassTop + 0.12f, cz), 1.75f, 16);
            Cone(rf, cx, cz, 1.75f, glassTop + 0.12f, roofTop, 16, 0.1f);
            // The collider spans 1.3 + 0.45 = 1.75 either side of the centre, which matches the
            // 1.75 radius used for the roof pieces, over a thin slab from glassTop + 0.1 to
            // glassTop + 0.24.
            BoxCol(g, "lantern roof", V(cx - 1.3f - 0.45f, glassTop + 0.1f, cz - 1.3f - 0.45f), V(cx + 1.3f + 0.45f, glassTop + 0.24f, cz + 1.3f + 0.45f));
            // Every light-related field is cleared before the optional branch, so a rebuild with
            // lighting off, or of the other kind, leaves no references to objects from an earlier
            // build, and LightByTime and MakeHalo find null for parts that were not made.
            _lampMat = null;
            _lampLight = null;
            _fire = null;
            _flame = null;
            _haloLight = null;
            _haloLh = null;
            _beamPivot = null;
            _beamMat = null;
            _beamMesh = null;
            _beamSpots = null;
            if (_light.Value)
            {
                // Falls back to the shader passed in when the Standard shader cannot be found.
                Shader standard = Shader.Find("Standard") ?? sh;
                bool isFire = _kind.Value == LanternKind.Fire;
                if (isFire)
                {
                    st.Log(V(cx, y0, cz), V(cx, y0 + 0.75f, cz), 0.14f, 8);
                    st.Log(V(cx, y0 + 0.75f, cz), V(cx, y0 + 1.05f, cz), 0.38f, 12);
                    _lampMat = new Material(standard) { name = "calvotix coals", color = new Color(0.9f, 0.45f, 0.15f) };
                    _lampMat.EnableKeyword("_EMISSION");
                    Mb coals = new Mb(1f, false);
                    coals.Log(V(cx, y0 + 1.05f, cz), V(cx, y0 + 1.12f, cz), 0.3f, 10);
                    coals.Make(g, "coals", _lampMat);
                    // OasisFlame returns null when no additive shader exists; LightByTime then
                    // skips _flame.
                    _fire = MakeFire(g, V(cx, y0 + 1.1f, cz));
                    _flame = OasisFlame(g, V(cx, y0 + 1.45f, cz), OasisFlameScale);
                }
                else
                {
                    _lampMat = new Material(standard) { name = "calvotix lamp", color = new Color(1f, 0.98f, 0.94f) };
                    _lampMat.EnableKeyword("_EMISSION");
                    Mb lamp = new Mb(1f, false);
                    lamp.Log(V(cx, y0 + 1.55f, cz), V(cx, y0 + 2.35f, cz), 0.28f, 10);
                    lamp.Log(V(cx, y0 + 1.35f, cz), V(cx, y0 + 1.55f, cz), 0.12f, 8);
                    lamp.Make(g, "lamp", _lampMat);
                    // Only the lamp kind gets beams; the fire kind leaves _beamPivot null, which
                    // MakeHalo checks before making the flash copy.
                    _beamPivot = Beams(g, V(cx, y0 + 1.95f, cz));
                }
                GameObject lightObject = new GameObject("lighthouse light");
                lightObject.transform.SetParent(g, false);
                // The point light sits lower for fire (y0 + 1.6) than for the lamp (y0 + 2), near
                // the middle of each light source.
                lightObject.transform.localPosition = V(cx, y0 + (isFire ? 1.6f : 2f), cz);
                _lampLight = lightObject.AddComponent<Light>();
                _lampLight.type = LightType.Point;
                _lampLight.color = isFire ? new Color(1f, 0.71f, 0.45f) : new Color(0.93f, 0.96f, 1f);
                _lampLight.range = _lightRange.Value;
                _lampLight.intensity = LampStrength(isFire);
                _lampLight.shadows = _lightShadows.Value ? LightShadows.Soft : LightShadows.None;
                _lampLight.shadowStrength = 1f;
                _lampLight.shadowBias = 0.05f;
                _lampLight.shadowNormalBias = 0.4f;
                _lampLight.renderMode = LightRenderMode.ForcePixel;
                // For the lamp, the range and shadow settings above are overridden, so _lightRange
                // and _lightShadows only affect the fire kind.
                if (!isFire)
                {
                    _lampLight.range = LampNearReach;
                    _lampLight.shadows = LightShadows.None;
                }
                _haloLight = HaloLight(g, V(cx, y0 + 2f, cz), isFire ? new Color(1f, 0.81f, 0.57f) : Color.white);
                // Stored in the lantern's local coordinates; MakeHalo converts it through _root
                // into island space.
                _haloAt = V(cx, y0 + 1.9f, cz);
                // Applies the current night level at once so the new lights do not show at full
                // strength until the next update.
                LightByTime();
            }
            return glassTop;
        }

        /// <summary>
        /// Intensity at full night: the lamp uses the fixed LampNear, fire scales the configured
        /// strength by 2.2 (strength 1 gives 2.2). LightByTime multiplies this by the night level
        /// and flicker.
        /// </summary>
        private float LampStrength(bool fire)
        {
            if (!fire)
                return LampNear;
            return 2.2f * _lightStrength.Value;
        }

        private void MoveBeamTurn()
        {
            // The stored value records which migration has run; once it is 1 or more, the method
            // returns without touching _beamTurn, so the migration runs only once per config file.
            ConfigEntry<int> moved = Config.Bind<int>("General", "Lamp beam list", 0, "Internal: which lamp beam settings older settings were moved to (1 = 18 Nov 2026: the beams once round in 10 s). Leave it.");
            if (moved.Value >= 1)
                return;
            float current = _beamTurn.Value;
            float defaultTurn = (float)_beamTurn.DefaultValue;
            // A value counts as an earlier default only if it matches one of the two listed
            // numbers within 0.001; any other value is treated as set by hand and kept.
            bool wasOld = Mathf.Abs(current - 5.352113f) < 0.001f || Mathf.Abs(current - 12f) < 0.001f;
            // The reset is skipped when the old value already equals the current default, but the
            // flag is still written.
            if (wasOld && Mathf.Abs(current - defaultTurn) > 0.001f)
                _beamTurn.Value = defaultTurn;
            moved.Value = 1;
            Logger.LogInfo("Sailwind Farming: the lamp's beam - " + (wasOld ? "seconds a turn moved from " + current.ToString("0.######") + " to " + defaultTurn.ToString("0.##") + " (Wren, r766)." : "seconds a turn kept at " + current.ToString("0.######") + " (set by hand)."));
        }

        private void LightByTime()
        {
            // Without the night-only option, or before a Sun exists, night stays 1 and everything
            // burns at full strength.
            float night = 1f;
            if (_nightOnly.Value && Sun.sun != null)
                night = Mathf.Clamp01((Sun.sun.GetNightLerp() - 0.1f) / 0.4f);
            bool isFire = _kind.Value == LanternKind.Fire;
            // Two thresholds: the point light switches on above 0.02 but particles and halos only
            // above 0.05, so at night = 0.04 the light glows dimly with no flame or halo.
            bool lit = night > 0.05f;
            float flicker = 1f;
            if (isFire)
                flicker = 0.78f + 0.3f * Mathf.PerlinNoise(Time.time * 2.3f, 0.37f) + 0.14f * Mathf.PerlinNoise(Time.time * 9.1f, 5.3f);
            if (_lampLight != null)
            {
                _lampLight.enabled = night > 0.02f;
                _lampLight.intensity = LampStrength(isFire) * night * flicker;
            }
            if (_lampMat != null)
                _lampMat.SetColor("_EmissionColor", (isFire ? new Color(1f, 0.45f, 0.1f) * 2f * flicker : new Color(1f, 0.97f, 0.9f) * 2.4f) * Mathf.Max(0.04f, night));
            if (_fire != null)
            {
                ParticleSystem.EmissionModule fireEmission = _fire.emission;
                fireEmission.enabled = lit;
            }
            if (_flame != null)
            {
                ParticleSystem.EmissionModule flameEmission = _flame.emission;
                flameEmission.enabled = lit;
            }
            // When the halo is faded by the game's halo manager it is toggled only on a change of
            // state; otherwise the plain copied light is switched and dimmed directly.
            if (_haloLh != null)
            {
                if (_haloLh.HaloActive() != lit)
                    _haloLh.ToggleHalo(lit);
            }
            else if (_haloLight != null)
            {
                _haloLight.enabled = lit;
                _haloLight.intensity = night;
            }
            if (_halo != null && _halo.activeSelf != lit)
                _halo.SetActive(lit);
            BeamTick(night);
        }

        /// <summary>
        /// Earlier copies are found by their fixed names and destroyed first, so calling this again
        /// after a rebuild does not stack halos.
        /// </summary>
        private void MakeHalo(Transform island)
        {
            foreach (string name in new string[] { "halo lighthouse (outpost)", "beacon flash (outpost)" })
            {
                Transform old = island.Find(name);
                if (old != null)
                    Destroy(old.gameObject);
            }
            _halo = null;
            _flash = null;
            _flashMat = null;
            if (!_light.Value)
                return;
            Transform source = null;
            // Searches the island's siblings for a child named "halo lighthouse" that carries a
            // LighthouseHalo, taking the first match.
            foreach (Transform child in island.parent)
            {
                Transform found = child.Find("halo lighthouse");
                if (found != null && found.GetComponent<LighthouseHalo>() != null)
                {
                    source = found;
                    break;
                }
            }
            if (source == null)
            {
                Logger.LogInfo("CalvoTix: no lighthouse halo found in the game to copy - the lantern has none.");
                return;
            }
            Vector3 islandScale = island.lossyScale;
            // Divides the source's world scale by the island's so the copy, parented to the
            // island, keeps the source's world size; source 30 and island 2 give a local scale of
            // 15. The 0.001 floor guards against a zero island scale.
            Vector3 scale = new Vector3(source.lossyScale.x / Mathf.Max(0.001f, islandScale.x), source.lossyScale.y / Mathf.Max(0.001f, islandScale.y), source.lossyScale.z / Mathf.Max(0.001f, islandScale.z));
            // Converts the lantern-local _haloAt to world space through _root, then into island
            // space, because the halo is parented to the island, not the lantern.
            Vector3 at = island.InverseTransformPoint(_root.TransformPoint(_haloAt));
            bool isLamp = _kind.Value == LanternKind.Lamp;
            GameObject halo = Instantiate(source.gameObject, island);
            halo.name = "halo lighthouse (outpost)";
            halo.transform.localPosition = at;
            halo.transform.localScale = scale;
            if (isLamp)
            {
                Renderer haloRenderer = halo.GetComponent<Renderer>();
                if (haloRenderer != null)
                    haloRenderer.material.SetColor("_EmissionColor", new Color(1.5f, 1.55f, 1.65f));
            }
            _halo = halo;
            if (isLamp && _beamPivot != null)
            {
                // A second copy serves as the beam's flash; its LighthouseHalo is removed at once
                // so that only this code controls it.
                GameObject flash = Instantiate(source.gameObject, island);
                flash.name = "beacon flash (outpost)";
                LighthouseHalo flashHalo = flash.GetComponent<LighthouseHalo>();
                if (flashHalo != null)
                    DestroyImmediate(flashHalo);
                flash.transform.localPosition = at;
                flash.transform.localScale = scale;
                _flashScale = scale;
                Renderer flashRenderer = flash.GetComponent<Renderer>();
                if (flashRenderer != null)
                {
                    // The flash starts invisible, with black emission and its renderer off; its
                    // material, object and scale are kept in _flashMat, _flash and _flashScale.
                    _flashMat = flashRenderer.material;
                    _flashMat.SetColor("_EmissionColor", Color.black);
                    flashRenderer.enabled = false;
                    _flash = flash;
                }
                else
                {
                    // Without a renderer the copy cannot show a flash, so it is removed and _flash
                    // stays null.
                    Destroy(flash);
                }
            }
            Logger.LogInfo("CalvoTix: the far glow copied from the Oasis lighthouse at " + scale.x.ToString("0.0") + " m" + (isLamp ? ", white, with the beam's flash" : ", as Oasis") + ".");
        }

        private ParticleSystem OasisFlame(Transform parent, Vector3 at, float scale)
        {
            GameObject flameObject = new GameObject("lighthouse flame (Oasis)");
            flameObject.transform.SetParent(parent, false);
            flameObject.transform.localPosition = at;
            flameObject.transform.localScale = Vector3.one * scale;
            ParticleSystem system = flameObject.AddComponent<ParticleSystem>();
            // Stopped and cleared first because Unity does not allow the main module's duration to
            // be changed while the system plays; Play is called once setup is done.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.duration = 5f;
            main.loop = true;
            main.startLifetime = 9f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(2.2f, 6.6f);
            main.startColor = Color.white;
            main.startRotation = 0f;
            // A small negative gravity makes the particles drift upward, scaled with the object so
            // the rise speed keeps pace with its size.
            main.gravityModifier = -0.01f * scale;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 100;
            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = 3f;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 25f;
            shape.radius = 1.2f;
            shape.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = system.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // Particles grow linearly from zero to full size over their 9 s life, while the alpha
            // keys below fade them in by 12% of life and out after 69%.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = system.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1235f), new GradientAlphaKey(1f, 0.6853f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = gradient;
            ParticleSystem.TextureSheetAnimationModule sheet = system.textureSheetAnimation;
            sheet.enabled = true;
            // An 8 by 4 grid of 32 frames, matching the layout FlameSheet draws.
            sheet.numTilesX = 8;
            sheet.numTilesY = 4;
            sheet.animation = ParticleSystemAnimationType.WholeSheet;
            // The curve ends at 0.9999 rather than 1 so the last frame does not wrap to frame 0;
            // with cycleCount 4, each pass through the sheet takes about 9 / 4 = 2.25 s.
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 0.9999f));
            sheet.cycleCount = 4;
            ParticleSystemRenderer particleRenderer = flameObject.GetComponent<ParticleSystemRenderer>();
            particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            particleRenderer.maxParticleSize = 0.5f;
            particleRenderer.sortMode = ParticleSystemSortMode.None;
            particleRenderer.shadowCastingMode = ShadowCastingMode.Off;
            particleRenderer.receiveShadows = false;
            Material material = null;
            // Prefers a copy of an existing game particle material on the named additive shader,
            // then a shader found by name; if both fail, the flame object is destroyed and null
            // returned.
            foreach (Material candidate in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (candidate != null && candidate.name == "ParticleSmokeMobile" && candidate.shader != null && candidate.shader.name == "Mobile/Particles/Additive")
                {
                    material = new Material(candidate);
                    break;
                }
            }
            if (material == null)
            {
                Shader additive = Shader.Find("Mobile/Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive");
                if (additive != null)
                    material = new Material(additive);
            }
            if (material == null)
            {
                Logger.LogWarning("CalvoTix: no additive particle shader for the Oasis flame - it is left out.");
                Destroy(flameObject);
                return null;
            }
            material.name = "calvotix Oasis flame";
            material.mainTexture = FlameSheet(64);
            if (material.HasProperty("_TintColor"))
                material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            particleRenderer.sharedMaterial = material;
            system.Play();
            Logger.LogInfo("CalvoTix: the Oasis flame lit on shader '" + material.shader.name + "', at " + scale.ToString() + " of its size in the open.");
            return system;
        }

        /// <summary>
        /// Draws 32 flame frames into one texture, cell pixels square each; cell 64 gives 512 by
        /// 256. The phase runs once round a circle over the 32 frames, so frame 31 leads smoothly
        /// back to frame 0.
        /// </summary>
        private static Texture2D FlameSheet(int cell)
        {
            int width = cell * 8;
            int height = cell * 4;
            Color32[] pixels = new Color32[width * height];
            Color tip = new Color(1f, 0.72f, 0.32f);
            Color core = new Color(1f, 0.95f, 0.78f);
            Color mid = new Color(0.85f, 0.3f, 0.06f);
            Color edge = new Color(0.35f, 0.06f, 0.02f);
            for (int frame = 0; frame < 32; frame++)
            {
                int ox = frame % 8 * cell;
                // Texture rows count from the bottom, so row 3 - frame / 8 puts frame 0 in the
                // top-left cell; frame 9 lands at ox = 64, oy = 128.
                int oy = (3 - frame / 8) * cell;
                float phase = frame / 32f * 3.1415927f * 2f;
                float cosPhase = Mathf.Cos(phase) * 1.7f;
                float sinPhase = Mathf.Sin(phase) * 1.7f;
                for (int y = 0; y < cell; y++)
                {
                    for (int x = 0; x < cell; x++)
                    {
                        // u runs from -1 to 1 across the cell and v from 0 at the base to 1 at the
                        // tip.
                        float u = (x + 0.5f) / cell * 2f - 1f;
                        float v = (y + 0.5f) / cell;
                        float sway = (Mathf.PerlinNoise(v * 3.1f - cosPhase + 7.3f, u * 1.3f + sinPhase + 2.1f) - 0.5f) * 0.55f * v;
                        // The half-width narrows towards the tip, reaching 0.02 at v = 1, with a
                        // slight bulge from the sine term; sway bends the flame more towards the
                        // top because it scales with v.
                        float halfWidth = 0.62f * Mathf.Pow(Mathf.Max(0f, 1f - v), 0.65f) * (0.75f + 0.25f * Mathf.Sin(v * 3.1f)) + 0.02f;
                        float across = (u + sway) / halfWidth;
                        float body = 1f - across * across;
                        float noise = Mathf.PerlinNoise(u * 2.7f + cosPhase * 1.3f + 11f, v * 4.2f - sinPhase * 1.3f + 4f);
                        // Alpha is the product of a parabolic falloff across the width, a fade-in
                        // over the lowest sixth of the cell and a noisy cut-off near the tip.
                        float alpha = Mathf.Clamp01(body) * Mathf.Clamp01(v * 6f) * Mathf.Clamp01(1.25f - v * v * (0.6f + noise));
                        alpha = Mathf.Clamp01(alpha * 1.35f);
                        // A smoothstep on the boosted alpha sharpens the flame's edge.
                        alpha = alpha * alpha * (3f - 2f * alpha);
                        // Colour follows alpha: edge to mid below 0.3, mid to tip up to 0.7, tip
                        // to core above; alpha 0.85 gives halfway between tip and core.
                        Color color = alpha > 0.7f
                            ? Color.Lerp(tip, core, (alpha - 0.7f) / 0.3f)
                            : alpha > 0.3f
                                ? Color.Lerp(mid, tip, (alpha - 0.3f) / 0.4f)
                                : Color.Lerp(edge, mid, alpha / 0.3f);
                        pixels[(oy + y) * width + ox + x] = new Color32((byte)(color.r * 255f), (byte)(color.g * 255f), (byte)(color.b * 255f), (byte)(alpha * 255f));
                    }
                }
            }
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "calvotix flame sheet" };
            texture.SetPixels32(pixels);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            // Uploads without mipmaps and marks the texture no longer readable, which frees its
            // CPU-side copy.
            texture.Apply(false, true);
            return texture;
        }

        private Light HaloLight(Transform parent, Vector3 at, Color col)
        {
            LightHalo source = null;
            // Only halos in a loaded scene that carry a Light, and whose hierarchy path contains
            // one of the two listed names, are copied; asset-only objects fail the scene check.
            foreach (LightHalo candidate in Resources.FindObjectsOfTypeAll<LightHalo>())
            {
                if (candidate == null || !candidate.gameObject.scene.IsValid() || candidate.GetComponent<Light>() == null)
                    continue;
                string path = PathOf(candidate.transform);
                if (path.Contains("scenery backup") || path.Contains("start deco"))
                {
                    source = candidate;
                    break;
                }
            }
            if (source == null)
            {
                Logger.LogInfo("CalvoTix: no halo light of the game's found to copy - the lantern draws no halo.");
                return null;
            }
            GameObject copy = Instantiate(source.gameObject, parent);
            copy.name = "lighthouse halo light";
            copy.transform.localPosition = at;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;
            LightHalo halo = copy.GetComponent<LightHalo>();
            if (halo != null)
            {
                // The copy's halo colour is not taken from another light; the Light's own colour
                // is set below.
                halo.copyColorLight = null;
                // Without the game's halo manager the LightHalo component is removed and the light
                // keeps a fixed 28 m range, lit and dimmed by LightByTime instead.
                if (LightHaloManager.instance == null)
                {
                    DestroyImmediate(halo);
                    halo = null;
                }
            }
            Light light = copy.GetComponent<Light>();
            light.color = col;
            light.shadows = LightShadows.None;
            light.enabled = true;
            if (halo == null)
                light.range = 28f;
            copy.SetActive(true);
            // A non-null _haloLh makes LightByTime toggle the halo through the component rather
            // than switching the light.
            _haloLh = halo;
            Logger.LogInfo("CalvoTix: the game's halo light copied from '" + PathOf(source.transform) + "'" + (halo != null ? ", faded by the game's halo manager." : " (no halo manager: lit by the clock)."));
            return light;
        }

        /// <summary>
        /// Builds a path of names from the root down, such as "/a/b/c", stopping after 30 levels.
        /// </summary>
        private static string PathOf(Transform t)
        {
            StringBuilder path = new StringBuilder();
            for (int depth = 0; t != null && depth < 30; t = t.parent, depth++)
                path.Insert(0, "/" + t.name);
            return path.ToString();
        }

        private Transform Beams(Transform parent, Vector3 at)
        {
            GameObject pivot = new GameObject("lighthouse beams");
            pivot.transform.SetParent(parent, false);
            pivot.transform.localPosition = at;
            List<Light> spots = new List<Light>();
            // Two spot lights, one on each side of the pivot at z = 0.33 and -0.33, each facing
            // outward along its side of the z axis and tipped about 4 degrees downward.
            foreach (float side in new float[] { 1f, -1f })
            {
                GameObject spotObject = new GameObject("lighthouse spot");
                spotObject.transform.SetParent(pivot.transform, false);
                spotObject.transform.localPosition = new Vector3(0f, 0f, side * 0.33f);
                spotObject.transform.localRotation = Quaternion.LookRotation(new Vector3(0f, -Mathf.Sin(0.06981317f), side * Mathf.Cos(0.06981317f)));
                Light spot = spotObject.AddComponent<Light>();
                spot.type = LightType.Spot;
                spot.spotAngle = SpotAngle;
                spot.range = _spotReach.Value;
                spot.color = new Color(0.93f, 0.96f, 1f);
                spot.shadows = _lightShadows.Value ? LightShadows.Hard : LightShadows.None;
                spot.shadowStrength = 1f;
                spot.shadowBias = 0.05f;
                spot.shadowNormalBias = 0.4f;
                spot.renderMode = LightRenderMode.ForcePixel;
                // They start dark; intensity is set from the night level later, through BeamTick.
                spot.intensity = 0f;
                spots.Add(spot);
            }
            _beamSpots = spots.ToArray();
            Material material = null;
            Texture2D texture = BeamTex(64, 128);
            // Material choice falls back in order: a copy of the named game particle material, an
            // additive shader found by name, then any material already on the mobile additive
            // shader.
            foreach (Material candidate in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (candidate != null && candidate.name == "ParticleAfterburner" && candidate.HasProperty("_TintColor"))
                {
                    material = new Material(candidate);
                    break;
                }
            }
            if (material == null)
            {
                Shader additive = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive") ?? Shader.Find("Mobile/Particles/Additive");
                if (additive != null)
                    material = new Material(additive);
            }
            if (material == null)
            {
                foreach (Material candidate in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (candidate != null && candidate.shader != null && candidate.shader.name == "Mobile/Particles/Additive")
                    {
                        material = new Material(candidate);
                        break;
                    }
                }
            }
            // Without a material the pivot and spot lights are still returned, but _beamMat and
            // _beamMesh stay null.
            if (material == null)
            {
                Logger.LogWarning("CalvoTix: no additive shader for the lamp's beam - it is left out (its two spot lights turn without it).");
                return pivot.transform;
            }
            material.mainTexture = texture;
            if (material.HasProperty("_TintColor"))
                material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            material.name = "calvotix beam";
            _beamMat = material;
            _beamLit = -1f;
            GameObject beams = new GameObject("beams");
            beams.transform.SetParent(pivot.transform, false);
            // Beams start 0.32 from the pivot and run 260 along each side, widening from
            // half-width 0.14 to 10.
            _beamMesh = BeamMesh(0.32f, 260f, 0.14f, 10f);
            beams.AddComponent<MeshFilter>().sharedMesh = _beamMesh;
            MeshRenderer beamRenderer = beams.AddComponent<MeshRenderer>();
            beamRenderer.sharedMaterial = material;
            beamRenderer.shadowCastingMode = ShadowCastingMode.Off;
            beamRenderer.receiveShadows = false;
            Logger.LogInfo("CalvoTix: the lamp's two beams made on shader '" + material.shader.name + "', a spot light along each (" + _spotReach.Value.ToString("F0") + " m).");
            return pivot.transform;
        }

        /// <summary>
        /// Builds, for each of the two directions, three quads rotated 0, 60 and 120 degrees about
        /// the z axis, so each beam looks like a six-pointed star end-on and shows a width from any
        /// side; that gives 24 vertices.
        /// </summary>
        private static Mesh BeamMesh(float z0, float len, float w0, float w1)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            foreach (float side in new float[] { 1f, -1f })
            {
                for (int blade = 0; blade < 3; blade++)
                {
                    Quaternion turn = Quaternion.AngleAxis(blade * 60f, Vector3.forward);
                    int first = vertices.Count;
                    Vector3 nearLeft = turn * new Vector3(-w0, 0f, 0f);
                    Vector3 nearRight = turn * new Vector3(w0, 0f, 0f);
                    Vector3 farLeft = turn * new Vector3(-w1, 0f, 0f);
                    Vector3 farRight = turn * new Vector3(w1, 0f, 0f);
                    vertices.Add(nearLeft + new Vector3(0f, 0f, side * z0));
                    vertices.Add(nearRight + new Vector3(0f, 0f, side * z0));
                    vertices.Add(farRight + new Vector3(0f, 0f, side * len));
                    vertices.Add(farLeft + new Vector3(0f, 0f, side * len));
                    uvs.Add(new Vector2(0f, 0f));
                    uvs.Add(new Vector2(1f, 0f));
                    uvs.Add(new Vector2(1f, 1f));
                    uvs.Add(new Vector2(0f, 1f));
                    // Each quad is listed twice with opposite winding, 12 indices, so it renders
                    // from both faces even with back-face culling.
                    triangles.AddRange(new int[] { first, first + 1, first + 2, first, first + 2, first + 3, first, first + 2, first + 1, first, first + 3, first + 2 });
                }
            }
            // Each vertex drops by its distance along z times tan(0.0209), about 1.2 degrees; at z
            // = 260 that is about 5.4 lower, at z = 0.32 under 0.01.
            float drop = Mathf.Tan(0.02094395f);
            for (int i = 0; i < vertices.Count; i++)
            {
                Vector3 vertex = vertices[i];
                vertex.y -= Mathf.Abs(vertex.z) * drop;
                vertices[i] = vertex;
            }
            Mesh mesh = new Mesh { name = "calvotix beams" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            mesh.RecalculateNormals();
            // MarkDynamic marks the mesh as one that will be updated often; the colour array
            // starts with one default entry per vertex.
            mesh.MarkDynamic();
            mesh.colors32 = new Color32[vertices.Count];
            return mesh;
        }
    }
}
