/*
 * Loads and validates a shell cross-section from behemoth_shell_profile.json and turns it into a
 * prism mesh held in static fields. Load must run before any size property or EnsureMesh, since
 * both read Data. EnsureMesh builds the mesh once, and Shutdown destroys it.
 */
using System;
using System.IO;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
    /// <summary>
    /// Shape of the JSON read by JsonUtility; section holds the six outline points of the
    /// cross-section in source units.
    /// </summary>
    [Serializable]
    internal sealed class BehemothShellProfileData {
        public string version,source,sourceSha256;
        public Vector3 faceCenter;
        public Vector3[] section;
        public float widthSource,heightSource,lengthSource;
        public int sourceCapTriangleCount;
    }
    internal static class BehemothShellProfile {
        internal static BehemothShellProfileData Data;
        internal static Mesh Mesh;
        internal static float Width=>Data.widthSource*BehemothConfig.EffectiveScale;
        internal static float Height=>Data.heightSource*BehemothConfig.EffectiveScale;
        internal static float Length=>Data.lengthSource*BehemothConfig.EffectiveScale;
        /// <summary>
        /// Takes the largest distance of any section point from the shell axis, ignoring z, and
        /// scales it like the other sizes: points (3,4) and (1,0) give 5 times the scale.
        /// </summary>
        internal static float Radius {
            get {float value=0;foreach(var v in Data.section)value=Mathf.Max(value,v.x*v.x+v.y*v.y);return Mathf.Sqrt(value)*BehemothConfig.EffectiveScale;}
        }
        internal static void Load(string root) {
            Data=JsonUtility.FromJson<BehemothShellProfileData>(File.ReadAllText(Path.Combine(root,"behemoth_shell_profile.json")));
            BehemothRules.RequirePlanVersion(Data?.version,"behemoth_shell_profile.json");
            // Exactly six points are required, because EnsureMesh fills a fixed layout of 14
            // vertices and 72 indices.
            if(Data==null||Data.section==null||Data.section.Length!=6||Data.widthSource<=0||Data.heightSource<=0||Data.lengthSource<=0)throw new InvalidDataException("Invalid Behemoth barrel-derived shell section.");
            foreach(var v in Data.section){if(!BehemothRules.Finite(v.x)||!BehemothRules.Finite(v.y)||!BehemothRules.Finite(v.z))throw new InvalidDataException("Non-finite Behemoth shell vertex.");}        }
        internal static void EnsureMesh() {
            if(Mesh)return;
            var v=new Vector3[14];var c=new Color[14];var uv=new Vector2[14];var t=new int[72];int ti=0;
            // Vertices 0–5 form the back ring and 6–11 the front ring, each half a length from the
            // origin in unscaled source units. The UVs divide x and y by width and height around
            // 0.5.
            for(int i=0;i<6;i++){var p=Data.section[i];v[i]=p+Vector3.back*(Data.lengthSource*.5f);v[i+6]=p+Vector3.forward*(Data.lengthSource*.5f);uv[i]=uv[i+6]=new Vector2(p.x/Data.widthSource+.5f,p.y/Data.heightSource+.5f);}
            v[12]=Vector3.back*(Data.lengthSource*.5f);v[13]=Vector3.forward*(Data.lengthSource*.5f);uv[12]=uv[13]=Vector2.one*.5f;for(int i=0;i<14;i++)c[i]=Color.white;
            // For each edge i→j this adds one back-cap and one front-cap triangle fanned from
            // centres 12 and 13, plus two side triangles, giving 6×12 = 72 indices.
            for(int i=0;i<6;i++){int j=(i+1)%6;t[ti++]=12;t[ti++]=j;t[ti++]=i; t[ti++]=13;t[ti++]=i+6;t[ti++]=j+6; t[ti++]=i;t[ti++]=j;t[ti++]=j+6; t[ti++]=i;t[ti++]=j+6;t[ti++]=i+6;}
            Mesh=new Mesh{name="Behemoth barrel-section shell",vertices=v,triangles=t,uv=uv,colors=c};Mesh.RecalculateNormals();Mesh.RecalculateBounds();
        }
        internal static void Shutdown() {if(Mesh)UnityEngine.Object.Destroy(Mesh);Mesh=null;}
    }
}
