/*
 * Draws a custom battle overlay with IMGUI on top of the game HUD for the body driven by the
 * sibling DraratixPilot, but only while the first local user's camera rig follows that body. Each
 * LateUpdate it hides native health, level, experience, skill, sprint and equipment-key widgets
 * through CanvasGroups. It also shrinks and moves the equipment and key item icons, recording
 * every original value so RestoreNative can put them back when ownership is lost, or on disable or
 * destroy. Start loads PNGs from subfolders of the content root into a dictionary keyed
 * "folder/file.png". On repaint events OnGUI reads pilot.ReadBattleHUD() and draws every panel in
 * a 1920x1080 virtual space scaled to the screen, leaving public flags and counters for outside
 * checks.
 */
using RoR2.UI;
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace EvsaVel.Stage3Preview {
    /// <summary>
    /// Execution order 11000 runs this LateUpdate after scripts with lower order, so its hiding and
    /// placement are applied after their updates in the same frame.
    /// </summary>
    [DefaultExecutionOrder(11000)]
    public sealed class DraratixBattleHUD : MonoBehaviour {
        /// <summary>
        /// Reused corner buffer for GetWorldCorners in ScreenRect.
        /// </summary>
        private readonly Vector3[] corners=new Vector3[4];
        private DraratixPilot pilot; private HUD hud; private Font font; private GUIStyle label;
        /// <summary>
        /// Keys have the form "parentFolder/file.png". showHelp is flipped by F1 in LateUpdate.
        /// </summary>
        private readonly Dictionary<string,Texture2D> textures=new Dictionary<string,Texture2D>(); private bool showHelp;
        /// <summary>
        /// Maps each hidden native object to its CanvasGroup, the alpha, interactable and
        /// blocksRaycasts it had before hiding, and whether this component added the group.
        /// </summary>
        private readonly Dictionary<GameObject,NativeVisual> originals=new Dictionary<GameObject,NativeVisual>();
        /// <summary>
        /// Holds the anchoredPosition and localScale each moved RectTransform had when first seen,
        /// so placement always starts again from the native scale.
        /// </summary>
        private readonly Dictionary<RectTransform,NativePosition> nativePositions=new Dictionary<RectTransform,NativePosition>();
        /// <summary>
        /// vw and vh are the screen size in layout units, and bottomOffset is the extra height
        /// beyond 1080. For example, 1920x1200 gives scale 1, vw 1920, vh 1200 and offset 120,
        /// while 2560x1080 gives vw 2560 and offset 0.
        /// </summary>
        private bool visible; private float vw,vh,layoutScale,bottomOffset; private sealed class NativePosition{public Vector2 position;public Vector3 scale;}
        /// <summary>
        /// objective is the objective panel found in the current HUD and is used by RadarTop.
        /// boostMask is a white copy of the boost bar shape that is tinted when drawn.
        /// </summary>
        private RectTransform objective; private Texture2D boostMask; public Color DisplayedBoostColor;
        private static readonly Color Cyan=new Color(.08f,.9f,1f), Amber=new Color(1f,.65f,.1f), Red=new Color(1f,.23f,.15f), Muted=new Color(.65f,.77f,.84f), Ink=new Color(.01f,.025f,.045f,.82f);
        private sealed class NativeVisual{public CanvasGroup group;public bool created;public bool interactable,blocksRaycasts;public float alpha;}
        public bool BoostMaskReady { get { return boostMask!=null; } }
        /// <summary>
        /// DisplayedBoostState stays -1 until Boost first runs.
        /// </summary>
        public int DisplayedBoostState=-1; public const float BoostLowThreshold=40f;
        /// <summary>
        /// The font is a dynamic OS font at size 20 and is given to the label style built in OnGUI.
        /// </summary>
        private void Awake(){pilot=GetComponent<DraratixPilot>();font=Font.CreateDynamicFontFromOSFont("Microsoft YaHei",20);}
        /// <summary>
        /// Only files inside subfolders are loaded, and files lying directly in original_ui are
        /// skipped. The key uses the immediate parent folder only, so
        /// original_ui/battle/BoostBar.png becomes "battle/BoostBar.png". A texture whose bytes
        /// fail to decode is destroyed and skipped.
        /// </summary>
        private void Start(){ string directory=Path.Combine(DraratixContent.Root,"original_ui"); if(Directory.Exists(directory)) foreach(var p in Directory.GetFiles(directory,"*.png",SearchOption.AllDirectories)){ if(Path.GetDirectoryName(p)==directory) continue; var t=new Texture2D(2,2,TextureFormat.RGBA32,false); if(!t.LoadImage(File.ReadAllBytes(p))){Destroy(t);continue;} t.name=Path.GetFileName(p); t.wrapMode=TextureWrapMode.Clamp; t.filterMode=FilterMode.Bilinear; string key=Path.GetFileName(Path.GetDirectoryName(p))+"/"+Path.GetFileName(p); textures.Add(key,t);}
        // Copies only the alpha of the boost bar art and forces RGB to white, so a pixel
        // (40,80,200,128) becomes (255,255,255,128). GUI.color can then tint the bar's exact shape
        // in the boost state color.
        var gauge=Texture("battle/BoostBar.png"); if(gauge!=null){boostMask=new Texture2D(gauge.width,gauge.height,TextureFormat.RGBA32,false);var pixels=gauge.GetPixels32();for(int i=0;i<pixels.Length;i++)pixels[i]=new Color32(255,255,255,pixels[i].a);boostMask.SetPixels32(pixels);boostMask.Apply();boostMask.wrapMode=TextureWrapMode.Clamp;boostMask.filterMode=FilterMode.Bilinear;} }
        /// <summary>
        /// Succeeds only when the body has effective authority and is player controlled, and the
        /// first local user's cached body and camera target are this body. The HUD must also exist,
        /// no UI must have focus and time must not be paused. Any failure makes LateUpdate restore
        /// the native HUD.
        /// </summary>
        private bool OwnHUD(out HUD current){current=null;if(pilot==null||pilot.Body==null||!pilot.Body.hasEffectiveAuthority||!pilot.Body.isPlayerControlled)return false;var user=LocalUserManager.GetFirstLocalUser();if(user==null||user.cachedBody!=pilot.Body||user.cameraRigController==null||user.cameraRigController.targetBody!=pilot.Body)return false;current=user.cameraRigController.hud;return current!=null&&!user.isUIFocused&&Time.timeScale>0f;}
        /// <summary>
        /// A record whose CanvasGroup was destroyed is dropped and taken again. Originals are saved
        /// only on the first hide, so hiding every frame never overwrites the native values with
        /// zeros. A group added here is flagged so that RestoreNative removes it.
        /// </summary>
        private void Hide(GameObject go){if(go==null)return;NativeVisual saved;if(originals.TryGetValue(go,out saved)&&saved.group==null)originals.Remove(go);if(!originals.TryGetValue(go,out saved)){var group=go.GetComponent<CanvasGroup>();bool created=group==null;if(created)group=go.AddComponent<CanvasGroup>();saved=new NativeVisual{group=group,created=created,alpha=group.alpha,interactable=group.interactable,blocksRaycasts=group.blocksRaycasts};originals.Add(go,saved);}if(saved.group!=null){saved.group.alpha=0;saved.group.interactable=false;saved.group.blocksRaycasts=false;}}
        private void Hide(Component c){if(c!=null)Hide(c.gameObject);}
        /// <summary>
        /// Restores positions first and then visibility, then empties both maps and clears hud and
        /// visible, so the next owned frame records everything afresh.
        /// </summary>
        public void RestoreNative()
        {
            foreach(var entry in nativePositions)
                if(entry.Key!=null){entry.Key.anchoredPosition=entry.Value.position;entry.Key.localScale=entry.Value.scale;}
            nativePositions.Clear();
            foreach(var entry in originals)
                if(entry.Value.group!=null){var r=entry.Value;r.group.alpha=r.alpha;r.group.interactable=r.interactable;r.group.blocksRaycasts=r.blocksRaycasts;if(r.created)Destroy(r.group);}
            originals.Clear();hud=null;visible=false;
        }
        /// <summary>
        /// Restores everything and then verifies it: each moved transform must be back within a
        /// squared error of .001 (about .03 units), and each live group must match its saved alpha
        /// and flags.
        /// </summary>
        public bool CheckNativeRestoration()
        {
            // Copies are needed because RestoreNative empties the maps.
            var hidden=new Dictionary<GameObject,NativeVisual>(originals);
            var moved=new Dictionary<RectTransform,NativePosition>(nativePositions);
            RestoreNative();
            foreach(var entry in moved)
            {
                if(entry.Key==null)continue;
                Vector2 moveError=entry.Key.anchoredPosition-entry.Value.position;
                Vector3 scaleError=entry.Key.localScale-entry.Value.scale;
                if(moveError.sqrMagnitude>.001f||scaleError.sqrMagnitude>.001f)return false;
            }
            foreach(var entry in hidden)
                if(entry.Value.group!=null){
                    var saved=entry.Value;
                    // Unity defers Destroy to the end of the frame, so groups added here are still
                    // present and their restored values are checked too.
                    if(saved.group.alpha!=saved.alpha||saved.group.interactable!=saved.interactable||saved.group.blocksRaycasts!=saved.blocksRaycasts)
                        return false;
                }
            // Returns false when nothing had been hidden, even though no check failed.
            return hidden.Count>0;
        }
        /// <summary>
        /// Fits the 1920x1080 reference inside the screen. For example, 2560x1440 gives 1.333 and
        /// 1280x1024 gives min(.667,.948)=.667. A zero dimension gives 0, which callers treat as
        /// "skip".
        /// </summary>
        public static float LayoutScale(int width,int height)
        {
            return Mathf.Min(width/1920f,height/1080f);
        }
        /// <summary>
        /// The virtual size keeps the short axis at its reference length. For example, 1280x1024 at
        /// scale .667 gives vw 1920, vh 1536 and bottomOffset 456.
        /// </summary>
        private void UpdateLayout(){layoutScale=LayoutScale(Screen.width,Screen.height);if(layoutScale<=0)return;vw=Screen.width/layoutScale;vh=Screen.height/layoutScale;bottomOffset=vh-1080f;}
        /// <summary>
        /// Returns screen-space bounds in layout units with y measured from the top, as IMGUI
        /// expects. Overlay canvases pass a null camera. For example, at scale .5 on a 960x540
        /// screen, pixel corners (100,400) to (140,440) become x 200, y (540-440)/.5=200, width 80
        /// and height 80.
        /// </summary>
        private Rect ScreenRect(RectTransform r){if(r==null)return new Rect();r.GetWorldCorners(corners);var canvas=r.GetComponentInParent<Canvas>();Camera camera=canvas==null||canvas.renderMode==RenderMode.ScreenSpaceOverlay?null:canvas.worldCamera;var min=new Vector2(float.MaxValue,float.MaxValue);var max=new Vector2(float.MinValue,float.MinValue);for(int i=0;i<4;i++){var p=RectTransformUtility.WorldToScreenPoint(camera,corners[i]);min=Vector2.Min(min,p);max=Vector2.Max(max,p);}return new Rect(min.x/layoutScale,(Screen.height-max.y)/layoutScale,(max.x-min.x)/layoutScale,(max.y-min.y)/layoutScale);}
        /// <summary>
        /// right is the distance from the right screen edge and bottom is the distance from the
        /// bottom, both in layout units.
        /// </summary>
        private void PlaceNative(Component component,float right,float bottom)
        {
            if(component==null)return;
            var rt=component.transform as RectTransform;
            if(rt==null||rt.parent==null)return;
            var parent=rt.parent as RectTransform;
            if(parent==null)return;
            if(!nativePositions.ContainsKey(rt))nativePositions.Add(rt,new NativePosition{position=rt.anchoredPosition,scale=rt.localScale});
            // Resetting to the native scale before measuring keeps the shrink from compounding
            // every frame.
            rt.localScale=nativePositions[rt].scale;
            Rect current=ScreenRect(rt);
            // Caps the larger side at 76 layout units. A 152-unit icon gets .5 and smaller icons
            // keep 1, while Max(1,...) guards an empty rect.
            float scaleLimit=Mathf.Min(1f,76f/Mathf.Max(1f,Mathf.Max(current.width,current.height)));
            rt.localScale*=scaleLimit;
            var canvas=rt.GetComponentInParent<Canvas>();
            Camera camera=canvas==null||canvas.renderMode==RenderMode.ScreenSpaceOverlay?null:canvas.worldCamera;
            Vector3 worldPoint;
            // Screen pixels have their origin at the bottom-left. At 1920x1080 the first equipment
            // icon goes to (1530,225). If the point cannot be mapped onto the parent plane, the
            // position is left unchanged.
            if(RectTransformUtility.ScreenPointToWorldPointInRectangle(parent,new Vector2(Screen.width-right*layoutScale,bottom*layoutScale),camera,out worldPoint))
                rt.position=worldPoint;
        }
        /// <summary>
        /// True only when something was moved and every moved element lies at least 16 units inside
        /// the virtual screen and clear of the weapon, boost and health panels.
        /// </summary>
        public bool NativeEquipmentClear{get{
            foreach(var entry in nativePositions)
                if(entry.Key!=null){
                    Rect r=ScreenRect(entry.Key);
                    if(r.xMin<16||r.yMin<16||r.xMax>vw-16||r.yMax>vh-16
                        ||r.Overlaps(WeaponBounds)||r.Overlaps(BoostBounds)||r.Overlaps(HealthBounds))
                        return false;
                }
            return nativePositions.Count>0;
        }}
        private void LateUpdate(){
            HUD current;
            if(!OwnHUD(out current)){RestoreNative();return;}
            // On a HUD change, the previous HUD's elements are restored before the new one is
            // adopted. The objective panel search includes inactive children.
            if(!ReferenceEquals(hud,current)){RestoreNative();hud=current;var panel=hud.GetComponentInChildren<ObjectivePanelController>(true);objective=panel==null?null:panel.transform as RectTransform;}
            UpdateLayout();visible=true;
            // Hiding runs every frame so that native code cannot bring these widgets back, and
            // Hide records each one only once.
            Hide(hud.healthBar);Hide(hud.levelText);Hide(hud.expBar);
            if(hud.skillIcons!=null)foreach(var icon in hud.skillIcons)Hide(icon);
            Hide(hud.sprintIcon);
            // Icons are spaced 90 units apart, so index 0 sits 390 from the right edge and index 1
            // sits 480, both 225 above the bottom. Their activation key objects are hidden.
            if(hud.equipmentIcons!=null)for(int i=0;i<hud.equipmentIcons.Length;i++){PlaceNative(hud.equipmentIcons[i],390+i*90,225);if(hud.equipmentIcons[i]!=null)Hide(hud.equipmentIcons[i].activationKeyDisplayObject);}
            PlaceNative(hud.keyItemIcon,570,225);
            // The help toggle is ignored while automated QA is driving the pilot.
            if(!pilot.QAControlling && Input.GetKeyDown(KeyCode.F1))showHelp=!showHelp;
        }
        /// <summary>
        /// A missing key yields null, and every drawing helper then skips.
        /// </summary>
        private Texture2D Texture(string key){Texture2D t;textures.TryGetValue(key,out t);return t;}
        private void Fill(Rect r,Color c){var old=GUI.color;GUI.color=c;GUI.DrawTexture(r,Texture2D.whiteTexture);GUI.color=old;}
        /// <summary>
        /// Draws a 90% black copy offset by (1,2) as a shadow before the colored text. The shared
        /// label style is changed on every call.
        /// </summary>
        private void Text(Rect r,string text,int size,Color color,TextAnchor align=TextAnchor.MiddleLeft,bool bold=false){label.fontSize=size;label.alignment=align;label.fontStyle=bold?FontStyle.Bold:FontStyle.Normal;label.normal.textColor=new Color(0,0,0,.9f);GUI.Label(new Rect(r.x+1,r.y+2,r.width,r.height),text,label);label.normal.textColor=color;GUI.Label(r,text,label);}
        private void Art(string key,Rect r){Art(key,r,Color.white);}
        /// <summary>
        /// Returns false when the texture is missing, so Bar can fall back to a flat fill.
        /// </summary>
        private bool Art(string key,Rect r,Color tint){var t=Texture(key);if(t==null)return false;var old=GUI.color;GUI.color=tint;GUI.DrawTexture(r,t,ScaleMode.StretchToFill,true);GUI.color=old;return true;}
        /// <summary>
        /// The fill is clipped by a GUI group rather than squeezed, so its art is cut at the
        /// fraction. For example, width 384 with insetX 8 gives 368 inner units, and fraction .5
        /// shows the left 184.
        /// </summary>
        private void Bar(string baseKey,string fillKey,Rect r,float fraction,float insetX,float insetY,Color tint){
            Art(baseKey,r);
            float w=Mathf.Max(0,r.width-insetX*2),h=Mathf.Max(0,r.height-insetY*2);
            fraction=Mathf.Clamp01(fraction);
            if(w<=0||h<=0||fraction<=0)return;
            GUI.BeginGroup(new Rect(r.x+insetX,r.y+insetY,w*fraction,h));
            if(!Art(fillKey,new Rect(0,0,w,h),tint))Fill(new Rect(0,0,w,h),tint);
            GUI.EndGroup();
        }
        /// <summary>
        /// Draws right-aligned numbers from per-digit textures named group/prefix+digit.png, with
        /// negative values shown as 0. The zero glyph's aspect sets the span. If that glyph is half
        /// as wide as tall with size 116 and advance 65, four digits span 58+195=253 and fit 254,
        /// while five span 318 and are scaled by .799.
        /// </summary>
        private void Digits(int value,float right,float y,float size,float advance,string group,string prefix="NumWhite",float maxWidth=10000){
            int safe=Mathf.Max(0,value);string digits=safe.ToString();
            var sample=Texture(group+"/"+prefix+"0.png");
            float sampleWidth=sample==null?size:size*sample.width/sample.height;
            float total=sampleWidth+advance*(digits.Length-1);
            float extra=Mathf.Min(1f,maxWidth/total);
            size*=extra;advance*=extra;sampleWidth*=extra;
            float x=right-sampleWidth-advance*(digits.Length-1);
            // A missing glyph leaves a gap but still advances.
            foreach(char c in digits){var tx=Texture(group+"/"+prefix+c+".png");if(tx!=null)Art(group+"/"+prefix+c+".png",new Rect(x,y,size*tx.width/tx.height,size));x+=advance;}
        }
        private void Sprite(string key,float x,float y,float scale){Sprite(key,x,y,scale,Color.white);}
        /// <summary>
        /// Draws at the texture's pixel size times scale.
        /// </summary>
        private void Sprite(string key,float x,float y,float scale,Color tint){var t=Texture(key);if(t!=null)Art(key,new Rect(x,y,t.width*scale,t.height*scale),tint);}
        /// <summary>
        /// The health, weapon and boost bounds add bottomOffset because those panels are drawn
        /// under a matrix shifted down by it.
        /// </summary>
        public Rect HealthBounds{get{return new Rect(24,822+bottomOffset,535,238);}}
        public Rect WeaponBounds{get{return new Rect(vw-344,650+bottomOffset,320,344);}}
        public Rect BoostBounds{get{return new Rect((vw-504)/2,1022+bottomOffset,504,33);}}
        public Rect RadarBounds{get{return new Rect(vw-230,RadarTop,210,210);}}
        /// <summary>
        /// Defaults to 326. When the objective panel is active and narrower than half the screen,
        /// the radar moves 24 below it. The result is capped so the 210 radar plus gaps of 64 and
        /// 24 stays above the weapons. For example, weapons at 650 give a cap of 352, so an
        /// objective ending at 400 still yields 352.
        /// </summary>
        private float RadarTop{get{
            float preferred=326f;
            if(objective!=null && objective.gameObject.activeInHierarchy){
                Rect timer=ScreenRect(objective);
                if(timer.width<vw*.5f)preferred=Mathf.Max(preferred,timer.yMax+24);
            }
            return Mathf.Min(preferred,WeaponBounds.yMin-64-210-24);
        }}
        /// <summary>
        /// Panels must not overlap sideways, the weapons must sit above the boost bar, health must
        /// end 16 above the bottom, and the equipment must be clear.
        /// </summary>
        public bool LayoutFits{get{return HealthBounds.xMin>=0&&WeaponBounds.xMin>HealthBounds.xMax&&BoostBounds.xMin>HealthBounds.xMax
            &&BoostBounds.xMax<WeaponBounds.xMin&&RadarBounds.xMin>=0&&WeaponBounds.yMax<BoostBounds.yMin
            &&HealthBounds.yMax<=vh-16&&NativeEquipmentClear;}}
        /// <summary>
        /// Flattens both vectors and measures sideways and forward distance, negating forward so
        /// that targets ahead plot upward in GUI space. For example, forward (0,0,1) and relative
        /// (30,5,60) give (.25,-.5) after dividing by 120, and radius 80 gives (20,-40). The result
        /// is clamped to the rim, and a vertical forward falls back to world forward.
        /// </summary>
        public static Vector2 RadarOffset(Vector3 relative,Vector3 forward,float radius)
        {
            relative.y=0;forward.y=0;
            if(forward.sqrMagnitude<.001f)forward=Vector3.forward;forward.Normalize();
            var right=Vector3.Cross(Vector3.up,forward);float range=120f;
            var radar=new Vector2(Vector3.Dot(relative,right),-Vector3.Dot(relative,forward))/range;
            return Vector2.ClampMagnitude(radar,1)*radius;
        }
        /// <summary>
        /// Skips the panel without a health component. The bar divides by at least 1 and turns red
        /// at 25% health or less. Shield and barrier text appear only when positive.
        /// </summary>
        private void Health(DraratixPilot.BattleHUDState state){RoR2.CharacterBody body=pilot.Body;var health=body.healthComponent;if(health==null)return;Sprite("frame/Base_LeftDown.png",24,822,.64f);Text(new Rect(50,831,480,25),"ガンダムヘビーアームズ改(EW版)",19,Color.white,TextAnchor.MiddleLeft,true);Digits(Mathf.CeilToInt(health.health),292,857,116,65,"frame","NumWhite",254);Text(new Rect(290,930,210,27),"/ "+Mathf.CeilToInt(health.fullHealth)+"    LV "+Mathf.FloorToInt(body.level),18,Muted);Bar("frame/TeamGaugeBase.png","frame/TeamBar.png",new Rect(46,977,384,16),health.health/Mathf.Max(1,health.fullHealth),8,2,health.health<=health.fullHealth*.25f?Red:Color.white);string shield="";if(health.shield>0)shield+="护盾 "+Mathf.CeilToInt(health.shield);if(health.barrier>0)shield+="  屏障 "+Mathf.CeilToInt(health.barrier);Text(new Rect(298,878,225,23),shield,16,Cyan);}
        private void Boost(DraratixPilot.BattleHUDState s){
            float x=(vw-504)/2f,y=1024f;
            // Tier 2 shows red, tier 1 yellow and any other tier blue. The state and color are
            // published for outside checks.
            DisplayedBoostState=pilot.BoostPenaltyTier;
            var color=DisplayedBoostState==2?Red:DisplayedBoostState==1?new Color(1,.9f,.1f):new Color(.08f,.55f,1);
            DisplayedBoostColor=color;
            Sprite("battle/BoostBase.png",x,y,1.5f);
            // For example, boost 25 gives 120 of the 480 units. The clip group cuts the full-width
            // mask instead of squeezing it.
            float fill=480*Mathf.Clamp01(s.boost/100);
            if(fill>0){
                GUI.BeginGroup(new Rect(x+12,y+3,fill,18));
                var old=GUI.color;GUI.color=color;
                if(boostMask!=null)GUI.DrawTexture(new Rect(0,0,480,18),boostMask);
                GUI.color=old;
                GUI.EndGroup();
            }
            if(s.boost<=0)Sprite("battle/BoostOverHeatText.png",x+156,y+6,1.5f);
        }
        private void Awakening(DraratixPilot.BattleHUDState s){
            float x=36,y=994;
            // While awakened this shows the remaining awake fraction, and otherwise the charge
            // divided by 100.
            float displayedValue=s.awakened?s.awakeFraction:s.awakening/100f;
            Sprite("battle/ExBurst_Icon_Null.png",x,y,.8f);OriginalBurstPlateDrawn=Texture("battle/ExBurst_Icon_Null.png")!=null;
            // While awakened the suffix is _200 for a full burst and _100 otherwise. Before
            // awakening it is _200 at 100 or more, _100 at 50 or more, and nothing below, so a
            // charge of 75 gives "_100".
            string rank=s.awakened?(s.fullBurst?"_200":"_100"):(s.awakening>=100?"_200":s.awakening>=50?"_100":"");
            Sprite("awakening/ExBurst_"+s.awakeType+rank+".png",x,y+9.6f,.8f);
            Bar("awakening/ExGauge_Base.png","awakening/ExGauge_"+s.awakeType+".png",new Rect(x+58.4f,y+45.6f,140.8f,12.8f),displayedValue,6.4f,1.6f,Color.white);
            Digits(Mathf.RoundToInt(displayedValue*100),x+186.5f,y+5.5f,35.7f,18.46f,"awakening","ExBurst_Num_");
            // Alpha pulses between .3 and .8.
            if(s.awakened||s.awakening>=50){var pulse=.55f+.25f*Mathf.Sin(Time.unscaledTime*5);Sprite("awakening/ExGauge_Glow_Base.png",x+48.6f,y+32.6f,.8f,new Color(1,1,1,pulse));}
            Text(new Rect(x+224,y+21,255,24),s.awakened?(s.awakeningAttackAvailable?"Q  觉醒技":"觉醒技 已使用"):(s.awakening>=50?"Q  EX BURST":""),16,Color.white);
        }
        /// <summary>
        /// A capacity of zero or less shows an empty bar, and the bar is amber while reloading.
        /// Each row with zero ammo adds to EmptyWarnings and flashes its frame between alpha .3 and
        /// 1.
        /// </summary>
        private void Weapon(float x,float y,string key,string command,string name,int ammo,int capacity,bool reloading){
            Sprite("battle/Command_AC_Button_"+command+".png",x-4,y+1,.65f);Text(new Rect(x+63,y+1,138,22),name,16,Color.white);Text(new Rect(x+9,y+34,43,20),key,15,Muted,TextAnchor.MiddleCenter,true);
            Digits(ammo,x+312,y+4,52,28,"battle","NumWhite",100);
            Bar("battle/WeaponGaugeBase.png","battle/BulletBar.png",new Rect(x+66,y+54,156,10.4f),capacity<=0?0:(float)ammo/capacity,6.5f,2.6f,reloading?Amber:Color.white);
            if(ammo==0){EmptyWarnings++;Sprite("battle/BulletBarWaku.png",x+58,y+43,1.3f,new Color(1,1,1,.65f+.35f*Mathf.Sin(Time.unscaledTime*8)));}
            if(reloading)Text(new Rect(x+68,y+30,125,17),"RELOAD",12,Amber);
        }
        /// <summary>
        /// Reset by Weapons, so after a repaint it holds the number of rows with zero ammo.
        /// </summary>
        public int EmptyWarnings;
        /// <summary>
        /// Unknown or null directions map to "N".
        /// </summary>
        private static string DirectionText(string d){return d=="front"?"前":d=="back"?"后":d=="left"?"左":d=="right"?"右":"N";}
        private static string Lever(string d){return d=="front"?"U":d=="back"?"D":d=="left"?"L":d=="right"?"R":"N";}
        /// <summary>
        /// Five rows 70 units apart starting at 650. Every capacity except the missile capacity is
        /// fixed.
        /// </summary>
        private void Weapons(DraratixPilot.BattleHUDState s)
        {
            float x=vw-344,y=650;
            EmptyWarnings=0;
            Weapon(x,y,"J","A","双加特林",s.main,150,s.mainReloading);
            Weapon(x,y+70,"U","B","微型导弹",s.missile,pilot.MissileCapacity,s.missileReloading);
            Weapon(x,y+140,"K","AB","一齐射击",s.sub,2,false);
            Weapon(x,y+210,"O","AC","旋转射击",s.spin,2,false);
            Weapon(x,y+280,"后K","AB","死神高达(EW)",s.assist,1,s.assistReloading);
            Sprite("battle/Command_AC_Lever_D.png",x-21,y+278,.42f);
            // Per-repaint flags, reset before the charge row decides them.
            DirectionArtDrawn=s.charging;OriginalChargeGlowDrawn=false;
            if(s.charging)
            {
                // The charge row sits 64 units above the weapon panel.
                float cy=y-64;
                Sprite("battle/Command_AC_Lever_"+Lever(s.direction)+".png",x+4,cy-8,.65f);Sprite("battle/ChargeText.png",x+66,cy,1.3f);
                Bar("battle/ChargeGaugeBase.png","battle/ChargeBar.png",new Rect(x+62,cy+19,213.2f,20.8f),s.charge,10.4f,5.2f,Color.white);
                if(s.charge>=1){OriginalChargeGlowDrawn=true;Sprite("battle/ChargeBarH.png",x+55.5f,cy+13.8f,1.3f,new Color(1,1,1,.8f+.2f*Mathf.Sin(Time.unscaledTime*10)));}
            }
        }
        /// <summary>
        /// Shows living bodies within 120 units that belong to an enemy team or to the player's own
        /// team; other teams are skipped. The locked target flashes yellow. The loop stops after
        /// 128 contacts, and the player marker is drawn last at the center.
        /// </summary>
        private void Radar(){float x=RadarBounds.x,y=RadarBounds.y,diameter=210;Vector2 c=new Vector2(x+diameter/2,y+diameter/2);Sprite("battle/Radar.png",x,y,.875f);Sprite("battle/PlayerInfo.png",x,y,.875f);RadarDrawn=Texture("battle/Radar.png")!=null;RadarContacts=0;
        var body=pilot.Body;var forward=body.characterDirection!=null?body.characterDirection.forward:body.transform.forward;foreach(var other in CharacterBody.readOnlyInstancesList){if(other==null||other==body||other.healthComponent==null||!other.healthComponent.alive||other.teamComponent==null||body.teamComponent==null)continue;Vector3 rel=other.corePosition-body.corePosition;if(rel.sqrMagnitude>120*120)continue;bool hostile=TeamMask.GetEnemyTeams(body.teamComponent.teamIndex).HasTeam(other.teamComponent.teamIndex);if(!hostile&&other.teamComponent.teamIndex!=body.teamComponent.teamIndex)continue;var pos=c+RadarOffset(rel,forward,80);string marker=hostile?"Enemy":"Friend";var color=hostile?new Color(1,.22f,.15f):Cyan;if(pilot.TargetLock!=null&&pilot.TargetLock.Enabled&&other==pilot.TargetLock.Target){float flash=.65f+.35f*Mathf.Sin(Time.unscaledTime*9);color=new Color(1,1,.15f,flash);}var tx=Texture("battle/"+marker+".png");if(tx!=null)Art("battle/"+marker+".png",new Rect(pos.x-7,pos.y-8,14,16.8f),color);RadarContacts++;if(RadarContacts>=128)break;}Sprite("battle/Player.png",c.x-9.8f,c.y-10.5f,.7f);}
        /// <summary>
        /// Mirroring flips the texture coordinates horizontally, so a single half texture forms
        /// both sides of the reticle.
        /// </summary>
        private void Half(string key,Rect r,Color tint,bool mirror){var tx=Texture(key);if(tx==null)return;var old=GUI.color;GUI.color=tint;GUI.DrawTextureWithTexCoords(r,tx,mirror?new Rect(1,0,-1,1):new Rect(0,0,1,1),true);GUI.color=old;}
        public bool TargetEdgeVisible;
        public int RenderFrames,RenderWidth,RenderHeight;
        public int RadarContacts;
        public bool OriginalBurstPlateDrawn,OriginalChargeGlowDrawn,DirectionArtDrawn,RadarDrawn;public bool Active{get{return visible;}}
        public int LoadedTextures{get{return textures.Count;}}
        public int HiddenNativeElements{get{return originals.Count;}}
        /// <summary>
        /// True only when at least one object was recorded and every live record has a group at
        /// alpha 0.
        /// </summary>
        public bool NativeElementsHidden{get{foreach(var entry in originals)if(entry.Key!=null&&(entry.Value.group==null||entry.Value.group.alpha!=0))return false;return originals.Count>0;}}
        public int RepositionedNativeElements{get{return nativePositions.Count;}}
        /// <summary>
        /// With the lock disabled, only a hint is drawn. The aim point is the main hurtbox when
        /// there is one and otherwise the core position.
        /// </summary>
        private void Lock(){TargetEdgeVisible=false;var targetLock=pilot.TargetLock;var user=LocalUserManager.GetFirstLocalUser();if(targetLock==null||user==null||user.cameraRigController==null)return;if(!targetLock.Enabled){Text(new Rect((vw-420)/2,986+bottomOffset,420,25),"前向视角   Alt 恢复锁定",16,Muted,TextAnchor.MiddleCenter);return;}if(targetLock.Target==null||user.cameraRigController.sceneCam==null)return;Vector3 p=user.cameraRigController.sceneCam.WorldToScreenPoint(targetLock.Target.mainHurtBox!=null?targetLock.Target.mainHurtBox.transform.position:targetLock.Target.corePosition);
            Vector2 edge; Vector2 edgeDirection;
            // When the indicator applies, edge is scaled by vw and (1-y)*vh into layout units. The
            // arrow follows the dominant axis, so direction (.3,-.8) gives "↓". Clamping keeps the
            // label clear of the left edge, the weapon column, the top and the health panel.
            if(DraratixTargetLock.EdgeIndicator(user.cameraRigController.sceneCam,targetLock.Target.mainHurtBox!=null?targetLock.Target.mainHurtBox.transform.position:targetLock.Target.corePosition,out edge,out edgeDirection)){
                TargetEdgeVisible=true;
                string arrow=Mathf.Abs(edgeDirection.y)>=Mathf.Abs(edgeDirection.x)?(edgeDirection.y>0?"↑":"↓"):(edgeDirection.x>0?"→":"←");
                float ex=Mathf.Clamp(edge.x*vw,130,vw-370),ey=Mathf.Clamp((1-edge.y)*vh,190,HealthBounds.yMin-65);
                Text(new Rect(ex-100,ey-22,200,32),arrow+" 锁定目标",22,Amber,TextAnchor.MiddleCenter);
                Text(new Rect(ex-100,ey+10,200,24),Mathf.RoundToInt(Vector3.Distance(pilot.Body.corePosition,targetLock.Target.corePosition))+"m",16,Color.white,TextAnchor.MiddleCenter);
                return;
            }
            // Converts pixels to layout units with y flipped. For example, scale 2 with p
            // (1920,1080) on a 2160-high screen gives (960,540).
            float scale=layoutScale;float ux=p.x/scale,uy=(Screen.height-p.y)/scale;Color lockColor=new Color(1,.24f,.18f,.95f);Sprite("lock/main_ring2.png",ux-24,uy-24,1,lockColor);Half("lock/sub_red.png",new Rect(ux,uy-58,58,116),lockColor,false);Half("lock/sub_red.png",new Rect(ux-58,uy-58,58,116),lockColor,true);Sprite("lock/lockon.png",ux+33,uy+25,.8f);Text(new Rect(ux-135,uy+79,270,22),RoR2.Language.GetString(targetLock.Target.baseNameToken)+"  "+Mathf.RoundToInt(Vector3.Distance(pilot.Body.corePosition,targetLock.Target.corePosition))+"m",15,Color.white,TextAnchor.MiddleCenter);}

        public int CtrlEquipmentPrompts;
        /// <summary>
        /// Puts a "Ctrl" label under each active equipment icon at its moved screen position and
        /// counts the labels drawn.
        /// </summary>
        private void EquipmentKeys(){CtrlEquipmentPrompts=0;if(hud==null||hud.equipmentIcons==null)return;
            foreach(var icon in hud.equipmentIcons){if(icon==null||!icon.gameObject.activeInHierarchy)continue;Rect r=ScreenRect(icon.transform as RectTransform);Text(new Rect(r.xMin-20,r.yMax+6,r.width+40,24),"Ctrl",16,Color.white,TextAnchor.MiddleCenter,true);CtrlEquipmentPrompts++;}}
        /// <summary>
        /// Draws only on repaint events. The matrix, color and depth are saved and restored in
        /// finally, so other IMGUI code is unaffected even if drawing throws. Depth -20 places this
        /// GUI above scripts with higher depth.
        /// </summary>
        private void OnGUI(){HUD hud;if(!visible||!OwnHUD(out hud)||Event.current.type!=EventType.Repaint)return;var oldMatrix=GUI.matrix;var oldColor=GUI.color;int oldDepth=GUI.depth;try{GUI.depth=-20;UpdateLayout();float s=layoutScale;if(s<=0)return;GUI.matrix=Matrix4x4.TRS(Vector3.zero,Quaternion.identity,new Vector3(s,s,1));GUI.color=Color.white;
            // The style is built lazily because GUI.skin can only be read inside OnGUI.
            vw=Screen.width/s;if(label==null)label=new GUIStyle(GUI.skin.label){font=font,clipping=TextClipping.Clip,wordWrap=false};
            // Bottom panels are drawn with a downward shift of bottomOffset*s pixels, so their
            // 1080-based y values stay at the bottom. For example, 1920x1200 shifts them by 120.
            RenderFrames++;RenderWidth=Screen.width;RenderHeight=Screen.height;var state=pilot.ReadBattleHUD();GUI.matrix=Matrix4x4.TRS(new Vector3(0,bottomOffset*s,0),Quaternion.identity,new Vector3(s,s,1));
            // The radar, lock and key labels use bounds that already include bottomOffset, so they
            // go back to the unshifted matrix.
            Health(state);Boost(state);Awakening(state);Weapons(state);GUI.matrix=Matrix4x4.TRS(Vector3.zero,Quaternion.identity,new Vector3(s,s,1));Radar();Lock();EquipmentKeys();
            if(showHelp)Text(new Rect(32,14,650,27),"[F1] 收起操作提示   [~] 查看装备",17,Muted);
            if(showHelp){Fill(new Rect((vw-820)/2,210,820,122),Ink);Text(new Rect((vw-780)/2,217,780,108),"WASD 移动 / 方向派生   J 主射   U 导弹 / 蓄力\nL 跳跃推进 / 双击 BD   双击方向 闪避   Tab 切锁   Alt 解除/恢复锁定\nK 副射   O 特射   I 特格   Q 觉醒 / 觉醒技",22,Color.white,TextAnchor.MiddleLeft);}
            if(pilot.QAControlling){Fill(new Rect((vw-600)/2,190,600,44),Ink);Text(new Rect((vw-580)/2,190,580,44),"正在自动验证，完成后恢复手动操作",22,Amber,TextAnchor.MiddleCenter);}
            }finally{GUI.matrix=oldMatrix;GUI.color=oldColor;GUI.depth=oldDepth;}}
        /// <summary>
        /// Disabling puts the native HUD back.
        /// </summary>
        private void OnDisable(){RestoreNative();}
        /// <summary>
        /// Frees the loaded textures, the boost mask and the font that this component created.
        /// </summary>
        private void OnDestroy(){RestoreNative();foreach(var t in textures.Values)if(t!=null)Destroy(t);textures.Clear();if(boostMask!=null)Destroy(boostMask);if(font!=null)Destroy(font);}
    }
}
