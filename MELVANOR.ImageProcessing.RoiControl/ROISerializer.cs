using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MELVANOR.ImageProcessing.RoiControl.Models;

namespace MELVANOR.ImageProcessing.RoiControl
{
    /// <summary>
    /// ROI Serializer/Deserializer to/from JSON
    /// </summary>
    public static class ROISerializer
    {
        /// <summary>
        /// Both converters must be registered here: ROIShapeConverter routes the abstract base to
        /// concrete types, and PointConverter handles Point values.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new()
        {
            WriteIndented = true, // Pretty print
            Converters = { new PointConverter(), new ROIShapeConverter() }
        };

        /// <summary>
        /// Save ROIs to JSON file
        /// </summary>
        public static void SaveToFile(IEnumerable<ROIShape> roiList, string filePath)
        {
            string json = JsonSerializer.Serialize(roiList, Options);
            File.WriteAllText(filePath, json);
        }

        /// <summary>
        /// Load ROIs from JSON file
        /// </summary>
        public static List<ROIShape> LoadFromFile(string filePath)
        {
            string json = File.ReadAllText(filePath);
            // A JSON literal null yields an empty list rather than null; malformed JSON or a
            // missing ROIType still throws JsonException.
            return JsonSerializer.Deserialize<List<ROIShape>>(json, Options) ?? new List<ROIShape>();
        }

        /// <summary>
        /// Serialize ROIs to JSON string
        /// </summary>
        public static string Serialize(IEnumerable<ROIShape> roiList)
        {
            // Same output as SaveToFile, minus writing the file.
            return JsonSerializer.Serialize(roiList, Options);
        }

        /// <summary>
        /// Deserialize ROIs from JSON string
        /// </summary>
        public static List<ROIShape> Deserialize(string json)
        {
            return JsonSerializer.Deserialize<List<ROIShape>>(json, Options) ?? new List<ROIShape>();
        }
    }
}
