/*
 * Builds procedural meshes for the effect: a (rows+1)×(sides+1) grid shared by the column, dome
 * and both bodies, a four-ray strip mesh, a ring and a two-sided disk. Build methods set topology,
 * UVs and colors once. The Write methods refill a caller-owned position array every frame from
 * plan samples, using the index ring*(ColumnSides+1)+side. That array must match the grid's vertex
 * count.
 */
using System;
using UnityEngine;

namespace NormeRix.Behemoth.MegaBombV13
{
    public static class TU1MegaBombGeometry
    {
        public const int ColumnRows = 40;
        public const int ColumnSides = 48;

        public static Mesh Column()
        {
            // That is 41×49 = 2009 vertices. The extra column at side 48 duplicates the angle of
            // side 0, so u runs from 0 to 1 without wrapping.
            int count = (ColumnRows + 1) * (ColumnSides + 1);
            // Positions stay zeroed here and are filled later by WriteColumn, WriteBody or Dome.
            Vector3[] positions = new Vector3[count];
            Vector2[] uvs = new Vector2[count];
            for (int ring = 0; ring <= ColumnRows; ring++)
                for (int side = 0; side <= ColumnSides; side++)
                    uvs[ring * (ColumnSides + 1) + side] = new Vector2((float)side / ColumnSides, (float)ring / ColumnRows);
            Mesh mesh = new Mesh { name = "V6_MorphingWhiteHotColumn" };
            mesh.MarkDynamic(); mesh.vertices = positions; mesh.uv = uvs;
            mesh.triangles = GridTriangles(ColumnRows, ColumnSides);
            WhiteColors(mesh);
            return mesh;
        }

        /// <summary>
        /// Each cell gives two triangles, with a on the current ring and b on the next one. The
        /// grid has rows*sides*6 indices, for example 40*48*6 = 11520.
        /// </summary>
        private static int[] GridTriangles(int rows, int sides)
        {
            int[] triangles = new int[rows * sides * 6]; int t = 0;
            for (int ring = 0; ring < rows; ring++)
                for (int side = 0; side < sides; side++)
                {
                    int a = ring * (sides + 1) + side, b = a + sides + 1;
                    triangles[t++] = a; triangles[t++] = b; triangles[t++] = a + 1;
                    triangles[t++] = a + 1; triangles[t++] = b; triangles[t++] = b + 1;
                }
            return triangles;
        }

        public static void WriteColumn(TU1MegaBombPlan.Frame f, Vector3[] positions)
        {
            // Passes the plan a height fraction from 0 to 1 and an angle from 0 to 2π. The seam
            // column repeats angle 2π, matching side 0.
            for (int ring = 0; ring <= ColumnRows; ring++)
                for (int side = 0; side <= ColumnSides; side++) positions[ring * (ColumnSides + 1) + side] = TU1MegaBombPlan.ColumnPoint(f, (float)ring / ColumnRows, side * Mathf.PI * 2f / ColumnSides);
        }

        public static Mesh Dome()
        {
            // The dome reuses the column's topology, UVs and colors and replaces only the
            // positions.
            Mesh mesh = Column();
            mesh.name = "Early_Expanding_Blue_Dome";
            Vector3[] p = mesh.vertices;
            for (int ring = 0; ring <= ColumnRows; ring++)
                for (int side = 0; side <= ColumnSides; side++)
                {
                    float height = (float)ring / ColumnRows, angle = side * Mathf.PI * 2f / ColumnSides;
                    // A radius of sqrt(1−h²) puts each ring on a unit hemisphere, so h=.6 gives .8
                    // and the top ring closes to a point. Max keeps the root's argument
                    // non-negative.
                    float radius = (float)Math.Sqrt(Math.Max(0f, 1f - height * height));
                    p[ring * (ColumnSides + 1) + side] = new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);
                }
            mesh.vertices = p; mesh.RecalculateBounds();
            return mesh;
        }

        public static Mesh Body(bool upper)
        {
            // Same grid as the column; its shape comes only from WriteBody each frame.
            Mesh mesh = Column(); mesh.name = upper ? "Independent_Rising_Upper_Fireball" : "Independent_Lower_Fireball"; return mesh;
        }

        public static void WriteBody(TU1MegaBombPlan.Frame f, Vector3[] positions, bool upper)
        {
            for (int ring = 0; ring <= ColumnRows; ring++)
                for (int side = 0; side <= ColumnSides; side++) positions[ring * (ColumnSides + 1) + side] = TU1MegaBombPlan.BodyPoint(f, (float)ring / ColumnRows, side * Mathf.PI * 2f / ColumnSides, upper);
        }

        public static Mesh Rays()
        {
            // Each ray is a 4-row by 3-column grid, giving 12 vertices and 3*2*6 = 36 indices.
            Vector3[] vertices = new Vector3[4 * 12]; Vector2[] uv = new Vector2[vertices.Length]; int[] triangles = new int[4 * 36];
            int[] local = GridTriangles(3, 2);
            for (int ray = 0; ray < 4; ray++)
            {
                for (int ring = 0; ring <= 3; ring++) for (int side = 0; side <= 2; side++) uv[ray * 12 + ring * 3 + side] = new Vector2(side / 2f, ring / 3f);
                // Local grid indices are offset by ray*12 so the four rays share one mesh.
                for (int i = 0; i < local.Length; i++) triangles[ray * local.Length + i] = ray * 12 + local[i];
            }
            Mesh mesh = new Mesh { name = "ExactlyFourTranslucentEpicenterRays" };
            mesh.MarkDynamic(); mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = triangles;
            WhiteColors(mesh);
            return mesh;
        }

        public static void WriteRays(TU1MegaBombPlan.Frame f, Vector3[] positions)
        {
            for (int ray = 0; ray < 4; ray++)
            {
                // The rays sit 90° apart, starting at the frame's RayAngle.
                float a = (f.RayAngle + 90 * ray) * Mathf.Deg2Rad, d = Mathf.Cos(a), n = Mathf.Sin(a);
                for (int ring = 0; ring <= 3; ring++)
                    for (int side = 0; side <= 2; side++)
                    {
                        // Side runs −1, 0 or 1. Half-width grows from .15 at the base to 10.15 at
                        // the tip, and height starts at 3 and rises .17 per unit of radial
                        // distance.
                        float along = ring / 3f, radial = along * f.RayLength, cross = (side - 1) * (.15f + along * 10f);
                        // Rotates the (radial, cross) offset into XZ by the ray's angle.
                        positions[ray * 12 + ring * 3 + side] = new Vector3(d * radial - n * cross, 3f + radial * .17f, n * radial + d * cross);
                    }
            }
        }

        public static Mesh GroundRing(int sides = 128)
        {
            // Four vertices per step: outer bottom, outer top, inner top at .93 radius and inner
            // bottom. The strips between consecutive k form the outer wall, the top lip and the
            // inner wall.
            Vector3[] p = new Vector3[(sides + 1) * 4]; Vector2[] uv = new Vector2[p.Length];
            int[] tri = new int[sides * 18]; int t = 0;
            for (int s = 0; s <= sides; s++)
            {
                float a = s * Mathf.PI * 2f / sides; float x = Mathf.Cos(a), z = Mathf.Sin(a);
                p[s * 4] = new Vector3(x, 0f, z); p[s * 4 + 1] = new Vector3(x, 1f, z);
                p[s * 4 + 2] = new Vector3(x * .93f, 1f, z * .93f); p[s * 4 + 3] = new Vector3(x * .93f, 0f, z * .93f);
                // The u coordinate wraps 12 times around the ring.
                for (int k = 0; k < 4; k++) uv[s * 4 + k] = new Vector2(s / (float)sides * 12f, k / 3f);
                // The last step repeats the first angle to close the seam and emits no triangles.
                if (s == sides) continue;
                for (int k = 0; k < 3; k++)
                {
                    int o = s * 4 + k;
                    tri[t++] = o; tri[t++] = o + 4; tri[t++] = o + 1; tri[t++] = o + 1; tri[t++] = o + 4; tri[t++] = o + 5;
                }
            }
            Mesh mesh = new Mesh { name = "ContinuousWhiteWave_Rim", vertices = p, uv = uv, triangles = tri };
            mesh.RecalculateBounds(); WhiteColors(mesh);
            return mesh;
        }

        public static Mesh PulseDisk(int sides = 128, int rings = 16)
        {
            // Two stacked disks at y −.5 and .5, each with rings+1 rings of sides+1 vertices.
            int verticesPerRing = sides + 1, count = (rings + 1) * verticesPerRing * 2;
            Vector3[] p = new Vector3[count]; Vector2[] uv = new Vector2[count]; Color[] c = new Color[count];
            int[] tri = new int[rings * sides * 12]; int t = 0;
            for (int side = 0; side < 2; side++)
                for (int ring = 0; ring <= rings; ring++)
                    for (int k = 0; k <= sides; k++)
                    {
                        float radius = (float)ring / rings, angle = k * Mathf.PI * 2f / sides;
                        float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle); int index = side * (rings + 1) * verticesPerRing + ring * verticesPerRing + k;
                        p[index] = new Vector3(cos * radius, side == 0 ? -.5f : .5f, sin * radius);
                        uv[index] = new Vector2(.5f + cos * radius * .5f, .5f + sin * radius * .5f);
                        // The alpha profile is a Gaussian peaking at radius .67 with width .23
                        // over a .24 base, for a peak of .89, and tailCut fades it out between .77
                        // and 1.
                        float u = (float)Math.Exp(-Math.Pow((radius - .67f) / .23f, 2));
                        float tailCut = 1f - TU1MegaBombPlan.Smooth(.77f, 1f, radius);
                        c[index] = new Color(1f, 1f, 1f, (.24f + .65f * u) * tailCut);
                        // The outer ring and the seam column start no quads, because their
                        // neighbours would fall outside the disk.
                        if (ring == rings || k == sides) continue;
                        int a = index, b = index + verticesPerRing;
                        tri[t++] = a; tri[t++] = b; tri[t++] = a + 1; tri[t++] = a + 1; tri[t++] = b; tri[t++] = b + 1;
                    }
            Mesh mesh = new Mesh { name = "Filled_Feathered_Blue_Pulse_Disk", vertices = p, uv = uv, colors = c, triangles = tri };
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void WhiteColors(Mesh mesh)
        {
            // Every vertex gets opaque white, unlike PulseDisk, which bakes a radial alpha into
            // its colors.
            Color[] c = new Color[mesh.vertexCount];
            for (int i = 0; i < c.Length; i++) c[i] = Color.white;
            mesh.colors = c;
        }
    }
}
