/*
 * Builds the procedural meshes used by the blast and computes their per-frame vertex positions.
 * Column defines a shared grid layout with UVs, triangles, white vertex colours and zeroed
 * positions. Dome and Body reuse that layout, and the Write methods fill position arrays with the
 * same index formula y*(ColumnSides+1)+s. Rays and WriteRays follow the same pattern for four
 * strips with a stride of 12. GroundRing and PulseDisk build finished static meshes in one call.
 */
using UnityEngine;

namespace NormeRix.Behemoth.MegaBombV13
{
    /// <summary>
    /// Structural meshes for the polygonal effect. The column and fireball
    /// bodies are resampled from the plan every frame; the ground ring is an
    /// open band of outer side, cap and inner side.
    /// </summary>
    public static class TU1MegaBombGeometry
    {
        /// <summary>
        /// The grid has 41*49 = 2009 vertices and 40*48*2 = 3840 triangles.
        /// </summary>
        public const int ColumnRows=40, ColumnSides=48;

        public static Mesh Column()
        {
            // The extra column of vertices duplicates the seam, so u runs from 0 to 1 without
            // wrapping.
            const int n=(ColumnRows+1)*(ColumnSides+1);
            var v=new Vector3[n]; var uv=new Vector2[n];
            for(int y=0;y<=ColumnRows;y++)for(int s=0;s<=ColumnSides;s++)uv[y*(ColumnSides+1)+s]=new Vector2(s/(float)ColumnSides,y/(float)ColumnRows);
            // The mesh is marked dynamic because its vertices are replaced on every frame. Its
            // positions stay at zero until WriteColumn or WriteBody fills the buffer.
            var m=new Mesh{name="V6_MorphingWhiteHotColumn"}; m.MarkDynamic();
            m.vertices=v; m.uv=uv; m.triangles=GridTriangles(ColumnRows,ColumnSides); WhiteColors(m); return m;
        }

        static int[] GridTriangles(int rows,int sides)
        {
            var t=new int[rows*sides*6]; int o=0;
            for(int y=0;y<rows;y++)for(int s=0;s<sides;s++)
            {
                // Here a is the current vertex and b the vertex at the same s one row up; with 48
                // sides, y=0 and s=0 give a=0 and b=49, forming two triangles per cell.
                int a=y*(sides+1)+s,b=a+sides+1;
                t[o++]=a;t[o++]=b;t[o++]=a+1;t[o++]=a+1;t[o++]=b;t[o++]=b+1;
            }
            return t;
        }

        public static void WriteColumn(TU1MegaBombPlan.Frame f, Vector3[] positions)
        {
            // s = ColumnSides yields an angle of 2π, the same direction as s = 0, which closes the
            // seam.
            for(int y=0;y<=ColumnRows;y++)for(int s=0;s<=ColumnSides;s++)
                positions[y*(ColumnSides+1)+s]=TU1MegaBombPlan.ColumnPoint(f,y/(float)ColumnRows,s*Mathf.PI*2f/ColumnSides);
        }

        /// <summary>
        /// Figure 14's blue bubble starts on the ground and expands as a
        /// hemispherical dome while the fireball is still coming up.
        /// </summary>
        public static Mesh Dome()
        {
            // The dome inherits the column's UVs, triangles and colours, but its vertices are set
            // once here and never rewritten.
            var m=Column();
            m.name="Early_Expanding_Blue_Dome";
            var v=m.vertices;
            for(int y=0;y<=ColumnRows;y++)for(int s=0;s<=ColumnSides;s++)
            {
                float h=y/(float)ColumnRows;
                float a=s*Mathf.PI*2f/ColumnSides;
                // This builds a unit hemisphere: h=0 gives radius 1, h=1 gives radius 0, and h=.6
                // gives .8.
                float horizontal=Mathf.Sqrt(Mathf.Max(0f,1f-h*h));
                v[y*(ColumnSides+1)+s]=new Vector3(Mathf.Cos(a)*horizontal,h,Mathf.Sin(a)*horizontal);
            }
            m.vertices=v;
            m.RecalculateBounds();
            return m;
        }

        public static Mesh Body(bool upper)
        {
            var m=Column();
            m.name=upper?"Independent_Rising_Upper_Fireball":"Independent_Lower_Fireball";
            return m;
        }

        public static void WriteBody(TU1MegaBombPlan.Frame f,Vector3[] positions,bool upper)
        {
            for(int y=0;y<=ColumnRows;y++)for(int s=0;s<=ColumnSides;s++)
                positions[y*(ColumnSides+1)+s]=TU1MegaBombPlan.BodyPoint(f,y/(float)ColumnRows,s*Mathf.PI*2f/ColumnSides,upper);
        }

        /// <summary>Exactly four early rays: continuous strips 90 degrees apart.</summary>
        public static Mesh Rays()
        {
            // Four strips of three lengthwise by two crosswise segments each.
            const int segX=2, segLong=3;
            // 4*(3+1)*(2+1) = 48 vertices, 12 per ray, hence the r*12 offsets below.
            var v=new Vector3[4*(segLong+1)*(segX+1)];
            var uv=new Vector2[v.Length];
            // 4*3*2*6 = 144 triangle indices.
            var t=new int[4*segLong*segX*6];
            for(int r=0;r<4;r++)
            {
                for(int l=0;l<=segLong;l++)for(int x=0;x<=segX;x++) uv[r*12+l*3+x]=new Vector2(x/(float)segX,l/(float)segLong);
                // A grid of 3 rows by 2 sides uses a stride of 3, which matches the l*3+x
                // indexing.
                var grid=GridTriangles(segLong,segX);
                for(int i=0;i<grid.Length;i++) t[r*grid.Length+i]=r*12+grid[i];
            }
            var m=new Mesh{name="ExactlyFourTranslucentEpicenterRays"}; m.MarkDynamic();
            m.vertices=v; m.uv=uv; m.triangles=t; WhiteColors(m); return m;
        }

        public static void WriteRays(TU1MegaBombPlan.Frame f,Vector3[] positions)
        {
            for(int r=0;r<4;r++)
            {
                float a=(f.RayAngle+90f*r)*Mathf.Deg2Rad;
                float dx=Mathf.Cos(a),dz=Mathf.Sin(a); // from the epicentre outward
                for(int l=0;l<=3;l++)for(int x=0;x<=2;x++)
                {
                    // x = 0, 1 and 2 give offsets of -w, 0 and +w, where w = .15 + u*10: the
                    // half-width is .15 at the base and 10.15 at the tip. Height rises from 3 by
                    // .17 per unit of length.
                    float u=l/3f, len=u*f.RayLength, width=(x-1)*(.15f+u*10f);
                    // The width offset runs along (-dz, dx), which is perpendicular to the ray
                    // direction in the ground plane.
                    positions[r*12+l*3+x]=new Vector3(dx*len-dz*width,3f+len*.17f,dz*len+dx*width);
                }
            }
        }

        /// <summary>White rim around the ground circle: outer side, cap and inner side.</summary>
        public static Mesh GroundRing(int sides=128)
        {
            // Four vertices per angle: outer bottom, outer top, inner top and inner bottom, with
            // the inner pair at .93 of the radius.
            var v=new Vector3[(sides+1)*4]; var uv=new Vector2[v.Length];
            var t=new int[sides*6*3]; int to=0;
            for(int s=0;s<=sides;s++)
            {
                float a=s*Mathf.PI*2f/sides,dx=Mathf.Cos(a),dz=Mathf.Sin(a);
                v[s*4+0]=new Vector3(dx,0f,dz);
                v[s*4+1]=new Vector3(dx,1f,dz);
                v[s*4+2]=new Vector3(dx*.93f,1f,dz*.93f);
                v[s*4+3]=new Vector3(dx*.93f,0f,dz*.93f);
                // u repeats 12 times around the ring, and v steps through 0, 1/3, 2/3 and 1 across
                // the four vertices.
                for(int k=0;k<4;k++)uv[s*4+k]=new Vector2(s/(float)sides*12f,k/3f);
                if(s!=sides)for(int k=0;k<3;k++)
                {
                    // For k = 0, 1 and 2 this builds the outer side, the top cap and the inner
                    // side; there is no bottom face.
                    int i=s*4+k;t[to++]=i;t[to++]=i+4;t[to++]=i+1;t[to++]=i+1;t[to++]=i+4;t[to++]=i+5;
                }
            }
            var m=new Mesh{name="ContinuousWhiteWave_Rim",vertices=v,uv=uv,triangles=t}; m.RecalculateBounds(); WhiteColors(m); return m;
        }

        /// <summary>
        /// Two stacked filled disks half a unit apart. Their vertex alpha peaks
        /// in a feathered band near two thirds of the radius and fades out at the rim.
        /// </summary>
        public static Mesh PulseDisk(int sides=128,int rings=16)
        {
            // half is the vertex count of one disk; the second disk starts at that offset.
            int stride=sides+1; int half=(rings+1)*stride;
            var v=new Vector3[half*2]; var uv=new Vector2[v.Length]; var c=new Color[v.Length];
            var t=new int[rings*sides*12]; int to=0;
            for(int h=0;h<2;h++)for(int ri=0;ri<=rings;ri++)for(int s=0;s<=sides;s++)
            {
                float q=ri/(float)rings,a=s*Mathf.PI*2f/sides,cz=Mathf.Cos(a),sz=Mathf.Sin(a);
                int i=h*half+ri*stride+s;
                v[i]=new Vector3(cz*q,h==0?-.5f:.5f,sz*q);
                uv[i]=new Vector2(.5f+cz*q*.5f,.5f+sz*q*.5f);
                // q is the fraction of the radius. The feather term is 1 at q=.67 and falls to
                // about .0002 at the centre, so alpha there is about .24 times the rim factor from
                // Smooth(.77,1,q).
                float feather=Mathf.Exp(-Mathf.Pow((q-.67f)/.23f,2f));float alpha=(.24f+.65f*feather)*(1f-TU1MegaBombPlan.Smooth(.77f,1f,q));c[i]=new Color(1,1,1,alpha);
                if(ri!=rings&&s!=sides)
                {
                    int n=i+stride;
                    t[to++]=i;t[to++]=n;t[to++]=i+1;t[to++]=i+1;t[to++]=n;t[to++]=n+1;
                }
            }
            // The colours are set from c, so WhiteColors is not used for this mesh.
            var m=new Mesh{name="Filled_Feathered_Blue_Pulse_Disk",vertices=v,uv=uv,colors=c,triangles=t}; m.RecalculateBounds(); return m;
        }

        static void WhiteColors(Mesh mesh)
        {
            var c=new Color[mesh.vertexCount];
            for(int i=0;i<c.Length;i++)c[i]=Color.white;
            mesh.colors=c;
        }
    }
}
