/*
 * Loads a recorded Mega Bomb effect into static fields: meshes from OBJ files, textures from PNG
 * files and a per-frame particle recording. Spawn creates a host object that a
 * BehemothRecordedMegaBombPlayer plays back. Initialize must succeed and set Ready before Spawn
 * returns anything. On any load error it logs the problem and leaves Ready false, so Spawn returns
 * null. The recording is indexed up front into per-frame offsets and particle counts within Data,
 * so no frame has to be found by scanning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace NormeRix.Behemoth.Runtime010
{
    // === v0.4.1 Recorded Mega Bomb playback ===
    internal static class BehemothRecordedMegaBomb
    {
        internal const string Folder="TU1MegaBombRecorded";
        internal const float UnitScale=.2f;
        /// <summary>
        /// Each particle record in the recording takes 13 bytes.
        /// </summary>
        private const int Rec=13;
        internal static bool Ready;
        internal static Mesh Wall,Flare,Rays,Sphere;
        internal static Texture2D Mask,Sparks,Star,Gradient,Sun;
        internal static Texture2D[] ParticleTex=new Texture2D[4];
        internal static byte[] Data;
        internal static int[] FrameOffset,FrameCount;
        internal static int Frames,MostParticles;

        internal static void Initialize(string pluginFolder)
        {
            // Ready is cleared first, so a failed reload leaves the effect disabled instead of
            // half replaced.
            Ready=false;
            // With a null graphics device, as in batch mode without graphics, nothing is loaded.
            if(SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            try
            {
                string dir=Path.Combine(pluginFolder,"RuntimeAssets",Folder);
                Wall=Obj(Path.Combine(dir,"BlastWall.obj"),false);
                Flare=Obj(Path.Combine(dir,"Flare.obj"),false);
                // For the globe, faces after its second usemtl are dropped.
                Rays=Obj(Path.Combine(dir,"EnergyGlobe.obj"),true);
                GameObject placeholder=GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The built-in sphere mesh is shared, so it stays usable after the temporary
                // primitive is destroyed.
                Sphere=placeholder.GetComponent<MeshFilter>().sharedMesh;
                UnityEngine.Object.Destroy(placeholder);
                Mask=Png(dir,"MASK_WALL.PNG"); Sparks=Png(dir,"SPARKS.png");
                Star=Png(dir,"starbang4.PNG"); Gradient=Png(dir,"GRADRED_FB.PNG"); Sun=Png(dir,"sun.png");
                ParticleTex[0]=Png(dir,"frame_image01_blob.png"); ParticleTex[1]=Png(dir,"frame_image07_soft_cloud.png");
                ParticleTex[2]=Png(dir,"frame_image11_smoke_puff_alpha.png"); ParticleTex[3]=Png(dir,"frame_image16_star_cross.png");
                Data=File.ReadAllBytes(Path.Combine(dir,"MegaBomb_Recording2_particles.bytes"));
                // The file needs a 20-byte header that begins with a four-byte signature. The
                // frame count sits at byte 4, and frame data starts at byte 20.
                if(Data.Length<20||Data[0]!='M'||Data[1]!='B'||Data[2]!='R'||Data[3]!='1') throw new InvalidDataException("not a Mega Bomb recording");
                Frames=BitConverter.ToInt32(Data,4); if(Frames<=0||Frames>100000) throw new InvalidDataException("bad frame count");
                FrameOffset=new int[Frames]; FrameCount=new int[Frames];
                // Each frame is a 4-byte particle count followed by that many records. For
                // example, counts of 3 and 0 give frame offsets of 24 and 67 and require at least
                // 67 bytes.
                int offset=20; MostParticles=0;
                for(int i=0;i<Frames;i++)
                {
                    if(offset+4>Data.Length) throw new InvalidDataException("recording truncated");
                    int count=BitConverter.ToInt32(Data,offset);
                    // Widening to long keeps a huge count from overflowing past the length check.
                    if(count<0||offset+4+count*(long)Rec>Data.Length) throw new InvalidDataException("recording truncated");
                    FrameCount[i]=count; FrameOffset[i]=offset+4; offset+=4+count*Rec; MostParticles=Math.Max(MostParticles,count);
                }
                Ready=true;
                BehemothPlugin.Log.LogInfo("NormeRix recorded Mega Bomb loaded: "+Frames+" frames, up to "+MostParticles+" particles per frame.");
            }
            catch(Exception exception)
            {
                BehemothPlugin.Log.LogError("Recorded Mega Bomb unavailable, using the previous effect: "+exception.Message);
            }
        }
        internal static GameObject Spawn(Vector3 position,Color team)
        {
            if(!Ready) return null;
            GameObject host=new GameObject("TU1 recorded Mega Bomb"); host.transform.position=position;
            host.AddComponent<BehemothRecordedMegaBombPlayer>().Begin(team);
            return host;
        }
        private static Texture2D Png(string dir,string name)
        {
            // Textures get mipmaps and repeat wrapping, and passing false to LoadImage keeps the
            // pixel data readable on the CPU.
            Texture2D texture=new Texture2D(2,2,TextureFormat.RGBA32,true){name=name};texture.wrapMode=TextureWrapMode.Repeat;
            if(!ImageConversion.LoadImage(texture,File.ReadAllBytes(Path.Combine(dir,name)),false)) throw new InvalidDataException("bad image "+name);
            texture.wrapMode=TextureWrapMode.Repeat;return texture;
        }
        /// <summary>
        /// Only v, vt, usemtl and f lines are read. Each distinct face token, such as 1/2, becomes
        /// one mesh vertex: identical tokens share a vertex, while the same position with another
        /// UV gets a vertex of its own.
        /// </summary>
        private static Mesh Obj(string path,bool firstOnly)
        {
            var positions=new List<Vector3>(); var uv0=new List<Vector2>();
            var vertices=new List<Vector3>(); var uv=new List<Vector2>(); var triangles=new List<int>();
            int material=0; var index=new Dictionary<string,int>();
            foreach(string raw in File.ReadAllLines(path))
            {
                string line=raw.Trim(); if(line.Length<2) continue;
                string[] part=line.Split((char[])null,StringSplitOptions.RemoveEmptyEntries);
                if(part[0]=="v") positions.Add(new Vector3(F(part[1]),F(part[2]),F(part[3])));
                else if(part[0]=="vt") uv0.Add(new Vector2(F(part[1]),F(part[2])));
                else if(part[0]=="usemtl") material++;
                else if(part[0]=="f")
                {
                    // material counts usemtl lines, so with firstOnly set, faces before the second
                    // usemtl are kept and later ones are skipped.
                    if(firstOnly&&material>1) continue;
                    int[] face=new int[part.Length-1];
                    for(int j=1;j<part.Length;j++)
                    {
                        int found;
                        if(!index.TryGetValue(part[j],out found))
                        {
                            string[] item=part[j].Split('/'); found=vertices.Count;
                            // OBJ indices are 1-based; any normal index after a second slash is
                            // ignored.
                            vertices.Add(positions[int.Parse(item[0])-1]);
                            uv.Add(item.Length>1&&item[1].Length>0?uv0[int.Parse(item[1])-1]:Vector2.zero);
                            index[part[j]]=found;
                        }
                        face[j-1]=found;
                    }
                    // Faces are fan-triangulated from their first corner, so a quad a b c d gives
                    // the triangles a b c and a c d.
                    for(int j=1;j+1<face.Length;j++){triangles.Add(face[0]);triangles.Add(face[j]);triangles.Add(face[j+1]);}
                }
            }
            Mesh mesh=new Mesh{name=Path.GetFileNameWithoutExtension(path)};
            // 16-bit indices cannot address more than 65535 vertices, so larger meshes switch to
            // 32-bit indices.
            if(vertices.Count>65000) mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(vertices);mesh.SetUVs(0,uv);mesh.SetTriangles(triangles,0);
            // Every vertex gets a white colour, so shaders that multiply by vertex colour leave
            // the texture unchanged.
            Color[] colors=new Color[vertices.Count]; for(int i=0;i<colors.Length;i++) colors[i]=Color.white;
            mesh.colors=colors;mesh.RecalculateNormals();mesh.RecalculateBounds();return mesh;
        }
        /// <summary>
        /// The invariant culture keeps '.' as the decimal separator whatever the system locale.
        /// </summary>
        private static float F(string s){return float.Parse(s,System.Globalization.CultureInfo.InvariantCulture);}
    }
}
