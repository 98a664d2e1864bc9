/*
 * Holds the piloting limits and checks, plus a two-way record of which rider drives which vehicle.
 * Board writes both dictionaries only after checking the ids, the kind and that neither side is
 * already taken, so the two maps stay mirror images. Release removes both entries starting from
 * the rider.
 */
namespace NormeRix.Behemoth
{
    public static class BehemothPilotingRules
    {
        public const float ExitDistance=25f,BoardRange=4f,ReturnRange=35f,InputTimeout=.4f,TeleportRange=500f;
        public static bool RemoveParkedComponent(string name)
            => name=="MinionLeash"||name=="Deployable";
        public static bool Boardable(BehemothAllyKind kind)
            => kind is BehemothAllyKind.Megaron or BehemothAllyKind.Heavy
                or BehemothAllyKind.Medium or BehemothAllyKind.Skirmisher
                or BehemothAllyKind.SuicideTank or BehemothAllyKind.Artillery;
        public static bool Finite(float x)=>!float.IsNaN(x)&&!float.IsInfinity(x);
        /// <summary>
        /// Input is fresh only when both times are finite, received is not in the future, and it is
        /// at most 0.4 s old. For example, now 10 and received 9.7 passes, while 9.5 fails.
        /// </summary>
        public static bool Fresh(float now,float received)
            =>Finite(now)&&Finite(received)&&now>=received&&now-received<=InputTimeout;
    }
    public sealed class BehemothPilotLedger
    {
        readonly System.Collections.Generic.Dictionary<uint,uint> seats=new();
        readonly System.Collections.Generic.Dictionary<uint,uint> riders=new();
        /// <summary>
        /// 0 means no driver. Board refuses id 0, so 0 never appears as a real key or value.
        /// </summary>
        public uint Driver(uint vehicle)=>seats.TryGetValue(vehicle,out uint d)?d:0;
        public uint Vehicle(uint rider)=>riders.TryGetValue(rider,out uint v)?v:0;
        public bool Board(uint rider,uint vehicle,BehemothAllyKind kind)
        {
            if(rider==0||vehicle==0||rider==vehicle||!BehemothPilotingRules.Boardable(kind)||Driver(vehicle)!=0||Vehicle(rider)!=0)
                return false;
            seats.Add(vehicle,rider);riders.Add(rider,vehicle);return true;
        }
        public void Release(uint rider)
        {
            if(!riders.TryGetValue(rider,out uint vehicle))return;
            riders.Remove(rider);seats.Remove(vehicle);
        }
        public void Clear(){riders.Clear();seats.Clear();}
    }
}
