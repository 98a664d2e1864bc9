/*
 * A small 3D vector value type that supplies the length, normalization, addition, subtraction and
 * scaling used by the ally rules.
 */
using System; using RoR2;

namespace NormeRix.Behemoth
{
  public struct BehemothAllyPoint
  {
    public float X, Y, Z;
    public BehemothAllyPoint(float x, float y, float z) { X = x; Y = y; Z = z; }
    public float Length { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
    /// <summary>
    /// Returns the zero vector when the length is at most 1e-05 instead of dividing by it, so
    /// callers must handle a zero result.
    /// </summary>
    public BehemothAllyPoint Normalized { get { return Length > 1e-05f ? this * (1f / Length) : default(BehemothAllyPoint); } }
    public static BehemothAllyPoint operator +(BehemothAllyPoint a, BehemothAllyPoint b) { return new BehemothAllyPoint(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    public static BehemothAllyPoint operator -(BehemothAllyPoint a, BehemothAllyPoint b) { return new BehemothAllyPoint(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
    public static BehemothAllyPoint operator *(BehemothAllyPoint p, float value) { return new BehemothAllyPoint(p.X * value, p.Y * value, p.Z * value); }
  }

}
