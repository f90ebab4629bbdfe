/*
 * Builds the custom look and config for a runic anvil and the engineer's weapon parts, using
 * Jotunn and Unity. A palette of ten materials is created once, on first need. A multi-part
 * geometry model becomes one Unity mesh, with one submesh for each part that has triangles. Helper
 * methods attach extra child objects (wing membranes, a vial, crystal spikes, barrels) to a given
 * parent. Admin-only config entries hold the station switches and recipe strings, which become
 * requirement configs capped at five. The anvil piece is built once, when Jotunn reports that
 * vanilla prefabs are ready. ToUnity and MatsFor both skip parts with no triangles, so submesh k
 * lines up with material k.
 */
using System;namespace MagiaRuniczna{using System.Collections.Generic;using BepInEx.Configuration;using BepInEx.Logging;using HarmonyLib;using Jotunn.Configs;using Jotunn.Entities;using Jotunn.Managers;using UnityEngine;
internal static partial class MagiaEngineer946
{
/// <summary>
/// Tries three built-in shaders in a fixed order and returns the first one found, or null if none
/// exist.
/// </summary>
private static Shader LitShader()
{
    var s=Shader.Find("Legacy Shaders/VertexLit");if(s==null)s=Shader.Find("Standard");
    if(s==null)s=Shader.Find("Sprites/Default");return s;
}
    private static Material Mk(string name, Color c, Color em)
{
    var sh=LitShader();
    // When no lit shader was found, falls back to the error shader or the sprite shader, so a
    // material is still made.
    var m=sh!=null?new Material(sh):new Material(Shader.Find("Hidden/InternalErrorShader")??Shader.Find("Sprites/Default"));
    m.name=name;m.SetColor("_Color",c);
    // The legacy VertexLit shader reads its glow from _Emission, so that property is set whenever
    // it exists, even to black.
    if(m.HasProperty("_Emission"))m.SetColor("_Emission",em);
    // The 0.01 threshold leaves the emission keyword off for black glow. Grafit's glow peaks at
    // 0.016, so it still turns the keyword on.
    if(em.maxColorComponent>0.01f){m.EnableKeyword("_EMISSION");if(m.HasProperty("_EmissionColor"))m.SetColor("_EmissionColor",em);}
    return m;
}
    /// <summary>
    /// Lazy, one-time palette. The index of each slot matters: MatsFor pairs model part i with slot
    /// i, RuneMat returns slot 8, EnergyMat returns slot 7, and AddIronBarrel copies slot 1.
    /// </summary>
    private static void EnsureMats()
{
    if(s_mats!=null)return;
    s_mats=new Material[10];
    s_mats[0]=Mk("MR946_Grafit",new Color(0.13f,0.14f,0.15f),new Color(0.010f,0.012f,0.016f));
    s_mats[1]=Mk("MR946_Zelazo",new Color(0.22f,0.20f,0.18f),Color.black);
    s_mats[2]=Mk("MR946_Skora",new Color(0.28f,0.16f,0.10f),Color.black);
    s_mats[3]=Mk("MR946_Drewno",new Color(0.32f,0.20f,0.11f),Color.black);
    s_mats[4]=Mk("MR946_Miedz",new Color(0.62f,0.32f,0.16f),new Color(0.12f,0.04f,0.01f));
    s_mats[5]=Mk("MR946_Krysztal",new Color(0.55f,0.78f,0.95f,0.85f),new Color(0.20f,0.40f,0.55f));
    s_mats[6]=Mk("MR946_Igly",new Color(0.55f,0.52f,0.45f),new Color(0.080f,0.06f,0.03f));
    s_mats[7]=Mk("MR946_Energia",new Color(0.55f,0.82f,1.00f),new Color(0.25f,0.55f,0.95f));
    s_mats[8]=Mk("MR946_Runa",new Color(1.00f,0.62f,0.28f),new Color(0.85f,0.38f,0.08f));
    s_mats[9]=Mk("MR946_Szron",new Color(0.75f,0.90f,1.00f,0.70f),new Color(0.25f,0.45f,0.65f));
}
internal static Mesh ToUnity(MagiaEngineer946Geom.Model model,string name)
{
    // Only parts with triangles take part, so MatsFor must filter the same way for materials and
    // submeshes to stay paired.
    var parts=new List<MagiaEngineer946Geom.Part>();
    for(int i=0;i<model.Parts.Length;i++)if(model.Parts[i].Tris>0)parts.Add(model.Parts[i]);
    // A model with no triangles still yields a named, empty mesh rather than null.
    if(parts.Count==0)return new Mesh{name=name};
    var v=new List<Vector3>();var n=new List<Vector3>();var u=new List<Vector2>();var subs=new List<List<int>>();
    for(int pi=0;pi<parts.Count;pi++)
    {
        // Part indices are local to each part, so they are shifted by the number of vertices added
        // so far. If part 0 has 8 vertices, index 0 of the next part becomes 8.
        int baseV=v.Count;var p=parts[pi];
        for(int i=0;i<p.V.Count;i++){var a=p.V[i];v.Add(new Vector3(a.X,a.Y,a.Z));n.Add(new Vector3(a.Nx,a.Ny,a.Nz));u.Add(new Vector2(a.U,a.V));}
        var idx=new List<int>(p.T.Count);for(int i=0;i<p.T.Count;i++)idx.Add(p.T[i]+baseV);subs.Add(idx);
    }
    var mesh=new Mesh{name=name,subMeshCount=subs.Count};
    mesh.SetVertices(v);mesh.SetNormals(n);mesh.SetUVs(0,u);
    for(int pi=0;pi<subs.Count;pi++)mesh.SetTriangles(subs[pi],pi);
    // Normals are recomputed from the triangles after upload, so the mesh ends up with computed
    // normals rather than the model's. Tangents need those normals and the UVs.
    mesh.RecalculateNormals();mesh.RecalculateTangents();mesh.RecalculateBounds();return mesh;
}
private static Material[] MatsFor(MagiaEngineer946Geom.Model model)
{
    EnsureMats();
    var list=new List<Material>();
    // Uses the part's own index i, not its place in the filtered list. Part indices must therefore
    // stay below ten, the palette size.
    for(int i=0;i<model.Parts.Length;i++)if(model.Parts[i].Tris>0)list.Add(s_mats[i]);
    return list.ToArray();
}
/// <summary>
/// Hides the prefab's own renderers, inactive ones included. It spares particle renderers and any
/// object whose name begins with MR946, which is the prefix every visual added here carries.
/// </summary>
private static void HideVanilla(GameObject go)
{
    var rends=go.GetComponentsInChildren<Renderer>(true);
    for(int i=0;i<rends.Length;i++)
    {
        var r=rends[i];
        if(r==null||r is ParticleSystemRenderer)continue;
        if(r.transform.name!=null&&r.transform.name.StartsWith("MR946",StringComparison.Ordinal))continue;
        r.enabled=false;
    }
}
private static GameObject BuildVisual(Transform parent,MagiaEngineer946Geom.Model model,string name,
    bool glowLight,Color lightCol,float lightRange,float lightInt)
{
    // The MR946_ prefix keeps HideVanilla from hiding this object, and copying the parent's layer
    // keeps it drawn and lit like its parent.
    var go=new GameObject("MR946_"+name);go.transform.SetParent(parent,false);go.layer=parent.gameObject.layer;
    var mf=go.AddComponent<MeshFilter>();
    mf.sharedMesh=ToUnity(model,"MR946Mesh_"+name);
    var mr=(Renderer)go.AddComponent<MeshRenderer>();
    mr.sharedMaterials=MatsFor(model);
    mr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;
    mr.receiveShadows=true;
    // A point light is only added when it is asked for and its range is above 0.1. It casts no
    // shadows, to keep its cost low.
    if(glowLight&&lightRange>0.1f)
    {
        var lt=go.AddComponent<Light>();lt.type=LightType.Point;lt.color=lightCol;lt.range=lightRange;lt.intensity=lightInt;lt.shadows=LightShadows.None;
    }
    return go;
}
internal static void DressVisual(GameObject go,string prefab)
{
    if(go==null)return;
    // When Dress956 returns true, dressing is finished. When it returns false or throws, the
    // kitbash path runs instead, and each failure is logged rather than passed on.
    try{if(Dress956(go,prefab))return;}catch(Exception e){MagiaLog.Site("Engineer956.DressVisual "+prefab,e);}
    try{DressKitbash(go,prefab);}catch(Exception e){MagiaLog.Site("Engineer946.DressVisual "+prefab,e);}
}
internal static Mesh GlyphMesh(int kind)
{
    Mesh m;
    // The entry is checked against null as well, so a cached mesh that Unity has destroyed gets
    // rebuilt and stored again.
    if(s_glyphMesh.TryGetValue(kind,out m)&&m!=null)return m;
    m=ToUnity(MagiaEngineer946Geom.Glyph(kind),"MR946Glyph_"+kind);
    s_glyphMesh[kind]=m;
    return m;
}
internal static Material RuneMat(){EnsureMats();return s_mats[8];}
internal static Material EnergyMat(){EnsureMats();return s_mats[7];}
private static void BindStation(ConfigFile cfg)
{
    if(cfg==null)return;
    // One shared attribute object marks every entry below as admin-only, so these settings follow
    // the server.
    var srv=new ConfigurationManagerAttributes{IsAdminOnly=true};
    KowadloOnCfg=cfg.Bind("46 - Bronie inzyniera (synchronizowane z serwera)","KowadloRuniczneV1",true,new ConfigDescription("Runiczne kowadło w młotku (zakładka Runiczne budowle). Tu powstają bronie inżyniera.",null,srv));
    KowadloForgeCfg=cfg.Bind("46 - Bronie inzyniera (synchronizowane z serwera)","KowadloWymagaKuzniV1",true,new ConfigDescription("Czy kowadło wymaga zwykłej kuźni w pobliżu. Kowadło spaja moc run z już przetopionym metalem, nie zastępuje kuźni.",null,srv));
    // Values outside 4–40 m are clamped by the config range; the level below is kept within 1–7
    // the same way.
    KowadloForgeRangeCfg=cfg.Bind("46 - Bronie inzyniera (synchronizowane z serwera)","KowadloKuzniaZasiegV1",20f,new ConfigDescription("Zasięg wymaganej kuźni (m).",new AcceptableValueRange<float>(4f,40f),srv));
    KowadloLevelCfg=cfg.Bind("46 - Bronie inzyniera (synchronizowane z serwera)","KowadloPoziomV1",4,new ConfigDescription("Poziom kowadła (receptury 3–4 działają bez dodatków do kuźni).",new AcceptableValueRange<int>(1,7),srv));
    KowadloReqsCfg=cfg.Bind("46 - Bronie inzyniera (synchronizowane z serwera)","KowadloPrzepisV4",MagiaGwiezdny976Rules.KowadloDefault,new ConfigDescription("Przepis kowadła: Prefab:ilość,… (łatwa podmiana materiału później).",null,srv));
    ZadloReqsCfg=cfg.Bind("46 - Bronie inzyniera (synchronizowane z serwera)","ZadloPrzepisV5",MagiaGwiezdny976Rules.ZadloDefault,new ConfigDescription("Przepis Żądła: Prefab:ilość[:naPoziom],…",null,srv));
    SzronReqsCfg=cfg.Bind("46 - Bronie inzyniera (synchronizowane z serwera)","SzronnicaPrzepisV5",MagiaGwiezdny976Rules.SzronDefault,new ConfigDescription("Przepis Szronnicy: Prefab:ilość[:naPoziom],…",null,srv));
    TarczaReqsCfg=cfg.Bind("46 - Bronie inzyniera (synchronizowane z serwera)","TarczaPrzepisV5",MagiaGwiezdny976Rules.TarczaDefault,new ConfigDescription("Przepis Tarczy Thurisaz: Prefab:ilość[:naPoziom],…",null,srv));
    RojReqsCfg=cfg.Bind("46 - Bronie inzyniera (synchronizowane z serwera)","RojPrzepisV5",MagiaGwiezdny976Rules.RojDefault,new ConfigDescription("Przepis Roju: Prefab:ilość[:naPoziom],…",null,srv));
    GromReqsCfg=cfg.Bind("46 - Bronie inzyniera (synchronizowane z serwera)","GromnicaPrzepisV5",MagiaGwiezdny976Rules.GromDefault,new ConfigDescription("Przepis Gromnicy: Prefab:ilość[:naPoziom],…",null,srv));
    MlotReqsCfg=cfg.Bind("46 - Bronie inzyniera (synchronizowane z serwera)","MlotJotunowPrzepisV5",MagiaGwiezdny976Rules.MlotDefault,new ConfigDescription("Przepis Młota Jotunów: Prefab:ilość[:naPoziom],…",null,srv));
}
/// <summary>
/// Before BindStation runs, or when it received no config, these read as on, on, 20 m and level 4.
/// </summary>
internal static bool KowadloOn{get{return KowadloOnCfg==null||KowadloOnCfg.Value;}}
internal static bool NeedForge{get{return KowadloForgeCfg==null||KowadloForgeCfg.Value;}}
internal static float ForgeRange{get{return KowadloForgeRangeCfg==null?20f:KowadloForgeRangeCfg.Value;}}
internal static int KowadloLevel{get{return KowadloLevelCfg==null?4:KowadloLevelCfg.Value;}}
/// <summary>
/// A null entry, a null value or an empty string all fall back, so clearing a recipe in the config
/// restores the default.
/// </summary>
internal static string ReqsOf(ConfigEntry<string> cfg,string fallback)
{
    string v=cfg!=null?cfg.Value:null;
    if(!string.IsNullOrEmpty(v))return v;
    return fallback;
}
internal static RequirementConfig[] ToReq(string text,string fallback)
{
    // Each parsed entry maps one to one onto a Jotunn requirement, keeping amount, amount per
    // level and the recover flag.
    var ns=MagiaEngineer946Rules.ParseReqs(text,fallback);
    var res=new RequirementConfig[ns.Length];
    for(int i=0;i<ns.Length;i++)
        res[i]=new RequirementConfig(ns[i].Item,ns[i].Amount,ns[i].PerLevel,ns[i].Recover);
    return res;
}
    // SERCE 979: karta budowania mieści najwyżej 5 składników na stronę. Dłuższy przepis
    // (np. po poszerzeniu przez mod materiałów) obcięty do 5, nie ginie w milczeniu.
internal static RequirementConfig[]PieceReqs979(RequirementConfig[]r)
{
    // A null or short array is returned as it is. A seven-item recipe keeps its first five items
    // and logs the warning only once.
    if(r==null||r.Length<=5)return r;
    MagiaLog.Once("eng979.reqs","Runiczne kowadło: przepis ma "+r.Length+" składników, okno budowania mieści "+5+" – nadmiar pominięty",LogLevel.Warning);
    var trimmed=new RequirementConfig[5];
    System.Array.Copy(r,trimmed,trimmed.Length);
    return trimmed;
}
private static void RegisterStation()
{
    // Removing the handler before adding it keeps repeated calls from subscribing it twice.
    PrefabManager.OnVanillaPrefabsAvailable-=OnVanillaStation;
    PrefabManager.OnVanillaPrefabsAvailable+=OnVanillaStation;
}
private static void OnVanillaStation()
{
    // The handler unsubscribes itself, and s_station blocks a second build even if the event fires
    // again. Build errors are logged, not thrown.
    PrefabManager.OnVanillaPrefabsAvailable-=OnVanillaStation;
    if(s_station)return;
    s_station=true;
    try{BuildKowadloPiece();}catch(Exception ex){MagiaLog.Site("Engineer946.Kowadlo",ex);}
}
    /// <summary>
    /// Pair 0 is the lower, larger membrane; pair 1 sits higher and is smaller. A negative X scale
    /// mirrors the left membrane from the same mesh.
    /// </summary>
    static void AddSlimWing(Transform parent,bool left,int pair)
    {
        if(parent==null)return;
        var a=new GameObject(left?"MR946_BlonaL"+pair:"MR946_BlonaP"+pair){layer=parent.gameObject.layer};
        a.transform.SetParent(parent,false);
        float y=pair==0?0.88f:0.97f,z=pair==0?0.03f:-0.04f,x=(pair==0?0.085f:0.070f)*(left?-1:1);
        a.transform.localPosition=new Vector3(x,y,z);
        a.transform.localRotation=Quaternion.Euler(pair==0?8f:-6f,left?18f:-18f,left?8f:-8f);
        float s=pair==0?0.72f:0.58f;
        a.transform.localScale=new Vector3((left?-1f:1f)*s,0.45f,s*0.85f);
        var mf=a.AddComponent<MeshFilter>();mf.sharedMesh=WingMembraneMesh();
        var mr=(Renderer)a.AddComponent<MeshRenderer>();
        var sh=Shader.Find("Legacy Shaders/Transparent/Diffuse")??Shader.Find("Sprites/Default")??LitShader();
        // Every call makes its own transparent material; the second pair gets a slightly more
        // violet, fainter tint.
        var m=new Material(sh){name="MR946_BlonaSzara"};
        Color c=new Color(0.55f,0.58f,0.62f,0.42f);
        if(pair==1)c=new Color(0.58f,0.56f,0.64f,0.38f);
        if(m.HasProperty("_Color"))m.SetColor("_Color",c);
        // Mode 2 together with SrcAlpha/OneMinusSrcAlpha blending, no depth writes and queue 3000
        // gives the Standard shader's fade-style transparency. Without these steps the alpha in
        // the colour would have no effect.
        if(m.HasProperty("_Mode"))m.SetFloat("_Mode",2f);
        m.SetInt("_SrcBlend",(int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        m.SetInt("_ZWrite",0);
        m.DisableKeyword("_ALPHATEST_ON");
        m.EnableKeyword("_ALPHABLEND_ON");
        m.renderQueue=3000;
        mr.sharedMaterial=m;
        mr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
    }
    static void AddVenomVial(Transform parent)
    {
        if(parent==null)return;
        // A thin pipe above the vial, followed by a small capsule vial with a green glow boosted
        // 1.4 times.
        AddPipe(parent,"MR946_JadZylka",new Vector3(0,1.30f,0.018f),Quaternion.identity,new Vector3(0.010f,0.160f,0.010f),1);
        var fv=new GameObject("MR946_JadFiolka") { layer = parent.gameObject.layer };
        fv.transform.SetParent(parent,false);
        fv.transform.localPosition = new Vector3(0,1.22f,0.028f);
        fv.transform.localScale = new Vector3(0.028f,0.040f,0.028f);
        fv.AddComponent<MeshFilter>().sharedMesh = CapsuleAlongY(0.50f,0.60f,10);
        var fr = fv.AddComponent<MeshRenderer>();
        var m = new Material(Shader.Find("Standard") ?? LitShader()) { name = "MR946_JadMat" };
        Color hond=new Color(GoldFaceZ1,0.85f,0.22f,0.85f);if(m.HasProperty("_Color"))m.SetColor("_Color",hond);
        if(m.HasProperty("_EmissionColor")){ m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor",new Color(0.15f,0.7f,0.1f)*1.4f);}
        fr.sharedMaterial = m;
    }
    /// <summary>
    /// Fans five shrinking crystal spikes out from one pivot, and all five share one material. For
    /// i = 0, t = 0.1 gives a tilt of 23.5° and a width of 0.0270. For i = 4, t = 0.9 gives 51.5°
    /// and 0.0192.
    /// </summary>
    static void AddCrystalArm(Transform parent,string name,bool left)
    {
        if(parent==null)return;
        // sx mirrors the position and the tilt for the left arm.
        float sx=left?-1f:1f;
        var g=new GameObject(name);
        g.layer=parent.gameObject.layer;g.transform.SetParent(parent,false);
        g.transform.localPosition=new Vector3(sx*0.04f,0.96f,0f);
        var m=new Material(Shader.Find("Standard") ?? LitShader()) { name=name+"Mat" };
        Color cr=new Color(0.55f,0.78f,0.95f,0.72f);if(m.HasProperty("_Color"))m.SetColor("_Color",cr);
        if(m.HasProperty("_EmissionColor")){ m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor",new Color(0.2f,0.45f,0.7f)*0.6f); }
        int n=5;
        for(int i=0;i<n;i++)
        {
            float t=(i+0.5f)/n;
            float u = t * 0.85f;
            float yy = 0.42f;
            Vector3 p = new Vector3(sx * Mathf.Sin(u) * yy, Mathf.Cos(u * 0.65f) * 0.1f - 0.02f, -0.02f - t * 0.02f);
            var cv = new GameObject(name+"_"+i);
            cv.layer = parent.gameObject.layer;
            cv.transform.SetParent(g.transform,false);
            cv.transform.localPosition = p;
            cv.transform.localRotation = Quaternion.Euler(0f,0f,sx*(-20f-t*35f));
            float sc = 0.028f * (1f - 0.35f * t);
            cv.transform.localScale = new Vector3(sc, 0.11f, sc);
            cv.AddComponent<MeshFilter>().sharedMesh = CapsuleAlongY(0.5f,0.8f,10);
            var r = (Renderer)cv.AddComponent<MeshRenderer>();
            r.sharedMaterial=m;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;
        }
    }
    /// <summary>
    /// An open iron tube with two hoops at 18% and 78% of its length and a dark disc at the muzzle.
    /// The material is a copy of palette slot 1, darkened, so the shared palette stays unchanged.
    /// </summary>
    static void AddIronBarrel(Transform parent,string name,Vector3 pos,float len,float radius)
    {
        if(parent==null)return;
        var g=new GameObject(name);
        g.layer=parent.gameObject.layer;g.transform.SetParent(parent,false);g.transform.localPosition=pos;
        var mf=g.AddComponent<MeshFilter>();
        mf.sharedMesh=BarrelShellMesh(radius,len,12);
        var mr=g.AddComponent<MeshRenderer>();
        EnsureMats();
        var m=new Material(s_mats[1]){name=name+"Mat"};
        if(m.HasProperty("_Color"))m.SetColor("_Color",new Color(0.18f,0.18f,0.20f));
        mr.sharedMaterial=m;mr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;
        AddMetalHoop(g.transform,name+"CuA",new Vector3(0,len*0.18f,0),radius+0.004f,0.006f,Vector3.one);
        AddMetalHoop(g.transform,name+"CuB",new Vector3(0,len*0.78f,0),radius+0.004f,0.006f,Vector3.one);
        var hole=new GameObject(name+"Wylot") { layer = parent.gameObject.layer };
        hole.transform.SetParent(g.transform,false);
        hole.transform.localPosition = new Vector3(0,len,0);
        hole.transform.localScale = new Vector3(radius*1.6f,0.008f,radius*1.6f);
        hole.AddComponent<MeshFilter>().sharedMesh = CapsuleAlongY(0.5f,0.15f,10);
        var hr = (Renderer)hole.AddComponent<MeshRenderer>();
        var hm = new Material(Shader.Find("Standard") ?? LitShader()) { name = name + "Hole" };
        if(hm.HasProperty("_Color"))hm.SetColor("_Color",new Color(0.02f,0.02f,0.02f));
        if(hm.HasProperty("_Metallic"))hm.SetFloat("_Metallic",0.1f);
        if(hm.HasProperty("_Glossiness"))hm.SetFloat("_Glossiness",0.15f);
        hr.sharedMaterial=hm;
        // Skips the shell and the muzzle disc, so only the hoops get the copper texture. A failure
        // on one hoop is logged and does not stop the others.
        var rs = g.GetComponentsInChildren<MeshRenderer>(true);
        for(int i=0;i<rs.Length;i++)
        {
            if(rs[i]==null||rs[i]==mr||rs[i]==hr)continue;
            try{ApplyCopperTex(rs[i].gameObject);}catch(Exception ex){MagiaLog.Site("Engineer946.BarrelCu",ex);}
        }
    }
    /// <summary>
    /// For each segment it builds an outer quad facing outward and an inner quad at 62% of the
    /// radius facing inward, with reversed winding. There are no end caps and no shared vertices.
    /// With 12 segments that gives 96 vertices and 48 triangles.
    /// </summary>
    static Mesh BarrelShellMesh(float radius,float len,int seg)
    {
        var v=new List<Vector3>();var n=new List<Vector3>();var u=new List<Vector2>();var t=new List<int>();
        float innerR=radius*0.62f;
        for(int i=0;i<seg;i++)
        {
            float a0=i*Mathf.PI*2f/seg,a1=(i+1)*Mathf.PI*2f/seg;
            float ax=Mathf.Cos(a0),az=Mathf.Sin(a0),bx=Mathf.Cos(a1),bz=Mathf.Sin(a1);
            int b=v.Count;
            v.Add(new Vector3(ax*radius,0,az*radius));v.Add(new Vector3(bx*radius,0,bz*radius));
            v.Add(new Vector3(bx*radius,len,bz*radius));v.Add(new Vector3(ax*radius,len,az*radius));
            n.Add(new Vector3(ax,0,az));n.Add(new Vector3(bx,0,bz));n.Add(new Vector3(bx,0,bz));n.Add(new Vector3(ax,0,az));
            u.Add(new Vector2(0,0));u.Add(new Vector2(1,0));u.Add(new Vector2(1,1));u.Add(new Vector2(0,1));
            t.Add(b);t.Add(b+1);t.Add(b+2);t.Add(b);t.Add(b+2);t.Add(b+3);
            int c=v.Count;
            v.Add(new Vector3(ax*innerR,0,az*innerR));
            v.Add(new Vector3(ax*innerR,len,az*innerR));
            v.Add(new Vector3(bx*innerR,len,bz*innerR));
            v.Add(new Vector3(bx*innerR,0,bz*innerR));
            n.Add(new Vector3(-ax,0,-az));n.Add(new Vector3(-ax,0,-az));n.Add(new Vector3(-bx,0,-bz));n.Add(new Vector3(-bx,0,-bz));
            u.Add(new Vector2(0,0));u.Add(new Vector2(0,1));u.Add(new Vector2(1,1));u.Add(new Vector2(1,0));
            t.Add(c);t.Add(c+1);t.Add(c+2);t.Add(c);t.Add(c+2);t.Add(c+3);
        }
        var m=new Mesh{name="MR946_BebenLufa"};
        m.SetVertices(v);m.SetNormals(n);m.SetUVs(0,u);m.SetTriangles(t,0);
        return m;
    }
}}
