/*
 * Cuts the Aestra Abbey town scenery around the old church and runs the church's sale as a house,
 * and also holds the Chronos site setup. AbbeySceneryTick hides the two cypresses, the door bush
 * and any bush standing on a path or in the garden. It cuts those pieces out of the merged scenery
 * mesh and plants copies at free spots in the Abbey frame. BindAbbeySale builds the church's
 * MaleficEstate record, and EnsureAbbeyEstate later gives it a SaveableObject slot in the game's
 * save table. AbbeySaleTick then keeps the price board, the locked doors and the brother salesman
 * in step with that record, and hands the garden plots to the player once the church is bought.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Clears the Abbey scenery where the church and its paths stand: the
        /// two cypresses and the bush by the door are hidden and the cypresses
        /// planted again at their marked spots, bushes on a path or in the
        /// garden are moved off it, and the merged scenery is cut around the
        /// hidden pieces.
        /// </summary>
        private void AbbeySceneryTick(Transform isl, Terrain terr)
        {
            // The work runs once per scenery instance: when the same object is seen again nothing
            // happens, while a reloaded scenery object is a new instance and is cut again.
            GameObject scen = AbbeySceneryObject(isl);
            if (scen == null || scen == _abCutFor) return;
            if (!AbTurn()) return;
            // The cut meshes made for the previous scenery instance are destroyed before new ones
            // are made, so that meshes from earlier cuts do not pile up.
            foreach (Mesh old in _abCut) if (old != null) Destroy(old);
            _abCut.Clear();
            _abCutFor = scen;
            // Collects every piece to hide and cut: matched cypresses, the door bush and each bush
            // that gets moved.
            var faithful = new List<Transform>();
            Transform[] treeObjs = new Transform[AbTreeNames.Length];
            Transform bushObj = null;
            // Passing true also searches inactive children, so hidden pieces are still found.
            foreach (Transform t in scen.GetComponentsInChildren<Transform>(true))
            {
                if (t == null) continue;
                // Positions are turned into the Abbey frame so that they can be compared with the
                // fixed frame coordinates, wherever the island lies in the world.
                Vector3 fr = _abFrame.InverseTransformPoint(t.position);
                for (int i = 0; i < AbTreeNames.Length; i++)
                {
                    if (t.name == AbTreeNames[i])
                    {
                        // AbTreeFrom holds x,z pairs, so tree i reads entries 2i and 2i+1. For
                        // example, i = 1 reads entries 2 and 3. A same-named object counts only
                        // within 2.5 m of that point, and if several qualify the last one found is
                        // kept.
                        var d = new Vector2(fr.x - AbTreeFrom[2 * i], fr.z - AbTreeFrom[2 * i + 1]);
                        if (d.magnitude < 2.5f) treeObjs[i] = t;
                    }
                }
                if (t.name == "bush_04")
                {
                    // The bush by the door is the bush_04 within 2.5 m of this fixed frame point.
                    // Any other bush_04 is treated like an ordinary bush below.
                    var d = new Vector2(fr.x - 756.21f, fr.z - 743.88f);
                    if (d.magnitude < 2.5f) bushObj = t;
                }
            }
            foreach (Transform t in treeObjs) if (t != null) faithful.Add(t);
            if (bushObj != null) faithful.Add(bushObj);
            var movers = new List<KeyValuePair<Transform, Vector2>>();
            foreach (Transform t in scen.GetComponentsInChildren<Transform>(true))
            {
                // The prefix test is case-sensitive. The door bush is left out here because it is
                // already hidden and is not replanted.
                if (t == null || !t.name.StartsWith("bush") || t == bushObj) continue;
                // A bush whose parent is also a bush is skipped, so each bush moves as one whole.
                if (t.parent != null && t.parent.name.StartsWith("bush")) continue;
                Vector3 fr = _abFrame.InverseTransformPoint(t.position);
                var here = new Vector2(fr.x, fr.z);
                // Only bushes within 1.2 m of a path or 1 m into the garden are moved. All others
                // stay untouched.
                if (!(AbPathNear(here.x, here.y, 1.2f) || AbInGarden(here.x, here.y, 1f))) continue;
                Vector2 spot = here;
                bool found = false;
                // The search tries rings from 2 m to 10 m in 0.5 m steps (17 rings) with 24
                // directions 15° apart on each ring, and the first clear point wins. Its
                // clearances of 2 m from a path and 1.5 m from the garden are wider than the test
                // that picked the bush.
                for (float r = 2f; r <= 10f && !found; r += 0.5f)
                    for (int k = 0; k < 24 && !found; k++)
                    {
                        float a = k * 15f * Mathf.Deg2Rad;
                        Vector2 c = here + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                        if (!AbPathNear(c.x, c.y, 2f) && !AbInGarden(c.x, c.y, 1.5f)
                            && !AbInChurch(c.x, c.y)) { spot = c; found = true; }
                    }
                // A bush with no clear point within 10 m is left where it is and is neither hidden
                // nor copied.
                if (found) { movers.Add(new KeyValuePair<Transform, Vector2>(t, spot)); faithful.Add(t); }
            }
            int cutN = 0;
            if (faithful.Count > 0)
            {
                // The material names of the hidden pieces are gathered without duplicates and
                // passed to HideScenery for the cut.
                var keepMats = new List<string>();
                foreach (Transform f2 in faithful)
                    foreach (Renderer r in f2.GetComponentsInChildren<Renderer>(true))
                        foreach (Material m in r.sharedMaterials)
                            if (m != null && !keepMats.Contains(m.name)) keepMats.Add(m.name);
                // HideScenery returns the number of merged triangles cut and stores its new meshes
                // in _abCut. Those meshes are destroyed on the next cut.
                cutN = HideScenery(scen.transform, faithful, _abCut, keepMats.ToArray());
                // The originals are disabled rather than destroyed, so the copies below are made
                // from inactive renderers and colliders and have to switch them back on.
                foreach (Transform f in faithful)
                    foreach (Renderer r in f.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                foreach (Transform f in faithful)
                    foreach (Collider c in f.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            }
            int moved = 0;
            // The planted copies are made only once: a later scenery instance is cut again but
            // keeps the copies already standing.
            if (_abTreesGo == null)
            {
                var tg = new GameObject("Sailwind Farming (Aestra Abbey trees)");
                // The copies hang under the Abbey frame, so their frame coordinates place them
                // directly.
                tg.transform.SetParent(_abFrame, false);
                foreach (KeyValuePair<Transform, Vector2> mv in movers)
                {
                    Transform t = mv.Key;
                    GameObject copy = Instantiate(t.gameObject, tg.transform);
                    copy.name = t.name + " (moved off the path by Sailwind Farming)";
                    Vector3 fr = _abFrame.InverseTransformPoint(t.position);
                    float g0 = FrameGround(terr, _abFrame, fr.x, fr.z);
                    // The bush keeps its height above the ground, clamped to ±0.3 m. For example,
                    // a bush 0.5 m above its old ground sits 0.3 m above the ground at its new
                    // spot, and one sunk 1 m sits 0.3 m below it.
                    float rel = fr.y - g0;
                    float g1 = FrameGround(terr, _abFrame, mv.Value.x, mv.Value.y);
                    copy.transform.position = _abFrame.TransformPoint(new Vector3(
                        mv.Value.x, g1 + Mathf.Clamp(rel, -0.3f, 0.3f), mv.Value.y));
                    copy.transform.rotation = t.rotation;
                    // Each copy takes the original's world scale as its local scale.
                    copy.transform.localScale = t.lossyScale;
                    copy.SetActive(true);
                    // The copies inherit the disabled state from the originals, so their renderers
                    // and colliders are switched back on here.
                    foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                    foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) c.enabled = true;
                    moved++;
                }
                for (int i = 0; i < treeObjs.Length; i++)
                {
                    Transform t = treeObjs[i];
                    if (t == null) continue;
                    GameObject copy = Instantiate(t.gameObject, tg.transform);
                    copy.name = t.name + " (moved by Sailwind Farming)";
                    // Tree i goes to the x,z pair at entries 2i and 2i+1 of AbTreeTo and is set
                    // 0.08 m below the ground there.
                    float gx = AbTreeTo[2 * i], gz = AbTreeTo[2 * i + 1];
                    float g1 = FrameGround(terr, _abFrame, gx, gz);
                    copy.transform.position = _abFrame.TransformPoint(new Vector3(gx, g1 - 0.08f, gz));
                    copy.transform.rotation = t.rotation;
                    copy.transform.localScale = t.lossyScale;
                    copy.SetActive(true);
                    foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                    foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) c.enabled = true;
                    moved++;
                }
                _abTreesGo = tg;
                AlveLia.IslandLoad.Join(tg, false);
            }
            // The count of cypresses reads only the first two entries of treeObjs.
            Logger.LogInfo("Sailwind Farming: Aestra Abbey's town scenery came - " + faithful.Count
                + " piece(s) where the church stands taken out (" + ((treeObjs[0] != null ? 1 : 0)
                + (treeObjs[1] != null ? 1 : 0)) + " of the 2 cypresses, "
                + (bushObj != null ? "the" : "no") + " bush by the door; " + cutN
                + " merged triangle(s) cut), " + moved + " cypress(es) planted where Bram marked them.");
        }

        /// <summary>The church is for sale this game: the setting is on and its
        /// save entry was not given up.</summary>
        private bool AbWithChurch
        {
            // True only while the sale setting is on and EnsureAbbeyEstate has not given up the
            // entry by setting dead.
            get { return _abSale != null && _abSale.Value && _abHouse != null && !_abHouse.dead; }
        }

        /// <summary>The church save number holds a locked house: doors shut.</summary>
        internal bool AbChurchLocked
        {
            get { return _abHouse != null && MaleficLocked(_abHouse); }
        }

        /// <summary>The church is bought.</summary>
        private bool AbChurchOwned
        {
            get { return _abHouse != null && _abHouse.Bought; }
        }

        /// <summary>A plot here is part of the old estate: the current site is
        /// the Abbey's and the church is for sale.</summary>
        private bool IsAbPlot(int plot)
        {
            // The result depends only on the current site and the sale state, so it is the same
            // for every plot number.
            return _abbeyFarm != null && _site == _abbeyFarm && AbWithChurch;
        }

        /// <summary>
        /// Must run before EnsureAbbeyEstate, which reads the record built here. The price is
        /// limited to 1 to 100000 gold. The save number passes through SaveBlock.Adopted with a
        /// mapping that turns a stored 227 into 221 and leaves every other value as it is.
        /// </summary>
        private void BindAbbeySale()
        {
            _abSale = Config.Bind("Aestra Abbey", "Church for sale", true,
                "The old church can be bought like a house, its two vineyards and three garden beds with"
                + " it: a price board by its main door, both church doors shut until it is paid, a brother"
                + " from the Abbey outside who tells its story. Once yours, things left inside are saved"
                + " there. Off: its doors open to anyone and the plots are sold one by one (what was stored"
                + " in it is kept).");
            _abHouse = new MaleficEstate
            {
                name = "Sailwind Farming (Aestra Abbey church)",
                what = "the old church",
                place = "Aestra Abbey",
                sale = _abSale,
                price = Config.Bind("Aestra Abbey", "Church price in gold", 1000,
                    new ConfigDescription("What the board by the church's door asks, in gold. The vineyards and the garden beds come"
                        + " with it (their first crops planted free).", new AcceptableValueRange<int>(1, 100000))),
                number = AlveLia.SaveBlock.Adopted(Config, "Aestra Abbey", "Church save number", 221,
                    "church", "the old church at Aestra Abbey", n => n == 227 ? 221 : n)
            };
        }

        /// <summary>Makes the church's place in the save table: a house
        /// MaleficEstate hung under the Abbey island.</summary>
        internal void EnsureAbbeyEstate()
        {
            MaleficEstate p = _abHouse;
            // Nothing is done before the save manager exists, once the house object is made, or
            // after the entry is given up. Each of these cases returns without changing anything.
            if (p == null || SaveLoadManager.instance == null || p.go != null || p.dead) return;
            // When the Abbey or farm setting is off, the entry is marked dead, so later calls stop
            // at once.
            if ((_abbeyOn != null && !_abbeyOn.Value) || (_farm != null && !_farm.Value)) { p.dead = true; return; }
            Transform parent = AbbeyIslandObject();
            if (parent == null) return;  // the Abbey island is not in this game (another save)
            SaveableObject[] table = SaveLoadManager.instance.GetCurrentObjects();
            // Number 0, negative numbers and numbers past the table's end are rejected, and the
            // church is marked unsaleable for this game.
            int n = p.number.Value;
            if (table == null || n <= 0 || n >= table.Length)
            {
                Logger.LogWarning("Sailwind Farming: the save table has " + (table == null ? 0 : table.Length)
                    + " places; number " + n + " is outside it - the old church cannot be saved.");
                p.dead = true;
                return;
            }
            // Save numbers 241 to 246 are refused outright.
            if (n >= 241 && n <= 246)
            {
                Logger.LogWarning("Sailwind Farming: save number " + n + " is one of 241 to 246 - the old church"
                    + " is NOT for sale. Choose another in F1 > Aestra Abbey and restart.");
                p.dead = true;
                return;
            }
            // A number another of this mod's buildings already uses.
            bool own = (_saveNumber != null && n == _saveNumber.Value) || (_barnNumber != null && n == _barnNumber.Value);
            // Estates that are missing or have no bound number are skipped. Any single match is
            // enough to refuse the number.
            foreach (MaleficEstate q in new MaleficEstate[] { _mHouse, _mBarn, _fHouse, _fBarn, _sHouse, _sBarnW, _sBarnE, _kHouse, _kBarn, _cHouse, _cBarn, _lfHouse, _snHouse, _snStore, _chHouse })
                if (q != null && q.number != null && n == q.number.Value) own = true;
            if (own)
            {
                Logger.LogWarning("Sailwind Farming: save number " + n + " is set for another of this mod's"
                    + " buildings too - the old church is NOT for sale. Give it its own number in F1 > Aestra"
                    + " Abbey and restart.");
                p.dead = true;
                return;
            }
            // A slot the game already fills is never taken over.
            if (table[n] != null)
            {
                Logger.LogWarning("Sailwind Farming: save number " + n + " is already held by '"
                    + table[n].name + "' - the old church is NOT for sale. Choose another number in F1 >"
                    + " Aestra Abbey and restart.");
                p.dead = true;
                return;
            }
            GameObject go = null;
            try
            {
                // The footprint in the Abbey's own frame: x -25.5..15.8, z -10.5..10.5.
                var pts = new List<Vector2>();
                // The four corners are turned through AbToFrame into the frame's coordinates.
                // Together they give the house volume's outline.
                foreach (float[] c in new float[][] { new float[] { -25.5f, -10.5f }, new float[] { 15.8f, -10.5f }, new float[] { 15.8f, 10.5f }, new float[] { -25.5f, 10.5f } })
                { Vector2 f = AbToFrame(c[0], c[1]); pts.Add(f); }
                p.volume = pts.ToArray();
                // The volume reaches from 2 m below the Abbey height setting to 32 m above it.
                p.y0 = _abY.Value - 2f; p.y1 = _abY.Value + 32f;

                go = new GameObject(p.name);
                // The object stays inactive until every component is set up. That way Start on
                // SaveableObject only runs at SetActive(true), after sceneIndex is known.
                go.SetActive(false);
                // Under the island, its scale undone so the house keeps world size.
                go.transform.SetParent(parent, false);
                Vector3 sc = parent.lossyScale;
                // Mathf.Max keeps the divisor at least 0.001, so a zero scale does not divide by
                // zero. For example, an island scaled 2 gives a local scale of 0.5.
                go.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, sc.x),
                    1f / Mathf.Max(0.001f, sc.y), 1f / Mathf.Max(0.001f, sc.z));
                go.transform.rotation = Quaternion.identity;
                go.transform.position = parent.position;
                // Setting a tag that the project does not define throws. In that case only a
                // warning is logged and setup carries on without the tag.
                try { go.tag = "House"; } catch (Exception te)
                {
                    Logger.LogWarning("Sailwind Farming: the 'House' tag - " + te.Message + " (things left in the old church will not be kept).");
                }
                SaveableObject so = go.AddComponent<SaveableObject>();
                so.sceneIndex = n;            // before Start: the save registers and restores
                so.dontLoadPosition = true;
                PurchasableBoat pb = go.AddComponent<PurchasableBoat>();
                pb.price = p.price.Value;
                pb.isHouse = true;
                // The sale surface is an inactive child handed to RegisterUI on the
                // PurchasableBoat.
                GameObject surface = new GameObject(p.what + " sale");
                surface.transform.SetParent(go.transform, false);
                surface.SetActive(false);
                pb.RegisterUI(surface);
                BoatLocalItems li = go.AddComponent<BoatLocalItems>();
                li.debugDisableAutoCache = true;
                li.houseParentIsland = -1;
                HouseVolume(go, p.what + " volume", p.volume, p.y0, p.y1);
                go.SetActive(true);
                // These references on the estate are what later ticks use, such as EstateTickOne
                // and MaleficLocked.
                p.go = go; p.so = so; p.pb = pb; p.li = li;
                Logger.LogInfo("Sailwind Farming: the old church at Aestra Abbey holds save number " + n
                    + " (price " + pb.price + " gold)" + (table[n] == so ? "."
                    : " - but the table shows '" + (table[n] == null ? "nothing" : table[n].name) + "' there."));
            }
            catch (Exception e)
            {
                // On any failure the entry is marked dead so it is not tried again. A half-built
                // object is unparented and destroyed.
                p.dead = true;
                if (go != null) { go.transform.SetParent(null, false); Destroy(go); }
                Logger.LogWarning("Sailwind Farming: making the old church's save entry - " + e.Message
                    + " - it is not for sale this game.\n" + e.StackTrace);
            }
        }

        private string[] AbMonkBlurbs()
        {
            // Falls back to 1000 gold when there is no estate or no price setting.
            int price = _abHouse != null && _abHouse.price != null ? _abHouse.price.Value : 1000;
            return new string[]
            {
                "Peace be with you. I am a brother of Aestra Abbey. Talk to me and I will tell you about this"
                    + " old church.",
                "This was one of the Abbey's first buildings. When the brothers moved to the Abbey you see today,"
                    + " the old church served as a monastery and a vineyard, for ages.",
                "Now the Church has decided to sell it, and the vineyard with it. The upkeep has become too"
                    + " expensive for us.",
                "Its price is " + price + " gold: the church, its two vineyards and the three garden beds outside,"
                    + " all together. The board by the door takes your gold.",
                "Once it is yours the doors open to you, what you leave inside is kept, and the farm book in the"
                    + " alcove by the back door tends the vines and the beds."
            };
        }

        /// <summary>The sale of the church itself on the group's island: the
        /// door's correspondence every tick (adopting a rebuilt one), the price
        /// board on a post by the main door and both church doors shut until it
        /// is paid (locked), the brother outside as salesman once for sale -
        /// cleared the moment it is bought, when the plots become the owner's.
        /// Best effort throughout: the garden plot machinery under it never
        /// minds any of this failing.</summary>
        private void AbbeySaleTick(Transform isl)
        {
            MaleficEstate h = _abHouse;
            if (h == null || _abChurch == null) return;
            if (_abSaleChurch != _abChurch)  // a rebuilt church: its new parts adopt themselves below
            {
                _abSaleChurch = _abChurch;
                _abSalePost = null;
                _abMonkFor = null;
                _abMonkSpot = null;
                h.sign = null;  // forget the dead church's board
            }
            // The building is set every tick before EstateTickOne, so the estate always follows
            // the current church object.
            h.building = _abChurch;
            EstateTickOne(h);
            bool locked = MaleficLocked(h);
            // The board is built once per church while it is locked and the purchase component
            // exists.
            if (locked && _abSalePost == null && h.pb != null)
            {
                try
                {
                    Material timber = FeyWood("oak_beam.jpg") ?? _farmTimber;
                    GameObject post = new GameObject("for sale post");
                    post.transform.SetParent(_abChurch.transform, false);
                    post.transform.localPosition = new Vector3(10.23f, 0f, 12.3f);
                    Mb m = new Mb(3.6f, 0.9f, false);
                    m.Timber(V(-0.045f, -0.4f, -0.045f), V(0.045f, 1.62f, 0.045f));
                    m.Make(post.transform, "post", timber);
                    BoxCol(post.transform, "for sale post", V(-0.05f, 0f, -0.05f), V(0.05f, 1.6f, 0.05f));
                    h.sign = MaleficSaleBoard(post.transform, h, V(0f, 1.38f, 0.062f), Quaternion.Euler(0f, 180f, 0f), timber);
                    _abSalePost = post;
                    Logger.LogInfo("Sailwind Farming: the old church is for sale for " + h.pb.price
                        + " gold - the board on a post by the main door's steps; both church doors are shut until it is bought.");
                }
                catch (Exception e)
                {
                    // On failure an empty placeholder stands in for the post, so the build is not
                    // tried again every tick.
                    _abSalePost = new GameObject("for sale post (not made)");
                    _abSalePost.transform.SetParent(_abChurch.transform, false);
                    Logger.LogWarning("Sailwind Farming: the old church's price board - " + e.Message + "\n" + e.StackTrace);
                }
            }
            // The brother is placed once per scenery instance, and only while the church is locked
            // and the farm object stands.
            if (locked && _abbeyFarm != null && _abbeyFarm.farmGo != null)
            {
                GameObject scen = AbbeySceneryObject(isl);
                if (scen != null && scen != _abMonkFor)
                {
                    _abMonkFor = scen;
                    try { AbbeyMonk(scen); }
                    catch (Exception e)
                    {
                        // Warnings are capped at three by counting with _abSaleNotes.
                        if (_abSaleNotes++ < 3) Logger.LogWarning("Sailwind Farming: the brother at the old church - " + e.Message + "\n" + e.StackTrace);
                    }
                }
            }
            else if (!locked && _abMonkSpot != null && _abbeyFarm != null)
            {
                // Once the church is unlocked, the keeper and speech bubble are removed inside
                // OnSite for the Abbey site, which clears the shared _manager fields.
                OnSite(_abbeyFarm, () =>
                {
                    if (_manager != null) { Destroy(_manager); _manager = null; }
                    _managerAt = null;
                    if (_speech != null) _speech.SetActive(false);
                });
                _abMonkSpot = null;  // the next church (the rebuilt one) starts fresh
                Logger.LogInfo("Sailwind Farming: the old church is sold - the brother has gone back to the Abbey.");
            }
            // _abPlaySince holds the time at which the current stretch of play began. It is reset
            // to -1 whenever play stops.
            if (!GameState.playing) _abPlaySince = -1f;
            else if (_abPlaySince < 0f) _abPlaySince = Time.time;
            if (_abbeyFarm == null) return;
            PlotState[] S = _abbeyFarm.state;
            // Plots are handed over only after 10 seconds of unbroken play with the church for
            // sale and bought. For example, if play began at time 100, nothing happens before time
            // 110.
            if (S == null || !AbWithChurch || !AbChurchOwned || _abPlaySince < 0f
                || Time.time - _abPlaySince < 10f) return;
            for (int i = 0; i < S.Length; i++)
                if (S[i] != null && !S[i].owned)
                {
                    // The loop variable is copied because the lambda would otherwise capture the
                    // single shared variable i.
                    int plot = i;
                    OnSite(_abbeyFarm, () =>
                    {
                        PlotState s = _plots[plot];
                        s.owned = true;
                        bool planted = false;
                        // Never planted yet: the first crop planted free.
                        if (s.planted < 0 && s.day.Count == 0)
                        {
                            s.crop = Plots[plot].crop;
                            s.pick = -1;
                            s.planted = Day;
                            s.fert = 0;
                            // The season mark is taken from whether the crop is in season on the
                            // current day.
                            s.season = SeasonMark(InSeason(s.crop, Day));
                            planted = true;
                        }
                        FarmPack();
                        Logger.LogInfo("Sailwind Farming: Aestra Abbey's " + Plots[plot].name + " - "
                            + (planted ? "yours with the church, its first " + Lines[s.crop].name.ToLower() + " planted free."
                                : "yours with the church (it was planted already: left as it is)."));
                    });
                }
        }

        /// <summary>The brother of the Abbey by the church steps: the usual
        /// shopkeeper body with an empty shop, standing at his place by the
        /// door, and an ask button on him telling the church's story.</summary>
        private void AbbeyMonk(GameObject scen)
        {
            // All work is done through OnSite for the Abbey site, because it changes shared keeper
            // fields and the site's blurbs.
            Transform ch = _abChurch.transform;
            Shader sh = _farmSh != null ? _farmSh : Shader.Find("Standard");
            OnSite(_abbeyFarm, () =>
            {
                // Any earlier keeper is destroyed first, so only one stands at a time.
                if (_manager != null) { Destroy(_manager); _manager = null; }
                // The brother's place, shop area and speech bubble are built once per church.
                // Later calls, such as one for a reloaded scenery, reuse them.
                if (_abMonkSpot == null)
                {
                    GameObject lot = new GameObject("the brother's place");
                    lot.transform.SetParent(ch, false);
                    lot.transform.localPosition = new Vector3(14.03f, 0f, 12.5f);
                    lot.transform.localRotation = Quaternion.identity;
                    _abMonkSpot = lot.transform;
                    GameObject stub = new GameObject("the brother's (empty) shop");
                    stub.transform.SetParent(lot.transform, false);
                    stub.transform.localPosition = V(0f, 1.1f, 0f);
                    // A kinematic rigidbody without gravity carries the trigger box, so the shop
                    // area stays fixed in place.
                    Rigidbody krb = stub.AddComponent<Rigidbody>();
                    krb.isKinematic = true; krb.useGravity = false;
                    BoxCollider kc = stub.AddComponent<BoxCollider>();
                    kc.isTrigger = true; kc.size = V(1.6f, 2f, 1.6f);
                    _seedArea = stub.AddComponent<ShopArea>();
                    _seedArea.openAtNight = false;
                    // The item list is empty, so the shop offers nothing for sale.
                    _seedArea.itemsForSale = new List<ShipItem>();
                    _speechText = MakeBubble(lot.transform, V(0.7f, 1.85f, 0f), sh);
                    if (_speech != null) _speech.SetActive(false);
                }
                // The story restarts from its first blurb each time a keeper is made.
                _managerAt = _abMonkSpot;
                _site.blurbs = AbMonkBlurbs();
                _site.blurb = 0;
                _site.blurbShown = -1;
                Shopkeeper shop = MakeKeeper(scen, _abMonkSpot.position, _abMonkSpot.rotation, _seedArea, "a brother of the Abbey");
                // Without a shopkeeper in the scenery to copy there is no brother. _managerAt is
                // cleared, while the price board is unaffected.
                if (shop == null)
                {
                    Logger.LogWarning("Sailwind Farming: no shopkeeper in Aestra Abbey's scenery to copy - the old"
                        + " church has no brother to tell its story (the price board is there).");
                    _managerAt = null;
                    return;
                }
                GameObject o = shop.gameObject;
                GameObject say = new GameObject("ask the brother");
                say.transform.SetParent(o.transform, false);
                say.transform.localPosition = new Vector3(0f, 0.95f, 0f);
                say.AddComponent<MeshFilter>();
                MeshRenderer sr = say.AddComponent<MeshRenderer>();
                // The renderer is off, so the button is an invisible collider on the keeper's
                // body.
                sr.enabled = false;
                say.layer = WorldButtonLayer();
                say.AddComponent<BoxCollider>().size = new Vector3(0.9f, 1.9f, 0.9f);
                // The site is captured here, so a later click advances the Abbey's story even when
                // another site is current.
                FarmSite site = _abbeyFarm;
                OutpostButton b = say.AddComponent<OutpostButton>();
                b.description = "Ask about the old church";
                b.click = () => { site.blurb++; site.blurbShown = -1; };  // refreshed next tick
                o.SetActive(true);
                _manager = o;
                Logger.LogInfo("Sailwind Farming: a brother of the Abbey stands by the old church's steps by day; click him and he tells its story piece by piece.");
            });
        }

        // --- Chronos: the timber yard and the house on its island. -----------
        /// <summary>The garden beds of the house on Chronos (plots 4 to 6).</summary>
        private bool IsChGarden(int plot) { return _chFarm != null && _site == _chFarm && plot >= 4 && plot < 7; }

        private FarmSite MakeChSite()
        {
            // Chronos site data: plain is set, and the work pad stands apart at its own ChPad
            // position and yaw.
            FarmSite s = new FarmSite(ChPlots)
            {
                name = "Chronos", key = ChFarmKey,
                goName = ChFarmName, sceneryName = ChSceneryName,
                island = ChIsland, yardX = ChYard[0], yardZ = ChYard[1], yardYaw = ChYard[2],
                blurbs = ChBlurbs, bookName = "Chronos work book", plain = true,
                padApart = true, padX = ChPad[0], padZ = ChPad[1], padYaw = ChPad[2], padText = "on the stacking ground by the saw"
            };
            s.native[LogLine] = true;
            foreach (int line in new int[] { 2, 3, CabbageLine, PeaLine }) s.native[line] = true;
            s.place = new PlaceFinder(ChPlace);
            return s;
        }

        private void BindChronos()
        {
            // The setting is only read when the island is built, so a change needs a restart.
            _chOn = Config.Bind("Chronos farm", "Chronos timber yard and house", true,
                "The four lumber plots of Chronos, the timber yard with its manager and saw by the dock, and"
                + " the house north of the dock with its garden. Read when the island is built: restart after"
                + " changing it.");
            BindChronosHome();
            // The saw fee is limited to 0 to 100000, and 0 means no fee.
            _chSawFee = Config.Bind("Chronos farm", "Fee to saw a bought bundle of logs", 500,
                new ConfigDescription("What the saw at Chronos asks for a bundle of logs that was bought, in the port's own coins (Aestrin"
                    + " Crowns). Logs grown on your own plots are sawn free. 0: no fee.", new AcceptableValueRange<int>(0, 100000)));
            // A marker setting for MoveSawFee, which moves an older stored fee of 4000 to the
            // current default as step 1.
            ConfigEntry<int> chSawMove = Config.Bind("Chronos farm", "Saw fee list", 0,
                "Internal: which saw fee older settings were moved to (1 = 25 Nov 2026: 4000 to 500 Aestrin Crowns). Leave it.");
            // A failed move is only logged, and the fee keeps whatever value it already had.
            try { MoveSawFee(_chSawFee, chSawMove, 1, "the Chronos saw", "Aestrin Crowns", new int[] { 4000 }); }
            catch (Exception mveEx) { Logger.LogWarning("Merchant Landholdings: the Chronos saw fee's move - " + mveEx.Message); }
        }

        /// <summary>The Chronos line of the guide (line 6 only).</summary>
        private string ChGuide(int i)
        {
            // Returns null for every guide line except 6.
            if (i != 6) return null;
            return "The four woods keep their trees: no seed is sown in them. The garden of the house north of"
                   + " the dock is three beds. Carrots, potatoes, cabbages and peas are Chronos's own crops and"
                   + " need no seed there: open a crop's seed page and sow a bed, or choose Change crop on a"
                   + " bed's page. A crop from another island needs its seed: buy a crate from that island's"
                   + " farm manager, sail it here and carry it within " + Mathf.RoundToInt(HandInReach) + " m of the"
                   + " timber yard's man by the dock. He takes it, and the garden's book gets "
                   + Mathf.Max(1, _seedChanges.Value) + " field changes to that crop. The seed on his table"
                   + " (about " + LocalPrice(_seedPrice.Value) + " " + LocalName + " a crate) is Chronos seed,"
                   + " for farms on other islands.";
        }

        private Transform ChIslandObject()
        {
            // The island is first looked up by its scene path.
            GameObject g = GameObject.Find(ChIslandPath);
            if (g != null) return g.transform;
            try
            {
                // The fallback checks that the island table holds a ChIsland entry whose name
                // contains "chronos", ignoring case. Any exception is swallowed, and the method
                // then returns null.
                if (Refs.islands != null && ChIsland < Refs.islands.Length && Refs.islands[ChIsland] != null
                    && Refs.islands[ChIsland].name.IndexOf("chronos", StringComparison.OrdinalIgnoreCase) >= 0) return Refs.islands[25];
            }
            catch (Exception) { }
            return null;
        }
    }
}
