using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System.IO.Compression;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>A free spot for a tent on the Chronos pad. It picks the first of the nine grid
        /// points, 3x3 and 1.2 apart around the pad, whose key (key + index) is unused and whose
        /// box above the ground holds no ship item and no item rigidbody. The key is then marked
        /// used, and pos is that point on the terrain, raised by lift.</summary>
        bool ChTentFree(Vector3 size, HashSet<int> used, int key, float lift, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (_chTentPad == null || _chFarm == null || _chFarm.terr == null) return false;
            Terrain tr = _chFarm.terr;
            for (int i = 0; i < 9; i++)
            {
                if (used.Contains(key + i)) continue;
                Vector3 world = _chTentPad.TransformPoint(
                    new Vector3((i % 3 - 1) * 1.2f, 0f, (i / 3 - 1) * 1.2f));
                // SampleHeight is relative to the terrain, so the terrain's own height is added.
                float ground = tr.SampleHeight(world) + tr.transform.position.y;
                bool busy = false;
                // The box starts 0.1 above the ground and is as tall as size.y. Every layer is
                // checked, and triggers are ignored.
                foreach (Collider cl in Physics.OverlapBox(
                    new Vector3(world.x, ground + 0.1f + size.y * 0.5f, world.z), size * 0.5f,
                    _chTentPad.rotation, ~0, QueryTriggerInteraction.Ignore))
                    if (cl != null && (cl.GetComponentInParent<ShipItem>() != null
                        || cl.GetComponent<ItemRigidbody>() != null)) { busy = true; break; }
                // The key is marked used only when a spot is returned, so later calls with the
                // same set pick other points.
                if (!busy) { used.Add(key + i); pos = new Vector3(world.x, ground + lift, world.z); return true; }
            }
            return false;
        }
        #region Chronos home

        /// <summary>Whether the Chronos house has been bought on this save.</summary>
        bool ChHouseOwned
        {
            get { return _chHouse != null && _chHouse.Bought; }
        }

        /// <summary>Unit compass vector toward a Unity heading in degrees (0 = north = +z,
        /// 90 = east).</summary>
        static Vector2 ChDirOf(float bearing)
        {
            float rad = bearing * Mathf.Deg2Rad;
            // A bearing of 90 gives (1, 0) and 0 gives (0, 1): x is east and y is north.
            return new Vector2(Mathf.Sin(rad), Mathf.Cos(rad));
        }

        /// <summary>World point: lx/ly = rim-ward/along distance from the island center in the
        /// island's own axes, y the world height.</summary>
        static Vector3 ChP(float lx, float ly, float y)
        {
            return new Vector3(ChHE + lx * ChAxOut.x + ly * ChAxAlong.x, y, ChHN + lx * ChAxOut.y + ly * ChAxAlong.y);
        }

        /// <summary>Chronos world point to its (rim-ward, along, height above ChH0) in the island's
        /// own axes: the inverse of ChP.</summary>
        static Vector3 ChL(Vector3 f)
        {
            float de = f.x - ChHE, dn = f.z - ChHN;
            // The height comes back relative to ChH0, not as ChP's world y. The two axes invert
            // ChP only when ChAxOut and ChAxAlong are orthogonal unit vectors.
            return new Vector3(de * ChAxOut.x + dn * ChAxOut.y, de * ChAxAlong.x + dn * ChAxAlong.y, f.y - ChH0);
        }

        /// <summary>A local point from (lx, ly, y): lx to -x, ly to z, y up.</summary>
        static Vector3 ChR(float lx, float ly, float y)
        {
            return new Vector3(-lx, y, ly);
        }

        /// <summary>Binds the Chronos house's settings: its sale switch, its price and its save
        /// number. It also sets up the house record and its volume.</summary>
        void BindChronosHome()
        {
            _chSale = Config.Bind("Chronos farm", "House for sale", true,
                "The two joined houses on the rise north-east of the Chronos dock can be bought as " +
                "one house: a for sale board on the front door, the doors shut until it is paid; once " +
                "yours, things left in them are saved there and the three garden plots are yours. Off: " +
                "the doors open to anyone (what was stored is kept).");
            _chHouse = new MaleficEstate
            {
                name = ChHouseName, what = "the house", place = "Chronos", sale = _chSale,
                y0 = 1f, y1 = 18f, price = Config.Bind("Chronos farm", "House price in gold", 800,
                    new ConfigDescription("What the board on the house's door asks, in gold. Its three " +
                                          "garden plots come with it (their first crops planted free).",
                                          new AcceptableValueRange<int>(1, 100000))),
                number = AlveLia.SaveBlock.Adopted(Config, "Chronos farm", "House save number", 229, "house", "the Chronos house", null),
            };
            _chHouse.volume = ChHouseVolume();
        }

        /// <summary>Makes the Chronos house's save entry once a game is loaded. This is a hidden
        /// object on the island that carries the save number, the sale and the local items. A
        /// number that is out of range, reserved, used elsewhere or already taken leaves the
        /// house not for sale this game.</summary>
        internal void EnsureChronosEstate()
        {
            MaleficEstate est = _chHouse;
            // Runs once a game: a set go means the entry was made, and dead means the game gave up
            // on it.
            if (est == null || SaveLoadManager.instance == null || est.go != null || est.dead) return;
            // When farming or Chronos is off, the house is given up for this game rather than
            // checked again.
            if ((_chOn != null && !_chOn.Value) || (_farm != null && !_farm.Value))
            {
                est.dead = true;
                return;
            }
            Transform isle = ChIslandObject();
            if (isle == null) return;
            SaveableObject[] table = SaveLoadManager.instance.GetCurrentObjects();
            int num = est.number.Value;
            // The number must index the table, and 0 is refused.
            if (table == null || num <= 0 || num >= table.Length)
            {
                Logger.LogWarning("Sailwind Farming: the save table has " + (table == null ? 0 : table.Length) +
                    " places; number " + num + " is outside it - the house at Chronos cannot be saved.");
                est.dead = true;
                return;
            }
            if (num >= 241 && num <= 246)
            {
                Logger.LogWarning("Sailwind Farming: save number " + num + " is one of 241 to 246 - the house at Chronos " +
                    "is NOT for sale. Choose another in F1 > Chronos farm and restart.");
                est.dead = true;
                return;
            }
            string clash = NumberSetFor(num, est);
            if (clash != null)
            {
                Logger.LogWarning("Sailwind Farming: save number " + num + " is " + clash + " - the house at Chronos " +
                    "is NOT for sale. Give it its own number in F1 > Chronos farm and restart.");
                est.dead = true;
                return;
            }
            // A slot already held by another object is never taken over.
            if (table[num] != null)
            {
                Logger.LogWarning("Sailwind Farming: save number " + num + " is already held by '" + table[num].name +
                    "' - the house at Chronos is NOT for sale. Choose another number in F1 > Chronos farm and restart.");
                est.dead = true;
                return;
            }
            GameObject go = null;
            try
            {
                go = new GameObject(est.name);
                go.SetActive(false);
                go.transform.SetParent(isle, false);
                Vector3 sc = isle.lossyScale;
                // Undo the island's scale so the save object has unit world scale; the 0.001 floor
                // avoids dividing by zero. For example, an island scale of 2 gives 0.5.
                go.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, sc.x), 1f / Mathf.Max(0.001f, sc.y),
                    1f / Mathf.Max(0.001f, sc.z));
                go.transform.rotation = Quaternion.identity;
                go.transform.position = isle.position;
                try
                {
                    // Assigning a tag that is not defined throws; that is caught here so the save
                    // entry is still made.
                    go.tag = "House";
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Sailwind Farming: the 'House' tag - " + ex.Message +
                        " (things left in the house at Chronos will not be kept).");
                }
                SaveableObject so = go.AddComponent<SaveableObject>();
                so.sceneIndex = num;
                so.dontLoadPosition = true;
                PurchasableBoat pb = go.AddComponent<PurchasableBoat>();
                pb.price = est.price.Value;
                pb.isHouse = true;
                GameObject ui = new GameObject(est.what + " sale");
                ui.transform.SetParent(go.transform, false);
                ui.SetActive(false);
                pb.RegisterUI(ui);
                BoatLocalItems li = go.AddComponent<BoatLocalItems>();
                li.debugDisableAutoCache = true;
                li.houseParentIsland = -1;
                HouseVolume(go, est.what + " volume", est.volume, est.y0, est.y1);
                go.SetActive(true);
                est.go = go;
                est.so = so;
                est.pb = pb;
                est.li = li;
                // The log reports whether the table now shows this object at num.
                Logger.LogInfo("Sailwind Farming: the house at Chronos holds save number " + num + " (price " + pb.price +
                    " gold)" + (table[num] == so ? "." : " - but the table shows '" +
                    (table[num] == null ? "nothing" : table[num].name) + "' there."));
            }
            catch (Exception ex)
            {
                est.dead = true;
                if (go != null)
                {
                    // Destroy only takes effect at the end of the frame, so the object is first
                    // detached to take it out of the island's children at once.
                    go.transform.SetParent(null, false);
                    Destroy(go);
                }
                Logger.LogWarning("Sailwind Farming: making the Chronos house's save entry - " + ex.Message +
                    " - it is not for sale this game.\n" + ex.StackTrace);
            }
        }

        /// <summary>Forgets the built Chronos house so that it is opened and built again.</summary>
        void ChronosHomeResetOld()
        {
            _chHouseGo = null;
            _chCutFor = null;
            _chHomeTry = 0f;
            if (_chHouse != null)
            {
                _chHouse.building = null;
                _chHouse.sign = null;
            }
        }

        /// <summary>Shows or hides the built Chronos house.</summary>
        void ChronosHomeShow(bool on)
        {
            if (_chHouseGo != null && _chHouseGo.activeSelf != on) _chHouseGo.SetActive(on);
        }

        /// <summary>Per-scene tick for the Chronos house. It first opens the house in the scene,
        /// retrying every 20 s, and then builds it. After that it keeps the house shown and
        /// ticks its sale. Once the house has been owned for 10 s of play, the garden plots 4 to 6
        /// become owned, and those never planted get their first crop free.</summary>
        void ChronosHomeTickOld(GameObject scen)
        {
            if (_chFrame == null || scen == null || _chFarm == null) return;
            if (_chCutFor != scen)
            {
                if (Time.time < _chHomeTry) return;
                // The next attempt is set before trying, so a failure waits 20 s. _chCutFor is set
                // only on success, and a new scene object starts the opening again.
                _chHomeTry = Time.time + 20f;
                try
                {
                    string what = ChTake(scen.transform);
                    _chCutFor = scen;
                    Logger.LogInfo("Sailwind Farming: the Chronos house opened - " + what);
                }
                catch (Exception ex)
                {
                    // Only the first six failures are logged, so retries do not flood the log.
                    if (_chNotes++ < 6)
                        Logger.LogWarning("Sailwind Farming: opening the Chronos house - " + ex.Message + "\n" + ex.StackTrace);
                }
                return;
            }
            if (_chHouseGo == null)
            {
                try
                {
                    Logger.LogInfo("Sailwind Farming: the Chronos house built - " + ChOwnParts());
                }
                catch (Exception ex)
                {
                    if (_chHouseGo != null)
                    {
                        _chHouseGo.transform.SetParent(null, false);
                        Destroy(_chHouseGo);
                    }
                    // On failure a placeholder takes the slot so that _chHouseGo is no longer null
                    // and the build is not retried every tick; building and sign are cleared so
                    // nothing points at the failed house.
                    _chHouseGo = new GameObject("Chronos house (not built)");
                    _chHouseGo.transform.SetParent(_chFrame, false);
                    if (_chHouse != null)
                    {
                        _chHouse.building = null;
                        _chHouse.sign = null;
                    }
                    Logger.LogWarning("Sailwind Farming: building the Chronos house - " + ex.Message + "\n" + ex.StackTrace);
                }
                return;
            }
            ChronosHomeShow(true);
            EstateTickOne(_chHouse);
            // Any tick outside play restarts the count, so the plots change hands only after 10 s
            // of unbroken play following ownership.
            if (!GameState.playing) _chPlaySince = -1f;
            else if (_chPlaySince < 0f) _chPlaySince = Time.time;
            PlotState[] state = _chFarm.state;
            if (state == null || !ChHouseOwned || _chPlaySince < 0f || Time.time - _chPlaySince < 10f) return;
            // Plots 4 to 6 are the house's three; k - 4 + 1 logs them as 1 to 3.
            for (int i = 4; i < 7 && i < state.Length; i++)
            {
                // A plot that is already owned is skipped, so this runs each tick until all three
                // are owned.
                if (state[i] == null || state[i].owned) continue;
                // Copy of i for the closure, because a for-loop variable is shared by all
                // iterations and OnSite may run the action later.
                int k = i;
                OnSite(_chFarm, () =>
                {
                    PlotState ps = _plots[k];
                    ps.owned = true;
                    bool planted = false;
                    // Only a plot that was never planted and has no day entries gets the free
                    // crop; a plot already in use is just marked owned.
                    if (ps.planted < 0 && ps.day.Count == 0)
                    {
                        ps.crop = Plots[k].crop;
                        ps.pick = -1;
                        ps.planted = Day;
                        ps.fert = 0;
                        ps.season = SeasonMark(InSeason(ps.crop, Day));
                        planted = true;
                    }
                    FarmPack();
                    Logger.LogInfo("Sailwind Farming: Chronos's garden plot " + (k - 4 + 1) + " - " +
                        (planted ? "its first crop of " + Lines[ps.crop].name.ToLower() + " planted with the house, free."
                                 : "it was planted already: left as it is."));
                });
            }
        }

        /// <summary>Clips a polygon to the side where keep(q) >= 0, adding a vertex where an edge
        /// crosses the line.</summary>
        static List<ChVert> ChClip(List<ChVert> poly, Func<Vector2, float> keep)
        {
            List<ChVert> res = new List<ChVert>(poly.Count + 2);
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                ChVert a = poly[i];
                ChVert b = poly[(i + 1) % n];
                float ka = keep(a.q), kb = keep(b.q);
                if (ka >= 0f) res.Add(a);
                if ((ka >= 0f) != (kb >= 0f))
                {
                    // The signs differ, so ka - kb is never zero. For example, ka = 2 and kb = -1
                    // give t = 2/3.
                    float t = ka / (ka - kb);
                    res.Add(new ChVert { q = Vector2.Lerp(a.q, b.q, t), w = Vector3.Lerp(a.w, b.w, t) });
                }
            }
            return res;
        }

        #endregion
    }
}
