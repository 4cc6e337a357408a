/*
 * Rebuilds a mission from a plain XML waylines file or from the waylines entry inside a zipped
 * archive. Elements are matched by local name only, so the namespace prefix does not matter. Each
 * placemark with usable coordinates becomes a waypoint with height, speed, heading and index, and
 * the other mission settings are fixed defaults.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace BravoMex;

public static class WpmlImporter
{
    /// <summary>
    /// Imports waypoints from a WPML .wpml XML file or .kmz archive.
    /// It reads KML-like coordinates from the incoming file and applies
    /// defaults for the rest of the mission settings.
    /// </summary>
    public static MissionConfig ImportMission(string filePath)
    {
        // Only a .kmz extension, in any letter case, opens the archive; any other extension is
        // read as XML text.
        var doc = System.IO.Path.GetExtension(filePath).Equals(".kmz", StringComparison.OrdinalIgnoreCase)
            ? XDocument.Parse(ReadEntryFromKmz(filePath, "waylines.wpml"))
            : XDocument.Parse(File.ReadAllText(filePath));

        var placemarks = doc.Descendants()
            .Where(e => e.Name.LocalName == "Placemark")
            .ToList();

        if (placemarks.Count == 0)
            throw new InvalidOperationException("No waypoints found in the WPML mission file.");

        // Mission speed comes from the first globalTransitionalSpeed found, defaulting to 8 when
        // missing or unparsable; it is also each waypoint's fallback speed.
        var speed = ParseDouble(doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "globalTransitionalSpeed")?.Value, 8);
        var waypoints = new List<Waypoint>();

        foreach (var placemark in placemarks)
        {
            var coordText = placemark.Descendants().FirstOrDefault(e => e.Name.LocalName == "coordinates")?.Value;
            // Placemarks without coordinate text, or with fewer than two comma-separated parts,
            // are skipped instead of failing the import.
            if (string.IsNullOrWhiteSpace(coordText))
                continue;

            var parts = coordText.Split(',');
            if (parts.Length < 2)
                continue;

            // The first part is longitude and the second latitude; a third part, if present, is
            // ignored and the height comes from executeHeight.
            var lon = double.Parse(parts[0], CultureInfo.InvariantCulture);
            var lat = double.Parse(parts[1], CultureInfo.InvariantCulture);
            var alt = ParseDouble(placemark.Descendants().FirstOrDefault(e => e.Name.LocalName == "executeHeight")?.Value, 0);
            var waypointSpeed = ParseDouble(placemark.Descendants().FirstOrDefault(e => e.Name.LocalName == "waypointSpeed")?.Value, speed);
            var heading = ParseDouble(placemark.Descendants().FirstOrDefault(e => e.Name.LocalName == "waypointHeadingAngle")?.Value, 0);
            // Index falls back to the number of waypoints added so far; it is parsed as a double
            // and truncated, so "2.0" gives 2.
            var index = (int)ParseDouble(placemark.Descendants().FirstOrDefault(e => e.Name.LocalName == "index")?.Value, waypoints.Count);

            waypoints.Add(new Waypoint
            {
                Index = index,
                Latitude = lat,
                Longitude = lon,
                Altitude = alt,
                Speed = waypointSpeed,
                Heading = heading
            });
        }

        // Checked again because every placemark may have been skipped.
        if (waypoints.Count == 0)
            throw new InvalidOperationException("No waypoints found in the WPML mission file.");

        // The fixed drone name is not a key of WpmlReference's airframe table, so exporting an
        // imported mission uses the fallback identity; gimbal pitch is set to -90 and the mission
        // altitude is the first waypoint's height.
        return new MissionConfig
        {
            Name = "Imported Mission",
            DroneName = "DJI Drone (WPML)",
            Altitude = waypoints[0].Altitude,
            Speed = speed,
            GimbalPitch = -90,
            Waypoints = waypoints
        };
    }

    /// <summary>
    /// Accepts invariant-culture floats, exponents included; null or unparsable text returns the
    /// fallback.
    /// </summary>
    private static double ParseDouble(string? text, double fallback)
    {
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Returns the text of the first entry whose full name ends with the suffix, ignoring case, and
    /// throws when none matches.
    /// </summary>
    private static string ReadEntryFromKmz(string filePath, string entrySuffix)
    {
        using var archive = ZipFile.OpenRead(filePath);
        var entry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(entrySuffix, StringComparison.OrdinalIgnoreCase));
        if (entry == null)
            throw new InvalidOperationException($"No {entrySuffix} file found inside the archive.");

        using var stream = entry.Open();
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
