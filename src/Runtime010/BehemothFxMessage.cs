/*
 * Carries one visual effect description from the server to every client and plays it at most once
 * per owner, kind and id. Broadcast stamps the current cast scope and an id, runs OnReceived on
 * the server itself, then sends to each connection. OnReceived drops the message on machines
 * without graphics, when the cast scope differs, or when it is a duplicate, then passes it to
 * BehemothFx.Receive. A failure is logged in full once for each phase, kind and exception type,
 * and Reset clears all of this shared state.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NormeRix.Behemoth.Runtime010 {
/// <summary>
/// Network message carrying one visual ability effect to every client.
/// </summary>
public sealed class BehemothFxMessage : INetMessage, ISerializableObject {
    /// <summary>
    /// The field order here must match Deserialize exactly. Kind is written as a single byte.
    /// </summary>
    public void Serialize(NetworkWriter w) {
        Scope.Write(w);
        w.Write((byte)Kind);
        w.Write(Id);
        w.Write(Owner);
        w.Write(Position);
        w.Write(End);
        w.Write(Life);
        w.Write(Size);
        w.Write(Target);
        w.Write(Emitter);
    }

    public void Deserialize(NetworkReader r) {
        Scope = BehemothCastScope.Read(r);
        Kind = (BehemothFxKind)r.ReadByte();
        Id = r.ReadUInt32();
        Owner = r.ReadUInt32();
        Position = r.ReadVector3();
        End = r.ReadVector3();
        Life = r.ReadSingle();
        Size = r.ReadSingle();
        Target = r.ReadUInt32();
        Emitter = r.ReadByte();
    }

    public void OnReceived() {
        // With no graphics device, such as on a headless server, there is nothing to draw.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        if (!Scope.Matches(BehemothCastScope.Current)) return;
        Tuple<uint, byte, uint> key = Tuple.Create(Owner, (byte)Kind, Id);
        // Because Broadcast runs OnReceived locally before sending, a copy that also arrives
        // through the network on the same machine is dropped here.
        if (!Received.Add(key)) return;
        // Past 8192 keys the set is emptied except for the current key, which keeps memory
        // bounded. An older message could play again after such a clear.
        if (Received.Count > 8192) { Received.Clear(); Received.Add(key); }
        try { BehemothFx.Receive(this); }
        catch (Exception error) { ReportFailure("receive", Kind, error); }
    }

    static void ReportFailure(string phase, BehemothFxKind kind, Exception error) {
        // A chat notice is shown only once until Reset, no matter how many distinct failures are
        // logged.
        string key = phase + "/" + kind + "/" + error.GetType().FullName;
        if (ReportedFailures.Add(key)) BehemothPlugin.Log.LogError("Behemoth FX " + phase + " " + kind + " failed; gameplay continues: " + error);
        if (!failureNotice && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) {
            failureNotice = true;
            try { Chat.AddMessage("Behemoth effects failed to load. The full error is in BepInEx/LogOutput.log."); }
            catch (Exception chatError) { BehemothPlugin.Log.LogWarning("Behemoth effect notice unavailable: " + chatError.Message); }
        }
    }

    static uint nextId;
    internal BehemothFxKind Kind;
    internal uint Id;
    internal uint Owner;
    internal uint Target;
    internal byte Emitter;
    internal Vector3 Position;
    internal Vector3 End;
    internal float Life;
    internal float Size;
    internal BehemothCastScope Scope;
    private static readonly HashSet<Tuple<uint, byte, uint>> Received = new HashSet<Tuple<uint, byte, uint>>();
    private static readonly HashSet<string> ReportedFailures = new HashSet<string>();
    private static bool failureNotice;

    /// <summary>
    /// Works only on the server and returns 0 elsewhere. An id of 0 takes the next value from
    /// nextId. Owner is 0 when the body is missing or has no NetworkIdentity. Returns the id that
    /// was actually used.
    /// </summary>
    internal static uint Broadcast(BehemothFxKind kind, CharacterBody owner, Vector3 from, Vector3 to, float life, float size, uint id, uint target = 0, byte emitter = 0) {
        if (!NetworkServer.active) return 0;
        NetworkIdentity identity = owner ? owner.GetComponent<NetworkIdentity>() : null;
        var message = new BehemothFxMessage { Scope = BehemothCastScope.Current, Kind = kind, Id = id != 0 ? id : ++nextId,
            Owner = identity ? identity.netId.Value : 0, Position = from, End = to, Life = life, Size = size, Target = target, Emitter = emitter };
        message.OnReceived();
        foreach (NetworkConnection connection in NetworkServer.connections)
            if (connection != null) {
                // Each send is wrapped separately, so one failing connection does not stop the
                // others.
                try { message.Send(connection); }
                catch (Exception error) { ReportFailure("send", kind, error); }
            }
        return message.Id;
    }

    /// <summary>
    /// nextId is not reset, so effect ids keep increasing across resets.
    /// </summary>
    internal static void Reset() {
        Received.Clear();
        ReportedFailures.Clear();
        failureNotice = false;
    }
}
}
