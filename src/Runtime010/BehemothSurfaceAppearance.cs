/*
 * Keeps a solid underlay renderer in step with a separate aspect renderer, copying its enabled
 * state, forceRenderingOff flag and material property block. Syncing runs in LateUpdate, before
 * every scene camera renders and when the object is about to render, so the underlay follows
 * changes made during the frame. Static helpers build the underlay's opaque material copy and its
 * CharacterModel renderer entry.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace NormeRix.Behemoth.Runtime010 { [DisallowMultipleComponent, DefaultExecutionOrder(1200)] public sealed class BehemothSurfaceAppearance : MonoBehaviour {
    /// <summary>
    /// Set by serialization or by Bind; while it is missing, Synchronize keeps the solid surface
    /// disabled.
    /// </summary>
    [SerializeField] private Renderer aspectSurface;
    private Renderer solidSurface;
    private CharacterModel model;
    private MaterialPropertyBlock properties;
    private bool listening;
    internal void Bind(Renderer aspect, Renderer solid) { aspectSurface=aspect; solidSurface=solid; }
    private void Awake() { solidSurface=GetComponent<Renderer>(); }
    /// <summary>
    /// The listening flag keeps the pre-render handler from being added twice or removed when it
    /// was never added.
    /// </summary>
    private void OnEnable() { if(listening)return; SceneCamera.onSceneCameraPreRender += BeforeSceneCamera; listening=true; }
    private void OnDisable() { if(!listening)return; SceneCamera.onSceneCameraPreRender-=BeforeSceneCamera; listening=false; }
    private void BeforeSceneCamera(SceneCamera camera) { Synchronize(); }
    private void LateUpdate() { Synchronize(); }
    /// <summary>
    /// The underlay shows only when the aspect renderer is enabled and the model is Visible or
    /// Revealed; with no CharacterModel parent it simply follows the aspect renderer.
    /// </summary>
    internal void Synchronize() { if(!solidSurface)return; if(!aspectSurface){solidSurface.enabled=false;return;} if(!model)model=GetComponentInParent<CharacterModel>(); solidSurface.enabled=aspectSurface.enabled&&(!model||model.visibility==VisibilityLevel.Visible||model.visibility==VisibilityLevel.Revealed); solidSurface.forceRenderingOff=aspectSurface.forceRenderingOff; CopyProperties(); }
    private void OnWillRenderObject() { CopyProperties(); }
    private void CopyProperties() { if(!solidSurface||!aspectSurface) return; if(properties==null) properties=new MaterialPropertyBlock(); aspectSurface.GetPropertyBlock(properties); solidSurface.SetPropertyBlock(properties); }
    internal static bool NativeSurface(Renderer surface)=>!surface.GetComponent<BehemothSurfaceAppearance>();
    internal static CharacterModel.RendererInfo RendererInfo(Renderer surface)=>new CharacterModel.RendererInfo { renderer=surface,defaultMaterial=surface.sharedMaterial,defaultShadowCastingMode=ShadowCastingMode.Off,ignoreOverlays=false};
    /// <summary>
    /// Queue 1990 draws the copy just before Unity's default Geometry queue of 2000.
    /// </summary>
    internal static Material SolidMaterial(Material source) { Material result=new Material(source){name=source.name+" Solid Underlay"};Opaque(result,1990); return result; }
    /// <summary>
    /// Set skips any property the shader does not define; the alpha-test and alpha-blend keywords
    /// are disabled and DITHER is enabled.
    /// </summary>
    internal static void Opaque(Material material,int queue) { material.renderQueue=queue; material.SetOverrideTag("RenderType","Opaque"); Set(material,"_SrcBlend",1); Set(material,"_DstBlend",0); Set(material,"_ZWrite",1); Set(material,"_ZTest",4); Set(material,"_Cull",2); Set(material,"_Mode",0); Set(material,"_Surface",0); Set(material,"_AlphaClip",0); Set(material,"_Cutoff",0); foreach(string keyword in new[]{"_ALPHATEST_ON","_ALPHABLEND_ON","_ALPHAPREMULTIPLY_ON"}) material.DisableKeyword(keyword); material.EnableKeyword("DITHER"); }
    private static void Set(Material material,string name,float value) { if(material.HasProperty(name)) material.SetFloat(name,value); }
} }
