using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace BravoMex
{
    /// <summary>
    /// Pulls the first polygon ring's coordinates out of a KML or KMZ (zipped KML) file.
    /// It takes the first standard &lt;Polygon&gt; &lt;LinearRing&gt; found anywhere in the document.
    /// </summary>
    public static class KmlImporter
    {
        public static List<GeoPoint> ImportFirstPolygon(string filePath)
        {
            string kmlText;
            if (Path.GetExtension(filePath).Equals(".kmz", StringComparison.OrdinalIgnoreCase))
            {
                kmlText = ReadFirstKmlFromKmz(filePath);
            }
            else
            {
                kmlText = File.ReadAllText(filePath);
            }

            var doc = XDocument.Parse(kmlText);
            // Elements are matched by local name, so any KML namespace works; only coordinates
            // inside a Polygon's LinearRing count, and the first in document order wins.
            var coordText = doc.Descendants()
                .Where(e => e.Name.LocalName == "Polygon")
                .SelectMany(polygon => polygon.Descendants().Where(e => e.Name.LocalName == "LinearRing"))
                .SelectMany(ring => ring.Descendants().Where(e => e.Name.LocalName == "coordinates"))
                .FirstOrDefault();
            if (coordText == null)
            {
                throw new InvalidOperationException("No <Polygon> boundary found in the KML/KMZ file.");
            }

            return ParseCoordinates(coordText.Value);
        }

        private static string ReadFirstKmlFromKmz(string filePath)
        {
            using var archive = ZipFile.OpenRead(filePath);
            // Uses the first entry ending in .kml in archive order, whichever folder it sits in.
            var kmlEntry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".kml", StringComparison.OrdinalIgnoreCase));
            if (kmlEntry == null)
            {
                throw new InvalidOperationException("No .kml file found inside the .kmz archive.");
            }
            using var stream = kmlEntry.Open();
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        private static List<GeoPoint> ParseCoordinates(string raw)
        {
            var result = new List<GeoPoint>();
            // Each whitespace-separated token is one tuple, e.g. "10.5,-3.2,0" gives longitude
            // 10.5 and latitude -3.2.
            var tokens = raw.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var token in tokens)
            {
                var parts = token.Split(',');
                // Tokens without a comma are skipped, but a non-numeric part still throws
                // FormatException.
                if (parts.Length < 2)
                {
                    continue;
                }
                // KML stores lon,lat (,alt) - ignore any altitude third component.
                double lon = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
                double lat = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                result.Add(new GeoPoint(lat, lon));
            }

            // KML polygons repeat their first point at the end - drop it if so.
            if (result.Count > 1 &&
                Math.Abs(result[0].Latitude - result[result.Count - 1].Latitude) < 1e-9 &&
                Math.Abs(result[0].Longitude - result[result.Count - 1].Longitude) < 1e-9)
            {
                result.RemoveAt(result.Count - 1);
            }

            // Can be empty when no token yields a point.
            return result;
        }
    }
}
