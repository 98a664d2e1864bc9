/*
 * Loads the feature plan from behemoth_features.json under the given root and rejects any plan
 * whose version, array lengths or key values differ from what the code expects, throwing
 * InvalidDataException. AddMarkers then builds named marker transforms under the model's
 * GroundOffset node from that plan, and Spikes finds the spike markers again by name. Load must
 * run before AddMarkers, since both read Data.
 */
using System; using System.IO; using UnityEngine;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;
namespace NormeRix.Behemoth.Runtime010 {
[Serializable] sealed class BehemothFeatureData {
    public string version;public float antiAirRange,antiAirCharge,antiAirCooldown,antiAirDamageCoefficient,antiAirBlastRadius,radarRange,radarDiameter,radarTankMarker,engineWarmup,antiAirFlightSeconds,antiAirFlareMeters,bodySizeMultiplier;
    public Vector3[] spikeTips,seatPositions;public Vector3 engineSocket;public float[] seatYaw;
}
internal static class BehemothFeatures {
    internal static BehemothFeatureData Data;
    internal static void Load(string root){
        Data=JsonUtility.FromJson<BehemothFeatureData>(File.ReadAllText(Path.Combine(root,"behemoth_features.json")));
        // The version string and both range values must match exactly; the engine socket must have
        // positive finite height and negative z.
        if(Data==null||Data.version!="0.3.5"||Data.spikeTips==null||Data.spikeTips.Length!=3||Data.seatPositions==null||Data.seatPositions.Length!=4||Data.seatYaw==null||Data.seatYaw.Length!=4||Data.antiAirRange!=200f||Data.radarRange!=250f||Data.antiAirCharge<=0f||Data.engineWarmup<=0f||Data.antiAirFlightSeconds<=0f||Data.bodySizeMultiplier<=0f||!BehemothRules.Finite(Data.engineSocket.y)||Data.engineSocket.y<=0f||Data.engineSocket.z>=0f)throw new InvalidDataException("Invalid Behemoth feature plan.");
    }
    internal static void AddMarkers(Transform model){
        var ground=BehemothVisualRig.Find(model,"GroundOffset");
        BehemothAssets.Child(ground,"EngineCore",Data.engineSocket);
        var gun=BehemothVisualRig.Find(model,"GunRecoil");
        // Spikes are placed relative to GroundOffset and then reparented to GunRecoil keeping
        // their world position, so they move with the recoil node.
        for(int i=0;i<3;i++){var spike=BehemothAssets.Child(ground,"StormSpike"+i,Data.spikeTips[i]);spike.SetParent(gun,true);}
        // Each seat turns to its own yaw from the plan.
        for(int i=0;i<4;i++){var seat=BehemothAssets.Child(ground,"PassengerSeat"+i,Data.seatPositions[i]);seat.localRotation=Quaternion.Euler(0,Data.seatYaw[i],0);}
    }
    internal static Transform[] Spikes(Transform model){Transform[] result=new Transform[3];for(int i=0;i<3;i++)result[i]=BehemothVisualRig.Find(model,"StormSpike"+i);return result;}
}}
