/*
 * Moves the player between the two levels of a fort when its ladder is activated, tracks whether
 * the player stands inside any room trigger, and accumulates mesh data for generated geometry. The
 * ladder works in the fort's local frame: it compares the player's feet with midY, picks the
 * opposite end, drops that end onto the floor below it and searches rings of nearby points for one
 * where the capsule fits. OutpostInterior keeps a count shared by all rooms plus a count per room,
 * so leaving one of two overlapping rooms does not switch the game to outdoors. Mb appends
 * vertices, normals and UVs to parallel lists and triangle indices into them, and each method that
 * adds faces picks the winding that agrees with the normal it was given.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CalvoTix
{
  public partial class CalvoTixPlugin : BaseUnityPlugin
  {
    internal partial class OutpostLadder : GoPointerButton
    {
      /// <summary>
      /// Returns without moving anything when there is no character controller, the ladder has no
      /// parent or the player is on a boat. Any exception is caught and only its message is logged
      /// as a warning.
      /// </summary>
      public override void OnActivate(GoPointer activatingPointer)
      {
        try
        {
          CharacterController cc = Refs.charController;
          // The ladder's parent is taken as the fort; all floor and height tests below work in its
          // frame.
          Transform fort = transform.parent;
          if (cc == null || fort == null || GameState.currentBoat != null) return;
          Transform body = cc.transform;
          // Controller height and radius are in local units, so they are scaled by the body's
          // world scale; the radius takes the larger horizontal axis. Example: height 2 with
          // lossyScale.y 1.5 gives 3 m.
          float height = cc.height * Mathf.Abs(body.lossyScale.y);
          float radius = cc.radius * Mathf.Max(Mathf.Abs(body.lossyScale.x), Mathf.Abs(body.lossyScale.z));
          // The capsule centre in world space minus half the scaled height is the capsule's lowest
          // point, used here as the feet.
          Vector3 feet = body.TransformPoint(cc.center) - Vector3.up * (height * 0.5f);
          // Tested in the fort's frame so the comparison with midY follows the fort's own position
          // and rotation.
          bool above = fort.InverseTransformPoint(feet).y > midY;
          Vector3 spot = StandingSpot(fort, above ? down : up, cc, radius, height);
          // The body is moved by the difference between the feet and the chosen spot, so the feet
          // land on the spot whatever the capsule's centre offset.
          Vector3 shift = spot - feet;
          bool wasEnabled = cc.enabled;
          // The controller is disabled during the move because an enabled CharacterController can
          // override a direct position change; its previous enabled state is then restored.
          cc.enabled = false;
          body.position += shift;
          cc.enabled = wasEnabled;
          // Pushes the new transform into the physics scene at once, so later queries and the
          // controller's next move see the new position.
          Physics.SyncTransforms();
          PlayerClimb.ClickRatlines();
          if (Instance != null)
            Instance.Logger.LogInfo("CalvoTix: the tower ladder - "
              + (above ? "down to the top room" : "up onto the platform")
              + ", feet set at " + fort.InverseTransformPoint(spot).ToString("F2") + " in the fort's frame.");
        }
        catch (Exception ex)
        {
          if (Instance != null)
            Instance.Logger.LogWarning("CalvoTix: the tower ladder - " + ex.Message);
        }
      }

      /// <summary>The ladder end's own spot set on the floor below it, or the
      /// nearest spot in a few rings around it with room for the player.</summary>
      private static Vector3 StandingSpot(Transform fort, Vector3 local, CharacterController cc, float r, float h)
      {
        // The requested end in world space, dropped onto a fort floor if one lies within 0.6 m;
        // this is returned as the fallback when no candidate has room.
        Vector3 spot = fort.TransformPoint(local);
        float floorY;
        // The 0.03 m lift keeps the capsule from starting inside the floor.
        if (Floor(fort, spot, out floorY)) spot.y = floorY + 0.03f;
        // Ring 0 is the end itself; rings 1 to 3 test 8 points each at 0.3, 0.6 and 0.9 local
        // units, so at most 25 candidates are tried, nearest ring first.
        for (int ring = 0; ring <= 3; ring++)
        {
          int steps = ring == 0 ? 1 : 8;
          for (int k = 0; k < steps; k++)
          {
            // With 8 steps, k = 2 gives an angle of PI/2, an offset along the fort's local +z.
            float ang = k * Mathf.PI * 2f / steps;
            float dist = ring * 0.3f;
            // The offset is added in the fort's local frame, so the ring lies in the fort's
            // horizontal plane and scales with the fort.
            Vector3 p = fort.TransformPoint(local + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist));
            if (!Floor(fort, p, out floorY)) continue;
            // A floor more than 0.35 local units above or below the end's own height is skipped,
            // so a candidate cannot land on a different level.
            if (Mathf.Abs(fort.InverseTransformPoint(new Vector3(p.x, floorY, p.z)).y - local.y) > 0.35f) continue;
            p.y = floorY + 0.03f;
            // The first candidate where the capsule fits is taken.
            if (Room(p, cc, r, h)) return p;
          }
        }
        // Reached when no candidate had room; the spot may then have no floor under it either.
        return spot;
      }

      /// <summary>The nearest floor of the fort itself (never a ladder) within
      /// 0.6 m above or below a point.</summary>
      private static bool Floor(Transform fort, Vector3 at, out float y)
      {
        // The out value defaults to the point's own height when no floor is found; callers use it
        // only on a true result.
        y = at.y;
        float nearest = float.MaxValue;
        bool found = false;
        // The ray starts 0.6 above the point and runs 1.2 down, covering 0.6 either side; all
        // layers are hit and triggers ignored. RaycastAll returns hits in no set order, so the
        // nearest is picked by distance below.
        foreach (RaycastHit hit in Physics.RaycastAll(at + Vector3.up * 0.6f, Vector3.down, 1.2f, -1, QueryTriggerInteraction.Ignore))
        {
          // Only colliders under the fort count as floor.
          if (hit.collider == null || !hit.collider.transform.IsChildOf(fort)) continue;
          // A collider carrying an OutpostLadder is skipped so the ladder itself is never taken as
          // floor.
          if (hit.collider.GetComponent<OutpostLadder>() != null) continue;
          if (hit.distance < nearest) { nearest = hit.distance; y = hit.point.y; found = true; }
        }
        return found;
      }

      /// <summary>Whether the player's capsule fits standing on a spot; loose
      /// physics objects are pushed aside and do not count.</summary>
      private static bool Room(Vector3 foot, CharacterController cc, float r, float h)
      {
        // The lower sphere's centre sits r + 0.05 above the foot, so the capsule clears the floor
        // it stands on. Example: r 0.3, h 1.8 gives centres at 0.35 and 1.5 and, with radius
        // 0.285, a top at 1.785.
        Vector3 bottom = foot + Vector3.up * (r + 0.05f);
        Vector3 top = foot + Vector3.up * Mathf.Max(r + 0.05f, h - r);
        // The 0.95 radius leaves a small margin so grazing a wall does not reject a spot.
        foreach (Collider c in Physics.OverlapCapsule(bottom, top, r * 0.95f, -1, QueryTriggerInteraction.Ignore))
        {
          // The player's own colliders never block.
          if (c == null || c == cc || c.transform.IsChildOf(cc.transform)) continue;
          // Layers the controller never collides with do not block either.
          if (Physics.GetIgnoreLayerCollision(cc.gameObject.layer, c.gameObject.layer)) continue;
          // Any collider without a rigidbody, or with a kinematic one, blocks the spot.
          if (c.attachedRigidbody == null || c.attachedRigidbody.isKinematic) return false;
        }
        return true;
      }
    }

    /// <summary>A room trigger: the player inside any of them counts as
    /// indoors, with the game's indoor sound.</summary>
    private sealed class OutpostInterior : MonoBehaviour
    {
      /// <summary>
      /// Shared by every room: player entries not yet matched by exits across all rooms. _mine is
      /// this room's part of that total.
      /// </summary>
      private static int _inside;
      private int _mine;

      private void OnEnable()
      {
        AlveLia.IndoorWeather.Track(this);
      }

      private void OnDisable()
      {
        AlveLia.IndoorWeather.Untrack(this);
        // LetGo removes this room's part so a room disabled with the player inside does not leave
        // its entries in the shared count.
        LetGo();
      }

      private void OnTriggerEnter(Collider other)
      {
        // Each collider tagged Player counts once, so a player with two tagged colliders needs two
        // exits to balance.
        if (!other.CompareTag("Player")) return;
        _inside++;
        _mine++;
        GameState.indoors = true;
        // Mixer errors are swallowed, so the indoor flag is set even when the transition fails.
        try { AudioMixers.instance.indoorSnapshot.TransitionTo(1.5f); }
        catch (Exception) { }
      }

      private void OnTriggerExit(Collider other)
      {
        if (!other.CompareTag("Player")) return;
        // Both counts are kept from going below zero on an unmatched exit.
        if (_mine > 0) _mine--;
        _inside = Mathf.Max(0, _inside - 1);
        // Only the last exit switches to outdoors. Example: enter A (1), enter B (2), leave A (1,
        // still indoors), leave B (0, outdoors).
        if (_inside == 0)
        {
          GameState.indoors = false;
          try { AudioMixers.instance.outdoorSnapshot.TransitionTo(1.5f); }
          catch (Exception) { }
        }
      }

      private void LetGo()
      {
        if (_mine <= 0) return;
        // Example: shared count 3 with this room holding 2 leaves 1, so the game stays indoors.
        _inside = Mathf.Max(0, _inside - _mine);
        _mine = 0;
        if (_inside == 0)
        {
          GameState.indoors = false;
          try { AudioMixers.instance.outdoorSnapshot.TransitionTo(1.5f); }
          catch (Exception) { }
        }
      }

      private void OnDestroy()
      {
        // OnDisable, and so LetGo, runs before OnDestroy for an active room; this then zeroes the
        // whole shared count and clears the flag without an audio transition.
        if (_inside > 0)
        {
          _inside = 0;
          GameState.indoors = false;
        }
      }
    }

    private sealed partial class Mb
    {
      // <summary>The texture unit metres, uniform across both axes.</summary>
      private readonly float _tile;
      // <summary>The vertical scale of the same texture where it differs from the
      // horizontal - a stair tread/riser strip runs long in one direction and
      // short in the other; isotropic builders set _tile == _tileV.</summary>
      private readonly float _tileV;
      // <summary>The texture's own aspect on a wall (see Uv).</summary>
      private readonly bool _turned;
      /// <summary>
      /// _v, _n and _uv grow together, index i describing one vertex; _t holds index triples into
      /// them, one triangle each.
      /// </summary>
      private readonly List<Vector3> _v = new List<Vector3>();
      private readonly List<Vector3> _n = new List<Vector3>();
      private readonly List<Vector2> _uv = new List<Vector2>();
      private readonly List<int> _t = new List<int>();

      /// <summary>
      /// Takes a normal per vertex and projects UVs top-down on x and z.
      /// </summary>
      public void TriN(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 n0, Vector3 n1, Vector3 n2)
      {
        int i0 = _v.Count;
        _v.Add(p0); _v.Add(p1); _v.Add(p2);
        _n.Add(n0); _n.Add(n1); _n.Add(n2);
        _uv.Add(Uv(p0, Vector3.right, Vector3.forward));
        _uv.Add(Uv(p1, Vector3.right, Vector3.forward));
        _uv.Add(Uv(p2, Vector3.right, Vector3.forward));
        // If the corner order's cross product agrees with the summed vertex normals the order is
        // kept; otherwise the last two indices swap.
        bool straight = Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), n0 + n1 + n2) > 0f;
        if (straight) { _t.Add(i0); _t.Add(i0 + 1); _t.Add(i0 + 2); }
        else { _t.Add(i0); _t.Add(i0 + 2); _t.Add(i0 + 1); }
      }

      public void TriNUV(Vector3 p0, Vector3 p1, Vector3 p2,
        Vector3 n0, Vector3 n1, Vector3 n2, Vector2 t0, Vector2 t1, Vector2 t2)
      {
        int i0 = _v.Count;
        _v.Add(p0); _v.Add(p1); _v.Add(p2);
        _n.Add(n0); _n.Add(n1); _n.Add(n2);
        _uv.Add(t0); _uv.Add(t1); _uv.Add(t2);
        bool straight = Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), n0 + n1 + n2) > 0f;
        if (straight) { _t.Add(i0); _t.Add(i0 + 1); _t.Add(i0 + 2); }
        else { _t.Add(i0); _t.Add(i0 + 2); _t.Add(i0 + 1); }
      }

      /// <summary>
      /// One unit on both axes. Example: a tile of 2 gives one UV repeat every 2 m.
      /// </summary>
      public Mb(float tileMetres, bool turned = false) { _tile = tileMetres; _tileV = tileMetres; _turned = turned; }
      // <summary>An anisotropic texture unit, for the few mesh builders whose
      // texture is not square in world metres - one unit on each axis aside.</summary>
      public Mb(float tileU, float tileV, bool turned = false) { _tile = tileU; _tileV = tileV; _turned = turned; }

      /// <summary>
      /// Projects the point onto u and v, swaps the two when _turned and divides by the tile sizes.
      /// Example: p (3,0,1), u right, v forward, both tiles 2 gives (1.5, 0.5), or (0.5, 1.5) when
      /// turned.
      /// </summary>
      private Vector2 Uv(Vector3 p, Vector3 u, Vector3 v)
      {
        Vector2 a = _turned ? new Vector2(Vector3.Dot(p, v), Vector3.Dot(p, u))
          : new Vector2(Vector3.Dot(p, u), Vector3.Dot(p, v));
        return new Vector2(a.x / _tile, a.y / _tileV);
      }

      /// <summary>Re-derives UVs per vertex from the vertex's own position.</summary>
      public void MapUV(Func<Vector3, Vector2> f)
      {
        // Overwrites every UV; the lists stay the same length, so indexes line up.
        for (int i = 0; i < _v.Count; i++) _uv[i] = f(_v[i]);
      }

      /// <summary>Re-derives UVs per triangle rather than per vertex: f gets one of
      /// a triangle's own vertices, that same vertex's shading normal, and the
      /// triangle's own centroid.</summary>
      public void MapUVTri(Func<Vector3, Vector3, Vector3, Vector2> f)
      {
        // Vertices shared by two triangles, such as a quad's first and third corners, are written
        // twice; the later triangle's centroid wins.
        for (int i = 0; i + 2 < _t.Count; i += 3)
        {
          Vector3 c = (_v[_t[i]] + _v[_t[i + 1]] + _v[_t[i + 2]]) / 3f;
          for (int k = 0; k < 3; k++) _uv[_t[i + k]] = f(_v[_t[i + k]], _n[_t[i + k]], c);
        }
      }

      public int Count => _v.Count;

      /// <summary>A six-faced box, unlit from the inside.</summary>
      public void Box(Vector3 lo, Vector3 hi)
      {
        // Min and Max let the corners come in any order; a box under 1 mm on any axis is dropped.
        Vector3 a = Vector3.Min(lo, hi), b = Vector3.Max(lo, hi);
        if (b.x - a.x < 0.001f || b.y - a.y < 0.001f || b.z - a.z < 0.001f) return;
        // Top and bottom take UVs on x and z, the x faces on z and y, the z faces on x and y; Quad
        // sets the winding from each normal.
        Quad(new Vector3(a.x, b.y, a.z), new Vector3(a.x, b.y, b.z), new Vector3(b.x, b.y, b.z),
          new Vector3(b.x, b.y, a.z), Vector3.up, Vector3.right, Vector3.forward);
        Quad(new Vector3(a.x, a.y, a.z), new Vector3(a.x, a.y, b.z), new Vector3(b.x, a.y, b.z),
          new Vector3(b.x, a.y, a.z), Vector3.down, Vector3.right, Vector3.forward);
        Quad(new Vector3(b.x, a.y, a.z), new Vector3(b.x, a.y, b.z), new Vector3(b.x, b.y, b.z),
          new Vector3(b.x, b.y, a.z), Vector3.right, Vector3.forward, Vector3.up);
        Quad(new Vector3(a.x, a.y, a.z), new Vector3(a.x, a.y, b.z), new Vector3(a.x, b.y, b.z),
          new Vector3(a.x, b.y, a.z), Vector3.left, Vector3.forward, Vector3.up);
        Quad(new Vector3(a.x, a.y, b.z), new Vector3(b.x, a.y, b.z), new Vector3(b.x, b.y, b.z),
          new Vector3(a.x, b.y, b.z), Vector3.forward, Vector3.right, Vector3.up);
        Quad(new Vector3(a.x, a.y, a.z), new Vector3(b.x, a.y, a.z), new Vector3(b.x, b.y, a.z),
          new Vector3(a.x, b.y, a.z), Vector3.back, Vector3.right, Vector3.up);
      }

      /// <summary>A plank or slate with faces: both sides plus a thickness around.</summary>
      public void Sheet(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float thick)
      {
        // The normal comes from the two edges at p0 and is flipped to point upward, so the
        // thickness always hangs below; a vertical sheet keeps its computed normal.
        Vector3 n = Vector3.Cross(p1 - p0, p3 - p0).normalized;
        if (n.y < 0f) n = -n;
        Vector3 along = (p3 - p0).normalized, across = (p1 - p0).normalized;
        Vector3 off = n * thick;
        Quad(p0, p1, p2, p3, n, along, across);
        Quad(p0 - off, p1 - off, p2 - off, p3 - off, -n, along, across);
        // Each edge gets a band face whose normal is turned away from the midpoint of the p0-p2
        // diagonal.
        Vector3[] pts = { p0, p1, p2, p3 };
        for (int i = 0; i < 4; i++)
        {
          Vector3 a = pts[i], b = pts[(i + 1) % 4];
          Vector3 e = (b - a).normalized;
          Vector3 out2 = Vector3.Cross(e, n);
          if (Vector3.Dot(out2, a - (p0 + p2) * 0.5f) < 0f) out2 = -out2;
          Quad(a, b, b - off, a - off, out2, e, n);
        }
      }

      private void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3,
        Vector3 normal, Vector3 u, Vector3 v)
      {
        int i0 = _v.Count;
        // The four corners are taken in order around the quad and share one flat normal; the two
        // triangles are (0,1,2) and (0,2,3), mirrored when the corners wind against the normal.
        foreach (Vector3 p in new[] { p0, p1, p2, p3 })
          { _v.Add(p); _n.Add(normal); _uv.Add(Uv(p, u, v)); }
        bool facing = Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), normal) > 0f;
        if (facing) { _t.Add(i0); _t.Add(i0 + 1); _t.Add(i0 + 2); _t.Add(i0); _t.Add(i0 + 2); _t.Add(i0 + 3); }
        else { _t.Add(i0); _t.Add(i0 + 2); _t.Add(i0 + 1); _t.Add(i0); _t.Add(i0 + 3); _t.Add(i0 + 2); }
      }

      /// <summary>A quad with UVs taken from its world position along u and v.</summary>
      public void Face(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3,
        Vector3 normal, Vector3 u, Vector3 v)
      {
        Quad(p0, p1, p2, p3, normal, u, v);
      }

      /// <summary>As above with UVs projected top-down on x and z.</summary>
      public void Face(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 normal) => Quad(p0, p1, p2, p3, normal, Vector3.right, Vector3.forward);

      /// <summary>A quad with its own UVs instead of the world-aligned derivation</summary>
      public void FaceUV(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 normal,
        Vector2 t0, Vector2 t1, Vector2 t2, Vector2 t3)
      {
        // Same winding rule as Quad, but the caller's UVs are kept as given.
        int i0 = _v.Count;
        _v.Add(p0); _v.Add(p1); _v.Add(p2); _v.Add(p3);
        for (int i = 0; i < 4; i++) _n.Add(normal);
        _uv.Add(t0); _uv.Add(t1); _uv.Add(t2); _uv.Add(t3);
        bool facing = Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), normal) > 0f;
        if (facing) { _t.Add(i0); _t.Add(i0 + 1); _t.Add(i0 + 2); _t.Add(i0); _t.Add(i0 + 2); _t.Add(i0 + 3); }
        else { _t.Add(i0); _t.Add(i0 + 2); _t.Add(i0 + 1); _t.Add(i0); _t.Add(i0 + 3); _t.Add(i0 + 2); }
      }

      /// <summary>As above with one triangle instead of a quad - for a cap or
      /// tread that genuinely is triangular.</summary>
      public void TriUV(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 normal,
        Vector2 t0, Vector2 t1, Vector2 t2)
      {
        int i0 = _v.Count;
        _v.Add(p0); _v.Add(p1); _v.Add(p2);
        for (int i = 0; i < 3; i++) _n.Add(normal);
        _uv.Add(t0); _uv.Add(t1); _uv.Add(t2);
        bool facing = Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), normal) > 0f;
        if (facing) { _t.Add(i0); _t.Add(i0 + 1); _t.Add(i0 + 2); }
        else { _t.Add(i0); _t.Add(i0 + 2); _t.Add(i0 + 1); }
      }

      /// <summary>A single flat card, seen from either side.</summary>
      public void Card(Vector3 c, Vector3 right, Vector3 up, float w, float h)
      {
        // w and h are full sizes, halved here to reach the corners from the centre.
        Vector3 r = right.normalized * (w * 0.5f);
        Vector3 u = up.normalized * (h * 0.5f);
        Vector3 n = Vector3.Cross(right, up).normalized;
        Vector3 p0 = c - r - u, p1 = c - r + u, p2 = c + r + u, p3 = c + r - u;
        CardFace(p0, p1, p2, p3, n);
        // The back face reverses the corners and the normal so both sides render; on it the UV u
        // runs the opposite way along right.
        CardFace(p3, p2, p1, p0, -n);
      }

      private void CardFace(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 n)
      {
        int i0 = _v.Count;
        _v.Add(p0); _v.Add(p1); _v.Add(p2); _v.Add(p3);
        for (int i = 0; i < 4; i++) _n.Add(n);
        _uv.Add(new Vector2(0f, 0f)); _uv.Add(new Vector2(0f, 1f));
        _uv.Add(new Vector2(1f, 1f)); _uv.Add(new Vector2(1f, 0f));
        if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), n) > 0f)
        { _t.Add(i0); _t.Add(i0 + 1); _t.Add(i0 + 2); _t.Add(i0); _t.Add(i0 + 2); _t.Add(i0 + 3); }
        else
        { _t.Add(i0); _t.Add(i0 + 2); _t.Add(i0 + 1); _t.Add(i0); _t.Add(i0 + 3); _t.Add(i0 + 2); }
      }

      /// <summary>A flat convex polygon, fanned out from its first corner.</summary>
      public void Poly(Vector3[] p, Vector3 normal, Vector3 u, Vector3 v)
      {
        // Fewer than three points adds nothing. n points give n - 2 fan triangles, all wound by
        // the test on the first three.
        if (p == null || p.Length < 3) return;
        int i0 = _v.Count;
        foreach (Vector3 q in p)
          { _v.Add(q); _n.Add(normal); _uv.Add(Uv(q, u, v)); }
        bool facing = Vector3.Dot(Vector3.Cross(p[1] - p[0], p[2] - p[0]), normal) > 0f;
        for (int i = 1; i + 1 < p.Length; i++)
        {
          if (facing) { _t.Add(i0); _t.Add(i0 + i); _t.Add(i0 + i + 1); }
          else { _t.Add(i0); _t.Add(i0 + i + 1); _t.Add(i0 + i); }
        }
      }

      /// <summary>One log, both ends flat: a prism of a few sides between two
      /// points, each side its own flat face.</summary>
      public void Log(Vector3 a, Vector3 b, float r, int sides)
      {
        Vector3 axis = b - a;
        // An axis under 1 cm or fewer than three sides adds nothing.
        if (axis.sqrMagnitude < 0.0001f || sides < 3) return;
        axis.Normalize();
        // Near-vertical axes cross with right instead of up, since the cross with up would be
        // almost zero.
        Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
        Vector3 v = Vector3.Cross(axis, u);
        Vector3[] ring0 = new Vector3[sides], ring1 = new Vector3[sides];
        for (int i = 0; i < sides; i++)
        {
          // The half-step offset puts faces, not corners, on the u and v directions; with 4 sides
          // corners sit at 45, 135, 225 and 315 degrees.
          float ang = (i + 0.5f) * 2f * Mathf.PI / sides;
          Vector3 k = (u * Mathf.Cos(ang) + v * Mathf.Sin(ang)) * r;
          ring0[i] = a + k;
          ring1[i] = b + k;
        }
        for (int i = 0; i < sides; i++)
        {
          int j = (i + 1) % sides;
          // The edge midpoint minus a is perpendicular to the axis because ring0 lies in the plane
          // through a.
          Vector3 n = ((ring0[i] + ring0[j]) * 0.5f - a).normalized;
          Quad(ring0[i], ring0[j], ring1[j], ring1[i], n, axis, Vector3.Cross(n, axis));
        }
        // Caps: ring0 faces back along the axis at a, ring1 forward at b.
        Poly(ring0, -axis, u, v);
        Poly(ring1, axis, u, v);
      }

      /// <summary>A log whose UVs are laid into one island of an atlas: around
      /// the log across its width, along the log up its height.</summary>
      public void AtlasLog(Vector3 a, Vector3 b, float r, int sides, Rect isle)
      {
        // Builds with Log, then overwrites the UVs of just the vertices it added; a skipped log
        // leaves nothing to map.
        int first = _v.Count;
        Log(a, b, r, sides);
        if (_v.Count == first) return;
        Vector3 axis = b - a;
        float len = axis.magnitude;
        axis /= len;
        // The same u as Log's, so around is the cosine of each vertex's angle from u: 1 maps to
        // the island's right edge, 0 to its middle and -1 to its left, matching both halves of the
        // log. Cap vertices share ring positions and so ring UVs.
        Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
        for (int i = first; i < _v.Count; i++)
        {
          Vector3 d = _v[i] - a;
          float along = Vector3.Dot(d, axis);
          Vector3 radial = d - axis * along;
          float around = radial.sqrMagnitude > 1e-08f ? Vector3.Dot(radial.normalized, u) : 0f;
          _uv[i] = new Vector2(isle.xMin + isle.width * (0.5f + 0.5f * around),
            isle.yMin + isle.height * Mathf.Clamp01(along / len));
        }
      }

      /// <summary>A quad spanned from a corner by two edges, filled with one atlas window.</summary>
      public void WinFace(Vector3 o, Vector3 along, Vector3 across, Vector3 normal, Rect win)
      {
        // across spans the window's x and along its y, corner o taking the window's minimum.
        FaceUV(o, o + across, o + across + along, o + along, normal,
          new Vector2(win.xMin, win.yMin), new Vector2(win.xMax, win.yMin),
          new Vector2(win.xMax, win.yMax), new Vector2(win.xMin, win.yMax));
      }

      /// <summary>A squared beam between two points, half-extents up and side:
      /// cut into pieces no longer than the shortest face island allows, each
      /// face of each piece taking its own window, and both ends capped.</summary>
      public void AtlasBeam(Vector3 a, Vector3 b, Vector3 up, Vector3 side, Rect[] faces, Rect[] ends,
        float perM, System.Random rnd)
      {
        // up and side are half-extents, so the section is 2|up| by 2|side|. Example: face islands
        // 0.25 high and perM 0.1 give maxRun 2.5 m; a 6 m beam becomes 3 pieces of 2 m, and the
        // -0.0001 keeps a 5 m beam at 2 pieces rather than 3.
        Vector3 span = b - a;
        float len = span.magnitude;
        if (len < 0.001f || up.sqrMagnitude < 1e-08f || side.sqrMagnitude < 1e-08f) return;
        float maxRun = float.MaxValue;
        foreach (Rect f in faces) maxRun = Mathf.Min(maxRun, f.height / Mathf.Max(1e-05f, perM));
        int pieces = Mathf.Max(1, Mathf.CeilToInt(len / maxRun - 0.0001f));
        float piece = len / pieces;
        Vector3 upN = up.normalized, sideN = side.normalized, dir = span / len;
        float upW = 2f * up.magnitude, sideW = 2f * side.magnitude;
        for (int p = 0; p < pieces; p++)
        {
          Vector3 o = a + dir * (piece * p);
          Vector3 step = dir * piece;
          // Bottom, +side, top and -side faces per piece; each draws its own rect, so rnd is
          // consumed four times per piece, then twice for the ends, always in the same order.
          WinFace(o - up - side, step, side * 2f, -upN,
            CalvoTixPlugin.PierWindow(CalvoTixPlugin.PickRect(faces, rnd), piece, sideW, perM, rnd));
          WinFace(o - up + side, step, up * 2f, sideN,
            CalvoTixPlugin.PierWindow(CalvoTixPlugin.PickRect(faces, rnd), piece, upW, perM, rnd));
          WinFace(o + up - side, step, side * 2f, upN,
            CalvoTixPlugin.PierWindow(CalvoTixPlugin.PickRect(faces, rnd), piece, sideW, perM, rnd));
          WinFace(o - up - side, step, up * 2f, -sideN,
            CalvoTixPlugin.PierWindow(CalvoTixPlugin.PickRect(faces, rnd), piece, upW, perM, rnd));
        }
        // End caps at a and b, facing back and forward along the beam.
        WinFace(a - up - side, side * 2f, up * 2f, -dir,
          CalvoTixPlugin.PierWindow(CalvoTixPlugin.PickRect(ends, rnd), sideW, upW, perM, rnd));
        WinFace(b - up - side, side * 2f, up * 2f, dir,
          CalvoTixPlugin.PierWindow(CalvoTixPlugin.PickRect(ends, rnd), sideW, upW, perM, rnd));
      }

      /// <summary>An extruded timber: six faces, a rectangular cross-section,
      /// stretched between two points. The texture's own aspect is preserved;
      /// a rounded log belongs to Log() instead.</summary>
      public void Timber(Vector3 lo, Vector3 hi)
      {
        // Corners are sorted and a timber under 1 mm on any axis is dropped. L is the longest
        // extent, ties going to x, then y.
        Vector3 a = Vector3.Min(lo, hi), b = Vector3.Max(lo, hi);
        Vector3 e = b - a;
        if (e.x < 0.001f || e.y < 0.001f || e.z < 0.001f) return;
        Vector3 L = e.x >= e.y && e.x >= e.z ? Vector3.right
          : e.y >= e.z ? Vector3.up : Vector3.forward;
        // Faces along the length run u along L; end faces use right, or up when the end faces
        // sideways. Example: a post along y has end caps using right and sides running up the
        // post.
        Func<Vector3, Vector3> U = n => Mathf.Abs(Vector3.Dot(n, L)) > 0.5f
          ? (Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up) : L;
        Action<Vector3, Vector3, Vector3, Vector3, Vector3> quad = (p0, p1, p2, p3, n) =>
        { Vector3 u = U(n); Quad(p0, p1, p2, p3, n, u, Vector3.Cross(n, u)); };
        quad(new Vector3(a.x, b.y, a.z), new Vector3(a.x, b.y, b.z), new Vector3(b.x, b.y, b.z), new Vector3(b.x, b.y, a.z), Vector3.up);
        quad(new Vector3(a.x, a.y, a.z), new Vector3(a.x, a.y, b.z), new Vector3(b.x, a.y, b.z), new Vector3(b.x, a.y, a.z), Vector3.down);
        quad(new Vector3(b.x, a.y, a.z), new Vector3(b.x, a.y, b.z), new Vector3(b.x, b.y, b.z), new Vector3(b.x, b.y, a.z), Vector3.right);
        quad(new Vector3(a.x, a.y, a.z), new Vector3(a.x, a.y, b.z), new Vector3(a.x, b.y, b.z), new Vector3(a.x, b.y, a.z), Vector3.left);
        quad(new Vector3(a.x, a.y, b.z), new Vector3(b.x, a.y, b.z), new Vector3(b.x, b.y, b.z), new Vector3(a.x, b.y, b.z), Vector3.forward);
        quad(new Vector3(a.x, a.y, a.z), new Vector3(b.x, a.y, a.z), new Vector3(b.x, b.y, a.z), new Vector3(a.x, b.y, a.z), Vector3.back);
      }
    }
  }
}
