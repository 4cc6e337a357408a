/*
 * Holds a fixed catalog of drone camera specifications as shared static DroneCameraSpec instances.
 * Each one has its sensor size in millimetres, focal length, full-resolution pixel size, a typical
 * battery time and the SensorModeOption pixel sizes it can shoot. All gathers the ten instances
 * into one list. Nothing here computes survey values; these are the raw inputs. For example, 9.7
 * mm / 6.97 mm ≈ 1.39, so by pinhole geometry that sensor covers about 139 m of ground width at
 * 100 m altitude.
 */
namespace BravoMex;

/// <summary>One mode/aspect-ratio a drone's camera supports (e.g. 4:3 vs 16:9).</summary>
public class SensorModeOption
{
    /// <summary>
    /// Display text for the mode; the catalog entries use the megapixel count, such as "12MP" or
    /// "48MP".
    /// </summary>
    public string Label { get; set; }
    /// <summary>
    /// Pixel size of images in this mode. In entries with two modes, the smaller mode is exactly
    /// half the larger in each dimension, so it has a quarter of the pixels: 4032 × 3024 against
    /// 8064 × 6048 gives 12 MP against 48 MP.
    /// </summary>
    public int ImageWidthPx { get; set; }
    public int ImageHeightPx { get; set; }
}

/// <summary>
/// Static camera/flight-capability specs for a drone. Computing survey parameters from the
/// actual sensor dimensions + focal length gives a GSD that matches the specific drone
/// instead of a fixed preset.
/// </summary>
public class DroneCameraSpec
{
    public string Name { get; set; }
    /// <summary>
    /// Physical sensor size in millimetres, read together with FocalLengthMm; the width pairs with
    /// ImageWidthPx and the height with ImageHeightPx.
    /// </summary>
    public double SensorWidthMm { get; set; }
    public double SensorHeightMm { get; set; }
    public double FocalLengthMm { get; set; }
    /// <summary>
    /// In every catalog entry this equals the last, and largest, SensorModes entry.
    /// </summary>
    public int ImageWidthPx { get; set; }
    public int ImageHeightPx { get; set; }
    public double TypicalBatteryMinutes { get; set; }       // marketed/typical flight time, used for rough sortie estimates
    /// <summary>
    /// Defaults to an empty array, so a spec built without modes still has a non-null list; catalog
    /// entries list their modes from smallest to largest.
    /// </summary>
    public IReadOnlyList<SensorModeOption> SensorModes { get; set; } = Array.Empty<SensorModeOption>();
}

/// <summary>
/// Each entry is a static readonly field, which fixes only the reference; the properties stay
/// settable, so changing one changes it for every reader of that entry.
/// </summary>
public static class DroneCatalog
{
    public static readonly DroneCameraSpec LitoX1 = new()
    {
        Name = "DJI Lito X1",
        SensorWidthMm = 9.7,       // 1/1.7" CMOS
        SensorHeightMm = 7.28,
        FocalLengthMm = 6.97,
        ImageWidthPx = 4000,       // 12 MP
        ImageHeightPx = 3000,
        TypicalBatteryMinutes = 34,
        SensorModes = new[] { new SensorModeOption { Label = "12MP", ImageWidthPx = 4000, ImageHeightPx = 3000 } },
    };

    public static readonly DroneCameraSpec Mini4Pro = new()
    {
        Name = "DJI Mini 4 Pro",
        SensorWidthMm = 9.7,
        SensorHeightMm = 7.28,
        FocalLengthMm = 6.97,
        ImageWidthPx = 8064,       // 48 MP full resolution
        ImageHeightPx = 6048,
        TypicalBatteryMinutes = 34,
        SensorModes = new[]
        {
            new SensorModeOption { Label = "12MP", ImageWidthPx = 4032, ImageHeightPx = 3024 },
            new SensorModeOption { Label = "48MP", ImageWidthPx = 8064, ImageHeightPx = 6048 },
        },
    };

    public static readonly DroneCameraSpec Mini5Pro = new()
    {
        Name = "DJI Mini 5 Pro",
        SensorWidthMm = 13.2,      // 1" CMOS
        SensorHeightMm = 8.8,
        FocalLengthMm = 9.16,
        ImageWidthPx = 8192,
        ImageHeightPx = 6144,
        TypicalBatteryMinutes = 36,
        SensorModes = new[]
        {
            new SensorModeOption { Label = "12MP", ImageWidthPx = 4096, ImageHeightPx = 3072 },
            new SensorModeOption { Label = "50MP", ImageWidthPx = 8192, ImageHeightPx = 6144 },
        },
    };

    public static readonly DroneCameraSpec Air3 = new()
    {
        Name = "DJI Air 3",
        SensorWidthMm = 9.7,
        SensorHeightMm = 7.28,
        FocalLengthMm = 6.97,
        ImageWidthPx = 8064,       // 48 MP full resolution (wide + tele lenses)
        ImageHeightPx = 6048,
        TypicalBatteryMinutes = 46,
        SensorModes = new[]
        {
            new SensorModeOption { Label = "12MP", ImageWidthPx = 4032, ImageHeightPx = 3024 },
            new SensorModeOption { Label = "48MP", ImageWidthPx = 8064, ImageHeightPx = 6048 },
        },
    };

    public static readonly DroneCameraSpec Air3S = new()
    {
        Name = "DJI Air 3S",
        SensorWidthMm = 13.2,      // 1" CMOS
        SensorHeightMm = 8.8,
        FocalLengthMm = 9.16,
        ImageWidthPx = 8192,       // 50 MP full resolution
        ImageHeightPx = 6144,
        TypicalBatteryMinutes = 45,
        SensorModes = new[]
        {
            new SensorModeOption { Label = "12MP", ImageWidthPx = 4096, ImageHeightPx = 3072 },
            new SensorModeOption { Label = "50MP", ImageWidthPx = 8192, ImageHeightPx = 6144 },
        },
    };

    public static readonly DroneCameraSpec Mavic3 = new()
    {
        Name = "DJI Mavic 3",
        SensorWidthMm = 17.3,      // 4/3" CMOS
        SensorHeightMm = 13.0,
        FocalLengthMm = 12.29,     // 24 mm 35 mm-equivalent
        ImageWidthPx = 5280,       // 20 MP
        ImageHeightPx = 3956,
        TypicalBatteryMinutes = 45,
        SensorModes = new[] { new SensorModeOption { Label = "20MP", ImageWidthPx = 5280, ImageHeightPx = 3956 } },
    };

    public static readonly DroneCameraSpec MavicClassic3 = new()
    {
        Name = "DJI Mavic 3 Classic",
        SensorWidthMm = 17.3,      // 4/3" CMOS, same as Mavic 3
        SensorHeightMm = 13.0,
        FocalLengthMm = 12.29,
        ImageWidthPx = 5280,       // 20 MP
        ImageHeightPx = 3956,
        TypicalBatteryMinutes = 46,
        SensorModes = new[] { new SensorModeOption { Label = "20MP", ImageWidthPx = 5280, ImageHeightPx = 3956 } },
    };

    public static readonly DroneCameraSpec Mavic3Pro = new()
    {
        Name = "DJI Mavic 3 Pro",
        SensorWidthMm = 17.3,      // 4/3" CMOS, same as Mavic 3
        SensorHeightMm = 13.0,
        FocalLengthMm = 12.29,
        ImageWidthPx = 5280,       // 20 MP (same rear camera; adds wide/tele zoom lenses)
        ImageHeightPx = 3956,
        TypicalBatteryMinutes = 43,
        SensorModes = new[] { new SensorModeOption { Label = "20MP", ImageWidthPx = 5280, ImageHeightPx = 3956 } },
    };

    /// <summary>
    /// These modes are 3:2 (6144 / 4096 = 1.5), while the other entries use near-4:3 pixel sizes
    /// such as 4000 × 3000 or 5280 × 3956.
    /// </summary>
    public static readonly DroneCameraSpec Mavic4Pro = new()
    {
        Name = "DJI Mavic 4 Pro",
        SensorWidthMm = 17.4,      // 4/3" CMOS (sensor larger than Mavic 3's)
        SensorHeightMm = 13.0,
        FocalLengthMm = 14.4,
        ImageWidthPx = 12288,      // 100 MP full resolution (binned down to 25 MP for default modes)
        ImageHeightPx = 8192,
        TypicalBatteryMinutes = 51,
        SensorModes = new[]
        {
            new SensorModeOption { Label = "25MP", ImageWidthPx = 6144, ImageHeightPx = 4096 },
            new SensorModeOption { Label = "100MP", ImageWidthPx = 12288, ImageHeightPx = 8192 },
        },
    };

    public static readonly DroneCameraSpec PotensicAtom2 = new()
    {
        Name = "Potensic Atom 2",
        SensorWidthMm = 6.3,
        SensorHeightMm = 4.7,
        FocalLengthMm = 4.3,
        ImageWidthPx = 4000,       // 12 MP
        ImageHeightPx = 3000,
        TypicalBatteryMinutes = 32,
        SensorModes = new[] { new SensorModeOption { Label = "12MP", ImageWidthPx = 4000, ImageHeightPx = 3000 } },
    };

    /// <summary>
    /// Must stay below the fields it lists, because static initializers run in textual order;
    /// placed above them, All would hold nulls. A new spec appears here only once it is added to
    /// this array too.
    /// </summary>
    public static readonly IReadOnlyList<DroneCameraSpec> All = new[]
    {
        LitoX1, Mini4Pro, Mini5Pro, Air3, Air3S, Mavic3, MavicClassic3, Mavic3Pro, Mavic4Pro, PotensicAtom2,
    };
}
