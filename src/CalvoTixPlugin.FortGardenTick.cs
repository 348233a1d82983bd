/*
 * Builds and maintains the Fort garden's extras on one island: a seeded gravel texture, a one-shot
 * switch that removes loose courtyard items, a routine that freezes still items on the house floor
 * so they can be nailed, the garden's farm site, a throttled house lookup, and materials taken
 * from the island's own shader. FortGardenTick drives the build. While the farm object is missing,
 * it waits for the island, its terrain and the house, then builds. After that, it reapplies
 * ground, walls, paving, gravel and scenery each time the scenery object changes. State is shared
 * through fields such as _fortFrame, _gardenFarm, _floorHolds and the lookup timers, and both the
 * courtyard clear and the floor hold do nothing while _fortFrame is null.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using AlveLia;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Paints a w×h gravel strip that runs lenM metres along x and wideM metres across z,
        /// centred on the middle row, then scatters flints over it. All randomness comes from R and
        /// fixed Perlin offsets, so one seed always gives the same pixels.
        /// </summary>
        static Texture2D FortGravelTex(int w, int h, float lenM, float wideM, int seed)
        {
            System.Random R=new System.Random(seed);
            Color32[] Px=new Color32[w*h];
            // Cx and Cz are pixels per metre, so for w=512 and lenM=8, Cx is 64. Hw lets each row
            // be measured from the strip's centre line, from -Hw to +Hw.
            float Cx=w/lenM;
            float Cz=h/wideM;
            float Hw=wideM*.5f;
            // Alpha 0 marks pixels off the gravel; the flint shadow pass later checks for alpha
            // 255 so it only darkens gravel.
            Color32 Blend=new Color32(108,94,74,0);
            // its edge, by row, both sides - two noise bands laid over each other.
            float[] Edge=new float[w*2];
            // Each column keeps two half-widths at index x*2+side, with side 0 below the centre
            // line and 1 above. Different Perlin offsets per side let the two edges wander
            // independently, about GravelCore by up to ±0.11 m plus ±0.04 m.
            for(int x=0;x<w;x++)
                for(int side=0;side<2;side++)
                {
                    float m=x/Cx;
                    Edge[x*2+side]=GravelCore+(Mathf.PerlinNoise(m*1.7f+13f+side*40f,side*9f+2f)-.5f)*.22f+(Mathf.PerlinNoise(m*6f+3f+side*17f,5f)-.5f)*.08f;
                }
            for(int z=0;z<h;z++)
                for(int x=0;x<w;x++)
                {
                    float m=x/Cx;
                    float row=z/Cz-Hw;
                    int side=row<0?0:1;
                    // The brightness jitter mixes two Perlin octaves weighted .6/.4, centred on
                    // zero and scaled by 22, with ±5 of per-pixel grain; green and blue take less
                    // of it than red.
                    float vn=(Mathf.PerlinNoise(m*2.1f+7f,row*2.1f+3f)*.6f+Mathf.PerlinNoise(m*9f+1f,row*9f+11f)*0.4f-.5f)*22f+((float)R.NextDouble()-.5f)*10f;
                    Px[z*w+x]=Mathf.Abs(row)<Edge[x*2+side]
                        ?new Color32(B(122f+vn),B(113f+vn*0.95f),B(98f+vn*0.85f),255)
                        :Blend;
                }
            // its flints - each a darkened shadow first, then the stone itself,
            // thinning out past the edge.
            Color32[] G={new Color32(150,144,134,255),new Color32(132,126,116,255),
                new Color32(142,128,108,255),new Color32(114,108,98,255),new Color32(162,156,144,255),
                new Color32(104,96,86,255)};
            // The flint count scales with area at 2600 tries per square metre, so an 8×2 m strip
            // makes 41600 tries before thinning.
            int n=Mathf.RoundToInt(lenM*wideM*2600f);
            for(int g=0;g<n;g++)
            {
                float cx=(float)R.NextDouble()*w;
                float cz=(float)R.NextDouble()*h;
                float cRow=cz/Cz-Hw;
                float cEdge=Edge[Mathf.Clamp((int)cx,0,w-1)*2+(cRow<0?0:1)];
                // cOver is how far past the noisy edge the flint centre lies. keep falls linearly
                // from 1 at the edge to 0 at the strip border, and the draw chance is keep²·0.55.
                // For example, Hw=1, cEdge=.6 and cOver=.2 give keep=.5 and a chance of .1375. The
                // .05 floor stops the division blowing up when an edge reaches Hw.
                float cOver=Mathf.Abs(cRow)-cEdge;
                if(cOver>0)
                {
                    float keep=1f-Mathf.Clamp01(cOver/Mathf.Max(.05f,Hw-cEdge));
                    if(R.NextDouble()>keep*keep*.55f)continue;
                }
                // The semi-axes are 0.006–0.017 m converted to pixels, with the short axis 60–100%
                // of the long one. A turn of 0 to π covers every ellipse orientation.
                float rau=(.006f+.011f*(float)R.NextDouble())*Cx;
                float rbv=rau*(.6f+0.4f*(float)R.NextDouble());
                float theta=(float)R.NextDouble()*3.1415927f;
                float ctt=Mathf.Cos(theta),stt=Mathf.Sin(theta);
                float shade=.9f+.2f*(float)R.NextDouble();
                Color32 col=G[R.Next(G.Length)];
                // The scan box reaches past the larger semi-axis by 2 pixels, enough to take in
                // the shadow's 1.2-pixel offset.
                int ext=Mathf.CeilToInt(Mathf.Max(rau,rbv))+2;
                // Ring 0 lays the shadow ellipse, shifted +1.2 in x and -1.2 in z, and ring 1 lays
                // the stone on the true centre. Drawing in this order means the stone covers most
                // of its own shadow.
                for(int ring=0;ring<2;ring++)
                for(int z=Mathf.FloorToInt(cz)-ext;z<=cz+ext;z++)
                for(int x=Mathf.FloorToInt(cx)-ext;x<=cx+ext;x++)
                {
                    if(x<0||z<0||x>=w||z>=h)continue;
                    float dx=x-cx-(ring==0?1.2f:0f);
                    float dz=z-cz+(ring==0?1.2f:0f);
                    float u=(dx*ctt+dz*stt)/rau;
                    float v=(-dx*stt+dz*ctt)/rbv;
                    float dd=u*u+v*v;
                    if(dd>1f)continue;
                    int idx=z*w+x;
                    if(ring==0)
                    {
                        // Only opaque pixels are darkened to 72%, so the transparent margin stays
                        // clear of shadows.
                        if(Px[idx].a==255)
                        {
                            Color32 cc=Px[idx];
                            Px[idx]=new Color32(B(cc.r*.72f),B(cc.g*.72f),B(cc.b*.72f),255);
                        }
                    }
                    else
                    {
                        // t runs from 1.1 at the centre to 0.84 at the rim, times a 0.9–1.1 shade.
                        // The (-dx+dz) term brightens one side of the stone by up to about .08.
                        // Stone pixels are always written opaque, even beyond the gravel edge.
                        float t=shade*(1.1f-0.26f*Mathf.Sqrt(dd))
                            +.08f*(-dx+dz)/ext;
                        Px[idx]=new Color32(B(col.r*t),B(col.g*t),B(col.b*t),255);
                    }
                }
            }
            return TextureLook.Sig(Finish(new Texture2D(w,h,TextureFormat.RGBA32,true){name="calvotix fort gravel"},Px),"FortGravelTex");
        }

        /// <summary>
        /// Binds a boolean that works as a one-shot button in the config.
        /// </summary>
        void BindCourtyard()
        {
            _clearCourt=Config.Bind("Fort garden","Clear loose items off the courtyard",false,
                "Switch on to take away every loose item lying on the Fort's courtyard paving (what a builder kit left there, say). The mill and the town's own things stay. It switches itself off again.");
            _clearCourt.SettingChanged+=(s,e)=>
            {
                if(!_clearCourt.Value)return;
                try{ClearCourtyardItems();}
                catch(Exception ex){Logger.LogWarning("CalvoTix: clearing the courtyard - "+ex.Message);}
                // Turning the value back off raises SettingChanged again, and the early return on
                // false ends that second call. The reset also runs when the clearing threw.
                _clearCourt.Value=false;
            };
        }

        void ClearCourtyardItems()
        {
            if(_fortFrame==null){Logger.LogInfo("CalvoTix: the courtyard is not built - nothing cleared.");return;}
            var hit=new List<string>();
            foreach(var si in FindObjectsOfType<ShipItem>())
            {
                // An item is skipped if it is unsold, held, nailed, in an inventory slot, in a
                // crate, or if any of these checks throws.
                if(si==null||!si.sold||si.held!=null)continue;
                try{if(si.nailed||si.GetCurrentInventorySlot()>=0)continue;
                    var sp=si.GetComponent<SaveablePrefab>();
                    if(sp==null||sp.currentCrateId!=0)continue;}catch(Exception){continue;}
                // The item is measured in the Fort frame: it must lie between 0.92 and 5.12 up and
                // inside the CourtFilled outline in local x/z.
                var l=_fortFrame.InverseTransformPoint(si.transform.position);
                if(l.y<.92f||l.y>5.12f)continue;
                if(!CourtFilled(new Vector2(l.x,l.z)))continue;
                // Names are recorded before destruction, so the log lists items even when
                // DestroyItem throws.
                hit.Add(si.name);
                try{si.DestroyItem();}catch(Exception){}
            }
            Logger.LogInfo("CalvoTix: "+hit.Count+" loose item(s) cleared off the Fort's courtyard"+(hit.Count>0?": "+string.Join(", ",hit.ToArray()):"")+".");
        }

        /// <summary>Holds a loose item that has come to rest on the Fort house's floor still where it stands, so the hammer can nail it; lets it go again once it is picked up, nailed, taken aboard or moved.</summary>
        void FortFloorHold()
        {
            // This first pass checks existing holds. Entries whose item or rigidbody is gone are
            // dropped without Release, and a held item is released once it is picked up, nailed,
            // aboard a boat, or has drifted more than 0.02 m (√0.0004). Removal happens after the
            // loop because a dictionary cannot change while it is being enumerated.
            if(_floorHolds.Count>0)
            {
                List<ItemRigidbody> dead=null;
                foreach(var kp in _floorHolds)
                {
                    var h=kp.Value;
                    if(h.item==null||h.irb==null){(dead??(dead=new List<ItemRigidbody>())).Add(kp.Key);continue;}
                    if(h.holding)
                    {
                        bool stolen=h.item.held!=null||h.item.nailed||h.item.currentActualBoat!=null;
                        if(!stolen&&(h.irb.transform.position-h.at).sqrMagnitude<=.0004f)continue;
                        Release(h);
                    }
                }
                if(dead!=null)foreach(var irb in dead)_floorHolds.Remove(irb);
            }
            // The floor scan runs at most once a second. Returning here, or at the checks below,
            // leaves existing holds untouched.
            if(Time.time<_nextFloorScan)return;
            _nextFloorScan=Time.time+1f;
            if(_fortFrame==null||!GameState.playing||GameState.recovering)return;
            var cam=Camera.main;
            if(cam==null)return;
            // HouseFloor holds four local x/z corners. The box is centred on their average at
            // local height 2.5, da and db are the two edge vectors, the rotation turns the box's z
            // axis along db, and 0.1 of margin is added on each side.
            var p0=HouseFloor[0];var p1=HouseFloor[1];var p2=HouseFloor[2];var p3=HouseFloor[3];
            var mid=(p0+p1+p2+p3)*.25f;
            var da=p1-p0;var db=p2-p1;
            var ctr=_fortFrame.TransformPoint(new Vector3(mid.x,2.5f,mid.y));
            if((cam.transform.position-ctr).sqrMagnitude>40f*40f)return;
            var rot=_fortFrame.rotation*Quaternion.LookRotation(new Vector3(db.x,0f,db.y).normalized,Vector3.up);
            var half=new Vector3(da.magnitude*.5f+.1f,1.1f,db.magnitude*.5f+.1f);
            float floorY=_fortFrame.TransformPoint(new Vector3(0f,1.5f,0f)).y;
            var hit=new HashSet<ItemRigidbody>();
            foreach(var col in Physics.OverlapBox(ctr,half,rot,-1,QueryTriggerInteraction.Collide))
            {
                if(col==null)continue;
                var si=col.GetComponentInParent<ShipItem>();
                // A collider may sit on a child with no ShipItem, so the item is found through its
                // ItemRigidbody instead.
                if(si==null){var irb0=col.GetComponentInParent<ItemRigidbody>();if(irb0!=null)si=irb0.GetShipItem();}
                if(si==null)continue;
                var irb=si.GetItemRigidbody();
                // The set also keeps items that are still settling, so the sweep at the end does
                // not count them as lost.
                if(irb==null||hit.Contains(irb))continue;  // a tile noticed twice off its two colliders
                if(!si.sold||si.held!=null||si.nailed||si.currentActualBoat!=null||irb.GetCurrentInventorySlot()!=null||irb.inStove||irb.attached)continue;
                if(!ShipItemHammer.CanNail(si))continue;
                var lc=_fortFrame.InverseTransformPoint(irb.transform.position);
                if(!Inside(HouseFloor,new Vector2(lc.x,lc.z)))continue;
                // Only an item whose colliders' bottom sits on the floor itself is held.
                float minY=float.MaxValue;
                foreach(var cc in irb.GetComponents<Collider>())
                    if(cc!=null&&cc.enabled&&!cc.isTrigger)minY=Mathf.Min(minY,cc.bounds.min.y);
                // The lowest bottom among enabled, solid colliders must lie within FloorOnIt of
                // the floor height; an item with no such collider is skipped.
                if(minY==float.MaxValue||Mathf.Abs(minY-floorY)>FloorOnIt)continue;
                var body=irb.GetBody();
                if(body==null)continue;
                hit.Add(irb);
                FloorHold h;
                if(!_floorHolds.TryGetValue(irb,out h))
                {
                    h=new FloorHold{item=si,irb=irb};
                    _floorHolds[irb]=h;
                }
                if(h.holding)continue;
                // Still means kinematic, or moving slower than 0.05 and turning slower than 0.1
                // (square roots of the thresholds). Any movement resets the timer to -1. After
                // FloorStillFor seconds of unbroken stillness, the item is forced kinematic and
                // its position is stored for the drift check.
                bool still=body.isKinematic||(body.velocity.sqrMagnitude<.0025f&&body.angularVelocity.sqrMagnitude<.01f);
                if(!still)h.stillSince=-1f;
                else if(h.stillSince<0f)h.stillSince=Time.time;
                else if(Time.time-h.stillSince>=FloorStillFor)
                {
                    irb.debugForceKinematic=true;
                    h.holding=true;
                    h.at=irb.transform.position;
                    // Only the first eight holds are logged.
                    if(_floorLogged++<8)Logger.LogInfo("CalvoTix: '"+si.name+"' standing on the Fort house's floor - held still where it stands, so the hammer can nail it.");
                }
            }
            // Anything held but not seen since last time's lost its claim.
            List<ItemRigidbody> lost=null;
            foreach(var kp in _floorHolds)
                if(!hit.Contains(kp.Key)){(lost??(lost=new List<ItemRigidbody>())).Add(kp.Key);}
            // Release comes before removal so a lost item's forced kinematic state is cleared.
            if(lost!=null)foreach(var irb in lost){Release(_floorHolds[irb]);_floorHolds.Remove(irb);}
        }

        /// <summary>
        /// Clearing stillSince means a released item must stay still for the full FloorStillFor
        /// again before it is re-held.
        /// </summary>
        static void Release(FloorHold h)
        {
            if(h.holding&&h.irb!=null)h.irb.debugForceKinematic=false;
            h.holding=false;
            h.stillSince=-1f;
        }

        FarmSite MakeGardenSite()
        {
            var site=new FarmSite(GardenPlots){name="Fort Aestrin",key=GardenKey,goName=GardenName,sceneryName=FortSceneryName,
                island=FortIsland,blurbs=new string[0],garden=true,feeScale=.5f,slots=GardenSlots,
                bookName="garden book",padText="under the tent"};
            // Marks four plot indices as native on the site: 2, 3, CabbageLine and PeaLine.
            foreach(int d in new[]{2,3,CabbageLine,PeaLine})
                site.native[d]=true;
            return site;
        }

        // ------------------------------------------------------ the Fort

        /// <summary>The Fort house, found by a Resources search over the
        /// purchasable houses in a loaded scene (prefabs skipped), looked for
        /// at most every five seconds until found.</summary>
        SaveableObject FortHouse()
        {
            // Once found, the house is cached and never searched for again. Until then, calls
            // between searches return null, and a search that throws simply waits five seconds for
            // the next try.
            if(_fortHouse!=null)return _fortHouse;
            if(Time.time<_fortHouseLook)return null;
            _fortHouseLook=Time.time+5f;
            try
            {
                foreach(var pb in Resources.FindObjectsOfTypeAll<PurchasableBoat>())
                {
                    if(pb==null||!pb.isHouse)continue;
                    // Prefab assets have no valid scene; only instances in a loaded scene count.
                    if(!pb.gameObject.scene.IsValid())continue;  // prefabs, not the Fort's copies
                    var so=pb.GetComponent<SaveableObject>();
                    if(so==null||so.sceneIndex!=FortHouseIndex)continue;
                    _fortHouse=so;
                    break;
                }
            }
            catch(Exception){}
            return _fortHouse;
        }

        bool HouseOwned
        {
            // False while the house has not been found; otherwise the house's extraSetting.
            get{var so=FortHouse();return so!=null&&so.extraSetting;}
        }

        void FortGardenTick()
        {
            // Nothing happens unless the farm option is on and the garden site exists.
            if(!_farm.Value||_gardenFarm==null)return;
            if(_gardenFarm.farmGo==null)
            {
                if(!IslandLoad.Due(ref _fortBuildTry,ref _fortBuildSeen,FortIsland,10f))return;
                Transform found=null;
                // The island comes from Refs.islands by index, with a search by path as the
                // fallback.
                try{if(Refs.islands!=null&&FortIsland<Refs.islands.Length)found=Refs.islands[FortIsland];}catch(Exception){}
                if(found==null){var found2=GameObject.Find(FortIslandPath);if(found2!=null)found=found2.transform;}
                // Both waiting notes share one counter, so only one of them is ever logged.
                if(found==null){if(_fortTickNotes++<1)Logger.LogInfo("CalvoTix: the Fort garden waits for island 15.");return;}
                if(!IslandLoad.Near(found))return;
                var terr=found.GetComponentInChildren<Terrain>();
                if(terr==null){_fortBuildTry=0f;if(_fortTickNotes++<1)Logger.LogInfo("CalvoTix: the Fort garden waits for the Fort's ground to load.");return;}
                FortMaterials(found);
                // Zeroing the timer makes FortHouse search at once instead of up to five seconds
                // later.
                _fortHouseLook=0f;
                // Six ticks that reach this point without the house return early; the seventh goes
                // on and builds without it.
                if(FortHouse()==null&&_fortHouseWaits++<6)return;
                if(!IslandLoad.BuildTurn()){_fortBuildTry=0f;return;}
                BuildFortGarden(found,terr);
                return;
            }
            // The ground is redone when the terrain data differs from the last one handled. On
            // failure that data is marked done, so the same error does not repeat every tick.
            if(_gardenFarm.terr!=null&&_fortFrame!=null&&_gardenFarm.terr.terrainData!=_fortGroundDone
                &&IslandLoad.Near(FortIsland))
            {
                try{FortGround(_gardenFarm.terr);ClearFortGrass(_gardenFarm.terr);}
                catch(Exception ex){_fortGroundDone=_gardenFarm.terr.terrainData;Logger.LogWarning("CalvoTix: the Fort's ground - "+ex.Message);}
            }
            var scen=GameObject.Find(FortSceneryName);
            // The garden frame is active exactly while the scenery object exists.
            if(_fortFrame!=null&&_fortFrame.gameObject.activeSelf!=(scen!=null))_fortFrame.gameObject.SetActive(scen!=null);
            if(scen!=_fortScen)
            {
                // If the build turn is refused, _fortScen stays unchanged and the change is
                // handled on a later tick. Each step below has its own try, so one failure does
                // not stop the others.
                if(scen!=null&&!IslandLoad.BuildTurn())return;
                _fortScen=scen;
                if(scen!=null)
                {
                    try{FortWalls(scen.transform);}
                    catch(Exception ex){Logger.LogWarning("CalvoTix: the Fort garden's walls - "+ex.Message+"\n"+ex.StackTrace);}
                    try{CourtyardPave(_fortFrame,_gardenFarm.terr,scen.transform);}
                    catch(Exception ex){Logger.LogWarning("CalvoTix: the Fort's courtyard paving - "+ex.Message+"\n"+ex.StackTrace);}
                    try{Logger.LogInfo("CalvoTix: the courtyard's grass cleared to its laid outline - "+ClearFortGrass(_gardenFarm.terr)+" tuft(s) more.");}
                    catch(Exception ex){Logger.LogWarning("CalvoTix: the courtyard's grass - "+ex.Message);}
                    try{FortGravel(_fortFrame,_gardenFarm.terr);}
                    catch(Exception ex){Logger.LogWarning("CalvoTix: the gravel to the Fort house's door - "+ex.Message+"\n"+ex.StackTrace);}
                    try{CourtyardScenery(scen.transform,_gardenFarm.terr,_fortFrame);}
                    catch(Exception ex){Logger.LogWarning("CalvoTix: the courtyard's things - "+ex.Message+"\n"+ex.StackTrace);}
                    try{BackDoorScenery(scen.transform);}
                    catch(Exception ex){Logger.LogWarning("CalvoTix: the Fort house's back door - "+ex.Message+"\n"+ex.StackTrace);}
                    try{Logger.LogInfo("CalvoTix: the Fort house's indoors - "+FortIndoors(scen.transform));}
                    catch(Exception ex){Logger.LogWarning("CalvoTix: the Fort house's indoor zone - "+ex.Message+"\n"+ex.StackTrace);}
                }
            }
        }

        /// <summary>The island's own rendering shader, taken off one of its
        /// meshes - nature, hidden and terrain shaders skipped, and anything
        /// of this mod's own (by material or parent name) too.</summary>
        static Shader GameShaderOf(Transform isl)
        {
            if(isl==null)return null;
            // Inactive children are searched too, and the first renderer that passes every filter
            // supplies the shader.
            foreach(var mr in isl.GetComponentsInChildren<MeshRenderer>(true))
            {
                if(mr==null||mr.sharedMaterial==null||mr.sharedMaterial.shader==null)continue;
                string n=mr.sharedMaterial.shader.name;
                if(n.StartsWith("Nature/")||n.StartsWith("Hidden/")||n.Contains("Terrain"))continue;
                if(mr.sharedMaterial.name.StartsWith("calvotix")||mr.sharedMaterial.name.StartsWith("sailwind farming"))continue;
                bool ours=false;
                // Walks up the parents, stopping before the island itself, looking for this mod's
                // objects.
                for(var t=mr.transform;t!=null&&t!=isl;t=t.parent)
                    if(t.name.StartsWith("Sailwind Farming")||t.name.StartsWith("CalvoTix")){ours=true;break;}
                if(!ours)return mr.sharedMaterial.shader;
            }
            return null;
        }

        void FortMaterials(Transform isl)
        {
            // Returns once all three are made. A shader already kept is reused, with Standard as
            // the fallback when the island offers none.
            if(_farmSh!=null&&_farmTimber!=null&&_farmBoards!=null)return;
            var sh=_farmSh??GameShaderOf(isl);
            if(sh==null)sh=Shader.Find("Standard");
            _farmSh=sh;
            if(_farmTimber==null)_farmTimber=Mat(sh,Planks(256,new Color32(96,61,42,255),1,73,0f));
            if(_farmBoards==null)_farmBoards=Mat(sh,Planks(256,new Color32(104,66,46,255),8,71,12f));
            Logger.LogInfo("CalvoTix: the Fort garden makes its own materials (shader '"+sh.name+"') - Saffron is not built yet.");
        }
    }
}
