/*
 * Serializable collision profile: a version, a model SHA-256 string, and pieces, each holding a
 * part's vertices and triangle indices.
 */
using RoR2;
using R2API;
using System;
using System.Security.Cryptography;
using UnityEngine;

namespace NormeRix.Behemoth.Runtime010
{
    [Serializable]sealed class BehemothCollisionPiece
    {
        public string part;
        public Vector3[]vertices;
        public int[]triangles;
    }
    [Serializable]sealed class BehemothCollisionProfile
    {
        public string version;
        public string modelSha256;
        public BehemothCollisionPiece[]pieces;
    }
}
