using System;
using System.Collections.Generic;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010 {
  public sealed partial class BehemothTitanVisual {
    /// <summary>
    /// Reads the walk clip once: the lowest vertex of each frame is the planted foot. A frame whose
    /// planted foot differs from the one before is a landing, and the planted foot's ground travel
    /// over one cycle gives the natural walk speed that the walk rate is matched against.
    /// </summary>
    private void Measure(TitanModel data) {
      var walk = Array.Find(data.clips, x => x.name == "walk");
      if (walk == null || walk.frames == null || walk.frames.Length < 2 ||
          !(walk.seconds > 0f)) {
        return;
      }
      int count = walk.frames.Length;
      var planted = new int[count];
      for (int f = 0; f < count; f++) {
        var xyz = walk.frames[f].xyz;
        for (int i = 1; i < xyz.Length / 3; i++) {
          if (xyz[i * 3 + 1] < xyz[planted[f] * 3 + 1]) {
            planted[f] = i;
          }
        }
      }
      var lands = new List<float>();
      float travel = 0f;
      for (int f = 0; f < count; f++) {
        int next = (f + 1) % count;
        if (planted[next] != planted[f]) {
          lands.Add(next * walk.seconds / count);
          continue;
        }
        var a = walk.frames[f].xyz;
        var b = walk.frames[next].xyz;
        int v = planted[f] * 3;
        travel += new Vector2(b[v] - a[v], b[v + 2] - a[v + 2]).magnitude;
      }
      playback.Cycle = walk.seconds;
      playback.Lands = lands.ToArray();
      if (travel > 0f) {
        naturalSpeed = travel / walk.seconds;
      }
    }
  }
}
