using UnityEngine;

namespace MoonPhases
{
    /// <summary>
    /// Every quantity the renderer needs for one frame. All directions are in the game's world
    /// coordinates.
    /// </summary>
    internal struct MoonSnapshot
    {
        public bool Valid;
        public LunarState State;

        /// <summary>
        /// MoonDir is the displayed direction and MoonTrueDir is the computed one; they can differ
        /// when the path mode is not astronomical.
        /// </summary>
        public Vector3 SunDir, MoonDir, MoonTrueDir;
        public Vector3 PoleAxis;

        public Quaternion QuadRotation;
        /// <summary>
        /// Separate from MoonDir so the solar-eclipse occluder follows the true alignment with the
        /// sun.
        /// </summary>
        public Vector3 EclipseMoonDir;
        public Quaternion EclipseRotation;

        // Apparent position / appearance.
        public float DisplayScale;
        public float MoonRadiusDisplayDeg;
        public float SunRadiusDisplayDeg;

        // Lighting, expressed on the unit disc (1 = limb).
        public Vector2 SunDirection2D;
        public Vector2 SunCenterOnDisc;
        public float SunRadiusOnDisc;
        public Vector2 ShadowCenterOnDisc;
        public float UmbraOnDisc;
        public float PenumbraOnDisc;

        // Sky geometry and visibility.
        public float MoonAltitudeDeg, SunAltitudeDeg;
        public float NightOpacity;
        public float SkyFogVisibility;
        public float HorizonFade;
        public float Moonlight01;
        /// <summary>
        /// Clear-sky transmittance along the line of sight to the Moon; 1 with AtmosphericTint off.
        /// </summary>
        public float TransmittanceR, TransmittanceG, TransmittanceB;
        /// <summary>
        /// Vertical scale of the disc from refraction, 1 with Refraction off.
        /// </summary>
        public float Flattening;
        /// <summary>
        /// Share of the disc's contrast lost to the sunlit air in front of it, 0 at night.
        /// </summary>
        public float DaySkyVeil01;
        /// <summary>
        /// The Moon's light relative to a full Moon high in the sky, 0 below the horizon.
        /// </summary>
        public float MoonIlluminance01;
        /// <summary>
        /// The moonlit night sky's brightness relative to a full-Moon sky.
        /// </summary>
        public float MoonSkyBrightness01;
        /// <summary>
        /// Fraction of the sun covered, 0 to 1, as it appears on screen; it drives the corona.
        /// </summary>
        public double VisualSolarObscuration01;
    }
}
