/*
 * Defines a value key for one lit-disc state, whose shadow data counts only during an eclipse, and
 * a mutable set of float parameters for drawing that disc.
 */
using System;
using UnityEngine;

namespace MoonPhases
{
    internal struct LitDiscKey : IEquatable<LitDiscKey>
    {
        public int PhaseAngle;
        public int SunPositionAngle;
        public int ShadowX, ShadowY;
        public int UmbraRadius;
        public int PenumbraRadius;
        public bool Eclipse;

        /// <summary>
        /// Shadow position and radii are compared only when both keys have Eclipse set; otherwise
        /// two keys match on the two angles alone.
        /// </summary>
        public bool Equals(LitDiscKey other)
        {
            return PhaseAngle == other.PhaseAngle &&
                SunPositionAngle == other.SunPositionAngle &&
                Eclipse == other.Eclipse &&
                (!Eclipse ||
                 (ShadowX == other.ShadowX && ShadowY == other.ShadowY &&
                  UmbraRadius == other.UmbraRadius && PenumbraRadius == other.PenumbraRadius));
        }
        public override bool Equals(object obj) { return obj is LitDiscKey && Equals((LitDiscKey)obj); }
        /// <summary>
        /// Hashes only the two fields that every equality check compares, so equal keys always
        /// share a hash.
        /// </summary>
        public override int GetHashCode() { return PhaseAngle * 397 ^ SunPositionAngle; }
    }

    internal sealed class LitDiscParameters
    {
        public float PhaseAngleDeg;
        public Vector2 SunDirection2D = Vector2.right;
        public float TerminatorSoftness = 0.06f;
        public float TotalityBrightness = 1f;
        public bool Eclipse;
        public Vector2 ShadowCenter;
        public float UmbraRadius;
        public float PenumbraRadius;
    }
}
