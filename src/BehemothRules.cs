/*
 * Provides stateless math for Behemoth game rules and Unity components that draw a lightning
 * storm. BehemothRules covers version checks, range tests, a seeded hash, tread ground fitting,
 * map and radar mapping, and engine gain blending. BehemothStormVisual charges three anchor tips
 * and links them with jittering arcs. BehemothStormBolt animates a branched bolt between two
 * points and, when started through Begin, spawns a BehemothStormImpact burst on arrival.
 * StormParticles builds the line renderers and particle systems that all three components use, and
 * tints renderers through property blocks.
 */
namespace NormeRix.Behemoth
{
    public static class BehemothRules
    {
        public const string ReleaseVersion="0.6.5";
        /// <summary>
        /// Throws unless the version string equals ReleaseVersion exactly. A null actual is named
        /// "missing version" in the message.
        /// </summary>
        public static void RequirePlanVersion(string actual,string fileName)
        {
            if(actual!=ReleaseVersion)
                throw new System.IO.InvalidDataException(
                    fileName+": expected Behemoth 0.6.5, found "+
                    (actual??"missing version")+
                    ". Install the complete matching package.");
        }

        /// <summary>
        /// Compares squared lengths, so no square root is taken. A zero radius still accepts the
        /// exact center. InRadar ignores height and rejects a zero radius.
        /// </summary>
        public static bool InSphere(float dx,float dy,float dz,float radius)
            => radius>=0f&&dx*dx+dy*dy+dz*dz<=radius*radius;
        public static bool InRadar(float dx,float dz,float radius)
            => radius>0f&&dx*dx+dz*dz<=radius*radius;
        /// <summary>
        /// Mixes seed and index with multiply and xor-shift steps; unchecked lets the multiplies
        /// wrap. The low 24 bits divided by 16777215 give a value from 0 to 1 inclusive. The same
        /// seed and index always return the same value, so storm shapes repeat for a given seed and
        /// frame.
        /// </summary>
        public static float LightningHash(uint seed,int index)
        {
            uint v=seed^unchecked((uint)index*0x9E3779B9u);
            v=unchecked((v^(v>>16))*0x7FEB352Du);
            v=unchecked((v^(v>>15))*0x846CA68Bu);
            var e=(v>>16)^v;
            return (e&0xFFFFFF)/16777215f;
        }
        public static bool Finite(float value)
            => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Eased fraction of the bolt drawn so far. A non-positive duration draws it fully at once.
        /// For example, elapsed 0.325 of 0.65 gives Smooth(0.5) = 0.5.
        /// </summary>
        public static float StormReach(float elapsed,float duration)
            => duration>0f ? Smooth(elapsed/duration) : 1f;
        /// <summary>
        /// Sideways bow at position t along the bolt. The sine of clamped t is zero at both ends
        /// and peaks at t = 0.5, scaled by 18% of the distance and capped at maximum. At the
        /// midpoint, a distance of 20 gives 3.6; a distance of 100 with maximum 8 gives 8.
        /// </summary>
        public static float StormFlare(float t,float distance,float maximum)
            => (float)System.Math.Sin(System.Math.Max(0f,System.Math.Min(1f,t))*System.Math.PI)
                * System.Math.Min(maximum,System.Math.Max(0f,distance)*0.18f);
        /// <summary>
        /// Needs at least four samples, matching array lengths, and every value finite with each
        /// normal at least minimumNormal. It then accepts when the highest minus lowest height is
        /// within maximumSpread. For example, heights 1, 1.2, 0.9 and 1.1 have a spread of 0.3.
        /// </summary>
        public static bool SupportedFootprint(
            float[] heights,float[] normals,float minimumNormal,float maximumSpread)
        {
            if(heights==null||normals==null||heights.Length<4||heights.Length!=normals.Length)
                return false;
            float a=float.PositiveInfinity,b=float.NegativeInfinity;
            for(int i=0;i<heights.Length;i++)
            {
                if(!Finite(heights[i])||!Finite(normals[i])||normals[i]<minimumNormal)
                    return false;
                a=System.Math.Min(a,heights[i]);
                b=System.Math.Max(b,heights[i]);
            }
            return b-a<=maximumSpread;
        }
        /// <summary>
        /// Maps u and v in 0..1 across a square of side 2 * halfExtent centred on the given point.
        /// For example, u = 0.5 lands on centerX and u = 0 on centerX - halfExtent. Values outside
        /// 0..1 extrapolate.
        /// </summary>
        public static void MapPoint(float u,float v,float centerX,float centerZ,
            float halfExtent,out float x,out float z)
        {
            x=centerX+(u-.5f)*halfExtent*2f;
            z=centerZ+(v-.5f)*halfExtent*2f;
        }
        /// <summary>
        /// Takes the average right-minus-left height difference over width and front-minus-rear
        /// over length as slopes. It negates them, uses 1 for y, and normalizes. For example, right
        /// corners 1 higher with width 2 give x = -0.5, which normalizes to about (-0.447, 0.894,
        /// 0).
        /// </summary>
        public static void TerrainNormal(
            float frontLeft,float frontRight,float rearLeft,float rearRight,
            float width,float length,out float x,out float y,out float z)
        {
            if(width<=0||length<=0)throw new System.ArgumentOutOfRangeException(nameof(width));
            x=-((frontRight+rearRight)-(frontLeft+rearLeft))/(2*width);
            y=1f;
            z=-((frontLeft+frontRight)-(rearLeft+rearRight))/(2*length);
            float m=(float)System.Math.Sqrt(x*x+y*y+z*z);x/=m;y/=m;z/=m;
        }
        /// <summary>
        /// Rotates the x-z offset by the heading and scales it so an offset of range lands on
        /// pixelRadius. Points beyond range are not clamped. For example, heading 90, dz 10, range
        /// 20 and radius 100 give x = -50 and y ≈ 0.
        /// </summary>
        public static void RadarPoint(float dx,float dz,float headingDegrees,float range,
            float pixelRadius,out float x,out float y)
        {
            if(range<=0||pixelRadius<=0)throw new System.ArgumentOutOfRangeException(nameof(range));
            double angle=headingDegrees*System.Math.PI/180.0;
            x=(float)((dx*System.Math.Cos(angle)-dz*System.Math.Sin(angle))*pixelRadius/range);
            y=(float)((dx*System.Math.Sin(angle)+dz*System.Math.Cos(angle))*pixelRadius/range);
        }
        /// <summary>
        /// Least-squares fit of y = height + slopeX * x + slopeZ * z over the probes whose y is
        /// finite. Probes with a non-finite y are skipped in both passes. On failure the outputs
        /// stay 0 and it returns false.
        /// </summary>
        public static bool TreadPlane(float[] xs,float[] ys,float[] zs,
            out float height,out float slopeX,out float slopeZ)
        {
            height=slopeX=slopeZ=0;
            if(xs==null||ys==null||zs==null||xs.Length!=ys.Length||xs.Length!=zs.Length)
                return false;
            int count=0,left=0,right=0;double sx=0,sy=0,sz=0;
            for(int i=0;i<ys.Length;i++)
            {
                if(!Finite(ys[i]))continue;
                count++;sx+=xs[i];sy+=ys[i];sz+=zs[i];
                if(xs[i]<0)left++;else right++;
            }
            // Requires at least four usable probes with two on each side of x = 0, so the fit
            // spans both sides. A probe at x = 0 counts as right.
            if(count<4||left<2||right<2)return false;
            // Centering on the means reduces the slope solve to a 2x2 system of covariances. The
            // height then follows from the means.
            sx/=count;sy/=count;sz/=count;
            double sxx=0,szz=0,sxz=0,xy=0,yz=0;
            for(int i=0;i<ys.Length;i++)
            {
                if(!Finite(ys[i]))continue;
                double dx=xs[i]-sx,dz=zs[i]-sz,dy=ys[i]-sy;
                sxx+=dx*dx;szz+=dz*dz;sxz+=dx*dz;xy+=dx*dy;yz+=dz*dy;
            }
            // A near-zero determinant means the probes lie on or near one line in x-z, which
            // leaves the slopes undetermined. The 1e-4 threshold is absolute, so it depends on
            // probe spacing.
            double determinant=sxx*szz-sxz*sxz;
            if(determinant<1e-4)return false;
            // Cramer's rule on [sxx sxz; sxz szz] · [slopeX slopeZ] = [xy yz].
            slopeX=(float)((xy*szz-yz*sxz)/determinant);
            slopeZ=(float)((yz*sxx-xy*sxz)/determinant);
            // Height is the plane's value at x = z = 0, recovered from the mean point.
            height=(float)(sy-slopeX*sx-slopeZ*sz);
            return Finite(height)&&Finite(slopeX)&&Finite(slopeZ);
        }
        /// <summary>
        /// Scales the half extent by exp(0.12 * scroll) and clamps it, so positive scroll widens
        /// the view. dx and dz shift the centre so the world point under u, v in MapPoint's mapping
        /// stays put. For example, half 100 and scroll 1 give about 112.75, and u = 1 gives dx ≈
        /// -12.75.
        /// </summary>
        public static void ZoomMap(float u,float v,float half,float scroll,float minimum,
            float maximum,out float next,out float dx,out float dz)
        {
            // An inverted range collapses to maximum, so the clamp below stays well defined.
            if(minimum>maximum)minimum=maximum;
            next=System.Math.Max(minimum,System.Math.Min(maximum,
                half*(float)System.Math.Exp(scroll*0.12f)));
            dx=(u*2f-1f)*(half-next);dz=(v*2f-1f)*(half-next);
        }
        /// <summary>
        /// Round fired (counted from 0) is due once elapsed reaches fired * spacing; the 0.0001
        /// slack absorbs float rounding. Negative spacing counts as 0, making every remaining round
        /// due at once. For example, with spacing 0.25, round 2 is due at 0.5.
        /// </summary>
        public static bool RoundDue(float elapsed,int fired,int count,float spacing)
            => fired>=0&&fired<count&&elapsed+.0001f>=fired*System.Math.Max(0f,spacing);
        /// <summary>
        /// Finds a resting plane for the tread with slope no steeper than maximumSlope. It first
        /// needs a successful TreadPlane fit, which also validates the arrays used below. It then
        /// tries planes through probe triples. If none qualifies, it falls back to the clamped fit
        /// slope lifted by TreadClearance. Outputs stay 0 when it returns false.
        /// </summary>
        public static bool TreadSupport(float[] xs,float[] ys,float[] zs,
            float maximumSlope,out float height,out float slopeX,out float slopeZ)
        {
            height=slopeX=slopeZ=0;
            if(!TreadPlane(xs,ys,zs,out float fitHeight,out float fitX,out float fitZ))return false;
            float minZ=float.PositiveInfinity,maxZ=float.NegativeInfinity;
            for(int i=0;i<ys.Length;i++)
                if(Finite(ys[i])){minZ=System.Math.Min(minZ,zs[i]);maxZ=System.Math.Max(maxZ,zs[i]);}
            // The finite probes must reach into the band -0.5 ≤ z ≤ 0.5. If all of them lie on one
            // side of it, there is no support.
            if(minZ>.5f||maxZ<-.5f)return false;
            // Exact planes through any three probes may tilt up to the
            // allowed slope; the lowest one that stays on or above every probe wins.
            float bestHeight=float.PositiveInfinity;
            for(int a=0;a<ys.Length-2;a++)if(Finite(ys[a]))
                for(int b=a+1;b<ys.Length-1;b++)if(Finite(ys[b]))
                    for(int c=b+1;c<ys.Length;c++)if(Finite(ys[c]))
                    {
                        // Edge vectors from probe a to b and to c in x-z. Their cross product is
                        // near zero when the three probes are collinear in plan view, and such a
                        // triple cannot define a plane.
                        float x1=xs[b]-xs[a],z1=zs[b]-zs[a],x2=xs[c]-xs[a],z2=zs[c]-zs[a];
                        float denominator=x1*z2-x2*z1;
                        if(System.Math.Abs(denominator)<1e-4f)continue;
                        float y1=ys[b]-ys[a],y2=ys[c]-ys[a];
                        // Cramer's rule for the slopes that put the plane exactly through all
                        // three probes.
                        float planeX=(y1*z2-y2*z1)/denominator;
                        float planeZ=(x1*y2-x2*y1)/denominator;
                        if(planeX*planeX+planeZ*planeZ>maximumSlope*maximumSlope+1e-4f)continue;
                        // Plane height at x = z = 0, the same reference TreadPlane uses, so
                        // candidates compare directly.
                        float candidate=ys[a]-planeX*xs[a]-planeZ*zs[a];
                        // A candidate no lower than the current best cannot win, so the full probe
                        // check is skipped.
                        if(candidate>=bestHeight)continue;
                        bool valid=true;
                        // A probe may stand up to 0.002 above the plane before the plane is
                        // rejected. This absorbs float error on the three probes that define it.
                        for(int i=0;i<ys.Length;i++)
                            if(Finite(ys[i])&&candidate+planeX*xs[i]+planeZ*zs[i]
                                <ys[i]-.002f){valid=false;break;}
                        if(valid){bestHeight=candidate;slopeX=planeX;slopeZ=planeZ;}
                    }
            if(Finite(bestHeight)){height=bestHeight;return true;}
            // If no triple qualified, the fit slope keeps its direction but is scaled down to
            // maximumSlope. For example, (0.3, 0.4) with limit 0.25 becomes (0.15, 0.2). The
            // height is then raised until no probe is above the plane.
            float length=(float)System.Math.Sqrt(fitX*fitX+fitZ*fitZ);
            float scale=length>maximumSlope?maximumSlope/length:1f;
            slopeX=fitX*scale;slopeZ=fitZ*scale;
            height=TreadClearance(xs,ys,zs,slopeX,slopeZ,fitHeight);
            return Finite(height);
        }
        /// <summary>
        /// Lowest height at which a plane with the given slopes is on or above every finite probe.
        /// With zero slopes and probes at 1.0 and 1.3 it returns 1.3. With no finite probe it
        /// returns fallback. Arrays are not checked here.
        /// </summary>
        public static float TreadClearance(
            float[] xs,float[] ys,float[] zs,float slopeX,float slopeZ,float fallback)
        {
            float result=float.NegativeInfinity;
            for(int i=0;i<ys.Length;i++)
                if(Finite(ys[i]))result=System.Math.Max(result,ys[i]-slopeX*xs[i]-slopeZ*zs[i]);
            return Finite(result)?result:fallback;
        }
        /// <summary>
        /// Clamped smoothstep 3t² - 2t³, which is flat at both ends. For example, 0.25 gives
        /// 0.15625.
        /// </summary>
        public static float Smooth(float t)
        {
            t=System.Math.Max(0f,System.Math.Min(1f,t));return t*t*(3f-2f*t);
        }
        /// <summary>
        /// Blends three gains from smoothed warmup and speed. Warmed up at rest gives tone 0.35,
        /// churn 0.65 and drive 0. At full speed, tone drops to 0, churn to 0.2275, and drive
        /// reaches 1.
        /// </summary>
        public static void EngineGains(float warmup,float speedBlend,out float tone,
            out float churn,out float drive)
        {
            float startup=Smooth(warmup),speed=Smooth(speedBlend);
            tone=(1f-.65f*startup)*(1f-speed);
            churn=.65f*startup*(1f-.65f*speed);
            drive=speed;
        }
    }

    /// <summary>
    /// Charge-up effect across three anchors. Each tip gets a glowing sphere, a spark emitter and a
    /// 13-point arc to the next tip in a loop 0→1→2→0. Begin must run before the first Update,
    /// because Update destroys the object while tips is null. The object removes itself half a
    /// second after duration, or as soon as any needed anchor is gone.
    /// </summary>
    public sealed class BehemothStormVisual:UnityEngine.MonoBehaviour
    {
        UnityEngine.Transform[] tips;
        UnityEngine.MeshRenderer[] cores;
        UnityEngine.ParticleSystem[] sparks;
        UnityEngine.LineRenderer[] bridges;
        /// <summary>
        /// One vertex-coloured copy of the sphere mesh, shared by all three cores. This component
        /// owns it and destroys it in OnDestroy.
        /// </summary>
        UnityEngine.Mesh chargeMesh;
        float age,duration;

        public void Begin(UnityEngine.Transform[] anchors,float seconds,
            UnityEngine.Material energy,UnityEngine.Material cloud)
        {
            tips=anchors;duration=seconds;
            cores=new UnityEngine.MeshRenderer[3];
            sparks=new UnityEngine.ParticleSystem[3];
            bridges=new UnityEngine.LineRenderer[3];
            for(int a=0;a<3;a++)
            {
                var core=UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Sphere);
                var collider=core.GetComponent<UnityEngine.Collider>();
                // The glow sphere must not take part in physics. Disabling the collider stops it
                // at once, since Destroy completes only at the end of the frame.
                if(collider){collider.enabled=false;UnityEngine.Object.Destroy(collider);}
                var filter=core.GetComponent<UnityEngine.MeshFilter>();
                // The mesh is copied once, on the first pass, and painted white per vertex. The
                // built-in sphere mesh that other primitives share is left untouched.
                if(!chargeMesh)
                {
                    chargeMesh=UnityEngine.Object.Instantiate(filter.sharedMesh);
                    chargeMesh.name="Behemoth white vertex charge sphere";
                    var colors=new UnityEngine.Color[chargeMesh.vertexCount];
                    for(int v=0;v<colors.Length;v++)colors[v]=UnityEngine.Color.white;
                    chargeMesh.colors=colors;
                }
                filter.sharedMesh=chargeMesh;
                core.transform.SetParent(transform,false);
                cores[a]=core.GetComponent<UnityEngine.MeshRenderer>();
                cores[a].sharedMaterial=energy;
                cores[a].shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
                sparks[a]=StormParticles.Create(
                    transform,"Red spike charge",cloud,2f,1f,50f,false);
                bridges[a]=StormParticles.Line(
                    transform,energy,.08f,new UnityEngine.Color(1f,.035f,.1f,1f));
                // 13 points give 12 segments. The end points sit on the tips, and the 11 inner
                // points are jittered in UpdateGeometry.
                bridges[a].positionCount=13;
            }
            // Moves cores, sparks and arcs onto the tips before the first Update.
            UpdateGeometry(0f);
        }
        void Update()
        {
            age+=UnityEngine.Time.deltaTime;
            // The extra 0.5 s lets the fully charged state linger before the object removes
            // itself.
            if(tips==null||age>duration+.5f){UnityEngine.Object.Destroy(gameObject);return;}
            UpdateGeometry(UnityEngine.Mathf.Clamp01(age/duration));
        }
        void OnDestroy()
        {
            if(chargeMesh)UnityEngine.Object.Destroy(chargeMesh);
        }
        void UpdateGeometry(float progress)
        {
            for(int a=0;a<3;a++)
            {
                // Each arc needs its own tip and the next one. If either anchor was destroyed, the
                // whole effect removes itself and stops this pass.
                if(!tips[a]||!tips[(a+1)%3]){UnityEngine.Object.Destroy(gameObject);return;}
                var tip=tips[a].position;
                cores[a].transform.position=tip;
                // Core diameter grows from 0.3 to 1.9 with progress and pulses by ±12% at a fast
                // sine, offset per tip by a.
                cores[a].transform.localScale=UnityEngine.Vector3.one*(
                    .3f+progress*1.6f)*(1f+.12f*UnityEngine.Mathf.Sin(age*43f+a));
                // Interpolating on progress squared keeps the cores deep red for most of the
                // charge and turns them pale pink late.
                StormParticles.Tint(cores[a],UnityEngine.Color.Lerp(
                    new UnityEngine.Color(1f,0f,.025f),
                    new UnityEngine.Color(1f,.7f,.8f),progress*progress));
                sparks[a].transform.position=tip;
                var sparkShape=sparks[a].shape;sparkShape.radius=.25f+progress*.9f;
                var emission=sparks[a].emission;
                emission.rateOverTime=12f+progress*75f;
                var other=tips[(a+1)%3].position;
                // Arcs stay hidden for the first 20% of the charge.
                bridges[a].enabled=progress>.2f;
                for(int i=0;i<13;i++)
                {
                    float t=i/12f;var point=UnityEngine.Vector3.Lerp(tip,other,t);
                    // Only the inner points move, so each arc stays pinned to both tips. The
                    // wobble amplitude grows from 0.1 to 0.55 with progress.
                    if(i>0&&i<12)point+=new UnityEngine.Vector3(
                        UnityEngine.Mathf.Sin(i*13+age*64f),
                        UnityEngine.Mathf.Sin(i*7+age*51f),
                        UnityEngine.Mathf.Cos(i*17+age*57f))*(.1f+.45f*progress);
                    bridges[a].SetPosition(i,point);
                }
                bridges[a].widthMultiplier=.06f+.16f*progress;
            }
        }
    }

    /// <summary>
    /// Animated lightning made of a 25-point main line plus 1 to 8 branches of 13 points. Each line
    /// is drawn twice, as a white core and a wider violet halo. BeginFlight sets the shape and
    /// timing; Begin uses fixed values and also turns on an impact burst when the flight ends.
    /// Follow ties the ends to moving positions. Otherwise the bolt grows over flight through
    /// StormReach, holds for a second, then removes itself.
    /// </summary>
    public sealed class BehemothStormBolt:UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Defaults that BeginFlight overwrites: flight seconds, maximum bow, and flashes per
        /// second.
        /// </summary>
        float flight=.65f,flare=8f,pulseRate=30f;
        /// <summary>
        /// Brightness multipliers, cycled one per flash frame when no pulses are supplied.
        /// </summary>
        static readonly float[] DefaultPulses={1,.7f,1,1.22f,1.34f,.44f,1.1f,1.05f,1.35f};
        UnityEngine.LineRenderer[] cores,halos;
        UnityEngine.Vector3 from,to;
        float age,radius;
        uint seed;
        /// <summary>
        /// ended makes Cancel run once. automaticImpact is set only by Begin.
        /// </summary>
        bool ended,automaticImpact;
        UnityEngine.Material cloud;
        float[] intensityPulses;
        System.Func<UnityEngine.Vector3> sourcePosition,targetPosition;
        public void Begin(UnityEngine.Vector3 origin,UnityEngine.Vector3 target,uint variation,
            float blastRadius,UnityEngine.Material energy,UnityEngine.Material particles)
        {
            BeginFlight(origin,target,variation,blastRadius,energy,particles,.65f,8f,
                2.2f,4,30f,null);automaticImpact=true;
        }
        public void BeginFlight(UnityEngine.Vector3 origin,UnityEngine.Vector3 target,
            uint variation,float blastRadius,UnityEngine.Material energy,
            UnityEngine.Material particles,float seconds,float spread,
            float mainWidth=2.2f,int branchCount=4,float flashesPerSecond=30f,
            float[] pulses=null,UnityEngine.Material haloMaterial=null)
        {
            from=origin;to=target;seed=variation;radius=blastRadius;cloud=particles;
            flight=seconds;flare=spread;pulseRate=flashesPerSecond;
            // A null or empty pulses array falls back to the defaults, which keeps the modulo in
            // UpdateBolt from dividing by zero.
            intensityPulses=pulses!=null&&pulses.Length>0?pulses:DefaultPulses;
            // branchCount is clamped to 1..8, and one more line is added for the main bolt, so
            // there are 2 to 9 lines.
            int branches=UnityEngine.Mathf.Clamp(branchCount,1,8)+1;
            cores=new UnityEngine.LineRenderer[branches];
            halos=new UnityEngine.LineRenderer[branches];
            for(int b=0;b<branches;b++)
            {
                // The main line gets mainWidth. Each branch gets 40–60% of it, chosen by the
                // seeded hash, so the same seed gives the same widths.
                float width=mainWidth*(b==0?1f:.4f+.2f*BehemothRules.LightningHash(seed,b));
                cores[b]=StormParticles.Line(transform,energy,width,UnityEngine.Color.white);
                halos[b]=StormParticles.Line(
                    transform,haloMaterial!=null?haloMaterial:energy,width*1.75f,
                    new UnityEngine.Color(.69f,.43f,1f,.52f));
                cores[b].positionCount=halos[b].positionCount=b==0?25:13;
                if(b>0)
                {
                    // Branches taper from 3% width at the root, through 55% at 18% of their
                    // length, to 125% at the end, scaled by widthMultiplier.
                    var curve=new UnityEngine.AnimationCurve(
                        new UnityEngine.Keyframe(0,.03f),
                        new UnityEngine.Keyframe(.18f,.55f),
                        new UnityEngine.Keyframe(1,1.25f));
                    cores[b].widthCurve=halos[b].widthCurve=curve;
                    cores[b].widthMultiplier=width;halos[b].widthMultiplier=width*1.75f;
                }
            }
            // At age 0, StormReach gives 0, so the first frame puts every point at the origin
            // apart from inner-point jitter.
            UpdateBolt();
        }
        public void Follow(System.Func<UnityEngine.Vector3> source,
            System.Func<UnityEngine.Vector3> target)
        {
            sourcePosition=source;targetPosition=target;
        }
        public void Cancel()
        {
            if(ended)return;
            ended=true;UnityEngine.Object.Destroy(gameObject);
        }
        void Update()
        {
            // Destroy takes effect at the end of the frame, so after Cancel this stops further
            // work in the meantime.
            if(ended)return;
            age+=UnityEngine.Time.deltaTime;
            if(sourcePosition!=null)from=sourcePosition();
            if(targetPosition!=null)to=targetPosition();
            // With automatic impact, the bolt spawns the impact at the current target as a
            // separate root object, so the impact outlives the bolt. The bolt then removes itself
            // without drawing that frame.
            if(automaticImpact&&age>=flight)
            {
                new UnityEngine.GameObject("Storm impact")
                    .AddComponent<BehemothStormImpact>().Begin(to,radius,cloud);
                Cancel();return;
            }
            // Bolts started only through BeginFlight stay at full reach for one more second.
            if(age>flight+1f){Cancel();return;}
            UpdateBolt();
        }
        void UpdateBolt()
        {
            // Builds a frame around the bolt. side is horizontal and perpendicular to it, and
            // third is perpendicular to both. For a vertical bolt the cross product with up
            // vanishes, so side falls back to world right.
            var axis=(to-from).normalized;
            var side=UnityEngine.Vector3.Cross(axis,UnityEngine.Vector3.up).normalized;
            if(side.sqrMagnitude<.01f)side=UnityEngine.Vector3.right;
            var third=UnityEngine.Vector3.Cross(side,axis).normalized;
            float distance=UnityEngine.Vector3.Distance(from,to);
            float reach=BehemothRules.StormReach(age,flight);
            // Jitter is 2.5% of the length, capped at 1.5; for example, a 40-unit bolt gets 1.0.
            float jitter=UnityEngine.Mathf.Min(1.5f,distance*.025f);
            // Flash index, which changes pulseRate times per second. For example, age 0.1 at 30
            // per second gives frame 3.
            int frame=UnityEngine.Mathf.FloorToInt(age*pulseRate);
            // The lowest seed bit picks which side the bow leans to.
            float outward=(seed&1)==0?1:-1;
            float intensity=intensityPulses[frame%intensityPulses.Length];
            for(int b=0;b<cores.Length;b++)
            {
                // On every ninth flash frame, frame % 9 == 5, only the main line and the first
                // branch stay visible, which makes the bolt flicker.
                bool visible=frame%9!=5||b<2;
                cores[b].enabled=halos[b].enabled=visible;
                // A new angle around the axis for each branch and flash frame, so branches swing
                // to a new direction on every flash.
                float phase=BehemothRules.LightningHash(seed,b*19+1+frame*307)*
                    UnityEngine.Mathf.PI*2;
                for(int i=0;i<cores[b].positionCount;i++)
                {
                    // t runs from 0 to reach, so the bolt grows from the origin toward the target.
                    // With reach 0.5, the main line's last point sits at the midpoint.
                    float t=i/(float)(cores[b].positionCount-1)*reach;
                    float flareEnvelope=BehemothRules.StormFlare(t,distance,flare);
                    // The bow pushes points sideways, with 40% of the same amount added upward.
                    var point=UnityEngine.Vector3.Lerp(from,to,t)
                        +side*(flareEnvelope*outward)+UnityEngine.Vector3.up*
                        (flareEnvelope*.4f);
                    // Branches are pushed further out along their swinging direction, and later
                    // branches are pushed further.
                    if(b>0)
                        point+=(side*UnityEngine.Mathf.Cos(phase)+
                                third*UnityEngine.Mathf.Sin(phase))*
                            flareEnvelope*(.35f+b*.12f);
                    // Inner points get up to ±jitter along both side and third. The end points
                    // stay exact.
                    if(i>0&&i<cores[b].positionCount-1)
                        point+=(side*(BehemothRules.LightningHash(
                                    seed,frame*137+b*21+i)-.5f)+
                                third*(BehemothRules.LightningHash(
                                    seed,frame*233+b*23+i)-.5f))*jitter*2f;
                    cores[b].SetPosition(i,point);halos[b].SetPosition(i,point);
                }
                // Cores brighten to 1.5 times the pulse value. Halo alpha is 0.55 times the pulse,
                // clamped to 1.
                StormParticles.Tint(cores[b],new UnityEngine.Color(
                    intensity*1.5f,intensity*1.5f,intensity*1.5f,1f));
                StormParticles.Tint(halos[b],new UnityEngine.Color(
                    .9f,.73f,1f,UnityEngine.Mathf.Clamp01(intensity*.55f)));
            }
        }
    }
    /// <summary>
    /// One-shot burst that emits 64 particles at once, with speed and size scaled by radius. It
    /// removes itself after 2.4 s, which outlasts the 1.75 s maximum particle lifetime.
    /// </summary>
    public sealed class BehemothStormImpact:UnityEngine.MonoBehaviour
    {
        float age;
        public void Begin(UnityEngine.Vector3 point,float radius,UnityEngine.Material cloud)
        {
            transform.position=point;
            var ps=StormParticles.Create(transform,
                "Massive white red detonation",cloud,radius*.23f,.6f,0,true);
            var main=ps.main;
            main.startSpeed=new UnityEngine.ParticleSystem.MinMaxCurve(radius*.8f,radius*2.1f);
            main.startLifetime=new UnityEngine.ParticleSystem.MinMaxCurve(.45f,1.75f);
            main.startSize=new UnityEngine.ParticleSystem.MinMaxCurve(radius*.3f,radius*.75f);
            ps.Emit(64);
        }
        void Update()
        {
            age+=UnityEngine.Time.deltaTime;
            if(age>2.4f)UnityEngine.Object.Destroy(gameObject);
        }
    }
    /// <summary>
    /// Shared builders and tinting for the storm components' line renderers and particle systems.
    /// </summary>
    public static class StormParticles
    {
        /// <summary>
        /// Sets the same colour under four common colour property names, so it applies whichever
        /// one the material's shader reads, without creating material instances. Each call replaces
        /// any earlier block on the renderer.
        /// </summary>
        public static void Tint(UnityEngine.Renderer renderer,UnityEngine.Color color)
        {
            var block=new UnityEngine.MaterialPropertyBlock();
            block.SetColor("_Color",color);block.SetColor("_TintColor",color);
            block.SetColor("_EmColor",color);block.SetColor("_EmissionColor",color);
            renderer.SetPropertyBlock(block);
        }
        /// <summary>
        /// Adds a child line renderer under parent. Positions are in world space, so moving the
        /// parent does not move the drawn points.
        /// </summary>
        public static UnityEngine.LineRenderer Line(UnityEngine.Transform parent,
            UnityEngine.Material material,float width,UnityEngine.Color color)
        {
            var line=new UnityEngine.GameObject("Storm lightning")
                .AddComponent<UnityEngine.LineRenderer>();
            line.transform.SetParent(parent,false);
            line.sharedMaterial=material;line.startWidth=line.endWidth=width;
            line.startColor=line.endColor=color;
            line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows=false;line.useWorldSpace=true;line.numCapVertices=2;
            return line;
        }
        /// <summary>
        /// Configures the particle system on an inactive object, then activates and plays it. burst
        /// gives a non-looping, faster, white system meant for Emit; otherwise it is a looping pink
        /// emitter at rate per second. Particles fade from white to red to dark while alpha falls
        /// to 0, and grow from 25% to 170% of their size.
        /// </summary>
        public static UnityEngine.ParticleSystem Create(
            UnityEngine.Transform parent,string name,UnityEngine.Material material,
            float size,float lifetime,float rate,bool burst)
        {
            var root=new UnityEngine.GameObject(name);root.SetActive(false);
            root.transform.SetParent(parent,false);
            var ps=root.AddComponent<UnityEngine.ParticleSystem>();
            // Some main-module settings, such as duration, can only be changed while the system is
            // stopped.
            ps.Stop(true,UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=ps.main;main.playOnAwake=false;main.loop=!burst;
            // World simulation leaves emitted particles where they were born when the parent
            // moves. AlwaysSimulate keeps them running off screen.
            main.duration=3;main.simulationSpace=UnityEngine.ParticleSystemSimulationSpace.World;
            main.startLifetime=lifetime;main.startSize=size;
            main.startSpeed=burst?8f:1.5f;main.maxParticles=256;
            main.startColor=burst?UnityEngine.Color.white
                :new UnityEngine.Color(1f,.6f,.7f,.85f);
            main.cullingMode=UnityEngine.ParticleSystemCullingMode.AlwaysSimulate;
            var emission=ps.emission;emission.rateOverTime=rate;
            var shape=ps.shape;shape.enabled=true;
            shape.shapeType=UnityEngine.ParticleSystemShapeType.Sphere;shape.radius=.2f;
            var colorMod=ps.colorOverLifetime;colorMod.enabled=true;
            var gradient=new UnityEngine.Gradient();
            gradient.SetKeys(
                new[]{new UnityEngine.GradientColorKey(UnityEngine.Color.white,0),
                    new UnityEngine.GradientColorKey(
                        new UnityEngine.Color(1f,.05f,.1f),.55f),
                    new UnityEngine.GradientColorKey(
                        new UnityEngine.Color(.17f,.1f,.15f),1)},
                new[]{new UnityEngine.GradientAlphaKey(.95f,0),
                    new UnityEngine.GradientAlphaKey(.7f,.35f),
                    new UnityEngine.GradientAlphaKey(0,1)});
            colorMod.color=gradient;
            var sizeMod=ps.sizeOverLifetime;sizeMod.enabled=true;
            sizeMod.size=new UnityEngine.ParticleSystem.MinMaxCurve(1f,
                new UnityEngine.AnimationCurve(new UnityEngine.Keyframe(0,.25f),
                    new UnityEngine.Keyframe(.2f,1),new UnityEngine.Keyframe(1,1.7f)));
            var renderer=ps.GetComponent<UnityEngine.ParticleSystemRenderer>();
            renderer.sharedMaterial=material;
            renderer.renderMode=UnityEngine.ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            root.SetActive(true);
            ps.Play();return ps;
        }
    }
}
