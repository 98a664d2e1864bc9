/*
 * Replaces a saved size matching either of two fixed values, within 0.00001, with the current
 * default; any other value is kept.
 */
using System;

namespace NormeRix.Behemoth.Runtime010 {
internal static class BehemothBodySize {
  internal static float Migrate(float saved, float currentDefault) {
    return Math.Abs(saved - 1.012f) < .00001f || Math.Abs(saved - 1.1f) < .00001f
      ? currentDefault : saved;
  }
}
}
