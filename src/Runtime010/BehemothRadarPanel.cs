/*
 * Draws a circular contact radar in the game HUD while any living body carries a
 * BehemothBodyDriver. BehemothRadarManager scans twice a second and shows or hides the existing
 * panels. It keeps the chest list refreshed and attaches a BehemothRadarPanel to each HUD that
 * lacks one, retrying failed setups later. Each panel builds its masked disc, sweep and contact
 * layer once in Begin. Ten times a second it then positions a pooled set of marker images for
 * nearby team bodies and chest contacts, relative to the player body resolved for its HUD.
 * BehemothRadarSweep rebuilds the rotating sweep wedge every frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace NormeRix.Behemoth.Runtime010
{
    // === v0.4.1 Behemoth 250 m radar ===
    public sealed class BehemothRadarSweep : MaskableGraphic
    {
        /// <summary>
        /// Marking the vertices dirty each frame makes Unity call OnPopulateMesh again, so the
        /// sweep angle follows Time.time.
        /// </summary>
        private void Update() { SetVerticesDirty(); }
        protected override void OnPopulateMesh(VertexHelper helper)
        {
            helper.Clear();
            // The sweep reaches 49% of the panel width from the centre.
            float radius = rectTransform.rect.width * 0.49f;
            // The leading edge advances 30° per second; for example, at Time.time 3 it stands at
            // 90°.
            float start = Time.time * 30f;
            // Thirty wedges of 2° each trail behind the leading edge and cover 60° in all. Each
            // wedge is its own triangle with its own centre vertex.
            for (int i=0;i<30;i++)
            {
                float a0 = (start-i*2f)*Mathf.Deg2Rad;
                float a1 = (start-(i+1)*2f)*Mathf.Deg2Rad;
                int v = helper.currentVertCount;
                // Alpha fades linearly from 0.13 on the leading wedge (i=0) to about 0.004 on the
                // last one (i=29).
                Color c = new Color(.20f,.65f,1f,.13f*(1f-i/30f));
                helper.AddVert(Vector3.zero,c,Vector2.zero);
                // Using sine for x and cosine for y puts 0° straight up, so growing angles turn
                // clockwise.
                helper.AddVert(new Vector3(Mathf.Sin(a0),Mathf.Cos(a0))*radius,c,Vector2.zero);
                helper.AddVert(new Vector3(Mathf.Sin(a1),Mathf.Cos(a1))*radius,c,Vector2.zero);
                helper.AddTriangle(v,v+1,v+2);
            }
        }
    }

    public sealed class BehemothRadarManager : MonoBehaviour
    {
        /// <summary>
        /// There is one panel per HUD, plus retry times for HUDs whose setup failed; both maps are
        /// keyed by the HUD object.
        /// </summary>
        private readonly Dictionary<HUD,BehemothRadarPanel> panels = new Dictionary<HUD,BehemothRadarPanel>();
        private readonly Dictionary<HUD,float> retryAt = new Dictionary<HUD,float>();
        private float nextScan;
        private void Update()
        {
            // Work is throttled to twice per second of real time, so pausing or slowing game time
            // does not stop the scans.
            if (Time.unscaledTime<nextScan) return;
            nextScan = Time.unscaledTime+.5f;
            bool present = false;
            // The radar is shown only during a run, only with the config switch on, and only while
            // at least one living body has a BehemothBodyDriver.
            if (RoR2.Run.instance && BehemothConfig.RadarEnabled.Value)
                foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                    if (body && body.GetComponent<BehemothBodyDriver>() && body.healthComponent.alive) { present=true; break; }
            // Entries whose HUD or panel has been destroyed are collected first and removed after
            // the loop, because a dictionary cannot change while it is being enumerated.
            List<HUD> stale = new List<HUD>();
            foreach (KeyValuePair<HUD,BehemothRadarPanel> pair in panels)
            {
                if (!pair.Key || !pair.Value) { if(pair.Value) UnityEngine.Object.Destroy(pair.Value.gameObject); stale.Add(pair.Key); continue; }
                pair.Value.gameObject.SetActive(present);
            }
            foreach(HUD dead in stale) panels.Remove(dead);
            // With no such body, the existing panels have already been hidden above. Chest
            // tracking is cleared and no new panels are created.
            if (!present) { BehemothChestRadar.Clear(); return; }
            BehemothChestRadar.Refresh();
            foreach (HUD hud in UnityEngine.Object.FindObjectsOfType<HUD>())
            {
                if (!hud || panels.ContainsKey(hud)) continue;
                float waiting;
                // A HUD whose last setup failed is skipped until its retry time passes.
                if (retryAt.TryGetValue(hud,out waiting) && Time.unscaledTime<waiting) continue;
                GameObject host = new GameObject("Behemoth 250 m radar",typeof(RectTransform));
                object parent = BehemothApi.Get(hud,"mainContainer");
                // The host stays inactive until Begin has finished, so the panel neither updates
                // nor renders while it is half built.
                host.SetActive(false);
                try
                {
                    // BehemothApi.Get may return a GameObject, a Component or anything else; in
                    // the last case the HUD's own transform becomes the parent.
                    Transform parentTransform = (parent as GameObject)?.transform ?? (parent as Component)?.transform ?? hud.transform;
                    host.transform.SetParent(parentTransform,false); host.layer=LayerIndex.ui.intVal;
                    // The top-left anchor and pivot place the radar 28 units right of and 28 units
                    // below the container's top-left corner, at the configured diameter.
                    RectTransform rect = host.GetComponent<RectTransform>(); rect.anchorMin=rect.anchorMax=rect.pivot=new Vector2(0,1); rect.anchoredPosition=new Vector2(28,-28); rect.sizeDelta=Vector2.one*BehemothFeatures.Data.radarDiameter;
                    BehemothRadarPanel panel = host.AddComponent<BehemothRadarPanel>(); panel.Begin(hud); panels[hud]=panel; retryAt.Remove(hud); host.SetActive(true);
                }
                catch(Exception exception)
                {
                    UnityEngine.Object.Destroy(host);
                    // Only the first failure for a HUD is logged. Later failures only push the
                    // retry time another 10 seconds ahead.
                    if(!retryAt.ContainsKey(hud)) BehemothPlugin.Log.LogError("Behemoth radar initialization failed; the standard HUD remains active: "+exception);
                    retryAt[hud]=Time.unscaledTime+10f;
                }
            }
        }
        private void OnDestroy()
        {
            // Destroying each panel's GameObject also runs the panel's OnDestroy, which frees its
            // textures and sprites.
            foreach(BehemothRadarPanel p in panels.Values) if(p) UnityEngine.Object.Destroy(p.gameObject);
            panels.Clear(); retryAt.Clear();
        }
    }

    public sealed class BehemothRadarPanel : MonoBehaviour
    {
        private HUD hud;
        private RectTransform contacts;
        private BehemothHudData data;
        private Texture2D radarTexture;
        private Sprite tank,turret,dot,chest,mask;
        private float nextUpdate;
        private bool reportedContacts;
        private bool initialized;
        /// <summary>
        /// Textures and sprites are not freed along with the GameObject, so they are listed here
        /// and destroyed in OnDestroy.
        /// </summary>
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// markers and turretMarkers are parallel lists: index i in each belongs to the same
        /// contact slot, and the turret image is a child of that marker.
        /// </summary>
        private readonly List<Image> markers = new List<Image>();
        private readonly List<Image> turretMarkers = new List<Image>();

        /// <summary>
        /// A missing or invalid asset throws out of Begin, and BehemothRadarManager then discards
        /// the host. For that reason initialized is set only as the very last step.
        /// </summary>
        internal void Begin(HUD source)
        {
            hud=source;
            string root = Path.Combine(BehemothAssets.Root,"HUD");
            data = BehemothRadarData.Load(root);
            radarTexture = Load(root,"radar.PNG");
            tank = Sprite(root,"BehemothRadarIcon.png"); turret=Sprite(root,"BehemothRadarTurret.png"); dot=Sprite(root,"ContactDot.png"); chest=Sprite(root,"ChestMarker.png"); mask=Sprite(root,"RadarMask.png");
            // The mask child clips the disc, the sweep and the contacts to the shape of the mask
            // sprite. With showMaskGraphic false, the mask image itself is not drawn.
            RectTransform clipHost = Rect("Radar circle",transform);
            Image circle = clipHost.gameObject.AddComponent<Image>(); circle.sprite=mask; circle.raycastTarget=false;
            clipHost.gameObject.AddComponent<Mask>().showMaskGraphic=false;
            BehemothRadarDisc disc = Rect("Original B3D radar disc",clipHost).gameObject.AddComponent<BehemothRadarDisc>();
            disc.Data=data.disc; disc.Texture=radarTexture; disc.color=new Color(.86f,.90f,1f,.92f); disc.raycastTarget=false;
            Rect("Radar sweep",clipHost).gameObject.AddComponent<BehemothRadarSweep>().raycastTarget=false;
            contacts=Rect("Contacts within 250 meters",clipHost);
            // The range label sits outside the mask, anchored at the bottom centre and 5 units
            // below it, so it is not clipped.
            RectTransform range=Rect("Range label",transform);
            range.anchorMin=range.anchorMax=new Vector2(.5f,0); range.sizeDelta=new Vector2(260,22); range.anchoredPosition=new Vector2(0,-5);
            Text text=range.gameObject.AddComponent<Text>(); text.text="250 m  •  BEHEMOTH RADAR"; text.font=Resources.GetBuiltinResource<Font>("Arial.ttf"); text.fontSize=13; text.alignment=TextAnchor.MiddleCenter; text.color=new Color(.65f,.85f,1f); text.raycastTarget=false;
            initialized=true;
        }
        /// <summary>
        /// Each created child stretches over its whole parent with zero offsets, on the UI layer.
        /// </summary>
        private RectTransform Rect(string name,Transform parent)
        {
            RectTransform r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();
            r.SetParent(parent,false); r.gameObject.layer=LayerIndex.ui.intVal; r.anchorMin=Vector2.zero; r.anchorMax=Vector2.one; r.offsetMin=r.offsetMax=Vector2.zero; return r;
        }
        private Texture2D Load(string root,string name)
        {
            Texture2D t=new Texture2D(2,2,TextureFormat.RGBA32,false){name=name,wrapMode=TextureWrapMode.Clamp};
            // The texture is registered before decoding, so it is still freed if LoadImage fails
            // and Begin throws.
            owned.Add(t);
            if(!ImageConversion.LoadImage(t,File.ReadAllBytes(Path.Combine(root,name)))) throw new InvalidDataException(name);
            return t;
        }
        private Sprite Sprite(string root,string name)
        {
            // The sprite covers the whole texture and has a centred pivot, so markers rotate about
            // their middle.
            Texture2D t=Load(root,name); Sprite s=UnityEngine.Sprite.Create(t,new Rect(0,0,t.width,t.height),Vector2.one*.5f); owned.Add(s); return s;
        }
        /// <summary>
        /// Markers are pooled. An index below the pool size reuses an image, and an index equal to
        /// the pool size adds one slot; this works because callers ask for consecutive indices
        /// starting at 0.
        /// </summary>
        private Image Marker(int index)
        {
            if(index<markers.Count) return markers[index];
            RectTransform r=Rect("Radar contact",contacts); r.anchorMin=r.anchorMax=new Vector2(.5f,.5f); r.pivot=Vector2.one*.5f;
            Image image=r.gameObject.AddComponent<Image>(); image.raycastTarget=false; markers.Add(image);
            Image turretIcon=Rect("Original rotating turret icon",r).gameObject.AddComponent<Image>(); turretIcon.sprite=turret; turretIcon.raycastTarget=false; turretMarkers.Add(turretIcon);
            return image;
        }
        private void Update()
        {
            // Contacts refresh ten times a second of real time. They never refresh before Begin
            // completes or after the HUD is gone.
            if(!initialized || !hud || Time.unscaledTime<nextUpdate) return;
            nextUpdate=Time.unscaledTime+.1f;
            CharacterBody player=BehemothHudBody.Resolve(hud);
            // Without a resolved player body there is no origin to measure from, so all markers
            // are hidden.
            if(!player) { foreach(Image x in markers) x.gameObject.SetActive(false); return; }
            // yaw stays 0 throughout, so the tank rotation below reduces to the negated body
            // heading. used counts the slots filled in this update.
            float yaw=0f, radius=BehemothFeatures.Data.radarDiameter*.47f; int used=0;
            foreach(CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                // Bodies with no team, or on the None or Neutral teams, are not shown.
                if(!body || !body.healthComponent || !body.healthComponent.alive || !body.teamComponent || body.teamComponent.teamIndex==TeamIndex.None || body.teamComponent.teamIndex==TeamIndex.Neutral) continue;
                Vector3 delta=body.corePosition-player.corePosition;
                // Only the horizontal offset (x and z) is tested; differences in height are
                // ignored.
                if(!BehemothRules.InRadar(delta.x,delta.z,BehemothFeatures.Data.radarRange)) continue;
                bool isTank = body.GetComponent<BehemothBodyDriver>()!=null, ally=player.teamComponent && body.teamComponent.teamIndex==player.teamComponent.teamIndex;
                // Marker(used) may grow the pool, and growing it also appends the turret image
                // that is read here at the same index.
                Image icon=Marker(used), turretIcon=turretMarkers[used]; used++;
                icon.gameObject.SetActive(true); icon.sprite=isTank?tank:dot; turretIcon.gameObject.SetActive(isTank);
                float x,y; BehemothRules.RadarPoint(delta.x,delta.z,yaw,BehemothFeatures.Data.radarRange,radius,out x,out y);
                icon.rectTransform.anchoredPosition=new Vector2(x,y);
                // A tank is drawn at its length scaled to radar units, never smaller than the
                // configured minimum. For example, a Length of 10 with a radius of 94 and a range
                // of 250 gives 3.76, so a minimum of 14 wins. The player is drawn at 11, other
                // players at 8 and everything else at 6.
                float size=isTank?Mathf.Max(BehemothConfig.RadarTankMarker.Value,BehemothConfig.Length*radius/BehemothFeatures.Data.radarRange):body==player?11:body.isPlayerControlled?8:6;
                icon.rectTransform.sizeDelta=Vector2.one*size;
                ModelLocator model=body.GetComponent<ModelLocator>(); float bodyYaw=model && model.modelBaseTransform ? model.modelBaseTransform.eulerAngles.y : body.transform.eulerAngles.y;
                // A world yaw turns clockwise when seen from above, while a UI z rotation turns
                // counterclockwise. The heading is therefore negated so the icon turns the same
                // way on screen.
                icon.rectTransform.localRotation=isTank?Quaternion.Euler(0,0,yaw-bodyYaw):Quaternion.identity;
                icon.color=isTank?new Color(1,.18f,.54f,1f):body==player?Color.white:ally?new Color(.15f,.9f,1f,1):new Color(1,.15f,.12f,1);
                if(isTank)
                {
                    BehemothBodyDriver driver=body.GetComponent<BehemothBodyDriver>();
                    float weaponYaw=driver && driver.Rig && driver.Rig.turretYaw ? driver.Rig.turretYaw.eulerAngles.y : bodyYaw;
                    // The turret is a child of the rotated tank icon, so it gets only the
                    // difference between the two headings. For example, bodyYaw 90 and weaponYaw
                    // 120 give a DeltaAngle of -30; added to the parent's -90 this makes -120, the
                    // negated weapon heading.
                    turretIcon.rectTransform.localRotation=Quaternion.Euler(0,0,Mathf.DeltaAngle(weaponYaw,bodyYaw)); turretIcon.color=icon.color;
                }
                // Moving the player's marker last draws it above all other contacts.
                if(body==player) icon.transform.SetAsLastSibling();
            }
            foreach(BehemothChestContact chestContact in BehemothChestRadar.Contacts)
            {
                if(!BehemothChestRadar.Available(chestContact.Chest)) continue;
                Vector3 delta=chestContact.Chest.transform.position-player.corePosition;
                if(!BehemothRules.InRadar(delta.x,delta.z,BehemothFeatures.Data.radarRange)) continue;
                // Chest markers share the pool with body markers, so the turret image of a reused
                // slot has to be hidden.
                Image icon=Marker(used); turretMarkers[used].gameObject.SetActive(false); used++;
                icon.gameObject.SetActive(true); icon.sprite=chest;
                float x,y; BehemothRules.RadarPoint(delta.x,delta.z,yaw,BehemothFeatures.Data.radarRange,radius,out x,out y);
                icon.rectTransform.anchoredPosition=new Vector2(x,y); icon.rectTransform.sizeDelta=Vector2.one*(chestContact.Legendary?12:10);
                icon.rectTransform.localRotation=Quaternion.identity; icon.color=chestContact.Legendary?new Color(1f,.43f,.035f):new Color(1f,.92f,.08f);
                // Moving chests first draws them beneath every body marker.
                icon.transform.SetAsFirstSibling();
            }
            // Slots filled in an earlier update but not in this one are hidden, not destroyed.
            for(int i=used;i<markers.Count;i++) markers[i].gameObject.SetActive(false);
            // The binding message is logged once per panel, on the first update that finds a
            // player.
            if(!reportedContacts) { reportedContacts=true; BehemothPlugin.Log.LogInfo("Behemoth radar bound: "+player.name+", visible contacts="+used+", range=250 m; chest markers and independent turret enabled."); }
        }
        /// <summary>
        /// Destroying the GameObject frees its children but not the textures and sprites created in
        /// Begin, so they are destroyed here.
        /// </summary>
        private void OnDestroy() { foreach(UnityEngine.Object x in owned) if(x) UnityEngine.Object.Destroy(x); owned.Clear(); }
    }
}
