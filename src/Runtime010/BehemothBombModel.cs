/*
 * Reads a binary mesh file once into cached Unity meshes, one per surface, all sharing a single
 * vertex set. Create loads the cache on demand and builds a renderer child per surface. Shutdown
 * destroys the cache so the next Create reloads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
internal static class BehemothBombModel {
  private static Mesh[] meshes; private static bool[] textured;
  /// <summary>
  /// Rejects any file whose header tag, version or exact vertex and surface counts differ.
  /// </summary>
  private static void Ensure() {
    if (meshes != null) return;
    var created = new List<Mesh>();
    try {
      using (var r=new BinaryReader(File.OpenRead(Path.Combine(BehemothAssets.Root,"behemoth_core.bin")))) {
        if (new string(r.ReadChars(4))!="MGCR" || r.ReadInt32()!=1) throw new InvalidDataException("Invalid core mesh header");
        int vertexCount=r.ReadInt32(), surfaceCount=r.ReadInt32();
        if (vertexCount!=1126 || surfaceCount!=8) throw new InvalidDataException("Unexpected original bomb mesh dimensions");
        // Vertices are centred on the bounds and divided by the height, so the model is one unit
        // tall. With bounds y from 0 to 4, a vertex at y 4 becomes (4−2)/4 = 0.5.
        var bounds=Vector(r), maxBounds=Vector(r); var center=(bounds+maxBounds)*.5f; float height=maxBounds.y-bounds.y;
        if (height<=0) throw new InvalidDataException("Invalid bomb model height");
        var vertices=new Vector3[vertexCount]; var normals=new Vector3[vertexCount];
        var uvs=new Vector2[vertexCount]; var colors=new Color[vertexCount];
        for (int i=0;i<vertexCount;i++) {
          vertices[i]=(Vector(r)-center)/height; normals[i]=Vector(r);
          uvs[i]=new Vector2(r.ReadSingle(),r.ReadSingle());
          colors[i]=new Color(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
        }
        textured=new bool[surfaceCount];
        for (int s=0;s<surfaceCount;s++) {
          // Each surface holds a texture flag and an index count. The count must be a non-negative
          // multiple of 3 no larger than 100000, and every index must fall inside the vertex
          // range.
          textured[s]=r.ReadInt32()!=0; int count=r.ReadInt32();
          if (count<0 || count%3!=0 || count>100000) throw new InvalidDataException("Invalid bomb surface");
          var tri=new int[count];
          for (int t=0;t<count;t++) { tri[t]=r.ReadInt32(); if (tri[t]<0 || tri[t]>=vertexCount) throw new InvalidDataException("Bomb vertex index out of range"); }
          var mesh=new Mesh{name="Original bomb.b3d surface "+s,vertices=vertices,normals=normals,uv=uvs,colors=colors};
          mesh.SetTriangles(tri,0); mesh.RecalculateBounds(); created.Add(mesh);
        }
        // Any bytes left after the last surface fail the load.
        if (r.BaseStream.Position!=r.BaseStream.Length) throw new InvalidDataException("Trailing bomb data");
      }
      meshes=created.ToArray();
    } catch { foreach (var mesh in created) if (mesh) UnityEngine.Object.Destroy(mesh); textured=null; throw; }
  }
  private static Vector3 Vector(BinaryReader r){return new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());}

  internal static Transform[] Create(Transform root,float height,Material hull,Material glow){
    // Scaling the root by height restores real size to the unit-tall meshes.
    Ensure(); var result=new Transform[meshes.Length]; root.localScale=Vector3.one*height;
    for(int i=0;i<result.Length;i++){
      var go=new GameObject("Original bomb layer "+i); go.transform.SetParent(root,false);
      go.AddComponent<MeshFilter>().sharedMesh=meshes[i];
      var renderer=go.AddComponent<MeshRenderer>();
      // Textured surfaces get the hull material and all others the glow material.
      renderer.sharedMaterial=textured[i] ? hull : glow;
      renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;
      result[i]=go.transform;
    }
    return result;
  }
  internal static void Shutdown(){if(meshes!=null)foreach(var mesh in meshes)if(mesh)UnityEngine.Object.Destroy(mesh); meshes=null; textured=null;}
}
}
