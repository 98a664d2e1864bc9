/*
 * Defines serializable data for an ally model: its overall size, mount and gun anchor points, and
 * a list of surfaces, each holding mesh arrays, texture names, tints and flags.
 */
using System;
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace NormeRix.Behemoth.Runtime010 {
    /// <summary>
    /// Serializable lets Unity's serializer read and write these public fields by name.
    /// </summary>
    [Serializable]
    internal sealed class BehemothAllySurface {
        public string part;
        public string name;
        public string texture;
        public string emissionTexture;
        public string rawAlbedo;
        public string rawEmission;
        public Color tint;
        public Color emissionTint;
        public bool fullBright;
        public bool wheel;
        public Vector3 nodePivot;
        public Vector3[] vertices;
        public Vector3[] normals;
        public Color[] colors;
        public Vector2[] uv;
        public int[] indices;
    }

    [Serializable]
    internal sealed class BehemothAllyModel {
        public int schema;
        public string kind;
        public float width;
        public float height;
        public float length;
        public Vector3 mount;
        public Vector3 gunPivot;
        public Vector3 barrelForward;
        public Vector3 muzzle;
        public BehemothAllySurface[] surfaces;
    }
}
