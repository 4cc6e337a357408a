namespace BravoMex
{
    /// <summary>
    /// 3D Model Scan hold-point photogrammetry options. Applies to the Grid pattern's
    /// 3D Area mode and to Orbit mode.
    /// </summary>
    public class Survey3DOptions
    {
        /// <summary>
        /// Shared default for ObliquePitch, so callers can restore the initial value without
        /// repeating the number.
        /// </summary>
        public const double DefaultObliquePitch = -60.0;

        public Survey3DMode Mode { get; set; }
        public double ObliquePitch { get; set; } = DefaultObliquePitch;
        /// <summary>3D Area mode only - adds a nadir (straight-down) pass alongside the two oblique passes.</summary>
        public bool IncludeNadir { get; set; } = true;
        public double ObjectHeightMeters { get; set; } = 30.0;
        public double OrbitDistanceMeters { get; set; } = 20.0;
        /// <summary>
        /// Orbit settings sit beside the 3D Area settings because one options object serves both
        /// modes.
        /// </summary>
        public int OrbitRings { get; set; } = 3;
    }
}
