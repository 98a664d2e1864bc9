/*
 * Scalar helpers for support effects: a finite-checked sphere test, percentage-based speed and
 * cooldown multipliers, a distance audio falloff, a linear fade, and the box extents of a rotated
 * footprint. Each function computes its result directly with no shared state.
 */
namespace NormeRix.Behemoth
{
    public static class BehemothSupportRules
    {
        public static bool Inside(float x,float y,float z,float tx,float ty,float tz,float radius)
        {
            if(!Finite(x)||!Finite(y)||!Finite(z)||!Finite(tx)||!Finite(ty)||
               !Finite(tz)||!Finite(radius)||radius<=0)return false;
            // Doubles keep the squared sum from overflowing float for large finite coordinates.
            double dx=(double)tx-x,dy=(double)ty-y,dz=(double)tz-z;
            return dx*dx+dy*dy+dz*dz<=(double)radius*radius;
        }
        /// <summary>
        /// Input is in hundredths of a percent, so 2500 means 25%, giving speed 0.75 and cooldown
        /// 1.25. Negatives count as 0, and speed never drops below 0.01.
        /// </summary>
        public static float SpeedMultiplier(int hundredthsPercent)
            => System.Math.Max(
                .01f,1f-System.Math.Max(0,hundredthsPercent)/10000f);
        public static float CooldownMultiplier(int hundredthsPercent)
            => 1f+System.Math.Max(0,hundredthsPercent)/10000f;
        /// <summary>
        /// Full gain inside radius, then a linear fall to 0 across beyondRange. For example, radius
        /// 10, beyondRange 20 and distance 20 give 0.5.
        /// </summary>
        public static float SphereAudioGain(float distance,float radius,float beyondRange)
        {
            if(!Finite(distance)||!Finite(radius)||!Finite(beyondRange)||beyondRange<=0)
                return 0;
            return (float)System.Math.Max(0,System.Math.Min(1,
                1-System.Math.Max(0,distance-System.Math.Max(0,radius))/beyondRange));
        }
        /// <summary>
        /// Moves current toward 1 or 0 by dt / seconds. Invalid inputs snap straight to the target.
        /// </summary>
        public static float Fade(float current,bool enabled,float dt,float seconds)
        {
            if(!Finite(current)||!Finite(dt)||!Finite(seconds)||seconds<=0)
                return enabled?1f:0f;
            float amount=System.Math.Max(0f,dt)/seconds;
            return enabled
                ? System.Math.Min(1f,current+amount)
                : System.Math.Max(0f,current-amount);
        }
        /// <summary>
        /// x and z are the half extents after yaw; at yaw 90, x is length / 2 and z is width / 2. y
        /// is 1.2 plus half the length times |sin pitch| plus half the width times |sin roll|.
        /// </summary>
        public static void PickupExtents(float width,float length,
            float yaw,float pitch,float roll,out float x,out float y,out float z)
        {
            double heading=yaw*System.Math.PI/180.0;
            double nose=pitch*System.Math.PI/180.0;
            double bank=roll*System.Math.PI/180.0;
            x=(float)(System.Math.Abs(System.Math.Cos(heading))*width*.5+
                      System.Math.Abs(System.Math.Sin(heading))*length*.5);
            z=(float)(System.Math.Abs(System.Math.Sin(heading))*width*.5+
                      System.Math.Abs(System.Math.Cos(heading))*length*.5);
            y=1.2f+(float)(System.Math.Abs(System.Math.Sin(nose))*length*.5+
                           System.Math.Abs(System.Math.Sin(bank))*width*.5);
        }
        public static bool Finite(float f)=>!float.IsNaN(f)&&!float.IsInfinity(f);
    }
}
