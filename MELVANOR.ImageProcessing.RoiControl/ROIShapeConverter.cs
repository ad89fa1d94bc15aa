using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using MELVANOR.ImageProcessing.RoiControl.Models;

namespace MELVANOR.ImageProcessing.RoiControl
{
    /// <summary>
    /// Custom JsonConverter cho ROIShape abstract class
    /// Serialize/Deserialize dựa trên ROIType property
    /// </summary>
    public class ROIShapeConverter : JsonConverter<ROIShape>
    {
        public override ROIShape Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using (JsonDocument doc = JsonDocument.ParseValue(ref reader))
            {
                JsonElement root = doc.RootElement;

                // Đọc ROIType để xác định loại ROI
                if (!root.TryGetProperty("ROIType", out JsonElement typeElement))
                    throw new JsonException("Missing ROIType property");

                // ROIType is read as an integer, so it must be written numerically; a string name
                // fails in GetInt32.
                ROIType roiType = (ROIType)typeElement.GetInt32();

                // Deserialize dựa trên type
                return roiType switch
                {
                    ROIType.Polygon => JsonSerializer.Deserialize<PolygonROI>(root.GetRawText(), options),
                    _ => throw new JsonException($"Unknown ROIType: {roiType}")
                };
            }
        }

        public override void Write(Utf8JsonWriter writer, ROIShape value, JsonSerializerOptions options)
        {
            // Serialize thực tế type (PolygonROI, etc.) để giữ đầy đủ properties
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }
}
