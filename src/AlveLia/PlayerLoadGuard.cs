using System;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AlveLia
{
    // Keeps the player from falling straight down after a save is loaded. The floor or
    // ground under the spot the save put him at may not be there yet when he is put back.
    // A patch on SaveableObject.Load sets up a keeper that holds him on an invisible pad
    // until something is under him, and puts him back if he drops just after loading.
    internal static class PlayerLoadGuard
    {
        internal const string KeeperName = "Sailwind load guard (player)";

        internal static ManualLogSource Log;
        private static bool _patched;

        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            // Log is set before the check so a repeat call still refreshes the logger the keepers
            // use.
            Log = log;
            if (_patched) return;
            try
            {
                var m = AccessTools.Method(typeof(SaveableObject), "Load");
                if (m == null) { log.LogWarning("Load guard: SaveableObject.Load not found - the player is not guarded on loading."); return; }
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(PlayerLoadGuard), "AfterLoad"));
                // Set only after patching succeeds, so a failed attempt can be tried again.
                _patched = true;
            }
            catch (Exception e) { log.LogWarning("Load guard: not set up - " + e.Message); }
        }

        // A building a mod just put back, checked a moment after play starts.
        //   stuck      - says why the player, at the given feet position, is stuck in the
        //                building, or null if he is not
        //   safeFeet   - where the player is put, relative to the building, if he is stuck
        internal static void BuildingStands(GameObject building, Vector3 safeFeet,
                                            Func<Vector3, string> stuck, string what)
        {
            try
            {
                if (building == null) return;
                new GameObject("Sailwind load guard (building check)")
                    .AddComponent<BuildingRescue>()
                    .Begin(building, safeFeet, stuck, what);
            }
            catch (Exception e) { if (Log != null) Log.LogWarning("Load guard: " + e.Message); }
        }

        // Runs after any saveable object is loaded; only the player's own one in scene 0
        // starts a keeper. An existing keeper is replaced.
        private static void AfterLoad(SaveableObject __instance)
        {
            try
            {
                if (__instance == null || __instance.sceneIndex != 0) return;
                var player = __instance.GetComponent<PlayerControllerMirror>();
                if (player == null || player.controller == null) return;
                var old = GameObject.Find(KeeperName);
                if (old != null)
                {
                    // An object of this name that is no keeper is left alone, and then no keeper
                    // is made.
                    if (old.GetComponent<LoadGuardKeeper>() == null) return;
                    UnityEngine.Object.Destroy(old);
                }
                var g = new GameObject(KeeperName);
                // The keeper must outlive a scene change during loading.
                UnityEngine.Object.DontDestroyOnLoad(g);
                g.AddComponent<LoadGuardKeeper>().Begin(player.controller);
            }
            catch (Exception e) { if (Log != null) Log.LogWarning("Load guard: " + e.Message); }
        }
    }

    // If nothing is under the player where the load put him down, an invisible pad (a
    // collider with no body) is laid under his feet. It is taken off at the first of these:
    //   - something is found right under the pad
    //   - the player walks off it onto something
    //   - a minute of play goes by
    // When it is taken off and the player is a little under the terrain surface, he is
    // lifted onto it.
    // With no pad, for 90 seconds of play a straight drop of more than two metres from
    // where he last stood puts him back there on a new pad.
    internal sealed class LoadGuardKeeper : MonoBehaviour
    {
        private const float PadSize = 1.6f;
        private const float HoldFor = 60.0f;
        private const float CatchFor = 90.0f;
        private const float Drop = 2.0f;

        private Transform _ctrl, _world;
        private CharacterController _cc;
        private GameObject _pad;
        private Vector3 _padAt;
        private float _playSince = -1.0f;
        private Vector3 _safe;
        private bool _haveSafe, _followSaid;
        private int _caught;
        private float _safeCheck;
        private float _holdUntil = HoldFor;

        internal void Begin(Transform ctrl)
        {
            _ctrl = ctrl;
            _cc = ctrl.GetComponent<CharacterController>();
            var world = GameObject.Find("_shifting world");
            _world = world != null ? world.transform : null;
            var feet = Feet();
            if (!Ground(feet, 1.0f).HasValue)
            {
                MakePad(feet);
                Say("nothing under you where the save put you - held up on an unseen pad till a floor or the ground is there (a minute at most)");
                return; // watched below until something turns up
            }
            _safe = Local(feet);
            _haveSafe = true;
        }

        // The player's feet - if the character controller is somehow gone, the point it is on.
        private Vector3 Feet()
        {
            // Example: centre (0, 1, 0), height 2 and scale 1 put the feet at the transform's own
            // height.
            if (_cc == null) return _ctrl.position;
            float s = Mathf.Abs(_ctrl.lossyScale.y);
            return _ctrl.TransformPoint(_cc.center) - Vector3.up * (_cc.height * 0.5f * s);
        }

        // Points held relative to the shifting world, so a shift of the whole scene is not
        // taken for a fall and the pad moves with the world.
        private Vector3 Local(Vector3 w)     { return _world != null ? _world.InverseTransformPoint(w) : w; }
        private Vector3 World(Vector3 l)     { return _world != null ? _world.TransformPoint(l) : l; }

        private RaycastHit? Ground(Vector3 at, float reach)
        {
            // The ray starts 0.3 m above the point and its length gains the same 0.3 m, so a floor
            // the feet have sunk into still counts and reach is measured from the feet. RaycastAll
            // hits are unordered, so the nearest is picked below.
            var hits = Physics.RaycastAll(at + Vector3.up * 0.3f, Vector3.down, reach + 0.3f,
                                          ~0, QueryTriggerInteraction.Ignore);
            RaycastHit? best = null;
            foreach (var h in hits)
            {
                if (h.collider == null || h.collider == _cc) continue;
                if (_pad != null && h.collider.gameObject == _pad) continue;
                if (_ctrl != null && h.collider.transform.IsChildOf(_ctrl)) continue; // the player's own parts
                if (best == null || h.distance < best.Value.distance) best = h;
            }
            return best;
        }

        private void MakePad(Vector3 feet)
        {
            if (_pad != null) UnityEngine.Object.Destroy(_pad);
            _pad = new GameObject("Sailwind load guard pad");
            if (_world != null) _pad.transform.SetParent(_world, true);
            // The pad is 0.4 m thick and centred 0.2 m below the feet, so its top face is at the
            // feet.
            _pad.transform.position = feet - Vector3.up * 0.2f;
            _pad.transform.rotation = Quaternion.identity;
            _pad.AddComponent<BoxCollider>().size = new Vector3(PadSize, 0.4f, PadSize);
            // _padAt is the pad's top, not its centre; Update measures from this height.
            _padAt = Local(feet);
        }

        private void DropPad(string why)
        {
            // Without a pad nothing happens, so the terrain lift runs only when a pad is taken
            // off.
            if (_pad == null) return;
            UnityEngine.Object.Destroy(_pad);
            _pad = null;
            Say("pad taken away - " + why);

            // If his feet are a little under the surface of the terrain he stands over,
            // he is lifted onto it.
            var feet = Feet();
            var terrains = Terrain.activeTerrains;
            foreach (var t in terrains)
            {
                if (t == null || t.terrainData == null) continue;
                var o = t.transform.position;
                var size = t.terrainData.size;
                // Only the first terrain whose area holds the feet is checked. More than 4 m under
                // its surface is left alone. Example: surface 10 and feet at 8.5 lifts him to
                // 10.05 and logs 1.50 m.
                if (feet.x < o.x || feet.z < o.z || feet.x > o.x + size.x || feet.z > o.z + size.z) continue;
                // SampleHeight is relative to the terrain's own position, so its y is added.
                float top = t.SampleHeight(feet) + o.y;
                if (feet.y < top - 0.05f && feet.y > top - 4.0f)
                {
                    Move(new Vector3(feet.x, top + 0.05f, feet.z));
                    Say("you were under the ground there (by " + (top - feet.y).ToString("F2") + " m) - lifted onto it");
                }
                return;
            }
        }

        // Puts the player's feet where given - the character controller is switched off
        // while the transform is moved.
        private void Move(Vector3 feet)
        {
            bool was = _cc != null && _cc.enabled;
            if (_cc != null) _cc.enabled = false;
            // Moved by the offset of the feet, which keeps the controller's centre and height
            // offsets.
            _ctrl.position += feet - Feet();
            // The earlier enabled state comes back, so a controller that was off stays off.
            if (_cc != null) _cc.enabled = was;
        }

        private void Say(string s) { if (PlayerLoadGuard.Log != null) PlayerLoadGuard.Log.LogInfo("Load guard: " + s + "."); }

        private void Update()
        {
            try
            {
                if (_ctrl == null) { UnityEngine.Object.Destroy(gameObject); return; }

                // Aboard a boat the guard has nothing to do: the pad goes and so does the keeper.
                if (GameState.currentBoat != null)
                {
                    if (_pad != null) DropPad("you are aboard a boat");
                    UnityEngine.Object.Destroy(gameObject);
                    return;
                }

                // Nothing to do until the game is being played.
                if (!GameState.playing) return;

                // Time is counted from when play starts, not from when the pad was made.
                if (_playSince < 0) _playSince = Time.time;
                float played = Time.time - _playSince;

                var feet = Feet();

                if (_pad != null)
                {
                    var pos = World(_padAt);

                    // Anything right under the pad takes it off.
                    var under = Ground(pos, 0.6f);
                    if (under != null && under.Value.point.y > pos.y - 0.6f)
                    {
                        DropPad("a floor or the ground is under you now ('" + under.Value.collider.name + "')");
                        return;
                    }

                    // Off the edge of it - and on to something: taken away.
                    var off = new Vector2(feet.x - pos.x, feet.z - pos.z);
                    // 1.1 m is past the pad's 0.8 m half-width, so his centre is beyond its edge.
                    if (off.magnitude > 1.1f)
                    {
                        var there = Ground(feet, 0.6f);
                        if (there != null)
                        {
                            DropPad("you walked off it onto '" + there.Value.collider.name + "'");
                            return;
                        }
                        // Nothing under him there either: the pad follows him at the same height.
                        if (feet.y < pos.y - 0.02f) Move(new Vector3(feet.x, pos.y + 0.02f, feet.z));
                        MakePad(new Vector3(feet.x, pos.y, feet.z));
                        if (!_followSaid)
                        {
                            _followSaid = true;
                            Say("you stepped off the pad with still nothing under you - it goes along with you at the same height till a floor or the ground is there");
                        }
                        return;
                    }

                    // Play time is counted from the first playing frame, so a pad that only follows
                    // him never extends the minute; a pad laid after a drop gets its own minute.
                    if (played > _holdUntil) DropPad("a minute of play has passed");
                    return;
                }

                // No pad: watch for a straight drop from where he last stood, for a while.
                if (played > CatchFor) { UnityEngine.Object.Destroy(gameObject); return; }

                // Footing checks run at most every 0.1 s.
                if (Time.time < _safeCheck) return;
                _safeCheck = Time.time + 0.1f;
                // Anything within 0.25 m under the feet makes this the new last footing.
                if (Ground(feet, 0.25f).HasValue)
                {
                    _safe = Local(feet); _haveSafe = true;
                }
                else if (_haveSafe && _caught < 3 && feet.y < World(_safe).y - Drop &&
                         new Vector2(feet.x - World(_safe).x, feet.z - World(_safe).z).magnitude < 1.0f)
                {
                    _caught++;
                    _holdUntil = played + HoldFor;
                    var spot = World(_safe);
                    Move(spot + Vector3.up * 0.05f);
                    MakePad(spot);
                    Say("you dropped " + (spot.y - feet.y).ToString("F1") + " m straight down just after loading - put back where you stood and held there till the floor is ready");
                }
            }
            catch (Exception e) { if (PlayerLoadGuard.Log != null) PlayerLoadGuard.Log.LogWarning("Load guard: " + e.Message); UnityEngine.Object.Destroy(gameObject); }
        }

        private void OnDestroy()
        {
            // The pad is not a child of the keeper, so it has to be removed here.
            if (_pad != null) UnityEngine.Object.Destroy(_pad);
        }
    }

    // Checks once, half a second into play, whether a building a mod has just put back
    // has been built round the player. If he is stuck in it, he is moved to the spot given
    // relative to the building, set on whatever floor is found under it.
    internal sealed class BuildingRescue : MonoBehaviour
    {
        private GameObject _b;
        private Transform _bt;
        private Vector3 _safeLocal;
        private Func<Vector3, string> _stuck;
        private string _what;
        private float _at;

        internal void Begin(GameObject b, Vector3 safeFeet, Func<Vector3, string> stuck,
                            string what)
        {
            _b = b; _bt = b.transform;
            // Stored relative to the building, so the spot follows it if it moves before the
            // check.
            _safeLocal = _bt.InverseTransformPoint(safeFeet);
            // Unlike the keeper, the half second counts from Begin. The check also waits until the
            // game is playing.
            _stuck = stuck; _what = what; _at = Time.time + 0.5f;
        }

        private void Say(string s)
        {
            if (PlayerLoadGuard.Log != null) PlayerLoadGuard.Log.LogInfo("Load guard: " + s + ".");
        }

        private void Update()
        {
            try
            {
                if (_b == null) { UnityEngine.Object.Destroy(gameObject); return; }
                if (Time.time < _at || !GameState.playing) return;
                Check();
                UnityEngine.Object.Destroy(gameObject);
            }
            catch (Exception e)
            {
                if (PlayerLoadGuard.Log != null) PlayerLoadGuard.Log.LogWarning("Load guard: " + e.Message);
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        private void Check()
        {
            var cc = Refs.charController;
            if (cc == null || GameState.currentBoat != null) return;

            // The player's collider, measured in world units.
            var ct = cc.transform;
            float s = Mathf.Abs(ct.lossyScale.y);
            float ch = cc.height * s;
            // The larger horizontal scale is used, so the radius is not taken too small.
            float cr = cc.radius * Mathf.Max(Mathf.Abs(ct.lossyScale.x), Mathf.Abs(ct.lossyScale.z));
            var feet = ct.TransformPoint(cc.center) - Vector3.up * (ch * 0.5f);

            // Only if the player is near the building's colliders at all.
            var bounds = default(Bounds); bool any = false;
            foreach (var c in _b.GetComponentsInChildren<Collider>())
                if (c != null && c.enabled && !c.isTrigger)
                {
                    if (!any) { bounds = c.bounds; any = true; } else bounds.Encapsulate(c.bounds);
                }
            if (!any) return;
            // Expand grows the size, so the box grows 1 m on each side. The test point is the
            // middle of his body.
            bounds.Expand(2.0f);
            if (!bounds.Contains(feet + Vector3.up * (ch * 0.5f))) return;

            // Physics queries must see the transforms moved this frame, such as the restored
            // building.
            UnityEngine.Physics.SyncTransforms();
            string stuck = _stuck != null ? _stuck(feet) : null;
            // Otherwise, stuck if any of the building's colliders overlaps his body.
            if (stuck == null)
            {
                var from = feet + Vector3.up * (cr + 0.15f);
                // Max keeps the top at or above the start for a short capsule.
                var to = feet + Vector3.up * Mathf.Max(cr + 0.2f, ch - cr - 0.05f);
                // The capsule starts cr + 0.15 above the feet and is narrowed to 0.85 cr, so the
                // floor he stands on or a wall he only touches is not counted. With cr 0.5 and ch
                // 2 it runs from 0.65 to 1.45 m above the feet, radius 0.425, so it reaches from
                // 0.225 to 1.875 m.
                foreach (var c in UnityEngine.Physics.OverlapCapsule(from, to, cr * 0.85f, ~0, QueryTriggerInteraction.Ignore))
                    if (c != null && c != cc && c.transform.IsChildOf(_bt) && !c.transform.IsChildOf(ct))
                    { stuck = "inside its walls ('" + c.name + "')"; break; }
            }
            if (stuck == null) { Say(_what + " is built round you - you stand free in it"); return; }

            var to3 = _bt.TransformPoint(_safeLocal);
            RaycastHit hit;
            // A floor up to 2 m under the spot is used; otherwise the spot is used as given.
            if (UnityEngine.Physics.Raycast(to3 + Vector3.up * 1.0f, Vector3.down, out hit, 3f, ~0, QueryTriggerInteraction.Ignore))
                to3 = hit.point + Vector3.up * 0.05f;
            bool wasOn = cc.enabled;
            cc.enabled = false;
            ct.position += to3 - feet;
            cc.enabled = wasOn;
            Say("you were " + stuck + " as " + _what + " was built round you - put on its floor inside its door");
        }
    }
}
