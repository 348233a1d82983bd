using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AlveLia
{
    // Keeps the weather out of a mod's rooms: each room's trigger box is given to the game's
    // falling-rain systems as a place where drops die, while the room is near the camera.
    internal static class IndoorWeather
    {
        private const float Reach = 400f;

        private static readonly List<Component> _rooms = new List<Component>();
        // The room boxes given to the rain, taken back when their room is no longer near.
        private static readonly List<Collider> _given = new List<Collider>();
        private static Action<string> _log;
        private static int _notes;

        internal static void Ensure(GameObject host, Action<string> log)
        {
            _log = log;
            if (host != null && host.GetComponent<IndoorWeatherKeeper>() == null) host.AddComponent<IndoorWeatherKeeper>();
        }

        // A room that is on: its trigger box keeps the rain out.
        internal static void Track(Component room)
        {
            if (room != null && !_rooms.Contains(room)) _rooms.Add(room);
        }

        // A room that is off or gone is given to the rain no more.
        internal static void Untrack(Component room)
        {
            _rooms.Remove(room);
        }

        internal static void Tick()
        {
            _rooms.RemoveAll(r => r == null);
            if (_rooms.Count == 0 && _given.Count == 0) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            List<Collider> near = new List<Collider>();
            foreach (Component room in _rooms)
            {
                if (!room.gameObject.activeInHierarchy) continue;
                if ((room.transform.position - cam.transform.position).sqrMagnitude > Reach * Reach) continue;
                foreach (Collider c in room.GetComponents<Collider>())
                    if (c != null && c.enabled && c.isTrigger) near.Add(c);
            }
            if (near.Count == 0 && _given.Count == 0) return;
            int given = 0;
            foreach (Rain rain in UnityEngine.Object.FindObjectsOfType<Rain>())
            {
                ParticleSystem[] systems = null;
                try { systems = Traverse.Create(rain).Field("rains").GetValue<ParticleSystem[]>(); }
                catch (Exception) { }
                if (systems == null) continue;
                foreach (ParticleSystem ps in systems)
                {
                    if (ps == null) continue;
                    ParticleSystem.TriggerModule trigger = ps.trigger;
                    // The slots of rooms that are gone, off or out of reach are given back first.
                    for (int i = 0; i < trigger.maxColliderCount; i++)
                    {
                        Collider c = trigger.GetCollider(i) as Collider;
                        if (c != null && _given.Contains(c) && !near.Contains(c)) trigger.SetCollider(i, null);
                    }
                    foreach (Collider box in near)
                    {
                        bool listed = false;
                        int free = -1;
                        for (int i = 0; i < trigger.maxColliderCount; i++)
                        {
                            Component c = trigger.GetCollider(i);
                            if (c == box) { listed = true; break; }
                            if (c == null && free < 0) free = i;
                        }
                        if (listed) continue;
                        if (free < 0)
                        {
                            if (_notes++ < 2 && _log != null) _log("the rain '" + ps.name + "' has no room left in its trigger list - drops still fall in some of our rooms.");
                            break;
                        }
                        // A trigger the rain already uses for something else than killing drops
                        // is left as it is.
                        if (trigger.enabled && free > 0 && trigger.inside != ParticleSystemOverlapAction.Kill) break;
                        trigger.SetCollider(free, box);
                        trigger.enabled = true;
                        trigger.inside = ParticleSystemOverlapAction.Kill;
                        trigger.outside = ParticleSystemOverlapAction.Ignore;
                        trigger.enter = ParticleSystemOverlapAction.Kill;
                        trigger.exit = ParticleSystemOverlapAction.Ignore;
                        if (!_given.Contains(box)) _given.Add(box);
                        given++;
                    }
                }
            }
            _given.RemoveAll(c => !near.Contains(c));
            if (given > 0 && _log != null && _notes++ < 6) _log("the rain kept out of " + given + " room box(es) near you.");
        }
    }

    // Hands the rooms near the camera to the rain every two seconds.
    internal sealed class IndoorWeatherKeeper : MonoBehaviour
    {
        private float _next;

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 2f;
            try { IndoorWeather.Tick(); }
            catch (Exception) { }
        }
    }
}
