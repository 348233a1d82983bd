/*
 * Sets up the Coffee Island part of the Fire Fish farm. It finds the tower wall's texture mapping
 * so its paint can be reused, plants rows of coffee bushes with cherry clusters, and turns the
 * island's house and barn into buyable places whose contents are saved. BindCoffeeIsland must run
 * first, because it creates the estate records and their config entries. EnsureCoffeeEstates can
 * then be called repeatedly: it builds each save object once and marks an estate dead on any
 * problem, so that estate is not tried again. Materials and the stock plant are cached in fields
 * on first use, and CoffeeIslandReset clears only the per-scene references.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using AlveLia;
namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Turns a position along the wall (s) and a height (y) into UV using the six coefficients
        /// FeyStucco stored, with u = tx + kx*s + ky*(y - 5.6499996) and v worked out the same way
        /// from the last three. For example, coefficients {0,1,0,0,0,1} with s = 2 and y =
        /// 6.6499996 give (2, 1). The method needs _feyStucco to be non-null, and FeyStucco leaves
        /// it null when it falls back to its own material.
        /// </summary>
        Vector2 FeyStuccoMap(float s, float y)
        {
            float[] fu = _feyStucco; float dv = y - 5.6499996f;
            return new Vector2(fu[0] + fu[1] * s + fu[2] * dv, fu[3] + fu[4] * s + fu[5] * dv);
        }
        /// <summary>
        /// Picks the largest shell triangle that faces -z, lies on the z = -6.96 plane within 0.02
        /// and sits wholly at or below y = 2.41. It then solves the linear map from that triangle's
        /// (x, y) to its UVs so the same paint can be laid on new geometry. The returned text
        /// describes the result for the log.
        /// </summary>
        string FeyStucco(System.Collections.Generic.List<HTri> shell, Material paint,
                                 out Material alongX, out Material alongZ)
        {
            HTri best = null;
            _feyStucco = null;
            foreach (HTri t in shell)
            {
                // Only triangles whose normal points almost straight along -z are kept.
                if (t.n.z > -0.95f) continue;
                if (Mathf.Abs(t.a.z - (-6.96f)) > 0.02f || Mathf.Abs(t.b.z - (-6.96f)) > 0.02f || Mathf.Abs(t.c.z - (-6.96f)) > 0.02f) continue;
                if (Mathf.Max(t.a.y, Mathf.Max(t.b.y, t.c.y)) > 2.41f) continue;
                if (best == null || t.area > best.area) best = t;
            }
            if (best != null && paint != null)
            {
                float a1 = best.b.x - best.a.x, a2 = best.b.y - best.a.y;
                float b1 = best.c.x - best.a.x, b2 = best.c.y - best.a.y;
                // det is the x-y cross product of the two edges from vertex a. Near zero, the
                // triangle is a sliver and its UV map cannot be solved.
                float det = a1 * b2 - b1 * a2;
                if (Mathf.Abs(det) > 1e-5f)
                {
                    Vector2 dU = best.ub - best.ua, dV = best.uc - best.ua;
                    // Cramer's rule solves kx*a1 + ky*a2 = dU.x and kx*b1 + ky*b2 = dV.x, and the
                    // next three lines do the same for ky and for V. For example, edges (1,0) and
                    // (0,1) with dU = (0.5,0) and dV = (0,0.25) give det = 1, kx = 0.5, ky = 0, mx
                    // = 0 and my = 0.25.
                    float kx = (dU.x * b2 - dV.x * a2) / det;
                    float ky = (dV.x * a1 - dU.x * b1) / det;
                    float mx = (dU.y * b2 - dV.y * a2) / det;
                    float my = (dV.y * a1 - dU.y * b1) / det;
                    // U and V must each change with position; a map where either stays constant
                    // would smear the texture into stripes, so it is rejected.
                    if (Mathf.Abs(kx) + Mathf.Abs(ky) > 1e-4f && Mathf.Abs(mx) + Mathf.Abs(my) > 1e-4f)
                    {
                        // The offsets are chosen so that vertex a maps exactly to its own UV ua.
                        float tx = best.ua.x - kx * best.a.x - ky * best.a.y;
                        float tz = best.ua.y - mx * best.a.x - my * best.a.y;
                        _feyStucco = new float[] { tx, kx, ky, tz, mx, my };
                        alongX = alongZ = paint;
                        return $"the tower's own paint (U {kx:F3} {ky:F3}, V {mx:F3} {my:F3} a metre)";
                    }
                }
            }
            // Fallback path: a mottled material of its own, and _feyStucco stays null.
            alongX = alongZ = Mat(_farmSh, Mottled(128, new Color32(176, 150, 132, 255), 7.0f, 6, 613, 0));
            return "our own (the tower's paint could not be followed)";
        }
        static bool IsTea(int crop)
        {
            return crop == 18 || crop == GreenTeaLine || crop == WhiteTeaLine;
        }
        bool IsCoffeePlot(int plot)
        {
            // Only plots 7, 8 and 9, and only while the current site is the Fire Fish farm.
            return _fireFishFarm != null && _site == _fireFishFarm && plot >= 7 && plot < 10;
        }
        Material CoffeeBerryMat()
        {
            // Built on the first call and reused afterwards, so every cherry shares one material.
            if (_coffeeBerryMat == null)
            {
                _coffeeBerryMat = Mat(_fieldShader != null ? _fieldShader : _farmSh,
                    Mottled(16, new Color32(118, 20, 24, 255), 6.0f, 3, 3301, 0));
                _coffeeBerryMat.name = "sailwind farming coffee cherries";
                if (_coffeeBerryMat.HasProperty("_Glossiness")) _coffeeBerryMat.SetFloat("_Glossiness", 0.45f);
            }
            return _coffeeBerryMat;
        }
        static void CherryCluster(Mb m, System.Random rnd, Vector3 c)
        {
            // Next(2) yields 0 or 1, so each cluster has 3 or 4 berries, each jittered up to
            // ±0.025 on each axis.
            int n = 3 + rnd.Next(2);
            for (int i = 0; i < n; i++)
                m.Ball(c + new Vector3(((float)rnd.NextDouble() - 0.5f) * 0.05f, ((float)rnd.NextDouble() - 0.5f) * 0.05f, ((float)rnd.NextDouble() - 0.5f) * 0.05f),
                    new Vector3(0.014f, 0.015f, 0.014f), 5, 3);
        }
        /// <summary>
        /// Plants bushes every 0.6 m along segment a→b, starting at 0.3 and stopping 0.2 short of
        /// b, and returns how many it made. For example, len = 2.0 gives d = 0.3, 0.9 and 1.5, so 3
        /// bushes. Each bush is three crossed cards 60° apart, 1.4–1.9 high and 1.1–1.5 wide, with
        /// one cherry cluster. The 2D y component becomes world z.
        /// </summary>
        static int CoffeeRow(Mb leaf, Mb berry, System.Random rnd, System.Func<float, float, float> ground, Vector2 a, Vector2 b)
        {
            float len = Vector2.Distance(a, b);
            // Segments shorter than 0.4 get no bushes.
            if (len < 0.4f) return 0;
            Vector2 dir = (b - a) / len;
            int made = 0;
            for (float d = 0.3f; d < len - 0.2f; d += 0.6f)
            {
                Vector2 p = a + dir * (d + ((float)rnd.NextDouble() - 0.5f) * 0.15f);
                float g = ground(p.x, p.y);
                float h = 1.4f + 0.5f * (float)rnd.NextDouble();
                float r = 1.1f + 0.4f * (float)rnd.NextDouble();
                float basep = (float)rnd.NextDouble() * 180f;
                foreach (float ang in new float[] { 0f, 60f, 120f })
                {
                    Vector3 n = Quaternion.AngleAxis(basep + ang, Vector3.up) * Vector3.right;
                    // The card is centred at half its height, lowered 0.05 so its base sinks
                    // slightly into the ground.
                    leaf.Card(new Vector3(p.x, g + h * 0.5f - 0.05f, p.y), n, Vector3.up, r, h);
                }
                // The cluster is placed within ±0.15 of the stem, at 35–60% of the bush's height.
                CherryCluster(berry, rnd, new Vector3(p.x + ((float)rnd.NextDouble() - 0.5f) * 0.3f, g + h * (0.35f + 0.25f * (float)rnd.NextDouble()), p.y + ((float)rnd.NextDouble() - 0.5f) * 0.3f));
                made++;
            }
            return made;
        }
        Material CoffeeLeafMat()
        {
            // Looks for a loaded texture by name first. A stock plant found on the islands
            // overrides both the texture and the tint, and CropMat is used when no texture is
            // found.
            if (_coffeeLeafMat != null) return _coffeeLeafMat;
            Texture2D tex = null;
            Color tint = new Color(0.62f, 0.72f, 0.52f);
            try
            {
                foreach (Texture2D x in Resources.FindObjectsOfTypeAll<Texture2D>())
                    if (x != null && x.name == "LGW_d36") { tex = x; break; }
            }
            catch (System.Exception) { }
            DetailPrototype proto = CoffeeStockPlant();
            if (proto != null)
            {
                if (proto.prototypeTexture != null) tex = proto.prototypeTexture;
                tint = proto.healthyColor;
            }
            _coffeeLeafMat = (tex != null)
                ? Cutout(_fieldShader != null ? _fieldShader : _farmSh, tex, "coffee bush (the game's tea)", tint)
                : CropMat("tea bushes");
            return _coffeeLeafMat;
        }
        /// <summary>
        /// Searches the terrains of island 13 and then AnkhIsland for a detail prototype with the
        /// leaf texture, and records which island supplied it. Only a hit is cached, so after a
        /// miss the next call searches again.
        /// </summary>
        DetailPrototype CoffeeStockPlant()
        {
            if (_coffeeStock != null) return _coffeeStock;
            foreach (int isl in new int[] { 13, AnkhIsland })
            {
                Transform root = null;
                // A missing islands array or an out-of-range index just skips that island.
                try { if (Refs.islands != null && isl < Refs.islands.Length) root = Refs.islands[isl]; }
                catch (System.Exception) { }
                if (root == null) continue;
                foreach (Terrain t in root.GetComponentsInChildren<Terrain>(true))
                {
                    DetailPrototype[] dp = (t != null && t.terrainData != null) ? t.terrainData.detailPrototypes : null;
                    if (dp == null) continue;
                    foreach (DetailPrototype d in dp)
                        if (d != null && d.prototypeTexture != null && d.prototypeTexture.name == "LGW_d36")
                        { _coffeeStock = d; _coffeeStockFrom = root.name; return d; }
                }
            }
            return null;
        }
        /// <summary>
        /// Gives the number of crates for a drink line; any other line gets 0.
        /// </summary>
        static int DrinkCrateCount(int line)
        {
            if (line == WhiteTeaLine) return WhiteTeaBoxes;
            if (line == GreenTeaLine) return GreenTeaBoxes;
            if (line == 18) return BlackTeaBoxes;
            if (line == CoffeeLine) return CoffeeBoxes;
            return 0;
        }
        static string DrinkWord(int line)
        {
            if (IsTea(line)) return "tea";
            if (line == CoffeeLine) return "coffee";
            return null;
        }
        /// <summary>
        /// The three outlines are flat arrays of alternating coordinate pairs. A new array is built
        /// on each call, so a caller may change its copy.
        /// </summary>
        static float[] Coffee1Poly() { return new float[] { 160.8f, -100.8f, 203.0f, -106.5f, 216.8f, -107.0f, 221.3f, -108.7f, 232.0f, -108.7f, 236.8f, -106.7f, 246.0f, -114.1f, 247.4f, -118.8f, 247.4f, -126.1f, 244.9f, -126.1f, 234.2f, -123.1f, 230.8f, -120.8f, 227.7f, -116.6f, 228.6f, -112.4f, 223.5f, -110.7f, 221.6f, -111.5f, 220.7f, -114.6f, 213.4f, -112.7f, 211.4f, -114.9f, 203.3f, -116.0f, 180.8f, -111.5f, 169.5f, -113.5f, 163.9f, -118.8f, 161.3f, -127.8f, 161.6f, -131.8f, 182.2f, -143.0f, 216.2f, -154.3f, 225.2f, -152.9f, 231.4f, -154.8f, 237.6f, -151.7f, 234.5f, -144.7f, 236.5f, -141.6f, 241.8f, -141.0f, 246.3f, -143.6f, 238.7f, -158.8f, 236.8f, -161.9f, 233.7f, -163.5f, 223.2f, -162.4f, 208.9f, -156.8f, 207.2f, -157.1f, 205.2f, -159.9f, 199.3f, -156.0f, 191.2f, -156.2f, 184.1f, -150.9f, 163.6f, -143.9f, 155.1f, -138.5f, 141.9f, -121.4f, 142.2f, -112.4f, 144.4f, -108.2f, 152.6f, -102.2f }; }
        static float[] Coffee2Poly() { return new float[] { 181.6f, -116.9f, 208.0f, -121.9f, 213.7f, -121.9f, 216.8f, -120.2f, 221.6f, -121.1f, 224.4f, -148.1f, 219.3f, -149.2f, 214.0f, -149.8f, 194.8f, -144.1f, 182.7f, -139.9f, 170.1f, -133.5f, 167.2f, -129.8f, 167.5f, -126.7f, 173.7f, -118.3f }; }
        static float[] Coffee3Poly() { return new float[] { 239.7f, 189.7f, 241.0f, 195.6f, 244.8f, 201.6f, 251.3f, 205.9f, 262.9f, 207.8f, 275.8f, 208.8f, 288.8f, 207.2f, 299.1f, 204.1f, 309.4f, 201.6f, 317.2f, 199.5f, 318.7f, 196.4f, 315.9f, 192.2f, 309.4f, 188.6f, 300.4f, 187.1f, 291.3f, 182.7f, 281.0f, 179.6f, 268.1f, 180.9f, 255.2f, 180.9f, 244.8f, 182.7f, 240.4f, 186.0f }; }
        void BindCoffeeIsland()
        {
            // One switch covers both buildings' sale.
            _coffeeSale = Config.Bind("Fire Fish farm", "Coffee Island house and barn for sale", true,
                "The house and the barn on Coffee Island, the islet south-east of Fire Fish Town, can be bought like a house: a for sale board on the door, the doors shut until it is paid; once yours, things left in them are saved there. Off: their doors open to anyone (what was stored in them is kept).");
            // The default save numbers are 234 for the house and 233 for the barn, and both prices
            // are limited to 1–100000 gold.
            _cHouse = new MaleficEstate { name = "Sailwind Farming (Coffee Island house)", what = "the house", place = CiPlace, sale = _coffeeSale, y0 = 1.0f, y1 = 13f, price = Config.Bind("Fire Fish farm", "Coffee Island house price in gold", 300, new ConfigDescription("What the board on the house's door asks, in gold.", new AcceptableValueRange<int>(1, 100000))), number = SaveBlock.Adopted(Config, "Fire Fish farm", "Coffee Island house save number", 234, "house", "the Coffee Island house") };
            _cBarn = new MaleficEstate { name = "Sailwind Farming (Coffee Island barn)", what = "the barn", place = CiPlace, sale = _coffeeSale, y0 = 0.5f, y1 = 9.0f, price = Config.Bind("Fire Fish farm", "Coffee Island barn price in gold", 150, new ConfigDescription("What the board on the barn's door asks, in gold.", new AcceptableValueRange<int>(1, 100000))), number = SaveBlock.Adopted(Config, "Fire Fish farm", "Coffee Island barn save number", 233, "barn", "the Coffee Island barn") };
            // The house volume spans ±5.65 by ±5.5 around its centre, turned by its yaw. The
            // barn's volume uses half its CiBarnAt sizes with a 0.5 margin, widened to 1.2 on one
            // side.
            _cHouse.volume = TurnedRect(CiHouseX, CiHouseZ, CiHouseYaw, -5.65f, 5.65f, -5.5f, 5.5f);
            _cBarn.volume = TurnedRect(CiBarnAt[0], CiBarnAt[1], CiBarnAt[2], -CiBarnAt[3] * 0.5f - 0.5f, CiBarnAt[3] * 0.5f + 1.2f, -CiBarnAt[4] * 0.5f - 0.5f, CiBarnAt[4] * 0.5f + 0.5f);
        }
        /// <summary>
        /// Makes the save object for each Coffee Island estate that is neither built nor dead. The
        /// checks run in this order: the table's range, the reserved numbers 241–246, a clash with
        /// the farm's own numbers or another estate, and then a slot that is already taken. Each
        /// failure logs and marks the estate dead.
        /// </summary>
        internal void EnsureCoffeeEstates()
        {
            if (_cHouse == null || SaveLoadManager.instance == null) return;
            foreach (MaleficEstate e in new MaleficEstate[] { _cHouse, _cBarn })
            {
                if (e.go != null || e.dead) continue;
                Transform isl = FireFishIslandObject();
                // This uses return rather than continue and marks nothing dead, so a later call
                // retries once the island exists.
                if (isl == null) return;
                SaveableObject[] table = SaveLoadManager.instance.GetCurrentObjects();
                int n = e.number.Value;
                string label = e.what + " on Coffee Island";
                // Number 0 is refused as well, as is any number equal to or past the table's
                // length.
                if (table == null || n <= 0 || n >= table.Length)
                {
                    Logger.LogWarning($"CalvoTix: the save table has {(table == null ? 0 : table.Length)} places; number {n} is outside it - {label} cannot be saved.");
                    e.dead = true; continue;
                }
                if (n >= 241 && n <= 246) { Logger.LogWarning($"CalvoTix: save number {n} is one of 241 to 246, kept for ships' parts - {label} is NOT for sale. Choose a number outside them in F1 > Fire Fish farm and restart."); e.dead = true; continue; }
                bool clash = (_saveNumber != null && n == _saveNumber.Value) || (_barnNumber != null && n == _barnNumber.Value);
                foreach (MaleficEstate o in new MaleficEstate[] { _mHouse, _mBarn, _fHouse, _fBarn, _sHouse, _sBarnW, _sBarnE, _kHouse, _kBarn, _cHouse, _cBarn })
                    if (o != null && o != e && o.number != null && n == o.number.Value) clash = true;
                if (clash) { Logger.LogWarning($"CalvoTix: save number {n} is set for another of this mod's buildings too - {label} is NOT for sale. Give it its own number in F1 > Fire Fish farm and restart."); e.dead = true; continue; }
                if (table[n] != null) { Logger.LogWarning($"CalvoTix: save number {n} is already held by '{table[n].name}' - {label} is NOT for sale. Choose another number in F1 > Fire Fish farm and restart."); e.dead = true; continue; }
                GameObject placeObj = null;
                try
                {
                    placeObj = new GameObject(e.name);
                    // The object stays inactive while components are added, so Unity runs their
                    // Awake only at SetActive(true), after all fields are set.
                    placeObj.SetActive(false);
                    placeObj.transform.SetParent(isl, false);
                    Vector3 s = isl.lossyScale;
                    // Cancels the island's scale so the object and its volume are measured in
                    // world units; Max avoids division by zero.
                    placeObj.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, s.x), 1f / Mathf.Max(0.001f, s.y), 1f / Mathf.Max(0.001f, s.z));
                    placeObj.transform.rotation = Quaternion.identity;
                    placeObj.transform.position = isl.position;
                    // A tag failure only logs; the estate is still built.
                    try { placeObj.tag = "House"; } catch (System.Exception tagEx) { Logger.LogWarning($"CalvoTix: the 'House' tag - {tagEx.Message} (things left in {label} will not be kept)."); }
                    SaveableObject so = placeObj.AddComponent<SaveableObject>();
                    so.sceneIndex = n;
                    so.dontLoadPosition = true;
                    PurchasableBoat pb = placeObj.AddComponent<PurchasableBoat>();
                    pb.price = e.price.Value;
                    pb.isHouse = true;
                    GameObject saleUi = new GameObject(e.what + " sale");
                    saleUi.transform.SetParent(placeObj.transform, false);
                    saleUi.SetActive(false);
                    pb.RegisterUI(saleUi);
                    BoatLocalItems li = placeObj.AddComponent<BoatLocalItems>();
                    li.debugDisableAutoCache = true;
                    li.houseParentIsland = -1;
                    HouseVolume(placeObj, e.what + " volume", e.volume, e.y0, e.y1);
                    placeObj.SetActive(true);
                    e.go = placeObj; e.so = so; e.pb = pb; e.li = li;
                    // Reports whether the save table now shows the new SaveableObject at n.
                    Logger.LogInfo($"CalvoTix: {label} holds save number {n} (price {pb.price} gold)" + (table[n] == so ? "." : $" - but the table shows '{(table[n] == null ? "nothing" : table[n].name)}' there."));
                }
                catch (System.Exception ex)
                {
                    e.dead = true;
                    // The object is detached first because Destroy only takes effect at the end of
                    // the frame.
                    if (placeObj != null) { placeObj.transform.SetParent(null, false); Destroy(placeObj); }
                    Logger.LogWarning($"CalvoTix: making the save entry of {label} - {ex.Message} - it is not for sale this game.\n{ex.StackTrace}");
                }
            }
        }
        /// <summary>
        /// Drops the per-scene references so the island is rebuilt on the next try. The cached
        /// materials and the estates' save objects are left untouched.
        /// </summary>
        void CoffeeIslandReset()
        {
            _ciBushes = null; _ciCoffeeTd = null; _ciHouseGo = null; _ciLampGo = null; _ciExtras = null;
            _ciBarnTried = false; _ciTry = 0f;
            if (_cHouse != null) { _cHouse.building = null; _cHouse.sign = null; }
            if (_cBarn != null) { _cBarn.building = null; _cBarn.sign = null; }
        }
    }
}
