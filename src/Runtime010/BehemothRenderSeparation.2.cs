/*
 * Pushes every vertex outward along its normal by 2.5 cm in world terms, dividing by worldScale to
 * get local units: a scale of .5 moves each vertex .05 locally. Mismatched arrays, a scale that
 * isn't positive and finite, and near-zero or non-finite normals all throw.
 */
using System;
using UnityEngine;
namespace NormeRix.Behemoth.Runtime010 {
internal static class BehemothRenderSeparation { internal const float GapMeters=.025f;
 internal static Vector3[] Vertices(Vector3[] source,Vector3[] normals,float worldScale){if(source==null||normals==null||source.Length!=normals.Length||float.IsNaN(worldScale)||float.IsInfinity(worldScale)||worldScale<=0)throw new ArgumentException("Invalid Behemoth render separation inputs.");var output=new Vector3[source.Length];float local=GapMeters/worldScale;for(int i=0;i<source.Length;i++){if(float.IsNaN(normals[i].sqrMagnitude)||float.IsInfinity(normals[i].sqrMagnitude)||normals[i].sqrMagnitude<.00001f)throw new ArgumentException("Invalid Behemoth surface normal.");output[i]=source[i]+normals[i].normalized*local;}return output;}
}}
