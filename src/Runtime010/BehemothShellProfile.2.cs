/*
 * Reads the shell cross-section from a JSON file in the given root, rejects malformed data, and
 * exposes its dimensions scaled by the effective config scale. EnsureMesh extrudes the six section
 * points along Z into a closed prism, built once and cached. Load must run before any property or
 * EnsureMesh call, since they all read Data. Shutdown destroys the cached mesh.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    [Serializable]
    internal sealed class BehemothShellProfileData
    {
        public string version, source, sourceSha256;
        public Vector3 faceCenter;
        public Vector3[] section;
        public float widthSource, heightSource, lengthSource;
        public int sourceCapTriangleCount;
    }

    internal static class BehemothShellProfile
    {
        internal static BehemothShellProfileData Data;
        internal static Mesh Mesh;
        /// <summary>
        /// These are recomputed from the source values on every read, so a change to EffectiveScale
        /// takes effect immediately.
        /// </summary>
        internal static float Width => Data.widthSource * BehemothConfig.EffectiveScale;
        internal static float Height => Data.heightSource * BehemothConfig.EffectiveScale;
        internal static float Length => Data.lengthSource * BehemothConfig.EffectiveScale;
        internal static float Radius
        {
            get
            {
                float max = 0;
                // Radius is the largest distance of any section point from the Z axis, ignoring z,
                // and it is recomputed on each access.
                foreach (Vector3 v in Data.section) max = Mathf.Max(max, v.x * v.x + v.y * v.y);
                return Mathf.Sqrt(max) * BehemothConfig.EffectiveScale;
            }
        }

        internal static void Load(string root)
        {
            Data = JsonUtility.FromJson<BehemothShellProfileData>(File.ReadAllText(Path.Combine(root,"behemoth_shell_profile.json")));
            // Load requires an exact version string, exactly six section points and positive
            // dimensions. Any failure throws, leaving Data assigned to whatever was parsed.
            if(Data==null||Data.version!="0.3.5"||Data.section==null||Data.section.Length!=6||Data.widthSource<=0||Data.heightSource<=0||Data.lengthSource<=0)throw new InvalidDataException("Invalid Behemoth barrel-derived shell section.");
            foreach(Vector3 v in Data.section)if(!BehemothRules.Finite(v.x)||!BehemothRules.Finite(v.y)||!BehemothRules.Finite(v.z))throw new InvalidDataException("Non-finite Behemoth shell vertex.");
        }

        internal static void EnsureMesh()
        {
            if(Mesh)return;
            var vertices=new Vector3[14]; var colors=new Color[14]; var uvs=new Vector2[14]; var triangles=new int[72]; int t=0;
            // Vertices 0–5 form the back ring at −length/2, 6–11 the front ring, and 12 and 13 the
            // cap centres. UVs map the section into 0..1 by width and height, so a point at x =
            // widthSource/2 gets u = 1.
            for(int i=0;i<6;i++){Vector3 v=Data.section[i];vertices[i]=v+ Vector3.back*(Data.lengthSource*.5f);vertices[i+6]=v+Vector3.forward*(Data.lengthSource*.5f);uvs[i]=new Vector2(v.x/Data.widthSource+.5f,v.y/Data.heightSource+.5f);uvs[i+6]=uvs[i];}vertices[12]=Vector3.back*(Data.lengthSource*.5f);vertices[13]=Vector3.forward*(Data.lengthSource*.5f);uvs[12]=uvs[13]=Vector2.one*.5f;
            for(int i=0;i<14;i++)colors[i]=Color.white;
            // Each edge adds 12 indices: one back-cap triangle, one front-cap triangle and two
            // side triangles, giving 6 × 12 = 72.
            for(int i=0;i<6;i++){int n=(i+1)%6;triangles[t++]=12;triangles[t++]=n;triangles[t++]=i;triangles[t++]=13;triangles[t++]=i+6;triangles[t++]=n+6;triangles[t++]=i;triangles[t++]=n;triangles[t++]=n+6;triangles[t++]=i;triangles[t++]=n+6;triangles[t++]=i+6;}
            // The mesh stays in unscaled source units, unlike Width, Height and Length.
            Mesh=new Mesh{name="Behemoth barrel-section shell",vertices=vertices,triangles=triangles,uv=uvs,colors=colors};Mesh.RecalculateNormals();Mesh.RecalculateBounds();
        }

        internal static void Shutdown()
        {
            // Clearing the reference lets a later EnsureMesh build a fresh mesh.
            if(Mesh)UnityEngine.Object.Destroy(Mesh);Mesh=null;
        }
    }
}
