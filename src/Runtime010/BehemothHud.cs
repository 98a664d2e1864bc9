/*
 * Reads the radar disc mesh from a fixed-layout binary file in the given folder and rejects any
 * file that differs from that layout, so callers get either a complete mesh or an
 * InvalidDataException. The header must declare version 1, 18 vertices and 48 indices (16
 * triangles). Vertex records follow, then triangle indices, and nothing may come after them.
 */
using System;
using System.IO;
using UnityEngine;
namespace NormeRix.Behemoth.Runtime010
{
    // === v0.4.1 Behemoth radar geometry ===
    [Serializable] internal sealed class BehemothHudMesh { public Vector2[] vertices,uv; public int[] triangles; }
    [Serializable] internal sealed class BehemothHudData { public string version; public BehemothHudMesh disc; }
    internal static class BehemothRadarData
    {
        internal static BehemothHudData Load(string root)
        {
            string binary=Path.Combine(root,"radar_geometry.bin");
            // A missing file fails here, before any reading starts.
            if(!File.Exists(binary)) throw new InvalidDataException("Missing radar geometry: "+binary+". Install the complete 0.4.1 package.");
            using(BinaryReader reader=new BinaryReader(File.OpenRead(binary)))
            {
                // The fields are read in order and || short-circuits, so a wrong signature stops
                // reading before the counts are checked.
                if(reader.ReadUInt32()!=0x4452474Du||reader.ReadInt32()!=1||reader.ReadInt32()!=18||reader.ReadInt32()!=48)
                    throw new InvalidDataException("Invalid radar geometry header: "+binary);
                BehemothHudMesh mesh=new BehemothHudMesh{vertices=new Vector2[18],uv=new Vector2[18],triangles=new int[48]};
                for(int i=0;i<18;i++)
                {
                    float x=reader.ReadSingle(),y=reader.ReadSingle(),u=reader.ReadSingle(),v=reader.ReadSingle();
                    // Positions must lie within ±0.501 on each axis, a unit square around the
                    // centre with a little slack, and UVs must lie within 0 to 1.
                    if(!Finite(x)||!Finite(y)||!Finite(u)||!Finite(v)||Math.Abs(x)>.501f||Math.Abs(y)>.501f||u<0||u>1||v<0||v>1)
                        throw new InvalidDataException("Invalid radar vertex: "+binary);
                    mesh.vertices[i]=new Vector2(x,y);mesh.uv[i]=new Vector2(u,v);
                }
                for(int i=0;i<48;i++)
                {
                    // Every index must point at one of the 18 vertices just read.
                    int index=reader.ReadInt32(); if(index<0||index>=18) throw new InvalidDataException("Invalid radar triangle: "+binary); mesh.triangles[i]=index;
                }
                // A valid file is exactly 16 + 18×16 + 48×4 = 496 bytes, so any extra byte fails
                // here.
                if(reader.BaseStream.Position!=reader.BaseStream.Length) throw new InvalidDataException("Unexpected radar trailing data: "+binary);
                return new BehemothHudData{version="binary schema 1",disc=mesh};
            }
        }
        private static bool Finite(float value) { return !float.IsNaN(value)&&!float.IsInfinity(value); }
    }
}
