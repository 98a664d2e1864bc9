/*
 * Serializable record of ranges, timings, multipliers and model-space points such as spike tips,
 * seat positions, seat yaws and an engine socket.
 */
using System;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010;

[Serializable]
internal sealed class BehemothFeatureData
{
    public string version;
    public float antiAirRange, antiAirCharge, antiAirCooldown, antiAirDamageCoefficient, antiAirBlastRadius;
    public float radarRange, radarDiameter, radarTankMarker, engineWarmup, antiAirFlightSeconds, antiAirFlareMeters, bodySizeMultiplier;
    public Vector3[] spikeTips;
    public Vector3[] seatPositions;
    public Vector3 engineSocket;
    public float[] seatYaw;
}
