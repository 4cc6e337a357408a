namespace BravoMex
{
    public enum AppLanguage
    {
        Indonesian,
        English
    }

    internal enum CardVariant
    {
        Action,
        Drone,
        Preset
    }

    public enum PillStyle
    {
        Coral,
        Navy,
        Outline,
        Ghost,
        Danger,
        OnNavy
    }

    public enum Survey3DMode
    {
        None,
        Area,
        Orbit
    }

    /// <summary>
    /// Tipe geometri lintasan yang sama-sama memakai pembangkit waypoint terpadu:
    /// - Full: transek bolak-balik zig-zag (misi survei 2D).
    /// - TurnOnly: satu arah terus-menerus, membentang dari titik awal hingga akhir,
    ///   hanya membelok di setiap titik pemutaran (misi berbasis foto per jarak / 3D).
    /// </summary>
    public enum WaypointPathType
    {
        Full,
        TurnOnly
    }
}
